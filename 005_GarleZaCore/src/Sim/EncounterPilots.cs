/*
 * Keeps an encounter's canonical body data ready for the next tick, checkpoints and restores
 * encounter simulations, and defines the pilot state that is carried between simulations.
 * EncounterBodyTimeline checks whether the installed body window covers the next tick. If it does
 * not, it pumps a cached window request in bounded steps and installs the result once it is ready.
 * EncounterCheckpoint copies a Simulator and its pilots, and it can refill a previous checkpoint's
 * simulator and pilot objects in place. Before restoring, it checks that the environment still
 * matches the one it was taken in. EncounterPilot's copy constructor snapshots input, navigation,
 * planner, transfer and automation, then points target-world vessels at the new objects.
 */
using System;
using GarleZa.Core.Bodies;
using static GarleZa.Core.Bodies.SolarSystem;
using GarleZa.Core.Scripting;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Binds one encounter to one canonical body history and a cursor that history must own; any
/// pending window request is kept between calls while its span stays the same.
/// </summary>
internal sealed class EncounterBodyTimeline
{
    readonly EncounterSimulator _encounter;
    readonly CanonicalBodyHistory _history;
    readonly CanonicalBodyCursor _cursor;
    /// <summary>
    /// Null whenever the installed window already covers the tick, and cleared again once a
    /// request's result is installed.
    /// </summary>
    CanonicalBodyWindowRequest? _request;

    internal EncounterBodyTimeline(EncounterSimulator encounter,
        CanonicalBodyHistory history, CanonicalBodyCursor cursor,
        CanonicalBodyWindow initial)
    {
        ArgumentNullException.ThrowIfNull(encounter);
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(initial);
        history.RequireOwned(cursor);
        if (!ReferenceEquals(initial.Catalog, history.Catalog))
            throw new ArgumentException(
                "Initial body window belongs to another history.");
        // Installed only after every check passes, so a rejected construction leaves the
        // encounter's window untouched.
        encounter.InstallBodyWindow(initial);
        _encounter = encounter;
        _history = history;
        _cursor = cursor;
    }

    /// <summary>
    /// Unlike PrepareNextTickProgress, zero steps are rejected here, so this entry always either
    /// confirms coverage or does some pumping.
    /// </summary>
    internal CanonicalBodyAdvanceStatus PrepareNextTick(int maxSteps = 8,
        double maxMilliseconds = 2) =>
        maxSteps is < 1 or > 8
            ? throw new ArgumentOutOfRangeException(nameof(maxSteps))
            : PrepareNextTickProgress(maxSteps, maxMilliseconds)
                .Status;

    internal void RequireEncounter(EncounterSimulator encounter)
    {
        // Compares by reference, so an equal but distinct encounter is still rejected.
        if (!ReferenceEquals(_encounter, encounter))
            throw new InvalidOperationException(
                "Body timeline belongs to another encounter.");
    }

    /// <summary>
    /// Returns Ready with zero counts when the installed window already covers the tick. Otherwise
    /// it pumps the request by at most maxSteps steps (0 to 8) and maxMilliseconds, timed by the
    /// supplied clock when one is given.
    /// </summary>
    internal CanonicalBodyAdvance PrepareNextTickProgress(
        int maxSteps, double maxMilliseconds, WorkBudgetClock? clock = null)
    {
        _history.RequireOwned(_cursor);
        if (maxSteps is < 0 or > 8) throw new ArgumentOutOfRangeException(
            nameof(maxSteps));
        if (!double.IsFinite(maxMilliseconds) || maxMilliseconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxMilliseconds));
        var state = _encounter.State;
        // Also throws when the encounter has no canonical bodies, since the null-conditional then
        // yields null against the history's catalog.
        if (!ReferenceEquals(
                state.CanonicalBodies?.Catalog, _history.Catalog))
            throw new InvalidOperationException(
                "Encounter changed its canonical environment.");
        // The start is the evaluation time, and the end is one sixtieth of a second past sim time
        // plus the epoch offset; for example, SimTime 10 and EpochSimTime 1000 give an end of
        // about 1010.0167.
        double start = state.EvalTime, end = state.SimTime + 1.0 / 60 + state
            .EpochSimTime;
        if (state.CanonicalBodies.Contains(start) &&
            state.CanonicalBodies.Contains(end))
        {
            // The fast path still validates the window for this span before reporting Ready.
            state.ValidateBodyWindow(state.CanonicalBodies, start, end);
            _request = null;
            return new CanonicalBodyAdvance(
                CanonicalBodyAdvanceStatus.Ready, 0, 0);
        }
        // Zero steps only checks coverage: it reports Pending without creating or pumping a
        // request, so any cached request survives unchanged.
        if (maxSteps == 0) return new CanonicalBodyAdvance(
            CanonicalBodyAdvanceStatus.Pending, 0, 0);
        // A new request is built only when the span moves, so progress made across earlier calls
        // for the same span is kept.
        if (_request == null || _request.StartTime != start ||
            _request.EndTime != end)
            _request = new CanonicalBodyWindowRequest(_history, _cursor, start,
                end);
        var progress = _request.Pump(maxSteps, maxMilliseconds, clock);
        if (progress.Status == CanonicalBodyAdvanceStatus.Ready)
        {
            // Clearing the request after installing means the next call starts with the coverage
            // check against the new window.
            _encounter.InstallBodyWindow(_request.Result!);
            _request = null;
        }
        return progress;
    }
}

