/*
 * Builds a read-only reconciliation review for one bank statement cycle by loading the cycle's
 * income, expense and adjustment rows, plus lookup names, and turning each into a display record.
 * Income rows are merged by a group key, expense rows by their transaction header, and each
 * adjustment becomes one or two records. The records are totalled into a preview of the
 * statement's net against the cycle's statement total. Every query is no-tracking, so nothing
 * loaded here is saved through the context.
 */
using CharitySync.Data.Entities;
using CharitySync.Data;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialReconciliationService
{
    /// <summary>
    /// Needs a cycle with a bank account; GetStatementRangeAsync supplies the start and end used by
    /// all three row queries, so those queries see the same date range.
    /// </summary>
    public async Task<StatementReview> PreviewAsync(
        MembersContext db,
        BankStatementCycleEntity cycle,
        CancellationToken cancellationToken)
    {
        // Fails before any database work, so an unassigned cycle never produces a partial review.
        if (string.IsNullOrWhiteSpace(cycle.BankAccountId))
        {
            throw new InvalidOperationException("Select a bank account before reconciling this statement.");
        }

        var (start, end) = await GetStatementRangeAsync(
            db,
            cycle,
            cancellationToken).ConfigureAwait(false);

        var incomes = await StatementIncomeQuery(
                db,
                cycle,
                start,
                end)
            .AsNoTracking()
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var expenses = await StatementExpenseQuery(
                db,
                cycle,
                start,
                end)
            .AsNoTracking()
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var groupByIncome = await LoadIncomeGroupMapAsync(
                db,
                cycle.OrganizationId,
                incomes,
                cancellationToken)
            .ConfigureAwait(false);
        // Global query filters are bypassed here, so the organization condition is the only
        // scoping; the dictionary maps fund id to name for the labels below.
        var funds = await db.Funds
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(item => item.OrganizationId == cycle.OrganizationId)
            .ToDictionaryAsync(
                item => item.FundId,
                item => item.Name,
                cancellationToken)
            .ConfigureAwait(false);
        var categories = await db.BudgetCategories
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(item => item.OrganizationId == cycle.OrganizationId)
            .ToDictionaryAsync(
                item => item.BudgetCategoryId,
                item => item.Name,
                cancellationToken)
            .ConfigureAwait(false);
        // Takes income types that belong to no organization as well as this organization's own, so
        // shared types still resolve to a name.
        var incomeTypes = await db.IncomeTypes
            .AsNoTracking()
            .Where(item => item.OrganizationId == null
                || item.OrganizationId == cycle.OrganizationId)
            .ToDictionaryAsync(
                item => item.IncomeTypeId,
                item => item.Name,
                cancellationToken)
            .ConfigureAwait(false);
        // Nulls are removed so only real transaction headers are looked up, and Distinct keeps
        // each id once in the Contains list.
        var headerIds = expenses
            .Select(item => item.ExpenseTransactionId)
            .Where(id => id != null)
            .Distinct()
            .ToList();
        var headers = await db.ExpenseTransactions
            .AsNoTracking()
            .Where(item => item.OrganizationId == cycle.OrganizationId
                && headerIds.Contains(item.ExpenseTransactionId))
            .ToDictionaryAsync(
                item => item.ExpenseTransactionId,
                cancellationToken)
            .ConfigureAwait(false);

        // Incomes that share a group key become one record; an income with no key gets its own
        // "income:{id}" key, so for example ids 7 and 8 without groups stay two records.
        var records = incomes.GroupBy(
            item => groupByIncome.TryGetValue(item.IncomeId, out var groupKey)
                ? groupKey
                : $"income:{item.IncomeId}",
StringComparer.Ordinal)
            .Select(group =>
            {
                var first = group.First();
                // Linked means the income belongs to a loaded group, which decides both the title
                // and whether the group key is passed through as the link.
                var linked = groupByIncome.ContainsKey(first.IncomeId);
                // A linked income with a loaded organization is titled by its name; otherwise the
                // type name is used, and when the dictionary name differs from the navigation name
                // ignoring case the title becomes "Friendly: dictionaryName".
                var title = linked && first.Organization != null
                    ? first.Organization.Name
                    : incomeTypes.TryGetValue(first.IncomeTypeId, out var typeName)
                        && !string.Equals(
                            typeName,
                            first.IncomeType?.Name,
                            StringComparison.OrdinalIgnoreCase)
                        ? $"{FriendlyName(first.IncomeType?.Name)}: {typeName}"
                        : FriendlyName(first.IncomeType?.Name);

                // Date, description and fund come from the first row of the group, while the
                // amount is the sum of every row in it.
                return new StatementReviewRecord(
                    group.Key,
                    StatementReviewRecordKind.Income,
                    first.Date,
                    title,
                    first.Description,
                    funds.GetValueOrDefault(first.FundId, "Unknown fund"),
                    null,
                    group.Sum(item => item.Amount),
                    linked ? group.Key : null,
                    null,
                    null,
                    first.Organization?.Email,
                    first.Organization?.PhoneNumber);
            })
            .ToList();

        // Expenses are grouped by header id and fall back to their own budget expense id, so an
        // expense with no header forms a group of its own.
        records.AddRange(expenses
            .GroupBy(item => item.ExpenseTransactionId
                ?? item.BudgetExpenseId, StringComparer.Ordinal)
            .Select(group =>
            {
                var first = group.First();
                // The header is used only when the first row has a header id that was found for
                // this organization; otherwise it stays null.
                var header = first.ExpenseTransactionId != null
                    && headers.TryGetValue(
                        first.ExpenseTransactionId,
                        out var value)
                        ? value
                        : null;
                // A header flagged for remittance gives a trimmed remittance name as the title;
                // otherwise the contact's last name is used, and "Supplier" when that is null.
                var title = header is { HasRemittance: true }
                    ? header.RemittanceName!.Trim()
                    : first.LocalContact?.LastName;
                var remittance = header is { HasRemittance: true }
                    ? $"{title} EFT"
                    : null;

                // The group total is negated, so expense records carry outflows as negative
                // amounts, the same way bank fees do below.
                return new StatementReviewRecord(
                    group.Key,
                    StatementReviewRecordKind.Expense,
                    first.Date,
                    title ?? "Supplier",
                    first.Description,
                    funds.GetValueOrDefault(first.FundId, "Unknown fund"),
                    categories.GetValueOrDefault(
                        first.BudgetCategoryId,
                        "Uncategorized"),
                    -group.Sum(item => item.Amount),
                    null,
                    remittance,
                    first.ExpenseTransactionId,
                    null,
                    null);
            }));

        // A fee becomes one negative record and interest one positive record; any other kind
        // yields both, and the ":fee" and ":interest" suffixes keep the two record ids distinct.
        records.AddRange((await StatementAdjustmentQuery(
                    db,
                    cycle,
                    start,
                    end)
                .AsNoTracking()
                .ToListAsync(cancellationToken).ConfigureAwait(false))
            .SelectMany(IEnumerable<StatementReviewRecord> (item) => item.Kind switch
            {
                FinancialAdjustmentKind.Fee =>
                [
                    new StatementReviewRecord(
                        $"{item.FinancialAdjustmentId}:fee",
                        StatementReviewRecordKind.Adjustment,
                        item.Date,
                        "Bank Fee",
                        item.Description,
                        funds.GetValueOrDefault(item.FundId, "Unknown fund"),
                        categories.GetValueOrDefault(
                            item.BudgetCategoryId,
                            "Uncategorized"),
                        -item.FeeAmount,
                        null,
                        null,
                        null,
                        null,
                        null)
                ],
                FinancialAdjustmentKind.Interest =>
                [
                    new StatementReviewRecord(
                        $"{item.FinancialAdjustmentId}:interest",
                        StatementReviewRecordKind.Adjustment,
                        item.Date,
                        "Bank Interest",
                        item.Description,
                        funds.GetValueOrDefault(item.FundId, "Unknown fund"),
                        categories.GetValueOrDefault(
                            item.BudgetCategoryId,
                            "Uncategorized"),
                        item.InterestAmount,
                        null,
                        null,
                        null,
                        null,
                        null)
                ],
                _ =>
                [
                    new StatementReviewRecord(
                        $"{item.FinancialAdjustmentId}:fee",
                        StatementReviewRecordKind.Adjustment,
                        item.Date,
                        "Bank Fee",
                        item.Description,
                        funds.GetValueOrDefault(item.FundId, "Unknown fund"),
                        categories.GetValueOrDefault(
                            item.BudgetCategoryId,
                            "Uncategorized"),
                        -item.FeeAmount,
                        null,
                        null,
                        null,
                        null,
                        null),
                    new StatementReviewRecord(
                        $"{item.FinancialAdjustmentId}:interest",
                        StatementReviewRecordKind.Adjustment,
                        item.Date,
                        "Bank Interest",
                        item.Description,
                        funds.GetValueOrDefault(item.FundId, "Unknown fund"),
                        categories.GetValueOrDefault(
                            item.BudgetCategoryId,
                            "Uncategorized"),
                        item.InterestAmount,
                        null,
                        null,
                        null,
                        null,
                        null)
                ]
            }));
        var includedIncome = records
            .Where(item => item.Kind == StatementReviewRecordKind.Income)
            .Sum(item => item.IncludedAmount);
        // The expense total has its sign flipped so that statementNet can subtract it instead of
        // adding it.
        var includedExpenses = -records
            .Where(item => item.Kind == StatementReviewRecordKind.Expense)
            .Sum(item => item.IncludedAmount);
        var includedAdjustments = records
            .Where(item => item.Kind == StatementReviewRecordKind.Adjustment)
            .Sum(item => item.IncludedAmount);
        // Worked example: opening 1000, income 500, expenses 200 and adjustments -5 give a net of
        // 1295; with a statement total of 1300 the difference passed below is 5.
        var statementNet = cycle.OpeningBalance
            + includedIncome
            - includedExpenses
            + includedAdjustments;
        // The difference is the statement total minus the computed net, so a positive value means
        // the bank shows more than the included records explain.
        var preview = new ReconciliationPreview(
            cycle.BankStatementCycleId,
            cycle.OpeningBalance,
            includedIncome,
            includedExpenses,
            statementNet,
            cycle.StatementTotal,
            cycle.StatementTotal - statementNet,
            records.Count(item =>
                item.Kind == StatementReviewRecordKind.Income
                    && item.ClearedAllocationCount > 0),
            records.Count(item =>
                item.Kind == StatementReviewRecordKind.Expense
                    && item.ClearedAllocationCount > 0),
            includedAdjustments,
            records.Count(item =>
                item.Kind == StatementReviewRecordKind.Adjustment
                    && item.ClearedAllocationCount > 0));
        // Again scoped only by the explicit organization and account conditions; a missing account
        // leads to the generic name "Bank account".
        var account = await db.BankAccounts
            .IgnoreQueryFilters()
            .AsNoTracking()
            .FirstOrDefaultAsync(
                item => item.OrganizationId == cycle.OrganizationId
                    && item.BankAccountId == cycle.BankAccountId,
                cancellationToken)
            .ConfigureAwait(false);

        // The end date shown is one day before the range end, and records are ordered by date,
        // then kind, then record id compared ordinally, so ties sort the same way on every call.
        return new StatementReview(
            cycle.BankStatementCycleId,
            cycle.BankAccountId,
            account?.AccountName ?? "Bank account",
            start,
            end.AddDays(-1),
            cycle.IsReconciled,
            preview,
            records
                .OrderBy(item => item.Date)
                .ThenBy(item => item.Kind)
                .ThenBy(item => item.RecordId, StringComparer.Ordinal)
                .ToList())
        {
            ReconciledAtUtc = cycle.ReconciledAtUtc,
            ReconciledByMemberId = cycle.ReconciledByMemberId,
            ReopenReason = cycle.ReopenReason
        };
    }
}
