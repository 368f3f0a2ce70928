/*
 * Builds the list row template for the bank account view, pairing one bank statement line with its
 * suggested local match. The template's factory creates fresh controls for each row and binds them
 * to a StatementMatchRow: a two-way selection checkbox, a match marker shown only when HasMatch is
 * true, and labels for date, amount, description, local match and confidence. These are laid out
 * left to right in one seven-column grid row.
 */
namespace CharitySync.Views;

using CharitySync.ViewModels;

public partial class BankAccountView : ContentPage
{
    /// <summary>
    /// Builds the row template for a bank statement line and its suggested local match.
    /// </summary>
    private static DataTemplate CreateStatementRowTemplate()
    {
        // The factory runs once per row that is built, so no controls are shared between rows; the
        // row item becomes the binding context.
        return new DataTemplate(() =>
        {
            var selected = new CheckBox();
            // Two-way, so ticking the box writes back to row.IsSelected as well as showing it.
            selected.SetBinding(CheckBox.IsCheckedProperty,
                static (BankAccountViewModel.StatementMatchRow row) => row.IsSelected,
                BindingMode.TwoWay);

            var matchIndicator = new BoxView
            {
                WidthRequest = 10,
                HeightRequest = 10,
                VerticalOptions = LayoutOptions.Center
            };
            // When HasMatch is false the marker is hidden and no longer takes up layout space.
            matchIndicator.SetBinding(VisualElement.IsVisibleProperty,
                static (BankAccountViewModel.StatementMatchRow row) => row.HasMatch);

            var date = new Label { VerticalOptions = LayoutOptions.Center };
            date.SetBinding(Label.TextProperty,
                static (BankAccountViewModel.StatementMatchRow row) => row.TransactionDate,
                stringFormat: "{0:d}");

            var amount = new Label { VerticalOptions = LayoutOptions.Center };
            amount.SetBinding(Label.TextProperty,
                static (BankAccountViewModel.StatementMatchRow row) => row.Amount,
                stringFormat: "{0:N2}");

            var description = new Label { VerticalOptions = LayoutOptions.Center };
            description.SetBinding(Label.TextProperty,
                static (BankAccountViewModel.StatementMatchRow row) => row.Description);

            var localMatch = new Label { VerticalOptions = LayoutOptions.Center };
            localMatch.SetBinding(Label.TextProperty,
                static (BankAccountViewModel.StatementMatchRow row) => row.LocalMatch);

            var confidence = new Label { VerticalOptions = LayoutOptions.Center };
            confidence.SetBinding(Label.TextProperty,
                static (BankAccountViewModel.StatementMatchRow row) => row.Confidence);

            // The Auto columns fit their content, and the two Star columns split the remaining
            // width equally between description and local match.
            var grid = new Grid
            {
                ColumnSpacing = 8,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            // Arguments are view, column, row; every control goes in row 0.
            grid.Add(selected, 0, 0);
            grid.Add(matchIndicator, 1, 0);
            grid.Add(date, 2, 0);
            grid.Add(amount, 3, 0);
            grid.Add(description, 4, 0);
            grid.Add(localMatch, 5, 0);
            grid.Add(confidence, 6, 0);

            return grid;
        });
    }
}
