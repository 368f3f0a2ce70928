/*
 * Converts decimal amounts to text for display and editing, and parses text back to decimals. The
 * binding parameter chooses a plain editable form or a currency-formatted form.
 */
using System.Globalization;
using Microsoft.Maui.Controls;

namespace CharitySync.Services;

/// <summary>
/// Keeps the money entry bound as a number while presenting it in the binding
/// culture, including the correct currency symbol and grouping.
/// </summary>
public class MoneyFormatConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed bool true selects the editable form; a string "True" or a missing parameter
        // gives the currency form.
        bool editable = parameter is bool isEditable ? isEditable : false;

        if (value is decimal amount)
        {
            // "0.##" rounds to at most two decimals with no symbol or grouping, so 1234.5 shows as
            // "1234.5" while editing and as the culture's currency, "$1,234.50" in en-US,
            // otherwise.
            return editable ? amount.ToString("0.##", culture)
                : amount.ToString("C", culture);
        }

        decimal? nullableAmount = value as decimal?;
        if (nullableAmount.HasValue)
        {
            return editable ? nullableAmount.Value.ToString("0.##", culture)
                : nullableAmount.Value.ToString("C", culture);
        }

        // A null or non-decimal value shows as an empty box when editable, and as a formatted zero
        // otherwise.
        return editable ? string.Empty : decimal.Zero.ToString("C", culture);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        string text = value?.ToString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // NumberStyles.Currency accepts the culture's symbol and grouping, so "$1,234.50" parses
        // back to 1234.50 in en-US. Blank or unparseable text yields null.
        if (decimal.TryParse(text, NumberStyles.Currency, culture, out decimal amount))
        {
            return amount;
        }

        return null;
    }
}
