/*
 * Page bound to a FinancialReportsViewModel that, on a browse click, shows a popup seeded with the
 * view model's available and selected reports.
 */
using CharitySync.Services;
using CharitySync.ViewModels;
using CommunityToolkit.Maui.Views;
using Options = CharitySync.Dialogs.ReportOptionsDialog;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
	public FinancialReportsView(FinancialReportsViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
	}

	private async void OnBrowseReportOptionsClicked(object? sender, EventArgs e)
	{
		// Relies on the BindingContext set in the constructor; any other object here throws
		// InvalidCastException.
		FinancialReportsViewModel viewModel = (FinancialReportsViewModel)BindingContext;

		ReportOptionsDialog dialog = new
		(
			viewModel.AvailableReports,
			viewModel.SelectedReport,
			4
		);
		if (sender is Button JumpButton) JumpButton.Focus();
		await this.ShowPopupAsync(dialog);
	}

}
