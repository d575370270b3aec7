using System;

namespace GarleZa.Core.Bodies;

/// <summary>
/// A world-scale sea heterogeneity field, baked once: a 128×128 tiling of a seeded
/// low-frequency wave sum — plane waves with integer wave vectors so the tile wraps seamlessly,
/// each with a random direction, a random magnitude in the channel's band of cycles per tile,
/// an amplitude of 1/|k| and a random phase. Two channels use different bands and seeds. Each
/// channel is normalised by its own standard deviation so that ±3σ maps onto [0, 1].
/// </summary>
public static class SeaVariationNoise
{
    public const int Size = 128;
    public const double TileRadii = 3;
    public const double SigmaRange = 3;      // ±3σ maps onto ±0.5 around the 0.5 midpoint.

    private const int WavesPerChannel = 32;
    /// <summary>
    /// Lazy&lt;T&gt; built from only a factory runs Bake once, even under concurrent first access.
    /// Rg8 returns that one shared array.
    /// </summary>
    private static readonly Lazy<byte[]> Baked = new(Bake);
    public static byte[] Rg8 => Baked.Value;

    private static byte[] Bake()
    {
        // Two bytes per texel, interleaved: channel 0, then channel 1.
        var pixels = new byte[Size * Size * 2];
        FillChannel(pixels, 0, 4, 12, 0x5EA50001);
        FillChannel(pixels, 1, 2.5, 7, 0x5EA50002);
        return pixels;
    }

    private static void FillChannel(byte[] pixels, int channel, double minCycles, double maxCycles, uint seed)
    {
        Span<int> ox = stackalloc int[WavesPerChannel], oz = stackalloc int[WavesPerChannel];
        Span<double> amp = stackalloc double[WavesPerChannel], phase = stackalloc double[WavesPerChannel];
        uint state = seed; double variance = 0;
        for (int i = 0; i < WavesPerChannel; i++)
        {
            double theta = Next(ref state) * 2 * Math.PI;
            double radius = minCycles + (maxCycles - minCycles) * Next(ref state);
            // Integer wave vectors make every wave periodic over the tile, so it wraps seamlessly.
            // Rounding can move the magnitude slightly off the drawn radius.
            int a = (int)Math.Round(Math.Cos(theta) * radius), b = (int)Math.Round(Math.Sin(theta) * radius);
            double initialPhase = Next(ref state) * 2 * Math.PI;
            // A (0, 0) vector would be constant and would divide by zero below; only radii under
            // about 0.71 cycles can round to it. The retry consumes fresh draws.
            if (a == 0 && b == 0) { i--; continue; }
            double magnitude = Math.Sqrt((double)(a * a + b * b));
            ox[i] = a; oz[i] = b; amp[i] = 1 / magnitude; phase[i] = initialPhase;
            // A cosine with uniformly random phase has variance ½, so each wave adds amp²/2.
            variance += amp[i] * amp[i] * 0.5;
        }
        // sum·normalising is sum/σ·0.5/3, so +3σ lands on 1 and −3σ on 0; values beyond that are
        // clamped.
        double normalising = 0.5 / (SigmaRange * Math.Sqrt(variance));
        for (int z = 0; z < Size; z++)
        {
            for (int x = 0; x < Size; x++)
            {
                double u = x / (double)Size, v = z / (double)Size;
                double sum = 0;
                for (int i = 0; i < WavesPerChannel; i++) sum += amp[i] * Math.Cos(2 * Math.PI * (ox[i] * u + oz[i] * v) + phase[i]);
                double rgb = Math.Clamp(0.5 + sum * normalising, 0, 1);
                pixels[(z * Size + x) * 2 + channel] = (byte)Math.Round(rgb * 255);
            }
        }
    }

    private static double Next(ref uint state)
    {
        // xorshift32 never leaves a nonzero state, so for the nonzero seeds used here the result
        // stays in (0, 1).
        state ^= state << 13; state ^= state >> 17; state ^= state << 5;
        return state / 4294967296.0;
    }
}
