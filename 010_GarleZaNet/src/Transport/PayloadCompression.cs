/*
 * Packs a payload behind an 8-byte header as either the raw bytes or a Brotli stream, and unpacks
 * it only after checking the header, the mode and the lengths. Pack tries Brotli only from 256
 * bytes upward and keeps the result only when it is smaller than the input; TryUnpack caps the
 * declared length at the caller's maximum and requires exact sizes.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;

namespace GarleZa.Net.Transport;

internal static class PayloadCompression {
    internal const int HeaderBytes = 8;
    /// <summary>
    /// The low three header bytes hold this value, byte 3 holds the mode, and bytes 4 to 7 the raw
    /// length.
    /// </summary>
    private const uint Magic = 0x5A_46_52; // "RFZ"
    private const byte Stored = 0;
    private const byte Brotli = 1;
    private const int Quality = 1;
    internal const int OffLoopQuality = 4;
    private const int Window = 22;
    // Smaller payloads are always stored uncompressed.
    private const int MinimumCompressedBytes = 256;

    internal static byte[] Pack(ReadOnlySpan<byte> raw) =>
        Pack(raw, Quality);

    internal static byte[] Pack(ReadOnlySpan<byte> raw, int quality) {
        if (raw.Length < 1) {
            throw new ArgumentOutOfRangeException(nameof(raw));
        }
        // Example: a 100-byte input is stored as 108 bytes.
        if (raw.Length >= MinimumCompressedBytes) {
            // The rented buffer is returned in finally; the result is copied out with ToArray
            // before that.
            var buffer = ArrayPool<byte>.Shared.Rent(HeaderBytes +
                BrotliEncoder.GetMaxCompressedLength(raw.Length));
            try {
                // Example: a 300-byte input that compresses to 310 bytes falls back to storing.
                if (BrotliEncoder.TryCompress(raw, buffer.AsSpan(HeaderBytes),
                        out var written, quality, Window) && written < raw.Length) {
                    WriteHeader(buffer, Brotli, raw.Length);
                    return buffer.AsSpan(0, HeaderBytes + written).ToArray();
                }
            } finally {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
        var bytes = new byte[HeaderBytes + raw.Length];
        WriteHeader(bytes, Stored, raw.Length);
        raw.CopyTo(bytes.AsSpan(HeaderBytes));
        return bytes;
    }

    /// <summary>
    /// The mask ignores the mode byte, so both modes match.
    /// </summary>
    internal static bool IsPacked(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= HeaderBytes &&
        BinaryPrimitives.ReadUInt32LittleEndian(bytes) is var value &&
        (value & 0xFF_FF_FFu) == Magic;

    internal static bool TryUnpack(ReadOnlySpan<byte> bytes, int maximumBytes, out byte[] raw) {
        raw = Array.Empty<byte>();
        if (!IsPacked(bytes)) {
            return false;
        }
        var mode = bytes[3];
        var rawLength = BinaryPrimitives.ReadInt32LittleEndian(bytes[4..]);
        // The declared length is checked before allocating, so a header cannot request more than
        // maximumBytes.
        if (rawLength is < 1 || rawLength > maximumBytes) {
            return false;
        }
        var payload = bytes[HeaderBytes..];
        if (mode == Stored) {
            if (payload.Length != rawLength) {
                return false;
            }
            raw = payload.ToArray();
            return true;
        }
        if (mode != Brotli) {
            return false;
        }
        var decoded = new byte[rawLength];
        // Decoding succeeds only if exactly the declared number of bytes is produced.
        if (!BrotliDecoder.TryDecompress(payload, decoded, out var written) ||
            written != rawLength) {
            return false;
        }
        raw = decoded;
        return true;
    }

    private static void WriteHeader(Span<byte> destination, byte mode, int rawLength) {
        BinaryPrimitives.WriteUInt32LittleEndian(destination, Magic | ((uint)mode << 24));
        BinaryPrimitives.WriteInt32LittleEndian(destination[4..], rawLength);
    }
}
