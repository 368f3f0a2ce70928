/*
 * Gives the page's private nested ViewState class an explicit parameterless constructor that does
 * nothing.
 */
namespace CharitySync.Views;

using Microsoft.Maui.Controls;

public partial class BankAccountView : ContentPage
{
    private sealed partial class ViewState
    {
        public ViewState()
        {
        }
    }
}
