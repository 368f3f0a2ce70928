/*
 * Declares a private sealed view model nested in the page, with an empty parameterless
 * constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Maui.Alerts;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class OrganizationAccessView : ContentPage
{
    private sealed partial class OrganizationAccessViewModel
    {
        /// <summary>
        /// Sets nothing, so new instances keep default field values.
        /// </summary>
        public OrganizationAccessViewModel()
        {
        }
    }
}
