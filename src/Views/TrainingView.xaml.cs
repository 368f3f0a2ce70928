/*
 * Runs a training page that switches between creating a new session and opening a previous one,
 * shows or hides the matching panels, and stores attendee signatures drawn on DrawingView
 * controls. The constructor binds the view model and builds signature commands that check edit
 * access first. Each appearance subscribes to view-model property changes, resets the journey
 * toggle, loads data and refreshes panels and toolbar; disappearing unsubscribes. Changes to
 * SelectedSession and HasSavedSession are queued on the Dispatcher to refresh panels and the
 * clear-training toolbar item.
 */
using System.Windows.Input;
using CharitySync.Data.Entities;
using CharitySync.ViewModels;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Graphics;

namespace CharitySync.Views;

public partial class TrainingView : ContentPage
{
    public ICommand ClearSignatureCommand { get; }
    public ICommand ToggleLockSignatureCommand { get; }

    public TrainingView(TrainingViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;

        // After the edit check, the attendee's stored signature is cleared only when the canvas is
        // bound to an attendee, but the strokes are cleared whenever a canvas is passed.
        ClearSignatureCommand = new Command<DrawingView?>(dv =>
        {
            if (!viewModel.Access.RequireEdit(viewModel.OperationStatus, "clear a signature")) return;
            if (dv?.BindingContext is TrainingAttendanceEntity attendee)
                viewModel.ClearAttendeeSignature(attendee);
            dv?.Clear();
        });

        // Flipping IsEnabled locks or unlocks drawing; a null canvas returns before the access
        // check runs.
        ToggleLockSignatureCommand = new Command<DrawingView?>(dv =>
        {
            if (dv is null) return;
            if (!viewModel.Access.RequireEdit(viewModel.OperationStatus, "change a signature")) return;
            dv.IsEnabled = !dv.IsEnabled;
        });

        // Runs here as well so the toolbar matches HasSavedSession before the page first appears.
        UpdateTrainingToolbar(viewModel);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is TrainingViewModel vm)
        {
            // Removing before adding keeps exactly one subscription when the page appears
            // repeatedly.
            vm.PropertyChanged -= OnViewModelPropertyChanged;
            vm.PropertyChanged += OnViewModelPropertyChanged;
            // Each appearance starts on the create-new journey before data loads.
            TrainingFlowToggle.IsToggled = false;
            await vm.LoadAsync();
            UpdateFlowVisibility();
            UpdateTrainingToolbar(vm);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        if (BindingContext is TrainingViewModel vm)
            vm.PropertyChanged -= OnViewModelPropertyChanged;
    }

    private void OnFlowToggled(object sender, ToggledEventArgs e)
    {
        // Switching journeys executes ClearCommand so data entered on one journey does not carry
        // into the other.
        if (BindingContext is TrainingViewModel vm)
            vm.ClearCommand.Execute(null);
        UpdateFlowVisibility();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Property names are matched as strings, so renaming SelectedSession or HasSavedSession in
        // the view model silently stops these updates.
        if (e.PropertyName == "SelectedSession")
            Dispatcher.Dispatch(UpdateFlowVisibility);
        if (e.PropertyName == "HasSavedSession" && sender is TrainingViewModel viewModel)
            Dispatcher.Dispatch(() => UpdateTrainingToolbar(viewModel));
    }

    private void UpdateTrainingToolbar(TrainingViewModel viewModel)
    {
        if (viewModel.HasSavedSession)
        {
            // The Contains checks keep the item from being added twice or removed when absent.
            if (!ToolbarItems.Contains(ClearTrainingToolbarItem))
                ToolbarItems.Add(ClearTrainingToolbarItem);
        }
        else if (ToolbarItems.Contains(ClearTrainingToolbarItem))
        {
            ToolbarItems.Remove(ClearTrainingToolbarItem);
        }
    }

    private void UpdateFlowVisibility()
    {
        var isOpenJourney = TrainingFlowToggle.IsToggled;
        var hasSelectedSession = BindingContext is TrainingViewModel viewModel && viewModel.SelectedSession is not null;

        // Show the previous-session list only on the "Open a previous" journey.
        TrainingPreviousFlow.IsVisible = isOpenJourney;

        TrainingFlowTitle.Text = isOpenJourney
            ? "Open a previous training session"
            : "Create a new training session";
        TrainingFlowDescription.Text = isOpenJourney
            ? string.Empty
            : "Enter the class details and add attendees.";
        TrainingDetailsDescription.Text = isOpenJourney
            ? "Review or update the selected session information."
            : "Enter the class information for the new session.";

        // For "Open a previous", details/attendees/documents/review stay hidden until a session has been selected.
        var showDetails = !isOpenJourney || hasSelectedSession;

        TrainingDetailsPanel.IsVisible = showDetails;
        TrainingAttendeesPanel.IsVisible = showDetails;
        TrainingDocumentsPanel.IsVisible = showDetails;
        TrainingReviewPanel.IsVisible = showDetails;
    }

    private void OnAttendeeMemberChanged(object? sender, EventArgs e)
    {
        // Only pickers bound to an attendee are handled; anything else is ignored.
        if (sender is not Picker { BindingContext: TrainingAttendanceEntity attendee } picker)
            return;

        // With no selected index, restore the attendee's current member selection.
        if (picker.SelectedIndex < 0)
        {
            if (!string.IsNullOrWhiteSpace(attendee.MemberId) && BindingContext is TrainingViewModel restoreViewModel)
            {
                // The restore is queued on the Dispatcher rather than run during the picker's own
                // selection change.
                Dispatcher.Dispatch(() =>
                    restoreViewModel.RestoreAttendeeSelection(attendee));
            }
            return;
        }

        var chosen = picker.SelectedItem as MemberEntity;
        if (chosen is null)
        {
            // When SelectedItem is not a MemberEntity, the member is read from ItemsSource at
            // SelectedIndex, with a bounds check against the list count.
            if (picker.ItemsSource is System.Collections.IList list
                && picker.SelectedIndex < list.Count
                && list[picker.SelectedIndex] is MemberEntity viaIndex)
            {
                chosen = viaIndex;
            }
        }

        if (chosen is null)
            return;

        if (BindingContext is TrainingViewModel viewModel)
            viewModel.AssignAttendeeMember(attendee, chosen);
        else
            attendee.SelectedMember = chosen;
    }

    private async void OnSignatureDrawingCompleted(object? sender, EventArgs e)
    {
        // Ignore strokes when the session may not be edited.
        if (BindingContext is not TrainingViewModel vm)
            return;
        if (!vm.Access.RequireEdit(vm.OperationStatus, "change a signature"))
            return;

        if (sender is DrawingView drawingView && drawingView.BindingContext is TrainingAttendanceEntity attendee)
        {
            // Math.Max keeps the image at least 1×1, so a canvas reporting width -1 or 0 still
            // yields size 1; the background is transparent.
            using var image = await DrawingView.GetImageStream(
                drawingView.Lines,
                new Size(Math.Max(1, drawingView.Width), Math.Max(1, drawingView.Height)),
                new SolidColorBrush(Colors.Transparent));

            if (image is not null)
            {
                using var buffer = new MemoryStream();
                await image.CopyToAsync(buffer);
                // The PNG stream is copied into a byte array before both streams are disposed, and
                // the view model receives only the bytes.
                vm.CaptureAttendeeSignature(attendee, buffer.ToArray());
            }
        }
    }
}
