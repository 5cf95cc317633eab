/*
 * Shows the touch keyboard for supported text boxes on the setup guide while the shared keyboard
 * preference is on. The page's toggle and the preference stay in step both ways: toggling sets the
 * preference, and a preference change updates the toggle and shows or hides the pad for the
 * focused box. The preference handler is held only while the page is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using dalsaNo.Helpers;
using dalsaNo.Views.Controls;

namespace dalsaNo.Views.Pages;

public partial class SetupGuidePage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Set while ApplyKeyboardToggle writes the toggle, so the Checked/Unchecked handlers do not
    /// write the same value back.
    /// </summary>
    private bool _syncingKeyboard;

    public SetupGuidePage()
    {
        InitializeComponent();
        AddHandler(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnAnyGotFocus), handledEventsToo: true);
        Loaded += (_, _) =>
        {
            // Unloaded drops the preference handler, so it is added again here; removing first
            // keeps the first load from adding it twice.
            SetupKeyboardPreference.Changed -= OnKeyboardPreferenceChanged;
            SetupKeyboardPreference.Changed += OnKeyboardPreferenceChanged;
            ApplyKeyboardToggle();
        };
        SetupKeyboardPreference.Changed += OnKeyboardPreferenceChanged;
        Unloaded += (_, _) => SetupKeyboardPreference.Changed -= OnKeyboardPreferenceChanged;
    }

    private void OnKeyboardChecked(object sender, RoutedEventArgs e)
    {
        if (_syncingKeyboard)
        {
            return;
        }

        SetupKeyboardPreference.Set(keyboardOn: true);
    }

    private void OnKeyboardUnchecked(object sender, RoutedEventArgs e)
    {
        if (_syncingKeyboard)
        {
            return;
        }

        SetupKeyboardPreference.Set(keyboardOn: false);
    }

    private void OnKeyboardPreferenceChanged()
    {
        // Queued on the UI thread rather than run inline, so it works whichever thread raised the
        // change.
        Dispatcher.BeginInvoke(() =>
        {
            ApplyKeyboardToggle();

            if (!SetupKeyboardPreference.IsEnabled)
            {
                TouchKeyboard.HidePad();
                return;
            }

            // When the preference turns on, the pad opens at once for a supported box that already
            // has focus, instead of waiting for the next focus change.
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox { } field && RegisterTouchKeyboard.Supports(field))
            {
                TouchKeyboard.ShowFor(field);
            }
        });
    }

    private void ApplyKeyboardToggle()
    {
        _syncingKeyboard = true;
        KeyboardToggle.IsChecked = SetupKeyboardPreference.IsEnabled;
        _syncingKeyboard = false;
    }

    private void OnAnyGotFocus(object? sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is System.Windows.Controls.TextBox field && RegisterTouchKeyboard.Supports(field))
        {
            if (!SetupKeyboardPreference.IsEnabled)
            {
                TouchKeyboard.HidePad();
                return;
            }

            TouchKeyboard.ShowFor(field);
            return;
        }

        // Focus moving into the keyboard itself, such as a key press, must not hide it.
        if (e.NewFocus is DependencyObject focusOnKeyboard && TouchKeyboard.Contains(focusOnKeyboard))
        {
            return;
        }

        TouchKeyboard.HidePad();
    }
}
