/*
 * Runs a multi-pilot encounter over one shared Simulator in fixed ticks, and handles its
 * checkpoints, copies and terrain history. Pilots are kept in ordinal Id order, and each holds an
 * Input, a Planner and optionally an automation. Step checks that the encounter is idle and that
 * the next tick is valid, then runs StepCore. StepCore applies queued actions, gating, automation
 * ticks, per-pilot input and interaction edges, then physics, then post-physics docking and split
 * reassignment and planner updates. The _stepping and _faulted flags, the terrain driver and a
 * pending PreparedMembership all gate the mutating entry points. A membership change follows
 * PrepareMembership, Install, ValidatePublication and Commit, and Dispose rolls back any
 * transaction that was installed but not committed.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;

namespace GarleZa.Core.Sim;

/// <summary>Advances an active encounter in fixed steps.</summary>
public sealed class EncounterSimulator
{
    /// <summary>
    /// One tick is 1/60 s, about 0.016667 s; the same value feeds physics, SAS hold and rest
    /// resolution, so all three advance together.
    /// </summary>
    public const double StepSeconds = 1.0 / 60.0;
    /// <summary>
    /// Enforced by checkpoint validation, by ValidateNextTick and by MembershipView, so every pilot
    /// list this class accepts stays within this bound.
    /// </summary>
    internal const int MaximumPilots = 33;
    /// <summary>
    /// Not readonly: the whole-state restore path and terrain resynchronization swap in a different
    /// Simulator, so State and TimeWarp must always be read through this field.
    /// </summary>
    Simulator _simulator;
    /// <summary>
    /// True only while Step is running; RequireIdle rejects every other mutating call during that
    /// window.
    /// </summary>
    bool _stepping;
    /// <summary>
    /// Set when a tick throws or the terrain driver reports a failure; only RestoreCheckpointCore,
    /// which calls RequireIdle with allowFaulted, clears it.
    /// </summary>
    bool _faulted;
    /// <summary>
    /// Kept sorted by ordinal Id after every add or replacement, because ValidateCheckpointPilots
    /// requires strictly increasing Ids and split assignments are matched to pilots by index.
    /// </summary>
    readonly List<EncounterPilot> _pilots = new();
    /// <summary>
    /// A live read-only wrapper over _pilots, so callers see restores and membership installs
    /// without fetching the list again.
    /// </summary>
    readonly ReadOnlyCollection<EncounterPilot> _pilotView;
    /// <summary>
    /// Scratch list rebuilt by BuildControls and handed to the simulator as a span over its backing
    /// array, so it must not be changed while that span is in use.
    /// </summary>
    readonly List<VesselControl> _controls = new();
    /// <summary>
    /// Collected during each StepCore so that automation messages are delivered only after every
    /// running script has ticked.
    /// </summary>
    readonly List<IPilotFlightAutomation> _automations = new();
    /// <summary>
    /// Bound to AdvanceTransfers once, at construction, and passed to the physics call on every
    /// tick.
    /// </summary>
    readonly Action<double> _advanceTransfers;
    /// <summary>
    /// Null unless recording was enabled; while set, each Step begins a recording and captures the
    /// terrain changes it made.
    /// </summary>
    TerrainMutationRecorder? _terrainRecorder;
    /// <summary>
    /// Holds the changes from the last successful tick; emptied at the start of each Step and on
    /// every restore, bind or resynchronize.
    /// </summary>
    TerrainBodyChange[] _terrainChanges = Array.Empty<TerrainBodyChange>();
    /// <summary>
    /// The first warp change noted since the last TakeWarpChangedByStep; later changes only keep
    /// the flag raised.
    /// </summary>
    WarpChange _warpChange;
    /// <summary>
    /// A capture-only copy shares terrain with its source: its constructor skips DetachTerrain, and
    /// it can neither step nor prepare membership.
    /// </summary>
    readonly bool _captureOnly;
    /// <summary>
    /// Reusable buffers for SplitControlPolicy.Assign; the assignment array is replaced only when
    /// it is shorter than the pilot count.
    /// </summary>
    readonly List<SplitControlPolicy.Claimant> _splitClaimants = new();
    SplitControlPolicy.Assignment[] _splitAssignments = Array.Empty<SplitControlPolicy.Assignment>();
    /// <summary>
    /// While set, Step, RestoreCheckpoint and terrain resynchronization refuse to run until the
    /// transaction commits or is disposed.
    /// </summary>
    PreparedMembership? _preparedMembership;
    /// <summary>
    /// When bound, ordinary Step is refused and ticks must go through StepCanonicalTerrain with
    /// this same driver instance.
    /// </summary>
    EncounterTerrainTimeline? _terrainDriver;
    /// <summary>
    /// Raised only for the duration of StepCanonicalTerrain, so RequireTerrainAdvance can tell a
    /// coordinated tick from a direct call.
    /// </summary>
    bool _terrainAdvancing;
    /// <summary>
    /// Handed to the recorder's Begin so terrain state can be captured before the tick mutates it;
    /// cleared when the coordinated tick ends.
    /// </summary>
    EncounterTerrainRollback? _terrainRollback;

    /// <summary>True when any pilot's controller currently flies this craft.</summary>
    internal bool HasRunningAutomation(string vesselId)
    {
        // Matches a controlling pilot on this vessel whose automation exists and is not Completed;
        // a passenger's automation never counts.
        for (int i = 0; i < _pilots.Count; i++)
        {
            if (_pilots[i].HasControl && _pilots[i].VesselId == vesselId
                && _pilots[i].Automation is { Completed: false })
                return true;
        }
        return false;
    }

    /// <summary>True when an autonomous pilot owns control of this craft.</summary>
    internal bool HasAutonomousController(string vesselId)
    {
        // Ignores autonomous pilots that have lost control, so a craft whose autonomous hand was
        // revoked reports false.
        for (int i = 0; i < _pilots.Count; i++)
        {
            if (_pilots[i].IsAutonomous && _pilots[i].HasControl
                && _pilots[i].VesselId == vesselId)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Releases a departing player's pilot. A controlled local craft with a
    /// running program is handed to an autonomous controller; otherwise the
    /// pilot leaves the encounter.
    /// </summary>
    internal void ReleasePilot(string id)
    {
        // Released only between ticks; an autonomous pilot with the same Id is skipped, so this
        // never removes an autonomous controller.
        RequireIdle();
        for (int i = 0; i < _pilots.Count; i++)
        {
            EncounterPilot pilot = _pilots[i];
            if (pilot.Id != id || pilot.IsAutonomous)
                continue;
            // The pilot simply leaves when it has no control, when its automation is absent or
            // Completed, or when its vessel is absent or Remote.
            if (!pilot.HasControl || pilot.Automation is not { Completed: false }
                || State.ById(pilot.VesselId) is not { Remote: false })
            {
                RemovePilot(id);
                return;
            }
            // The autonomous Id comes from the world's SpawnIds with the "auto-" prefix; without
            // SpawnIds the handoff throws instead of inventing an identity.
            string? autonomousId = State.SpawnIds?.Next("auto-")
                ?? throw new InvalidOperationException(
                    "Autonomous handoff requires an encounter identity scope.");
            // The autonomous replacement takes this pilot's slot; ReplaceController then re-sorts,
            // because the new Id can order differently.
            ReplaceController(i, autonomousId, isAutonomous: true);
            return;
        }
    }

    /// <summary>
    /// Builds a successor from the original pilot under a new Id and with control, then writes a
    /// fresh ControlInput's defaults into its Input so no held keys or edges carry over. It clears
    /// the original's planner, and re-sorts the list so the ordinal Id order survives the rename.
    /// </summary>
    EncounterPilot ReplaceController(int index, string id, bool isAutonomous)
    {
        EncounterPilot original = _pilots[index];
        EncounterPilot replacement = new(
            original, State, State, id, isAutonomous) { HasControl = true };
        new ControlInput().CopyTo(replacement.Input);
        original.Planner.Clear();
        _pilots[index] = replacement;
        _pilots.Sort(static (a, b) => string.CompareOrdinal(a.Id, b.Id));
        return replacement;
    }

    /// <summary>
    /// Borrows the shared simulator as an immutable encounter boundary. The
    /// caller must restore an encounter checkpoint before using this encounter
    /// again; this temporary view is only for offline evidence.
    /// </summary>
    internal Simulator CheckpointSimulator()
    {
        // Validates pilots and automation but copies nothing; any tick run on the returned
        // simulator changes this encounter's state directly.
        RequireIdle();
        ValidateCheckpointPilots(_pilots);
        ValidateAutomation();
        return _simulator;
    }

    /// <summary>Wraps an already restored simulator without copying it again.</summary>
    internal static EncounterSimulator RestoreStateCheckpoint(
        Simulator simulator, IReadOnlyList<EncounterPilot> pilots, ulong tick)
        => new(simulator, pilots, tick);

    /// <summary>
    /// Used for already-restored state: it validates the pilots first and does not call
    /// DetachTerrain, unlike the public constructor chain.
    /// </summary>
    EncounterSimulator(
        Simulator simulator,
        IReadOnlyList<EncounterPilot> pilots,
        ulong tick)
    {
        ValidateCheckpointPilots(pilots);
        _simulator = simulator;
        _pilotView = _pilots.AsReadOnly();
        _advanceTransfers = AdvanceTransfers;
        _pilots.AddRange(pilots);
        Tick = tick;
        ValidateAutomation();
    }

    /// <summary>
    /// Throws on more than MaximumPilots entries, a blank Id or VesselId, or Ids that are not
    /// strictly increasing by ordinal comparison. For example, "a","b" passes, while "b","a" or
    /// "a","a" fails, so order and uniqueness are checked in one pass. The inner loop also rejects
    /// two pilots that share one Input instance, or two controlling pilots on the same vessel.
    /// </summary>
    static void ValidateCheckpointPilots(IReadOnlyList<EncounterPilot> pilots)
    {
        if (pilots.Count > MaximumPilots)
            throw new ArgumentException("Encounter checkpoint pilot limit exceeded.");
        for (int i = 0; i < pilots.Count; i++)
        {
            EncounterPilot pilot = pilots[i];
            if (string.IsNullOrWhiteSpace(pilot.Id)
                || string.IsNullOrWhiteSpace(pilot.VesselId)
                || (i > 0 && string.CompareOrdinal(pilots[i - 1].Id, pilot.Id) >= 0))
            {
                throw new ArgumentException(
                    "Checkpoint pilots require unique ordered identities.");
            }
            for (int j = 0; j < i; j++)
            {
                if (ReferenceEquals(pilot.Input, pilots[j].Input)
                    || (pilot.HasControl && pilots[j].HasControl
                        && pilot.VesselId == pilots[j].VesselId))
                    throw new ArgumentException(
                        "Checkpoint pilot controls must be independent.");
            }
        }
    }

    /// <summary>
    /// Read through the current simulator, so after a restore replaces _simulator this returns the
    /// new WorldState, and any reference kept from before is stale.
    /// </summary>
    public WorldState State => _simulator.State;
    internal TimeWarp TimeWarp => _simulator.TimeWarp;

    /// <summary>True when the latest tick automatically selected a lower warp.</summary>
    internal bool WarpChangedByStep { get; private set; }
    /// <summary>Host hook for shared, non-scriptable tick preparation.</summary>
    internal Action<WorldState>? BeforeStep { get; set; }
    /// <summary>Optional second gate enforcing split-dock control rules.</summary>
    internal Func<Vessel, EncounterPilot, bool>? MayControl { get; set; }

    /// <summary>
    /// Discards the change details and keeps only the flag, which it still clears.
    /// </summary>
    internal bool TakeWarpChangedByStep()
        => TakeWarpChangedByStep(out _);

    /// <summary>
    /// Reads and clears in one call: a second call returns false with a default change until
    /// another tick notes a new warp change.
    /// </summary>
    internal bool TakeWarpChangedByStep(out WarpChange change)
    {
        bool changed = WarpChangedByStep;
        change = _warpChange;
        WarpChangedByStep = false;
        _warpChange = default;
        return changed;
    }

    /// <summary>
    /// Only the first change between takes is recorded, with the prior index, the pilot, the vessel
    /// and the commanded index at this moment; later changes only set the flag again.
    /// </summary>
    void NoteWarpChange(int indexBefore, EncounterPilot? pilot, string? fromVesselId)
    {
        if (!WarpChangedByStep)
            _warpChange = new WarpChange(
                indexBefore,
                pilot?.Id,
                fromVesselId,
                _simulator.TimeWarp.CommandedIndex);
        WarpChangedByStep = true;
    }

    public IReadOnlyList<EncounterPilot> Pilots => _pilotView;
    public ulong Tick { get; private set; }
    internal ReadOnlySpan<TerrainBodyChange> TerrainChanges => _terrainChanges;

    /// <summary>
    /// Only one recorder may exist; it watches the current SolarSystem, so a restore that swaps the
    /// simulator must create a new one.
    /// </summary>
    internal void EnableTerrainRecording()
    {
        RequireIdle();
        if (_terrainRecorder is not null)
            throw new InvalidOperationException("Encounter terrain recording is already enabled.");
        _terrainRecorder = new TerrainMutationRecorder(State.SolarSystem);
    }

    /// <summary>
    /// Refused while a canonical terrain driver is bound, since that driver's ticks depend on the
    /// recorder; otherwise any recorder is disposed and exported changes are emptied.
    /// </summary>
    internal void DisableTerrainRecording()
    {
        RequireIdle();
        if (_terrainDriver is not null)
            throw new InvalidOperationException(
                "Release the canonical terrain driver before disabling recording.");
        _terrainRecorder?.Dispose();
        _terrainRecorder = null;
        _terrainChanges = Array.Empty<TerrainBodyChange>();
    }

    /// <summary>
    /// Creates a fresh Simulator over the world, and the chained constructor detaches its terrain.
    /// </summary>
    public EncounterSimulator(WorldState world)
        : this(new Simulator(world)) { }

    internal EncounterSimulator(Simulator simulator)
        : this(simulator, false) { }

    /// <summary>
    /// Every non-capture encounter detaches the world's terrain on construction; capture-only
    /// copies keep sharing it with their source.
    /// </summary>
    EncounterSimulator(Simulator simulator, bool captureOnly)
    {
        ArgumentNullException.ThrowIfNull(simulator);
        _captureOnly = captureOnly;
        if (!captureOnly)
            simulator.State.DetachTerrain();
        _simulator = simulator;
        _pilotView = _pilots.AsReadOnly();
        _advanceTransfers = AdvanceTransfers;
    }

    /// <summary>
    /// A pilot is created with control of the vessel, a passenger without; both go through the same
    /// validation and sorting.
    /// </summary>
    public EncounterPilot AddPilot(string id, Vessel vessel, string? ownerKey = null)
        => AddPilot(id, vessel, true, ownerKey);

    public EncounterPilot AddPassenger(string id, Vessel vessel, string? ownerKey = null)
        => AddPilot(id, vessel, false, ownerKey);

    internal EncounterSimulator CopyGroup(
        IReadOnlySet<string> vesselIds, string? activeVesselId)
        => CopyGroup(vesselIds, activeVesselId, false);

    internal EncounterSimulator CaptureGroup(
        IReadOnlySet<string> vesselIds, string? activeVesselId)
        => CopyGroup(vesselIds, activeVesselId, true);

    /// <summary>
    /// The copy starts at the same Tick over a subset of vessels. Only pilots whose vessel exists
    /// in the copy and is not Remote are carried, each re-created without control and with a null
    /// id argument, and they keep the source's list order.
    /// </summary>
    EncounterSimulator CopyGroup(
        IReadOnlySet<string> vesselIds, string? activeVesselId, bool captureOnly)
    {
        ArgumentNullException.ThrowIfNull(vesselIds);
        RequireIdle();
        EncounterSimulator copy = new(
            _simulator.CopySubsetForEncounter(vesselIds, activeVesselId),
            captureOnly)
        {
            Tick = Tick,
        };
        for (int i = 0; i < _pilots.Count; i++)
        {
            EncounterPilot? pilot = _pilots[i];
            Vessel? vessel = copy.State.ById(pilot.VesselId);
            if (vessel is { Remote: false })
                copy._pilots.Add(new EncounterPilot(
                    pilot, State, copy.State, id: null) { HasControl = false });
        }
        return copy;
    }

    /// <summary>
    /// Resets the simulator's derived state after outside edits, then re-runs split reassignment so
    /// pilots follow any hulls those edits separated.
    /// </summary>
    internal void ResetAfterExternalMutation()
    {
        RequireIdle();
        _simulator.ResetAfterRewind();
        ReassignPilotsAfterSplits();
    }

    internal void Wake(Vessel vessel)
    {
        RequireIdle();
        _simulator.SleepResolver.WakePublic(vessel);
    }

    /// <summary>
    /// The Id must be unused, and a controlling pilot cannot join a craft already held by a
    /// non-autonomous controlling pilot. If an autonomous pilot controls the craft, the newcomer
    /// replaces it in place rather than being added. Otherwise the new pilot adopts any free craft
    /// script, and the list is re-sorted by ordinal Id.
    /// </summary>
    EncounterPilot AddPilot(
        string id, Vessel vessel, bool hasControl, string? ownerKey)
    {
        RequireIdle();
        if (string.IsNullOrWhiteSpace(id) || !State.ContainsVessel(vessel))
            throw new ArgumentException(
                "A pilot needs an identifier and a vessel in this encounter.");
        for (int i = 0; i < _pilots.Count; i++)
        {
            if (_pilots[i].Id == id || (hasControl && _pilots[i].HasControl
                                && !_pilots[i].IsAutonomous
                                && _pilots[i].VesselId == vessel.Id))
                throw new ArgumentException(
                    "Pilot identifiers and initial vessel ownership must be unique.");
        }
        if (hasControl)
        {
            for (int i = 0; i < _pilots.Count; i++)
            {
                if (_pilots[i].IsAutonomous && _pilots[i].HasControl
                    && _pilots[i].VesselId == vessel.Id)
                {
                    // The replacement is built from the autonomous pilot, so the player takes over
                    // that controller's slot and state under the player's own Id.
                    EncounterPilot replacement = ReplaceController(
                        i, id, isAutonomous: false);
                    replacement.OwnerKey = ownerKey;
                    return replacement;
                }
            }
        }
        EncounterPilot pilot = new(State, id, vessel)
            { HasControl = hasControl, OwnerKey = ownerKey };
        if (hasControl)
            AdoptCraftAutomation(pilot, vessel);
        _pilots.Add(pilot);
        _pilots.Sort(static (a, b) => string.CompareOrdinal(a.Id, b.Id));
        return pilot;
    }

    /// <summary>
    /// When the craft already carries a script that belongs to no pilot's
    /// controller, the primary hand adopts it. Without this, a launch within
    /// range of an active script would silently run both that script and the
    /// player's own hold, the two competing for the same crank.
    /// </summary>
    void AdoptCraftAutomation(EncounterPilot pilot, Vessel vessel)
    {
        // Only a craft autopilot that implements IPilotFlightAutomation can be adopted; any other
        // autopilot is left as it is.
        if (vessel.Autopilot is not IPilotFlightAutomation shared)
            return;
        // A script already bound to a different vessel stays where it is.
        if (shared.VesselId is { } bound && bound != vessel.Id)
            return;
        // Each script has at most one owning pilot; ValidateAutomation throws if two pilots
        // reference the same runner.
        for (int i = 0; i < _pilots.Count; i++)
        {
            if (ReferenceEquals(_pilots[i].Automation, shared))
                return;
        }
        // The script, the pilot and the vessel's AutopilotInput all end up pointing at the pilot's
        // Input instance, so script output and player input are written into one place.
        shared.BindVessel(vessel.Id);
        shared.BindInput(pilot.Input);
        pilot.Automation = shared;
        vessel.AutopilotInput = pilot.Input;
    }

    /// <summary>
    /// Clears the departing pilot's planner before removal; returns false, changing nothing, when
    /// no pilot has this Id.
    /// </summary>
    public bool RemovePilot(string id)
    {
        RequireIdle();
        for (int i = 0; i < _pilots.Count; i++)
            if (_pilots[i].Id == id)
            {
                _pilots[i].Planner.Clear();
                _pilots.RemoveAt(i);
                return true;
            }
        return false;
    }

    /// <summary>
    /// Each pilot holds one pending action: an invalid action, an unknown pilot or an action
    /// already queued all return false. The queued action is applied and cleared at the start of
    /// the next tick's StepCore.
    /// </summary>
    public bool TryQueueAction(string pilotId, in PilotAction action)
    {
        RequireIdle();
        if (!action.IsValid) return false;
        foreach (EncounterPilot pilot in _pilots)
        {
            if (pilot.Id != pilotId) continue;
            if (pilot.PendingAction is not null) return false;
            pilot.PendingAction = action;
            return true;
        }
        return false;
    }

    public void Step()
    {
        // Every guard runs before _stepping is raised, so a refused tick leaves the encounter
        // unchanged and not faulted.
        RequireIdle();
        RequireNoPreparedMembership();
        RequireTerrainAdvance();
        // Also rebuilds the control list and validates the physics step before any state is
        // mutated.
        ValidateNextTick();
        _stepping = true;
        try
        {
            _terrainChanges = Array.Empty<TerrainBodyChange>();
            // The recorder starts before BeforeStep, so terrain edits made by that hook are
            // captured too.
            _terrainRecorder?.Begin(true, _terrainRollback?.CaptureBeforeMutation);
            BeforeStep?.Invoke(State);
            using (HostProfile.Measure("Enc.StepCore"))
                StepCore();
            if (_terrainRecorder is not null)
                _terrainChanges = _terrainRecorder.Capture();
        }
        catch
        {
            // Any exception cancels an active recording and marks the encounter faulted, so only a
            // checkpoint restore can resume it; the finally block still drops _stepping.
            if (_terrainRecorder is { IsActive: true })
                _terrainRecorder.Cancel();
            _faulted = true;
            throw;
        }
        finally
        {
            _stepping = false;
        }
    }

    internal void InstallBodyWindow(CanonicalBodyWindow window)
    {
        RequireIdle();
        State.InstallBodyWindow(window);
    }

    /// <summary>
    /// Capture-only copies never advance. Tick at ulong.MaxValue is refused because the closing
    /// Tick++ would wrap it to zero. The controls built here are the same set that physics checks
    /// for the step.
    /// </summary>
    internal void ValidateNextTick()
    {
        RequireIdle();
        if (_captureOnly)
            throw new InvalidOperationException(
                "A capture-only group shares its source's terrain and cannot advance.");
        if (Tick == ulong.MaxValue)
            throw new InvalidOperationException("Encounter tick exhausted.");
        if (_pilots.Count > MaximumPilots)
            throw new InvalidOperationException("Encounter exceeds its pilot limit.");
        BuildControls();
        _simulator.ValidateEncounterPhysicsStep(
            StepSeconds,
            CollectionsMarshal.AsSpan(_controls));
        ValidateAutomation();
    }

    /// <summary>
    /// Keeps terrain in the checkpoint, which is what RestoreCheckpoint requires.
    /// </summary>
    internal EncounterCheckpoint CaptureCheckpoint()
    {
        RequireIdle();
        ValidateAutomation();
        return new EncounterCheckpoint(
            _simulator,
            _pilots,
            Tick,
            TerrainRevision,
            TerrainHistoryIdentity,
            retainTerrain: true);
    }

    /// <summary>
    /// The public restore always replaces the simulator instance and requires a checkpoint that
    /// carries its terrain.
    /// </summary>
    internal void RestoreCheckpoint(EncounterCheckpoint checkpoint)
    {
        RequireNoPreparedMembership();
        ArgumentNullException.ThrowIfNull(checkpoint);
        if (!checkpoint.HasTerrain)
            throw new InvalidOperationException(
                "Transaction recovery requires its terrain rollback owner.");
        RestoreCheckpointCore(checkpoint);
    }

    /// <summary>
    /// Runs even when faulted. Planner workers are reset and pending simulator work is discarded
    /// before any pilot or simulator is swapped, and planner searches not carried into the restored
    /// pilots are released. The recorder is recreated after the swap so it watches the new
    /// State.SolarSystem. The method ends by clearing the fault and reactivating body ephemeris.
    /// </summary>
    void RestoreCheckpointCore(
        EncounterCheckpoint checkpoint, bool preserveSimulationIdentity = false)
    {
        RequireIdle(allowFaulted: true);
        (Simulator restored, EncounterPilot[] restoredPilots) =
            checkpoint.CreateRestoration(
                State, TerrainRevision, TerrainHistoryIdentity);
        _pilots.EnsureCapacity(restoredPilots.Length);
        foreach (EncounterPilot pilot in _pilots)
            pilot.Planner.ResetWorker();
        _simulator.DiscardEncounterWork();
        ReleaseReplacedPlanners(restoredPilots);
        bool wasRecording = _terrainRecorder is not null;
        _terrainRecorder?.Dispose();
        _terrainRecorder = null;
        // The identity-preserving branch copies the restored state into the live simulator, then
        // re-maps the restored pilots from the restored world onto that live State.
        if (preserveSimulationIdentity)
        {
            _simulator.RestoreEncounterStateFrom(restored);
            restoredPilots = EncounterCheckpoint.CopyPilots(
                restoredPilots, restored.State, State);
        }
        else
        {
            _simulator = restored;
        }
        _terrainRecorder = wasRecording ? new(State.SolarSystem) : null;
        _terrainChanges = Array.Empty<TerrainBodyChange>();
        _pilots.Clear();
        _pilots.AddRange(restoredPilots);
        _controls.Clear();
        _automations.Clear();
        Tick = checkpoint.Tick;
        TerrainRevision = checkpoint.TerrainRevision;
        TerrainHistoryIdentity = checkpoint.TerrainHistoryIdentity;
        _faulted = false;
        State.ActivateBodyEphemeris();
    }

    /// <summary>
    /// Each live pilot's planner releases any gravity assist search not held by one of the
    /// successor pilots passed in.
    /// </summary>
    void ReleaseReplacedPlanners(ReadOnlySpan<EncounterPilot> successors)
    {
        for (int i = 0; i < _pilots.Count; i++)
            _pilots[i].Planner.ReleaseGravityAssistSearch(successors);
    }

    /// <summary>
    /// Completed, non-faulted ticks are required by default; only restore and terrain unbinding
    /// pass allowFaulted.
    /// </summary>
    void RequireIdle(bool allowFaulted = false)
    {
        if (_stepping)
            throw new InvalidOperationException(
                "Encounter changes require a completed tick.");
        if (_faulted && !allowFaulted)
            throw new InvalidOperationException(
                "Restore the encounter after an interrupted tick.");
    }

    /// <summary>
    /// Order matters. Controls are reassigned and gated before actions and input run, scripts tick
    /// before player edges are applied, and all control changes finish before BuildControls and
    /// physics. Docking, splits and planners are updated after physics, and Tick increments last,
    /// so a throwing tick leaves Tick unchanged.
    /// </summary>
    void StepCore()
    {
        State.EnforceCareerCheatRestrictions();
        // Reassignment runs before the control rule so the rule sees each pilot's current hull.
        ReassignPilotsAfterSplits();
        EnforceControlRule();
        // Clearing events here means the post-physics docking pass reads only this tick's
        // DockedEvents.
        State.ClearEvents();
        MetalContactSound.AdvanceTick(State);
        // Payload crew sits in their seats from the first frame, not from
        // the first time they are asked to walk. Without this a free crew
        // member's ground position does not exist until something else asks
        // for it, and the survivor of a wreck appears on the roof of the
        // part they were actually standing on.
        for (int i = 0; i < State.Vessels.Count; i++)
        {
            Vessel vessel = State.Vessels[i];
            // Crew is reseeded whenever the vessel's Blueprint reference differs from the one it
            // was last seeded for, which also covers a rebuilt blueprint.
            if (!ReferenceEquals(vessel.CrewSeededBlueprint, vessel.Blueprint))
            {
                CrewSeats.SeedIfNeeded(vessel, State);
                vessel.CrewSeededBlueprint = vessel.Blueprint;
            }
        }
        // Every pilot's result resets to None; a pending action is consumed once, whether it ends
        // up Applied or Rejected.
        for (int i = 0; i < _pilots.Count; i++)
        {
            EncounterPilot pilot = _pilots[i];
            pilot.LastActionResult = PilotActionResult.None;
            if (pilot.PendingAction is not { } action) continue;
            pilot.PendingAction = null;
            pilot.LastActionResult = PilotActionResolver.TryApply(State, pilot, action)
                ? PilotActionResult.Applied
                : PilotActionResult.Rejected;
        }
        // Comm gating applies only to player-controlled pilots whose vessel still exists.
        for (int i = 0; i < _pilots.Count; i++)
        {
            EncounterPilot pilot = _pilots[i];
            if (!pilot.HasControl || pilot.IsAutonomous)
                continue;
            Vessel? vessel = State.ById(pilot.VesselId);
            if (vessel is not null)
                CommNetwork.GatePilot(State, vessel, pilot.Input, pilot.Automation);
        }
        // Any vessel with throttle above zero and its engine on that no player flies gets the
        // unflown fail-safe, which includes craft run only by an autonomous pilot.
        if (CommNetwork.Enabled(State))
            for (int i = 0; i < State.Vessels.Count; i++)
            {
                Vessel vessel = State.Vessels[i];
                if (vessel.State.Throttle > 0.0 && vessel.State.EngineOn
                    && !FlownByAPlayer(vessel.Id))
                    CommNetwork.ApplyUnflownFailSafe(
                        State, vessel, vessel.Autopilot);
            }
        // Cached and refreshed after every warp change below, so later pilots see the current
        // availability.
        bool physicalControlsAvailable = _simulator.TimeWarp.PhysicalControlsAvailable;
        _automations.Clear();
        for (int i = 0; i < _pilots.Count; i++)
        {
            EncounterPilot pilot = _pilots[i];
            Vessel? vessel = State.ById(pilot.VesselId);
            if (vessel is null || !pilot.HasControl
                || pilot.Automation is not { Completed: false } automation)
                continue;
            // Player controls are captured before the script ticks and delivered after it;
            // autonomous pilots pass None.
            PlayerControlEdges playerControls = pilot.IsAutonomous
                ? PlayerControlEdges.None
                : ProgramInputEdges.CapturePlayerControls(
                    vessel, automation, pilot.Input);
            // These requested edges are sampled before the script runs so
            // AutomationIssuedPhysicalEdge can tell what the script itself added.
            bool requestedStage = pilot.Input.StageNextSeparator;
            int? requestedActivateStage = pilot.Input.ActivateStageIndex;
            string? requestedStageSeparator = pilot.Input.FireSeparatorInstanceId;
            bool requestedEngineToggle = pilot.Input.EngineToggle;
            int commandedWarp = _simulator.TimeWarp.CommandedIndex;
            automation.Tick(
                State, _simulator, new(
                    vessel, pilot.Input, pilot.Navigation,
                    _simulator.TimeWarp,
                    !pilot.IsAutonomous,
                    null,
                    null));
            ProgramInputEdges.DeliverPlayerControls(automation, playerControls);
            _automations.Add(automation);
            if (!physicalControlsAvailable && Simulator.AutomationIssuedPhysicalEdge(
                vessel, pilot.Input, requestedStage, requestedStageSeparator,
                requestedEngineToggle, requestedActivateStage))
            {
                // When physical controls are unavailable and the script issued a physical edge,
                // warp is stepped down to a level that allows them.
                _simulator.TimeWarp.StepDownToPhysicalControls();
                physicalControlsAvailable = _simulator.TimeWarp.PhysicalControlsAvailable;
            }
            // Any change to the commanded index during this script's turn, whether made by the
            // script or by the step-down above, is recorded as a WarpChange and the index is set
            // back to its value from before the script ran. The host reads the requested level
            // later through TakeWarpChangedByStep.
            if (_simulator.TimeWarp.CommandedIndex != commandedWarp)
            {
                NoteWarpChange(commandedWarp, pilot, vessel.Id);
                _simulator.TimeWarp.SetCommandedIndex(commandedWarp);
                physicalControlsAvailable = _simulator.TimeWarp.PhysicalControlsAvailable;
            }
        }
        // Messages are delivered only after all scripts have ticked, in the order the scripts were
        // collected.
        _simulator.DeliverAutomationMessages(
            CollectionsMarshal.AsSpan(_automations));
        for (int i = 0; i < _pilots.Count; i++)
        {
            EncounterPilot pilot = _pilots[i];
            Vessel? vessel = State.ById(pilot.VesselId);
            // A passenger may still undock when it is docked into this vessel and the vessel
            // accepts commands; the request is cleared only once the undock is carried out.
            if (vessel is not null && !pilot.HasControl)
            {
                string? requestedUndock = pilot.Input.UndockPortInstanceId;
                if (requestedUndock is not null && pilot.DockedInto(vessel)
                    && PilotCommandResolver.AcceptsCommands(vessel))
                {
                    DockingResolver.Undock(State, vessel, requestedUndock);
                    _simulator.SleepResolver.WakePublic(vessel);
                    pilot.Input.UndockPortInstanceId = null;
                }
            }
            // A passenger counts as requesting to leave only when both the exit part and the crew
            // member are set.
            bool rideRequested = !pilot.HasControl
                && pilot.Input.EvaExitPartInstanceId is not null
                && pilot.Input.EvaExitCrewMemberId is not null;
            // Pilots without a vessel, and passengers not leaving, only have their edges and SAS
            // axes cleared.
            if (vessel is null || (!pilot.HasControl && !rideRequested))
            {
                pilot.Input.ClearEdges();
                pilot.Input.ClearSasAxes();
                continue;
            }
            ManualManeuverNode.Update(
                State, vessel, pilot.Planner.ManeuverNodeBurned(vessel));
            // Edges are cleared, but the exit ids are written back so the interaction step below
            // still sees the ride request.
            if (rideRequested)
            {
                string? exitPart = pilot.Input.EvaExitPartInstanceId;
                string? exitCrew = pilot.Input.EvaExitCrewMemberId;
                pilot.Input.ClearEdges();
                pilot.Input.EvaExitPartInstanceId = exitPart;
                pilot.Input.EvaExitCrewMemberId = exitCrew;
            }
            // Board and grab candidates are refreshed before interaction so the edges act on
            // current targets.
            using (HostProfile.Measure("Enc.Candidates"))
                RefreshCandidates(pilot, vessel);
            if (pilot.HasControl)
                ProgramInputEdges.Apply(
                    vessel, pilot.Automation ?? vessel.Autopilot, pilot.Input);
            // Whether the pilot is boarding as a passenger is read here, before interaction,
            // because it later decides control on the newly boarded craft.
            bool boardRequested = pilot.Input.BoardRequested
                && pilot.Input.BoardAsPassenger;
            (Vessel interacted, bool hop, _, _, int fireSidearms) =
                PilotCommandResolver.ApplyInteractionEdges(
                    State, vessel, pilot.Input, true,
                    pilot.BoardCandidate, pilot.RockCandidate);
            // A hop returns a controlling pilot's time warp to real time.
            if (hop && pilot.HasControl
                && _simulator.TimeWarp.CommandedIndex != 0)
            {
                int indexBefore = _simulator.TimeWarp.CommandedIndex;
                _simulator.TimeWarp.ResetToRealTime();
                NoteWarpChange(indexBefore, pilot, vessel.Id);
            }
            vessel = interacted;
            // The pilot now sits on another craft. It gets control only when it was not boarding
            // as a passenger and no other pilot controls that craft. A script left running as the
            // old craft's autopilot is released there; any other script is bound to the new craft.
            // The old craft may then pass to a rider aboard.
            if (pilot.VesselId != vessel.Id)
            {
                Vessel? left = State.ById(pilot.VesselId);
                pilot.VesselId = vessel.Id;
                pilot.HasControl = !boardRequested
                    && PrimaryPilot(vessel.Id, pilot) is null;
                pilot.Rest = default;
                pilot.Planner.Clear();
                if (pilot.Automation is { } carried
                    && left is not null
                    && ReferenceEquals(left.Autopilot, carried))
                {
                    ReleaseCarriedAutomation(pilot, left);
                }
                else
                    pilot.Automation?.BindVessel(vessel.Id);
                if (pilot.Automation is null && pilot.HasControl)
                    AdoptCraftAutomation(pilot, vessel);
                if (left is not null)
                    HandControlsToRider(left);
            }
            // A pilot without control after interaction, such as a new passenger, skips control
            // edges, SAS and rest.
            if (!pilot.HasControl)
            {
                pilot.Input.ClearEdges();
                pilot.Input.ClearSasAxes();
                continue;
            }
            bool changedControlState;
            // Control edges report whether control state changed; maneuver, SAS and part edges run
            // only in that case, and otherwise the SAS axes are cleared.
            using (HostProfile.Measure("Enc.ControlEdges"))
                changedControlState = PilotCommandResolver.ApplyControlEdges(
                    State, _simulator.SleepResolver, vessel, pilot.Input, physicalControlsAvailable);
            // The SAS target is sampled before the hold runs so HasRestWakeInput can compare
            // against it.
            var sasTargetBeforeHold =
                PilotCommandResolver.SasTargetSample.Of(vessel);
            if (changedControlState)
            {
                using (HostProfile.Measure("Enc.Maneuver"))
                    pilot.Navigation.ManeuverPlan = ManeuverSystem.Resolve(
                        State, vessel, pilot.Navigation);
                // Only angular hold modes aim at the maneuver, node, target
                // or world direction; skipping it otherwise keeps the gate
                // from doing that navigation work every tick.
                Vec2D? desiredWorldDirection = null;
                if (SasControlResolver.NeedsNavigationDirection(
                        vessel, pilot.Input, physicalControlsAvailable))
                {
                    desiredWorldDirection = vessel.State.SasMode switch
                    {
                        SasHoldMode.Maneuver => pilot.Navigation.ManeuverPlan
                            .BurnDirection,
                        SasHoldMode.Node =>
                            ManualManeuverNode.Direction(vessel),
                        SasHoldMode.Target or SasHoldMode.AntiTarget =>
                            NavTargetDirection.Of(
                                State, vessel,
                                pilot.Navigation.TargetVesselId,
                                pilot.Navigation.TargetBodyId,
                                pilot.Navigation.LagrangeTarget),
                        SasHoldMode.Ascent => AscentGuidance.SasDirection(
                            State, vessel),
                        _ => null,
                    };
                }
                using (HostProfile.Measure("Enc.Sas"))
                    SasControlResolver.Tick(
                        State, vessel, pilot.Input,
                        physicalControlsAvailable,
                        StepSeconds, desiredWorldDirection,
                        pilot.Navigation);
                PilotCommandResolver.ApplyPartEdges(
                    State, _simulator.SleepResolver, vessel, pilot.Input,
                    physicalControlsAvailable);
            }
            else
                pilot.Input.ClearSasAxes();
            // Rest is woken by real control input; a change that produced SAS output only, without
            // such input, is passed on separately as wakeSasOnly.
            bool restWake = changedControlState
                && PilotCommandResolver.HasRestWakeInput(
                    vessel, pilot.Input, physicalControlsAvailable,
                    sasTargetBeforeHold);
            bool wakeSasOnly = changedControlState
                && !restWake
                && PilotCommandResolver.HasOnlySasOutput(
                    vessel, pilot.Input, physicalControlsAvailable);
            // The sidearm press count from interaction is written back after the edges are
            // cleared, so it survives the clear.
            pilot.Input.ClearEdges();
            pilot.Input.FireSidearmPresses = fireSidearms;
            // Rest runs only if the vessel is still in the world after interactions this tick.
            if (State.ContainsVessel(vessel))
            {
                using (HostProfile.Measure("Enc.Rest"))
                    PilotRestResolver.Step(
                        State, vessel, restWake, StepSeconds, ref pilot.Rest,
                        wakeSasOnly);
            }
        }
        using (HostProfile.Measure("Enc.Normalize"))
            _simulator.NormalizeEngineAvailability();
        // Controls are built only after all pilot changes, so physics sees this tick's final
        // hands.
        BuildControls();
        using (HostProfile.Measure("Enc.Physics"))
            _simulator.AdvanceEncounterPhysics(
                StepSeconds, CollectionsMarshal.AsSpan(_controls), _advanceTransfers);
        using (HostProfile.Measure("Enc.PostPhysics"))
        {
            // Dock remapping, split reassignment and rope pruning all follow physics, so they act
            // on this tick's docking and separation events.
            RemapDockedPilots();
            ReassignPilotsAfterSplits();
            RopePairResolver.PruneInvalidPairs(State);
        }
        _simulator.NormalizeEngineAvailability();
        for (int i = 0; i < _pilots.Count; i++)
        {
            EncounterPilot pilot = _pilots[i];
            // Every pilot's script observes events, including those of pilots without control.
            pilot.Automation?.ObserveEvents(State);
            Vessel? vessel = State.ById(pilot.VesselId);
            pilot.PlanObservation = null;
            // Uncontrolled or vesselless pilots have their planner stopped; PlanObservation stays
            // null for them.
            if (vessel is null || !pilot.HasControl)
            {
                pilot.Planner.StopBackgroundWork();
                continue;
            }
            using (HostProfile.Measure("Enc.Planner"))
                pilot.PlanObservation = pilot.Planner.TickAndObserve(vessel);
            // Candidates are refreshed again after physics so the next tick's interaction starts
            // from current positions.
            using (HostProfile.Measure("Enc.Candidates"))
                RefreshCandidates(pilot, vessel);
        }
        Tick++;
    }

    /// <summary>
    /// A script with no bound vessel is accepted; a bound script must match its pilot's vessel, and
    /// no two pilots may hold the same runner.
    /// </summary>
    void ValidateAutomation()
    {
        for (int i = 0; i < _pilots.Count; i++)
        {
            EncounterPilot pilot = _pilots[i];
            IPilotFlightAutomation? automation = pilot.Automation;
            if (automation is null)
                continue;
            if (automation.VesselId is not null && automation.VesselId != pilot.VesselId)
                throw new InvalidOperationException(
                    "Automation belongs to another pilot vessel.");
            for (int j = 0; j < i; j++)
                if (ReferenceEquals(_pilots[j].Automation, automation))
                    throw new InvalidOperationException(
                        "Pilots cannot share an automation runner.");
        }
    }

    /// <summary>
    /// Only controlling pilots with an existing vessel contribute. The list is sorted by ordinal
    /// vessel id, so physics receives controls in an order independent of pilot Ids.
    /// </summary>
    void BuildControls()
    {
        _controls.Clear();
        for (int i = 0; i < _pilots.Count; i++)
        {
            EncounterPilot pilot = _pilots[i];
            if (!pilot.HasControl)
                continue;
            Vessel? vessel = State.ById(pilot.VesselId);
            if (vessel is not null)
                _controls.Add(new VesselControl(vessel, pilot.Input, pilot.IsAutonomous));
        }
        _controls.Sort((a, b) => string.CompareOrdinal(a.Vessel.Id, b.Vessel.Id));
    }

    /// <summary>
    /// The previous candidates are passed back in, so the resolvers can refer to them when choosing
    /// the new ones.
    /// </summary>
    void RefreshCandidates(EncounterPilot pilot, Vessel vessel)
    {
        (pilot.BoardCandidate, pilot.BoardBlocked) =
            EvaResolver.FindBoardCandidate(
                State, vessel, pilot.BoardCandidate, pilot.BoardBlocked);
        pilot.RockCandidate =
            RockResolver.FindGrabCandidate(State, vessel, pilot.RockCandidate);
    }

    /// <summary>
    /// Does nothing if any pilot, autonomous ones included, already controls the craft. Otherwise
    /// it gives control to the first non-autonomous rider in Id order that passes MayControl,
    /// resets its rest and planner, adopts any free script, and returns that rider's Id or null.
    /// </summary>
    string? HandControlsToRider(Vessel left)
    {
        if (ControlledByAPilot(left.Id)) return null;
        for (int i = 0; i < _pilots.Count; i++)
        {
            EncounterPilot candidate = _pilots[i];
            if (candidate.HasControl || candidate.IsAutonomous
                || candidate.VesselId != left.Id
                || (MayControl is not null && !MayControl(left, candidate)))
                continue;
            candidate.HasControl = true;
            candidate.Rest = default;
            candidate.Planner.Clear();
            if (candidate.Automation is null)
                AdoptCraftAutomation(candidate, left);
            return candidate.Id;
        }
        return null;
    }

    /// <summary>
    /// Without MayControl this is a no-op. A player pilot that fails the gate loses control, rest
    /// and plan, and loses its script if that script is the vessel's autopilot; the craft then
    /// passes to an eligible rider. Autonomous pilots are never checked.
    /// </summary>
    void EnforceControlRule()
    {
        if (MayControl is null) return;
        for (int i = 0; i < _pilots.Count; i++)
        {
            EncounterPilot pilot = _pilots[i];
            if (!pilot.HasControl || pilot.IsAutonomous)
                continue;
            Vessel? vessel = State.ById(pilot.VesselId);
            if (vessel is null || MayControl(vessel, pilot))
                continue;
            pilot.HasControl = false; pilot.Rest = default;
            pilot.Planner.Clear();
            if (pilot.Automation is { } carried
                && ReferenceEquals(vessel.Autopilot, carried))
                ReleaseCarriedAutomation(pilot, vessel);
            HandControlsToRider(vessel);
        }
    }

    /// <summary>
    /// Moves an uncontrolled craft's hand to the first rider aboard that may
    /// control it, and returns that rider's id.
    /// </summary>
    internal string? HandControlsToRiderOf(string vesselId)
    {
        Vessel? vessel = State.ById(vesselId);
        return vessel is null ? null : HandControlsToRider(vessel);
    }

    /// <summary>
    /// Returns any other controlling pilot on the vessel, autonomous ones included; the pilot
    /// passed as except is ignored.
    /// </summary>
    EncounterPilot? PrimaryPilot(string vesselId, EncounterPilot except)
    {
        for (int i = 0; i < _pilots.Count; i++)
            if (!ReferenceEquals(_pilots[i], except)
                && _pilots[i].HasControl
                && _pilots[i].VesselId == vesselId)
                return _pilots[i];
        return null;
    }

    /// <summary>
    /// For each dock this tick, pilots on either side first record a dock claim. If the guest is
    /// heavier and has a controller, every host-side pilot loses control: host 1000 kg held by A
    /// and guest 2000 kg held by B leaves B's hand, while a 500 kg guest keeps A's. Guest pilots
    /// then move to the host id, keeping control only when the host has no controller left.
    /// </summary>
    void RemapDockedPilots()
    {
        for (int e = 0; e < State.SimEvents.Count; e++)
        {
            if (State.SimEvents[e] is not DockedEvent dock) continue;
            for (int i = 0; i < _pilots.Count; i++)
            {
                EncounterPilot pilot = _pilots[i];
                if (pilot.VesselId == dock.HostVesselId
                    || pilot.VesselId == dock.GuestVesselId)
                    SplitControlPolicy.RecordDockClaim(
                        State, dock, ClaimantOf(pilot),
                        pilot.VesselId == dock.GuestVesselId);
            }
            if (dock.GuestMassKg > dock.HostMassKg && ControlledByAPilot(dock.GuestVesselId))
            {
                for (int i = 0; i < _pilots.Count; i++)
                    if (_pilots[i].VesselId == dock.HostVesselId)
                        _pilots[i].HasControl = false;
            }
            for (int i = 0; i < _pilots.Count; i++)
            {
                if (_pilots[i].VesselId != dock.GuestVesselId) continue;
                // A docking guest keeps its hand only when the host has no
                // controlling pilot left; one hand per craft.
                bool hasControl = _pilots[i].HasControl;
                _pilots[i].VesselId = dock.HostVesselId;
                _pilots[i].HasControl = hasControl
                    && PrimaryPilot(dock.HostVesselId, _pilots[i]) is null;
                _pilots[i].Rest = default;
                _pilots[i].Planner.Clear();
                if (_pilots[i].Automation is IPilotFlightAutomation automation)
                {
                    IReadOnlyDictionary<string, string>? guestMap =
                        dock.GuestPartIdMap;
                    // Part ids are remapped only for scripts that are neither the host's autopilot
                    // nor the world's active script, and only when the dock supplied a guest id
                    // map.
                    if (guestMap is not null
                        && !ReferenceEquals(
                            automation,
                            State.ById(dock.HostVesselId)?.Autopilot)
                        && !ReferenceEquals(automation, State.ActiveScript))
                        automation.RemapPartIds(guestMap);
                    automation.BindVessel(_pilots[i].VesselId);
                }
            }
            // After the moves, an uncontrolled host is offered to a rider aboard.
            Vessel? host = State.ById(dock.HostVesselId);
            if (host is not null)
                HandControlsToRider(host);
        }
    }

    /// <summary>
    /// OwnerKey falls back to the pilot Id, and the last flag records whether OwnerKey was absent.
    /// </summary>
    static SplitControlPolicy.Claimant ClaimantOf(EncounterPilot pilot)
        => new(pilot.Id, pilot.VesselId, pilot.OwnerKey ?? pilot.Id,
            pilot.HasControl, false, pilot.OwnerKey is null);

    /// <summary>
    /// Chooses every retained hand again after a decouple.
    /// </summary>
    void ReassignPilotsAfterSplits()
    {
        // Without splits, hands stay as they are. Claimants are built in pilot order so assignment
        // i belongs to pilot i; the assignment array may be longer than the pilot count from an
        // earlier tick.
        if (!SplitControlPolicy.AnySplits(State))
            return;

        _splitClaimants.Clear();
        for (int i = 0; i < _pilots.Count; i++)
            _splitClaimants.Add(ClaimantOf(_pilots[i]));
        if (_splitAssignments.Length < _pilots.Count)
            _splitAssignments = new SplitControlPolicy.Assignment[_pilots.Count];
        SplitControlPolicy.Assign(
            State, _splitClaimants,
            _splitAssignments);
        // Scripts left on relinquished hulls are released for every pilot before any VesselId
        // changes, comparing each against the decided hull or, if undecided, the current one.
        for (int i = 0; i < _pilots.Count; i++)
            ReleaseAutomationCarriedAway(_pilots[i], _splitAssignments[i].Decided
                ? _splitAssignments[i].VesselId : _pilots[i].VesselId);
        for (int i = 0; i < _pilots.Count; i++)
        {
            SplitControlPolicy.Assignment assignment = _splitAssignments[i];
            if (!assignment.Decided)
                continue;
            EncounterPilot pilot = _pilots[i];
            pilot.HasControl = assignment.Controls;
            if (pilot.VesselId != assignment.VesselId)
            {
                pilot.VesselId = assignment.VesselId;
                pilot.Rest = default;
                pilot.Planner.Clear();
                pilot.Automation?.BindVessel(assignment.VesselId);
                // A pilot that moved hulls and gained control adopts that hull's free script if it
                // has none of its own.
                if (pilot.Automation is null && pilot.HasControl
                    && State.ById(pilot.VesselId) is { } adopted)
                    AdoptCraftAutomation(pilot, adopted);
            }
        }
    }

    /// <summary>
    /// Detaches a script that a decouple carried onto the relinquished hull.
    /// Otherwise the companion would later judge itself abandoned and retarget
    /// the primary hand onto that wreckage.
    /// </summary>
    void ReleaseAutomationCarriedAway(EncounterPilot pilot, string flownVesselId)
    {
        // A no-op when the script is unbound, or bound to the hull the pilot now flies.
        if (pilot.Automation is not { } automation || automation.VesselId is not { } carrierId)
            return;
        if (carrierId == flownVesselId)
            return;
        Vessel? carrier = State.ById(carrierId);
        // The script is released only while it is still the carrier's autopilot.
        if (carrier is not null
            && ReferenceEquals(carrier.Autopilot, automation))
            ReleaseCarriedAutomation(pilot, carrier);
    }

    /// <summary>
    /// If the carrier's autopilot input is the pilot's own Input, the carrier gets a new
    /// ControlInput and the script is rebound to it, so the pilot's Input is no longer driven. In
    /// every case the pilot stops holding the script.
    /// </summary>
    static void ReleaseCarriedAutomation(EncounterPilot pilot, Vessel carrier)
    {
        if (pilot.Automation is { } released
            && ReferenceEquals(carrier.AutopilotInput, pilot.Input))
        {
            // A script has no hands: once the carrier decouples or docks away,
            // replay must be input-coupled to its own craft rather than leaving
            // the relinquished controller closed over a wreck or stage.
            carrier.AutopilotInput = new();
            released.BindInput(carrier.AutopilotInput);
        }
        pilot.Automation = null;
    }

    /// <summary>
    /// Drains resource transfers the pilot has actually hand-cranked, plus any
    /// background or shared scripted transfer already controlled by a pilot.
    /// Every owned transfer resolves through this same shared path.
    /// </summary>
    void AdvanceTransfers(double dt)
    {
        // First pass: a pilot's transfer advances only while that pilot controls an existing
        // vessel. An Invalid status drops it; Finished keeps a completed copy.
        for (int i = 0; i < _pilots.Count; i++)
        {
            EncounterPilot pilot = _pilots[i];
            if (pilot.Transfer is not { } transfer) continue;
            Vessel? vessel = State.ById(pilot.VesselId);
            FuelTransferResolver.TransferStatus status = vessel is not null && pilot.HasControl
                ? FuelTransferResolver.Advance(State, vessel, transfer, dt)
                : FuelTransferResolver.TransferStatus.Invalid;
            if (status == FuelTransferResolver.TransferStatus.Invalid)
                pilot.Transfer = null;
            else if (status == FuelTransferResolver.TransferStatus.Finished)
                pilot.Transfer = transfer.WithCompleted();
        }
        List<FuelTransfer> background = State.BackgroundFuelTransfers;
        // Walks backwards so RemoveAt keeps earlier indexes valid. Background transfers on absent
        // or uncontrolled vessels are dropped. Transfers matching a pilot's own pair are skipped
        // here because the first pass advanced them, and any others are removed once they stop
        // Running.
        for (int i = background.Count - 1; i >= 0; i--)
        {
            FuelTransfer transfer = background[i];
            Vessel? vessel = State.ById(transfer.VesselId);
            if (vessel is null || !ControlledByAPilot(transfer.VesselId))
                background.RemoveAt(i);
            else if (!RunByAPilot(transfer)
                     && FuelTransferResolver.Advance(State, vessel, transfer, dt)
                        != FuelTransferResolver.TransferStatus.Running)
                background.RemoveAt(i);
        }
        // Scripts of controlling pilots advance their own resources last, seeing each pilot's
        // updated transfer.
        for (int i = 0; i < _pilots.Count; i++)
        {
            EncounterPilot pilot = _pilots[i];
            if (!pilot.HasControl) continue;
            pilot.Automation?.AdvanceResources(State, dt, pilot.Transfer);
        }
    }

    /// <summary>
    /// Counts any controlling pilot, autonomous ones included, unlike FlownByAPlayer.
    /// </summary>
    bool ControlledByAPilot(string vesselId)
    {
        for (int i = 0; i < _pilots.Count; i++)
            if (_pilots[i].HasControl && _pilots[i].VesselId == vesselId)
                return true;
        return false;
    }

    /// <summary>
    /// A player's own hand only, as distinct from a program running on the
    /// same craft.
    /// </summary>
    bool FlownByAPlayer(string vesselId)
    {
        for (int i = 0; i < _pilots.Count; i++)
            if (_pilots[i].HasControl && !_pilots[i].IsAutonomous
                && _pilots[i].VesselId == vesselId)
                return true;
        return false;
    }

    // Comparing content avoids retaining old references. They also remain
    // correct after snapshot restoration replaces transfer objects.
    bool RunByAPilot(FuelTransfer transfer)
    {
        for (int i = 0; i < _pilots.Count; i++)
            if (_pilots[i].Transfer is { } ownedByPilot
                && FuelTransfer.SamePair(ownedByPilot, transfer))
                return true;
        return false;
    }

    /// <summary>
    /// Terrain is captured into a separate SolarSystem so the copy does not share it with the live
    /// world. The copy is capture-only, keeps Tick and terrain identity, and has its program inputs
    /// rebound.
    /// </summary>
    internal EncounterSimulator CaptureDetachedCheckpoint()
    {
        RequireIdle();
        ValidateCheckpointPilots(_pilots);
        ValidateAutomation();
        SolarSystem detachedSystem = State.SolarSystem.CaptureTerrainState().CreateSystem();
        Simulator simulatorCopy = _simulator.CopyForEncounter(detachedSystem);
        EncounterPilot[] pilotsCopy = EncounterCheckpoint.CopyPilots(
            _pilots, State, simulatorCopy.State);
        EncounterSimulator copy = new(simulatorCopy, captureOnly: true)
        {
            Tick = Tick,
            TerrainRevision = TerrainRevision,
            TerrainHistoryIdentity = TerrainHistoryIdentity,
        };
        copy._pilots.AddRange(pilotsCopy);
        CopyProgramInputBindings(copy);
        copy.ValidateAutomation();
        return copy;
    }

    void CopyProgramInputBindings(EncounterSimulator copy)
    {
        // Scripts and pilots may share one ControlInput; each source input
        // maps to exactly one copied input so that sharing survives the copy.
        var counterparts = new Dictionary<ControlInput, ControlInput>(
            ReferenceEqualityComparer.Instance);
        WorldState sourceWorld = State;
        WorldState copyWorld = copy.State;
        ControlInput? Translate(ControlInput? input)
        {
            if (input is null)
                return null;
            if (!counterparts.TryGetValue(input, out ControlInput? translated))
            {
                translated = input.Snapshot();
                counterparts.Add(input, translated);
            }
            return translated;
        }

        // The map is seeded with input pairs that already exist: each source vessel's
        // AutopilotInput against the copy's, then each pilot Input by index. TryAdd keeps the
        // first mapping, so inputs shared in the source stay shared in the copy.
        for (int i = 0; i < sourceWorld.Vessels.Count; i++)
        {
            Vessel source = sourceWorld.Vessels[i];
            if (source.AutopilotInput is null)
                continue;
            Vessel? target = copyWorld.ById(source.Id);
            if (target?.AutopilotInput is ControlInput targetInput)
                counterparts.TryAdd(
                    source.AutopilotInput,
                    targetInput);
        }
        // Pilot i in the copy corresponds to pilot i here, because both lists were built from
        // _pilots in the same order.
        for (int i = 0; i < _pilots.Count; i++)
            counterparts.TryAdd(_pilots[i].Input, copy._pilots[i].Input);

        // Only distinct FlightProgramRunner pairs are rebound; an input not yet mapped is
        // snapshotted once and reused for every later reference.
        void Bind(IFlightAutomation? source, IFlightAutomation? target)
        {
            if (source is FlightProgramRunner sourceRunner
                && target is FlightProgramRunner targetRunner
                && !ReferenceEquals(sourceRunner, targetRunner))
                targetRunner.RebindCheckpointInput(
                    Translate(sourceRunner.CheckpointInput));
        }

        for (int i = 0; i < sourceWorld.Vessels.Count; i++)
        {
            Vessel source = sourceWorld.Vessels[i];
            if (source.Autopilot is not null)
                Bind(source.Autopilot, copyWorld.ById(source.Id)?.Autopilot);
        }
        for (int i = 0; i < _pilots.Count; i++)
            Bind(_pilots[i].Automation, copy._pilots[i].Automation);
        // The active script is rebound too, so it shares the same translated inputs.
        Bind(sourceWorld.ActiveScript, copyWorld.ActiveScript);
    }

    /// <summary>
    /// The vessel must be new to this world, its primary body must belong to this system, and the
    /// Id must be unused. The pilot is not added here; it joins only through a prepared membership
    /// that lists it.
    /// </summary>
    internal EncounterPilot PrepareIncomingPilot(
        string id, Vessel vessel, string? ownerKey, bool hasControl = true)
    {
        RequireIdle();
        RequireNoPreparedMembership();
        if (string.IsNullOrWhiteSpace(id) || State.ById(vessel.Id) is not null
            || !State.SolarSystem.Owns(vessel.PrimaryBody)
            || _pilots.Any(p => p.Id == id))
            throw new ArgumentException(
                "Prepared pilot requires a new incoming craft and identity.");
        EncounterPilot pilot = new(State, id, vessel) {
            OwnerKey = ownerKey, HasControl = hasControl };
        if (hasControl)
            AdoptCraftAutomation(pilot, vessel);
        return pilot;
    }

    internal void RequireNoPreparedMembership()
    {
        if (_preparedMembership is not null)
            throw new InvalidOperationException(
                "Finish the prepared membership transaction before advancing or restoring the encounter.");
    }

    /// <summary>
    /// Admission is checked on a proposed vessel, pilot and rope set while no tick, terrain command
    /// or interstellar craft is pending. A rollback checkpoint without terrain is taken, and
    /// collection capacity is reserved so Install's copies need not grow. The returned transaction
    /// stays registered until Commit or Dispose.
    /// </summary>
    internal PreparedMembership PrepareMembership(
        IReadOnlyList<Vessel> vessels,
        IReadOnlyList<EncounterPilot> pilots,
        IReadOnlyList<RopePair> ropes,
        string? activeVesselId)
    {
        RequireIdle();
        if (_captureOnly || _preparedMembership is not null)
            throw new InvalidOperationException(
                "Encounter membership preparation is already owned or capture-only.");
        ArgumentNullException.ThrowIfNull(vessels);
        ArgumentNullException.ThrowIfNull(pilots);
        ArgumentNullException.ThrowIfNull(ropes);
        ArgumentNullException.ThrowIfNull(activeVesselId);
        if (State.PendingTerrainRestore || State.PendingStrikes.Count != 0)
            throw new InvalidOperationException(
                "Resolve pending terrain commands before membership preparation.");
        // Membership is only prepared while no interstellar craft is loaded.
        if (State.Galaxy.InterstellarVessels.Count != 0)
            throw new InvalidOperationException(
                "Encounter membership requires a physical loaded environment.");
        // Versions above ulong.MaxValue - 2 are refused, which leaves room for at least two more
        // increments of RestorationVersion.
        if (_terrainDriver is not null
            && _terrainDriver.RestorationVersion > ulong.MaxValue - 2)
            throw new InvalidOperationException(
                "Membership rollback version capacity exhausted.");
        // The current membership is snapshotted as the before view, and the proposed set is
        // validated against it.
        MembershipView before = new(State, State.Vessels, _pilots,
            State.RopePairs, State.ActiveVesselId!);
        MembershipView after = new(State, vessels, pilots, ropes, activeVesselId);
        after.ValidateAdmission(before);
        ValidateAutomation();
        // The rollback omits terrain, so Dispose later requires terrain to be back at the
        // rollback's revision before it restores.
        EncounterCheckpoint rollback = new(
            _simulator, _pilots, Tick, TerrainRevision, TerrainHistoryIdentity, false);
        State.ReservePreparedMembership(after.Vessels.Length);
        State.RopePairs.EnsureCapacity(after.Ropes.Length);
        _pilots.EnsureCapacity(after.Pilots.Length);
        PreparedMembership prepared = new(this, before, after, rollback);
        _preparedMembership = prepared;
        return prepared;
    }

    /// <summary>
    /// Captures the already-active local encounter for offline route evaluation.
    /// </summary>
    internal EncounterSimulator CapturePreparedRoute(EncounterSpawnIds? reserved = null)
    {
        RequireIdle();
        ValidateCheckpointPilots(_pilots);
        ValidateAutomation();
        Simulator simulatorCopy = _simulator.CopyForEncounter(null);
        EncounterPilot[] pilotsCopy = EncounterCheckpoint.CopyPilots(
            _pilots, State, simulatorCopy.State);
        if (reserved is not null)
            simulatorCopy.State.SpawnIds = reserved.Copy();
        EncounterSimulator copy = new(simulatorCopy, captureOnly: true)
        {
            Tick = Tick,
            TerrainRevision = TerrainRevision,
            TerrainHistoryIdentity = TerrainHistoryIdentity,
        };
        copy._pilots.AddRange(pilotsCopy);
        copy.ValidateAutomation();
        return copy;
    }

    /// <summary>
    /// Copies an isolated pre-route state for one restart attempt and brings
    /// its terrain up to the baseline's committed revision.
    /// </summary>
    internal EncounterSimulator CopyForRestartTerrain(
        CanonicalTerrainBaseline baseline,
        ReadOnlySpan<TerrainCommit> incoming,
        bool resynchronize)
    {
        RequireIdle();
        ValidateAutomation();
        if (TerrainRevision is not TerrainRevision revision
            || !ReferenceEquals(revision.Journal, baseline.Revision.Journal)
            || revision.Sequence > baseline.Revision.Sequence)
            throw new InvalidOperationException(
                "Restart terrain belongs to another history boundary.");
        SolarSystem systemCopy = resynchronize
            ? baseline.CreateSystem()
            : State.SolarSystem.CaptureTerrainState().CreateSystem();
        if (!State.SolarSystem.SharesDefinition(systemCopy))
            throw new InvalidOperationException(
                "Restart terrain belongs to another catalog.");
        Simulator simulatorCopy = _simulator.CopyForEncounter(systemCopy);
        EncounterPilot[] pilotsCopy = EncounterCheckpoint.CopyPilots(
            _pilots, State, simulatorCopy.State);
        EncounterSimulator restored = RestoreStateCheckpoint(
            simulatorCopy, pilotsCopy, Tick);
        restored.TerrainRevision = revision;
        if (resynchronize)
        {
            foreach (Vessel vessel in restored.State.Vessels)
                if (!vessel.Remote && !vessel.FrozenByHost
                    && !vessel.PrimaryBody.SharesTerrainState(State.SolarSystem.ById(vessel.PrimaryBody.Id)))
                    WakeTerrainVessel(restored._simulator, restored._pilots, vessel);
            restored.TerrainRevision = baseline.Revision;
        }
        else
            foreach (TerrainCommit commit in incoming)
                restored.InstallTerrainCommitCore(commit);
        if (restored.TerrainRevision != baseline.Revision)
            throw new InvalidOperationException(
                "Restart terrain did not reach the committed revision.");
        baseline.ValidateTarget(restored.State.SolarSystem);
        return restored;
    }

    /// <summary>
    /// Both are null while no canonical driver is bound; CopyForRestartTerrain and commit
    /// installation require a revision.
    /// </summary>
    internal object? TerrainHistoryIdentity { get; private set; }
    internal TerrainRevision? TerrainRevision { get; private set; }

    /// <summary>
    /// Only one terrain owner is allowed, and a retained revision must match the baseline.
    /// Recording is enabled before the revision, identity and driver are stored.
    /// </summary>
    internal void BindCanonicalTerrain(
        EncounterTerrainTimeline driver, CanonicalTerrainBaseline baseline)
    {
        RequireIdle();
        if (_terrainDriver is not null || _terrainRecorder is not null)
            throw new InvalidOperationException(
                "Encounter already has a terrain recording owner.");
        if (TerrainRevision is TerrainRevision retained && retained != baseline.Revision)
            throw new InvalidOperationException(
                "Retained terrain belongs to another history boundary.");
        baseline.ValidateTarget(State.SolarSystem);
        EnableTerrainRecording();
        TerrainRevision = baseline.Revision;
        TerrainHistoryIdentity = driver.HistoryIdentity;
        _terrainDriver = driver;
    }

    /// <summary>
    /// Allowed while faulted, so a failed coordinated tick can still release its driver.
    /// </summary>
    internal void UnbindCanonicalTerrain(EncounterTerrainTimeline driver)
    {
        RequireIdle(allowFaulted: true);
        RequireTerrainDriver(driver);
        _terrainRecorder?.Dispose();
        _terrainRecorder = null;
        _terrainChanges = Array.Empty<TerrainBodyChange>();
        _terrainDriver = null;
        TerrainRevision = null;
        TerrainHistoryIdentity = null;
    }

    /// <summary>
    /// The only tick path while a driver is bound; the flag and rollback are cleared in finally
    /// even when Step throws.
    /// </summary>
    internal void StepCanonicalTerrain(
        EncounterTerrainTimeline driver, EncounterTerrainRollback rollback)
    {
        RequireTerrainDriver(driver);
        _terrainAdvancing = true;
        _terrainRollback = rollback;
        try { Step(); }
        finally { _terrainAdvancing = false; _terrainRollback = null; }
    }

    /// <summary>
    /// Terrain is not retained here; a recycled checkpoint and scratch can be passed so the capture
    /// can reuse them.
    /// </summary>
    internal EncounterCheckpoint CapturePhysicsCheckpoint(
        EncounterTerrainTimeline driver,
        EncounterCheckpoint? recycled = null,
        RewindFrameScratch? scratch = null)
    {
        RequireIdle();
        RequireTerrainDriver(driver);
        ValidateAutomation();
        return new EncounterCheckpoint(
            _simulator,
            _pilots,
            Tick,
            TerrainRevision,
            TerrainHistoryIdentity,
            retainTerrain: false,
            recycled,
            scratch);
    }

    internal void RestorePhysicsCheckpoint(
        EncounterTerrainTimeline driver, EncounterCheckpoint checkpoint)
    {
        RequireTerrainDriver(driver);
        // A physics rewind keeps the live simulator instance and restores only
        // its state into it.
        RestoreCheckpointCore(checkpoint, preserveSimulationIdentity: true);
    }

    internal void InstallTerrainCommit(
        EncounterTerrainTimeline driver, TerrainCommit commit, bool produced = false)
    {
        RequireIdle();
        RequireTerrainDriver(driver);
        InstallTerrainCommitCore(commit, produced);
    }

    /// <summary>
    /// Requires a bound revision. A produced commit accepts state already in the system, while any
    /// other commit is applied to it; both advance the revision, and vessels touched by the changes
    /// are woken.
    /// </summary>
    void InstallTerrainCommitCore(TerrainCommit commit, bool produced = false)
    {
        TerrainRevision revision = TerrainRevision!.Value;
        if (produced) commit.AcceptProducedState(State.SolarSystem, ref revision);
        else commit.ApplyTo(State.SolarSystem, ref revision);
        TerrainRevision = revision;
        WakeForTerrainChanges(commit.Changes);
    }

    internal void FaultCanonicalTerrain(EncounterTerrainTimeline driver)
    {
        RequireTerrainDriver(driver);
        _faulted = true;
    }

    /// <summary>
    /// Adopts the driver's new history identity.
    /// </summary>
    internal void CompletePausedTerrainEdit(
        EncounterTerrainTimeline driver, object historyIdentity)
    {
        TerrainHistoryIdentity = historyIdentity;
        // A production tick that prepared more work may be cancelled while
        // paused; its superseded state must not be exported as a new edit.
        _terrainChanges = Array.Empty<TerrainBodyChange>();
    }

    void WakeForTerrainChanges(ReadOnlySpan<TerrainBodyChange> changes)
        => TerrainWakeResolver.Apply(_simulator, changes, _pilots);

    static void WakeTerrainVessel(Simulator simulation,
        IReadOnlyList<EncounterPilot> pilots, Vessel vessel)
        => TerrainWakeResolver.WakeVessel(simulation, vessel, pilots);

    /// <summary>
    /// Builds a fresh simulator on the baseline terrain, since the baseline must be on the same
    /// journal and not behind. Vessels on bodies whose terrain changed are woken, and event
    /// numbering continues from the live world. The live planners and work are then discarded and
    /// everything is swapped at once. If the swap throws, the driver is told and the new recorder
    /// is disposed unless it was already installed.
    /// </summary>
    internal void ResynchronizeTerrain(
        EncounterTerrainTimeline driver, CanonicalTerrainBaseline baseline,
        object identity)
    {
        RequireIdle();
        RequireNoPreparedMembership();
        RequireTerrainDriver(driver);
        ValidateAutomation();
        if (TerrainRevision!.Value.Journal != baseline.Revision.Journal
            || baseline.Revision.Sequence < TerrainRevision.Value.Sequence)
            throw new InvalidOperationException(
                "Terrain baseline belongs to another history boundary.");
        SolarSystem systemCopy = baseline.CreateSystem();
        if (!State.SolarSystem.SharesDefinition(systemCopy))
            throw new InvalidOperationException(
                "Terrain baseline belongs to another catalog.");
        HashSet<string> changed = new(StringComparer.Ordinal);
        foreach (CelestialBody body in State.SolarSystem.Bodies)
            if (!body.SharesTerrainState(systemCopy.ById(body.Id)))
                changed.Add(body.Id);
        Simulator simulatorCopy = _simulator.CopyForEncounter(systemCopy);
        EncounterPilot[] pilotsCopy = EncounterCheckpoint.CopyPilots(
            _pilots, State, simulatorCopy.State);
        // Event numbering continues from the live world.
        simulatorCopy.State.ContinueEventGeneration(State);
        foreach (Vessel vessel in simulatorCopy.State.Vessels)
            if (!vessel.Remote && !vessel.FrozenByHost
                && changed.Contains(vessel.PrimaryBody.Id))
                WakeTerrainVessel(simulatorCopy, pilotsCopy, vessel);
        _pilots.EnsureCapacity(pilotsCopy.Length);
        TerrainMutationRecorder recorder = new(systemCopy);
        try
        {
            foreach (EncounterPilot pilot in _pilots)
                pilot.Planner.ResetWorker();
            _simulator.DiscardEncounterWork();
            ReleaseReplacedPlanners(pilotsCopy);
            _terrainRecorder!.Dispose();
            _simulator = simulatorCopy;
            _terrainRecorder = recorder;
            _terrainChanges = Array.Empty<TerrainBodyChange>();
            _pilots.Clear();
            _pilots.AddRange(pilotsCopy);
            _controls.Clear();
            _automations.Clear();
            TerrainRevision = baseline.Revision;
            TerrainHistoryIdentity = identity;
            State.ActivateBodyEphemeris();
        }
        catch
        {
            driver.FaultInstallation();
            if (!ReferenceEquals(_terrainRecorder, recorder))
                recorder.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Keeps the same simulator and restores the baseline terrain into the live SolarSystem, then
    /// clears derived caches and wakes vessels on changed bodies. If any step throws, the prior
    /// terrain snapshot is restored and the driver is told.
    /// </summary>
    internal void ResynchronizeTerrainInPlace(
        EncounterTerrainTimeline driver, CanonicalTerrainBaseline baseline,
        object identity)
    {
        RequireIdle();
        RequireNoPreparedMembership();
        RequireTerrainDriver(driver);
        ValidateAutomation();
        if (TerrainRevision!.Value.Journal != baseline.Revision.Journal
            || baseline.Revision.Sequence < TerrainRevision.Value.Sequence)
            throw new InvalidOperationException(
                "Terrain baseline belongs to another history boundary.");
        SolarSystem systemCopy = baseline.CreateSystem();
        HashSet<string> changed = new(StringComparer.Ordinal);
        foreach (CelestialBody body in State.SolarSystem.Bodies)
            if (!body.SharesTerrainState(systemCopy.ById(body.Id)))
                changed.Add(body.Id);
        SolarSystem.TerrainSnapshot rollbackTerrain = State.SolarSystem.CaptureTerrainState();
        try
        {
            baseline.RestoreInto(State.SolarSystem);
            TerrainRevision = baseline.Revision;
            TerrainHistoryIdentity = identity;
            _terrainChanges = Array.Empty<TerrainBodyChange>();
            foreach (EncounterPilot pilot in _pilots)
                pilot.Planner.ResetWorker();
            _simulator.DiscardEncounterWork();
            _simulator.ClearEncounterDerivedCaches();
            foreach (Vessel vessel in State.Vessels)
                if (!vessel.Remote && !vessel.FrozenByHost
                    && changed.Contains(vessel.PrimaryBody.Id))
                    WakeTerrainVessel(_simulator, _pilots, vessel);
            State.ActivateBodyEphemeris();
        }
        catch
        {
            rollbackTerrain.RestoreInto(State.SolarSystem);
            driver.FaultInstallation();
            throw;
        }
    }
    /// <summary>
    /// Compared by reference, so only the exact bound driver instance passes.
    /// </summary>
    void RequireTerrainDriver(EncounterTerrainTimeline driver)
    {
        if (!ReferenceEquals(_terrainDriver, driver))
            throw new InvalidOperationException(
                "Terrain belongs to another encounter driver.");
    }
    /// <summary>
    /// Once a driver is bound, a tick outside StepCanonicalTerrain is refused.
    /// </summary>
    void RequireTerrainAdvance()
    {
        if (_terrainDriver is not null && !_terrainAdvancing)
            throw new InvalidOperationException(
                "Advance canonical terrain through its encounter coordinator.");
    }

    /// <summary>
    /// Forwards the replay flag to the simulator's program-progression switch.
    /// </summary>
    internal void SetProgramReplay(bool replay)
        => _simulator.SuppressProgramProgression = replay;

    /// <summary>
    /// Wanted is the commanded index at the moment the change was first noted.
    /// </summary>
    internal readonly record struct WarpChange(
        int IndexBefore, string? PilotId, string? FromVesselId, int Wanted);

    /// <summary>
    /// A membership transaction. Install, ValidatePublication and Commit must run in that order,
    /// and Dispose before Commit rolls back an installed change. The readonly fields snapshot the
    /// boundary that must stay unchanged throughout, plus the warp, terrain-change and clock-carry
    /// outputs that an abort puts back.
    /// </summary>
    internal sealed class PreparedMembership : IDisposable
    {
        readonly EncounterSimulator _owner;
        readonly Simulator _simulation;
        readonly WorldState _world;
        readonly SolarSystem _system;
        readonly object? _structures;
        readonly object? _bodyCatalog;
        readonly object? _terrainHistory;
        readonly EncounterTerrainTimeline? _terrain;
        readonly MembershipView _before;
        readonly MembershipView _after;
        readonly EncounterCheckpoint _rollback;
        readonly ulong _tick;
        readonly double _time;
        readonly double _epoch;
        readonly double _bodyTime;
        readonly double _clockShift;
        readonly double _clockCarry;
        readonly PreciseTime _universe;
        readonly string? _systemId;
        readonly string? _homeId;
        readonly WorldModReference[] _mods;
        readonly bool _warpChanged;
        readonly WarpChange _warpChange;
        readonly TerrainBodyChange[] _terrainChanges;
        readonly GravityModel _gravityModel;
        readonly GravityParameters _gravity;
        /// <summary>
        /// _installed is set before installation work starts, so a failing Install still rolls
        /// back; _validated guards Commit; _finished makes later calls inert or refused.
        /// </summary>
        bool _installed;
        bool _validated;
        bool _finished;
        internal IReadOnlyList<Vessel> Vessels { get; }
        internal IReadOnlyList<EncounterPilot> Pilots { get; }
        internal IReadOnlyList<RopePair> Ropes { get; }
        internal WorldState World => _world;
        /// <summary>
        /// True when the active vessel is unchanged and all three lists hold the same references in
        /// the same order; Install then changes nothing.
        /// </summary>
        internal bool IsEmpty { get; }

        internal PreparedMembership(
            EncounterSimulator owner,
            MembershipView before,
            MembershipView after,
            EncounterCheckpoint rollback)
        {
            _owner = owner; _simulation = owner._simulator; _world = owner.State;
            _system = owner.State.SolarSystem;
            _structures = owner.State.Structures;
            _bodyCatalog = owner.State.CanonicalBodies?.Catalog;
            _terrainHistory = owner.TerrainHistoryIdentity;
            _terrain = owner._terrainDriver;
            _before = before;
            _after = after;
            _rollback = rollback;
            _tick = owner.Tick;
            _time = owner.State.SimTime;
            _epoch = owner.State.EpochSimTime;
            _bodyTime = owner.State.Bodies.CurrentTime;
            _clockShift = owner.State.ClockShiftTotal;
            _clockCarry = _simulation.CaptureMembershipClockCarry();
            _universe = owner.State.UniverseTime;
            _systemId = owner.State.Galaxy.CurrentSystemId;
            _homeId = owner.State.Galaxy.HomeSystemId;
            _mods = new WorldModReference[owner.State.ContentMods.Count];
            // ContentMods is copied element by element so ValidateBoundary can compare entries
            // later.
            for (int i = 0; i < _mods.Length; i++) _mods[i] = owner.State.ContentMods[i];
            _warpChanged = owner.WarpChangedByStep; _warpChange = owner._warpChange;
            _terrainChanges = owner._terrainChanges;
            _gravityModel = owner.State.GravityModel;
            _gravity = owner.State.Gravity;
            IsEmpty = before.Active == after.Active && before.SameReferences(after);
            Vessels = Array.AsReadOnly(after.Vessels);
            Pilots = Array.AsReadOnly(after.Pilots);
            Ropes = Array.AsReadOnly(after.Ropes);
        }

        /// <summary>
        /// Before Install the before view must still match the live world, and after Install the
        /// after view must.
        /// </summary>
        internal void Validate()
        {
            RequireActive();
            ValidateBoundary();
            (_installed ? _after : _before).ValidateLive(_owner);
            _after.ValidateFacts();
        }

        /// <summary>
        /// Installs the vessels, active id and ropes, then drops planner searches not carried over
        /// and resets the workers of pilots being removed. It replaces the pilot list and clears
        /// scratch lists, and after ResetAfterRewind it puts back the clock carry captured at
        /// preparation. Any exception disposes the transaction, which rolls it back.
        /// </summary>
        internal void Install()
        {
            if (_installed)
                throw new InvalidOperationException("Membership is already installed.");
            Validate();
            _installed = true;
            try
            {
                if (IsEmpty)
                    return;
                _world.InstallPreparedMembership(_after.Vessels, _after.ById);
                _world.ActiveVesselId = _after.Active;
                _world.RopePairs.Clear();
                _world.RopePairs.AddRange(_after.Ropes);
                _owner.ReleaseReplacedPlanners(_after.Pilots);
                for (int i = 0; i < _owner._pilots.Count; i++)
                    if (Array.IndexOf(_after.Pilots, _owner._pilots[i]) < 0)
                        _owner._pilots[i].Planner.ResetWorker();
                _owner._pilots.Clear();
                _owner._pilots.AddRange(_after.Pilots);
                _owner._controls.Clear();
                _owner._automations.Clear();
                _simulation.ResetAfterRewind();
                _simulation.RestoreMembershipClockCarry(_clockCarry);
                _owner.ValidateAutomation();
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// _validated is cleared first, so a failed validation leaves Commit refused.
        /// </summary>
        internal void ValidatePublication()
        {
            _validated = false;
            if (!_installed)
                throw new InvalidOperationException("Install membership before publication.");
            Validate(); _validated = true;
        }

        /// <summary>
        /// Commit only releases the transaction; the installed state stays as it is.
        /// </summary>
        internal void Commit()
        {
            RequireActive();
            if (!_validated)
                throw new InvalidOperationException("Validate membership before committing.");
            _finished = true;
            _owner._preparedMembership = null;
        }

        /// <summary>
        /// Calling this again after finishing does nothing. Before rollback, the boundary must
        /// still hold and terrain must be back at the rollback's revision. Rollback goes through
        /// the terrain driver when one is bound, and otherwise restores into the live simulator;
        /// then warp and terrain-change outputs are put back. The transaction is released in
        /// finally even if rollback throws.
        /// </summary>
        public void Dispose()
        {
            if (_finished) return;
            RequireActive();
            if (!_installed)
            {
                // Nothing was installed, so aborting only releases the
                // transaction.
                _finished = true; _owner._preparedMembership = null; return;
            }
            ValidateBoundary();
            if (_owner.TerrainRevision != _rollback.TerrainRevision)
                throw new InvalidOperationException("Abort terrain before encounter membership.");
            try
            {
                if (_terrain is not null) _terrain.RestorePreparedMembership(_rollback);
                else _owner.RestoreCheckpointCore(_rollback, preserveSimulationIdentity: true);
                _simulation.RestoreMembershipClockCarry(_clockCarry);
                _owner.WarpChangedByStep = _warpChanged;
                _owner._warpChange = _warpChange;
                _owner._terrainChanges = _terrainChanges;
            }
            finally { _finished = true; _owner._preparedMembership = null; }
        }

        /// <summary>
        /// Object identities are compared by reference, and clocks, ids, gravity and the mod count
        /// by value; mod entries are then compared one by one.
        /// </summary>
        void ValidateBoundary()
        {
            _owner.RequireIdle();
            if (!ReferenceEquals(_owner._simulator, _simulation)
                || !ReferenceEquals(_owner.State, _world) || !ReferenceEquals(_world.SolarSystem, _system)
                || !ReferenceEquals(_world.Structures, _structures)
                || !ReferenceEquals(_world.CanonicalBodies?.Catalog, _bodyCatalog)
                || !ReferenceEquals(_owner._terrainDriver, _terrain)
                || !ReferenceEquals(_owner.TerrainHistoryIdentity, _terrainHistory)
                || _owner.Tick != _tick || _world.SimTime != _time
                || _world.EpochSimTime != _epoch || _world.Bodies.CurrentTime != _bodyTime
                || _world.ClockShiftTotal != _clockShift
                || _world.UniverseTime != _universe
                || _world.Galaxy.CurrentSystemId != _systemId || _world.Galaxy.HomeSystemId != _homeId
                || _world.ContentMods.Count != _mods.Length
                || _world.GravityModel != _gravityModel || _world.Gravity != _gravity
                || _world.PendingTerrainRestore || _world.PendingStrikes.Count != 0)
                throw new InvalidOperationException("Prepared membership boundary changed.");
            for (int i = 0; i < _mods.Length; i++)
                if (_mods[i] != _world.ContentMods[i])
                    throw new InvalidOperationException("Prepared membership content changed.");
        }

        void RequireActive()
        {
            if (_finished || !ReferenceEquals(_owner._preparedMembership, this))
                throw new InvalidOperationException("Prepared membership is no longer active.");
        }
    }

    /// <summary>
    /// A copied snapshot of one membership, with per-entry facts recorded at construction so later
    /// checks can detect any change to vessels, pilots or ropes.
    /// </summary>
    internal sealed class MembershipView
    {
        /// <summary>
        /// Caps vessels, ropes and the total grabber anchor count.
        /// </summary>
        internal const int MaximumEntries = 16384;
        internal readonly Vessel[] Vessels;
        internal readonly EncounterPilot[] Pilots;
        internal readonly RopePair[] Ropes;
        internal readonly string Active;
        readonly WorldState _world;
        readonly (CelestialBody Body, bool Remote, bool Frozen)[] _vesselFacts;
        readonly object?[] _blueprints, _structures;
        readonly KeyValuePair<string, GrabberAnchor>[][] _anchors;
        readonly (string Vessel, bool Control, bool Autonomous, string? Owner)[] _pilotFacts;
        readonly object?[] _programs;
        readonly double[] _lengths;
        /// <summary>
        /// Filled only by ValidateAdmission, which also uses it to reject duplicate vessel ids.
        /// </summary>
        internal readonly Dictionary<string, Vessel> ById = new(StringComparer.Ordinal);
        /// <summary>
        /// Bounds are checked before anything is copied; null entries are rejected, and the anchor
        /// total is summed as long so it cannot overflow before the cap check.
        /// </summary>
        internal MembershipView(WorldState world, IReadOnlyList<Vessel> vessels,
            IReadOnlyList<EncounterPilot> pilots, IReadOnlyList<RopePair> ropes, string active)
        {
            if (vessels.Count > MaximumEntries || ropes.Count > MaximumEntries || pilots.Count > MaximumPilots)
                throw new ArgumentException("Prepared membership exceeds its bounded collections.");
            _world = world; Active = active;
            Vessels = vessels.ToArray(); Pilots = pilots.ToArray(); Ropes = ropes.ToArray();
            if (Vessels.Any(v => v is null) || Pilots.Any(p => p is null) || Ropes.Any(r => r is null))
                throw new ArgumentException("Missing prepared membership entry.");
            _vesselFacts = Array.ConvertAll(Vessels, v => (v.PrimaryBody, v.Remote, v.FrozenByHost));
            _blueprints = Array.ConvertAll(Vessels, v => (object?)v.Blueprint);
            _structures = Array.ConvertAll(Vessels, v => (object?)v.Structure);
            if (Vessels.Sum(v => (long)v.State.GrabberAnchors.Count) > MaximumEntries)
                throw new ArgumentException("Prepared membership constraint budget exceeded.");
            _anchors = Array.ConvertAll(Vessels, v => v.State.GrabberAnchors.ToArray());
            _pilotFacts = Pilots.Select(p => (p.VesselId, p.HasControl, p.IsAutonomous, p.OwnerKey))
                .ToArray();
            _programs = Pilots.Select(p => (object?)p.Automation).ToArray();
            _lengths = Ropes.Select(r => r.MaxLength).ToArray();
        }
        /// <summary>
        /// Each vessel needs a unique non-blank id, a primary body and rails parent owned by this
        /// system, and no pending bomb or termination requests. Vessel-kind grab anchors must
        /// target a member vessel with the same Remote flag.
        /// </summary>
        internal void ValidateAdmission(MembershipView before)
        {
            foreach (Vessel vessel in Vessels)
                if (string.IsNullOrWhiteSpace(vessel.Id) || !ById.TryAdd(vessel.Id, vessel)
                    || !_world.SolarSystem.Owns(vessel.PrimaryBody)
                    || (vessel.Rails is not null && !_world.SolarSystem.Owns(vessel.Rails.Parent))
                    || vessel.State.BombImpactRequests is { Count: > 0 }
                    || vessel.State.FlightTerminationRequests is { Count: > 0 })
                    throw new ArgumentException(
                        "Membership vessels require unique identities and exact body bindings.");
            foreach (Vessel vessel in Vessels)
                foreach (var anchor in vessel.State.GrabberAnchors.Values)
                    if (anchor.Kind == GrabberAnchorKind.Vessel
                        && (anchor.TargetVesselId is null
                            || !ById.TryGetValue(anchor.TargetVesselId, out Vessel? target)
                            || target.Remote != vessel.Remote))
                        throw new ArgumentException("Prepared grab constraints must stay within the final physical membership.");
            // The active vessel must be a member, unless the set is empty with an empty active id,
            // or the active id is unchanged and was already absent before; before active "x" with
            // no "x" vessel may stay "x".
            bool preservedActiveRemoval = Active == before.Active
                && !before.Vessels.Any(vessel => vessel.Id == before.Active);
            if ((Vessels.Length != 0 || Active.Length != 0)
                && !ById.ContainsKey(Active) && !preservedActiveRemoval)
                throw new ArgumentException("Prepared active vessel is missing.");
            EncounterSimulator.ValidateCheckpointPilots(Pilots);
            // A pilot needs a planner bound to this world and a local member vessel. A pilot on an
            // absent vessel is accepted only when the same pilot object was already in the before
            // view on that vessel.
            foreach (EncounterPilot pilot in Pilots)
            {
                bool exists = ById.TryGetValue(pilot.VesselId, out Vessel? vessel);
                if (!pilot.Planner.IsBoundTo(_world)
                    || exists && vessel!.Remote
                    || !exists && !before.Pilots.Any(p => ReferenceEquals(p, pilot)
                        && p.VesselId == pilot.VesselId))
                    throw new ArgumentException("Prepared pilots require live-world planners and local craft.");
                if (pilot.Automation?.VesselId is not null
                    && pilot.Automation.VesselId != pilot.VesselId)
                    throw new ArgumentException("Prepared automation belongs to another craft.");
            }
            // Only non-null scripts are compared, so several pilots without automation pass.
            for (int i = 0; i < Pilots.Length; i++)
                for (int j = 0; j < i; j++)
                    if (Pilots[i].Automation is not null
                        && ReferenceEquals(Pilots[i].Automation, Pilots[j].Automation))
                        throw new ArgumentException("Prepared pilots cannot share automation.");
            HashSet<(string, string, string, string)> seenRopes = new();
            // Rope endpoints must be member vessels with matching Remote flags and existing parts.
            // Length, optional stiffness and damping must be finite and non-negative, and anchors
            // finite.
            foreach (RopePair rope in Ropes)
            {
                if (!ById.TryGetValue(rope.VesselIdA, out Vessel? a)
                    || !ById.TryGetValue(rope.VesselIdB, out Vessel? b) || a.Remote != b.Remote
                    || !a.Blueprint.Parts.Any(p => p.InstanceId == rope.PartInstanceIdA)
                    || !b.Blueprint.Parts.Any(p => p.InstanceId == rope.PartInstanceIdB)
                    || !double.IsFinite(rope.MaxLength) || rope.MaxLength < 0 || rope.Stiffness is < 0
                    || rope.Stiffness is { } stiffness && !double.IsFinite(stiffness)
                    || rope.Damping is < 0 || rope.Damping is { } damping
                    && !double.IsFinite(damping)
                    || !double.IsFinite(rope.AnchorLocalA.X) || !double.IsFinite(rope.AnchorLocalA.Y)
                    || !double.IsFinite(rope.AnchorLocalB.X) || !double.IsFinite(rope.AnchorLocalB.Y))
                    throw new ArgumentException("Invalid prepared tether endpoints or geometry.");
                var key = (rope.VesselIdA, rope.PartInstanceIdA, rope.VesselIdB, rope.PartInstanceIdB);
                var reverse = (rope.VesselIdB, rope.PartInstanceIdB, rope.VesselIdA, rope.PartInstanceIdA);
                // A rope repeated in either direction is rejected: (A,p,B,q) followed by (B,q,A,p)
                // throws.
                if (seenRopes.Contains(reverse) || !seenRopes.Add(key))
                    throw new ArgumentException("Repeated prepared tether.");
            }
        }
        /// <summary>
        /// Compares every recorded fact with its current value, by reference for bodies,
        /// blueprints, structures, anchors and scripts, and by value for flags, ids and rope
        /// lengths.
        /// </summary>
        internal void ValidateFacts()
        {
            for (int i = 0; i < Vessels.Length; i++)
            {
                (CelestialBody body, bool remote, bool frozen) = _vesselFacts[i];
                if (!ReferenceEquals(body, Vessels[i].PrimaryBody) || remote != Vessels[i].Remote
                    || frozen != Vessels[i].FrozenByHost || !ReferenceEquals(_blueprints[i], Vessels[i].Blueprint)
                    || !ReferenceEquals(_structures[i], Vessels[i].Structure)
                    || Vessels[i].Rails is not null && !_world.SolarSystem.Owns(Vessels[i].Rails!.Parent)
                    || Vessels[i].State.GrabberAnchors.Count != _anchors[i].Length
                    || Vessels[i].State.BombImpactRequests is { Count: > 0 }
                    || Vessels[i].State.FlightTerminationRequests is { Count: > 0 })
                    throw new InvalidOperationException("Prepared vessel admission changed.");
                foreach ((string channel, GrabberAnchor value) in _anchors[i])
                    if (!Vessels[i].State.GrabberAnchors.TryGetValue(channel, out GrabberAnchor? now)
                        || !ReferenceEquals(value, now))
                        throw new InvalidOperationException("Prepared grab constraint changed.");
            }
            for (int i = 0; i < Pilots.Length; i++)
            {
                (string vessel, bool control, bool autonomous, string? owner) = _pilotFacts[i];
                if (vessel != Pilots[i].VesselId || control != Pilots[i].HasControl
                    || autonomous != Pilots[i].IsAutonomous || owner != Pilots[i].OwnerKey
                    || !ReferenceEquals(_programs[i], Pilots[i].Automation)
                    || Pilots[i].Automation?.VesselId is { } bound && bound != Pilots[i].VesselId)
                    throw new InvalidOperationException("Prepared pilot admission changed.");
            }
            for (int i = 0; i < Ropes.Length; i++)
                if (!_lengths[i].Equals(Ropes[i].MaxLength))
                    throw new InvalidOperationException("Prepared tether changed.");
        }
        /// <summary>
        /// The live active id and all three live lists must equal this view's entries, by reference
        /// and in order.
        /// </summary>
        internal void ValidateLive(EncounterSimulator encounter)
        {
            if (encounter.State.ActiveVesselId != Active || !Same(encounter.State.Vessels, Vessels)
                || !Same(encounter.Pilots, Pilots) || !Same(encounter.State.RopePairs, Ropes))
                throw new InvalidOperationException("Prepared live membership changed.");
            ValidateFacts();
        }
        internal bool SameReferences(MembershipView other)
            => Same(Vessels, other.Vessels) && Same(Pilots, other.Pilots) && Same(Ropes, other.Ropes);
        /// <summary>
        /// Order-sensitive: the same elements in a different order count as different.
        /// </summary>
        static bool Same<T>(IReadOnlyList<T> live, T[] saved) where T : class
        {
            if (live.Count != saved.Length) return false;
            for (int i = 0; i < saved.Length; i++)
                if (!ReferenceEquals(live[i], saved[i])) return false;
            return true;
        }
    }
}
