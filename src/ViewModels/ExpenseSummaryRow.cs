/*
 * One expense category with its yearly summed amount, read from raw SQL.
 */
namespace CharitySync.ViewModels;

public class ExpenseSummaryRow
{
    public string Category { get; set; } = string.Empty;
    public decimal Amount { get; set; }
}
