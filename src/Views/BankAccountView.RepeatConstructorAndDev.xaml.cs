/*
 * Creates a content page and loads its XAML-declared layout when the page is constructed.
 */
using CharitySync.Views.Controls;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    public BankAccountView()
    {
        InitializeComponent();
    }

    private sealed partial class dev
    {
        public dev()
        {
        }
    }
}
