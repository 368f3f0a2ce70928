using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    /// <summary>
    /// Object properties are sorted by ordinal name, so two objects with the same members in a
    /// different order give the same text. Array order is kept, and scalars keep their raw text.
    /// </summary>
    private static string CanonicalJson(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => "{" + string.Join(",", value.EnumerateObject().OrderBy(property => property.Name, StringComparer.Ordinal).Select(property =>
            JsonSerializer.Serialize(property.Name) + ":" + CanonicalJson(property.Value))) + "}",
        JsonValueKind.Array => "[" + string.Join(",", value.EnumerateArray().Select(CanonicalJson)) + "]",
        _ => value.GetRawText()
    };

    private static string Key(FinancialConflictGroupRecord row) => $"{row.TableName}/{row.RecordId}";
    /// <summary>
    /// Names are compared ignoring case, so "Amount" and "amount" in one object count as
    /// duplicates. This matches the case-insensitive lookup in Property.
    /// </summary>
    private static bool HasDuplicatePropertyNames(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => value.EnumerateObject().Select(property => property.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != value.EnumerateObject().Count() ||
            value.EnumerateObject().Any(property => HasDuplicatePropertyNames(property.Value)),
        JsonValueKind.Array => value.EnumerateArray().Any(HasDuplicatePropertyNames),
        _ => false
    };
    /// <summary>
    /// Returns the first case-insensitive match. A missing name or a non-object row gives a default
    /// element with ValueKind Undefined.
    /// </summary>
    private static JsonElement Property(JsonElement row, string name) => row.ValueKind != JsonValueKind.Object ? default :
        row.EnumerateObject().FirstOrDefault(property => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
    private static string? Text(JsonElement row, string name)
    {
        var value = Property(row, name);
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
    private static bool Deleted(FinancialConflictGroupRecord row) =>
        Property(row.Record, "IsDeleted").ValueKind == JsonValueKind.True;
    private static bool IsAllocation(FinancialConflictGroupRecord row) =>
        row.TableName is "Income" or "BudgetExpenses";

    /// <summary>
    /// Rejects amounts with more than two decimal places. For example, 12.345 fails but 12.30
    /// passes, since Round(12.30, 2) == 12.30.
    /// </summary>
    private static bool TryMoney(JsonElement json, string field, out decimal amount)
    {
        var value = Property(json, field);
        amount = 0m;
        return value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out amount) && decimal.Round(amount, 2) == amount;
    }
    /// <summary>
    /// Only Income and BudgetExpenses rows that are not deleted are counted. An amount that is
    /// missing or not valid money adds 0 instead of failing.
    /// </summary>
    internal static decimal Total(IEnumerable<FinancialConflictGroupRecord> rows) =>
        rows.Where(IsAllocation).Where(row => !Deleted(row)).Sum(row => TryMoney(row.Record, "Amount", out var amount) ? amount : 0m);
    internal static int AllocationCount(IEnumerable<FinancialConflictGroupRecord> rows) =>
        rows.Count(row => IsAllocation(row) && !Deleted(row));
    private static string BusinessJson(CharitySyncDbContext db, FinancialConflictGroupRecord row)
    {
        // Single throws if no mapped entity type uses the row's table name, or if more than one
        // does.
        var type = db.Model.GetEntityTypes().Single(t => t.GetTableName() == row.TableName);
        var entity = JsonSerializer.Deserialize(row.Record.GetRawText(), type.ClrType, JsonOptions)!;
        // The row goes through the entity type and back, so properties not mapped to the model are
        // dropped. Metadata properties are excluded, and the remaining properties are ordered by
        // name to keep the output stable.
        return JsonSerializer.Serialize(type.GetProperties().Where(property => property.PropertyInfo is not null && !Metadata.Contains(property.Name)).OrderBy(property => property.Name)
            .ToDictionary(property => property.Name, property => NormalizeBusinessValue(property.PropertyInfo!.GetValue(entity))));
    }
    private static object? NormalizeBusinessValue(object? value) => value switch
    {
        decimal amount => decimal.Parse(amount.ToString("G29", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture),
        DateTime date => DateTime.SpecifyKind(date, DateTimeKind.Unspecified),
        _ => value
    };
    private static string Describe(CharitySyncDbContext db, IReadOnlyList<FinancialConflictGroupRecord> local, IReadOnlyList<FinancialConflictGroupRecord> remote, IReadOnlyList<FinancialConflictGroupComparison> comparisons)
    {
        var lines = new List<string>();
        foreach (var row in remote)
        {
            // SingleOrDefault throws if the local list holds the same table/id twice.
            var localRow = local.SingleOrDefault(item => Key(item) == Key(row));
            lines.Add($"{row.TableName} / {row.RecordId}{(Deleted(row) ? " (deleted on Firebase)" : "")}");
            lines.Add($"Firebase: {BusinessJson(db, row)}");
            if (localRow is null)
            {
                lines.Add("This device: allocation not yet present; an original is not inferred from its absence.");
            }
            else
            {
                lines.Add($"This device: {BusinessJson(db, localRow)}{(Deleted(localRow) ? " | EXPLICIT LOCAL DELETION" : string.Empty)}");
            }
            // Every remote row must have exactly one comparison. Zero or several matches throws.
            lines.Add(comparisons.Single(item => item.TableName == row.TableName && item.RecordId == row.RecordId).Comparison.DisplayText);
        }
        foreach (var row in local.Where(row => !remote.Any(remoteRow => Key(remoteRow) == Key(row))))
        {
            lines.Add($"{row.TableName} / {row.RecordId} — LOCAL ONLY{(Deleted(row) ? " (explicit local deletion)" : " (unsent allocation)")}");
            lines.Add($"This device: {BusinessJson(db, row)}");
            lines.Add("Firebase: absent from this complete group. Absence is not proof of deletion or an original-server value.");
        }
        return string.Join(Environment.NewLine, lines);
    }
    public Task<FinancialHistoricalRecoveryReview> ReviewHistoricalRecoveryAsync(string conflictId, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
            var conflict = await RequireConflictAsync(db, conflictId, cancellationToken);
            var snapshot = await gateway.GetAsync(conflict.OrganizationId, conflict.SeedTable, conflict.SeedRecordId, conflict.RemoteTombstoneFingerprint, cancellationToken);
            ValidateHistoricalSnapshot(snapshot, conflict);
            var pending = await ReadHistoricalPendingCommandsAsync(db, conflict.OrganizationId, cancellationToken);
            // Review and restore both read only the missing records and tolerate reference and
            // pending-command drift. The two calls must keep the same flags, or the restore's
            // fingerprint check will never match the review.
            var state = await ReadLocalAsync(db, snapshot, conflict, cancellationToken, missingOnly: true, allowReferenceDrift: true, allowPendingDrift: true);
            return await BuildHistoricalReviewAsync(db, conflict, CurrentActingMemberId ?? throw new InvalidOperationException(Strings.FinancialGroupLocalIdentityUnavailable), snapshot, state, pending, cancellationToken);
        }, cancellationToken);

    public Task RestoreHistoricalRecordsAsync(FinancialHistoricalRecoveryReview review, string reason, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            ArgumentNullException.ThrowIfNull(review);
            if (!review.CanRestore || review.Snapshot is null || string.IsNullOrWhiteSpace(review.ConflictId) || string.IsNullOrWhiteSpace(review.MemberId) || string.IsNullOrWhiteSpace(review.LocalFingerprint))
            {
                throw new InvalidOperationException("A complete eligible historical recovery review is required. No records were changed.");
            }
            // The reason is trimmed before the length check, so surrounding whitespace does not
            // count toward the 1,000-character limit.
            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length > 1000)
            {
                throw new InvalidOperationException("Enter a historical recovery audit reason of at most 1,000 characters.");
            }
            // The acting member is checked again before the fetch, after it, and right before
            // saving, because the signed-in identity can change across the awaits.
            EnsureSameMember(review.MemberId);
            var fresh = await gateway.GetAsync(review.OrganizationId, review.SeedTable, review.SeedId, review.Snapshot.Fingerprint, cancellationToken).ConfigureAwait(false);
            // The snapshot is fetched again and compared in full against the reviewed copy.
            // Matching fingerprints alone are not enough; the serialized content must also be
            // equal before anything is written.
            if (fresh.OrganizationId != review.OrganizationId || fresh.Fingerprint != review.Snapshot.Fingerprint || SnapshotJson(fresh) != SnapshotJson(review.Snapshot))
            {
                throw new InvalidOperationException("The Firebase transaction changed after review. Nothing was restored; review the original evidence again.");
            }
            EnsureSameMember(review.MemberId);
            await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            var conflict = await RequireConflictAsync(db, review.ConflictId, cancellationToken).ConfigureAwait(false);
            ValidateHistoricalSnapshot(fresh, conflict);
            var state = await ReadLocalAsync(db, fresh, conflict, cancellationToken, missingOnly: true, allowReferenceDrift: true, allowPendingDrift: true).ConfigureAwait(false);
            var pending = await ReadHistoricalPendingCommandsAsync(db, review.OrganizationId, cancellationToken).ConfigureAwait(false);
            var fresh2 = await BuildHistoricalReviewAsync(db, conflict, review.MemberId, fresh, state, pending, cancellationToken).ConfigureAwait(false);
            // The review is rebuilt inside the transaction from current device state. Any change
            // to the local fingerprint, group or kind since the user reviewed it aborts the
            // restore.
            if (!fresh2.CanRestore || fresh2.LocalFingerprint != review.LocalFingerprint || fresh2.GroupId != review.GroupId || fresh2.Kind != review.Kind)
            {
                throw new InvalidOperationException("The device records, references or recovery evidence changed after review. Nothing was restored; review again. " + fresh2.Guidance);
            }
            var missingKeys = fresh2.MissingRecords.Select(f => f.TableName + "/" + f.RecordId).ToHashSet(StringComparer.Ordinal);
            // Only snapshot records whose table/id key appears in the rebuilt missing set are
            // restored. Rows that already exist on the device are never touched.
            var rows = fresh.Records.Where(g => missingKeys.Contains(Key(g))).ToArray();
            var before = JsonSerializer.Serialize(new { State = state, PendingCommands = pending });
            var after = JsonSerializer.Serialize(new { Snapshot = fresh, Records = rows, Reason = reason.Trim(), UnknownOriginalCount = fresh2.UnknownOriginalCount, OnlyMissingRecords = true, NoExistingRecordModified = true });
            // The limit applies to the before and after evidence combined, counted in UTF-8 bytes.
            // Exceeding it throws before any row is added, so the restore never happens in part.
            if (Encoding.UTF8.GetByteCount(before) + Encoding.UTF8.GetByteCount(after) > EvidenceLimit)
            {
                throw new InvalidOperationException("The complete historical recovery evidence exceeds 8 MiB. No partial restoration was applied.");
            }
            // Turning audit info off keeps restored rows as they were in the snapshot instead of
            // stamping them locally; the ChangeHistory entry below records the audit instead.
            db.SuppressAuditInfo = true;
            // Restored rows are added in dependency order: ExpenseTransactions first,
            // IncomeSplitFundAllocation last, and every other table in between.
            foreach (var row in rows.OrderBy(j => j.TableName == "ExpenseTransactions" ? 0 : j.TableName == "IncomeSplitFundAllocation" ? 2 : 1))
            {
                var type = db.Model.GetEntityTypes().Single(t => t.GetTableName() == row.TableName);
                db.Add(JsonSerializer.Deserialize(row.Record.GetRawText(), type.ClrType, JsonOptions) ?? throw new InvalidOperationException("A canonical historical record is unreadable. No partial restoration was applied."));
                // The server baseline is recorded in the same context, so it commits or rolls back
                // together with the restored row.
                await SyncServerBaselineStore.RecordAsync(db, row.TableName, row.RecordId, row.Record, cancellationToken).ConfigureAwait(false);
            }
            db.ChangeHistory.Add(new() { OrganizationId = review.OrganizationId, EntityType = "FinancialConflictGroup", EntityId = review.GroupId, Action = "HistoricalCanonicalRecordsRestored", Summary = "Explicitly restored only missing authenticated canonical cache records. Existing drafts, tombstones, original requests and unresolved sync issues were retained unchanged. " + reason.Trim(), BeforeJson = before, AfterJson = after, ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ChangedByMemberId = review.MemberId, IsRestorable = false });
            EnsureSameMember(review.MemberId);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }, cancellationToken);

    private static void ValidateHistoricalSnapshot(FinancialConflictGroupSnapshot snapshot, SyncConflictEntity conflict)
    {
        ValidateSnapshot(snapshot, conflict, requireActive: false);
        // The size is measured on the serialized snapshot in UTF-8 bytes, with a cap of 512 KiB.
        if (Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(snapshot)) > 512 * 1024)
        {
            throw new InvalidOperationException("The complete historical transaction exceeds the safe review size limit.");
        }
    }
}
