/*
 * Captures and reapplies whole-world checkpoints. Copies start with checks that no colony
 * production or physical request is left pending. Each copy then clones the vessels and hands the
 * world-wide fields to CopyScalarStateTo, which finishes with CopyPermanentStateFrom. Rewind
 * copies and in-place restores go through CopySimulationStateCore: it builds a new world or
 * refills a destination, optionally reusing a recycled checkpoint's vessel objects. Subset copies
 * are then trimmed by FilterSimulationSubset so nothing points at an excluded vessel.
 * RestoreFromCore instead rebuilds this world from a snapshot and merges mission and progression
 * results, so career achievements outlive the rewound vehicle state.
 */
namespace GarleZa.Core.Sim;

public sealed partial class WorldState
{
    // ---- Snapshot / restore ----

    /// <summary>
    /// Copy of just the listed vessels (all of them when no set is given) together
    /// with the world's scalar state.
    /// </summary>
    public WorldState Snapshot(IReadOnlySet<string> vesselIds)
    {
        // Only pending colony production blocks a snapshot here; debris cleanup and queued
        // physical requests are checked only on the simulation-copy paths.
        ValidateCompletedColonyProduction();
        // A null set means every vessel. The capacity is only a size hint, and ids in the set that
        // match no vessel just leave the list shorter, with no unknown-id error.
        var vessels = new List<Vessel>(vesselIds?.Count ?? _vessels.Count);
        WorldState copy;
        foreach (var v in _vessels)
        {
            if (vesselIds == null || vesselIds.Contains(v.Id))
            {
                // preserveTickState is false, so snapshot vessels drop the per-tick state that the
                // simulation copies keep.
                vessels.Add(CloneVessel(v, preserveTickState: false));
            }
        }
        // The copy shares this world's SolarSystem object and keeps ActiveVesselId even when that
        // vessel was left out by the filter.
        copy = new WorldState(SolarSystem, vessels, ActiveVesselId);
        // preserveContinuation false makes the copy's catalog use Bodies.CopyStateFrom rather than
        // CopyCheckpointStateFrom.
        CopyScalarStateTo(copy, preserveContinuation: false);
        return copy;
    }

    /// <summary>Rebind the world to a fresh system created from the captured terrain state.</summary>
    internal void DetachTerrain()
    {
        // Both checks run before the new system exists, so a failure leaves the world still bound
        // to its old system.
        ValidateCompletedPhysicalWork();
        ValidateBodyBindings();
        // The detached system is built from the current terrain, so it starts with the same bodies
        // and terrain, looked up below by id.
        var detached = SolarSystem.CaptureTerrainState().CreateSystem();
        // Rails, plans, and primary bodies are rebound to the detached system
        // by body id before the world switches over to it.
        var preservedRails = new RailsState[_vessels.Count];
        // Rails are cloned against the detached system while the old objects are still reachable,
        // and stored per vessel index so the second loop can pair them up.
        for (var i = 0; i < preservedRails.Length; i++)
            preservedRails[i] = CloneRails(_vessels[i].Rails, preserveTickState: false, detached);
        // Plans are rebuilt for the detached system before the switch; a null plan stays null.
        var preservedPlan = ManeuverPlan?.ForSystem(detached);
        var preservedStellarPlan = StellarDeparture?.ForSystem(detached);
        Bodies.RebindSystem(detached);
        SolarSystem = detached;
        // Runs after SolarSystem is reassigned so the clock binds to the detached system.
        BindSystemClock();
        for (var i = 0; i < _vessels.Count; i++)
        {
            // Each primary body is swapped for the detached system's body with the same id.
            _vessels[i].PrimaryBody = detached.ById(_vessels[i].PrimaryBody.Id);
            _vessels[i].Rails = preservedRails[i];
        }
        ManeuverPlan = preservedPlan;
        StellarDeparture = preservedStellarPlan;
        // The workspace is discarded rather than rebound; it is rebuilt later from the rebound
        // state.
        Navigation.Workspace = null;
    }

    /// <summary>
    /// True when the primary body belongs to the current system and, if the vessel is on rails, the
    /// rails' parent does too. A vessel with null rails is judged on its primary body only.
    /// </summary>
    public bool BindsWithin(Vessel vessel) =>
        SolarSystem.Owns(vessel.PrimaryBody)
        && (vessel.Rails == null || SolarSystem.Owns(vessel.Rails.Parent));

    /// <summary>
    /// Builds an error text. For a vessel named Probe with id v1, bound to moon, on rails around
    /// planet, in system sol, it reads "Probe (v1) is bound to 'moon' (rails 'planet'), outside
    /// star system 'sol'". The rails clause is left out when there are no rails or the rails parent
    /// is the same object as the primary body.
    /// </summary>
    public string ForeignBindingText(Vessel vessel) =>
        $"{vessel.Name} ({vessel.Id}) is bound to '{vessel.PrimaryBody.Id}'"
        + (vessel.Rails != null && !ReferenceEquals(vessel.Rails.Parent, vessel.PrimaryBody)
            ? $" (rails '{vessel.Rails.Parent.Id}')" : "")
        + $", outside star system '{Galaxy.CurrentSystemId}'";

