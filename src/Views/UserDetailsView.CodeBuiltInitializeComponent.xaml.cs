/*
 * Builds the profile page in code as a scrolling stack of cards holding entries, pickers, a
 * household checkbox and two item lists. Each control binds by property path to the page's binding
 * context. Most colors are set as dynamic resources keyed into the shared color dictionary, so
 * they update when a key's value changes. Small static helpers build each repeated control shape.
 * Error labels instead read two fixed colors once through FindColor while InitializeComponent
 * runs.
 */
using CharitySync.Views.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Converters;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace CharitySync.Views
{
	public partial class UserDetailsView : ContentPage
	{
		private void InitializeComponent()
		{
			Title = "My Profile";
			SetValue(SafeAreaEdgesProperty, new SafeAreaEdgesTypeConverter().ConvertFromInvariantString("All"));
			SetDynamicResource(BackgroundColorProperty, "MembersPaneBackground");

			var refreshItem = new ToolbarItem { Text = "Refresh" };
			refreshItem.SetBinding(MenuItem.CommandProperty, "RefreshCommand");
			ToolbarItems.Add(refreshItem);

			var saveItem = new ToolbarItem { Text = "Save", Order = ToolbarItemOrder.Primary, Priority = 0 };
			saveItem.SetBinding(MenuItem.CommandProperty, "SaveCommand");
			ToolbarItems.Add(saveItem);

			var scrollView = new ScrollView();
			scrollView.SetValue(ScrollView.SafeAreaEdgesProperty, new SafeAreaEdgesTypeConverter().ConvertFromInvariantString("SoftInput"));

			var mainStack = new VerticalStackLayout
			{
				Spacing = 16,
				Padding = DeviceInfo.Current.Idiom == DeviceIdiom.Phone ? new Thickness(12, 16, 12, 32) : new Thickness(16),
			};

			// Header
			var headerStack = new VerticalStackLayout();
			var pageTitle = new Label { Text = "My Profile", FontSize = 28, FontAttributes = FontAttributes.Bold };
			pageTitle.SetDynamicResource(Label.TextColorProperty, "MembersTextColor");
			headerStack.Children.Add(pageTitle);
			var pageSubtitle = new Label { Text = "Update your contact details and review the donations available to your account." };
			pageSubtitle.SetDynamicResource(Label.TextColorProperty, "MembersSecondaryTextColor");
			headerStack.Children.Add(pageSubtitle);
			var headerGrid = new Grid();
			headerGrid.Children.Add(headerStack);
			mainStack.Children.Add(headerGrid);

			var statusView = new OperationStatusView();
			statusView.SetBinding(BindingContextProperty, "OperationStatus");
			mainStack.Children.Add(statusView);

			// Personal information
			var personalStack = new VerticalStackLayout { Spacing = 12 };
			personalStack.Children.Add(CreateSectionTitle("Personal information"));

			var personalFields = new FlexLayout
			{
				Direction = FlexDirection.Row,
				Wrap = FlexWrap.Wrap,
				JustifyContent = FlexJustify.Start,
				AlignItems = FlexAlignItems.Start,
			};

			var firstNameField = CreateFlexField(280, new Thickness(0, 0, 12, 10));
			firstNameField.Children.Add(CreateCaption("First name", "MembersSecondaryTextColor"));
			firstNameField.Children.Add(CreateEntry("FirstName"));
			firstNameField.Children.Add(CreateErrorLabel("FirstNameError", "HasFirstNameError"));
			personalFields.Children.Add(firstNameField);

			var lastNameField = CreateFlexField(280, new Thickness(0, 0, 12, 10));
			lastNameField.Children.Add(CreateCaption("Last name", "MembersSecondaryTextColor"));
			lastNameField.Children.Add(CreateEntry("LastName"));
			lastNameField.Children.Add(CreateErrorLabel("LastNameError", "HasLastNameError"));
			personalFields.Children.Add(lastNameField);

			var emailField = CreateFlexField(280, new Thickness(0, 0, 12, 10));
			emailField.Children.Add(CreateCaption("Email address", "MembersSecondaryTextColor"));
			var emailEntry = CreateEntry("Email");
			emailEntry.IsReadOnly = true;
			emailField.Children.Add(emailEntry);
			var emailHint = new Label { Text = "Your sign-in email is managed by an administrator.", FontSize = 12 };
			emailHint.SetDynamicResource(Label.TextColorProperty, "MembersSecondaryTextColor");
			emailField.Children.Add(emailHint);
			personalFields.Children.Add(emailField);

			var phoneField = CreateFlexField(280, new Thickness(0, 0, 12, 10));
			phoneField.Children.Add(CreateCaption("Phone number", "MembersSecondaryTextColor"));
			var phoneEntry = CreateEntry("Phone");
			phoneEntry.Keyboard = Keyboard.Telephone;
			phoneField.Children.Add(phoneEntry);
			phoneField.Children.Add(CreateErrorLabel("PhoneError", "HasPhoneError"));
			personalFields.Children.Add(phoneField);

			var phoneTypeField = CreateFlexField(280, new Thickness(0, 0, 12, 10));
			phoneTypeField.Children.Add(CreateCaption("Phone type", "MembersSecondaryTextColor"));
			phoneTypeField.Children.Add(CreatePicker("PhoneTypes", "TypeOfPhone", "SelectedPhoneType"));
			personalFields.Children.Add(phoneTypeField);

			var carrierField = CreateFlexField(280, new Thickness(0, 0, 12, 10));
			carrierField.Children.Add(CreateCaption("Carrier", "MembersSecondaryTextColor"));
			carrierField.Children.Add(CreatePicker("PhoneCarriers", "CellCarrier", "SelectedCarrier"));
			personalFields.Children.Add(carrierField);

			var addressField = CreateFlexField(280, new Thickness(0, 0, 12, 10));
			addressField.Children.Add(CreateCaption("Address", "MembersSecondaryTextColor"));
			addressField.Children.Add(CreateEntry("Address"));
			personalFields.Children.Add(addressField);

			var cityField = CreateFlexField(280, new Thickness(0, 0, 12, 10));
			cityField.Children.Add(CreateCaption("City", "MembersSecondaryTextColor"));
			cityField.Children.Add(CreateEntry("City"));
			personalFields.Children.Add(cityField);

			var stateField = CreateFlexField(280, new Thickness(0, 0, 12, 10));
			stateField.Children.Add(CreateCaption("State", "MembersSecondaryTextColor"));
			var stateEntry = CreateEntry("State");
			stateEntry.MaxLength = 2;
			stateEntry.CharacterSpacing = 1;
			stateField.Children.Add(stateEntry);
			stateField.Children.Add(CreateErrorLabel("StateError", "HasStateError"));
			personalFields.Children.Add(stateField);

			personalStack.Children.Add(personalFields);
			mainStack.Children.Add(CreateCard(personalStack));

			// Household grouping
			var householdGrid = new Grid
			{
				ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
				RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
				ColumnSpacing = 10,
			};
			var householdCheckBox = new CheckBox { AutomationId = "GroupByHousehold" };
			householdCheckBox.SetBinding(CheckBox.IsCheckedProperty, "GroupByHousehold");
			householdCheckBox.SetBinding(VisualElement.IsEnabledProperty, "CanGroupByHousehold");
			householdGrid.Children.Add(householdCheckBox);
			var householdLabel = new Label { Text = "Combine donations for my household", VerticalOptions = LayoutOptions.Center };
			Grid.SetColumn(householdLabel, 1);
			householdLabel.SetDynamicResource(Label.TextColorProperty, "MembersTextColor");
			householdGrid.Children.Add(householdLabel);
			var scopeLabel = new Label { FontSize = 12 };
			Grid.SetRow(scopeLabel, 1);
			Grid.SetColumn(scopeLabel, 1);
			scopeLabel.SetBinding(Label.TextProperty, "DonationScopeDescription");
			scopeLabel.SetDynamicResource(Label.TextColorProperty, "MembersSecondaryTextColor");
			householdGrid.Children.Add(scopeLabel);
			mainStack.Children.Add(CreateCard(householdGrid));

			// Donation totals by year
			var yearStack = new VerticalStackLayout { Spacing = 8 };
			yearStack.Children.Add(CreateSectionTitle("Donation totals by year"));
			var yearList = new VerticalStackLayout();
			yearList.SetBinding(BindableLayout.ItemsSourceProperty, "DonationsByYear");
			var yearCard = CreateCard(yearStack);
			var yearTemplate = LoadDataTemplate();
			BindableLayout.SetItemTemplate(yearList, yearTemplate);
			yearStack.Children.Add(yearList);
			mainStack.Children.Add(yearCard);

			// Donation entries
			var entriesStack = new VerticalStackLayout { Spacing = 12 };
			entriesStack.Children.Add(CreateSectionTitle("Donation entries"));

			var dateFilters = new FlexLayout { Direction = FlexDirection.Row, Wrap = FlexWrap.Wrap };

			var fromField = CreateFlexField(240, new Thickness(0, 0, 12, 8));
			fromField.Children.Add(CreateCaption("From", "MembersTextColor"));
			fromField.Children.Add(CreateDatePicker("FromDate"));
			dateFilters.Children.Add(fromField);

			var toField = CreateFlexField(240, new Thickness(0, 0, 12, 8));
			toField.Children.Add(CreateCaption("To", "MembersTextColor"));
			toField.Children.Add(CreateDatePicker("ToDate"));
			dateFilters.Children.Add(toField);

			entriesStack.Children.Add(dateFilters);

			var entriesList = new VerticalStackLayout { Spacing = 8 };
			entriesList.SetBinding(BindableLayout.ItemsSourceProperty, "DonationEntries");
			var entriesCard = CreateCard(entriesStack);
			var entryTemplate = new DataTemplate();
			entryTemplate.LoadTemplate = new DonationEntryTemplate().LoadDataTemplate;
			BindableLayout.SetItemTemplate(entriesList, entryTemplate);
			entriesStack.Children.Add(entriesList);
			mainStack.Children.Add(entriesCard);

			scrollView.Content = mainStack;
			Content = scrollView;
		}

		private static Frame CreateCard(View content)
		{
			var card = new Microsoft.Maui.Controls.Frame { Padding = new Thickness(12), CornerRadius = 8, Content = content };
			card.SetDynamicResource(VisualElement.BackgroundColorProperty, "ThemePageBackground");
			card.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "MembersCardBorder");
			return card;
		}

		private static Label CreateSectionTitle(string text)
		{
			var label = new Label { Text = text, FontAttributes = FontAttributes.Bold, FontSize = 18 };
			label.SetDynamicResource(Label.TextColorProperty, "MembersTextColor");
			return label;
		}

		private static VerticalStackLayout CreateFlexField(float basis, Thickness margin)
		{
			var field = new VerticalStackLayout { Margin = margin };
			// A non-relative basis of 280 with grow 1 starts each field at 280 wide, then
			// stretches it into leftover space. On a 700-wide row, two fields plus their 12 right
			// margins use 584. A third field would need 876, so it wraps, and the two fields share
			// the remaining 116.
			FlexLayout.SetBasis(field, new FlexBasis(basis, false));
			FlexLayout.SetGrow(field, 1);
			return field;
		}

		private static Label CreateCaption(string text, string colorKey)
		{
			var label = new Label { Text = text, FontAttributes = FontAttributes.Bold };
			label.SetDynamicResource(Label.TextColorProperty, colorKey);
			return label;
		}

		private static Entry CreateEntry(string path)
		{
			var entry = new Entry { AutomationId = path };
			entry.SetBinding(Entry.TextProperty, path);
			entry.SetDynamicResource(VisualElement.BackgroundColorProperty, "ThemeSurface");
			entry.SetDynamicResource(Entry.TextColorProperty, "MembersTextColor");
			return entry;
		}

		private static Picker CreatePicker(string itemsPath, string displayPath, string selectedPath)
		{
			var picker = new Picker { AutomationId = selectedPath };
			picker.SetBinding(Picker.ItemsSourceProperty, itemsPath);
			picker.ItemDisplayBinding = new Binding(displayPath);
			picker.SetBinding(Picker.SelectedItemProperty, selectedPath);
			picker.SetDynamicResource(VisualElement.BackgroundColorProperty, "ThemeSurface");
			picker.SetDynamicResource(Picker.TextColorProperty, "MembersTextColor");
			return picker;
		}

		private static DatePicker CreateDatePicker(string path)
		{
			var datePicker = new DatePicker { AutomationId = path };
			datePicker.SetBinding(DatePicker.DateProperty, path);
			datePicker.SetDynamicResource(DatePicker.TextColorProperty, "MembersTextColor");
			return datePicker;
		}

		private Label CreateErrorLabel(string textPath, string visiblePath)
		{
			var label = new Label { FontSize = 12 };
			label.SetBinding(Label.TextProperty, textPath);
			label.SetBinding(VisualElement.IsVisibleProperty, visiblePath);
			// The light and dark colors are resolved once here, so they won't follow later changes
			// to those resource keys.
			label.SetAppThemeColor(Label.TextColorProperty, FindColor("AppDanger"), FindColor("AppDangerDark"));
			return label;
		}

		private Color FindColor(string key)
		{
			// The page's own Resources are tried first, then the application's. The key must exist
			// in one of them and hold a Color for the cast to succeed.
			return (Color)(Resources.TryGetValue(key, out var value) ? value : Application.Current!.Resources[key]);
		}
	}
}
