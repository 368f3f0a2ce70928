/*
 * Defines the row objects that the bank account screen binds to: accounts, statement cycles,
 * deposit batches, match suggestions, fund allocations and read-only report lines. Editable rows
 * derive from ObservableObject so edits raise change notifications, and derived text such as
 * labels or statuses is raised alongside the value it depends on. Several rows hold an internal
 * Owner back-reference and call into the parent view model when edited: to keep a single primary
 * account, to recompute the selected deposit total, or to flag a changed deposit batch. Currency
 * text setters parse user input with the current culture and revert the display when parsing
 * fails.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.ViewModels;

public partial class BankAccountViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    public partial class BankAccount : ObservableObject
    {
        private bool _isPrimary;
        /// <summary>
        /// When Owner is null, setting IsPrimary touches no other account, so exclusivity holds
        /// only among rows in Owner's Accounts.
        /// </summary>
        internal BankAccountViewModel? Owner { get; set; }
        public string BankAccountId
        {
            get => _bankAccountId;
            set => SetProperty(ref
                _bankAccountId, value);
        }

        public string BankName
        {
            get => _bankName;
            // DisplayName is computed from BankName and AccountName, so a real change to either
            // must also raise DisplayName or bound labels go stale.
            set { if (SetProperty(ref _bankName, value)) OnPropertyChanged(nameof(DisplayName)); }
        }

        public string AccountType
        {
            get => _accountType;
            set => SetProperty(ref
                _accountType, value);
        }

        public string AccountName
        {
            get => _accountName;
            set { if (SetProperty(ref _accountName, value)) OnPropertyChanged(nameof(DisplayName)); }
        }

        /// <summary>
        /// Whitespace-only account names count as missing, so an AccountName of three spaces shows
        /// the BankName instead.
        /// </summary>
        public string DisplayName =>
            !string.IsNullOrWhiteSpace(AccountName) ? AccountName : BankName;

        /// <summary>
        /// Only a real change to true clears the other rows. Each cleared row receives false, so
        /// its own setter stops there and does not loop back. If Owner or its Accounts is null, the
        /// fallback is an empty collection.
        /// </summary>
        public bool IsPrimary
        {
            get => _isPrimary;
            set
            {
                if (SetProperty(ref _isPrimary, value) && value)
                {
                    foreach (var other in Owner?.Accounts ?? [])
                    {
                        if (!ReferenceEquals(other, this) && other.IsPrimary)
                            other.IsPrimary = false;
                    }
                }
            }
        }

        public override string ToString() => DisplayName;

        private string _bankAccountId = string.Empty;
        private string _bankName = string.Empty;
        private string _accountType = string.Empty;
        private string _accountName = string.Empty;
    }

    public class BankStatementCycle : ObservableObject
    {
        public string BankStatementCycleId { get; set; } = string.Empty;
        private BankAccount? _account;
        /// <summary>
        /// A new cycle spans from the first of the current month to today until real dates are
        /// assigned.
        /// </summary>
        private DateTime _statementStartDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
        private DateTime _cycleDate = DateTime.Today;
        private decimal _statementTotal;
        private decimal _interestEarned;
        private decimal _openingBalance;
        private bool _isReconciled;
        public BankAccount? Account { get => _account; set => SetProperty(ref _account, value); }
        /// <summary>
        /// SelectionLabel reads both dates, so each date setter raises it after a real change.
        /// </summary>
        public DateTime StatementStartDate { get => _statementStartDate; set { if (SetProperty(ref _statementStartDate, value)) OnPropertyChanged(nameof(SelectionLabel)); } }
        public DateTime CycleDate { get => _cycleDate; set { if (SetProperty(ref _cycleDate, value)) OnPropertyChanged(nameof(SelectionLabel)); } }
        public decimal StatementTotal { get => _statementTotal; set { if (SetProperty(ref _statementTotal, value)) OnPropertyChanged(nameof(StatementTotalText)); } }
        public decimal InterestEarned { get => _interestEarned; set { if (SetProperty(ref _interestEarned, value)) OnPropertyChanged(nameof(InterestEarnedText)); } }
        public decimal OpeningBalance { get => _openingBalance; set => SetProperty(ref _openingBalance, value); }
        public bool IsReconciled { get => _isReconciled; set { if (SetProperty(ref _isReconciled, value)) OnPropertyChanged(nameof(ReconciliationStatus)); } }
        public string ReconciliationStatus => IsReconciled ? "Reconciled" : "Open";
        /// <summary>
        /// Shows CycleDate's month name and year, then both dates as short dates in the current
        /// culture.
        /// </summary>
        public string SelectionLabel => $"{CycleDate:MMMM yyyy} — {StatementStartDate:d} to {CycleDate:d}";
        /// <summary>
        /// These audit values are plain auto-properties, so changing them raises no notification,
        /// including for ReopenAuditText, which reads them.
        /// </summary>
        public long? ReconciledAtUtc { get; set; }
        public int ReopenCount { get; set; }
        public long? ReopenedAtUtc { get; set; }
        public string? ReopenedByMemberId { get; set; }
        public string? ReopenReason { get; set; }
        /// <summary>
        /// Empty while ReopenCount is 0. A count of 1 reads "Reopened 1 time", a count of 2 reads
        /// "Reopened 2 times", and a null reason shows "Not recorded".
        /// </summary>
        public string ReopenAuditText => ReopenCount > 0
            ? $"Reopened {ReopenCount} time{(ReopenCount == 1 ? string.Empty : "s")}. Last reason: {ReopenReason ?? "Not recorded"}"
            : string.Empty;

        public string StatementTotalText
        {
            get => StatementTotal.ToString("C", CultureInfo.CurrentCulture);
            // Null becomes an empty string, which fails both parses. Under en-US, "$1,234.50"
            // parses to 1234.50 and "(12.00)" to -12. On failure the old total is kept and
            // StatementTotalText is raised, so a bound box redisplays the formatted old value.
            set
            {
                var raw = (value ?? string.Empty).Trim();
                if (decimal.TryParse(raw, NumberStyles.Currency, CultureInfo.CurrentCulture, out var parsed)
                    || decimal.TryParse(raw, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed))
                    StatementTotal = parsed;
                else
                    OnPropertyChanged(nameof(StatementTotalText));
            }
        }

        public string InterestEarnedText
        {
            get => InterestEarned.ToString("C", CultureInfo.CurrentCulture);
            set
            {
                // Same parsing and revert behaviour as StatementTotalText, applied to
                // InterestEarned.
                var raw = (value ?? string.Empty).Trim();
                if (decimal.TryParse(raw, NumberStyles.Currency, CultureInfo.CurrentCulture, out var parsed)
                    || decimal.TryParse(raw, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed))
                    InterestEarned = parsed;
                else
                    OnPropertyChanged(nameof(InterestEarnedText));
            }
        }
    }

    public class DepositBatchCandidate : ObservableObject
    {
        private bool _isSelected;

        internal BankAccountViewModel? Owner { get; set; }
        public string IncomeId { get; set; } = string.Empty;
        public DateTime TransactionDate { get; set; }
        public string Description { get; set; } = string.Empty;
        public decimal Amount { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            // Only a real change to IsSelected asks Owner to recompute the total. Amount is a
            // plain property, so changing it later triggers no recalculation.
            set { if (SetProperty(ref _isSelected, value)) Owner?.RecalculateSelectedDepositTotal(); }
        }
    }

    public sealed partial class DepositBatchRow : ObservableObject
    {
        internal BankAccountViewModel? Owner { get; init; }
        public string DepositBatchId { get; init; } = string.Empty;
        [ObservableProperty]
        private DateTime depositDate;
        [ObservableProperty]
        private string reference = string.Empty;
        public decimal TotalAmount { get; init; }
        public int AllocationCount { get; init; }
        public bool IsReversed { get; init; }
        /// <summary>
        /// IsReversed is init-only, so Status is fixed once the row is built.
        /// </summary>
        public string Status => IsReversed ? "Reversed" : "Posted";
        public string? ReversalReason { get; init; }

        /// <summary>
        /// The generated setters call these hooks only when the value actually changes, passing the
        /// row itself so Owner knows which batch was edited.
        /// </summary>
        partial void OnDepositDateChanged(DateTime value) => Owner?.MarkDepositBatchChanged(this);
        partial void OnReferenceChanged(string value) => Owner?.MarkDepositBatchChanged(this);
    }

    public sealed partial class StatementMatchRow : ObservableObject
    {
        /// <summary>
        /// Initialised with null!, so reading any forwarding property before Suggestion is set
        /// throws. The forwarders read Suggestion on every access and raise no notifications of
        /// their own.
        /// </summary>
        public StatementMatchSuggestion Suggestion { get; init; } = null!;
        [ObservableProperty]
        private bool isSelected;
        public DateTime TransactionDate => Suggestion.StatementRow.TransactionDate;
        public string Description => Suggestion.StatementRow.Description;
        public decimal Amount => Suggestion.StatementRow.Amount;
        public string LocalMatch => Suggestion.MatchDescription;
        public string Confidence => Suggestion.Confidence;
        public bool HasMatch => Suggestion.HasMatch;
    }

    public class BankReconAdjustment
        : ObservableObject
    {
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// These are plain auto-properties, so edits raise no change notification despite the
        /// ObservableObject base.
        /// </summary>
        public decimal Amount { get; set; }
        public bool IsIncrease { get; set; }
    }

    public sealed partial class CorrectionFundAllocationRow : ObservableObject
    {
        public string FundId { get; init; } = string.Empty;

        [ObservableProperty]
        public partial string Name { get; set; } = string.Empty;

        /// <summary>
        /// Init-only, so it keeps its constructed value while the observable Amount is edited.
        /// </summary>
        public decimal OriginalAmount { get; init; }

        [ObservableProperty]
        public partial decimal Amount { get; set; }

        /// <summary>
        /// Only a flag here; nothing in this class stops Amount from being set when it is true.
        /// </summary>
        public bool IsReadOnly { get; init; }
    }


    public sealed class ReconciliationExceptionRow
    {
        public string RecordId { get; init; } = string.Empty;
        public string Category { get; init; } = string.Empty;
        public DateTime TransactionDate { get; init; }
        public string Description { get; init; } = string.Empty;
        public decimal Amount { get; init; }
        public int AgeDays { get; init; }
        /// <summary>
        /// 1 gives "1 day", while 0 and 5 give "0 days" and "5 days".
        /// </summary>
        public string AgeText => $"{AgeDays} day{(AgeDays == 1 ? string.Empty : "s")}";
    }

    public sealed class UndepositedAgingRow
    {
        public string Label { get; init; } = string.Empty;
        public int TransactionCount { get; init; }
        public decimal TotalAmount { get; init; }
    }

    public sealed class MonthEndChecklistItem
    {
        public string Title { get; init; } = string.Empty;
        public string Detail { get; init; } = string.Empty;
        public bool IsComplete { get; init; }
        public bool IsAdvisory { get; init; }
        /// <summary>
        /// IsComplete is checked first, so a complete advisory item still shows "Ready". Incomplete
        /// items show "Review step" when advisory and "Needs attention" otherwise.
        /// </summary>
        public string Status => IsComplete ? "Ready" : IsAdvisory ? "Review step" : "Needs attention";
    }

    public sealed class FinancialSourceRecordRow
    {
        public string RecordId { get; init; } = string.Empty;
        public string RecordType { get; init; } = string.Empty;
        public DateTime Date { get; init; }
        public string Description { get; init; } = string.Empty;
        public decimal Amount { get; init; }
        /// <summary>
        /// Defaults to 1 so Display adds no suffix. A count of 3 appends " | 3 allocations".
        /// </summary>
        public int AllocationCount { get; init; } = 1;
        /// <summary>
        /// The date and currency formats use the current culture, since no culture is passed.
        /// </summary>
        public string Display => $"{Date:d} | {Description} | {Amount:C}{(AllocationCount > 1 ? $" | {AllocationCount} allocations" : string.Empty)}";
    }

    public sealed class FinancialAdjustmentRow
    {
        public string FinancialAdjustmentId { get; init; } = string.Empty;
        public string AdjustmentType { get; init; } = string.Empty;
        public DateTime EffectiveDate { get; init; }
        public string Description { get; init; } = string.Empty;
        public string Reason { get; init; } = string.Empty;
        public decimal Amount { get; init; }
        public bool IsReversal { get; init; }
        public bool CanReverse { get; init; }
        public string Accounts { get; init; } = string.Empty;
        /// <summary>
        /// IsReversal wins. A non-reversal row shows "Posted" while CanReverse is true and
        /// "Reversed" once it is false.
        /// </summary>
        public string Status => IsReversal ? "Reversal" : CanReverse ? "Posted" : "Reversed";
    }
}