    /// <summary>
    /// Throws on the first vessel that fails BindsWithin; vessels after it are not checked.
    /// </summary>
    private void ValidateBodyBindings()
    {
        foreach (var vessel in _vessels)
            if (!BindsWithin(vessel))
                throw new InvalidOperationException(
                    "Vessel body references must belong to its world catalog: " +
                    $"{ForeignBindingText(vessel)}.");
    }

    private void ValidateCompletedColonyProduction()
    {
        // A copy cannot be taken while colony production still holds an accepted power interval it
        // has not consumed.
        if (ColonyProductionWork.HasPendingWork)
            throw new InvalidOperationException(
                "Colony production must consume its accepted power interval before " +
                "checkpointing.");
    }

    /// <summary>
    /// Every part must be settled before a rewind copy: colony production, debris cleanup,
    /// unconsumed bomb detonation events, and each vessel's bomb-impact and flight-termination
    /// queues.
    /// </summary>
    private void ValidateCompletedPhysicalWork()
    {
        ValidateCompletedColonyProduction();
        if (ClearDebrisInProgress)
            throw new InvalidOperationException(
                "Finish debris cleanup before copying simulation state.");
        foreach (var evt in SimEvents)
            if (evt is BombImpactDetonationRequestedEvent requested && !requested.Consumed)
                throw new InvalidOperationException(
                    "Drain physical requests before copying simulation state.");
        foreach (var vessel in _vessels)
            if (vessel.State.BombImpactRequests is { Count: > 0 }
                || vessel.State.FlightTerminationRequests is { Count: > 0 })
                throw new InvalidOperationException(
                    "Drain physical requests before copying simulation state.");
    }

    /// <summary>
    /// Mutable copy for simulation rewind.
    /// </summary>
    internal WorldState CopySimulationState(Bodies.SolarSystem system = null) =>
        CopySimulationStateCore(system, vesselIds: null, destination: null);

    /// <summary>Copy the requested vessels only, keeping the current active vessel.</summary>
    internal WorldState CopySimulationSubset(IReadOnlySet<string> vesselIds) =>
        CopySimulationSubset(vesselIds, ActiveVesselId, withSurvey: true, system: null);

    /// <summary>
    /// An empty set can never contain the active id, so it always throws. For example, {"a","b"}
    /// with active vessel "c" is rejected here, and {"a","x"} where no vessel has id "x" is
    /// rejected later by the count check in CopySimulationStateCore.
    /// </summary>
    internal WorldState CopySimulationSubset(
        IReadOnlySet<string> vesselIds,
        string activeVesselId,
        bool withSurvey = true,
        Bodies.SolarSystem system = null)
    {
        ArgumentNullException.ThrowIfNull(vesselIds);
        if (vesselIds.Count == 0 || !vesselIds.Contains(activeVesselId))
            throw new ArgumentException("A simulation subset must contain the active vessel.", nameof(vesselIds));
        return CopySimulationStateCore(
            system,
            vesselIds,
            destination: null,
            activeVesselId: activeVesselId,
            withSurvey: withSurvey);
    }

