/*
 * Gives the page a parameterless constructor that only builds its layout defined in XAML.
 */
using CharitySync.ViewModels;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using WinRT;

namespace CharitySync.Views;

public partial class EventsCalendarView : ContentPage
{
    public EventsCalendarView()
    {
        // Named XAML elements stay null until this call creates them.
        InitializeComponent();
    }
}
