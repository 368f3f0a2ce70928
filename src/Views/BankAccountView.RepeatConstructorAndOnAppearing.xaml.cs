/*
 * Page that receives its view model through the constructor, binds to it, and has it load bank
 * accounts every time the page is shown.
 */
using CharitySync.Controls;
using CharitySync.ViewModels;
using ClosedXML.Excel;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    public BankAccountView(BankAccountViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    private void OnSelectableHeaderControlPropertyChanged(object? sender, Microsoft.Maui.Controls.PropertyChangedEventArgs e)
    {
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // If the binding context is null or another type, loading is skipped.
        if (BindingContext is BankAccountViewModel viewModel)
        {
            await viewModel.LoadBankAccountsAsync();
        }
    }
}
