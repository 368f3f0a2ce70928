/*
 * Declares the operations on a bank statement cycle: saving it, matching suggestions to it,
 * unmatching targets, finalizing, reopening and deleting. Every call is scoped by an organization
 * id. Every call except save and match names the cycle by its id. Five of the six operations
 * return a FinancialPostingResult.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public interface IFinancialStatementService
{
    Task<FinancialPostingResult> SaveStatementAsync(string organizationId, BankStatementCycleEntity statement, CancellationToken cancellationToken = default);

    /// <summary>
    /// Here the cycle id is nullable, unlike in the other cycle operations. The import document and
    /// file name are optional. The call returns an int rather than a FinancialPostingResult.
    /// </summary>
    Task<int> MatchStatementAsync(string organizationId,
        string bankAccountId,
        string? bankStatementCycleId,
        IEnumerable<StatementMatchSuggestion> suggestions,
        BankStatementImportDocument? document = null,
        string? fileName = null,
        CancellationToken cancellationToken = default);

    Task<FinancialPostingResult> UnmatchStatementAsync(string organizationId, string bankStatementCycleId, IEnumerable<FinancialStatementTarget> targets, CancellationToken cancellationToken = default);

    Task<FinancialPostingResult> FinalizeStatementAsync(string organizationId, string bankStatementCycleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reopening and deleting are the only operations that require a reason string.
    /// </summary>
    Task<FinancialPostingResult> ReopenStatementAsync(string organizationId, string bankStatementCycleId, string reason, CancellationToken cancellationToken = default);

    Task<FinancialPostingResult> DeleteStatementAsync(string organizationId,
        string bankStatementCycleId,
        string reason,
        CancellationToken cancellationToken = default);
}
