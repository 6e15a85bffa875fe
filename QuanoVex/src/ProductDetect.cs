using System.Text.RegularExpressions;

namespace QuanoVex;

/// <summary>
/// Tells the SELRIVAN product (Hellcat or Mechanical) from a boot banner, an ID? reply or a
/// package file name, and builds the product refusal that keeps one product's firmware off the
/// other.
/// </summary>
public static class ProductDetect
{
    private static readonly Regex MechIdentity = new(@":MECH(?![A-Za-z0-9])", RegexOptions.IgnoreCase);
    private static readonly Regex SelrivanVersion = new(@"SELRIVAN:[0-9]", RegexOptions.IgnoreCase);
    private static readonly Regex MechName = new(@"(?<![A-Za-z0-9])MECH(?![A-Za-z0-9])", RegexOptions.IgnoreCase);
    private static readonly Regex SelrivanName = new(@"(?<![A-Za-z0-9])SELRIVAN(?![A-Za-z0-9])", RegexOptions.IgnoreCase);

    /// <summary>A boot banner carrying ":MECH" is a Mechanical unit; any other boot banner a Hellcat.</summary>
    public static SelrivanProduct FromBootBanner(string? banner)
    {
        if (banner is null || !SelrivanProgrammer.IsBootBanner(banner)) return SelrivanProduct.Unknown;
        return banner.Contains(":MECH", StringComparison.OrdinalIgnoreCase)
            ? SelrivanProduct.Mechanical : SelrivanProduct.Hellcat;
    }

    /// <summary>An ID? reply with a ":MECH" token is Mechanical; one with a SELRIVAN version is Hellcat.</summary>
    public static SelrivanProduct FromIdentity(string? reply)
    {
        if (string.IsNullOrWhiteSpace(reply)) return SelrivanProduct.Unknown;
        if (MechIdentity.IsMatch(reply)) return SelrivanProduct.Mechanical;
        return SelrivanVersion.IsMatch(reply) ? SelrivanProduct.Hellcat : SelrivanProduct.Unknown;
    }

    /// <summary>A package file name with a MECH token is Mechanical; one with SELRIVAN is Hellcat.</summary>
    public static SelrivanProduct FromPackagePath(string? path)
    {
        var name = Path.GetFileName(path ?? "");
        if (MechName.IsMatch(name)) return SelrivanProduct.Mechanical;
        return SelrivanName.IsMatch(name) ? SelrivanProduct.Hellcat : SelrivanProduct.Unknown;
    }

    /// <summary>Null when the package (by file name) may go on the unit; otherwise the refusal.</summary>
    public static string? CheckPackageForUnit(string path, SelrivanProduct unit)
        => Refusal(unit, FromPackagePath(path));

    /// <summary>Null when the described package may go on the unit; otherwise the refusal.</summary>
    public static string? CheckPackageForUnit(PackageInfo pkg, SelrivanProduct unit)
        => Refusal(unit, pkg.Product);

    private static string? Refusal(SelrivanProduct unit, SelrivanProduct package)
    {
        // Either side unknown is not a mismatch, as with the variant check.
        if (unit == SelrivanProduct.Unknown || package == SelrivanProduct.Unknown || unit == package)
            return null;
        return $"Wrong firmware for this unit: the connected unit is a {DisplayName(unit)}, " +
               $"but this package is for a {DisplayName(package)}. " +
               $"Choose the {DisplayName(unit)} package. Nothing was changed.";
    }

    public static string DisplayName(SelrivanProduct p) => p switch
    {
        SelrivanProduct.Hellcat => "Hellcat",
        SelrivanProduct.Mechanical => "Mechanical Bypass",
        _ => "",
    };
}

/// <summary>The per-product bootloader keys.</summary>
public static class ProductKeys
{
    public static byte[]? BootloaderSeedFor(string banner)
        => BootloaderSeedFor(banner, SelrivanProduct.Unknown);

    /// <summary>
    /// The 32-byte bootloader key for the product the banner names, else for the given product;
    /// null when neither is known.
    /// </summary>
    public static byte[]? BootloaderSeedFor(string banner, SelrivanProduct product)
    {
        var fromBanner = ProductDetect.FromBootBanner(banner);
        return (fromBanner != SelrivanProduct.Unknown ? fromBanner : product) switch
        {
            SelrivanProduct.Mechanical => MechBootloaderSeedKey.Bytes,
            SelrivanProduct.Hellcat => BootloaderSeedKey.Bytes,
            _ => null,
        };
    }
}
