using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Memoising front for <see cref="VesselRuntimePhysicsSnapshot.Compute"/>. A per-vessel cache slot,
/// keyed on pose, physics identity/revision and the runtime stock versions, survives across ticks
/// when nothing changed. Rigid and articulated vessels alike refresh when fuel, crew or stored
/// items move.
/// </summary>
public static partial class VesselRuntimePhysics
{
    /// <summary>
    /// Per-vessel cache holding two independent caches: the full snapshot and the bounding radius.
    /// Each has its own key, so BoundingRadius can hit while the snapshot is stale and the reverse.
    /// </summary>
    private sealed class CacheSlot
    {
        public IVesselPhysicsPose Pose;
        public PoseKey PoseKey;
        public object Physics;
        public long PhysicsRevision;
        public int TankFuelVersion;
        public int CrewVersion;
        public int StoredVersion;
        public VesselRuntimePhysicsSnapshot? Snapshot;
        // Bounding-radius cache, tracked separately from the snapshot — the soft-novelty
        // gate and approach test read it on EVERY asteroid step, and a snapshot refresh
        // (fuel draining every tick) was forcing a full mass/CoM re-walk just to re-read the
        // radius it left alone. The radius moves only on articulation or rebuild, so it's
        // keyed on those (plus blueprint/physics identity) and survives fuel-only refreshes.
        public IVesselPhysicsPose BoundingPose;
        public PoseKey BoundingKey;
        public object BoundingPhysics;
        public object BoundingBlueprint;
        public double BoundingRadius;
        // Derived per-(blueprint,physics,pose) constants — still set-independent (they
        // assume every part exists). Recomputed only on articulation/rebuild; the per-part
        // walk that used to redo all of this on EVERY mass-key refresh now re-adds just the
        // deployment-dependent parts in a few adds (a PDA arm swing refreshed the snapshot
        // 4x/tick, each a full 110-part trig walk — 353µs direct, of which this plus the
        // bounding-radius rect loop below are the eliminated ~270µs).
        public PoseStatics? Statics;
    }

    /// <summary>A structural part's non-deploying mass facts (composite tank shells already
    /// excluded — dynamic). Captured per blueprint part so a re-posed tick re-adds
    /// (pose CoM × mass) instead of redoing trig/clipper.</summary>
    private readonly record struct DynamicPart(GridPart Part, PartDef Def, TankTaper? Taper,
        Vec2D Centre, double Shape, bool Deploys, double Mass);

    /// <summary>The static core of the mass/inertia integration: every blueprint part's
    /// posed CoM walked ONCE over the full set (blueprint scope — matching the engine's
    /// fuel-planner "assume every part at least dry mass"), split into the
    /// deployment-independent sums + max radius (one set for all deployment states) and the
    /// deployment-dependent parts (tank shells: no deploy; containers: mass by opening) kept as a
    /// tiny vector walked per tick against the live fractions.</summary>
    private sealed class PoseStatics
    {
        public IVesselPhysicsPose Pose;        public PoseKey Key;
        public object Physics, Blueprint;
        // Sums over every NON-deploying part (static + tank shell), posed once at build.
        public double SumMass;
        public Vec2D SumMassCentre;
        public double SumMassShape, SumMassCentreSq;
        public double MaxRadius2;               // max part-corner radius², two-tap SAP corner radius over the full set
        public DynamicPart[] Dynamic = System.Array.Empty<DynamicPart>();  // tank shells and suit holders
        public int DynamicCount;
        public DynamicPart[] Deploying = System.Array.Empty<DynamicPart>(); // deploy containers
        public int DeployingCount;
        // Cached composition of the DEPLOYING subset for the last deployment map — two adds
        // per tick once the map settles (ladders are out-of-hull; reads probe it twice a tick).
        public object? DeployMap;
        public double DeployMass;
        public Vec2D DeployMassCentre;
        public double DeployMassShape, DeployMassCentreSq;
        public int DeployVersion = -1;
    }

