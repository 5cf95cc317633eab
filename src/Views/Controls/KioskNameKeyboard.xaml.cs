/*
 * Drives an on-screen keyboard that edits one TextBox at a time. ShowFor attaches the pad to a
 * target box and resets the modifiers. Every key press then goes through Append or SetText, which
 * write the text, push it to the binding source, update the preview and queue a refresh of the
 * suggestion list. HidePad and OnDone detach from the box, and OnDone also raises Completed. Name
 * suggestions come from an AppointmentViewModel found in DataContext or in an ancestor; the pad
 * watches its PropertyChanged and the collection's CollectionChanged until it is unloaded or
 * re-attached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using dalsaNo.ViewModels;

namespace dalsaNo.Views.Controls;

/// <summary>
/// Touch-first on-screen keyboard for the customer name on the front kiosk.
/// </summary>
public partial class KioskNameKeyboard : UserControl
{
    /// <summary>
    /// Both brushes are frozen in CreateBrush, so one instance can be shared by the Shift and Caps
    /// buttons.
    /// </summary>
    static readonly SolidColorBrush ModActiveBrush = CreateBrush("#D8F0EA");
    static readonly SolidColorBrush ModIdleBrush = CreateBrush("#F7FAF9");

    /// <summary>
    /// Shifted symbol for each base key tag, used only while one-shot shift is on; Caps Lock alone
    /// never applies these.
    /// </summary>
    static readonly Dictionary<string, string> ShiftSymbols = new(StringComparer.Ordinal)
    {
        ["1"] = "!",
        ["2"] = "@",
        ["3"] = "#",
        ["4"] = "$",
        ["5"] = "%",
        ["6"] = "^",
        ["7"] = "&",
        ["8"] = "*",
        ["9"] = "(",
        ["0"] = ")",
        ["-"] = "_",
        ["'"] = "\"",
    };

    /// <summary>
    /// Box currently being edited; null once HidePad has run while the pad was visible.
    /// </summary>
    TextBox? _target;
    /// <summary>
    /// Set by ShowFor so the first typed key replaces the selected existing text. Clear, Backspace
    /// and any typed key reset it.
    /// </summary>
    bool _replaceNext;
    bool _capsLock;
    /// <summary>
    /// One-shot shift, consumed by the next letter or by a key that is not a letter or digit;
    /// turning it on turns Caps Lock off, and the reverse also holds.
    /// </summary>
    bool _shiftOnce;
    /// <summary>
    /// Kept so the handlers added in AttachSuggestionSource can be removed again.
    /// </summary>
    INotifyPropertyChanged? _boundVm;
    INotifyCollectionChanged? _suggestionsNotify;

    public event EventHandler<TextBox>? Completed;

    public KioskNameKeyboard()
    {
        InitializeComponent();
        // The pad itself takes neither keyboard focus nor a tab stop.
        Focusable = false;
        IsTabStop = false;
        DataContextChanged += OnDataContextChanged;
        // Drops view-model subscriptions when the control leaves the tree.
        Unloaded += (_, _) => DetachSuggestionSource();
        Loaded += (_, _) => UpdateModifierVisuals();
    }

    /// <summary>Which text fields use this on-screen pad.</summary>
    public static bool Supports(TextBox box) =>
        box.Tag is string field && (field is "name" or "text");

    /// <summary>True when this element belongs to the pad (touch stays on keys).</summary>
    public bool Contains(DependencyObject? element)
    {
        // Walks logical parents only; an element that is not a FrameworkElement ends the walk and
        // returns false.
        while (element is not null)
        {
            if (ReferenceEquals(element, this))
            {
                return true;
            }

            element = element is FrameworkElement fe ? fe.Parent : null;
        }

        return false;
    }

    public void ShowFor(TextBox box)
    {
        // Unhooks the previous box first so its edits no longer update this pad's preview.
        if (_target is not null)
        {
            _target.TextChanged -= OnTargetTextChanged;
        }

        _target = box;
        _replaceNext = true;
        _capsLock = false;
        _shiftOnce = false;
        UpdateModifierVisuals();
        if (DigitRow is not null)
        {
            // Only fields tagged "text" get the digit row; name fields hide it.
            DigitRow.Visibility = box.Tag as string == "text"
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        PromptText.Text = Helpers.KioskField.ResolvePrompt(box);
        PreviewText.Text = box.Text;
        Visibility = Visibility.Visible;
        box.TextChanged += OnTargetTextChanged;
        // The selection pairs with _replaceNext: the whole old value shows as selected and the
        // first key overwrites it.
        box.SelectAll();
        box.BringIntoView();
        AttachSuggestionSource();
        RefreshSuggestionsUi();
    }

    public void HidePad()
    {
        if (_target is not null)
        {
            _target.TextChanged -= OnTargetTextChanged;
        }

        // TextChanged is removed even when the pad is already hidden; the rest of the reset only
        // runs while it is visible.
        if (Visibility != Visibility.Visible)
        {
            return;
        }

        Visibility = Visibility.Collapsed;
        _target = null;
        _capsLock = false;
        _shiftOnce = false;
        UpdateModifierVisuals();
        SuggestionList.Visibility = Visibility.Collapsed;
    }

    void OnLetter(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string key)
        {
            Append(key);
        }
    }

    void OnSpace(object sender, RoutedEventArgs e) => Append(" ");

    void OnShift(object sender, RoutedEventArgs e)
    {
        _shiftOnce = !_shiftOnce;
        if (_shiftOnce)
        {
            _capsLock = false;
        }

        UpdateModifierVisuals();
    }

    void OnCaps(object sender, RoutedEventArgs e)
    {
        _capsLock = !_capsLock;
        if (_capsLock)
        {
            _shiftOnce = false;
        }

        UpdateModifierVisuals();
    }

    void OnClear(object sender, RoutedEventArgs e)
    {
        _replaceNext = false;
        SetText(string.Empty);
    }

    void OnBackspace(object sender, RoutedEventArgs e)
    {
        if (_target is null)
        {
            return;
        }

        // Backspace edits the existing text rather than replacing it, even right after ShowFor.
        _replaceNext = false;
        var text = _target.Text ?? string.Empty;
        if (text.Length == 0)
        {
            return;
        }

        // Drops the last character, so "Ana" becomes "An"; empty text returned above.
        SetText(text[..^1]);
    }

    void OnDone(object sender, RoutedEventArgs e)
    {
        // Captured before HidePad clears _target so Completed still receives the box.
        var target = _target;
        // Pushes the final text to the bound property before focus is cleared.
        target?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        Keyboard.ClearFocus();
        HidePad();
        if (target is not null)
        {
            Completed?.Invoke(this, target);
        }
    }

    void OnSuggestionClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: ClientNameSuggestion suggestion })
        {
            return;
        }

        // The view model's command applies the suggestion when it can; otherwise the name is
        // written straight into the box.
        if (DataContext is AppointmentViewModel vm &&
            vm.SelectNameSuggestionCommand.CanExecute(suggestion))
        {
            vm.SelectNameSuggestionCommand.Execute(suggestion);
        }
        else
        {
            _replaceNext = false;
            SetText(suggestion.Name);
        }

        PreviewText.Text = suggestion.Name;
        RefreshSuggestionsUi();
    }

    void Append(string key)
    {
        if (_target is null)
        {
            return;
        }

        // When _replaceNext is set, typing starts from empty text instead of appending.
        var current = _replaceNext ? string.Empty : _target.Text ?? string.Empty;
        _replaceNext = false;

        // With shift on, "1" becomes "!" and shift is used up.
        if (_shiftOnce && ShiftSymbols.TryGetValue(key, out var symbol))
        {
            key = symbol;
            _shiftOnce = false;
            UpdateModifierVisuals();
        }
        else if (key.Length == 1 && char.IsLetter(key[0]))
        {
            if (_capsLock || _shiftOnce)
            {
                key = key.ToUpperInvariant();
                if (_shiftOnce && !_capsLock)
                {
                    _shiftOnce = false;
                    UpdateModifierVisuals();
                }
            }
            else
            {
                key = key.ToLowerInvariant();
            }
        }
        else if (_shiftOnce && key.Length == 1 && !char.IsLetterOrDigit(key[0]))
        {
            _shiftOnce = false;
            UpdateModifierVisuals();
        }

        SetText(current + key);
    }

    void SetText(string value)
    {
        if (_target is null)
        {
            return;
        }

        // The caret moves to the end so later physical typing continues after the new text.
        _target.Text = value;
        _target.CaretIndex = value.Length;
        // Updating the source at once lets the view model react to each key, for example by
        // recomputing suggestions.
        _target.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        PreviewText.Text = value;
        // Background priority lets work queued at higher priority, such as the view model's
        // suggestion updates, run before visibility is checked. Setting Text also fires
        // OnTargetTextChanged, which queues another refresh.
        Dispatcher.BeginInvoke(new Action(RefreshSuggestionsUi), System.Windows.Threading.DispatcherPriority.Background);
        TryFinishPhone();
    }

    /// <summary>
    /// Closes the pad automatically once a field tagged "name" or "phone" holds what
    /// PhoneNumbers.IsCompleteEntry accepts.
    /// </summary>
    void TryFinishPhone()
    {
        if (_target is null || _target.Tag is not ("name" or "phone"))
        {
            return;
        }

        if (!Helpers.PhoneNumbers.IsCompleteEntry(_target.Text))
        {
            return;
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Checked again because the target or its text may change before the queued call runs.
            if (_target is null || _target.Tag is not ("name" or "phone"))
            {
                return;
            }

            if (!Helpers.PhoneNumbers.IsCompleteEntry(_target.Text))
            {
                return;
            }

            OnDone(this, new RoutedEventArgs());
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    void UpdateModifierVisuals()
    {
        // Shift is only drawn as active while Caps Lock is off.
        PaintModifier(ShiftKey, _shiftOnce && !_capsLock);
        PaintModifier(CapsKey, _capsLock);
        RefreshLetterLabels();
    }

    void PaintModifier(Button? button, bool active)
    {
        if (button is null)
        {
            return;
        }

        button.Background = active ? ModActiveBrush : ModIdleBrush;
        button.FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold;
        // Theme brushes are used when present, with Teal or Black as fallbacks.
        button.Foreground = active
            ? TryFindResource("Brush.TealDeep") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Teal
            : TryFindResource("Brush.Ink") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black;
    }

    void RefreshLetterLabels()
    {
        if (LetterPad is null)
        {
            return;
        }

        // Letter labels go uppercase under either modifier, but symbol labels change only under
        // one-shot shift.
        var upper = _capsLock || _shiftOnce;
        foreach (var button in FindLetterButtons(LetterPad))
        {
            if (button.Tag is not string key || key.Length == 0)
            {
                continue;
            }

            if (key.Length == 1 && char.IsLetter(key[0]))
            {
                button.Content = upper ? key.ToUpperInvariant() : key.ToLowerInvariant();
                continue;
            }

            if (_shiftOnce && ShiftSymbols.TryGetValue(key, out var symbol))
            {
                button.Content = symbol;
                continue;
            }

            button.Content = key;
        }
    }

    /// <summary>
    /// Yields each Button in the logical tree without looking inside it; children that are not
    /// DependencyObjects, such as plain strings, are skipped.
    /// </summary>
    static IEnumerable<Button> FindLetterButtons(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is Button button)
            {
                yield return button;
                continue;
            }

            if (child is DependencyObject dep)
            {
                foreach (var nested in FindLetterButtons(dep))
                {
                    yield return nested;
                }
            }
        }
    }

    void OnTargetTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_target is null)
        {
            return;
        }

        // Also covers text changed outside the pad, for example by a physical keyboard or the view
        // model.
        PreviewText.Text = _target.Text;
        Dispatcher.BeginInvoke(new Action(RefreshSuggestionsUi), System.Windows.Threading.DispatcherPriority.Background);
    }

    void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e) => AttachSuggestionSource();

    void AttachSuggestionSource()
    {
        // Detaching first keeps repeated calls from stacking handlers.
        DetachSuggestionSource();
        var vm = DataContext as AppointmentViewModel ??
                 FindParentDataContext<AppointmentViewModel>();
        if (vm is null)
        {
            return;
        }

        if (!ReferenceEquals(DataContext, vm))
        {
            // Assigning DataContext raises DataContextChanged, which runs this method once more
            // and re-attaches to the same view model.
            DataContext = vm;
        }

        _boundVm = vm;
        _boundVm.PropertyChanged += OnVmPropertyChanged;
        // Only an observable collection can report added or removed items; for any other, updates
        // arrive only through PropertyChanged.
        if (vm.NameSuggestions is INotifyCollectionChanged notify)
        {
            _suggestionsNotify = notify;
            _suggestionsNotify.CollectionChanged += OnSuggestionsCollectionChanged;
        }

        SuggestionList.ItemsSource = vm.NameSuggestions;
        RefreshSuggestionsUi();
    }

    void DetachSuggestionSource()
    {
        if (_boundVm is not null)
        {
            _boundVm.PropertyChanged -= OnVmPropertyChanged;
        }

        if (_suggestionsNotify is not null)
        {
            _suggestionsNotify.CollectionChanged -= OnSuggestionsCollectionChanged;
        }

        _boundVm = null;
        _suggestionsNotify = null;
    }

    void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // When the view model swaps in a new collection, the subscription moves from the old
        // instance to the new one.
        if (e.PropertyName == nameof(AppointmentViewModel.NameSuggestions))
        {
            if (_suggestionsNotify is not null)
            {
                _suggestionsNotify.CollectionChanged -= OnSuggestionsCollectionChanged;
            }

            if (sender is AppointmentViewModel vm)
            {
                SuggestionList.ItemsSource = vm.NameSuggestions;
                if (vm.NameSuggestions is INotifyCollectionChanged notify)
                {
                    _suggestionsNotify = notify;
                    _suggestionsNotify.CollectionChanged += OnSuggestionsCollectionChanged;
                }
            }

            RefreshSuggestionsUi();
            return;
        }

        if (e.PropertyName is nameof(AppointmentViewModel.HasNameSuggestions) or nameof(AppointmentViewModel.CustomerName))
        {
            RefreshSuggestionsUi();
        }
    }

    void OnSuggestionsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        RefreshSuggestionsUi();

    void RefreshSuggestionsUi()
    {
        // The list shows if the items source is a collection with at least one item or the view
        // model reports HasNameSuggestions; an empty list with the flag false collapses it.
        var hasItems = SuggestionList.ItemsSource is ICollection { Count: > 0 } ||
                       DataContext is AppointmentViewModel { HasNameSuggestions: true };
        SuggestionList.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
    }

    T? FindParentDataContext<T>() where T : class
    {
        DependencyObject? node = this;
        while (node is not null)
        {
            if (node is FrameworkElement fe && fe.DataContext is T vm)
            {
                return vm;
            }

            // Prefers the visual parent and falls back to the logical Parent; returns null when no
            // ancestor has a DataContext of type T.
            node = VisualTreeHelper.GetParent(node) ?? (node as FrameworkElement)?.Parent;
        }

        return null;
    }

    static SolidColorBrush CreateBrush(string hex)
    {
        // BrushConverter parses the hex colour; freezing makes the brush immutable so it can be
        // shared.
        var brush = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }
}
