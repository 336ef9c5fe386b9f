using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dratarel.SNav.Native;

namespace Dratarel.SNav;

/// <summary>A running navigation: feed it GPS fixes, subscribe to what it says.</summary>
/// <remarks>
/// Event handlers run on whatever thread the fix arrived on — synchronise before touching UI.
/// </remarks>
public sealed class NavController : IDisposable
{
    private readonly SnavHandle handle;
    private readonly object gate = new();
    private readonly CancellationTokenSource disposing = new();
    private readonly Dictionary<string, NavStop> known = [];
    private readonly List<string> seen = [];                        // stop ids in the order they were first seen
    private TaskCompletionSource? started;
    private bool disposed;
    private int runNo;                                              // which run — a report answer for an older one is dropped
    private string? lastStates, lastHeld;                                 // the last table shown and the last held set read from a fix
    private long? lastFixMs;                                         // the time of the most recent fix
    private long lastFixTicks;                                      // …and when it was read on this machine's own clock
    private string? session;
    private bool probesRefused;

    /// <summary>How the route is fetched.</summary>
    public INavRouter Router { get; }

    /// <summary>Engine tunables. Fixed once the controller is created.</summary>
    public NavOptions Options { get; }

    /// <summary>The spoken language the course was loaded in.</summary>
    public string Language { get; private set; } = "en-US";

    /// <summary>The unit the course's lengths are in — <c>kilometers</c> or <c>miles</c>.</summary>
    public string Units { get; private set; } = "kilometers";

    /// <summary>Whether the drive is connected, as the engine last reported.</summary>
    public bool Online { get; private set; } = true;

    /// <summary>Other ways to the destination, as the engine last reported them.</summary>
    public IReadOnlyList<NavAlternative> Alternatives { get; private set; } = [];

    /// <summary>What the drive is told to steer away from.</summary>
    public IReadOnlyList<NavAvoid> Avoid { get; private set; } = [];

    private readonly object journalGate = new();
    private string? journalPath;
    private Timer? journalTimer;                                    // while journalling, writes the collected rows every interval

    /// <param name="router">How the route is fetched.</param>
    /// <param name="options">Engine tunables. Defaults to a new <see cref="NavOptions"/>. Read once, when the controller is created.</param>
    public NavController(INavRouter router, NavOptions? options = null)
    {
        Router = router ?? throw new ArgumentNullException(nameof(router));
        Options = options ?? new();
        // The options are serialised only here; later changes to Options never reach the engine.
        handle = SnavNative.Create(Options.ToJson().ToJsonString());
    }

    /// <summary>The guidance state changed.</summary>
    public event EventHandler<NavState>? StateChanged;

    /// <summary>A (re)calculated route arrived.</summary>
    public event EventHandler<NavRoute>? RouteChanged;

    /// <summary>A fix was accepted and the progress changed.</summary>
    public event EventHandler<NavProgress>? ProgressChanged;

    /// <summary>The engine has something to say.</summary>
    public event EventHandler<NavAnnouncement>? Announcement;

    /// <summary>A stop was reached.</summary>
    public event EventHandler<NavArrival>? Arrived;

    /// <summary>The drive is approaching a stop.</summary>
    public event EventHandler<NavApproach>? Approached;

    /// <summary>The drive has left a stop it was about to reach without finishing it.</summary>
    public event EventHandler<NavLeftUnfinished>? LeftUnfinished;

    /// <summary>The state of the stops by id changed — see <see cref="StopStates"/>.</summary>
    public event EventHandler<IReadOnlyList<NavStopStatus>>? StopStatesChanged;

    /// <summary>Why the course was replanned.</summary>
    public event EventHandler<NavRerouteReason>? Rerouted;

    /// <summary>A faster course was found — see <see cref="AcceptFaster"/>.</summary>
    public event EventHandler<NavFasterRoute>? FasterRouteFound;

    /// <summary>
    /// The engine needs a fresh course. The controller loads it through <see cref="Router"/> and hands the
    /// answer back, so simple hosts may ignore this.
    /// </summary>
    public event EventHandler<NeedRoute>? RouteRequested;

    /// <summary>The last route load failed.</summary>
    public event EventHandler<NavRouteException>? RouteRequestFailed;

