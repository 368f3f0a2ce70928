using CharitySync.ViewModels;
using Microsoft.Maui.Controls;
namespace CharitySync.Views;
public partial class AdminDataExplorerView : ContentPage
{
    private sealed partial class BrowseItem
    {
    }
}
