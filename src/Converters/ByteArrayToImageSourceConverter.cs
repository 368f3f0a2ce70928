/*
 * Turns a non-empty byte array into an image source for binding. Null, non-array values and empty
 * arrays all give null, so nothing is shown.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CharitySync.Converters;

public sealed class ByteArrayToImageSourceConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not byte[] bytes || bytes.Length <= 0)
        {
            return null;
        }

        // The copy means later writes to the bound array cannot change the image. Each stream
        // request gets a new read-only stream over that copy.
        var snapshot = bytes.ToArray();

        return ImageSource.FromStream(() => new MemoryStream(snapshot, writable: false));
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
