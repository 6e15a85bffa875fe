using System;
using System.Collections.Generic;
using System.Linq;
using QuanoVex;
using System.Windows.Media;

namespace SELRIVANConsole.Logging.Models;

/// <summary>
/// Describes one plottable channel: its column key, how to read its value from a row,
/// its unit (for axis labels), and the colors/group used to draw and toggle it.
/// </summary>
public sealed class ChannelDefinition
{
    /// <summary>Column name in the log CSV / our field key.</summary>
    public required string Key { get; init; }

    /// <summary>Human-readable name shown in the channel picker.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Unit label shown next to the axis, e.g. "%", "s", "V", "".</summary>
    public required string Unit { get; init; }

    /// <summary>Which group this channel belongs to, e.g. "Bypass", "Duty", "PID", "Sensor".</summary>
    public required string Group { get; init; }

    /// <summary>Default line color.</summary>
    public required System.Windows.Media.Color Color { get; init; }

    /// <summary>Whether this channel starts visible by default.</summary>
    public bool DefaultVisible { get; init; }

    /// <summary>Pulls this channel's value out of one LogSample.</summary>
    public required Func<LogSample, double> Selector { get; init; }

    /// <summary>Hex string for the color, e.g. "#34D399".</summary>
    public string ColorHex => $"#{Color.R:X2}{Color.G:X2}{Color.B:X2}";

    /// <summary>The Hellcat channel list.</summary>
    public static IReadOnlyList<ChannelDefinition> All { get; } = Build();

    /// <summary>The Mech channel list. <paramref name="legacyThermal"/> selects the fw ≤ 1.0.1
    /// variant, which carries the throttle-filter thermal columns (MechLegacyThermal).</summary>
    public static IReadOnlyList<ChannelDefinition> Mech { get; } = BuildMech(false);
    public static IReadOnlyList<ChannelDefinition> MechLegacyThermal { get; } = BuildMech(true);  // fw ≤ 1.0.1

    /// <summary>The channel list for a session's product.</summary>
    public static IReadOnlyList<ChannelDefinition> For(SelrivanProduct product, bool legacyThermal = false) =>
        product == SelrivanProduct.Mechanical ? (legacyThermal ? MechLegacyThermal : Mech) : All;

    private static IReadOnlyList<ChannelDefinition> BuildMech(bool legacyThermal = false)
    {
        // Parsed once during type initialization. A malformed hex string throws there and surfaces
        // as a TypeInitializationException on first use of the class.
        static Color Hex(string h) => (Color)ColorConverter.ConvertFromString(h);

        // Mech-only channels — the legacy-thermal ones included here so the lookup is a superset.
        var mech = new List<ChannelDefinition>
        {
            new ChannelDefinition { Key = "Blade_deg", DisplayName = "Blade angle",  Unit = "°",  Group = "Actuator", Color = Hex("#2DD4BF"), DefaultVisible = false, Selector = s => s.BladeDeg },
            new ChannelDefinition { Key = "Enc",       DisplayName = "Encoder",      Unit = "counts", Group = "Actuator", Color = Hex("#93C5FD"), DefaultVisible = false, Selector = s => s.Enc },
            new ChannelDefinition { Key = "Min",       DisplayName = "Closed stop",  Unit = "counts", Group = "Actuator", Color = Hex("#BFDBFE"), DefaultVisible = false, Selector = s => s.MinPos },
            new ChannelDefinition { Key = "AppV",      DisplayName = "Pedal voltage",Unit = "V",  Group = "Driver",   Color = Hex("#7DD3FC"), DefaultVisible = false, Selector = s => s.AppVolts },
            new ChannelDefinition { Key = "Heat_pct",  DisplayName = "Motor heat (I²t, fw ≤ 1.0.1)", Unit = "%", Group = "Thermal (legacy)", Color = Hex("#F97316"), DefaultVisible = false, Selector = s => s.HeatPct },
            new ChannelDefinition { Key = "Derate",    DisplayName = "Thermal derate (legacy)",   Unit = "0/1", Group = "Thermal (legacy)", Color = Hex("#FCA5A5"), DefaultVisible = false, Selector = s => s.Derate },
            // Calibration logging — watch a re-cal run: open position and time left.
            new ChannelDefinition { Key = "CalOpen_deg",    DisplayName = "Cal blade open", Unit = "°",  Group = "Calibration", Color = Hex("#A3E635"), DefaultVisible = false, Selector = s => s.CalOpenDeg },
            new ChannelDefinition { Key = "CalT_s",        DisplayName = "Cal time left", Unit = "s",  Group = "Calibration", Color = Hex("#D9F99D"), DefaultVisible = false, Selector = s => s.CalT },
        };

        // All must stay declared above Mech and MechLegacyThermal, because static initializers run
        // in text order and All would still be null here. ToDictionary throws if any key repeats
        // across both lists, so keys must be unique product-wide.
        var byKey = All.Concat(mech).ToDictionary(c => c.Key);
        // ToList copies the layout, so the InsertRange below never changes the shared
        // ProductLayout list. The output order follows the layout, not the order of the list
        // above.
        var order = QuanoVex.ProductLayout.MechChannels.ToList();
        if (legacyThermal)  // legacy thermal columns sit right after AppV
            order.InsertRange(order.IndexOf("AppV") + 1, QuanoVex.ProductLayout.MechLegacyThermalColumns);
        // Throws KeyNotFoundException if the layout names a key that no definition above provides.
        // A key defined above but not in the layout is dropped.
        return order.Select(k => byKey[k]).ToList();
    }

