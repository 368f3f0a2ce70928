/*
 * Handles the workflow side of the bank account view: discarding statement edits by restoring the
 * saved cycle, loading per-account workspace tools on demand, filtering and sorting statement
 * records and reconciliation exceptions, writing attention and period checklist text, and
 * exporting a statement review. Async methods capture the organization, account or statement
 * selection before awaiting and compare it afterwards, returning without changes if it moved.
 * Integer version counters incremented with Interlocked let a newer period readiness request make
 * an older result stale. Loaded flags together with _toolsAccountKey record which tools are
 * already loaded for the current organization and account pair, and ResetAccountTools clears them
 * all.
 */
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;

namespace CharitySync.ViewModels;

public partial class BankAccountViewModel
{
    [RelayCommand]
    public async Task CancelStatementEditsAsync()
    {
        // The selection and organization are read before any await so that the check after the
        // query can tell whether the user moved on meanwhile.
        var selected = SelectedStatement;
        var organizationId = _currentOrgId;
        if (selected is null || string.IsNullOrWhiteSpace(organizationId))
        {
            return;
        }

        try
        {
            // A statement with no BankStatementCycleId has no stored row, so saved stays null and
            // the else branch below removes the statement instead of restoring it.
            BankStatementCycleEntity? saved = null;
            if (!string.IsNullOrWhiteSpace(selected.BankStatementCycleId))
            {
                await using var db = await _sessions.OpenAsync();
                // Matches on both organization and cycle id; SingleOrDefaultAsync throws if more
                // than one row matches.
                saved = await db.BankStatementCycles.SingleOrDefaultAsync(item =>
                    item.OrganizationId == organizationId &&
                    item.BankStatementCycleId == selected.BankStatementCycleId);
                if (saved is null)
                {
                    // A stored id with no matching row is treated as an error, not as a new
                    // statement to drop; the catch below reports it and leaves the local edits in
                    // place.
                    throw new InvalidOperationException("The statement no longer exists. Reload to check its current status.");
                }
            }

            // If the organization or selected statement changed during the query, writing the
            // saved values would touch an item the user is no longer editing, so nothing is
            // applied.
            if (organizationId != _currentOrgId || !ReferenceEquals(selected, SelectedStatement))
            {
                return;
            }

            // The flag stays true while several properties are reassigned and is cleared before
            // the single QueueWorkspaceRefresh call after the block.
            _suppressWorkspaceRefresh = true;
            try
            {
                if (saved is not null)
                {
                    // A missing start date falls back to the first day of the cycle month, so a
                    // cycle date on the 31st gives the 1st of that same month.
                    selected.StatementStartDate = saved.StatementStartDate ??
                        new DateTime(saved.CycleDate.Year, saved.CycleDate.Month, 1);
                    selected.CycleDate = saved.CycleDate;
                    selected.OpeningBalance = saved.OpeningBalance;
                    selected.StatementTotal = saved.StatementTotal;
                    selected.InterestEarned = saved.InterestEarned;
                    selected.IsReconciled = saved.IsReconciled;
                }
                else
                {
                    // The handler is detached before removal so the dropped statement is no longer
                    // wired to this view model.
                    selected.PropertyChanged -= Cycle_PropertyChanged;
                    Statements.Remove(selected);
                    RefreshVisibleStatements();
                    // Picks the first statement left visible after the refresh, or null when the
                    // list is now empty.
                    SelectedStatement = VisibleStatements.FirstOrDefault();
                }

                IsStatementEditing = false;
                HasUnsavedStatementChanges = false;
                ResetStatementInspection();
            }
            finally
            {
                // Runs even if a property setter throws, so the flag cannot stay stuck at true.
                _suppressWorkspaceRefresh = false;
            }

            QueueWorkspaceRefresh();
            OperationStatus.Complete("Statement edits discarded locally. Saved financial records were not changed.");
        }
        catch (Exception exception)
        {
            _organizationLoads.ReportFailure(exception, OperationStatus,
                "canceling statement edits", "The saved statement could not be restored.");
        }
    }

