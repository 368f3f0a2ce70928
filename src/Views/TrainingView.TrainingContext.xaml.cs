/*
 * Declares TrainingContext, a private sealed partial type nested inside the TrainingView page,
 * whose only member here is an empty parameterless constructor.
 */
using CharitySync.Services;
using System.Text.Json;
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace CharitySync.Views;

public partial class TrainingView : ContentPage
{
    private sealed partial class TrainingContext
    {
        public TrainingContext()
        {
        }
    }
}
