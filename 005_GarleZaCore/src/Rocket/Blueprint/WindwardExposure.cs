/*
 * Projects every aerodynamic polygon of a blueprint into a flow frame and cuts each polygon edge
 * into pieces. In that frame, along is the component on the normalised flow direction and perp is
 * the component on that direction turned +90°. Each piece is marked non-candidate, or
 * stream-facing and either exposed or shadowed by active polygon edges lying at a greater along
 * coordinate. Compute keeps one cached result per blueprint bucket and overrides reference,
 * checked against the 4096-bin direction and the overrides' Version; ComputeReusable instead
 * refills a caller-owned Workspace that EnsureWorkspace rebuilds when the blueprint, catalog
 * generation or overrides change. Both paths use MarkInteriorEdges to set aside zero-thickness
 * seams between polygons of one part, then AddEdge, AddOpenEdge and ClipCandidateEdge to merge
 * shadow intervals along perp. The workspace path adds an occluder index at 16 or more polygons
 * and per-edge witnesses that remember the last fully covering face.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;

using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// The physical windward boundary of each surface part for an exact windward free-molecular
/// stream. This is geometry only: no thickness, pressure, or coefficient enters here.
/// </summary>
public static class WindwardExposure
{
    /// <summary>Per part: the ordered boundary cut into windward and shadowed edges.</summary>
    public sealed class Result
    {
        /// <summary>
        /// Parts are in first-seen order of part id over the polygons; in the workspace path the
        /// same ExposedPart objects are refilled every frame.
        /// </summary>
        public IReadOnlyList<ExposedPart> Parts { get; }

        /// <summary>
        /// Rocket-local unit vector of increasing along-stream coordinate.
        /// </summary>
        public double VHatX { get; private set; }

        /// <summary>
        /// Rocket-local unit vector of increasing along-stream coordinate.
        /// </summary>
        public double VHatY { get; private set; }

        /// <summary>
        /// Rocket-local unit vector of increasing perpendicular coordinate.
        /// </summary>
        public double PHatX { get; private set; }

        /// <summary>
        /// Rocket-local unit vector of increasing perpendicular coordinate.
        /// </summary>
        public double PHatY { get; private set; }

        /// <summary>
        /// Axes are stored as given; every construction here passes a unit flow vector and its +90°
        /// turn, pHat = (−vHatY, vHatX), which FlowToRocket relies on to invert the projection.
        /// </summary>
        public Result(
            IReadOnlyList<ExposedPart> parts, double vHatX, double vHatY, double pHatX, double pHatY)
        {
            Parts = parts;
            VHatX = vHatX;
            VHatY = vHatY;
            PHatX = pHatX;
            PHatY = pHatY;
        }

        /// <summary>
        /// Used by the workspace path to refresh the axes of its retained Result once a frame's
        /// edges are rebuilt.
        /// </summary>
        internal void SetAxes(double vHatX, double vHatY, double pHatX, double pHatY)
        {
            VHatX = vHatX;
            VHatY = vHatY;
            PHatX = pHatX;
            PHatY = pHatY;
        }

        /// <summary>
        /// Inverts the flow projection: because vHat and pHat are orthonormal, a rocket point p
        /// maps to (p·vHat, p·pHat) and back to along·vHat + perp·pHat. With the Empty axes (1,0)
        /// and (0,1) this is the identity.
        /// </summary>
        public Vec2D FlowToRocket(double along, double perp) => new(
            along * VHatX + perp * PHatX, along * VHatY + perp * PHatY);

        /// <summary>
        /// Shared result for a near-zero flow vector or a blueprint with no usable polygon; it has
        /// no parts and identity axes.
        /// </summary>
        public static readonly Result Empty = new(Array.Empty<ExposedPart>(), 1, 0, 0, 1);
    }

    /// <summary>One installed surface part and its boundary edges in the flow frame.</summary>
    public sealed class ExposedPart
    {
        public string PartId { get; }
        /// <summary>
        /// Bounds of the part's active polygons in flow coordinates; in a workspace frame a part
        /// with no active polygon reports the zero box.
        /// </summary>
        public double AlongMin { get; private set; }
        public double AlongMax { get; private set; }
        public double PerpMin { get; private set; }
        public double PerpMax { get; private set; }
        /// <summary>
        /// This is the same list the workspace's PartEdgeAccumulator fills, so it is cleared and
        /// refilled on the next workspace frame.
        /// </summary>
        public IReadOnlyList<ExposedEdge> Edges => MutableEdges;

        internal List<ExposedEdge> MutableEdges { get; }

        public ExposedPart(
            string partId, double alongMin, double alongMax, double perpMin, double perpMax,
            List<ExposedEdge> edges)
        {
            PartId = partId;
            AlongMin = alongMin;
            AlongMax = alongMax;
            PerpMin = perpMin;
            PerpMax = perpMax;
            // The list is kept by reference, not copied.
            MutableEdges = edges;
        }

        internal void SetBounds(double alongMin, double alongMax, double perpMin, double perpMax)
        {
            AlongMin = alongMin;
            AlongMax = alongMax;
            PerpMin = perpMin;
            PerpMax = perpMax;
        }

        /// <summary>Total perpendicular extent of exposed boundary edges.</summary>
        public double ExposedFrontalWidth
        {
            get
            {
                // Sums the perp extent |B.Y − A.Y| of exposed edges only; shadowed and
                // non-candidate edges add nothing. An exposed edge from (0,0) to (1,2) contributes
                // 2 whatever its along span.
                double width = 0;
                for (int i = 0; i < MutableEdges.Count; i++)
                {
                    ExposedEdge edge = MutableEdges[i];
                    if (edge.Exposed) width += Math.Abs(edge.B.Y - edge.A.Y);
                }
                return width;
            }
        }

        /// <summary>Length-weighted centroid of exposed frontal boundary edges.</summary>
        public Vec2D? ExposedSilhouetteCentroidFlow
        {
            get
            {
                // Each exposed edge's midpoint is weighted by its perp extent |B.Y − A.Y|, not its
                // full length. Example: exposed edges (0,0)–(1,2) and (3,2)–(3,3) have weights 2
                // and 1 and midpoints (0.5,1) and (3,2.5), giving (4/3, 1.5).
                double weightedAlong = 0, weightedPerp = 0, length = 0;
                for (int i = 0; i < MutableEdges.Count; i++)
                {
                    ExposedEdge edge = MutableEdges[i];
                    if (!edge.Exposed) continue;
                    double edgeLength = Math.Abs(edge.B.Y - edge.A.Y);
                    if (edgeLength <= 0) continue;
                    weightedAlong += edgeLength * (edge.A.X + edge.B.X) * 0.5;
                    weightedPerp += edgeLength * (edge.A.Y + edge.B.Y) * 0.5;
                    length += edgeLength;
                }
                // Null when no exposed edge has a positive perp extent, so callers must handle a
                // part with nothing exposed.
                return length <= 0 ? null : new Vec2D(weightedAlong / length, weightedPerp / length);
            }
        }
    }

    /// <summary>
    /// One boundary edge in flow coordinates.
    /// </summary>
    public readonly struct ExposedEdge(Vec2D a, Vec2D b, bool candidate, bool exposed)
    {
        /// <summary>
        /// A and B are (along, perp) flow coordinates in the polygon's traversal order; every edge
        /// built here sets Exposed only together with Candidate.
        /// </summary>
        public readonly Vec2D A = a, B = b;

        /// <summary>The edge faces the stream; it is geometrically eligible for the leading surface.</summary>
        public readonly bool Candidate = candidate;

        /// <summary>The edge is windward and no other surface shadows it.</summary>
        public readonly bool Exposed = exposed;
    }

    /// <summary>
    /// Stands in for a null overrides reference as a dictionary key, since ConcurrentDictionary
    /// keys cannot be null.
    /// </summary>
    private static readonly object NullOverridesKey = new();

    /// <summary>
    /// One dictionary per blueprint, keyed by overrides reference identity; each key holds a single
    /// CacheEntry, so asking for another direction bin replaces it.
    /// </summary>
    private static readonly BlueprintMemo<ConcurrentDictionary<object, CacheEntry>> Cache =
        new(_ => new ConcurrentDictionary<object, CacheEntry>(
            ReferenceEqualityComparer.Instance));

    /// <summary>
    /// Seam arrays per polygon list, matched by reference; ConditionalWeakTable drops an entry once
    /// its list is no longer reachable.
    /// </summary>
    private static readonly ConditionalWeakTable<
        IReadOnlyList<BlueprintCollisionGeometry.LocalPolygon>, double[][][]> SeamCache = new();

    /// <summary>
    /// QAngle is the direction bin and OverridesVersion the overrides' Version at compute time, or
    /// −1 for null overrides.
    /// </summary>
    private sealed record CacheEntry(int QAngle, int OverridesVersion, Result Value);

    private const int AngleBins = 4096;
    /// <summary>
    /// Converts radians to bins: one bin spans 2π/4096 rad, about 0.088°.
    /// </summary>
    private const double AngleQuantum = AngleBins / (2 * Math.PI);

    // Below this many polygons a linear scan is used instead of the occluder index.
    private const int MinimumIndexedPolygons = 16;
    /// <summary>
    /// An edge is a candidate only when its perp rise exceeds 1% of its length, so edges within
    /// about 0.57° of the flow axis, or running the other way in perp, are never candidates.
    /// </summary>
    private const double EdgeFacingTolerance = 0.01;
    /// <summary>
    /// Distance in metres within which FindSeams treats edges as collinear, and below which a seam
    /// overlap or gap is ignored.
    /// </summary>
    private const double SeamLineMetres = 1e-06;
    /// <summary>
    /// Along margin by which an occluder must lead the candidate before it casts shadow; it also
    /// stops an edge from shadowing itself or an equal coplanar face.
    /// </summary>
    private const double SeamNudge = 0.001;
    /// <summary>
    /// Perp tolerance for treating shadow intervals as touching or as spanning the whole candidate.
    /// </summary>
    private const double IntervalEpsilon = 1e-09;

    /// <summary>
    /// GeometryPlusOne is the occluding geometry index plus one, so the default value 0 means no
    /// witness; Edge is the occluding edge's start vertex.
    /// </summary>
    internal readonly record struct OcclusionWitness(int GeometryPlusOne, int Edge);

    /// <summary>
    /// One polygon projected for the current direction; in the workspace path its Vertices are
    /// overwritten in place each frame with (along, perp) coordinates.
    /// </summary>
    internal sealed class PartGeometry
    {
        /// <summary>
        /// One slot per polygon edge, allocated only in the workspace path; sub-edges split by
        /// seams share the slot of their edge.
        /// </summary>
        internal OcclusionWitness[]? Witnesses;
        public string PartId { get; }
        public Vec2D[] Vertices { get; }
        /// <summary>
        /// Per edge, a flat sorted list of (start, end) pairs of edge fraction t lying on an
        /// interior seam; null when the polygon or the edge has none.
        /// </summary>
        public double[][]? Seams { get; set; }
        public double AlongMin { get; private set; }
        public double AlongMax { get; private set; }
        public double PerpMin { get; private set; }
        public double PerpMax { get; private set; }
        /// <summary>
        /// Inactive geometries are skipped both as candidates and as occluders.
        /// </summary>
        public bool Active { get; set; } = true;
        public PartGeometry(string partId, Vec2D[] vertices)
        {
            PartId = partId;
            Vertices = vertices;
        }

        public PartGeometry(
            string partId, Vec2D[] vertices,
            double alongMin, double alongMax, double perpMin, double perpMax)
        {
            PartId = partId;
            Vertices = vertices;
            SetBounds(alongMin, alongMax, perpMin, perpMax);
        }

        public void SetBounds(double alongMin, double alongMax, double perpMin, double perpMax)
        {
            AlongMin = alongMin;
            AlongMax = alongMax;
            PerpMin = perpMin;
            PerpMax = perpMax;
        }
    }

    /// <summary>
    /// Unions the bounds of one part's polygons and collects that part's edges.
    /// </summary>
    internal sealed class PartEdgeAccumulator
    {
        public double AlongMin { get; private set; }
        public double AlongMax { get; private set; }
        public double PerpMin { get; private set; }
        public double PerpMax { get; private set; }
        public List<ExposedEdge> Edges { get; } = [];

        /// <summary>
        /// Reset leaves an inverted infinite box so the first Include sets every bound.
        /// </summary>
        public PartEdgeAccumulator() => Reset();

        public PartEdgeAccumulator(
            double alongMin, double alongMax, double perpMin, double perpMax)
        {
            Reset();
            Include(alongMin, alongMax, perpMin, perpMax);
        }

        public void Reset()
        {
            AlongMin = double.PositiveInfinity;
            AlongMax = double.NegativeInfinity;
            PerpMin = double.PositiveInfinity;
            PerpMax = double.NegativeInfinity;
            // In the workspace path this list is the ExposedPart's own Edges, so clearing it
            // empties the retained result too.
            Edges.Clear();
        }

        public void Include(double alongMin, double alongMax, double perpMin, double perpMax)
        {
            if (alongMin < AlongMin) AlongMin = alongMin;
            if (alongMax > AlongMax) AlongMax = alongMax;
            if (perpMin < PerpMin) PerpMin = perpMin;
            if (perpMax > PerpMax) PerpMax = perpMax;
        }
    }

    /// <summary>
    /// Reusable state for ComputeReusable: the inputs the geometry was built from, the memo key of
    /// the last frame, and the retained per-part storage.
    /// </summary>
    internal sealed class Workspace
    {
        internal GridBlueprint? Blueprint;
        internal IPartSilhouetteOverrides? Overrides;
        /// <summary>
        /// Generation, OverridesVersion and the Blueprint and Overrides references decide whether
        /// EnsureWorkspace must rebuild.
        /// </summary>
        internal int Generation = -1;
        internal int OverridesVersion = -1;
        /// <summary>
        /// Holds int.MinValue after a frame that was not memoisable, so no bin can match it.
        /// </summary>
        internal int QAngle = int.MinValue;
        internal object? PoseKey;
        internal bool HasPartFilter;
        internal long ActiveGeometryVersion = long.MinValue;
        internal PartGeometry[] Geometries = Array.Empty<PartGeometry>();
        /// <summary>
        /// Built lazily on the first frame with at least 16 geometries and refitted on each frame
        /// after.
        /// </summary>
        internal WindwardOccluderIndex? Occluders;
        internal PartEdgeAccumulator[] Accumulators = Array.Empty<PartEdgeAccumulator>();
        /// <summary>
        /// Maps a geometry index to its part ordinal, which indexes both Accumulators and the
        /// ExposedParts of Value.
        /// </summary>
        internal int[] AccumulatorForGeometry = Array.Empty<int>();
        /// <summary>
        /// Shadow interval buffer reused across frames; ClipCandidateEdge clears it for each
        /// candidate.
        /// </summary>
        internal List<(double High, double Low)> ShadowScratch = [];
        internal Result Value = Result.Empty;
    }

    /// <summary>
    /// Solves one frame into caller-owned storage. The returned result and its
    /// part/edge lists are retained mutable scratch: consume it before the workspace
    /// computes the next frame; copy whatever must outlive it.
    /// </summary>
    internal static Result ComputeReusable(
        GridBlueprint blueprint, double flowDirX, double flowDirY, Workspace workspace,
        IPartSilhouetteOverrides? silhouetteOverrides = null,
        Func<string, Vec2D, Vec2D>? liveTransform = null) =>
        ComputeReusable<object?>(
            blueprint, flowDirX, flowDirY, workspace, null, null, 0,
            silhouetteOverrides, liveTransform);

    /// <summary>
    /// Memoises one frame: when the bin, the pose key (by reference), whether a part filter is
    /// present and activeGeometryVersion all match the last frame, the retained result is returned
    /// untouched. Only the filter's presence is compared, so a caller must change
    /// activeGeometryVersion whenever includePart would answer differently.
    /// </summary>
    internal static Result ComputeReusable<TContext>(
        GridBlueprint blueprint, double flowDirX, double flowDirY, Workspace workspace,
        TContext context, Func<TContext, string, bool>? includePart, long activeGeometryVersion,
        IPartSilhouetteOverrides? silhouetteOverrides = null,
        Func<string, Vec2D, Vec2D>? liveTransform = null, object? liveTransformKey = null)
    {
        // A near-zero flow vector returns Empty before the workspace is touched.
        if (flowDirX * flowDirX + flowDirY * flowDirY <= 1e-18) return Result.Empty;
        EnsureWorkspace(blueprint, silhouetteOverrides, workspace);

        int q = QuantizeFlow(flowDirX, flowDirY);
        // A caller that supplies its own transform owns its change key; a live transform
        // without a key is never memoised.
        object? poseKey = liveTransform is null ? null : liveTransformKey;
        bool memoise = liveTransform is null || poseKey is not null;
        if (memoise && workspace.QAngle == q && workspace.PoseKey == poseKey
            && workspace.HasPartFilter == (includePart is not null)
            && workspace.ActiveGeometryVersion == activeGeometryVersion) return workspace.Value;

        // Storing int.MinValue for a non-memoised frame makes the next call recompute.
        workspace.QAngle = memoise ? q : int.MinValue;
        workspace.PoseKey = poseKey;
        workspace.HasPartFilter = includePart is not null;
        workspace.ActiveGeometryVersion = activeGeometryVersion;
        // Memoised frames snap the direction to the bin centre so the retained result depends only
        // on the bin; unmemoised frames use the exact direction.
        if (memoise)
            (flowDirX, flowDirY) = BinDirection(q);
        return ComputeIntoWorkspace(
            flowDirX, flowDirY, liveTransform, context, includePart, workspace);
    }

    /// <summary>
    /// Computes exposure for one stream direction. Without a live transform the result is
    /// cached per blueprint and overrides, keyed by the 4096-bin direction.
    /// </summary>
    public static Result Compute(
        GridBlueprint blueprint, double flowDirX, double flowDirY,
        IPartSilhouetteOverrides? silhouetteOverrides = null,
        Func<string, Vec2D, Vec2D>? liveTransform = null)
    {
        // A live transform bypasses the cache.
        if (liveTransform is not null)
            return ComputeUncached(blueprint, flowDirX, flowDirY, silhouetteOverrides, liveTransform);

        if (flowDirX * flowDirX + flowDirY * flowDirY <= 1e-18) return Result.Empty;

        // All directions within half a bin share one bin, and so one cache entry.
        int q = QuantizeFlow(flowDirX, flowDirY);
        var bucket = Cache.Get(blueprint);
        // A null overrides reference is keyed by a shared sentinel.
        object key = silhouetteOverrides ?? NullOverridesKey;
        // The Version read here is stored with the entry, so any later change of Version makes the
        // entry miss.
        int revision = silhouetteOverrides is null ? -1 : silhouetteOverrides.Version;
        // A hit needs the same bin and version; a different bin misses, and the recomputed result
        // replaces the single entry for this key.
        if (bucket.TryGetValue(key, out CacheEntry? entry)
            && entry.QAngle == q && entry.OverridesVersion == revision) return entry.Value;

        (flowDirX, flowDirY) = BinDirection(q);
        // Computed from the bin-centre direction rather than the caller's, so a cached result
        // never depends on which direction in the bin came first.
        var result = ComputeUncached(
            blueprint, flowDirX, flowDirY, silhouetteOverrides, liveTransform);
        // Two threads missing together may both compute; the later assignment wins.
        bucket[key] = new CacheEntry(q, revision, result);
        return result;
    }

    /// <summary>
    /// Gives the bin-centre unit vector that the cached paths use.
    /// </summary>
    internal static (double X, double Y) BinnedFlow(double x, double y) =>
        BinDirection(QuantizeFlow(x, y));

    /// <summary>
    /// Atan2 returns −π..π, so the rounded product lies in −2048..2048, and masking with 4095 wraps
    /// it into 0..4095. Example: (0,−1) gives −1024, which masks to 3072; (−1,0) gives 2048.
    /// </summary>
    internal static int QuantizeFlow(double x, double y) =>
        (int)Math.Round(Math.Atan2(y, x) * AngleQuantum) & (AngleBins - 1);

    // The four axis bins return exact unit vectors.
    private static (double X, double Y) BinDirection(int angle) => angle switch
    {
        0 => (1, 0),
        1024 => (0, 1),
        2048 => (-1, 0),
        3072 => (0, -1),
        _ => (Math.Cos(angle / AngleQuantum), Math.Sin(angle / AngleQuantum)),
    };
    /// <summary>
    /// Rebuilds only when the blueprint or overrides reference, the catalog generation or the
    /// overrides' Version differ from what the workspace was built for. It allocates one
    /// PartGeometry per polygon with at least three vertices, part ordinals in first-seen order,
    /// and ExposedParts sharing their accumulators' edge lists; vertex values are filled later by
    /// ComputeIntoWorkspace.
    /// </summary>
    private static void EnsureWorkspace(
        GridBlueprint blueprint, IPartSilhouetteOverrides? silhouetteOverrides, Workspace workspace)
    {
        int generation = PartCatalog.Generation;
        int revision = silhouetteOverrides?.Version ?? -1;
        if (ReferenceEquals(workspace.Blueprint, blueprint) && workspace.Generation == generation
            && ReferenceEquals(workspace.Overrides, silhouetteOverrides)
            && workspace.OverridesVersion == revision) return;

        var locals = BlueprintCollisionGeometry.AeroPolygons(blueprint, silhouetteOverrides);
        var geometries = new List<PartGeometry>(locals.Count);
        var parts = new Dictionary<string, int>();
        var perGeometry = new List<int>(locals.Count);
        for (int j = 0; j < locals.Count; j++)
        {
            var l = locals[j];
            // Polygons with fewer than three vertices are skipped here exactly as in
            // ComputeIntoWorkspace and FindSeams, which keeps geometry indexes aligned across the
            // three walks.
            if (l.Vertices.Count < 3) continue;
            geometries.Add(new(l.PartInstanceId, new Vec2D[l.Vertices.Count])
                {Witnesses = new OcclusionWitness[l.Vertices.Count]});
            if (!parts.TryGetValue(l.PartInstanceId, out int pi))
            {
                pi = parts.Count;
                parts[l.PartInstanceId] = pi;
            }
            perGeometry.Add(pi);
        }

        // Seams are attached by geometry index, which matches FindSeams' list of polygons with at
        // least three vertices.
        MarkInteriorEdges(locals, geometries);
        // Assign ordinals in polygon traversal order, matching the original first-seen insertion.
        var accumulators = new PartEdgeAccumulator[parts.Count];
        foreach (var kv in parts) accumulators[kv.Value] = new();
        var exposed = new ExposedPart[parts.Count];
        foreach (var kv in parts)
            exposed[kv.Value] = new(kv.Key, 0, 0, 0, 0, accumulators[kv.Value].Edges);

        workspace.Blueprint = blueprint;
        workspace.Generation = generation;
        workspace.Overrides = silhouetteOverrides;
        workspace.OverridesVersion = revision;
        // Clearing the memo fields forces the next ComputeReusable to compute a fresh frame.
        workspace.QAngle = int.MinValue;
        workspace.PoseKey = null;
        workspace.HasPartFilter = false;
        workspace.ActiveGeometryVersion = long.MinValue;
        workspace.Geometries = [.. geometries];
        // The occluder index is built over the old geometry array, so it is dropped and rebuilt
        // lazily.
        workspace.Occluders = null;
        workspace.Accumulators = accumulators;
        workspace.AccumulatorForGeometry = [.. perGeometry];
        workspace.Value = new(exposed, vHatX: 1, vHatY: 0, pHatX: 0, pHatY: 1);
    }

    /// <summary>
    /// Projects, refits and clips into the workspace's retained objects; the Result returned is
    /// workspace.Value itself.
    /// </summary>
    private static Result ComputeIntoWorkspace<TContext>(
        double flowDirX, double flowDirY, Func<string, Vec2D, Vec2D>? liveTransform,
        TContext context, Func<TContext, string, bool>? includePart, Workspace workspace)
    {
        double magnitude = Math.Sqrt(flowDirX * flowDirX + flowDirY * flowDirY);
        if (magnitude <= 1e-9) return Result.Empty;

        double vHatX = flowDirX / magnitude, vHatY = flowDirY / magnitude;
        // pHat is vHat turned +90°, so for flow (1,0) perp is the rocket Y coordinate.
        double pHatX = -vHatY, pHatY = vHatX;

        // This walk pairs each polygon with at least three vertices to the next geometry in order,
        // so AeroPolygons must yield the same polygons in the same order as when EnsureWorkspace
        // ran.
        var locals = BlueprintCollisionGeometry.AeroPolygons(workspace.Blueprint!, workspace.Overrides);
        var placement = liveTransform is null ? BlueprintRestPlacement.Of(workspace.Blueprint!) : null;
        using (HostProfile.Measure("Wind.Project"))
        {
        int geometryIndex = 0;
        for (int j = 0; j < locals.Count; j++)
        {
            var l = locals[j];
            if (l.Vertices.Count < 3) continue;
            PartGeometry geometry = workspace.Geometries[geometryIndex++];
            double alongMin = double.PositiveInfinity, alongMax = double.NegativeInfinity,
                   perpMin = double.PositiveInfinity, perpMax = double.NegativeInfinity;
            // Without a filter every geometry is active.
            geometry.Active = includePart?.Invoke(context, l.PartInstanceId) ?? true;
            if (!geometry.Active)
            {
                // An inverted infinite box fails every bounds overlap test in ClipCandidateEdge,
                // so an inactive geometry never casts shadow.
                geometry.SetBounds(double.PositiveInfinity, double.NegativeInfinity,
                    double.PositiveInfinity, double.NegativeInfinity);
                continue;
            }
            for (int vertexIndex = 0; vertexIndex < l.Vertices.Count; vertexIndex++)
            {
                var v = l.Vertices[vertexIndex];
                // A live transform takes precedence over the blueprint's rest placement; with
                // neither, local coordinates are projected as they are.
                if (liveTransform is not null) v = liveTransform(l.PartInstanceId, v);
                else if (placement is not null) v = placement.Apply(l.PartInstanceId, v);
                double along = v.X * vHatX + v.Y * vHatY, perp = v.X * pHatX + v.Y * pHatY;
                geometry.Vertices[vertexIndex] = new(along, perp);
                if (along < alongMin) alongMin = along;
                if (along > alongMax) alongMax = along;
                if (perp < perpMin) perpMin = perp;
                if (perp > perpMax) perpMax = perp;
            }
            geometry.SetBounds(alongMin, alongMax, perpMin, perpMax);
        }
        }
        using (HostProfile.Measure("Wind.Refit"))
        if (workspace.Geometries.Length >= MinimumIndexedPolygons)
        {
            workspace.Occluders ??= new(workspace.Geometries);
            workspace.Occluders.Refit(workspace.Geometries);
        }
        using (HostProfile.Measure("Wind.Clip"))
        {
        // Resetting clears each part's edge list, which is the same list the retained ExposedPart
        // exposes.
        foreach (var accumulator in workspace.Accumulators) accumulator.Reset();
        for (int geometryIndex = 0; geometryIndex < workspace.Geometries.Length; geometryIndex++)
        {
            PartGeometry l = workspace.Geometries[geometryIndex];
            if (!l.Active) continue;
            PartEdgeAccumulator part = workspace.Accumulators[
                workspace.AccumulatorForGeometry[geometryIndex]];
            part.Include(l.AlongMin, l.AlongMax, l.PerpMin, l.PerpMax);
            // Edge e runs from vertex e to vertex e+1, wrapping at the end, and uses witness slot
            // e.
            for (int e = 0; e < l.Vertices.Length; e++)
            AddEdge(l.Vertices[e], l.Vertices[(e + 1) % l.Vertices.Length],
                l.Seams?[e], workspace.Geometries, part.Edges, workspace.ShadowScratch,
                workspace.Occluders, l.Witnesses, e);
        }
        // parts[i] was built for ordinal i in EnsureWorkspace, so bounds are copied across by
        // index.
        var parts = workspace.Value.Parts;
        for (int i = 0; i < workspace.Accumulators.Length; i++)
        {
            PartEdgeAccumulator p = workspace.Accumulators[i];
            // The historical zero box represents a part with no active polygon at this pose.
            if (double.IsPositiveInfinity(p.AlongMin)) parts[i].SetBounds(0, 0, 0, 0);
            else parts[i].SetBounds(p.AlongMin, p.AlongMax, p.PerpMin, p.PerpMax);
        }
        workspace.Value.SetAxes(vHatX, vHatY, pHatX, pHatY);
        }
        return workspace.Value;
    }

    /// <summary>
    /// Builds fresh geometry, accumulators and parts on every call with no part filter, occluder
    /// index or witnesses, so every polygon is active and each candidate scans all geometries.
    /// </summary>
    private static Result ComputeUncached(
        GridBlueprint blueprint, double flowDirX, double flowDirY,
        IPartSilhouetteOverrides? silhouetteOverrides,
        Func<string, Vec2D, Vec2D>? liveTransform)
    {
        double magnitude = Math.Sqrt(flowDirX * flowDirX + flowDirY * flowDirY);
        if (magnitude <= 1e-9) return Result.Empty;

        double vHatX = flowDirX / magnitude, vHatY = flowDirY / magnitude;
        double pHatX = -vHatY, pHatY = vHatX;

        var geometries = new List<PartGeometry>();
        var placement = liveTransform is null ? BlueprintRestPlacement.Of(blueprint) : null;
        foreach (var l in BlueprintCollisionGeometry.AeroPolygons(blueprint, silhouetteOverrides))
        {
            if (l.Vertices.Count < 3) continue;
            var vertices = new Vec2D[l.Vertices.Count];
            double alongMin = double.PositiveInfinity, alongMax = double.NegativeInfinity,
                   perpMin = double.PositiveInfinity, perpMax = double.NegativeInfinity;
            for (int i = 0; i < l.Vertices.Count; i++)
            {
                var v = l.Vertices[i];
                if (liveTransform is not null) v = liveTransform(l.PartInstanceId, v);
                else if (placement is not null) v = placement.Apply(l.PartInstanceId, v);
                double along = v.X * vHatX + v.Y * vHatY, perp = v.X * pHatX + v.Y * pHatY;
                vertices[i] = new(along, perp);
                if (along < alongMin) alongMin = along;
                if (along > alongMax) alongMax = along;
                if (perp < perpMin) perpMin = perp;
                if (perp > perpMax) perpMax = perp;
            }
            geometries.Add(new(l.PartInstanceId, vertices, alongMin, alongMax, perpMin, perpMax));
        }
        // A blueprint with no polygon of three or more vertices gives Empty.
        if (geometries.Count == 0) return Result.Empty;

        // Seams are looked up by polygon list instance; geometry i receives the seams of the i-th
        // polygon with at least three vertices.
        MarkInteriorEdges(
            BlueprintCollisionGeometry.AeroPolygons(blueprint, silhouetteOverrides), geometries);

        // partAlongMin holds part ids in first-seen order, and that order fixes the order of
        // Parts.
        var partAlongMin = new List<string>();
        var accumulators = new Dictionary<string, PartEdgeAccumulator>();
        var scratch = new List<(double High, double Low)>();
        foreach (var l in geometries)
        {
            if (!accumulators.TryGetValue(l.PartId, out PartEdgeAccumulator? part))
            {
                // The first polygon of a part seeds the accumulator's box; later ones widen it.
                part = new(l.AlongMin, l.AlongMax, l.PerpMin, l.PerpMax);
                accumulators[l.PartId] = part;
                partAlongMin.Add(l.PartId);
            }
            else part.Include(l.AlongMin, l.AlongMax, l.PerpMin, l.PerpMax);
            for (int i = 0; i < l.Vertices.Length; i++)
                AddEdge(l.Vertices[i], l.Vertices[(i + 1) % l.Vertices.Length],
                    l.Seams?[i], CollectionsMarshal.AsSpan(geometries), part.Edges, scratch);
        }
        var parts = new List<ExposedPart>(partAlongMin.Count);
        foreach (var id in partAlongMin)
        {
            PartEdgeAccumulator p = accumulators[id];
            parts.Add(new(
                id, p.AlongMin, p.AlongMax, p.PerpMin, p.PerpMax, p.Edges));
        }

        return new(parts, vHatX, vHatY, pHatX, pHatY);
    }

    /// <summary>
    /// Splits an edge at its seam intervals: pieces on a seam are added as non-candidate, unexposed
    /// edges, and the gaps before, between and after go through AddOpenEdge. Example: seams [0.25,
    /// 0.75] on edge a→b give open pieces for t 0–0.25 and 0.75–1 and a seam piece for 0.25–0.75.
    /// </summary>
    private static void AddEdge(
        Vec2D a, Vec2D b, double[]? seams, ReadOnlySpan<PartGeometry> parts,
        List<ExposedEdge> edges, List<(double High, double Low)> shadows,
        WindwardOccluderIndex? occluders = null,
        OcclusionWitness[]? witnesses = null, int witnessIndex = 0)
    {
        if (seams is null) { AddOpenEdge(a, b, parts, edges, shadows, occluders, witnesses, witnessIndex); return; }
        var at = 0.0;
        for (int i = 0; i < seams.Length; i += 2)
        {
            // A seam starting at the current position adds no zero-length open piece.
            if (seams[i] > at) AddOpenEdge(Lerp(a, b, at), Lerp(a, b, seams[i]), parts, edges, shadows, occluders, witnesses, witnessIndex);
            edges.Add(new(Lerp(a, b, seams[i]), Lerp(a, b, seams[i + 1]), false, false));
            at = seams[i + 1];
        }
        if (at < 1) AddOpenEdge(Lerp(a, b, at), b, parts, edges, shadows, occluders, witnesses, witnessIndex);

        // Clamps t so the exact endpoints are reused at 0 and 1.
        static Vec2D Lerp(Vec2D a, Vec2D b, double t) => t <= 0 ? a : t >= 1 ? b : new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }
    private static void AddOpenEdge(
        Vec2D a, Vec2D b, ReadOnlySpan<PartGeometry> parts, List<ExposedEdge> edges,
        List<(double High, double Low)> shadows,
        WindwardOccluderIndex? occluders = null,
        OcclusionWitness[]? witnesses = null, int witnessIndex = 0)
    {
        // Classifies by perp rise dy = b.Y − a.Y: an edge of length 1 rising 0.005 is not a
        // candidate, one rising 0.02 is. A candidate therefore always has a.Y < b.Y, which
        // ClipCandidateEdge needs for y0 < y1 and for its division by y1 − y0.
        double dy = b.Y - a.Y, dx = b.X - a.X, length = Math.Sqrt(dx * dx + dy * dy);

        // An edge faces the stream when it rises in perp by more than the facing tolerance of its length.
        if (dy > EdgeFacingTolerance * length) ClipCandidateEdge(a, b, parts, edges, shadows, occluders, witnesses, witnessIndex);
        else edges.Add(new(a, b, false, false));
    }

    // Clips a stream-facing edge in the shadow plane: every active polygon edge ahead of it casts
    // a shadow over its perp interval; the uncovered intervals are exposed and the covered ones
    // are kept as shadowed candidate edges.
    private static void ClipCandidateEdge(
        Vec2D a, Vec2D b, ReadOnlySpan<PartGeometry> parts, List<ExposedEdge> edges,
        List<(double High, double Low)> shadows,
        WindwardOccluderIndex? occluders = null,
        OcclusionWitness[]? witnesses = null, int witnessIndex = 0)
    {
        shadows.Clear();
        // y0..y1 is the candidate's perp span and eSlope its along change per unit perp;
        // candidateFace, its smallest along, lets occluders whose largest along is not beyond it
        // by SeamNudge be rejected.
        double y0 = a.Y, y1 = b.Y, eSlope = (b.X - a.X) / (y1 - y0);
        double candidateFace = Math.Min(a.X, b.X);
        bool masked = false, finalSweepStarted = false;
        // uncovered tracks the end of the covered run from y0 during the witness sweep;
        // finalSweepStarted is set once a shadow reaching y0 begins that run.
        double uncovered = y0;
        // The edge that fully covered this candidate last time is tried first.
        if (witnesses is not null)
        {
            // A remembered face is reused only if it is still active, still ahead and still spans
            // the whole candidate; the candidate is then shadowed without any scan.
            OcclusionWitness cached = witnesses[witnessIndex];
            if (cached.GeometryPlusOne > 0)
            {
                PartGeometry witness = parts[cached.GeometryPlusOne - 1];
                var witnessVertices = witness.Vertices;
                if (witness.Active && witness.AlongMax > candidateFace + SeamNudge
                    && CoversCandidate(
                        a, b, eSlope, witnessVertices[cached.Edge],
                        witnessVertices[(cached.Edge + 1) % witnessVertices.Length]))
                {
                    edges.Add(new(a, b, true, false));
                    return;
                }
            }
        }
        // With an index, nodes are walked in array order, End gives the position past a node's
        // subtree, and a negative Geometry marks a node without a polygon; without an index every
        // geometry is visited by position.
        var nodes = occluders?.Nodes;
        int limit = nodes?.Length ?? parts.Length;
        for (int cursor = 0; cursor < limit;)
        {
            int geometryIndex;
            if (nodes is not null)
            {
                ref readonly WindwardOccluderIndex.Node node = ref nodes[cursor];
                // A node whose box cannot shadow the candidate skips its whole subtree.
                if (node.PerpMax <= y0 || node.PerpMin >= y1 || node.AlongMax <= candidateFace + SeamNudge)
                {
                    cursor = node.End;
                    continue;
                }
                ++cursor;
                if (node.Geometry < 0) continue;
                geometryIndex = node.Geometry;
            }
            else geometryIndex = cursor++;

            // The geometry's own box is tested here because the index path reaches it through node
            // boxes and the linear path has no earlier test.
            PartGeometry g = parts[geometryIndex];
            if (!g.Active || g.PerpMax <= y0 || g.PerpMin >= y1 || g.AlongMax <= candidateFace + SeamNudge)
                continue;

            var v = g.Vertices;
                for (int j = 0; j < v.Length; j++)
                {
                    var u = v[j];
                    var s = v[(j + 1) % v.Length];
                    // high and low are the smaller and larger perp ends of this occluder edge's
                    // overlap with [y0, y1]; an edge with no overlap or zero perp extent is
                    // skipped, which keeps s.Y − u.Y away from zero below.
                    double high = Math.Max(y0, Math.Min(u.Y, s.Y));
                    double low = Math.Min(y1, Math.Max(u.Y, s.Y));
                    if (low <= high) continue;
                    double oSlope = (s.X - u.X) / (s.Y - u.Y);
                    // Each lead is the occluder's along minus the candidate's along at the same
                    // perp, less SeamNudge; a positive lead means the occluder is ahead at that
                    // perp.
                    double highLead = u.X + (high - u.Y) * oSlope - (a.X + (high - y0) * eSlope) - SeamNudge;
                    double lowLead = u.X + (low - u.Y) * oSlope - (a.X + (low - y0) * eSlope) - SeamNudge;

                    // The SeamNudge lead keeps a coplanar boundary of an equal face from shadowing.
                    if (highLead <= 0 && lowLead <= 0) continue;
                    double shadowHigh, shadowLow;
                    if (highLead > 0 && lowLead > 0)
                    {
                        shadowHigh = high;
                        shadowLow = low;
                    }
                    else
                    {
                        // When the leads differ in sign, the edges cross where the linear lead is
                        // zero: with highLead 2 and lowLead −2 over perp 0..4 the crossing is at
                        // 2, and only 0..2 is shadowed.
                        double sameFaceBoundary = high + (low - high) * (highLead / (highLead - lowLead));
                        if (highLead > 0) { shadowHigh = high; shadowLow = sameFaceBoundary; }
                        else { shadowHigh = sameFaceBoundary; shadowLow = low; }
                    }
                    if (shadowLow <= shadowHigh) continue;
                    // A single shadow spanning the whole candidate ends the search and is
                    // remembered as the witness for this edge slot.
                    if (shadowHigh <= y0 + IntervalEpsilon && shadowLow >= y1 - IntervalEpsilon)
                    {
                        masked = true;
                        if (witnesses is not null)
                            witnesses[witnessIndex] = new(geometryIndex + 1, j);
                        break;
                    }

                    shadows.Add((shadowHigh, shadowLow));

                    // Extend the covered run from y0 through every shadow that touches it; once it
                    // reaches y1 the candidate is fully masked.
                    if (witnesses is not null
                        && (!finalSweepStarted ? shadowHigh <= y0 : shadowHigh <= uncovered + IntervalEpsilon)
                        && shadowLow > uncovered)
                    {
                        finalSweepStarted = true;
                        uncovered = shadowLow;
                        bool extended = true;
                        while (extended && uncovered < y1)
                        {
                            extended = false;
                            for (int i = 0; i < shadows.Count; i++)
                            {
                                var current = shadows[i];
                                if (current.High <= uncovered + IntervalEpsilon
                                    && current.Low > uncovered)
                                { uncovered = current.Low; extended = true; }
                            }
                        }
                        if (uncovered >= y1) { masked = true; break; }
                    }
                }
            if (masked) break;
        }
        // A masked candidate yields one shadowed edge; with no shadows it yields one exposed edge.
        if (masked) { edges.Add(new(a, b, true, false)); return; }
        if (shadows.Count == 0) { edges.Add(new(a, b, true, true)); return; }
        // Both branches sort by High then Low, so the merge below walks the runs in perp order.
        if (witnesses is null) shadows.Sort();
        else shadows.Sort((x, y) =>
        {
            int comparison = x.High.CompareTo(y.High);
            return comparison == 0 ? x.Low.CompareTo(y.Low) : comparison;
        });

        // Returns the candidate's point at a perp value, clamped to its endpoints.
        Vec2D PointAt(double perp)
        {
            if (perp <= y0) return a;
            if (perp >= y1) return b;
            return new(a.X + (perp - y0) * eSlope, perp);
        }

        // Walks merged shadow runs from y0, adding the gap before each run as exposed and the run
        // itself as shadowed. Example: on 0..10 with shadows (2,4), (3,6) and (8,9) it adds
        // exposed 0–2, shadowed 2–6, exposed 6–8, shadowed 8–9 and exposed 9–10.
        double cursorLow = y0;
        for (int i = 0; i < shadows.Count;)
        {
            var interval = shadows[i++];
            var gapHigh = interval.High;
            var coveredLow = interval.Low;

            // Merge every shadow that starts within the current covered run.
            for (; i < shadows.Count && shadows[i].High <= coveredLow + IntervalEpsilon; i++)
                if (shadows[i].Low > coveredLow) coveredLow = shadows[i].Low;

            if (gapHigh > cursorLow)
                edges.Add(new(PointAt(cursorLow), PointAt(gapHigh), true, true));
            // A run that starts before cursorLow is only shadowed from cursorLow on, so the pieces
            // never overlap.
            var visibleHigh = Math.Max(gapHigh, cursorLow);
            if (coveredLow > visibleHigh)
            {
                edges.Add(new(PointAt(visibleHigh), PointAt(coveredLow), true, false));
                cursorLow = coveredLow;
            }
        }
        // Whatever follows the last run up to y1 is exposed.
        if (cursorLow < y1) edges.Add(new(PointAt(cursorLow), b, true, true));
    }

    /// <summary>
    /// Tests whether face fa→fb alone shadows the whole candidate a→b: its perp span must contain
    /// [a.Y, b.Y] and it must lead the candidate by more than SeamNudge at both ends. A face with
    /// no perp extent fails the span test because a.Y &lt; b.Y, so its slope is never divided by
    /// zero.
    /// </summary>
    private static bool CoversCandidate(
        Vec2D a, Vec2D b, double slope, Vec2D fa, Vec2D fb)
    {
        if (Math.Min(fa.Y, fb.Y) > a.Y || Math.Max(fa.Y, fb.Y) < b.Y) return false;
        double faceSlope = (fb.X - fa.X) / (fb.Y - fa.Y);
        double highLead = fa.X + (a.Y - fa.Y) * faceSlope - a.X - SeamNudge;
        double lowLead = fa.X + (b.Y - fa.Y) * faceSlope - (a.X + (b.Y - a.Y) * slope) - SeamNudge;
        // The face spans the whole candidate and lies ahead of both its ends by more than the nudge.
        return highLead > 0 && lowLead > 0;
    }

    /// <summary>
    /// Attaches to each geometry the seam intervals where its edges coincide, with opposite
    /// orientation, with an edge of another polygon of the same part.
    /// </summary>
    private static void MarkInteriorEdges(
        IReadOnlyList<BlueprintCollisionGeometry.LocalPolygon> locals,
        IReadOnlyList<PartGeometry> geometries)
    {
        // Seams depend only on the polygon list, which is cached per blueprint/profile pair. The
        // geometries follow the valid-polygon order of that list.
        var seams = SeamCache.GetValue(locals, FindSeams);
        // The cached arrays are shared, not copied, by every geometry built from the same list.
        for (int i = 0; i < geometries.Count; i++) geometries[i].Seams = seams[i];
    }

    /// <summary>
    /// For each part with two or more polygons, finds on every edge the fractions t that overlap a
    /// collinear, opposite-running edge of another polygon of that part, merges them, and stores
    /// them as result[polygon][edge]. A polygon with no seam keeps a null entry.
    /// </summary>
    private static double[][][] FindSeams(IReadOnlyList<BlueprintCollisionGeometry.LocalPolygon> locals)
    {
        var live = new List<BlueprintCollisionGeometry.LocalPolygon>(locals.Count);
        for (int i = 0; i < locals.Count; i++)
            if (locals[i].Vertices.Count >= 3) live.Add(locals[i]);

        var result = new double[live.Count][][];
        var byPart = new Dictionary<string, List<int>>();
        for (int i = 0; i < live.Count; i++)
        {
            if (!byPart.TryGetValue(live[i].PartInstanceId, out var group)) byPart[live[i].PartInstanceId] = group = [];
            group.Add(i);
        }
        var intervals = new List<(double Low, double High)>();
        foreach (var ids in byPart.Values)
        {
            if (ids.Count < 2) continue;
            foreach (int poly in ids)
            {
                var ring = live[poly].Vertices;
                for (int e = 0; e < ring.Count; e++)
                {
                    var u = ring[e];
                    var v = ring[(e + 1) % ring.Count];
                    var dz = v.X - u.X; var dp = v.Y - u.Y; var length = dz * dz + dp * dp;
                    // Edges no longer than 1e-6 m (squared length at most 1e-12) are ignored.
                    if (length <= 1e-12) continue;
                    var invLength = Math.Sqrt(length);
                    intervals.Clear();
                    foreach (int other in ids)
                    {
                        if (other == poly) continue;
                        var ring2 = live[other].Vertices;
                        for (int e2 = 0; e2 < ring2.Count; e2++)
                        {
                            var w = ring2[e2]; var x = ring2[(e2 + 1) % ring2.Count];
                            // Only a collinear edge of opposite orientation forms a zero-thickness seam.
                            if (Math.Abs(dz * (w.Y - u.Y) - dp * (w.X - u.X)) > SeamLineMetres * invLength ||
                                Math.Abs(dz * (x.Y - u.Y) - dp * (x.X - u.X)) > SeamLineMetres * invLength ||
                                dz * (x.X - w.X) + dp * (x.Y - w.Y) >= 0) continue;
                            // a and b project w and x onto u→v as fractions t; running the
                            // opposite way puts b below a, so the overlap with 0..1 is max(0,
                            // b)..min(1, a). Example: u=(0,0), v=(2,0), w=(1.5,0), x=(0.5,0) give
                            // a=0.75, b=0.25 and the seam 0.25–0.75.
                            var a = (dz * (w.X - u.X) + dp * (w.Y - u.Y)) / length;
                            var b = (dz * (x.X - u.X) + dp * (x.Y - u.Y)) / length;
                            var lo = Math.Max(0, b);
                            var hi = Math.Min(1, a);
                            // Overlaps of 1e-6 m or less are dropped.
                            if ((hi - lo) * invLength > SeamLineMetres) intervals.Add((lo, hi));
                        }
                    }
                    if (intervals.Count == 0) continue;
                    // After sorting by start, intervals whose gap is within 1e-6 m, taken as a
                    // fraction t of the edge length, are merged: (0.1,0.3) and (0.3000001,0.5) on
                    // a 2 m edge become (0.1,0.5).
                    intervals.Sort((left, right) => left.Low.CompareTo(right.Low));
                    var interior = new List<double>(intervals.Count * 2); // (start, end) in traversal t.
                    foreach (var (lo, hi) in intervals)
                    {
                        if (interior.Count > 0 && lo <= interior[^1] + SeamLineMetres / invLength)
                            interior[^1] = Math.Max(interior[^1], hi);
                        else { interior.Add(lo); interior.Add(hi); }
                    }
                    (result[poly] ??= new double[ring.Count][])[e] = interior.ToArray();
                }
            }
        }
        return result;
    }
}
