using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

// sNav — the .NET public surface over the native engine core
// (libsnav.so / libsnav.dylib / snav.dll). Network round trips are supplied by
// the app through the router interfaces below.

namespace Dratarel.SNav
{
  // ─────────────────────────────────── router seams ───────────────────────────────────

  // Routing round trip. The app supplies the transport.
  public interface INavRouter
  {
    /// <summary>
    /// The cancel token defaults, so callers may leave it out; implementations should still honour
    /// it when one is given.
    /// </summary>
    Task<string> FetchAsync(NeedRoute need, CancellationToken cancel = default);
  }

  // Probe transport. A null reply means the probes were not delivered.
  public interface INavProbeRouter
  {
    Task<bool?> SendProbesAsync(NavProbe probe, string session, CancellationToken cancel = default);
  }

  // Trip telemetry transport. A null reply means the report was not delivered.
  public interface INavProgressRouter
  {
    Task<bool?> SendProgressAsync(NavReport report, CancellationToken cancel = default);
  }

  // Free-drive map matching.
  public interface INavFreeDriveRouter
  {
    Task<string> MatchAsync(NavNeedMatch need, CancellationToken cancel = default);
  }

  // ─────────────────────────── position & motion sources ───────────────────────────

  // Phone GPS position source.
  public interface INavPositionSource : IDisposable
  {
    void Start();
    void Stop();
    event EventHandler<NavFix>? Fix;
  }

  // Phone motion source.
  public interface INavMotionSource : IDisposable
  {
    /// <summary>
    /// The rate is in hertz. For example, 50 asks for fifty samples a second.
    /// </summary>
    void Start(double rateHz);
    void Stop();
    event EventHandler<NavMotionSample>? Sample;
  }

  // ─────────────────── voice — platform text-to-speech, spoken in app ──────────────────

  // Platform text output: the available voices and a way to speak text with one
  // of them in a given language.
  public interface INavSpeechOutput
  {
    IReadOnlyList<NavVoiceInfo> Voices { get; }
    Task SpeakAsync(string text, NavVoiceInfo voice, string language, CancellationToken cancel);
  }

  // ───────────────────────────────── offline regions ─────────────────────────────────

  // Offline map regions for a route corridor: estimate, download, list, remove
  // and switch between a region and online tiles.
  public interface ISNavOfflineRegions
  {
    Task<SNavCorridorEstimate> EstimateAsync(string id, IReadOnlyList<SNavBox> boxes, int maxZoom, CancellationToken cancel);
    Task DownloadAsync(string id, IReadOnlyList<SNavBox> boxes, int maxZoom, IProgress<double> progress, CancellationToken cancel);
    Task<IReadOnlyList<string>> ListAsync();
    Task RemoveAsync(string id);
    Task<bool> UseAsync(string id);
    Task UseOnlineAsync();
    string InUse { get; }
  }

  // ─────────────────────────────── driver mirror states ────────────────────────────

  // The three destination sheet modes.
  public enum SNavSheetMode { Resizable, Full, Fixed }

  // The route state machine
  // (Idle → Loading → Guiding → Rerouting → Arrived | Failed, plus FreeDrive).
  public enum NavState { Idle, Loading, Guiding, Rerouting, Arrived, Failed, FreeDrive }

  public enum NavStopState { Pending, Approaching, Awaiting, Done, Skipped }

  public enum NavRerouteReason { OffRoute, StopsChanged, Traffic, Alternative, OptionsChanged }

  public enum NavAnnouncementKind { Alert, Pre, Post }

  public enum NavAvoid { Tolls, Highways, Ferries, Unpaved }

  public enum NavPower { Full, Saving }

  public enum SNavCorridorStatus { Idle, Estimating, Downloading, Ready, NotAllowed, TooLarge, Failed }

  /// <summary>
  /// Each value is its own bit, so one lane can carry several directions. For example, Through |
  /// Right is 2 + 64 = 66.
  /// </summary>
  [Flags]
  public enum NavLaneDirections
  {
    /// <summary>
    /// None is zero and so the empty set. HasFlag(None) returns true for every value, so test for
    /// no directions with == None instead.
    /// </summary>
    None = 0,
    Unmarked = 1,
    Through = 2,
    SharpLeft = 4,
    Left = 8,
    SlightLeft = 16,
    SlightRight = 32,
    Right = 64,
    SharpRight = 128,
    Reverse = 256,
    MergeToLeft = 512,
    MergeToRight = 1024,
  }
}
