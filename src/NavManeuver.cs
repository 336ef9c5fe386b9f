namespace Dratarel.SNav;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>
/// One spoken-instruction action — the unit a phone nav client speaks and rewrites verbs for.
/// `type` is the wire's maneuver_type code; <see cref="DestinationTypes"/> holds the values a
/// client stops prompting at.
/// </summary>
public sealed record NavManeuver
{
    /// <summary>
    /// A missing type reads as 0, which is outside DestinationTypes, so such a maneuver never
    /// counts as an arrival.
    /// </summary>
    public required int Type { get; init; }
    /// The written instruction: "Turn left onto Elm St." / "Your destination is on the right."
    public string Instruction { get; init; } = "";
    /// Richer spoken forms — sparse; absence falls back to <see cref="Instruction"/>.
    public string? VerbalAlert { get; init; }
    public string? VerbalPre { get; init; }
    public string? VerbalPost { get; init; }
    public string? VerbalSuccinct { get; init; }
    /// The half-open slice of the leg's shape this maneuver covers.
    public required int BeginShapeIndex { get; init; }
    /// <summary>
    /// Both indices default to 0 when absent, giving the empty slice [0, 0).
    /// </summary>
    public required int EndShapeIndex { get; init; }
    public required double LengthM { get; init; }
    public required double TimeS { get; init; }
    /// <summary>
    /// Entries that Json.S reads as null become "" so list positions are kept; an absent array
    /// gives an empty list.
    /// </summary>
    public IReadOnlyList<string> StreetNames { get; init; } = [];
    /// Heading (degrees) after the maneuver completes.
    public double? BearingAfter { get; init; }
    public IReadOnlyList<NavLane> Lanes { get; init; } = [];
    public NavSign? Sign { get; init; }

    /// Destination or waypoint arrival ("You've arrived") — the action where prompting stops.
    public bool IsDestination => DestinationTypes.Contains(Type);

    /// Destination types whose legs stop prompting: <c>Destination</c>,
    /// <c>DestinationLeft</c>, <c>DestinationRight</c> (4/5/6).
    public static readonly IReadOnlySet<int> DestinationTypes =
        new HashSet<int> { 4, 5, 6 };

    /// <summary>
    /// Instruction falls back to "" when Json.S gives null, but the verbal forms keep null, which
    /// is what sends a client back to Instruction.
    /// </summary>
    public static NavManeuver FromJson(JsonNode j) => new()
    {
        Type = (int)(Json.L(j["type"]) ?? 0),
        Instruction = Json.S(j["instruction"]) ?? "",
        VerbalAlert = Json.S(j["verbal_alert"]),
        VerbalPre = Json.S(j["verbal_pre"]),
        VerbalPost = Json.S(j["verbal_post"]),
        VerbalSuccinct = Json.S(j["verbal_succinct"]),
        BeginShapeIndex = (int)(Json.L(j["begin_shape_index"]) ?? 0),
        EndShapeIndex = (int)(Json.L(j["end_shape_index"]) ?? 0),
        LengthM = Json.D(j["length_m"]),
        TimeS = Json.D(j["time_s"]),
        StreetNames = (j["street_names"] as JsonArray)?.Select(s => Json.S(s) ?? "").ToArray()
                      ?? [],
        BearingAfter = Json.N(j["bearing_after"]),
        Lanes = NavLane.List(j["lanes"]),
        Sign = NavSign.FromJson(j["sign"]),
    };
}
