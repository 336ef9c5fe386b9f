/*
 * Checks the view models that sit on a NavController: guidance texts, the speaker, run controls,
 * the map binding, the clock and the offline corridor. TestSpeech, TestMap, TestMotion and
 * TestRegions record every call as text, so tests assert on what a view model asked for. Flaky
 * fails its second fetch to push the controller offline. Fixes are placed at known distances from
 * the route's points, so the banner and distance texts can be checked against worked numbers.
 */
using System.Text.Json.Nodes;
using Dratarel.SNav;

namespace Dratarel.SNav.Tests;

/// <summary>
/// Records each spoken line as "voice id/language: text". Its voice list has one de-DE and two
/// en-US voices.
/// </summary>
sealed class TestSpeech : INavSpeechOutput
{
    public List<string> Said { get; } = [];
    public IReadOnlyList<NavVoiceInfo> Voices { get; } = [new("de", "Katja", "de-DE"), new("en", "Jenny Neural", "en-US"), new("en2", "Zira", "en-US")];
    public Task SpeakAsync(string text, NavVoiceInfo voice, string language, CancellationToken cancel)
    {
        // voice?.Id prints nothing when no voice is passed.
        Said.Add($"{voice?.Id}/{language}: {text}");
        return Task.CompletedTask;
    }
}

sealed class TestMap : ISNavMap
{
    public List<string> Calls { get; } = [];
    /// <summary>
    /// Keeps each marker's tap callback by id so a test can call it as a tap.
    /// </summary>
    public Dictionary<string, Action<string>?> Markers { get; } = [];
    public void AddLines(string id, JsonObject featureCollection, SNavLineStyle style) => Calls.Add("lines " + id + " " + featureCollection["features"]!.AsArray().Count);
    public void AddPoints(string id, JsonObject featureCollection, SNavPointStyle style) => Calls.Add("points " + id + " " + featureCollection["features"]!.AsArray().Count);
    public void SetData(string id, JsonObject featureCollection) => Calls.Add("data " + id + " " + featureCollection["features"]!.AsArray().Count);
    public void RemoveLayer(string id) => Calls.Add("remove " + id);
    public Task<bool> RunLocationAsync(string script) { Calls.Add("run " + script); return Task.FromResult(true); }
    public bool SetMarker(SNavMarker marker, Action<string>? tapped) { Markers[marker.Id] = tapped; Calls.Add("marker " + marker.Id + " " + marker.Text); return true; }
    public bool RemoveMarker(string id) { Calls.Add("unmark " + id); return Markers.Remove(id); }
    /// <summary>
    /// A null fps is recorded as "fps " with nothing after it, as happens at detach.
    /// </summary>
    public Task<bool> SetMaxFpsAsync(int? fps) { Calls.Add("fps " + fps); return Task.FromResult(true); }
    /// <summary>
    /// True when any script run through RunLocationAsync contains the given text.
    /// </summary>
    public bool Ran(string part) => Calls.Any(c => c.StartsWith("run ") && c.Contains(part));
}

