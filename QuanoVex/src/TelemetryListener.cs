using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace QuanoVex;

/// <summary>
/// Dedicated reader that continuously drains the port and separates:
///   M: frames  -> parsed into TelemetrySnapshot, raised via SnapshotReceived
///   everything else -> queued for the query thread
/// </summary>
public sealed class TelemetryListener : IDisposable
{
    private readonly SerialPort _port;
    private readonly Thread     _reader;
    private volatile bool       _stop;

    /// <summary>Fired on the reader thread for every valid M: frame. Marshal to UI yourself.</summary>
    public event Action<TelemetrySnapshot>? SnapshotReceived;

    /// <summary>Fired for unmatched replies and reader errors.</summary>
    public event Action<string>? Log;

    /// <summary>Latest snapshot, readable any time from the UI thread.</summary>
    public TelemetrySnapshot? Latest { get; private set; }

    public bool IsRunning { get; private set; }

    private readonly BlockingCollection<string> _replyQueue = new();

    public TelemetryListener(SerialPort port)
    {
        _port   = port;
        _reader = new Thread(ReaderLoop) { Name = "SELRIVAN-Telemetry", IsBackground = true };
    }

    public void Start()
    {
        // The thread object is created once in the constructor, so starting again after Stop
        // throws from Thread.Start.
        if (IsRunning) return;
        IsRunning = true;
        _reader.Start();
    }

    public void Stop()
    {
        if (!IsRunning) return;
        _stop = true;
        IsRunning = false;
        // The join is bounded at 500 ms; if the reader is still inside a read, Stop returns while
        // the thread may still be running.
        try { _reader.Join(500); } catch { }
    }

    public void Dispose()
    {
        Stop();
        // The queue is disposed after Stop, so a reader still running can hit the
        // InvalidOperationException that HandleLine catches.
        _replyQueue.Dispose();
    }

    // ---- Query-side API (called from the UI/query thread) ----------------

    /// <summary>Drop anything queued (stale replies from before the query).</summary>
    public void DrainReplies()
    {
        while (_replyQueue.TryTake(out _)) { }
    }

    /// <summary>
    /// Wait for a reply whose text starts with one of the given prefixes.
    /// Lines that don't match are dropped (and logged).
    /// </summary>
    public string? WaitForReplyStartingWith(string[] prefixes, int timeoutMs)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            // Wait at least 1 ms, so a deadline that has only just passed still gets one short
            // final wait instead of a zero or negative timeout.
            int remain = (int)Math.Max(1, (deadline - DateTime.UtcNow).TotalMilliseconds);
            if (!_replyQueue.TryTake(out var line, remain)) continue;

            foreach (var p in prefixes)
                if (line.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                    return line;

            Log?.Invoke("(unmatched) " + line);
        }
        return null;
    }

    /// <summary>
    /// Collect consecutive reply lines until one matches a terminator or we time out.
    /// Non-matching lines are kept too.
    /// </summary>
    public List<string>? CollectUntilAny(string[] terminators, int timeoutMs, out string matchedTerminator)
    {
        // Set before any work because an out parameter must be assigned on every path, including
        // the timeout path that returns null.
        matchedTerminator = "";
        var lines = new List<string>();
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            int remain = (int)Math.Max(1, (deadline - DateTime.UtcNow).TotalMilliseconds);
            if (!_replyQueue.TryTake(out var line, remain)) continue;

            lines.Add(line);
            foreach (var t in terminators)
                if (line.StartsWith(t, StringComparison.OrdinalIgnoreCase))
                { matchedTerminator = t; return lines; }
        }
        // On timeout, any lines already taken from the queue are discarded with the null result
        // rather than put back.
        return null;
    }

    // ---- The thread ------------------------------------------------------

    private void ReaderLoop()
    {
        var sb      = new StringBuilder(512);
        var chunk   = new byte[1024];

        while (!_stop)
        {
            try
            {
                int n = 0;
                lock (_port)
                {
                    // The port is locked so other code sharing this SerialPort object can't read
                    // or write mid-drain; the sleeps happen inside the lock, so keep them short.
                    if (!_port.IsOpen) { Thread.Sleep(50); continue; }
                    int avail = _port.BytesToRead;
                    if (avail <= 0) { Thread.Sleep(10); continue; }
                    // Reads at most one chunk per pass; anything left over is picked up on the
                    // next pass of the loop.
                    if (avail > chunk.Length) avail = chunk.Length;
                    n = _port.Read(chunk, 0, avail);     // blocking read of what we know is there
                }

                for (int i = 0; i < n; i++)
                {
                    byte b = chunk[i];
                    if (b == '\r') continue;
                    if (b == '\n')
                    {
                        if (sb.Length > 0) HandleLine(sb.ToString());
                        sb.Clear();
                    }
                    else if (sb.Length < 512)
                    {
                        // Each byte becomes one char, so only single-byte text comes through
                        // intact; multi-byte UTF-8 sequences are split into separate chars.
                        sb.Append((char)b);
                    }
                }
            }
            catch (TimeoutException) { /* nothing to read */ }
            catch (Exception ex)
            {
                Log?.Invoke("Telemetry reader error: " + ex.Message);
                Thread.Sleep(100);
            }
        }
    }

    private void HandleLine(string line)
    {
        line = line.Trim();
        if (line.Length == 0) return;

        // The length check guards the index reads and needs at least two characters after the "M:"
        // prefix.
        if (line.Length >= 4 && line[0] == 'M' && line[1] == ':')
        {
            var snap = TelemetrySnapshot.TryParse(line);
            if (snap is { } s)
            {
                // Latest is set before the event fires, so handlers that read it see this
                // snapshot.
                Latest = s;
                try { SnapshotReceived?.Invoke(s); } catch { /* never let UI code kill the reader */ }
                return;
            }
            // fall through: looked like M:X but didn't parse - queue it like any other line
        }

        // Command replies land here; the query layer decides what to do.
        try { _replyQueue.Add(line); }
        catch (InvalidOperationException) { /* queue disposed during shutdown */ }
    }
}
