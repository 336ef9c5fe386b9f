using System.Text.Json.Nodes;

namespace Dratarel.SNav;

/// <summary>
/// One step of the replay: a position with optional speed and course.
/// </summary>
/// <param name="Time">
/// Epoch milliseconds.
/// </param>
/// <param name="Lat">Latitude, decimal degrees, +north.</param>
/// <param name="Lng">Longitude, decimal degrees, +east.</param>
/// <param name="Speed">
/// Metres per second. Optional.
/// </param>
/// <param name="Course">
/// Degrees from north, measured clockwise. Optional.
/// </param>
public sealed record NavProbeSample(long Time, double Lat, double Lng, double? Speed, double? Course);

/// <summary>
/// A recorded trace for the snap-to-route loop.
/// </summary>
/// <param name="Samples">The trace as <see cref="NavProbeSample" />s.</param>
/// <param name="SamplesJson">
/// The same samples as a wire array (<c>{ time, lat, lng, speed, course }</c>).
/// </param>
public sealed record NavProbe(IReadOnlyList<NavProbeSample> Samples, JsonArray SamplesJson)
{
    /// <summary>
    /// Reads a wire array of <c>{ time, lat, lng, speed, course }</c> samples.
    /// A non-array reads as empty.
    /// </summary>
    public static NavProbe FromJson(JsonNode? samples)
    {
        // A null, an object or any other non-array node becomes a fresh empty array, so both
        // results are empty.
        var array = samples as JsonArray ?? [];

        // Entries that are not objects are left out of Samples but stay in SamplesJson. The clone
        // has no parent, so it can go into another JSON body without throwing.
        return new NavProbe(
            array
                .OfType<JsonObject>()
                .Select(s => new NavProbeSample(Json.L(s["time"]) ?? 0, Json.D(s["lat"]), Json.D(s["lng"]), Json.N(s["speed"]), Json.N(s["course"])))
                .ToArray(),
            (JsonArray)array.DeepClone());
    }

    /// <summary>One probe as a JSON object, <c>{"samples":[…]}</c>.</summary>
    public string ToJsonItem() => new JsonObject { ["samples"] = SamplesJson.DeepClone() }.ToJsonString();
}
