/*
 * Replaces this device's copy of one financial transaction group with the reviewed server version,
 * but only after showing that neither side changed since the review. A short-lived preflight
 * context rejects the call when postings or a group command are still pending. Then the server
 * group is re-read and compared with the reviewed snapshot. Inside one database transaction, the
 * local state is re-read and fingerprinted and its dependencies are validated. Local rows the
 * server replaces are soft-deleted, server rows are inserted or overwritten, and pending messages
 * and conflicts are stamped as handled. An audit entry holding both versions is saved in the same
 * commit.
 */
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    public async Task AcceptServerAsync(FinancialConflictReview review, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(review);
        EnsureSameMember(review.MemberId);
        // The preflight context is disposed before the network read, so no local context stays
        // open while the server is queried.
        await using (var preflight = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false))
        {
            await FinancialPendingPostingGuard.RequireNoPendingAsync(preflight, review.OrganizationId,
                review.Snapshot.Records.Select(row => (row.TableName, row.RecordId)), cancellationToken).ConfigureAwait(false);
            // A pending group command means a whole-transaction request may already have been
            // sent, so another version cannot be chosen until it is settled.
            if (await FinancialGroupCommandStore.GetPendingAsync(preflight, review.OrganizationId, review.MemberId, review.Kind,
                review.GroupId, cancellationToken).ConfigureAwait(false) is not null)
            {
                throw new InvalidOperationException("A local whole-transaction request may already have reached Firebase. Confirm that saved request before choosing another version.");
            }
        }

        // The seed row selects which record is used to fetch the server group; First throws if no
        // snapshot row matches the seed key.
        var current = review.Snapshot.Records.First(row => FinancialConflictGroupResolutionService.Key(row) == FinancialConflictReviewSeed.SeedKey(review));
        var fresh = await onlineReader.GetAsync(review.OrganizationId, current.TableName, current.RecordId,
            review.Snapshot.Fingerprint, cancellationToken).ConfigureAwait(false);
        // Both the fingerprint and the full serialized snapshot must match the reviewed one; any
        // difference aborts before a writable context is opened.
        if (fresh.Fingerprint != review.Snapshot.Fingerprint ||
            FinancialConflictGroupResolutionService.SnapshotJson(fresh) != FinancialConflictGroupResolutionService.SnapshotJson(review.Snapshot))
        {
            throw new InvalidOperationException("The Firebase transaction changed. Refresh the whole-transaction review; nothing was overwritten.");
        }

        // The member check is repeated after the network read and again before saving.
        EnsureSameMember(review.MemberId);
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        var conflict = await RequireConflictAsync(db, review.ConflictId, cancellationToken).ConfigureAwait(false);
        // Only checked for reviews seeded from a local-only record; if the stored seed no longer
        // reads as local-only, the review is stale.
        if (review.UsesLocalOnlyConflictSeed &&
            !(await ReadReviewSeedAsync(db, conflict, cancellationToken).ConfigureAwait(false)).LocalOnly)
        {
            throw new InvalidOperationException("The selected local-only allocation's original creation evidence changed. Refresh the complete review; nothing was replaced.");
        }

        ValidateSnapshot(fresh, conflict, review.UsesLocalOnlyConflictSeed);
        var local = await ReadLocalAsync(db, fresh, conflict, cancellationToken, touchRows: false, clearLocal: false, includeAll: true).ConfigureAwait(false);
        // The fingerprint taken at review time must still match, so an edit made on this device
        // after the review stops the overwrite.
        if (Fingerprint(local) != review.LocalFingerprint)
        {
            throw new InvalidOperationException("This device's transaction or pending edits changed after review. Refresh the review; all local changes remain saved.");
        }

        await FinancialPendingPostingGuard.RequireNoPendingAsync(db, review.OrganizationId,
            local.Records.Select(row => (row.TableName, row.RecordId)), cancellationToken).ConfigureAwait(false);
        EnsureSameMember(review.MemberId);
        // Dependencies are checked against the proposal built from both local and server records,
        // not against the raw local set.
        await ValidateDependenciesAsync(db, local with
        {
            Records = LocalProposalRecords(local, fresh)
        }, fresh, cancellationToken).ConfigureAwait(false);
        // Rows chosen by ShouldRetire are marked deleted below rather than removed, so they remain
        // in the table.
        var retiredLocalRecords = local.Records.Where(ShouldRetire).ToArray();
        ValidateLocalOnlyRetirement(db, local, retiredLocalRecords);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var localRecord in retiredLocalRecords)
        {
            // Archived local-only rows are left untouched.
            if (IsArchivedLocalOnly(local, fresh, localRecord)) continue;
            object row = await FindGroupRowAsync(db, localRecord.TableName, localRecord.RecordId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("A reviewed local allocation disappeared. Refresh the complete review; nothing was replaced.");
            // Properties are set by name through the change tracker because the row's CLR type is
            // only known at run time.
            db.Entry(row).Property("IsDeleted").CurrentValue = true;
            db.Entry(row).Property("DeletedAtUtc").CurrentValue = now;
        }
        // Sort key: ExpenseTransactions 0, any other table 1, IncomeSplitFundAllocation 2, so an
        // ExpenseTransactions row is handled first and IncomeSplitFundAllocation rows last.
        foreach (var serverRecord in fresh.Records.OrderBy(row => row.TableName == "ExpenseTransactions" ? 0 : row.TableName == "IncomeSplitFundAllocation" ? 2 : 1))
        {
            // Single throws unless exactly one mapped entity type has this table name, compared
            // case-insensitively.
            var type = db.Model.GetEntityTypes().Single(item => string.Equals(item.GetTableName(), serverRecord.TableName, StringComparison.OrdinalIgnoreCase));
            var value = JsonSerializer.Deserialize(serverRecord.Record.GetRawText(), type.ClrType, JsonOptions)
                ?? throw new InvalidOperationException("An allocation could not be read. Nothing was changed.");
            var existing = await FindGroupRowAsync(db, serverRecord.TableName, serverRecord.RecordId, cancellationToken).ConfigureAwait(false);
            // Missing rows are inserted; an existing row keeps its tracked instance and takes the
            // server values.
            if (existing is null) db.Add(value);
            else db.Entry(existing).CurrentValues.SetValues(value);
            // The raw server JSON is recorded as this row's baseline in the same transaction.
            await SyncServerBaselineStore.RecordAsync(db, serverRecord.TableName, serverRecord.RecordId, serverRecord.Record, cancellationToken).ConfigureAwait(false);
        }

        // Serialized before messages and conflicts are stamped, so BeforeJson keeps their
        // unprocessed state.
        var before = JsonSerializer.Serialize(local);
        foreach (var message in local.Messages)
        {
            message.ProcessedUtc = now;
            message.LastError = null;
        }
        foreach (var localConflict in local.Conflicts)
        {
            localConflict.ResolvedUtc = now;
        }

        // AfterJson bundles the fresh server group, the review context and the retired local rows,
        // and the entry is marked not restorable.
        db.ChangeHistory.Add(new ChangeHistoryEntity
        {
            OrganizationId = review.OrganizationId,
            EntityType = "FinancialConflictGroup",
            EntityId = review.GroupId,
            Action = "SyncConflictGroupAcceptedServer",
            Summary = $"Accepted the complete reviewed Firebase {review.Kind.ToLowerInvariant()}; original allocations and pending commands retained in this audit.",
            BeforeJson = before,
            AfterJson = JsonSerializer.Serialize(new
            {
                fresh,
                baselineSummary = review.BaselineSummary,
                comparisons = review.Comparisons,
                retiredAllocations = retiredLocalRecords,
                membershipDecisionContext = review.MembershipGuidance
            }),
            ChangedAtUtc = now,
            ChangedByMemberId = review.MemberId,
            IsRestorable = false
        });
        EnsureSameMember(review.MemberId);
        db.SuppressAuditInfo = true;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Commit runs only after a successful save; an exception before it disposes the
        // transaction uncommitted, leaving the local database unchanged.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
