// Another version of FinancialConflictGroupResolutionService members, out of the build (see README): members
// written on another data model (review.Conflict/ServerSnapshot, db.SyncOutbox with Status, "IncomeGroups",
// SyncConflictEntity.Category/IsActive/DataFingerprint/SeedTable, DeletedRecordHistory identity reservations),
// moved here from the pieces named before each; the built pieces hold the current-model members.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService
{
    // From FinancialConflictGroupResolutionService.cs
	public Task AcceptLocalAsync(FinancialConflictGroupReview review, CancellationToken cancellationToken = default) => syncCoordinator.ExecuteAsync(async () =>
	{
		// Organization, member and group kind are all checked before any database context is
		// opened, so a missing sign-in fails with nothing written or sent.
		var ct = cancellationToken; var conflict = review.Conflict; var organizationId = conflict.OrganizationId; var memberId = currentMember.MemberId; if (organizationId is null || memberId is null || Kind(conflict) is null) throw new InvalidOperationException("Sign in and refresh access before choosing the local transaction.");
		// The command is built from the server snapshot held by the review. This one context
		// stages the command and later records whether the server accepted it, rejected it or left
		// it uncertain.
		var snapshot = review.ServerSnapshot; await using var writeDb = await dbFactory.CreateDbContextAsync(ct);
		// Only the list of local records is used here, and only its count, which goes into the
		// command's description.
		var (_, localRecords, _) = await ReadLocalAsync(writeDb, snapshot, conflict, ct, includeRelated: true, includeEvents: false);
		// The description's wording comes from the kind. For example, 3 local records and a kind
		// of "FinancialTransaction" give "Atomically propose 3 local transaction allocation(s)
		// ...". The records sent are the snapshot's records, not the local ones.
		var command = NewHistoricalCommand(organizationId, memberId, Kind(conflict)!, snapshot.GroupId, snapshot.Records, $"Atomically propose {localRecords.Count} local {Kind(conflict)!.Replace("FinancialTransaction", "transaction").ToLowerInvariant()} allocation(s) notwithstanding an existing Firebase authorization");
		// This id is captured so that every save below can confirm the same member is still acting
		// before continuing.
		string expectedMemberId = memberId;
		// The command is staged and saved before the network call. If the process stops during the
		// submit, a saved request remains that can be found and resolved later.
		StageReviewRequested(writeDb, organizationId, expectedMemberId, conflict, command, review.BaselineSummary, review.Comparisons);
		await writeDb.SaveChangesAsync(ct); EnsureSameMember(expectedMemberId);
		FinancialGroupCommandResult result;
		try
		{
			// Any exception from here to the second save goes to the catch block below. That
			// includes a validation failure, not just a transport error.
			result = await gateway.SubmitCommandAsync(command, ct);
			// The staged row is read back by CommandId. SingleAsync throws unless exactly one row
			// matches.
			var staged = await writeDb.FinancialGroupCommands.SingleAsync(item => item.CommandId == command.CommandId, ct);
			// The reply is checked against the staged command before anything is marked accepted,
			// so a mismatched reply ends in the catch path.
			ValidateCommandResult(writeDb, staged, result);
			FinancialGroupCommandStore.MarkAccepted(staged, result);
			await writeDb.SaveChangesAsync(ct); EnsureSameMember(expectedMemberId);
		}
		catch (Exception error)
		{
			// The staged command is reloaded here so that the outcome of the failure can be
			// recorded on it before the error is rethrown.
			var staged = await writeDb.FinancialGroupCommands.SingleAsync(item => item.CommandId == command.CommandId, ct);
			// Only a rejection that can be confirmed completes the command as rejected. Every
			// other failure marks it uncertain and keeps it saved, because the server may still
			// have committed it.
			if (IsConfirmedRejection(staged, error.Message)) await CompleteRejectedAsync(writeDb, staged, "Firebase did not commit the reviewed whole transaction. No local allocations or queued messages were changed.", ct);
			else FinancialGroupCommandStore.MarkUncertain(staged, error.Message);
			// The caller gets the original exception after the outcome is saved, and the steps
			// that fetch and apply the group never run.
			await writeDb.SaveChangesAsync(ct); throw;
		}
		// After acceptance, the current server group is read again, so the rows written locally
		// are the committed ones rather than the ones shown in the review.
		var fresh = await gateway.GetGroupAsync(organizationId, snapshot.Kind, snapshot.GroupId, ct);
		await ApplyConfirmedLocalAsync(command, result, fresh, review, ct);
	}, cancellationToken);
	/// <summary>
	/// Applies an accepted command in its own context and transaction. It checks that the command
	/// is still pending and that the group identity is unchanged. If local data still matches the
	/// fingerprint recorded on the command, the server rows are written in and the old queued
	/// messages and conflicts are retired. Otherwise local edits are left alone. Either way a
	/// history entry is written and the command is completed.
	/// </summary>
	private async Task ApplyConfirmedLocalAsync(FinancialGroupCommandEntity command, FinancialGroupCommandResult result, FinancialConflictGroupSnapshot fresh, FinancialConflictGroupReview review, CancellationToken ct)
	{
	// Row writes, message retirement, the history entry and completing the command are all
	// committed together, or none of them are.
	await using var db = await dbFactory.CreateDbContextAsync(ct); await using var tx = await db.Database.BeginTransactionAsync(ct);
		// The saved command must still be pending for the same organization, member, kind and
		// group. If not, nothing is applied.
		var pending = await FinancialGroupCommandStore.GetPendingAsync(db, command.OrganizationId, command.MemberId, command.Kind, command.GroupId, ct) ?? throw new InvalidOperationException("The saved request's access or recovery state changed. Sign in and refresh access before continuing.");
		var conflict = await RequireConflictAsync(db, command.ConflictId, ct); ValidateSnapshot(fresh, conflict, false);
		// If the server group's kind or id differs from the command's, the group is not applied.
		if (fresh.Kind != command.Kind || fresh.GroupId != command.GroupId) throw new InvalidOperationException("The current Firebase group identity changed. The committed request remains saved for review.");
		// allowChangedState is true here. The usual comparison with the conflict's fingerprint is
		// skipped, and the state is compared with the command's own local fingerprint on the next
		// line instead.
		var state = await ReadLocalAsync(db, fresh, conflict, ct, true, false, true);
		// A durable fingerprint of the complete reviewed/command-local group proves that the user has been
		// editing this same unsent proposal. Do not cancel those edits and overwrite their queued messages
		// with the old lineage; leave the already committed Firebase evidence in local history and require a
		// fresh review.
		var localChanged = Fingerprint(state) != command.LocalFingerprint;
		// This serializes the local state before any row is overwritten. It becomes the history
		// entry's BeforeJson.
		var original = JsonSerializer.Serialize(state);
		if (!localChanged)
		{
		// Dependencies are checked against the server's committed records, because those are the
		// rows about to be written.
		var localState = state with { Records = fresh.Records };
		await ValidateDependenciesAsync(db, localState, fresh, ct, repairRelationshipsOnly: false);
		// ExpenseTransactions rows come first (0), then all other tables (1), then
		// IncomeSplitFundAllocation (2). So a payment header is added before the rows that belong
		// to it, and allocations are added last.
		foreach (var row in fresh.Records.OrderBy(row => row.TableName == "ExpenseTransactions" ? 0 : row.TableName == "IncomeSplitFundAllocation" ? 2 : 1))
		{
				// The table name must map to exactly one entity type in the model, or Single
				// throws and the transaction is not committed.
				var type = db.Model.GetEntityTypes().Single(type => type.GetTableName() == row.TableName);
					var remote = JsonSerializer.Deserialize(row.Record.GetRawText(), type.ClrType, JsonOptions)!;
					var existing = await FindGroupRowAsync(db, row.TableName, row.RecordId, ct);
				if (existing is null)
				{
					db.Add(remote);
				}
					else
				{
					// An existing row takes every value of the server copy. A missing one is
					// inserted as the server sent it.
					db.Entry(existing).CurrentValues.SetValues(remote);
				}

				// The server JSON is stored as the new baseline for each row, so later local edits
				// are compared with the committed values.
				await SyncServerBaselineStore.RecordAsync(db, row.TableName, row.RecordId, row.Record, ct);
			}
			// No confirmed local edit remains to overwrite; retiring the old queued intent prevents the
			// generic saver from racing this command.
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); foreach (var message in state.Messages) { message.ProcessedUtc = now; message.LastError = null; }
			// Conflicts read into the state are stamped resolved at the same time the queued
			// messages are marked processed.
			foreach (var resolved in state.Conflicts) resolved.ResolvedUtc = now;
		}
		// A history entry is written in both branches. The action and summary show whether the
		// local rows were replaced or kept, and the after image holds the command, the reply, the
		// fresh group and the review data.
		db.ChangeHistory.Add(new ChangeHistoryEntity { OrganizationId = command.OrganizationId, EntityType = "FinancialConflictGroup", EntityId = command.GroupId, Action = localChanged ? "SyncConflictGroupLocalAcceptedNewerEditsPreserved" : "SyncConflictGroupAcceptedLocal", Summary = localChanged ? "Firebase accepted the confirmed whole transaction; newer device edits and their pending commands were preserved for a fresh review." : "Firebase atomically accepted the reviewed local transaction; current canonical allocations were applied together.", BeforeJson = original, AfterJson = JsonSerializer.Serialize(new { command.CommandId, command.PayloadJson, result, fresh, review.BaselineSummary, review.Comparisons }), ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ChangedByMemberId = command.MemberId, IsRestorable = false });
		FinancialGroupCommandStore.Complete(pending);
		// The member check runs again just before the commit. If the member changed, the
		// transaction is disposed uncommitted.
		EnsureSameMember(command.MemberId); db.SuppressAuditInfo = true; await db.SaveChangesAsync(ct); await tx.CommitAsync(ct);
		// This is thrown only after the commit, so the completed command and the history entry
		// persist while the caller is told that a fresh review is needed.
		if (localChanged) throw new FinancialGroupLocalChangesPreservedException("Firebase accepted the previously confirmed transaction. Newer local edits were not overwritten or sent; refresh the whole-transaction review to decide what to keep next.");
	}

    // From FinancialConflictGroupResolutionService.3.cs
    private static async Task<LocalState> ReadLocalAsync(CharitySyncDbContext db, FinancialConflictGroupSnapshot snapshot,
        SyncConflictEntity conflict, CancellationToken ct,
        bool allowChangedState = false, bool boundedEvidence = false,
        bool requireSelectedConflict = true)
    {
        // The outbox and conflict guard below is skipped only when EvidenceUnlink reports both
        // draft and unlink as true.
        var (isDraft, unlink) = EvidenceUnlink(conflict);
        // This checks the whole database, not just this group. Any outbox message with Status 1,
        // or any active StaleLoser or PossibleMerge conflict, blocks completion.
        if ((!isDraft || !unlink) &&
            (await db.SyncOutbox.AnyAsync(message => message.Status == 1, ct).ConfigureAwait(false) ||
             await db.SyncConflicts.AnyAsync(row => row.IsActive &&
                (row.Category == (int)SyncConflictCategory.StaleLoser || row.Category == (int)SyncConflictCategory.PossibleMerge), ct).ConfigureAwait(false)))
            throw new InvalidOperationException("Finish, retry, discard or otherwise classify all committed, retryable, ambiguous and unclassified synchronization states before completing a conflict. Pending sends and active unresolved conflicts are evidence; accounting rows are unchanged.");
        // The list always starts with an Income row keyed by the group id, before any snapshot
        // record is added.
        var rows = new List<FinancialConflictGroupRecord>
        {
            new("Income", snapshot.GroupId, null, null, false, null, "{}")
        };
        foreach (var record in snapshot.Records)
        {
            var row = await FindGroupRowAsync(db, record.TableName, record.RecordId, ct).ConfigureAwait(false);
            // A record missing locally is skipped only if the snapshot marks it deleted and it is
            // judged archived and local-only. The check only sees the rows gathered so far.
            if (row is null && Deleted(record) && IsArchivedLocalOnly(new LocalState(
                rows, [], [], [], false), snapshot, record)) continue;
            // Any other snapshot record that is missing locally stops the read, with the table and
            // record id in the message.
            if (row is null) throw new InvalidOperationException($"{record.TableName}/{record.RecordId} is no longer available locally. Synchronize again before completing the conflict.");
            rows.Add(new(record.TableName, record.RecordId, ReadOptionalInt(Prop(row, "OrganizationId")), Text(Prop(row, "Rowversion")), (bool?)Prop(row, "IsDeleted") == true, (DateTimeOffset?)Prop(row, "LastModifiedUtc"), Serialize(row)));
        }
        // For conflicts on FundId, the allocation named by the conflict is added if the snapshot
        // did not already bring it in. If it is not found locally, it is left out.
        if (conflict.AccountIdFieldName == "FundId" && conflict.RecordId is { } allocationId &&
            !rows.Any(row => row.TableName == "IncomeSplitFundAllocation" && row.RecordId == allocationId)) {
            var allocation = await FindGroupRowAsync(db, "IncomeSplitFundAllocation", allocationId, ct).ConfigureAwait(false);
            if (allocation is not null) rows.Add(new("IncomeSplitFundAllocation", allocationId,
                ReadOptionalInt(Prop(allocation, "OrganizationId")), Text(Prop(allocation, "Rowversion")),
                (bool?)Prop(allocation, "IsDeleted") == true,
                (DateTimeOffset?)Prop(allocation, "LastModifiedUtc"), Serialize(allocation)));
        }
        // For BankAccountId conflicts, each distinct account id referenced by any row (distinct by
        // ordinal comparison) must exist locally, otherwise the read fails.
        if (conflict.AccountIdFieldName == "BankAccountId") {
            foreach (var reference in rows.Select(row => Text(row.Record, "BankAccountId"))
                .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).ToList()) {
                var account = await FindReferenceAsync(db, "BankAccounts", reference!, ct).ConfigureAwait(false);
                if (account is null)
                    throw new InvalidOperationException($"{reference} is selected by the proposed group but its account is not available locally. Refresh or restore the account before completing the group.");
                rows.Add(new("BankAccounts", reference!, ReadOptionalInt(Prop(account, "OrganizationId")), Text(Prop(account, "Rowversion")), (bool?)Prop(account, "IsDeleted") == true, (DateTimeOffset?)Prop(account, "LastModifiedUtc"), Serialize(account)));
            }
        }
        // Messages and conflicts are ordered by their ids, so a limited read returns the same rows
        // each time.
        var messages = await db.SyncOutbox.Where(row => row.TableName == "IncomeGroups")
            .OrderBy(row => row.SyncOutboxMessageEntityId).Break(boundedEvidence,
                FinancialConflictGroupResolutionService.MaxEvidenceRows).ToListAsync(ct).ConfigureAwait(false);
        var conflicts = await db.SyncConflicts.Where(row => row.TableName == "IncomeGroups")
            .OrderBy(row => row.SyncConflictEntityId).Break(boundedEvidence,
                FinancialConflictGroupResolutionService.MaxEvidenceRows).ToListAsync(ct).ConfigureAwait(false);
        // In bounded mode, a count equal to MaxEvidenceRows is treated as overflow, since more
        // rows may exist beyond it. Cleanup stops instead of working from partial evidence.
        if (boundedEvidence && (messages.Count == FinancialConflictGroupResolutionService.MaxEvidenceRows ||
                conflicts.Count == FinancialConflictGroupResolutionService.MaxEvidenceRows))
            throw new InvalidOperationException("Too much cached or unresolved evidence exists for one financial group. Review unfinished conflicts, discard queued changes, or contact an administrator before completing cleanup.");
        // The selected conflict is added if the table query did not return it, so the state always
        // includes the conflict being resolved.
        if (requireSelectedConflict && conflicts.All(row => row.SyncConflictEntityId != conflict.SyncConflictEntityId))
            conflicts.Add(conflict);
        // The final order is by baseline id, because the last OrderBy sets the primary key of the
        // sort.
        var baselines = await db.SyncServerBaselines.Where(row => row.TableName == "IncomeGroups")
            .OrderBy(row => row.RecordId ?? "").ThenBy(row => row.Field)
            .OrderBy(row => row.SyncServerBaselineEntityId).Break(boundedEvidence,
                FinancialConflictGroupResolutionService.MaxEvidenceRows).ToListAsync(ct).ConfigureAwait(false);
        if (boundedEvidence && (baselines.Count == FinancialConflictGroupResolutionService.MaxEvidenceRows))
            throw new InvalidOperationException("Too much cached server evidence exists for one financial group. Complete or clean unfinished work before trying again.");
        var state = new LocalState(rows, messages, conflicts, baselines, false);
        // In bounded mode, candidates come from related-table rows already gathered and from
        // related-table messages. Otherwise they come from every outbox row with Status 0 and
        // every active conflict.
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
                // The group's own IncomeGroups row and rows already gathered are skipped. Any
                // table name not matched below is looked up in BudgetExpenses. IgnoreQueryFilters
                // lets filtered rows be found as well.
                object? row = await (candidate.TableName switch {
                    "Income" => db.Incomes.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.IncomeId == candidate.RecordId, ct).ContinueWith(task => (object?)task.Result),
                    "IncomeSplitFundAllocation" => db.IncomeSplitFundAllocations.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.IncomeSplitFundAllocationEntityId == candidate.RecordId, ct).ContinueWith(task => (object?)task.Result),
                    "ExpenseTransactions" => db.ExpenseTransactions.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.ExpenseTransactionId == candidate.RecordId, ct).ContinueWith(task => (object?)task.Result),
                    _ => db.BudgetExpenses.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.BudgetExpenseId == candidate.RecordId, ct).ContinueWith(task => (object?)task.Result)
                }).ConfigureAwait(false);
                // A candidate with no local row is simply not added.
                if (row is not null) rows.Add(new(candidate.TableName, candidate.RecordId!, ReadOptionalInt(Prop(row, "OrganizationId")), Text(Prop(row, "Rowversion")), (bool?)Prop(row, "IsDeleted") == true, (DateTimeOffset?)Prop(row, "LastModifiedUtc"), Serialize(row)));
            }
        // Each id is looked up in these tables in this order, and the first table that holds it
        // wins.
        var referenceTables = new[]{"Funds","BankAccounts","IncomeTypes","DonorTypes","PaymentMethods","ExpenseVendors","BudgetCategories","BudgetItems"};
        // The loop uses an index because rows grows while it runs. Reference rows appended here
        // are scanned too, so references found inside them are followed.
        for (var index = 0; index < rows.Count; ++index) {
            var row = rows[index];
            if (string.IsNullOrWhiteSpace(row.Record)) continue;
            using var doc = JsonDocument.Parse(row.Record);
            foreach (var field in doc.RootElement.EnumerateObject()) {
                // Only string fields whose names end in "Id" are treated as references. For
                // example, "FundId":"f1" leads to a lookup of f1 in Funds, then BankAccounts, and
                // so on, stopping at the first table that holds it.
                if (!field.Name.EndsWith("Id", StringComparison.Ordinal) ||
                    field.Value.ValueKind != JsonValueKind.String) continue;
                var reference = field.Value.GetString();
                if (string.IsNullOrWhiteSpace(reference)) continue;
                object? owner = null;
                foreach (var table in referenceTables) {
                    // A table that already holds a row with this id is not searched again.
                    if (rows.Any(existing => existing.TableName == table && existing.RecordId == reference)) continue;
                    owner = await FindReferenceAsync(db, table, reference, ct).ConfigureAwait(false);
                    if (owner is not null) { rows.Add(new(table, reference, ReadOptionalInt(Prop(owner, "OrganizationId")), Text(Prop(owner, "Rowversion")),
                        (bool?)Prop(owner, "IsDeleted") == true, (DateTimeOffset?)Prop(owner, "LastModifiedUtc"), Serialize(owner))); break; }
                }
            }
        }
        (isDraft, unlink) = EvidenceUnlink(conflict);
        // Dependency validation runs again after all related and reference rows are gathered,
        // except in the draft-unlink case.
        if (!isDraft || !unlink) await ValidateDependenciesAsync(db, state, snapshot, ct).ConfigureAwait(false);
        // The fingerprint is taken over everything gathered, including related and reference rows.
        // So a changed account or vendor also forces a restart unless allowChangedState is set.
        if (allowChangedState || Fingerprint(new(rows, messages, conflicts, baselines, false)) == conflict.DataFingerprint) return state;
        throw new InvalidOperationException("Local values, queued changes, unresolved evidence, accounts or related records changed after this group was shown. Restart the review; no values, versions, queued changes or accounting facts were discarded.");
    }

    /// <summary>
    /// Pairs each snapshot record with its local row for review. Single requires exactly one local
    /// row per table and id. Existence on each side is the inverse of its Deleted flag.
    /// </summary>
    private static IReadOnlyList<FinancialConflictGroupComparison> CompareGroup(LocalState state,
        FinancialConflictGroupSnapshot snapshot) =>
        snapshot.Records.Select(remote =>
        {
            var local = state.Records.Single(row => row.TableName == remote.TableName &&
                row.RecordId == remote.RecordId);
            // Both sides go through the same canonical form for their table, so the content
            // strings compared are like for like.
            var localContent = CanonicalComparable(remote.TableName, Content(local.Record));
            var remoteContent = CanonicalComparable(remote.TableName, Content(remote.Record));
            return new FinancialConflictGroupComparison(remote.TableName, remote.RecordId,
                !local.Deleted, !remote.Deleted, localContent, remoteContent, [],
                local.Record, remote.Record, [
                    new(remote.TableName, remote.TableName, remote.RecordId,
                        ReadOptionalInt(Prop(local.Record, "Version")) ?? 0, remote.Version,
                        localContent, remoteContent, cacheable:false)]);
        }).ToArray();


    // From FinancialConflictGroupResolutionService.4.cs
    public Task<FinancialHistoricalRecoveryReview> ReviewHistoricalRecoveryAsync(string conflictId, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () =>
        {
            // The review runs inside the sync coordinator, like the accept path, and reads through
            // a short-lived context.
            using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
            var conflict = await RequireConflictAsync(db, conflictId, cancellationToken);
            // The server copy is fetched by the conflict's seed table and record, together with
            // its remote tombstone fingerprint, and is validated before any local read.
            var snapshot = await gateway.GetAsync(conflict.OrganizationId, conflict.SeedTable, conflict.SeedRecordId, conflict.RemoteTombstoneFingerprint, cancellationToken);
            ValidateHistoricalSnapshot(snapshot, conflict);
            var pending = await ReadHistoricalPendingCommandsAsync(db, conflict.OrganizationId, cancellationToken);
            var state = await ReadLocalAsync(db, snapshot, conflict, cancellationToken, missingOnly: true, allowReferenceDrift: true, allowPendingDrift: true);
            // Building the review needs an acting member id. Without one it throws before anything
            // is returned.
            return await BuildHistoricalReviewAsync(db, conflict, CurrentActingMemberId ?? throw new InvalidOperationException(Strings.FinancialGroupLocalIdentityUnavailable), snapshot, state, pending, cancellationToken);
        }, cancellationToken);

    // From FinancialConflictGroupResolutionService.2.cs
    static async Task<(string TableName, string RecordId, bool LocalOnly)> ReadReviewSeedAsync(CharitySyncDbContext db, SyncConflictEntity conflict, CancellationToken ct)
    {
        // Only a local payload containing the preservation marker (an ordinal substring check)
        // goes through the reservation lookup. Every other conflict keeps its own table and
        // record.
        if (!conflict.LocalPayloadJson.Contains(FirebaseSyncEngine.LocalOnlyConsumedAttachmentMappingPreservation, StringComparison.Ordinal))
        {
            return (conflict.TableName, conflict.RecordId, false);
        }
        using var document = JsonDocument.Parse(conflict.LocalPayloadJson);
        var root = document.RootElement;
        var requestIdentity = Property(
            root,
            FirebaseSyncEngine.IdentityReservationRequestIdProperty);
        // The request id must be a JSON string, and the payload's proposal metadata must agree
        // with the conflict's table, organization and record. Otherwise it throws.
        if (requestIdentity is not
            {
                ValueKind: JsonValueKind.String
            }
            || !FinancialAllocationRepresentation.RequiredProposalMetadataIsCoherent(
                root,
                conflict.TableName,
                conflict.OrganizationId,
                conflict.RecordId))
        {
            throw new InvalidOperationException("This local identity reservation is incomplete. Keep the record and resolve by table, organization, row ID and claimed replication key.");
        }
        // These four values are read without null checks once the metadata check above has passed.
        var organizationId = Text(root, "OrganizationId")!;
        var operationId = Text(root, "SourceOperationId")!;
        var tableName = Text(root, "MaterializedTableName")!;
        var rowId = Text(root, "MaterializedRowId")!;
        // The history text must start with the reservation prefix, the operation id and a colon.
        // It must end with the table and row markers, each followed by its length and value, such
        // as 6:Income. The length prefix stops one id from matching inside another.
        var reservations = await db.DeletedRecordHistory
            .AsNoTracking()
            .Where(row => row.OrganizationId == organizationId
                && row.ReplicaHistory.StartsWith(FirebaseSyncEngine.IdentityReservationHistoryPrefix + operationId + ":", StringComparison.Ordinal)
                && row.ReplicaHistory.EndsWith(
                    ":file-lineage:" + FirebaseSyncEngine.MaterializedTableIdentityMarker + tableName.Length + ":" + tableName +
                    ":" + FirebaseSyncEngine.MaterializedRowIdentityMarker + rowId.Length + ":" + rowId,
                    StringComparison.Ordinal)
                && string.Equals(
                    EF.Property<string?>(row, FirebaseSyncEngine.DeletionRequestIdColumnName),
                    (string?)requestIdentity.GetString(),
                    StringComparison.Ordinal))
            .Take(2)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // Take(2) is enough to tell none, one or several matches apart. Only exactly one
        // reservation is accepted.
        if (reservations.Count != 1)
        {
            throw new InvalidOperationException("The retained local identity reservation proof is unavailable or ambiguous. Keep the record and resolve by table, organization, row ID and claimed replication key.");
        }
        // The materialized table and row replace the conflict's own identity, and LocalOnly is
        // true.
        return (tableName, rowId, true);
    }

    // From FinancialConflictGroupResolutionService.3.cs
    private static void ValidateLocalOnlyRetirement(CharitySyncDbContext db, LocalState state, IReadOnlyList<FinancialConflictGroupRecord> localOnly)
    {
        // Each row here is local but missing from the server group. It must be shown to be an
        // unsent, unposted local creation, or the check throws.
        foreach (var row in localOnly)
        {
            var key = Key(row);
            // A deleted row with no queued message and no conflict is passed over without further
            // checks.
            if (Deleted(row) &&
                !state.Messages.Any(message => $"{message.TableName}/{message.RecordId}" == key) &&
                !state.Conflicts.Any(conflict => $"{conflict.TableName}/{conflict.RecordId}" == key))
                continue;

            // Any baseline, or any message or conflict carrying a server version or server JSON,
            // means the server has seen this row. Its absence from the group is then refused as a
            // deletion.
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
            var version = Property(row.Record, "Version");
            // Version must be the integer 0 or 1, and there must be at least one message. Every
            // message must have Status 0, Operation 1, no expected version and no original server
            // JSON. For example, Version 2 fails.
            if (version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var localVersion) ||
                (localVersion != 0 && localVersion != 1) || messages.Length == 0 ||
                messages.Any(message => message.Status != 0 || message.Operation != 1 ||
                    message.ExpectedVersion is not null ||
                    !string.IsNullOrWhiteSpace(message.OriginalServerRecordJson)))
            {
                throw new InvalidOperationException(
                    $"{key} has no saved unsent-creation evidence. It cannot safely be retired as a new local allocation. Restore its original source or review the incomplete historical group; no data was discarded.");
            }

            // A row passes only if it is not cleared and has no deposit date, no deposit batch, no
            // reconciliation cycle and no reconciliation time. For ExpenseTransactions the
            // approval status must also be empty or Draft.
            if (Property(row.Record, "Cleared").ValueKind != JsonValueKind.True &&
                string.IsNullOrEmpty(Text(row.Record, "DepositDate")) &&
                string.IsNullOrEmpty(Text(row.Record, "DepositBatchId")) &&
                string.IsNullOrEmpty(Text(row.Record, "ReconciledBankStatementCycleId")) &&
                Property(row.Record, "ReconciledAtUtc").ValueKind != JsonValueKind.Number &&
                (row.TableName != "ExpenseTransactions" ||
                 Text(row.Record, "ApprovalStatus") is null or "" or "Draft"))
                continue;
            // Any posting or reconciliation marker makes it throw.
            throw new InvalidOperationException(
                $"{key} is posted or linked to an accounting operation. Use its correction workflow before replacing the complete group; its original values remain saved.");
        }
    }

}
