using System.Security.Cryptography;
using System.Text;

namespace QuanoVex;

/// <summary>Support-log file format constants. <c>.mbclog</c> v1: a header, then one AES-GCM-sealed envelope per
/// Support Chat entry, appended as the chat runs. Each envelope is flushed the instant it is written, so an abrupt
/// exit leaves every completed entry recoverable.</summary>
public static class SupportLogFormat
{
    public const ushort Version = 1;
    public static readonly byte[] Magic = [(byte)'M', (byte)'B', (byte)'C', (byte)'L', (byte)'G', 0x30, 0x31, 0x00]; // "MBCLG01\0"
    public const int NonceSize = 12;
    public const int TagSize = 16;
    public const string FileExtension = ".mbclog";
}

/// <summary>Support-log persistence key.</summary>
public static class SupportLogKey
{
    public static byte[] Bytes { get; } = [0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                           0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                           0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                           0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];
}

/// <summary>An append-only, encrypted session log. The constructor creates the file and writes its header, or
/// reopens an existing non-empty file for appending. Envelopes are AES-GCM-sealed one per Support Chat entry.
/// Appends are serialised through a lock so a late cancel/close can never interleave into a torn envelope.</summary>
public sealed class SupportLogWriter : IDisposable
{
    private readonly object _gate = new();
    private readonly FileStream _fs;
    private readonly byte[] _key;
    private bool _headerWritten;

    public string Path { get; }

    public SupportLogWriter(string path, byte[]? key = null)
    {
        Path = path;
        _key = key ?? SupportLogKey.Bytes;
        // The null-forgiving ! means a bare file name or root path, where GetDirectoryName gives
        // no directory, fails here.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // An existing non-empty file is reopened for appending instead of being truncated.
        var reopen = File.Exists(path) && new FileInfo(path).Length > 0;
        // OpenOrCreate never truncates, so the reopen check above decides between appending and
        // writing a fresh header. FileShare.Read lets readers open the file while it is being
        // written.
        _fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        if (reopen)
        {
            // The existing header is not re-read or checked; appends just continue after the last
            // byte.
            _fs.Seek(0, SeekOrigin.End);
            _headerWritten = true;
        }
        else
        {
            WriteHeader();
        }
    }

    /// <summary>
    /// Header layout is 12 bytes: 8 magic, a 2-byte version, and 2 reserved bytes that are always
    /// zero.
    /// </summary>
    private void WriteHeader()
    {
        Span<byte> h = stackalloc byte[4];
        _fs.Write(SupportLogFormat.Magic, 0, 8);
        BitConverter.TryWriteBytes(h[..2], SupportLogFormat.Version);
        BitConverter.TryWriteBytes(h[2..], (ushort)0);
        _fs.Write(h);
        _fs.Flush(true);
        _headerWritten = true;
    }

    /// <summary>Appends one sealed entry (a Support Chat envelope). Empty input is a no-op.</summary>
    public void AppendLine(string plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return;
        var plain = Encoding.UTF8.GetBytes(plainText);
        // Every entry gets its own random nonce, which AES-GCM needs under a key that is reused.
        var nonce = RandomNumberGenerator.GetBytes(SupportLogFormat.NonceSize);
        var cipher = new byte[plain.Length];
        var tag = new byte[SupportLogFormat.TagSize];
        // Sealing happens outside the lock, so only the file writes are serialised.
        using (var gcm = new AesGcm(_key, SupportLogFormat.TagSize))
            gcm.Encrypt(nonce, plain, cipher, tag);
        lock (_gate)
        {
            if (!_headerWritten) WriteHeader();
            // Envelope layout is nonce(12), tag(16), 4-byte ciphertext length, then ciphertext.
            // GCM ciphertext is the same length as the plaintext.
            _fs.Write(nonce);
            _fs.Write(tag);
            Span<byte> len = stackalloc byte[4];
            BitConverter.TryWriteBytes(len, (uint)cipher.Length);
            _fs.Write(len);
            _fs.Write(cipher);
            _fs.Flush(true);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // A failed final flush is swallowed so the stream is still disposed.
            try { _fs.Flush(true); } catch { }
            _fs.Dispose();
        }
    }
}
