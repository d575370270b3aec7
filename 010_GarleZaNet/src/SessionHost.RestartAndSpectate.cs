/*
 * Handles stored-craft operations from peers, retries failed authority domains with bounded
 * backoff, writes and reads a restart checkpoint of every authority domain, and routes spectate
 * requests. A stored-craft request first passes HandleRecoveredCraftOperation, which checks the
 * revision and decodes any refit design. OperateRecoveredCraft then runs the change in the peer's
 * domain world, resets that encounter, commits domain membership and re-tags ownership.
 * RecoverAuthorityDomains works from state kept on each AuthorityDomainRuntime (observed failure,
 * attempt count, next retry time), so it must be called repeatedly to make progress.
 * PrepareRestart gathers every domain, the protection zones, last-flown craft and journeys into
 * one checkpoint, and RestoreAuthority rebuilds the scheduler and runtimes from one, disposing
 * everything if any step throws.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
using GarleZa.Persistence;

namespace GarleZa.Net;

/// <summary>
/// A session others connect to, run by a playing host or as a dedicated server. This layer separates
/// WHO sent a message (the connection) from WHAT it is, tags objects with who owns them, and keeps
/// the shared authority running and restartable.
/// </summary>
public sealed partial class SessionHost
{
    /// <summary>
    /// Returns false with a refusal when no runtime serves the peer, the craft is missing or lies
    /// in another star system, the operation name is unknown, or the world call refuses. On success
    /// the encounter is reset after the outside change, membership is committed at Now, owner tags
    /// are updated and world items are republished.
    /// </summary>
    private bool OperateRecoveredCraft(
        string peerId,
        string id,
        long revision,
        string operation,
        GarleZa.Core.Rocket.Blueprint.GridBlueprint? design,
        out string? refusal)
    {
        refusal = null;
        // The host uses the root runtime and other peers use their own runtime. An unknown peer id
        // gives null, which is refused just below.
        AuthorityDomainRuntime? runtime = peerId == HostPeerId
            ? _rootAuthorityRuntime
            : PeerById(peerId) is { } authorityPeer ? AuthorityRuntimeForPeer(authorityPeer.Id) : null;
        if (runtime == null)
        {
            refusal = Loc.Wire("The shared world is unavailable.");
            return false;
        }
        WorldState world = runtime.Encounter.State;
        // The domain world takes the session's progression program before any operation runs on
        // it.
        world.Progression.Program = _session.World.Progression.Program;
        string owner = PlayerKey(peerId);
        if (!world.RecoveredCrafts.TryGetValue(id, out RecoveredCraft? craft) ||
            craft.StarSystemId != world.Galaxy.CurrentSystemId)
        {
            refusal = Loc.Wire("Travel to the stored craft's star system before servicing it.");
            return false;
        }
        // Runs both before and after the operation. A refused operation returns early and skips
        // the second call.
        ShareRecoveredServiceSequences();
        // Taken before the operation because deploying can change ActiveVesselId; it is put back
        // for non-host peers further down.
        string? preservedActive = world.ActiveVesselId;
        bool ok;
        // "reuse" and "refit" must match exactly. Any other string is parsed case-insensitively as
        // a RecoveredCraftService and must also be a defined value, so "99" parses but is refused.
        // "refit" without a design falls through to the parse and is refused unless it names a
        // service.
        if (operation == "reuse")
            ok = SavegameAdapter.TryDeployRecoveredCraft(world, id, owner, revision, out refusal);
        else if (operation == "refit" && design != null)
            ok = world.TryRefitRecoveredCraft(id, owner, revision, design, out refusal);
        else if (Enum.TryParse(operation, true, out RecoveredCraftService s) && Enum.IsDefined(s))
            ok = world.TryServiceRecoveredCraft(id, owner, revision, s, out refusal);
        else { refusal = Loc.Wire("Unknown stored vehicle operation."); return false; }
        if (!ok) return false;
        ShareRecoveredServiceSequences();
        // Runs only after a successful change, so the encounter and scheduler see the new world
        // before tags are set and broadcasts go out.
        runtime.Encounter.ResetAfterExternalMutation();
        _authorityScheduler!.CommitMembership(runtime.Domain, Now);
        // After a refit, every stored craft this owner key holds is re-tagged to the peer, not
        // only the one refit.
        if (operation == "refit")
        {
            foreach (RecoveredCraft other in world.RecoveredCrafts.Values)
                if (other.OwnerKey == owner) TagParts(other.Craft, peerId, false);
        }
        // Tags and broadcasts happen only if the deployed craft exists in the world under the same
        // id.
        if (operation == "reuse" && world.ById(id) is { } deployed)
        {
            TagParts(deployed, peerId, false);
            TagCrew(deployed, peerId);
            if (peerId != HostPeerId)
            {
                // The host's active craft stays as it was; the deploying player holds the lease.
                world.ActiveVesselId = preservedActive;
                GrantLease(deployed, peerId);
            }
            BroadcastVesselAdded(deployed, false, world);
            if (PeerById(peerId) is { } owned) CommitAuthorityFocus(owned, id, true);
        }
        PublishWorldItems(world);
        return true;
    }

    /// <summary>
    /// Returns null on success or the refusal text. The revision must be a non-negative integer
    /// readable as a long, so a missing, fractional or negative value is refused before any lookup.
    /// </summary>
    private string? HandleRecoveredCraftOperation(Peer peer, JsonObject message, string operation, string id)
    {
        // A stored craft's revision is not tied to a vessel id: deploying changes the owning vessel.
        if (message["revision"] is not JsonValue revisionValue ||
            !revisionValue.TryGetValue<long>(out long revision) ||
            revision < 0) return Loc.Wire("Invalid stored vehicle service revision.");
        GarleZa.Core.Rocket.Blueprint.GridBlueprint? design = null;
        if (operation == "refit")
        {
            string blueprint = NetProtocol.Str(message, "bp");
            // The cap applies to the length of the encoded string, before any decoding is
            // attempted.
            if (blueprint.Length > 3932160) return SessionClient.LaunchTooLargeRefusal;
            // Any decode exception becomes a refusal carrying its message instead of propagating
            // to the caller.
            try { design = DecodeLaunchDesign(blueprint); }
            catch (Exception e) { return Loc.Wire("The refit design could not be read: {0}", e.Message); }
        }
        if (!OperateRecoveredCraft(peer.Id, id, revision, operation, design, out string? refusal)) return refusal;
        return null;
    }

    /// <summary>
    /// Each call checks every domain once. It reports a restoration once per version change,
    /// handles each new failure object once, retries when its scheduled time has passed, and stops
    /// recovery for good when a failure is not retryable, has already used three attempts, or its
    /// retry throws.
    /// </summary>
    private void RecoverAuthorityDomains()
    {
        for (int i = 0; i < _authorityDomains.Count; i++)
        {
            AuthorityDomainRuntime runtime = _authorityDomains[i];
            var domain = runtime.Domain;
            // Only the root domain tells the session it was restored, and only once per
            // RestorationVersion change.
            if (runtime.ObservedRestoration != domain.RestorationVersion)
            {
                runtime.ObservedRestoration = domain.RestorationVersion;
                if (runtime.Root) _session.NotifyAuthorityRestored();
            }
            if (domain.Failure is { } failure)
            {
                // Compared by reference, so the same failure object seen on later passes is not
                // scheduled again.
                if (!ReferenceEquals(runtime.ObservedFailure, failure))
                {
                    runtime.ObservedFailure = failure;
                    // The window starts at the first failure after a reset. Attempts return to
                    // zero only once the domain is healthy at least 60 units of Now after that
                    // start.
                    if (runtime.RecoveryAttempts == 0) runtime.RecoveryWindowStart = Now;
                    Log?.Invoke($"Authority domain {domain.Id} failed at tick {domain.Clock.CompletedTick}: {failure}");
                    // Backoff doubles: with 0, 1 and 2 attempts used, the retry waits 0.25, 0.5
                    // and 1.0 after Now. When a new failure arrives after 3 attempts, recovery
                    // stops.
                    if (!domain.RetryableFailure || runtime.RecoveryAttempts >= 3)
                        StopAuthorityRecovery(runtime);
                    else
                        runtime.NextRecoveryTime = Now + 0.25 * (1 << runtime.RecoveryAttempts);
                }
                if (Now < runtime.NextRecoveryTime) continue;
                // Counted before the retry, so a retry that throws still uses up an attempt.
                runtime.RecoveryAttempts++;
                try
                {
                    // Each pilot's navigation is limited to the encounter's own state before the
                    // retry; every dropped navigation is logged.
                    foreach (EncounterPilot pilot in runtime.Encounter.Pilots)
                        if (pilot.Navigation.KeepWithin(runtime.Encounter.State))
                            Log?.Invoke($"Authority domain {domain.Id}: dropped {pilot.Id}'s navigation from another star system.");
                    domain.RetryRecoveredFailure();
                    // Clearing the observed failure lets a later failure be seen as new. The
                    // infinite next time keeps the domain waiting until then.
                    runtime.ObservedFailure = null;
                    runtime.NextRecoveryTime = double.PositiveInfinity;
                    Log?.Invoke($"Authority domain {domain.Id} rollback validated; retrying ({runtime.RecoveryAttempts}).");
                }
                catch (Exception stepFailure) when (stepFailure is not OutOfMemoryException)
                {
                    Log?.Invoke($"Authority domain {domain.Id} recovery rejected: {stepFailure}");
                    StopAuthorityRecovery(runtime);
                }
            }
            else
            {
                // A healthy domain forgets its last failure.
                runtime.ObservedFailure = null;
                if (Now - runtime.RecoveryWindowStart >= 60) runtime.RecoveryAttempts = 0;
            }
        }
    }

    /// <summary>
    /// Set by StopAuthorityRecovery and never cleared in this class.
    /// </summary>
    public bool AuthorityStopped { get; private set; }
    public string? AuthorityStopReason { get; private set; }

    /// <summary>
    /// Ends retries for one domain and marks the whole authority stopped. The first reason recorded
    /// is kept (??=), and the host, when not dedicated, plus each joined peer are told.
    /// </summary>
    private void StopAuthorityRecovery(AuthorityDomainRuntime runtime)
    {
        runtime.NextRecoveryTime = double.PositiveInfinity;
        AuthorityStopped = true;
        AuthorityStopReason ??= runtime.Domain.Failure is { } failure
            ? $"domain {runtime.Domain.Id}: {failure.GetType().Name}: {failure.Message}"
            : $"domain {runtime.Domain.Id}: recovery rejected";
        string stopped = Loc.Wire("A server simulation stopped after an error. Saving is suspended; please report this.");
        if (!Dedicated) NotifyHost(stopped);
        foreach (Peer livePeer in _peers)
            if (livePeer.Joined) Notify(livePeer, stopped);
    }

    // ---- restart -------------------------------------------------------------------------

    /// <summary>The exact recovery state of the current authority, already encoded for transfer.</summary>
    internal byte[] CaptureRestart()
        => Authority.SessionRestartCheckpointCodec.Finish(PrepareRestart());

    /// <summary>
    /// Captures the recovery state as owned managed objects, ready to be encoded.
    /// </summary>
    internal Authority.SessionRestartCheckpointCodec.Prepared PrepareRestart()
    {
        // All three must exist, or there is nothing to capture and the method throws.
        if (_authorityScheduler == null || _rootAuthorityRuntime == null || _authorityTerrainJournal == null)
            throw new InvalidOperationException("No authority to save.");
        // Network time is brought up to Now first, so the checkpoint's NetworkTime matches the
        // moment of capture.
        _authorityScheduler.ObserveNetworkTime(Now);
        using (HostProfile.Measure("Restart.Sources"))
            CaptureAuthoritySaveSources();
        // Captured once and reused for the root domain entry and for the session-level system and
        // terrain sequence.
        CanonicalTerrainBaseline rootBaseline = _authorityTerrainJournal.CaptureBaseline();
        var domains = new Authority.RestartDomainCheckpoint[_authorityDomains.Count];
        for (int i = 0; i < domains.Length; i++)
        {
            AuthorityDomainRuntime source = _authorityDomains[i];
            // Only non-root domains use their own journal's baseline, and only they get an
            // environment record below.
            CanonicalTerrainBaseline baseline = source.Root
                ? rootBaseline
                : source.TerrainJournal.CaptureBaseline();
            EncounterSimulator captured;
            using (HostProfile.Measure("Restart.Copy"))
                captured = source.Terrain.CaptureRestartCheckpoint(
                    baseline, MaximumIndexedArtBytes);
            // Predictions of bubbles without a journey are saved as ordinary craft at the bubble's time.
            foreach (Bubble bubble in _bubbles.Values)
            {
                // Only bubbles with no journey that belong to this domain are converted.
                if (bubble.Journey != null || !ReferenceEquals(bubble.Runtime, source)) continue;
                foreach (string id in bubble.Vessels)
                {
                    // Only vessels still marked Remote in the captured encounter are changed. Each
                    // one is relabelled by the gap between capture time and bubble time, for
                    // example 1000 − 940 = 60, and then cleared of timeline time and remote and
                    // ghost flags.
                    if (captured.State.ById(id) is not { Remote: true } craft) continue;
                    WorldState.RelabelVessel(craft, captured.State.SimTime - bubble.BubbleTime);
                    craft.TimelineTime = double.NaN;
                    craft.Remote = false;
                    craft.Ghost = false;
                }
            }
            // The root domain gets a null environment. Every other domain carries its system id,
            // baseline sequence, a system built from its baseline, and its body history.
            domains[i] = new Authority.RestartDomainCheckpoint(
                source.Domain.Id, source.Domain.Epoch,
                captured,
                source.Domain.Clock,
                null, null, null, 1, 1,
                source.Root ? null : new Authority.RestartSystemEnvironment(
                    source.Encounter.State.Galaxy.CurrentSystemId, baseline.Revision.Sequence,
                    baseline.CreateSystem(), source.BodyHistory));
        }
        SolarSystem system = rootBaseline.CreateSystem();
        string safeZones;
        using (HostProfile.Measure("Restart.Protection"))
            safeZones = CaptureRestartProtection();
        var lastFlown = CaptureLastFlown();
        IReadOnlyList<Authority.RestartJourneyCheckpoint> journeys;
        using (HostProfile.Measure("Restart.Journeys"))
            journeys = CaptureJourneys();
        var checkpoint = new Authority.SessionRestartCheckpoint(
            _rootAuthorityRuntime.Domain.Id, _nextAuthorityDomainId,
            _authorityScheduler.NetworkTime, _authorityScheduler.SpawnSession,
            _authorityScheduler.NextSpawnScope, _authorityScheduler.NextIndex,
            rootBaseline.Revision.Sequence, system, _authorityBodyHistory, safeZones,
            domains, lastFlown, _authorityArchives, journeys, null, null);
        Authority.EncounterContentContext content;
        using (HostProfile.Measure("Restart.Content"))
            content = RestartContent();
        using (HostProfile.Measure("Restart.Prepare"))
            return Authority.SessionRestartCheckpointCodec.Prepare(checkpoint, content);
    }

    /// <summary>
    /// Reuses the cached content context while the input tuple is unchanged and the context reports
    /// itself current for the simulator. Otherwise a new context is built and cached.
    /// </summary>
    private Authority.EncounterContentContext RestartContent()
    {
        SolarSystem currentSystem = _session.Sim.State.SolarSystem;
        var inputs = (9, currentSystem.LengthScale, (int)currentSystem.TerrainGeneration);
        Authority.EncounterContentContext? current = _restartContent;
        if (current is not null && _restartContentInputs == inputs &&
            current.IsCurrent(_session.Sim))
            return current;
        _restartContent = new Authority.EncounterContentContext(_session.Sim, acceptDifferences: true);
        _restartContentInputs = inputs;
        return _restartContent;
    }

    /// <summary>
    /// Launch protection is simulation state and must survive a restart. It is gathered from the
    /// shared world, every other domain and every dormant star system.
    /// </summary>
    private string CaptureRestartProtection()
    {
        // Starts from the shared world's capture. Other domains add their solid, arrivals and
        // pairs entries; dormant archives add only solid and arrivals. Each node is deep-cloned
        // because a System.Text.Json node can belong to only one parent array.
        var merged = _session.SafeZones.CaptureRestart(_session.World);
        foreach (AuthorityDomainRuntime runtime in _authorityDomains)
        {
            if (runtime.Root) continue;
            JsonObject checkpoint = _session.SafeZones.CaptureRestart(runtime.Encounter.State);
            foreach (string kind in new[] { "solid", "arrivals", "pairs" })
                foreach (JsonNode? safety in (JsonArray)checkpoint[kind]!)
                    ((JsonArray)merged[kind]!).Add(safety?.DeepClone());
        }
        foreach (DormantStellarSystem archive in _authorityArchives.Values)
        {
            // A temporary world is built around each archive so the same capture routine can read
            // it.
            WorldState archivedWorld = new(archive.System, archive.Vessels, "");
            JsonObject checkpoint = _session.SafeZones.CaptureRestart(archivedWorld);
            foreach (string kind in new[] { "solid", "arrivals" })
                foreach (JsonNode? safety in (JsonArray)checkpoint[kind]!)
                    ((JsonArray)merged[kind]!).Add(safety?.DeepClone());
        }
        return merged.ToJsonString();
    }

    /// <summary>
    /// Starts from the remembered map. Each joined peer's own craft then overwrites its player key
    /// when the craft has no lease holder or the peer holds the lease itself.
    /// </summary>
    private Dictionary<string, string> CaptureLastFlown()
    {
        var lastFlown = new Dictionary<string, string>(_lastFlownByKey, StringComparer.Ordinal);
        for (int i = 0; i < _peers.Count; i++)
        {
            Peer peer = _peers[i];
            if (peer is null || !peer.Joined || OwnCraftOf(peer) is not { } craft) continue;
            string? holder = LeaseOwner(craft);
            if (holder is null || holder == peer.Id) lastFlown[PlayerKey(peer.Id)] = craft;
        }
        return lastFlown;
    }

    private void RestoreAuthority(Authority.SessionRestartCheckpoint checkpoint)
    {
        // The checkpoint's root simulator must be the very instance this session runs.
        if (!ReferenceEquals(_session.Sim, RootSimulator(checkpoint)))
            throw new InvalidOperationException("Restart root does not belong to this session.");

        // Each domain lives in its own star system. With several domains, each must be the root or
        // carry its own environment, and none may keep a private clock.
        var openSystems = new HashSet<string>(StringComparer.Ordinal);
        // A second domain in the same system makes Add return false and throws. With one domain
        // any clock is accepted. With several, each must be the root or carry an environment, and
        // have no pending catch-up or warp and rates of 1.
        foreach (Authority.RestartDomainCheckpoint domain in checkpoint.Domains)
        {
            if (openSystems.Add(domain.Encounter.State.Galaxy.CurrentSystemId))
            {
                if (checkpoint.Domains.Count <= 1) continue;
                bool sharedClock = (domain.Environment != null || domain.Id == checkpoint.RootDomain) &&
                    domain.CatchUpTarget is null && domain.WarpBeforeCatchUp is null &&
                    domain.DeferredWarp is null && domain.ScheduledRate == 1 && domain.SchedulerRate == 1;
                if (sharedClock) continue;
            }
            throw new InvalidDataException("The session was saved with independent private clocks.");
        }

        // Later network time is offset from the checkpoint's time.
        _restartTimeOffset = checkpoint.NetworkTime;
        if (checkpoint.LastFlown != null)
            foreach (var (key, id) in checkpoint.LastFlown) _lastFlownByKey[key] = id;

        _authorityScheduler = new(
            checkpoint.NetworkTime, 32, MaximumRememberedNames,
            33, checkpoint.SpawnSession, checkpoint.NextSpawnScope, _workClock);
        var restored = new Dictionary<ulong, AuthorityDomainRuntime>();
        try
        {
            foreach (Authority.RestartDomainCheckpoint checkpointDomain in checkpoint.Domains)
            {
                var encounter = checkpointDomain.Encounter;
                // When journeys or parked formations exist, remote vessels are taken out of each
                // domain first; RestoreJourneys runs only after every domain is rebuilt.
                if (checkpoint.Journeys is { Count: > 0 } || checkpoint.ParkedFormations is { Count: > 0 })
                {
                    var rebuilt = new List<Vessel>();
                    foreach (Vessel remote in encounter.State.Vessels)
                        if (remote.Remote) rebuilt.Add(remote);
                    foreach (Vessel remote in rebuilt) encounter.State.RemoveVessel(remote);
                    encounter.ResetAfterExternalMutation();
                }
                // A domain with its own environment keeps its own body history; the root uses the checkpoint's.
                CanonicalBodyHistory? history = checkpointDomain.Environment?.Bodies
                    ?? (checkpointDomain.Environment == null ? checkpoint.Bodies : null);
                // A domain without its own environment uses the checkpoint's terrain and sequence.
                var journalTerrain = checkpointDomain.Environment?.Terrain ?? checkpoint.Terrain;
                var journalSequence = checkpointDomain.Environment?.TerrainSequence ?? checkpoint.TerrainSequence;
                var journal = new CanonicalTerrainJournal(
                    journalTerrain, ColonyOwnersRecheckTicks, 8L << 20,
                    32, journalSequence);
                // The baseline is taken from the fresh journal before a writer is created on it.
                CanonicalTerrainBaseline captivityBaseline = journal.CaptureBaseline();
                // Human pilots are copied into a list first, so releasing them does not change
                // Pilots while it is being enumerated.
                var residents = new List<EncounterPilot>();
                foreach (EncounterPilot pilot in encounter.Pilots)
                    if (!pilot.IsAutonomous) residents.Add(pilot);
                foreach (EncounterPilot pilot in residents)
                {
                    // A restart predates host presence. Let offline pilots finish their holds/burns
                    // instead of freezing a fake control authority indefinitely.
                    NeutralizeDisconnectedPilot(encounter, pilot, disconnected: true);
                    encounter.ReleasePilot(pilot.Id);
                }
                // Leases belong to connected players only.
                foreach (Vessel craft in encounter.State.Vessels) craft.LeaseOwnerId = null;
                // Adds to a running total of stranded holds released across restores.
                ReleasedStrandedHolds += GrabberResolver.ReleaseStrandedHolds(encounter.State);
                TerrainDomainWriter captivityWriter = journal.CreateWriter(
                    checkpointDomain.Id, checkpointDomain.Epoch);
                var timeline = new EncounterTerrainTimeline(
                    encounter, journal, captivityWriter, captivityBaseline,
                    ColonyOwnersRecheckTicks, 8L << 20);
                CanonicalBodyCursor? bodyCursor = null;
                // The timeline and body cursor are owned here until the runtime is added to
                // restored. After that, the outer catch disposes them through
                // DisposeAuthorityDomain.
                try
                {
                    bodyCursor = history?.CursorFor(checkpointDomain.Id);
                    var bodyTimeline = bodyCursor == null ? null : new EncounterBodyTimeline(
                        encounter, history!, bodyCursor,
                        encounter.State.CanonicalBodies ?? throw new InvalidDataException("Missing restart body window."));
                    var domainAuthority = new EncounterAuthority(
                        encounter, checkpointDomain.Id, checkpointDomain.Epoch, timeline);
                    var domain = new EncounterDomain(
                        encounter, domainAuthority, checkpoint.NetworkTime, bodyTimeline,
                        checkpointDomain.Clock);
                    domain.InstallSpawnScope(encounter.State.SpawnIds);
                    _authorityScheduler.Add(domain);
                    var childRuntime = new AuthorityDomainRuntime(
                        encounter, domainAuthority, domain, timeline, bodyTimeline, bodyCursor,
                        checkpointDomain.Id == checkpoint.RootDomain, PrepareAuthorityStep,
                        journal, history, MayControl, JoinRefusedByLock, CraftOwnersOf)
                    {
                        FrameStartSimTime = encounter.State.SimTime
                    };
                    // Warp index is reset to 0 on every restored domain.
                    encounter.TimeWarp.SetCommandedIndex(0);
                    restored.Add(checkpointDomain.Id, childRuntime);
                    _authorityDomains.Add(childRuntime);
                    _authoritySystems.Add(encounter.State.Galaxy.CurrentSystemId, childRuntime);
                }
                catch
                {
                    if (!restored.ContainsKey(checkpointDomain.Id))
                    {
                        timeline.Dispose();
                        if (history != null && bodyCursor != null) history.Release(bodyCursor);
                    }
                    throw;
                }
            }
            _authorityScheduler.RestoreNextIndex(checkpoint.NextScheduleIndex);
            _nextAuthorityDomainId = checkpoint.NextDomain;
            _rootAuthorityRuntime = restored[checkpoint.RootDomain];
            _encounter = _rootAuthorityRuntime.Encounter;
            _authority = _rootAuthorityRuntime.Authority;
            _authorityDomain = _rootAuthorityRuntime.Domain;
            _authorityTerrain = _rootAuthorityRuntime.Terrain;
            _authorityBodies = _rootAuthorityRuntime.Bodies;
            _authorityBodyCursor = _rootAuthorityRuntime.BodyCursor;
            _authorityTerrainJournal = _rootAuthorityRuntime.TerrainJournal;
            _authorityBodyHistory = _rootAuthorityRuntime.BodyHistory;
            // Each restore gets a new authority session id, and the environment revision starts
            // again at 1.
            _authoritySessionId = NewId();
            _authorityEnvironmentRevision = 1;
            if (checkpoint.Archives != null)
                foreach (var (system, archive) in checkpoint.Archives) _authorityArchives.Add(system, archive);
            // Older restarts may still carry parked formations next to the journeys.
            RestoreJourneys(checkpoint.Journeys, checkpoint.ParkedFormations);
            // Protection is restored last. Text that does not parse to a JSON object throws, and
            // the partial restore is disposed.
            _session.SafeZones.RestoreRestart(JsonNode.Parse(checkpoint.SafeZones) as JsonObject
                ?? throw new InvalidDataException("Invalid restart launch protection."));
        }
        catch
        {
            // A partial restore is disposed as a whole.
            DisposeAuthorityDomain();
            throw;
        }
    }

    /// <summary>
    /// Throws when no domain carries the root id.
    /// </summary>
    internal static Simulator RootSimulator(Authority.SessionRestartCheckpoint checkpoint)
    {
        foreach (Authority.RestartDomainCheckpoint domain in checkpoint.Domains)
            if (domain.Id == checkpoint.RootDomain)
                return domain.Encounter.CheckpointSimulator();
        throw new InvalidDataException("Missing restart root.");
    }

    /// <summary>
    /// Acts only on disconnected pilots that hold control. Throttle is zeroed when there is no
    /// automation or it has completed, so running automation keeps its throttle and can finish.
    /// </summary>
    private static void NeutralizeDisconnectedPilot(
        EncounterSimulator encounter, EncounterPilot pilot, bool disconnected)
    {
        if (!disconnected || !pilot.HasControl) return;
        if (pilot.Automation is not { } automation || automation.Completed)
            if (encounter.State.ById(pilot.VesselId) is { } craft) craft.State.Throttle = 0;
    }

    // ---- watching the shared world --------------------------------------------------------

    internal string? WatchedAcrossSystemsBy(string peerId) => PeerById(peerId)?.WatchingPeerId;

    /// <summary>
    /// Gives a runtime only when the vessel exists there and is not remote, so a remote copy is
    /// never watched.
    /// </summary>
    private AuthorityDomainRuntime? WatchableRuntime(string? vesselId)
    {
        if (vesselId is null) return null;
        AuthorityDomainRuntime? candidate = AuthorityRuntimeForVessel(vesselId);
        return candidate?.Encounter.State.ById(vesselId) is { Remote: false } ? candidate : null;
    }

    /// <summary>
    /// Inside a prediction the player's own craft is preferred, else any persistent craft there;
    /// otherwise their craft in the shared world.
    /// </summary>
    private bool TryWatchTarget(string peerId,
        out AuthorityDomainRuntime? runtime, out string craft)
    {
        // A player in a bubble is judged only inside it. A journey bubble, no active vessel or no
        // suitable craft gives false without falling back to the shared world.
        runtime = null;
        craft = "";
        if (_bubbles.TryGetValue(peerId, out Bubble? bubble))
        {
            if (bubble.Journey is not null || ActiveVesselIdOf(peerId) is not { } own) return false;
            string? vesselId = bubble.Vessels.Contains(own) && bubble.World.ById(own) is not null
                ? own
                : null;
            // Their own craft is preferred above, but any persistent craft in the prediction will do.
            vesselId ??= bubble.Vessels.FirstOrDefault(id => bubble.World.ById(id) is { } candidate &&
                VesselKindPolicy.IsPersistent(candidate));
            if (vesselId is null) return false;
            runtime = bubble.Runtime;
            craft = vesselId;
            return true;
        }
        // Outside a bubble, the player's craft counts only if a runtime holds a non-remote copy of
        // it.
        if (CraftOfPlayer(peerId) is { } own2 && WatchableRuntime(own2) is { } ownRuntime)
        {
            runtime = ownRuntime;
            craft = own2;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The host plays unless the server is dedicated. A peer must be joined and not away; IsInWorld
    /// below ignores Away.
    /// </summary>
    private bool IsPlaying(string peerId) => peerId == HostPeerId
        ? !Dedicated
        : PeerById(peerId) is { Joined: true } peerPlayer && !peerPlayer.Away;

    /// <summary>Joined and still connected — has a ship in this session, whether or not it has focus.</summary>
    private bool IsInWorld(string peerId) => peerId == HostPeerId
        ? !Dedicated
        : PeerById(peerId) is { Joined: true };

    /// <summary>
    /// Taking the controls of a craft you hold the lease on ends watching the person you were
    /// watching — two things cannot be attended to at once.
    /// </summary>
    private void EndWatchOnOwnCraft(Peer peer, string? activeVesselId)
    {
        // Watching ends only when the active vessel's lease belongs to this peer, and the return
        // vessel is cleared with it.
        if (peer.WatchingPeerId == null || activeVesselId == null || LeaseOwner(activeVesselId) != peer.Id) return;
        peer.WatchingPeerId = null;
        peer.WatchReturnVesselId = null;
    }

    /// <summary>
    /// Falls back to a generic label when the peer is unknown or has an empty name.
    /// </summary>
    private string NameOfPlayer(string peerId) => peerId == HostPeerId
        ? HostName
        : PeerById(peerId)?.Name is { Length: > 0 } playerName ? playerName : Loc.Wire("That player");

    /// <summary>
    /// Moving a player to another star system needs a connection that is ready to play and still open.
    /// </summary>
    private static bool CanSwitchEnvironment(Peer peer) => peer.PacketSession is { CanPlay: true } && peer.Link.IsOpen;

    /// <summary>
    /// Checks run in order: missing target, self, riding a journey, own bubble, target not playing,
    /// target on a journey, no craft, same system, connection not ready. Each refusal notifies the
    /// peer and returns.
    /// </summary>
    private void HandleSpectate(Peer peer, JsonObject message)
    {
        string? target = NetProtocol.OptStr(message, "target");
        // Without a target, an active watch is ended; otherwise the current spectate state is
        // sent.
        if (target is not { Length: > 0 })
        {
            if (peer.WatchingPeerId != null) ReturnSpectator(peer, null);
            else SendSpectateState(peer);
            return;
        }
        if (target == peer.Id) return;
        // A rider is refused. The message depends on whether the ride is a watch, and on whether
        // the requested target is the one already being watched.
        if (peer.RidingJourneyOf is { } aboard)
        {
            Notify(peer, peer.WatchingPeerId != null
                ? (aboard == target
                    ? Loc.Wire("You are already watching {0}.", NameOfPlayer(aboard))
                    : Loc.Wire("You are watching {0}. Stop watching first, then choose another player.", NameOfPlayer(aboard)))
                : Loc.Wire("You ride along with {0}. Leave the ride first.", NameOfPlayer(aboard)));
            return;
        }
        if (InBubble(peer.Id)) { Notify(peer, OutOfSyncRefusal); return; }
        if (!IsPlaying(target))
        {
            Notify(peer, Loc.Wire("That player is not in the world right now."));
            return;
        }
        // A player on a journey is watched along that journey.
        if (_bubbles.TryGetValue(target, out Bubble? dilation) && dilation.Journey != null)
        {
            WatchJourney(peer, dilation, NetProtocol.OptStr(message, "return"));
            return;
        }
        if (!TryWatchTarget(target, out AuthorityDomainRuntime? observed, out string craft))
        { Notify(peer, Loc.Wire("That player has no craft to watch.")); return; }
        var runtime = AuthorityRuntimeForPeer(peer.Id);
        // Same system means the watched craft's runtime is the one already serving this peer.
        bool sameSystem = ReferenceEquals(observed, runtime);
        // When a new watch starts, the return vessel is the requested one if this peer holds its
        // lease, else the peer's active vessel.
        if (peer.WatchingPeerId == null)
        {
            if (sameSystem) { Notify(peer, Loc.Wire("{0} is in your star system now. Choose SPECTATE again.", NameOfPlayer(target))); return; }
            string? returnId = NetProtocol.OptStr(message, "return");
            peer.WatchReturnVesselId = returnId != null && LeaseOwner(returnId) == peer.Id
                ? returnId : ActiveVesselIdOf(peer.Id);
        }
        // Only a fresh watch clears the return vessel it just set. A watch already running keeps
        // its return vessel.
        if (!sameSystem && !CanSwitchEnvironment(peer))
        {
            if (peer.WatchingPeerId == null) peer.WatchReturnVesselId = null;
            Notify(peer, Loc.Wire("Still loading. Try again in a moment."));
            return;
        }
        WatchAcross(peer, target, observed, craft);
        // A target still inside a bubble also triggers a notice about the target's own clock.
        if (InBubble(target)) Notify(peer, OwnClockWatchNotice(target, false));
    }
}
