using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuanoVex;

/// <summary>
/// Parsed mechanism health (the E? reply, "EDIAG" then
///     KEY:value lines ending with the marker line "EEND").
/// </summary>
public sealed record MechDiagnostics(
    int MinPos,
    int MaxPos,
    bool Homed,
    int HomeReason,
    int ProbeDelta,
    int EncoderBadTransitions,
    float? LastCalDeg,
    float? I2t = null)
{
    /// <summary>Firmware home reason codes (mSH_*).</summary>
    public static string HomeReasonText(int r) => r switch
    {
        0 => "OK",
        1 => "No movement (motor or encoder)",
        2 => "Wrong direction",
        3 => "No closed stop found",
        4 => "Not run yet",
        _ => $"Code {r}",
    };

    /// <summary>
    /// Once homed the reason code is not shown; otherwise the code explains why homing has not
    /// succeeded.
    /// </summary>
    public string HomeText => Homed ? "Homed" : HomeReasonText(HomeReason);

    /// <summary>Motor i2t accumulator as a percentage of the 25 s limit
    /// (firmware 1.6.0).</summary>
    public float? I2tPct => I2t is { } v ? v * 100f / 25f : null;

    /// <summary>Parse a reply's lines. Returns null if the EEND marker is missing
    /// (truncated reply) or no key fields are present.</summary>
    public static MechDiagnostics? Parse(IEnumerable<string>? lines)
    {
        if (lines == null) return null;
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool end = false;
        foreach (var raw in lines)
        {
            string line = raw.Trim();
            // Anything after the marker is never read, so a reply that carries trailing lines
            // still parses from the part before EEND.
            if (line.StartsWith("EEND", StringComparison.OrdinalIgnoreCase))
            {
                end = true;
                break;
            }
            int c = line.IndexOf(':');
            // Keys keep their original case but match case-insensitively; a repeated key
            // overwrites the earlier value, and a line whose colon sits at position 0 or that has
            // no colon is ignored.
            if (c > 0) d[line[..c]] = line[(c + 1)..];
        }
        // firmware appends extra EDIAG lines as it grows — the EEND marker is the contract
        if (!end || !d.ContainsKey("HOMED")) return null;

        var inv = CultureInfo.InvariantCulture;
        // A missing or unparseable field reads as 0, so a malformed MIN or ENCBAD becomes 0 rather
        // than failing the whole parse.
        float F(string k) => d.TryGetValue(k, out var v)
            && float.TryParse(v, NumberStyles.Float, inv, out var f) ? f : 0f;
        int I(string k) => d.TryGetValue(k, out var v)
            && int.TryParse(v, NumberStyles.Integer, inv, out var n) ? n : 0;

        // A LASTCAL that is present but unparseable reads as 0 and shows as 0.0°; only an absent
        // key or a negative value maps to null.
        float last = d.ContainsKey("LASTCAL") ? F("LASTCAL") : -1f;
        return new MechDiagnostics(
            MinPos: I("MIN"),
            MaxPos: I("MAX"),
            Homed: I("HOMED") != 0,
            HomeReason: I("HOME"),
            ProbeDelta: I("PROBE"),
            EncoderBadTransitions: I("ENCBAD"),
            LastCalDeg: last < 0.0f ? null : last,
            I2t: d.ContainsKey("I2T") ? F("I2T") : null);
    }
}

/// <summary>Schema row for one mechanism setting (single source for the Console
/// fields, Profiles round-trip and firmware range clamps).</summary>
public sealed record MechSettingDef(string Key, string Label, string Unit,
    float Min, float Max, float Default, string Format, string Help,
    bool IsBool = false, bool ReadOnly = false);

