using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class EventsCalendarView : ContentPage
{
    // Item template for a calendar event: its display text and its start time
    internal static DataTemplate CreateEventItemTemplate() => new(() =>
    {
        var displayLabel = new Label();
        displayLabel.SetBinding(Label.TextProperty, static (CalendarEventItem item) => item.Display);

        var startLabel = new Label();
        // No StringFormat is set, so the start time shows in its default text form.
        startLabel.SetBinding(Label.TextProperty, static (CalendarEventItem item) => item.Instance.Start);

        // Each item gets its own fresh labels, with the display text above the start time.
        return new VerticalStackLayout { Children = { displayLabel, startLabel } };
    });
}
