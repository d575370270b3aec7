using System;
using System.Collections.Generic;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// A lattice noise texture, generated once per set of channel periods and kept, so every caller
/// re-uses the same RGBA8 texture.
/// <para>
/// Each channel wraps horizontally at its own period, so a period that divides the texture tiles
/// without a seam.
/// </para>
/// </summary>
public static class LatticeNoiseTexture
{
    /// <summary>Edge length in pixels.</summary>
    public const int Size = 512;

    /// <summary>
    /// Entries are never removed, so each distinct set of four periods keeps its texture for the
    /// life of the process. The four-tuple key means the same periods in a different order make a
    /// separate texture.
    /// </summary>
    private static readonly Dictionary<(int R, int G, int B, int A), ImageTexture> Cache = new();

    /// <summary>
    /// Channels are packed four to a pixel, each hashed from the column wrapped at its own period
    /// and the row.
    /// </summary>
    public static ImageTexture Get(int rPeriod, int gPeriod, int bPeriod, int aPeriod)
    {
        var key = (rPeriod, gPeriod, bPeriod, aPeriod);
        if (Cache.TryGetValue(key, out ImageTexture? cached))
            return cached;

        // Four bytes per pixel: 512 * 512 * 4 = 1,048,576 bytes.
        var pixels = new byte[Size * Size * 4];
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            int i = (y * Size + x) * 4;
            // Adding 0.5 before the cast rounds to the nearest byte, so 0.5 becomes 128. Hash12
            // stays below 1, so the largest value is 255 and the cast cannot overflow. A period of
            // zero throws DivideByZeroException. A period of Size or more never repeats within the
            // texture.
            pixels[i] = (byte)(Hash12(x % rPeriod, y) * 255f + 0.5f);
            pixels[i + 1] = (byte)(Hash12(x % gPeriod, y) * 255f + 0.5f);
            pixels[i + 2] = (byte)(Hash12(x % bPeriod, y) * 255f + 0.5f);
            pixels[i + 3] = (byte)(Hash12(x % aPeriod, y) * 255f + 0.5f);
        }

        var image = Image.CreateFromData(Size, Size, false, Image.Format.Rgba8, pixels);
        var texture = ImageTexture.CreateFromImage(image);
        Cache[key] = texture;
        return texture;
    }

    /// <summary>Hashes a lattice point to a value from 0 to 1.</summary>
    private static float Hash12(int x, int y)
    {
        // Subtracting the floor keeps the result in [0, 1), negative inputs included.
        static float Fract(float v) => v - MathF.Floor(v);

        float px = Fract(x * 0.1031f);
        float py = Fract(y * 0.1031f);
        // The hash is three-dimensional; z copies x because the lattice point has only two
        // coordinates.
        float pz = px;
        float dot = px * (py + 33.33f) + py * (pz + 33.33f) + pz * (px + 33.33f);
        px += dot;
        py += dot;
        pz += dot;
        return Fract((px + py) * pz);
    }
}
