using System.Text.Json.Nodes;

namespace Dratarel.SNav;

/// One turn-by-turn instruction the engine voiced.
/// [Text] is the engine's words.
public sealed record NavAnnouncement(string Text, NavAnnouncementKind Kind, int Leg, int Maneuver)
{
    /// <summary>
    /// "leg" and "maneuver" must be present numbers, since a null result throws on the int cast.
    /// Any kind other than alert or post, including none, reads as Pre.
    /// </summary>
    public static NavAnnouncement FromJson(JsonNode j) => new(
        Json.S(j["text"]) ?? "",
        Json.S(j["kind"]) switch { "alert" => NavAnnouncementKind.Alert, "post" => NavAnnouncementKind.Post, _ => NavAnnouncementKind.Pre },
        (int)Json.D(j["leg"]),
        (int)Json.D(j["maneuver"]));
}

/// ARRIVED: a stop was reached.
public sealed record NavArrival(int Leg, NavStop Stop);

/// APPROACHING: the next thing ahead is a stop.
public sealed record NavApproach(int Leg, NavStop Stop, double DistanceM);

/// The route ended before the stop was reached.
public sealed record NavLeftUnfinished(NavStop Stop, double DistanceM);

/// A faster way than the route in hand appeared mid-trip.
public sealed record NavFasterRoute(double SavesS, bool Taken, double TimeS, double LengthM, JsonObject Traffic);

/// The phone's half of the `nav` channel: a route request together with
/// the bodies for each routing service.
public sealed record NeedRoute
{
    public ulong Id { get; init; }
    public string Purpose { get; init; } = "start";
    public string? Reason { get; init; }
    /// <summary>
    /// Route bodies default to empty objects, so a record built without them still serialises to {}
    /// rather than null.
    /// </summary>
    public JsonObject Request { get; init; } = new();
    public JsonObject DratarelBody { get; init; } = new();
    public JsonObject OpenBody { get; init; } = new();
    public JsonObject SpathBody { get; init; } = new();
}

/// One session report frame: the session's current picture.
/// [TimeMs] is the fix time the client sent.
public sealed record NavReport(JsonObject Body)
{
    /// <summary>
    /// Reads 0 when time_ms is missing or not a number.
    /// </summary>
    public long TimeMs => Json.L(Body["time_ms"]) ?? 0;

    /// <summary>Whether a stop was left unfinished this run.</summary>
    public bool Missed => Json.B(Body["missed"]);

    /// <summary>The report's body as it is sent.</summary>
    public JsonObject ToJson() => (JsonObject)Body.DeepClone();
}
