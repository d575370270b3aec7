/*
 * Decides which structure deck, if any, supports a vessel at a bearing around its primary body,
 * and keeps per-vessel contact caches and scratch buffers. Structure queries first reject each
 * structure on the body by angular offset, using a deliberately low support radius so the coarse
 * test errs towards keeping a structure. Surviving structures are tested by casting a ray from the
 * body centre along the bearing through every polygon edge, and the outermost intersection wins.
 * The winning edge is turned outward and mapped through the structure's anchor axes to give a
 * normal. OnSurfaceMemo answers repeat margin queries only while every recorded vessel, body,
 * structure-list and catalogue stamp still matches, and Workspace holds growable arrays and
 * per-vertex ceiling bounds reused from tick to tick.
 */
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Per-tick contact and support-normal lookup for a vessel that may sit on either a planet's analytic
/// surface or the deck of any of the planet's <see cref="StructureDef"/> structures, whichever is
/// outermost at the vessel's angular position. Structures are short polygons, so the support is found
/// by casting the body-radius ray through each nearby structure's polygon edges.
/// </summary>
/// <remarks>
/// Surface contact retains per-body memoisation and reusable scratch spans keyed by terrain and
/// catalogue generation.
/// </remarks>
public static partial class SurfaceContactResolver
{
    /// <summary>
    /// Per-body radius cache keyed by structure, stamped with the terrain version and catalogue
    /// generation it belongs to; both stamps start at -1.
    /// </summary>
    private sealed class StructureAnchorCache
    {
        public int TerrainVersion = -1;
        public int CatalogGeneration = -1;
        public readonly Dictionary<StructureDef, double> Radii = [];
    }
    /// <summary>
    /// A ConditionalWeakTable does not keep its key alive, so a body's anchor cache is released
    /// together with the body.
    /// </summary>
    private static readonly ConditionalWeakTable<CelestialBody, StructureAnchorCache> StructureAnchors = new();

    /// <summary>Rejects striking faces whose penetration will be spent rotating the vessel onto its underside.</summary>
    private static readonly double FaceOnPeakMinDownCos = 1 / Math.Sqrt(1.81);

    /// <summary>
    /// Cache of on-surface results for one vessel pose, keyed by margin. Call Matches first, and
    /// call Reset when it fails, so that TryGet and Add only ever serve results for the stamped
    /// state.
    /// </summary>
    internal sealed class OnSurfaceMemo
    {
        private const int Slots = 4;
        private readonly double[] _margins = new double[Slots];
        private readonly bool[] _results = new bool[Slots];
        private int _count;
        private bool _valid;
        private PreciseVec2 _position;
        private double _angle;
        private int _jointVersion;
        private int _deployableVersion;
        private int _cargoBayVersion;
        private long _physicsRevision;
        private GridBlueprint? _blueprint;
        private CelestialBody? _body;
        private int _terrainVersion;
        private object? _structures;
        private int _catalogGeneration;

        /// <summary>
        /// Position and angle are compared with exact double equality, so any movement at all
        /// invalidates the memo. Blueprint, body and structure list are compared by reference. A
        /// fresh memo never matches because _valid starts false.
        /// </summary>
        public bool Matches(WorldState world, Vessel v) =>
            _valid && _position == v.State.PrecisePosition && _angle == v.State.Angle &&
            _jointVersion == v.State.JointAngle.Version && _deployableVersion == v.State.DeployableFraction.Version &&
            _cargoBayVersion == v.State.CargoBayFraction.Version && _physicsRevision == v.PhysicsRevision &&
            ReferenceEquals(_blueprint, v.Blueprint) && ReferenceEquals(_body, v.PrimaryBody) &&
            _terrainVersion == v.PrimaryBody.TerrainVersion && ReferenceEquals(_structures, world.Structures) && _catalogGeneration == PartCatalog.Generation;