    /// <summary>The reason behind the most recent route load failure. Cleared when the next load succeeds.</summary>
    public NavRouteException? LastRouteError { get; private set; }

    /// <summary>The drive went over the speed limit.</summary>
    public event EventHandler<NavSpeeding>? SpeedingStarted;

    /// <summary>The drive has fallen back under the limit it was over.</summary>
    public event EventHandler? SpeedingEnded;

    /// <summary>Whether the drive is connected changed.</summary>
    public event EventHandler<bool>? ConnectionChanged;

    /// <summary>Where the drive must rejoin the course.</summary>
    public event EventHandler<NavReturnToRoute>? ReturnToRoute;

    /// <summary>The other ways to the destination changed or went away.</summary>
    public event EventHandler<IReadOnlyList<NavAlternative>>? AlternativesChanged;

    /// <summary>Free drive: the recorded points need to be matched to the road.</summary>
    public event EventHandler<NavNeedMatch>? MatchRequested;

    /// <summary>A match request could not be answered.</summary>
    public event EventHandler<NavRouteException>? MatchRequestFailed;

    /// <summary>Probes are ready to be sent to the server.</summary>
    public event EventHandler<NavProbe>? ProbesReady;

    /// <summary>A workday report is ready to be sent.</summary>
    public event EventHandler<NavReport>? ReportReady;

    /// <summary>Whether the drive is currently calm.</summary>
    public bool Calm { get; private set; }

    /// <summary><see cref="Calm"/> changed.</summary>
    public event EventHandler<bool>? CalmChanged;

    /// <summary>Where the drive is now.</summary>
    public NavState State { get; private set; }

    /// <summary>The course being followed, or <c>null</c> before the first one arrives.</summary>
    public NavRoute? Route { get; private set; }

    /// <summary>Where along it the vehicle is — <c>null</c> until the first fix is accepted.</summary>
    public NavProgress? Progress { get; private set; }

    /// <summary>Whether the course's lengths are in miles.</summary>
    public bool Miles => Units == "miles";

    /// <summary>The most recent fix handed in.</summary>
    public NavFix? LastFix { get; private set; }

    /// <summary>The running stretch of speed over the limit, or <c>null</c>.</summary>
    public NavSpeeding? Speeding { get; private set; }

    /// <summary>
    /// The controller's clock: the most recent fix time, carried forward with this machine's own clock
    /// between fixes. Before the first fix, the current UTC time in milliseconds.
    /// </summary>
    public long Now => lastFixMs is { } fix
        ? fix + (long)Stopwatch.GetElapsedTime(lastFixTicks).TotalMilliseconds
        : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Stops not yet reached, in order, as the engine holds them.</summary>
    public IReadOnlyList<NavStop> StopsLeft
    {
        get
        {
            string json;
            lock (gate)
            {
                if (disposed)
                {
                    return [];
                }

                json = SnavNative.StopsLeft(handle);
            }

            var array = JsonNode.Parse(json) as JsonArray;
            // A reply that is not a JSON array reads as no stops.
            var stops = array is null ? Array.Empty<NavStop>() : array.Select(s => NavStop.FromJson(s!)).ToArray();
            foreach (var stop in stops)
            {
                // Keeps the remembered shapes current, so AllStops can resolve ids that appear
                // later.
                Remember(stop);
            }

            return stops;
        }
    }

    /// <summary>The state of every stop the course carries, by id.</summary>
    public IReadOnlyList<NavStopStatus> StopStates()
    {
        string json;
        lock (gate)
        {
            if (disposed)
            {
                return [];
            }

            json = SnavNative.StopStates(handle);
        }

        return NavStopStates.List(JsonNode.Parse(json));
    }

    /// <summary>The state of one stop, or <c>null</c> when the course does not carry it.</summary>
    public NavStopState? StopState(string id) => StopStates().FirstOrDefault(s => s.Id == id)?.State;

