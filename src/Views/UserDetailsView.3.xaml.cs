using CharitySync.Helpers;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Views;

public partial class UserDetailsView : ContentPage
{
#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider declaring as nullable.
    public UserDetailsView()
	{
		InitializeComponent();
		SearchFilterBar.FilterRequested += OnSearchFilterRequested;
		SearchFilterBar.TotalOnlyChanged += OnTotalOnlyChanged;
		SearchFilterBar.SearchChanged += OnSearchChanged;

		// With no current user service the label stays empty instead of throwing.
		PaymentFilterUsernameLabel.Text = MauiProgram.CurrentUserService?.Username ?? string.Empty;
		UpcomingPaymentsFilterUsernameLabel.Text = MauiProgram.CurrentUserService?.Username ?? string.Empty;
	}
#pragma warning restore CS8618

	private DataTemplate LoadDataTemplate()
	{
		return new DataTemplate(() =>
		{
			var grid = new Grid
			{
				ColumnDefinitions =
				{
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto)
				},
				Padding = new Thickness(6)
			};

			var yearLabel = new Label();
			yearLabel.SetBinding(Label.TextProperty, "Year");
			// A dynamic resource, not a fixed colour, so rows recolour whenever MembersTextColor
			// is replaced at runtime.
			yearLabel.SetDynamicResource(Label.TextColorProperty, "MembersTextColor");
			grid.Children.Add(yearLabel);

			var amountLabel = new Label
			{
				FontAttributes = FontAttributes.Bold
			};
			// The "C" format uses the current culture's currency symbol and decimals, so the
			// amount follows the machine's locale.
			amountLabel.SetBinding(Label.TextProperty, "TotalAmount", stringFormat: "{0:C}");
			amountLabel.SetDynamicResource(Label.TextColorProperty, "MembersTextColor");
			grid.Children.Add(amountLabel);
			Grid.SetColumn(amountLabel, 1);

			return grid;
		});
	}
}
