/*
 * Three operations of the financial posting service, each on its own DbContext from the factory.
 * Reversing a deposit reads the batch's cohort, requires it clean and active, marks the batch
 * reversed and detaches its live income rows, then saves and submits the rewritten graph.
 * Pending-operation recovery finds one unfinished saved command for the same organization and
 * member, resets its retry count and resubmits it. Listing pending commands only reads and checks
 * saved payloads and responses, turning any unreadable or inconsistent command into a
 * manual-review item.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>EF-backed local financial publication with optimistic whole-graph concurrency.</summary>
public sealed partial class FinancialPostingService : IFinancialPostingService, IFinancialApprovalService, IFinancialStatementService, IFinancialPeriodService, IFinancialAdjustmentPostingService
{
    private async Task<FinancialPostingResult> ReverseDepositCoreAsync(string organizationId, string? actor, string batchId, string reason, CancellationToken cancellationToken = default)
    {
        RequireActor(actor);
        // The reason is trimmed before the length check and again each time it is stored, so
        // surrounding whitespace never counts or persists.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length > MaximumStatementRecords) throw new InvalidOperationException("Enter a deposit reversal reason of at most 1,000 characters.");
        await using CharitySyncDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        Cohort g = await ReadCohortAsync(db, organizationId, "DepositBatches", batchId, cancellationToken).ConfigureAwait(false);
        // Both checks run before any record is rewritten, so a dirty or already inactive deposit
        // throws without changing anything.
        await RequireCleanAsync(db, organizationId, g, cancellationToken).ConfigureAwait(false); EnsureActiveDeposit(g);
        // Only three kinds of rows change. The batch row is marked reversed with the trimmed
        // reason and current member. Non-deleted Income rows whose DepositBatchId equals batchId
        // lose their batch link and deposit date and become uncleared. All other rows pass through
        // unchanged, including income already deleted or tied to another batch.
        List<FinancialConflictGroupRecord> records = g.Records.Select(row => row.TableName == "DepositBatches" ? Set(row, ("IsReversed", true), ("ReversalReason", reason.Trim()), ("ReversedByMemberId", memberContext.MemberId)) : row.TableName == "Income" && !Deleted(row.Record) && Text(row.Record, "DepositBatchId") == batchId ? Set(row, ("DepositBatchId", null), ("DepositDate", null), ("Cleared", false)) : row).ToList();
        AddLegacyDepositSnapshots(db, g, records);
        return await SaveAndSubmitAsync(db, organizationId, g, Ordered(records), "ReverseDeposit", reason.Trim(), cancellationToken, "BankAccountView", null, null).ConfigureAwait(false);
    }

    // Operation-addressed recovery is scoped by member as well as by
    // organization/command identity.
    public async Task<FinancialGroupOutboxProcessResult> ProcessPendingGroupOperationAsync(string organizationId, string memberId, string commandId, CancellationToken cancellationToken = default)
    {
        RequireMember(memberId);
        await using CharitySyncDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        db.SuppressAuditInfo = true;
        // SingleOrDefaultAsync returns null when nothing matches and throws if several rows match.
        // Only uncompleted commands whose ConflictId carries the pending prefix qualify, so
        // completed or otherwise marked commands count as unavailable.
        FinancialGroupCommandEntity? command = await db.FinancialGroupCommands.SingleOrDefaultAsync(row => row.CommandId == commandId && row.OrganizationId == organizationId && row.MemberId == memberId && row.CompletedUtc == null && row.ConflictId.StartsWith(PendingPrefix), cancellationToken).ConfigureAwait(false);
        if (command is null) throw new InvalidOperationException("The saved posting operation is unavailable for this signed-in member.");
        // Checked before the retry counter is touched, so a command needing draft review is left
        // exactly as saved.
        if (RequiresDraftReview(command)) throw new InvalidOperationException("This posting was accepted, but newer local drafts require an explicit complete-transaction review. Repeating confirmation cannot resolve those accounting choices.");
        // The zeroed retry count is saved before submission, so it persists even if
        // SubmitSavedAsync then throws.
        command.RetryAttemptCount = 0; await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return await SubmitSavedAsync(command, cancellationToken).ConfigureAwait(false);
    }

    // Inspection carries saved proof only; it does not retry or submit anything.
    public async Task<IReadOnlyList<FinancialPostingPendingItem>> LoadPendingAsync(string organizationId, string memberId, CancellationToken cancellationToken = default)
    {
        RequireMember(memberId);
        await using CharitySyncDbContext db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        db.SuppressAuditInfo = true;
        // No tracking, and results are ordered by creation time with CommandId breaking ties,
        // giving a stable list order.
        List<FinancialGroupCommandEntity> rows = await db.FinancialGroupCommands.AsNoTracking().Where(row => row.OrganizationId == organizationId && row.MemberId == memberId && row.CompletedUtc == null && row.ConflictId.StartsWith(PendingPrefix)).OrderBy(row => row.CreatedUtc).ThenBy(row => row.CommandId).ToListAsync(cancellationToken).ConfigureAwait(false);
        return rows.Select(command =>
        {
            try
            {
                using JsonDocument payload = FinancialConflictGroupGateway.ReadInspectionPayload(command.PayloadJson);
                // Any mismatch between the payload's identity fields and the stored command
                // columns or requested organization throws, sending this command to the
                // manual-review item below.
                if (Text(payload.RootElement, "commandId") != command.CommandId || Text(payload.RootElement, "organizationId") != organizationId || Text(payload.RootElement, "groupKind") != command.Kind || Text(payload.RootElement, "groupId") != command.GroupId) throw new InvalidOperationException("The saved request identity is inconsistent.");
                IReadOnlyList<FinancialConflictGroupRecord> records = RequestRecords(command);
                if (records.Any(row => Text(row.Record, "OrganizationId") != organizationId)) throw new InvalidOperationException("A saved request record has a different organization.");
                // Example: two live Income rows on account A and a DepositBatches row on B give
                // [A, B], so the item reports no single account; rows only on A report A.
                string[] accounts = records.Where(row => !Deleted(row.Record) && row.TableName is "Income" or "BudgetExpenses" or "ExpenseTransactions" or "DepositBatches" or "BankStatementCycles").Select(row => Text(row.Record, "BankAccountId")).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().ToArray();
                bool accepted = false;
                // Accepted is set only when a response exists, is not a confirmed rejection,
                // deserializes to a non-null result and passes ValidateAccepted.
                if (command.ServerResponseJson is not null && !ConfirmedRejection(command, command.ServerResponseJson))
                {
                    FinancialGroupCommandResult result = JsonSerializer.Deserialize<FinancialGroupCommandResult>(command.ServerResponseJson, JsonOptions) ?? throw new InvalidOperationException("No complete accepted proof is retained.");
                    ValidateAccepted(db, command, result); accepted = true;
                }
                // The last argument is true unless the command needs draft review, matching the
                // check that blocks ProcessPendingGroupOperationAsync.
                return new FinancialPostingPendingItem(command.CommandId, command.Kind, command.GroupId, Text(payload.RootElement, "operation") ?? "Posting", accounts.Length == 1 ? accounts[0] : null, command.CreatedUtc, command.RetryAttemptCount, command.LastError, accepted, !RequiresDraftReview(command));
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Text.Json.JsonException or KeyNotFoundException or ArgumentException or FormatException)
            { return new FinancialPostingPendingItem(command.CommandId, command.Kind, command.GroupId, "Manual evidence review", null, command.CreatedUtc, command.RetryAttemptCount, "This saved request or confirmation is incomplete, unreadable or inconsistent. Keep its original evidence for administrator review; it was not retried, deleted or marked accepted.", false, false); }
        }).ToList();
    }
}
