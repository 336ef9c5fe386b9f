/*
 * Checks NavController against routers the tests control, each test following the same pattern. It
 * starts a route through the Routes helpers, hooks the controller's events into lists, calls
 * methods such as StartAsync, SkipStop or SetStopsLeft, and asserts on the events, the state and
 * the requests the router saw. NavRecordedRouter is given the answer text and exposes its requests
 * as Requests. The private Refusing and Late routers cover a router that throws and one whose
 * answer the test releases by hand.
 */
using System.Text.Json.Nodes;
using Dratarel.SNav;

namespace Dratarel.SNav.Tests;

/// Starting a route, answers and failures, stops, parsing, language and the journal.
public class CoreTests
{
    /// <summary>
    /// Handlers are attached before StartAsync so both the Loading and the Guiding change are
    /// caught in order. The one recorded request carries the need three ways: stop ids and heading
    /// in DratarelBody, language and a session in OpenBody, and three plm points in SpathBody.
    /// </summary>
    [Fact]
    public async Task StartLoadsTheRouteThroughTheRouter()
    {
        var router = new NavRecordedRouter(Routes.TwoLegs());
        using var nav = new NavController(router);
        var states = new List<NavState>();
        NavRoute? changed = null;
        nav.StateChanged += (_, s) => states.Add(s);
        nav.RouteChanged += (_, r) => changed = r;

        await nav.StartAsync(Routes.Start, Routes.TwoStops, heading: 80, language: "de-DE");

        Assert.Equal([NavState.Loading, NavState.Guiding], states);
        Assert.Same(changed, nav.Route);
        Assert.Equal(2, nav.Route!.Legs.Count);
        Assert.Equal(3, nav.Route.Legs[0].Cum.Count);
        // ShapeM is a sum of computed metres, so a range is checked rather than an exact value.
        Assert.InRange(nav.Route.Legs[0].ShapeM, 1260, 1280);
        Assert.Equal(["a", "b"], nav.StopsLeft.Select(s => s.Id));
        Assert.Equal(["a", "b"], nav.AllStops.Select(s => s.Id));
        Assert.All(nav.AllStops, s => Assert.Equal(NavStopState.Pending, s.State));
        // The second stop of the start gets sequence 2, so numbering begins at 1 and follows the
        // order of the stops passed.
        Assert.Equal(2, nav.SequenceOf("b"));

        var need = Assert.Single(router.Requests);
        Assert.Equal("start", need.Purpose);
        Assert.Equal(14.0, (double)need.Request["from"]!["lng"]!);
        Assert.Equal("b", (string)need.DratarelBody["stops"]![1]!["id"]!);
        Assert.Equal(80, (double)need.DratarelBody["heading"]!);
        Assert.Equal("de-DE", (string)need.OpenBody["language"]!);
        Assert.False(string.IsNullOrEmpty((string?)need.OpenBody["session"]));
        Assert.Equal(3, need.SpathBody["plm"]!.AsArray().Count);
        Assert.Equal(14.02, (double)need.SpathBody["plm"]![2]![0]!);
    }

    /// <summary>
    /// The throw happens inside FetchAsync itself rather than in a returned task, so the start has
    /// to handle a synchronous throw.
    /// </summary>
    sealed class Refusing : INavRouter
    {
        public Task<string> FetchAsync(NeedRoute need, CancellationToken cancel = default) =>
            throw new NavRouteException("refused", 503, "down for maintenance", false);
    }

    /// <summary>
    /// A failing router is expected to show up three ways. The rethrown exception keeps the status
    /// and server message, RouteRequestFailed passes the same object that LastRouteError then
    /// holds, and ConnectionChanged fires once with false.
    /// </summary>
    [Fact]
    public async Task AFailingRouterFailsTheStart()
    {
        using var nav = new NavController(new Refusing());
        NavRouteException? failed = null;
        var connection = new List<bool>();
        nav.RouteRequestFailed += (_, e) => failed = e;
        nav.ConnectionChanged += (_, c) => connection.Add(c);

        var error = await Assert.ThrowsAsync<NavRouteException>(() => nav.StartAsync(Routes.Start, Routes.TwoStops));

        Assert.Equal(503, error.Status);
        Assert.Equal("down for maintenance", error.ServerMessage);
        Assert.Same(failed, nav.LastRouteError);
        Assert.Equal([false], connection);
        Assert.Equal(NavState.Failed, nav.State);
    }