    /// <summary>
    /// Creates the caches and slot lazily. Anything else stored in RuntimePhysics is replaced by a
    /// fresh slot, so that vessel's cached results are dropped.
    /// </summary>
    private static CacheSlot SlotOf(Vessel vessel)
    {
        var caches = vessel.Caches ??= new VesselCaches();
        if (caches.RuntimePhysics is not CacheSlot slot)
        {
            slot = new CacheSlot();
            caches.RuntimePhysics = slot;
        }
        return slot;
    }

    // Articulated or multi-part vessels take the larger of half the height and the posed
    // bounding radius; a single rigid vessel uses half its height.
    public static double SurfaceClearanceHalfExtent(Vessel vessel)
    {
        // Joint links or any joint angle count as articulation. Only then can the posed radius
        // exceed half the height.
        bool articulated = vessel.Structure.Links.Count > 0 || vessel.State.JointAngle.Count > 0;
        if (!articulated) return vessel.Height * 0.5;
        return System.Math.Max(vessel.Height * 0.5, Of(vessel).BoundingRadius);
    }

    public static VesselRuntimePhysicsSnapshot Of(Vessel vessel) => Of(vessel, null);

    // Pose-overload: callers already holding a posed snapshot skip the global PoseWorkspace read.
    internal static VesselRuntimePhysicsSnapshot Of(Vessel vessel, VesselPoseSnapshot poseOverride)
    {
        var physics = vessel.Physics;
        var blueprint = vessel.Blueprint;
        // Fallback without blueprint or physics: CoM at the origin, inertia 1.0 and the half
        // diagonal of Width×Height, e.g. 3×4 gives 0.5·5 = 2.5. Nothing is cached here.
        if (blueprint is null || physics is null)
        {
            double hd = 0.5 * System.Math.Sqrt(vessel.Width * vessel.Width + vessel.Height * vessel.Height);
            return new VesselRuntimePhysicsSnapshot(Vec2D.Zero, 1.0, hd);
        }
        IVesselPhysicsPose pose = poseOverride ?? (IVesselPhysicsPose)VesselPoseWorkspace.For(vessel);
        var poseKey = PoseKey.Of(vessel);
        var slot = SlotOf(vessel);
        // Pose and physics are compared by reference, because a new instance means a new key even
        // with equal contents. The stock versions are consulted for every vessel.
        if (slot.Snapshot is { } cached
            && ReferenceEquals(slot.Pose, pose) && slot.PoseKey.Matches(poseKey)
            && ReferenceEquals(slot.Physics, physics) && slot.PhysicsRevision == vessel.PhysicsRevision
            && ((slot.TankFuelVersion == vessel.State.TankFuelKg.Version
                    && slot.CrewVersion == vessel.State.CrewByPart.Version
                    && slot.StoredVersion == vessel.State.InventoryByPart.Version)))
        {
            return cached;
        }

        // Articulation present → the incremental statics path. Rigid pose → the from-scratch
        // reference compute.
        bool fast = poseOverride is null && (pose.HasArticulation || vessel.State.JointAngle.Count > 0);
        var computed = fast
            ? ComputeFromStatics(vessel, blueprint, physics, pose, poseKey, slot)
            : Compute(vessel, blueprint, physics, pose);
        // Every refresh also rewrites the bounding cache from the same pose and key. A following
        // BoundingRadius call then hits without another corner walk.
        slot.Pose = pose;
        slot.PoseKey = poseKey;
        slot.Physics = physics;
        slot.PhysicsRevision = vessel.PhysicsRevision;
        slot.TankFuelVersion = vessel.State.TankFuelKg.Version;
        slot.CrewVersion = vessel.State.CrewByPart.Version;
        slot.StoredVersion = vessel.State.InventoryByPart.Version;
        slot.Snapshot = computed;
        slot.BoundingPose = pose;
        slot.BoundingKey = poseKey;
        slot.BoundingPhysics = physics;
        slot.BoundingBlueprint = blueprint;
        slot.BoundingRadius = computed.BoundingRadius;
        return computed;
    }

