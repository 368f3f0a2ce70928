/*
 * Builds, in code, the row template for the income list, where each row is a Grid with one
 * auto-sized column per cell, bound to the row item's display properties. CreateIncomeRowTemplate
 * returns a DataTemplate whose factory builds the cells left to right. Each cell goes through
 * AddCell, which appends a column and places the cell in it, and CreateLabel makes the plain text
 * cells. The expand button takes its command from the page's IncomeViewModel and sends its own row
 * item as the parameter.
 */
using CommunityToolkit.Mvvm.Input;
using CharitySync.Data.Entities;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class IncomeView : ContentPage
{
    public IncomeView()
    {
        InitializeComponent();
    }

    private static DataTemplate CreateIncomeRowTemplate()
    {
        // The factory lambda runs for each row the list creates, so every row gets its own
        // controls and bindings rather than sharing one set.
        return new DataTemplate(() =>
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.SetBinding(View.MarginProperty, nameof(IncomeModelViewEntity.DisplaySplitRowMargin));

            var expandButton = new Button();
            expandButton.SetBinding(Button.TextProperty, nameof(IncomeModelViewEntity.TransactionExpandGlyph));
            expandButton.SetBinding(VisualElement.IsVisibleProperty, nameof(IncomeModelViewEntity.CanExpandTransaction));
            // The command is on the view model, not on the row item, so the binding climbs to the
            // nearest ancestor whose BindingContext is an IncomeViewModel.
            expandButton.SetBinding(Button.CommandProperty, new Binding(
                nameof(IncomeViewModel.ToggleTransactionExpansionCommand),
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(IncomeViewModel))));
            // Passing "." hands the row item itself to the command, so it knows which transaction
            // to expand or collapse.
            expandButton.SetBinding(Button.CommandParameterProperty, ".");
            AddCell(row, expandButton);

            var connectorLabel = new Label();
            connectorLabel.SetBinding(Label.TextProperty, nameof(IncomeModelViewEntity.DisplaySplitConnector));
            connectorLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(IncomeModelViewEntity.ShowSplitConnector));
            AddCell(row, connectorLabel);

            var relationshipLabel = new Label();
            relationshipLabel.SetBinding(Label.TextProperty, nameof(IncomeModelViewEntity.DisplaySplitRelationshipText));
            relationshipLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(IncomeModelViewEntity.IsSplitTransaction));
            AddCell(row, relationshipLabel);

            // The text is fixed, and only its visibility follows the row item.
            var discrepancyLabel = new Label { Text = "!" };
            discrepancyLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(IncomeModelViewEntity.HasSplitDiscrepancy));
            AddCell(row, discrepancyLabel);

            AddCell(row, CreateLabel(nameof(IncomeModelViewEntity.DonorFullName)));
            AddCell(row, CreateLabel(nameof(IncomeModelViewEntity.IncomeTypeName)));
            AddCell(row, CreateLabel(nameof(IncomeModelViewEntity.DonorTypeName)));
            AddCell(row, CreateLabel(nameof(IncomeModelViewEntity.DisplayAmount)));
            AddCell(row, CreateLabel(nameof(IncomeModelViewEntity.DisplayFundName)));
            AddCell(row, CreateLabel(nameof(IncomeModelViewEntity.BankAccountName)));
            AddCell(row, CreateLabel(nameof(IncomeModelViewEntity.PaymentMethodName)));
            AddCell(row, CreateLabel(nameof(IncomeModelViewEntity.TransactionId)));
            AddCell(row, CreateLabel(nameof(IncomeModelViewEntity.Notes)));
            AddCell(row, CreateLabel(nameof(IncomeModelViewEntity.DonationDate)));
            AddCell(row, CreateLabel(nameof(IncomeModelViewEntity.InKind)));

            // A disabled checkbox with a OneWay binding shows Restriction without letting the list
            // change it. Cleared below works the same way.
            var restrictionBox = new CheckBox { IsEnabled = false };
            restrictionBox.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(IncomeModelViewEntity.Restriction), BindingMode.OneWay));
            AddCell(row, restrictionBox);

            AddCell(row, CreateLabel(nameof(IncomeModelViewEntity.DepositDate)));

            var clearedBox = new CheckBox { IsEnabled = false };
            clearedBox.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(IncomeModelViewEntity.Cleared), BindingMode.OneWay));
            AddCell(row, clearedBox);

            AddCell(row, CreateLabel(nameof(IncomeModelViewEntity.TransactionStatus)));

            var missingDataLabel = new Label();
            missingDataLabel.SetBinding(Label.TextProperty, nameof(IncomeModelViewEntity.MissingReferenceDataMessage));
            missingDataLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(IncomeModelViewEntity.HasMissingReferenceData));
            AddCell(row, missingDataLabel);

            return row;
        });
    }

    /// <summary>
    /// Without an explicit mode, Label.Text uses its default OneWay binding.
    /// </summary>
    private static Label CreateLabel(string path)
    {
        var label = new Label();
        label.SetBinding(Label.TextProperty, path);
        return label;
    }

    /// <summary>
    /// The column index is read after the column is added, so the first cell lands in column 0 and
    /// the fifth in column 4. The order of AddCell calls therefore fixes the column order.
    /// </summary>
    private static void AddCell(Grid row, View cell)
    {
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        Grid.SetColumn(cell, row.ColumnDefinitions.Count - 1);
        row.Children.Add(cell);
    }
}
