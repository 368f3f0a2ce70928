using System.Globalization;
using System.Linq;
using Microsoft.Maui.Controls;

namespace CharitySync.Services;

/// <summary>
/// Combines multiple boolean values. Returns true if all values are true.
/// </summary>
public sealed class BooleanAndMultiConverter : IMultiValueConverter
{
    public object? Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // An empty array yields true; null or non-bool values count as false.
        return values.All(v => v is bool b && b);
    }

    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
