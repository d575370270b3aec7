/*
 * Turns journaled pilot command packets into at most one queued encounter action per tick, and
 * records whether that action applied. The executor is bound to one pilot and its live vessel when
 * it is built. Each tick, RefreshTopology compares the vessel's structure and blueprint
 * references. A change bumps TopologyRevision, and the lease is revoked if the pilot, vessel or
 * control flag moves outside an accepted split. Callers prepare a tick (PrepareTick, or
 * ValidatePreparation then PrepareValidatedTick), advance the encounter one tick, then call
 * CompleteTick. An optional transaction snapshots the binding fields so CancelTransaction can
 * restore them along with the journal.
 */
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Net.Transport;

namespace GarleZa.Net.Authority;

/// <summary>Validates delivery, owns command/applied topology, binds separated control to its parts.</summary>
public sealed class PilotCommandExecutor
{
    /// <summary>
    /// Rejected commands count toward this cap, so one preparation consumes at most eight journal
    /// entries even when none is queued.
    /// </summary>
    public const int MaximumCommandsPerTick = 8;

    private readonly EncounterSimulator _encounter;
    private readonly string _pilotId;
    /// <summary>
    /// Can move to a split-off vessel in RefreshTopology, so it is not fixed at construction.
    /// </summary>
    private string _vesselId;
    private bool _hasControl;
    private readonly PilotCommandJournal _journal;
    private EncounterPilot _leasePilot;
    private Vessel _leaseVessel;
    /// <summary>
    /// Structure and blueprint are kept as references; a different reference, not different
    /// content, marks a hull change.
    /// </summary>
    private Assembly _structure;
    private GridBlueprint _blueprint;
    private WorldState _preparedWorld;
    private EncounterPilot _preparedPilot;
    /// <summary>
    /// Tick of the last preparation; it blocks a second preparation in that tick and lets
    /// CompleteTick demand exactly one advance.
    /// </summary>
    private ulong? _lastPreparedTick;
    /// <summary>
    /// Journal id of the command queued this tick; zero means nothing is in flight.
    /// </summary>
    private ulong _inFlight;
    private PilotAction _inFlightAction;
    private bool _revoked;
    private TransactionState? _transaction;

    public PilotCommandExecutor(EncounterSimulator encounter, string pilotId, PilotInputAddress address)
    {
        ArgumentNullException.ThrowIfNull(encounter);
        _encounter = encounter;
        _pilotId = pilotId;
        EncounterPilot pilot = FindPilot();
        Vessel vessel = pilot is null ? null : encounter.State.ById(pilot.VesselId);
        // Remote vessels cannot hold a lease.
        if (pilot is null || vessel is null || vessel.Remote)
            throw new ArgumentException("Command lease requires an encounter pilot and live vessel.", nameof(pilotId));
        _leasePilot = pilot;
        _hasControl = pilot.HasControl;
        _leaseVessel = vessel;
        _vesselId = vessel.Id;
        _structure = vessel.Structure;
        _blueprint = vessel.Blueprint;
        _journal = new PilotCommandJournal(address, encounter.Tick);
    }

    internal EncounterPilot LeasePilot => _leasePilot;

    public PilotInputAddress Address => _journal.Address;

    internal ulong ScheduledTick
    {
        get => _journal.ScheduledTick;
        set => _journal.ScheduledTick = value;
    }

    /// <summary>
    /// Starts at 1 and rises by one per observed hull change; command headers carry the revision
    /// they were admitted under.
    /// </summary>
    public ulong TopologyRevision { get; private set; } = 1;

    public bool Revoked => _revoked;

    internal ulong CompletedThrough => _journal.CompletedThrough;

    internal string LeaseVesselId => _vesselId;

    internal ulong AppliedCommandId { get; private set; }

    internal PilotAction AppliedAction { get; private set; }

    public bool TrySubmitPacket(PacketLane lane, ReadOnlySpan<byte> packet,
        out CommandAdmission admission, out PilotCommandReceipt receipt)
    {
        admission = CommandAdmission.Invalid;
        receipt = default;
        // A revoked executor or a non-control lane returns false with Invalid admission before the
        // journal sees the packet.
        return !_revoked && lane == PacketLane.Control && _journal.TrySubmitPacket(packet, out admission, out receipt);
    }

    public PilotCommandAck Acknowledge(ulong id) => _journal.Acknowledge(id);

    /// <summary>
    /// When null, requested actions pass unchanged; a non-null hook may refuse by returning null or
    /// substitute another action.
    /// </summary>
    internal Func<PilotAction, PilotAction?> AuthorizeAction { get; set; }

