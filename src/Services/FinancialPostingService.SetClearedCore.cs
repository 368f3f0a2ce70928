/*
 * Sets or removes the cleared flag on a complete receipt, payment or deposit. SetClearedCoreAsync
 * reads the record's cohort of related rows and widens a receipt to its linked deposit batch. When
 * clearing is removed from a cohort matched to a bank statement, it unmatches through
 * UnmatchStatementAsync instead of editing rows. Otherwise it checks approval state, runs
 * RequireCleanAsync and, when clearing, RequireMonetaryIncomeAsync, then flags the live rows and
 * saves through SaveAndSubmitAsync. Each call opens and disposes its own database context.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using CharitySync.Data;
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public sealed partial class FinancialPostingService : IFinancialPostingService, IFinancialApprovalService,
    IFinancialStatementService, IFinancialPeriodService, IFinancialAdjustmentPostingService
{
    private async Task<FinancialPostingResult> SetClearedCoreAsync(string organizationId, string tableName, string recordId,
        bool cleared, CancellationToken cancellationToken = default)
    {
        // Any other table name fails here, before a database context is opened.
        if (tableName is not ("Income" or "BudgetExpenses" or "ExpenseTransactions"))
            throw new InvalidOperationException("Select a complete receipt or payment to change clearing.");
        await using CharitySyncDbContext database = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // The cohort's Kind, Id and SeedId decide the branches below.
        Cohort cohort = await ReadCohortAsync(database, organizationId, tableName, recordId, cancellationToken).ConfigureAwait(false);
        if (tableName == "Income")
        {
            // Collects the distinct non-blank deposit ids across live income rows. Two different
            // ids abort the change. Exactly one id replaces the cohort with that deposit batch's
            // cohort, so the whole deposit changes together. With no id, a live income row that
            // has a deposit date is rejected, except when clearing is being removed from a cohort
            // that already has a statement match.
            string[] linkedDeposits = cohort.Records.Where(row => row.TableName == "Income" && !Deleted(row.Record))
                .Select(row => Text(row.Record, "DepositBatchId")).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().ToArray();
            if (linkedDeposits.Length > 1) throw new InvalidOperationException(
                "The receipt has inconsistent deposit links; review its complete deposit before clearing.");
            if (linkedDeposits.Length == 1) cohort = await ReadCohortAsync(database, organizationId, "DepositBatches",
                linkedDeposits[0], cancellationToken).ConfigureAwait(false);
            else if (cohort.Records.Any(row => row.TableName == "Income" && !Deleted(row.Record) &&
                Property(row.Record, "DepositDate").ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)) &&
                (cleared || !cohort.Records.Any(row => !Deleted(row.Record) &&
                    Text(row.Record, "ReconciledBankStatementCycleId") is { Length: > 0 })))
                throw new InvalidOperationException(
                    "This legacy receipt has a deposit date but no complete deposit batch. Review its bank evidence before changing clearing.");
        }
        if (!cleared)
        {
            // The ids are compared ordinally, so ids that differ only in letter case count as two
            // statements and abort the change.
            string[] matchedCycles = cohort.Records.Where(row => !Deleted(row.Record) && row.TableName is "Income" or "BudgetExpenses" or "ExpenseTransactions")
                .Select(row => Text(row.Record, "ReconciledBankStatementCycleId")).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
            if (matchedCycles.Length > 1) throw new InvalidOperationException(
                "This complete transaction is linked to different statements. Review its full matching history before changing it.");
            // Removing clearing is also a statement decision, but cannot unmatch a completed statement.
            if (matchedCycles.Length == 1)
            {
                // The lookup is scoped to the organization, so a cycle id from another
                // organization reads as missing and is rejected like a reconciled statement.
                BankStatementCycleEntity? statement = await database.BankStatementCycles.AsNoTracking()
                    .SingleOrDefaultAsync(row => row.OrganizationId == organizationId && row.BankStatementCycleId == matchedCycles[0],
                        cancellationToken).ConfigureAwait(false);
                if (statement is null || statement.IsReconciled) throw new InvalidOperationException(
                    "Reopen the reconciled statement with an administrator and an audit reason before removing a transaction's clearing or match.");
                // Receipts are targeted by the cohort's SeedId, while payments and deposits use
                // its Id.
                FinancialStatementTarget target = cohort.Kind switch
                {
                    "Receipt" => new(StatementMatchKind.IncomeTransaction, cohort.SeedId),
                    "Payment" => new(StatementMatchKind.Expense, cohort.Id),
                    "Deposit" => new(StatementMatchKind.DepositBatch, cohort.Id),
                    _ => throw new InvalidOperationException("Select a complete matched receipt, payment or deposit.")
                };
                // The unmatch result is returned directly, so in this path the approval check,
                // validation and flag updates below never run.
                return await UnmatchStatementAsync(organizationId, statement.BankStatementCycleId, [target], cancellationToken).ConfigureAwait(false);
            }
        }
        // A submitted or rejected payment can still have an approval record waiting. Do not let clearing hide it as data
        // that no longer matches the visible current payment. (Approved iterations can be cleared normally.)
        if (cohort.Kind == "Payment" && cohort.Records.Any(row => row.TableName == "ExpenseTransactions"
            && Text(row.Record, "ApprovalStatus") is { Length: > 0 } status && status is not ("Draft" or "Approved")))
            throw new InvalidOperationException("A submitted or rejected payment cannot be cleared. Complete its approval workflow first.");
        // Runs before any row is changed, so a failed check leaves the stored records untouched.
        await RequireCleanAsync(database, organizationId, cohort, cancellationToken).ConfigureAwait(false);
        // Clearing is shared by receipt rows, deposit batches and bank matching. Even receipts inside a complete, legacy
        // cohort must be real monetary income records: one bad child would otherwise carry a false clearing state.
        if (cleared) await RequireMonetaryIncomeAsync(database, organizationId, cohort.Records, cancellationToken).ConfigureAwait(false);

        // Only live income and expense rows receive the new Cleared value. Deleted rows and rows
        // from other tables, such as the deposit batch row itself, pass through unchanged.
        List<FinancialConflictGroupRecord> values = cohort.Records.Select(row =>
            row.TableName is "Income" or "BudgetExpenses" or "ExpenseTransactions" && !Deleted(row.Record)
                ? Set(row, ("Cleared", cleared)) : row).ToList();
        if (cohort.Kind == "Deposit")
        {
            // For deposits, the batch must still be active, and legacy snapshots are added
            // alongside the updated values before the save.
            EnsureActiveDeposit(cohort);
            AddLegacyDepositSnapshots(database, cohort, values);
        }
        // The action name stays SetCleared in both directions. Only the description changes with
        // the cleared argument, and the source view is fixed to the bank account view.
        return await SaveAndSubmitAsync(database, organizationId, cohort, values,
            "SetCleared", cleared ? "Mark the complete receipt, payment or deposit cleared." : "Remove clearing from the complete receipt, payment or deposit.", cancellationToken, sourceView: "BankAccountView").ConfigureAwait(false);
    }
}
