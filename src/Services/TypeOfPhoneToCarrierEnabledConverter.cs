/*
 * Binding converter that returns true only when the bound value's text is "Cell", ignoring case;
 * null becomes an empty string and returns false, and converting back is not supported.
 */
using System;
using System.Globalization;

namespace CharitySync.Services
{
    public sealed class TypeOfPhoneToCarrierEnabledConverter
        : Microsoft.Maui.Controls.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            var phoneType = value?.ToString() ?? string.Empty;
            return string.Equals(phoneType, "Cell", StringComparison.OrdinalIgnoreCase);
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