    /// <summary>
    /// Shared engine for fresh copies, in-place restores and recycled checkpoints. With destination
    /// null it builds a new world. Otherwise it clears and refills destination. When recycle is
    /// given, vessel objects already in destination are reused. When system is given, the vessels
    /// are cloned against that system, which must share this catalog's definition.
    /// </summary>
    private WorldState CopySimulationStateCore(
        Bodies.SolarSystem system,
        IReadOnlySet<string> vesselIds,
        WorldState destination = null,
        string activeVesselId = null,
        bool withSurvey = true,
        RewindFrameScratch recycle = null)
    {
        if (system != null && !SolarSystem.SharesDefinition(system))
            throw new InvalidOperationException(
                "Simulation copies require the same catalog definition.");
        // A foreign target system is only accepted when every vessel is bound inside the current
        // one.
        if (system != null) ValidateBodyBindings();
        ValidateCompletedPhysicalWork();
        // The recycle path returns the scratch's own Order list, already filled from destination's
        // vessels. The fresh path fills a new list in the loop below.
        var vessels = recycle == null
            ? new List<Vessel>(vesselIds?.Count ?? _vessels.Count)
            : RecycleCheckpointVessels(destination, recycle);
        if (recycle == null)
        {
            foreach (var vessel in _vessels)
            {
                if (vesselIds != null && !vesselIds.Contains(vessel.Id)) continue;
                vessels.Add(CloneVessel(vessel, preserveTickState: true, system));
            }
        }
        // Sets hold no duplicates, so a shorter vessel list means some requested id matched no
        // vessel. For ids {"a","b","z"} with only a and b present, the count is 2 against 3, and
        // the call throws.
        if (vessels.Count != (vesselIds?.Count ?? _vessels.Count))
            throw new ArgumentException("A simulation subset contains an unknown vessel.", nameof(vesselIds));
        // Interaction tokens and the resolved active vessel are only carried over when the copy
        // keeps the same active vessel.
        var activeCopied = activeVesselId == null || activeVesselId == ActiveVesselId;
        var copy = destination ?? new WorldState(
            system ?? SolarSystem,
            vessels,
            activeVesselId ?? ActiveVesselId);
        // Refilling an existing world: its debris cleanup is cancelled and its per-world
        // collections are emptied before this world's values are written in.
        if (destination != null)
        {
            copy.CancelClearDebris();
            copy._vessels.Clear();
            copy._vesselSet.Clear();
            foreach (var vessel in vessels)
                copy.AddVessel(vessel);
            // Destination copies always take this world's ActiveVesselId.
            copy.ActiveVesselId = ActiveVesselId;
            copy._lastResolvedActive = null;
            // On the recycle path the owner maps are not cleared here, because RecycleCopy below
            // refills them.
            if (recycle == null)
            {
                copy.PartOwners.Clear();
                copy.CrewOwners.Clear();
            }

            copy.PlayerNames.Clear();
            copy.RailsHazardAlerts.Clear();
            copy.DockingWork = null;
            copy.ClearEvents();
        }
        // preserveContinuation true selects the catalog's checkpoint copy. The scratch is passed
        // so automation copies can be reused.
        CopyScalarStateTo(copy, preserveContinuation: true, withSurvey: withSurvey, pilotCopies: recycle);
        copy.VesselPassThroughPairs.Clear();
        copy.VesselPassThroughPairs.UnionWith(VesselPassThroughPairs);
        copy.SharedWorld = SharedWorld;
        // In-place restores keep the destination's own SurveyFromHost; RefillSimulationCheckpoint
        // sets it afterwards.
        if (destination == null)
            copy.SurveyFromHost = SurveyFromHost;
        copy.SharedRules.CopyFrom(SharedRules);
        if (recycle != null)
        {
            copy.PartOwners.RecycleCopy(PartOwners, true);
            copy.CrewOwners.RecycleCopy(CrewOwners, true);
        }
        else if (vesselIds == null)
        {
            // A whole-world copy has the same identities, so skip the per-key decision.
            foreach (var kv in PartOwners) copy.PartOwners.Add(kv.Key, kv.Value);
            foreach (var kv in CrewOwners) copy.CrewOwners.Add(kv.Key, kv.Value);
        }
        else CopySubsetCrewOwners(copy);
        foreach (var kv in PlayerNames) copy.PlayerNames[kv.Key] = kv.Value;
        copy.VesselIdSalt = VesselIdSalt;
        copy.AscentHoldDirection = AscentHoldDirection;
        copy.ScenarioDiscoveryMissionId = ScenarioDiscoveryMissionId;
        copy.ScenarioDiscoverySourceBodyId = ScenarioDiscoverySourceBodyId;
        copy.ScenarioDiscoveryBodyIds = ScenarioDiscoveryBodyIds;
        copy.Progression.CopyFrom(Progression);
        // A subset copy starts with no incident entries but keeps the checkpoint ordinal and the
        // lost-vessel and crew-death totals.
        copy.Incidents.RestoreCheckpoint(
            vesselIds == null ? Incidents.Entries : Array.Empty<WorldIncident>(),
            Incidents.CheckpointOrdinal);
        copy.Incidents.RestoreTotals(Incidents.VesselsLost, Incidents.CrewDeaths);
        // Boarding candidates are UI-owned action tokens and can retain a
        // part row, pod reference, or vessel index. They are only carried over
        // when the copy keeps the same active vessel.
        copy.EvaBoardCandidate = activeCopied ? EvaBoardCandidate : null;
        copy.EvaBoardBlocked = activeCopied ? EvaBoardBlocked : null;
        copy.RockGrabCandidate = activeCopied ? RockGrabCandidate : null;
        foreach (var kv in RailsHazardAlerts)
            copy.RailsHazardAlerts.Add(kv.Key, kv.Value);
        copy.ClearDebrisPlannedCount = ClearDebrisPlannedCount;
        copy.ClearDebrisRemovedCount = ClearDebrisRemovedCount;
        // The remembered active vessel is remapped by id to the copy's own object. A whole-world
        // copy whose list no longer holds that vessel keeps a private clone instead of a null.
        if (_lastResolvedActive != null && activeCopied)
        {
            copy._lastResolvedActive = copy.ById(_lastResolvedActive.Id);
            copy._stickyFromFocus = _stickyFromFocus;
            if (vesselIds == null && copy._lastResolvedActive == null)
                copy._lastResolvedActive = CloneVessel(_lastResolvedActive, preserveTickState: true, copy.SolarSystem);
        }
        // Indexes copy.RopePairs by position. This relies on CopyScalarStateTo having just rebuilt
        // that list from RopePairs in the same order. FilterSimulationSubset runs afterwards, so
        // the indices still match here.
        for (var i = 0; i < RopePairs.Count; i++)
        {
            var source = RopePairs[i];
            var destinationPair = copy.RopePairs[i];
            // Keep the runtime readouts and winch power on the copied pairs.
            destinationPair.TensionNewtons = source.TensionNewtons;
            destinationPair.MotorDrawKw = source.MotorDrawKw;
            destinationPair.CableSpeedMetresPerSecond = source.CableSpeedMetresPerSecond;
            destinationPair.WinchStatus = source.WinchStatus;
            destinationPair.WinchPowerFraction = source.WinchPowerFraction;
        }
        if (vesselIds != null) FilterSimulationSubset(copy, vesselIds);
        return copy;
    }

