// Stand-in for the boost-controller module's firmware: application mode (telemetry, maps,
// settings, faults, AUTH2 and the Mechanical set-screw calibration session). Not the project's
// own code.

using System.Globalization;
using System.Security.Cryptography;
using QuanoVex;

namespace SelrivanDevice;

public sealed partial class Module
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const int MinPos = 1200;   // encoder counts at the closed stop

    private string _version = "";
    private bool _auth2Ok;
    private byte[]? _auth2Nonce;
    private readonly Dictionary<string, float[]> _maps = new();
    private readonly Dictionary<string, float> _settings = new(StringComparer.OrdinalIgnoreCase);
    private int _fault;
    private readonly List<int> _storedFaults = new();
    private float _actual = 100f;
    private DateTime _lastLineAt = DateTime.UtcNow;

    // Mechanical calibration session.
    private string _calState = "OFF", _calResult = "NONE";
    private char _calSource = '-';
    private DateTime _calStart, _holdStart, _cooldownUntil;
    private float _calOpenDeg, _lastCalDeg = -1f;
    private int _calSecondsLeft;

    /// <summary>Pedal position in percent; the module's own input, 0 (released) unless set.</summary>
    public float PedalPct { get; set; }

    private void InitApplication()
    {
        _maps["S"] = new float[] { 100, 100, 80, 65, 50, 35, 30, 25, 20, 10, 0 };
        _maps["R"] = new float[] { 100, 100, 70, 50, 30, 14, 5, 0, 0, 0, 0 };
        _maps["V"] = new float[] { 100, 100, 95, 90, 85, 80, 75, 70, 65, 62, 60 };
        _maps["T"] = Enumerable.Repeat(100f, 11).ToArray();
        _maps["L"] = new float[] { 0, 60, 65, 70, 75, 80, 100, 40 };
        foreach (var (k, v) in new[] { ("KP", 5f), ("KI", 1f), ("KD", 0.5f), ("DUTY", 60f), ("LEARN", 300f),
                     ("FORGET", 2400f), ("ROCDEAD", 50f), ("ROCMAX", 50f), ("FREEZE", 0f), ("ONLY", 1f),
                     ("DIRINV", 0f), ("SCORE", 50f) })
            _settings[k] = v;
        if (IsMech)
        {
            _maps["LST"] = new float[] { 100, 100, 95, 85, 75, 65, 55, 45, 45, 45, 45 };
            foreach (var d in MechSettings.All) _settings[d.Key] = d.Default;
        }
        _fault = _options.Fault;
        if (_options.Fault != 0) _storedFaults.Add(_options.Fault);
    }

    private void StartApplication()
    {
        var v = AppVersion()!.Value;
        _version = $"{(v >> 16) & 0xFF}.{(v >> 8) & 0xFF}.{v & 0xFF}";
        _inApp = true;
        _auth2Ok = false;
        Log?.Invoke("Application started, version " + _version);
    }

    private static readonly Dictionary<string, (string Map, string Start, string End)> Queries = new()
    {
        ["S?"] = ("S", "SCURVE", "SEND"), ["R?"] = ("R", "RCURVE", "REND"), ["V?"] = ("V", "VCURVE", "VEND"),
        ["T?"] = ("T", "TCURVE", "TEND"), ["L?"] = ("L", "LCURVE", "LEND"), ["LST?"] = ("LST", "LSTCURVE", "LSTEND"),
    };

    private bool InSession => _calState != "OFF";
    private bool MotorOn => _calState is "SEAT" or "HOLD";
    private string Serial => "SELRIVAN-328P-" + _serialHex;

    private void HandleApp(string line)
    {
        if (Queries.TryGetValue(line, out var q) && _maps.TryGetValue(q.Map, out var values))
        {
            Send(q.Start);
            Send(string.Join(",", values.Select(x => x.ToString(Inv))));
            Send(q.End);
            return;
        }
        switch (line)
        {
            case "ID?": Send($"SELRIVAN:{_version}" + _options.Product switch { StandInProduct.Nr => ":NR", StandInProduct.Mech => ":MECH", _ => "" }); return;
            case "SERIAL?": Send("SERIAL:" + Serial); return;
            case "AUTH2?":
                _auth2Nonce = RandomNumberGenerator.GetBytes(16);
                Send("NONCE:" + HmacSha256.ToHex(_auth2Nonce));
                return;
            case "C?":
                foreach (var (k, v) in _settings) Send($"{k}:{v.ToString(Inv)}");
                Send("CEND");
                return;
            case "F?": Send($"FAULTS:{_fault}:{string.Join(",", _storedFaults)}"); return;
            case "E?" when IsMech:
                Send("EDIAG");
                Send($"MIN:{MinPos}");
                Send($"MAX:{MinPos + Counts(_settings["TRAVEL"])}");
                Send("HOMED:1");
                Send("HOME:0");
                Send("PROBE:54");
                Send("ENCBAD:0");
                Send($"LASTCAL:{_lastCalDeg.ToString("0.0", Inv)}");
                Send("I2T:0");
                Send("EEND");
                return;
            case "CAL?" when IsMech: Send(CalStatus()); return;
        }
        if (line.StartsWith("AUTH2:"))
        {
            var token = HmacSha1.DeriveDeviceToken(IsMech ? MechMasterDlogKey.Bytes : MasterDlogKey.Bytes, Serial);
            var expect = _auth2Nonce is null ? null : HmacSha256.ToHex(HmacSha1.Compute(token, _auth2Nonce));
            _auth2Ok = expect is not null && string.Equals(expect, line[6..], StringComparison.OrdinalIgnoreCase);
            Send(_auth2Ok ? "AUTH2:OK" : "AUTH2:FAIL");
            return;
        }
        if (IsMech && line is "CAL:DONE" or "CAL:ABORT" or "CAL:EXIT") { Send(CalCommand(line)); return; }

        string? map = Queries.Values.Select(x => x.Map).FirstOrDefault(m => line.StartsWith(m + "W:") && _maps.ContainsKey(m));
        bool change = map is not null || line.StartsWith("CW") || line is "CS" or "FC" || (IsMech && line is "HOME" or "CAL:START");
        if (!change) { Send("ERR:CMD"); return; }
        if (!_auth2Ok) { Send("ERR:NEEDS_AUTH2"); return; }
        if (map is not null) Send(WriteMap(map, line[(map.Length + 2)..]));
        else if (line.StartsWith("CW")) Send(WriteSetting(line[2..]));
        else if (line == "FC") { _storedFaults.Clear(); Send("OK"); }
        else if (line == "HOME") Send(InSession ? "ERR:CAL" : "OK");
        else if (line == "CAL:START") Send(CalCommand(line));
        else Send("OK");   // CS: what was written is what the module keeps
    }

    private string WriteMap(string map, string csv)
    {
        var cells = csv.Split(',');
        if (cells.Length != _maps[map].Length) return "ERR:COUNT";
        var values = new float[cells.Length];
        for (int i = 0; i < cells.Length; i++)
            if (!float.TryParse(cells[i], NumberStyles.Float, Inv, out values[i])) return "ERR:VALUE";
        _maps[map] = values;
        return "OK";
    }

    private string WriteSetting(string body)
    {
        int c = body.IndexOf(':');
        if (c <= 0 || !_settings.ContainsKey(body[..c])) return "ERR:KEY";
        if (!float.TryParse(body[(c + 1)..], NumberStyles.Float, Inv, out var v)) return "ERR:VALUE";
        if (body[..c].Equals("ENCINV", StringComparison.OrdinalIgnoreCase) && InSession) return "ERR:CAL";
        _settings[body[..c]] = v;
        return "OK";
    }

    private int Counts(float deg) => (int)Math.Round(deg * _settings["CPR"] / 360f);

    // ---- telemetry, 10 times a second ----

    private void Tick()
    {
        var now = DateTime.UtcNow;
        if (IsMech) TickCalibration(now);
        var map = _maps[_options.Product == StandInProduct.Nr ? "R" : "S"];
        float desired = _fault != 0 || InSession ? 100f : Interpolate(map, PedalPct);
        float error = desired - _actual;
        _actual += error * 0.3f;
        float duty = Math.Clamp(error * _settings["KP"], -_settings["DUTY"], _settings["DUTY"]);
        char mode = _fault != 0 ? 'F' : InSession ? 'C' : _options.Product == StandInProduct.Nr ? 'R' : 'S';
        int rotary = _options.Product == StandInProduct.Nr ? 0 : 1;
        string line = string.Create(Inv,
            $"M:{mode} APP:{PedalPct:0.##} Des:{desired:0.##} Act:{_actual:0.##} Err:{error:0.##} DC:{duty:0.##} " +
            $"Dir:{(error < 0 ? 1 : 0)} P:{error * _settings["KP"]:0.##} I:0 D:0 Map:{rotary} Score:{_settings["SCORE"]:0.##} " +
            $"OpenV:{(IsMech ? 0 : 4.5)} CloseV:{(IsMech ? 0 : 0.5)} Fault:{_fault}");
        if (IsMech)
        {
            // The blade opening in counts: the close margin off the stop at 0 %, the travel at 100 %.
            float margin = _settings["CLOSEMARGIN"], travel = Counts(_settings["TRAVEL"]);
            int enc = InSession ? MinPos + Counts(_calOpenDeg) : MinPos + (int)(margin + (travel - margin) * _actual / 100f);
            line += string.Create(Inv, $" Enc:{enc} Min:{MinPos} AppV:{0.5f + 4f * PedalPct / 100f:0.00}");
            if (InSession) line += string.Create(Inv, $" Cal:{_calState} CalOpen:{_calOpenDeg:0.0#} CalT:{_calSecondsLeft}");
        }
        Send(line);
    }

    private static float Interpolate(float[] map, float pedal)
    {
        float x = Math.Clamp(pedal, 0, 100) / 10f;
        int i = Math.Min((int)x, map.Length - 2);
        return map[i] + (map[i + 1] - map[i]) * (x - i);
    }

    // ---- the Mechanical set-screw calibration session ----

    private void TickCalibration(DateTime now)
    {
        if (!MotorOn) return;
        _calSecondsLeft = (int)Math.Ceiling(_settings["CALTO"] - (now - _calStart).TotalSeconds);
        if (_calState == "SEAT" && now - _calStart >= TimeSpan.FromSeconds(1)) { _calState = "HOLD"; _holdStart = now; }
        // While held, the operator turns the set screw in: the opening rises slowly.
        if (_calState == "HOLD") _calOpenDeg = 0.5f * (float)(now - _holdStart).TotalSeconds;
        if (_calSecondsLeft <= 0)
        {
            _calState = "TIMEOUT";
            _calResult = "TIMEOUT";
            _calSecondsLeft = 0;
            _cooldownUntil = now.AddSeconds(MechConstants.CalCooldownS);
        }
        else if (now - _lastLineAt >= TimeSpan.FromMilliseconds(MechConstants.CalHostTimeoutMs))
        {
            _calState = "ABORTED";
            _calResult = "HOSTTO";
        }
    }

    private int CooldownLeft => Math.Max(0, (int)Math.Ceiling((_cooldownUntil - DateTime.UtcNow).TotalSeconds));

    private string CalCommand(string line)
    {
        int counts = Counts(_calOpenDeg);
        switch (line)
        {
            case "CAL:START":
                if (_fault != 0) return "ERR:FAULT";
                if (PedalPct >= MechConstants.CalPedalEnterPct) return "ERR:PEDAL";
                if (MotorOn) return "ERR:BUSY";
                if (CooldownLeft > 0) return "ERR:COOLDOWN:" + CooldownLeft;
                _calState = "SEAT";
                _calSource = 'H';
                _calResult = "RUN";
                _calStart = DateTime.UtcNow;
                _calOpenDeg = 0;
                _calSecondsLeft = (int)_settings["CALTO"];
                return "OK";
            case "CAL:DONE":
                if (_calState != "HOLD") return "ERR:STATE";
                if (counts < MechConstants.DegSettingToCounts(_settings["CALMIN"])) return "ERR:NOTOPEN";
                if (counts > MechConstants.DegSettingToCounts(_settings["CALMAX"])) return "ERR:TOOFAR";
                _calState = "DONE";
                _calResult = "OK";
                _lastCalDeg = _calOpenDeg;
                return "OK";
            case "CAL:ABORT":
                if (!InSession) return "ERR:STATE";
                _calState = "ABORTED";
                _calResult = "ABORT";
                return "OK";
            default:   // CAL:EXIT
                if (!InSession) return "ERR:STATE";
                _calState = "OFF";
                _calSource = '-';
                return "OK";
        }
    }

    private string CalStatus()
    {
        float duty = _calState switch { "HOLD" => _settings["CALDUTY"], "SEAT" => _settings["CALSEATDUTY"], _ => 0f };
        return string.Create(Inv,
            $"CAL:{_calState} SRC:{_calSource} OPEN:{_calOpenDeg:0.0#} CNT:{Counts(_calOpenDeg)} SEAT:{MinPos} " +
            $"MIN:{_settings["CALMIN"]} MAX:{_settings["CALMAX"]} DUTY:{duty} T:{(MotorOn ? _calSecondsLeft : 0)} " +
            $"RES:{_calResult} LAST:{(_lastCalDeg < 0 ? "-1" : _lastCalDeg.ToString("0.0#", Inv))} CD:{CooldownLeft}");
    }
}
