/*
 * Nests a private immutable record describing one display column inside the admin data explorer
 * page.
 */
using CharitySync.Platforms;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    /// <summary>
    /// Unset widths default to 140 minimum and 200 preferred, and FixedWidth defaults to null.
    /// </summary>
    private sealed record DisplayColumnDefinition(string Key, string Title, double MinimumWidth = 140, double PreferredWidth = 200, double? FixedWidth = null);
}
