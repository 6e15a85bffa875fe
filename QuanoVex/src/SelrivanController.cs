using System.Globalization;
using System.IO.Ports;

namespace QuanoVex;

/// <summary>
/// Application-mode client: telemetry through a <see cref="TelemetryListener"/> on the port, and
/// one query/reply exchange at a time on the listener's reply queue.
/// </summary>
public sealed class SelrivanController : IDisposable
{
    private const int ReplyTimeoutMs = 1500;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly SerialPort _port;
    private readonly SelrivanProduct _product;
    private readonly TelemetryListener _listener;
    // One exchange at a time, so two pages polling at once never take each other's replies.
    private readonly object _gate = new();

    public event Action<TelemetrySnapshot>? SnapshotReceived;

    /// <summary>True once the unit has answered AUTH2:OK on this controller.</summary>
    public bool IsAuthenticated { get; private set; }

    public SelrivanController(SerialPort port, SelrivanProduct product)
    {
        _port = port;
        _product = product;
        _listener = new TelemetryListener(port);
        _listener.SnapshotReceived += s => SnapshotReceived?.Invoke(s);
    }

    public void Start() => _listener.Start();

    public void Dispose() => _listener.Dispose();

    /// <summary>AUTH2: the device token derived from the unit's serial answers its nonce.</summary>
    public bool Authenticate(int timeoutMs)
    {
        lock (_gate)
        {
            var serial = Exchange("SERIAL?", new[] { "SERIAL:" }, timeoutMs);
            if (serial is null) return false;
            var nonce = Exchange("AUTH2?", new[] { "NONCE:", "ERR" }, timeoutMs);
            if (nonce is null || !nonce.StartsWith("NONCE:", StringComparison.OrdinalIgnoreCase)) return false;

            var master = _product == SelrivanProduct.Mechanical ? MechMasterDlogKey.Bytes : MasterDlogKey.Bytes;
            var token = HmacSha1.DeriveDeviceToken(master, serial["SERIAL:".Length..].Trim());
            var mac = HmacSha1.Compute(token, HmacSha256.FromHex(nonce["NONCE:".Length..].Trim()));
            var verdict = Exchange("AUTH2:" + HmacSha256.ToHex(mac), new[] { "AUTH2:", "ERR" }, timeoutMs);
            IsAuthenticated = verdict is not null && verdict.StartsWith("AUTH2:OK", StringComparison.OrdinalIgnoreCase);
            return IsAuthenticated;
        }
    }

    /// <summary>Sends one command; the first OK… or ERR… reply, null on timeout.</summary>
    public string? Command(string command, int timeoutMs)
    {
        lock (_gate) return Exchange(command, new[] { "OK", "ERR" }, timeoutMs);
    }

    /// <summary>True when the reply to the command starts with the expected prefix.</summary>
    public bool SendSimple(string command, string expectPrefix)
    {
        string? reply;
        lock (_gate) reply = Exchange(command, new[] { expectPrefix, "ERR" }, ReplyTimeoutMs);
        return reply is not null && reply.StartsWith(expectPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A map: the comma-separated values between the start tag and the end tag.</summary>
    public float[]? ReadMap(string query, string startTag, string endTag)
    {
        var lines = Collect(query, endTag);
        if (lines is null) return null;
        int start = lines.FindIndex(l => l.StartsWith(startTag, StringComparison.OrdinalIgnoreCase));
        if (start < 0) return null;
        var text = string.Join(",", lines.Skip(start + 1).SkipLast(1).Prepend(lines[start][startTag.Length..]));
        var values = new List<float>();
        foreach (var cell in text.Split(new[] { ',', ':', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!float.TryParse(cell, NumberStyles.Float, Inv, out var v)) return null;
            values.Add(v);
        }
        return values.ToArray();
    }

    public bool WriteCsv(string prefix, float[] values)
        => SendSimple(prefix + string.Join(",", values.Select(v => v.ToString(Inv))), "OK");

    /// <summary>The unit's settings (C?) as KEY → value; null when the reply is cut short.</summary>
    public Dictionary<string, float>? ReadCal()
    {
        var lines = Collect("C?", "CEND");
        if (lines is null) return null;
        var cal = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            int c = line.IndexOf(':');
            if (c > 0 && float.TryParse(line[(c + 1)..], NumberStyles.Float, Inv, out var v))
                cal[line[..c].Trim()] = v;
        }
        return cal;
    }

    public bool WriteCalKey(string key, float value)
        => SendSimple($"CW{key}:{value.ToString(Inv)}", "OK");

    /// <summary>F? → FAULTS:&lt;current&gt;:&lt;stored, comma-separated&gt;.</summary>
    public FaultLog? ReadFaults()
    {
        string? reply;
        lock (_gate) reply = Exchange("F?", new[] { "FAULTS:" }, ReplyTimeoutMs);
        if (reply is null) return null;
        var parts = reply["FAULTS:".Length..].Split(':');
        var stored = parts.Length > 1 ? parts[1].Split(',', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
        if (!int.TryParse(parts[0], NumberStyles.Integer, Inv, out var current)
            || !stored.All(c => int.TryParse(c, NumberStyles.Integer, Inv, out _)))
            return null;
        return new FaultLog(current, stored.Select(c => int.Parse(c, NumberStyles.Integer, Inv)).ToArray());
    }

    public bool ClearStoredFaults() => SendSimple("FC", "OK");

    public bool SaveSettings() => SendSimple("CS", "OK");

    public MechDiagnostics? ReadDiagnostics() => MechDiagnostics.Parse(Collect("E?", "EEND"));

    public MechCalStatus? ReadCalStatus(int timeoutMs)
    {
        string? reply;
        lock (_gate) reply = Exchange("CAL?", new[] { "CAL:" }, timeoutMs);
        return reply is null ? null : MechCalStatus.TryParse(reply);
    }

    public float[]? ReadLeastMap() => ReadMap("LST?", "LSTCURVE", "LSTEND");

    public bool WriteLeastMap(float[] values) => WriteCsv("LSTW:", values);

    // ---- one exchange: drain stale replies, write one line, wait on the reply queue ----

    private string? Exchange(string command, string[] prefixes, int timeoutMs)
    {
        _listener.DrainReplies();
        Send(command);
        return _listener.WaitForReplyStartingWith(prefixes, timeoutMs);
    }

    private List<string>? Collect(string command, string endTag)
    {
        lock (_gate)
        {
            _listener.DrainReplies();
            Send(command);
            return _listener.CollectUntilAny(new[] { endTag }, ReplyTimeoutMs, out _);
        }
    }

    private void Send(string command)
    {
        lock (_port)
        {
            if (_port.IsOpen) _port.Write(command + "\n");
        }
    }
}
