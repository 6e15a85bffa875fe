/*
 * Contract for a session with the module over a named port. It covers listing ports, connecting at
 * a baud rate that defaults to the MemoryMap constant, disconnecting, starting the application,
 * and auto-reconnecting. Through properties it exposes module identity (firmware, variant, serial,
 * product, boot banner) and a State; StateChanged carries no arguments, so listeners re-read those
 * properties.
 */
using SELRIVANConsole.Models;
using QuanoVex;

namespace SELRIVANConsole.Services;

public interface IConnectionService : IDisposable
{
    bool IsOpen { get; }
    ModuleSessionState State { get; }
    string PortName { get; }
    string FirmwareVersion { get; }
    ModuleVariant ModuleVariant { get; }
    bool IsNoRotary { get; }
    bool HasRotarySwitch { get; }
    string DeviceSerial { get; }
    SelrivanProduct Product { get; }
    string BootBanner { get; }
    SelrivanProgrammer Programmer { get; }
    bool UpdateInProgress { get; set; }
    string PreferredPort { get; }
    bool StayConnected { get; }
    DateTimeOffset? ApplicationSinceUtc { get; }

    event Action? StateChanged;

    IReadOnlyList<string> ListPorts();
    Task ConnectAsync(string portName, int baud = MemoryMap.Baud, bool quiet = false);
    void Disconnect(bool clearPreferred = true);
    Task<bool> RunApplicationAsync();
    void MarkApplicationRunning(string? firmwareVersion = null);
    Task<bool> TryAutoReconnectAsync();
}

/// <summary>Hardware variant decoded from the firmware version string.</summary>
public enum ModuleVariant
{
    Unknown,
    Rotary,
    NoRotary
}
