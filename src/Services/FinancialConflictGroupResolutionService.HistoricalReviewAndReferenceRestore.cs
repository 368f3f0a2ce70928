/*
 * Decides whether missing canonical records of a financial conflict group may be restored into the
 * local cache, and runs the preview, submit and confirm steps for restoring historical reference
 * records. BuildHistoricalReviewAsync gathers blocking reasons from evidence size, pending saved
 * commands, group membership, retained messages and conflicts, and retained baselines, then
 * returns a review that can submit only when records are missing and nothing blocks. Reference
 * restoration is previewed first; submission rebuilds that preview, compares fingerprints, saves
 * one command inside a transaction and then confirms it. Confirming an already saved command
 * requires its id and exact payload to match what the caller loaded. Every public entry point runs
 * inside syncCoordinator.ExecuteAsync.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Helpers;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    /// <summary>
    /// Builds the restore review for one conflict group. InvalidOperationException failures from
    /// scope and reference checks, and JsonException from retained server JSON, become blocker
    /// messages instead of aborting the review. Other exceptions still propagate to the caller.
    /// </summary>
    static async Task<FinancialHistoricalRecoveryReview> BuildHistoricalReviewAsync(
        CharitySyncDbContext db, SyncConflictEntity conflict, string member,
        FinancialConflictGroupSnapshot snapshot, LocalState state,
        IReadOnlyList<FinancialGroupCommandEntity> pending, CancellationToken ct)
    {
        // Snapshot rows with no local row of the same Key, ordered by Key so the listed records
        // come out in a stable order. Example: snapshot Income/A and Income/B, device only
        // Income/A, gives missing = [Income/B].
        var missing = snapshot.Records.Where(remote => !state.Records.Any(local => Key(local) == Key(remote))).OrderBy(Key).ToArray();
        var blockers = new List<string>();
        // State, pending commands and snapshot are serialized together and measured in UTF-8
        // bytes. Going over EvidenceLimit blocks the whole restore rather than restoring a subset.
        if (Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(new { state, pending, snapshot })) > EvidenceLimit)
            blockers.Add("The complete retained evidence exceeds 8 MiB. Use a smaller administrator recovery review; no partial record set can be restored.");
        if (state.HasExternalPending) blockers.Add(
            "A related older deposit, statement, adjustment or out-of-group queue version is still pending. Review that complete original accounting operation first; no related intent or unknown submission history was inferred.");
        // Any unfinished saved command that HistoricalCommandTouches reports for this group blocks
        // restoration.
        if (pending.Any(command => HistoricalCommandTouches(command, snapshot))) blockers.Add(
            "A saved operation may already have reached Firebase. Check its exact saved outcome before restoring this transaction; no request was replayed or replaced.");
        foreach (var local in state.Records)
        {
            // SingleOrDefault assumes each key occurs at most once in the snapshot; a repeated key
            // throws instead of adding a blocker.
            var remote = snapshot.Records.SingleOrDefault(row => Key(row) == Key(local));
            if (remote is null) continue;
            // Only Income rows (IncomeGroupId) and BudgetExpenses rows (ExpenseTransactionId) get
            // a membership column here. Every other table gets null and skips the comparison.
            var splitKey = local.TableName == "Income" ? "IncomeGroupId" : local.TableName == "BudgetExpenses" ? "ExpenseTransactionId" : null;
            // The row exists on both sides but names a different group, so restoring the group
            // could hide a move between groups.
            if (splitKey is not null && Text(local.Record, splitKey) != Text(remote.Record, splitKey))
                blockers.Add(Key(local) + " has different local and canonical group membership. Review both original groups; restoration cannot infer a move or deletion.");
        }
        // The payload of each retained message must fall inside the snapshot's scope. A scope
        // failure is recorded as a blocker and the loop continues with the next message.
        foreach (var message in state.Messages)
            try { ValidateRetiredSnapshotScope(message.TableName, message.RecordId, message.PayloadJson, state.Records, snapshot); }
            catch (InvalidOperationException error) { blockers.Add(error.Message); }
        foreach (var conflictRow in state.Conflicts)
        {
            // Both the local copy of each retained conflict and, further down, its stored server
            // copy are scoped against the same records.
            try { ValidateRetiredSnapshotScope(conflictRow.TableName, conflictRow.RecordId, conflictRow.LocalRecordJson, state.Records, snapshot); }
            catch (InvalidOperationException error) { blockers.Add(error.Message); }
            if (!string.IsNullOrWhiteSpace(conflictRow.ServerRecordJson))
                try
                {
                    // Only the "current" object inside the stored server JSON is scoped. If
                    // "current" is absent or not an object, no check is made for it.
                    using var retained = JsonDocument.Parse(conflictRow.ServerRecordJson);
                    var retainedCurrent = Property(retained.RootElement, "current");
                    if (retainedCurrent.ValueKind == JsonValueKind.Object)
                        ValidateRetiredSnapshotScope(conflictRow.TableName, conflictRow.RecordId, retainedCurrent.GetRawText(), state.Records, snapshot);
                }
                catch (Exception error) when (error is InvalidOperationException or JsonException)
                {
                    blockers.Add("Retained conflicting server evidence cannot be safely scoped: " + error.Message);
                }
        }
        foreach (var row in missing)
        {
            // Keys are compared as "Table/RecordId" strings. A missing row that still has a
            // retained message or conflict blocks restoration.
            if (state.Messages.Any(message => message.TableName + "/" + message.RecordId == Key(row)) ||
                state.Conflicts.Any(item => item.TableName + "/" + item.RecordId == Key(row)))
                blockers.Add(Key(row) + " has a retained pending or conflicting draft. Restore its original source through administrator review first; the canonical value cannot mask that missing draft.");
            // Example: a retained baseline at Version 5 with snapshot Version 4 blocks. Both at 5
            // with differing JSON blocks. A baseline at 3 with snapshot 5 adds no blocker here.
            var baseline = state.Baselines.SingleOrDefault(item => item.TableName + "/" + item.RecordId == Key(row));
            // GetInt32 throws if the snapshot row has no numeric Version, and that exception is
            // not turned into a blocker.
            var remoteVersion = Property(row.Record, "Version").GetInt32();
            if (baseline is not null && (baseline.Version > remoteVersion ||
                (baseline.Version == remoteVersion && !SameHistoricalBaseline(baseline.ServerRecordJson, row.Record))))
                blockers.Add(Key(row) + " has newer or ambiguous retained canonical evidence. An older/current observation cannot replace that history.");
        }
        // A reference verification failure becomes one more blocker message.
        try { await VerifyRestoredReferencesAsync(db, snapshot, ct).ConfigureAwait(false); }
        catch (InvalidOperationException error) { blockers.Add(error.Message); }
        // Counts compared rows that lack a trusted baseline. The number is only reported and does
        // not affect CanSubmit.
        var divergent = CompareGroup(state, snapshot).Count(item => !item.Comparison.HasTrustedBaseline);
        // There are three summaries: the blocker text with guidance when anything blocks, a
        // nothing-to-restore message when no rows are missing, and otherwise a restore description
        // that includes the count of missing rows.
        var summary = blockers.Count > 0 ? string.Join(Environment.NewLine, blockers) + " Keep the original device database or encrypted recovery package. Find the complete original receipt/payment, its fund allocations and any missing account/fund/reference records. Compare the original source and retained request with the current complete Firebase transaction. A newer Firebase value is not the missing original, and an absent row is not proof of deletion or of a failed submission. Use saved-operation outcome checks when an exact request is retained; otherwise obtain an administrator/accountant review before a supported correction. This bounded review does not search all historical records or prove that every related accounting operation has been found." :
            missing.Length == 0 ? "No authenticated canonical records are missing from this device. Existing drafts and unknown original baselines need complete-transaction comparison or supported accounting correction, not restoration. Keep the original device database or encrypted recovery package. Find the complete original receipt/payment, its fund allocations and any missing account/fund/reference records. Compare the original source and retained request with the current complete Firebase transaction. A newer Firebase value is not the missing original, and an absent row is not proof of deletion or of a failed submission. Use saved-operation outcome checks when an exact request is retained; otherwise obtain an administrator/accountant review before a supported correction. This bounded review does not search all historical records or prove that every related accounting operation has been found." :
            "Restore " + missing.Length + " missing authenticated canonical record(s) only. Existing device drafts and tombstones will not be overwritten. Queues, conflicts, exact requests and their unknown original baselines remain unchanged. This is a local cache restoration, not a new posting, reconciliation, conflict resolution or reconstruction of an original. Review the complete receipt/payment again afterwards.";
        // CanSubmit is true only when at least one row is missing and no blocker was recorded.
        return new(snapshot.OrganizationId, snapshot.Kind, snapshot.GroupId,
            missing.Length != 0 && blockers.Count == 0, summary,
            missing.Select(row => new FinancialHistoricalRecoveryRecord(row.TableName, row.RecordId, HistoricalRecordDescription(row))).ToArray(),
            state.Records.Count, state.Messages.Count, state.Conflicts.Count, divergent)
        {
            ConflictId = conflict.SyncConflictId,
            MemberId = member,
            LocalFingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(new { state, pending })))),
            Snapshot = snapshot,
            SeedTable = conflict.TableName,
            SeedId = conflict.RecordId
        };
    }

    /// <summary>
    /// If the retained JSON cannot be parsed it counts as different, so the caller treats that
    /// baseline as ambiguous and blocks.
    /// </summary>
    static bool SameHistoricalBaseline(string json, JsonElement remote)
    {
        try { using var retained = JsonDocument.Parse(json); return JsonElement.DeepEquals(retained.RootElement, remote); }
        catch (JsonException) { return false; }
    }
    /// <summary>
    /// ExpenseTransactions rows show TotalAmount and other tables show Amount, formatted as
    /// currency in the current culture. Rows without a readable amount are shown as a split
    /// mapping. The suffix tells tombstones apart from current rows.
    /// </summary>
    static string HistoricalRecordDescription(FinancialConflictGroupRecord row)
        => (TryMoney(row.Record, row.TableName == "ExpenseTransactions" ? "TotalAmount" : "Amount", out var amount)
            ? amount.ToString("C2", System.Globalization.CultureInfo.CurrentCulture) : "Retained split mapping") +
           (Deleted(row) ? " — canonical tombstone; remains archived" : " — current canonical record");
    static async Task<IReadOnlyList<FinancialGroupCommandEntity>> ReadHistoricalPendingCommandsAsync(
        CharitySyncDbContext db, string organizationId, CancellationToken ct)
    {
        // Reads at most 101 unfinished commands for the organization, ordered by CommandId.
        // Fetching one extra row shows whether there are more than 100 without loading all of
        // them.
        var commands = await db.FinancialGroupCommands.AsNoTracking()
            .Where(command => command.OrganizationId == organizationId && command.CompletedUtc == null)
            .OrderBy(command => command.CommandId).Take(101).ToArrayAsync(ct).ConfigureAwait(false);
        if (commands.Length > 100)
            throw new InvalidOperationException("Too many saved financial operations require a bounded outcome review before restoration.");
        // Each payload is held to the limit for its own Kind before the combined total is checked.
        if (commands.Any(command => Encoding.UTF8.GetByteCount(command.PayloadJson) > FinancialGroupCommandStore.JsonLimit(command.Kind)))
            throw new InvalidOperationException("A saved financial operation exceeds its safe evidence limit. Its original request remains retained.");
        // The byte counts are added as long values so a large total cannot overflow int. A null
        // ServerResponseJson counts as zero bytes.
        if (commands.Sum(command => (long)Encoding.UTF8.GetByteCount(command.PayloadJson) +
                                    (long)Encoding.UTF8.GetByteCount(command.ServerResponseJson ?? string.Empty)) > EvidenceLimit)
            throw new InvalidOperationException("Saved-operation evidence exceeds the 8 MiB recovery limit. Use a smaller administrator recovery review; original requests remain retained.");
        return commands;
    }

    /// <summary>
    /// Errs toward true: any command whose payload cannot be read or scoped is treated as touching
    /// the group.
    /// </summary>
    static bool HistoricalCommandTouches(FinancialGroupCommandEntity command, FinancialConflictGroupSnapshot snapshot)
    {
        // && binds tighter than ||, so this matches any Period command, or a command with the same
        // Kind and the same GroupId.
        if (command.Kind == "Period" || command.Kind == snapshot.Kind && command.GroupId == snapshot.GroupId) return true;
        try
        {
            using var payload = JsonDocument.Parse(command.PayloadJson);
            var records = Property(payload.RootElement, "records");
            // A payload that is not an object, belongs to another organization, has no records
            // array or repeats property names is treated as touching.
            if (payload.RootElement.ValueKind != JsonValueKind.Object || Text(payload.RootElement, "organizationId") != snapshot.OrganizationId ||
                records.ValueKind != JsonValueKind.Array || HasDuplicatePropertyNames(payload.RootElement)) return true;
            // Otherwise the command touches the group if any payload row matches a snapshot record
            // by table and id, or if its record references the group.
            return records.EnumerateArray().Any(row =>
                snapshot.Records.Any(remote => remote.TableName == Text(row, "tableName") && remote.RecordId == Text(row, "recordId")) ||
                ReferencesGroup(Property(row, "record").GetRawText(), snapshot));
        }
        catch (JsonException) { return true; }
    }

    public Task<FinancialHistoricalReferenceReview> PreviewHistoricalReferenceRestoreAsync(
        string conflictId, string completeReferenceJson, string sourceReferences, string reason, CancellationToken cancellationToken = default)
        => syncCoordinator.ExecuteAsync(async () =>
    {
        var member = RequireMember();
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The member is checked as an editor before any conflict data is read, and checked again
        // once the conflict's organization is known.
        await EnsureReviewEditorAsync(db, member, string.Empty, cancellationToken).ConfigureAwait(false);
        await RequireEvidenceSizeAsync(db, conflictId, cancellationToken).ConfigureAwait(false);
        var conflict = await RequireConflictAsync(db, conflictId, cancellationToken).ConfigureAwait(false);
        await EnsureReviewEditorAsync(db, member, conflict.OrganizationId, cancellationToken).ConfigureAwait(false);
        // When a saved reference command is still pending, that saved request is shown instead of
        // building a new proposal.
        if (await ReadReferenceCommandAsync(db, conflict, member, cancellationToken).ConfigureAwait(false) is { } saved)
        { await EnsureReviewEditorAsync(db, member, conflict.OrganizationId, cancellationToken).ConfigureAwait(false); return PendingReferenceReview(conflict, saved); }
        return await BuildReferenceReviewAsync(db, conflict, member, completeReferenceJson, sourceReferences, reason, cancellationToken).ConfigureAwait(false);
    }, cancellationToken);

    public Task SubmitHistoricalReferenceRestoreAsync(FinancialHistoricalReferenceReview review, CancellationToken cancellationToken = default)
        => syncCoordinator.ExecuteAsync(async () =>
    {
        ArgumentNullException.ThrowIfNull(review); EnsureSameMember(review.MemberId);
        // Only a previewed, eligible review with no pending command and with a snapshot, proposed
        // references and local fingerprint may be submitted.
        if (!review.CanSubmit || review.HasPendingCommand || review.Snapshot is null || review.ProposedReferences is null || review.LocalFingerprint is null)
            throw new InvalidOperationException("Preview an eligible missing historical-reference restoration before submitting.");
        // The context is disposed in the outer finally, after confirmation has run.
        var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        await EnsureReviewEditorAsync(db, review.MemberId, string.Empty, cancellationToken).ConfigureAwait(false);
        await RequireEvidenceSizeAsync(db, review.ConflictId, cancellationToken).ConfigureAwait(false);
        var conflict = await RequireConflictAsync(db, review.ConflictId, cancellationToken).ConfigureAwait(false);
        if (conflict.OrganizationId != review.OrganizationId) throw new InvalidOperationException("The reference source organization changed. Preview again.");
        // The review is rebuilt from the same inputs. Any change in server, reference or device
        // evidence changes ReviewFingerprint and stops submission before a command is saved.
        var fresh = await BuildReferenceReviewAsync(db, conflict, review.MemberId, review.CompleteReferenceJson, review.SourceReferences, review.Reason, cancellationToken).ConfigureAwait(false);
        if (fresh.ReviewFingerprint != review.ReviewFingerprint) throw new InvalidOperationException("The server/reference/device evidence changed. No request was sent; preview again.");
        var tx = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        FinancialGroupCommandEntity command;
        try
        {
            // Clearing the tracker makes the reads inside the transaction come from the database
            // rather than from entities already tracked by this context.
            db.ChangeTracker.Clear();
            conflict = await RequireConflictAsync(db, review.ConflictId, cancellationToken).ConfigureAwait(false);
            await EnsureReviewEditorAsync(db, review.MemberId, review.OrganizationId, cancellationToken).ConfigureAwait(false);
            await RequireNoHistoricalRepairPendingAsync(db, review.OrganizationId, cancellationToken).ConfigureAwait(false);
            // The local fingerprint is computed again inside the transaction, so device changes
            // made after the rebuild above are also caught.
            var currentLocal = await ReferenceLocalFingerprintAsync(db, conflict, fresh.Snapshot, fresh.ProposedReferences, cancellationToken).ConfigureAwait(false);
            if (currentLocal != fresh.LocalFingerprint) throw new InvalidOperationException("Device source/reference evidence changed during review. No request was sent.");
            var commandId = UlidGenerator.NewUlid();
            // The payload carries the snapshot fingerprint the server is expected to match, along
            // with the full snapshot rows, the proposed reference rows and the reviewer's sources
            // and reason.
            var payload = JsonSerializer.Serialize(new
            {
                commandId, organizationId = review.OrganizationId,
                tableName = conflict.TableName, recordId = conflict.RecordId, operation = "RestoreHistoricalReferences",
                groupKind = review.Kind, groupId = review.GroupId,
                expectedFingerprint = fresh.Snapshot.Fingerprint,
                records = fresh.Snapshot.Records.Select(row => new { row.TableName, row.RecordId, record = row.Record }),
                referenceRecords = fresh.ProposedReferences.Select(row => new { row.TableName, row.RecordId, record = row.Record }),
                sourceReferences = review.SourceReferences, reason = review.Reason, schemaVersion = 3,
                clientVersion = FirebaseSyncContract.CurrentClientVersion, sourceView = "AdminDataExplorerView"
            });
            var localEvidence = JsonSerializer.Serialize(new { FormatVersion = 1, Snapshot = fresh.Snapshot, ReferenceProposalJson = review.CompleteReferenceJson, LocalEvidenceFingerprint = currentLocal });
            // The captured local evidence is limited to 2,097,152 bytes (2 MiB); going over it
            // aborts before anything is stored.
            if (Encoding.UTF8.GetByteCount(localEvidence) > 2_097_152) throw new InvalidOperationException("The exact reference capture exceeds its safe bound. Nothing was submitted.");
            db.SuppressAuditInfo = true;
            // The command's ConflictId is ReferenceRepairPrefix plus the conflict id, not the bare
            // conflict id.
            command = await FinancialGroupCommandStore.CreateAsync(db, new FinancialGroupCommandEntity
            {
                CommandId = commandId, OrganizationId = review.OrganizationId, MemberId = review.MemberId, Kind = review.Kind,
                GroupId = review.GroupId, ConflictId = ReferenceRepairPrefix + review.ConflictId, PayloadJson = payload, LocalFingerprint = localEvidence
            }, cancellationToken).ConfigureAwait(false);
            // The command is committed before confirmation, so it stays saved even if confirmation
            // later throws.
            await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { await tx.DisposeAsync(); }
        // Confirmation runs after the transaction has been committed and disposed.
        await ConfirmReferenceCommandAsync(command, review.ConflictId, cancellationToken).ConfigureAwait(false);
        }
        finally { await db.DisposeAsync().ConfigureAwait(false); }
    }, cancellationToken);

    /// <summary>Confirms one exact saved historical-reference request.</summary>
    public Task ConfirmHistoricalReferenceRestoreAsync(FinancialHistoricalReferenceReview review, CancellationToken cancellationToken = default)
        => syncCoordinator.ExecuteAsync(async () =>
    {
        ArgumentNullException.ThrowIfNull(review); EnsureSameMember(review.MemberId);
        if (!review.HasPendingCommand || review.CommandId is null || review.ExactSavedPayload is null)
            throw new InvalidOperationException("Load the exact saved historical-reference request first.");
        var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        // Editor rights are checked before the conflict is read and again for its organization.
        await EnsureReviewEditorAsync(db, review.MemberId, string.Empty, cancellationToken).ConfigureAwait(false);
        var conflict = await RequireConflictAsync(db, review.ConflictId, cancellationToken).ConfigureAwait(false);
        if (conflict.OrganizationId != review.OrganizationId) throw new InvalidOperationException("The selected reference organization changed.");
        await EnsureReviewEditorAsync(db, review.MemberId, review.OrganizationId, cancellationToken).ConfigureAwait(false);
        // Confirmation only works while the saved command is still pending. Once it is gone the
        // caller must refresh.
        var saved = await ReadReferenceCommandAsync(db, conflict, review.MemberId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The saved reference request is no longer pending. Refresh its evidence.");
        PendingReferenceReview(conflict, saved);
        // Both the command id and the exact payload text must match what the caller loaded, so a
        // different or newer request is never confirmed in its place.
        if (saved.CommandId != review.CommandId || saved.PayloadJson != review.ExactSavedPayload)
            throw new InvalidOperationException("The immutable reference request changed. No newer proposal was submitted.");
        await ConfirmReferenceCommandAsync(saved, review.ConflictId, cancellationToken).ConfigureAwait(false);
        }
        finally { await db.DisposeAsync().ConfigureAwait(false); }
    }, cancellationToken);
}