    /// <summary>
    /// Max posed-part radius-from-origin (two-tap SAP, same as the clipper path).
    /// Articulation swings corners around, so posed-cache keys this. Stationary parts off
    /// axis are why the blueprint's static HalfDiagonal breaks for tall thin vessels.
    /// </summary>
    public static double BoundingRadius(Vessel vessel)
    {
        var physics = vessel.Physics;
        var blueprint = vessel.Blueprint;
        if (blueprint is null || physics is null)
            return 0.5 * System.Math.Sqrt(vessel.Width * vessel.Width + vessel.Height * vessel.Height);

        var poseKey = PoseKey.Of(vessel);
        var slot = SlotOf(vessel);
        // The first probe compares against vessel.PoseWork without resolving the workspace.
        // SimFastPaths.Disabled forces the resolving path below.
        if (!SimFastPaths.Disabled && slot.BoundingPose is not null
            && ReferenceEquals(slot.BoundingPose, vessel.PoseWork)
            && ReferenceEquals(slot.BoundingBlueprint, blueprint)
            && slot.BoundingKey.Matches(poseKey)
            && ReferenceEquals(slot.BoundingPhysics, physics))
        {
            return slot.BoundingRadius;
        }

        // The second probe applies after the workspace is resolved, for when PoseWork was not yet
        // the cached pose instance.
        var pose = VesselPoseWorkspace.For(vessel);
        if (ReferenceEquals(slot.BoundingPose, pose)
            && ReferenceEquals(slot.BoundingBlueprint, blueprint)
            && slot.BoundingKey.Matches(poseKey)
            && ReferenceEquals(slot.BoundingPhysics, physics))
        {
            return slot.BoundingRadius;
        }
        // Rigid vessel skips the per-part posed-corner rect walk entirely. Articulated vessels take the
        // farthest of each part's 4 posed corners.
        double r;
        if (!pose.HasArticulation && vessel.State.JointAngle.Count == 0)
        {
            // A rigid vessel uses the physics half diagonal, e.g. 6×8 gives 5.
            r = 0.5 * System.Math.Sqrt(physics.Width * physics.Width + physics.Height * physics.Height);
        }
        else
        {
            // Parts whose def does not resolve add nothing. An empty or fully unresolved blueprint
            // yields radius 0.
            double r2 = 0.0;
            System.Span<Vec2D> corners = stackalloc Vec2D[4];
            foreach (var part in blueprint.Parts)
            {
                var def = PartCatalog.Resolve(part);
                if (def is null) continue;
                pose.PartRectCornersBodyLocal(part, def, corners);
                // Distances are compared squared, and the square root is taken once after the
                // loop.
                for (int i = 0; i < corners.Length; i++) if (corners[i].LengthSquared > r2) r2 = corners[i].LengthSquared;
            }
            r = System.Math.Sqrt(r2);
        }

        slot.BoundingPose = pose;
        slot.BoundingKey = poseKey;
        slot.BoundingPhysics = physics;
        slot.BoundingBlueprint = blueprint;
        slot.BoundingRadius = r;
        return r;
    }

    /// <summary>
    /// Articulation-aware CoM through the vessel's pose + runtime stocks.
    /// Without blueprint or physics the pose snapshot computes it directly.
    /// </summary>
    internal static Vec2D PosedCentreOfMass(Vessel vessel, IVesselPhysicsPose pose)
    {
        if (vessel.Blueprint is null || vessel.Physics is null)
            return VesselPoseSnapshot.ComputeCentreOfMass(vessel, vessel.Structure, pose);
        // The cache slot already holds CoM keyed by pose + runtime physics versions.
        return Of(vessel).CentreOfMassBodyLocal;
    }

