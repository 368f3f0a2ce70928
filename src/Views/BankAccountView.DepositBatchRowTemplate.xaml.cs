/*
 * Builds in code the row template for a list of deposit batches, where each row is a five-column
 * grid whose controls bind to the row item's DepositDate, Status, Reference, TotalAmount and
 * AllocationCount. Each editable control also binds its enabled state, through a shared helper, to
 * Access.CanEdit on the page's view model, so a user without edit access still sees the values but
 * cannot change them.
 */
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    /// <summary>
    /// The row's own binding context is the row item, so the relative source walks up to the
    /// nearest ancestor whose binding context is a BankAccountViewModel. A fresh Binding is created
    /// for each control.
    /// </summary>
    private static Binding CreateCanEditBinding()
    {
        return new Binding(
            "Access.CanEdit",
            source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(BankAccountViewModel)));
    }

    private static DataTemplate CreateDepositBatchRowTemplate()
    {
        return new DataTemplate(() =>
        {
            // The reference column takes the remaining width, and the other four columns size to
            // their content.
            var grid = new Grid
            {
                ColumnSpacing = 8,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var depositDate = new DatePicker();
            // The binding is two-way, so a picked date is written back to the row item.
            depositDate.SetBinding(DatePicker.DateProperty, new Binding(nameof(BankAccountViewModel.DepositBatchRow.DepositDate), BindingMode.TwoWay));
            depositDate.SetBinding(VisualElement.IsEnabledProperty, CreateCanEditBinding());
            grid.Add(depositDate, 0, 0);

            var status = new Label { VerticalOptions = LayoutOptions.Center };
            // Status is bound one way and has no CanEdit gate, so it is display-only.
            status.SetBinding(Label.TextProperty, new Binding(nameof(BankAccountViewModel.DepositBatchRow.Status)));
            grid.Add(status, 1, 0);

            var reference = new Entry();
            reference.SetBinding(Entry.TextProperty, new Binding(nameof(BankAccountViewModel.DepositBatchRow.Reference), BindingMode.TwoWay));
            reference.SetBinding(VisualElement.IsEnabledProperty, CreateCanEditBinding());
            grid.Add(reference, 2, 0);

            // The numeric keyboard only shapes on-screen input, and the typed text reaches
            // TotalAmount through the two-way binding.
            var totalAmount = new Entry { Keyboard = Keyboard.Numeric };
            totalAmount.SetBinding(Entry.TextProperty, new Binding(nameof(BankAccountViewModel.DepositBatchRow.TotalAmount), BindingMode.TwoWay));
            totalAmount.SetBinding(VisualElement.IsEnabledProperty, CreateCanEditBinding());
            grid.Add(totalAmount, 3, 0);

            var allocationCount = new Entry { Keyboard = Keyboard.Numeric };
            allocationCount.SetBinding(Entry.TextProperty, new Binding(nameof(BankAccountViewModel.DepositBatchRow.AllocationCount), BindingMode.TwoWay));
            allocationCount.SetBinding(VisualElement.IsEnabledProperty, CreateCanEditBinding());
            grid.Add(allocationCount, 4, 0);

            return grid;
        });
    }
}
