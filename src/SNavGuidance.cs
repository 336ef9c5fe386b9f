namespace Dratarel.SNav;

/// <summary>The few texts <see cref="SNavGuidance"/> builds in the <see cref="SNavTexts"/> language.</summary>
public sealed partial class SNavGuidance : IDisposable
{
    private readonly NavController nav;
    private readonly SNavTexts fixedTexts;
    private (int Leg, int Maneuver)? alertFor; // (leg, maneuver+1) the alert announcement was last given for

    /// <summary>Start watching a controller. Texts follow its language unless fixed.</summary>
    public SNavGuidance(NavController nav, SNavTexts? texts = null)
    {
        // Checked before any subscription, so a null controller leaves no handler attached.
        this.nav = nav ?? throw new ArgumentNullException(nameof(nav));
        fixedTexts = texts;
        // Every handler added here is removed in Dispose. The controller's events keep this
        // instance alive until then, so a new subscription needs its matching removal there too.
        nav.StateChanged += OnChange;
        nav.ProgressChanged += OnChange;
        nav.RouteChanged += OnChange;
        nav.FasterRouteFound += OnFaster;
        nav.ConnectionChanged += OnChange;
        nav.SpeedingStarted += OnSpeeding;
        nav.SpeedingEnded += OnChange;
        nav.AlternativesChanged += OnChange;
        nav.Announcement += OnAnnouncement;
    }

    /// <summary>The injectable clock for <see cref="EtaText"/>. Defaults to <see cref="DateTime.Now"/>.</summary>
    public Func<DateTime> Now { get; init; } = () => DateTime.Now;

    /// <summary>Raised when the guidance state changes — re-read the properties below.</summary>
    public event EventHandler? Changed;

    /// <summary>The texts in use — <see cref="SNavTexts.For(string)"/> the controller's locale.</summary>
    public SNavTexts Texts => fixedTexts ?? SNavTexts.For(nav.Language);

    /// <summary>A faster-route offer to show, or null.</summary>
    public NavFasterRoute? Offer { get; private set; }

    /// <summary>The manoeuvre after the current one, or null.</summary>
    public NavManeuver? NextManeuver
    {
        get
        {
            var p = nav.Progress;
            // Progress may point at a leg the current route lacks. That reads as no next manoeuvre
            // rather than an out-of-range index.
            if (p is null || nav.Route is not { } r || p.Leg >= r.Legs.Count)
                return null;
            var maneuvers = r.Legs[p.Leg].Maneuvers;
            // A leg's final manoeuvre has no successor. Null here makes Banner show the arrival
            // text and BannerDistance return null.
            return p.Maneuver + 1 < maneuvers.Count ? maneuvers[p.Maneuver + 1] : null;
        }
    }

    /// <summary>The banner wording: the next instruction with its distance, or the
    /// recalculation / arrival text. Empty when there is nothing to show.</summary>
    public string Banner => nav.State switch
    {
        NavState.FreeDrive => "", // the status card names the road already
        NavState.Guiding =>
            ReturnToRoute is not null ? Texts.ReturnToRoute
            : NextManeuver is { } next ? next.Instruction
            : nav.Progress != null ? Texts.Arriving
            : "",
        NavState.Rerouting => ReturnToRoute is not null ? Texts.ReturnToRoute : Texts.Rerouting,
        NavState.Loading => Texts.Loading,
        NavState.Failed => Texts.Failed,
        NavState.Arrived => Texts.AllStopsReached,
        NavState.Idle => "",
        _ => NextManeuver is { } other ? other.Instruction
            : nav.Progress != null ? Texts.Arriving
            : "",
    };

    /// <summary>The distance to the manoeuvre after this one, ready to show; null when
    /// there is none (arrival, or the route's last leg).</summary>
    public string? BannerDistance
    {
        get
        {
            // The return-to-route distance takes precedence, matching Banner, which shows the
            // return text in both these states.
            if (ReturnToRoute is { } back && nav.State is NavState.Guiding or NavState.Rerouting)
                return Texts.Distance(back.DistanceM, nav.Miles);
            // With no next manoeuvre the arrival text is showing, and it carries no distance.
            return nav.State == NavState.Guiding && nav.Progress is { } p && NextManeuver != null
                ? Texts.Distance(p.ToNextManeuverM, nav.Miles)
                : null;
        }
    }

    /// <summary>The read-only banner telling the driver the route is stale, or null while
    /// online.</summary>
    public string? OfflineText => nav.Online ? null : Texts.Offline;

    /// <summary>Whether there is a guidance banner to show (the instruction, or the offline note).</summary>
    public bool ShowBanner => Banner.Length > 0 || OfflineText != null;

    /// <summary>The pull-back while off the route, or null.</summary>
    public NavReturnToRoute? ReturnToRoute => nav.Progress?.ReturnToRoute;

