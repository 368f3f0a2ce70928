using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class UserDetailsView : ContentPage
{
    public UserDetailsView(UserDetailsViewModel viewModel)
    {
        InitializeComponent();
        // Bindings declared in the XAML resolve against this view model once it is set as the
        // context.
        BindingContext = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Trigger user data refresh when view appears
        if (BindingContext is UserDetailsViewModel vm)
        {
            // A null command yields null, which fails the == true test, so a missing or disabled
            // command is skipped without throwing.
            if (vm.RefreshCommand?.CanExecute(null) == true)
            {
                vm.RefreshCommand.Execute(null);
            }
        }
    }
}
