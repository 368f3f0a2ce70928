using CharitySync.Controls;
using CharitySync.Services;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class TrainingView : ContentPage
{
    private sealed partial class TrainingState
    {
    }
}
