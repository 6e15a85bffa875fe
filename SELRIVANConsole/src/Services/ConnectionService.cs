/*
 * Owns the one serial link to a module and keeps what the module reported about itself: firmware
 * version, variant, product, serial and boot banner. ConnectAsync takes the connect lock, sets the
 * state to Busy and closes the old programmer. It then runs ConnectCore off the caller's thread.
 * ConnectCore checks for traffic already flowing, otherwise waits for a bootloader banner and
 * tries AUTH+RUN, and confirms the application with ProbeAppIdentity. ConnectAsync sets
 * PreferredPort and StayConnected from the resulting State, and TryAutoReconnectAsync later reads
 * them to reopen the port quietly. ModuleProbe holds the text tests and parsers those probes rely
 * on.
 */
using System.IO;
using System.IO.Ports;
using Microsoft.Win32;
using SELRIVANConsole.Models;
using QuanoVex;

namespace SELRIVANConsole.Services;

/// <summary>
/// Own the serial port and module session. Connect probes first (app SELRIVAN telemetry),
/// then bootloader + AUTH+RUN.
/// </summary>
public sealed class ConnectionService : IConnectionService, IDisposable
{
    private readonly IAppLog _log;
    /// <summary>
    /// Null whenever no port is open; SoftClose disposes and clears it, and each ConnectCore call
    /// builds a new instance.
    /// </summary>
    private SelrivanProgrammer? _programmer;
    /// <summary>
    /// 0 when idle and 1 while ConnectAsync runs. It is changed only through Interlocked, so a
    /// second connect returns at once instead of running alongside the first, and
    /// TryAutoReconnectAsync reads it to stay out of a connect already running.
    /// </summary>
    private int _connectLock;

    /// <summary>
    /// False both when no programmer exists and when it exists but is closed.
    /// </summary>
    public bool IsOpen => _programmer?.IsOpen == true;
    public ModuleSessionState State { get; private set; } = ModuleSessionState.Disconnected;
    public string? PortName { get; private set; }
    public string? FirmwareVersion { get; private set; }

    /// <summary>What the module even is (NoRotary vs rotary). ModuleVariant.Unknown before
    /// we have read ID?/the boot banner.</summary>
    public ModuleVariant ModuleVariant { get; private set; } = ModuleVariant.Unknown;

    /// <summary>True when the module reports :NR (no rotary).</summary>
    public bool IsNoRotary => ModuleVariant == ModuleVariant.NoRotary;

    /// <summary>True unless the module is identified as NoRotary.</summary>
    public bool HasRotarySwitch => ModuleVariant != ModuleVariant.NoRotary;

    public string? DeviceSerial { get; private set; }

    public string BootBanner { get; private set; } = "";

    // Product the module identified itself as (from ID? / the boot banner).
    // SelrivanProduct.Unknown until the module has told us.
    public SelrivanProduct Product { get; private set; } = SelrivanProduct.Unknown;

    /// <summary>Underlying programmer so telemetry can attach to the same port.</summary>
    public SelrivanProgrammer? Programmer => _programmer;

    /// <summary>True while flashing; survives Busy transitions from reconnect.</summary>
    public bool UpdateInProgress { get; set; }

    /// <summary>
    /// Baud of the last connect attempt, which TryAutoReconnectAsync passes back to ConnectAsync.
    /// </summary>
    private int _baud = MemoryMap.Baud;
    /// <summary>
    /// Together with StayConnected, decides whether TryAutoReconnectAsync may reopen a port and
    /// which one.
    /// </summary>
    public string? PreferredPort { get; private set; }
    public bool StayConnected { get; private set; }
    /// <summary>
    /// Cleared on every path into Disconnected, so it is non-null only while the module has been
    /// seen running its application.
    /// </summary>
    public DateTimeOffset? ApplicationSinceUtc { get; private set; }

    /// <summary>
    /// Locked only around the SoftClose call at the start of ConnectAsync.
    /// </summary>
    private readonly object _gate = new();

    public event Action? StateChanged;

    public ConnectionService(IAppLog log) => _log = log;

