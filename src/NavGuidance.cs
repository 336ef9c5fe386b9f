namespace Dratarel.SNav;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>
/// One lane of the leg the maneuver belongs to. <see cref="Arrow"/> is the direction the
/// lane's ARROW is drawn at — the active direction when the lane is highlighted, otherwise
/// the first legal option — not necessarily the bitmask's "first" bit (iOS draws from the
/// active set and falls back to all directions).
/// </summary>
public sealed record NavLane(NavLaneDirections Directions, NavLaneDirections Active, NavLaneDirections Valid)
{
    /// <summary>True when this is the lane to take — the one to LEAVE the others over.</summary>
    public bool Highlighted => Active != NavLaneDirections.None || Valid != NavLaneDirections.None;

    /// <summary>The direction this lane's glyph points, resolved once: active, else a legal
    /// option, else where the lane itself is signed. Precedence follows iOS.</summary>
    public NavLaneDirections Arrow
    {
        // Precedence is Active, then Valid, then Directions, and the first nonempty set wins even
        // if the others hold bits. The set is then scanned in Order. Example: Active None and
        // Valid Left|Right gives Left, since Left comes before Right. Directions Through|Right
        // gives Through.
        get
        {
            var set = Active != NavLaneDirections.None ? Active
                    : Valid != NavLaneDirections.None ? Valid
                    : Directions;
            foreach (var d in Order) if ((set & d) != 0) return d;
            // Reached when all three masks are None or hold no bit listed in Order; the lane then
            // draws straight at angle 0.
            return NavLaneDirections.Through;
        }
    }

    /// <summary>The compass angle the level-1 glyphs (the straight taper and the U-turn,
    /// tipped to the same reading) are rotated by, degrees clockwise from straight ahead,
    /// for the arrow of <see cref="Arrow"/>. Owned here so the shipped sprite and a host
    /// that draws its own shapes agree — a twist written twice is two wrong lanes.</summary>
    public double ArrowAngle => AngleOf(Arrow);

    /// <summary>
    /// Expects a single direction. Negative angles lean left. None, Through and any combined mask
    /// fall through to 0.
    /// </summary>
    public static double AngleOf(NavLaneDirections d) => d switch
    {
        NavLaneDirections.SlightLeft  => -45,
        NavLaneDirections.Left        => -90,
        NavLaneDirections.SharpLeft   => -135,
        NavLaneDirections.SlightRight => 45,
        NavLaneDirections.Right       => 90,
        NavLaneDirections.SharpRight  => 135,
        NavLaneDirections.Reverse     => -180, // U-turn, drawn heading to heading like iOS's perform180
        NavLaneDirections.MergeToLeft  => -30, // taper lean, like iOS's performMerge45
        NavLaneDirections.MergeToRight => 30,
        _                             => 0,
    };

    // The drawing rule's order, written out once for the property above rather than per call.
    private static readonly NavLaneDirections[] Order =
    {
        NavLaneDirections.Through,
        NavLaneDirections.SlightLeft,  NavLaneDirections.SlightRight,
        NavLaneDirections.Left,        NavLaneDirections.Right,
        NavLaneDirections.SharpLeft,   NavLaneDirections.SharpRight,
        NavLaneDirections.Reverse,
        NavLaneDirections.MergeToLeft, NavLaneDirections.MergeToRight,
    };

    /// <summary>
    /// A missing or null field reads as 0, which is no direction, so a bare object yields a lane
    /// with Highlighted false.
    /// </summary>
    public static NavLane FromJson(JsonNode j) => new(
        (NavLaneDirections)(int)(Json.L(j["directions"]) ?? 0),
        (NavLaneDirections)(int)(Json.L(j["active"]) ?? 0),
        (NavLaneDirections)(int)(Json.L(j["valid"]) ?? 0));

    /// <summary>The <c>lane_guidance</c> array; absent or non-array → null.</summary>
    internal static IReadOnlyList<NavLane>? List(JsonNode? n) =>
        n is JsonArray a ? a.OfType<JsonObject>().Select(FromJson).ToArray() : null;
}

/// <summary>
/// Exit guidance (Valhalla's <c>sign.exit_number</c>/<c>_branch</c>/<c>_toward</c>/<c>_name</c>
/// elements) — the roundabout/interchange arrow and "… onto X" the host needs as graphics.
/// </summary>
public sealed record NavSign
{
    /// <summary>
    /// Empty rather than null when an element list is absent, so ExitNumber and TowardText can rely
    /// on Count alone.
    /// </summary>
    public IReadOnlyList<string> ExitNumbers { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ExitBranches { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ExitToward { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ExitNames { get; init; } = Array.Empty<string>();

    /// <summary>The first exit number, or null when there is none.</summary>
    public string? ExitNumber => ExitNumbers.Count > 0 ? ExitNumbers[0] : null;

    /// <summary>exit_toward, falling back to exit_branch, joined with ", " — or null: the
    /// destination an exit arrow heads onto.</summary>
    public string? TowardText
    {
        get
        {
            // Branches are used only when toward is empty. Example: toward ["A","B"] gives "A, B".
            // Toward empty and branches ["C"] gives "C". Both empty gives null.
            var t = ExitToward.Count > 0 ? ExitToward : ExitBranches;
            return t.Count > 0 ? string.Join(", ", t) : null;
        }
    }

    /// <summary>Parses a <c>sign</c> object; returns null if it is not an object.</summary>
    public static NavSign? FromJson(JsonNode j)
    {
        // A non-object sign yields null rather than throwing, so callers must handle a missing
        // sign.
        if (j is not JsonObject) return null;
        return new NavSign
        {
            ExitNumbers = Words(j["exit_number_elements"]),
            ExitBranches = Words(j["exit_branch_elements"]),
            ExitToward = Words(j["exit_toward_elements"]),
            ExitNames = Words(j["exit_name_elements"]),
        };
    }

    internal static IReadOnlyList<string> Words(JsonNode? n)
    {
        if (n is not JsonArray a) return Array.Empty<string>();
        // Elements may be objects carrying "text" or bare values. Null or empty results are
        // dropped, so the list can be shorter than the array. Example: ["", {"text":"12A"}] gives
        // ["12A"].
        return a.Select(e => e is JsonObject o ? Json.S(o["text"]) : Json.S(e))
                .Where(t => !string.IsNullOrEmpty(t))
                .Select(t => t!).ToArray();
    }
}

/// <summary>
/// How far the reported position has drifted from the planned polyline — the host's
/// "you are N from your route" read. Distinct from <see cref="NavRerouteReason.OffRoute"/>, which is
/// the ACTIVE detector's decision (gates + dwell); this is the same number it gates on,
/// exposed for display and for tests. <see cref="BearingDeg"/> is the bearing of the closest
/// point (great-circle initial, degrees clockwise from north).
/// </summary>
public sealed record NavReturnToRoute(double BearingDeg, double DistanceM)
{
    public static NavReturnToRoute FromJson(JsonNode j) => new(Json.D(j["bearing_deg"]), Json.D(j["distance_m"]));
}

/// <summary>
/// Overspeed data — the current leg's posted limit against the driver's measured speed. The
/// clock sign and the beep both key on a threshold OVER the limit (<see cref="NavOptions.SpeedingMarginKph"/>),
/// so a driver doing the limit exactly is never flagged: near-zero nuisance by construction.
/// </summary>
public sealed record NavSpeeding(double LimitKph, double SpeedKph);
