/*
 * Hosts the admin data explorer page around its injected view model, and makes a back press cancel
 * an active search before leaving the page.
 */
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    public AdminDataExplorerView(AdminDataExplorerViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    protected override bool OnBackButtonPressed()
    {
        if (BindingContext is AdminDataExplorerViewModel { IsSearching: true } viewModel)
        {
            viewModel.ClearSearchCommand.Execute(null);
            // Returning true consumes the back press, so the page stays open.
            return true;
        }

        return base.OnBackButtonPressed();
    }
}