/// The view models on a controller driven along a route.
public class ViewModelTests
{
    [Fact]
    public async Task GuidanceShowsTheTurnAheadAndTheArrival()
    {
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()));
        // Now is fixed so the ETA text is predictable; SpeedingChime enables the Chime event.
        using var guidance = new SNavGuidance(nav) { Now = () => new DateTime(2026, 5, 1, 12, 0, 0), SpeedingChime = true };
        var changes = 0;
        var chimes = 0;
        guidance.Changed += (_, _) => changes++;
        guidance.Chime += (_, _) => chimes++;

        nav.Update(new NavFix(new LngLat(14.005, 50), 1000, 10, Course: 90));
        Assert.Equal("Turn left on Road 1", guidance.Banner);
        // 14.005 is 0.005° of longitude, about 358 m, before the corner, shown as 360 m. Adding
        // the 553 m from corner to A gives the 910 m left to stop 1.
        Assert.Equal("360 m", guidance.BannerDistance);
        // Lanes are not shown yet at 360 m, but are at 210 m (0.003°, about 215 m).
        Assert.Null(guidance.Lanes);
        Assert.Equal(new SNavSpeedLimitBadge("50", false, false), guidance.SpeedLimit);
        Assert.StartsWith("12:01", guidance.EtaText);
        Assert.Equal("1 min · 910 m", guidance.LeftText);
        Assert.Equal("Stop 1", guidance.StopText);
        Assert.Equal("Stops left: 1", guidance.StopsLeftText);
        Assert.True(changes > 0);

        nav.Update(new NavFix(new LngLat(14.007, 50), 2000, 20, Course: 90));
        Assert.Equal("210 m", guidance.BannerDistance);
        Assert.Equal(NavLaneDirections.Left, Assert.Single(guidance.Lanes!).Arrow);

        // This fix is 0.001° of latitude, about 110 m, south of the route while heading east. The
        // banner asks to return and the arrow points 90° left. At 20 m/s (72 km/h) the car is over
        // the 50 limit, so it chimes once.
        nav.Update(new NavFix(new LngLat(14.008, 49.999), 5000, 20, Course: 90));
        Assert.Equal("Return to the route", guidance.Banner);
        Assert.Equal(-90, guidance.ReturnArrowDeg!.Value, 0);
        Assert.Equal("110 m", guidance.BannerDistance);
        Assert.Equal(1, chimes);
        Assert.True(guidance.SpeedLimit!.Speeding);

        // At 1 m/s with 60000 ms steps each fix moves 60 m, driving on to B until all stops are
        // reached and no distance is shown.
        nav.Drive(Routes.Along([Routes.Corner, Routes.A, Routes.B], 1, 6000, stepMs: 60000));
        Assert.Equal("All stops reached", guidance.Banner);
        Assert.Null(guidance.BannerDistance);
    }

    [Fact]
    public async Task EtaIsTheArrivalAtTheStopOfTheCurrentLeg()
    {
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()));
        using var guidance = new SNavGuidance(nav) { Now = () => new DateTime(2026, 5, 1, 12, 0, 30) };
        // Standing at A ends the first leg, so the next fix is on leg 1 and the ETA is to stop b.
        nav.Update(new NavFix(Routes.A, 1000, 0));
        nav.Update(new NavFix(new LngLat(14.0128, 50.005), 2000, 10));
        Assert.Equal(1, nav.Progress!.Leg);
        Assert.StartsWith("12:01", guidance.EtaText);
    }

    [Fact]
    public async Task SpeedLimitShowsInMiles()
    {
        using var nav = new NavController(new NavRecordedRouter(Routes.TwoLegs(100)));
        await nav.StartAsync(Routes.Start, Routes.TwoStops, units: "miles");
        using var guidance = new SNavGuidance(nav);
        nav.Update(new NavFix(new LngLat(14.001, 50), 1000, 10));
        // A 100 km/h limit shown in miles reads 62 (100 / 1.609 ≈ 62.1). 0.009° of longitude,
        // about 644 m, reads 0.4 mi.
        Assert.Equal(new SNavSpeedLimitBadge("62", true, false), guidance.SpeedLimit);
        Assert.Equal("0.4 mi", guidance.BannerDistance);
    }

    [Fact]
    public async Task SpeakerSaysEachAnnouncementInTheRoutesVoiceUntilMuted()
    {
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()));
        var speech = new TestSpeech();
        using var speaker = new SNavSpeaker(nav, speech);
        nav.Update(new NavFix(new LngLat(14.005, 50), 1000, 10));
        // The alert text is spoken at about 358 m and the pre text at about 72 m. Both use the
        // en-US voice with id en, in the route's language.
        nav.Update(new NavFix(new LngLat(14.009, 50), 2000, 10));
        Assert.Equal(["en/en-US: Soon: Turn left", "en/en-US: Turn left now"], speech.Said);
        Assert.Equal("Jenny Neural", speaker.Voice!.Name);

        speaker.Muted = true;
        // While muted, the speaker stays silent for this fix past the turn.
        nav.Update(new NavFix(new LngLat(14.01, 50.002), 3000, 10));
        Assert.Equal(2, speech.Said.Count);
    }

    [Fact]
    public async Task RunControlsEndTheRunOnceAndMakeASpeakerForTheVoice()
    {
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()));
        var speech = new TestSpeech();
        using var controls = new SNavRunControls(nav, makeSpeaker: () => new SNavSpeaker(nav, speech));
        var ended = 0;
        var voice = new List<bool>();
        controls.RunEnded += (_, _) => ended++;
        controls.VoiceChanged += (_, v) => voice.Add(v);

        Assert.False(controls.Voice);
        // Voice starts off; ToggleVoice builds a speaker through makeSpeaker and raises
        // VoiceChanged with true.
        controls.ToggleVoice();
        Assert.True(controls.Voice);
        Assert.Equal("Mute", controls.VoiceButtonLabel);
        Assert.Equal([true], voice);

        // Setting OnExit lets the controls show on their own.
        controls.OnExit = () => { };
        Assert.True(controls.ShowControlsAlone);
        nav.Drive(Routes.Along([Routes.Start, Routes.Corner, Routes.A, Routes.B], 1, 1000, stepMs: 60000));
        // A last fix at B long after the drive; RunEnded is still raised only once.
        nav.Update(new NavFix(Routes.B, 999999, 0));
        Assert.Equal(1, ended);
        Assert.True(controls.ShowRunEnded);
        Assert.False(controls.ShowControlsAlone);
        Assert.Equal(2, controls.Run.Stops.Count);
        // The speaker made by ToggleVoice spoke the final "Arrive now".
        Assert.Contains(speech.Said, s => s.EndsWith("Arrive now"));
    }

    [Fact]
    public async Task MapBindingDrawsTheRouteAndFollowsTheDrive()
    {
        var map = new TestMap();
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()), new NavOptions { CalmManeuverM = 300 });
        var binding = new SNavMapBinding(map, nav);
        await binding.AttachAsync();
        Assert.True(binding.LocationAvailable);
        // Layers are added in this order: later legs, leg casing, current leg, then the two stops.
        Assert.Equal(["lines snav-later 1", "lines snav-leg-casing 1", "lines snav-leg 1", "points snav-stops 2"],
            map.Calls.Where(c => c.StartsWith("lines") || c.StartsWith("points")));

        map.Calls.Clear();
        nav.Update(new NavFix(new LngLat(14.0095, 50), 1000, 5));
        Assert.True(map.Ran("m.pushLocation({lat:50,lng:14.0095,course:89.99"));
        // The fix is about 36 m before the corner, inside the 300 m set by CalmManeuverM. The test
        // expects a line arrow on snav-leg and a zoom-18 tracking camera.
        Assert.True(map.Ran("setLineArrow(\"snav-leg\",654.7"));
        Assert.True(map.Ran("setTrackingCamera({zoom:18}"));

        map.Calls.Clear();
        nav.Update(new NavFix(Routes.A, 2000, 0));
        nav.Update(new NavFix(new LngLat(14.011, 50.005), 3000, 5));
        // Once past A, the leg layer holds the second leg, the later-legs layer is empty and one
        // stop remains.
        Assert.Contains("data snav-leg 1", map.Calls);
        Assert.Contains("data snav-later 0", map.Calls);
        Assert.Contains("data snav-stops 1", map.Calls);

        map.Calls.Clear();
        nav.Update(new NavFix(new LngLat(14.012, 50.005), 4000, 12));
        nav.Update(new NavFix(new LngLat(14.013, 50.005), 5000, 12));
        // At 12 m/s away from a maneuver, the map is capped to 10 fps once, and only one location
        // push is made over these two fixes.
        Assert.Equal(["fps 10"], map.Calls.Where(c => c.StartsWith("fps")));
        Assert.Single(map.Calls, c => c.Contains("pushLocation"));

        map.Calls.Clear();
        await binding.DetachAsync();
        // Detach first clears the fps cap, then removes the four layers and gives the location
        // source back to the device. After that, fixes no longer reach the map.
        Assert.Equal(["fps ", "remove snav-leg", "remove snav-leg-casing", "remove snav-later", "remove snav-stops"], map.Calls.Take(5));
        Assert.True(map.Ran("setLocationSource('device')"));
        map.Calls.Clear();
        nav.Update(new NavFix(new LngLat(14.014, 50.005), 6000, 12));
        Assert.Empty(map.Calls);
    }

    sealed class TestMotion : INavMotionSource
    {
        public List<string> Calls { get; } = [];
        public event EventHandler<NavMotionSample>? Sample;
        public void Start(double rateHz) => Calls.Add("start " + rateHz);
        public void Stop() => Calls.Add("stop");
        public void Dispose() { }
        public void Send(NavMotionSample s) => Sample?.Invoke(this, s);
    }

    [Fact]
    public async Task ClockTicksWhileGuidingAndRunsTheMotionSource()
    {
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()));
        var motion = new TestMotion();
        // With a 20 ms period the clock starts the motion source with 20 and ticks while guiding.
        // The loop waits up to 5 s for three ticks.
        using var clock = new SNavClock(nav, motion, TimeSpan.FromMilliseconds(20));
        Assert.True(clock.Running);
        Assert.Equal(["start 20"], motion.Calls);
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (clock.Ticks < 3 && DateTime.UtcNow < deadline)
            await Task.Delay(20);
        Assert.True(clock.Ticks >= 3);

        // Stopping the controller stops the clock and its motion source.
        nav.Stop();
        Assert.False(clock.Running);
        Assert.Equal(["start 20", "stop"], motion.Calls);
    }

    sealed class TestRegions : ISNavOfflineRegions
    {
        public List<string> Calls { get; } = [];
        public string InUse { get; private set; } = null!;
        public Task<SNavCorridorEstimate> EstimateAsync(string id, IReadOnlyList<SNavBox> boxes, int maxZoom, CancellationToken cancel)
        {
            Calls.Add($"estimate {boxes.Count} z{maxZoom}");
            // The estimated size is 1000 per box and fits only at zoom 14 or lower. The corridor
            // therefore steps down from 15 to 14 before downloading.
            return Task.FromResult(new SNavCorridorEstimate(boxes.Count * 1000, maxZoom <= 14, true));
        }
        public Task DownloadAsync(string id, IReadOnlyList<SNavBox> boxes, int maxZoom, IProgress<double> progress, CancellationToken cancel)
        {
            Calls.Add($"download z{maxZoom}");
            return Task.CompletedTask;
        }
        public Task<IReadOnlyList<string>> ListAsync() => Task.FromResult<IReadOnlyList<string>>([]);
        public Task RemoveAsync(string id) => Task.CompletedTask;
        public Task<bool> UseAsync(string id) { InUse = id; Calls.Add("use"); return Task.FromResult(true); }
        public Task UseOnlineAsync() { InUse = null!; Calls.Add("online"); return Task.CompletedTask; }
    }

    sealed class Flaky(string answer) : INavRouter
    {
        public int Calls;
        /// <summary>
        /// Only the second call fails.
        /// </summary>
        public Task<string> FetchAsync(NeedRoute need, CancellationToken cancel = default) =>
            ++Calls == 2 ? throw new HttpRequestException("no network") : Task.FromResult(answer);
    }

    [Fact]
    public async Task OfflineCorridorIsDownloadedAndUsedWhileOffline()
    {
        var router = new Flaky(Routes.TwoLegs());
        using var nav = new NavController(router);
        var regions = new TestRegions();
        using var corridor = new SNavOfflineCorridor(nav, regions).Attach();
        await nav.StartAsync(Routes.Start, Routes.TwoStops);
        // Pending is awaited after each change because the corridor's work runs asynchronously
        // after controller events.
        await corridor.Pending;
        Assert.Equal(SNavCorridorStatus.Ready, corridor.State.Status);
        Assert.Equal(14, corridor.State.MaxZoom);
        Assert.Equal(["estimate 1 z15", "estimate 1 z14", "download z14"], regions.Calls);

        nav.SkipStop("a");                  // the replan fails: offline
        await corridor.Pending;
        Assert.False(nav.Online);
        // While offline, the downloaded region is put in use; back online it is released to null.
        Assert.Equal(corridor.RegionId, regions.InUse);

        nav.Tick(nav.Now + 20000);          // the retry gets through: online again
        await corridor.Pending;
        Assert.True(nav.Online);
        Assert.Null(regions.InUse);
        // Three fetches: the start, the failed replan and the retry.
        Assert.Equal(3, router.Calls);
    }
}
