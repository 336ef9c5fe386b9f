using System.Text.Json.Nodes;

namespace Dratarel.SNav;

/// <summary>
/// A route request that still needs a match (<c>needmatch</c>): its id and its body.
/// </summary>
public sealed record NavNeedMatch(ulong Id, JsonObject Body);
