/*
 * Builds the training session form in code and binds every control by property path to the page's
 * viewmodel. The constructor makes the viewmodel the page's BindingContext, so paths such as
 * "Access.CanEdit" or "Session.Course" resolve against it. The paths "Access.CanEdit" and
 * "Access.IsReadOnly" switch editing and the read-only notice on and off. Session fields and the
 * prior-session picker write back two-way, while counts, the attendee list and visibility flags
 * come from viewmodel properties.
 */
namespace CharitySync.Views;

using CharitySync.Data.Entities;
using CharitySync.ViewModels;
using CommunityToolkit.Maui.Converters;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Training session form code-behind. Shows a read-only notice and disables
/// editing and saving when the current access does not allow changes.
/// </summary>
public partial class TrainingView : ContentPage
{

    #region Fields

    /// <summary>
    /// Holds the same instance that the constructor assigns as BindingContext.
    /// </summary>
    private readonly TrainingViewModel viewModel;

    #endregion

    /// <summary>
    /// Initializes the training sheet view and binds it to its viewmodel.
    /// </summary>
    public TrainingView(TrainingViewModel viewModel)
    {
        // Loads the XAML-declared content before any binding context exists, so nothing binds
        // against a null context first.
        InitializeComponent();
        this.viewModel = viewModel;
        // BindingContext is inherited by child elements, so each path binding in
        // BuildSessionSection resolves against this viewmodel once its view sits in the page's
        // tree.
        BindingContext = viewModel;
    }

    /// <summary>
    /// Builds the session header, details and attendee section with its bindings.
    /// </summary>
    private View BuildSessionSection()
    {
        var newSessionButton = new Button { Text = "New Session" };
        // New Session and Clear both run ClearCommand; New Session is shown only while
        // CanStartNewSession is true.
        newSessionButton.SetBinding(Button.CommandProperty, nameof(TrainingViewModel.ClearCommand));
        newSessionButton.SetBinding(VisualElement.IsVisibleProperty, nameof(TrainingViewModel.CanStartNewSession));

        var saveButton = new Button();
        // The label text comes from SaveActionText, so the viewmodel can change the button's
        // wording without this view changing.
        saveButton.SetBinding(Button.TextProperty, nameof(TrainingViewModel.SaveActionText));
        saveButton.SetBinding(Button.CommandProperty, nameof(TrainingViewModel.SaveCommand));
        saveButton.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var clearButton = new Button { Text = "Clear" };
        clearButton.SetBinding(Button.CommandProperty, nameof(TrainingViewModel.ClearCommand));

        var statusView = new ContentView();
        // Binding the BindingContext itself makes anything placed inside this view bind against
        // OperationStatus rather than the viewmodel.
        statusView.SetBinding(BindableObject.BindingContextProperty, nameof(TrainingViewModel.OperationStatus));

        var readOnlyLabel = new Label();
        readOnlyLabel.SetBinding(Label.TextProperty, "Access.ReadOnlyMessage");
        var readOnlyBanner = new Border { Content = readOnlyLabel };
        // The banner shows only while Access.IsReadOnly is true; its text comes from
        // Access.ReadOnlyMessage.
        readOnlyBanner.SetBinding(VisualElement.IsVisibleProperty, "Access.IsReadOnly");

        var priorSessionsPicker = new Picker
        {
            Title = "Prior sessions",
            ItemDisplayBinding = new Binding(nameof(TrainingSessionEntity.Course), BindingMode.TwoWay)
        };
        priorSessionsPicker.SetBinding(Picker.ItemsSourceProperty, nameof(TrainingViewModel.PriorSessions), BindingMode.TwoWay);
        // Choosing an item writes SelectedSession back to the viewmodel.
        priorSessionsPicker.SetBinding(Picker.SelectedItemProperty, nameof(TrainingViewModel.SelectedSession), BindingMode.TwoWay);

        var courseEntry = new Entry { Placeholder = "Course" };
        // This is a nested path, so the entry follows a new Session object only if the viewmodel
        // raises change notification for Session.
        courseEntry.SetBinding(Entry.TextProperty, "Session.Course", BindingMode.TwoWay);
        courseEntry.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var courseErrorLabel = new Label { TextColor = Colors.Red };
        courseErrorLabel.SetBinding(Label.TextProperty, nameof(TrainingViewModel.CourseError), BindingMode.TwoWay);
        // The converter hides the error label when CourseError is null or empty and shows it when
        // it holds text.
        courseErrorLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(TrainingViewModel.CourseError), BindingMode.TwoWay, new IsStringNotNullOrEmptyConverter());

