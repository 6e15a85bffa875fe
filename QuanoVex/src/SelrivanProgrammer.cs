using System.Diagnostics;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace QuanoVex;

public sealed partial class SelrivanProgrammer : IDisposable
{
    /// <summary>
    /// Null until Open succeeds and again after Close; every member that touches the port reads
    /// this field once into a local or checks IsOpen first.
    /// </summary>
    private SerialPort? _port;
    private readonly string _portName;
    private readonly int _baud;

    public event Action<string>? Log;

    /// <summary>Last human-readable reason for an update failure (null on success).</summary>
    public string? LastError { get; private set; }

    /// <summary>True when the last update failure was a security authentication failure.</summary>
    public bool LastFailureWasAuth { get; private set; }

    /// <summary>Variant of the connected app, supplied by the caller.
    /// Used only to cross-check the package.</summary>
    public HcVariant KnownAppVariant { get; set; } = HcVariant.Unknown;

    /// <summary>
    /// Recomputed from LastBanner on each read, so it follows whichever banner Handshake,
    /// ProbeBootloaderBanner or SettleAndConfirmBootloader stored last.
    /// </summary>
    public SelrivanProduct BootloaderProduct => ProductDetect.FromBootBanner(LastBanner);

    public bool IsOpen => _port?.IsOpen ?? false;

    /// <summary>Expose the underlying SerialPort so callers (UI) can read RTS/CTS lines.</summary>
    public SerialPort? UnderlyingPort => _port;

    /// <summary>The last bootloader banner received from the device.</summary>
    public string LastBanner { get; private set; } = "";

    public SelrivanProgrammer(string portName, int baud = MemoryMap.Baud)
    {
        _portName = portName;
        _baud = baud;
    }

    public void Open()
    {
        // Disposes any previous port first, so calling Open twice never leaves two handles on the
        // same device.
        Close();
        _port = new SerialPort(_portName, _baud, Parity.None, 8, StopBits.One)
        {
            DtrEnable = false,    // never assert DTR (no reset on open)
            RtsEnable = false,
            ReadTimeout = 400,
            WriteTimeout = 2000,
            Handshake = System.IO.Ports.Handshake.None,
            ReadBufferSize = 65536,
            WriteBufferSize = 4096,
            NewLine = "\n",
        };
        _port.Open();

        // Keep DTR and RTS low after opening.
        try { _port.DtrEnable = false; _port.RtsEnable = false; } catch { }
        Log?.Invoke($"Opened {_portName} @ {_baud} 8N1");

        // Stabilise: let USB settle, then drop whatever was buffered.
        Thread.Sleep(150);
        try
        {
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }
        catch { }
    }

    /// <summary>
    /// Open with retries; useful when cancelling a previous attempt (port may briefly
    /// report "access denied").
    /// </summary>
    public void OpenWithRetry(int attempts = 5, int delayMs = 250)
    {
        Exception? last = null;
        // The wait grows linearly: with the defaults it sleeps 250, 500, 750, 1000 and 1250 ms,
        // about 3.75 s in all before giving up.
        for (int i = 1; i <= attempts; i++)
        {
            try
            {
                Open();
                return;
            }
            catch (UnauthorizedAccessException ex) { last = ex; try { Close(); } catch { } Thread.Sleep(delayMs * i); }
            catch (IOException ex) { last = ex; try { Close(); } catch { } Thread.Sleep(delayMs * i); }
        }
        // Rethrows the last access or IO error; other exception types from Open are not caught and
        // escape on the first attempt.
        throw last ?? new IOException("Could not open " + _portName + ".");
    }

    public void Close()
    {
        // The field is cleared before closing, so a concurrent WriteCommand sees null and returns
        // instead of writing to a port being disposed.
        var p = _port;
        _port = null;
        if (p == null) return;
        // Locks on the port object itself, the same lock WriteCommand takes, so a close never
        // interleaves with a write in progress.
        lock (p)
        {
            try { if (p.IsOpen) p.Close(); } catch { }
            try { p.Dispose(); } catch { }
        }
    }

    /// <summary>Send a text command over the serial port.</summary>
    public void WriteCommand(string command)
    {
        var p = _port;
        if (p == null || !p.IsOpen) return;
        // The device protocol is newline-terminated; a command that already ends in "\n" gets no
        // second terminator.
        if (!command.EndsWith("\n")) command += "\n";
        lock (p)
        {
            // Checked again inside the lock because Close may have run between the first check and
            // taking the lock.
            if (!p.IsOpen) return;
            p.Write(command);
        }
    }

