using CommunityToolkit.Mvvm.ComponentModel;
using QuanoVex;

namespace SELRIVANConsole.Models;

/// <summary>Session state reported by <see cref="Services.IConnectionService"/>.</summary>
public enum ModuleSessionState
{
    /// <summary>
    /// Disconnected is listed first, so it is the default value.
    /// </summary>
    Disconnected,
    Application,
    Bootloader,
    Busy
}
