/*
 * Declares the contract for financial postings: clearing a record, creating, updating and
 * reversing deposits, and working through a member's pending operations by command id. The posting
 * calls return a FinancialPostingResult. The pending calls return process results or
 * FinancialPostingPendingItem rows. The three review and recovery members have default bodies that
 * throw InvalidOperationException, so an implementation that does not override them reports the
 * feature as unavailable. The recovery apply step takes the whole record produced by the review
 * step.
 */
namespace CharitySync.Services;

/// <summary>
/// Holds what a recovery review found for one command: its identifiers, a fingerprint, guidance
/// text, record and conflict counts, and the differences found. ApplyAcceptedRecoveryAsync takes
/// this record back as its input.
/// </summary>
public sealed record FinancialPostingRecoveryReview(
    string OrganizationId,
    string MemberId,
    string CommandId,
    string Kind,
    string GroupId,
    string Operation,
    string ReviewFingerprint,
    string Guidance,
    int ServerRecordCount,
    int LocalDraftRecordCount,
    int QueuedVersionCount,
    int ConflictCount,
    IReadOnlyList<FinancialPostingRecoveryDifference> Differences);
/// <summary>
/// Returned by the clearing and deposit calls, giving the group id along with a total amount and an
/// allocation count.
/// </summary>
public sealed record FinancialPostingResult(string GroupId, decimal TotalAmount, int AllocationCount);

public sealed record FinancialPostingPendingItem(
    string CommandId,
    string Kind,
    string GroupId,
    string Operation,
    string BankAccountId,
    long CreatedUtc,
    int RetryAttemptCount,
    string LastError,
    bool ServerAccepted,
    bool CanRetry)
{
    /// <summary>
    /// True only when ServerAccepted is true and CanRetry is false; any other pair of values gives
    /// false.
    /// </summary>
    public bool CanReviewAccepted => ServerAccepted && !CanRetry;
}

/// <summary>
/// Carries the CommandId alongside the message, so code that catches it can tell which pending
/// command it concerns.
/// </summary>
public sealed class FinancialPostingPendingException(string message, string commandId) : InvalidOperationException(message)
{
    public string CommandId { get; } = commandId;
}

public interface IFinancialPostingService
{
    public Task<FinancialPostingResult> SetClearedAsync(
        string organizationId,
        string tableName,
        string recordId,
        bool cleared,
        CancellationToken cancellationToken = default);

    public Task<FinancialPostingResult> CreateDepositAsync(
        string organizationId,
        string bankAccountId,
        DateTime depositDate,
        string reference,
        IEnumerable<string> selectedIncomeIds,
        string actor,
        CancellationToken cancellationToken = default);

    public Task<FinancialPostingResult> UpdateDepositAsync(
        string organizationId,
        string batchId,
        DateTime depositDate,
        string reference,
        CancellationToken cancellationToken = default);

    public Task<FinancialPostingResult> ReverseDepositAsync(
        string organizationId,
        string batchId,
        string reason,
        string actor,
        CancellationToken cancellationToken = default);

    public Task<IReadOnlyList<FinancialGroupOutboxProcessResult>> ProcessPendingAsync(
        string organizationId,
        string memberId,
        int maximumGroups = 4,
        CancellationToken cancellationToken = default);

    public Task<FinancialGroupOutboxProcessResult> RetryPendingAsync(
        string organizationId,
        string memberId,
        string commandId,
        CancellationToken cancellationToken = default);

    public Task<IReadOnlyList<FinancialPostingPendingItem>> LoadPendingAsync(
        string organizationId,
        string memberId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// These default bodies throw InvalidOperationException with a message meant for the user, so
    /// an implementation must override them to provide the check.
    /// </summary>
    public Task<FinancialSavedOperationOutcomeReview> ReviewSavedOperationOutcomeAsync(
        string organizationId,
        string memberId,
        string commandId,
        CancellationToken cancellationToken = default)
        => throw new InvalidOperationException(
            "Read-only saved-operation checks are unavailable. Keep the original request and update the app.");

    public Task<FinancialPostingRecoveryReview> ReviewAcceptedRecoveryAsync(
        string organizationId,
        string memberId,
        string commandId,
        CancellationToken cancellationToken = default)
        => throw new InvalidOperationException(
            "Guided accepted-operation recovery is unavailable in this installation. Keep the saved request and update the app.");

    /// <summary>
    /// The default body throws without doing any work, and its message says that no local drafts
    /// were changed.
    /// </summary>
    public Task<FinancialGroupOutboxProcessResult> ApplyAcceptedRecoveryAsync(
        FinancialPostingRecoveryReview review,
        string reason,
        CancellationToken cancellationToken = default)
        => throw new InvalidOperationException(
            "Guided accepted-operation recovery is unavailable in this installation. No local drafts were changed.");
}
