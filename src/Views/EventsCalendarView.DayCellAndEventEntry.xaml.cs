/*
 * Builds calendar pieces: a day record with optional date and events, and a factory for tappable
 * labels that read a CalendarEventItem from their binding context.
 */
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

namespace CharitySync.Views;

public partial class EventsCalendarView : ContentPage
{
    private sealed record DayCell(DateTime? Date, List<CalendarEventItem>? Events);

    private static View CreateEventEntry()
    {
        var label = new Label();
        label.SetBinding(Label.TextProperty, static (CalendarEventItem item) => item.Display);

        var tap = new TapGestureRecognizer();
        // The parameter is the whole item, so a tap hands that item to any command attached.
        tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, static (CalendarEventItem item) => item);
        label.GestureRecognizers.Add(tap);

        return label;
    }
}
