/*
 * Shows the licensing view for one organization and passes that organization to its view model
 * only while the page is on screen. SetOrganizationAsync stores the id and name, and OnAppearing
 * later activates the view model with them; OnDisappearing unsubscribes and deactivates.
 */
using CharitySync.Messages;
using CharitySync.ViewModels;
using CommunityToolkit.Mvvm.Messaging;

namespace CharitySync.Views;

public partial class OrganizationLicensingView : ContentPage
{
    private readonly OrganizationLicensingViewModel _viewModel;
    private string? _organizationId;
    /// <summary>
    /// True from OnAppearing until OnDisappearing; while false, a new organization is stored but
    /// activation waits for the next appearance.
    /// </summary>
    private bool _active;
    private string _organizationName = "Organization";

    public OrganizationLicensingView(OrganizationLicensingViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
    }

    public async Task SetOrganizationAsync(string organizationId, string organizationName)
    {
        _organizationId = organizationId;
        _organizationName = string.IsNullOrWhiteSpace(organizationName) ? "Organization" : organizationName;
        // Deactivates first so the previous organization is released even when activation is
        // deferred.
        _viewModel.Deactivate();
        if (_active && !string.IsNullOrWhiteSpace(_organizationId))
            await _viewModel.ActivateAsync(_organizationId, _organizationName);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _active = true;
        // Clearing earlier registrations keeps repeated appearances from handling each message
        // twice.
        WeakReferenceMessenger.Default.UnregisterAll(this);
        WeakReferenceMessenger.Default.Register<SelectedOrganizationChangedMessage>(this, (recipient, message) =>
        {
            var page = (OrganizationLicensingView)recipient;
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // Re-checked because the page may disappear before this queued callback runs; the
                // name falls back to the id when the shell's selection differs.
                if (page._active)
                    await page.SetOrganizationAsync(
                        message.OrganizationId,
                        (Shell.Current as AppShell)?.SelectedOrganization?.OrganizationId == message.OrganizationId
                            ? (Shell.Current as AppShell)!.SelectedOrganization!.Name
                            : message.OrganizationId);
            });
        });

        if (!string.IsNullOrWhiteSpace(_organizationId))
            await _viewModel.ActivateAsync(_organizationId, _organizationName);
    }

    protected override void OnDisappearing()
    {
        _active = false;
        WeakReferenceMessenger.Default.UnregisterAll(this);
        _viewModel.Deactivate();
        base.OnDisappearing();
    }
}