    /// <summary>
    /// Scans seated crew in every part and the EVA astronaut of each copied vessel. Crew with no
    /// owner in this world are left without an entry in the copy.
    /// </summary>
    private void CopySubsetCrewOwners(WorldState copy)
    {
        // Keep living crew attributable to the bounded frame. Missing owners
        // are intentionally absent and therefore not charged to the host world.
        foreach (var vessel in copy._vessels)
        {
            foreach (var (_, crew) in vessel.State.CrewByPart)
                for (var crewIndex = 0; crewIndex < crew.Count; crewIndex++)
                    if (CrewOwners.TryGetValue(crew[crewIndex].Id, out var ownerId))
                        copy.CrewOwners[crew[crewIndex].Id] = ownerId;

            if (vessel.State.Astronaut is { } eva
                && CrewOwners.TryGetValue(eva.CrewMemberId, out var evaOwnerId))
                copy.CrewOwners[eva.CrewMemberId] = evaOwnerId;
        }
    }

    /// <summary>
    /// Reapply a mutable simulation checkpoint without replacing the world's
    /// continuing catalog. The existing body catalog is reused.
    /// </summary>
    internal void RestoreSimulationStateFrom(WorldState snapshot)
    {
        // The snapshot must be a different object using the very same SolarSystem instance.
        // Passing that system also makes the core copy check the snapshot's vessel bindings.
        if (ReferenceEquals(this, snapshot) ||
            !ReferenceEquals(SolarSystem, snapshot.SolarSystem))
            throw new InvalidOperationException(
                "In-place recovery requires an independent snapshot in the same environment.");
        // The snapshot is the source and this world is the destination, so the snapshot itself is
        // left unchanged.
        snapshot.CopySimulationStateCore(SolarSystem, vesselIds: null, destination: this);
    }

    /// <summary>Refill a recycled per-tick checkpoint, reusing its vessels where possible.</summary>
    internal void RefillSimulationCheckpoint(WorldState checkpoint,
        RewindFrameScratch scratch)
    {
        // Same guard as RestoreSimulationStateFrom, but here this world is the source and
        // checkpoint the destination.
        if (ReferenceEquals(this, checkpoint) ||
            !ReferenceEquals(SolarSystem, checkpoint.SolarSystem))
            throw new InvalidOperationException(
                "A recycled checkpoint must be an independent copy in the same environment.");
        CopySimulationStateCore(
            system: null, vesselIds: null, destination: checkpoint, activeVesselId: null,
            withSurvey: true, recycle: scratch);
        // These are UI/world identity rather than a rewound checkpoint.
        checkpoint.SurveyFromHost = SurveyFromHost;
    }

    /// <summary>
    /// Matches the checkpoint's previous vessels to the current ones by id. For example, if the
    /// checkpoint held A, B, C and the world now holds A, C, D, then A and C are refilled in place
    /// and D gets a pooled or newly cloned state. B's state goes into the pool only after the loop,
    /// so D cannot take it in this same call.
    /// </summary>
    private List<Vessel> RecycleCheckpointVessels(WorldState checkpoint,
        RewindFrameScratch scratch)
    {
        var unused = scratch.ById;
        unused.Clear();
        var previous = checkpoint._vessels;
        for (var i = 0; i < previous.Count; i++)
            unused.TryAdd(previous[i].Id, previous[i]);
        var vessels = scratch.Order;
        vessels.Clear();
        for (var i = 0; i < _vessels.Count; i++)
        {
            var source = _vessels[i];
            // Remove also marks the target as taken, so whatever is left in unused afterwards is
            // stale.
            if (unused.Remove(source.Id, out var target))
            {
                // RK4 scratch and external controller identity are reusable, not data.
                FillVesselState(target.State, source.State,
                    preserveTickState: true, recycled: true);
                // These are read before RecycleAsCloneOf so the existing rails, autopilot and
                // input objects can be handed back to FillVesselClone for reuse.
                var sample = target.Rails;
                var automation = target.Autopilot;
                var input = target.AutopilotInput;
                target.RecycleAsCloneOf(source);
                FillVesselClone(target, source, preserveTickState: true,
                    system: null, reusableRails: sample, pilotCopies: scratch,
                    reusableAutomation: automation, reusableInput: input);
                vessels.Add(target);
                continue;
            }
            // A physical step can create a new child id or split a stage. Reuse a
            // spare state from the scratch pool when one is available.
            VesselState state;
            if (scratch.SpareStates.Count > 0)
            {
                state = scratch.SpareStates.Pop();
                FillVesselState(state, source.State,
                    preserveTickState: true, recycled: true);
            }
            else state = CloneVesselState(source.State, preserveTickState: true);
            var created = new Vessel(source, state);
            FillVesselClone(created, source, preserveTickState: true,
                system: null, reusableRails: null, pilotCopies: scratch);
            vessels.Add(created);
        }
        foreach (var (_, stale) in unused)
            if (scratch.SpareStates.Count < 64) scratch.SpareStates.Push(stale.State);
        unused.Clear();
        return vessels;
    }

