using CharitySync.Resources.Styles;
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class SummariesView : ContentPage, IRefreshablePage, IPageShortcutCommands, IPageShortcutState
{
    private bool infoDialogOpen;

    /// <summary>
    /// The view model is only created when the application exposes a repository; otherwise the page
    /// has no binding context.
    /// </summary>
    public SummariesView()
    {
        InitializeComponent();

        if (Application.Current is IHasRepositoryAccess access)
        {
            BindingContext = new SummariesViewModel(access.Repository);
        }

    }
}