    /// <summary>
    /// Clears every cached collection, selection, summary and loaded flag for the current account
    /// so the next EnsureWorkspaceToolsAsync reloads from scratch.
    /// </summary>
    private void ResetAccountTools()
    {
        Interlocked.Increment(ref _pendingPostingRefreshVersion);
        ResetAcceptedPostingRecovery();
        ResetCorrectionFundEditor();
        _toolsAccountKey = null;
        // Chained assignment sets all four loaded flags to false in one statement.
        _depositToolsLoaded = _correctionHistoryLoaded = _correctionEditorLoaded = _healthReviewLoaded = false;
        DepositCandidates.Clear();
        DepositBatches.Clear();
        VisibleDepositBatches.Clear();
        PendingFinancialPostings.Clear();
        OnPropertyChanged(nameof(HasPendingFinancialPostings));
        FinancialAdjustmentHistory.Clear();
        VisibleFinancialAdjustmentHistory.Clear();
        FinancialAdjustmentFunds.Clear();
        FinancialSourceRecords.Clear();
        _allFinancialSourceRecords.Clear();
        FinancialAdjustmentSourceFund = FinancialAdjustmentDestinationFund = null;
        SelectedDepositBatch = null;
        SelectedFinancialAdjustment = null;
        ReconciliationExceptions.Clear();
        VisibleReconciliationExceptions.Clear();
        UndepositedAging.Clear();
        UndepositedTransactionCount = 0;
        UndepositedTotal = 0;
        OldestUndepositedDate = null;
        ResetStatementImport();
        RefreshStatementAttention();
    }

    /// <summary>
    /// Serializes tool loading through _workspaceRefreshLock so only one load runs at a time for
    /// the selected account.
    /// </summary>
    private async Task LoadWorkspaceToolsAsync()
    {
        var organizationId = _currentOrgId;
        var accountId = SelectedAccount?.BankAccountId;
        if (string.IsNullOrWhiteSpace(organizationId) || string.IsNullOrWhiteSpace(accountId))
        {
            return;
        }

        await _workspaceRefreshLock.WaitAsync();
        try
        {
            // The selection may have changed while waiting for the lock; returning here still runs
            // the finally block, which releases the lock.
            if (organizationId != _currentOrgId || accountId != SelectedAccount?.BankAccountId)
            {
                return;
            }

            IsBusy = true;
            // The context is disposed when the try block exits, before the finally block releases
            // the lock.
            await using var db = await _sessions.OpenAsync();
            await EnsureWorkspaceToolsAsync(db, organizationId, accountId);
        }
        catch (Exception exception)
        {
            _organizationLoads.ReportFailure(exception, OperationStatus,
                "loading banking tools", "The selected view could not be loaded.");
        }
        finally
        {
            IsBusy = false;
            _workspaceRefreshLock.Release();
        }
    }

    private async Task EnsureWorkspaceToolsAsync(CharitySyncDbContext db, string organizationId, string accountId)
    {
        // The key joins both ids, for example "org1|acc7"; changing either id resets all tools
        // before any loading.
        var key = organizationId + "|" + accountId;
        if (_toolsAccountKey != key)
        {
            ResetAccountTools();
            _toolsAccountKey = key;
        }

        // Health review is skipped in the settings and accounting workspaces. Its flag is set only
        // if the selection is unchanged after the load, so a load made stale by a switch is
        // retried on the next call.
        if (!_healthReviewLoaded && !IsSettingsWorkspace && !IsAccountingWorkspace)
        {
            await LoadReconciliationHealthAsync(organizationId, accountId);
            if (organizationId != _currentOrgId || accountId != SelectedAccount?.BankAccountId)
            {
                return;
            }

            _healthReviewLoaded = true;
        }

        // Deposit data is needed by both the deposits and history workspaces, and loads once per
        // key.
        if (!_depositToolsLoaded && (IsDepositsWorkspace || IsHistoryWorkspace))
        {
            await LoadDepositWorkspaceAsync(db, organizationId, accountId);
            _depositToolsLoaded = true;
        }

        // History reloads when it has never loaded, or when advanced actions are now shown but the
        // editor data is not loaded yet. The |= keeps the editor flag true once set, so hiding
        // advanced actions does not force a reload.
        if (IsHistoryWorkspace && (!_correctionHistoryLoaded || (ShowAdvancedActions && !_correctionEditorLoaded)))
        {
            await LoadFinancialAdjustmentWorkspaceAsync(db, organizationId, accountId, ShowAdvancedActions);
            _correctionHistoryLoaded = true;
            _correctionEditorLoaded |= ShowAdvancedActions;
        }

        // Runs on every call, even when every loader above was skipped.
        RefreshHistoryViews();
    }

