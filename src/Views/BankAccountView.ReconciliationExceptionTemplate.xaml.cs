/*
 * Builds the row template for reconciliation exceptions: each row is a one-line grid of five
 * labels bound to the row's fields, plus a Review button that runs a command on the page's view
 * model and passes the row as its parameter.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Views;
using CharitySync.Services;
using System.Windows.Input;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    private static DataTemplate CreateReconciliationExceptionTemplate()
    {
        // The factory runs each time the template is realized, so every item gets its own
        // controls, and the bindings resolve against that item as BindingContext.
        return new DataTemplate(() =>
        {
            // Only the description column is Star, so it takes the leftover width while the other
            // five size to their content.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8
            };

            var categoryLabel = new Label();
            categoryLabel.SetBinding(Label.TextProperty,
                static (BankAccountViewModel.ReconciliationExceptionRow row) => row.Category);

            var dateLabel = new Label();
            dateLabel.SetBinding(Label.TextProperty,
                static (BankAccountViewModel.ReconciliationExceptionRow row) => row.TransactionDate);

            var descriptionLabel = new Label();
            descriptionLabel.SetBinding(Label.TextProperty,
                static (BankAccountViewModel.ReconciliationExceptionRow row) => row.Description);

            var amountLabel = new Label();
            amountLabel.SetBinding(Label.TextProperty,
                static (BankAccountViewModel.ReconciliationExceptionRow row) => row.Amount);

            var ageLabel = new Label();
            ageLabel.SetBinding(Label.TextProperty,
                static (BankAccountViewModel.ReconciliationExceptionRow row) => row.AgeText);

            var reviewButton = new Button { Text = "Review" };
            // The command lives on the page's view model, not on the row, so the source walks up
            // to the nearest ancestor whose BindingContext is a BankAccountViewModel.
            reviewButton.SetBinding(Button.CommandProperty,
                static (BankAccountViewModel viewModel) => (ICommand)viewModel.ReviewExceptionCommand,
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(BankAccountViewModel)));
            // With no explicit source this binds to the item's own context, so the command
            // receives the row that was tapped.
            reviewButton.SetBinding(Button.CommandParameterProperty,
                static (BankAccountViewModel.ReconciliationExceptionRow row) => row);

            // Column indices follow the ColumnDefinitions order above, and everything sits in row
            // 0.
            grid.Add(categoryLabel, 0, 0);
            grid.Add(dateLabel, 1, 0);
            grid.Add(descriptionLabel, 2, 0);
            grid.Add(amountLabel, 3, 0);
            grid.Add(ageLabel, 4, 0);
            grid.Add(reviewButton, 5, 0);

            return grid;
        });
    }
}
