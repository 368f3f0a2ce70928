/*
 * Builds the review list for one bank account and one statement cycle. It loads the cycle, then
 * reads expense lines, income rows and bank-routed adjustment credit lines dated inside a
 * whole-day window. It keeps only rows that are cleared and either not yet linked to a cycle or
 * linked to this one, and merges them into a single list ordered by date, then description.
 * Expense lines are grouped by their transaction id and their amounts are negated. Income is
 * grouped by receipt header when a receipt line links it, and adjustment lines pass through one by
 * one. Fund, income type and category names are loaded first and used only to label allocations.
 */
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialReconciliationService
{
    /// <summary>
    /// Lists the ledger activity already cleared against a bank statement.
    /// </summary>
    public async Task<IReadOnlyList<StatementReviewRecord>> GetStatementReviewAsync(
        string organizationId,
        string bankAccountId,
        string bankStatementCycleId,
        DateTime start,
        DateTime end)
    {
        // The context lives until the method returns, and every query uses AsNoTracking, so
        // nothing read here is tracked or saved.
        await using var db = await _factory.CreateDbContextAsync();
        // The window covers whole days: start moves back to midnight, and end moves forward to the
        // last tick of its own day, so an end of 14:30 still includes rows stamped late that
        // evening.
        start = start.Date;
        end = end.Date.AddDays(1).AddTicks(-1);
        // FirstAsync throws when no cycle matches the organization, account and id together, so a
        // mismatched cycle stops the call before any activity is read.
        var cycle = await db.BankStatementCycles.AsNoTracking()
            .FirstAsync(item => item.OrganizationId == organizationId && item.BankAccountId == bankAccountId && item.BankStatementCycleId == bankStatementCycleId);
        // These ids serve only to narrow the receipt lines loaded below to receipts that are not
        // archived and fall inside the window.
        var headerIds = await db.IncomeReceiptHeaders.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId && !item.RecordArchived && item.DonationDate >= start && item.DonationDate <= end)
            .Select(item => item.IncomeReceiptHeaderId)
            .ToListAsync();
        // Maps each linked income id to its receipt header; ToDictionaryAsync throws if one income
        // id appears on two such lines.
        var groupByIncome = await db.IncomeReceiptHeaderLines.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId && !item.RecordArchived && item.IncomeId != null && headerIds.Contains(item.IncomeReceiptHeaderId))
            .ToDictionaryAsync(item => item.IncomeId!, item => item.IncomeReceiptHeaderId);
        var funds = await LookupNamesAsync(db.Funds, item => item.FundId, item => item.FundName);
        var incomeTypes = await LookupNamesAsync(db.IncomeTypes, item => item.IncomeTypeId, item => item.IncomeTypeName);
        // Expense transaction headers are keyed by id so that a group's display text and reference
        // can prefer header values over the values on its first line.
        var headers = await db.ExpenseTransactions.AsNoTracking().Where(item => item.OrganizationId == organizationId && !item.RecordArchived).ToDictionaryAsync(item => item.ExpenseTransactionId);
        var categories = await LookupNamesAsync(db.Categories, item => item.CategoryId, item => item.CategoryName);
        // The date window and clearing test run in memory after ToListAsync. Groups are built only
        // from rows that already passed the clearing test, so the cleared sum and count equal the
        // full sum and count. Amounts are negated so that lines of 40 and 60 show as -100.
        var debits = (await db.Expenses.AsNoTracking()
                .Where(item => item.OrganizationId == organizationId && item.BankAccountId == bankAccountId && !item.RecordArchived && !item.IsLegacySettlementLine && item.ExpenseTransactionId != null)
                .ToListAsync())
            .Where(item => item.DateOccurred >= start && item.DateOccurred <= end)
            .Where(item => item.Cleared && (string.IsNullOrEmpty(item.ReconciledBankStatementCycleId) || item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId))
            .GroupBy(item => item.ExpenseTransactionId!)
            .Select(group => new StatementReviewRecord(
                group.Key,
                group.Min(item => item.DateOccurred),
                StatementReviewRecordKind.Expense,
                string.Join(" — ", new[] { group.First().Vendor, group.First().Description, group.First().Memo }.Where(item => !string.IsNullOrWhiteSpace(item))),
                -group.Sum(item => item.Amount),
                -group.Where(item => item.Cleared && (string.IsNullOrEmpty(item.ReconciledBankStatementCycleId) || item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId)).Sum(item => item.Amount),
                group.Count(),
                group.Count(item => item.Cleared && (string.IsNullOrEmpty(item.ReconciledBankStatementCycleId) || item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId)),
                DescribeReconciliationLinks(group.Select(item => item.ReconciledBankStatementCycleId), cycle.BankStatementCycleId))
            {
                // Vendor and description each fall back separately to the first line's value;
                // blank parts are dropped, and the remaining parts are joined with an em dash.
                DisplayDescription = string.Join(" — ", new[] { headers.GetValueOrDefault(group.Key)?.Vendor ?? group.First().Vendor, headers.GetValueOrDefault(group.Key)?.Description ?? group.First().Description }.Where(item => !string.IsNullOrWhiteSpace(item))),
                Reference = headers.GetValueOrDefault(group.Key)?.Memo ?? group.First().Memo ?? string.Empty,
                Allocations = group.Select(item => new StatementReviewAllocation(
                    item.ExpenseId, categories.GetValueOrDefault(item.CategoryId, item.CategoryId), null, -item.Amount,
                    item.Cleared && (string.IsNullOrEmpty(item.ReconciledBankStatementCycleId) || item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId) ? -item.Amount : decimal.Zero, item.ReconciledBankStatementCycleId)).ToList()
            });
        // Only positive amounts are read. The group key is the receipt header id when a receipt
        // line links the income, otherwise the income's own id, so incomes on one receipt collapse
        // into one record dated by their earliest LedgerDate.
        var incomeGroups = (await db.Income.AsNoTracking()
                .Where(item => item.OrganizationId == organizationId && item.BankAccountId == bankAccountId && !item.RecordArchived && item.Amount > decimal.Zero && item.DonationDate >= start && item.DonationDate <= end)
                .ToListAsync())
            .Where(item => item.Cleared && (string.IsNullOrEmpty(item.ReconciledBankStatementCycleId) || item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId))
            .GroupBy(item => groupByIncome.GetValueOrDefault(item.IncomeId, item.IncomeId))
            .Select(group => new StatementReviewRecord(
                group.Key,
                group.Min(item => ReconciliationGrouping.LedgerDate(item)),
                StatementReviewRecordKind.Income,
                group.First().Notes ?? "Income transaction",
                group.Sum(item => item.Amount),
                group.Where(item => item.Cleared && (string.IsNullOrEmpty(item.ReconciledBankStatementCycleId) || item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId)).Sum(item => item.Amount),
                group.Count(),
                group.Count(item => item.Cleared && (string.IsNullOrEmpty(item.ReconciledBankStatementCycleId) || item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId)),
                DescribeReconciliationLinks(group.Select(item => item.ReconciledBankStatementCycleId), cycle.BankStatementCycleId))
            {
                // The reference comes from the first row only, preferring its TransactionId and
                // then its DepositBatchId.
                Reference = group.First().TransactionId ?? group.First().DepositBatchId ?? string.Empty,
                Allocations = group.Select(item => new StatementReviewAllocation(
                    item.IncomeId, LookupName(funds, item.FundId), LookupName(incomeTypes, item.IncomeTypeId), item.Amount,
                    item.Cleared && (string.IsNullOrEmpty(item.ReconciledBankStatementCycleId) || item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId) ? item.Amount : decimal.Zero,
                    item.ReconciledBankStatementCycleId)).ToList()
            });
        // Only credit lines routed to this bank account are read. A line already linked to a cycle
        // is kept only when that cycle is this one, whatever its Cleared flag. An unlinked line
        // must be cleared, and for an uncleared line null is passed to DescribeActivityLink.
        var adjustmentBankLegs = (await db.FinancialAdjustmentLines.AsNoTracking()
                .Where(item => item.OrganizationId == organizationId && !item.RecordArchived
                    && item.RoutedAccountType == "Bank" && item.RoutedAccountId == bankAccountId && item.DebitCredit == "Credit")
                .ToListAsync())
            .Where(item => item.DateOccurred >= start && item.DateOccurred <= end)
            .Where(item => !string.IsNullOrWhiteSpace(item.ReconciledBankStatementCycleId)
                ? item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId
                : item.Cleared && (string.IsNullOrEmpty(item.ReconciledBankStatementCycleId) || item.ReconciledBankStatementCycleId == cycle.BankStatementCycleId))
            .Select(item => new FinancialAdjustmentBankLeg(
                item.FinancialAdjustmentId, item.FinancialAdjustmentLineId, item.DateOccurred, item.Counterparty, item.Description,
                item.Memo, item.Reference, item.Amount, item.ReconciledBankStatementCycleId,
                DescribeActivityLink(
                    !string.IsNullOrWhiteSpace(item.ReconciledBankStatementCycleId) ? item.ReconciledBankStatementCycleId
                        : item.Cleared ? item.ReconciledBankStatementCycleId : null,
                    cycle.BankStatementCycleId)))
            .ToList();
        // Incomes come first, then expenses, then adjustments; OrderBy and ThenBy are stable, so
        // rows that tie on both date and description keep that order.
        return incomeGroups.Concat(debits).Concat(adjustmentBankLegs).OrderBy(item => item.Date).ThenBy(item => item.Description).ToList();
    }
}
