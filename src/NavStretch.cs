namespace Dratarel.SNav;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>
/// An along-the-leg stretch [Begin, End) carrying one optional number, such as a speed
/// limit (km/h).
/// </summary>
public sealed record NavStretch(int Begin, int End, double? Value)
{
    /// <summary>
    /// Entries that are not arrays or hold fewer than two items are dropped; [12, 40] gives Begin
    /// 12, End 40, Value null.
    /// </summary>
    internal static IReadOnlyList<NavStretch> List(JsonNode? n) =>
        n is JsonArray a
            ? a.OfType<JsonArray>().Where(x => x.Count >= 2).Select(x => new NavStretch(
                    (int)Json.D(x![0]), (int)Json.D(x[1]), x.Count > 2 ? Json.N(x[2]) : null))
                .ToArray()
            : [];
}
