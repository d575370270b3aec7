/*
 * Runs one encounter as a fixed 60 Hz actor and advances at most one tick per Advance call. Each
 * tick first validates that clock, time basis, gravity, definitions, body catalog and spawn
 * namespace still match what the domain recorded. It then lets the body timeline prepare within
 * the step and time budget, and has the authority step the encounter with ownership prepare and
 * commit callbacks. A thrown failure leaves the domain faulted; if the authority restored its
 * boundary during that failure and the boundary validates, the failure is marked retryable and
 * RetryRecoveredFailure can clear it. Every mutating entry point refuses to run while an Advance
 * is in progress.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>
/// Reports the status of one Advance call and the body step budget and integration steps it used.
/// </summary>
internal readonly record struct EncounterDomainAdvance(EncounterDomainStatus Status, int BodyStepBudgetUsed,
    int BodyIntegrationSteps);

/// One live fixed-step actor. Each completed tick passes through its EncounterAuthority boundary.
internal sealed class EncounterDomain
{
    private readonly EncounterSimulator _encounter;
    private readonly EncounterAuthority _authority;
    private readonly EncounterBodyTimeline? _bodies;
    private readonly object _systemDefinition;
    private readonly CanonicalBodyCatalog? _bodyCatalog;
    private readonly GravityModel _gravityModel;
    private readonly GravityParameters _gravity;
    private readonly double _epochSimTime;
    /// <summary>
    /// Simulation time at the last completed tick; ValidateBoundary requires the world to still
    /// show exactly this value.
    /// </summary>
    private double _simTime;
    private EncounterScheduler? _scheduler;
    /// <summary>
    /// True only inside Advance, so any reentrant call through RequireIdle throws.
    /// </summary>
    private bool _advancing;
    private Guid _spawnSession;
    /// <summary>
    /// A zero scope means no spawn namespace has been installed, and ValidateBoundary then skips
    /// the spawn check.
    /// </summary>
    private ulong _spawnScope;
    /// <summary>
    /// Created once in the constructor so each tick passes the same delegate instances to
    /// StepDomain.
    /// </summary>
    private readonly Action _prepareOwnership, _commitOwnership;
    internal WorldState World => _encounter.State;
    internal IReadOnlyList<EncounterPilot> Pilots => _encounter.Pilots;
    internal EncounterDomainClock Clock { get; }
    internal ulong Id => _authority.Domain;
    internal ulong Epoch => _authority.Epoch;
    internal EncounterDomainStatus Status { get; private set; }
    internal Exception? Failure { get; private set; }

    // Set when a failure was followed by a restoration that left the boundary valid again.
    internal bool RetryableFailure { get; private set; }
    internal ulong RestorationVersion => _authority.RestorationVersion;

    internal EncounterDomain(EncounterSimulator encounter, EncounterAuthority authority, double networkTime,
        EncounterBodyTimeline? bodies = null, EncounterDomainClock? restoredClock = null)
    {
        ArgumentNullException.ThrowIfNull(encounter);
        ArgumentNullException.ThrowIfNull(authority);
        authority.RequireEncounter(encounter);
        authority.ValidateDomainBinding();
        authority.RequireTerrainTimeline();
        bodies?.RequireEncounter(encounter);
        // N-body gravity needs the canonical timeline to move bodies, so it cannot run without
        // one.
        if (encounter.State.GravityModel == GravityModel.NBody && bodies is null)
            throw new ArgumentException("N-body domains require a canonical body timeline.");
        if (!double.IsFinite(encounter.State.SimTime) || !double.IsFinite(encounter.State.EvalTime))
            throw new ArgumentException("Domain requires a finite simulation epoch.");
        _systemDefinition = encounter.State.SolarSystem.DefinitionIdentity;
        _bodyCatalog = encounter.State.CanonicalBodies?.Catalog;
        _gravityModel = encounter.State.GravityModel;
        _gravity = encounter.State.Gravity;
        _epochSimTime = encounter.State.EpochSimTime;
        _simTime = encounter.State.SimTime;
        _encounter = encounter;
        _authority = authority;
        _bodies = bodies;
        _prepareOwnership = PrepareOwnership;
        _commitOwnership = CommitOwnership;
        // A restored clock must resume at the encounter's own tick and the same network time, or
        // the domain would start out of step with its state.
        if (restoredClock is not null)
        {
            if (restoredClock.CompletedTick != encounter.Tick || restoredClock.NetworkTime != networkTime)
                throw new ArgumentException("Restart clock does not match the encounter boundary.");
        }
        Clock = restoredClock ?? new EncounterDomainClock(encounter.Tick, networkTime);
        // The authority sees the network time before it is bound to this domain.
        authority.ObserveNetworkTime(networkTime);
        authority.BindDomain(this);
    }

    /// <summary>
    /// Checks the time against both the domain clock and the authority without changing either.
    /// </summary>
    internal void ValidateNetworkTime(double networkTime)
    {
        RequireIdle();
        Clock.ValidateObservation(networkTime);
        _authority.ValidateNetworkTime(networkTime);
    }

    internal void ObserveNetworkTime(double networkTime)
    {
        // Validating first keeps the two clocks together, so neither is updated when one would
        // reject the time.
        ValidateNetworkTime(networkTime);
        Clock.Observe(networkTime);
        _authority.ObserveNetworkTime(networkTime);
    }

    internal void HoldStill(double networkTime)
    {
        ObserveNetworkTime(networkTime);
        // After observing the time, the clock is anchored at it.
        Clock.Reanchor(networkTime);
    }

    /// Advances at most one fixed 60 Hz tick within the body-step and time budget.
    internal EncounterDomainAdvance Advance(int maximumBodySteps, double maximumMilliseconds, WorkBudgetClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        RequireIdle();
        // At most 8 body steps are allowed per call; 0 is accepted.
        if (maximumBodySteps is < 0 or > 8)
            throw new ArgumentOutOfRangeException(nameof(maximumBodySteps));
        if (!double.IsFinite(maximumMilliseconds) || maximumMilliseconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumMilliseconds));
        _authority.ObserveNetworkTime(Clock.NetworkTime);
        // A faulted domain stays faulted on every call until RetryRecoveredFailure clears Failure.
        if (Failure != null) return Finish(EncounterDomainStatus.Faulted);
        if (Clock.PendingTicks == 0) return Finish(EncounterDomainStatus.Idle);

        long started = clock.Start();
        int bodySteps = 0, bodyIntegrations = 0;
        // RecordFailure compares against this value to detect an authority restoration during this
        // call.
        ulong restorationBefore = RestorationVersion;
        _advancing = true;
        try
        {
            using (HostProfile.Measure("Dom.Validate"))
                ValidateBoundary();
            if (_bodies is not null)
            {
                // Reports the full allowance if PrepareNextTickProgress throws before returning
                // its actual counts.
                bodySteps = maximumBodySteps;
                CanonicalBodyAdvance bodies = _bodies.PrepareNextTickProgress(maximumBodySteps,
                    maximumMilliseconds, clock);
                bodySteps = bodies.Steps;
                bodyIntegrations = bodies.IntegrationSteps;
                // Pending means body work progressed but the tick is not ready. The clock does
                // not advance in either case.
                if (bodies.Status != CanonicalBodyAdvanceStatus.Ready)
                    return Finish(bodies.Status == CanonicalBodyAdvanceStatus.Pending
                        ? EncounterDomainStatus.Advanced : EncounterDomainStatus.BudgetExhausted,
                        bodySteps, bodyIntegrations);
                // Body work that has already used the whole time budget ends the call before the
                // terrain step, and the tick waits for the next call.
                if (bodySteps > 0 && clock.ElapsedMilliseconds(started, 0, bodySteps) >= maximumMilliseconds)
                    return Finish(EncounterDomainStatus.BudgetExhausted, bodySteps, bodyIntegrations);
            }
            EncounterTerrainAdvance terrain;
            using (HostProfile.Measure("Dom.StepDomain"))
                terrain = _authority.StepDomain(this, _prepareOwnership, _commitOwnership);
            if (terrain == EncounterTerrainAdvance.Advanced)
            {
                // The tick must move simulation time by exactly the same 1.0 / 60 expression; for
                // example 10.0 must become 10.0 + 1.0 / 60, and a changed epoch is also refused.
                if (_encounter.State.SimTime != _simTime + 1.0 / 60 || _encounter.State.EpochSimTime != _epochSimTime)
                    throw new InvalidOperationException("Physical advancement changed the domain time basis.");
                Clock.CompleteTick(_encounter.Tick);
                _simTime = _encounter.State.SimTime;
                return Finish(EncounterDomainStatus.Advanced, bodySteps, bodyIntegrations);
            }
            // Each terrain result other than Advanced maps to its own domain status, and the clock
            // does not move.
            return terrain switch
            {
                EncounterTerrainAdvance.NeedsBaseline => Finish(
                    EncounterDomainStatus.NeedsTerrainBaseline, bodySteps, bodyIntegrations),
                EncounterTerrainAdvance.BudgetExceeded => Finish(
                    EncounterDomainStatus.TerrainBudgetExceeded, bodySteps, bodyIntegrations),
                EncounterTerrainAdvance.StaleRevision => Finish(
                    EncounterDomainStatus.RevisionConflict, bodySteps, bodyIntegrations),
                EncounterTerrainAdvance.StaleSource => Finish(
                    EncounterDomainStatus.SourceConflict, bodySteps, bodyIntegrations),
                _ => throw new InvalidOperationException("Unexpected terrain advancement result.")
            };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            RecordFailure(ex, restorationBefore);
            return Finish(EncounterDomainStatus.Faulted, bodySteps, bodyIntegrations);
        }
        finally
        {
            // Ownership cancellation runs on every exit, including a completed tick.
            _scheduler?.Ownership.Cancel(this);
            _advancing = false;
        }
    }

    /// Re-enter a faulted domain after its cause is repaired. Refused while the boundary does
    /// not validate.
    internal void RetryRecoveredFailure()
    {
        // A boundary that still fails keeps Failure and clears RetryableFailure before rethrowing;
        // RetryableFailure is not required to be true beforehand.
        RequireIdle();
        try { ValidateBoundary(); }
        catch { RetryableFailure = false; throw; }
        Failure = null;
        RetryableFailure = false;
        Status = EncounterDomainStatus.Idle;
    }

    private void RecordFailure(Exception error, ulong previousRestoration)
    {
        Failure = error;
        RetryableFailure = false;
        _scheduler?.Ownership.Cancel(this);
        // Without a restoration the failure is simply recorded and is not retryable.
        if (RestorationVersion == previousRestoration) return;
        // A restoration happened during the failure; it is retryable only if the boundary
        // validates again.
        try
        {
            ValidateBoundary();
            RetryableFailure = true;
        }
        catch (Exception validation) when (validation is not OutOfMemoryException)
        {
            // Keeps both the original error and the validation error so neither cause is lost.
            Failure = new AggregateException(
                "Authority rollback did not restore its committed boundary.", error, validation);
        }
    }

    internal void ValidateRegistration()
    {
        RequireIdle();
        ValidateBoundary();
    }

    /// <summary>
    /// Also requires the same scheduler and the same network time on both the clock and the
    /// authority; ownership is not checked at this stage.
    /// </summary>
    internal void ValidatePreparedRegistration(EncounterScheduler expectedScheduler, double networkTime,
        EncounterTerrainEditBatch? terrainBatch = null)
    {
        RequireIdle();
        if (!ReferenceEquals(_scheduler, expectedScheduler) || Clock.NetworkTime != networkTime
            || _authority.NetworkTime != networkTime)
            throw new InvalidOperationException("Prepared domain scheduler or network clock changed.");
        ValidateBoundary(validateOwnership: false, terrainBatch: terrainBatch);
    }

    internal EncounterSpawnIds PrepareSpawnScope(Guid session, ulong scope)
    {
        RequireIdle();
        // Reuses the installed identities when the session matches and the world still holds that
        // session and scope; the supplied scope is then ignored.
        var identities = _spawnSession == session && _spawnScope != 0
            && World.SpawnIds is { } current && current.Session == session
            && current.Scope == _spawnScope ? current : new(session, scope);
        return identities;
    }

    /// <summary>
    /// Sets the world's spawn ids and records them so later boundary checks can detect outside
    /// changes; unlike most members it does not call RequireIdle.
    /// </summary>
    internal void InstallSpawnScope(EncounterSpawnIds identities)
    {
        World.SpawnIds = identities;
        _spawnSession = identities.Session;
        _spawnScope = identities.Scope;
    }

    /// <summary>
    /// A domain belongs to at most one scheduler; Detach requires that same scheduler.
    /// </summary>
    internal void Attach(EncounterScheduler scheduler)
    {
        RequireIdle();
        if (_scheduler != null) throw new InvalidOperationException("Domain is already scheduled.");
        _scheduler = scheduler;
    }

    internal void Detach(EncounterScheduler scheduler)
    {
        RequireIdle();
        if (!ReferenceEquals(_scheduler, scheduler))
            throw new InvalidOperationException("Domain belongs to another scheduler.");
        _scheduler = null;
    }

    private void ValidateBoundary(bool validateOwnership = true,
        EncounterTerrainEditBatch? terrainBatch = null)
    {
        WorldState state = _encounter.State;
        // Once a scope is installed, the world must still carry exactly that session and scope.
        if (_spawnScope != 0 && (state.SpawnIds?.Session != _spawnSession || state.SpawnIds.Scope != _spawnScope))
            throw new InvalidOperationException("Domain spawn namespace changed outside its authority boundary.");
        // Each recorded environment value must match the world; the body catalog is compared by
        // reference.
        if (_encounter.Tick != Clock.CompletedTick || state.SimTime != _simTime ||
            state.EpochSimTime != _epochSimTime || state.GravityModel != _gravityModel ||
            state.Gravity != _gravity || state.SolarSystem.DefinitionIdentity != _systemDefinition ||
            !ReferenceEquals(state.CanonicalBodies?.Catalog, _bodyCatalog))
            throw new InvalidOperationException("Domain clock or environment changed outside its authority boundary.");
        // The next tick must be representable, for example a _simTime so large that adding 1/60
        // rounds back to it fails, and the next evaluation time must lie past the world's current
        // EvalTime.
        if (!double.IsFinite(_simTime + 1.0 / 60) ||
            _simTime + 1.0 / 60 <= _simTime ||
            _simTime + 1.0 / 60 + _epochSimTime <= state.EvalTime)
            throw new InvalidOperationException("Domain time basis cannot resolve its next physical tick.");
        _authority.RequireEncounter(_encounter);
        _authority.ValidatePreparedTerrainBoundary(terrainBatch);
        // Ownership is checked only when a scheduler is attached and the caller asks for it.
        if (validateOwnership) _scheduler?.Ownership.RequireCurrent(this);
    }

    private void PrepareOwnership() => _scheduler?.Ownership.Prepare(this);

    private void CommitOwnership() => _scheduler?.Ownership.Commit(this);

    /// <summary>
    /// Records the status on the domain as well as returning it.
    /// </summary>
    private EncounterDomainAdvance Finish(EncounterDomainStatus status, int bodySteps = 0, int integrations = 0)
    {
        Status = status;
        return new EncounterDomainAdvance(status, bodySteps, integrations);
    }

    private void RequireIdle()
    {
        if (_advancing) throw new InvalidOperationException("Domain changes require a completed work item.");
    }
}
