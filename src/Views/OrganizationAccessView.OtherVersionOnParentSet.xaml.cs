/*
 * Takes its view model from the service container and, whenever the page gets a parent, copies the
 * session's current organization id into it.
 */
using CharitySync.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class OrganizationAccessView : ContentPage
{
    public OrganizationAccessView()
    {
        InitializeComponent();
        BindingContext = App.Services.GetRequiredService<OrganizationAccessViewModel>();
    }

    protected override void OnParentSet()
    {
        base.OnParentSet();

        // Parent is null when the page is detached, so nothing is copied then.
        if (Parent is null)
        {
            return;
        }

        if (BindingContext is not OrganizationAccessViewModel vm)
        {
            return;
        }

        var org = App.Session.CurrentOrg;
        // With no current organization, SelectedOrgId keeps its earlier value.
        if (org is not null)
        {
            vm.SelectedOrgId = org.Id;
        }
    }
}
