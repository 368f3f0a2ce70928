using CharitySync.ViewModels;
using Microsoft.Maui.Graphics;

namespace CharitySync.Views;

#region Converters
/// <summary>
/// Converters used by the events calendar page.
/// Purpose: supply a default time of day for the picker and write back updates to keep the task cron expression in sync.
/// Features: stateless; no constructor args; supports two-way bindings.
/// </summary>
public sealed class MinutesToTimeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // The bound value is ignored, so the picker always starts at 10:00 (600 minutes).
        return TimeSpan.FromMinutes(600);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (AppPage.Current?.BindingContext is EventsCalendarViewModel viewModel &&
            viewModel.SelectedDefinition != null &&
            value is TimeSpan timeSpan)
        {
            // Picker times are clamped to 0..1440 minutes before splitting, so 9:45 (585 minutes)
            // gives hours 9 and minutes 45.
            int minutesOfDay = (int)Math.Clamp(timeSpan.TotalMinutes, 0D, 1440D);
            int hours = minutesOfDay / 60;
            int minutes = minutesOfDay % 60;

            string cron = viewModel.SelectedDefinition.CronExpression;
            // An empty expression, or one with fewer than six space-separated fields, is replaced
            // whole. Field 0 is seconds, field 1 minutes and field 2 hours, and the remaining
            // fields run daily.
            if (string.IsNullOrWhiteSpace(cron) || cron.Split(' ').Length < 6)
            {
                cron = $"0 {minutes} {hours} * * ? *";
            }
            else
            {
                var parts = cron.Split(' ');
                if (parts.Length >= 6)
                {
                    // Only the minute and hour fields are overwritten. The seconds and every date
                    // field keep whatever the existing expression held.
                    parts[1] = minutes.ToString();
                    parts[2] = hours.ToString();
                    cron = string.Join(' ', parts);
                }
            }

            viewModel.SelectedDefinition.CronExpression = cron;
        }

        // The picker value is returned unchanged; writing the expression onto the definition is a
        // side effect.
        return value;
    }
}

/// <summary>
/// Provides the primary or secondary text color for a month-view day cell.
/// Purpose: convert a boolean flag representing whether the day is inside the displayed month into the appropriate color.
/// Feature: stateless; ConvertBack is not supported.
/// </summary>
public sealed class MonthCellTextColorConverter : IValueConverter
{
    /// <summary>
    /// Converts a "is in current month" boolean to a text color.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Null or non-boolean values count as outside the month and get the muted colour.
        bool isInCurrentMonth = value is bool isInMonth && isInMonth;

        var app = Application.Current ?? throw new InvalidOperationException("Application resources are unavailable.");
        var primaryColor = (Color)app.Resources["MembersTextColor"];
        var secondaryColor = (Color)app.Resources["MembersSecondaryTextColor"];

        return isInCurrentMonth ? primaryColor : secondaryColor;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
#endregion
