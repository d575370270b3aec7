using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>What one scheduler pump did: the fixed ticks completed across domains and the body steps spent.</summary>
internal readonly record struct EncounterScheduleProgress(int Ticks, int BodySteps, bool BudgetExhausted);

/// <summary>
/// Runs every live encounter domain of a host on one network clock: the domains observe the same time, are served
/// in turn from a rotating start, and their craft and pilots are owned through one ledger.
/// </summary>
internal sealed class EncounterScheduler
{
    private readonly List<EncounterDomain> _domains = new();
    private readonly int _maximumDomains;

    internal EncounterScheduler(double networkTime, int maximumDomains, int maximumVessels, int maximumPilots,
        Guid spawnSession, ulong nextSpawnScope, WorkBudgetClock clock)
    {
        if (!double.IsFinite(networkTime)) throw new ArgumentOutOfRangeException(nameof(networkTime));
        if (maximumDomains < 1) throw new ArgumentOutOfRangeException(nameof(maximumDomains));
        // Scope 0 means "none installed" to a domain, so scopes are handed out from 1.
        if (nextSpawnScope == 0) throw new ArgumentOutOfRangeException(nameof(nextSpawnScope));
        NetworkTime = networkTime;
        _maximumDomains = maximumDomains;
        Ownership = new EncounterOwnership(maximumVessels, maximumPilots);
        SpawnSession = spawnSession;
        NextSpawnScope = nextSpawnScope;
        Clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    internal EncounterOwnership Ownership { get; }
    internal WorkBudgetClock Clock { get; set; }
    internal double NetworkTime { get; private set; }
    internal Guid SpawnSession { get; }
    internal ulong NextSpawnScope { get; private set; }

    /// <summary>Where the next pump starts serving, so no domain is always first; a restart keeps it.</summary>
    internal int NextIndex { get; private set; }

    internal IReadOnlyList<EncounterDomain> Domains => _domains;

    internal ulong ReserveSpawnScope() => NextSpawnScope++;

    internal void RestoreNextIndex(int index)
    {
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
        NextIndex = _domains.Count == 0 ? 0 : index % _domains.Count;
    }

    internal void Add(EncounterDomain domain)
    {
        ArgumentNullException.ThrowIfNull(domain);
        if (_domains.Count >= _maximumDomains) throw new InvalidOperationException("Too many encounter domains.");
        domain.Attach(this);
        try { Ownership.Add(domain); }
        catch
        {
            domain.Detach(this);
            throw;
        }
        _domains.Add(domain);
        // A domain that brings its own scope of this session holds it: later domains get scopes after it.
        if (domain.World.SpawnIds is { } ids && ids.Session == SpawnSession && ids.Scope >= NextSpawnScope) NextSpawnScope = ids.Scope + 1;
    }

    internal void Remove(EncounterDomain domain)
    {
        int index = _domains.IndexOf(domain);
        if (index < 0) return;
        Ownership.Remove(domain);
        domain.Detach(this);
        _domains.RemoveAt(index);
        if (index < NextIndex) NextIndex--;
        if (NextIndex >= _domains.Count) NextIndex = 0;
    }

    /// <summary>Moves the network clock on; a time earlier than the clock already holds changes nothing.</summary>
    internal void ObserveNetworkTime(double networkTime)
    {
        if (!double.IsFinite(networkTime)) throw new ArgumentOutOfRangeException(nameof(networkTime));
        if (networkTime <= NetworkTime) return;
        NetworkTime = networkTime;
        foreach (var domain in _domains)
            if (domain.Failure == null) domain.ObserveNetworkTime(networkTime);
    }

    /// <summary>An empty world owes no ticks for the time nobody was there: every domain is reanchored at the time.</summary>
    internal void HoldStill(double networkTime)
    {
        if (!double.IsFinite(networkTime)) throw new ArgumentOutOfRangeException(nameof(networkTime));
        NetworkTime = Math.Max(NetworkTime, networkTime);
        foreach (var domain in _domains)
            if (domain.Failure == null) domain.HoldStill(NetworkTime);
    }

    /// <summary>Records the domain's current craft and pilots as its own, after a change made outside a tick.</summary>
    internal void CommitMembership(EncounterDomain domain, double networkTime)
    {
        ObserveNetworkTime(networkTime);
        Ownership.Prepare(domain);
        Ownership.Commit(domain);
    }

    /// <summary>
    /// Serves the domains in turn from <see cref="NextIndex"/>, each for at most <paramref name="ticksPerDomain"/> owed
    /// ticks, until they owe none or the pump has spent <paramref name="maximumMilliseconds"/>.
    /// </summary>
    internal EncounterScheduleProgress Pump(double networkTime, int ticksPerDomain, int maximumBodySteps,
        double maximumMilliseconds)
    {
        ObserveNetworkTime(networkTime);
        long started = Clock.Start();
        int ticks = 0, bodySteps = 0, count = _domains.Count;
        for (int served = 0; served < count; served++)
        {
            var domain = _domains[(NextIndex + served) % count];
            for (int tick = 0; tick < ticksPerDomain; tick++)
            {
                double left = maximumMilliseconds - Clock.ElapsedMilliseconds(started, ticks, bodySteps);
                if (left <= 0)
                {
                    NextIndex = (NextIndex + served) % count;
                    return new EncounterScheduleProgress(ticks, bodySteps, true);
                }
                ulong before = domain.Clock.CompletedTick;
                var advance = domain.Advance(maximumBodySteps, left, Clock);
                bodySteps += advance.BodyStepBudgetUsed;
                if (domain.Clock.CompletedTick == before) break;
                ticks++;
            }
        }
        if (count > 0) NextIndex = (NextIndex + 1) % count;
        return new EncounterScheduleProgress(ticks, bodySteps, false);
    }

    /// <summary>
    /// Stages a new domain's ownership with the other domains' plans: the domain joins the scheduler only when the
    /// registration commits, and is let go again when it is cancelled.
    /// </summary>
    internal PreparedRegistration PrepareRegistration(EncounterDomain domain, params EncounterOwnershipPlan[] plans)
    {
        if (_domains.Contains(domain)) throw new InvalidOperationException("Domain is already scheduled.");
        if (_domains.Count >= _maximumDomains) throw new InvalidOperationException("Too many encounter domains.");
        domain.Attach(this);
        try
        {
            var spawnIds = domain.PrepareSpawnScope(SpawnSession, NextSpawnScope);
            var batch = Ownership.PrepareBatch(plans);
            if (spawnIds.Scope == NextSpawnScope) NextSpawnScope++;
            return new PreparedRegistration(this, domain, batch, spawnIds, NetworkTime);
        }
        catch
        {
            domain.Detach(this);
            throw;
        }
    }

    internal sealed class PreparedRegistration
    {
        private readonly EncounterScheduler _scheduler;
        private readonly EncounterDomain _domain;
        private readonly EncounterOwnership.PreparedBatch _batch;
        private readonly EncounterSpawnIds _spawnIds;
        private readonly double _networkTime;
        private bool _finished;

        internal PreparedRegistration(EncounterScheduler scheduler, EncounterDomain domain,
            EncounterOwnership.PreparedBatch batch, EncounterSpawnIds spawnIds, double networkTime)
        {
            _scheduler = scheduler;
            _domain = domain;
            _batch = batch;
            _spawnIds = spawnIds;
            _networkTime = networkTime;
        }

        /// <summary>The spawn identities reserved for the new domain, installed when it commits.</summary>
        internal EncounterSpawnIds CaptureReservedSpawnIds() => _spawnIds;

        internal void ValidateInstalled(EncounterTerrainEditBatch? terrainBatch = null)
        {
            if (_finished) throw new InvalidOperationException("Registration is already finished.");
            if (_scheduler.NetworkTime != _networkTime)
                throw new InvalidOperationException("The network clock moved since the registration was prepared.");
            _domain.ValidatePreparedRegistration(_scheduler, _networkTime, terrainBatch);
            _batch.ValidateInstalled();
        }

        internal void Commit(EncounterTerrainEditBatch? terrainBatch = null)
        {
            ValidateInstalled(terrainBatch);
            _batch.Commit();
            _domain.InstallSpawnScope(_spawnIds);
            _scheduler._domains.Add(_domain);
            _finished = true;
        }

        internal void Cancel()
        {
            if (_finished) return;
            _batch.Cancel();
            _domain.Detach(_scheduler);
            _finished = true;
        }
    }
}
