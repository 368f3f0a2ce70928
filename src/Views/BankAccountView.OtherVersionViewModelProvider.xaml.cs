using CharitySync.ViewModels;

namespace CharitySync.Views;

/// <summary>
/// Page for displaying and managing bank account records.
/// Uses BankAccountViewModel for joined account and donar data.
/// </summary>
public partial class BankAccountView : ContentPage
{
    BankAccountViewModel _viewmodel;

    public BankAccountView()
    {
        InitializeComponent();

        // The view model comes from the shared provider, so this page works on the same instance
        // as every other user of ViewModelProvider.BankAccounts.
        BindingContext = _viewmodel = ViewModelProvider.BankAccounts;
    }
}
