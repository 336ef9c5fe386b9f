using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dratarel.SNav
{
    /// <summary>
    /// Chooses the voice for a route and speaks the controller's announcements through it.
    /// </summary>
    /// <remarks>
    /// The voice is chosen again whenever the route's language changes.
    ///
    /// Failed reports this class's own output failing (a speech task that threw); a missing voice
    /// is not a failure.
    ///
    /// Lifetime: the speaker subscribes to the controller, and the controller is the longer-lived
    /// object, so the speaker must say when it's done — hold the disposable, Dispose it once.
    /// </remarks>
    public sealed class SNavSpeaker : IDisposable
    {
        private readonly NavController nav;
        private readonly INavSpeechOutput output;

        private CancellationTokenSource? speaking;
        private string? language;
        private bool muted;
        /// <summary>
        /// The last line submitted; a non-interrupting line waits for it.
        /// </summary>
        private Task tail = Task.CompletedTask;

        /// <summary>
        /// Announced once when the wearer drifts from the line. A surface shows its own words for
        /// this; a headless host may decline it by setting this false.
        /// </summary>
        public bool SpeakReturnToRoute { get; set; } = true;

        /// <summary>Raised when the speech output throws.</summary>
        public event EventHandler<Exception>? Failed;

        public SNavSpeaker(NavController nav, INavSpeechOutput output)
        {
            this.nav = nav ?? throw new ArgumentNullException(nameof(nav));
            this.output = output ?? throw new ArgumentNullException(nameof(output));

            nav.Announcement   += OnAnnouncement;
            nav.ReturnToRoute  += OnReturnToRoute;
        }

        private void OnAnnouncement(object? sender, NavAnnouncement a) => Say(a.Text);

        private void OnReturnToRoute(object? sender, NavReturnToRoute r)
        {
            if (SpeakReturnToRoute)
                Say(SNavTexts.For(nav.Route?.Language ?? nav.Language).ReturnToRoute, interrupt: false);
        }

        /// <summary>
        /// Speaks text through the route's voice, interrupting whatever is still playing.
        /// </summary>
        public void Say(string text) => Say(text, interrupt: true);

        /// <summary>
        /// Speaks text through the route's voice, choosing the voice again first if the route's
        /// language has changed. interrupt cancels whatever is still playing; interrupt=false
        /// queues the line after it.
        /// </summary>
        public void Say(string text, bool interrupt)
        {
            if (Muted || string.IsNullOrWhiteSpace(text)) return;

            var lang = nav.Route?.Language ?? nav.Language;
            // Voices are listed and chosen only when the language differs from the last one seen,
            // so a voice installed later is not considered until the language changes.
            if (lang != language)
            {
                language = lang;
                Voice = NavVoicePicker.Choose(output.Voices, lang);
            }

            // Lines that don't interrupt are chained after the previous one, in submission order.
            if (interrupt || speaking is null || speaking.IsCancellationRequested)
            {
                // Cancelling the old source drops the line playing and every line queued behind
                // it, since each queued line checks its token before speaking.
                speaking?.Cancel();
                speaking?.Dispose();
                speaking = new CancellationTokenSource();
                tail = SayAsync(text, lang, speaking.Token);
            }
            else
            {
                // This shares the current token, so a later interrupt or mute drops this line too.
                tail = AfterAsync(tail, text, lang, speaking.Token);
            }
        }

        private async Task AfterAsync(Task before, string text, string lang, CancellationToken cancel)
        {
            await before;
            // This is checked after the previous line ends, so a cancel that came while waiting
            // stops this line from starting.
            if (cancel.IsCancellationRequested) return;
            await SayAsync(text, lang, cancel);
        }

        /// <summary>The voice in use; null when no installed voice speaks the route's language.</summary>
        public NavVoiceInfo? Voice { get; private set; }

        /// <summary>True silences the speaker and cancels whatever is playing.</summary>
        public bool Muted
        {
            get => muted;
            // Unmuting restarts nothing. The cancelled source makes the next Say begin a fresh
            // chain, even with interrupt=false.
            set { if (value == muted) return; muted = value; if (value) speaking?.Cancel(); }
        }

        private async Task SayAsync(string text, string lang, CancellationToken cancel)
        {
            // Voice is read when the line starts, not when it was queued, and may be null.
            // Cancellation is not reported through Failed.
            try { await output.SpeakAsync(text, Voice, lang, cancel); }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is not OutOfMemoryException) { Failed?.Invoke(this, ex); }
        }

        /// <summary>
        /// Unsubscribes from the controller and stops whatever is playing.
        /// </summary>
        public void Dispose()
        {
            nav.Announcement -= OnAnnouncement;
            nav.ReturnToRoute -= OnReturnToRoute;
            // The token is cancelled, but the running speech task is not awaited.
            speaking?.Cancel();
            speaking?.Dispose();
            speaking = null;
        }

    }
}
