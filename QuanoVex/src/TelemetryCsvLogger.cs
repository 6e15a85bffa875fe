using System.Globalization;

namespace QuanoVex;

/// <summary>
/// Records decoded telemetry samples into memory while "Session Control" is running and can
/// save the buffer to a CSV file on demand. Not rotated or capped: the buffer grows for the
/// length of the session and is cleared only when a new session starts, and consumers read it
/// back through <see cref="SaveAs(string)"/> / <see cref="SaveAs(string, SelrivanProduct)"/>.
/// </summary>
public sealed class TelemetryCsvLogger
{
    private readonly object _gate = new();
    private readonly List<TelemetrySnapshot> _samples = [];
    private DateTimeOffset? _sessionStart;
    private bool _recording;

    public bool IsRecording { get { lock (_gate) return _recording; } }

    public int SampleCount { get { lock (_gate) return _samples.Count; } }

    /// <summary>
    /// True while this logger holds buffered telemetry. Use this to ask the operator before
    /// clearing or replacing the log from another action: <see cref="Start"/> clears the buffer,
    /// while <see cref="Stop"/> keeps it so it can be saved after recording ends.
    /// </summary>
    public bool HasUnsavedData { get { lock (_gate) return _samples.Count > 0; } }

    public DateTimeOffset? SessionStart { get { lock (_gate) return _sessionStart; } }

    public void Start()
    {
        lock (_gate)
        {
            _samples.Clear();
            // This is local time with its offset; rows are written in UTC.
            _sessionStart = DateTimeOffset.Now;
            _recording = true;
        }
    }

    public void Stop()
    {
        lock (_gate) _recording = false;
    }

    public void Append(TelemetrySnapshot snapshot)
    {
        lock (_gate)
        {
            // Samples arriving while stopped are dropped, not queued.
            if (!_recording) return;
            _samples.Add(snapshot);
        }
    }

    public void SaveAs(string path) => SaveAs(path, SelrivanProduct.Hellcat);

    /// <summary>
    /// Only Mechanical gets its own format; every other product is written with the Hellcat
    /// columns.
    /// </summary>
    public void SaveAs(string path, SelrivanProduct product)
    {
        if (product == SelrivanProduct.Mechanical) { SaveMech(path); return; }
        List<TelemetrySnapshot> snapshot;
        // Formatting and the file write work on a copy, outside the lock, so Append is not blocked
        // by a slow save.
        lock (_gate) snapshot = [.. _samples];
        var sb = new System.Text.StringBuilder();
        // Sixteen fields. The Append chain below must emit exactly these, in this order.
        sb.AppendLine("utc,mode,app_pct,desired_open,actual_open,error,duty,dir,p,i,d,rotary,score,open_v,close_v,fault");
        var culture = CultureInfo.InvariantCulture;
        foreach (var s in snapshot)
        {
            // The round-trip "o" format keeps full precision and the Z suffix.
            sb.Append(s.Timestamp.UtcDateTime.ToString("o", culture)).Append(',')
              .Append(TelemetrySnapshot.ModeDisplayName(s.Mode, s.Rotary)).Append(',')
              .Append(s.AppPct.ToString("0.###", culture)).Append(',')
              .Append(s.DesiredOpenPct.ToString("0.###", culture)).Append(',')
              .Append(s.ActualOpenPct.ToString("0.###", culture)).Append(',')
              .Append(s.ErrorPct.ToString("0.###", culture)).Append(',')
              .Append(s.DutyPct.ToString("0.###", culture)).Append(',')
              .Append(s.Dir).Append(',')
              .Append(s.P.ToString("0.###", culture)).Append(',')
              .Append(s.I.ToString("0.###", culture)).Append(',')
              .Append(s.D.ToString("0.###", culture)).Append(',')
              .Append(s.Rotary).Append(',')
              .Append(s.Score.ToString("0.###", culture)).Append(',')
              .Append(s.OpenVolts.ToString("0.###", culture)).Append(',')
              .Append(s.CloseVolts.ToString("0.###", culture)).Append(',')
              .Append(s.Fault).AppendLine();
        }
        // Overwrites any existing file at path.
        File.WriteAllText(path, sb.ToString());
    }