        /// <summary>
        /// Discards all stored margins by zeroing _count, then stamps the current vessel, body,
        /// structure list and catalogue state that Matches will compare against.
        /// </summary>
        public void Reset(WorldState world, Vessel v)
        {
            _valid = true;
            _count = 0;
            _position = v.State.PrecisePosition;
            _angle = v.State.Angle;
            _jointVersion = v.State.JointAngle.Version;
            _deployableVersion = v.State.DeployableFraction.Version;
            _cargoBayVersion = v.State.CargoBayFraction.Version;
            _physicsRevision = v.PhysicsRevision;
            _blueprint = v.Blueprint;
            _body = v.PrimaryBody;
            _terrainVersion = v.PrimaryBody.TerrainVersion;
            _structures = world.Structures;
            _catalogGeneration = PartCatalog.Generation;
        }

        /// <summary>
        /// Linear scan over at most four slots using exact double equality on the margin, so a NaN
        /// margin is never found.
        /// </summary>
        public bool TryGet(double margin, out bool result)
        {
            for (var slot = 0; slot < _count; slot++)
            {
                if (_margins[slot] == margin)
                {
                    result = _results[slot];
                    return true;
                }
            }
            result = false;
            return false;
        }

        public void Add(double margin, bool result)
        {
            // Once all four slots are full, the last slot is overwritten. For example, after
            // margins 0.1, 0.2, 0.3 and 0.4, adding 0.5 replaces 0.4 and keeps the first three.
            var slot = _count < Slots ? _count++ : Slots - 1;
            _margins[slot] = margin;
            _results[slot] = result;
        }
    }

    /// <summary>
    /// Reusable per-vessel scratch state: growable arrays, probe and topple bookkeeping, reach
    /// stamps, and per-vertex ceiling bounds.
    /// </summary>
    internal sealed class Workspace
    {
        /// <summary>
        /// Parallel arrays indexed by vertex: the bearing, the angular half-span and the bounding
        /// radius of a cached ceiling. A negative span marks a vertex as having no valid entry.
        /// </summary>
        private double[] _ceilingTheta = [];
        private double[] _ceilingSpan = [];
        private double[] _ceilingRadius = [];

        public readonly OnSurfaceMemo OnSurface = new();
        public readonly List<Vec2D> Candidates = [];
        public readonly List<string> CandidateParts = [];
        public readonly List<Vec2D> LegFootBodyPoints = [];
        public readonly List<Vec2D> LegFootWorldPoints = [];
        public double[] Penetrations = [];
        public readonly TerrainHeightMemo TerrainHeights = new();
        public Vec2D[] ProbePoints = [];
        public double[] ProbeGaps = [];
        public double[] ProbeImpulses = [];
        /// <summary>
        /// The reach stamps start at -1 as an unset marker.
        /// </summary>
        public int ReachGeneration = -1, ReachDeployVersion = -1, ReachJointVersion = -1, ReachCargoVersion = -1;
        public bool HasToppleProbe;
        public Vec2D ToppleProbePosition;
        public double ToppleProbeAngle;
        public int ToppleProbePoseVersion;
        public double TopplePast;
        public Vec2D TopplePivot;
        public Vec2D ToppleTangent;
        public bool ToppleUnseated, ToppleHasSupport;
        public Vec2D ToppleSeatPivot, ToppleSupportLow, ToppleSupportHigh;
        public bool FaceContact;
        public int ProbeCount;
        public double LastContactSpin;
        public int SpinReversals;
        public object? ReachBlueprint, ReachPhysics, ReachClock;
        public long ReachClockValue;
        public double ReachValue;
        private object? _ceilingField;
        private int _ceilingVersion;

        /// <summary>
        /// Appends to the parallel probe arrays. The first growth is to at least
        /// ContactEdgeMaxSamplesPerEdge and later growths double the size. ProbeImpulses is resized
        /// in step but is not written here, and ProbeCount is never reset by this method.
        /// </summary>
        public void AddProbePoint(Vec2D point, double gap)
        {
            if (ProbeCount == ProbePoints.Length)
            {
                var n = Math.Max(ContactEdgeMaxSamplesPerEdge, ProbePoints.Length * 2);
                Array.Resize(ref ProbePoints, n);
                Array.Resize(ref ProbeGaps, n);
                Array.Resize(ref ProbeImpulses, n);
            }
            ProbePoints[ProbeCount] = point;
            ProbeGaps[ProbeCount] = gap;
            ProbeCount++;
        }

