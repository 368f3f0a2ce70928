/*
 * Caches the last committed server copy of a record, one row per organization, table and record
 * id, for tables where FinancialSyncConflictPolicy.RequiresReview is true. RecordAsync validates
 * and stores these copies, and CaptureForNewCommand stamps them onto newly queued outbox commands
 * as their original server record. All methods only stage changes on the DbContext and leave
 * saving to the caller. The in-memory Local set is checked alongside the database so that rows
 * added earlier in the same unit of work, but not yet saved, are still found.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

internal static class SyncServerBaselineStore
{
    /// <summary>
    /// The limit is measured in UTF-8 bytes of the raw JSON (512 × 1024 = 524,288).
    /// </summary>
    private const int MaximumRecordBytes = 512 * 1024;

    internal static async Task RecordAsync(
        CharitySyncDbContext db,
        string tableName,
        string recordId,
        JsonElement canonicalRecord,
        CancellationToken cancellationToken = default)
    {
        // Rejected input returns silently and leaves any existing baseline untouched.
        if (!FinancialSyncConflictPolicy.RequiresReview(tableName)
            || string.IsNullOrWhiteSpace(recordId)
            || canonicalRecord.ValueKind != JsonValueKind.Object)
            return;

        // SingleOrDefault throws if two entity types map to table names that differ only by case.
        var entity = db.Model.GetEntityTypes().SingleOrDefault(value =>
            string.Equals(value.GetTableName(), tableName, StringComparison.OrdinalIgnoreCase));
        var key = entity?.FindPrimaryKey();
        // The model's table name is stored instead of the caller's string, so each cached row has
        // one spelling regardless of how the caller cased the name.
        var canonicalTable = entity?.GetTableName();
        // The record is accepted only if several checks all pass. The entity must have a
        // single-column key, and that key must appear once as a string equal to recordId, compared
        // ordinally. OrganizationId must be a non-blank string. Version must be an integer from 1
        // up to Int32.MaxValue, so values such as 0, 2.5 or 3000000000 abort the call.
        if (key?.Properties.Count != 1 || canonicalTable is null
            || !TryUniqueProperty(canonicalRecord, key.Properties[0].Name, out var canonicalKey)
            || canonicalKey.ValueKind != JsonValueKind.String || canonicalKey.GetString() != recordId
            || !TryUniqueProperty(canonicalRecord, "OrganizationId", out var organizationValue)
            || organizationValue.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(organizationValue.GetString())
            || !TryUniqueProperty(canonicalRecord, "Version", out var versionValue)
            || versionValue.ValueKind != JsonValueKind.Number
            || !versionValue.TryGetInt32(out var version)
            || version < 1)
            return;

        var rawJson = canonicalRecord.GetRawText();
        // Do not breach the 512 KiB queue cap with an unreferenced baseline row.
        if (System.Text.Encoding.UTF8.GetByteCount(rawJson) > MaximumRecordBytes)
            return;
        var organizationId = organizationValue.GetString()!;
        // Checking Local first means a second call in the same unit of work updates the pending
        // row instead of adding a duplicate key.
        var existing = db.SyncServerBaselines.Local.FirstOrDefault(row =>
                row.OrganizationId == organizationId
                && row.TableName == canonicalTable
                && row.RecordId == recordId)
            ?? await db.SyncServerBaselines.SingleOrDefaultAsync(
                row => row.OrganizationId == organizationId
                    && row.TableName == canonicalTable
                    && row.RecordId == recordId,
                cancellationToken).ConfigureAwait(false);
        // A stale write never replaces a newer baseline. For example, if v5 is cached, an incoming
        // v4 is ignored.
        if (existing is not null && existing.Version > version)
            return;
        if (existing is not null && existing.Version == version)
        {
            // An empty JSON string marks this version as irreconcilable, and it stays that way
            // until a higher version arrives.
            if (string.IsNullOrWhiteSpace(existing.ServerRecordJson))
                return;

            // A fresher mutation for the same committed row version must not discard a baseline
            // a queued pre-mutation command still needs. Authoritative values can only be proven
            // equivalent after parsing; an unparsable cached baseline is irreconcilable too.
            var sameVersionValuesMatch = false;
            try
            {
                using var cached = JsonDocument.Parse(existing.ServerRecordJson);
                sameVersionValuesMatch = JsonElement.DeepEquals(cached.RootElement, canonicalRecord);
            }
            catch (JsonException) { }
            if (!sameVersionValuesMatch)
            {
                // The empty string then makes CaptureForNewCommand refuse this baseline. For
                // example, if v3 is cached and a different v3 arrives, the row is blanked. A later
                // v4 reaches the assignments below and restores a usable baseline.
                existing.ServerRecordJson = string.Empty;
                existing.CapturedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            return;
        }
        if (existing is null)
        {
            existing = new SyncServerBaselineEntity
            {
                OrganizationId = organizationId,
                TableName = canonicalTable,
                RecordId = recordId
            };
            db.SyncServerBaselines.Add(existing);
        }
        existing.ServerRecordJson = rawJson;
        existing.Version = version;
        existing.CapturedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>
    /// Copies the committed server baseline onto a newly queued command: the oldest pending command
    /// for the same record supplies it, otherwise the stored baseline when its version matches the
    /// command's expected version.
    /// </summary>
    internal static void CaptureForNewCommand(CharitySyncDbContext db, SyncOutboxMessageEntity command)
    {
        if (!FinancialSyncConflictPolicy.RequiresReview(command.TableName)
            || string.IsNullOrWhiteSpace(command.RecordId))
            return;

        // A null organization matches baseline rows stored under the empty string, whereas the
        // outbox filter below compares the raw value.
        var organizationId = command.OrganizationId ?? string.Empty;
        // Loads pending (unprocessed) commands for the same record that are already saved, keyed
        // by message id so tracked copies can replace them.
        var ownBaselines = db.SyncOutboxMessages.AsNoTracking()
            .Where(row => row.OrganizationId == command.OrganizationId
                && row.TableName == command.TableName
                && row.RecordId == command.RecordId
                && row.ProcessedUtc == null)
            .ToList()
            .ToDictionary(row => row.SyncOutboxMessageId, StringComparer.Ordinal);
        // Tracked entities override the query results. A matching row is first removed and then
        // re-added only if it is still pending and not deleted or detached, so unsaved deletions
        // and processing marks take effect.
        foreach (var entry in db.ChangeTracker.Entries<SyncOutboxMessageEntity>())
        {
            var tracked = entry.Entity;
            if (tracked.OrganizationId == command.OrganizationId
                && tracked.TableName == command.TableName
                && tracked.RecordId == command.RecordId)
            {
                ownBaselines.Remove(tracked.SyncOutboxMessageId);
                if (tracked.ProcessedUtc is null
                    && entry.State is not (EntityState.Deleted or EntityState.Detached))
                    ownBaselines[tracked.SyncOutboxMessageId] = tracked;
            }
        }
        // Picks the oldest pending command, breaking OccurredUtc ties by ordinal message id, so
        // every queued edit to a record shares the first edit's baseline.
        var previous = ownBaselines.Values
            .OrderBy(row => row.OccurredUtc)
            .ThenBy(row => row.SyncOutboxMessageId, StringComparer.Ordinal)
            .FirstOrDefault();
        // Values are copied as they are, so if the oldest pending command has no baseline, this
        // one gets none either and the cached row is not consulted.
        if (previous is not null)
        {
            command.OriginalServerRecordJson = previous.OriginalServerRecordJson;
            command.OriginalServerVersion = previous.OriginalServerVersion;
            command.BaselineCapturedUtc = previous.BaselineCapturedUtc;
            return;
        }

        // The database query is untracked, so reading the baseline here never starts tracking a
        // row.
        var baseline = db.SyncServerBaselines.Local.FirstOrDefault(row =>
            row.OrganizationId == organizationId
            && row.TableName == command.TableName
            && row.RecordId == command.RecordId)
            ?? db.SyncServerBaselines.AsNoTracking().SingleOrDefault(row =>
                row.OrganizationId == organizationId
                && row.TableName == command.TableName
                && row.RecordId == command.RecordId);

        // A baseline predates the write it supplements; matching versions prove it describes the
        // exact row this client edits. Do not manufacture a baseline after the row has advanced.
        if (baseline is null
            || string.IsNullOrWhiteSpace(baseline.ServerRecordJson)
            || command.ExpectedVersion != baseline.Version)
        {
            // Returns with no baseline when the row is missing, blanked as irreconcilable, or at a
            // different version. For example, if ExpectedVersion is 4 and the cached Version is 3,
            // nothing is copied.
            return;
        }

        command.OriginalServerRecordJson = baseline.ServerRecordJson;
        command.OriginalServerVersion = baseline.Version;
        command.BaselineCapturedUtc = baseline.CapturedUtc;
    }

    internal static async Task RemoveOrganizationAsync(
        CharitySyncDbContext db,
        string organizationId,
        CancellationToken cancellationToken = default)
    {
        // The query returns only saved rows. Local adds rows staged but not yet saved, and
        // Distinct keeps an entity present in both from being passed twice.
        var persisted = await db.SyncServerBaselines
            .Where(row => row.OrganizationId == organizationId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        db.SyncServerBaselines.RemoveRange(persisted.Concat(db.SyncServerBaselines.Local
            .Where(row => row.OrganizationId == organizationId)).Distinct().ToList());
    }

    internal static async Task RemoveRecordAsync(
        CharitySyncDbContext db,
        string tableName,
        string recordId,
        CancellationToken cancellationToken = default)
    {
        // Matches on table and record id only, so the baselines for that record are removed across
        // every organization.
        var persisted = await db.SyncServerBaselines
            .Where(row => row.TableName == tableName && row.RecordId == recordId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        db.SyncServerBaselines.RemoveRange(persisted.Concat(db.SyncServerBaselines.Local
            .Where(row => row.TableName == tableName && row.RecordId == recordId)).Distinct().ToList());
    }

    /// <summary>
    /// Property names are compared case-insensitively, and a name that appears more than once
    /// counts as not found. For example, an object with both "Version" and "version" fails, so an
    /// ambiguous key, organization or version is never used.
    /// </summary>
    private static bool TryUniqueProperty(
        JsonElement record,
        string name,
        out JsonElement value)
    {
        value = default;
        var found = false;
        foreach (var candidate in record.EnumerateObject())
        {
            if (!candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                continue;
            if (found)
                return false;
            value = candidate.Value;
            found = true;
        }
        return found;
    }
}
