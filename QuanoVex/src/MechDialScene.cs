/*
 * Builds a UI-toolkit-free description of the analog gauge from a MechDialSpec and a current
 * value. Build collects background primitives in draw order: bezel, optional zone ring, track,
 * safe band with its edge lines and labels, minor and major ticks, and the target triangle. It
 * then makes the needle polygon, whose angle is carried separately, and the hub and text
 * primitives. Every value-to-angle mapping goes through MechDial.ValueToAngle over
 * ScaleMin..ScaleMax, and every point goes through Polar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuanoVex
{
    // ══════════════════════════════════════════════════════════════════════════
    // MechDialScene — PURE scene model behind the analog gauge
    // ══════════════════════════════════════════════════════════════════════════
    //
    // A UI-toolkit-free description of the dial so a renderer draws exactly
    // what this model says, and tests pin the geometry.
    //
    // Unit circle, y down. Angles in degrees, 0 = up, clockwise; the track
    // spans -135..+135. Background prims first, then the needle, then the
    // center hub with the name and optional sub text.
    public static class MechDialScene
    {
        // ── Theme ──
        public const string BezelFill   = "#101318";
        public const string BezelStroke = "#2A303A";
        public const string TrackColor  = "#242A34";   // primary track (faint)
        public const string BandColor   = "#1B7A45";   // safe band
        public const string BandColorActive = "#22C55E";
        public const string TickColor      = "#6B7380"; // tick marker
        public const string TickInBandColor= "#86EFAC"; // tick marker in band
        public const string LabelColor  = "#8B93A0";   // number + name label
        public const string TextColor   = "#E8EAED";   // band edges and band labels
        public const string TargetColor = "#A78BFA";   // target marker
        public const string HubFill     = "#1A1E26";

        // ── Vector geometry ──
        // Concentric: bezel → zone ring → primary track → safe band.
        public const double TrackR    = 0.76; // primary track
        public const double TrackW    = 0.09;
        public const double BandW     = 0.13; // safe-side band
        /// <summary>
        /// With 0° straight up, angles growing clockwise and y pointing down, Polar(1, 0) is (0,
        /// -1) and Polar(1, 90) is (1, 0).
        /// </summary>
        public static (double X, double Y) Polar(double r, double angleDeg)
        {
            double a = angleDeg * Math.PI / 180.0;
            return (r * Math.Sin(a), -r * Math.Cos(a));
        }
        /// <summary>
        /// Draws a line along one angle from radius r1 to r2; r1 may exceed r2, as the ticks run
        /// inward.
        /// </summary>
        private static DialLine Radial(double r1, double r2, double angleDeg,
                                       double w, string color, double op = 1.0)
        {
            var p = Polar(r1, angleDeg);
            var q = Polar(r2, angleDeg);
            return new DialLine(p.X, p.Y, q.X, q.Y, w, color, op);
        }

        public static DialScene Build(MechDialSpec spec, double value)
        {
            var prims = new List<DialPrim>();
            // InBand reads eps, which is assigned only after the band section, so InBand must not
            // be called before that assignment; the compiler enforces this for local functions.
            double eps;
            string zoneColor = MechDial.ZoneColor(spec.Zone);

            // The bezel fills the whole unit circle and goes first so every later primitive draws
            // over it.
            prims.Add(new DialCircle(0, 0, 1.0, BezelFill, BezelStroke, 0.012, 1.0));

            // Idle draws no zone ring; other zones get an unfilled outline just inside the bezel.
            if (spec.Zone != MechDialZone.Idle)
                prims.Add(new DialCircle(0, 0, 0.985, null, zoneColor, 0.018, 0.9));
            prims.Add(new DialArc(TrackR, -135, 270, TrackW, TrackColor, 1.0));

            // A band needs both bounds and a strictly positive width; equal or reversed bounds
            // draw no band, and InBand is then always false.
            bool band = spec.BandMin is { } && spec.BandMax is { } && spec.BandMax > spec.BandMin;
            double bandLo = spec.BandMin ?? 0, bandHi = spec.BandMax ?? 0;
            double Ang(double v) => MechDial.ValueToAngle(v, spec.ScaleMin, spec.ScaleMax);
            bool InBand(double v) => band && v >= bandLo - eps && v <= bandHi + eps;

            if (band)
            {
                double a0 = Ang(bandLo), a1 = Ang(bandHi);
                // The band sits on the track radius but is wider (0.13 against 0.09); its sweep is
                // the angle difference between its ends.
                prims.Add(new DialArc(TrackR, a0, a1 - a0, BandW,
                    spec.Zone == MechDialZone.InWindow ? BandColorActive : BandColor, 1.0));
                prims.Add(Radial(0.675, 0.835, a0, 0.014, TextColor, 1)); // band edge lines
                prims.Add(Radial(0.675, 0.835, a1, 0.014, TextColor, 1));
                // Empty labels are skipped; labels sit at radius 0.905, outside the edge lines
                // that run from 0.675 to 0.835.
                if (spec.BandMinLabel.Length > 0) { var p = Polar(0.905, a0);
                    prims.Add(new DialText(spec.BandMinLabel, p.X, p.Y, 0.08, TextColor, Bold: true, Mono: true)); }
                if (spec.BandMaxLabel.Length > 0) { var p = Polar(0.905, a1);
                    prims.Add(new DialText(spec.BandMaxLabel, p.X, p.Y, 0.08, TextColor, Bold: true, Mono: true)); }
            }

            double span = spec.ScaleMax - spec.ScaleMin;
            // The tolerance is one millionth of the span, but at least 1e-9, so floating error in
            // i * step neither drops the last tick nor misses a major match.
            eps = Math.Max(1e-9, span * 1e-6);
            if (spec.MinorStep > 0)
                for (int i = 0; i * spec.MinorStep <= span + eps; i++)
                {
                    double v = spec.ScaleMin + i * spec.MinorStep;
                    // skip what the major ticks already draw (they step from ScaleMin)
                    double off = spec.MajorStep > 0
                        ? Math.Abs((v - spec.ScaleMin) / spec.MajorStep - Math.Round((v - spec.ScaleMin) / spec.MajorStep)) * spec.MajorStep
                        : 1;
                    // off is the distance in value units from v to the nearest major tick; with
                    // ScaleMin 0, MajorStep 1 and MinorStep 0.5, v = 1 gives 0 and is skipped, v =
                    // 0.5 gives 0.5 and is drawn; without a major step off is 1 and minors are
                    // kept.
                    if (off < eps) continue;
                    prims.Add(Radial(0.685, 0.63, Ang(v), 0.011, InBand(v) ? TickInBandColor : TickColor, InBand(v) ? 0.9 : 1.0));
                }
            if (spec.MajorStep > 0)
            {
                // Majors run from ScaleMin up to ScaleMax within eps; a MajorStep of 0 or less
                // draws none.
                for (int n = 0; spec.ScaleMin + n * spec.MajorStep <= spec.ScaleMax + eps; n++)
                {
                    double v = spec.ScaleMin + n * spec.MajorStep;
                    prims.Add(Radial(0.685, 0.58, Ang(v), 0.02, InBand(v) ? TickInBandColor : LabelColor, 1.0));
                    // Only every LabelEvery-th major counted from ScaleMin is numbered, so
                    // LabelEvery 2 labels n = 0, 2, 4; invariant culture keeps the decimal
                    // separator independent of the machine locale.
                    if (spec.LabelEvery > 0 && n % spec.LabelEvery == 0)
                    {
                        var p = Polar(0.455, Ang(v));
                        prims.Add(new DialText(v.ToString(spec.LabelFormat, CultureInfo.InvariantCulture),
                                               p.X, p.Y, 0.105, LabelColor, Bold: false, Mono: true));
                    }
                }
            }

            // ── Target marker ──────────────────────────────────────
            if (spec.Target is double tgt)
            {
                // The tip at radius 0.83 points inward, and the base at 0.95 spreads 3.2° either
                // side of the target angle.
                double angBase = Ang(tgt);
                var tip = Polar(0.83, angBase);
                var b1 = Polar(0.95, angBase - 3.2);
                var b2 = Polar(0.95, angBase + 3.2);
                prims.Add(new DialPoly(new[] { tip, b1, b2 }, TargetColor, null, 0));
            }

            // ── Needle -> DialPoly ────────────────────
            double ang = MechDial.ValueToAngle(value, spec.ScaleMin, spec.ScaleMax);
            // The needle is defined pointing straight up, with its tip at Polar(0.70, 0) and its
            // tail past the hub at y 0.19; the angle computed above is returned beside it in the
            // scene, not applied to these points.
            var needle = new DialPoly(new[]
            {
                (0, -0.70), (0.042, -0.02), (0.022, 0.19), (-0.022, 0.19), (-0.042, -0.02)
            }, zoneColor, "#0D0F12", 0.012);

            // ── Center hub + Name ──────────────────────────
            var center = new List<DialPrim>
            {
                new DialCircle(0, 0, 0.088, HubFill, zoneColor, 0.03),    // hub disc:
                                                                       // the rotation center
                new DialCircle(0, 0, 0.026, zoneColor, null, 0),        // pivot dot tracks
                                                                       // zone color
                new DialText(spec.CenterText, 0, 0.57, 0.19, spec.Zone == MechDialZone.Idle ? LabelColor : zoneColor, Bold: true, Mono: true),
            };
            // Sub text goes below the center name only when it is non-empty.
            if (spec.SubText.Length > 0)
                center.Add(new DialText(spec.SubText, 0, 0.775, 0.1, LabelColor, Bold: false, Mono: false));
            return new DialScene(prims, needle, ang, center);
        }
    }
}
