/*
 * Wraps the Windows continuous SpeechRecognizer with a dictation grammar and passes its output on
 * through three events: Recognized for interim hypotheses and final text, Error for failures, and
 * Stopped when the session ends. StartAsync builds the recognizer, using the requested language if
 * it is in SupportedTopicLanguages and the system default otherwise. It then compiles the grammar,
 * attaches the handlers and starts the session. Cleanup is the shared teardown for a failed start,
 * StopAsync, session completion and Dispose, so every exit leaves the service ready for a fresh
 * StartAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Media.SpeechRecognition;

namespace DravoLor.Services
{
    /// <summary>
    /// Talade meddelanden i chat + redigering av systempromptar — Windows kontinuerliga
    /// SpeechRecognizer med dikteringsgrammatik, svenska (sv-SE) som standard.
    /// </summary>
    internal sealed class SpeechDictationService : IDisposable
    {
        private SpeechRecognizer? _recognizer;
        private bool _running;

        /// <summary>
        /// Varje händelse från talaren är (text, isFinal):
        ///  isFinal=false → hypotes (kan ersättas av mer detaljerad senare)
        ///  isFinal=true  → slutgiltig — sista segmentet som ska ersätta alla tidigare hypoteser
        /// </summary>
        public event Action<string, bool>? Recognized;
        public event Action<string>? Error;
        public event Action? Stopped;

        public bool IsRunning => _running;

        /// <summary>
        /// Starta diktering med given språkkod (som "et-EE", "fi-FI", "sv-SE",
        /// "no-NO", "en-US"). Faller tillbaka på systemets default om språket
        /// saknas eller inte stöds.
        /// </summary>
        public async Task StartAsync(string languageTag = "sv-SE")
        {
            // A call while a session is running is ignored; _running only turns true at the end of
            // a successful start.
            if (_running) return;

            try
            {
                // Rätt språk om det stöds, annars systemets default.
                Language? lang = null;
                // An invalid tag makes the Language constructor throw, and swallowing that leaves
                // lang null so the default recognizer is chosen.
                try { lang = new Language(languageTag); } catch { /* fallback below */ }

                // The tag comparison ignores case, so "SV-se" matches a supported "sv-SE".
                if (lang != null && SpeechRecognizer.SupportedTopicLanguages.Any(l => string.Equals(l.LanguageTag, lang.LanguageTag, StringComparison.OrdinalIgnoreCase)))
                    _recognizer = new SpeechRecognizer(lang);
                else
                    _recognizer = new SpeechRecognizer(); // systemets default

                // Dikteringsgrammatik.
                var topicConstraint = new SpeechRecognitionTopicConstraint(
                    SpeechRecognitionScenario.Dictation, "dictation");
                _recognizer.Constraints.Add(topicConstraint);

                var compilation = await _recognizer.CompileConstraintsAsync();
                if (compilation.Status != SpeechRecognitionResultStatus.Success)
                {
                    // A compile failure is reported through Error rather than thrown, so
                    // StartAsync completes normally while IsRunning stays false.
                    Error?.Invoke($"Kunde inte kompilera språkmodellen: {compilation.Status}");
                    Cleanup();
                    return;
                }

                // These three subscriptions are exactly the ones Cleanup removes, so any handler
                // added here must also be removed there.
                _recognizer.ContinuousRecognitionSession.ResultGenerated   += OnFinal;
                _recognizer.HypothesisGenerated                           += OnHypothesis;
                _recognizer.ContinuousRecognitionSession.Completed        += OnCompleted;

                await _recognizer.ContinuousRecognitionSession.StartAsync();
                // Set only after the session has really started; an exception before this point
                // goes to the catch, which calls Cleanup and keeps the flag false.
                _running = true;
            }
            catch (Exception ex)
            {
                Error?.Invoke("Kunde inte starta diktering: " + ex.Message +
                              "\n\nKontrollera att mikrofontillgång och tal-språk är aktiverat i Windows-inställningar → Sekretess → Mikrofon, och Tid och språk → Tal.");
                Cleanup();
            }
        }

        public async Task StopAsync()
        {
            // Returns without doing anything when no session exists, so a second StopAsync is
            // harmless.
            if (!_running || _recognizer == null) { return; }

            try
            {
                await _recognizer.ContinuousRecognitionSession.StopAsync();
            }
            catch { /* Fel vid stängning ignoreras */ }

            // Runs even when stopping threw, so the recognizer is released and the state reset
            // either way.
            Cleanup();
        }

        private void OnHypothesis(SpeechRecognizer sender, SpeechRecognitionHypothesisGeneratedEventArgs args)
        {
            // Hypotheses go out with isFinal false, and a null text becomes an empty string.
            Recognized?.Invoke(args.Hypothesis.Text ?? "", false);
        }

        private void OnFinal(
            SpeechContinuousRecognitionSession sender,
            SpeechContinuousRecognitionResultGeneratedEventArgs args)
        {
            // Skippa avvisade resultat.
            if (args.Result.Confidence == SpeechRecognitionConfidence.Rejected) return;
            Recognized?.Invoke(args.Result.Text ?? "", true);
        }

        private void OnCompleted(
            SpeechContinuousRecognitionSession sender,
            SpeechContinuousRecognitionCompletedEventArgs args)
        {
            // Cleanup runs before Stopped, so listeners already read IsRunning as false.
            Cleanup();
            Stopped?.Invoke();
        }

        private void Cleanup()
        {
            if (_recognizer != null)
            {
                try
                {
                    // Handlers are detached before Dispose so the discarded recognizer holds no
                    // callbacks into this object.
                    _recognizer.ContinuousRecognitionSession.ResultGenerated   -= OnFinal;
                    _recognizer.HypothesisGenerated                            -= OnHypothesis;
                    _recognizer.ContinuousRecognitionSession.Completed         -= OnCompleted;
                    _recognizer.Dispose();
                }
                catch { }
                // Clearing the field makes a repeated Cleanup a no-op and lets the next StartAsync
                // build a new recognizer.
                _recognizer = null;
            }
            _running = false;
        }

        public void Dispose() => Cleanup();
    }
}
