/*
 * Code-behind for a bank account register page. It shows a summary of undeposited funds by age and
 * opens journal entry dialogs for new or existing register rows. It also shows a read-only
 * reconciliation notice and runs a CSV statement import. The import passes a picked file through
 * parsing, duplicate filtering, a preview of new rows and reconciliation against the selected
 * account. Most handlers first check that BindingContext is a BankAccountViewModel and do nothing
 * otherwise; the handlers use that view model's SelectedAccount and Rows.
 */
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    /// <summary>
    /// The aging template is assigned before the BindingContextChanged subscription, so a view
    /// model set later finds the grid ready to render its rows.
    /// </summary>
    public BankAccountView()
    {
        InitializeComponent();

        UndepositedAgingGrid.ItemTemplate = CreateUndepositedAgingRowTemplate();

        BindingContextChanged += OnViewModelChanged;
    }

    /// <summary>
    /// Each aging row is a three-column grid: the label takes the leftover width (Star), and the
    /// amount and count columns size to their content. Bindings use nameof, so renaming an
    /// UndepositedAgingRow property keeps the paths in step.
    /// </summary>
    private static DataTemplate CreateUndepositedAgingRowTemplate()
    {
        return new DataTemplate(() =>
        {
            var label = new Label();
            label.SetBinding(Label.TextProperty, nameof(BankAccountViewModel.UndepositedAgingRow.Label));

            var amount = new Label();
            amount.SetBinding(Label.TextProperty, nameof(BankAccountViewModel.UndepositedAgingRow.TotalAmount));

            var count = new Label();
            count.SetBinding(Label.TextProperty, nameof(BankAccountViewModel.UndepositedAgingRow.TransactionCount));

            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            grid.Add(label, 0);
            grid.Add(amount, 1);
            grid.Add(count, 2);
            return grid;
        });
    }

    /// <summary>
    /// Once the context is a BankAccountViewModel, any change to the register rows replays the
    /// fade-in. The aging summary is computed right away and recomputed only when SelectedAccount
    /// changes; other property changes are ignored.
    /// </summary>
    private void OnViewModelChanged(object? sender, EventArgs e)
    {
        if (BindingContext is BankAccountViewModel vm)
        {
            vm.Rows.CollectionChanged += (s, args) => AnimateRows();
            AnimateRows();

            // Populate the aging summary whenever the selected account changes.
            UpdateUndepositedAging();
            vm.PropertyChanged += (s, args) =>
            {
                if (args.PropertyName == nameof(BankAccountViewModel.SelectedAccount))
                    UpdateUndepositedAging();
            };
        }
    }

    /// <summary>
    /// The grid gets every aging row, including empty buckets, but the card stays visible only if
    /// some bucket has transactions. For example, buckets with counts 2 and 0 and amounts 150 and 0
    /// leave one non-empty row, a total of 150 and a visible card.
    /// </summary>
    private void UpdateUndepositedAging()
    {
        if (BindingContext is not BankAccountViewModel vm)
            return;

        var rows = vm.GetUndepositedAging();
        UndepositedAgingGrid.ItemsSource = rows;

        var nonEmpty = rows.Where(r => r.TransactionCount > 0).ToList();
        if (nonEmpty.Count == 0)
        {
            UndepositedAgingCard.IsVisible = false;
            return;
        }

        var total = nonEmpty.Sum(r => r.TotalAmount);
        var detail = string.Join("  |  ", nonEmpty.Select(r => $"{r.Label}: {r.TransactionCount} txn / {r.TotalAmount:C}"));

        // The projected cash figure adds the total to the last register row's running balance, or
        // to 0 when there are no rows. With a last balance of 1000 and a total of 150, it shows
        // about 1150.
        UndepositedAgingSummary.Text = $"Bank deposits not yet posted: {nonEmpty.Sum(r => r.TransactionCount)} transactions totalling {total:C}. After posting, @CurrentCash would move from the Undeposited Funds figure ({vm.Rows.LastOrDefault()?.RunningBalance:C}) up to ~{(vm.Rows.LastOrDefault()?.RunningBalance ?? 0) + total:C} while @Outstanding Receipts drops by the same amount.";
        UndepositedAgingDetail.Text = detail;
        UndepositedAgingCard.IsVisible = true;
    }

    /// <summary>
    /// Opacity is reset to 0 before the 250 ms fade, so each call replays the animation from fully
    /// transparent.
    /// </summary>
    private async void AnimateRows()
    {
        Rows.Opacity = 0;
        await Rows.FadeTo(1, 250);
    }

    /// <summary>
    /// The dialog starts with the selected account. When it raises Saved, the entry is posted first
    /// and the aging summary is refreshed only after the post completes, so the new posting is
    /// counted.
    /// </summary>
    private async void OnCreateTapped(object? sender, EventArgs e)
    {
        if (BindingContext is not BankAccountViewModel vm)
            return;

        var dlg = new JournalEntryDialog { Account = vm.SelectedAccount };
        dlg.Saved += async (_, je) =>
        {
            await vm.PostJournalEntryAsync(je);
            UpdateUndepositedAging();
        };
        await Navigation.PushModalAsync(dlg);
    }

    private void OnSearchQueryChanged(object? sender, string query)
    {
        if (BindingContext is BankAccountViewModel vm)
            vm.ApplySearchQuery(query);
    }

    /// <summary>
    /// Clearing sends an empty query through the same filter path as typing.
    /// </summary>
    private void OnSearchCleared(object? sender, EventArgs e)
    {
        if (BindingContext is BankAccountViewModel vm)
            vm.ApplySearchQuery("");
    }

    /// <summary>
    /// Only taps that carry a register row as their parameter open that row's entry. No Saved
    /// handler is attached here, so the aging summary is not refreshed after this dialog.
    /// </summary>
    private async void OnRowTapped(object? sender, TappedEventArgs e)
    {
        if (e.Parameter is not BankAccountViewModel.BankRegisterRow row)
            return;

        var dialog = new JournalEntryDialog(row.Entry);
        await Navigation.PushModalAsync(dialog);
    }

    private async void OnReconcileClicked(object? sender, EventArgs e)
    {
        if (BindingContext is not BankAccountViewModel vm)
            return;

        var account = vm.SelectedAccount;
        if (account is null)
        {
            await DisplayAlert("Reconcile", "Please select a cash account first.", "OK");
            return;
        }

        // If the closing balance text does not parse under the current culture, it is shown as 0.
        // NumberStyles.Any accepts currency symbols, group separators and signs.
        var statementDateVal = StatementDate.Date;
        double closingBalanceVal = 0;
        if (decimal.TryParse(StatementClosingBalance.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out var closing))
            closingBalanceVal = (double)closing;

        var currency = AppServices.RequirePersonalization().CurrencySymbol;
        // This only builds and shows a message. No balance is compared or stored here.
        var summary = $"Reconcile {account.Name} ({account.AccountNumber}) as of {statementDateVal:dd MMM yyyy}.\nClosing balance: {currency}{closingBalanceVal:N2}\n\nPlease upload PDF bank statements in the desktop app to complete reconciliation.";
        
        await DisplayAlert("Bank Reconciliation", summary, "OK");
    }

    private async void OnCsvImportTapped(object? sender, EventArgs e)
    {
        if (BindingContext is not BankAccountViewModel vm)
            return;

        var account = vm.SelectedAccount;
        if (account is null)
        {
            await DisplayAlert("Import Transactions", "Please select a cash account first.", "OK");
            return;
        }

        try
        {
            // Each platform gets its own file filter: a MIME type on Android, type identifiers on
            // iOS and file extensions on Windows and Mac.
            var result = await FilePicker.Default.PickAsync(new PickOptions
            {
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.Android, new[] { "text/csv" } },
                    { DevicePlatform.iOS, new[] { "public.comma-separated-values-text", "public.csv" } },
                    { DevicePlatform.WinUI, new[] { ".csv" } },
                    { DevicePlatform.MacCatalyst, new[] { ".csv" } }
                }),
                PickerTitle = "Select Bank Statement CSV File"
            });

            // A cancelled picker returns null, and nothing is imported.
            if (result is null)
                return;

            using var pickedStream = await result.OpenReadAsync();
            await ProcessImportAsync(vm, account.AccountCode, pickedStream);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Import Transactions", $"Error: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Results from the previous import are cleared first so they cannot be shown with the new
    /// summary. An empty parse or a file with no new transactions stops early with only the summary
    /// panel shown. Reconciliation runs on the non-duplicate transactions against the given account
    /// code. Any failure is shown as an alert, and the stream is disposed in every case.
    /// </summary>
    private async Task ProcessImportAsync(BankAccountViewModel vm, string accountCode, Stream stream)
    {
        try
        {
            NewTransactionsList.ItemsSource = null;
            ReconciliationResultsList.ItemsSource = null;
            NewTransactionsSection.IsVisible = false;
            ReconciliationResultsSection.IsVisible = false;

            // 1. Parse CSV
            var csvTxs = CsvBankStatementParserService.ParseCsv(stream);
            if (!csvTxs.Any())
            {
                ImportSummaryLabel.Text = "The selected CSV file contained no valid transactions.";
                ImportPanel.IsVisible = true;
                return;
            }

            // 2. Check duplicates
            var resolver = AppServices.RequireResolver();
            var svc = resolver.Resolve<DuplicateCheckService>();
            var check = svc.Check(csvTxs);

            ImportSummaryLabel.Text = $"Statement CSV parsed successfully: {check.TotalParsed} total rows. {check.Duplicates.Count} duplicate(s) already posted correctly filtered.";

            if (!check.HasNewTransactions)
            {
                ImportPanel.IsVisible = true;
                return;
            }

            // 3. Show previews
            NewTransactionsList.ItemsSource = check.New;
            NewTransactionsSection.IsVisible = true;
            ImportPanel.IsVisible = true;

            // 4. Reconcile
            var reconSvc = resolver.Resolve<StatementReconciliationService>();
            var recon = reconSvc.Reconcile(check.New, accountCode);

            ReconciliationResultsList.ItemsSource = recon.Rows;
            ReconciliationResultsSection.IsVisible = true;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Import Transactions", $"Error: {ex.Message}", "OK");
        }
        finally
        {
            stream.Dispose();
        }
    }

    /// <summary>
    /// Only the panel is hidden. The lists keep their items until the next import clears them.
    /// </summary>
    private void OnDismissImportTapped(object? sender, EventArgs e)
    {
        ImportPanel.IsVisible = false;
    }
}