    private static IReadOnlyList<ChannelDefinition> Build()
    {
        // Colors chosen to be legible on the dark palette and reasonably distinct on screen.
        static Color Hex(string h) => (Color)ColorConverter.ConvertFromString(h);

        // These keys are also looked up by BuildMech, so renaming one here must be matched in
        // ProductLayout.MechChannels.
        return new[]
        {
            new ChannelDefinition { Key = "APP_pct", DisplayName = "Pedal",        Unit = "%", Group = "Driver",  Color = Hex("#38BDF8"), DefaultVisible = true,  Selector = s => s.AppPct },
            new ChannelDefinition { Key = "Des_open", DisplayName = "Desired bypass", Unit = "%", Group = "Bypass", Color = Hex("#A78BFA"), DefaultVisible = true,  Selector = s => s.DesiredOpenPct },
            new ChannelDefinition { Key = "Act_open", DisplayName = "Actual bypass", Unit = "%", Group = "Bypass", Color = Hex("#34D399"), DefaultVisible = true,  Selector = s => s.ActualOpenPct },
            new ChannelDefinition { Key = "DC_pct",   DisplayName = "Duty cycle",    Unit = "%", Group = "Duty",    Color = Hex("#FBBF24"), DefaultVisible = true,  Selector = s => s.DutyPct },
            new ChannelDefinition { Key = "Rotary",   DisplayName = "Switch position", Unit = "", Group = "Driver", Color = Hex("#FB923C"), DefaultVisible = true,  Selector = s => s.Rotary },
            new ChannelDefinition { Key = "Err_pct",  DisplayName = "Position error", Unit = "%", Group = "Bypass", Color = Hex("#F472B6"), DefaultVisible = false, Selector = s => s.ErrorPct },
            new ChannelDefinition { Key = "Score",    DisplayName = "Adaptive bias", Unit = "%", Group = "Control", Color = Hex("#C084FC"), DefaultVisible = false, Selector = s => s.Score },
            new ChannelDefinition { Key = "Dir",      DisplayName = "Close command", Unit = "0/1", Group = "Duty",  Color = Hex("#FDE68A"), DefaultVisible = false, Selector = s => s.Dir },
            new ChannelDefinition { Key = "P",        DisplayName = "P term",        Unit = "", Group = "PID", Color = Hex("#67E8F9"), DefaultVisible = false, Selector = s => s.P },
            new ChannelDefinition { Key = "I",        DisplayName = "I term",        Unit = "", Group = "PID", Color = Hex("#22D3EE"), DefaultVisible = false, Selector = s => s.I },
            new ChannelDefinition { Key = "D",        DisplayName = "D term",        Unit = "", Group = "PID", Color = Hex("#06B6D4"), DefaultVisible = false, Selector = s => s.D },
            new ChannelDefinition { Key = "OpenV",    DisplayName = "Open stop",     Unit = "V", Group = "Sensor", Color = Hex("#86EFAC"), DefaultVisible = false, Selector = s => s.OpenVolts },
            new ChannelDefinition { Key = "CloseV",   DisplayName = "Close stop",    Unit = "V", Group = "Sensor", Color = Hex("#4ADE80"), DefaultVisible = false, Selector = s => s.CloseVolts },
            new ChannelDefinition { Key = "Fault",    DisplayName = "Fault code",    Unit = "", Group = "Status", Color = Hex("#F87171"), DefaultVisible = false, Selector = s => s.Fault },
        };
    }
}
