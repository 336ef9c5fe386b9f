/*
 * Binds the portable C core through P/Invoke. A resolver registered in the static constructor
 * locates the native library on first use. SnavNative declares the C entry points and wraps each
 * in an internal method. Most wrappers copy the returned UTF-8 pointer into a managed string and
 * then hand it back to snav_free_string. Create must succeed before any handle-taking call can be
 * made, since it produces the SnavHandle they all use; LanguageFor, RouteParse and Version need no
 * handle. SnavHandle owns the native instance and frees it with snav_free when released.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

// sNav — the P/Invoke binding to the portable C ABI core.

namespace Dratarel.SNav.Native
{
  // ─────────────────────────────────── native calls ───────────────────────────────────

  internal static class SnavNative
  {
    /// <summary>
    /// The resolver compares requested names against this bare name. The platform prefix and
    /// extension are added only in the ordinary search and the build-tree fallback.
    /// </summary>
    const string Lib = "snav";

    static SnavNative()
    {
      // Explicit lookup: the environment override, then the ordinary
      // search (app-local libsnav.so/.dylib/snav.dll), then — for dev runs —
      // the cargo build tree.
      NativeLibrary.SetDllImportResolver(typeof(SnavNative).Assembly, Resolve);
    }

    /// <summary>
    /// Tries three places in order. First the SNAV_LIBRARY path, then the default search relative
    /// to the assembly, then a walk from the app base directory up to the filesystem root. For
    /// example, from /app/bin/Debug/net8.0 it checks
    /// /app/bin/Debug/net8.0/core/target/release/libsnav.so, then
    /// /app/bin/Debug/core/target/release/libsnav.so, and so on upward.
    /// </summary>
    static IntPtr Resolve(string name, System.Reflection.Assembly assembly, DllImportSearchPath? path)
    {
      // Other library names in the assembly are left to the runtime's default resolution by
      // returning zero.
      if (name != Lib) return IntPtr.Zero;
      var env = Environment.GetEnvironmentVariable("SNAV_LIBRARY");
      // NativeLibrary.Load throws when the path cannot be loaded, so a bad override ends the
      // lookup instead of falling through to the other places.
      if (!string.IsNullOrEmpty(env)) return NativeLibrary.Load(env);
      if (NativeLibrary.TryLoad(name, assembly, path, out var h)) return h;
      // Windows and macOS get their own file names; Linux and any other OS use libsnav.so.
      var file = OperatingSystem.IsWindows() ? "snav.dll" : OperatingSystem.IsMacOS() ? "libsnav.dylib" : "libsnav.so";
      for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
      {
        var candidate = Path.Combine(d.FullName, "core", "target", "release", file);
        if (File.Exists(candidate)) return NativeLibrary.Load(candidate);
      }
      // Zero hands resolution back to the runtime, which will fail the call if it finds nothing
      // either.
      return IntPtr.Zero;
    }

    /// <summary>
    /// Returns a raw pointer rather than a SnavHandle so that Create can test it for zero and throw
    /// before wrapping it.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_new([MarshalAs(UnmanagedType.LPUTF8Str)] string options);
    /// <summary>
    /// Internal rather than private because SnavHandle.ReleaseHandle calls it.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] internal static extern void snav_free(IntPtr h);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern void snav_free_string(IntPtr s);
    /// <summary>
    /// Taking a SnavHandle lets the marshaller pass the pointer while keeping the handle from being
    /// released during the call.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_start(SnavHandle h, [MarshalAs(UnmanagedType.LPUTF8Str)] string start);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_update(SnavHandle h, double lng, double lat, double speed, double course, double accuracy, long timeMs);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_route_answer(SnavHandle h, ulong id, [MarshalAs(UnmanagedType.LPUTF8Str)] string json);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_route_failed(SnavHandle h, ulong id);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_set_stops(SnavHandle h, [MarshalAs(UnmanagedType.LPUTF8Str)] string stops);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_skip_stop(SnavHandle h, [MarshalAs(UnmanagedType.LPUTF8Str)] string id);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_complete_stop(SnavHandle h, [MarshalAs(UnmanagedType.LPUTF8Str)] string id);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_complete_stops(SnavHandle h, [MarshalAs(UnmanagedType.LPUTF8Str)] string idsJson);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_reopen_stop(SnavHandle h, [MarshalAs(UnmanagedType.LPUTF8Str)] string id);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_stop_states(SnavHandle h);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_accept_faster(SnavHandle h);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_stop(SnavHandle h);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_stops_left(SnavHandle h);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_tick(SnavHandle h, long timeMs);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_motion(SnavHandle h, long timeMs, double yawRateDps, double accelX, double accelY);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_choose_alternative(SnavHandle h, uint index);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_set_avoid(SnavHandle h, [MarshalAs(UnmanagedType.LPUTF8Str)] string avoidJson);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_start_free_drive(SnavHandle h, [MarshalAs(UnmanagedType.LPUTF8Str)] string paramsJson);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_match_answer(SnavHandle h, ulong id, [MarshalAs(UnmanagedType.LPUTF8Str)] string json);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_match_failed(SnavHandle h, ulong id);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern void snav_journal(SnavHandle h, [MarshalAs(UnmanagedType.U1)] bool on); // one-byte C bool
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_journal_take(SnavHandle h);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_reports_off(SnavHandle h);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_language_for([MarshalAs(UnmanagedType.LPUTF8Str)] string tag);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_route_parse([MarshalAs(UnmanagedType.LPUTF8Str)] string json);
    /// <summary>
    /// The version pointer is read without being passed to snav_free_string, unlike the pointers
    /// handled by Take.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr snav_version();

    /// <summary>
    /// Copies the native string and always frees it, even if the conversion throws. A zero pointer
    /// becomes the JSON literal "null", so callers that parse the result see a JSON null rather
    /// than an empty string.
    /// </summary>
    static string Take(IntPtr p)
    {
      if (p == IntPtr.Zero) return "null";
      try { return Marshal.PtrToStringUTF8(p) ?? "null"; }
      finally { snav_free_string(p); }
    }

    /// <summary>
    /// A zero pointer from snav_new is reported as unreadable options; otherwise the new handle
    /// takes ownership of the instance.
    /// </summary>
    internal static SnavHandle Create(string optionsJson)
    {
      var p = snav_new(optionsJson);
      if (p == IntPtr.Zero) throw new ArgumentException("sNav: the options cannot be read");
      return new SnavHandle(p);
    }

    internal static string Start(SnavHandle h, string json) => Take(snav_start(h, json));
    /// <summary>
    /// Missing speed, course or accuracy values are sent to the core as NaN, because the C
    /// signature takes plain doubles.
    /// </summary>
    internal static string Update(SnavHandle h, double lng, double lat, double? speed, double? course, double? accuracy, long time) =>
      Take(snav_update(h, lng, lat, speed ?? double.NaN, course ?? double.NaN, accuracy ?? double.NaN, time));
    internal static string Answer(SnavHandle h, ulong id, string json) => Take(snav_route_answer(h, id, json));
    internal static string Failed(SnavHandle h, ulong id) => Take(snav_route_failed(h, id));
    internal static string SetStops(SnavHandle h, string json) => Take(snav_set_stops(h, json));
    internal static string SkipStop(SnavHandle h, string id) => Take(snav_skip_stop(h, id));
    internal static string CompleteStop(SnavHandle h, string id) => Take(snav_complete_stop(h, id));
    internal static string CompleteStops(SnavHandle h, string idsJson) => Take(snav_complete_stops(h, idsJson));
    internal static string ReopenStop(SnavHandle h, string id) => Take(snav_reopen_stop(h, id));
    internal static string StopStates(SnavHandle h) => Take(snav_stop_states(h));
    internal static string AcceptFaster(SnavHandle h) => Take(snav_accept_faster(h));
    internal static string Stop(SnavHandle h) => Take(snav_stop(h));
    internal static string StopsLeft(SnavHandle h) => Take(snav_stops_left(h));
    internal static string Tick(SnavHandle h, long time) => Take(snav_tick(h, time));
    internal static string Motion(SnavHandle h, long time, double yawRateDps, double accelX, double accelY) => Take(snav_motion(h, time, yawRateDps, accelX, accelY));
    internal static string ChooseAlternative(SnavHandle h, uint index) => Take(snav_choose_alternative(h, index));
    internal static string SetAvoid(SnavHandle h, string json) => Take(snav_set_avoid(h, json));
    internal static string StartFreeDrive(SnavHandle h, string json) => Take(snav_start_free_drive(h, json));
    internal static string MatchAnswer(SnavHandle h, ulong id, string json) => Take(snav_match_answer(h, id, json));
    internal static string MatchFailed(SnavHandle h, ulong id) => Take(snav_match_failed(h, id));
    internal static void Journal(SnavHandle h, bool on) => snav_journal(h, on);
    /// <summary>
    /// Differs from Take by returning an empty string, not "null", when the core returns no journal
    /// pointer; it still frees any pointer it receives.
    /// </summary>
    internal static string JournalTake(SnavHandle h) { var p = snav_journal_take(h); if (p == IntPtr.Zero) return ""; try { return Marshal.PtrToStringUTF8(p) ?? ""; } finally { snav_free_string(p); } }
    internal static string ReportsOff(SnavHandle h) => Take(snav_reports_off(h));
    internal static string LanguageFor(string tag) => Take(snav_language_for(tag));
    internal static string RouteParse(string json) => Take(snav_route_parse(json));
    /// <summary>
    /// Returns an empty string if the version text cannot be converted.
    /// </summary>
    internal static string Version() => Marshal.PtrToStringUTF8(snav_version()) ?? "";
  }

  /// <summary>
  /// Owns one native instance from snav_new. Zero counts as invalid, so a default-constructed
  /// handle never reaches snav_free.
  /// </summary>
  internal sealed class SnavHandle : SafeHandle
  {
    /// <summary>
    /// Public parameterless constructor, which the interop marshaller requires in order to create
    /// SafeHandle instances.
    /// </summary>
    public SnavHandle() : base(IntPtr.Zero, ownsHandle: true) { }
    /// <summary>
    /// Takes ownership of a pointer already checked for zero by Create.
    /// </summary>
    internal SnavHandle(IntPtr h) : base(IntPtr.Zero, ownsHandle: true) { SetHandle(h); }
    public override bool IsInvalid => handle == IntPtr.Zero;
    /// <summary>
    /// The runtime calls this at most once per valid handle; it always reports success after
    /// snav_free.
    /// </summary>
    protected override bool ReleaseHandle() { SnavNative.snav_free(handle); return true; }
  }
}
