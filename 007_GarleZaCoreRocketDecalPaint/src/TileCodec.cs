/*
 * Packs one 256×256 RGBA8 tile into a byte array, one plane at a time, and unpacks it again.
 * Encode writes the four channels in order, each as a one-byte tag followed by a single value, by
 * a four-byte little-endian length and (run, value) pairs, or by 65,536 raw bytes. Decode reads
 * the tags back in the same order. Encoding reuses a per-thread scratch buffer and returns a
 * trimmed copy, so callers never hold the scratch.
 */
using System;

namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// Per-tile image codec. Encoding is exact: each RGBA plane is stored as one constant value,
/// as byte runs, or raw, whichever fits.
/// </summary>
public static class TileCodec
{
    const int Pixels = 65536; // one 256×256 tile
    const byte PlaneRaw = 0;
    const byte PlaneRle = 1;
    const byte PlaneConst = 2;

    [ThreadStatic] static byte[] _scratch;

    public static byte[] Encode(byte[] pixels)
    {
        if (pixels.Length != Pixels * 4) throw new ArgumentException("Tile-sized RGBA8 buffer expected.", nameof(pixels));
        // Sized well beyond four raw planes of 65,537 bytes each, so no encoding can overrun it.
        var dst = _scratch ?? (_scratch = new byte[Pixels * 4 * 2 + 32]);
        int w = 0;
        for (int ch = 0; ch < 4; ch++) w = EncodePlane(pixels, ch, dst, w);
        var packed = new byte[w];
        System.Buffer.BlockCopy(dst, 0, packed, 0, w);
        return packed;
    }

    static int EncodePlane(byte[] pixels, int channel, byte[] dst, int w)
    {
        // A tile whose plane is one value — uniform red, or all blank alpha — is two bytes.
        byte first = pixels[channel];
        bool uniform = true;
        for (int i = 1; i < Pixels; i++)
            if (pixels[i * 4 + channel] != first)
            {
                uniform = false;
                break;
            }

        if (uniform)
        {
            dst[w++] = PlaneConst;
            dst[w++] = first;
            return w;
        }

        int tag = w;
        dst[w++] = PlaneRle;
        int lenAt = w;
        w += 4;
        int dataAt = w;
        int i2 = 0;
        while (i2 < Pixels)
        {
            byte v = pixels[i2 * 4 + channel];
            // Runs stop at 255 so the count fits one byte: 600 equal bytes become runs of 255, 255
            // and 90.
            int run = 1;
            while (run < 255 && i2 + run < Pixels && pixels[(i2 + run) * 4 + channel] == v) run++;
            dst[w++] = (byte)run;
            dst[w++] = v;
            i2 += run;
            // Gives up on runs once their data reaches the size of a raw plane.
            if (w - dataAt >= Pixels) break;
        }

        if (i2 < Pixels || w - dataAt >= Pixels)
        {
            // Incompressible fallback: raw channel.
            w = tag;
            dst[w++] = PlaneRaw;
            for (int k = 0; k < Pixels; k++) dst[w++] = pixels[k * 4 + channel];
            return w;
        }

        int len = w - dataAt;
        // Length is stored little-endian, low byte first.
        dst[lenAt] = (byte)len;
        dst[lenAt + 1] = (byte)(len >> 8);
        dst[lenAt + 2] = (byte)(len >> 16);
        dst[lenAt + 3] = (byte)(len >> 24);
        return w;
    }

    public static void Decode(byte[] packed, byte[] into)
    {
        if (into.Length != Pixels * 4) throw new ArgumentException("Tile-sized RGBA8 buffer expected.", nameof(into));
        int at = 0;
        // Stops when the packed data runs out, leaving later channels of into untouched.
        for (int channel = 0; channel < 4 && at < packed.Length; channel++)
        {
            byte tag = packed[at++];
            if (tag == PlaneConst)
            {
                byte value = packed[at++];
                for (int i = 0; i < Pixels; i++) into[i * 4 + channel] = value;
                continue;
            }
            if (tag == PlaneRaw)
            {
                for (int i = 0; i < Pixels; i++) into[i * 4 + channel] = packed[at++];
                continue;
            }
            int len = packed[at] | (packed[at + 1] << 8) | (packed[at + 2] << 16) | (packed[at + 3] << 24);
            at += 4;
            int end = at + len;
            int i2 = 0;
            while (at + 1 < end + 1 && at < end && i2 < Pixels)
            {
                int run = packed[at];
                byte v = packed[at + 1];
                at += 2;
                for (int k = System.Math.Min(Pixels, i2 + run); i2 < k; i2++) into[i2 * 4 + channel] = v;
            }
            // Jumps to the recorded end, so the next tag is read from the right place however many
            // pairs were consumed.
            at = end;
        }
    }

    public static byte[] Decode(byte[] packed, int byteLength)
    {
        // byteLength must equal the tile's byte size, or Decode throws.
        var into = new byte[byteLength];
        Decode(packed, into);
        return into;
    }
}
