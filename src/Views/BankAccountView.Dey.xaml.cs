using CharitySync.Data;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
    private sealed partial class dey
    {
    }
}