        /// <summary>
        /// Grows to max(count, 2·length + 16) and keeps existing values. For example, length 0 and
        /// count 5 gives 16, and length 16 and count 20 gives 48.
        /// </summary>
        public void EnsurePenetrationCapacity(int count)
        {
            if (Penetrations.Length >= count) return;
            Array.Resize(ref Penetrations, Math.Max(count, Penetrations.Length * 2 + 16));
        }

        public void ResetToppleProbe() => HasToppleProbe = false;

        /// <summary>
        /// All ceiling entries stay valid while both the field reference and the terrain version
        /// are unchanged. Otherwise every entry is marked empty, but the arrays are not shrunk.
        /// </summary>
        public void PrepareCeilings(object field, int terrainVersion)
        {
            if (ReferenceEquals(_ceilingField, field) && _ceilingVersion == terrainVersion) return;
            _ceilingField = field; _ceilingVersion = terrainVersion;
            Array.Fill(_ceilingSpan, -1);
        }

        /// <summary>
        /// Returns -1 when no cached entry covers theta: the vertex is past the arrays, its span is
        /// negative, or the wrapped angular distance exceeds the span. Otherwise it returns 1 when
        /// the radius clears the cached bound by more than skipGap, else 0. For example, bound 100,
        /// radius 100.5 and skipGap 0.2 give 1.
        /// </summary>
        public int CeilingFor(int vertex, double theta, double radius, double skipGap) =>
            vertex >= _ceilingSpan.Length || _ceilingSpan[vertex] < 0 || Math.Abs(Angles.WrapPi(theta - _ceilingTheta[vertex])) > _ceilingSpan[vertex]
                ? -1 : radius - _ceilingRadius[vertex] > skipGap ? 1 : 0;

        /// <summary>
        /// Stores an angular window around theta together with the outer support bound the field
        /// reports inside it, for CeilingFor to reuse.
        /// </summary>
        public void RefreshCeiling(MaterialField2D field, int vertex, double theta, double radius, double clearance)
        {
            // Growth is to the largest of 64, vertex + 1 and twice the current length. Newly added
            // slots are marked empty so they never read as valid zero spans.
            if (vertex >= _ceilingSpan.Length)
            {
                var n = Math.Max(64, Math.Max(vertex + 1, _ceilingSpan.Length * 2));
                var old = _ceilingSpan.Length;
                Array.Resize(ref _ceilingTheta, n); Array.Resize(ref _ceilingSpan, n); Array.Resize(ref _ceilingRadius, n);
                Array.Fill(_ceilingSpan, -1, old, n - old);
            }
            // Half the clearance, capped at 4, turned into an angle by dividing by the radius (at
            // least 1). For example, clearance 2 at radius 1000 gives 0.001 rad, and clearance 20
            // at radius 1000 gives 0.004 rad.
            var span = Math.Min(clearance * 0.5, 4) / Math.Max(radius, 1);
            // When the field reports no bound, the entry is marked empty rather than keeping stale
            // values.
            if (field.TryOuterSupportRadiusBound(theta, span, out var bound))
                (_ceilingTheta[vertex], _ceilingSpan[vertex], _ceilingRadius[vertex]) = (theta, span, bound);
            else _ceilingSpan[vertex] = -1;
        }
    }

    /// <summary>
    /// The outermost structure support found along a bearing: its body-centre radius, its surface normal
    /// and the half-width of the structure it belongs to.
    /// </summary>

    private sealed record DeckTop(Terrain Terrain, double Radius, double Bound, double Carved, double Top);
    // Cached deck tops, keyed by a body's structure list.
    private static readonly ConditionalWeakTable<IReadOnlyList<StructureDef>, DeckTop> DeckTops = new();

