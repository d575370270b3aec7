/*
 * Simulates parachute canopies in 2D as particles tied by ropes to mounts on a vessel, and turns
 * the rope pull into a force and torque on the vessel. A per-blueprint topology is built once and
 * memoized. It lists the parachute parts with their scaled canopy mass and drag area, and groups
 * them into layers by rope length. Each step, Workspace.Step gathers canopies from the vessel's
 * ParachuteRigging dictionary into a particle array, seeding new rigs. It then fits fans, applies
 * overlap wake, inflation and drag, iterated canopy-contact and rope constraints, and ground
 * contact, and copies the states back. Accumulate substeps this for free flight, while
 * StepSupported moves only the canopies and leaves the vessel fixed.
 */
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using static System.Math;

namespace GarleZa.Core.Sim;

public static class ParachuteDynamics
{
    /// <summary>
    /// Extraction time of a fresh pack: Seed treats a deployment younger than this as opening, and
    /// Step grows the rope from 8% to full length over it.
    /// </summary>
    public const double ExtractionSeconds = 0.85;
    /// <summary>
    /// Seconds after detachment during which a detached rig is still stepped; after it Step skips
    /// the rig, HasMovingCanopies ignores it and Opacity reaches zero.
    /// </summary>
    public const double DetachedLifetime = 18;
    public const double FadeSeconds = 3;
    /// <summary>
    /// A detached canopy stays fully visible up to this many seconds of ground contact; Opacity
    /// then fades it over FadeSeconds, reaching zero at 8 s.
    /// </summary>
    public const double ContactRetainSeconds = 5;
    private const double CollapseSeconds = 0.6;
    private const double FillTravelDiameters = 1.5;
    private const double FabricDragFraction = 0.012;
    private const double MinimumInflationPressure = 0.01;
    private const double FabricWeightInflationFraction = 0.35;
    private const int ConstraintIterations = 8;
    private const double WakeLossPerOverlap = 0.25;
    private const double MinimumWake = 0.9;
    private const double ContactRecoverySpeed = 30;
    private const double RamAirOpeningRatio = 8;
    private const double AirHeldLoad = 0.5;
    /// <summary>
    /// Accumulate cuts a frame into substeps no longer than this, but never more than
    /// MaxCanopySubsteps, so frames over 32/120 s get longer substeps.
    /// </summary>
    public const double MaxCanopySubstepSeconds = 1.0 / 120;
    private const int MaxCanopySubsteps = 32;
    /// <summary>
    /// Topologies are memoized per blueprint, and BuildTopology runs on a miss.
    /// </summary>
    private static readonly BlueprintMemo<Topology> Cache = new(BuildTopology, false, false);

    private static Topology GetTopology(GridBlueprint bp) => Cache.Get(bp);

    /// <summary>
    /// Collects parachute parts that have a definition, positive canopy radius and positive drag
    /// coefficient, then gives each a layer and a place in its layer's canopy fan.
    /// </summary>
    private static Topology BuildTopology(GridBlueprint bp)
    {
        var parts = new List<PartInfo>();
        int canopies = 0;
        for (int index = 0; index < bp.Parts.Count; index++)
        {
            var part = bp.Parts[index];
            var def = PartCatalog.Resolve(part);
            if (def?.Parachute == null || def.ParachuteCanopyRadius <= 0 || def.ParachuteDragCoefficient <= 0)
                continue;
            double radius = ParachuteCanopyGeometry.EffectiveCanopyRadius(part, def);
            // Canopy mass scales with area relative to the catalogue radius: a canopy resized from
            // 2 m to 3 m gets 2.25 times the catalogue mass, floored at 0.1.
            double scale = radius * radius / (def.ParachuteCanopyRadius * def.ParachuteCanopyRadius);
            // CdArea is the fully open drag area, pi r^2 times the drag coefficient; the three
            // layer fields start at zero and are filled below.
            parts.Add(new PartInfo(part, def, radius,
                Max(0.1, def.ParachuteCanopyMass * scale),
                PI * radius * radius * def.ParachuteDragCoefficient, 0, 0, 1));
            // Each part lays out 1 to 4 canopies, and the total sizes the workspace arrays.
            canopies += Clamp(part.ParachuteCanopyCount, 1, 4);
        }
        // Sorted by radius; a new layer begins when the rope length grows
        // far enough to clear the canopies of the previous layer.
        var order = new int[parts.Count];
        for (int index = 0; index < order.Length; index++) order[index] = index;
        Array.Sort(order, (a, b) => parts[a].Radius.CompareTo(parts[b].Radius));
        int layer = 0;
        for (int index = 0; index < order.Length; index++)
        {
            if (index > 0)
            {
                double above = parts[order[index - 1]].Radius, below = parts[order[index]].Radius;
                // Example: radii 1.0 then 1.2 give rope lengths 5.5 and 6.6, and 1.1 >= 0.36*2.2 =
                // 0.792 starts a new layer; 1.0 then 1.1 give 0.55 < 0.756 and share one. Each
                // radius is compared only with its neighbour in sorted order, so a chain of small
                // steps stays in one layer.
                if (RopeLength(below) - RopeLength(above) >= (below + above) * 0.36) layer++;
            }
            parts[order[index]] = parts[order[index]] with { Layer = layer };
        }
        // firstByLayer first acts as a running canopy counter per layer, in blueprint part order,
        // giving each part the index of its first canopy in the layer. After the loop it holds
        // each layer's total, which is then copied to every part.
        var firstByLayer = new int[layer + 1];
        for (int index = 0; index < parts.Count; index++)
        {
            int count = Clamp(parts[index].Part.ParachuteCanopyCount, 1, 4);
            parts[index] = parts[index] with { LayerFirstCanopy = firstByLayer[parts[index].Layer] };
            firstByLayer[parts[index].Layer] += count;
        }
        for (int index = 0; index < parts.Count; index++)
            parts[index] = parts[index] with { LayerCanopies = firstByLayer[parts[index].Layer] };
        return new Topology(parts.ToArray(), canopies);
    }

