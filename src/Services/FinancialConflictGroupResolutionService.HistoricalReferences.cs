/*
 * Builds and reloads reviews that restore missing historical label records still referenced by
 * surviving receipt or payment records. A fresh review parses the reviewer's JSON proposal,
 * fetches the server snapshot of the source group and its targets, checks it against the conflict
 * and proposal, and hashes it with a fingerprint of this device's local state. A saved,
 * uncompleted command is read back under a size bound and becomes a review only if its stored
 * payload, proposal and snapshot still agree. Both paths run ParseReferenceProposal and
 * ValidateReferenceSource, so the same rules hold for new and saved requests.
 */
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService
{
    /// <summary>
    /// The returned hash covers the snapshot, local fingerprint, actor, conflict id, raw proposal
    /// and trimmed notes, so a change to any of these gives a different hash.
    /// </summary>
    async Task<FinancialHistoricalReferenceReview> BuildReferenceReviewAsync(CharitySyncDbContext db, SyncConflictEntity conflict, string member, string json, string sources, string reason, CancellationToken ct)
    {
        // Lengths are checked before trimming, so a 2,000-character value padded with spaces
        // passes and is stored shorter.
        if (string.IsNullOrWhiteSpace(sources) || sources.Length > 2000 || string.IsNullOrWhiteSpace(reason) || reason.Length > 1000)
            throw new InvalidOperationException("Enter source references up to 2,000 characters and an audit reason up to 1,000 characters.");
        var proposal = ParseReferenceProposal(conflict, json);
        // The pending-repair and editor checks run before the remote snapshot call and again after
        // the local reads, so a repair queued or editor right lost while those awaits ran still
        // stops the review.
        await RequireNoHistoricalRepairPendingAsync(db, conflict.OrganizationId, ct).ConfigureAwait(false);
        var snapshot = await gateway.GetHistoricalReferencesAsync(conflict.OrganizationId, conflict.TableName, conflict.RecordId, proposal.Kind, proposal.GroupId, proposal.References.Select(row => new FinancialHistoricalRepairKey(row.TableName, row.RecordId)).ToArray(), ct).ConfigureAwait(false);
        await EnsureReviewEditorAsync(db, member, conflict.OrganizationId, ct).ConfigureAwait(false);
        // Clearing tracked entities makes the conflict reload and the local fingerprint read
        // current database values instead of copies tracked before the remote call.
        db.ChangeTracker.Clear();
        conflict = await RequireConflictAsync(db, conflict.SyncConflictId, ct).ConfigureAwait(false);
        ValidateReferenceSource(snapshot, conflict, proposal.Kind, proposal.GroupId, proposal.References);
        var local = await ReferenceLocalFingerprintAsync(db, conflict, snapshot, proposal.References, ct).ConfigureAwait(false);
        await RequireNoHistoricalRepairPendingAsync(db, conflict.OrganizationId, ct).ConfigureAwait(false);
        await EnsureReviewEditorAsync(db, member, conflict.OrganizationId, ct).ConfigureAwait(false);
        // For example, three proposed targets with zero existing and three missing gives true; one
        // existing target gives false and selects the warning text below.
        var exact = snapshot.ReferenceRecords.Count == 0 && snapshot.MissingReferences.Count == proposal.References.Count;
        var guidance = exact ? ReferenceGuidance : "A target reference already exists on the server (active or archived). It will not be overwritten, reactivated or recreated. Synchronize and review that exact identity separately. Restore only missing original-ID, same-organization historical labels as archived, reference-only records. This never activates funds/accounts/vendors/categories, changes money, creates a donor/login or changes an existing reference. Source references are reviewer assertions, not app-verified documents. All device records, queues, conflicts, baselines and original evidence remain unchanged.";
        return new(snapshot.OrganizationId, member, conflict.SyncConflictId, snapshot.Kind, snapshot.GroupId, json, sources.Trim(), reason.Trim(), HashHistorical(JsonSerializer.Serialize(new { snapshot, local, actor = member, syncConflictId = conflict.SyncConflictId, proposal = json, sources = sources.Trim(), reason = reason.Trim() })), guidance, ReferenceProtectionSummary(snapshot), proposal.References.Select(row => new FinancialHistoricalReferenceRecord(row.TableName, row.RecordId, row.Record.GetRawText())).ToArray(), exact, false, null) { Snapshot = snapshot, ProposedReferences = proposal.References, LocalFingerprint = local };
    }

    /// <summary>
    /// Validates the proposal shape and every label record strictly; anything outside the allowed
    /// names, tables, fields or counts throws rather than being ignored.
    /// </summary>
    static (string Kind, string GroupId, IReadOnlyList<FinancialConflictGroupRecord> References) ParseReferenceProposal(SyncConflictEntity conflict, string json)
    {
        // The bound is in UTF-8 bytes, 512 × 1024 = 524,288, not characters.
        if (string.IsNullOrWhiteSpace(json) || System.Text.Encoding.UTF8.GetByteCount(json) > 512 * 1024)
            throw new InvalidOperationException("The complete historical-reference proposal must fit within 512 KiB.");
        JsonDocument document;
        try { document = JsonDocument.Parse(json); }
        catch (JsonException ex) { throw new InvalidOperationException("The historical-reference proposal is unreadable JSON.", ex); }
        // The document is disposed when this block ends, which is why each record is cloned before
        // it is kept.
        using (document)
        {
            var root = document.RootElement;
            // Rejecting duplicate names gives each allowed property one unambiguous value.
            if (root.ValueKind != JsonValueKind.Object || HasDuplicatePropertyNames(root) ||
                root.EnumerateObject().Any(property => property.Name is not ("groupKind" or "groupId" or "references")))
                throw new InvalidOperationException("Use exactly groupKind, groupId and a references array of 1–20 original label records.");
            var kind = Text(root, "groupKind"); var group = Text(root, "groupId"); var refs = Property(root, "references");
            // Kind must be exactly "Receipt" or "Payment", groupId 1–128 characters, and the array
            // 1–20 items; 21 references are rejected.
            if ((kind != "Receipt" && kind != "Payment") || group is not { Length: > 0 and <= 128 } || refs.ValueKind != JsonValueKind.Array || refs.GetArrayLength() is < 1 or > 20)
                throw new InvalidOperationException("Use exactly groupKind, groupId and a references array of 1–20 original label records.");
            var parsed = new List<FinancialConflictGroupRecord>();
            foreach (var item in refs.EnumerateArray())
            {
                // Missing text values become empty strings, so the checks below fail instead of
                // comparing against null.
                var name = Text(item, "tableName") ?? ""; var id = Text(item, "recordId") ?? ""; var row = Property(item, "record");
                // A record may hold only its table's label fields plus OrganizationId, the first
                // listed field must equal recordId, the organization must match the conflict, and
                // the name field (AccountName for BankAccounts, otherwise Name) must be 1–200
                // non-blank characters.
                if (item.ValueKind != JsonValueKind.Object || item.EnumerateObject().Any(property => property.Name is not ("tableName" or "recordId" or "record")) ||
                    !ReferenceLabelFields.TryGetValue(name, out var fields) || id is not { Length: > 0 and <= 128 } || row.ValueKind != JsonValueKind.Object ||
                    row.EnumerateObject().Any(property => fields.All(field => field != property.Name) && property.Name != "OrganizationId") ||
                    Text(row, fields[0]) != id || Text(row, "OrganizationId") != conflict.OrganizationId ||
                    Text(row, name == "BankAccounts" ? "AccountName" : "Name") is not { Length: > 0 and <= 200 } || string.IsNullOrWhiteSpace(Text(row, name == "BankAccounts" ? "AccountName" : "Name")) ||
                    row.EnumerateObject().Any(property => property.Name is "IsActive" or "SortOrder" or "Balance" or "OpeningBalance" or "AmountBudgeted" or "AllocatedAmount" or "RestrictedAmount" or "UsedAmount" or "SpentAmount" or "PoHoldbackAmount" or "HoldbackAmount" or "HeldBalance" or "AvailableUnrestrictedBalance" or "AvailableBalance" or "MemberId"))
                    throw new InvalidOperationException("Only original-ID same-organization labels are supported: Funds, BankAccounts, BudgetCategories and ExpenseVendors. No metadata, activation/default, member/login, global or budget-value fields may be supplied.");
                // Cloning keeps the record valid after the parsed document is disposed.
                parsed.Add(new(name, id, row.Clone()));
            }
            // Keys are compared ordinally, so two entries differing only in letter case count as
            // distinct.
            if (parsed.Select(Key).Distinct(StringComparer.Ordinal).Count() != parsed.Count) throw new InvalidOperationException("Each original historical reference must appear exactly once.");
            return (Text(root, "groupKind")!, group, parsed);
        }
    }

    /// <summary>
    /// Checks the server snapshot against the conflict and the proposal; it is also rerun on saved
    /// snapshots, so it reads only its arguments.
    /// </summary>
    static void ValidateReferenceSource(FinancialHistoricalReferenceSnapshot snapshot, SyncConflictEntity conflict, string kind, string group, IReadOnlyList<FinancialConflictGroupRecord> proposed)
    {
        FinancialConflictGroupGateway.ValidateReferenceSnapshotTransport(snapshot, conflict.OrganizationId, kind, group);
        // The serialized snapshot must fit 524,288 bytes and must contain the conflict's own row
        // as its anchor.
        if (System.Text.Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(snapshot)) > 512 * 1024 ||
            !snapshot.Records.Any(row => row.TableName == conflict.TableName && row.RecordId == conflict.RecordId))
            throw new InvalidOperationException("The surviving canonical source anchor is missing or too large. Locate its original group; no reference was inferred.");
        var identities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in snapshot.Records)
        {
            // Receipt groups may hold only Income and IncomeSplitFundAllocation rows; Payment
            // groups only ExpenseTransactions and BudgetExpenses rows.
            var source = kind == "Receipt" ? row.TableName is "Income" or "IncomeSplitFundAllocation" : row.TableName is "ExpenseTransactions" or "BudgetExpenses";
            if (!source) throw new InvalidOperationException("The source contains an unrelated financial record type.");
            RequireEvidenceRow(row.TableName, row.RecordId, EvidenceJson(row.Record.GetRawText(), snapshot.OrganizationId), snapshot.OrganizationId);
            // Each source identity must appear once and carry an integer Version of at least 1.
            if (!identities.Add(Key(row)) || Property(row.Record, "Version") is not { ValueKind: JsonValueKind.Number } version || !version.TryGetInt32(out var value) || value < 1)
                throw new InvalidOperationException("The canonical source identities or current version evidence are incomplete.");
        }
        // Existing plus missing targets must name each proposed target exactly once; for proposed
        // Funds f1 and f2, existing f1 with missing f2 passes, while f2 listed missing twice or an
        // extra f3 fails.
        var scope = snapshot.ReferenceRecords.Select(Key).Concat(snapshot.MissingReferences.Select(row => row.TableName + "/" + row.RecordId)).ToArray();
        if (scope.Distinct(StringComparer.Ordinal).Count() != scope.Length || !scope.Order(StringComparer.Ordinal).SequenceEqual(proposed.Select(Key).Order(StringComparer.Ordinal)))
            throw new InvalidOperationException("The server reference scope does not identify every exact proposed target once.");
        foreach (var row in proposed)
        {
            // Any table other than the first three falls to the vendor ID field; parsing has
            // already limited table names to those in the label field map.
            var fields = row.TableName switch { "Funds" => new[] { "FundId", "EnteredFundId", "SelectedFundId", "OriginalFundId1", "OriginalFundId2", "OverrideFundId1", "OverrideFundId2" }, "BankAccounts" => new[] { "BankAccountId" }, "BudgetCategories" => new[] { "BudgetCategoryId" }, _ => new[] { "ExpenseVendorId" } };
            if (!snapshot.Records.Any(source => fields.Any(field => Text(source.Record, field) == row.RecordId)))
                throw new InvalidOperationException("A proposed reference is not linked by original ID from a surviving canonical source record. Missing financial/source identities require separate repair.");
        }
        // Existing server targets must match their own id field and organization, so a label from
        // another scope is refused before any review shows it.
        foreach (var row in snapshot.ReferenceRecords)
            if (!ReferenceLabelFields.TryGetValue(row.TableName, out var fields) || Text(row.Record, fields[0]) != row.RecordId || Text(row.Record, "OrganizationId") != snapshot.OrganizationId || EvidenceJson(row.Record.GetRawText(), snapshot.OrganizationId).ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("A current historical reference belongs to a different scope. Nothing was exposed or overwritten.");
    }

    /// <summary>
    /// Reads this member's uncompleted reference-repair command for the conflict, if one exists.
    /// </summary>
    static async Task<FinancialGroupCommandEntity?> ReadReferenceCommandAsync(CharitySyncDbContext db, SyncConflictEntity conflict, string member, CancellationToken ct)
    {
        var query = db.FinancialGroupCommands.AsNoTracking().Where(row => row.OrganizationId == conflict.OrganizationId && row.MemberId == member && row.ConflictId == ReferenceRepairPrefix + conflict.SyncConflictId && row.CompletedUtc == null);
        // The total is summed by the query before any row is loaded; the long cast keeps it from
        // overflowing, and the bound is 2,097,152 characters.
        if (await query.SumAsync(row => (long)row.PayloadJson.Length + row.LocalFingerprint.Length + (row.ServerResponseJson ?? "").Length, ct).ConfigureAwait(false) > 2L * 1024 * 1024)
            throw new InvalidOperationException("The retained archived-reference request exceeds the safe recovery bound. Preserve its original evidence.");
        // SingleOrDefaultAsync throws if more than one uncompleted command matches.
        return await query.SingleOrDefaultAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds a review from a saved command only when every stored part agrees; the saved payload
    /// is returned as is, not rebuilt.
    /// </summary>
    static FinancialHistoricalReferenceReview PendingReferenceReview(SyncConflictEntity conflict, FinancialGroupCommandEntity command)
    {
        using var payload = FinancialConflictGroupGateway.ReadInspectionPayload(command.PayloadJson);
        using var local = JsonDocument.Parse(command.LocalFingerprint);
        var root = payload.RootElement;
        // The local fingerprint record must be format version 1 with a 64-digit hex fingerprint,
        // and the payload's operation and identity fields must match the command and conflict.
        if (local.RootElement.ValueKind != JsonValueKind.Object || HasDuplicatePropertyNames(local.RootElement) || Property(local.RootElement, "FormatVersion") is not { ValueKind: JsonValueKind.Number } formatVersion || !formatVersion.TryGetInt32(out var format) || format != 1 || Text(local.RootElement, "LocalEvidenceFingerprint") is not { Length: 64 } localFingerprint || !localFingerprint.All(Uri.IsHexDigit) ||
            Text(root, "operation") != "RestoreHistoricalReferences" || Text(root, "commandId") != command.CommandId || Text(root, "organizationId") != command.OrganizationId || Text(root, "groupKind") != command.Kind || Text(root, "groupId") != command.GroupId || Text(root, "tableName") != conflict.TableName || Text(root, "recordId") != conflict.RecordId) throw new InvalidOperationException("The saved archived-reference request identity is inconsistent. No request was sent.");
        // The saved proposal is parsed again against the current conflict, so the
        // same-organization and field rules still apply.
        var proposalJson = Text(local.RootElement, "ReferenceProposalJson") ?? throw new InvalidOperationException("The exact original reference proposal is unavailable.");
        var proposal = ParseReferenceProposal(conflict, proposalJson);
        var snapshot = JsonSerializer.Deserialize<FinancialHistoricalReferenceSnapshot>(Property(local.RootElement, "Snapshot"), JsonOptions) ?? throw new InvalidOperationException("The original source/reference absence evidence is unavailable.");
        ValidateReferenceSource(snapshot, conflict, proposal.Kind, proposal.GroupId, proposal.References);
        // The payload must match the saved snapshot's fingerprint and records, the saved
        // proposal's records, source view, schema version 3 and the note lengths; a snapshot with
        // existing targets is refused.
        if (Text(root, "expectedFingerprint") != snapshot.Fingerprint || !SameReferenceWireRecords(Property(root, "records"), snapshot.Records) || !SameReferenceWireRecords(Property(root, "referenceRecords"), proposal.References) || snapshot.ReferenceRestoration || snapshot.ReferenceRecords.Count != 0 || snapshot.MissingReferences.Count != proposal.References.Count || Text(root, "sourceView") != "AdminDataExplorerView" || Property(root, "schemaVersion") is not { ValueKind: JsonValueKind.Number } schema || !schema.TryGetInt32(out var schemaValue) || schemaValue != 3 || Text(root, "sourceReferences") is not { Length: > 0 and <= 2000 } || Text(root, "reason") is not { Length: > 0 and <= 1000 })
            throw new InvalidOperationException("The captured source/labels do not match the exact immutable saved request. No request was sent.");
        // Unlike a fresh review, the two flags are false then true and the command id is set; the
        // hash covers only the stored payload and local fingerprint text.
        return new(command.OrganizationId, command.MemberId, conflict.SyncConflictId, command.Kind, command.GroupId, proposalJson, Text(root, "sourceReferences") ?? "", Text(root, "reason") ?? "", HashHistorical(command.PayloadJson + command.LocalFingerprint), "SAVED ARCHIVED-REFERENCE REQUEST ONLY. Newer typed labels or notes are not included. Restore only missing original-ID, same-organization historical labels as archived, reference-only records. This never activates funds/accounts/vendors/categories, changes money, creates a donor/login or changes an existing reference. Source references are reviewer assertions, not app-verified documents. All device records, queues, conflicts, baselines and original evidence remain unchanged.", ReferenceProtectionSummary(snapshot), proposal.References.Select(row => new FinancialHistoricalReferenceRecord(row.TableName, row.RecordId, row.Record.GetRawText(), null, "Saved original — confirm exact request")).ToArray(), false, true, command.CommandId) { Snapshot = snapshot, ProposedReferences = proposal.References, ExactSavedPayload = command.PayloadJson };
    }

    /// <summary>
    /// This device's side of a reference restoration: the source group's local rows, queue,
    /// conflicts and baselines, and the local copy (or absence) of each proposed reference.
    /// </summary>
    static async Task<string> ReferenceLocalFingerprintAsync(CharitySyncDbContext db, SyncConflictEntity conflict,
        FinancialHistoricalReferenceSnapshot snapshot, IReadOnlyList<FinancialConflictGroupRecord> references, CancellationToken ct)
    {
        // Wraps the reference snapshot as a group snapshot so the shared local reader can collect
        // this device's rows, queue, conflicts and baselines for the source group.
        var group = new FinancialConflictGroupSnapshot(snapshot.SchemaVersion, snapshot.OrganizationId, snapshot.Kind, snapshot.GroupId,
            snapshot.Fingerprint, true, snapshot.Records);
        var state = await ReadLocalAsync(db, group, conflict, ct, true, true, false).ConfigureAwait(false);
        var labels = new List<string?>();
        // Labels follow proposal order with null for a missing local copy, so both absence and
        // position change the hash.
        foreach (var row in references)
            labels.Add(await FindReferenceAsync(db, row.TableName, row.RecordId, ct).ConfigureAwait(false) is { } local
                ? LocalJson(db, local).GetRawText() : null);
        // The group fingerprint and serialized labels are concatenated before hashing, so a change
        // on either side changes the result.
        return HashHistorical(Fingerprint(state) + JsonSerializer.Serialize(labels));
    }
}
