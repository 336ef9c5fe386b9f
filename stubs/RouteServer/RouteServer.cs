// Stand-in for the Dratarel driver API, the Dratarel Open Platform and the SPath route service, which
// cannot be had here. Every answer is computed from the request: a route runs from each point to the
// next in an L (east-west along the first point's latitude, then north-south along the next point's
// longitude) on a road grid of 0.002°; east-west roads are 50 km/h, north-south roads 30 km/h.
// Usage: RouteServer PORT (binds http://127.0.0.1:PORT/).
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Dratarel.SNav.Stubs;

/// <summary>
/// Listens on a loopback port and hands each request to its own task, where Answer sorts the path
/// into one of three groups: driver, platform or the bare route path. It then refuses anything but
/// POST and missing credentials, and builds the JSON from Solve and Leg, Match or Probes. A
/// KeyNotFoundException becomes a 404, and any other exception a 400 whose message is the exception
/// text.
/// </summary>
public sealed class RouteServer : IDisposable
{
    const double Grid = 0.002, EastWestKph = 50, NorthSouthKph = 30;
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    readonly HttpListener listener = new();

    public static void Main(string[] args)
    {
        using var server = new RouteServer(int.Parse(args[0], Invariant));
        Console.WriteLine("route services stand-in on " + server.Base);
        Thread.Sleep(Timeout.Infinite);
    }

    public RouteServer(int port)
    {
        Base = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Base.AbsoluteUri);
        listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public Uri Base { get; }

    public void Dispose() => listener.Close();

