/*
 * Builds the page's XAML controls, then makes the supplied view model their binding source.
 */
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class AttendanceView : ContentPage
{
    public AttendanceView(AttendanceViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