    /// <summary>
    /// Adds the parachutes' average force and torque over a frame to the caller's totals. Each
    /// substep starts from zero force, and the vessel state is not advanced between substeps; only
    /// the canopy states in the rigs carry over.
    /// </summary>
    public static void Accumulate(WorldState world, Vessel vessel, double dt, Vec2D gravity, double mass, double inertia, ref Vec2D force, ref double torque)
    {
        // && binds tighter than ||, so the early exit needs both dictionaries empty, or a
        // non-positive step.
        if (dt <= 0 || vessel.State.ParachuteRigging.Count == 0 && vessel.State.ParachuteState.Count == 0) return;
        vessel.ParachuteWork ??= new Workspace();
        // Example: dt = 1/30 gives 4 substeps of 1/120 s; dt = 0.5 would need 60 and is capped at
        // 32 substeps of about 0.0156 s.
        int steps = Min((int)Ceiling(dt / MaxCanopySubstepSeconds), MaxCanopySubsteps);
        // A single substep adds its result directly, with no averaging.
        if (steps <= 1) { var f1 = Vec2D.Zero; double q1 = 0; vessel.ParachuteWork.Step(world, vessel, dt, gravity, mass, inertia, ref f1, ref q1, supported: false); force += f1; torque += q1; return; }
        double h = dt / steps;
        var totalForce = Vec2D.Zero;
        double totalTorque = 0;
        for (int s = 0; s < steps; s++)
        {
            var f = Vec2D.Zero; double q = 0;
            vessel.ParachuteWork.Step(world, vessel, h, gravity, mass, inertia, ref f, ref q, supported: false);
            totalForce += f; totalTorque += q;
        }
        // Each substep's force is a rate over its own h, so averaging, not summing, keeps the
        // result a force over the whole frame.
        force += totalForce / steps; torque += totalTorque / steps;
    }

    /// <summary>
    /// Advances only the canopies while the vessel stays put. Step runs with supported set, so the
    /// shell gets zero inverse mass and no translation, and its force and torque are discarded.
    /// </summary>
    public static void StepSupported(WorldState world, Vessel vessel, double dt)
    {
        if (dt <= 0 || !HasMovingCanopies(vessel)) return;
        // Capped at DetachedLifetime, because detached rigs stop moving after it; at 60 steps per
        // second that is at most 1080 of the 1200 allowed.
        dt = Min(dt, DetachedLifetime);
        vessel.ParachuteWork ??= new Workspace();
        // Gravity is taken at the vessel position, or is zero where the integrator says it does
        // not apply.
        var gravity = PoweredFlightIntegrator.GravityApplies(world, vessel)
            ? Gravity.AccelerationAtPoint(vessel.State.Position, world.EffectiveMu(vessel.PrimaryBody), vessel.PrimaryBody.Radius)
            : Vec2D.Zero;
        // Example: dt = 0.25 runs 15 steps of 1/60 s, and a tiny dt still runs one step.
        int steps = Clamp((int)Ceiling(dt * 60), 1, 1200);
        for (int i = 0; i < steps; i++)
        {
            var force = Vec2D.Zero; double torque = 0;
            // Mass and inertia of 1 do not affect the result, because the supported path zeroes
            // the shell's inverse mass and inertia and keeps its velocity.
            vessel.ParachuteWork.Step(world, vessel, dt / steps, gravity, 1, 1, ref force, ref torque, supported: true);
        }
    }

    /// <summary>
    /// Full rope length is 5.5 canopy radii; Step shortens it while the pack extracts.
    /// </summary>
    public static double RopeLength(double radius) => radius * 5.5;

    /// <summary>
    /// Canopy offsets are relative to the stored carrier position. Shifting every carrier by the
    /// same deltas as the vessel's frame, and tagging it with the new body, keeps Step's carrier
    /// correction unchanged.
    /// </summary>
    public static void RebaseFrame(Vessel vessel, Vec2D positionDelta, Vec2D velocityDelta, string bodyId)
    {
        foreach (var key in vessel.State.ParachuteRigging.Keys)
        {
            ref var rig = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrNullRef(vessel.State.ParachuteRigging, key);
            rig.CarrierPosition += positionDelta;
            rig.CarrierVelocity += velocityDelta;
            rig.BodyId = bodyId;
        }
    }

    /// <summary>
    /// True while any rig is attached, or has been detached for less than DetachedLifetime.
    /// </summary>
    public static bool HasMovingCanopies(Vessel vessel)
    {
        if (vessel.State.ParachuteRigging.Count == 0) return false;
        foreach (var rig in vessel.State.ParachuteRigging.Values)
            if (!rig.Detached || rig.DetachedAge < DetachedLifetime) return true;
        return false;
    }

    /// <summary>
    /// Attached rigs fade in over their first 0.2 s of age. Detached rigs fade by whichever runs
    /// out first: age, which reaches zero 18 s after detaching (16 s gives 2/3), or ground contact,
    /// which is full up to 5 s and zero at 8 s.
    /// </summary>
    public static double Opacity(in ParachuteRigging rig, in ParachuteCanopyState canopy)
    {
        if (!rig.Detached)
            return Clamp(rig.Age / 0.2, 0, 1);
        double byAge = (DetachedLifetime - rig.DetachedAge) / FadeSeconds;
        double byContact = (ContactRetainSeconds + 3 - canopy.ContactSeconds) / FadeSeconds;
        return Clamp(Min(byAge, byContact), 0, 1);
    }

