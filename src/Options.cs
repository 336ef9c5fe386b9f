using System.Text.Json.Nodes;

namespace Dratarel.SNav;

/// <summary>
/// Tunable navigation behaviour.
/// </summary>
public sealed record NavOptions
{
    /// <summary>
    /// Metres of cross-track error before a fix counts towards off-route.
    /// </summary>
    public double OffRouteM { get; init; } = 40;

    /// <summary>
    /// Minimum consecutive fixes beyond <see cref="OffRouteM"/> to leave the route.
    /// </summary>
    public int OffRouteFixes { get; init; } = 3;

    /// <summary>
    /// Minimum time the traveller must stay beyond <see cref="OffRouteM"/> to leave
    /// the route (ms).
    /// </summary>
    public long OffRouteMs { get; init; } = 5000;

    /// <summary>
    /// Heading-offset speed means the traveller is walking away from the route
    /// rather than joining it (m/s).
    /// </summary>
    public double AgainstSpeed { get; init; } = 3;

    /// <summary>
    /// Cooldown between reroute attempts (ms) when none is pending.
    /// </summary>
    public long RerouteGapMs { get; init; } = 10000;

    /// <summary>
    /// Seconds of travel used to choose the upcoming-maneuver announcement
    /// distance.
    /// </summary>
    public double PreSeconds { get; init; } = 12;

    /// <summary>
    /// Floor for the upcoming-maneuver distance (m).
    /// </summary>
    public double PreMinM { get; init; } = 60;

    /// <summary>
    /// Seconds of travel used to choose the imminent-maneuver announcement
    /// distance.
    /// </summary>
    public double AlertSeconds { get; init; } = 60;

    /// <summary>
    /// Floor for the imminent-maneuver distance (m).
    /// </summary>
    public double AlertMinM { get; init; } = 400;

    /// <summary>
    /// Floor for the post-maneuver "continue" distance (m).
    /// </summary>
    public double PostMinM { get; init; } = 1000;

    /// <summary>
    /// Distance at which a maneuver counts as reached (m).
    /// </summary>
    public double ArriveM { get; init; } = 50;

    /// <summary>
    /// Speed that, together with <see cref="ArriveM"/>, snaps past a maneuver
    /// vertex (m/s).
    /// </summary>
    public double ArriveSpeed { get; init; } = 2;

    /// <summary>
    /// Deadline after which a pending maneuver completes on pass (ms).
    /// </summary>
    public long ArriveMs { get; init; } = 3000;

    /// <summary>
    /// Period of the great-circle traffic probe (ms).
    /// </summary>
    public long TrafficCheckMs { get; init; } = 180000;

    /// <summary>
    /// A fresh route must be faster than the current one by at least this
    /// many seconds (s).
    /// </summary>
    public double FasterByS { get; init; } = 180;

    /// <summary>
    /// A fresh route must be faster than the current one by at least this
    /// fraction of the remaining trip.
    /// </summary>
    public double FasterShare { get; init; } = 0.1;

    /// <summary>
    /// Whether the service swaps to a faster route on its own.
    /// </summary>
    public bool AutoTrafficReroute { get; init; } = false;

    /// <summary>
    /// Whether the service asks the platform router for a traffic-aware ETA
    /// and recommends a switch when a fresh route is faster.
    /// </summary>
    public bool LiveTraffic { get; init; } = true;

    /// <summary>
    /// Keeps guiding across back-to-back trips instead of finishing at the
    /// first arrival.
    /// </summary>
    public bool Continuous { get; init; } = false;

    /// <summary>
    /// Distance before a maneuver at which a lane prompt is due (m).
    /// </summary>
    public double ApproachM { get; init; } = 300;

    /// <summary>
    /// Distance before a maneuver at which the lane is left alone (m).
    /// </summary>
    public double LeftM { get; init; } = 150;

    /// <summary>
    /// Kilometres per hour over the limit before a zone counts as
    /// speeding (km/h).
    /// </summary>
    public double SpeedingMarginKph { get; init; } = 5;

    /// <summary>
    /// Continuous excess time before a speeding state is announced (ms).
    /// </summary>
    public long SpeedingAfterMs { get; init; } = 3000;

    /// <summary>
    /// A fix older than this flags the position as lost (ms).
    /// </summary>
    public long LostAfterMs { get; init; } = 2000;

    /// <summary>
    /// A fix with a worse reported radius than this flags the traveller
    /// as lost (m).
    /// </summary>
    public double LostAccuracyM { get; init; } = 50;

    /// <summary>
    /// Age after which a lost position decays (ms).
    /// </summary>
    public long LostDecayMs { get; init; } = 30000;

    /// <summary>
    /// Hard ceiling on how far an aged fix may coast (m).
    /// </summary>
    public double LostMaxM { get; init; } = 2000;

    /// <summary>
    /// Ahead-only cross-check distance before an incoming alternative fires (m).
    /// </summary>
    public double AlternativesWindowM { get; init; } = 300;

    /// <summary>
    /// Cross-check cadence (ms).
    /// </summary>
    public long AlternativesWindowMs { get; init; } = 30000;

