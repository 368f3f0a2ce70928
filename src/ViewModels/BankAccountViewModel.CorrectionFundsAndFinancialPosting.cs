/*
 * Manages the fund editor for donor refunds, vendor credits and expense voids, and runs statement
 * and clearing postings through one guarded path. Refreshing the editor loads the source record's
 * fund legs from the adjustment posting service and validates them. It then builds editable rows
 * whose Amount edits rebuild an ordered draft of fund legs. A load version counter plus captured
 * organization, member, account, source and type let late loads and failures be discarded once the
 * selection moves on. Unmatch and clear commands go through RunFinancialPostingAsync, which blocks
 * overlapping postings, refreshes the view on success and reloads pending postings when it cannot.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CharitySync.Messages;
using CharitySync.Services;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
namespace CharitySync.ViewModels
{
    public partial class BankAccountViewModel : ObservableObject,
        IRecipient<SelectedOrganizationChangedMessage>
    {
        /// <summary>
        /// True only when the selected type parses to ExpenseVoid; RefreshCorrectionFundDraft uses
        /// it to choose the confirmation-only status text.
        /// </summary>
        public bool IsFullPaymentVoid =>
            ParseAdjustmentType(SelectedFinancialAdjustmentType) == FinancialAdjustmentType.ExpenseVoid;

        /// <summary>
        /// Expense void rows start with their full original amounts, so a loaded void counts as a
        /// draft here even before any edit.
        /// </summary>
        private bool HasCorrectionAllocationDraft =>
            CorrectionFundAllocations.Any(row => row.Amount != 0);

        /// <summary>
        /// Runs at the start of every editor refresh, so each load begins from empty rows and no
        /// preview identity.
        /// </summary>
        private void ResetCorrectionFundEditor()
        {
            // Bumping the version first makes IsCurrentCorrectionFundPreview fail for any load
            // still awaiting, so its late result is dropped instead of mixed into the new rows.
            Interlocked.Increment(ref _correctionFundLoadVersion);
            // Handlers are detached before Clear so a removed row that is still referenced
            // elsewhere cannot rebuild this editor's draft when its Amount changes.
            foreach (var row in CorrectionFundAllocations)
                row.PropertyChanged -= CorrectionFundChanged;
            CorrectionFundAllocations.Clear();
            // With the preview record and type cleared, IsCorrectionSourceReady stays false for
            // correction types until a new load finishes.
            _correctionFundPreviewRecordId = null;
            _correctionFundPreviewType = null;
            _correctionFundDraft = null;
            // An abandoned load's finally block no longer counts as current and will not clear
            // this flag, so the reset must.
            IsLoadingCorrectionFunds = false;
            CorrectionFundStatus = string.Empty;
            OnPropertyChanged(nameof(HasCorrectionFundAllocations));
            RefreshDraftDirtyState();
        }

        /// <summary>
        /// Reloads the selected source's fund distribution and, when it passes validation, turns
        /// each leg into an allocation row.
        /// </summary>
        private async Task RefreshCorrectionFundEditorAsync()
        {
            ResetCorrectionFundEditor();
            var source = SelectedFinancialSourceRecord;
            var type = ParseAdjustmentType(SelectedFinancialAdjustmentType);
            // Scope values are captured before the await so every later check can compare them
            // with the live selection.
            var org = _currentOrgId;
            var member = _authService?.GetCurrentMemberId();
            var account = SelectedAccount?.BankAccountId;
            // Without an organization or source, or for any other adjustment type, the editor
            // stays empty; IsCorrectionSourceReady treats those other types as ready.
            if (string.IsNullOrWhiteSpace(org) || source == null
                || type is not (FinancialAdjustmentType.DonorRefund
                    or FinancialAdjustmentType.VendorCredit
                    or FinancialAdjustmentType.ExpenseVoid))
                return;
            // When the posting service lacks the adjustment interface, only a status message is
            // set and the preview identity stays null, which keeps IsCorrectionSourceReady false
            // for this selection.
            if (_financialPosting is not IFinancialAdjustmentPostingService adjustmentPosting)
            {
                CorrectionFundStatus = "The updated complete-correction service is required to review source funds.";
                return;
            }

            // Read after ResetCorrectionFundEditor incremented it, so this load owns the current
            // version until the next reset.
            var version = _correctionFundLoadVersion;
            IsLoadingCorrectionFunds = true;
            CorrectionFundStatus = "Loading the complete original fund distribution…";
            try
            {
                var funds = await adjustmentPosting.LoadAdjustmentSourceFundsAsync(
                    org, type, source.RecordId);
                // If the selection or editor changed during the await, the result is discarded
                // without touching rows, status or the loading flag.
                if (!IsCurrentCorrectionFundPreview(version, org, member, account, source, type))
                    return;
                // This exception's message reaches the user verbatim through the catch below,
                // which shows InvalidOperationException messages as they are.
                if (!HasConsistentCorrectionSourcePreview(source, type, funds))
                    throw new InvalidOperationException("The complete source no longer matches the selected original amount or source type. Reload the account history and select it again. No correction was posted.");
                foreach (var fund in funds)
                {
                    // The display name falls back to the fund ID when the fund is not in
                    // FinancialAdjustmentFunds.
                    var row = new CorrectionFundAllocationRow
                    {
                        FundId = fund.FundId,
                        Name = FinancialAdjustmentFunds.FirstOrDefault(item => item.FundId == fund.FundId)?.Name ?? fund.FundId,
                        OriginalAmount = fund.Amount,
                        IsReadOnly = type == FinancialAdjustmentType.ExpenseVoid,
                        // A paid-expense void has no partial amount. Keep its original
                        // distribution as confirmation only; never present those
                        // confirmation rows as new portions which must net to ZERO.
                        Amount = type == FinancialAdjustmentType.ExpenseVoid
                            ? fund.Amount : 0
                    };
                    // Each row is subscribed so later Amount edits rebuild the draft through
                    // CorrectionFundChanged.
                    row.PropertyChanged += CorrectionFundChanged;
                    CorrectionFundAllocations.Add(row);
                }
                // The preview identity is recorded only after every row is added, so readiness
                // never reports a partly built editor.
                _correctionFundPreviewRecordId = source.RecordId;
                _correctionFundPreviewType = type;
                // The validation above already proved the legs total the source amount, so a void
                // with legs 60.00 and 40.00 sets the amount to 100.00.
                if (type == FinancialAdjustmentType.ExpenseVoid)
                    FinancialAdjustmentAmount = funds.Sum(row => row.Amount);
                OnPropertyChanged(nameof(HasCorrectionFundAllocations));
                RefreshCorrectionFundDraft();
            }
            catch (Exception ex)
            {
                // A stale failure is ignored so it cannot overwrite the status of the load that
                // replaced it.
                if (!IsCurrentCorrectionFundPreview(version, org, member, account, source, type))
                    return;
                CorrectionFundStatus = ex is InvalidOperationException
                    ? ex.Message
                    : "The complete original fund distribution could not be loaded. Synchronize and select the source again; no correction was posted.";
            }
            finally
            {
                // Only the current load clears the flag; a stale one clearing it would hide a
                // newer load that is still running.
                if (IsCurrentCorrectionFundPreview(version, org, member, account, source, type))
                    IsLoadingCorrectionFunds = false;
            }
        }

        /// <summary>
        /// A fund load stays current until the editor is reset or the organization, member,
        /// account, source record or correction type it was started for changes.
        /// </summary>
        private bool IsCurrentCorrectionFundPreview(int version, string? org, string? member,
            string? account, FinancialSourceRecordRow source, FinancialAdjustmentType type) =>
            version == Volatile.Read(ref _correctionFundLoadVersion) && org == _currentOrgId
            && member == _authService?.GetCurrentMemberId() && account == SelectedAccount?.BankAccountId
            && ReferenceEquals(source, SelectedFinancialSourceRecord)
            && type == ParseAdjustmentType(SelectedFinancialAdjustmentType);

        /// <summary>
        /// Other row properties are ignored; only Amount changes alter the draft and status.
        /// </summary>
        private void CorrectionFundChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(CorrectionFundAllocationRow.Amount))
                RefreshCorrectionFundDraft();
        }

        /// <summary>
        /// The draft is null when HasCorrectionFundAllocations is false; otherwise it holds the
        /// nonzero rows ordered by ordinal fund ID, so rows B=5, A=-5, C=0 give legs (A,-5), (B,5).
        /// </summary>
        private void RefreshCorrectionFundDraft()
        {
            var latest = HasCorrectionFundAllocations
                ? CorrectionFundAllocations
                    .Where(row => row.Amount != 0)
                    .OrderBy(row => row.FundId, StringComparer.Ordinal)
                    .Select(row => new FinancialAdjustmentFundLeg(row.FundId, row.Amount))
                    .ToArray()
                : null;
            // Preserve identity when an edit returns to the same values, so an
            // unchanged draft is not treated as new. Legs are ordered by fund ID
            // so order-only differences do not count.
            if (_correctionFundDraft == null || latest == null
                || !_correctionFundDraft.SequenceEqual(latest))
            {
                _correctionFundDraft = latest;
            }
            // For a non-void with rows, the sum of all row amounts is shown against
            // FinancialAdjustmentAmount in the current culture's currency format, for example
            // 25.00 allocated of 100.00.
            CorrectionFundStatus = IsFullPaymentVoid
                ? "Full payment void: every original fund amount is retained; the amount field is not a partial void."
                : HasCorrectionFundAllocations
                    ? $"Allocated {CorrectionFundAllocations.Sum(row => row.Amount):C} of {FinancialAdjustmentAmount:C}. Portions must equal the amount; original amounts are not remaining refund balances."
                    : "The correction retains the original fund.";
            // Runs after the draft field is settled so dirty-state checks see the latest legs.
            RefreshDraftDirtyState();
        }

        /// <summary>
        /// Gates posting of correction types: non-correction types pass, while the three correction
        /// types need a finished load for the currently selected record and type.
        /// </summary>
        private bool IsCorrectionSourceReady()
        {
            var type = ParseAdjustmentType(SelectedFinancialAdjustmentType);
            if (type is not (FinancialAdjustmentType.DonorRefund
                or FinancialAdjustmentType.VendorCredit
                or FinancialAdjustmentType.ExpenseVoid))
                return true;
            return !IsLoadingCorrectionFunds
                && SelectedFinancialSourceRecord != null
                && _correctionFundPreviewRecordId == SelectedFinancialSourceRecord.RecordId
                && _correctionFundPreviewType == type;
        }

        // The preview must agree with the selected source: the expected record
        // type, a positive amount, no more legs than recorded allocations,
        // distinct funds with positive whole-cent amounts, and a total equal to
        // the source amount.
        internal static bool HasConsistentCorrectionSourcePreview(
            FinancialSourceRecordRow source,
            FinancialAdjustmentType type,
            IReadOnlyList<FinancialAdjustmentFundLeg> funds)
        {
            // Any type outside the three correction kinds is rejected outright.
            if (type is not (FinancialAdjustmentType.DonorRefund
                or FinancialAdjustmentType.VendorCredit
                or FinancialAdjustmentType.ExpenseVoid))
                return false;
            // Donor refunds must come from Income records; vendor credits and expense voids must
            // come from Expense records.
            var expectedTable = type == FinancialAdjustmentType.DonorRefund ? "Income" : "Expense";
            if (source.RecordType != expectedTable
                || source.Amount <= 0
                || source.AllocationCount <= 0
                || funds.Count == 0
                || funds.Count > source.AllocationCount)
                return false;
            // Whole cents are checked by rounding to two places: 10.005 rounds to 10.00, which
            // differs from 10.005, so the preview is rejected.
            if (!funds.All(row => !string.IsNullOrWhiteSpace(row.FundId)
                && row.Amount > 0
                && decimal.Round(row.Amount, 2) == row.Amount))
                return false;
            // Fund IDs are compared ordinally, so IDs differing only by letter case count as
            // distinct funds.
            if (funds.Select(row => row.FundId).Distinct(StringComparer.Ordinal).Count() != funds.Count)
                return false;
            // The legs must total with TryTotal reporting success and match exactly, so a 100.00
            // source accepts legs 60.00 and 40.00 but not 60.00 and 39.99.
            return FinancialCorrectionSourcePicker.TryTotal(
                funds.Select(row => row.Amount), out var total)
                && total == source.Amount;
        }

        /// <summary>
        /// RunFinancialPostingAsync uses this flag to refuse overlapping postings; the change hook
        /// runs only when the value actually changes.
        /// </summary>
        public bool IsPostingFinancial { get => field; set { if (SetProperty(ref field, value)) { OnIsPostingFinancialChanged(value); } } }
        /// <summary>
        /// Refreshes replace the whole collection, so HasPendingFinancialPostings is raised by hand
        /// after each replacement.
        /// </summary>
        public ObservableCollection<FinancialPostingPendingItem> PendingFinancialPostings
        {
            get => field;
            set => SetProperty(ref field, value);
        } = [];
        /// <summary>
        /// Setting the review also raises HasAcceptedPostingRecoveryReview so bindings on the
        /// derived flag update.
        /// </summary>
        public FinancialPostingRecoveryReview? AcceptedPostingRecoveryReview
        {
            get => field;
            set
            {
                if (SetProperty(ref field, value))
                    OnPropertyChanged(nameof(HasAcceptedPostingRecoveryReview));
            }
        }
        public string AcceptedPostingRecoveryReason
        {
            get => field;
            set => SetProperty(ref field, value);
        } = string.Empty;
        public bool HasAcceptedPostingRecoveryReview => AcceptedPostingRecoveryReview != null;
        public bool HasPendingFinancialPostings => PendingFinancialPostings.Count > 0;
        /// <summary>
        /// Clearing needs edit access, no busy, posting or statement read in progress, no unsaved
        /// changes, an unreconciled review and a selected income or expense record.
        /// </summary>
        public bool CanClearSelectedStatementRecord =>
            Access.CanEdit && !IsBusy && !IsPostingFinancial && !IsReadingStatement
            && !HasUnsavedChanges && CurrentStatementReview is { IsReconciled: false }
            && SelectedStatementRecord?.Kind is StatementReviewRecordKind.Income or StatementReviewRecordKind.Expense;
        /// <summary>
        /// Unmatching additionally needs the statement posting service and at least one allocation
        /// linked to the current review's statement cycle.
        /// </summary>
        public bool CanUnmatchSelectedStatementRecord =>
            _statementPosting != null
            && Access.CanEdit && !IsBusy && !IsPostingFinancial && !IsReadingStatement
            && !HasUnsavedChanges && CurrentStatementReview is { IsReconciled: false } review
            && SelectedStatementRecord?.Allocations.Any(row => row.StatementLink == review.BankStatementCycleId) == true;

        /// <summary>
        /// With no original cycle, only nonzero interest needs atomic posting; otherwise a changed
        /// amount does, and so does a moved cycle date or account when interest existed or a
        /// receipt is linked. Original interest 5 moved to a new date with interest 5 gives true;
        /// original 0 with no receipt gives false.
        /// </summary>
        internal static bool RequiresAtomicStatementInterestPosting(
            BankStatementCycleEntity? original,
            decimal interest,
            DateTime endDate,
            string? accountId,
            bool hasLinkedReceipt) =>
            original is null
                ? interest != 0
                : original.InterestEarned != interest
                  || ((hasLinkedReceipt || original.InterestEarned != 0)
                      && (original.CycleDate.Date != endDate.Date
                          || original.BankAccountId != accountId));
        [RelayCommand]
        public async Task UnmatchSelectedStatementRecordAsync()
        {
            // The gate is rechecked because the command can run after the selection or state
            // changed.
            if (!CanUnmatchSelectedStatementRecord) return;
            if (!Access.RequireEdit(OperationStatus, "undo this complete statement match")
                || string.IsNullOrWhiteSpace(_currentOrgId)
                || SelectedStatementRecord is not { } statementRecord
                || CurrentStatementReview is not { } review)
                return;
            // The first allocation's record ID identifies the whole transaction to unmatch.
            var recordId = statementRecord.Allocations.FirstOrDefault()?.RecordId;
            if (string.IsNullOrWhiteSpace(recordId))
            {
                OperationStatus.ShowWarning("Synchronize the complete transaction before removing its statement match.");
                return;
            }

            // Income maps to IncomeTransaction, Expense to Expense, and any other record kind to
            // FinancialAdjustment.
            var targetKind = statementRecord.Kind == StatementReviewRecordKind.Income
                ? StatementMatchKind.IncomeTransaction
                : statementRecord.Kind == StatementReviewRecordKind.Expense
                    ? StatementMatchKind.Expense
                    : StatementMatchKind.FinancialAdjustment;
            // The organization ID is captured so the posting lambda targets the organization the
            // command started with.
            var organizationId = _currentOrgId;
            await RunFinancialPostingAsync(
                organizationId,
                () => StatementPosting.UnmatchStatementAsync(
                    organizationId,
                    review.BankStatementCycleId,
                    [new FinancialStatementTarget(
                        targetKind,
                        recordId!)]),
                () =>
                    "The match and clearing were removed together. Complete receipts, payments and deposits stay grouped; a transfer changes only this account's bank leg. Original import and audit evidence remain retained.");
        }

        [RelayCommand]
        public async Task SetSelectedRecordClearedAsync(string? value)
        {
            // The command parameter must parse as a Boolean, such as "True" or "false"; any other
            // text only shows a warning.
            if (!bool.TryParse(value, out var cleared))
            {
                OperationStatus.ShowWarning("Choose Clear or Unclear for the complete transaction.");
                return;
            }
            if (!CanClearSelectedStatementRecord || !Access.RequireEdit(OperationStatus, "clear a complete transaction")
                || string.IsNullOrWhiteSpace(_currentOrgId) || SelectedStatementRecord is not { } row)
                return;
            var organizationId = _currentOrgId;
            var recordId = row.Allocations.FirstOrDefault()?.RecordId;
            if (string.IsNullOrWhiteSpace(recordId))
            {
                OperationStatus.ShowWarning("The complete transaction is not available. Synchronize and review it again.");
                return;
            }
            // CanClearSelectedStatementRecord admits only income and expense rows, so every
            // non-income row here is an expense in BudgetExpenses.
            var table = row.Kind == StatementReviewRecordKind.Income ? "Income" : "BudgetExpenses";
            await RunFinancialPostingAsync(
                organizationId,
                () => _reconciliation.SetClearedAsync(organizationId, table, recordId, cleared),
                () =>
                    cleared
                        ? "Clearing confirmed by the server for the complete transaction. If this receipt is in a deposit, every receipt in that deposit was cleared together."
                        : "Unclearing confirmed by the server for the complete transaction and, when applicable, its complete deposit batch.");
        }

        /// <summary>
        /// Returns true only when the action completed, the organization and member stayed the same
        /// throughout, and a success status was shown.
        /// </summary>
        private async Task<bool> RunFinancialPostingAsync(
            string organizationId,
            Func<Task> action,
            Func<string> success,
            Func<bool>? reloadAllowed = null)
        {
            // A posting already running, or a request for an organization no longer selected, is
            // refused without side effects.
            if (IsPostingFinancial || organizationId != _currentOrgId)
                return false;
            var memberId = _authService?.GetCurrentMemberId();
            IsPostingFinancial = true;
            var confirmed = false;
            try
            {
                // The mutation scope ends when the try block exits, before the finally clears the
                // posting flag.
                using var mutation = Access.BeginMutation();
                await action();
                // Set right after the action so a later refresh failure is reported as confirmed
                // rather than as not posted.
                confirmed = true;
                // If the user switched organization or member after confirmation, no refresh or
                // status is applied to the new scope.
                if (organizationId != _currentOrgId || memberId != _authService?.GetCurrentMemberId())
                    return false;
                // A full refresh runs unless reloadAllowed forbids it; when it is skipped or
                // returns false, pending postings are reloaded instead and the status carries the
                // retained-drafts note.
                var refreshed = await RefreshConfirmedPostingSafelyAsync(
                    reloadAllowed,
                    guard => RefreshAsync(true, guard),
                    RefreshPendingFinancialPostingsAsync);
                if (organizationId != _currentOrgId || memberId != _authService?.GetCurrentMemberId())
                    return false;
                StatusMessage = success()
                    + (refreshed
                        ? string.Empty
                        : " Newer or changed drafts were retained. Clear or save them, then reload to review the confirmed records; do not repeat the operation.");
                return true;
            }
            catch (FinancialPostingPendingException pending)
            {
                // A pending outcome refreshes the pending list so the user sees the unconfirmed
                // request before retrying anything.
                if (organizationId == _currentOrgId
                    && memberId == _authService?.GetCurrentMemberId())
                {
                    await RefreshPendingFinancialPostingsAsync();
                    OperationStatus.ShowWarning(pending.Message);
                }
                return false;
            }
            catch (Exception exception)
            {
                // Failures are reported only while the scope is unchanged, with the message chosen
                // by whether the action had already completed.
                if (organizationId == _currentOrgId
                    && memberId == _authService?.GetCurrentMemberId())
                    _organizationLoads.ReportFailure(exception, OperationStatus,
                        "confirming a complete financial posting",
                        confirmed
                            ? "The posting is confirmed, but the account view could not refresh. Reload or synchronize to see its saved records; do not repeat the operation."
                            : "The posting was not confirmed. Synchronize and review pending financial postings before trying a different operation.");
                return false;
            }
            finally
            {
                // Cleared on every path, including the early returns, so later postings are not
                // blocked.
                IsPostingFinancial = false;
            }
        }

        internal static async Task<bool> RefreshConfirmedPostingSafelyAsync(
            Func<bool>? reloadAllowed,
            Func<Func<bool>, Task<bool>> reload,
            Func<Task> refreshPending)
        {
            // A null reloadAllowed counts as allowed because null differs from false; it is then
            // passed as the guard, so the reload also receives null.
            var refreshed = reloadAllowed?.Invoke() != false
                && await reload(reloadAllowed!);
            // The pending list is refreshed whenever the full reload did not happen or reported
            // failure.
            if (!refreshed)
                await refreshPending();
            return refreshed;
        }

        [RelayCommand]
        public async Task RefreshPendingFinancialPostingsAsync()
        {
            // Any accepted recovery review is dropped first, since the pending list it was based
            // on is being replaced.
            ResetAcceptedPostingRecovery();
            // The incremented version marks this call as the newest; older calls that finish later
            // discard their results.
            var version = Interlocked.Increment(ref _pendingPostingRefreshVersion);
            var organizationId = _currentOrgId;
            var memberId = _authService?.GetCurrentMemberId();
            var workspace = ActiveWorkspace;
            var accountId = SelectedAccount?.BankAccountId;
            // Without a posting service, organization or member, the list is emptied rather than
            // left showing another scope's items.
            if (_financialPosting == null || string.IsNullOrWhiteSpace(organizationId)
                || string.IsNullOrWhiteSpace(memberId))
            {
                PendingFinancialPostings.Clear();
                OnPropertyChanged(nameof(HasPendingFinancialPostings));
                return;
            }

            try
            {
                var pending = await _financialPosting.LoadPendingAsync(
                    organizationId, memberId);
                // Results are dropped if a newer refresh started or the organization, account,
                // member or workspace changed during the load.
                if (version != _pendingPostingRefreshVersion
                    || organizationId != _currentOrgId
                    || accountId != SelectedAccount?.BankAccountId
                    || memberId != _authService?.GetCurrentMemberId()
                    || workspace != ActiveWorkspace)
                    return;
                PendingFinancialPostings = new(FilterPendingFinancialPostings(
                    pending, IsAccountingWorkspace, accountId));
                OnPropertyChanged(nameof(HasPendingFinancialPostings));
            }
            catch (Exception exception)
            {
                // Failures get the same currency check, so a stale error cannot replace the
                // current view's status.
                if (version == _pendingPostingRefreshVersion
                    && organizationId == _currentOrgId
                    && accountId == SelectedAccount?.BankAccountId
                    && memberId == _authService?.GetCurrentMemberId()
                    && workspace == ActiveWorkspace)
                    _organizationLoads.ReportFailure(exception, OperationStatus,
                        "loading pending financial postings",
                        "Pending financial postings could not be loaded. Do not create a replacement deposit until its original request is confirmed.");
            }
        }

        /// <summary>
        /// An item is kept in the accounting workspace, for period and adjustment kinds, when no
        /// account is selected, or when it belongs to the selected account; at most the first 100
        /// remain.
        /// </summary>
        internal static IEnumerable<FinancialPostingPendingItem> FilterPendingFinancialPostings(
            IEnumerable<FinancialPostingPendingItem> pending, bool allAccounts, string? accountId) =>
            pending
                .Where(item => allAccounts || item.Kind is "Period" or "Adjustment" || string.IsNullOrWhiteSpace(accountId)
                               || item.BankAccountId == accountId)
                .Take(100);

        /// <summary>
        /// Dismisses any saved outcome and clears the review, its reason and the captured account
        /// and workspace together.
        /// </summary>
        private void ResetAcceptedPostingRecovery()
        {
            DismissSavedPostingOutcome();
            AcceptedPostingRecoveryReview = null;
            AcceptedPostingRecoveryReason = string.Empty;
            _acceptedPostingRecoveryAccount = null;
            _acceptedPostingRecoveryWorkspace = null;
        }

        [RelayCommand]
        private void CancelAcceptedPostingRecovery() => ResetAcceptedPostingRecovery();

        /// <summary>
        /// A recovery review stays usable only while its organization, member, account and
        /// workspace still match and the user can still edit.
        /// </summary>
        private bool RecoveryReviewScopeCurrent(
            string org, string? member, string? account, string workspace) =>
            org == _currentOrgId && member == _authService?.GetCurrentMemberId()
            && account == SelectedAccount?.BankAccountId && workspace == ActiveWorkspace
            && Access.CanEdit;
    }
}