    /// <summary>
    /// Assert RTS and DTR together, hold briefly, release. The module reboots into
    /// bootloader.
    /// </summary>
    public void PulseReset(int holdMs = 80)
    {
        if (_port == null || !_port.IsOpen)
            throw new InvalidOperationException("Port is not open.");

        Log?.Invoke("Pulsing RTS+DTR to reset the module...");
        try { _port.DiscardInBuffer(); _port.DiscardOutBuffer(); } catch { }
        // Both lines are dropped low first so the pulse is a clean low-high-low edge even if they
        // were left high.
        _port.RtsEnable = false;
        _port.DtrEnable = false;
        Thread.Sleep(20);
        _port.RtsEnable = true;
        _port.DtrEnable = true;
        Thread.Sleep(holdMs);
        _port.RtsEnable = false;
        _port.DtrEnable = false;
        // Give it 150 ms to settle before reading.
        Thread.Sleep(150);
    }

    /// <summary>
    /// Returns the first complete line starting with any prefix, compared case-insensitively; other
    /// lines are logged and dropped. Returns "" on timeout, never null.
    /// </summary>
    private string WaitForLineStartingWithAny(string[] prefixes, int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        string buf = "";
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            buf += ReadAvailable();
            // Caps the pending text: past 16384 chars only the last 4096 are kept, so an endless
            // stream with no newline cannot grow memory without bound.
            if (buf.Length > 16384) buf = buf.Substring(buf.Length - 4096);
            int idx;
            while ((idx = buf.IndexOf('\n')) >= 0)
            {
                var line = buf.Substring(0, idx).TrimEnd('\r', '\n', ' ', '\t');
                buf = buf.Substring(idx + 1);
                // Blank lines, including bare "\r\n", are skipped before matching so an empty
                // prefix test is never run against them.
                if (line.Length == 0) continue;
                foreach (var p in prefixes)
                    if (line.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                        return line;
                Log?.Invoke("< " + line);
            }
            Thread.Sleep(10);
        }
        // A partial line left in the buffer at timeout is discarded, not returned.
        return "";
    }

