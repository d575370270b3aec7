/*
 * Converts between PNG files and straight 8-bit RGBA pixel buffers, four bytes per pixel,
 * row-major. Encode writes one unfiltered zlib stream inside a three-chunk file: IHDR, IDAT, IEND.
 * Decode walks the chunks and gathers the header, palette, transparency and concatenated IDAT
 * data. It then inflates every scanline, reverses each row's filter against the previous row, and
 * expands each pixel to RGBA. TryDecode wraps Decode so malformed input yields null and zero
 * dimensions instead of an exception.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>PNG to and from straight RGBA8, with no engine: 8-bit RGBA out; grey, RGB, palette
/// (with tRNS), grey+alpha and RGBA at 1–16 bits in, non-interlaced.</summary>
public static class PngRgba
{
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];
    /// <summary>
    /// Caps width × height at 2^28 = 268,435,456 pixels, so an oversized header is rejected before
    /// any buffer is allocated.
    /// </summary>
    private const long MaxPixels = 1L << 28;
    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>A PNG of the <paramref name="width"/>×<paramref name="height"/> RGBA buffer.</summary>
    public static byte[] Encode(byte[] rgba, int width, int height)
    {
        // The long product keeps a large size such as 50000 × 50000 × 4 from overflowing int
        // before it is compared.
        if (width <= 0 || height <= 0 || rgba.Length < (long)width * height * 4)
            throw new ArgumentException("RGBA buffer does not match its size.", nameof(rgba));
        // ZLibStream writes its final block only when disposed, so the inner using closes it
        // before raw.ToArray() is read; leaveOpen keeps raw usable afterwards.
        using var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
        {
            int stride = width * 4;
            for (int y = 0; y < height; y++)
            {
                // Each scanline needs a leading filter-type byte; 0 stores the row bytes
                // unchanged.
                z.WriteByte(0); // filter: none
                z.Write(rgba, y * stride, stride);
            }
        }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        // Header bytes 0–3 hold the width, 4–7 the height, 8 the bit depth and 9 the colour type.
        header[8] = 8; header[9] = 6; // 8-bit RGBA; compression, filter and interlace bytes stay 0
        using var png = new MemoryStream();
        png.Write(Signature);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", raw.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>The picture as straight RGBA8, or null when it is not a PNG this reads.</summary>
    public static byte[]? TryDecode(byte[] png, out int width, out int height)
    {
        width = height = 0;
        // Only the listed exception types become null; they come from truncated zlib data, unknown
        // filters, bad palette indices and checked arithmetic overflow.
        try { return Decode(png, out width, out height); }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException
                                      or OverflowException or EndOfStreamException)
        {
            width = height = 0;
            return null;
        }
    }

    private static byte[]? Decode(byte[] png, out int width, out int height)
    {
        width = height = 0;
        if (png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(Signature)) return null;
        int depth = 0, type = -1;
        byte[]? palette = null, trns = null;
        using var idat = new MemoryStream();
        // Each chunk is a length word, a four-byte type, the data and a CRC word (12 + length
        // bytes). The CRC is skipped, and chunk types not listed below are ignored.
        for (int at = 8; at + 8 <= png.Length;)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            // Widening to long keeps at + 12 + length from wrapping for a huge length.
            if (length < 0 || at + 12L + length > png.Length) return null;
            string kind = System.Text.Encoding.ASCII.GetString(png, at + 4, 4);
            var data = png.AsSpan(at + 8, length);
            at += 12 + length;
            switch (kind)
            {
                case "IHDR":
                    if (length < 13) return null;
                    width = BinaryPrimitives.ReadInt32BigEndian(data);
                    height = BinaryPrimitives.ReadInt32BigEndian(data[4..]);
                    depth = data[8]; type = data[9];
                    if (data[12] != 0) return null; // interlaced
                    break;
                case "PLTE": palette = data.ToArray(); break;
                case "tRNS": trns = data.ToArray(); break;
                case "IDAT": idat.Write(data); break;
                case "IEND": at = png.Length; break;
            }
        }
        // Samples per pixel for colour types 0, 2, 3, 4 and 6; any other type gives 0 and is
        // rejected.
        int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
        if (channels == 0 || width <= 0 || height <= 0 || (long)width * height > MaxPixels) return null;
        if (depth is not (1 or 2 or 4 or 8 or 16) || (type == 3 && (palette is null || depth > 8))
            || (type is 2 or 4 or 6 && depth < 8)) return null;

        int bitsPerPixel = channels * depth;
        // Example: a 4-bit palette image 5 pixels wide has 20 bits per row, so stride = (20 + 7) /
        // 8 = 3 bytes.
        int stride = checked((width * bitsPerPixel + 7) / 8);
        // The filters step back at least one whole byte, even when pixels are smaller than a byte.
        int bpp = Math.Max(1, bitsPerPixel / 8);
        // Each row is one filter byte plus stride bytes. ReadExactly throws EndOfStreamException
        // when the inflated data is short.
        var rows = new byte[checked((stride + 1) * height)];
        idat.Position = 0;
        using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.ReadExactly(rows);

        var rgba = new byte[checked(width * height * 4)];
        // prev starts as zeros, which the filters use as the row above the first. It is swapped
        // with cur after each row.
        var prev = new byte[stride];
        var cur = new byte[stride];
        for (int y = 0; y < height; y++)
        {
            int filter = rows[y * (stride + 1)];
            Array.Copy(rows, y * (stride + 1) + 1, cur, 0, stride);
            Unfilter(filter, cur, prev, bpp);
            for (int x = 0; x < width; x++)
            {
                int o = (y * width + x) * 4;
                if (depth < 8)
                {
                    // Sub-byte samples are packed from the high bits down. Example: depth 2, x = 5
                    // gives bit 10, so byte 1, shifted right by 4, masked with 3.
                    int bit = x * depth, v = (cur[bit >> 3] >> (8 - depth - (bit & 7))) & ((1 << depth) - 1);
                    // Grey is scaled to 0..255 as v × 255 / (2^depth − 1); for example, the 2-bit
                    // value 2 becomes 170.
                    if (type == 3) Palette(rgba, o, palette!, trns, v);
                    else Grey(rgba, o, v * 255 / ((1 << depth) - 1), trns, v);
                    continue;
                }
                // Byte offset of the pixel's first sample; depth / 8 is 1 or 2 bytes per sample.
                int s = x * channels * (depth / 8);
                byte Sample(int c) => cur[s + c * (depth / 8)]; // 16-bit keeps its high byte
                switch (type)
                {
                    // The shown grey uses the high byte, but the full 16-bit value is passed for
                    // the transparency match.
                    case 0: Grey(rgba, o, Sample(0), trns, depth == 16 ? Sample(0) << 8 | cur[s + 1] : Sample(0)); break;
                    case 3: Palette(rgba, o, palette!, trns, Sample(0)); break;
                    case 4: rgba[o] = rgba[o + 1] = rgba[o + 2] = Sample(0); rgba[o + 3] = Sample(1); break;
                    case 2:
                        rgba[o] = Sample(0); rgba[o + 1] = Sample(1); rgba[o + 2] = Sample(2);
                        // A pixel becomes transparent only when all three samples equal the low
                        // bytes of tRNS's three 16-bit values.
                        rgba[o + 3] = trns is { Length: >= 6 } && depth == 8 && trns[1] == Sample(0)
                            && trns[3] == Sample(1) && trns[5] == Sample(2) ? (byte)0 : (byte)255;
                        break;
                    default:
                        rgba[o] = Sample(0); rgba[o + 1] = Sample(1); rgba[o + 2] = Sample(2); rgba[o + 3] = Sample(3);
                        break;
                }
            }
            (prev, cur) = (cur, prev);
        }
        return rgba;
    }

    private static void Grey(byte[] rgba, int o, int grey, byte[]? trns, int raw)
    {
        rgba[o] = rgba[o + 1] = rgba[o + 2] = (byte)grey;
        // tRNS holds one big-endian 16-bit grey value; a sample equal to it is made fully
        // transparent.
        rgba[o + 3] = trns is { Length: >= 2 } && (trns[0] << 8 | trns[1]) == raw ? (byte)0 : (byte)255;
    }

    private static void Palette(byte[] rgba, int o, byte[] palette, byte[]? trns, int index)
    {
        // InvalidDataException here is turned into null by TryDecode.
        if (index * 3 + 2 >= palette.Length) throw new InvalidDataException();
        rgba[o] = palette[index * 3]; rgba[o + 1] = palette[index * 3 + 1]; rgba[o + 2] = palette[index * 3 + 2];
        // Palette entries past the end of tRNS stay opaque.
        rgba[o + 3] = trns is not null && index < trns.Length ? trns[index] : (byte)255;
    }

    private static void Unfilter(int filter, byte[] cur, byte[] prev, int bpp)
    {
        // The filter is undone in place, in ascending order, so a (left) is already reconstructed.
        // Bytes before the first pixel count as 0, and the byte addition wraps mod 256.
        for (int i = 0; i < cur.Length; i++)
        {
            int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
            cur[i] += filter switch
            {
                0 => (byte)0,
                1 => (byte)a,
                2 => (byte)b,
                3 => (byte)((a + b) >> 1),
                4 => Paeth(a, b, c),
                _ => throw new InvalidDataException(),
            };
        }
    }

    private static byte Paeth(int a, int b, int c)
    {
        // Example: a = 10, b = 20, c = 15 gives p = 15, pa = 5, pb = 5, pc = 0, so c is chosen.
        // Ties favour a, then b.
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c);
    }

    private static void WriteChunk(Stream s, string kind, byte[] data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        s.Write(word);
        var type = System.Text.Encoding.ASCII.GetBytes(kind);
        s.Write(type);
        s.Write(data);
        // The CRC covers the type and data but not the length. It starts from all ones and is
        // inverted at the end.
        uint crc = Crc(Crc(0xFFFFFFFFu, type), data) ^ 0xFFFFFFFFu;
        BinaryPrimitives.WriteUInt32BigEndian(word, crc);
        s.Write(word);
    }

    private static uint Crc(uint crc, byte[] data)
    {
        // Processes one byte per table lookup.
        foreach (byte b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            // Each entry is its index run through eight shift-and-xor steps of the CRC-32
            // polynomial.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
}
