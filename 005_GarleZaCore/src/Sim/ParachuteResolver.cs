using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// The one authority for parachute deployment. Every caller submits a request
/// here; the refusal checks live in one place so no caller can bypass them.
/// Deployment is graduated: stowed -> semi-deployed -> fully deployed, then cut.
/// </summary>
public static class ParachuteResolver
{
    /// <summary>Per-canopy efficiency when several canopies share one load.</summary>
    public const double ClusterEfficiency = 0.95;

    /// Allowance below the full-deploy ceiling at which a semi-deployed chute is
    /// released to full deployment automatically.
    public const double AutoFullDeployMarginMetres = 300.0;

    /// <summary>
    /// A semi request runs only the partial checks. A full request on a stowed chute semi-deploys
    /// it first; if that passes and the full checks then refuse, the chute stays semi-deployed.
    /// </summary>
    public static ParachuteDeployResult DeployTo(
        Vessel vessel,
        string partInstanceId,
        ParachuteDeployment requested,
        WorldState world)
    {
        if (requested == ParachuteDeployment.Reefed)
            return TryDeploy(vessel, partInstanceId, world);
        if (StateOf(vessel, partInstanceId) == ParachuteState.Stowed)
        {
            var semi = TryDeploy(vessel, partInstanceId, world);
            if (semi != ParachuteDeployResult.Success) return semi;
        }
        return TryDeployFull(vessel, partInstanceId, world);
    }

    public static double ClusterDragScale(int canopyCount)
    {
        // The count is clamped to 1..4. Three canopies give 3 x 0.95² = 2.71 single-canopy areas,
        // and five count as four.
        int count = Math.Clamp(canopyCount, 1, 4);
        return count * Math.Pow(ClusterEfficiency, count - 1);
    }

    /// <summary>
    /// Advance one canopy by a single press: stowed -> semi -> full -> cut. A fully
    /// deployed canopy is cut only when <paramref name="allowCut"/> is true.
    /// <paramref name="releasingWallId"/> lets a fairing release open a parachute
    /// it houses.
    /// </summary>
    public static ParachuteDeployResult Advance(
        Vessel vessel,
        string partInstanceId,
        WorldState? world = null,
        bool allowCut = true,
        string? releasingWallId = null)
        => StateOf(vessel, partInstanceId) switch
        {
            ParachuteState.Stowed => TryDeploy(vessel, partInstanceId, world, releasingWallId),
            ParachuteState.SemiDeployed => TryDeployFull(vessel, partInstanceId, world),
            ParachuteState.FullyDeployed => allowCut
                ? (Cut(vessel, partInstanceId, world)
                    ? ParachuteDeployResult.Success
                    : ParachuteDeployResult.AlreadyCut)
                : ParachuteDeployResult.AlreadyDeployed,
            _ => ParachuteDeployResult.AlreadyCut,
        };

    /// <summary>
    /// Semi-deploy a stowed chute, refused while it is still sealed in a fairing,
    /// without air, above its ceiling, too fast or too slow. Every refusal emits an
    /// event that names its reason.
    /// </summary>
    public static ParachuteDeployResult TryDeploy(
        Vessel vessel,
        string partInstanceId,
        WorldState? world = null,
        string? releasingWallId = null)
    {
        var blueprint = vessel.Blueprint;
        // These lookup failures return without an event; only refusals that go through RefuseFor
        // emit one.
        if (blueprint == null) return ParachuteDeployResult.NoSuchPart;
        var part = blueprint.ByInstanceId(partInstanceId);
        if (part == null) return ParachuteDeployResult.NoSuchPart;
        var def = PartCatalog.Resolve(part);
        if (def == null || def.Category != PartCategory.Recovery)
            return ParachuteDeployResult.NotAParachute;

        // State checks come first, so an open or cut chute is never reported as inside a fairing
        // or out of its envelope.
        var current = StateOf(vessel, partInstanceId);
        if (ParachuteStates.IsOpen(current)) return ParachuteDeployResult.AlreadyDeployed;
        if (ParachuteStates.IsSpent(current)) return ParachuteDeployResult.AlreadyCut;
        // A part still sealed inside a fairing stays shut: only that fairing's
        // own release may open it.
        if (FairingSeal.SealedEnclosingFairingId(blueprint, vessel.State, partInstanceId)
                is { } housing && housing != releasingWallId)
            return RefuseFor(vessel, partInstanceId, world, ParachuteDeployResult.InsideFairing);

        var atmosphere = vessel.PrimaryBody.Atmosphere;
        // Partial-deploy envelope: its ceiling and speed limit are the semi ones.
        var envelope = ParachuteEnvelope.Evaluate(vessel, part, def, false);
        if (atmosphere == null || !envelope.HasAir)
            return RefuseFor(vessel, partInstanceId, world, ParachuteDeployResult.NoAtmosphere);

        double altitude = AltitudeAboveSurface(vessel);
        if (altitude > envelope.CeilingAgl) return RefuseFor(vessel, partInstanceId, world, ParachuteDeployResult.TooHigh, envelope.CeilingAgl);

        // This is the total speed, while the envelope's clearance uses only the descent rate.
        double speed = vessel.State.Velocity.Length;
        if (speed > envelope.MaximumSpeed)
            return RefuseFor(vessel, partInstanceId, world, ParachuteDeployResult.TooFast, envelope.MaximumSpeed);
        // Only the semi stage has a minimum speed; full deploy does not check it.
        if (speed < def.ParachuteMinDeploySpeed)
            return RefuseFor(vessel, partInstanceId, world, ParachuteDeployResult.TooSlow);

        // The stage is entered before the event. The deploy time is recorded only when a world is
        // given.
        EnterStage(vessel, partInstanceId, ParachuteState.SemiDeployed, world);
        world?.SimEvents.Add(new ParachuteDeployedEvent
        {
            VesselId = vessel.Id,
            PartInstanceId = partInstanceId,
            BodyId = vessel.PrimaryBody.Id,
            WasActive = world.ActiveVesselId == vessel.Id,
            SpeedMps = vessel.State.Velocity.Length,
            LowClearance = altitude < envelope.MinimumRecommendedAgl,
            AutoFullDeploy = part.ParachuteAutoFullDeploy,
        });
        return ParachuteDeployResult.Success;
    }