/// <summary>All mechanism settings the Console exposes, in firmware order.
/// Ranges are the firmware clamps (mR* / CAL_* / kS50_* in selriVan_Mechanism.cpp).</summary>
public static class MechSettings
{
    /// <summary>
    /// Order here is the order fields appear in; CPR has Min and Max of 0 because it is read-only
    /// and never clamped.
    /// </summary>
    public static IReadOnlyList<MechSettingDef> All { get; } = new[]
    {
        new MechSettingDef("TRAVEL", "Blade travel", "°", 10f, 330f, 82.4f, "0.0",
            "Output-shaft degrees from the closed stop to fully open."),
        new MechSettingDef("CLOSEMARGIN", "Close margin", "counts", 0f, 1000f, 10f, "0",
            "100 % closed target sits this far off the stop (max travel/4)."),
        new MechSettingDef("HOMEPWM", "Homing drive", "/255", 40f, 160f, 110f, "0",
            "PWM used for homing and the fail-safe open pulse."),
        new MechSettingDef("CALDUTY", "Cal hold duty", "%", 3.9f, 23.5f, 19.6f, "0.0",
            "Hold into the stop while the set screw is turned (hard max 23.5 %)."),
        new MechSettingDef("CALSEATDUTY", "Cal seat duty", "%", 3.9f, 40f, 27.5f, "0.0",
            "Seating drive before the hold (hard max 40 %)."),
        new MechSettingDef("CALMIN", "Cal window min", "°", 0.5f, 30f, 1.1f, "0.0",
            "The set screw must open the blade at least this far (default 1.1° = 7 counts; 1 count = 0.165°)."),
        new MechSettingDef("CALMAX", "Cal window max", "°", 1f, 60f, 2.5f, "0.0",
            "Above this the screw is too far in and Done is refused (default 2.5° = 15 counts)."),
        new MechSettingDef("CALTO", "Cal session limit", "s", 30f, 180f, 180f, "0",
            "Hold time per session (30-180 s, default 3:00). Reaching it releases the blade; then a fixed 20 s cooldown."),
        new MechSettingDef("CALAUTO", "Auto-finish (rotary/firmware)", "", 0f, 1f, 1f, "0",
            "1 = finish by itself once the blade settles in the window. Console sessions confirm with Done instead.",
            IsBool: true),
        new MechSettingDef("STUCKERR", "Stuck error", "counts", 10f, 1000f, 50f, "0",
            "Tracking error that counts as stuck."),
        new MechSettingDef("STUCKS", "Stuck time", "s", 2f, 60f, 20f, "0",
            "Time above the stuck error before re-home / latch."),
        new MechSettingDef("ENCINV", "Invert encoder", "", 0f, 1f, 0f, "0",
            "Swap encoder direction. Triggers a re-home; refused during calibration.",
            IsBool: true),
        new MechSettingDef("CPR", "Encoder counts / rev", "", 0f, 0f, 2184f, "0",
            "13 PPR x 4 x 42 (read-only).", ReadOnly: true),
    };
}

/// <summary>Shared formatting for the set-screw calibration status line so the
/// Overview and the calibration page read the same (degrees first, counts derived).</summary>
public static class MechCalText
{
    /// <summary>Format a remaining-seconds value as m:ss (15:00, 3:00, 0:20).
    /// Clamped at 0 — the firmware can report a negative leftover on the
    /// tick its session timer runs out.</summary>
    public static string MmSs(int seconds)
    {
        // With a negative leftover clamped, -3 prints as 0:00 and 137 prints as 2:17.
        seconds = Math.Max(0, seconds);
        // The invariant culture keeps the separator as ':' and the seconds always two digits.
        return string.Create(CultureInfo.InvariantCulture, $"{seconds / 60}:{seconds % 60:00}");
    }

    /// <summary>Window range readout: "1.1–2.5° (7–15 counts)".
    /// Both ends in °-first with a derived count tail.</summary>
    public static string WindowRange(float min, float max) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{min:0.0}–{max:0.0}°  ({MechConstants.DegSettingToCounts(min)}–{MechConstants.DegSettingToCounts(max)} counts)");
}

/// <summary>Shared copy for the mechanism Overview card: the map values, the
/// encoder detail line and the live mode detail. Pure formatting — the
/// Overview calls it on every snapshot and diagnostics read.</summary>
public static class MechOverviewText
{
    /// <summary>"closed 1234 · open 14100 · 3 errors" from the homed range
    /// (invariant culture).</summary>
    public static string EncRange(int? minPos, MechDiagnostics? dg)
    {
        // No homed range yet shows a dash; without diagnostics only the closed end is known.
        if (minPos == null) return "—";
        if (dg == null) return FormattableString.Invariant($"closed {minPos}");
        int bad = dg.EncoderBadTransitions;
        return FormattableString.Invariant(
            $"closed {minPos} · open {dg.MaxPos} · {bad} error{(bad == 1 ? "" : "s")}");
    }

