/*
 * Multi-binding converter that decides whether a phone entry can send notifications. It reads the
 * line type, the carrier and the number, where the first two may be entities or plain text. The
 * number must hold at least 10 digits; a "Cell" line then needs a carrier, and any other type must
 * have none.
 */
using System.Globalization;
using System.Linq;
using Microsoft.Maui.Controls;
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public sealed class SendNotificationEligibilityConverter : IMultiValueConverter
{
    /// <summary>
    /// Counts digits only, so "(555) 123-4567" gives 10 digits and passes; a null is treated as
    /// empty.
    /// </summary>
    static bool PhoneValid(string text)
    {
        string d = new string((text ?? "").Where(char.IsDigit).ToArray());
        return d.Length >= 10;
    }

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A short values array leaves the missing items empty, and a missing number always makes
        // the result false.
        string typeLabel = values.Length == 0 ? "" : values[0] is TypeOfPhoneLineEntity t ? t.TypeOfPhone : (values[0]?.ToString() ?? "");
        string carrierLabel = values.Length <= 1 ? "" : values[1] is PhoneCarrierEntity c ? c.CellCarrier : (values[1]?.ToString() ?? "");
        string number = values.Length <= 2 ? "" : (values[2]?.ToString() ?? "");
        bool cell = string.Equals(typeLabel, "Cell", StringComparison.OrdinalIgnoreCase);
        if (!PhoneValid(number))
            return false;
        return cell
            ? !string.IsNullOrWhiteSpace(carrierLabel)
            : string.IsNullOrWhiteSpace(carrierLabel);
    }

    /// <summary>
    /// The converter is one-way.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
