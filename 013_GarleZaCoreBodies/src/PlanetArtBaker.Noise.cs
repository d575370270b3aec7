using System;
using System.Runtime.CompilerServices;

namespace GarleZa.Core.Bodies;

/// <summary>
/// The seeded hash and noise family every style paints with. The core uses only integer mixing and
/// + - * / with Floor and Sqrt, so one seed gives the same picture on every machine.
/// </summary>
public static partial class PlanetArtBaker
{
    /// <summary>The next value of a 32-bit hash chain (lowbias32 finaliser).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Next(uint h)
    {
        unchecked
        {
            h ^= h >> 16;
            h *= 0x7FEB352Du;
            h ^= h >> 15;
            h *= 0x846CA68Bu;
            h ^= h >> 16;
            return h;
        }
    }

    /// <summary>The hash's top 24 bits as a float in [0, 1).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Unit(uint h) => (h >> 8) * (1f / 16777216f);

    /// <summary>The hash of a lattice cell for a seed.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Hash(int x, int y, int z, uint seed)
    {
        unchecked
        {
            uint h = seed ^ ((uint)x * 0x8DA6B343u);
            h = Next(h ^ ((uint)y * 0xD8163841u));
            return Next(h ^ ((uint)z * 0xCB1AB31Fu));
        }
    }

    /// <summary>The SplitMix64 finaliser.</summary>
    private static ulong SplitMix(ulong x)
    {
        unchecked
        {
            x += 0x9E3779B97F4A7C15ul;
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9ul;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBul;
            return x ^ (x >> 31);
        }
    }

    /// <summary>One of count classes, fixed by the body seed alone.</summary>
    private static int SmallClassOf(uint seed, int count)
        => Math.Min((int)(Unit(Next(seed ^ 0x5BD1E995u)) * count), count - 1);

    /// <summary>How many palette slots a style has.</summary>
    private static int SlotCount(string style) => PlanetArtStyles.For(style).PaletteSlots.Count;

