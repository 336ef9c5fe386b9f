/*
 * Turns a NavController's events into headless HUD state for continuous driving: an approach card,
 * the stops awaiting completion at the current place, and a single left-unfinished prompt. The
 * constructor subscribes five handlers; each handler does nothing while the controller's
 * continuous option is off, otherwise updates state, may speak through the optional speaker, and
 * raises Changed. The host reads the Show and text properties and answers with CompletePlace,
 * SkipPlace, Choose or DismissPrompt. Dispose must be called to detach the handlers.
 */
namespace Dratarel.SNav;

/// <summary>
/// One choice offered when a stop is left unfinished: a label and the action
/// to run with the unfinished stop.
/// </summary>
public sealed record SNavChoice(string Label, Action<NavLeftUnfinished> OnChosen);

/// <summary>
/// Show flags gate the HUD's visibility properties, and Speak flags gate the speaker calls in the
/// event handlers.
/// </summary>
public sealed record SNavContinuousOptions
{
    public bool ShowApproach { get; init; } = true;
    public bool ShowArrival { get; init; } = true;
    public bool PromptLeftUnfinished { get; init; } = true;

    public bool SpeakApproach { get; init; } = true;
    public bool SpeakArrival { get; init; } = true;
    public bool SpeakLeftUnfinished { get; init; } = true;

    /// <summary>
    /// Choices offered when a stop is left unfinished.
    /// </summary>
    public IReadOnlyList<SNavChoice>? LeftUnfinishedChoices { get; init; }
}

/// <summary>
/// Headless continuous driving HUD. Subscribes to a
/// <see cref="NavController"/>, exposes host-friendly status text and a
/// <see cref="Changed"/> event — the host supplies an optional
/// <see cref="SNavSpeaker"/> when voice is wanted.
/// </summary>
public sealed class SNavContinuous : IDisposable
{
    private readonly NavController nav;
    private SNavSpeaker? speaker;
    private readonly Func<SNavTexts> texts;

    public SNavSpeaker? Speaker { get => speaker; set => speaker = value; }

    public IReadOnlyList<NavStop> Awaiting { get; private set; } = Array.Empty<NavStop>();

    public event EventHandler? Changed;

    public SNavContinuous(NavController nav, SNavContinuousOptions? options = null, SNavSpeaker? speaker = null, SNavTexts? texts = null)
    {
        this.nav = nav ?? throw new ArgumentNullException(nameof(nav));
        this.speaker = speaker;
        Options = options ?? new SNavContinuousOptions();
        // When no texts are supplied, SNavTexts.For runs on every Texts read, so labels follow
        // nav.Language as it is at that moment.
        this.texts = texts == null ? () => SNavTexts.For(nav.Language) : () => texts;
        nav.Approached += OnApproached;
        nav.Arrived += OnArrived;
        nav.LeftUnfinished += OnLeft;
        nav.StopStatesChanged += OnStates;
        nav.StateChanged += OnState;
    }

    public SNavContinuousOptions Options { get; set; }
    public bool Enabled => nav.Options.Continuous;
    public SNavTexts Texts => texts();

    public NavApproach? Approach { get; private set; }
    public bool ApproachCollapsed { get; private set; }
    public NavLeftUnfinished? Left { get; private set; }

    /// <summary>
    /// Enabled is read live from the controller, so turning continuous mode off hides every card at
    /// once even though Approach, Awaiting and Left keep their values.
    /// </summary>
    public bool ShowApproach => Enabled && Options.ShowApproach && Approach != null;
    public bool ShowArrival => Enabled && Options.ShowArrival && Awaiting.Count > 0;
    public bool ShowPrompt => Enabled && Options.PromptLeftUnfinished && Left != null;

    public string StopLabel(NavStop stop)
    {
        ArgumentNullException.ThrowIfNull(stop);
        if (stop.IsEnd) return Texts.EndOfRun;
        // The stop's own number wins, then the controller's sequence; when both are null the label
        // uses 0.
        long? sequence = stop.StopNumber ?? nav.SequenceOf(stop.Id);
        return sequence is { } n ? Texts.StopNumber(n) : Texts.StopNumber(0);
    }

    public string? ApproachTitle => Approach is null ? null : Texts.ApproachingStop(StopLabel(Approach.Stop));

    /// <summary>Distance in the session's unit, plus an order count when there are any.</summary>
    public string? ApproachDetail
    {
        get
        {
            if (Approach is null) return null;
            string distance = Texts.Distance(Approach.DistanceM, nav.Miles);
            int orders = Approach.Stop.OrderIds.Count;
            return orders > 0 ? distance + " · " + Texts.Orders(orders) : distance;
        }
    }

    /// <summary>
    /// All awaiting stops share one title, e.g. two stops labelled 3 and 4 produce one
    /// ArrivedAtStop call with both labels joined by a comma.
    /// </summary>
    public string? ArrivalTitle => Awaiting.Count == 0
        ? null
        : Texts.ArrivedAtStop(string.Join(", ", Awaiting.Select(StopLabel)));

