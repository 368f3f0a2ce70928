/*
 * Reads and prunes a database outbox of sync messages, and each method opens and disposes its own
 * context from the factory. A message counts as pending while it has no processed time, fewer than
 * five attempts and the "UpsertTable" operation. Unprocessed messages at five or more attempts are
 * reported as dead letters. Processed rows older than a retention window are deleted in bulk.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class SyncOutboxService : ISyncOutboxService
{
    /// <summary>
    /// The service keeps no context of its own, so calls share no tracked entities or open
    /// connection.
    /// </summary>
    private readonly IDbContextFactory<CharitySyncDbContext> factory;

    public SyncOutboxService(IDbContextFactory<CharitySyncDbContext> factory)
    {
        this.factory = factory;
    }

    public async Task<SyncOutboxBatch> CapturePendingBatchAsync(
        int maximumMessages = 250,
        CancellationToken cancellationToken = default)
    {
        // Both ends are inclusive: 1 and 1000 pass, while 0 or 1001 throws before any database
        // work.
        if (maximumMessages is < 1 or > 1000)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumMessages),
                "Outbox batch size must be between 1 and 1000.");
        }

        await using var db = await factory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // Ordering by time and then by id gives a stable order when two messages share the same
        // OccurredUtc. Only the id and table name are read back, and Take caps the result at
        // maximumMessages.
        List<SyncOutboxBatchMessage> messages = await db.SyncOutboxMessages
            .AsNoTracking()
            .Where(message => message.ProcessedUtc == null
                && message.AttemptCount < 5
                && message.Operation == "UpsertTable")
            .OrderBy(message => message.OccurredUtc)
            .ThenBy(message => message.SyncOutboxMessageId)
            .Take(maximumMessages)
            .Select(message => new SyncOutboxBatchMessage(
                message.SyncOutboxMessageId,
                message.TableName))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return new SyncOutboxBatch(messages);
    }

    public async Task<IReadOnlyList<string>> GetPendingTablesAsync(
        CancellationToken cancellationToken = default)
    {
        await using var db = await factory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        // The filter matches the batch query but has no size limit, and it returns each table once
        // in sorted order. The list is empty when nothing is pending.
        return await db.SyncOutboxMessages
            .AsNoTracking()
            .Where(message => message.ProcessedUtc == null
                && message.AttemptCount < 5
                && message.Operation == "UpsertTable")
            .Select(message => message.TableName)
            .Distinct()
            .OrderBy(tableName => tableName)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SyncOutboxDeadLetter>> GetDeadLettersAsync(
        CancellationToken cancellationToken = default)
    {
        await using var db = await factory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        // Listed newest first; a message at five attempts moves out of the pending filter and into
        // this list.
        return await db.SyncOutboxMessages
            .AsNoTracking()
            .Where(message => message.ProcessedUtc == null && message.AttemptCount >= 5)
            .OrderByDescending(message => message.OccurredUtc)
            .Select(message => new SyncOutboxDeadLetter(
                message.SyncOutboxMessageId,
                message.TableName,
                message.OccurredUtc,
                message.AttemptCount,
                message.LastError))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<SyncOutboxDeadLetter>> GetUnprocessedItemsAsync(
        CancellationToken cancellationToken = default)
    {
        await using var db = await factory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        // Sorting descending on the boolean puts every message with five or more attempts first,
        // and each group runs oldest first. For example, a message with 6 attempts comes before
        // one with 2, whatever their times.
        return await db.SyncOutboxMessages
            .AsNoTracking()
            .Where(message => message.ProcessedUtc == null)
            .OrderByDescending(message => message.AttemptCount >= 5)
            .ThenBy(message => message.OccurredUtc)
            .Select(message => new SyncOutboxDeadLetter(
                message.SyncOutboxMessageId,
                message.TableName,
                message.OccurredUtc,
                message.AttemptCount,
                message.LastError))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reports true when the collection overload reports at least one message affected.
    /// </summary>
    public async Task<bool> RequeueAsync(
        string messageId,
        CancellationToken cancellationToken = default)
        => await RequeueAsync(new[] { messageId }, cancellationToken).ConfigureAwait(false) > 0;

    public async Task<int> PruneProcessedAsync(
        TimeSpan retention,
        CancellationToken cancellationToken = default)
    {
        if (retention < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(retention));
        }

        // The cutoff is in Unix seconds. With a retention of one day it is now minus 86400, and a
        // zero retention makes every message processed up to now eligible.
        var cutoff = DateTimeOffset.UtcNow
            .Subtract(retention)
            .ToUnixTimeSeconds();

        await using var db = await factory
            .CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        db.SuppressAuditInfo = true;
        // Runs as one DELETE in the database without loading rows, and returns the number of rows
        // removed.
        return await db.SyncOutboxMessages
            .Where(message => message.ProcessedUtc != null
                && message.ProcessedUtc <= cutoff)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
