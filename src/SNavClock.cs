namespace Dratarel.SNav;

using System;
using System.Threading;

/// <summary>
/// Clock + motion pump for the desktop pilot. <see cref="NavController.Tick"/> is what
/// advances an idle cruise to the next manoeuvre, reruns arrival, speak-aheads and
/// standstill clearance — and it has no caller, because on a device the host drives it.
/// This is the desktop's host: it starts while the controller wants it (<c>Guiding</c>,
/// <c>Rerouting</c>, <c>FreeDrive</c>) and stops when it doesn't, so a system with the
/// prompter off makes no sound and behaves exactly as before. Backs SNav.PilotProbe; a
/// device host (<c>lnav</c>) drives its own loop.
/// </summary>
public sealed class SNavClock : IDisposable
{
    private readonly NavController nav;
    private readonly INavMotionSource motion;
    private readonly SynchronizationContext? context;
    private readonly TimeSpan interval;

    private Timer? timer;
    private bool motionOn;
    private bool disposed;

    /// <param name="motion">Null runs the clock without a bridge — the speedometer then
    /// keeps whatever <c>SetSpeed</c> last put there, and the replay must supply samples.</param>
    public SNavClock(NavController nav, INavMotionSource? motion = null, TimeSpan? interval = null)
    {
        this.nav = nav ?? throw new ArgumentNullException(nameof(nav));
        this.motion = motion;
        this.interval = interval ?? TimeSpan.FromSeconds(1);
        // Captured on the constructing thread; every tick and motion sample is posted back to it.
        // Without a context they run on the timer or bridge thread instead.
        context = SynchronizationContext.Current;

        nav.StateChanged += OnState;
        if (motion is not null) motion.Sample += OnSample;
        // Applies the current state at once, so a controller already guiding starts the clock
        // without waiting for the next change.
        OnState(this, nav.State);
    }

    /// <summary>True while the timer is running.</summary>
    public bool Running => timer is not null;

    /// <summary>Ticks actually fired.</summary>
    public int Ticks { get; private set; }

    /// <summary>True while the motion bridge has been started by this clock.</summary>
    public bool ReadingMotion => motionOn;

    /// <summary>True for the states that want the clock: Guiding, Rerouting and FreeDrive.</summary>
    public static bool Runs(NavState s) =>
        s is NavState.Guiding or NavState.Rerouting or NavState.FreeDrive;

    private void OnState(object? sender, NavState s)
    {
        if (disposed) return;
        if (Runs(s))
        {
            // Moving between running states, such as Guiding to Rerouting, keeps the existing
            // timer and its phase. The first tick comes one interval after start.
            timer ??= new Timer(_ => Post(Tick), null, interval, interval);
            // Follow the bridge up: the clock does not speak outside guidance and the
            // bridge costs battery, so both run only while needed — the slot end for the
            // accelerometer, the guidance window for this.
            if (motion is not null && nav.Options.Motion && !motionOn)
            {
                motionOn = true;
                motion.Start(nav.Options.MotionRateHz);
            }
        }
        else
        {
            timer?.Dispose();
            timer = null;
            // Stops the bridge only if this clock started it.
            if (motionOn)
            {
                motionOn = false;
                motion?.Stop();
            }
        }
    }

    private void Tick()
    {
        // A tick may already be queued when the timer is disposed, so the state is checked again
        // when it runs.
        if (disposed || !Runs(nav.State)) return;
        Ticks++;
        nav.Tick();
    }

    private void OnSample(object? sender, NavMotionSample s)
    {
        // Checked here on the bridge thread, and again after posting, because Stop or Dispose can
        // land in between.
        if (disposed || !motionOn) return;
        Post(() =>
        {
            if (!disposed && motionOn)
            {
                // Stamp the host's clock, not the bridge's: the supplier compares samples
                // against `now`, and two origins would let a decay or a quiet window pass
                // instantly.
                s.TimeMs = nav.Now;
                nav.Motion(s);
            }
        });
    }

    private void Post(Action a)
    {
        if (context is null) a();
        else context.Post(_ => a(), null);
    }

    public void Dispose()
    {
        if (disposed) return;
        // Set before teardown so any callback still in flight returns early.
        disposed = true;
        nav.StateChanged -= OnState;
        timer?.Dispose();
        timer = null;
        if (motion is not null)
        {
            motion.Sample -= OnSample;
            // A bridge this clock never started is left running.
            if (motionOn) motion.Stop();
        }
        motionOn = false;
    }
}
