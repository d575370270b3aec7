using System;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Scattered craters over a height grid: a seeded sweep of small round
/// depressions, each a bowl to the crater radius, a raised rim peak around
/// it, and a thin ejecta blanket cut off at 1.6 radii.
/// </summary>
public static class ReliefCraterField
{
    private const double RimWidth = 0.18;
    private const double RimHeight = 0.45;
    private const double EjectaHeight = 0.06;
    private const double EjectaFalloff = 3.5;
    private const double Reach = 1.6;

    /// <summary>
    /// Deterministic crater heights over a <c>width × height</c> grid in
    /// <paramref name="heights"/>, 0 = field min … 255 = field max; a flat
    /// field fills mid-grey. Requires <paramref name="heights"/> spanning
    /// <c>width × height</c> bytes.
    /// </summary>
    public static void Generate(Span<byte> heights, int width, int height, int seed,
        int craters = 90, double minRadius = 0.008, double maxRadius = 0.09)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(craters);
        // checked: an oversized grid throws OverflowException instead of wrapping. Only the first
        // width × height bytes of heights are written.
        var slots = checked(width * height);
        if (heights.Length < slots)
            throw new ArgumentException("Span smaller than width × height.", nameof(heights));

        var workspace = new float[slots];
        // Crater placement depends only on the seed and the arguments.
        var random = new Random(seed);
        var wideAxis = Math.Max(width, height);
        for (var crater = 0; crater < craters; crater++)
        {
            var centerX = random.NextDouble() * width;
            var centerY = random.NextDouble() * height;
            // The power roll skews the radii small: many small craters,
            // a few broad ones.
            var radius = (minRadius + Math.Pow(random.NextDouble(), 2.2)
                * (maxRadius - minRadius)) * wideAxis;
            // Depth scale for each crater is 0.35 to 0.85. The bowl bottoms out at −amplitude in
            // the centre.
            var amplitude = 0.35 + random.NextDouble() * 0.5;

            // The box spans Reach radii around the centre, padded by one cell on the high side and
            // clipped to the grid.
            var minX = Math.Max(0, (int)(centerX - radius * Reach));
            var maxX = Math.Min(width - 1, (int)(centerX + radius * Reach) + 1);
            var minY = Math.Max(0, (int)(centerY - radius * Reach));
            var maxY = Math.Min(height - 1, (int)(centerY + radius * Reach) + 1);
            for (var y = minY; y <= maxY; y++)
            for (var x = minX; x <= maxX; x++)
            {
                // Pixel centres.
                var dx = x + 0.5 - centerX;
                var dy = y + 0.5 - centerY;
                // rho is distance in crater radii. For example, width 512 with minRadius 0.008
                // gives a smallest radius of 4.096 cells.
                var rho = Math.Sqrt(dx * dx + dy * dy) / radius;
                if (rho >= Reach) continue;
                var bowl = rho < 1d ? -(1 - rho * rho) * amplitude : 0d;
                var rim = (rho - 1d) / RimWidth;
                // The rim is a Gaussian centred at rho = 1. At rho = 1.18 it has fallen to about
                // 0.37 of its peak.
                var peak = Math.Exp(-rim * rim) * amplitude * RimHeight;
                // The ejecta only lies outside the bowl. At the 1.6 cutoff it is e^−2.1 ≈ 0.12 of
                // its peak, so the edge step is small.
                var ejecta = rho > 1d
                    ? Math.Exp(-(rho - 1d) * EjectaFalloff) * EjectaHeight * amplitude
                    : 0d;
                // Overlapping craters add together.
                workspace[y * width + x] += (float)(bowl + peak + ejecta);
            }
        }

        var min = float.MaxValue;
        var max = float.MinValue;
        foreach (var altitude in workspace)
        {
            if (altitude < min) min = altitude;
            if (altitude > max) max = altitude;
        }
        // The output is rescaled to the full 0–255 range. With no craters, or no relief at all,
        // the range is 0 and every cell becomes 128.
        var range = max - min;
        for (var slot = 0; slot < slots; slot++)
            heights[slot] = range > 0f
                ? (byte)Math.Round((workspace[slot] - min) / range * 255f)
                : (byte)128;
    }
}
