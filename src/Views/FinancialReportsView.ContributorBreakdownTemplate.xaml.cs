/*
 * Builds the row template for the contributor breakdown list: a single-row grid with one label per
 * breakdown property, each bound by name to the row's item.
 */
using CharitySync.Services;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    private static DataTemplate CreateContributorBreakdownTemplate()
    {
        // The factory runs for every item the template realizes, so each row gets its own grid and
        // labels.
        return new DataTemplate(() =>
        {
            // The five Star columns split the leftover width equally, and the Auto column sizes to
            // fit the Total text.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            AddBoundLabel(grid, 0, nameof(ContributorDonationBreakdown.Contributor));
            AddBoundLabel(grid, 1, nameof(ContributorDonationBreakdown.IncomeType));
            AddBoundLabel(grid, 2, nameof(ContributorDonationBreakdown.Fund));
            AddBoundLabel(grid, 3, nameof(ContributorDonationBreakdown.PaymentMethod));
            AddBoundLabel(grid, 4, nameof(ContributorDonationBreakdown.Members));
            AddBoundLabel(grid, 5, nameof(ContributorDonationBreakdown.Total));

            return grid;
        });
    }

    private static void AddBoundLabel(Grid grid, int column, string propertyName)
    {
        var label = new Label();
        // A path-only binding resolves against the label's inherited BindingContext, which is the
        // row's item.
        label.SetBinding(Label.TextProperty, new Binding(propertyName));
        // Every label goes in row 0, since the grid defines no rows.
        grid.Add(label, column, 0);
    }
}
