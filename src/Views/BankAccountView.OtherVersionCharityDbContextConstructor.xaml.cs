/*
 * Builds the bank account page on a view model made from the given database context and account
 * code, starts that model loading in the background, and reloads it each time the page appears.
 */
using CharitySync.Data;
using CharitySync.Views.Controls;
using Microsoft.EntityFrameworkCore;
using CharitySync.ViewModels;
using Microsoft.Extensions.Configuration;
namespace CharitySync.Views;
public partial class BankAccountView : Microsoft.Maui.Controls.ContentPage {
    public BankAccountView(CharityDbContext dbContext, AccountCode accountCode) {
        InitializeComponent();
        _dbContext = dbContext;
        _accountCode = accountCode;
        _viewModel = new BankAccountViewModel(_dbContext, _accountCode);
        BindingContext = _viewModel;
        // The constructor cannot await, so loading is started and discarded here and may still be
        // running when the page first appears.
        _ = _viewModel.InitializeAsync();
    }

    protected override async void OnAppearing() {
        base.OnAppearing();
        using var _ = Microsoft.Maui.Controls.Application.Current.OnWindowInteraction();
        SearchBar.Focus();
        await _viewModel.ReloadAsync();
    }
}
