/*
 * Binds the injected view model as the page's binding context and, when the page loads, executes
 * its ApplyCommand if no income/expense series exists yet and it isn't busy.
 */
using System;
using Microsoft.Maui.Controls;
using CharitySync.ViewModels;
using System.Threading.Tasks;
using CharitySync.Services;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    public FinancialReportsView(FinancialReportsViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    private async void ContentPage_Loaded(object? sender, EventArgs e)
    {
        if (BindingContext is FinancialReportsViewModel vm && !vm.HasIncomeExpenseSeries && !vm.IsBusy)
        {
            await Task.Delay(50);
            // Re-checking after the 50 ms wait skips Apply if a series appeared or work started
            // meanwhile.
            if (!vm.HasIncomeExpenseSeries && !vm.IsBusy)
                vm.ApplyCommand.Execute(null);
        }
    }
}
