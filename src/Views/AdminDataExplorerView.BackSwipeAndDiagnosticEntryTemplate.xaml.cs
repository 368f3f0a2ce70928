/*
 * Adds two pieces to the admin data explorer page: a handler that leaves the page on a rightward
 * swipe, and a factory for the item template that lays out one diagnostic entry as a vertical
 * stack of labels.
 */
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    // Swipe right to navigate back (standardized UX pattern)
    private async void OnBackSwipe(object? sender, SwipedEventArgs e)
    {
        // Other swipe directions do nothing; the leading triple slash makes the route absolute, so
        // Shell replaces the navigation stack instead of pushing onto it.
        if (e.Direction == SwipeDirection.Right)
            await Shell.Current.GoToAsync("///DasboardPage?Message=Welcome%20back");
    }

    // Item layout for a diagnostic log entry
    private static DataTemplate CreateDiagnosticEntryTemplate() => new(() =>
    {
        var category = new Label();
        // These typed bindings assume each item's binding context is an
        // ApplicationDiagnosticEntry.
        category.SetBinding(Label.TextProperty, static (ApplicationDiagnosticEntry entry) => entry.Category);

        var level = new Label();
        level.SetBinding(Label.TextProperty, static (ApplicationDiagnosticEntry entry) => entry.Level);

        var timestamp = new Label();
        timestamp.SetBinding(Label.TextProperty, static (ApplicationDiagnosticEntry entry) => entry.LocalTimestamp);

        var message = new Label();
        message.SetBinding(Label.TextProperty, static (ApplicationDiagnosticEntry entry) => entry.Message);

        var exception = new Label();
        exception.SetBinding(Label.TextProperty, static (ApplicationDiagnosticEntry entry) => entry.Exception);
        // The exception label is visible only while HasException is true, so entries without an
        // exception take no row.
        exception.SetBinding(IsVisibleProperty, static (ApplicationDiagnosticEntry entry) => entry.HasException);

        // Child order sets the display order from top to bottom.
        return new VerticalStackLayout
        {
            Children = { category, level, timestamp, message, exception }
        };
    });
}
