/*
 * Turns a list of log samples into a CSV file, using one of two column layouts chosen by product.
 * Write picks the layout. Each writer builds the whole text in a StringBuilder, with a header row
 * first and then one row per sample, and saves it in a single call as UTF-8 without a byte-order
 * mark. Numbers go through F and text cells through CsvEscape, so every row uses the same number
 * and quoting format.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using QuanoVex;
using SELRIVANConsole.Logging.Models;

namespace SELRIVANConsole.Logging.Services;

public static class LogCsvWriter
{
    public static void Write(string path, IReadOnlyList<LogSample> samples, SelrivanProduct product)
    {
        // Any product other than Mechanical gets the Hellcat layout.
        if (product == SelrivanProduct.Mechanical) WriteMech(path, samples);
        else                                       WriteHellcat(path, samples);
    }

    public static void WriteHellcat(string path, IReadOnlyList<LogSample> samples)
    {
        var ic = CultureInfo.InvariantCulture;
        // This is only a capacity hint of about 160 characters per row plus 256 for the header, so
        // 1000 samples reserve 160256 characters. The builder grows if rows run longer.
        var sb = new StringBuilder(samples.Count * 160 + 256);

        // These 17 names must stay in the same order as the 17 cells appended per row below, or
        // values land under the wrong header.
        sb.AppendLine(string.Join(",", new[]
        {
            "Timestamp", "Elapsed_s", "Mode", "APP_pct", "Des_open", "Act_open", "Err_pct",
            "DC_pct", "Dir", "Rotary", "Score", "P", "I", "D", "OpenV", "CloseV", "Fault"
        }));

        foreach (var sample in samples)
        {
            // The round-trip "o" format keeps full time precision and the offset or kind,
            // independent of the machine's culture.
            sb.Append(sample.Timestamp.ToString("o", ic)).Append(',');
            sb.Append(sample.ElapsedS.ToString("0.000", ic)).Append(',');
            sb.Append(CsvEscape(sample.Mode)).Append(',');
            sb.Append(F(sample.AppPct)).Append(',');
            sb.Append(F(sample.DesiredOpenPct)).Append(',');
            sb.Append(F(sample.ActualOpenPct)).Append(',');
            sb.Append(F(sample.ErrorPct)).Append(',');
            sb.Append(F(sample.DutyPct)).Append(',');
            sb.Append(F(sample.Dir)).Append(',');
            sb.Append(F(sample.Rotary)).Append(',');
            sb.Append(F(sample.Score)).Append(',');
            sb.Append(F(sample.P)).Append(',');
            sb.Append(F(sample.I)).Append(',');
            sb.Append(F(sample.D)).Append(',');
            sb.Append(F(sample.OpenVolts)).Append(',');
            sb.Append(F(sample.CloseVolts)).Append(',');
            // The last cell has no trailing comma, so the row keeps 17 fields.
            sb.Append(F(sample.Fault));
            sb.AppendLine();
        }

        // This replaces any existing file at the path; I/O errors are not caught here.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    public static void WriteMech(string path, IReadOnlyList<LogSample> samples)
    {
        var ic = CultureInfo.InvariantCulture;
        var sb = new StringBuilder(samples.Count * 200 + 256);

        // The HeatPct column is included only when at least one sample
        // carries a finite HeatPct.
        bool hasHeatPct = samples.Any(x => !double.IsNaN(x.HeatPct));
        // The per-row appends below must follow the order of this column list.
        var cols = ProductLayout.MechCsvColumnsFor(hasHeatPct);
        sb.AppendLine(string.Join(",", cols));

        foreach (var sample in samples)
        {
            sb.Append(sample.Timestamp.ToString("o", ic)).Append(',');
            sb.Append(sample.ElapsedS.ToString("0.000", ic)).Append(',');
            sb.Append(CsvEscape(sample.Mode)).Append(',');
            sb.Append(F(sample.AppPct)).Append(',');
            sb.Append(F(sample.DesiredOpenPct)).Append(',');
            sb.Append(F(sample.ActualOpenPct)).Append(',');
            sb.Append(F(sample.ErrorPct)).Append(',');
            sb.Append(F(sample.DutyPct)).Append(',');
            sb.Append(F(sample.Dir)).Append(',');
            sb.Append(F(sample.Rotary)).Append(',');
            sb.Append(F(sample.Score)).Append(',');
            sb.Append(F(sample.P)).Append(',');
            sb.Append(F(sample.I)).Append(',');
            sb.Append(F(sample.D)).Append(',');
            sb.Append(F(sample.Enc)).Append(',');
            sb.Append(F(sample.MinPos)).Append(',');
            sb.Append(F(sample.BladeDeg)).Append(',');
            sb.Append(F(sample.AppVolts)).Append(',');
            // The cell is written only when the column exists, so each row matches the header; a
            // NaN sample writes "NaN", so it loads back as NaN and not as 0.
            if (hasHeatPct) sb.Append(F(sample.HeatPct)).Append(',');
            sb.Append(CsvEscape(sample.CalState)).Append(',');
            sb.Append(F(sample.CalOpenDeg)).Append(',');
            sb.Append(F(sample.CalT)).Append(',');
            sb.Append(F(sample.Fault));
            sb.AppendLine();
        }

        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// The format rounds to at most three decimals and drops trailing zeros: 12.34567 gives
    /// "12.346" and 5.0 gives "5". The invariant culture keeps the decimal point a dot, so it never
    /// collides with the comma separator.
    /// </summary>
    internal static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    internal static string CsvEscape(string value)
    {
        // A field is quoted when it holds a comma, quote or newline, and inner quotes are doubled:
        // a"b,c becomes "a""b,c". Other values pass through unchanged.
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        return value;
    }
}
