using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class IncomeView : ContentPage
{
    private sealed partial class dif
    {
    }
}
