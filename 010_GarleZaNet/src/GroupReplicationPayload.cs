/*
 * Frames an authority envelope behind a fixed 32-byte header and checks that header again on
 * receipt. Write lays out a four-byte magic number, a kind byte, three zero pad bytes, then
 * sequence, tick and completed-command counters, all little-endian, followed by the envelope.
 * TryRead only accepts a header that obeys the same layout plus the per-kind counter rules, then
 * returns the envelope as a slice of the input.
 */
namespace GarleZa.Net;

/// <summary>One authority envelope with a compact delivery header.</summary>
internal static class GroupReplicationPayload
{
    internal const byte Content = 1;
    internal const byte Frame = 2;
    internal const byte ArtContent = 3;
    /// <summary>
    /// The leading 8 covers the four magic bytes, the kind byte and three pad bytes.
    /// </summary>
    internal const int HeaderBytes = 1 + 7 + 8 + 8 + 8;
    private const uint Magic = 0x42474652; // RFGB

    internal static byte[] Write(
        byte kind,
        ulong sequence,
        ulong tick,
        ulong completedCommand,
        ReadOnlySpan<byte> envelope)
    {
        // Write does not check the counter rules that TryRead enforces. A Content payload written
        // with a nonzero sequence will therefore be refused on read.
        if (kind != Content && kind != Frame && kind != ArtContent)
            throw new ArgumentOutOfRangeException(nameof(kind));
        byte[] result = new byte[HeaderBytes + envelope.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(result, Magic);
        result[4] = kind;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(8), sequence);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(16), tick);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(24), completedCommand);
        envelope.CopyTo(result.AsSpan(HeaderBytes));
        return result;
    }

    internal static bool TryRead(
        ReadOnlySpan<byte> bytes,
        out byte kind,
        out ulong sequence,
        out ulong tick,
        out ulong completedCommand,
        out ReadOnlySpan<byte> envelope)
    {
        kind = 0;
        sequence = tick = completedCommand = 0;
        envelope = default;
        // The length test is strict, so a header with an empty envelope is refused. Pad bytes 5–7
        // must be zero, as a fresh array leaves them in Write.
        if (bytes.Length <= HeaderBytes ||
            System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes) != Magic ||
            bytes[5] != 0 || bytes[6] != 0 || bytes[7] != 0) return false;
        // From here the out values are filled in even when the result is false, so callers must
        // ignore them on failure.
        kind = bytes[4];
        sequence = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes[8..]);
        tick = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes[16..]);
        completedCommand = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]);
        envelope = bytes[HeaderBytes..];
        // Content and ArtContent must carry all-zero counters. Frame needs only a nonzero
        // sequence; its tick and completed command may be zero.
        return (kind is Content or ArtContent) && sequence == 0 && tick == 0 && completedCommand == 0
            || kind == Frame && sequence != 0;
    }
}
