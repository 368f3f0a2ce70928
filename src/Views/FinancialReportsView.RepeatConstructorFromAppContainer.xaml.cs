/*
 * Builds the financial reports page, taking its view model from the app's service container.
 */
using CharitySync.ViewModels;
using CommunityToolkit.Mvvm.Messaging;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    public FinancialReportsView()
    {
        InitializeComponent();
        // GetRequiredService throws if FinancialReportsViewModel was never registered.
        BindingContext = App.Services.GetRequiredService<FinancialReportsViewModel>();
    }
}
