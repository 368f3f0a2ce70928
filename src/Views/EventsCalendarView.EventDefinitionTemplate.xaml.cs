/*
 * Builds a template that lays out an event definition's name and recurrence summary as editable
 * fields, with its next occurrence as read-only text.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Views;

public partial class EventsCalendarView : ContentPage
{
    /// <summary>
    /// The factory runs once per templated item, so each item gets its own controls.
    /// </summary>
    private static DataTemplate CreateEventDefinitionTemplate() => new(() =>
    {
        var nameEntry = new Entry();
        nameEntry.SetBinding(Entry.TextProperty, static (EventDefinitionEntity e) => e.Name, BindingMode.TwoWay);

        var nextOccurrenceLabel = new Label();
        // No format is given, so the raw UTC value is shown.
        nextOccurrenceLabel.SetBinding(Label.TextProperty, static (EventDefinitionEntity e) => e.NextOccurrenceUtc);

        var recurrenceEntry = new Entry();
        recurrenceEntry.SetBinding(Entry.TextProperty, static (EventDefinitionEntity e) => e.RecurrenceSummary, BindingMode.TwoWay);

        return new VerticalStackLayout
        {
            Children = { nameEntry, nextOccurrenceLabel, recurrenceEntry }
        };
    });
}
