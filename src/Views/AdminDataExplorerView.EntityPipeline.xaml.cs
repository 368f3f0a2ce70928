/*
 * Declares a private, sealed class nested inside the admin data explorer page.
 */
using System.Runtime.CompilerServices;
using CharitySync.Services;
using CharitySync.Views.Controls;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    private sealed partial class EntityPipeline
    {
        /// <summary>
        /// Construction takes no arguments and runs no logic of its own.
        /// </summary>
        public EntityPipeline()
        {
        }
    }
}
