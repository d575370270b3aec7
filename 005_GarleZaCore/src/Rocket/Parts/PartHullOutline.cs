using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// A part's outer hull as wall segments, built from the part's collider polygons: each polygon
/// edge minus the stretches that lie inside another of the part's polygons.
/// Pure and cached per definition.
/// </summary>
public static class PartHullOutline
{
    /// <summary>One straight hull wall, in part-local metres.</summary>
    public readonly record struct Segment(Vec2D From, Vec2D To);

    /// <summary>
    /// Weak keys let an entry live only as long as its PartDef, so the cache needs no eviction.
    /// </summary>
    private static readonly ConditionalWeakTable<PartDef, Entry> Cache = new();

    /// <summary>
    /// Nudge a wall's supporting line outwards along its normal before clipping it, so a wall
    /// coplanar with a neighbour's wall is clipped by the neighbour's interior rather than
    /// passing as exactly tangent (and being dropped as if it were not there).
    /// </summary>
    private const double Nudge = 0.0002;
    private const double MinLength = 1e-6;

    /// <summary>
    /// Kept pieces of a wall shorter than this are clip slivers, not real walls.
    /// </summary>
    private const double MinSegment = 0.002;

    public static IReadOnlyList<Segment> Of(PartDef def)
    {
        if (Cache.TryGetValue(def, out Entry? entry))
            return entry.Segments;
        // Build is pure, so two threads may both build. GetValue keeps whichever entry was stored
        // first, and every caller then gets that same array.
        entry = new Entry { Segments = Build(def) };
        return Cache.GetValue(def, _ => entry).Segments;
    }
    private static Segment[]? Build(PartDef def)
    {
        PartColliderSpec? spec = def.Collider;
        // Null means "no hull". It is cached like any other result, which is why Entry wraps the
        // array.
        if (spec is null || !spec.HasGeometry)
            return null;
        // The collider's hull polygons, wound so a segment's outward normal is its
        // right-hand perpendicular.
        var hulls = new List<Vec2D[]>(spec.Polygons.Count);
        for (int p = 0; p < spec.Polygons.Count; p++)
        {
            IReadOnlyList<Vec2D> points = spec.Polygons[p].Points;
            // Fewer than three points encloses no area, so there is no wall to trace.
            if (points.Count < 3)
                continue;
            var vertices = new Vec2D[points.Count];
            for (int v = 0; v < vertices.Length; v++) vertices[v] = points[v];
            // Turn every polygon to positive signed area, so the right-hand perpendicular built
            // below points outward for all of them.
            if (SignedArea(vertices) < 0) Array.Reverse(vertices);
            hulls.Add(vertices);
        }
        var walls = new List<Segment>();
        var kept = new List<(double A, double B)>();
        for (int q = 0; q < hulls.Count; q++)
        {
            Vec2D[] outer = hulls[q];
            for (int i = 0; i < outer.Length; i++)
            {
                Vec2D a = outer[i];
                Vec2D b = outer[(i + 1) % outer.Length];
                Vec2D edge = b - a;
                double length = edge.Length;
                if (length < MinLength)
                    continue;
                // Unit right-hand perpendicular. For the edge (1,0) it is (0,-1), outward on a
                // positively wound polygon.
                var normal = new Vec2D(edge.Y / length, -edge.X / length);
                // The nudged copy is parallel to the edge and the same length, so its clip
                // parameters apply unchanged to a + edge·t further down.
                Vec2D a1 = a + normal * Nudge;
                Vec2D b1 = b + normal * Nudge;
                kept.Clear();
                // Kept stretches are parameters along the edge; [0,1] is the whole edge.
                kept.Add((0.0, 1.0));
                // Stop early once other polygons have clipped the whole edge away.
                for (int o = 0; o < hulls.Count && kept.Count > 0; o++)
                {
                    // An edge always lies on its own polygon's boundary, so it is never clipped by
                    // it.
                    if (o == q) continue;
                    (double from, double to)? inside = InsideInterval(hulls[o], a1, b1);
                    if (inside is null) continue;
                    Subtract(kept, inside.Value.from, inside.Value.to);
                }
                foreach ((double from, double to) in kept)
                {
                    // Sliver test in metres. On a 1 m edge, a kept piece 0.001 wide is 1 mm, below
                    // MinSegment, and is dropped.
                    if ((to - from) * length < MinSegment) continue;
                    walls.Add(new Segment(a + edge * from, a + edge * to));
                }
            }
        }
        return walls.ToArray();
    }

    /// <summary>
    /// The parameter interval of segment a→b that lies inside every edge half-plane of the
    /// convex polygon, or null when no part of it is inside.
    /// </summary>
    private static (double From, double To)? InsideInterval(Vec2D[] polygon, Vec2D a, Vec2D b)
    {
        // Each half-plane narrows [from,to]. The result is the true inside stretch only for a
        // convex polygon.
        double from = 0.0, to = 1.0;
        Vec2D delta = b - a;
        for (int i = 0; i < polygon.Length; i++)
        {
            Vec2D start = polygon[i];
            Vec2D edge = polygon[(i + 1) % polygon.Length] - start;
            double startSide = edge.Cross(a - start);
            double slope = edge.Cross(delta);
            // The segment runs parallel to this edge, so one endpoint decides: wholly outside, or
            // unconstrained by this edge.
            if (Math.Abs(slope) < 1e-12)
            {
                if (startSide < 0) return null;
                continue;
            }
            // The side value grows linearly along the segment as startSide + slope·t; this t is
            // where it crosses zero.
            double crossing = -startSide / slope;
            if (slope > 0) from = Math.Max(from, crossing);
            else to = Math.Min(to, crossing);
            // A zero-length overlap, where the segment only touches, counts as outside. This is
            // the tangent case that Nudge avoids.
            if (to - from <= 0) return null;
        }
        return (from, to);
    }

    /// <summary>Removes [from,to] from the kept intervals.</summary>
    private static void Subtract(List<(double A, double B)> kept, double from, double to)
    {
        // Walk backwards so the pieces inserted at i are never revisited.
        for (int i = kept.Count - 1; i >= 0; i--)
        {
            (double a0, double a1) = kept[i];
            // Intervals that only touch at an endpoint are left whole.
            if (to <= a0 || from >= a1)
                continue;
            kept.RemoveAt(i);
            // Insert the right piece first, then the left at the same index, so the list stays
            // sorted. Removing [0.3,0.6] from (0,1) gives (0,0.3),(0.6,1).
            if (to < a1) kept.Insert(i, (to, a1));
            if (from > a0) kept.Insert(i, (a0, from));
        }
    }

    private static double SignedArea(Vec2D[] p)
    {
        // Shoelace sum: positive when the vertices run counter-clockwise with y up.
        double s = 0;
        for (int i = 0; i < p.Length; i++)
            s += p[i].Cross(p[(i + 1) % p.Length]);
        return s * 0.5;
    }

    /// <summary>
    /// A class wrapper, so that a null Segments result can still be stored and found.
    /// </summary>
    private sealed class Entry
    {
        public Segment[]? Segments;
    }
}
