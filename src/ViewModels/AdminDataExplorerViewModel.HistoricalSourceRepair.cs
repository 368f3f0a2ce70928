/*
 * Runs a source-backed repair of one historical receipt or payment conflict in three steps: open,
 * preview, then submit or confirm. Opening records the signed-in member, the conflict and its
 * organization in private fields. Preview sends the proposal JSON, source references and reason to
 * the financial group conflict service and keeps a validated review. Submit or confirm sends that
 * stored review back after a confirmation dialog. Every await is followed by a scope check, and
 * results are dropped silently if the selection, member, organization or review generation moved.
 */
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CharitySync.Services;

namespace CharitySync.ViewModels
{
    public partial class AdminDataExplorerViewModel
    {
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsHistoricalSourceRepairWorkspaceVisible))]
        public partial bool IsProtectedHistoricalRepairOpen { get; set; }

        /// <summary>
        /// Editing any of these protected inputs raises notifications for
        /// CanSubmitProtectedHistoricalRepair and ProtectedHistoricalRepairInputStatus, so bound
        /// controls re-read both values.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSubmitProtectedHistoricalRepair))]
        [NotifyPropertyChangedFor(nameof(ProtectedHistoricalRepairInputStatus))]
        public partial bool IsProtectedHistoricalStatementBatch { get; set; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSubmitProtectedHistoricalRepair))]
        [NotifyPropertyChangedFor(nameof(ProtectedHistoricalRepairInputStatus))]
        public partial bool IsProtectedHistoricalMultiStatement { get; set; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSubmitProtectedHistoricalRepair))]
        [NotifyPropertyChangedFor(nameof(ProtectedHistoricalRepairInputStatus))]
        public partial string ProtectedHistoricalAdditionalSourceCommandIds { get; set; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSubmitProtectedHistoricalRepair))]
        [NotifyPropertyChangedFor(nameof(ProtectedHistoricalRepairInputStatus))]
        public partial string ProtectedHistoricalSourceCommandId { get; set; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSubmitProtectedHistoricalRepair))]
        [NotifyPropertyChangedFor(nameof(ProtectedHistoricalRepairInputStatus))]
        public partial string ProtectedHistoricalSourceReferences { get; set; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSubmitProtectedHistoricalRepair))]
        [NotifyPropertyChangedFor(nameof(ProtectedHistoricalRepairInputStatus))]
        public partial string ProtectedHistoricalRepairReason { get; set; }

        /// <summary>
        /// Chooses one of three messages. A pending saved command wins over everything else.
        /// Otherwise, having no review at all, or inputs that still equal the reviewed ones, gives
        /// the preview guidance. Only inputs edited after a preview give the "changed" message.
        /// </summary>
        public string HistoricalSourceRepairInputStatus
        {
            get
            {
                FinancialHistoricalRepairReview? review = HistoricalSourceRepairReview;
                if (review is { HasPendingCommand: true })
                {
                    return
                        "A durable repair request is awaiting confirmation. Confirm saved repair uses only its " +
                        "original command and reviewed records, not any newer text below. Do not create a " +
                        "replacement request.";
                }
                return review is null || SourceRepairInputsMatchReview
                    ? "Preview before submitting. Blank input may be used to find an existing saved " +
                        "repair; it cannot create a new repair."
                    : "The proposal or review notes changed after preview. Preview again before submitting; " +
                        "no newer text has been sent.";
            }
        }

        /// <summary>
        /// True only when the panel is open and the captured member is non-null and equals the
        /// currently signed-in member. Exactly one conflict must be selected, and it must be the
        /// captured conflict in the captured organization. If _authService is null, the comparison
        /// is against null and fails, because the captured member is non-null.
        /// </summary>
        private bool HasCurrentHistoricalSourceRepairSelection =>
            IsHistoricalSourceRepairOpen &&
            _historicalSourceRepairMember is not null &&
            _historicalSourceRepairMember == _authService?.GetCurrentMemberId() &&
            Conflicts.Count(item => item.IsSelected) == 1 &&
            Conflicts.Any(item => item.IsSelected &&
                item.ConflictId == _historicalSourceRepairConflict &&
                item.OrganizationId == _historicalSourceRepairOrganization);

        /// <summary>
        /// The proposal JSON is compared exactly, so any edit, even inside its whitespace, breaks
        /// the match. References and reason are compared after trimming, because preview sends them
        /// trimmed.
        /// </summary>
        private bool SourceRepairInputsMatchReview =>
            HistoricalSourceRepairReview is { } review &&
            HistoricalSourceRepairProposalJson == review.CompleteProposalJson &&
            HistoricalSourceRepairSourceReferences.Trim() == review.SourceReferences &&
            HistoricalSourceRepairReason.Trim() == review.Reason;

        /// <summary>
        /// Example: with 3 current records, a null CurrentServerTotal, a 120.00 proposed total over
        /// 2 allocations and 1 missing record, the text reads "3 record(s), partial total
        /// unavailable. Complete proposal: $120.00 across 2 allocation(s); 1 missing record(s)."
        /// The currency symbol follows the current culture.
        /// </summary>
        public string HistoricalSourceRepairTotalsText =>
            HistoricalSourceRepairReview is not { } review
                ? string.Empty
                : $"Current raw closure: {review.CurrentServerRecordCount} record(s), " +
                  (review.CurrentServerTotal is decimal currentTotal
                      ? $"partial recorded total {currentTotal:C2}. "
                      : "partial total unavailable. ") +
                  $"Complete proposal: {review.ProposedTotal:C2} across " +
                  $"{review.ProposedAllocationCount} allocation(s); " +
                  $"{review.MissingRecordCount} missing record(s). " +
                  "These are transaction membership amounts, not a bank statement or reconciliation.";

        public string HistoricalSourceRepairJsonHelp =>
            "Shape example only — NOT a complete or submit-ready source record:\n" +
            "{\n" +
            "  \"groupKind\": \"Receipt\",\n" +
            "  \"groupId\": \"ORIGINAL-RECEIPT-ID\",\n" +
            "  \"records\": [\n" +
            "    { \"tableName\": \"Income\", \"recordId\": \"ORIGINAL-INCOME-ID\",\n" +
            "      \"record\": { \"IncomeId\": \"ORIGINAL-INCOME-ID\", \"OrganizationId\": \"SELECTED-ORG-ID\" } }\n" +
            "  ]\n" +
            "}\n" +
            "Supply every original business field and every member from retained source/backup evidence, " +
            "including unchanged present members. Payments use groupKind Payment and their original " +
            "ExpenseTransactions header plus BudgetExpenses allocations. Legacy receipt split bridges " +
            "must also be included. Do not invent IDs, amounts, references or unknown originals.";

        /// <summary>
        /// Shows text only while the selected record is still among the current review's Records,
        /// so a record left over from an older review shows blank. A null current JSON is replaced
        /// by an explanatory message before the length bound is applied.
        /// </summary>
        public string SelectedHistoricalSourceRepairCurrentJson =>
            SelectedHistoricalSourceRepairRecord is { } record &&
            HistoricalSourceRepairReview?.Records.Contains(record) == true
                ? record.ExistsOnServer
                    ? BoundSourceRepairPreview(record.CurrentRecordJson ??
                        "Current raw record is unavailable in this preview.")
                    : "Explicitly absent from the reviewed current server closure. Absence is not proof of " +
                      "deletion or of a failed historical submission."
                : string.Empty;

        /// <summary>
        /// Gated the same way as the current-record view, so the proposed and current panes stay
        /// blank together.
        /// </summary>
        public string SelectedHistoricalSourceRepairProposedJson =>
            SelectedHistoricalSourceRepairRecord is { } record &&
            HistoricalSourceRepairReview?.Records.Contains(record) == true
                ? BoundSourceRepairPreview(record.ProposedRecordJson)
                : string.Empty;

        /// <summary>
        /// Caps the displayed text at 32768 characters and keeps the full JSON unchanged elsewhere.
        /// Longer text keeps 32768 minus the marker length characters, followed by the marker. If
        /// the last kept character is a high surrogate, one more character is dropped so a
        /// surrogate pair is never split. The result therefore never exceeds 32768 characters.
        /// </summary>
        private static string BoundSourceRepairPreview(string json)
        {
            if (json.Length <= 32768)
            {
                return json;
            }
            const string marker =
                "\n\n[Display-only preview truncated. The exact complete proposal and audit evidence are retained without truncation.]";
            int length = 32768 - marker.Length;
            if (char.IsHighSurrogate(json[length - 1]))
            {
                length--;
            }
            return json[..length] + marker;
        }

        /// <summary>
        /// Clears the panel, the review, the selected record, the typed inputs and the captured
        /// scope. Once the member field is null, HasCurrentHistoricalSourceRepairSelection is
        /// false, so any in-flight preview or apply discards its result.
        /// </summary>
        private void ResetHistoricalSourceRepair()
        {
            IsHistoricalSourceRepairOpen = false;
            // The reference-restore and protected-repair state is cleared as well, so no
            // sub-workflow survives a reset.
            ResetHistoricalReferenceRestore();
            ResetProtectedHistoricalRepair();
            ShowHistoricalSourceRepairJsonHelp = false;
            HistoricalSourceRepairReview = null;
            SelectedHistoricalSourceRepairRecord = null;
            HistoricalSourceRepairProposalJson = string.Empty;
            HistoricalSourceRepairSourceReferences = string.Empty;
            HistoricalSourceRepairReason = string.Empty;
            // The chained assignment sets all three captured scope fields to null at once.
            _historicalSourceRepairMember =
                _historicalSourceRepairConflict =
                _historicalSourceRepairOrganization = null;
        }

        [RelayCommand]
        private void OpenHistoricalSourceRepair()
        {
            // Nothing opens while another financial-group operation is running or without edit
            // access.
            if (IsFinancialGroupBusy ||
                !Access.RequireEdit(OperationStatus, "prepare a source-backed historical repair"))
            {
                return;
            }
            SyncConflictQueueItem[] selected = Conflicts.Where(item => item.IsSelected).ToArray();
            string? actor = _authService?.GetCurrentMemberId();
            string? currentOrganizationId =
                (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId;
            // Requires a conflict service and exactly one selected conflict from a receipt or
            // payment table. There must also be a signed-in actor and a non-blank owning
            // organization. A shell with no selected organization passes; a different selected
            // organization fails.
            if (_financialGroupConflicts is null || selected.Length != 1 ||
                !ReceiptAndPaymentConflictTables.Contains(selected[0].TableName) ||
                string.IsNullOrWhiteSpace(actor) ||
                string.IsNullOrWhiteSpace(selected[0].OrganizationId) ||
                (currentOrganizationId is not null &&
                    currentOrganizationId != selected[0].OrganizationId))
            {
                StatusMessage =
                    "Select one receipt or payment conflict in its owning organization and sign in as " +
                    "an application administrator.";
                return;
            }
            // Any earlier financial-group review is cleared before the new repair scope is
            // captured, so two reviews cannot be live at the same time.
            ClearFinancialGroupReview();
            _historicalSourceRepairMember = actor;
            _historicalSourceRepairConflict = selected[0].ConflictId;
            _historicalSourceRepairOrganization = selected[0].OrganizationId;
            IsHistoricalSourceRepairOpen = true;
            UpdateConflictCounts();
            StatusMessage =
                "Technical application-administrator tool: restore missing members only from complete " +
                "source evidence. Present business values, posted records and unknown originals cannot be rewritten.";
        }

        /// <summary>
        /// Combines the live selection check with the generation-aware recovery scope check.
        /// Callers pass values captured before their await.
        /// </summary>
        private bool HistoricalSourceRepairScopeCurrent(
            string? organizationId, string member, int generation, string conflict) =>
            HasCurrentHistoricalSourceRepairSelection &&
            HistoricalRecoveryScopeCurrent(organizationId, member, generation, conflict);

        [RelayCommand]
        private async System.Threading.Tasks.Task PreviewHistoricalSourceRepairAsync()
        {
            // The 512 * 1024 limit is 524288 UTF-8 bytes, so non-ASCII text reaches it with fewer
            // characters. The reference and reason limits apply to the untrimmed lengths, so
            // surrounding whitespace counts toward them.
            if (!CanPreviewHistoricalSourceRepair ||
                !Access.RequireEdit(OperationStatus, "preview a source-backed historical repair"))
            {
                return;
            }
            string proposalJson = HistoricalSourceRepairProposalJson;
            string sourceReferences = HistoricalSourceRepairSourceReferences.Trim();
            string reason = HistoricalSourceRepairReason.Trim();
            if (Encoding.UTF8.GetByteCount(proposalJson) > 512 * 1024 ||
                HistoricalSourceRepairSourceReferences.Length > 2000 ||
                HistoricalSourceRepairReason.Length > 1000)
            {
                StatusMessage =
                    "Use a complete proposal of at most 512 KiB, source references of at most 2,000 " +
                    "characters and a reason of at most 1,000 characters.";
                return;
            }
            // Organization, member, conflict and generation are captured before the await and
            // compared afterwards, so a late response cannot attach to a different selection.
            string currentOrganizationId = (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId;
            string requestMember = _historicalSourceRepairMember;
            string requestConflict = _historicalSourceRepairConflict;
            int requestGeneration = _financialGroupReviewGeneration;
            // The old review is cleared before the call, so no stale review can be submitted while
            // the preview runs or after it fails.
            HistoricalSourceRepairReview = null;
            IsFinancialGroupBusy = true;
            try
            {
                FinancialHistoricalRepairReview review =
                    await _financialGroupConflicts.PreviewHistoricalRepairAsync(
                        requestConflict, proposalJson, sourceReferences, reason);
                // An out-of-scope response is discarded without any status message.
                if (!HistoricalSourceRepairScopeCurrent(
                    currentOrganizationId, requestMember, requestGeneration, requestConflict))
                {
                    return;
                }
                // A validation failure throws into the catch below, so an inconsistent review is
                // never stored.
                ValidateSourceRepairReview(review, requestMember, requestConflict);
                HistoricalSourceRepairReview = review;
                StatusMessage = review.HasPendingCommand
                    ? "A saved repair already exists. Review the retained request; confirm that exact request separately. Newer proposal text is not part of the saved repair."
                    : "Preview only: inspect every current and proposed member and each missing ID before submitting. No financial record has changed.";
            }
            catch (Exception ex)
            {
                // Failure text is shown only if the scope is unchanged. The typed proposal is
                // never cleared here.
                if (HistoricalSourceRepairScopeCurrent(
                    currentOrganizationId, requestMember, requestGeneration, requestConflict))
                {
                    StatusMessage =
                        "The repair preview could not complete: " + GetRootErrorMessage(ex) +
                        " Your proposal remains unchanged; no replacement request was created.";
                }
            }
            finally
            {
                IsFinancialGroupBusy = false;
            }
        }

        /// <summary>
        /// Throws unless the review matches the captured organization, which is read from the field
        /// rather than a parameter, and the requesting member and conflict. It also requires a
        /// fingerprint, a Receipt or Payment kind and a group ID, plus a command ID whenever a
        /// pending command is reported.
        /// </summary>
        private void ValidateSourceRepairReview(
            FinancialHistoricalRepairReview review, string member, string conflict)
        {
            if (review.OrganizationId != _historicalSourceRepairOrganization ||
                review.MemberId != member ||
                review.ConflictId != conflict || string.IsNullOrWhiteSpace(review.ReviewFingerprint) ||
                review.Kind is not ("Receipt" or "Payment") ||
                string.IsNullOrWhiteSpace(review.GroupId) ||
                (review.HasPendingCommand && string.IsNullOrWhiteSpace(review.CommandId)))
            {
                throw new InvalidOperationException(
                    "The repair preview has inconsistent organization, member, group or saved-command evidence. Nothing was changed.");
            }
        }

        /// <summary>
        /// Submit and confirm share one path; the flag picks which Can property gates the action
        /// and which service call is made.
        /// </summary>
        [RelayCommand]
        private System.Threading.Tasks.Task SubmitHistoricalSourceRepairAsync() =>
            ApplyHistoricalSourceRepairAsync(false);

        [RelayCommand]
        private System.Threading.Tasks.Task ConfirmHistoricalSourceRepairAsync() =>
            ApplyHistoricalSourceRepairAsync(true);

        /// <summary>
        /// Sends the stored review, not the current text boxes. The dialog also shows the review's
        /// own references and reason.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyHistoricalSourceRepairAsync(bool confirmSaved)
        {
            if (IsFinancialGroupBusy ||
                !Access.RequireEdit(OperationStatus, "submit a reviewed source-backed historical repair"))
            {
                return;
            }
            FinancialHistoricalRepairReview? review = HistoricalSourceRepairReview;
            // Each action is gated by its own Can property: CanConfirmHistoricalSourceRepair when
            // confirming a saved command, CanSubmitHistoricalSourceRepair otherwise.
            if (review is null || _financialGroupConflicts is null ||
                !(confirmSaved ? CanConfirmHistoricalSourceRepair : CanSubmitHistoricalSourceRepair))
            {
                StatusMessage =
                    "Preview the complete source-backed repair first. Changed proposals need a new " +
                    "preview; uncertain saved requests must use exact confirmation.";
                return;
            }
            string currentOrganizationId =
                (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId;
            string requestMember = _historicalSourceRepairMember;
            string requestConflict = _historicalSourceRepairConflict;
            int requestGeneration = _financialGroupReviewGeneration;
            IsFinancialGroupBusy = true;
            try
            {
                string warning = confirmSaved
                    ? $"Confirm only saved command {review.CommandId}; newer proposal text will not be sent. "
                    : $"Publish {review.MissingRecordCount} missing canonical member(s) from the reviewed complete {review.Kind.ToLowerInvariant()}. ";
                if (!await _confirmationDialogs.ConfirmAsync(
                    confirmSaved
                        ? "Confirm the original saved repair?"
                        : "Publish source-backed missing records?",
                    warning +
                    "This is a financial server write, not a local preview. Its audit is retained and cannot be undone by closing this panel. Source references are reviewer attestations, not independently verified documents. Existing business values must remain unchanged. No balancing entry, deletion, resurrection, approval or bank reconciliation is authorized. Existing drafts, queues, conflicts and unknown originals remain retained; review the whole transaction separately afterwards. A lost response may occur after acceptance: never create a replacement request."
                    + $"\n\nSource references: {review.SourceReferences}\n\nReason: {review.Reason}",
                    confirmSaved ? "Confirm exact saved repair" : "Submit missing-record repair",
                    "Keep unchanged"))
                {
                    return;
                }
                // These conditions are checked again after the dialog closes. The review object
                // must be the same instance as before the dialog, the scope must be current, and a
                // new submission needs inputs that still equal the review. Only then is the
                // mutation scope entered; it stays open until the try block ends.
                if (!ReferenceEquals(review, HistoricalSourceRepairReview) ||
                    !HistoricalSourceRepairScopeCurrent(
                        currentOrganizationId, requestMember, requestGeneration, requestConflict) ||
                    (!confirmSaved && !SourceRepairInputsMatchReview))
                {
                    return;
                }
                using IDisposable _ = Access.BeginMutation();
                // Confirm resends the saved command identified by the review; submit publishes the
                // reviewed proposal.
                if (confirmSaved)
                {
                    await _financialGroupConflicts.ConfirmHistoricalRepairAsync(review);
                }
                else
                {
                    await _financialGroupConflicts.SubmitHistoricalRepairAsync(review);
                }
                // A success that arrives after the scope changed is left unreported here.
                if (!HistoricalSourceRepairScopeCurrent(
                    currentOrganizationId, requestMember, requestGeneration, requestConflict))
                {
                    return;
                }
                HistoricalSourceRepairReview = null;
                StatusMessage =
                    "The saved missing-record repair was confirmed. Typed input was retained but is not a " +
                    "new submission. Drafts, queued work and conflicts still require separate whole-transaction " +
                    "review; no bank account was reconciled.";
            }
            catch (Exception ex)
            {
                if (!HistoricalSourceRepairScopeCurrent(
                    currentOrganizationId, requestMember, requestGeneration, requestConflict))
                {
                    return;
                }
                // The review is cleared first, so a failed or uncertain write cannot be
                // resubmitted from the old object.
                HistoricalSourceRepairReview = null;
                string message =
                    "The repair is not confirmed on this device: " + GetRootErrorMessage(ex) +
                    " Keep the original request; do not submit a replacement. Your current proposal text remains unchanged.";
                try
                {
                    // Re-previews using the review's own stored proposal, references and reason,
                    // not the typed text. This lets the server report whether the request was
                    // saved.
                    FinancialHistoricalRepairReview reloaded =
                        await _financialGroupConflicts.PreviewHistoricalRepairAsync(
                            requestConflict, review.CompleteProposalJson, review.SourceReferences,
                            review.Reason);
                    if (!HistoricalSourceRepairScopeCurrent(
                        currentOrganizationId, requestMember, requestGeneration, requestConflict))
                    {
                        return;
                    }
                    ValidateSourceRepairReview(reloaded, requestMember, requestConflict);
                    // Only a reloaded review with a pending command is restored. The Confirm path
                    // then re-sends the exact saved command, while a review with no pending
                    // command stays cleared.
                    if (reloaded.HasPendingCommand)
                    {
                        // An uncertain submit may have accepted its exact request. Restore it without
                        // permitting a replacement preview to be silently submitted as a new fingerprint.
                        HistoricalSourceRepairReview = reloaded;
                    }
                }
                catch
                {
                    // Preserve the original acceptance/failure diagnostic if the scoped
                    // re-review itself is unavailable.
                }
                // The original failure message is kept even when the re-review succeeds, and it is
                // shown only while the scope is still current.
                if (HistoricalSourceRepairScopeCurrent(
                    currentOrganizationId, requestMember, requestGeneration, requestConflict))
                {
                    StatusMessage = message;
                }
            }
            finally
            {
                // The busy flag is cleared on every exit, including the early returns after the
                // dialog.
                IsFinancialGroupBusy = false;
            }
        }
    }
}
