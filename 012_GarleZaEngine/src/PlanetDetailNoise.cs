/*
 * Builds once, on first access, a 256×256 two-channel texture. Red holds summed value noise
 * normalised to 0–1. Green holds relief taken from the height difference along a diagonal. Height
 * sums six octaves of smoothly blended lattice noise whose lattices wrap, so the texture tiles
 * seamlessly, and Build uploads it with mipmaps.
 */
using System;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Seamless, zoomable patch/crater noise for the planet shader: 256 px octaves at
/// 4→128 cycles per wrap.
///
/// Relief is baked too, not derived from height per fragment: central differences
/// of 2 px height taps are stored beside the height itself.
/// </summary>
internal static class PlanetDetailNoise
{
    public const int Size = 256;
    const int Octaves = 6;
    const float ReliefGain = 2.2f;
    const int ReliefStep = 2;

    private static ImageTexture _texture;
    public static ImageTexture Texture => _texture ??= Build();

    static ImageTexture Build()
    {
        var h = Height();
        var data = new byte[Size * Size * 2];
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            var here = h[y * Size + x];
            // The taps sit ReliefStep pixels away on both axes and wrap around the edges, so the
            // relief channel tiles too.
            var ahead = h[Wrap(y + ReliefStep) * Size + Wrap(x + ReliefStep)];
            var behind = h[Wrap(y - ReliefStep) * Size + Wrap(x - ReliefStep)];
            // Flat ground gives 0.5. With behind at 0.6 and ahead at 0.5, relief is 0.5 + 0.1 ×
            // 2.2 = 0.72; the result is clamped to 0–1.
            var relief = Math.Clamp(0.5f + (behind - ahead) * ReliefGain, 0, 1);
            var i = (y * Size + x) * 2;
            data[i] = (byte)Math.Round(here * 255f);
            data[i + 1] = (byte)Math.Round(relief * 255f);
        }
        var img = Image.CreateFromData(Size, Size, false, Image.Format.Rg8, data);
        img.GenerateMipmaps();
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>
    /// Taking the modulo twice keeps negative inputs in range: −2 gives 254.
    /// </summary>
    private static int Wrap(int v) => ((v % Size) + Size) % Size;

    static float[] Height()
    {
        var h = new float[Size * Size];
        float amp = 1f;
        for (int o = 0; o < Octaves; o++)
        {
            var n = 4 << o;               // 4,8,16,32,64,128 → 256-wide, tiles exactly
            var lat = new float[n * n];
            // Lattice values come from a hash of index and octave, so every run builds the same
            // texture.
            for (int i = 0; i < lat.Length; i++) lat[i] = Hash((uint)i, (uint)o);
            // Pixels per lattice cell; the 4-cell octave gives 64.
            float scale = Size / (float)n;
            for (int y = 0; y < Size; y++)
            {
                var fy = y / scale;
                int jy = (int)fy; float sy = Smooth(fy - jy);
                for (int x = 0; x < Size; x++)
                {
                    var fx = x / scale;
                    int jx = (int)fx; float sx = Smooth(fx - jx);
                    // The last cell blends into cell 0, which makes the left and right edges, and
                    // the top and bottom edges, match.
                    int jx1 = (jx + 1) % n, jy1 = (jy + 1) % n;
                    float a = lat[jy * n + jx], b = lat[jy * n + jx1],
                          c = lat[jy1 * n + jx], d = lat[jy1 * n + jx1];
                    // Bilinear blend of the four corners, weighted by the smoothstepped fractions.
                    float v = a + (b - a) * sx + (c - a) * sy + (a - b - c + d) * sx * sy;
                    h[y * Size + x] += v * amp;
                }
            }
            // Each finer octave carries 0.55 of the previous octave's weight.
            amp *= 0.55f;
        }
        // Normalise to 0-1 so every fade threshold shapes exactly what the pixels hold.
        float min = float.MaxValue, max = float.MinValue;
        foreach (var v in h) { min = Math.Min(min, v); max = Math.Max(max, v); }
        // The floor of 1e-6 avoids dividing by zero if every sample were equal.
        float inv = 1f / Math.Max(max - min, 1e-6f);
        for (int i = 0; i < h.Length; i++) h[i] = (h[i] - min) * inv;
        return h;
    }

    static float Smooth(float t) => t * t * (3f - 2f * t);

    static float Hash(uint i, uint octave)
    {
        uint h = i * 2654435761u ^ (octave + 1u) * 2246822507u;
        h = (h ^ (h >> 15)) * 739982445u;
        h = (h ^ (h >> 12)) * 695872825u;
        // The low 24 bits divided by 2^24 give a value in [0, 1).
        return ((h ^ (h >> 15)) & 0xFFFFFFu) / 16777216f;
    }
}
