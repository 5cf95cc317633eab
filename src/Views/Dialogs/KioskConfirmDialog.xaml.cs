/*
 * Shows a kiosk-styled prompt in one of three layouts, chosen by calling Configure (Yes/No),
 * ConfigureChoice (Yes/No/Cancel) or ConfigureAcknowledge (one button) before the dialog is shown.
 * Each button records a KioskConfirmResult and closes the window.
 */
using System.Windows;
using dalsaNo.Services.Interfaces;

namespace dalsaNo.Views.Dialogs;

public partial class KioskConfirmDialog
{
    /// <summary>
    /// No and Cancel both set DialogResult to false, so callers must read this to tell them apart.
    /// </summary>
    public KioskConfirmResult Result { get; private set; }

    public KioskConfirmDialog()
    {
        InitializeComponent();
    }

    public void Configure(string title, string message, string yesText, string noText)
    {
        TitleText.Text = title ?? string.Empty;
        MessageText.Text = message ?? string.Empty;
        // Here only null falls back to the default label, while the other two methods also replace
        // whitespace.
        YesButton.Content = yesText ?? "Yes";
        NoButton.Content = noText ?? "No";
        NoButton.Visibility = Visibility.Visible;
        CancelButton.Visibility = Visibility.Collapsed;
        // Resets to two equal columns with Cancel hidden, so a dialog first set up for three
        // buttons returns to two.
        NoColumn.Width = new GridLength(1, GridUnitType.Star);
        CancelColumn.Width = new GridLength(0);
        YesButton.Margin = new Thickness(0, 0, 10, 0);
        NoButton.Margin = new Thickness(10, 0, 0, 0);
    }

    public void ConfigureChoice(string title, string message, string yesText, string noText, string cancelText)
    {
        // Starts from the two-button layout, then reopens the Cancel column so the three buttons
        // share the width equally.
        Configure(title, message, yesText, noText);
        CancelButton.Content = string.IsNullOrWhiteSpace(cancelText) ? "Cancel" : cancelText;
        CancelButton.Visibility = Visibility.Visible;
        CancelColumn.Width = new GridLength(1, GridUnitType.Star);
        NoButton.Margin = new Thickness(10, 0, 10, 0);
        CancelButton.Margin = new Thickness(0);
    }

    public void ConfigureAcknowledge(string title, string message, string okText = "OK")
    {
        TitleText.Text = title ?? string.Empty;
        MessageText.Text = message ?? string.Empty;
        YesButton.Content = string.IsNullOrWhiteSpace(okText) ? "OK" : okText;
        NoButton.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Collapsed;
        CancelColumn.Width = new GridLength(0);
        // Both extra columns collapse to zero width, leaving the Yes button alone across the row.
        NoColumn.Width = new GridLength(0);
        YesButton.Margin = new Thickness(0);
    }

    private void OnYes(object sender, RoutedEventArgs e)
    {
        Result = KioskConfirmResult.Yes;
        DialogResult = true;
        Close();
    }

    private void OnNo(object sender, RoutedEventArgs e)
    {
        Result = KioskConfirmResult.No;
        DialogResult = false;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Result = KioskConfirmResult.Dismissed;
        DialogResult = false;
        Close();
    }
}
