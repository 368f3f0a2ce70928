/*
 * Declares a private, sealed helper type nested in the financial reports page, with a
 * parameterless constructor that does nothing.
 */
using Microsoft.Maui.Controls;
using CharitySync.ViewModels;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;
using CharitySync;
using CharitySync.Data;
using CommunityToolkit.Maui.Alerts;
using Microsoft.Win32;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    private sealed partial class ReportContext
    {
        /// <summary>
        /// The constructor takes no arguments and runs no steps of its own.
        /// </summary>
        public ReportContext()
        {
        }
    }
}