    /// <summary>
    /// Resets a rig's canopies when it has none or its canopy count changed. A fresh deployment
    /// starts as a compact pack near the mount, thrown along the part's top direction. Anything
    /// else is placed at full rope length, trailing opposite the vessel's velocity, already loaded
    /// and inflated to the stage's drag scale.
    /// </summary>
    private static void Seed(ref ParachuteRigging rig, Vessel vessel, in PartInfo info,
        Vec2D mount, Vec2D top, int count, ParachuteState stage, double simTime)
    {
        bool opening = vessel.State.ParachuteDeployedAt.TryGetValue(info.Part.InstanceId, out double deployedAt)
            && simTime - deployedAt < ExtractionSeconds;
        rig.Count = count;
        // Only the first extraction starts a fresh, narrow pack. A resumed
        // save keeps its recorded age and sees the loaded or detached state.
        rig.Age = opening ? Max(0, simTime - deployedAt) : ExtractionSeconds;
        // The carrier fields record the frame the offsets are relative to, and Step reads them
        // back as a correction.
        rig.CarrierPosition = vessel.State.Position;
        rig.CarrierVelocity = vessel.State.Velocity;
        rig.BodyId = vessel.PrimaryBody.Id;
        double length = RopeLength(info.Radius);
        var backward = -vessel.State.Velocity.Normalized();
        // With near-zero velocity there is no trailing direction, so the part's top direction is
        // used instead.
        if (backward.LengthSquared < 0.1) backward = top;
        for (int index = 0; index < count; index++)
        {
            // The layout fans linearly between the mounts of this layer.
            double yaw = info.LayerCanopies == 1
                ? 0
                : ((index + info.LayerFirstCanopy) / (double)(info.LayerCanopies - 1) - 0.5) * 1.8;
            // Yaw spans -0.9 to 0.9 rad across the layer: three canopies in one layer get -0.9, 0
            // and 0.9, and a lone canopy gets 0.
            var direction = Rotate(opening ? top : backward, yaw);
            ref var canopy = ref rig.Canopies[index];
            // An opening canopy starts at 8% of rope length with no inflation or load. It moves
            // outward fast enough to cover the full rope in ExtractionSeconds.
            canopy = new ParachuteCanopyState
            {
                Offset = mount + direction * length * (opening ? 0.08 : 1),
                RelativeVelocity = opening ? direction * (length / ExtractionSeconds) : Vec2D.Zero,
                TailOffset = mount,
                RopeLength = length,
                Angle = direction.NoseAngle(),
                Inflation = opening ? 0 : ParachuteStates.DragScaleForState(stage),
                Load = opening ? 0 : 1
            };
        }
    }

    /// <summary>
    /// Keeps one point above the ground or water beneath it. Positions are body-centred, since the
    /// point's length is compared with surface radii, and support lifts the surface by the canopy's
    /// half-width. contactSeconds counts resting time and resets to zero whenever the point is
    /// clear or held by the air.
    /// </summary>
    private static void Contact(WorldState world, Vessel vessel, Vec2D carrierPosition, ref Vec2D offset,
        ref Vec2D velocity, ref double contactSeconds, double dt, double support = 0, bool airHeld = false)
    {
        var point = carrierPosition + offset;
        double radius = point.Length;
        // Cheap early exit: when the point is well above the highest terrain and structure deck,
        // no surface is looked up.
        if (radius > vessel.PrimaryBody.MaxContactRadius + support + 1
            + SurfaceContactResolver.MaxStructureDeckTop(world, vessel.PrimaryBody))
        {
            contactSeconds = 0;
            return;
        }
        double angle = Atan2(point.Y, point.X);
        double surface = SurfaceContactResolver.SolidSurfaceRadiusAt(world, vessel, angle);
        Water? water = vessel.PrimaryBody.Water;
        // Over ocean, the water surface counts whenever it lies above the solid surface.
        if (water != null && vessel.PrimaryBody.IsOceanAt(angle))
            surface = Max(surface, water.SurfaceRadiusAt(vessel.PrimaryBody.Radius, angle, world.SimTime));
        surface += support + 0.03;
        // Once a canopy rests it may settle into its weight, a decimetre if the
        // fabric packs: a seated canopy vibrating above its deck loads contact
        // that does not exist. Lift off keeps the narrow coating.
        double coating = contactSeconds > 0 ? Max(0.2, support * 0.2) : 0.05;
        // Within the coating band the point still counts as touching and is snapped down onto the
        // surface; above the band, contact ends.
        if (radius > surface + coating) { contactSeconds = 0; return; }
        var normal = point / Max(radius, 1);
        // The point is projected along the radial direction, and only inward normal velocity is
        // removed, so lifting off is not resisted.
        offset += normal * (surface - radius);
        double normalVelocity = velocity.Dot(normal);
        if (normalVelocity < 0)
            velocity -= normal * normalVelocity;
        // A canopy held open in the wind keeps flying; dragging across terrain is
        // scuffing, not rolling contact, and must not count toward settling.
        if (airHeld) { contactSeconds = 0; return; }
        // Resting points lose velocity at rate 3 per second; at 1/60 s each step keeps about 95%.
        velocity *= Exp(-dt * 3);
        contactSeconds += dt;
    }

    public static Vec2D Rotate(Vec2D vector, double angle)
    {
        double cos = Cos(angle), sin = Sin(angle);
        return vector.Rotated(cos, sin);
    }

    /// <summary>
    /// Per-part data fixed for a blueprint. Mass is for the whole part and is split among its
    /// canopies in Step, while LayerFirstCanopy and LayerCanopies place the part's canopies in its
    /// layer's fan.
    /// </summary>
    private readonly record struct PartInfo(GridPart Part, PartDef Def, double Radius, double Mass, double CdArea,
        int Layer, int LayerFirstCanopy, int LayerCanopies);

    /// <summary>
    /// CanopyCount is the sum of every part's clamped canopy count and sizes the workspace arrays.
    /// </summary>
    private sealed record Topology(PartInfo[] Parts, int CanopyCount);

