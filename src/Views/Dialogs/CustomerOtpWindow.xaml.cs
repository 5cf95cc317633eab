/*
 * Collects a numeric one-time code in a text box that is either typed into or, when the shared
 * setup keyboard preference is on, hidden and filled from an on-screen digit pad. Each change to
 * the box is stripped to digits and copied into six display slots. Continue accepts at least four
 * digits and exposes them through Code. The window follows the preference while open and
 * unsubscribes when it closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using dalsaNo.Helpers;

namespace dalsaNo.Views.Dialogs;

public partial class CustomerOtpWindow
{
    /// <summary>
    /// One display cell per digit position; digits past the sixth stay in the box but are not
    /// shown.
    /// </summary>
    private readonly System.Windows.Controls.TextBlock[] _slots;
    /// <summary>
    /// Set while ApplyKeyboard writes the toggle, so the Checked/Unchecked handlers that this
    /// triggers do not write the value back to the preference.
    /// </summary>
    private bool _syncing;

    public CustomerOtpWindow(string? hint)
    {
        InitializeComponent();
        _slots = new[] { Slot0, Slot1, Slot2, Slot3, Slot4, Slot5 };
        Hint.Text = string.IsNullOrWhiteSpace(hint)
            ? "Enter the code sent to the owner phone for this store."
            : hint.Trim();
        Loaded += (_, _) => ApplyKeyboard(SetupKeyboardPreference.IsEnabled);
        SetupKeyboardPreference.Changed += OnPreferenceChanged;
        // The preference event is reached through its type and outlives this window, so a closed
        // window must drop its handler.
        Closed += (_, _) => SetupKeyboardPreference.Changed -= OnPreferenceChanged;
    }

    public string? Code { get; private set; }

    private void OnPreferenceChanged()
    {
        // The preference may change on another thread; Invoke runs the update on the UI thread.
        if (Dispatcher.CheckAccess())
        {
            ApplyKeyboard(SetupKeyboardPreference.IsEnabled);
            return;
        }

        Dispatcher.Invoke(() => ApplyKeyboard(SetupKeyboardPreference.IsEnabled));
    }

    private void ApplyKeyboard(bool on)
    {
        _syncing = true;
        KeyboardToggle.IsChecked = on;
        _syncing = false;

        Pad.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // With the pad on, the box is hidden and read-only, so digits arrive only through OnDigit.
        CodeBox.IsReadOnly = on;
        CodeBox.Visibility = on ? Visibility.Collapsed : Visibility.Visible;

        if (!on)
        {
            CodeBox.Focus();
        }
    }

    private void OnKeyboardChecked(object sender, RoutedEventArgs e)
    {
        if (!_syncing)
        {
            SetupKeyboardPreference.Set(true);
        }
    }

    private void OnKeyboardUnchecked(object sender, RoutedEventArgs e)
    {
        if (!_syncing)
        {
            SetupKeyboardPreference.Set(false);
        }
    }

    private void OnSlotsClick(object sender, MouseButtonEventArgs e)
    {
        if (SetupKeyboardPreference.IsEnabled)
        {
            ApplyKeyboard(true);
            return;
        }

        CodeBox.Focus();
    }

    private void OnCodeFocus(object sender, RoutedEventArgs e)
    {
        if (SetupKeyboardPreference.IsEnabled)
        {
            ApplyKeyboard(true);
        }
    }

    private void OnDigit(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Content: string digit }
            || !char.IsDigit(digit[0])
            || CodeBox.Text.Length >= CodeBox.MaxLength)
        {
            return;
        }

        CodeBox.Text += digit;
        ErrorText.Text = string.Empty;
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        if (CodeBox.Text.Length == 0)
        {
            return;
        }

        CodeBox.Text = CodeBox.Text[..^1];
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        CodeBox.Text = string.Empty;
        ErrorText.Text = string.Empty;
    }

    private void OnPreviewDigit(object sender, TextCompositionEventArgs e)
    {
        // Rejects typed text that contains any non-digit. Pasted text skips this check and is
        // stripped in OnCodeChanged.
        e.Handled = e.Text.Any(ch => !char.IsDigit(ch));
    }

    private void OnCodeChanged(object sender, TextChangedEventArgs e)
    {
        var digits = new string(CodeBox.Text.Where(char.IsDigit).ToArray());
        // Assigning the filtered text raises this handler again, and that second pass fills the
        // slots, so this pass stops here. For example, "12a3" becomes "123", shown as 1, 2, 3 and
        // three blank slots.
        if (!string.Equals(digits, CodeBox.Text, StringComparison.Ordinal))
        {
            CodeBox.Text = digits;
            CodeBox.CaretIndex = CodeBox.Text.Length;
            return;
        }

        for (var i = 0; i < _slots.Length; i++)
        {
            _slots[i].Text = i < digits.Length ? digits[i].ToString() : string.Empty;
        }
    }

    private void OnContinue(object sender, RoutedEventArgs e)
    {
        var digits = new string(CodeBox.Text.Where(char.IsDigit).ToArray());
        // Fewer than four digits, such as "123", shows the error and keeps the window open.
        if (digits.Length < 4)
        {
            ErrorText.Text = "Enter the code from the owner phone.";
            return;
        }

        Code = digits;
        DialogResult = true;
    }
}
