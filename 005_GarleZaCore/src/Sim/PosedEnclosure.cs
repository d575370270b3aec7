using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;


public static class PosedEnclosure
{
    private sealed class Entry
    {
        public GridBlueprint? Blueprint;
        public bool RestFastPath;
        public int Generation = -1;
        public int JointVersion = -1;
        public readonly Dictionary<string, string?> EnclosingByPartId = new();
        public SegmentTransform[] SegmentToBody = Array.Empty<SegmentTransform>();
        public readonly List<Shell> Shells = new();
        public readonly List<int> ShellSegments = new();
        public readonly List<FairingHalves.ShellRect> ShellRectScratch = new();
    }

    /// <summary>
    /// Coordinates are metres in the shell's own segment frame. Sideways shells also take part in
    /// the transposed sweep.
    /// </summary>
    private readonly record struct Shell(
        int Segment, string InstanceId, bool IsCargoBay,
        double X0, double Y0, double X1, double Y1, bool Sideways);

    internal readonly struct Quad
    {
        public readonly double X0, Y0, X1, Y1, X2, Y2, X3, Y3;

        public Quad(double x0, double y0, double x1, double y1,
                    double x2, double y2, double x3, double y3)
        {
            X0 = x0; Y0 = y0; X1 = x1; Y1 = y1;
            X2 = x2; Y2 = y2; X3 = x3; Y3 = y3;
        }

        /// <summary>
        /// Consecutive vertices must be the rectangle's edges, because ClippedXExtent walks
        /// X0→X1→X2→X3→X0.
        /// </summary>
        public static Quad Rect(double x0, double y0, double x1, double y1)
            => new(x0, y0, x1, y0, x1, y1, x0, y1);

        /// <summary>
        /// Vertex order is kept, so the edges remain the perimeter.
        /// </summary>
        public Quad Transposed => new(Y0, X0, Y1, X1, Y2, X2, Y3, X3);
        public double MinY => Math.Min(Math.Min(Y0, Y1), Math.Min(Y2, Y3));
        public double MaxY => Math.Max(Math.Max(Y0, Y1), Math.Max(Y2, Y3));

        /// <summary>Horizontal extent of this quad over the y band [lo, hi]:
        /// min/max abscissa of (quad ∩ band). Every feature point is a vertex
        /// inside the band or a crossing of a band line with an edge.</summary>
        public (double MinX, double MaxX) ClippedXExtent(double lo, double hi)
        {
            var minX = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            void Vertex(double x, double y)
            {
                if (y >= lo && y <= hi) Take(x);
            }
            void Edge(double ax, double ay, double bx, double by)
            {
                CrossAt(lo, ax, ay, bx, by);
                CrossAt(hi, ax, ay, bx, by);
            }
            void CrossAt(double y, double ax, double ay, double bx, double by)
            {
                // Both ends on the same side means no crossing. An endpoint lying exactly on the
                // line is picked up by Vertex instead.
                if ((ay < y) == (by < y)) return;
                double dyAb = by - ay;
                if (Math.Abs(dyAb) < 1e-12) return;
                Take(ax + (bx - ax) * (y - ay) / dyAb);
            }
            void Take(double x)
            {
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
            }

            Vertex(X0, Y0); Vertex(X1, Y1); Vertex(X2, Y2); Vertex(X3, Y3);
            Edge(X0, Y0, X1, Y1);
            Edge(X1, Y1, X2, Y2);
            Edge(X2, Y2, X3, Y3);
            Edge(X3, Y3, X0, Y0);

            // A quad that misses the band yields (0, 0), which passes the leak test only when 0
            // lies within the shell's span widened by slack.
            if (double.IsPositiveInfinity(minX)) return (0, 0);
            return (minX, maxX);
        }
    }

    private static readonly ConditionalWeakTable<VesselState, Entry> Cache = new();
    /// <summary>
    /// 5 cm applies to parts tested against another segment's shells. RestSlackM (0.02 mm) applies
    /// within the part's own segment.
    /// </summary>
    private const double SlackM = 0.05;
    private const double RestSlackM = 2e-5;

