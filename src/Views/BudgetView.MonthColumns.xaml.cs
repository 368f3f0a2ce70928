using CommunityToolkit.Maui.Converters;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class BudgetView : ContentPage
{
    /// <summary>Builds the month columns whose header labels and grid placement
    /// come from the view model's month labels and month order.</summary>
    private void BuildMonthColumns(Grid host)
    {
        // Builds eight columns, for indexes 3 through 10. Each index is used both as the position
        // in MonthLabels for the header and as the position in MonthOrder for the grid column.
        for (int column = 3; column <= 10; column++)
            host.Children.Add(BuildMonthColumn(column));
    }

    /// <summary>One month column: header label, override panel shown in Overrides
    /// mode, simple-items list shown otherwise, bound to the shared selected item.</summary>
    private static View BuildMonthColumn(int column)
    {
        var header = new Label();
        header.SetBinding(Label.TextProperty, $"{nameof(BudgetViewModel.MonthLabels)}[{column}]");

        var overridesPanel = new ContentView();
        overridesPanel.SetBinding(VisualElement.IsVisibleProperty, nameof(BudgetViewModel.UseOverrides));

        var simplePanel = new ContentView();
        // The inverted binding guarantees exactly one of the two panels is visible at any time.
        simplePanel.SetBinding(VisualElement.IsVisibleProperty, nameof(BudgetViewModel.UseOverrides),
            converter: new InvertedBoolConverter());

        var items = new CollectionView { SelectionMode = SelectionMode.Single };
        // Two-way binding means every column's list reads and writes the same SelectedItem, which
        // keeps the selection in sync across columns.
        items.SetBinding(SelectableItemsView.SelectedItemProperty, nameof(BudgetViewModel.SelectedItem), BindingMode.TwoWay);
        simplePanel.Content = items;

        var monthColumn = new VerticalStackLayout { header, overridesPanel, simplePanel };
        // The grid column comes from MonthOrder at this index, not from the index itself, so the
        // configured order decides where each column sits.
        monthColumn.SetBinding(Grid.ColumnProperty, $"{nameof(BudgetViewModel.MonthOrder)}[{column}]");
        return monthColumn;
    }
}
