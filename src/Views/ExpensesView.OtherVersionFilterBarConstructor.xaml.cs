using CharitySync.ViewModels;
using CharitySync.Data.Entities;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;


#if WINDOWS
using Microsoft.UI.Windowing;
#endif

namespace CharitySync.Views;

public partial class ExpensesView : ContentPage
{

    public ExpensesView(ExpensesViewModel vm)
    {
        Microsoft.Maui.Controls.Application.Current.UserAppTheme = AppTheme.Light;

        InitializeComponent();
        BindingContext = vm;

        // Bridge filter bar → ViewModel
        FilterBar.SortFieldChanged += (_, field) => vm.SortCommand.Execute(field);
        FilterBar.AddNewClicked += (_, _) => vm.AddNew();
        FilterBar.ToggleDetailClicked += (_, _) => vm.ToggleVisibilityCommand.Execute(null);

        // Bridge ViewModel → filter bar
        vm.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(ExpensesViewModel.FilteredExpenses):
                    FilterBar.ItemsSource = vm.FilteredExpenses;
                    break;

                case nameof(ExpensesViewModel.SelectedExpense):
                    FilterBar.SelectedItem = vm.SelectedExpense;
                    break;

                case nameof(ExpensesViewModel.IsExpanded):
                    FilterBar.IsExpanded = vm.IsExpanded;
                    break;

                case nameof(ExpensesViewModel.ButtonImage):
                    FilterBar.ButtonImage = vm.ButtonImage;
                    break;

                case nameof(ViewModels.ExpensesViewModel.ToggleVisibilityCommand):
                    FilterBar.ToggleDetailCommand = vm.ToggleVisibilityCommand;
                    break;

                case nameof(ExpensesViewModel.OperationStatus):
                    FilterBar.Set(vm.OperationStatus);
                    break;

                case nameof(ExpensesViewModel.Access):
                    FilterBar.IsReadOnly = vm.Access?.IsReadOnly ?? false;
                    FilterBar.ReadOnlyMessage = vm.Access?.ReadOnlyMessage;
                    FilterBar.CanEdit = vm.Access?.CanEdit ?? false;
                    break;
            }
        };

        // Bind detail fields to the ViewModel
        CategoryPicker.SetBinding(Picker.ItemsSourceProperty, nameof(ExpensesViewModel.CategoryOptions));
        CategoryPicker.ItemDisplayBinding = new Binding(nameof(ExpensesViewModel.ExpenseCategoryOption.Display));
        CategoryPicker.SetBinding(Picker.SelectedItemProperty, nameof(ExpensesViewModel.SelectedCategoryOption));

        CategoryErrorLabel.SetBinding(Label.TextProperty, nameof(ExpensesViewModel.CategoryError));

        VendorEntry.SetBinding(Entry.TextProperty, "SelectedExpense.Vendor");
        AmountEntry.SetBinding(Entry.TextProperty, "SelectedExpense.Amount", stringFormat: "{0:F2}");

        FundPicker.SetBinding(Picker.ItemsSourceProperty, nameof(ExpensesViewModel.Funds));
        FundPicker.ItemDisplayBinding = new Binding(nameof(FundEntity.Name));
        FundPicker.SetBinding(Picker.SelectedItemProperty, nameof(ExpensesViewModel.SelectedFund));

        IsDesignatedSwitch.SetBinding(Switch.IsToggledProperty, "SelectedExpense.IsDesignated");

        VendorPicker.SetBinding(Picker.ItemsSourceProperty, nameof(ExpensesViewModel.Vendors));
        VendorPicker.ItemDisplayBinding = new Binding(nameof(ExpenseVendorEntity.Name));
        VendorPicker.SetBinding(Picker.SelectedItemProperty, nameof(ExpensesViewModel.SelectedVendor));

        DatePicker.SetBinding(DatePicker.DateProperty, "SelectedExpense.DateOccurred");

        BankAccountPicker.SetBinding(Picker.ItemsSourceProperty, nameof(ExpensesViewModel.BankAccounts));
        BankAccountPicker.ItemDisplayBinding = new Binding(nameof(BankAccountEntity.AccountName));
        BankAccountPicker.SetBinding(Picker.SelectedItemProperty, nameof(ExpensesViewModel.SelectedBankAccount));

        // Initial sync
        FilterBar.ItemsSource = vm.FilteredExpenses;
        FilterBar.SelectedItem = vm.SelectedExpense;
        FilterBar.IsExpanded = vm.IsExpanded;
        FilterBar.ToggleDetailCommand = vm.ToggleVisibilityCommand;
        // Set initial button state
        vm.ButtonImage = vm.IsExpanded ? "minus.png" : "plus.png"; // Initial button image
        FilterBar.ButtonImage = vm.ButtonImage;
        FilterBar.Set(vm.OperationStatus);

        FilterBar.IsReadOnly = vm.Access?.IsReadOnly ?? false;
        FilterBar.ReadOnlyMessage = vm.Access?.ReadOnlyMessage;
        FilterBar.CanEdit = vm.Access?.CanEdit ?? false;
    }
}
