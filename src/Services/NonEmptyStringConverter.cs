using System.Globalization;
using Microsoft.Maui.Controls;

namespace CharitySync.Services;

/// <summary>
/// Returns true when a string is not null, empty, and not only whitespace.
/// </summary>
public sealed class NonEmptyStringConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any non-string value, including null, gives false.
        return value is string text && !string.IsNullOrWhiteSpace(text);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