    /// <summary>
    /// Reusable solver arrays. Output is copied back to the vessel's rigging state each step.
    /// </summary>
    public sealed class Workspace
    {
        /// <summary>
        /// One entry per live canopy, grouped by part in topology order, with _starts giving each
        /// part's first index. The arrays only grow to the topology's canopy count.
        /// </summary>
        private Particle[] _particles = [];
        /// <summary>
        /// Index order by horizontal offset, built in Interact and reused by the contact sweep.
        /// </summary>
        private int[] _sort = [];
        private int[] _starts = [];
        /// <summary>
        /// Particle order by layer, then by lateral mount position, used by FitFans.
        /// </summary>
        private int[] _fanOrder = [];
        // Five flat lanes for the inner fit: position, half-width, radius, half, output.
        private double[] _fanScratch = [];
        private int _count;
        /// <summary>
        /// Largest canopy radius this step, found in Interact and used as the sweep margin in
        /// SolveCanopyContacts.
        /// </summary>
        private double _largestRadius;

        /// <summary>
        /// Runs one canopy substep. Rope impulses act between canopies and a predicted shell
        /// velocity, and the change in that shell velocity becomes the force and torque returned.
        /// With supported set, the shell cannot move, force and torque are left unwritten, and the
        /// canopies move around the fixed vessel.
        /// </summary>
        internal void Step(WorldState world, Vessel vessel, double dt, Vec2D gravity,
            double mass, double inertia, ref Vec2D force, ref double torque, bool supported)
        {
            var bp = vessel.Blueprint;
            if (bp == null || vessel.Physics == null) return;
            var topology = GetTopology(bp);
            // Growth only: a blueprint with fewer canopies reuses the larger arrays.
            if (_particles.Length < topology.CanopyCount)
            {
                _particles = new Particle[topology.CanopyCount];
                _sort = new int[topology.CanopyCount];
                _fanOrder = new int[topology.CanopyCount];
                _fanScratch = new double[topology.CanopyCount * 5];
            }
            if (_starts.Length < topology.Parts.Length) _starts = new int[topology.Parts.Length];
            _count = 0;
            var state = vessel.State;
            var pose = VesselPoseSnapshot.For(vessel);
            var localCentreOfMass = VesselRuntimePhysics.Of(vessel).CentreOfMassBodyLocal;
            double deployedMass = 0;
            for (int part = 0; part < topology.Parts.Length; part++)
            {
                // Recorded before this part's canopies are added, so a skipped part gets an empty
                // range that the write-back loop passes over.
                _starts[part] = _count;
                ref var info = ref topology.Parts[part];
                string id = info.Part.InstanceId;
                var state2 = ParachuteResolver.StateOf(vessel, id);
                // An open parachute gets a default rig, whose Count of zero makes Seed run below;
                // a closed parachute with no rig is skipped.
                if (ParachuteStates.IsOpen(state2) && !state.ParachuteRigging.ContainsKey(id))
                    state.ParachuteRigging.Add(id, default);
                ref var rig = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrNullRef(state.ParachuteRigging, id);
                if (Unsafe.IsNullRef(ref rig)) continue;
                // A detached canopy keeps its own frame and drifts free. If its
                // end of life has passed, it simply stops contributing.
                if (rig.Detached && rig.DetachedAge >= DetachedLifetime) continue;
                // Mount and top are in vessel-rotated orientation, relative to the centre of mass:
                // body-local points are posed, shifted by the local centre of mass, then rotated
                // by the vessel angle.
                var mount = ParachuteDynamics.Rotate(
                    pose.TransformBodyPoint(id, ParachuteCanopyGeometry.MountBodyLocal(info.Part, info.Def, vessel.Physics))
                    - localCentreOfMass, state.Angle);
                var top = ParachuteDynamics.Rotate(
                    pose.TransformBodyDirection(id, ParachuteCanopyGeometry.TopDirectionBodyLocal(info.Part)),
                    state.Angle);
                int layout = Clamp(info.Part.ParachuteCanopyCount, 1, 4);
                // Seeding also runs when the part's canopy count changes, which discards the
                // previous canopies.
                if (rig.Count != layout) ParachuteDynamics.Seed(ref rig, vessel, info, mount, top, layout, state2, world.SimTime);
                // Offsets are stored relative to the last step's carrier position. In the same
                // body frame they are moved to be relative to the current vessel position; a rig
                // from another body frame is used as it is, with the vessel's velocity as carrier
                // velocity.
                bool localCarrier = rig.BodyId == vessel.PrimaryBody.Id;
                var carrierCorrection = localCarrier ? rig.CarrierPosition - state.Position : Vec2D.Zero;
                var carrierVelocity = localCarrier ? rig.CarrierVelocity : state.Velocity;
                rig.Age += dt;
                if (rig.Detached) rig.DetachedAge += dt;
                for (int canopyIndex = 0; canopyIndex < layout; canopyIndex++)
                {
                    var canopy = rig.Canopies[canopyIndex];
                    // Deployment pressure. A canopy that has not yet filled acts as
                    // a clump of crumpled cloth, so the geometric pull that drags a
                    // line towards its midpoint is not yet a tension, and cannot
                    // draw a small secondary canopy apart before it has inflated.
                    // Gate it by the rope load divided by the canopy's
                    // weight-scale pressure.
                    double deploying = rig.Age < 1.35
                        ? 1
                        : Clamp(canopy.Tension / Max(MinimumInflationPressure, info.Mass / layout * gravity.Length * 0.5), 0, 1);
                    canopy.Offset += carrierCorrection;
                    canopy.TailOffset += carrierCorrection;
                    // Tension is cleared here and rebuilt by the rope solver over this step's
                    // passes.
                    canopy.Tension = 0;
                    var canopyPoint = state.Position + canopy.Offset;
                    // No atmosphere means zero density, and so no drag or inflation.
                    double density = vessel.PrimaryBody.Atmosphere?.DensityAtAltitude(vessel.PrimaryBody.AtmosphereAltitudeAt(canopyPoint)) ?? 0;
                    // The rope grows with age: at half of ExtractionSeconds it is 0.08 + 0.92*0.5
                    // = 54% of full length.
                    double maturity = Clamp(rig.Age / ExtractionSeconds, 0, 1);
                    canopy.RopeLength = RopeLength(info.Radius) * (0.08 + 0.92 * maturity);
                    // Particle velocities are absolute, while the rig keeps canopy and tail
                    // velocities relative to the carrier.
                    _particles[_count++] = new Particle
                    {
                        State = canopy,
                        Velocity = carrierVelocity + canopy.RelativeVelocity,
                        TailVelocity = carrierVelocity + canopy.TailRelativeVelocity,
                        Mount = mount,
                        Top = top,
                        Radius = info.Radius,
                        Mass = info.Mass / layout,
                        CdArea = info.CdArea,
                        Density = density,
                        Wake = 1,
                        TargetInflation = ParachuteStates.DragScaleForState(state2),
                        SuspensionLoad = deploying,
                        Fit = 1,
                        Layer = info.Layer,
                        Detached = rig.Detached
                    };
                    // Attached canopy mass is taken out of the shell, because it now moves as
                    // particles.
                    if (!rig.Detached) deployedMass += info.Mass / layout;
                    // _sort restarts as the identity each step, and Interact then sorts it.
                    _sort[_count - 1] = _count - 1;
                }
            }
            if (_count == 0) return;

            // At least 5% of the vessel mass stays in the shell, so heavy canopies cannot leave it
            // with zero or negative mass.
            double retained = Max(mass * 0.05, mass - deployedMass);
            double inverseMass = supported ? 0 : 1 / retained;
            double inverseInertia = supported ? 0 : 1 / inertia;
            // The shell velocity is predicted from gravity and the incoming force, and the rope
            // solver then corrects it; both calls in this class pass zero force and torque.
            var shellVelocity = supported ? state.Velocity : state.Velocity + (gravity + force / retained) * dt;
            double shellAngularVelocity = supported ? state.AngularVelocity : state.AngularVelocity + torque / inertia * dt;
            // Order matters. FitFans sets the Fit values used by Interact and the contact solver.
            // Interact builds the sort order and largest radius the contact sweep relies on, and
            // the wake factors the drag below uses.
            FitFans();
            Interact(dt);
            for (int index = 0; index < _count; index++)
            {
                ref var particle = ref _particles[index];
                ref var canopy = ref particle.State;
                // Unit axis of the canopy from its Angle; only airflow along it opens the canopy.
                var carrierNormal = new Vec2D(Sin(canopy.Angle), -Cos(canopy.Angle));
                var dynamicRelative = -particle.Velocity;
                double forward = Max(0, dynamicRelative.Dot(carrierNormal));
                double dynamicPressure = 0.5 * particle.Density * forward * forward;
                // Pressure appropriate to this mass and area. Use it to normalize
                // dynamic pressure rather than vehicle speed; otherwise upper
                // banked canopies inflate prematurely simply because the stack moves.
                double pressureScale = particle.Mass * gravity.Length / particle.CdArea;
                // Example: a 2 kg canopy with CdArea 10 under 9.81 m/s^2 has a pressure scale of
                // 1.96, so it opens fully at 0.69, which 1.2 kg/m^3 air gives at about 1.07 m/s of
                // axial flow.
                double inflationPressure = Max(MinimumInflationPressure, pressureScale * FabricWeightInflationFraction);
                double openingLoad = Clamp(dynamicPressure / inflationPressure, 0, 1);
                // Ram air uses the vessel's velocity rather than the canopy's, and is capped by
                // the canopy's own dynamic pressure.
                double ramAir = Max(0, -state.Velocity.Dot(carrierNormal));
                double ramAirPressure = Min(dynamicPressure, 0.5 * particle.Density * ramAir * ramAir)
                    / Max(MinimumInflationPressure, pressureScale);
                // Ram air reaches full load at 16 times the pressure scale, where ratio/8 - 1 = 1.
                // While the deployment gate is fully open it lifts the load to 1 regardless.
                double ramAirLoad = Max(particle.SuspensionLoad,
                    Clamp(ramAirPressure / RamAirOpeningRatio - 1, 0, 1));
                // An air-held canopy does not build up ground contact time in Contact.
                particle.AirHeld = !particle.Detached && openingLoad * ramAirLoad >= AirHeldLoad;
                // Detached or grounded canopies aim for zero inflation and collapse.
                double targetInflation = particle.Detached || canopy.ContactSeconds > 0
                    ? 0
                    : particle.TargetInflation * openingLoad * particle.Wake * ramAirLoad;
                // Fill time is the time to travel 1.5 diameters at the axial speed, clamped to
                // 0.35..3 s. r = 2 m at 20 m/s gives 0.3, raised to 0.35; at 1 m/s or less it is 3
                // s.
                double fillDistance = Clamp(2 * particle.Radius * FillTravelDiameters
                    / Max(forward, 1), 0.35, 3);
                double inflationSeconds = targetInflation > canopy.Inflation
                    ? fillDistance : CollapseSeconds;
                // Exponential approach: each step closes the gap by 1 - exp(-dt/time constant),
                // which stays bounded for any dt.
                canopy.Inflation += (targetInflation - canopy.Inflation)
                    * (1 - Exp(-dt / inflationSeconds));
                canopy.Load += (openingLoad * ramAirLoad - canopy.Load) * (1 - Exp(-dt * 5));
                double lateralAir = dynamicRelative.Dot(new Vec2D(carrierNormal.Y, -carrierNormal.X));
                canopy.Shear += (Clamp(lateralAir / Max(forward, 5), -1, 1) - canopy.Shear) * (1 - Exp(-dt * 4));
                // A deflated canopy still drags with 1.2% of its full area, and the wake from
                // overlaps scales the result.
                double dragArea = particle.CdArea * (FabricDragFraction + (1 - FabricDragFraction) * canopy.Inflation) * particle.Wake;
                // The value ApplyAirDrag returns becomes the particle's inverse mass for the rope
                // and contact solvers.
                particle.InverseMass = ParachuteParticle.ApplyAirDrag(ref particle.Velocity, gravity, particle.Mass, particle.Density, dragArea, dt);
            }
            const int iterations = ConstraintIterations;
            // In each pass, canopy contacts are solved first and ropes after, with shell velocity
            // and angular velocity updated in place.
            for (int i = 0; i < iterations; i++)
            {
                SolveCanopyContacts(dt);
                for (int index = 0; index < _count; index++)
                {
                    ref var particle = ref _particles[index];
                    if (particle.Detached) continue;
                    double tension = ParachuteParticle.SolveRope(particle.State.Offset, particle.Mount,
                        particle.State.RopeLength, dt, particle.InverseMass, inverseMass, inverseInertia,
                        ref particle.Velocity, ref shellVelocity, ref shellAngularVelocity);
                    // Tension sums tension/dt over all passes, and the next step uses it to gate
                    // deployment and orientation.
                    particle.State.Tension += tension / dt;
                }
            }

            // Offsets stay relative to the shell, so its translation is subtracted as the canopies
            // move.
            var translation = supported ? Vec2D.Zero : shellVelocity * dt;
            var moved = state.Position + translation;
            for (int index = 0; index < _count; index++)
            {
                ref var particle = ref _particles[index];
                ref var canopy = ref particle.State;
                canopy.Offset += particle.Velocity * dt - translation;
                // The mount turns by the shell's angular step before the rope is clamped.
                var mount = ParachuteDynamics.Rotate(particle.Mount, supported ? 0 : shellAngularVelocity * dt);
                if (!particle.Detached)
                {
                    var towardCanopy = canopy.Offset - mount;
                    double towardLength = towardCanopy.Length;
                    // A hard clamp after the iterative solve leaves no attached canopy farther
                    // than its rope length from the mount.
                    if (towardLength > canopy.RopeLength)
                        canopy.Offset = mount + towardCanopy * (canopy.RopeLength / towardLength);
                }
                // Radial up direction at the canopy, taken from the body centre.
                var outward = (moved + canopy.Offset).Normalized();
                // The cloth model, not a round radius, decides a canopy's
                // coating. A lobe that has not inflated is clump, not rock.
                var model = new ParachuteClothGeometry(particle.Radius, canopy, 0);
                double halfWidth = model.ContactSupport(ParachuteDynamics.Rotate(-outward, -canopy.Angle));
                ParachuteDynamics.Contact(world, vessel, moved, ref canopy.Offset, ref particle.Velocity,
                    ref canopy.ContactSeconds, dt, halfWidth, particle.AirHeld);
                var chord = canopy.Offset - mount;
                // Orientation target: grounded canopies turn radially up, tensioned ones align
                // with the rope chord, and slack ones point against their velocity.
                var target = canopy.ContactSeconds > 0 ? outward
                    : canopy.Tension > MinimumInflationPressure ? chord
                    : -particle.Velocity;
                if (target.LengthSquared > MinimumInflationPressure)
                {
                    double error = Angles.WrapPi(target.NoseAngle() - canopy.Angle);
                    // Spring-damper toward the target: stiffness 24 and damping 9 on the ground,
                    // 12 and 3 when tensioned, 1.5 and 3 when slack.
                    double stiffness = canopy.ContactSeconds > 0 ? 24
                        : canopy.Tension > MinimumInflationPressure ? 12
                        : FillTravelDiameters;
                    canopy.AngularVelocity += (stiffness * error - (canopy.ContactSeconds > 0 ? 9 : 3) * canopy.AngularVelocity) * dt;
                }
                canopy.Angle = Angles.WrapPi(canopy.Angle + canopy.AngularVelocity * dt);
                // Velocity is stored relative to the shell so the next step can rebuild it from
                // the carrier velocity.
                canopy.RelativeVelocity = particle.Velocity - shellVelocity;
                if (particle.Detached)
                {
                    // A detached canopy drags its line as a separate tail of mass 0.2 and drag
                    // area 0.03, tethered to the canopy by the rope length. At the limit, only the
                    // outward part of their relative velocity is removed.
                    var tailVelocity = particle.TailVelocity;
                    ParachuteParticle.ApplyAirDrag(ref tailVelocity, gravity, 0.2, particle.Density, 0.03, dt);
                    canopy.TailOffset += tailVelocity * dt - translation;
                    var tetherTail = canopy.TailOffset - canopy.Offset;
                    double tetherLength = tetherTail.Length;
                    if (tetherLength > canopy.RopeLength)
                    {
                        canopy.TailOffset = canopy.Offset + tetherTail * (canopy.RopeLength / tetherLength);
                        var direction = tetherTail / tetherLength;
                        double radialVelocity = (tailVelocity - particle.Velocity).Dot(direction);
                        if (radialVelocity > 0) tailVelocity -= direction * radialVelocity;
                    }
                    // The tail's ground contact keeps no settling time of its own.
                    double tailOpacity = 0;
                    ParachuteDynamics.Contact(world, vessel, moved, ref canopy.TailOffset, ref tailVelocity,
                        ref tailOpacity, dt);
                    canopy.TailRelativeVelocity = tailVelocity - shellVelocity;
                }
                else
                {
                    // Attached tails sit at the mount and move with the shell's rotation: the
                    // angular velocity times the mount's perpendicular.
                    canopy.TailOffset = mount;
                    canopy.TailRelativeVelocity = new Vec2D(-mount.Y, mount.X) * shellAngularVelocity;
                }
            }
            // Write-back: each part's particles return to its rig in order, together with the
            // carrier frame they are now relative to.
            for (int part = 0; part < topology.Parts.Length; part++)
            {
                int first = _starts[part];
                int end = part + 1 < topology.Parts.Length ? _starts[part + 1] : _count;
                if (end == first) continue;
                ref var rig = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrNullRef(state.ParachuteRigging, topology.Parts[part].Part.InstanceId);
                Span<ParachuteCanopyState> layout = rig.Canopies;
                for (int index = 0; index < end - first; index++) layout[index] = _particles[first + index].State;
                rig.CarrierPosition = moved;
                rig.CarrierVelocity = shellVelocity;
                rig.BodyId = vessel.PrimaryBody.Id;
            }
            if (!supported)
            {
                // Force is what, together with gravity, produces the shell's velocity change over
                // dt. Example: 1000 kg, dt 0.01 s and ropes slowing the shell by 0.05 m/s beyond
                // gravity give 5000 N against the motion.
                force = (shellVelocity - state.Velocity - gravity * dt) * (mass / dt);
                torque = (shellAngularVelocity - state.AngularVelocity) * (inertia / dt);
            }
        }

