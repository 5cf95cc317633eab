using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using dalsaNo.ViewModels;

namespace dalsaNo.Views.Pages
{
    /// <summary>
    /// Idle attract page. Tap the attract area → Wake. When the intent picker
    /// is shown, its header and action buttons animate in.
    /// </summary>
    public partial class IdleMotionPage : UserControl
    {
        public IdleMotionPage()
        {
            InitializeComponent();

            Loaded += (_, _) => PlayIntentIntro();
        }

        private void OnAttractClicked(object sender, MouseButtonEventArgs e)
        {
            // Taps are ignored unless the view model is in idle attract, so waking never re-runs
            // once active.
            if (DataContext is MainViewModel vm && vm.IsIdleAttract)
            {
                vm.WakeCommand.Execute(null);
            }
        }

        /// <summary>
        /// Re-runs the intent-picker intro each time it becomes visible (e.g. the
        /// idle panel was hidden and re-shown). Keeps the physics tied to
        /// actually being seen, not merely to page construction.
        /// </summary>
        private void OnIntentPickerIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue is boxed bool; the pattern match fires only on the transition to visible,
            // not when hiding.
            if (e.NewValue is true) PlayIntentIntro();
        }

        /// <summary>
        /// Plays the intro on the intent picker: a fade for the header, then
        /// each action button slides in on its own beat instead of landing as a
        /// static block.
        /// </summary>
        private void PlayIntentIntro()
        {
            // Both Loaded and IsVisibleChanged call this; the guard skips a run while the page is
            // unloaded or the picker is collapsed, so animations only start when the picker can
            // actually be seen.
            if (!IsLoaded || IntentPicker.Visibility != Visibility.Visible) return;

            FadeIn(IntentHeader, TimeSpan.Zero, 0.35);
            // Delays step 0.10 s apart for the first two buttons, then 0.06 s for the rest, so the
            // last slide starts at 0.44 s and settles by about 0.94 s.
            SlideIn(BtnClockIn,       fromX: -120, delay: TimeSpan.FromSeconds(0.10));
            SlideIn(BtnScanTicket,    fromX:  120, delay: TimeSpan.FromSeconds(0.20));
            SlideUp(BtnAddManual,     fromY:   40, delay: TimeSpan.FromSeconds(0.26));
            SlideUp(BtnGift,          fromY:   40, delay: TimeSpan.FromSeconds(0.32));
            SlideUp(BtnAppointments,  fromY:   40, delay: TimeSpan.FromSeconds(0.38));
            SlideUp(BtnDashboard,     fromY:   40, delay: TimeSpan.FromSeconds(0.44));
        }

        private static void FadeIn(UIElement element, TimeSpan delay, double seconds)
        {
            // Starting at 0 with HoldEnd leaves opacity pinned at 1 afterwards; a later replay
            // restarts from 0 rather than from the current value.
            element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(seconds))
            {
                BeginTime = delay,
                FillBehavior = FillBehavior.HoldEnd
            });
        }

        private static void SlideIn(UIElement element, double fromX, TimeSpan delay)
        {
            // Fade (0.45 s) ends before the slide (0.55 s), so the button is opaque while still
            // easing into place.
            FadeIn(element, delay, 0.45);
            // Buttons without a TranslateTransform still fade but skip the slide instead of
            // throwing.
            if (element.RenderTransform is not TranslateTransform tt) return;
            tt.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(fromX, 0, TimeSpan.FromSeconds(0.55))
            {
                BeginTime = delay,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            });
        }

        private static void SlideUp(UIElement element, double fromY, TimeSpan delay)
        {
            FadeIn(element, delay, 0.45);
            if (element.RenderTransform is not TranslateTransform tt) return;
            tt.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(fromY, 0, TimeSpan.FromSeconds(0.5))
            {
                BeginTime = delay,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            });
        }
    }
}