    /// <summary>The arrow to draw next to the banner while <see cref="ReturnToRoute"/> is
    /// set: the back-to-route bearing relative to the travel direction, in (-180, 180];
    /// null when there is no return. Ahead is zero, the right is positive.</summary>
    public double? ReturnArrowDeg
    {
        get
        {
            var back = ReturnToRoute;
            // Without a fix the course counts as 0, so the arrow gives the bearing itself.
            // Example: bearing 10°, course 350° gives -340°, wrapped to 20° (to the right).
            return back is null ? null : Normalise(back.BearingDeg - (nav.LastFix?.Course ?? 0));
        }
    }

    /// <summary>The exit number ("25B") to show on the banner; null without a manoeuvre or sign.</summary>
    public string? ExitNumber => ShowsManeuver ? nav.Progress?.Sign?.ExitNumber : null;

    /// <summary>The "towards …" text to show on the banner; null without a manoeuvre or sign.</summary>
    public string? Toward => ShowsManeuver ? nav.Progress?.Sign?.TowardText : null;

    /// <summary>Whether the banner shows a manoeuvre at all (guiding, on the route, not arriving).</summary>
    private bool ShowsManeuver =>
        nav.State == NavState.Guiding && ReturnToRoute == null && NextManeuver != null;

    /// <summary>The distance in metres at and below which the lane strip shows:
    /// 1 km, or 0.6 mi when the setting is miles.</summary>
    public double LaneStripM => nav.Miles ? 965.6064 : 1000;

    /// <summary>The lanes to show while approaching the instructed manoeuvre, one per road
    /// lane left to right, each flagged <see cref="NavLane.Highlighted"/> when it continues
    /// onto the route; null unless a manoeuvre shows and it is within
    /// <see cref="LaneStripM"/> or its alert has been announced.</summary>
    public IReadOnlyList<NavLane>? Lanes
    {
        get
        {
            if (!ShowsManeuver || nav.Progress is not { Lanes.Count: > 0 } p)
                return null;
            // An alert names the manoeuvre being approached, index Maneuver + 1. Once progress
            // moves on, the stored key stops matching and the alert no longer holds the strip
            // open.
            var current = (p.Leg, p.Maneuver + 1);
            // In miles the threshold is 0.6 × 1609.344 m = 965.6064 m.
            return p.ToNextManeuverM <= LaneStripM || alertFor == current ? p.Lanes : null;
        }
    }

    /// <summary>The badge to show on the map, or null when there is nothing: no fix yet, an
    /// unknown limit, or a road with no posted limit.</summary>
    public SNavSpeedLimitBadge? SpeedLimit
    {
        get
        {
            // The badge shows only while guiding, rerouting or free driving. Other states hide it
            // even with a known limit.
            if (nav.State is not (NavState.Guiding or NavState.Rerouting or NavState.FreeDrive))
                return null;
            // A zero or negative limit stands for a road without a posted limit.
            if (nav.Progress?.SpeedLimitKph is not { } kph || kph <= 0)
                return null;
            // 1 mi = 1.609344 km, so 100 km/h shows as 62 mph. Math.Round sends midpoints to the
            // even neighbour: 50.5 gives 50.
            var value = nav.Miles ? Math.Round(kph / 1.609344) : Math.Round(kph);
            return new SNavSpeedLimitBadge(
                value.ToString("0", Texts.Culture),
                nav.Miles,
                nav.Speeding != null);
        }
    }

    /// <summary>Whether the speeding chime sounds (default false) when the engine reports
    /// <see cref="NavController.SpeedingStarted"/>.</summary>
    public bool SpeedingChime { get; set; }

    /// <summary>Raised, like <see cref="Changed"/>, when the chime sounds — when the engine
    /// reports speeding. Fires only while <see cref="SpeedingChime"/> is set.</summary>
    public event EventHandler? Chime;

    /// <summary>The alternatives to show as chips; empty outside guidance.</summary>
    public IReadOnlyList<NavAlternative> Alternatives =>
        nav.State == NavState.Guiding ? nav.Alternatives : Array.Empty<NavAlternative>();

    /// <summary>The chip text for an alternative: its delta in minutes ("+18 min"), in the language.</summary>
    public string AlternativeLabel(NavAlternative a)
    {
        ArgumentNullException.ThrowIfNull(a);
        return Texts.AlternativeDelta(a.DeltaMinutes);
    }

    /// <summary>Pick an alternative shown in <see cref="Alternatives"/> — forwards to
    /// <see cref="NavController.ChooseAlternative"/>.</summary>
    public void Choose(NavAlternative a)
    {
        ArgumentNullException.ThrowIfNull(a);
        nav.ChooseAlternative(a.Index);
    }

    /// <summary>Whether free driving is on — the status card names the current road.</summary>
    public bool FreeDrive => nav.State == NavState.FreeDrive;

    /// <summary>The road the device is on, while <see cref="FreeDrive"/>; null otherwise.</summary>
    public string? RoadName => FreeDrive ? nav.Progress?.RoadName : null;

