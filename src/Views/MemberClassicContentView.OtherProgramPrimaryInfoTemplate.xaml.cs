/*
 * Builds, in code, a DataTemplate that shows one member as a rounded, theme-colored card with six
 * stacked rows: name, household, email, address, phone details and a notification badge. Every
 * label binds by property name to MembersPrimaryInformationViewEntity, so each card takes its
 * values from the BindingContext of the item it renders. Colors come from dynamic resource keys,
 * so cards follow theme changes without being rebuilt. Value converters are fetched by key through
 * FindConverter, which looks in the view's resources first and then in the application's.
 */
using Windows.Gaming.Input.ForceFeedback;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Controls.Shapes;
using Windows.Storage.Streams;
using static CharitySync.Models.DepartmentModels;
using static CharitySync.Models.ProductModels;
using static CharitySync.Models.ShoppingModels;

namespace CharitySync.Views;

public partial class MemberClassicContentView : ContentView
{
	public MemberClassicContentView()
	{
		// Any resources declared in this view's XAML are only in Resources after this call, so
		// FindConverter's local lookup depends on it.
		InitializeComponent();
	}

	private DataTemplate CreateMemberPrimaryInfoTemplate()
	{
		// The factory runs once for each item container, so every card gets its own controls,
		// bindings and converter lookups.
		return new DataTemplate(() =>
		{
			var card = new Border
			{
				StrokeThickness = 1,
				Padding = new Thickness(12),
				StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) }
			};
			// A dynamic resource keeps following its key, so replacing ThemeBorderBrush at runtime
			// recolors cards that already exist.
			card.SetDynamicResource(Border.StrokeProperty, "ThemeBorderBrush");
			card.SetDynamicResource(VisualElement.BackgroundProperty, "ThemeSurfaceBrush");

			// A single Auto column holds every row; a child left without Grid.SetRow would land in
			// row 0 and overlap the name header.
			var grid = new Grid
			{
				RowSpacing = 6,
				ColumnDefinitions = { new ColumnDefinition(GridLength.Auto) },
				RowDefinitions =
				{
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Auto)
				}
			};

			// Row 0: name
			var headerGrid = new Grid
			{
				ColumnSpacing = 12,
				ColumnDefinitions =
				{
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto)
				}
			};
			// headerGrid declares a second Auto column, but only column 0 holds content here.
			Grid.SetRow(headerGrid, 0);

			var nameStack = new HorizontalStackLayout
			{
				Spacing = 6,
				VerticalOptions = LayoutOptions.Center
			};
			Grid.SetColumn(nameStack, 0);

			var firstNameLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 15 };
			firstNameLabel.SetBinding(Label.TextProperty, nameof(MembersPrimaryInformationViewEntity.FirstName));
			firstNameLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
			nameStack.Children.Add(firstNameLabel);

			var lastNameLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 15 };
			lastNameLabel.SetBinding(Label.TextProperty, nameof(MembersPrimaryInformationViewEntity.LastName));
			lastNameLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
			nameStack.Children.Add(lastNameLabel);

			headerGrid.Children.Add(nameStack);
			grid.Children.Add(headerGrid);

			// Row 1: household
			var householdLabel = new Label { FontSize = 12, FontAttributes = FontAttributes.Bold };
			Grid.SetRow(householdLabel, 1);
			// The format is applied to the bound value, so a HouseholdName of "Smith" shows as
			// "Household: Smith".
			householdLabel.SetBinding(Label.TextProperty, nameof(MembersPrimaryInformationViewEntity.HouseholdName), stringFormat: "Household: {0}");
			householdLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
			grid.Children.Add(householdLabel);

			// Row 2: email
			var emailLabel = new Label { FontSize = 13 };
			Grid.SetRow(emailLabel, 2);
			emailLabel.SetBinding(Label.TextProperty, nameof(MembersPrimaryInformationViewEntity.EmailAddress));
			emailLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
			grid.Children.Add(emailLabel);

			// Row 3: address
			var addressLabel = new Label { FontSize = 12 };
			Grid.SetRow(addressLabel, 3);
			addressLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
			// A MultiBinding with no converter needs a StringFormat to produce text; "{0}" passes
			// FullAddress through unchanged.
			var addressBinding = new MultiBinding { StringFormat = "{0}" };
			addressBinding.Bindings.Add(new Binding(nameof(MembersPrimaryInformationViewEntity.FullAddress)));
			addressLabel.SetBinding(Label.TextProperty, addressBinding);
			grid.Children.Add(addressLabel);

			// Row 4: phone, phone type and carrier
			var phoneLabel = new Label { FontSize = 12 };
			Grid.SetRow(phoneLabel, 4);
			phoneLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
			// Bindings fill {0}, {1} and {2} in the order they are added, so reordering the Add
			// calls reorders the text.
			var phoneBinding = new MultiBinding { StringFormat = "{0}  •  {1}  •  {2}" };
			// If the converter key is found in neither dictionary, FindConverter returns null and
			// the raw PhoneNumber is shown.
			phoneBinding.Bindings.Add(new Binding(
				nameof(MembersPrimaryInformationViewEntity.PhoneNumber),
				converter: FindConverter("PhoneNumberFormatConverter")));
			phoneBinding.Bindings.Add(new Binding(nameof(MembersPrimaryInformationViewEntity.TypeOfPhone)));
			phoneBinding.Bindings.Add(new Binding(nameof(MembersPrimaryInformationViewEntity.CellCarrier)));
			phoneLabel.SetBinding(Label.TextProperty, phoneBinding);
			grid.Children.Add(phoneLabel);

			// Row 5: notification badge
			var notifyLabel = new Label
			{
				FontSize = 12,
				FontAttributes = FontAttributes.Bold,
				VerticalOptions = LayoutOptions.Center,
				Padding = new Thickness(8, 4),
				Shadow = new Shadow { Opacity = 0.25f, Radius = 4f }
			};
			Grid.SetRow(notifyLabel, 5);
			// The converter runs before the string format, so {0} receives the converter's output
			// rather than the raw bool.
			notifyLabel.SetBinding(
				Label.TextProperty,
				new Binding(
					nameof(MembersPrimaryInformationViewEntity.SendNotification),
					converter: FindConverter("BooleanToIntegerConverter"),
					stringFormat: "Notify: {0}"));
			notifyLabel.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
			notifyLabel.SetDynamicResource(VisualElement.BackgroundColorProperty, "ThemeSurfaceSubtle");
			grid.Children.Add(notifyLabel);

			card.Content = grid;
			return card;
		});
	}

	/// <summary>
	/// A key that exists locally but is not an IValueConverter yields null without checking the
	/// application dictionary.
	/// </summary>
	private IValueConverter? FindConverter(string key)
	{
		if (Resources.TryGetValue(key, out var local))
			return local as IValueConverter;

		// The null-conditional call plus == true treats a missing Application.Current the same as
		// a missing key.
		if (Application.Current?.Resources.TryGetValue(key, out var shared) == true)
			return shared as IValueConverter;

		return null;
	}
}
