/*
 * Guards and sends protected historical repair requests, checks the outcome of a saved receipt or
 * payment request, and keeps bound state in step when observable properties change. The Submit and
 * Confirm commands share one flow. It checks the busy flag and edit access, checks that the review
 * is eligible, and snapshots organization, member, conflict and review generation. It then asks
 * for confirmation, rechecks that snapshot and sends the request inside a mutation scope. After a
 * failure it re-previews the same scope so that only a server-retained pending command stays
 * confirmable. StatusMessage is the shared outlet: its change handler sorts each message into an
 * OperationStatus state by keyword.
 */
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Globalization;
using System.ComponentModel;
using System.Text.Json;

namespace CharitySync.ViewModels;

public partial class AdminDataExplorerViewModel : ObservableObject
{
    #region Protected-history repair sealed-source invariant, Submit, transport-recovery Confirm and progress orchestration

    /// <summary>
    /// Checks that a multi-statement review is internally consistent. The primary source command
    /// plus one to three additional commands (two to four in total) must each pass
    /// ProtectedIdentity, must be distinct, and must match one-to-one the commands of the same
    /// number of fully populated statements. The statement ids must also be distinct. Example:
    /// SourceCommandId "A" with additional ["B","C"] needs exactly three statements whose command
    /// ids sort to A,B,C, in any order. One of them must also carry the review's own statement id,
    /// request hash and fingerprint.
    /// </summary>
    private static bool ValidProtectedHistoricalSourceStatements(
        FinancialProtectedHistoricalRepairReview review)
    {
        // Prepend puts the primary command first, but every later comparison either sorts or uses
        // set logic, so this order is never relied on.
        var orderedAuthorityIdentities = review.AdditionalSourceCommandIds
            .Prepend(review.SourceCommandId)
            .ToArray();
        var additionalCount = review.AdditionalSourceCommandIds.Count;
        // Zero additional commands fails here, so a single-statement review never satisfies this
        // check.
        return additionalCount >= 1
            && additionalCount <= 3
            && review.SourceStatements.Count == orderedAuthorityIdentities.Length
            && orderedAuthorityIdentities.All(
                FinancialConflictGroupGateway.ProtectedIdentity)
            && orderedAuthorityIdentities
                .Distinct(StringComparer.Ordinal)
                .Count() == orderedAuthorityIdentities.Length
            && review.SourceStatements.All(source =>
                source != null
                && !string.IsNullOrWhiteSpace(source.SourceStatementId)
                && !string.IsNullOrWhiteSpace(source.BankAccountId)
                && !string.IsNullOrWhiteSpace(source.SourceRequestHash)
                && !string.IsNullOrWhiteSpace(source.SourceFingerprint)
                && !string.IsNullOrWhiteSpace(source.StatementEndDate))
            && review.SourceStatements.Select(source => source.SourceCommandId)
                .Order(StringComparer.Ordinal)
                .SequenceEqual(orderedAuthorityIdentities.Order(StringComparer.Ordinal))
            && review.SourceStatements.Select(source => source.SourceStatementId)
                .Distinct(StringComparer.Ordinal).Count() == orderedAuthorityIdentities.Length
            && review.SourceStatements.Any(source =>
                source.SourceCommandId == review.SourceCommandId
                && source.SourceStatementId == review.SourceStatementId
                && source.SourceRequestHash == review.SourceRequestHash
                && source.SourceFingerprint == review.SourceFingerprint);
    }

    /// <summary>
    /// The toolkit generates SubmitProtectedHistoricalRepairCommand. It sends the freshly reviewed
    /// input, so typed input must still match the review.
    /// </summary>
    [RelayCommand]
    private Task SubmitProtectedHistoricalRepairAsync()
        => ApplyProtectedHistoricalRepairAsync(confirmSaved: false);

    /// <summary>
    /// Generates ConfirmProtectedHistoricalRepairCommand, which resends only the saved command
    /// after a lost response and ignores newer typed input.
    /// </summary>
    [RelayCommand]
    private Task ConfirmProtectedHistoricalRepairAsync()
        => ApplyProtectedHistoricalRepairAsync(confirmSaved: true);

