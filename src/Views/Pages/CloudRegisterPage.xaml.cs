/*
 * Shows or hides the on-screen text pad as focus moves, based on the view model's
 * UseOnScreenKeyboard flag. It also reacts to changes in the shared keyboard preference while the
 * page is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using dalsaNo.Helpers;
using dalsaNo.ViewModels;

namespace dalsaNo.Views.Pages;

public partial class CloudRegisterPage : UserControl
{
    public CloudRegisterPage()
    {
        InitializeComponent();
        // The handler also receives focus events that a child control has already marked handled,
        // so no text box is missed.
        AddHandler(GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnAnyGotFocus), handledEventsToo: true);
        SetupKeyboardPreference.Changed += OnKeyboardPreferenceChanged;
        Unloaded += (_, _) => SetupKeyboardPreference.Changed -= OnKeyboardPreferenceChanged;
        // Added again when the page is shown again; removing first keeps the first load from
        // adding it twice.
        Loaded += (_, _) =>
        {
            SetupKeyboardPreference.Changed -= OnKeyboardPreferenceChanged;
            SetupKeyboardPreference.Changed += OnKeyboardPreferenceChanged;
        };
    }

    /// <summary>
    /// This is false when the DataContext is not a CloudRegisterViewModel, which keeps the pad
    /// hidden.
    /// </summary>
    private bool UsePad => DataContext is CloudRegisterViewModel vm && vm.UseOnScreenKeyboard;

    private void OnAnyGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is TextBox tb && Views.Controls.RegisterTouchKeyboard.Supports(tb))
        {
            if (!UsePad)
                TouchKeyboard.HidePad();
            else
                TouchKeyboard.ShowFor(tb);
            return;
        }

        // When focus moves onto a key of the pad itself, the pad stays open.
        if (e.NewFocus is DependencyObject d && TouchKeyboard.Contains(d))
            return;

        TouchKeyboard.HidePad();
    }

    /// <summary>
    /// The update is queued on the dispatcher and then re-checks the focused element, because the
    /// preference can change while a supported text box already has focus.
    /// </summary>
    private void OnKeyboardPreferenceChanged() =>
        Dispatcher.BeginInvoke(() =>
        {
            if (!UsePad)
            {
                TouchKeyboard.HidePad();
                return;
            }

            if (Keyboard.FocusedElement is TextBox tb && Views.Controls.RegisterTouchKeyboard.Supports(tb))
                TouchKeyboard.ShowFor(tb);
        });
}