    /// <summary>
    /// The animated counterpart of
    /// <see cref="FairingEnclosure.EnclosingFairingIds(GridBlueprint)"/>: a
    /// part's fairing half-mates under the LIVE joint pose, recomputed as the
    /// rocket folds. For a rocket without joint links it is the rest map
    /// verbatim (zero recompute).
    /// </summary>
    public static IReadOnlyDictionary<string, string?> EnclosingFairingIds(
        GridBlueprint blueprint, VesselState state)
    {
        var entry = Resolve(blueprint, state);
        // On the fast path the entry's own map stays empty, so the rest map is returned instead.
        return entry.RestFastPath ? FairingEnclosure.EnclosingFairingIds(blueprint) : entry.EnclosingByPartId;
    }

    /// <summary>
    /// A part's enclosing fairing under the live pose — one state-cache fetch
    /// and a dictionary lookup per call. Equivalent to
    /// <see cref="EnclosingFairingIds(GridBlueprint, VesselState)"/>[id].
    /// </summary>
    public static string? EnclosingFairingId(
        GridBlueprint blueprint, VesselState state, string instanceId)
        => EnclosingFairingIds(blueprint, state).TryGetValue(instanceId, out var id) ? id : null;

    private static Entry Resolve(GridBlueprint blueprint, VesselState state)
    {
        // The table holds the entry only as long as the VesselState itself is alive.
        var entry = Cache.GetValue(state, static _ => new Entry());
        int generation = PartCatalog.Generation;
        int jointVersion = state.JointAngle.Version;
        // The blueprint is compared by reference, so an equal but distinct instance forces a
        // rebuild. The rest fast path ignores the joint version because its answer does not depend
        // on pose.
        if (ReferenceEquals(entry.Blueprint, blueprint) && entry.Generation == generation
            && (entry.RestFastPath || entry.JointVersion == jointVersion)) return entry;
        Rebuild(entry, blueprint, state, generation, jointVersion);
        return entry;
    }

    private static void Rebuild(Entry entry, GridBlueprint blueprint, VesselState state,
        int generation, int jointVersion)
    {
        entry.Blueprint = blueprint;
        entry.Generation = generation;
        entry.JointVersion = jointVersion;
        entry.EnclosingByPartId.Clear();
        entry.Shells.Clear();
        entry.ShellSegments.Clear();

        var assembly = AssemblyCompiler.Compile(blueprint);
        if (assembly.Links.Count == 0)
        {
            entry.RestFastPath = true;
            return;
        }

        entry.RestFastPath = false;
        ComposeSegmentTransforms(entry, assembly, state);
        CollectShells(entry, assembly, FairingVisualTaperResolver.Resolve(blueprint));
        // With no shells the map stays empty and every part looks up as null.
        if (entry.Shells.Count == 0) return;
        SweepParts(entry, assembly);
    }

    /// <summary>
    /// compose[s] = poseToDraw ∘ (segment→assembly-root) — the animated body.
    /// </summary>
    private static void ComposeSegmentTransforms(Entry entry, Assembly assembly, VesselState state)
    {
        // The existing array is reused while the segment count is unchanged.
        if (entry.SegmentToBody.Length != assembly.Segments.Count)
            entry.SegmentToBody = new SegmentTransform[assembly.Segments.Count];
        AssemblyPose.ComputeInto(assembly, state.JointAngle, entry.SegmentToBody);
    }

