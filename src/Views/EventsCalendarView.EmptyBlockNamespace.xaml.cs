using CharitySync.Helpers;
using CharitySync.ViewModels;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.IO.Packaging;
using Color = Microsoft.Maui.Graphics.Color;
using MColors = Microsoft.Maui.Graphics.Colors;

namespace CharitySync.Views
{
    public partial class EventsCalendarView : ContentPage
    {
    }
}
