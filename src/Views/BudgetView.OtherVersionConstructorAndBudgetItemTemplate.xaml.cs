/*
 * Builds the budget page and a code-made row template for budget items. Each row binds entries for
 * category, frequency, annual budget and year-to-date expense two-way to the item. It then shows
 * twelve month labels and ends with an under/over label. Each month label joins the item with one
 * slot of the ancestor view model's MonthOrder through the supplied converter.
 */
using CharitySync.ViewModels;
using CharitySync.Data.Entities;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using CharitySync.Views.Controls;

namespace CharitySync.Views;

public partial class BudgetView : ContentPage
{
    public BudgetView()
    {
        InitializeComponent();
    }

    internal static DataTemplate CreateBudgetItemTemplate(IMultiValueConverter monthAmountConverter)
    {
        // The factory runs once for each row it creates, so every row gets its own controls and
        // bindings.
        return new DataTemplate(() =>
        {
            var row = new HorizontalStackLayout();

            var category = new Entry();
            category.SetBinding(Entry.TextProperty, new Binding(nameof(BudgetItemEntity.Category), BindingMode.TwoWay));
            row.Children.Add(category);

            var frequencyPaid = new Entry();
            frequencyPaid.SetBinding(Entry.TextProperty, new Binding(nameof(BudgetItemEntity.FrequencyPaid), BindingMode.TwoWay));
            row.Children.Add(frequencyPaid);

            // Months 0 to 11 give twelve labels; month 3, for example, binds to the path
            // "MonthOrder[3]".
            for (var month = 0; month < 12; month++)
            {
                var monthAmount = new Label();
                // The converter gets the whole item first, then the MonthOrder entry read from the
                // nearest ancestor BindingContext of type BudgetViewModel.
                monthAmount.SetBinding(Label.TextProperty, new MultiBinding
                {
                    Bindings =
                    {
                        new Binding("."),
                        new Binding(
                            $"{nameof(BudgetViewModel.MonthOrder)}[{month}]",
                            source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(BudgetViewModel)))
                    },
                    Converter = monthAmountConverter
                });
                row.Children.Add(monthAmount);
            }

            var budgetAnnualAmount = new Entry();
            budgetAnnualAmount.SetBinding(Entry.TextProperty, new Binding(nameof(BudgetItemEntity.BudgetAnnualAmount), BindingMode.TwoWay));
            row.Children.Add(budgetAnnualAmount);

            var expenseYtd = new Entry();
            expenseYtd.SetBinding(Entry.TextProperty, new Binding(nameof(BudgetItemEntity.ExpenseYTD), BindingMode.TwoWay));
            row.Children.Add(expenseYtd);

            var underOver = new Label();
            // No mode is given, so this label only shows the value and never writes it back.
            underOver.SetBinding(Label.TextProperty, new Binding(nameof(BudgetItemEntity.UnderOver)));
            row.Children.Add(underOver);

            return row;
        });
    }
}
