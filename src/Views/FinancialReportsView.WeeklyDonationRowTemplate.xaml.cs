/*
 * Builds a weekly donation row in code: five labels bound to one WeeklyDonationRow, side by side
 * in a single-row grid.
 */
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    /// <summary>
    /// The factory runs once per created row, so rows never share label or grid instances.
    /// </summary>
    private static DataTemplate CreateWeeklyDonationRowTemplate() => new(() =>
    {
        var weekStart = new Label();
        // Typed lambda bindings assume each row's binding context is a WeeklyDonationRow.
        weekStart.SetBinding(Label.TextProperty, static (WeeklyDonationRow row) => row.WeekStart);

        var current = new Label();
        current.SetBinding(Label.TextProperty, static (WeeklyDonationRow row) => row.CurrentAmount);

        var benevolent = new Label();
        benevolent.SetBinding(Label.TextProperty, static (WeeklyDonationRow row) => row.BenevolentAmount);

        var designated = new Label();
        designated.SetBinding(Label.TextProperty, static (WeeklyDonationRow row) => row.DesignatedAmount);

        var total = new Label();
        total.SetBinding(Label.TextProperty, static (WeeklyDonationRow row) => row.TotalAmount);

        // Default column definitions are star-sized, splitting the width equally.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(),
                new ColumnDefinition(),
                new ColumnDefinition(),
                new ColumnDefinition(),
                new ColumnDefinition()
            }
        };
        // Omitting the row index places each label in row 0, in the column given.
        grid.Add(weekStart, 0);
        grid.Add(current, 1);
        grid.Add(benevolent, 2);
        grid.Add(designated, 3);
        grid.Add(total, 4);
        return grid;
    });
}