/// <summary>
/// Holds an independent simulation and pilot copy at a tick, together with the environment identity
/// that CreateRestoration compares against.
/// </summary>
internal sealed class EncounterCheckpoint
{
    readonly Simulator _simulation;
    readonly EncounterPilot[] _pilots;
    readonly TerrainSnapshot? _terrain;
    /// <summary>
    /// PartCatalog.Generation at capture; restoration is refused once it differs.
    /// </summary>
    readonly int _catalogGeneration;
    internal ulong Tick { get; }
    internal TerrainRevision? TerrainRevision { get; }
    internal object TerrainHistoryIdentity { get; }
    internal bool HasTerrain => _terrain != null;

    internal EncounterCheckpoint(Simulator simulation,
        System.Collections.Generic.IReadOnlyList<EncounterPilot> pilots,
        ulong tick, TerrainRevision? terrainRevision,
        object terrainHistoryIdentity, bool retainTerrain)
        : this(simulation, pilots, tick, terrainRevision,
            terrainHistoryIdentity, retainTerrain, null, null)
    {
    }

    internal EncounterCheckpoint(Simulator simulation,
        System.Collections.Generic.IReadOnlyList<EncounterPilot> pilots,
        ulong tick, TerrainRevision? terrainRevision,
        object terrainHistoryIdentity, bool retainTerrain,
        EncounterCheckpoint? recycled, RewindFrameScratch? scratch)
    {
        // In-place reuse requires three things: the recycled checkpoint kept no terrain, scratch
        // lists were given, and both states share the same SolarSystem object. Otherwise a full
        // copy is made.
        if (recycled is { _terrain: null } && scratch != null &&
            ReferenceEquals(recycled._simulation.State.SolarSystem,
                simulation.State.SolarSystem))
        {
            _simulation = recycled._simulation;
            // The scratch lists are cleared before the refill and again in the finally block, so
            // they never keep pilot references past this constructor, even when the refill throws.
            scratch.PilotAutomations.Clear();
            scratch.PilotInputs.Clear();
            for (int i = 0; i < pilots.Count; i++)
            {
                if (pilots[i].Automation is { } automation)
                    scratch.PilotAutomations.Add(automation);
                scratch.PilotInputs.Add(pilots[i].Input);
            }
            try
            {
                _simulation.RefillEncounterCheckpoint(simulation, scratch);
            }
            finally
            {
                scratch.PilotAutomations.Clear();
                scratch.PilotInputs.Clear();
            }
        }
        else _simulation = simulation.CopyForEncounter(null);
        // Recycled pilots are offered only when the simulator itself was reused, so reused pilot
        // objects are always paired with that same simulator.
        _pilots = CopyPilots(pilots, simulation.State, _simulation.State,
            ReferenceEquals(_simulation, recycled?._simulation) ?
                recycled!._pilots : null);
        Tick = tick;
        TerrainRevision = terrainRevision;
        TerrainHistoryIdentity = terrainHistoryIdentity;
        _catalogGeneration = PartCatalog.Generation;
        // Terrain is captured from the live simulation, not the copy; a checkpoint holding terrain
        // is never chosen for in-place reuse.
        if (retainTerrain) _terrain = simulation.State.SolarSystem
            .CaptureTerrainState();
    }

