namespace GarleZa.Core.Rocket.Decal;

/// <summary>
/// Mesh math for decal art hit-testing: which source UV a local-space point on a triangle mesh
/// maps to, and a downsampled alpha map to test it against.
/// </summary>
public static class DecalArtHit
{
    /// <summary>Barycentric slack admitting points on a shared triangle edge despite rounding.</summary>
    private const double EdgeSlack = 1e-9;

    /// <summary>
    /// Finds the first triangle of the indexed mesh containing (x, y) (boundary-inclusive up to
    /// <see cref="EdgeSlack"/>) and returns the UV at that point by barycentric interpolation.
    /// Degenerate triangles are skipped. False when no triangle contains the point.
    /// </summary>
    public static bool TryUvAt(ReadOnlySpan<float> points, ReadOnlySpan<float> uvs, ReadOnlySpan<int> indices,
        double x, double y, out double u, out double v)
    {
        // Steps one triangle at a time. Leftover indices that do not make a full triangle are
        // ignored.
        for (var t = 0; t + 2 < indices.Length; t += 3)
        {
            // Points and UVs are interleaved x,y pairs, so both spans must share the same vertex
            // order.
            var a = indices[t] * 2;
            var b = indices[t + 1] * 2;
            var c = indices[t + 2] * 2;
            double ax = points[a]; double ay = points[a + 1];
            double bx = points[b] - ax; double by = points[b + 1] - ay;
            double cx = points[c] - ax; double cy = points[c + 1] - ay;
            var det = (bx * cy) - (cx * by);
            // The degenerate test is scaled by the squared edge lengths, so it works the same at
            // any mesh size.
            if (Math.Abs(det) <= 1e-12 * Math.Max(bx * bx + by * by + cx * cx + cy * cy, 1e-12)) continue;
            var px = x - ax; var py = y - ay;
            // These are Cramer's-rule weights: w1 for vertex b and w2 for vertex c.
            var w1 = (px * cy - cx * py) / det;
            var w2 = (bx * py - px * by) / det;
            // The first containing triangle wins. A point on a shared edge takes the earlier
            // triangle's UV.
            if (w1 < -EdgeSlack || w2 < -EdgeSlack || w1 + w2 > 1.000000001) continue;
            var w0 = 1 - w1 - w2;
            u = (w0 * uvs[a]) + (w1 * uvs[b]) + (w2 * uvs[c]);
            v = (w0 * uvs[a + 1]) + (w1 * uvs[b + 1]) + (w2 * uvs[c + 1]);
            return true;
        }

        // On a miss the outputs are zero, which is also a valid UV, so check the return value.
        u = 0; v = 0;
        return false;
    }

    /// <summary>
    /// Max-downsamples tightly packed RGBA pixels into an alpha map: each map cell holds the largest
    /// source alpha it covers, with the longer axis bounded by <paramref name="maxSide"/>.
    /// </summary>
    public static byte[] AlphaMap(ReadOnlySpan<byte> rgba, int width, int height, int maxSide,
        out int mapWidth, out int mapHeight)
    {
        // An image with no pixels throws instead of returning an empty map.
        if (width <= 0 || height <= 0) throw new ArgumentException("Image has no pixels.");
        if (rgba.Length < width * height * 4) throw new ArgumentException("RGBA buffer too small.", nameof(rgba));
        // The scale never exceeds 1, so there is no upsampling, and a maxSide below 1 acts as 1.
        // For example, 1000×500 with maxSide 256 gives a 256×128 map.
        var scale = Math.Min(1.0, (double)Math.Max(1, maxSide) / Math.Max(width, height));
        mapWidth = Math.Clamp((int)Math.Ceiling(width * scale), 1, width);
        mapHeight = Math.Clamp((int)Math.Ceiling(height * scale), 1, height);
        var alpha = new byte[mapWidth * mapHeight];
        for (var row = 0; row < height; row++)
        {
            // The multiplication is done in long so row × mapHeight cannot overflow before the
            // division.
            var target = (int)((long)row * mapHeight / height) * mapWidth;
            for (var column = 0; column < width; column++)
            {
                var value = rgba[((row * width + column) * 4) + 3];
                var t = target + (int)((long)column * mapWidth / width);
                // Taking the maximum keeps thin opaque strokes present after shrinking.
                if (value > alpha[t]) alpha[t] = value;
            }
        }
        return alpha;
    }

    /// <summary>The <see cref="AlphaMap"/> alpha under UV (u, v). UVs outside 0..1 wrap; a
    /// non-finite coordinate reads the first row or column.</summary>
    public static byte AlphaAt(byte[] map, int mapWidth, int mapHeight, double u, double v)
        => map[(Cell(v, mapHeight) * mapWidth) + Cell(u, mapWidth)];

    private static int Cell(double t, int size)
    {
        // NaN or infinity reads cell 0 instead of producing an invalid index.
        if (!double.IsFinite(t)) return 0;
        // Values outside 0..1 wrap: 1.25 becomes 0.25 and -0.25 becomes 0.75. Exactly 1 is kept
        // and clamps to the last cell.
        if (t < 0 || t > 1) t -= Math.Floor(t);
        return Math.Clamp((int)(t * size), 0, size - 1);
    }
}
