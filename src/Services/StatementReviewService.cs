/*
 * Defines the data shapes for reviewing a bank statement: a reconciliation totals preview and
 * per-record review rows with their fund allocations. StatementReviewRecord holds raw signed
 * amounts and allocation counts. Its computed properties turn these into display text such as the
 * receipt and payment columns, clearing status and allocation summary.
 */
using CharitySync.Data;
using CharitySync.Helpers;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed record ReconciliationPreview(
    string BankStatementCycleId,
    decimal OpeningBalance,
    decimal ClearedIncome,
    decimal ClearedExpenses,
    decimal BookEndingBalance,
    decimal StatementEndingBalance,
    decimal Difference,
    int IncomeCount,
    int ExpenseCount,
    decimal ClearedAdjustments,
    int AdjustmentCount
);

public sealed record StatementReviewRecord(
    string RecordId,
    DateTime Date,
    StatementReviewRecordKind Kind,
    string Description,
    decimal Amount,
    decimal IncludedAmount,
    int AllocationCount,
    int ClearedAllocationCount,
    string ReconciliationStatus
)
{
    public string DisplayDescription { get; init; }
    /// <summary>
    /// Uses Description when DisplayDescription is null, empty or whitespace, then passes the
    /// chosen text with TypeLabel to the presentation helper.
    /// </summary>
    public string SummaryDescription =>
        StatementRecordPresentation.Description(
            string.IsNullOrWhiteSpace(DisplayDescription)
                ? Description
                : DisplayDescription,
            TypeLabel);
    public string ShortReference =>
        StatementRecordPresentation.Reference(Reference);
    /// <summary>
    /// A zero amount shows as a dash, so each row fills only one of the receipt and payment
    /// columns.
    /// </summary>
    public string ReceiptText =>
        ReceiptAmount == 0 ? "—" : ReceiptAmount.ToString("C");
    public string PaymentText =>
        PaymentAmount == 0 ? "—" : PaymentAmount.ToString("C");
    /// <summary>
    /// The exact string "Linked to another statement" overrides the counts; otherwise two of three
    /// cleared allocations gives "Partly cleared".
    /// </summary>
    public string DisplayStatus =>
        ReconciliationStatus == "Linked to another statement"
            ? "Other statement"
            : ClearedAllocationCount == 0
                ? "Uncleared"
                : ClearedAllocationCount == AllocationCount
                    ? "Cleared"
                    : "Partly cleared";
    public string Reference { get; init; } = string.Empty;
    public IReadOnlyList<StatementReviewAllocation> Allocations { get; init; } =
        Array.Empty<StatementReviewAllocation>();
    /// <summary>
    /// Splits the signed Amount by sign: 25 gives receipt 25 and payment 0, while -40 gives receipt
    /// 0 and payment 40.
    /// </summary>
    public decimal ReceiptAmount => Math.Max(Amount, 0);
    public decimal PaymentAmount => Math.Max(-Amount, 0);
    public string TypeLabel => Kind switch
    {
        // "Receipt" / "Payment" read better to a treasurer than the
        // internal "Income" / "Expense" labels.
        StatementReviewRecordKind.Income => "Receipt",
        StatementReviewRecordKind.Expense => "Payment",
        _ => "Transfer / adjustment",
    };

    public string ClearingStatus
    {
        get
        {
            if (ClearedAllocationCount == 0)
            {
                return "Uncleared";
            }

            return ClearedAllocationCount == AllocationCount
                ? "Cleared"
                : "Partially cleared";
        }
    }

    public string AllocationSummary
    {
        get
        {
            // Zero or one allocation gives no summary, so only split records show a count.
            if (AllocationCount <= 1)
            {
                return string.Empty;
            }

            return $"{AllocationCount} fund allocations";
        }
    }
}

public sealed record StatementReviewAllocation(
    string RecordId,
    string Fund,
    string Category,
    decimal Amount,
    decimal IncludedAmount,
    string StatementLink
);
