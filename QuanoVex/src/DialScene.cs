using System.Collections.Generic;

namespace QuanoVex;

/// <summary>Base of the dial drawing primitives.</summary>
public abstract record DialPrim;

/// <summary>Drawing primitive for dial instruments: a line segment.</summary>
/// <param name="X1">Start X.</param>
/// <param name="Y1">Start Y.</param>
/// <param name="X2">End X.</param>
/// <param name="Y2">End Y.</param>
/// <param name="Width">Stroke width.</param>
/// <param name="Color">Stroke color.</param>
/// <param name="Opacity">Opacity, 1 by default.</param>
public sealed record DialLine(
    double X1, double Y1, double X2, double Y2,
    double Width, string Color, double Opacity = 1.0) : DialPrim;

/// <summary>Drawing primitive for dial instruments: a circle.</summary>
/// <param name="X">Centre X.</param>
/// <param name="Y">Centre Y.</param>
/// <param name="R">Radius.</param>
/// <param name="Fill">Fill color.</param>
/// <param name="Stroke">Stroke color.</param>
/// <param name="StrokeWidth">Stroke width.</param>
/// <param name="Opacity">Opacity, 1 by default.</param>
public sealed record DialCircle(
    double X, double Y, double R,
    string Fill, string Stroke, double StrokeWidth,
    double Opacity = 1.0) : DialPrim;

/// <summary>Drawing primitive for dial instruments: a filled polygon.</summary>
/// <param name="Points">Vertices.</param>
/// <param name="Fill">Fill color.</param>
/// <param name="Stroke">Stroke color.</param>
/// <param name="StrokeWidth">Stroke width.</param>
public sealed record DialPoly(
    IReadOnlyList<(double X, double Y)> Points,
    string Fill, string Stroke, double StrokeWidth) : DialPrim;

/// <summary>Drawing primitive for dial instruments: an arc stroke around the centre.</summary>
/// <param name="R">Radius.</param>
/// <param name="StartDeg">Start angle, 0 = up, clockwise.</param>
/// <param name="SweepDeg">Sweep from the start angle, clockwise.</param>
/// <param name="Width">Stroke width.</param>
/// <param name="Color">Stroke color.</param>
/// <param name="Opacity">Opacity, 1 by default.</param>
public sealed record DialArc(
    double R, double StartDeg, double SweepDeg,
    double Width, string Color, double Opacity = 1.0) : DialPrim;

/// <summary>Drawing primitive for dial instruments: a text string.</summary>
/// <param name="Text">Characters to draw.</param>
/// <param name="X">Anchor X.</param>
/// <param name="Y">Anchor Y.</param>
/// <param name="Size">Font size.</param>
/// <param name="Color">Fill color.</param>
/// <param name="Bold">Render in bold weight.</param>
/// <param name="Mono">Render in monospace font.</param>
public sealed record DialText(
    string Text, double X, double Y, double Size, string Color,
    bool Bold = false, bool Mono = false) : DialPrim;

/// <summary>A complete picture of a dial instrument: background, needle with its angle, and foreground.</summary>
public sealed record DialScene(
    IReadOnlyList<DialPrim> Back, DialPoly Needle,
    double NeedleAngleDeg, IReadOnlyList<DialPrim> Front);