    /// <summary>
    /// Strips every reference to a vessel outside the set: fuel transfers, rope pairs with either
    /// end missing, contact-sound partners, vessel-anchored grabbers, the nav target and hazard
    /// alerts. Rock-cell entries are dropped for bodies that no copied vessel orbits.
    /// </summary>
    private static void FilterSimulationSubset(WorldState copy, IReadOnlySet<string> vesselIds)
    {
        if (copy.FuelTransfer is { } transfer && !vesselIds.Contains(transfer.VesselId))
            copy.FuelTransfer = null;
        copy.BackgroundFuelTransfers.RemoveAll(transfer => !vesselIds.Contains(transfer.VesselId));
        copy.RopePairs.RemoveAll(pair =>
            !vesselIds.Contains(pair.VesselIdA) || !vesselIds.Contains(pair.VesselIdB));
        foreach (var vessel in copy.Vessels)
        {
            vessel.ContactSoundPartners.RemoveWhere(id => !vesselIds.Contains(id));
            vessel.PreviousContactSoundPartners.RemoveWhere(id => !vesselIds.Contains(id));
            // Ids are gathered first and removed after the loop, since removing from a dictionary
            // while enumerating it throws.
            List<string> deadTethers = null;
            foreach (var (id, anchor) in vessel.State.GrabberAnchors)
                if (anchor.Kind == GrabberAnchorKind.Vessel
                    && anchor.TargetVesselId is { } targetId
                    && !vesselIds.Contains(targetId))
                    (deadTethers ??= []).Add(id);
            if (deadTethers != null)
                foreach (var id in deadTethers)
                    vessel.State.GrabberAnchors.Remove(id);
        }
        if (copy.NavTargetVesselId is { } target && !vesselIds.Contains(target))
            copy.NavTargetVesselId = null;
        List<string> deadAlerts = null;
        foreach (var id in copy.RailsHazardAlerts.Keys)
            if (!vesselIds.Contains(id)) (deadAlerts ??= []).Add(id);
        if (deadAlerts != null)
            foreach (var id in deadAlerts) copy.RailsHazardAlerts.Remove(id);
        List<string> deadCells = null;
        // Cells are keyed by body id and kept only while some copied vessel has that body as its
        // primary body.
        foreach (var bodyId in copy.CollectedRockCells.Keys)
            if (!AnyVesselAt(copy, bodyId)) (deadCells ??= []).Add(bodyId);
        if (deadCells != null)
            foreach (var bodyId in deadCells) copy.CollectedRockCells.Remove(bodyId);
    }

    /// <summary>
    /// Linear scan over the world's vessels comparing primary body ids.
    /// </summary>
    private static bool AnyVesselAt(WorldState world, string bodyId)
    {
        foreach (var vessel in world._vessels)
            if (vessel.PrimaryBody.Id == bodyId) return true;
        return false;
    }

    /// <summary>Restores the world from a value-copied snapshot.</summary>
    public void RestoreFrom(WorldState snapshot, bool keepMissionLatches = false)
        => RestoreFromCore(snapshot, keepMissionLatches, preserveVesselTickState: false);

