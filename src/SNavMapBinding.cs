/*
 * Keeps an ISNavMap in step with a NavController: the current leg, later legs and stops become
 * line and point layers, numbered stops become HTML pins sent as location scripts, alternative
 * routes become grey lines with tappable chips, and the camera tracks the snapped position.
 * AttachAsync runs the attach script, subscribes to the controller's events, and draws any route
 * and alternatives that already exist. Each event handler runs its work through Guard, so a failed
 * draw is dropped and the next event draws again. The fields drawnRoute, drawnLeg, pinsScript,
 * arrowFor, close and chips record what is already on the map, so unchanged work is skipped and
 * existing layers are updated with SetData instead of being added again. DetachAsync unsubscribes,
 * restores the frame rate, removes everything it drew and runs the detach script; Dispose only
 * unsubscribes.
 */
using System.Globalization;
namespace Dratarel.SNav;

using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>Draws a <see cref="NavController"/>'s route progress on a map that implements <see cref="ISNavMap"/> and follows it with the map.
///
/// <para>Create, then <see cref="AttachAsync"/>; <see cref="DetachAsync"/> or dispose when done.</para></summary>
public sealed class SNavMapBinding : IDisposable
{
    // ---- style ----
    /// <summary>The ahead-of-now leg's fill line layer.</summary>
    public const string LegLayer = "snav-leg";
    /// <summary>Casing under the ahead-of-now leg.</summary>
    public const string LegCasing = "snav-leg-casing";
    /// <summary>Later-leg lines under everything.</summary>
    public const string LaterLayer = "snav-later";
    /// <summary>Stop points — leg colours when unnumbered, per-stop pins when numbered.</summary>
    public const string StopsLayer = "snav-stops";
    /// <summary>The alternative-routes layer.</summary>
    public const string AlternativesLayer = "snav-alternatives";
    /// <summary>An alternative's chip id prefix — the full id is this plus the route index.</summary>
    public const string AlternativeMarkerPrefix = "snav-alternative-";
    /// <summary>The alternative routes' neutral grey.</summary>
    public const string AlternativeColor = "#9aa0a6";
    /// <summary>
    /// Whether AlternativesLayer exists on the map: later updates then use SetData instead of
    /// AddLines, and clearing removes the layer only when it was added.
    /// </summary>
    bool alternativesDrawn;

    readonly ISNavMap map;
    readonly NavController nav;

    /// <summary>
    /// The last stop-pin script sent. PinsAsync compares against it to skip identical work, and
    /// ProgressAsync replays it after a push has re-attached the location layer.
    /// </summary>
    string? pinsScript;
    /// <summary>
    /// The result of the last pin script run; a false result makes PinsAsync send the same script
    /// again.
    /// </summary>
    bool pinsDrawn;
    /// <summary>
    /// The route instance whose legs are drawn, compared by reference. Null means nothing is drawn,
    /// so the next RedrawAsync adds fresh layers.
    /// </summary>
    NavRoute? drawnRoute;
    /// <summary>
    /// Null until the first progress, so that progress always sends a zoom; after that a zoom is
    /// sent only when the value flips.
    /// </summary>
    bool? close;
    /// <summary>
    /// The index of the manoeuvre the turn arrow is drawn for; null means the arrow is cleared.
    /// Redraws reset it so the arrow is sent again.
    /// </summary>
    int? arrowFor;
    bool attached;
    /// <summary>
    /// Consecutive calm progress events, fed to PushesPlace. It goes back to 0 on any non-calm
    /// progress and on detach.
    /// </summary>
    int calmSeen;
    double bottomInset;

    // ---- stop pin colours ----
    public const string PinAhead = "#1a73e8";
    public const string PinCurrent = "#f16c24";
    public const string PinFinished = "#9aa0a6";
    public const string PinEnd = "#212529";
    public const string PinOrdersBadge = "#e74c3c";
    public const string PinCrossBadge = "#de0a1b";

    // ---- calm ----
    /// <summary>The map's display cap while calm; the platform default is restored after.</summary>
    public const int CalmFps = 10;

    /// <summary>Whether a position push reaches the map: always outside calm, every other push while calm.</summary>
    public static bool PushesPlace(bool calm, int calmBefore) => !calm || calmBefore % 2 == 0;

