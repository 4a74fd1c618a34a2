using System.Buffers;
using System.Buffers.Binary;
using System.Text.Json;

namespace GalteNo.TranslationIpc;

/// <summary>
/// Frames messages on the byte-mode pipe: a 4-byte little-endian length, then that many bytes of
/// UTF-8 JSON. Both ends use it, so it alone defines the wire format.
/// </summary>
public static class IpcChannel
{
    /// <summary>A length above this is taken for a broken stream, not a message.</summary>
    public const int MaxFrameBytes = 16 * 1024 * 1024;

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.General);

    /// <summary>
    /// Null when the stream ends before a frame starts. A frame cut short throws
    /// EndOfStreamException (an IOException); a bad length or bad JSON throws InvalidDataException.
    /// </summary>
    public static async Task<IpcMessage?> ReadAsync(Stream pipe, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        var read = await pipe.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken)
            .ConfigureAwait(false);
        if (read == 0)
            return null;
        if (read < header.Length)
            throw new EndOfStreamException("The pipe ended inside a frame header.");

        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > MaxFrameBytes)
            throw new InvalidDataException($"Bad IPC frame length {length}.");

        var payload = ArrayPool<byte>.Shared.Rent(length);
        try
        {
            await pipe.ReadExactlyAsync(payload.AsMemory(0, length), cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize<IpcMessage>(payload.AsSpan(0, length), Options)
                ?? throw new InvalidDataException("Empty IPC frame.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Malformed IPC frame.", ex);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(payload);
        }
    }

    /// <summary>Writes the whole frame in one write, so one message is never split by another.</summary>
    public static async Task WriteAsync(Stream pipe, IpcMessage message, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(message, Options);
        var frame = new byte[4 + json.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, json.Length);
        json.CopyTo(frame, 4);
        await pipe.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await pipe.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
