using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using dalsaNo.Views.Controls;

namespace dalsaNo.Helpers;

/// <summary>
/// Joins a screen's floating touch keyboard and its keyboard switch to the shared on-screen
/// keyboard preference, and serves focused fields with the pad.
/// </summary>
public static class FloatingKeyboardBinder
{
    public static void Attach(FrameworkElement root, RegisterTouchKeyboard keyboard, ToggleButton toggle)
    {
        var syncing = false;
        void Apply()
        {
            syncing = true;
            toggle.IsChecked = SetupKeyboardPreference.IsEnabled;
            syncing = false;
            LockFields(root, SetupKeyboardPreference.IsEnabled);
            if (!SetupKeyboardPreference.IsEnabled) { keyboard.HidePad(); return; }
            if (Keyboard.FocusedElement is TextBox box && RegisterTouchKeyboard.Supports(box) && IsInside(root, box))
                keyboard.ShowFor(box);
        }

        void OnChanged() => root.Dispatcher.BeginInvoke(Apply);

        toggle.Checked += (_, _) => { if (!syncing) SetupKeyboardPreference.Set(true); };
        toggle.Unchecked += (_, _) => { if (!syncing) SetupKeyboardPreference.Set(false); };
        root.Loaded += (_, _) =>
        {
            SetupKeyboardPreference.Changed -= OnChanged;
            SetupKeyboardPreference.Changed += OnChanged;
            Apply();
        };
        // The shared event must not keep an unloaded screen alive.
        root.Unloaded += (_, _) =>
        {
            SetupKeyboardPreference.Changed -= OnChanged;
            keyboard.HidePad();
        };
    }

    /// <summary>A supported field gets the pad (and is read-only while the pad is on); focus on the pad keeps it; anything else hides it.</summary>
    public static void HandleFocus(RegisterTouchKeyboard keyboard, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is TextBox box && RegisterTouchKeyboard.Supports(box))
        {
            box.IsReadOnly = SetupKeyboardPreference.IsEnabled;
            if (!SetupKeyboardPreference.IsEnabled) { keyboard.HidePad(); return; }
            keyboard.ShowFor(box);
            return;
        }

        if (e.NewFocus is DependencyObject node && keyboard.Contains(node)) return;
        keyboard.HidePad();
    }

    private static void LockFields(DependencyObject root, bool readOnly)
    {
        for (int i = 0, count = VisualTreeHelper.GetChildrenCount(root); i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is TextBox box && RegisterTouchKeyboard.Supports(box))
                box.IsReadOnly = readOnly;
            else
                LockFields(child, readOnly);
        }
    }

    private static bool IsInside(DependencyObject root, DependencyObject node)
    {
        for (DependencyObject? at = node; at != null; at = VisualTreeHelper.GetParent(at))
            if (ReferenceEquals(at, root)) return true;
        return false;
    }
}
