/*
 * Code-behind that builds the admin data explorer page and binds it to its injected view model.
 */
using CharitySync.ViewModels;
using CharitySync.Views.Controls;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : AppPage
{
    public AdminDataExplorerView(AdminDataExplorerViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