    private void RefreshStatementRecordViews()
    {
        // A null review yields an empty list. Each call builds a new collection instead of editing
        // the old one in place.
        VisibleStatementRecords = new(FilterStatementRecords(
            CurrentStatementReview?.Records ?? [],
            StatementRecordSearch,
            StatementRecordFilter,
            StatementRecordSort));
        // Clears a selection that the new search, filter or sort no longer shows.
        if (SelectedStatementRecord is not null && !VisibleStatementRecords.Contains(SelectedStatementRecord))
        {
            SelectedStatementRecord = null;
        }
        OnPropertyChanged(nameof(FilteredRecordSummary));
    }

    /// <summary>
    /// Applies search, then an exact-label filter, then a sort. An unknown or null filter keeps
    /// every record, and an unknown sort falls back to date ascending. RecordId breaks ties so
    /// equal keys keep a fixed order. The query is deferred and is evaluated again each time it is
    /// enumerated.
    /// </summary>
    public static IEnumerable<StatementReviewRecord> FilterStatementRecords(
        IEnumerable<StatementReviewRecord> records, string? search, string? filter, string? sort)
    {
        var matches = records.Where(item => MatchesHistorySearch(search,
            item.Description, item.Reference, item.RecordId, item.TypeLabel, item.SummaryDescription,
            item.ShortReference));
        matches = filter switch
        {
            "Not fully cleared" => matches.Where(item => item.ClearedAllocationCount != item.AllocationCount),
            "Linked to another statement" => matches.Where(item => item.ReconciliationStatus == "Linked to another statement"),
            "Receipts" => matches.Where(item => item.Kind == StatementReviewRecordKind.Income),
            "Payments" => matches.Where(item => item.Kind == StatementReviewRecordKind.Expense),
            "Transfers / adjustments" => matches.Where(item => item.Kind == StatementReviewRecordKind.Adjustment),
            _ => matches
        };
        return sort switch
        {
            "Date (newest first)" => matches.OrderByDescending(item => item.Date).ThenBy(item => item.RecordId),
            "Amount (largest first)" => matches.OrderByDescending(item => Math.Abs(item.Amount)).ThenBy(item => item.RecordId),
            "Description" => matches.OrderBy(item => item.SummaryDescription).ThenBy(item => item.RecordId),
            _ => matches.OrderBy(item => item.Date).ThenBy(item => item.RecordId)
        };
    }

    /// <summary>
    /// "All account history" ignores dates. "Before selected statement" keeps rows dated strictly
    /// before the start. Any other scope keeps rows from start to end inclusive, comparing date
    /// parts only, so a row at 15:00 on the end date is included. Without both dates every scope
    /// except the first returns an empty list.
    /// </summary>
    public static IEnumerable<ReconciliationExceptionRow> FilterExceptions(
        IEnumerable<ReconciliationExceptionRow> rows, DateTime? start, DateTime? end, string? scope)
        => scope switch
        {
            "All account history" => rows,
            "Before selected statement" when start.HasValue && end.HasValue => rows.Where(item => item.TransactionDate.Date < start.Value.Date),
            _ when start.HasValue && end.HasValue => rows.Where(item =>
                item.TransactionDate.Date >= start.Value.Date && item.TransactionDate.Date <= end.Value.Date),
            _ => []
        };

