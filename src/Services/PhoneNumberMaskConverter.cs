/*
 * Masks digits into the (111) 222-3333 pattern and builds it up as more digits arrive, so partial
 * input is shaped while it is typed. ConvertBack strips the mask back to digits only.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Maui.Controls;

namespace CharitySync.Services;

public sealed class PhoneNumberMaskConverter : IValueConverter
{
    private static string Digits(string? s) =>
        new string((s ?? "").Where(char.IsDigit).ToArray());

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A value that is not a string gives an empty result, as does text with no digits.
        string? raw = value as string;
        string d    = Digits(raw);

        if (string.IsNullOrEmpty(d)) return string.Empty;

        if (d.Length <= 3)                           // (111
            return "(" + d;

        if (d.Length <= 6)                           // (111) 222
            return "(" + d.Substring(0, 3) + ") " + d.Substring(3);

        string a = d.Substring(0, 3);                // 111
        string b = d.Substring(3, 3);                // 222
        // Digits past the tenth are dropped, so 12 digits show only the first ten. With 8 digits,
        // c holds just two.
        string c = d.Substring(6, Math.Min(4, d.Length - 6)); // 3333
        return $"({a}) {b}-{c}";                     // (111) 222-3333
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Digits(value as string);
}