    private async Task ApplyProtectedHistoricalRepairAsync(bool confirmSaved)
    {
        // The busy flag blocks overlapping financial operations. RequireEdit reports its own
        // refusal through OperationStatus, so no further message is set here.
        if (IsFinancialGroupBusy || !Access.RequireEdit(
            OperationStatus, "restore reviewed protected historical records"))
            return;
        var review = ProtectedHistoricalRepairReview;
        // Which eligibility flag applies depends on the mode: confirming needs CanConfirm,
        // submitting needs CanSubmit.
        if (review == null || _financialGroupConflicts == null
            || !(confirmSaved ? CanConfirmProtectedHistoricalRepair
                : CanSubmitProtectedHistoricalRepair))
        {
            StatusMessage = "Preview an eligible retained statement source first. " +
                "Changed input needs a fresh preview; saved requests need exact confirmation.";
            return;
        }
        // Organization is null when the current page is not an AppShell. Together with member,
        // conflict and generation it forms the snapshot that every later
        // ProtectedHistoricalScopeCurrent call compares against.
        var organization = (AppPage.Current as AppShell)
            ?.SelectedOrganization?.OrganizationId;
        var member = _historicalSourceRepairMember;
        var conflict = _historicalSourceRepairConflict;
        var generation = _financialGroupReviewGeneration;
        // Set before the try, so every exit path, including a declined dialog, resets it in
        // finally.
        IsFinancialGroupBusy = true;
        try
        {
            var progressAction = confirmSaved
                ? "Confirm exact saved restoration"
                : "Restore proven originals";
            // The dialog text follows RecoveryScope. "MultiStatementBatch" and "StatementBatch"
            // get their batch wording, and any other value gets the single-group wording.
            // Declining returns with nothing sent.
            if (!await _confirmationDialogs.ConfirmAsync(
                confirmSaved ? "Confirm the original saved protected-history request?"
                    : "Restore retained original financial records?",
                (confirmSaved
                    ? $"Confirm only saved command {review.CommandId}; newer typed input is not sent. "
                    : $"Restore the reviewed {review.MissingRecordCount} missing original record(s) from accepted statement command {review.SourceCommandId}. ") +
                (review.RecoveryScope == "MultiStatementBatch"
                    ? "REVIEWED scope: multiple statements/accounts. Only the complete reviewed " +
                        "source-command list is authorized; no omitted statement or account may " +
                        "be added. Every reviewed damaged group across those statements must be " +
                        "restored atomically together or none. "
                    : review.RecoveryScope == "StatementBatch"
                    ? "REVIEWED scope: statement batch. Every reviewed damaged group must be " +
                        "restored atomically together or none; this is not only the selected " +
                        "conflict. "
                    : "REVIEWED scope: missing monetary allocations in the selected original " +
                        "receipt/payment group. Entirely absent groups, missing original payment " +
                        "headers and split links require statement-batch proof. ") +
                "This is a financial server write with retained audit evidence; closing this panel cannot " +
                "undo acceptance. Only exact server-retained originals may be restored. No " +
                "manually supplied amounts, balancing entry, tombstone resurrection, alteration " +
                "of present records, new approval/deposit/reconciliation, automatic reopen or " +
                "reseal is authorized. The finalized statement and affected accounting-period " +
                "journal seals must remain unchanged. Source document references are reviewer " +
                "attestations, not independently verified documents. Local financial rows, " +
                "drafts, queues, conflicts and unknown original baselines stay unchanged for " +
                "separate synchronization and whole-transaction review. A lost response requires " +
                "the exact original saved request, never a replacement." +
                $"\n\nReviewed sources:\n{ProtectedHistoricalRepairSourcesText}" +
                $"\n\nReviewed groups:\n{ProtectedHistoricalRepairGroupsText}" +
                $"\n\nProtected history: {review.ProtectionSummary}" +
                $"\n\nSource references: {review.SourceReferences}" +
                $"\n\nReason: {review.Reason}",
                progressAction,
                "Keep unchanged"))
                return;
            // The dialog awaits the user, so the review may have been replaced or the scope
            // changed in the meantime. A submit also requires that typed inputs still match the
            // review, while a confirm does not check them because it sends the saved request.
            if (!ReferenceEquals(review, ProtectedHistoricalRepairReview)
                || !ProtectedHistoricalScopeCurrent(
                    organization, member, generation, conflict)
                || (!confirmSaved && !ProtectedHistoricalInputsMatchReview))
                return;

            // The server call runs inside the access mutation scope, and the scope is disposed
            // once the call and the result handling finish.
            using (Access.BeginMutation())
            {
                if (confirmSaved)
                    await _financialGroupConflicts.ConfirmProtectedHistoricalRepairAsync(review);
                else
                    await _financialGroupConflicts.SubmitProtectedHistoricalRepairAsync(review);
                // A scope change during the server call means this result belongs to a previous
                // selection, so it is not applied to the current screen.
                if (!ProtectedHistoricalScopeCurrent(
                    organization, member, generation, conflict))
                    return;
                // Both reviews are cleared so that neither Submit nor Confirm can resend the
                // request just accepted.
                ProtectedHistoricalRepairReview = null;
                HistoricalSourceRepairReview = null;
                StatusMessage = "The saved protected-history restoration was confirmed. Synchronize " +
                    "and review every affected whole transaction and conflict separately. " +
                    "Existing amounts, statement finalization and accounting-period seals were " +
                    "not rewritten; this did not perform a new reconciliation. Typed input, " +
                    "selected scope, local financial rows, drafts, queues and conflicts " +
                    "remain retained.";
            }
        }
        catch (Exception error)
        {
            // When the user has moved on, the failure is dropped silently instead of overwriting
            // the newer screen's status. Otherwise the review is cleared at once so that a failed
            // preview is not left looking sendable.
            if (!ProtectedHistoricalScopeCurrent(organization, member, generation, conflict))
                return;
            ProtectedHistoricalRepairReview = null;
            var message = "Protected-history restoration is not confirmed on this device: " +
                GetRootErrorMessage(error) +
                " Keep the exact original saved request; do not create a replacement. Your " +
                "current source input remains unchanged.";
            try
            {
                // Re-previews with the same source command, references, reason and, for
                // multi-statement scope, additional commands. This is how the code learns whether
                // the server kept a pending command.
                var refreshed = review.RecoveryScope == "MultiStatementBatch"
                    ? await _financialGroupConflicts.PreviewProtectedHistoricalMultiStatementRepairAsync(
                        conflict, review.SourceCommandId, review.SourceReferences,
                        review.Reason, review.AdditionalSourceCommandIds)
                    : review.RecoveryScope == "StatementBatch"
                    ? await _financialGroupConflicts.PreviewProtectedHistoricalStatementRepairAsync(
                        conflict, review.SourceCommandId, review.SourceReferences,
                        review.Reason)
                    : await _financialGroupConflicts.PreviewProtectedHistoricalRepairAsync(
                        conflict, review.SourceCommandId, review.SourceReferences,
                        review.Reason);
                if (!ProtectedHistoricalScopeCurrent(
                    organization, member, generation, conflict))
                    return;
                // Any exception from the preview or this validation falls into the empty catch
                // below and leaves the review null.
                ValidateProtectedHistoricalReview(
                    refreshed, member, conflict);
                // The refreshed review is restored only when the server holds a pending command,
                // which lets Confirm resend that exact saved request. Otherwise nothing remains to
                // confirm.
                if (refreshed.HasPendingCommand) ProtectedHistoricalRepairReview = refreshed;
            }
            catch
            {
                // The retained original remains confirmable; do not keep a possibly outdated
                // protected-history preview from a transport or server-refusal branch.
            }
            // The failure message is set only after the refresh attempt and only if the scope is
            // still current, so the outcome of the refresh cannot overwrite it.
            if (ProtectedHistoricalScopeCurrent(
                organization, member, generation, conflict))
                StatusMessage = message;
        }
        finally { IsFinancialGroupBusy = false; }
    }
    #endregion
    #region Saved financial-request outcome orchestration

