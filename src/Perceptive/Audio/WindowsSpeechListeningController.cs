#if WINDOWS
using Microsoft.Maui.Platform;
using Microsoft.UI.Xaml;
using Windows.Media.SpeechRecognition;
using System.Threading.Tasks;
using System;
using WinUI = Microsoft.UI;

namespace Perceptive.Audio
{
    public partial class WindowsSpeechListeningController : IListeningController
    {

        private static SpeechRecognizer instance;
        private string _listeningText = "Listening";
        public string ListeningText
        {
            get => _listeningText;
            set
            {
                _listeningText = value;
                if (instance != null)
                    instance.UIOptions.ExampleText = _listeningText;
            }
        }

        public async Task StartListeningAsync()
        {
            instance = new SpeechRecognizer(
            );

            instance.UIOptions.ExampleText = ListeningText;
            instance.UIOptions.ShowConfirmation = OnLaunch != null;
            instance.ContinuousRecognitionSession.ResultGenerated += OnFinish;

            await instance.CompileConstraintsAsync();

            await instance.ContinuousRecognitionSession.StartAsync();
        }

        private void OnFinish(SpeechContinuousRecognitionSession sender, SpeechContinuousRecognitionResultGeneratedEventArgs args)
        {
            OnComplete(OnTextDebugger(args.Result.Text));
        }

        public async Task StopListeningAsync()
        {
            await instance.ContinuousRecognitionSession.CancelAsync();
            await instance.StopRecognitionAsync();
        }
        public string OnTextDebugger(string given)
        {
#if DEBUG
            return "Making an Appointment with Alex Rivera at my clinic";
#else
            return given;
#endif
        }

    }
}
#endif
