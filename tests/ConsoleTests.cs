using System.Collections.ObjectModel;
using SELRIVANConsole.Logging.Models;
using SELRIVANConsole.Logging.Services;
using SELRIVANConsole.Models;
using SELRIVANConsole.Services;
using Xunit;

namespace QuanoVex.Tests;

/// <summary>Stands in for the WPF-bound AppLog: keeps every line it is given.</summary>
internal sealed class TestLog : IAppLog
{
    public ObservableCollection<string> Lines { get; } = new();
    public List<string> Details { get; } = new();
    /// <summary>
    /// The log folder is the temp folder, so SupportLogPath names a support.mbclog file there.
    /// </summary>
    public string LogDirectory => Path.GetTempPath();
    public string SupportLogPath => Path.Combine(LogDirectory, "support.mbclog");
    /// <summary>
    /// Each level stores its message behind a fixed prefix ("INFO ", "OK ", "WARN ", "ERR "), and
    /// the assertions below match on exactly these prefixes.
    /// </summary>
    public void Info(string userMessage) => Add("INFO " + userMessage);
    public void Success(string userMessage) => Add("OK " + userMessage);
    public void Warn(string userMessage) => Add("WARN " + userMessage);
    public void Error(string userMessage) => Add("ERR " + userMessage);
    public void Detail(string technicalMessage) { lock (Details) Details.Add(technicalMessage); }
    /// <summary>
    /// Adds lock the collection itself, and Detail locks Details the same way, so messages logged
    /// from more than one thread do not interleave inside List or ObservableCollection.
    /// </summary>
    private void Add(string line) { lock (Lines) Lines.Add(line); }
}

[Collection("serial")]
public class ConnectionTests
{
    [Fact]
    public async Task Connect_StartsTheApplication_AndDisconnectClearsTheIdentity()
    {
        using var bench = new SerialBench("--product", "nr");
        var log = new TestLog();
        using var conn = new ConnectionService(log);
        await conn.ConnectAsync(bench.ConsolePort, 115200, false);

        Assert.Equal(ModuleSessionState.Application, conn.State);
        Assert.Equal("1.8.5", conn.FirmwareVersion);
        // nr is a variant of the Hellcat product, not a product of its own, so Product reads
        // Hellcat and the variant carries the NoRotary part.
        Assert.Equal(SelrivanProduct.Hellcat, conn.Product);
        Assert.Equal(ModuleVariant.NoRotary, conn.ModuleVariant);
        Assert.Matches("^[0-9A-F]{12}$", conn.DeviceSerial);   // from the boot banner
        // A successful connect remembers its port; the refused connect below leaves PreferredPort
        // null.
        Assert.Equal(bench.ConsolePort, conn.PreferredPort);
        Assert.Contains("OK Connected", log.Lines);

        conn.Disconnect(true);
        // Disconnecting must clear every identity field: version and serial to null and product
        // back to Unknown.
        Assert.Equal(ModuleSessionState.Disconnected, conn.State);
        Assert.Null(conn.FirmwareVersion);
        Assert.Null(conn.DeviceSerial);
        Assert.Equal(SelrivanProduct.Unknown, conn.Product);
    }

    [Fact]
    public async Task Connect_ToABlankUnit_StaysInUpdateMode()
    {
        using var bench = new SerialBench("--product", "hellcat", "--blank");
        var log = new TestLog();
        using var conn = new ConnectionService(log);
        await conn.ConnectAsync(bench.ConsolePort, 115200, false);

        Assert.Equal(ModuleSessionState.Bootloader, conn.State);
        Assert.StartsWith("BL:HC SN:", conn.BootBanner);
        Assert.Contains(log.Lines, l => l.StartsWith("WARN") && l.Contains("update mode"));

        // Said HELLO once, the unit now repeats its banner: a second connect still finds update mode.
        conn.Disconnect(false);
        await conn.ConnectAsync(bench.ConsolePort, 115200, false);
        Assert.Equal(ModuleSessionState.Bootloader, conn.State);
    }