        var datePicker = new DatePicker();
        datePicker.SetBinding(DatePicker.DateProperty, "Session.Date", BindingMode.TwoWay);
        datePicker.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var instructorEntry = new Entry { Placeholder = "Instructor" };
        instructorEntry.SetBinding(Entry.TextProperty, "Session.Instructor", BindingMode.TwoWay);
        instructorEntry.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var classHoursEntry = new Entry { Placeholder = "Total class hours", Keyboard = Keyboard.Numeric };
        // The numeric keyboard only shapes on-screen input; the value still reaches the viewmodel
        // as text through TotalClassHoursText, not as a Session field.
        classHoursEntry.SetBinding(Entry.TextProperty, nameof(TrainingViewModel.TotalClassHoursText), BindingMode.TwoWay);
        classHoursEntry.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var certIssuedEntry = new Entry { Placeholder = "Certificate issued" };
        certIssuedEntry.SetBinding(Entry.TextProperty, "Session.CertIssued", BindingMode.TwoWay);
        certIssuedEntry.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var locationEntry = new Entry { Placeholder = "Location" };
        locationEntry.SetBinding(Entry.TextProperty, "Session.Location", BindingMode.TwoWay);
        locationEntry.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var addRowButton = new Button { Text = "Add Row" };
        addRowButton.SetBinding(Button.CommandProperty, nameof(TrainingViewModel.AddRowCommand));
        addRowButton.SetBinding(VisualElement.IsEnabledProperty, "Access.CanEdit");

        var attendeeCountLabel = new Label();
        // stringFormat wraps the count, so an AttendeeCount of 3 displays "Attendees: 3".
        attendeeCountLabel.SetBinding(Label.TextProperty, nameof(TrainingViewModel.AttendeeCount), stringFormat: "Attendees: {0}");

        var assignedCountLabel = new Label();
        assignedCountLabel.SetBinding(Label.TextProperty, nameof(TrainingViewModel.AssignedAttendeeCount), stringFormat: "Assigned: {0}");

        var noAttendeesLabel = new Label { Text = "No attendees yet." };
        // The empty-state label follows HasNoAttendees, while the list's visibility is worked out
        // separately from Attendees below.
        noAttendeesLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(TrainingViewModel.HasNoAttendees));

        var attendeesList = new CollectionView();
        attendeesList.SetBinding(ItemsView.ItemsSourceProperty, nameof(TrainingViewModel.Attendees), BindingMode.TwoWay);
        // The list converter shows the list only when Attendees is non-null and has at least one
        // item.
        attendeesList.SetBinding(VisualElement.IsVisibleProperty, nameof(TrainingViewModel.Attendees), BindingMode.TwoWay, new IsListNotNullOrEmptyConverter());

        var uploadButton = new Button { Text = "Upload Document" };
        uploadButton.SetBinding(Button.CommandProperty, nameof(TrainingViewModel.UploadDocumentCommand));
        // Upload is gated by HasSavedSession, not by Access.CanEdit, so it depends on whether the
        // session has been saved.
        uploadButton.SetBinding(VisualElement.IsEnabledProperty, nameof(TrainingViewModel.HasSavedSession), BindingMode.TwoWay);

        // Children stack top to bottom in this order, with 8 units between rows.
        return new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new HorizontalStackLayout { Spacing = 8, Children = { newSessionButton, saveButton, clearButton } },
                statusView,
                readOnlyBanner,
                priorSessionsPicker,
                courseEntry,
                courseErrorLabel,
                datePicker,
                instructorEntry,
                classHoursEntry,
                certIssuedEntry,
                locationEntry,
                addRowButton,
                new HorizontalStackLayout { Spacing = 8, Children = { attendeeCountLabel, assignedCountLabel } },
                noAttendeesLabel,
                attendeesList,
                uploadButton
            }
        };
    }

}
