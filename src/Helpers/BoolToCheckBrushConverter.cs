/*
 * Turns a bound bool into a fill brush: true gives green, anything else, including null or
 * non-bool values, gives grey. A new brush is built on each call, and writing back is ignored.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace dalsaNo.Helpers
{
    public sealed class BoolToCheckBrushConverter : IValueConverter
    {
        public static readonly BoolToCheckBrushConverter Instance = new();
        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            return value is bool b && b
                ? new SolidColorBrush(Color.FromRgb(46, 139, 87))
                : new SolidColorBrush(Color.FromRgb(197, 203, 200));
        }
        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
