/*
 * Reports the outcome of processing one financial group outbox command, including the message ids
 * it handled.
 */
namespace CharitySync.Services;

public sealed record FinancialGroupOutboxProcessResult(
    IReadOnlySet<string> HandledMessageIds,
    bool Submitted,
    bool Completed,
    bool NeedsReview,
    string? Message = null,
    string? CommandId = null,
    IReadOnlySet<string>? AppliedTables = null);