    /// <summary>Validates the exact encounter period before any command delivery can occur.</summary>
    internal void ValidatePreparation()
    {
        // Refuses an open transaction, a prepared tick not yet completed, or a repeat preparation
        // within the same encounter tick.
        if (_transaction is not null || _preparedWorld is not null || _lastPreparedTick == _encounter.Tick)
            throw new InvalidOperationException(
                "Prepare command work once per encounter tick and complete it afterwards.");
        EncounterPilot pilot = FindPilot();
        if (pilot is not null && pilot.PendingAction is not null)
            throw new InvalidOperationException("A different caller already queued this pilot's action.");
    }

    /// <summary>
    /// Applies journaled deliveries through <paramref name="appliedInputSequence"/> and at most eight commands,
    /// then submits one queued action. Returns whether the caller must advance the encounter this tick.
    /// </summary>
    public bool PrepareTick(ulong appliedInputSequence)
    {
        _encounter.ValidateNextTick();
        ValidatePreparation();
        return PrepareValidatedTick(appliedInputSequence);
    }

    internal ulong LastStaleHullRefusal { get; private set; }

    internal Action<string> Trace { get; set; }

    internal bool PrepareValidatedTick(ulong appliedInputSequence)
    {
        EncounterPilot pilot = FindPilot();
        // Reset so AppliedCommandId and AppliedAction describe only the tick about to complete.
        AppliedCommandId = 0;
        AppliedAction = default;
        _journal.AdvanceTo(_encounter.Tick);
        // Refreshed before reading commands so stale_hull compares against the current hull, and a
        // revocation rejects this tick's commands.
        RefreshTopology();
        _preparedWorld = _encounter.State;
        _preparedPilot = pilot;
        _lastPreparedTick = _encounter.Tick;
        for (int commands = 0; commands < MaximumCommandsPerTick; commands++)
        {
            if (!_journal.TryBeginNext(appliedInputSequence, out PilotCommandHeader header,
                    out ReadOnlySpan<byte> payload))
                break;
            bool readable = PilotActionCodec.TryRead(payload, out PilotAction action);
            // A command admitted under revision 3 while the hull is at revision 4 is stale unless
            // its action kind survives hull changes.
            bool fromOlderHull = readable && header.TopologyRevision != TopologyRevision &&
                !PilotCommandHullRule.SurvivesHullChange(action.Kind);
            // Keeps the highest stale-hull id refused while the lease is live.
            if (fromOlderHull && !_revoked)
                LastStaleHullRefusal = Math.Max(LastStaleHullRefusal, header.Id);
            // Checks run in order: revoked, unreadable, stale_hull, not_reliable, no_control.
            // Without control, a pilot may still act when RiderMay allows the kind on the leased
            // vessel.
            string refusal = _revoked ? "revoked" : !readable ? "unreadable"
                : fromOlderHull ? "stale_hull" : !PilotActionCodec.IsReliableAction(in action) ? "not_reliable"
                : !_hasControl && (pilot is null || !PilotActionResolver.RiderMay(_leaseVessel, pilot, action.Kind))
                    ? "no_control" : null;
            // Authorization can replace the action, and the replacement is what gets queued and
            // recorded.
            if (refusal is null && !TryAuthorizeAction(action, out action)) refusal = "not_authorized";
            // Passed by ref, so the action the encounter accepts is the one stored as in flight.
            if (refusal is null && !_encounter.TryQueueAction(_pilotId, ref action)) refusal = "queue_refused";
            if (refusal is not null)
            {
                Trace?.Invoke($"command {header.Id} {(readable ? action.Kind.ToString() : "?")} rejected: {refusal} " +
                    $"(command topology {header.TopologyRevision}, hull {TopologyRevision}, control {(_hasControl ? 1 : 0)}, tick {_encounter.Tick})");
                // A refused command completes as Rejected at once, and the loop tries the next
                // one.
                _journal.Complete(header.Id, CommandState.Rejected);
                continue;
            }
            Trace?.Invoke($"command {header.Id} {action.Kind} queued (tick {_encounter.Tick})");
            // The first queued command ends the loop, so at most one action reaches the encounter
            // per tick.
            _inFlight = header.Id;
            _inFlightAction = action;
            return true;
        }
        // No command was queued, either because the journal had none ready or all eight attempts
        // were refused.
        return false;
    }