        /// <summary>
        /// Sorts particles by horizontal offset, records the largest radius, and sweeps pairs for
        /// wake shading and a soft sideways push. Once the x gap exceeds the first radius plus the
        /// largest radius the pair cannot overlap, so the sweep stops there.
        /// </summary>
        private void Interact(double dt)
        {
            double largestRadius = 0;
            for (int index = 0; index < _count; index++)
            {
                largestRadius = Max(largestRadius, _particles[index].Radius);
                // Insertion sort by horizontal offset for the sweep below.
                for (int j = index; j > 0 && _particles[_sort[j - 1]].State.Offset.X > _particles[_sort[j]].State.Offset.X; j--)
                    (_sort[j], _sort[j - 1]) = (_sort[j - 1], _sort[j]);
            }
            _largestRadius = largestRadius;
            // Overlapping canopies shadow each other's drag and are pushed
            // apart sideways when closer than their fitted separation.
            for (int ordered = 0; ordered < _count; ordered++)
            {
                ref var first = ref _particles[_sort[ordered]];
                // Detached canopies neither shade others nor get pushed.
                if (first.Detached) continue;
                for (int later = ordered + 1; later < _count; later++)
                {
                    ref var second = ref _particles[_sort[later]];
                    var towardSecond = second.State.Offset - first.State.Offset;
                    if (towardSecond.X > first.Radius + largestRadius) break;
                    if (second.Detached) continue;
                    double distance = first.Radius * Sqrt(first.State.Inflation) + second.Radius * Sqrt(second.State.Inflation);
                    double length = towardSecond.Length;
                    if (distance < MinimumInflationPressure || length >= distance) continue;
                    // Wake falls linearly with overlap, by 0.25 at full overlap, floored at 0.9.
                    // Half the separation would give 0.875, raised to 0.9, while 80% gives 0.95.
                    double wake = Max(MinimumWake, 1 - WakeLossPerOverlap * (1 - length / distance));
                    first.Wake = Min(first.Wake, wake);
                    second.Wake = Min(second.Wake, wake);
                    // The push aims for the fitted separation, which FitFans can make smaller than
                    // the overlap distance in large fans.
                    double target = distance * Min(first.Fit, second.Fit);
                    if (length >= target) continue;
                    var right = PairRight(first, second);
                    var axis = right.Dot(towardSecond) < 0 ? -right : right;
                    double relative = (second.Velocity - first.Velocity).Dot(axis);
                    // The closing speed aimed for grows to 8 at full overlap, minus the pair's
                    // current separating speed, and is applied at rate 4 per second, capped at the
                    // full amount.
                    double approach = Max(0, (1 - length / target) * 8 - relative);
                    double velocityChange = approach * Min(dt * 4, 1);
                    double pairMass = first.Mass + second.Mass;
                    // The change is split by mass, so the lighter canopy moves more and momentum
                    // is conserved.
                    first.Velocity -= axis * (velocityChange * second.Mass / pairMass);
                    second.Velocity += axis * (velocityChange * first.Mass / pairMass);
                }
            }
        }

