using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Graphics;
using CharitySync.Data;
using CharitySync.Services;
#if WINDOWS
using Microsoft.Maui.Handlers;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.UI.Core;
using WinInputHelper = CharitySync.Platforms.Windows.InputHelper;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
}
#endif
