/*
 * Defines the fixed workspace, record filter, sort and exception-scope choices, and derives the
 * flags, labels and command gates the bank account view binds to. Workspace changes go through
 * ShowWorkspaceAsync, which narrows the pending postings to the new scope and then reloads data,
 * stopping after each await if the organization or workspace has changed. The Can* gates combine
 * edit access, busy, reading and posting flags, and unsaved drafts; NotifyDraftControls re-raises
 * them when drafts change. Reopening a reconciled statement needs an extra access check, a reason
 * and a confirmation, and the selection is checked again after each await.
 */
using CharitySync.Data;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.Messages;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.ViewModels;

public partial class BankAccountViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    /// <summary>
    /// These exact strings are the workspace identifiers: the Is*Workspace flags and
    /// WorkspaceDescription compare ActiveWorkspace against them, so renaming one means changing
    /// every comparison.
    /// </summary>
    public IReadOnlyList<string> WorkspaceOptions { get; } = [
        "Reconcile a month", "Deposits", "History", "Account settings", "Close books (all accounts)"
    ];

    public IReadOnlyList<string> StatementRecordFilters { get; } =
        ["All records", "Matched", "Needs DM", "Warnings only", "Ignored", "Debits only", "Credits only"];
    public IReadOnlyList<string> StatementRecordSorts { get; } =
        ["Date, oldest first", "Date, newest first", "Largest amount", "Smallest amount", "Description A to Z"];
    public IReadOnlyList<string> ExceptionScopes { get; } = ["Selected statement", "Before selected statement", "All account history"];

    /// <summary>
    /// Each flag compares the same ActiveWorkspace string, so at most one of them is true.
    /// </summary>
    public bool IsReconcileWorkspace => ActiveWorkspace == "Reconcile a month";
    public bool IsDepositsWorkspace => ActiveWorkspace == "Deposits";
    public bool IsHistoryWorkspace => ActiveWorkspace == "History";
    public bool IsSettingsWorkspace => ActiveWorkspace == "Account settings";
    public bool IsAccountingWorkspace => ActiveWorkspace == "Close books (all accounts)";
    /// <summary>
    /// Close books spans all accounts, so it is the only workspace that does not use the selected
    /// account; only Reconcile and History use the selected statement.
    /// </summary>
    public bool UsesSelectedAccount => !IsAccountingWorkspace;
    public bool UsesSelectedStatement => IsReconcileWorkspace || IsHistoryWorkspace;

    /// <summary>
    /// Any unlisted value, including "Reconcile a month", falls through to the default text.
    /// </summary>
    public string WorkspaceDescription => ActiveWorkspace switch {
        "Deposits" => "Group receipts into deposits that match your bank records.",
        "History" => "Find statements, review unresolved items and trace past activity.",
        "Account settings" => "Manage your bank accounts and choose the default account.",
        "Close books (all accounts)" => "Review all accounts, export the ledger and close an accounting period.",
        _ => "Choose an account and statement, review the records, then reconcile."
    };
    /// <summary>
    /// Account and statement selection is blocked while a load, statement read or posting is
    /// running, or while drafts are unsaved.
    /// </summary>
    public bool CanChangeSelection =>
        !IsBusy && !IsReadingStatement && !IsPostingFinancial && !HasUnsavedChanges;

    /// <summary>
    /// A reconciled statement stays read-only even in editing mode; `!= true` lets a null statement
    /// through, so IsStatementEditing and edit access still decide.
    /// </summary>
    public bool CanEditStatementFields => IsStatementEditing && Access.CanEdit &&
        SelectedStatement?.IsReconciled != true && !IsBusy;

    public bool CanEditAccounts => Access.CanEdit && !AccountsLocked && !IsBusy;

    public string AccountEditorAction => AccountsLocked ? "Edit account settings" : "Lock account settings";

    /// <summary>
    /// Requires a difference of exactly 0m. The headline treats anything under 0.005 as matching,
    /// so a difference of 0.004 reads as balanced while finalizing stays disabled.
    /// </summary>
    public bool CanFinalizeStatement =>
        _statementPosting is not null && Access.CanEdit && !IsBusy && !IsPostingFinancial &&
        !IsReadingStatement && HasPersistedSelectedStatement &&
        !HasUnsavedChanges && CurrentStatementReview is { IsReconciled: false } review &&
        review.Preview.Difference == 0m;

    /// <summary>
    /// Uses the same gates as finalizing, except that the loaded review must already be reconciled.
    /// </summary>
    public bool CanReopenStatement =>
        _statementPosting is not null && Access.CanEdit && !IsBusy && !IsPostingFinancial &&
        !IsReadingStatement && HasPersistedSelectedStatement &&
        !HasUnsavedChanges && CurrentStatementReview?.IsReconciled == true;

    /// <summary>
    /// The tuple comparison checks all five parts, so imported data read for another organization,
    /// account, cycle or date range disables applying matches. For example, a different end date is
    /// enough.
    /// </summary>
    public bool CanApplyStatementMatches =>
        _statementPosting is not null && Access.CanEdit && !IsBusy && !IsPostingFinancial &&
        !IsReadingStatement && HasPersistedSelectedStatement &&
        !HasUnsavedChanges && CurrentStatementReview is { IsReconciled: false } review &&
        _importedStatementScope == (_currentOrgId!, review.BankAccountId, review.BankStatementCycleId,
            review.StartDate, review.EndDate);

    public bool HasSelectedStatementRecord => SelectedStatementRecord is not null;

    /// <summary>
    /// Yields, for example, "12 of 40 transactions"; with no review loaded the total is 0.
    /// </summary>
    public string FilteredRecordSummary =>
        $"{VisibleStatementRecords.Count} of {CurrentStatementReview?.Records.Count ?? 0} transactions";

    /// <summary>
    /// The scope is lowercased inside the sentence, for example "3 aged item(s) in: selected
    /// statement."
    /// </summary>
    public string ScopedExceptionSummary =>
        $"{VisibleReconciliationExceptions.Count} aged item(s) in: {ExceptionScope.ToLowerInvariant()}. " +
        "These are review warnings, not automatically missing deposits.";

    public string LedgerExportStatus => HasCurrentLedgerExport
        ? "Ledger export created for this period during this session. Export again after any financial changes."
        : "No ledger export has been created for this period during this session.";

    [RelayCommand]
    public async Task ShowWorkspaceAsync(string workspace)
    {
        // Unknown names are ignored and the current workspace stays.
        if (!WorkspaceOptions.Contains(workspace)) return;

        // Captured before any await so the later checks can detect an organization switch during
        // loading.
        var organizationId = _currentOrgId;
        ActiveWorkspace = workspace;
        // The collection is replaced, not edited in place, so the derived
        // HasPendingFinancialPostings is raised by hand.
        PendingFinancialPostings = new ObservableCollection<FinancialPostingPendingItem>(
            FilterPendingFinancialPostings(PendingFinancialPostings,
                IsAccountingWorkspace, SelectedAccount?.BankAccountId));
        OnPropertyChanged(nameof(HasPendingFinancialPostings));

        if (IsAccountingWorkspace)
        {
            await RefreshPendingFinancialPostingsAsync();
            // If the user switched organization or workspace during the refresh, period readiness
            // is not loaded for the old context.
            if (organizationId != _currentOrgId || workspace != ActiveWorkspace) return;
            await RefreshPeriodReadinessAsync();
            return;
        }

        // Other workspaces load their tools first and then the pending postings, with the same
        // stale-context check in between.
        await LoadWorkspaceToolsAsync();
        if (organizationId != _currentOrgId || workspace != ActiveWorkspace) return;
        await RefreshPendingFinancialPostingsAsync();
    }

    [RelayCommand]
    public Task ShowDepositWorkspaceAsync() => ShowWorkspaceAsync("Deposits");

    [RelayCommand]
    public async Task ReopenReconciliationAsync()
    {
        // The synchronous guards run before any dialog; RequireEdit reports its own status message
        // using the action text.
        if (IsPostingFinancial || IsReadingStatement || IsBusy || !Access.RequireEdit(
                OperationStatus, "reopen reconciliation") ||
            !CanReopenStatement || SelectedStatement is null ||
            string.IsNullOrWhiteSpace(_currentOrgId)) return;

        var selected = SelectedStatement;
        var organizationId = _currentOrgId;
        // Captured so that a change of signed-in member during the awaits cancels the reopen.
        var startingActorId = _authService?.GetCurrentMemberId();
        // A separate view-level check: Edit access to the organization access view is required. It
        // is skipped when no auth service exists.
        if (_authService is not null &&
            await _authService.GetViewAccessLevelForCurrentUserAsync(
                nameof(Views.OrganizationAccessView), organizationId) < ViewAccessLevel.Edit)
        {
            OperationStatus.ShowWarning(
                "Only an organization administrator or application administrator can reopen a reconciled statement.");
            return;
        }
        // ReferenceEquals means a reloaded statement object counts as a different selection, even
        // for the same cycle.
        if (organizationId != _currentOrgId || startingActorId != _authService?.GetCurrentMemberId() ||
            !ReferenceEquals(selected, SelectedStatement)) return;
        var page = AppPage.Current;
        if (page is null) return;
        var reason = await page.DisplayPromptAsync("Reopen reconciled statement",
            "Enter the correction reason. The complete statement will be reopened together; " +
            "its original reconciliation and audit history remain retained.",
            "Continue", "Cancel", placeholder: "Required reason");
        // A cancelled prompt or a blank reason both abort, since the reason is required.
        if (string.IsNullOrWhiteSpace(reason)) return;
        if (!await page.DisplayAlertAsync("Confirm statement reopen",
                $"Reopen the statement ending {selected.CycleDate:d}?", "Reopen", "Cancel")) return;
        // Checked again after both dialogs, including CanReopenStatement, because state may have
        // changed while they were open.
        if (organizationId != _currentOrgId || startingActorId != _authService?.GetCurrentMemberId() ||
            !ReferenceEquals(selected, SelectedStatement) || !CanReopenStatement) return;
        // Uses the captured organization and statement rather than the current properties; the
        // last lambda supplies the success message.
        await RunFinancialPostingAsync(organizationId,
            () => StatementPosting.ReopenStatementAsync(organizationId,
                selected.BankStatementCycleId, reason), () =>
                "Statement reopening is confirmed by the server with an audit reason. " +
                "Financial history remains retained.");
    }

    [RelayCommand]
    public async Task ShowStatementHistoryAsync()
    {
        // Scope and expansion are set before switching, so History opens on the selected
        // statement's unresolved items.
        ExceptionScope = "Selected statement";
        IsUnresolvedReviewExpanded = true;
        await ShowWorkspaceAsync("History");
    }

    [RelayCommand]
    public async Task ReviewExceptionAsync(ReconciliationExceptionRow item)
    {
        if (!CanChangeSelection) { OperationStatus.ShowWarning("Save or clear pending drafts before opening another statement."); return; }
        // Undeposited items go to the Deposits workspace instead of a statement.
        if (item.Category == "Undeposited") { await ShowDepositWorkspaceAsync(); return; }
        // Date-only comparison, inclusive at both ends: a 31 March transaction matches a 1–31
        // March statement. If ranges overlap, the first in Statements order wins.
        var cycle = Statements.FirstOrDefault(statement =>
            statement.Account?.BankAccountId == SelectedAccount?.BankAccountId &&
            item.TransactionDate.Date >= statement.StatementStartDate.Date &&
            item.TransactionDate.Date <= statement.CycleDate.Date);
        if (cycle is null) { OperationStatus.ShowWarning($"No saved statement covers {item.TransactionDate:d}. Add the appropriate bank statement in History; do not create a balancing entry to dismiss this warning."); return; }

        // The year filter is widened before the cycle is selected.
        SelectedStatementYear = "All years";
        SelectedStatement = cycle;
        await ShowWorkspaceAsync("Reconcile a month");
        // If loading did not produce a review for this cycle, the search and filter are left
        // untouched.
        if (CurrentStatementReview?.BankStatementCycleId != cycle.BankStatementCycleId) return;
        // Search and filter are reset so the target record is not hidden from the visible list.
        StatementRecordSearch = string.Empty;
        StatementRecordFilter = "All records";
        // Matches by record id, by reference, or by any allocation's record id; if nothing
        // matches, no record is selected.
        SelectedStatementRecord = CurrentStatementReview.Records.FirstOrDefault(record =>
            record.RecordId == item.RecordId || record.Reference == item.RecordId ||
            record.Allocations.Any(allocation => allocation.RecordId == item.RecordId));
        ShowAccountingDetails = true;
        IsStatementReviewVisible = true;
    }

    [RelayCommand]
    public async Task ShowAdvancedToolsAsync()
    {
        // Tools load only when the panel opens, not when it closes.
        ShowAdvancedActions = !ShowAdvancedActions;
        if (ShowAdvancedActions) await LoadWorkspaceToolsAsync();
    }

    [RelayCommand]
    public void EditSelectedStatement()
    {
        // Access is checked first, then the selection, then reconciled state, each with its own
        // warning.
        if (!Access.RequireEdit(OperationStatus, "edit the selected bank statement")) return;
        if (SelectedStatement is null) { OperationStatus.ShowWarning("Select a bank statement first."); return; }
        if (SelectedStatement.IsReconciled)
        {
            OperationStatus.ShowWarning("This statement is reconciled. In Reconcile a month, open advanced actions and use Reopen this statement with an audit reason before editing.");
            return;
        }
        IsStatementEditing = true;
    }

    public string AdvancedActionsAction => ShowAdvancedActions ? "Fewer options" : "More options";

    public string AccountingDetailsAction =>
        ShowAccountingDetails ? "Hide accountant details" : "Accountant details";

    public string StatementAttentionHeadline
    {
        get
        {
            var review = CurrentStatementReview;
            if (review is null) return "Select a saved statement to begin.";
            if (review.IsReconciled) return "This statement is reconciled.";
            // Uses a half-cent tolerance for display, so a difference of -0.01 gives the mismatch
            // message.
            if (Math.Abs(review.Preview.Difference) >= 0.005m)
                return "The balances do not match. Review the records against your bank statement.";
            // This check is only reached once the balances match, so a mismatch message takes
            // precedence.
            if (review.Records.Any(item => item.ReconciliationStatus == "Linked to another statement"))
                return "Some records are linked to another statement.";
            return "The balances match. Verify against the bank statement before finalizing.";
        }
    }

    [RelayCommand]
    public void ToggleAccountingDetails() => ShowAccountingDetails = !ShowAccountingDetails;

    [RelayCommand]
    public void ClearSelectedStatementRecord() => SelectedStatementRecord = null;

    private void NotifyDraftControls()
    {
        // Unsaved drafts invalidate this session's ledger export, so LedgerExportStatus asks for a
        // new export.
        if (HasUnsavedChanges) HasCurrentLedgerExport = false;
        // These gates are computed properties, so the view learns of changes only through these
        // notifications.
        OnPropertyChanged(nameof(CanChangeSelection));
        OnPropertyChanged(nameof(CanClearSelectedStatementRecord));
        OnPropertyChanged(nameof(CanFinalizeStatement));
        OnPropertyChanged(nameof(CanReopenStatement));
        OnPropertyChanged(nameof(CanApplyStatementMatches));
        OnPropertyChanged(nameof(CanUnmatchSelectedStatementRecord));
    }
}
