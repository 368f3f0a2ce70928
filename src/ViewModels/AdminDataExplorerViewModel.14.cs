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
    /// Accepts a protected-history review only when its source statements correspond one-to-one
    /// with the source command identities: the primary command plus one to three additional
    /// commands, so two to four in total.
    /// </summary>
    private static bool ValidProtectedHistoricalSourceStatements(
        FinancialProtectedHistoricalRepairReview review)
    {
        // The primary source command is placed first, ahead of the additional ones. Membership is
        // still compared after ordinal sorting, so the order in which statements are listed does
        // not matter.
        var orderedAuthorityIdentities = review.AdditionalSourceCommandIds
            .Prepend(review.SourceCommandId)
            .ToArray();
        var additionalCount = review.AdditionalSourceCommandIds.Count;
        // Rejects a review with zero or more than three additional commands. It also rejects any
        // duplicate or unprotected command identity, any statement missing an identifier, account,
        // hash, fingerprint or end date, and any repeated statement id. For example, commands A, B
        // and C need exactly three statements whose command ids sort to A, B, C, and three
        // distinct statement ids.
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

    [RelayCommand]
    private Task SubmitProtectedHistoricalRepairAsync()
        => ApplyProtectedHistoricalRepairAsync(confirmSaved: false);

    [RelayCommand]
    private Task ConfirmProtectedHistoricalRepairAsync()
        => ApplyProtectedHistoricalRepairAsync(confirmSaved: true);

    /// <summary>
    /// Submit and Confirm share one path. Submit sends the reviewed input. Confirm only re-sends
    /// the already saved request and skips the check that current input still matches the review.
    /// </summary>
    private async Task ApplyProtectedHistoricalRepairAsync(bool confirmSaved)
    {
        // Busy and edit-permission checks run before any state is read, so a second click during a
        // write does nothing.
        if (IsFinancialGroupBusy || !Access.RequireEdit(
            OperationStatus, "restore reviewed protected historical records"))
            return;
        var review = ProtectedHistoricalRepairReview;
        if (review == null || _financialGroupConflicts == null
            || !(confirmSaved ? CanConfirmProtectedHistoricalRepair
                : CanSubmitProtectedHistoricalRepair))
        {
            StatusMessage = "Preview an eligible retained statement source first. " +
                "Changed input needs a fresh preview; saved requests need exact confirmation.";
            return;
        }
        // Organization, member, conflict and review generation are captured before the awaits.
        // Every later step compares against these snapshots, so a result that arrives after the
        // admin switched scope never overwrites the newer screen.
        var organization = (AppPage.Current as AppShell)
            ?.SelectedOrganization?.OrganizationId;
        var member = _historicalSourceRepairMember;
        var conflict = _historicalSourceRepairConflict;
        var generation = _financialGroupReviewGeneration;
        IsFinancialGroupBusy = true;
        try
        {
            var progressAction = confirmSaved
                ? "Confirm exact saved restoration"
                : "Restore proven originals";
            // The dialog text changes with the recovery scope. Anything other than the two batch
            // scopes is treated as the single-group case.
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
            // The dialog is awaited, so the review, scope or typed input may have changed while it
            // was open. If the review object was replaced, the scope moved, or (for Submit) the
            // input no longer matches the preview, the method stops silently without writing.
            if (!ReferenceEquals(review, ProtectedHistoricalRepairReview)
                || !ProtectedHistoricalScopeCurrent(
                    organization, member, generation, conflict)
                || (!confirmSaved && !ProtectedHistoricalInputsMatchReview))
                return;

            // The server write runs inside a mutation scope obtained from Access.
            using (Access.BeginMutation())
            {
                if (confirmSaved)
                    await _financialGroupConflicts.ConfirmProtectedHistoricalRepairAsync(review);
                else
                    await _financialGroupConflicts.SubmitProtectedHistoricalRepairAsync(review);
                // Once the write returns, the reviews are cleared and success is reported only if
                // the scope is still the one captured. Otherwise the newer screen is left
                // untouched.
                if (!ProtectedHistoricalScopeCurrent(
                    organization, member, generation, conflict))
                    return;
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
            // A failure that arrives after the scope changed is dropped entirely, so it cannot
            // touch the newer screen's review or status.
            if (!ProtectedHistoricalScopeCurrent(organization, member, generation, conflict))
                return;
            // The preview that failed is discarded first. It comes back only if the re-preview
            // below still reports a pending command.
            ProtectedHistoricalRepairReview = null;
            var message = "Protected-history restoration is not confirmed on this device: " +
                GetRootErrorMessage(error) +
                " Keep the exact original saved request; do not create a replacement. Your " +
                "current source input remains unchanged.";
            try
            {
                // The re-preview uses the same scope as the failed review and the values stored in
                // the review, not the current typed input. A MultiStatementBatch passes its
                // additional command list again.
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
                // The refreshed review is validated against the captured member and conflict
                // before it can replace the cleared one.
                ValidateProtectedHistoricalReview(
                    refreshed, member, conflict);
                // Only a refreshed review that still has a pending command is shown again, so it
                // can be confirmed. Any other result leaves the review empty.
                if (refreshed.HasPendingCommand) ProtectedHistoricalRepairReview = refreshed;
            }
            catch
            {
                // The retained original remains confirmable; do not keep a possibly outdated
                // protected-history preview from a transport or server-refusal branch.
            }
            // The failure message is shown only if the scope is unchanged. This also applies after
            // a successful re-preview.
            if (ProtectedHistoricalScopeCurrent(
                organization, member, generation, conflict))
                StatusMessage = message;
        }
        finally { IsFinancialGroupBusy = false; }
    }
    #endregion
    #region Saved financial-request outcome orchestration

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSavedFinancialOutcomeReview))]
    private FinancialSavedOperationOutcomeReview? _savedFinancialOutcomeReview;

    public bool HasSavedFinancialOutcomeReview
        => SavedFinancialOutcomeReview != null;

    /// <summary>
    /// Requires exactly one selected conflict, and that one must come from a receipt or payment
    /// table.
    /// </summary>
    public bool CanCheckSavedFinancialOutcome
        => _financialPosting != null && !IsFinancialGroupBusy && Access.CanEdit
           && Conflicts.Count(item => item.IsSelected) == 1
           && Conflicts.Any(item => item.IsSelected
               && ReceiptAndPaymentConflictTables.Contains(item.TableName));

    private void ResetSavedFinancialOutcome()
        => SavedFinancialOutcomeReview = null;

    [RelayCommand]
    private async Task CheckSavedFinancialOutcomeAsync()
    {
        if (IsFinancialGroupBusy || !Access.RequireEdit(
            OperationStatus, "check the original saved request's outcome")) return;
        // The selection is read again at run time instead of relying on
        // CanCheckSavedFinancialOutcome, because the selection can change between the
        // command-state update and the click.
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
        // A blank member or owning organization stops the check before any request is made. A null
        // shell organization is allowed, and only a differing one is refused.
        if (string.IsNullOrWhiteSpace(memberId) || string.IsNullOrWhiteSpace(conflict.OrganizationId))
        {
            StatusMessage = "Sign in as the original member and select the owning organization to check the retained request.";
            return;
        }
        if (organizationId != null && organizationId != conflict.OrganizationId)
        {
            StatusMessage = "Select the organization that owns this request before checking its outcome.";
            return;
        }

        // Clearing the group review before reading the generation ties this check to the new
        // generation. A reply from an earlier review then fails the scope comparison.
        ClearFinancialGroupReview();
        var generation = _financialGroupReviewGeneration;
        IsFinancialGroupBusy = true;
        StatusMessage = "Checking retained server evidence only. The request will not be submitted or marked complete...";
        try
        {
            var review = await _financialPosting.ReviewSavedOperationOutcomeAsync(
                conflict.OrganizationId, memberId, conflict.CommandId);
            // If the selection or identity changed while the server evidence was loading, the
            // result is discarded.
            if (!HistoricalRecoveryScopeCurrent(
                organizationId, memberId, generation, conflict.ConflictId)) return;
            // Evidence for a different command or organization is refused by throwing. The catch
            // below then reports it, and no review is stored.
            if (review.CommandId != conflict.CommandId
                || review.OrganizationId != conflict.OrganizationId)
                throw new InvalidOperationException(
                    "The returned evidence belongs to a different saved request. Nothing was changed.");

            SavedFinancialOutcomeReview = review;
            StatusMessage = "Saved outcome checked without retrying or completing the request. Read the evidence below; this is not bank verification.";
        }
        catch (Exception ex)
        {
            // The error is reported only for the scope that is still current, so a reply from an
            // earlier scope stays silent.
            if (HistoricalRecoveryScopeCurrent(
                organizationId, memberId, generation, conflict.ConflictId))
                StatusMessage = "The saved outcome could not be checked: " + GetRootErrorMessage(ex) +
                    " The original request remains unchanged; do not create a replacement.";
        }
        finally { IsFinancialGroupBusy = false; }
    }
    #endregion

    /// <summary>
    /// Changing the table clears the selected item before the flags are recalculated. The table
    /// load is started and not awaited.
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
        EditorRebuildRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// These are computed properties derived from the group review, so each one must be raised
    /// again whenever the review changes.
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
    /// Busy state controls whether the review can be closed and affects the conflict counts. The
    /// close command's CanExecute is re-evaluated here.
    /// </summary>
    partial void OnIsFinancialGroupBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCloseFinancialGroupReview));
        ClearFinancialGroupReviewCommand.NotifyCanExecuteChanged();
        UpdateConflictCounts();
    }

    partial void OnIsFinancialGroupRequestUnconfirmedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanAcceptServerFinancialGroup));
        OnPropertyChanged(nameof(AcceptLocalFinancialGroupText));
        OnPropertyChanged(nameof(FinancialGroupLocalChoiceGuidance));
        OnPropertyChanged(nameof(FinancialGroupSummaryText));
    }

    /// <summary>
    /// OperationStatus is driven by keywords in the message text, and the checks run in this order:
    /// fail, warning, in progress, complete. A message containing both "error" and "select" counts
    /// as a failure. The "ing" check matches any word with those letters, such as "Loading" or
    /// "nothing". Changing message wording can therefore change how a status is shown.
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

    [RelayCommand]
    private Task ToggleDebugFirebaseTestingAsync()
        => ToggleSynchronizationFiltersAsync();

    partial void OnSelectedAdminUserChanged(AdminUserDirectoryItem? value)
    {
        RefreshSelectedAdminUserCommandState();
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
    /// <summary>
    /// The text boxes are filled in from the selected user. The byte limit is shown in MiB:
    /// 1_048_576 bytes make one MiB, so 5_242_880 bytes shows as "5".
    /// </summary>
    partial void OnSelectedSyncUsageUserChanged(FirebaseSyncUsageUser? value)
    {
        SelectedSyncDailyRequestLimitText = value?.DailyRequestLimit.ToString(
            CultureInfo.CurrentCulture) ?? string.Empty;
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

        // The generation is incremented before the detail load starts. A load for a previously
        // selected user can then recognise that it is out of date, because its generation no
        // longer matches.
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
    /// A new historical review clears the record selected from the previous review, so a record
    /// cannot remain selected under a review it does not belong to.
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

    #region Data Integrity Scan Commands

    [RelayCommand]
    private Task ScanDataIntegrityAsync()
        => ScanDataIntegrityAsync(null, false);
    [RelayCommand]
    private void ClearIntegrityFilter()
    {
        // Resets the severity filter to the first entry in IntegritySeverityFilters, and clears
        // the search text.
        SelectedIntegrityFilter = IntegritySeverityFilters[0];
        IntegritySearchText = string.Empty;
    }

    [RelayCommand]
    private Task LoadBackupCatalogAsync()
        => LoadBackupCatalogAsync(reportMissingService: false);

    [RelayCommand]
    private async Task CreateManualBackupAsync()
    {
        // A missing recovery service is reported with the same sign-in message as a missing edit
        // permission.
        if (_disasterRecovery == null
            || !Access.RequireEdit(OperationStatus, "create a safety backup"))
        {
            StatusMessage = "Sign in as an editor or owner to create a safety backup.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Creating a verified local and copied safety backup...";
        try
        {
            var backup = await _disasterRecovery.CreateManualBackupAsync();
            StatusMessage = "Safety backup created and verified at " +
                backup.CreatedAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) +
                ". Nothing was uploaded automatically.";
            // The catalog is reloaded only after a successful backup. A failed backup leaves the
            // current list as it is.
            await LoadBackupCatalogAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not create a verified safety backup: " +
                GetRootErrorMessage(ex);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task CopySelectedBackupPathAsync()
    {
        if (SelectedBackup == null)
            return;
        try
        {
            await Clipboard.SetTextAsync(SelectedBackup.BackupDatabasePath);
            // Both branches currently produce the same text, whether or not the backup is a daily
            // one.
            StatusMessage = SelectedBackup.IsDaily
                ? "Copied the local device backup location. Choose manual recovery and browse to the copied database."
                : "Copied the local device backup location. Choose manual recovery and browse to the copied database.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not copy the backup location: " +
                GetRootErrorMessage(ex);
        }
    }

    [RelayCommand]
    private async Task PrepareSelectedBackupRestoreAsync()
    {
        if (_disasterRecovery == null || SelectedBackup == null
            || !Access.RequireEdit(OperationStatus, "prepare a device restore"))
            return;
        // Preparing a restore does not set IsBusy and does not reload the catalog, unlike cancel
        // and import.
        if (!await _confirmationDialogs.ConfirmAsync(
            "Prepare restore from this verified device copy?",
            $"Created {SelectedBackup.CreationLabel}. Prepare the {SelectedBackup.PendingLabel} pending restore. The active copy will remain unchanged until you restart and explicitly confirm a final automatic safety backup and the prepared database."))
            return;

        try
        {
            await _disasterRecovery.PreparePendingRestoreAsync(
                SelectedBackup.BackupDatabasePath);
            StatusMessage = "Restore was verified and prepared. Close CharitySync, reopen it, then sign in and confirm the final restore. No account data was downloaded.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not prepare the verified device restore: " +
                GetRootErrorMessage(ex);
        }
    }

    [RelayCommand]
    private async Task CancelPendingRestoreAsync()
    {
        if (_disasterRecovery == null
            || !Access.RequireEdit(OperationStatus, "cancel a prepared restore"))
            return;
        if (!await _confirmationDialogs.ConfirmAsync(
            "Cancel the prepared restore?",
            "The verified file will be moved to quarantine before release and the active copy will remain unchanged. No account database will be deleted."))
            return;

        IsBusy = true;
        try
        {
            await _disasterRecovery.CancelPendingRestoreAsync();
            StatusMessage = "The prepared restore was cancelled. The active data was not changed.";
            await LoadBackupCatalogAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not cancel the prepared restore: " +
                GetRootErrorMessage(ex);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ExportPortableRecoveryAsync()
    {
        if (_portableRecovery == null || !Access.RequireEdit(
            OperationStatus, "prepare an organizational recovery package"))
            return;
        if (!await _confirmationDialogs.ConfirmAsync(
            "Prepare an encrypted recovery package?",
            "This creates a verified local snapshot, downloads every organization's administrative records owned by this device, and writes an encrypted .cspack recovery package on this device. It is not automatically uploaded or backed up off this device. Protect it with the device-local phrase shown afterwards and store that phrase separately from the package. The phrase is irrecoverable and is never saved by Charity Sync. The local export may still be temporarily unavailable if the backup safeguard fails or a restore is pending; Restore Center remains accessible and a single backup or restore failure is not cached.",
            "Prepare package"))
            return;

        IsBusy = true;
        StatusMessage = "Creating a verified local snapshot, downloading owned organizations, and writing an encrypted package on this device...";
        try
        {
            var package = await _portableRecovery.ExportAsync();
            // The created time is stored in UTC and shown in local time using the current
            // culture's short general format.
            StatusMessage = $"Encrypted recovery package prepared on this device for {package.OrganizationCount} organization(s) at {package.CreatedAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)}. A recovery phrase is shown below; it is shown once and irrecoverable and must be stored separately. Neither the package nor the phrase has been uploaded off this device, and this walkthrough is not a replacement for the Help portability guide.";
        }
        catch (Exception error)
        {
            StatusMessage = "The encrypted recovery package was not prepared: " +
                GetRootErrorMessage(error);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ImportPortableRecoveryAsync()
    {
        if (_portableRecovery == null || !Access.RequireEdit(
            OperationStatus, "prepare the full recovery import"))
            return;
        if (!await _confirmationDialogs.ConfirmAsync(
            "Prepare this complete recovery restore?",
            "The current administrative database will be backed up automatically and verified before anything is imported. This high-level package workflow then prepares the explicit pending protection for the whole active administrative database. Online restore requires the matching local pre-import safety package. The organizational recovery phrase is required only by that encrypted seed for an empty device. Close the admin UI and explicitly confirm Restore Center's pending restore before any imported change is active. Unsaved current administrator work may not be incorporated, and open admin component textboxes may be discarded without saving; explicitly save that work before preparing. Only verified organizational administrative records are restored; signed-in identity, local settings and the original-request outbox are not copied. After confirmed success, local administrative conflicts are retired and remote administrative owners remain controlled by server authority. Do not continue your unsaved administrator work after this prepared restore. This workflow intentionally covers administrative data without canonical or global membership keys; authoritative restore or a complete server-current seed covers every subscribed organization. A server-current sibling seed plus matching packages may be combined one organization at a time, but this feature never merges or rolls back a selected organization or its conflicts. Packages are matched by stable organization ID; a changed name is controlled historical display context. The imported baseline is read-only and bypasses the normal edit guard for organizations with journal-protected historical records. Switching organizations into an imported baseline does not migrate, restart or confirm the restore, and database replacement itself cannot be cancelled by closing this panel. Local administrative checkpoints and engine state may remain continuous, but any actual incremental administrative-record download is disabled until restart and explicit restore confirmation. Closing after the prepared replacement is acknowledged does not undo it; confirm only after the intended switch is complete.",
            progressActionName: "Prepare restore",
            cancelButtonText: "Keep active data unchanged"))
            return;

        IsBusy = true;
        StatusMessage = "Verifying and preparing the complete recovery restore. No account data was downloaded and the active data was not changed yet...";
        try
        {
            var plan = await _portableRecovery.PreparePendingImportAsync();
            // The success text is built from the plan returned by the service, including the
            // verified backup id that the preparation depended on.
            StatusMessage = $"{plan.SourceLabel}: {plan.OrganizationCount} organization(s), {plan.RecordCount} record(s). Prepared with verified backup {plan.BackupId}. Online restore relies on that local safety package; the organizational recovery phrase is required only by that encrypted seed for an empty device. Close the admin UI and restart, then explicitly confirm Restore Center's pending restore to activate the imported records; unsaved administrator work may be discarded and closing this panel no longer undoes the prepared replacement. The complete active administrative database is part of the pending restore. Imported organizations are read-only historical baselines. The restore does not authenticate, copy identity or settings, download changes, contact Firestore, reseal historical records, rebase actions, start a restore or synchronization, or merge, overwrite or roll back a selected organization. If a package misses another organization, obtain the newer full seed or matching sibling package before confirming the restore.";
            await LoadBackupCatalogAsync();
        }
        catch (Exception error)
        {
            StatusMessage = "The complete recovery restore was not prepared: " +
                GetRootErrorMessage(error);
        }
        finally { IsBusy = false; }
    }
    #endregion
}