    [Fact]
    public async Task AnAnswerThatIsNoRouteFailsTheStart()
    {
        // The answer is valid JSON but holds an error field, which must still count as a failed
        // start and leave Online false.
        using var nav = new NavController(new NavRecordedRouter("""{"error":"no path"}"""));
        await Assert.ThrowsAsync<NavRouteException>(() => nav.StartAsync(Routes.Start, Routes.TwoStops));
        Assert.Equal(NavState.Failed, nav.State);
        Assert.False(nav.Online);
    }

    /// <summary>
    /// Stop c sits at the same place as stop b, so the two differ only by id and sequence.
    /// </summary>
    [Fact]
    public async Task StopsAreSkippedCompletedAndReopened()
    {
        var router = new NavRecordedRouter(Routes.TwoLegs());
        using var nav = await Routes.Started(router, stops: [Routes.Stop("a", Routes.A), Routes.Stop("b", Routes.B), Routes.Stop("c", Routes.B)]);
        var tables = new List<string>();
        var reasons = new List<NavRerouteReason>();
        nav.StopStatesChanged += (_, s) => tables.Add(string.Join(",", s.Select(x => x.Id + ":" + x.State)));
        nav.Rerouted += (_, r) => reasons.Add(r);

        nav.SkipStop("a");
        Assert.Equal("a:Skipped,b:Pending,c:Pending", tables.Last());
        Assert.Equal([NavRerouteReason.StopsChanged], reasons);
        Assert.Equal("reroute", router.Requests[1].Purpose);
        Assert.Equal(["b", "c"], router.Requests[1].DratarelBody["stops"]!.AsArray().Select(s => (string)s!["id"]!));
        Assert.Equal(NavState.Guiding, nav.State);

        nav.CompleteStops(["b"]);
        Assert.Equal(NavStopState.Done, nav.StopState("b"));
        nav.ReopenStop("a");
        Assert.Equal(["a", "c"], nav.StopsLeft.Select(s => s.Id));
        // Four requests in all: the start, then one each for the skip, the completion of b and the
        // reopening of a.
        Assert.Equal(4, router.Requests.Count);

        nav.SetStopsLeft([Routes.Stop("d", Routes.A)]);
        Assert.Equal("b:Done,d:Pending", string.Join(",", nav.StopStates().Select(x => x.Id + ":" + x.State)));
        // SetStopsLeft swaps the pending stops without a new request. Done stop b stays in the
        // table, while a and c, no longer pending, are dropped.
        Assert.Equal(4, router.Requests.Count);

        nav.CompleteStop("d");
        Assert.Equal(NavState.Arrived, nav.State);
        nav.Stop();
        Assert.Equal(NavState.Idle, nav.State);
        // One table per change: the skip, the completion, the reopening, the set and the
        // completion of d. Stop adds none.
        Assert.Equal(5, tables.Count);
    }

    /// <summary>
    /// In each round, two tasks released together by a Barrier each call SetStopsLeft 20 times with
    /// 300 stops. The next stop's sequence must count every one of them, so under contention no
    /// number may be lost or given twice.
    /// </summary>
    [Fact]
    public async Task StopsSetOnTwoThreadsAtOnceKeepTheirSequences()
    {
        using var nav = await Routes.Started(new NavRecordedRouter(Routes.TwoLegs()));
        for (var round = 1; round <= 10; round++)
        {
            using var go = new Barrier(2);
            await Task.WhenAll(new[] { "x", "y" }.Select(thread => Task.Run(() =>
            {
                go.SignalAndWait();
                for (var k = 0; k < 20; k++)
                {
                    nav.SetStopsLeft(Enumerable.Range(0, 300).Select(i => Routes.Stop($"{thread}{round}-{k}-{i}", Routes.A)));
                }
            })));
            nav.SetStopsLeft([Routes.Stop($"last{round}", Routes.A)]);
            // Round 1: the start's stops hold 1 and 2, the round adds 2 × 20 × 300 = 12000 stops,
            // and last1 gets 2 + 12001 = 12003. Each later round adds another 12001.
            Assert.Equal(2 + round * (2 * 20 * 300 + 1), nav.SequenceOf($"last{round}"));
        }
    }

