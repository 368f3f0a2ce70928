/*
 * Builds the attendance page entirely in code, with no markup, by creating each control and
 * binding it through typed lambdas to an AttendanceViewModel, which must be the page's
 * BindingContext. The constructor adds a Save toolbar item and wraps the meeting section in a
 * scroll view. BuildMeetingSection stacks the controls for group, meeting name, date, recurrence
 * and meeting choice, then a check-in panel. Whether controls are editable and visible is driven
 * by view model flags such as Access.CanEdit, IsMeetingEditable, HasActiveCheckIn and
 * IsMeetingLoaded, rather than by logic on the page.
 */
using CharitySync.Data.Entities;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class AttendanceView : ContentPage
{
	public AttendanceView()
	{
		var saveItem = new ToolbarItem { Text = "Save" };
		// Because CommandProperty is set, MAUI also combines the command's CanExecute with the
		// IsEnabled binding below, so Save is usable only when both allow it.
		saveItem.SetBinding(MenuItem.CommandProperty, static (AttendanceViewModel vm) => vm.SaveAttendanceCommand);
		saveItem.SetBinding(MenuItem.IsEnabledProperty, static (AttendanceViewModel vm) => vm.Access.CanEdit);
		ToolbarItems.Add(saveItem);

		// The ScrollView keeps the lower controls reachable on short screens, since the stack
		// grows as the check-in panel appears.
		Content = new ScrollView { Content = BuildMeetingSection() };
	}

	private View BuildMeetingSection()
	{
		var clearButton = new Button { Text = "Clear" };
		// This button gets no IsEnabled binding, so its enabled state comes only from the
		// command's CanExecute.
		clearButton.SetBinding(Button.CommandProperty, static (AttendanceViewModel vm) => vm.ClearMeetingCommand);

		var statusView = new ContentView();
		// Binding BindingContext rather than a display property scopes any bindings inside this
		// view to the OperationStatus object.
		statusView.SetBinding(BindingContextProperty, static (AttendanceViewModel vm) => vm.OperationStatus);

		var readOnlyLabel = new Label();
		readOnlyLabel.SetBinding(Label.TextProperty, static (AttendanceViewModel vm) => vm.Access.ReadOnlyMessage);
		var readOnlyBanner = new Border { Content = readOnlyLabel };
		readOnlyBanner.SetBinding(IsVisibleProperty, static (AttendanceViewModel vm) => vm.Access.IsReadOnly);

		var groupPicker = new Picker
		{
			Title = "Group",
			ItemDisplayBinding = BindingBase.Create(static (GroupEntity g) => g.GroupName)
		};
		groupPicker.SetBinding(Picker.ItemsSourceProperty, static (AttendanceViewModel vm) => vm.Groups);
		// Picker.SelectedItem binds two-way by default, so a user's choice writes back into
		// SelectedGroup.
		groupPicker.SetBinding(Picker.SelectedItemProperty, static (AttendanceViewModel vm) => vm.SelectedGroup);

		var groupErrorLabel = new Label();
		groupErrorLabel.SetBinding(Label.TextProperty, static (AttendanceViewModel vm) => vm.GroupError);

		var meetingNameEntry = new Entry { Placeholder = "Meeting name" };
		meetingNameEntry.SetBinding(Entry.TextProperty, static (AttendanceViewModel vm) => vm.MeetingName);
		meetingNameEntry.SetBinding(IsEnabledProperty, static (AttendanceViewModel vm) => vm.Access.CanEdit);

		var meetingNameErrorLabel = new Label();
		meetingNameErrorLabel.SetBinding(Label.TextProperty, static (AttendanceViewModel vm) => vm.MeetingNameError);

		var meetingDatePicker = new DatePicker();
		meetingDatePicker.SetBinding(DatePicker.DateProperty, static (AttendanceViewModel vm) => vm.MeetingDateTime);
		// The picker needs IsMeetingEditable here and also CanEdit on its parent row, because a
		// disabled parent disables its children; for example, CanEdit true with IsMeetingEditable
		// false still leaves the date locked.
		meetingDatePicker.SetBinding(IsEnabledProperty, static (AttendanceViewModel vm) => vm.IsMeetingEditable);
		var meetingDateRow = new ContentView { Content = meetingDatePicker };
		meetingDateRow.SetBinding(IsEnabledProperty, static (AttendanceViewModel vm) => vm.Access.CanEdit);

		var meetingDateErrorLabel = new Label();
		meetingDateErrorLabel.SetBinding(Label.TextProperty, static (AttendanceViewModel vm) => vm.MeetingDateError);

		var recurrencePicker = new Picker { Title = "Recurrence" };
		recurrencePicker.SetBinding(Picker.ItemsSourceProperty, static (AttendanceViewModel vm) => vm.RecurrenceOptions);
		recurrencePicker.SetBinding(Picker.SelectedItemProperty, static (AttendanceViewModel vm) => vm.SelectedRecurrence);
		recurrencePicker.SetBinding(IsEnabledProperty, static (AttendanceViewModel vm) => vm.Access.CanEdit);

		var createOrLoadButton = new Button { Text = "Create or load meeting" };
		createOrLoadButton.SetBinding(Button.CommandProperty, static (AttendanceViewModel vm) => vm.CreateOrLoadMeetingCommand);
		createOrLoadButton.SetBinding(IsEnabledProperty, static (AttendanceViewModel vm) => vm.Access.CanEdit);

		var meetingPicker = new Picker
		{
			Title = "Meeting",
			ItemDisplayBinding = BindingBase.Create(static (MeetingEntity m) => m.DisplayText)
		};
		meetingPicker.SetBinding(Picker.ItemsSourceProperty, static (AttendanceViewModel vm) => vm.Meetings);
		meetingPicker.SetBinding(Picker.SelectedItemProperty, static (AttendanceViewModel vm) => vm.SelectedMeeting);

		var createCheckInButton = new Button { Text = "Start check-in" };
		createCheckInButton.SetBinding(Button.CommandProperty, static (AttendanceViewModel vm) => vm.CreateMemberCheckInCommand);
		createCheckInButton.SetBinding(IsEnabledProperty, static (AttendanceViewModel vm) => vm.Access.CanEdit);

		var copyNfcLinkButton = new Button { Text = "Copy NFC link" };
		copyNfcLinkButton.SetBinding(Button.CommandProperty, static (AttendanceViewModel vm) => vm.CopyNfcCheckInLinkCommand);
		// The NFC and QR actions depend on HasActiveCheckIn rather than CanEdit, so they stay
		// usable whenever a check-in exists.
		copyNfcLinkButton.SetBinding(IsEnabledProperty, static (AttendanceViewModel vm) => vm.HasActiveCheckIn);

		var exportQrButton = new Button { Text = "Export QR code" };
		exportQrButton.SetBinding(Button.CommandProperty, static (AttendanceViewModel vm) => vm.ExportCheckInQrCommand);
		exportQrButton.SetBinding(IsEnabledProperty, static (AttendanceViewModel vm) => vm.HasActiveCheckIn);

		var checkInStatusLabel = new Label();
		checkInStatusLabel.SetBinding(Label.TextProperty, static (AttendanceViewModel vm) => vm.CheckInStatus);

		var checkInQrImage = new Image();
		checkInQrImage.SetBinding(IsVisibleProperty, static (AttendanceViewModel vm) => vm.HasActiveCheckIn);
		// The image is hidden while no check-in is active, so an unset CheckInQrImage never
		// occupies space.
		checkInQrImage.SetBinding(Image.SourceProperty, static (AttendanceViewModel vm) => vm.CheckInQrImage);

		var checkInCodeLabel = new Label();
		checkInCodeLabel.SetBinding(Label.TextProperty, static (AttendanceViewModel vm) => vm.CheckInCode);

		var checkInPanel = new VerticalStackLayout
		{
			createCheckInButton,
			copyNfcLinkButton,
			exportQrButton,
			checkInStatusLabel,
			checkInQrImage,
			checkInCodeLabel
		};
		// Hiding the whole panel until IsMeetingLoaded is true means the inner enable rules only
		// matter once a meeting has been loaded.
		checkInPanel.SetBinding(IsVisibleProperty, static (AttendanceViewModel vm) => vm.IsMeetingLoaded);

		// Child order sets the top-to-bottom layout, which places each error label directly under
		// the input it reports on.
		return new VerticalStackLayout
		{
			clearButton,
			statusView,
			readOnlyBanner,
			groupPicker,
			groupErrorLabel,
			meetingNameEntry,
			meetingNameErrorLabel,
			meetingDateRow,
			meetingDateErrorLabel,
			recurrencePicker,
			createOrLoadButton,
			meetingPicker,
			checkInPanel
		};
	}
}
