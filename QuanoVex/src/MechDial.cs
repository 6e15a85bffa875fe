using System.Globalization;

namespace QuanoVex;

/// <summary>Texts of the live blade dial's readout chips.</summary>
public sealed record MechLiveReadout(
    string BladeText, string BladeSub,
    string OpenText, string OpenSub,
    string EncText, string EncSub,
    string RotaryText,
    string ModeText, string ModeSub,
    string FaultText, bool FaultActive);

/// <summary>
/// Builds the <see cref="MechDialSpec"/> for the two Mechanical gauges (the set-screw
/// calibration gauge and the live blade gauge) and maps values onto the dial's track.
/// </summary>
public static class MechDial
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string ZoneColor(MechDialZone zone) => zone switch
    {
        MechDialZone.Below => "#FBBF24",
        MechDialZone.InWindow => MechDialScene.BandColorActive,
        MechDialZone.Above => "#F59E0B",
        MechDialZone.Live => "#38BDF8",
        MechDialZone.Fault => "#EF4444",
        _ => MechDialScene.TickColor,
    };

    /// <summary>Track angle of a value: -135 at ScaleMin to +135 at ScaleMax, 0 = up, clamped.</summary>
    public static double ValueToAngle(double value, double scaleMin, double scaleMax)
    {
        if (!(scaleMax > scaleMin)) return -135;
        double t = Math.Clamp((value - scaleMin) / (scaleMax - scaleMin), 0, 1);
        return -135 + 270 * t;
    }

    /// <summary>The calibration gauge: the MIN..MAX window as the band, the opening in the centre.</summary>
    public static MechDialSpec CalSpec(MechCalStatus? st, float minDeg, float maxDeg, int cpr)
    {
        var idle = MechDialSpec.Empty with
        {
            ScaleMax = Math.Max(4, Math.Ceiling(maxDeg * 1.6)),
            BandMin = minDeg,
            BandMax = maxDeg,
            BandMinLabel = "MIN",
            BandMaxLabel = "MAX",
        };
        if (st is null) return idle;
        var zone = st.State != MechCalState.Hold ? MechDialZone.Idle : st.Window switch
        {
            MechCalWindow.InWindow => MechDialZone.InWindow,
            MechCalWindow.TooFar => MechDialZone.Above,
            _ => MechDialZone.Below,
        };
        return idle with
        {
            Zone = zone,
            CenterText = CalHasReading(st) ? CalNeedleDeg(st, cpr).ToString("0.0", Inv) + "°" : "—",
            SubText = CalHasReading(st) && st.HasCounts ? $"{st.OpenCounts} counts" : "",
        };
    }

    /// <summary>The opening in degrees, from the counts when the status line carried them.</summary>
    public static double CalNeedleDeg(MechCalStatus? st, int cpr)
    {
        if (st is null) return 0;
        return st.HasCounts ? MechConstants.CountsToDeg(st.OpenCounts, cpr) : st.OpenDeg;
    }

    /// <summary>True for a status whose blade is seated and measured (HOLD or DONE).</summary>
    public static bool CalHasReading(MechCalStatus? st)
        => st is { State: MechCalState.Hold or MechCalState.Done };

    /// <summary>The idle live gauge: <see cref="MechDialSpec.Empty"/> on a 0..travel scale.</summary>
    public static MechDialSpec LiveIdleSpec(double travelDeg) => MechDialSpec.Empty with
    {
        ScaleMax = travelDeg,
        MajorStep = 10,
        MinorStep = 5,
        LabelEvery = 2,
    };

    /// <summary>
    /// The live blade gauge: 0..travel, the target at the desired opening (0 % open sits the close
    /// margin off the closed stop), Fault zone on a fault code.
    /// </summary>
    public static MechDialSpec LiveSpec(TelemetrySnapshot s, double travelDeg, int closeMarginCounts, int cpr)
    {
        double closedDeg = MechConstants.CountsToDeg(closeMarginCounts, cpr);
        return LiveIdleSpec(travelDeg) with
        {
            Target = closedDeg + (travelDeg - closedDeg) * s.DesiredOpenPct / 100.0,
            Zone = s.Fault != 0 ? MechDialZone.Fault : MechDialZone.Live,
            CenterText = MechLiveState.BladeDeg(s, cpr) is { } deg ? deg.ToString("0.0", Inv) + "°" : "—",
            SubText = s.ActualOpenPct.ToString("0", Inv) + " % open",
        };
    }

    public static double LiveNeedleDeg(TelemetrySnapshot s, int cpr) => MechLiveState.BladeDeg(s, cpr) ?? 0;

    public static MechLiveReadout LiveReadout(TelemetrySnapshot s, int cpr) => new(
        BladeText: MechLiveState.BladeDeg(s, cpr) is { } deg ? deg.ToString("0.0", Inv) + "°" : "—",
        BladeSub: "from the closed stop",
        OpenText: s.ActualOpenPct.ToString("0.0", Inv) + " %",
        OpenSub: "target " + s.DesiredOpenPct.ToString("0.0", Inv) + " %",
        EncText: s.Enc?.ToString(Inv) ?? "—",
        EncSub: MechOverviewText.EncRange(s.MinPos, null),
        RotaryText: s.Rotary is >= 1 and <= 12 ? $"{s.Rotary} / 12" : "—",
        ModeText: s.Mode == SelrivanMode.Fault
            ? TelemetrySnapshot.FaultDisplayName(s.Fault, SelrivanProduct.Mechanical)
            : TelemetrySnapshot.ModeDisplayName(s.Mode, s.Rotary, SelrivanProduct.Mechanical, s.CalState),
        ModeSub: MechOverviewText.ModeDetail(s),
        FaultText: TelemetrySnapshot.FaultDisplayName(s.Fault, SelrivanProduct.Mechanical),
        FaultActive: s.Fault != 0);
}
