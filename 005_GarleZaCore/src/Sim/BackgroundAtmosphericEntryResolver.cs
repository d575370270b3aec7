/*
 * Moves a vessel that is coasting on rails through one tick, and switches it to short explicit
 * integration steps only while it is inside, or reaches, an atmosphere or a water approach band.
 * TryEntryState decides whether and when the encounter begins, using the vessel's position or a
 * conic crossing prediction. Advance then moves the vessel to that entry state, drops its rails,
 * and runs a sample loop. Each sample handles water impact, exit back onto rails, an adaptive step
 * size, drag, gravity and buoyancy, a semi-implicit update, bisection to the first surface
 * contact, and heating. Heat time is collected in a pending counter and applied through
 * ThermalSource in slices. The Result reports how far the tick got and how many samples it used,
 * and SampleWork and SampleBudgetFor turn a work budget into a sample count.
 */
using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Orbit;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// Resolves only the edges of a warped on-rails ballistic flight that have a physical consequence:
/// atmosphere/water entry and re-entry. Entry timing comes from conic crossings; inside the encounter
/// the vessel is stepped with bounded state integrations. The solver also returns control when it has
/// consumed its sample budget, so a cluster of entering rockets cannot cause one frame spike.
/// </summary>
public static class BackgroundAtmosphericEntryResolver
{
    /// <summary>
    /// Upper step length used in free flight, away from the surface and water.
    /// </summary>
    private const double MaxStepSeconds = 0.5;
    /// <summary>
    /// Lower step length. It is also the whole step used near the surface or water, and every
    /// adaptive limit below is clamped up to it.
    /// </summary>
    private const double MinStepSeconds = 0.02;
    /// <summary>
    /// Caps the step so that drag removes at most 5% of the current speed. For example, at 200 m/s
    /// with 400 m/s² of drag the step is 0.05·200/400 = 0.025 s.
    /// </summary>
    private const double MaxSpeedFractionPerStep = 0.05;
    /// <summary>
    /// Caps the change in angular velocity per step. An angular acceleration of 5 rad/s² gives
    /// 0.2/5 = 0.04 s, while 20 rad/s² gives 0.01 s, which the Min step then raises back to 0.02 s.
    /// </summary>
    private const double MaxAngularSpeedChangePerStep = 0.2;
    /// <summary>
    /// Caps the change in angle per step. Spinning at 0.5 rad/s gives 0.025/0.5 = 0.05 s.
    /// </summary>
    private const double MaxAngleChangePerStep = 0.025;

    /// <summary>Upper bound on samples for one background resolver call.</summary>
    public const int MaxSamplesPerAdvance = 4_096;
    /// <summary>Longest pending heat slice accumulated before it is applied while heat cannot damage the vessel.</summary>
    public const double HeatProofSliceSeconds = 0.5;
    /// <summary>
    /// Per-tick ceiling on the (sample × per-sample-work) product, independent of the per-call sample cap.
    /// </summary>
    public const int TickWorkBudget = 2048;
    /// <summary>
    /// Base work cost of a sample, to which the part count is added. A 10-part vessel costs 14, so
    /// a TickWorkBudget of 2048 buys 2048/14 = 146 samples.
    /// </summary>
    private const int FixedSampleWork = 4;
    /// <summary>
    /// Step length used while grounded: MinStepSeconds scaled by the contact length scale, but
    /// never below 1/120 s. A scale of 0.5 gives max(0.00833, 0.01) = 0.01 s, which is below
    /// MinStepSeconds and so turns on fine contact stepping in Advance.
    /// </summary>
    private static double GroundStepSeconds(Vessel vessel) =>
        Math.Max(1d / 120d, MinStepSeconds * SurfaceContactResolver.ContactLengthScale(vessel));

