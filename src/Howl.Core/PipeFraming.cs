/*
 * Frames messages on a stream as a 4-byte little-endian length followed by that many bytes of
 * UTF-8 JSON. `WriteAsync` and `ReadAsync` share one serializer setup and one 8 MiB limit, so each
 * side accepts whatever the other writes.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Howl.Core;

/// <summary>One message on the pipe: a 4-byte little-endian length, then UTF-8 JSON.</summary>
public static class PipeFraming
{
    /// <summary>
    /// The 8 MiB cap applies when writing and when reading, so a corrupt header cannot make the
    /// reader allocate an unbounded buffer.
    /// </summary>
    private const int MaxFrame = 8 * 1024 * 1024;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names, and the converter writes enums
    /// by name rather than as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken ct)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        if (body.Length > MaxFrame) throw new InvalidDataException("Сообщение больше 8 МиБ");
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, ct);
        await stream.FlushAsync(ct);
    }

    /// <returns>null when the stream ends before a frame.</returns>
    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        var read = await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, ct);
        // Zero bytes means the peer closed cleanly between frames, which is reported as the
        // default value rather than as an error.
        if (read == 0) return default;
        // One to three bytes means the stream ended inside a header, which is treated as a broken
        // frame.
        if (read < 4) throw new EndOfStreamException();
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A header with the high bit set reads as a negative length and is rejected along with
        // lengths over the cap.
        if (length is < 0 or > MaxFrame) throw new InvalidDataException("Сообщение больше 8 МиБ");
        var body = new byte[length];
        // If the stream ends before the full body arrives, this throws, so a partial JSON body is
        // never deserialized.
        await stream.ReadExactlyAsync(body, ct);
        return JsonSerializer.Deserialize<T>(body, Json);
    }
}