    /// <summary>The MECH CSV column set. <c>Fault</c> is last by deliberate convention. heat_pct is a
    /// discontinued heat-model column (removed in 6.4.0), written ONLY when a sample actually carried it,
    /// so post-6.2.0 exports are unaffected.</summary>
    public const string MechCsvHeader = "utc,mode,app_pct,desired_open,actual_open,error,duty,dir,p,i,d,rotary,score,enc,min,blade_deg,app_v,cal,cal_open_deg,cal_t_s,fault";
    public const string MechCsvHeaderLegacyHeat = "utc,mode,app_pct,desired_open,actual_open,error,duty,dir,p,i,d,rotary,score,enc,min,blade_deg,app_v,heat_pct,cal,cal_open_deg,cal_t_s,fault";

    private void SaveMech(string path)
    {
        List<TelemetrySnapshot> snapshot;
        lock (_gate) snapshot = [.. _samples];
        var sb = new System.Text.StringBuilder();
        // The heat column is chosen once for the whole file. One sample carrying HeatPct adds the
        // column to every row, and rows without it leave the field empty.
        var heat = snapshot.Any(s => s.HeatPct != null); // legacy heat column only when samples carried it
        sb.AppendLine(heat ? MechCsvHeaderLegacyHeat : MechCsvHeader);
        var culture = CultureInfo.InvariantCulture;
        foreach (var s in snapshot)
        {
            sb.Append(s.Timestamp.UtcDateTime.ToString("o", culture)).Append(',')
              .Append(TelemetrySnapshot.ModeDisplayName(s.Mode, s.Rotary, SelrivanProduct.Mechanical, s.CalState)).Append(',')
              .Append(s.AppPct.ToString("0.###", culture)).Append(',')
              .Append(s.DesiredOpenPct.ToString("0.###", culture)).Append(',')
              .Append(s.ActualOpenPct.ToString("0.###", culture)).Append(',')
              .Append(s.ErrorPct.ToString("0.###", culture)).Append(',')
              .Append(s.DutyPct.ToString("0.###", culture)).Append(',')
              .Append(s.Dir).Append(',')
              .Append(s.P.ToString("0.###", culture)).Append(',')
              .Append(s.I.ToString("0.###", culture)).Append(',')
              .Append(s.D.ToString("0.###", culture)).Append(',')
              .Append(s.Rotary).Append(',')
              .Append(s.Score.ToString("0.###", culture)).Append(',')
              .Append(s.Enc?.ToString(culture) ?? "").Append(',')
              .Append(s.MinPos?.ToString(culture) ?? "").Append(',')
              .Append(Fmt(MechLiveState.BladeDeg(s), culture)).Append(',')
              .Append(Fmt(s.AppVolts, culture)).Append(',');
            // This must sit between app_v and cal to line up with MechCsvHeaderLegacyHeat.
            if (heat) sb.Append(Fmt(s.HeatPct, culture)).Append(',');
            sb.Append(s.CalState ?? "").Append(',')
              .Append(Fmt(s.CalOpenDeg, culture)).Append(',')
              .Append(s.CalSecondsLeft?.ToString(culture) ?? "").Append(',')
              .Append(s.Fault).AppendLine();
        }
        File.WriteAllText(path, sb.ToString());
    }

    /// <summary>
    /// Null becomes an empty field. Otherwise up to three decimals with no trailing zeros: 1.23456
    /// gives "1.235", and 2 gives "2".
    /// </summary>
    internal static string Fmt(float? v, CultureInfo c) => v is { } x ? x.ToString("0.###", c) : "";
}
