/*
 * Admin data explorer view model operations that build its commands, let Debug builds switch
 * between the local Firebase emulators and live production Firebase, push either the full local
 * database or an imported seed pack to Firebase, and run read-only local integrity scans and
 * backup catalog inspections. Initialize creates the command objects, including
 * ImportSeedPackCommand and SyncFirebaseNowCommand, which hold null! until it runs. Every Firebase
 * path is gated by _firebaseOptions. Failures end up as status text formatted by
 * GetRootErrorMessage; SetDebugFirebaseTestingAsync also rethrows.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using CharitySync.Services;
using CharitySync.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Options;

namespace CharitySync.ViewModels;

public partial class AdminDataExplorerViewModel : ObservableObject
{
    [ObservableProperty]
    private string diagnosticSearchText = string.Empty;

    [ObservableProperty]
    private string diagnosticEntryCountText = "0 entries";

    /// <summary>
    /// Read by the CanExecute predicate of AddItemCommand built in Initialize.
    /// </summary>
    [ObservableProperty]
    private bool canEditSelected = true;

    /// <summary>
    /// Read by the CanExecute predicate of SaveItemCommand.
    /// </summary>
    [ObservableProperty]
    private bool canSave = true;

    /// <summary>
    /// Read by the CanExecute predicate of DeleteItemCommand.
    /// </summary>
    [ObservableProperty]
    private bool canDelete = true;

    /// <summary>
    /// Mirrors FirebaseDebugAccessSettings.IsDebugBuild and is written only by
    /// RefreshDebugFirebaseTestingStatus.
    /// </summary>
    [ObservableProperty]
    private bool isDebugFirebaseTestingVisible;

    /// <summary>
    /// Shows the saved preference, which can differ from the endpoint this session actually uses
    /// until a restart.
    /// </summary>
    [ObservableProperty]
    private bool isDebugFirebaseTestingEnabled;

    /// <summary>
    /// Initial text only; RefreshDebugFirebaseTestingStatus overwrites it in Debug builds.
    /// </summary>
    [ObservableProperty]
    private string debugFirebaseTestingSelectionText = "Official local emulators";

    [ObservableProperty]
    private string debugFirebaseTestingStatus = string.Empty;

    public string NewOrgName { get => _newOrgName; set => SetProperty(ref _newOrgName, value); }
    public string NewOrgDescription { get => _newOrgDescription; set => SetProperty(ref _newOrgDescription, value); }
    public string NewOrgCity { get => _newOrgCity; set => SetProperty(ref _newOrgCity, value); }
    public string NewOrgState { get => _newOrgState; set => SetProperty(ref _newOrgState, value); }
    public string SettingsStatus { get => _settingsStatus; set => SetProperty(ref _settingsStatus, value); }

    private void Initialize()
    {
        LoadTableCommand = new AsyncRelayCommand(LoadTableAsync);
        AddItemCommand = new RelayCommand(AddItem, () => CanEditSelected);
        SaveItemCommand = new AsyncRelayCommand(SaveItemAsync, () => CanSave);
        DeleteItemCommand = new AsyncRelayCommand(DeleteItemAsync, () => CanDelete);
        RefreshCommand = new AsyncRelayCommand(LoadTableAsync);
        RefreshTablesCommand = new AsyncRelayCommand(async () => await LoadTablesAsync());
        ResetDatabaseCommand = new AsyncRelayCommand(ResetDatabaseAsync);
        CleanupLocalDataCommand = new AsyncRelayCommand(RunLocalCleanupAsync);
        AddOrganizationCommand = new AsyncRelayCommand(AddOrganizationAsync);
        ExportDiagramCommand = new AsyncRelayCommand(ExportDiagramAsync);
        ImportSeedPackCommand = new AsyncRelayCommand(ImportSeedPackAsync);
        SyncFirebaseNowCommand = new AsyncRelayCommand(SyncFirebaseNowAsync);
        // Runs last so the Debug Firebase panel reflects the stored setting and current endpoint
        // as soon as the view model is ready.
        RefreshDebugFirebaseTestingStatus();
    }

    /// <summary>
    /// Inverts the stored preference rather than IsDebugFirebaseTestingEnabled, so the toggle acts
    /// on what is persisted.
    /// </summary>
    [RelayCommand]
    private async Task ToggleDebugFirebaseTestingAsync()
        => await SetDebugFirebaseTestingAsync(!FirebaseDebugAccessSettings.IsLiveProductionTestingEnabled);

    public async Task SetDebugFirebaseTestingAsync(bool enabled)
    {
        // Re-entry guard: while a confirmation dialog is open, further calls return without doing
        // anything.
        if (_debugFirebaseSettingChangeInProgress) return;
        // In a non-Debug build the refresh hides the panel and returns before writing its own
        // status, so this message survives.
        if (!FirebaseDebugAccessSettings.IsDebugBuild)
        {
            DebugFirebaseTestingStatus = "This control is available only in a Debug build.";
            RefreshDebugFirebaseTestingStatus();
            return;
        }

        var current = FirebaseDebugAccessSettings.IsLiveProductionTestingEnabled;
        // Requesting the current value changes nothing, but the refresh puts a bound switch back
        // to the stored state.
        if (enabled == current)
        {
            RefreshDebugFirebaseTestingStatus();
            return;
        }

        // Set before the dialog is awaited so repeated clicks cannot open a second confirmation.
        _debugFirebaseSettingChangeInProgress = true;
        try
        {
            var confirmed = await _confirmationDialogs.ConfirmAsync(
                enabled ? "Enable live Firebase testing?" : "Disable live Firebase testing?",
                enabled
                    ? "After restarting CharitySync, this Debug build will use production Firebase for explicit actions. Automatic background synchronization and signal streaming will remain disabled. A local limit of 2,400 requests and 128 MiB per UTC day remains active."
                    : "After restarting CharitySync, this Debug build will return to the local Firebase emulators.",
                enabled ? "Enable" : "Disable",
                "Cancel");

            if (!confirmed)
            {
                RefreshDebugFirebaseTestingStatus();
                return;
            }

            // After saving, the refresh compares the preference with the endpoint in
            // _firebaseOptions, so the selection text reads "restart required" until the two
            // agree.
            FirebaseDebugAccessSettings.SetLiveProductionTestingEnabled(enabled);
            // The refresh runs first because it writes its own status, which the save message then
            // replaces.
            RefreshDebugFirebaseTestingStatus();
            DebugFirebaseTestingStatus = enabled
                ? "Setting saved on this device. Fully stop and restart CharitySync to use production Firebase. Firebase will continue to enforce the signed-in account's permissions."
                : "Setting saved on this device. Fully stop and restart CharitySync to return to the local emulators.";
        }
        catch (Exception ex)
        {
            // Same order as above: refresh, then the failure text. The exception is still
            // rethrown, so the command caller sees the failure.
            RefreshDebugFirebaseTestingStatus();
            DebugFirebaseTestingStatus = "The setting was not saved: " + DiagnosticPrivacy.Sanitize(ex.GetBaseException().Message);
            throw;
        }
        finally
        {
            // Runs on success, cancel and failure, so the guard never stays stuck on.
            _debugFirebaseSettingChangeInProgress = false;
        }
    }

    private void RefreshDebugFirebaseTestingStatus()
    {
        IsDebugFirebaseTestingVisible = FirebaseDebugAccessSettings.IsDebugBuild;
        if (!IsDebugFirebaseTestingVisible) return;

        var preferred = FirebaseDebugAccessSettings.IsLiveProductionTestingEnabled;
        // An unparseable URL yields "invalid endpoint". That text is not treated as an emulator,
        // so liveActive then depends only on AllowProductionBackendInDebug.
        var endpointText = Uri.TryCreate(_firebaseOptions.IdentityToolkitBaseUrl, UriKind.Absolute, out var endpointUri)
            ? endpointUri.Authority
            : "invalid endpoint";
        // A prefix match on the authority, which includes the port, so "localhost:8080" also
        // counts as an emulator.
        var usingEmulator = endpointText.StartsWith("127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || endpointText.StartsWith("localhost", StringComparison.OrdinalIgnoreCase);
        // Live mode needs both the production-in-Debug option and a non-loopback endpoint.
        var liveActive = _firebaseOptions.AllowProductionBackendInDebug && !usingEmulator;

        IsDebugFirebaseTestingEnabled = preferred;
        DebugFirebaseTestingSelectionText = preferred
            ? liveActive ? "ON - production active" : "ON - restart required"
            : liveActive ? "OFF - restart required" : "OFF - local emulators";

        // Four texts for the four combinations of active endpoint and saved preference. Mismatched
        // pairs tell the user to restart.
        DebugFirebaseTestingStatus = liveActive
            ? preferred
                ? "Live production Firebase is active for this Debug session. Only explicit actions contact Firebase; background polling and signal streaming are off. Identity endpoint: " + endpointText + ". The daily device limit is 2,400 requests and 128 MiB."
                : "Live production Firebase remains active at " + endpointText + ". Restart CharitySync to return to the local emulators."
            : preferred
                ? "Live production Firebase testing is enabled but this session still resolves to " + endpointText + ". Fully stop and restart CharitySync to apply it."
                : "This Debug session uses " + endpointText + ". Enable live testing, then restart CharitySync, to test production synchronization manually.";
    }
    public ICommand ImportSeedPackCommand { get; private set; } = null!;
    public ICommand SyncFirebaseNowCommand { get; private set; } = null!;

    /// <summary>
    /// The checks run in order: edit access, configuration, service availability, typed
    /// confirmation, then re-authentication. Nothing reaches Firebase until all of them pass.
    /// </summary>
    private async Task SyncFirebaseNowAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "replace Firebase data")) return;
        if (!_firebaseOptions.Enabled)
        {
            StatusMessage = "Firebase sync is disabled. Set FirebaseSync:Enabled to true.";
            return;
        }
        if (string.IsNullOrWhiteSpace(_firebaseOptions.ApiKey))
        {
            StatusMessage = "Firebase Web API key is missing. Set FirebaseSync:ApiKey before syncing.";
            return;
        }
        if (_firebaseSyncService == null)
        {
            StatusMessage = "Firebase sync service is unavailable.";
            return;
        }

        // A null result means the dialog was cancelled. Otherwise it carries the password used for
        // re-authentication below.
        var confirmation = await _adminConfirmation.RequestAsync(
            "Replace Firebase data",
            "This publishes the complete authorized local snapshot to Firebase v3 and refreshes the temporary v2 recovery generation. Existing synchronized records in scope will be replaced. Firebase Authentication is not changed.",
            "REPLACE FIREBASE",
            "Confirm destructive action");
        if (confirmation is null)
        {
            StatusMessage = "Firebase replacement cancelled.";
            return;
        }
        if (!await _authService.ReauthenticateCurrentUserAsync(confirmation.Password))
        {
            StatusMessage = "Firebase replacement cancelled: re-authentication failed.";
            return;
        }

        // Unlike the Debug toggle, a sync failure is only reported in StatusMessage and is not
        // rethrown.
        try
        {
            StatusMessage = "Replacing Firebase table snapshots from the current local database...";
            await _firebaseSyncService.SyncFullDatabaseAsync();
            StatusMessage = "Firebase v3 canonical data and authorized view manifests were replaced successfully. The temporary v2 recovery generation was refreshed; Firebase Authentication was not changed.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Firebase full sync failed: {GetRootErrorMessage(ex)}";
        }
    }

    /// <summary>
    /// Reduces an exception to at most three distinct, sanitized root messages joined by " | ".
    /// Example: an AggregateException holding two wrappers that both end in "Connection refused"
    /// flattens, takes the deepest exception of each, and deduplicates by ordinal comparison to
    /// "Connection refused". If every message is blank, the sanitized outer message is used.
    /// </summary>
    private static string GetRootErrorMessage(Exception exception)
    {
        IEnumerable<Exception> exceptions = exception is AggregateException aggregate
            ? aggregate.Flatten().InnerExceptions
            : new[] { exception };

        var messages = exceptions
            .Select(GetDeepestException)
            .Select(ex => DiagnosticPrivacy.Sanitize(ex.Message))
            .Where(message => !string.IsNullOrWhiteSpace(message))
            .Distinct(StringComparer.Ordinal)
            .Take(3)
            .ToList();

        return messages.Count == 0
            ? DiagnosticPrivacy.Sanitize(exception.Message)
            : string.Join(" | ", messages);
    }


    /// <summary>
    /// Follows only the InnerException chain. An AggregateException met along the way contributes
    /// just its first inner exception.
    /// </summary>
    private static Exception GetDeepestException(Exception exception)
    {
        while (exception.InnerException != null)
            exception = exception.InnerException;

        return exception;
    }
    private async Task ImportSeedPackAsync()
    {

        if (!Access.RequireEdit(OperationStatus, "import a seed pack")) return;
        // The mutation scope is disposed on every exit, including the early returns and after the
        // Firebase push.
        using (Access.BeginMutation())
        {
            try
            {
                // The JSON filter is declared per platform because each picker uses its own type
                // identifier: extension, MIME type or uniform type identifier.
                var file = await FilePicker.Default.PickAsync(new PickOptions
                {
                    PickerTitle = "Select a CharitySync seed pack",
                    FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                    {
                        { DevicePlatform.WinUI, new[] { ".json" } },
                        { DevicePlatform.Android, new[] { "application/json" } },
                        { DevicePlatform.iOS, new[] { "public.json" } },
                        { DevicePlatform.MacCatalyst, new[] { "public.json" } }
                    })
                });

                // Cancelling the picker returns quietly and leaves StatusMessage unchanged.
                if (file == null) return;
                await using var stream = await file.OpenReadAsync();
                var result = await _seedPacks.ImportAsync(stream);
                // Tables are reloaded before any Firebase work so the explorer shows the imported
                // rows even if the push fails.
                await LoadTablesAsync();

                var importSummary = $"Imported '{result.PackId}': {result.RowsAdded} rows, {result.GroupsAdded} groups, {result.EventsAdded} event records, and {result.LoginsUpdated} initial logins; {result.RowsSkipped} existing rows skipped.";
                // By this point the import is already stored locally. These checks only decide
                // whether to push now or report the changes as queued.
                if (!_firebaseOptions.Enabled)
                {
                    StatusMessage = importSummary + " Firebase sync is disabled; changes remain queued.";
                    return;
                }
                if (string.IsNullOrWhiteSpace(_firebaseOptions.ApiKey))
                {
                    StatusMessage = importSummary + " Firebase Web API key is missing; changes remain queued.";
                    return;
                }
                if (_incrementalSyncService == null)
                {
                    StatusMessage = importSummary + " Firebase sync service is unavailable; changes remain queued.";
                    return;
                }

                StatusMessage = importSummary + " Syncing changed tables to Firebase...";
                // This inner try lets a sync failure still report the import summary. The outer
                // catch handles only picker, import and reload failures.
                try
                {
                    // Uses the incremental service for the active organization, not the
                    // full-database replacement above.
                    await _incrementalSyncService.SynchronizeActiveOrganizationAsync();
                    StatusMessage = importSummary + " Firebase sync completed.";
                }
                catch (Exception ex)
                {
                    StatusMessage = importSummary + $" Firebase sync failed and remains queued: {GetRootErrorMessage(ex)}";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"Seed import failed; no partial changes were saved: {GetRootErrorMessage(ex)}";
            }
        }
    }
    [RelayCommand]
    private async Task ScanDataIntegrityAsync()
    {
        IntegrityStatus = "Scanning bounded local data for integrity issues...";
        try
        {
            var snapshot = await _dataIntegrity.ScanAsync();
            // The unfiltered findings are kept so ApplyIntegrityFilter can re-run on search or
            // filter changes without scanning again.
            _allIntegrityIssues = snapshot.Issues;
            IntegrityOverallText = snapshot.OverallText;
            IntegrityCriticalText = $"{snapshot.CriticalCount:N0} critical";
            IntegrityWarningText = $"{snapshot.WarningCount:N0} to review";
            IntegrityCapturedText = $"Scanned {snapshot.CapturedAtUtc.ToLocalTime():g}. No Firebase request was made.";
            ApplyIntegrityFilter();
            // The status order is: limited scan first, then no issues, then a count with the
            // plural chosen from Issues.Count.
            IntegrityStatus = snapshot.IsScanLimited
                ? $"The local safety limit was reached. Showing up to {250:N0} findings from bounded table samples."
                : snapshot.Issues.Count == 0
                    ? "The bounded local scan found no integrity problems."
                    : $"Found {snapshot.Issues.Count:N0} local issue{(snapshot.Issues.Count == 1 ? string.Empty : "s")}. Review critical items first.";
        }
        catch (Exception ex)
        {
            IntegrityStatus = $"Integrity scan failed: {GetRootErrorMessage(ex)}";
        }
    }

    [RelayCommand]
    private void ClearIntegrityFilter()
    {
        // "All issues" matches no named case in the filter switch and falls through to the arm
        // that accepts everything.
        IntegritySearchText = string.Empty;
        SelectedIntegrityFilter = "All issues";
    }

    /// <summary>
    /// Keeps issues that match both the trimmed search (case-insensitive, current culture) and the
    /// selected filter. "Critical" and "Review" select by severity; the other names select by area,
    /// and any unknown name accepts all. Results sort by severity's enum order, then area, then
    /// title.
    /// </summary>
    private void ApplyIntegrityFilter()
    {
        var search = IntegritySearchText?.Trim() ?? string.Empty;
        var filtered = _allIntegrityIssues
            .Where(issue =>
                (string.IsNullOrWhiteSpace(search) || issue.SearchText.Contains(search, StringComparison.CurrentCultureIgnoreCase))
                && SelectedIntegrityFilter switch
                {
                    "Critical" => issue.Severity == AdminDataIntegritySeverity.Critical,
                    "Review" => issue.Severity == AdminDataIntegritySeverity.Warning,
                    "People and access" => issue.Area == "People and access",
                    "Finance" => issue.Area == "Finance",
                    "Synchronization" => issue.Area == "Synchronization",
                    _ => true
                })
            .OrderBy(issue => issue.Severity)
            .ThenBy(issue => issue.Area, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(issue => issue.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        // A new collection replaces the old one, so bindings pick up a single property change
        // rather than individual item changes.
        IntegrityIssues = new ObservableCollection<AdminDataIntegrityIssue>(filtered);
        // Clears the selection when its IssueId is no longer in the filtered set. Matching is by
        // IssueId, not by reference.
        if (SelectedIntegrityIssue != null && filtered.All(issue => issue.IssueId != SelectedIntegrityIssue.IssueId))
            SelectedIntegrityIssue = null;
    }

    [RelayCommand]
    private async Task LoadBackupCatalogAsync()
    {
        BackupCatalogStatus = "Inspecting bounded local backup history...";
        try
        {
            // All summary texts come from this one snapshot, so the counts and the list always
            // agree.
            var snapshot = await _backupCatalog.LoadAsync();
            BackupCatalog = new ObservableCollection<AdminBackupCatalogItem>(snapshot.Backups);
            BackupDirectoryText = snapshot.BackupDirectory;
            BackupTotalText = $"{snapshot.Backups.Count:N0} backups";
            BackupVerifiedText = $"{snapshot.VerifiedCount:N0} verified";
            BackupAttentionText = $"{snapshot.AttentionCount:N0} need attention";
            BackupRetentionText = $"{snapshot.RetentionReviewCount:N0} retention reviews";
            BackupRecoveryStatus = snapshot.RecoveryStatus;

            // The selection survives a reload only if a backup with the same FullPath, compared
            // case-insensitively, is still listed.
            if (SelectedBackup != null && snapshot.Backups.All(item => !string.Equals(item.FullPath, SelectedBackup.FullPath, StringComparison.OrdinalIgnoreCase)))
                SelectedBackup = null;

            // As in the integrity scan, the limited case is checked first, then an empty catalog,
            // then normal completion.
            BackupCatalogStatus = snapshot.IsLimited
                ? $"Showing the newest {100:N0} local backups. No files were deleted and no Firebase request was made."
                : snapshot.Backups.Count == 0
                    ? "No local recovery points were found. Create a verified backup before a risky administration task."
                    : "Local backup verification completed. No files were changed and no Firebase request was made.";
        }
        catch (Exception ex)
        {
            BackupCatalogStatus = $"Backup catalog could not be loaded: {GetRootErrorMessage(ex)}";
        }
    }
}
