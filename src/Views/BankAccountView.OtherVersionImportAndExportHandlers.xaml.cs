/*
 * Code-behind for a bank account page that takes its view model from the app's service container
 * and passes button clicks to it for statement import, match confirmation, and PDF or CSV export.
 * Receipt creation starts when the view model raises an event. The page then checks Gift Aid, asks
 * for confirmation, and only then runs the view model's command.
 */
namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
	public BankAccountView()
	{
		InitializeComponent();
		BindingContext = App.Services.GetRequiredService<ViewModels.BankAccountViewModel>();
		if (BindingContext is ViewModels.BankAccountViewModel vm)
			vm.CreateReceiptRequested += OnCreateReceiptRequested;
	}

	private async void OnCreateReceiptRequested(object? sender, EventArgs e)
	{
		// Returns quietly when there is no selected transaction or no command.
		if (BindingContext is not ViewModels.BankAccountViewModel vm || vm.SelectedTransaction is null || vm.CreateReceiptFromTransactionCommand is null)
			return;
		var missing = await vm.ValidateGiftAidForCreateReceiptAsync();
		// A non-null result lists the missing Gift Aid items, and the receipt is blocked.
		if (missing is not null)
		{
			await DisplayAlert("Gift Aid required", $"This transaction cannot be added to a receipt until the donor has a completed Gift Aid record. Missing:\n\n• {string.Join("\n• ", missing)}\n\nUse 'Gift Aid' to complete.", "OK");
			return;
		}
		// Falls back to the app-wide tax year when the view model has none.
		var year = vm.TaxYear ?? App.CurrentTaxYear;
		if (await AppNotifications.ConfirmAddReceiptAsync(this, vm.SelectedTransaction.Amount, vm.SelectedTransaction.Description, year, "from bank transaction"))
			vm.CreateReceiptFromTransactionCommand.Execute(null);
	}

	private void OnImportStatementClicked(object sender, EventArgs e)
	{
		// The page passed as dialog host is the window's root page, then Shell's current page,
		// then this page. The returned task is discarded rather than awaited.
		if (BindingContext is ViewModels.BankAccountViewModel vm)
			_ = vm.ImportStatementAsync((Page)Window?.Page ?? Shell.Current?.CurrentPage ?? this);
	}

	private void OnConfirmMatchesClicked(object sender, EventArgs e)
	{
		if (BindingContext is ViewModels.BankAccountViewModel vm)
			_ = vm.CommitStatementMatchesAsync((Page)Window?.Page ?? Shell.Current?.CurrentPage ?? this);
	}

	private async void OnExportPdfClicked(object sender, EventArgs e)
	{
		if (BindingContext is ViewModels.BankAccountViewModel vm)
			await vm.ExportPdfAsync();
	}

	private async void OnExportCsvClicked(object sender, EventArgs e)
	{
		if (BindingContext is ViewModels.BankAccountViewModel vm)
			await vm.ExportCsvAsync();
	}
}
