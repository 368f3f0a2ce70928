/*
 * Creates the bank account page and loads its XAML layout.
 */
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    public BankAccountView()
    {
        // Named XAML elements stay unset until this call runs.
        InitializeComponent();
    }
}
