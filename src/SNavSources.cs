/*
 * Provides two position sources that raise Fix events. One replays a recorded list of fixes on a
 * timer, and the other forwards fixes pushed by the caller while it is started.
 */
using System.Collections.Concurrent;

namespace Dratarel.SNav;

public sealed class NavReplayPositionSource : INavPositionSource, IDisposable
{
    private readonly IReadOnlyList<NavFix> fixes; private CancellationTokenSource? run;
    public NavReplayPositionSource(IEnumerable<NavFix> fixes, double speedFactor = 1) {
        this.fixes = (fixes ?? throw new ArgumentNullException(nameof(fixes))).ToList();
        if (speedFactor <= 0) throw new ArgumentOutOfRangeException(nameof(speedFactor));
        SpeedFactor = speedFactor;
    }
    public double SpeedFactor { get; }
    public event EventHandler? Finished; public event EventHandler<NavFix>? Fix;
    /// <summary>
    /// Any earlier playback is stopped first. The replay task is not awaited, and it runs until the
    /// list ends or Stop cancels it.
    /// </summary>
    public void Start() { Stop(); run = new(); PlayAsync(run.Token); }
    public void Stop() { run?.Cancel(); run?.Dispose(); run = null; }
    private async Task PlayAsync(CancellationToken cancel) {
        if (fixes.Count == 0) return;
        long first = fixes[0].Time, now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        for (int i = 0; i < fixes.Count; i++) {
            if (i > 0) {
                // The wait between fixes is the recorded gap divided by SpeedFactor. With gaps of
                // 1000 ms and a factor of 2, fixes arrive every 500 ms.
                double delay = (fixes[i].Time - fixes[i - 1].Time) / SpeedFactor;
                try { await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, delay)), cancel); }
                catch (OperationCanceledException) { return; }
            }
            if (cancel.IsCancellationRequested) return;
            NavFix f = fixes[i];
            // Timestamps are shifted to start at the moment playback began, keeping the recorded
            // gaps without speed scaling. Finished is raised only when playback was not cancelled.
            Fix?.Invoke(this, f with { Time = now + (f.Time - first) });
        }
        Finished?.Invoke(this, EventArgs.Empty);
    }
    public void Dispose() => Stop();
}

public sealed class NavPushPositionSource : INavPositionSource, IDisposable
{
    private bool running; public event EventHandler<NavFix>? Fix;
    public void Start() => running = true; public void Stop() => running = false;
    /// <summary>
    /// Fixes pushed while stopped are dropped.
    /// </summary>
    public void Push(NavFix fix) { ArgumentNullException.ThrowIfNull(fix); if (running) Fix?.Invoke(this, fix); }
    public void Dispose() => Stop();
}
