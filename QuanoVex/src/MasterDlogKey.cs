// MMX BOOST CONTROLLER. Protocol master key (16 bytes).


namespace QuanoVex;

public static class MasterDlogKey
{
    /// <summary>
    /// This is a shared readonly reference, so its contents can be modified by any caller.
    /// </summary>
    public static readonly byte[] Bytes = new byte[]
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    };
}
