using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>Collision outlines for one vessel in world space (metres, Unity-style).</summary>
public static class VesselCollisionGeometry
{
    /// <summary>Bounding radius about the body centre of mass. Reads the vessel's cache when
    /// the physics, generation and craft-local clock it was built from are unchanged.</summary>
    public static double BoundingRadius(Vessel vessel)
    {
        VesselState state = vessel.State;
        // The caches object is created on first use. The ref below points into it, so the key
        // fields written after a miss are stored on the vessel rather than on a copy.
        VesselCaches caches = vessel.Caches ??= new VesselCaches();
        ref VesselCaches.CollisionRadiusKey cacheKey = ref caches.CollisionRadius;
        // Every input the radius depends on is compared: the physics, blueprint and structure by
        // reference, the part catalog generation, and both the identity and the current value of
        // the config clock. A new clock object and an advanced clock both force a recompute. When
        // SimFastPaths.Disabled is set, the radius is recomputed on every call.
        if (!SimFastPaths.Disabled && cacheKey.Valid
            && ReferenceEquals(cacheKey.Physics, vessel.Physics)
            && ReferenceEquals(cacheKey.Blueprint, vessel.Blueprint)
            && ReferenceEquals(cacheKey.Structure, vessel.Structure)
            && cacheKey.Generation == PartCatalog.Generation
            && ReferenceEquals(cacheKey.Clock, state.ConfigClock)
            && cacheKey.ClockValue == state.ConfigClock.Value)
        {
            return cacheKey.Radius;
        }

        // The articulated workspace, not the stale cached polygons: a vessel is built
        // undeployed, and the vehicle-sized panel it unfolds to must still clear bodies.
        double radius = System.Math.Max(VesselRuntimePhysics.BoundingRadius(vessel),
            VesselColliderWorkspace.For(vessel).BoundingRadius);
        // Valid is set only after every key field holds the inputs this radius was computed from.
        cacheKey.Physics = vessel.Physics;
        cacheKey.Blueprint = vessel.Blueprint;
        cacheKey.Structure = vessel.Structure;
        cacheKey.Generation = PartCatalog.Generation;
        cacheKey.Clock = state.ConfigClock;
        cacheKey.ClockValue = state.ConfigClock.Value;
        cacheKey.Radius = radius;
        cacheKey.Valid = true;
        return radius;
    }

    /// <summary>The collider workspace's bounding radius alone, without the runtime-physics
    /// radius <see cref="BoundingRadius"/> also takes into account.</summary>
    public static double HullRadius(Vessel vessel) => VesselColliderWorkspace.For(vessel).BoundingRadius;

    /// <summary>World polygons for a hypothetical <paramref name="position"/> and
    /// <paramref name="angle"/>, as though the vessel were rendered there.</summary>
    public static List<WorldPolygon> BuildWorldPolygons(Vessel vessel, Vec2D position, double angle)
        => VesselColliderWorkspace.For(vessel).At(position, angle);

    /// <summary>World polygons using the vessel’s current <see cref="VesselState.Position"/>
    /// and <see cref="VesselState.Angle"/>.</summary>
    public static List<WorldPolygon> SleepingWorldPolygons(Vessel vessel)
        => BuildWorldPolygons(vessel, vessel.State.Position, vessel.State.Angle);

    /// <summary>Physical contact polygons for a hypothetical pose.</summary>
    public static List<WorldPolygon> BuildContactPolygons(Vessel vessel, Vec2D position, double angle)
        => VesselColliderWorkspace.For(vessel).ContactAt(position, angle);

    /// <summary>Physical contact polygons at the vessel’s current pose.</summary>
    public static List<WorldPolygon> SleepingContactPolygons(Vessel vessel)
        => BuildContactPolygons(vessel, vessel.State.Position, vessel.State.Angle);

    /// <summary>One part's deployable pieces at the given deploy fraction, resolved into a
    /// workspace the vessel keeps per part and reuses.</summary>
    internal static DeployableGeometry.ResolvedPiece[] ResolveDeployable(Vessel vessel, string partId,
        DeployableSpec spec, double fraction)
    {
        Dictionary<string, DeployableGeometry.Workspace> workspaces =
            vessel.DeployGeometryWork ??= new Dictionary<string, DeployableGeometry.Workspace>();
        // Each part id gets one workspace for the vessel's lifetime, created on first request and
        // reused afterwards.
        if (!workspaces.TryGetValue(partId, out DeployableGeometry.Workspace? workspace))
        {
            workspace = new DeployableGeometry.Workspace();
            workspaces.Add(partId, workspace);
        }

        return DeployableGeometry.ResolveReusable(spec, fraction, workspace);
    }

    /// <summary>World-frame velocity of a deploying part's surface at <paramref name="worldPoint"/>.</summary>
    public static Vec2D DeploySweepVelocity(Vessel vessel, string partInstanceId, Vec2D worldPoint)
        => DeploySweepVelocityAtOffset(vessel, partInstanceId, worldPoint - vessel.State.Position);

