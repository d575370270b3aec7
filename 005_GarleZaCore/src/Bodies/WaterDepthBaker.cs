/*
 * Turns a water map into an 8-bit depth image in which depth grows with distance from the nearest
 * land sample, treating the map as a square of side map.Width. Water samples get exact distances
 * to land from WaterMapBaker.Transform applied to rows and then columns. Beyond ExactShorePixels
 * these are blended toward a three-pass box-blurred copy, so the open sea is smooth while the
 * shoreline stays exact. Land stays 0 and depth saturates at 255 at the full depth.
 */
using System;

namespace GarleZa.Core.Bodies;

public static class WaterDepthBaker
{
    public const double ExactShorePixels = 8;
    public const int OffshoreSmoothingPixels = 10;
    const float InfiniteDistanceSquared = 1e12f;

    /// <summary>
    /// Converts the metre depth to pixels: 4000 m at 100 m per pixel reaches full depth 40 pixels
    /// from land.
    /// </summary>
    public static byte[] FromWaterMap(WaterMapProjection map, double fullDepthMetres) =>
        FromWaterMap(map.Field, fullDepthMetres / map.MetresPerPixel);

    public static byte[] FromWaterMap(WaterMap2D map, double fullDepthPixels)
    {
        // Rejects NaN, infinite, zero and negative depths, since every distance is divided by this
        // value.
        if (double.IsNaN(fullDepthPixels) || double.IsInfinity(fullDepthPixels)
            || fullDepthPixels <= 0)
            throw new ArgumentOutOfRangeException(nameof(fullDepthPixels),
                "Full depth must be a positive distance.");

        var n = map.Width;
        var count = n * n;
        var samples = map.Samples;
        var water = new float[count];
        for (var i = 0; i < count; i++)
            water[i] = IsWater(samples[i]) ? InfiniteDistanceSquared : 0f;

        var column = new float[n];
        var aux = new float[n];
        var sites = new int[n];
        var bounds = new double[n + 1];
        for (var y = 0; y < n; y++)
        {
            var row = water.AsSpan(y * n, n);
            WaterMapBaker.Transform(row, aux, sites, bounds);
            aux.CopyTo(row);
        }
        for (var x = 0; x < n; x++)
        {
            for (var y = 0; y < n; y++) column[y] = water[y * n + x];
            WaterMapBaker.Transform(column, aux, sites, bounds);
            for (var y = 0; y < n; y++) water[y * n + x] = aux[y];
        }

        var distance = new double[count];
        // Subtracting half a pixel measures to the edge between pixels, so water touching land
        // gets 0.5, not 1.
        for (var i = 0; i < count; i++)
            distance[i] = IsWater(samples[i])
                ? Math.Max(0, Math.Sqrt(water[i]) - 0.5) : 0;

        var smoothed = (double[])distance.Clone();
        var line = new double[n];
        // Land keeps 0 inside the blur, which pulls the smoothed values near shore down.
        for (var pass = 0; pass < 3; pass++) BoxBlur(smoothed, n, OffshoreSmoothingPixels, line);

        var output8 = new byte[count];
        for (var i = 0; i < count; i++)
        {
            if (!IsWater(samples[i])) continue;
            var raw = distance[i];
            var value = raw;
            // Up to 8 pixels the exact distance stands; from 8 to 16 the weight of the blur rises
            // linearly (raw 12 takes half of each); beyond 16 the blurred value is used, but never
            // below 8.
            if (raw > ExactShorePixels)
                value = Math.Max(ExactShorePixels, value +
                    (smoothed[i] - value) * Math.Clamp((raw - ExactShorePixels) /
                        ExactShorePixels, 0, 1));
            // 20 px against a 40 px full depth maps to round(0.5 × 255) = 128.
            output8[i] = (byte)Math.Round(Math.Clamp(value / fullDepthPixels, 0, 1) * 255);
        }
        return output8;
    }

    static bool IsWater(byte sample) => sample < 128;

    /// <summary>
    /// Sliding-window mean of width 2·radius + 1 along rows, then columns, repeating the edge
    /// sample past the border; the line copy keeps the window reading the previous values while
    /// they are overwritten in place.
    /// </summary>
    static void BoxBlur(double[] values, int n, int radius, double[] line)
    {
        for (var direction = 0; direction < 2; direction++)
        {
            for (var coordinate = 0; coordinate < n; coordinate++)
            {
                for (var position = 0; position < n; position++)
                    line[position] = direction == 0 ? values[coordinate * n + position]
                        : values[position * n + coordinate];
                var sum = 0.0;
                for (var position = -radius; position <= radius; position++)
                    sum += line[Math.Clamp(position, 0, n - 1)];
                for (var position = 0; position < n; position++)
                {
                    var smoothed = sum / (2 * radius + 1);
                    if (direction == 0) values[coordinate * n + position] = smoothed;
                    else values[position * n + coordinate] = smoothed;
                    // Slides the window one step: adds the sample entering on the right and drops
                    // the one leaving on the left, both clamped to the line ends.
                    sum += line[Math.Min(position + radius + 1, n - 1)]
                        - line[Math.Max(position - radius, 0)];
                }
            }
        }
    }
}