    public IReadOnlyList<string> ListPorts()
    {
        // The two sources can report the same port, so a case-insensitive set keeps "COM3" and
        // "com3" as one entry.
        var ports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            foreach (var name in SerialPort.GetPortNames())
                if (!string.IsNullOrWhiteSpace(name)) ports.Add(name.Trim());
        }
        catch (Exception ex)
        {
            // Each source fails on its own and is only logged, so a failure in one still returns
            // the ports found by the other.
            _log.Detail("GetPortNames failed: " + ex.Message);
        }

        try
        {
            // This registry key maps device names to port names; only string values are kept.
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (key != null)
            {
                foreach (var valueName in key.GetValueNames())
                {
                    var port = key.GetValue(valueName) as string;
                    if (!string.IsNullOrWhiteSpace(port)) ports.Add(port.Trim());
                }
            }
        }
        catch (Exception ex)
        {
            _log.Detail("SERIALCOMM registry read failed: " + ex.Message);
        }

        // "COM" plus a number sorts by that number, so COM2 comes before COM10. Names such as
        // "COMX" or "ttyUSB0" get int.MaxValue, go last and are ordered alphabetically by ThenBy.
        return ports
            .OrderBy(p => p.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                          && int.TryParse(p.AsSpan(3), out var n)
                ? n
                : int.MaxValue)
            .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Connect USB serial and identify the module.
    /// Order: app telemetry already running -> bootloader + AUTH+RUN -> failure.
    /// </summary>
    public async Task ConnectAsync(string portName, int baud = MemoryMap.Baud, bool quiet = false)
    {
        // A user connect (quiet false) clears a leftover update flag. A quiet connect while the
        // flag is set throws here, outside the try, so the exception reaches the caller.
        if (UpdateInProgress && !quiet)
        {
            _log.Detail("Clearing UpdateInProgress for user connect.");
            UpdateInProgress = false;
        }

        if (UpdateInProgress) throw new InvalidOperationException("Firmware update in progress.");

        // Swaps 0 to 1 only if no other connect holds the lock; a second caller logs and returns
        // without waiting.
        if (Interlocked.CompareExchange(ref _connectLock, 1, 0) != 0)
        {
            _log.Detail("Connect ignored -- already connecting.");
            return;
        }

        try
        {
            // Busy is set first, so listeners see the change and TryAutoReconnectAsync refuses to
            // start while the old port is still being closed.
            SetState(ModuleSessionState.Busy);
            await Task.Delay(80);

            lock (_gate) SoftClose();
            // A 200 ms pause separates closing the old port from opening it again.
            await Task.Delay(200);

            _baud = baud;
            // ConnectCore blocks on serial reads and Thread.Sleep, so it runs on the thread pool.
            await Task.Run(() => ConnectCore(portName, baud, quiet));

            // In Application the port is remembered and auto-reconnect is enabled. In Bootloader
            // the port is remembered, but auto-reconnect stays off. Any other state clears both.
            if (State == ModuleSessionState.Application)
            {
                PreferredPort = portName;
                StayConnected = true;
                ApplicationSinceUtc = DateTimeOffset.UtcNow;
            }
            else if (State == ModuleSessionState.Bootloader)
            {
                PreferredPort = portName;
                StayConnected = false;
                ApplicationSinceUtc = null;
            }
            else
            {
                StayConnected = false;
                PreferredPort = null;
                ApplicationSinceUtc = null;
            }
        }
        catch (Exception ex)
        {
            // Exception types map to user messages only for a non-quiet connect. An
            // InvalidOperationException, such as the one ConnectCore throws for an unidentified
            // port, shows its own message.
            if (!quiet)
            {
                if (ex is UnauthorizedAccessException)
                    _log.Error("Port is in use. Close other programs using the module and try again.");
                else if (ex is FileNotFoundException or ArgumentException)
                    _log.Error("Port not found. Plug in the module and refresh ports.");
                else if (ex is InvalidOperationException)
                    _log.Error(ex.Message);
                else
                    _log.Error("Couldn't connect. Check the USB cable and try again.");
            }
            _log.Detail($"Connect failed on {portName}: {ex}");
            // Disposes whatever ConnectCore had opened before it failed.
            SoftClose();
            // A failed quiet connect keeps PreferredPort and StayConnected, so later
            // auto-reconnect attempts still target the same port.
            if (!quiet)
            {
                StayConnected = false;
                PreferredPort = null;
            }
            ApplicationSinceUtc = null;
            SetState(ModuleSessionState.Disconnected);
        }
        finally
        {
            // Released in finally, so a failed connect never leaves the lock held.
            Interlocked.Exchange(ref _connectLock, 0);
        }
    }

