/*
 * Drives NavController through recorded or fake routers to check the features that change a
 * running route. These are alternatives and their map chips, avoid options, traffic rechecks, free
 * drive with road matching, progress reports and probes, and continuous runs where stops wait to
 * be completed. NavRecordedRouter takes the answers to hand out and records each request and
 * match, so tests read Requests and Matches to see what the controller sent. Sink replaces it
 * where reports and probes must be counted.
 */
using System.Text.Json.Nodes;
using Dratarel.SNav;

namespace Dratarel.SNav.Tests;

/// Alternatives, avoid, live traffic, free drive, probes, reports and continuous runs.
public class RunTests
{
    static readonly LngLat North = new(14.0, 50.008), NorthEast = new(14.01, 50.008);
    /// <summary>
    /// Start → North → NorthEast → A is about 884 + 715 + 332 = 1931 m, against 716 + 553 = 1269 m
    /// for the direct first leg, so this alternative is about 663 m longer.
    /// </summary>
    static string Longer => Routes.Answer(50, [Routes.Start, North, NorthEast, Routes.A], [Routes.A, Routes.B]);

    [Fact]
    public async Task AlternativesAreOfferedChosenAndDroppedWhenLeftBehind()
    {
        var router = new NavRecordedRouter(Routes.WithAlternatives(Routes.TwoLegs(), Longer));
        using var nav = new NavController(router, new NavOptions { AlternativesWindowMs = 10000 });
        using var guidance = new SNavGuidance(nav);
        var offered = new List<int>();
        nav.AlternativesChanged += (_, a) => offered.Add(a.Count);
        await nav.StartAsync(Routes.Start, new NavRouteChoices(5, [NavAvoid.Ferries]), Routes.TwoStops);

        // Five alternatives were chosen, but the request carries 2.
        Assert.Equal(2, (int)router.Requests[0].DratarelBody["alternatives"]!);
        Assert.Equal(["ferries"], router.Requests[0].OpenBody["avoid"]!.AsArray().Select(a => (string)a!));
        var alternative = Assert.Single(guidance.Alternatives);
        // Toll comes from WithAlternatives, which marks the first alternative.
        Assert.True(alternative.Toll);
        Assert.InRange(alternative.DeltaLengthM, 660, 680);
        // About 663 m at the 50 km/h limit is roughly 48 s, shown as +1 min.
        Assert.Equal("+1 min", guidance.AlternativeLabel(alternative));
        Assert.Equal(North, alternative.Shape[1]);

        var reasons = new List<NavRerouteReason>();
        nav.Rerouted += (_, r) => reasons.Add(r);
        // Index 3 is out of range: nothing is rerouted and the alternative stays offered.
        nav.ChooseAlternative(3);
        Assert.Empty(reasons);
        guidance.Choose(alternative);
        Assert.Equal([NavRerouteReason.Alternative], reasons);
        Assert.Equal(North, nav.Route!.Legs[0].Shape[1]);
        Assert.Empty(nav.Alternatives);
        // AlternativesChanged fired once with one alternative and once with none after the choice.
        Assert.Equal([1, 0], offered);

        using var later = new NavController(new NavRecordedRouter(Routes.WithAlternatives(Routes.TwoLegs(), Longer)), new NavOptions { AlternativesWindowMs = 10000 });
        await later.StartAsync(Routes.Start, new NavRouteChoices(1), Routes.TwoStops);
        // With a 10000 ms window, the alternative is still offered at 11000 and at the corner at
        // 12000, and is gone by the fix at 21000.
        later.Update(new NavFix(new LngLat(14.001, 50), 1000, 10));
        later.Update(new NavFix(new LngLat(14.002, 50), 11000, 10));
        Assert.Single(later.Alternatives);
        later.Update(new NavFix(Routes.Corner, 12000, 10));
        Assert.Single(later.Alternatives);
        later.Update(new NavFix(Routes.Corner, 21000, 10));
        Assert.Empty(later.Alternatives);
    }

    [Fact]
    public async Task MapBindingDrawsAlternativeChipsThatChooseOnTap()
    {
        var map = new TestMap();
        using var nav = new NavController(new NavRecordedRouter(Routes.WithAlternatives(Routes.TwoLegs(), Longer)));
        await nav.StartAsync(Routes.Start, new NavRouteChoices(1), Routes.TwoStops);
        var binding = new SNavMapBinding(map, nav);
        await binding.AttachAsync();
        Assert.Contains("lines snav-alternatives 1", map.Calls);
        Assert.Contains("marker snav-alternative-0 +1 min", map.Calls);
        // Invoking the tap callback the map stored for the chip chooses that alternative. The
        // route then runs via North, and the chip layer and marker are removed.
        map.Markers["snav-alternative-0"]!("snav-alternative-0");
        Assert.Equal(North, nav.Route!.Legs[0].Shape[1]);
        Assert.Contains("remove snav-alternatives", map.Calls);
        Assert.Contains("unmark snav-alternative-0", map.Calls);
    }

