/*
 * Formats a bound value as a phone number for display, working only from its digits. ConvertBack
 * returns the value unchanged.
 */
using System.Globalization;
using System.Linq;
using Microsoft.Maui.Controls;

namespace CharitySync.Services;

public class PhoneNumberFormatConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        string? raw = value?.ToString() ?? string.Empty;
        string digits = new string(raw.Where(char.IsDigit).ToArray());
        if (string.IsNullOrEmpty(digits))
            return string.Empty;

        // Punctuation is ignored, so "1.555.123.4567" gives 11 digits and becomes "+1 (555)
        // 123-4567". Lengths other than 11, 10 or 7 return the bare digits.
        if (digits.Length == 11 && digits.StartsWith("1"))
            return $"+1 ({digits.Substring(1, 3)}) {digits.Substring(4, 3)}-{digits.Substring(7, 4)}";
        if (digits.Length == 10)
            return $"({digits.Substring(0, 3)}) {digits.Substring(3, 3)}-{digits.Substring(6, 4)}";
        if (digits.Length == 7)
            return $"{digits.Substring(0, 3)}-{digits.Substring(3, 4)}";

        return digits;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value!;
    }
}
