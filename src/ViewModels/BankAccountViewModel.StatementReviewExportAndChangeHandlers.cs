/*
 * Builds a three-section export document from a saved statement review, and reacts to the
 * generated property-change hooks of the view model by re-raising notifications for computed
 * properties, refreshing filtered views, dirty flags and the month-end checklist. Each partial
 * method runs after its matching observable property has taken its new value, so bindings that
 * read derived properties are told to re-read them. Two guard fields,
 * _updatingDepositCandidateSelection and _suppressWorkspaceRefresh, stop cascading handlers from
 * re-entering while a batch of related changes is applied. Status text is sorted by keywords into
 * the shared OperationStatus.
 */
using CharitySync.Data;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.ViewModels;

public partial class BankAccountViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    /// <summary>
    /// Static and driven only by the review passed in: a balance section with seven rows in fixed
    /// order, one Transactions row per record, and one Allocations row per allocation, flattened
    /// across all records with the parent record's ID first. Each row is an object list whose cells
    /// must stay in the same order as its section's columns, since the column format decides how
    /// each cell is rendered.
    /// </summary>
    public static FinancialReportExportDocument BuildStatementReviewExport(StatementReview review)
    {
        // The subtitle states that the figures come from saved records rather than imported bank
        // data, and the dates use the short date format of the current culture.
        return new FinancialReportExportDocument("CharitySync Statement Review",
            $"{review.BankAccountName} | {review.StartDate:d} through {review.EndDate:d} | Saved app records, not imported bank evidence",
            [
                new FinancialReportExportSection("Balance breakdown",
                    [new FinancialReportExportColumn("Description", FinancialReportCellFormat.Text), new FinancialReportExportColumn("Amount", FinancialReportCellFormat.Currency)],
                    [
                        ["Opening balance", review.Preview.OpeningBalance],
                        ["Cleared receipts", review.Preview.ClearedIncome],
                        ["Cleared payments (subtract)", review.Preview.ClearedExpenses],
                        ["Net cleared adjustments", review.Preview.ClearedAdjustments],
                        ["Calculated ending balance", review.Preview.BookEndingBalance],
                        ["Bank statement ending balance", review.Preview.StatementEndingBalance],
                        ["Difference", review.Preview.Difference]]),
                new FinancialReportExportSection("Transactions",
                    [
                        new FinancialReportExportColumn("Date", FinancialReportCellFormat.Date), new FinancialReportExportColumn("Source ID", FinancialReportCellFormat.Text),
                        new FinancialReportExportColumn("Reference / memo", FinancialReportCellFormat.Text), new FinancialReportExportColumn("Type", FinancialReportCellFormat.Text),
                        new FinancialReportExportColumn("Description", FinancialReportCellFormat.Text), new FinancialReportExportColumn("Amount", FinancialReportCellFormat.Currency),
                        new FinancialReportExportColumn("Included in balance", FinancialReportCellFormat.Currency), new FinancialReportExportColumn("Clearing", FinancialReportCellFormat.Text),
                        new FinancialReportExportColumn("Reconciliation", FinancialReportCellFormat.Text), new FinancialReportExportColumn("Payee / description", FinancialReportCellFormat.Text)],
                    review.Records.Select(item => (IReadOnlyList<object?>)[item.Date, item.RecordId, item.Reference, item.TypeLabel, item.Description, item.Amount, item.IncludedAmount, item.ClearingStatus, item.ReconciliationStatus, item.DisplayDescription ?? item.Description]).ToList()),
                new FinancialReportExportSection("Allocations",
                    [new FinancialReportExportColumn("Transaction ID", FinancialReportCellFormat.Text), new FinancialReportExportColumn("Allocation ID", FinancialReportCellFormat.Text),
                        new FinancialReportExportColumn("Fund", FinancialReportCellFormat.Text), new FinancialReportExportColumn("Category / type", FinancialReportCellFormat.Text),
                        new FinancialReportExportColumn("Amount", FinancialReportCellFormat.Currency), new FinancialReportExportColumn("Included in balance", FinancialReportCellFormat.Currency), new FinancialReportExportColumn("Statement link", FinancialReportCellFormat.Text)],
                    review.Records.SelectMany(item => item.Allocations.Select(allocation => (IReadOnlyList<object?>)[item.RecordId, allocation.RecordId, allocation.Fund, allocation.Category, allocation.Amount, allocation.IncludedAmount, allocation.StatementLink])).ToList())]);
    }

    /// <summary>
    /// While a posting runs, every action that changes selection or statement state is re-raised so
    /// bound controls re-evaluate their enabled state.
    /// </summary>
    partial void OnIsPostingFinancialChanged(bool value)
    {
        OnPropertyChanged(nameof(CanChangeSelection));
        OnPropertyChanged(nameof(CanClearSelectedStatementRecord));
        OnPropertyChanged(nameof(CanFinalizeStatement));
        OnPropertyChanged(nameof(CanReopenStatement));
        OnPropertyChanged(nameof(CanApplyStatementMatches));
        OnPropertyChanged(nameof(CanUnmatchSelectedStatementRecord));
    }

    /// <summary>
    /// Runs both when a new review is loaded and when it is cleared to null, so summary, headline
    /// and every review-dependent action flag are re-read.
    /// </summary>
    partial void OnCurrentStatementReviewChanged(StatementReview? value)
    {
        OnPropertyChanged(nameof(HasStatementReview));
        OnPropertyChanged(nameof(CanClearSelectedStatementRecord));
        OnPropertyChanged(nameof(StatementReviewSummary));
        OnPropertyChanged(nameof(CanFinalizeStatement));
        OnPropertyChanged(nameof(CanReopenStatement));
        OnPropertyChanged(nameof(CanApplyStatementMatches));
        OnPropertyChanged(nameof(CanUnmatchSelectedStatementRecord));
        OnPropertyChanged(nameof(StatementAttentionHeadline));
    }

    /// <summary>
    /// Reading and busy flags both feed the inspection commands, so each change re-evaluates them.
    /// </summary>
    partial void OnIsReadingStatementChanged(bool value)
    {
        NotifyStatementInspectionCommands();
    }

    /// <summary>
    /// Edits to the batch reference count toward the draft's unsaved state.
    /// </summary>
    partial void OnDepositBatchReferenceChanged(string value)
    {
        RefreshDraftDirtyState();
    }

    /// <summary>
    /// The early return makes a nested change to this property during the loop a no-op.
    /// </summary>
    partial void OnSelectAllDepositCandidatesChanged(bool value)
    {
        if (_updatingDepositCandidateSelection)
        {
            return;
        }

        // The flag stays set while each candidate's IsSelected is written, so code that reads it
        // can tell this bulk write apart from a single click; finally clears it even if a setter
        // throws.
        _updatingDepositCandidateSelection = true;
        try
        {
            foreach (var candidate in DepositCandidates)
            {
                candidate.IsSelected = value;
            }
        }
        finally
        {
            _updatingDepositCandidateSelection = false;
        }

        // The total is recomputed once after all candidates are updated.
        RecalculateSelectedDepositTotal();
    }

    partial void OnSelectedDepositBatchChanged(DepositBatchRow? value)
    {
        HasSelectedDepositBatch = value is not null;
    }

    partial void OnShowUnmatchedStatementRowsOnlyChanged(bool value)
    {
        RefreshVisibleStatementMatches();
    }

    /// <summary>
    /// Both ends of the period go through one handler.
    /// </summary>
    partial void OnAccountingPeriodStartChanged(DateTime value) => AccountingPeriodChanged();

    partial void OnAccountingPeriodEndChanged(DateTime value) => AccountingPeriodChanged();

    /// <summary>
    /// Type changes affect which source records apply and what the fund editor shows; the editor
    /// refresh is started without awaiting, so this handler returns before it completes.
    /// </summary>
    partial void OnSelectedFinancialAdjustmentTypeChanged(string value)
    {
        OnPropertyChanged(nameof(IsFullPaymentVoid));
        OnPropertyChanged(nameof(IsFundTransfer));
        RefreshFinancialSourceRecords();
        _ = RefreshCorrectionFundEditorAsync();
    }

    /// <summary>
    /// A new amount has to be redistributed in the correction's fund draft.
    /// </summary>
    partial void OnFinancialAdjustmentAmountChanged(decimal value)
    {
        RefreshCorrectionFundDraft();
    }

    /// <summary>
    /// Picking another source record reloads the fund editor, again without awaiting.
    /// </summary>
    partial void OnSelectedFinancialSourceRecordChanged(FinancialSourceRecordRow? value)
    {
        _ = RefreshCorrectionFundEditorAsync();
    }

    partial void OnFinancialAdjustmentDescriptionChanged(string value)
    {
        RefreshDraftDirtyState();
    }

    partial void OnFinancialAdjustmentReasonChanged(string value)
    {
        RefreshDraftDirtyState();
    }

    partial void OnIsBusyChanged(bool value)
    {
        NotifyStatementInspectionCommands();
    }

    /// <summary>
    /// After filtering, a selection that is still visible is kept; otherwise the first visible
    /// statement is chosen, or null when none match.
    /// </summary>
    partial void OnSelectedStatementYearChanged(string? value)
    {
        RefreshVisibleStatements();
        // Skipped during an account switch, because OnSelectedAccountChanged picks the statement
        // itself.
        if (!_suppressWorkspaceRefresh
            && (SelectedStatement is null || !VisibleStatements.Contains(SelectedStatement)))
        {
            SelectedStatement = VisibleStatements.FirstOrDefault();
        }
    }

    partial void OnSelectedHistoryRangeChanged(string value)
    {
        // A new range starts again at the first 50 history rows.
        HistoryDisplayLimit = 50;
        RefreshHistoryViews();
    }

    partial void OnHistorySearchTextChanged(string value)
    {
        // Same reset for search, so results are not hidden past an enlarged limit.
        HistoryDisplayLimit = 50;
        RefreshHistoryViews();
    }

    /// <summary>
    /// The adjustment source account, tool state and checklist follow the selection even when it
    /// becomes null.
    /// </summary>
    partial void OnSelectedAccountChanged(BankAccount? value)
    {
        FinancialAdjustmentSourceAccount = value;
        ResetAccountTools();
        RefreshMonthEndChecklist();
        if (_suppressWorkspaceRefresh || value is null)
        {
            return;
        }

        // With the flag set, year and statement changes below skip their own selection logic and
        // refreshes; once the first statement is chosen the flag is cleared and one workspace
        // refresh is queued.
        _suppressWorkspaceRefresh = true;
        RefreshStatementYearFilters();
        RefreshVisibleStatements();
        SelectedStatement = VisibleStatements.FirstOrDefault();
        _suppressWorkspaceRefresh = false;
        QueueWorkspaceRefresh();
    }

    partial void OnAccountsLockedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEditAccounts));
        OnPropertyChanged(nameof(AccountEditorAction));
    }

    /// <summary>
    /// Each of the four unsaved-change flags re-raises the combined flag and its message, so any
    /// one section's draft marks the whole view as unsaved.
    /// </summary>
    partial void OnHasUnsavedAccountChangesChanged(bool value)
    {
        NotifyDraftControls();
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(UnsavedChangesMessage));
    }

    partial void OnHasUnsavedStatementChangesChanged(bool value)
    {
        NotifyDraftControls();
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(UnsavedChangesMessage));
    }

    partial void OnHasUnsavedDepositChangesChanged(bool value)
    {
        NotifyDraftControls();
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(UnsavedChangesMessage));
    }

    partial void OnHasUnsavedDraftChangesChanged(bool value)
    {
        NotifyDraftControls();
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(UnsavedChangesMessage));
    }

    /// <summary>
    /// Null or whitespace clears the status.
    /// </summary>
    partial void OnStatusMessageChanged(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            OperationStatus.Clear();
            return;
        }

        // Failure words are checked first, so "Loading failed" becomes a failure, "Saving account"
        // begins an operation, and "Saved" completes one; matching ignores case.
        if (value.Contains("failed", StringComparison.OrdinalIgnoreCase)
            || value.Contains("duplicate", StringComparison.OrdinalIgnoreCase))
        {
            OperationStatus.Fail(value);
        }
        else if (value.Contains("saving", StringComparison.OrdinalIgnoreCase)
            || value.Contains("loading", StringComparison.OrdinalIgnoreCase))
        {
            OperationStatus.Begin(value);
        }
        else
        {
            OperationStatus.Complete(value);
        }
    }

    /// <summary>
    /// The active workspace drives eight computed flags and descriptions, all re-raised together.
    /// </summary>
    partial void OnActiveWorkspaceChanged(string value)
    {
        foreach (var property in new[]
        {
            nameof(IsReconcileWorkspace), nameof(IsDepositsWorkspace), nameof(IsHistoryWorkspace),
            nameof(IsSettingsWorkspace), nameof(IsAccountingWorkspace),
            nameof(UsesSelectedAccount), nameof(UsesSelectedStatement), nameof(WorkspaceDescription)
        })
        {
            OnPropertyChanged(property);
        }
    }

    partial void OnShowAccountingDetailsChanged(bool value)
    {
        OnPropertyChanged(nameof(AccountingDetailsAction));
    }

    partial void OnShowAdvancedActionsChanged(bool value)
    {
        OnPropertyChanged(nameof(AdvancedActionsAction));
    }

    /// <summary>
    /// Edit mode controls whether statement fields can be changed.
    /// </summary>
    partial void OnIsStatementEditingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEditStatementFields));
    }
    /// <summary>
    /// A new ledger export affects both its status text and the checklist.
    /// </summary>
    partial void OnHasCurrentLedgerExportChanged(bool value)
    {
        OnPropertyChanged(nameof(LedgerExportStatus));
        RefreshMonthEndChecklist();
    }

    /// <summary>
    /// Selection changes re-evaluate which record actions are available.
    /// </summary>
    partial void OnSelectedStatementRecordChanged(StatementReviewRecord? value)
    {
        OnPropertyChanged(nameof(HasSelectedStatementRecord));
        OnPropertyChanged(nameof(CanClearSelectedStatementRecord));
        OnPropertyChanged(nameof(CanUnmatchSelectedStatementRecord));
    }

    /// <summary>
    /// Search, filter and sort each rebuild the record views from the current review.
    /// </summary>
    partial void OnStatementRecordSearchChanged(string? value)
    {
        RefreshStatementRecordViews();
    }

    partial void OnStatementRecordFilterChanged(string value)
    {
        RefreshStatementRecordViews();
    }

    partial void OnStatementRecordSortChanged(string value)
    {
        RefreshStatementRecordViews();
    }

    /// <summary>
    /// The exception scope decides which items the attention list shows, so it is rebuilt.
    /// </summary>
    partial void OnExceptionScopeChanged(string value)
    {
        RefreshStatementAttention();
    }
}
