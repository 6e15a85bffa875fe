/*
 * Draws a loaded log session as one line per channel, with a dashed vertical cursor that follows
 * the mouse, and passes the cursor time and dropped files to the LogsViewModel. The view model is
 * taken from DataContext and wired once through a guard flag; Loaded, Unloaded and
 * DataContextChanged all go through WirePlot and Unwire. ChartInvalidated rebuilds the whole plot,
 * and VisibilityChanged only shows or hides existing series. In live mode the X axis is pinned to
 * a 30 s window ending at the latest sample. Otherwise both axes autoscale. After each rebuild or
 * fit, the zoom and pan rules are rebuilt from the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SELRIVANConsole.Logging;
using SELRIVANConsole.Logging.Models;
using SELRIVANConsole.ViewModels;
using ScottPlot;
using ScottPlot.Plottables;
using AxisRules = ScottPlot.AxisRules;

namespace SELRIVANConsole.Views;

public partial class LogsView : UserControl
{
    /// <summary>
    /// Series keyed by channel key, so a visibility change can toggle the existing lines without
    /// rebuilding them.
    /// </summary>
    private readonly Dictionary<string, Scatter> _series = new();
    private VerticalLine? _cursorLine;
    private LogsViewModel? _vm;
    /// <summary>
    /// Both Loaded and DataContextChanged call WirePlot; this flag stops the handlers from being
    /// subscribed twice.
    /// </summary>
    private bool _plotWired;

    /// <summary>
    /// These are rebuilt by RefreshZoomRules each time the chart is rebuilt or refit.
    /// </summary>
    private AxisRules.MinimumSpan? _minSpan;
    private AxisRules.MaximumSpan? _maxSpan;
    private AxisRules.MaximumBoundary? _maxBound;

    public LogsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += (_, _) => WirePlot();
        Unloaded += (_, _) => Unwire();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaches the previous view model's events before the new one is taken.
        Unwire();
        _vm = e.NewValue as LogsViewModel;
        WirePlot();
    }

    private void WirePlot()
    {
        if (_vm == null || _plotWired)
            return;
        _vm.ChartInvalidated += RebuildChart;
        _vm.VisibilityChanged += ApplyVisibility;
        ConfigurePlotChrome();
        PlotControl.MouseMove += PlotControl_MouseMove;
        PlotControl.MouseLeave += PlotControl_MouseLeave;
        _plotWired = true;
        // A view wired after a session was loaded draws it now rather than waiting for the next
        // ChartInvalidated.
        if (_vm.HasSession)
            RebuildChart();
    }

    private void Unwire()
    {
        if (!_plotWired)
            return;
        if (_vm != null)
        {
            _vm.ChartInvalidated -= RebuildChart;
            _vm.VisibilityChanged -= ApplyVisibility;
        }

        PlotControl.MouseMove -= PlotControl_MouseMove;
        PlotControl.MouseLeave -= PlotControl_MouseLeave;
        _plotWired = false;
    }

    private void PlotControl_MouseLeave(object sender, MouseEventArgs e)
    {
        // The cursor is cleared in the view model even when no cursor line exists.
        _vm?.ClearCursor();
        if (_cursorLine != null)
        {
            _cursorLine.IsVisible = false;
            PlotControl.Refresh();
        }
    }

    /* #region Plot: classic scope chrome */

    private void ConfigurePlotChrome()
    {
        var plt = PlotControl.Plot;

        // SELRIVAN palette: #0D0F12 surface, #0A0C0F data background,
        // #1E293B grid lines, #FF2D2D cursor.
        plt.FigureBackground.Color = Color.FromHex("#0D0F12");
        plt.DataBackground.Color = Color.FromHex("#0A0C0F");
        plt.Axes.Color(Color.FromHex("#64748B"));
        plt.Grid.MajorLineColor = Color.FromHex("#1E293B");
        plt.Grid.MinorLineColor = Color.FromHex("#151C26");

        plt.Axes.Bottom.Label.Text = "Elapsed time (s)";
        plt.Axes.Bottom.Label.ForeColor = Color.FromHex("#8B93A0");

        plt.Axes.Left.Label.Text = "Value";
        plt.Axes.Left.Label.ForeColor = Color.FromHex("#8B93A0");

        plt.Legend.IsVisible = false;
        plt.Font.Automatic();

        // The cursor line starts hidden at x = 0 and is shown and moved only by
        // PlotControl_MouseMove.
        _cursorLine = plt.Add.VerticalLine(0);
        _cursorLine.IsVisible = false;
        _cursorLine.Color = Color.FromHex("#FF2D2D");
        _cursorLine.LineWidth = 1.5f;
        _cursorLine.LinePattern = LinePattern.DenselyDashed;

        RefreshZoomRules();
        PlotControl.Refresh();
    }

    /* #region Plot: chart data */

    private void RebuildChart()
    {
        if (_vm == null)
            return;

        var plt = PlotControl.Plot;
        var session = _vm.Session;
        var live = _vm.IsLivePlotting;
        _series.Clear();
        // Clear removes every plottable, including the cursor line, so the chrome and cursor are
        // added again right after.
        plt.Clear();
        ConfigurePlotChrome();

        if (session == null || session.Samples.Count == 0)
        {
            // With no samples, live mode shows the 0–30 s window with ticks at 0, 5, …, 30.
            if (live)
            {
                // Empty strip chart — show a 30 s placeholder so the scope
                // looks intentional before the first sample lands.
                ApplyStripX(plt, 30, 30);
            }

            PlotControl.Refresh();
            return;
        }

        // All series share this X array, so every channel has one point per sample.
        var xs = session.Samples.Select(s => s.ElapsedS).ToArray();

        foreach (var ch in _vm.Channels)
        {
            var ys = new double[session.Samples.Count];
            for (var i = 0; i < session.Samples.Count; i++)
                ys[i] = ch.Definition.Selector(session.Samples[i]);

            var sc = plt.Add.ScatterLine(xs, ys);
            var c = ch.Definition.Color;
            // Alpha is forced to 255, so every line is opaque whatever the channel colour holds.
            sc.Color = new ScottPlot.Color(c.R, c.G, c.B, 255);
            sc.LineWidth = 1.8f;
            sc.LegendText = ch.DisplayName;
            // Hidden channels are still plotted, so ApplyVisibility can show them later without a
            // rebuild.
            sc.IsVisible = ch.IsVisible;
            sc.MarkerSize = 0;

            _series[ch.Key] = sc;
        }

        // Y is autoscaled before X is set, so in live mode Y fits all samples, not just the 30 s
        // window.
        plt.Axes.AutoScaleY();

        if (live)
        {
            // Pin X to the 30-second strip window — xs[^1] is the latest sample;
            // we draw from (latest - 30 s) up to the latest.
            var xLatest = xs.Length > 0 ? xs[^1] : 0;
            ApplyStripX(plt, xLatest, 30);
        }
        else
        {
            plt.Axes.AutoScale();
        }

        RefreshZoomRules();
        PlotControl.Refresh();
    }

    /// <summary>
    /// Shows the windowS seconds ending at xNow, with a labelled tick at each multiple of 5 that is
    /// 0 or above. Example: xNow = 47.3 and windowS = 30 give limits 17.3–47.3 and ticks 20, 25,
    /// 30, 35, 40, 45.
    /// </summary>
    private static void ApplyStripX(ScottPlot.Plot plt, double xNow, double windowS)
    {
        double xMax = xNow;
        double xMin = xNow - windowS;
        plt.Axes.SetLimitsX(xMin, xMax);

        // Negative window starts are clamped to 0. The 1e-9 keeps a start that sits a float hair
        // above a multiple of 5 on that multiple.
        var first = Math.Ceiling(Math.Max(0, xMin) / 5.0 - 1e-9) * 5.0;
        var positions = new List<double>();
        var labels = new List<string>();
        for (var t = first; t <= xMax + 1e-6; t += 5)
        {
            if (t < -1e-6)
                continue;
            positions.Add(t);
            labels.Add(t.ToString("0"));
        }

        if (positions.Count == 0)
        {
            positions.Add(0);
            labels.Add("0");
        }

        plt.Axes.Bottom.SetTicks(positions.ToArray(), labels.ToArray());
    }

    private void ApplyVisibility()
    {
        if (_vm == null)
            return;

        foreach (var ch in _vm.Channels)
        {
            // Channels that have no plotted series yet, for example before the first rebuild, are
            // skipped.
            if (!_series.TryGetValue(ch.Key, out var sc))
                continue;
            sc.IsVisible = ch.IsVisible;
        }

        PlotControl.Refresh();
    }

    /* #endregion */

    /* #region Mouse: crosshair cursor */

    private void PlotControl_MouseMove(object sender, MouseEventArgs e)
    {
        if (_vm?.Session == null)
            return;

        var pos = PlotControl.GetPlotPixelPosition(e);
        // Converts the mouse pixel to plot coordinates; X is the elapsed time in seconds.
        var coords = PlotControl.Plot.GetCoordinates(pos);
        var tSeconds = coords.X;

        if (_cursorLine != null)
        {
            _cursorLine.X = tSeconds;
            _cursorLine.IsVisible = true;
        }

        _vm.UpdateCursor(tSeconds);
        // Redrawn on every move so the cursor line follows the mouse.
        PlotControl.Refresh();
    }

    /* #endregion */

    /* #region Plot: axis zoom / navigation rules */

    // Reasonable data bounds: x a bit beyond the data span, y generous enough
    // to cover the visible channels without feeling locked in.
    private void RefreshZoomRules()
    {
        var plt = PlotControl.Plot;
        // Old rules are removed first, so repeated calls don't stack rules.
        plt.Axes.Rules.Clear();

        // Defaults used when there is no session or it has no samples: X 0–30, Y ±25.
        double xLo = 0, xHi = 30, yLo = -25, yHi = 25;
        var vm = _vm;
        var log = vm?.Session;
        if (log != null && log.Samples is { Count: > 0 })
        {
            // The X range runs from the first sample's elapsed time to the last one's.
            xLo = log.Samples[0].ElapsedS;
            xHi = log.Samples[^1].ElapsedS;

            // Derive Y bounds from visible channels only
            yLo = double.PositiveInfinity;
            yHi = double.NegativeInfinity;
            // Only channels visible now count toward the Y range.
            foreach (var ch in vm!.Channels)
            {
                if (!ch.IsVisible)
                    continue;
                var sel = ch.Definition.Selector;
                foreach (var s in log.Samples)
                {
                    var v = sel(s);
                    if (v < yLo)
                        yLo = v;
                    if (v > yHi)
                        yHi = v;
                }
            }

            // No visible channels leave the infinities, and a flat signal gives yHi equal to yLo;
            // both fall back to ±25.
            if (!double.IsFinite(yLo) || !double.IsFinite(yHi) || yHi <= yLo)
            {
                yLo = -25;
                yHi = 25;
            }
        }

        // Example: data 0–10 s with Y from −3 to 7 gives spans of 10. The widest view is then 60 s
        // by 50, the padding is 1.5 s and 5, and panning is bounded to X −1.5–11.5 and Y −8–12.
        var xSpanData = Math.Max(xHi - xLo, 1.0);
        var ySpanData = Math.Max(yHi - yLo, 1.0);
        var xMax = Math.Max(xSpanData * 2, 60.0);
        var yMax = Math.Max(ySpanData * 2.5, 50.0);
        var xPad = Math.Max(xSpanData * 0.15, 1.0);
        var yPad = Math.Max(ySpanData * 0.20, 5.0);
        var bounds = new AxisLimits(xLo - xPad, xHi + xPad, yLo - yPad, yHi + yPad);

        // Zooming in stops at a 0.25 s by 1.0 view.
        _minSpan = new AxisRules.MinimumSpan(plt.Axes.Bottom, plt.Axes.Left, 0.25, 1.0);
        _maxSpan = new AxisRules.MaximumSpan(plt.Axes.Bottom, plt.Axes.Left, xMax, yMax);
        _maxBound = new AxisRules.MaximumBoundary(plt.Axes.Bottom, plt.Axes.Left, bounds);

        plt.Axes.Rules.Add(_minSpan);
        plt.Axes.Rules.Add(_maxSpan);
        plt.Axes.Rules.Add(_maxBound);
    }

    /* #endregion */

    private void FitAxes_Click(object sender, RoutedEventArgs e)
    {
        var plt = PlotControl.Plot;

        // Live tab: keep the 30 s strip window and just refit Y.
        if (_vm is { IsLivePlotting: true, Session.Samples.Count: > 0 } live)
        {
            plt.Axes.AutoScaleY();
            var xLatest = live.Session!.Samples[^1].ElapsedS;
            ApplyStripX(plt, xLatest, 30);
        }
        else
        {
            plt.Axes.AutoScale();
        }

        RefreshZoomRules();
        PlotControl.Refresh();
    }

    /* #region Drag and drop */

    private void UserControl_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor; anything else is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void UserControl_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
            return;

        // The first .csv path wins, otherwise the first dropped path; the other paths are ignored.
        var first = paths.FirstOrDefault(p => p.EndsWith(".csv", System.StringComparison.OrdinalIgnoreCase))
                    ?? paths[0];
        _vm?.LoadPath(first);
    }

    /* #endregion */
}