    [Fact]
    public async Task Connect_WhereNothingAnswers_IsRefused()
    {
        // Nothing answers on this port, so the connect has to come back without throwing, stay
        // Disconnected, remember no port and report an ERR line.
        using var bench = new SerialBench(null);
        var log = new TestLog();
        using var conn = new ConnectionService(log);
        await conn.ConnectAsync(bench.ConsolePort, 115200, false);

        Assert.Equal(ModuleSessionState.Disconnected, conn.State);
        Assert.Null(conn.PreferredPort);
        Assert.Contains(log.Lines, l => l.StartsWith("ERR"));
    }
}

[Collection("serial")]
public class TelemetryAndTuningTests
{
    [Fact]
    public async Task Telemetry_FeedsMechLive_AndABurnReadsBackChanged()
    {
        using var bench = new SerialBench("--product", "mech", "--fault", "2");
        var log = new TestLog();
        using var conn = new ConnectionService(log);
        await conn.ConnectAsync(bench.ConsolePort, 115200, false);
        Assert.Equal(SelrivanProduct.Mechanical, conn.Product);

        using var telemetry = new TelemetryService();
        var got = new TaskCompletionSource<TelemetrySnapshot>();
        // TrySetResult is used because snapshots keep arriving, and SetResult would throw on the
        // second one.
        telemetry.SnapshotReceived += s => got.TrySetResult(s);
        telemetry.Start(conn.Programmer!, conn.Product);
        // WaitAsync throws TimeoutException after three seconds with no snapshot, so the test
        // fails instead of hanging.
        await got.Task.WaitAsync(TimeSpan.FromSeconds(3));
        Assert.NotNull(telemetry.MechLive.Last);
        Assert.NotNull(telemetry.MechLive.BladeDegrees);

        var tuning = new TuningService(log);
        var c = telemetry.Controller!;
        // Authentication comes first, and every read and write below runs on the authenticated
        // controller.
        Assert.True(await tuning.EnsureAuthAsync(c));
        var (street, race) = await tuning.ReadMapsAsync(c);
        Assert.Equal(11, street.Length);
        Assert.Equal(11, race.Length);
        // The Mechanical unit reports its CPR calibration value as 2184 and returns eight limit
        // values.
        Assert.Equal(2184f, (await tuning.ReadCalAsync(c))["CPR"]);
        Assert.Equal(8, (await tuning.ReadLimitsAsync(c)).Length);

        // Editing a single point is enough: after the burn, the street map read back must equal
        // the whole edited array.
        street[5] = 42.5f;
        Assert.True(await tuning.WriteStreetAsync(c, street));
        Assert.True(await tuning.WritePidAsync(c, 4f, 0.5f, 0.25f, 55f));
        // Three limits plus 35 read back as eight slots: 10, 20, 30 in the first three, zeros in
        // the next four and 35 in the last.
        Assert.True(await tuning.WriteLimitsAsync(c, new float[] { 10, 20, 30 }, 35f));
        Assert.True(await tuning.BurnAsync(c));
        Assert.Equal(street, (await tuning.ReadMapsAsync(c)).street);
        var cal = await tuning.ReadCalAsync(c);
        Assert.Equal((4f, 0.5f, 0.25f, 55f), (cal["KP"], cal["KI"], cal["KD"], cal["DUTY"]));
        Assert.Equal(new float[] { 10, 20, 30, 0, 0, 0, 0, 35 }, await tuning.ReadLimitsAsync(c));

        Assert.Equal(new[] { 2 }, (await tuning.ReadFaultsAsync(c))!.Value.Stored);
        Assert.True(await tuning.ClearStoredFaultsAsync(c));
        // After clearing, the stored list must be empty and not null, because Value is read from
        // the result.
        Assert.Empty((await tuning.ReadFaultsAsync(c))!.Value.Stored);
    }
}

