/*
 * Builds the user-details page without arguments: once the XAML is loaded, it wires three events
 * of the search filter bar to page handlers and shows the current username in both the payment and
 * the upcoming-payment filter labels.
 */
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
		// This must run first, because it creates SearchFilterBar and both labels; subscribing or
		// setting text before it would dereference null fields.
		InitializeComponent();
		SearchFilterBar.FilterRequested += OnSearchFilterRequested;
		SearchFilterBar.TotalOnlyChanged += OnTotalOnlyChanged;
		SearchFilterBar.SearchChanged += OnSearchChanged;

		// With no current user service the label stays empty instead of throwing.
		PaymentFilterUsernameLabel.Text = MauiProgram.CurrentUserService?.Username ?? string.Empty;
		UpcomingPaymentsFilterUsernameLabel.Text = MauiProgram.CurrentUserService?.Username ?? string.Empty;
	}
#pragma warning restore CS8618
}
