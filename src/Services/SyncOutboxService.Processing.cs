/*
 * Updates outbox messages in bulk. Each method opens its own context and runs one
 * ExecuteUpdateAsync, which changes rows in the database without loading them. All three methods
 * touch only rows whose ProcessedUtc is null, so a processed message is never changed.
 * MarkProcessedAsync stamps the Unix-second time and clears the error, RecordFailureAsync counts
 * an attempt and stores the exception message, and RequeueAsync resets the attempt count. Empty id
 * lists return before any database is opened.
 */
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class SyncOutboxService
{
    /// <summary>
    /// Ids in the batch that are already processed or unknown match no row and are ignored.
    /// </summary>
    public async Task MarkProcessedAsync(SyncOutboxBatch batch, CancellationToken cancellationToken = default)
    {
        var ids = batch.Messages.Select(message => message.MessageId).ToList();
        if (ids.Count == 0) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        db.SuppressAuditInfo = true;
        await db.SyncOutboxMessages
            .Where(message => ids.Contains(message.SyncOutboxMessageId) && message.ProcessedUtc == null)
            .ExecuteUpdateAsync(set => set
                .SetProperty(message => message.ProcessedUtc, now)
                .SetProperty(message => message.LastError, (string?)null), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// AttemptCount is incremented from the stored database value, not from any count held in the
    /// batch. Every matched message gets the same exception message.
    /// </summary>
    public async Task RecordFailureAsync(SyncOutboxBatch batch, Exception exception, CancellationToken cancellationToken = default)
    {
        var ids = batch.Messages.Select(message => message.MessageId).ToList();
        if (ids.Count == 0) return;
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        db.SuppressAuditInfo = true;
        await db.SyncOutboxMessages
            .Where(message => ids.Contains(message.SyncOutboxMessageId) && message.ProcessedUtc == null)
            .ExecuteUpdateAsync(set => set
                .SetProperty(message => message.AttemptCount, message => message.AttemptCount + 1)
                .SetProperty(message => message.LastError, exception.Message), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Gives unprocessed messages a fresh set of attempts; returns how many were requeued.
    /// </summary>
    public async Task<int> RequeueAsync(IEnumerable<string> messageIds, CancellationToken cancellationToken = default)
    {
        // Blank ids are dropped and duplicates are removed by ordinal comparison; for example,
        // ["a", "a", " "] becomes ["a"].
        var ids = messageIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
        if (ids.Count == 0) return 0;
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        db.SuppressAuditInfo = true;
        // The count returned is of rows actually updated, so processed or unknown ids are not
        // counted.
        return await db.SyncOutboxMessages
            .Where(message => ids.Contains(message.SyncOutboxMessageId) && message.ProcessedUtc == null)
            .ExecuteUpdateAsync(set => set
                .SetProperty(message => message.AttemptCount, 0)
                .SetProperty(message => message.LastError, (string?)null), cancellationToken)
            .ConfigureAwait(false);
    }
}