    /// <summary>
    /// A null fps hands the map back its platform default frame rate.
    /// </summary>
    Task CapMapFrameRateAsync(int? fps) => map.SetMaxFpsAsync(fps);
    /// <summary>
    /// An async void event handler: Guard stops exceptions from reaching the controller's event.
    /// </summary>
    async void OnCalm(object? sender, bool calm) => await Guard(() => CapMapFrameRateAsync(calm ? CalmFps : null));

    /// <summary>
    /// Ids of the chip markers that SetMarker accepted. Ordinal comparison matches ids built from
    /// the prefix plus the invariant-culture index.
    /// </summary>
    readonly HashSet<string> chips = new(StringComparer.Ordinal);
    /// <summary>
    /// -1 means no leg is drawn, which makes RedrawAsync treat its next draw as fresh.
    /// </summary>
    int drawnLeg = -1; // the ahead-of-now leg's index in the route

    // ---- camera framing ----
    public double CruiseZoom { get; init; } = 16.5;
    public double TurnZoom { get; init; } = 18.0;
    public double TurnZoomWithinM { get; init; } = 200.0;
    public double Pitch { get; init; } = 45.0;

    /// <summary>False when the map's location script could not be attached — the camera and line scripts are then skipped.</summary>
    public bool LocationAvailable { get; private set; } = true;
    /// <summary>
    /// Null arguments throw at once; the map is not touched until AttachAsync.
    /// </summary>
    public SNavMapBinding(ISNavMap map, NavController nav) =>
        (this.map, this.nav) = (map ?? throw new ArgumentNullException(nameof(map)),
                                nav ?? throw new ArgumentNullException(nameof(nav)));

    /// <summary>The bottom inset the tracking camera keeps clear.</summary>
    public double BottomInset
    {
        get => bottomInset;
        init => bottomInset = value;
    }

    /// <summary>
    /// Non-finite or non-positive insets become 0, and changes under 1 px are ignored (0 to 0.6 is
    /// dropped, 0 to 24 is kept). Before attach the value is only stored, and AttachScript picks it
    /// up later.
    /// </summary>
    public async Task SetBottomInsetAsync(double inset)
    {
        double v = double.IsFinite(inset) && inset > 0 ? inset : 0;
        if (Math.Abs(v - bottomInset) < 1)
            return;
        bottomInset = v;
        if (attached && LocationAvailable)
            await map.RunLocationAsync(SNavMapScripts.Tracking(close == true ? TurnZoom : CruiseZoom, Pitch, v));
    }

    // ---- numbered stops ----
    public bool? NumberedStops { get; init; }
    /// <summary>
    /// NumberedStops overrides when set; otherwise the controller's Continuous option decides. Pins
    /// also need the location script, because they are drawn through it.
    /// </summary>
    bool Pins => (NumberedStops ?? nav.Options.Continuous) && LocationAvailable;

    /// <summary>
    /// Rebuilt on each read with the current inset. Push also carries it, so the map can re-attach
    /// itself.
    /// </summary>
    string AttachScript => SNavMapScripts.Attach(CruiseZoom, Pitch, BottomInset);

    public async Task AttachAsync()
    {
        // attached is set before the first await, so a second call made while the first is still
        // running returns here.
        if (attached)
            return;
        attached = true;
        // LocationAvailable must be known before Pins is read below.
        LocationAvailable = await map.RunLocationAsync(AttachScript);
        nav.RouteChanged += OnRoute;
        nav.ProgressChanged += OnProgress;
        nav.Arrived += OnArrived;
        nav.AlternativesChanged += OnAlternatives;
        nav.StateChanged += OnState;
        nav.CalmChanged += OnCalm;
        // Applies the calm cap for a calm state already in effect when the binding attaches.
        if (nav.Calm)
            await CapMapFrameRateAsync(CalmFps);
        // StopStatesChanged is subscribed only when pins are active at this moment.
        if (Pins)
            nav.StopStatesChanged += OnStates;
        // Taps on alternative lines and on their chips both end in ChooseAlternative.
        map.OnTap(AlternativesLayer, OnAlternativeTapped);
        if (nav.Route != null)
            await RedrawAsync();
        if (nav.Alternatives.Count > 0)
            await AlternativesAsync(nav.Alternatives);
    }

    /// <summary>The chip text of an alternative route; null uses the localised time difference.</summary>
    public Func<NavAlternative, string>? AlternativeLabel { get; init; }