    /// <summary>Every stop the course carries, with its current state, in the order of <see cref="StopStates"/>.</summary>
    public IReadOnlyList<NavStop> AllStops
    {
        get
        {
            _ = StopsLeft;                                                      // the remembered stops may be out of date
            var states = StopStates();
            var stops = new List<NavStop>(states.Count);
            lock (gate)
            {
                foreach (var item in states)
                {
                    // An id whose shape was never seen is left out, so AllStops can be shorter than
                    // StopStates.
                    if (known.TryGetValue(item.Id, out var stop))
                    {
                        stops.Add(stop with { State = item.State });
                    }
                }
            }

            return stops;
        }
    }

    /// <summary>The next stop to travel to, or <c>null</c> when nothing is left to reach.</summary>
    public NavStop? Target => StopsLeft.FirstOrDefault();

    /// <summary>Stops not yet reached that are awaiting.</summary>
    public IReadOnlyList<NavStop> AwaitingStops => StopsLeft.Where(s => s.State == NavStopState.Awaiting).ToList();

    /// <summary>
    /// The 1-based position a stop was first seen at, or <c>null</c> when it was not seen. A repeated stop keeps
    /// its place.
    /// </summary>
    public int? SequenceOf(string id)
    {
        // Linear search over every id seen this run, e.g. seen a, b, c gives b position 2.
        int index;
        lock (gate)
        {
            index = seen.IndexOf(id);
        }

        return index < 0 ? null : index + 1;
    }

    /// <summary>Requests a course from <paramref name="from"/> and waits for the first one (or for the load to fail).</summary>
    public Task StartAsync(LngLat from, IReadOnlyList<NavStop>? stops = null, double? heading = null, string costing = "auto",
        string language = "en-US", string units = "kilometers", JsonObject? extra = null)
        => StartAsync(from, default, stops, heading, costing, language, units, extra);

    /// <summary>Same, with route choices: how many alternatives to ask for and what to avoid.</summary>
    public Task StartAsync(LngLat from, NavRouteChoices choices, IReadOnlyList<NavStop>? stops = null, double? heading = null,
        string costing = "auto", string language = "en-US", string units = "kilometers", JsonObject? extra = null)
    {
        var alternatives = choices.Alternatives;
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var avoid = NavAvoids.ToJson(choices.Avoid);
        // Avoid holds what is sent to the engine, as read back from the same JSON.
        Avoid = [.. avoid.Select(a => NavAvoids.Of(Json.S(a)!)!.Value)];
        ResetSession();
        started?.TrySetCanceled();                                              // a start still waiting is replaced, not left hanging
        started = tcs;
        // Marks a new run, so report answers still out for the previous run are dropped.
        runNo++;
        Language = language;
        Units = units;
        // Sequences restart at 1 for each run.
        lock (gate)
        {
            known.Clear();
            seen.Clear();
        }

        lastStates = lastHeld = null;                                           // a fresh course: its first table is worth showing
        foreach (var stop in stops ?? [])
        {
            Remember(stop);
        }

        var request = new JsonObject
        {
            ["from"] = from.ToJson(),
            ["heading"] = heading is { } hd ? JsonValue.Create(hd) : null,
            ["stops"] = new JsonArray([.. (stops ?? []).Select(s => s.ToJson())]),
            ["costing"] = costing,
            ["language"] = language,
            ["units"] = units,
            ["extra"] = extra?.DeepClone() ?? new JsonObject(),
        };
        if (alternatives > 0)
        {
            // At most two alternatives are asked for, e.g. 5 becomes 2; zero or negative leaves
            // the key out.
            request["alternatives"] = Math.Clamp(alternatives, 0, 2);
        }

        if (avoid.Count > 0)
        {
            request["avoid"] = avoid;
        }

        Run(h => SnavNative.Start(h, request.ToJsonString()));
        return tcs.Task;
    }

    /// <summary>Free drive: runs without a destination.</summary>
    public void StartFreeDrive(string costing = "auto", string language = "en-US", string units = "kilometers", JsonObject? extra = null)
    {
        // Free drive brings no route, so a pending StartAsync is cancelled rather than left
        // waiting.
        started?.TrySetCanceled();
        started = null;
        Language = language;
        Units = units;
        ResetSession();
        var request = new JsonObject
        {
            ["costing"] = costing,
            ["language"] = language,
            ["units"] = units,
            ["extra"] = extra?.DeepClone() ?? new JsonObject(),
        };

        Run(h => SnavNative.StartFreeDrive(h, request.ToJsonString()));
    }

