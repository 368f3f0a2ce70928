/*
 * Holds one category's app and reference budget figures side by side, with currency strings for
 * display.
 */
namespace CharitySync.Services;

public sealed record BudgetComparisonRow(
    string Category,
    string ReferenceCategory,
    decimal AppActual,
    decimal? ReferenceActual,
    decimal? Difference,
    decimal AppAnnualBudget,
    decimal? ReferenceAnnualBudget,
    string Status)
{
    public string AppActualDisplay => AppActual.ToString("C");
    /// <summary>
    /// A null amount shows as a dash; "C" uses the current culture's currency format.
    /// </summary>
    public string ReferenceActualDisplay => ReferenceActual?.ToString("C") ?? "—";
    public string DifferenceDisplay => Difference?.ToString("C") ?? "—";
}
