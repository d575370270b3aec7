/*
 * Admits a prepared star system into the session host as a new authority domain through a prepare,
 * validate and commit sequence. The constructor first captures the host's domain, system and
 * dormant-archive registries and the root world's timing, rules, cheats, colony and mod state. It
 * then builds the new domain runtime and computes the replacement registries.
 * StageJourneyPublication is optional and must come before PrepareOwnership, which registers
 * ownership plans with the scheduler; ValidatePublication then rechecks every capture, and Commit
 * swaps the registries into the host. Dispose cancels and frees the runtime unless Commit ran
 * first.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    /// <summary>
    /// Holds one pending system admission; Commit and Dispose both set _finished, after which
    /// staging, preparation, validation and commit calls all throw.
    /// </summary>
    internal sealed class PreparedAuthoritySystem : IDisposable
    {
        private readonly SessionHost _host;
        private readonly WorldState _root;
        private readonly EncounterScheduler _scheduler;
        private readonly AuthorityDomainRuntime _runtime;
        private readonly string _systemId;
        private readonly ulong _domainId;
        private readonly double _networkTime;
        /// <summary>
        /// The _before fields hold the host's live collections so their identity can be checked,
        /// while the matching Entries arrays are copies taken at construction so in-place edits to
        /// those same collections are caught too.
        /// </summary>
        private readonly List<AuthorityDomainRuntime> _beforeDomains;
        /// <summary>
        /// The _after collections are what Commit assigns to the host; they are separate objects,
        /// so the host's current registries are not touched before commit.
        /// </summary>
        private readonly List<AuthorityDomainRuntime> _afterDomains;
        private readonly Dictionary<string, AuthorityDomainRuntime> _beforeSystems;
        private readonly Dictionary<string, AuthorityDomainRuntime> _afterSystems;
        private readonly Dictionary<string, DormantStellarSystem> _beforeArchives;
        private readonly Dictionary<string, DormantStellarSystem> _afterArchives;
        private readonly AuthorityDomainRuntime[] _domainEntries;
        private readonly KeyValuePair<string, AuthorityDomainRuntime>[] _systemEntries;
        private readonly KeyValuePair<string, DormantStellarSystem>[] _archiveEntries;
        /// <summary>
        /// Copies the root galaxy's dormant systems, which are checked separately from the host's
        /// own archive registry.
        /// </summary>
        private readonly KeyValuePair<string, DormantStellarSystem>[] _rootArchiveEntries;
        private readonly ArchiveBoundary[] _archives;
        private readonly SharedWorldRules _rules;
        private readonly int _cheatsVersion;
        private readonly ColonySharing _colonySharing;
        private readonly WorldModReference[] _mods;
        private readonly double _rootTime;
        private readonly double _rootEpoch;
        /// <summary>
        /// Colony stock versions and recovered-craft signatures are kept for both the root world
        /// and the prepared encounter state, so a change on either side invalidates the admission.
        /// </summary>
        private readonly long _rootColonyStocks;
        private readonly long _preparedColonyStocks;
        private readonly long _rootRecoveredCrafts;
        private readonly long _preparedRecoveredCrafts;
        private readonly PreciseTime _rootUniverse;
        private readonly SolarSystem _rootSystem;
        private readonly string _rootSystemId;
        private readonly string _homeId;
        private readonly EncounterContentContext _content;
        /// <summary>
        /// Null until PrepareOwnership; once set, it blocks further staging and repeated
        /// preparation.
        /// </summary>
        private EncounterScheduler.PreparedRegistration? _registration;
        /// <summary>
        /// Ordinals of every domain as seen at PrepareOwnership, used both to detect later changes
        /// and to align all worlds at Commit.
        /// </summary>
        private OrdinalBoundary[] _ordinals = [];
        /// <summary>
        /// Running maxima of launch and crew ordinals, built from staged minimums and every
        /// domain's state.
        /// </summary>
        private int _launch;
        private int _crew;
        private ulong _nextDomainId;
        /// <summary>
        /// Set only by a ValidatePublication call that completes, and Commit requires it.
        /// </summary>
        private bool _validated;
        private bool _finished;

        internal EncounterSimulator Encounter => _runtime.Encounter;
        internal EncounterDomain Domain => _runtime.Domain;
        internal AuthorityDomainRuntime Runtime => _runtime;
        /// <summary>
        /// Reserved spawn ids come from the scheduler registration, so this throws before
        /// PrepareOwnership.
        /// </summary>
        internal EncounterSpawnIds CaptureReservedSpawnIds() =>
            (_registration ?? throw new InvalidOperationException("Prepare ownership first.")).CaptureReservedSpawnIds();

        internal PreparedAuthoritySystem(SessionHost host, WorldState world)
        {
            // Admission is checked against the incoming world before anything is captured, so a
            // rejected world leaves nothing to release.
            host.ValidateAuthoritySystemAdmission(world);
            _host = host;
            _root = host._session.World;
            _scheduler = host._authorityScheduler;
            _systemId = world.Galaxy.CurrentSystemId;
            _domainId = host._nextAuthorityDomainId;
            // The new domain takes the host's next id, and by default the id after it becomes the
            // next one; StageJourneyPublication may raise it.
            _nextDomainId = _domainId + 1UL;
            _networkTime = _scheduler.NetworkTime;
            _beforeDomains = host._authorityDomains;
            _beforeSystems = host._authoritySystems;
            _beforeArchives = host._authorityArchives;
            _domainEntries = [.. _beforeDomains];
            _systemEntries = [.. _beforeSystems];
            _archiveEntries = [.. _beforeArchives];
            _rootArchiveEntries = [.. _root.Galaxy.DormantSystems];
            // If the destination is dormant both in the host's archive registry and in the root
            // galaxy, both entries must be the same object; a destination found in only one
            // registry, or in neither, passes.
            if (_beforeArchives.TryGetValue(_systemId, out var conflictingArchive) &&
                _root.Galaxy.DormantSystems.TryGetValue(_systemId, out var rootConflict) &&
                !ReferenceEquals(conflictingArchive, rootConflict))
            {
                throw new InvalidOperationException("The destination has conflicting dormant owners.");
            }
            // Boundaries are built from both archive sources, so an archive present in both is
            // captured and validated twice.
            _archives = _archiveEntries
                .Concat(_rootArchiveEntries)
                .Select(pair => new ArchiveBoundary(pair.Value))
                .ToArray();
            _rules = host.Rules.Copy();
            _cheatsVersion = _root.PlayerCheatsVersion;
            _colonySharing = _root.ColonySharing;
            _mods = [.. _root.ContentMods];
            _rootTime = _root.SimTime;
            _rootEpoch = _root.EpochSimTime;
            _rootUniverse = _root.UniverseTime;
            _rootColonyStocks = _root.ColonyStocks.Version;
            _rootRecoveredCrafts = VesselWire.RecoveredCraftSignature(_root, true);
            _rootSystem = _root.SolarSystem;
            _rootSystemId = _root.Galaxy.CurrentSystemId;
            _homeId = _root.Galaxy.HomeSystemId;
            // The runtime is built after all root captures, so the prepared colony version and
            // recovered-craft signature below describe the freshly built state.
            _runtime = host.BuildAuthoritySystemRuntime(world, _domainId, _networkTime);
            _preparedColonyStocks = Encounter.State.ColonyStocks.Version;
            _preparedRecoveredCrafts = VesselWire.RecoveredCraftSignature(Encounter.State, true);
            // From here on, a failure releases the runtime's terrain and body cursor before
            // rethrowing, because a constructor that throws returns no object that Dispose could
            // be called on.
            try
            {
                _content = new EncounterContentContext(Encounter.CheckpointSimulator(), false);
                _afterDomains = [.. _beforeDomains, _runtime];
                // The destination is added under its id with ordinal key comparison, and it is
                // removed from the archive copy because it becomes an active domain instead of a
                // dormant one.
                _afterSystems = new Dictionary<string, AuthorityDomainRuntime>(_beforeSystems, StringComparer.Ordinal)
                { [_systemId] = _runtime };
                _afterArchives = new Dictionary<string, DormantStellarSystem>(_beforeArchives, StringComparer.Ordinal);
                _afterArchives.Remove(_systemId);
                // This first check also enforces the destination settings rules before the object
                // is handed out.
                ValidateHostBoundary();
            }
            catch
            {
                ReleaseResources();
                throw;
            }
        }

        /// <summary>
        /// Replaces the archive set and next domain id that Commit will publish. It is allowed only
        /// before PrepareOwnership, and nextDomainId must exceed the admitted domain's id. Minimums
        /// only raise the targets: with _launch at 0, minimumLaunch 12 gives 12, and a domain
        /// ordinal of 15 found later in PrepareOwnership gives 15.
        /// </summary>
        internal void StageJourneyPublication(
            IReadOnlyDictionary<string, DormantStellarSystem> archives,
            ulong nextDomainId,
            int minimumLaunch,
            int minimumCrew)
        {
            if (_registration is not null || _finished || nextDomainId <= _domainId)
                throw new InvalidOperationException("Stage journey publication before ownership preparation.");
            _afterArchives.Clear();
            foreach (var entry in archives)
                _afterArchives.Add(entry.Key, entry.Value);
            // The destination is removed even if the caller's archives include it, which matches
            // the constructor's rule.
            _afterArchives.Remove(_systemId);
            _nextDomainId = nextDomainId;
            _launch = Math.Max(_launch, minimumLaunch);
            _crew = Math.Max(_crew, minimumCrew);
        }

        /// <summary>
        /// Records each domain's launch and crew ordinals, including the new domain's, folds them
        /// into the maxima, and registers this domain's plan with the scheduler.
        /// </summary>
        internal void PrepareOwnership(params EncounterOwnershipPlan[] otherPlans)
        {
            if (_finished || _registration is not null) throw new InvalidOperationException("System ownership is already prepared or closed.");
            ArgumentNullException.ThrowIfNull(otherPlans);
            ValidateHostBoundary();
            _ordinals = new OrdinalBoundary[_afterDomains.Count];
            for (int index = 0; index < _ordinals.Length; index++)
            {
                WorldState source = _afterDomains[index].Encounter.State;
                _ordinals[index] = new OrdinalBoundary(source, source.NextLaunchOrdinal, source.NextCrewOrdinal);
                _launch = Math.Max(_launch, source.NextLaunchOrdinal);
                _crew = Math.Max(_crew, source.NextCrewOrdinal);
            }
            // The caller's plans keep their order and this system's plan goes last, so an empty
            // otherPlans gives a single-plan registration.
            EncounterOwnershipPlan[] plans = new EncounterOwnershipPlan[otherPlans.Length + 1];
            Array.Copy(otherPlans, plans, otherPlans.Length);
            plans[^1] = new EncounterOwnershipPlan(
                Domain,
                Encounter.State,
                Encounter.State.Vessels,
                Encounter.Pilots,
                Encounter.State.RopePairs);
            _registration = _scheduler.PrepareRegistration(Domain, plans);
        }

        internal void ValidatePublication()
            => ValidatePublication(null);

        /// <summary>
        /// Must follow PrepareOwnership. _validated is cleared first, so any throw below keeps
        /// Commit blocked until a later validation completes. The registration checks its installed
        /// state against the optional terrain batch, and each recorded world must still show its
        /// captured ordinals.
        /// </summary>
        internal void ValidatePublication(EncounterTerrainEditBatch? terrainBatch)
        {
            _validated = false;
            if (_registration is null) throw new InvalidOperationException("Prepare system ownership before publication.");
            ValidateHostBoundary();
            _registration.ValidateInstalled(terrainBatch);
            foreach (var item in _ordinals)
            {
                if (item.World.NextLaunchOrdinal != item.Launch || item.World.NextCrewOrdinal != item.Crew)
                    throw new InvalidOperationException("System admission ordinals changed.");
            }
            _validated = true;
        }

        internal void Commit()
            => Commit(null);

        /// <summary>
        /// Commits the scheduler registration first. It then publishes the precomputed registries,
        /// takes the destination out of the root galaxy's dormant set and advances the next domain
        /// id. The host boundary is not rechecked here; Commit only requires a completed
        /// ValidatePublication. Every domain world then gets the same next ordinals: with world
        /// ordinals 9 and 15 and a staged minimum of 12, both worlds continue from 15.
        /// </summary>
        internal void Commit(EncounterTerrainEditBatch? terrainBatch)
        {
            if (_finished || !_validated) throw new InvalidOperationException("Validate system admission before committing.");
            _registration!.Commit(terrainBatch);
            _host._authorityDomains = _afterDomains;
            _host._authoritySystems = _afterSystems;
            _host._authorityArchives = _afterArchives;
            _root.Galaxy.TakeDormant(_systemId);
            _host._nextAuthorityDomainId = _nextDomainId;
            foreach (var item in _ordinals)
            {
                item.World.NextLaunchOrdinal = _launch;
                item.World.NextCrewOrdinal = _crew;
            }
            // Marks host provenance dirty because the registries and ordinals have changed.
            _host._provenanceDirty = true;
            _finished = true;
        }

        /// <summary>
        /// Does nothing after Commit or an earlier Dispose; otherwise it cancels any registration
        /// and releases the runtime's resources.
        /// </summary>
        public void Dispose()
        {
            if (_finished) return;
            _registration?.Cancel();
            ReleaseResources();
            _finished = true;
        }

        /// <summary>
        /// The body cursor is released only when both the history and the cursor exist.
        /// </summary>
        private void ReleaseResources()
        {
            _runtime.Terrain.Dispose();
            var history = _runtime.BodyHistory;
            if (history is not null)
            {
                var cursor = _runtime.BodyCursor;
                if (cursor is not null)
                    history.Release(cursor);
            }
        }

        /// <summary>
        /// Throws unless every construction-time capture still holds: world, scheduler, network
        /// time, next domain id, registry objects and contents, root timing and system ids, rules,
        /// cheats, colony, mod and recovered-craft state, content checkpoint and archives. It then
        /// reruns admission on the prepared state, which must be a shared, non-private timeline
        /// with no world cheats and with rules, player cheats and colony sharing matching the root.
        /// </summary>
        private void ValidateHostBoundary()
        {
            if (_finished || !ReferenceEquals(_host._session.World, _root) ||
                !ReferenceEquals(_host._authorityScheduler, _scheduler) ||
                _scheduler.NetworkTime != _networkTime ||
                _host._nextAuthorityDomainId != _domainId ||
                !ReferenceEquals(_host._authorityDomains, _beforeDomains) ||
                !ReferenceEquals(_host._authoritySystems, _beforeSystems) ||
                !ReferenceEquals(_host._authorityArchives, _beforeArchives) ||
                !ReferenceEquals(_root.SolarSystem, _rootSystem) ||
                _root.SimTime != _rootTime || _root.EpochSimTime != _rootEpoch ||
                _root.UniverseTime != _rootUniverse ||
                _root.Galaxy.CurrentSystemId != _rootSystemId || _root.Galaxy.HomeSystemId != _homeId ||
                !_rules.SameAs(_host.Rules) ||
                _root.PlayerCheatsVersion != _cheatsVersion ||
                !ReferenceEquals(_root.ColonySharing, _colonySharing) ||
                _root.ColonyStocks.Version != _rootColonyStocks ||
                Encounter.State.ColonyStocks.Version != _preparedColonyStocks ||
                VesselWire.RecoveredCraftSignature(_root, true) != _rootRecoveredCrafts ||
                VesselWire.RecoveredCraftSignature(Encounter.State, true) != _preparedRecoveredCrafts ||
                !_mods.SequenceEqual(_root.ContentMods) ||
                !_content.IsCurrent(Encounter.CheckpointSimulator()))
                throw new InvalidOperationException("Prepared system admission boundary changed.");
            // Domains are compared by position, so a reorder counts as a change.
            if (_beforeDomains.Count != _domainEntries.Length) throw new InvalidOperationException("Host domains changed.");
            for (int index = 0; index < _domainEntries.Length; index++)
                if (!ReferenceEquals(_beforeDomains[index], _domainEntries[index])) throw new InvalidOperationException("Host domains changed.");
            RequireEntries(_beforeSystems, _systemEntries);
            RequireEntries(_beforeArchives, _archiveEntries);
            RequireEntries(_root.Galaxy.DormantSystems, _rootArchiveEntries);
            foreach (var archive in _archives) archive.Validate();
            _host.ValidateAuthoritySystemAdmission(Encounter.State);
            if (!Encounter.State.SharedWorld || Encounter.State.PrivateTimeline ||
                !_rules.SameAs(Encounter.State.SharedRules) ||
                !WorldCheats.Capture(Encounter.State).IsNone ||
                !Encounter.State.SamePlayerCheats(_root.PlayerCheats) ||
                !Encounter.State.ColonySharing.SameAs(_root.ColonySharing))
                throw new InvalidOperationException("Prepared destination settings changed.");
        }

        /// <summary>
        /// Equal counts plus every expected key mapping to the same object mean the registry holds
        /// exactly the captured keys and values, so added, removed or swapped entries all throw.
        /// </summary>
        private static void RequireEntries<T>(
            IReadOnlyDictionary<string, T> source,
            KeyValuePair<string, T>[] expected) where T : class
        {
            if (source.Count != expected.Length) throw new InvalidOperationException("Host registry changed.");
            foreach (var pair in expected)
                if (!source.TryGetValue(pair.Key, out var current) || !ReferenceEquals(current, pair.Value))
                    throw new InvalidOperationException("Host registry changed.");
        }

        private readonly record struct OrdinalBoundary(WorldState World, int Launch, int Crew);

        /// <summary>
        /// Captures one dormant system so that admission can detect edits to its terrain or
        /// membership.
        /// </summary>
        private sealed class ArchiveBoundary
        {
            private readonly DormantStellarSystem _archive;
            private readonly SolarSystem.TerrainSnapshot _terrain;
            private readonly Vessel[] _vessels;
            private readonly RopePair[] _ropes;

            internal ArchiveBoundary(DormantStellarSystem archive)
            {
                _archive = archive;
                _terrain = archive.System.CaptureTerrainState();
                _vessels = [.. archive.Vessels];
                _ropes = [.. archive.RopePairs];
            }

            /// <summary>
            /// The terrain check is delegated to the snapshot; vessels and ropes must match by
            /// count and by reference at each index, so a reorder also fails.
            /// </summary>
            internal void Validate()
            {
                _terrain.ValidateTarget(_archive.System);
                if (_archive.Vessels.Count != _vessels.Length || _archive.RopePairs.Count != _ropes.Length)
                    throw new InvalidOperationException("Dormant system membership changed during admission.");
                for (int index = 0; index < _vessels.Length; index++)
                    if (!ReferenceEquals(_archive.Vessels[index], _vessels[index]))
                        throw new InvalidOperationException("Dormant vessels changed.");
                for (int index = 0; index < _ropes.Length; index++)
                    if (!ReferenceEquals(_archive.RopePairs[index], _ropes[index]))
                        throw new InvalidOperationException("Dormant ropes changed.");
            }
        }
    }
    /// <summary>
    /// Tracks background work for a system: its overlay, a build task that starts already
    /// completed, an optional body catalog and whether a failure has been logged.
    /// </summary>
    private sealed class SystemWarmup
    {
        required public GalaxyOverlay Overlay { get; init; }
        public Task Build = Task.CompletedTask;
        public IReadOnlyList<BodyDef>? Catalog;
        public bool FailureLogged;
    }

    /// <summary>
    /// A peer's pending request for one or more systems, with callbacks for retrying it and for
    /// when it is superseded.
    /// </summary>
    private sealed record AwaitingSystem(IReadOnlyList<string> SystemIds, Peer Requester, object Key,
        string Subject, Action Retry, Action Superseded)
    {
        /// <summary>
        /// The primary id is the first entry, so SystemIds needs at least one element whenever this
        /// is read.
        /// </summary>
        internal string SystemId => SystemIds[0];
    }
}
