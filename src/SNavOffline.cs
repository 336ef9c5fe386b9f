/*
 * Keeps offline map regions downloaded along the active route so navigation can carry on without a
 * connection. Route and progress events feed Plan, which cuts the route shape into buffered boxes,
 * skips work the current boxes already cover, and starts BuildAsync. BuildAsync estimates,
 * downloads and swaps in a new region, and drops older ones. Connection events switch between that
 * region and online data. Every background task is chained into Pending, and State changes are
 * raised through Changed.
 */
namespace Dratarel.SNav;

/// <summary>
/// Edges are in degrees and inclusive, and there is no wrap at the antimeridian, so a box whose
/// West exceeds East contains no point.
/// </summary>
public readonly record struct SNavBox(double West, double South, double East, double North)
{
    public bool Contains(LngLat p) => p.Lng >= West && p.Lng <= East && p.Lat >= South && p.Lat <= North;
}

public sealed record SNavCorridorEstimate(long Bytes, bool Fits, bool Allowed);
public sealed record SNavCorridorState(SNavCorridorStatus Status, string? RegionId = null, int Boxes = 0, int MaxZoom = 0, double Fraction = 0, string? Reason = null);

public sealed class SNavOfflineCorridor : IDisposable {
    /// <summary>
    /// Cleanup removes only region names that start with Prefix. MaxBoxes caps how many boxes one
    /// build requests.
    /// </summary>
    public const string Prefix = "snav-corridor-"; public const int MaxBoxes = 32;
    private readonly NavController nav; private readonly ISNavOfflineRegions regions; private CancellationTokenSource? cancel;
    /// <summary>
    /// truncated records that the last plan dropped boxes past MaxBoxes. switched records that this
    /// class, not the user, put a corridor region in use.
    /// </summary>
    private bool truncated; private bool cleaned; private bool switched; private bool attached; private int seq;
    /// <summary>
    /// This millisecond stamp goes into every region id this instance creates, and seq makes ids
    /// unique within it.
    /// </summary>
    private readonly string run = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
    private IReadOnlyList<SNavBox> asked = Array.Empty<SNavBox>();
    public double PieceM { get; init; } = 15000; public double BufferM { get; init; } = 1000; public int MaxZoom { get; init; } = 15;
    public SNavCorridorState State { get; private set; } = new(SNavCorridorStatus.Idle);
    public event EventHandler<SNavCorridorState>? Changed; public Task Pending { get; private set; } = Task.CompletedTask;
    public SNavOfflineCorridor(NavController nav, ISNavOfflineRegions regions) { this.nav = nav ?? throw new ArgumentNullException(nameof(nav)); this.regions = regions ?? throw new ArgumentNullException(nameof(regions)); }
    public IReadOnlyList<SNavBox> Boxes => asked; public string? RegionId { get; private set; }
    /// <summary>
    /// Calling it again does nothing. A route that already exists is planned at once instead of
    /// waiting for the next RouteChanged.
    /// </summary>
    public SNavOfflineCorridor Attach() { if (attached) return this; attached = true; nav.RouteChanged += OnRoute; nav.ProgressChanged += OnProgress; nav.ConnectionChanged += OnConnection; nav.StateChanged += OnState; if (nav.Route is not null) OnRoute(this, nav.Route); return this; }
    public void Dispose() {
        if (!attached) return; attached = false;
        nav.RouteChanged -= OnRoute; nav.ProgressChanged -= OnProgress; nav.ConnectionChanged -= OnConnection; nav.StateChanged -= OnState; cancel?.Cancel(); cancel = null;
    }
    /// <summary>
    /// Boxes are cut by walked distance. With pieceM 15000 and three 10 km segments, the first two
    /// segments total 20 km and close box one, the next run starts at the shared point, and the
    /// last segment becomes box two.
    /// </summary>
    public static IReadOnlyList<SNavBox> Pieces(IReadOnlyList<LngLat> shape, double bufferM = 1000, double pieceM = 15000) {
        ArgumentNullException.ThrowIfNull(shape); var boxes = new List<SNavBox>(); if (shape.Count == 0) return boxes;
        var run = new List<LngLat> { shape[0] }; double length = 0;
        for (int i = 1; i < shape.Count; i++) {
            length += Metres(shape[i - 1], shape[i]); run.Add(shape[i]);
            if (length >= pieceM) { boxes.Add(Box(run, bufferM)); run = new() { shape[i] }; length = 0; }
        }
        // The trailing run is boxed only if it holds a real segment, or if no box exists yet, so a
        // one-point shape still gets one buffered box.
        if (run.Count > 1 || boxes.Count == 0) boxes.Add(Box(run, bufferM));
        return boxes;
    }
    /// <summary>
    /// Out-of-range leg and segment indexes are clamped. The current leg starts at the snapped
    /// point and skips shape points up to the snapped segment, and later legs are added whole.
    /// </summary>
    public static IReadOnlyList<LngLat> Ahead(NavRoute route, NavProgress? progress) {
        ArgumentNullException.ThrowIfNull(route); int leg = progress is null ? 0 : Math.Clamp(progress.Leg, 0, Math.Max(0, route.Legs.Count - 1));
        var result = new List<LngLat>();
        for (int i = leg; i < route.Legs.Count; i++) {
            var shape = route.Legs[i].Shape; int start = i == leg && progress is not null ? Math.Clamp(progress.Snapped.Seg, 0, Math.Max(0, shape.Count - 1)) : 0;
            if (i == leg && progress is not null) result.Add(progress.Snapped.Point);
            for (int j = start + (i == leg && progress is not null ? 1 : 0); j < shape.Count; j++) result.Add(shape[j]);
        }
        return result;
    }

