/*
 * Decides which record a financial sync conflict review opens on. The review starts on the
 * conflict's own table and record. Only an Income or BudgetExpenses conflict whose server payload
 * reports "financial_group_review_required" with no current server row is looked at further. That
 * record must look brand new, with no server history, before the review is moved to an already
 * synchronized sibling income or expense transaction header. When the record is not new, or no
 * such anchor exists, the method throws. All of its own queries use AsNoTracking.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    private async Task<ReviewSeed> PrepareAsync(
        SyncConflictEntity conflict,
        CharitySyncDbContext db,
        CancellationToken ct)
    {
        // The default seed has its flag false, and it is returned unchanged for other tables,
        // other errors, or a payload whose "current" row is present.
        var seed = new ReviewSeed(conflict.TableName, conflict.RecordId, false);
        string table = conflict.TableName;
        if ((table == "Income" || table == "BudgetExpenses")
            && !string.IsNullOrWhiteSpace(conflict.ServerRecordJson))
        {
            using var document = JsonDocument.Parse(conflict.ServerRecordJson);
            if (Text(document.RootElement, "error") == "financial_group_review_required")
            {
                // A missing or null "current" element means the server holds no row for this
                // record, which is the only case that gets re-anchored.
                var current = Property(document.RootElement, "current");
                if (current.ValueKind == JsonValueKind.Undefined
                    || current.ValueKind == JsonValueKind.Null)
                {
                    var missingRecord = await FindGroupRowAsync(
                            db, conflict.TableName, conflict.RecordId, ct).ConfigureAwait(false);
                    var auditable = missingRecord as AuditableEntity;
                    // Take(101) reads one row past the limit of 100, so an over-limit count is
                    // seen without loading every pending row.
                    var pendingRows = await db.SyncOutboxMessages.AsNoTracking()
                        .Where(row => row.OrganizationId == conflict.OrganizationId
                            && row.TableName == conflict.TableName
                            && row.RecordId == conflict.RecordId
                            && row.ProcessedUtc == null)
                        .Take(101)
                        .ToListAsync(ct)
                        .ConfigureAwait(false);
                    // This is true only when the local row is auditable and its version is 0 or 1.
                    // A null version, or version 2, makes it false.
                    bool server = auditable?.Version.HasValue == true
                        && auditable.Version.GetValueOrDefault() >= 0
                        && auditable.Version.GetValueOrDefault() <= 1;
                    // Any of these marks the record as possibly known to the server already: no
                    // pending rows, more than 100, or a pending row that is not a first-time
                    // upsert or carries original server data. Original server data on the conflict
                    // itself counts too. For example, one pending "Upsert" with ExpectedVersion 0
                    // and no original data leaves this false, while an extra pending "Delete" row
                    // makes it true.
                    bool evidence = !server
                        || pendingRows.Count < 1
                        || pendingRows.Count > 100
                        || pendingRows.Any(row =>
                            row.ExpectedVersion != 0
                            || (row.Operation != "Upsert" && row.Operation != "UpsertTable")
                            || row.OriginalServerVersion is > 0
                            || !string.IsNullOrWhiteSpace(row.OriginalServerRecordJson))
                        || conflict.OriginalServerVersion is > 0
                        || !string.IsNullOrWhiteSpace(conflict.OriginalServerRecordJson);

                    // Because || short-circuits, the baseline lookup only runs when no other
                    // evidence was found. A baseline for this very record shows the server
                    // accepted it earlier.
                    bool acceptedOrphan = evidence
                        || await db.SyncServerBaselines.AnyAsync(row =>
                            row.OrganizationId == conflict.OrganizationId
                            && row.TableName == conflict.TableName
                            && row.RecordId == conflict.RecordId,
                            ct).ConfigureAwait(false);
                    if (acceptedOrphan)
                        throw new InvalidOperationException("The missing conflict record has historical or unknown server evidence. Restore its original complete transaction before reviewing; no sibling or deletion is inferred.");

                    // An income from another organization is not handled here and falls through to
                    // the final throw.
                    if (missingRecord is IncomeEntity income
                        && income.OrganizationId == conflict.OrganizationId)
                    {
                        string[] ids;
                        // With a group id, the siblings are the other incomes in that group,
                        // including rows hidden by query filters. Ordering by id makes the 101-row
                        // cut deterministic.
                        if (!string.IsNullOrWhiteSpace(income.IncomeGroupId))
                        {
                            ids = await db.Incomes.IgnoreQueryFilters().AsNoTracking()
                                .Where(row => row.OrganizationId == conflict.OrganizationId
                                    && row.IncomeGroupId == income.IncomeGroupId
                                    && row.IncomeId != income.IncomeId)
                                .OrderBy(row => row.IncomeId)
                                .Select(row => row.IncomeId)
                                .Take(101)
                                .ToArrayAsync(ct)
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            // Without a group id, the siblings are found through split allocations
                            // that name this income in either id slot.
                            var references = await db.IncomeSplitFundAllocations
                                .IgnoreQueryFilters().AsNoTracking()
                                .Where(row => row.OrganizationId == conflict.OrganizationId
                                    && (row.IncomeId1 == income.IncomeId
                                        || row.IncomeId2 == income.IncomeId))
                                .Take(101)
                                .ToListAsync(ct)
                                .ConfigureAwait(false);
                            if (references.Count > 100)
                                throw new InvalidOperationException(
                                    "The local split references exceed the complete review limit. All evidence remains saved.");
                            // Both ids of each allocation are gathered, the income's own id is
                            // removed and duplicates are dropped. For example, allocations (A,B)
                            // and (C,A) for income A give B and C.
                            ids = references.SelectMany(row => new[] { row.IncomeId1, row.IncomeId2 })
                                .Where(id => id != income.IncomeId)
                                .Distinct()
                                .ToArray();
                        }

                        // The group path can return 101 ids and the split path up to 200 ids from
                        // 100 rows, so this single check bounds both paths.
                        if (ids.Length > 100)
                            throw new InvalidOperationException(
                                "The complete receipt exceeds the safe review limit. Nothing was changed.");
                        // The anchor is the first sibling, in ordinal order, that has a server
                        // baseline. With no such sibling there is nothing accepted to review
                        // against.
                        string? siblingTransaction = await FindAcceptedFinancialTransactionAsync(
                                db,
                                conflict.OrganizationId,
                                "Income",
                                ids,
                                ct)
                            .ConfigureAwait(false);
                        if (siblingTransaction is not null)
                            seed = new ReviewSeed(
                                "Income",
                                siblingTransaction,
                                true);
                        else
                            throw new InvalidOperationException("This new allocation has no synchronized canonical sibling or payment header to anchor a complete review. Synchronize the accepted transaction's original records first; its amounts and historical records will not be guessed.");
                    }
                    else if (missingRecord is BudgetExpenseEntity expense
                        && expense.OrganizationId == conflict.OrganizationId
                        && !string.IsNullOrWhiteSpace(expense.ExpenseTransactionId))
                    {
                        // An expense is anchored on its transaction header, which must itself
                        // already have a server baseline.
                        string? siblingTransaction = await FindAcceptedFinancialTransactionAsync(
                                db,
                                conflict.OrganizationId,
                                "ExpenseTransactions",
                                new[] { expense.ExpenseTransactionId },
                                ct)
                            .ConfigureAwait(false);
                        if (siblingTransaction is not null)
                            seed = new ReviewSeed(
                                "ExpenseTransactions",
                                siblingTransaction, true);
                        else
                            throw new InvalidOperationException("This new allocation has no synchronized canonical sibling or payment header to anchor a complete review. Synchronize the accepted transaction's original records first; its amounts and historical records will not be guessed.");
                    }
                    else
                    {
                        // This is reached for any other entity type, an income or expense from
                        // another organization, or an expense without a transaction id.
                        throw new InvalidOperationException("This new allocation has no synchronized canonical sibling or payment header to anchor a complete review. Synchronize the accepted transaction's original records first; its amounts and historical records will not be guessed.");
                    }
                }
            }
        }

        // The seed is either the conflict's own record or the synchronized anchor with its flag
        // set to true.
        return seed;
    }

    /// <summary>
    /// The first of these rows (in ordinal id order) that the server has accepted, known by the
    /// server baseline this device keeps for it; null when none has been synchronized.
    /// </summary>
    private static async Task<string?> FindAcceptedFinancialTransactionAsync(CharitySyncDbContext db, string organizationId, string tableName, IReadOnlyCollection<string> recordIds, CancellationToken ct) =>
        (await db.SyncServerBaselines.AsNoTracking()
            .Where(row => row.OrganizationId == organizationId && row.TableName == tableName && recordIds.Contains(row.RecordId))
            .Select(row => row.RecordId).ToListAsync(ct).ConfigureAwait(false))
        .Order(StringComparer.Ordinal).FirstOrDefault();
}