    /// <summary>
    /// Restores from a snapshot without a shared destination: vessels are cloned, not adopted, so
    /// the snapshot can be restored from again.
    /// </summary>
    private void RestoreFromCore(WorldState snapshot, bool keepMissionLatches, bool preserveVesselTickState)
    {
        if (CanonicalBodies != null || snapshot.CanonicalBodies != null)
            throw new InvalidOperationException("Canonical worlds require encounter checkpoint restoration.");
        CancelClearDebris();
        // A snapshot in a program, training or assignment counts as a career start. It ignores
        // keepMissionLatches and replaces progression outright instead of merging it.
        var careerStart = snapshot.Progression.Program != null
            || snapshot.Progression.IsTraining
            || snapshot.Progression.IsAssignment;
        if (careerStart) keepMissionLatches = false;
        ContentMods = snapshot.ContentMods;
        // Compared by reference before the assignment, so LoadedSystemChanged fires only when a
        // different system object is loaded.
        var systemChanged = !ReferenceEquals(SolarSystem, snapshot.SolarSystem);
        SolarSystem = snapshot.SolarSystem;
        _vessels.Clear();
        _vesselSet.Clear();
        _lastResolvedActive = null;
        foreach (var v in snapshot.Vessels)
            AddVessel(CloneVessel(v, preserveVesselTickState));
        SpawnIds = snapshot.SpawnIds?.Copy();
        ActiveVesselId = snapshot.ActiveVesselId;
        GravityModel = snapshot.GravityModel;
        GravityModelInitialized = snapshot.GravityModelInitialized;
        // Restore mutable catalog state into the owned world catalog.
        Bodies.CopyStateFrom(snapshot.Bodies);
        SimTime = snapshot.SimTime;
        EpochSimTime = snapshot.EpochSimTime;
        SystemClockEpoch = snapshot.SystemClockEpoch;
        // Runs after SimTime, EpochSimTime and SystemClockEpoch are set, so the clock binds to the
        // restored values.
        BindSystemClock();
        ClockShiftTotal = snapshot.ClockShiftTotal;
        TimeScale = snapshot.TimeScale;
        OrbitTapWarpTargetEvalTime = snapshot.OrbitTapWarpTargetEvalTime;
        OrbitTapWarpTargetPrimaryRel = snapshot.OrbitTapWarpTargetPrimaryRel;
        OrbitTapWarpTargetPrimaryId = snapshot.OrbitTapWarpTargetPrimaryId;
        FuelTransfer = CloneFuelTransfer(snapshot.FuelTransfer);
        CloneBackgroundTransfersInto(BackgroundFuelTransfers, snapshot.BackgroundFuelTransfers);
        // Keep the current gravity-assist preference rather than rewinding it
        // with the rest of the navigation state.
        var keepGravityAssists = Navigation.GravityAssistsEnabled;
        Navigation.CopyFrom(snapshot.Navigation, null);
        Navigation.GravityAssistsEnabled = keepGravityAssists;
        // With keepMissionLatches the current completed steps stay and the snapshot's are added;
        // otherwise only the snapshot's remain.
        if (!keepMissionLatches) FlightGuidanceCompletedStepIds.Clear();
        FlightGuidanceCompletedStepIds.UnionWith(snapshot.FlightGuidanceCompletedStepIds);
        Galaxy = snapshot.Galaxy.Snapshot();
        var restored = new Dictionary<string, Missions.MissionState>();
        // The kept entries are this world's own state objects, not clones. For example, if M1 has
        // ever completed here and the snapshot holds M2 and M3, the result is clones of M2 and M3
        // plus the current M1. With keepMissionLatches, a current M2 that has progress also
        // replaces the snapshot's M2.
        if (!careerStart)
        {
            // Completion latches describe the player's career, not its vehicle
            // checkpoint, so rewinds keep every mission that has ever completed,
            // and, when asked to, every mission with progress.
            foreach (var (id, state) in MissionStates)
                if (state.HasEverCompleted
                    || keepMissionLatches && HasMissionProgress(state))
                    restored[id] = state;
        }
        var merged = new Dictionary<string, Missions.MissionState>(
            CloneMissionStates(snapshot.MissionStates));
        // Restore the narrow Career completion latches. Pending/running live
        // requirements still come only from the checkpoint.
        foreach (var (id, state) in restored) merged[id] = state;
        MissionStates = merged;
        if (careerStart)
            Progression.CopyFrom(snapshot.Progression);
        else
        {
            // Unlocks and attempt salaries are durable player results.
            Progression.Mode = snapshot.Progression.Mode;
            Progression.VehicleBalance = snapshot.Progression.VehicleBalance;
            Progression.MergeMonotonicFrom(snapshot.Progression);
        }
        ActiveScript = snapshot.ActiveScript?.Snapshot();
        RopePairs.Clear();
        foreach (var pair in snapshot.RopePairs)
            RopePairs.Add(CloneRopePair(pair));
        DockSuppressionUntil.Clear();
        foreach (var (key, until) in snapshot.DockSuppressionUntil)
            DockSuppressionUntil[key] = until;
        VesselCollisionSuppressionUntil.Clear();
        foreach (var (key, until) in snapshot.VesselCollisionSuppressionUntil)
            VesselCollisionSuppressionUntil[key] = until;
        VesselContactPartExclusions.Clear();
        foreach (var (key, ids) in snapshot.VesselContactPartExclusions)
            VesselContactPartExclusions[key] = [..ids];
        CopyPermanentStateFrom(snapshot);
        // Runs after CopyPermanentStateFrom, so the cheat flags just copied from the snapshot are
        // subject to the career restrictions.
        EnforceCareerCheatRestrictions();
        // Interaction candidates are action tokens and must not be
        // reused across a rewind.
        EvaBoardCandidate = null;
        EvaBoardBlocked = null;
        RockGrabCandidate = null;
        // Incident entries are replaced using the snapshot's EvalTime, whereas CopyScalarStateTo
        // passes positive infinity.
        Incidents.ReplaceFrom(snapshot.Incidents.Entries, snapshot.EvalTime);
        Incidents.RestoreTotals(snapshot.Incidents.VesselsLost, snapshot.Incidents.CrewDeaths);
        RailsHazardAlerts.Clear();
        ClearEvents();
        // Listeners are told when the restore switched to another loaded system.
        if (systemChanged) LoadedSystemChanged?.Invoke();
    }

