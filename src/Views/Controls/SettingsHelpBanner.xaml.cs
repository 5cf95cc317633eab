/*
 * Shows a settings help message by copying the HelpText dependency property, which defaults to
 * empty, into HelpBlock. It does this after construction and again on every change to the
 * property.
 */
using System.Windows;
using System.Windows.Controls;

namespace dalsaNo.Views.Controls;

public partial class SettingsHelpBanner : UserControl
{
    public static readonly DependencyProperty HelpTextProperty =
        DependencyProperty.Register(nameof(HelpText), typeof(string), typeof(SettingsHelpBanner),
            new PropertyMetadata(string.Empty, OnHelpTextChanged));

    public SettingsHelpBanner()
    {
        InitializeComponent();
        ApplyHelpText(HelpText);
    }

    public string HelpText
    {
        get => (string)GetValue(HelpTextProperty);
        set => SetValue(HelpTextProperty, value);
    }

    private static void OnHelpTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SettingsHelpBanner banner)
            banner.ApplyHelpText(e.NewValue as string);
    }

    private void ApplyHelpText(string? text)
    {
        // Calls made before HelpBlock exists are skipped, and the constructor applies the current
        // value after InitializeComponent. Null text becomes empty.
        if (HelpBlock == null) return;
        HelpBlock.Text = text ?? string.Empty;
    }
}