    /// <summary>Advances the drive between fixes, on the host's own clock. Returns the resulting progress.</summary>
    public NavProgress? Tick(long timeMs) => Run(h => SnavNative.Tick(h, timeMs));

    /// <summary>Convenience overload reading the clock itself.</summary>
    public NavProgress? Tick() => Tick(Now);

    /// <summary>
    /// Feeds one sample of the device's own motion (yaw rate in deg/s, accelerations in m/s²).
    /// Ignored unless <see cref="NavOptions.Motion"/> is on.
    /// </summary>
    public void Motion(NavMotionSample sample)
    {
        // With motion off, no native call is made at all.
        if (!Options.Motion)
        {
            return;
        }

        Run(h => SnavNative.Motion(h, sample.TimeMs, sample.YawRateDps, sample.AccelX, sample.AccelY));
    }

    /// <summary>Picks one of the alternatives by its number. Negative numbers are ignored.</summary>
    public void ChooseAlternative(int index)
    {
        if (index < 0)
        {
            return;
        }

        // The cast cannot wrap, since negatives returned above.
        Run(h => SnavNative.ChooseAlternative(h, (uint)index));
    }

    /// <summary>Sets what the drive is told to steer away from.</summary>
    public void SetAvoid(IEnumerable<NavAvoid> avoid)
    {
        _ = avoid ?? throw new ArgumentNullException(nameof(avoid));
        var json = NavAvoids.ToJson(avoid);
        Avoid = [.. json.Select(a => NavAvoids.Of(Json.S(a)!)!.Value)];
        Run(h => SnavNative.SetAvoid(h, json.ToJsonString()));
    }

    void ResetSession()
    {
        session = null;
        probesRefused = false;
        Online = true;
        Speeding = null;
        Alternatives = [];
    }

    /// <summary>Feeds one fix and returns the resulting progress.</summary>
    /// <remarks>Guidance events arrive in the same reply and are raised first.</remarks>
    public NavProgress? Update(NavFix fix)
    {
        _ = fix ?? throw new ArgumentNullException(nameof(fix));
        // Recorded even when the controller is already disposed and the fix goes nowhere.
        LastFix = fix;
        lastFixMs = fix.Time;
        // Taken with the fix time so Now can carry it forward between fixes.
        lastFixTicks = Stopwatch.GetTimestamp();
        return Run(h => SnavNative.Update(h, fix.At.Lng, fix.At.Lat, fix.Speed, fix.Course, fix.Accuracy, fix.Time));
    }

    /// <summary>Takes the faster course that was proposed.</summary>
    public void AcceptFaster() => Run(SnavNative.AcceptFaster);

    /// <summary>Replaces the stops not yet reached without a replan.</summary>
    public void SetStopsLeft(IEnumerable<NavStop> stops)
    {
        _ = stops ?? throw new ArgumentNullException(nameof(stops));
        // Materialised once because the stops are read twice, for remembering and for the JSON.
        var list = stops.ToList();
        foreach (var stop in list)
        {
            Remember(stop);
        }

        var json = new JsonArray([.. list.Select(s => s.ToJson())]).ToJsonString();
        // Marks the reply notable, so the stop table is checked afterwards.
        Run(h => SnavNative.SetStops(h, json), stopsChanged: true);
    }

    /// <summary>The driver passed without taking the stop.</summary>
    public void SkipStop(string id)
    {
        _ = id ?? throw new ArgumentNullException(nameof(id));
        Run(h => SnavNative.SkipStop(h, id), stopsChanged: true);
    }

    /// <summary>The driver has finished the job at the stop.</summary>
    public void CompleteStop(string id)
    {
        _ = id ?? throw new ArgumentNullException(nameof(id));
        Run(h => SnavNative.CompleteStop(h, id), stopsChanged: true);
    }

    /// <summary>Several of them in one go, in the same order — one reply.</summary>
    public void CompleteStops(IEnumerable<string> ids)
    {
        _ = ids ?? throw new ArgumentNullException(nameof(ids));
        var json = new JsonArray([.. ids.Select(i => JsonValue.Create(i))]).ToJsonString();
        Run(h => SnavNative.CompleteStops(h, json), stopsChanged: true);
    }

