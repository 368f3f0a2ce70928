/*
 * Lets the user recover financial postings that were left pending or already accepted, and save or
 * remove the selected bank statement; the constructor wires the services and the initial
 * organization. Each async command first captures the organization, member and often the account
 * and workspace. After every await it checks that scope again and drops the result if the user has
 * switched context. IsPostingFinancial is set for the whole operation and cleared in finally, so
 * these commands cannot overlap. A review is stored in AcceptedPostingRecoveryReview or
 * SavedPostingOutcomeReview, and applying it later requires that same stored object.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Helpers;
using CharitySync.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using ClosedXML.Excel;
using CharitySync.Services;
using Microsoft.Maui.Storage;

namespace CharitySync.ViewModels
{
    public partial class BankAccountViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
    {
        /// <summary>
        /// Only fetches and stores a recovery review for an accepted posting; nothing is applied.
        /// The item must allow review and must still be listed in PendingFinancialPostings.
        /// </summary>
        [RelayCommand]
        private async Task ReviewAcceptedFinancialPostingAsync(FinancialPostingPendingItem item)
        {
            // Scope is captured before any await so that every later check compares against the
            // context the user started in.
            var org = _currentOrgId; var member = _authService?.GetCurrentMemberId(); var account = SelectedAccount?.BankAccountId; var workspace = ActiveWorkspace;
            if (IsBusy || IsPostingFinancial || _financialPosting == null || item?.CanReviewAccepted != true || string.IsNullOrWhiteSpace(org) || string.IsNullOrWhiteSpace(member) || !PendingFinancialPostings.Any(row => row.CommandId == item.CommandId) || !Access.RequireEdit(OperationStatus, "review an accepted posting with newer local drafts")) return;
            // The busy flag is set before the first await, so a second invocation returns at the
            // IsPostingFinancial guard.
            IsPostingFinancial = true; ResetAcceptedPostingRecovery();
            try
            {
                // Edit access is refreshed before the review is requested. If the user switched
                // scope during the refresh, the command ends silently.
                await Access.RefreshAsync(org); if (!RecoveryReviewScopeCurrent(org, member, account, workspace)) return;
                var review = await _financialPosting.ReviewAcceptedRecoveryAsync(org, member, item.CommandId);
                if (!RecoveryReviewScopeCurrent(org, member, account, workspace)) return;
                // The account and workspace from review time are kept beside the review so the
                // apply step can confirm it still runs in the same context.
                AcceptedPostingRecoveryReview = review; _acceptedPostingRecoveryAccount = account; _acceptedPostingRecoveryWorkspace = workspace;
                OperationStatus.Complete("Review the differences below. Nothing has been replaced or sent; applying requires a separate explicit confirmation and audit reason.");
            }
            catch (Exception e)
            {
                // Errors are reported only while the scope is still current.
                // InvalidOperationException messages are shown as warnings and any other exception
                // goes through ReportFailure.
                if (RecoveryReviewScopeCurrent(org, member, account, workspace)) { if (e is InvalidOperationException) { OperationStatus.ShowWarning(e.Message); } else _organizationLoads.ReportFailure(e, OperationStatus, "reviewing accepted posting recovery", "The accepted request and all local drafts remain retained. Review could not be completed."); }
            }
            finally { IsPostingFinancial = false; }
        }

        /// <summary>
        /// Applies a stored review in several gated steps: an audit reason, a
        /// discard-unsaved-changes confirmation, a confirmation alert with counts, and a fresh
        /// access check. After each await, both the scope and the identity of the stored review are
        /// checked again.
        /// </summary>
        [RelayCommand]
        private async Task ApplyAcceptedFinancialPostingRecoveryAsync()
        {
            // The account and workspace saved with the review are used instead of the current
            // selection, so a changed selection makes the scope check fail.
            var review = AcceptedPostingRecoveryReview; var account = _acceptedPostingRecoveryAccount; var workspace = _acceptedPostingRecoveryWorkspace;
            if (IsBusy || IsPostingFinancial || _financialPosting == null || review == null || workspace == null || !RecoveryReviewScopeCurrent(review.OrganizationId, review.MemberId, account, workspace) || !Access.RequireEdit(OperationStatus, "apply the reviewed current server transaction")) return;
            // An empty or whitespace reason stops the command before anything is sent.
            if (string.IsNullOrWhiteSpace(AcceptedPostingRecoveryReason)) { OperationStatus.ShowWarning("Enter an audit reason after reviewing the differences."); return; }
            // The reason is copied before the dialogs, so edits made while they are open do not
            // change what is sent. applied records whether the server completed, which decides the
            // catch message.
            var reason = AcceptedPostingRecoveryReason; IsPostingFinancial = true; var applied = false;
            try
            {
                if (!await ConfirmDiscardUnsavedChangesAsync("apply the reviewed accepted operation and refresh its current server records")) return;
                // ReferenceEquals rejects a review that was replaced or cleared while the dialog
                // was open.
                if (!RecoveryReviewScopeCurrent(review.OrganizationId, review.MemberId, account, workspace) || !ReferenceEquals(review, AcceptedPostingRecoveryReview)) return;
                // If there is no page or the user picks "Keep drafts", the command returns with
                // nothing sent.
                var page = AppPage.Current; if (page == null || !await page.DisplayAlertAsync("Use the reviewed current server version?", review.Guidance + $"\n\n{review.Differences.Count} record difference(s), {review.QueuedVersionCount} queued version(s), {review.ConflictCount} conflict(s).\n\nThe original request will not be sent again.", "Use server version", "Keep drafts")) return;
                if (!RecoveryReviewScopeCurrent(review.OrganizationId, review.MemberId, account, workspace) || !ReferenceEquals(review, AcceptedPostingRecoveryReview)) return;
                await Access.RefreshAsync(review.OrganizationId); if (!RecoveryReviewScopeCurrent(review.OrganizationId, review.MemberId, account, workspace) || !ReferenceEquals(review, AcceptedPostingRecoveryReview)) return;
                // The access mutation scope covers both the service call and the reload and is
                // disposed when the block exits.
                using (Access.BeginMutation())
                {
                    // applied is set at once, so if the reload below throws, the catch tells the
                    // user the recovery went through instead of inviting a repeat.
                    var result = await _financialPosting.ApplyAcceptedRecoveryAsync(review, reason); applied = result.Completed;
                    if (!RecoveryReviewScopeCurrent(review.OrganizationId, review.MemberId, account, workspace)) return;
                    // _allowUnsavedReload lets LoadAsync run even though drafts exist, since
                    // discarding them was already confirmed. The finally restores it even when
                    // loading fails.
                    ResetAcceptedPostingRecovery(); _allowUnsavedReload = true;
                    try { await LoadAsync(); } finally { _allowUnsavedReload = false; }
                    if (RecoveryReviewScopeCurrent(review.OrganizationId, review.MemberId, account, workspace)) OperationStatus.Complete(result.Message ?? "The explicitly reviewed server records were applied. All superseded draft evidence remains in the recovery audit.");
                }
            }
            catch (Exception e)
            {
                // If the scope changed, the failure belongs to an old context and is dropped.
                if (!RecoveryReviewScopeCurrent(review.OrganizationId, review.MemberId, account, workspace)) return;
                ResetAcceptedPostingRecovery();
                // This warning is shown when the server applied the recovery but the page refresh
                // failed; it tells the user not to repeat the action.
                if (applied) OperationStatus.ShowWarning("Recovery was applied, but the page could not refresh. Reload or synchronize; do not repeat the financial action.");
                else if (e is InvalidOperationException) OperationStatus.ShowWarning(e.Message);
                else _organizationLoads.ReportFailure(e, OperationStatus, "applying reviewed accepted recovery", "No replacement financial operation was sent. Refresh saved requests to verify the retained local recovery state.");
            }
            finally { IsPostingFinancial = false; }
        }
        /// <summary>
        /// Resends the saved original request by its CommandId instead of creating a new command.
        /// Scope here is only organization and member, and IsBusy is not checked.
        /// </summary>
        [RelayCommand]
        public async Task RetryFinancialPostingAsync(FinancialPostingPendingItem item)
        {
            var organizationId = _currentOrgId; var memberId = _authService?.GetCurrentMemberId();
            if (IsPostingFinancial || _financialPosting == null || item == null || !item.CanRetry
                || string.IsNullOrWhiteSpace(organizationId) || string.IsNullOrWhiteSpace(memberId)
                || !Access.RequireEdit(OperationStatus, "recover a pending financial posting"))
                return;
            // Unsaved changes must be confirmed for discarding before anything is sent, because a
            // successful retry reloads the page.
            if (!await ConfirmDiscardUnsavedChangesAsync("confirm the original posting and refresh its saved records")) return;
            // After the dialog, organization, member and CanEdit are checked again; CanEdit
            // returns quietly without a status message.
            if (organizationId != _currentOrgId || memberId != _authService?.GetCurrentMemberId()
                || !Access.CanEdit) return;
            IsPostingFinancial = true;
            var confirmed = false;
            try
            {
                var result = await _financialPosting.RetryPendingAsync(organizationId, memberId, item.CommandId);
                if (organizationId != _currentOrgId || memberId != _authService?.GetCurrentMemberId())
                    return;
                // The pending list is refreshed whatever the result, so the row reflects the
                // server's latest state.
                await RefreshPendingFinancialPostingsAsync();
                if (organizationId != _currentOrgId || memberId != _authService?.GetCurrentMemberId())
                    return;
                // The page reloads only when the retry completed and needs no review; any other
                // outcome leaves the request retained and shows a warning.
                if (result.Completed && !result.NeedsReview)
                {
                    // confirmed lets the catch tell a failed refresh after confirmation apart from
                    // a failed retry.
                    confirmed = true;
                    _allowUnsavedReload = true;
                    try { await LoadAsync(); } finally { _allowUnsavedReload = false; }
                    if (organizationId == _currentOrgId && memberId == _authService?.GetCurrentMemberId())
                        StatusMessage = "The original financial posting is confirmed. Its complete server records have been refreshed; no replacement request was created.";
                }
                else
                    OperationStatus.ShowWarning(result.Message ?? "The original posting still needs confirmation. Its exact request is retained; no replacement operation was created.");
            }
            catch (Exception ex)
            {
                // Failures are reported only if the organization and member are unchanged, and the
                // message depends on whether confirmation had already happened.
                if (organizationId == _currentOrgId && memberId == _authService?.GetCurrentMemberId())
                    _organizationLoads.ReportFailure(
                        ex,
                        OperationStatus,
                        "recovering the original financial posting",
                        confirmed
                            ? "The original posting is confirmed, but the account view could not refresh. Reload or synchronize; do not create a replacement request."
                            : "The original request remains saved. Do not recreate it; synchronize or retry this same request after checking the issue.");
            }
            finally
            {
                IsPostingFinancial = false;
            }
        }

        /// <summary>
        /// Setting the generated property also raises change notification for
        /// HasSavedPostingOutcomeReview.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSavedPostingOutcomeReview))]
        private FinancialSavedOperationOutcomeReview? _savedPostingOutcomeReview;
        public bool HasSavedPostingOutcomeReview => SavedPostingOutcomeReview != null;

        /// <summary>
        /// Bumping the generation makes any outcome check still in flight discard its result.
        /// </summary>
        [RelayCommand]
        private void DismissSavedPostingOutcome()
        {
            _savedPostingOutcomeGeneration++;
            SavedPostingOutcomeReview = null;
        }

        /// <summary>
        /// Reads outcome evidence for a pending saved operation without retrying, replacing or
        /// completing it.
        /// </summary>
        [RelayCommand]
        private async Task CheckSavedPostingOutcomeAsync(FinancialPostingPendingItem item)
        {
            var org = _currentOrgId; var member = _authService?.GetCurrentMemberId(); var account = SelectedAccount?.BankAccountId; var workspace = ActiveWorkspace;
            if (IsBusy || IsPostingFinancial || _financialPosting == null || item == null || string.IsNullOrWhiteSpace(org) || string.IsNullOrWhiteSpace(member) || !PendingFinancialPostings.Any(row => row.CommandId == item.CommandId) || !Access.RequireEdit(OperationStatus, "check the saved operation without retrying it")) return;
            // Any earlier outcome is dismissed first. The new generation is captured so that a
            // later dismiss or check cancels this one.
            DismissSavedPostingOutcome();
            var generation = _savedPostingOutcomeGeneration;
            IsPostingFinancial = true;
            try
            {
                await Access.RefreshAsync(org); if (!RecoveryReviewScopeCurrent(org, member, account, workspace)) return;
                var outcome = await _financialPosting.ReviewSavedOperationOutcomeAsync(org, member, item.CommandId);
                // The result is dropped if the generation moved, the scope changed, or the row is
                // no longer pending.
                if (generation != _savedPostingOutcomeGeneration || !RecoveryReviewScopeCurrent(org, member, account, workspace) || !PendingFinancialPostings.Any(row => row.CommandId == item.CommandId)) return;
                // Evidence for another command or organization becomes an
                // InvalidOperationException, which the catch shows as a warning without storing
                // anything.
                if (outcome.CommandId != item.CommandId || outcome.OrganizationId != org) throw new InvalidOperationException("The returned evidence does not identify this saved operation. No local records were changed.");
                SavedPostingOutcomeReview = outcome;
                OperationStatus.Complete("Outcome evidence checked only. Nothing was posted, retried, replaced or marked complete; this does not verify a bank balance.");
            }
            catch (Exception e)
            {
                // Errors surface only for the live generation and scope.
                if (generation == _savedPostingOutcomeGeneration && RecoveryReviewScopeCurrent(org, member, account, workspace))
                {
                    if (e is InvalidOperationException) OperationStatus.ShowWarning(e.Message);
                    else _organizationLoads.ReportFailure(e, OperationStatus, "checking saved operation evidence", "The original request remains unchanged. Do not create a replacement while its result is uncertain.");
                }
            }
            finally { IsPostingFinancial = false; }
        }

        /// <summary>
        /// Removes a saved, unreconciled statement through the statement service. This needs no
        /// drafts, an audit reason and a second confirmation.
        /// </summary>
        private async Task DeleteSelectedStatementAtomicallyAsync()
        {
            if (IsPostingFinancial || IsBusy || IsReadingStatement || !Access.RequireEdit(OperationStatus, "remove the saved statement") || string.IsNullOrWhiteSpace(_currentOrgId) || SelectedStatement == null || !HasPersistedSelectedStatement) return;
            if (HasUnsavedChanges) { OperationStatus.ShowWarning("Save or clear all drafts before removing a saved statement. No records were changed."); return; }
            var selected = SelectedStatement; if (selected.IsReconciled) { OperationStatus.ShowWarning("Reopen this finalized statement with an audit reason before removing it. Earlier accounting closes and later finalized statements still protect its history."); return; }
            var organizationId = _currentOrgId; var memberId = _authService?.GetCurrentMemberId(); var accountId = SelectedAccount?.BankAccountId; var workspace = ActiveWorkspace; var cycleId = selected.BankStatementCycleId;
            var page = AppPage.Current; if (page == null || string.IsNullOrWhiteSpace(cycleId)) return;
            // The prompt limits the reason to 1000 characters. Cancel or a blank reason ends the
            // command with nothing changed.
            var reason = await page.DisplayPromptAsync("Remove saved statement", "Explain why this statement should be removed. Ordinary transaction matches must be removed first. Only this statement and its own interest receipt will be retired; original amounts, audit history and import receipts stay retained.", "Continue", "Cancel", null, 1000);
            if (string.IsNullOrWhiteSpace(reason)) return;
            if (!await page.DisplayAlertAsync("Confirm statement removal", $"Remove the saved statement for {selected.StatementStartDate:d} through {selected.CycleDate:d}? Its own interest receipt will also be retired. Other receipts and payments will not be deleted.", "Remove statement", "Cancel")) return;
            // Every precondition is checked again after both dialogs, including that the same
            // statement object and cycle id are still selected and it has not become reconciled.
            if (organizationId != _currentOrgId || memberId != _authService?.GetCurrentMemberId() || accountId != SelectedAccount?.BankAccountId || workspace != ActiveWorkspace || !ReferenceEquals(selected, SelectedStatement) || cycleId != selected.BankStatementCycleId || selected.IsReconciled || HasUnsavedChanges || IsBusy || IsPostingFinancial || IsReadingStatement || !Access.RequireEdit(OperationStatus, "remove the saved statement")) return;
            // The delegate deletes on the server and then clears local editing and inspection
            // state, but only if the same organization and statement are still selected. The last
            // argument supplies the success message.
            await RunFinancialPostingAsync(organizationId, async () => {
                await StatementPosting.DeleteStatementAsync(organizationId, cycleId, reason.Trim());
                if (organizationId != _currentOrgId || !ReferenceEquals(selected, SelectedStatement)) return;
                HasUnsavedStatementChanges = false; IsStatementEditing = false; HasCurrentLedgerExport = false; ResetStatementInspection();
            }, () => "The server confirmed statement removal and retirement of its own interest receipt together. Original accounting and import history remain retained.");
        }
        /// <summary>
        /// Saves the selected statement and its reported interest through the statement service as
        /// one request.
        /// </summary>
        private async Task SaveSelectedStatementAtomicallyAsync()
        {
            if (IsPostingFinancial || IsBusy || !Access.RequireEdit(OperationStatus, "save the selected statement") || string.IsNullOrWhiteSpace(_currentOrgId) || SelectedStatement == null) return;
            var organizationId = _currentOrgId; var selected = SelectedStatement; var accountId = selected.Account?.BankAccountId;
            if (string.IsNullOrWhiteSpace(accountId)) { OperationStatus.ShowWarning("Select the statement's bank account first."); return; }
            // A missing cycle id is generated and written back into the selected statement, so
            // later saves reuse the same id.
            if (string.IsNullOrWhiteSpace(selected.BankStatementCycleId)) selected.BankStatementCycleId = UlidGenerator.NewUlid();
            // .Date drops any time of day from both statement dates before they are sent.
            var proposed = new BankStatementCycleEntity { BankStatementCycleId = selected.BankStatementCycleId, OrganizationId = organizationId, BankAccountId = accountId, StatementStartDate = selected.StatementStartDate.Date, CycleDate = selected.CycleDate.Date, OpeningBalance = selected.OpeningBalance, StatementTotal = selected.StatementTotal, InterestEarned = selected.InterestEarned };
            if (organizationId != _currentOrgId || !ReferenceEquals(selected, SelectedStatement)) return;
            await RunFinancialPostingAsync(organizationId, async () => {
                await StatementPosting.SaveStatementAsync(organizationId, proposed);
                if (organizationId != _currentOrgId || !ReferenceEquals(selected, SelectedStatement)) return;
                // A successful save marks the statement as persisted, which is what later allows
                // it to be removed.
                HasPersistedSelectedStatement = true; HasUnsavedStatementChanges = false; IsStatementEditing = false; HasCurrentLedgerExport = false; ResetStatementInspection();
            }, () => "Selected statement and reported interest are confirmed together by the server. No balancing entry was inferred.");
        }
        /// <summary>
        /// Throws when no statement service was resolved. The message states that nothing was
        /// changed.
        /// </summary>
        private IFinancialStatementService StatementPosting => _statementPosting ?? throw new InvalidOperationException("Atomic statement posting is not configured. No bank records were changed. Restart the updated app and synchronize.");

        public PageAccessState Access { get; }
        /// <summary>
        /// Only the database, session factory and four core services are required; the remaining
        /// services default to null, and the task runner gets a default.
        /// </summary>
        public BankAccountViewModel(DatabaseContext db, IApplicationDataSessionFactory sessions, FinancialReconciliationService reconciliation, BankStatementImportService statementImport, IFinancialReportExportService financialReportExports, FinancialAdjustmentService financialAdjustments, AuthService? authService = null, LatestOrganizationTaskRunner? organizationLoads = null, FinancialAccountingControlService? accountingControls = null, IFinancialPostingService? financialPosting = null, IFinancialStatementService? financialStatements = null)
        {
            _db = db;
            _sessions = sessions;
            _reconciliation = reconciliation;
            _statementImport = statementImport;
            _financialReportExports = financialReportExports;
            _financialAdjustments = financialAdjustments;
            _accountingControls = accountingControls;
            _financialPosting = financialPosting;
            // When no statement service is given, the posting service is used if it also
            // implements IFinancialStatementService; otherwise StatementPosting throws on use.
            _statementPosting = financialStatements ?? financialPosting as IFinancialStatementService;
            _authService = authService;
            _organizationLoads = organizationLoads ?? new LatestOrganizationTaskRunner();
            Access = new PageAccessState(authService, "BankAccountView", "Account information");
            // Access changes refresh the enabled state of the statement inspection commands.
            Access.PropertyChanged += (_, _) => NotifyStatementInspectionCommands();
            // Import column mappings come from stored preferences. Credit and Debit default to
            // empty, while the other columns default to their usual header names.
            StatementDateColumn = Preferences.Default.Get("StatementMapping.Date", "Date");
            StatementDescriptionColumn = Preferences.Default.Get("StatementMapping.Description", "Description");
            StatementAmountColumn = Preferences.Default.Get("StatementMapping.Amount", "Amount");
            StatementCreditColumn = Preferences.Default.Get("StatementMapping.Credit", string.Empty);
            StatementDebitColumn = Preferences.Default.Get("StatementMapping.Debit", string.Empty);
            StatementBalanceColumn = Preferences.Default.Get("StatementMapping.Balance", "Balance");
            // Listen for org changes
            WeakReferenceMessenger.Default.Register(this);
            // If a selected organization is found, Receive is called directly so the initial load
            // runs without waiting for a message.
            TryDetectOrg();
            if (!string.IsNullOrWhiteSpace(_currentOrgId)) Receive(new SelectedOrganizationChangedMessage(_currentOrgId));
        }

        /// <summary>
        /// Reads the organization from the shell if it has one selected; failures are reported with
        /// no status target and leave _currentOrgId unchanged.
        /// </summary>
        private void TryDetectOrg()
        {
            try
            {
                if (AppPage.Current is AppShell shell && shell.SelectedOrganization != null)
                    _currentOrgId = shell.SelectedOrganization.OrganizationId;
            }
            catch (Exception exception)
            {
                _organizationLoads.ReportFailure(exception, null, "detecting the selected organization for account information", "The selected organization could not be detected.");
            }
        }
        [ObservableProperty]
        private string bankAccountName = string.Empty;

        /// <summary>
        /// The statement date starts as today's date with no time part.
        /// </summary>
        [ObservableProperty]
        private DateTime statementDate = DateTime.Today;
    }
}
