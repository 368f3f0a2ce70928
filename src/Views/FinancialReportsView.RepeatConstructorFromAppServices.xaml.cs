/*
 * Loads the page's XAML layout, then binds it to a FinancialReportsViewModel obtained from
 * AppServices.
 */
using CharitySync.Helpers;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    public FinancialReportsView()
    {
        InitializeComponent();
        BindingContext = AppServices.GetRequiredService<FinancialReportsViewModel>();
    }
}
