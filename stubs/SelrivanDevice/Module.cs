// Stand-in for the boost-controller module's firmware: the serial link and update mode (the
// bootloader). Application mode is in Module.App.cs. Not the project's own code.

using System.IO.Ports;
using System.Security.Cryptography;
using QuanoVex;

namespace SelrivanDevice;

public sealed partial class Module : IDisposable
{
    private readonly ModuleOptions _options;
    private readonly object _gate = new();
    private readonly string _serialHex = Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
    private SerialPort? _port;
    private Thread? _reader, _ticker;
    private volatile bool _stop;

    // Update mode.
    private bool _inApp, _hello, _authOk;
    private int _authFails;
    private byte[]? _authNonce, _fileNonce;
    private DateTime _lastBanner;
    /// <summary>Application flash as plaintext pages (a programmer sends them masked).</summary>
    private readonly Dictionary<int, byte[]> _flash = new();

    public event Action<string>? Log;

    public Module(ModuleOptions options)
    {
        _options = options;
        if (!options.Blank)
        {
            uint version = options.Product switch
            {
                StandInProduct.Nr => 0x010805,
                StandInProduct.Mech => 0x010002,
                _ => 0x010704,
            };
            var app = new byte[MemoryMap.PageSize];
            Array.Fill(app, (byte)0x5A);
            _flash[0] = app;
            _flash[MemoryMap.MarkerAddr] = AppMarker.Build(new[] { (0, app) }, 0, MemoryMap.MarkerAddr, version, ProductId);
        }
        InitApplication();
    }

    private bool IsMech => _options.Product == StandInProduct.Mech;
    private byte[] UnitKey => IsMech ? MechBootloaderSeedKey.Bytes : BootloaderSeedKey.Bytes;
    /// <summary>The product id a variant-locked Hellcat bootloader accepts; null when not locked.</summary>
    private string? ProductId => _options.Product switch
    {
        StandInProduct.Hellcat => VariantDetect.MarkerRotary,
        StandInProduct.Nr => VariantDetect.MarkerNoRotary,
        _ => null,
    };
    private string Banner => _options.Product switch
    {
        StandInProduct.Nr => "BL:HC:NR SN:" + _serialHex,
        StandInProduct.Mech => "BL:328P:MECH SN:" + _serialHex,
        _ => "BL:HC SN:" + _serialHex,
    };

