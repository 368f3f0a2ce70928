/*
 * Gives the nested DispatchContext class of TrainingView a public parameterless constructor.
 */
using CharitySync.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Networking;

namespace CharitySync.Views;

public partial class TrainingView : ContentPage
{
    private sealed partial class DispatchContext
    {
        /// <summary>
        /// Creates an instance without setting any state or running other work.
        /// </summary>
        public DispatchContext()
        {
        }
    }
}
