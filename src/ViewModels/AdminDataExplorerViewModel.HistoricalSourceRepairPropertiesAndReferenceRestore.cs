/*
 * Holds the state and commands for a two-stage historical repair workspace: a financial
 * source-repair proposal and an archived-label (reference) restoration that can be opened from it.
 * Opening the label restoration clears the source-repair and protected-repair reviews. Its preview
 * sends the typed JSON, source notes and reason to the conflict service and keeps the returned
 * review only if the captured organization, member, generation and conflict still match. Submit
 * and Confirm share one path: a confirmation dialog, a recheck that neither the review nor the
 * scope changed, then a write inside an access mutation scope. IsFinancialGroupBusy guards each
 * command against re-entry while an await is in flight.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using AppShell = CharitySync.AppShell;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CharitySync.ViewModels;

public partial class AdminDataExplorerViewModel : ObservableObject
{
    /// <summary>
    /// Raising a change for IsHistoricalSourceRepairWorkspaceVisible here makes bound visibility
    /// recompute whenever the workspace opens or closes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsHistoricalSourceRepairWorkspaceVisible))]
    public partial bool IsHistoricalSourceRepairOpen { get; set; }

    [ObservableProperty]
    public partial bool ShowHistoricalSourceRepairJsonHelp { get; set; }

    /// <summary>
    /// Each of the three typed inputs notifies CanSubmit and the input status, so submit buttons
    /// and hints re-evaluate as the user types after a preview.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmitHistoricalSourceRepair)), NotifyPropertyChangedFor(nameof(HistoricalSourceRepairInputStatus))]
    public partial string HistoricalSourceRepairProposalJson { get; set; } = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmitHistoricalSourceRepair)), NotifyPropertyChangedFor(nameof(HistoricalSourceRepairInputStatus))]
    public partial string HistoricalSourceRepairSourceReferences { get; set; } = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmitHistoricalSourceRepair)), NotifyPropertyChangedFor(nameof(HistoricalSourceRepairInputStatus))]
    public partial string HistoricalSourceRepairReason { get; set; } = string.Empty;

    /// <summary>
    /// Setting this to null hides the review and disables both submit and confirm in one change,
    /// because all five dependent members are notified.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasHistoricalSourceRepairReview)), NotifyPropertyChangedFor(nameof(CanSubmitHistoricalSourceRepair)), NotifyPropertyChangedFor(nameof(CanConfirmHistoricalSourceRepair)), NotifyPropertyChangedFor(nameof(HistoricalSourceRepairInputStatus)), NotifyPropertyChangedFor(nameof(HistoricalSourceRepairTotalsText))]
    public partial FinancialHistoricalRepairReview? HistoricalSourceRepairReview { get; set; }

    /// <summary>
    /// The current and proposed JSON panes are derived from the selection, so they refresh whenever
    /// another record is picked.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedHistoricalSourceRepairCurrentJson)), NotifyPropertyChangedFor(nameof(SelectedHistoricalSourceRepairProposedJson))]
    public partial FinancialHistoricalRepairRecord? SelectedHistoricalSourceRepairRecord { get; set; }

    public bool CanOpenHistoricalSourceRepair => CanReviewFinancialGroup;
    public bool HasHistoricalSourceRepairReview => HistoricalSourceRepairReview is not null;
    /// <summary>
    /// Source-repair preview is blocked while the label restoration or protected repair is open, so
    /// only one repair workspace can preview at a time.
    /// </summary>
    public bool CanPreviewHistoricalSourceRepair => !IsHistoricalReferenceRestoreOpen && !IsProtectedHistoricalRepairOpen && !IsFinancialGroupBusy && Access.CanEdit
        && HasCurrentHistoricalSourceRepairSelection;
    public bool CanSubmitHistoricalSourceRepair => CanPreviewHistoricalSourceRepair && HistoricalSourceRepairReview is { CanSubmit: true, HasPendingCommand: false }
        && SourceRepairInputsMatchReview;
    public bool CanConfirmHistoricalSourceRepair => CanPreviewHistoricalSourceRepair && HistoricalSourceRepairReview is { HasPendingCommand: true };
    /// <summary>
    /// Same gating as the source-repair preview, except that the label-restoration workspace must
    /// be open.
    /// </summary>
    public bool CanPreviewHistoricalReferenceRestore => IsHistoricalReferenceRestoreOpen
        && !IsProtectedHistoricalRepairOpen && !IsFinancialGroupBusy && Access.CanEdit && HasCurrentHistoricalSourceRepairSelection;
    public bool CanSubmitHistoricalReferenceRestore => CanPreviewHistoricalReferenceRestore
        && HistoricalReferenceReview is { CanSubmit: true, HasPendingCommand: false } && HistoricalReferenceInputsMatchReview;
    public bool CanConfirmHistoricalReferenceRestore => CanPreviewHistoricalReferenceRestore
        && HistoricalReferenceReview is { HasPendingCommand: true };
    /// <summary>
    /// The proposal JSON is compared exactly, but the notes and reason are compared trimmed,
    /// matching the trimming in preview. For example, a reason typed as "Audit " still matches a
    /// review of "Audit", while any whitespace change inside the JSON forces a new preview.
    /// </summary>
    private bool HistoricalReferenceInputsMatchReview => HistoricalReferenceReview is CharitySync.Services.FinancialHistoricalReferenceReview review
        && HistoricalReferenceProposalJson == review.CompleteReferenceJson
        && HistoricalReferenceSourceReferences.Trim() == review.SourceReferences
        && HistoricalReferenceRestoreReason.Trim() == review.Reason;

    /// <summary>
    /// Checked in order: a pending saved command wins, then a review whose inputs no longer match,
    /// and otherwise (including when there is no review) the default hint.
    /// </summary>
    public string? HistoricalReferenceInputStatus => HistoricalReferenceReview is { HasPendingCommand: true }
        ? "A saved archived-label request needs confirmation. Confirm uses that exact original command only; newer typed references or notes are not sent."
        : HistoricalReferenceReview is CharitySync.Services.FinancialHistoricalReferenceReview && !HistoricalReferenceInputsMatchReview
            ? "The reference proposal or source notes changed. Preview again before restoring; newer input has not been submitted."
            : "Preview first. Blank input can find a saved label-restoration request; it cannot create labels.";
    public string? HistoricalReferenceJsonHelp => "Shape example for one original fund label:\n{\n  \"groupKind\": \"Receipt\",\n  \"groupId\": \"ORIGINAL-GROUP-ID\",\n  \"references\": [\n    { \"tableName\": \"Funds\", \"recordId\": \"ORIGINAL-FUND-ID\",\n      \"record\": { \"FundId\": \"ORIGINAL-FUND-ID\", \"OrganizationId\": \"SELECTED-ORG-ID\",\n                  \"Name\": \"Original label from source\", \"Description\": null } }\n  ]\n}\nUse original IDs referenced by surviving canonical financial records. Replace all example values with retained source evidence. Allowed labels only: Funds (FundId, OrganizationId, Name, optional Description); BankAccounts (BankAccountId, OrganizationId, AccountName, optional BankName/AccountType); BudgetCategories (BudgetCategoryId, OrganizationId, Name); ExpenseVendors (ExpenseVendorId, OrganizationId, Name). Use groupKind Payment for a payment. Supply 1–20 references, at most 512 KiB. Do not supply IsDeleted, versions, balances, defaults, primary flags, security fields, Members or global lookup records. The server creates archived labels; this is not recovery of complete original account or fund configuration.";
    /// <summary>
    /// Text is shown only when the selected record belongs to the current review, so a selection
    /// left over from an earlier review yields an empty string. A null current record is replaced
    /// by the explanation before bounding.
    /// </summary>
    public string SelectedHistoricalReferenceCurrentJson => SelectedHistoricalReferenceRecord is { } record && HistoricalReferenceReview?.Records.Contains(record) == true
        ? BoundSourceRepairPreview(record.CurrentRecordJson ?? "No current canonical label was retained at this reviewed original ID. Existing, archived or foreign records are never replaced.") : string.Empty;
    public string SelectedHistoricalReferenceProposedJson => SelectedHistoricalReferenceRecord is { } record && HistoricalReferenceReview?.Records.Contains(record) == true
        ? BoundSourceRepairPreview(record.ProposedRecordJson) : string.Empty;

    [RelayCommand]
    private void OpenHistoricalReferenceRestore()
    {
        // Requires an idle workspace and edit access. RequireEdit receives OperationStatus and a
        // description of the action.
        if (IsFinancialGroupBusy || !Access.RequireEdit(OperationStatus, "restore archived historical reference labels"))
            return;
        // Reopening an already open workspace does nothing beyond a message, so typed reference
        // input is kept.
        if (IsHistoricalReferenceRestoreOpen && HasCurrentHistoricalSourceRepairSelection)
        {
            StatusMessage = "The archived-label workspace is already open. Your typed source evidence was retained.";
            return;
        }
        // Without a current selection, the source-repair workspace is opened first to establish
        // one. If there is still none, the restoration is abandoned.
        if (!HasCurrentHistoricalSourceRepairSelection)
            OpenHistoricalSourceRepair();
        if (!HasCurrentHistoricalSourceRepairSelection)
            return;
        // Clearing the source-repair and protected-repair reviews leaves only the label workspace
        // active. Once the open flag is set, source-repair preview is disabled.
        HistoricalSourceRepairReview = null;
        IsProtectedHistoricalRepairOpen = false;
        ProtectedHistoricalRepairReview = null;
        HistoricalReferenceReview = null;
        SelectedHistoricalReferenceRecord = null;
        IsHistoricalReferenceRestoreOpen = true;
        UpdateConflictCounts();
        StatusMessage = "Restore missing original-ID archived labels only. Posted financial records, amounts, approvals, statements, accounting locks and unknown originals remain unchanged.";
    }

    [RelayCommand]
    private void ReturnToHistoricalSourceRepair()
    {
        // Return is refused while a preview or write is in flight.
        if (IsFinancialGroupBusy)
            return;
        // Clears the label workspace and all typed label input. The source-repair typed text is
        // left alone, but its review is dropped, so a fresh preview is needed.
        ResetHistoricalReferenceRestore();
        HistoricalSourceRepairReview = null;
        UpdateConflictCounts();
        StatusMessage = "Your financial proposal was retained. Obtain a fresh preview before any financial repair. Posted or closed monetary history still requires a supported separate process; no automatic reopen was performed.";
    }

    /// <summary>
    /// Unlike Open, this discards all typed label evidence as well as the review.
    /// </summary>
    private void ResetHistoricalReferenceRestore()
    {
        IsHistoricalReferenceRestoreOpen = false;
        ShowHistoricalReferenceJsonHelp = false;
        HistoricalReferenceReview = null;
        SelectedHistoricalReferenceRecord = null;
        HistoricalReferenceProposalJson = HistoricalReferenceSourceReferences = HistoricalReferenceRestoreReason = string.Empty;
    }

    /// <summary>
    /// Results are discarded once the label workspace is closed, even if the source-repair scope is
    /// otherwise unchanged.
    /// </summary>
    private bool HistoricalReferenceScopeCurrent(string? organization, string? member, int generation, string conflict)
        => IsHistoricalReferenceRestoreOpen && HistoricalSourceRepairScopeCurrent(organization, member, generation, conflict);

    [RelayCommand]
    private async Task PreviewHistoricalReferenceRestoreAsync()
    {
        if (!CanPreviewHistoricalReferenceRestore || !Access.RequireEdit(OperationStatus, "preview archived historical label restoration"))
            return;
        var proposal = HistoricalReferenceProposalJson;
        // Notes and reason are sent trimmed, which is the form
        // HistoricalReferenceInputsMatchReview later compares against.
        var references = HistoricalReferenceSourceReferences.Trim();
        var reason = HistoricalReferenceRestoreReason.Trim();
        // 512 << 10 is 524,288 UTF-8 bytes of the raw proposal. The length limits apply to the
        // untrimmed text, so a note of 2,001 characters that ends in spaces is rejected. The 1–20
        // label count is checked only on the returned review.
        if (System.Text.Encoding.UTF8.GetByteCount(proposal) > 512 << 10 || HistoricalReferenceSourceReferences.Length > 2000 || HistoricalReferenceRestoreReason.Length > 1000)
        {
            StatusMessage = "Use 1–20 original-ID labels in at most 512 KiB, source references of at most 2,000 characters and a reason of at most 1,000 characters.";
            return;
        }
        // Organization, member, conflict and generation are captured before the await and compared
        // afterwards to detect a scope change.
        var organization = (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId;
        var member = _historicalSourceRepairMember; var conflict = _historicalSourceRepairConflict; var generation = _financialGroupReviewGeneration;
        // The old review is cleared before the call, so no stale review can be submitted while the
        // preview runs.
        HistoricalReferenceReview = null;
        IsFinancialGroupBusy = true;
        try
        {
            var review = await _financialGroupConflicts.PreviewHistoricalReferenceRestoreAsync(conflict, proposal, references, reason);
            // If the scope changed during the call, the result is dropped silently; finally still
            // clears the busy flag.
            if (!HistoricalReferenceScopeCurrent(organization, member, generation, conflict))
                return;
            // Throws on inconsistent scope or evidence. The catch below then reports the error,
            // and the review is never stored.
            ValidateHistoricalReferenceReview(review, member, conflict);
            HistoricalReferenceReview = review;
            StatusMessage = review.HasPendingCommand ? "Review the exact saved archived-label request, then confirm it separately. No newer typed input has been sent." : "Archived-label preview only. Read the protected-history guidance and every proposed original ID; no label or financial record was changed.";
        }
        catch (Exception caught)
        {
            // Errors are reported only for the scope that started the preview.
            if (HistoricalReferenceScopeCurrent(organization, member, generation, conflict))
                StatusMessage = "Historical label preview could not complete: " + GetRootErrorMessage(caught) + " Typed source evidence remains unchanged.";
        }
        finally { IsFinancialGroupBusy = false; }
    }

    /// <summary>
    /// false sends the current reviewed proposal; true confirms the saved pending command recorded
    /// in the review.
    /// </summary>
    [RelayCommand] private Task SubmitHistoricalReferenceRestoreAsync() => ApplyHistoricalReferenceRestoreAsync(false);
    [RelayCommand] private Task ConfirmHistoricalReferenceRestoreAsync() => ApplyHistoricalReferenceRestoreAsync(true);

    private async Task ApplyHistoricalReferenceRestoreAsync(bool confirmSaved)
    {
        if (IsFinancialGroupBusy || !Access.RequireEdit(OperationStatus, "restore reviewed archived historical labels"))
            return;
        var review = HistoricalReferenceReview;
        // The review is captured once, and eligibility is checked according to the mode.
        if (review is null || _financialGroupConflicts is null || !(confirmSaved ? CanConfirmHistoricalReferenceRestore : CanSubmitHistoricalReferenceRestore))
        {
            StatusMessage = "Preview eligible archived labels first. Changed proposals need another preview; saved requests require exact confirmation."; return;
        }
        var organization = (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId;
        var member = _historicalSourceRepairMember; var conflict = _historicalSourceRepairConflict; var generation = _financialGroupReviewGeneration;
        IsFinancialGroupBusy = true;
        try
        {
            // Cancelling the dialog returns; finally clears the busy flag.
            if (!await _confirmationDialogs.ConfirmAsync(confirmSaved ? "Confirm the original saved label request?" : "Publish archived historical labels?", (confirmSaved ? "Confirm only saved command " + review.CommandId + "; newer text is not sent. " : $"Publish the reviewed {review.Records.Count} original-ID archived label(s). ")
                    + "This is a server write with retained audit evidence, not a financial-group repair. Closing this panel cannot undo acceptance. Source references are reviewer attestations, not independently verified documents. Labels remain archived; no original account opening balance, active settings, fund defaults or budget configuration are reconstructed. Amounts, posted records, approval/clearing stamps, deposits, statements and closed periods remain unchanged. No automatic reopen or reconciliation occurs. Drafts, queues, conflicts and unknown original baselines stay retained. A lost response requires the exact original request, never a replacement.\n\n"
                    + $"Protected history: {review.ProtectionSummary}\n\nSource references: {review.SourceReferences}\n\nReason: {review.Reason}", confirmSaved ? "Confirm exact saved labels" : "Restore archived labels", "Keep unchanged")) return;
            // Checked again after the dialog: the review must be the same instance and the scope
            // unchanged. For a submit, the inputs must not have been edited while the dialog was
            // open. Confirm skips the input check because it sends only the saved command.
            if (!ReferenceEquals(review, HistoricalReferenceReview) || !HistoricalReferenceScopeCurrent(organization, member, generation, conflict) || (!confirmSaved && !HistoricalReferenceInputsMatchReview)) return;
            // The write runs inside the disposable mutation scope from Access.
            using (Access.BeginMutation())
            {
                if (confirmSaved) await _financialGroupConflicts.ConfirmHistoricalReferenceRestoreAsync(review);
                else await _financialGroupConflicts.SubmitHistoricalReferenceRestoreAsync(review);
                // The reviews are cleared only if the scope is still current after the write.
                if (!HistoricalReferenceScopeCurrent(organization, member, generation, conflict)) return;
                HistoricalReferenceReview = null; HistoricalSourceRepairReview = null;
                StatusMessage = "The saved archived-label restoration was confirmed. Synchronize the archived labels before reviewing remaining issues. This did not repair the financial group, reconstruct balances/configuration, reopen periods or reconcile a bank account. Typed input, drafts, queues and conflicts remain retained for separate review.";
            }
        }
        catch (Exception caught)
        {
            // After a failure the review is cleared so it cannot be resent blindly.
            if (!HistoricalReferenceScopeCurrent(organization, member, generation, conflict)) return;
            HistoricalReferenceReview = null;
            var message = "Archived-label restoration is not confirmed on this device: " + GetRootErrorMessage(caught) + " Keep the original saved request; do not create a replacement. Your current source input remains unchanged.";
            try
            {
                // Re-previews with the failed review's own JSON, notes and reason, not the current
                // typed input, to find whether a saved pending command exists. If one does, its
                // review is kept so the user can confirm it.
                var retry = await _financialGroupConflicts.PreviewHistoricalReferenceRestoreAsync(conflict, review.CompleteReferenceJson, review.SourceReferences, review.Reason);
                if (!HistoricalReferenceScopeCurrent(organization, member, generation, conflict)) return;
                ValidateHistoricalReferenceReview(retry, member, conflict);
                if (retry.HasPendingCommand) HistoricalReferenceReview = retry;
            }
            catch { }
            if (HistoricalReferenceScopeCurrent(organization, member, generation, conflict)) StatusMessage = message;
        }
        finally { IsFinancialGroupBusy = false; }
    }

    /// <summary>
    /// Accepts a review only if its organization matches the stored repair organization and its
    /// member and conflict match the captured values. Its kind must be Receipt or Payment, its
    /// group ID and fingerprint non-blank, it must hold 1–20 records, and a pending command needs a
    /// command ID. For example, a review with 21 records throws.
    /// </summary>
    private void ValidateHistoricalReferenceReview(CharitySync.Services.FinancialHistoricalReferenceReview review, string? member, string conflict)
    {
        if (review.OrganizationId != _historicalSourceRepairOrganization || review.MemberId != member || review.ConflictId != conflict || review.Kind is not ("Receipt" or "Payment")
            || string.IsNullOrWhiteSpace(review.GroupId) || string.IsNullOrWhiteSpace(review.ReviewFingerprint) || review.Records.Count is < 1 or > 20
            || review.HasPendingCommand && string.IsNullOrWhiteSpace(review.CommandId))
            throw new InvalidOperationException("The historical reference review has inconsistent scope or saved-request evidence. Nothing was changed.");
    }
}
