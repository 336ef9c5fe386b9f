using System.Text.Json.Nodes;

namespace Dratarel.SNav;

/// <summary>
/// Names and wire shapes of <see cref="NavAvoid" />.
/// </summary>
public static class NavAvoids
{
    /// <summary>
    /// The avoidance's name on the wire (<c>tolls</c>, <c>highways</c>, <c>ferries</c>, <c>unpaved</c>).
    /// </summary>
    public static string Name(NavAvoid a) => a switch
    {
        NavAvoid.Tolls => "tolls",
        NavAvoid.Highways => "highways",
        NavAvoid.Ferries => "ferries",
        _ => "unpaved",
    };

    /// <summary>
    /// The avoidance named <paramref name="s" />, <see langword="null" /> when <paramref name="s" /> is
    /// not one.
    /// </summary>
    public static NavAvoid? Of(string? s) => s switch
    {
        "tolls" => NavAvoid.Tolls,
        "highways" => NavAvoid.Highways,
        "ferries" => NavAvoid.Ferries,
        "unpaved" => NavAvoid.Unpaved,
        _ => null,
    };

    /// <summary>
    /// The avoidances as a wire array of their <see cref="Name" />s, each once, sorted,
    /// so that two lists naming the same avoidances give the same answer whichever order
    /// they were written in.
    /// </summary>
    public static JsonArray ToJson(IEnumerable<NavAvoid>? avoid) => new(
        (avoid ?? []).Distinct()
            .OrderBy(a => (int)a)
            .Select(a => (JsonNode?)JsonValue.Create(Name(a)))
            .ToArray());
}
