/*
 * MAUI page code-behind; its constructor only loads the layout declared in XAML.
 */
using CharitySync.Converters;
using Microsoft.Maui.Controls;

namespace CharitySync.Views
{
    public partial class AttendanceView : ContentPage

    {
        public AttendanceView()
        {
            // Builds the XAML-declared controls; named elements stay unset before this call.
            InitializeComponent();
        }

        
    }
}
