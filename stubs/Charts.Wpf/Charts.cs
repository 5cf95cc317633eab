// Stand-in for the LiveChartsCore.SkiaSharpView.WPF chart controls, which no registry serves. Each control
// draws its series through the served package's off-screen chart (SKCartesianChart / SKPieChart) at the
// control's size and shows that image; it redraws when a bound property or its size changes.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF;

/// <summary>Shows the image of an off-screen chart filled in by the subclass.</summary>
public abstract class ChartImage : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
        nameof(Series), typeof(IEnumerable<ISeries>), typeof(ChartImage),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable<ISeries>? Series
    {
        get => (IEnumerable<ISeries>?)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    /// <summary>The control's one off-screen chart, given the bound values.</summary>
    protected abstract InMemorySkiaSharpChart UpdateChart(IEnumerable<ISeries> series);

    protected override void OnRender(DrawingContext drawingContext)
    {
        int width = (int)ActualWidth, height = (int)ActualHeight;
        if (width <= 0 || height <= 0 || Series is null) return;
        var chart = UpdateChart(Series);
        chart.Width = width;
        chart.Height = height;
        using var image = chart.GetImage();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = png.AsStream();
        var bitmap = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        drawingContext.DrawImage(bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
    }
}

/// <summary>Bars and lines over X and Y axes; an unset or empty axis list gets a plain axis.</summary>
public class CartesianChart : ChartImage
{
    private readonly SKCartesianChart _chart = new();

    public static readonly DependencyProperty XAxesProperty = DependencyProperty.Register(
        nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty YAxesProperty = DependencyProperty.Register(
        nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable<ICartesianAxis>? XAxes
    {
        get => (IEnumerable<ICartesianAxis>?)GetValue(XAxesProperty);
        set => SetValue(XAxesProperty, value);
    }

    public IEnumerable<ICartesianAxis>? YAxes
    {
        get => (IEnumerable<ICartesianAxis>?)GetValue(YAxesProperty);
        set => SetValue(YAxesProperty, value);
    }

    protected override InMemorySkiaSharpChart UpdateChart(IEnumerable<ISeries> series)
    {
        _chart.Series = series;
        _chart.XAxes = XAxes?.Any() == true ? XAxes : [new Axis()];
        _chart.YAxes = YAxes?.Any() == true ? YAxes : [new Axis()];
        return _chart;
    }
}

/// <summary>Pie slices, one series each.</summary>
public class PieChart : ChartImage
{
    private readonly SKPieChart _chart = new();

    protected override InMemorySkiaSharpChart UpdateChart(IEnumerable<ISeries> series)
    {
        _chart.Series = series;
        return _chart;
    }
}