    public void Open(string portName)
    {
        _port = new SerialPort(portName, MemoryMap.Baud, Parity.None, 8, StopBits.One)
        {
            NewLine = "\n",
            ReadTimeout = 100,
            Handshake = Handshake.None,
        };
        _port.Open();
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "stand-in reader" };
        _ticker = new Thread(TickLoop) { IsBackground = true, Name = "stand-in ticker" };
        _reader.Start();
        _ticker.Start();
    }

    public void Dispose()
    {
        _stop = true;
        _reader?.Join(1000);
        _ticker?.Join(1000);
        try { _port?.Close(); } catch { }
        _port?.Dispose();
    }

    private void Send(string line)
    {
        var p = _port;
        if (p is null) return;
        try { lock (p) if (p.IsOpen) p.Write(line + "\n"); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException) { }
    }

    private void ReadLoop()
    {
        while (!_stop)
        {
            string line;
            try { line = _port!.ReadLine().Trim(); }
            catch (TimeoutException) { continue; }
            catch (Exception ex) when (ex is IOException or InvalidOperationException) { Thread.Sleep(50); continue; }
            if (line.Length == 0) continue;
            lock (_gate)
            {
                _lastLineAt = DateTime.UtcNow;
                Log?.Invoke("> " + line);
                if (_inApp) HandleApp(line); else HandleBoot(line);
            }
        }
    }

    private void TickLoop()
    {
        while (!_stop)
        {
            Thread.Sleep(100);
            lock (_gate)
            {
                if (_inApp) Tick();
                else if (_hello && DateTime.UtcNow - _lastBanner >= TimeSpan.FromMilliseconds(300))
                {
                    _lastBanner = DateTime.UtcNow;
                    Send(Banner);
                }
            }
        }
    }

    private void HandleBoot(string line)
    {
        if (_authFails >= 3) { Send("AUTH:LOCKED"); return; }
        if (line == "HELLO")
        {
            _hello = true;
            _lastBanner = DateTime.UtcNow;
            Send(Banner);
        }
        else if (line == "AUTH?")
        {
            _authNonce = RandomNumberGenerator.GetBytes(16);
            Send("NONCE:" + HmacSha256.ToHex(_authNonce));
        }
        else if (line.StartsWith("AUTH:"))
        {
            var expect = _authNonce is null ? null : HmacSha256.ToHex(HmacSha256.Compute(UnitKey, _authNonce));
            _authOk = expect is not null && string.Equals(expect, line[5..], StringComparison.OrdinalIgnoreCase);
            if (_authOk) { Send("AUTH:OK"); return; }
            Send(++_authFails >= 3 ? "AUTH:LOCKED" : "AUTH:FAIL");
        }
        else if (line.StartsWith("ERASE:")) Send(Erase(line[6..].Split(':')));
        else if (line.StartsWith("WRITE:")) Send(Write(line[6..].Split(':')));
        else if (line == "RUN")
        {
            if (!_authOk || AppVersion() is null) { Send("ERR:BAD_IMAGE"); return; }
            Send("OK");
            StartApplication();
        }
    }

    private string Erase(string[] parts)
    {
        if (!_authOk) return "ERR:LOCKED";
        var nonce = HmacSha256.FromHex(parts[0]);
        if (nonce.Length != 16) return "ERR:BAD_IMAGE";
        if (ProductId is { } id)
        {
            // A variant-locked unit checks the package's marker page before erasing.
            if (parts.Length < 2) return "ERR:BAD_IMAGE";
            var marker = HmacSha256.FromHex(parts[1]);
            if (marker.Length != MemoryMap.PageSize) return "ERR:BAD_IMAGE";
            FirmwareCrypto.XorPage(UnitKey, nonce, MemoryMap.MarkerAddr, marker);
            if (System.Text.Encoding.ASCII.GetString(marker, 0, 4) != "MMXA") return "ERR:BAD_IMAGE";
            if (System.Text.Encoding.ASCII.GetString(marker, AppMarker.ProductIdOffset, AppMarker.ProductIdLength) != id)
                return "ERR:WRONG_VARIANT";
        }
        _flash.Clear();
        _fileNonce = nonce;
        return "OK";
    }

    private string Write(string[] parts)
    {
        if (_fileNonce is null) return "ERR:STATE";
        if (parts.Length != 2) return "ERR:FORMAT";
        int addr = Convert.ToInt32(parts[0], 16);
        var page = HmacSha256.FromHex(parts[1]);
        if (page.Length != MemoryMap.PageSize) return "ERR:FORMAT";
        FirmwareCrypto.XorPage(UnitKey, _fileNonce, addr, page);
        _flash[addr] = page;
        return "OK";
    }

    /// <summary>The version in a valid marker page (its CRC matches the app region), else null.</summary>
    private uint? AppVersion()
    {
        if (!_flash.TryGetValue(MemoryMap.MarkerAddr, out var marker)) return null;
        if (System.Text.Encoding.ASCII.GetString(marker, 0, 4) != "MMXA") return null;
        var region = new byte[MemoryMap.AppRegionLen];
        Array.Fill(region, (byte)0xFF);
        foreach (var (addr, page) in _flash)
            if (addr + page.Length <= region.Length) Buffer.BlockCopy(page, 0, region, addr, page.Length);
        if (Crc32.Compute(region) != BitConverter.ToUInt32(marker, 8)) return null;
        return BitConverter.ToUInt32(marker, 16);
    }
}