        // Large clusters within a layer are ordered along the common lateral
        // axis and given a fitted separation factor for each canopy.
        private void FitFans()
        {
            // Six or fewer canopies keep Fit at 1.
            if (_count <= 6) return;
            // The shared up axis is the mean unit direction of the attached rope chords; an empty
            // or cancelling set leaves every Fit unchanged.
            var up = Vec2D.Zero;
            for (int index = 0; index < _count; index++)
            {
                ref var canopy = ref _particles[index];
                if (canopy.Detached) continue;
                var chord = canopy.State.Offset - canopy.Mount;
                double length = chord.Length;
                if (length > MinimumInflationPressure) up += chord / length;
            }
            if (up.LengthSquared < MinimumInflationPressure) return;
            up = up.Normalized();
            var right = new Vec2D(-up.Y, up.X);
            for (int index = 0; index < _count; index++)
            {
                // Lateral is the mount's position along the shared axis, and the insertion sort
                // keeps _fanOrder ordered by layer, then by lateral.
                _particles[index].Lateral = _particles[index].Mount.Dot(right);
                _fanOrder[index] = index;
                for (int later = index; later > 0 && FanBefore(_fanOrder[later], _fanOrder[later - 1]); later--)
                    (_fanOrder[later], _fanOrder[later - 1]) = (_fanOrder[later - 1], _fanOrder[later]);
            }
            var scratch = _fanScratch.AsSpan();
            for (int start = 0; start < _count;)
            {
                // Each run of one layer in _fanOrder is a cluster, and only clusters of more than
                // six canopies are fitted.
                int end = start + 1;
                while (end < _count && _particles[_fanOrder[end]].Layer == _particles[_fanOrder[start]].Layer) end++;
                int length = end - start;
                if (length > 6)
                {
                    // Lanes start at multiples of _count and each holds at most _count values, so
                    // they never overlap.
                    var lateral = scratch.Slice(0, length);
                    var width = scratch.Slice(_count, length);
                    var radius = scratch.Slice(_count * 2, length);
                    var half = scratch.Slice(_count * 3, length);
                    var result = scratch.Slice(_count * 4, length);
                    for (int index = 0; index < length; index++)
                    {
                        ref var canopy = ref _particles[_fanOrder[start + index]];
                        lateral[index] = canopy.Lateral;
                        radius[index] = canopy.Radius;
                        // Attached canopies use the contact half-width at the larger of current
                        // and target inflation, so a filling canopy reserves its room early.
                        width[index] = canopy.Detached ? canopy.Radius * Sqrt(canopy.State.Inflation)
                            : ParachuteCanopyGeometry.ContactHalfWidth(canopy.Radius,
                                Max(canopy.State.Inflation, canopy.TargetInflation));
                    }
                    ParachuteClusterFit.Solve(lateral, width, radius, half, result);
                    // Fit is read from the half lane after the solve.
                    for (int index = 0; index < length; index++) _particles[_fanOrder[start + index]].Fit = half[index];
                }
                start = end;
            }
        }

