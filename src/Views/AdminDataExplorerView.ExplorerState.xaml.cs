namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    private sealed partial class ExplorerState
    {
    }
}