    /// <summary>
    /// Every fairing half-shell in every segment, as a metres rectangle.
    /// Cargo-bay walls are tagged so a part enclosed by two rims prefers the
    /// bay over a receiving cap.
    /// </summary>
    private static void CollectShells(Entry entry, Assembly assembly,
        IReadOnlyDictionary<string, TankTaper>? tapers)
    {
        // Grid cells are 0.2 m, so a rect spanning cells 2..5 becomes 0.4..1.0 m. This must match
        // the same factor in SweepParts.
        const double cellM = 0.2;
        for (int s = 0; s < assembly.Segments.Count; s++)
        {
            var g = assembly.Segments[s];
            // The scratch list is reused for every segment. Its contents are copied into Shells
            // before the next Clear.
            var rects = entry.ShellRectScratch;
            rects.Clear();
            FairingHalves.CollectShellRects(g.Parts, rects, tapers);
            for (int r = 0; r < rects.Count; r++)
            {
                var w = rects[r];
                var c = w.Rect;
                entry.Shells.Add(new Shell(s, w.Wall.InstanceId, w.IsCargoBay,
                    c.X0 * cellM, c.Y0 * cellM, c.X1 * cellM, c.Y1 * cellM, w.Sideways));
                // Indices are added in ascending order without duplicates.
                if (!entry.ShellSegments.Contains(s)) entry.ShellSegments.Add(s);
            }
        }
    }

    /// <summary>
    /// For each part that is neither a fairing nor drawn above fairings:
    /// test it against every segment that owns a shell, under each segment's
    /// CURRENT posed placement. In-group the part's rectangle is swept with
    /// only a rest-precision slack; off-axis its transformed footprint gets
    /// the 5 cm slack. Multiple containing shells of one segment: the first
    /// cargo bay wins, else the first shell — the same preference as the
    /// structural containment tie-break.
    /// </summary>
    private static void SweepParts(Entry entry, Assembly assembly)
    {
        const double cellM = 0.2;
        for (int s = 0; s < assembly.Segments.Count; s++)
        {
            var g = assembly.Segments[s];
            (double, double) bbox = GridBlueprintPhysics.Of(g).BboxCentre; // segment-local
            for (int i = 0; i < g.Parts.Count; i++)
            {
                var part = g.Parts[i];
                var def = PartCatalog.Resolve(part);
                // Unresolved parts, fairings and parts drawn above fairings get no map entry, so a
                // lookup for them yields null.
                if (def is null || def.Category == PartCategory.Fairing || part.AboveFairings) continue;
                var cell = FairingHalves.RectOf(part, def);
                double x0 = cell.X0 * cellM, y0 = cell.Y0 * cellM,
                       x1 = cell.X1 * cellM, y1 = cell.Y1 * cellM;
                SweepOnePart(entry, assembly, s, bbox, part.InstanceId, x0, y0, x1, y1);
            }
        }
    }

    private static void SweepOnePart(Entry entry, Assembly assembly, int partSegment, (double, double) partSegmentBbox,
        string instanceId, double x0, double y0, double x1, double y1)
    {
        // The first shell-owning segment, in ascending index order, that encloses the part wins.
        // The part's own segment is not tried first.
        for (int t = 0; t < entry.ShellSegments.Count; t++)
        {
            int segment = entry.ShellSegments[t];
            Quad upright;
            double slack;
            if (segment == partSegment)
            {
                // In-group: near-exact containment — only a rest-precision slack.
                upright = Quad.Rect(x0, y0, x1, y1);
                slack = RestSlackM;
            }
            else
            {
                // Off-axis: transform the part's footprint into this shell's
                // group, with 5 cm slack on all four sides.
                upright = TransformQuad(entry, assembly, partSegment, partSegmentBbox, segment, x0, y0, x1, y1);
                slack = SlackM;
            }

            // The transposed pass runs only if the upright pass fails. It swaps x and y so that
            // sideways shells are swept along x.
            if (Sweep(entry, segment, upright, slack, transposed: false, out var enclosing)
                || Sweep(entry, segment, upright.Transposed, slack, transposed: true, out enclosing))
            {
                entry.EnclosingByPartId[instanceId] = enclosing;
                return;
            }
        }
    }

