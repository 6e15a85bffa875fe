// MMX BOOST CONTROLLER. HMAC-SHA1 with optional truncation (device token =
// first 16 bytes). Firmware page masking uses full 20-byte digests; see
// FirmwareCrypto.

using System;
using System.Security.Cryptography;
using System.Text;

namespace QuanoVex;

public static class HmacSha1
{
    public const int FullDigestSize = 20;

    /// <summary>
    /// Full HMAC-SHA1.
    /// </summary>
    public static byte[] Compute(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data)
    {
        using var hmac = new HMACSHA1(key.ToArray());
        return hmac.ComputeHash(data.ToArray());
    }

    /// <summary>
    /// HMAC-SHA1 output truncated to the given size in bytes.
    /// </summary>
    public static byte[] ComputeTruncated(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data, int outBytes)
    {
        byte[] full = Compute(key, data);
        // At 20 the digest is returned as is, without copying; a value above 20 makes Array.Copy
        // throw.
        if (outBytes == FullDigestSize)
        {
            return full;
        }
        var truncated = new byte[outBytes];
        Array.Copy(full, truncated, outBytes);
        return truncated;
    }

    /// <summary>
    /// Per-device token: HMAC-SHA1(master key, ASCII serial) truncated to 16 bytes.
    /// </summary>
    public static byte[] DeriveDeviceToken(ReadOnlySpan<byte> masterKey, string asciiSerial)
    {
        // Encoding.ASCII replaces non-ASCII characters with '?', so such serials can map to the
        // same token.
        return ComputeTruncated(masterKey, Encoding.ASCII.GetBytes(asciiSerial), 16);
    }
}
