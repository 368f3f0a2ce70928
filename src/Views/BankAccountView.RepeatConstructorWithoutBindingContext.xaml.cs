/*
 * Builds the page's XAML components; the constructor assigns no binding context.
 */
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    public BankAccountView()
    {
        InitializeComponent();
    }
}
