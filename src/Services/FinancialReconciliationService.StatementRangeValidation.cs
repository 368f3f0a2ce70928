/*
 * Checks a bank statement cycle's dates before they are used, by throwing
 * InvalidOperationException when no account is given, the start is after the end, or the range
 * overlaps another non-deleted cycle of the same organization and account. Returning normally
 * means the range was accepted.
 */
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialReconciliationService
{
    internal static async Task ValidateStatementRangeAsync(
        CharitySyncDbContext db,
        string organizationId,
        string bankAccountId,
        string bankStatementCycleId,
        DateTime statementStartDate,
        DateTime statementEndDate,
        CancellationToken cancellationToken)
    {
        // Times are dropped so all comparisons are by calendar day, with both ends inclusive.
        DateTime start = statementStartDate.Date;
        DateTime end = statementEndDate.Date;
        if (string.IsNullOrWhiteSpace(bankAccountId))
            throw new InvalidOperationException("Select an account for every statement cycle.");
        if (start > end)
            throw new InvalidOperationException("The statement start date must be on or before its end date.");

        // The cycle being validated is excluded, so saving it again is not judged against its own
        // stored range.
        var existingCycles = await db.BankStatementCycles.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId &&
                           item.BankAccountId == bankAccountId &&
                           item.BankStatementCycleId != bankStatementCycleId &&
                           !item.IsDeleted)
            .Select(item => new { item.StatementStartDate, item.CycleDate })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // A cycle with no start date counts as the single day CycleDate. For example, an existing
        // 1–31 Jan overlaps a new 31 Jan–28 Feb, since 1 Jan <= 28 Feb and 31 Jan >= 31 Jan.
        var overlapping = existingCycles.FirstOrDefault(item =>
            (item.StatementStartDate?.Date ?? item.CycleDate.Date) <= end &&
            item.CycleDate.Date >= start);
        if (overlapping != null)
            throw new InvalidOperationException($"This statement period overlaps the existing period ending {overlapping.CycleDate:d}.");
    }
}
