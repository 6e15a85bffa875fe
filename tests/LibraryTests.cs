/*
 * Tests the QuanoVex library with no serial port: telemetry line parsing, building and reading a
 * firmware package, the product and variant rules that refuse other hardware, choice of bootloader
 * key, Mechanical calibration status, cooldown and dial geometry, tuning profile files, CSV
 * telemetry logging and the sealed support log. Each test builds its own input from the two
 * telemetry lines below, from a TestFiles package in a temp folder, or from literal strings.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace QuanoVex.Tests;

public class LibraryTests
{
    /// <summary>
    /// Hellcat telemetry: "M:S" is street mode, Map:3 is the rotary position, and there are no Enc,
    /// Min or Cal fields.
    /// </summary>
    private const string HellcatLine =
        "M:S APP:12.5 Des:40 Act:39.5 Err:0.5 DC:22 Dir:1 P:1 I:0.2 D:0 Map:3 Score:50 OpenV:4.5 CloseV:0.5 Fault:0";
    /// <summary>
    /// Mechanical telemetry adds encoder, seat minimum, APP volts and calibration fields; "M:C" is
    /// calibrate mode and Map:12 the rotary position.
    /// </summary>
    private const string MechLine =
        "M:C APP:0 Des:100 Act:98 Err:2 DC:-10 Dir:0 P:0 I:0 D:0 Map:12 Score:50 OpenV:0 CloseV:0 Fault:0 " +
        "Enc:1238 Min:1200 AppV:0.52 Cal:HOLD CalOpen:1.7 CalT:120";

    [Fact]
    public void TelemetryLines_ParseForBothProducts_AndABrokenLineIsNull()
    {
        var hc = TelemetrySnapshot.TryParse(HellcatLine)!.Value;
        Assert.Equal(SelrivanMode.Street, hc.Mode);
        Assert.Equal(12.5f, hc.AppPct);
        Assert.Equal(3, hc.Rotary);
        Assert.Equal(4.5f, hc.OpenVolts);
        Assert.False(hc.HasMechFields);

        var mech = TelemetrySnapshot.TryParse(MechLine)!.Value;
        Assert.Equal(SelrivanMode.Calibrate, mech.Mode);
        Assert.True(mech.HasMechFields);
        Assert.Equal("HOLD", mech.CalState);
        Assert.Equal(120, mech.CalSecondsLeft);
        // The blade angle is based on the encoder count minus the seat: 1238 − 1200 = 38 counts.
        Assert.Equal(MechConstants.CountsToDeg(38), MechLiveState.BladeDeg(mech));
        Assert.Equal("Calibration", TelemetrySnapshot.ModeDisplayName(mech.Mode, mech.Rotary, SelrivanProduct.Mechanical, mech.CalState));

        // A bare "M:" with no fields and a line that does not start with "M:" both give null.
        Assert.Null(TelemetrySnapshot.TryParse("M:"));
        Assert.Null(TelemetrySnapshot.TryParse("OK APP:1"));
    }

    [Fact]
    public void HexFile_BecomesPackage_ThatReadsBackWithTagVersionAndMarker()
    {
        var dir = TestFiles.TempDir();
        var path = TestFiles.BuildPackage(dir, "WELRETEC_SELRIVAN_NR_1.9.0.mbk", "HCNR", 0x010900);

        var image = FirmwareImage.Read(path);
        Assert.Equal(PackageTag.HcNoRotary, image.Tag);
        Assert.Equal(0x010900u, image.FirmwareVersion);
        // The package also carries the tag and version given to BuildPackage, HCNR and 0x010900.
        Assert.Equal(6, image.Pages.Count);   // 600 bytes = 5 app pages, then the marker

        // Unmasked with the key and the file nonce, the pages rebuild the app region whose CRC the marker holds.
        var key = BootloaderSeedKey.Bytes;
        var region = new byte[MemoryMap.AppRegionLen];
        Array.Fill(region, (byte)0xFF);
        byte[]? marker = null;
        foreach (var (addr, data) in image.Pages)
        {
            var page = (byte[])data.Clone();
            FirmwareCrypto.XorPage(key, image.FileNonce, addr, page);
            if (addr == MemoryMap.MarkerAddr) marker = page;
            else Buffer.BlockCopy(page, 0, region, addr, page.Length);
        }
        Assert.Equal(5, region[5]);
        Assert.Equal("MMXA", Encoding.ASCII.GetString(marker!, 0, 4));
        // Marker layout: "MMXA" at offset 0, the CRC-32 of the app region at 8, the version at 16
        // and the product id at ProductIdOffset.
        Assert.Equal(Crc32.Compute(region), BitConverter.ToUInt32(marker!, 8));
        Assert.Equal(0x010900u, BitConverter.ToUInt32(marker!, 16));
        Assert.Equal("HCNR", Encoding.ASCII.GetString(marker!, AppMarker.ProductIdOffset, 4));

        var info = VariantDetect.Describe(path, image);
        // A tagged package is described from its tag: Hellcat, no-rotary, and Tagged true.
        Assert.Equal((SelrivanProduct.Hellcat, HcVariant.NoRotary, true), (info.Product, info.Variant, info.Tagged));
    }

    [Fact]
    public void ProductAndVariantRules_RefuseTheOtherHardware()
    {
        Assert.Equal(SelrivanProduct.Mechanical, ProductDetect.FromBootBanner("BL:328P:MECH SN:0123456789AB"));
        Assert.Equal(SelrivanProduct.Hellcat, ProductDetect.FromBootBanner("BL:HC:NR SN:0123456789AB"));
        Assert.Equal(SelrivanProduct.Unknown, ProductDetect.FromBootBanner("HELLO"));
        Assert.Equal(SelrivanProduct.Mechanical, ProductDetect.FromIdentity("SELRIVAN:1.0.2:MECH"));
        Assert.Equal(SelrivanProduct.Hellcat, ProductDetect.FromIdentity("SELRIVAN:1.8.5:NR"));
        Assert.Equal(SelrivanProduct.Unknown, ProductDetect.FromIdentity("OK"));
        Assert.Equal(SelrivanProduct.Mechanical, ProductDetect.FromPackagePath(@"C:\fw\WELRETEC_SELRIVAN_MECH_1.0.2.mbk"));
        // A name with no product part counts as Hellcat, but a name that only contains "MECH",
        // such as MECHANIC.mbk, stays Unknown.
        Assert.Equal(SelrivanProduct.Hellcat, ProductDetect.FromPackagePath("/fw/WELRETEC_SELRIVAN_1.7.4.mbk"));
        Assert.Equal(SelrivanProduct.Unknown, ProductDetect.FromPackagePath("/fw/MECHANIC.mbk"));

        // Product: refused when both sides are known and differ, and nothing was changed.
        var mechOnHellcat = ProductDetect.CheckPackageForUnit("WELRETEC_MECH_1.0.2.mbk", SelrivanProduct.Hellcat);
        Assert.Contains("Nothing was changed", mechOnHellcat);
        // Null means allowed: an unknown unit or an untagged name like "update.mbk" is not
        // refused.
        Assert.Null(ProductDetect.CheckPackageForUnit("WELRETEC_MECH_1.0.2.mbk", SelrivanProduct.Unknown));
        Assert.Null(ProductDetect.CheckPackageForUnit("update.mbk", SelrivanProduct.Hellcat));
        // The constructor arguments are product, variant, whether the package is tagged, and a
        // description.
        var mechPkg = new PackageInfo(SelrivanProduct.Mechanical, HcVariant.Unknown, true, "package tag MECH");
        Assert.NotNull(ProductDetect.CheckPackageForUnit(mechPkg, SelrivanProduct.Hellcat));
        Assert.Null(ProductDetect.CheckPackageForUnit(mechPkg, SelrivanProduct.Mechanical));

        // Variant: a locked NR unit refuses a rotary package and any untagged one.
        var rotary = new PackageInfo(SelrivanProduct.Hellcat, HcVariant.Rotary, true, "package tag HCRT");
        var nr = rotary with { Variant = HcVariant.NoRotary };
        Assert.Contains("Wrong firmware", VariantDetect.CheckPackageVariant(rotary, "BL:HC:NR SN:0123456789AB", HcVariant.Unknown));
        Assert.Contains("untagged", VariantDetect.CheckPackageVariant(nr with { Tagged = false }, "BL:HC:NR SN:0123456789AB", HcVariant.Unknown));
        // The NR banner decides even when the known variant says Rotary: an NR package on that
        // banner is allowed.
        Assert.Null(VariantDetect.CheckPackageVariant(nr, "BL:HC:NR SN:0123456789AB", HcVariant.Rotary));
        // With a banner that is not a Hellcat one, the same NR package is refused.
        Assert.NotNull(VariantDetect.CheckPackageVariant(nr, "BL:328P SN:0123456789AB", HcVariant.Rotary));

        // Describe without a tag: the file name, then the 1.8.x history.
        Assert.Equal(HcVariant.NoRotary, VariantDetect.Describe("SELRIVAN_NR_2.0.0.mbk", null).Variant);
        var untagged = new FirmwareImage { FirmwareVersion = 0x010805 };
        // With no tag and no hint in the name, version 0x010805 (1.8.5) means no-rotary and
        // 0x010704 (1.7.4) means rotary.
        Assert.Equal(HcVariant.NoRotary, VariantDetect.Describe("update.mbk", untagged).Variant);
        Assert.Equal(HcVariant.Rotary, VariantDetect.Describe("update.mbk", new FirmwareImage { FirmwareVersion = 0x010704 }).Variant);
        // With no tag, no name hint and no image, the product stays Unknown.
        Assert.Equal(SelrivanProduct.Unknown, VariantDetect.Describe("update.mbk", null).Product);
    }

    [Fact]
    public void ProductKeys_FollowTheBannerThenTheGivenProduct()
    {
        // The banner decides the key first: a MECH banner gives the Mechanical key even though
        // Hellcat is passed.
        Assert.Equal(MechBootloaderSeedKey.Bytes, ProductKeys.BootloaderSeedFor("BL:328P:MECH SN:0123456789AB", SelrivanProduct.Hellcat));
        Assert.Equal(BootloaderSeedKey.Bytes, ProductKeys.BootloaderSeedFor("", SelrivanProduct.Hellcat));
        // With an empty banner the given product decides, and with no product either the result is
        // null.
        Assert.Null(ProductKeys.BootloaderSeedFor(""));
    }

    [Theory]
    [InlineData("CNT:7", MechCalWindow.InWindow)]
    [InlineData("CNT:6", MechCalWindow.NotOpen)]
    [InlineData("CNT:16", MechCalWindow.TooFar)]
    [InlineData("", MechCalWindow.NotOpen)]   // no counts: judged by OPEN in degrees (0.9 < 1.1)
    public void CalStatus_ParsesAndPlacesTheOpeningInTheWindow(string counts, MechCalWindow window)
    {
        // The degree window is MIN 1.1 to MAX 2.5, LAST:-1 reads as no last value, and CD:0 means
        // no cooldown.
        var st = MechCalStatus.TryParse($"CAL:HOLD SRC:H OPEN:0.9 {counts} SEAT:1200 MIN:1.1 MAX:2.5 DUTY:19.6 T:120 RES:RUN LAST:-1 CD:0")!;
        Assert.Equal(MechCalState.Hold, st.State);
        Assert.Equal('H', st.Source);
        Assert.Null(st.LastDeg);
        Assert.Equal(0, st.CooldownS);
        Assert.True(st.MotorOn);
        Assert.Equal(window, st.Window);
        Assert.Null(MechCalStatus.TryParse("OK"));
    }

    [Fact]
    public void Cooldown_FromARefusal_CountsDownAndNamesItsSeconds()
    {
        var now = DateTimeOffset.UtcNow;
        var cd = new MechCalCooldown();
        Assert.Equal(15, MechCalCooldown.ParseRefusalSeconds("ERR:COOLDOWN:15"));
        Assert.Null(MechCalCooldown.ParseRefusalSeconds("ERR:PEDAL"));
        // After a 15 s refusal seen at now, 15 s are left at now and 0 at now + 16 s; the count
        // stops at zero instead of going negative.
        cd.ObserveRefusal(15, now);
        Assert.True(cd.FixedCooldown);
        Assert.Equal(15, cd.SecondsUntilReady(now));
        Assert.Equal(0, cd.SecondsUntilReady(now.AddSeconds(16)));
        Assert.Equal("COOLDOWN", MechCalibrationFlow.ErrorReason("ERR:COOLDOWN:15"));
        Assert.Contains("Wait 15 s", MechCalibrationFlow.ErrorText("COOLDOWN", 15));
    }

    [Fact]
    public void DialScene_DrawsTheCalibrationGauge()
    {
        // OPEN 1.8 lies within 1.1–2.5 degrees, with 11 counts.
        var st = MechCalStatus.TryParse("CAL:HOLD SRC:H OPEN:1.8 CNT:11 SEAT:1200 MIN:1.1 MAX:2.5 DUTY:19.6 T:100 RES:RUN")!;
        var spec = MechDial.CalSpec(st, st.MinDeg, st.MaxDeg, 2184);
        Assert.Equal(MechDialZone.InWindow, spec.Zone);
        Assert.Equal("1.8°", spec.CenterText);
        Assert.Equal("11 counts", spec.SubText);

        // The needle is taken from the status with 2184 counts per turn, and the scene must place
        // it at the angle ValueToAngle gives on the spec's scale.
        double needle = MechDial.CalNeedleDeg(st, 2184);
        var scene = MechDialScene.Build(spec, needle);
        Assert.Equal(MechDial.ValueToAngle(needle, spec.ScaleMin, spec.ScaleMax), scene.NeedleAngleDeg);
        // The active band is found by its color, and there must be exactly one.
        var band = scene.Back.OfType<DialArc>().Single(a => a.Color == MechDialScene.BandColorActive);
        // The band starts at 1.1 and sweeps to 2.5 on a scale that starts at 0, both checked to
        // four decimals.
        Assert.Equal(MechDial.ValueToAngle(1.1, 0, spec.ScaleMax), band.StartDeg, 4);
        Assert.Equal(MechDial.ValueToAngle(2.5, 0, spec.ScaleMax) - band.StartDeg, band.SweepDeg, 4);
        Assert.Contains(scene.Back.OfType<DialText>(), t => t.Text == "MAX");
        Assert.Contains(scene.Front.OfType<DialText>(), t => t.Text == "1.8°" && t.Color == MechDial.ZoneColor(MechDialZone.InWindow));

        // Clamped to the track; no status gives the idle gauge.
        Assert.Equal(135, MechDial.ValueToAngle(99, 0, 4));
        Assert.Equal(-135, MechDial.ValueToAngle(-1, 0, 4));
        Assert.Equal(MechDialZone.Idle, MechDial.CalSpec(null, 1.1f, 2.5f, 2184).Zone);
        // The idle gauge built from no status has at most one circle in its back layer.
        Assert.Empty(MechDialScene.Build(MechDial.CalSpec(null, 1.1f, 2.5f, 2184), 0).Back.OfType<DialCircle>().Skip(1));
    }

    [Fact]
    public void LiveDial_TargetsTheDesiredOpeningAndShowsFaults()
    {
        // The Mechanical line, changed to a desired opening of 50 and fault code 3.
        var s = TelemetrySnapshot.TryParse(MechLine.Replace("Fault:0", "Fault:3").Replace("Des:100", "Des:50"))!.Value;
        var spec = MechDial.LiveSpec(s, 82.4, 0, 2184);
        // The target is 50 % of the 82.4 travel given as the scale maximum: 41.2.
        Assert.Equal(41.2, spec.Target!.Value, 6);
        Assert.Equal(MechDialZone.Fault, spec.Zone);
        Assert.Equal(82.4, spec.ScaleMax);
        var ro = MechDial.LiveReadout(s, 2184);
        Assert.True(ro.FaultActive);
        // Fault code 3 is shown as "Stuck blade" and puts the dial in its Fault zone.
        Assert.Equal("Stuck blade", ro.FaultText);
        Assert.Equal("1238", ro.EncText);
        // Map:12 gives the rotary text "12 / 12".
        Assert.Equal("12 / 12", ro.RotaryText);
        // The live needle matches the blade angle from encoder minus seat.
        Assert.Equal(MechLiveState.BladeDeg(s)!.Value, MechDial.LiveNeedleDeg(s, 2184), 6);
    }

    [Fact]
    public void TuningProfile_SavesAndLoads_AndRefusesAnotherVersion()
    {
        var dir = TestFiles.TempDir();
        var path = Path.Combine(dir, "tune.mbt");
        // Saved as a Mechanical profile with two street points, a Kp and one Mechanical setting.
        new TuningProfile { Product = TuningProfile.ProductMech, StreetOpenPct = new[] { 100f, 50f }, Kp = 3f,
                            MechSettings = new() { ["TRAVEL"] = 80f } }.Save(path);
        var p = TuningProfile.Load(path);
        Assert.True(p.IsMechanical);
        Assert.Equal(new[] { 100f, 50f }, p.StreetOpenPct);
        Assert.Equal(80f, p.MechSettings!["TRAVEL"]);

        // Raising FormatVersion to 2 must make Load throw. This depends on the saved JSON
        // containing "FormatVersion": 1 with exactly one space after the colon; otherwise Replace
        // changes nothing and Load would succeed.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"FormatVersion\": 1", "\"FormatVersion\": 2"));
        Assert.Throws<InvalidDataException>(() => TuningProfile.Load(path));
    }

    [Fact]
    public void CsvLogger_SavesEachProductsColumns()
    {
        var dir = TestFiles.TempDir();
        var log = new TelemetryCsvLogger();
        log.Append(TelemetrySnapshot.TryParse(HellcatLine)!.Value);   // not recording: dropped
        log.Start();
        log.Append(TelemetrySnapshot.TryParse(HellcatLine)!.Value);
        log.Append(TelemetrySnapshot.TryParse(MechLine)!.Value);
        log.Stop();
        // Only the two snapshots taken between Start and Stop are counted.
        Assert.Equal(2, log.SampleCount);

        // Also saves to the path and then returns it, so the file is written and read in one
        // expression; with no product given, the Hellcat columns are used.
        var hc = File.ReadAllLines(Path.Combine(dir, "hc.csv").Also(p => log.SaveAs(p)));
        Assert.StartsWith("utc,mode,app_pct", hc[0]);
        // Values in telemetry order: mode Street, APP 12.5, Des 40, Act 39.5, Err 0.5, DC 22, Dir
        // 1, P 1, I 0.2, D 0, Map 3, Score 50, OpenV 4.5, CloseV 0.5, Fault 0.
        Assert.EndsWith(",Street,12.5,40,39.5,0.5,22,1,1,0.2,0,3,50,4.5,0.5,0", hc[1]);

        var mech = File.ReadAllLines(Path.Combine(dir, "mech.csv").Also(p => log.SaveAs(p, SelrivanProduct.Mechanical)));
        Assert.Equal(TelemetryCsvLogger.MechCsvHeader, mech[0]);
        // The Mechanical row holds encoder 1238, seat 1200 and blade 6.264, which is 38 counts at
        // 2184 per turn (38 × 360 / 2184 ≈ 6.2637).
        Assert.EndsWith(",1238,1200,6.264,0.52,HOLD,1.7,120,0", mech[2]);
        // The Hellcat sample saved with Mechanical columns leaves those columns empty.
        Assert.EndsWith(",,,,,,,,0", mech[1]);
    }

    [Fact]
    public void SupportLog_AppendsSealedEntries_AndReopensWithoutANewHeader()
    {
        var dir = TestFiles.TempDir();
        // The logs folder is never created here, so the writer has to create it.
        var path = Path.Combine(dir, "logs", "support.mbclog");
        var key = Enumerable.Repeat((byte)0x42, 32).ToArray();
        // The empty line must produce no entry: only "first" and "second" are read back.
        using (var w = new SupportLogWriter(path, key)) { w.AppendLine("first"); w.AppendLine(""); }
        using (var w = new SupportLogWriter(path, key)) w.AppendLine("second");

        var bytes = File.ReadAllBytes(path);
        Assert.Equal(SupportLogFormat.Magic, bytes[..8]);
        var texts = new List<string>();
        // Entries start after a 12-byte header, the 8-byte magic plus four more bytes, which are
        // skipped.
        int at = 12;
        while (at < bytes.Length)
        {
            // Each entry is a 12-byte nonce, a 16-byte tag, a 4-byte length and then the
            // ciphertext. Inside each range, at is read for the start before at += n moves it past
            // the slice.
            var nonce = bytes[at..(at += 12)];
            var tag = bytes[at..(at += 16)];
            // BitConverter reads the length in the machine's byte order.
            int len = (int)BitConverter.ToUInt32(bytes, at); at += 4;
            var plain = new byte[len];
            // AES-GCM with a 16-byte tag; Decrypt throws if the tag does not match the key and the
            // data.
            using (var gcm = new AesGcm(key, 16)) gcm.Decrypt(nonce, bytes[at..(at += len)], tag, plain);
            texts.Add(Encoding.UTF8.GetString(plain));
        }
        // The second writer appended to the same file with no second header; a repeated header
        // would be read as an entry and break the decoding.
        Assert.Equal(new[] { "first", "second" }, texts);
    }
}

internal static class TestExtensions
{
    /// <summary>
    /// Runs the action on the value and returns the same value, so a call can be chained inside an
    /// expression.
    /// </summary>
    public static T Also<T>(this T value, Action<T> act) { act(value); return value; }
}