    public static ParachuteDeployResult TryDeployFull(
        Vessel vessel,
        string partInstanceId,
        WorldState? world = null)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return ParachuteDeployResult.NoSuchPart;
        var part = blueprint.ByInstanceId(partInstanceId);
        if (part == null) return ParachuteDeployResult.NoSuchPart;
        var def = PartCatalog.Resolve(part);
        if (def == null || def.Category != PartCategory.Recovery)
            return ParachuteDeployResult.NotAParachute;
        var current = StateOf(vessel, partInstanceId);
        if (current == ParachuteState.FullyDeployed) return ParachuteDeployResult.AlreadyDeployed;
        if (ParachuteStates.IsSpent(current)) return ParachuteDeployResult.AlreadyCut;
        // Full deploy needs the semi stage, so a stowed chute gets NotSemiDeployed here. The
        // fairing check is not repeated.
        if (current != ParachuteState.SemiDeployed)
            return ParachuteDeployResult.NotSemiDeployed;

        var atmosphere = vessel.PrimaryBody.Atmosphere;
        var envelope = ParachuteEnvelope.Evaluate(vessel, part, def, true);
        if (atmosphere == null || !envelope.HasAir)
            return RefuseFor(vessel, partInstanceId, world, ParachuteDeployResult.NoAtmosphere);
        double altitude = AltitudeAboveSurface(vessel);
        if (altitude > envelope.CeilingAgl)
            return RefuseFor(vessel, partInstanceId, world, ParachuteDeployResult.TooHigh, envelope.CeilingAgl);
        double full = vessel.State.Velocity.Length;
        if (full > envelope.MaximumSpeed)
            return RefuseFor(vessel, partInstanceId, world, ParachuteDeployResult.TooFast, envelope.MaximumSpeed);
        EnterStage(vessel, partInstanceId, ParachuteState.FullyDeployed, world);
        world?.SimEvents.Add(new ParachuteDeployedEvent
        {
            VesselId = vessel.Id,
            PartInstanceId = partInstanceId,
            BodyId = vessel.PrimaryBody.Id,
            WasActive = world.ActiveVesselId == vessel.Id,
            SpeedMps = vessel.State.Velocity.Length,
            FullDeploy = true,
            LowClearance = altitude < envelope.MinimumRecommendedAgl,
        });
        return ParachuteDeployResult.Success;
    }

    /// <summary>Height above the surface: the atmospheric altitude on a body with
    /// gas, otherwise the distance above the sampled terrain radius.</summary>
    private static double AltitudeAboveSurface(Vessel vessel)
    {
        var position = vessel.State.Position;
        if (vessel.PrimaryBody.Gas != null)
            return vessel.PrimaryBody.AtmosphereAltitudeAt(position);
        // Position is measured from the body's centre, so its length minus the terrain radius at
        // its polar angle is the height.
        double angle = Math.Atan2(position.Y, position.X);
        return position.Length - vessel.PrimaryBody.ContactRadiusAt(angle);
    }

    /// A refusal still leaves one event, so every reader can tell why the chute
    /// did not open.
    private static ParachuteDeployResult RefuseFor(
        Vessel vessel,
        string partInstanceId,
        WorldState? world,
        ParachuteDeployResult reason,
        double limit = 0.0)
    {
        // With no world there is no event, but the reason is still returned.
        world?.SimEvents.Add(new ParachuteDeployRefusedEvent
        {
            VesselId = vessel.Id,
            PartInstanceId = partInstanceId,
            Reason = reason,
            Limit = limit,
        });
        return reason;
    }

    /// <summary>
    /// Cut the canopy loose. Only an open canopy (semi- or fully deployed) can be
    /// cut; a vessel that has landed records the cut as landed.
    /// </summary>
    public static bool Cut(Vessel vessel, string partInstanceId, WorldState? world = null)
    {
        if (!ParachuteStates.IsCuttable(StateOf(vessel, partInstanceId)))
            return false;
        RemoveCanopy(vessel, partInstanceId);
        // Without a world the cut is always recorded as Cut, never CutLanded.
        vessel.State.ParachuteState[partInstanceId] =
            world != null && LandingAssessment.IsLandedOn(world, vessel, null)
                ? ParachuteState.Recovered
                : ParachuteState.Cut;
        // The deploy time is dropped, so a cut chute keeps no deployment record.
        vessel.State.ParachuteDeployedAt.Remove(partInstanceId);
        world?.SimEvents.Add(new ParachuteCutEvent
        {
            VesselId = vessel.Id,
            PartInstanceId = partInstanceId,
        });
        return true;
    }

    /// <summary>The altitude below which a semi-deployed chute is released to full
    /// deployment: the margin below the ceiling, but never under a tenth of it.</summary>
    public static double AutoFullDeployAltitude(double fullCeilingAgl)
        => Math.Max(fullCeilingAgl * 0.1,
            fullCeilingAgl - AutoFullDeployMarginMetres);

    /// <summary>
    /// Auto-full deployment: release the full canopy once a vessel has carried
    /// its semi-deployed chutes down to <see cref="AutoFullDeployAltitude"/>.
    /// A chute with <see cref="GridPart.ParachuteAutoFullDeploy"/> off never
    /// auto-releases.
    /// </summary>
    public static void TickAutoFullDeploy(WorldState world)
        => TickAutoFullDeploy(world, null);

    internal static void TickAutoFullDeploy(WorldState world, DormantOrbits? dormant)
    {
        // index counts every vessel, skipped ones too, so it stays aligned with the dormant-orbit
        // positions.
        int index = -1;
        foreach (var vessel in world.Vessels)
        {
            index++;
            if (dormant != null && dormant.SkipsUnchanged(index, vessel)) continue;
            var blueprint = vessel.Blueprint;
            // An empty state map means every chute is stowed, so the parts are not scanned.
            // Pinned, remote and sleeping vessels never auto-release.
            if (blueprint == null || vessel.State.ParachuteState.Count == 0
                || vessel.Pinned || vessel.Remote || vessel.Sleeping) continue;
            for (int i = 0; i < blueprint.Parts.Count; i++)
            {
                var part = blueprint.Parts[i];
                if (!part.ParachuteAutoFullDeploy
                    || StateOf(vessel, part.InstanceId) != ParachuteState.SemiDeployed)
                    continue;
                var def = PartCatalog.Resolve(part);
                if (def?.Category != PartCategory.Recovery) continue;
                var envelope = ParachuteEnvelope.Evaluate(vessel, part, def, true);
                if (!envelope.HasAir) continue;
                double altitude = AltitudeAboveSurface(vessel);
                // These filters mirror the full-deploy checks, so TryDeployFull is called only
                // when it will pass and no refusal events pile up on each call.
                if (altitude > AutoFullDeployAltitude(envelope.CeilingAgl)) continue;
                if (vessel.State.Velocity.Length > envelope.MaximumSpeed) continue;
                TryDeployFull(vessel, part.InstanceId, world);
            }
        }
    }

    /// <summary>
    /// Cut a vessel's open canopies once it is settled: asleep, landed at rest
    /// with no throttle and no unstoppable burn, or quietly floating at rest.
    /// Pinned vessels are skipped.
    /// </summary>
    public static void TickLandedAutoCut(WorldState world)
        => TickLandedAutoCut(world, null);

    internal static void TickLandedAutoCut(WorldState world, DormantOrbits? dormant)
    {
        int index = -1;
        foreach (var vessel in world.Vessels)
        {
            index++;
            if (dormant != null && dormant.SkipsUnchanged(index, vessel)) continue;
            var blueprint = vessel.Blueprint;
            if (blueprint == null || vessel.State.ParachuteState.Count == 0 || vessel.Pinned) continue;
            // Comparing squared speed with 1.5² means at most 1.5 m/s. A sleeping or quietly
            // floating vessel is cut regardless of throttle or landing.
            if (vessel.Sleeping
                || (VesselFuel.MasterThrottle(vessel.State) <= 0.0
                    && !VesselFuel.HasUnstoppableBurn(vessel)
                    && vessel.State.Velocity.LengthSquared <= 1.5 * 1.5
                    && LandingAssessment.IsLandedOn(world, vessel, null))
                || FloatingRest.IsQuiet(world, vessel))
            {
                for (int i = 0; i < blueprint.Parts.Count; i++)
                {
                    var part = blueprint.Parts[i];
                    if (ParachuteStates.IsOpen(StateOf(vessel, part.InstanceId)))
                        Cut(vessel, part.InstanceId, world);
                }
            }
        }
    }

    /// <summary>
    /// Set a canopy's stage and keep its rigging in step: a spent canopy's rigging
    /// is detached and starts its decay clock; a canopy that is not open, or whose
    /// rigging is already detached, loses its rigging.
    /// </summary>
    public static void FollowStage(
        VesselState state,
        string partInstanceId,
        ParachuteState stage)
    {
        // The stage is stored even when the part has no rigging.
        state.ParachuteState[partInstanceId] = stage;
        // This is a ref into the dictionary's own slot, so the writes below change the stored
        // entry without a copy-back. It is not used after the Remove.
        ref var rigging = ref System.Runtime.InteropServices.CollectionsMarshal
            .GetValueRefOrNullRef(state.ParachuteRigging, partInstanceId);
        if (System.Runtime.CompilerServices.Unsafe.IsNullRef(in rigging))
            return;
        if (ParachuteStates.IsSpent(stage))
        {
            // Rigging that is already detached keeps its age, so its decay clock is not restarted.
            if (rigging.Detached) return;
            rigging.Detached = true;
            rigging.DetachedAge = 0.0;
        }
        else if (!ParachuteStates.IsOpen(stage) || rigging.Detached)
            state.ParachuteRigging.Remove(partInstanceId);
    }

    /// <summary>
    /// A part with no entry is stowed.
    /// </summary>
    public static ParachuteState StateOf(Vessel vessel, string partInstanceId)
        => vessel.State.ParachuteState.TryGetValue(partInstanceId, out var state)
            ? state
            : ParachuteState.Stowed;

    /// The drag area of all open canopies on the vessel, scaled by each canopy's
    /// deployment stage and cluster size.
    public static double ParachuteDragArea(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return 0.0;
        double total = 0.0;
        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            var part = blueprint.Parts[i];
            double scale = ParachuteStates.DragScaleForState(StateOf(vessel, part.InstanceId));
            if (scale <= 0.0) continue;
            var def = PartCatalog.Resolve(part);
            if (def == null || def.Category != PartCategory.Recovery) continue;
            double radius = ParachuteCanopyGeometry.EffectiveCanopyRadius(part, def);
            if (radius <= 0.0) continue;
            // With a 3 m radius, drag coefficient 1.5, stage scale 1 and two canopies: 28.27 x 1.5
            // x 1.9 = 80.6 m².
            total += Math.PI * radius * radius * def.ParachuteDragCoefficient * scale
                * ClusterDragScale(part.ParachuteCanopyCount);
        }
        return total;
    }

    /// Rebuild every deployed canopy's rigging, e.g. after loading a save.
    public static void RebuildDeployedCanopies(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null) return;
        foreach (var part in blueprint.Parts)
        {
            if (!ParachuteStates.IsOpen(StateOf(vessel, part.InstanceId))) continue;
            var def = PartCatalog.Resolve(part);
            if (def == null || def.Category != PartCategory.Recovery) continue;
            // Only missing riggings are added; an existing one keeps its state.
            SpawnCanopy(vessel, part.InstanceId);
        }
    }

    private static void EnterStage(
        Vessel vessel,
        string partInstanceId,
        ParachuteState stage,
        WorldState? world)
    {
        // Spawning does nothing when rigging already exists, so moving from semi to full keeps the
        // same rigging.
        SpawnCanopy(vessel, partInstanceId);
        vessel.State.ParachuteState[partInstanceId] = stage;
        if (world != null)
            vessel.State.ParachuteDeployedAt[partInstanceId] = world.SimTime;
    }

    private static void SpawnCanopy(Vessel vessel, string partInstanceId)
    {
        var riggings = vessel.State.ParachuteRigging;
        if (!riggings.ContainsKey(partInstanceId))
            riggings[partInstanceId] = default(ParachuteRigging);
    }

    private static void RemoveCanopy(Vessel vessel, string partInstanceId)
    {
        // The rigging is detached, not deleted; its decay clock removes it.
        if (vessel.State.ParachuteRigging.TryGetValue(partInstanceId, out var rigging))
        {
            rigging.Detached = true;
            rigging.DetachedAge = 0.0;
            // The value read out is a copy, so the changed one is written back.
            vessel.State.ParachuteRigging[partInstanceId] = rigging;
        }
    }
}