    private void RefreshStatementAttention()
    {
        OnPropertyChanged(nameof(StatementAttentionHeadline));
        var start = CurrentStatementReview?.StartDate ?? SelectedStatement?.StatementStartDate;
        var end = CurrentStatementReview?.EndDate ?? SelectedStatement?.CycleDate;
        VisibleReconciliationExceptions = new(FilterExceptions(ReconciliationExceptions, start, end, ExceptionScope));
        OnPropertyChanged(nameof(ScopedExceptionSummary));
        // Counts older rows on their own, whatever ExceptionScope is selected.
        var olderCount = FilterExceptions(ReconciliationExceptions, start, end, "Before selected statement").Count();
        OlderAccountItemsSummary = !_healthReviewLoaded ? "Older account warnings have not been refreshed yet."
            : olderCount == 0 ? "No older aged warnings are listed for this account."
            : $"{olderCount} older aged item(s) on this account. They are separate from this statement; review whether they affect its opening balance.";

        if (CurrentStatementReview is null)
        {
            // Both branches give the same text, whether or not a statement is selected.
            StatementAttentionSummary = SelectedStatement is null
                ? "Select a saved statement. Its balance and records load automatically; unsaved edits are excluded."
                : "Select a saved statement. Its balance and records load automatically; unsaved edits are excluded.";
            return;
        }

        // Counts records with fewer cleared than total allocations, unlike the record filter,
        // which matches any mismatch.
        var uncleared = CurrentStatementReview.Records.Count(item =>
            item.ClearedAllocationCount < item.AllocationCount);
        var linked = CurrentStatementReview.Records.Count(item =>
            item.ReconciliationStatus == "Linked to another statement");
        StatementAttentionSummary = CurrentStatementReview.IsReconciled
            ? "This statement is already reconciled. Reviewing it does not reopen or change records."
            : Math.Abs(CurrentStatementReview.Preview.Difference) >= 0.005m
            ? $"This statement differs by {CurrentStatementReview.Preview.Difference:C}. Review cleared status, missing payments/receipts, and transfers against the bank statement. No balancing entry will be created automatically."
            : linked > 0
            ? $"The balance matches, but {linked} record(s) are linked to another statement. Resolve those links before finalizing."
            : "The saved balance matches. Confirm the records against your bank statement, then finalize this statement only.";
        // Appended after every branch above, including reconciled statements and a count of zero.
        StatementAttentionSummary += $" {uncleared} transaction(s) are not fully cleared and are excluded wholly or partly from the balance. They may be outstanding; verify before marking them cleared.";
    }

    /// <summary>
    /// Incrementing the version makes any readiness load already running discard its result. A
    /// fresh load starts only in the accounting workspace, is not awaited, and handles its own
    /// errors.
    /// </summary>
    private void AccountingPeriodChanged()
    {
        Interlocked.Increment(ref _periodReadinessVersion);
        PeriodStatementReadiness = null;
        HasCurrentLedgerExport = false;
        RefreshMonthEndChecklist();
        if (IsAccountingWorkspace)
        {
            _ = RefreshPeriodReadinessAsync();
        }
    }

    [RelayCommand]
    public async Task RefreshPeriodReadinessAsync()
    {
        if (_accountingControls is null || string.IsNullOrWhiteSpace(_currentOrgId))
        {
            return;
        }

        var organizationId = _currentOrgId;
        var start = AccountingPeriodStart.Date;
        var end = AccountingPeriodEnd.Date;
        // The captured value is compared after the awaits; any later call to this method or to
        // AccountingPeriodChanged increments the counter and makes this run stale.
        var version = Interlocked.Increment(ref _periodReadinessVersion);
        PeriodStatementReadiness = null;
        RefreshMonthEndChecklist();
        // A reversed range leaves readiness null, with the checklist already rebuilt in that state
        // above.
        if (end < start)
        {
            return;
        }

        try
        {
            var readiness = await _accountingControls.LoadPeriodStatementReadinessAsync(
                organizationId, start, end);
            var closes = await _accountingControls.LoadPeriodClosesAsync(organizationId);
            // Discards results if a newer request started, or if the organization or period dates
            // changed during the loads.
            if (version != _periodReadinessVersion || organizationId != _currentOrgId ||
                start != AccountingPeriodStart.Date || end != AccountingPeriodEnd.Date)
            {
                return;
            }

            PeriodStatementReadiness = readiness;
            PeriodCloses = new(closes);
            RefreshHistoryViews();
            RefreshMonthEndChecklist();
        }
        catch (Exception exception)
        {
            // Errors from a superseded run are dropped instead of reported.
            if (version == _periodReadinessVersion && organizationId == _currentOrgId)
            {
                _organizationLoads.ReportFailure(exception, OperationStatus,
                    "checking all-account period readiness", "Period readiness could not be checked.");
            }
        }
    }

