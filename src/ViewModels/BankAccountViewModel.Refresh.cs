using System;
using System.Linq;
using System.Threading.Tasks;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CharitySync.Messages;
using CharitySync.Views;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.ViewModels;

public partial class BankAccountViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    /// <summary>
    /// Reloads the page. Unless unsaved reloads are allowed, the user must confirm discarding local edits first.
    /// </summary>
    public async Task<bool> RefreshAsync(bool allowUnsavedReload = false, Func<bool>? postingReloadAllowed = null)
    {
        if (string.IsNullOrWhiteSpace(_currentOrgId))
        {
            // With no organization selected there is nothing to load, and the access refresh is
            // not attempted.
            return false;
        }

        // Confirmation is skipped when either the argument or the instance flag allows an unsaved
        // reload.
        if (!allowUnsavedReload && !_allowUnsavedReload && !await ConfirmDiscardUnsavedChangesAsync("reload Account Information"))
        {
            return false;
        }

        var requestedOrgId = _currentOrgId;
        // Selections are carried over only when reloading the organization already shown. After a
        // switch, the page falls back to default rows.
        var previousAccountId = _loadedOrganizationId == requestedOrgId ? SelectedAccount?.BankAccountId : null;
        var previousCycleId = _loadedOrganizationId == requestedOrgId ? SelectedStatement?.BankStatementCycleId : null;

        // Refresh the authorized member/organization snapshot before entering
        // the workspace refresh barrier.
        await Access.RefreshAsync(requestedOrgId);

        // Cancellation boundary for organization switches that began before or
        // during the access snapshot refresh.  Once acquired, this lock covers
        // the complete multi-query page load.
        System.Threading.Interlocked.Increment(ref _workspaceRefreshVersion);
        await _workspaceRefreshLock.WaitAsync();

        // The organization may have changed while the access snapshot refreshed or while this call
        // waited for the lock. In that case the lock is released and nothing is loaded, so an
        // outdated request cannot fill the page.
        if (requestedOrgId != _currentOrgId)
        {
            _workspaceRefreshLock.Release();
            return false;
        }

        // This stays false until loading actually begins. A rejected posting check therefore
        // returns with the lock released but leaves IsBusy and BusyText untouched.
        var releaseWorkspaceLock = false;
        try
        {
            // This is checked only after the lock is held, so the caller's condition is judged
            // against the state that is current once no other reload is running.
            if (postingReloadAllowed?.Invoke() == false)
            {
                return false;
            }

            releaseWorkspaceLock = true;
            IsBusy = true;
            BusyText = "Loading records...";
            // This stays set during the whole load and is cleared in finally only when loading
            // began. Selection changes made while collections repopulate see it set.
            _suppressWorkspaceRefresh = true;

            // Reset export and readiness flags as soon as the refresh begins so
            // nothing sees the last page's statement readiness or ledger export.
            HasCurrentLedgerExport = false;
            PeriodStatementReadiness = null;
            System.Threading.Interlocked.Increment(ref _periodReadinessVersion);

            // Clear account tool state at the start of the refresh.
            ResetAccountTools();

            // Deposit lines are local save state as well as a loaded cache.
            // Clear them before reloading so a save cannot act on the previous
            // organization's rows.
            Deposits.Clear();
            Expenses.Clear();
            DepositCandidates.Clear();
            DepositBatches.Clear();
            DepositBatchReference = string.Empty;
            FinancialAdjustmentAmount = 0m;
            FinancialAdjustmentDescription = string.Empty;
            FinancialAdjustmentReason = string.Empty;
            SelectedDepositTotal = 0m;
            SelectedDepositCount = 0;
            HasSelectedDepositCandidates = false;
            SelectAllDepositCandidates = false;

            Accounts.Clear();
            Statements.Clear();
            VisibleStatements.Clear();
            PeriodCloses.Clear();
            ReconciliationExceptions.Clear();
            UndepositedAging.Clear();
            UndepositedTransactionCount = 0;
            UndepositedTotal = 0m;
            OldestUndepositedDate = null;
            FinancialAdjustmentHistory.Clear();
            FinancialSourceRecords.Clear();
            _allFinancialSourceRecords.Clear();
            FinancialSourceNotice = string.Empty;

            // Clear both row selections before repopulating collections so an
            // authorized organization switch cannot retain identifiers from the
            // previous tenant while the new page is queried.
            SelectedAccount = null;
            SelectedStatement = null;

            // Open one context for the full page snapshot. The selected account's
            // activity below reuses this same context.
            await using var db = await _sessions.OpenAsync();

            var accountEntities = await db.BankAccounts
                .Where(a => a.OrganizationId == requestedOrgId)
                .OrderBy(a => a.BankName)
                .ThenBy(a => a.AccountName)
                .ToListAsync();

            foreach (var entity in accountEntities)
            {
                var account = new BankAccount
                {
                    BankAccountId = entity.BankAccountId,
                    BankName = entity.BankName,
                    AccountType = entity.AccountType,
                    AccountName = entity.AccountName,
                    IsPrimary = entity.IsPrimary
                };
                account.Owner = this;
                account.PropertyChanged += Account_PropertyChanged;
                Accounts.Add(account);
            }

            // The order is the previously selected account if it still exists, then the primary
            // account, then the first by bank and account name. The result is null when the
            // organization has no accounts.
            SelectedAccount = Accounts.FirstOrDefault(x => x.BankAccountId == previousAccountId)
                ?? Accounts.FirstOrDefault(x => x.IsPrimary)
                ?? Accounts.FirstOrDefault();

            var entities = await db.BankStatementCycles
                .Where(s => s.OrganizationId == requestedOrgId)
                .OrderByDescending(s => s.CycleDate)
                .ToListAsync();
            foreach (var s in entities)
            {
                BankAccount? account = null;
                if (!string.IsNullOrWhiteSpace(s.BankAccountId))
                {
                    // A cycle gets an Account only when its BankAccountId matches one of this
                    // organization's loaded accounts. Otherwise Account stays null.
                    var matching = accountEntities.FirstOrDefault(e => e.BankAccountId == s.BankAccountId);
                    if (matching != null)
                    {
                        account = Accounts.FirstOrDefault(x => x.BankAccountId == matching.BankAccountId);
                    }
                }
                // Cycles are sorted newest first. The first earlier match for the same account is
                // therefore the immediately preceding cycle. If that cycle closed on the last day
                // of a month, a cycle without a stored start begins on the 1st of the next month.
                // A cycle with no predecessor starts on the 1st of its own month.
                var previousCycle = entities
                    .FirstOrDefault(item => item.BankAccountId == s.BankAccountId && item.CycleDate < s.CycleDate);
                var fallbackStart = s.StatementStartDate
                    ?? (previousCycle is null
                        ? new DateTime(s.CycleDate.Year, s.CycleDate.Month, 1)
                        : previousCycle.CycleDate.Date.AddDays(1));

                var cycle = new BankStatementCycle
                {
                    BankStatementCycleId = s.BankStatementCycleId,
                    Account = account,
                    StatementStartDate = fallbackStart,
                    CycleDate = s.CycleDate,
                    StatementTotal = s.StatementTotal,
                    InterestEarned = s.InterestEarned,
                    OpeningBalance = s.OpeningBalance,
                    IsReconciled = s.IsReconciled,
                    ReconciledAtUtc = s.ReconciledAtUtc
                    , ReopenCount = s.ReopenCount
                    , ReopenedAtUtc = s.ReopenedAtUtc
                    , ReopenedByMemberId = s.ReopenedByMemberId
                    , ReopenReason = s.ReopenReason
                };
                cycle.PropertyChanged += Cycle_PropertyChanged;
                Statements.Add(cycle);
            }
            RefreshStatementYearFilters();
            RefreshVisibleStatements();
            // The statement is matched against the visible, filtered list. A previously selected
            // cycle hidden by the year filter is replaced by the first visible one.
            SelectedStatement = VisibleStatements.FirstOrDefault(x => x.BankStatementCycleId == previousCycleId)
                ?? VisibleStatements.FirstOrDefault();
            // The same context and organization id are passed in, so the account workspace comes
            // from the same snapshot as the lists above.
            await LoadSelectedAccountWorkspaceAsync(db, requestedOrgId);
            RefreshHistoryViews();
            // The page now mirrors stored rows, so every dirty flag is reset. A later save then
            // does not act on cleared state.
            HasUnsavedAccountChanges = false;
            HasUnsavedStatementChanges = false;
            HasUnsavedDepositChanges = false;
            HasUnsavedDraftChanges = false;
            // This is recorded only after a complete load. A failed or abandoned reload cannot
            // cause a later reload to reuse selections from a different organization.
            _loadedOrganizationId = requestedOrgId;
            return true;
        }
        finally
        {
            if (releaseWorkspaceLock)
            {
                _suppressWorkspaceRefresh = false;
                IsBusy = false;
                BusyText = "Ready";
            }
            _workspaceRefreshLock.Release();
        }
    }
}
