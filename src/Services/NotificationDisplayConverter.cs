using System.Globalization;
using Microsoft.Maui.Controls;

namespace CharitySync.Services;

/// <summary>
/// Shows the People list's SendNotification flag (1 = on) as Yes or No.
/// </summary>
public sealed class NotificationDisplayConverter : IValueConverter
{
    public static NotificationDisplayConverter Instance { get; } = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int flag && flag != 0 || value is true ? "Yes" : "No";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
