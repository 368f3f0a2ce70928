/*
 * Pairs a name with a selection flag in a private record nested in the access page.
 */
using CharitySync.Services;

namespace CharitySync.Views;

public partial class OrganizationAccessView : ContentPage
{
    private sealed record AccessSelection(string Name, bool IsSelected)
    {
        /// <summary>
        /// Returns a plain tuple, not a record instance, with IsSelected always set to true.
        /// </summary>
        private static (string Name, bool IsSelected) CreateSelected(string name)
        {
            return (name, true);
        }
    }
}
