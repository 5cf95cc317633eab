/*
 * Binding converters that turn view-model values into display values. Null or mismatched input
 * falls back to false, Collapsed, an empty mask or a null image rather than throwing. The one
 * exception is AvatarPathConverter.ConvertBack, which always throws.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using dalsaNo.Helpers;

namespace dalsaNo.Converters;

public class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>With Invert=true, true collapses.</summary>
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or non-bool input counts as false, so with Invert set an unbound value shows the
        // element.
        var visible = value is bool b && b;
        if (Invert) visible = !visible;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v == Visibility.Visible;
}

public class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && !b;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && !b;
}

/// <summary>Shows a secret as one dot per character.</summary>
public class MaskConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => new string('•', (value as string)?.Length ?? 0);
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

public class AvatarPathConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A blank or nonexistent path gives null, so no image is shown.
        if (value is not string path || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;
        try
        {
            // Bytes are reoriented before decoding, so the bitmap shows the photo upright.
            var orientedBytes = ImageOrientation.Upright(File.ReadAllBytes(path));
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes fully during EndInit, so no open stream stays tied to the bitmap.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // A parameter of "64" decodes at 64 pixels wide; zero, negative or non-numeric text
            // keeps full size.
            if (parameter is string sizeText &&
                int.TryParse(sizeText, out var decodeWidth) &&
                decodeWidth > 0)
            {
                bitmap.DecodePixelWidth = decodeWidth;
            }
            bitmap.StreamSource = new MemoryStream(orientedBytes);
            bitmap.EndInit();
            // Freezing makes the bitmap immutable and usable from other threads.
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            // Any read or decode failure shows no image.
            return null;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
