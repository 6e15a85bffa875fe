/*
 * Reads a CSV log into a LogSession by mapping header names to column indices without regard to
 * case, then turning each usable data row into a LogSample. Each field is looked up under one or
 * more alternative header names. Numbers are parsed with the invariant culture: most fields fall
 * back to 0, while GetOpt fields become NaN when their header is absent. When Elapsed_s is missing
 * or zero, elapsed time is taken from the first row's timestamp. InvalidDataException is thrown
 * when the file has no line after the header or no row produces a sample.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SELRIVANConsole.Logging.Models;
using QuanoVex;

namespace SELRIVANConsole.Logging.Services
{
    /// <summary>
    /// Parses an SELRIVAN CSV log into a flat list of samples. Header-driven: column
    /// order does not matter; missing optional columns produce <c>double.NaN</c>
    /// for that channel.
    /// </summary>
    public static class CsvLogLoader
    {
        public static LogSession Load(string path)
        {
            string[] lines = File.ReadAllLines(path);
            if (lines.Length < 2)
                throw new InvalidDataException("File has no data rows.");

            string[] headers = SplitCsvLine(lines[0]);
            // The dictionary ignores case, so spellings such as "Mode" and "mode" resolve to the
            // same column. If a header repeats, its last index wins.
            var col = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < headers.Length; i++)
                col[headers[i].Trim()] = i;

            // The product is detected from the raw header cells only, before any row is read.
            var product = ProductLayout.ProductFromCsvHeader(headers);

            var samples = new List<LogSample>(Math.Max(0, lines.Length - 1));
            var inv = CultureInfo.InvariantCulture;
            DateTimeOffset? first = null;

            // Local helpers for column lookup by header name.
            string Get(string[] names, string[] cells)
            {
                // Names are tried in order. A matching column past the end of a short row is
                // skipped, and "" is returned when no name fits.
                foreach (string n in names)
                    if (col.TryGetValue(n, out int i) && i < cells.Length)
                        return cells[i].Trim().Trim('"');
                return "";
            }
            double GetD(string[] names, string[] cells)
            {
                string s = Get(names, cells);
                // An empty or unparsable value gives 0, the same result as a missing column.
                if (string.IsNullOrEmpty(s)) return 0;
                return double.TryParse(s, NumberStyles.Float, inv, out double d) ? d : 0;
            }
            double GetOpt(string name, string[] cells)
            {
                string s = Get(new[] { name }, cells);
                // NaN appears only when the header is absent. A present column with an empty or
                // unparsable cell gives 0.
                if (!col.ContainsKey(name)) return double.NaN;
                return string.IsNullOrEmpty(s) || !double.TryParse(s, NumberStyles.Float, inv, out double d) ? 0 : d;
            }

            // Starting at 1 skips the header row.
            for (int li = 1; li < lines.Length; li++)
            {
                string raw = lines[li].Trim();
                if (raw.Length == 0) continue;
                string[] cells = SplitCsvLine(raw);
                // Rows with fewer than two cells are dropped without error.
                if (cells.Length < 2) continue;

                // Now is used only when no timestamp cell is found. Each failed TryParse sets ts
                // to its default, so text that neither culture can parse gives
                // DateTimeOffset.MinValue.
                DateTimeOffset ts = DateTimeOffset.Now;
                string tsRaw = Get(new[] { "Timestamp", "utc" }, cells);
                if (!string.IsNullOrEmpty(tsRaw) &&
                    !DateTimeOffset.TryParse(tsRaw, inv, DateTimeStyles.RoundtripKind, out ts))
                {
                    // The fallback uses the machine's culture and treats times without an offset
                    // as local time.
                    DateTimeOffset.TryParse(tsRaw, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out ts);
                }

                // The first parsed row's timestamp is the zero point for derived elapsed times.
                if (first is null)
                    first = ts;

                double elapsed = GetD(new[] { "Elapsed_s" }, cells);
                // For example, if the first row is at 12:00:00 and a later row at 12:00:02.5 has
                // no Elapsed_s, that row gets 2.5. Earlier timestamps are clamped to 0.
                if (elapsed == 0 && first is { } t0)
                    elapsed = Math.Max(0, (ts - t0).TotalSeconds);

                // An empty Mode cell is shown as "—".
                samples.Add(new LogSample
                {
                    Timestamp      = ts,
                    ElapsedS       = elapsed,
                    Mode           = string.IsNullOrEmpty(Get(new[] { "Mode", "mode" }, cells)) ? "—" : Get(new[] { "Mode", "mode" }, cells),
                    AppPct         = GetD(new[] { "APP_pct", "app_pct" }, cells),
                    DesiredOpenPct = GetD(new[] { "Des_open", "desired_open" }, cells),
                    ActualOpenPct  = GetD(new[] { "Act_open", "actual_open" }, cells),
                    ErrorPct       = GetD(new[] { "Err_pct", "error" }, cells),
                    DutyPct        = GetD(new[] { "DC_pct", "duty" }, cells),
                    Dir            = GetD(new[] { "Dir", "dir" }, cells),
                    Rotary         = GetD(new[] { "Rotary", "rotary" }, cells),
                    Score          = GetD(new[] { "Score", "score" }, cells),
                    P              = GetD(new[] { "P", "p" }, cells),
                    I              = GetD(new[] { "I", "i" }, cells),
                    D              = GetD(new[] { "D", "d" }, cells),
                    OpenVolts      = GetD(new[] { "OpenV", "open_v" }, cells),
                    CloseVolts     = GetD(new[] { "CloseV", "close_v" }, cells),
                    Fault          = GetD(new[] { "Fault", "fault" }, cells),
                    Enc            = GetOpt("Enc", cells),
                    MinPos         = GetOpt("Min", cells),
                    BladeDeg       = GetOpt("Blade_deg", cells),
                    AppVolts       = GetOpt("AppV", cells),
                    HeatPct        = GetOpt("Heat_pct", cells),
                    Derate         = GetOpt("Derate", cells),
                    CalState       = Get(new[] { "Cal" }, cells),
                    CalOpenDeg     = GetOpt("CalOpen_deg", cells),
                    CalT           = GetOpt("CalT_s", cells),
                });
            }

            // This is reached when every data row was blank or had fewer than two cells.
            if (samples.Count == 0)
                throw new InvalidDataException("No valid samples found in CSV.");

            // GetFullPath resolves a relative path against the current directory.
            return new LogSession
            {
                FilePath = Path.GetFullPath(path),
                FileName = Path.GetFileName(path),
                Samples  = samples,
                Product  = product
            };
        }

        /// <summary>Splits one CSV line honoring double-quoted cells (with "" escapes).</summary>
        private static string[] SplitCsvLine(string line)
        {
            // The final Add always runs, so the result has at least one cell; for example, ""
            // gives [""].
            List<string>? cells = null;
            StringBuilder cell = new StringBuilder(line.Length);
            bool inQuote = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuote)
                {
                    if (c == '"')
                    {
                        // A doubled quote inside a quoted section adds one literal quote, so
                        // "a""b",c splits into a"b and c.
                        if (i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                        else inQuote = false;
                    }
                    else cell.Append(c);
                    // Inside quotes every character except a quote is literal, including commas.
                    continue;
                }
                // An opening quote is not stored and can begin anywhere in a cell. A comma outside
                // quotes ends the current cell.
                if (c == '"')
                {
                    inQuote = true;
                }
                else if (c == ',')
                {
                    (cells ??= new List<string>()).Add(cell.ToString());
                    cell.Clear();
                }
                else cell.Append(c);
            }
            (cells ??= new List<string>()).Add(cell.ToString());
            return cells.ToArray();
        }
    }
}