    bool TryAuthorizeAction(PilotAction requested, out PilotAction authorized)
    {
        PilotAction? permitted = AuthorizeAction is null ? requested : AuthorizeAction(requested);
        // A refusal yields default, and an authorized action must also pass IsValid.
        authorized = permitted ?? default;
        return permitted is not null && authorized.IsValid;
    }

    /// <summary>Caller advances; completes the transactional receipt of the action that just applied.</summary>
    public void CompleteTick()
    {
        // Requires the same world object, the same pilot object, and a tick exactly one past
        // preparation; prepared at 41, it completes only at 42.
        if (_preparedWorld is null || !ReferenceEquals(_preparedWorld, _encounter.State) ||
            _lastPreparedTick is not { } prepared || _encounter.Tick != prepared + 1 ||
            !ReferenceEquals(_preparedPilot, FindPilot()))
            throw new InvalidOperationException("Command receipts require the same completed authoritative tick.");
        if (_inFlight != 0)
        {
            PilotActionResult applied = _preparedPilot.LastActionResult ?? PilotActionResult.None;
            // A queued action must leave a result. None (or no result) means the advance never processed it.
            if (applied == PilotActionResult.None)
                throw new InvalidOperationException("The queued pilot action did not complete.");
            // Applied maps to Applied; any other non-None result completes the command as
            // Rejected.
            _journal.Complete(_inFlight,
                applied == PilotActionResult.Applied ? CommandState.Applied : CommandState.Rejected);
            if (applied == PilotActionResult.Applied)
            {
                AppliedCommandId = _inFlight;
                AppliedAction = _inFlightAction;
            }
            _inFlight = 0;
            _inFlightAction = default;
        }
        _preparedWorld = null;
        _preparedPilot = null;
        // Refreshing after the advance means a hull change made by this tick's action raises the
        // revision before later commands are checked.
        RefreshTopology();
    }

    internal void BeginTransaction()
    {
        ValidatePreparation();
        if (_transaction is not null)
            throw new InvalidOperationException("Command executor transaction already active.");
        _journal.BeginTransaction();
        // In-flight and applied fields are not saved; CancelTransaction clears them instead.
        _transaction = new TransactionState(_structure, _blueprint, TopologyRevision, _lastPreparedTick,
            _revoked, _vesselId, _leaseVessel, _hasControl);
    }

    internal void ValidateTransactionCommit()
    {
        // CompleteTick must have cleared the prepared world before a commit.
        if (_transaction is null || _preparedWorld is not null)
            throw new InvalidOperationException("Complete the executor tick before committing its transaction.");
        _journal.ValidateTransactionCommit();
    }

    internal void CommitTransaction()
    {
        ValidateTransactionCommit();
        _journal.CommitTransaction();
        _transaction = null;
    }

    internal void CancelTransaction()
    {
        // Without an open transaction, cancel does nothing.
        if (_transaction is not TransactionState saved)
            return;
        _journal.CancelTransaction();
        _structure = saved.Structure;
        _blueprint = saved.Blueprint;
        TopologyRevision = saved.TopologyRevision;
        _lastPreparedTick = saved.LastPreparedTick;
        _revoked = saved.Revoked;
        _vesselId = saved.VesselId;
        _leaseVessel = saved.LeaseVessel;
        _hasControl = saved.HasControl;
        // Prepared and in-flight state is discarded, since the rolled-back journal no longer
        // matches it.
        _preparedWorld = null;
        _preparedPilot = null;
        _inFlight = 0;
        _inFlightAction = default;
        AppliedCommandId = 0;
        AppliedAction = default;
        _transaction = null;
    }

    internal void RebindControlledWorld()
    {
        if (_preparedWorld is not null || _transaction is not null)
            throw new InvalidOperationException("Complete delivery recovery before rebinding its world.");
        // A revoked lease stays unbound.
        if (_revoked)
            return;
        EncounterPilot pilot = FindPilot();
        Vessel current = _encounter.State.ById(_vesselId);
        // The restored world must keep the vessel id, control flag, and exact structure and
        // blueprint references; only the pilot and vessel objects are replaced.
        if (pilot is null || pilot.HasControl != _hasControl || pilot.VesselId != _vesselId ||
            current is null || current.Remote || !ReferenceEquals(current.Structure, _structure) ||
            !ReferenceEquals(current.Blueprint, _blueprint))
            throw new InvalidOperationException("Controlled restoration changed a command lease or its topology.");
        _leasePilot = pilot;
        _leaseVessel = current;
    }

