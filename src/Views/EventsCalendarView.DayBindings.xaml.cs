/*
 * Holds two shared bindings that read a CalendarDay's Date and Events through lambdas rather than
 * string property paths.
 */
using CharitySync.Data;
using CharitySync.Services;
using CharitySync.ViewModels;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Controls;
using Microsoft.Win32;
using System.IO;

namespace CharitySync.Views;

public partial class EventsCalendarView : ContentPage
{
    // Typed bindings used by the calendar day cells.
    private static readonly BindingBase DayDateBinding =
        BindingBase.Create(static (CalendarDay day) => day.Date);

    /// <summary>
    /// Built once for the type; the static lambda captures no page state.
    /// </summary>
    private static readonly BindingBase DayEventsBinding =
        BindingBase.Create(static (CalendarDay day) => day.Events);
}
