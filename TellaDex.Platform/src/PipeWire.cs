using System.Buffers.Binary;
using System.Text.Json;
using TellaDex.Contracts;

namespace TellaDex.Platform;

/// <summary>
/// Frames of the host pipe: a 4-byte big-endian length, then that many bytes of UTF-8 JSON written
/// with ContractJson.Options (ApiRequest from the UI, ApiResponse from the host).
/// </summary>
public static class PipeWire
{
    public const int MaxFrame = 16 * 1024 * 1024;

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken token)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(message, ContractJson.Options);
        try
        {
            if (data.Length > MaxFrame) throw new InvalidDataException();
            var prefix = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(prefix, data.Length);
            await stream.WriteAsync(prefix, token);
            await stream.WriteAsync(data, token);
            await stream.FlushAsync(token);
        }
        // Requests carry passwords and profiles, so the buffer is cleared like the store's.
        finally { Array.Clear(data, 0, data.Length); }
    }

    /// <summary>
    /// Returns null when the stream ends cleanly before a frame; a frame cut short throws
    /// EndOfStreamException.
    /// </summary>
    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken token) where T : class
    {
        var prefix = new byte[4];
        var read = await stream.ReadAtLeastAsync(prefix, 4, false, token);
        if (read == 0) return null;
        if (read < 4) throw new EndOfStreamException();
        var length = BinaryPrimitives.ReadInt32BigEndian(prefix);
        // A length outside 1 to MaxFrame is rejected before any buffer is allocated.
        if (length is < 1 or > MaxFrame) throw new InvalidDataException();
        var data = new byte[length];
        try
        {
            await stream.ReadExactlyAsync(data, token);
            return JsonSerializer.Deserialize<T>(data, ContractJson.Options) ?? throw new InvalidDataException();
        }
        finally { Array.Clear(data, 0, data.Length); }
    }
}