    /// <summary>
    /// Reapply an authoritative host checkpoint on a replica.
    /// </summary>
    internal void RestoreReplicaFrom(WorldState snapshot)
    {
        // The host's terrain state is written into this replica's own system
        // before the copied checkpoint is restored.
        var copy = snapshot.CopySimulationState(SolarSystem);
        snapshot.SolarSystem.CaptureTerrainState().RestoreInto(SolarSystem);
        // CanonicalBodies is cleared on both sides so the canonical-world guard in RestoreFromCore
        // passes. If the restore throws, only the replica's own value is put back; on success the
        // copy's value is installed.
        var replicaCanonical = CanonicalBodies;
        var snapshotCanonical = copy.CanonicalBodies;
        CanonicalBodies = null;
        copy.CanonicalBodies = null;
        try
        {
            RestoreFromCore(copy, keepMissionLatches: false, preserveVesselTickState: true);
        }
        catch
        {
            CanonicalBodies = replicaCanonical;
            throw;
        }
        CanonicalBodies = snapshotCanonical;
        // Mission and progression state follow the host.
        MissionStates = CloneMissionStates(snapshot.MissionStates);
        Progression.CopyFrom(snapshot.Progression);
        // Shared services and globals remain host-owned.
        SharedWorld = snapshot.SharedWorld;
        SharedRules.CopyFrom(snapshot.SharedRules);
        // The resolved ownership diff supersedes every stale local claim.
        PartOwners.Clear();
        foreach (var kv in snapshot.PartOwners) PartOwners.Add(kv.Key, kv.Value);
        CrewOwners.Clear();
        foreach (var kv in snapshot.CrewOwners) CrewOwners.Add(kv.Key, kv.Value);
        PlayerNames.Clear();
        foreach (var kv in snapshot.PlayerNames) PlayerNames.Add(kv.Key, kv.Value);
        AscentHoldDirection = snapshot.AscentHoldDirection;
        ScenarioDiscoveryMissionId = snapshot.ScenarioDiscoveryMissionId;
        ScenarioDiscoverySourceBodyId = snapshot.ScenarioDiscoverySourceBodyId;
        ScenarioDiscoveryBodyIds = snapshot.ScenarioDiscoveryBodyIds;
        // Prediction targets are UI resolved against local world state; each
        // replica side recomputes them from its restored vessel/body state.
        Navigation.Workspace = null;
        DockingWork = null;
    }

    /// <summary>
    /// Resets every debris-cleanup field; a cursor of -1 means no removal is under way.
    /// </summary>
    private void CancelClearDebris()
    {
        ClearDebrisInProgress = false;
        ClearDebrisPlannedCount = 0;
        ClearDebrisRemovedCount = 0;
        _clearDebrisPending.Clear();
        _clearDebrisCursor = -1;
        _clearDebrisActive = null;
    }

    // All permanent state carried across a rewind/restart: recovered crafts,
    // colony stocks, cheats, flags, rocks and the survey.
    private void CopyPermanentStateFrom(WorldState source, bool withSurvey = true)
    {
        // Called on the receiving world with the source passed in, so every field here flows from
        // source into this world.
        CopyRecoveredCraftsFrom(source);
        ColonyStocks.RestoreFrom(source.ColonyStocks);
        Structures = source.Structures;
        InfiniteFuel = source.InfiniteFuel;
        IndestructibleParts = source.IndestructibleParts;
        InfiniteOxygen = source.InfiniteOxygen;
        NoGravity = source.NoGravity;
        NoHeatDamage = source.NoHeatDamage;
        NoScorchMarks = source.NoScorchMarks;
        FreeEvaParts = source.FreeEvaParts;
        UnlimitedResources = source.UnlimitedResources;
        RevealDeposits = source.RevealDeposits;
        ProbesAlwaysConnected = source.ProbesAlwaysConnected;
        CopyPlayerCheatsFrom(source);
        _colonySharing = source._colonySharing;
        DebrisMode = source.DebrisMode;
        DebrisKeepFraction = source.DebrisKeepFraction;
        DebugWeights = source.DebugWeights;
        DebugColliders = source.DebugColliders;
        DebugWindward = source.DebugWindward;
        // Flags and rocks are cleared and refilled rather than reassigned, so these collections
        // stay separate from the source's.
        PlantedFlags.Clear();
        foreach (var f in source.PlantedFlags) PlantedFlags.Add(f);
        NextCrewOrdinal = source.NextCrewOrdinal;
        CopySetMap(LandedBodyIdsByCrewId, source.LandedBodyIdsByCrewId);
        NextFlagOrdinal = source.NextFlagOrdinal;
        NextLaunchOrdinal = source.NextLaunchOrdinal;
        CopySetMap(CollectedRockCells, source.CollectedRockCells);
        DroppedRocks.Clear();
        ThrownRocks.Clear();
        foreach (var rock in source.DroppedRocks) DroppedRocks.Add(rock);
        foreach (var rock in source.ThrownRocks) ThrownRocks.Add(rock);
        NextRockOrdinal = source.NextRockOrdinal;
        // Subset copies made with withSurvey false get an empty survey rather than keeping the
        // destination's old one.
        if (withSurvey)
            Survey.CopyFrom(source.Survey);
        else
            Survey.Clear();
    }

