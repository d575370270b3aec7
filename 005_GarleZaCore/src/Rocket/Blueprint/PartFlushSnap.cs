/*
 * Nudges a selected group of axis-aligned parts by less than one 0.2-metre cell so they sit flush
 * against neighbouring parts without overlapping them. Snap collects the selection's boxes in
 * their shared frame. It then gathers neighbour boxes from that frame, or from other frames that
 * sit at a near quarter turn to it. Candidate shifts align one edge of a moved box with the
 * opposite edge of a neighbour along a single axis. The smallest candidate that leaves no overlap
 * is applied to every selected part; otherwise the blueprint comes back unchanged.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint
{
    public static class PartFlushSnap
    {
        private const double Eps = 1e-6;

        public static GridBlueprint Snap(GridBlueprint blueprint, IReadOnlySet<string> ids)
        {
            if (ids.Count == 0)
            {
                return blueprint;
            }

            string? frame = null;
            var first = true;
            var moved = new List<Box>();
            var movedIndex = new List<int>();
            for (int i = 0; i < blueprint.Parts.Count; i++)
            {
                var p = blueprint.Parts[i];
                if (!ids.Contains(p.InstanceId))
                {
                    continue;
                }

                // A free-angled or unresolvable part in the selection aborts the whole snap, and
                // every selected part must share the first one's frame.
                if (p.FreeAngleDeg != 0 || PartCatalog.Resolve(p) is not { } def)
                {
                    return blueprint;
                }

                if (first) { frame = p.FrameId; first = false; }
                else if (p.FrameId != frame) { return blueprint; }

                var (ox, oy, w, h) = PartPlacement.RectMetres(def, p);
                moved.Add(new Box(ox, oy, ox + w, oy + h));
                movedIndex.Add(i);
            }

            if (moved.Count == 0)
            {
                return blueprint;
            }

            // Poses of other frames are later expressed relative to this frame through its
            // inverse.
            var pose = blueprint.PoseOfFrame(frame!);
            var inverse = pose.Inverse();
            var others = new List<Box>();
            foreach (var p in blueprint.Parts)
            {
                if (ids.Contains(p.InstanceId) || p.FreeAngleDeg != 0 || PartCatalog.Resolve(p) is not { } def)
                {
                    continue;
                }

                var (ox, oy, w, h) = PartPlacement.RectMetres(def, p);
                if (p.FrameId == frame)
                {
                    others.Add(new Box(ox, oy, ox + w, oy + h));
                    continue;
                }

                // A part in another frame counts as a neighbour only when its pose relative to the
                // selection's frame is within 0.01 of a quarter turn, so its transformed box stays
                // axis-aligned.
                var rel = inverse.After(blueprint.PoseOf(p));
                if (PartGridAdoption.NearQuarterTurn(rel.AngleDeg, 0.01, out _))
                {
                    others.Add(BoundsOf(rel, ox, oy, w, h));
                }
            }

            if (others.Count == 0)
            {
                return blueprint;
            }

            const double cell = 0.2;
            // gridDetach means the selection currently overlaps nothing; if it also shares an edge
            // with a neighbour, it is already flush and is left alone.
            var gridDetach = Fits(moved, others, Vec2D.Zero);
            if (gridDetach && Touches(moved, others, Vec2D.Zero))
            {
                return blueprint;
            }

            var best = double.PositiveInfinity;
            var shift = Vec2D.Zero;
            // Consider keeps the smallest shift that is above Eps, below one cell and fits; an
            // equal later magnitude does not replace the first. For example, a delta of -0.1
            // replaces a best of 0.15 when it fits, but a delta of 0.2 is always rejected.
            void Consider(double delta, Vec2D move)
            {
                var mag = Math.Abs(delta);
                if (mag <= Eps || mag >= cell - Eps || mag >= best)
                {
                    return;
                }

                if (Fits(moved, others, move))
                {
                    best = mag;
                    shift = move;
                }
            }

            foreach (var m in moved)
            {
                foreach (var o in others)
                {
                    var overlapX = Math.Min(m.X1, o.X1) - Math.Max(m.X0, o.X0);
                    var overlapY = Math.Min(m.Y1, o.Y1) - Math.Max(m.Y0, o.Y0);
                    // Boxes overlapping on X can be flushed vertically by resting m's bottom on
                    // o's top or m's top under o's bottom. For example, m.Y0 = 1.0 and o.Y1 = 0.9
                    // give a shift of -0.1. While the selection overlaps something, this is
                    // skipped if m's Y range lies inside o's.
                    if (overlapX > Eps)
                    {
                        if (gridDetach || !Inside(m.Y0, m.Y1, o.Y0, o.Y1))
                        {
                            Consider(o.Y1 - m.Y0, new Vec2D(0, o.Y1 - m.Y0));
                            Consider(o.Y0 - m.Y1, new Vec2D(0, o.Y0 - m.Y1));
                        }
                    }

                    if (overlapY > Eps)
                    {
                        if (gridDetach || !Inside(m.X0, m.X1, o.X0, o.X1))
                        {
                            Consider(o.X1 - m.X0, new Vec2D(o.X1 - m.X0, 0));
                            Consider(o.X0 - m.X1, new Vec2D(o.X0 - m.X1, 0));
                        }
                    }
                }
            }

            if (double.IsPositiveInfinity(best))
            {
                return blueprint;
            }

            // Only the selected indices are translated, all by the same shift, so the group keeps
            // its internal layout.
            var parts = new List<GridPart>(blueprint.Parts);
            foreach (var i in movedIndex)
            {
                var p = parts[i];
                parts[i] = PartPlacement.Translated(p, PartCatalog.Resolve(p)!, shift.X, shift.Y);
            }

            return blueprint.With(parts: parts);
        }

        /// <summary>
        /// Axis-aligned box around the four corners after the relative pose is applied.
        /// </summary>
        private static Box BoundsOf(FramePose rel, double x0, double y0, double w, double h)
        {
            var a = rel.Apply(new Vec2D(x0, y0));
            var b = rel.Apply(new Vec2D(x0 + w, y0));
            var c = rel.Apply(new Vec2D(x0 + w, y0 + h));
            var d = rel.Apply(new Vec2D(x0, y0 + h));
            return new Box(
                Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X)),
                Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y)),
                Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X)),
                Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y)));
        }

        /// <summary>
        /// Range a lies within range b, allowing Eps slack at both ends.
        /// </summary>
        private static bool Inside(double a0, double a1, double b0, double b1)
            => a0 >= b0 - Eps && a1 <= b1 + Eps;

        /// <summary>
        /// True when no moved box, once shifted, overlaps any neighbour by more than Eps on both
        /// axes; edge contact still counts as fitting.
        /// </summary>
        private static bool Fits(List<Box> moved, List<Box> others, Vec2D shift)
        {
            foreach (var m in moved)
            {
                foreach (var o in others)
                {
                    var ox = Math.Min(m.X1 + shift.X, o.X1) - Math.Max(m.X0 + shift.X, o.X0);
                    var oy = Math.Min(m.Y1 + shift.Y, o.Y1) - Math.Max(m.Y0 + shift.Y, o.Y0);
                    if (ox > Eps && oy > Eps)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// True when some pair shares an edge over a positive length, meaning overlap on one axis
        /// and a gap within Eps on the other.
        /// </summary>
        private static bool Touches(List<Box> moved, List<Box> others, Vec2D shift)
        {
            foreach (var m in moved)
            {
                foreach (var o in others)
                {
                    var ox = Math.Min(m.X1 + shift.X, o.X1) - Math.Max(m.X0 + shift.X, o.X0);
                    var oy = Math.Min(m.Y1 + shift.Y, o.Y1) - Math.Max(m.Y0 + shift.Y, o.Y0);
                    if (ox > Eps && Math.Abs(oy) <= Eps)
                    {
                        return true;
                    }

                    if (oy > Eps && Math.Abs(ox) <= Eps)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private readonly record struct Box(double X0, double Y0, double X1, double Y1);
    }
}
