using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.ViewModels;

public partial class FinancialReportsViewModel
{
    /// <summary>How the income report breaks its totals down.</summary>
    private static class LedgerIncomeBreakdown
    {
        public const string Category = "Category";
        public const string Account = "Account";
    }

    /// <summary>The income categories every organization starts with.</summary>
    private static class BuiltInCategories
    {
        public const string Donation = "Donation";
        public const string Tithe = "Tithe";
    }

    /// <summary>A week ends on the Saturday after its Sunday start; a month on its last day.</summary>
    internal static DateTime GetIncomeReportPeriodEnd(DateTime periodStart, bool weekly) =>
        weekly ? periodStart.AddDays(6) : periodStart.AddMonths(1).AddDays(-1);

    /// <summary>
    /// One cell per fund column (general, benevolent, each restricted fund, other unrestricted) and
    /// the total; digital gifts count in the total only where they are the row's own.
    /// </summary>
    private static IReadOnlyList<IncomeReportRotatedCell> BuildRotatedCells(
        IEnumerable<IncomeReportDonationRow> rows,
        bool hasOtherUnrestricted,
        bool includeDigitalInTotal)
    {
        var list = rows.ToList();
        var cells = list
            .GroupBy(GetIncomeFundGroupKey)
            .Where(group => hasOtherUnrestricted || group.Key != "other-unrestricted")
            .Select(group => new IncomeReportRotatedCell(group.Key, group.Sum(row => row.Amount)))
            .ToList();
        cells.Add(new IncomeReportRotatedCell("total", list
            .Where(row => includeDigitalInTotal || !IsDigitalPaymentMethod(row.PaymentMethod))
            .Sum(row => row.Amount)));
        return cells;
    }

    /// <summary>Income recorded under an interest income type (its name holds "interest").</summary>
    private static bool IsInterestIncome(IReadOnlyDictionary<string, string> typeNames, IncomeEntity income) =>
        income.IncomeTypeId is not null
        && typeNames.TryGetValue(income.IncomeTypeId, out var name)
        && name.Contains("interest", StringComparison.OrdinalIgnoreCase);

    /// <summary>The interest income posted to each bank account from start up to the end date.</summary>
    private static async Task<IReadOnlyList<BankInterestIncome>> LoadBankInterestIncomeAsync(
        CharitySyncDbContext db,
        string organizationId,
        IReadOnlyDictionary<string, string> typeNames,
        DateTime start,
        DateTime endExclusive,
        CancellationToken cancellationToken)
    {
        var incomes = await db.Incomes.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId && !item.IsDeleted
                && item.DonationDate >= start && item.DonationDate < endExclusive)
            .ToListAsync(cancellationToken);
        return incomes
            .Where(item => IsInterestIncome(typeNames, item))
            .Select(item => new BankInterestIncome(item.BankAccountId, item.DonationDate, item.Amount))
            .ToList();
    }

    /// <summary>The budget of the months from January through the given month.</summary>
    private static decimal GetBudgetedAmountThrough(BudgetItemEntity item, int month) =>
        ResolveBudgetMonths(item).Take(month).Sum();
}
