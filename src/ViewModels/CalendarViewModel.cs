using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Devices;

namespace CharitySync.ViewModels;

/// <summary>
/// Groups a single calendar date with its associated event instances.
/// </summary>
public class CalendarDay
{
    public DateTime Date { get; set; }
    public bool IsCurrentMonth { get; set; }
    public bool IsPlaceholder { get; set; }
    public List<CalendarEventItem> Events { get; } = new();
}

/// <summary>
/// Presentation item representing a single event instance on the calendar.
/// </summary>
public class CalendarEventItem
{
    public EventInstanceEntity Instance { get; set; } = new();
    public EventDefinitionEntity Definition { get; set; } = new() { Name = string.Empty };
    /// <summary>
    /// All-day items show only the name, with "(Unnamed)" when blank; timed items append the
    /// 24-hour start, e.g. "Food drive 09:30".
    /// </summary>
    public string Display => Instance.IsAllDay
        ? (string.IsNullOrWhiteSpace(Definition.Name) ? "(Unnamed)" : Definition.Name)
        : $"{Definition.Name} {Instance.Start:HH:mm}";
}

/// <summary>Named month value.</summary>
public sealed class MonthOption
{
    public string Name { get; init; } = string.Empty;
    public int Number { get; init; }
    /// <summary>
    /// Returns the name so pickers that display ToString show the month name.
    /// </summary>
    public override string ToString() => Name;
}
