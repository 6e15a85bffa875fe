/*
 * Header chart that shows a title, the latest value with its unit, and a sparkline drawn by hand
 * on a Canvas named Plot. Dependency-property callbacks either set the title text, refresh the
 * value label, or call Redraw. Setting Samples moves the CollectionChanged subscription to the new
 * collection, so every change to the samples triggers a redraw on the UI thread. Redraw throws
 * away and rebuilds every shape on each call: gridlines with labels, a translucent filled area,
 * then the trace line. The Y range is fixed when YMin and YMax are both usable, and otherwise
 * scales itself to the data.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using MediaColor = System.Windows.Media.Color;
using MediaPoint = System.Windows.Point;

namespace SELRIVANConsole.Controls;

/// <summary>
/// Lightweight header-status chart: latest value + a tiny auto-scaling sparkline.
/// Responsive, no third-party deps (manual Canvas geometry).
/// Bind Samples to an ObservableCollection&lt;float&gt;.
/// </summary>
public partial class LiveTraceChart : UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(LiveTraceChart),
            new PropertyMetadata("TRACE", (d, e) => ((LiveTraceChart)d).TitleText.Text = (string?)e.NewValue ?? ""));

    /// <summary>
    /// A Unit change only relabels the value and does not redraw the plot.
    /// </summary>
    public static readonly DependencyProperty UnitProperty =
        DependencyProperty.Register(nameof(Unit), typeof(string), typeof(LiveTraceChart),
            new PropertyMetadata("psi", (d, _) => ((LiveTraceChart)d).UpdateValueLabel()));

    public static readonly DependencyProperty LineColorProperty =
        DependencyProperty.Register(nameof(LineColor), typeof(MediaColor), typeof(LiveTraceChart),
            new PropertyMetadata(MediaColor.FromRgb(0xFF, 0x2D, 0x2D),
                (d, _) => ((LiveTraceChart)d).Redraw()));

    /// <summary>
    /// The callback receives both the old and the new collection, so OnSamplesChanged can detach
    /// from the old one before it attaches to the new one.
    /// </summary>
    public static readonly DependencyProperty SamplesProperty =
        DependencyProperty.Register(nameof(Samples), typeof(ObservableCollection<float>), typeof(LiveTraceChart),
            new PropertyMetadata(null, (d, e) =>
                ((LiveTraceChart)d).OnSamplesChanged(e.OldValue as ObservableCollection<float>,
                                                     e.NewValue as ObservableCollection<float>)));

    /// <summary>
    /// The NaN default makes the label show a dash until a real value arrives.
    /// </summary>
    public static readonly DependencyProperty LatestValueProperty =
        DependencyProperty.Register(nameof(LatestValue), typeof(float), typeof(LiveTraceChart),
            new PropertyMetadata(float.NaN, (d, _) => ((LiveTraceChart)d).UpdateValueLabel()));

    /// <summary>
    /// YMin takes effect only together with a YMax greater than it; setting just one leaves
    /// auto-scaling in place.
    /// </summary>
    public static readonly DependencyProperty YMinProperty =
        DependencyProperty.Register(nameof(YMin), typeof(double), typeof(LiveTraceChart),
            new PropertyMetadata(double.NaN, (d, _) => ((LiveTraceChart)d).Redraw()));

    public static readonly DependencyProperty YMaxProperty =
        DependencyProperty.Register(nameof(YMax), typeof(double), typeof(LiveTraceChart),
            new PropertyMetadata(double.NaN, (d, _) => ((LiveTraceChart)d).Redraw()));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    public MediaColor LineColor
    {
        get => (MediaColor)GetValue(LineColorProperty);
        set => SetValue(LineColorProperty, value);
    }

    public ObservableCollection<float>? Samples
    {
        get => (ObservableCollection<float>?)GetValue(SamplesProperty);
        set => SetValue(SamplesProperty, value);
    }

    public float LatestValue
    {
        get => (float)GetValue(LatestValueProperty);
        set => SetValue(LatestValueProperty, value);
    }

    /// <summary>Optional fixed Y-axis minimum. NaN = auto-scale.</summary>
    public double YMin
    {
        get => (double)GetValue(YMinProperty);
        set => SetValue(YMinProperty, value);
    }

    /// <summary>Optional fixed Y-axis maximum. NaN = auto-scale.</summary>
    public double YMax
    {
        get => (double)GetValue(YMaxProperty);
        set => SetValue(YMaxProperty, value);
    }

    public LiveTraceChart()
    {
        InitializeComponent();
        // Property callbacks do not fire for default values, so without this the default title,
        // unit and label would never reach the named elements.
        Loaded += (_, _) =>
        {
            TitleText.Text = Title;
            UpdateValueLabel();
            Redraw();
        };
    }

    private ObservableCollection<float>? _samples;
    /// <summary>
    /// PadL also serves as the minimum plot width and height that Redraw will draw into.
    /// </summary>
    private const double PadL = 40, PadR = 10, PadT = 8, PadB = 8;

    private void OnSamplesChanged(ObservableCollection<float>? oldC, ObservableCollection<float>? newC)
    {
        if (oldC != null) oldC.CollectionChanged -= Samples_CollectionChanged;
        _samples = newC;
        if (newC != null) newC.CollectionChanged += Samples_CollectionChanged;
        Redraw();
    }

    private void Samples_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // CollectionChanged may be raised off the UI thread; Dispatcher.Invoke blocks the caller
        // until the redraw finishes.
        if (Dispatcher.CheckAccess()) Redraw();
        else Dispatcher.Invoke(Redraw);
    }

    private void Plot_SizeChanged(object? sender, SizeChangedEventArgs e) => Redraw();

    private void UpdateValueLabel()
    {
        // Guards against callbacks that run before the named elements from the XAML exist.
        if (ValueText == null) return;
        ValueText.Text = float.IsNaN(LatestValue)
            ? "—"
            : LatestValue.ToString("0.0", CultureInfo.InvariantCulture) + " " + Unit;
    }

    private void Redraw()
    {
        if (Plot == null) return;
        // Clearing happens before the size check, so a plot that is too small ends up empty rather
        // than showing stale shapes.
        Plot.Children.Clear();

        double w = Plot.ActualWidth, h = Plot.ActualHeight;
        if (w < PadL || h < PadL) return;

        var samples = _samples;
        // A line needs at least two points; with fewer, only the placeholder message is drawn.
        if (samples == null || samples.Count < 2)
        {
            var msg = new TextBlock
            {
                Text = "Waiting for data…",
                Foreground = new SolidColorBrush(MediaColor.FromRgb(0x8B, 0x93, 0xA0)),
                FontSize = 12
            };
            Canvas.SetLeft(msg, PadL);
            Canvas.SetTop(msg, h / 2 - 8);
            Plot.Children.Add(msg);
            return;
        }

        int n = samples.Count;
        double yMin, yMax;

        if (!double.IsNaN(YMin) && !double.IsNaN(YMax) && YMax > YMin)
        {
            yMin = YMin; yMax = YMax;
        }
        else
        {
            yMin = samples[0]; yMax = samples[0];
            for (int i = 1; i < n; i++)
            {
                float v = samples[i];
                if (v < yMin) yMin = v;
                if (v > yMax) yMax = v;
            }
            double range = yMax - yMin;
            // Auto-scale padding: samples from 10 to 12 give a range of 2 and a pad of 0.24, so
            // the axis runs from 9.76 to 12.24; a nearly flat 5.0 to 5.3 gets ±0.5 instead, giving
            // 4.5 to 5.8.
            if (range < 1.0) { yMin -= 0.5; yMax += 0.5; }
            else
            {
                double pad = range * 0.12;
                yMin -= pad; yMax += pad;
            }
        }

        double span = yMax - yMin;
        // Prevents a divide by zero in Map if a fixed or padded range still comes out as zero.
        if (span < 1e-6) span = 1;

        double plotW = w - PadL - PadR, plotH = h - PadT - PadB;

        // Indices spread evenly across the width, with the first at PadL and the last at
        // PadL+plotW (n=5, i=2 lands halfway). Y is inverted, so yMax maps to PadT and yMin maps
        // to the bottom edge PadT+plotH.
        MediaPoint Map(int i, float v)
        {
            double x = PadL + (n <= 1 ? 0 : i / (double)(n - 1)) * plotW;
            double y = PadT + (1 - (v - yMin) / span) * plotH;
            return new MediaPoint(x, y);
        }

        // horizontal gridlines + Y labels
        var labelBrush = new SolidColorBrush(MediaColor.FromRgb(0x8B, 0x93, 0xA0));
        var gridBrush = new SolidColorBrush(MediaColor.FromRgb(0x2A, 0x30, 0x3A));
        // Draws four gridlines at 0, 1/3, 2/3 and the full plot height, labelled from yMax down to
        // yMin. Labels are rounded to whole numbers, so on small spans neighbouring labels can
        // read the same.
        for (int i = 0; i <= 3; i++)
        {
            double y = PadT + plotH * i / 3;
            var line = new Line
            {
                X1 = PadL, Y1 = y, X2 = PadL + plotW, Y2 = y,
                Stroke = gridBrush, StrokeThickness = 1
            };
            Plot.Children.Add(line);

            double yVal = yMax - (span * i / 3);
            var lbl = new TextBlock
            {
                Text = yVal.ToString("0", CultureInfo.InvariantCulture),
                Foreground = labelBrush, FontSize = 10,
                FontFamily = new FontFamily("Consolas")
            };
            Canvas.SetLeft(lbl, 4);
            Canvas.SetTop(lbl, y - 7);
            Plot.Children.Add(lbl);
        }

        // filled area
        var area = new Path
        {
            Fill = new SolidColorBrush(MediaColor.FromArgb(0x24, LineColor.R, LineColor.G, LineColor.B))
        };
        // The closed figure starts on the baseline (yMin, the plot bottom) under the first sample,
        // follows every sample, and drops back to the baseline under the last, so the fill covers
        // the area beneath the trace.
        var areaFig = new PathFigure { IsClosed = true, IsFilled = true };
        areaFig.StartPoint = Map(0, (float)yMin);
        areaFig.Segments.Add(new LineSegment(Map(0, samples[0]), isStroked: true));
        for (int i = 1; i < n; i++) areaFig.Segments.Add(new LineSegment(Map(i, samples[i]), isStroked: true));
        areaFig.Segments.Add(new LineSegment(Map(n - 1, (float)yMin), isStroked: true));
        area.Data = new PathGeometry(new[] { areaFig });
        Plot.Children.Add(area);

        // trace line
        var trace = new Polyline
        {
            Stroke = new SolidColorBrush(LineColor),
            StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round
        };
        // The trace is added after the area so the line is drawn on top of the translucent fill.
        for (int i = 0; i < n; i++) trace.Points.Add(Map(i, samples[i]));
        Plot.Children.Add(trace);
    }
}