    /// <summary>An authored slot colour, or the fallback stored in the slot.</summary>
    private static Rgb Pick(Rgb[] slots, int given, int i, Func<Rgb> fallback)
        => i < given ? slots[i] : slots[i] = fallback();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int FastFloor(float x)
    {
        int i = (int)x;
        return x < i ? i - 1 : i;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Saturate(float x) => x < 0f ? 0f : x > 1f ? 1f : x;

    /// <summary>From a to b by t; t comes first, as the callers write it.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Lerp(float t, float a, float b) => a + (b - a) * t;

    /// <summary>Hermite step from edge0 to edge1; edges may run downwards.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float SmoothStep(float edge0, float edge1, float x)
    {
        if (edge0 == edge1) return x < edge0 ? 0f : 1f;
        float t = Saturate((x - edge0) / (edge1 - edge0));
        return t * t * (3f - 2f * t);
    }

    /// <summary>A fixed 512-entry permutation (256 shuffled values, twice), the same on every run.</summary>
    private static byte[] BuildPermutation()
    {
        var p = new byte[512];
        for (int i = 0; i < 256; i++) p[i] = (byte)i;
        uint h = 0x2545F491u;
        for (int i = 255; i > 0; i--)
        {
            h = Next(h + 0x9E3779B9u);
            int j = (int)(h % (uint)(i + 1));
            (p[i], p[j]) = (p[j], p[i]);
        }
        for (int i = 0; i < 256; i++) p[256 + i] = p[i];
        return p;
    }

    /// <summary>
    /// Gradient noise in about -1..1, sampled in the turned frame NoiseLit uses, so the two agree.
    /// </summary>
    private static float Noise(float x, float y, float z)
    {
        Turn(ref x, ref y, ref z);
        byte[] perm = Permutation;
        int xi = FastFloor(x), yi = FastFloor(y), zi = FastFloor(z);
        x -= xi; y -= yi; z -= zi;
        xi &= 255; yi &= 255; zi &= 255;
        float u = x * x * x * (x * (x * 6f - 15f) + 10f);
        float v = y * y * y * (y * (y * 6f - 15f) + 10f);
        float w = z * z * z * (z * (z * 6f - 15f) + 10f);
        int a = perm[xi] + yi, b = perm[xi + 1] + yi;
        int aa = perm[a] + zi, ab = perm[a + 1] + zi, ba = perm[b] + zi, bb = perm[b + 1] + zi;
        float x1 = x - 1f, y1 = y - 1f, z1 = z - 1f;
        float n000 = Grad(perm[aa], x, y, z), n100 = Grad(perm[ba], x1, y, z);
        float n010 = Grad(perm[ab], x, y1, z), n110 = Grad(perm[bb], x1, y1, z);
        float n001 = Grad(perm[aa + 1], x, y, z1), n101 = Grad(perm[ba + 1], x1, y, z1);
        float n011 = Grad(perm[ab + 1], x, y1, z1), n111 = Grad(perm[bb + 1], x1, y1, z1);
        float y0 = Lerp(v, Lerp(u, n000, n100), Lerp(u, n010, n110));
        float y1v = Lerp(v, Lerp(u, n001, n101), Lerp(u, n011, n111));
        return Lerp(w, y0, y1v);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Grad(int hash, float x, float y, float z)
    {
        int g = (hash & 15) * 3;
        return Gradients[g] * x + Gradients[g + 1] * y + Gradients[g + 2] * z;
    }

    /// <summary>
    /// Moves coordinates to the next octave: the rotation and doubling OctaveDirection applies,
    /// plus an offset so the octaves do not share a lattice origin.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void OctaveStep(ref float x, ref float y, ref float z)
    {
        OctaveDirection(ref x, ref y, ref z);
        x += 5.3f;
        y += 1.7f;
        z += 3.1f;
    }

    /// <summary>Fractal sum of Noise, divided by the total weight so it stays in about -1..1.</summary>
    private static float Fbm(float x, float y, float z, int octaves, float gain = 0.5f)
    {
        float sum = 0f, amplitude = 1f, norm = 0f;
        for (int i = 0; i < octaves; i++)
        {
            sum += amplitude * Noise(x, y, z);
            norm += amplitude;
            amplitude *= gain;
            OctaveStep(ref x, ref y, ref z);
        }
        return norm > 0f ? sum / norm : 0f;
    }

    /// <summary>Ridged multifractal in 0..1: sharp crests where the noise crosses zero.</summary>
    private static float Ridged(float x, float y, float z, int octaves)
    {
        float sum = 0f, amplitude = 1f, norm = 0f, weight = 1f;
        for (int i = 0; i < octaves; i++)
        {
            float n = Noise(x, y, z);
            float ridge = 1f - (MathF.Sqrt(n * n + 0.03f) - MathF.Sqrt(0.03f));
            ridge *= ridge;
            ridge *= weight;
            weight = Saturate(ridge * 1.6f);
            sum += amplitude * ridge;
            norm += amplitude;
            amplitude *= 0.5f;
            OctaveStep(ref x, ref y, ref z);
        }
        return norm > 0f ? sum / norm : 0f;
    }

    /// <summary>Distances to the nearest and second-nearest feature points of a seeded 3D cell grid.</summary>
    private static (float, float) Worley(float x, float y, float z, uint seed)
    {
        int cx0 = FastFloor(x), cy0 = FastFloor(y), cz0 = FastFloor(z);
        float f1 = 9f, f2 = 9f;
        for (int dz = -1; dz <= 1; dz++)
        for (int dy = -1; dy <= 1; dy++)
        for (int dx = -1; dx <= 1; dx++)
        {
            uint h = Hash(cx0 + dx, cy0 + dy, cz0 + dz, seed);
            float ex = cx0 + dx + Unit(h) - x;
            h = Next(h);
            float ey = cy0 + dy + Unit(h) - y;
            h = Next(h);
            float ez = cz0 + dz + Unit(h) - z;
            float d = ex * ex + ey * ey + ez * ez;
            if (d < f1) { f2 = f1; f1 = d; }
            else if (d < f2) f2 = d;
        }
        return (MathF.Sqrt(f1), MathF.Sqrt(f2));
    }

    /// <summary>The planar Worley pair, with the hash of the nearest cell's point.</summary>
    private static (float, float) Worley2(float x, float y, uint seed, out uint nearestHash)
    {
        int cx0 = FastFloor(x), cy0 = FastFloor(y);
        float f1 = 9f, f2 = 9f;
        nearestHash = 0;
        for (int dy = -1; dy <= 1; dy++)
        for (int dx = -1; dx <= 1; dx++)
        {
            uint h = Hash(cx0 + dx, cy0 + dy, 0, seed);
            float ex = cx0 + dx + Unit(h) - x;
            h = Next(h);
            float ey = cy0 + dy + Unit(h) - y;
            float d = ex * ex + ey * ey;
            if (d < f1) { f2 = f1; f1 = d; nearestHash = Next(h); }
            else if (d < f2) f2 = d;
        }
        return (MathF.Sqrt(f1), MathF.Sqrt(f2));
    }

    /// <summary>
    /// A sphere point's place on the flat plane that disc bakes lay lattices on: the equal-area
    /// azimuthal projection about +z, so features keep their size and foreshorten toward the limb.
    /// </summary>
    private static void ViewPlane(float x, float y, float z, out float px, out float py)
    {
        float k = MathF.Sqrt(2f / MathF.Max(1f + z, 1e-4f));
        px = x * k;
        py = y * k;
    }
}
