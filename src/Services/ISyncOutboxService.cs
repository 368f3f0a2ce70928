/*
 * Manages an outbox of local changes. A captured batch is passed back either to be marked
 * processed or to have its failure recorded with the exception. Messages can also be listed as
 * pending tables, unprocessed items or dead letters. They can be requeued singly or in bulk, and
 * processed ones can be pruned by age.
 */
namespace CharitySync.Services;

/// <summary>
/// Captures only persisted local database changes. It deliberately has no access
/// to authentication, access-grant, or organisation-level data considered trusted.
/// </summary>
public interface ISyncOutboxService
{
    /// <summary>
    /// Public constant, so callers and implementations share a single attempt limit per message.
    /// </summary>
    public const int MaximumAttempts = 5;

    /// <summary>
    /// The batch size CapturePendingBatchAsync uses when the caller passes no maximumMessages.
    /// </summary>
    public const int DefaultBatchSize = 250;

    Task<SyncOutboxBatch> CapturePendingBatchAsync(int maximumMessages = DefaultBatchSize, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> GetPendingTablesAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SyncOutboxDeadLetter>> GetUnprocessedItemsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SyncOutboxDeadLetter>> GetDeadLettersAsync(CancellationToken cancellationToken = default);

    Task MarkProcessedAsync(SyncOutboxBatch batch, CancellationToken cancellationToken = default);

    Task RecordFailureAsync(SyncOutboxBatch batch, Exception exception, CancellationToken cancellationToken = default);

    Task<bool> RequeueAsync(string messageId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Bulk requeue returns an int, while the single-message overload returns a bool.
    /// </summary>
    Task<int> RequeueAsync(IEnumerable<string> messageIds, CancellationToken cancellationToken = default);

    Task<int> PruneProcessedAsync(TimeSpan retention, CancellationToken cancellationToken = default);
}
