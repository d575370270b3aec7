/*
 * Keeps a vessel's collision polygons in body space and places them into world poses on demand.
 * Refresh rebuilds the polygon set from the blueprint when the blueprint, structure or catalog
 * generation changes. It re-poses the polygons when joint, deploy or cargo versions move, and each
 * such change bumps BodyVersion. Two views, terrain (walls left out) and contact (fill left out,
 * or shared with terrain), memoize their placed world lists by exact pose and by per-polygon body
 * stamps. A twin of the contact view serves a previous substep's pose separately. Fluid moments
 * per polygon and per part are recomputed lazily once per BodyVersion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
namespace GarleZa.Core.Sim;
/// <summary>
/// The per-vessel cache behind the rigid collider (Vessel.ColliderWork): the
/// shell polygons, the deployable pieces already resolved and the pose buffers.
/// </summary>
internal sealed partial class VesselColliderWorkspace
{
    /// <summary>
    /// Overhang tolerance used in Build: a polygon counts as past its part's silhouette box only
    /// when some side sticks out by more than 5 mm beyond that box.
    /// </summary>
    internal const double PastBoxFloorMetres = 0.005;
    /// <summary>
    /// Half-width of the fraction window used to finite-difference a deploy motion: at fraction 0.5
    /// the pieces are resolved at 0.49 and 0.51; at fraction 0 the lower end clamps to 0, so the
    /// window is only 0.01 wide.
    /// </summary>
    private const double SweepFractionSpan = 0.01;

    /// <summary>
    /// These -1 values are compared against the vessel's current versions and the catalog
    /// generation; any mismatch makes Refresh rebuild or re-pose.
    /// </summary>
    private int _generation = -1;
    private int _jointVersion = -1;
    private int _deployVersion = -1;
    private int _cargoVersion = -1;
    private GridBlueprint? _blueprint;
    private Assembly? _structure;
    private Polygon[] _polygons = Array.Empty<Polygon>();
    private DeployPart[] _deployParts = Array.Empty<DeployPart>();
    /// <summary>
    /// Largest BottomY over fixed-shape polygons and every deploy's FixedBottom, combined at the
    /// end of Refresh; negative infinity means no polygon qualified.
    /// </summary>
    private double _fixedBottom = double.NegativeInfinity;
    /// <summary>
    /// Largest RadiusSquared over posed polygons that belong to no deployable, neither as piece nor
    /// as stowed polygon; recomputed only when joints move.
    /// </summary>
    private double _fixedRadius2;
    /// <summary>
    /// Same maximum of BottomY, but only over the non-deploy fixed shapes, so unmoved deploys can
    /// be folded back in without re-posing them.
    /// </summary>
    private double _fixedPartsBottom = double.NegativeInfinity;
    private ulong _bodyStamp;
    /// <summary>
    /// Scratch list reused each Refresh to hold the deployables whose pieces were resolved again in
    /// that pass.
    /// </summary>
    private readonly List<DeployPart> _movedDeploys = new();
    private double _radius;
    /// <summary>
    /// _sweepStart stays null until SweepStartIndexAt first twins the contact view; Build resets it
    /// because a twin's buffers are sized from the old polygon set.
    /// </summary>
    private View _terrain = new(), _contact = new(), _sweepStart = null!;
    /// <summary>
    /// Fluid caches: the shapes are filled in the order of the active terrain members and are valid
    /// while _fluidShapeVersion equals BodyVersion.
    /// </summary>
    private WaterDisplacement.Shape[] _fluidShapes = Array.Empty<WaterDisplacement.Shape>();
    private WaterDisplacement.Shape[] _fluidPartShapes = Array.Empty<WaterDisplacement.Shape>();
    private bool[] _fluidPartStableAxes = Array.Empty<bool>();
    private ulong _fluidShapeVersion;
    private int _fluidShapeCount;
    private int _fluidPartCount;
    /// <summary>
    /// Memo of the last pose requested through the terrain view; comparing against it decides
    /// whether WorldVersion moves.
    /// </summary>
    private bool _terrainPoseValid;
    private Vec2D _terrainPosition;
    private double _terrainAngle;

    /// <summary>
    /// The workspace lives on the vessel and is created on first use; every call refreshes it, so
    /// the geometry returned always matches the vessel's current state versions.
    /// </summary>
    internal static VesselColliderWorkspace For(Vessel vessel)
    {
        var w = vessel.ColliderWork ??= new VesselColliderWorkspace();
        w.Refresh(vessel);
        return w;
    }

    /// <summary>
    /// Square root of the largest squared centre-to-vertex distance over the fixed and deploy
    /// polygons, as computed at the end of Refresh.
    /// </summary>
    internal double BoundingRadius => _radius;
    internal int PolygonCount => _polygons.Length;
    internal long PolygonsVisited { get; private set; }
    /// <summary>
    /// Diagnostic counters: PolygonsPlaced counts every polygon transformed into world space,
    /// including single-polygon probes, and DeploysResolved counts each deploy re-resolution.
    /// </summary>
    internal long PolygonsPlaced { get; private set; }
    internal long DeploysResolved { get; private set; }
    /// <summary>
    /// Incremented whenever the terrain pose requested differs from the previous one, or is
    /// requested for the first time after an Invalidate.
    /// </summary>
    internal ulong WorldVersion { get; private set; }
    /// <summary>
    /// Incremented by every Invalidate; the fluid caches compare against it.
    /// </summary>
    internal ulong BodyVersion { get; private set; }
    internal ReadOnlySpan<WaterDisplacement.Shape> FluidShapes
    {
        get
        {
            // Already computed for this body version, so the cached prefix is returned.
            if (_fluidShapeVersion == BodyVersion)
                return _fluidShapes.AsSpan(0, _fluidShapeCount);
            // There is at most one shape per terrain member, so the buffer is grown to that count
            // and is never shrunk.
            if (_fluidShapes.Length < _terrain.Members.Length)
                _fluidShapes = new WaterDisplacement.Shape[_terrain.Members.Length];
            var parts = _blueprint == null ? null : FluidDisplacementParts.Of(_blueprint);
            int partCount = parts?.Count ?? 0;
            if (_fluidPartShapes.Length < partCount)
            {
                _fluidPartShapes = new WaterDisplacement.Shape[partCount];
                _fluidPartStableAxes = new bool[partCount];
            }
            // Only the used prefix is cleared so that each part's Combined accumulation starts
            // from a default shape in every body version.
            Array.Clear(_fluidPartShapes, 0, partCount);
            _fluidPartCount = partCount;
            _fluidShapeCount = 0;
            for (int m = 0; m < _terrain.Members.Length; m++)
            {
                var polygon = _polygons[_terrain.Members[m]];
                if (!polygon.Active) continue;
                WaterDisplacement.Shape shape;
                if (polygon.IsCircularWheel)
                {
                    // A circular wheel uses the circle through its first vertex: with radius r,
                    // the area is πr² and each axis's central second moment is πr⁴/4, which equals
                    // area·r²/4. For r = 2, area ≈ 12.57 and each moment ≈ 12.57, with a zero
                    // cross term.
                    var ridSquared = (polygon.Body[0] - polygon.Centre).LengthSquared;
                    var circleArea = Math.PI * ridSquared;
                    var quarterArea = circleArea * ridSquared * 0.25;
                    shape = new(circleArea, polygon.Centre, new(quarterArea, quarterArea, 0));
                }
                else shape = WaterDisplacement.ShapeMoments(polygon.Body);
                // Shapes are stored in the order of the active terrain members; FluidBounds and
                // MeasurePartGeometry walk the same order and depend on it.
                _fluidShapes[_fluidShapeCount++] = shape;
                if (parts != null && parts.TryIndexOf(polygon.PartId, out var partIndex))
                    _fluidPartShapes[partIndex] = _fluidPartShapes[partIndex].Combined(shape);
            }
            // Degeneracy is per part, not per vessel.
            for (int p = 0; p < partCount; p++)
            {
                // The principal axes are well defined only when the two eigenvalues of the central
                // moment tensor differ. The squared eigenvalue gap is (Ixx−Iyy)²+4Ixy², and it is
                // compared against 1e-8 times the trace squared. A square gives Ixx = Iyy and Ixy
                // = 0, so its flag is false.
                var central = _fluidPartShapes[p].Central;
                var spread = central.Xx - central.Yy;
                var extent = central.Xx + central.Yy;
                _fluidPartStableAxes[p] = spread * spread + 4 * central.Xy * central.Xy
                    > 1e-8 * extent * extent;
            }
            _fluidShapeVersion = BodyVersion;
            return _fluidShapes.AsSpan(0, _fluidShapeCount);
        }
    }
    /// <summary>
    /// Reads the flags from the last fluid computation, so FluidShapes or FluidPartShapes must have
    /// run for the current body version first.
    /// </summary>
    internal bool FluidPartHasStableAxis(int partIndex) => _fluidPartStableAxes[partIndex];
    internal ReadOnlySpan<WaterDisplacement.Shape> FluidPartShapes
    {
        get
        {
            // Touching FluidShapes recomputes the per-part shapes when the body version has moved.
            _ = FluidShapes;
            return _fluidPartShapes.AsSpan(0, _fluidPartCount);
        }
    }
    /// <summary>
    /// Writes an axis-aligned centre and half-extent for each active terrain member, in FluidShapes
    /// order; both spans must hold at least that many entries. A circular wheel gets the square
    /// around its circle.
    /// </summary>
    internal void FluidBounds(Span<Vec2D> centres, Span<Vec2D> extents)
    {
        int n = 0;
        foreach (int m in _terrain.Members)
        {
            var p = _polygons[m];
            if (!p.Active) continue;
            var lo = new Vec2D(double.PositiveInfinity, double.PositiveInfinity);
            var hi = new Vec2D(double.NegativeInfinity, double.NegativeInfinity);
            if (p.IsCircularWheel)
            {
                var rid = (p.Body[0] - p.Centre).Length;
                lo = p.Centre - new Vec2D(rid, rid);
                hi = p.Centre + new Vec2D(rid, rid);
            }
            else foreach (var v in p.Body)
            {
                lo = new(Math.Min(lo.X, v.X), Math.Min(lo.Y, v.Y));
                hi = new(Math.Max(hi.X, v.X), Math.Max(hi.Y, v.Y));
            }
            centres[n] = (lo + hi) * 0.5;
            extents[n++] = (hi - lo) * 0.5;
        }
    }

    /// <summary>
    /// Fills areas and first moments indexed by the part index from parts, and zeroes them first;
    /// both arrays must be at least as long as the part count.
    /// </summary>
    internal void MeasurePartGeometry(
        FluidDisplacementParts parts,
        double[] areas,
        Vec2D[] moments)
    {
        Array.Clear(areas);
        Array.Clear(moments);
        var shapes = FluidShapes;
        int n = 0;
        for (int m = 0; m < _terrain.Members.Length; m++)
        {
            var p = _polygons[_terrain.Members[m]];
            if (!p.Active) continue;
            // n advances for every active polygon before the part lookup, so shapes stay paired
            // with their polygons even when a polygon's part is not listed.
            var shape = shapes[n++];
            if (!parts.TryIndexOf(p.PartId, out var i)) continue;
            areas[i] += shape.Area;
            // Accumulated as the moment itself so the parts stay additive
            // wherever they are put back together.
            moments[i] += shape.Centre * shape.Area;
        }
    }

    /// <summary>
    /// Places the terrain view, which leaves out the shell walls, and records the pose so
    /// WorldVersion tracks any change.
    /// </summary>
    internal List<VesselCollisionGeometry.WorldPolygon> At(Vec2D position, double angle)
    {
        RequestTerrainPose(position, angle);
        return Place(_terrain, position, angle);
    }

    private void RequestTerrainPose(Vec2D position, double angle)
    {
        // Uses exact equality, so any difference in position or angle, however small, counts as a
        // new world pose.
        if (!_terrainPoseValid
            || !_terrainPosition.Equals(position)
            || _terrainAngle != angle)
            WorldVersion++;
        _terrainPoseValid = true;
        _terrainPosition = position;
        _terrainAngle = angle;
    }

    /// <summary>
    /// The previous integrated substep's pose, served from its own buffers
    /// and neither disturbing the current pose nor the memo behind
    /// <see cref="At"/>.
    /// </summary>
    internal List<VesselCollisionGeometry.WorldPolygon> SweepStartAt(Vec2D position, double angle)
    {
        SweepStartIndexAt(position, angle, out var polygons, index: false);
        return polygons;
    }

    internal ContactPolygonIndex SweepStartIndexAt(
        Vec2D position,
        double angle,
        out List<VesselCollisionGeometry.WorldPolygon> polygons,
        bool index = true)
    {
        // When the contact view has not been placed yet, or already sits at this pose, the
        // previous pose is simply the live contact pose and no separate buffers are needed.
        var source = _contact;
        if (!source.Valid
            || (source.Position.Equals(position) && source.Angle == angle))
        {
            if (index) return ContactIndexAt(position, angle, out polygons);
            polygons = ContactAt(position, angle);
            return null!;
        }
        // When contact shares the terrain view, the sweep pose is recorded as a terrain pose
        // request, which bumps WorldVersion if it differs from the last one.
        if (ReferenceEquals(source, _terrain))
            RequestTerrainPose(position, angle);
        // The twin is built lazily and shares the source's member list, but has its own vertex and
        // cache buffers, so placing it leaves the contact view's world polygons untouched.
        var view = _sweepStart ?? (_sweepStart = Twin(source));
        polygons = Place(view, position, angle);
        if (!index) return null!;
        // The index is rebuilt only after Place has marked it stale, that is, after the twin was
        // placed at a new pose or the body changed.
        view.Index ??= new();
        if (!view.IndexValid)
        {
            view.Index.Rebuild(polygons);
            view.IndexValid = true;
        }
        return view.Index;
    }

    /// <summary>
    /// Builds a view over the same members with fresh buffers sized per member. It gets no probe
    /// buffers, because ContactPolygonAt only ever probes the contact view.
    /// </summary>
    private static View Twin(View source)
    {
        int count = source.Members.Length;
        var twin = new View
        {
            Members = source.Members,
            Vertices = new Vec2D[count][],
            PlacedMembers = new int[count],
            Cached = new VesselCollisionGeometry.WorldPolygon[count],
            Stamps = new ulong[count],
        };
        for (int i = 0; i < count; i++)
            twin.Vertices[i] = new Vec2D[source.Vertices[i].Length];
        return twin;
    }

    /// <summary>The live pose: the hull, fairings and deploy-shapes that fly.</summary>
    internal List<VesselCollisionGeometry.WorldPolygon> ContactAt(Vec2D position, double angle)
        => ReferenceEquals(_contact, _terrain) ? At(position, angle) : Place(_contact, position, angle);

    /// <summary>
    /// Places the contact view and returns its spatial index, rebuilding it only when the last
    /// Place left it stale.
    /// </summary>
    internal ContactPolygonIndex ContactIndexAt(
        Vec2D position,
        double angle,
        out List<VesselCollisionGeometry.WorldPolygon> polygons)
    {
        polygons = ContactAt(position, angle);
        var view = ReferenceEquals(_contact, _terrain) ? _terrain : _contact;
        view.Index ??= new();
        if (!view.IndexValid)
        {
            view.Index.Rebuild(polygons);
            view.IndexValid = true;
        }
        return view.Index;
    }

    /// <summary>
    /// Returns one contact polygon by ordinal, meaning its position in the placed list at the
    /// contact view's cached pose.
    /// </summary>
    internal VesselCollisionGeometry.WorldPolygon ContactPolygonAt(Vec2D position, double angle, int ordinal)
    {
        var view = _contact;
        // With no cached placement, or at the cached pose, the answer comes from the full placed
        // list.
        if (!view.Valid || (view.Position.Equals(position) && view.Angle == angle))
        {
            var cached = view.Valid ? view.World : ContactAt(position, angle);
            // Usually the ordinal equals the list index; the uint cast also rejects negative
            // ordinals. The linear scan below covers any list whose ordinals do not line up.
            if ((uint)ordinal < (uint)cached.Count && cached[ordinal].CacheOrdinal == ordinal)
                return cached[ordinal];
            for (int i = 0; i < cached.Count; i++)
                if (cached[i].CacheOrdinal == ordinal)
                    return cached[i];
            throw new InvalidOperationException("Collision polygon ordinal is missing.");
        }
        // Another pose places only the asked polygon, into its own probe
        // buffer, so the cached pose stays intact.
        if ((uint)ordinal >= (uint)view.World.Count)
            throw new InvalidOperationException("Collision polygon ordinal is missing.");
        // PlacedMembers from the last Place maps the ordinal back to its member slot, so the
        // ordinal must come from a placement at the cached pose.
        int local = view.PlacedMembers[ordinal];
        var polygon = _polygons[view.Members[local]];
        // The probe buffer is allocated once per member and overwritten by each later probe of
        // that member, so a returned probe polygon is valid only until the next probe of the same
        // member.
        var vertices = view.ProbeVertices[local]
            ?? (view.ProbeVertices[local] = new Vec2D[polygon.Body.Length]);
        PolygonsPlaced++;
        return PlacePolygon(polygon, new(angle, position), vertices, ordinal);
    }

    private List<VesselCollisionGeometry.WorldPolygon> Place(View view, Vec2D position, double angle)
    {
        // At an exact pose match with a valid placement, the same list instance is returned
        // unchanged.
        if (view.Valid && view.Position.Equals(position) && view.Angle == angle)
            return view.World;
        // A placement is reused only while neither the pose nor the body moved.
        bool sameTransform = view.HasTransform
            && view.Position.Equals(position)
            && view.Angle == angle;
        // Valid is set before placing and IndexValid is cleared, so any index built from the
        // previous list is rebuilt on its next request.
        view.Position = position;
        view.Angle = angle;
        view.Valid = true;
        view.IndexValid = false;
        view.HasTransform = true;
        // The list is reused, so callers holding the previous result see it replaced.
        view.World.Clear();
        var transform = new SegmentTransform(angle, position);
        for (int m = 0; m < view.Members.Length; m++)
        {
            var polygon = _polygons[view.Members[m]];
            if (!polygon.Active) continue;
            // Ordinals count only active members, so each one is mapped back to its member slot
            // here.
            view.PlacedMembers[view.World.Count] = m;
            // After an Invalidate at an unchanged pose, a member whose BodyStamp did not change
            // keeps its world polygon and only gets its ordinal updated.
            if (sameTransform && view.Stamps[m] == polygon.BodyStamp)
            {
                // The ordinal is rewritten on a copy because inactive members can shift the
                // positions of the later members.
                view.World.Add(view.Cached[m] with { CacheOrdinal = view.World.Count });
                continue;
            }
            PolygonsPlaced++;
            // The vertices are written into the member's own buffer, so the previous world polygon
            // for this member, which shares that buffer, is overwritten too.
            view.Cached[m] = PlacePolygon(polygon, transform, view.Vertices[m], view.World.Count);
            view.World.Add(view.Cached[m]);
            view.Stamps[m] = polygon.BodyStamp;
        }
        return view.World;
    }

    /// <summary>
    /// The single arithmetic behind <see cref="Place"/>, writing into the
    /// caller's buffer.
    /// </summary>
    private static VesselCollisionGeometry.WorldPolygon PlacePolygon(
        Polygon polygon,
        SegmentTransform transform,
        Vec2D[] world,
        int ordinal)
    {
        // The bounding box is taken over the transformed vertices, while the radius uses
        // body-space distances from the centre, which rotation does not change.
        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity,
            minY = double.PositiveInfinity, maxY = double.NegativeInfinity,
            ridiusSquared = 0;
        for (int i = 0; i < polygon.Body.Length; i++)
        {
            var v = transform.Apply(polygon.Body[i]);
            world[i] = v;
            minX = Math.Min(minX, v.X);
            maxX = Math.Max(maxX, v.X);
            minY = Math.Min(minY, v.Y);
            maxY = Math.Max(maxY, v.Y);
            ridiusSquared = Math.Max(ridiusSquared, (polygon.Body[i] - polygon.Centre).LengthSquared);
        }
        return new(
            polygon.PartId, world, transform.Apply(polygon.Centre),
            minX, maxX, minY, maxY, Math.Sqrt(ridiusSquared), polygon.IsWheel, ordinal,
            polygon.IsCircularWheel, polygon.Groups);
    }

    /// <summary>
    /// Cheap when nothing moved: structural changes rebuild, joint and cargo changes re-pose
    /// everything, and deploy fraction changes re-resolve and re-pose only the affected
    /// deployables.
    /// </summary>
    private void Refresh(Vessel vessel)
    {
        bool rebuilt = !ReferenceEquals(_blueprint, vessel.Blueprint)
            || !ReferenceEquals(_structure, vessel.Structure)
            || _generation != PartCatalog.Generation;
        if (rebuilt) Build(vessel);
        var state = vessel.State;
        // A cargo bay fraction change is handled like joint motion, so every polygon is posed
        // again.
        bool jointsMoved = rebuilt
            || _jointVersion != state.JointAngle.Version
            || _cargoVersion != state.CargoBayFraction.Version;
        if (!jointsMoved && _deployVersion == state.DeployableFraction.Version) return;
        _jointVersion = state.JointAngle.Version;
        _deployVersion = state.DeployableFraction.Version;
        _cargoVersion = state.CargoBayFraction.Version;
        // Without a blueprint the body is empty, but the views are still invalidated so no stale
        // placement survives.
        if (_blueprint == null)
        {
            Invalidate();
            _radius = 0;
            _fixedBottom = double.NegativeInfinity;
            return;
        }
        _movedDeploys.Clear();
        // A deployable is resolved again when it has never been resolved, when its fraction
        // changed, or when joints moved, because its pieces depend on the surrounding pose.
        for (int i = 0; i < _deployParts.Length; i++)
        {
            var deploy = _deployParts[i];
            double fraction = DeployableTweenResolver.FractionFor(vessel, deploy.Part.InstanceId);
            if (deploy.Resolved && deploy.Fraction == fraction && !jointsMoved) continue;
            deploy.Fraction = fraction;
            deploy.Resolved = true;
            deploy.Pieces = VesselCollisionGeometry.ResolveDeployable(
                vessel, deploy.Part.InstanceId, deploy.Def.Deploy!, fraction);
            DeploysResolved++;
            _movedDeploys.Add(deploy);
        }
        // Nothing changed shape, so the placements and cached extents stay valid.
        if (!jointsMoved && _movedDeploys.Count == 0) return;
        Invalidate();
        var pose = VesselPoseWorkspace.For(vessel);
        if (jointsMoved)
        {
            // Deploy-owned and stowed polygons are left out here, because their extent is tracked
            // per DeployPart and combined below.
            _fixedRadius2 = 0;
            _fixedPartsBottom = double.NegativeInfinity;
            for (int i = 0; i < _polygons.Length; i++)
            {
                var polygon = _polygons[i];
                if (!Pose(vessel, pose, polygon) || polygon.Deploy != null || polygon.StowedOf != null)
                    continue;
                _fixedRadius2 = Math.Max(_fixedRadius2, polygon.RadiusSquared);
                if (CountsAsFixedShape(polygon) && polygon.BottomY > _fixedPartsBottom)
                    _fixedPartsBottom = polygon.BottomY;
            }
        }
        for (int i = 0; i < _movedDeploys.Count; i++)
        {
            var deploy = _movedDeploys[i];
            deploy.Radius2 = 0;
            deploy.FixedBottom = double.NegativeInfinity;
            // Polygons covers a deployable's pieces and its stowed static polygons. When joints
            // moved, Pose already ran above for every polygon, so only the Active flag is read
            // here.
            for (int p = 0; p < deploy.Polygons.Length; p++)
            {
                var polygon = _polygons[deploy.Polygons[p]];
                if (!(jointsMoved ? polygon.Active : Pose(vessel, pose, polygon))) continue;
                deploy.Radius2 = Math.Max(deploy.Radius2, polygon.RadiusSquared);
                if (CountsAsFixedShape(polygon) && polygon.BottomY > deploy.FixedBottom)
                    deploy.FixedBottom = polygon.BottomY;
            }
        }
        // The result is the maximum over the fixed shapes and every deployable, moved or not, so
        // the cached values of unmoved deployables still count.
        double r2 = _fixedRadius2, bottom = _fixedPartsBottom;
        for (int i = 0; i < _deployParts.Length; i++)
        {
            r2 = Math.Max(r2, _deployParts[i].Radius2);
            bottom = Math.Max(bottom, _deployParts[i].FixedBottom);
        }
        _radius = Math.Sqrt(r2);
        _fixedBottom = bottom;
    }

    /// <summary>
    /// Moves the body version on and marks every view's placed pose stale.
    /// </summary>
    private void Invalidate()
    {
        // Views keep HasTransform, so a later Place at the same pose can still reuse members whose
        // body stamp did not change.
        BodyVersion++;
        _terrain.Valid = false;
        _contact.Valid = false;
        _terrainPoseValid = false;
        if (_sweepStart != null) _sweepStart.Valid = false;
    }

    /// <summary>
    /// Past its own part's collider box, not past the union over parts.
    /// </summary>
    private static bool CountsAsFixedShape(Polygon polygon) =>
        polygon.PastItsBox
        && !polygon.IsWheel
        && polygon.Role != ShellRole.Wall
        && polygon.Deploy == null
        && (polygon.StowedOf == null || polygon.IsRestPiece);

    /// <summary>
    /// Refreshes first, so the value returned reflects the vessel's current joint, deploy and cargo
    /// state.
    /// </summary>
    internal double FixedShapeBottom(Vessel vessel)
    {
        Refresh(vessel);
        return _fixedBottom;
    }

    /// <summary>
    /// Rebuilds the polygon set: static hull polygons, shell walls, one-side cargo bay halves,
    /// deployable collider pieces, and piston frames, followed by the deploy index and both views.
    /// </summary>
    private void Build(Vessel vessel)
    {
        _blueprint = vessel.Blueprint;
        _structure = vessel.Structure;
        _generation = PartCatalog.Generation;
        var polygons = new List<Polygon>();
        var deploys = new List<DeployPart>();
        // When every part has its collider disabled, the whole hull is kept anyway, as fill.
        bool phantomHull = false;
        if (_blueprint != null)
        {
            // Ordinal comparison is used so that part ids match exactly.
            var shellPartIds = new HashSet<string>(StringComparer.Ordinal);
            // A part that carries a shell wall contributes its interior as fill.
            var walls = BlueprintCollisionGeometry.ShellWallPolygons(_blueprint);
            foreach (var wall in walls)
                shellPartIds.Add(wall.PartInstanceId);
            var locals = BlueprintCollisionGeometry.StaticPolygons(_blueprint);
            phantomHull = IsPhantomHull(_blueprint);
            // Part extents are measured from the blueprint's bounding-box centre.
            var physics = GridBlueprintPhysics.Of(_blueprint);
            // Centre of the blueprint's bounding box, subtracted from the part silhouette extents
            // so they line up with the local polygon coordinates.
            var localCentre = new Vec2D(
                (physics.BboxMin.Item1 + physics.BboxMax.Item1) / 2,
                (physics.BboxMin.Item2 + physics.BboxMax.Item2) / 2);
            for (int i = 0; i < locals.Count; i++)
            {
                var local = locals[i];
                var part = _blueprint.ByInstanceId(local.PartInstanceId);
                // A polygon is kept when it has no part, when its part's collider is enabled, or
                // when the hull is phantom.
                if (part == null || !part.ColliderDisabled || phantomHull)
                {
                    AddLocalPolygon(
                        polygons, local, part,
                        phantomHull || shellPartIds.Contains(local.PartInstanceId)
                            ? ShellRole.Fill
                            : ShellRole.Solid);
                    if (part != null)
                    {
                        var def = PartCatalog.Resolve(part);
                        if (def != null)
                        {
                            var extents = GridBlueprintPhysics.PartSilhouetteExtents(part, def);
                            // Compares the polygon's source bounds, before the Y flip, against the
                            // part's extents shifted by the centre and widened by 5 mm. For
                            // example, an extent minimum X of 0 with a centre X of 1 gives a limit
                            // of −1.005, so a MinX of −1.01 counts as past the box.
                            polygons[^1].PastItsBox =
                                local.MinX < extents.Item1 - localCentre.X - PastBoxFloorMetres
                                || local.MaxX > extents.Item3 - localCentre.X + PastBoxFloorMetres
                                || local.MinY < extents.Item2 - localCentre.Y - PastBoxFloorMetres
                                || local.MaxY > extents.Item4 - localCentre.Y + PastBoxFloorMetres;
                        }
                    }
                }
            }
            // Walls of parts with disabled colliders are dropped even on a phantom hull, and walls
            // never get PastItsBox.
            for (int i = 0; i < walls.Count; i++)
            {
                var part = _blueprint.ByInstanceId(walls[i].PartInstanceId);
                if (part == null || !part.ColliderDisabled)
                    AddLocalPolygon(polygons, walls[i], part, ShellRole.Wall);
            }
            // A one-side cargo bay also gets its hull's door-side half, used
            // while the bay is open.
            AddShutBayHalves(vessel, polygons);
            // Groups the non-deploy polygons by part, so a deployable can later hand its static
            // polygons over to its pieces.
            var byPart = new Dictionary<string, List<Polygon>>(StringComparer.Ordinal);
            for (int i = 0; i < polygons.Count; i++)
            {
                if (!byPart.TryGetValue(polygons[i].PartId, out var list))
                    byPart[polygons[i].PartId] = list = new(2);
                list.Add(polygons[i]);
            }
            for (int p = 0; p < _blueprint.Parts.Count; p++)
            {
                var part = _blueprint.Parts[p];
                var def = PartCatalog.Resolve(part);
                if (part.ColliderDisabled) continue;
                var spec = def?.Deploy;
                if (spec == null || !spec.HasMotion) continue;
                var collision = DeployableGeometry.EffectiveCollision(spec);
                if (collision.Count == 0) continue;
                var pieces = DeployableGeometry.EffectivePieces(spec);
                // Rotation is in quarter turns. At rotation 1, theta is π/2, so AxisX = (0,
                // reflect·kx) and AxisY = (−ky, 0): mirroring flips only the X axis, and each axis
                // carries its own scale.
                double theta = part.Rotation * Math.PI / 2;
                double reflect = part.Mirrored ? -1 : 1;
                var (kx, ky) = PartOrientation.ScaleFactors(def!, part);
                double cos = Math.Cos(theta), sin = Math.Sin(theta);
                var deploy = new DeployPart
                {
                    Part = part, Def = def!,
                    Centre = VesselPoseSnapshot.RestPartCentreBodyLocal(vessel, part, def!),
                    AxisX = new(cos * reflect * kx, sin * reflect * kx),
                    AxisY = new(-sin * ky, cos * ky),
                };
                deploys.Add(deploy);
                int first = polygons.Count;
                // Local vertices through the same frame the pose applies, so
                // a deploy-shape rides the solid the swing carries it over.
                for (int c = 0; c < collision.Count; c++)
                {
                    var shape = collision[c];
                    // Collision shapes are matched to pieces by id, and a shape whose piece is not
                    // found is skipped.
                    int pieceIndex = -1;
                    for (int i = 0; i < pieces.Count; i++)
                        if (pieces[i].Id == shape.Piece) { pieceIndex = i; break; }
                    if (pieceIndex < 0) continue;
                    var rect = pieces[pieceIndex].Rect;
                    if (shape.HasPolygons)
                    {
                        foreach (var outline in shape.Polygons)
                            AddPolygon(
                                polygons, part.InstanceId, outline.Points, Vec2D.Zero,
                                false, deploy, pieceIndex, rect, false, part.CollisionGroups);
                        continue;
                    }
                    // Without outlines, the piece's rectangle becomes a four-corner polygon in
                    // piece-local coordinates.
                    AddPolygon(
                        polygons, part.InstanceId,
                        new Vec2D[]
                        {
                            new(rect.X, rect.Y), new(rect.X + rect.W, rect.Y),
                            new(rect.X + rect.W, rect.Y + rect.H), new(rect.X, rect.Y + rect.H),
                        },
                        Vec2D.Zero, false, deploy, pieceIndex, rect, false, part.CollisionGroups);
                }
                // Once the deployable has collider pieces, its static polygons
                // that the pieces take over stow with it.
                if (polygons.Count != first && byPart.TryGetValue(part.InstanceId, out var owned))
                    foreach (var polygon in owned)
                        if (HandsOverToPieces(spec, polygon.IsRestPiece, polygon.IsWheel))
                            polygon.StowedOf = deploy;
            }
        }
        _polygons = polygons.ToArray();
        _deployParts = deploys.ToArray();
        // Non-deploy polygons of parts whose definition has a piston get their rest frame captured
        // here.
        if (_blueprint != null)
            for (int i = 0; i < _polygons.Length; i++)
            {
                var polygon = _polygons[i];
                if (polygon.Deploy != null) continue;
                var part = _blueprint.ByInstanceId(polygon.PartId);
                var optionDef = part == null ? null : PartCatalog.Resolve(part);
                if (part == null || optionDef?.Piston == null) continue;
                polygon.IsPiston = true;
                polygon.Piston = PistonGeometry.RestFrame(vessel, part, optionDef);
            }
        // Must run after _polygons and _deployParts are final, because it stores indices into
        // _polygons.
        IndexDeployPolygons();
        // Two views of the body: terrain leaves out the shell walls, contact
        // leaves out the interior fill.
        bool hasWall = false;
        for (int i = 0; i < _polygons.Length; i++)
            hasWall |= _polygons[i].Role == ShellRole.Wall;
        // The terrain view leaves out walls, which also makes it the view FluidShapes and
        // FluidBounds walk.
        _terrain = NewView(ShellRole.Wall);
        // Without walls or a phantom hull, contact shares the terrain view.
        _contact = hasWall || phantomHull ? NewView(ShellRole.Fill) : _terrain;
        _sweepStart = null!;
        _terrainPoseValid = false;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, rest pieces always hand over; other polygons hand
    /// over only when the spec is not a solid body and the polygon is not a wheel.
    /// </summary>
    internal static bool HandsOverToPieces(DeployableSpec spec, bool isRestPiece, bool isWheel) =>
        isRestPiece || !spec.SolidBody && !isWheel;
    /// <summary>
    /// A two-pass counting fill: it counts the polygons per owner, sizes each owner's array, then
    /// writes the indices in polygon order. A deployable's own pieces (Deploy) take precedence over
    /// StowedOf.
    /// </summary>
    private void IndexDeployPolygons()
    {
        var owners = new Dictionary<DeployPart, int>(_deployParts.Length);
        for (int i = 0; i < _polygons.Length; i++)
        {
            var owner = _polygons[i].Deploy ?? _polygons[i].StowedOf;
            if (owner != null) owners[owner] = owners.GetValueOrDefault(owner) + 1;
        }
        for (int i = 0; i < _deployParts.Length; i++)
        {
            var deploy = _deployParts[i];
            deploy.Polygons = new int[owners.GetValueOrDefault(deploy)];
            // The counts are reset so they can be reused as write cursors in the second pass.
            owners[deploy] = 0;
        }
        for (int i = 0; i < _polygons.Length; i++)
        {
            var owner = _polygons[i].Deploy ?? _polygons[i].StowedOf;
            if (owner == null) continue;
            int slot = owners[owner];
            owner.Polygons[slot] = i;
            owners[owner] = slot + 1;
        }
    }

    /// <summary>
    /// True only for a non-empty blueprint in which every part has its collider disabled.
    /// </summary>
    private static bool IsPhantomHull(GridBlueprint blueprint)
    {
        if (blueprint.Parts.Count == 0) return false;
        for (int i = 0; i < blueprint.Parts.Count; i++)
            if (!blueprint.Parts[i].ColliderDisabled) return false;
        return true;
    }

    /// <summary>
    /// Lists every polygon whose role is not the excluded one, and gives each member a vertex
    /// buffer matching its polygon; probe buffers stay null until first used.
    /// </summary>
    private View NewView(ShellRole excluded)
    {
        int count = 0;
        for (int i = 0; i < _polygons.Length; i++)
            if (_polygons[i].Role != excluded)
                count++;
        var view = new View
        {
            Members = new int[count],
            Vertices = new Vec2D[count][],
            ProbeVertices = new Vec2D[count][],
            PlacedMembers = new int[count],
            Cached = new VesselCollisionGeometry.WorldPolygon[count],
            Stamps = new ulong[count],
        };
        int slot = 0;
        for (int i = 0; i < _polygons.Length; i++)
        {
            if (_polygons[i].Role == excluded) continue;
            view.Members[slot] = i;
            view.Vertices[slot] = new Vec2D[_polygons[i].Body.Length];
            slot++;
        }
        return view;
    }

    private sealed class View
    {
        /// <summary>
        /// A single list instance that each Place clears and refills and then returns to callers.
        /// </summary>
        internal readonly List<VesselCollisionGeometry.WorldPolygon> World = new();
        internal Vec2D Position;
        internal double Angle;
        /// <summary>
        /// Valid means World matches Position and Angle for the current body, and Invalidate clears
        /// it. HasTransform survives Invalidate and enables per-member reuse.
        /// </summary>
        internal bool Valid, HasTransform;
        internal ContactPolygonIndex? Index;
        internal bool IndexValid;
        /// <summary>
        /// Members holds indices into _polygons. Vertices, ProbeVertices, Cached and Stamps are
        /// indexed by member slot, while PlacedMembers is indexed by placed ordinal.
        /// </summary>
        internal int[] Members = Array.Empty<int>();
        internal Vec2D[][] Vertices = Array.Empty<Vec2D[]>();
        internal Vec2D[][] ProbeVertices = Array.Empty<Vec2D[]>();
        internal int[] PlacedMembers = Array.Empty<int>();
        internal VesselCollisionGeometry.WorldPolygon[] Cached = Array.Empty<VesselCollisionGeometry.WorldPolygon>();
        /// <summary>
        /// Each member's BodyStamp as it was when its Cached polygon was placed.
        /// </summary>
        internal ulong[] Stamps = Array.Empty<ulong>();
    }

    /// <summary>
    /// One deployable part's frame and its collider pieces as last resolved.
    /// </summary>
    private sealed class DeployPart
    {
        internal required GridPart Part;
        internal required PartDef Def;
        /// <summary>
        /// The part's rest centre in body space and its rotated, mirrored and scaled axes, forming
        /// the frame that maps piece coordinates into the body.
        /// </summary>
        internal Vec2D Centre;
        internal Vec2D AxisX, AxisY;
        /// <summary>
        /// The fraction at which Pieces were last resolved. Resolved distinguishes a real fraction
        /// of 0 from never having been resolved.
        /// </summary>
        internal double Fraction;
        internal bool Resolved;
        internal double Radius2;
        internal DeployableGeometry.ResolvedPiece[] Pieces = Array.Empty<DeployableGeometry.ResolvedPiece>();
        /// <summary>
        /// Indices into _polygons for the deployable's pieces and its stowed polygons, filled by
        /// IndexDeployPolygons.
        /// </summary>
        internal int[] Polygons = Array.Empty<int>();
        internal double FixedBottom = double.NegativeInfinity;
    }

    /// <summary>
    /// Estimates the body-frame velocity of a point on a moving deployable. It finds the nearest
    /// active piece polygon, expresses the point in that piece's coordinates, and differentiates
    /// the piece position over the fraction. The result is scaled by the deploy rate toward the
    /// target state.
    /// </summary>
    internal Vec2D DeploySweepVelocityBody(Vessel vessel, string partId, Vec2D bodyPoint)
    {
        DeployPart? part = null;
        for (int i = 0; i < _deployParts.Length; i++)
        {
            if (_deployParts[i].Part.InstanceId != partId) continue;
            part = _deployParts[i];
            break;
        }
        if (part == null) return Vec2D.Zero;
        // The target is fully deployed (1) when the part is listed as deployed, and stowed (0)
        // otherwise.
        double target = vessel.State.DeployedDeployableIds.Contains(partId) ? 1 : 0;
        double fraction = part.Fraction;
        // At the target the piece is still, so the velocity is zero.
        if (fraction == target) return Vec2D.Zero;
        Polygon? polygon = null;
        double best = double.PositiveInfinity;
        for (int i = 0; i < _polygons.Length; i++)
        {
            var candidate = _polygons[i];
            if (candidate.Deploy != part || !candidate.Active || !candidate.HasBody) continue;
            // Distance to the polygon's edges, so the nearest polygon wins even when the point
            // lies inside more than one.
            double distance = DistanceToPolygon(candidate.Body, bodyPoint);
            if (distance >= best) continue;
            best = distance;
            polygon = candidate;
        }
        if (polygon == null) return Vec2D.Zero;
        // The body point is taken back through the polygon's last transform, then made relative to
        // the part centre.
        var local = polygon.LastTransform.Unapply(bodyPoint) - part.Centre;
        // Solves local = AxisX·u + AxisY·v by Cramer's rule; with unit axes the determinant is 1
        // and pieceU = local.X. A near-zero determinant means a collapsed frame, so the velocity
        // is zero.
        double determinant = part.AxisX.X * part.AxisY.Y - part.AxisX.Y * part.AxisY.X;
        if (Math.Abs(determinant) < 1e-12) return Vec2D.Zero;
        double pieceU = (local.X * part.AxisY.Y - local.Y * part.AxisY.X) / determinant;
        double pieceV = (part.AxisX.X * local.Y - part.AxisX.Y * local.X) / determinant;
        var piece = part.Pieces[polygon.PieceIndex];
        // Converts the point into the piece's own edge coordinates, so the same material point can
        // be found in the pieces resolved at other fractions.
        if (!TryPieceCoordinates(piece, new Vec2D(pieceU, pieceV), out double u, out double v)) return Vec2D.Zero;
        var spec = part.Def.Deploy!;
        double previous = Math.Max(0.0, fraction - SweepFractionSpan);
        double next = Math.Min(1.0, fraction + SweepFractionSpan);
        var before = PiecePoint(VesselCollisionGeometry.ResolveDeployable(vessel, partId, spec, previous)[polygon.PieceIndex], u, v);
        var after = PiecePoint(VesselCollisionGeometry.ResolveDeployable(vessel, partId, spec, next)[polygon.PieceIndex], u, v);
        // Pieces is reassigned to the result resolved at the current fraction.
        part.Pieces = VesselCollisionGeometry.ResolveDeployable(vessel, partId, spec, fraction);
        // The piece-space displacement per unit of fraction. From 0.49 to 0.51 the divisor is
        // 0.02; at the clamped ends it shrinks to 0.01.
        var bodyVelocity = (after - before) * (1.0 / (next - previous));
        // Fraction per second, signed toward the target, turns the per-fraction rate into a
        // per-second velocity.
        double speed = DeployableTweenResolver.FractionPerSecond(part.Def)
            * (target > fraction ? 1.0 : -1.0);
        var pieceVelocity = bodyVelocity * speed;
        // The piece-space velocity goes through the part axes, then through the polygon's
        // transform as a direction only, without translation.
        return polygon.LastTransform.ApplyDirection(
            part.AxisX * pieceVelocity.X + part.AxisY * pieceVelocity.Y);
    }

    /// <summary>
    /// Affine coordinates along the top edge (u) and the left edge (v). With TopLeft (0,0),
    /// TopRight (2,0) and BottomLeft (0,1), the point (1,0.5) gives u = 0.5 and v = 0.5. A
    /// degenerate piece returns false.
    /// </summary>
    private static bool TryPieceCoordinates(
        DeployableGeometry.ResolvedPiece piece,
        Vec2D point,
        out double u,
        out double v)
    {
        var du = piece.TopRight - piece.TopLeft;
        var dv = piece.BottomLeft - piece.TopLeft;
        var d = point - piece.TopLeft;
        double determinant = du.X * dv.Y - du.Y * dv.X;
        u = v = 0;
        if (Math.Abs(determinant) < 1e-12) return false;
        u = (d.X * dv.Y - d.Y * dv.X) / determinant;
        v = (du.X * d.Y - du.Y * d.X) / determinant;
        return true;
    }

    /// <summary>
    /// The inverse of TryPieceCoordinates: rebuilds the point from TopLeft plus u and v times the
    /// two edges.
    /// </summary>
    private static Vec2D PiecePoint(DeployableGeometry.ResolvedPiece piece, double u, double v) =>
        piece.TopLeft + (piece.TopRight - piece.TopLeft) * u + (piece.BottomLeft - piece.TopLeft) * v;

    /// <summary>
    /// Distance to the closed outline, with the last vertex wrapping to the first. A zero-length
    /// edge uses its start point, and a point inside still gets its distance to the nearest edge.
    /// </summary>
    private static double DistanceToPolygon(Vec2D[] vertices, Vec2D point)
    {
        double best = double.PositiveInfinity;
        for (int i = 0; i < vertices.Length; i++)
        {
            var a = vertices[i];
            var segment = vertices[(i + 1) % vertices.Length] - a;
            double squared = segment.LengthSquared;
            double t = squared <= 1e-18 ? 0
                : Math.Clamp((point - a).Dot(segment) / squared, 0, 1);
            best = Math.Min(best, (a + segment * t - point).Length);
        }
        return best;
    }

    /// <summary>
    /// Adds each one-side cargo bay's hull polygons clipped to the bay's
    /// door-side half-plane, active while the bay is open.
    /// </summary>
    private void AddShutBayHalves(Vessel vessel, List<Polygon> polygons)
    {
        // The count is fixed first so that halves added in this loop are not clipped again.
        int hullCount = polygons.Count;
        for (int p = 0; p < _blueprint!.Parts.Count; p++)
        {
            var part = _blueprint.Parts[p];
            var def = PartCatalog.Resolve(part);
            if (def == null || part.ColliderDisabled) continue;
            if (!CargoBays.IsCargoBayPart(part, def) || CargoBays.DoorStyleOf(part, def) != CargoBays.DoorStyle.OneSide)
                continue;
            var center = VesselPoseSnapshot.RestPartCentreBodyLocal(vessel, part, def);
            double theta = part.Rotation * Math.PI / 2;
            // The sign flips the normal to whichever side the door is on; at rotation 0 the normal
            // is (reflect, 0).
            double reflect = CargoBays.OneSideDoorOnBayRight(part) ? -1 : 1;
            var normal = new Vec2D(Math.Cos(theta) * reflect, Math.Sin(theta) * reflect);
            for (int i = 0; i < hullCount; i++)
            {
                var polygon = polygons[i];
                if (polygon.PartId != part.InstanceId || polygon.Deploy != null) continue;
                // Source holds the body-space vertices, already Y-flipped, and the side kept is
                // where the dot product with the normal is zero or more.
                var cargo = ClipToHalfPlane(polygon.Source, center, normal);
                // Fewer than three kept vertices means the polygon lies almost entirely on the
                // other side, so no half is added.
                if (cargo.Length < 3) continue;
                var centroid = Vec2D.Zero;
                // The centre is the average of the vertices, not the area centroid.
                for (int k = 0; k < cargo.Length; k++) centroid += cargo[k];
                AddPolygon(
                    polygons, part.InstanceId, cargo, centroid / cargo.Length,
                    false, groups: polygon.Groups, role: polygon.Role);
                // The half copies the rest and box flags from its hull polygon, so it counts the
                // same way in the fixed-shape tests.
                polygons[^1].WhenBayOpen = true;
                polygons[^1].IsRestPiece = polygon.IsRestPiece;
                polygons[^1].PastItsBox = polygon.PastItsBox;
            }
        }
    }

    /// <summary>
    /// Single-plane polygon clipping: each vertex with d ≥ 0 is kept, and a point is added where an
    /// edge strictly crosses the plane. With d values 2 and −2, the crossing is at t = 0.5, the
    /// midpoint.
    /// </summary>
    private static Vec2D[] ClipToHalfPlane(IReadOnlyList<Vec2D> polygon, Vec2D origin, Vec2D normal)
    {
        var kept = new List<Vec2D>(polygon.Count + 1);
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            double da = (a - origin).Dot(normal), db = (b - origin).Dot(normal);
            if (da >= 0) kept.Add(a);
            if (da > 0 && db < 0 || da < 0 && db > 0)
                kept.Add(a + (b - a) * (da / (da - db)));
        }
        return kept.ToArray();
    }

    /// <summary>
    /// Flips the Y of the vertices and the centroid into body orientation, and uses collision group
    /// 1 when the part is missing.
    /// </summary>
    private static void AddLocalPolygon(
        List<Polygon> polygons,
        BlueprintCollisionGeometry.LocalPolygon source,
        GridPart? part,
        ShellRole role)
    {
        var vertices = new Vec2D[source.Vertices.Count];
        for (int i = 0; i < vertices.Length; i++)
            vertices[i] = new(source.Vertices[i].X, -source.Vertices[i].Y);
        AddPolygon(
            polygons,
            source.PartInstanceId,
            vertices,
            new(source.Centroid.X, -source.Centroid.Y),
            source.IsWheel,
            null,
            0,
            default,
            source.IsCircularWheel,
            part?.CollisionGroups ?? 1,
            role);
        polygons[^1].IsRestPiece = source.IsRestPiece;
    }

    private static void AddPolygon(
        List<Polygon> polygons,
        string partId,
        IReadOnlyList<Vec2D> vertices,
        Vec2D centre,
        bool wheel,
        DeployPart? deploy = null,
        int pieceIndex = 0,
        PartLocalRect rect = default,
        bool circularWheel = false,
        byte groups = 1,
        ShellRole role = ShellRole.Solid)
    {
        // Inputs with fewer than three vertices are dropped without adding a polygon.
        if (vertices.Count < 3) return;
        polygons.Add(new Polygon
        {
            PartId = partId,
            Source = vertices,
            Body = new Vec2D[vertices.Count],
            RestCentre = centre,
            IsWheel = wheel,
            IsCircularWheel = circularWheel,
            Groups = groups,
            Role = role,
            Deploy = deploy,
            PieceIndex = pieceIndex,
            PieceRect = rect,
        });
    }

    /// <summary>
    /// Solid is ordinary hull, Fill is interior left out of the contact view, and Wall is the shell
    /// outline left out of the terrain view.
    /// </summary>
    private enum ShellRole : byte { Solid, Fill, Wall }

    private sealed class Polygon
    {
        internal required string PartId;
        /// <summary>
        /// Source holds the body-space rest vertices. Body is the buffer of posed body-space
        /// vertices that Place transforms into world space.
        /// </summary>
        internal required IReadOnlyList<Vec2D> Source;
        internal required Vec2D[] Body;
        /// <summary>
        /// RestCentre is the centre at rest; Centre is the posed centre used for fluid shapes and
        /// placement.
        /// </summary>
        internal Vec2D RestCentre, Centre;
        internal bool IsWheel, IsCircularWheel, Active;
        /// <summary>
        /// Deploy marks a collider piece of that deployable; StowedOf marks a static polygon whose
        /// role that deployable's pieces take over.
        /// </summary>
        internal DeployPart? Deploy, StowedOf;
        internal bool IsRestPiece;
        /// <summary>
        /// Reaches past its own part's silhouette box.
        /// </summary>
        internal bool PastItsBox;
        internal int PieceIndex;
        internal PartLocalRect PieceRect;
        internal SegmentTransform LastTransform;
        internal bool IsPiston;
        internal PistonGeometry.Frame Piston;
        internal bool HasBody;
        /// <summary>
        /// Compared against the views' Stamps to decide whether a cached world polygon can be
        /// reused.
        /// </summary>
        internal ulong BodyStamp;
        internal double RadiusSquared;
        internal double BottomY;
        /// <summary>
        /// These start as NaN, which compares unequal to every value, including NaN itself.
        /// </summary>
        internal double LastFraction = double.NaN;
        internal double LastExtension = double.NaN;
        internal ShellRole Role;
        /// <summary>
        /// Marks the door-side half of a one-side cargo bay created by AddShutBayHalves.
        /// </summary>
        internal bool WhenBayOpen;
        internal byte Groups = 1;
    }
}
