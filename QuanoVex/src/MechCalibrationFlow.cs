/*
 * Drives a calibration session on a unit through a SelrivanController. It reads the unit's CAL
 * settings, starts, polls, confirms, aborts or exits the session, and turns the unit's replies
 * into short reason words and then user text. Start may switch CALAUTO to 0 and record the value
 * to put back in _restoreCalAuto. RestoreFinishMode writes that value back and is called from a
 * refused Start, from Exit and from Save. Poll feeds each status it reads to Cooldown, and
 * LastError holds the most recent reason word.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuanoVex
{
    public sealed class MechCalibrationFlow
    {
        private readonly SelrivanController _c;
        /// <summary>
        /// Non-null while Start has switched CALAUTO to console-confirm and it has not yet been
        /// written back. While it is set, LoadSettings leaves UnitAutoFinish alone.
        /// </summary>
        private float? _restoreCalAuto;

        public float CalTimeoutS { get; private set; } = MechConstants.CalTimeoutDefaultS;
        public float CalMinDeg { get; private set; } = MechConstants.CalMinDegDefault;
        public float CalMaxDeg { get; private set; } = MechConstants.CalMaxDegDefault;
        public bool UnitAutoFinish { get; private set; } = true;

        public MechCalCooldown Cooldown { get; } = new MechCalCooldown();

        public MechCalibrationFlow(SelrivanController controller)
        {
            _c = controller;
        }

        public string? LastError { get; private set; }

        /// <summary>
        /// Keys missing from the reply keep their current values. The method returns false, and
        /// sets LastError, only when the read gives null.
        /// </summary>
        public bool LoadSettings()
        {
            Dictionary<string, float>? cal = _c.ReadCal();
            if (cal == null)
            {
                LastError = "Couldn't read settings (C?)";
                return false;
            }

            if (cal.TryGetValue("CALTO", out float to))
                CalTimeoutS = to;
            if (cal.TryGetValue("CALMIN", out float min))
                CalMinDeg = min;
            if (cal.TryGetValue("CALMAX", out float max))
                CalMaxDeg = max;
            // While a restore is pending the unit reports the temporary 0, which would otherwise
            // flip UnitAutoFinish to false and stop the next Start from saving and restoring the
            // mode.
            if (cal.TryGetValue("CALAUTO", out float auto) && _restoreCalAuto == null)
                UnitAutoFinish = auto >= 0.5f;
            return true;
        }

        /// <summary>Seconds the unit wants to cool down, after the last
        /// refused start. Null when the refusal was not a cooldown, or when
        /// the reply carried no countdown.</summary>
        public int? LastCooldownRefusalS { get; private set; }

        public bool SetTimeout(int seconds)
        {
            // The clamped value is what is written and stored, and CalTimeoutS changes only if the
            // write succeeds.
            seconds = Math.Clamp(seconds, MechConstants.CalTimeoutMinS, MechConstants.CalTimeoutMaxS);
            bool ok = _c.WriteCalKey("CALTO", seconds);
            if (ok)
                CalTimeoutS = seconds;
            return ok;
        }

        public MechCalStatus? Poll()
        {
            MechCalStatus? st = _c.ReadCalStatus(1000);
            if (st != null)
            {
                // Zero or negative angles in a status leave the known limits unchanged.
                if (st.MinDeg > 0f) CalMinDeg = st.MinDeg;
                if (st.MaxDeg > 0f) CalMaxDeg = st.MaxDeg;
                // The cast truncates, so a timeout of 30.7 is passed as 30.
                Cooldown.Observe(st, (int)CalTimeoutS, DateTimeOffset.UtcNow);
            }
            return st;
        }

        public string? Start()
        {
            LastError = null;
            LastCooldownRefusalS = null;

            if (!LoadSettings())
                return LastError;

            // The value recorded to restore is always 1, whatever CALAUTO read as, as long as it
            // was at least 0.5.
            if (UnitAutoFinish)
            {
                if (!_c.WriteCalKey("CALAUTO", 0f))
                    return LastError = "Couldn't select console-confirm (CWCALAUTO)";
                _restoreCalAuto = 1f;
            }

            string? reply = _c.Command("CAL:START", 2000);
            // Any reply beginning with OK, in any case, counts as a start. CALAUTO then stays 0
            // until Exit or Save restores it.
            if (reply != null && reply.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
                return null;

            // A refusal or missing reply puts the finish mode back before the reason is returned,
            // so a failed start leaves no change on the unit.
            RestoreFinishMode();
            int? cooldown = MechCalCooldown.ParseRefusalSeconds(reply);
            if (cooldown is int s)
            {
                LastCooldownRefusalS = s;
                Cooldown.ObserveRefusal(s, DateTimeOffset.UtcNow);
            }

            return LastError = ErrorReason(reply);
        }

        public string? ConfirmDone(MechCalStatus current)
        {
            LastError = null;
            // The checks run in this order, so a status that is not Hold reports STATE even if its
            // window is also wrong.
            if (current.State != MechCalState.Hold)
                return LastError = "STATE";
            if (current.Window == MechCalWindow.NotOpen)
                return LastError = "NOTOPEN";
            if (current.Window == MechCalWindow.TooFar)
                return LastError = "TOOFAR";

            string? reply = _c.Command("CAL:DONE", 2000);
            if (reply == null || !reply.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
                return LastError = ErrorReason(reply);
            return null;
        }

        public string? Abort()
        {
            // Unlike Exit, Abort neither restores the finish mode nor clears LastError on success.
            string? reply = _c.Command("CAL:ABORT", 2000);
            if (reply == null || !reply.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
                return LastError = ErrorReason(reply);
            return null;
        }

        public string? Exit()
        {
            string? reply = _c.Command("CAL:EXIT", 2000);
            // The restore runs whatever the reply, including no reply at all.
            RestoreFinishMode();
            if (reply != null && reply.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
                return null;
            // A reply containing STATE anywhere is treated the same as OK.
            if (reply != null && reply.Contains("STATE", StringComparison.OrdinalIgnoreCase))
                return null;
            return LastError = ErrorReason(reply);
        }

        /// <summary>
        /// Saves the unit's settings and, if the finish mode was changed
        /// for the calibration, puts it back before the save, so a
        /// restart does not leave console-confirm enabled.
        /// </summary>
        public bool Save()
        {
            RestoreFinishMode();
            return _c.SaveSettings();
        }

        /// <summary>
        /// Puts CALAUTO back to what it was before the calibration. Called
        /// from Save, Exit and a refused start.
        /// </summary>
        public void RestoreFinishMode()
        {
            // If the write fails, the value is kept, so a later call from Exit or Save tries
            // again.
            if (_restoreCalAuto is float v)
            {
                if (_c.WriteCalKey("CALAUTO", v))
                    _restoreCalAuto = null;
            }
        }

        /// <summary>
        /// Null or "" gives "TIMEOUT". "ERR: PEDAL " gives "PEDAL". "ERR:COOLDOWN:20" gives
        /// "COOLDOWN". Only a leading "ERR:" is stripped; any other reply is returned trimmed.
        /// </summary>
        public static string ErrorReason(string? reply)
        {
            if (string.IsNullOrEmpty(reply))
                return "TIMEOUT";
            string body = reply.StartsWith("ERR:", StringComparison.OrdinalIgnoreCase)
                ? reply.Substring(4).Trim()
                : reply.Trim();
            if (body.StartsWith("COOLDOWN:", StringComparison.OrdinalIgnoreCase))
                return "COOLDOWN";
            return body;
        }

        /// <summary>
        /// A cooldown refusal names its own wait: surface the seconds the
        /// unit sent rather than the reason word.
        /// </summary>
        public static string ErrorText(string? reason, int? cooldownS)
        {
            // This applies only when both the seconds are known and the reason is COOLDOWN.
            // Otherwise the fixed text for the reason is used.
            if (cooldownS is int s && string.Equals(reason, "COOLDOWN", StringComparison.OrdinalIgnoreCase))
                return string.Create(
                    CultureInfo.InvariantCulture,
                    $"Cooldown: the last session reached the time limit. Wait {s} s, then start again.");
            return ErrorText(reason);
        }

        public static string ErrorText(string? reason)
        {
            // Upper-casing makes the match case-insensitive. An unknown reason is returned
            // unchanged and null becomes "".
            switch ((reason ?? "").ToUpperInvariant())
            {
                case "NOTHOMED":
                    return "The unit is not homed yet. Wait for homing to finish (or press Re-home) and try again.";
                case "FAULT":
                    return "A fault is active. Fix it (see Overview) and re-home before calibrating.";
                case "COOLDOWN":
                    return "Cooldown: the last session reached the time limit. Wait for the cooldown (20 s on firmware 1.0.2), then start again.";
                case "PEDAL":
                    return "Release the pedal (below 5 %).";
                case "BUSY":
                    return "A calibration session is already running (rotary on 12?).";
                case "STATE":
                    return "Not holding: Done is only valid while the blade is held (HOLD).";
                case "NOTOPEN":
                    return "The blade is not open enough yet: keep turning the set screw in.";
                case "TOOFAR":
                    return "The blade is open too far: back the set screw out into the window.";
                case "CAL":
                    return "Not allowed during calibration.";
                case "NEEDS_AUTH2":
                    return "The unit did not accept the console (AUTH2).";
                case "TIMEOUT":
                    return "No reply from the unit.";
                default:
                    return reason ?? "";
            }
        }
    }
}