    /// <summary>
    /// Writes this world's shared state into copy. Fields that hold body references are retargeted
    /// when copy uses a different SolarSystem object.
    /// </summary>
    private void CopyScalarStateTo(
        WorldState copy,
        bool preserveContinuation = false,
        bool withSurvey = true,
        RewindFrameScratch pilotCopies = null)
    {
        copy.SpawnIds = SpawnIds?.Copy();
        copy.ContentMods = ContentMods;
        copy.CanonicalBodies = CanonicalBodies;
        copy.GravityModel = GravityModel;
        copy.GravityModelInitialized = GravityModelInitialized;
        // Simulation copies use the catalog's checkpoint copy; snapshots use the full state copy.
        if (preserveContinuation)
            copy.Bodies.CopyCheckpointStateFrom(Bodies);
        else
            copy.Bodies.CopyStateFrom(Bodies);
        // Checkpoint restoration lands in the destination canonical catalog;
        // navigation must then follow that destination, not the source.
        if (!ReferenceEquals(SolarSystem, copy.SolarSystem))
            copy.Bodies.RebindSystem(copy.SolarSystem);
        copy.SimTime = SimTime;
        copy.HomeBodyId = HomeBodyId;
        copy.EpochSimTime = EpochSimTime;
        copy.SystemClockEpoch = SystemClockEpoch;
        // Called after both epoch fields are written so the copy's clock matches the source.
        copy.BindSystemClock();
        copy.ClockShiftTotal = ClockShiftTotal;
        copy.TimeScale = TimeScale;
        copy.OrbitTapWarpTargetEvalTime = OrbitTapWarpTargetEvalTime;
        copy.OrbitTapWarpTargetPrimaryRel = OrbitTapWarpTargetPrimaryRel;
        copy.OrbitTapWarpTargetPrimaryId = OrbitTapWarpTargetPrimaryId;
        copy.FuelTransfer = CloneFuelTransfer(FuelTransfer);
        CloneBackgroundTransfersInto(copy.BackgroundFuelTransfers, BackgroundFuelTransfers);
        // A null system argument means the navigation state keeps pointing at the shared system.
        copy.Navigation.CopyFrom(Navigation,
            ReferenceEquals(SolarSystem, copy.SolarSystem)
                ? null : copy.SolarSystem);
        copy.FlightGuidanceCompletedStepIds.Clear();
        copy.FlightGuidanceCompletedStepIds.UnionWith(FlightGuidanceCompletedStepIds);
        copy.Galaxy = Galaxy.Snapshot();
        copy.MissionStates = CloneMissionStates(MissionStates);
        copy.Progression.CopyFrom(Progression);
        // The scratch lets automation copies be reused on recycled checkpoints; it is null for
        // fresh copies.
        copy.ActiveScript = SnapshotAutomation(ActiveScript, pilotCopies);
        copy.RopePairs.Clear();
        foreach (var pair in RopePairs)
            copy.RopePairs.Add(CloneRopePair(pair));
        copy.DockSuppressionUntil.Clear();
        foreach (var (key, until) in DockSuppressionUntil)
            copy.DockSuppressionUntil[key] = until;
        copy.VesselCollisionSuppressionUntil.Clear();
        foreach (var (key, until) in VesselCollisionSuppressionUntil)
            copy.VesselCollisionSuppressionUntil[key] = until;
        CopySetMap(copy.VesselContactPartExclusions, VesselContactPartExclusions);
        copy.CopyPermanentStateFrom(this, withSurvey);
        copy.ContentStructures = ContentStructures;
        copy.ImpactsAwaitAuthority = ImpactsAwaitAuthority;
        // Event latches rewind with the checkpoint. A fresh copy keeps
        // every live incident.
        copy.Incidents.ReplaceFrom(Incidents.Entries, double.PositiveInfinity);
        copy.Incidents.RestoreTotals(Incidents.VesselsLost, Incidents.CrewDeaths);
    }
}