    private void ConnectCore(string portName, int baud, bool quiet)
    {
        // Each connect builds a fresh programmer and forwards its log lines to the detail log.
        _programmer = new SelrivanProgrammer(portName, baud);
        _programmer.Log += m => _log.Detail(m);
        _programmer.OpenWithRetry(5, 300);
        // Leave DTR/RTS deasserted after open.
        try
        {
            var serialPort = _programmer.UnderlyingPort;
            if (serialPort != null && serialPort.IsOpen)
            {
                serialPort.RtsEnable = false;
                serialPort.DtrEnable = false;
            }
        }
        catch { }
        PortName = portName;

        // Waits 250 ms so anything the module is already sending has arrived before the first
        // read.
        Thread.Sleep(250);
        var early = _programmer.ReadAvailable();
        // A module already repeating its bootloader banner takes the banner path below.
        if (ModuleProbe.IsSelrivanTraffic(early) && !ModuleProbe.IsBootloaderBanner(early))
        {
            // The probe's result is not checked; recognised traffic on open is enough to enter
            // Application.
            ProbeAppIdentity();
            SetState(ModuleSessionState.Application);
            if (!quiet) _log.Success("Connected");
            _log.Detail("Live telemetry on open -- application already running.");
            return;
        }

        // No application traffic yet, so the code listens for a bootloader banner, passing 1600 to
        // ProbeBootloaderBanner.
        var banner = _programmer.ProbeBootloaderBanner(1600);
        if (ModuleProbe.IsBootloaderBanner(banner))
        {
            // DeviceSerial is replaced only when the banner actually carries a serial; otherwise
            // the earlier value stays.
            var hwSerial = SelrivanProgrammer.ParseSerialFromBanner(banner);
            if (!string.IsNullOrEmpty(hwSerial)) DeviceSerial = hwSerial;
            _log.Detail("Bootloader banner: " + banner);

            // Identify product and variant right off the boot banner.
            Product = ProductDetect.FromBootBanner(banner);
            _log.Detail($"Product (bootloader): {Product}");
            var variant = VariantDetect.FromBootBanner(banner);
            // Any other detected variant leaves ModuleVariant unchanged.
            if (variant == HcVariant.NoRotary) ModuleVariant = ModuleVariant.NoRotary;
            else if (variant == HcVariant.Rotary) ModuleVariant = ModuleVariant.Rotary;

            BootBanner = banner;
            // The seed is derived from the banner text alone, and 1500 is passed to the call.
            if (_programmer.AuthenticateAndRunApplication(ProductKeys.BootloaderSeedFor(banner), 1500))
            {
                Thread.Sleep(250);
                // AUTH+RUN can report success while the probe that follows still fails. In that
                // case State stays Bootloader, and ConnectAsync remembers the port but does not
                // enable auto-reconnect.
                if (!ProbeAppIdentity())
                {
                    SetState(ModuleSessionState.Bootloader);
                    if (!quiet) _log.Warn("The module is in update mode, but did not identify as an WELRETEC Boost Controller.");
                    return;
                }
                SetState(ModuleSessionState.Application);
                if (!quiet) _log.Success("Connected");
                _log.Detail("AUTH+RUN -> application.");
                return;
            }

            SetState(ModuleSessionState.Bootloader);
            if (!quiet) _log.Warn("Module is in update mode and could not start. Open Firmware to program a package if needed.");
            _log.Detail("AUTH+RUN failed (locked, bad key, or bad marker).");
            return;
        }

        // With neither traffic nor a banner, the module is asked directly with ID?. If the port
        // stays silent, it is closed and the throw reaches ConnectAsync's catch, which sets
        // Disconnected.
        if (!ProbeAppIdentity())
        {
            SoftClose();
            throw new InvalidOperationException("No WELRETEC Boost Controller on this port.");
        }

        SetState(ModuleSessionState.Application);
        if (!quiet) _log.Success("Connected");
        _log.Detail("Application identified as WELRETEC Boost Controller.");
    }

