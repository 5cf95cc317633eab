/*
 * Modal keypad window: Configure sets the title, masking, decimal rule and starting text before
 * the window is shown. Digit buttons append their string content to _raw. OK copies _raw into
 * Value and sets DialogResult true, while Cancel sets it false.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace dalsaNo.Views.Dialogs;

public partial class KioskPadDialog : Window
{
    private bool _mask;
    private bool _allowDecimal;

    public string? Value { get; private set; }

    private string _raw = string.Empty;

    public KioskPadDialog() => InitializeComponent();

    public void Configure(string title, string message, bool mask, bool allowDecimal, string suggested)
    {
        TitleText.Text = title ?? string.Empty;
        MessageText.Text = message ?? string.Empty;
        _mask = mask;
        _allowDecimal = allowDecimal;
        _raw = suggested ?? string.Empty;
        RefreshDisplay();
    }

    private void OnDigit(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Content is not string digit) return;
        // Masked entry stops at 8 characters; unmasked entry has no cap.
        if (_mask && _raw.Length >= 8) return;
        if (digit == ".")
        {
            // Allows at most one decimal point, and only when decimals are enabled.
            if (!_allowDecimal || _raw.Contains('.')) return;
        }
        _raw += digit;
        RefreshDisplay();
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        if (_raw.Length == 0) return;
        _raw = _raw[..^1];
        RefreshDisplay();
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        _raw = string.Empty;
        RefreshDisplay();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // These checks repeat the OkButton.IsEnabled rule set in RefreshDisplay: masked input
        // needs at least 4 characters.
        if (_mask && _raw.Length < 4) return;
        if (!_mask && string.IsNullOrWhiteSpace(_raw)) return;
        Value = _raw;
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void RefreshDisplay()
    {
        // Masked input shows one bullet per character. Empty unmasked input shows "0", but _raw
        // stays empty.
        DisplayText.Text = _mask
            ? new(Enumerable.Repeat('•', _raw.Length).ToArray())
            : (string.IsNullOrWhiteSpace(_raw) ? "0" : _raw);
        OkButton.IsEnabled = _mask ? _raw.Length >= 4 : _raw.Length > 0;
    }
}
