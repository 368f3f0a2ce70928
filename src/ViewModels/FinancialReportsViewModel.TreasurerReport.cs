/*
 * Builds the treasurer's report for the current organization and the selected year and month. It
 * first clears every section. It then loads funds, payment methods, income, expenses, adjustments,
 * bank cycles, interest income, bank accounts and budget items in one database session, and fills
 * the receipt, interest, special fund, balance summary, budget comparison and bank balance rows.
 * Fund figures come from BuildTreasurerFundRow: special funds are built one by one, while the
 * current and benevolent funds are each built as a group through predicates.
 * RefreshTreasurerSections runs once after clearing and again after filling.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CharitySync.Messages;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace CharitySync.ViewModels;

public partial class FinancialReportsViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    private async Task LoadTreasurerReportAsync(CancellationToken cancellationToken)
    {
        // Everything is reset before the organization check, so a missing organization leaves an
        // empty report rather than the previous one.
        TreasurerReceiptRows.Clear();
        TreasurerInterestRows.Clear();
        TreasurerSpecialFundRows.Clear();
        TreasurerBudgetComparisonRows.Clear();
        TreasurerBalanceSummaryRows.Clear();
        TreasurerBankBalanceRows.Clear();
        TreasurerCurrentExpenses = decimal.Zero;
        TreasurerCurrentReceipts = decimal.Zero;
        TreasurerCurrentDifference = decimal.Zero;
        TreasurerCurrentReimbursements = decimal.Zero;
        TreasurerDataNote = string.Empty;
        // Refreshing here shows the cleared sections before the first database await.
        RefreshTreasurerSections();

        // The id is copied once, so every query in this load uses the same organization even if
        // the field changes during an await.
        var organizationId = _currentOrgId;
        if (string.IsNullOrWhiteSpace(organizationId))
            return;

        // For report month 3, the period runs from the first of month 3 up to, but not including,
        // the first of month 4. The year bounds run from January 1 up to the next January 1. A
        // month outside 1 to 12 makes this constructor throw.
        var periodStart = new DateTime(SelectedYear, SelectedReportMonth, 1);
        var periodEndExclusive = periodStart.AddMonths(1);
        var yearStart = new DateTime(SelectedYear, 1, 1);
        var yearEndExclusive = yearStart.AddYears(1);

        await using var db = await _sessions.OpenAsync(cancellationToken);

        // This query has no deleted filter and bypasses query filters, so funds hidden by those
        // filters still supply names and pass the allocation check below.
        var funds = await db.Funds
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(item => item.OrganizationId == organizationId)
            .OrderBy(item => item.Name)
            .ToListAsync(cancellationToken);

        // Only non-deleted methods are loaded, so income paid with a deleted method gets an empty
        // method name.
        var methods = await db.PaymentMethods
            .AsNoTracking()
            .Where(item => !item.IsDeleted)
            .ToListAsync(cancellationToken);

        var typeNames = await LoadIncomeTypeNamesAsync(db, organizationId, cancellationToken);

        // There is no lower date bound: all history before the period end is loaded, and later
        // steps narrow it to the month or the year. The fund row builder receives the full lists.
        var incomes = await db.Incomes
            .AsNoTracking()
            .Where(item =>
                item.OrganizationId == organizationId &&
                !item.IsDeleted &&
                item.DonationDate < periodEndExclusive)
            .ToListAsync(cancellationToken);

        var expenses = await db.BudgetExpenses
            .AsNoTracking()
            .Where(item =>
                item.OrganizationId == organizationId &&
                !item.IsDeleted &&
                item.DateOccurred < periodEndExclusive)
            .ToListAsync(cancellationToken);
        var adjustments = await db.FinancialAdjustments
            .AsNoTracking()
            .Where(item =>
                item.OrganizationId == organizationId &&
                !item.IsDeleted &&
                item.EffectiveDate < periodEndExclusive)
            .ToListAsync(cancellationToken);

        var retainedFundIds = funds
            .Select(item => item.FundId)
            .ToHashSet(StringComparer.Ordinal);
        // Only adjustments with allocation JSON are read. A single leg that names a fund outside
        // the loaded set stops the whole report with an exception instead of giving partial
        // totals.
        if (adjustments
            .Where(item => item.FundAllocationsJson is not null)
            .SelectMany(item => FinancialAdjustmentFundAllocations.Read(item))
            .Any(leg => !retainedFundIds.Contains(leg.FundId)))
        {
            throw new InvalidOperationException(
                "A correction refers to a missing retained fund. Synchronize its original fund history before running the treasurer's report.");
        }

        // Cycles are loaded through the end of the selected year, not just the period end, so the
        // bank balance grid can show later months.
        var bankCycles = await db.BankStatementCycles
            .AsNoTracking()
            .Where(item =>
                item.OrganizationId == organizationId &&
                item.CycleDate < yearEndExclusive)
            .ToListAsync(cancellationToken);
        var interestIncomes = await LoadBankInterestIncomeAsync(
            db,
            organizationId,
            typeNames,
            yearStart,
            periodEndExclusive,
            cancellationToken);
        // This set covers accounts with a statement up to the period end, from any earlier year as
        // well.
        var reportedAccountIds = bankCycles
            .Where(item => item.CycleDate < periodEndExclusive)
            .Select(item => item.BankAccountId)
            .ToHashSet(StringComparer.Ordinal);
        var interestAccountIds = interestIncomes
            .Select(item => item.BankAccountId)
            .Distinct()
            .ToList();
        // A deleted account is kept only when it has a statement by the period end or recorded
        // interest in the year to date.
        var accounts = await db.BankAccounts
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(item =>
                item.OrganizationId == organizationId &&
                (!item.IsDeleted ||
                    reportedAccountIds.Contains(item.BankAccountId) ||
                    interestAccountIds.Contains(item.BankAccountId)))
            .OrderBy(item => item.AccountName)
            .ToListAsync(cancellationToken);

        // periodStart.Year equals SelectedYear, so only that year's budget is used.
        var budgetItems = await db.BudgetItems
            .AsNoTracking()
            .Where(item =>
                item.OrganizationId == organizationId &&
                !item.IsDeleted &&
                item.Year == periodStart.Year)
            .ToListAsync(cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();

        // The year choices come from the loaded income, expenses and cycles plus the selected
        // year, newest first. Income and expenses after the period end were not loaded, so they
        // add no years.
        var availableYears = incomes.Select(item => item.DonationDate.Year)
            .Concat(expenses.Select(item => item.DateOccurred.Year))
            .Concat(bankCycles.Select(item => item.CycleDate.Year))
            .Append(periodStart.Year)
            .Distinct()
            .OrderByDescending(value => value);
        foreach (var year in availableYears)
            EnsureYearOption(year);

        // ToDictionary throws if two funds or two methods share an id.
        var fundNames = funds.ToDictionary(item => item.FundId, item => item.Name, StringComparer.Ordinal);
        var methodNames = methods.ToDictionary(item => item.PaymentMethodId, item => item.Name, StringComparer.Ordinal);

        // Receipts cover only the report month and leave out interest income, which the interest
        // section shows. A missing fund becomes "Unassigned" and a missing type becomes "Income".
        // The trailing ?? also covers a type whose stored name is null.
        var incomeActivities = incomes
            .Where(item => item.DonationDate >= periodStart && !IsInterestIncome(typeNames, item))
            .Select(item => new TreasurerIncomeActivity(
                item.DonationDate,
                item.Amount,
                fundNames.GetValueOrDefault(item.FundId ?? string.Empty, "Unassigned"),
                methodNames.GetValueOrDefault(item.PaymentMethodId, string.Empty),
                typeNames.GetValueOrDefault(item.IncomeTypeId ?? string.Empty, "Income") ?? "Income"))
            .ToList();
        foreach (var row in BuildTreasurerReceiptRows(incomeActivities, periodStart))
            TreasurerReceiptRows.Add(row);

        // Interest cycles are limited to those of the selected year up to the end of the period.
        var interestCycles = bankCycles.Where(item => item.CycleDate >= yearStart && item.CycleDate < periodEndExclusive);
        foreach (var row in BuildBankInterestRows(accounts, interestCycles, interestIncomes, periodStart.Month))
            TreasurerInterestRows.Add(row);

        // Any fund whose name marks it as neither current nor benevolent counts as special.
        var specialFundIds = funds
            .Where(item => !IsCurrentFund(item.Name) && !IsBenevolentFund(item.Name))
            .Select(item => item.FundId)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var fund in funds.Where(item => specialFundIds.Contains(item.FundId)))
        {
            var row = BuildTreasurerFundRow(
                fund.Name,
                fund.FundId,
                periodStart,
                periodEndExclusive,
                incomes,
                expenses,
                adjustments);
            // Funds with no activity are left out, and that also keeps them out of the special
            // total below.
            if (row.HasActivity)
                TreasurerSpecialFundRows.Add(row);
        }

        var currentFundIds = funds
            .Where(item => IsCurrentFund(item.Name))
            .Select(item => item.FundId)
            .ToHashSet(StringComparer.Ordinal);
        var benevolentFundIds = funds
            .Where(item => IsBenevolentFund(item.Name))
            .Select(item => item.FundId)
            .ToHashSet(StringComparer.Ordinal);

        // The current and benevolent rows pass no fund id. Their predicates gather every fund in
        // the group, so several funds can combine into one row.
        var current = BuildTreasurerFundRow(
            "CURRENT",
            null,
            periodStart,
            periodEndExclusive,
            incomes,
            expenses,
            adjustments,
            incomePredicate: item => currentFundIds.Contains(item.FundId),
            expensePredicate: item => currentFundIds.Contains(item.FundId),
            adjustmentFundPredicate: fundId => currentFundIds.Contains(fundId));
        var benevolent = BuildTreasurerFundRow(
            "TOTAL BENEVOLENT",
            null,
            periodStart,
            periodEndExclusive,
            incomes,
            expenses,
            adjustments,
            incomePredicate: item => benevolentFundIds.Contains(item.FundId),
            expensePredicate: item => benevolentFundIds.Contains(item.FundId),
            adjustmentFundPredicate: fundId => benevolentFundIds.Contains(fundId));
        // The special total sums only the rows shown. A row is shown when any of its four parts,
        // the beginning balance included, is not zero, so a fund with only a balance still counts.
        var special = new TreasurerSpecialFundRow
        {
            FundName = "TOTAL SPEC. FUNDS",
            BeginningBalance = TreasurerSpecialFundRows.Sum(item => item.BeginningBalance),
            Received = TreasurerSpecialFundRows.Sum(item => item.Received),
            TransferOrAdjustment = TreasurerSpecialFundRows.Sum(item => item.TransferOrAdjustment),
            Disbursed = TreasurerSpecialFundRows.Sum(item => item.Disbursed),
        };

        foreach (var row in new[]
        {
            ToBalanceSummary(current),
            ToBalanceSummary(benevolent),
            ToBalanceSummary(special),
        })
        {
            TreasurerBalanceSummaryRows.Add(row);
        }

        // The grand total sums the three rows already added, since the sums run before this row
        // joins the collection. Beginning balances of 100, 50 and 25 give 175.
        TreasurerBalanceSummaryRows.Add(new TreasurerBalanceSummaryRow
        {
            FundClass = "GRAND TOTAL",
            BeginningBalance = TreasurerBalanceSummaryRows.Sum(item => item.BeginningBalance),
            Receipts = TreasurerBalanceSummaryRows.Sum(item => item.Receipts),
            TransferOrAdjustment = TreasurerBalanceSummaryRows.Sum(item => item.TransferOrAdjustment),
            Expenses = TreasurerBalanceSummaryRows.Sum(item => item.Expenses),
        });

        // Receipts of 1,000 and expenses of 800 give a difference of 200.
        TreasurerCurrentExpenses = current.Disbursed;
        TreasurerCurrentReceipts = current.Received;
        TreasurerCurrentDifference = TreasurerCurrentReceipts - TreasurerCurrentExpenses;
        // These are the month's current-fund receipts whose trimmed type name matches, ignoring
        // case. They remain part of the receipts above.
        TreasurerCurrentReimbursements = incomeActivities
            .Where(item =>
                IsCurrentFund(item.FundName) &&
                string.Equals(
                    item.IncomeType?.Trim(),
                    "Expense Reimbursement / Vendor Credit",
                    StringComparison.OrdinalIgnoreCase))
            .Sum(item => item.Amount);

        // Both lists run from January 1 to the period end, because the loads stopped at the period
        // end.
        var yearIncomes = incomes.Where(item => item.DonationDate >= yearStart).ToList();
        var yearExpenses = expenses.Where(item => item.DateOccurred >= yearStart).ToList();
        // The total budget sums all resolved months of each item, while the budgeted figure counts
        // only the months through the report month.
        var totalBudget = budgetItems.Sum(item => ResolveBudgetMonths(item).Sum());
        var budgetedExpenses = budgetItems.Sum(item => GetBudgetedAmountThrough(item, periodStart.Month));
        // Only current-fund spending counts as actual, because budgets are not fund-coded and
        // appear under Current; the Benevolent column takes the benevolent fund's own figures. An
        // expense with no fund maps to an empty name.
        var actualExpenses = yearExpenses
            .Where(item => IsCurrentFund(fundNames.GetValueOrDefault(item.FundId ?? string.Empty, string.Empty)))
            .Sum(item => item.Amount);
        var benevolentExpenses = yearExpenses
            .Where(item => IsBenevolentFund(fundNames.GetValueOrDefault(item.FundId ?? string.Empty, string.Empty)))
            .Sum(item => item.Amount);
        // Receipts and expenses are matched to a group by fund name, the same way as the actual
        // expenses above.
        var receiptsToDate = yearIncomes
            .Where(item => IsCurrentFund(fundNames.GetValueOrDefault(item.FundId ?? string.Empty, string.Empty)))
            .Sum(item => item.Amount);
        var benevolentReceipts = yearIncomes
            .Where(item => IsBenevolentFund(fundNames.GetValueOrDefault(item.FundId ?? string.Empty, string.Empty)))
            .Sum(item => item.Amount);

        // Budget rows put zero in the Benevolent column. Receipts of 5,000 against 4,000 budgeted
        // give 1,000 in the fourth row's difference.
        foreach (var row in new[]
        {
            new TreasurerBudgetComparisonRow("Total Budget", totalBudget, decimal.Zero),
            new TreasurerBudgetComparisonRow("YTD Budgeted Expenses", budgetedExpenses, decimal.Zero),
            new TreasurerBudgetComparisonRow("YTD Actual Expenses", actualExpenses, benevolentExpenses),
            new TreasurerBudgetComparisonRow("YTD Receipts", receiptsToDate, benevolentReceipts),
            new TreasurerBudgetComparisonRow("YTD Receipts to Budgeted Expenses", receiptsToDate - budgetedExpenses, benevolentReceipts),
            new TreasurerBudgetComparisonRow("YTD Receipts to Actual Expenses", receiptsToDate - actualExpenses, benevolentReceipts - benevolentExpenses),
        })
        {
            TreasurerBudgetComparisonRows.Add(row);
        }

        // Deleted accounts kept only for their interest income get no balance row here. They
        // appear only in the interest section.
        foreach (var account in accounts.Where(item => !item.IsDeleted || reportedAccountIds.Contains(item.BankAccountId)))
        {
            var row = new TreasurerBankBalanceRow
            {
                AccountName = account.AccountName,
            };

            // Cycles run from the start to the end of the selected year, so months after the report
            // month can be filled too, and no earlier year's statement fills a month.
            foreach (var monthGroup in bankCycles
                .Where(item => item.BankAccountId == account.BankAccountId && item.CycleDate >= yearStart)
                .GroupBy(item => item.CycleDate.Month))
            {
                // When a month has several cycles, the one with the latest date supplies the
                // total. Month 6 fills Months[5].
                row.Months[monthGroup.Key - 1] = monthGroup
                    .OrderByDescending(item => item.CycleDate)
                    .First()
                    .StatementTotal;
            }

            TreasurerBankBalanceRows.Add(row);
        }

        // A total row is added only when at least one account row exists, and it sums each month
        // across the account rows.
        if (TreasurerBankBalanceRows.Count > 0)
        {
            var totalRow = new TreasurerBankBalanceRow { AccountName = "TOTAL" };
            for (var month = 0; month < 12; month++)
                totalRow.Months[month] = TreasurerBankBalanceRows.Sum(item => item.Months[month]);

            TreasurerBankBalanceRows.Add(totalRow);
        }

        TreasurerDataNote =
            "Uses synchronized CharitySync income, expenses, funds, adjustments, budgets, and bank statement cycles. Interest is included once through recorded income in its assigned fund. The interest section uses recorded bank interest for months when the account's statements show no interest. Bank balances show recorded statement totals, including unreconciled cycles, and do not certify reconciliation. Fund balances are derived from recorded activity; verify approved opening fund balances before treating them as complete. Expense reimbursements remain in gross receipts; any net comparison subtracts them from both receipts and expenses without changing the difference. Budget items are shown under Current because budgets are not fund-coded.";

        // This second refresh publishes the filled sections.
        RefreshTreasurerSections();
    }
}
