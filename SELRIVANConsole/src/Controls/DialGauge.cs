using System.Globalization;
using System.Windows;
using System.Windows.Media;
using QuanoVex;

namespace SELRIVANConsole.Controls;

/// <summary>
/// Draws <see cref="MechDialScene.Build"/> for the bound <see cref="Spec"/> and <see cref="Value"/>:
/// the back primitives, the needle turned by its angle, then the hub in front. The scene's unit
/// circle (y down) is scaled to the smaller side of the element.
/// </summary>
public sealed class DialGauge : FrameworkElement
{
    /// <summary>
    /// Widths, radii and text sizes in Spec are in scene units, so the whole dial scales with the
    /// element.
    /// </summary>
    public static readonly DependencyProperty SpecProperty =
        DependencyProperty.Register(nameof(Spec), typeof(MechDialSpec), typeof(DialGauge),
            new FrameworkPropertyMetadata(MechDialSpec.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(DialGauge),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public MechDialSpec Spec
    {
        get => (MechDialSpec)GetValue(SpecProperty);
        set => SetValue(SpecProperty, value);
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    private double _scale;
    private Point _center;

    protected override void OnRender(DrawingContext dc)
    {
        // Half the smaller side, so the unit circle fits either way: a 200×120 element gives scale
        // 60 and centre (100, 60).
        _scale = Math.Min(ActualWidth, ActualHeight) / 2;
        // Before layout, or when collapsed, a side is 0 and nothing is drawn.
        if (_scale <= 0) return;
        _center = new Point(ActualWidth / 2, ActualHeight / 2);
        // A binding can still push null here, so Empty stands in.
        var scene = MechDialScene.Build(Spec ?? MechDialSpec.Empty, Value);

        foreach (var prim in scene.Back) Draw(dc, prim);
        // Only the needle sits inside the push, and Pop must follow it or the front primitives
        // would turn too. Front comes last so the hub covers the needle's root.
        dc.PushTransform(new RotateTransform(scene.NeedleAngleDeg, _center.X, _center.Y));
        Draw(dc, scene.Needle);
        dc.Pop();
        foreach (var prim in scene.Front) Draw(dc, prim);
    }

    /// <summary>
    /// Scene units to pixels: with scale 60, (0.5, -1) lands 30 right of the centre and 60 above
    /// it.
    /// </summary>
    private Point At(double x, double y) => new(_center.X + x * _scale, _center.Y + y * _scale);

    /// <summary>
    /// No colour means no fill or stroke, and an unrecognised colour string throws from
    /// ColorConverter. Freezing makes the brush immutable, which WPF can render more cheaply.
    /// </summary>
    private static Brush? BrushOf(string? color, double opacity = 1.0)
    {
        if (string.IsNullOrEmpty(color)) return null;
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)) { Opacity = opacity };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A missing colour or a width of 0 gives a null pen, which the draw calls take as no outline.
    /// </summary>
    private Pen? PenOf(string? color, double width, double opacity = 1.0)
        => BrushOf(color, opacity) is { } b && width > 0 ? new Pen(b, width * _scale) : null;

    private void Draw(DrawingContext dc, DialPrim prim)
    {
        switch (prim)
        {
            case DialLine l:
                if (PenOf(l.Color, l.Width, l.Opacity) is { } linePen)
                    dc.DrawLine(linePen, At(l.X1, l.Y1), At(l.X2, l.Y2));
                break;
            case DialCircle c:
                dc.DrawEllipse(BrushOf(c.Fill, c.Opacity), PenOf(c.Stroke, c.StrokeWidth, c.Opacity),
                               At(c.X, c.Y), c.R * _scale, c.R * _scale);
                break;
            case DialPoly p:
                var poly = new StreamGeometry();
                using (var ctx = poly.Open())
                {
                    // A polygon needs at least one point. The figure is filled and closed back to
                    // its first point.
                    ctx.BeginFigure(At(p.Points[0].X, p.Points[0].Y), true, true);
                    foreach (var (x, y) in p.Points.Skip(1)) ctx.LineTo(At(x, y), true, true);
                }
                dc.DrawGeometry(BrushOf(p.Fill), PenOf(p.Stroke, p.StrokeWidth), poly);
                break;
            // A sweep of 0 or less draws nothing. Past 180 degrees ArcTo needs the large-arc flag
            // to pick the longer of the two arcs between the points.
            case DialArc a when a.SweepDeg > 0:
                var start = MechDialScene.Polar(a.R, a.StartDeg);
                var end = MechDialScene.Polar(a.R, a.StartDeg + a.SweepDeg);
                var arc = new StreamGeometry();
                using (var ctx = arc.Open())
                {
                    ctx.BeginFigure(At(start.X, start.Y), false, false);
                    ctx.ArcTo(At(end.X, end.Y), new Size(a.R * _scale, a.R * _scale), 0,
                              a.SweepDeg > 180, SweepDirection.Clockwise, true, false);
                }
                dc.DrawGeometry(null, PenOf(a.Color, a.Width, a.Opacity), arc);
                break;
            case DialText t when t.Text.Length > 0:
                var text = new FormattedText(t.Text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily(t.Mono ? "Consolas" : "Segoe UI"), FontStyles.Normal,
                                 t.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                    t.Size * _scale, BrushOf(t.Color), VisualTreeHelper.GetDpi(this).PixelsPerDip);
                var anchor = At(t.X, t.Y);
                // Offsets by half the measured size, so the text is centred on its anchor.
                dc.DrawText(text, new Point(anchor.X - text.Width / 2, anchor.Y - text.Height / 2));
                break;
        }
    }
}
