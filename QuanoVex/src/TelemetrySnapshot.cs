/*
 * Turns one line of rig telemetry into a snapshot and supplies the operator labels for its mode
 * and fault codes. TryParse splits the line into a case-insensitive key/value map and reads each
 * field by key. Required numbers fall back to 0 when their key is missing or unparseable, while
 * the Mechanical-only fields fall back to null. The product-aware label overloads handle
 * Mechanical cases first and pass everything else to the shared tables.
 */
namespace QuanoVex;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>One line of telemetry from the rig. Keys parsed by name, not position.
/// Mechanical firmware appends <c>Enc</c>, <c>Min</c>, <c>AppV</c>, and <c>Heat</c>;
/// missing keys stay null.</summary>
public readonly record struct TelemetrySnapshot(
    DateTimeOffset Timestamp,
    SelrivanMode Mode,
    float AppPct,
    float DesiredOpenPct,
    float ActualOpenPct,
    float ErrorPct,
    float DutyPct,
    int Dir,
    float P,
    float I,
    float D,
    int Rotary,
    float Score,
    float OpenVolts,
    float CloseVolts,
    int Fault,
    int? Enc = null,
    int? MinPos = null,
    float? AppVolts = null,
    float? HeatPct = null,
    string? CalState = null,
    float? CalOpenDeg = null,
    int? CalSecondsLeft = null)
{
    /// <summary>True when both Mechanical encoder fields are present.</summary>
    public bool HasMechFields => Enc.HasValue && MinPos.HasValue;

    /// <summary>Map single-letter mode tags to enum members.</summary>
    public static SelrivanMode ParseMode(string? s)
    {
        if (string.IsNullOrEmpty(s))
            return SelrivanMode.Unknown;

        // Only the first character is read, so "Race", "R" and "r" all give Race; any unlisted
        // letter gives Unknown.
        return s[0] switch
        {
            'N' or 'n' => SelrivanMode.NoBoost,
            'L' or 'l' => SelrivanMode.Limiter,
            'A' or 'a' => SelrivanMode.Adaptive,
            'S' or 's' => SelrivanMode.Street,
            'R' or 'r' => SelrivanMode.Race,
            'V' or 'v' => SelrivanMode.Valet,
            'C' or 'c' => SelrivanMode.Calibrate,
            'F' or 'f' => SelrivanMode.Fault,
            'O' or 'o' => SelrivanMode.Off,
            _ => SelrivanMode.Unknown,
        };
    }

    /// <summary>Short human label for a mode. In Limiter mode, rotary positions
    /// 2..7 are shown as Boost Limit 1..6.</summary>
    public static string ModeDisplayName(SelrivanMode m, int rotary = 0) => m switch
    {
        SelrivanMode.Limiter when rotary >= 2 && rotary <= 7 => $"Boost Limit {rotary - 1}",
        _ => m switch
        {
            SelrivanMode.NoBoost => "No boost",
            SelrivanMode.Limiter => "Boost limit",
            SelrivanMode.Adaptive => "Adaptive",
            SelrivanMode.Street => "Street",
            SelrivanMode.Race => "Race",
            SelrivanMode.Valet => "Valet",
            SelrivanMode.Calibrate => "Homing",
            SelrivanMode.Fault => "Fault",
            SelrivanMode.Off => "Off",
            _ => "—"
        }
    };

    /// <summary>Shared mode labels with product-specific Limiter (Blend) and Calibrate (Calibration).</summary>
    public static string ModeDisplayName(SelrivanMode m, int rotary, SelrivanProduct product,
        string? calState = null, bool? homed = null)
    {
        // Non-Mechanical products, including Unknown, get the shared labels unchanged.
        if (product != SelrivanProduct.Mechanical)
            return ModeDisplayName(m, rotary);

        if (m == SelrivanMode.Limiter)
        {
            // Rotary 4 gives "Blend 3/6", while rotary 0 or 8 gives plain "Blend".
            if (rotary < 2 || rotary > 7)
                return "Blend";
            // Rotary positions 2..7 map to blend steps 1..6.
            return $"Blend {rotary - 1}/6";
        }

        if (m == SelrivanMode.Calibrate)
        {
            // Any non-empty calibration state outranks the homed flag and the rotary position.
            if (!string.IsNullOrEmpty(calState))
                return "Calibration";
            // A null homed is not equal to false, so it falls through to the rotary check.
            if (homed == false)
                return "Homing";
            // Only rotary 12 changes the label here; every other position reads "Homing".
            if (rotary == 12)
                return "Position 12";
            return "Homing";
        }

        // Modes other than Limiter and Calibrate share the generic labels on Mechanical too.
        return ModeDisplayName(m, rotary);
    }

    /// <summary>Short product-specific fault label for operator UI.</summary>
    public static string FaultDisplayName(int fault, SelrivanProduct product) =>
        product == SelrivanProduct.Mechanical
            ? fault switch
            {
                0 => "None",
                1 => "Pedal fault",
                2 => "Encoder fault",
                3 => "Stuck blade",
                4 => "Homing failed",
                5 => "Thermal derate (legacy)",
                6 => "Calibration failed (pedal / no seat / timeout)",
                _ => $"Fault {fault}",
            }
            : FaultDisplayName(fault);

    /// <summary>
    /// Unknown codes read "Fault" with no number, unlike the Mechanical table, which shows "Fault
    /// 7" for code 7.
    /// </summary>
    public static string FaultDisplayName(int fault) => fault switch
    {
        0 => "None",
        1 => "Pedal fault",
        2 => "Valve fault",
        3 => "Stuck blade",
        4 => "Relearn",
        5 => "WOT hold",
        _ => "Fault"
    };

    /// <summary>Parse a single telemetry line; returns <c>null</c> for invalid lines.</summary>
    public static TelemetrySnapshot? TryParse(string? line)
    {
        // "M:" alone (length 2) is rejected, so a kept line needs at least four characters
        // beginning with "M:".
        if (string.IsNullOrEmpty(line) || line.Length < 4 || line[0] != 'M' || line[1] != ':')
            return null;

        try
        {
            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Repeated spaces produce no empty tokens, and a repeated key keeps its last value.
            foreach (var tok in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = tok.IndexOf(':');
                // Tokens with no colon (-1) or a leading colon (0) have no usable key and are
                // skipped.
                if (colon <= 0)
                    continue;
                // The split happens at the first colon only, so "a:b:c" stores key "a" with value
                // "b:c".
                kv[tok[..colon]] = tok[(colon + 1)..];
            }

            // The leading "M:S" token lands under key "M", so its value "S" becomes the mode; mTok
            // stays null if no such key exists.
            kv.TryGetValue("M", out var mTok);

            // Used for required fields: a missing or malformed value reads as 0, so "Act:abc"
            // yields ActualOpenPct 0.
            float F(Dictionary<string, string> m, string k)
            {
                if (!m.TryGetValue(k, out var s))
                    return 0f;
                return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;
            }

            // Unlike F, this keeps a missing or malformed value as null, so the snapshot can tell
            // an absent field apart from a real zero.
            float? NF(Dictionary<string, string> m, string k)
            {
                if (!m.TryGetValue(k, out var s))
                    return null;
                return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
            }

            int? NI(Dictionary<string, string> m, string k)
            {
                if (!m.TryGetValue(k, out var s))
                    return null;
                return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
            }

            // "Cal:" with an empty value is stored as null, the same as when no Cal token is
            // present.
            string? cal = kv.TryGetValue("Cal", out var calTok) && calTok.Length > 0 ? calTok : null;

            // The timestamp is the host's local time at parse time, not a value from the line;
            // "Map" feeds Rotary and "Min" feeds MinPos.
            return new TelemetrySnapshot(
                DateTimeOffset.Now,
                ParseMode(mTok ?? ""),
                F(kv, "APP"), F(kv, "Des"), F(kv, "Act"), F(kv, "Err"),
                F(kv, "DC"), IntOrZero(kv, "Dir"),
                F(kv, "P"), F(kv, "I"), F(kv, "D"),
                IntOrZero(kv, "Map"), F(kv, "Score"),
                F(kv, "OpenV"), F(kv, "CloseV"), IntOrZero(kv, "Fault"),
                Enc: NI(kv, "Enc"), MinPos: NI(kv, "Min"),
                AppVolts: NF(kv, "AppV"), HeatPct: NF(kv, "Heat"),
                CalState: cal, CalOpenDeg: NF(kv, "CalOpen"),
                CalSecondsLeft: NI(kv, "CalT"));
        }
        catch
        {
            // Any exception during parsing gives the same null as a rejected line, so callers
            // handle a single failure result.
            return null;
        }
    }

    /// <summary>
    /// Parses with the invariant culture, like NI, so a negative value reads the same on any host.
    /// </summary>
    internal static int IntOrZero(Dictionary<string, string> m, string k) =>
        m.TryGetValue(k, out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
}
