/*
 * Wraps System.Speech dictation on the default audio input and passes its output on as events:
 * final text, partial hypotheses, audio level and start errors. Initialize builds a recognizer for
 * a culture, StartListening and StopListening toggle continuous recognition, and _isListening
 * keeps repeated starts or stops from reaching the engine.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Speech.Recognition;

namespace Captain_EPM_Addin.Core
{
    public class VoiceService : IDisposable
    {
        private SpeechRecognitionEngine _recognizer;
        /// <summary>
        /// True between a successful start and a successful stop; it guards both calls.
        /// </summary>
        private bool _isListening;
        
        public event EventHandler<string> TextRecognized;
        public event EventHandler<string> ErrorOccurred;

        public VoiceService()
        {
            Initialize(CultureInfo.CurrentCulture); // Default to system culture
        }

        /// <summary>
        /// Can be called again to switch language. If setup fails for a culture other than the
        /// system culture, it retries once with the system culture; that retry ends the recursion,
        /// because a failure with the system culture is swallowed.
        /// </summary>
        public void Initialize(CultureInfo culture)
        {
            // Stops listening and releases the old engine before a new one is built.
            Dispose();
            try
            {
                _recognizer = new SpeechRecognitionEngine(culture);
                _recognizer.LoadGrammar(new DictationGrammar());
                _recognizer.SpeechRecognized += Recognizer_SpeechRecognized;
                _recognizer.SpeechHypothesized += _recognizer_SpeechHypothesized;
                _recognizer.AudioLevelUpdated += _recognizer_AudioLevelUpdated;
                _recognizer.SetInputToDefaultAudioDevice();
            }
            catch (Exception)
            {
                // Fallback or silent fail if specific culture not supported
                if (culture.Name != CultureInfo.CurrentCulture.Name)
                {
                    Initialize(CultureInfo.CurrentCulture); // Retry with system default
                }
            }
        }

        public ReadOnlyCollection<RecognizerInfo> GetInstalledLanguages()
        {
            return SpeechRecognitionEngine.InstalledRecognizers();
        }

        public event EventHandler<string> SpeechHypothesized;
        public event EventHandler<int> AudioLevelUpdated;

        public void StartListening()
        {
            if (_recognizer == null) return;
            if (_isListening) return;
            
            try
            {
                // Multiple mode keeps recognizing phrase after phrase until stopped, raising
                // SpeechRecognized for each.
                _recognizer.RecognizeAsync(RecognizeMode.Multiple);
                _isListening = true;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, "Failed to start mic: " + ex.Message);
            }
        }

        public void StopListening()
        {
            if (_recognizer == null) return;
            if (!_isListening) return;
            try
            {
                _recognizer.RecognizeAsyncStop();
                _isListening = false;
            }
            catch { }
        }

        private void _recognizer_AudioLevelUpdated(object sender, AudioLevelUpdatedEventArgs e)
        {
            AudioLevelUpdated?.Invoke(this, e.AudioLevel);
        }

        private void _recognizer_SpeechHypothesized(object sender, SpeechHypothesizedEventArgs e)
        {
            SpeechHypothesized?.Invoke(this, e.Result.Text);
        }

        private void Recognizer_SpeechRecognized(object sender, SpeechRecognizedEventArgs e)
        {
            TextRecognized?.Invoke(this, e.Result.Text);
        }

        /// <summary>
        /// Also called from Initialize, so it leaves _recognizer set; the next Initialize replaces
        /// it.
        /// </summary>
        public void Dispose()
        {
            StopListening();
            _recognizer?.Dispose();
        }
    }
}