    internal (Simulator Simulation, EncounterPilot[] Pilots)
        CreateRestoration(WorldState current,
            TerrainRevision? terrainRevision, object terrainHistoryIdentity)
    {
        var state = _simulation.State;
        // Every listed property must match, from the shared solar system definition to the part
        // catalog generation, or no restoration is made.
        if (!(state.SolarSystem.SharesDefinition(current.SolarSystem) &&
              ReferenceEquals(state.Structures, current.Structures) &&
              state.GravityModel == current.GravityModel &&
              state.Gravity == current.Gravity &&
              ReferenceEquals(state.CanonicalBodies?.Catalog,
                  current.CanonicalBodies?.Catalog) &&
              TerrainRevision?.Journal ==
              terrainRevision?.Journal &&
              ReferenceEquals(TerrainHistoryIdentity,
                  terrainHistoryIdentity) &&
              _catalogGeneration == PartCatalog.Generation))
            throw new InvalidOperationException(
                "Encounter environment changed since the checkpoint.");
        // Uses the captured terrain when one was kept, otherwise the current solar system; each
        // call makes a fresh copy, so one checkpoint can be restored repeatedly.
        var copy = _simulation.CopyForEncounter(_terrain?.CreateSystem(
            null) ?? current.SolarSystem);
        // Event generation continues from the current world rather than from the checkpoint's.
        copy.State.ContinueEventGeneration(current);
        // Pilots are remapped from the checkpoint's state onto the new copy's state.
        return (copy, CopyPilots(_pilots, state, copy.State));
    }

    internal static EncounterPilot[] CopyPilots(
        System.Collections.Generic.IReadOnlyList<EncounterPilot> pilots,
        WorldState source, WorldState target) =>
        CopyPilots(pilots, source, target, null);
    /// <summary>
    /// Every copied pilot searches gravity assists.
    /// </summary>
    static EncounterPilot[] CopyPilots(
        System.Collections.Generic.IReadOnlyList<EncounterPilot> pilots,
        WorldState source, WorldState target, EncounterPilot[]? recycled)
    {
        var copied = new EncounterPilot[pilots.Count];
        for (int i = 0; i < copied.Length; i++)
            copied[i] = new(pilots[i], source, target,
                searchGravityAssists: true,
                recycled: Recycled(recycled, pilots[i].Id, i));
        return copied;
    }
    /// <summary>
    /// Tries the same index first, then scans by Id: if pilot "b" moved from index 1 to 0, the
    /// index check fails and the scan finds it. With no match, the pilot is built without
    /// recycling.
    /// </summary>
    static EncounterPilot? Recycled(EncounterPilot[]? recycled,
        string id, int index)
    {
        if (recycled == null) return null;
        if (index < recycled.Length && recycled[index].Id == id)
            return recycled[index];
        for (int i = 0; i < recycled.Length; i++)
            if (recycled[i].Id == id) return recycled[i];
        return null;
    }
}

/// <summary>A vessel flown by a pilot during an encounter.</summary>
public sealed class EncounterPilot
{
    internal PilotAction? PendingAction;
    internal PilotRestState Rest;
    internal PilotPlanObservation? PlanObservation;
    internal readonly PilotTransferPlanner Planner;
    public string Id { get; }
    string _vesselId = "";
    /// <summary>
    /// A pilot is never left targeting its own vessel: setting an id equal to the navigation target
    /// vessel clears the target.
    /// </summary>
    public string VesselId
    {
        get => _vesselId;
        internal set
        {
            _vesselId = value;
            if (Navigation.TargetVesselId == value)
                Navigation.SetTargetBody(null);
        }
    }
    public bool IsAutonomous { get; internal set; }
    public bool HasControl { get; internal set; } = true;
    public string? OwnerKey { get; internal set; }

    /// <summary>
    /// True when any part's control claim equals OwnerKey, or Id when OwnerKey is null.
    /// </summary>
    internal bool DockedInto(Vessel vessel)
    {
        string owner = OwnerKey ?? Id;
        foreach (var claim in vessel.State.ControlClaimByPart.Values)
            if (claim == owner) return true;
        return false;
    }
    public ControlInput Input { get; }
    public PilotNavigationState Navigation { get; }
    /// <summary>Flight/script autopilot.</summary>
    public IPilotFlightAutomation? Automation { get; set; }
    public FuelTransfer? Transfer { get; set; }
    /// <summary>EVA boarding candidate.</summary>
    public EvaBoardCandidate? BoardCandidate { get; internal set; }
    /// <summary>Why a boarding candidate was unreachable.</summary>
    public EvaBoardBlock? BoardBlocked { get; internal set; }
    public RockGrabCandidate? RockCandidate { get; internal set; }
    public PilotActionResult? LastActionResult { get; internal set; }

