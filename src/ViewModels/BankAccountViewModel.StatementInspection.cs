/*
 * Holds the statement-inspection state of the bank account view model: the statement balance
 * figures, the current statement review and its visibility, and the deposit-batch and
 * statement-match collections the view binds to. The review summary and several flags are computed
 * from these fields, so they raise no change events of their own.
 * NotifyStatementInspectionCommands raises those events by hand. ResetStatementInspection clears
 * the review-related state in one step.
 */
using System;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using CharitySync.Messages;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using QRCoder;

namespace CharitySync.ViewModels;

public partial class BankAccountViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    [ObservableProperty] private decimal statementEndingBalance;
    [ObservableProperty] private decimal openingBalance;
    [ObservableProperty] private decimal bookBalance;
    [ObservableProperty] private decimal interestEarned;
    [ObservableProperty] private decimal serviceCharges;
    [ObservableProperty] private decimal adjustmentsTotal;
    [ObservableProperty] private decimal reconciledDifference;
    [ObservableProperty] private StatementReview? currentStatementReview;

    [ObservableProperty]
    private bool isStatementReviewVisible;
    [ObservableProperty]
    private bool isReadingStatement;
    [ObservableProperty]
    private string balanceCheckSummary = string.Empty;

    public bool HasStatementReview => CurrentStatementReview is not null;

    /// <summary>
    /// True only when a persisted statement is selected and neither a statement read nor another
    /// busy operation is running. Because the value is computed, NotifyStatementInspectionCommands
    /// must raise its change.
    /// </summary>
    public bool CanReadSelectedStatement => HasPersistedSelectedStatement && !IsReadingStatement && !IsBusy;

    public string StatementReviewSummary
    {
        get
        {
            var review = CurrentStatementReview;
            // With no review this yields an empty string. For a review of 5 records where 2 have a
            // ClearedAllocationCount of zero, it gives "5 transaction(s); 2 uncleared. Split-fund
            // allocations are grouped."
            return review is null
                ? string.Empty
                : $"{review.Records.Count} transaction(s); " +
                  $"{review.Records.Count(item => item.ClearedAllocationCount == 0)} uncleared. " +
                  "Split-fund allocations are grouped.";
        }
    }

    /// <summary>
    /// Bound controls re-read computed flags only when told to. Call this whenever
    /// IsReadingStatement, IsBusy, the selection or the review changes, or buttons may stay wrongly
    /// enabled or disabled.
    /// </summary>
    private void NotifyStatementInspectionCommands()
    {
        OnPropertyChanged(nameof(CanReadSelectedStatement));
        CheckStatementBalanceCommand.NotifyCanExecuteChanged();
        ReviewStatementRecordsCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanChangeSelection));
        OnPropertyChanged(nameof(CanFinalizeStatement));
        OnPropertyChanged(nameof(CanReopenStatement));
        OnPropertyChanged(nameof(CanApplyStatementMatches));
        OnPropertyChanged(nameof(CanUnmatchSelectedStatementRecord));
        OnPropertyChanged(nameof(CanEditStatementFields));
        OnPropertyChanged(nameof(CanEditAccounts));
        OnPropertyChanged(nameof(CanClearSelectedStatementRecord));
    }

    private void ResetStatementInspection()
    {
        // The atomic increment marks inspection work begun before this reset as belonging to an
        // older version. Concurrent increments are not lost.
        Interlocked.Increment(ref _statementInspectionVersion);
        CurrentStatementReview = null;
        IsStatementReviewVisible = false;
        BalanceCheckSummary = string.Empty;
        // Only the derived balances return to zero. Opening, ending, interest, charge and
        // adjustment figures keep their values.
        BookBalance = 0;
        ReconciledDifference = 0;
        SelectedStatementRecord = null;
        VisibleStatementRecords.Clear();
        // Runs last so the attention state is computed from the already cleared review and
        // records.
        RefreshStatementAttention();
    }
    /// <summary>
    /// Deposit batching and statement matching state. Visible collections sit beside full ones so
    /// the view can show a subset, such as unmatched statement rows only.
    /// </summary>
    [ObservableProperty] private ObservableCollection<IncomeModelViewEntity> deposits = new();
    [ObservableProperty] private ObservableCollection<BudgetExpenseEntity> expenses = new();
    [ObservableProperty] private ObservableCollection<DepositBatchCandidate> depositCandidates = new();
    [ObservableProperty] private DateTime depositBatchDate = DateTime.Today;
    [ObservableProperty] private string depositBatchReference = string.Empty;
    [ObservableProperty] private decimal selectedDepositTotal;
    [ObservableProperty] private int selectedDepositCount;
    [ObservableProperty] private bool hasSelectedDepositCandidates;
    [ObservableProperty] private bool selectAllDepositCandidates;
    [ObservableProperty] private ObservableCollection<DepositBatchRow> depositBatches = new();
    [ObservableProperty] private ObservableCollection<DepositBatchRow> visibleDepositBatches = new();
    [ObservableProperty] private DepositBatchRow? selectedDepositBatch;
    [ObservableProperty] private bool hasSelectedDepositBatch;
    [ObservableProperty] private ObservableCollection<StatementMatchRow> statementMatches = new();
    [ObservableProperty] private ObservableCollection<StatementMatchRow> visibleStatementMatches = new();
    [ObservableProperty] private string? importedStatementName;
    [ObservableProperty] private bool showUnmatchedStatementRowsOnly;
    [ObservableProperty] private bool useCustomStatementMapping;
    [ObservableProperty] private string? statementDateColumn;
}
