// MMX BOOST CONTROLLER. Standard IEEE 802.3 CRC-32 (reflected, poly
// 0xEDB88320, init 0xFFFFFFFF, final xor 0xFFFFFFFF).


namespace QuanoVex;

/// <summary>
/// Computes CRC-32 over a byte range using a 256-entry table that the static constructor fills
/// once, before any Compute call.
/// </summary>
public static class Crc32
{
    private static readonly uint[] Table;

    static Crc32()
    {
        Table = new uint[256];
        for (uint index = 0; index < 256; index++)
        {
            uint crc = index;
            for (int bit = 0; bit < 8; bit++)
            {
                // The negated low bit is an all-ones or zero mask, so the polynomial is XORed in
                // only when a 1 bit shifts out.
                crc = (crc >> 1) ^ (uint)(-(int)(crc & 1) & unchecked((int)0xEDB88320));
            }
            Table[index] = crc;
        }
    }

    public static uint Compute(byte[] data, int offset, int count)
    {
        uint crc = 0xFFFFFFFFu;
        for (int index = 0; index < count; index++)
        {
            crc = Table[(int)((crc ^ data[offset + index]) & 0xFF)] ^ (crc >> 8);
        }
        return ~crc;
    }

    public static uint Compute(byte[] data)
    {
        return Compute(data, 0, data.Length);
    }
}
