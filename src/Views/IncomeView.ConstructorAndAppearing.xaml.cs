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

    /// <summary>
    /// The page loads its lists each time it is shown, keeping the current sort and selection;
    /// organisation changes reload it through the view model's message.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await ((IncomeViewModel)BindingContext).LoadPageCommand.ExecuteAsync(true);
    }
}
