/*
 * Builds the page's markup controls, then binds them to the supplied view model.
 */
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class OrganizationAccessView : ContentPage
{
    public OrganizationAccessView(OrganizationAccessViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
	}
}
