using CharitySync.ViewModels;
using CharitySync.Views.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace CharitySync.Views;

public partial class MemberView : ContentPage
{
    private sealed partial class PageState
    {
    }
}
