/*
 * Builds the bank account page from its XAML and gives each new page its own view model to bind
 * to.
 */
using CharitySync.ViewModels;

namespace CharitySync.Views
{
    public partial class BankAccountView : ContentPage
    {
        public BankAccountView()
        {
            InitializeComponent();
            BindingContext = new BankAccountViewModel();
        }
    }
}
