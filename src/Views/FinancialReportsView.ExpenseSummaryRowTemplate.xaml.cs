/*
 * Builds a data template whose row is a one-row, three-column grid of labels showing an
 * ExpenseSummaryRow2's category, period amount and year-to-date amount.
 */
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class FinancialReportsView
{
    // Row layout for the expense summary: category, period amount and year-to-date amount
    private static DataTemplate CreateExpenseSummaryRowTemplate() =>
        new DataTemplate(() =>
        {
            // The category column gets whatever width the two auto-sized amount columns leave.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var category = new Label();
            // The bindings read from each row's BindingContext, which must be an
            // ExpenseSummaryRow2.
            category.SetBinding(Label.TextProperty, static (ExpenseSummaryRow2 row) => row.Category);

            var period = new Label();
            period.SetBinding(Label.TextProperty, static (ExpenseSummaryRow2 row) => row.Period);

            var ytd = new Label();
            ytd.SetBinding(Label.TextProperty, static (ExpenseSummaryRow2 row) => row.Ytd);

            // Grid.Add takes the column index before the row index.
            grid.Add(category, 0, 0);
            grid.Add(period, 1, 0);
            grid.Add(ytd, 2, 0);

            return grid;
        });
}
