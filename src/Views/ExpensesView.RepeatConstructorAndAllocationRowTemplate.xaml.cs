/*
 * Builds the expenses page: the constructor loads the XAML and then calls AddAllocationRow twice,
 * and a static factory produces the DataTemplate for one allocation row. Each row takes its picker
 * lists and remove command from the nearest ancestor whose binding context is an
 * ExpensesViewModel. Its own fields bind two-way to the row item.
 */
using CharitySync.ViewModels;
using CharitySync.Data.Entities;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class ExpensesView : ContentPage
{
    public ExpensesView()
    {
        // InitializeComponent runs first so the elements declared in the XAML exist before any
        // rows are added.
        InitializeComponent();
        AddAllocationRow();
        AddAllocationRow();
    }

    internal static DataTemplate CreateAllocationRowTemplate()
    {
        return new DataTemplate(() =>
        {
            // At runtime this walks up the visual tree to the first ancestor whose BindingContext
            // is an ExpensesViewModel. Bindings given this source read the page view model; the
            // others read the row item.
            var viewModelSource = new RelativeBindingSource(
                RelativeBindingSourceMode.FindAncestorBindingContext,
                typeof(ExpensesViewModel));

            var categoryPicker = new Picker
            {
                ItemDisplayBinding = new Binding(nameof(BudgetCategoryEntity.Name))
            };
            categoryPicker.SetBinding(Picker.ItemsSourceProperty,
                new Binding(nameof(ExpensesViewModel.BudgetCategories), source: viewModelSource));
            // nameof keeps only the last name, so the path is just SelectedCategory, resolved
            // against the row's own binding context rather than the view model.
            categoryPicker.SetBinding(Picker.SelectedItemProperty,
                new Binding(nameof(ExpensesViewModel.ExpenseAllocationRow.SelectedCategory), BindingMode.TwoWay));

            var fundPicker = new Picker
            {
                ItemDisplayBinding = new Binding(nameof(FundEntity.Name))
            };
            fundPicker.SetBinding(Picker.ItemsSourceProperty,
                new Binding(nameof(ExpensesViewModel.Funds), source: viewModelSource));
            fundPicker.SetBinding(Picker.SelectedItemProperty,
                new Binding(nameof(ExpensesViewModel.ExpenseAllocationRow.SelectedFund), BindingMode.TwoWay));

            var amountEntry = new Entry { Keyboard = Keyboard.Numeric };
            amountEntry.SetBinding(Entry.TextProperty,
                new Binding(nameof(ExpensesViewModel.ExpenseAllocationRow.Amount), BindingMode.TwoWay));

            var designatedCheckBox = new CheckBox();
            designatedCheckBox.SetBinding(CheckBox.IsCheckedProperty,
                new Binding(nameof(ExpensesViewModel.ExpenseAllocationRow.IsDesignated), BindingMode.TwoWay));

            var memoEntry = new Entry();
            memoEntry.SetBinding(Entry.TextProperty,
                new Binding(nameof(ExpensesViewModel.ExpenseAllocationRow.AllocationMemo), BindingMode.TwoWay));

            var removeButton = new Button { Text = "Remove" };
            removeButton.SetBinding(Button.CommandProperty,
                new Binding(nameof(ExpensesViewModel.RemoveAllocationCommand), source: viewModelSource));
            // The path "." passes the row item itself as the parameter to RemoveAllocationCommand.
            removeButton.SetBinding(Button.CommandParameterProperty, new Binding("."));

            // Five gaps of 8 take 40 units of width. The two Auto columns size to the check box
            // and the button, and the four Star columns split what remains equally.
            var grid = new Grid
            {
                ColumnSpacing = 8,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            grid.Add(categoryPicker, 0, 0);
            grid.Add(fundPicker, 1, 0);
            grid.Add(amountEntry, 2, 0);
            grid.Add(designatedCheckBox, 3, 0);
            grid.Add(memoEntry, 4, 0);
            grid.Add(removeButton, 5, 0);

            return grid;
        });
    }
}
