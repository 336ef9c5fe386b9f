/*
 * Immutable records describe a solved route and a driver's progress along it, each built from
 * System.Text.Json nodes by a static FromJson that calls the FromJson or List methods of the
 * nested types. NavRoute.Parse is the string entry point: it runs the answer through the native
 * RouteParse, turns an "error" member into a NavRouteException, and otherwise builds the route.
 * Missing arrays become empty arrays rather than null.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SNav;

/// <summary>
/// A solved route: the whole thing as the route-lab POST /solve returns.
/// </summary>
public sealed record NavRoute
{
    /// <summary>
    /// Stays non-null: FromJson also substitutes an empty array when "legs" is absent or is not a
    /// JSON array.
    /// </summary>
    public IReadOnlyList<NavLeg> Legs { get; init; } = Array.Empty<NavLeg>();
    public double LengthM { get; init; }
    public double TimeS { get; init; }

    /// <summary>{"used":bool, "snapshot":"historical"|"realtime"|"predictive"}.</summary>
    public JsonObject? Traffic { get; init; }

    /// <summary>
    /// "en-US" is used both as the initializer default and as the FromJson fallback when the
    /// "language" value comes back null.
    /// </summary>
    public string Language { get; init; } = "en-US";
    public IReadOnlyList<NavStop> Stops { get; init; } = Array.Empty<NavStop>();

    /// <summary>The "snapshot" value or null.</summary>
    public string? TrafficSnapshot => Json.S(Traffic?["snapshot"]);

    public bool UsedLiveTraffic => Json.B(Traffic?["used"]);

    /// <summary>
    /// Traffic is deep-cloned, so the stored object is detached from the input tree j and later
    /// changes to either side do not affect the other.
    /// </summary>
    public static NavRoute FromJson(JsonNode j) => new()
    {
        Legs = (j["legs"] as JsonArray)?.Select(NavLeg.FromJson).ToArray() ?? Array.Empty<NavLeg>(),
        LengthM = Json.D(j["length_m"]),
        TimeS = Json.D(j["time_s"]),
        Traffic = (j["traffic"] as JsonObject)?.DeepClone() as JsonObject,
        Language = Json.S(j["language"]) ?? "en-US",
        Stops = (j["stops"] as JsonArray)?.Select(NavStop.FromJson).ToArray() ?? Array.Empty<NavStop>(),
    };

    /// <summary>Parse a solved route. Throws <see cref="NavRouteException"/> if it's not a route.</summary>
    public static NavRoute Parse(string answer)
    {
        ArgumentNullException.ThrowIfNull(answer);
        // The native call's output, not the raw answer, is what gets parsed as JSON.
        var doc = JsonNode.Parse(Native.SnavNative.RouteParse(answer))!;
        var err = doc["error"];
        // The message is the error text, or the error node's raw JSON when Json.S gives null for
        // it.
        if (err != null) throw new NavRouteException(Json.S(err) ?? err.ToJsonString());
        return FromJson(doc);
    }
}

/// <summary>A position snapped onto the route's road and projected along it.</summary>
public sealed record NavSnapped(
    int Seg,
    double AlongM,
    LngLat Point,
    double Bearing,
    double OffM,
    bool Against)
{
    /// <summary>
    /// Seg is cast from double to int, which truncates toward zero, so 3.9 becomes 3.
    /// </summary>
    public static NavSnapped FromJson(JsonNode j) => new(
        Seg: (int)Json.D(j["seg"]),
        AlongM: Json.D(j["along_m"]),
        Point: LngLat.FromJson(j["point"]),
        Bearing: Json.D(j["bearing"]),
        OffM: Json.D(j["off_m"]),
        Against: Json.B(j["against"]));
}

/// <summary>Where you are on the route, and what comes next.</summary>
public sealed record NavProgress
{
    /// <summary>0-based leg.</summary>
    public int Leg { get; init; }

    /// <summary>0-based maneuver within the leg.</summary>
    public int Maneuver { get; init; }

    public double AlongLegM { get; init; }
    public double ToNextManeuverM { get; init; }
    public double LegLeftM { get; init; }
    public double LegLeftS { get; init; }
    public double RunLeftM { get; init; }
    public double RunLeftS { get; init; }

    /// <summary>Present once per stop in route.Stops.</summary>
    public IReadOnlyList<double> StopEtasS { get; init; } = Array.Empty<double>();

    /// <summary>Per-stop state, parallel to route.Stops.</summary>
    public IReadOnlyList<NavStopStatus> StopStates { get; init; } = Array.Empty<NavStopStatus>();

    /// <summary>
    /// Being required, any object initializer must set Snapped; FromJson always does so from
    /// "snapped".
    /// </summary>
    public required NavSnapped Snapped { get; init; }

    public IReadOnlyList<NavLane> Lanes { get; init; }

    public NavSign Sign { get; init; }

    public double? SpeedLimitKph { get; init; }

    public bool Estimated { get; init; }

    public NavReturnToRoute? ReturnToRoute { get; init; }
    public string? RoadName { get; init; }

    public bool Calm { get; init; }

    /// <summary>
    /// Counts such as leg and maneuver are truncated to int as in NavSnapped. ReturnToRoute is
    /// built only when "return_to_route" is a JSON object and is null otherwise. StopEtasS falls
    /// back to an empty array when "stop_etas_s" is missing.
    /// </summary>
    public static NavProgress FromJson(JsonNode j) => new()
    {
        Leg = (int)Json.D(j["leg"]),
        Maneuver = (int)Json.D(j["maneuver"]),
        AlongLegM = Json.D(j["along_leg_m"]),
        ToNextManeuverM = Json.D(j["to_next_maneuver_m"]),
        LegLeftM = Json.D(j["leg_left_m"]),
        LegLeftS = Json.D(j["leg_left_s"]),
        RunLeftM = Json.D(j["run_left_m"]),
        RunLeftS = Json.D(j["run_left_s"]),
        StopEtasS = (j["stop_etas_s"] as JsonArray)?.Select(Json.D).ToArray() ?? Array.Empty<double>(),
        StopStates = NavStopStates.List(j["stop_states"]),
        Snapped = NavSnapped.FromJson(j["snapped"]),
        Lanes = NavLane.List(j["lanes"]),
        Sign = NavSign.FromJson(j["sign"]),
        SpeedLimitKph = Json.N(j["speed_limit_kph"]),
        Estimated = Json.B(j["estimated"]),
        ReturnToRoute = j["return_to_route"] is JsonObject r ? NavReturnToRoute.FromJson(r) : null,
        RoadName = Json.S(j["road_name"]),
        Calm = Json.B(j["calm"]),
    };
}
