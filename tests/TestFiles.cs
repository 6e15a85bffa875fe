using System.Text;

namespace QuanoVex.Tests;

/// <summary>Temporary folders, Intel HEX files and firmware packages built from them.</summary>
internal static class TestFiles
{
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "selrivan-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>An Intel HEX file of <paramref name="length"/> counting bytes from address 0.</summary>
    public static string WriteHex(string dir, int length = 600)
    {
        var sb = new StringBuilder();
        for (int addr = 0; addr < length; addr += 16)
        {
            int n = Math.Min(16, length - addr);
            var rec = new List<byte> { (byte)n, (byte)(addr >> 8), (byte)addr, 0 };
            for (int i = 0; i < n; i++) rec.Add((byte)(addr + i));
            byte sum = (byte)(-rec.Sum(b => b));
            sb.Append(':').Append(Convert.ToHexString(rec.ToArray())).Append(sum.ToString("X2")).Append('\n');
        }
        sb.Append(":00000001FF\n");
        var path = Path.Combine(dir, "app.hex");
        File.WriteAllText(path, sb.ToString());
        return path;
    }

    /// <summary>A package built the way the README shows: HEX → pages → CreateEncrypted → Write.</summary>
    public static string BuildPackage(string dir, string fileName, string? productId, uint version, byte[]? key = null)
    {
        var pages = HexParser.ToPages(HexParser.Parse(WriteHex(dir)));
        key ??= productId == "MECH" ? MechBootloaderSeedKey.Bytes : BootloaderSeedKey.Bytes;
        var image = FirmwareImage.CreateEncrypted(pages, key, version, productId: productId);
        var path = Path.Combine(dir, fileName);
        image.Write(path);
        return path;
    }
}
