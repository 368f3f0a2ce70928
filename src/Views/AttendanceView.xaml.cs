/*
 * Code-behind for an attendance page that switches between starting a new meeting and opening a
 * saved one. Each time the page appears, it resets to the new-meeting flow and reloads the view
 * model's data. Toggling shows the matching panel, updates the heading text and clears the current
 * meeting.
 */
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class AttendanceView : ContentPage
{
    private AttendanceViewModel _vm;

    public AttendanceView(AttendanceViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        _vm = viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        AttendanceFlowToggle.IsToggled = false;

        // Re-read from the binding context, since it may have been replaced after construction.
        _vm = BindingContext as AttendanceViewModel;

        if (_vm != null)
        {
            await _vm.LoadAsync();
        }
    }

    private void OnFlowToggled(object sender, ToggledEventArgs e)
    {
        AttendanceNewFlow.IsVisible = !e.Value;
        AttendancePreviousFlow.IsVisible = e.Value;

        AttendanceFlowTitle.Text = e.Value
            ? "Open a previous meeting"
            : "Start a new meeting";

        AttendanceFlowDescription.Text = e.Value
            ? "Choose a group, then select a saved attendance record."
            : "Choose a group and meeting date, then start attendance.";

        if (BindingContext is AttendanceViewModel vm)
        {
            // Clears the current meeting so a meeting chosen in one flow does not carry into the
            // other.
            vm.ClearMeetingCommand.Execute(null);
        }
    }
}
