// MMX BOOST CONTROLLER. Firmware package container (.mbk). Values
// little-endian.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace QuanoVex;

/// <summary>
/// The firmware package (extension .mbk): binary header
/// ("MBCFW1\0\0" magic) + per-file random 16-byte nonce + hardware tag +
/// counter-mode-obfuscated pages forming a complete write image including
/// the marker page.
/// </summary>
public sealed class FirmwareImage
{
    private static readonly byte[] MagicBytes = { 0x4D, 0x42, 0x43, 0x46, 0x57, 0x31, 0x00, 0x00 };
    private const ushort CurrentFormat = 1;

    public ushort FormatVersion { get; private set; } = CurrentFormat;
    public uint FirmwareVersion { get; set; }
    public byte[] FileNonce { get; set; } = new byte[16];
    public PackageTag Tag { get; set; } = PackageTag.Untagged;
    public List<(int Address, byte[] Data)> Pages { get; } = new();

    public void Write(string path)
    {
        using var stream = File.Create(path);
        using var writer = new BinaryWriter(stream);
        writer.Write(MagicBytes);
        writer.Write(CurrentFormat);
        writer.Write(FirmwareVersion);
        // The check runs after the magic, format and version are written, so a failure leaves a
        // partial file on disk.
        if (FileNonce.Length != 16)
        {
            throw new InvalidOperationException("FileNonce must be 16 bytes.");
        }
        writer.Write(FileNonce);
        // The count is stored as u16; more than 65535 pages would wrap and produce a file that
        // reads back short.
        writer.Write((ushort)Pages.Count);
        writer.Write((ushort)Tag);
        foreach (var (address, data) in Pages)
        {
            // A wrong-sized page throws mid-write, again leaving a truncated file behind.
            if (data.Length != FirmwareCrypto.PageSize)
            {
                throw new InvalidOperationException("Each page must be 128 bytes.");
            }
            writer.Write((uint)address);
            writer.Write(data);
        }
    }

    public static FirmwareImage Read(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);
        var magic = reader.ReadBytes(8);
        // ReadBytes returns fewer bytes at end of stream instead of throwing, so the length check
        // catches short files.
        if (magic.Length != 8 || !magic.AsSpan().SequenceEqual(MagicBytes))
        {
            throw new InvalidDataException("Not an MMX Boost Controller firmware package (.mbk).");
        }
        var image = new FirmwareImage { FormatVersion = reader.ReadUInt16() };
        if (image.FormatVersion != CurrentFormat)
        {
            throw new InvalidDataException($"Unsupported container format {image.FormatVersion}.");
        }
        image.FirmwareVersion = reader.ReadUInt32();
        image.FileNonce = reader.ReadBytes(16);
        if (image.FileNonce.Length != 16)
        {
            throw new InvalidDataException("Truncated nonce.");
        }
        ushort pageCount = reader.ReadUInt16();
        // The tag is cast without range checking, so unknown values pass through as undefined enum
        // members.
        image.Tag = (PackageTag)reader.ReadUInt16();
        for (int index = 0; index < pageCount; index++)
        {
            int address = (int)reader.ReadUInt32();
            var data = reader.ReadBytes(FirmwareCrypto.PageSize);
            if (data.Length != FirmwareCrypto.PageSize)
            {
                throw new InvalidDataException("Truncated page.");
            }
            image.Pages.Add((address, data));
        }
        return image;
    }

    /// <summary>
    /// Last page stored at markerAddr (the application validity marker), or null.
    /// </summary>
    public byte[] MarkerPage(int markerAddr = MemoryMap.MarkerAddr)
    {
        // For a tuple default, Data is null, which gives the null result when no page matches; the
        // last match wins if duplicates exist.
        return Pages.LastOrDefault(p => p.Address == markerAddr).Data;
    }

    /// <summary>
    /// Obfuscate the plaintext app pages with the counter-mode key, append
    /// the obfuscated application validity marker page, and stamp a fresh
    /// random per-file nonce.
    /// </summary>
    /// <param name="plaintextPages">Plaintext app pages below markerAddr.</param>
    /// <param name="fwKey">32-byte obfuscation key.</param>
    /// <param name="firmwareVersion">Monotonic firmware version (build input).</param>
    /// <param name="appStart">Start of the application region (default 0).</param>
    /// <param name="markerAddr">Application marker page address.</param>
    public static FirmwareImage CreateEncrypted(IReadOnlyList<(int Address, byte[] Data)> plaintextPages,
                                                ReadOnlySpan<byte> fwKey,
                                                uint firmwareVersion,
                                                int appStart = MemoryMap.AppStart,
                                                int markerAddr = MemoryMap.MarkerAddr,
                                                string? productId = null)
    {
        // A fresh nonce per package means the same firmware and key never produce the same masks
        // in two files.
        byte[] nonce = RandomNumberGenerator.GetBytes(16);
        var pkg = new FirmwareImage
        {
            FirmwareVersion = firmwareVersion,
            FileNonce = nonce,
            Tag = productId switch
            {
                VariantDetect.MarkerRotary => PackageTag.HcRotary,
                VariantDetect.MarkerNoRotary => PackageTag.HcNoRotary,
                VariantDetect.MarkerMech => PackageTag.Mech,
                _ => PackageTag.Untagged,
            }
        };
        foreach (var (address, data) in plaintextPages)
        {
            // Input pages at or above markerAddr are dropped so the appended marker page is the
            // only page at that address.
            if (address < markerAddr)
            {
                // Cloned so XorPage does not modify the caller's plaintext, which AppMarker.Build
                // still needs afterwards.
                var crypted = (byte[])data.Clone();
                FirmwareCrypto.XorPage(fwKey, nonce, address, crypted);
                pkg.Pages.Add((address, crypted));
            }
        }
        // The marker page is obfuscated with the same key and nonce. The
        // product identifier (if any) sits at AppMarker.ProductIdOffset.
        var marker = AppMarker.Build(plaintextPages, appStart, markerAddr, firmwareVersion,
                                     productId);
        // The marker is built from plaintext before masking, so its CRC is over the unmasked
        // application.
        FirmwareCrypto.XorPage(fwKey, nonce, markerAddr, marker);
        pkg.Pages.Add((markerAddr, marker));
        return pkg;
    }
}
