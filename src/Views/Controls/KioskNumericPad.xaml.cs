/*
 * A touch keypad that edits one target TextBox at a time. ShowFor attaches it to a box, OnKey,
 * OnBackspace and OnClear rewrite that box's text through SetText, and OnDone normalizes the text,
 * pushes the binding, raises Completed and hides the pad. SetText pushes the binding during typing
 * only when the text is a usable number, so a half-typed decimal such as "12." stays local until
 * Done. A phone field closes the pad by itself once PhoneNumbers reports a complete entry, through
 * a deferred dispatcher call.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using dalsaNo.Helpers;

namespace dalsaNo.Views.Controls
{
    /// <summary>
    /// Touch numeric keypad for kiosk fields tagged number/qty/price.
    /// </summary>
    public partial class KioskNumericPad : UserControl
    {
        /// <summary>
        /// The box being edited. It is null while the pad is hidden, and SetText does nothing then.
        /// </summary>
        private TextBox? _target;
        /// <summary>
        /// True right after ShowFor or HidePad, so the first digit key starts from empty text
        /// instead of appending to it.
        /// </summary>
        private bool _replaceNext = true;
        /// <summary>
        /// Set while a deferred phone auto-close is queued, so later keystrokes do not queue a
        /// second one.
        /// </summary>
        private bool _phoneClosing;
        private bool _allowDecimal = true;

        /// <summary>
        /// Raised from OnDone after the binding source has been updated, carrying the edited box.
        /// </summary>
        public event EventHandler<TextBox>? Completed;

        public KioskNumericPad()
        {
            InitializeComponent();
            Focusable = false;
            IsTabStop = false;
        }

        public static bool Supports(TextBox box)
            => box.Tag is string tag && (tag is "number" or "qty" or "price" or "tender" or "phone" or "percent");

        /// <summary>
        /// Walks up the visual tree from element and returns true if the pad is that element or any
        /// of its ancestors.
        /// </summary>
        public bool Contains(DependencyObject element)
        {
            for (var current = element; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (ReferenceEquals(current, this))
                    return true;
            }
            return false;
        }

        public void ShowFor(TextBox box)
        {
            _target = box;
            _replaceNext = true;
            _allowDecimal = DecimalInput.AllowsDecimal(box);
            DecimalKey.Content = ".";
            // Boxes without decimal input show the clear key in place of the decimal key.
            DecimalKey.Visibility = _allowDecimal ? Visibility.Visible : Visibility.Collapsed;
            ClearKey.Visibility = _allowDecimal ? Visibility.Collapsed : Visibility.Visible;
            PromptText.Text = string.IsNullOrWhiteSpace(KioskField.ResolvePrompt(box))
                ? "Enter a number"
                : KioskField.ResolvePrompt(box);
            PreviewText.Text = box.Text;
            Visibility = Visibility.Visible;
            // Selecting all matches _replaceNext: the next digit replaces the whole text.
            box.SelectAll();
        }

        public void HidePad()
        {
            // The guard makes repeated calls harmless, so state is reset only when the pad was
            // actually showing.
            if (Visibility != Visibility.Visible)
                return;
            Visibility = Visibility.Collapsed;
            _target = null;
            _replaceNext = true;
            _phoneClosing = false;
        }

        private void OnKey(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: string key } || _target == null)
                return;

            // For example, if the box holds "45" after ShowFor, pressing 7 gives "7", and pressing
            // 8 next gives "78".
            var current = _replaceNext ? string.Empty : _target.Text ?? string.Empty;
            _replaceNext = false;

            if (IsDecimalKey(key))
            {
                // A second separator is ignored, whether '.', ',' or the culture separator.
                // Pressing the decimal key on empty text gives "0.".
                if (!_allowDecimal || HasDecimal(current))
                    return;

                if (current.Length == 0)
                    current = "0";

                SetText(current + ".");
                return;
            }

            SetText(current + key);
        }

        private void OnBackspace(object sender, RoutedEventArgs e)
        {
            if (_target == null)
                return;
            // Backspace edits the existing text even when it is pressed first after ShowFor.
            _replaceNext = false;
            var current = _target.Text ?? string.Empty;
            if (current.Length == 0)
                return;
            SetText(current.Substring(0, current.Length - 1));
        }

        private void OnClear(object sender, RoutedEventArgs e)
        {
            _replaceNext = false;
            SetText(string.Empty);
        }

        private void OnDone(object sender, RoutedEventArgs e)
        {
            var box = _target;
            if (box != null)
            {
                if (_allowDecimal)
                    box.Text = NormalizeDecimal(box.Text);
                // The source is pushed here unconditionally, because SetText may have held back
                // text such as "3." that is now normalized.
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                Completed?.Invoke(this, box);
            }
            Keyboard.ClearFocus();
            HidePad();
        }

        private void SetText(string value)
        {
            var box = _target;
            if (box == null)
                return;

            box.Text = value;
            if (PreviewText != null)
                PreviewText.Text = value;

            if (ReferenceEquals(_target, box) && box.IsLoaded && box.IsVisible)
            {
                try
                {
                    var len = box.Text?.Length ?? 0;
                    box.CaretIndex = Math.Min(value.Length, len);
                }
                catch (NullReferenceException)
                {
                }
            }

            // If setting Text led to the pad being retargeted or hidden, the remaining steps would
            // apply to a box no longer being edited.
            if (!ReferenceEquals(_target, box))
                return;

            if (CanPushBinding(value))
            {
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }

            TryFinishPhone();
        }

        private void TryFinishPhone()
        {
            if (_phoneClosing || _target is not { Tag: "phone" })
                return;
            if (!PhoneNumbers.IsCompleteEntry(_target.Text))
                return;

            _phoneClosing = true;
            // Background priority lets the current key handling finish first. The callback
            // rechecks the target and text because either may change before it runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (_target is not { Tag: "phone" })
                        return;
                    if (!PhoneNumbers.IsCompleteEntry(_target.Text))
                        return;
                    OnDone(this, new RoutedEventArgs());
                }
                finally
                {
                    _phoneClosing = false;
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Integer-only fields always push. Decimal fields push only non-empty text that does not
        /// end in a separator and parses in the current or invariant culture: "3." waits, while
        /// "3.5" pushes.
        /// </summary>
        private bool CanPushBinding(string value)
        {
            if (_target == null)
                return false;

            if (!_allowDecimal)
                return true;

            if (string.IsNullOrEmpty(value))
                return false;
            if (value.EndsWith(DecimalSeparator, StringComparison.Ordinal)
                || value.EndsWith(".", StringComparison.Ordinal)
                || value.EndsWith(",", StringComparison.Ordinal))
                return false;

            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out _)
                || decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out _);
        }

        private static bool IsDecimalKey(string key)
            => key is "decimal" or "." or ",";

        private static string DecimalSeparator
        {
            get
            {
                var separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                // Falls back to "." if the culture gives an empty separator.
                return string.IsNullOrEmpty(separator) ? "." : separator;
            }
        }

        private static bool HasDecimal(string text)
            => text.Contains('.', StringComparison.Ordinal)
               || text.Contains(',', StringComparison.Ordinal)
               || text.Contains(DecimalSeparator, StringComparison.Ordinal);

        private static string NormalizeDecimal(string? text)
        {
            var value = (text ?? string.Empty).Trim();
            if (value.Length == 0)
                return value;

            var separator = DecimalSeparator;
            // A trailing separator gets a "0" so the text can parse: "7." becomes "7.0", and a
            // lone "." becomes ".0".
            if (value.EndsWith(separator, StringComparison.Ordinal) || value is "." or ",")
                value += "0";

            // The current-culture parse rejects thousands separators, and the invariant parse
            // allows them. If neither succeeds, the trimmed text is returned unchanged.
            if (decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var parsed)
                || decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
            {
                // Output has at most two decimals and no trailing zeros under a culture using ".":
                // "7.0" gives "7" and "3.14159" gives "3.14".
                return parsed.ToString("0.##", CultureInfo.CurrentCulture);
            }

            return value;
        }
    }
}