    /// <summary>
    /// Whether the resolver would take over the given vessel within this tick because it is inside,
    /// or will enter, an atmosphere or water. Captures missing rails but otherwise leaves the vessel unchanged.
    /// </summary>
    public static bool WillHandle(WorldState world, Vessel vessel,
        double tickStartSimTime, double tickEndSimTime)
    {
        // Sleeping, pinned and suspendable vessels are left to other handling.
        if (vessel.Sleeping || vessel.Pinned || WarpFidelityPolicy.CanSuspendSupported(world, vessel))
            return false;
        // Already inside the atmosphere or near water.
        if (IsInsideAtmosphere(vessel) || WaterDisplacement.IsNearWater(vessel))
            return true;
        // Captured rails are stored on the vessel, so later calls in the same tick reuse them
        // instead of capturing again.
        if (vessel.Rails is null)
            vessel.Rails = PoweredFlightIntegrator.CaptureRails(vessel, tickStartSimTime,
                world.EffectiveMu(vessel.PrimaryBody));
        // Capture can fail, and with no conic there is nothing to predict an entry from.
        if (vessel.Rails is null) return false;
        // Only the yes/no answer is needed here, so the entry time, rails and inside flag are
        // discarded.
        return TryEntryState(world, vessel, tickStartSimTime, tickEndSimTime,
            out _, out _, out _);
    }

    /// <summary>
    /// True when a coasting vessel on rails around its primary body is outside every hazard and its
    /// periapsis keeps it outside the atmosphere and the water approach radius.
    /// </summary>
    internal static bool ProvablyClear(Vessel vessel)
    {
        // Proof needs rails about the current primary that are not a radial rail.
        var rails = vessel.Rails;
        if (rails is null || !ReferenceEquals(rails.Parent, vessel.PrimaryBody) || rails.Elements.IsRadialRail)
            return false;
        var state = vessel.State;
        // Any thrust breaks the coasting conic, and being inside the atmosphere is already a
        // hazard.
        if (state.EngineOn || state.LitSolidIds.Count != 0 || IsInsideAtmosphere(vessel))
            return false;
        var body = vessel.PrimaryBody;
        double periapsis = rails.Elements.PeriapsisRadius;
        // With water, the vessel must be strictly beyond the approach radius; the negated
        // comparison also treats a NaN length as not clear.
        if (body.Water != null)
        {
            double approach = WaterDisplacement.ApproachRadius(vessel);
            if (!(state.Position.Length > approach)) return false;
            // A water body with no positive atmosphere top is decided by the periapsis against the
            // approach radius alone.
            if (!(body.AtmosphereTopAltitude > 0.0)) return periapsis >= approach;
        }
        // A body with no positive atmosphere top is clear at this point; otherwise the periapsis
        // must reach the atmosphere's outer radius.
        return !(body.AtmosphereTopAltitude > 0.0) || periapsis >= body.AtmosphereOuterRadius;
    }

    /// <summary>Advances the vessel through its encounter for this tick with the full sample budget.</summary>
    public static Result Advance(WorldState world, Vessel vessel,
        double tickStartSimTime, double tickEndSimTime) =>
        Advance(world, vessel, tickStartSimTime, tickEndSimTime, MaxSamplesPerAdvance);

    /// <summary>
    /// Runs at most sampleBudget samples, which must be between 1 and MaxSamplesPerAdvance, and
    /// stops earlier at tick end, on exit to rails, when the vessel leaves the world, or when a
    /// contact stalls.
    /// </summary>
    internal static Result Advance(WorldState world, Vessel vessel,
        double tickStartSimTime, double tickEndSimTime, int sampleBudget)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(sampleBudget, 1, nameof(sampleBudget));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(sampleBudget, MaxSamplesPerAdvance, nameof(sampleBudget));
        // No encounter this tick: the result is unhandled and processed only through the tick
        // start, with no samples used.
        if (!TryEntryState(world, vessel, tickStartSimTime, tickEndSimTime,
                out double entrySimTime, out RailsState? entryRails, out bool startedInside))
            return new Result(false, false, false, false, tickStartSimTime, 0);

        var state = vessel.State;
        // A vessel that starts outside is first placed at the conic's entry state; one that starts
        // inside keeps its current state.
        if (!startedInside)
            WriteRailsState(vessel, entryRails!, entrySimTime);
        // The vessel is now integrated directly, so its sleep and warp-suspension flags, rails and
        // hazard point are cleared; rails are captured again only when it exits.
        vessel.Sleeping = false;
        vessel.SuspendedByWarp = false;
        vessel.Rails = null;
        vessel.HazardPoint = null;

