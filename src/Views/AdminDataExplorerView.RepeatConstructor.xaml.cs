/*
 * Loads the page's XAML layout, then binds its controls to the supplied view model.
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
}
