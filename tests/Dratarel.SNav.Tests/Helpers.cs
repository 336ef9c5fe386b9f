/*
 * Builds route-service answers as JSON text for the tests and drives a NavController along
 * generated positions. Answer turns point lists into legs with one maneuver per point and a single
 * speed limit; Timed and WithAlternatives re-parse such text and add fields, so they can wrap each
 * other's output. Along interpolates fixes between points using the flat-earth Metres, Drive feeds
 * them to a controller in order, and Started gives a controller already started from Start.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Dratarel.SNav;

namespace Dratarel.SNav.Tests;

/// Handmade route answers and drives along them.
static class Routes
{
    public static readonly LngLat Start = new(14.0, 50.0);
    public static readonly LngLat Corner = new(14.01, 50.0);
    public static readonly LngLat A = new(14.01, 50.005);
    public static readonly LngLat B = new(14.02, 50.005);

    /// <summary>
    /// Number and end flag are set through initialisers, so a stop made without a number keeps
    /// StopNumber null.
    /// </summary>
    public static NavStop Stop(string id, LngLat at, long? number = null, bool end = false) =>
        new(id, at) { StopNumber = number, IsEnd = end };

    /// <summary>
    /// Stop "a" at A is number 1 and stop "b" at B is number 2 and the end stop.
    /// </summary>
    public static readonly NavStop[] TwoStops = [Stop("a", A, 1), Stop("b", B, 2, end: true)];

    /// Start → Corner → A, then A → B: a left turn on the first leg.
    public static string TwoLegs(double kph = 50) => Answer(kph, [Start, Corner, A], [A, B]);

    /// A solved route without cum: depart, a turn at every inner point, destination; one speed limit per leg.
    public static string Answer(double kph, params LngLat[][] legs)
    {
        var legsJson = new JsonArray();
        foreach (var shape in legs)
        {
            var maneuvers = new JsonArray();
            for (var i = 0; i < shape.Length; i++)
            {
                var last = i == shape.Length - 1;
                var street = "Road " + i.ToString(CultureInfo.InvariantCulture);
                // A leg of n points gets n maneuvers: head out at 0, turn left at each inner
                // point, arrive at the last. A two-point leg therefore has no turn, as in the
                // second leg A → B.
                var verb = last ? "Arrive" : i == 0 ? "Head out" : "Turn left";
                maneuvers.Add(new JsonObject
                {
                    ["type"] = last ? 4 : i == 0 ? 1 : 15,
                    ["instruction"] = verb + " on " + street,
                    ["verbal_alert"] = "Soon: " + verb,
                    ["verbal_pre"] = verb + " now",
                    ["begin_shape_index"] = i,
                    ["end_shape_index"] = last ? i : i + 1,
                    ["street_names"] = new JsonArray(street),
                    ["lanes"] = new JsonArray(new JsonObject { ["directions"] = 10, ["active"] = 8 }),
                });
            }
            // The single speed-limit entry spans shape index 0 to the last point, so the whole leg
            // carries one kph.
            legsJson.Add(new JsonObject
            {
                ["shape"] = new JsonArray([.. shape.Select(p => (JsonNode)new JsonArray(p.Lng, p.Lat))]),
                ["maneuvers"] = maneuvers,
                ["speed_limits"] = new JsonArray(new JsonArray(0, shape.Length - 1, kph)),
            });
        }
        return new JsonObject { ["legs"] = legsJson, ["language"] = "en-US" }.ToJsonString();
    }

    /// The answer with its route time set, as a live-traffic answer gives it.
    public static string Timed(string answer, double timeS)
    {
        var o = JsonNode.Parse(answer)!.AsObject();
        o["time_s"] = timeS;
        o["traffic"] = new JsonObject { ["used"] = true, ["snapshot"] = "realtime" };
        return o.ToJsonString();
    }

    /// The answer with solved alternatives, the first one with a toll road.
    public static string WithAlternatives(string answer, params string[] alternatives)
    {
        var o = JsonNode.Parse(answer)!.AsObject();
        // Only the alternative at index 0 gets toll true; every later one gets toll false.
        o["alternatives"] = new JsonArray([.. alternatives.Select((a, i) => { var r = JsonNode.Parse(a)!; r["toll"] = i == 0; return r; })]);
        return o.ToJsonString();
    }

    /// Fixes every `stepMs` along the points at `speed` m/s, starting at `time`.
    public static IEnumerable<NavFix> Along(IReadOnlyList<LngLat> points, double speed, long time, long stepMs = 1000)
    {
        yield return new NavFix(points[0], time, speed);
        // Metres covered per fix: at 10 m/s and 2500 ms that is 25 m.
        var step = speed * stepMs / 1000;
        for (var i = 1; i < points.Count; i++)
        {
            var (a, b) = (points[i - 1], points[i]);
            // Each segment is cut into equal parts no longer than one step, at least one, so a
            // segment's last fix lands exactly on its end point. Start → Corner is about 716 m,
            // which at 25 m per step gives 29 fixes.
            var n = Math.Max(1, (int)Math.Ceiling(Metres(a, b) / step));
            for (var k = 1; k <= n; k++)
            {
                time += stepMs;
                yield return new NavFix(new LngLat(a.Lng + (b.Lng - a.Lng) * k / n, a.Lat + (b.Lat - a.Lat) * k / n), time, speed);
            }
        }
    }

    public static double Metres(LngLat a, LngLat b)
    {
        // Equirectangular approximation: 0.01° of longitude at 50° north is 0.01 × 111320 × cos
        // 50° ≈ 716 m, and 0.005° of latitude is about 553 m.
        var dx = (b.Lng - a.Lng) * 111320 * Math.Cos(a.Lat * Math.PI / 180);
        var dy = (b.Lat - a.Lat) * 110540;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// Feeds every fix; the last fix's time.
    public static long Drive(this NavController nav, IEnumerable<NavFix> fixes)
    {
        // Stays 0 when no fix is given.
        long last = 0;
        foreach (var f in fixes)
        {
            nav.Update(f);
            last = f.Time;
        }
        return last;
    }

    public static async Task<NavController> Started(NavRecordedRouter router, NavOptions? options = null, NavStop[]? stops = null)
    {
        var nav = new NavController(router, options);
        await nav.StartAsync(Start, stops ?? TwoStops);
        return nav;
    }
}
