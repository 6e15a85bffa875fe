// MMX BOOST CONTROLLER. Intel HEX parsing + page conversion + hex strings.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace QuanoVex;

/// <summary>
/// Reads Intel HEX files into absolute-addressed data records, then lays those records onto a
/// 0xFF-filled image cut into fixed-size pages, and formats pages as WRITE text lines. Parse feeds
/// ToPages, which keeps only data records and drops pages at or above the marker address.
/// </summary>
public sealed record HexRecord(byte RecordType, int Address, byte[] Data);

public static class HexParser
{
    public static List<HexRecord> Parse(string path)
    {
        var records = new List<HexRecord>();
        int extended = 0;
        foreach (string rawLine in File.ReadAllLines(path))
        {
            string line = rawLine.Trim();
            // Blank lines and lines without a leading colon are skipped.
            if (string.IsNullOrWhiteSpace(line) || !line.StartsWith(':'))
            {
                continue;
            }
            byte count = byte.Parse(line.AsSpan(1, 2), NumberStyles.HexNumber);
            ushort offset = ushort.Parse(line.AsSpan(3, 4), NumberStyles.HexNumber);
            byte recordType = byte.Parse(line.AsSpan(7, 2), NumberStyles.HexNumber);
            var data = new byte[count];
            for (int index = 0; index < count; index++)
            {
                data[index] = byte.Parse(line.AsSpan(9 + index * 2, 2), NumberStyles.HexNumber);
            }
            if (recordType == 0x04 && count >= 2)
            {
                // Type 04 supplies the upper 16 address bits; for example, data 00 01 gives
                // 0x10000, which is added to each later data record's 16-bit offset.
                extended = (data[0] << 8 | data[1]) << 16;
            }
            else if (recordType == 0x01)
            {
                // An end-of-file record stops parsing, so lines after it are ignored.
                break;
            }
            else if (recordType == 0x00)
            {
                records.Add(new HexRecord(recordType, extended + offset, data));
            }
        }
        return records;
    }

    /// <summary>
    /// Data records -> page-aligned pages starting at the first record's
    /// page (gaps filled 0xFF); only pages below 0x6F80 are kept.
    /// </summary>
    public static List<(int Address, byte[] Data)> ToPages(List<HexRecord> records, int pageSize = MemoryMap.PageSize)
    {
        var dataRecords = records.Where(r => r.RecordType == 0x00).ToList();
        if (dataRecords.Count == 0)
        {
            return new List<(int, byte[])>();
        }
        int min = dataRecords.Min(r => r.Address);
        int max = dataRecords.Max(r => r.Address + r.Data.Length);
        // Rounds the start down to a page boundary, which requires pageSize to be a power of two;
        // for example, 0x1234 with 128 becomes 0x1200.
        min &= ~(pageSize - 1);
        var image = new byte[max - min];
        Array.Fill(image, (byte)0xFF);
        foreach (var record in dataRecords)
        {
            // Overlapping records are copied in file order, so a later record overwrites earlier
            // bytes.
            Buffer.BlockCopy(record.Data, 0, image, record.Address - min, record.Data.Length);
        }
        var pages = new List<(int, byte[])>();
        for (int address = min; address < max; address += pageSize)
        {
            // The last page may reach past max, and its tail keeps 0xFF.
            int count = Math.Min(pageSize, max - address);
            var page = new byte[pageSize];
            Array.Fill(page, (byte)0xFF);
            Array.Copy(image, address - min, page, 0, count);
            if (address < MemoryMap.MarkerAddr)
            {
                pages.Add((address, page));
            }
        }
        return pages;
    }

    public static string ToHex(byte[] data) => HmacSha256.ToHex(data);

    // Frame layout: prefix WRITE, 6 hex address, ':', 128 bytes as hex
    // data, LF
    public static string BuildWriteLine(int address, byte[] page128)
    {
        if (page128.Length != MemoryMap.PageSize)
        {
            throw new ArgumentException("Page data must be exactly 128 bytes");
        }
        // For example, address 0x1200 yields WRITE:001200: followed by 256 uppercase hex digits.
        return $"WRITE:{address:X6}:{ToHex(page128)}\n";
    }
}
