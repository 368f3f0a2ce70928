/*
 * Drives the protected historical restoration workflow for a selected financial conflict. It opens
 * the workspace, previews a restoration against retained statement sources, and exposes the
 * reviewed result for display and submission. Typed inputs feed
 * PreviewProtectedHistoricalRepairAsync, which picks one of three gateway previews by scope,
 * validates the returned review and stores it in ProtectedHistoricalRepairReview. The computed
 * Can* flags and text properties all read that stored review, so submission stays off until the
 * inputs still match what was previewed. State is shared with the historical source repair
 * selection: opening depends on it, and a preview result is dropped if that selection or the
 * review generation changes during the await.
 */
using CharitySync.Services;
using CharitySync.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CharitySync.ViewModels;

public partial class AdminDataExplorerViewModel : ObservableObject
{
    /// <summary>
    /// The last validated preview, or null when none is current. Every display text and
    /// submit/confirm flag derives from it, so assigning it re-raises each dependent property
    /// listed here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProtectedHistoricalRepairReview))]
    [NotifyPropertyChangedFor(nameof(CanSubmitProtectedHistoricalRepair))]
    [NotifyPropertyChangedFor(nameof(CanConfirmProtectedHistoricalRepair))]
    [NotifyPropertyChangedFor(nameof(ProtectedHistoricalRepairInputStatus))]
    [NotifyPropertyChangedFor(nameof(ProtectedHistoricalRepairTotalsText))]
    [NotifyPropertyChangedFor(nameof(ProtectedHistoricalRepairGroupsText))]
    [NotifyPropertyChangedFor(nameof(ProtectedHistoricalRepairSourcesText))]
    public partial FinancialProtectedHistoricalRepairReview? ProtectedHistoricalRepairReview { get; set; }
    /// <summary>
    /// The record picked in the review's record list. Its two JSON panes show text only while this
    /// record is contained in the current review's Records.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedProtectedHistoricalCurrentJson))]
    [NotifyPropertyChangedFor(nameof(SelectedProtectedHistoricalOriginalJson))]
    public partial FinancialHistoricalRepairRecord? SelectedProtectedHistoricalRecord { get; set; }
    public bool CanOpenProtectedHistoricalRepair => CanReviewFinancialGroup;
    public bool HasProtectedHistoricalRepairReview =>
        ProtectedHistoricalRepairReview is not null;
    public bool CanPreviewProtectedHistoricalRepair =>
        IsProtectedHistoricalRepairOpen && !IsFinancialGroupBusy && Access.CanEdit &&
        HasCurrentHistoricalSourceRepairSelection;
    /// <summary>
    /// Submission needs a fresh review that allows submitting, has no saved pending command, and
    /// still matches the typed inputs exactly. Editing any input after preview turns this off until
    /// the user previews again.
    /// </summary>
    public bool CanSubmitProtectedHistoricalRepair =>
        CanPreviewProtectedHistoricalRepair &&
        ProtectedHistoricalRepairReview is { CanSubmit: true, HasPendingCommand: false } &&
        ProtectedHistoricalInputsMatchReview;
    /// <summary>
    /// Confirmation is offered only for a saved pending command, whatever the current typed input,
    /// because confirm resends the saved request rather than new input.
    /// </summary>
    public bool CanConfirmProtectedHistoricalRepair =>
        CanPreviewProtectedHistoricalRepair &&
        ProtectedHistoricalRepairReview?.HasPendingCommand == true;
    /// <summary>
    /// Compares trimmed inputs with the review's stored values. Additional IDs are compared only
    /// for multi-statement scope, and in sorted ordinal order, so listing "B\nA" still matches a
    /// review holding ["A","B"].
    /// </summary>
    private bool ProtectedHistoricalInputsMatchReview =>
        ProtectedHistoricalRepairReview is { } review &&
        ProtectedHistoricalSourceCommandId.Trim() == review.SourceCommandId &&
        ProtectedHistoricalSourceReferences.Trim() == review.SourceReferences &&
        ProtectedHistoricalRepairReason.Trim() == review.Reason &&
        ProtectedHistoricalSelectedScope == review.RecoveryScope &&
        (review.RecoveryScope != "MultiStatementBatch" ||
         ProtectedHistoricalAdditionalIds().Order(StringComparer.Ordinal).SequenceEqual(
             review.AdditionalSourceCommandIds.Order(StringComparer.Ordinal)));
    /// <summary>
    /// The multi-statement flag counts only when statement batch is also set; with batch off the
    /// scope is "Group" even if the multi flag is true.
    /// </summary>
    private string ProtectedHistoricalSelectedScope => IsProtectedHistoricalStatementBatch
        ? (IsProtectedHistoricalMultiStatement ? "MultiStatementBatch" : "StatementBatch")
        : "Group";
    /// <summary>
    /// Splits on any line-ending style, trims each entry and drops blank ones, so "a\r\n\r\n b "
    /// yields ["a","b"].
    /// </summary>
    private string[] ProtectedHistoricalAdditionalIds() => ProtectedHistoricalAdditionalSourceCommandIds.Split(
        ["\r\n", "\n", "\r"],
        StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    /// <summary>
    /// A pending command takes priority over the input comparison. With no review, or with matching
    /// inputs, the general guidance shows; otherwise the inputs have drifted since preview.
    /// </summary>
    public string ProtectedHistoricalRepairInputStatus =>
        ProtectedHistoricalRepairReview?.HasPendingCommand == true ? "A saved protected-history restoration needs confirmation. Confirm uses its exact original command, recovery scope, complete reviewed source-command list, source evidence and notes only; newer typed input or scope is not sent."
        : ProtectedHistoricalRepairReview is null || ProtectedHistoricalInputsMatchReview ? "Preview first. A statement batch includes eligible damaged groups from one retained statement; multiple-statement scope uses only the primary and explicitly listed additional accepted statement commands, all or none. No omitted statement or account is automatically added. Blank input can find an existing saved request, but cannot authorize a new restoration. A command ID is only a locator, not proof."
        : "The recovery scope, source locator list or review notes changed. Preview again before restoring; no newer input has been submitted.";
    public string ProtectedHistoricalRepairTotalsText => ProtectedHistoricalRepairReview is not { } review ? string.Empty
        : $"{review.MissingRecordCount} missing original record(s); restored monetary allocation total {review.RestoredTotal:C2} (headers and split links are not counted as money). {review.ProtectedPeriods.Count} protected accounting-period seal(s) reviewed. These are retained-source amounts, not a new transaction or reconciliation.";
    /// <summary>
    /// A group-scope review may carry no Groups entries, so it falls back to the review's own Kind
    /// and GroupId.
    /// </summary>
    public string ProtectedHistoricalRepairGroupsText => ProtectedHistoricalRepairReview is not { } review ? string.Empty
        : (review.RecoveryScope == "MultiStatementBatch" ? "REVIEWED scope: all-or-none multiple-statement/account batch." : review.RecoveryScope == "StatementBatch" ? "REVIEWED scope: all-or-none retained statement batch." : "REVIEWED scope: selected original receipt/payment group.") + (review.Groups.Count == 0 ? $"\n{review.Kind} — {review.GroupId}" : "\n" + string.Join("\n", review.Groups.Select(group => $"{group.Kind} — {group.GroupId}: {group.MissingRecordCount} missing of {group.OriginalRecordCount} original member(s)" + (group.EntirelyMissing ? "; entire original group absent." : "; existing originals retained."))));
    /// <summary>
    /// Single-source reviews have an empty SourceStatements list and show only the primary command
    /// and statement. Multi-statement reviews list every accepted source, and a blank start date is
    /// shown as unspecified.
    /// </summary>
    public string ProtectedHistoricalRepairSourcesText => ProtectedHistoricalRepairReview is not { } review ? string.Empty
        : review.SourceStatements.Count == 0 ? $"REVIEWED primary source command: {review.SourceCommandId}; statement: {review.SourceStatementId}."
        : "REVIEWED accepted sources — only this complete list is authorized:\n" + string.Join("\n\n", review.SourceStatements.Select(source => $"Source command: {source.SourceCommandId}\nStatement ID: {source.SourceStatementId}\nBank account ID: {source.BankAccountId}\nStatement dates: {(string.IsNullOrWhiteSpace(source.StatementStartDate) ? "not specified in retained source" : source.StatementStartDate)} to {source.StatementEndDate}\nRetained request hash: {source.SourceRequestHash}\nOriginal statement fingerprint: {source.SourceFingerprint}"));
    /// <summary>
    /// The Contains check keeps a selection left over from an earlier review from showing data that
    /// this review did not produce.
    /// </summary>
    public string SelectedProtectedHistoricalCurrentJson => SelectedProtectedHistoricalRecord is not { } record ||
        ProtectedHistoricalRepairReview?.Records.Contains(record) != true ? string.Empty :
        BoundSourceRepairPreview(!record.ExistsOnServer ? "Absent at the reviewed original ID. Absence alone is not proof; only the retained accepted statement and unchanged protection checks can authorize restoration." : record.CurrentRecordJson ?? "Current canonical record unavailable in this preview.");
    public string SelectedProtectedHistoricalOriginalJson => SelectedProtectedHistoricalRecord is not { } record ||
        ProtectedHistoricalRepairReview?.Records.Contains(record) != true ? string.Empty :
        BoundSourceRepairPreview(record.ProposedRecordJson);

    /// <summary>
    /// Clears the workspace, the review and every typed input. This differs from
    /// ReturnFromProtectedHistoricalRepair, which keeps the typed values.
    /// </summary>
    private void ResetProtectedHistoricalRepair()
    {
        IsProtectedHistoricalRepairOpen = false;
        IsProtectedHistoricalStatementBatch = false;
        IsProtectedHistoricalMultiStatement = false;
        ProtectedHistoricalRepairReview = null;
        SelectedProtectedHistoricalRecord = null;
        ProtectedHistoricalSourceReferences = ProtectedHistoricalRepairReason = string.Empty;
        ProtectedHistoricalSourceCommandId = ProtectedHistoricalAdditionalSourceCommandIds = string.Empty;
    }

    [RelayCommand]
    private void OpenProtectedHistoricalRepair()
    {
        // Nothing opens while a group operation is running or when edit access is refused.
        if (IsFinancialGroupBusy ||
            !Access.RequireEdit(OperationStatus, "review protected historical restoration")) return;
        // Reopening an already open workspace keeps its typed inputs and its current review
        // untouched.
        if (IsProtectedHistoricalRepairOpen && HasCurrentHistoricalSourceRepairSelection)
        {
            StatusMessage = "The protected-history workspace is already open. Your typed source locator and notes were retained.";
            return;
        }
        // First tries to establish a source repair selection. If one still cannot be made, the
        // workspace stays closed.
        if (!HasCurrentHistoricalSourceRepairSelection) OpenHistoricalSourceRepair();
        if (!HasCurrentHistoricalSourceRepairSelection) return;
        // Clears the other repair reviews so that only this workspace holds a live review.
        IsHistoricalReferenceRestoreOpen = false;
        HistoricalReferenceReview = null;
        HistoricalSourceRepairReview = null;
        ProtectedHistoricalRepairReview = null;
        IsProtectedHistoricalRepairOpen = true;
        UpdateConflictCounts();
        StatusMessage =
            "Protected-history restoration requires your own retained accepted FinalizeStatement snapshots and unchanged server protections. Select one group, one statement or an explicitly listed multiple-statement/account batch in the same organization; an entirely absent original group can qualify only through retained server proof. No manual monetary JSON, automatic reopen, reseal or financial change occurs on opening.";
    }

    [RelayCommand]
    private void ReturnFromProtectedHistoricalRepair()
    {
        // Closing is blocked while busy so that an in-flight preview cannot land after the
        // workspace is gone.
        if (IsFinancialGroupBusy) return;
        IsProtectedHistoricalRepairOpen = false;
        ProtectedHistoricalRepairReview = null;
        HistoricalSourceRepairReview = null;
        UpdateConflictCounts();
        StatusMessage =
            "Typed source locators and proposals were retained. Preview the appropriate repair again; no protected history was reopened or changed.";
    }

    /// <summary>
    /// True only while the workspace is open and the organization, member, review generation and
    /// conflict captured before an await still describe the current selection.
    /// </summary>
    private bool ProtectedHistoricalScopeCurrent(string organization, string member, int generation, string conflict) =>
        IsProtectedHistoricalRepairOpen && HistoricalSourceRepairScopeCurrent(organization, member, generation, conflict);

    [RelayCommand]
    private async Task PreviewProtectedHistoricalRepairAsync()
    {
        if (!CanPreviewProtectedHistoricalRepair ||
            !Access.RequireEdit(OperationStatus, "preview protected historical restoration")) return;
        var sourceId = ProtectedHistoricalSourceCommandId.Trim();
        var sourceReferences = ProtectedHistoricalSourceReferences.Trim();
        var reason = ProtectedHistoricalRepairReason.Trim();
        var statementBatch = IsProtectedHistoricalStatementBatch;
        var multiStatement = statementBatch && IsProtectedHistoricalMultiStatement;
        var additionalIds = multiStatement ? ProtectedHistoricalAdditionalIds() : [];
        // Limits apply to the untrimmed values, so surrounding whitespace counts toward the 128,
        // 2,000 and 1,000 characters.
        if (ProtectedHistoricalSourceCommandId.Length > 128 ||
            ProtectedHistoricalSourceReferences.Length > 2000 ||
            ProtectedHistoricalRepairReason.Length > 1000)
        {
            StatusMessage = "Use a source command ID of at most 128 characters, source references of at most 2,000 characters and a reason of at most 1,000 characters.";
            return;
        }
        // Allows up to three extra IDs within 512 raw characters. Each must pass
        // ProtectedIdentity, differ from the primary ID and appear only once under ordinal
        // comparison.
        if (multiStatement && (ProtectedHistoricalAdditionalSourceCommandIds.Length > 512 ||
            additionalIds.Length > 3 || additionalIds.Any(id => !FinancialConflictGroupGateway.ProtectedIdentity(id) || id == sourceId) ||
            additionalIds.Distinct(StringComparer.Ordinal).Count() != additionalIds.Length))
        {
            StatusMessage = "List at most three additional accepted statement command IDs, one per line (up to 128 characters each), different from the primary and each other. No source was submitted.";
            return;
        }
        // Captures the selection before awaiting so that the result can be checked against the
        // state at call time.
        var organization = (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId;
        var member = _historicalSourceRepairMember;
        var conflict = _historicalSourceRepairConflict;
        var generation = _financialGroupReviewGeneration;
        // Drops the previous review first, so nothing stays submittable while the new preview is
        // pending or after it fails.
        ProtectedHistoricalRepairReview = null;
        IsFinancialGroupBusy = true;
        try
        {
            // Multi-statement scope takes precedence, then statement batch, otherwise the
            // single-group preview.
            var review = multiStatement
                ? await _financialGroupConflicts.PreviewProtectedHistoricalMultiStatementRepairAsync(
                    conflict!, sourceId, sourceReferences, reason, additionalIds)
                : statementBatch
                    ? await _financialGroupConflicts.PreviewProtectedHistoricalStatementRepairAsync(
                        conflict!, sourceId, sourceReferences, reason)
                    : await _financialGroupConflicts.PreviewProtectedHistoricalRepairAsync(
                        conflict!, sourceId, sourceReferences, reason);
            // The selection changed during the await, so the result is discarded silently and no
            // stale review is shown.
            if (!ProtectedHistoricalScopeCurrent(organization!, member!, generation, conflict!)) return;
            // Throws when the review is inconsistent; the catch below then reports the error and
            // the review stays null.
            ValidateProtectedHistoricalReview(review, member!, conflict!);
            ProtectedHistoricalRepairReview = review;
            StatusMessage = review.HasPendingCommand
                ? "Review the exact saved protected-history request and confirm it separately. Newer typed input has not been sent."
                : "Read-only preview: inspect the complete reviewed source-command/account/statement list, every reviewed group, missing original and protection check. Batches restore all reviewed groups together or none; preview changed no financial record or lock.";
        }
        catch (Exception exception)
        {
            // Errors are reported only while the same scope is still current, so a stale failure
            // does not overwrite newer status.
            if (ProtectedHistoricalScopeCurrent(organization!, member!, generation, conflict!))
                StatusMessage = "Protected-history preview could not complete: " + GetRootErrorMessage(exception) +
                    " Typed source input remains unchanged. Preserve the source and backup; do not remove stamps or force-clear records.";
        }
        finally
        {
            // Runs on every path, including the early return for a stale scope, so the busy flag
            // is always released.
            IsFinancialGroupBusy = false;
        }
    }

    /// <summary>
    /// Rejects a review that does not belong to the captured organization, member and conflict,
    /// lacks required source fields, or has counts out of range. For batches, the per-group missing
    /// counts must sum to the total: groups missing 2 and 3 need MissingRecordCount 5, and exactly
    /// five Records must have ExistsOnServer false. Non-multi scopes must carry no additional IDs
    /// or source statements.
    /// </summary>
    private void ValidateProtectedHistoricalReview(
        FinancialProtectedHistoricalRepairReview review, string member, string conflict)
    {
        if (review.OrganizationId != _historicalSourceRepairOrganization ||
            review.MemberId != member || review.ConflictId != conflict ||
            review.Kind is not ("Receipt" or "Payment") ||
            string.IsNullOrWhiteSpace(review.GroupId) ||
            string.IsNullOrWhiteSpace(review.ReviewFingerprint) ||
            string.IsNullOrWhiteSpace(review.SourceCommandId) ||
            string.IsNullOrWhiteSpace(review.SourceStatementId) ||
            string.IsNullOrWhiteSpace(review.SourceRequestHash) ||
            string.IsNullOrWhiteSpace(review.SourceFingerprint) ||
            review.Records.Count is < 1 or > 100 ||
            review.RecoveryScope is not ("Group" or "StatementBatch" or "MultiStatementBatch") ||
            (review.RecoveryScope is "StatementBatch" or "MultiStatementBatch" &&
             (review.Groups.Count is < 1 or > 10 || review.Groups.Any(group =>
                     group.Kind is not ("Receipt" or "Payment") || string.IsNullOrWhiteSpace(group.GroupId) ||
                     group.OriginalRecordCount is < 1 or > 100 ||
                     group.MissingRecordCount < 0 || group.MissingRecordCount > group.OriginalRecordCount) ||
              review.Groups.Select(group => (group.Kind, group.GroupId)).Distinct().Count() !=
                  review.Groups.Count ||
              review.Groups.Sum(group => group.MissingRecordCount) != review.MissingRecordCount)) ||
            (review.RecoveryScope == "MultiStatementBatch"
                ? !ValidProtectedHistoricalSourceStatements(review)
                : review.AdditionalSourceCommandIds.Count != 0 || review.SourceStatements.Count != 0) ||
            review.MissingRecordCount is < 1 or > 40 ||
            review.MissingRecordCount != review.Records.Count(row => !row.ExistsOnServer) ||
            (review.HasPendingCommand && string.IsNullOrWhiteSpace(review.CommandId)))
            throw new InvalidOperationException("The protected-history review has inconsistent scope or retained-source evidence. Nothing was changed.");
    }
}
