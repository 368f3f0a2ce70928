/*
 * Holds one attendance record for a modal, with commands that clear its signature or close the
 * modal.
 */
using CharitySync.Data.Entities;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public class AttendanceModalViewModel
{
    public TrainingAttendanceEntity Attendee { get; set; } = new TrainingAttendanceEntity();

    /// <summary>
    /// Raised after SignaturePath is nulled, so the view can also clear the signature it has drawn.
    /// </summary>
    public event Action? ClearSignatureRequested;

    public Command ClearSignatureCommand { get; }
    public Command SaveAttendeeCommand { get; }
    public Command CancelCommand { get; }

    public AttendanceModalViewModel()
    {
        ClearSignatureCommand = new Command(() =>
        {
            Attendee.SignaturePath = null; 
            ClearSignatureRequested?.Invoke();
        });

        SaveAttendeeCommand = new Command(async () =>
        {
            await AppPage.Current.Navigation.PopModalAsync();
        });

        // Cancelling only closes the modal and does not revert edits already made to Attendee.
        CancelCommand = new Command(async () =>
        {
            await AppPage.Current.Navigation.PopModalAsync();
        });
    }
}