    /// <summary>
    /// An empty box list never covers anything, even an empty shape.
    /// </summary>
    public static bool Covers(IReadOnlyList<SNavBox> boxes, IEnumerable<LngLat> shape) { ArgumentNullException.ThrowIfNull(boxes); ArgumentNullException.ThrowIfNull(shape); return boxes.Count > 0 && shape.All(p => boxes.Any(b => b.Contains(p))); }
    private static SNavBox Box(List<LngLat> points, double bufferM) {
        double south = points.Min(p => p.Lat), north = points.Max(p => p.Lat);
        // The buffer is turned into degrees. For 1000 m, dLat is about 0.00905; at latitude 60 the
        // cosine is 0.5, so dLng is about 0.018. The cosine floor of 0.01 limits dLng near the
        // poles.
        double dLat = bufferM / 110540, dLng = bufferM / (111320 * Math.Max(Math.Cos((south + north) / 2 * Math.PI / 180), .01));
        return new(points.Min(p => p.Lng) - dLng, south - dLat, points.Max(p => p.Lng) + dLng, north + dLat);
    }
    private static double Metres(LngLat a, LngLat b) {
        // Flat-earth distance using the mean latitude, which is close enough for piece lengths of
        // a few kilometres.
        double dx = (b.Lng - a.Lng) * 111320 * Math.Cos((a.Lat + b.Lat) / 2 * Math.PI / 180), dy = (b.Lat - a.Lat) * 110540;
        return Math.Sqrt(dx * dx + dy * dy);
    }
    private void OnRoute(object? sender, NavRoute route) => Plan(route.Legs.SelectMany(l => l.Shape).ToList());
    private void OnProgress(object? sender, NavProgress p) { var route = nav.Route; if (route is not null) Moved(p.Snapped.Point, () => Ahead(route, p)); }
    internal void Moved(LngLat at, Func<IReadOnlyList<LngLat>> ahead) {
        // While a truncated corridor is still being built, movement does not restart it.
        if (truncated && State.Status is SNavCorridorStatus.Estimating or SNavCorridorStatus.Downloading) return;
        int half = asked.Count / 2;
        // A replan happens once the position is in the later half of the boxes and not in the
        // earlier half. With six boxes, that means inside box 3, 4 or 5 but none of 0 to 2.
        if (asked.Skip(half).Any(b => b.Contains(at)) && !asked.Take(half).Any(b => b.Contains(at))) Plan(ahead(), true);
    }
    private void OnConnection(object? sender, bool online) => Track(ConnectionAsync(online));
    internal Task Connection(bool online) { Track(ConnectionAsync(online)); return Pending; }
    private void OnState(object? sender, NavState s) { if (s == NavState.Idle) { cancel?.Cancel(); cancel = null; } }
    private async Task ConnectionAsync(bool online) { try { await SwitchAsync(online); } catch (Exception ex) when (ex is not OutOfMemoryException) { } }
    /// <summary>
    /// Going offline uses the corridor region only if no region is in use yet. Coming back online
    /// restores online data only if this class made that switch.
    /// </summary>
    private async Task SwitchAsync(bool online) {
        if (!online) {
            string? id = RegionId;
            if (id is not null && regions.InUse is null && await regions.UseAsync(id)) switched = true;
        } else if (switched) { switched = false; await regions.UseOnlineAsync(); }
    }
    internal void Plan(IReadOnlyList<LngLat> shape, bool force = false) {
        if (shape.Count == 0) return;
        var all = Pieces(shape, BufferM, PieceM); var used = all.Take(MaxBoxes).ToList();
        // NotAllowed persists, so once an estimate is refused no later route or move starts
        // another build.
        if (State.Status == SNavCorridorStatus.NotAllowed) return;
        // An unforced plan is dropped while a build is running or ready and the current boxes
        // cover the shape. When truncated, only the leading run of points inside the kept boxes
        // has to be covered.
        if (!force && State.Status is not SNavCorridorStatus.Idle and not SNavCorridorStatus.TooLarge and not SNavCorridorStatus.Failed && Covers(asked, all.Count <= MaxBoxes ? shape : Within(shape, used))) return;
        // Any earlier build is cancelled before the new one starts, so at most one build updates
        // State.
        truncated = all.Count > MaxBoxes; asked = used; cancel?.Cancel(); cancel = new(); Track(BuildAsync(used, cancel.Token));
    }
    /// <summary>
    /// Yields points only until the first one outside every box.
    /// </summary>
    private static IEnumerable<LngLat> Within(IReadOnlyList<LngLat> shape, IReadOnlyList<SNavBox> boxes) { foreach (var p in shape) { if (!boxes.Any(b => b.Contains(p))) yield break; yield return p; } }
    /// <summary>
    /// Pending grows to cover every tracked task, so awaiting it waits for all work started so far.
    /// </summary>
    private void Track(Task t) { Pending = Task.WhenAll(Pending, t); }
    private void Set(SNavCorridorState s) { State = s; Changed?.Invoke(this, s); }
    private async Task BuildAsync(IReadOnlyList<SNavBox> boxes, CancellationToken token) {
        string id = Prefix + run + "-" + (++seq).ToString(System.Globalization.CultureInfo.InvariantCulture);
        try {
            // On the first build only, leftover corridor regions from earlier runs are removed,
            // except the one in use and the current one.
            if (!cleaned) { cleaned = true; foreach (string stale in await regions.ListAsync()) if (stale.StartsWith(Prefix, StringComparison.Ordinal) && stale != regions.InUse && stale != RegionId) await regions.RemoveAsync(stale); }
            token.ThrowIfCancellationRequested(); Set(new(SNavCorridorStatus.Estimating, id, boxes.Count));
            int? zoom = null; SNavCorridorEstimate estimate = new(0, false, false);
            // Zooms are tried from finest to coarser. With MaxZoom 13 the list is 13 then 12, and
            // the first that fits is used.
            foreach (int z in new[] { MaxZoom, 14, 12 }.Where(z => z <= MaxZoom).Distinct()) {
                estimate = await regions.EstimateAsync(id, boxes, z, token); if (!estimate.Allowed) { Set(new(SNavCorridorStatus.NotAllowed, id, boxes.Count, 0, 0, "not_allowed")); return; }
                if (estimate.Fits) { zoom = z; break; }
            }
            if (zoom is not int maxZoom) { Set(new(SNavCorridorStatus.TooLarge, id, boxes.Count, 0, 0, "too_large")); return; }
            Set(new(SNavCorridorStatus.Downloading, id, boxes.Count, maxZoom));
            // Progress reports arriving after cancellation, or meant for an older region id, are
            // ignored.
            var progress = new Progress<double>(f => { if (!token.IsCancellationRequested && State.Status == SNavCorridorStatus.Downloading && State.RegionId == id) Set(State with { Fraction = f }); });
            await regions.DownloadAsync(id, boxes, maxZoom, progress, token); token.ThrowIfCancellationRequested();
            string? old = RegionId; RegionId = id;
            // The new region replaces the old one if the old one was in use. If there is no
            // connection and nothing is in use, the new one is put in use directly.
            if (old is not null && regions.InUse == old && await regions.UseAsync(id)) switched = true;
            else if (!nav.Online && regions.InUse is null && await regions.UseAsync(id)) switched = true;
            // After the swap, every other corridor region is removed unless it is currently in
            // use.
            foreach (string stale in await regions.ListAsync()) if (stale.StartsWith(Prefix, StringComparison.Ordinal) && stale != id && stale != regions.InUse) await regions.RemoveAsync(stale);
            Set(new(SNavCorridorStatus.Ready, id, boxes.Count, maxZoom, 1));
        } catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) when (ex is not OutOfMemoryException) { if (!token.IsCancellationRequested) Set(new(SNavCorridorStatus.Failed, id, boxes.Count, 0, 0, ex.Message)); }
    }
}
