using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts
{
    /// <summary>
    /// Along which stretches of each face a neighbour may attach. Derived from the part's collider hull and authored
    /// face spans, so nothing can drift out of step with its collider.
    /// </summary>
    public sealed class PartAttachReach
    {
        /// <summary>
        /// The fraction of the part's depth behind a face within which a collider edge still counts as lying on it.
        /// </summary>
        public const double EdgeToleranceFraction = 0.015;

        /// <summary>
        /// Stretches no wider than this are dropped, and gaps up to this width are bridged when
        /// merging.
        /// </summary>
        private const double MinStretchFraction = 1e-6;

        // A null side means the whole face; an empty one means none of it.
        private static readonly (double Lo, double Hi)[] Nowhere = Array.Empty<(double, double)>();
        /// <summary>
        /// Keyed by PartDef instance: an entry lives as long as its def. An equal but separate def
        /// is derived again.
        /// </summary>
        private static readonly ConditionalWeakTable<PartDef, PartAttachReach> Cache = new();

        /// <summary>
        /// Shared by every part with no limits. All entries are null, meaning every face is whole;
        /// it must never be written to.
        /// </summary>
        private static readonly (double Lo, double Hi)[][] WholeSides = new (double, double)[4][] { null, null, null, null };

        private readonly (double Lo, double Hi)[][] _sides;

        private PartAttachReach((double Lo, double Hi)[][] sides, bool colliderIsHull, bool isShell)
        {
            _sides = sides;
            ColliderIsHull = colliderIsHull;
            IsShell = isShell;
            // A closed face counts as limited, as does a partial one.
            for (int f = 0; f < 4; f++)
            {
                if (sides[f] != null) LimitsAnySide = true;
            }
        }

        /// <summary>
        /// Whether the reach came from the part's collider hull.
        /// </summary>
        public bool ColliderIsHull { get; }

        /// <summary>
        /// Whether the part is a fairing shell.
        /// </summary>
        public bool IsShell { get; }

        /// <summary>True if any face is limited at all.</summary>
        public bool LimitsAnySide { get; }

        /// <summary>
        /// The stretches of <paramref name="localFace"/> (0 = top, 1 = right, 2 = bottom, 3 = left) where a neighbour
        /// may attach. Null when the whole face is open, empty when none of it is.
        /// </summary>
        public (double Lo, double Hi)[] StretchesOf(int localFace) => _sides[localFace & 3];

        /// <summary>
        /// Whether a neighbour may attach anywhere along this face.
        /// </summary>
        public bool IsWhole(int localFace) => _sides[localFace & 3] == null;

        /// <summary>Whether no neighbour may attach along this face.</summary>
        public bool IsClosed(int localFace)
        {
            // & 3 wraps any index onto 0..3: 5 reads face 1, and -1 reads face 3.
            var s = _sides[localFace & 3];
            return s != null && s.Length == 0;
        }

        /// <summary>Computed once per part and cached; the inputs never change at runtime.</summary>
        public static PartAttachReach Of(PartDef def)
        {
            // Two threads may derive at once. GetValue keeps whichever result was stored first, so
            // every caller shares one instance.
            if (Cache.TryGetValue(def, out var cached)) return cached;
            var reach = Derive(def);
            return Cache.GetValue(def, _ => reach);
        }

        private static PartAttachReach Derive(PartDef def)
        {
            bool isShell = def.Category == PartCategory.Fairing;
            var hull = HullOf(def);
            // No hull and no authored spans means every face is whole.
            if (hull == null && !def.HasFaceSpans)
                return new PartAttachReach(WholeSides, colliderIsHull: false, isShell);

            var sides = new (double Lo, double Hi)[4][];
            bool anyOpen = false;
            // Without a hull the sides stay null, anyOpen stays false, and the clear below does
            // nothing.
            for (int face = 0; hull != null && face < 4; face++)
            {
                sides[face] = FromCollider(def, hull, face);
                // A whole face (null) and a partial face both count as open. Only an empty face
                // does not.
                anyOpen = anyOpen || !(sides[face] != null && sides[face].Length == 0);
            }
            // A collider that reaches no face at all should not close every face.
            if (!anyOpen)
                Array.Clear(sides);

            // Authored per-face bounds are geometry, independent of whether a collider hull exists.
            // They replace the collider-derived result.
            for (int face = 0; face < 4; face++)
            {
                // A face without an authored span keeps its collider result.
                var span = def.FaceSpanOf(face);
                if (span.HasValue)
                    sides[face] = FromAuthored(span.GetValueOrDefault(), def.FaceSideMetres(face));
            }
            // ColliderIsHull is true whenever a hull exists, even if every face was cleared or
            // overridden.
            return new PartAttachReach(sides, colliderIsHull: hull != null, isShell);
        }

        private static IReadOnlyList<PartColliderPolygon> HullOf(PartDef def)
        {
            var collider = def.Collider;
            // With no hull, a part relies on authored spans alone.
            if (collider == null || !collider.HasGeometry) return null;
            // A fairing's collider sets no limit.
            if (def.Category == PartCategory.Fairing) return null;
            return collider.Polygons;
        }

        /// <summary>
        /// The authored span as fractions of the face: null for the whole face, empty when the span leaves none.
        /// </summary>
        private static (double Lo, double Hi)[] FromAuthored(FaceSpan span, double sideMetres)
        {
            if (span.IsWhole) return null;
            if (span.IsNone) return Nowhere;
            var (lo, hi) = span.Fractions(sideMetres);
            // Equal or reversed fractions close the face.
            return hi > lo ? new[] { (lo, hi) } : Nowhere;
        }

        /// <summary>
        /// The stretches of <paramref name="face"/> touched by some collider edge. Null when they cover the whole
        /// face, so a part whose hull is a box reaches along its whole side; empty when no edge lies on the face.
        /// </summary>
        private static (double Lo, double Hi)[] FromCollider(
            PartDef def,
            IReadOnlyList<PartColliderPolygon> polygons,
            int face)
        {
            // Depth and Along take points relative to the part's centre, so the half extents bound
            // each face.
            double width = def.Width * 0.5;
            double height = def.Height * 0.5;
            // A top/bottom face runs along X; a left/right face runs along Y.
            bool horizontal = (face & 1) == 0;
            double faceLen = horizontal ? def.Width : def.Height;
            double normalLen = horizontal ? def.Height : def.Width;
            // A zero, negative or NaN size sets no limit.
            if (!(faceLen > 0) || !(normalLen > 0)) return null;
            // The tolerance is measured across the face. For a 2 m tall part, the top face accepts
            // edges up to 0.03 m inside it.
            double tol = EdgeToleranceFraction * normalLen;

            List<(double Lo, double Hi)> raw = null;
            for (int p = 0; p < polygons.Count; p++)
            {
                var points = polygons[p].Points;
                // Fewer than three points form no polygon.
                if (points.Count < 3) continue;
                for (int i = 0; i < points.Count; i++)
                {
                    var a = points[i];
                    // The modulo closes the polygon: the last point joins the first.
                    var b = points[(i + 1) % points.Count];
                    // Only edges lying on the face, within tolerance, reach along it.
                    if (Depth(a, face, width, height) > tol || Depth(b, face, width, height) > tol) continue;
                    double ta = Along(a, horizontal, width, height) / faceLen;
                    double tb = Along(b, horizontal, width, height) / faceLen;
                    // Clamping keeps an edge that overhangs a corner from reaching past the face.
                    double lo = Math.Clamp(Math.Min(ta, tb), 0.0, 1.0);
                    double hi = Math.Clamp(Math.Max(ta, tb), 0.0, 1.0);
                    if (hi - lo <= MinStretchFraction) continue; // a point on a corner carries no width
                    (raw ??= new List<(double, double)>()).Add((lo, hi));
                }
            }
            // No edge touches this face, so it is closed.
            if (raw == null) return Nowhere;

            // Sorting by Lo lets a single pass merge overlaps.
            raw.Sort((x, y) => x.Lo.CompareTo(y.Lo));
            var merged = new List<(double Lo, double Hi)>(raw.Count);
            foreach (var s in raw)
            {
                // Overlapping or near-touching stretches join: (0, 0.4) and (0.3, 0.7) become (0,
                // 0.7). A stretch inside the last one, such as (0.1, 0.2), changes nothing.
                if (merged.Count > 0 && s.Lo <= merged[merged.Count - 1].Hi + MinStretchFraction)
                {
                    if (s.Hi > merged[merged.Count - 1].Hi)
                        merged[merged.Count - 1] = (merged[merged.Count - 1].Lo, s.Hi);
                }
                else
                {
                    merged.Add(s);
                }
            }

            // A single stretch spanning the whole face, within tolerance, is no limit.
            if (merged.Count == 1 && merged[0].Lo <= EdgeToleranceFraction && merged[0].Hi >= 1.0 - EdgeToleranceFraction)
                return null;
            return merged.ToArray();
        }

        /// <summary>Signed distance of a point inward past its face (positive inside).</summary>
        private static double Depth(Vec2D p, int face, double halfW, double halfH) => (face & 3) switch
        {
            0 => halfH - p.Y,
            1 => halfW - p.X,
            2 => p.Y + halfH,
            _ => p.X + halfW,
        };

        /// <summary>Coordinate along the face, 0 to its length, on a horizontal (X) or vertical (Y) face.</summary>
        private static double Along(Vec2D p, bool horizontal, double halfW, double halfH)
            => horizontal ? p.X + halfW : p.Y + halfH;
    }
}
