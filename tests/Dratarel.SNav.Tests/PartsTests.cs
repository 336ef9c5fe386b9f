/*
 * Checks the pieces that run without a route: localized texts, voice and language choice, the
 * bottom sheet's height rules, motion conversion, the two position sources and reading engine
 * events from JSON. Each test builds its object directly and asserts on returned values or raised
 * events, so no controller or router is involved.
 */
using System.Text.Json.Nodes;
using Dratarel.SNav;

namespace Dratarel.SNav.Tests;

/// The jobs that need no engine core.
public class PartsTests
{
    [Fact]
    public void TextsFormatInEnglishAndFallBackWithTheLanguagesNumbers()
    {
        var en = SNavTexts.For("en-US");
        Assert.Equal("Stop 7", en.StopNumber(7));
        // 2345 m shows with one decimal in kilometres. In imperial units 100 m is about 328 ft yet
        // reads 350 ft, so feet are rounded rather than shown exactly.
        Assert.Equal("2.3 km", en.Distance(2345, false));
        Assert.Equal("350 ft", en.Distance(100, true));
        Assert.Equal("2 h 15 min", en.Duration(TimeSpan.FromMinutes(135)));

        // de-AT narrows to the culture "de": numbers take its decimal comma while the Rerouting
        // text still comes out in English.
        var at = SNavTexts.For("de-AT");
        Assert.Equal("de", at.Culture.Name);
        Assert.Equal("2,3 km", at.Distance(2345, false));
        Assert.Equal("Recalculating…", at.Rerouting);
    }

    [Fact]
    public void VoicePickerTakesTheBestVoiceOfTheLanguageAndNeverAnother()
    {
        var voices = new[]
        {
            new NavVoiceInfo("1", "Anna Desktop", "de-DE"),
            new NavVoiceInfo("2", "Katja Neural", "de-DE"),
            new NavVoiceInfo("3", "Jenny Neural", "en-US"),
            new NavVoiceInfo("4", "Hedda", "de_AT"),
        };
        // Of the two de-DE voices the one with id 2 wins. fr-FR has no voice in the list and gets
        // null rather than a voice of another language.
        Assert.Equal("2", NavVoicePicker.Choose(voices, "de-DE")!.Id);
        Assert.Null(NavVoicePicker.Choose(voices, "fr-FR"));
    }

    /// <summary>
    /// Regional and script tags map onto a shipped tag, underscores are accepted, and an unknown
    /// tag falls back to en-US.
    /// </summary>
    [Theory]
    [InlineData("de-AT", "de-DE")]
    [InlineData("zh_HK", "zh-TW")]
    [InlineData("sr-Cyrl", "sr-Latn")]
    [InlineData("xx", "en-US")]
    public void LanguageForFoldsTagsOntoTheShippedSet(string tag, string expected) =>
        Assert.Equal(expected, NavLanguage.For(tag));

    [Fact]
    public void SheetFollowsADragAndFoldsAtTheHandle()
    {
        var sheet = new SNavSheetLayout();
        // Before any drag the height is 400 for an available 800; a drag of +100 lowers it to 300.
        Assert.Equal(400, sheet.HeightFor(800, 40));
        Assert.True(sheet.Drag(100, 800, 40));
        Assert.Equal(300, sheet.HeightFor(800, 40));
        // Dragging 500 more would go below the last argument, so the sheet folds and reports
        // exactly that value, 40. ToggleFold then brings back the 300 it had before folding.
        Assert.True(sheet.Drag(500, 800, 40));
        Assert.True(sheet.Folded);
        Assert.Equal(40, sheet.HeightFor(800, 40));
        sheet.ToggleFold();
        Assert.Equal(300, sheet.HeightFor(800, 40));
        sheet.Mode = SNavSheetMode.Full;
        // In Full mode a drag is refused and Drag returns false.
        Assert.False(sheet.Drag(100, 800, 40));
    }

    [Fact]
    public void MotionConverterGivesYawRateAndSurge()
    {
        var converter = new NavMotionConverter();
        // A rotation of 10 about the third axis, with gravity along the negative third axis, reads
        // as a yaw rate of 10. The second call tilts gravity by 0.1 on the first axis and expects
        // forward acceleration between 0.9 and 1.0 and nothing sideways.
        var turning = converter.Convert(0, (0, 0, 10), (0, 0, -1));
        Assert.Equal(10, turning.YawRateDps, 6);
        var push = converter.Convert(20, (0, 0, 0), (-0.1, 0, -1));
        Assert.InRange(push.AccelX, 0.9, 1.0);
        Assert.InRange(push.AccelY, -0.01, 0.01);
    }

