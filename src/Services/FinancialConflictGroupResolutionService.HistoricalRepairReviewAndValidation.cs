/*
 * Builds the review a person signs before a historical repair of a receipt or payment group is
 * submitted. The reviewer's JSON proposal is parsed and checked first. The server's raw group is
 * then fetched and must list present and missing members matching the proposal exactly. Local
 * device evidence is size-checked and read, every row must still be unposted, and a fingerprint
 * binds the proposal, references, reason, raw snapshot and local state into the returned review.
 * The pending-command check runs before and after the server and local reads.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    /// <summary>
    /// First validates and captures the complete accounting proposal the reviewer saw. Unlike ordinary repair,
    /// this may target a wholly missing current old/new movement; raw server rows prove presence versus absence.
    /// </summary>
    private async Task<FinancialHistoricalRepairReview> BuildHistoricalRepairReviewAsync(
        CharitySyncDbContext db, SyncConflictEntity conflict, string member, string proposalJson, string sourceReferences, string reason, CancellationToken ct)
    {
        // Both inputs are checked before any parsing or server call. Whitespace-only text is
        // rejected, and the limits apply to the untrimmed lengths.
        if (string.IsNullOrWhiteSpace(sourceReferences) || sourceReferences.Length > 2000 || string.IsNullOrWhiteSpace(reason) || reason.Length > 1000)
        {
            throw new InvalidOperationException("Enter source-document references (up to 2,000 characters) and an audit reason (up to 1,000 characters). The app does not independently verify these documents.");
        }
        // Parsing runs first so a malformed proposal fails before the gateway is contacted.
        FinancialConflictGroupSnapshot proposal = ParseHistoricalProposal(db, conflict, proposalJson);
        await RequireNoHistoricalRepairPendingAsync(db, proposal.OrganizationId, ct).ConfigureAwait(false);
        // The server is asked about every proposed key, so the raw snapshot can show which of them
        // it still holds and which are absent.
        FinancialHistoricalRawSnapshot raw = await gateway.GetHistoricalRepairAsync(proposal.OrganizationId,
            conflict.TableName, conflict.RecordId, proposal.Kind, proposal.GroupId,
            proposal.Records.Select(row => new FinancialHistoricalRepairKey(row.TableName, row.RecordId)).ToArray(), ct).ConfigureAwait(false);
        await EnsureReviewEditorAsync(db, member, proposal.OrganizationId, ct).ConfigureAwait(false);
        // Clearing the change tracker drops entities tracked before the awaits, so the conflict
        // and the local state below are read fresh from the database.
        db.ChangeTracker.Clear();
        conflict = await RequireConflictAsync(db, conflict.SyncConflictId, ct).ConfigureAwait(false);
        // The conflict is compared with the organization taken from the proposal, which was parsed
        // from the conflict before the refresh.
        if (conflict.OrganizationId != proposal.OrganizationId)
        {
            throw new InvalidOperationException("The source conflict organization changed during review.");
        }
        ValidateHistoricalRaw(db, raw, proposal, conflict);
        // Before the local query; abort outside the endpoint's bounded scan before local EF materialization.
        await PreflightHistoricalLocalEvidenceAsync(db, proposal.OrganizationId, ct).ConfigureAwait(false);
        LocalState state = await ReadLocalAsync(db, proposal, conflict, ct, true, true, true).ConfigureAwait(false);
        await ValidateHistoricalRepairEligibilityAsync(db, state, proposal, raw, ct).ConfigureAwait(false);
        // Both earlier checks are repeated after the awaited server and local reads, so anything
        // that changed during those reads still blocks the review.
        await RequireNoHistoricalRepairPendingAsync(db, proposal.OrganizationId, ct).ConfigureAwait(false);
        await EnsureReviewEditorAsync(db, member, proposal.OrganizationId, ct).ConfigureAwait(false);
        string localFingerprint = Fingerprint(state);
        // The trimmed references and reason go into the fingerprint, and the same trimmed values
        // are stored in the review.
        string fp = RepairFingerprint(proposal.OrganizationId, member, conflict.SyncConflictId, proposalJson,
            sourceReferences.Trim(), reason.Trim(), raw, localFingerprint);
        return new FinancialHistoricalRepairReview(proposal.OrganizationId, member, conflict.SyncConflictId,
            proposal.Kind, proposal.GroupId, proposalJson, sourceReferences.Trim(), reason.Trim(), fp,
            RepairGuidance, proposal.Records.Select(row => HistoricalRepairRecord(row, raw)).ToArray(), Total(proposal.Records),
            AllocationCount(proposal.Records), raw.Records.Count, raw.MissingRecords.Count, true,
            false, null, SafeHistoricalTotal(raw.Records))
        { Proposal = proposal, RawSnapshot = raw, LocalFingerprint = localFingerprint };
    }

    private static FinancialConflictGroupSnapshot ParseHistoricalProposal(CharitySyncDbContext db, SyncConflictEntity conflict, string json)
    {
        // The limit is 512 × 1024 = 524,288 UTF-8 bytes, so multi-byte characters count more than
        // once.
        if (string.IsNullOrWhiteSpace(json) || System.Text.Encoding.UTF8.GetByteCount(json) > 512 * 1024)
        {
            throw new InvalidOperationException("Provide one complete original proposal JSON object within 512 KiB. No partial allocation list is accepted.");
        }
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException ex) { throw new InvalidOperationException("The source-backed proposal is unreadable JSON. Nothing was submitted.", ex); }
        using JsonDocument keep = doc;
        JsonElement root = doc.RootElement;
        // The root must be an object with no repeated names and only the three allowed properties.
        // The group kind must be Receipt or Payment, and the records array must hold 1 to 100
        // entries.
        if (root.ValueKind != JsonValueKind.Object || HasDuplicatePropertyNames(root)
            || root.EnumerateObject().Any(field => field.Name is not ("groupKind" or "groupId" or "records"))
            || Text(root, "groupKind") is not ("Receipt" or "Payment")
            || string.IsNullOrWhiteSpace(Text(root, "groupId"))
            || Property(root, "records") is not { ValueKind: JsonValueKind.Array } records
            || records.GetArrayLength() is < 1 or > 100)
        {
            throw new InvalidOperationException("The proposal must contain exactly groupKind, groupId and the complete records array (up to 100 accounting records).");
        }
        List<FinancialConflictGroupRecord> parsed = [];
        foreach (JsonElement repairRow in records.EnumerateArray())
        {
            if (repairRow.ValueKind != JsonValueKind.Object
                || repairRow.EnumerateObject().Any(field => field.Name is not ("tableName" or "recordId" or "record")))
            {
                throw new InvalidOperationException("Each source entry must contain tableName, recordId and its complete original record object.");
            }
            string table = Text(repairRow, "tableName") ?? string.Empty;
            string id = Text(repairRow, "recordId") ?? string.Empty;
            JsonElement record = Property(repairRow, "record");
            RequireEvidenceRow(table, id, record, conflict.OrganizationId);
            // The record must be an object, and the record id must be 1 to 128 characters long.
            if (record.ValueKind != JsonValueKind.Object || id.Length is < 1 or > 128)
            {
                throw new InvalidOperationException("Every source entry needs its original stable identity and organization.");
            }
            // Single throws if no mapped entity type, or more than one, uses this table name.
            IEntityType entityType = db.Model.GetEntityTypes().Single(item => item.GetTableName() == table);
            // Only properties backed by a CLR property are accepted, and names match
            // case-insensitively.
            HashSet<string> allowed = entityType.GetProperties().Where(item => item.PropertyInfo != null).Select(item => item.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The record may hold no unknown fields, and every allowed field outside Metadata must
            // be present. A field whose value is null or false must still appear explicitly.
            if (record.EnumerateObject().Any(field => !allowed.Contains(field.Name))
                || allowed.Except(Metadata).Any(name => Property(record, name).ValueKind == JsonValueKind.Undefined))
            {
                throw new InvalidOperationException("Include every original persisted business field explicitly, including null/false values; unknown or omitted source fields are not inferred.");
            }
            // Clone gives the stored element its own copy, independent of the document disposed at
            // method exit.
            parsed.Add(new FinancialConflictGroupRecord(table, id, record.Clone()));
        }
        // Schema version 3 matches the version the raw server snapshot must report.
        FinancialConflictGroupSnapshot proposal = new(
            3, conflict.OrganizationId, Text(root, "groupKind")!, Text(root, "groupId")!,
            new string('a', 64), true, parsed);
        // Any deleted row rejects the whole proposal. An allocation amount that cannot be read is
        // passed to TryTotal as -1.
        if (parsed.Any(Deleted) || !FinancialCorrectionSourcePicker.TryTotal(parsed.Where(IsAllocation).Select(row => TryMoney(row.Record, "Amount", out decimal value) ? value : decimal.MinusOne), out _))
        {
            throw new InvalidOperationException("Deleted source records, invalid monetary totals and resurrection proposals need a separate administrator correction workflow.");
        }
        // Validation runs on a copy whose records went through RepairValidationRecord, while the
        // returned proposal keeps the records exactly as submitted.
        ValidateSnapshot(proposal with { Records = parsed.Select(row => row with { Record = RepairValidationRecord(row.Record) }).ToArray() }, conflict, false);
        return proposal;
    }

    private static void ValidateHistoricalRaw(CharitySyncDbContext db, FinancialHistoricalRawSnapshot raw, FinancialConflictGroupSnapshot proposal, SyncConflictEntity conflict)
    {
        // The raw snapshot must be marked incomplete and repair-review, and its fingerprint must
        // be 64 hex digits. Present and missing lists each need 1 to 100 entries and together at
        // most 100; for example, 60 present and 41 missing is rejected.
        if (raw.SchemaVersion != 3 || raw.OrganizationId != proposal.OrganizationId || raw.Kind != proposal.Kind
            || raw.GroupId != proposal.GroupId || raw.Complete || !raw.RepairReview || raw.Fingerprint?.Length != 64
            || !raw.Fingerprint.All(Uri.IsHexDigit) || raw.Records == null || raw.MissingRecords == null
            || raw.Records.Count is < 1 or > 100 || raw.MissingRecords.Count is < 1 or > 100
            || raw.Records.Count + raw.MissingRecords.Count > 100
            || raw.Records.Any(row => row == null) || raw.MissingRecords.Any(row => row == null)
            || System.Text.Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(raw)) > 512 * 1024)
        {
            throw new InvalidOperationException("An explicitly marked incomplete historical server group with identified absences is required. No ordinary snapshot is repair proof.");
        }
        string[] rowKeys = raw.Records.Select(Key).ToArray();
        string[] missingKeys = raw.MissingRecords.Select(row => row.TableName + "/" + row.RecordId).ToArray();
        // The conflict's own record must be present. No key may repeat across the two lists, and
        // their union must equal the proposal keys; for example, present A and B with missing C
        // demands a proposal of exactly A, B and C.
        if (!rowKeys.Contains(conflict.TableName + "/" + conflict.RecordId, StringComparer.Ordinal)
            || rowKeys.Concat(missingKeys).Distinct(StringComparer.Ordinal).Count() != rowKeys.Length + missingKeys.Length
            || !rowKeys.Concat(missingKeys).Order(StringComparer.Ordinal).SequenceEqual(proposal.Records.Select(Key).Order(StringComparer.Ordinal)))
        {
            throw new InvalidOperationException("The complete proposal must preserve every present canonical record and explicitly identify every proven missing member. Moved/missing anchor records are not repaired here.");
        }
        foreach (FinancialConflictGroupRecord row in raw.Records)
        {
            RequireEvidenceRow(row.TableName, row.RecordId, row.Record, proposal.OrganizationId);
            // Each present row must be undeleted, carry an integer Version of at least 1, and have
            // business JSON identical to its proposal row. The loop lets only such rows through.
            if (!Deleted(row) && Property(row.Record, "Version") is { ValueKind: JsonValueKind.Number } version
                && version.TryGetInt32(out int value) && value >= 1
                && BusinessJson(db, row) == BusinessJson(db, proposal.Records.Single(item => Key(item) == Key(row))))
            {
                continue;
            }
            throw new InvalidOperationException("A present server record is deleted, lacks current version evidence or its business values were changed. Historical repair only restores proven missing members.");
        }
    }

    private static async Task ValidateHistoricalRepairEligibilityAsync(
        CharitySyncDbContext db, LocalState state, FinancialConflictGroupSnapshot proposal, FinancialHistoricalRawSnapshot raw, CancellationToken ct)
    {
        // A queued local operation that touches records outside this group blocks the repair.
        if (state.HasExternalPending)
        {
            throw new InvalidOperationException("A related queued operation is outside this complete group. Review that operation first; no source repair was submitted.");
        }
        foreach (FinancialConflictGroupRecord row in proposal.Records.Concat(raw.Records).Concat(state.Records))
        {
            // Proposed, server-present and local rows are all checked. Each must be undeleted, not
            // cleared, and have no deposit date, deposit batch or reconciliation data; for
            // example, an ExpenseTransactions row with ApprovalStatus "Approved" throws.
            if (!Deleted(row) && Property(row.Record, "Cleared").ValueKind != JsonValueKind.True
                && string.IsNullOrEmpty(Text(row.Record, "DepositDate"))
                && string.IsNullOrEmpty(Text(row.Record, "DepositBatchId"))
                && string.IsNullOrEmpty(Text(row.Record, "ReconciledBankStatementCycleId"))
                && Property(row.Record, "ReconciledAtUtc").ValueKind != JsonValueKind.Number
                && (row.TableName != "ExpenseTransactions" || Text(row.Record, "ApprovalStatus") is null or ("" or "Draft")))
            {
                continue;
            }
            throw new InvalidOperationException("Initial historical repair is limited to unposted, uncleared receipts and draft payments in open periods. Posted/deleted history requires its accounting correction workflow.");
        }
        // Dependencies are validated twice: once for the proposed records and once for the
        // server's present records in place of them.
        await ValidateDependenciesAsync(db, state, proposal, ct, true).ConfigureAwait(false);
        await ValidateDependenciesAsync(db, state, proposal with { Records = raw.Records }, ct, true).ConfigureAwait(false);
    }

    /// <summary>Rejects before ToArray materialization, where over size is still outside the endpoint bound.</summary>
    private static async Task PreflightHistoricalLocalEvidenceAsync(CharitySyncDbContext db, string org, CancellationToken ct)
    {
        // The long casts keep the sums from overflowing int. Lengths are UTF-16 character counts,
        // not bytes.
        long queue = await db.SyncOutboxMessages.Where(row => row.OrganizationId == org && row.ProcessedUtc == null)
            .SumAsync(row => ((long)(row.PayloadJson ?? "").Length) + (row.OriginalServerRecordJson ?? "").Length, ct).ConfigureAwait(false);
        long conflicts = await db.SyncConflicts.Where(row => row.OrganizationId == org && row.ResolvedUtc == null)
            .SumAsync(row => (long)row.LocalRecordJson.Length + (row.ServerRecordJson ?? "").Length + (row.OriginalServerRecordJson ?? "").Length, ct).ConfigureAwait(false);
        // The limit is 4,194,304 characters across both tables; for example, 3,000,000 queued plus
        // 1,200,000 conflict characters gives 4,200,000 and throws.
        if (queue + conflicts > 4194304L)
        {
            throw new InvalidOperationException("The retained device evidence exceeds the safe source-repair review limit. Keep the source database for a smaller administrator review.");
        }
    }

    private static Task RequireNoHistoricalRepairPendingAsync(CharitySyncDbContext db, string org, CancellationToken ct) =>
        RequireNoHistoricalRepairPendingCoreAsync(db, org, ct);

    private static async Task RequireNoHistoricalRepairPendingCoreAsync(CharitySyncDbContext db, string org, CancellationToken ct)
    {
        // Any uncompleted command for the organization blocks the repair, whatever its kind or
        // member.
        if (await db.FinancialGroupCommands.AsNoTracking().AnyAsync(row => row.OrganizationId == org && row.CompletedUtc == null, ct).ConfigureAwait(false))
        {
            throw new InvalidOperationException("An existing financial operation still has an uncertain outcome. Confirm its exact saved request first; historical repair cannot replace it or a pending accounting-period operation.");
        }
    }

    private static async Task<FinancialGroupCommandEntity?> ReadOwnHistoricalRepairAsync(CharitySyncDbContext db, SyncConflictEntity conflict, string member, CancellationToken ct)
    {
        // The command's conflict id is the repair prefix joined to the conflict id, and the query
        // is limited to this member's uncompleted commands.
        IQueryable<FinancialGroupCommandEntity> query = db.FinancialGroupCommands.AsNoTracking().Where(row =>
            row.OrganizationId == conflict.OrganizationId && row.MemberId == member &&
            row.ConflictId == HistoricalRepairPrefix + conflict.SyncConflictId && row.CompletedUtc == null);
        // The stored sizes are summed in the database before any row is loaded, so an oversized
        // request fails without being materialized. The bound is 2,097,152 characters.
        if (await query.SumAsync(row => (long)row.PayloadJson.Length + row.LocalFingerprint.Length + (row.ServerResponseJson ?? "").Length, ct).ConfigureAwait(false) > 2097152L)
        {
            throw new InvalidOperationException("The retained repair request exceeds its safe recovery bound. Keep its exact original evidence for manual review.");
        }
        // Returns null when no matching command exists. SingleOrDefault throws if more than one
        // matches.
        return await query.SingleOrDefaultAsync(ct).ConfigureAwait(false);
    }

    /// <summary>One proposed row as the review shows it, beside the server's current copy when the server holds it.</summary>
    private static FinancialHistoricalRepairRecord HistoricalRepairRecord(FinancialConflictGroupRecord row, FinancialHistoricalRawSnapshot raw) =>
        raw.Records.FirstOrDefault(item => Key(item) == Key(row)) is { } current
            ? new(row.TableName, row.RecordId, true, row.Record.GetRawText(), current.Record.GetRawText())
            : new(row.TableName, row.RecordId, false, row.Record.GetRawText());
}
