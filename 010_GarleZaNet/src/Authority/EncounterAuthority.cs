/*
 * Admits human pilots' network input and commands into an encounter simulation and advances that
 * simulation one tick at a time. Each binding holds an input address of domain, epoch, pilot
 * ordinal and lease. Bindings are kept sorted by ordinal pilot id, so every step composes their
 * inputs in a fixed order. Plain authorities step through Step. Terrain-backed authorities step
 * through StepTerrain, where input composition runs as a callback inside the terrain advance and
 * is wrapped in per-binding transactions that are committed or cancelled. A world or tick that
 * changes behind the authority's back sets the Faulted latch. PreparedPilotBinding reserves a new
 * binding, and while that reservation is open, submissions return false and changes throw.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Net.Transport;

namespace GarleZa.Net.Authority;

public sealed class EncounterAuthority
{
    /// <summary>
    /// Caps the number of bound pilots. It also sizes the applied-input arrays, which are indexed
    /// by binding position, so the binding count must never exceed it.
    /// </summary>
    public const int MaximumPilots = 17;
    /// <summary>
    /// ValidateStep refuses to step when the encounter holds more pilots than this, autonomous ones
    /// included, independently of the bound-pilot cap.
    /// </summary>
    public const int MaximumControllers = 33;
    public ulong Domain { get; }
    public ulong Epoch { get; }
    public bool Faulted { get; private set; }
    /// <summary>
    /// Only moves forward, through ObserveNetworkTime. Each new binding is seeded with it.
    /// </summary>
    public double NetworkTime { get; private set; }

    private readonly EncounterSimulator _encounter;
    /// <summary>
    /// Not readonly because PreparedPilotBinding.Commit swaps in a whole new list. Entry i lines up
    /// with appliedInput[i] during a step.
    /// </summary>
    private List<PilotAuthorityBinding> _bindings = new();
    /// <summary>
    /// The world reference last bound. If the encounter's State is replaced without
    /// RebindControlledWorld, the next RequireIdle sets Faulted.
    /// </summary>
    private WorldState _world;
    /// <summary>
    /// Pilot ordinals start at 1 and are never handed back, even after Unbind.
    /// </summary>
    private ulong _nextPilot = 1;
    /// <summary>
    /// The tick the authority expects the encounter to be at. It is resynced to encounter.Tick only
    /// after a completed step.
    /// </summary>
    private ulong _nextTick;
    /// <summary>
    /// True while a step or resync runs. This rejects submissions and changes made from inside
    /// callbacks.
    /// </summary>
    private bool _stepping;
    private PreparedPilotBinding? _preparedBinding;
    private readonly EncounterTerrainTimeline? _terrainTimeline;
    /// <summary>
    /// Cached once so terrain.Advance always receives the same callback instance.
    /// </summary>
    private readonly Action? _prepareTerrainInputs;
    /// <summary>
    /// Filled by PrepareTerrainInputs inside terrain.Advance and read by PublishProgress after
    /// Advance returns, so it lives on the heap rather than on the stack.
    /// </summary>
    private readonly bool[]? _terrainAppliedInput;
    /// <summary>
    /// Set only once Advance has actually invoked the input callback, so CancelTerrainDelivery
    /// undoes only transactions that began.
    /// </summary>
    private bool _terrainDeliveryPrepared;
    private ulong _boundRestorationVersion;
    private EncounterDomain? _domainDriver;
    private bool _domainAdvancing;

    /// <summary>
    /// Domain and epoch form part of every input address, so zero values are rejected. The
    /// encounter's current state and tick become the baseline.
    /// </summary>
    public EncounterAuthority(EncounterSimulator encounter, ulong domain, ulong epoch)
    {
        ArgumentNullException.ThrowIfNull(encounter);
        if (domain == 0 || epoch == 0)
        {
            throw new ArgumentException("Authority requires a domain and epoch.");
        }

        _encounter = encounter;
        _world = encounter.State;
        _nextTick = encounter.Tick;
        Domain = domain;
        Epoch = epoch;
    }

    public PilotAuthorityBinding BindPilot(string pilotId)
    {
        RequireIdle();
        // Stopping at ulong.MaxValue keeps _nextPilot++ from wrapping to 0.
        if (_bindings.Count == MaximumPilots || _nextPilot == ulong.MaxValue)
        {
            throw new InvalidOperationException("Authority pilot admission limit reached.");
        }

        foreach (var existing in _bindings)
        {
            if (existing.PilotId == pilotId)
            {
                throw new ArgumentException("Pilot already has a binding.", nameof(pilotId));
            }
        }

        var pilot = FindPilot(pilotId);
        if (pilot.IsAutonomous)
        {
            throw new ArgumentException("An autonomous controller cannot receive a human input lease.", nameof(pilotId));
        }

        var binding = new PilotAuthorityBinding(
            _encounter,
            pilot,
            new PilotInputAddress(Domain, Epoch, _nextPilot, 1));
        // Seeds the new binding with the authority's network time so its clock does not start
        // behind the clock of the others.
        binding.Inputs.ObserveNetworkTime(NetworkTime);
        _bindings.Add(binding);
        _nextPilot++;
        // Ordinal order puts uppercase before lowercase, for example "B" (66) before "a" (97), so
        // composition order does not depend on culture.
        _bindings.Sort((a, b) => string.CompareOrdinal(a.PilotId, b.PilotId));
        return binding;
    }

    /// <summary>
    /// Keeps the pilot ordinal and raises the lease by one, for example lease 3 becomes 4, and
    /// carries over the AuthorizeAction delegate. The successor takes the same slot, and sort order
    /// still holds because the pilot id is unchanged.
    /// </summary>
    public PilotAuthorityBinding Rebind(PilotAuthorityBinding previous)
    {
        RequireIdle();
        var index = _bindings.IndexOf(previous);
        if (index < 0)
        {
            throw new ArgumentException("Binding does not belong to this authority.", nameof(previous));
        }
        // A lease already at ulong.MaxValue would overflow on +1.
        if (previous.Address.Lease == ulong.MaxValue)
        {
            throw new InvalidOperationException("Control lease exhausted.");
        }

        var successor = new PilotAuthorityBinding(
            _encounter,
            FindPilot(previous.PilotId),
            new PilotInputAddress(Domain, Epoch, previous.Address.Pilot, previous.Address.Lease + 1))
        {
            Commands = { AuthorizeAction = previous.Commands.AuthorizeAction }
        };
        successor.Inputs.ObserveNetworkTime(NetworkTime);
        previous.Retire();
        _bindings[index] = successor;
        return successor;
    }

    /// <summary>
    /// Returns false for a binding this authority does not hold. The removed ordinal is not reused.
    /// </summary>
    public bool Unbind(PilotAuthorityBinding binding)
    {
        RequireIdle();
        if (!_bindings.Remove(binding))
        {
            return false;
        }
        binding.Retire();
        return true;
    }

    /// <summary>
    /// Checks every binding before anything changes, so ObserveNetworkTime applies all-or-nothing.
    /// An equal time passes. NaN, infinity or an earlier time throws.
    /// </summary>
    internal void ValidateNetworkTime(double networkTime)
    {
        RequireNoPreparedBinding();
        if (_stepping)
        {
            throw new InvalidOperationException("Network observation requires a completed tick.");
        }
        if (!double.IsFinite(networkTime) || networkTime < NetworkTime)
        {
            throw new ArgumentOutOfRangeException(nameof(networkTime));
        }

        foreach (var binding in _bindings)
        {
            binding.Inputs.ValidateNetworkTime(networkTime);
        }
    }

    public void ObserveNetworkTime(double networkTime)
    {
        ValidateNetworkTime(networkTime);
        foreach (var binding in _bindings)
        {
            binding.Inputs.ObserveNetworkTime(networkTime);
        }
        NetworkTime = networkTime;
    }

    /// <summary>
    /// With a domain driver, input is scheduled at the later of the authority's next tick and the
    /// domain clock's target. For example, _nextTick 10 with target 12 gives 12.
    /// </summary>
    private ulong AdmissionTick => _domainDriver is null ? _nextTick : Math.Max(_nextTick, _domainDriver.Clock.TargetTick);
    public bool TrySubmitInput(PilotAuthorityBinding binding, PacketLane lane, ReadOnlySpan<byte> packet, out int accepted)
    {
        return TrySubmitInput(binding, lane, packet, Span<PilotInputFrame>.Empty, out accepted);
    }

    /// <summary>
    /// Returns false instead of throwing while a reservation is open. Only the Motion lane is
    /// accepted. Short-circuiting means RefreshBinding runs only after the receive and lane checks
    /// pass.
    /// </summary>
    internal bool TrySubmitInput(PilotAuthorityBinding binding, PacketLane lane, ReadOnlySpan<byte> packet, Span<PilotInputFrame> acceptedFrames, out int accepted)
    {
        accepted = 0;
        if (_preparedBinding is not null)
        {
            return false;
        }
        binding.Inputs.ScheduledTick = AdmissionTick;
        return CanReceive(binding)
            && lane == PacketLane.Motion
            && binding.RefreshBinding()
            && binding.Inputs.TrySubmitPacket(packet, acceptedFrames, out accepted);
    }

    /// <summary>
    /// The lane is passed through to the command queue, which decides admission. The admission
    /// defaults to Invalid when an early check fails.
    /// </summary>
    public bool TrySubmitCommand(
        PilotAuthorityBinding binding,
        PacketLane lane,
        ReadOnlySpan<byte> packet,
        out CommandAdmission admission,
        out PilotCommandReceipt receipt)
    {
        admission = CommandAdmission.Invalid;
        receipt = default;
        if (_preparedBinding is not null)
        {
            return false;
        }
        binding.Commands.ScheduledTick = AdmissionTick;
        return CanReceive(binding)
            && binding.RefreshBinding()
            && binding.Commands.TrySubmitPacket(lane, packet, out admission, out receipt);
    }

    /// <summary>
    /// Step is only for authorities without a terrain timeline. Any exception inside the try sets
    /// Faulted, because the simulator may have partly advanced. Failures in the validation before
    /// the try throw without faulting.
    /// </summary>
    public void Step()
    {
        RequireIdle();
        if (_terrainTimeline is not null)
        {
            throw new InvalidOperationException("Advance this authority through StepTerrain.");
        }
        ValidateStep();
        // One flag per binding position records whether real input was applied this tick.
        Span<bool> appliedInput = stackalloc bool[MaximumPilots];
        _stepping = true;
        try
        {
            ComposeInputs(appliedInput);
            _encounter.Step();
            foreach (var binding in _bindings)
            {
                binding.Commands.CompleteTick();
            }
            PublishProgress(appliedInput);
            // Updated last, so a throw earlier in the step leaves _nextTick behind encounter.Tick.
            _nextTick = _encounter.Tick;
        }
        catch
        {
            Faulted = true;
            throw;
        }
        finally
        {
            _stepping = false;
        }
    }

    private void ValidateStep()
    {
        _encounter.ValidateNextTick();
        if (_encounter.Pilots.Count > MaximumControllers)
        {
            throw new InvalidOperationException("Encounter exceeds the recorded pilot limit.");
        }
        foreach (var binding in _bindings)
        {
            // Every binding's input timeline must sit exactly at the authority's next tick before
            // a step.
            if (binding.Inputs.NextTick != _nextTick)
            {
                throw new InvalidOperationException("Pilot input timeline is outside the authority tick.");
            }
            binding.Commands.ValidatePreparation();
        }
    }

    /// <summary>
    /// When RefreshBinding returns false, the binding consumes its DiscardedInput with no
    /// automation running and a NaN throttle, then is neutralized. Its flag stays false, so
    /// PublishProgress carries its previous sequences forward.
    /// </summary>
    private void ComposeInputs(Span<bool> appliedInput)
    {
        for (var i = 0; i < _bindings.Count; i++)
        {
            var binding = _bindings[i];
            appliedInput[i] = binding.RefreshBinding();
            if (appliedInput[i])
            {
                binding.Inputs.ApplyNext(
                    binding.Pilot.Input,
                    binding.Pilot.Automation?.Completed != false,
                    _encounter.State.ById(binding.Pilot.VesselId)?.State.Throttle ?? double.NaN);
            }
            else
            {
                binding.Inputs.ApplyNext(binding.DiscardedInput, true, double.NaN);
                binding.Neutralize();
            }
            binding.Commands.PrepareValidatedTick(binding.Inputs.LastAppliedSequence);
            // Fires only when the applied input is neutral, no automation is still running, and
            // the pilot has a pending SetThrottle action.
            if (binding.Inputs.IsNeutral
                && (binding.Pilot.Automation is null || binding.Pilot.Automation.Completed)
                && binding.Pilot.PendingAction is
                {
                    Kind: PilotActionKind.SetThrottle
                })
            {
                binding.Pilot.Input.ThrottleAbsolute = 0;
            }
            if (appliedInput[i])
            {
                binding.CaptureComposed();
            }
        }
    }

    /// <summary>
    /// PublishExecuted receives the pre-step tick, because _nextTick is updated only afterwards.
    /// For example, a step from 10 to 11 publishes executed tick 10 and progress tick 11. Bindings
    /// without applied input keep their earlier sequences and report neutral.
    /// </summary>
    private void PublishProgress(ReadOnlySpan<bool> appliedInput)
    {
        for (var i = 0; i < _bindings.Count; i++)
        {
            var binding = _bindings[i];
            if (appliedInput[i])
            {
                binding.PublishExecuted(_nextTick);
            }
            binding.Progress = new PilotAuthorityProgress(
                _encounter.Tick,
                appliedInput[i] ? binding.Inputs.LastAppliedSequence : binding.Progress.InputSequence,
                appliedInput[i] ? binding.Inputs.LastAppliedThrottleSequence : binding.Progress.ThrottleSequence,
                !appliedInput[i] || binding.Inputs.IsNeutral,
                binding.Commands.TopologyRevision,
                binding.Revoked);
        }
    }

    internal void RequireEncounter(EncounterSimulator encounter)
    {
        // Permits an open reservation, unlike the other guards.
        RequireIdle(allowPreparedBinding: true);
        if (!ReferenceEquals(_encounter, encounter))
        {
            throw new InvalidOperationException("Authority belongs to another encounter.");
        }
    }

    private EncounterPilot FindPilot(string id)
    {
        var pilots = _encounter.Pilots;
        for (var i = 0; i < pilots.Count; i++)
        {
            if (pilots[i].Id == id)
            {
                return pilots[i];
            }
        }

        throw new ArgumentException("Pilot does not belong to the encounter.", nameof(id));
    }

    private bool CanReceive(PilotAuthorityBinding binding)
    {
        return !_stepping
            && !Faulted
            && ReferenceEquals(_world, _encounter.State)
            && _nextTick == _encounter.Tick
            && _bindings.Contains(binding);
    }

    /// <summary>
    /// A world or tick mismatch sets Faulted, and nothing in this class clears it again, so the
    /// authority must be replaced.
    /// </summary>
    private void RequireIdle(bool allowPreparedBinding = false)
    {
        if (!allowPreparedBinding)
        {
            RequireNoPreparedBinding();
        }
        if (_stepping)
        {
            throw new InvalidOperationException("Authority changes require a completed tick.");
        }
        if (!ReferenceEquals(_world, _encounter.State) || _nextTick != _encounter.Tick)
        {
            Faulted = true;
        }
        if (Faulted)
        {
            throw new InvalidOperationException("Replace authority after an interrupted or externally changed timeline.");
        }
    }

    /// <summary>
    /// Returns false when the terrain restoration version has not moved, and throws if it went
    /// backwards. Otherwise it rebinds the commands to the restored world.
    /// </summary>
    internal bool RebindAfterPausedTerrainRollback()
    {
        RequireIdle();
        (_terrainTimeline ?? throw new InvalidOperationException("Authority has no canonical terrain timeline."))
            .RequireDomain(Domain, Epoch);
        if (RestorationVersion == _boundRestorationVersion)
        {
            return false;
        }
        if (RestorationVersion < _boundRestorationVersion)
        {
            throw new InvalidOperationException("Terrain restoration version regressed.");
        }
        RebindControlledWorld();
        return true;
    }

    /// <summary>
    /// Runs the same admission checks as BindPilot, but builds a sorted copy of the list. _bindings
    /// and _nextPilot stay untouched until Commit. Only one reservation can be open, because
    /// RequireIdle rejects a second one.
    /// </summary>
    internal PreparedPilotBinding PreparePilotBinding(string pilotId)
    {
        RequireIdle();
        if (_bindings.Count == MaximumPilots || _nextPilot == ulong.MaxValue)
        {
            throw new InvalidOperationException("Authority pilot admission limit reached.");
        }
        foreach (var existing in _bindings)
        {
            if (existing.PilotId == pilotId)
            {
                throw new ArgumentException("Pilot already has a binding.", nameof(pilotId));
            }
        }

        var pilot = FindPilot(pilotId);
        if (pilot.IsAutonomous)
        {
            throw new ArgumentException("An autonomous controller cannot receive a human input lease.", nameof(pilotId));
        }

        var binding = new PilotAuthorityBinding(_encounter, pilot, new PilotInputAddress(Domain, Epoch, _nextPilot, 1));
        binding.Inputs.ObserveNetworkTime(NetworkTime);
        var after = new List<PilotAuthorityBinding>(_bindings.Count + 1);
        after.AddRange(_bindings);
        after.Add(binding);
        after.Sort((a, b) => string.CompareOrdinal(a.PilotId, b.PilotId));
        var prepared = new PreparedPilotBinding(this, binding, after);
        _preparedBinding = prepared;
        return prepared;
    }

    private void RequireNoPreparedBinding()
    {
        if (_preparedBinding is not null)
        {
            throw new InvalidOperationException("Complete the prepared pilot binding before changing authority.");
        }
    }

    internal void RequireTerrainTimeline()
    {
        if (_terrainTimeline is null)
        {
            throw new InvalidOperationException("Authority has no canonical terrain timeline.");
        }
    }

    /// <summary>
    /// Is 0 for an authority without a terrain timeline.
    /// </summary>
    internal ulong RestorationVersion => _terrainTimeline?.RestorationVersion ?? 0;

    internal void ValidateTerrainBoundary()
    {
        (_terrainTimeline ?? throw new InvalidOperationException("Authority has no canonical terrain timeline."))
            .RequireDomain(Domain, Epoch);
    }

    /// <summary>
    /// With no edit batch, only the timeline's domain and epoch are checked. Otherwise the batch
    /// validates itself against the timeline.
    /// </summary>
    internal void ValidatePreparedTerrainBoundary(EncounterTerrainEditBatch? terrainBatch)
    {
        if (terrainBatch is null)
        {
            ValidateTerrainBoundary();
            return;
        }
        terrainBatch.ValidateDomain(
            _terrainTimeline ?? throw new InvalidOperationException("Authority has no canonical terrain timeline."),
            Domain,
            Epoch);
    }

    /// <summary>
    /// The terrain must belong to the same encounter and carry the same domain and epoch. Its
    /// current restoration version becomes the bound baseline.
    /// </summary>
    internal EncounterAuthority(EncounterSimulator encounter, ulong domain, ulong epoch, EncounterTerrainTimeline terrain)
        : this(encounter, domain, epoch)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        terrain.RequireEncounter(encounter);
        terrain.RequireDomain(domain, epoch);
        _terrainTimeline = terrain;
        _boundRestorationVersion = terrain.RestorationVersion;
        _prepareTerrainInputs = PrepareTerrainInputs;
        _terrainAppliedInput = new bool[MaximumPilots];
    }

    internal void ValidateDomainBinding()
    {
        RequireIdle();
        if (_domainDriver is not null)
        {
            throw new InvalidOperationException("Authority already belongs to a domain driver.");
        }
    }

    internal void BindDomain(EncounterDomain domain)
    {
        ValidateDomainBinding();
        _domainDriver = domain;
    }

    /// <summary>
    /// Only the bound domain driver may advance. _domainAdvancing blocks nested calls and lets
    /// StepTerrain's driver guard pass.
    /// </summary>
    internal EncounterTerrainAdvance StepDomain(EncounterDomain domain, Action? validatePhysics, Action? commitPhysics)
    {
        if (!ReferenceEquals(_domainDriver, domain) || _domainAdvancing)
        {
            throw new InvalidOperationException("Advance through the authority's domain driver.");
        }
        _domainAdvancing = true;
        try
        {
            return StepTerrain(validatePhysics, commitPhysics);
        }
        finally
        {
            _domainAdvancing = false;
        }
    }

    internal EncounterTerrainAdvance StepTerrain(Action? validatePhysics = null, Action? commitPhysics = null)
    {
        if (_domainDriver is not null && !_domainAdvancing)
        {
            throw new InvalidOperationException("Bound authority advances through its domain driver.");
        }
        RequireIdle();
        var terrain = _terrainTimeline
            ?? throw new InvalidOperationException("Authority has no canonical terrain timeline.");
        terrain.RequireDomain(Domain, Epoch);
        // Validation and binding refresh happen before _stepping is set, so failures here throw
        // without entering the fault handling below.
        ValidateStep();
        foreach (var binding in _bindings)
        {
            binding.RefreshBinding();
        }

        _stepping = true;
        try
        {
            // terrain.Advance invokes PrepareTerrainInputs. Any result other than Advanced cancels
            // the begun transactions, rebinds to whatever world is now current, and publishes no
            // tick.
            var result = terrain.Advance(out _, _prepareTerrainInputs!, validatePhysics);
            if (result != EncounterTerrainAdvance.Advanced)
            {
                CancelTerrainDelivery();
                RebindControlledWorld();
                return result;
            }

            commitPhysics?.Invoke();
            foreach (var binding in _bindings)
            {
                binding.Commands.CompleteTick();
            }
            // Every binding validates before any binding commits, so a validation failure leaves
            // no transaction half-committed.
            foreach (var binding in _bindings)
            {
                binding.ValidateTransactionCommit();
            }
            foreach (var binding in _bindings)
            {
                binding.CommitTransaction();
            }
            PublishProgress(_terrainAppliedInput!);
            _nextTick = _encounter.Tick;
            return result;
        }
        catch
        {
            CancelTerrainDelivery();
            // The authority faults only if it was already faulted, the terrain faulted, or the
            // tick moved. Otherwise it rebinds to the current world and stays usable.
            if (Faulted || terrain.Faulted || _encounter.Tick != _nextTick)
            {
                Faulted = true;
            }
            else
            {
                RebindControlledWorld();
            }
            throw;
        }
        finally
        {
            _stepping = false;
            _terrainDeliveryPrepared = false;
        }
    }

    /// <summary>
    /// The baseline size cap defaults to 64 MiB. Only a Ready result rebinds the commands. A
    /// failure faults only when the terrain faulted or the world reference changed.
    /// </summary>
    internal EncounterTerrainResync ResynchronizeTerrain(
        long maximumBaselineBytes = 64L * 1024 * 1024,
        bool preserveWorldIdentity = false)
    {
        RequireIdle();
        var terrain = _terrainTimeline
            ?? throw new InvalidOperationException("Authority has no canonical terrain timeline.");
        terrain.RequireDomain(Domain, Epoch);
        foreach (var binding in _bindings)
        {
            binding.Commands.ValidatePreparation();
            binding.RefreshBinding();
        }

        _stepping = true;
        try
        {
            var result = terrain.Resynchronize(maximumBaselineBytes, preserveWorldIdentity);
            if (result == EncounterTerrainResync.Ready)
            {
                RebindControlledWorld();
            }
            return result;
        }
        catch
        {
            if (terrain.Faulted || !ReferenceEquals(_world, _encounter.State))
            {
                Faulted = true;
            }
            throw;
        }
        finally
        {
            _stepping = false;
        }
    }

    private void PrepareTerrainInputs()
    {
        // Set before any transaction begins, so a throw in BeginTransaction or ComposeInputs still
        // leads to cancellation of every binding.
        _terrainDeliveryPrepared = true;
        foreach (var binding in _bindings)
        {
            binding.BeginTransaction();
        }
        ComposeInputs(_terrainAppliedInput!);
    }

    private void CancelTerrainDelivery()
    {
        if (!_terrainDeliveryPrepared)
        {
            return;
        }
        foreach (var binding in _bindings)
        {
            binding.CancelTransaction();
        }
        _terrainDeliveryPrepared = false;
    }

    /// <summary>
    /// Does nothing when the world reference and restoration version both match. A tick change
    /// during replacement, or any rebind failure, sets Faulted.
    /// </summary>
    private void RebindControlledWorld()
    {
        if (ReferenceEquals(_world, _encounter.State) && _boundRestorationVersion == RestorationVersion)
        {
            return;
        }
        try
        {
            if (_encounter.Tick != _nextTick)
            {
                throw new InvalidOperationException("Controlled world replacement changed the authority tick.");
            }
            foreach (var binding in _bindings)
            {
                binding.Commands.RebindControlledWorld();
            }
            _world = _encounter.State;
            _boundRestorationVersion = RestorationVersion;
        }
        catch
        {
            Faulted = true;
            throw;
        }
    }

/// <summary>
/// Takes a snapshot of the authority, world, pilot, vessel and domain clock at reservation time, so
/// that Commit can prove nothing moved before the binding is published.
/// </summary>
internal sealed class PreparedPilotBinding : IDisposable
{
    private readonly EncounterAuthority _owner;
    private readonly List<PilotAuthorityBinding> _before;
    private readonly List<PilotAuthorityBinding> _after;
    private readonly WorldState _world;
    private readonly EncounterPilot _pilot;
    private readonly Vessel _vessel;
    private readonly GarleZa.Core.Rocket.Assemblies.Assembly _structure;
    private readonly GridBlueprint _blueprint;
    private readonly bool _hasControl;
    private readonly ulong _pilotOrdinal, _tick, _restoration;
    private readonly double _networkTime, _properTime, _epochTime;
    private readonly PreciseTime _universeTime;
    private readonly EncounterDomain? _domain;
    private readonly EncounterDomainClock.RegistrationBoundary? _domainClock;
    private bool _finished;

    internal PilotAuthorityBinding Binding { get; }

    internal PreparedPilotBinding(EncounterAuthority owner, PilotAuthorityBinding binding, List<PilotAuthorityBinding> after)
    {
        _owner = owner;
        Binding = binding;
        // Keeps the list reference itself. Any replacement of _bindings is then detected by
        // reference comparison.
        _before = owner._bindings;
        _after = after;
        _world = owner._world;
        _pilot = binding.Pilot;
        _vessel = _world.ById(_pilot.VesselId);
        _structure = _vessel.Structure;
        _blueprint = _vessel.Blueprint;
        _hasControl = _pilot.HasControl;
        _pilotOrdinal = owner._nextPilot;
        _tick = owner._nextTick;
        _restoration = owner.RestorationVersion;
        _networkTime = owner.NetworkTime;
        _properTime = _world.SimTime;
        _epochTime = _world.EpochSimTime;
        _universeTime = _world.UniverseTime;
        _domain = owner._domainDriver;
        _domainClock = _domain?.Clock.CaptureRegistrationBoundary();
    }

    /// <summary>
    /// Throws if any captured value differs, including time fields, the pilot's vessel and its
    /// structure, the domain clock boundary, and the binding's own input timeline.
    /// </summary>
    internal void ValidatePublication()
    {
        RequireActive();
        _owner.RequireIdle(allowPreparedBinding: true);
        if (!ReferenceEquals(_owner._bindings, _before)
            || !ReferenceEquals(_owner._world, _world)
            || _owner._nextPilot != _pilotOrdinal
            || _owner._nextTick != _tick
            || _owner.NetworkTime != _networkTime
            || _owner.RestorationVersion != _restoration
            || _world.SimTime != _properTime
            || _world.EpochSimTime != _epochTime
            || _world.UniverseTime != _universeTime
            || !ReferenceEquals(_owner._domainDriver, _domain)
            || _domain?.Clock.CaptureRegistrationBoundary() != _domainClock
            || !ReferenceEquals(_owner.FindPilot(_pilot.Id), _pilot)
            || _pilot.IsAutonomous
            || _pilot.HasControl != _hasControl
            || _pilot.VesselId != _vessel.Id
            || !ReferenceEquals(_world.ById(_vessel.Id), _vessel)
            || _vessel.Remote
            || !ReferenceEquals(_vessel.Structure, _structure)
            || !ReferenceEquals(_vessel.Blueprint, _blueprint)
            || Binding.Revoked
            || Binding.Inputs.NextTick != _tick
            || Binding.Inputs.NetworkTime != _networkTime)
        {
            throw new InvalidOperationException("Prepared pilot binding boundary changed.");
        }
    }

    /// <summary>
    /// Publishes the prepared list and consumes the reserved ordinal. Nothing changes if validation
    /// throws.
    /// </summary>
    internal void Commit()
    {
        ValidatePublication();
        _owner._bindings = _after;
        _owner._nextPilot = _pilotOrdinal + 1;
        _owner._preparedBinding = null;
        _finished = true;
    }

    /// <summary>
    /// Does nothing after Commit or an earlier Cancel, so Dispose in a using block after Commit is
    /// harmless.
    /// </summary>
    internal void Cancel()
    {
        if (_finished)
        {
            return;
        }
        RequireActive();
        _owner._preparedBinding = null;
        _finished = true;
    }

    public void Dispose() => Cancel();

    /// <summary>
    /// The reservation is live only while the owner still points at this exact instance and it has
    /// not finished.
    /// </summary>
    private void RequireActive()
    {
        if (_finished || !ReferenceEquals(_owner._preparedBinding, this))
        {
            throw new InvalidOperationException("Pilot binding reservation is no longer active.");
        }
    }
}

}
