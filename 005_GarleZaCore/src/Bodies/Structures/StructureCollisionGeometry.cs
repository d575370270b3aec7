/*
 * Turns a structure placement into collision polygons relative to its anchor, built once per
 * placement instance and then cached. Build prefers each piece's normalized collider polygons,
 * scaled into the piece rectangle. A piece without a usable collider falls back to its collision
 * rectangle. If no piece yields a polygon, a deck box built from Width and DeckHeightMetres is
 * used. The polygons are then rotated by the tilt, and the extents and the anchor's cosine and
 * sine are stored for callers.
 */
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies.Structures;

/// <summary>Anchor-relative, tilted polygon footprints for authored structure pieces.</summary>
public static class StructureCollisionGeometry
{
    public sealed class Geometry
    {
        public IReadOnlyList<IReadOnlyList<Vec2D>> Polygons { get; init; } = Array.Empty<IReadOnlyList<Vec2D>>();
        public double HalfWidth { get; init; }
        public double Top { get; init; }
        public double AnchorCos { get; init; }
        public double AnchorSin { get; init; }
        public bool HasGeometry => Polygons.Count > 0;
    }

    /// <summary>
    /// Keyed by reference, so a placement copied by WithAngle gets its own entry; entries are
    /// released along with their placement.
    /// </summary>
    private static readonly ConditionalWeakTable<StructureDef, Geometry> Cache = new();

    public static Geometry Of(StructureDef def) => Cache.GetValue(def, Build);

    private static Geometry Build(StructureDef def)
    {
        var polygons = new List<IReadOnlyList<Vec2D>>();
        double halfWidth = 0, top = double.NegativeInfinity;
        void Add(IReadOnlyList<Vec2D> points)
        {
            // Fewer than three points cannot enclose an area, and skipping them also leaves the
            // extents unchanged.
            if (points.Count < 3) return;
            polygons.Add(points);
            foreach (var p in points)
            {
                halfWidth = Math.Max(halfWidth, Math.Abs(p.X));
                top = Math.Max(top, p.Y);
            }
        }

        foreach (var piece in def.Pieces)
        {
            var c = piece.Collider;
            if (c != null && c.HasGeometry)
            {
                foreach (var poly in c.Polygons)
                {
                    if (poly.Points.Count < 3) continue;
                    var points = new Vec2D[poly.Points.Count];
                    for (int i = 0; i < poly.Points.Count; i++)
                    {
                        var p = poly.Points[i];
                        // Example: the point (0.5, -0.5) on a 10 by 4 rect with YOffset 1 becomes
                        // (5, 1).
                        points[i] = new Vec2D(p.X * piece.Rect.W, (p.Y + 0.5) * piece.Rect.H + piece.YOffset);
                    }
                    Add(points);
                }
                // A usable collider overrides the piece's collision rectangle.
                continue;
            }
            if (piece.Collision is { } r)
            {
                double y0 = r.Y + piece.YOffset, y1 = r.Y + r.H + piece.YOffset;
                Add(new[] { new Vec2D(r.X, y0), new Vec2D(r.X + r.W, y0), new Vec2D(r.X + r.W, y1), new Vec2D(r.X, y1) });
            }
        }
        if (polygons.Count == 0 && def.Width > 0 && def.DeckHeightMetres > 0)
        {
            double hw = def.Width * 0.5;
            Add(new[] { new Vec2D(-hw, 0), new Vec2D(hw, 0), new Vec2D(hw, def.DeckHeightMetres), new Vec2D(-hw, def.DeckHeightMetres) });
        }
        if (def.TiltRad != 0 && double.IsFinite(def.TiltRad))
        {
            double co = Math.Cos(def.TiltRad), si = Math.Sin(def.TiltRad);
            halfWidth = 0;
            top = double.NegativeInfinity;
            for (int i = 0; i < polygons.Count; i++)
            {
                var src = polygons[i];
                var pts = new Vec2D[src.Count];
                for (int j = 0; j < src.Count; j++)
                {
                    var p = src[j];
                    // With a tilt of π/2 the point (1, 0) becomes (0, -1); the extents are
                    // recomputed from the rotated points.
                    pts[j] = new Vec2D(p.X * co + p.Y * si, -p.X * si + p.Y * co);
                    halfWidth = Math.Max(halfWidth, Math.Abs(pts[j].X));
                    top = Math.Max(top, pts[j].Y);
                }
                polygons[i] = pts;
            }
        }
        // Top is clamped to at least zero, and is zero when no polygon exists.
        return new Geometry
        {
            Polygons = polygons,
            HalfWidth = halfWidth,
            Top = double.IsFinite(top) ? Math.Max(0, top) : 0,
            AnchorCos = Math.Cos(def.Angle),
            AnchorSin = Math.Sin(def.Angle),
        };
    }
}
