/*
 * Drives the admin explorer's user directory filter, its local health and diagnostics panels, and
 * the review queues for failed synchronization items and sync conflicts. Commands report progress
 * and outcomes through status text properties, and most of them catch exceptions and show the root
 * error message. On each refresh the dead-letter and conflict lists are rebuilt as new
 * collections. Selection is carried over by id, and PropertyChanged handlers are moved to the new
 * items so that selection changes recompute counts and button state. Version-conflict items are
 * retried through the conflict service, matched on a 26-character command id prefix. All other
 * items are requeued in one batch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Maui.Storage;

namespace CharitySync.ViewModels;

public partial class AdminDataExplorerViewModel : ObservableObject
{
/// <summary>
/// Filters the cached user list by trimmed search text and by the chosen filter label. Search
/// matches SearchText case-insensitively in the current culture. Users needing attention sort
/// first, because descending order on a bool puts true before false, and ties sort by display name.
/// </summary>
private void ApplyAdminUserFilter()
{
string search = AdminUserSearchText?.Trim() ?? string.Empty;
AdminUserDirectoryItem[] filtered = _allAdminUsers
.Where(user =>
{
if (!string.IsNullOrWhiteSpace(search) &&
!user.SearchText.Contains(search, StringComparison.CurrentCultureIgnoreCase))
return false;

// Labels must match exactly. Any other label, including null, keeps the user.
return SelectedAdminUserFilter switch
{
"Needs attention" => user.NeedsAttention,
"Approved access" => user.ApprovedOrganizationCount > 0,
"Pending access" => user.PendingOrganizationCount > 0,
"Application admins" => user.IsApplicationAdmin,
"No organization" => !user.HasOrganization,
_ => true
};
})
.OrderByDescending(user => user.NeedsAttention)
.ThenBy(user => user.DisplayName, StringComparer.CurrentCultureIgnoreCase)
.ToArray();

// A new collection is assigned instead of the old one being changed, so bindings see a single
// replacement.
AdminUsers = new ObservableCollection<AdminUserDirectoryItem>(filtered);
// A selection hidden by the filter is dropped. The check compares MemberId, so a selection that is
// still visible survives even if it refers to a different instance.
if (SelectedAdminUser is not null &&
!filtered.Any(user => user.MemberId == SelectedAdminUser.MemberId))
{
SelectedAdminUser = null;
}
}
    [RelayCommand]
    private async Task LoadAdminHealthAsync()
    {
        // The snapshot is stored in _lastHealthSnapshot so CopySupportSummaryAsync can reuse it.
        // On failure the previous snapshot and the checks already shown are left in place.
        HealthStatus = "Checking local administrator health...";

        try
        {
            _lastHealthSnapshot = await _adminHealth.CaptureAsync();
            HealthChecks = new ObservableCollection<AdminHealthCheck>(_lastHealthSnapshot.Checks);
            HealthOverallText = _lastHealthSnapshot.OverallText;
            HealthAttentionText = $"{_lastHealthSnapshot.AttentionCount} need attention";
            HealthCriticalText = $"{_lastHealthSnapshot.CriticalCount} critical";
            // The format "g" shows the capture time as a short local date and time.
            HealthCapturedText = $"Checked {_lastHealthSnapshot.CapturedAtUtc.ToLocalTime():g}. Local status only; no Firebase request was made.";
            HealthStatus = "Administrator health refreshed from local state.";
        }
        catch (Exception ex)
        {
            HealthStatus = $"Health check failed: {GetRootErrorMessage(ex)}";
        }
    }

    [RelayCommand]
    private async Task SynchronizeCurrentOrganizationAsync()
    {
        HealthStatus = "Checking Firebase metadata for the current organization...";

        try
        {
            // The health reload below overwrites HealthStatus, so the sync result message has to
            // be assigned after it or it would never be shown.
            RemoteSyncManualResult result = await _syncMonitor.SynchronizeNowAsync();
            await LoadAdminHealthAsync();
            HealthStatus = result.Message;
        }
        catch (Exception ex)
        {
            HealthStatus = $"Synchronization could not be started: {GetRootErrorMessage(ex)}";
        }
    }

    [RelayCommand]
    private async Task CopySupportSummaryAsync()
    {
        try
        {
            if (_lastHealthSnapshot is null)
            {
                // LoadAdminHealthAsync catches its own errors and leaves the snapshot null when it
                // fails, which is why the second null check is needed.
                await LoadAdminHealthAsync();
            }

            if (_lastHealthSnapshot is null)
            {
                return;
            }

            ApplicationDiagnosticsSnapshot diagnostics = await _diagnostics.CaptureAsync();
            string support = new StringBuilder()
                .AppendLine(_lastHealthSnapshot.ToSupportSummary())
                .AppendLine()
                .AppendLine("Local diagnostics")
                .AppendLine(diagnostics.Summary)
                .ToString();

            // The whole combined text is sanitized before it reaches the clipboard, including the
            // health part and the diagnostics part.
            await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(
                DiagnosticPrivacy.Sanitize(support));
            HealthStatus = "A sanitized support summary was copied to the clipboard.";
        }
        catch (Exception ex)
        {
            HealthStatus = $"Support summary could not be copied: {GetRootErrorMessage(ex)}";
        }
    }

    /// <summary>
    /// Puts the trimmed reference into the diagnostic search, reloads the log and then replaces the
    /// load message with a result tailored to the incident. For example, 1 match reads "Found 1
    /// local log entry for X" and 4 matches read "entries".
    /// </summary>
    public async Task FindIncidentAsync(string reference)
    {
        IncidentReference = reference?.Trim() ?? string.Empty;
        DiagnosticSearchText = IncidentReference;
        await LoadDiagnosticsAsync();
        DiagnosticsStatus = string.IsNullOrWhiteSpace(IncidentReference)
            ? "Enter an incident reference to search the local diagnostic log."
            : DiagnosticEntries.Count == 0
                ? $"No local log entries matched {IncidentReference}. The incident may have occurred on another device."
                : $"Found {DiagnosticEntries.Count} local log entr{(DiagnosticEntries.Count == 1 ? "y" : "ies")} for {IncidentReference}.";
    }

    [RelayCommand]
    private async Task LoadDiagnosticsAsync()
    {
        DiagnosticsStatus = "Loading diagnostics...";

        try
        {
            ApplicationDiagnosticsSnapshot snapshot = await _diagnostics.CaptureAsync();
            DiagnosticsSummary = snapshot.Summary;
            DiagnosticsLogPath = snapshot.LogPath;
            // The unfiltered entries are kept so that later filter changes can be reapplied
            // without capturing again.
            _allDiagnosticEntries = snapshot.Entries;

            ApplyDiagnosticFilter();
            DiagnosticsStatus = $"Loaded {_allDiagnosticEntries.Count} recent log entries.";
        }
        catch (Exception ex)
        {
            DiagnosticsStatus = $"Diagnostics failed: {GetRootErrorMessage(ex)}";
        }
    }

    [RelayCommand]
    private void ClearDiagnosticFilter()
    {
        DiagnosticSearchText = string.Empty;
        // "All levels" is the sentinel that ApplyDiagnosticFilter treats as no level restriction.
        SelectedDiagnosticLevel = "All levels";
    }

    private void ApplyDiagnosticFilter()
    {
        string search = DiagnosticSearchText?.Trim() ?? string.Empty;
        string level = SelectedDiagnosticLevel;

        // An entry passes when the level is blank, "All levels" or an exact case-insensitive
        // match. The search text must appear in Category, Message or Exception, and a null
        // Exception counts as no match. Results are ordered newest first.
        ApplicationDiagnosticEntry[] filtered = _allDiagnosticEntries
            .Where(entry =>
                (string.IsNullOrWhiteSpace(level)
                    || level == "All levels"
                    || string.Equals(entry.Level, level, StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrWhiteSpace(search) ||
                 entry.Category.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                 entry.Message.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                 (entry.Exception?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)))
            .OrderByDescending(entry => entry.Timestamp)
            .ToArray();

        DiagnosticEntries = new ObservableCollection<ApplicationDiagnosticEntry>(filtered);
        // With 12 entries and no filter the text reads "12 log entries". With 3 of 12 matching it
        // reads "Showing 3 of 12 log entries".
        DiagnosticEntryCountText = filtered.Length == _allDiagnosticEntries.Count
            ? $"{filtered.Length} log entr{(filtered.Length == 1 ? "y" : "ies")}"
            : $"Showing {filtered.Length} of {_allDiagnosticEntries.Count} log entries";
    }

    [RelayCommand]
    private async Task ExportDiagnosticsAsync()
    {
        DiagnosticsStatus = "Preparing a sanitized diagnostics report...";

        try
        {
            // The report captures again and writes every entry in the snapshot, not only those
            // passing the current filter.
            ApplicationDiagnosticsSnapshot snapshot = await _diagnostics.CaptureAsync();
            var builder = new StringBuilder();
            builder.AppendLine("CharitySync diagnostics");
            builder.AppendLine($"Generated UTC: {DateTimeOffset.UtcNow:O}");
            builder.AppendLine();
            builder.AppendLine(snapshot.Summary);
            builder.AppendLine();
            builder.AppendLine("Recent entries:");

            foreach (ApplicationDiagnosticEntry entry in snapshot.Entries)
            {
                builder.AppendLine($"{entry.Timestamp:O} [{entry.Level}] {entry.Category}: {entry.Message}");
                if (!string.IsNullOrWhiteSpace(entry.Exception))
                {
                    builder.AppendLine(entry.Exception);
                }
            }

            // The file goes in the app cache directory, and its name carries the UTC time to the
            // second.
            string path = System.IO.Path.Combine(FileSystem.CacheDirectory, $"CharitySync-diagnostics-{DateTime.UtcNow:yyyyMMdd-HHmmss}.txt");
            // The report is sanitized before it is written, so the unsanitized text never reaches
            // disk.
            await File.WriteAllTextAsync(path, DiagnosticPrivacy.Sanitize(builder.ToString()));
            await Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(
                new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFileRequest(
                    "Share CharitySync diagnostics",
                    new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFile(path)));
            DiagnosticsStatus = "The sanitized diagnostics report is ready to share.";
        }
        catch (Exception ex)
        {
            DiagnosticsStatus = $"Diagnostics export failed: {GetRootErrorMessage(ex)}";
        }
    }

    [RelayCommand]
    private async Task ClearDiagnosticsAsync()
    {
        // When RequireEdit returns false nothing is cleared. Errors from clearing or reloading are
        // not caught here.
        if (!Access.RequireEdit(OperationStatus, "clear diagnostic logs"))
        {
            return;
        }

        await _diagnostics.ClearLogsAsync();
        await LoadDiagnosticsAsync();
        DiagnosticsStatus = "Diagnostic logs cleared.";
    }

    [RelayCommand]
    private async Task LoadDeadLettersAsync()
    {
        // Selection is cleared first because the refresh carries selected ids forward, so the
        // reloaded list starts with nothing selected.
        ClearDeadLetterSelection();
        await RefreshSyncReviewAsync();
        StatusMessage = DeadLetters.Count == 0
            ? "No waiting or failed synchronization items."
            : $"Loaded {DeadLetters.Count} waiting or failed item(s), including {DeadLetters.Count(item => item.IsVersionConflict)} version conflict(s).";
    }

    [RelayCommand]
    private void SelectAllDeadLetters()
    {
        foreach (SyncOutboxQueueItem item in DeadLetters)
        {
            item.IsSelected = true;
        }
    }

    [RelayCommand]
    private void ClearDeadLetterSelection()
    {
        foreach (SyncOutboxQueueItem item in DeadLetters)
        {
            item.IsSelected = false;
        }
    }

    [RelayCommand]
    private async Task RequeueDeadLetterAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "retry synchronization work"))
        {
            return;
        }

        // Selection is read from the item wrappers, so only items in the currently loaded list can
        // be retried.
        SyncOutboxQueueItem[] selectedItems = DeadLetters
            .Where(item => item.IsSelected)
            .ToArray();
        if (selectedItems.Length == 0)
        {
            StatusMessage = "Select one or more synchronization items to retry.";
            return;
        }

        int successfullyRequeued = 0;
        string? reviewReason = null;

        SyncOutboxQueueItem[] nonConflictItems = selectedItems
            .Where(item => !item.IsVersionConflict)
            .ToArray();
        if (nonConflictItems.Length > 0)
        {
            // Ordinary items are requeued in one call by MessageId, and the count the service
            // returns is added to the total.
            successfullyRequeued += await _syncOutbox.RequeueAsync(nonConflictItems.Select(item => item.MessageId));
        }

        foreach (SyncOutboxQueueItem selected in selectedItems.Where(item => item.IsVersionConflict))
        {
            // Each conflict item is linked to the newest loaded conflict whose command id prefix
            // equals the item's message id. When none is loaded, the service's unresolved list is
            // queried as a fallback.
            string? conflictId = Conflicts
                .Where(item => BaseCommandId(item.CommandId) == selected.MessageId)
                .OrderByDescending(item => item.DetectedUtc)
                .Select(item => item.ConflictId)
                .FirstOrDefault();

            if (string.IsNullOrWhiteSpace(conflictId))
            {
                IReadOnlyList<SyncConflictReviewItem> unresolved = await _syncConflicts.GetUnresolvedAsync();
                conflictId = unresolved
                    .Where(item => BaseCommandId(item.CommandId) == selected.MessageId)
                    .OrderByDescending(item => item.DetectedUtc)
                    .Select(item => item.ConflictId)
                    .FirstOrDefault();
            }

            try
            {
                // An item counts only when a conflict id was found and RetryLocalAsync returns
                // true. An InvalidOperationException keeps its message for the status, and a later
                // failure replaces an earlier one. Other exceptions propagate.
                if (!string.IsNullOrWhiteSpace(conflictId) &&
                    await _syncConflicts.RetryLocalAsync(conflictId))
                {
                    successfullyRequeued++;
                }
            }
            catch (InvalidOperationException ex)
            {
                reviewReason = ex.Message;
            }
        }

        // Selection is cleared before the refresh so retried items do not stay selected in the
        // reloaded list.
        ClearDeadLetterSelection();
        await RefreshSyncReviewAsync();
        // For example, if 3 are selected and 2 are queued, the text reads "Queued 2 of 3 selected
        // item(s)…", followed by any kept review reason.
        StatusMessage = successfullyRequeued == selectedItems.Length
            ? $"Queued {successfullyRequeued} synchronization item(s) for retry."
            : $"Queued {successfullyRequeued} of {selectedItems.Length} selected item(s). Some items need conflict details before they can be retried.";
        if (reviewReason is not null)
        {
            StatusMessage += $" {reviewReason}";
        }
    }

    private async Task RefreshSyncReviewAsync()
    {
        // Both queries start before either is awaited, so they run concurrently. If either fails,
        // the exception propagates before any list is touched.
        Task<IReadOnlyList<SyncOutboxDeadLetter>> deadLettersTask = _syncOutbox.GetUnprocessedItemsAsync();
        Task<IReadOnlyList<SyncConflictReviewItem>> conflictsTask = _syncConflicts.GetUnresolvedAsync();
        await Task.WhenAll(deadLettersTask, conflictsTask);

        // Selected message ids are captured with ordinal comparison so the rebuilt wrappers can
        // restore the selection.
        HashSet<string> selectedIds = DeadLetters
            .Where(item => item.IsSelected)
            .Select(item => item.MessageId)
            .ToHashSet(StringComparer.Ordinal);
        // Handlers are removed from the outgoing items so that discarded wrappers no longer
        // trigger count updates.
        foreach (SyncOutboxQueueItem existing in DeadLetters)
        {
            existing.PropertyChanged -= QueueItemPropertyChanged;
        }

        // The later awaits only read results that WhenAll has already completed.
        SyncOutboxQueueItem[] reviewedQueue = (await deadLettersTask)
            .Select(item => new SyncOutboxQueueItem(item, selectedIds.Contains(item.MessageId)))
            .ToArray();
        foreach (SyncOutboxQueueItem item in reviewedQueue)
        {
            item.PropertyChanged += QueueItemPropertyChanged;
        }

        DeadLetters = new ObservableCollection<SyncOutboxQueueItem>(
            reviewedQueue);
        ReplaceConflicts(await conflictsTask);
        UpdateQueueCounts();
    }

    private void QueueItemPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only selection changes affect the counts, so other property changes are ignored.
        if (args.PropertyName == nameof(SyncOutboxQueueItem.IsSelected))
        {
            UpdateQueueCounts();
        }
    }

    private void UpdateQueueCounts()
    {
        LoadedQueueIssueCount = DeadLetters.Count;
        FailedQueueIssueCount = DeadLetters.Count(item => item.NeedsAttention);
        // Every loaded item not needing attention counts as waiting. For example, 5 loaded with 2
        // needing attention gives 3 waiting.
        WaitingQueueIssueCount = LoadedQueueIssueCount - FailedQueueIssueCount;
        SelectedQueueIssueCount = DeadLetters.Count(item => item.IsSelected);
        // Retry is offered only when something is selected and the user has edit access.
        CanRetrySelected = SelectedQueueIssueCount > 0 && Access.CanEdit;
        RetrySelectedText = SelectedQueueIssueCount == 0
            ? "Retry selected"
            : $"Retry selected ({SelectedQueueIssueCount})";
        QueueSummaryText = LoadedQueueIssueCount == 0
            ? "No synchronization issues loaded."
            : $"{LoadedQueueIssueCount} issue(s) loaded | {FailedQueueIssueCount} need attention | {WaitingQueueIssueCount} waiting | {SelectedQueueIssueCount} selected";
    }

    private static string BaseCommandId(string commandId)
    {
        // Command ids are compared to outbox message ids by their first 26 characters. A
        // 30-character id is cut to 26, and shorter ids are used whole.
        return commandId.Length >= 26 ? commandId[..26] : commandId;
    }

    private void ReplaceConflicts(IReadOnlyList<SyncConflictReviewItem> conflicts)
    {
        // Any open financial group review is closed first, so it cannot outlive the rows it
        // described.
        ClearFinancialGroupReview();
        // Selected conflicts are carried over by ConflictId with ordinal comparison, following the
        // same pattern as the dead-letter refresh.
        HashSet<string> selectedIds = Conflicts
            .Where(item => item.IsSelected)
            .Select(item => item.ConflictId)
            .ToHashSet(StringComparer.Ordinal);

        foreach (SyncConflictQueueItem existing in Conflicts)
        {
            existing.PropertyChanged -= ConflictItemPropertyChanged;
        }

        SyncConflictQueueItem[] reviewedConflicts = conflicts
            .Select(item => new SyncConflictQueueItem(item, selectedIds.Contains(item.ConflictId)))
            .ToArray();
        foreach (SyncConflictQueueItem item in reviewedConflicts)
        {
            item.PropertyChanged += ConflictItemPropertyChanged;
        }

        Conflicts = new ObservableCollection<SyncConflictQueueItem>(
            reviewedConflicts);
        UpdateConflictCounts();
    }

    private void ConflictItemPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(SyncConflictQueueItem.IsSelected))
        {
            return;
        }

        // A review card must always match the row it describes. Require explicit
        // reopening instead of carrying a review between rows.
        ClearFinancialGroupReview();
        UpdateConflictCounts();
    }

    private void UpdateConflictCounts()
    {
        // Bulk resolution requires a selection, edit access and no financial group operation in
        // progress.
        SelectedConflictCount = Conflicts.Count(item => item.IsSelected);
        // Do not start a competing bulk operation while a financial group
        // review is busy.
        CanResolveSelectedConflicts = SelectedConflictCount > 0 && Access.CanEdit && !IsFinancialGroupBusy;
        // These notifications make bindings re-read the capability properties, which are computed
        // elsewhere and depend on the selection.
        OnPropertyChanged(nameof(CanAcceptIndividualConflicts));
        OnPropertyChanged(nameof(CanRetrySelectedConflicts));
        OnPropertyChanged(nameof(CanReviewFinancialGroup));
        OnPropertyChanged(nameof(CanReviewHistoricalFinancialRecovery));
        OnPropertyChanged(nameof(CanRestoreHistoricalFinancialRecords));
        OnPropertyChanged(nameof(CanCheckSavedFinancialOutcome));
        OnPropertyChanged(nameof(CanReviewFinancialEvidence));
        OnPropertyChanged(nameof(CanRecordFinancialEvidenceReview));
        OnPropertyChanged(nameof(CanOpenHistoricalSourceRepair));
        OnPropertyChanged(nameof(CanPreviewHistoricalSourceRepair));
        OnPropertyChanged(nameof(CanSubmitHistoricalSourceRepair));
        OnPropertyChanged(nameof(CanConfirmHistoricalSourceRepair));
        OnPropertyChanged(nameof(CanOpenHistoricalReferenceRestore));
        OnPropertyChanged(nameof(CanPreviewHistoricalReferenceRestore));
        OnPropertyChanged(nameof(CanSubmitHistoricalReferenceRestore));
        OnPropertyChanged(nameof(CanConfirmHistoricalReferenceRestore));
        OnPropertyChanged(nameof(CanOpenProtectedHistoricalRepair));
        OnPropertyChanged(nameof(CanPreviewProtectedHistoricalRepair));
        OnPropertyChanged(nameof(CanSubmitProtectedHistoricalRepair));
        OnPropertyChanged(nameof(CanConfirmProtectedHistoricalRepair));
        OnPropertyChanged(nameof(CanAcceptServerFinancialGroup));
        OnPropertyChanged(nameof(CanAcceptLocalFinancialGroup));
        // For example, 2 selected conflicts give "Accept Firebase (2)" and "Retry local edit (2)".
        AcceptSelectedConflictText = SelectedConflictCount == 0
            ? "Accept Firebase"
            : $"Accept Firebase ({SelectedConflictCount})";
        RetrySelectedConflictText = SelectedConflictCount == 0
            ? "Retry local edit"
            : $"Retry local edit ({SelectedConflictCount})";
        ConflictSummaryText = Conflicts.Count == 0
            ? "No synchronization conflicts loaded."
            : $"{Conflicts.Count} unresolved conflict(s) loaded | {SelectedConflictCount} selected";
    }

    [RelayCommand]
    private async Task PruneSyncOutboxAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "prune synchronization history"))
        {
            return;
        }

        // A 30-day age is passed to the service, and its returned count is reported as the number
        // removed.
        int removed = await _syncOutbox.PruneProcessedAsync(TimeSpan.FromDays(30));
        StatusMessage = $"Pruned {removed} processed sync messages.";
    }

    [RelayCommand]
    private async Task LoadConflictsAsync()
    {
        // Failures here are not caught. Replacing the conflicts also closes any open financial
        // group review.
        IReadOnlyList<SyncConflictReviewItem> conflicts = await _syncConflicts.GetUnresolvedAsync();
        ReplaceConflicts(conflicts);
        StatusMessage = Conflicts.Count == 0
            ? "No unresolved synchronization conflicts."
            : $"Loaded {Conflicts.Count} unresolved synchronization conflicts.";
    }

    [RelayCommand]
    private void SelectAllConflicts()
    {
        // Each item that raises an IsSelected change runs ConflictItemPropertyChanged, which
        // clears the review and recounts once per item.
        foreach (SyncConflictQueueItem item in Conflicts)
        {
            item.IsSelected = true;
        }
    }

    [RelayCommand]
    private void ClearConflictSelection()
    {
        foreach (SyncConflictQueueItem item in Conflicts)
        {
            item.IsSelected = false;
        }
    }

    /// <summary>
    /// The command's CanExecute gates only UI invocation. ReplaceConflicts and
    /// ConflictItemPropertyChanged call this method directly, without that check.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCloseFinancialGroupReview))]
    private void ClearFinancialGroupReview()
    {
        // Invalidate any review still running after the selected
        // record changes or the dialog is dismissed.
        _financialGroupReviewGeneration++;
        // The generation is bumped before the state is reset, so a review still running cannot
        // write results into the cleared state.
        ResetHistoricalFinancialRecovery();
        ResetSavedFinancialOutcome();
        ResetFinancialEvidenceReview();
        ResetHistoricalSourceRepair();
        // Clearing the reviewed conflict id and the unconfirmed flag ensures a reopened review
        // starts without state from the previous row.
        _reviewedFinancialConflictId = null;
        IsFinancialGroupRequestUnconfirmed = false;
        FinancialGroupReview = null;
    }
}
