/*
 * Builds a budget page whose constructor connects a view model to a search and filter bar, a
 * progress stack, a status pane and a list container holding a BudgetListView. When the filter bar
 * raises FilterChanged, the page copies the bar's exclusion flag and query into the view model,
 * filters, then refreshes SortedItems. The page also builds a row template in code. Each row is a
 * 15-column grid holding the category, the payment frequency, twelve month amounts and a stack of
 * annual totals.
 */
using CharitySync.Data;
using CharitySync.ViewModels;
using CharitySync.Views.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class BudgetView : ContentPage
{
    public BudgetView(BudgetViewModel viewModel)
    {
        InitializeComponent();

        BindingContext = viewModel;
        searchFilterBar.BindingContext = viewModel;
        // The filter handler is attached only when ItemsModel is present, so without it the bar
        // never drives filtering.
        if (viewModel.ItemsModel is not null)
        {
            searchFilterBar.ItemsModel = viewModel.ItemsModel;
            searchFilterBar.FilterChanged += OnFilterChanged;
        }

        progressStack.BindingContext = viewModel.ProgressModel;

        if (viewModel.StatusPane is not null)
            statusPane.BindingContext = viewModel.StatusPane;

        listContainer.Content = new BudgetListView(viewModel, this.Resources);
    }

    private void OnFilterChanged(object? sender, EventArgs e)
    {
        // Events are ignored once the binding context is no longer a BudgetViewModel.
        if (BindingContext is not BudgetViewModel vm) return;
        vm.IsExcluded = searchFilterBar.IsExcluded;
        vm.FilterBySearch(searchFilterBar.Query);
        vm.SortedItems.Refresh();
    }

    internal DataTemplate CreateBudgetItemTemplate() => new DataTemplate(() => CreateBudgetItemRow());

    private Grid CreateBudgetItemRow()
    {
        // The columns are 2* category, 2* frequency, twelve 1* months in columns 2–13, and 2*
        // totals in column 14. That adds up to 18 star units, so each month cell gets 1/18 of the
        // width.
        var row = new Grid { Padding = new Thickness(8, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)));
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)));
        for (var month = 0; month < 12; month++)
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)));
        row.SetDynamicResource(VisualElement.BackgroundProperty, "ThemeSurfaceBrush");

        var category = new Label { LineBreakMode = LineBreakMode.TailTruncation };
        category.SetBinding(Label.TextProperty, new Binding("Category"));
        category.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
        row.Add(category, 0);

        var frequency = new Label { LineBreakMode = LineBreakMode.TailTruncation };
        frequency.SetBinding(Label.TextProperty, new Binding("FrequencyPaid"));
        frequency.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
        row.Add(frequency, 1);

        var monthConverter = FindMonthAmountConverter();
        for (var month = 0; month < 12; month++)
        {
            var amount = new Label();
            amount.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
            // Each month cell passes the whole row item and that position's MonthOrder entry from
            // the nearest ancestor BudgetViewModel context to the converter. For month = 3 it
            // reads MonthOrder[3] and lands in column 5, with the result shown as currency.
            amount.SetBinding(Label.TextProperty, new MultiBinding
            {
                Converter = monthConverter,
                StringFormat = "{0:C}",
                Bindings =
                {
                    new Binding("."),
                    new Binding($"MonthOrder[{month}]",
                        source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(BudgetViewModel)))
                }
            });
            row.Add(amount, 2 + month);
        }

        var totals = new VerticalStackLayout { HorizontalOptions = LayoutOptions.End };
        totals.Add(CreateTotalLabel("BudgetAnnualAmount", "Budget {0:C}"));
        totals.Add(CreateTotalLabel("ExpenseYTD", "Expense {0:C}"));
        // This label shows only a leading space before the currency value, with no caption.
        totals.Add(CreateTotalLabel("UnderOver", " {0:C}"));
        row.Add(totals, 14);

        return row;
    }

    private static Label CreateTotalLabel(string path, string format)
    {
        var label = new Label { HorizontalTextAlignment = TextAlignment.End };
        label.SetBinding(Label.TextProperty, new Binding(path, stringFormat: format));
        label.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
        return label;
    }

    /// <summary>
    /// A page-level resource takes precedence over an application resource. If neither holds the
    /// key, or the value is not an IMultiValueConverter, null is returned and the month bindings
    /// run without a converter.
    /// </summary>
    private IMultiValueConverter? FindMonthAmountConverter()
    {
        const string key = "MonthAmountMultiConverter";
        if (Resources.TryGetValue(key, out var local))
            return local as IMultiValueConverter;

        var app = Application.Current;
        if (app is not null && app.Resources.TryGetValue(key, out var shared))
            return shared as IMultiValueConverter;

        return null;
    }
}
