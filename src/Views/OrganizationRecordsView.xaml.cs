/*
 * MAUI view that binds to an injected view model and passes load and deactivate calls straight
 * through to it.
 */
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;
using System.Threading.Tasks;

namespace CharitySync.Views;

public partial class OrganizationRecordsView : ContentView
{
    private readonly OrganizationRecordsViewModel _viewModel;

    public OrganizationRecordsView(OrganizationRecordsViewModel viewModel)
    {
        InitializeComponent();
        // Setting both from one value means bindings and forwarded calls use the same view model
        // instance.
        BindingContext = _viewModel = viewModel;
    }

    public Task LoadAsync(string organizationId, string organizationName)
        => _viewModel.LoadAsync(organizationId, organizationName);

    public void Deactivate()
        => _viewModel.Deactivate();
}
