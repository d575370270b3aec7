/*
 * Copies vessels, their per-tick vessel state, rails orbits, fuel transfers, mission states and
 * rope pairs into independent objects for snapshots. The `preserveTickState` flag picks the mode:
 * true carries the transient per-tick values across, and false resets them from
 * `Vessel.CloneDefaults` and `CloneStateDefaults`. A fresh clone runs `CloneVessel`, then
 * `CloneVesselState` and `FillVesselState` with `recycled: false`, then `FillVesselClone`. A
 * recycled frame is refilled in place instead, and collections that already match the source by
 * reference are kept. RCS intensity lists move through the shared `_recycledRcsLists` stack:
 * `ClearRecycledVesselState` pushes them and `FillVesselState` pops them, then empties the stack.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;

namespace GarleZa.Core.Sim;

public sealed partial class WorldState
{
    /// <summary>
    /// Makes each set in `target` an independent copy of the matching set in `source`. When both
    /// maps have the same count and the same keys in the same enumeration order, the existing sets
    /// are refilled in place. Any other case clears `target` and rebuilds it with new sets. For
    /// example, target {a:{1}, b:{2}} and source {a:{3}, b:{2}} keep both set objects, and a's set
    /// becomes {3}. Two empty maps take the rebuild path, which adds nothing.
    /// </summary>
    private static void CopySetMap<TItem>(
        Dictionary<string, HashSet<TItem>> target,
        Dictionary<string, HashSet<TItem>> source)
    {
        // With the same instance nothing needs copying, and the rebuild path below would clear the
        // source through `target.Clear()`.
        if (ReferenceEquals(target, source))
            return;
        if (target.Count == source.Count && target.Count > 0)
        {
            var sameKeys = true;
            // Keys are compared pairwise in enumeration order, so equal key sets in a different
            // order count as different and fall through to the full rebuild, which still gives the
            // right result.
            using var targetEnumerator = target.GetEnumerator();
            using var sourceEnumerator = source.GetEnumerator();
            while (targetEnumerator.MoveNext() && sourceEnumerator.MoveNext())
            {
                if (!string.Equals(
                        targetEnumerator.Current.Key,
                        sourceEnumerator.Current.Key,
                        StringComparison.Ordinal))
                {
                    sameKeys = false;
                    break;
                }
            }
            if (sameKeys)
            {
                foreach (var (missionId, requirements) in source)
                {
                    var copyRequirements = target[missionId];
                    // If the target still points at the source's own set, clearing it would also
                    // wipe the source, so a new set is allocated to break the sharing.
                    if (ReferenceEquals(copyRequirements, requirements))
                    {
                        target[missionId] = new HashSet<TItem>(requirements);
                        continue;
                    }
                    copyRequirements.Clear();
                    copyRequirements.UnionWith(requirements);
                }
                return;
            }
        }
        target.Clear();
        foreach (var (missionId, requirements) in source)
            target[missionId] = new HashSet<TItem>(requirements);
    }

    /// <summary>
    /// Builds a new vessel from scratch. The state is deep-copied first and handed to the
    /// constructor, then `FillVesselClone` copies everything else with no reusable objects. Pass
    /// `system` to remap body references into another solar system.
    /// </summary>
    private static Vessel CloneVessel(
        Vessel source,
        bool preserveTickState = false,
        SolarSystem system = null)
    {
        var copy = new Vessel(
            source,
            CloneVesselState(source.State, preserveTickState));
        FillVesselClone(
            copy,
            source,
            preserveTickState,
            system,
            reusableRails: null);
        return copy;
    }

    /// <summary>
    /// Copies every vessel-level field from `source` onto `clone`. The clone may be fresh or a
    /// reused rewind or checkpoint frame, and the optional reusable rails, automation and input let
    /// such a frame refill objects it already owns instead of allocating. `pilotCopies` lists
    /// automations and inputs that must not be snapshotted into this clone; they come out null.
    /// </summary>
    private static void FillVesselClone(
        Vessel clone,
        Vessel source,
        bool preserveTickState,
        SolarSystem system,
        RailsState reusableRails,
        RewindFrameScratch pilotCopies = null,
        IFlightAutomation reusableAutomation = null,
        ControlInput reusableInput = null)
    {
        clone.Kind = source.Kind;
        clone.MapIconOverride = source.MapIconOverride;
        clone.MapColorArgb = source.MapColorArgb;
        clone.Sleeping = source.Sleeping;
        clone.ContactPersistent = source.ContactPersistent;
        clone.HazardAlertsMuted = source.HazardAlertsMuted;
        clone.Abandoned = source.Abandoned;
        // When remapping into another system, a null result from `RemapBody` falls back to the
        // source's own body.
        clone.PrimaryBody = system?.RemapBody(source.PrimaryBody) ?? source.PrimaryBody;
        // The reusable rails are used only when no system remap is asked for (the refill calls
        // take no system), when both rails exist and when the mode's refill succeeds. Any other
        // case goes through `CloneRails`, so a source with null rails gives a clone with null
        // rails.
        clone.Rails = system == null
            && reusableRails != null
            && source.Rails != null
            && (preserveTickState
                ? reusableRails.TryRefillAsCheckpointCopyOf(source.Rails)
                : reusableRails.TryRefillAsRewindCopyOf(source.Rails))
            ? reusableRails
            : CloneRails(source.Rails, preserveTickState, system);
        clone.InheritLaunchLineage(source);
        clone.Beacon = source.Beacon;
        clone.Autopilot = SnapshotAutomation(
            source.Autopilot,
            pilotCopies,
            reusableAutomation);
        // When tick state is preserved, the input is snapshotted unless `pilotCopies` already
        // holds that exact input object, in which case it becomes null. Otherwise the input is not
        // copied: a clone with an autopilot gets a blank `ControlInput` and one without gets null.
        clone.AutopilotInput = preserveTickState
            ? source.AutopilotInput is { } sourceInput
                && pilotCopies?.PilotInputs.Contains(sourceInput) == true
                    ? null
                    : SnapshotInput(
                        source.AutopilotInput,
                        reusableInput)
            : clone.Autopilot == null
                ? null
                : new ControlInput();
        // Each transient field from here down takes the source value only when tick state is
        // preserved; otherwise `Vessel.CloneDefaults` supplies its reset value.
        clone.Remote = preserveTickState ? source.Remote : Vessel.CloneDefaults.Remote;
        clone.Ghost = preserveTickState ? source.Ghost : Vessel.CloneDefaults.Ghost;
        clone.ClearingAfterSync = preserveTickState
            ? source.ClearingAfterSync
            : Vessel.CloneDefaults.ClearingAfterSync;
        clone.FrozenByHost = preserveTickState
            ? source.FrozenByHost
            : Vessel.CloneDefaults.FrozenByHost;
        clone.LeaseOwnerId = preserveTickState
            ? source.LeaseOwnerId
            : Vessel.CloneDefaults.LeaseOwnerId;
        clone.TimelineTime = preserveTickState
            ? source.TimelineTime
            : Vessel.CloneDefaults.TimelineTime;
        clone.SuspendedByWarp = preserveTickState
            ? source.SuspendedByWarp
            : Vessel.CloneDefaults.SuspendedByWarp;
        clone.RestWaveHeightMetres = preserveTickState
            ? source.RestWaveHeightMetres
            : Vessel.CloneDefaults.RestWaveHeightMetres;
        clone.BackgroundDebrisIntegrationSeconds = preserveTickState
            ? source.BackgroundDebrisIntegrationSeconds
            : Vessel.CloneDefaults.BackgroundDebrisIntegrationSeconds;
        clone.IntegratorHalfKick = preserveTickState
            ? source.IntegratorHalfKick
            : Vessel.CloneDefaults.IntegratorHalfKick;
        clone.IntegratorKickTime = preserveTickState
            ? source.IntegratorKickTime
            : Vessel.CloneDefaults.IntegratorKickTime;
        clone.IntegratorStepSeconds = preserveTickState
            ? source.IntegratorStepSeconds
            : Vessel.CloneDefaults.IntegratorStepSeconds;
        clone.IntegratorPublishedPosition = preserveTickState
            ? source.IntegratorPublishedPosition
            : Vessel.CloneDefaults.IntegratorPublishedPosition;
        clone.IntegratorPublishedVelocity = preserveTickState
            ? source.IntegratorPublishedVelocity
            : Vessel.CloneDefaults.IntegratorPublishedVelocity;
        clone.IntegratorBodyId = preserveTickState
            ? source.IntegratorBodyId
            : Vessel.CloneDefaults.IntegratorBodyId;
        clone.HazardPoint = preserveTickState
            ? source.HazardPoint
            : Vessel.CloneDefaults.HazardPoint;
        clone.TouchingSurface = preserveTickState
            ? source.TouchingSurface
            : Vessel.CloneDefaults.TouchingSurface;
        clone.TouchedSurfaceLastTick = preserveTickState
            ? source.TouchedSurfaceLastTick
            : Vessel.CloneDefaults.TouchedSurfaceLastTick;
        // Both partner sets are emptied first so a reused clone drops stale partners. They are
        // refilled from the source only in tick-preserving mode.
        clone.ContactSoundPartners.Clear();
        clone.PreviousContactSoundPartners.Clear();
        if (preserveTickState)
        {
            clone.ContactSoundPartners.UnionWith(source.ContactSoundPartners);
            clone.PreviousContactSoundPartners.UnionWith(source.PreviousContactSoundPartners);
        }
        // The flight program is assigned by reference, not copied.
        clone.FlightProgram = source.FlightProgram;
        clone.FlightProgramArmed = source.FlightProgramArmed;
        // `SameItems` compares element references, so a reused clone that already holds the same
        // stage objects in the same order is left untouched. The stage objects themselves are
        // shared with the source either way.
        if (!SameItems(clone.Stages, source.Stages))
        {
            clone.Stages.Clear();
            clone.Stages.AddRange(source.Stages);
        }
        // An unchanged flight log skips the copy outright.
        if (!SameItems(clone.FlightLog, source.FlightLog))
        {
            clone.FlightLog.Clear();
            clone.FlightLog.AddRange(source.FlightLog);
        }
        // Passes the largest numeric "mn-" suffix among the source's maneuver nodes, e.g. nodes
        // "mn-3" and "mn-12" give 12, or 0 when there are none.
        clone.ReserveManeuverNodeIdCounter(MaxManeuverNodeId(source.State));
    }

    /// <summary>
    /// Returns null when there is no automation or when `pilotCopies` lists this automation. A null
    /// `pilotCopies` makes the `!= true` test pass, so the automation is snapshotted, reusing
    /// `recycled` when given.
    /// </summary>
    private static IFlightAutomation SnapshotAutomation(
        IFlightAutomation automation,
        RewindFrameScratch pilotCopies,
        IFlightAutomation recycled = null) =>
        automation is not null
            && pilotCopies?.PilotAutomations.Contains(automation) != true
            ? automation.Snapshot(recycled)
            : null;

    /// <summary>
    /// Copies `input` into `recycled` when that is a separate object, avoiding an allocation. It
    /// falls back to a fresh `Snapshot` when there is no recycled object or it is the input itself,
    /// since copying into itself would leave the clone sharing the source's input. A null input
    /// gives null.
    /// </summary>
    private static ControlInput SnapshotInput(
        ControlInput input,
        ControlInput recycled)
    {
        if (input is null)
            return null;
        if (recycled is null || ReferenceEquals(recycled, input))
            return input.Snapshot();
        input.CopyTo(recycled);
        return recycled;
    }

    /// <summary>
    /// An encounter clone keeps all tick state and remaps its bodies into this world's
    /// `SolarSystem`.
    /// </summary>
    internal Vessel CloneEncounterVessel(Vessel source)
    {
        return CloneVessel(source, preserveTickState: true, system: SolarSystem);
    }

    /// <summary>
    /// Creates a copy under a new `id`, with tick-preserving state, the source's kind and the
    /// primary body remapped into this world's system. It does not run `FillVesselClone`, so rails,
    /// autopilot, stages and other vessel fields keep whatever the three-argument constructor
    /// gives.
    /// </summary>
    internal Vessel CloneEncounterVesselAs(
        Vessel source,
        string id)
    {
        return new Vessel(source, CloneVesselState(source.State, preserveTickState: true), id)
        {
            Kind = source.Kind,
            PrimaryBody = SolarSystem.RemapBody(source.PrimaryBody) ?? source.PrimaryBody,
        };
    }

    /// <summary>
    /// Gives a new state object filled through the non-recycled path, so every collection is
    /// copied.
    /// </summary>
    private static VesselState CloneVesselState(
        VesselState source,
        bool preserveTickState)
    {
        var copy = new VesselState();
        FillVesselState(copy, source, preserveTickState, recycled: false);
        return copy;
    }

    /// <summary>
    /// Copies all per-part and per-tick collections from `source` into `copy`. On a recycled copy
    /// it first notes which plain maps already hold the same entries and keeps those, clears the
    /// rest, then refills. On a fresh copy every `same*` flag is false, so everything is copied.
    /// Versioned sets and dictionaries go through `RecycleCopy` or `InitializeCopy` to match the
    /// mode.
    /// </summary>
    private static void FillVesselState(
        VesselState copy,
        VesselState source,
        bool preserveTickState,
        bool recycled)
    {
        CopyStateScalars(copy, source, preserveTickState);
        // These flags must be taken before the clears below, because clearing a collection would
        // make the comparison meaningless.
        var sameWheelSpins = recycled
            && VesselState.SameEntries(copy.WheelSpinAngle, source.WheelSpinAngle);
        var sameWheelCompression = recycled
            && VesselState.SameEntries(copy.WheelCompression, source.WheelCompression);
        var sameClaims = recycled
            && VesselState.SameEntries(copy.ControlClaimByPart, source.ControlClaimByPart);
        var sameBuilders = recycled
            && VesselState.SameEntries(copy.BuilderByPart, source.BuilderByPart);
        var sameNodes = recycled
            && VesselState.SameNodes(copy.ManeuverNodes, source.ManeuverNodes);
        // Wing deflection and gimbal centre are only compared when tick state is preserved,
        // because only then are they refilled. A recycled copy without tick state therefore clears
        // them and leaves them empty, the same as a fresh copy.
        var sameTickMutations = recycled
            && preserveTickState
            && VesselState.SameEntries(
                copy.WingControlDeflection,
                source.WingControlDeflection);
        var sameSteadyThrust = recycled
            && preserveTickState
            && VesselState.SameEntries(copy.GimbalCentreRad, source.GimbalCentreRad);
        if (recycled)
        {
            // A recycled frame is only partially refilled (unchanged collections stay
            // shared), so every collection this pass does not refill must start empty.
            ClearRecycledVesselState(copy, preserveTickState);
            if (!sameWheelSpins) copy.WheelSpinAngle.Clear();
            if (!sameWheelCompression) copy.WheelCompression.Clear();
            if (!sameClaims) copy.ControlClaimByPart.Clear();
            if (!sameBuilders) copy.BuilderByPart.Clear();
            if (!sameNodes) copy.ManeuverNodes.Clear();
            if (!sameTickMutations)
                copy.WingControlDeflection.Clear();
            if (!sameSteadyThrust) copy.GimbalCentreRad.Clear();
        }
        // Capacity is reserved before any filling so the copy loops below do not regrow the
        // collections step by step.
        ReserveVesselStateCloneCapacity(copy, source);
        foreach (var (partId, intensities) in source.RcsNozzleIntensity)
        {
            // On a recycled copy, lists freed by `ClearRecycledVesselState` are popped from the
            // pool and refilled instead of allocating. When the pool runs dry, new lists are made.
            if (recycled
                && _recycledRcsLists is { Count: > 0 } recycledRcs)
            {
                var list = recycledRcs.Pop();
                list.AddRange(intensities);
                copy.RcsNozzleIntensity[partId] = list;
            }
            else
            {
                copy.RcsNozzleIntensity[partId] = new List<double>(intensities);
            }
        }
        // Leftover pooled lists are dropped here, so the pool only ever lends lists freed earlier
        // in this same call.
        _recycledRcsLists?.Clear();
        if (recycled)
        {
            copy.TankFuelKg.RecycleCopy(source.TankFuelKg, preserveTickState);
            copy.BatteryChargeKwh.RecycleCopy(source.BatteryChargeKwh, preserveTickState);
        }
        else
        {
            copy.TankFuelKg.InitializeCopy(source.TankFuelKg, preserveTickState);
            copy.BatteryChargeKwh.InitializeCopy(source.BatteryChargeKwh, preserveTickState);
        }
        CopyVersioned(copy.ParachuteState, source.ParachuteState, preserveTickState, recycled);
        CopyVersioned(copy.ParachuteDeployedAt, source.ParachuteDeployedAt, preserveTickState, recycled);
        // Rigging values are assigned as they are, not copied. On a recycled copy this map was
        // emptied by `ClearRecycledVesselState`.
        foreach (var (partId, rigging) in source.ParachuteRigging)
            copy.ParachuteRigging[partId] = rigging;
        CopyVersioned(copy.PartTemperatureK, source.PartTemperatureK, preserveTickState, recycled);
        if (recycled)
            copy.RecycleScorchCopy(source, preserveTickState);
        else
            copy.InitializeScorchCopy(source, preserveTickState);
        CopyVersioned(
            copy.ElectricallyStarvedEngineIds,
            source.ElectricallyStarvedEngineIds,
            preserveTickState,
            recycled);
        CopyVersioned(copy.DisabledEngineIds, source.DisabledEngineIds, preserveTickState, recycled);
        CopyVersioned(copy.LitSolidIds, source.LitSolidIds, preserveTickState, recycled);
        CopyVersioned(copy.IsolatedBatteryIds, source.IsolatedBatteryIds, preserveTickState, recycled);
        CopyVersioned(copy.DisabledWheelIds, source.DisabledWheelIds, preserveTickState, recycled);
        CopyVersioned(copy.GeneratorOffIds, source.GeneratorOffIds, preserveTickState, recycled);
        CopyVersioned(
            copy.DisabledControlSurfaceIds,
            source.DisabledControlSurfaceIds,
            preserveTickState,
            recycled);
        CopyVersioned(copy.ActiveDrillIds, source.ActiveDrillIds, preserveTickState, recycled);
        CopyVersioned(copy.PistonOutIds, source.PistonOutIds, preserveTickState, recycled);
        // Wheel maps are refilled only when they differed, and in that case the recycled path
        // already cleared them above.
        if (!sameWheelSpins)
            foreach (var (partId, angle) in source.WheelSpinAngle)
                copy.WheelSpinAngle[partId] = angle;
        if (!sameWheelCompression)
            foreach (var (partId, compression) in source.WheelCompression)
                copy.WheelCompression[partId] = compression;
        CopyVersioned(copy.DeployedDeployableIds, source.DeployedDeployableIds, preserveTickState, recycled);
        CopyVersioned(copy.CabinLightsOnIds, source.CabinLightsOnIds, preserveTickState, recycled);
        CopyVersioned(
            copy.WeaponStartedAt,
            source.WeaponStartedAt,
            preserveTickState,
            recycled);
        // Shots are appended to a list that the recycled path emptied first; the shot objects are
        // shared with the source.
        copy.WeaponShots.AddRange(source.WeaponShots);
        foreach (var (partId, anchor) in source.GrabberAnchors)
            copy.GrabberAnchors[partId] = anchor.Snapshot();
        CopyVersioned(copy.UnlockedJointIds, source.UnlockedJointIds, preserveTickState, recycled);
        if (recycled)
        {
            copy.JointAngle.RecycleCopy(source.JointAngle, preserveTickState);
            copy.JointAngularVelocity.RecycleCopy(source.JointAngularVelocity, preserveTickState);
            copy.JointTargetAngle.RecycleCopy(source.JointTargetAngle, preserveTickState);
            copy.DeployableFraction.RecycleCopy(source.DeployableFraction, preserveTickState);
        }
        else
        {
            copy.JointAngle.InitializeCopy(source.JointAngle, preserveTickState);
            copy.JointAngularVelocity.InitializeCopy(source.JointAngularVelocity, preserveTickState);
            copy.JointTargetAngle.InitializeCopy(source.JointTargetAngle, preserveTickState);
            copy.DeployableFraction.InitializeCopy(source.DeployableFraction, preserveTickState);
        }
        CopyVersioned(copy.CargoBayOpenIds, source.CargoBayOpenIds, preserveTickState, recycled);
        if (recycled)
        {
            copy.CargoBayFraction.RecycleCopy(source.CargoBayFraction, preserveTickState);
            copy.CrewByPart.RecycleCopy(source.CrewByPart, preserveTickState);
            copy.StoredRocksByPart.RecycleCopy(source.StoredRocksByPart, preserveTickState);
            copy.InventoryByPart.RecycleCopy(source.InventoryByPart, preserveTickState);
        }
        else
        {
            copy.CargoBayFraction.InitializeCopy(source.CargoBayFraction, preserveTickState);
            copy.CrewByPart.InitializeCopy(source.CrewByPart, preserveTickState);
            copy.StoredRocksByPart.InitializeCopy(source.StoredRocksByPart, preserveTickState);
            copy.InventoryByPart.InitializeCopy(source.InventoryByPart, preserveTickState);
        }
        // `Add` relies on the map being empty here: a fresh copy starts empty, and a recycled one
        // that differed was cleared above. A kept map skips this loop.
        if (!sameClaims)
            foreach (var (partId, operatorId) in source.ControlClaimByPart)
                copy.ControlClaimByPart.Add(partId, operatorId);
        if (!sameBuilders)
            foreach (var (partId, treeId) in source.BuilderByPart)
                copy.BuilderByPart.Add(partId, treeId);
        // Nodes are copied one by one through `CopyNode`, so editing a node on the copy does not
        // touch the source's node.
        if (!sameNodes)
            foreach (var node in source.ManeuverNodes)
                copy.ManeuverNodes.Add(VesselState.CopyNode(node));
        // These collections exist only in tick-preserving copies. Without tick state, a recycled
        // copy had them emptied by `ClearRecycledVesselState` and a fresh copy never fills them.
        if (preserveTickState)
        {
            CopyVersioned(copy.ElectricNetKwByGroup, source.ElectricNetKwByGroup, preserveTickState, recycled);
            if (!sameTickMutations)
                foreach (var (id, target) in source.WingControlDeflection)
                    copy.WingControlDeflection.Add(id, target);
            if (!sameSteadyThrust)
                foreach (var (id, target) in source.GimbalCentreRad)
                    copy.GimbalCentreRad.Add(id, target);
            CopyVersioned(copy.DiggingDrillIds, source.DiggingDrillIds, preserveTickState, recycled);
        }
    }

    /// <summary>
    /// Copies the scalar fields that every clone mode carries. It deep-clones the astronaut (null
    /// stays null) and resets both request lists. Preview counters come from the source or from
    /// `CloneStateDefaults`, depending on `preserveTickState`.
    /// </summary>
    private static void CopyStateScalars(
        VesselState copy,
        VesselState source,
        bool preserveTickState)
    {
        copy.PrecisePosition = source.PrecisePosition;
        copy.Velocity = source.Velocity;
        copy.Angle = source.Angle;
        copy.AngularVelocity = source.AngularVelocity;
        copy.Throttle = source.Throttle;
        copy.EngineOn = source.EngineOn;
        copy.RcsEnabled = source.RcsEnabled;
        copy.SasEnabled = source.SasEnabled;
        copy.SasMode = source.SasMode;
        copy.SasTargetValid = source.SasTargetValid;
        copy.SasTargetAngle = source.SasTargetAngle;
        copy.SasAngleOffset = source.SasAngleOffset;
        copy.SasCalibration = source.SasCalibration;
        copy.SasAscentAltitudeMetres = source.SasAscentAltitudeMetres;
        copy.LiftGraceSeconds = source.LiftGraceSeconds;
        copy.LiftGraceImpactMps = source.LiftGraceImpactMps;
        copy.SasReferenceAngle = source.SasReferenceAngle;
        copy.SasRcsDeadbandActive = source.SasRcsDeadbandActive;
        copy.AtmosphericEntryHeatingActive = source.AtmosphericEntryHeatingActive;
        copy.GimbalAngle = source.GimbalAngle;
        copy.ChargeKwh = source.ChargeKwh;
        copy.MaxChargeKwh = source.MaxChargeKwh;
        copy.LastElectricNetKw = source.LastElectricNetKw;
        copy.LastFuelCellKw = source.LastFuelCellKw;
        copy.CrewHealth = source.CrewHealth;
        copy.WheelDriveInput = source.WheelDriveInput;
        copy.WheelDriveActive = source.WheelDriveActive;
        copy.WheelDriving = source.WheelDriving;

        // Both request lists restart as "none" in every copy.
        copy.FlightTerminationRequests = null;
        copy.BombImpactRequests = null;

        copy.ActiveJointId = source.ActiveJointId;
        copy.Astronaut = source.Astronaut?.Clone();

        // Preview-only counters restart for each snapshot unless tick state is preserved.
        var preservedTickState = preserveTickState ? source : CloneStateDefaults;
        copy.ReactionWheelTorqueUsedNm = preservedTickState.ReactionWheelTorqueUsedNm;
        copy.WheelDriveTorqueUsedNm = preservedTickState.WheelDriveTorqueUsedNm;
        copy.ServoJointId = preservedTickState.ServoJointId;
        copy.ServoJointDrawKw = preservedTickState.ServoJointDrawKw;
        copy.LastRopeTensionNewtons = preservedTickState.LastRopeTensionNewtons;
        copy.ContactCorrectionUsedMetres = preservedTickState.ContactCorrectionUsedMetres;
        copy.ThermalSettledFluxWPerM2 = preservedTickState.ThermalSettledFluxWPerM2;
        copy.OverheatScannedSettled = preservedTickState.OverheatScannedSettled;
        copy.BatteryIsolationVersion = preservedTickState.BatteryIsolationVersion;
    }

    /// <summary>
    /// Rewind frames always drop tick state. Their collections are then shared with or copied from
    /// the previous frame by `ShareOrCopyRewindCollections`, with `shell` passed through unchanged.
    /// </summary>
    private static void FillRewindFrameState(
        VesselState frame,
        VesselState source,
        VesselState previousFrame,
        bool shell = false)
    {
        CopyStateScalars(frame, source, preserveTickState: false);
        frame.ShareOrCopyRewindCollections(source, previousFrame, shell);
    }

    /// <summary>
    /// Picks `RecycleCopy` when refilling an existing frame and `InitializeCopy` for a fresh one;
    /// the overload below does the same for versioned dictionaries.
    /// </summary>
    private static void CopyVersioned<T>(
        VersionedSet<T> copy, VersionedSet<T> source,
        bool preserveTickState, bool recycled)
    {
        if (recycled)
            copy.RecycleCopy(source, preserveTickState);
        else
            copy.InitializeCopy(source, preserveTickState);
    }

    private static void CopyVersioned<TKey, TValue>(
        VersionedDictionary<TKey, TValue> copy,
        VersionedDictionary<TKey, TValue> source,
        bool preserveTickState,
        bool recycled)
    {
        if (recycled)
            copy.RecycleCopy(source, preserveTickState);
        else
            copy.InitializeCopy(source, preserveTickState);
    }

    /// <summary>
    /// Two lists match only when they are the same instance or hold the same object references in
    /// the same order. For example, [a, b] against [a, c] fails at index 1, and differing counts
    /// fail at once.
    /// </summary>
    private static bool SameItems<T>(List<T> copy, List<T> source) where T : class
    {
        if (ReferenceEquals(copy, source))
            return true;
        if (copy.Count != source.Count)
            return false;
        for (var i = 0; i < source.Count; i++)
        {
            if (!ReferenceEquals(copy[i], source[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Empties the collections that `FillVesselState` refills without comparing first, so a
    /// recycled frame cannot keep stale entries. Emptied RCS lists are pushed onto
    /// `_recycledRcsLists`, which is created on first use, for the fill loop to reuse.
    /// </summary>
    private static void ClearRecycledVesselState(
        VesselState copy,
        bool preserveTickState)
    {
        if (copy.RcsNozzleIntensity.Count > 0)
        {
            var recycled = _recycledRcsLists ??= [];
            foreach (var intensities in copy.RcsNozzleIntensity.Values)
            {
                intensities.Clear();
                recycled.Push(intensities);
            }
        }
        copy.RcsNozzleIntensity.Clear();
        copy.ParachuteRigging.Clear();
        copy.WeaponShots.Clear();
        copy.GrabberAnchors.Clear();
        // Without tick state these two collections are never refilled, so they must be emptied
        // here. With tick state, `CopyVersioned` refills them.
        if (!preserveTickState)
        {
            copy.ElectricNetKwByGroup.Clear();
            copy.DiggingDrillIds.Clear();
        }
    }

    /// <summary>
    /// Grows each collection of `copy` to at least the source's entry count. Lists are raised only
    /// when their capacity is smaller, and the claim and builder maps only when the source has
    /// entries.
    /// </summary>
    private static void ReserveVesselStateCloneCapacity(
        VesselState copy, VesselState source)
    {
        copy.RcsNozzleIntensity.EnsureCapacity(source.RcsNozzleIntensity.Count);
        copy.TankFuelKg.EnsureCapacity(source.TankFuelKg.Count);
        copy.BatteryChargeKwh.EnsureCapacity(source.BatteryChargeKwh.Count);
        copy.ParachuteState.EnsureCapacity(source.ParachuteState.Count);
        copy.ParachuteDeployedAt.EnsureCapacity(source.ParachuteDeployedAt.Count);
        copy.ParachuteRigging.EnsureCapacity(source.ParachuteRigging.Count);
        copy.PartTemperatureK.EnsureCapacity(source.PartTemperatureK.Count);
        copy.PartScorch.EnsureCapacity(source.PartScorch.Count);
        copy.ElectricallyStarvedEngineIds.EnsureCapacity(
            source.ElectricallyStarvedEngineIds.Count);
        copy.DisabledEngineIds.EnsureCapacity(source.DisabledEngineIds.Count);
        copy.LitSolidIds.EnsureCapacity(source.LitSolidIds.Count);
        copy.DisabledWheelIds.EnsureCapacity(source.DisabledWheelIds.Count);
        copy.GeneratorOffIds.EnsureCapacity(source.GeneratorOffIds.Count);
        copy.DisabledControlSurfaceIds.EnsureCapacity(
            source.DisabledControlSurfaceIds.Count);
        copy.ActiveDrillIds.EnsureCapacity(source.ActiveDrillIds.Count);
        copy.PistonOutIds.EnsureCapacity(source.PistonOutIds.Count);
        copy.WheelSpinAngle.EnsureCapacity(source.WheelSpinAngle.Count);
        copy.WheelCompression.EnsureCapacity(source.WheelCompression.Count);
        copy.DeployedDeployableIds.EnsureCapacity(source.DeployedDeployableIds.Count);
        copy.CabinLightsOnIds.EnsureCapacity(source.CabinLightsOnIds.Count);
        copy.WeaponStartedAt.EnsureCapacity(source.WeaponStartedAt.Count);
        if (copy.WeaponShots.Capacity < source.WeaponShots.Count)
            copy.WeaponShots.Capacity = source.WeaponShots.Count;
        copy.GrabberAnchors.EnsureCapacity(source.GrabberAnchors.Count);
        copy.UnlockedJointIds.EnsureCapacity(source.UnlockedJointIds.Count);
        copy.JointAngle.EnsureCapacity(source.JointAngle.Count);
        copy.JointAngularVelocity.EnsureCapacity(source.JointAngularVelocity.Count);
        copy.JointTargetAngle.EnsureCapacity(source.JointTargetAngle.Count);
        copy.DeployableFraction.EnsureCapacity(source.DeployableFraction.Count);
        copy.CargoBayOpenIds.EnsureCapacity(source.CargoBayOpenIds.Count);
        copy.CargoBayFraction.EnsureCapacity(source.CargoBayFraction.Count);
        copy.CrewByPart.EnsureCapacity(source.CrewByPart.Count);
        copy.StoredRocksByPart.EnsureCapacity(source.StoredRocksByPart.Count);
        copy.InventoryByPart.EnsureCapacity(source.InventoryByPart.Count);
        if (source.ControlClaimByPart.Count > 0)
            copy.ControlClaimByPart.EnsureCapacity(source.ControlClaimByPart.Count);
        if (source.BuilderByPart.Count > 0)
            copy.BuilderByPart.EnsureCapacity(source.BuilderByPart.Count);
        if (copy.ManeuverNodes.Capacity < source.ManeuverNodes.Count)
            copy.ManeuverNodes.Capacity = source.ManeuverNodes.Count;
    }

    /// <summary>
    /// Returns null for null rails. Otherwise it builds new rails from the source's elements,
    /// epoch, signatures and parent, remapping the parent when a system is given. The clearance
    /// cache and approachable child ids are per-tick data, copied only in tick-preserving mode.
    /// </summary>
    private static RailsState CloneRails(
        RailsState r,
        bool preserveTickState,
        SolarSystem system = null)
    {
        if (r == null) return null;
        var c = new RailsState(
            r.Elements,
            r.Epoch,
            system?.RemapBody(r.Parent) ?? r.Parent,
            r.Angle0,
            r.AngularVelocity0,
            r.PositionSignature,
            r.VelocitySignature,
            r.AngleSignature,
            r.AngularVelocitySignature)
        { CarriedOffset0 = r.CarriedOffset0 };
        c.CopyConicAnchorFrom(r);
        if (preserveTickState)
        {
            // The id array is cloned so the copy and the source never share one array.
            c.ApproachableChildIds = r.ApproachableChildIds == null
                ? null
                : (string[])r.ApproachableChildIds.Clone();
            c.MaterialClearanceLowerBound = r.MaterialClearanceLowerBound;
            c.MaterialClearanceSimTime = r.MaterialClearanceSimTime;
            c.MaterialClearanceTerrainVersion = r.MaterialClearanceTerrainVersion;
            c.HasMaterialClearanceBound = r.HasMaterialClearanceBound;
        }
        return c;
    }

    /// <summary>
    /// A null transfer stays null. Otherwise the copy constructor runs and the part-id sets are
    /// replaced with new ones; a null destination set stays null.
    /// </summary>
    private static FuelTransfer CloneFuelTransfer(FuelTransfer f)
    {
        return f == null
            ? null
            : new FuelTransfer(f)
            {
                // HashSet (a reference type) must be copied, not shared — otherwise the
                // copy-on-write snapshot and the sim would see each other's pump changes.
                SourcePartIds = [.. f.SourcePartIds],
                DestPartIds = f.DestPartIds == null ? null : [.. f.DestPartIds],
            };
    }

    private static void CloneBackgroundTransfersInto(
        List<FuelTransfer> target,
        List<FuelTransfer> source)
    {
        // Refill the target list in place.
        target.Clear();
        // Each entry is cloned in order, and a null entry stays null.
        foreach (var transfer in source)
            target.Add(CloneFuelTransfer(transfer));
    }

    /// <summary>
    /// Reports any recorded progress. For example, `CurrentPhaseIndex` 1 with every collection
    /// empty still counts, while a state at phase 0 with all collections empty does not.
    /// </summary>
    private static bool HasMissionProgress(MissionState state)
        => state.SatisfiedObjectiveIds.Count > 0
           || state.CompletedPhaseIds.Count > 0
           || state.CompletedBonusIds.Count > 0
           || state.CurrentPhaseIndex > 0
           || state.ObjectiveProgress.Count > 0;

    /// <summary>
    /// Builds a new dictionary in which each state gets new sets and a new progress map, so changes
    /// on either side never leak across. Any `MissionState` member not listed keeps its initializer
    /// value.
    /// </summary>
    private static IReadOnlyDictionary<string, MissionState> CloneMissionStates(
        IReadOnlyDictionary<string, MissionState> states)
    {
        var copy = new Dictionary<string, MissionState>(states.Count);
        foreach (var (id, state) in states)
        {
            copy[id] = new MissionState
            {
                MissionId = state.MissionId,
                Status = state.Status,
                SatisfiedObjectiveIds = new HashSet<string>(state.SatisfiedObjectiveIds),
                CompletedAtSimTime = state.CompletedAtSimTime,
                CompletionCount = state.CompletionCount,
                ObjectiveProgress = new Dictionary<string, double>(state.ObjectiveProgress),
                AnchorVesselId = state.AnchorVesselId,
                CurrentPhaseIndex = state.CurrentPhaseIndex,
                CompletedPhaseIds = new HashSet<string>(state.CompletedPhaseIds),
                CompletedBonusIds = new HashSet<string>(state.CompletedBonusIds),
            };
        }
        return copy;
    }

    /// <summary>
    /// The rope pair is copied through its copy constructor.
    /// </summary>
    private static RopePair CloneRopePair(RopePair p)
    {
        return new RopePair(p);
    }

    /// <summary>
    /// Only ids starting with "mn-" (ordinal) and followed by an integer count; all others are
    /// skipped. For example, "mn-7", "mn-12" and "burn" give 12, and no matching id gives 0.
    /// </summary>
    private static int MaxManeuverNodeId(VesselState state)
    {
        const string Prefix = "mn-";
        var max = 0;
        foreach (var node in state.ManeuverNodes)
        {
            if (!node.Id.StartsWith(Prefix, StringComparison.Ordinal)) continue;
            if (int.TryParse(node.Id.AsSpan(Prefix.Length), out var n) && n > max)
                max = n;
        }
        return max;
    }

}