    /// <summary>
    /// Every call returns the same task, so two starts wait on one answer.
    /// RunContinuationsAsynchronously keeps SetResult from running their continuations inline on
    /// the test thread.
    /// </summary>
    sealed class Late : INavRouter
    {
        public readonly TaskCompletionSource<string> Answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task<string> FetchAsync(NeedRoute need, CancellationToken cancel = default) => Answer.Task;
    }

    /// <summary>
    /// The Guiding handler sleeps 100 ms so the first start is still taking the answer when the
    /// second start arrives. The first start must end canceled, and the second must end guiding
    /// with the answer's one alternative.
    /// </summary>
    [Fact]
    public async Task AStartEndsOnceItsAnswerIsWhollyTakenAndCancelsTheOneStillWaiting()
    {
        var router = new Late();
        using var nav = new NavController(router);
        nav.StateChanged += (_, s) => Thread.Sleep(s == NavState.Guiding ? 100 : 0);
        var first = nav.StartAsync(Routes.Start, Routes.TwoStops);
        var second = nav.StartAsync(Routes.Start, new NavRouteChoices(1), Routes.TwoStops);
        router.Answer.SetResult(Routes.WithAlternatives(Routes.TwoLegs(), Routes.Answer(50, [Routes.Start, Routes.A], [Routes.A, Routes.B])));
        await second;
        Assert.True(first.IsCanceled);
        Assert.Equal(NavState.Guiding, nav.State);
        Assert.Single(nav.Alternatives);
    }

    /// <summary>
    /// LengthM must equal the sum of the legs' ShapeM to six decimals. An error object, non-JSON
    /// text and a leg whose shape has a single point each throw NavRouteException, and for the
    /// error object the message is the error text.
    /// </summary>
    [Fact]
    public void ParseFillsTheRouteOrSaysWhyNot()
    {
        var route = NavRoute.Parse(Routes.TwoLegs());
        Assert.Equal(route.Legs.Sum(l => l.ShapeM), route.LengthM, 6);
        Assert.InRange(route.Legs[0].Maneuvers[0].LengthM, 710, 720);
        Assert.True(route.Legs[0].Maneuvers[0].TimeS > 0);
        Assert.Equal("no path", Assert.Throws<NavRouteException>(() => NavRoute.Parse("""{"error":"no path"}""")).Message);
        Assert.Throws<NavRouteException>(() => NavRoute.Parse("<html>"));
        Assert.Throws<NavRouteException>(() => NavRoute.Parse("""{"legs":[{"shape":[[14,50]]}]}"""));
    }

    [Fact]
    public void CoreAnswersLanguageAndVersion()
    {
        // An underscore tag with its parts in the other case is read as pt-PT, while pt-BR, which
        // ForCore does not take, falls back to en-US.
        Assert.Equal("pt-PT", NavLanguage.ForCore("PT_pt"));
        Assert.Equal("en-US", NavLanguage.ForCore("pt-BR"));
        Assert.Matches(@"^\d+\.\d+\.\d+", NavLanguage.CoreVersion);
    }

    [Fact]
    public async Task JournalKeepsARowPerCall()
    {
        // A fresh GUID file name keeps test runs from sharing a journal.
        var path = Path.Combine(Path.GetTempPath(), "snav-" + Guid.NewGuid() + ".log");
        using var nav = new NavController(new NavRecordedRouter(Routes.TwoLegs()));
        nav.StartJournal(path, TimeSpan.FromMinutes(1));
        await nav.StartAsync(Routes.Start, Routes.TwoStops);
        nav.StopJournal();
        var rows = File.ReadAllLines(path);
        // Rows are tab separated, with the row kind in the second column: the start row mentions
        // need_route and the answer row mentions guiding.
        Assert.Contains(rows, r => r.Split('\t')[1] == "start" && r.Contains("need_route"));
        Assert.Contains(rows, r => r.Split('\t')[1] == "route_answer" && r.Contains("guiding"));
        File.Delete(path);
    }
}
