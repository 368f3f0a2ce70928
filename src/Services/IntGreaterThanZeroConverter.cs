/*
 * Reports whether an int, a long or an int-parsable string is positive; any other value, including
 * null, gives false.
 */
using System.Globalization;

namespace CharitySync.Services;

/// <summary>
/// Exposes <c>value &gt; 0</c> as a bindable boolean.
/// </summary>
public sealed class IntGreaterThanZeroConverter : Microsoft.Maui.Controls.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int i) return i > 0;
        if (value is long l) return l > 0;
        if (value is string s && int.TryParse(s, out int parsed)) return parsed > 0;
        return false;
    }

    /// <summary>
    /// Binding is one-way only, so converting back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
