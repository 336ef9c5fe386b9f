using System.Text.Json.Nodes;

namespace Dratarel.SNav;

/// <summary>
/// An alternative route returned alongside the main route when
/// <c>alternatives</c> is non-zero.
/// </summary>
public sealed record NavAlternative
{
    /// <summary>
    /// The alternative's index within the report.
    /// </summary>
    public required int Index { get; init; }

    /// <summary>
    /// The alternative's total drive time, seconds.
    /// </summary>
    public required double TimeS { get; init; }

    /// <summary>
    /// The alternative's total length, metres.
    /// </summary>
    public required double LengthM { get; init; }

    /// <summary>
    /// A toll road on it.
    /// </summary>
    public required bool Toll { get; init; }

    /// <summary>
    /// A highway on it.
    /// </summary>
    public required bool Highway { get; init; }

    /// <summary>
    /// A ferry on it.
    /// </summary>
    public required bool Ferry { get; init; }

    /// <summary>
    /// Drive time against the best route, seconds.
    /// </summary>
    public required double DeltaTimeS { get; init; }

    /// <summary>
    /// Length against the best route, metres.
    /// </summary>
    public required double DeltaLengthM { get; init; }

    /// <summary>
    /// The alternative's route shape.
    /// </summary>
    public IReadOnlyList<LngLat> Shape { get; init; } = [];

    /// <summary>
    /// <see cref="DeltaTimeS" /> in whole minutes, rounded.
    /// </summary>
    public int DeltaMinutes => (int)Math.Round(DeltaTimeS / 60, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Reads one alternative from its wire form. A missing shape reads as empty.
    /// </summary>
    public static NavAlternative FromJson(JsonNode j) => new()
    {
        Index = (int)Json.D(j["index"]),
        TimeS = Json.D(j["time_s"]),
        LengthM = Json.D(j["length_m"]),
        Toll = Json.B(j["toll"]),
        Highway = Json.B(j["highway"]),
        Ferry = Json.B(j["ferry"]),
        DeltaTimeS = Json.D(j["delta_time_s"]),
        DeltaLengthM = Json.D(j["delta_length_m"]),
        Shape = (j["shape"] as JsonArray)?.Select(LngLat.FromJson).ToArray() ?? [],
    };
}
