/*
 * Passes the organization selected in the app shell to the view model each time the page appears,
 * and passes the organization id and code from navigation query parameters to the view model's
 * check-in link handling.
 */
using System.Collections.Generic;
using CharitySync.Data.Entities;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class SelfCheckInView : ContentPage, IQueryAttributable
{
    private readonly SelfCheckInViewModel _viewModel;

    public SelfCheckInView(SelfCheckInViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // If the current shell is not an AppShell, or no organization is selected, both values
        // passed on are null.
        var organization = (Shell.Current as AppShell)?.SelectedOrganization;
        _viewModel.SetOrganization(organization?.OrganizationId, organization?.DisplayName);
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // A missing key leaves its value null, so the view model receives null for it.
        query.TryGetValue("organizationId", out var organizationId);
        query.TryGetValue("code", out var code);
        _viewModel.ApplyCheckInLink(organizationId?.ToString(), code?.ToString());
    }
}
