using System.Text.RegularExpressions;

namespace QuanoVex;

/// <summary>
/// Distinguishes Hellcat rotary units from Hellcat NR (no-switch) units and builds
/// the package-variant refusal used to keep the variants from cross-flashing.
/// </summary>
public static class VariantDetect
{
    public const string MarkerRotary  = "HCRT";
    public const string MarkerNoRotary = "HCNR";
    public const string MarkerMech    = "MECH";

    /// <summary>
    /// A Hellcat variant-locked bootloader banner, matched as a whole token:
    ///   "BL:HC"      (rotary)   "BL:HC:NR" (NR)
    /// </summary>
    private static readonly Regex LockedBanner = new Regex(

        @"(?<![A-Za-z0-9])BL:HC(?<nr>:NR)?(?![A-Za-z0-9])",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// A NR package file name: `NR` or `NOROTARY` as a whole token. The match is
    /// token-bounded (not a plain Contains), so words merely containing
    /// the letters (e.g. "NRX", "XNOROTARYX") do not classify a package NR.
    /// </summary>
    private static readonly Regex NrToken = new Regex(
        @"(?<![A-Za-z0-9])(NR|NOROTARY)(?![A-Za-z0-9])",
        RegexOptions.IgnoreCase);

    /// <summary>True for the Hellcat bootloader's variant-locked banners
    /// (BL:HC / BL:HC:NR), matched exactly.
    /// SELRIVAN-AIM ("BL:328P" etc.) is never variant-locked, and a banner carrying
    /// ":MECH" is never treated as locked either.</summary>
    public static bool IsVariantLockedBanner(string? banner)
        => !string.IsNullOrEmpty(banner)
           && !banner.Contains(":MECH", StringComparison.OrdinalIgnoreCase)
           && LockedBanner.IsMatch(banner);

    /// <summary>
    /// Unit variant from the bootloader banner: BL:HC = rotary, BL:HC:NR = NR;
    /// Unknown when the banner is not variant-locked.
    /// </summary>
    public static HcVariant FromBootBanner(string? banner)
    {
        if (!IsVariantLockedBanner(banner)) return HcVariant.Unknown;
        // Match cannot fail here because IsVariantLockedBanner already confirmed a match on the
        // same regex.
        var m = LockedBanner.Match(banner!);
        return m.Groups["nr"].Success ? HcVariant.NoRotary : HcVariant.Rotary;
    }

    /// <summary>
    /// Unit variant from the application IDENTITY reply: an explicit ":NR" token
    /// -> NoRotary, else a SELRIVAN version -> Rotary.
    /// </summary>
    public static HcVariant FromIdentity(string? reply)
    {
        // Only identities already classified as Hellcat get a variant; every other product gives
        // Unknown.
        if (string.IsNullOrWhiteSpace(reply) || ProductDetect.FromIdentity(reply) != SelrivanProduct.Hellcat) return HcVariant.Unknown;
        // Token-bounded, so a build suffix merely starting with the letters NR
        // (e.g. ":NRX") is not misread as an explicit NR marker.
        if (Regex.IsMatch(reply, @":NR(?![A-Za-z])", RegexOptions.IgnoreCase) || reply.Contains(":NOROTARY", StringComparison.OrdinalIgnoreCase)) return HcVariant.NoRotary;
        // Without an explicit NR token, only a full three-part SELRIVAN version counts as rotary;
        // anything else stays Unknown.
        return Regex.IsMatch(reply, @"SELRIVAN:[0-9]+\.[0-9]+\.[0-9]+", RegexOptions.IgnoreCase) ? HcVariant.Rotary : HcVariant.Unknown;
    }

    /// <summary>Marker expected on a parsed package tag.</summary>
    public static string? MarkerFor(PackageTag tag) => tag switch
    {
        PackageTag.HcRotary => MarkerRotary,
        PackageTag.HcNoRotary => MarkerNoRotary,
        PackageTag.Mech => MarkerMech,
        _ => null,
    };

    /// <summary>
    /// Full package identity for the connect/refuse decision. A parsed tag wins;
    /// otherwise the file name decides, then the version of an untagged image
    /// (1.8.x = NR, anything else = rotary).
    /// </summary>
    public static PackageInfo Describe(string path, FirmwareImage? image)
    {
        // A recognised package tag returns first and overrides the file name and the version.
        if (image is not null) switch (image.Tag)
        {
            case PackageTag.HcRotary:   return new(SelrivanProduct.Hellcat, HcVariant.Rotary,    true, "package tag HCRT");
            case PackageTag.HcNoRotary: return new(SelrivanProduct.Hellcat, HcVariant.NoRotary, true, "package tag HCNR");
            case PackageTag.Mech:       return new(SelrivanProduct.Mechanical, HcVariant.Unknown, true, "package tag MECH");
        }

        var product = ProductDetect.FromPackagePath(path);
        if (product == SelrivanProduct.Mechanical)
            return new(SelrivanProduct.Mechanical, HcVariant.Unknown, false, "file name");
        var stem = System.IO.Path.GetFileNameWithoutExtension(path ?? "");
        // An NR file name is decisive regardless of version.
        if (NrToken.IsMatch(stem.Replace('_', ' ').Replace('-', ' ')))
            return new(SelrivanProduct.Hellcat, HcVariant.NoRotary, false, "file name (NR)");
        // An image with no tag and no Hellcat name is still classed as Hellcat here, so a readable
        // image never reaches the Unknown result.
        if (product == SelrivanProduct.Hellcat || image is not null)
        {
            // Reads major and minor from bits 16-23 and 8-15 of FirmwareVersion. Example: 0x010805
            // is 1.8.x and is classed NR.
            if (image is not null && ((image.FirmwareVersion >> 16) & 0xFFu) == 1u
                                  && ((image.FirmwareVersion >> 8) & 0xFFu) == 8u)
                return new(SelrivanProduct.Hellcat, HcVariant.NoRotary, false, "untagged 1.8.x (NR history)");
            if (image is not null)
                return new(SelrivanProduct.Hellcat, HcVariant.Rotary, false, "untagged (rotary history)");
            return new(product, HcVariant.Unknown, false, "file name");
        }
        return new(SelrivanProduct.Unknown, HcVariant.Unknown, false, "unknown");
    }

    public static string DisplayName(HcVariant v) => v switch
    {
        HcVariant.Rotary   => "Hellcat rotary (12-position switch)",
        HcVariant.NoRotary => "Hellcat NR (no switch)",
        _                  => "Hellcat",
    };


    public static string SuggestedFile(HcVariant v) => v switch
    {
        HcVariant.Rotary   => "WELRETEC_SELRIVAN_<version>.mbk (rotary, 1.7.4 or newer)",
        HcVariant.NoRotary => "WELRETEC_SELRIVAN_NR_<version>.mbk (NR, 1.8.5 or newer)",
        _                  => "the package for this unit",
    };

    /// <summary>
    /// The connect/refuse decision. Returns null when the package may be flashed onto
    /// the unit; otherwise a human message for the console log. The unit variant comes
    /// from a variant-locked bootloader banner, else from `appVariant`.
    /// </summary>
    public static string? CheckPackageVariant(PackageInfo pkg, string? bootBanner,
                                              HcVariant appVariant)
    {
        if (pkg.Product == SelrivanProduct.Mechanical) return null;

        // A locked banner beats the caller-supplied app variant, since the banner comes from the
        // unit itself.
        bool locked = IsVariantLockedBanner(bootBanner);
        HcVariant actual = locked ? FromBootBanner(bootBanner) : appVariant;

        // A locked unit refuses every untagged package, even one whose guessed variant matches.
        if (locked && !pkg.Tagged)
            return $"This {DisplayName(actual)} unit only accepts variant-locked firmware " +
                   "(rotary 1.7.4 / NR 1.8.5 or newer). " +
                   $"This package is an older untagged build. Choose {SuggestedFile(actual)}.";

        // If either side is Unknown, no mismatch is reported and the package is allowed.
        if (actual != HcVariant.Unknown && pkg.Variant != HcVariant.Unknown
            && actual != pkg.Variant)
        {
            return $"Wrong firmware for this unit: the connected unit is a " +
                   $"{VariantDetect.DisplayName(actual)}, " +
                   $"but this package is for a {VariantDetect.DisplayName(pkg.Variant)}. " +
                   $"Choose {VariantDetect.SuggestedFile(actual)}. Nothing was changed.";
        }

        return null;
    }
}
