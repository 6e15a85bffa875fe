namespace QuanoVex;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Portable tuning profile, saved to and loaded from JSON.
/// <see cref="Product"/> is <see cref="ProductMech"/> for Mechanical profiles.
/// </summary>
public sealed class TuningProfile
{
    /// <summary>Product tag for Mechanical profiles.</summary>
    public const string ProductMech = "MECH";

    /// <summary>
    /// Load rejects any value other than 1, so a profile saved with a different number cannot be
    /// read back.
    /// </summary>
    public int FormatVersion { get; set; } = 1;
    public DateTimeOffset SavedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string Notes { get; set; } = "";

    /// <summary>
    /// Hardware product this profile applies to. Left null (and omitted from
    /// the JSON) for Hellcat profiles; set to <see cref="ProductMech"/> for
    /// Mechanical profiles.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Product { get; set; }

    /// <summary>True when this profile is tagged for Mechanical.</summary>
    [JsonIgnore] public bool IsMechanical =>
        string.Equals(Product, ProductMech, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Defaulting to empty arrays means a JSON file without these keys loads as empty arrays, not
    /// null.
    /// </summary>
    public float[] StreetOpenPct { get; set; } = Array.Empty<float>();
    public float[] RaceOpenPct { get; set; } = Array.Empty<float>();
    public float[] ValetOpenPct { get; set; } = Array.Empty<float>();
    /// <summary>Omitted from the JSON when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public float[]? LeastOpenPct { get; set; }
    public float[] MaxClosePct { get; set; } = Array.Empty<float>();
    /// <summary>
    /// These defaults also apply when the key is missing from a loaded file.
    /// </summary>
    public float ValetMaxClosePct { get; set; } = 65f;
    public float[] LaunchOpenPct { get; set; } = Array.Empty<float>();
    public float DutyCapPct { get; set; } = 70f;

    /// <summary>Pedal voltage floor/ceiling (V).</summary>
    public float AppMinV { get; set; } = 0.5f;
    public float AppMaxV { get; set; } = 4.5f;

    /// <summary>
    /// Adapt settings carry no unit in code; the Learn and Forget values look like seconds by name
    /// only.
    /// </summary>
    public float AdaptLearnS { get; set; } = 300f;
    public float AdaptForgetS { get; set; } = 2400f;
    public float AdaptRocDead { get; set; } = 10f;
    public float AdaptRocMax { get; set; } = 80f;

    // ---- Hellcat additions ----
    public bool AuxEdgeFalling { get; set; }
    public float Kp { get; set; }
    public float Ki { get; set; }
    public float Kd { get; set; }
    public float SpringFfOpenPct { get; set; }
    public float SpringFfClosedPct { get; set; }
    public bool AdaptFreeze { get; set; }
    public bool AdaptOnlyOnAdaptive { get; set; }
    public bool InvertMotorDir { get; set; }

    // ---- Mechanical: per-profile named settings ----

    /// <summary>
    /// Mechanical named settings keyed by setting name. Omitted from the
    /// JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, float>? MechSettings { get; set; }

    /// <summary>
    /// Overwrites any existing file at the path.
    /// </summary>
    public void Save(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOpts));

    public static TuningProfile Load(string path)
    {
        // A JSON body of literal null deserializes to null and is turned into this exception;
        // malformed JSON throws from the serializer instead.
        var p = JsonSerializer.Deserialize<TuningProfile>(File.ReadAllText(path), JsonOpts)
                ?? throw new InvalidDataException("Empty tuning profile.");
        if (p.FormatVersion != 1)
            throw new InvalidDataException($"Unsupported profile version {p.FormatVersion}.");
        return p;
    }

    /// <summary>
    /// Never makes every property serialize, nulls included; the per-property WhenWritingNull
    /// attributes override it, so only Product, LeastOpenPct and MechSettings are dropped when
    /// null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}
