/*
 * Nests a private sealed state class in the page, with no fields or behavior.
 */
namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    private sealed class PageState
    {
        public PageState()
        {
        }
    }
}