    void OnAlternativeTapped(JsonObject properties)
    {
        // The index comes from the feature properties written by AlternativeLines. A tap on an
        // alternative that is no longer offered is ignored.
        if (Json.L(properties["index"]) is long i && nav.Alternatives.Any(a => a.Index == i))
            nav.ChooseAlternative((int)i);
    }

    async void OnAlternatives(object? sender, IReadOnlyList<NavAlternative> routes) =>
        await Guard(() => AlternativesAsync(routes));

    async void OnState(object? sender, NavState s)
    {
        // Free driving has no route, so the route layers, pins and alternatives are all cleared.
        if (s == NavState.FreeDrive)
            await Guard(ClearRouteAsync);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. An empty list removes the layer and every
    /// chip; otherwise the lines are added once and then replaced in place, and the chips are
    /// reconciled by id.
    /// </summary>
    internal Task AlternativesAsync(IReadOnlyList<NavAlternative> routes)
    {
        if (routes.Count == 0)
        {
            if (alternativesDrawn)
                map.RemoveLayer(AlternativesLayer);
            alternativesDrawn = false;
            foreach (string id in chips)
                map.RemoveMarker(id);
            chips.Clear();
            return Task.CompletedTask;
        }
        JsonObject lines = AlternativeLines(routes);
        if (alternativesDrawn)
            map.SetData(AlternativesLayer, lines);
        else
            map.AddLines(AlternativesLayer, lines, new SNavLineStyle(AlternativeColor, 6, 0.9, 0));
        alternativesDrawn = true;

        IReadOnlyList<SNavMarker> markers = AlternativeMarkers(routes,
            AlternativeLabel ?? (a => SNavTexts.For(nav.Language).AlternativeDelta(a.DeltaMinutes)));
        // ToList takes a snapshot first, because chips is changed inside the loop.
        foreach (string id in chips.Where(id => markers.All(m => m.Id != id)).ToList())
        {
            map.RemoveMarker(id);
            chips.Remove(id);
        }
        foreach (SNavMarker m in markers)
        {
            // Every current marker is set again so its position and label update. Only markers the
            // map accepted are recorded for later removal.
            if (map.SetMarker(m, OnChipTapped))
                chips.Add(m.Id);
        }
        return Task.CompletedTask;
    }

    void OnChipTapped(string id)
    {
        // Parses the index after the prefix: "snav-alternative-2" gives 2, which is chosen only if
        // alternative 2 is still offered.
        if (!id.StartsWith(AlternativeMarkerPrefix, StringComparison.Ordinal))
            return;
        if (int.TryParse(id.AsSpan(AlternativeMarkerPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)
            && nav.Alternatives.Any(a => a.Index == i))
            nav.ChooseAlternative(i);
    }

    /// <summary>The alternative routes' lines, each tagged with its index and time difference.</summary>
    public static JsonObject AlternativeLines(IEnumerable<NavAlternative> routes)
    {
        ArgumentNullException.ThrowIfNull(routes);
        return Collection(routes.Select(a =>
        {
            // Replaces the line's empty properties with the index and time difference that
            // OnAlternativeTapped reads back.
            JsonObject line = Line(a.Shape);
            line["properties"] = new JsonObject { ["index"] = a.Index, ["delta_time_s"] = a.DeltaTimeS };
            return line;
        }));
    }

    /// <summary>One chip per alternative with a shape, placed halfway along its line.</summary>
    public static IReadOnlyList<SNavMarker> AlternativeMarkers(IEnumerable<NavAlternative> routes, Func<NavAlternative, string> label)
    {
        ArgumentNullException.ThrowIfNull(routes);
        ArgumentNullException.ThrowIfNull(label);
        // Alternatives with an empty shape are skipped, because Middle needs at least one point.
        return routes
            .Where(a => a.Shape.Count > 0)
            .Select(a => new SNavMarker(AlternativeMarkerPrefix + a.Index.ToString(CultureInfo.InvariantCulture), Middle(a.Shape), label(a)) { ZIndex = 1 })
            .ToList();
    }

    /// <summary>The point halfway along a line, measured on a locally flattened plane.</summary>
    internal static LngLat Middle(IReadOnlyList<LngLat> shape)
    {
        // A single-point line has no segments, so that point is its middle.
        if (shape.Count == 1)
            return shape[0];
        double[] lengths = new double[shape.Count - 1];
        double total = 0;
        for (int i = 0; i < lengths.Length; i++)
        {
            // Longitude differences are scaled by the cosine of the segment start's latitude. At
            // 60° latitude, 1° of longitude counts as 0.5.
            double scale = Math.Cos(shape[i].Lat * Math.PI / 180);
            double dx = (shape[i + 1].Lng - shape[i].Lng) * scale;
            double dy = shape[i + 1].Lat - shape[i].Lat;
            lengths[i] = Math.Sqrt(dx * dx + dy * dy);
            total += lengths[i];
        }
        double half = total / 2;
        // Subtracts whole segments until half the total falls inside one. For lengths 1 and 3, the
        // total is 4 and half is 2; after the first segment 1 remains, so the point lies one third
        // along the second segment. Zero-length segments are passed over.
        for (int i = 0; i < lengths.Length; i++)
        {
            if (half <= lengths[i] && lengths[i] > 0)
            {
                double t = half / lengths[i];
                return new LngLat(shape[i].Lng + (shape[i + 1].Lng - shape[i].Lng) * t,
                                  shape[i].Lat + (shape[i + 1].Lat - shape[i].Lat) * t);
            }
            half -= lengths[i];
        }
        // Reached when rounding leaves a small remainder past the last segment, or when every
        // segment has zero length.
        return shape[shape.Count - 1];
    }

    /// <summary>
    /// Leaves the binding attached and subscribed; only the drawn content and its tracking state
    /// are reset.
    /// </summary>
    internal async Task ClearRouteAsync()
    {
        foreach (string id in Layers)
            map.RemoveLayer(id);
        // Pins live in the location script, so they are removed by script, and only if they were
        // drawn.
        if (pinsDrawn)
            await map.RunLocationAsync(SNavMapScripts.RemoveLayer(StopsLayer));
        pinsDrawn = false;
        pinsScript = null;
        drawnRoute = null;
        drawnLeg = -1;
        arrowFor = null;
        await AlternativesAsync(Array.Empty<NavAlternative>());
        if (LocationAvailable)
            await map.RunLocationAsync(SNavMapScripts.LineArrow(LegLayer));
    }

    public async Task DetachAsync()
    {
        if (!attached)
            return;
        attached = false;
        // Unsubscribing first keeps event handlers from drawing while the map is torn down.
        Unsubscribe();
        // Resets so the first position push after a re-attach reaches the map.
        calmSeen = 0;
        await CapMapFrameRateAsync(null);
        await AlternativesAsync(Array.Empty<NavAlternative>());
        foreach (string id in Layers)
            map.RemoveLayer(id);
        if (pinsDrawn)
            await map.RunLocationAsync(SNavMapScripts.RemoveLayer(StopsLayer));
        pinsDrawn = false;
        pinsScript = null;
        drawnRoute = null;
        drawnLeg = -1;
        // Reset so the first progress after a re-attach sets the zoom again.
        close = null;
        if (LocationAvailable)
            await map.RunLocationAsync(SNavMapScripts.Detach());
    }

    /// <summary>
    /// Unlike DetachAsync, this awaits nothing and leaves the map's layers, scripts and frame cap
    /// in place.
    /// </summary>
    public void Dispose()
    {
        if (!attached)
            return;
        attached = false;
        Unsubscribe();
    }

    void Unsubscribe()
    {
        nav.RouteChanged -= OnRoute;
        nav.ProgressChanged -= OnProgress;
        nav.Arrived -= OnArrived;
        // Removed even when never added; removing a handler that is not subscribed does nothing
        // for C# events.
        nav.StopStatesChanged -= OnStates;
        nav.AlternativesChanged -= OnAlternatives;
        nav.StateChanged -= OnState;
        nav.CalmChanged -= OnCalm;
    }

    async void OnRoute(object? sender, NavRoute r) => await Guard(RedrawAsync);
    /// <summary>
    /// Arrival also goes through RedrawAsync, which does nothing when the route and leg are
    /// unchanged.
    /// </summary>
    async void OnArrived(object? sender, NavArrival a) => await Guard(RedrawAsync);
    async void OnProgress(object? sender, NavProgress p) => await Guard(() => ProgressAsync(p));
    async void OnStates(object? sender, IReadOnlyList<NavStopStatus> s) => await Guard(PinsAsync);

    /// <summary>The stop pins as point features: number text, state, fill, badges and the pin's HTML.</summary>
    public static JsonObject StopPins(IEnumerable<NavStop> stops, string? targetId, Func<NavStop, long?>? number = null)
    {
        ArgumentNullException.ThrowIfNull(stops);
        return Collection(stops.Select(s =>
        {
            // The stop's own number wins; the callback supplies one only when it is missing. End
            // stops never show text.
            long? n = s.StopNumber ?? number?.Invoke(s);
            string text = s.IsEnd ? "" : n?.ToString(CultureInfo.InvariantCulture) ?? "";
            NavStopState state = s.State.GetValueOrDefault();
            bool finished = NavStopStates.IsFinished(state);
            // Current means unfinished and either the controller's target or awaiting. Finished
            // stops are never current.
            bool current = !finished && (s.Id == targetId || state == NavStopState.Awaiting);
            // Fill precedence, highest first: current, finished, end, ahead.
            string fill = current ? PinCurrent : finished ? PinFinished : s.IsEnd ? PinEnd : PinAhead;
            double opacity = finished ? 0.72 : 1;
            // Sort key: the target is 3, another current stop 2, an unfinished stop 1, a finished
            // stop 0.
            int sort = current ? (s.Id == targetId ? 3 : 2) : !finished ? 1 : 0;
            bool cross = state == NavStopState.Skipped;
            return new JsonObject
            {
                ["type"] = "Feature",
                ["properties"] = new JsonObject
                {
                    ["id"] = s.Id,
                    ["state"] = NavStopStates.Name(state),
                    ["current"] = current,
                    ["text"] = text,
                    ["badge"] = s.OrderIds.Count,
                    ["fill"] = fill,
                    ["cross"] = cross,
                    ["opacity"] = opacity,
                    ["sort"] = sort,
                    ["html"] = StopPinHtml(text, s.IsEnd, fill, current, s.OrderIds.Count, cross, opacity),
                },
                ["geometry"] = new JsonObject
                {
                    ["type"] = "Point",
                    ["coordinates"] = new JsonArray(s.At.Lng, s.At.Lat),
                },
            };
        }));
    }

    /// <summary>A teardrop pin with its number (or a flag for the end), an order-count badge and a skipped cross.</summary>
    public static string StopPinHtml(string text, bool end, string fill, bool current, int orders, bool cross, double opacity)
    {
        // Formats to at most two decimals in the invariant culture, so CSS always gets a dot
        // separator.
        static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        static string Badge(double x, double y, string color, string content) =>
            "<div style=\"position:absolute;left:" + N(x) + "px;top:" + N(y) + "px;transform:translate(-50%,-50%);box-sizing:border-box;min-width:18px;height:18px;padding:0 3px;border-radius:9px;border:2px solid #fff;background:" + color + ";color:#fff;font:bold 10px sans-serif;line-height:14px;text-align:center\">" + content + "</div>";

        // A current pin is 40 px and other pins 32 px. Height is size × 1.207, so 32 gives 39 and
        // 40 gives 48. Badges sit offset = size × 0.354 from the centre, which is 11.33 px for 32.
        int size = current ? 40 : 32;
        int height = (int)Math.Round(size * 1.207);
        double offset = size * 0.354;
        StringBuilder sb = new();
        sb.Append("<div style=\"position:relative;width:").Append(size).Append("px;height:").Append(height).Append("px;opacity:").Append(N(opacity)).Append(";filter:drop-shadow(0 2px 2px rgba(0,0,0,.35))\">");
        // A square with one square corner, rotated -45°, whose corner becomes the teardrop's
        // point.
        sb.Append("<div style=\"position:absolute;left:0;top:0;width:").Append(size).Append("px;height:").Append(size).Append("px;box-sizing:border-box;border:3px solid #fff;border-radius:50% 50% 50% 0;transform:rotate(-45deg);background:").Append(fill).Append("\"></div>");
        // Number text is HTML-encoded; end stops show the flag entity instead.
        sb.Append("<div style=\"position:absolute;left:0;top:0;width:").Append(size).Append("px;height:").Append(size).Append("px;display:flex;align-items:center;justify-content:center;color:#fff;font:bold ").Append(current ? 16 : 14).Append("px sans-serif;text-shadow:0 1px 2px rgba(0,0,0,.5)\">").Append(end ? "&#9873;" : Html(text)).Append("</div>");
        // The order badge appears only for more than one order; the cross badge sits at the
        // mirrored left corner.
        if (orders > 1)
            sb.Append(Badge(size / 2.0 + offset, size / 2.0 - offset, PinOrdersBadge, orders.ToString(CultureInfo.InvariantCulture)));
        if (cross)
            sb.Append(Badge(size / 2.0 - offset, size / 2.0 - offset, PinCrossBadge, "&#10005;"));
        return sb.Append("</div>").ToString();
    }

    static string Html(string s) => WebUtility.HtmlEncode(s);

    internal async Task PinsAsync()
    {
        // Does nothing unless pins are active and a route has been drawn. Numbers missing on a
        // stop come from nav.SequenceOf.
        if (!Pins || drawnRoute == null)
        {
            return;
        }
        string script = SNavMapScripts.StopPins(
            StopsLayer,
            StopPins(nav.AllStops, nav.Target?.Id, s => nav.SequenceOf(s.Id)));
        if (script == pinsScript && pinsDrawn)
        {
            return; // no state changed, no evaluate
        }
        pinsScript = script;
        pinsDrawn = await map.RunLocationAsync(script);
    }

    static async Task Guard(Func<Task> f)
    {
        // Every exception except OutOfMemoryException is swallowed, so one failed draw does not
        // end the async void handler with an unhandled exception.
        try { await f(); }
        catch (Exception e) when (e is not OutOfMemoryException) { /* redrawn on the next event */ }
    }

    /// <summary>A line's Feature.</summary>
    internal static JsonObject Line(IReadOnlyList<LngLat> shape) => new()
    {
        ["type"] = "Feature",
        ["properties"] = new JsonObject(),
        ["geometry"] = new JsonObject
        {
            ["type"] = "LineString",
            ["coordinates"] = new JsonArray(shape.Select(p => (JsonNode)new JsonArray(p.Lng, p.Lat)).ToArray()),
        },
    };

    internal static JsonObject Collection(IEnumerable<JsonObject> features) => new()
    {
        ["type"] = "FeatureCollection",
        ["features"] = new JsonArray(features.Select(f => (JsonNode)f).ToArray()),
    };

    /// <summary>
    /// Leg 0 is assumed before any progress arrives.
    /// </summary>
    int CurrentLeg => nav.Progress?.Leg ?? 0;

    /// <summary>The three map-wide layers — ahead-of-now leg casing and fill, later legs, stop points — one feature collection each, updated in place on progress.</summary>
    internal async Task RedrawAsync()
    {
        NavRoute? route = nav.Route;
        if (route == null || route.Legs.Count == 0)
        {
            return;
        }
        // Clamps into the route's range: with 3 legs, a progress leg of 5 draws leg 2.
        int leg = Math.Clamp(CurrentLeg, 0, route.Legs.Count - 1);
        // The same route instance on the same leg needs no redraw.
        if (ReferenceEquals(route, drawnRoute) && leg == drawnLeg)
        {
            return;
        }
        // A new route, or nothing drawn yet, rebuilds the layers; otherwise the existing layers
        // only get new data.
        bool fresh = !ReferenceEquals(route, drawnRoute) || drawnLeg < 0;
        drawnRoute = route;
        drawnLeg = leg;
        // Clearing it makes the next progress send the turn arrow again for the new geometry.
        arrowFor = null;

        JsonObject legJson = Collection([Line(route.Legs[leg].Shape)]);
        // Covers the legs after the current one; on the last leg the count is 0 and the collection
        // is empty.
        JsonObject laterJson = Collection(
            Enumerable.Range(leg + 1, route.Legs.Count - leg - 1)
                .Select(l => Line(route.Legs[l].Shape)));
        // Pins on: the pin layer draws the stops; pins off: every unfinished stop, the next one highlighted.
        JsonObject stopsJson = Collection((Pins ? (IReadOnlyList<NavStop>)[] : nav.StopsLeft).Select(
            (s, i) => (JsonObject)new()
            {
                // The first stop left is highlighted, the end stop takes PinEnd, and the rest are
                // grey.
                ["type"] = "Feature",
                ["properties"] = new JsonObject { ["color"] = s.IsEnd ? PinEnd : i == 0 ? "#2563eb" : "#64748b" },
                ["geometry"] = new JsonObject
                {
                    ["type"] = "Point",
                    ["coordinates"] = new JsonArray(s.At.Lng, s.At.Lat),
                },
            }));

        if (fresh)
        {
            foreach (string id in Layers)
                map.RemoveLayer(id);
            // Emission order = stacking order, bottom first.
            map.AddLines(LaterLayer, laterJson, new SNavLineStyle("#93c5fd", 5, 0.9, 1));
            // The casing gets its own deep copy, so the casing and fill layers do not hold the
            // same JsonObject.
            map.AddLines(LegCasing, (JsonObject)legJson.DeepClone(), new SNavLineStyle("#1e3a8a", 11, 0.95, 2));
            map.AddLines(LegLayer, legJson, new SNavLineStyle("#2563eb", 7, 1.0, 3));
            if (!Pins)
            {
                // Without pins, the stops are a plain point layer coloured by each feature's color
                // property.
                map.AddPoints(StopsLayer, stopsJson, new SNavPointStyle("#2563eb", 8, 4, "color"));
            }
        }
        else
        {
            map.SetData(LaterLayer, laterJson);
            map.SetData(LegCasing, (JsonObject)legJson.DeepClone());
            map.SetData(LegLayer, legJson);
            if (!Pins)
            {
                map.SetData(StopsLayer, stopsJson);
            }
        }
        if (Pins)
        {
            await PinsAsync();
        }
        if (LocationAvailable)
        {
            // The arrow is cleared first, then the progress line is set up on the new leg.
            await map.RunLocationAsync(SNavMapScripts.LineArrow(LegLayer));
            await map.RunLocationAsync(SNavMapScripts.LineProgress(LegLayer, true));
        }
    }

    internal async Task ProgressAsync(NavProgress p)
    {
        // A leg change redraws first, so the arrow and zoom below work on the new leg's layer.
        if (p.Leg != drawnLeg && nav.Route != null)
        {
            await RedrawAsync();
        }
        if (!LocationAvailable)
        {
            return;
        }
        NavSnapped snapped = p.Snapped;
        // The decision uses the count from before this event. Calm events 1, 2, 3, 4 see counts 0,
        // 1, 2, 3, so the 1st and 3rd reach the map.
        bool push = PushesPlace(p.Calm, calmSeen);
        calmSeen = p.Calm ? calmSeen + 1 : 0;
        if (push && await map.EvaluateAsync(
            SNavMapScripts.Push(snapped.Point, snapped.Bearing, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), AttachScript, LegLayer))
            == "2" && Pins && pinsScript != null)
        {
            // The push re-attached the location layer: put the number pins back too.
            pinsDrawn = await map.RunLocationAsync(pinsScript);
        }

        NavRoute? route = nav.Route;
        // A leg index beyond the route gets no arrow or zoom update.
        if (route is null || p.Leg >= route.Legs.Count)
        {
            return;
        }
        NavLeg leg = route.Legs[p.Leg];
        // The manoeuvre after the current one, or null on the leg's last manoeuvre.
        NavManeuver? next = p.Maneuver + 1 < leg.Maneuvers.Count ? leg.Maneuvers[p.Maneuver + 1] : null;
        // Only ahead of a next manoeuvre that is not the destination.
        if (next is not null && !next.IsDestination && arrowFor != p.Maneuver + 1 && leg.Cum.Count > 0)
        {
            arrowFor = p.Maneuver + 1;
            // 60 m before the turn to 30 m after it, along the leg.
            double at = leg.Cum[Math.Clamp(next.BeginShapeIndex, 0, leg.Cum.Count - 1)];
            await map.RunLocationAsync(SNavMapScripts.LineArrow(LegLayer,
                Math.Clamp(at - 60, 0, leg.ShapeM), Math.Clamp(at + 30, 0, leg.ShapeM)));
        }
        else if ((next is null || next.IsDestination) && arrowFor is not null)
        {
            arrowFor = null;
            await map.RunLocationAsync(SNavMapScripts.LineArrow(LegLayer));
        }

        // Close only while a next manoeuvre exists within TurnZoomWithinM: 150 m with the default
        // 200 selects TurnZoom 18.
        bool close = next is not null && p.ToNextManeuverM <= TurnZoomWithinM;
        if (close != this.close)
        {
            this.close = close;
            await map.RunLocationAsync(SNavMapScripts.TrackingZoom(close ? TurnZoom : CruiseZoom, 800));
        }
    }

    /// <summary>
    /// The fixed layer ids removed together on clear, detach and fresh redraws. StopsLayer here
    /// covers the plain point layer; pins are removed separately by script.
    /// </summary>
    static readonly string[] Layers = [LegLayer, LegCasing, LaterLayer, StopsLayer];
}