    private static VesselRuntimePhysicsSnapshot ComputeFromStatics(Vessel vessel,
        GridBlueprint bp, GridBlueprintPhysics phys, IVesselPhysicsPose pose,
        PoseKey poseKey, CacheSlot slot)
    {
        var statics = slot.Statics;
        // Statics rebuild on a new pose instance, structure, catalog generation, joint version,
        // physics or blueprint. MatchesPose ignores the deploy version, so deployment alone never
        // triggers a rebuild. The existing instance is reused, so its arrays are kept.
        if (statics is null || !ReferenceEquals(statics.Pose, pose) || !statics.Key.MatchesPose(poseKey)
            || !ReferenceEquals(statics.Physics, phys) || !ReferenceEquals(statics.Blueprint, bp))
        {
            statics = BuildStatics(statics ?? new PoseStatics(), bp, phys, pose, poseKey);
            slot.Statics = statics;
        }

        // Start from the precomputed non-deploying totals (static + tank shells), then
        // add the deployable parts at their live fraction. The deploying composite is
        // cached on the deployment-map INSTANCE + version.
        var deploy = vessel.State.DeployableFraction;
        // The deploying composite is redone only for a new map instance or version. Each part's
        // CoM is re-posed here because opening moves it.
        if (!ReferenceEquals(statics.DeployMap, deploy) || statics.DeployVersion != deploy.Version)
        {
            statics.DeployMass = 0.0;
            statics.DeployMassCentre = Vec2D.Zero;
            statics.DeployMassShape = statics.DeployMassCentreSq = 0.0;
            for (int i = 0; i < statics.DeployingCount; i++)
            {
                ref var part = ref statics.Deploying[i];
                var com = pose.PartComBodyLocal(part.Part, part.Def);
                statics.DeployMass += part.Mass;
                statics.DeployMassCentre += com * part.Mass;
                statics.DeployMassShape += part.Mass * part.Shape;
                statics.DeployMassCentreSq += part.Mass * com.LengthSquared;
            }

            statics.DeployMap = deploy;
            statics.DeployVersion = deploy.Version;
        }
        // Totals are the non-deploying sums plus the deploying composite. The live-mass parts are
        // added next.
        double mass = statics.SumMass + statics.DeployMass;
        var moment = statics.SumMassCentre + statics.DeployMassCentre;
        double sumShape = statics.SumMassShape + statics.DeployMassShape;
        double sumCentreSq = statics.SumMassCentreSq + statics.DeployMassCentreSq;

        var dyn = statics.Dynamic;
        for (int i = 0; i < statics.DynamicCount; i++)
        {
            ref var part = ref dyn[i];
            // Shell mass from the LIVE fuel, posed CoM from the CURRENT pose for deploying
            // parts; everything else keeps the centre captured at build.
            double m = VesselPoseSnapshot.PartMass(vessel, part.Part, part.Def, part.Taper);
            // A deploying dynamic part takes its current posed CoM. Others use the centre captured
            // at build, which holds for this pose epoch.
            var com = part.Deploys ? pose.PartComBodyLocal(part.Part, part.Def) : part.Centre;
            mass += m;
            moment += com * m;
            sumShape += m * part.Shape;
            sumCentreSq += m * com.LengthSquared;
        }

        // Zero total mass puts the CoM at the origin instead of dividing by zero.
        var cofm = mass > 0.0 ? moment * (1.0 / mass) : Vec2D.Zero;
        // Parallel-axis shift of the COLLECTED sums, including the 1e-6 clamp
        double momentOfInertia = sumShape + sumCentreSq
            - 2.0 * (cofm.X * moment.X + cofm.Y * moment.Y) + mass * cofm.LengthSquared;
        // Equals Σm·(shape + |c − cofm|²). Two 1 kg parts of shape 0 at (±1, 0) give 2 + 0 − 0 + 0
        // = 2. The clamp keeps inertia positive when mass or spread is zero.
        return new VesselRuntimePhysicsSnapshot(
            cofm, System.Math.Max(1e-6, momentOfInertia),
            System.Math.Sqrt(statics.MaxRadius2));
    }

