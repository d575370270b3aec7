using System.Buffers;
using System.Buffers.Text;
using System.Text.Json;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>
/// A name-to-number map that is both small and readable: the numbers are
/// written as eight byte planes in one base64url string, followed by the
/// names in the same order.
/// </summary>
public static class PackedNumberMap
{
    /// <summary>How many entries of <paramref name="values"/> are written.</summary>
    public static int Count(VersionedDictionary<string, double> values, double minimum = double.NegativeInfinity)
    {
        int count = 0;
        // Callers must pass the same minimum here and to Write. Otherwise Write throws.
        foreach ((string _, double value) in values)
        {
            if (Sent(value, minimum))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>Write the names, in order, and the numbers as eight byte planes, base64url.</summary>
    public static void Write(Utf8JsonWriter w, ReadOnlySpan<byte> key, VersionedDictionary<string, double> values,
        int count, double minimum = double.NegativeInfinity)
    {
        // Rented arrays may be longer than asked, so only the first count*8 bytes are used.
        byte[] bytes = ArrayPool<byte>.Shared.Rent(Math.Max(1, count * 8));
        byte[] text = ArrayPool<byte>.Shared.Rent(Math.Max(1, Base64Url.GetEncodedLength(count * 8)));

        try
        {
            int i = 0;
            foreach ((string _, double value) in values)
            {
                if (!Sent(value, minimum))
                {
                    continue;
                }

                ulong bits = (ulong)BitConverter.DoubleToInt64Bits(value);
                for (int b = 0; b < 8; b++)
                {
                    // Byte b of entry i, most significant first, goes to b*count+i, so equal byte
                    // positions of all entries sit together. With count 3, entry 1's top byte
                    // lands at 1 and its lowest at 22.
                    bytes[b * count + i] = (byte)(bits >> (8 * (7 - b)));
                }

                i++;
            }

            // Count and Write disagree when the values changed in between or a different minimum
            // was passed. The planes would then be misplaced, so this throws before anything is
            // written.
            if (i != count)
            {
                throw new InvalidOperationException("Packed map count does not match its values.");
            }

            int written = Base64Url.EncodeToUtf8(
                bytes.AsSpan(0, count * 8), text.AsSpan());

            // The array holds the plane text first, then the names. The names use the same filter
            // and enumeration order as the planes.
            w.WriteStartArray(key);
            w.WriteStringValue(text.AsSpan(0, written));
            foreach ((string name, double value) in values)
            {
                if (Sent(value, minimum))
                {
                    w.WriteStringValue(name);
                }
            }

            w.WriteEndArray();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(bytes);
            ArrayPool<byte>.Shared.Return(text);
        }
    }

    /// <summary>
    /// Decode into <paramref name="planes"/> (grown as needed) and return the
    /// count, or -1 if the text is not valid base64url or does not decode to a multiple of 8 bytes.
    /// </summary>
    public static int Decode(ReadOnlySpan<byte> text, ref byte[] planes)
    {
        int maximum = Base64Url.GetMaxDecodedLength(text.Length);
        if (planes.Length < maximum)
        {
            // Growing to at least double lets a reused buffer settle after a few larger decodes.
            planes = new byte[Math.Max(maximum, planes.Length * 2)];
        }

        OperationStatus status = Base64Url.DecodeFromUtf8(text, planes, out int consumed, out int written);
        // A partial decode, leftover input or a length that is not whole doubles all give -1.
        // Otherwise the count is written/8.
        return status != OperationStatus.Done || consumed != text.Length || written % 8 != 0 ? -1 : written / 8;
    }

    /// <summary>The value at <paramref name="index"/> of a count of <paramref name="count"/>.</summary>
    public static double Value(ReadOnlySpan<byte> planes, int count, int index)
    {
        // This reverses Write's layout. count must be the decoded count, and index must be below
        // it.
        ulong bits = 0;
        for (int b = 0; b < 8; b++)
        {
            bits = (bits << 8) | planes[b * count + index];
        }

        return BitConverter.Int64BitsToDouble((long)bits);
    }

    /// <summary>
    /// NaN and infinities are never sent, whatever the minimum.
    /// </summary>
    private static bool Sent(double value, double minimum) => double.IsFinite(value) && value >= minimum;
}
