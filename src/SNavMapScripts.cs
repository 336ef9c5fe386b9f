using System.Text.Json.Nodes;

namespace Dratarel.SNav;

/// <summary>
/// JavaScript snippets that the host evaluates against the shared map view
/// (<c>window.smap.map</c>). Each returns <c>false</c> when the map or the needed function is missing.
/// </summary>
public static class SNavMapScripts
{
    /// <summary>
    /// body runs only once m and m[needs] exist. It must end with ';' because "return true;"
    /// follows it directly.
    /// </summary>
    private static string Wrap(string needs, string body) =>
        $"(function(m){{if(!m||typeof m.{needs}!=='function'){{return false;}}{body}return true;}})(window.smap&&window.smap.map)";

    /// <summary>
    /// Invariant "R" keeps '.' as the decimal point whatever the host culture, so 12.5 never
    /// becomes "12,5" and splits a JS argument. NaN and infinities are sent as null.
    /// </summary>
    private static string Num(double d) => double.IsFinite(d) ? d.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "null";

    /// <summary>
    /// A JSON string literal is also a valid JS string literal, so quotes or backslashes in a layer
    /// name can't end it early.
    /// </summary>
    private static string Str(string s) => JsonValue.Create(s)!.ToJsonString();

    /// <summary>Become the location source and start following (<c>'external'</c> source + <c>'followCourse'</c>).</summary>
    public static string Attach(double zoom, double pitch, double bottomInset) =>
        Wrap("setLocationSource", "m.setLocationSource('external');" +
            "m.setUserLocation({icon:'vehicle',accuracyCircle:false,heading:true});" +
            $"m.setTracking('followCourse',{new JsonObject { ["zoom"] = zoom, ["pitch"] = pitch, ["padding"] = new JsonObject { ["bottom"] = bottomInset } }.ToJsonString()});");

    /// <summary>Leave the location source (<c>'device'</c>) and stop drawing the indicator/camera.</summary>
    public static string Detach() =>
        Wrap("setLocationSource", "m.setTracking('none');m.setUserLocation(null);m.setLocationSource('device');");

    /// <summary>
    /// One guidance tick: pushes the location, attaching first (via <paramref name="attachScript"/>)
    /// when the map is not on the external source, and drives the progress of
    /// <paramref name="progressLayer"/> from the location when it is not already.
    /// The script yields <c>false</c> when the map isn't there, <c>2</c> when this tick attached,
    /// and <c>true</c> otherwise.
    /// </summary>
    public static string Push(LngLat at, double course, long timeMs, string attachScript, string? progressLayer)
    {
        var push = $"{{lat:{Num(at.Lat)},lng:{Num(at.Lng)},course:{Num(course)},time:{timeMs.ToString(System.Globalization.CultureInfo.InvariantCulture)}}}";
        // The 'location' driver is set only when lineProgress reports none, so repeated ticks
        // don't reset it. The whole step is skipped when lineProgress is missing.
        var progress = progressLayer is null ? "" :
            $"if(typeof m.lineProgress==='function'&&!m.lineProgress({Str(progressLayer)})){{m.setLineProgress({Str(progressLayer)},'location');}}";
        // Wrap can't be used here because it always yields true, and this tick must yield 2 after
        // attaching. Attaching runs before pushLocation so this tick's position reaches the
        // external source. attachScript is an expression, and its own false result is ignored.
        return "(function(m){if(!m||typeof m.pushLocation!=='function'){return false;}" +
            $"var again=false;if(m.locationSource()!=='external'){{{attachScript};again=true;}}m.pushLocation({push});{progress}" +
            "return again?2:true;})(window.smap&&window.smap.map)";
    }

    /// <summary>
    /// Render the stop pins: update-in-place when <paramref name="layer"/> exists, create it
    /// otherwise.
    /// </summary>
    public static string StopPins(string layer, JsonObject featureCollection)
    {
        var lit = Str(layer);
        // An existing layer gets only new data, and keeps the render and zIndex options from
        // creation. Each feature needs html, id and sort properties.
        return Wrap("addCustomMarkers", "var d=" + featureCollection.ToJsonString() +
            $";if(m.layers().indexOf({lit})>=0){{m.setData({lit},d);}}else{{m.addCustomMarkers({lit},d,{{render:function(p){{return p.html;}},anchor:'bottom',idProperty:'id',zIndex:{{property:'sort'}}}});}}");
    }

    /// <summary>Remove a map layer if present (tolerates it already being gone).</summary>
    public static string RemoveLayer(string layer) =>
        Wrap("removeLayer", $"if(m.layers().indexOf({Str(layer)})>=0){{m.removeLayer({Str(layer)});}}");

    /// <summary>
    /// Set a line layer's progress driver: <paramref name="follow"/> drives it from the location,
    /// off drops that driver.
    /// </summary>
    public static string LineProgress(string layer, bool follow) =>
        Wrap("setLineProgress", $"m.setLineProgress({Str(layer)},{(follow ? "'location'" : "null")});");

    /// <summary>
    /// Set a line layer's direction arrows over the <paramref name="from"/>..<paramref name="to"/>
    /// range; a missing bound is passed as <c>null</c>.
    /// </summary>
    public static string LineArrow(string layer, double? from = null, double? to = null) =>
        Wrap("setLineArrow", $"m.setLineArrow({Str(layer)},{(from is double f ? Num(f) : "null")},{(to is double t ? Num(t) : "null")});");

    /// <summary>Set the follow-course tracking with new camera options.</summary>
    public static string Tracking(double zoom, double pitch, double bottomInset) =>
        Wrap("setTracking", $"m.setTracking('followCourse',{new JsonObject { ["zoom"] = zoom, ["pitch"] = pitch, ["padding"] = new JsonObject { ["bottom"] = bottomInset } }.ToJsonString()});");

    /// <summary>Animate the tracked camera to a new zoom over <paramref name="durationMs"/>.</summary>
    public static string TrackingZoom(double zoom, int durationMs) =>
        Wrap("setTrackingCamera", $"m.setTrackingCamera({{zoom:{Num(zoom)}}},{{duration:{durationMs.ToString(System.Globalization.CultureInfo.InvariantCulture)}}});");
}
