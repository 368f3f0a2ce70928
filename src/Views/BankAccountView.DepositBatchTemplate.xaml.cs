/*
 * Builds in code the row template for a list of deposit batches. Each row is a grid with five
 * equal columns: date and reference editors, then read-only total, allocation count and status
 * labels. The controls bind to the row item, but the editors' enabled state comes from the
 * enclosing view model's access settings.
 */
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    private static DataTemplate CreateDepositBatchTemplate()
    {
        return new DataTemplate(() =>
        {
            // A new Binding is created on every call so each editor gets its own instance. It
            // resolves against the nearest ancestor whose binding context is a
            // BankAccountViewModel and reads Access.CanEdit there.
            static Binding CanEditBinding() => new Binding(
                "Access.CanEdit",
                source: new RelativeBindingSource(
                    RelativeBindingSourceMode.FindAncestorBindingContext,
                    typeof(BankAccountViewModel)));

            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                }
            };

            var depositDate = new DatePicker();
            // TwoWay writes the picked date back to the row.
            depositDate.SetBinding(DatePicker.DateProperty,
                new Binding(nameof(BankAccountViewModel.DepositBatchRow.DepositDate), BindingMode.TwoWay));
            depositDate.SetBinding(VisualElement.IsEnabledProperty, CanEditBinding());
            grid.Add(depositDate, 0);

            var reference = new Entry();
            reference.SetBinding(Entry.TextProperty,
                new Binding(nameof(BankAccountViewModel.DepositBatchRow.Reference), BindingMode.TwoWay));
            reference.SetBinding(VisualElement.IsEnabledProperty, CanEditBinding());
            grid.Add(reference, 1);

            // The three labels use default-mode bindings and only display values.
            var totalAmount = new Label();
            totalAmount.SetBinding(Label.TextProperty,
                new Binding(nameof(BankAccountViewModel.DepositBatchRow.TotalAmount)));
            grid.Add(totalAmount, 2);

            var allocationCount = new Label();
            allocationCount.SetBinding(Label.TextProperty,
                new Binding(nameof(BankAccountViewModel.DepositBatchRow.AllocationCount)));
            grid.Add(allocationCount, 3);

            var status = new Label();
            status.SetBinding(Label.TextProperty,
                new Binding(nameof(BankAccountViewModel.DepositBatchRow.Status)));
            grid.Add(status, 4);

            return grid;
        });
    }
}
