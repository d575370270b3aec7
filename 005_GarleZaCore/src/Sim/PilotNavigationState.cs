/*
 * Holds one pilot's navigation choice (a body, vessel, star system or Lagrange point) with the
 * transfer, stellar departure, maneuver and gravity-assist plans made for it. Selecting a body,
 * vessel, Lagrange point or non-null star system clears the other kinds of target, and ClearPlans
 * drops the plans whenever the choice really changes. KeepWithin checks everything against a
 * WorldState and remaps surviving plans onto its solar system, while Snapshot and CopyFrom
 * duplicate the state, optionally remapping onto another system. The gravity-assist fields move
 * from a search (BeginGravityAssistSearch) to a proposal confirmed as the Transfer
 * (SelectGravityAssist), and Dismiss, Cancel or disabling the feature reset them.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

public sealed class PilotNavigationState
{
    public string? TargetBodyId;
    public string? TargetVesselId;
    public LagrangeTarget? LagrangeTarget;
    internal LagrangeNavigation? LagrangeNavigation;
    public InterstellarTarget? StellarTarget;
    /// <summary>
    /// NaN means no cruise speed is chosen; each target setter puts it back to NaN, except a
    /// stellar retarget within the same star system.
    /// </summary>
    public double StellarCruiseSpeed = double.NaN;
    public TransferSolution? Transfer;
    public StellarDepartureSolution? StellarDeparture;
    public ManeuverPlan? ManeuverPlan;
    public CaptureBurnMarker? CaptureBurnMarker;
    public bool GravityAssistsEnabled = true;

    public GravityAssistProposal? GravityAssistProposal;
    public GravityAssistStage? GravityAssistStage;
    public bool? GravityAssistFinalEncounterConfirmed;
    public GravityAssistSearchStatus GravityAssistSearchStatus;
    /// <summary>
    /// Incremented only when a search begins or is cancelled and never reset here, so two searches
    /// with the same status still differ by generation.
    /// </summary>
    public long GravityAssistSearchGeneration;

    /// <summary>
    /// Never carried across copies: Snapshot leaves it null, and CopyFrom and KeepWithin set it to
    /// null.
    /// </summary>
    internal ManeuverSystem.Workspace? Workspace;

    /// <summary>
    /// LagrangeNavigation is duplicated through Copy; the other fields are assigned as they stand,
    /// except that with a system given StellarDeparture and ManeuverPlan are rebuilt through
    /// ForSystem.
    /// </summary>
    internal PilotNavigationState Snapshot(SolarSystem? system = null) => new()
    {
        TargetBodyId = TargetBodyId,
        TargetVesselId = TargetVesselId,
        LagrangeTarget = LagrangeTarget,
        LagrangeNavigation = LagrangeNavigation?.Copy(),
        StellarTarget = StellarTarget,
        StellarCruiseSpeed = StellarCruiseSpeed,
        Transfer = Transfer,
        StellarDeparture = system == null ? StellarDeparture : StellarDeparture?.ForSystem(system),
        ManeuverPlan = system == null ? ManeuverPlan : ManeuverPlan?.ForSystem(system),
        CaptureBurnMarker = CaptureBurnMarker,
        GravityAssistProposal = GravityAssistProposal,
        GravityAssistStage = GravityAssistStage,
        GravityAssistFinalEncounterConfirmed = GravityAssistFinalEncounterConfirmed,
        GravityAssistSearchStatus = GravityAssistSearchStatus,
        GravityAssistSearchGeneration = GravityAssistSearchGeneration,
        GravityAssistsEnabled = GravityAssistsEnabled,
    };

    internal void CopyFrom(PilotNavigationState other, SolarSystem? system = null)
    {
        TargetBodyId = other.TargetBodyId;
        TargetVesselId = other.TargetVesselId;
        LagrangeTarget = other.LagrangeTarget;
        LagrangeNavigation = other.LagrangeNavigation?.Copy();
        StellarTarget = other.StellarTarget;
        StellarCruiseSpeed = other.StellarCruiseSpeed;
        Transfer = other.Transfer;
        StellarDeparture = system == null ? other.StellarDeparture : other.StellarDeparture?.ForSystem(system);
        ManeuverPlan = system == null ? other.ManeuverPlan : other.ManeuverPlan?.ForSystem(system);
        CaptureBurnMarker = other.CaptureBurnMarker;
        GravityAssistProposal = other.GravityAssistProposal;
        GravityAssistStage = other.GravityAssistStage;
        GravityAssistFinalEncounterConfirmed = other.GravityAssistFinalEncounterConfirmed;
        GravityAssistSearchStatus = other.GravityAssistSearchStatus;
        GravityAssistSearchGeneration = other.GravityAssistSearchGeneration;
        GravityAssistsEnabled = other.GravityAssistsEnabled;
        // Whatever was cached for the old contents is discarded, as Snapshot does by omitting it.
        Workspace = null;
    }

    /// <summary>
    /// Removes navigation selections and plans that do not remain within their owning world, remaps
    /// the remaining plans onto its solar system, and reports whether anything was cleared.
    /// </summary>
    public bool KeepWithin(WorldState world)
    {
        SolarSystem system = world.SolarSystem;
        bool cleared = false;

        // A Lagrange target is valid only under N-body gravity and only while its frame resolves
        // in this system.
        if (LagrangeTarget != null &&
            (world.GravityModel != GravityModel.NBody || LagrangeTarget.Frame(system) == null))
        {
            LagrangeTarget = null;
            cleared = true;
        }
        if (TargetBodyId != null && system.TryById(TargetBodyId) == null)
        {
            TargetBodyId = null;
            cleared = true;
        }
        // A vessel target survives if it is either in the world or a formation member that the
        // world can still find.
        if (TargetVesselId != null && world.ById(TargetVesselId) == null &&
            world.FormationVesselById(TargetVesselId, out _) == null)
        {
            TargetVesselId = null;
            cleared = true;
        }
        // Any cleared target voids every plan, and a single plan that points outside the system
        // also voids all of them.
        if (cleared || !PlansWithin(system))
        {
            // After a target is cleared the result is already true; when only plans were invalid,
            // PlansWithin failing implies some plan exists, so HasPlans makes it true.
            // LagrangeNavigation is not counted by HasPlans.
            cleared |= HasPlans;
            ClearPlans();
        }
        else
        {
            // Remapping happens only when every plan passed, so no half-remapped set is kept.
            ManeuverPlan = ManeuverPlan?.ForSystem(system);
            StellarDeparture = StellarDeparture?.ForSystem(system);
        }
        Workspace = null;
        return cleared;
    }

    private bool HasPlans => Transfer != null || StellarDeparture != null || ManeuverPlan != null ||
                             CaptureBurnMarker != null || GravityAssistProposal != null;
    /// <summary>
    /// Each absent plan passes; each present one must name only known body ids, its CelestialBody
    /// objects must map to a same-id body with a shared definition, and a rendezvous cache must
    /// point at a definition object held by some body in the system.
    /// </summary>
    private bool PlansWithin(SolarSystem system) =>
        (ManeuverPlan is not { } plan ||
         ((plan.DestinationBody == null || Remappable(system, plan.DestinationBody)) &&
          Known(system, plan.FinalBodyId) &&
          Known(system, plan.PlanningTargetBodyId) &&
          (plan.DeltaVSource == null || Known(system, plan.DeltaVSource.ProxyBodyId)))) &&
        (Transfer == null ||
         (Known(system, Transfer.TargetBodyId) && Known(system, Transfer.SharedParentId) &&
          (Transfer.BodyIntercept == null || Known(system, Transfer.BodyIntercept.ProxyBodyId)) &&
          (Transfer.RendezvousCache is not { } cache || Defines(system, cache.CheckpointPrimaryDefinition)))) &&
        (CaptureBurnMarker == null ||
         (Known(system, CaptureBurnMarker.BodyId) && Known(system, CaptureBurnMarker.FinalBodyId))) &&
        (StellarDeparture is not { } stellar || stellar.Legs.All(leg => Remappable(system, leg.Primary))) &&
        (GravityAssistProposal is not { } assist ||
         (Known(system, assist.DepartureBodyId) && Known(system, assist.AssistBodyId) &&
          Known(system, assist.FinalBodyId) &&
          assist.TrajectoryLegs.All(leg => Remappable(system, leg.Primary))));

    /// <summary>
    /// A null or empty id counts as known, so an unset reference never fails the check.
    /// </summary>
    private static bool Known(SolarSystem system, string? bodyId)
        => string.IsNullOrEmpty(bodyId) || system.TryById(bodyId) != null;

    private static bool Remappable(SolarSystem system, CelestialBody body)
        => system.TryById(body.Id) is { } actual && body.SharesDefinition(actual);

    /// <summary>
    /// Matches by object identity, not by value, scanning every body in order.
    /// </summary>
    private static bool Defines(SolarSystem system, object definition)
    {
        foreach (CelestialBody body in system.Bodies)
            if (ReferenceEquals(body.DefinitionIdentity, definition)) return true;
        return false;
    }

    /// <summary>Any new target discards the current plans. Re-selecting the same target keeps them.</summary>
    public void SetTargetBody(string bodyId)
    {
        // Plans survive only when the same body is chosen again and no other target kind is set;
        // for example re-selecting body "A" while a vessel is also targeted still clears them.
        if (TargetBodyId != bodyId || TargetVesselId != null || StellarTarget != null || LagrangeTarget != null)
            ClearPlans();
        LagrangeTarget = null;
        TargetBodyId = bodyId;
        TargetVesselId = null;
        StellarTarget = null;
        StellarCruiseSpeed = double.NaN;
    }

    public void SetStellarTarget(InterstellarTarget? target)
    {
        // A null target clears plans when any other target kind is set, yet leaves that other
        // target in place.
        if (StellarTarget != target || TargetBodyId != null || TargetVesselId != null ||
            LagrangeTarget != null)
            ClearPlans();
        // Ordinal comparison of the star system ids; a null on both sides counts as equal, so the
        // speed persists.
        if (!string.Equals(StellarTarget?.StarSystemId, target?.StarSystemId, StringComparison.Ordinal))
            StellarCruiseSpeed = double.NaN;
        StellarTarget = target;
        if (target != null)
        {
            LagrangeTarget = null;
            TargetBodyId = null;
            TargetVesselId = null;
        }
    }
    public void SetStellarCruiseSpeed(double metresPerSecond)
    {
        // Without a stellar target the call does nothing.
        if (StellarTarget == null) return;
        // double.Equals treats NaN as equal to NaN, so passing NaN again keeps the departure.
        if (StellarCruiseSpeed.Equals(metresPerSecond)) return;
        StellarCruiseSpeed = metresPerSecond;
        // The departure was computed for the old speed and is dropped; the other plans stay.
        StellarDeparture = null;
    }

    public bool HandOffBinarySystemTarget(SolarSystem system, CelestialBody pilotPrimary)
    {
        if (TargetBodyId == null ||
            system.TryById(TargetBodyId) is not { IsBarycenter: true } barycenter ||
            barycenter.HeavierBinaryMember is not { } heavier)
            return false;
        // Walks from the pilot's primary up through every ancestor, so a pilot orbiting a member
        // of the binary, or the barycenter itself, qualifies.
        for (CelestialBody? body = pilotPrimary; body != null; body = body.Parent)
        {
            if (ReferenceEquals(body, barycenter))
            {
                // Already inside the named barycentric system: pursue the heavier Kepler body.
                SetTargetBody(heavier.Id);
                return true;
            }
        }
        return false;
    }
    public bool TrySetTargetVessel(WorldState world, Vessel pilot, string? vesselId) =>
        TrySetVessel(world, pilot, vesselId, false);
    public bool TrySetTrackedVessel(WorldState world, Vessel pilot, string? vesselId) =>
        TrySetVessel(world, pilot, vesselId, true);
    /// <summary>
    /// trackOnly checks only CanTrack; full targeting requires NavigationTargetPolicy.Evaluate to
    /// allow it. A failed check returns false and changes nothing.
    /// </summary>
    private bool TrySetVessel(WorldState world, Vessel pilot, string? vesselId, bool trackOnly)
    {
        if (!world.ContainsVessel(pilot)) return false;
        // A null id skips validation and simply clears the vessel target.
        if (vesselId != null)
        {
            Vessel? target = world.ById(vesselId);
            if (target == null)
            {
                // While the pilot is interstellar, a vessel outside the world may still be a
                // navigable member of a formation.
                if (!world.Galaxy.IsInterstellar(pilot.Id) ||
                    world.FormationVesselById(vesselId, out _) is not { } externalTarget ||
                    !VesselKindPolicy.IsNavigableTarget(externalTarget))
                    return false;
            }
            else if (trackOnly
                ? !NavigationTargetPolicy.CanTrack(pilot, target)
                : !NavigationTargetPolicy.Evaluate(world, pilot, target).Allowed) return false;
        }
        if (TargetVesselId != vesselId || TargetBodyId != null || StellarTarget != null ||
            LagrangeTarget != null)
            ClearPlans();
        LagrangeTarget = null;
        TargetVesselId = vesselId;
        TargetBodyId = null;
        StellarTarget = null;
        StellarCruiseSpeed = double.NaN;
        return true;
    }

    private void ClearPlans()
    {
        // Also resets the assist status to None, but leaves the search generation and
        // GravityAssistsEnabled alone.
        LagrangeNavigation = null;
        Transfer = null; StellarDeparture = null; ManeuverPlan = null; CaptureBurnMarker = null;
        ResetGravityAssist(GravityAssistSearchStatus.None);
    }

    /// <summary>
    /// Selects a Lagrange point only under N-body gravity and only when its state can be evaluated
    /// at the world's current time.
    /// </summary>
    public bool TrySetLagrangeTarget(WorldState world, LagrangeTarget target)
    {
        // The Lagrange point must yield a state at the current evaluation time; on failure nothing
        // changes.
        if (world.GravityModel != GravityModel.NBody ||
            !target.TryState(world.SolarSystem, world.Gravity, world.EvalTime, world.BodyMotion, out _))
            return false;
        // Unlike SetTargetBody, plans are cleared only when the Lagrange target itself differs.
        if (LagrangeTarget != target) ClearPlans();
        TargetBodyId = null;
        TargetVesselId = null;
        StellarTarget = null;
        StellarCruiseSpeed = double.NaN;
        LagrangeTarget = target;
        return true;
    }

    /// <summary>
    /// A search may begin only while gravity assists are enabled, under N-body gravity, for a pilot in
    /// the world whose target body exists and offers a plausible assist candidate.
    /// </summary>
    public bool CanBeginGravityAssistSearch(WorldState world, Vessel pilot) =>
        GravityAssistsEnabled && world.GravityModel == GravityModel.NBody && TargetBodyId != null &&
        world.ContainsVessel(pilot) && world.SolarSystem.TryById(TargetBodyId) is { } target &&
        GravityAssistPlanner.HasPlausibleCandidate(pilot.State.Position, pilot.PrimaryBody, target,
            world.SolarSystem.Bodies);

    public bool BeginGravityAssistSearch(WorldState world, Vessel pilot)
    {
        // A refused start still wipes any earlier proposal and status, leaving the generation
        // unchanged.
        if (!CanBeginGravityAssistSearch(world, pilot))
        {
            ResetGravityAssist(GravityAssistSearchStatus.None);
            return false;
        }
        // Without a stable orbit the search waits with AwaitingStableOrbit; otherwise it runs as
        // Searching.
        ResetGravityAssist(StableDepartureOrbit(world, pilot) == null
            ? GravityAssistSearchStatus.AwaitingStableOrbit
            : GravityAssistSearchStatus.Searching);
        GravityAssistSearchGeneration++;
        return true;
    }

    internal static KeplerianElements? StableDepartureOrbit(WorldState world, Vessel pilot)
    {
        // Astronauts and vessels under active propulsion have no stable departure orbit.
        if (pilot.Kind == VesselKind.Astronaut || ManeuverSystem.EnginesActive(pilot)) return null;
        // Elements come from the current position and velocity using the gravitational parameter
        // of the pilot's primary.
        var orbit = OrbitSolver.FromStateVector(pilot.State.Position, pilot.State.Velocity,
            world.Gravity.Mu(pilot.PrimaryBody));
        return GravityAssistDepartureOrbit.IsStable(orbit, pilot.PrimaryBody) ? orbit : null;
    }

    /// <summary>Confirms only while the actual pilot still has a matching, future-timed proposal.</summary>
    public bool SelectGravityAssist(WorldState world, Vessel pilot)
    {
        // The proposal must belong to this pilot, leave from its current primary, end at the
        // current target body, and its departure must still match or be retimable onto the pilot's
        // present orbit.
        if (GravityAssistProposal is not { } proposal || !world.ContainsVessel(pilot) ||
            TargetBodyId != proposal.FinalBodyId || pilot.Id != proposal.ActiveVesselId ||
            pilot.PrimaryBody.Id != proposal.DepartureBodyId ||
            !KeepGravityAssistDeparture(StableDepartureOrbit(world, pilot), world.EvalTime)) return false;
        // Read the proposal again: keeping the departure may have retimed it.
        TransferSolution departure = GravityAssistProposal!.DepartureSolution;
        // A burn time equal to or before the current time is rejected, so only a future burn can
        // be confirmed.
        if (departure.BodyIntercept is not { } intercept || intercept.BurnTime <= world.EvalTime)
            return false;
        GravityAssistStage = Orbit.GravityAssistStage.AwaitingEncounter;
        GravityAssistFinalEncounterConfirmed = null;
        GravityAssistSearchStatus = GravityAssistSearchStatus.Available;
        // The departure becomes the active transfer, and the maneuver plan and capture marker are
        // dropped.
        Transfer = departure;
        ManeuverPlan = null;
        CaptureBurnMarker = null;
        return true;
    }

    /// <summary>
    /// Retimes a confirmed departure after an idle-throttle insertion or stacking burn, preserving the
    /// same hyperbola and primary-frame target point. Other orbit changes or an impossible retiming
    /// return false so Accept can never use a stale impulse.
    /// </summary>
    internal bool KeepGravityAssistDeparture(KeplerianElements? orbit, double evalTime)
    {
        if (GravityAssistProposal is not { } proposal) return false;
        TransferSolution current = proposal.DepartureSolution;
        // An unchanged match keeps the proposal as it is.
        if (GravityAssistDepartureOrbit.MatchesDeparture(orbit, current, evalTime)) return true;
        if (!GravityAssistDepartureOrbit.TryRetimeDeparture(
                orbit, current, evalTime, out double burnTime)) return false;
        // Only the burn time is replaced; the rest of the solution and its intercept are carried
        // over.
        var retimed = current.WithBodyIntercept(
            current.BodyIntercept!.WithBurnTime(burnTime));
        GravityAssistProposal = proposal with { DepartureSolution = retimed };
        // Transfer follows the retiming only when it is the very same object, which is the case
        // after SelectGravityAssist assigned it.
        if (ReferenceEquals(Transfer, current)) Transfer = retimed;
        return true;
    }

    /// <summary>
    /// Clears a proposal that has not been selected and marks the search completed. A selected
    /// proposal is untouched.
    /// </summary>
    public void DismissGravityAssistProposal()
    {
        // A null stage means no proposal has been selected yet.
        if (GravityAssistStage == null)
            ResetGravityAssist(GravityAssistSearchStatus.Completed);
    }

    /// <summary>Cancels a search that is still running or waiting for a stable departure orbit.
    /// A selected proposal is untouched.</summary>
    public bool CancelGravityAssistSearch()
    {
        bool active = GravityAssistStage == null &&
            GravityAssistSearchStatus is GravityAssistSearchStatus.Searching
                or GravityAssistSearchStatus.AwaitingStableOrbit;
        if (!active) return false;
        ResetGravityAssist(GravityAssistSearchStatus.Completed);
        // Cancelling also bumps the generation, so the stopped search can be told apart from any
        // later one.
        GravityAssistSearchGeneration++;
        return true;
    }

    /// <summary>
    /// Turning the feature off discards any search or proposal together with the current transfer and
    /// maneuver plan. Turning it on changes nothing else.
    /// </summary>
    public void SetGravityAssistsEnabled(bool enabled)
    {
        // Repeating the current setting does nothing.
        if (GravityAssistsEnabled == enabled) return;
        GravityAssistsEnabled = enabled;
        if (enabled) return;
        ResetGravityAssist(GravityAssistSearchStatus.None);
        // StellarDeparture and CaptureBurnMarker are not cleared here.
        Transfer = null; ManeuverPlan = null;
    }

    /// <summary>
    /// Leaves the search generation untouched; callers bump it themselves when needed.
    /// </summary>
    internal void ResetGravityAssist(GravityAssistSearchStatus status)
    {
        GravityAssistProposal = null;
        GravityAssistStage = null;
        GravityAssistFinalEncounterConfirmed = null;
        GravityAssistSearchStatus = status;
    }
}
