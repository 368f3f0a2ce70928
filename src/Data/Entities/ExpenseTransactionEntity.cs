/*
 * Holds one organization-scoped expense. It carries an optional bank account and vendor link,
 * receipt details, submission and approval fields with their long timestamps, a total amount, and
 * a cleared flag with the statement cycle that reconciled it.
 */
using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

public sealed class ExpenseTransactionEntity : AuditableEntity
{
    public string ExpenseTransactionId { get; set; } = UlidGenerator.NewUlid();
    public string OrganizationId { get; set; } = string.Empty;
    public string? BankAccountId { get; set; }
    public string? Vendor { get; set; }
    public string? ExpenseVendorId { get; set; }
    public string? Description { get; set; }
    public string? Memo { get; set; }
    public string? ReceiptUri { get; set; }
    public string? ReceiptDescription { get; set; }
    public long? SubmittedAtUtc { get; set; }
    public string? SubmittedByMemberId { get; set; }
    /// <summary>
    /// New records start as "Draft" until another status string is assigned.
    /// </summary>
    public string ApprovalStatus { get; set; } = "Draft";
    public long? ApprovedAtUtc { get; set; }
    public string? ApprovedByMemberId { get; set; }
    public string? ApprovalNote { get; set; }
    /// <summary>
    /// Defaults to the local date at construction, with no time part.
    /// </summary>
    public DateTime TransactionDate { get; set; } = DateTime.Today;
    public decimal TotalAmount { get; set; }
    public bool Cleared { get; set; }
    public string? ReconciledBankStatementCycleId { get; set; }
    public long? ReconciledAtUtc { get; set; }
}
