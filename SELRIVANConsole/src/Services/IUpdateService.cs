/*
 * Flashes a local mbk file through a programmer, reporting integer progress, and exposes flash
 * history.
 */
using SELRIVANConsole.Models;
using QuanoVex;

namespace SELRIVANConsole.Services;

public interface IUpdateService
{
    Task<bool> FlashLocalMbkAsync(SelrivanProgrammer programmer, string mbkPath, IProgress<int> progress);
    IReadOnlyList<FlashHistoryEntry> History { get; }
}