    /// <summary>
    /// Bearing and walking pace from consecutive fixes; GPX and API fixes
    /// rarely carry them.
    /// </summary>
    public bool Motion { get; init; } = true;

    /// <summary>
    /// Hz between native motion samples checked for wrong-way travel.
    /// </summary>
    public double MotionRateHz { get; init; } = 20;

    /// <summary>
    /// Opt-in: alerts otherwise stay on device.
    /// </summary>
    public bool ShareSpeeds { get; init; } = false;

    /// <summary>
    /// Progress report cadence (ms).
    /// </summary>
    public long ReportEveryMs { get; init; } = 60000;

    /// <summary>
    /// GPS-source policy the client should request.
    /// </summary>
    public NavPower Power { get; init; }

    /// <summary>
    /// Bend size below which nothing is announced while moving (m).
    /// </summary>
    public double CalmManeuverM { get; init; } = 1000;

    /// <summary>
    /// Speed below which the traveller counts as stopped (m/s).
    /// </summary>
    public double CalmSpeed { get; init; } = 8;

    /// <summary>
    /// How long the traveller must stay stopped before Calm mode is lifted (ms).
    /// </summary>
    public long CalmAfterMs { get; init; } = 5000;

    /// <summary>
    /// Serialises the options to a JSON object.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["off_route_m"] = OffRouteM,
        ["off_route_fixes"] = OffRouteFixes,
        ["off_route_ms"] = OffRouteMs,
        ["against_speed"] = AgainstSpeed,
        ["reroute_gap_ms"] = RerouteGapMs,
        ["pre_seconds"] = PreSeconds,
        ["pre_min_m"] = PreMinM,
        ["alert_seconds"] = AlertSeconds,
        ["alert_min_m"] = AlertMinM,
        ["post_min_m"] = PostMinM,
        ["arrive_m"] = ArriveM,
        ["arrive_speed"] = ArriveSpeed,
        ["arrive_ms"] = ArriveMs,
        ["traffic_check_ms"] = TrafficCheckMs,
        ["faster_by_s"] = FasterByS,
        ["faster_share"] = FasterShare,
        ["auto_traffic_reroute"] = AutoTrafficReroute,
        ["live_traffic"] = LiveTraffic,
        ["continuous"] = Continuous,
        ["approach_m"] = ApproachM,
        ["left_m"] = LeftM,
        ["speeding_margin_kph"] = SpeedingMarginKph,
        ["speeding_after_ms"] = SpeedingAfterMs,
        ["lost_after_ms"] = LostAfterMs,
        ["lost_accuracy_m"] = LostAccuracyM,
        ["lost_decay_ms"] = LostDecayMs,
        ["lost_max_m"] = LostMaxM,
        ["alternatives_window_m"] = AlternativesWindowM,
        ["alternatives_window_ms"] = AlternativesWindowMs,
        ["motion"] = Motion,
        ["motion_rate_hz"] = MotionRateHz,
        ["share_speeds"] = ShareSpeeds,
        ["report_every_ms"] = ReportEveryMs,
        ["power"] = Power == NavPower.Saving ? "saving" : "full",
        ["calm_maneuver_m"] = CalmManeuverM,
        ["calm_speed"] = CalmSpeed,
        ["calm_after_ms"] = CalmAfterMs,
    };
}

/// <summary>
/// These readers never throw on a wrong kind of node. They fall back to null, 0 or false instead.
/// </summary>
internal static partial class Json
{
    /// <summary>
    /// A missing, non-numeric or non-value node reads as 0, which cannot be told apart from a real
    /// 0. Use N where absence must be detected.
    /// </summary>
    internal static double D(JsonNode n) => N(n) ?? 0;

    /// <summary>
    /// Returns null for objects, arrays, strings, booleans and JSON null. A numeric string such as
    /// "40" is not converted.
    /// </summary>
    internal static double? N(JsonNode n)
    {
        // A null argument also lands here, because a null reference never matches the type
        // pattern.
        if (n is not JsonValue v)
        {
            return null;
        }

        // Try double first. A value parsed from JSON text yields any number as a double here. The
        // later branches only matter for nodes built in code from a long, int, decimal or float,
        // such as the long settings in ToJson.
        if (v.TryGetValue<double>(out var d))
        {
            return d;
        }

        if (v.TryGetValue<long>(out var l))
        {
            // Longs beyond 2^53 lose precision when widened to double.
            return l;
        }

        if (v.TryGetValue<int>(out var i))
        {
            return i;
        }

        if (v.TryGetValue<decimal>(out var m))
        {
            // Decimal to double rounds to the nearest double, so a value may not round-trip
            // exactly.
            return (double)m;
        }

        if (v.TryGetValue<float>(out var f))
        {
            return f;
        }

        return null;
    }

    /// <summary>
    /// Anything other than a JSON true reads as false, including a missing node or the string
    /// "true". Absent and false look the same to the caller.
    /// </summary>
    internal static bool B(JsonNode n) =>
        n is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}