    /// <summary>
    /// The largest body-centre radius at which the solid structures can reach bearings within
    /// <paramref name="angularHalfSpan"/> of <paramref name="centreTheta"/> — the bound a neighbourhood search needs
    /// so it cannot miss terrain created from structure support.
    /// </summary>
    internal static double MaxStructureRadiusWithin(WorldState world, Vessel vessel, double centreTheta, double angularHalfSpan)
    {
        // Returns 0 when no structure on the vessel's primary body can reach the queried angular
        // window.
        var body = vessel.PrimaryBody;
        var best = 0.0;
        var structures = world.Structures.ByBody(body.Id);
        for (var i = 0; i < structures.Count; i++)
        {
            var s = structures[i];
            var g = StructureCollisionGeometry.Of(s);
            if (!g.HasGeometry) continue;
            var dAngle = Math.Abs(NormalisedDelta(centreTheta - s.Angle));
            // A pessimistically low radius for the structure's base: the body radius minus the
            // largest terrain height and carved depth, minus any negative offset and the top,
            // floored at 1. A smaller radius widens the angular half-span, so the coarse filter
            // keeps more structures rather than fewer.
            var supportReach = Math.Max(1, body.Radius - body.Terrain.MaxAbsHeightUpperBound - body.Terrain.MaxCarvedDepressionMetres
                + Math.Min(0, s.TerrainOffsetMetres) - g.Top);
            var supportHalfSpan = Math.Atan2(g.HalfWidth, supportReach);
            if (dAngle > angularHalfSpan + supportHalfSpan + 1e-9) continue;
            var baseR = StructureBaseRadius(body, s);
            // The most-outboard solid point on a polygon seen at angular offset d sits at
            // sqrt(R²+t²) * cos(d − atan(t/R)).
            var slopeHalfSpan = Math.Atan2(g.HalfWidth, Math.Max(1, baseR - g.Top));
            if (dAngle > angularHalfSpan + slopeHalfSpan + 1e-9) continue;
            // The widest angle reached within the window, capped at the polygon's own half-span.
            // For example, baseR 1000, top 10 and travel 0.01 give 1010 / cos 0.01 ≈ 1010.05.
            var angularTravel = Math.Min(dAngle + angularHalfSpan, slopeHalfSpan);
            best = Math.Max(best, (baseR + g.Top) / Math.Cos(angularTravel));
        }
        return best;
    }

    /// <summary>Whether any structure polygon lies within <paramref name="reach"/> of the point at bearing
    /// <paramref name="theta"/> and body-centre radius <paramref name="r"/>.</summary>
    private static bool StructureWithinReach(WorldState world, CelestialBody body, double theta, double r, double reach)
    {
        var structures = world.Structures.ByBody(body.Id);
        if (structures.Count == 0) return false;
        // The angular half-width of a circle of radius reach seen from radius r. Clamping to 1
        // keeps Asin defined when reach ≥ r, which gives π/2. For example, reach 10 at r 1000
        // gives about 0.01 rad.
        var slop = Math.Asin(Math.Min(1, reach / r));
        var reachSquared = reach * reach;
        for (var si = 0; si < structures.Count; si++)
        {
            var s = structures[si];
            var g = StructureCollisionGeometry.Of(s);
            if (!g.HasGeometry) continue;
            var dAngle = NormalisedDelta(theta - s.Angle);
            var supportReach = Math.Max(1, body.Radius - body.Terrain.MaxAbsHeightUpperBound - body.Terrain.MaxCarvedDepressionMetres
                + Math.Min(0, s.TerrainOffsetMetres) - g.Top);
            if (Math.Abs(dAngle) > slop + Math.Atan2(g.HalfWidth, supportReach) + 1e-9) continue;
            var baseR = StructureBaseRadius(body, s);
            var sin = Math.Sin(dAngle);
            var cos = Math.Cos(dAngle);
            // The query point in the structure's frame, with its origin at the base radius and y
            // pointing outward: (r·sin d, r·cos d − baseR). At d = 0 this is (0, r − baseR).
            var centre = new Vec2D(r * sin, baseR * (cos - 1) + (r - baseR) * cos);
            for (var pi = 0; pi < g.Polygons.Count; pi++)
            {
                var pts = g.Polygons[pi];
                var inside = false;
                for (var i = 0; i < pts.Count; i++)
                {
                    var a = pts[i];
                    var b = pts[(i + 1) % pts.Count];
                    var e = b - a;
                    var w = centre - a;
                    // The closest point on the edge is found by clamping the projection to the
                    // segment. The 1e-18 floor avoids dividing by zero on a zero-length edge.
                    var u = Math.Clamp(w.Dot(e) / Math.Max(e.LengthSquared, 1e-18), 0, 1);
                    if ((w - e * u).LengthSquared <= reachSquared) return true;
                    // Even-odd crossing test. Horizontal edges fail the first condition, so the
                    // division by e.Y never sees zero.
                    if ((a.Y > centre.Y) != b.Y > centre.Y && centre.X < a.X + (centre.Y - a.Y) * e.X / e.Y) inside = !inside;
                }
                // A point inside a polygon counts as within reach even when every edge is farther
                // than reach.
                if (inside) return true;
            }
        }
        return false;
    }

