/*
 * Reads typed values out of System.Text.Json nodes and builds objects and values for outgoing
 * bodies. The readers return null when a node is absent or of another kind, instead of throwing.
 * NavException carries an HTTP status and a response body, and its default message includes an
 * excerpt of that body.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SNav;

/// Small helpers over System.Text.Json's mutable DOM.
internal static partial class Json
{
    /// <summary>
    /// Tries an element-backed value first, which is how parsed text is stored, and then a value
    /// created directly from a string; a number node gives null.
    /// </summary>
    public static string? S(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<JsonElement>(out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString()
            : (n as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;

    public static long? L(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<long>(out var l)) return l;
        // A double is truncated toward zero, so 3.9 becomes 3.
        if (v.TryGetValue<double>(out var d)) return (long)d;
        if (v.TryGetValue<JsonElement>(out var e) && e.ValueKind == JsonValueKind.Number)
            return e.GetInt64();
        return null;
    }

    public static ulong? U(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<ulong>(out var u)) return u;
        if (v.TryGetValue<long>(out var l)) return (ulong)l;
        if (v.TryGetValue<double>(out var d)) return (ulong)d;
        return null;
    }

    public static JsonObject? Obj(JsonNode? n) => n as JsonObject;

    /// <summary>The member when it is an object, an empty object otherwise.</summary>
    public static JsonObject ObjectAt(JsonObject o, string key) => o[key] as JsonObject ?? new JsonObject();

    public static JsonNode Parse(string text) => JsonNode.Parse(text)!;
    public static JsonArray? Arr(JsonNode? n) => n as JsonArray;

    /// <summary>
    /// Pairs are assigned in order through the indexer, so a repeated key keeps the last value.
    /// </summary>
    public static JsonObject Of(params KeyValuePair<string, JsonNode?>[] pairs)
    {
        var o = new JsonObject();
        foreach (var (k, val) in pairs) o[k] = val;
        return o;
    }

    public static JsonValue V(object? v) => JsonValue.Create(v)!;
}

/// The one error every SNav operation reports a bad outcome through.
public class NavException : Exception
{
    public int Httpstatus { get; }
    public string BodyText { get; }

    /// <summary>
    /// A message-only error has status 0 and an empty body.
    /// </summary>
    public NavException(string message) : this(0, "", message) { }
    public NavException(int httpstatus, string bodyText, string? message = null)
        : base(message ?? $"nav request failed: {httpstatus} {Snippet(bodyText)}")
    {
        Httpstatus = httpstatus;
        BodyText = bodyText;
    }

    /// <summary>
    /// Keeps the first 200 characters, so a 500-character body contributes only 200.
    /// </summary>
    private static string Snippet(string s) => s.Length > 200 ? s[..200] : s;
}
