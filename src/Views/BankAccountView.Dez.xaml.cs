/*
 * Adds a private, sealed, nested partial class dez to the BankAccountView page, with a public
 * parameterless constructor.
 */
using CharitySync.ViewModels;
using CharitySync.Views.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace CharitySync.Views
{
    public partial class BankAccountView : ContentPage
    {
        private sealed partial class dez
        {
            /// <summary>
            /// Has an empty body, so creating an instance sets no state.
            /// </summary>
            public dez()
            {
            }
        }
    }
}