    /// <summary>
    /// Builds three checklist items. Readiness counts only when its dates exactly match the chosen
    /// period, and a reversed range marks no item complete except the export item.
    /// </summary>
    public static IReadOnlyList<MonthEndChecklistItem> BuildPeriodChecklist(
        PeriodStatementReadiness? readiness, bool exported,
        DateTime start, DateTime end,
        IEnumerable<FinancialPeriodCloseEntity> closes)
    {
        var isValidRange = end.Date >= start.Date;
        var readinessMatchesPeriod = isValidRange && readiness?.StartDate == start.Date &&
            readiness.EndDate == end.Date;
        // Closed only if one close that is not reopened covers the whole range: a close running
        // from the 1st of January to the 31st of March covers February, but one that ends
        // mid-February does not.
        var isAlreadyClosed = isValidRange && closes.Any(item => !item.IsReopened &&
            item.PeriodStart.Date <= start.Date && item.PeriodEnd.Date >= end.Date);
        return
        [
            new()
            {
                Title = "Reconcile every active bank account",
                IsComplete = readinessMatchesPeriod && readiness!.IsReady,
                Detail = !isValidRange ? "Choose a valid period."
                    : !readinessMatchesPeriod ? "Refresh readiness to check statements for all accounts."
                    : readiness!.Accounts.Count == 0 ? "No active bank accounts are available."
                    : readiness.IsReady ? $"All {readiness.Accounts.Count} active accounts have reconciled statements."
                    : string.Join("; ", readiness.Accounts.Where(item => !item.IsReady)
                        .Select(item => $"{item.AccountName}: {item.Detail}")
                        .Concat(readiness.OtherOpenStatementCount > 0
                            ? [$"{readiness.OtherOpenStatementCount} open statement(s) linked to inactive accounts also require review."]
                            : [])
                        .Concat(readiness.OtherInvalidStatementCount > 0
                            ? [$"{readiness.OtherInvalidStatementCount} statement(s) refer to a missing bank account; restore or correct those account links."]
                            : []))
            },
            new() { Title = "Review and export the organization-wide ledger", IsComplete = exported, IsAdvisory = true,
                Detail = exported ? "Export created for this period during this session. Export again after financial changes."
                    : "Create a PDF or Excel ledger and retain it with the close records. This is a review step, not a recorded bank reconciliation." },
            new() { Title = "Lock the organization's books", IsComplete = isAlreadyClosed,
                Detail = isAlreadyClosed ? "This range is protected by a closed accounting period."
                    : "Closing applies to all accounts. The service rechecks statement readiness and ledger balance; reopening requires an audit reason." }
        ];
    }

    [RelayCommand]
    public async Task ExportStatementReviewExcelAsync()
    {
        var organizationId = _currentOrgId;
        var selected = SelectedStatement;
        // The statement is read again first; the export only runs if the organization and
        // selection are unchanged afterwards and a review is loaded.
        await ReadSelectedStatementAsync(true, false);
        if (organizationId == _currentOrgId && ReferenceEquals(selected, SelectedStatement) && CurrentStatementReview is { } review)
        {
            try
            {
                var path = await _financialReportExports.ExportExcelAsync(
                    BuildStatementReviewExport(review),
                    $"statement-review-{review.EndDate:yyyyMMdd}-{review.BankStatementCycleId}");
                OperationStatus.Complete("Statement review exported with its balance breakdown and all allocations. Display filters do not limit this export.");
                // The status is already marked complete before the file opens, so a launcher
                // failure is reported even though the file was written.
                await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(
                    new Microsoft.Maui.ApplicationModel.OpenFileRequest("Open statement review",
                    new Microsoft.Maui.Storage.ReadOnlyFile(path)));
            }
            catch (Exception exception)
            {
                _organizationLoads.ReportFailure(exception, OperationStatus,
                    "exporting statement review", "The statement review could not be exported.");
            }
        }
    }
}