    /// <summary>Deploy sweep velocity for an offset from the vessel position: the offset is
    /// rotated into the body frame, and the body-frame velocity back into the world frame.</summary>
    internal static Vec2D DeploySweepVelocityAtOffset(Vessel vessel, string partInstanceId, Vec2D offset)
    {
        // With no deploy fractions there is nothing sweeping, so the result is zero and the
        // collider workspace is not touched.
        if (vessel.State.DeployableFraction.Count == 0)
        {
            return Vec2D.Zero;
        }

        double angle = vessel.State.Angle;
        // Rotating by the negative body angle takes the world offset into the body frame. The
        // result is rotated back by the positive angle.
        Vec2D bodyOffset = BodyLocalToWorld(offset, -angle);
        return BodyLocalToWorld(
            VesselColliderWorkspace.For(vessel).DeploySweepVelocityBody(vessel, partInstanceId, bodyOffset), angle);
    }

    /// <summary>
    /// CollisionGroups is a bit mask with a default of group 1. CacheOrdinal defaults to -1.
    /// </summary>
    public readonly record struct WorldPolygon(string PartInstanceId, Vec2D[] Vertices,
        Vec2D Center, double MinX, double MaxX, double MinY, double MaxY, double Radius,
        bool IsWheel = false, int CacheOrdinal = -1, bool IsCircularWheel = false,
        byte CollisionGroups = 1)
    {
        public string PartInstanceId { get; init; } = PartInstanceId;
        public Vec2D[] Vertices { get; init; } = Vertices;
        public Vec2D Center { get; init; } = Center;

        public double MinX { get; init; } = MinX;
        public double MaxX { get; init; } = MaxX;
        public double MinY { get; init; } = MinY;
        public double MaxY { get; init; } = MaxY;
        public double Radius { get; init; } = Radius;

        public bool IsWheel { get; init; } = IsWheel;
        public int CacheOrdinal { get; init; } = CacheOrdinal;
        public bool IsCircularWheel { get; init; } = IsCircularWheel;
        public byte CollisionGroups { get; init; } = CollisionGroups;

        /// <summary>Layer intersection: true when the two polygons share at least one
        /// collision group.</summary>
        public bool SharesGroup(in WorldPolygon other) => (CollisionGroups & other.CollisionGroups) != 0;
    }

    /// <summary>Body-local centre of mass (m, body-centred): the articulated pose's own answer
    /// when the vessel has articulation, otherwise the grid centre of mass relative to the
    /// bounding-box centre (Y flipped) plus the deployed mass shift.</summary>
    public static Vec2D CentreOfMassBodyLocal(Vessel vessel)
    {
        return CentreOfMassBodyLocal(vessel, VesselPoseWorkspace.For(vessel));
    }

    internal static Vec2D CentreOfMassBodyLocal(Vessel vessel, IVesselPhysicsPose pose)
    {
        if (pose.HasArticulation)
        {
            return pose.CentreOfMassBodyLocal();
        }

        GridBlueprintPhysics? physics = vessel.Physics;
        if (physics == null)
        {
            return Vec2D.Zero;
        }

        // The body reference point is the bounding-box centre. For a box from (0,0) to (4,2) with
        // the centre of mass at (1,1.5), the result is (1-2, -(1.5-1)) = (-1,-0.5) before the
        // deploy shift.
        double bodyRefX = (physics.BboxMin.Item1 + physics.BboxMax.Item1) * 0.5;
        double bodyRefY = (physics.BboxMin.Item2 + physics.BboxMax.Item2) * 0.5;
        return new Vec2D(physics.CentreOfMass.Item1 - bodyRefX, -(physics.CentreOfMass.Item2 - bodyRefY))
               + DeployedComShiftBodyLocal(vessel);
    }

    public static Vec2D DeployedComShiftBodyLocal(Vessel vessel)
    {
        if (vessel.Blueprint == null || vessel.State.DeployableFraction.Count == 0)
        {
            return Vec2D.Zero;
        }

        double mass = vessel.Mass;
        // A mass at or below 1e-6 would turn the division below into a huge or infinite shift, so
        // it returns zero instead.
        if (mass <= 1e-6)
        {
            return Vec2D.Zero;
        }

        Vec2D moment = DeployMassShift.For(vessel).Moment(vessel);
        // Mass moment divided by mass gives the shift. A moment of (4,0) on a 2-unit mass moves
        // the centre by (2,0).
        return new Vec2D(moment.X / mass, moment.Y / mass);
    }

    /// <summary>The body-frame travel of one deployable part's mass; zero when the part has
    /// no deploy spec.</summary>
    public static Vec2D DeployMassTravelBodyLocal(Vessel vessel, GridPart part, PartDef def)
    {
        if (def.Deploy == null)
        {
            return Vec2D.Zero;
        }

        return DeployMassShift.For(vessel).Travel(vessel, part, def);
    }

