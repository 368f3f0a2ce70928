/*
 * Holds one income record as a bindable list row: donor, fund, payment, deposit and reconciliation
 * fields, split and grouping metadata, and the display text, glyphs, margins and status derived
 * from them. Only IncomeId, Amount, HasMissingReferenceData and MissingReferenceDataMessage raise
 * PropertyChanged from their setters. Computed properties raise nothing themselves, so the two
 * Configure methods announce each computed property they affect. A row can act as a transaction
 * summary, showing an entered total and allocation text in place of its own amount and fund, or as
 * an allocation detail that is indented further. CreateEditorDraft and CreateTransactionSummary
 * return separate instances, so setting properties on them leaves the source row unchanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace CharitySync.Data.Entities
{
    public class IncomeModelViewEntity : INotifyPropertyChanged
    {
        private string _incomeId = string.Empty;
        private decimal _amount;
        private bool _hasMissingReferenceData;
        private string _missingReferenceDataMessage = string.Empty;
        /// <summary>
        /// The summary, total, expanded, allocation-detail and allocation-summary fields have no
        /// setters. They change only through ConfigureTransactionSummary and
        /// ConfigureAllocationDetail.
        /// </summary>
        private bool _isTransactionSummary;
        private decimal _transactionTotal;
        private bool _isTransactionExpanded;
        private bool _isAllocationDetail;
        private string _allocationSummary = string.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string IncomeId
        {
            get => _incomeId;
            set
            {
                // Returning early on an equal value avoids a redundant PropertyChanged, and the
                // same guard is used in each notifying setter.
                if (_incomeId == value)
                {
                    return;
                }

                _incomeId = value;
                OnPropertyChanged();
                // ShouldShowMissingReferenceDataRepair reads IncomeId, so it is re-announced here
                // as well.
                OnPropertyChanged(nameof(ShouldShowMissingReferenceDataRepair));
            }
        }
        /// <summary>
        /// Plain auto-properties like this one raise no PropertyChanged, so a bound view does not
        /// refresh when they are set after binding.
        /// </summary>
        public string? DonorId { get; set; }
        public string? DonorFullName { get; set; }
        public string DonorTypeId { get; set; } = string.Empty;
        public string? DonorTypeName { get; set; }
        public decimal Amount
        {
            get => _amount;
            set
            {
                if (_amount == value)
                {
                    return;
                }

                _amount = value;
                OnPropertyChanged();
            }
        }
        public string PaymentMethodId { get; set; } = string.Empty;
        public string? PaymentMethodName { get; set; }
        public string? TransactionId { get; set; }

        /// <summary>
        /// NotMapped properties are left out of the Entity Framework mapping, so they are neither
        /// loaded from nor saved to the table.
        /// </summary>
        [NotMapped]
        public string? IncomeGroupId { get; set; }
        [NotMapped]
        public string? EnteredFundId { get; set; }
        [NotMapped]
        public decimal? IncomeGroupTotal { get; set; }
        [NotMapped]
        public int? IncomeGroupAllocationCount { get; set; }
        /// <summary>
        /// CreateEditorDraft sets this to true on the copy it returns.
        /// </summary>
        [NotMapped]
        public bool IsEditorDraft { get; set; }

        public string? FundId { get; set; }
        public string? FundName { get; set; }
        public bool Restriction { get; set; }
        public bool Cleared { get; set; }
        public string? Notes { get; set; }
        public string? InKind { get; set; }
        public DateTime DonationDate { get; set; }
        public DateTime? DepositDate { get; set; }
        public string? DepositBatchId { get; set; }
        public string? ReconciledBankStatementCycleId { get; set; }
        public long? ReconciledAtUtc { get; set; }
        public string? IncomeTypeId { get; set; }
        public string? IncomeTypeName { get; set; }
        public string? SourceIncomeTypeName { get; set; }
        public string? BankAccountId { get; set; }
        public string? BankAccountName { get; set; }
        public bool HasSplitDiscrepancy { get; set; }
        public bool HasMissingReferenceData
        {
            get => _hasMissingReferenceData;
            set
            {
                if (_hasMissingReferenceData == value)
                {
                    return;
                }

                _hasMissingReferenceData = value;
                OnPropertyChanged();
                // ShouldShowMissingReferenceDataRepair also depends on this flag, so it is
                // re-announced here.
                OnPropertyChanged(nameof(ShouldShowMissingReferenceDataRepair));
            }
        }
        /// <summary>
        /// Requires both a non-blank IncomeId and the missing-data flag. A flagged row whose
        /// IncomeId is empty or whitespace therefore hides the repair option.
        /// </summary>
        public bool ShouldShowMissingReferenceDataRepair => !string.IsNullOrWhiteSpace(IncomeId) && HasMissingReferenceData;
        public string MissingReferenceDataMessage
        {
            get => _missingReferenceDataMessage;
            set
            {
                if (_missingReferenceDataMessage == value)
                {
                    return;
                }

                _missingReferenceDataMessage = value;
                OnPropertyChanged();
            }
        }
        public string? SplitGroupId { get; set; }
        public string? SplitSelectedFundId { get; set; }
        public int SplitPosition { get; set; }
        public int SplitRowCount { get; set; }
        public decimal? SplitOriginalTotal { get; set; }
        /// <summary>
        /// Whether a row is split depends only on SplitGroupId being non-blank; SplitPosition and
        /// SplitRowCount are not consulted.
        /// </summary>
        public bool IsSplitTransaction => !string.IsNullOrWhiteSpace(SplitGroupId);
        /// <summary>
        /// Position 1 is the head row of a split, and any higher position is a continuation.
        /// </summary>
        public bool IsSplitContinuation => IsSplitTransaction && SplitPosition > 1;
        /// <summary>
        /// Non-split rows also get the head glyph here, but ShowSplitConnector is false for them.
        /// </summary>
        public string SplitConnector => IsSplitContinuation ? "└" : "┌";
        /// <summary>
        /// Chooses one of four texts. A split row with no IncomeGroupId and SplitRowCount of at
        /// least 2 shows its part and original total; for example position 2, count 2 and total 150
        /// give "part 2 of 2" with 150 formatted as currency in the current culture. A split row
        /// with a count below 2 reports its related row as missing. A split row with an
        /// IncomeGroupId is shown as a grouped receipt. A non-split row gets an empty string.
        /// </summary>
        public string SplitRelationshipText =>
            IsSplitTransaction && string.IsNullOrWhiteSpace(IncomeGroupId)
                ? SplitRowCount >= 2
                    ? $"Split transaction • part {SplitPosition} of {SplitRowCount} • original total {SplitOriginalTotal:C}"
                    : "Split transaction • related row is missing"
                : IsSplitTransaction
                    ? $"Grouped receipt • part {SplitPosition} of {SplitRowCount} • total {SplitOriginalTotal:C}"
                    : string.Empty;
        /// <summary>
        /// Continuation rows are indented 22 units from the left, and head rows get no margin.
        /// </summary>
        public Thickness SplitRowMargin => IsSplitContinuation
            ? new Thickness(22, 0, 0, 0)
            : Thickness.Zero;

        public bool IsTransactionSummary => _isTransactionSummary;
        /// <summary>
        /// Each Display property returns the summary value while the row is a summary, and the
        /// row's own value otherwise.
        /// </summary>
        public decimal DisplayAmount => _isTransactionSummary ? _transactionTotal : Amount;
        public string? DisplayFundName => _isTransactionSummary ? _allocationSummary : FundName;
        public string DisplaySplitConnector => _isTransactionSummary ? "•" : SplitConnector;
        /// <summary>
        /// For example, SplitRowCount 3 and an entered total of 90 give "3 fund allocations" with
        /// 90 formatted as currency.
        /// </summary>
        public string DisplaySplitRelationshipText => _isTransactionSummary
            ? $"Transaction • {SplitRowCount} fund allocations • entered total {_transactionTotal:C}"
            : SplitRelationshipText;
        /// <summary>
        /// Summary rows take precedence with no margin. Allocation details come next with a 28-unit
        /// indent, and any other row falls back to SplitRowMargin.
        /// </summary>
        public Thickness DisplaySplitRowMargin => _isTransactionSummary
            ? Thickness.Zero
            : _isAllocationDetail ? new Thickness(28, 0, 0, 0)
            : SplitRowMargin;
        /// <summary>
        /// A summary covering a single allocation cannot be expanded.
        /// </summary>
        public bool CanExpandTransaction => _isTransactionSummary && SplitRowCount > 1;
        public bool ShowSplitConnector => IsSplitTransaction && !_isTransactionSummary;
        public bool IsTransactionExpanded => _isTransactionExpanded;
        public string TransactionExpandGlyph => _isTransactionExpanded ? "▾" : "▸";
        public bool IsAllocationDetail => _isAllocationDetail;
        /// <summary>
        /// Checks run in order: reconciled, then cleared, then deposited, then undeposited. A row
        /// that is both Cleared and has a DepositDate but no statement cycle reports "Cleared".
        /// </summary>
        public string TransactionStatus =>
            !string.IsNullOrWhiteSpace(ReconciledBankStatementCycleId) ? "Reconciled" :
            Cleared ? "Cleared" :
            (!string.IsNullOrWhiteSpace(DepositBatchId) || DepositDate.HasValue) ? "Deposited" :
            "Undeposited";

        /// <summary>
        /// Clears the allocation-detail flag on every call, so ConfigureAllocationDetail must run
        /// after this method if a row needs both. A null allocationSummary is stored as an empty
        /// string. Every computed property that reads the changed fields is announced.
        /// </summary>
        public void ConfigureTransactionSummary(
            bool isSummary,
            decimal transactionTotal,
            string? allocationSummary,
            bool isExpanded = false)
        {
            _isTransactionSummary = isSummary;
            _transactionTotal = transactionTotal;
            _allocationSummary = allocationSummary ?? string.Empty;
            _isTransactionExpanded = isExpanded;
            _isAllocationDetail = false;
            OnPropertyChanged(nameof(IsTransactionSummary));
            OnPropertyChanged(nameof(DisplayAmount));
            OnPropertyChanged(nameof(DisplayFundName));
            OnPropertyChanged(nameof(DisplaySplitConnector));
            OnPropertyChanged(nameof(DisplaySplitRelationshipText));
            OnPropertyChanged(nameof(DisplaySplitRowMargin));
            OnPropertyChanged(nameof(CanExpandTransaction));
            OnPropertyChanged(nameof(ShowSplitConnector));
            OnPropertyChanged(nameof(IsTransactionExpanded));
            OnPropertyChanged(nameof(TransactionExpandGlyph));
            OnPropertyChanged(nameof(IsAllocationDetail));
        }

        /// <summary>
        /// Only IsAllocationDetail and DisplaySplitRowMargin read this flag, so only those two are
        /// announced.
        /// </summary>
        public void ConfigureAllocationDetail(bool isDetail)
        {
            _isAllocationDetail = isDetail;
            OnPropertyChanged(nameof(IsAllocationDetail));
            OnPropertyChanged(nameof(DisplaySplitRowMargin));
        }

        public IncomeModelViewEntity CreateEditorDraft()
        {
            // MemberwiseClone copies every field, including summary and detail state. All fields
            // are strings or value types, so the copy shares no mutable data with the source.
            IncomeModelViewEntity draft = (IncomeModelViewEntity)MemberwiseClone();
            // The cloned event field would still reference the source's handlers, so clearing it
            // keeps the draft's changes from reaching the source's subscribers.
            draft.PropertyChanged = null;
            draft.IsEditorDraft = true;
            return draft;
        }

        public IncomeModelViewEntity CreateTransactionSummary(decimal transactionTotal, string allocationSummary, bool isExpanded)
        {
            // Setting properties in the initializer raises PropertyChanged, but nothing is
            // subscribed yet. The summary starts with IsEditorDraft false and all summary flags
            // cleared until the call below.
            IncomeModelViewEntity summary = new()
            {
                IncomeId = IncomeId,
                DonorId = DonorId,
                DonorFullName = DonorFullName,
                DonorTypeId = DonorTypeId,
                DonorTypeName = DonorTypeName,
                Amount = Amount,
                PaymentMethodId = PaymentMethodId,
                PaymentMethodName = PaymentMethodName,
                TransactionId = TransactionId,
                IncomeGroupId = IncomeGroupId,
                EnteredFundId = EnteredFundId,
                IncomeGroupTotal = IncomeGroupTotal,
                IncomeGroupAllocationCount = IncomeGroupAllocationCount,
                FundId = FundId,
                FundName = FundName,
                Restriction = Restriction,
                Cleared = Cleared,
                Notes = Notes,
                InKind = InKind,
                DonationDate = DonationDate,
                DepositDate = DepositDate,
                DepositBatchId = DepositBatchId,
                ReconciledBankStatementCycleId = ReconciledBankStatementCycleId,
                ReconciledAtUtc = ReconciledAtUtc,
                IncomeTypeId = IncomeTypeId,
                IncomeTypeName = IncomeTypeName,
                BankAccountId = BankAccountId,
                BankAccountName = BankAccountName,
                HasSplitDiscrepancy = HasSplitDiscrepancy,
                HasMissingReferenceData = HasMissingReferenceData,
                MissingReferenceDataMessage = MissingReferenceDataMessage,
                SplitGroupId = SplitGroupId,
                SplitSelectedFundId = SplitSelectedFundId,
                SplitPosition = SplitPosition,
                SplitRowCount = SplitRowCount,
                SplitOriginalTotal = SplitOriginalTotal
            };

            summary.ConfigureTransactionSummary(true, transactionTotal, allocationSummary, isExpanded);
            return summary;
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name when no name is passed.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
