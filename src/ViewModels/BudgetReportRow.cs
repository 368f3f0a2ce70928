/*
 * Holds one budget category's twelve monthly actuals and twelve planned amounts, and derives
 * year-to-date figures and currency strings from them. YtdTotal changes only when ComputeTotals
 * runs, so that call must follow any change to Months; every other figure is recomputed on each
 * read. The reports view model looks up the IsSummary rows named TOTAL INCOME and TOTAL SPENDING
 * for its header totals.
 */
using System.Linq;
using CharitySync.Helpers;

namespace CharitySync.ViewModels;

public class BudgetReportRow
{
    public BudgetReportRow(string category)
    {
        Category = category;
    }

    public string Category { get; }
    /// <summary>
    /// Index 0 is January and 11 is December, matching how JanDisplay to DecDisplay read them.
    /// </summary>
    public decimal[] Months { get; } = new decimal[12];
    public decimal[] PlannedMonths { get; } = new decimal[12];

    public decimal Monthly { get; set; }
    /// <summary>
    /// Sum of all twelve Months, set only by ComputeTotals and zero until it first runs.
    /// </summary>
    public decimal YtdTotal { get; private set; }
    public decimal December => Months[11];
    public decimal AnnualBudget { get; set; }
    public int MonthsElapsed { get; set; }

    /// <summary>
    /// Sums the first MonthsElapsed planned months after clamping that count to 0–12, then rounds
    /// to cents with halves going to even. With 100.005 planned and MonthsElapsed 1 this gives
    /// 100.00; MonthsElapsed 15 counts all twelve months, and a negative value counts none.
    /// </summary>
    public decimal YtdPlannedBudget => Math.Round(PlannedMonths.Take(Math.Clamp(MonthsElapsed, 0, 12)).Sum(), 2);
    /// <summary>
    /// Positive means actual is below plan to date: planned 300 and actual 350 give -50, which sets
    /// IsVarianceNegative.
    /// </summary>
    public decimal BudgetVariance => YtdPlannedBudget - YtdTotal;
    public decimal ActualRemaining => AnnualBudget - YtdTotal;

    public bool IsVarianceNegative => BudgetVariance < 0;
    public bool IsSummary { get; set; }

    public string MonthlyDisplay => Monthly.ToString("C", System.Globalization.CultureInfo.CurrentCulture);
    public string JanDisplay => Months[0].ToString("C", System.Globalization.CultureInfo.CurrentCulture);
    public string FebDisplay => Months[1].ToString("C", System.Globalization.CultureInfo.CurrentCulture);
    public string MarDisplay => Months[2].ToString("C", System.Globalization.CultureInfo.CurrentCulture);
    public string AprDisplay => Months[3].ToString("C", System.Globalization.CultureInfo.CurrentCulture);
    public string MayDisplay => Months[4].ToString("C", System.Globalization.CultureInfo.CurrentCulture);
    public string JunDisplay => Months[5].ToString("C", System.Globalization.CultureInfo.CurrentCulture);
    public string JulDisplay => Months[6].ToString("C", System.Globalization.CultureInfo.CurrentCulture);
    public string AugDisplay => Months[7].ToString("C", System.Globalization.CultureInfo.CurrentCulture);
    public string SepDisplay => Months[8].ToString("C", System.Globalization.CultureInfo.CurrentCulture);
    public string OctDisplay => Months[9].ToString("C", System.Globalization.CultureInfo.CurrentCulture);
    public string NovDisplay => Months[10].ToString("C", System.Globalization.CultureInfo.CurrentCulture);
    public string DecDisplay => Months[11].ToString("C", System.Globalization.CultureInfo.CurrentCulture);
    public string YtdTotalDisplay => YtdTotal.ToString("C", System.Globalization.CultureInfo.CurrentCulture);
    public string YtdPlannedBudgetDisplay => YtdPlannedBudget.ToString("C", System.Globalization.CultureInfo.CurrentCulture);
    public string BudgetVarianceDisplay => BudgetVariance.ToString("C", System.Globalization.CultureInfo.CurrentCulture);
    public string AnnualBudgetDisplay => AnnualBudget.ToString("C", System.Globalization.CultureInfo.CurrentCulture);
    public string ActualRemainingDisplay => ActualRemaining.ToString("C", System.Globalization.CultureInfo.CurrentCulture);

    public void ComputeTotals()
    {
        YtdTotal = Months.Sum();
    }
}
