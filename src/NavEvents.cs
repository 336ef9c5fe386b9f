/*
 * Turns the engine's JSON reply into typed navigation events. Parse expects a top-level array and
 * hands each object in it to Read. Read switches on the event's type string and builds the
 * matching record; StateOf and ReasonOf turn strings into enum values with fallbacks. Nested
 * payloads are deep-cloned, so the returned records are not tied to the parsed tree.
 */
using System.Text.Json.Nodes;

namespace Dratarel.SNav;

/// <summary>
/// Its payload is read from the whole event object by NavReturnToRoute.FromJson, not from a nested
/// field.
/// </summary>
public sealed record NavReturnToRouteEvent(NavReturnToRoute ReturnToRoute) : NavEvent;

/// <summary>Other ways to drive the same leg, <see cref="NavRouteChoices.Alternatives" />.</summary>
public sealed record NavAlternativesEvent(IReadOnlyList<NavAlternative> Routes) : NavEvent;

/// <summary>A match request, see <see cref="NavNeedMatch" />.</summary>
public sealed record NavNeedMatchEvent(NavNeedMatch Need) : NavEvent;

/// <summary>Route probing found something to say, see <see cref="NavProbe" />.</summary>
public sealed record NavProbeEvent(NavProbe Probe) : NavEvent;

/// <summary>A report, see <see cref="NavReport" />.</summary>
public sealed record NavReportEvent(NavReport Report) : NavEvent;

/// <summary>
/// Reads the events the engine answers a <see cref="NavController" /> with, as JSON:
/// <see cref="Read">read one event</see>
/// </summary>
public static class NavEvents
{
    /// <summary>The JSON one call into the engine gave.</summary>
    public static IReadOnlyList<NavEvent> Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        var events = new List<NavEvent>();
        // If the root is not an array, for example an object or the literal null, the result is an
        // empty list and no exception is thrown. Text that is not valid JSON still throws from
        // JsonNode.Parse.
        if (JsonNode.Parse(json) is not JsonArray a) return events;
        foreach (var n in a)
        {
            // Non-object elements are skipped, so [1, {...}] is read as a one-element array.
            if (n is not JsonObject e) continue;
            var ev = Read(e);
            // Read returns null for types it does not handle, so the list can be shorter than the
            // array.
            if (ev != null) events.Add(ev);
        }
        return events;
    }

    /// <summary>Read one event, or <see langword="null" /> when its type is one this SDK does not know.</summary>
    public static NavEvent? Read(JsonObject e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Any type string not matched below reaches default and gives null.
        switch (Json.S(e["type"]))
        {
            case "state":
                return new NavStateEvent(StateOf(Json.S(e["state"])));
            case "route":
                return new NavRouteEvent(NavRoute.FromJson(e["route"]));
            case "progress":
                return new NavProgressEvent(NavProgress.FromJson(e["progress"]));
            case "announcement":
                return new NavAnnouncementEvent(NavAnnouncement.FromJson(e["announcement"]));
            // An arrival is still reported when "stop" is missing or is not an object; its stop is
            // then null.
            case "arrive":
                return new NavArriveEvent(new NavArrival((int)Json.D(e["leg"]),
                    e["stop"] is JsonObject o ? NavStop.FromJson(o) : null));
            // Unlike an arrival, an approach without a stop object gives null and is dropped by
            // Parse.
            case "approach":
                return e["stop"] is JsonObject a ? new NavApproachEvent(
                    new NavApproach((int)Json.D(e["leg"]), NavStop.FromJson(a), Json.D(e["distance_m"]))) : null;
            // As with an approach, this event is dropped when it has no stop object.
            case "left_unfinished":
                return e["stop"] is JsonObject u ? new NavLeftUnfinishedEvent(
                    new NavLeftUnfinished(NavStop.FromJson(u), Json.D(e["distance_m"]))) : null;
            case "reroute":
                return new NavRerouteEvent(ReasonOf(Json.S(e["reason"])));
            case "faster_route":
                // The traffic object is cloned only when it is a JSON object; otherwise the value
                // is null.
                return new NavFasterRouteEvent(new NavFasterRoute(
                    Json.D(e["saves_s"]), Json.B(e["taken"]), Json.D(e["time_s"]),
                    Json.D(e["length_m"]),
                    (e["traffic"] as JsonObject)?.DeepClone() as JsonObject));
            case "need_route":
                // When Json.L gives null the id is 0, and a null purpose becomes "start". Obj
                // turns each missing body into an empty object.
                return new NavNeedRouteEvent(new NeedRoute
                {
                    Id = (ulong)(Json.L(e["id"]) ?? 0), Purpose = Json.S(e["purpose"]) ?? "start",
                    Reason = Json.S(e["reason"]), Request = Obj(e["request"]),
                    DratarelBody = Obj(e["dratarel_body"]), OpenBody = Obj(e["open_body"]),
                    SpathBody = Obj(e["spath_body"])
                });
            case "speeding":
                return new NavSpeedingEvent(new NavSpeeding(Json.D(e["limit_kph"]), Json.D(e["speed_kph"])));
            case "speeding_ended":
                return new NavSpeedingEndedEvent();
            case "connection":
                return new NavConnectionEvent(Json.B(e["online"]));
            case "return_to_route":
                return new NavReturnToRouteEvent(NavReturnToRoute.FromJson(e));
            // A missing or non-array "routes" gives an empty list. Entries that are not objects
            // are skipped.
            case "alternatives":
                return new NavAlternativesEvent(e["routes"] is JsonArray r
                    ? r.OfType<JsonObject>().Select(NavAlternative.FromJson).ToArray() : []);
            case "need_match":
                // Like need_route, the id falls back to 0 and a missing body becomes an empty
                // object.
                return new NavNeedMatchEvent(new NavNeedMatch((ulong)(Json.L(e["id"]) ?? 0), Obj(e["body"])));
            case "probe":
                return new NavProbeEvent(NavProbe.FromJson(e["samples"]));
            // A report without an object body gives null.
            case "report":
                return e["body"] is JsonObject b ? new NavReportEvent(new NavReport(
                    (JsonObject)b.DeepClone())) : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Always returns a separate object: a deep copy of the node, or a new empty object when the
    /// node is null or not an object.
    /// </summary>
    private static JsonObject Obj(JsonNode? n) =>
        n is JsonObject o ? (JsonObject)o.DeepClone() : new JsonObject();

    /// <summary>
    /// Null or unknown strings, such as "paused", map to Idle.
    /// </summary>
    internal static NavState StateOf(string? s) => s switch
    {
        "loading" => NavState.Loading,
        "guiding" => NavState.Guiding,
        "rerouting" => NavState.Rerouting,
        "arrived" => NavState.Arrived,
        "failed" => NavState.Failed,
        "free_drive" => NavState.FreeDrive,
        _ => NavState.Idle
    };

    /// <summary>
    /// Null or unknown reasons map to Traffic.
    /// </summary>
    internal static NavRerouteReason ReasonOf(string? s) => s switch
    {
        "off_route" => NavRerouteReason.OffRoute,
        "stops_changed" => NavRerouteReason.StopsChanged,
        "alternative" => NavRerouteReason.Alternative,
        "options_changed" => NavRerouteReason.OptionsChanged,
        _ => NavRerouteReason.Traffic
    };
}
