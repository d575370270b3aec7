using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint
{
    /// <summary>
    /// Static geometry in grid cells. Local part shapes are in metres at 0.2 per cell. Outlines run
    /// TL, TR, BR, BL.
    /// </summary>
    public static class PartFootprint
    {
        /// <summary>
        /// Fixed length tolerance in cells. It wins in EpsilonAt until coordinates reach about 1e-4
        /// * 2^48, roughly 2.8e10 cells. Beyond that the relative term takes over.
        /// </summary>
        public const double Epsilon = 0.0001;

        /// <summary>
        /// Floor for overlap areas in square cells. Overlaps counts only a clip whose area exceeds
        /// it, so float slivers along a shared edge are ignored.
        /// </summary>
        internal const double AreaEpsilon = 0.0001;

        //  Relative tolerance per unit of coordinate magnitude (2^-48).
        private const double ResolutionPerCell = 1.0d / (1L << 48);

        //  Conservative ceiling for clip vertex counts kept on the stack.
        private const int StackClipVertices = 16;

        /// <summary>Absolute tolerance that still fits in double precision at the given shape magnitude.</summary>
        public static double EpsilonAt(double magnitudeCells) =>
            Math.Max(Epsilon, Math.Abs(magnitudeCells) * ResolutionPerCell);

        //  Chebyshev norm of a point.
        private static double MaxAbs(Vec2D v) => Math.Max(Math.Abs(v.X), Math.Abs(v.Y));

        /// <summary>Largest |coordinate| over the shapes; what the tolerance must out grow.</summary>
        public static double Magnitude(IReadOnlyList<Vec2D> a, IReadOnlyList<Vec2D> b)
        {
            // Empty lists leave this at 0, which EpsilonAt turns into the fixed Epsilon. Example:
            // points (3, -7) and (5, 2) give 7.
            double magnitude = 0;
            for (int i = 0; i < a.Count; i++) magnitude = Math.Max(magnitude, Math.Max(Math.Abs(a[i].X), Math.Abs(a[i].Y)));
            for (int i = 0; i < b.Count; i++) magnitude = Math.Max(magnitude, Math.Max(Math.Abs(b[i].X), Math.Abs(b[i].Y)));
            return magnitude;
        }

        /// <summary>
        /// Four world-space corners (TL, TR, BR, BL), or <c>null</c> for a part with no warped
        /// placement. The single place a warp becomes geometry.
        /// </summary>
        public static Vec2D[]? WarpedOutline(PartDef def, GridPart part, long widthCells, long heightCells)
        {
            // Any false from the Try form, whether an unwarped part or a folded quad, becomes
            // null, so Outline falls back to the rectangle.
            if (!TryWarpedOutline(def, part, widthCells, heightCells,
                                  out var tl, out var tr, out var br, out var bl))
            {
                return null;
            }
            return new[] { tl, tr, br, bl };
        }

        /// <summary>
        /// The warped outline, or <c>false</c> when the part has no warp or the warp is degenerate
        /// (corners coincide or cross, so the quad folds). The structured form of
        /// <see cref="WarpedOutline"/>.
        /// </summary>
        public static bool TryWarpedOutline(PartDef def, GridPart part,
                                            long widthCells, long heightCells,
                                            out Vec2D tl, out Vec2D tr, out Vec2D br, out Vec2D bl)
        {
            // Outs are cleared first so every false return leaves them at default.
            tl = tr = br = bl = default;
            if (!part.Warped)
            {
                return false;
            }

            //  Local-space corners; the warp acts about the body centre.
            var t0 = PartWarp.LocalCorner(def, part, 0);
            var t1 = PartWarp.LocalCorner(def, part, 1);
            var t2 = PartWarp.LocalCorner(def, part, 2);
            var t3 = PartWarp.LocalCorner(def, part, 3);
            // Convexity is tested in local space before placing. Place only mirrors, turns by
            // quarter steps, scales and shifts, and each of these keeps a convex quad convex. A
            // mirror flips the winding, which IsConvexQuad accepts.
            if (!IsConvexQuad(t0, t1, t2, t3))
            {
                return false;
            }

            var (centreX, centreY) = CentreCells(def, part, widthCells, heightCells);
            tl = Place(part, centreX, centreY, t0);
            tr = Place(part, centreX, centreY, t1);
            br = Place(part, centreX, centreY, t2);
            bl = Place(part, centreX, centreY, t3);
            return true;
        }

        /// <summary>
        /// The four corners of a part whose body is inset at each corner by the taper, or
        /// <c>null</c> when the inset corners do not form a convex quad.
        /// </summary>
        public static Vec2D[]? TaperedOutline(PartDef def, GridPart part,
                                              long widthCells, long heightCells, TankTaper taper)
        {
            if (!TryTaperedOutline(def, part, widthCells, heightCells, taper,
                                   out var tl, out var tr, out var br, out var bl))
            {
                return null;
            }
            return new[] { tl, tr, br, bl };
        }

        /// <summary>
        /// The tapered outline, or <c>false</c> when the insets degenerate the quad. The structured
        /// result <see cref="TaperedOutline"/> collapses to null.
        /// </summary>
        public static bool TryTaperedOutline(PartDef def, GridPart part,
                                             long widthCells, long heightCells, TankTaper taper,
                                             out Vec2D tl, out Vec2D tr, out Vec2D br, out Vec2D bl)
        {
            tl = tr = br = bl = default;
            // Metres per cell. Place divides by the same 0.2, so a 4-cell width gives a 0.4 m
            // local half width, which places back at 2 cells either side of the centre.
            double p = 0.2;
            double halfWidth;
            double halfHeight;
            // Precise parts already have metre sizes, so only the cell path is scaled by p.
            if (part.Precise)
            {
                var (effWidth, effHeight) = PartOrientation.EffectiveMetres(def, part);
                halfWidth = effWidth * 0.5;
                halfHeight = effHeight * 0.5;
            }
            else
            {
                var (effWidth, effHeight) = PartOrientation.EffectiveCells(def, part);
                halfWidth = effWidth * p * 0.5;
                halfHeight = effHeight * p * 0.5;
            }
            // Each inset moves its corner along the local x axis only; top and bottom stay at plus
            // and minus halfHeight. Insets that make corners meet or cross fail the convexity test
            // below.
            var insets = taper.CellInsets;

            //  Local-space corners, each inset by its own amount.
            var t0 = new Vec2D(-halfWidth + insets.TopLeft, halfHeight);
            var t1 = new Vec2D(halfWidth - insets.TopRight, halfHeight);
            var t2 = new Vec2D(halfWidth - insets.BottomRight, -halfHeight);
            var t3 = new Vec2D(-halfWidth + insets.BottomLeft, -halfHeight);
            if (!IsConvexQuad(t0, t1, t2, t3)) return false;

            var (centreX, centreY) = CentreCells(def, part, widthCells, heightCells);
            tl = Place(part, centreX, centreY, t0);
            tr = Place(part, centreX, centreY, t1);
            br = Place(part, centreX, centreY, t2);
            bl = Place(part, centreX, centreY, t3);
            return true;
        }

        /// <summary>
        /// A local point (metres) to a world point: centre at the part's body centre (cells), the
        /// local point divided by the metres-per-cell precision. Shared by the warped and tapered paths.
        /// </summary>
        private static Vec2D Place(GridPart part, double centreX, double centreY, Vec2D local)
        {
            // Must match the 0.2 metres per cell in TryTaperedOutline. Local points arrive in
            // metres and leave in cells.
            double p = 0.2;
            // Orient runs before scaling and shifting, so the turn happens about the body centre.
            var oriented = Orient(local.X, local.Y, part.Rotation, part.Mirrored);
            return new Vec2D(centreX + oriented.X / p, centreY + oriented.Y / p);
        }

        /// <summary>
        /// The placed part's body rectangle, world space (cells), clockwise from the local top-left.
        /// The rectangle of an unwarped part, from the bounds it occupies.
        /// </summary>
        public static Vec2D[] RectOutline(GridPart part, long widthCells, long heightCells)
        {
            // Centre of the occupied bounds. The bounds already reflect the rotation, so the
            // centre needs no turning.
            double cx = part.GridX + widthCells * 0.5;
            double cy = part.GridY + heightCells * 0.5;

            //  A part turned sideways occupies the bounds' transpose, centred the same way.
            bool sideways = (part.Rotation & 1) == 1;
            // widthCells and heightCells are the occupied bounds, so an odd rotation swaps the
            // local extents before Orient turns them back. Example: bounds 4 by 2 at rotation 1
            // give local half extents 1 and 2. Orient maps (±1, ±2) onto (±2, ∓1), which spans 4
            // by 2 again.
            double halfWidth = (sideways ? heightCells : widthCells) * 0.5;
            double halfHeight = (sideways ? widthCells : heightCells) * 0.5;

            var outline = new Vec2D[4];
            // Corners in TL, TR, BR, BL order, which FaceEdge indexes by position.
            double[] lx = { -halfWidth, halfWidth, halfWidth, -halfWidth };
            double[] ly = { halfHeight, halfHeight, -halfHeight, -halfHeight };
            for (int i = 0; i < 4; i++)
            {
                var o = Orient(lx[i], ly[i], part.Rotation, part.Mirrored);
                outline[i] = new Vec2D(cx + o.X, cy + o.Y);
            }
            return outline;
        }

        /// <summary>
        /// Body outline in continuous world space (cells) + rotate/mirror.
        /// </summary>
        public static Vec2D[] Outline(PartDef def, GridPart part, long widthCells, long heightCells)
        {
            //  A warp overrides the rectangle.
            var outline = WarpedOutline(def, part, widthCells, heightCells);
            // A degenerate warp yields null here, so such a part is treated as its plain or
            // precise rectangle.
            if (outline != null) return outline;
            return part.Precise
                ? ExactRectOutline(def, part)
                : RectOutline(part, widthCells, heightCells);
        }

        /// <summary>
        /// The placed body centre in cell units. The warp acts about exactly this centre.
        /// </summary>
        public static (double CenterX, double CenterY) CentreCells(PartDef def, GridPart part,
                                                                   long widthCells, long heightCells)
        {
            // Cell parts centre on their grid bounds. Precise parts centre on the exact placed
            // rectangle, which need not align with whole cells.
            if (!part.Precise)
            {
                return (part.GridX + widthCells * 0.5, part.GridY + heightCells * 0.5);
            }
            var (x, y, w, h) = PartPlacement.RectCells(def, part);
            return (x + w * 0.5, y + h * 0.5);
        }

        //  Precise outline must account for exact placed size
        public static Vec2D[] ExactRectOutline(PartDef def, GridPart part)
        {
            var (x, y, w, h) = PartPlacement.RectCells(def, part);
            double cx = x + w * 0.5;
            double cy = y + h * 0.5;
            // Same transposition as RectOutline, applied to the exact placed size.
            bool sideways = (part.Rotation & 1) == 1;
            double halfWidth = (sideways ? h : w) * 0.5;
            double halfHeight = (sideways ? w : h) * 0.5;

            var outline = new Vec2D[4];
            for (int i = 0; i < 4; i++)
            {
                // Indices 0 and 3 are the left corners and 0 and 1 the top ones, giving TL, TR,
                // BR, BL.
                double lx = (i == 0 || i == 3) ? -halfWidth : halfWidth;
                double ly = i < 2 ? halfHeight : -halfHeight;
                var o = Orient(lx, ly, part.Rotation, part.Mirrored);
                outline[i] = new Vec2D(cx + o.X, cy + o.Y);
            }
            return outline;

        }

        /// <summary>
        /// Collider polygons translated to world space (cell units).
        /// Null for fairings (panel overlap only).
        ///
        /// Authored polygons live in placed-local space, so this goes through
        /// `PlacedColliderPolygons` (which places them onto the body) and not through the
        /// generic `Outline`.
        /// </summary>
        public static Vec2D[][]? ColliderPolygons(PartDef def, GridPart part, long widthCells,
                                                  long heightCells)
        {
            // Fairings get no collider here even when they author one. AuthoredColliderPolygons
            // returns those regardless of category.
            if (def.Category == PartCategory.Fairing)
            {
                return null;
            }
            return PlacedColliderPolygons(def, part, widthCells, heightCells);
        }

        /// <summary>
        /// The part's authored <c>[collider]</c> polygons, placed, or <c>null</c> when the part
        /// declares none or is warped. Independent of <see cref="PartCategory"/>, so a fairing is
        /// no exception.
        /// </summary>
        public static Vec2D[][]? AuthoredColliderPolygons(PartDef def, GridPart part, long widthCells,
                                                          long heightCells)
            => part.Warped ? null : PlacedColliderPolygons(def, part, widthCells, heightCells);

        private static Vec2D[][]? PlacedColliderPolygons(PartDef def, GridPart part, long widthCells,
                                                         long heightCells)
        {
            var collider = def.Collider;
            // Null when there is no collider or no geometry. This differs from an empty array,
            // which the unwarped path returns when every polygon is skipped.
            if (collider == null || !collider.HasGeometry)
            {
                return null;
            }
            var (cx, cy) = CentreCells(def, part, widthCells, heightCells);
            bool warped = part.Warped;
            var result = new List<Vec2D[]>(collider.Polygons.Count);
            for (int i = 0; i < collider.Polygons.Count; i++)
            {
                var local = collider.Polygons[i].Points;
                // Fewer than three points enclose no area, so the polygon is dropped rather than
                // passed to the clip.
                if (local.Count < 3) continue;
                var world = new Vec2D[local.Count];
                for (int j = 0; j < world.Length; j++)
                {
                    //  The authored point, mapped into the part, then placed.
                    world[j] = Place(part, cx, cy, PartWarp.PlacedLocal(def, part, local[j]));
                }
                //  A warp may fold the points; split what went concave rather than test a
                //  shape the body no longer is. An unwarped part stays as written.
                if (!warped || ConvexShapes.IsConvex(world))
                {
                    result.Add(world);
                }
                else
                {
                    // Each convex piece becomes its own array, because the clip in OverlapArea
                    // needs a convex clipping polygon and HullsOverlap tests pieces one at a time.
                    var pieces = ConvexShapes.Split(world);
                    for (int p = 0; p < pieces.Count; p++) result.Add([.. pieces[p]]);
                }
            }
            //  Warped with nothing left: report none.
            if (warped && result.Count == 0) return null;
            return result.ToArray();
        }

        /// <summary>
        /// True when the part's hull overlaps another.
        /// </summary>
        public static bool HullsOverlap(IReadOnlyList<Vec2D> aOutline, Vec2D[][]? aPolygons,
                                        IReadOnlyList<Vec2D> bOutline, Vec2D[][]? bPolygons,
                                        double bDx = 0, double bDy = 0)
        {
            // A null polygon set means the whole outline serves as the single hull for that side.
            int ac = aPolygons != null ? aPolygons.Length : 1;
            int bc = bPolygons != null ? bPolygons.Length : 1;
            for (int bi = 0; bi < bc; bi++)
            {
                var bPoly = bPolygons != null ? bPolygons[bi] : bOutline;
                // b is shifted once per polygon, outside the inner loop. With no offset the
                // caller's polygon is used as it is.
                if (bDx != 0 || bDy != 0)
                {
                    bPoly = Translated(bPoly, bDx, bDy);
                }
                for (int ai = 0; ai < ac; ai++)
                {
                    var aPoly = aPolygons != null ? aPolygons[ai] : aOutline;
                    // Any one overlapping pair is enough; the order of pieces only decides how
                    // soon this returns.
                    if (Overlaps(aPoly, bPoly)) return true;
                }
            }
            return false;
        }

        // convex quad algorithms

        /// <summary>True when `q` is a convex quadrilateral (either winding), needing four vertices.</summary>
        public static bool IsConvexQuad(IReadOnlyList<Vec2D> q)
            => q.Count == 4 && IsConvexQuad(q[0], q[1], q[2], q[3]);

        /// <summary>True when `a`, `b`, `c`, `d`, corners in order around the quad, form a convex
        /// quadrilateral (either winding). A folded or crossed quad fails and should not be accepted.</summary>
        public static bool IsConvexQuad(Vec2D a, Vec2D b, Vec2D c, Vec2D d)
        {
            // All four turns must share one nonzero sign. A zero turn from coincident or collinear
            // corners fails, as does a crossed quad whose turns change sign.
            int first = Turn(a, b, c);
            return first != 0 && Turn(b, c, d) == first && Turn(c, d, a) == first && Turn(d, a, b) == first;
        }

        // Sign of the turn at b; near-zero crosses count as straight.
        private static int Turn(Vec2D a, Vec2D b, Vec2D c)
        {
            double cross = (b - a).Cross(c - b);
            // Absolute cutoff on the cross product, in squared local units, not scaled by
            // magnitude.
            if (Math.Abs(cross) < 1e-12) return 0;
            return cross > 0 ? 1 : -1;
        }

        // Area of the intersection of two convex hulls.
        public static double OverlapArea(IReadOnlyList<Vec2D> a, IReadOnlyList<Vec2D> b)
        {
            // Each clip pass against one convex edge adds at most one vertex, so a.Count + b.Count
            // bounds the result. Two quads need 8, within the 16 kept on the stack.
            int maxClip = a.Count + b.Count;
            //  Stack scratch for the typical small clip.
            Span<Vec2D> scratchA = maxClip <= StackClipVertices ? stackalloc Vec2D[StackClipVertices] : new Vec2D[maxClip];
            Span<Vec2D> scratchB = maxClip <= StackClipVertices ? stackalloc Vec2D[StackClipVertices] : new Vec2D[maxClip];

            // b is the clipping polygon and must be convex; a is clipped against each of b's
            // edges. Fewer than three vertices means no area.
            int count = ClipConvex(a, b, scratchA, scratchB, out bool inFront);
            if (count < 3) return 0;

            //  Which buffer ClipConvex ends in depends on the number of clip passes.
            var clip = inFront ? scratchA : scratchB;
            double twiceArea = 0;
            for (int i = 0; i < count; i++)
            {
                twiceArea += clip[i].Cross(clip[(i + 1) % count]);
            }
            return Math.Abs(twiceArea * 0.5);
        }

        /// <summary>
        /// Identical hull clip to <see cref="OverlapArea(IReadOnlyList{Vec2D}, IReadOnlyList{Vec2D})"/>
        /// plus the centroid in the same local space as the inputs.
        ///
        /// Polygon-area-weighted centroid.
        /// </summary>
        public static double OverlapArea(IReadOnlyList<Vec2D> a, IReadOnlyList<Vec2D> b, out Vec2D centroid)
        {
            centroid = default;
            int maxClip = a.Count + b.Count;
            Span<Vec2D> scratchA = maxClip <= StackClipVertices ? stackalloc Vec2D[StackClipVertices] : new Vec2D[maxClip];
            Span<Vec2D> scratchB = maxClip <= StackClipVertices ? stackalloc Vec2D[StackClipVertices] : new Vec2D[maxClip];

            int count = ClipConvex(a, b, scratchA, scratchB, out bool inFront);
            if (count < 3) return 0;

            var clip = inFront ? scratchA : scratchB;
            // Vertices taken relative to clip[0] keep the products small when both hulls sit far
            // from the origin.
            var pivot = clip[0];

            //  Fan around clip[0]
            double twiceSum = 0, sumX = 0, sumY = 0;
            for (int i = 0; i < count; i++)
            {
                var u = clip[i] - pivot;
                var v = clip[(i + 1) % count] - pivot;
                double cross = u.Cross(v); 
                twiceSum += cross;
                sumX += (u.X + v.X) * cross;   // contracted form of Σ (u.X+v.X) cross
                sumY += (u.Y + v.Y) * cross;
            }

            // A clip that collapses to a line has no centroid. The centroid stays default and the
            // area is 0.
            if (Math.Abs(twiceSum) < 1e-18) return 0;
            // Polygon centroid: the sum of (u + v) times cross, over 6A, where 6A is 3 * twiceSum.
            // The signs cancel, so either winding gives the same point.
            centroid = new Vec2D(pivot.X + sumX / (3.0 * twiceSum),
                                  pivot.Y + sumY / (3.0 * twiceSum));
            return Math.Abs(twiceSum * 0.5);
        }

        /// <summary>
        /// Sutherland Hodgman clip of `a` by `b`, ping-ponging between the two supplied
        /// buffers and returning how many vertices landed in whichever one currently holds
        /// the result. The number of passes decides the final buffer, so `inFront`
        /// tells the caller which buffer to read. Buffers must hold `a.Count + b.Count`.
        /// </summary>
        private static int ClipConvex(IReadOnlyList<Vec2D> a, IReadOnlyList<Vec2D> b,
                                      Span<Vec2D> front, Span<Vec2D> back,
                                      out bool inFront)
        {
            inFront = true;
            // front must hold a.Count points before the first pass.
            int count = a.Count;
            for (int i = 0; i < count; i++) front[i] = a[i];

            //  Inside(...) handles both windings via the sign test.
            bool ccw = SignedArea(b) > 0;

            // The loop stops early once the clip is empty. So the pass count, and with it the
            // final buffer, varies.
            for (int e = 0; e < b.Count && count > 0; e++)
            {
                var e0 = b[e];
                var e1 = b[(e + 1) % b.Count];
                var src = inFront ? front : back;
                var dst = inFront ? back : front;

                int out2 = 0;
                for (int i = 0; i < count; i++)
                {
                    var cur = src[i];
                    var next = src[(i + 1) % count];
                    bool curIn = Inside(e0, e1, cur, ccw);
                    bool nextIn = Inside(e0, e1, next, ccw);

                    // Inside counts points on the edge as inside. A shared edge therefore keeps
                    // its vertices, and the result can be a strip of near-zero area.
                    if (curIn) dst[out2++] = cur;
                    // An intersection is added only when the segment crosses the edge line, in
                    // either direction.
                    if (curIn != nextIn) dst[out2++] = Intersect(e0, e1, cur, next);
                }

                count = out2;
                inFront = !inFront;
            }

            return count;
        }

        /// <summary>
        /// Hull/hull overlap threshold: merged edges share a line but differ by float noise.
        /// </summary>
        public static bool Overlaps(IReadOnlyList<Vec2D> a, IReadOnlyList<Vec2D> b)
            => BoundsOverlap(a, b)
               && OverlapArea(a, b) > AreaEpsilonAt(a, b, EpsilonAt(Magnitude(a, b)));

        /// <summary>
        /// The area floor for the overlap test, scaled up with the smaller hull's extent when the
        /// tolerance exceeds the fixed floor. </summary>
        private static double AreaEpsilonAt(IReadOnlyList<Vec2D> a, IReadOnlyList<Vec2D> b, double epsilon)
        {
            // At or below the fixed floor nothing scales. Above it, the floor grows with the
            // smaller hull's longer side. Example: epsilon 2e-4 with hulls 10 and 5 cells across
            // gives 2e-4 * 5 = 1e-3.
            if (epsilon <= AreaEpsilon) return AreaEpsilon;
            var (aminX, aminY, amaxX, amaxY) = Bounds(a);
            var (bminX, bminY, bmaxX, bmaxY) = Bounds(b);
            double overlapExtent = Math.Min(Math.Max(amaxX - aminX, amaxY - aminY),
                                            Math.Max(bmaxX - bminX, bmaxY - bminY));
            return Math.Max(AreaEpsilon, epsilon * overlapExtent);
        }

        /// <summary>True when the overlap area clears the fixed floor; no bounds pre-check.</summary>
        public static bool OverlapsInside(IReadOnlyList<Vec2D> a, IReadOnlyList<Vec2D> b)
            => OverlapArea(a, b) > Epsilon;

        /// <summary>The shared run between the two hulls, or <c>null</c>.</summary>
        public static (int EdgeA, int EdgeB, double Length)? SharedEdge(
            IReadOnlyList<Vec2D> a, IReadOnlyList<Vec2D> b)
            => SharedEdge(a, b, EpsilonAt(Magnitude(a, b)));

        /// <summary>Shared-edge search with a caller-supplied tolerance. See <see cref="Magnitude"/> to get the right value.</summary>
        public static (int EdgeA, int EdgeB, double Length)? SharedEdge(
            IReadOnlyList<Vec2D> a, IReadOnlyList<Vec2D> b, double epsilon)
        {
            (int, int, double)? best = null;
            for (int ea = 0; ea < a.Count; ea++)
            {
                var p0 = a[ea];
                var edge = a[(ea + 1) % a.Count] - p0;
                double len = edge.Length;
                // Edges shorter than the tolerance have no reliable direction and are skipped,
                // which also avoids dividing by a near-zero length.
                if (len < epsilon) continue;
                var dir = edge / len;

                for (int eb = 0; eb < b.Count; eb++)
                {
                    var q0 = b[eb];
                    var q1 = b[(eb + 1) % b.Count];
                    // Both ends of b's edge must lie within epsilon of the line through a's edge.
                    // b's direction and winding do not matter.
                    if (Math.Abs(dir.Cross(q0 - p0)) > epsilon
                        || Math.Abs(dir.Cross(q1 - p0)) > epsilon)
                    {
                        continue;
                    }

                    double t0 = dir.Dot(q0 - p0);
                    double t1 = dir.Dot(q1 - p0);
                    // The projections of b's ends are clamped to a's span [0, len]. Example: len
                    // 4, t0 6 and t1 3 give min(4, 6) - max(0, 3) = 1.
                    double overlap = Math.Min(len, Math.Max(t0, t1)) - Math.Max(0, Math.Min(t0, t1));
                    // Strict greater-than keeps the earliest pair on ties.
                    if (overlap > epsilon && (best is null || overlap > best.Value.Item3))
                    {
                        best = (ea, eb, overlap);
                    }
                }
            }
            return best;
        }

        /// <summary>Body outline edge for a local face.</summary>
        public static (Vec2D Start, Vec2D End) FaceEdge(IReadOnlyList<Vec2D> outline, int localFace)
        {
            // Masking wraps any face index into 0..3, negative ones included.
            localFace &= 3;
            // Faces 0 and 3 run forward around the outline (TL to TR, BL to TL). Faces 1 and 2 run
            // backward (BR to TR, BL to BR). So every face goes left to right or bottom to top in
            // local space.
            if (localFace == 0 || localFace == 3)
            {
                // localFace + 1 & 3 parses as (localFace + 1) & 3, so face 3 wraps to index 0.
                return (outline[localFace], outline[localFace + 1 & 3]);
            }
            return (outline[localFace + 1 & 3], outline[localFace]);
        }

        /// <summary>Axis-aligned body edge without allocating an outline array.</summary>
        public static (Vec2D Start, Vec2D End) RectFaceEdge(GridPart part,
                                                            long widthCells, long heightCells,
                                                            int localFace)
        {
            // Same centre and extents as RectOutline, so the ends match FaceEdge on that outline
            // without building it.
            double cx = part.GridX + widthCells * 0.5;
            double cy = part.GridY + heightCells * 0.5;
            bool sideways = (part.Rotation & 1) == 1;
            double halfWidth = (sideways ? heightCells : widthCells) * 0.5;
            double halfHeight = (sideways ? widthCells : heightCells) * 0.5;

            (double X, double Y) sx, ex;
            // Start and end follow the FaceEdge directions, left to right or bottom to top before
            // orientation.
            switch (localFace & 3)
            {
                case 0: (sx, ex) = ((-halfWidth, halfHeight), (halfWidth, halfHeight)); break;
                case 1: (sx, ex) = ((halfWidth, -halfHeight), (halfWidth, halfHeight)); break;
                case 2: (sx, ex) = ((-halfWidth, -halfHeight), (halfWidth, -halfHeight)); break;
                default: (sx, ex) = ((-halfWidth, -halfHeight), (-halfWidth, halfHeight)); break;
            }

            var start = Orient(sx.X, sx.Y, part.Rotation, part.Mirrored);
            var end = Orient(ex.X, ex.Y, part.Rotation, part.Mirrored);
            return (new Vec2D(cx + start.X, cy + start.Y),
                    new Vec2D(cx + end.X, cy + end.Y));
        }

        /// <summary>True overlap of `a0->a1` with `b0->b1`, or 0 when noncollinear.</summary>
        public static double SharedLength(Vec2D a0, Vec2D a1, Vec2D b0, Vec2D b1)
        {
            var edge = a1 - a0;
            double length = edge.Length;
            // A near-zero first segment has no direction. The fixed Epsilon applies here because
            // the scaled tolerance is not yet computed.
            if (length < Epsilon) return 0;
            var dir = edge / length;

            //  At precise metres grid on a wide body the tolerance must scale with joint coordinates.
            double tol = EpsilonAt(Math.Max(Math.Max(MaxAbs(a0), MaxAbs(a1)),
                                            Math.Max(MaxAbs(b0), MaxAbs(b1))));
            // The distance of each b end from the line through a is checked against a tolerance
            // scaled by the largest coordinate of all four points.
            if (Math.Abs(dir.Cross(b0 - a0)) > tol || Math.Abs(dir.Cross(b1 - a0)) > tol) return 0;

            double t0 = dir.Dot(b0 - a0), t1 = dir.Dot(b1 - a0);
            return Math.Min(length, Math.Max(t0, t1)) - Math.Max(0, Math.Min(t0, t1));
        }

        /// <summary>
        /// Axis-aligned bounding box, continuous space.
        /// </summary>
        public static (double MinX, double MinY, double MaxX, double MaxY) Bounds(
            IReadOnlyList<Vec2D> outline)
        {
            // Extremes start inverted so the first point sets all four values.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < outline.Count; i++)
            {
                var point = outline[i];
                if (point.X < minX) minX = point.X;
                if (point.Y < minY) minY = point.Y;
                if (point.X > maxX) maxX = point.X;
                if (point.Y > maxY) maxY = point.Y;
            }
            //  An empty outline returns inverted extremes.
            return (minX, minY, maxX, maxY);
        }

        /// <summary>True when the point lies inside (or on) the polygon. Either winding.</summary>
        public static bool ContainsPoint(IReadOnlyList<Vec2D> outline, Vec2D point)
        {
            // Points on an edge count as inside. The test holds for convex polygons only, since
            // the point must lie on the inner side of every edge.
            bool ccw = SignedArea(outline) > 0;
            for (int i = 0; i < outline.Count; i++)
            {
                if (!Inside(outline[i], outline[(i + 1) % outline.Count], point, ccw))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same test as the list overload with the shoelace inlined; an array argument binds to
        /// this overload.
        /// </summary>
        public static bool ContainsPoint(Vec2D[] outline, Vec2D point)
        {
            double twiceArea = 0;
            for (int i = 0; i < outline.Length; i++)
            {
                twiceArea += outline[i].Cross(outline[(i + 1) % outline.Length]);
            }
            
            bool ccw = twiceArea * 0.5 > 0;
            
            for (int i = 0; i < outline.Length; i++)
            {
                if (!Inside(outline[i], outline[(i + 1) % outline.Length], point, ccw))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Polygon translated by `(dx, dy)`, as a new array.</summary>
        public static Vec2D[] Translated(IReadOnlyList<Vec2D> outline, double dx, double dy)
        {
            // Always a new array; the input is left unchanged.
            var result = new Vec2D[outline.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = new Vec2D(outline[i].X + dx, outline[i].Y + dy);
            }
            return result;
        }

        // helper functions

        private static bool BoundsOverlap(IReadOnlyList<Vec2D> a, IReadOnlyList<Vec2D> b)
        {
            var (aminX, aminY, amaxX, amaxY) = Bounds(a);
            var (bminX, bminY, bmaxX, bmaxY) = Bounds(b);
            // Each axis must overlap by more than Epsilon, so hulls that only touch, or overlap by
            // float noise, are rejected before the clip.
            return aminX < bmaxX - Epsilon && bminX < amaxX - Epsilon
                && aminY < bmaxY - Epsilon && bminY < amaxY - Epsilon;
        }

        /// <summary>
        /// Local point, centred on the local origin, mirrored then rotated.
        ///
        /// Each rotation step turns the point clockwise.
        /// </summary>
        private static Vec2D Orient(double x, double y, int rotation, bool mirrored)
        {
            // Mirroring negates x before the turn, so for odd steps the result differs from
            // turning first.
            if (mirrored)
            {
                x = -x;
            }
            // rotation & 3 wraps any integer, negative included, into 0..3. Example: step 1 takes
            // (1, 0) to (0, -1).
            return (rotation & 3) switch
            {
                1 => new Vec2D(y, -x),
                2 => new Vec2D(-x, -y),
                3 => new Vec2D(-y, x),
                _ => new Vec2D(x, y),
            };
        }

        /// <summary>Signed shoelace area. Positive for counter clockwise.</summary>
        private static double SignedArea(IReadOnlyList<Vec2D> p)
        {
            double area = 0;
            for (int i = 0; i < p.Count; i++)
            {
                area += p[i].Cross(p[(i + 1) % p.Count]);
            }
            return area * 0.5;
        }

        /// <summary>True when the point is on the polygon interior for the given winding and edge.</summary>
        private static bool Inside(Vec2D e0, Vec2D e1, Vec2D p, bool ccw)
        {
            // The cross product is positive when p lies left of e0 to e1. Zero, a point on the
            // edge line, counts as inside for either winding.
            double area = (e1 - e0).Cross(p - e0);
            return ccw ? area >= 0 : area <= 0;
        }

        /// <summary>Where segment `p->q` crosses the infinite edge through `e0`, `e1`.</summary>
        private static Vec2D Intersect(Vec2D e0, Vec2D e1, Vec2D p, Vec2D q)
        {
            var d = q - p;
            var edge = e1 - e0;
            double denom = edge.Cross(d);
            // A segment parallel to the edge has no single crossing, so its start point is
            // returned.
            if (Math.Abs(denom) < 1e-15) return p;
            double t = edge.Cross(e0 - p) / denom;
            return p + d * t;
        }
    }
}
