using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    private static void ValidateLocalOnlyRetirement(CharitySyncDbContext db, LocalState state, IReadOnlyList<FinancialConflictGroupRecord> localOnly)
    {
        foreach (var row in localOnly)
        {
            var key = Key(row);
            // A tombstone with no outbox message and no conflict for the same key is already
            // retired, so it needs no further checks. Keys compare as "TableName/RecordId" with
            // ordinal string equality.
            if (Deleted(row) &&
                !state.Messages.Any(message => $"{message.TableName}/{message.RecordId}" == key) &&
                !state.Conflicts.Any(conflict => $"{conflict.TableName}/{conflict.RecordId}" == key))
                continue;

            // Any baseline, any message carrying a server version or original server JSON, or any
            // conflict holding server JSON proves the record once existed on the server. Its
            // absence from the complete group is then not a deletion, so the check stops rather
            // than retiring it.
            if (state.Baselines.Any(baseline => $"{baseline.TableName}/{baseline.RecordId}" == key) ||
                state.Messages.Any(message => $"{message.TableName}/{message.RecordId}" == key &&
                    ((message.ExpectedVersion ?? 0) > 0 || (message.OriginalServerVersion ?? 0) > 0 ||
                     !string.IsNullOrWhiteSpace(message.OriginalServerRecordJson))) ||
                state.Conflicts.Any(conflict => $"{conflict.TableName}/{conflict.RecordId}" == key &&
                    ((conflict.OriginalServerVersion ?? 0) > 0 ||
                     !string.IsNullOrWhiteSpace(conflict.OriginalServerRecordJson) ||
                     !string.IsNullOrWhiteSpace(conflict.ServerRecordJson))))
            {
                throw new InvalidOperationException(
                    $"{key} has prior server evidence but is absent from the current complete group. Its absence cannot be treated as deletion. Refresh synchronization and investigate its original group or missing canonical record; all originals remain saved.");
            }

            var messages = state.Messages
                .Where(message => $"{message.TableName}/{message.RecordId}" == key)
                .ToArray();
            // Only version 0 or 1 counts as an unsent creation. It also needs at least one
            // message, and every message must have status 0, operation 1, no expected version and
            // no original server record. A missing or non-integer Version fails this check.
            var version = Property(row.Record, "Version");
            if (version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var localVersion) ||
                (localVersion != 0 && localVersion != 1) || messages.Length == 0 ||
                messages.Any(message => message.Status != 0 || message.Operation != 1 ||
                    message.ExpectedVersion is not null ||
                    !string.IsNullOrWhiteSpace(message.OriginalServerRecordJson)))
            {
                throw new InvalidOperationException(
                    $"{key} has no saved unsent-creation evidence. It cannot safely be retired as a new local allocation. Restore its original source or review the incomplete historical group; no data was discarded.");
            }

            // The row may be retired only if nothing ties it to accounting. It must not be
            // cleared, and it must have no deposit date, deposit batch, reconciled statement cycle
            // or numeric reconciliation time. ExpenseTransactions must also have an empty, missing
            // or "Draft" approval status. Any one of these links falls through to the throw.
            if (Property(row.Record, "Cleared").ValueKind != JsonValueKind.True &&
                string.IsNullOrEmpty(Text(row.Record, "DepositDate")) &&
                string.IsNullOrEmpty(Text(row.Record, "DepositBatchId")) &&
                string.IsNullOrEmpty(Text(row.Record, "ReconciledBankStatementCycleId")) &&
                Property(row.Record, "ReconciledAtUtc").ValueKind != JsonValueKind.Number &&
                (row.TableName != "ExpenseTransactions" ||
                 Text(row.Record, "ApprovalStatus") is null or "" or "Draft"))
                continue;
            throw new InvalidOperationException(
                $"{key} is posted or linked to an accounting operation. Use its correction workflow before replacing the complete group; its original values remain saved.");
        }
    }

    /// <summary>
    /// A local row is treated as archived only when it is a tombstone, the server group lacks its
    /// key, and no message or conflict references it. Such rows are left out of the local proposal.
    /// </summary>
    private static bool IsArchivedLocalOnly(LocalState state,
        FinancialConflictGroupSnapshot server, FinancialConflictGroupRecord row) =>
        Deleted(row) &&
        !server.Records.Any(remote => Key(remote) == Key(row)) &&
        !state.Messages.Any(message => $"{message.TableName}/{message.RecordId}" == Key(row)) &&
        !state.Conflicts.Any(conflict => $"{conflict.TableName}/{conflict.RecordId}" ==
            Key(row));

    private static IReadOnlyList<FinancialConflictGroupRecord> LocalProposalRecords(
        LocalState state, FinancialConflictGroupSnapshot server) =>
        state.Records.Where(row => !IsArchivedLocalOnly(state, server, row)).ToArray();

    private static string DescribeMembership(
        IReadOnlyList<FinancialConflictGroupRecord> local,
        IReadOnlyList<FinancialConflictGroupRecord> remote)
    {
        // The counts compare by key only; the three totals are independent. For example, 2 local
        // keys and 3 remote keys sharing 1 give 1 local-only and 2 Firebase-only.
        var localOnly = local.Count(row => !remote.Any(other => Key(other) == Key(row)));
        var remoteOnly = remote.Count(row => !local.Any(other => Key(other) == Key(row)));
        var tombstones = local.Count(Deleted);
        return $"Allocation membership: {localOnly} local-only record(s), {remoteOnly} Firebase-only record(s), {tombstones} explicit local tombstone(s). " +
               "Use Firebase may retire reviewed unsent local-only creations into audit-retained local history; it never deletes Firebase records. " +
               "Use local includes additions and explicit tombstones only. A missing Firebase sibling is not a deletion instruction; download or restore it before choosing local. No fields or amounts are inferred.";
    }

    private static async Task<LocalState> ReadLocalAsync(CharitySyncDbContext db, FinancialConflictGroupSnapshot snapshot,
        SyncConflictEntity conflict, CancellationToken ct,
        bool allowChangedState = false, bool boundedEvidence = false,
        bool requireSelectedConflict = true)
    {
        // A draft unlink bypasses the global gate. Every other case refuses while any outbox
        // message has status 1 or any active conflict is a stale loser or possible merge.
        var (isDraft, unlink) = EvidenceUnlink(conflict);
        if ((!isDraft || !unlink) &&
            (await db.SyncOutbox.AnyAsync(message => message.Status == 1, ct).ConfigureAwait(false) ||
             await db.SyncConflicts.AnyAsync(row => row.IsActive &&
                (row.Category == (int)SyncConflictCategory.StaleLoser || row.Category == (int)SyncConflictCategory.PossibleMerge), ct).ConfigureAwait(false)))
            throw new InvalidOperationException("Finish, retry, discard or otherwise classify all committed, retryable, ambiguous and unclassified synchronization states before completing a conflict. Pending sends and active unresolved conflicts are evidence; accounting rows are unchanged.");
        // The group row is seeded as an Income placeholder with an empty JSON body. Later steps
        // skip or tolerate it because its record is "{}".
        var rows = new List<FinancialConflictGroupRecord>
        {
            new("Income", snapshot.GroupId, null, null, false, null, "{}")
        };
        foreach (var record in snapshot.Records)
        {
            var row = await FindGroupRowAsync(db, record.TableName, record.RecordId, ct).ConfigureAwait(false);
            // A snapshot record missing locally is tolerated only when it is an archived
            // local-only tombstone. Any other missing row aborts the read.
            if (row is null && Deleted(record) && IsArchivedLocalOnly(new LocalState(
                rows, [], [], [], false), snapshot, record)) continue;
            if (row is null) throw new InvalidOperationException($"{record.TableName}/{record.RecordId} is no longer available locally. Synchronize again before completing the conflict.");
            rows.Add(new(record.TableName, record.RecordId, ReadOptionalInt(Prop(row, "OrganizationId")), Text(Prop(row, "Rowversion")), (bool?)Prop(row, "IsDeleted") == true, (DateTimeOffset?)Prop(row, "LastModifiedUtc"), Serialize(row)));
        }
        // For fund conflicts, the selected allocation is added even when the snapshot omits it, so
        // its current values take part in the fingerprint.
        if (conflict.AccountIdFieldName == "FundId" && conflict.RecordId is { } allocationId &&
            !rows.Any(row => row.TableName == "IncomeSplitFundAllocation" && row.RecordId == allocationId)) {
            var allocation = await FindGroupRowAsync(db, "IncomeSplitFundAllocation", allocationId, ct).ConfigureAwait(false);
            if (allocation is not null) rows.Add(new("IncomeSplitFundAllocation", allocationId,
                ReadOptionalInt(Prop(allocation, "OrganizationId")), Text(Prop(allocation, "Rowversion")),
                (bool?)Prop(allocation, "IsDeleted") == true,
                (DateTimeOffset?)Prop(allocation, "LastModifiedUtc"), Serialize(allocation)));
        }
        if (conflict.AccountIdFieldName == "BankAccountId") {
            // Each distinct non-blank BankAccountId found across the rows must resolve locally.
            // Account rows are appended so account changes also alter the fingerprint.
            foreach (var reference in rows.Select(row => Text(row.Record, "BankAccountId"))
                .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal)) {
                var account = await FindReferenceAsync(db, "BankAccounts", reference!, ct).ConfigureAwait(false);
                if (account is null)
                    throw new InvalidOperationException($"{reference} is selected by the proposed group but its account is not available locally. Refresh or restore the account before completing the group.");
                rows.Add(new("BankAccounts", reference!, ReadOptionalInt(Prop(account, "OrganizationId")), Text(Prop(account, "Rowversion")), (bool?)Prop(account, "IsDeleted") == true, (DateTimeOffset?)Prop(account, "LastModifiedUtc"), Serialize(account)));
            }
        }
        var messages = await db.SyncOutbox.Where(row => row.TableName == "IncomeGroups")
            .OrderBy(row => row.SyncOutboxMessageEntityId).Break(boundedEvidence,
                FinancialConflictGroupResolutionService.MaxEvidenceRows).ToListAsync(ct).ConfigureAwait(false);
        var conflicts = await db.SyncConflicts.Where(row => row.TableName == "IncomeGroups")
            .OrderBy(row => row.SyncConflictEntityId).Break(boundedEvidence,
                FinancialConflictGroupResolutionService.MaxEvidenceRows).ToListAsync(ct).ConfigureAwait(false);
        // Reaching exactly MaxEvidenceRows means the bounded read may have truncated results.
        // Treating that count as too many avoids working from partial evidence.
        if (boundedEvidence && (messages.Count == FinancialConflictGroupResolutionService.MaxEvidenceRows ||
                conflicts.Count == FinancialConflictGroupResolutionService.MaxEvidenceRows))
            throw new InvalidOperationException("Too much cached or unresolved evidence exists for one financial group. Review unfinished conflicts, discard queued changes, or contact an administrator before completing cleanup.");
        // The selected conflict is always part of the evidence even when the table filter excludes
        // it. This keeps it in both the fingerprint and the retirement checks.
        if (requireSelectedConflict && conflicts.All(row => row.SyncConflictEntityId != conflict.SyncConflictEntityId))
            conflicts.Add(conflict);
        var baselines = await db.SyncServerBaselines.Where(row => row.TableName == "IncomeGroups")
            .OrderBy(row => row.RecordId ?? "").ThenBy(row => row.Field)
            .OrderBy(row => row.SyncServerBaselineEntityId).Break(boundedEvidence,
                FinancialConflictGroupResolutionService.MaxEvidenceRows).ToListAsync(ct).ConfigureAwait(false);
        if (boundedEvidence && (baselines.Count == FinancialConflictGroupResolutionService.MaxEvidenceRows))
            throw new InvalidOperationException("Too much cached server evidence exists for one financial group. Complete or clean unfinished work before trying again.");
        var state = new LocalState(rows, messages, conflicts, baselines, false);
        // The bounded path gathers related financial rows from the current records and from the
        // group's messages. The unbounded path uses every status-0 outbox message and every
        // active-category conflict. The snapshot's own group id and rows already present are
        // skipped.
        foreach (var candidate in boundedEvidence
            ? state.Records.Where(row => relatedFinancialTables.Contains(row.TableName))
                .Select(row => (row.TableName, row.RecordId))
                .Concat(messages.Where(row => relatedFinancialTables.Contains(row.TableName))
                    .Select(row => (row.TableName, row.RecordId!)))
                .DistinctBy(row => $"{row.TableName}/{row.RecordId}").ToArray()
            : (await db.SyncOutbox.Where(row => row.Status == 0).ToListAsync(ct).ConfigureAwait(false))
            .Select(row => (row.TableName, row.RecordId!)).Concat(
            conflicts.Where(row => IsActiveConflictCategory((SyncConflictCategory)row.Category))
            .Select(row => (row.TableName, row.RecordId!))))
            if (relatedFinancialTables.Contains(candidate.TableName) &&
                (candidate.TableName != "IncomeGroups" || candidate.RecordId != snapshot.GroupId) &&
                !rows.Any(row => row.TableName == candidate.TableName && row.RecordId == candidate.RecordId)) {
                // Lookups ignore query filters so soft-deleted rows are still found and recorded
                // with their IsDeleted flag. Any table other than the three named ones is read as
                // BudgetExpenses.
                object? row = await (candidate.TableName switch {
                    "Income" => db.Incomes.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.IncomeId == candidate.RecordId, ct).ContinueWith(task => (object?)task.Result),
                    "IncomeSplitFundAllocation" => db.IncomeSplitFundAllocations.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.IncomeSplitFundAllocationEntityId == candidate.RecordId, ct).ContinueWith(task => (object?)task.Result),
                    "ExpenseTransactions" => db.ExpenseTransactions.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.ExpenseTransactionId == candidate.RecordId, ct).ContinueWith(task => (object?)task.Result),
                    _ => db.BudgetExpenses.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.BudgetExpenseId == candidate.RecordId, ct).ContinueWith(task => (object?)task.Result)
                }).ConfigureAwait(false);
                if (row is not null) rows.Add(new(candidate.TableName, candidate.RecordId!, ReadOptionalInt(Prop(row, "OrganizationId")), Text(Prop(row, "Rowversion")), (bool?)Prop(row, "IsDeleted") == true, (DateTimeOffset?)Prop(row, "LastModifiedUtc"), Serialize(row)));
            }
        var referenceTables = new[]{"Funds","BankAccounts","IncomeTypes","DonorTypes","PaymentMethods","ExpenseVendors","BudgetCategories","BudgetItems"};
        // The loop indexes by count because rows found here are appended and scanned in turn.
        // References of newly added owners are therefore also followed.
        for (var index = 0; index < rows.Count; ++index) {
            var row = rows[index];
            if (string.IsNullOrWhiteSpace(row.Record)) continue;
            using var doc = JsonDocument.Parse(row.Record);
            foreach (var field in doc.RootElement.EnumerateObject()) {
                // Only string-valued fields ending in "Id" are treated as references. Each
                // reference is assigned to the first reference table that contains it, and tables
                // already holding that id are skipped.
                if (!field.Name.EndsWith("Id", StringComparison.Ordinal) ||
                    field.Value.ValueKind != JsonValueKind.String) continue;
                var reference = field.Value.GetString();
                if (string.IsNullOrWhiteSpace(reference)) continue;
                object? owner = null;
                foreach (var table in referenceTables) {
                    if (rows.Any(existing => existing.TableName == table && existing.RecordId == reference)) continue;
                    owner = await FindReferenceAsync(db, table, reference, ct).ConfigureAwait(false);
                    if (owner is not null) { rows.Add(new(table, reference, ReadOptionalInt(Prop(owner, "OrganizationId")), Text(Prop(owner, "Rowversion")),
                        (bool?)Prop(owner, "IsDeleted") == true, (DateTimeOffset?)Prop(owner, "LastModifiedUtc"), Serialize(owner))); break; }
                }
            }
        }
        (isDraft, unlink) = EvidenceUnlink(conflict);
        // The evidence flags are read again after the rows are loaded. Dependency checks are
        // skipped only for a draft unlink.
        if (!isDraft || !unlink) await ValidateDependenciesAsync(db, state, snapshot, ct).ConfigureAwait(false);
        // The fingerprint is computed from the freshly read rows, messages, conflicts and
        // baselines and compared with the one stored on the conflict when the group was shown. Any
        // difference in local values, queued changes, evidence or added reference rows rejects
        // completion. allowChangedState skips this comparison only.
        if (allowChangedState || Fingerprint(new(rows, messages, conflicts, baselines, false)) == conflict.DataFingerprint) return state;
        throw new InvalidOperationException("Local values, queued changes, unresolved evidence, accounts or related records changed after this group was shown. Restart the review; no values, versions, queued changes or accounting facts were discarded.");
    }

    private static IReadOnlyList<FinancialConflictGroupComparison> CompareGroup(LocalState state,
        FinancialConflictGroupSnapshot snapshot) =>
        snapshot.Records.Select(remote =>
        {
            // Single requires exactly one local row per snapshot record. A duplicate or missing
            // row throws here.
            var local = state.Records.Single(row => row.TableName == remote.TableName &&
                row.RecordId == remote.RecordId);
            var localContent = CanonicalComparable(remote.TableName, Content(local.Record));
            var remoteContent = CanonicalComparable(remote.TableName, Content(remote.Record));
            return new FinancialConflictGroupComparison(remote.TableName, remote.RecordId,
                !local.Deleted, !remote.Deleted, localContent, remoteContent, [],
                local.Record, remote.Record, [
                    new(remote.TableName, remote.TableName, remote.RecordId,
                        ReadOptionalInt(Prop(local.Record, "Version")) ?? 0, remote.Version,
                        localContent, remoteContent, cacheable:false)]);
        }).ToArray();

    private static void ValidateRetiredSnapshotScope(string table, string id, string json,
        IEnumerable<FinancialConflictGroupRecord> local, FinancialConflictGroupSnapshot snapshot)
    {
        try
        {
            using var doc = JsonDocument.Parse(json ?? "{}");
            var record = doc.RootElement;
            // Any table not named here is treated as an allocation keyed by
            // IncomeSplitFundAllocationEntityId.
            var key = table switch { "Income" => "IncomeId",
                "BudgetExpenses" => "BudgetExpenseId", "ExpenseTransactions" =>
                "ExpenseTransactionId", _ => "IncomeSplitFundAllocationEntityId" };
            var versions = local.Concat(snapshot.Records).Where(row => row.TableName == table &&
                row.RecordId == id).ToArray();
            // An older version must match the organization and its own id. Each linking field must
            // also equal that field in some local or snapshot copy of the same record, so a
            // version pointing at another group, deposit, statement or account is refused.
            if (record.ValueKind != JsonValueKind.Object ||
                Text(record, "OrganizationId") != snapshot.OrganizationId ||
                Text(record, key) != id ||
                new[] { "IncomeGroupId", "ExpenseTransactionId", "IncomeId1", "IncomeId2",
                    "DepositBatchId", "ReconciledBankStatementCycleId", "BankAccountId" }
                .Any(field => !versions.Any(row => Text(row.Record, field) == Text(record, field))))
                throw new InvalidOperationException("An older pending or conflicting version refers to another group, account, deposit or statement. Review that complete accounting operation first; no versions or queued changes were discarded.");
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("A pending financial version could not be read safely. Both versions remain saved.", ex);
        }
    }

    private static async Task ValidateDependenciesAsync(CharitySyncDbContext db, LocalState state,
        FinancialConflictGroupSnapshot snapshot, CancellationToken ct, bool alwaysCheck = false)
    {
        foreach (var payload in state.Messages.Select(message => message.Payload)
            .Concat(state.Messages.Select(message => message.OriginalServerRecordJson))
            .Concat(state.Conflicts.Select(conflict => conflict.ServerRecordJson))
            .Concat(state.Conflicts.Select(conflict => conflict.OriginalServerRecordJson)))
        {
            // Only payloads tied to this group are checked. An unreadable payload counts as tied,
            // so its parse below may throw.
            if (!ReferencesGroup(payload, snapshot)) continue;
            using var doc = JsonDocument.Parse(payload!);
            foreach (var field in doc.RootElement.EnumerateObject())
                if (field.Name.EndsWith("Id", StringComparison.Ordinal) && field.Value.ValueKind == JsonValueKind.String)
                {
                    var id = field.Value.GetString();
                    // Ids that belong to the snapshot records are accepted without a lookup. Any
                    // other id must exist locally.
                    if (!string.IsNullOrWhiteSpace(id) && !snapshot.Records.Any(row => row.RecordId == id) &&
                        await FindReferenceAsync(db, id, ct).ConfigureAwait(false) is null)
                        throw new InvalidOperationException($"The pending changes reference {id}, which is not present locally. Refresh synchronization before completing the group.");
                }
        }
    }

    private static bool ReferencesGroup(string? payload, FinancialConflictGroupSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(payload)) return false;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            // Group membership matches either a direct link to a snapshot record or the group id,
            // or a shared deposit batch or statement cycle taken from the snapshot records.
            var ids = snapshot.Records.Select(row => row.RecordId).Append(snapshot.GroupId).ToHashSet(StringComparer.Ordinal);
            var externalIds = snapshot.Records.SelectMany(row => new[] { Text(row.Record, "DepositBatchId"), Text(row.Record, "ReconciledBankStatementCycleId") })
                .Where(id => !string.IsNullOrEmpty(id)).ToHashSet(StringComparer.Ordinal);
            return new[] { "IncomeGroupId", "IncomeId", "IncomeId1", "IncomeId2", "ExpenseTransactionId", "SourceRecordId" }
                .Any(name => Text(doc.RootElement, name) is { } id && ids.Contains(id)) ||
                new[] { "DepositBatchId", "BankStatementCycleId", "ReconciledBankStatementCycleId" }
                .Any(name => externalIds.Contains(Text(doc.RootElement, name)));
        }
        catch (JsonException)
        {
            // Malformed JSON is treated as referencing the group, so unreadable evidence is never
            // ignored.
            return true;
        }
    }

    /// <summary>
    /// The hash covers the serialized records, messages, conflicts, baselines and the pending flag,
    /// so reordering any of these lists also changes the fingerprint. Readers must therefore keep
    /// their ordering stable between display and completion.
    /// </summary>
    private static string Fingerprint(LocalState state) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { state.Records, state.Messages, state.Conflicts, state.Baselines, state.HasExternalPending }))));

    private static async Task<object?> FindGroupRowAsync(CharitySyncDbContext db, string table, string id, CancellationToken ct) => table switch
    {
        "Income" => await db.Incomes.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.IncomeId == id, ct).ConfigureAwait(false),
        "IncomeSplitFundAllocation" => await db.IncomeSplitFundAllocations.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.IncomeSplitFundAllocationEntityId == id, ct).ConfigureAwait(false),
        "ExpenseTransactions" => await db.ExpenseTransactions.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.ExpenseTransactionId == id, ct).ConfigureAwait(false),
        "BudgetExpenses" => await db.BudgetExpenses.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.BudgetExpenseId == id, ct).ConfigureAwait(false),
        _ => throw new InvalidOperationException("This table is not a receipt or payment.")
    };

    private static async Task<object?> FindReferenceAsync(CharitySyncDbContext db, string table, string id, CancellationToken ct) => table switch
    {
        "Funds" => await db.Funds.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.FundId == id, ct).ConfigureAwait(false),
        "BankAccounts" => await db.BankAccounts.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.BankAccountId == id, ct).ConfigureAwait(false),
        "IncomeTypes" => await db.IncomeTypes.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.IncomeTypeId == id, ct).ConfigureAwait(false),
        "DonorTypes" => await db.DonorTypes.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.DonorTypeId == id, ct).ConfigureAwait(false),
        "PaymentMethods" => await db.PaymentMethods.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.PaymentMethodId == id, ct).ConfigureAwait(false),
        "ExpenseVendors" => await db.ExpenseVendors.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.ExpenseVendorId == id, ct).ConfigureAwait(false),
        "BudgetCategories" => await db.BudgetCategories.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.BudgetCategoryId == id, ct).ConfigureAwait(false),
        "BudgetItems" => await db.BudgetItems.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.BudgetItemId == id, ct).ConfigureAwait(false),
        "DepositBatches" => await db.DepositBatches.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.DepositBatchId == id, ct).ConfigureAwait(false),
        "BankStatementCycles" => await db.BankStatementCycles.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.BankStatementCycleId == id, ct).ConfigureAwait(false),
        _ => null
    };

    /// <summary>
    /// Records are sorted by key with ordinal comparison, so the same set of records always
    /// produces the same canonical JSON regardless of snapshot order.
    /// </summary>
    private static string SnapshotJson(FinancialConflictGroupSnapshot snapshot) =>
        CanonicalJson(JsonSerializer.SerializeToElement(snapshot with
        {
            Records = snapshot.Records.OrderBy(Key, StringComparer.Ordinal).ToArray()
        }));
}
