/*
 * Lists a member's unfinished saved postings and records sync conflicts when a posting command is
 * recovered. GetPendingItemsAsync reads incomplete group commands whose conflict ID carries the
 * pending prefix, oldest first, and fails rather than return a cut-down list.
 * RecordRecoveryConflictsAsync adds a conflict row for each affected local record that has no open
 * conflict. It then parks matching queued outbox edits. It only stages changes on the given
 * context; the caller must save them.
 */
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialPostingService : IFinancialPostingService, IFinancialApprovalService, IFinancialStatementService, IFinancialPeriodService, IFinancialAdjustmentPostingService
{
    /// <summary>
    /// Ordering by creation time, then command ID, gives a stable order even when two commands
    /// share a timestamp.
    /// </summary>
    public async Task<IReadOnlyList<FinancialPostingPendingItem>> GetPendingItemsAsync(string organizationId, string memberId, CancellationToken cancellationToken = default)
    {
        RequireMember(memberId);
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Fetch a small overflow row to detect the bounded result set without silently truncating.
        var rows = await db.FinancialGroupCommands
            .AsNoTracking()
            .Where(row => row.OrganizationId == organizationId && row.MemberId == memberId && row.CompletedUtc == null && row.ConflictId.StartsWith(PendingPrefix))
            .OrderBy(row => row.CreatedUtc)
            .ThenBy(row => row.CommandId)
            .Take(101)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Taking 101 rows means a 101st row proves the set is over the limit, so the call throws
        // instead of returning a partial list.
        if (rows.Count > MaximumRecords) throw new InvalidOperationException("More than 100 saved postings require explicit recovery review; the list was not silently truncated.");
        return rows.Select(row => new FinancialPostingPendingItem(row.CommandId, row.OperationName, row.ProjectKey, row.CreatedUtc, row.State)).ToArray();
    }

    /// <summary>
    /// Nothing here calls SaveChanges, so the added conflicts and edited outbox messages persist
    /// only if the caller saves db.
    /// </summary>
    private static async Task RecordRecoveryConflictsAsync(CharitySyncDbContext db, FinancialGroupCommandEntity command, IReadOnlySet<string> conflictKeys, IReadOnlyList<FinancialConflictGroupRecord> localRows, Capture capture, FinancialConflictGroupSnapshot fresh, CancellationToken ct)
    {
        // Only rows from these four tables whose record ID appears in conflictKeys get a conflict.
        var recoverable = localRows
            .Where(row => row.TableName is "Income" or "IncomeSplitFundAllocation" or "ExpenseTransactions" or "BudgetExpenses")
            .Where(row => conflictKeys.Contains(row.RecordId));
        foreach (var row in recoverable)
        {
            // An unresolved conflict for the same record already carries the review.
            if (await db.SyncConflicts.AnyAsync(item => item.OrganizationId == command.OrganizationId && item.TableName == row.TableName && item.RecordId == row.RecordId && item.ResolvedUtc == null, ct).ConfigureAwait(false))
                continue;

            // SingleOrDefault throws if the capture or the fresh snapshot holds two entries for
            // one record; either lookup may be null.
            var original = capture.Originals.SingleOrDefault(candidate => candidate.TableName == row.TableName && candidate.RecordId == row.RecordId);
            var server = fresh.Records.SingleOrDefault(candidate => candidate.TableName == row.TableName && candidate.RecordId == row.RecordId);
            db.SyncConflicts.Add(new SyncConflictEntity
            {
                OrganizationId = command.OrganizationId,
                TableName = row.TableName,
                RecordId = row.RecordId,
                CommandId = command.CommandId,
                LocalRecordJson = row.Record.GetRawText(),
                ServerRecordJson = JsonSerializer.Serialize(new { Record = server?.Record, Reason = RecoveryMissingCanonicalReason }),
                OriginalServerRecordJson = original?.Record.GetRawText(),
                OriginalServerVersion = original == null ? null : Version(original.Record),
                BaselineCapturedUtc = command.CreatedUtc,
                DetectedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
        }

        // Pending local edits to the same rows stay queued but stop retrying until the conflict is reviewed.
        foreach (var pending in await PendingRowsAsync(db, command.OrganizationId, localRows, ct).ConfigureAwait(false))
        {
            // SingleAsync throws if the pending outbox message no longer exists.
            var message = await db.SyncOutboxMessages.SingleAsync(row => row.SyncOutboxMessageId == pending.SyncOutboxMessageId, ct).ConfigureAwait(false);
            message.AttemptCount = 5;
            message.LastError = RecoveryQueuePausedMessage;
        }
    }
}
