/*
 * Accepts the device's copy of a conflicting financial transaction group as the one Firebase
 * should hold. AcceptLocalAsync runs inside the sync coordinator. It re-reads the conflict and the
 * local group, and it either reuses a pending saved command for the same organization, member,
 * kind and group, or it validates the local choice and stores a new command before sending it. The
 * gateway result is checked against the exact saved payload. A confirmed rejection completes the
 * command with a history entry, while any other failure leaves the command pending with an
 * "unknown-result" audit so the same request can be retried.
 */
using Microsoft.EntityFrameworkCore;
using CharitySync.Data;
using CharitySync.Data.Entities;
using System.Text.Json;

namespace CharitySync.Services;

/// <summary>Atomically accepts or rejects one reviewed whole financial transaction.</summary>
public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
	private const string HistoricalChecklist =
	      "Keep the original device database or encrypted recovery package. Find the complete original receipt/payment, its fund allocations and any missing account/fund/reference records. Compare the original source and retained request with the current complete Firebase transaction. A newer Firebase value is not the missing original, and an absent row is not proof of deletion or of a failed submission. Use saved-operation outcome checks when an exact request is retained; otherwise obtain an administrator/accountant review before a supported correction. This bounded review does not search all historical records or prove that every related accounting operation has been found.";
	/// <summary>
	/// Both this prefix and ProtectedRepairPrefix begin with HistoricalRepairPrefix, so a plain
	/// starts-with test for "repair:" also matches them.
	/// </summary>
	private const string ReferenceRepairPrefix = "repair:reference:";
	private const string ReferenceGuidance =
	      "Restore only missing original-ID, same-organization historical labels as archived, reference-only records. This never activates funds/accounts/vendors/categories, changes money, creates a donor/login or changes an existing reference. Source references are reviewer assertions, not app-verified documents. All device records, queues, conflicts, baselines and original evidence remain unchanged.";
	private const string ReferenceProtection =
	      "Posted/closed source history is read-only in this operation. Clearing, deposits, approvals, statements and accounting-period locks remain unchanged. Missing monetary members remain unresolved: use the separate source-backed financial repair only where eligible, or the authorized accounting correction/reopen workflow. No period or statement is automatically reopened or reconciled.";
	private const string HistoricalRepairPrefix = "repair:";
	private const string RepairGuidance =
	      "Explicit source-backed repair adds only missing server records to an incomplete, unposted receipt or draft payment. Existing server business values are retained. Source references are the reviewer's assertions, not documents verified by the app. No originals are inferred, no balancing entry is created and no bank reconciliation is performed. Device drafts, queues, conflicts and frozen original evidence remain unchanged; synchronize/restore the cache and separately review the whole transaction afterward.";
	private const string ProtectedRepairPrefix = "repair:posted:";
	private const string ProtectedRepairGuidance = "Restore only absent exact original IDs from this administrator's retained accepted Finalize Statement results. Single-group recovery is limited to monetary allocations; explicit batch recovery can include entirely absent groups and source payment headers/legacy split bridges. Multi-statement recovery reviews two to four original sources from the same organization and administrator as one operation. The server proves every original finalized statement and affected supported closed-period journal seal without reopening or resealing them. Existing financial rows and their original versions, clearing, approvals, deposit links, reconciliation and locks are not edited. Source-document references are reviewer statements, not independent document verification. Device records, queues, conflicts, baselines and unknown originals remain unchanged; synchronize and separately review the whole transaction afterward.";
	/// <summary>
	/// 8 * 1024 * 1024 = 8,388,608, which is 8 MiB if counted in bytes.
	/// </summary>
	private const int EvidenceLimit = 8 * 1024 * 1024;
	private const string EvidenceLimitations =
	      "This is a bounded evidence review, not a repair or proof of bank reconciliation. Latest observed baselines and current Firebase values are not missing originals. Unavailable, absent or matching records do not prove an old request failed. Only this member's retained whole-operation requests are inspected; other members' private requests and all historical audit archives are outside this review. Recording source-document references records the reviewer's statement, not verification of those documents. All drafts, requests, queues, conflicts and original baselines remain unchanged and unresolved.";

	private readonly IDbContextFactory<CharitySyncDbContext> dbFactory;
	private readonly IFinancialConflictGroupGateway gateway;
	private readonly ICurrentMemberContext currentMember;
	private readonly IFirebaseSyncCoordinator syncCoordinator;
	/// <summary>
	/// Optional: the constructor defaults it to null, so nothing in the accept path here depends on
	/// it.
	/// </summary>
	private readonly AuthService? evidenceAuthService;
	public FinancialConflictGroupResolutionService(IDbContextFactory<CharitySyncDbContext> factory, IFinancialConflictGroupGateway gateway, ICurrentMemberContext currentMember, IFirebaseSyncCoordinator coordinator, AuthService? evidenceAuthService = null)
	{ dbFactory = factory; this.gateway = gateway; this.currentMember = currentMember; syncCoordinator = coordinator; this.evidenceAuthService = evidenceAuthService; }

	/// <summary>
	/// Makes the reviewed local transaction Firebase's: the complete local group is sent as one
	/// command that the server applies only while it still holds the reviewed group, and its
	/// confirmed records become this device's copy. A saved request still awaiting confirmation
	/// is retried exactly instead of building a new one.
	/// </summary>
	public Task AcceptLocalAsync(FinancialConflictGroupReview review, CancellationToken cancellationToken = default) => syncCoordinator.ExecuteAsync(async () =>
	{
		// The member ID is captured once, so the later EnsureSameMember calls can compare against
		// the member who started this operation.
		var ct = cancellationToken; var memberId = RequireMember();
		await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
		var conflict = await RequireConflictAsync(db, review.ConflictId, ct).ConfigureAwait(false);
		// If the conflict's own row is not part of the reviewed snapshot, the conflict no longer
		// points at the reviewed group and the review is stale.
		if (!review.Snapshot.Records.Any(row => row.TableName == conflict.TableName && row.RecordId == conflict.RecordId)) throw new InvalidOperationException("This conflict row no longer identifies the reviewed whole transaction. Start a fresh review.");
		var local = await ReadLocalAsync(db, review.Snapshot, conflict, ct, allowLinks: true, allowReplacementLink: true, requireAllAllocations: true).ConfigureAwait(false);
		// Runs against every local record key before anything is stored or sent, so a group with
		// pending posting work never produces a command.
		await FinancialPendingPostingGuard.RequireNoPendingAsync(db, review.OrganizationId, local.Records.Select(row => (row.TableName, row.RecordId)), ct).ConfigureAwait(false);
		var command = await FinancialGroupCommandStore.GetPendingAsync(db, review.OrganizationId, memberId, review.Kind, review.GroupId, ct).ConfigureAwait(false);
		// A pending command with a different fingerprint belongs to an earlier review. It must be
		// confirmed first, because building a second command for the same group would race the
		// first.
		if (command is not null && command.LocalFingerprint != review.LocalFingerprint) throw new InvalidOperationException("Confirm the previously saved transaction request before opening a new post-sync review. The original evidence remains saved.");
		if (command is null)
		{
			// The fingerprint and local-choice checks run only when building a new command. A
			// pending command with a matching fingerprint is resent as saved, without being
			// rebuilt from current local rows.
			if (Fingerprint(local) != review.LocalFingerprint) throw new InvalidOperationException("One or more local transaction records changed after review. Nothing was changed.");
			await ValidateLocalChoiceAsync(db, local, review.Snapshot, conflict, ct).ConfigureAwait(false);
			var payload = FinancialConflictGroupGateway.BuildReplacement(conflict.OrganizationId!, conflict.SyncConflictId, "accept-local-group", review.Snapshot, LocalProposalRecords(local, review.Snapshot), review.LocalFingerprint);
			// The request is saved before it is sent, so an interrupted answer can be recovered
			// with the same command ID instead of a second transaction.
			command = await FinancialGroupCommandStore.CreateAsync(db, new FinancialGroupCommandEntity { CommandId = (string)payload["command"]!["commandId"]!, MemberId = memberId, OrganizationId = review.OrganizationId, Kind = review.Kind, GroupId = review.GroupId, ConflictId = conflict.SyncConflictId, PayloadJson = payload["command"]!.ToJsonString(), LocalFingerprint = review.LocalFingerprint }, ct).ConfigureAwait(false);
			// The member is checked again after the save, so a command is never sent if the
			// signed-in member changed while it was being stored.
			await db.SaveChangesAsync(ct).ConfigureAwait(false); EnsureSameMember(memberId);
		}
		FinancialGroupCommandResult result;
		try
		{
			result = await gateway.SubmitAsync(command.PayloadJson, ct).ConfigureAwait(false);
			// A failed validation throws InvalidOperationException, which falls into the generic
			// catch below. A server answer that does not match is therefore audited as an unknown
			// result, and the command stays pending.
			ValidateCommandResult(db, command, result);
		}
		catch (FinancialGroupCommandRejectedException error) when (IsConfirmedRejection(command, error.ServerResponseJson))
		{
			// Only a rejection that proves nothing was committed completes the command. The
			// server's answer is kept as the after-state in history, and the exception is still
			// rethrown to the caller.
			command.ServerResponseJson = error.ServerResponseJson;
			await CompleteRejectedAsync(db, command, "Firebase did not commit the reviewed whole transaction. No local allocations or queued messages were changed.", ct).ConfigureAwait(false);
			throw;
		}
		catch (Exception)
		{
			// Any other failure, including cancellation, transport errors and unmatched
			// confirmations, records an audit entry but does not complete the command. A later
			// call with the same fingerprint resends the identical payload.
			await FinancialGroupCommandStore.WriteAuditAsync(db, command, "unknown-result", ct).ConfigureAwait(false);
			await db.SaveChangesAsync(ct).ConfigureAwait(false);
			throw;
		}
		// Completing the command and applying the confirmed server snapshot are saved by a single
		// SaveChanges, so the local copy is replaced only together with the command's completion.
		await FinancialGroupCommandStore.CompleteAsync(db, command, JsonSerializer.Serialize(result), ct).ConfigureAwait(false);
		ApplyCurrentServerSnapshot(db, result.Snapshot, conflict, memberId, acceptedLocal: true);
		await db.SaveChangesAsync(ct).ConfigureAwait(false);
	}, cancellationToken);

	/// <summary>
	/// Runs a chain of checks that a local choice must pass. No step changes data. The first failed
	/// rule throws with guidance for the reviewer.
	/// </summary>
	private static async Task ValidateLocalChoiceAsync(CharitySyncDbContext db, LocalState state, FinancialConflictGroupSnapshot server, SyncConflictEntity conflict, CancellationToken ct)
	{
		// Every server record must have a local counterpart. A row missing locally is treated as
		// not yet downloaded, never as a request to delete it.
		if (server.Records.Any(remote => !state.Records.Any(local => Key(local) == Key(remote)))) throw new InvalidOperationException("Firebase has an allocation missing from this device. Download or restore every canonical sibling before choosing local, or explicitly choose the complete Firebase version. Missing rows are never inferred to be deletion instructions.");
		var resultingRecords = LocalProposalRecords(state, server);
		// Additions are proposed records that the server does not have. Each one must qualify as a
		// fresh create below.
		var additions = resultingRecords.Where(row => !server.Records.Any(remote => Key(row) == Key(remote))).ToArray();
		ValidateLocalAdditionChoice(state, additions);
		// The proposal is the server snapshot with its records swapped for the resulting local
		// set, so its other snapshot fields come from the server.
		var proposed = server with { Records = resultingRecords }; ValidateSnapshot(proposed, conflict, false);
		// Both the proposed and the server records are checked, so a locked state on either side
		// blocks the choice. For example, an expense whose ApprovalStatus is "Approved" fails,
		// while an empty or "Draft" status passes this clause.
		foreach (var row in resultingRecords.Concat(server.Records))
			if (Property(row.Record, "Cleared").ValueKind == JsonValueKind.True || !string.IsNullOrEmpty(Text(row.Record, "DepositDate")) || !string.IsNullOrEmpty(Text(row.Record, "DepositBatchId")) || !string.IsNullOrEmpty(Text(row.Record, "ReconciledBankStatementCycleId")) || Property(row.Record, "ReconciledAtUtc").ValueKind == JsonValueKind.Number || (row.TableName == "ExpenseTransactions" && Text(row.Record, "ApprovalStatus") is { Length: > 0 } approvalStatus && approvalStatus != "Draft"))
				throw new InvalidOperationException("Choosing local is limited to uncleared, unposted receipts and draft payments, including explicit reviewed tombstones. Deposits, approvals, reconciliations and closed periods require their accounting correction workflow.");
		// A local tombstone over a live server record may change only IsDeleted. Its properties
		// are copied into a case-insensitive dictionary, IsDeleted is forced to false, and the
		// business JSON must then equal the server row.
		foreach (var local in resultingRecords.Where(Deleted))
		{ var remote = server.Records.SingleOrDefault(row => Key(row) == Key(local)); if (remote != null && !Deleted(remote)) { var props = local.Record.EnumerateObject().ToDictionary(property => property.Name, property => property.Value.Clone(), StringComparer.OrdinalIgnoreCase); props["IsDeleted"] = JsonSerializer.SerializeToElement(false); if (BusinessJson(db, local with { Record = JsonSerializer.SerializeToElement(props) }) != BusinessJson(db, remote)) throw new InvalidOperationException("An explicit deletion also changes the canonical record's amounts or other business values. Preserve the canonical evidence first, then delete the complete unposted transaction; a conflict choice cannot rewrite its removed history."); } }
		foreach (var remote in server.Records.Where(Deleted))
		{ var local = state.Records.Single(local => Key(local) == Key(remote)); if (!(Deleted(local) && BusinessJson(db, local) == BusinessJson(db, remote))) throw new InvalidOperationException("An existing Firebase tombstone cannot be changed or resurrected by a conflict choice. Restore its canonical history before making a new entry."); }
		var relevantState = state with { Records = resultingRecords };
		// Dependencies are checked against both the current server group and the proposed group,
		// so the result must hold in either view.
		await ValidateDependenciesAsync(db, relevantState, server, ct, true); await ValidateDependenciesAsync(db, relevantState, proposed, ct, true);
	}

	// Choosing local must never relabel the server's new record or inherit ancient server evidence;
	// unexpected records remain unresolved until reviewed.
	private static void ValidateLocalAdditionChoice(LocalState state, IReadOnlyList<FinancialConflictGroupRecord> additions)
	{
		foreach (var row in additions)
		{
			// Messages and conflicts are matched by building the same "table/recordId" string that
			// Key produces for the record.
			var messages = state.Messages.Where(message => message.TableName + "/" + message.RecordId == Key(row)).ToArray();
			var conflicts = state.Conflicts.Where(conflict => conflict.TableName + "/" + conflict.RecordId == Key(row)).ToArray();
			// Only a numeric Version of 0 or 1 counts as a possible first create. For example,
			// Version 2 or a string version fails, and the row is rejected below.
			var version = Property(row.Record, "Version"); bool retryCreate = version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out var create) && create is >= 0 and <= 1;
			// A new row qualifies only if it has no baseline, has at least one queued message, and
			// every message is an Upsert or UpsertTable expecting version 0 with no original
			// server version or JSON. It must also have no conflict carrying original server
			// evidence or an accepted fix-list review state.
			if (retryCreate && !state.Baselines.Any(baseline => baseline.TableName + "/" + baseline.RecordId == Key(row)) && messages.Length > 0 && messages.All(message => message.ExpectedVersion == 0 && message.Operation is "Upsert" or "UpsertTable" && !(message.OriginalServerVersion is > 0) && string.IsNullOrWhiteSpace(message.OriginalServerRecordJson)) && !conflicts.Any(conflict => conflict.OriginalServerVersion is > 0 || !string.IsNullOrWhiteSpace(conflict.OriginalServerRecordJson) || IsAcceptedFixListReviewState(conflict.ServerRecordJson))) continue;
			throw new InvalidOperationException(Key(row) + " has no safe new-allocation identity or contains prior server evidence. Restore the complete original group before choosing local; historical missing records are not recreated as new allocations.");
		}
	}
	private static void ValidateCommandResult(CharitySyncDbContext db, FinancialGroupCommandEntity command, FinancialGroupCommandResult result)
	{
		// The result must be accepted, echo the saved command ID, have a positive commit time,
		// carry a 64-character hex request hash, and return a snapshot for the same kind and
		// group.
		if (!result.Accepted || result.CommandId != command.CommandId || result.CommittedAtUtc <= 0 || result.RequestHash is not { Length: 64 } || !result.RequestHash.All(Uri.IsHexDigit) || result.Snapshot is null || result.Snapshot.Kind != command.Kind || result.Snapshot.GroupId != command.GroupId) throw new InvalidOperationException("Firebase did not confirm this exact whole-transaction request. Its recovery evidence remains saved.");
		// The table and record ID come from the saved payload rather than the conflict, so a
		// retried command is checked against what was actually sent.
		using var document = JsonDocument.Parse(command.PayloadJson); string table = Text(document.RootElement, "tableName"), id = Text(document.RootElement, "recordId");
		ValidateSnapshot(result.Snapshot, new SyncConflictEntity { OrganizationId = command.OrganizationId, TableName = table, RecordId = id }, false);
		var submitted = Property(document.RootElement, "records").EnumerateArray().Select(item => new FinancialConflictGroupRecord(Text(item, "tableName"), Text(item, "recordId"), Property(item, "record"))).ToArray();
		// The sorted key lists must be equal, and each submitted record's business JSON must match
		// its confirmed counterpart. An extra, missing or changed row therefore fails the
		// confirmation.
		if (!submitted.Select(Key).Order().SequenceEqual(result.Snapshot.Records.Select(Key).Order()) || submitted.Any(row => BusinessJson(db, row) != BusinessJson(db, result.Snapshot.Records.Single(remote => Key(remote) == Key(row))))) throw new InvalidOperationException("Firebase's confirmation does not match the complete submitted allocation set. No local records were replaced; recover the saved request.");
	}
	/// <summary>
	/// A rejection counts as confirmed only if it states notCommitted, echoes this command ID and a
	/// 64-hex hash, and gives a non-empty error other than "command_id_reused". JSON that cannot be
	/// parsed returns false and is treated as an unknown result.
	/// </summary>
	private static bool IsConfirmedRejection(FinancialGroupCommandEntity command, string json)
	{ try { using var document = JsonDocument.Parse(json); var root = document.RootElement; return Property(root, "notCommitted").ValueKind == JsonValueKind.True && Text(root, "commandId") == command.CommandId && Text(root, "requestHash") is { Length: 64 } hash && hash.All(Uri.IsHexDigit) && Text(root, "error") is { Length: > 0 } error && error != "command_id_reused"; } catch (JsonException) { return false; } }
	/// <summary>
	/// Completes the command and adds a non-restorable history entry, with the payload as before
	/// and the server response as after, in one database transaction. The member is rechecked
	/// first, and the timestamp is in Unix seconds.
	/// </summary>
	private async Task CompleteRejectedAsync(CharitySyncDbContext db, FinancialGroupCommandEntity command, string explanation, CancellationToken ct)
	{ await using var tx = await db.Database.BeginTransactionAsync(ct); EnsureSameMember(command.MemberId); FinancialGroupCommandStore.Complete(command); db.ChangeHistory.Add(new ChangeHistoryEntity { OrganizationId = command.OrganizationId, EntityType = "FinancialConflictGroup", EntityId = command.GroupId, Action = "SyncConflictGroupLocalRejected", Summary = explanation, BeforeJson = command.PayloadJson, AfterJson = command.ServerResponseJson, ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ChangedByMemberId = command.MemberId, IsRestorable = false }); db.SuppressAuditInfo = true; await db.SaveChangesAsync(ct); await tx.CommitAsync(ct); }
}
