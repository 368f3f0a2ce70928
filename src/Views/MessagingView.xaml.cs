/*
 * Code-behind for a MAUI page that uses one injected view model as its binding context, reloads
 * the group's phone numbers each time the page appears, and passes picker choices and the override
 * switch on to that view model.
 */
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class MessagingView : ContentPage
{
    private readonly MessagingViewModel _viewModel;

    public MessagingView(MessagingViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        BindingContext = viewModel;
    }
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Load the list of available phone numbers for this group
        await _viewModel.LoadGroupPhoneNumbersAsync();
    }
    private void FromPhoneNumbers_SelectedIndexChanged(object sender, EventArgs e)
    {
        var picker = (Picker)sender;
        // Skips null selections, which a picker reports when its selection is cleared, so the
        // commands never receive null.
        if (picker.SelectedItem != null)
        {
            (BindingContext as MessagingViewModel)?.UpdateFromPhoneNumberCommand.Execute(picker.SelectedItem);
        }
    }
    private void Groups_SelectedIndexChanged(object sender, EventArgs e)
    {
        var picker = (Picker)sender;
        if (picker.SelectedItem != null)
        {
            (BindingContext as MessagingViewModel)?.UpdateGroupCommand.Execute(picker.SelectedItem);
        }
    }
    private async void OrganizationOverride_Toggled(object sender, ToggledEventArgs e)
    {
        // The flag is set before the refresh so the reload uses the switch's new value.
        _viewModel.UseOrganizationOverride = e.Value;
        await _viewModel.RefreshRecipientsAsync();
    }
}
