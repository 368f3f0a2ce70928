/*
 * Immutable records describe an expense transaction draft and the allocations that split its
 * amount across budget categories and funds; the transaction total is derived from those
 * allocations rather than stored.
 */
using System;
using System.Collections.Generic;

namespace CharitySync.Services
{
    public sealed record ExpenseAllocationDraft(
        string BudgetExpenseId,
        string BudgetCategoryId,
        string FundId,
        decimal Amount,
        bool IsDesignated,
        string? AllocationMemo = null);

    public sealed record ExpenseTransactionDraft(
        string ExpenseTransactionId,
        string OrganizationId,
        string BankAccountId,
        DateTime TransactionDate,
        string Vendor,
        string Description,
        string Memo,
        bool Cleared,
        IReadOnlyList<ExpenseAllocationDraft> Allocations,
        string? ReceiptUri = null,
        string? ReceiptDescription = null,
        string? ExpenseVendorId = null)
    {
        /// <summary>
        /// Recomputed on every read by summing allocation amounts, so an empty list gives zero; for
        /// example, allocations of 40.00 and 60.50 give 100.50.
        /// </summary>
        public decimal TotalAmount => Allocations.Sum(item => item.Amount);
    }
}
