/*
 * Immutable records for a reconciliation health report: exception items carrying their kind and
 * age in days, undeposited amounts grouped into labelled aging buckets, and a review bundling both
 * with the undeposited count, total and oldest date.
 */
namespace CharitySync.Services;

public sealed record ReconciliationExceptionItem(
    ReconciliationExceptionKind Kind,
    string RecordId,
    DateTime TransactionDate,
    string Description,
    decimal Amount,
    int AgeDays);

public sealed record UndepositedAgingBucket(
    string Label,
    int TransactionCount,
    decimal TotalAmount);

public sealed record ReconciliationHealthReview(
    IReadOnlyList<ReconciliationExceptionItem> Exceptions,
    IReadOnlyList<UndepositedAgingBucket> UndepositedAging,
    int UndepositedTransactionCount,
    decimal UndepositedTotal,
    DateTime? OldestUndepositedDate);
