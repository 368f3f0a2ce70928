/*
 * Builds in code an item template showing a recovery difference as three stacked labels bound to
 * its table name, record id and description.
 */
using CharitySync.Services;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class ExpensesView : ContentPage
{
    private static DataTemplate CreateRecoveryDifferenceTemplate()
    {
        // The lambda runs for each view the template creates, giving every item fresh labels bound
        // against that item.
        return new DataTemplate(() =>
        {
            var tableNameLabel = new Label();
            tableNameLabel.SetBinding(Label.TextProperty, nameof(FinancialPostingRecoveryDifference.TableName));

            var recordIdLabel = new Label();
            recordIdLabel.SetBinding(Label.TextProperty, nameof(FinancialPostingRecoveryDifference.RecordId));

            var descriptionLabel = new Label();
            descriptionLabel.SetBinding(Label.TextProperty, nameof(FinancialPostingRecoveryDifference.Description));

            return new VerticalStackLayout
            {
                Children = { tableNameLabel, recordIdLabel, descriptionLabel }
            };
        });
    }
}