    /// <summary>
    /// Sweeps the quad upward along y through the segment's shells: each
    /// shell whose floor is within slack of the covered height, and whose
    /// wall span contains the quad's clipped extent over the shell's band
    /// (widened by slack), raises the covered height to its top. A quad
    /// covered up to <c>hi - min(slack, height*0.5)</c> counts as enclosed.
    /// The transposed pass only considers sideways shells.
    /// </summary>
    private static bool Sweep(Entry entry, int segment, Quad q, double slack, bool transposed,
        out string? enclosing)
    {
        double lo = q.MinY, hi = q.MaxY;
        double currentLo = lo;
        enclosing = null;
        bool winnerIsBay = false;
        bool covered = true;
        // Example: a 0.4 m tall quad with 0.05 m slack must be covered to hi - 0.05; a 0.06 m quad
        // only to hi - 0.03, so the target never drops below the quad's mid-height. A zero-height
        // quad skips the loop and fails, because no shell was recorded.
        double target = hi - Math.Min(slack, (hi - lo) * 0.5);
        // Every pass that makes progress strictly raises currentLo to some shell's top, and each
        // shell can raise it only once, so the loop ends after at most one pass per shell plus a
        // final pass with no progress.
        while (currentLo < target && covered)
        {
            covered = false;
            for (int i = 0; i < entry.Shells.Count; i++)
            {
                var cap = entry.Shells[i];
                if (cap.Segment != segment) continue;
                if (transposed && !cap.Sideways) continue;
                double capLo, capHi, capFloor, capTop;
                if (!transposed)
                {
                    capLo = cap.X0; capHi = cap.X1; capFloor = cap.Y0; capTop = cap.Y1;
                }
                else
                {
                    capLo = cap.Y0; capHi = cap.Y1; capFloor = cap.X0; capTop = cap.X1;
                }
                // A shell whose floor is more than slack above the covered height leaves an
                // uncovered gap, so it cannot continue the chain yet. A later pass may reach it.
                if (capFloor > currentLo + slack) continue;  // a ledge between layers
                if (capTop <= lo) continue;                  // wholly below the quad
                // The overlap is evaluated on the quad's extent clipped to the
                // band this shell spans within the quad's height.
                double bandLo = capFloor > lo ? capFloor : lo;
                double bandHi = capTop < hi ? capTop : hi;
                if (bandHi < bandLo) continue;
                var (qMin, qMax) = q.ClippedXExtent(bandLo, bandHi);
                if (qMin < capLo - slack || qMax > capHi + slack) continue;  // leaks either way
                // A cargo bay replaces an earlier non-bay winner, but never the reverse. Among
                // equals, the first shell in list order (segment, then rect order) stays.
                if (enclosing is null || (cap.IsCargoBay && !winnerIsBay))
                {
                    enclosing = cap.InstanceId;
                    winnerIsBay = cap.IsCargoBay;
                }
                if (capTop > currentLo) { currentLo = capTop; covered = true; }
            }
        }
        // Reaching the target is not enough. At least one shell must have matched.
        if (currentLo >= target && enclosing is not null) return true;
        enclosing = null;
        return false;
    }

    /// <summary>
    /// Rigidly transform a part's footprint (metres) from its own segment
    /// into <paramref name="toSegment"/>'s group via the two cached posed
    /// transforms: local→posed through the source segment, then posed→local
    /// through the target segment, each relative to its bounding-box centre.
    /// </summary>
    private static Quad TransformQuad(Entry entry, Assembly assembly,
        int fromSegment, (double, double) fromBbox, int toSegment,
        double x0, double y0, double x1, double y1)
    {
        var from = entry.SegmentToBody[fromSegment];
        var to = entry.SegmentToBody[toSegment];
        (double, double) toBbox = GridBlueprintPhysics.Of(assembly.Segments[toSegment]).BboxCentre;
        (double X, double Y) Tx(double gx, double gy)
        {
            // Coordinates are taken relative to the source bounding-box centre with y flipped. The
            // return line applies the inverse for the target segment.
            var p = new Vec2D(gx - fromBbox.Item1, -(gy - fromBbox.Item2));
            var posed = from.Apply(p);
            var local = to.Unapply(posed);
            return (local.X + toBbox.Item1, toBbox.Item2 - local.Y);
        }
        // The corners go around the perimeter in the same order as Quad.Rect. Under a rotation the
        // result is no longer axis-aligned.
        var a = Tx(x0, y0); var b = Tx(x1, y0); var c = Tx(x1, y1); var d = Tx(x0, y1);
        return new Quad(a.X, a.Y, b.X, b.Y, c.X, c.Y, d.X, d.Y);
    }
}
