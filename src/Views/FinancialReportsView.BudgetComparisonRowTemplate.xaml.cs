/*
 * Builds the item template for budget comparison rows: each item becomes a one-row grid of six
 * equal columns, with one label per column bound to a BudgetComparisonRow property, so the
 * category, reference category, both actual amounts, difference and status line up across rows.
 */
using CharitySync.Services;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    private static DataTemplate CreateBudgetComparisonRowTemplate()
    {
        // The factory lambda runs for each item the template realises, so every row gets its own
        // grid and labels.
        return new DataTemplate(() =>
        {
            // Star widths split the space evenly, so column positions do not depend on text
            // length.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                }
            };

            var category = new Label();
            // Typed lambda bindings resolve against each row's binding context.
            category.SetBinding(Label.TextProperty, static (BudgetComparisonRow row) => row.Category);
            grid.Add(category, 0, 0);

            var referenceCategory = new Label();
            referenceCategory.SetBinding(Label.TextProperty, static (BudgetComparisonRow row) => row.ReferenceCategory);
            grid.Add(referenceCategory, 1, 0);

            var appActual = new Label();
            // The amount columns bind preformatted display strings rather than raw numbers.
            appActual.SetBinding(Label.TextProperty, static (BudgetComparisonRow row) => row.AppActualDisplay);
            grid.Add(appActual, 2, 0);

            var referenceActual = new Label();
            referenceActual.SetBinding(Label.TextProperty, static (BudgetComparisonRow row) => row.ReferenceActualDisplay);
            grid.Add(referenceActual, 3, 0);

            var difference = new Label();
            difference.SetBinding(Label.TextProperty, static (BudgetComparisonRow row) => row.DifferenceDisplay);
            grid.Add(difference, 4, 0);

            var status = new Label();
            status.SetBinding(Label.TextProperty, static (BudgetComparisonRow row) => row.Status);
            // Index 5 is the last of the six defined columns.
            grid.Add(status, 5, 0);

            return grid;
        });
    }
}
