using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Parts
{
    /// <summary>
    ///     Pure math for a placed part's per-corner warp: the part's
    ///     axis-aligned render rectangle becomes a quadrilateral by four
    ///     per-corner metre offsets (canonical TL, TR, BR, BL order,
    ///     added to the effective-size centred corners), so one authored
    ///     graphic can follow a contour.
    ///     A trapezoid whose corners only move inward along x additionally
    ///     maps onto a broadside truncation.
    ///     Everything here is metre and ratio arithmetic over
    ///     <see cref="GridPart.CornerOffsetsMetres" /> and the part's
    ///     rectangle.
    /// </summary>
    public static class PartWarp
    {
        /// <summary>
        ///     Four (x, y) corner offsets, in metres — the stored shape.
        /// </summary>
        public const int OffsetCount = 8;

        /// <summary>
        ///     The bound on a corner's travel from its authored position,
        ///     in metres; it only catches garbage input.
        /// </summary>
        public const double MaxOffsetMetres = 512.0;

        /// <summary>
        ///     The tolerance for treating an offset as exactly zero.
        /// </summary>
        private const double Epsilon = 1e-9;

        /// <summary>
        ///     True when any corner actually moves.
        /// </summary>
        public static bool HasWarp(IReadOnlyList<double> offsets)
        {
            // A null list or a wrong length counts as no warp, never as an error.
            if (offsets == null || offsets.Count != OffsetCount)
            {
                return false;
            }

            for (var i = 0; i < OffsetCount; i++)
            {
                if (Math.Abs(offsets[i]) > Epsilon)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///     Validates and copies an input array for storage: checks the
        ///     length, clamps each offset into
        ///     <see cref="MaxOffsetMetres" />, and hands back null instead
        ///     of a copy of all zeros so an unwarped part's stored state
        ///     stays exactly what it was before warps existed.
        /// </summary>
        public static double[] Normalize(IReadOnlyList<double> offsets)
        {
            // Offsets all within Epsilon return null before any clamping. Each remaining value is
            // clamped, so 600 is stored as 512.
            if (!HasWarp(offsets))
            {
                return null;
            }

            var result = new double[OffsetCount];
            for (var i = 0; i < OffsetCount; i++)
            {
                result[i] = Math.Clamp(offsets[i], -MaxOffsetMetres, MaxOffsetMetres);
            }

            return result;
        }

        /// <summary>
        ///     True when two corner arrays describe the same warp — null and
        ///     a fully-zero array count as the same (unwarped) state, which
        ///     is what equality comparisons on stored parts need.
        /// </summary>
        public static bool SameWarp(IReadOnlyList<double> a, IReadOnlyList<double> b)
        {
            var aWarp = HasWarp(a);
            var bWarp = HasWarp(b);
            // If either side is unwarped, they match only when both are.
            if (!aWarp || !bWarp)
            {
                return aWarp == bWarp;
            }

            for (var i = 0; i < OffsetCount; i++)
            {
                if (Math.Abs(a[i] - b[i]) > Epsilon)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        ///     True and the broadside truncation when these corner offsets,
        ///     on a Fuel part, describe a trapezoid as
        ///     <see cref="IsTrapezoid" /> defines it.
        /// </summary>
        public static bool IsTankTrapezoid(PartDef def, IReadOnlyList<double> offsets, out TankTaperInsets insets)
        {
            insets = default;
            // insets is set before the category test, so a non-Fuel part returns default insets.
            return def.Category == PartCategory.Fuel && IsTrapezoid(offsets, out insets);
        }

        /// <summary>
        ///     True and the broadside truncation when these corner offsets
        ///     describe a trapezoid: every y unchanged and every x offset
        ///     pointing toward the part's interior (or zero). Carries no
        ///     category check.
        /// </summary>
        public static bool IsTrapezoid(IReadOnlyList<double> offsets, out TankTaperInsets insets)
        {
            insets = default;
            if (!HasWarp(offsets))
            {
                return false;
            }

            // Every y keeps its authored value.
            for (var i = 1; i < OffsetCount; i += 2)
            {
                if (Math.Abs(offsets[i]) > Epsilon)
                {
                    return false;
                }
            }

            var topLeftInset = offsets[0];
            // Right-hand corners move inward with a negative x, hence the negation. An offsets[2]
            // of -0.3 gives a top-right inset of 0.3.
            var topRightInset = -offsets[2];
            var bottomRightInset = -offsets[4];
            var bottomLeftInset = offsets[6];

            // Any negative inset means that edge reaches past its authored
            // corner — not a truncation.
            if (topLeftInset < -Epsilon || topRightInset < -Epsilon || bottomRightInset < -Epsilon || bottomLeftInset < -Epsilon)
            {
                return false;
            }

            // The argument order here is TL, TR, BL, BR, which differs from the TL, TR, BR, BL
            // storage order.
            insets = new TankTaperInsets(
                Math.Max(0, topLeftInset),
                Math.Max(0, topRightInset),
                Math.Max(0, bottomLeftInset),
                Math.Max(0, bottomRightInset)
            );
            return true;
        }

        /// <summary>
        ///     The four corners' metre positions in the placed quad,
        ///     relative to the part's centre — canonical TL, TR, BR, BL
        ///     order (index 0–3), the same order the four offset pairs
        ///     are stored in.
        /// </summary>
        public static Vec2D[] LocalCorners(PartDef def, GridPart part)
        {
            var result = new Vec2D[4];
            for (var i = 0; i < 4; i++)
            {
                result[i] = LocalCorner(def, part, i);
            }

            return result;
        }

        /// <summary>
        /// One corner's placed position by canonical index 0–3, with the stored offset added only
        /// for a valid, non-zero array.
        /// </summary>
        public static Vec2D LocalCorner(PartDef def, GridPart part, int index)
        {
            var (w, h) = PartOrientation.EffectiveMetres(def, part);

            // TL index 0 and BL index 3 are the left pair; TR 1 and BR 2
            // the right pair — matching CornerOffsetsMetres' own layout.
            double x = index == 1 || index == 2 ? w * 0.5 : -w * 0.5;
            // Y points up, so the top pair sits at +h/2.
            double y = index == 0 || index == 1 ? h * 0.5 : -h * 0.5;

            var offsets = part.CornerOffsetsMetres;
            if (offsets != null && offsets.Count == OffsetCount && HasWarp(offsets))
            {
                // The pair for a corner starts at index × 2: BR (index 2) reads offsets[4] and
                // offsets[5].
                x += offsets[index * 2];
                y += offsets[index * 2 + 1];
            }

            return new Vec2D(x, y);
        }

        /// <summary>
        ///     The shoelace area of an arbitrary polygon, absolute
        ///     value — the same sum <see cref="AreaRatio" /> uses.
        /// </summary>
        public static double PolygonArea(IReadOnlyList<Vec2D> corners)
        {
            // An empty list gives 0, and a single vertex pairs with itself and also gives 0.
            var sum = 0.0;
            for (var i = 0; i < corners.Count; i++)
            {
                var a = corners[i];
                var b = corners[(i + 1) % corners.Count];
                sum += a.X * b.Y - b.X * a.Y;
            }

            return Math.Abs(sum) * 0.5;
        }

        /// <summary>
        ///     The warped quad's area over the authored rectangle's own
        ///     area — 1 when unwarped, less than 1 for a shrinking warp.
        /// </summary>
        public static double AreaRatio(PartDef def, GridPart part)
        {
            if (!part.Warped)
            {
                return 1.0;
            }

            // The ratio is taken against def.Width × def.Height. A 2 × 3 definition with a quad
            // area of 4.5 gives 0.75.
            var rectArea = def.Width * def.Height;
            if (rectArea <= 0)
            {
                return 1.0;
            }

            var corners = LocalCorners(def, part);
            var sum = 0.0;
            for (var i = 0; i < 4; i++)
            {
                var a = corners[i];
                var b = corners[(i + 1) % 4];
                sum += a.X * b.Y - b.X * a.Y;
            }

            var quadArea = Math.Abs(sum) * 0.5;
            // A zero-area quad reports 1, as if unwarped.
            return quadArea > 0 ? quadArea / rectArea : 1.0;
        }

        /// <summary>
        ///     The warped quad's own geometric centroid, relative to the
        ///     part's centre. Zero for an unwarped part.
        /// </summary>
        public static Vec2D Centroid(PartDef def, GridPart part)
        {
            if (!part.Warped)
            {
                return Vec2D.Zero;
            }

            var sum = 0.0;
            var cxSum = 0.0;
            var cySum = 0.0;
            var corners = LocalCorners(def, part);
            for (var i = 0; i < 4; i++)
            {
                var a = corners[i];
                var b = corners[(i + 1) % 4];
                var cross = a.X * b.Y - b.X * a.Y;
                sum += cross;
                cxSum += (a.X + b.X) * cross;
                cySum += (a.Y + b.Y) * cross;
            }

            // A near-zero signed area has no centroid, so the part's centre is used.
            if (Math.Abs(sum) < 1e-12)
            {
                return Vec2D.Zero;
            }

            // sum is twice the signed area, so dividing by 3·sum is the usual division by 6·area.
            return new Vec2D(cxSum / (3.0 * sum), cySum / (3.0 * sum));
        }

        /// <summary>
        ///     Maps a canonical local (x, y) — centred on the authored
        ///     rectangle and within half its width/height — to its warped
        ///     position: bilinear interpolation between the four corners,
        ///     parameterised by the point's normalized u/v within the
        ///     rectangle, v measured down from the top edge. Unwarped parts
        ///     get an identity pass-through, so every caller can map
        ///     through this unconditionally.
        /// </summary>
        public static Vec2D MapLocal(PartDef def, GridPart part, double x, double y)
        {
            if (!part.Warped)
            {
                return new Vec2D(x, y);
            }

            // Y points up, so the part's bottom edge sits at local y =
            // -h/2 — the bottom pair (BL, BR) of LocalCorners' array.
            var (w, h) = PartOrientation.EffectiveMetres(def, part);
            // This guards the divisions by w and h below.
            if (w <= 0 || h <= 0)
            {
                return new Vec2D(x, y);
            }

            var u = x / w + 0.5;
            // x = -w/2 with y = h/2 gives u = 0, v = 0, which is corner 0 (TL).
            var v = 0.5 - y / h;
            return Bilinear(LocalCorners(def, part), u, v);
        }

        /// <summary>
        ///     Maps an authored-picture local point — centred on the part
        ///     with extents equal to its authored width and height — first
        ///     into the placed rectangle's own size, then through the
        ///     warped quad like <see cref="MapLocal" /> does.
        /// </summary>
        public static Vec2D PlacedLocal(PartDef def, GridPart part, Vec2D authored)
        {
            var (w, h) = PartOrientation.EffectiveMetres(def, part);
            // This scales from the authored size to the placed size: with def.Width 2 and w 4, x
            // doubles. A zero authored size leaves that axis unscaled.
            var x = authored.X * (def.Width > 0 ? w / def.Width : 1);
            var y = authored.Y * (def.Height > 0 ? h / def.Height : 1);
            return MapLocal(def, part, x, y);
        }

        /// <summary>
        ///     Plain bilinear interpolation between four corners ordered
        ///     top-left, top-right, bottom-right, bottom-left.
        /// </summary>
        public static Vec2D Bilinear(IReadOnlyList<Vec2D> corners, double u, double v)
        {
            var top = corners[0] + (corners[1] - corners[0]) * u;
            var bottom = corners[3] + (corners[2] - corners[3]) * u;
            // v = 0 lies on the TL–TR edge and v = 1 on the BL–BR edge.
            return top + (bottom - top) * v;
        }
    }
}