[Collection("serial")]
public class UpdateServiceTests
{
    [Fact]
    public async Task Flash_InstallsThePackage_AfterRefusingTheOtherProducts()
    {
        // A blank nr unit stays in the bootloader and is variant-locked, so its Erase checks the
        // package's marker page against its product id before erasing anything.
        using var bench = new SerialBench("--product", "nr", "--blank");
        var log = new TestLog();
        using var conn = new ConnectionService(log);
        await conn.ConnectAsync(bench.ConsolePort, 115200, false);
        Assert.Equal(ModuleSessionState.Bootloader, conn.State);

        var updates = new UpdateService(log);
        var dir = TestFiles.TempDir();
        // A package tagged MECH, version 0x010100, built for the other product, must be refused:
        // the call returns false, the programmer keeps an error, and the attempt is recorded as
        // failed.
        var mech = TestFiles.BuildPackage(dir, "WELRETEC_SELRIVAN_MECH_1.1.0.mbk", "MECH", 0x010100);
        Assert.False(await updates.FlashLocalMbkAsync(conn.Programmer!, mech, new ProgressList()));
        Assert.NotNull(conn.Programmer!.LastError);
        Assert.False(updates.History[0].Success);

        // The HCNR tag is the one this locked no-rotary unit accepts, so the package is erased and
        // written page by page.
        var pkg = TestFiles.BuildPackage(dir, "WELRETEC_SELRIVAN_NR_1.9.0.mbk", "HCNR", 0x010900);
        var progress = new ProgressList();
        Assert.True(await updates.FlashLocalMbkAsync(conn.Programmer!, pkg, progress));
        // The progress reports must end at 100.
        Assert.Equal(100, progress.Values[^1]);
        // History[0] now holds this second attempt, so the newest entry comes first.
        Assert.Equal(("WELRETEC_SELRIVAN_NR_1.9.0.mbk", true), (updates.History[0].VersionOrFile, updates.History[0].Success));
        Assert.Contains("OK Firmware installed", log.Lines);

        // As UpdatesViewModel does after a flash: close the link, then a quiet reconnect.
        conn.Disconnect(false);
        await conn.ConnectAsync(bench.ConsolePort, 115200, true);
        Assert.Equal(ModuleSessionState.Application, conn.State);
        // The reconnect finds the application running and reads 0x010900 from the new marker page
        // as "1.9.0".
        Assert.Equal("1.9.0", conn.FirmwareVersion);
    }
}

