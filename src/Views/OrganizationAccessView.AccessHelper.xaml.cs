/*
 * Nests a sealed AccessHelper class inside OrganizationAccessView, with a parameterless
 * constructor.
 */
using CharitySync.Controls;
using CharitySync.Services;
using Microsoft.Maui.Controls;

namespace CharitySync.Views
{
	public partial class OrganizationAccessView : ContentPage
	{
		private sealed partial class AccessHelper
		{
			/// <summary>
			/// Runs no setup of its own.
			/// </summary>
			public AccessHelper()
			{
			}
		}
	}
}
