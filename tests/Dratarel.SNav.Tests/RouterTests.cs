/*
 * Runs each HTTP router type against a RouteServer stub on a free loopback port, one server per
 * test instance, disposed after it. Guided starts a controller on a router and checks the parts of
 * the parsed answer that all three must agree on. The other tests check tokens, alternatives, live
 * traffic, how errors map onto NavRouteException, progress reports, matching and probes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Dratarel.SNav;
using Dratarel.SNav.Stubs;

namespace Dratarel.SNav.Tests;

/// The three HTTP routers against the route services stand-in.
public sealed class RouterTests : IDisposable
{
    static readonly LngLat From = new(14.4201, 50.0801);
    static readonly NavStop[] To = [new("shop", new LngLat(14.4301, 50.0861))];
    readonly RouteServer server = new(FreePort());

    static int FreePort()
    {
        // Port 0 lets the system pick an unused port. The listener is stopped at once so the
        // number can be taken by the server or, in the refused case, left with nothing listening.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => server.Dispose();

    static async Task<NavRoute> Guided(INavRouter router)
    {
        using var nav = new NavController(router);
        await nav.StartAsync(From, To);
        Assert.Equal(NavState.Guiding, nav.State);
        // The stub answers with one leg of three maneuvers and two speed limits, 50 and 30.
        var leg = Assert.Single(nav.Route!.Legs);
        Assert.Equal([1, 15, 4], leg.Maneuvers.Select(m => m.Type));
        Assert.Equal("Turn left onto Avenue 7215.", leg.Maneuvers[1].Instruction);
        Assert.Equal(NavLaneDirections.Left, leg.Maneuvers[1].Lanes[0].Arrow);
        Assert.Equal([50.0, 30.0], leg.SpeedLimits.Select(s => s.Value!.Value));
        Assert.Equal(new LngLat(14.4301, 50.0801), leg.Shape[1]);
        return nav.Route;
    }

    [Fact]
    public async Task DriverRouterAsksWithAFreshTokenEachTime()
    {
        var tokens = 0;
        // The token callback is invoked per request, so one route fetch leaves the counter at 1.
        await Guided(new DratarelDriverRouter(server.Base, 42, _ => Task.FromResult("t" + ++tokens)));
        Assert.Equal(1, tokens);
    }

    [Fact]
    public async Task OpenPlatformRouterTakesAKeyOrAToken()
    {
        await Guided(OpenPlatformRouter.WithMapKey("key", server.Base));
        await Guided(OpenPlatformRouter.WithToken("token", server.Base));

        using var nav = new NavController(OpenPlatformRouter.WithMapKey("key", server.Base));
        // Asking for one alternative makes the stub return one, whose second shape point differs
        // from the main route's.
        await nav.StartAsync(From, new NavRouteChoices(1), To);
        Assert.Equal(new LngLat(14.4201, 50.0861), Assert.Single(nav.Alternatives).Shape[1]);
    }

    [Fact]
    public async Task SPathRouterAsksForLiveTraffic()
    {
        var router = new SPathRouter(server.Base, liveTraffic: true);
        Assert.True((await Guided(router)).UsedLiveTraffic);
        // UsedLiveTraffic follows the constructor flag; the default is without live traffic.
        Assert.False((await Guided(new SPathRouter(server.Base))).UsedLiveTraffic);
        Assert.Null(router.FreeDriveUrl);
        // This router has no free-drive URL and cannot match, so MatchAsync throws.
        await Assert.ThrowsAsync<NavRouteException>(async () => await router.MatchAsync(new NavNeedMatch(1, new JsonObject())));
    }

    [Fact]
    public async Task ErrorsCarryTheStatusAndTheServersMessage()
    {
        // An empty token gets a 401, and the server's message is kept; this is not counted as a
        // connection failure.
        using var nav = new NavController(new DratarelDriverRouter(server.Base, 42, ""));
        var error = await Assert.ThrowsAsync<NavRouteException>(() => nav.StartAsync(From, To));
        Assert.Equal(401, error.Status);
        Assert.Equal("Unauthenticated.", error.ServerMessage);
        Assert.False(error.IsConnectionFailure);

        // An empty NeedRoute is rejected with 422, and the server's message becomes the exception
        // message.
        var empty = await Assert.ThrowsAsync<NavRouteException>(() => new SPathRouter(server.Base).FetchAsync(new NeedRoute()));
        Assert.Equal(422, empty.Status);
        Assert.Equal("The points field needs a start and a stop.", empty.Message);

        var refused = await Assert.ThrowsAsync<NavRouteException>(() =>
            new SPathRouter(new Uri($"http://127.0.0.1:{FreePort()}/")).FetchAsync(new NeedRoute()));
        Assert.True(refused.IsConnectionFailure);
        Assert.Null(refused.Status);

        // This listener accepts connections but never answers, so the 200 ms Timeout fires. A
        // timeout also counts as a connection failure.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var slow = new SPathRouter(new Uri($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/")) { Timeout = TimeSpan.FromMilliseconds(200) };
        var timedOut = await Assert.ThrowsAsync<NavRouteException>(() => slow.FetchAsync(new NeedRoute()));
        Assert.Equal("the route request timed out", timedOut.Message);
        Assert.True(timedOut.IsConnectionFailure);
        silent.Stop();
    }

    [Fact]
    public async Task DriverRouterReportsMatchesAndSendsProbes()
    {
        var router = new DratarelDriverRouter(server.Base, 42, "token");
        // The stub answers null for a normal report and false for one marked missed.
        Assert.Null(await router.SendProgressAsync(new NavReport(new JsonObject { ["time_ms"] = 5, ["missed"] = false })));
        Assert.False(await router.SendProgressAsync(new NavReport(new JsonObject { ["missed"] = true })));

        var match = JsonNode.Parse(await router.MatchAsync(new NavNeedMatch(1, new JsonObject
        {
            ["points"] = new JsonArray(new JsonObject { ["time"] = 1, ["lng"] = 14.4203, ["lat"] = 50.0805 }),
        })))!;
        Assert.Equal("Avenue 7210", (string)match["road_name"]!);
        Assert.Equal(30, (double)match["speed_limit_kph"]!);
        // A match without points is rejected with 422.
        Assert.Equal(422, (await Assert.ThrowsAsync<NavRouteException>(() => router.MatchAsync(new NavNeedMatch(2, new JsonObject())))).Status);

        var samples = NavProbe.FromJson(JsonNode.Parse("""[{"time":1,"lat":50.08,"lng":14.42,"speed":12},{"time":2,"lat":50.081,"lng":14.42,"speed":12}]"""));
        // These samples run backwards in time and have latitude 95. The driver router answers true
        // for them and false for the ordered set, and the open platform router answers false.
        var wrong = NavProbe.FromJson(JsonNode.Parse("""[{"time":2,"lat":50.08,"lng":14.42},{"time":1,"lat":95,"lng":14.42}]"""));
        Assert.False(await router.SendProbesAsync(samples, "s1"));
        Assert.True(await router.SendProbesAsync(wrong, "s1"));
        Assert.False(await OpenPlatformRouter.WithMapKey("key", server.Base).SendProbesAsync(samples, "s1"));
    }
}
