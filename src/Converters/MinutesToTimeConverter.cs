/*
 * Maps a whole minute count to a TimeSpan for a time control, and back.
 */
using System.Globalization;
using Microsoft.Maui.Controls;

namespace CharitySync.Converters;

public class MinutesToTimeConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is int minutes)
        {
            return TimeSpan.FromMinutes(minutes);
        }
        // Null or any non-int value, such as a long, becomes zero.
        return TimeSpan.Zero;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is TimeSpan ts)
        {
            // The cast drops partial minutes: 1:30:45 has TotalMinutes 90.75 and is stored as 90.
            return (int)ts.TotalMinutes;
        }
        return 0;
    }
}