    [Fact]
    public async Task AvoidingReplansWhileGuiding()
    {
        var router = new NavRecordedRouter(Routes.TwoLegs());
        using var nav = await Routes.Started(router);
        var reasons = new List<NavRerouteReason>();
        nav.Rerouted += (_, r) => reasons.Add(r);
        // Tolls is given twice. The controller keeps it once, in first-seen order, and replans at
        // once with reason OptionsChanged.
        nav.SetAvoid([NavAvoid.Tolls, NavAvoid.Highways, NavAvoid.Tolls]);
        Assert.Equal([NavRerouteReason.OptionsChanged], reasons);
        Assert.Equal([NavAvoid.Tolls, NavAvoid.Highways], nav.Avoid);
        // Requests[1] is the replan; Requests[0] was the start.
        var need = router.Requests[1];
        Assert.Equal("options_changed", need.Reason);
        Assert.Equal(["tolls", "highways"], need.SpathBody["cns"]!["avoid"]!.AsArray().Select(a => (string)a!));
        Assert.Equal(NavState.Guiding, nav.State);
    }

    static async Task<NavController> Traffic(string answer, NavOptions options)
    {
        // The recorded router gets the start answer and then the traffic answer. Fixes 60000 ms
        // apart make the 60000 ms traffic check fall due on the second fix.
        var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs(), answer), options with { TrafficCheckMs = 60000 });
        nav.Update(new NavFix(Routes.Start, 1000, 10));
        nav.Update(new NavFix(new LngLat(14.0001, 50), 61000, 10));
        return nav;
    }

    [Fact]
    public async Task AFasterRouteIsOfferedThenTaken()
    {
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs(), Routes.Timed(Routes.TwoLegs(), 20)), new NavOptions { TrafficCheckMs = 60000, FasterByS = 60 });
        using var guidance = new SNavGuidance(nav);
        var reasons = new List<NavRerouteReason>();
        nav.Rerouted += (_, r) => reasons.Add(r);
        nav.Update(new NavFix(Routes.Start, 1000, 10));
        nav.Update(new NavFix(new LngLat(14.0001, 50), 61000, 10));

        Assert.NotNull(guidance.Offer);
        Assert.False(guidance.Offer!.Taken);
        // TwoLegs is about 1983 m at 50 km/h, roughly 143 s. The timed answer says 20 s, saving
        // about 123 s, which is over the 60 s margin and shown as 2 min.
        Assert.Equal("Faster route: 2 min shorter", guidance.OfferText);
        Assert.False(nav.Route!.UsedLiveTraffic);
        // Until taken, the route still lacks live traffic; Take swaps it in with reason Traffic
        // and clears the offer.
        guidance.Take();
        Assert.Null(guidance.Offer);
        Assert.Equal([NavRerouteReason.Traffic], reasons);
        Assert.True(nav.Route!.UsedLiveTraffic);

        // With AutoTrafficReroute the faster route replaces the current one without waiting for
        // Take.
        using var auto = await Traffic(Routes.Timed(Routes.TwoLegs(), 20), new NavOptions { FasterByS = 60, AutoTrafficReroute = true });
        Assert.True(auto.Route!.UsedLiveTraffic);
    }

    [Theory]
    [InlineData(120, 30, 0.1)]   // saves 23 s: under the seconds
    [InlineData(120, 10, 0.5)]   // saves 23 s of 143: under the share
    public async Task AFasterRouteMustSaveBothMargins(double timeS, double bySeconds, double share)
    {
        // Both margins must be met. The first case needs 30 s but saves 23; the second needs half
        // of 143 s, about 72 s.
        using var nav = await Traffic(Routes.Timed(Routes.TwoLegs(), timeS), new NavOptions { FasterByS = bySeconds, FasterShare = share, AutoTrafficReroute = true });
        Assert.False(nav.Route!.UsedLiveTraffic);
    }

    /// <summary>
    /// Match answer: road name, speed limit, a snapped point and a bearing.
    /// </summary>
    const string Elm = """{"road_name":"Elm Street","speed_limit_kph":30,"point":[14.0005,50.0001],"bearing":90}""";

    [Fact]
    public async Task FreeDriveMatchesTheRoadAndGoesOfflineWhenAMatchFails()
    {
        var router = new NavRecordedRouter(Routes.TwoLegs()) { MatchAnswers = [Elm] };
        using var nav = await Routes.Started(router);
        var map = new TestMap();
        var binding = new SNavMapBinding(map, nav);
        await binding.AttachAsync();
        using var guidance = new SNavGuidance(nav);
        map.Calls.Clear();
        // Free drive drops the route, so the map binding removes the leg layer.
        nav.StartFreeDrive(language: "de-DE");

        Assert.True(guidance.FreeDrive);
        Assert.Null(nav.Route);
        Assert.Contains("remove snav-leg", map.Calls);
        nav.Update(new NavFix(new LngLat(14.0005, 50.0002), 1000, 12));
        var body = Assert.Single(router.Matches).Body;
        Assert.Equal("de-DE", (string)body["language"]!);
        // The match request carries the chosen language and the fix's own point.
        Assert.Equal(50.0002, (double)body["points"]![0]!["lat"]!);
        Assert.Equal("Elm Street", guidance.RoadName);
        Assert.Equal("Free driving · Elm Street", guidance.FreeDriveText);
        Assert.Equal("30", guidance.SpeedLimit!.Value);
        nav.Update(new NavFix(new LngLat(14.0006, 50.0002), 5000, 12));
        // 12 m/s is 43.2 km/h, over the matched limit of 30, so Speeding is set.
        Assert.NotNull(nav.Speeding);

        // This router has no match answers, so the first free-drive fix fails to match.
        // MatchRequestFailed is raised and the controller reports offline.
        using var lost = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()));
        NavRouteException? failed = null;
        lost.MatchRequestFailed += (_, e) => failed = e;
        lost.StartFreeDrive();
        lost.Update(new NavFix(Routes.Start, 1000, 12));
        Assert.NotNull(failed);
        Assert.False(lost.Online);
    }

    /// <summary>
    /// Route, progress and probe router in one. Every report and probe is kept; reports answer with
    /// the given value or throw, and probes always answer false.
    /// </summary>
    sealed class Sink(bool? progress, bool throws = false) : INavRouter, INavProgressRouter, INavProbeRouter
    {
        public readonly List<NavReport> Reports = [];
        public readonly List<NavProbe> Probes = [];
        public Task<string> FetchAsync(NeedRoute need, CancellationToken cancel = default) => Task.FromResult(Routes.TwoLegs());
        public Task<bool?> SendProgressAsync(NavReport report, CancellationToken cancel = default)
        {
            Reports.Add(report);
            // With throws set, the exception leaves the call itself rather than a faulted task.
            return throws ? throw new IOException("down") : Task.FromResult(progress);
        }
        public Task<bool?> SendProbesAsync(NavProbe probe, string session, CancellationToken cancel = default)
        {
            Probes.Add(probe);
            return Task.FromResult<bool?>(false);
        }
    }

    static async Task<Sink> Reported(bool? answer, bool throws = false)
    {
        var sink = new Sink(answer, throws);
        // Reports every 10000 ms, with speeds shared and live traffic off.
        using var nav = new NavController(sink, new NavOptions { ShareSpeeds = true, ReportEveryMs = 10000, LiveTraffic = false });
        await nav.StartAsync(Routes.Start, Routes.TwoStops);
        // At 10 m/s in 2500 ms steps this is 29 fixes, from time 1000 to 73500.
        nav.Drive(Routes.Along([Routes.Start, Routes.Corner], 10, 1000, stepMs: 2500));
        return sink;
    }

    [Fact]
    public async Task ReportsAndProbesGoOutUntilRefused()
    {
        var sink = await Reported(null);
        Assert.True(sink.Reports.Count >= 2);
        var report = sink.Reports[0];
        // The first report comes one interval after the first fix, at 1000 + 10000.
        Assert.Equal(11000, report.TimeMs);
        Assert.Equal("guiding", (string)report.Body["state"]!);
        Assert.Equal(2, report.Body["stops"]!.AsArray().Count);
        Assert.False(report.Missed);
        Assert.Single(sink.Probes);
        // The probes go out as a single batch of five samples beginning at the start point.
        Assert.Equal(5, sink.Probes[0].Samples.Count);
        Assert.Equal(14.0, sink.Probes[0].Samples[0].Lng);

        // An answer of false stops reporting after the first report. A throwing send does not stop
        // it, and gives as many reports as null answers.
        Assert.Single((await Reported(false)).Reports);
        Assert.Equal(sink.Reports.Count, (await Reported(null, throws: true)).Reports.Count);
    }

    [Fact]
    public async Task SettingTheStopsLeftKeepsTheStatesOfStopsAlreadyHeld()
    {
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()), new NavOptions { Continuous = true });
        var approached = new List<string>();
        nav.Approached += (_, a) => approached.Add(a.Stop.Id);
        // Standing still at A makes stop a awaiting; about 215 m before B, stop b is approaching.
        nav.Update(new NavFix(Routes.A, 1000, 0));
        nav.Update(new NavFix(new LngLat(14.017, 50.005), 2000, 10));
        // Appending a depot to StopsLeft keeps a and b in their states and adds the depot as
        // pending. Approached is not raised again for b.
        nav.SetStopsLeft([.. nav.StopsLeft, Routes.Stop("depot", new LngLat(14.03, 50.005))]);
        nav.Update(new NavFix(new LngLat(14.018, 50.005), 3000, 10));
        Assert.Equal([NavStopState.Awaiting, NavStopState.Approaching, NavStopState.Pending], nav.StopStates().Select(s => s.State));
        Assert.Equal(["a", "b"], approached);
    }

    [Fact]
    public async Task AContinuousRunWaitsAtEachStopUntilItIsDone()
    {
        var router = new NavRecordedRouter(Routes.TwoLegs());
        using var nav = await Routes.Started(router, new NavOptions { Continuous = true },
            [Routes.Stop("a", Routes.A) with { OrderIds = [11, 12] }, Routes.Stop("b", Routes.B, end: true)]);
        var speech = new TestSpeech();
        using var speaker = new SNavSpeaker(nav, speech);
        using var hud = new SNavContinuous(nav, speaker: speaker);
        var map = new TestMap();
        var binding = new SNavMapBinding(map, nav);
        await binding.AttachAsync();
        Assert.True(map.Ran("addCustomMarkers"));
        var left = 0;
        nav.LeftUnfinished += (_, _) => left++;

        // This fix is 0.0025° south of A, about 276 m, shown as 280 m.
        nav.Update(new NavFix(new LngLat(14.01, 50.0025), 1000, 10));
        Assert.True(hud.ShowApproach);
        Assert.Equal("Approaching Stop 1", hud.ApproachTitle);
        Assert.Equal("280 m · Orders: 2", hud.ApproachDetail);

        map.Calls.Clear();
        // With Continuous, arriving at a stop leaves it awaiting. The arrival is spoken with the
        // en voice and sent to the map with state awaiting.
        nav.Update(new NavFix(Routes.A, 2000, 0));
        Assert.Equal(["a"], nav.AwaitingStops.Select(s => s.Id));
        Assert.Equal("Arrived at Stop 1", hud.ArrivalTitle);
        Assert.Contains("en/en-US: Arrived at Stop 1", speech.Said);
        Assert.True(map.Ran("\"state\":\"awaiting\""));

        // Driving away from the awaiting stop raises LeftUnfinished once over these two fixes and
        // shows the prompt.
        nav.Update(new NavFix(new LngLat(14.0125, 50.005), 3000, 10));
        nav.Update(new NavFix(new LngLat(14.013, 50.005), 4000, 10));
        Assert.Equal(1, left);
        Assert.True(hud.ShowPrompt);
        Assert.Equal("Stop 1 was left unfinished", hud.PromptText);
        NavLeftUnfinished? chosen = null;
        // Choose runs the choice's action with the LeftUnfinished value and hides the prompt.
        hud.Choose(new SNavChoice("Go back", l => chosen = l));
        Assert.Equal("a", chosen!.Stop.Id);
        Assert.False(hud.ShowPrompt);

        hud.CompletePlace();
        Assert.Equal(NavStopState.Done, nav.StopState("a"));
        // Completing a stop changes only its state; no new route is requested.
        Assert.Single(router.Requests);
        nav.Update(new NavFix(Routes.B, 5000, 0));
        Assert.Equal(NavState.Guiding, nav.State);
        Assert.Equal("Arrived at End of run", hud.ArrivalTitle);
        // The end stop keeps the controller guiding until it is handled. Skipping it ends the run
        // as Arrived and hides the arrival card.
        hud.SkipPlace();
        Assert.Equal(NavStopState.Skipped, nav.StopState("b"));
        Assert.Equal(NavState.Arrived, nav.State);
        Assert.False(hud.ShowArrival);
    }
}
