/*
 * Flashes a package file through an already open programmer on a worker thread and records each
 * attempt in a history list, newest first. A missing file returns false without touching the
 * programmer or the history. The programmer's log lines go to the detail log only while
 * FlashFirmware runs, and the bootloader seed is derived from whichever banner the flash sees.
 */
using System.IO;
using QuanoVex;
using SELRIVANConsole.Models;

namespace SELRIVANConsole.Services;

/// <summary>
/// Flashes a firmware package through an open programmer and keeps a flash history.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private readonly IAppLog _log;
    /// <summary>
    /// Held in memory only; each entry is inserted at index 0.
    /// </summary>
    private readonly List<FlashHistoryEntry> _history = new();

    public IReadOnlyList<FlashHistoryEntry> History => _history;

    public UpdateService(IAppLog log) => _log = log;

    public Task<bool> FlashLocalMbkAsync(SelrivanProgrammer programmer, string mbkPath, IProgress<int>? progress) =>
        Task.Run(() =>
        {
            if (!File.Exists(mbkPath))
            {
                _log.Error("Firmware file not found.");
                _log.Detail("Missing package: " + mbkPath);
                return false;
            }

            // Forward the programmer's log lines to the detail log during this flash only.
            programmer.Log += FlashLog;
            bool ok;
            try
            {
                ok = programmer.FlashFirmware(
                    mbkPath,
                    progress,
                    banner => ProductKeys.BootloaderSeedFor(banner));
            }
            finally
            {
                // Unsubscribed in finally, so a flash that throws still detaches FlashLog and a
                // later flash does not log each line twice.
                programmer.Log -= FlashLog;
            }

            var name = Path.GetFileName(mbkPath);
            // A failure that carries a LastError is recorded, reports that error and notes whether
            // the security handshake failed. A failure with no LastError falls through to the
            // generic message below.
            if (!ok)
            {
                var error = programmer.LastError;
                if (error != null)
                {
                    _history.Insert(0, new FlashHistoryEntry(DateTimeOffset.Now, name, false));
                    _log.Error(error);
                    _log.Detail(programmer.LastFailureWasAuth
                        ? "Flash failed at security handshake: " + name
                        : "Flash refused: " + name);
                    return false;
                }
            }

            _history.Insert(0, new FlashHistoryEntry(DateTimeOffset.Now, name, ok));
            if (ok) _log.Success("Firmware installed"); else _log.Error("Programming didn’t finish. Try again.");
            _log.Detail(ok ? "Flash OK: " + name : "Flash failed: " + name);
            return ok;
        });

    /// <summary>
    /// A named method rather than a lambda, so the -= above removes the same delegate that +=
    /// added.
    /// </summary>
    private void FlashLog(string m) => _log.Detail(m);
}
