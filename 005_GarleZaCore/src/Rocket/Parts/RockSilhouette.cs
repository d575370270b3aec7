using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// A part's silhouette, traced from its art: 48 rays from the bitmap's centre, one per 7.5°,
/// each marched inward to the first opaque pixel, with the <b>convex hull</b> of the hits kept as
/// one convex polygon. A degenerate hull falls back to the cell's inscribed ellipse.
/// </summary>
public static class RockSilhouette
{
    /// <summary>The silhouette's radial rays — 48, one per 7.5°.</summary>
    public const int Rays = 48;

    /// <summary>The outline's radial march step, in pixels.</summary>
    public const double StepPixels = 0.25;

    /// <summary>
    /// The degeneracy floor: a hull under this fraction of the cell's area triggers the ellipse
    /// fallback.
    /// </summary>
    public const double MinAreaFraction = 0.02;

    /// <summary>The ellipse fallback's point count.</summary>
    public const int FallbackEllipsePoints = 24;

    /// <summary>
    /// Traces the silhouette: each of the <see cref="Rays"/> bearings marches inward from the
    /// half-diagonal in <see cref="StepPixels"/> steps until <paramref name="opaque"/> answers yes
    /// for a pixel; the hit is recorded one step further out, clamped to the bitmap, centred on
    /// the bitmap's centre (y up) and scaled to the <paramref name="widthMetres"/> ×
    /// <paramref name="heightMetres"/> cell. A hull with fewer than three points or under
    /// <see cref="MinAreaFraction"/> of the cell falls back to the cell's ellipse.
    /// </summary>
    public static PartColliderSpec Trace(int width, int height, Func<int, int, bool> opaque,
        double widthMetres, double heightMetres)
    {
        var outline = new List<Vec2D>(Rays);
        if (width > 0 && height > 0)
        {
            var cx = width * 0.5;
            var cy = height * 0.5;
            const double twoPi = 2.0 * Math.PI;
            // Starting at the half-diagonal puts the first sample at or outside every corner; a 64
            // × 32 bitmap starts at ≈ 35.78 px.
            var maxRange = Math.Sqrt(cx * cx + cy * cy);
            for (var k = 0; k < Rays; ++k)
            {
                var bearing = k * twoPi / Rays;
                var ux = Math.Cos(bearing);
                var uy = Math.Sin(bearing);
                // Marching inward, the first opaque pixel is the outermost on that ray, so
                // interior holes don't matter. A ray that finds nothing adds no point.
                for (var d = maxRange; d >= 0.0; d -= StepPixels)
                {
                    var x = (int)Math.Floor(cx + ux * d);
                    var y = (int)Math.Floor(cy + uy * d);
                    // Samples outside the bitmap are skipped, not treated as the end of the ray.
                    if (x < 0 || y < 0 || x >= width || y >= height) continue;
                    if (!opaque(x, y)) continue;
                    // Recording one step further out places the hull on the outer side of the hit
                    // pixel, capped at the start distance and then clamped to the bitmap.
                    var overshoot = Math.Min(d + StepPixels, maxRange);
                    var px = Math.Clamp(cx + ux * overshoot, 0.0, width);
                    var py = Math.Clamp(cy + uy * overshoot, 0.0, height);
                    // Bitmap y grows downward, so it is negated. On a 2 m wide cell over 64 px, x
                    // = 64 maps to (64 − 32) / 64 × 2 = 1 m.
                    outline.Add(new Vec2D((px - cx) / width * widthMetres, -(py - cy) / height * heightMetres));
                    break;
                }
            }
        }
        var hull = ConvexHull(outline);
        // Empty or fully transparent art, or a zero-sized bitmap, also lands here. A 2 × 1 m cell
        // needs a hull of at least 0.04 m².
        if (hull.Count < 3 || Area(hull) < MinAreaFraction * widthMetres * heightMetres)
        {
            hull = Ellipse(widthMetres, heightMetres);
        }

        return new PartColliderSpec
        {
            Polygons = [new PartColliderPolygon { Points = hull }],
        };
    }

    /// <summary>
    /// The farthest polygon point from the part origin, counting only polygons with three or more
    /// points. Without geometry, or when every such point lies at the origin, it is half the cell
    /// diagonal: a 3 × 4 cell gives 2.5.
    /// </summary>
    public static double Reach(PartDef part)
    {
        var reach = 0.0;
        var spec = part.Collider;
        if (spec is not null && spec.HasGeometry)
        {
            foreach (var polygon in spec.Polygons)
            {
                if (polygon.Points.Count < 3) continue;
                foreach (var point in polygon.Points) reach = Math.Max(reach, point.Length);
            }

            if (reach <= 0.0) return 0.5 * Math.Sqrt(part.Width * part.Width + part.Height * part.Height);
        }
        else
        {
            return 0.5 * Math.Sqrt(part.Width * part.Width + part.Height * part.Height);
        }

        return reach;
    }

    /// <summary>
    /// The ellipse fallback: <see cref="FallbackEllipsePoints"/> points evenly on the cell's
    /// inscribed ellipse, from angle zero CCW.
    /// </summary>
    public static List<Vec2D> Ellipse(double widthMetres, double heightMetres)
    {
        var points = new List<Vec2D>(FallbackEllipsePoints);
        for (var k = 0; k < FallbackEllipsePoints; ++k)
        {
            var angle = k * 2.0 * Math.PI / FallbackEllipsePoints;
            points.Add(new Vec2D(0.5 * widthMetres * Math.Cos(angle), 0.5 * heightMetres * Math.Sin(angle)));
        }

        return points;
    }

    /// <summary>The polygon's area, the shoelace formula: half the cross products along the boundary.</summary>
    public static double Area(IReadOnlyList<Vec2D> polygon)
    {
        var twice = 0.0;
        for (var k = 0; k < polygon.Count; ++k)
        {
            var a = polygon[k];
            var b = polygon[(k + 1) % polygon.Count];
            twice += a.X * b.Y - b.X * a.Y;
        }

        // The absolute value makes either winding give a positive area.
        return Math.Abs(twice) * 0.5;
    }

    /// <summary>
    /// The convex hull, counter-clockwise from the lowest-leftmost point, collinear boundary
    /// points dropped. Monotone chain (Andrew's).
    /// </summary>
    public static List<Vec2D> ConvexHull(IReadOnlyList<Vec2D> input)
    {
        // Equal points are removed first so the chains never hold repeats.
        var points = new List<Vec2D>(new HashSet<Vec2D>(input));
        points.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
        static double Cross(Vec2D o, Vec2D a, Vec2D b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        // Fewer than three distinct points come back sorted but unhulled.
        if (points.Count < 3) return points;
        // Popping on ≤ 0 drops collinear and clockwise turns, so only corners remain.
        var lower = new List<Vec2D>();
        foreach (var p in points)
        {
            while (lower.Count >= 2 && Cross(lower[^2], lower[^1], p) <= 0.0) lower.RemoveAt(lower.Count - 1);
            lower.Add(p);
        }

        var upper = new List<Vec2D>();
        for (var k = points.Count - 1; k >= 0; --k)
        {
            var p = points[k];
            while (upper.Count >= 2 && Cross(upper[^2], upper[^1], p) <= 0.0) upper.RemoveAt(upper.Count - 1);
            upper.Add(p);
        }

        // Each chain's last point is the other chain's first, so it is dropped once from each.
        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        lower.AddRange(upper);
        return lower;
    }
}