public class ConsoleLogTests
{
    /// <summary>
    /// A Hellcat sample fills the Mechanical-only fields with NaN or an empty string, and HeatPct
    /// comes from the argument; timestamps are t seconds after a fixed instant, and AppPct is 12.5
    /// + t, so each row differs.
    /// </summary>
    private static LogSample Sample(double t, bool mech, double heat = double.NaN) => new()
    {
        Timestamp = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero).AddSeconds(t),
        ElapsedS = t, Mode = mech ? "Blend 2/6" : "Street, held", AppPct = 12.5 + t, DesiredOpenPct = 40,
        ActualOpenPct = 39.5, DutyPct = -22, Dir = 1, Rotary = 3, Score = 50, P = 1, I = 0.2, D = 0, Fault = 0,
        OpenVolts = mech ? 0 : 4.5, CloseVolts = mech ? 0 : 0.5,
        Enc = mech ? 1238 : double.NaN, MinPos = mech ? 1200 : double.NaN, BladeDeg = mech ? 6.264 : double.NaN,
        AppVolts = mech ? 0.52 : double.NaN, HeatPct = heat, CalState = mech ? "HOLD" : "",
        CalOpenDeg = mech ? 1.7 : double.NaN, CalT = mech ? 120 : double.NaN,
    };

    /// <summary>
    /// Three cases: Hellcat with no heat, Mechanical with no heat, and Mechanical with heat 37.5.
    /// </summary>
    [Theory]
    [InlineData(false, double.NaN)]
    [InlineData(true, double.NaN)]
    [InlineData(true, 37.5)]
    public void LogCsv_WrittenForAProduct_LoadsBackTheSame(bool mech, double heat)
    {
        var product = mech ? SelrivanProduct.Mechanical : SelrivanProduct.Hellcat;
        var samples = new[] { Sample(0, mech, heat), Sample(0.1, mech, heat), Sample(0.2, mech, heat) };
        var path = Path.Combine(TestFiles.TempDir(), "log.csv");
        LogCsvWriter.Write(path, samples, product);

        // Only the path is passed to the loader, so the product has to be recovered from the file
        // itself.
        var session = CsvLogLoader.Load(path);
        Assert.Equal(product, session.Product);
        Assert.Equal(samples.Length, session.SampleCount);
        // Samples at 0, 0.1 and 0.2 s give a duration of 0.2, compared to six decimals to allow
        // for floating-point rounding.
        Assert.Equal(0.2, session.DurationS, 6);
        // Each sample becomes one "|"-joined string, so whole arrays compare at once and a
        // mismatch shows the full row; ElapsedS is left out of the comparison.
        string Row(LogSample s) => string.Join("|", s.Timestamp, s.Mode, s.AppPct, s.DesiredOpenPct, s.ActualOpenPct,
            s.DutyPct, s.Dir, s.Rotary, s.Score, s.P, s.I, s.D, s.OpenVolts, s.CloseVolts, s.Fault, s.Enc, s.MinPos,
            s.BladeDeg, s.AppVolts, s.HeatPct, s.CalState, s.CalOpenDeg, s.CalT);
        var expect = samples.Select(Row).ToArray();
        var loaded = session.Samples.Select(Row).ToArray();
        // The expected Hellcat rows come from a fresh LogSample holding only Hellcat values, so
        // Mechanical fields, HeatPct, CalState, D and Fault take LogSample's defaults, which is
        // what loading must give for them.
        if (!mech)   // a Hellcat log carries no Mechanical columns
            expect = samples.Select(s => Row(new LogSample { Timestamp = s.Timestamp, ElapsedS = s.ElapsedS, Mode = s.Mode,
                AppPct = s.AppPct, DesiredOpenPct = 40, ActualOpenPct = 39.5, DutyPct = -22, Dir = 1, Rotary = 3,
                Score = 50, P = 1, I = 0.2, OpenVolts = 4.5, CloseVolts = 0.5 })).ToArray();
        Assert.Equal(expect, loaded);
    }

    [Fact]
    public void LogCsv_WithNoRows_IsRefused()
    {
        var path = Path.Combine(TestFiles.TempDir(), "empty.csv");
        // A header line alone has no data rows and must throw InvalidDataException.
        File.WriteAllText(path, string.Join(",", ProductLayout.HellcatCsvColumns) + "\n");
        Assert.Throws<InvalidDataException>(() => CsvLogLoader.Load(path));
        // Blank lines after the header do not count as rows either.
        File.WriteAllText(path, string.Join(",", ProductLayout.HellcatCsvColumns) + "\n\n\n");
        Assert.Throws<InvalidDataException>(() => CsvLogLoader.Load(path));
    }

    [Fact]
    public void ModuleProbe_ReadsIdentityVariantAndSerial()
    {
        // The version is found in the SELRIVAN line of a multi-line reply and needs all three
        // parts; "1.8" gives null.
        Assert.Equal("1.8.5", ModuleProbe.ParseFirmwareVersion("M:S APP:1\nSELRIVAN:1.8.5:NR\n"));
        Assert.Null(ModuleProbe.ParseFirmwareVersion("SELRIVAN:1.8"));
        Assert.Equal(ModuleVariant.NoRotary, ModuleProbe.ParseModuleVariant("SELRIVAN:1.8.5:NR"));
        Assert.Equal(ModuleVariant.Rotary, ModuleProbe.ParseModuleVariant("SELRIVAN:1.7.4"));
        // Only an exact ":NR" suffix means no-rotary: no suffix and ":NRX" both mean Rotary, and a
        // line with no SELRIVAN identity gives Unknown.
        Assert.Equal(ModuleVariant.Rotary, ModuleProbe.ParseModuleVariant("SELRIVAN:1.7.4:NRX"));
        Assert.Equal(ModuleVariant.Unknown, ModuleProbe.ParseModuleVariant("OK"));
        // The serial comes from the SERIAL: line and is upper-cased ("ab12" becomes "AB12");
        // "OTHER-1" gives null.
        Assert.Equal("SELRIVAN-328P-AB12", ModuleProbe.ParseSerial("x\nSERIAL:SELRIVAN-328P-ab12\n"));
        Assert.Null(ModuleProbe.ParseSerial("SERIAL:OTHER-1"));
        Assert.True(ModuleProbe.IsBootloaderBanner("BL:HC:NR SN:0123456789AB"));
        Assert.False(ModuleProbe.IsBootloaderBanner("BL:XY"));
        // A telemetry-style line counts as module traffic, and plain text does not.
        Assert.True(ModuleProbe.IsSelrivanTraffic("M:S APP:0 Des:100"));
        Assert.False(ModuleProbe.IsSelrivanTraffic("garbage"));
    }
}