    /// <summary>Outermost structure support at angle <paramref name="theta"/>, or null if none.</summary>
    private static StructureSurfaceHit? StructureSurfaceAt(WorldState world, Vessel vessel, double theta) =>
        StructureSurfaceAt(world, vessel, theta, StructureSurfaceQuery.All(world, vessel));

    private static StructureSurfaceHit? StructureSurfaceAt(WorldState world, Vessel vessel, double theta, StructureSurfaceQuery query) =>
        StructureSurfaceAt(world, vessel.PrimaryBody, theta, query);

    /// <summary>The exact support normal for a contact already resolved to a structure's fixed slope.</summary>
    public static Vec2D StructureSupportNormalAt(WorldState world, Vessel vessel, double theta, double supportRadius)
    {
        var hit = StructureSurfaceAt(world, vessel, theta);
        // Returns zero when there is no hit or the hit radius differs by 0.02 or more. The negated
        // comparison also rejects NaN.
        if (hit is not { } slope || !(Math.Abs(slope.Radius - supportRadius) < 0.02)) return Vec2D.Zero;
        return slope.Normal;
    }

    /// <summary>The radius of the outermost structure support surface at a bearing, or null if none.</summary>
    public static double? StructureDeckRadiusAt(WorldState world, CelestialBody body, double theta)
    {
        var structures = world.Structures.ByBody(body.Id);
        if (structures.Count == 0) return null;
        var hit = StructureSurfaceAt(world, body, theta, StructureSurfaceQuery.All(structures));
        return hit is { } decision ? decision.Radius : null;
    }

