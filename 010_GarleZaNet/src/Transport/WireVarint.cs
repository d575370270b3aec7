/*
 * Encodes unsigned 64-bit values as base-128 varints, least significant group first, with 7 bits
 * per byte and the high bit set on every byte except the last. ZigZag maps signed values to
 * unsigned so that small magnitudes stay short. Size predicts exactly how many bytes Write will
 * produce, so callers can size a span before writing.
 */
using System;

namespace GarleZa.Net.Transport;

/// <summary>Protocol-buffer ordinary varint and lossless int64 ZigZag helpers for RUDP.</summary>
internal static class WireVarint
{
    /// <summary>
    /// 64 bits need ceil(64/7) = 10 groups.
    /// </summary>
    internal const int MaximumBytes = 10;

    internal static int Size(ulong value)
    {
        // Example: 300 needs 2 bytes, because one shift leaves 2, which is below 0x80.
        int size = 1;
        while (value >= 0x80)
        {
            value >>= 7;
            ++size;
        }
        return size;
    }

    internal static int Write(Span<byte> destination, ulong value)
    {
        int offset = 0;
        while (value >= 0x80)
        {
            // Example: 300 writes 0xAC and then 0x02.
            destination[offset++] = (byte)((value & 0x7F) | 0x80);
            value >>= 7;
        }
        destination[offset++] = (byte)value;
        return offset;
    }

    /// <summary>
    /// Advances offset past each byte it reads, even when it fails; returns false on truncated
    /// input or on a tenth byte that would overflow 64 bits.
    /// </summary>
    internal static bool TryRead(ReadOnlySpan<byte> source, ref int offset, out ulong value)
    {
        value = 0;
        for (int shift = 0; shift < 64; shift += 7)
        {
            if (offset >= source.Length)
                return false;
            byte b = source[offset++];
            // The tenth byte carries only bit 63, so any value above 1 would overflow.
            if (shift == 63 && b > 1)
                return false;
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Maps 0, -1, 1, -2 to 0, 1, 2, 3; the arithmetic shift by 63 yields all ones for negative
    /// values.
    /// </summary>
    internal static ulong ZigZag(long value) => unchecked((ulong)((value << 1) ^ (value >> 63)));
    /// <summary>
    /// Inverse of ZigZag: the low bit restores the sign and the remaining bits give the magnitude.
    /// </summary>
    internal static long UnZigZag(ulong value) => unchecked((long)(value >> 1) ^ -(long)(value & 1));
}