    [Fact]
    public async Task ReplayedFixesComeInOrderFromNow()
    {
        var fixes = new[] { 1000L, 1500, 3000 }.Select(t => new NavFix(new LngLat(14, 50), t)).ToList();
        // speedFactor 100 keeps the wait short, while the fix times handed out keep the recorded
        // gaps of 500 and 2000 ms.
        using var replay = new NavReplayPositionSource(fixes, speedFactor: 100);
        var got = new List<NavFix>();
        var done = new TaskCompletionSource();
        replay.Fix += (_, f) => got.Add(f);
        replay.Finished += (_, _) => done.SetResult();
        var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        replay.Start();
        await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(new long[] { 0, 500, 2000 }, got.Select(f => f.Time - got[0].Time));
        // The first fix is re-stamped to the moment of Start, within a second, instead of keeping
        // its recorded 1000.
        Assert.InRange(got[0].Time, before, before + 1000);
    }

    [Fact]
    public void PushSourceDropsFixesWhileStopped()
    {
        using var push = new NavPushPositionSource();
        var got = new List<NavFix>();
        push.Fix += (_, f) => got.Add(f);
        // Fixes pushed before Start and after Stop are dropped; only the fix with time 2 is
        // raised.
        push.Push(new NavFix(new LngLat(14, 50), 1));
        push.Start();
        push.Push(new NavFix(new LngLat(14, 50), 2));
        push.Stop();
        push.Push(new NavFix(new LngLat(14, 50), 3));
        Assert.Equal(new long[] { 2 }, got.Select(f => f.Time));
    }

    [Fact]
    public void EventsAreReadFromTheirJson()
    {
        var events = NavEvents.Parse("""
            [{"type":"route","route":{"legs":[{"shape":[[14,50],[14.01,50]],"cum":[0,715],"maneuvers":[{"type":1,"instruction":"Go east","begin_shape_index":0,"end_shape_index":1,"length_m":715,"time_s":51,"street_names":["Main"]}],"length_m":715,"time_s":51,"speed_limits":[[0,1,50]]}],"length_m":715,"time_s":51,"language":"de-DE","stops":[{"id":"a","at":{"lng":14.01,"lat":50},"state":"pending"}]}},
             {"type":"progress","progress":{"leg":0,"maneuver":0,"to_next_maneuver_m":120,"stop_etas_s":[30],"stop_states":[{"id":"a","state":"approaching"}],"snapped":{"seg":0,"along_m":595,"point":{"lng":14.008,"lat":50},"bearing":90,"off_m":3,"against":false},"speed_limit_kph":50,"lanes":[{"directions":66,"active":2}],"road_name":"Main"}},
             {"type":"approach","leg":0,"stop":{"id":"a","at":{"lng":14.01,"lat":50},"order_ids":[5,6],"stop_number":3,"state":"approaching"},"distance_m":120},
             {"type":"mystery"}, 7]
            """);
        // The unknown type "mystery" and the bare number 7 are skipped, leaving three events.
        Assert.Equal(3, events.Count);
        var route = Assert.IsType<NavRouteEvent>(events[0]).Route;
        Assert.Equal("de-DE", route.Language);
        Assert.Equal(715, route.Legs[0].ShapeM);
        Assert.Equal(50, route.Legs[0].SpeedLimits[0].Value);
        Assert.Equal("Main", route.Legs[0].Maneuvers[0].StreetNames[0]);
        var progress = Assert.IsType<NavProgressEvent>(events[1]).Progress;
        Assert.Equal(NavStopState.Approaching, progress.StopStates[0].State);
        Assert.Equal(new LngLat(14.008, 50), progress.Snapped.Point);
        // Lane directions 66 with active 2 read as a Through arrow.
        Assert.Equal(NavLaneDirections.Through, progress.Lanes[0].Arrow);
        var approach = Assert.IsType<NavApproachEvent>(events[2]).Approach;
        Assert.Equal(new long[] { 5, 6 }, approach.Stop.OrderIds);
        Assert.Equal(3, approach.Stop.StopNumber);
        // A stop survives a ToJson/FromJson round trip with its state.
        Assert.Equal(NavStopState.Approaching, NavStop.FromJson(approach.Stop.ToJson()).State);
        Assert.Equal(120, approach.DistanceM);
    }
}
