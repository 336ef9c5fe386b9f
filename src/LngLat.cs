using System.Globalization;
using System.Text.Json.Nodes;

namespace Dratarel.SNav;

/// <summary>
/// A lng,lat pair in degrees, WGS-84, longitude first.
/// </summary>
public readonly record struct LngLat(double Lng, double Lat)
{
    /// <summary>
    /// This writes the object form. FromJson reads it back, and the "[lng, lat]" array form as
    /// well, so longitude stays first either way. The doubles are JSON numbers, not
    /// culture-formatted text.
    /// </summary>
    public JsonObject ToJson() => new() { ["lng"] = Lng, ["lat"] = Lat };

    /// <summary>
    /// Reads either a "[lng, lat]" array or an object with "lng" and "lat" members.
    /// </summary>
    public static LngLat FromJson(JsonNode? j) =>
        j is JsonArray a ? new LngLat(Json.D(a[0]), Json.D(a[1])) :
        new LngLat(Json.D(j?["lng"]), Json.D(j?["lat"]));

    /// <summary>Formatted with InvariantCulture, so the decimal point is always a point.</summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"LngLat({Lng}, {Lat})");
}

/// <summary>
/// One position out of a location service, at one time, with whatever motion it reported alongside.
/// </summary>
/// <param name="At">WGS-84.</param>
/// <param name="Time">Milliseconds since the Unix epoch.</param>
/// <param name="Speed">m/s; null where the reporter doesn't know.</param>
/// <param name="Course">Compass degrees, clockwise from north; null where unknown.</param>
/// <param name="Accuracy">Horizontal error radius, metres.</param>
public sealed record NavFix(
    LngLat At,
    long Time,
    double? Speed = null,
    double? Course = null,
    double? Accuracy = null);
