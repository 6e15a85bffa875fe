namespace QuanoVex;

/// <summary>Identity of a firmware package: the SELRIVAN product family (when known), the
/// Hellcat variant (for a Hellcat-classified package) and WHERE that identity came
/// from - a parsed package tag (Tagged) vs the file name or image version.
/// `Source` lets the refusal text explain itself.</summary>
public sealed record PackageInfo(SelrivanProduct Product, HcVariant Variant, bool Tagged, string Source);
