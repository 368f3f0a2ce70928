using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Graphics;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
}
