using System.Runtime.CompilerServices;
using CharitySync.Data;
using CharitySync.Services;
using CharitySync.ViewModels;
#if IOS || ANDROID || MACCATALYST
using Microsoft.Maui.ApplicationModel;
#endif

namespace CharitySync.Views
{
    public partial class IncomeView : ContentPage
    {
    }
}
