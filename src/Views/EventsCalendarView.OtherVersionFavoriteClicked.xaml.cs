/*
 * Handles a favorite tap on the calendar page by refetching the organization's requests, flipping
 * the matching one's favorite flag in a copy, calling the backend, then passing the copy to the
 * view model and showing a snackbar.
 */
using CharitySync.Services;
using Microsoft.Maui.Controls;
using System.Runtime.CompilerServices;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class EventsCalendarView : ContentPage
{
    private async void OnFavoriteClicked(object? sender, EventArgs e)
    {
        // Taps from controls whose binding context is not a CalendarEventItem are ignored.
        if (sender is BindableObject { BindingContext: CalendarEventItem item })
        {
            // If no fetched request matches item.RequestId, First throws and the catch below logs
            // it.
            try
            {
                // 1. Get the request from the backend
                var request = (await _api.GetCharacterBirthdayRequestsForOrgAsync(OrgId)).First(r => r.RequestId == item.RequestId);

                // 2. Update the details
                var updatedRequest = request with
                {
                    IsFavorite = !request.IsFavorite
                };

                // 3. Update backend
                await _api.UpdateRequestAsync(request.RequestId, request.Organization.OrganizationId);

                // 4. Update UI (The "Atomic Swap")
                await CalendarVm.UpdateFavoriteStatusAsync(updatedRequest);

                // 5. Feedback
                string feedback = updatedRequest.IsFavorite ? "Added to favorites" : "Removed from favorites";
                // The text follows the flipped flag, so a request that was not a favorite shows
                // "Added to favorites".
                await _snackbar.ShowAsync(feedback);
            }
            catch (Exception ex)
            {
                // Failures are only written to debug output; the user sees no message.
                System.Diagnostics.Debug.WriteLine($"[Favorite Error]: {ex.Message}");
            }
        }
    }
}
