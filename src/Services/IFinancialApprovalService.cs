/*
 * Expense approval steps on a transaction: update its receipt URI and description, submit it for a
 * member, and record an approve or reject decision with a note; each returns a
 * FinancialPostingResult.
 */
namespace CharitySync.Services;

public interface IFinancialApprovalService
{
    Task<FinancialPostingResult> UpdateExpenseEvidenceAsync(string organizationId, string transactionId, string receiptUri, string description, CancellationToken cancellationToken = default);
    Task<FinancialPostingResult> SubmitExpenseAsync(string organizationId, string transactionId, string memberId, CancellationToken cancellationToken = default);
    Task<FinancialPostingResult> DecideExpenseAsync(string organizationId, string transactionId, bool approve, string note, string memberId, CancellationToken cancellationToken = default);
}