    /// <summary>
    /// Stage transactions may prune only parts of an approved owner lineage. Disconnected fragments and another
    /// pilot's vessel remain real hull changes.
    /// </summary>
    bool FollowsSplit(EncounterPilot pilot)
    {
        Vessel vessel = _encounter.State.ById(pilot.VesselId);
        // The pilot's new vessel must have split from the leased vessel, must not be an EVA
        // suit, and must contain only parts already present in the leased blueprint.
        if (vessel is null || vessel.Remote || vessel.SplitSourceId != _vesselId ||
            vessel.Kind == VesselKind.Astronaut || vessel.Blueprint?.Parts is not { Count: > 0 } parts ||
            _blueprint is not { } known)
            return false;
        // Each part of the new vessel must exist, by instance id, in the leased blueprint.
        for (int i = 0; i < parts.Count; i++)
            if (known.ByInstanceId(parts[i].InstanceId) is null)
                return false;
        return true;
    }

    /// <summary>
    /// Leased vessel kept its object but now has a distinct, smaller blueprint drawn only from
    /// known parts; for example, 6 of 10 known parts remain.
    /// </summary>
    bool LostPartsToSplit(Vessel vessel)
    {
        if (vessel is not { Remote: false } || !ReferenceEquals(vessel, _leaseVessel) ||
            vessel.Blueprint is not { } remaining || _blueprint is not { } known ||
            ReferenceEquals(remaining, known) || remaining.Parts.Count >= known.Parts.Count)
            return false;
        for (int i = 0; i < remaining.Parts.Count; i++)
            if (known.ByInstanceId(remaining.Parts[i].InstanceId) is null)
                return false;
        return true;
    }

    /// <summary>
    /// Detects governed removals that are absent after restoring a snapshot taken after structural motion.
    /// Delivery journals outlive that snapshot and must not be treated as if topology could never change.
    /// </summary>
    internal bool RefreshBinding()
    {
        RefreshTopology();
        // Returns whether the lease still holds after the refresh.
        return !_revoked;
    }

    /// <summary>
    /// Permanent for this executor, except that CancelTransaction restores the saved flag.
    /// </summary>
    internal void Revoke() => _revoked = true;

    EncounterPilot FindPilot()
    {
        IReadOnlyList<EncounterPilot> pilots = _encounter.Pilots;
        for (int i = 0; i < pilots.Count; i++)
            if (pilots[i].Id == _pilotId) return pilots[i];
        return null;
    }

    // Topology is the pilot's live vessel. Admission freezes it by command ID; application compares these
    // references instead of reserializing/hashing hull geometry on every command.
    void RefreshTopology()
    {
        EncounterPilot pilot = FindPilot();
        // The same pilot object moved to a split-off vessel: the lease follows it and adopts its
        // control flag.
        if (!_revoked && pilot is not null && ReferenceEquals(pilot, _leasePilot) &&
            pilot.VesselId != _vesselId && FollowsSplit(pilot))
        {
            _vesselId = pilot.VesselId;
            _leaseVessel = _encounter.State.ById(_vesselId);
            _hasControl = pilot.HasControl;
        }
        else if (!_revoked && pilot is not null && ReferenceEquals(pilot, _leasePilot) &&
            pilot.VesselId == _vesselId && pilot.HasControl != _hasControl &&
            LostPartsToSplit(_encounter.State.ById(_vesselId)))
        {
            _hasControl = pilot.HasControl;
        }
        Vessel vessel = _encounter.State.ById(_vesselId);
        // Any other change of pilot, vessel, vessel id or control flag revokes the lease.
        if (!ReferenceEquals(pilot, _leasePilot) || !ReferenceEquals(vessel, _leaseVessel) ||
            pilot.HasControl != _hasControl || pilot.VesselId != _vesselId || vessel.Remote)
        {
            _revoked = true;
            return;
        }
        // Same references keep the revision, so commands admitted earlier stay current.
        if (ReferenceEquals(_structure, vessel.Structure) && ReferenceEquals(_blueprint, vessel.Blueprint))
            return;
        // Prevents the revision from wrapping back to a value old commands may carry.
        if (TopologyRevision == ulong.MaxValue)
            throw new InvalidOperationException("Command topology revision exhausted.");
        TopologyRevision++;
        _structure = vessel.Structure;
        _blueprint = vessel.Blueprint;
    }

    /// <summary>
    /// Binding fields restored by CancelTransaction.
    /// </summary>
    readonly record struct TransactionState(Assembly Structure, GridBlueprint Blueprint,
        ulong TopologyRevision, ulong? LastPreparedTick, bool Revoked,
        string VesselId, Vessel LeaseVessel, bool HasControl);
}
