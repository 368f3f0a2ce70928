/*
 * Builds the income page, binds its view model and subscribes to the filter bar's change and reset
 * events.
 */
using CharitySync.Data.Entities;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;
using CharitySync.Views.Controls;

namespace CharitySync.Views;

public partial class IncomeView : ContentPage
{
	public IncomeView(IncomeViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;

		// The filter bar's events keep the page referenced for as long as that filter bar lives.
		viewModel.FilterBar.ConfigurationChanged += OnFilterBarConfigurationChanged;
		viewModel.FilterBar.ResetRequested += OnFilterBarResetRequested;
	}
}
