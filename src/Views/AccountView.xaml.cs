/*
 * Code-behind that loads the account page's XAML layout.
 */
using CharitySync.ViewModels;
using Perceptive.Controls;
using Perceptive.Services;
using LansaTro.Services;

namespace CharitySync.Views
{
    public partial class AccountView : LansaTro.Views.PageTemplate
    {
        /// <summary>
        /// Returns a new, unstored AccountViewModel whenever BindingContext holds another type.
        /// </summary>
        private AccountViewModel ViewModel => BindingContext as AccountViewModel ?? new AccountViewModel();
        public AccountView()
        {
            InitializeComponent();
        }


    }
}
