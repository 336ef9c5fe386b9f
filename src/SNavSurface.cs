using System.Text.Json.Nodes;

namespace Dratarel.SNav;

/// <summary>The style of a route line drawn on a map.</summary>
public sealed record SNavLineStyle(string Color, double Width, double Opacity, int ZIndex);

/// <summary>The style of vertices and markers drawn on a map; <paramref name="ColorProperty"/>
/// names a feature property to take the colour from.</summary>
public sealed record SNavPointStyle(string Color, double Radius, int ZIndex, string? ColorProperty = null);

/// <summary>A map surface the navigation draws route lines, points and markers on.</summary>
public interface ISNavMap
{
    /// <summary>Creates or replaces a native-backed line feature collection.</summary>
    void AddLines(string id, JsonObject featureCollection, SNavLineStyle style);

    /// <summary>Creates or replaces a native-backed marker/vertex feature collection.</summary>
    void AddPoints(string id, JsonObject featureCollection, SNavPointStyle style);

    /// <summary>Replaces existing native feature data.</summary>
    void SetData(string id, JsonObject featureCollection);

    /// <summary>Removes a native line/point layer and its orchestration state.</summary>
    void RemoveLayer(string id);

    /// <summary>Evaluates an expression; by default runs it as a script and returns
    /// "true" or "false".</summary>
    async Task<string?> EvaluateAsync(string script) =>
        await RunLocationAsync(script) ? "true" : "false";

    /// <summary>Runs a script completed synchronously before return or through a promise;
    /// false when the active map returned or rejected neither.</summary>
    Task<bool> RunLocationAsync(string script);

    /// <summary>Registers a single tap observer for one layer, invoked with the feature's properties.</summary>
    void OnTap(string id, Action<JsonObject> tapped) { }

    /// <summary>Creates or updates the one native point marker (role-keyed Marker); false
    /// when this driver cannot.</summary>
    bool SetMarker(SNavMarker marker, Action<string>? tapped) => false;

    /// <summary>Removes a marker by role; false when none.</summary>
    bool RemoveMarker(string id) => false;

    /// <summary>Caps the map's frame rate (null lifts the cap); false when this driver cannot.</summary>
    Task<bool> SetMaxFpsAsync(int? fps) => Task.FromResult(false);
}
