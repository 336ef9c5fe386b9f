namespace Dratarel.SNav;

/// <summary>
/// the end of a run, as the host keeps it: the controller, the stops as they were, and the
/// exit when he gave one.
/// </summary>
public sealed record SNavRunEnded(NavController Controller,
                                   IReadOnlyList<NavStopStatus> Stops,
                                   Action? Exit);

/// <summary>
/// the parts a host puts under a direction screen: the voice, the exit, and the end of a
/// run. He brings his own speaker, else he has one made when the voice is turned on.
/// </summary>
public sealed class SNavRunControls : IDisposable
{
    private readonly NavController nav;
    private readonly Func<SNavSpeaker?>? makeSpeaker;
    private readonly Func<SNavTexts> texts;
    private Action? onExit;
    private bool hasRunEndedContent;

    private bool voiceButton = true;

    public SNavRunControls(NavController nav, SNavSpeaker? speaker = null,
                            Func<SNavSpeaker?>? makeSpeaker = null, SNavTexts? texts = null)
    {
        this.nav = nav ?? throw new ArgumentNullException(nameof(nav));
        Speaker = speaker;
        this.makeSpeaker = makeSpeaker;
        // When no texts are given, they are looked up on every read, so the labels follow a change
        // in nav.Language.
        this.texts = texts == null ? (() => SNavTexts.For(nav.Language)) : (() => texts);
        // Starting out already arrived counts as ended, but RunEnded is never raised for that run.
        RunHasEnded = nav.State == NavState.Arrived;
        // Dispose unsubscribes. Until then, nav holds a reference to this object.
        nav.StateChanged += OnState;
    }

    /// <summary>the words said here</summary>
    public SNavTexts Texts => texts();

    /// <summary>told when any of these parts changes</summary>
    public event EventHandler? Changed;

    /// <summary>the speaker: null when there is none and none can be made</summary>
    public SNavSpeaker? Speaker { get; private set; }

    /// <summary>whether he speaks: muted answers false, and no speaker at all does too</summary>
    public bool Voice
    {
        get => Speaker is { } s && !s.Muted;
        set
        {
            if (value == Voice) return;
            // A speaker is made only when turning the voice on. If makeSpeaker returns null, Voice
            // stays false but Changed is still raised.
            if (value && Speaker == null) Speaker = makeSpeaker?.Invoke();
            if (Speaker != null) Speaker.Muted = !value;
            Raise();
        }
    }

    /// <summary>whether this one has a button of its own for the voice: off where the host has one of his own</summary>
    public bool VoiceButton
    {
        get => voiceButton;
        set
        {
            if (value == voiceButton) return;
            voiceButton = value;
            Raise();
        }
    }

    /// <summary>the label of the button that turns him on and off</summary>
    public string VoiceButtonLabel => Voice ? Texts.Mute : Texts.Unmute;

    /// <summary>told when he is turned on and off here, and whether he is heard after</summary>
    public event EventHandler<bool>? VoiceChanged;

    /// <summary>puts him on and off - what the button's tap does; any other layout's too</summary>
    public void ToggleVoice()
    {
        bool now = !Voice;
        Voice = now;

        // a speaker that could not be made leaves the voice as it was, and nothing is told
        if (Voice == now) VoiceChanged?.Invoke(this, now);
    }

    /// <summary>what is there to go back to: the run over, or to leave navigation altogether - where there is somewhere to leave to</summary>
    public Action? OnExit
    {
        get => onExit;
        set
        {
            // Delegates compare by target and method, so setting the same handler again raises
            // nothing.
            if (value == onExit) return;
            onExit = value;
            Raise();
        }
    }

    /// <summary>whether there is anywhere to exit to: OnExit is given</summary>
    public bool ShowExit => onExit != null;

    /// <summary>what the exit is called, in the words said here</summary>
    public string ExitLabel => Texts.Exit;

    /// <summary>goes back through OnExit</summary>
    public void Exit() => onExit?.Invoke();

    /// <summary>told once, at the end of a run this one is told of</summary>
    public event EventHandler? RunEnded;

    /// <summary>whether the run is over: set on arrival, let go again by any later state but a failure</summary>
    public bool RunHasEnded { get; private set; }

    public bool HasRunEndedContent
    {
        get => hasRunEndedContent;
        set
        {
            if (value == hasRunEndedContent) return;
            hasRunEndedContent = value;
            Raise();
        }
    }

    /// <summary>whether the part of the run being over shows for this run: no exit no content either, because what is there to say, and nowhere to go from it</summary>
    public bool ShowRunEnded => RunHasEnded && nav.State == NavState.Arrived && (hasRunEndedContent || onExit != null);

    /// <summary>the fallback text of the run being over</summary>
    public string RunEndedText => Texts.EndOfRun;

    /// <summary>the run over, as a host keeps it: the controller, the stops as they are, and the exit</summary>
    public SNavRunEnded Run => new(nav, nav.StopStates(), onExit);

    /// <summary>whether the controls show on their own: there is an exit and the part of the run being over does not show</summary>
    public bool ShowControlsAlone => onExit != null && !ShowRunEnded;

    private void OnState(object? sender, NavState s)
    {
        // This is computed before RunHasEnded is updated, so only the move into Arrived fires
        // RunEnded, and a repeated Arrived does not.
        bool wasOpen = s == NavState.Arrived && !RunHasEnded;
        if (s == NavState.Arrived) RunHasEnded = true;
        else if (s != NavState.Failed) RunHasEnded = false;
        Raise();

        // told once per run, after the state, so a host that reads it asks the new one
        if (wasOpen) RunEnded?.Invoke(this, EventArgs.Empty);
    }

    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        nav.StateChanged -= OnState;
    }
}
