/*
 * Builds the display template for one bank interest report row as a grid of five labels, each
 * bound to one property of a BankInterestRow. A new grid and its labels are created each time the
 * template is instantiated.
 */
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    /// <summary>
    /// Row layout for the bank interest report: account, bank, account type,
    /// interest for the selected period and year-to-date interest.
    /// </summary>
    private static DataTemplate CreateBankInterestRowTemplate()
    {
        return new DataTemplate(() =>
        {
            // Five star-sized columns share the row width equally, so each field gets one fifth
            // whatever its text length.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                }
            };

            var accountNameLabel = new Label();
            // The typed lambda binding reads AccountName from the row set as the label's binding
            // context.
            accountNameLabel.SetBinding(Label.TextProperty, static (BankInterestRow row) => row.AccountName);
            // Grid.Add takes the column before the row, so this goes to column 0 of the single
            // row.
            grid.Add(accountNameLabel, 0, 0);

            var bankNameLabel = new Label();
            bankNameLabel.SetBinding(Label.TextProperty, static (BankInterestRow row) => row.BankName);
            grid.Add(bankNameLabel, 1, 0);

            var accountTypeLabel = new Label();
            accountTypeLabel.SetBinding(Label.TextProperty, static (BankInterestRow row) => row.AccountType);
            grid.Add(accountTypeLabel, 2, 0);

            var periodInterestLabel = new Label();
            // No format string is given, so the interest is shown in its default text form.
            periodInterestLabel.SetBinding(Label.TextProperty, static (BankInterestRow row) => row.PeriodInterest);
            grid.Add(periodInterestLabel, 3, 0);

            var ytdInterestLabel = new Label();
            ytdInterestLabel.SetBinding(Label.TextProperty, static (BankInterestRow row) => row.YtdInterest);
            grid.Add(ytdInterestLabel, 4, 0);

            // The labels inherit the grid's binding context, which is the row item.
            return grid;
        });
    }
}
