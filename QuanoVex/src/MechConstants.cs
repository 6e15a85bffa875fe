using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuanoVex
{
    /// <summary>
    /// Calibration constants shared with the firmware, plus the
    /// tenth-degree / count conversions used by the calibration window.
    /// </summary>
    public static class MechConstants
    {
        /// <summary>Encoder counts per revolution used by default.</summary>
        public const int DefaultCountsPerRev = 2184;

        /// <summary>Bounds and default of the calibration session timeout, in seconds.</summary>
        public const int CalTimeoutMinS = 30, CalTimeoutMaxS = 180, CalTimeoutDefaultS = 180;

        /// <summary>Cool-off the firmware enforces after a start-refusal (CD n). The HMI disables
        /// the pedal + shows a countdown for this long.</summary>
        public const int CalCooldownS = 20;

        /// <summary>Default lower edge of the calibration window, in degrees.</summary>
        public const float CalMinDegDefault = 1.1f;

        /// <summary>Default upper edge of the calibration window, in degrees.</summary>
        public const float CalMaxDegDefault = 2.5f;

        /// <summary>Default blade travel, in degrees.</summary>
        public const float BladeTravelDegDefault = 82.4f;

        /// <summary>Default close margin, in counts.</summary>
        public const int CloseMarginCountsDefault = 10;

        /// <summary>Console silence after which a session ends (result HOSTTO).</summary>
        public const int CalHostTimeoutMs = 10000;

        /// <summary>Pedal percentage treated as pressed before a calibration start.</summary>
        public const float CalPedalEnterPct = 5.0f;

        /// <summary>Run current cap carried on the wire in 0.1 A steps.</summary>
        public const float LegacyRunI2tMax = 25.0f;

        /// <summary>Half-up tenth-degree to count conversion at the default CPR,
        /// in int64 so the product never overflows.</summary>
        public static int Deg10ToCounts(int deg10)
            => (int)((deg10 * (long)DefaultCountsPerRev + 1800L) / 3600L);

        /// <summary>Degrees to whole count, rounded half-up to a tenth first.</summary>
        public static int DegSettingToCounts(float deg)
            // Degrees are snapped to tenths first, so 1.1f becomes 11 → 7 counts and 2.5f
            // becomes 25 → (54600 + 1800) / 3600 = 15 counts.
            => Deg10ToCounts((int)MathF.Floor(deg * 10f + 0.5f));

        /// <summary>Count → degrees (pair of <see cref="DegSettingToCounts"/>).</summary>
        public static float CountsToDeg(float counts, int cpr = DefaultCountsPerRev)
            // A non-positive cpr returns 0 instead of dividing by zero. 7 counts at 2184 CPR
            // is about 1.154°.
            => cpr <= 0 ? 0f : counts * 360f / cpr;
    }

    /// <summary>
    /// Calibration status parsed from a <c>CAL:</c> line: space-separated
    /// <c>KEY:value</c> tokens, case-insensitive keys, unknown keys ignored.
    /// </summary>
    public sealed record MechCalStatus(MechCalState State, string StateText,
        char Source, float OpenDeg, int OpenCounts, int Seat,
        float MinDeg, float MaxDeg, float HoldDutyPct, int SecondsLeft,
        string Result, float? LastDeg, int? CooldownS = null,
        bool HasCounts = true)
    {
        /// <summary>Wire state text → enum; anything unrecognised is Unknown.</summary>
        public static MechCalState ParseState(string s)
        {
            // Null becomes empty and matching ignores surrounding spaces and case, so " hold"
            // still maps to Hold.
            switch ((s ?? "").Trim().ToUpperInvariant())
            {
                case "OFF": return MechCalState.Off;
                case "ARM": return MechCalState.Arm;
                case "BLOCKED": return MechCalState.Blocked;
                case "SEAT": return MechCalState.Seat;
                case "HOLD": return MechCalState.Hold;
                case "DONE": return MechCalState.Done;
                case "TIMEOUT": return MechCalState.Timeout;
                case "ABORTED": return MechCalState.Aborted;
                default: return MechCalState.Unknown;
            }
        }

        /// <summary>Motor drawing current: SEAT or HOLD.</summary>
        public bool MotorOn => State is MechCalState.Seat or MechCalState.Hold;

        /// <summary>Every state except Unknown and OFF.</summary>
        public bool InSession => State is not (MechCalState.Unknown or MechCalState.Off);

        /// <summary>Session ended: DONE, TIMEOUT or ABORTED.</summary>
        public bool Finished => State is MechCalState.Done or MechCalState.Timeout or MechCalState.Aborted;

        /// <summary>
        /// Limits are turned into counts through the same tenth-degree rounding as the settings, so
        /// both sides of the comparison round alike.
        /// </summary>
        public int MinCounts => MechConstants.DegSettingToCounts(MinDeg);

        public int MaxCounts => MechConstants.DegSettingToCounts(MaxDeg);

        /// <summary>Window classification, by counts when the line carried them, else by degrees.</summary>
        public MechCalWindow Window
        {
            get
            {
                // The counts path is used only when the line actually had a CNT key; otherwise
                // OpenCounts would be a default 0 and always read NotOpen.
                if (HasCounts) return ClassifyCounts(OpenCounts, MinCounts, MaxCounts);
                // In the degree path both edges are inclusive, matching ClassifyCounts.
                if (OpenDeg < MinDeg) return MechCalWindow.NotOpen;
                return OpenDeg > MaxDeg ? MechCalWindow.TooFar : MechCalWindow.InWindow;
            }
        }

        /// <summary>Classification for a pre-measured count axis.</summary>
        public static MechCalWindow ClassifyCounts(int counts, int minCounts, int maxCounts)
        {
            if (counts < minCounts) return MechCalWindow.NotOpen;
            // Both edges are inside the window, so counts == minCounts and counts == maxCounts are
            // InWindow.
            return counts <= maxCounts ? MechCalWindow.InWindow : MechCalWindow.TooFar;
        }

        /// <summary>Parse a <c>CAL:</c> status line; null when it is not one.</summary>
        public static MechCalStatus TryParse(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            line = line.Trim();
            if (!line.StartsWith("CAL:", StringComparison.OrdinalIgnoreCase)) return null;

            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The leading "CAL:STATE" token parses like any other pair, giving the CAL key. A
            // repeated key keeps its last value.
            foreach (string token in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = token.IndexOf(':');
                // colon > 0 drops tokens with no colon or an empty key. Values may themselves
                // contain colons, since only the first colon splits.
                if (colon > 0) map[token.Substring(0, colon)] = token.Substring(colon + 1);
            }
            if (!map.TryGetValue("CAL", out string state)) return null;

            var inv = CultureInfo.InvariantCulture;
            // A missing or malformed number reads as 0, so a bad field cannot fail the whole line.
            float F(string key) =>
                map.TryGetValue(key, out string s) && float.TryParse(s, NumberStyles.Float, inv, out float f) ? f : 0f;
            int I(string key) =>
                map.TryGetValue(key, out string s) && int.TryParse(s, NumberStyles.Integer, inv, out int i) ? i : 0;

            string src = map.TryGetValue("SRC", out string srcText) ? srcText : "-";
            // A missing or negative LAST both end up as a null LastDeg.
            float last = map.ContainsKey("LAST") ? F("LAST") : -1f;
            // CD is null when absent and clamped to at least 0 when present, so a negative
            // countdown never shows.
            int? cooldown = map.ContainsKey("CD") ? Math.Max(0, I("CD")) : null;
            float? lastDeg = last < 0f ? null : last;

            return new MechCalStatus(ParseState(state), state,
                src.Length > 0 ? src[0] : '-',
                F("OPEN"), I("CNT"), I("SEAT"), F("MIN"), F("MAX"), F("DUTY"), I("T"),
                map.TryGetValue("RES", out string res) ? res : "",
                lastDeg, cooldown, map.ContainsKey("CNT"));
        }

        /// <summary>Readable text for a session result code.</summary>
        public static string ResultText(string res)
        {
            // Unlike ParseState, no trim is applied, so padded codes fall through to the default.
            switch ((res ?? "").ToUpperInvariant())
            {
                case "NONE": return "No calibration in this power cycle";
                case "RUN": return "In progress";
                case "OK": return "Calibrated";
                case "PEDAL": return "Aborted: pedal pressed";
                case "NOSEAT": return "Aborted: blade did not seat (jammed or far from the closed stop)";
                case "TIMEOUT": return "Timed out: session limit reached";
                case "HOSTTO": return "Ended: console stopped talking for 10 s";
                case "ABORT": return "Cancelled";
                // Unknown codes are shown as received so a new firmware result still reads as
                // something.
                default: return res ?? "";
            }
        }
    }
}
