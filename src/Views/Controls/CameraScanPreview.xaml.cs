/*
 * Hosts a camera preview image with overlay text and a looping scan-line animation. Setting Status
 * or Detail raises the matching ShowStatus or ShowDetail flag, which is true only when the new
 * text is not blank, so the markup can show or hide each line. The scan line restarts on Loaded
 * and on every SizeChanged, so its travel always matches the current height.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace dalsaNo.Views.Controls;

public partial class CameraScanPreview : UserControl
{
    public static readonly DependencyProperty PreviewProperty =
        DependencyProperty.Register(nameof(Preview), typeof(ImageSource), typeof(CameraScanPreview));

    public static readonly DependencyProperty IsLiveProperty =
        DependencyProperty.Register(nameof(IsLive), typeof(bool), typeof(CameraScanPreview));

    /// <summary>
    /// The default text applies until a binding or setter supplies another value.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(CameraScanPreview),
            new PropertyMetadata("Starting camera…"));

    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(nameof(Hint), typeof(string), typeof(CameraScanPreview),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// The default is empty, so ShowStatus starts false until a non-blank status arrives through
    /// OnStatusChanged.
    /// </summary>
    public static readonly DependencyProperty StatusProperty =
        DependencyProperty.Register(nameof(Status), typeof(string), typeof(CameraScanPreview),
            new PropertyMetadata(string.Empty, OnStatusChanged));

    /// <summary>
    /// Its CLR setter is private, so this class sets it only from OnStatusChanged.
    /// </summary>
    public static readonly DependencyProperty ShowStatusProperty =
        DependencyProperty.Register(nameof(ShowStatus), typeof(bool), typeof(CameraScanPreview));

    /// <summary>
    /// Works like Status: each change recomputes ShowDetail through OnDetailChanged.
    /// </summary>
    public static readonly DependencyProperty DetailProperty =
        DependencyProperty.Register(nameof(Detail), typeof(string), typeof(CameraScanPreview),
            new PropertyMetadata(string.Empty, OnDetailChanged));

    public static readonly DependencyProperty ShowDetailProperty =
        DependencyProperty.Register(nameof(ShowDetail), typeof(bool), typeof(CameraScanPreview));

    public CameraScanPreview()
    {
        InitializeComponent();
        // BeginAnimation on the same property replaces the running animation, so calling
        // StartScanLine again only recomputes the travel range.
        Loaded += (_, _) => StartScanLine();
        SizeChanged += (_, _) => StartScanLine();
    }

    public ImageSource? Preview
    {
        get => (ImageSource?)GetValue(PreviewProperty);
        set => SetValue(PreviewProperty, value);
    }

    public bool IsLive
    {
        get => (bool)GetValue(IsLiveProperty);
        set => SetValue(IsLiveProperty, value);
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public string Hint
    {
        get => (string)GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    public string Status
    {
        get => (string)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public bool ShowStatus
    {
        get => (bool)GetValue(ShowStatusProperty);
        private set => SetValue(ShowStatusProperty, value);
    }

    public string Detail
    {
        get => (string)GetValue(DetailProperty);
        set => SetValue(DetailProperty, value);
    }

    public bool ShowDetail
    {
        get => (bool)GetValue(ShowDetailProperty);
        private set => SetValue(ShowDetailProperty, value);
    }

    private static void OnStatusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CameraScanPreview preview)
            preview.ShowStatus = !string.IsNullOrWhiteSpace(e.NewValue as string);
    }

    private static void OnDetailChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CameraScanPreview preview)
            preview.ShowDetail = !string.IsNullOrWhiteSpace(e.NewValue as string);
    }

    private void StartScanLine()
    {
        // ScanLineShift is checked because it may not exist yet when an event fires; below 80
        // pixels the method returns early, so any earlier animation keeps running.
        if (ScanLineShift == null || ActualHeight < 80) return;
        // At a height of 300 the line runs from 24 to 244. At 90, 90 - 56 = 34, which is raised to
        // 48.
        var high = Math.Max(48, ActualHeight - 56);
        // Without AutoReverse, each 2.4-second pass jumps back to 24 and starts again.
        ScanLineShift.BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(24, high, TimeSpan.FromSeconds(2.4))
            {
                RepeatBehavior = RepeatBehavior.Forever
            });
    }
}
