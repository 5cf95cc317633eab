/*
 * Shows the selected date as text and opens a popup calendar of 42 day buttons, six weeks that
 * start on a Sunday. The _month field holds the displayed month and is shared by ShowMonth,
 * MakeDay and the previous and next handlers. SelectedDate binds two-way: every change repaints
 * the text and, once the control is loaded, rebuilds the grid. Choosing a day writes SelectedDate
 * and closes the popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dalsaNo.Views.Controls;

public partial class KioskDateField : UserControl
{
    /// <summary>
    /// The DateTime.Today default is taken once, when the metadata is created. Because the property
    /// binds two-way by default, picks flow back to the source.
    /// </summary>
    public static readonly DependencyProperty SelectedDateProperty =
        DependencyProperty.Register(nameof(SelectedDate), typeof(DateTime), typeof(KioskDateField),
            new FrameworkPropertyMetadata(DateTime.Today, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedDateChanged));

    public static readonly DependencyProperty PromptProperty =
        DependencyProperty.Register(nameof(Prompt), typeof(string), typeof(KioskDateField),
            new PropertyMetadata(string.Empty, OnPromptChanged));

    /// <summary>
    /// Always holds the first day of the displayed month.
    /// </summary>
    private DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    public KioskDateField()
    {
        InitializeComponent();
        // The change callbacks do not fire for default values, so the first paint happens here.
        Loaded += (_, _) =>
        {
            PaintPrompt();
            PaintDate();
            ShowMonth(SelectedDate);
        };
    }

    public DateTime SelectedDate
    {
        get => (DateTime)GetValue(SelectedDateProperty);
        set => SetValue(SelectedDateProperty, value);
    }

    public string Prompt
    {
        get => (string)GetValue(PromptProperty);
        set => SetValue(PromptProperty, value);
    }

    private static void OnSelectedDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not KioskDateField field) return;
        field.PaintDate();
        // Before the control loads, the Loaded handler builds the grid instead.
        if (field.IsLoaded) field.ShowMonth(field.SelectedDate);
    }

    private static void OnPromptChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is KioskDateField field) field.PaintPrompt();
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        ShowMonth(SelectedDate);
        CalendarPopup.IsOpen = true;
    }

    private void OnPrevMonth(object sender, RoutedEventArgs e) => ShowMonth(_month.AddMonths(-1));
    private void OnNextMonth(object sender, RoutedEventArgs e) => ShowMonth(_month.AddMonths(1));
    private void OnToday(object sender, RoutedEventArgs e) => Choose(DateTime.Today);

    private void ShowMonth(DateTime anchor)
    {
        // A default (unset) date shows the current month.
        var pick = anchor == default ? DateTime.Today : anchor.Date;
        _month = new DateTime(pick.Year, pick.Month, 1);
        MonthTitle.Text = _month.ToString("MMMM yyyy");
        Days.Children.Clear();
        // For a month that starts on a Wednesday (DayOfWeek 3), the grid starts three days
        // earlier. With 42 cells, every month fits with leading and trailing days.
        var start = _month.AddDays(-(int)_month.DayOfWeek);
        for (var i = 0; i < 42; i++)
        {
            Days.Children.Add(MakeDay(start.AddDays(i)));
        }
    }

    private Button MakeDay(DateTime day)
    {
        var isSelected = day.Date == SelectedDate.Date;
        // Days outside the displayed month are dimmed to 35% opacity.
        var inMonth = day.Month == _month.Month;
        var button = new Button
        {
            Content = day.Day.ToString(),
            Style = (Style)FindResource("Cal.Day"),
            Tag = day.Date,
            Opacity = inMonth ? 1 : 0.35
        };
        // The selected fill wins over the thicker border that marks today.
        if (isSelected)
        {
            button.Background = (Brush)FindResource("Brush.TealMid");
            button.Foreground = Brushes.White;
            button.BorderBrush = (Brush)FindResource("Brush.TealMid");
        }
        else if (day.Date == DateTime.Today)
        {
            button.BorderBrush = (Brush)FindResource("Brush.TealDeep");
            button.BorderThickness = new Thickness(2.5);
        }
        // The date is read back from Tag when the button is clicked.
        button.Click += (_, _) => Choose((DateTime)button.Tag);
        return button;
    }

    private void Choose(DateTime day)
    {
        // This set runs OnSelectedDateChanged, which repaints the text and rebuilds the grid.
        SelectedDate = day.Date;
        CalendarPopup.IsOpen = false;
    }

    private void PaintDate()
    {
        // A default value shows today's date without changing SelectedDate.
        var date = SelectedDate == default ? DateTime.Today : SelectedDate.Date;
        DateText.Text = date.ToString("MMM d, yyyy");
    }

    private void PaintPrompt()
    {
        // A null prompt counts as empty, and an empty trimmed prompt collapses the text.
        var text = (Prompt ?? string.Empty).Trim();
        PromptText.Text = text;
        PromptText.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}
