namespace QuanoVex;

/// <summary>
/// A capability/identity description of one SELRIVAN product: the feature flags the GUIs branch on and the fixed
/// schemas of its two CSV log formats. There are deliberately only two — Hellcat (and Tahoe, which shares its
/// firmware, SAU volts included) and Mechanical — resolved from <see cref="SelrivanProduct"/>; this is the single
/// place that mapping is decided. Grouping the schemas here keeps the product-identity-critical header and
/// channel mapping pinned in Core rather than re-declared in each UI.
/// </summary>
public sealed record ProductLayout(
    SelrivanProduct Product,
    bool SupportsLaunchMap,       // the rotary_launch_launchN torque map — Hellcat only
    bool SupportsAuxEdge,         // SAU aux open/close edge re-home — Hellcat only (the MECH part-turn has no SAU limits)
    bool SupportsBoostLimitWrite, // MBCSTOP:BOOSTLIM two-byte fail-close guard write/read
    bool HasStopVoltages,         // OPN/CLS SAU ADC row
    bool UsesRotaryMaps,          // rotary maps 1-10 vs a single "any rotary" map
    bool HasLeastMap,             // has the rotary*_least hold map
    bool HasCalibration,          // a CAL workflow + per-device LUT
    bool HasActuatorTelemetry,    // enc / min / blade feedback
    bool HasActuatorSettings,     // CAL storage + cooldown + deadbands
    bool SingleRocThreshold,      // one ROC threshold shared by both directions
    bool PolarityWriteRehomes,    // polarity write re-homes and restores the session
    IReadOnlyList<string> CsvColumns, // the product's CSV log schema
    IReadOnlyList<string> LogChannelKeys // product-aware LogVariables channel ids
)
{
    /// <summary>
    /// This order is the Hellcat CSV schema that CSV import and export read by.
    /// </summary>
    public static readonly IReadOnlyList<string> HellcatCsvColumns =
    [
        "Timestamp", "Elapsed_s", "Mode", "APP_pct", "Des_open", "Act_open", "Err_pct", "DC_pct", "Dir", "Rotary",
        "Score", "P", "I", "D", "OpenV", "CloseV", "Fault",
    ];

    /// <summary>Decoded Mechanical log header.</summary>
    public static readonly IReadOnlyList<string> MechCsvColumns =
    [
        "Timestamp", "Elapsed_s", "Mode", "APP_pct", "Des_open", "Act_open", "Err_pct", "DC_pct", "Dir", "Rotary",
        "Score", "P", "I", "D", "Enc", "Min", "Blade_deg", "AppV", "Cal", "CalOpen_deg", "CalT_s", "Fault",
    ];

    /// <summary>The two discontinued schema fields (heat model removed in 6.4.0).</summary>
    public static readonly IReadOnlyList<string> MechLegacyThermalColumns =
    [
        "Heat_pct", "Derate",
    ];

    /// <summary>The schema to use for one file: the fixed set, plus the discontinued Heat_pct column for any file that
    /// carries it. One definition so CSV EXPORT, IMPORT and write-back can never disagree.</summary>
    /// <remarks>PLACEMENT: Heat_pct goes in right after AppV, NOT appended at the end.</remarks>
    public static IReadOnlyList<string> MechCsvColumnsFor(bool withHeat)
    {
        if (!withHeat)
        {
            return MechCsvColumns;
        }
        // Works on a copy so the shared MechCsvColumns list is never mutated.
        var cols = MechCsvColumns.ToList();
        // AppV is at index 17, so Heat_pct lands at 18 and Cal shifts to 19. This matches the
        // app_v,heat_pct,cal order of the logger's legacy header.
        cols.Insert(cols.IndexOf("AppV") + 1, "Heat_pct");
        return cols;
    }

    /// <summary>Curated per-product Log Variables channels, in the firmware's log header field order.</summary>
    public static readonly IReadOnlyList<string> HellcatChannels =
    [
        "APP_pct", "Des_open", "Act_open", "DC_pct", "Rotary", "Err_pct", "Score", "Dir", "P", "I", "D",
        "OpenV", "CloseV", "Fault",
    ];

    /// <summary>
    /// The order differs from MechCsvColumns (Blade_deg comes before Enc), so neither list can be
    /// derived from the other.
    /// </summary>
    public static readonly IReadOnlyList<string> MechChannels =
    [
        "APP_pct", "Des_open", "Act_open", "DC_pct", "Rotary", "Err_pct", "Score", "Dir", "P", "I", "D",
        "Blade_deg", "Enc", "Min", "AppV", "CalOpen_deg", "CalT_s", "Fault",
    ];

    /// <summary>
    /// Positional flags follow the record's parameter order. Hellcat sets the first five (launch
    /// map through rotary maps) and clears the rest.
    /// </summary>
    public static ProductLayout Hellcat { get; } = new(
        SelrivanProduct.Hellcat, true, true, true, true, true, false, false, false, false, false, false,
        HellcatCsvColumns, HellcatChannels);

    /// <summary>
    /// The exact inverse of Hellcat: the first four Hellcat-only capabilities are off, and every
    /// Mechanical-specific flag is on.
    /// </summary>
    public static ProductLayout Mechanical { get; } = new(
        SelrivanProduct.Mechanical, false, false, false, false, true, true, true, true, true, true, true,
        MechCsvColumns, MechChannels);

    /// <summary>Tahoe is the same firmware (and SAU volts) as Hellcat; every product other than Mechanical
    /// falls on Hellcat.</summary>
    public static ProductLayout For(SelrivanProduct p) => p == SelrivanProduct.Mechanical ? Mechanical : Hellcat with { Product = p };

    public bool IsMechanical => Product == SelrivanProduct.Mechanical;

    /// <summary>Best-effort product read from a CSV's column header: the MECH log carries Enc and no OpenV,
    /// so that header identifies a MECH file.</summary>
    public static SelrivanProduct ProductFromCsvHeader(IEnumerable<string> header)
    {
        // Trimming and case-insensitive matching let the lower-case "enc" and "open_v" headers the
        // logger writes be recognised too.
        var cols = header.Select(h => h.Trim()).ToList();
        var isMech = cols.Any(c => c.Equals("Enc", StringComparison.OrdinalIgnoreCase));
        var isHellcat = cols.Any(c => c.Equals("OpenV", StringComparison.OrdinalIgnoreCase)
            || c.Equals("open_v", StringComparison.OrdinalIgnoreCase));
        // A header with both Enc and OpenV, or neither, including an empty one, resolves to
        // Hellcat.
        return isMech && !isHellcat ? SelrivanProduct.Mechanical : SelrivanProduct.Hellcat;
    }
}