    async Task LoopAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(context));
        }
    }

    void Serve(HttpListenerContext context)
    {
        var (status, answer) = (200, (JsonNode?)null);
        try { (status, answer) = Answer(context.Request); }
        catch (KeyNotFoundException) { (status, answer) = (404, Message("Not found.")); }
        catch (Exception ex) { (status, answer) = (400, Message(ex.Message)); }
        var bytes = Encoding.UTF8.GetBytes(answer!.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    static JsonObject Message(string text) => new() { ["message"] = text };

    static (int, JsonNode) Answer(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath.Trim('/');
        var parts = path.Split('/');
        var bearer = (request.Headers["Authorization"] ?? "").StartsWith("Bearer ", StringComparison.Ordinal)
            && request.Headers["Authorization"]!.Length > "Bearer ".Length;
        var key = !string.IsNullOrEmpty(request.Headers["X-SMap-Key"]);
        var body = JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd()) as JsonObject ?? new JsonObject();
        bool? driver = parts switch
        {
            ["route"] => null,
            ["v1", "driver", "routes", _, "navigation"] or ["v1", "driver", "routes", _, "navigation", "progress"]
                or ["v1", "driver", "navigation", "free-drive" or "probes"] => true,
            ["v1", "navigation", "route" or "free-drive"] or ["v1", "navigation", "probes", _] => false,
            _ => throw new KeyNotFoundException(),
        };
        if (request.HttpMethod != "POST") return (405, Message("POST only"));
        if (driver == true && !bearer || driver == false && !bearer && !key) return (401, Message("Unauthenticated."));
        return parts switch
        {
            [.., "progress"] => (200, new JsonObject { ["received"] = true }),
            [.., "free-drive"] => Points(body["points"] as JsonArray) is [.., var last] ? (200, Match(last)) : (422, Message("The points field is required.")),
            ["v1", "driver", "navigation", "probes"] or ["v1", "navigation", "probes", _] => Probes(body),
            ["route"] => Route(Points(body["plm"] as JsonArray), body["opts"], Json.S(body["traffic"]) == "live"),
            _ => Route([.. Points(new JsonArray(body["from"]?.DeepClone())), .. Points(body["stops"]?.AsArray().Select(s => s?["at"]))],
                body, false),
        };
    }

    static List<(double Lng, double Lat)> Points(IEnumerable<JsonNode?>? nodes) => nodes is null ? [] :
        [.. nodes.Select(n => n switch
        {
            JsonArray a when a.Count >= 2 => Json.D(a[0]) is { } lng && Json.D(a[1]) is { } lat ? (lng, lat) : ((double, double)?)null,
            JsonObject o => Json.D(o["lng"]) is { } lng && Json.D(o["lat"]) is { } lat ? (lng, lat) : null,
            _ => null,
        }).OfType<(double, double)>()];

    static (int, JsonNode) Route(List<(double Lng, double Lat)> points, JsonNode? options, bool live)
    {
        if (points.Count < 2) return (422, Message("The points field needs a start and a stop."));
        var main = Solve(points, eastWestFirst: true);
        main["language"] = Json.S(options?["language"]) ?? "en-US";
        main["traffic"] = new JsonObject { ["used"] = live, ["snapshot"] = live ? "realtime" : "historical" };
        if ((Json.D(options?["alternatives"]) ?? 0) > 0)
        {
            var other = Solve(points, eastWestFirst: false);
            foreach (var flag in new[] { "toll", "highway", "ferry" })
                other[flag] = false;
            main["alternatives"] = new JsonArray(other);
        }
        return (200, main);
    }

    /// One leg from each point to the next, along the two sides of the box they span.
    static JsonObject Solve(List<(double Lng, double Lat)> points, bool eastWestFirst)
    {
        var legs = new JsonArray();
        double length = 0, time = 0;
        for (var i = 1; i < points.Count; i++)
        {
            var (a, b) = (points[i - 1], points[i]);
            var corner = eastWestFirst ? (b.Lng, a.Lat) : (a.Lng, b.Lat);
            var shape = new List<(double Lng, double Lat)> { a };
            foreach (var p in new[] { corner, b })
                if (p != shape[^1]) shape.Add(p);
            if (shape.Count == 1) shape.Add(b);
            var leg = Leg(shape);
            length += Json.D(leg["length_m"])!.Value;
            time += Json.D(leg["time_s"])!.Value;
            legs.Add(leg);
        }
        return new JsonObject { ["legs"] = legs, ["length_m"] = length, ["time_s"] = time };
    }

    static JsonObject Leg(List<(double Lng, double Lat)> shape)
    {
        var cum = new List<double> { 0 };
        var limits = new JsonArray();
        var maneuvers = new JsonArray();
        double time = 0;
        for (var i = 1; i < shape.Count; i++)
        {
            var metres = Metres(shape[i - 1], shape[i]);
            var kph = EastWest(shape[i - 1], shape[i]) ? EastWestKph : NorthSouthKph;
            cum.Add(cum[^1] + metres);
            time += metres / (kph / 3.6);
            limits.Add(new JsonArray(i - 1, i, kph));
            var road = Road(shape[i - 1], shape[i]);
            var part = new JsonObject
            {
                ["begin_shape_index"] = i - 1, ["end_shape_index"] = i, ["length_m"] = metres, ["time_s"] = metres / (kph / 3.6),
                ["street_names"] = new JsonArray(road),
                ["verbal_post"] = $"Continue for {metres.ToString("0", Invariant)} metres.",
            };
            if (i == 1)
            {
                part["type"] = 1;
                part["instruction"] = $"Drive {Compass(Bearing(shape[0], shape[1]))} on {road}.";
            }
            else
            {
                var right = (Bearing(shape[i - 1], shape[i]) - Bearing(shape[i - 2], shape[i - 1]) + 360) % 360 < 180;
                var side = right ? "right" : "left";
                part["type"] = right ? 10 : 15;
                part["instruction"] = $"Turn {side} onto {road}.";
                part["verbal_alert"] = $"Turn {side} onto {road} ahead.";
                part["verbal_pre"] = $"Turn {side} onto {road} now.";
                part["lanes"] = new JsonArray(
                    new JsonObject { ["directions"] = right ? 2 : 10, ["active"] = right ? 0 : 8 },
                    new JsonObject { ["directions"] = right ? 66 : 2, ["active"] = right ? 64 : 0 });
            }
            maneuvers.Add(part);
        }
        maneuvers.Add(new JsonObject
        {
            ["type"] = 4, ["instruction"] = "Arrive at your destination.",
            ["verbal_alert"] = "You will arrive at your destination.", ["verbal_pre"] = "Your destination is ahead.",
            ["begin_shape_index"] = shape.Count - 1, ["end_shape_index"] = shape.Count - 1, ["length_m"] = 0, ["time_s"] = 0,
        });
        return new JsonObject
        {
            ["shape"] = new JsonArray([.. shape.Select(p => (JsonNode)new JsonArray(p.Lng, p.Lat))]),
            ["cum"] = new JsonArray([.. cum.Select(c => (JsonNode)c)]),
            ["maneuvers"] = maneuvers, ["length_m"] = cum[^1], ["time_s"] = time, ["speed_limits"] = limits,
        };
    }

    static bool EastWest((double Lng, double Lat) a, (double Lng, double Lat) b) => Math.Abs(a.Lat - b.Lat) < 1e-9;

    static string Road((double Lng, double Lat) a, (double Lng, double Lat) b) => EastWest(a, b)
        ? "Street " + Math.Round(a.Lat / Grid).ToString(Invariant)
        : "Avenue " + Math.Round(a.Lng / Grid).ToString(Invariant);

    /// The road nearest the point: the grid's east-west or north-south line, whichever is closer.
    static JsonObject Match((double Lng, double Lat) p)
    {
        var street = (p.Lng, Lat: Math.Round(p.Lat / Grid) * Grid);
        var avenue = (Lng: Math.Round(p.Lng / Grid) * Grid, p.Lat);
        var onStreet = Metres(p, street) <= Metres(p, avenue);
        var at = onStreet ? street : avenue;
        return new JsonObject
        {
            ["road_name"] = onStreet ? Road(at, (at.Lng + 1, at.Lat)) : Road(at, (at.Lng, at.Lat + 1)),
            ["speed_limit_kph"] = onStreet ? EastWestKph : NorthSouthKph,
            ["point"] = new JsonArray(at.Lng, at.Lat),
            ["bearing"] = onStreet ? 90 : 0,
        };
    }

    /// Valid when every sample is a place on earth, at a plausible speed, later than the one before.
    static (int, JsonNode) Probes(JsonObject body)
    {
        var samples = (body["probes"] as JsonArray ?? []).SelectMany(p => p?["samples"] as JsonArray ?? []).ToList();
        if (samples.Count == 0) return (422, Message("The probes field needs samples."));
        long before = long.MinValue;
        var valid = samples.All(s =>
        {
            var (time, lat, lng, speed) = (Json.D(s?["time"]), Json.D(s?["lat"]), Json.D(s?["lng"]), Json.D(s?["speed"]));
            var ok = time > before && lat is >= -90 and <= 90 && lng is >= -180 and <= 180 && (speed is null || speed is >= 0 and < 90);
            before = (long)(time ?? 0);
            return ok;
        });
        return (200, new JsonObject { ["api_validation"] = new JsonObject { ["verdict"] = valid ? "valid" : "invalid" } });
    }

    static double Metres((double Lng, double Lat) a, (double Lng, double Lat) b)
    {
        double Rad(double d) => d * Math.PI / 180;
        var h = Math.Pow(Math.Sin(Rad(b.Lat - a.Lat) / 2), 2) + Math.Cos(Rad(a.Lat)) * Math.Cos(Rad(b.Lat)) * Math.Pow(Math.Sin(Rad(b.Lng - a.Lng) / 2), 2);
        return 2 * 6371008.8 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    static double Bearing((double Lng, double Lat) a, (double Lng, double Lat) b) =>
        EastWest(a, b) ? (b.Lng > a.Lng ? 90 : 270) : (b.Lat > a.Lat ? 0 : 180);

    static string Compass(double bearing) => bearing switch { 90 => "east", 270 => "west", 0 => "north", _ => "south" };
}

static class Json
{
    public static double? D(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;
    public static string? S(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
