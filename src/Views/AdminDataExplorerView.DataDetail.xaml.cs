/*
 * Nests a private sealed class in the page; it has no fields and no logic.
 */
using System.Runtime.CompilerServices;
using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    private sealed class DataDetail
    {
        /// <summary>
        /// The explicit base call reaches object's constructor and adds nothing.
        /// </summary>
        public DataDetail() : base()
        {
        }
    }
}
