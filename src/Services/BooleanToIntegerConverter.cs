using System.Globalization;
using Microsoft.Maui.Controls;

namespace CharitySync.Services;

/// <summary>
/// Converts an integer into a checked state.
/// The value 1 maps to <see langword="true"/>; every other value maps to <see langword="false"/>.
/// </summary>
public class BooleanToIntegerConverter : IValueConverter
{
    /// <summary>
    /// Null, non-integers and integers other than 1 all show as unchecked.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int intValue && intValue == 1;

    /// <summary>
    /// True becomes 1; false, unparsable text and other types become 0.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool isChecked ? isChecked ? 1 : 0
            : value is string text && bool.TryParse(text, out var parsed) ? parsed ? 1 : 0
            : 0;
}
