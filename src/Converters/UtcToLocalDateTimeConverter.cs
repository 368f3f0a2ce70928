/*
 * Shows a DateTime as local-time text, treating it as UTC unless it is marked Local.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CharitySync.Converters;

/// <summary>
/// Formats UTC timestamps for display in the device's local timezone.
/// </summary>
public sealed class UtcToLocalDateTimeConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        DateTime utcValue;
        switch (value)
        {
            case DateTime dt:
                // Utc values are kept and Local values are converted to UTC. Unspecified values
                // are relabelled as UTC without being shifted, so a stored UTC time is not moved
                // twice.
                utcValue = dt.Kind switch
                {
                    DateTimeKind.Utc => dt,
                    DateTimeKind.Local => dt.ToUniversalTime(),
                    _ => DateTime.SpecifyKind(dt, DateTimeKind.Utc)
                };
                break;
            default:
                // Null, DateTimeOffset and every other non-DateTime value give an empty string.
                return string.Empty;
        }

        // A string parameter overrides the format. The default gives the abbreviated month, day,
        // year and 12-hour time with an AM/PM marker.
        string format = parameter as string ?? "MMM d, yyyy h:mm tt";
        DateTime local = utcValue.ToLocalTime();
        // Formatting uses the binding's culture, so month names and the AM/PM marker follow that
        // culture.
        return local.ToString(format, culture);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