    internal EncounterPilot(WorldState world, string id, Vessel vessel)
    {
        Id = id;
        Input = new ControlInput();
        Navigation = new PilotNavigationState();
        _vesselId = vessel.Id;
        Planner = new PilotTransferPlanner(world, Navigation);
    }

    /// <summary>
    /// Uses the given input and navigation objects as they are, with a checkpoint planner.
    /// </summary>
    internal EncounterPilot(WorldState world, string id, string vesselId,
        ControlInput input, PilotNavigationState navigation)
    {
        Id = id;
        _vesselId = vesselId;
        Input = input;
        Navigation = navigation;
        Planner = PilotTransferPlanner.CreateForCheckpoint(world, navigation);
    }

    /// <summary>
    /// Builds a pilot for the target world from one in the source world, reusing a recycled pilot's
    /// input and automation objects only where no one else holds them.
    /// </summary>
    internal EncounterPilot(EncounterPilot source,
        WorldState sourceWorld, WorldState world, string? id = null,
        bool? isAutonomous = null, bool searchGravityAssists = true,
        EncounterPilot? recycled = null)
    {
        Id = id ?? source.Id;
        _vesselId = source.VesselId;
        HasControl = source.HasControl;
        IsAutonomous = isAutonomous ?? source.IsAutonomous;
        OwnerKey = source.OwnerKey;
        // A recycled input is usable only if it is a different object from the source's input.
        ControlInput? recycledInput = recycled == null ||
            ReferenceEquals(recycled.Input, source.Input)
            ? null : recycled.Input;
        IPilotFlightAutomation? recycledAutomation = recycled?.Automation;
        if (recycledAutomation != null && ReferenceEquals(
                recycledAutomation, source.Automation))
            recycledAutomation = null;
        // A recycled object already used by any target-world vessel as its autopilot input or
        // autopilot is dropped, so reuse never overwrites another vessel's state.
        if (recycledInput != null || recycledAutomation != null)
            foreach (var other in world.Vessels)
            {
                if (ReferenceEquals(other.AutopilotInput, recycledInput))
                    recycledInput = null;
                if (ReferenceEquals(other.Autopilot, recycledAutomation))
                    recycledAutomation = null;
            }
        if (recycledInput != null)
        {
            // Copies into the reused input instead of allocating a snapshot.
            source.Input.CopyTo(recycledInput);
            Input = recycledInput;
        }
        else Input = source.Input.Snapshot();
        // Navigation is resolved against the target world's solar system.
        Navigation = source.Navigation.Snapshot(world.SolarSystem);
        PendingAction = source.PendingAction;
        LastActionResult = source.LastActionResult;
        Rest = source.Rest;
        PlanObservation = source.PlanObservation;
        Planner = source.Planner.CopyForSimulation(world, Navigation,
            searchGravityAssists: searchGravityAssists);
        // The part id collections are rebuilt, and a null DestPartIds stays null.
        if (source.Transfer is { } transfer)
            Transfer = new FuelTransfer(transfer)
            {
                SourcePartIds = new(transfer.SourcePartIds),
                DestPartIds = transfer.DestPartIds == null ? null
                    : new(transfer.DestPartIds),
            };

        // Source vessels whose autopilot input was the source pilot's input get this pilot's input
        // on their target-world counterparts; vessels missing from the target are skipped.
        foreach (var vessel in sourceWorld.Vessels)
            if (ReferenceEquals(vessel.AutopilotInput, source.Input))
            {
                var copied = world.ById(vessel.Id);
                if (copied != null) copied.AutopilotInput = Input;
            }
        if (source.Automation is not { } sourceAutomation) return;
        // The snapshot may be the recycled automation, but it must be a distinct automation
        // object; null, another type, or the source itself throws.
        if (sourceAutomation.Snapshot(recycledAutomation) is not
                IPilotFlightAutomation automation ||
            ReferenceEquals(automation, sourceAutomation))
            throw new InvalidOperationException(
                "Pilot automation must supply an independent snapshot.");
        Automation = automation;
        // Bound to the copied input so the automation drives this pilot, not the source.
        automation.BindInput(Input);
        // The active script and any vessel autopilot that pointed at the source automation are
        // redirected to the snapshot.
        if (ReferenceEquals(sourceWorld.ActiveScript, sourceAutomation))
            world.ActiveScript = automation;
        foreach (var vessel in sourceWorld.Vessels)
            if (ReferenceEquals(vessel.Autopilot, sourceAutomation))
            {
                var copied = world.ById(vessel.Id);
                if (copied != null) copied.Autopilot = automation;
            }
    }
}
