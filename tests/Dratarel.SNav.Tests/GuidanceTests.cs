/*
 * Feeds a started NavController through Update, Tick, Motion and Drive, and checks the progress
 * each call returns along with the events it raises. The route's first road runs east along
 * latitude 50, where 0.001° of longitude is about 71.5 m, and a fix at latitude 50.001 lies about
 * 111 m north of it. Fix times are in milliseconds and rise within each test, because the
 * off-route, arrival, coasting, speeding and calm checks all measure spans between them.
 */
using System.Text.Json.Nodes;
using Dratarel.SNav;

namespace Dratarel.SNav.Tests;

/// Guidance from fixes and ticks: progress, announcements, stops, off route, coasting, speeding, calm.
public class GuidanceTests
{
    static readonly LngLat[] Path = [Routes.Start, Routes.Corner, Routes.A, Routes.B];

    /// <summary>
    /// The log pins the exact order of events. Each maneuver gets an Alert and then a Pre, a stop's
    /// approach falls between the arrive Alert and Pre, each stop's arrival follows its Pre, and
    /// the state turns Arrived only after stop b.
    /// </summary>
    [Fact]
    public async Task ADriveAlongTheRouteIsGuidedToArrival()
    {
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()));
        var log = new List<string>();
        nav.StateChanged += (_, s) => log.Add("state " + s);
        nav.Announcement += (_, a) => log.Add($"{a.Kind} {a.Leg}/{a.Maneuver} {a.Text}");
        nav.Approached += (_, a) => log.Add("approach " + a.Stop.Id);
        nav.Arrived += (_, a) => log.Add("arrive " + a.Stop!.Id);
        var legs = new List<int>();
        nav.ProgressChanged += (_, p) => legs.Add(p.Leg);

        var first = nav.Update(new NavFix(Routes.Start, 1000, 14))!;
        Assert.Equal(0, first.Maneuver);
        // At the start, the left turn is about 0.01° of longitude east, roughly 715 m away.
        Assert.InRange(first.ToNextManeuverM, 710, 720);
        Assert.Equal(50, first.SpeedLimitKph);
        Assert.Equal("Road 0", first.RoadName);
        Assert.Equal(2, first.StopEtasS.Count);
        Assert.True(first.StopEtasS[0] > 0 && first.StopEtasS[1] > first.StopEtasS[0]);
        nav.Drive(Routes.Along(Path, 14, 2000));

        Assert.Equal(NavState.Arrived, nav.State);
        Assert.Equal([
            "Alert 0/1 Soon: Turn left", "Pre 0/1 Turn left now", "Alert 0/2 Soon: Arrive", "approach a", "Pre 0/2 Arrive now",
            "arrive a", "Alert 1/1 Soon: Arrive", "approach b", "Pre 1/1 Arrive now", "arrive b", "state Arrived"], log);
        Assert.Equal([0, 1], legs.Distinct());
        Assert.All(nav.StopStates(), s => Assert.Equal(NavStopState.Done, s.State));
    }

    /// <summary>
    /// The fix sits halfway along maneuver 1, so only half of its 20 s remains, giving 10 s. The
    /// test expects this rather than a value from the fix's 10 m/s, and maneuver 0's 100 s is
    /// already behind.
    /// </summary>
    [Fact]
    public async Task TimeLeftIsTheManeuversOwnTimes()
    {
        var answer = JsonNode.Parse(Routes.TwoLegs())!;
        var maneuvers = answer["legs"]![0]!["maneuvers"]!;
        maneuvers[0]!["time_s"] = 100;     // Start → Corner: slow
        maneuvers[1]!["time_s"] = 20;      // Corner → A: fast
        using var nav = await Routes.Started(new NavRecordedRouter(answer.ToJsonString()));
        var halfwayToA = nav.Update(new NavFix(new LngLat(14.01, 50.0025), 1000, 10))!;
        Assert.Equal(10, halfwayToA.LegLeftS, 1);
        Assert.Equal(10, halfwayToA.StopEtasS[0], 1);
    }

    /// <summary>
    /// The turn is at 14.01. A fix at 14.002 is about 572 m before it and gets no lanes, 14.007 at
    /// about 215 m shows one left lane, and 14.0095 at about 36 m shows none again.
    /// </summary>
    [Fact]
    public async Task ProgressShowsTheNextLanesOnlyBetweenLeftAndApproach()
    {
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()));
        Assert.Null(nav.Update(new NavFix(new LngLat(14.002, 50), 1000, 10))!.Lanes);
        var near = nav.Update(new NavFix(new LngLat(14.007, 50), 2000, 10))!;
        Assert.Equal(NavLaneDirections.Left, Assert.Single(near.Lanes).Arrow);
        Assert.Null(nav.Update(new NavFix(new LngLat(14.0095, 50), 3000, 10))!.Lanes);
    }

    [Fact]
    public async Task LeavingTheRouteReroutesAndTheNewRouteGuidesAgain()
    {
        var router = new NavRecordedRouter(Routes.TwoLegs());
        using var nav = await Routes.Started(router);
        var reasons = new List<NavRerouteReason>();
        var back = new List<NavReturnToRoute>();
        nav.Rerouted += (_, r) => reasons.Add(r);
        nav.ReturnToRoute += (_, r) => back.Add(r);
        var states = new List<NavState>();
        nav.StateChanged += (_, s) => states.Add(s);

        // One fix on the route, then four fixes 111 m north spanning 6 s, which is enough to
        // reroute once from the off-route position.
        nav.Update(new NavFix(new LngLat(14.002, 50), 1000, 10));
        for (var t = 2000; t <= 8000; t += 2000)
            nav.Update(new NavFix(new LngLat(14.003, 50.001), t, 10));

        Assert.Equal([NavRerouteReason.OffRoute], reasons);
        Assert.Equal([NavState.Rerouting, NavState.Guiding], states);
        Assert.Equal("reroute", router.Requests[1].Purpose);
        Assert.Equal(50.001, (double)router.Requests[1].Request["from"]!["lat"]!);
        Assert.Single(back);
        // The way back from the last off-route fix is about 111 m due south, hence the ranges
        // around 111 m and 180°.
        Assert.InRange(back[0].DistanceM, 105, 118);
        Assert.InRange(back[0].BearingDeg, 170, 190);
    }

    [Fact]
    public async Task ReturnToTheRouteIsSaidOnceADrift()
    {
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()));
        var speech = new TestSpeech();
        using var speaker = new SNavSpeaker(nav, speech);
        var t = 0;
        // Each fix moves 0.0001° east, about 7 m, one second after the last. Fixes north of
        // latitude 50 must report ReturnToRoute, yet the speaker is expected to say it once for
        // the three-fix drift and once for the later one.
        foreach (var lat in new[] { 50, 50.001, 50.001, 50.001, 50, 50.001 })
            Assert.Equal(lat > 50, nav.Update(new NavFix(new LngLat(14.001 + t / 1e7, lat), t += 1000, 5))!.ReturnToRoute is not null);
        Assert.Equal(["en/en-US: Return to the route", "en/en-US: Return to the route"], speech.Said);
    }

    /// <summary>
    /// Three fixes a second apart span only 2 s, and two fixes 4 s apart are one fix fewer than
    /// needed. Neither case may reroute, while four fixes over 6 s did.
    /// </summary>
    [Theory]
    [InlineData(3, 1000)]   // enough fixes, too short a time
    [InlineData(2, 4000)]   // long enough, too few fixes
    public async Task OffRouteNeedsBothTheFixesAndTheTime(int fixes, int stepMs)
    {
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()));
        var rerouted = false;
        nav.Rerouted += (_, _) => rerouted = true;
        for (var i = 0; i < fixes; i++)
            nav.Update(new NavFix(new LngLat(14.003, 50.001), 1000 + i * stepMs, 10));
        Assert.False(rerouted);
    }

    [Fact]
    public async Task HeadingAgainstTheRouteCountsAsOffRoute()
    {
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()));
        var reasons = new List<NavRerouteReason>();
        nav.Rerouted += (_, r) => reasons.Add(r);
        for (var i = 0; i < 4; i++)
        {
            // These fixes stand on the road itself, moving west with course 270 against the
            // eastward route, so being against it is what makes them off route.
            var p = nav.Update(new NavFix(new LngLat(14.006 - i * 0.0005, 50), 1000 + i * 2000, 10, Course: 270))!;
            Assert.True(p.Snapped.Against);
        }
        Assert.Equal([NavRerouteReason.OffRoute], reasons);
    }

    [Fact]
    public async Task MotionTurnsTheKeptCourseForTheNextFix()
    {
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()));
        nav.Update(new NavFix(new LngLat(14.002, 50), 1000, 10, Course: 90));
        // Samples every 50 ms for a second must turn the course kept from the 90° fix far enough
        // that the next fix, which has no course of its own, is snapped against the road.
        for (var t = 1000; t <= 2000; t += 50)
            nav.Motion(new NavMotionSample(t, 180, 0, 0));
        Assert.True(nav.Update(new NavFix(new LngLat(14.0021, 50), 2000, 10))!.Snapped.Against);
    }

    [Fact]
    public async Task MotionTurnsTheKeptCourseLeftOrRight()
    {
        // With the (0,0,-1) vector the test calls a flat phone, 2 s at +45°/s turns the kept 90°
        // course to 0°, and -45°/s turns it to 180°. The result is read from the heading of the
        // reroute request that SkipStop sends.
        foreach (var (yawDps, heading) in new[] { (45.0, 0.0), (-45.0, 180.0) })
        {
            var router = new NavRecordedRouter(Routes.TwoLegs());
            using var nav = await Routes.Started(router);
            var flatPhone = new NavMotionConverter();
            nav.Update(new NavFix(new LngLat(14.002, 50), 1000, 10, Course: 90));
            for (var t = 1000; t <= 3000; t += 50)
                nav.Motion(flatPhone.Convert(t, (0, 0, yawDps), (0, 0, -1)));
            nav.Update(new NavFix(new LngLat(14.0021, 50), 3000, 10));
            nav.SkipStop("a");
            Assert.Equal(heading, (double)router.Requests[1].DratarelBody["heading"]!, 1);
        }
    }

    [Fact]
    public async Task EachAnnouncementIsGivenOnce()
    {
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()));
        var said = new List<NavAnnouncementKind>();
        nav.Announcement += (_, a) => said.Add(a.Kind);
        // Five fixes at one spot about 36 m before the turn yield a single Alert and a single Pre.
        // Repeated fixes announce nothing new.
        for (var t = 1; t <= 5; t++)
            nav.Update(new NavFix(new LngLat(14.0095, 50), t * 1000, 5));
        Assert.Equal([NavAnnouncementKind.Alert, NavAnnouncementKind.Pre], said);
    }

    [Fact]
    public async Task AStopIsReachedAfterTheArriveDeadlineWhenNotSlowing()
    {
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()));
        var arrived = new List<string>();
        nav.Arrived += (_, a) => arrived.Add(a.Stop!.Id);
        // The fix is just short of A at 5 m/s. The Tick at 3000 ms finds no arrival and the one at
        // 4000 does, so the deadline falls between 2 s and 3 s after the fix.
        nav.Update(new NavFix(new LngLat(14.01, 50.0047), 1000, 5));
        nav.Tick(3000);
        Assert.Empty(arrived);
        nav.Tick(4000);
        Assert.Equal(["a"], arrived);
        // Stop b is reached from this 1 m/s fix alone, with no Tick needed.
        nav.Update(new NavFix(new LngLat(14.0197, 50.005), 5000, 1));
        Assert.Equal(["a", "b"], arrived);
    }

    [Fact]
    public async Task ALostFixCoastsWithinTheDecayLimits()
    {
        // After a fix at 10 m/s, a Tick 1 s later gives no progress. A Tick 10 s later coasts 10 ×
        // 10 = 100 m, and a Tick at 60 s stops at the 150 m LostMaxM.
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()), new NavOptions { LostDecayMs = 20000, LostMaxM = 150 });
        var along = nav.Update(new NavFix(Routes.Start, 1000, 10))!.AlongLegM;
        Assert.Null(nav.Tick(2000));
        var coasting = nav.Tick(11000)!;
        Assert.True(coasting.Estimated);
        Assert.Equal(along + 100, coasting.AlongLegM, 1);
        Assert.Equal(along + 150, nav.Tick(60000)!.AlongLegM, 1);

        using var slow = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()), new NavOptions { LostDecayMs = 20000 });
        slow.Update(new NavFix(Routes.Start, 1000, 5));
        // With only the decay set, a 5 m/s fix is expected to have coasted 100 m by 60 s.
        Assert.Equal(100, slow.Tick(60000)!.AlongLegM, 1);
        // A fix with accuracy 80 does not end the coasting; the next Tick is still Estimated.
        slow.Update(new NavFix(Routes.Corner, 61000, 5, Accuracy: 80));
        Assert.True(slow.Tick(61500)!.Estimated);
    }

    [Fact]
    public async Task SpeedingWaitsForItsDelayAndEnds()
    {
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()));
        var log = new List<string>();
        nav.SpeedingStarted += (_, s) => log.Add($"over {s.LimitKph} {s.SpeedKph:0}");
        nav.SpeedingEnded += (_, _) => log.Add("ended");
        // Against the 50 km/h limit, 20 m/s is 72 km/h. It starts at 2000 ms, is not yet speeding
        // at 4000 after 2 s, and is speeding at 5000 after 3 s.
        nav.Update(new NavFix(new LngLat(14.001, 50), 1000, 15));       // 54 km/h: within the margin
        nav.Update(new NavFix(new LngLat(14.002, 50), 2000, 20));       // 72 km/h
        nav.Update(new NavFix(new LngLat(14.003, 50), 4000, 20));
        Assert.Empty(log);
        nav.Update(new NavFix(new LngLat(14.004, 50), 5000, 20));
        Assert.NotNull(nav.Speeding);
        // 12 m/s is 43.2 km/h, under the limit, so speeding ends and Speeding goes back to null.
        nav.Update(new NavFix(new LngLat(14.005, 50), 6000, 12));
        Assert.Equal(["over 50 72", "ended"], log);
        Assert.Null(nav.Speeding);
    }

    [Fact]
    public async Task CalmHoldsWhileCruisingFarFromAManeuver()
    {
        // The first road runs about 3.6 km east to 14.05, which leaves room to cruise far from any
        // maneuver.
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.Answer(50, [Routes.Start, new LngLat(14.05, 50), new LngLat(14.05, 50.01)])),
            stops: [Routes.Stop("a", new LngLat(14.05, 50.01))]);
        var calm = new List<bool>();
        nav.CalmChanged += (_, c) => calm.Add(c);
        nav.Update(new NavFix(new LngLat(14.001, 50), 1000, 12));
        Assert.True(nav.Calm);
        nav.Update(new NavFix(new LngLat(14.002, 50), 2000, 1));
        Assert.True(nav.Calm);
        // Standing still for 6 s at one spot ends the calm, while a single slow fix at 1 m/s did
        // not.
        nav.Update(new NavFix(new LngLat(14.002, 50), 8000, 0));
        Assert.False(nav.Calm);
        nav.Update(new NavFix(new LngLat(14.003, 50), 9000, 12));
        // At 14.04 the turn is only about 715 m away, which ends the calm that cruising at 9000 ms
        // had brought back.
        nav.Update(new NavFix(new LngLat(14.04, 50), 10000, 12));
        Assert.Equal([true, false, true, false], calm);
    }
}
