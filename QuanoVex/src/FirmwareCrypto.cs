// MMX BOOST CONTROLLER. Firmware-package payload obfuscation: counter-mode
// pages (HMAC-SHA1 counter mode with digest size 20,
// block = nonce(16) || addr(uint32 LE) || ctr byte).

using System;
using System.Collections.Generic;
using System.Linq;

namespace QuanoVex;

/// <summary>
/// Counter-mode page obfuscation for the on-disk package payload (.mbk).
/// counter = HMAC-SHA1(key, file_nonce(16) || addr(4 LE) || ctr(1)), 7 counters of 20 bytes for
/// a 128-byte page, XORed in order. The file nonce is random per file.
/// </summary>
public static class FirmwareCrypto
{
    public const int PageSize = 128;

    public static void XorPage(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, int addr, byte[] page)
    {
        if (key.Length != 32)
        {
            throw new ArgumentException("Firmware key must be 32 bytes.", nameof(key));
        }
        if (nonce.Length != 16)
        {
            throw new ArgumentException("Nonce must be 16 bytes.", nameof(nonce));
        }

        // Layout is 21 bytes: nonce at 0..15, address at 16..19 little-endian, counter byte at 20.
        byte[] block = new byte[16 + 4 + 1]; // nonce || addr(4 LE) || ctr
        nonce.CopyTo(block);
        block[16] = (byte)addr;
        block[17] = (byte)(addr >> 8);
        block[18] = (byte)(addr >> 16);
        block[19] = (byte)(addr >> 24);

        // (128 + 19) / 20 = 7 counters, which covers 140 bytes; the last one uses only 8 of its 20
        // bytes.
        for (int counter = 0; counter < (PageSize + HmacSha1.FullDigestSize - 1) / HmacSha1.FullDigestSize; counter++)
        {
            // The counter is one byte and the loop writes it before each HMAC, so each 20-byte
            // slice of the page gets a distinct mask.
            block[20] = (byte)counter;
            byte[] mask = HmacSha1.Compute(key, block);
            int offset = counter * HmacSha1.FullDigestSize;
            // Clamps the final slice so a page shorter than 140 bytes is not overrun; for 128
            // bytes the seventh slice XORs 8 bytes.
            int count = Math.Min(HmacSha1.FullDigestSize, page.Length - offset);
            for (int i = 0; i < count; i++)
            {
                // XOR is its own inverse, so the same call with the same key, nonce and address
                // both masks and unmasks a page.
                page[offset + i] ^= mask[i];
            }
        }
    }
}

/// <summary>
/// The application validity marker inside the final firmware page:
/// magic(u32 "MMXA") + size(u16) + pad(u16) + CRC-32 of the app region
/// [appStart, markerAddr) + ~CRC + monotonic version(u32), rest 0xFF.
/// </summary>
public static class AppMarker
{
    /// <summary>
    /// Byte offset of the 4-char product identifier inside the 128-byte
    /// marker page (right after magic+size+CRC+version, inside the marker
    /// page but outside the CRC range).
    /// </summary>
    public const int ProductIdOffset = 20;
    /// <summary>Product identifier length in bytes.</summary>
    public const int ProductIdLength = 4;

    public static byte[] Build(IEnumerable<(int Address, byte[] Data)> plaintextPages,
                               int appStart, int markerAddr, uint firmwareVersion)
    {
        return Build(plaintextPages, appStart, markerAddr, firmwareVersion, null);
    }

    /// <summary>
    /// Build with an optional product identifier (4 printable ASCII chars,
    /// e.g. "HCRT"). A null productId keeps the 0xFF bytes.
    /// </summary>
    public static byte[] Build(IEnumerable<(int Address, byte[] Data)> plaintextPages,
                               int appStart, int markerAddr, uint firmwareVersion,
                               string? productId)
    {
        // The CRC covers [appStart, markerAddr); with the defaults 0 and 0x6F80 that is 28544
        // bytes.
        int appLen = markerAddr - appStart;
        byte[] region = new byte[appLen];
        // Unwritten bytes are hashed as 0xFF, matching the fill used for gaps in the page image.
        Array.Fill(region, (byte)0xFF);
        foreach (var (addr, data) in plaintextPages)
        {
            int offset = addr - appStart;
            // Pages that fall wholly or partly outside the region are skipped entirely, so they
            // never contribute to the CRC.
            if (offset >= 0 && offset + data.Length <= appLen)
            {
                Buffer.BlockCopy(data, 0, region, offset, data.Length);
            }
        }
        uint crc = Crc32.Compute(region);
        uint notCrc = ~crc;

        var page = new byte[FirmwareCrypto.PageSize];
        Array.Fill(page, (byte)0xFF);
        page[0] = 0x4D; page[1] = 0x4D; page[2] = 0x58; page[3] = 0x41; // "MMXA"
        // Truncated to 16 bits; an appLen above 65535 is stored modulo 65536 while the CRC still
        // covers the full region.
        ushort size = (ushort)appLen;
        page[4] = (byte)(size & 0xFF);
        page[5] = (byte)(size >> 8);
        // Bytes 6 and 7 stay 0xFF as padding; the CRC and its complement follow little-endian at 8
        // and 12.
        page[8] = (byte)crc;         page[9] = (byte)(crc >> 8);
        page[10] = (byte)(crc >> 16); page[11] = (byte)(crc >> 24);
        page[12] = (byte)notCrc;         page[13] = (byte)(notCrc >> 8);
        page[14] = (byte)(notCrc >> 16); page[15] = (byte)(notCrc >> 24);
        page[16] = (byte)firmwareVersion;
        page[17] = (byte)(firmwareVersion >> 8);
        page[18] = (byte)(firmwareVersion >> 16);
        page[19] = (byte)(firmwareVersion >> 24);
        if (productId != null)
        {
            // Validation happens after the page is filled, so an invalid ID throws and no page is
            // returned.
            if (productId.Length != ProductIdLength ||
                productId.Any(c => c < 0x20 || c > 0x7E))
            {
                throw new ArgumentException(
                    $"Product ID must be {ProductIdLength} printable ASCII characters.",
                    nameof(productId));
            }
            for (int i = 0; i < ProductIdLength; i++)
            {
                page[ProductIdOffset + i] = (byte)productId[i];
            }
        }
        return page;
    }
}
