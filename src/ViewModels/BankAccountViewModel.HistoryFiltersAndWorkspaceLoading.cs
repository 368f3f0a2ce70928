/*
 * Filters, pages and exports the deposit, correction and closed-period history of the bank account
 * view model, and reloads the selected account's workspace when the selection changes. The three
 * GetFiltered methods run each source through FilterHistory's date cutoff and then
 * MatchesHistorySearch. RefreshHistoryViews trims those results to HistoryDisplayLimit and repairs
 * the selections, and the export reuses the same filtered lists without that limit. Choosing a
 * statement resets its dependent state, copies its values into the editable fields, switches
 * account if needed and queues a workspace refresh. Refreshes share _workspaceRefreshVersion and a
 * semaphore, so only the newest queued request does the load.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using System.Collections.ObjectModel;

namespace CharitySync.ViewModels;

public partial class BankAccountViewModel : ObservableObject
    , IRecipient<SelectedOrganizationChangedMessage>
{
    /// <summary>
    /// Lists the distinct statement years for the selected account, newest first, after a fixed
    /// "All years" entry; statements dated in two different years of one account give three
    /// entries. With no selected account, only statements whose account id is also null match.
    /// </summary>
    private void RefreshStatementYearFilters()
    {
        var selectedAccountId = SelectedAccount?.BankAccountId;
        var years = Statements
            .Where(item => item.Account?.BankAccountId == selectedAccountId)
            .Select(item => item.CycleDate.Year)
            .Distinct()
            .OrderByDescending(year => year)
            .Select(year => year.ToString(System.Globalization.CultureInfo.InvariantCulture));
        StatementYearFilters = new ObservableCollection<string>(
            new[] { "All years" }.Concat(years));

        // A year kept from another account may be missing from the new list, so it falls back to
        // "All years" and the picker never holds a value outside its items.
        if (!StatementYearFilters.Contains(SelectedStatementYear))
            SelectedStatementYear = "All years";
    }

    [RelayCommand]
    private void ResetHistoryFilters()
    {
        // Restores the defaults, including the page size of 50, and rebuilds the lists at once so
        // the view and the filter fields agree.
        HistorySearchText = string.Empty;
        SelectedHistoryRange = "All history";
        HistoryDisplayLimit = 50;
        RefreshHistoryViews();
    }

    [RelayCommand]
    private void ShowMoreHistory()
    {
        // Each call widens the window by 50 (50, 100, 150…); the visible lists are rebuilt from
        // the filtered results rather than appended to.
        HistoryDisplayLimit += 50;
        RefreshHistoryViews();
    }

    private void RefreshHistoryViews()
    {
        // Each filter is materialized once, so the Count checks and Take calls below reuse the
        // same list instead of re-running the query.
        var deposits = GetFilteredDepositBatches();
        var adjustments = GetFilteredAdjustments();
        var periodCloses = GetFilteredPeriodCloses();

        // One limit applies to each list on its own, so every list shows up to HistoryDisplayLimit
        // rows.
        VisibleDepositBatches = new ObservableCollection<DepositBatchRow>(deposits.Take(HistoryDisplayLimit));
        VisibleFinancialAdjustmentHistory = new ObservableCollection<FinancialAdjustmentRow>(adjustments.Take(HistoryDisplayLimit));
        VisiblePeriodCloses = new ObservableCollection<FinancialPeriodCloseEntity>(periodCloses.Take(HistoryDisplayLimit));

        // True while any list still has hidden rows: with 120 deposits, 30 corrections and a limit
        // of 50, it stays true at 100 and becomes false at 150.
        HasMoreHistory = deposits.Count > HistoryDisplayLimit
            || adjustments.Count > HistoryDisplayLimit
            || periodCloses.Count > HistoryDisplayLimit;
        HasActiveHistoryFilter = SelectedHistoryRange != "All history"
            || !string.IsNullOrWhiteSpace(HistorySearchText);
        // Only deposits and corrections count as results here and in the summary; closed periods
        // are left out of both.
        HasHistoryResults = deposits.Count > 0 || adjustments.Count > 0;
        HistoryDisplaySummary =
            $"Deposits {VisibleDepositBatches.Count} of {deposits.Count} · "
            + $"corrections {VisibleFinancialAdjustmentHistory.Count} of {adjustments.Count}";

        // A selection that is still visible is kept; otherwise the first non-reversed deposit is
        // chosen, or null when every visible deposit is reversed or none exist.
        if (SelectedDepositBatch is null || !VisibleDepositBatches.Contains(SelectedDepositBatch))
            SelectedDepositBatch = VisibleDepositBatches.FirstOrDefault(item => !item.IsReversed);

        if (SelectedFinancialAdjustment is null || !VisibleFinancialAdjustmentHistory.Contains(SelectedFinancialAdjustment))
            SelectedFinancialAdjustment = VisibleFinancialAdjustmentHistory.FirstOrDefault();

        if (SelectedPeriodClose is null || !VisiblePeriodCloses.Contains(SelectedPeriodClose))
            SelectedPeriodClose = VisiblePeriodCloses.FirstOrDefault();
    }

    /// <summary>
    /// Dates use the "d" format and amounts the "C" format of the current culture, so users can
    /// search for the text as it is displayed.
    /// </summary>
    private List<DepositBatchRow> GetFilteredDepositBatches() =>
        FilterHistory(DepositBatches, item => item.DepositDate, SelectedHistoryRange, DateTime.Today)
            .Where(item => MatchesHistorySearch(
                HistorySearchText,
                item.Reference,
                item.ReversalReason,
                item.Status,
                item.DepositDate.ToString("d"),
                item.TotalAmount.ToString("C")))
            .ToList();

    private List<FinancialAdjustmentRow> GetFilteredAdjustments() =>
        FilterHistory(FinancialAdjustmentHistory, item => item.EffectiveDate, SelectedHistoryRange, DateTime.Today)
            .Where(item => MatchesHistorySearch(
                HistorySearchText,
                item.AdjustmentType,
                item.Description,
                item.Reason,
                item.Accounts,
                item.Status,
                item.EffectiveDate.ToString("d"),
                item.Amount.ToString("C")))
            .ToList();

    /// <summary>
    /// Filtered by PeriodEnd; the status is searchable as the literal "Reopened" or "Closed", and
    /// only the debit total is searchable as an amount.
    /// </summary>
    private List<FinancialPeriodCloseEntity> GetFilteredPeriodCloses() =>
        FilterHistory(PeriodCloses, item => item.PeriodEnd, SelectedHistoryRange, DateTime.Today)
            .Where(item => MatchesHistorySearch(
                HistorySearchText,
                item.Reason,
                item.ReopenReason,
                item.IsReopened ? "Reopened" : "Closed",
                item.PeriodStart.ToString("d"),
                item.PeriodEnd.ToString("d"),
                item.DebitTotal.ToString("C")))
            .ToList();

    [RelayCommand]
    private async Task ExportFilteredHistoryAsync()
    {
        // The export works on the full filtered lists, not on the display-limited visible ones.
        var deposits = GetFilteredDepositBatches();
        var adjustments = GetFilteredAdjustments();
        var periodCloses = GetFilteredPeriodCloses();
        // Closed periods do not count here, matching the export below, which leaves them out.
        if (deposits.Count == 0 && adjustments.Count == 0)
        {
            OperationStatus.Fail("There is no matching account history to export.");
            return;
        }

        try
        {
            OperationStatus.Begin("Creating the account history export...");
            var document = BuildHistoryExportDocument(
                SelectedAccount?.DisplayName ?? "All accounts",
                SelectedHistoryRange,
                HistorySearchText,
                deposits,
                adjustments,
                periodCloses,
                includeOrganizationPeriods: false);
            // Any format value other than "PDF" produces an Excel file.
            var exportPdf = SelectedHistoryExportFormat == "PDF";
            // A local timestamp to the second keeps successive exports from sharing a name.
            var fileName = $"account-history-{DateTime.Now:yyyyMMdd-HHmmss}";
            var path = exportPdf
                ? await _financialReportExports.ExportPdfAsync(document, fileName)
                : await _financialReportExports.ExportExcelAsync(document, fileName);
            OperationStatus.Complete("Filtered account history " + (exportPdf ? "PDF" : "Excel file") + " created.");
            // The launch runs after the completion message; if opening the file throws, the catch
            // below still reports it.
            await Launcher.Default.OpenAsync(new OpenFileRequest("Open account history", new ReadOnlyFile(path)));
        }
        catch (Exception ex)
        {
            _organizationLoads.ReportFailure(
                ex,
                OperationStatus,
                "exporting account history",
                "The account history could not be exported.");
        }
    }

    /// <summary>
    /// Builds a document with three sections in a fixed order (Deposits, Corrections, Closed
    /// periods); the values in each row array follow the order of that section's columns, and the
    /// third column argument sets a relative width.
    /// </summary>
    internal static FinancialReportExportDocument BuildHistoryExportDocument(
        string accountName,
        string historyRange,
        string? searchText,
        IReadOnlyCollection<DepositBatchRow> deposits,
        IReadOnlyCollection<FinancialAdjustmentRow> adjustments,
        IReadOnlyCollection<FinancialPeriodCloseEntity> periodCloses,
        bool includeOrganizationPeriods = true)
    {
        // Example subtitle: "Main account | Last 12 months | Search: gift", with the search text
        // trimmed.
        var searchSummary = string.IsNullOrWhiteSpace(searchText)
            ? "No search filter"
            : "Search: " + searchText.Trim();

        // Closed-period rows show the reopen reason in the Reason column when the period is
        // reopened and that reason is not blank, and the close reason otherwise.
        var document = new FinancialReportExportDocument(
            "CharitySync Account History",
            $"{accountName} | {historyRange} | {searchSummary}",
            [
                new FinancialReportExportSection(
                    "Deposits",
                    [
                        new FinancialReportExportColumn("Date", FinancialReportCellFormat.Date, 1d),
                        new FinancialReportExportColumn("Reference", FinancialReportCellFormat.Text, 2d),
                        new FinancialReportExportColumn("Amount", FinancialReportCellFormat.Currency, 1d),
                        new FinancialReportExportColumn("Allocations", FinancialReportCellFormat.Integer, 1d),
                        new FinancialReportExportColumn("Status", FinancialReportCellFormat.Text, 1d),
                        new FinancialReportExportColumn("Reversal reason", FinancialReportCellFormat.Text, 2d)
                    ],
                    deposits
                        .Select(item => (IReadOnlyList<object>)new object[]
                        {
                            item.DepositDate,
                            item.Reference,
                            item.TotalAmount,
                            item.AllocationCount,
                            item.Status,
                            item.ReversalReason
                        })
                        .ToList(),
                    null,
                    null),
                new FinancialReportExportSection(
                    "Corrections",
                    [
                        new FinancialReportExportColumn("Date", FinancialReportCellFormat.Date, 1d),
                        new FinancialReportExportColumn("Type", FinancialReportCellFormat.Text, 1d),
                        new FinancialReportExportColumn("Description", FinancialReportCellFormat.Text, 2d),
                        new FinancialReportExportColumn("Accounts", FinancialReportCellFormat.Text, 1.5),
                        new FinancialReportExportColumn("Amount", FinancialReportCellFormat.Currency, 1d),
                        new FinancialReportExportColumn("Status", FinancialReportCellFormat.Text, 1d),
                        new FinancialReportExportColumn("Reason", FinancialReportCellFormat.Text, 2d)
                    ],
                    adjustments
                        .Select(item => (IReadOnlyList<object>)new object[]
                        {
                            item.EffectiveDate,
                            item.AdjustmentType,
                            item.Description,
                            item.Accounts,
                            item.Amount,
                            item.Status,
                            item.Reason
                        })
                        .ToList(),
                    null,
                    null),
                new FinancialReportExportSection(
                    "Closed periods",
                    [
                        new FinancialReportExportColumn("Start", FinancialReportCellFormat.Date, 1d),
                        new FinancialReportExportColumn("End", FinancialReportCellFormat.Date, 1d),
                        new FinancialReportExportColumn("Status", FinancialReportCellFormat.Text, 1d),
                        new FinancialReportExportColumn("Journal lines", FinancialReportCellFormat.Integer, 1d),
                        new FinancialReportExportColumn("Debit total", FinancialReportCellFormat.Currency, 1d),
                        new FinancialReportExportColumn("Credit total", FinancialReportCellFormat.Currency, 1d),
                        new FinancialReportExportColumn("Reason", FinancialReportCellFormat.Text, 2d)
                    ],
                    periodCloses
                        .Select(item => (IReadOnlyList<object>)new object[]
                        {
                            item.PeriodStart,
                            item.PeriodEnd,
                            item.IsReopened ? "Reopened" : "Closed",
                            item.JournalLineCount,
                            item.DebitTotal,
                            item.CreditTotal,
                            item.IsReopened && !string.IsNullOrWhiteSpace(item.ReopenReason)
                                ? item.ReopenReason
                                : item.Reason
                        })
                        .ToList(),
                    null,
                    null)
            ],
            false,
            false);

        // Take(2) depends on "Closed periods" being the third section; the with-expression returns
        // a copy that keeps only Deposits and Corrections.
        if (!includeOrganizationPeriods)
            return document with { Sections = document.Sections.Take(2).ToList() };

        return document;
    }

    /// <summary>
    /// Returns a deferred query, so dateSelector runs only when the caller enumerates it.
    /// </summary>
    internal static IEnumerable<T> FilterHistory<T>(
        IEnumerable<T> source,
        Func<T, DateTime> dateSelector,
        string selectedRange,
        DateTime today)
    {
        // The cutoff is midnight of today minus the range; AddMonths and AddYears clamp to the
        // last valid day of the month, and any other label, including "All history", means no
        // cutoff.
        DateTime? cutoff = selectedRange switch
        {
            "Last 12 months" => today.Date.AddMonths(-12),
            "Last 24 months" => today.Date.AddMonths(-24),
            "Last 5 years" => today.Date.AddYears(-5),
            _ => null
        };

        // The cutoff is inclusive: an item dated exactly at midnight on the cutoff day is kept.
        return source.Where(item => !cutoff.HasValue || dateSelector(item) >= cutoff.Value);
    }

    internal static bool MatchesHistorySearch(string? searchText, params string?[] searchableValues)
    {
        // Surrounding spaces are ignored, so "  gift " matches "Gift Aid" under the culture-aware,
        // case-insensitive comparison; a blank term matches everything and null values never
        // match.
        var term = searchText?.Trim();
        return string.IsNullOrEmpty(term)
            || searchableValues.Any(value => value?.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false);
    }

    /// <summary>
    /// A hand-written setter, because selecting a statement must reset dependent state in a set
    /// order before the change is announced.
    /// </summary>
    public BankStatementCycle? SelectedStatement
    {
        get => _selectedStatement;
        set
        {
            // Reference equality makes reassigning the same instance a no-op, so no reset or
            // refresh runs.
            if (ReferenceEquals(_selectedStatement, value))
                return;

            _selectedStatement = value;
            // Import, inspection, editing and advanced-action state belong to the previous
            // statement and are cleared before the flags and notifications.
            ResetStatementImport();
            ResetStatementInspection();
            IsStatementEditing = false;
            ShowAdvancedActions = false;
            HasSelectedStatement = value is not null;
            // Only a statement with a non-blank id counts as persisted; a new unsaved statement is
            // selected but not persisted.
            HasPersistedSelectedStatement = !string.IsNullOrWhiteSpace(value?.BankStatementCycleId);
            OnPropertyChanged(nameof(SelectedStatement));
            OnPropertyChanged(nameof(CanEditStatementFields));
            NotifyStatementInspectionCommands();
            SyncFromSelectedStatement();

            // While the flag is raised, selection stops after syncing fields, with no account
            // switch and no refresh.
            if (_suppressWorkspaceRefresh)
                return;

            // A statement from another account switches the account with the flag raised, then one
            // refresh is queued below for the pair.
            if (value?.Account is not null && value.Account.BankAccountId != SelectedAccount?.BankAccountId)
            {
                _suppressWorkspaceRefresh = true;
                SelectedAccount = value.Account;
                _suppressWorkspaceRefresh = false;
            }
            QueueWorkspaceRefresh();
        }
    }

    // SyncFromSelectedStatement
    // Pushes the selected statement's data into the editable properties
    // so the view always shows the current statement's values.

    private void SyncFromSelectedStatement()
    {
        // With no statement, the editable fields keep their previous values.
        if (SelectedStatement is null) return;

        StatementDate = SelectedStatement.CycleDate;
        StatementEndingBalance = SelectedStatement.StatementTotal;
        OpeningBalance = SelectedStatement.OpeningBalance;
        InterestEarned = SelectedStatement.InterestEarned;

        // Runs once, after all four values are set.
        Recalculate();
    }

    /// <summary>
    /// Loading and refreshing are the same operation.
    /// </summary>
    [RelayCommand]
    public Task LoadAsync() => RefreshAsync();

    private async Task<bool> ConfirmDiscardUnsavedChangesAsync(string action)
    {
        // With nothing unsaved, the action may go ahead without asking.
        if (!HasUnsavedChanges)
            return true;

        var page = AppPage.Current;
        if (page is null)
        {
            // Without a page to show a dialog, it warns and returns false, so callers treat the
            // action as cancelled.
            OperationStatus.ShowWarning($"Save pending changes before attempting to {action}.");
            return false;
        }
        // Returns true only when the user picks "Discard and continue".
        return await page.DisplayAlertAsync(
            "Unsaved account information",
            $"{UnsavedChangesMessage} Discard them and {action}?",
            "Discard and continue",
            "Keep editing");
    }

    private void QueueWorkspaceRefresh()
    {
        // No refresh is queued without an organization and a selected account.
        if (string.IsNullOrWhiteSpace(_currentOrgId) || SelectedAccount is null)
            return;

        // Each request takes a new version number; the task is not awaited, and its exceptions are
        // handled inside the refresh method.
        var version = Interlocked.Increment(ref _workspaceRefreshVersion);
        _ = RefreshSelectedAccountWorkspaceAsync(version);
    }

    private async Task RefreshSelectedAccountWorkspaceAsync(int version)
    {
        // Refreshes run one at a time; if versions 1, 2 and 3 are queued while 1 runs, 2 sees that
        // 3 is newer and returns, and only 3 loads.
        await _workspaceRefreshLock.WaitAsync();
        try
        {
            if (version != _workspaceRefreshVersion || string.IsNullOrWhiteSpace(_currentOrgId))
                return;

            IsBusy = true;
            BusyText = "Refreshing active account...";
            // Each refresh opens its own context, which is disposed when the method ends.
            await using var ctx = await _sessions.OpenAsync();
            await LoadSelectedAccountWorkspaceAsync(ctx, _currentOrgId);
            // The success message is skipped when a newer request arrived during the load.
            if (version == _workspaceRefreshVersion)
                OperationStatus.Complete("Active account information refreshed.");
        }
        catch (Exception ex)
        {
            _organizationLoads.ReportFailure(
                ex,
                OperationStatus,
                "refreshing the active bank account",
                "The selected bank account could not be refreshed.");
        }
        finally
        {
            // Runs for stale early returns too; because the lock is still held, no other refresh
            // is running when busy state is cleared.
            IsBusy = false;
            BusyText = "Ready";
            _workspaceRefreshLock.Release();
        }
    }

    /// <summary>
    /// Loads only account-specific data and functionality for the workspace
    /// currently visible to the user.
    /// </summary>
    private async Task LoadSelectedAccountWorkspaceAsync(CharitySyncDbContext ctx, string orgId)
    {
        // The account id is captured before any await, so the checks below can tell whether the
        // user switched account or organization meanwhile.
        var selectedAccountId = SelectedAccount?.BankAccountId;
        if (!string.IsNullOrWhiteSpace(selectedAccountId))
            await EnsureWorkspaceToolsAsync(ctx, orgId, selectedAccountId);
        await RefreshPendingFinancialPostingsAsync();
        // After each await, a change of organization or account stops the load so results for the
        // old selection go no further.
        if (orgId != _currentOrgId || selectedAccountId != SelectedAccount?.BankAccountId)
            return;
        if (IsAccountingWorkspace)
            await RefreshPeriodReadinessAsync();
        if (orgId != _currentOrgId || selectedAccountId != SelectedAccount?.BankAccountId)
            return;

        // The selected statement is read only when it is persisted, without showing its records.
        if (HasPersistedSelectedStatement)
            await ReadSelectedStatementAsync(showRecords: false, duringWorkspaceLoad: true);
        // Attention flags and the month-end checklist are recalculated last, from the data loaded
        // above.
        RefreshStatementAttention();
        RefreshMonthEndChecklist();
    }
}
