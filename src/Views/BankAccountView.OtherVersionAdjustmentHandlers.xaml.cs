/*
 * Code-behind for a bank account page that ties the page to its view model and handles the UI for
 * adjustment and ledger rows. Focusing a ledger transaction lets the view model mark the target
 * row, then scrolls the matching pending list to it and tints it briefly. The edit and delete
 * buttons take the row from CommandParameter, confirm through an alert, then call the view model
 * to save or delete.
 */
using System.Globalization;
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    public BankAccountView(BankAccountViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    /// <summary>
    /// Focuses the transaction ledger entry.
    /// </summary>
    public async Task FocusLedgerTransactionAsync(
        string kind,
        string transactionKey,
        string hint,
        string? referenceNumber,
        decimal queueAmount,
        DateOnly queueDate,
        string? checkIssuerName,
        string? personNameHint = null)
    {
        // Without a BankAccountViewModel binding context the call does nothing.
        if (BindingContext is not BankAccountViewModel vm)
            return;

        await vm.FocusLedgerTransactionAsync(kind, transactionKey, hint, referenceNumber, queueAmount, queueDate, checkIssuerName, personNameHint);

        // The view model's focus call marks the target row with IsThisLedgerRow, and the incoming
        // list is searched before the outgoing one.
        var row = vm.PendingIncomingRows.FirstOrDefault(r => r.IsThisLedgerRow)
                  ?? vm.PendingOutgoingRows.FirstOrDefault(r => r.IsThisLedgerRow);
        if (row is null)
            return;

        CollectionView? list = null;
        int index;
        // A "refund" can sit in either list. Any other kind must match the list that holds the
        // row, or the method returns without scrolling.
        if (kind is "incoming" or "refund" && vm.PendingIncomingRows.Contains(row))
        {
            list = PendingIncomingList;
            index = vm.PendingIncomingRows.IndexOf(row);
        }
        else if (kind is "payment" or "refund" && vm.PendingOutgoingRows.Contains(row))
        {
            list = PendingOutgoingList;
            index = vm.PendingOutgoingRows.IndexOf(row);
        }
        else
            return;

        // The short delay gives the list time to lay out before ScrollTo. Any scroll exception is
        // swallowed so the highlight still runs.
        await Task.Delay(120);
        try
        {
            list.ScrollTo(index, animate: true);
        }
        catch
        {
            /* ignore */
        }

        var highlightBg = Color.FromArgb("#FFF3CD");
        var original = row.RowBackgroundColor;
        row.RowBackgroundColor = highlightBg;
        row.ScrollIntoViewTick++;
        await Task.Delay(1400);
        // The old colour comes back only if the same row is still at that index after 1.4 seconds,
        // so a rebuilt or reordered list is left untouched.
        if (ReferenceEquals(list.ItemsSource.OfType<BankAccountViewModel.FinancialAdjustmentRow>().ElementAtOrDefault(index), row))
            row.RowBackgroundColor = original;
    }

    private async void EditAdjustmentButton_Clicked(object? sender, EventArgs e)
    {
        if (sender is not Button button || button.CommandParameter is not BankAccountViewModel.FinancialAdjustmentRow row)
            return;
        if (BindingContext is not BankAccountViewModel vm)
            return;

        // This snapshot lets a cancelled confirmation undo the normalization below.
        var original = (row.AdjustmentType, row.Amount, row.EffectiveDate, row.Description);

        // A blank type becomes "correction", and any other type is trimmed and lowercased, so "
        // Fee " becomes "fee".
        row.AdjustmentType = string.IsNullOrWhiteSpace(row.AdjustmentType) ? "correction" : row.AdjustmentType.Trim().ToLowerInvariant();
        row.EffectiveDate = RoundingHelper.RoundDate(row.EffectiveDate);
        row.Amount = RoundingHelper.RoundMoney(row.Amount);

        // Description is not normalized. If normalization changed nothing, the row is saved
        // without a prompt.
        if (original == (row.AdjustmentType, row.Amount, row.EffectiveDate, row.Description))
        {
            await vm.SaveAdjustmentRowAsync(row);
            return;
        }

        var dateText = row.EffectiveDate.ToString("yyyy-MM-dd");
        var confirmMessage =
            $"Save the following adjustment?\n\nDate: {dateText}\nType: {row.AdjustmentType}\nAmount: ${row.Amount.ToString("0.00", CultureInfo.InvariantCulture)}\nDescription: {(string.IsNullOrWhiteSpace(row.Description) ? "(none)" : row.Description)}";
        // On Cancel, all four fields go back to their values from before normalization.
        if (!await DisplayAlertAsync("Confirm Save", confirmMessage, "Save", "Cancel"))
        {
            (row.AdjustmentType, row.Amount, row.EffectiveDate, row.Description) = original;
            return;
        }

        await vm.SaveAdjustmentRowAsync(row);
    }

    private async void OneTimeBankInquiriesCheckBox_Changed(object? sender, CheckedChangedEventArgs e)
    {
        if (BindingContext is not BankAccountViewModel vm) return;
        // Runs on every check change, whether the box was checked or unchecked.
        await vm.ApplyOpeningJournalMutationAsync();
    }

    private async void DeleteAdjustmentButton_Clicked(object? sender, EventArgs e)
    {
        if (sender is not Button button || button.CommandParameter is not BankAccountViewModel.FinancialAdjustmentRow row)
            return;
        if (BindingContext is not BankAccountViewModel vm)
            return;

        // Unlike edit, deletion always asks for confirmation. The amount uses invariant culture,
        // so the decimal separator is always a dot.
        var dateText = row.EffectiveDate.ToString("yyyy-MM-dd");
        var confirmMessage =
            $"Remove this adjustment?\n\nDate: {dateText}\nType: {row.AdjustmentType}\nAmount: ${row.Amount.ToString("0.00", CultureInfo.InvariantCulture)}\nDescription: {(string.IsNullOrWhiteSpace(row.Description) ? "(none)" : row.Description)}";
        if (!await DisplayAlertAsync("Confirm Remove", confirmMessage, "Remove", "Cancel"))
            return;

        await vm.DeleteAdjustmentRowAsync(row);
    }
}
