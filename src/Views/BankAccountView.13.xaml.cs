using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CharitySync.Data.Models;
using CharitySync.Services;
using Microsoft.Win32;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    private sealed partial class AccountState
    {
    }
}
