using System.Diagnostics;
using SelrivanDevice;
using Xunit;

namespace QuanoVex.Tests;

/// <summary>A socat pty pair with the module stand-in running in-process on its module end.</summary>
internal sealed class SerialBench : IDisposable
{
    private readonly Process _socat;
    private readonly string _dir = TestFiles.TempDir();

    public string ConsolePort => Path.Combine(_dir, "console");
    public Module? Device { get; }

    /// <summary>Starts the pair; with no stand-in arguments nothing answers on the port.</summary>
    public SerialBench(params string[]? standInArgs)
    {
        _socat = Process.Start(new ProcessStartInfo("socat",
            $"pty,raw,echo=0,link={_dir}/console pty,raw,echo=0,link={_dir}/module")
            { RedirectStandardError = true, UseShellExecute = false })!;
        var until = DateTime.UtcNow.AddSeconds(5);
        while (!(File.Exists(ConsolePort) && File.Exists(Path.Combine(_dir, "module"))))
        {
            if (DateTime.UtcNow > until) throw new InvalidOperationException("socat made no pty pair");
            Thread.Sleep(20);
        }
        if (standInArgs is null) return;
        Device = new Module(ModuleOptions.Parse(standInArgs.Prepend(Path.Combine(_dir, "module")).ToArray()));
        Device.Open(Path.Combine(_dir, "module"));
    }

    public void Dispose()
    {
        Device?.Dispose();
        try { _socat.Kill(); _socat.WaitForExit(2000); } catch (InvalidOperationException) { }
    }

    /// <summary>Reads the port until the text arrives; everything read so far.</summary>
    public static string ReadUntil(SelrivanProgrammer p, string text, int timeoutMs = 3000)
    {
        var acc = "";
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!acc.Contains(text) && DateTime.UtcNow < until) { acc += p.ReadAvailable(); Thread.Sleep(20); }
        return acc;
    }

    /// <summary>A programmer in application mode: HELLO, AUTH and RUN as the console's connect does.</summary>
    public SelrivanProgrammer StartApplication()
    {
        var p = new SelrivanProgrammer(ConsolePort);
        p.Open();
        var banner = p.ProbeBootloaderBanner(1600);
        Assert.True(p.AuthenticateAndRunApplication(ProductKeys.BootloaderSeedFor(banner)));
        return p;
    }
}

/// <summary>Reports progress on the caller's thread, so a test sees every value at once.</summary>
internal sealed class ProgressList : IProgress<int>
{
    public List<int> Values { get; } = new();
    public void Report(int value) => Values.Add(value);
}

[CollectionDefinition("serial", DisableParallelization = true)]
public class SerialCollection { }
