/*
 * Computes body-local geometry, velocities and masses for a vessel's parts under one joint pose.
 * The constructor turns each segment's pose transform into a per-segment transform in one shared
 * body frame, and every instance method looks up a part's segment and applies that transform to a
 * rest-frame value. The static rest helpers place a part's centre, centre of mass and local
 * offsets before any joint motion, and the mass helpers add fuel, crew and stored items to dry
 * mass. `For` caches one snapshot per vessel and rebuilds it when the structure reference, the
 * part catalog generation or the joint-angle version changes, while `ForPresentation` builds an
 * uncached snapshot from supplied joint angles.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public sealed partial class VesselPoseSnapshot : IVesselPhysicsPose
{
    private static readonly List<AppliedJoint> EmptyChain = new();
    /// <summary>
    /// Keyed weakly by vessel, so a cached snapshot lives no longer than its vessel.
    /// </summary>
    private static readonly ConditionalWeakTable<Vessel, CacheSlot> Cache = new();

    public readonly record struct AppliedJoint(string Id, Vec2D Pivot, double Angle, Vec2D Offset);

    /// <summary>
    /// Records the inputs a cached snapshot was built from, so `For` can tell whether it is stale.
    /// </summary>
    private sealed class CacheSlot
    {
        public Assembly Structure;
        public int PartCatalogGeneration;
        public int JointAngleVersion;
        public VesselPoseSnapshot Snapshot;
    }

    private readonly Vessel _vessel;
    private readonly Assembly _structure;
    /// <summary>
    /// Per-segment transforms in the shared body frame; this is what `TransformFor` applies to part
    /// points.
    /// </summary>
    private readonly SegmentTransform[] _segmentV1;
    private readonly List<AppliedJoint>[] _chains;
    private readonly AssemblyPose _pose;
    private readonly Vec2D _rootToV1;
    /// <summary>
    /// Null unless the vessel is articulated and posed away from rest; see the constructor.
    /// </summary>
    private readonly Func<string, Vec2D, Vec2D> _blueprintLiveTransform;
    private readonly int _liveJointsKey;
    /// <summary>
    /// Filled lazily on the first `RigidToRoot` call and reused afterwards, so it is not readonly.
    /// </summary>
    private bool[] _rigidToRoot;

    private VesselPoseSnapshot(Vessel vessel, AssemblyPose presentationPose = null)
    {
        _vessel = vessel;
        _structure = vessel.Structure;
        // A presentation pose replaces the vessel's own pose; every segment transform below comes
        // from it.
        _pose = presentationPose ?? vessel.Pose;
        IReadOnlyList<GridBlueprint> segments = _structure.Segments;
        _segmentV1 = new SegmentTransform[segments.Count];
        _chains = new List<AppliedJoint>[segments.Count];

        GridBlueprintPhysics rootPhys = vessel.Physics;
        // Y is negated throughout, turning y-down blueprint coordinates into the y-up body frame;
        // a vessel without physics uses the origin.
        Vec2D rootOrigin = rootPhys == null
            ? Vec2D.Zero
            : new Vec2D(rootPhys.BboxCentre.X, -rootPhys.BboxCentre.Y);

        // Segment 0 is read unconditionally, so the structure must have at least one segment.
        GridBlueprintPhysics segOnePhys = GridBlueprintPhysics.Of(segments[0]);
        Vec2D segOneOrigin = new(segOnePhys.BboxCentre.X, -segOnePhys.BboxCentre.Y);
        // Offset from the root bbox centre to segment one's bbox centre, added to every body-frame
        // result.
        _rootToV1 = segOneOrigin - rootOrigin;
        IReadOnlyList<SegmentTransform> segs = _pose.SegmentTransforms;
        for (int i = 0; i < segments.Count; i++)
        {
            GridBlueprintPhysics phys = GridBlueprintPhysics.Of(segments[i]);
            Vec2D subOrigin = new(phys.BboxCentre.X, -phys.BboxCentre.Y);
            // Vector from this segment's own bbox centre to the root's; the segment pose maps it
            // into the posed frame, and `_rootToV1` then shifts the result.
            Vec2D toRootFrame = rootOrigin - subOrigin;
            // Indexed by segment, so the pose must hold a transform for every segment.
            SegmentTransform st = segs[i];
            _segmentV1[i] = new SegmentTransform(st.Angle, st.Apply(toRootFrame) + _rootToV1);
        }
        _liveJointsKey = ComputeLiveJointsKey(_structure, _segmentV1);

        // Without links, or at exact rest, blueprint points need no live transform and
        // `BlueprintLiveTransformOrNull` returns null.
        if (_structure.Links.Count > 0 && !AtRest(_structure, _pose))
        {
            _blueprintLiveTransform = TransformBlueprintPoint;
        }
    }

    public static VesselPoseSnapshot For(Vessel vessel)
    {
        VesselState state = vessel.State;
        // Creates an empty slot on first request; its null `Snapshot` forces a build below.
        CacheSlot slot = Cache.GetValue(vessel, _ => new CacheSlot());
        // The structure is compared by reference, so a replaced assembly invalidates the cache
        // even if its contents match.
        if (slot.Snapshot != null
            && ReferenceEquals(slot.Structure, vessel.Structure)
            && slot.PartCatalogGeneration == PartCatalog.Generation
            && slot.JointAngleVersion == state.JointAngle.Version)
        {
            return slot.Snapshot;
        }

        // The slot is updated only after construction succeeds, so a throwing constructor leaves
        // the previous entry in place.
        var snap = new VesselPoseSnapshot(vessel);
        slot.Structure = vessel.Structure;
        slot.PartCatalogGeneration = PartCatalog.Generation;
        slot.JointAngleVersion = state.JointAngle.Version;
        slot.Snapshot = snap;
        return snap;
    }

    /// <summary>
    /// Builds a presentation snapshot over the given joint angles.
    /// Uncached - the caller owns lifetime.
    /// </summary>
    internal static VesselPoseSnapshot ForPresentation(
        Vessel vessel, IReadOnlyDictionary<string, double> jointAngles)
        => new(vessel, AssemblyPose.Compute(vessel.Structure, jointAngles));

    public bool HasArticulation => _structure.Links.Count > 0;
    public int LiveJointsKey => _liveJointsKey;

    /// <summary>
    /// Uses exact floating-point equality against the shared rest transforms, so any nonzero joint
    /// offset counts as moved.
    /// </summary>
    private static bool AtRest(Assembly structure, AssemblyPose pose)
    {
        SegmentTransform[] rest = AssemblyPose.SharedRestTransforms(structure);
        IReadOnlyList<SegmentTransform> segs = pose.SegmentTransforms;
        for (int i = 0; i < rest.Length; i++)
        {
            if (segs[i].Angle != rest[i].Angle
                || segs[i].Translation.X != rest[i].Translation.X
                || segs[i].Translation.Y != rest[i].Translation.Y)
            {
                return false;
            }
        }
        return true;
    }

    private SegmentTransform TransformFor(string partInstanceId)
    {
        // Parts outside every segment get the identity transform and stay where their rest
        // position puts them.
        int segment = _structure.SegmentOf(partInstanceId);
        return segment < 0 ? SegmentTransform.Identity : _segmentV1[segment];
    }

    /// <summary>True when no link in this part's ancestor chain is a Revolute or a
    /// Prismatic joint. Root parts return true.</summary>
    public bool RigidToRoot(string partInstanceId)
    {
        // Parts in no segment count as rigid.
        int segment = _structure.SegmentOf(partInstanceId);
        if (segment < 0) return true;
        bool[] flags = _rigidToRoot;
        if (flags == null)
        {
            flags = new bool[_structure.Segments.Count];
            for (int i = 0; i < flags.Length; i++)
            {
                flags[i] = true;
                int s = i;
                // Walks parent links toward the root and stops at the first Revolute or Prismatic
                // link or at the root. For example, a segment joined by a fixed link to a segment
                // that hangs from a revolute link is not rigid. Other link kinds count as rigid.
                while (flags[i])
                {
                    int pl = _structure.ParentLinkOf(s);
                    if (pl < 0) break;
                    LinkKind kind = _structure.Links[pl].Kind;
                    if (kind == LinkKind.Revolute || kind == LinkKind.Prismatic)
                        flags[i] = false;
                    s = _structure.Links[pl].ParentSegment;
                }
            }
            _rigidToRoot = flags;
        }
        return flags[segment];
    }

    public SegmentTransform ChunkToBodyLocal(string partInstanceId)
    {
        int segment = _structure.SegmentOf(partInstanceId);
        // Unlike `TransformFor`, this uses the raw pose transform plus `_rootToV1` without the
        // per-segment origin offset; unassigned parts get only that shift.
        if (segment < 0) return new SegmentTransform(0d, _rootToV1);
        SegmentTransform st = _pose.SegmentTransforms[segment];
        return new SegmentTransform(st.Angle, st.Translation + _rootToV1);
    }

    public double ChunkAngleBodyLocal(string partInstanceId)
    {
        int segment = _structure.SegmentOf(partInstanceId);
        // Only the rotation; unassigned parts report zero.
        return segment < 0 ? 0d : _pose.SegmentTransforms[segment].Angle;
    }

    public Vec2D TransformBodyPoint(string partInstanceId, Vec2D bodyPoint)
        => TransformFor(partInstanceId).Apply(bodyPoint);

    public Vec2D TransformBodyDirection(string partInstanceId, Vec2D bodyDirection)
        => TransformFor(partInstanceId).ApplyDirection(bodyDirection);

    public (Vec2D position, Vec2D direction) TransformBodyPose(
        string partInstanceId, Vec2D bodyPosition, Vec2D bodyDirection)
    {
        var t = TransformFor(partInstanceId);
        return (t.Apply(bodyPosition), t.ApplyDirection(bodyDirection));
    }

    public (Vec2D origin, Vec2D xAxis, Vec2D yAxis) TransformBodyBasis(
        string partInstanceId, Vec2D bodyPosition, Vec2D bodyXAxis, Vec2D bodyYAxis)
    {
        var t = TransformFor(partInstanceId);
        return (t.Apply(bodyPosition), t.ApplyDirection(bodyXAxis), t.ApplyDirection(bodyYAxis));
    }

    public Vec2D InverseTransformBodyPoint(string partInstanceId, Vec2D bodyPoint)
        => TransformFor(partInstanceId).Unapply(bodyPoint);

    public Vec2D JointVelocityAtBodyPoint(string partInstanceId, Vec2D transformedBodyPoint)
    {
        int segment = _structure.SegmentOf(partInstanceId);
        if (segment < 0) return Vec2D.Zero;
        // Piston sweep velocity is only queried when the state holds any joint velocities.
        Vec2D local = _vessel.State.JointAngularVelocity.Count > 0
            ? PistonGeometry.SweepVelocity(_vessel, partInstanceId, transformedBodyPoint, _segmentV1[segment])
            : Vec2D.Zero;
        if (_structure.Links.Count == 0) return local;
        IReadOnlyList<SegmentTransform> segments = _pose.SegmentTransforms;
        // Walks from the part's segment to the root, adding each moving ancestor joint's
        // contribution, so a part under two spinning revolute joints gets both spins.
        int linkIdx = _structure.ParentLinkOf(segment);
        while (linkIdx >= 0)
        {
            AssemblyLink link = _structure.Links[linkIdx];
            if (link.Kind == LinkKind.Revolute
                && _vessel.State.JointAngularVelocity.TryGetValue(link.AnchorPartId, out double w)
                && w != 0d)
            {
                // An inverted joint reverses the sign of its stored rate.
                if (link.JointAngleInverted) w = -w;
                // The pivot goes through the parent segment's pose and `_rootToV1`, the same frame
                // as `transformedBodyPoint`, so `r` is a lever arm in one frame.
                Vec2D pivot = segments[link.ParentSegment].Apply(link.PivotParent) + _rootToV1;
                Vec2D r = transformedBodyPoint - pivot;
                local += Vec2D.SpinVelocity(w, r);
            }
            else if (link.Kind == LinkKind.Prismatic
                     && _vessel.State.JointAngularVelocity.TryGetValue(link.AnchorPartId, out double x)
                     && x != 0d)
            {
                // For prismatic links the stored value is used as a speed along the link axis,
                // rotated into the body frame by the parent segment.
                if (link.JointAngleInverted) x = -x;
                local += segments[link.ParentSegment].ApplyDirection(link.Axis) * x;
            }
            linkIdx = _structure.ParentLinkOf(link.ParentSegment);
        }
        return local;
    }

    public bool TryJointPivotBodyLocal(string jointId, out Vec2D pivot)
    {
        pivot = Vec2D.Zero;
        GridPart part = _structure.ByInstanceId(jointId);
        PartDef def = part == null ? null : PartCatalog.Resolve(part);
        // Succeeds only for parts that resolve to Revolute joint definitions; otherwise `pivot`
        // stays zero.
        if (part == null || def?.Category != PartCategory.Joint
            || def.JointKind != JointKind.Revolute) return false;
        pivot = TransformBodyPoint(jointId, RestPartCentreBodyLocal(_vessel, part, def));
        return true;
    }

    /// <summary>Four oriented-rect corners of a part's cell footprint, body-local.</summary>
    public Vec2D[] PartRectCornersBodyLocal(GridPart part, PartDef def)
    {
        Vec2D[] corners = new Vec2D[4];
        PartRectCornersBodyLocal(part, def, corners);
        return corners;
    }

    /// <summary>
    /// `corners` must hold at least four entries; the array overload allocates exactly four.
    /// </summary>
    public void PartRectCornersBodyLocal(GridPart part, PartDef def, Span<Vec2D> corners)
        => FillPartRectCorners(_vessel, part, def, TransformFor(part.InstanceId), corners);

    internal static void FillPartRectCorners(
        Vessel vessel, GridPart part, PartDef def, SegmentTransform transform, Span<Vec2D> corners)
    {
        Vec2D centre = RestPartCentreBodyLocal(vessel, part, def);
        // `Rotation` counts quarter turns. For example, 1 gives `er` about (0, 1) and `eu` (-1,
        // 0); mirroring negates `er` only.
        double angle = part.Rotation * (Math.PI * 0.5);
        double stretchSign = part.Mirrored ? -1d : 1d;
        double basisCos = Math.Cos(angle), basisSin = Math.Sin(angle);
        Vec2D er = new(basisCos * stretchSign, basisSin * stretchSign);
        Vec2D eu = new(-basisSin, basisCos);
        (double w, double h) = PartOrientation.EffectiveMetres(def, part);
        double halfW = w * 0.5, halfH = h * 0.5;

        var t = transform;
        // Corners go around the rect: -er-eu, +er-eu, +er+eu, -er+eu.
        corners[0] = centre - er * halfW - eu * halfH;
        corners[1] = centre + er * halfW - eu * halfH;
        corners[2] = centre + er * halfW + eu * halfH;
        corners[3] = centre - er * halfW + eu * halfH;

        // Piston extension: stretch the corners along the rest frame before the segment transform.
        if (def.Piston != null
            && vessel.State.JointAngle.TryGetValue(part.InstanceId, out double p))
        {
            // The stretch happens in the rest frame, before the segment transform, so it follows
            // the part's own axis however the segment is posed.
            PistonGeometry.Frame frame = PistonGeometry.RestFrame(vessel, part, def);
            for (int i = 0; i < 4; i++)
                corners[i] = frame.Stretch(corners[i], p);
        }

        for (int i = 0; i < 4; i++)
            corners[i] = t.Apply(corners[i]);
    }

    public Vec2D PartCentreBodyLocal(GridPart part, PartDef def)
        => TransformBodyPoint(part.InstanceId, RestPartCentreBodyLocal(_vessel, part, def));

    public Vec2D PartComBodyLocal(GridPart part, PartDef def)
        => TransformBodyPoint(
            part.InstanceId,
            RestPartComBodyLocal(_vessel, part, def) + VesselCollisionGeometry.DeployMassTravelBodyLocal(_vessel, part, def));

    public Vec2D PartLocalPointBodyLocal(GridPart part, PartDef def, Vec2D partLocalBodyOffset)
        => TransformBodyPoint(part.InstanceId, RestPartLocalPointBodyLocal(_vessel, part, def, partLocalBodyOffset));

    public static Vec2D RestPartLocalPointBodyLocal(
        Vessel vessel, GridPart part, PartDef def, Vec2D partLocalBodyOffset)
        => RestPartCentreBodyLocal(vessel, part, def) + OrientPartLocalBodyOffset(part, partLocalBodyOffset);

    public static Vec2D OrientPartLocalBodyOffset(GridPart part, Vec2D partLocalBodyOffset)
    {
        // Mirroring negates X before the quarter turn. For example, (1, 2) at rotation 1 gives (2,
        // -1), or (2, 1) when mirrored; `& 3` wraps negative and large rotations.
        double local = part.Mirrored ? -partLocalBodyOffset.X : partLocalBodyOffset.X;
        return (part.Rotation & 3) switch
        {
            1 => new Vec2D(partLocalBodyOffset.Y, -local),
            2 => new Vec2D(-local, -partLocalBodyOffset.Y),
            3 => new Vec2D(-partLocalBodyOffset.Y, local),
            _ => new Vec2D(local, partLocalBodyOffset.Y),
        };
    }

    /// <summary>Live transform for blueprint points (Y-negated) when animated, else null.</summary>
    public Func<string, Vec2D, Vec2D> BlueprintLiveTransformOrNull() => _blueprintLiveTransform;

    private Vec2D TransformBlueprintPoint(string id, Vec2D point)
    {
        // Y is negated on the way in and on the way out, so y-down blueprint points pass through
        // the y-up body transform.
        Vec2D v = TransformFor(id).Apply(new Vec2D(point.X, -point.Y));
        return new Vec2D(v.X, -v.Y);
    }

    public Vec2D CentreOfMassBodyLocal()
        => ComputeCentreOfMass(_vessel, _structure, this);

    /// <summary>
    /// Takes any pose implementation, so callers with another pose type can reuse the same
    /// mass-weighted average.
    /// </summary>
    internal static Vec2D ComputeCentreOfMass(Vessel vessel, Assembly structure, IVesselPhysicsPose pose)
    {
        double massKg = 0d;
        Vec2D moment = Vec2D.Zero;
        foreach (GridPart part in structure.AllParts)
        {
            PartDef def = PartCatalog.Resolve(part);
            // Parts whose definition does not resolve add neither mass nor moment.
            if (def == null) continue;
            double m = PartMass(vessel, part, def);
            Vec2D com = pose.PartComBodyLocal(part, def);
            massKg += m;
            moment += com * m;
        }
        // Every resolved part has at least 0.001 kg, so the zero result only occurs when no part
        // resolves.
        return massKg > 0d ? moment * (1d / massKg) : Vec2D.Zero;
    }

    public static Vec2D RestPartCentreBodyLocal(Vessel vessel, GridPart part, PartDef def)
    {
        GridBlueprintPhysics p = vessel.Physics;
        // The bbox centre is taken from min and max here rather than from `BboxCentre`.
        double bboxCx = p != null ? (p.BboxMin.X + p.BboxMax.X) * 0.5 : 0.0;
        double bboxCy = p != null ? (p.BboxMin.Y + p.BboxMax.Y) * 0.5 : 0.0;
        (double w, double h) = PartOrientation.EffectiveMetres(def, part);
        // Odd quarter turns swap width and height. For example, origin (2, 3), bbox centre (1, 1)
        // and a 1 x 2 m part give (1.5, -3) at rotation 0 and (2, -2.5) at rotation 1.
        bool swap = (part.Rotation & 1) == 1;
        double ew = swap ? h : w;
        double eh = swap ? w : h;

        // Centroid of the part's own metre rect (x to the right, y down), minus bbox centre.
        double relX = part.OriginXMetres - bboxCx;
        double relY = part.OriginYMetres - bboxCy;
        return new Vec2D(relX + ew * 0.5, -(relY + eh * 0.5));
    }

    public static Vec2D RestPartComBodyLocal(Vessel vessel, GridPart part, PartDef def)
    {
        Vec2D centre = RestPartCentreBodyLocal(vessel, part, def);
        // Without a centre-of-mass offset the geometric centre is returned.
        if (def.CentreOfMassOffset is not { } off) return centre;
        (double sx, double sy) = PartOrientation.ScaleFactors(def, part);
        double ox = off.X * sx, oy = off.Y * sy;
        if (part.Mirrored) ox = -ox;
        // The offset is scaled, mirrored and rotated in y-down part space, then Y is negated. For
        // example, (0.5, 0) at rotation 1 with unit scale adds (0, 0.5).
        Vec2D o = (part.Rotation & 3) switch
        {
            1 => new Vec2D(oy, -ox),
            2 => new Vec2D(-ox, -oy),
            3 => new Vec2D(-oy, ox),
            _ => new Vec2D(ox, oy),
        };
        return centre + new Vec2D(o.X, -o.Y);
    }

    public static double PartMass(Vessel vessel, GridPart part, PartDef def)
    {
        TankTaper taper = null;
        // Without a blueprint no taper applies, and the null taper is passed on.
        if (vessel.Blueprint != null)
        {
            TankTaperResolver.Resolve(vessel.Blueprint)
                .TryGetValue(part.InstanceId, out taper);
        }
        return PartMass(vessel, part, def, taper);
    }

    internal static double PartMass(Vessel vessel, GridPart part, PartDef def, TankTaper taper)
    {
        double massKg = DryPartMass(part, def, taper);

        if (def.Tank is not null)
        {
            // Live fuel in the state wins over the launch fill. For example, with no state entry,
            // a 1000 kg capacity at fill 0.5 on 200 kg dry gives 700 kg. Negative amounts clamp to
            // zero.
            massKg += vessel.State.TankFuelKg.TryGetValue(part.InstanceId, out double kg)
                ? Math.Max(0d, kg)
                : Math.Max(0d, TankTaperResolver.EffectiveFuelCapacity(part, def, taper) * part.TankFillFraction);
        }

        if (def.Crew is not null)
        {
            // Each crew member counts as 150 kg, taken from the live roster if present, else from
            // the launch seat count.
            massKg += vessel.State.CrewByPart.TryGetValue(part.InstanceId, out IReadOnlyList<CrewMember> roster)
                ? roster.Count * 150d
                : CrewSeats.EffectiveLaunchCount(def, part) * 150d;
        }

        if (vessel.State.InventoryByPart.Count > 0
            && SuitInventory.IsHolder(def)
            && vessel.State.InventoryByPart.TryGetValue(part.InstanceId, out IReadOnlyList<InventoryItem> items))
        {
            massKg += SuitInventory.StoredMassKg(SuitInventory.IsSuitBagHolder(def), items);
        }

        // The floor keeps every part's mass positive.
        return Math.Max(0.001d, massKg);
    }

    /// <summary>
    /// Dry (empty) part mass - fuel, crew and stored inventory excluded; engine-multiplier
    /// scaled where applicable.
    /// </summary>
    internal static double DryPartMass(GridPart part, PartDef def, TankTaper taper)
    {
        // Parts that support it scale dry mass by their engine multiplier. For example, 300 kg at
        // multiplier 3 gives 900 kg; the multiplier does not affect fuel or crew.
        int engineMult = def.SupportsEngineMultiplier ? part.EngineMultiplier : 1;
        return Math.Max(0d, TankTaperResolver.EffectiveDryMass(part, def, taper) * engineMult);
    }
}