    /// <summary>"Last set-screw cal 14.7° · probe 54 counts" — the preview-only
    /// diagnostics detail sitting under the blade bar.</summary>
    public static string HomingDetail(MechDiagnostics dg)
    {
        // A null LastCalDeg means the firmware sent no LASTCAL or a negative one, shown as
        // "never".
        string last = dg.LastCalDeg is { } v
            ? v.ToString("0.0", CultureInfo.InvariantCulture) + "°"
            : "never";
        return FormattableString.Invariant($"Last set-screw cal {last} · probe {dg.ProbeDelta} counts");
    }

    /// <summary>"Set-screw cal · 2.5° · 137 s left" while a session runs,
    /// else the live map.</summary>
    public static string ModeDetail(TelemetrySnapshot s)
    {
        if (s.CalState != null)
        {
            return FormattableString.Invariant(
                $"{s.CalState} · {s.CalOpenDeg ?? 0:0.0}° · {s.CalSecondsLeft ?? 0} s left");
        }
        return MechLiveState.ActiveMap(s);
    }
}

/// <summary>
/// Live view of the mechanism: holds the last telemetry snapshot, converts it
/// to blade degrees and offers the "active map" display helpers.
/// </summary>
public sealed class MechLiveState
{
    public TelemetrySnapshot? Last { get; private set; }

    /// <summary>Counts per output rev for the °-conversions (13 PPR × 4 × 42).</summary>
    public int CountsPerRev { get; set; } = MechConstants.DefaultCountsPerRev;

    /// <summary>
    /// Returns to the default 2184 counts per rev, matching the read-only CPR setting default.
    /// </summary>
    public void Reset()
    {
        Last = null;
        // Must match the default of BladeDeg's cpr parameter and the CPR setting so conversions
        // agree after a reset.
        CountsPerRev = MechConstants.DefaultCountsPerRev;
    }

    /// <summary>Blade opening from the raw counts and the homed range: 0 = closed
    /// stop, travel = open. Null before the first mechanism-era scope decode.</summary>
    public static float? BladeDeg(TelemetrySnapshot s, int cpr = MechConstants.DefaultCountsPerRev)
    {
        if (!s.HasMechFields) return null;
        // The null-forgiving reads rely on HasMechFields guaranteeing Enc and MinPos are set.
        // Counts are taken relative to the closed stop, so an encoder value below MinPos gives a
        // negative angle.
        return MechConstants.CountsToDeg(s.Enc!.Value - s.MinPos!.Value, cpr);
    }

    /// <summary>Blade opening as 0 = closed stop, travel = open (°) from the last
    /// snapshot, null if none.</summary>
    public float? BladeDegrees => Last is { } s ? BladeDeg(s, CountsPerRev) : null;

    /// <summary>
    /// Only the latest snapshot is kept; BladeDegrees and callers always read this one.
    /// </summary>
    public void Update(TelemetrySnapshot s) => Last = s;

    /// <summary>Active-map display string for the Live panel
    /// (e.g. "Least → Race 40 %", "Valet", "None (valve open)"). Pure, testable.</summary>
    public static string ActiveMap(TelemetrySnapshot s)
    {
        switch (s.Mode)
        {
            case SelrivanMode.NoBoost: return "None (valve open)";
            case SelrivanMode.Limiter:
            {
                int r = s.Rotary;
                // Rotary positions 2..7 step the Race share by 20 %: position 2 gives 0 %, 4 gives
                // 40 %, 7 gives 100 %. Other positions show the plain range.
                return r is >= 2 and <= 7 ? $"Least → Race {(r - 2) * 20} %" : "Least → Race";
            }
            case SelrivanMode.Adaptive: return $"Street ↔ Race ({s.Score:0} % Race)";
            case SelrivanMode.Street: return "Street";
            case SelrivanMode.Race: return "Race";
            case SelrivanMode.Valet: return "Valet";
            case SelrivanMode.Calibrate:
                // a running session shows as calibration; otherwise rotary
                // position 12 means the valve is held open, anything else is homing
                return s.CalState != null ? "Set-screw calibration"
                     : s.Rotary == 12 ? "None (position 12, valve open)" : "None (homing)";
            case SelrivanMode.Fault: return "None (fail-safe open)";
            // Unlisted modes fall back to a dash rather than throwing.
            default: return "—";
        }
    }
}
