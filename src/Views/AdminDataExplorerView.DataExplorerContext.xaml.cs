using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views
{
    public partial class AdminDataExplorerView : ContentPage
    {
        private sealed partial class DataExplorerContext { public DataExplorerContext() { } }
    }
}
