/*
 * Provides an on-screen touch keyboard that edits one WPF TextBox at a time and shows either a
 * letter pad or a number pad, chosen by the box's Tag string. ShowFor binds the target, resets the
 * modifier flags, sizes and places the panel, and selects the box's text. Key buttons go to OnKey
 * and Append, or to their own action handlers, and all of them write through SetText. SetText sets
 * the box text, pushes the binding when the value is acceptable, refreshes the preview and may
 * auto-finish a phone entry. OnDone normalizes decimals, pushes the binding, raises Completed and
 * hides the pad. A drag bar and a resize thumb move and size the panel inside its parent, and each
 * pad mode remembers its own size and position.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using dalsaNo.Helpers;

namespace dalsaNo.Views.Controls;

public partial class RegisterTouchKeyboard : UserControl
{
    /// <summary>
    /// The box being edited. It is null while the pad is hidden, and each input path returns early
    /// when it is null.
    /// </summary>
    private TextBox? _target;
    /// <summary>
    /// ShowFor sets this so the first typed key or decimal point replaces the selected text instead
    /// of appending to it. Clear and Backspace drop it so they act on the text as it is.
    /// </summary>
    private bool _replaceNext;
    private bool _capsLock;
    /// <summary>
    /// A one-shot uppercase that the next letter consumes. _capsLock is the latched form.
    /// </summary>
    private bool _shiftOnce;
    /// <summary>
    /// ShowFor never resets this, so the letter pad reopens in whichever layout it was last left.
    /// </summary>
    private bool _symbols;
    private bool _allowDecimal;
    /// <summary>
    /// Set while an auto-finish for a phone field is queued, so that further keystrokes don't queue
    /// another one.
    /// </summary>
    private bool _phoneClosing;
    private bool _dragging;
    private bool _numberMode;
    /// <summary>
    /// The saved position for each pad mode. Each stays null until the user drags or resizes that
    /// pad.
    /// </summary>
    private Thickness? _letterMargin;
    private Thickness? _numberMargin;
    private Point _dragOrigin;
    private Thickness _dragMargin;
    /// <summary>
    /// Kept so the same handler can later be removed from the same box.
    /// </summary>
    private DependencyPropertyDescriptor? _revealDesc;

    public RegisterTouchKeyboard()
    {
        InitializeComponent();
        Loaded += (_, _) => RebuildPads();
    }

    /// <summary>
    /// Raised by OnDone with the edited box, after any binding push and before the pad hides.
    /// </summary>
    public event EventHandler<TextBox>? Completed;

    /// <summary>
    /// Only boxes whose Tag is one of these strings are handled. A missing or non-string Tag means
    /// the box is not supported.
    /// </summary>
    public static bool Supports(TextBox box) => box.Tag is string tag
        && tag is "name" or "text" or "number" or "tender" or "qty" or "price" or "phone" or "percent";

    /// <summary>
    /// Every supported tag except "name" and "text" selects the number pad.
    /// </summary>
    private static bool IsNumeric(string? tag) =>
        tag is "number" or "qty" or "price" or "tender" or "phone" or "percent";

    public bool Contains(DependencyObject element)
    {
        // Walks up the visual parents, starting with the element itself. The result is true when
        // this keyboard is the element or one of its ancestors.
        for (DependencyObject? node = element; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (ReferenceEquals(node, this)) return true;
        }
        return false;
    }

    public void ShowFor(TextBox box)
    {
        // This must run before _target changes, because it unsubscribes from the current _target.
        // Running it later would leave the previous box still watched.
        DetachSecretWatch();
        _target = box;
        _replaceNext = true;
        _capsLock = false;
        _shiftOnce = false;
        _phoneClosing = false;
        bool number = IsNumeric(box.Tag as string);
        // This must be set before BuildNumberPad runs, because the number pad's bottom-left key
        // depends on it.
        _allowDecimal = DecimalInput.AllowsDecimal(box);

        LetterHost.Visibility = number ? Visibility.Collapsed : Visibility.Visible;
        NumberHost.Visibility = number ? Visibility.Visible : Visibility.Collapsed;
        // Sets _numberMode, which RememberPlace and EnsurePlacement read later.
        ApplyModeSize(number);
        if (number)
        {
            // The number pad is rebuilt on every open because its bottom-left key is either "." or
            // Clear, depending on the field.
            BuildNumberPad();
        }
        // The letter pad is built only if the Loaded handler has not built it yet. Otherwise only
        // its labels and modifier colours are refreshed.
        if (!number && LetterHost.Children.Count == 0)
        {
            RebuildPads();
        }
        else
        {
            RefreshLetterLabels();
        }
        PromptText.Text  = KioskField.ResolvePrompt(box);
        PreviewText.Text = KioskField.MaskedPreview(box);
        AttachSecretWatch(box);
        Visibility = Visibility.Visible;
        // A freshly collapsed→visible UserControl has ActualWidth == 0 until
        // the next layout pass; re-place the panel after measure/arrange so
        // right-side fields still fit on screen.
        Dispatcher.BeginInvoke(new Action(EnsurePlacement));
        // Selects the existing text, which the first key press then replaces through _replaceNext.
        box.SelectAll();
    }

    public void HidePad()
    {
        // Calling this when the pad is already hidden changes nothing.
        if (Visibility != Visibility.Visible) return;
        DetachSecretWatch();
        Visibility = Visibility.Collapsed;
        _target = null;
        _capsLock = false;
        _shiftOnce = false;
        // Refreshes the labels so the next open shows lowercase letters and unlit modifier keys.
        RefreshLetterLabels();
    }

    private void RebuildPads()
    {
        BuildLetterPad();
        BuildNumberPad();
    }

    /// <summary>
    /// Frozen brushes can be shared by every button and every instance of the keyboard.
    /// </summary>
    private static readonly SolidColorBrush ActiveBrush = Freeze("#0F4C4A");
    private static readonly SolidColorBrush ActionBrush = Freeze("#D5E3DF");
    private static readonly SolidColorBrush InkBrush = Freeze("#1A3A36");
    /// <summary>
    /// These are the default sizes. The _letterW/_numberW fields take over once the matching
    /// _letterCustom/_numberCustom flag is set by RememberPlace.
    /// </summary>
    private const double LetterWidth = 920, LetterHeight = 500;
    private const double NumberWidth = 400, NumberHeight = 620;
    private double _letterW = LetterWidth, _letterH = LetterHeight;
    private double _numberW = NumberWidth, _numberH = NumberHeight;
    private bool _letterCustom, _numberCustom;

    private void BuildLetterPad()
    {
        LetterHost.Children.Clear();
        LetterHost.RowDefinitions.Clear();
        LetterHost.ColumnDefinitions.Clear();
        // A 5 by 10 grid of equal star cells. Wider keys span several columns.
        for (int r = 0; r < 5; r++) LetterHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        for (int c = 0; c < 10; c++) LetterHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        PlaceRow(LetterHost, 0, "1234567890");
        if (_symbols)
        {
            // Each symbol row fills all ten columns.
            PlaceRow(LetterHost, 1, "@#$%&*()_+");
            PlaceRow(LetterHost, 2, "!?/\\:;\"',.");
            PlaceRow(LetterHost, 3, "[]{}<>|=~^");
            AddKey(LetterHost, "ABC",   "abc",   4, 0, 2, true, OnToggleSymbols);
            AddKey(LetterHost, "space", " ",     4, 2, 2, true);
            AddKey(LetterHost, "Clear", "clear", 4, 4, 2, true, OnClear);
            AddKey(LetterHost, "⌫",     "back",  4, 6, 2, true, OnBackspace);
            AddKey(LetterHost, "Done",  "done",  4, 8, 2, true, OnDone);
        }
        else
        {
            PlaceRow(LetterHost, 1, "QWERTYUIOP");
            // This row has nine letters, which leaves column 9 free for backspace.
            PlaceRow(LetterHost, 2, "ASDFGHJKL");
            AddKey(LetterHost, "⌫", "back", 2, 9, 1, true, OnBackspace);

            AddKey(LetterHost, "Shift", "shift",   3, 0, 2, true, OnShift);
            // Shift takes columns 0 and 1, so Z to M sit in columns 2 to 8 and "." takes column 9.
            PlaceRow(LetterHost, 3, "ZXCVBNM", startColumn: 2);
            // This "." is a plain character key handled by OnKey, not by OnDecimal, so repeats are
            // not blocked here.
            AddKey(LetterHost, ".", ".", 3, 9);

            AddKey(LetterHost, "123",   "sym",   4, 0, 1, true, OnToggleSymbols);
            AddKey(LetterHost, "Caps",  "caps",  4, 1, 1, true, OnCaps);
            AddKey(LetterHost, "space", " ",     4, 2, 4, true);
            AddKey(LetterHost, "'",     "'",     4, 6);
            AddKey(LetterHost, "-",     "-",     4, 7);
            AddKey(LetterHost, "Clear", "clear", 4, 8, 1, true, OnClear);
            AddKey(LetterHost, "Done",  "done",  4, 9, 1, true, OnDone);
        }
        RefreshLetterLabels();
    }

    private void BuildNumberPad()
    {
        NumberHost.Children.Clear();
        NumberHost.RowDefinitions.Clear();
        NumberHost.ColumnDefinitions.Clear();
        for (int r = 0; r < 5; r++) NumberHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        for (int c = 0; c < 3; c++) NumberHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        string[] digits = ["1", "2", "3", "4", "5", "6", "7", "8", "9"];
        // Digits are laid out row by row. For example, i = 4 ("5") lands at row 1, column 1, and
        // "7" to "9" fill row 2.
        for (int i = 0; i < digits.Length; i++) AddKey(NumberHost, digits[i], digits[i], i / 3, i % 3);
        if (_allowDecimal)
            AddKey(NumberHost, ".", "decimal", 3, 0, 1, true, OnDecimal);
        else
            AddKey(NumberHost, "Clear", "clear", 3, 0, 1, true, OnClear);
        AddKey(NumberHost, "0", "0", 3, 1);
        AddKey(NumberHost, "Delete", "back", 3, 2, 1, true, OnBackspace);
        // Done spans all three columns of the last row.
        AddKey(NumberHost, "Done", "done", 4, 0, 3, true, OnDone);
    }

    private void PlaceRow(Grid host, int row, string keys, int startColumn = 0)
    {
        for (int i = 0; i < keys.Length; i++)
        {
            string key = keys[i].ToString();
            AddKey(host, key, key, row, startColumn + i);
        }
    }

    private void AddKey(Grid host, string label, string tag, int row, int column,
                        int columnSpan = 1, bool action = false, RoutedEventHandler? click = null)
    {
        // The tag serves OnKey as the text to insert and RefreshLetterLabels as the key's
        // identity. Focusable is false so a tap does not take focus from the target box. Digit
        // keys on the number pad use size 48, other character keys 34, and action keys 32 or 24.
        // Done always gets its own style.
        var button = new Button
        {
            Content = label,
            Tag = tag,
            Focusable = false,
            FontSize = action ? (host == NumberHost ? 32 : 24) : (host == NumberHost ? 48 : 34),
            Style = (Style)FindResource(tag == "done" ? "Key.Done" : action ? "Key.Action" : "Key.Touch")
        };
        // Keys without their own handler insert their tag through OnKey.
        button.Click += click ?? OnKey;
        Grid.SetRow(button, row);
        Grid.SetColumn(button, column);
        Grid.SetColumnSpan(button, columnSpan);
        host.Children.Add(button);
    }

    private void OnKey(object sender, RoutedEventArgs e)
    {
        // Command tags are never inserted as text, even if a click reaches this handler. The space
        // key's tag is " ", so it inserts a space.
        if (sender is FrameworkElement element && element.Tag is string tag &&
            tag is not ("back" or "done" or "clear" or "shift" or "caps" or "sym" or "abc")) Append(tag);
    }

    private void OnToggleSymbols(object sender, RoutedEventArgs e)
    {
        _symbols = !_symbols;
        // Rebuilding replaces every button. BuildLetterPad ends with RefreshLetterLabels, so the
        // casing survives the switch.
        BuildLetterPad();
    }

    private void OnShift(object sender, RoutedEventArgs e)
    {
        // Each Shift tap cycles through three states: off, then one-shot, then caps lock, then off
        // again.
        if (_capsLock)
        {
            _capsLock = false;
            _shiftOnce = false;
        }
        else if (_shiftOnce)
        {
            _capsLock = true;
            _shiftOnce = false;
        }
        else _shiftOnce = true;
        RefreshLetterLabels();
    }

    private void OnCaps(object sender, RoutedEventArgs e)
    {
        // Caps toggles independently, and turning it on cancels a pending one-shot.
        _capsLock = !_capsLock;
        if (_capsLock) _shiftOnce = false;
        RefreshLetterLabels();
    }

    private void OnClear(object sender, RoutedEventArgs? e)
    {
        // Clearing _replaceNext means the next key appends to the now empty text.
        _replaceNext = false;
        SetText(string.Empty);
    }

    private void OnBackspace(object sender, RoutedEventArgs e)
    {
        if (_target is null) return;
        _replaceNext = false;
        string text = _target.Text ?? string.Empty;
        if (text.Length == 0) return;
        // Drops the last character, for example "12.5" becomes "12.".
        SetText(text[..^1]);
    }

    private void OnDecimal(object sender, RoutedEventArgs e)
    {
        if (_target is null || !_allowDecimal) return;
        // On a freshly opened field showing "7", pressing "." gives "0." rather than "7.", because
        // the old text is replaced.
        string current = _replaceNext ? string.Empty : _target.Text ?? string.Empty;
        _replaceNext = false;
        // Checks for '.', ',' and the culture separator, so a second separator is ignored.
        if (HasDecimal(current)) return;

        if (current.Length == 0)
        {
            // An empty field gets a leading zero, so the result is "0.".
            current = "0";
        }
        // A literal "." is always appended. The parsing in NormalizeDecimal and CanPushBinding
        // also tries the invariant culture, so "." is accepted even where the separator is ",".
        SetText(current + ".");
    }

    private void OnDone(object? sender, RoutedEventArgs? e)
    {
        TextBox? box = _target;
        if (box != null)
        {
            if (_allowDecimal)
            {
                // Normalizing first turns a trailing separator into a value that can be parsed
                // before the binding is pushed.
                box.Text = NormalizeDecimal(box.Text);
            }
            // Completed is raised even when the text fails CanPushBinding, in which case the bound
            // source keeps its last pushed value.
            if (CanPushBinding(box.Text ?? string.Empty))
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            Completed?.Invoke(this, box);
        }
        Keyboard.ClearFocus();
        HidePad();
    }

    private void Append(string key)
    {
        if (_target is null || string.IsNullOrEmpty(key)) return;
        string current = _replaceNext ? string.Empty : _target.Text ?? string.Empty;
        _replaceNext = false;
        // Only single letters are cased. Digits, symbols and space are inserted unchanged.
        if (key.Length == 1 && char.IsLetter(key[0]))
        {
            if (_capsLock || _shiftOnce)
            {
                key = key.ToUpperInvariant();
                // Consume the one-shot uppercase on the first letter.
                if (_shiftOnce && !_capsLock)
                {
                    _shiftOnce = false;
                    RefreshLetterLabels();
                }
            }
            else
            {
                // Letters are capitalized automatically at the start of the text and after
                // whitespace. For example, tapping J, O, space, A gives "Jo A", since the key tags
                // are uppercase letters.
                key = current.Length == 0 || char.IsWhiteSpace(current[^1])
                    ? key.ToUpperInvariant()
                    : key.ToLowerInvariant();
            }
        }
        SetText(current + key);
    }

    private void SetText(string value)
    {
        if (_target is null) return;
        _target.Text = value;
        // Moves the caret to the end only when the box is loaded and visible. A
        // NullReferenceException from the setter is ignored.
        if (_target.IsLoaded && _target.IsVisible)
        {
            try
            {
                _target.CaretIndex = value.Length;
            }
            catch (NullReferenceException)
            {
            }
        }
        // The binding is pushed on each keystroke, but a partial decimal such as "12." is held
        // back until it parses.
        if (CanPushBinding(value))
            _target.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // Numeric fields preview the raw text. Other fields go through KioskField.MaskedPreview.
        PreviewText.Text = IsNumeric(_target.Tag as string) ? value : KioskField.MaskedPreview(_target);
        TryFinishPhone();
    }

    // Once a phone entry is complete, finish the field and put the keyboard
    // away so the operator never types past the last digit or has to dismiss
    // the pad by hand. Runs on a later dispatcher pass so the text has
    // already been composed and the binding pushed.
    private void TryFinishPhone()
    {
        if (_phoneClosing || _target?.Tag as string != "phone" || !PhoneNumbers.IsCompleteEntry(_target.Text)) return;
        _phoneClosing = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                // Checks again when the queued work runs, since a later key or HidePad (which
                // nulls _target) may have intervened.
                if (_target?.Tag as string != "phone" || !PhoneNumbers.IsCompleteEntry(_target.Text)) return;
                OnDone(this, new RoutedEventArgs());
            }
            finally
            {
                // The flag is reset even if OnDone throws, so later phone entries can still
                // auto-finish.
                _phoneClosing = false;
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Text fields and whole-number fields always push. Decimal fields push only non-empty text
    /// that does not end in a separator and that parses in the current or the invariant culture.
    /// For example, "3.5" pushes, while "3." and "" do not.
    /// </summary>
    private bool CanPushBinding(string value)
    {
        if (_target is null || !IsNumeric(_target.Tag as string))
            return true;
        if (!_allowDecimal)
            return true;
        if (string.IsNullOrEmpty(value))
            return false;
        if (value.EndsWith(DecimalSeparator, StringComparison.Ordinal)
            || value.EndsWith(".", StringComparison.Ordinal)
            || value.EndsWith(",", StringComparison.Ordinal))
            return false;
        return decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out _)
               || decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// Falls back to "." when the culture reports an empty separator.
    /// </summary>
    private static string DecimalSeparator =>
        System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator is { Length: > 0 } sep
            ? sep
            : ".";

    private static bool HasDecimal(string text) =>
        text.Contains('.', StringComparison.Ordinal)
        || text.Contains(',', StringComparison.Ordinal)
        || text.Contains(DecimalSeparator, StringComparison.Ordinal);

    private static string NormalizeDecimal(string text)
    {
        // Empty or whitespace input comes back as an empty string.
        string trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0) return trimmed;
        string sep = DecimalSeparator;
        // A trailing separator gets a "0" appended. A lone "." becomes ".0", which parses to 0 and
        // is formatted as "0".
        if (trimmed.EndsWith(sep, StringComparison.Ordinal)
            || trimmed == "."
            || trimmed == ",")
        {
            trimmed += "0";
        }
        // The current culture is tried first without thousands grouping, then the invariant
        // culture with grouping allowed.
        if (decimal.TryParse(trimmed, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out decimal value)
            || decimal.TryParse(trimmed, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value))
        {
            // "0.##" keeps at most two decimals and drops trailing zeros. For example, "2.50"
            // becomes "2.5" and "3.456" becomes "3.46" in a culture that uses ".". Text that does
            // not parse is returned trimmed.
            return value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        }
        return trimmed;
    }

    private void RefreshLetterLabels()
    {
        bool upper = _capsLock || _shiftOnce;
        foreach (Button button in LetterHost.Children.OfType<Button>())
        {
            if (button.Tag is not string tag) continue;
            if (tag.Length == 1 && char.IsLetter(tag[0]))
            {
                button.Content = upper ? tag.ToUpperInvariant() : tag.ToLowerInvariant();
                continue;
            }
            // Modifier keys show their latched state with the teal prominence;
            // the idle key steps back onto the wash tone.
            if (tag == "shift") PaintModifier(button, _shiftOnce && !_capsLock);
            else if (tag == "caps")
                PaintModifier(button, _capsLock);
        }
    }

    private static void PaintModifier(Button button, bool active)
    {
        button.Background = active ? ActiveBrush : ActionBrush;
        button.Foreground = active ? Brushes.White : InkBrush;
        button.FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold;
    }

    private void OnDragStart(object sender, MouseButtonEventArgs e)
    {
        // A press on any key button does not start a drag. A parent that is an IInputElement is
        // needed for the coordinates.
        if (e.OriginalSource is DependencyObject node && IsInsideButton(node)) return;
        if (Parent is not IInputElement bounds) return;
        _dragging = true;
        // The origin is taken in parent coordinates, so moving the panel does not shift the
        // reference point.
        _dragOrigin = e.GetPosition(bounds);
        _dragMargin = Margin;
        // Capturing the mouse keeps move and release events coming while the pointer is off the
        // bar.
        DragBar.CaptureMouse();
        e.Handled = true;
    }

    private void OnDragMove(object sender, MouseEventArgs e)
    {
        if (!_dragging || Parent is not FrameworkElement bounds) return;
        Point position = e.GetPosition(bounds);
        // The new offset is the starting margin plus the pointer's travel, clamped so the panel
        // stays inside its parent. For example, in a 1920-wide parent, a 920-wide pad can have a
        // left offset from 0 to 1000.
        double left = _dragMargin.Left + (position.X - _dragOrigin.X);
        double top = _dragMargin.Top + (position.Y - _dragOrigin.Y);
        Margin = new Thickness(
            Math.Clamp(left, 0, Math.Max(0, bounds.ActualWidth - ActualWidth)),
            Math.Clamp(top, 0, Math.Max(0, bounds.ActualHeight - ActualHeight)), 0, 0);
        RememberPlace();
    }

    private void OnDragEnd(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        DragBar.ReleaseMouseCapture();
    }

    private void OnResize(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (Parent is not FrameworkElement bounds) return;
        // The maximum size is the space to the right of and below the current top-left corner, but
        // never less than MinWidth or MinHeight.
        double maxWidth = Math.Max(MinWidth, bounds.ActualWidth - Margin.Left);
        double maxHeight = Math.Max(MinHeight, bounds.ActualHeight - Margin.Top);
        Width = Math.Clamp(Width + e.HorizontalChange, MinWidth, maxWidth);
        Height = Math.Clamp(Height + e.VerticalChange, MinHeight, maxHeight);
        RememberPlace();
    }

    /// <summary>Each keypad keeps its own size and slot across opens.</summary>
    private void ApplyModeSize(bool number)
    {
        _numberMode = number;
        Width = number ? (_numberCustom ? _numberW : NumberWidth) : (_letterCustom ? _letterW : LetterWidth);
        Height = number ? (_numberCustom ? _numberH : NumberHeight) : (_letterCustom ? _letterH : LetterHeight);
        Thickness? saved = number ? _numberMargin : _letterMargin;
        // A mode with no saved place keeps the current margin here, and EnsurePlacement then
        // chooses a default position.
        if (saved is { } place) Margin = place;
    }

    private void RememberPlace()
    {
        // Stores into the slot of the current mode. The custom flag makes ApplyModeSize prefer
        // these values over the defaults.
        if (_numberMode)
        {
            _numberW = Width;
            _numberH = Height;
            _numberMargin = Margin;
            _numberCustom = true;
        }
        else
        {
            _letterW = Width;
            _letterH = Height;
            _letterMargin = Margin;
            _letterCustom = true;
        }
    }

    private void EnsurePlacement()
    {
        // Does nothing until the parent has been laid out with a real size.
        if (Parent is not FrameworkElement bounds || bounds.ActualWidth <= 0 || bounds.ActualHeight <= 0) return;
        // Left and top alignment make the margin act as an absolute offset within the parent.
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;
        // The panel is shrunk if needed so it fits the parent with 16 px to spare in each
        // direction.
        double reserveX = 16, reserveY = 16;
        double maxWidth = Math.Max(MinWidth, bounds.ActualWidth - reserveX);
        double maxHeight = Math.Max(MinHeight, bounds.ActualHeight - reserveY);
        if (Width > maxWidth) Width = maxWidth;
        if (Height > maxHeight) Height = maxHeight;
        // A saved position is clamped again, because the parent may have changed size since it was
        // saved.
        if (_numberMode && _numberMargin is { } numberPlace)
        {
            Margin = new Thickness(
                Math.Clamp(numberPlace.Left, 0, Math.Max(0, bounds.ActualWidth - Width)),
                Math.Clamp(numberPlace.Top, 0, Math.Max(0, bounds.ActualHeight - Height)), 0, 0);
        }
        else if (!_numberMode && _letterMargin is { } letterPlace)
        {
            Margin = new Thickness(
                Math.Clamp(letterPlace.Left, 0, Math.Max(0, bounds.ActualWidth - Width)),
                Math.Clamp(letterPlace.Top, 0, Math.Max(0, bounds.ActualHeight - Height)), 0, 0);
        }
        else
        {
            // By default the panel is centred horizontally, at least 8 px from the left edge, and
            // sits 8 px above the bottom. For example, a 920×500 pad in a 1920×1080 parent gets a
            // margin of (500, 572).
            Margin = new Thickness(
                Math.Max(8, (bounds.ActualWidth - Width) / 2),
                Math.Max(reserveY / 2, bounds.ActualHeight - Height - reserveY / 2), 0, 0);
        }
    }

    private void AttachSecretWatch(TextBox box)
    {
        // OnSecretChanged runs whenever the box's KioskField.RevealProperty value changes, and it
        // refreshes the masked preview.
        _revealDesc = DependencyPropertyDescriptor.FromProperty(KioskField.RevealProperty, typeof(TextBox));
        _revealDesc?.AddValueChanged(box, OnSecretChanged);
    }

    private void DetachSecretWatch()
    {
        if (_target != null && _revealDesc != null)
            _revealDesc.RemoveValueChanged(_target, OnSecretChanged);
        _revealDesc = null;
    }

    private void OnSecretChanged(object? sender, EventArgs e)
    {
        if (_target != null)
            PreviewText.Text = KioskField.MaskedPreview(_target);
    }

    private static bool IsInsideButton(DependencyObject node)
    {
        for (DependencyObject? at = node; at != null; at = VisualTreeHelper.GetParent(at))
        {
            // True if the node or any of its visual ancestors is a Button.
            if (at is Button) return true;
        }
        return false;
    }

    private static SolidColorBrush Freeze(string hex)
    {
        // Parses the hex colour and freezes the brush so the shared static instance can't be
        // changed.
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }
}
