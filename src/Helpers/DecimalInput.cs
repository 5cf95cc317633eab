using System.Windows;
using System.Windows.Controls;

namespace dalsaNo.Helpers;

/// <summary>Whether a number field takes a decimal point: money and percent fields do, counts and phones don't.</summary>
public static class DecimalInput
{
    /// <summary>Set on a field to override what its Tag implies.</summary>
    public static readonly DependencyProperty AllowProperty = DependencyProperty.RegisterAttached(
        "Allow", typeof(bool?), typeof(DecimalInput), new PropertyMetadata(null));

    public static bool? GetAllow(DependencyObject d) => (bool?)d.GetValue(AllowProperty);
    public static void SetAllow(DependencyObject d, bool? value) => d.SetValue(AllowProperty, value);

    public static bool AllowsDecimal(TextBox box) =>
        GetAllow(box) ?? box.Tag as string is "price" or "tender" or "percent";
}
