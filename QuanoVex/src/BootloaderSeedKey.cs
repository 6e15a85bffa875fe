// MMX BOOST CONTROLLER. Bootloader SEED_KEY material (32 bytes). Every read
// returns a fresh copy.


namespace QuanoVex;

/// <summary>
/// Each read of Bytes yields a separate 32-byte array.
/// </summary>
public static class BootloaderSeedKey
{
    /// <summary>
    /// The getter allocates a new array on every access, so a caller that modifies its copy never
    /// changes what later reads return.
    /// </summary>
    public static byte[] Bytes => new byte[]
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    };
}
