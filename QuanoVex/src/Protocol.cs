namespace QuanoVex;

/// <summary>Shared protocol/memory constants for the controller firmware.</summary>
public static class MemoryMap
{
    public const int PageSize = 128;
    public const int AppStart = 0x0000;
    /// <summary>
    /// The marker is exactly one 128-byte page below BootStart (0x7000 - 0x6F80 = 0x80).
    /// </summary>
    public const int MarkerAddr = 0x6F80;
    public const int BootStart = 0x7000;
    /// <summary>
    /// This is 0x6F80 = 28544 bytes, which is 223 pages of 128.
    /// </summary>
    public const int AppRegionLen = MarkerAddr - AppStart;
    public const int Baud = 115200;
}

/// <summary>Firmware package tag identifying the target hardware.</summary>
public enum PackageTag : ushort
{
    /// <summary>
    /// Values are stored in a ushort, so tags must fit in 16 bits.
    /// </summary>
    Untagged = 0x0000,
    HcRotary = 0x0001,
    HcNoRotary = 0x0002,
    Mech = 0x0003,
}

/// <summary>
/// Unlock seed-key for the controller bootloader.
/// </summary>
public static class MechBootloaderSeedKey
{
    /// <summary>
    /// Each read builds a new 32-byte array, so a caller that modifies its copy does not change
    /// later reads.
    /// </summary>
    public static byte[] Bytes => new byte[]
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    };
}

/// <summary>
/// 16-byte key programmed into the dlog encrypt/decrypt peripheral during onboarding.
/// </summary>
public static class MechMasterDlogKey
{
    /// <summary>
    /// One shared readonly array: the field cannot be reassigned, but its bytes can still be
    /// changed by any caller.
    /// </summary>
    public static readonly byte[] Bytes =
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    };
}