    private static StructureSurfaceHit? StructureSurfaceAt(WorldState world, CelestialBody body, double theta, StructureSurfaceQuery query)
    {
        // Radii are kept only when positive, so best = 0 means nothing was hit.
        if (query.IsEmpty) return null;
        var best = 0.0;
        var bestSlopeHalfWidth = 0.0;
        var relief = Vec2D.Zero;
        var reliefStart = Vec2D.Zero;
        var radial = Vec2D.Zero;
        var axisY = Vec2D.Zero;
        var structures = query.Structures;
        for (var si = 0; si < structures.Count; si++)
        {
            if (!query.Contains(si)) continue;
            var s = structures[si];
            var g = StructureCollisionGeometry.Of(s);
            if (!g.HasGeometry) continue;
            var dAngle = NormalisedDelta(theta - s.Angle);
            // Prefiltered queries have already passed the coarse angular test, so only the tighter
            // slope test below applies.
            if (!query.Prefiltered)
            {
                var supportReach = Math.Max(1, body.Radius - body.Terrain.MaxAbsHeightUpperBound - body.Terrain.MaxCarvedDepressionMetres
                    + Math.Min(0, s.TerrainOffsetMetres) - g.Top);
                var supportHalfSpan = Math.Atan2(g.HalfWidth, supportReach);
                if (Math.Abs(dAngle) > supportHalfSpan + 1e-9) continue;
            }
            var baseR = StructureBaseRadius(body, s);
            var slopeHalfSpan = Math.Atan2(g.HalfWidth, Math.Max(1, baseR - g.Top));
            if (Math.Abs(dAngle) > slopeHalfSpan + 1e-9) continue;
            var sin = Math.Sin(dAngle);
            var cos = Math.Cos(dAngle);
            // pivot is the point at radius baseR on the bearing, in the structure's frame. The ray
            // pivot + castAlong·t passes through the body centre at t = −baseR, so t is the
            // distance beyond baseR.
            var pivot = new Vec2D(baseR * sin, baseR * (cos - 1));
            var castAlong = new Vec2D(sin, cos);
            var anchorAlong = new Vec2D(-g.AnchorSin, g.AnchorCos);
            var anchorAcross = new Vec2D(g.AnchorCos, g.AnchorSin);
            for (var pi = 0; pi < g.Polygons.Count; pi++)
            {
                var pts = g.Polygons[pi];
                var n = pts.Count;
                for (var ei = 0; ei < n; ei++)
                {
                    var a = pts[ei];
                    var e = pts[(ei + 1) % n] - a;
                    var denom = castAlong.Cross(e);
                    // Edges parallel to the ray cannot be crossed and are skipped.
                    if (Math.Abs(denom) <= 1e-12) continue;
                    var w = a - pivot;
                    // t is the position along the ray and u is the fraction along the edge. A
                    // 1e-10 tolerance on u keeps hits at shared vertices.
                    var t = w.Cross(e) / denom;
                    var u = w.Cross(castAlong) / denom;
                    if (u < -1e-10 || u > 1 + 1e-10) continue;
                    var r = baseR + t;
                    // Keeps the single outermost crossing over all edges, polygons and structures.
                    // On a tie the first crossing found is kept.
                    if (r > best && r > 0)
                    {
                        best = r; relief = e; reliefStart = castAlong; radial = anchorAlong; axisY = anchorAcross;
                        bestSlopeHalfWidth = g.HalfWidth;
                    }
                }
            }
        }
        if (best <= 0) return null;
        // Perpendicular to the winning edge, flipped so it points along the cast direction. Its
        // components are then weighted onto the winning structure's anchor axes to form the
        // normal.
        var reliefTangent = new Vec2D(-relief.Y, relief.X).Normalized();
        if (reliefTangent.Dot(reliefStart) < 0) reliefTangent = -reliefTangent;
        var normal = (radial * reliefTangent.X + axisY * reliefTangent.Y).Normalized();
        // The half-width returned is the one from the structure that owns the winning edge.
        return new StructureSurfaceHit(best, normal, bestSlopeHalfWidth);
    }

    /// <summary>
    /// C#'s % keeps the sign of the dividend, so the remainder lies in (−2π, 2π) and is then folded
    /// into [−π, π]. For example, 7 becomes 0.717 and −4 becomes 2.283.
    /// </summary>
    private static double NormalisedDelta(double a)
    {
        a %= 2 * Math.PI;
        if (a > Math.PI) a -= 2 * Math.PI;
        if (a < -Math.PI) a += 2 * Math.PI;
        return a;
    }

    private readonly record struct PartAxisBasis(Vec2D XAxis, Vec2D YAxis);

    private readonly partial record struct SurfaceContact(Vec2D Normal, Vec2D Radial, Vec2D Tangent, Vec2D OffsetFromCenter, double Penetration,
        double SupportMidTangent, double SupportHalfWidth, bool UsesCollider, Vec2D JointSweep = default)
    {
        // Backing fields of the properties declared in SurfaceContactResolver.ContactTypes.cs.
        private readonly double _supportMidTangent = SupportMidTangent, _supportHalfWidth = SupportHalfWidth;
        private readonly bool _usesCollider = UsesCollider;
        private readonly Vec2D _jointSweep = JointSweep;
    }
}
