/*
 * Code-behind that only loads the bank account page's XAML layout.
 */
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views
{
    public partial class BankAccountView : ContentPage
    {
        public BankAccountView()
        {
            InitializeComponent();
        }
    }
}
