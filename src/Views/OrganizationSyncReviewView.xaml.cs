/*
 * Wraps an injected view model as this view's binding context and passes load and deactivate calls
 * straight through to it.
 */
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class OrganizationSyncReviewView : ContentView
{
    private readonly OrganizationSyncReviewViewModel _viewModel;

    public OrganizationSyncReviewView(OrganizationSyncReviewViewModel viewModel)
    {
        InitializeComponent();
        // The same instance serves the XAML bindings and the forwarding methods below.
        BindingContext = _viewModel = viewModel;
    }

    public Task LoadAsync(string organizationId, string organizationName) =>
        _viewModel.LoadAsync(organizationId, organizationName);

    public void Deactivate() => _viewModel.Deactivate();
}
