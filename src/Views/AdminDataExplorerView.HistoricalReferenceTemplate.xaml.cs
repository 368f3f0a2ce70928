/*
 * Builds a MAUI data template that shows each FinancialHistoricalReferenceRecord as three stacked
 * labels: table name, record id and state.
 */
using CharitySync.Services;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    private static DataTemplate CreateHistoricalReferenceTemplate()
    {
        // The lambda builds a new set of labels each time the template is used, so displayed items
        // do not share controls.
        return new DataTemplate(() =>
        {
            var tableNameLabel = new Label();
            // These typed bindings read from each label's BindingContext, which must be a
            // FinancialHistoricalReferenceRecord.
            tableNameLabel.SetBinding(Label.TextProperty, static (FinancialHistoricalReferenceRecord record) => record.TableName);

            var recordIdLabel = new Label();
            recordIdLabel.SetBinding(Label.TextProperty, static (FinancialHistoricalReferenceRecord record) => record.RecordId);

            var stateLabel = new Label();
            stateLabel.SetBinding(Label.TextProperty, static (FinancialHistoricalReferenceRecord record) => record.State);

            // The order of Children sets the top-to-bottom order of the labels.
            return new VerticalStackLayout
            {
                Children = { tableNameLabel, recordIdLabel, stateLabel }
            };
        });
    }
}
