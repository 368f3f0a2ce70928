using System.Globalization;
using Microsoft.Maui.Controls;

namespace CharitySync.Services;

/// <summary>
/// Value converter that converts between month number (1-12) and month name
/// in the current culture. For ConvertBack, empty or unrecognized input maps to month 1.
/// </summary>
public sealed class MonthNumberToNameConverter : IValueConverter
{
    /// <summary>
    /// Names come from the current culture, not the binding culture, so both directions stay
    /// consistent with each other.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is int monthNumber && monthNumber >= 1 && monthNumber <= 12)
        {
            return CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(monthNumber);
        }

        // Non-int or out-of-range values display as blank.
        return string.Empty;
    }

    /// <summary>
    /// Matching is against full month names only; abbreviations such as "Jan" fall through to
    /// January.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        string monthName = (value as string)?.Trim() ?? "";
        if (string.IsNullOrEmpty(monthName))
        {
            return 1; // Default to January
        }

        // Try to match the exact month name
        string[] months = CultureInfo.CurrentCulture.DateTimeFormat.MonthNames;
        // MonthNames has a thirteenth entry, so only the first twelve are checked.
        for (int i = 0; i < 12; i++)
        {
            if (string.Equals(months[i], monthName, StringComparison.CurrentCultureIgnoreCase))
            {
                return i + 1; // Return 1-12 (Jan=1, Feb=2, etc.)
            }
        }

        return 1; // Default to January for unrecognized input
    }
}
