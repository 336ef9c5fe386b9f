namespace Dratarel.SNav;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>
/// One leg of a route — the trace, the cumulative distances that localise maneuvers and
/// annotations onto it, and the spoken-instruction actions.
/// </summary>
public sealed record NavLeg
{
    /// <summary>
    /// Points in travel order; every shape index used by Cum, maneuvers and stretches refers to a
    /// position in this list.
    /// </summary>
    public IReadOnlyList<LngLat> Shape { get; init; } = [];
    /// Cumulative great-circle metres per shape point — the arrays Begin/End index into;
    /// <c>cum.Last</c> is the leg's length.
    public IReadOnlyList<double> Cum { get; init; } = [];
    /// <summary>
    /// Each maneuver's BeginShapeIndex and EndShapeIndex point into Shape and Cum of this same leg.
    /// </summary>
    public IReadOnlyList<NavManeuver> Maneuvers { get; init; } = [];
    /// The leg's driving distance, metres.
    public double LengthM { get; init; }
    public double TimeS { get; init; }
    /// Speed limits (km/h) along the leg; absent where OSM has none.
    public IReadOnlyList<NavStretch> SpeedLimits { get; init; } = [];
    public IReadOnlyList<NavStretch> Tunnels { get; init; } = [];

    /// The leg's total great-circle length, metres.
    public double ShapeM => Cum is [.., var last] ? last : 0;

    /// <summary>
    /// Absent or non-array list fields become empty lists rather than null, so callers can
    /// enumerate without checks.
    /// </summary>
    public static NavLeg FromJson(JsonNode j) => new()
    {
        Shape = (j["shape"] as JsonArray)?.Select(LngLat.FromJson).ToArray() ?? [],
        Cum = (j["cum"] as JsonArray)?.Select(Json.D).ToArray() ?? [],
        Maneuvers = (j["maneuvers"] as JsonArray)?.Select(m => NavManeuver.FromJson(m)).ToArray()
                    ?? [],
        LengthM = Json.D(j["length_m"]),
        TimeS = Json.D(j["time_s"]),
        SpeedLimits = NavStretch.List(j["speed_limits"]),
        Tunnels = NavStretch.List(j["tunnels"]),
    };
}
