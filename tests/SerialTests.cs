using Xunit;

namespace QuanoVex.Tests;

[Collection("serial")]
public class ProgrammerTests
{
    [Fact]
    public void FlashFirmware_ProgramsABlankNrUnit_WhichThenRunsThePackage()
    {
        using var bench = new SerialBench("--product", "nr", "--blank");
        using var p = new SelrivanProgrammer(bench.ConsolePort);
        p.Open();
        Assert.StartsWith("BL:HC:NR", p.ProbeBootloaderBanner(1600));
        // A blank unit refuses RUN even with the right key, so this returns false while the
        // bootloader stays usable for flashing.
        Assert.False(p.AuthenticateAndRunApplication(BootloaderSeedKey.Bytes));   // blank: RUN refused

        // The version 0x010900 packs 1, 9 and 0 into one byte each, which the ID? reply below
        // shows as 1.9.0.
        var pkg = TestFiles.BuildPackage(TestFiles.TempDir(), "WELRETEC_SELRIVAN_NR_1.9.0.mbk", "HCNR", 0x010900);
        var progress = new ProgressList();
        Assert.True(p.FlashFirmware(pkg, progress), p.LastError);
        Assert.Equal(100, progress.Values[^1]);
        // Order() sorts ascending, so equality means progress never went backwards.
        Assert.Equal(progress.Values.Order(), progress.Values);

        p.WriteCommand("ID?");
        Assert.Contains("SELRIVAN:1.9.0:NR", SerialBench.ReadUntil(p, "SELRIVAN:"));
    }

    /// <summary>
    /// Each row pairs a unit with a package tagged for other hardware; keeps is the ID the unit's
    /// own application still reports afterwards.
    /// </summary>
    [Theory]
    [InlineData("nr", "WELRETEC_SELRIVAN_1.9.0.mbk", "HCRT", "SELRIVAN:1.8.5:NR")]
    [InlineData("hellcat", "WELRETEC_SELRIVAN_MECH_1.1.0.mbk", "MECH", "SELRIVAN:1.7.4")]
    public void FlashFirmware_RefusesTheOtherHardwaresPackage_BeforeErasing(string unit, string file, string tag, string keeps)
    {
        using var bench = new SerialBench("--product", unit);
        using var p = new SelrivanProgrammer(bench.ConsolePort);
        p.Open();
        p.ProbeBootloaderBanner(1600);

        var pkg = TestFiles.BuildPackage(TestFiles.TempDir(), file, tag, 0x010900);
        Assert.False(p.FlashFirmware(pkg));
        Assert.Contains("Wrong firmware", p.LastError);
        // This flag separates a refused package from a failed handshake, so the caller can tell
        // which one happened.
        Assert.False(p.LastFailureWasAuth);

        // Nothing was erased: the unit still starts its own application.
        Assert.True(p.AuthenticateAndRunApplication(BootloaderSeedKey.Bytes));
        p.WriteCommand("ID?");
        Assert.Contains(keeps, SerialBench.ReadUntil(p, keeps));
    }

    [Fact]
    public void AWrongKey_FailsTheHandshake()
    {
        using var bench = new SerialBench("--product", "hellcat");
        using var p = new SelrivanProgrammer(bench.ConsolePort);
        p.Open();
        p.ProbeBootloaderBanner(1600);
        var wrong = Enumerable.Repeat((byte)0x11, 32).ToArray();
        Assert.Equal(SelrivanProgrammer.AuthResult.Fail, p.Authenticate(wrong));

        var pkg = TestFiles.BuildPackage(TestFiles.TempDir(), "WELRETEC_SELRIVAN_1.9.0.mbk", "HCRT", 0x010900);
        // The key callback returns the wrong key whatever the banner, so the flash stops at AUTH
        // and LastFailureWasAuth is set.
        Assert.False(p.FlashFirmware(pkg, null, _ => wrong));
        Assert.True(p.LastFailureWasAuth);
        Assert.Contains("AUTH:FAIL", p.LastError);
    }
}

