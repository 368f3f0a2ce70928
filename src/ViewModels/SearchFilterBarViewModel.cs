using CommunityToolkit.Mvvm.ComponentModel;

namespace CharitySync.ViewModels;

/// <summary>
/// Query state a page shares with its SearchFilterBarView (see AttachQueryState): the text last
/// searched for.
/// </summary>
public partial class SearchFilterBarViewModel : ObservableObject
{
    [ObservableProperty]
    private string _query = string.Empty;
}
