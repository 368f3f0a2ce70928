using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    private sealed partial class ViewState
    {
    }
}