    /// <summary>Takes a stop back into the course.</summary>
    public void ReopenStop(string id)
    {
        _ = id ?? throw new ArgumentNullException(nameof(id));
        Run(h => SnavNative.ReopenStop(h, id), stopsChanged: true);
    }

    /// <summary>Ends the drive.</summary>
    public void Stop() => Run(SnavNative.Stop);

    /// <summary>The file <see cref="StartJournal"/> writes, or <c>null</c> while no journal runs.</summary>
    public string? JournalPath
    {
        get
        {
            lock (journalGate)
            {
                return journalPath;
            }
        }
    }

    /// <summary>The last failure while preparing or writing the journal, or <c>null</c>. Cleared by <see cref="StartJournal"/>.</summary>
    public Exception? JournalError { get; private set; }

    /// <summary>Starts keeping the drive's own diagnosis in a UTF-8 text file, appended to as rows come in.</summary>
    /// <param name="path">The file to append to.</param>
    /// <param name="every">How long rows may stay unwritten. <c>null</c> or not positive means five seconds.</param>
    public void StartJournal(string path, TimeSpan? every = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // TimeSpan.Zero, a negative span or null all become five seconds.
        var interval = every is { } e && e > TimeSpan.Zero ? e : TimeSpan.FromSeconds(5);
        // Lock order is always journalGate first, then gate. Run and Raise take only gate, so the
        // two locks never wait on each other in reverse.
        lock (journalGate)
        {
            // Restarting closes the running journal first, flushing its rows to the old path.
            StopJournalHeld();
            lock (gate)
            {
                if (disposed)
                {
                    // journalPath is still null here, so nothing is left half-started.
                    return;
                }

                SnavNative.Journal(handle, true);
            }

            JournalError = null;
            // Resolved once, so a later change of the current directory does not move the file.
            journalPath = Path.GetFullPath(path);
            try
            {
                var dir = Path.GetDirectoryName(journalPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);                             // the folder may not exist yet
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // The timer is still started below; writes that fail after this record their own
                // failure in JournalError.
                JournalError = ex;
            }

            // Timer callbacks run on the thread pool and take journalGate like any other writer.
            journalTimer = new Timer(_ => WriteJournal(), null, interval, interval);
        }
    }

    /// <summary>Stops the journal; rows collected since the last write are written first.</summary>
    public void StopJournal()
    {
        lock (journalGate)
        {
            StopJournalHeld();
        }
    }

    /// <remarks>The caller holds <see cref="journalGate"/>.</remarks>
    private void StopJournalHeld()
    {
        if (journalPath is null)
        {
            return;
        }

        // Disposing the timer does not wait for a callback already running. Such a callback blocks
        // on journalGate, and once it gets in it finds journalPath null and writes nothing.
        journalTimer?.Dispose();
        journalTimer = null;
        lock (gate)
        {
            if (!disposed)
            {
                // Collection is switched off before the last take, so no rows arrive after the
                // final write.
                SnavNative.Journal(handle, false);
            }
        }

        WriteJournalHeld();                                                     // what the last interval had not reached yet
        // Cleared only after the final write, which needs the path.
        journalPath = null;
    }

    private void WriteJournal()
    {
        lock (journalGate)
        {
            WriteJournalHeld();
        }
    }

    /// <remarks>The caller holds <see cref="journalGate"/>.</remarks>
    private void WriteJournalHeld()
    {
        if (journalPath is null)
        {
            return;
        }

        try
        {
            string text;
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }

                text = SnavNative.JournalTake(handle);
            }