    /// <summary>The travel of a deployable part between its stowed state and <paramref
    /// name="t"/>: zero without a deploy spec and at t ≤ 0, the authored travel when the spec
    /// has one, the estimated piece-centre travel otherwise; turned to the part's rotation,
    /// mirror and scale.</summary>
    internal static Vec2D ResolveDeployMassTravel(Vessel vessel, GridPart part, PartDef def, double t)
    {
        DeployableSpec? spec = def.Deploy;        // null is an off-switch too, not only at t ≤ 0
        if (spec == null || t <= 0)
        {
            return Vec2D.Zero;
        }

        bool authored = DeployableMassTravel.TryAuthored(spec, t, out Vec2D bodyTravel);
        if (!authored)
        {
            bodyTravel = EstimatedTravel(vessel, part.InstanceId, spec, t);
        }

        // Turn the travel by the part's quarter-turn rotation, mirrored and scaled on each axis.
        double angle = part.Rotation * System.Math.PI * 0.5;
        double mirror = part.Mirrored ? -1.0 : 1.0;
        double cos = System.Math.Cos(angle);
        double sin = System.Math.Sin(angle);
        var (sx, sy) = PartOrientation.ScaleFactors(def, part);
        double x = bodyTravel.X * cos * mirror * sx - bodyTravel.Y * sin * sy;
        double y = bodyTravel.X * sin * mirror * sx + bodyTravel.Y * cos * sy;
        return new Vec2D(x, y);
    }

    /// <summary>No authored travel: the mean centre of the part's resolved pieces at
    /// <paramref name="t"/> minus the mean centre at the stowed state.</summary>
    private static Vec2D EstimatedTravel(Vessel vessel, string partId, DeployableSpec spec, double t)
    {
        DeployableGeometry.ResolvedPiece[] rest = ResolveDeployable(vessel, partId, spec, 0);
        int restCount = rest.Length;
        if (restCount == 0)
        {
            return Vec2D.Zero;
        }

        // Both resolves share this part's workspace, so the rest sums are taken before the
        // unfolded pieces are resolved. Two rest centres (0,0) and (2,0) that unfold to (0,1) and
        // (2,3) give ((2-2)/2, (4-0)/2) = (0,2).
        double restX = 0;
        double restY = 0;
        for (int i = 0; i < restCount; i++)
        {
            restX += rest[i].Center.X;
            restY += rest[i].Center.Y;
        }

        DeployableGeometry.ResolvedPiece[] unfolded = ResolveDeployable(vessel, partId, spec, t);
        double upX = 0;
        double upY = 0;
        for (int i = 0; i < unfolded.Length; i++)
        {
            upX += unfolded[i].Center.X;
            upY += unfolded[i].Center.Y;
        }

        return new Vec2D((upX - restX) / restCount, (upY - restY) / restCount);
    }

    /// <summary>Design frame (m, Unity axes, body-centred) → body-local frame (m, nose-X,
    /// Y-up).</summary>
    public static Vec2D BlueprintLocalToBodyLocal(Vec2D local)
    {
        // Only Y changes sign, because the design frame's Y points the opposite way to body-local
        // Y-up.
        return new Vec2D(local.X, -local.Y);
    }

    /// <summary>Body local → world: rotates <paramref name="local"/> by <paramref name="angle"/>.</summary>
    public static Vec2D BodyLocalToWorld(Vec2D local, double angle)
    {
        double cos = System.Math.Cos(angle);
        double sin = System.Math.Sin(angle);
        return BodyLocalToWorld(local, cos, sin);
    }

    public static Vec2D BodyLocalToWorld(Vec2D local, double cos, double sin)
    {
        return local.Rotated(cos, sin);
    }

    /// <summary>The collision-group union of <paramref name="blueprint"/>'s parts whose
    /// collider is enabled, cached per blueprint; group 1 when there is no blueprint.</summary>
    public static byte UnionCollisionGroups(GridBlueprint? blueprint)
    {
        if (blueprint == null)
        {
            return 1;
        }

        // The table keys on blueprint identity, so each instance's union is computed once and can
        // be collected along with the blueprint. If every collider is disabled, the union is 0.
        return GroupUnions.GetValue(blueprint, static (GridBlueprint bp) =>
        {
            byte union = 0;
            IReadOnlyList<GridPart> parts = bp.Parts;
            for (int i = 0; i < parts.Count; i++)
            {
                if (!parts[i].ColliderDisabled)
                {
                    union |= parts[i].CollisionGroups;
                }
            }

            return new GroupsSlot(union);
        }).Union;
    }

    /// <summary>
    /// ConditionalWeakTable needs a reference-type value, so the byte is wrapped in this class.
    /// </summary>
    private sealed class GroupsSlot(byte union)
    {
        public readonly byte Union = union;
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GridBlueprint, GroupsSlot> GroupUnions = new();
}
