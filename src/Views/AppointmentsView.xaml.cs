/*
 * Loads the appointments page layout and starts speech listening from the base template's launch
 * hook.
 */
using CharitySync.ViewModels;
using LansaTro.Services;

namespace CharitySync.Views
{
    public partial class AppointmentsView : LansaTro.Views.PageTemplate
    {
        /// <summary>
        /// Unstored fallback instance when BindingContext is another type.
        /// </summary>
        private AppointmentsViewModel ViewModel => BindingContext as AppointmentsViewModel ?? new AppointmentsViewModel();
        public AppointmentsView()
        {
            InitializeComponent();
        }

        async protected override void OnProgramLaunch()
        {
            await Listening.StartSpeechAsync();
        }
    }
}
