// A host that drives a route end to end: Example BASE_URL [START] [STOPS]
// START is "lng,lat"; STOPS is "lng,lat lng,lat". Fixes follow the route's own shape, replayed fast.
using System.Globalization;
using Dratarel.SNav;

static LngLat Point(string text)
{
    var p = text.Split(',');
    return new LngLat(double.Parse(p[0], CultureInfo.InvariantCulture), double.Parse(p[1], CultureInfo.InvariantCulture));
}

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: Example BASE_URL [START lng,lat] [STOPS \"lng,lat lng,lat\"]");
    return 2;
}
var start = args.Length > 1 ? Point(args[1]) : new LngLat(14.4201, 50.0801);
var stops = (args.Length > 2 ? args[2] : "14.4301,50.0861 14.4381,50.0821")
    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
    .Select((p, i) => new NavStop("stop-" + (i + 1), Point(p)) { StopNumber = i + 1 })
    .ToList();

using var nav = new NavController(OpenPlatformRouter.WithMapKey("example-key", new Uri(args[0])));
using var guidance = new SNavGuidance(nav);
using var speaker = new SNavSpeaker(nav, new ConsoleSpeech());
var banner = "";
nav.StateChanged += (_, s) => Console.WriteLine($"state: {s}");
nav.Arrived += (_, a) => Console.WriteLine($"arrived: {a.Stop?.Id}");
guidance.Changed += (_, _) =>
{
    if (guidance.Banner == banner || nav.State != NavState.Guiding) return;
    banner = guidance.Banner;
    Console.WriteLine($"banner: {banner}" + (guidance.BannerDistance is { } d ? $" ({d})" : ""));
};

await nav.StartAsync(start, stops);

// The drive: 14 m/s along each leg, a fix a second, standing still at each stop.
var fixes = new List<NavFix>();
long time = 0;
foreach (var leg in nav.Route!.Legs)
{
    for (var i = 1; i < leg.Shape.Count; i++)
    {
        var (a, b) = (leg.Shape[i - 1], leg.Shape[i]);
        var steps = Math.Max(1, (int)Math.Ceiling((leg.Cum[i] - leg.Cum[i - 1]) / 14));
        for (var k = 1; k <= steps; k++)
            fixes.Add(new NavFix(new LngLat(a.Lng + (b.Lng - a.Lng) * k / steps, a.Lat + (b.Lat - a.Lat) * k / steps), time += 1000, 14));
    }
    fixes.Add(fixes[^1] with { Time = time += 1000, Speed = 0 });
}

using var replay = new NavReplayPositionSource(fixes, speedFactor: 50);
var done = new TaskCompletionSource();
replay.Fix += (_, f) => nav.Update(f);
replay.Finished += (_, _) => done.TrySetResult();
replay.Start();
await done.Task;

Console.WriteLine($"final: {nav.State}");
return nav.State == NavState.Arrived ? 0 : 1;

/// Speaks by writing the line to the console.
sealed class ConsoleSpeech : INavSpeechOutput
{
    public IReadOnlyList<NavVoiceInfo> Voices { get; } = [new("console", "Console", "en-US")];

    public Task SpeakAsync(string text, NavVoiceInfo voice, string language, CancellationToken cancel)
    {
        Console.WriteLine($"say: {text}");
        return Task.CompletedTask;
    }
}
