using System;
using QuanoVex;

namespace SELRIVANConsole.Logging.Models;

/// <summary>One timestamped telemetry row.</summary>
public sealed class LogSample
{
    // ---- Mech-only columns (NaN when the row is Hellcat) ----
    public double Enc { get; init; } = double.NaN;
    /// <summary>
    /// NaN rather than 0 so that Hellcat rows leave gaps in Mech plots instead of drawing false
    /// zeros.
    /// </summary>
    public double MinPos { get; init; } = double.NaN;
    public double BladeDeg { get; init; } = double.NaN;
    public double AppVolts { get; init; } = double.NaN;
    /// <summary>Legacy fw ≤ 1.0.1 only; NaN otherwise → plots blank.</summary>
    public double HeatPct { get; init; } = double.NaN;
    public double Derate { get; init; } = double.NaN;

    // Calibration state (Mech only). NaN / empty when not present.
    public string CalState { get; init; } = "";
    public double CalOpenDeg { get; init; } = double.NaN;
    public double CalT { get; init; } = double.NaN;

    public DateTimeOffset Timestamp { get; init; }

    /// <summary>Seconds since the start of this log session (for the X axis).</summary>
    public double ElapsedS { get; init; }

    /// <summary>
    /// Shared columns default to 0, not NaN, so a column absent from a row plots as a flat zero
    /// line instead of a gap.
    /// </summary>
    public double AppPct { get; init; }
    public double DesiredOpenPct { get; init; }
    public double ActualOpenPct { get; init; }
    public double ErrorPct { get; init; }
    public double DutyPct { get; init; }
    public double Dir { get; init; }
    /// <summary>Power-switch position.</summary>
    public double Rotary { get; init; }
    public double Score { get; init; }
    public double P { get; init; }
    public double I { get; init; }
    public double D { get; init; }
    public double OpenVolts { get; init; }
    public double CloseVolts { get; init; }
    /// <summary>
    /// This placeholder is shown when a row carries no mode text.
    /// </summary>
    public string Mode { get; init; } = "—";
    public double Fault { get; init; }
}
