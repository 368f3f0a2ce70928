/*
 * Builds the events-calendar page's controls in code: editor action buttons, a wide one-row
 * toolbar, a narrow two-row toolbar, a status area and the event editor panel. Each method creates
 * MAUI controls and binds them to EventsCalendarViewModel members through paths without an
 * explicit source, so they resolve against whatever BindingContext the returned view inherits. The
 * controls keep no state of their own, and commands, captions, selection and visibility all come
 * from the view model. Paths written as nameof are compiler-checked, while dotted strings such as
 * "Access.CanEdit" are not, so renaming those view model members breaks those bindings without a
 * build error.
 */
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class EventsCalendarView
{
    /// <summary>
    /// Returns one row of four buttons. Clear and Cancel are both bound to ClearEntryCommand and so
    /// do the same thing. Only Save and Delete also bind IsEnabled to Access.CanEdit, so Clear and
    /// Cancel depend on their command alone.
    /// </summary>
    private View CreateEditorActions()
    {
        Button clearButton = new() { Text = "Clear" };
        clearButton.SetBinding(Button.CommandProperty, nameof(EventsCalendarViewModel.ClearEntryCommand));

        Button saveButton = new();
        // The caption comes from SaveActionText ("Save" for a new event, "Update" for the selected
        // one), so a single button covers the save action in whatever wording the view model supplies.
        saveButton.SetBinding(Button.TextProperty, nameof(EventsCalendarViewModel.SaveActionText));
        saveButton.SetBinding(Button.CommandProperty, nameof(EventsCalendarViewModel.SaveDefinitionCommand));
        // The dotted path goes through the view model's Access object to reach CanEdit, so a
        // change to Access.CanEdit enables or disables this button.
        saveButton.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        Button deleteButton = new() { Text = "Delete" };
        deleteButton.SetBinding(Button.CommandProperty, nameof(EventsCalendarViewModel.DeleteDefinitionCommand));
        deleteButton.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        Button cancelButton = new() { Text = "Cancel" };
        cancelButton.SetBinding(Button.CommandProperty, nameof(EventsCalendarViewModel.ClearEntryCommand));

        return new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { clearButton, saveButton, deleteButton, cancelButton }
        };
    }

    /// <summary>
    /// Lays out every calendar control in a single horizontal row: the Events, Calendar and Split
    /// mode buttons, the view-mode picker, previous and next navigation around the header text, and
    /// New event.
    /// </summary>
    private View CreateWideToolbar()
    {
        Button eventsButton = new() { Text = "Events" };
        eventsButton.SetBinding(Button.CommandProperty, nameof(EventsCalendarViewModel.ShowEventsCommand));

        Button calendarButton = new() { Text = "Calendar" };
        calendarButton.SetBinding(Button.CommandProperty, nameof(EventsCalendarViewModel.ShowCalendarCommand));

        Button splitButton = new() { Text = "Split" };
        splitButton.SetBinding(Button.CommandProperty, nameof(EventsCalendarViewModel.ShowSplitCommand));

        // The items are every value of the CalendarViewMode enum. The two-way SelectedItem binding
        // writes the chosen value to ViewMode and reselects the item when ViewMode changes in the
        // view model.
        Picker viewModePicker = new() { AutomationId = "CalendarViewModePicker", ItemsSource = Enum.GetValues<CalendarViewMode>() };
        viewModePicker.SetBinding(Picker.SelectedItemProperty, nameof(EventsCalendarViewModel.ViewMode), BindingMode.TwoWay);

        Button prevButton = new() { Text = "<" };
        prevButton.SetBinding(Button.CommandProperty, nameof(EventsCalendarViewModel.PrevCommand));

        // Centred vertically so the header text lines up with the taller buttons beside it in the
        // row.
        Label headerLabel = new() { VerticalTextAlignment = TextAlignment.Center };
        headerLabel.SetBinding(Label.TextProperty, nameof(EventsCalendarViewModel.DisplayHeader));

        Button nextButton = new() { Text = ">" };
        nextButton.SetBinding(Button.CommandProperty, nameof(EventsCalendarViewModel.NextCommand));

        Button newEventButton = new() { Text = "New event" };
        newEventButton.SetBinding(Button.CommandProperty, nameof(EventsCalendarViewModel.NewEventCommand));
        newEventButton.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        return new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                eventsButton,
                calendarButton,
                splitButton,
                viewModePicker,
                prevButton,
                headerLabel,
                nextButton,
                newEventButton
            }
        };
    }

    /// <summary>
    /// Splits the toolbar into two stacked rows. Navigation and the header come first, then the
    /// Events, Calendar and New event buttons. There is no Split button or view-mode picker, so
    /// those modes can't be chosen from this layout.
    /// </summary>
    private View CreateNarrowToolbar()
    {
        Button prevButton = new() { Text = "<" };
        prevButton.SetBinding(Button.CommandProperty, nameof(EventsCalendarViewModel.PrevCommand));

        Label headerLabel = new() { VerticalTextAlignment = TextAlignment.Center };
        headerLabel.SetBinding(Label.TextProperty, nameof(EventsCalendarViewModel.DisplayHeader));

        Button nextButton = new() { Text = ">" };
        nextButton.SetBinding(Button.CommandProperty, nameof(EventsCalendarViewModel.NextCommand));

        Button eventsButton = new() { Text = "Events" };
        eventsButton.SetBinding(Button.CommandProperty, nameof(EventsCalendarViewModel.ShowEventsCommand));

        Button calendarButton = new() { Text = "Calendar" };
        calendarButton.SetBinding(Button.CommandProperty, nameof(EventsCalendarViewModel.ShowCalendarCommand));

        Button newEventButton = new() { Text = "New event" };
        newEventButton.SetBinding(Button.CommandProperty, nameof(EventsCalendarViewModel.NewEventCommand));
        newEventButton.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        return new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new HorizontalStackLayout { Spacing = 8, Children = { prevButton, headerLabel, nextButton } },
                new HorizontalStackLayout { Spacing = 8, Children = { eventsButton, calendarButton, newEventButton } }
            }
        };
    }

    private View CreateStatusArea()
    {
        ContentView statusView = new();
        // Binding BindingContext to OperationStatus changes what this ContentView inherits, so any
        // binding inside it resolves against the status object rather than the page's view model.
        statusView.SetBinding(BindableObject.BindingContextProperty, nameof(EventsCalendarViewModel.OperationStatus));

        Label readOnlyLabel = new();
        readOnlyLabel.SetBinding(Label.TextProperty, "Access.ReadOnlyMessage");

        Border readOnlyBanner = new() { Content = readOnlyLabel };
        // The banner appears only while Access.IsReadOnly is true, and it shows the text from
        // Access.ReadOnlyMessage.
        readOnlyBanner.SetBinding(VisualElement.IsVisibleProperty, "Access.IsReadOnly");

        return new VerticalStackLayout
        {
            Spacing = 4,
            Children = { statusView, readOnlyBanner }
        };
    }

    private View CreateEditorPanel()
    {
        // Single selection means at most one definition is selected at a time.
        CollectionView definitionsView = new() { AutomationId = "EventDefinitionsList", SelectionMode = SelectionMode.Single, ItemTemplate = CreateEventDefinitionTemplate() };
        definitionsView.SetBinding(ItemsView.ItemsSourceProperty, nameof(EventsCalendarViewModel.EventDefinitions));
        // Two-way binding: tapping a row writes SelectedDefinition, and setting SelectedDefinition
        // in the view model highlights the matching row.
        definitionsView.SetBinding(SelectableItemsView.SelectedItemProperty, nameof(EventsCalendarViewModel.SelectedDefinition), BindingMode.TwoWay);

        Entry nameEntry = new() { Placeholder = "Event name", AutomationId = "EventNameEntry" };
        // Only the name entry binds IsEnabled to Access.CanEdit. The date, time, all-day and
        // duration controls below it have no such binding.
        nameEntry.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");
        nameEntry.SetBinding(Entry.TextProperty, nameof(EventsCalendarViewModel.EditingName), BindingMode.TwoWay);

        DatePicker datePicker = new();
        datePicker.SetBinding(DatePicker.DateProperty, nameof(EventsCalendarViewModel.EditorDate), BindingMode.TwoWay);

        CheckBox allDayCheckBox = new();
        // The CheckBox and the Switch below both bind two-way to EditorAllDay, so either control
        // can set the all-day flag.
        allDayCheckBox.SetBinding(CheckBox.IsCheckedProperty, nameof(EventsCalendarViewModel.EditorAllDay), BindingMode.TwoWay);

        TimePicker startTimePicker = new();
        startTimePicker.SetBinding(TimePicker.TimeProperty, nameof(EventsCalendarViewModel.EditorStartTime), BindingMode.TwoWay);

        Switch allDaySwitch = new();
        allDaySwitch.SetBinding(Switch.IsToggledProperty, nameof(EventsCalendarViewModel.EditorAllDay), BindingMode.TwoWay);

        Label allDayLabel = new() { Text = "All day" };
        // The "All day" caption is shown only while EditorAllDay is true.
        allDayLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(EventsCalendarViewModel.EditorAllDay));

        Picker durationPicker = new() { Title = "Duration (minutes)" };
        durationPicker.SetBinding(Picker.ItemsSourceProperty, nameof(EventsCalendarViewModel.DurationOptions));
        // The picker selects the DurationOptions item that matches EditorDurationMinutes. A value
        // missing from that list leaves the picker with no visible selection.
        durationPicker.SetBinding(Picker.SelectedItemProperty, nameof(EventsCalendarViewModel.EditorDurationMinutes), BindingMode.TwoWay);

        VerticalStackLayout leftPane = new()
        {
            Spacing = 8,
            Children =
            {
                definitionsView,
                nameEntry,
                datePicker,
                new HorizontalStackLayout { Spacing = 8, Children = { allDayCheckBox, startTimePicker } },
                new HorizontalStackLayout { Spacing = 8, Children = { allDaySwitch, allDayLabel } },
                durationPicker
            }
        };
        // One binding on LeftVisible shows or hides the definitions list and all editor fields
        // together.
        leftPane.SetBinding(VisualElement.IsVisibleProperty, nameof(EventsCalendarViewModel.LeftVisible));

        return leftPane;
    }
}
