/*
 * Blocks financial actions on income still tied to a deposit batch. It loads the allocations for
 * the given incomes, looks up their batches, and throws unless every allocation points to a fully
 * recorded reversal.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>
/// A deposit-evidence change can remain uncertain after reaching the server.
/// While it is unresolved, unrelated financial actions must not proceed under
/// unverified evidence.
/// </summary>
internal static class FinancialDepositEvidenceGuard
{
    internal static async Task RequireNoActiveDepositsAsync(
        CharitySyncDbContext db,
        string organizationId,
        IReadOnlyCollection<string> incomeIds,
        CancellationToken ct = default)
    {
        // Deleted allocation rows are not filtered out here, so they still reach the check below.
        var allocations = await db.DepositBatchAllocations.AsNoTracking()
            .Where(row => row.OrganizationId == organizationId && incomeIds.Contains(row.IncomeId))
            .ToListAsync(ct).ConfigureAwait(false);
        var batchIds = allocations
            .Select(row => row.DepositBatchId)
            .Distinct()
            .ToArray();
        // An empty income list, or incomes with no allocations, pass at once without a second
        // query.
        if (batchIds.Length == 0) return;
        var batches = await db.DepositBatches.AsNoTracking()
            .Where(row => row.OrganizationId == organizationId && batchIds.Contains(row.DepositBatchId))
            .ToDictionaryAsync(row => row.DepositBatchId, ct).ConfigureAwait(false);
        // Any single allocation blocks the action. It blocks if the allocation is deleted or its
        // batch is missing or deleted. It also blocks if the batch lacks any one of the reversal
        // flag, a positive ReversedAtUtc or a non-blank ReversalReason.
        var hasActive = allocations
            .Any(row =>
                row.IsDeleted ||
                !batches.TryGetValue(row.DepositBatchId, out var batch) ||
                batch.IsDeleted ||
                !batch.IsReversed ||
                batch.ReversedAtUtc is not > 0 ||
                string.IsNullOrWhiteSpace(batch.ReversalReason));
        if (hasActive)
            throw new InvalidOperationException("Financial evidence is being synchronised or recovered. Retry after sync completes; do not guess the outcome.");
    }
}
