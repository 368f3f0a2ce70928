using CharitySync.Helpers;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
}
