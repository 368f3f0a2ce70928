/*
 * Records and checks change-history rows that prove where financial sync-outbox messages came
 * from. RecordNewCreation adds a creation row when a locally created record on one of the four
 * financial tables is queued. That row's AfterJson holds a serialized proof that includes a
 * SHA-256 of the payload. LoadAsync fetches creation and attempt rows for a set of queue ids, and
 * HasNeverAttemptedCreation accepts a message only when exactly one unaltered creation proof
 * matches it. The two Mark methods add attempt rows, so that check then fails for those queues.
 * Rows are only added to the context, and saving is left to the caller.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>B3 financial queue provenance.</summary>
internal static class FinancialQueueProvenance
{
    internal const string EntityType = "FinancialQueueProvenance";
    internal const string CreatedAction = "FinancialQueueCreated";
    internal const string AttemptedAction = "FinancialQueueAttempted";
    /// <summary>
    /// MaximumQueues caps the distinct ids or records handled per call. MaximumProofBytes caps the
    /// UTF-8 size of any AfterJson proof.
    /// </summary>
    private const int MaximumQueues = 1000, MaximumProofBytes = 2048;
    /// <summary>
    /// Matched ordinally, so table names must match in exact case.
    /// </summary>
    private static readonly HashSet<string> Tables = new(StringComparer.Ordinal) { "Income", "IncomeSplitFundAllocation", "ExpenseTransactions", "BudgetExpenses" };

    /// <summary>
    /// The history id is built from the queue id alone, so each message maps to one fixed creation
    /// key. ChangedAtUtc copies the message's own time rather than the current time.
    /// </summary>
    internal static void RecordNewCreation(CharitySyncDbContext db, SyncOutboxMessageEntity message)
    {
        if (!IsCreation(message)) return;
        db.ChangeHistory.Add(new ChangeHistoryEntity
        {
            ChangeHistoryId = "financialqueuecreated:" + message.SyncOutboxMessageId,
            OrganizationId = message.OrganizationId,
            EntityType = EntityType,
            EntityId = message.SyncOutboxMessageId,
            Action = CreatedAction,
            Summary = "Locally created financial queue version; payload SHA-256 retained.",
            AfterJson = JsonSerializer.Serialize(Proof(message)),
            ChangedAtUtc = message.OccurredUtc,
            IsRestorable = false
        });
    }

    internal static async Task<IReadOnlyList<ChangeHistoryEntity>> LoadAsync(
        CharitySyncDbContext db, string organizationId, IEnumerable<string> queueIds, CancellationToken cancellationToken = default)
    {
        // Taking MaximumQueues + 1 lets 1001 distinct ids reveal the overflow without reading the
        // rest of the input. The ordinal sort fixes the order the ids are sent to the query.
        var ids = queueIds.Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).Take(MaximumQueues + 1).ToArray();
        // An empty organization id or an empty id set returns an empty list without querying.
        if (organizationId.Length == 0 || ids.Length == 0) return [];
        // Ids must be 1 to 128 characters long and must have no leading or trailing whitespace.
        if (ids.Length > MaximumQueues || ids.Any(id => id.Length == 0 || id.Length > 128 || id != id.Trim())) throw new ConflictServiceException("Financial queue provenance resolution limit was exceeded.");
        // Sorting by time, then action, then history id gives rows with equal timestamps a stable
        // order.
        var evidence = await db.ChangeHistory
            .AsNoTracking()
            .Where(row => row.OrganizationId == organizationId && row.EntityType == EntityType && Enumerable.Contains(ids, row.EntityId)
                && (row.Action == CreatedAction || row.Action == AttemptedAction))
            .OrderBy(row => row.ChangedAtUtc).ThenBy(row => row.Action).ThenBy(row => row.ChangeHistoryId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // A single oversized proof fails the whole load rather than being dropped.
        if (evidence.Any(row => row.AfterJson is { } json && Encoding.UTF8.GetByteCount(json) > MaximumProofBytes)) throw new ConflictServiceException("Financial queue provenance evidence exceeds its cryptographic size limit.");
        return evidence;
    }

    internal static bool HasNeverAttemptedCreation(SyncOutboxMessageEntity message, IReadOnlyList<ChangeHistoryEntity> evidence)
    {
        // Messages that IsCreation rejects never qualify, whatever evidence is supplied.
        if (!IsCreation(message)) return false;
        // Accept only V1 queue-scoped creation proof with the exact historical identifier and header.
        var relevant = evidence.Where(row => row.OrganizationId == message.OrganizationId && row.EntityType == EntityType
            && row.EntityId == message.SyncOutboxMessageId).ToArray();
        // Any second matching row makes the count 2 and the result false. For example, an attempt
        // row for the same queue has this effect.
        if (relevant.Length != 1) return false;
        var row = relevant[0];
        // The row must be the untouched creation proof: exact key, creation action, never
        // restorable or restored, no BeforeJson, and within the size cap.
        if (row.ChangeHistoryId != "financialqueuecreated:" + message.SyncOutboxMessageId || row.Action != CreatedAction
            || row.IsRestorable || row.RestoredAtUtc.HasValue || row.RestoredByMemberId is not null || row.BeforeJson is not null
            || string.IsNullOrWhiteSpace(row.AfterJson) || Encoding.UTF8.GetByteCount(row.AfterJson) > MaximumProofBytes) return false;
        // The proof is rebuilt from the current message and compared as an exact JSON string. Any
        // change to the payload, SourceView, OccurredUtc or ids breaks the match.
        return row.AfterJson == JsonSerializer.Serialize(Proof(message));
    }

    internal static async Task MarkAttemptedAsync(
        CharitySyncDbContext db, string organizationId, string memberId, string commandId, IEnumerable<string> queueIds, CancellationToken cancellationToken = default)
    {
        var ids = queueIds.Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).Take(MaximumQueues + 1).ToArray();
        if (ids.Length == 0) return;
        if (ids.Length > MaximumQueues || ids.Any(id => id.Length == 0 || id.Length > 128 || id != id.Trim())) throw new ConflictServiceException("Financial queue attempt provenance limit was exceeded.");
        // IgnoreQueryFilters also loads rows that global query filters would hide. Requested ids
        // with no stored message are skipped silently.
        var messages = await db.SyncOutboxMessages.IgnoreQueryFilters().Where(row => row.OrganizationId == organizationId && Enumerable.Contains(ids, row.SyncOutboxMessageId)).ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var message in messages)
        {
            // Only financial-table rows for this organization pass, and unless the queue id is the
            // command itself the operation must be "Upsert" or "Delete".
            if (!Tables.Contains(message.TableName) || message.OrganizationId != organizationId
                || message.SyncOutboxMessageId != commandId && message.Operation is not ("Upsert" or "Delete"))
                throw new ConflictServiceException("Financial queue attempt provenance authority failed.");
            // The key joins the command id and the queue id, so one command yields one attempt row
            // per queue. The time is the current Unix time in milliseconds.
            db.ChangeHistory.Add(new ChangeHistoryEntity
            {
                ChangeHistoryId = $"{AttemptedAction}:{commandId}:{message.SyncOutboxMessageId}",
                OrganizationId = organizationId,
                ChangedByMemberId = memberId,
                EntityType = EntityType,
                EntityId = message.SyncOutboxMessageId,
                Action = AttemptedAction,
                Summary = "Server submission request was processed for this exact financial queue version.",
                AfterJson = JsonSerializer.Serialize(Proof(message)),
                ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                IsRestorable = false
            });
        }
    }

    internal static async Task MarkRecordsAttemptedAsync(
        CharitySyncDbContext db, string organizationId, string memberId, string commandId, IEnumerable<FinancialConflictGroupRecord> records, CancellationToken cancellationToken = default)
    {
        // Only records on financial tables count. Duplicate (table, record) pairs collapse, and
        // the ordinal sort plus the cap work as in LoadAsync.
        var witnesses = records.Where(row => Tables.Contains(row.TableName)).Select(row => (row.TableName, row.RecordId)).Distinct().OrderBy(row => row.TableName, StringComparer.Ordinal).ThenBy(row => row.RecordId, StringComparer.Ordinal).Take(MaximumQueues + 1).ToArray();
        if (witnesses.Length == 0) return;
        if (witnesses.Length > MaximumQueues) throw new ConflictServiceException("Financial queue attempt provenance limit was exceeded.");
        // The query filters by record id alone. The pair check below removes matches from the
        // wrong table. For example, a witness (Income, r1) does not admit an ExpenseTransactions
        // message for r1.
        var recordIds = witnesses.Select(row => row.RecordId).Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToArray();
        var messages = await db.SyncOutboxMessages.IgnoreQueryFilters().Where(row => row.OrganizationId == organizationId && Tables.Contains(row.TableName) && recordIds.Contains(row.RecordId)).ToListAsync(cancellationToken).ConfigureAwait(false);
        var keys = witnesses.ToHashSet();
        // Every queued message for a witnessed record is marked, so one record can produce several
        // attempt rows.
        foreach (var message in messages.Where(row => keys.Contains((row.TableName, row.RecordId))))
        {
            // Apart from the command's own message, the operation must be Upsert or Delete.
            if (message.OrganizationId != organizationId
                || message.SyncOutboxMessageId != commandId && message.Operation is not ("Upsert" or "Delete"))
                throw new ConflictServiceException("Financial queue attempt provenance authority failed.");
            db.ChangeHistory.Add(new ChangeHistoryEntity
            {
                ChangeHistoryId = $"{AttemptedAction}:{commandId}:{message.SyncOutboxMessageId}",
                OrganizationId = organizationId, ChangedByMemberId = memberId,
                EntityType = EntityType, EntityId = message.SyncOutboxMessageId, Action = AttemptedAction,
                Summary = "Server submission request reached this logical financial record version.",
                AfterJson = JsonSerializer.Serialize(Proof(message)), ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), IsRestorable = false
            });
        }
    }

    /// <summary>
    /// A creation is an Upsert on a financial table with ExpectedVersion 0, no original server
    /// version or record JSON, and nonblank organization, record, queue id and payload.
    /// </summary>
    private static bool IsCreation(SyncOutboxMessageEntity message) => Tables.Contains(message.TableName) && message.Operation == "Upsert"
        && message.ExpectedVersion == 0 && message.OriginalServerVersion is null && string.IsNullOrWhiteSpace(message.OriginalServerRecordJson)
        && !string.IsNullOrWhiteSpace(message.OrganizationId) && !string.IsNullOrWhiteSpace(message.RecordId)
        && !string.IsNullOrWhiteSpace(message.SyncOutboxMessageId) && !string.IsNullOrWhiteSpace(message.PayloadJson);

    /// <summary>
    /// FormatVersion is fixed at 1 and ExpectedVersion at 0. The payload hash is uppercase hex of
    /// SHA-256 over the UTF-8 bytes of PayloadJson.
    /// </summary>
    private static Creation Proof(SyncOutboxMessageEntity message) => new(
        1, message.SyncOutboxMessageId, message.OrganizationId, message.TableName, message.RecordId, message.Operation,
        0, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(message.PayloadJson))),
        message.SourceView, message.OccurredUtc);

    /// <summary>
    /// The property order here fixes the serialized JSON, which HasNeverAttemptedCreation compares
    /// as a string.
    /// </summary>
    private sealed record Creation(int FormatVersion, string QueueId, string OrganizationId, string TableName, string RecordId, string Operation, int ExpectedVersion, string PayloadSha256, string SourceView, long OccurredUtc);
}

/// <summary>
/// Derives from InvalidOperationException, so handlers for that type also catch it.
/// </summary>
internal sealed class ConflictServiceException(string message) : InvalidOperationException(message);