    public string? PromptText => Left is null ? null : Texts.LeftUnfinished(StopLabel(Left.Stop));

    public void CompletePlace()
    {
        // The ids are copied to a list first; one id uses the single-stop call and several use the
        // batch call, while none does nothing.
        List<string> ids = nav.AwaitingStops.Select(s => s.Id).ToList();
        if (ids.Count == 1)
        {
            nav.CompleteStop(ids[0]);
        }
        else if (ids.Count > 1)
        {
            nav.CompleteStops(ids);
        }
    }

    public void SkipPlace(NavStop? also = null)
    {
        List<string> ids = nav.AwaitingStops.Select(s => s.Id).ToList();
        // The extra stop is put first, and only if it is itself Awaiting and not already in the
        // list.
        if (also is not null && !ids.Contains(also.Id) && nav.StopState(also.Id) == NavStopState.Awaiting)
        {
            ids.Insert(0, also.Id);
        }
        foreach (string id in ids)
        {
            // State is checked again before each skip, so an id that stopped being Awaiting after
            // an earlier skip is passed over.
            if (nav.StopState(id) == NavStopState.Awaiting)
            {
                nav.SkipStop(id);
            }
        }
    }

    public void ToggleApproach() { ApproachCollapsed = !ApproachCollapsed; Raise(); }

    /// <summary>
    /// Applies one chosen left-unfinished action and clears the prompt.
    /// </summary>
    public void Choose(SNavChoice choice)
    {
        ArgumentNullException.ThrowIfNull(choice);
        NavLeftUnfinished? left = Left;
        // The prompt is cleared and Changed raised before the action runs, so the prompt is gone
        // even if the action throws, and a new LeftUnfinished raised during the action is not
        // dropped by OnLeft.
        Left = null;
        Raise();
        if (left is not null)
        {
            choice.OnChosen(left);
        }
    }

    public void DismissPrompt()
    {
        if (Left == null) return;
        Left = null;
        Raise();
    }

    private void OnApproached(object? sender, NavApproach a)
    {
        if (!Enabled) return;
        Approach = a;
        ApproachCollapsed = false;
        if (Options.SpeakApproach)
        {
            speaker?.Say(Texts.ApproachingStop(StopLabel(a.Stop)), false);
        }
        Raise();
    }

    private void OnArrived(object? sender, NavArrival a)
    {
        if (!Enabled) return;
        // Arriving at a stop drops its approach card and any prompt for that same stop.
        if (a.Stop is not null && Approach?.Stop.Id == a.Stop.Id) Approach = null;
        if (a.Stop is not null && Left?.Stop.Id == a.Stop.Id) Left = null;
        Awaiting = nav.AwaitingStops;
        // Speech happens only when the arrived stop is first in the awaiting list, so a further
        // stop arriving while another still awaits stays silent.
        if (Options.SpeakArrival && a.Stop is not null
            && Awaiting.FirstOrDefault()?.Id == a.Stop.Id)
        {
            speaker?.Say(Texts.ArrivedAtStop(StopLabel(a.Stop)), false);
        }
        Raise();
    }

    private void OnLeft(object? sender, NavLeftUnfinished l)
    {
        if (!Enabled) return;
        // Only one prompt is held; later ones are ignored until it is chosen, dismissed or
        // cleared.
        if (Left != null) return;
        Left = l;
        if (Options.SpeakLeftUnfinished)
        {
            speaker?.Say(Texts.LeftUnfinished(StopLabel(l.Stop)), false);
        }
        Raise();
    }

    private void OnStates(object? sender, IReadOnlyList<NavStopStatus> states)
    {
        if (!Enabled) return;
        // ToDictionary throws if the status list repeats an Id.
        var by = states.ToDictionary(s => s.Id, s => s.State);
        // The approach card stays only while its stop is listed as Pending or Approaching. It is
        // cleared if the stop is absent from the list.
        if (Approach is not null && (!by.TryGetValue(Approach.Stop.Id, out var state)
            || state is not NavStopState.Pending and not NavStopState.Approaching))
        {
            Approach = null;
        }
        // The prompt lasts only while its stop is reported as Awaiting; a missing entry clears it
        // too.
        if (Left is not null && (!by.TryGetValue(Left.Stop.Id, out var leftState) || leftState != NavStopState.Awaiting))
        {
            Left = null;
        }
        Awaiting = nav.AwaitingStops;
        Raise();
    }

    private void OnState(object? sender, NavState s)
    {
        if (!Enabled) return;
        // Idle, Arrived and Failed clear every card; other states leave them alone.
        if (s is not (NavState.Idle or NavState.Arrived or NavState.Failed)) return;
        Approach = null;
        Left = null;
        Awaiting = Array.Empty<NavStop>();
        Raise();
    }

    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        // Removes the same five handlers the constructor added, so the controller stops calling
        // into this instance.
        nav.Approached -= OnApproached;
        nav.Arrived -= OnArrived;
        nav.LeftUnfinished -= OnLeft;
        nav.StopStatesChanged -= OnStates;
        nav.StateChanged -= OnState;
    }
}