    /// <summary>
    /// Sends ID? up to 16 times, waiting 350 ms after each. While the collected text is still not
    /// recognised, it also sends SERIAL? and waits 120 ms, and it stops as soon as the text is
    /// recognised. The worst case sleeps 16 × 470 = 7520 ms. Replies are appended to acc, but once
    /// acc reaches 4096 characters the next chunk replaces it, which keeps the buffer bounded.
    /// </summary>
    private bool ProbeAppIdentity()
    {
        if (_programmer == null) return false;
        try
        {
            var acc = "";
            for (int attempt = 0; attempt < 16; attempt++)
            {
                _programmer.WriteCommand("ID?");
                Thread.Sleep(350);
                var chunk = _programmer.ReadAvailable();
                if (chunk.Length > 0)
                    acc = acc.Length < 4096 ? acc + chunk : chunk;

                if (!ModuleProbe.IsSelrivanTraffic(acc))
                {
                    _programmer.WriteCommand("SERIAL?");
                    Thread.Sleep(120);
                    chunk = _programmer.ReadAvailable();
                    if (chunk.Length > 0)
                        acc = acc.Length < 4096 ? acc + chunk : chunk;
                }

                if (ModuleProbe.IsSelrivanTraffic(acc))
                    break;
            }

            // The log line shows newlines as '|' and is cut to 400 characters plus "...".
            var line = string.IsNullOrWhiteSpace(acc) ? "(empty)" : acc.Replace('\n', '|');
            if (line.Length > 400) line = line[..400] + "...";
            _log.Detail("ID probe: " + line);

            // Fields change only for recognised traffic. FirmwareVersion, DeviceSerial and a known
            // Product keep their old values when the reply lacks them, but ModuleVariant is always
            // overwritten, including with Unknown.
            if (!ModuleProbe.IsSelrivanTraffic(acc)) return false;

            var v = ModuleProbe.ParseFirmwareVersion(acc);
            if (!string.IsNullOrEmpty(v)) FirmwareVersion = v;
            ModuleVariant = ModuleProbe.ParseModuleVariant(acc);
            var prod = ProductDetect.FromIdentity(acc);
            if (prod != SelrivanProduct.Unknown)
            {
                Product = prod;
                _log.Detail($"Product (ID?): {Product}");
            }
            if (ModuleVariant == ModuleVariant.NoRotary)
                _log.Detail("Module variant: NR (Race-only)");
            else if (ModuleVariant == ModuleVariant.Rotary)
                _log.Detail("Module variant: rotary (full maps)");

            var serial = ModuleProbe.ParseSerial(acc);
            if (!string.IsNullOrEmpty(serial)) DeviceSerial = serial;

            return true;
        }
        catch (Exception ex)
        {
            // Any serial exception counts as "not identified" and does not propagate.
            _log.Detail("ID probe failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns false without touching the port during an update, without StayConnected or a
    /// preferred port, while Busy, or while a connect holds the lock. The CompareExchange(0, 0)
    /// only reads _connectLock.
    /// </summary>
    public async Task<bool> TryAutoReconnectAsync()
    {
        if (UpdateInProgress) return false;
        if (!StayConnected) return false;
        if (string.IsNullOrEmpty(PreferredPort)) return false;
        if (State == ModuleSessionState.Busy) return false;

        if (Interlocked.CompareExchange(ref _connectLock, 0, 0) != 0) return false;
        // Checks port presence first, so a removed device is reported in the log and skipped
        // without an open attempt.
        if (!ListPorts().Contains(PreferredPort, StringComparer.OrdinalIgnoreCase))
        {
            _log.Detail($"Auto-reconnect: {PreferredPort} not present.");
            return false;
        }

        // Already in the application with a live port: nothing to do.
        if (State == ModuleSessionState.Application && IsOpen)
        {
            try
            {
                // A live port returns true without reconnecting; if this check throws, the code
                // falls through to a full quiet reconnect.
                if (Programmer?.UnderlyingPort?.IsOpen == true)
                    return true;
            }
            catch { }
        }

        try
        {
            _log.Detail("Auto-reconnect to " + PreferredPort + "...");
            // ConnectAsync handles most failures itself, so success is judged by State afterwards;
            // ending in Bootloader also returns false.
            await ConnectAsync(PreferredPort!, _baud, quiet: true);
            if (State == ModuleSessionState.Application)
            {
                _log.Success("Connection restored");
                return true;
            }
        }
        catch (Exception ex)
        {
            _log.Detail("Auto-reconnect failed: " + ex.Message);
        }
        return false;
    }

    public async Task<bool> RunApplicationAsync()
    {
        // Only works on a port that is already open. The seed comes from the programmer's
        // LastBanner together with the current Product, unlike ConnectCore, which passes the
        // banner alone.
        if (_programmer == null || !_programmer.IsOpen) return false;
        var ok = await Task.Run(() =>
            _programmer.AuthenticateAndRunApplication(ProductKeys.BootloaderSeedFor(_programmer.LastBanner, Product), 1500));
        if (ok)
        {
            await Task.Delay(200);
            // The probe result is not checked. State becomes Application whenever AUTH+RUN reports
            // success. It blocks on serial I/O, so it runs off the caller's thread.
            await Task.Run(() => ProbeAppIdentity());
            StayConnected = true;
            // Keeps an existing preferred port and falls back to the current port only when none
            // is set.
            PreferredPort ??= PortName;
            ApplicationSinceUtc = DateTimeOffset.UtcNow;
            SetState(ModuleSessionState.Application);
            _log.Success("Connected");
        }
        else
        {
            _log.Error("Couldn't start the module software.");
            _log.Detail("AuthenticateAndRunApplication failed.");
        }
        return ok;
    }

    /// <summary>
    /// Closes the port but leaves State and identity fields alone; callers set the state
    /// themselves. Dispose exceptions are swallowed.
    /// </summary>
    private void SoftClose()
    {
        try { _programmer?.Dispose(); } catch { }
        _programmer = null;
        PortName = null;
    }

    /// <summary>
    /// With clearPreferred false, the port preference, StayConnected and identity survive, so
    /// TryAutoReconnectAsync can reopen later. StateChanged fires only when the state actually
    /// changes.
    /// </summary>
    public void Disconnect(bool clearPreferred = true)
    {
        SoftClose();
        ApplicationSinceUtc = null;
        if (clearPreferred)
        {
            PreferredPort = null;
            StayConnected = false;
            DeviceSerial = null;
            FirmwareVersion = null;
            ModuleVariant = ModuleVariant.Unknown;
            Product = SelrivanProduct.Unknown;
            BootBanner = "";
        }
        if (State != ModuleSessionState.Disconnected)
        {
            State = ModuleSessionState.Disconnected;
            StateChanged?.Invoke();
            if (clearPreferred)
                _log.Info("Disconnected");
            else
                _log.Detail("Link closed; may auto-reconnect.");
        }
        else
        {
            State = ModuleSessionState.Disconnected;
        }
    }

    public void Dispose() => Disconnect();

    /// <summary>
    /// Enters Application without talking to the module, for callers that already know the
    /// application is running.
    /// </summary>
    public void MarkApplicationRunning(string? firmwareVersion = null)
    {
        if (!string.IsNullOrEmpty(firmwareVersion)) FirmwareVersion = firmwareVersion;
        StayConnected = true;
        PreferredPort ??= PortName;
        ApplicationSinceUtc = DateTimeOffset.UtcNow;
        SetState(ModuleSessionState.Application);
    }

    /// <summary>
    /// ApplicationSinceUtc is only filled in if empty, so entering Application again keeps the
    /// earlier time. Busy leaves it unchanged, and StateChanged fires on every call, even when the
    /// state is the same.
    /// </summary>
    private void SetState(ModuleSessionState state)
    {
        State = state;
        if (state == ModuleSessionState.Application)
            ApplicationSinceUtc ??= DateTimeOffset.UtcNow;
        if (state == ModuleSessionState.Disconnected)
            ApplicationSinceUtc = null;
        StateChanged?.Invoke();
    }
}

/// <summary>Classify serial traffic from SELRIVAN / bootloader firmware.</summary>
public static class ModuleProbe
{
    public static bool IsBootloaderBanner(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Blank text returns false before IsBootBanner is called.
        return SelrivanProgrammer.IsBootBanner(text);
    }

    public static bool IsSelrivanTraffic(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // A bootloader banner counts as module traffic; ConnectCore tells it apart from the
        // application's traffic before it takes the application path.
        if (IsBootloaderBanner(text)) return true;
        // Either tag matches anywhere in the text, in any case.
        if (text.Contains("SELRIVAN:", StringComparison.OrdinalIgnoreCase)) return true;
        if (text.Contains("SERIAL:SELRIVAN-", StringComparison.OrdinalIgnoreCase)) return true;
        // The telemetry form needs all three markers, matched case-sensitively, e.g. a line with
        // "M:", "APP:" and "Des:".
        if (text.Contains("M:") && text.Contains("APP:") && text.Contains("Des:")) return true;
        return false;
    }

    public static string? ParseFirmwareVersion(string? reply)
    {
        if (string.IsNullOrWhiteSpace(reply)) return null;
        // Needs three dot-separated numbers right after "SELRIVAN:". For example, "SELRIVAN:1.4.2" gives
        // "1.4.2".
        var m = System.Text.RegularExpressions.Regex.Match(reply, @"SELRIVAN:([0-9]+\.[0-9]+\.[0-9]+)");
        // Only the first match is used.
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Module variant from an ID? reply: an :NR / :NoRotary tag (also inside an SELRIVAN: line) means NoRotary;
    /// otherwise a firmware version means rotary.
    /// </summary>
    public static ModuleVariant ParseModuleVariant(string? reply)
    {
        if (string.IsNullOrWhiteSpace(reply)) return ModuleVariant.Unknown;
        // NR tags are checked before the version. So "SELRIVAN:1.4.2:NR" gives NoRotary, while
        // "SELRIVAN:1.4.2" gives Rotary. The lookahead keeps ":NR" followed by a letter from matching.
        if (System.Text.RegularExpressions.Regex.IsMatch(reply, ":NR(?![A-Za-z])", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return ModuleVariant.NoRotary;
        // Matches ":NOROTARY" anywhere, not only on a version line.
        if (reply.Contains(":NOROTARY", StringComparison.OrdinalIgnoreCase))
            return ModuleVariant.NoRotary;
        if (System.Text.RegularExpressions.Regex.IsMatch(reply, @"SELRIVAN:[^\r\n]*\bNOROTARY\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return ModuleVariant.NoRotary;
        // Also catches a tag separated by a space on the version line, e.g. "SELRIVAN:1.4.2 NR"
        // gives NoRotary.
        if (System.Text.RegularExpressions.Regex.IsMatch(reply, @"SELRIVAN:[^\r\n]*\bNR\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return ModuleVariant.NoRotary;
        // With no NR tag, a parsable version is taken as a rotary module; with neither, the result
        // is Unknown.
        if (ParseFirmwareVersion(reply) != null)
            return ModuleVariant.Rotary;
        return ModuleVariant.Unknown;
    }

    /// <summary>
    /// Parse SERIAL:SELRIVAN-328P-XXXX from reply or telemetry line.
    /// </summary>
    public static string? ParseSerial(string? reply)
    {
        if (string.IsNullOrWhiteSpace(reply)) return null;
        var m = System.Text.RegularExpressions.Regex.Match(
            reply, @"SERIAL:(SELRIVAN-328P-[0-9A-Fa-f]+)");
        // The prefix must match exactly, but the hex part may be any case and is uppercased. For
        // example, "SERIAL:SELRIVAN-328P-ab12" gives "SELRIVAN-328P-AB12".
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
    }
}