        double simTime = entrySimTime;
        // Reported only for an entry from outside onto a body with a positive atmosphere top, so
        // water-only entries and starts inside report false.
        bool enteredAtmosphere = !startedInside && vessel.PrimaryBody.AtmosphereTopAltitude > 0.0;
        int stalledSteps = 0;
        bool grounded = false;
        double pendingHeatSeconds = 0.0;
        int samples = 0;
        for (; samples < sampleBudget && simTime < tickEndSimTime; samples++)
        {
            // A water impact can remove the vessel, and the sample in which that happens is still
            // counted.
            if (world.ContainsVessel(vessel))
                WaterImpactResolver.ResolveBeforeIntegration(world, vessel, world.EpochSimTime + simTime);
            if (!world.ContainsVessel(vessel))
                return new Result(true, enteredAtmosphere, false, false, simTime, samples + 1);

            // Leaving the encounter: return to rails and skip ahead to the next entry, if any.
            if (HasExitedAtmosphere(vessel))
            {
                // If capture fails, the vessel stays integrated for this sample.
                var exitRails = PoweredFlightIntegrator.CaptureRails(vessel, simTime,
                    world.EffectiveMu(vessel.PrimaryBody));
                if (exitRails is not null)
                {
                    vessel.Rails = exitRails;
                    // Heat already integrated is applied at the exit time before the coast's heat
                    // is applied separately.
                    FlushHeat(world, vessel, ref pendingHeatSeconds, simTime);
                    // A re-entry within the tick is reached by jumping along the exit conic, with
                    // one heat application for the whole coast, and then integration resumes.
                    if (NextEntrySimTime(world, vessel, exitRails, simTime) is { } reentry &&
                        reentry <= tickEndSimTime)
                    {
                        WriteRailsState(vessel, exitRails, reentry);
                        ApplyHeat(world, vessel, reentry - simTime, reentry);
                        simTime = reentry;
                        vessel.Rails = null;
                        continue;
                    }
                    // No re-entry this tick: the vessel coasts to tick end and keeps exitRails as
                    // its rails.
                    WriteRailsState(vessel, exitRails, tickEndSimTime);
                    ApplyHeat(world, vessel, tickEndSimTime - simTime, tickEndSimTime);
                    return new Result(true, enteredAtmosphere, true, false, tickEndSimTime, samples + 1);
                }
            }

            double remaining = tickEndSimTime - simTime;
            // Grounded vessels use the ground step; fine contact stepping skips the touch test and
            // counts the vessel as touching.
            double contactStep = grounded ? GroundStepSeconds(vessel) : MinStepSeconds;
            bool fineContactStep = contactStep < MinStepSeconds;
            bool touching = fineContactStep || TouchesSurface(world, vessel, world.EpochSimTime + simTime);
            var aero = PoweredFlightIntegrator.EvaluateAero(vessel);
            var acceleration = BallisticAcceleration(world, vessel, aero,
                out var dragDirection, out double dragAcceleration, out double gravityAcceleration);
            double speed = state.Velocity.Length;

            // Starts at 0.5 s, or 0.02 s when touching or near water, and never exceeds the time
            // left in the tick.
            double step = Math.Min(
                touching || WaterDisplacement.IsNearWater(vessel) ? MinStepSeconds : MaxStepSeconds, remaining);
            if (dragAcceleration > 0.0 && speed > 0.0)
                step = Math.Min(step, MaxSpeedFractionPerStep * speed / dragAcceleration);
            // Drag limits are raised to at least MinStepSeconds, but when less than that remains,
            // the step is the remainder.
            step = Math.Min(remaining, Math.Max(MinStepSeconds, step));
            // The angular limits can raise the step above the remainder again, which the Min on
            // remaining further down undoes.
            double angularAcceleration = PoweredFlightIntegrator.PassiveAeroAngularAcceleration(vessel, aero, step);
            if (Math.Abs(angularAcceleration) > 1e-9)
                step = Math.Max(MinStepSeconds,
                    Math.Min(step, MaxAngularSpeedChangePerStep / Math.Abs(angularAcceleration)));
            if (Math.Abs(state.AngularVelocity) > 1e-9)
                step = Math.Max(MinStepSeconds,
                    Math.Min(step, MaxAngleChangePerStep / Math.Abs(state.AngularVelocity)));
            // A fine contact step overrides every adaptive limit.
            if (fineContactStep)
                step = Math.Min(contactStep, remaining);
            // Passive aero angular acceleration depends on the step, so it is evaluated again for
            // the final step.
            angularAcceleration = PoweredFlightIntegrator.PassiveAeroAngularAcceleration(vessel, aero, step);
            step = Math.Min(remaining, step);
            // Drag may stop the vessel within one step but never reverse it.
            if (dragAcceleration * step > speed)
                acceleration += dragDirection * (speed / step - dragAcceleration);

            var force = Vec2D.Zero;
            double torque = 0.0;
            // Measured before the move so that a newly submerged contact can raise a splashdown
            // event.
            bool wasSubmerged = WaterDisplacement.Measure(vessel, world.EpochSimTime + simTime).IsSubmerged;
            WaterDisplacement.Accumulate(vessel, gravityAcceleration, step, ref force, ref torque,
                world.EpochSimTime + simTime);
            GridBlueprint? blueprint = vessel.Blueprint;
            // Atmospheric buoyancy is only computed for blueprints that have balloons.
            if (blueprint != null && FluidDisplacementParts.Of(blueprint).HasBalloons)
                AtmosphericBuoyancy.Accumulate(vessel, gravityAcceleration, step, ref force, ref torque,
                    world.EpochSimTime + simTime);
            // The 0.001 floor keeps the force and drag divisions finite for a massless vessel.
            double mass = Math.Max(0.001, VesselFuel.LiveMass(vessel));
            // Without runtime physics, the vessel is treated as a uniform rectangle: 1000 kg at 2
            // by 4 gives 1000·(4+16)/12 ≈ 1667.
            double inertia = vessel.Physics != null
                ? VesselRuntimePhysics.Of(vessel).MomentOfInertia
                : mass * (vessel.Width * vessel.Width + vessel.Height * vessel.Height) / 12.0;
            acceleration += force / mass;
            angularAcceleration += torque / Math.Max(inertia, 0.001);

            // The state before the step is kept so that a contact found afterwards can be bisected
            // back along the step.
            var previousPosition = state.Position;
            var previousVelocity = state.Velocity;
            double previousAngle = state.Angle;
            double previousAngularVelocity = state.AngularVelocity;
            // Velocities are updated first and then used for the move, which makes this a
            // semi-implicit Euler step.
            state.Velocity += acceleration * step;
            state.AngularVelocity += angularAcceleration * step;
            state.MoveBy(state.Velocity * step);
            state.Angle = Angles.WrapPi(state.Angle + state.AngularVelocity * step);

            bool contact = TouchesSurface(world, vessel, world.EpochSimTime + simTime + step);
            // The step is clamped only for a new contact; a vessel that was already touching keeps
            // the full step and is resolved by SurfaceContactResolver.
            double advanced = contact && !touching
                ? ClampToFirstSurfaceContact(world, vessel, previousPosition, previousVelocity,
                    previousAngle, previousAngularVelocity, world.EpochSimTime + simTime, step)
                : step;
            simTime += advanced;
            // Counts consecutive samples that advance no more than 1e-9 s.
            stalledSteps = advanced <= 1e-9 ? stalledSteps + 1 : 0;
            pendingHeatSeconds += advanced;
            // When heat cannot damage the vessel, heat is applied only every 0.5 s or on contact;
            // otherwise it is applied each sample, followed by overheat destruction.
            if (HeatCannotDamage(world, vessel))
            {
                if (pendingHeatSeconds >= HeatProofSliceSeconds || contact)
                    FlushHeat(world, vessel, ref pendingHeatSeconds, simTime);
            }
            else
            {
                FlushHeat(world, vessel, ref pendingHeatSeconds, simTime);
                ResolveOverheat(world, vessel, world.EpochSimTime + simTime);
            }
            // Overheating can destroy the vessel entirely.
            if (!world.ContainsVessel(vessel))
                return new Result(true, enteredAtmosphere, false, false, simTime, samples + 1);

            if (contact)
            {
                var water = WaterDisplacement.Measure(vessel, world.EpochSimTime + simTime);
                // A splashdown event is raised only on the step where the vessel goes from
                // unsubmerged to submerged.
                if (water.IsSubmerged && !wasSubmerged)
                    world.SimEvents.Add(new SplashdownEvent
                    {
                        VesselId = vessel.Id,
                        BodyId = vessel.PrimaryBody.Id,
                        WorldPosition = state.Position + water.SurfaceOffset,
                        WasActive = vessel.Id == world.ActiveVesselId
                    });
                SurfaceContactResolver.Resolve(world, vessel, advanced, false, false,
                    world.EpochSimTime + simTime);
                // Only solid contact counts as grounded, which switches the next sample to the
                // ground step.
                grounded = !water.IsSubmerged;
                // A vessel that was removed, fell asleep or became suspendable ends the call.
                if (!world.ContainsVessel(vessel) || vessel.Sleeping ||
                    WarpFidelityPolicy.CanSuspendSupported(world, vessel))
                    return new Result(true, enteredAtmosphere, false, false, simTime, samples + 1);
                // Contact keeps consuming samples without advancing time: hand back to the caller.
                if (stalledSteps >= 4)
                    return new Result(true, enteredAtmosphere, false, true, simTime, samples + 1);
            }
            else
            {
                grounded = false;
            }
        }
        // WorkBudgetExhausted is set when the loop ran out of samples before tick end.
        FlushHeat(world, vessel, ref pendingHeatSeconds, simTime);
        return new Result(true, enteredAtmosphere, false, simTime < tickEndSimTime, simTime, samples);
    }

    /// <summary>
    /// True when a conic provably cannot reach any hazard: the periapsis (minus margin) lies beyond
    /// the atmosphere's outer radius and the water approach radius. Never true on a gas body, for a
    /// non-elliptic or radial conic.
    /// </summary>
    internal static bool ConicNeverEnters(Vessel vessel, KeplerianElements elements, double margin)
    {
        // Gas bodies, non-elliptic conics and radial conics are never proven clear.
        var body = vessel.PrimaryBody;
        if (body.Gas != null || !elements.IsElliptic || elements.IsRadialRail) return false; // gas: dynamics uncertain
        // The margin shrinks the periapsis: a 700 km periapsis with a 5 km margin must clear the
        // limits as 695 km.
        double gate = elements.PeriapsisRadius - margin;
        if (gate <= 0) return false; // gate degenerate: cannot prove anything

        // Atmosphere: the periapsis must stay above the outer radius.
        if (body.Atmosphere != null && gate <= body.AtmosphereOuterRadius)
            return false;

        // Water: the approach radius is the entry threshold.
        return body.Water is null ||
               gate > WaterDisplacement.ApproachRadius(vessel);
    }

    /// <summary>
    /// The work one evaluation sample costs for a vessel: a fixed cost plus one per part.
    /// </summary>
    public static int SampleWork(Vessel vessel) => FixedSampleWork + (vessel.Blueprint?.Parts.Count ?? 0);

    /// <summary>How many evaluation samples a caller may buy with <paramref name="work"/> budget.</summary>
    public static int SampleBudgetFor(Vessel vessel, int work) =>
        Math.Clamp(work / SampleWork(vessel), 1, MaxSamplesPerAdvance);

    /// <summary>
    /// True when the vessel is inside an atmosphere altitude, or within the displacing-water encounter band.
    /// </summary>
    public static bool IsInsideEncounter(Vessel vessel)
    {
        // Same test as the early return in WillHandle and TryEntryState.
        return IsInsideAtmosphere(vessel) || WaterDisplacement.IsNearWater(vessel);
    }

    private static bool TryEntryState(WorldState world, Vessel vessel,
        double tickStartSimTime, double tickEndSimTime, out double entrySimTime,
        out RailsState? entryRails, out bool startedInside)
    {
        // Outputs are set first so that every false return leaves them defined.
        entrySimTime = tickStartSimTime;
        entryRails = null; startedInside = false;
        // A body with neither atmosphere nor water, or an empty or reversed tick, has no encounter
        // to resolve.
        if (vessel.Sleeping || vessel.Pinned ||
            (vessel.PrimaryBody.Atmosphere is null && vessel.PrimaryBody.Water is null) ||
            WarpFidelityPolicy.CanSuspendSupported(world, vessel)) return false;
        if (tickEndSimTime <= tickStartSimTime) return false;
        // Already inside: the entry is the tick start and no conic is needed.
        if (IsInsideAtmosphere(vessel) || WaterDisplacement.IsNearWater(vessel))
        {
            startedInside = true;
            return true;
        }

        // Unlike WillHandle, a freshly captured conic is not stored on the vessel.
        var rails = vessel.Rails
            ?? PoweredFlightIntegrator.CaptureRails(vessel, tickStartSimTime,
                world.EffectiveMu(vessel.PrimaryBody));
        if (rails is null || !ReferenceEquals(rails.Parent, vessel.PrimaryBody)) return false;
        double start = world.EpochSimTime + tickStartSimTime;
        // The search starts 1e-6 s before the tick so that an entry exactly at tick start is still
        // found.
        var eval = NextEntryEvalTime(world, vessel, rails, start - 1e-6);
        if (eval is null) return false;
        double candidateTickTime = eval.Value - world.EpochSimTime;
        // An entry beyond the tick by more than the tolerance belongs to a later tick.
        if (candidateTickTime < tickStartSimTime - 1e-6 ||
            candidateTickTime > tickEndSimTime + 1e-6) return false;
        // A Sim-instant evaluation-time round trip may differ from the requested tick end by one ulp.
        entrySimTime = Math.Clamp(candidateTickTime, tickStartSimTime, tickEndSimTime);
        entryRails = rails;
        return true;
    }

    /// <summary>
    /// Converts between tick-relative time and evaluation time (EpochSimTime plus sim time). The
    /// 1e-6 offset keeps the current exit instant from being returned as a re-entry.
    /// </summary>
    private static double? NextEntrySimTime(WorldState world, Vessel vessel,
        RailsState rails, double notBeforeSimTime) =>
        NextEntryEvalTime(world, vessel, rails, world.EpochSimTime + notBeforeSimTime + 1e-6)
            is { } t ? t - world.EpochSimTime : null;

    /// <summary>
    /// When the body has a positive atmosphere top, only the atmosphere predictor is used;
    /// otherwise the crossing of the water approach radius is used, and null when there is no
    /// water.
    /// </summary>
    private static double? NextEntryEvalTime(WorldState world, Vessel vessel,
        RailsState rails, double notBeforeEvalTime)
    {
        var body = vessel.PrimaryBody;
        if (body.AtmosphereTopAltitude > 0.0)
            return RailsHazardPredictor.PredictEvalTime(rails.Elements, body,
                world.EpochSimTime + rails.Epoch, notBeforeEvalTime);
        return body.Water is null ? null
            : RailsHazardPredictor.NextCrossingEvalTime(rails.Elements,
                WaterDisplacement.ApproachRadius(vessel),
                world.EpochSimTime + rails.Epoch, notBeforeEvalTime);
    }

    /// <summary>
    /// Returns gravity plus third-body perturbation plus drag. gravityAcceleration is the magnitude
    /// of the gravity part alone and is used by the buoyancy terms.
    /// </summary>
    private static Vec2D BallisticAcceleration(WorldState world, Vessel vessel,
        PoweredFlightIntegrator.AeroEval? aero,
        out Vec2D dragDirection, out double dragAcceleration, out double gravityAcceleration)
    {
        var state = vessel.State;
        bool gravity = PoweredFlightIntegrator.GravityApplies(world, vessel);
        var totalAcceleration = gravity
            ? Gravity.AccelerationAtPoint(state.Position,
                world.EffectiveMu(vessel.PrimaryBody), vessel.PrimaryBody.Radius)
            : Vec2D.Zero;
        if (gravity)
            totalAcceleration += PoweredFlightIntegrator.ThirdBodyPerturbation(world, vessel);
        gravityAcceleration = totalAcceleration.Length;
        dragAcceleration = 0.0; dragDirection = Vec2D.Zero;
        // An almost stationary vessel gets no drag, and its drag outputs stay at zero.
        if (state.Velocity.Length <= 1e-6)
            return totalAcceleration;

        if (aero is null) return totalAcceleration;

        double dragArea = aero.Value.Aero.DragArea + ParachuteResolver.ParachuteDragArea(vessel);
        if (dragArea <= 0.0) return totalAcceleration;
        double mass = Math.Max(0.001, VesselFuel.LiveMass(vessel));
        // For example, a pressure of 500 with an area of 2 on 1000 kg gives 1 m/s² along DragDir.
        dragAcceleration = aero.Value.Pressure * dragArea / mass;
        if (!double.IsFinite(dragAcceleration) || dragAcceleration <= 0.0) { dragAcceleration = 0.0; return totalAcceleration; }
        dragDirection = aero.Value.DragDir;
        return totalAcceleration + dragDirection * dragAcceleration;
    }

    /// <summary>True when heat may not destroy the vessel's parts.</summary>
    public static bool HeatCannotDamage(WorldState world, Vessel vessel) =>
        world.NoHeatDamageFor(vessel) || world.IsIndestructible(vessel);

    /// <summary>
    /// Heat is applied at evaluation time, so simTime is shifted by the world epoch.
    /// </summary>
    private static void ApplyHeat(WorldState world, Vessel vessel, double seconds, double simTime)
    {
        ThermalSource.Apply(vessel, seconds, world.EpochSimTime + simTime,
            world.NoScorchMarksFor(vessel), world.BodyMotion, world.SolarSystem.LightSources,
            RadiationNeighbourhood.Of(vessel.PrimaryBody, world.SolarSystem.Bodies));
    }

    /// <summary>
    /// Does nothing when nothing is pending, and resets the counter after applying it.
    /// </summary>
    private static void FlushHeat(WorldState world, Vessel vessel, ref double pendingSeconds, double simTime)
    {
        if (pendingSeconds <= 0.0) return;
        ApplyHeat(world, vessel, pendingSeconds, simTime);
        pendingSeconds = 0.0;
    }

    /// <summary>
    /// Destroys the hottest part repeatedly, at most once per part, until the resolver finds
    /// nothing to destroy or the vessel leaves the world.
    /// </summary>
    private static void ResolveOverheat(WorldState world, Vessel vessel, double evalTime)
    {
        if (HeatCannotDamage(world, vessel)) return;
        int guard = vessel.Blueprint?.Parts.Count ?? 0;
        for (int i = 0; i < guard && world.ContainsVessel(vessel); i++)
        {
            if (OverheatResolver.DestroyHottestPart(vessel, world, evalTime, null) is null) break;
        }
    }

    /// <summary>
    /// Zero clearance counts as touching.
    /// </summary>
    private static bool TouchesSurface(WorldState world, Vessel vessel, double simTime)
    {
        var state = vessel.State;
        return SurfaceClearanceAt(world, vessel, state.Position, state.Angle, simTime) <= 0.0;
    }

    /// <summary>
    /// Bisects on the fraction of the step using 32 halvings. For a 0.5 s step the result is within
    /// 0.5·2⁻³² ≈ 1.2e-10 s. high starts at the known contact point and ends on a contacting
    /// fraction, and position, velocities and angle are all interpolated linearly to it.
    /// </summary>
    private static double ClampToFirstSurfaceContact(WorldState world, Vessel vessel,
        Vec2D previousPosition, Vec2D previousVelocity, double previousAngle,
        double previousAngularVelocity, double startTime, double stepSeconds)
    {
        var endPosition = vessel.State.Position;
        var endVelocity = vessel.State.Velocity;
        double deltaAngle = Angles.WrapPi(vessel.State.Angle - previousAngle);
        double low = 0.0, high = 1.0;
        for (int i = 0; i < 32; i++)
        {
            double midpoint = 0.5 * (low + high);
            var candidate = previousPosition + (endPosition - previousPosition) * midpoint;
            if (SurfaceClearanceAt(world, vessel, candidate,
                previousAngle + deltaAngle * midpoint,
                startTime + stepSeconds * midpoint) > 0.0)
                low = midpoint;
            else
                high = midpoint;
        }
        vessel.State.Position = previousPosition + (endPosition - previousPosition) * high;
        vessel.State.Velocity = previousVelocity + (endVelocity - previousVelocity) * high;
        vessel.State.AngularVelocity = previousAngularVelocity +
            (vessel.State.AngularVelocity - previousAngularVelocity) * high;
        vessel.State.Angle = Angles.WrapPi(previousAngle + deltaAngle * high);
        return stepSeconds * high;
    }

    /// <summary>
    /// Returns negative infinity at the centre and the negative maximum depth when submerged.
    /// Otherwise it is the radius minus the solid surface minus the half extent, so 6,000,010 −
    /// 6,000,000 − 4 = 6.
    /// </summary>
    private static double SurfaceClearanceAt(WorldState world, Vessel vessel,
        Vec2D position, double angle, double simTime)
    {
        double radius = position.Length;
        if (radius <= 0.0) return double.NegativeInfinity;
        double dir = Math.Atan2(position.Y, position.X);
        double surface = SurfaceContactResolver.SolidSurfaceRadiusAt(world, vessel, dir);
        var water = WaterDisplacement.MeasureAt(vessel, position, angle, simTime);
        if (water.IsSubmerged) return -water.MaximumDepth;
        double halfExtent = VesselRuntimePhysics.SurfaceClearanceHalfExtent(vessel);
        return radius - surface - halfExtent;
    }

    /// <summary>
    /// The test is strict, so an altitude exactly at the top counts as outside.
    /// </summary>
    private static bool IsInsideAtmosphere(Vessel vessel) =>
        vessel.PrimaryBody.Atmosphere is { } atmosphere &&
        vessel.PrimaryBody.AtmosphereAltitudeAt(vessel.State.Position) < atmosphere.TopAltitude;

    /// <summary>
    /// Exit also needs outward motion, meaning a positive radial component of the velocity.
    /// </summary>
    private static bool HasExitedAtmosphere(Vessel vessel) =>
        !IsInsideAtmosphere(vessel) && !WaterDisplacement.IsNearWater(vessel) &&
        vessel.State.Position.Dot(vessel.State.Velocity) > 0.0;

    /// <summary>
    /// Writes the conic state at simTime. The angle is extrapolated at a constant spin from Angle0,
    /// and the written values are recorded in the rails' signature fields.
    /// </summary>
    private static void WriteRailsState(Vessel vessel, RailsState rails, double simTime)
    {
        double seconds = simTime - rails.Epoch;
        var precise = rails.AdvanceTo(simTime);
        var state = vessel.State;
        state.PrecisePosition = precise.Position;
        state.Velocity = precise.Velocity;
        state.Angle = Angles.WrapPi(rails.Angle0 + rails.AngularVelocity0 * seconds);
        state.AngularVelocity = rails.AngularVelocity0;
        rails.PositionSignature = state.PrecisePosition;
        rails.VelocitySignature = state.Velocity;
        rails.AngleSignature = state.Angle;
        rails.AngularVelocitySignature = state.AngularVelocity;
    }

    /// <summary>Outcome of one background advance through atmosphere/water.</summary>
    public readonly record struct Result(
        bool Handled,
        bool EnteredAtmosphere,
        bool ExitedOnRails,
        bool WorkBudgetExhausted,
        double ProcessedThroughSimTime,
        int SamplesUsed);
}

/// <summary>Predicted float outcome of a balloon vessel.</summary>
public readonly record struct BalloonFloatPrediction(
    BalloonFloatKind Kind,
    double AltitudeMetres,
    double LaunchLiftKg,
    double MassKg);
