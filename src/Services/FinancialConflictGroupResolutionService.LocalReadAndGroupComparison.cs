/*
 * Reads this device's side of a conflicted receipt or payment group and sets it against the server
 * snapshot. ReadLocalAsync loads the local copy of each server record through FindGroupRowAsync
 * and adds the group's local-only rows. It then gathers the unsent outbox messages, open conflicts
 * and server baselines for those keys and checks their saved payloads with
 * ValidateDependenciesAsync. CompareGroup builds a three-way comparison per server record from
 * that state, and Fingerprint hashes it so two reads of the same database state give the same
 * value. The remaining helpers filter archived tombstones, describe membership, check older
 * versions' scope and render a sorted snapshot.
 */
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
    /// <summary>
    /// A local row is archived local-only history only when it is a tombstone (per Deleted),
    /// Firebase holds nothing under its key, and no unsent message or open conflict names it;
    /// message and conflict keys are built as "TableName/RecordId" and must equal Key(row) exactly.
    /// </summary>
    private static bool IsArchivedLocalOnly(LocalState state,
        FinancialConflictGroupSnapshot server, FinancialConflictGroupRecord row) =>
        Deleted(row) &&
        !server.Records.Any(remote => Key(remote) == Key(row)) &&
        !state.Messages.Any(message => $"{message.TableName}/{message.RecordId}" == Key(row)) &&
        !state.Conflicts.Any(conflict => $"{conflict.TableName}/{conflict.RecordId}" ==
            Key(row));

    /// <summary>
    /// Keeps the order of state.Records, which ReadLocalAsync builds deterministically, and drops
    /// only the archived local-only tombstones.
    /// </summary>
    private static IReadOnlyList<FinancialConflictGroupRecord> LocalProposalRecords(
        LocalState state, FinancialConflictGroupSnapshot server) =>
        state.Records.Where(row => !IsArchivedLocalOnly(state, server, row)).ToArray();

    /// <summary>
    /// Counts are made by key. For example, local {Income/a, Income/b deleted} against Firebase
    /// {Income/a, Income/c} gives 1 local-only, 1 Firebase-only and 1 tombstone.
    /// </summary>
    private static string DescribeMembership(
        IReadOnlyList<FinancialConflictGroupRecord> local,
        IReadOnlyList<FinancialConflictGroupRecord> remote)
    {
        var localOnly = local.Count(row => !remote.Any(other => Key(other) == Key(row)));
        var remoteOnly = remote.Count(row => !local.Any(other => Key(other) == Key(row)));
        // Tombstones are counted over every local row, including ones Firebase also holds, so this
        // number can overlap the local-only count.
        var tombstones = local.Count(Deleted);
        return $"Allocation membership: {localOnly} local-only record(s), {remoteOnly} Firebase-only record(s), {tombstones} explicit local tombstone(s). " +
               "Use Firebase may retire reviewed unsent local-only creations into audit-retained local history; it never deletes Firebase records. " +
               "Use local includes additions and explicit tombstones only. A missing Firebase sibling is not a deletion instruction; download or restore it before choosing local. No fields or amounts are inferred.";
    }

    /// <summary>
    /// Reads this device's side of a complete group: the local copy of every server record, the
    /// local rows of the same receipt or payment the server does not hold yet, and the unsent
    /// messages, open conflicts and server baselines of those rows, in a stable order so that a
    /// review and its later acceptance fingerprint the same state.
    /// </summary>
    private static async Task<LocalState> ReadLocalAsync(CharitySyncDbContext db, FinancialConflictGroupSnapshot snapshot,
        SyncConflictEntity conflict, CancellationToken ct,
        bool allowLinks = false, bool allowReplacementLink = false, bool requireAllAllocations = true)
    {
        // Server records come first in snapshot order, then local-only additions in id order, so
        // the same database state always yields the same list for fingerprinting.
        var rows = new List<FinancialConflictGroupRecord>();
        foreach (var record in snapshot.Records)
        {
            var row = await FindGroupRowAsync(db, record.TableName, record.RecordId, ct).ConfigureAwait(false);
            // With requireAllAllocations set, a live server record missing locally stops the read.
            // A missing server tombstone is skipped, as is every missing row when the flag is off.
            if (row is null && requireAllAllocations && !Deleted(record))
                throw new InvalidOperationException($"{record.TableName}/{record.RecordId} is no longer available locally. Synchronize again before completing the conflict.");
            if (row is null) continue;
            // The local copy keeps the server record's table name and id, so Key matches between
            // the two sides.
            var local = new FinancialConflictGroupRecord(record.TableName, record.RecordId, LocalJson(db, row));
            // A row the server holds in this group but that this device has moved to another
            // receipt or payment is a replacement link; only the acceptance read may carry it.
            if (!allowReplacementLink && GroupLink(local) is { } link && GroupLink(record) is { } serverLink && link != serverLink)
                throw new InvalidOperationException($"{Key(local)} belongs to another transaction on this device. Review that transaction first; both versions remain saved.");
            rows.Add(local);
        }
        // Local allocations of the same group that Firebase does not hold yet.
        var groupIncomeIds = rows.Where(row => row.TableName == "Income").Select(row => row.RecordId).ToList();
        // Any kind other than "Receipt" is read as a payment whose lines are BudgetExpenses joined
        // by ExpenseTransactionId.
        if (snapshot.Kind == "Receipt")
        {
            // Global query filters are bypassed, so rows those filters would hide still count as
            // members of the group.
            foreach (var income in await db.Incomes.IgnoreQueryFilters().Where(row => row.OrganizationId == snapshot.OrganizationId && row.IncomeGroupId == snapshot.GroupId).OrderBy(row => row.IncomeId).ToListAsync(ct).ConfigureAwait(false))
                if (!rows.Any(row => row.TableName == "Income" && row.RecordId == income.IncomeId))
                {
                    rows.Add(new("Income", income.IncomeId, LocalJson(db, income)));
                    groupIncomeIds.Add(income.IncomeId);
                }
            // Legacy split rows link the receipt's incomes; the review refuses them unless they are
            // part of the server group, the acceptance read carries them as they are.
            foreach (var split in await db.IncomeSplitFundAllocations.IgnoreQueryFilters().Where(row => row.OrganizationId == snapshot.OrganizationId && (groupIncomeIds.Contains(row.IncomeId1) || (row.IncomeId2 != null && groupIncomeIds.Contains(row.IncomeId2)))).OrderBy(row => row.IncomeSplitFundAllocationEntityId).ToListAsync(ct).ConfigureAwait(false))
            {
                // Splits already added as server records are not added twice.
                if (rows.Any(row => row.TableName == "IncomeSplitFundAllocation" && row.RecordId == split.IncomeSplitFundAllocationEntityId)) continue;
                // Without allowLinks, any split outside the server group stops the read before it
                // is added.
                if (!allowLinks) throw new InvalidOperationException("A local split links this receipt to records outside the complete Firebase transaction. Synchronize or review the split first; both versions remain saved.");
                rows.Add(new("IncomeSplitFundAllocation", split.IncomeSplitFundAllocationEntityId, LocalJson(db, split)));
            }
        }
        else
        {
            foreach (var line in await db.BudgetExpenses.IgnoreQueryFilters().Where(row => row.OrganizationId == snapshot.OrganizationId && row.ExpenseTransactionId == snapshot.GroupId).OrderBy(row => row.BudgetExpenseId).ToListAsync(ct).ConfigureAwait(false))
                if (!rows.Any(row => row.TableName == "BudgetExpenses" && row.RecordId == line.BudgetExpenseId))
                    rows.Add(new("BudgetExpenses", line.BudgetExpenseId, LocalJson(db, line)));
        }
        // The conflict's own key is added even when it is not a group row, so its messages,
        // conflicts and baselines are read too.
        var keys = rows.Select(Key).Append(conflict.TableName + "/" + conflict.RecordId).ToHashSet(StringComparer.Ordinal);
        // Table names are the text before the first '/'. They only narrow the database query; the
        // exact key test runs in memory on the results.
        var tables = keys.Select(key => key[..key.IndexOf('/')]).Distinct().ToArray();
        // Only unprocessed messages are read, ordered by time and then by id so equal timestamps
        // still sort the same way each time.
        var messages = (await db.SyncOutboxMessages.Where(row => row.OrganizationId == snapshot.OrganizationId && row.ProcessedUtc == null && tables.Contains(row.TableName))
                .OrderBy(row => row.OccurredUtc).ThenBy(row => row.SyncOutboxMessageId).ToListAsync(ct).ConfigureAwait(false))
            .Where(row => keys.Contains(row.TableName + "/" + row.RecordId)).ToList();
        // Only unresolved conflicts are read, with the same tie-breaking order by id.
        var conflicts = (await db.SyncConflicts.Where(row => row.OrganizationId == snapshot.OrganizationId && row.ResolvedUtc == null && tables.Contains(row.TableName))
                .OrderBy(row => row.DetectedUtc).ThenBy(row => row.SyncConflictId).ToListAsync(ct).ConfigureAwait(false))
            .Where(row => keys.Contains(row.TableName + "/" + row.RecordId)).ToList();
        var baselines = (await db.SyncServerBaselines.Where(row => row.OrganizationId == snapshot.OrganizationId && tables.Contains(row.TableName))
                .OrderBy(row => row.TableName).ThenBy(row => row.RecordId).ToListAsync(ct).ConfigureAwait(false))
            .Where(row => keys.Contains(row.TableName + "/" + row.RecordId)).ToList();
        var state = new LocalState(rows, messages, conflicts, baselines);
        // Validation runs before the state is returned, so a caller never receives a state whose
        // group payloads name a reference missing locally.
        await ValidateDependenciesAsync(db, state, snapshot, ct).ConfigureAwait(false);
        return state;

        // Only Income and BudgetExpenses carry a group link here; other tables give null and never
        // trip the replacement-link check.
        static string? GroupLink(FinancialConflictGroupRecord row) => row.TableName switch
        {
            "Income" => Text(row.Record, "IncomeGroupId"),
            "BudgetExpenses" => Text(row.Record, "ExpenseTransactionId"),
            _ => null
        };
    }

    /// <summary>The mapped values of a local row, under the names its server record uses.</summary>
    private static JsonElement LocalJson(CharitySyncDbContext db, object row) =>
        JsonSerializer.SerializeToElement(db.Entry(row).Properties.Where(property => !property.Metadata.IsShadowProperty())
            .ToDictionary(property => property.Metadata.Name, property => property.CurrentValue));

    /// <summary>
    /// One three-way comparison per server record: the retained original (the server baseline,
    /// else the conflict's original evidence), this device's copy and Firebase's current copy.
    /// </summary>
    private static IReadOnlyList<FinancialConflictGroupComparison> CompareGroup(LocalState state,
        FinancialConflictGroupSnapshot snapshot) =>
        snapshot.Records.Select(remote =>
        {
            // Finds the local copy by key; when there is none, the local side passes as an empty
            // string.
            var local = state.Records.SingleOrDefault(row => Key(row) == Key(remote));
            // The original falls back from the baseline to the conflict's retained original and
            // then to an empty string, and the version from the baseline to the conflict to null.
            var baseline = state.Baselines.FirstOrDefault(row => row.TableName == remote.TableName && row.RecordId == remote.RecordId);
            var conflict = state.Conflicts.FirstOrDefault(row => row.TableName == remote.TableName && row.RecordId == remote.RecordId);
            return new FinancialConflictGroupComparison(remote.TableName, remote.RecordId, SyncThreeWayComparison.Compare(
                remote.TableName, remote.RecordId, snapshot.OrganizationId,
                baseline?.ServerRecordJson ?? conflict?.OriginalServerRecordJson ?? string.Empty,
                baseline?.Version ?? conflict?.OriginalServerVersion,
                local?.Record.GetRawText() ?? string.Empty, remote.Record.GetRawText()));
        }).ToArray();

    /// <summary>
    /// An older saved version passes only when it is a JSON object of this organization with the
    /// given id, and each listed link field equals that field in at least one local or server
    /// version of the same record. For example, an older BankAccountId "b1" fails when both current
    /// versions carry "b2".
    /// </summary>
    private static void ValidateRetiredSnapshotScope(string table, string id, string json,
        IEnumerable<FinancialConflictGroupRecord> local, FinancialConflictGroupSnapshot snapshot)
    {
        try
        {
            using var doc = JsonDocument.Parse(json ?? "{}");
            var record = doc.RootElement;
            // Any table other than the three named is read with the split's id field.
            var key = table switch { "Income" => "IncomeId",
                "BudgetExpenses" => "BudgetExpenseId", "ExpenseTransactions" =>
                "ExpenseTransactionId", _ => "IncomeSplitFundAllocationEntityId" };
            var versions = local.Concat(snapshot.Records).Where(row => row.TableName == table &&
                row.RecordId == id).ToArray();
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
            // Parse failures become InvalidOperationException, with the JSON error kept as the
            // inner exception.
            throw new InvalidOperationException("A pending financial version could not be read safely. Both versions remain saved.", ex);
        }
    }

    /// <summary>The reference fields a financial record carries and the tables that hold them.</summary>
    private static readonly Dictionary<string, string> ReferenceTables = new(StringComparer.Ordinal)
    {
        ["FundId"] = "Funds", ["EnteredFundId"] = "Funds", ["SelectedFundId"] = "Funds", ["BankAccountId"] = "BankAccounts",
        ["IncomeTypeId"] = "IncomeTypes", ["DonorTypeId"] = "DonorTypes", ["PaymentMethodId"] = "PaymentMethods",
        ["ExpenseVendorId"] = "ExpenseVendors", ["BudgetCategoryId"] = "BudgetCategories", ["BudgetItemId"] = "BudgetItems",
        ["DepositBatchId"] = "DepositBatches", ["ReconciledBankStatementCycleId"] = "BankStatementCycles"
    };

    /// <summary>
    /// Checks outgoing payloads, the originals saved with messages, and both server copies saved
    /// with conflicts. Each non-empty string id in a field listed in ReferenceTables must be a
    /// snapshot record id or exist in its local table, or the check throws.
    /// </summary>
    private static async Task ValidateDependenciesAsync(CharitySyncDbContext db, LocalState state,
        FinancialConflictGroupSnapshot snapshot, CancellationToken ct, bool alwaysCheck = false)
    {
        foreach (var payload in state.Messages.Select(message => message.PayloadJson)
            .Concat(state.Messages.Select(message => message.OriginalServerRecordJson))
            .Concat(state.Conflicts.Select(conflict => conflict.ServerRecordJson))
            .Concat(state.Conflicts.Select(conflict => conflict.OriginalServerRecordJson)))
        {
            // Only payloads tied to this group are checked, or every saved payload when asked to
            // always check. An unreadable payload counts as tied, so its parse below may throw.
            if (string.IsNullOrWhiteSpace(payload) || (!alwaysCheck && !ReferencesGroup(payload, snapshot))) continue;
            using var doc = JsonDocument.Parse(payload!);
            // Only string values are checked; null, numeric and object values of reference fields
            // are passed over.
            foreach (var field in doc.RootElement.EnumerateObject())
                if (ReferenceTables.TryGetValue(field.Name, out var table) && field.Value.ValueKind == JsonValueKind.String)
                {
                    var id = field.Value.GetString();
                    // The snapshot test matches the record id alone, in any table, so an id served
                    // by the group itself needs no local row.
                    if (!string.IsNullOrWhiteSpace(id) && !snapshot.Records.Any(row => row.RecordId == id) &&
                        await FindReferenceAsync(db, table, id, ct).ConfigureAwait(false) is null)
                        throw new InvalidOperationException($"The pending changes reference {id}, which is not present locally. Refresh synchronization before completing the group.");
                }
        }
    }

    /// <summary>
    /// A payload is tied to the group when an id field holds a group record id or the group id, or
    /// a deposit or statement field holds a deposit batch or statement cycle id carried by a server
    /// record. For example, {"IncomeId":"i7"} is tied when the snapshot holds Income/i7.
    /// </summary>
    private static bool ReferencesGroup(string? payload, FinancialConflictGroupSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(payload)) return false;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var ids = snapshot.Records.Select(row => row.RecordId).Append(snapshot.GroupId).ToHashSet(StringComparer.Ordinal);
            // Empty ids are left out, so a blank deposit or statement field never ties a payload
            // to the group.
            var externalIds = snapshot.Records.SelectMany(row => new[] { Text(row.Record, "DepositBatchId"), Text(row.Record, "ReconciledBankStatementCycleId") })
                .Where(id => !string.IsNullOrEmpty(id)).ToHashSet(StringComparer.Ordinal);
            return new[] { "IncomeGroupId", "IncomeId", "IncomeId1", "IncomeId2", "ExpenseTransactionId", "SourceRecordId" }
                .Any(name => Text(doc.RootElement, name) is { } id && ids.Contains(id)) ||
                new[] { "DepositBatchId", "BankStatementCycleId", "ReconciledBankStatementCycleId" }
                .Any(name => externalIds.Contains(Text(doc.RootElement, name)));
        }
        catch (JsonException)
        {
            // Unreadable JSON counts as tied, so ValidateDependenciesAsync goes on to parse it and
            // its JsonException reaches the caller.
            return true;
        }
    }

    /// <summary>
    /// Hashes the JSON of the records, messages, conflicts, baselines and the external-pending flag
    /// with SHA-256 as uppercase hex; any change in a value or in the order ReadLocalAsync gives
    /// changes the result.
    /// </summary>
    private static string Fingerprint(LocalState state) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { state.Records, state.Messages, state.Conflicts, state.Baselines, state.HasExternalPending }))));

    /// <summary>
    /// Only the four group tables are accepted. Any other name throws instead of returning null,
    /// and a duplicated id makes SingleOrDefaultAsync throw.
    /// </summary>
    private static async Task<object?> FindGroupRowAsync(CharitySyncDbContext db, string table, string id, CancellationToken ct) => table switch
    {
        "Income" => await db.Incomes.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.IncomeId == id, ct).ConfigureAwait(false),
        "IncomeSplitFundAllocation" => await db.IncomeSplitFundAllocations.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.IncomeSplitFundAllocationEntityId == id, ct).ConfigureAwait(false),
        "ExpenseTransactions" => await db.ExpenseTransactions.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.ExpenseTransactionId == id, ct).ConfigureAwait(false),
        "BudgetExpenses" => await db.BudgetExpenses.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.BudgetExpenseId == id, ct).ConfigureAwait(false),
        _ => throw new InvalidOperationException("This table is not a receipt or payment.")
    };

    /// <summary>
    /// Unlike FindGroupRowAsync, an unknown table gives null, which ValidateDependenciesAsync
    /// treats as a missing reference; each table in ReferenceTables has its own branch.
    /// </summary>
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
    /// Records are sorted by key with ordinal comparison before canonicalization, so two snapshots
    /// that differ only in record order render the same text.
    /// </summary>
    private static string SnapshotJson(FinancialConflictGroupSnapshot snapshot) =>
        CanonicalJson(JsonSerializer.SerializeToElement(snapshot with
        {
            Records = snapshot.Records.OrderBy(Key, StringComparer.Ordinal).ToArray()
        }));
}