            if (text.Length > 0)
            {
                // An empty take writes nothing, so no empty file is created.
                File.AppendAllText(journalPath, text, JournalText);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Journalling is a convenience, never a reason to fail guidance.
            JournalError = ex;
        }
    }

    public void Dispose()
    {
        // The journal is stopped before disposed is set, so the last rows can still be taken from
        // the live handle.
        StopJournal();
        lock (gate)
        {
            // A second Dispose stops here; the StopJournal above already did nothing since no path
            // was left.
            if (disposed)
            {
                return;
            }

            disposed = true;
        }

        // Cancel comes before the handle is disposed. Awaits still pending then end in
        // OperationCanceledException, which the fetch methods drop once disposed is true.
        disposing.Cancel();                                                     // abandons replies that may still be in flight
        handle.Dispose();
        disposing.Dispose();
        started?.TrySetCanceled();
    }

    // --- internals ---

    private NavProgress? Run(Func<SnavHandle, string> call, bool stopsChanged = false)
    {
        string json;
        lock (gate)
        {
            if (disposed)
            {
                return null;
            }

            // The native handle is only touched under gate. Events are raised after the lock is
            // released, so handlers can call back into the controller and other threads are not
            // held up while they run.
            json = call(handle);
        }

        return Raise(NavEvents.Parse(json), stopsChanged);
    }

    /// <summary>
    /// Feeds engine events without a native call; stop states are checked only if one of them is
    /// notable.
    /// </summary>
    internal NavProgress? Feed(string eventsJson) => Raise(NavEvents.Parse(eventsJson), false);

    /// <summary>Remembers the latest shape of a stop by id, without its state; a new id is appended to the order stops were seen in.</summary>
    private void Remember(NavStop s)
    {
        // A stop with an empty id is never remembered and so never gets a sequence number.
        if (s.Id.Length == 0)
        {
            return;
        }

        // Under gate, because router answers raise routes on other threads than the fixes.
        lock (gate)
        {
            if (!known.ContainsKey(s.Id))
            {
                // Only a new id is appended, so a repeated stop keeps its first position.
                seen.Add(s.Id);
            }

            // State is stripped, so AllStops always applies the engine's current state.
            known[s.Id] = s with { State = null };
        }
    }

    private NavProgress? Raise(IReadOnlyList<NavEvent> events, bool stopsChanged)
    {
        NavProgress? fix = null;
        TaskCompletionSource? routed = null;                                    // the start a route in this reply completes
        // Stop-changing calls start as notable, so the table is checked even when the reply
        // carries only progress.
        var notable = stopsChanged;
        // A first pass remembers every stop the reply carries before any handler runs, so a
        // handler for an earlier event in the same reply already finds the shapes in AllStops.
        foreach (var e in events)
        {
            // These events never change how the stops look; every other kind marks the reply
            // notable.
            if (e is not (NavProgressEvent or NavAnnouncementEvent or NavNeedRouteEvent or NavNeedMatchEvent or NavProbeEvent or NavReportEvent
                or NavSpeedingEvent or NavSpeedingEndedEvent or NavConnectionEvent or NavReturnToRouteEvent or NavAlternativesEvent))
            {
                notable = true;                                                 // anything else may change how the stops look
            }

            switch (e)
            {
                case NavRouteEvent routeEvent:                                  // before StateChanged: handlers may ask for the stops left
                    foreach (var s in routeEvent.Route.Stops)
                    {
                        Remember(s);
                    }

                    break;
                case NavArriveEvent { Arrival.Stop: { } arrivedStop }:
                    Remember(arrivedStop);
                    break;
                case NavApproachEvent approachEvent:
                    Remember(approachEvent.Approach.Stop);
                    break;
            }
        }

        foreach (var e in events)
        {
            switch (e)
            {
                case NavStateEvent { State: var state }:
                    State = state;
                    if (state != NavState.Guiding)
                    {
                        // Calm holds only while guiding; any other state clears it.
                        SetCalm(false);
                    }

                    if (state == NavState.FreeDrive)                            // without a course there is no route or progress to show
                    {
                        Route = null;
                        Progress = null;
                    }

                    // The pattern groups the three states; the event is raised only when there
                    // were alternatives to clear.
                    if (state is NavState.Idle or NavState.Arrived or NavState.FreeDrive && Alternatives.Count > 0)
                    {
                        Alternatives = [];                                      // a finished run has no alternatives left
                        AlternativesChanged?.Invoke(this, Alternatives);
                    }

                    StateChanged?.Invoke(this, state);
                    if (state == NavState.Failed)
                    {
                        var cause = LastRouteError;
                        // A Failed state fails the start task; cause may be null when no router
                        // failure preceded it. Once the task has a result, this has no effect.
                        started?.TrySetException(new NavRouteException(
                            "the route could not be loaded", cause?.Status, cause?.ServerMessage, cause?.IsConnectionFailure ?? false, cause));
                    }

                    break;
                case NavRouteEvent { Route: var r }:
                    Route = r;
                    RouteChanged?.Invoke(this, r);
                    // Only the first route completes the start task, once the whole reply is raised.
                    // Later reroutes find it already completed, and TrySetResult does nothing.
                    routed = started;
                    break;
                case NavProgressEvent { Progress: var p }:
                    // With several progress events in one reply, the last one is returned.
                    fix = Progress = p;
                    SetCalm(p.Calm);
                    ProgressChanged?.Invoke(this, p);
                    break;
                case NavAnnouncementEvent { Announcement: var a }:
                    Announcement?.Invoke(this, a);
                    break;
                case NavArriveEvent { Arrival: var arrived }:
                    Arrived?.Invoke(this, arrived);
                    break;
                case NavRerouteEvent { Reason: var reason }:
                    Rerouted?.Invoke(this, reason);
                    break;
                case NavFasterRouteEvent { Faster: var f }:
                    FasterRouteFound?.Invoke(this, f);
                    break;
                case NavApproachEvent { Approach: var approach }:
                    Approached?.Invoke(this, approach);
                    break;
                case NavLeftUnfinishedEvent { Left: var left }:
                    LeftUnfinished?.Invoke(this, left);
                    break;
                case NavNeedRouteEvent { Need: var need }:
                    // Only a non-empty session id replaces the kept one; a missing or empty one
                    // leaves the previous session in place.
                    if (Json.S(need.OpenBody["session"]) is { Length: > 0 } sid)
                    {
                        session = sid;
                    }

                    RouteRequested?.Invoke(this, need);
                    // FetchAsync is not awaited. It runs synchronously up to its first incomplete
                    // await, so a router that answers at once feeds its reply back through Run,
                    // raising those events, before this loop moves on.
                    FetchAsync(need);                                           // the answer is fed back when it arrives
                    break;
                case NavSpeedingEvent { Speeding: var speeding }:
                    Speeding = speeding;
                    SpeedingStarted?.Invoke(this, speeding);
                    break;
                case NavSpeedingEndedEvent:
                    Speeding = null;
                    SpeedingEnded?.Invoke(this, EventArgs.Empty);
                    break;
                case NavConnectionEvent { Online: var online }:
                    Online = online;
                    ConnectionChanged?.Invoke(this, online);
                    break;
                case NavReturnToRouteEvent { ReturnToRoute: var rejoin }:
                    ReturnToRoute?.Invoke(this, rejoin);
                    break;
                case NavAlternativesEvent { Routes: var routes }:
                    Alternatives = routes;
                    AlternativesChanged?.Invoke(this, routes);
                    break;
                case NavNeedMatchEvent { Need: var need }:
                    if (Json.S(need.Body["session"]) is { Length: > 0 } msid)
                    {
                        session = msid;
                    }

                    MatchRequested?.Invoke(this, need);
                    FetchMatchAsync(need);                                      // the answer is fed back when it arrives
                    break;
                case NavProbeEvent { Probe: var probe }:
                    ProbesReady?.Invoke(this, probe);
                    SendProbesAsync(probe);
                    break;
                case NavReportEvent { Report: var report }:
                    ReportReady?.Invoke(this, report);
                    SendReportAsync(report);
                    break;
            }
        }

        StatesAfter(fix, notable);
        routed?.TrySetResult();
        return fix;
    }

    /// <summary>
    /// Raises <see cref="StopStatesChanged"/> when the stop states moved: checked on a notable event, and
    /// otherwise only when a fix changed the held set.
    /// </summary>
    private void StatesAfter(NavProgress? progress, bool notable)
    {
        // Reached from fetch continuations too, so after disposal no table is read.
        if (disposed)
        {
            return;
        }

        if (!notable && progress is not null)                                       // a plain fix: only look further when its held set moved
        {
            // The held set as a fingerprint string, e.g. stops a and b in states 1 and 2 give
            // "a:1,b:2". An unchanged fingerprint on a plain fix skips the native table read.
            var held = string.Join(",", progress.StopStates.Select(s => s.Id + ":" + (int)s.State));
            if (held == lastHeld)
            {
                return;
            }

            lastHeld = held;
        }
        else if (!notable)
        {
            return;
        }

        // The full table is read and compared too, so a table equal to the last one shown raises
        // nothing even on a notable event.
        var states = StopStates();
        var fingerprint = string.Join(",", states.Select(s => s.Id + ":" + (int)s.State));
        if (fingerprint == lastStates)
        {
            return;
        }

        lastStates = fingerprint;
        StopStatesChanged?.Invoke(this, states);
    }

    private async Task FetchMatchAsync(NavNeedMatch need)
    {
        string? body = null;
        NavRouteException? failure = null;
        try
        {
            // Only free-drive routers can match; for any other the request fails.
            if (Router is not INavFreeDriveRouter matcher)
            {
                // Thrown into this method's own catch, so it reaches the engine as a failed match.
                throw new NavRouteException("sNav: the router has no free drive");
            }

            body = await matcher.MatchAsync(need, disposing.Token);
        }
        catch (OperationCanceledException) when (disposed)
        {
            return;
        }
        catch (NavRouteException ex)
        {
            failure = ex;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)              // anything else behaves like a refusal
        {
            failure = new NavRouteException(ex.Message, null, ex);
        }

        // After disposal neither events nor native calls follow.
        if (disposed)
        {
            return;
        }

        if (failure is not null)
        {
            MatchRequestFailed?.Invoke(this, failure);
        }

        // Every request id gets either an answer or a failure back, including when the router
        // cannot match at all.
        Run(h => body is null ? SnavNative.MatchFailed(h, need.Id) : SnavNative.MatchAnswer(h, need.Id, body));
    }

    /// <summary>Sends the probes the drive produced, best effort.</summary>
    private async Task SendProbesAsync(NavProbe probe)
    {
        // Nothing is sent once the session refused, when the router cannot take probes, or when
        // there are no samples.
        if (probesRefused || Router is not INavProbeRouter sink || probe.Samples.Count == 0)
        {
            return;
        }

        try
        {
            // Only an explicit refusal (false) stops further probes for this session
            if (await sink.SendProbesAsync(probe, session, disposing.Token) is false)
            {
                probesRefused = true;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // best effort — see method summary
        }
    }

    /// <summary>Raises <see cref="CalmChanged"/> only when the value moved.</summary>
    private void SetCalm(bool now)
    {
        if (now == Calm)
        {
            return;
        }

        Calm = now;
        CalmChanged?.Invoke(this, now);
    }

    /// <summary>Sends a workday report through the router; an explicit refusal switches reports off for the rest of the run.</summary>
    private async Task SendReportAsync(NavReport report)
    {
        if (Router is not INavProgressRouter sink)
        {
            return;
        }

        // The run number is captured before the await. If a new StartAsync bumps runNo while the
        // report is out, the refusal no longer switches reports off. StartFreeDrive does not bump
        // it.
        var of = runNo;
        bool? wanted = null;
        try
        {
            wanted = await sink.SendProgressAsync(report, disposing.Token);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // best effort, like probes
        }

        // Only an explicit false counts; an exception leaves wanted null and reports stay on.
        if (wanted is false && !disposed && of == runNo)
        {
            Run(SnavNative.ReportsOff);
        }
    }

    private async Task FetchAsync(NeedRoute need)
    {
        string? body = null;
        NavRouteException? failure = null;
        try
        {
            body = await Router.FetchAsync(need, disposing.Token);
        }
        catch (OperationCanceledException) when (disposed)
        {
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)              // any router failure looks the same to the engine
        {
            failure = NavRouteException.Of(ex);
        }

        if (disposed)
        {
            return;
        }

        // Set before the engine hears of the failure, so a Failed state raised by the reply below
        // finds the cause when it completes the start task.
        LastRouteError = failure;                                               // cleared again when the load succeeds
        if (failure is not null)
        {
            RouteRequestFailed?.Invoke(this, failure);
        }

        Run(h => body is null ? SnavNative.Failed(h, need.Id) : SnavNative.Answer(h, need.Id, body));
    }

    // Without a byte order mark.
    private static readonly System.Text.UTF8Encoding JournalText =
        new(encoderShouldEmitUTF8Identifier: false);
}