[Collection("serial")]
public class ControllerTests
{
    [Fact]
    public void Controller_ReadsAndWritesTheUnit_AfterAuth2()
    {
        // With --fault 3, fault 3 is both current and stored, as the fault checks below expect.
        using var bench = new SerialBench("--product", "hellcat", "--fault", "3");
        using var p = bench.StartApplication();
        using var c = new SelrivanController(p.UnderlyingPort!, SelrivanProduct.Hellcat);
        var snapshots = new List<TelemetrySnapshot>();
        // The list is locked on add and on read, so the event handler and the test thread never
        // touch it at once.
        c.SnapshotReceived += s => { lock (snapshots) snapshots.Add(s); };
        c.Start();

        // Eleven points with a fractional last value check that the write and read-back keep
        // floats exactly.
        var street = new[] { 100f, 95f, 90f, 80f, 70f, 60f, 50f, 40f, 30f, 20f, 10.5f };
        // Before Authenticate the unit rejects writes and answers CS with ERR:NEEDS_AUTH2.
        Assert.False(c.WriteCsv("SW:", street));
        Assert.Equal("ERR:NEEDS_AUTH2", c.Command("CS", 1500));
        Assert.False(c.IsAuthenticated);

        Assert.True(c.Authenticate(2500));
        Assert.True(c.IsAuthenticated);
        Assert.True(c.WriteCsv("SW:", street));
        Assert.Equal(street, c.ReadMap("S?", "SCURVE", "SEND"));
        Assert.Equal(8, c.ReadMap("L?", "LCURVE", "LEND")!.Length);

        Assert.Equal(5f, c.ReadCal()!["KP"]);
        Assert.True(c.WriteCalKey("KP", 2.25f));
        Assert.Equal(2.25f, c.ReadCal()!["KP"]);
        Assert.False(c.WriteCalKey("NOSUCHKEY", 1));
        Assert.True(c.SaveSettings());

        var faults = c.ReadFaults()!.Value;
        Assert.Equal(3, faults.Current);
        Assert.Equal(new[] { 3 }, faults.Stored);
        Assert.True(c.ClearStoredFaults());
        Assert.Empty(c.ReadFaults()!.Value.Stored);

        lock (snapshots) Assert.NotEmpty(snapshots);
        lock (snapshots) Assert.Equal(SelrivanMode.Fault, snapshots[^1].Mode);
    }
}

[Collection("serial")]
public class CalibrationFlowTests
{
    [Fact]
    public void Session_RunsThroughTheWindow_AndPutsTheFinishModeBack()
    {
        using var bench = new SerialBench("--product", "mech");
        using var p = bench.StartApplication();
        using var c = new SelrivanController(p.UnderlyingPort!, SelrivanProduct.Mechanical);
        c.Start();
        Assert.True(c.Authenticate(2500));
        var diag = c.ReadDiagnostics()!;
        Assert.True(diag.Homed);
        Assert.Equal(11, c.ReadLeastMap()!.Length);

        var flow = new MechCalibrationFlow(c);
        // With the pedal at 30 the flow refuses to start with "PEDAL" and leaves CALAUTO at 1.
        bench.Device!.PedalPct = 30;
        Assert.Equal("PEDAL", flow.Start());
        Assert.Equal(1f, c.ReadCal()!["CALAUTO"]);
        bench.Device.PedalPct = 0;

        Assert.Null(flow.Start());
        // A started session turns CALAUTO off; Save at the end puts it back to 1.
        Assert.Equal(0f, c.ReadCal()!["CALAUTO"]);
        MechCalStatus? st;
        var seen = new HashSet<MechCalWindow>();
        var until = DateTime.UtcNow.AddSeconds(15);
        // Polls every 100 ms for up to 15 s; seen.Add means ConfirmDone is tried once, when a
        // NotOpen hold is first seen, and must answer "NOTOPEN".
        do
        {
            st = flow.Poll();
            if (st?.State == MechCalState.Hold && seen.Add(st.Window) && st.Window == MechCalWindow.NotOpen)
                Assert.Equal("NOTOPEN", flow.ConfirmDone(st));
            Thread.Sleep(100);
        } while (!(st?.State == MechCalState.Hold && st.Window == MechCalWindow.InWindow) && DateTime.UtcNow < until);
        Assert.Contains(MechCalWindow.NotOpen, seen);

        // Confirming inside the window succeeds and moves the session to Done.
        Assert.Null(flow.ConfirmDone(st!));
        Assert.Equal(MechCalState.Done, flow.Poll()!.State);
        Assert.Null(flow.Exit());
        Assert.True(flow.Save());
        Assert.Equal(1f, c.ReadCal()!["CALAUTO"]);
        var after = flow.Poll()!;
        Assert.Equal(MechCalState.Off, after.State);
        Assert.NotNull(after.LastDeg);
    }
}