    private static PoseStatics BuildStatics(PoseStatics statics, GridBlueprint bp,
        GridBlueprintPhysics phys, IVesselPhysicsPose pose, PoseKey poseKey)
    {
        // Resets every sum and count. DeployMap null forces the next ComputeFromStatics call to
        // rebuild the deploying composite.
        statics.Pose = pose;
        statics.Key = poseKey;
        statics.Physics = phys;
        statics.Blueprint = bp;
        statics.SumMass = 0.0;
        statics.SumMassCentre = Vec2D.Zero;
        statics.SumMassShape = statics.SumMassCentreSq = 0.0;
        statics.MaxRadius2 = 0.0;
        statics.DynamicCount = 0;
        statics.DeployingCount = 0;
        statics.DeployMap = null;
        statics.DeployVersion = -1;

        var tapers = TankTaperResolver.Resolve(bp);
        System.Span<Vec2D> corners = stackalloc Vec2D[4]; // two-tap SAP, same set as BoundingRadius + the per-part compute
        foreach (var part in bp.Parts)
        {
            var def = PartCatalog.Resolve(part);
            if (def is null) continue;

            // Trig/mass/rect over the whole geometry, ONCE. Tank shell parts and suit
            // holders re-add at their live mass; deployable containers at their live
            // opening; everything else lands here.
            bool q = (part.Rotation & 1) == 1;
            // An odd Rotation is a quarter turn, so width and height swap.
            var (pw, ph) = PartOrientation.EffectiveMetres(def, part);
            double hw = q ? ph : pw, hh = q ? pw : ph;
            // Rectangle inertia per unit mass about its centre, e.g. 2×1 gives 5/12 ≈ 0.417.
            double shape = (hw * hw + hh * hh) / 12.0;
            var com = pose.PartComBodyLocal(part, def);
            // Parts without a taper entry keep the default taper value.
            tapers.TryGetValue(part.InstanceId, out var taper);
            bool deploys = def.Deploy is not null;
            // Floored at build (every RuntimeMass path enforces the 1g floor), so the
            // per-tick walk skips the Math.Max compare+branch
            double dry = System.Math.Max(0.001, VesselPoseSnapshot.DryPartMass(part, def, taper));
            // Suit-storage holders are dynamic like shell tanks: their contents mass
            // lives in TankFuelKg (DryMass==0), so the live refresh has to re-read it
            // each tick.
            if (def.Tank is not null || SuitInventory.IsHolder(def))
                Append(ref statics.Dynamic, ref statics.DynamicCount,
                    new DynamicPart(part, def, taper, com, shape, deploys, 0.0));
            else if (deploys)
                Append(ref statics.Deploying, ref statics.DeployingCount,
                    new DynamicPart(part, def, taper, com, shape, true, dry));
            else
            {
                // Non-deploying, non-tank: still constant for the (blueprint, pose)
                // epoch — fold into the running sums.
                double mass = dry;
                // Constant for this blueprint and pose, so it is summed once and not walked per
                // tick.
                statics.SumMass += mass;
                statics.SumMassCentre += com * mass;
                statics.SumMassShape += mass * shape;
                statics.SumMassCentreSq += mass * com.LengthSquared;
            }

            // Max-radius term — same two-tap SAP corner radius as the per-part compute.
            pose.PartRectCornersBodyLocal(part, def, corners);
            // The corner radius takes every resolved part, whatever its category above, matching
            // BoundingRadius.
            for (int i = 0; i < corners.Length; i++)
                statics.MaxRadius2 = System.Math.Max(statics.MaxRadius2, corners[i].LengthSquared);
        }
        return statics;
    }

    /// <summary>
    /// Capacity doubles from a minimum of 8 (0 → 8 → 16 → 32). Because counts reset on rebuild, the
    /// arrays are reused.
    /// </summary>
    private static void Append(ref DynamicPart[] parts, ref int count, DynamicPart part)
    {
        if (count == parts.Length)
            System.Array.Resize(ref parts, System.Math.Max(8, parts.Length * 2));
        parts[count++] = part;
    }

    /// <summary>
    /// Matches needs all four fields. MatchesPose leaves out DeployVersion for the statics, which
    /// do not change with deployment.
    /// </summary>
    private readonly record struct PoseKey(GarleZa.Core.Rocket.Assemblies.Assembly Structure, int CatalogGeneration, int JointVersion, int DeployVersion)
    {
        /// <summary>
        /// A catalog generation change invalidates every key, since part defs may resolve
        /// differently.
        /// </summary>
        public static PoseKey Of(Vessel v) => new(v.Structure, PartCatalog.Generation, v.State.JointAngle.Version, v.State.DeployableFraction.Version);

        public bool Matches(PoseKey other) =>
            MatchesPose(other) && DeployVersion == other.DeployVersion;

        public bool MatchesPose(PoseKey other) =>
            ReferenceEquals(Structure, other.Structure)
            && CatalogGeneration == other.CatalogGeneration
            && JointVersion == other.JointVersion;
    }
}
