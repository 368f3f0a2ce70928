
/*
 * Builds the bank account page around a view model passed in by the caller.
 */
namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    public BankAccountView(BankAccountViewModel viewModel)
    {
        InitializeComponent();
        // Set after InitializeComponent, so the page's bindings resolve against this model.
        BindingContext = viewModel;
    }
}