    /// <summary>
    /// The generated SavedFinancialOutcomeReview property also raises a change for
    /// HasSavedFinancialOutcomeReview, which the panel's visibility depends on.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSavedFinancialOutcomeReview))]
    private FinancialSavedOperationOutcomeReview? _savedFinancialOutcomeReview;

    public bool HasSavedFinancialOutcomeReview
        => SavedFinancialOutcomeReview != null;

    /// <summary>
    /// Requires exactly one selected conflict, and that conflict must belong to a receipt or
    /// payment table. Two selections fail the Count test even if both are receipts.
    /// </summary>
    public bool CanCheckSavedFinancialOutcome
        => _financialPosting != null && !IsFinancialGroupBusy && Access.CanEdit
           && Conflicts.Count(item => item.IsSelected) == 1
           && Conflicts.Any(item => item.IsSelected
               && ReceiptAndPaymentConflictTables.Contains(item.TableName));

    private void ResetSavedFinancialOutcome()
        => SavedFinancialOutcomeReview = null;

    /// <summary>
    /// Reads the retained server evidence for the selected conflict's saved command without
    /// resubmitting it. The result is shown only if the scope is unchanged and the evidence matches
    /// the command and organization.
    /// </summary>
    [RelayCommand]
    private async Task CheckSavedFinancialOutcomeAsync()
    {
        if (IsFinancialGroupBusy || !Access.RequireEdit(
            OperationStatus, "check the original saved request's outcome")) return;
        // Repeats the CanCheck conditions because the command can still be invoked when that
        // property is stale.
        var selected = Conflicts.Where(item => item.IsSelected).ToArray();
        if (_financialPosting == null || selected.Length != 1
            || !ReceiptAndPaymentConflictTables.Contains(selected[0].TableName))
        {
            StatusMessage = "Select one receipt or payment conflict to check its original saved request without retrying it.";
            return;
        }

        var conflict = selected[0];
        var memberId = _authService?.GetCurrentMemberId();
        var organizationId = (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId;
        // Both the signed-in member and the conflict's owning organization are required, because
        // the lookup is keyed by organization, member and command.
        if (string.IsNullOrWhiteSpace(memberId) || string.IsNullOrWhiteSpace(conflict.OrganizationId))
        {
            StatusMessage = "Sign in as the original member and select the owning organization to check the retained request.";
            return;
        }
        // A null shell organization is allowed, and the conflict's own organization is used
        // instead. Only an explicit different selection blocks the check.
        if (organizationId != null && organizationId != conflict.OrganizationId)
        {
            StatusMessage = "Select the organization that owns this request before checking its outcome.";
            return;
        }

        ClearFinancialGroupReview();
        // The generation is read after ClearFinancialGroupReview, so later scope checks compare
        // against the value in effect once the review has been cleared.
        var generation = _financialGroupReviewGeneration;
        IsFinancialGroupBusy = true;
        // By the status rules below, this text has none of the fail or warning keywords but
        // contains "ing", so OperationStatus shows it as in progress.
        StatusMessage = "Checking retained server evidence only. The request will not be submitted or marked complete...";
        try
        {
            var review = await _financialPosting.ReviewSavedOperationOutcomeAsync(
                conflict.OrganizationId, memberId, conflict.CommandId);
            if (!HistoricalRecoveryScopeCurrent(
                organizationId, memberId, generation, conflict.ConflictId)) return;
            // Evidence for a different command or organization is turned into an exception, so the
            // catch reports it and nothing is displayed.
            if (review.CommandId != conflict.CommandId
                || review.OrganizationId != conflict.OrganizationId)
                throw new InvalidOperationException(
                    "The returned evidence belongs to a different saved request. Nothing was changed.");

            SavedFinancialOutcomeReview = review;
            StatusMessage = "Saved outcome checked without retrying or completing the request. Read the evidence below; this is not bank verification.";
        }
        catch (Exception ex)
        {
            // Scope is checked again so that an error from an abandoned selection does not replace
            // a newer status.
            if (HistoricalRecoveryScopeCurrent(
                organizationId, memberId, generation, conflict.ConflictId))
                StatusMessage = "The saved outcome could not be checked: " + GetRootErrorMessage(ex) +
                    " The original request remains unchanged; do not create a replacement.";
        }
        finally { IsFinancialGroupBusy = false; }
    }
    #endregion

    /// <summary>
    /// Changing the table clears the selected item, recomputes editability from
    /// _editableEntityNames and starts a reload without awaiting it. Exceptions from that reload
    /// are not observed here.
    /// </summary>
    partial void OnSelectedTableChanged(string value)
    {
        SelectedItem = null;
        CanEditSelected = !string.IsNullOrWhiteSpace(value)
            && _editableEntityNames.Contains(value);
        UpdateActionFlags();
        _ = LoadTableAsync();
    }

    partial void OnSelectedItemChanged(EntityWrapper? value)
    {
        UpdateActionFlags();
        // Raised so the view can rebuild its editor for the newly selected item, which may be
        // null.
        EditorRebuildRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// These computed properties all read FinancialGroupReview, so each must be raised when the
    /// review changes or the bindings would keep showing the old group.
    /// </summary>
    partial void OnFinancialGroupReviewChanged(FinancialConflictGroupReview? value)
    {
        OnPropertyChanged(nameof(IsFinancialGroupReviewVisible));
        OnPropertyChanged(nameof(FinancialGroupSummaryText));
        OnPropertyChanged(nameof(FinancialGroupDifferencesText));
        OnPropertyChanged(nameof(FinancialGroupBaselineText));
        OnPropertyChanged(nameof(AcceptServerFinancialGroupText));
        OnPropertyChanged(nameof(CanAcceptServerFinancialGroup));
        OnPropertyChanged(nameof(AcceptLocalFinancialGroupText));
        OnPropertyChanged(nameof(CanAcceptLocalFinancialGroup));
        OnPropertyChanged(nameof(FinancialGroupLocalChoiceGuidance));
    }

    /// <summary>
    /// The busy flag gates closing the review and its command's CanExecute, and it feeds the
    /// conflict counts, so all three refresh together.
    /// </summary>
    partial void OnIsFinancialGroupBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCloseFinancialGroupReview));
        ClearFinancialGroupReviewCommand.NotifyCanExecuteChanged();
        UpdateConflictCounts();
    }

    /// <summary>
    /// Whether the request is unconfirmed changes the accept-server availability and the
    /// local-choice wording, so those bindings are refreshed.
    /// </summary>
    partial void OnIsFinancialGroupRequestUnconfirmedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanAcceptServerFinancialGroup));
        OnPropertyChanged(nameof(AcceptLocalFinancialGroupText));
        OnPropertyChanged(nameof(FinancialGroupLocalChoiceGuidance));
        OnPropertyChanged(nameof(FinancialGroupSummaryText));
    }

    /// <summary>
    /// The first matching keyword wins, in a fixed order: fail words, then warning words, then
    /// "ing" for in-progress, otherwise complete. Example: "Select one receipt or payment
    /// conflict…" has no fail word but contains "select", so it becomes a warning. Empty or
    /// whitespace text clears the status.
    /// </summary>
    partial void OnStatusMessageChanged(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            OperationStatus.Clear();
        else if (value.Contains("failed", StringComparison.OrdinalIgnoreCase)
            || value.Contains("error", StringComparison.OrdinalIgnoreCase)
            || value.Contains("blocked", StringComparison.OrdinalIgnoreCase))
            OperationStatus.Fail(value);
        else if (value.Contains("cancel", StringComparison.OrdinalIgnoreCase)
            || value.Contains("select", StringComparison.OrdinalIgnoreCase)
            || value.Contains("unknown", StringComparison.OrdinalIgnoreCase)
            || value.Contains("invalid", StringComparison.OrdinalIgnoreCase))
            OperationStatus.ShowWarning(value);
        else if (value.Contains("ing", StringComparison.OrdinalIgnoreCase))
            OperationStatus.Begin(value);
        else
            OperationStatus.Complete(value);
    }

    partial void OnSelectedAdminUserChanged(AdminUserDirectoryItem? value)
    {
        RefreshSelectedAdminUserCommandState();
        // There are three cases: no user, a user with an email who is ready to manage, and a user
        // without an email who needs one before login repair.
        AdminAccountActionStatus = value == null
            ? "Select a user to manage login or platform access."
            : value.HasEmail
                ? $"Ready to manage {value.DisplayName}. Sensitive actions require your current password."
                : "Add a primary email before repairing this user's login.";
    }

    partial void OnAdminUserSearchTextChanged(string value)
        => ApplyAdminUserFilter();
    partial void OnSelectedAdminUserFilterChanged(string value)
        => ApplyAdminUserFilter();
    partial void OnSelectedSyncUsageUserChanged(FirebaseSyncUsageUser? value)
    {
        SelectedSyncDailyRequestLimitText = value?.DailyRequestLimit.ToString(
            CultureInfo.CurrentCulture) ?? string.Empty;
        // Converts the byte limit to MiB, shown with up to two decimals. Example: 52,428,800 /
        // 1,048,576 = 50 gives "50", and 1,572,864 gives "1.5".
        SelectedSyncDailyDownloadLimitMiBText = value == null
            ? string.Empty
            : (value.DailyResponseByteLimit / 1_048_576d)
                .ToString("0.##", CultureInfo.CurrentCulture);
        SyncUsageLimitStatus = value == null
            ? "Select a user to review or change their daily limit."
            : $"{value.LimitSourceText}. Limits reset at midnight UTC; local work remains available if synchronization is paused.";
        OnPropertyChanged(nameof(CanManageSelectedSyncUsage));
        SaveSelectedSyncUsageLimitCommand.NotifyCanExecuteChanged();
        RestoreSelectedSyncUsageLimitCommand.NotifyCanExecuteChanged();

        // Each selection change takes a new generation number, which is passed with the uid to the
        // details load. The details list is emptied first so that the previous user's requests are
        // not shown under the new selection.
        var generation = Interlocked.Increment(ref _syncUsageDetailsGeneration);
        SyncUsageRequestDetails = [];
        SyncUsageDetailsStatus = value == null
            ? "Select an account to review its recent payload requests."
            : "Loading recent synchronization request details...";
        if (value != null)
            _ = LoadSyncUsageDetailsAsync(value.Uid, generation);
    }
    partial void OnIntegritySearchTextChanged(string value)
        => ApplyIntegrityFilter();
    partial void OnSelectedIntegrityFilterChanged(string value)
        => ApplyIntegrityFilter();
    partial void OnDiagnosticSearchTextChanged(string value)
        => ApplyDiagnosticFilter();
    partial void OnSelectedDiagnosticLevelChanged(string value)
        => ApplyDiagnosticFilter();
    /// <summary>
    /// Replacing a review clears the record selected within it, since that record may not exist in
    /// the new review.
    /// </summary>
    partial void OnHistoricalReferenceReviewChanged(
        FinancialHistoricalReferenceReview? value)
        => SelectedHistoricalReferenceRecord = null;
    partial void OnHistoricalSourceRepairReviewChanged(
        FinancialHistoricalRepairReview? value)
        => SelectedHistoricalSourceRepairRecord = null;
    partial void OnProtectedHistoricalRepairReviewChanged(
        FinancialProtectedHistoricalRepairReview? value)
        => SelectedProtectedHistoricalRecord = null;
}