    /// <summary>The status card's first line while free driving: "Free driving" with the
    /// road appended; null outside free driving.</summary>
    public string? FreeDriveText => FreeDrive
        ? Texts.FreeDrive + (RoadName is { Length: > 0 } road ? " · " + road : "")
        : null;

    /// <summary>The delta wrapped into (-180, 180]: the back-to-route bearing minus the
    /// travel course.</summary>
    private static double Normalise(double d)
    {
        // C# % keeps the dividend's sign, leaving (-360, 360). The two steps below fold that into
        // (-180, 180]. Examples: 190 → -170, -180 → 180, -540 → -180 → 180.
        d %= 360;
        if (d > 180) d -= 360;
        if (d <= -180) d += 360;
        return d;
    }

    /// <summary>The faster-route offer ("Faster route: 6 min shorter"), or null.</summary>
    public string? OfferText => Offer is null ? null : Texts.FasterRoute(TimeSpan.FromSeconds(Offer.SavesS));

    /// <summary>Whether the status card has something to show: guidance data while guiding
    /// or rerouting.</summary>
    public bool ShowCard => nav.Progress != null && nav.State is NavState.Guiding or NavState.Rerouting;

    /// <summary>The live ETA at the next arrival — current time plus the remaining time, in
    /// the language's clock format; null without guidance data.</summary>
    public string? EtaText
    {
        get
        {
            if (nav.Progress is not { StopEtasS.Count: > 0 } p)
                return null;
            // The entry of the current leg's stop is the seconds to the next arrival, rounded to
            // whole seconds before adding: 125.6 s adds 126 s.
            return Texts.Clock(Now().AddSeconds(Math.Round(p.StopEtasS[Math.Min(p.Leg, p.StopEtasS.Count - 1)])));
        }
    }

    /// <summary>The remaining duration and distance on this leg ("32 min · 18 km"); null
    /// without guidance data.</summary>
    public string? LeftText =>
        nav.Progress is { } p
            ? Texts.Duration(TimeSpan.FromSeconds(p.LegLeftS)) + " · " + Texts.Distance(p.LegLeftM, nav.Miles)
            : null;

    /// <summary>The next stop's label by its number (the end of the run says so); null without a stop or number.</summary>
    public string? StopText
    {
        get
        {
            // The first entry of StopsLeft is taken as the next stop. An empty list gives null.
            var stop = nav.StopsLeft.FirstOrDefault();
            if (stop is null)
                return null;
            if (stop.IsEnd)
                return Texts.EndOfRun;
            return stop.StopNumber is { } n ? Texts.StopNumber(n) : null;
        }
    }

    /// <summary>The count of stops left, the end of the run excluded; may be 0 at the last stop.</summary>
    public string? StopsLeftText => Texts.StopsLeft(nav.StopsLeft.Count(s => !s.IsEnd));

    /// <summary>The driver takes the offer — switches onto the engine's route and clears it.</summary>
    public void Take()
    {
        // Without an offer nothing happens: AcceptFaster is not called and Changed is not raised.
        if (Offer is null)
            return;
        // Cleared before AcceptFaster, so any Changed raised while the controller switches routes
        // already reads no offer.
        Offer = null;
        nav.AcceptFaster();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Keep the current route and clear the offer.</summary>
    public void Keep()
    {
        if (Offer is null)
            return;
        Offer = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnSpeeding(object? sender, NavSpeeding s)
    {
        if (SpeedingChime) // a muted host drops it here
            Chime?.Invoke(this, EventArgs.Empty);
        // Raised whether or not the chime sounds, so the badge's Speeding flag is re-read.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnAnnouncement(object? sender, NavAnnouncement a)
    {
        if (a.Kind != NavAnnouncementKind.Alert)
            return; // only the strip's flash rides this
        alertFor = (a.Leg, a.Maneuver);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnChange<T>(object? sender, T e) => Changed?.Invoke(this, EventArgs.Empty);

    private void OnFaster(object? sender, NavFasterRoute f)
    {
        // A report of an already taken route clears the offer instead of showing it.
        Offer = f.Taken ? null : f;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Stop listening to the controller.</summary>
    public void Dispose()
    {
        // Mirrors the constructor's subscriptions one for one. A handler left attached keeps this
        // instance receiving controller events.
        nav.StateChanged -= OnChange;
        nav.ProgressChanged -= OnChange;
        nav.RouteChanged -= OnChange;
        nav.FasterRouteFound -= OnFaster;
        nav.ConnectionChanged -= OnChange;
        nav.SpeedingStarted -= OnSpeeding;
        nav.SpeedingEnded -= OnChange;
        nav.AlternativesChanged -= OnChange;
        nav.Announcement -= OnAnnouncement;
    }
}

/// <summary>Contract values of a map's road-speed badge, for the native clients' map bindings.</summary>
public sealed record SNavSpeedLimitBadge(string Value, bool Miles, bool Speeding)
{
    /// <summary>The badge's warning colour while <see cref="Speeding"/>.</summary>
    public const string Red = "#d32f2f";
}
