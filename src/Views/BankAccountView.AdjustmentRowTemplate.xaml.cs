/*
 * Defines the per-row template that lays out one financial adjustment as a single six-column grid
 * row for the bank account page. The row has five editable fields and a read-only status, each
 * bound by property name to a FinancialAdjustmentRow.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    private static DataTemplate CreateAdjustmentRowTemplate()
    {
        // The factory runs each time the template is used, so every row gets its own controls, and
        // the bindings resolve against that row's BindingContext.
        return new DataTemplate(() =>
        {
            // The date, amount and status columns size to their content. The type, description and
            // accounts columns split the remaining width equally.
            var grid = new Grid
            {
                ColumnSpacing = 8,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var effectiveDate = new DatePicker();
            // TwoWay lets edits in the picker and entries write back to the row object.
            effectiveDate.SetBinding(DatePicker.DateProperty,
                new Binding(nameof(BankAccountViewModel.FinancialAdjustmentRow.EffectiveDate), BindingMode.TwoWay));
            grid.Add(effectiveDate, 0, 0);

            var adjustmentType = new Entry();
            adjustmentType.SetBinding(Entry.TextProperty,
                new Binding(nameof(BankAccountViewModel.FinancialAdjustmentRow.AdjustmentType), BindingMode.TwoWay));
            grid.Add(adjustmentType, 1, 0);

            var amount = new Entry { Keyboard = Keyboard.Numeric };
            amount.SetBinding(Entry.TextProperty,
                new Binding(nameof(BankAccountViewModel.FinancialAdjustmentRow.Amount), BindingMode.TwoWay));
            grid.Add(amount, 2, 0);

            var description = new Entry();
            description.SetBinding(Entry.TextProperty,
                new Binding(nameof(BankAccountViewModel.FinancialAdjustmentRow.Description), BindingMode.TwoWay));
            grid.Add(description, 3, 0);

            var accounts = new Entry();
            accounts.SetBinding(Entry.TextProperty,
                new Binding(nameof(BankAccountViewModel.FinancialAdjustmentRow.Accounts), BindingMode.TwoWay));
            grid.Add(accounts, 4, 0);

            var status = new Label { VerticalOptions = LayoutOptions.Center };
            // No mode is given, so Label.Text's default OneWay applies and the status only
            // displays.
            status.SetBinding(Label.TextProperty,
                new Binding(nameof(BankAccountViewModel.FinancialAdjustmentRow.Status)));
            grid.Add(status, 5, 0);

            return grid;
        });
    }
}
