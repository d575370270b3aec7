using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint {
    /// <summary>
    /// The "which instances overlap which" query: which placed parts physically intersect, leaving out pairs that
    /// are allowed to overlap. <see cref="Resolve"/> returns the memoized answer for a blueprint,
    /// <see cref="Compute"/> computes it directly, and the <c>ComputeMovedPreview</c> overloads answer the same
    /// question for a hypothetical move of some instances.
    ///
    /// Pairs that never report:
    ///   - either part allows part overlap;
    ///   - both parts are cluster engines;
    ///   - exactly one of the two parts is a fairing.
    /// </summary>
    public static class GridBlueprintOverlaps {
        /// <summary>
        /// Per-blueprint memo of the clip set produced by <see cref="Compute"/>.
        /// </summary>
        private static readonly BlueprintMemo<HashSet<string>> Cache = new BlueprintMemo<HashSet<string>>(Compute, false, false);

        /// <summary>
        /// Memoized per-blueprint clip set. Repeated reads of the same blueprint reuse one computation.
        /// </summary>
        public static HashSet<string> Resolve(GridBlueprint blueprint)
            => Cache.Get(blueprint);

        /// <summary>
        /// Instance ids of every part whose clipped contact with another part is not an allowed overlap.
        /// </summary>
        public static HashSet<string> Compute(GridBlueprint blueprint) {
            var hits = new HashSet<string>();
            var g = BlueprintContactGraph.Of(blueprint);
            for (var p = 0; p < g.Contacts.Count; p++) {
                var c = g.Contacts[p];
                if (!c.Clipped) {
                    continue;
                }

                var a = g.Parts[c.A];
                var b = g.Parts[c.B];
                // Parts without a definition are never reported, because the allowance rules
                // cannot be applied to them.
                if (a.Def != null && b.Def != null && !PairAllowsOverlap(a.Def, b.Def)) {
                    hits.Add(a.Part.InstanceId);
                    hits.Add(b.Part.InstanceId);
                }
            }

            return hits;
        }

        /// <summary>
        /// Instance ids whose placed part overlaps another while <paramref name="movedInstanceIds"/> is
        /// hypothetically displaced by (<paramref name="deltaX"/>, <paramref name="deltaY"/>) grid cells. Same rules as
        /// <see cref="Compute"/> (including mirror reflection for symmetry partners) with footprints recomputed for the
        /// hypothetical coordinates. Reuses <paramref name="hits"/> (caller's pooled set).
        /// </summary>
        public static void ComputeMovedPreview(GridBlueprint blueprint, HashSet<string> movedInstanceIds, HashSet<string> mirrorInstanceIds, int deltaX, int deltaY, HashSet<string> hits) {
            // The caller's pooled set may still hold the previous preview's ids.
            hits.Clear();
            var g = BlueprintContactGraph.Of(blueprint);
            for (var p = 0; p < g.Contacts.Count; p++) {
                var c = g.Contacts[p];
                if (!c.Clipped) {
                    continue;
                }

                var a = g.Parts[c.A];
                var b = g.Parts[c.B];
                // A recorded clip involving a moved part describes its old seat. The pair is
                // re-tested below at the hypothetical position instead.
                if (movedInstanceIds.Contains(a.Part.InstanceId) || movedInstanceIds.Contains(b.Part.InstanceId)) {
                    continue; // also moving — hypothetical below
                }

                if (a.Def != null && b.Def != null && !PairAllowsOverlap(a.Def, b.Def)) {
                    hits.Add(a.Part.InstanceId);
                    hits.Add(b.Part.InstanceId);
                }
            }

            for (var i = 0; i < g.Parts.Count; i++) {
                var a = g.Parts[i];
                if (a.Def == null || !movedInstanceIds.Contains(a.Part.InstanceId)) {
                    continue;
                }

                // Symmetry partners mirror only along X. Y is never negated, so a mirrored part
                // moves up or down together with its partner.
                var deltaXA = mirrorInstanceIds != null && mirrorInstanceIds.Contains(a.Part.InstanceId) ? -deltaX : deltaX;
                for (var j = 0; j < g.Parts.Count; j++) {
                    if (i == j) {
                        continue;
                    }

                    var b = g.Parts[j];
                    // Parts on different frames are never tested against each other, even if their
                    // footprints would coincide.
                    if (b.Def == null || a.Part.FrameId != b.Part.FrameId) {
                        continue;
                    }

                    var bIsMoving = movedInstanceIds.Contains(b.Part.InstanceId);
                    // When both parts move, the outer loop over moved parts already tested this
                    // pair at index j, so the pair is skipped here to count it once.
                    if (bIsMoving && j < i) {
                        continue; // both moving: count the pair once
                    }

                    // A stationary partner keeps a zero shift, so only the moved side is
                    // displaced.
                    var deltaXB = bIsMoving
                        ? (mirrorInstanceIds != null && mirrorInstanceIds.Contains(b.Part.InstanceId) ? -deltaX : deltaX)
                        : 0;
                    var deltaYA = deltaY;
                    var deltaYB = bIsMoving ? deltaY : 0;
                    // If either part has a real outline, both are tested as polygons. Only when
                    // neither has one does the whole-cell rectangle test apply.
                    if (a.Outline != null || b.Outline != null) {
                        var outlineA = PartFootprint.Translated(a.OutlineOrRect, deltaXA, deltaYA);
                        var outlineB = PartFootprint.Translated(b.OutlineOrRect, deltaXB, deltaYB);
                        if (PartFootprint.Overlaps(outlineA, outlineB) && !PairAllowsOverlap(a.Def, b.Def)
                            && BlueprintContactGraph.HullsOverlap(a, b, deltaXA, deltaYA, deltaXB, deltaYB)) {
                            hits.Add(a.Part.InstanceId);
                            hits.Add(b.Part.InstanceId);
                        }

                        continue;
                    }

                    if (RectanglesOverlap(a.Part.GridX + deltaXA, a.Part.GridY + deltaYA, a.Width, a.Height, b.Part.GridX + deltaXB, b.Part.GridY + deltaYB, b.Width, b.Height)
                        && !PairAllowsOverlap(a.Def, b.Def)
                        && BlueprintContactGraph.HullsOverlap(a, b, deltaXA, deltaYA, deltaXB, deltaYB)) {
                        hits.Add(a.Part.InstanceId);
                        hits.Add(b.Part.InstanceId);
                    }
                }
            }
        }

        /// <summary>
        /// Metre-based variant of the moved preview: the displacement is given in metres and converted into units of
        /// the 0.2 m grid step, so sub-cell moves are detected. Same contact pairs, moved-plays-both and
        /// mirror-reflection rules, and the same <see cref="PairAllowsOverlap"/> as the grid-cell overload.
        /// </summary>
        public static void ComputeMovedPreview(GridBlueprint blueprint, HashSet<string> movedInstanceIds, HashSet<string> mirrorInstanceIds, double deltaXMetres, double deltaYMetres, HashSet<string> hits) {
            hits.Clear();
            var g = BlueprintContactGraph.Of(blueprint);
            for (var p = 0; p < g.Contacts.Count; p++) {
                var c = g.Contacts[p];
                if (!c.Clipped) {
                    continue;
                }

                var a = g.Parts[c.A];
                var b = g.Parts[c.B];
                if (movedInstanceIds.Contains(a.Part.InstanceId) || movedInstanceIds.Contains(b.Part.InstanceId)) {
                    continue; // re-derived below against its hypothetical seat
                }

                if (a.Def != null && b.Def != null && !PairAllowsOverlap(a.Def, b.Def)) {
                    hits.Add(a.Part.InstanceId);
                    hits.Add(b.Part.InstanceId);
                }
            }

            // Metres become fractional grid cells. For example, 0.5 m is 2.5 cells and -0.3 m is
            // -1.5 cells, so moves smaller than a cell still change the result.
            const double step = 0.2;
            var dx = deltaXMetres / step;
            var dy = deltaYMetres / step;
            var count = g.Parts.Count;

            // Per-thread scratch reused across calls: per-part moved flags and shifts, plus outlines and bounds
            // computed at most once per part for the walked graph.
            var ws = MetreWorkspace ?? (MetreWorkspace = new PreviewWorkspace());
            // Prepare must run before OutlineOf or BoundsOf, because it invalidates caches left
            // over from another graph.
            ws.Prepare(g, count);
            var moved = ws.Moved;
            var shiftX = ws.ShiftX;
            var shiftY = ws.ShiftY;
            for (var i = 0; i < count; i++) {
                // Each entry is reset because the workspace arrays are reused across calls.
                // Without the reset, flags from an earlier preview would leak into this one.
                moved[i] = false;
                shiftX[i] = 0.0;
                shiftY[i] = 0.0;
                var pi = g.Parts[i];
                if (pi.Def == null) {
                    continue;
                }

                var idx = pi.Part.InstanceId;
                if (movedInstanceIds.Contains(idx)) {
                    moved[i] = true;
                    // A mirror partner gets the negated X shift, so a 2.5-cell move becomes -2.5
                    // cells for that partner.
                    shiftX[i] = mirrorInstanceIds != null && mirrorInstanceIds.Contains(idx) ? -dx : dx;
                    shiftY[i] = dy;
                }
            }

            for (var i = 0; i < count; i++) {
                if (!moved[i]) {
                    continue;
                }

                var a = g.Parts[i];
                for (var j = 0; j < count; j++) {
                    if (i == j) {
                        continue;
                    }

                    var b = g.Parts[j];
                    if (b.Def == null || a.Part.FrameId != b.Part.FrameId) {
                        continue;
                    }

                    // Both-moving pairs count once.
                    if (moved[j] && j < i) {
                        continue;
                    }

                    // The allowance does not depend on position, so it is checked before any
                    // geometry is computed.
                    if (PairAllowsOverlap(a.Def, b.Def)) {
                        continue;
                    }

                    // Axis-aligned gate first: a pair whose shifted bounds are disjoint is skipped without
                    // materialising any outline.
                    var (loX, loY, hiX, hiY) = ws.BoundsOf(g, i);
                    var (jLoX, jLoY, jHiX, jHiY) = ws.BoundsOf(g, j);
                    const double aabbEps = 1e-4;
                    // The 1e-4 margin treats bounds that only touch, or come within 1e-4 cells, as
                    // disjoint. For example, a shifted left edge at 3.0 against a right edge at
                    // 3.00005 gives 3.0 >= 2.99995, so the pair is skipped before the outline
                    // test.
                    if (loX + shiftX[i] >= jHiX + shiftX[j] - aabbEps || jLoX + shiftX[j] >= hiX + shiftX[i] - aabbEps
                        || loY + shiftY[i] >= jHiY + shiftY[j] - aabbEps || jLoY + shiftY[j] >= hiY + shiftY[i] - aabbEps) {
                        continue;
                    }

                    // Slots 0 and 1 keep the two translated outlines in separate buffers. A shared
                    // slot would let the second translation overwrite the first before Overlaps
                    // reads them.
                    if (PartFootprint.Overlaps(ws.Shifted(0, ws.OutlineOf(g, i), shiftX[i], shiftY[i]), ws.Shifted(1, ws.OutlineOf(g, j), shiftX[j], shiftY[j]))
                        && BlueprintContactGraph.HullsOverlap(a, b, shiftX[i], shiftY[i], shiftX[j], shiftY[j])) {
                        hits.Add(a.Part.InstanceId);
                        hits.Add(b.Part.InstanceId);
                    }
                }
            }
        }

        /// <summary>
        /// Grid-cell rectangle overlap (edge-sharing is not an overlap). Integer maths: spans are whole cells.
        /// </summary>
        private static bool RectanglesOverlap(long ax, long ay, long aw, long ah, long bx, long by, long bw, long bh)
            => ax < bx + bw && bx < ax + aw && ay < by + bh && by < ay + ah;

        /// <summary>
        /// Overlaps that are not reported: either part allowing part overlap, two cluster engines, or a pair in
        /// which exactly one part is a fairing.
        /// </summary>
        public static bool PairAllowsOverlap(PartDef a, PartDef b) {
            // A single permissive part exempts every pair it belongs to.
            if (a.AllowsPartOverlap || b.AllowsPartOverlap) {
                return true;
            }

            if (EnginesCluster(a, b)) {
                return true;
            }

            var aIsFairing = a.Category == PartCategory.Fairing;
            var bIsFairing = b.Category == PartCategory.Fairing;
            // Two fairings, or two non-fairings, fall through and are reported. Only a mixed pair
            // is exempt.
            return aIsFairing != bIsFairing;
        }

        /// <summary>More than one engine bell is the intended cluster, not a collision.</summary>
        public static bool EnginesCluster(PartDef a, PartDef b)
            => IsClusterEngine(a) && IsClusterEngine(b);

        /// <summary>True when the pair's overlap is reported as a clip: it is not allowed, or it is an engine cluster.</summary>
        public static bool ReportsAsClip(PartDef a, PartDef b)
            => !PairAllowsOverlap(a, b) || EnginesCluster(a, b);

        /// <summary>
        /// A cluster engine is a propulsion part with no tank and no launch-escape role that is
        /// neither a propeller nor a separator. Only pairs of such parts are exempt as a cluster.
        /// </summary>
        private static bool IsClusterEngine(PartDef def)
            => def.Category == PartCategory.Propulsion && def.Tank == null
                && def.LaunchEscape == null && !def.IsPropeller && !def.ActsAsSeparator;

        /// <summary>
        /// The per-thread workspace behind <see cref="ComputeMovedPreview(GridBlueprint, HashSet{string}, HashSet{string}, double, double, HashSet{string})"/>.
        /// </summary>
        [ThreadStatic]
        private static PreviewWorkspace MetreWorkspace;

        /// <summary>
        /// Per-part preview scratch for one graph: each part's outline and bounds are materialised at most once
        /// however many pairs consume them. Re-keyed by graph identity; the recorded graph is held as a weak
        /// reference so the workspace does not keep a blueprint alive.
        /// </summary>
        private sealed class PreviewWorkspace {
            private const int MaxOutlineVertices = 64;
            private System.WeakReference<BlueprintContactGraph> _graph;
            private Vec2D[][] _outlines = Array.Empty<Vec2D[]>();
            private (double LoX, double LoY, double HiX, double HiY)[] _bounds = Array.Empty<(double, double, double, double)>();
            private bool[] _boundsReady = Array.Empty<bool>();
            // Two independent scratch sets, one per pair side, so both translated footprints can be live in the
            // same Overlaps call.
            private readonly Vec2D[][][] _scratch = { new Vec2D[MaxOutlineVertices + 1][], new Vec2D[MaxOutlineVertices + 1][] };
            public bool[] Moved = Array.Empty<bool>();
            public double[] ShiftX = Array.Empty<double>();
            public double[] ShiftY = Array.Empty<double>();

            public void Prepare(BlueprintContactGraph graph, int count) {
                if (Moved.Length < count) {
                    Moved = new bool[count];
                    ShiftX = new double[count];
                    ShiftY = new double[count];
                }

                // Cached outlines and bounds belong to one graph. They are dropped when the
                // recorded graph was collected, is a different instance, or the arrays are too
                // short for this graph.
                if (_graph == null || !_graph.TryGetTarget(out var recorded) || !ReferenceEquals(recorded, graph) || _outlines.Length < count) {
                    if (_outlines.Length < count) {
                        _outlines = new Vec2D[count][];
                        _bounds = new (double, double, double, double)[count];
                        _boundsReady = new bool[count];
                    } else {
                        // Only the first count entries are reset, and entries past count are never
                        // read. _bounds is not cleared because _boundsReady decides whether an
                        // entry is read.
                        Array.Clear(_outlines, 0, count);
                        Array.Clear(_boundsReady, 0, count);
                    }

                    if (_graph == null) {
                        _graph = new System.WeakReference<BlueprintContactGraph>(graph);
                    } else {
                        _graph.SetTarget(graph);
                    }
                }
            }

            /// <summary>
            /// The part's outline array is cached by reference and never modified. Translations are
            /// written to the scratch buffers instead.
            /// </summary>
            public Vec2D[] OutlineOf(BlueprintContactGraph graph, int index)
                => _outlines[index] ??= graph.Parts[index].OutlineOrRect;

            public (double LoX, double LoY, double HiX, double HiY) BoundsOf(BlueprintContactGraph graph, int index) {
                if (!_boundsReady[index]) {
                    _bounds[index] = PartFootprint.Bounds(OutlineOf(graph, index));
                    _boundsReady[index] = true;
                }

                return _bounds[index];
            }

            public Vec2D[] Shifted(int slot, Vec2D[] outline, double dx, double dy) {
                // Outlines longer than 64 vertices have no scratch buffer, so they fall back to a
                // freshly allocated translated copy.
                if (outline.Length > MaxOutlineVertices) {
                    return PartFootprint.Translated(outline, dx, dy);
                }

                // Buffers are indexed by vertex count, so each one has exactly the outline's
                // length and Overlaps sees no stale trailing vertices. The returned array stays
                // valid only until the next call with the same slot and length.
                var scratch = _scratch[slot][outline.Length] ??= new Vec2D[outline.Length];
                for (var k = 0; k < scratch.Length; k++) {
                    scratch[k] = new Vec2D(outline[k].X + dx, outline[k].Y + dy);
                }

                return scratch;
            }
        }
    }
}