    /// <summary>Wait for ANY known SELRIVAN bootloader banner — SELRIVAN-AIM or Hellcat
    /// variant-locked (BL:HC / BL:HC:NR).</summary>
    private string WaitForBanner(int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        string buf = "";
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            buf += ReadAvailable();
            if (buf.Length > 16384) buf = buf.Substring(buf.Length - 4096);
            int idx;
            while ((idx = buf.IndexOf('\n')) >= 0)
            {
                // Unlike WaitForLineStartingWithAny, non-banner lines are dropped silently and
                // blank lines fall through to IsBootBanner, which rejects them.
                var line = buf.Substring(0, idx).TrimEnd('\r', ' ', '\t');
                buf = buf.Substring(idx + 1);
                if (IsBootBanner(line))
                    return line;
            }
            Thread.Sleep(20);
        }
        return "";
    }

    /// <summary>True if the given banner is one of our SELRIVAN bootloader banners
    /// (classic SELRIVAN-AIM BL:328P or Hellcat variant-locked BL:HC...).</summary>
    public static bool IsBootBanner(string s)
        => !string.IsNullOrEmpty(s) && (s.Contains("BL:328P", StringComparison.OrdinalIgnoreCase)
                                     || VariantDetect.IsVariantLockedBanner(s));

    public bool IsInBootloader(string banner) => IsBootBanner(banner);

    /// <summary>Extract the 12-hex-char serial printed as "SN:%012llX".</summary>
    public static string ParseSerialFromBanner(string banner)
    {
        // Needs exactly 12 hex digits after "SN:"; the result is upper-cased so serials compare
        // equal whatever case the device printed.
        var m = Regex.Match(banner, @"SN:([0-9A-Fa-f]{12})");
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : "";
    }

    /// <summary>
    /// Listen for a bootloader banner, pulsing RTS/DTR if none arrives, and reply with
    /// HELLO to confirm we are a programmer. Returns the banner or "" on timeout.
    /// </summary>
    public string Handshake()
    {
        if (!IsOpen) Open();

        // If the module is already in bootloader, no reset is needed.
        Log?.Invoke("Listening for update mode...");
        // A short first listen catches a module already sitting in bootloader and avoids an
        // unneeded reset.
        var b = WaitForBanner(400);
        if (IsBootBanner(b))
        {
            LastBanner = b;
            // Only this branch pauses after HELLO, giving the reply time to arrive before the
            // caller sends its next command.
            WriteLine("HELLO\n");
            Thread.Sleep(60);
            return b;
        }

        // Otherwise pulse RESET and catch the bootloader's next banner.
        PulseReset();
        Log?.Invoke("Starting firmware update...");
        // HELLO goes out straight after the reset so the bootloader sees a programmer during its
        // startup window.
        WriteLine("HELLO\n");
        b = WaitForBanner(800);
        if (IsBootBanner(b))
        {
            LastBanner = b;
            return b;
        }

        // A second HELLO with a longer wait covers a bootloader that boots slower than 800 ms or
        // missed the first HELLO.
        WriteLine("HELLO\n");
        b = WaitForBanner(1200);
        if (IsBootBanner(b))
        {
            LastBanner = b;
            return b;
        }

        Log?.Invoke("Update mode not detected.");
        return "";
    }

    /// <summary>
    /// Listen for a few seconds; if the chip is already in bootloader, capture the banner.
    /// Does NOT assert RESET. If no banner arrives, the caller should then call Handshake().
    /// </summary>
    public string ProbeBootloaderBanner(int listenMs = 2000)
    {
        if (!IsOpen) Open();
        // Drops stale application output so an old line cannot be taken for a fresh banner.
        _port!.DiscardInBuffer();

        // Listen for one bootloader banner interval first.
        var b = WaitForBanner(Math.Min(900, listenMs));
        if (IsBootBanner(b)) { LastBanner = b; return b; }

        // Nudge the module: send HELLO in case bootloader is alive but waiting for input.
        int remaining = Math.Max(300, (listenMs - 900) / 2);
        for (int i = 0; i < 2; i++)
        {
            WriteLine("HELLO\n");
            b = WaitForBanner(remaining);
            if (IsBootBanner(b)) { LastBanner = b; return b; }
        }
        return "";
    }

    /// <summary>Last AUTH failure detail (null when Ok or not attempted).</summary>
    public string? LastAuthDetail { get; private set; }

    /// <summary>Outcome of the device security handshake.</summary>
    public enum AuthResult { Ok, Fail, Locked, NoResponse, NoLocalKey }

    /// <summary>
    /// Run the AUTH handshake given the unit's 32-byte key, with retries.
    /// Retries only on transient <see cref="AuthResult.NoResponse"/> (garbled or
    /// missing reply): it settles, reconfirms the bootloader, and tries again.
    /// A firm rejection, a LOCKED lockout, or a missing key stop immediately.
    /// </summary>
    public AuthResult Authenticate(byte[]? deviceKey, int attempts = 3)
    {
        if (!IsOpen) throw new InvalidOperationException("Port is not open.");
        if (deviceKey is null || deviceKey.Length != 32)
        {
            LastAuthDetail = "no local key";
            return AuthResult.NoLocalKey;
        }

        AuthResult last = AuthResult.NoResponse;
        // At least one attempt always runs, even when attempts is zero or negative.
        for (int attempt = 1; attempt <= Math.Max(1, attempts); attempt++)
        {
            last = AuthenticateOnce(deviceKey);
            if (last == AuthResult.Ok) { LastAuthDetail = null; return last; }
            // Fail, Locked and NoLocalKey return at once; retrying a firm rejection could push the
            // module further toward lockout.
            if (last != AuthResult.NoResponse) return last;   // firm rejection / locked

            Log?.Invoke($"AUTH attempt {attempt}/{attempts}: no response " +
                        $"({LastAuthDetail ?? "timeout"}).");
            // No settle after the final attempt, since nothing follows it.
            if (attempt < attempts)
                SettleAndConfirmBootloader();   // flush stale bytes, reconfirm banner, retry
        }
        return last;
    }

    /// <summary>
    /// Settle the link after a transient auth failure: flush buffered garbage and wait
    /// for the bootloader banner to reappear, confirming the module is still there to
    /// retry against. Returns true when the bootloader is confirmed back.
    /// </summary>
    public bool SettleAndConfirmBootloader()
    {
        var p = _port;
        if (p == null || !p.IsOpen) return false;

        // Binary bytes left from a garbled reply may still be arriving; the pause lets them land
        // before the buffers are flushed.
        Thread.Sleep(80);                     // let stray / binary bytes drain
        try { lock (p) { p.DiscardInBuffer(); p.DiscardOutBuffer(); } } catch { }

        // Ask for a banner, then drop the HELLO reply so the next AUTH? read starts clean.
        WriteLine("HELLO\n");
        var b = WaitForBanner(800);
        Thread.Sleep(60);
        // Drops the banner and any HELLO reply so the next AUTH? read starts on an empty buffer.
        try { lock (p) { p.DiscardInBuffer(); } } catch { }

        if (IsBootBanner(b)) { LastBanner = b; return true; }
        return false;
    }

    /// <summary>One AUTH exchange: send AUTH?, parse NONCE, send HMAC, parse verdict.</summary>
    private AuthResult AuthenticateOnce(byte[] deviceKey)
    {
        LastAuthDetail = null;
        try { _port!.DiscardInBuffer(); } catch { }

        WriteLine("AUTH?\n");
        string nonceLine = WaitForLineStartingWithAny(
            new[] { "NONCE:", "AUTH:", "ERR:" }, 1500);
        if (string.IsNullOrEmpty(nonceLine))
        {
            LastAuthDetail = "no reply to AUTH?";
            return AuthResult.NoResponse;
        }
        Log?.Invoke("< " + nonceLine);

        // An ERR: reply is a rejection; ERR:LOCKED... is a lockout.
        if (nonceLine.StartsWith("ERR:", StringComparison.OrdinalIgnoreCase))
        {
            LastAuthDetail = nonceLine;
            return nonceLine.StartsWith("ERR:LOCKED", StringComparison.OrdinalIgnoreCase)
                ? AuthResult.Locked : AuthResult.Fail;
        }

        // Locked module replies AUTH:LOCKED / AUTH:LOCKED:T:N.
        if (nonceLine.StartsWith("AUTH:LOCKED", StringComparison.OrdinalIgnoreCase))
        {
            LastAuthDetail = nonceLine;
            return AuthResult.Locked;
        }
        // Any other prefix counts as NoResponse, not Fail, so Authenticate retries it as a garbled
        // line.
        if (!nonceLine.StartsWith("NONCE:", StringComparison.OrdinalIgnoreCase))
        {
            LastAuthDetail = "unexpected reply " + nonceLine;
            return AuthResult.NoResponse;
        }

        var nonceHex = nonceLine.Substring("NONCE:".Length).Trim();
        // The nonce must be exactly 32 hex chars, i.e. 16 bytes; anything else is treated as a
        // transient garble and retried.
        if (nonceHex.Length != 32)
        {
            LastAuthDetail = "malformed NONCE";
            return AuthResult.NoResponse;
        }

        var nonce = HmacSha256.FromHex(nonceHex);

        // The programmer's half of the handshake is HMAC-SHA256(deviceKey, nonce).
        var respHex = HmacSha256.ToHex(HmacSha256.Compute(deviceKey, nonce));
        WriteLine($"AUTH:{respHex}\n");
        // The verdict is read with the same prefixes as the nonce; any AUTH: line other than
        // AUTH:OK is a rejection.
        string verdict = WaitForLineStartingWithAny(new[] { "AUTH:", "ERR:" }, 2000);
        if (string.IsNullOrEmpty(verdict))
        {
            LastAuthDetail = "no AUTH verdict";
            return AuthResult.NoResponse;
        }
        Log?.Invoke("< " + verdict);
        if (verdict.StartsWith("AUTH:OK", StringComparison.OrdinalIgnoreCase)) return AuthResult.Ok;

        LastAuthDetail = verdict;
        // Any verdict naming LOCKED is a lockout, whatever its prefix.
        return verdict.Contains("LOCKED", StringComparison.OrdinalIgnoreCase)
            ? AuthResult.Locked : AuthResult.Fail;
    }

    private bool ExpectOk(int timeoutMs = 400)
    {
        return ExpectOk(timeoutMs, out _);
    }

    private bool ExpectOk(int timeoutMs, out string line)
    {
        line = WaitForLineStartingWithAny(new[] { "OK", "ERR", "BAD" }, timeoutMs);
        // Matching is by prefix, so any line starting with "OK" counts as acknowledgement.
        if (line.StartsWith("OK", StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.IsNullOrEmpty(line)) Log?.Invoke("ERROR from device: " + line);
        return false;
    }

    /// <summary>Send the bootloader RUN command and wait for OK (returns false on stray HELLO/ERR).</summary>
    public bool RunApplication(int timeoutMs = 1500)
    {
        if (!IsOpen) return false;
        WriteLine("RUN\n");
        // A reply matching neither prefix within the timeout returns false, so a stray HELLO
        // banner does not count as success.
        var line = WaitForLineStartingWithAny(new[] { "OK", "ERR:" }, timeoutMs);
        if (string.IsNullOrEmpty(line) || !line.StartsWith("OK", StringComparison.OrdinalIgnoreCase)) return false;
        // Gives the module time to leave the bootloader before the caller touches the port again.
        Thread.Sleep(120);
        return true;
    }

    public bool AuthenticateAndRunApplication(byte[]? deviceKey, int timeoutMs = 1500)
    {
        var auth = Authenticate(deviceKey);
        // NoResponse is not a refusal: the module is still told to RUN, so a silent bootloader
        // does not keep the unit stuck in update mode.
        if (auth is AuthResult.Fail or AuthResult.Locked or AuthResult.NoLocalKey) return false;
        return RunApplication(timeoutMs);
    }

    public bool FlashFirmware(string mbkPath, IProgress<int>? progress = null,
                              Func<string, byte[]?>? keyLookup = null)
    {
        LastError = null;
        LastFailureWasAuth = false;
        if (!IsOpen) Open();

        FirmwareImage image;
        try { image = FirmwareImage.Read(mbkPath); }
        catch (Exception ex) { Log?.Invoke("Could not read firmware package: " + ex.Message); return false; }

        // Establish that the module is in bootloader mode.
        var banner = Handshake();
        // Falls back to one more HELLO, accepting a line starting with "BL:" only if it is a full
        // boot banner.
        if (!IsInBootloader(banner))
        {
            // The module may already be waiting in bootloader.
            WriteLine("HELLO\n");
            var line = WaitForLineStartingWithAny(new[] { "BL:" }, 1500);
            if (IsBootBanner(line)) LastBanner = line;
            else { Log?.Invoke("Module did not enter update mode. Aborting."); return false; }
        }

        // Cross-check the package against the unit's product (read from the bootloader
        // banner) before anything that can mutate the module (AUTH, ERASE).
        var unitProduct = BootloaderProduct;
        // The package is checked twice, by file path and then by the described identity; the first
        // mismatch message found is used.
        var pkg = VariantDetect.Describe(mbkPath, image);
        var productMismatch = ProductDetect.CheckPackageForUnit(mbkPath, unitProduct)
                              ?? ProductDetect.CheckPackageForUnit(pkg, unitProduct);
        if (productMismatch is not null)
        {
            LastError = productMismatch;
            Log?.Invoke($"Package/product mismatch (unit {unitProduct}, package " +
                        $"{System.IO.Path.GetFileName(mbkPath)}). Aborting before AUTH/ERASE.");
            return false;
        }
        bool locked = VariantDetect.IsVariantLockedBanner(LastBanner);
        // Mechanical units skip the variant check; the product check above has already covered
        // them.
        if (unitProduct != SelrivanProduct.Mechanical)
        {
            string? refusal = VariantDetect.CheckPackageVariant(pkg, LastBanner,
                KnownAppVariant);
            Log?.Invoke($"Package {System.IO.Path.GetFileName(mbkPath)}: {pkg.Variant} " +
                        $"({pkg.Source}); unit banner '{LastBanner}', app variant " +
                        $"{KnownAppVariant}.");
            if (refusal is not null)
            {
                LastError = refusal;
                Log?.Invoke("Package/variant mismatch. Aborting before AUTH/ERASE.");
                return false;
            }
        }

        // A variant-locked bootloader needs the package's marker page in the ERASE
        // command: refuse a package without one before anything is erased.
        byte[]? marker = image.MarkerPage(MemoryMap.MarkerAddr);
        if (locked && marker is null)
        {
            LastError = "This package has no marker page and cannot be installed on this " +
                        "unit.";
            return false;
        }

        // Hardware authentication gate (before any erase).
        var key = keyLookup is not null ? keyLookup(LastBanner) : null;
        // A key from keyLookup takes precedence; the built-in per-banner seed is used only when
        // the lookup is absent or returns null.
        key ??= ProductKeys.BootloaderSeedFor(LastBanner);
        // With no key from either source the AUTH step is skipped entirely and the flash goes
        // straight to ERASE.
        if (key is not null)
        {
            // Confirm the bootloader is still talking before authenticating.
            SettleAndConfirmBootloader();
            var auth = Authenticate(key);
            if (auth != AuthResult.Ok)
            {
                LastFailureWasAuth = true;
                LastError = auth switch
                {
                    AuthResult.NoResponse => "The module's update mode did not answer the " +
                        "security handshake (AUTH: no response). Unplug USB, wait 5 s, " +
                        "reconnect and try again.",
                    AuthResult.Locked => "The module refused the security handshake (" +
                        $"{LastAuthDetail ?? "LOCKED"}). Power-cycle the module " +
                        "(unplug USB and power), then try again.",
                    AuthResult.NoLocalKey =>
                        "This console build has no update key for this module.",
                    _ => $"Security handshake failed ({(LastAuthDetail ?? "AUTH:FAIL")}).",
                };
                Log?.Invoke($"AUTH failed ({auth}" + (LastAuthDetail is null
                    ? "" : $": {LastAuthDetail}") + "). Aborting before ERASE.");
                return false;
            }
        }

        // Erase application flash; a variant-locked bootloader also gets the marker page.
        WriteLine(locked
            ? $"ERASE:{HmacSha256.ToHex(image.FileNonce)}:{HmacSha256.ToHex(marker!)}\n"
            : $"ERASE:{HmacSha256.ToHex(image.FileNonce)}\n");
        if (!ExpectOk(4000, out var eraseReply))
        {
            // WRONG_VARIANT and BAD_IMAGE are refusals made before erasing, so the module is sent
            // RUN to return to its current firmware.
            if (eraseReply.Contains("WRONG_VARIANT", StringComparison.OrdinalIgnoreCase))
            {
                var bv = VariantDetect.FromBootBanner(LastBanner);
                LastError = $"The module refused this firmware: it is not for a " +
                    $"{VariantDetect.DisplayName(bv)}. Choose " +
                    $"{VariantDetect.SuggestedFile(bv)}. Nothing was erased; the module " +
                    $"keeps its current firmware.";
                Log?.Invoke("Bootloader refused the image (" + eraseReply +
                            ") before erasing.");
                RunApplication();
                return false;
            }
            if (eraseReply.Contains("BAD_IMAGE", StringComparison.OrdinalIgnoreCase))
            {
                LastError = "The module refused this package (not a valid firmware image " +
                            "for this unit). Nothing was erased; the module keeps its " +
                            "current firmware.";
                Log?.Invoke("Bootloader refused the image (" + eraseReply + ") before erasing.");
                RunApplication();
                return false;
            }
            if (eraseReply.Contains("LOCKED", StringComparison.OrdinalIgnoreCase))
            {
                LastFailureWasAuth = true;
                LastError = "The module is locked and refused erase (" + eraseReply +
                            "). Power-cycle the module and try again.";
            }
            // Any other ERASE failure, LOCKED included, leaves the module in bootloader with no
            // RUN sent, since the erase state is not known.
            Log?.Invoke("ERASE not acknowledged. Aborting.");
            return false;
        }

        // Stream pages with up to 3 retries for each.
        int done = 0;
        foreach (var (addr, data) in image.Pages)
        {
            var line = HexParser.BuildWriteLine(addr, data);
            bool ok = false;
            // Each page gets up to 3 writes with a 50 ms gap; one page failing all three aborts
            // the whole flash and leaves the module in bootloader.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                WriteLine(line);
                if (ExpectOk(1500)) { ok = true; break; }
                Thread.Sleep(50);
            }
            if (!ok) { Log?.Invoke($"Page 0x{addr:X6} write failed. Aborting."); return false; }
            done++;
            // Page writes cover 0 to 97 percent; the last 3 are reported only after RUN. Example:
            // page 10 of 40 gives 10*97/40 = 24.
            progress?.Report((int)(done * 97.0 / image.Pages.Count));
        }

        WriteLine("RUN\n");
        // The RUN reply is not checked: the flash is already complete, and success is reported
        // whatever the module answers.
        WaitForLineStartingWithAny(new[] { "OK", "ERR:" }, 800);
        progress?.Report(100);
        Log?.Invoke("Update complete.");
        return true;
    }

    public void Dispose() => Close();
}
