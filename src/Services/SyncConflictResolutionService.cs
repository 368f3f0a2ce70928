/*
 * Every public method opens its own context from the factory and stores times as Unix seconds.
 * GetUnresolvedAsync lists open conflicts newest first. AcceptServerAsync and RetryLocalAsync both
 * load the conflict through OpenConflictAsync, which returns null for an unknown or already
 * resolved id and throws for tables that need grouped financial review. Each then changes the
 * record or outbox row, stamps ResolvedUtc and commits both in one SaveChangesAsync.
 * PruneResolvedAsync bulk-deletes resolved conflicts older than a retention period.
 */
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>
/// Conflicts kept by the sync for review: accepting the server copy replaces the local record with
/// the server version saved with the conflict; retrying the local edit queues it again against
/// that server version. Grouped financial records are resolved through their own review.
/// </summary>
public sealed class SyncConflictResolutionService(IDbContextFactory<CharitySyncDbContext> factory) : ISyncConflictResolutionService
{
    public async Task<IReadOnlyList<SyncConflictReviewItem>> GetUnresolvedAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var rows = await db.SyncConflicts.AsNoTracking()
            .Where(conflict => conflict.ResolvedUtc == null)
            .OrderByDescending(conflict => conflict.DetectedUtc)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // A null OrganizationId or ServerRecordJson becomes an empty string in the review item.
        return rows.Select(conflict => new SyncConflictReviewItem(
            conflict.SyncConflictId,
            conflict.CommandId,
            conflict.OrganizationId ?? string.Empty,
            conflict.TableName,
            conflict.RecordId,
            conflict.DetectedUtc,
            conflict.LocalRecordJson,
            conflict.ServerRecordJson ?? string.Empty,
            conflict.OriginalServerRecordJson,
            conflict.OriginalServerVersion,
            conflict.BaselineCapturedUtc)).ToList();
    }

    /// <summary>
    /// Returns false when the conflict is unknown or already resolved. It throws, saving nothing
    /// and leaving the conflict open, when the server copy cannot be read or its table is not in
    /// the model. Otherwise the server copy becomes the local row, the pending command is closed
    /// and the conflict is resolved in one save.
    /// </summary>
    public async Task<bool> AcceptServerAsync(string conflictId, CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var conflict = await OpenConflictAsync(db, conflictId, cancellationToken).ConfigureAwait(false);
        if (conflict is null)
            return false;
        var server = ServerRecord(conflict)
            ?? throw new InvalidOperationException("The saved Firebase version of this record is unavailable. Keep the conflict and synchronize again.");
        // Here the table name must match exactly, including case.
        var entityType = db.Model.GetEntityTypes().FirstOrDefault(type => !type.IsOwned() && type.GetTableName() == conflict.TableName)
            ?? throw new InvalidOperationException($"The table {conflict.TableName} is not part of this database.");
        // The JSON is read into the entity's own CLR type, matching property names without regard
        // to case. Properties absent from the JSON keep the type's default values.
        var remote = JsonSerializer.Deserialize(server.GetRawText(), entityType.ClrType, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("The saved Firebase version could not be read.");
        // Single requires a one-column primary key; a composite key throws here.
        var key = entityType.FindPrimaryKey()!.Properties.Single();
        // The key is always taken from the conflict's RecordId, not from the JSON, so the copy
        // lands on the conflicted record. For example, "42" becomes the int 42 for an int key. A
        // key without a CLR property (PropertyInfo null) is left as read.
        key.PropertyInfo?.SetValue(remote, Convert.ChangeType(conflict.RecordId, key.ClrType));
        // FindAsync looks among tracked entities before querying, using the same converted key.
        var local = await db.FindAsync(entityType.ClrType, [Convert.ChangeType(conflict.RecordId, key.ClrType)], cancellationToken).ConfigureAwait(false);
        // If the record no longer exists locally, the server copy is inserted. Otherwise its
        // values are copied onto the tracked row, which is then saved as an update.
        if (local is null)
            db.Add(remote);
        else
            db.Entry(local).CurrentValues.SetValues(remote);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The local change is settled by the server copy, so its queued command is not sent.
        foreach (var message in await db.SyncOutboxMessages
                     .Where(message => message.SyncOutboxMessageId == conflict.CommandId && message.ProcessedUtc == null)
                     .ToListAsync(cancellationToken).ConfigureAwait(false))
        {
            // The command is only marked processed, not deleted, and LastError records why it was
            // never sent; already processed commands are not touched.
            message.ProcessedUtc = now;
            message.LastError = "Replaced by the accepted Firebase version.";
        }
        conflict.ResolvedUtc = now;
        db.SuppressAuditInfo = true;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Returns false for an unknown or resolved conflict. Otherwise it requeues the local edit so
    /// that its next send expects the server version that caused the conflict.
    /// </summary>
    public async Task<bool> RetryLocalAsync(string conflictId, CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var conflict = await OpenConflictAsync(db, conflictId, cancellationToken).ConfigureAwait(false);
        if (conflict is null)
            return false;
        // The version is the integer "Version" property of the saved server copy (exact name), for
        // example 7 from {"current":{"Version":7}}. When that copy is missing, unreadable, or
        // lacks an Int32 Version, OriginalServerVersion is used, and it may be null.
        int? serverVersion = ServerRecord(conflict) is { } server &&
                             server.TryGetProperty("Version", out var version) && version.TryGetInt32(out var parsed)
            ? parsed
            : conflict.OriginalServerVersion;
        // Unlike AcceptServerAsync, this finds the command whether or not it was already
        // processed, so a processed command can be reopened.
        var message = await db.SyncOutboxMessages
            .FirstOrDefaultAsync(message => message.SyncOutboxMessageId == conflict.CommandId, cancellationToken)
            .ConfigureAwait(false);
        // When the command row is gone, a new one is built from the local JSON saved with the
        // conflict.
        if (message is null)
        {
            message = new SyncOutboxMessageEntity
            {
                OrganizationId = conflict.OrganizationId,
                TableName = conflict.TableName,
                RecordId = conflict.RecordId,
                PayloadJson = conflict.LocalRecordJson,
                OccurredUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            db.SyncOutboxMessages.Add(message);
        }
        // The local edit is sent again as a change of the server version it conflicted with.
        message.ExpectedVersion = serverVersion;
        // Clearing ProcessedUtc and resetting AttemptCount and LastError make the message pending
        // again with a fresh count of attempts.
        message.ProcessedUtc = null;
        message.AttemptCount = 0;
        message.LastError = null;
        conflict.ResolvedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        db.SuppressAuditInfo = true;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Negative retention is rejected; zero deletes every conflict resolved up to now. For example,
    /// a 30-day retention gives a cutoff 2,592,000 seconds before now. The delete runs as one
    /// database statement without loading rows and returns the number deleted.
    /// </summary>
    public async Task<int> PruneResolvedAsync(TimeSpan retention, CancellationToken cancellationToken = default)
    {
        if (retention < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(retention));
        var cutoff = DateTimeOffset.UtcNow.Subtract(retention).ToUnixTimeSeconds();
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        db.SuppressAuditInfo = true;
        return await db.SyncConflicts
            .Where(conflict => conflict.ResolvedUtc != null && conflict.ResolvedUtc <= cutoff)
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the tracked conflict, so changes to it are saved with the caller's SaveChangesAsync.
    /// The financial-table check runs before either caller changes anything.
    /// </summary>
    private static async Task<SyncConflictEntity?> OpenConflictAsync(CharitySyncDbContext db, string conflictId, CancellationToken cancellationToken)
    {
        var conflict = await db.SyncConflicts
            .FirstOrDefaultAsync(conflict => conflict.SyncConflictId == conflictId && conflict.ResolvedUtc == null, cancellationToken)
            .ConfigureAwait(false);
        if (conflict is not null && FinancialSyncConflictPolicy.RequiresReview(conflict.TableName))
            throw new InvalidOperationException("Grouped financial records cannot be resolved one allocation at a time. Review the whole receipt or payment.");
        return conflict;
    }

    /// <summary>
    /// The server copy saved with the conflict: the "current" object of the rejection, or the
    /// record itself.
    /// </summary>
    private static JsonElement? ServerRecord(SyncConflictEntity conflict)
    {
        // A null or blank saved copy is treated as unavailable.
        if (string.IsNullOrWhiteSpace(conflict.ServerRecordJson))
            return null;
        try
        {
            // The document is disposed at the end of this block, which is why the chosen element
            // is cloned before it is returned.
            using var document = JsonDocument.Parse(conflict.ServerRecordJson);
            var root = document.RootElement;
            // Arrays and scalar roots count as unavailable.
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            // For {"current":{…},…} the inner object is used; if there is no "current" object, the
            // root itself is the record.
            return (root.TryGetProperty("current", out var current) && current.ValueKind == JsonValueKind.Object ? current : root).Clone();
        }
        catch (JsonException)
        {
            // Malformed JSON also yields null, which makes AcceptServerAsync throw and
            // RetryLocalAsync fall back to OriginalServerVersion.
            return null;
        }
    }
}
