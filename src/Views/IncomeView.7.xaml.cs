using CharitySync.Platforms.Windows;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class IncomeView : ContentPage
{
    /// <summary>
    /// The view model is supplied by the caller, so the page never creates its own and shares
    /// whatever instance is injected.
    /// </summary>
    public IncomeView(IncomeViewModel vm)
    {
        InitializeComponent();
        ReceiptEditHost.Content = BuildReceiptEditSection();
        IncomeList.ItemTemplate = IncomeRowTemplate.Create();
        BindingContext = vm;
    }
}
