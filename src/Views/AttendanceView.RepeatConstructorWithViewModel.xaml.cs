/*
 * Builds the attendance page's layout and binds it to the supplied view model.
 */
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class AttendanceView : ContentPage
{
    public AttendanceView(AttendanceViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
