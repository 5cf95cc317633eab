/*
 * Routes focus between two on-screen pads. Text boxes tagged "time" get the number pad, and every
 * other focus change goes to the floating text keyboard through FloatingKeyboardBinder. When the
 * page unloads, the EmployeeViewModel's Leave is called.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using dalsaNo.Helpers;
using dalsaNo.ViewModels;

namespace dalsaNo.Views.Pages;

public partial class EmployeePage : UserControl
{
    public EmployeePage()
    {
        InitializeComponent();
        AddHandler(GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnAnyGotFocus), handledEventsToo: true);
        FloatingKeyboardBinder.Attach(this, TouchKeyboard, KeyboardToggle);
        Unloaded += (_, _) =>
        {
            if (DataContext is EmployeeViewModel vm)
                vm.Leave();
        };
    }

    private void OnAnyGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // A time box is made read-only whenever the on-screen keyboard preference is on, and the
        // text pad is hidden either way.
        if (e.NewFocus is TextBox { Tag: string tag } tb && tag == "time")
        {
            TouchKeyboard.HidePad();
            tb.IsReadOnly = SetupKeyboardPreference.IsEnabled;
            if (SetupKeyboardPreference.IsEnabled)
                NumberKeyboard.ShowFor(tb);
            else
                NumberKeyboard.HidePad();
            return;
        }

        // When focus moves into the number pad itself, the pad stays open and the text keyboard is
        // left unchanged.
        if (e.NewFocus is DependencyObject d && NumberKeyboard.Contains(d))
            return;

        NumberKeyboard.HidePad();
        FloatingKeyboardBinder.HandleFocus(TouchKeyboard, e);
    }
}
