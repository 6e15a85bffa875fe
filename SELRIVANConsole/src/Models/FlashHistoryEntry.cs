using System;
using System.Text.Json;

namespace SELRIVANConsole.Models
{
    /// <summary>One row in firmware-flash history (timestamp, version, success).</summary>
    public sealed record FlashHistoryEntry(DateTimeOffset When, string VersionOrFile, bool Success);
}
