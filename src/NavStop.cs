using System.Text.Json.Nodes;

namespace Dratarel.SNav;

/// <summary>A stop in a Nav route. One stop can carry several orders.</summary>
public sealed record NavStop(string Id, LngLat At) {
    public IReadOnlyList<long> OrderIds { get; init; } = [];
    public long? StopNumber { get; init; }

    /// <summary>True for the route's final stop.</summary>
    public bool IsEnd { get; init; }

    /// <summary>The last-leg target distance.</summary>
    public double? ApproachM { get; init; }

    /// <summary>Arrival distance.</summary>
    public double? ArriveM { get; init; }

    public NavStopState? State { get; init; }

    /// <summary>Entry details for the last metres; null when absent.</summary>
    public NavStopApproach? Approach { get; init; }

    public JsonObject? Extra { get; init; }

    public JsonObject ToJson() {
        var j = new JsonObject {
            ["id"] = Id,
            ["at"] = At.ToJson(),
            ["order_ids"] = new JsonArray(OrderIds.Select(o => JsonValue.Create(o)).ToArray()),
            ["stop_number"] = StopNumber,
            ["is_end"] = IsEnd,
        };
        if (ApproachM is { } a)
            j["approach_m"] = a;
        if (ArriveM is { } d)
            j["arrive_m"] = d;
        if (State is { } st)
            j["state"] = NavStopStates.Name(st);
        if (Approach is not null)
            j["approach"] = Approach.Raw.DeepClone();
        // An empty Extra is left out, so an empty object and no object both read back as null.
        if (Extra is { Count: > 0 })
            j["extra"] = Extra.DeepClone();
        return j;
    }

    /// <summary>
    /// Unknown state text reads back as Pending, while an absent state stays null. A missing id
    /// becomes an empty string.
    /// </summary>
    public static NavStop FromJson(JsonNode j) => new(Json.S(j["id"]) ?? "", LngLat.FromJson(j["at"])) {
        OrderIds = (j["order_ids"] as JsonArray)?.Select(o => (long)Json.D(o)).ToArray() ?? [],
        StopNumber = Json.L(j["stop_number"]),
        IsEnd = Json.B(j["is_end"]),
        ApproachM = Json.N(j["approach_m"]),
        ArriveM = Json.N(j["arrive_m"]),
        State = Json.S(j["state"]) is { } s ? NavStopStates.Of(s) : null,
        Approach = NavStopApproach.FromJson(j["approach"]),
        Extra = j["extra"] is JsonObject o ? o.DeepClone() as JsonObject : null,
    };
}

/// <summary>A delivery doorway: where a courier physically stands at a stop's building.</summary>
/// <param name="At">The doorway position.</param>
/// <param name="RadiusM">A radius in metres around the doorway, when given.</param>
/// <param name="Side">Which side the door is on, when given.</param>
public sealed record NavPortal(LngLat At, double? RadiusM = null, string? Side = null) {
    /// <summary>
    /// Both lat and lng must be numbers, or the whole portal is null. LngLat takes longitude first.
    /// </summary>
    public static NavPortal? FromJson(JsonNode? j) => j is JsonObject o
        && Json.N(o["lat"]) is { } la && Json.N(o["lng"]) is { } ln
        ? new NavPortal(new LngLat(ln, la), Json.N(o["radius_m"]), Json.S(o["side"])) : null;
}

/// <summary>The final-metres description for a stop: where the courier stands.</summary>
public sealed record NavStopApproach {
    public NavPortal? Portal { get; init; }

    /// <summary>Walking time from the portal, when given.</summary>
    public double? WalkS { get; init; }

    /// <summary>The walking distance in metres.</summary>
    public double? WalkM { get; init; }

    /// <summary>Walking time back to the portal, when given.</summary>
    public double? WalkBackS { get; init; }

    public string? Site { get; init; }

    /// <summary>The delivery point the portal serves.</summary>
    public string? DeliveryPointId { get; init; }

    public string? BuildingId { get; init; }

    /// <summary>Whether building access needs a code at the door.</summary>
    public bool DoorCodes { get; init; }

    /// <summary>The whole record as served, in case a caller needs a field this type does not name.</summary>
    public JsonObject Raw { get; init; } = new();

    public static NavStopApproach? FromJson(JsonNode? j) {
        if (j is not JsonObject o)
            return null;

        return new NavStopApproach {
            Portal = NavPortal.FromJson(o["portal"]),
            WalkS = Json.N(o["walk_s"]),
            WalkM = Json.N(o["walk_m"]),
            WalkBackS = Json.N(o["walk_back_s"]),
            Site = Text(o["site"]),
            DeliveryPointId = Text(o["delivery_point_id"]),
            BuildingId = Text(o["building_id"]),
            DoorCodes = Json.B(o["door_codes"]),
            Raw = (JsonObject)o.DeepClone(),
        };
    }

    /// <summary>
    /// Accepts an id served as text or as a number. Numbers use round-trip invariant formatting, so
    /// 12345 becomes "12345" in any culture.
    /// </summary>
    private static string? Text(JsonNode? n)
        => Json.S(n)
        ?? (Json.N(n) is { } a ? a.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : null);
}

public sealed record NavStopStatus(string Id, NavStopState State) {
    public static NavStopStatus FromJson(JsonNode j)
        => new(Json.S(j["id"]) ?? "", NavStopStates.Of(Json.S(j["state"])));
}

public static class NavStopStates {
    /// <summary>
    /// Null or unrecognised text maps to Pending. With Name this round-trips all five named states.
    /// </summary>
    public static NavStopState Of(string? s) => s switch {
        "approaching" => NavStopState.Approaching,
        "awaiting" => NavStopState.Awaiting,
        "done" => NavStopState.Done,
        "skipped" => NavStopState.Skipped,
        _ => NavStopState.Pending,
    };

    public static string Name(NavStopState s) => s switch {
        NavStopState.Approaching => "approaching",
        NavStopState.Awaiting => "awaiting",
        NavStopState.Done => "done",
        NavStopState.Skipped => "skipped",
        _ => "pending",
    };

    public static bool IsFinished(this NavStopState s) => s is NavStopState.Done or NavStopState.Skipped;

    /// <summary>
    /// A non-array gives an empty list, and null entries are dropped.
    /// </summary>
    internal static IReadOnlyList<NavStopStatus> List(JsonNode? n)
        => n is JsonArray a ? a.Where(x => x != null).Select(x => NavStopStatus.FromJson(x!)).ToArray() : [];
}
