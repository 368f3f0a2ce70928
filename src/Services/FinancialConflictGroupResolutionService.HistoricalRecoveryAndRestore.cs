/*
 * Reviews and restores server financial records that are missing from the device's cache for a
 * sync conflict. The review fetches the current server snapshot, reads the matching device state
 * and pending commands, and builds a review. Validation and JSON failures become a blocked review
 * with recovery guidance instead of an exception. The restore takes a review back, fetches the
 * server snapshot again and rebuilds the review inside one database transaction. It adds records
 * only when the snapshot, local fingerprint, group and kind all still match, then logs one
 * change-history entry and commits.
 */
using System.Text;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    /// <summary>
    /// RequireMember and RequireConflictAsync run before the try block, so their failures are not
    /// turned into a blocked review.
    /// </summary>
    public async Task<FinancialHistoricalRecoveryReview> ReviewHistoricalRecoveryAsync(
        string conflictId,
        CancellationToken cancellationToken = default)
    {
        var member = RequireMember();
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var conflict = await RequireConflictAsync(db, conflictId, cancellationToken).ConfigureAwait(false);
        try
        {
            // Null goes in the slot where the restore passes the reviewed fingerprint, so the
            // review accepts whatever snapshot the server returns.
            var snapshot = await gateway.GetAsync(
                conflict.OrganizationId,
                conflict.TableName,
                conflict.RecordId,
                null,
                cancellationToken).ConfigureAwait(false);
            ValidateHistoricalSnapshot(snapshot, conflict);
            // Server records missing on this device are what the review lists, and a record moved
            // to another group is reported by the review rather than refused here.
            var localState = await ReadHistoricalLocalAsync(db, snapshot, conflict, cancellationToken).ConfigureAwait(false);
            var historicalCommands = await ReadHistoricalPendingCommandsAsync(
                db,
                snapshot.OrganizationId,
                cancellationToken).ConfigureAwait(false);
            // The observed member identity is committed above. Once detached proposal
            // reads begin, reject an identity that changed mid-request rather than
            // returning a review for an uncertain member authorization boundary.
            EnsureSameMember(member);
            return await BuildHistoricalReviewAsync(
                    db, conflict, member, snapshot, localState, historicalCommands, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or JsonException)
        {
            // Even the blocked result is returned only while the member is unchanged.
            EnsureSameMember(member);
            // ConflictId and MemberId are still set, and the exception message leads the fixed
            // recovery guidance.
            var blocked = new FinancialHistoricalRecoveryReview(
                conflict.OrganizationId,
                string.Empty,
                conflict.RecordId,
                false,
                "Recovery is blocked: " + exception.Message +
                    " Keep the original device database or encrypted recovery package. " +
                    "Find the complete original receipt/payment, its fund allocations and any missing account/fund/reference records. " +
                    "Compare the original source and retained request with the current complete Firebase transaction. " +
                    "A newer Firebase value is not the missing original, and an absent row is not proof of deletion or of a failed submission. " +
                    "Use saved-operation outcome checks when an exact request is retained; otherwise obtain an administrator/accountant review before a supported correction. " +
                    "This bounded review does not search all historical records or prove that every related accounting operation has been found.",
                Array.Empty<FinancialHistoricalRecoveryRecord>(),
                0,
                0,
                1,
                1)
            {
                ConflictId = conflictId,
                MemberId = member
            };
            return blocked;
        }
    }

    /// <summary>
    /// The whole restore runs through syncCoordinator.ExecuteAsync. Every refusal check comes
    /// before SaveChangesAsync, so a refused restore saves nothing.
    /// </summary>
    public Task RestoreHistoricalRecordsAsync(FinancialHistoricalRecoveryReview review, string reason, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            ArgumentNullException.ThrowIfNull(review);
            // A blocked or incomplete review is refused here, before any remote or database work.
            if (!review.CanRestore || review.Snapshot is null || string.IsNullOrWhiteSpace(review.ConflictId) || string.IsNullOrWhiteSpace(review.MemberId) || string.IsNullOrWhiteSpace(review.LocalFingerprint))
            {
                throw new InvalidOperationException("A complete eligible historical recovery review is required. No records were changed.");
            }
            // Whitespace-only reasons fail. Length is measured after trimming, so 1,000 characters
            // with extra surrounding spaces passes, and only the trimmed text is stored.
            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length > 1000)
            {
                throw new InvalidOperationException("Enter a historical recovery audit reason of at most 1,000 characters.");
            }
            EnsureSameMember(review.MemberId);
            // The member is rechecked after this remote call, because the call may take time.
            var fresh = await gateway.GetAsync(review.OrganizationId, review.SeedTable, review.SeedId, review.Snapshot.Fingerprint, cancellationToken).ConfigureAwait(false);
            // Matching fingerprints are not enough: the serialized snapshot must also be identical
            // to the reviewed one.
            if (fresh.OrganizationId != review.OrganizationId || fresh.Fingerprint != review.Snapshot.Fingerprint || SnapshotJson(fresh) != SnapshotJson(review.Snapshot))
            {
                throw new InvalidOperationException("The Firebase transaction changed after review. Nothing was restored; review the original evidence again.");
            }
            EnsureSameMember(review.MemberId);
            await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // The conflict re-read, the inserts, the baselines and the history entry share this
            // transaction. If anything throws before the commit, the transaction is disposed
            // uncommitted and nothing persists.
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            var conflict = await RequireConflictAsync(db, review.ConflictId, cancellationToken).ConfigureAwait(false);
            ValidateHistoricalSnapshot(fresh, conflict);
            var state = await ReadHistoricalLocalAsync(db, fresh, conflict, cancellationToken).ConfigureAwait(false);
            var pending = await ReadHistoricalPendingCommandsAsync(db, review.OrganizationId, cancellationToken).ConfigureAwait(false);
            // The review is rebuilt with the same helpers the review path uses, so its
            // LocalFingerprint is comparable with the reviewed value.
            var fresh2 = await BuildHistoricalReviewAsync(db, conflict, review.MemberId, fresh, state, pending, cancellationToken).ConfigureAwait(false);
            // A change to device records, group or kind since the review refuses the restore, and
            // the rebuilt guidance is appended.
            if (!fresh2.CanRestore || fresh2.LocalFingerprint != review.LocalFingerprint || fresh2.GroupId != review.GroupId || fresh2.Kind != review.Kind)
            {
                throw new InvalidOperationException("The device records, references or recovery evidence changed after review. Nothing was restored; review again. " + fresh2.Guidance);
            }
            // Keys have the form "TableName/RecordId". Rows come from the fresh snapshot, limited
            // to what the rebuilt review lists as missing, so existing device rows are never
            // overwritten.
            var missingKeys = fresh2.MissingRecords.Select(f => f.TableName + "/" + f.RecordId).ToHashSet(StringComparer.Ordinal);
            var rows = fresh.Records.Where(g => missingKeys.Contains(Key(g))).ToArray();
            // The before evidence holds device state and pending commands, and the after evidence
            // holds the snapshot, the chosen rows and the reason. Their combined UTF-8 size must
            // fit within EvidenceLimit.
            var before = JsonSerializer.Serialize(new { State = state, PendingCommands = pending });
            var after = JsonSerializer.Serialize(new { Snapshot = fresh, Records = rows, Reason = reason.Trim(), UnknownOriginalCount = fresh2.UnknownOriginalCount, OnlyMissingRecords = true, NoExistingRecordModified = true });
            if (Encoding.UTF8.GetByteCount(before) + Encoding.UTF8.GetByteCount(after) > EvidenceLimit)
            {
                throw new InvalidOperationException("The complete historical recovery evidence exceeds 8 MiB. No partial restoration was applied.");
            }
            db.SuppressAuditInfo = true;
            // Sort keys are 0 for ExpenseTransactions, 2 for IncomeSplitFundAllocation and 1 for
            // every other table. For rows [allocation, expense, other] the insert order is
            // expense, other, allocation. OrderBy is stable, so snapshot order holds within each
            // rank.
            foreach (var row in rows.OrderBy(j => j.TableName == "ExpenseTransactions" ? 0 : j.TableName == "IncomeSplitFundAllocation" ? 2 : 1))
            {
                // Single throws when no entity type, or more than one, maps to the table name.
                // That aborts before saving.
                var type = db.Model.GetEntityTypes().Single(t => t.GetTableName() == row.TableName);
                // A null deserialization result throws. Rows already added are discarded with the
                // uncommitted transaction.
                db.Add(JsonSerializer.Deserialize(row.Record.GetRawText(), type.ClrType, JsonOptions) ?? throw new InvalidOperationException("A canonical historical record is unreadable. No partial restoration was applied."));
                // The server baseline for each restored row is recorded from the same raw JSON
                // that was inserted.
                await SyncServerBaselineStore.RecordAsync(db, row.TableName, row.RecordId, row.Record, cancellationToken).ConfigureAwait(false);
            }
            // One history entry is keyed on the group, stores both evidence blobs and is marked
            // not restorable.
            db.ChangeHistory.Add(new() { OrganizationId = review.OrganizationId, EntityType = "FinancialConflictGroup", EntityId = review.GroupId, Action = "HistoricalCanonicalRecordsRestored", Summary = "Explicitly restored only missing authenticated canonical cache records. Existing drafts, tombstones, original requests and unresolved sync issues were retained unchanged. " + reason.Trim(), BeforeJson = before, AfterJson = after, ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ChangedByMemberId = review.MemberId, IsRestorable = false });
            // This is the last identity check, made immediately before the write.
            EnsureSameMember(review.MemberId);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // The commit comes only after SaveChangesAsync succeeds. A failed save leaves the
            // transaction uncommitted.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }, cancellationToken);

    /// <summary>Review and restore read the device's side alike, or the restore's fingerprint
    /// check never matches the review.</summary>
    private static Task<LocalState> ReadHistoricalLocalAsync(CharitySyncDbContext db, FinancialConflictGroupSnapshot snapshot,
        SyncConflictEntity conflict, CancellationToken ct)
        => ReadLocalAsync(db, snapshot, conflict, ct, allowLinks: true, allowReplacementLink: true, requireAllAllocations: false);
}
