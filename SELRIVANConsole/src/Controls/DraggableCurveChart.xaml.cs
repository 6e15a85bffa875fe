/*
 * Draws an editable curve onto the Canvas named Plot, taking X positions from one bound cell
 * collection and Y values from a second, with an optional third drawn as a dashed overlay.
 * Property callbacks, collection changes and cell changes all lead into Redraw, which clears the
 * canvas and rebuilds the grid, labels, fill, line, overlay and drag handles from scratch. The
 * mouse handlers turn the pressed pixel back into a value and write it into the chosen cell, and
 * that cell's change notification triggers the next Redraw. Drawing and hit testing share
 * GetXScale, GetYScale and ValueToPx, so pixels and values stay in step.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SELRIVANConsole.ViewModels;

namespace SELRIVANConsole.Controls;

/// <summary>
/// Simple curve editor for map tables.
/// — Drag points up/down on the plot.
/// — Solid line = base map, dashed line = learned map overlay.
/// Set <see cref="ClampToRange"/> false to let the Y axis grow around values outside YMin/YMax.
/// </summary>
public partial class DraggableCurveChart : UserControl
{
    /// <summary>
    /// Pixel margins around the plot rectangle: the left margin holds the Y labels at x=16 and the
    /// rotated Y title at x=2, and the bottom margin holds the X labels and the X title.
    /// </summary>
    private const double PadL = 56;
    private const double PadR = 16;
    private const double PadT = 16;
    private const double PadB = 40;
    /// <summary>
    /// Serves as both the handle diameter and the pick distance in HitTest, where squared distance
    /// is compared with 14*14=196. A click up to 14 px from a point's centre can select it,
    /// although the drawn handle reaches only 7 px.
    /// </summary>
    private const double HitRadius = 14;

    /// <summary>
    /// Index of the point being dragged, or -1 when none. Mouse down sets it; button up clears it,
    /// and so does leaving the plot while the mouse is not captured.
    /// </summary>
    private int _dragIndex = -1;

    /// <summary>
    /// Writes straight into TitleText rather than redrawing. The Loaded handler copies Title again
    /// because this callback does not run for the default value.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(DraggableCurveChart),
            new PropertyMetadata("CURVE", (d, e) => ((DraggableCurveChart)d).TitleText.Text = (string?)e.NewValue ?? ""));

    public static readonly DependencyProperty YUnitProperty =
        DependencyProperty.Register(nameof(YUnit), typeof(string), typeof(DraggableCurveChart), new PropertyMetadata(""));

    public static readonly DependencyProperty YMinProperty =
        DependencyProperty.Register(nameof(YMin), typeof(double), typeof(DraggableCurveChart),
            new PropertyMetadata(0.0, (d, _) => ((DraggableCurveChart)d).Redraw()));

    public static readonly DependencyProperty YMaxProperty =
        DependencyProperty.Register(nameof(YMax), typeof(double), typeof(DraggableCurveChart),
            new PropertyMetadata(100.0, (d, _) => ((DraggableCurveChart)d).Redraw()));

    public static readonly DependencyProperty XMinProperty =
        DependencyProperty.Register(nameof(XMin), typeof(double), typeof(DraggableCurveChart),
            new PropertyMetadata(0.0, (d, _) => ((DraggableCurveChart)d).Redraw()));

    public static readonly DependencyProperty XMaxProperty =
        DependencyProperty.Register(nameof(XMax), typeof(double), typeof(DraggableCurveChart),
            new PropertyMetadata(100.0, (d, _) => ((DraggableCurveChart)d).Redraw()));

    public static readonly DependencyProperty LineColorProperty =
        DependencyProperty.Register(nameof(LineColor), typeof(Color), typeof(DraggableCurveChart),
            new PropertyMetadata(Color.FromRgb(255, 45, 45), (d, _) => ((DraggableCurveChart)d).Redraw()));

    /// <summary>
    /// The three series properties share OnSeriesChanged, and the integer picks which cached field
    /// is updated: 1 for MapAxis, 0 for Values, 2 for OverlayValues.
    /// </summary>
    public static readonly DependencyProperty MapAxisProperty =
        DependencyProperty.Register(nameof(MapAxis), typeof(ObservableCollection<FloatCell>), typeof(DraggableCurveChart),
            new PropertyMetadata(null, (d, e) => ((DraggableCurveChart)d).OnSeriesChanged(e.OldValue as ObservableCollection<FloatCell>, e.NewValue as ObservableCollection<FloatCell>, 1)));

    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(nameof(Values), typeof(ObservableCollection<FloatCell>), typeof(DraggableCurveChart),
            new PropertyMetadata(null, (d, e) => ((DraggableCurveChart)d).OnSeriesChanged(e.OldValue as ObservableCollection<FloatCell>, e.NewValue as ObservableCollection<FloatCell>, 0)));

    public static readonly DependencyProperty OverlayValuesProperty =
        DependencyProperty.Register(nameof(OverlayValues), typeof(ObservableCollection<FloatCell>), typeof(DraggableCurveChart),
            new PropertyMetadata(null, (d, e) => ((DraggableCurveChart)d).OnSeriesChanged(e.OldValue as ObservableCollection<FloatCell>, e.NewValue as ObservableCollection<FloatCell>, 2)));

    public static readonly DependencyProperty OverlayLineColorProperty =
        DependencyProperty.Register(nameof(OverlayLineColor), typeof(Color), typeof(DraggableCurveChart),
            new PropertyMetadata(Color.FromRgb(52, 211, 153), (d, _) => ((DraggableCurveChart)d).Redraw()));

    public static readonly DependencyProperty IsInteractiveProperty =
        DependencyProperty.Register(nameof(IsInteractive), typeof(bool), typeof(DraggableCurveChart), new PropertyMetadata(true,
            (d, e) =>
            {
                var c = (DraggableCurveChart)d;
                c.Cursor = (bool)e.NewValue ? Cursors.Arrow : Cursors.Arrow;
                // A non-empty Hint always wins, so the default texts are written only when Hint is
                // empty. The null check covers calls made before the named element exists.
                if (c.HintText != null && string.IsNullOrEmpty(c.Hint))
                    c.HintText.Text = (bool)e.NewValue ? "Drag points to adjust" : "Locked by mode — use controls below";
                c.Opacity = (bool)e.NewValue ? 1.0 : 0.95;
                c.Redraw();
            }));

    /// <summary>
    /// When true, plotted values are held inside YMin..YMax and the axis stays fixed; when false,
    /// GetYScale may widen the axis around the values.
    /// </summary>
    public static readonly DependencyProperty ClampToRangeProperty =
        DependencyProperty.Register(nameof(ClampToRange), typeof(bool), typeof(DraggableCurveChart),
            new PropertyMetadata(true, (d, _) => ((DraggableCurveChart)d).Redraw()));

    public static readonly DependencyProperty ShowZeroLineProperty =
        DependencyProperty.Register(nameof(ShowZeroLine), typeof(bool), typeof(DraggableCurveChart),
            new PropertyMetadata(false, (d, _) => ((DraggableCurveChart)d).Redraw()));

    public static readonly DependencyProperty FillFromZeroProperty =
        DependencyProperty.Register(nameof(FillFromZero), typeof(bool), typeof(DraggableCurveChart),
            new PropertyMetadata(false, (d, _) => ((DraggableCurveChart)d).Redraw()));

    public static readonly DependencyProperty InvertYProperty =
        DependencyProperty.Register(nameof(InvertY), typeof(bool), typeof(DraggableCurveChart),
            new PropertyMetadata(false, (d, _) => ((DraggableCurveChart)d).Redraw()));

    public static readonly DependencyProperty XAxisTitleProperty =
        DependencyProperty.Register(nameof(XAxisTitle), typeof(string), typeof(DraggableCurveChart),
            new PropertyMetadata("Pedal (%)", (d, _) => ((DraggableCurveChart)d).Redraw()));

    public static readonly DependencyProperty YAxisTitleProperty =
        DependencyProperty.Register(nameof(YAxisTitle), typeof(string), typeof(DraggableCurveChart),
            new PropertyMetadata("Open (%)", (d, _) => ((DraggableCurveChart)d).Redraw()));

    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(nameof(Hint), typeof(string), typeof(DraggableCurveChart),
            new PropertyMetadata("", (d, e) =>
            {
                var c = (DraggableCurveChart)d;
                // Only a non-empty Hint replaces the text, so setting Hint back to empty leaves
                // the previous text showing.
                if (c.HintText != null && !string.IsNullOrEmpty((string?)e.NewValue))
                    c.HintText.Text = (string?)e.NewValue;
            }));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string YUnit
    {
        get => (string)GetValue(YUnitProperty);
        set => SetValue(YUnitProperty, value);
    }

    public double YMin
    {
        get => (double)GetValue(YMinProperty);
        set => SetValue(YMinProperty, value);
    }

    public double YMax
    {
        get => (double)GetValue(YMaxProperty);
        set => SetValue(YMaxProperty, value);
    }

    public double XMin
    {
        get => (double)GetValue(XMinProperty);
        set => SetValue(XMinProperty, value);
    }

    public double XMax
    {
        get => (double)GetValue(XMaxProperty);
        set => SetValue(XMaxProperty, value);
    }

    public Color LineColor
    {
        get => (Color)GetValue(LineColorProperty);
        set => SetValue(LineColorProperty, value);
    }

    public ObservableCollection<FloatCell>? MapAxis
    {
        get => (ObservableCollection<FloatCell>?)GetValue(MapAxisProperty);
        set => SetValue(MapAxisProperty, value);
    }

    public ObservableCollection<FloatCell>? Values
    {
        get => (ObservableCollection<FloatCell>?)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public ObservableCollection<FloatCell>? OverlayValues
    {
        get => (ObservableCollection<FloatCell>?)GetValue(OverlayValuesProperty);
        set => SetValue(OverlayValuesProperty, value);
    }

    public Color OverlayLineColor
    {
        get => (Color)GetValue(OverlayLineColorProperty);
        set => SetValue(OverlayLineColorProperty, value);
    }

    public string Hint
    {
        get => (string)GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    public bool IsInteractive
    {
        get => (bool)GetValue(IsInteractiveProperty);
        set => SetValue(IsInteractiveProperty, value);
    }

    public bool ClampToRange
    {
        get => (bool)GetValue(ClampToRangeProperty);
        set => SetValue(ClampToRangeProperty, value);
    }

    public bool ShowZeroLine
    {
        get => (bool)GetValue(ShowZeroLineProperty);
        set => SetValue(ShowZeroLineProperty, value);
    }

    public bool FillFromZero
    {
        get => (bool)GetValue(FillFromZeroProperty);
        set => SetValue(FillFromZeroProperty, value);
    }

    public bool InvertY
    {
        get => (bool)GetValue(InvertYProperty);
        set => SetValue(InvertYProperty, value);
    }

    public string XAxisTitle
    {
        get => (string)GetValue(XAxisTitleProperty);
        set => SetValue(XAxisTitleProperty, value);
    }

    public string YAxisTitle
    {
        get => (string)GetValue(YAxisTitleProperty);
        set => SetValue(YAxisTitleProperty, value);
    }

    public DraggableCurveChart()
    {
        InitializeComponent();
        // Property callbacks do not run for default values, and Plot has no size until layout, so
        // this copies Title and Hint into their text elements and draws once.
        Loaded += (_, _) =>
        {
            TitleText.Text = Title;
            if (!string.IsNullOrEmpty(Hint))
                HintText.Text = Hint;
            else if (!IsInteractive)
                HintText.Text = "Locked by mode — use controls below";
            Redraw();
        };
    }

    /// <summary>
    /// Cached references to the bound collections, used by Cell_PropertyChanged to decide whether a
    /// cell is still in use. Redraw reads map and values through the properties but tries the
    /// cached overlay field first.
    /// </summary>
    private ObservableCollection<FloatCell>? _map;
    private ObservableCollection<FloatCell>? _values;
    private ObservableCollection<FloatCell>? _overlayValues;

    private void OnSeriesChanged(ObservableCollection<FloatCell>? oldC, ObservableCollection<FloatCell>? newC, int series)
    {
        // Unhooks the old collection and each of its cells before hooking the new one. A replaced
        // collection then stops causing redraws, and no cell is subscribed twice through the same
        // collection.
        if (oldC != null)
        {
            oldC.CollectionChanged -= Cells_CollectionChanged;
            foreach (var c in oldC)
                c.PropertyChanged -= Cell_PropertyChanged;
        }
        if (newC != null)
        {
            newC.CollectionChanged += Cells_CollectionChanged;
            foreach (var c in newC)
                c.PropertyChanged += Cell_PropertyChanged;
        }

        if (series == 1)
            _map = newC;
        else if (series == 2)
            _overlayValues = newC;
        else
            _values = newC;
        Redraw();
    }

    private void Cells_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Replace action supplies both lists, so the swapped-out cell is unhooked and its
        // replacement hooked before the redraw.
        if (e.OldItems != null)
            foreach (FloatCell c in e.OldItems)
                c.PropertyChanged -= Cell_PropertyChanged;
        if (e.NewItems != null)
            foreach (FloatCell c in e.NewItems)
                c.PropertyChanged += Cell_PropertyChanged;
        Redraw();
    }

    /// <summary>
    /// A null property name signals that all properties changed, so it also redraws. A cell that
    /// no bound collection holds any more (a reset gives no old items) is dropped instead.
    /// </summary>
    private void Cell_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is FloatCell cell && _map?.Contains(cell) != true && _values?.Contains(cell) != true
            && _overlayValues?.Contains(cell) != true)
        {
            cell.PropertyChanged -= Cell_PropertyChanged;
            return;
        }
        // Changes to any other named property of a cell are ignored and cause no redraw.
        if (e.PropertyName == nameof(FloatCell.Value) || e.PropertyName == null)
            Redraw();
    }

    /// <summary>
    /// Plot size feeds every pixel computation, so any resize rebuilds the whole drawing.
    /// </summary>
    private void Plot_SizeChanged(object sender, SizeChangedEventArgs e) => Redraw();

    private void Redraw()
    {
        if (Plot == null)
            return;
        // Clearing happens first, so every early return below leaves an empty canvas rather than
        // stale shapes.
        Plot.Children.Clear();

        var width = Plot.ActualWidth;
        var height = Plot.ActualHeight;
        // Skips drawing when either side is under PadB (40 px), which includes the first call
        // before layout, when ActualWidth is 0.
        if (width < PadB || height < PadB)
            return;

        var map = MapAxis;
        var vals = Values;
        // Only the first n pairs are drawn, n being the shorter count; for example, 11 axis cells
        // and 9 values give 9 points.
        var n = Math.Min(map?.Count ?? 0, vals?.Count ?? 0);
        if (n == 0)
        {
            var hint = new TextBlock
            {
                Text = "Connect to load curve…",
                Foreground = new SolidColorBrush(Color.FromRgb(139, 147, 160)),
                FontSize = 13
            };
            Canvas.SetLeft(hint, PadL);
            Canvas.SetTop(hint, height / 2 - 8);
            Plot.Children.Add(hint);
            ReadoutText.Text = "";
            return;
        }

        // The null-forgiving operators hold here because n > 0 requires both collections to be
        // present and non-empty.
        var (xMin, xMax) = GetXScale(n, map!);
        var (yMin, yMax) = GetYScale(n, vals!);

        var plotW = width - PadL - PadR;
        var plotH = height - PadT - PadB;
        // A width between 40 and 72 px passes the earlier check but leaves no room after
        // PadL+PadR, so this second guard is needed.
        if (plotW <= 0 || plotH <= 0)
            return;

        Point MapToPx(double sx, double sy) =>
            ValueToPx(sx, sy, xMin, xMax, yMin, yMax, plotW, plotH);

        // With clamping on, a stored 130 on a 0..100 axis is drawn at 100; the cell itself is not
        // changed.
        float PlotY(FloatCell cell) =>
            ClampToRange ? ClampY(cell.Value) : cell.Value;

        var gridBrush = new SolidColorBrush(Color.FromRgb(42, 48, 58));
        var axisBrush = new SolidColorBrush(Color.FromRgb(58, 66, 80));
        var labelBrush = new SolidColorBrush(Color.FromRgb(139, 147, 160));
        // Zero mode needs the range to straddle zero, for example -20..+20; a range of 0..100
        // never enters it.
        var zeroMode = ShowZeroLine && yMin < 0 && yMax > 0;

        var plotBg = new Rectangle
        {
            Width = plotW,
            Height = plotH,
            Stroke = axisBrush,
            StrokeThickness = 1,
            Fill = Brushes.Transparent,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(plotBg, PadL);
        Canvas.SetTop(plotBg, PadT);
        Plot.Children.Add(plotBg);

        // Horizontal grid
        double[] yGrid = zeroMode
            ? [yMax, yMin]
            : Math.Abs(yMin) < 1e-6 && Math.Abs(yMax - 100) < 1e-6
                ? [0, 25, 50, 75, 100]
                : [yMax, yMax - (yMax - yMin) * 0.25, yMax - (yMax - yMin) * 0.5,
                    yMax - (yMax - yMin) * 0.75, yMin];
        // yGrid picks the rows. In zero mode it keeps only the top and bottom, and the zero line
        // is added below. Exactly 0..100 gives fixed quarters. Any other range is split into
        // quarters from yMax down, so -20..20 without zero mode gives 20, 10, 0, -10, -20.
        foreach (var gy in yGrid)
        {
            // xMin is used only to obtain the row's Y pixel; each line spans the full plot width.
            var p = MapToPx(xMin, gy);
            Plot.Children.Add(new Line { X1 = PadL, Y1 = p.Y, X2 = PadL + plotW, Y2 = p.Y, Stroke = gridBrush, StrokeThickness = 1 });
            // Zero mode prefixes positive labels with a plus, as in +20. Otherwise one decimal is
            // shown only for small non-integers: 2.5 gives "2.5", 12.4 gives "12", and 7 gives
            // "7".
            var label = zeroMode
                ? gy.ToString(gy > 0 ? "+0" : "0", System.Globalization.CultureInfo.InvariantCulture)
                : gy.ToString(Math.Abs(gy) < 10 && Math.Abs(gy - Math.Round(gy)) > 1e-6 ? "0.#" : "0",
                    System.Globalization.CultureInfo.InvariantCulture);
            var yl = new TextBlock { Text = label, Foreground = labelBrush, FontSize = 10, FontFamily = new FontFamily("Consolas") };
            Canvas.SetLeft(yl, 16);
            Canvas.SetTop(yl, p.Y - 7);
            Plot.Children.Add(yl);
        }

        // The dashed zero line and its brighter label are drawn after the grid, so they sit on top
        // of it.
        if (zeroMode)
        {
            var pz = MapToPx(xMin, 0);
            Plot.Children.Add(new Line
            {
                X1 = PadL,
                Y1 = pz.Y,
                X2 = PadL + plotW,
                Y2 = pz.Y,
                Stroke = new SolidColorBrush(Color.FromRgb(192, 200, 208)),
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 3 }
            });
            var zl = new TextBlock
            {
                Text = "0",
                Foreground = new SolidColorBrush(Color.FromRgb(208, 214, 222)),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Consolas")
            };
            Canvas.SetLeft(zl, 16);
            Canvas.SetTop(zl, pz.Y - 7);
            Plot.Children.Add(zl);
        }

        // X grid
        double[] xGrid = Math.Abs(xMin) < 1e-6 && Math.Abs(xMax - 100) < 1e-6
            ? [0, 25, 50, 75, 100]
            : [xMin, xMin + (xMax - xMin) * 0.25, xMin + (xMax - xMin) * 0.5,
                xMin + (xMax - xMin) * 0.75, xMax];
        // Columns follow the same rule as rows: exactly 0..100 gives fixed quarters, and any other
        // span is split into quarters. Labels are whole numbers, so a 0..1.2 span is labelled 0,
        // 0, 1, 1, 1.
        foreach (var gx in xGrid)
        {
            var p = MapToPx(gx, yMin);
            Plot.Children.Add(new Line { X1 = p.X, Y1 = PadT, X2 = p.X, Y2 = PadT + plotH, Stroke = gridBrush, StrokeThickness = 1 });
            var xl = new TextBlock { Text = gx.ToString("0", System.Globalization.CultureInfo.InvariantCulture), Foreground = labelBrush, FontSize = 10, FontFamily = new FontFamily("Consolas") };
            // Measuring gives the label's width, which centres it under its grid line.
            xl.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(xl, p.X - xl.DesiredSize.Width / 2);
            Canvas.SetTop(xl, PadT + plotH + 6);
            Plot.Children.Add(xl);
        }

        // Axis titles
        if (!string.IsNullOrWhiteSpace(YAxisTitle))
        {
            var rot = new TextBlock
            {
                Text = YAxisTitle,
                Foreground = labelBrush,
                FontSize = 10,
                LayoutTransform = new RotateTransform(-90)
            };
            // LayoutTransform rotates the element before layout, so DesiredSize.Height is the
            // text's length and is used to centre it vertically.
            rot.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(rot, 2);
            Canvas.SetTop(rot, PadT + plotH / 2 - rot.DesiredSize.Height / 2);
            Plot.Children.Add(rot);
        }
        if (!string.IsNullOrWhiteSpace(XAxisTitle))
        {
            var xt = new TextBlock { Text = XAxisTitle, Foreground = labelBrush, FontSize = 10 };
            xt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(xt, PadL + plotW / 2 - xt.DesiredSize.Width / 2);
            Canvas.SetTop(xt, height - 16);
            Plot.Children.Add(xt);
        }
        // The fill's base level is zero when FillFromZero is set and the range straddles zero.
        // Otherwise it is the value drawn at the plot's bottom edge: yMin normally, or yMax when
        // InvertY puts yMax at the bottom.
        var levelY = FillFromZero && yMin < 0 && yMax > 0 ? 0.0
            : InvertY ? yMax : yMin;
        // Filled area
        var path = new Path
        {
            Fill = new SolidColorBrush(Color.FromArgb(40, LineColor.R, LineColor.G, LineColor.B)),
            StrokeThickness = 0
        };
        var geom = new PathGeometry();
        // The figure starts on the base level under the first point, rises to the first point,
        // follows the curve, and drops to the base level under the last point. IsClosed then
        // closes it along the base level.
        var fig = new PathFigure { IsClosed = true, IsFilled = true };
        var first = MapToPx(map![0].Value, PlotY(vals![0]));
        var baseline = MapToPx(map[0].Value, levelY);
        fig.StartPoint = baseline;
        fig.Segments.Add(new LineSegment(first, true));
        for (var i = 1; i < n; i++)
            fig.Segments.Add(new LineSegment(MapToPx(map[i].Value, PlotY(vals[i])), true));
        var lastBase = MapToPx(map[n - 1].Value, levelY);
        fig.Segments.Add(new LineSegment(lastBase, true));
        geom.Figures.Add(fig);
        path.Data = geom;
        Plot.Children.Add(path);

        // Line
        var poly = new Polyline
        {
            Stroke = new SolidColorBrush(LineColor),
            StrokeThickness = 2.5,
            StrokeLineJoin = PenLineJoin.Round
        };
        for (var i = 0; i < n; i++)
            poly.Points.Add(MapToPx(map[i].Value, PlotY(vals[i])));
        Plot.Children.Add(poly);

        // The cached field is read first, falling back to the OverlayValues property.
        var ovColl = _overlayValues ?? OverlayValues;
        // Learned overlay (dashed)
        var nO = Math.Min(n, ovColl?.Count ?? 0);
        // A line needs at least two points. The overlay never has more points than the base curve,
        // and it reuses the base curve's X positions.
        if (nO >= 2)
        {
            var ovPoly = new Polyline
            {
                Stroke = new SolidColorBrush(OverlayLineColor),
                StrokeThickness = 2.2,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeDashArray = new DoubleCollection { 5, 3 }
            };
            for (var i = 0; i < nO; i++)
            {
                var oy = ovColl![i].Value;
                if (ClampToRange)
                    oy = ClampY(oy);
                ovPoly.Points.Add(MapToPx(map[i].Value, oy));
            }
            Plot.Children.Add(ovPoly);

            // The legend appears only when the overlay is drawn.
            var legend = new TextBlock
            {
                Text = "—— base (drag)   – – learned (fixed until adapt updates)",
                Foreground = labelBrush,
                FontSize = 10
            };
            Canvas.SetLeft(legend, PadL);
            Canvas.SetTop(legend, PadT);
            Plot.Children.Add(legend);
        }

        // Points
        if (IsInteractive)
        {
            // Handles are added last, so they sit above the lines. Each Tag holds the point index,
            // but picking is done by distance in HitTest rather than through the ellipse.
            for (var i = 0; i < n; i++)
            {
                var pt = MapToPx(map[i].Value, PlotY(vals[i]));
                var ell = new Ellipse
                {
                    Width = HitRadius,
                    Height = HitRadius,
                    Fill = new SolidColorBrush(LineColor),
                    Stroke = Brushes.White,
                    StrokeThickness = 2,
                    Cursor = Cursors.SizeNS,
                    Tag = i
                };
                Canvas.SetLeft(ell, pt.X - HitRadius / 2);
                Canvas.SetTop(ell, pt.Y - HitRadius / 2);
                Plot.Children.Add(ell);
            }
        }
    }

    private void Plot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsInteractive)
            return;
        // Reads the dependency properties rather than the cached fields, just as Redraw does for
        // the base series.
        var n = Math.Min(MapAxis?.Count ?? 0, Values?.Count ?? 0);
        if (n == 0)
            return;
        var pos = e.GetPosition(Plot);
        _dragIndex = HitTest(pos, n);
        if (_dragIndex >= 0)
        {
            // Capture keeps move and button-up events coming to Plot even when the cursor leaves
            // it during a drag.
            Plot.CaptureMouse();
            UpdateReadout(_dragIndex);
            e.Handled = true;
        }
    }

    private void Plot_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragIndex < 0 || Values == null || MapAxis == null)
            return;
        if (e.LeftButton != MouseButtonState.Pressed)
            return;
        var pos = e.GetPosition(Plot);
        var plotH = Plot.ActualHeight - PadT - PadB;
        if (plotH <= 1)
            return;
        var n = Math.Min(MapAxis.Count, Values.Count);
        // The Y scale is recomputed on every move from the current values, so drag math always
        // uses the same scale that Redraw uses.
        var (yMin, yMax) = GetYScale(n, Values);
        // Converts the cursor's Y back to a value. For example, with plotH 200, a 0..100 scale and
        // the cursor 50 px below PadT, frac is 0.25 and the new value is 75, or 25 when InvertY is
        // set.
        var py = Math.Clamp(pos.Y, PadT, PadT + plotH);
        var frac = Math.Clamp((py - PadT) / plotH, 0, 1);
        var newY = InvertY
            ? (float)(yMin + frac * (yMax - yMin))
            : (float)(yMax - frac * (yMax - yMin));
        // ClampY is applied even when ClampToRange is false, so a drag stays inside YMin..YMax
        // although other values may already lie outside it.
        newY = ClampY(newY);
        // The cell's own optional bounds can narrow the value further.
        if (Values[_dragIndex].MinValue is float lo)
            newY = Math.Max(lo, newY);
        if (Values[_dragIndex].MaxValue is float hi)
            newY = Math.Min(hi, newY);
        // Rounded to one decimal. This handler draws nothing itself; the redraw relies on the cell
        // raising PropertyChanged for Value.
        Values[_dragIndex].Value = (float)Math.Round(newY, 1);
        UpdateReadout(_dragIndex);
        e.Handled = true;
    }

    private void Plot_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragIndex >= 0)
        {
            _dragIndex = -1;
            Plot.ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    private void Plot_MouseLeave(object sender, MouseEventArgs e)
    {
        // While the mouse is captured, leaving the plot keeps the drag alive; without capture, any
        // pending drag index is dropped.
        if (!Plot.IsMouseCaptured)
            _dragIndex = -1;
    }

    /// <summary>
    /// Returns the index of the nearest point within HitRadius, or -1 when none is close enough.
    /// Because of &lt;=, a tie goes to the later index, so with overlapping points the last one
    /// wins.
    /// </summary>
    private int HitTest(Point pos, int n)
    {
        var map = MapAxis!;
        var vals = Values!;
        var width = Plot.ActualWidth;
        var height = Plot.ActualHeight;
        var plotW = width - PadL - PadR;
        var plotH = height - PadT - PadB;
        var (xMin, xMax) = GetXScale(n, map);
        var (yMin, yMax) = GetYScale(n, vals);
        var best = -1;
        var bestD = HitRadius * HitRadius;
        for (var i = 0; i < n; i++)
        {
            var pt = ValueToPx(map[i].Value, vals[i].Value, xMin, xMax, yMin, yMax, plotW, plotH);
            var dx = pos.X - pt.X;
            var dy = pos.Y - pt.Y;
            var d = dx * dx + dy * dy;
            if (d <= bestD)
            {
                bestD = d;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Widens YMin/YMax to take in the values when <see cref="ClampToRange"/> is false so biased tables (−20…+20) aren’t cut off.
    /// </summary>
    private (double yMin, double yMax) GetYScale(int n, ObservableCollection<FloatCell> vals)
    {
        // For example, with YMin -10, YMax 10 and values from -20 to 15, the range becomes
        // -20..15. The pad is max(1, 35*0.08) = 2.8, giving -22.8..17.8. A zero-width YMin..YMax
        // range is returned unchanged.
        double vMin = YMin, vMax = YMax;
        if (ClampToRange || Math.Abs(vMax - vMin) < 1e-6)
            return (YMin, YMax);
        for (var i = 0; i < n; i++)
        {
            vMin = Math.Min(vMin, vals[i].Value);
            vMax = Math.Max(vMax, vals[i].Value);
        }

        var pad = Math.Max(1, (vMax - vMin) * 0.08);
        return (vMin - pad, vMax + pad);
    }

    private (double xMin, double xMax) GetXScale(int n, ObservableCollection<FloatCell> map)
    {
        // An explicit XMin < XMax wins, and the defaults are 0..100. Fitting to the map values
        // happens only when XMax <= XMin.
        if (XMax > XMin)
            return (XMin, XMax);
        double xMin = map[0].Value, xMax = map[0].Value;
        for (var i = 1; i < n; i++)
        {
            xMin = Math.Min(xMin, map[i].Value);
            xMax = Math.Max(xMax, map[i].Value);
        }
        // A flat axis is widened by 1 on each side; for example, all cells at 50 give 49..51,
        // which keeps the divisions in ValueToPx finite.
        if (Math.Abs(xMax - xMin) < 0.001)
        {
            xMin -= 1;
            xMax += 1;
        }
        return (xMin, xMax);
    }

    private float ClampY(float v)
    {
        // Ordering the bounds lets clamping work even when YMin is greater than YMax.
        float lo = (float)Math.Min(YMin, YMax);
        float hi = (float)Math.Max(YMin, YMax);
        return Math.Clamp(v, lo, hi);
    }

    private Point ValueToPx(double x, double y, double xMin, double xMax, double yMin, double yMax,
        double plotW, double plotH)
    {
        // Each coordinate is normalised to 0..1 and then clamped, so out-of-range values ride the
        // plot edge, and a degenerate range maps to 0. For example, x 50 on a 0..100 scale with
        // plotW 300 lands at 56+150 = 206 px.
        var px = xMax - xMin < 1e-9 ? 0 : (x - xMin) / (xMax - xMin);
        var py = yMax - yMin < 1e-9 ? 0 : (y - yMin) / (yMax - yMin);
        px = Math.Clamp(px, 0, 1);
        py = Math.Clamp(py, 0, 1);
        var left = PadL + px * plotW;
        // Screen Y grows downward, so the fraction is flipped unless InvertY puts yMin at the top.
        var top = InvertY ? PadT + py * plotH : PadT + (1 - py) * plotH;
        return new Point(left, top);
    }

    private void UpdateReadout(int i)
    {
        if (MapAxis == null || Values == null || i < 0 || i >= Values.Count)
            return;
        var unit = string.IsNullOrEmpty(YUnit) ? "" : " " + YUnit;
        var xLabel = string.IsNullOrWhiteSpace(XAxisTitle) ? "X" : XAxisTitle;
        // For example, with YUnit "%" this produces "[3]  Pedal (%) 30  →  42.5 %". An empty
        // XAxisTitle falls back to "X".
        ReadoutText.Text = $"[{i}]  {xLabel} {MapAxis[i].Value:0.#}  →  {Values[i].Value:0.#}{unit}";
    }
}
