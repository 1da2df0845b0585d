/*
 * Frames and copies a file transfer over a stream, and supplies the checks around it. Each header
 * is JSON behind a 4-byte big-endian length, capped at 4096 bytes and accepted only at version 1.
 * CopyExactly moves exactly size bytes through two pooled buffers, so the next read overlaps the
 * current write, and hashes every chunk with SHA-256; a resumed transfer can pass a hash already
 * fed by HashPrefix. Matches compares a certificate's SHA-256 thumbprint to a 64-character pin,
 * and SafeName screens incoming file names.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace TellaDex.Platform;

internal static class FileTransferWire
{
    internal const int Port = 42673;
    internal const int OfferSeconds = 120;
    private const int MaxHeader = 4096;

    internal sealed record Header(
        string Kind,
        int Version = 1,
        string? Name = null,
        long Size = 0,
        string? ResumeKey = null,
        bool Resume = false,
        long Offset = 0,
        string? PrefixSha256 = null);

    internal static async Task WriteHeader(Stream stream, Header header, CancellationToken token)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(header);
        // Rejecting oversize headers here means ReadHeader on the other end never receives a
        // length it would refuse.
        if (data.Length > MaxHeader) throw new InvalidDataException();
        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(prefix, data.Length);
        await stream.WriteAsync(prefix, token);
        await stream.WriteAsync(data, token);
    }

    internal static async Task<Header> ReadHeader(Stream stream, CancellationToken token)
    {
        var prefix = new byte[4];
        await stream.ReadExactlyAsync(prefix, token);
        var length = BinaryPrimitives.ReadInt32BigEndian(prefix);
        // The length is checked before allocating, so a bad prefix cannot cause a large buffer; a
        // set high bit reads as negative and also fails.
        if (length is < 1 or > MaxHeader) throw new InvalidDataException();
        var data = new byte[length];
        await stream.ReadExactlyAsync(data, token);
        var header = JsonSerializer.Deserialize<Header>(data);
        // Deserialize yields null for a JSON null body.
        if (header is null || header.Version is not 1) throw new InvalidDataException();
        return header;
    }

    internal static async Task<byte[]> CopyExactly(
        Stream from, Stream to, long size, Action<long> report, CancellationToken ct,
        IncrementalHash? prefix = null)
    {
        // The two buffers swap roles each pass: one is being written out while the other takes the
        // next read.
        var first = ArrayPool<byte>.Shared.Rent(1024 * 1024);
        var second = ArrayPool<byte>.Shared.Rent(1024 * 1024);
        // A hash is created only when the caller gives none, so the using disposes only the owned
        // one and a passed prefix stays the caller's.
        using var hash = prefix is null ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;
        var active = prefix ?? hash!;
        // Separate linked sources keep the read and write idle timers from cancelling each other,
        // while cancelling ct stops both.
        using var readLink = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var writeLink = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var readBuffer = first;
        var writeBuffer = second;
        Task? write = null;
        try
        {
            // With size 0 the loop never runs and the result is the digest of no data, or of the
            // prefix alone.
            var read = size == 0 ? 0 : await ReadChunk(
                from, readBuffer, (int)Math.Min(readBuffer.Length, size), readLink);
            for (long copied = 0; copied < size;)
            {
                // A zero read before size is reached means the source ended early.
                if (read == 0) throw new EndOfStreamException();
                active.AppendData(readBuffer, 0, read);
                write = WriteChunk(to, readBuffer, read, writeLink);
                // With 1 MiB buffers and size 3 MiB, the third pass has copied 2 MiB and read 1
                // MiB, so wanted is 0 and no further read starts.
                var wanted = (int)Math.Min(writeBuffer.Length, size - copied - read);
                var next = wanted == 0 ? 0 : await ReadChunk(from, writeBuffer, wanted, readLink);
                // The write must finish before the swap, or the next read would refill a buffer
                // still being sent.
                await write;
                write = null;
                copied += read;
                report(copied);
                (readBuffer, writeBuffer) = (writeBuffer, readBuffer);
                read = next;
            }
            return active.GetHashAndReset();
        }
        finally
        {
            // On failure a pending write is cancelled and awaited so its buffer is not returned to
            // the pool while in use.
            if (write is not null)
            {
                writeLink.Cancel();
                try { await write; } catch { }
            }
            ArrayPool<byte>.Shared.Return(first, true);
            ArrayPool<byte>.Shared.Return(second, true);
        }
    }

    private static async Task<int> ReadChunk(
        Stream stream, byte[] buffer, int wanted, CancellationTokenSource idle)
    {
        var total = 0;
        // Returns once at least 256 KiB, or all of wanted if smaller, has arrived, or the stream
        // ends; it may return anything up to wanted.
        var minimum = Math.Min(256 * 1024, wanted);
        while (total < minimum)
        {
            // Re-armed before every read, so the 45 seconds apply to each read call, not to the
            // whole chunk.
            idle.CancelAfter(TimeSpan.FromSeconds(45));
            var read = await stream.ReadAsync(buffer.AsMemory(total, wanted - total), idle.Token);
            if (read == 0) break;
            total += read;
        }
        // Disarmed so the source is not cancelled during the gap between chunks.
        idle.CancelAfter(Timeout.InfiniteTimeSpan);
        return total;
    }

    private static async Task WriteChunk(Stream stream, byte[] buffer, int length, CancellationTokenSource idle)
    {
        var offset = 0;
        while (offset < length)
        {
            // Slicing into 128 KiB writes gives each slice its own 45-second window.
            var count = Math.Min(128 * 1024, length - offset);
            idle.CancelAfter(TimeSpan.FromSeconds(45));
            await stream.WriteAsync(buffer.AsMemory(offset, count), idle.Token);
            offset += count;
        }
        idle.CancelAfter(Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Requires exactly 64 hex digits in either case; null gives false.
    /// </summary>
    internal static bool ValidDigest(string? value) =>
        value?.Length == 64 && value.All(Uri.IsHexDigit);

    internal static string ResumeKey(string path, long size)
    {
        // Upper-casing the full path makes case variants of one path share a key, and the
        // write-time ticks change the key once the file is modified.
        var input = $"{Path.GetFullPath(path).ToUpperInvariant()}\0{size}\0{File.GetLastWriteTimeUtc(path).Ticks}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }

    internal static async Task HashPrefix(
        Stream stream, long length, IncrementalHash hash, CancellationToken ct)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(1024 * 1024);
        try
        {
            for (long copied = 0; copied < length;)
            {
                var count = await stream.ReadAsync(
                    buffer.AsMemory(0, (int)Math.Min(buffer.Length, length - copied)), ct);
                // The stream must hold at least length bytes.
                if (count == 0) throw new EndOfStreamException();
                hash.AppendData(buffer, 0, count);
                copied += count;
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer, true); }
    }

    internal static X509Certificate2 Identity()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=TellaDex Mesh Files", key,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true));
        using var certificate = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(7));
        var pfx = certificate.Export(X509ContentType.Pfx);
        // The certificate is re-imported from PFX bytes into the user key set, and those bytes are
        // zeroed afterwards.
        try { return new X509Certificate2(pfx, (string?)null, X509KeyStorageFlags.UserKeySet); }
        finally { CryptographicOperations.ZeroMemory(pfx); }
    }

    internal static bool Matches(X509Certificate? certificate, string pin) =>
        certificate is not null && pin.Length == 64 &&
        string.Equals(certificate.GetCertHashString(HashAlgorithmName.SHA256), pin,
            StringComparison.OrdinalIgnoreCase);

    internal static bool SafeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 240 ||
            name.EndsWith('.') || name.EndsWith(' ') ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            name.Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format) ||
            name.StartsWith(".telladex-", StringComparison.OrdinalIgnoreCase)) return false;
        // The stem is the text before the first dot, so "con.txt" and "COM1.log" are refused.
        var stem = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        if (stem is "CON" or "AUX" or "PRN" or "NUL" or "CONIN$" or "CONOUT$" or "CLOCK$") return false;
        // COM and LPT are refused when followed by a digit or a superscript 1 to 3.
        return !(stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) &&
            "0123456789¹²³".Contains(stem[3]));
    }
}
