/*
 * Declares a private, sealed, partial state class nested inside the financial reports page.
 */
using CharitySync.Services;
using Microsoft.Maui.Controls;
using Microsoft.Extensions.DependencyInjection;
using CharitySync.Data;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
	private sealed partial class ReportState
	{
		/// <summary>
		/// Takes no arguments and runs no setup of its own.
		/// </summary>
		public ReportState()
		{
		}
	}
}
