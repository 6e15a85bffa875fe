// MMX BOOST CONTROLLER. HMAC-SHA256 and hex helpers.

using System;
using System.Globalization;
using System.Security.Cryptography;

namespace QuanoVex;

public static class HmacSha256
{
    public const int MacSize = 32;

    /// <summary>
    /// Computes HMAC-SHA256(key, data) with a fixed 32-byte key.
    /// </summary>
    public static byte[] Compute(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data)
    {
        // Only 32-byte keys are accepted, even though HMAC itself allows any key length.
        if (key.Length != MacSize)
        {
            throw new ArgumentException("Key must be exactly 32 bytes.", nameof(key));
        }
        using var hmac = new HMACSHA256(key.ToArray());
        return hmac.ComputeHash(data.ToArray());
    }

    /// <summary>
    /// Constant-time comparison for MAC validation.
    /// </summary>
    public static bool FixedTimeEquals(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        // Time does not depend on where the contents differ; spans of different lengths return
        // false.
        return CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>
    /// Decodes an uppercase/lowercase hex string into bytes.
    /// </summary>
    public static byte[] FromHex(string hex)
    {
        if (string.IsNullOrEmpty(hex))
        {
            // Null and empty both decode to an empty array rather than throwing.
            return Array.Empty<byte>();
        }
        if ((hex.Length & 1) != 0)
        {
            throw new ArgumentException("Hex string length must be even.", nameof(hex));
        }
        var result = new byte[hex.Length / 2];
        for (int index = 0; index < result.Length; index++)
        {
            // NumberStyles.HexNumber accepts both cases; a non-hex character throws
            // FormatException.
            result[index] = byte.Parse(hex.AsSpan(index * 2, 2), NumberStyles.HexNumber);
        }
        return result;
    }

    /// <summary>
    /// Encodes bytes as uppercase hex without separators.
    /// </summary>
    public static string ToHex(ReadOnlySpan<byte> data)
    {
        var builder = new System.Text.StringBuilder(data.Length * 2);
        foreach (byte value in data)
        {
            // The high nibble comes first, so 0xAB becomes "AB".
            builder.Append("0123456789ABCDEF"[value >> 4]);
            builder.Append("0123456789ABCDEF"[value & 0x0F]);
        }
        return builder.ToString();
    }
}
