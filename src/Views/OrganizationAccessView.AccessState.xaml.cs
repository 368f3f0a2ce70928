/*
 * Declares AccessState, a private sealed partial class nested inside OrganizationAccessView.
 */
using CharitySync.Controls;
using CharitySync.Services;

namespace CharitySync.Views;

public partial class OrganizationAccessView : global::Microsoft.Maui.Controls.ContentPage
{
    private sealed partial class AccessState
    {
        /// <summary>
        /// Takes no arguments and sets no state.
        /// </summary>
        public AccessState()
        {
        }
    }
}
