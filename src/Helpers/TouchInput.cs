/*
 * Makes buttons, list items and scroll viewers behave predictably under touch. Install turns off
 * stylus press-and-hold, flicks and tap feedback on the window and registers handlers that run as
 * each such control loads. Buttons and list items get a per-control TouchState kept in an attached
 * property. A touch counts as a tap only if it goes down, stays within 22 units of where it
 * started, and lifts. Buttons then run their command or Click on touch up and ignore the mouse
 * input promoted from that touch for 400 ms.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace dalsaNo.Helpers;

/// <summary>
/// Touch-first posture for the sales floor. WPF still promotes one finger to legacy mouse input,
/// which can press a control twice. Keep one straight tap path: no press-and-hold, no flick, no
/// tap feedback, and promoted mouse input swallowed only after that same touch already invoked its command.
/// </summary>
public static class TouchInput
{
    /// <summary>
    /// Kept squared so DistanceSquared can be compared without a square root; a finger drifting
    /// more than 22 units from its start is a drag, not a tap.
    /// </summary>
    private const double TapSlopSquared = 22d * 22d;
    private const long SwallowMs = 400L;
    private const double PressedOpacity = 0.72;
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("TouchState", typeof(TouchState), typeof(TouchInput));

    public static void Install(Window window)
    {
        Stylus.SetIsPressAndHoldEnabled(window, false);
        Stylus.SetIsFlicksEnabled(window, false);
        Stylus.SetIsTapFeedbackEnabled(window, false);
        // Class handlers apply to every Button, ListBoxItem and ScrollViewer in the process, not
        // only those inside this window.
        EventManager.RegisterClassHandler(typeof(Button), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnButtonLoaded));
        EventManager.RegisterClassHandler(typeof(ListBoxItem), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnListItemLoaded));
        EventManager.RegisterClassHandler(typeof(ScrollViewer), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnScrollerLoaded));
    }

    private static void OnButtonLoaded(object sender, RoutedEventArgs e)
    {
        // The attached TouchState also marks a control as set up. Loaded can fire again when a
        // control re-enters the visual tree, and without this check each reload would add another
        // set of handlers.
        if (sender is not Button button || button.GetValue(StateProperty) is TouchState)
        {
            return;
        }

        var state = new TouchState();
        button.SetValue(StateProperty, state);
        button.Focusable = false;
        Stylus.SetIsPressAndHoldEnabled(button, false);
        Stylus.SetIsFlicksEnabled(button, false);
        Stylus.SetIsTapFeedbackEnabled(button, false);
        button.PreviewTouchDown += (_, args) => OnButtonDown(button, state, args);
        button.PreviewTouchMove += (_, args) => OnButtonMove(button, state, args);
        button.PreviewTouchUp += (_, args) => OnButtonUp(button, state, args);
        // The touch and mouse handlers share one state, so touch up can open the window in which
        // the promoted mouse press and release are discarded.
        button.PreviewMouseLeftButtonDown += (_, args) => SwallowPromotedMouse(state, args);
        button.PreviewMouseLeftButtonUp += (_, args) => SwallowPromotedMouse(state, args);
    }

    private static void OnListItemLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ListBoxItem item || item.GetValue(StateProperty) is TouchState)
        {
            return;
        }

        var state = new TouchState();
        item.SetValue(StateProperty, state);
        Stylus.SetIsPressAndHoldEnabled(item, false);
        Stylus.SetIsFlicksEnabled(item, false);
        item.PreviewTouchDown += (_, args) =>
        {
            // List items only select on a clean tap and leave the touch events unhandled.
            state.Start = args.GetTouchPoint(item).Position;
            state.Tracking = true;
            state.Moved = false;
        };
        item.PreviewTouchMove += (_, args) =>
        {
            if (!state.Tracking)
            {
                return;
            }

            var point = args.GetTouchPoint(item).Position;
            if (DistanceSquared(state.Start, point) > TapSlopSquared)
            {
                state.Moved = true;
            }
        };
        item.PreviewTouchUp += (_, _) =>
        {
            var finalizedTap = state.Tracking && !state.Moved;
            state.Tracking = false;
            if (!finalizedTap || !item.IsEnabled)
            {
                return;
            }

            item.IsSelected = true;
        };
    }

    private static void OnScrollerLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }

        Stylus.SetIsPressAndHoldEnabled(scrollViewer, false);
        Stylus.SetIsFlicksEnabled(scrollViewer, false);
        // Viewers without panning keep their settings. For panning ones, 0.55 makes content move
        // just over half as far as the finger, and 0.001 sets the inertia deceleration.
        if (scrollViewer.PanningMode == PanningMode.None)
        {
            return;
        }

        scrollViewer.PanningDeceleration = 0.001;
        scrollViewer.PanningRatio = 0.55;
    }

    private static void OnButtonDown(Button button, TouchState state, TouchEventArgs args)
    {
        // A disabled button starts no tracking, so its touch up finds Tracking false and only
        // restores opacity.
        if (!button.IsEnabled)
        {
            return;
        }

        state.Start = args.GetTouchPoint(button).Position;
        state.Tracking = true;
        state.Moved = false;
        // The current opacity is saved so both a drag and the lift restore it rather than forcing
        // full opacity.
        state.Opacity = button.Opacity;
        button.Opacity = PressedOpacity;
    }

    private static void OnButtonMove(Button button, TouchState state, TouchEventArgs args)
    {
        // Once Moved is set, the press stays cancelled: lifting the finger, even back near the
        // start, will not invoke the button.
        if (!state.Tracking || state.Moved)
        {
            return;
        }

        var point = args.GetTouchPoint(button).Position;
        if (DistanceSquared(state.Start, point) <= TapSlopSquared)
        {
            return;
        }

        state.Moved = true;
        button.Opacity = state.Opacity;
    }

    private static void OnButtonUp(Button button, TouchState state, TouchEventArgs args)
    {
        // Read before Tracking is cleared. A touch up with no tracked down, or one that moved,
        // only restores opacity.
        var activated = state.Tracking && !state.Moved;
        state.Tracking = false;
        button.Opacity = state.Opacity;
        if (!activated || !button.IsEnabled)
        {
            return;
        }

        // Suppression must happen before ICommand because that command may synchronously open a
        // modal dialog. The same input remains single-shot.
        args.Handled = true;
        state.SwallowUntil = Environment.TickCount64 + SwallowMs;
        InvokeTap(button);
    }

    private static void SwallowPromotedMouse(TouchState state, MouseButtonEventArgs args)
    {
        // Example: a tap at tick 10,000 discards promoted mouse presses up to tick 10,400. Later
        // real clicks pass through, and SwallowUntil starts at 0, so nothing is swallowed before
        // the first tap.
        if (Environment.TickCount64 <= state.SwallowUntil)
        {
            args.Handled = true;
        }
    }

    private static void InvokeTap(Button button)
    {
        // A bound command takes precedence: when CanExecute is false nothing runs and Click is not
        // raised either.
        var command = button.Command;
        if (command is not null)
        {
            var parameter = button.CommandParameter;
            if (command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }

            return;
        }

        // Without a command, raising ClickEvent runs the button's Click handlers.
        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
    }

    private sealed class TouchState
    {
        public Point Start;
        public bool Tracking;
        public bool Moved;
        public long SwallowUntil;
        /// <summary>
        /// Fully opaque until the first touch down records the button's actual opacity.
        /// </summary>
        public double Opacity = 1d;
    }

    private static double DistanceSquared(Point start, Point end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        return dx * dx + dy * dy;
    }
}
