/*
 * Applies a server-accepted financial group operation by replacing local drafts with the server's
 * current records, inside one database transaction with an audit entry. The public entry point
 * first loads and validates the pending command and fetches the current server snapshot. It then
 * reopens the command inside the transaction and rebuilds the review, aborting if the fingerprint
 * no longer matches what the caller reviewed. After that it writes the audit, soft-deletes retired
 * drafts, upserts server records, and marks matching queued messages and conflicts as done. The
 * private helpers gate access, load the command with its accepted proof, and fetch a server
 * snapshot at least as new as that proof.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace CharitySync.Services;

public sealed partial class FinancialPostingService : IFinancialPostingService, IFinancialApprovalService, IFinancialStatementService, IFinancialPeriodService, IFinancialAdjustmentPostingService
{
    #region Accepted-operation recovery

    /// <summary>Apply the exact reviewed confirmed group. The caller must have refreshed its saved operation outcomes and owns the current edit-access proof. A later conflict for any record causes a conflict, not a partial replacement.</summary>
    public Task<FinancialGroupOutboxProcessResult> ApplyAcceptedRecoveryAsync(FinancialPostingRecoveryReview review, string reason, CancellationToken cancellationToken = default) => syncCoordinator.ExecuteAsync(async () =>
    {
        ArgumentNullException.ThrowIfNull(review);
        // The trimmed reason must be non-blank and no longer than MaximumStatementRecords
        // characters; it is stored in the audit and appended to the history summary.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length > MaximumStatementRecords) throw new InvalidOperationException("Enter a recovery audit reason of at most 1,000 characters after reviewing the differences.");
        RequireMember(review.MemberId);
        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false); db.SuppressAuditInfo = true;
        FinancialGroupCommandEntity command = await RequireRecoveryCommandAsync(db, review.OrganizationId, review.MemberId, review.CommandId, cancellationToken).ConfigureAwait(false);
        await RequireRecoveryAccessAsync(command).ConfigureAwait(false);
        // The server snapshot is fetched before the transaction opens, so the remote call does not
        // run while the transaction is held.
        var fresh = await ReadRecoveryCanonicalAsync(db, command, cancellationToken).ConfigureAwait(false);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The command is read again inside the transaction. The query requires CompletedUtc to be
        // null, so a command completed since the first read throws here instead of being applied
        // twice.
        command = await RequireRecoveryCommandAsync(db, review.OrganizationId, review.MemberId, review.CommandId, cancellationToken).ConfigureAwait(false);
        RecoveryState state = await ReadRecoveryStateAsync(db, command, fresh, cancellationToken).ConfigureAwait(false);
        var current = BuildRecoveryReview(db, command, fresh, state);
        // Any difference from the caller's review aborts before anything is written, so stale
        // review data can never overwrite drafts.
        if (current.ReviewFingerprint != review.ReviewFingerprint || current.Kind != review.Kind || current.GroupId != review.GroupId) throw new InvalidOperationException("The local drafts, recovery evidence or current server records changed after review. Nothing was overwritten. Review the accepted operation again.");
        await RequireRecoveryAccessAsync(command).ConfigureAwait(false);
        RequireMember(review.MemberId);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); bool period = command.Kind == "Period"; var canonicalKeys = fresh.Records.Select(Key).ToHashSet(StringComparer.Ordinal);
        // For non-period groups, retired rows are local records that are not deleted and have no
        // key in the server snapshot. Period groups never retire anything.
        FinancialConflictGroupRecord[] retired = period ? Array.Empty<FinancialConflictGroupRecord>() : state.Records.Where(q => !Deleted(q.Record) && !canonicalKeys.Contains(Key(q))).ToArray();
        // One unprovable row rejects the whole recovery, so retirement is all-or-nothing.
        if (retired.Any(s => !CanRetireUnsentRecoveryDraft(db, command, state, s))) throw new InvalidOperationException("An allocation absent from the current server transaction is not proved to be a never-sent device-only creation. Repair its complete allocation/deletion conflict first; recovery cannot assume it was deleted or moved.");
        // The before image keeps every local record, queued message, conflict and baseline that
        // the recovery supersedes. The after image keeps the server proof and the trimmed reason.
        string beforeJson = JsonSerializer.Serialize(new { capture = ReadCapture(command), originalRecords = state.Records, outbox = state.Messages, conflicts = state.Conflicts, baselines = state.Baselines, preservationEvidence = state.PreservationEvidence, queueProvenance = state.QueueProvenance }), afterJson = JsonSerializer.Serialize(new { command.CommandId, command.PayloadJson, command.ServerResponseJson, reviewedFingerprint = current.ReviewFingerprint, proof = fresh, accountingPeriod = period, reason = reason.Trim() });
        // Example: a 5 MiB before image plus a 4 MiB after image is 9 MiB, which throws. Nothing
        // has been saved or committed at this point, so the transaction is simply discarded.
        if (Encoding.UTF8.GetByteCount(beforeJson) + Encoding.UTF8.GetByteCount(afterJson) > 8 * 1024 * 1024) throw new InvalidOperationException("The complete recovery audit exceeds 8 MiB. No partial recovery was applied.");
        db.ChangeHistory.Add(new() { OrganizationId = command.OrganizationId, EntityType = "FinancialPosting", EntityId = command.GroupId, Action = period ? "AtomicPeriodAcceptedRecoveryReviewed" : "AtomicPostingAcceptedRecoveryReviewed", Summary = period ? "Applied only the reviewed current accounting-period lock. Newer financial source drafts and their queued versions/conflicts remain unchanged and require separate correction; this is not a new ledger confirmation. " + reason.Trim() : "Explicitly used the reviewed current server transaction. Superseded device drafts, queued versions and conflicts remain retained in this immutable audit. " + reason.Trim(), BeforeJson = beforeJson, AfterJson = afterJson, ChangedAtUtc = now, ChangedByMemberId = command.MemberId, IsRestorable = false });
        // Retirement is a soft delete through the IsDeleted and DeletedAtUtc properties. A retired
        // row that can no longer be found is skipped.
        foreach (var row in retired) { object? existing = await FindAsync(db, row.TableName, row.RecordId, cancellationToken).ConfigureAwait(false); if (existing is not null) { var entry = db.Entry(existing); entry.Property("IsDeleted").CurrentValue = true; entry.Property("DeletedAtUtc").CurrentValue = now; } }
        // Rows from ExpenseTransactions, DepositBatches and BankStatementCycles sort first and
        // link tables sort last. OrderBy is stable, so the order within each rank is kept.
        foreach (var row in fresh.Records.OrderBy(t => t.TableName is "ExpenseTransactions" or "DepositBatches" or "BankStatementCycles" ? 0 : t.TableName is "IncomeSplitFundAllocation" or "DepositBatchAllocations" or "BankStatementIncomeXrefs" ? 2 : 1))
        { var remote = JsonSerializer.Deserialize(row.Record.GetRawText(), EntityType(db, row.TableName).ClrType, JsonOptions)!; var existing = await FindAsync(db, row.TableName, row.RecordId, cancellationToken).ConfigureAwait(false); if (existing is null) db.Add(remote); else db.Entry(existing).CurrentValues.SetValues(remote); await SyncServerBaselineStore.RecordAsync(db, row.TableName, row.RecordId, row.Record, cancellationToken).ConfigureAwait(false); }
        // A local source record does not prove an unsuperseded delivery or unresolved record conflict. Retire only
        // exact versions explicitly replaced by the accepted current server proof or the explicit Unknown retirement.
        var supersededKeys = canonicalKeys.Concat(retired.Select(Key)).ToHashSet(StringComparer.Ordinal);
        // For a period group, only the queued message for this group's FinancialPeriodCloses row
        // is marked processed. Messages for other source records stay pending.
        foreach (var message in state.Messages.Where(message => supersededKeys.Contains(message.TableName + "/" + message.RecordId) && (!period || (message.TableName == "FinancialPeriodCloses" && message.RecordId == command.GroupId)))) { message.ProcessedUtc = now; message.LastError = "Superseded by explicitly reviewed canonical recovery; its exact queued version remains retained in the recovery audit."; }
        // Conflicts use the same key and period filter as the queued messages, so only those
        // versions are marked resolved.
        foreach (var conflict in state.Conflicts.Where(conflict => supersededKeys.Contains(conflict.TableName + "/" + conflict.RecordId) && (!period || (conflict.TableName == "FinancialPeriodCloses" && conflict.RecordId == command.GroupId)))) conflict.ResolvedUtc = now;
        FinancialGroupCommandStore.Complete(command); RequireMember(command.MemberId);
        // Saving before commit puts the history entry, the record changes and the completed
        // command in the same transaction.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false); await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Table names are gathered case-insensitively. A failure in the change notification is
        // swallowed because the data is already committed.
        var changedTables = fresh.Records.Concat(retired).Select(record => record.TableName).ToHashSet(StringComparer.OrdinalIgnoreCase); try { (messenger ?? WeakReferenceMessenger.Default).Send(new RemoteDataChangedMessage(command.OrganizationId, changedTables, false)); } catch (Exception) { }
        return new FinancialGroupOutboxProcessResult(new HashSet<string>(), false, true, false, period ? "The current server period lock is confirmed. Newer financial source drafts and their sync issues were retained unchanged; review and correct those separately. This did not re-close or re-validate the ledger." : "The current complete server transaction is applied. Superseded local drafts, queued versions and conflicts are preserved in the recovery audit; no replacement operation was sent.", command.CommandId, changedTables);
    }, cancellationToken);

    /// <summary>
    /// Rechecks edit rights for the page recorded in the command's payload. Only BankAccountView
    /// and ExpensesView sources are checked, and only when an auth service is present. The current
    /// member must be the command's member and must be able to edit that page.
    /// </summary>
    private async Task RequireRecoveryAccessAsync(FinancialGroupCommandEntity command)
    {
        RequireMember(command.MemberId); using var request = JsonDocument.Parse(command.PayloadJson); string source = Text(request.RootElement, "sourceView");
        if (source is "BankAccountView" or "ExpensesView" && (authService is not null && (authService.GetCurrentMemberId() != command.MemberId || !await authService.CanEditViewAsync(command.MemberId, source, command.OrganizationId).ConfigureAwait(false)))) throw new InvalidOperationException("Current edit permission for this operation's original page is required before replacing device drafts. The accepted request and all drafts remain retained.");
        RequireMember(command.MemberId);
    }

    /// <summary>
    /// Loads the single uncompleted command for this command, organization and member whose
    /// ConflictId starts with PendingPrefix. A missing row throws with a refresh hint.
    /// </summary>
    private static async Task<FinancialGroupCommandEntity> RequireRecoveryCommandAsync(CharitySyncDbContext db, string org, string member, string commandId, CancellationToken ct)
    {
        var command = await db.FinancialGroupCommands.SingleOrDefaultAsync(row => row.CommandId == commandId && row.OrganizationId == org && row.MemberId == member && row.CompletedUtc == null && row.ConflictId.StartsWith(PendingPrefix), ct).ConfigureAwait(false) ?? throw new InvalidOperationException("The accepted operation is unavailable for this member and organization. Refresh saved operations before continuing.");
        using var request = JsonDocument.Parse(command.PayloadJson);
        // The saved request must match the row on command id, organization, group kind and group
        // id. The command must also need draft review and carry a server response that is not a
        // confirmed rejection.
        if (Text(request.RootElement, "commandId") != command.CommandId || Text(request.RootElement, "organizationId") != org || Text(request.RootElement, "groupKind") != command.Kind || Text(request.RootElement, "groupId") != command.GroupId || !RequiresDraftReview(command) || command.ServerResponseJson is null || ConfirmedRejection(command, command.ServerResponseJson)) throw new InvalidOperationException("This operation has no retained accepted proof requiring draft review. Confirm its exact saved request first; an unknown outcome cannot be replaced or discarded.");
        // A response that deserializes to null is treated as unreadable and throws, so every draft
        // is kept.
        ReadCapture(command); var result = JsonSerializer.Deserialize<FinancialGroupCommandResult>(command.ServerResponseJson, JsonOptions) ?? throw new InvalidOperationException("The accepted-operation proof is unreadable. All drafts remain retained.");
        ValidateAccepted(db, command, result); return command;
    }

    /// <summary>
    /// Fetches the server's current records for the command's group. Statement groups use the
    /// statement confirmation endpoint, passing the captured original statement cycle row and, for
    /// UnmatchStatement requests, the saved statementUnmatches list.
    /// </summary>
    private async Task<FinancialConflictGroupSnapshot> ReadRecoveryCanonicalAsync(CharitySyncDbContext db, FinancialGroupCommandEntity command, CancellationToken ct)
    {
        using var request = JsonDocument.Parse(command.PayloadJson); var capture = ReadCapture(command);
        var fresh = command.Kind == "Statement" ? await conflictGateway.GetStatementConfirmationAsync(command.OrganizationId, command.GroupId, capture.Originals.SingleOrDefault(row => row.TableName == "BankStatementCycles" && row.RecordId == command.GroupId)?.Record, (Text(request.RootElement, "operation") == "UnmatchStatement") ? Property(request.RootElement, "statementUnmatches") : null, ct).ConfigureAwait(false) : await conflictGateway.GetAsync(command.OrganizationId, Text(request.RootElement, "tableName"), Text(request.RootElement, "recordId"), null, ct).ConfigureAwait(false);
        // The server response was already checked as present and readable by
        // RequireRecoveryCommandAsync, which is why the null-forgiving operators are used here.
        ValidateSnapshot(command, fresh); var accepted = JsonSerializer.Deserialize<FinancialGroupCommandResult>(command.ServerResponseJson!, JsonOptions)!.Snapshot;
        // Each accepted record must still appear with the same key and either a higher version or
        // the same version with identical business JSON. Example: accepted version 4 passes at
        // server version 5. It fails at version 3, at version 4 with changed business fields, or
        // when the record is missing.
        if (accepted.Records.Any(before => !fresh.Records.Any(after => Key(after) == Key(before) && (Version(after.Record) > Version(before.Record) || (Version(after.Record) == Version(before.Record) && BusinessJson(db, after, null) == BusinessJson(db, before, null)))))) throw new InvalidOperationException("The current server data is older than or omits accepted evidence. No recovery can overwrite drafts until that exact accepted outcome is visible.");
        RequireMember(command.MemberId); return fresh;
    }
    #endregion
}
