using System;
using System.Collections.Generic;
using System.Linq;
using QuanoVex;

namespace SELRIVANConsole.Logging.Models;

/// <summary>
/// One loaded log file: its metadata and its rows.
/// </summary>
public sealed class LogSession
{
    public required string FilePath { get; init; }
    public required string FileName { get; init; }
    public required IReadOnlyList<LogSample> Samples { get; init; }

    /// <summary>Which product's columns this file carries — drives the
    /// column mapping and the channel list.</summary>
    public SelrivanProduct Product { get; init; } = SelrivanProduct.Hellcat;

    // Derived from the samples themselves.
    public DateTimeOffset? StartTime => Samples.Count > 0 ? Samples[0].Timestamp : null;
    /// <summary>
    /// Null only when the file has no rows. Otherwise it is the last row's stamp, not the largest
    /// one.
    /// </summary>
    public DateTimeOffset? EndTime => Samples.Count > 0 ? Samples[^1].Timestamp : null;
    /// <summary>
    /// Measured on ElapsedS, not Timestamp, and 0 for both empty and single-row logs. For example,
    /// ElapsedS running from 2.5 to 62.5 gives 60.
    /// </summary>
    public double DurationS => Samples.Count > 0 ? Samples[^1].ElapsedS - Samples[0].ElapsedS : 0;
    public int SampleCount => Samples.Count;
}
