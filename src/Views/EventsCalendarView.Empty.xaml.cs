using CharitySync.ViewModels;
using Microsoft.Maui.Graphics;
using System.Runtime.CompilerServices;

namespace CharitySync.Views;

public partial class EventsCalendarView : ContentPage
{
}
