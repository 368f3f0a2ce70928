/*
 * Adds to the page class a private nested type whose only member is an empty constructor.
 */
using CharitySync.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    private sealed class ExplorerScope
    {
        /// <summary>
        /// Takes no arguments and sets no state.
        /// </summary>
        public ExplorerScope()
        {
        }
    }
}
