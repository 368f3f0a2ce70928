/*
 * Builds the minutes editing screen in code as one vertical stack of controls, all bound by
 * property path to the page's inherited binding context, so no state lives in the views. Edit
 * rights come from the Access object: several controls bind IsEnabled to Access.CanEdit, and a
 * banner shows Access.ReadOnlyMessage while Access.IsReadOnly is true. The group, meeting,
 * revision and template pickers bind their selection two-way, so user choices are written back to
 * the context. Error labels hide themselves when their message is null or empty.
 */
using CommunityToolkit.Maui.Converters;

namespace CharitySync.Views;

public partial class MinutesPage : ContentPage
{
    /// <summary>
    /// Each call creates a fresh control tree, and nothing is attached until the caller places the
    /// returned view.
    /// </summary>
    private View BuildMinutesLayout()
    {
        // One converter instance serves both error-label visibility bindings. It returns true only
        // for a non-empty string, so a null or "" error hides the label.
        var hasText = new IsStringNotNullOrEmptyConverter();

        var primaryButton = new Button();
        primaryButton.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var secondaryButton = new Button();
        secondaryButton.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var clearButton = new Button();
        // This button has no Access.CanEdit binding, so its enabled state comes only from the
        // bound command.
        clearButton.SetBinding(Button.CommandProperty, "ClearEntryCommand");

        var statusView = new ContentView();
        // Replacing this view's BindingContext makes any bindings inside it resolve against
        // OperationStatus, not the page context.
        statusView.SetBinding(BindableObject.BindingContextProperty, "OperationStatus");

        var readOnlyLabel = new Label();
        readOnlyLabel.SetBinding(Label.TextProperty, "Access.ReadOnlyMessage");
        var readOnlyBanner = new Border { Content = readOnlyLabel };
        readOnlyBanner.SetBinding(VisualElement.IsVisibleProperty, "Access.IsReadOnly");

        // ItemDisplayBinding chooses each item's shown text from GroupName. The two-way
        // SelectedItem binding pushes the user's pick into SelectedGroup.
        var groupPicker = new Picker { ItemDisplayBinding = new Binding("GroupName") };
        groupPicker.SetBinding(Picker.ItemsSourceProperty, "Groups");
        groupPicker.SetBinding(Picker.SelectedItemProperty, "SelectedGroup", BindingMode.TwoWay);

        var groupErrorLabel = new Label();
        groupErrorLabel.SetBinding(Label.TextProperty, "GroupError");
        // For example, a GroupError of "Required" shows the label, while null hides it.
        groupErrorLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("GroupError", converter: hasText));

        var meetingNameEntry = new Entry();
        meetingNameEntry.SetBinding(Entry.TextProperty, "MeetingName", BindingMode.TwoWay);
        meetingNameEntry.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var meetingDatePicker = new DatePicker();
        meetingDatePicker.SetBinding(DatePicker.DateProperty, "MeetingDate", BindingMode.TwoWay);
        meetingDatePicker.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var meetingButton = new Button();
        meetingButton.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var meetingPicker = new Picker { ItemDisplayBinding = new Binding("DisplayText") };
        meetingPicker.SetBinding(Picker.ItemsSourceProperty, "Meetings");
        meetingPicker.SetBinding(Picker.SelectedItemProperty, "SelectedMeeting", BindingMode.TwoWay);

        // Revisions are listed by their CreatedUtc value, turned into text by the binding.
        var revisionPicker = new Picker { ItemDisplayBinding = new Binding("CreatedUtc") };
        revisionPicker.SetBinding(Picker.ItemsSourceProperty, "Revisions");
        revisionPicker.SetBinding(Picker.SelectedItemProperty, "SelectedRevision", BindingMode.TwoWay);

        var meetingErrorLabel = new Label();
        meetingErrorLabel.SetBinding(Label.TextProperty, "MeetingError");
        meetingErrorLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("MeetingError", converter: hasText));

        var revisionButton = new Button();
        revisionButton.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var templatePicker = new Picker { ItemDisplayBinding = new Binding("Name") };
        templatePicker.SetBinding(Picker.ItemsSourceProperty, "Templates");
        templatePicker.SetBinding(Picker.SelectedItemProperty, "SelectedTemplate", BindingMode.TwoWay);

        var loadTemplateButton = new Button();
        loadTemplateButton.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");
        // Loading a template is bound to LoadSelectedTemplateCommand, so the load depends on
        // whatever SelectedTemplate the picker above has set.
        loadTemplateButton.SetBinding(Button.CommandProperty, "LoadSelectedTemplateCommand");

        var diffSummaryLabel = new Label();
        diffSummaryLabel.SetBinding(Label.TextProperty, "CurrentDiffSummary");

        // The order of Children sets the top-to-bottom display order on screen.
        return new VerticalStackLayout
        {
            Children =
            {
                new HorizontalStackLayout { Children = { primaryButton, secondaryButton, clearButton } },
                statusView,
                readOnlyBanner,
                groupPicker,
                groupErrorLabel,
                meetingNameEntry,
                meetingDatePicker,
                meetingButton,
                meetingPicker,
                revisionPicker,
                meetingErrorLabel,
                revisionButton,
                templatePicker,
                loadTemplateButton,
                diffSummaryLabel,
            },
        };
    }
}
