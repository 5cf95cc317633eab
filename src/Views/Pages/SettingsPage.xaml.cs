/*
 * Routes focus on the settings page between two on-screen keyboards. Text boxes tagged "time" get
 * the time pad when the setup keyboard preference is on, and other focus changes go to the general
 * touch keyboard binder.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using dalsaNo.Helpers;
using dalsaNo.Views.Controls;

namespace dalsaNo.Views.Pages;

public partial class SettingsPage : System.Windows.Controls.UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
        // handledEventsToo lets focus reach this handler even after a child control has handled
        // the event.
        AddHandler(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnAnyGotFocus), handledEventsToo: true);
        FloatingKeyboardBinder.Attach(this, TouchKeyboard, KeyboardToggle);
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e) => HidePads();

    private void OnAnyGotFocus(object? sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is System.Windows.Controls.TextBox field && field.Tag as string == "time")
        {
            TouchKeyboard.HidePad();
            // Read-only while the preference is on, so the time pad is the only way to edit the
            // field.
            field.IsReadOnly = SetupKeyboardPreference.IsEnabled;
            if (SetupKeyboardPreference.IsEnabled)
            {
                TimeKeyboard.ShowFor(field);
            }
            else
            {
                TimeKeyboard.HidePad();
            }

            return;
        }

        // Focus moving onto the time pad itself keeps the pad open.
        if (e.NewFocus is DependencyObject focusOnTimePad && TimeKeyboard.Contains(focusOnTimePad))
        {
            return;
        }

        TimeKeyboard.HidePad();
        FloatingKeyboardBinder.HandleFocus(TouchKeyboard, e);
    }

    private void HidePads()
    {
        TouchKeyboard.HidePad();
        TimeKeyboard.HidePad();
    }
}