        // Lateral axis perpendicular to the pair's mean canopy direction,
        // falling back to the first canopy's top direction.
        private static Vec2D PairRight(in Particle first, in Particle second)
        {
            // Sum of the two canopy axis vectors; if they nearly cancel, the first canopy's top
            // direction is used. The result is that axis turned a quarter turn.
            var outward = new Vec2D(Sin(first.State.Angle) + Sin(second.State.Angle),
                -Cos(first.State.Angle) - Cos(second.State.Angle)).Normalized();
            if (outward.LengthSquared < 0.1) outward = first.Top;
            return new Vec2D(-outward.Y, outward.X);
        }

        private bool FanBefore(int a, int b)
        {
            ref var left = ref _particles[a];
            ref var right = ref _particles[b];
            // Orders by layer first, then by lateral position within a layer.
            return left.Layer == right.Layer ? left.Lateral < right.Lateral : left.Layer < right.Layer;
        }

        // Canopies overlapping along their shared lateral axis are pushed apart;
        // the overlap depth is also recorded as visible compression.
        private void SolveCanopyContacts(double dt)
        {
            // The x sweep margin grows with speed, to twice the distance the fastest canopy covers
            // in dt, and is at least 2.
            double bound = 2;
            for (int index = 0; index < _count; index++)
                bound = Max(bound, Abs(_particles[index].Velocity.X) * dt * 2);
            for (int ordered = 0; ordered < _count; ordered++)
            {
                ref var first = ref _particles[_sort[ordered]];
                for (int later = ordered + 1; later < _count; later++)
                {
                    ref var second = ref _particles[_sort[later]];
                    if (second.State.Offset.X - first.State.Offset.X > first.Radius + _largestRadius + bound) break;
                    // Separation is the sum of the inflation-dependent contact half-widths, and
                    // pairs under 0.2 are ignored.
                    double distance = ParachuteCanopyGeometry.ContactHalfWidth(first.Radius, first.State.Inflation)
                        + ParachuteCanopyGeometry.ContactHalfWidth(second.Radius, second.State.Inflation);
                    if (distance < 0.2) continue;
                    var right = PairRight(first, second);
                    var up = new Vec2D(right.Y, -right.X);
                    var relative = second.Velocity - first.Velocity;
                    // Uses the predicted offset after dt, so pairs about to collide are handled
                    // now.
                    var prediction = second.State.Offset - first.State.Offset + relative * dt;
                    // Along the pair's up axis the profile is elliptical, with half-height 0.36 of
                    // the separation, and pairs beyond it pass above one another. Example:
                    // vertical 0.6 leaves sqrt(1 - 0.36) = 0.8 of the lateral target.
                    double vertical = prediction.Dot(up) / (distance * 0.36);
                    if (Abs(vertical) >= 1) continue;
                    double target = distance * 0.94 * Min(first.Fit, second.Fit) * Sqrt(1 - vertical * vertical);
                    double gap = prediction.Dot(right);
                    if (Abs(gap) >= target) continue;
                    var axis = gap < 0 ? -right : right;
                    double pressure = Max(0, -relative.Dot(axis));
                    // Per pass the impulse removes at most the remaining overlap, and at most
                    // (approach speed + 3.75) * dt. It is divided by the summed inverse masses, so
                    // each side moves by its own inverse mass.
                    double change = Min(target - Abs(gap), (pressure + 3.75) * dt) / dt
                        / (first.InverseMass + second.InverseMass);
                    first.Velocity -= axis * (change * first.InverseMass);
                    second.Velocity += axis * (change * second.InverseMass);
                    // Compression is the overlap fraction, capped at 0.3, recorded on the sides
                    // that face each other.
                    double compression = Clamp(1 - Abs(gap) / target, 0, 0.3);
                    if (gap >= 0)
                    {
                        first.State.CompressionRight = Max(first.State.CompressionRight, compression);
                        second.State.CompressionLeft = Max(second.State.CompressionLeft, compression);
                    }
                    else
                    {
                        first.State.CompressionLeft = Max(first.State.CompressionLeft, compression);
                        second.State.CompressionRight = Max(second.State.CompressionRight, compression);
                    }
                }
                // Decay per pass is exp(-3dt/8), which totals exp(-3dt) over the eight passes of a
                // step.
                first.State.CompressionLeft *= Exp(-dt * 3 / 8);
                first.State.CompressionRight *= Exp(-dt * 3 / 8);
            }
        }
    }

    /// <summary>
    /// Solver copy of one canopy for the current step; State is written back to the rig at the end
    /// of Step.
    /// </summary>
    private struct Particle
    {
        public ParachuteCanopyState State;
        public Vec2D Velocity;
        public Vec2D TailVelocity;
        public Vec2D Mount;
        public Vec2D Top;
        public double Radius;
        /// <summary>
        /// Set from ApplyAirDrag and used to weight contact impulses and the rope solve.
        /// </summary>
        public double InverseMass;
        public double Density;
        /// <summary>
        /// Drag factor from overlaps: 1 when unshaded, down to 0.9.
        /// </summary>
        public double Wake;
        public double Mass;
        public double CdArea;
        public double TargetInflation;
        /// <summary>
        /// Deployment gate in 0..1, also the floor of the ram-air load.
        /// </summary>
        public double SuspensionLoad;
        /// <summary>
        /// Mount position along the fan's shared axis, set by FitFans.
        /// </summary>
        public double Lateral;
        /// <summary>
        /// Fan separation factor from FitFans, 1 outside large clusters.
        /// </summary>
        public double Fit;
        public int Layer;
        public bool Detached, AirHeld;
    }
}
