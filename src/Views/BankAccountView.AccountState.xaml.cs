using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CharitySync.Services;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    private sealed partial class AccountState
    {
    }
}
