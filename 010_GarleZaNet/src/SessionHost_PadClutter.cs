/*
 * Tracks stock starter craft that players left untouched, forgets a record as soon as its craft
 * changes, and removes recorded craft once their owner has been away long enough; it also prunes
 * part and crew ownership bookkeeping and builds savegames. SweepPadClutter drives the starter
 * side: it calls RecordLegacyStarters, which does its work at most once per session, then drops
 * every record whose craft is gone or changed according to StarterChange, and at most once per
 * second runs RemoveAbandonedStarters. That removal uses absence times in _starterOwnerLeftAt,
 * which NoteStarterOwnerLeft and RetagStarters also maintain. Several methods share the
 * _padClutterScratch list, collecting keys first and changing dictionaries only after enumeration
 * ends. PruneProvenance fills scratch sets with every live part and crew id through Collect, then
 * deletes owner entries that were not seen, while BuildSave wraps CaptureSave and keeps the
 * restart omission error.
 */
namespace GarleZa.Net;

using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
///     Untouched starter sweep and authority savegame construction.
/// </summary>
public sealed partial class SessionHost
{
    /// <summary>
    /// Adds up the fuel mass of every tank entry; a craft with no tank entries gives 0.
    /// StarterChange compares this total against the recorded FuelKg.
    /// </summary>
    private static double TotalFuelKg(Vessel vessel)
    {
        var total = 0d;
        foreach (var (_, kg) in vessel.State.TankFuelKg)
            total += kg;
        return total;
    }

    private void RecordLegacyStarters()
    {
        // The flag makes the whole sweep run at most once; later calls return here.
        if (_session.UntouchedStartersRecorded) return;
        // With a local owner link but no hosting player key yet, this returns before setting the
        // flag, so a later call retries. Until then IsHostingPlayersKey could not match the
        // hosting player's key.
        if (LocalOwnerLink is not null && _hostingPlayerKey is null) return;
        _session.UntouchedStartersRecorded = true;
        var recorded = 0;
        foreach (var runtime in _authorityDomains)
        {
            var vessels = runtime.Encounter.State.Vessels;
            for (var i = 0; i < vessels.Count; i++)
            {
                var vessel = vessels[i];
                // Only local craft that are asleep and not resting on another vessel are
                // candidates.
                if (vessel.Remote || !vessel.Sleeping || vessel.SleepingOnVessel) continue;
                if (vessel.Blueprint is not { } blueprint || !IsStockStarter(blueprint) ||
                    !SeatsAndTanksAsLaunched(vessel))
                    continue;
                // The craft needs one owner shared by all builders and seated crew. Craft of the
                // hosting player and craft parked near a launch pad vessel are left alone.
                var owner = SoleOwnerKey(vessel);
                if (owner is null || IsHostingPlayersKey(owner) || NearColonyPad(runtime.Encounter.State, vessel))
                    continue;
                var starter = StarterRecordOf(vessel, owner);
                // StarterRecordOf may return null. A record is kept only if the craft passes
                // StarterChange against that same new record.
                if (starter is null || !StillAsLaunched(vessel, starter, runtime)) continue;
                _session.UntouchedStarters[vessel.Id] = starter;
                recorded++;
            }
        }
        if (recorded > 0)
            Log?.Invoke($"Recorded {recorded} untouched starter craft already in the world");
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||: on a non-dedicated host HostKey matches, and with a local
    /// owner link both the hosting player key and HostKey match.
    /// </summary>
    private bool IsHostingPlayersKey(string key) =>
        !Dedicated && key == HostKey ||
        LocalOwnerLink is not null && (key == _hostingPlayerKey || key == HostKey);

    /// <summary>
    /// True when another vessel around the same primary body has a part whose catalog definition
    /// has a LaunchPad and lies within 200 units. 40000 is compared with LengthSquared, so no
    /// square root is taken. Parts the catalog can't resolve are ignored.
    /// </summary>
    private static bool NearColonyPad(WorldState world, Vessel vessel)
    {
        var vessels = world.Vessels;
        for (var i = 0; i < vessels.Count; i++)
        {
            var other = vessels[i];
            if (ReferenceEquals(other, vessel) || other.Blueprint is not { } blueprint ||
                !ReferenceEquals(other.PrimaryBody, vessel.PrimaryBody))
                continue;
            if ((other.State.Position - vessel.State.Position).LengthSquared > 40000d) continue;
            foreach (var part in blueprint.Parts)
                if (PartCatalog.Resolve(part)?.LaunchPad is not null) return true;
        }
        return false;
    }

    /// <summary>
    /// Checks each part against its launch state, and any part the catalog can't resolve fails the
    /// whole craft. For tanks, capacity 1000 kg with fill fraction 0.5 expects 500 kg, within 1e-6.
    /// </summary>
    private static bool SeatsAndTanksAsLaunched(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        var tapers = TankTaperResolver.Resolve(blueprint);
        foreach (var part in blueprint.Parts)
        {
            var def = PartCatalog.Resolve(part);
            if (def is null) return false;
            if (def.Crew is not null)
            {
                // A crewed part missing from CrewByPart counts as -1 seated, so it fails against
                // any non-negative launch count.
                var seated = vessel.State.CrewByPart.TryGetValue(part.InstanceId, out var crew) ? crew.Count : -1;
                if (seated != CrewSeats.EffectiveLaunchCount(def, part)) return false;
            }
            if (def.Tank is not null)
            {
                // A part with no taper entry passes the default value on to EffectiveFuelCapacity.
                tapers.TryGetValue(part.InstanceId, out var taper);
                var expected = TankTaperResolver.EffectiveFuelCapacity(part, def, taper) * part.TankFillFraction;
                if (!vessel.State.TankFuelKg.TryGetValue(part.InstanceId, out var kg) ||
                    Math.Abs(kg - expected) > 1e-6)
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Every builder entry and the owner of every seated crew member must share one non-empty key.
    /// An empty builder, crew with no known owner, or a disagreement returns null. For example,
    /// builders {a, a} with crew owned by b gives null. A craft with no builders and no crew also
    /// gives null.
    /// </summary>
    private string? SoleOwnerKey(Vessel vessel)
    {
        string? sole = null;
        foreach (var (_, builder) in vessel.State.BuilderByPart)
        {
            if (builder.Length == 0 || sole is not null && sole != builder) return null;
            sole = builder;
        }
        foreach (var (_, seated) in vessel.State.CrewByPart)
            for (var i = 0; i < seated.Count; i++)
            {
                if (!CrewOwners.TryGetValue(seated[i].Id, out var owner) || owner.Length == 0 ||
                    sole is not null && sole != owner)
                    return null;
                sole = owner;
            }
        return sole;
    }

    /// <summary>
    /// A craft counts as untouched exactly when StarterChange finds no reason.
    /// </summary>
    private bool StillAsLaunched(Vessel vessel, UntouchedStarter record, AuthorityDomainRuntime runtime) =>
        StarterChange(vessel, record, runtime) is null;

    /// <summary>
    ///     Names what changed on a recorded starter since it was launched, or null when it is still untouched.
    /// </summary>
    internal string? StarterChange(Vessel vessel, UntouchedStarter record, AuthorityDomainRuntime runtime)
    {
        // Checks run in a fixed order and return the first failing reason as a short label.
        // Callers only test for null.
        if (vessel.Kind != VesselKind.Player || vessel.Remote) return "kind";
        if (vessel.HasFlown || vessel.FlightLog.Count != 0) return "flown";
        var blueprint = vessel.Blueprint;
        if (blueprint is null || !IsStockStarter(blueprint)) return "design";
        var state = vessel.State;
        if (state.EngineOn || state.DisabledEngineIds.Count > 0 || state.DisabledWheelIds.Count > 0 ||
            state.DisabledControlSurfaceIds.Count > 0 || state.DeployedDeployableIds.Count > 0 ||
            state.CargoBayOpenIds.Count > 0 || state.GrabberAnchors.Count > 0)
            return "switched";
        // Compares the stage count with the count stored in the record.
        if (vessel.Stages.Count != record.Stages) return "staged";
        if (StateSignature(vessel) != record.Signature) return "switched";
        if (vessel.UnlockedBy.Length != 0 || vessel.FlightProgram is not null || vessel.Autopilot is not null)
            return "unlocked or programmed";
        if (IsBubbleVessel(vessel.Id)) return "out of sync";
        var lease = LeaseOwner(vessel.Id);
        // A lease held by the owner is allowed. A lease held by any other key counts as a change.
        if (lease is not null && PlayerKey(lease) != record.OwnerKey) return "held by another player";
        if (!string.Equals(vessel.PrimaryBody.Id, record.BodyId, StringComparison.Ordinal)) return "body";
        var dx = state.Position.X - record.X;
        var dy = state.Position.Y - record.Y;
        // Uses squared distance against 1, so any move of more than one unit fails. For example,
        // dx 0.6 and dy 0.9 give 0.36 + 0.81 = 1.17, which returns "moved".
        if (dx * dx + dy * dy > 1d) return "moved";
        // The angle difference is passed through Angles.WrapPi before it is compared with
        // StarterAngleToleranceRadians.
        if (Math.Abs(Angles.WrapPi(state.Angle - record.Angle)) > StarterAngleToleranceRadians) return "turned";
        if (Math.Abs(TotalFuelKg(vessel) - record.FuelKg) > 1e-6) return "fuel";
        // Every part must have a builder entry, and each entry must be the recorded owner.
        if (state.BuilderByPart.Count != blueprint.Parts.Count) return "builders";
        foreach (var (_, builder) in state.BuilderByPart)
            if (builder != record.OwnerKey) return "builders";
        // Each seated crew member must be in the record and owned by the record's owner. The count
        // check then catches crew recorded at launch but no longer seated.
        var crewCount = 0;
        foreach (var (_, seated) in state.CrewByPart)
            for (var i = 0; i < seated.Count; i++)
            {
                crewCount++;
                if (!ContainsOrdinal(record.CrewIds, seated[i].Id)) return "crew";
                if (CrewOwners.GetValueOrDefault(seated[i].Id) != record.OwnerKey) return "crew owner";
            }
        if (crewCount != record.CrewIds.Count) return "crew";
        // Engagement is checked last and is the only check that needs the runtime.
        return Engaged(vessel, runtime) ? "engaged" : null;
    }

    /// <summary>
    /// Returns "unrecorded" when there is no record and "gone" when no authority runtime or vessel
    /// is found. The runtime is non-null past that point because the vessel came from it.
    /// </summary>
    internal string? StarterChange(string vesselId)
    {
        if (!_session.UntouchedStarters.TryGetValue(vesselId, out var starter)) return "unrecorded";
        var runtime = AuthorityRuntimeForVessel(vesselId);
        var vessel = runtime?.Encounter.State.ById(vesselId);
        if (vessel is null) return "gone";
        return StarterChange(vessel, starter, runtime!);
    }

    private static bool ContainsOrdinal(IReadOnlyList<string> ids, string id)
    {
        for (var i = 0; i < ids.Count; i++)
            if (string.Equals(ids[i], id, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// A craft is engaged when it is the world's nav target, any pilot's navigation target, an end
    /// of a rope pair, or in a grab group with more than one member.
    /// </summary>
    private static bool Engaged(Vessel vessel, AuthorityDomainRuntime runtime)
    {
        var world = runtime.Encounter.State;
        if (world.NavTargetVesselId == vessel.Id) return true;
        var pilots = runtime.Encounter.Pilots;
        for (var i = 0; i < pilots.Count; i++)
            if (pilots[i].Navigation.TargetVesselId == vessel.Id) return true;
        var ropes = world.RopePairs;
        for (var i = 0; i < ropes.Count; i++)
            if (ropes[i].VesselIdA == vessel.Id || ropes[i].VesselIdB == vessel.Id) return true;
        return world.GrabGroups.TryGroupOf(vessel, out var group) && world.GrabGroups.GroupSize(group) > 1;
    }

    /// <summary>
    /// Moves every record of one owner key to another. Ids are gathered first because the
    /// dictionary can't be assigned while it is being enumerated. Returns whether any record moved.
    /// </summary>
    private bool RetagStarters(string from, string to)
    {
        _padClutterScratch.Clear();
        foreach (var (vesselId, starter) in _session.UntouchedStarters)
            if (starter.OwnerKey == from) _padClutterScratch.Add(vesselId);
        for (var i = 0; i < _padClutterScratch.Count; i++)
        {
            var vesselId = _padClutterScratch[i];
            _session.UntouchedStarters[vesselId] = _session.UntouchedStarters[vesselId] with { OwnerKey = to };
        }
        // The absence time moves with the records, but TryAdd keeps any time already stored for
        // the new key.
        if (_starterOwnerLeftAt.Remove(from, out var leftAt))
            _starterOwnerLeftAt.TryAdd(to, leftAt);
        return _padClutterScratch.Count > 0;
    }

    /// <summary>
    /// Nothing is tracked when there are no records. A peer that was already away counts from
    /// AwaySince. The earliest time is kept, so leaving again does not restart the clock: an
    /// earlier 100 with a new 250 stays 100.
    /// </summary>
    private void NoteStarterOwnerLeft(Peer peer)
    {
        if (_session.UntouchedStarters.Count == 0) return;
        var key = PlayerKey(peer.Id);
        var leftAt = peer.Away ? peer.AwaySince : Now;
        _starterOwnerLeftAt[key] = _starterOwnerLeftAt.TryGetValue(key, out var earlier)
            ? Math.Min(earlier, leftAt)
            : leftAt;
    }

    /// <summary>
    /// Runs on every call, but removal of abandoned craft happens at most once per second of Now.
    /// </summary>
    private void SweepPadClutter()
    {
        RecordLegacyStarters();
        var starters = _session.UntouchedStarters;
        if (starters.Count > 0)
        {
            _padClutterScratch.Clear();
            foreach (var (vesselId, starter) in starters)
            {
                var runtime = AuthorityRuntimeForVessel(vesselId);
                var vessel = runtime?.Encounter.State.ById(vesselId);
                // A record whose vessel can't be found, or that no longer passes StarterChange, is
                // dropped. The craft itself stays in the world.
                if (vessel is null || !StillAsLaunched(vessel, starter, runtime!))
                    _padClutterScratch.Add(vesselId);
            }
            for (var i = 0; i < _padClutterScratch.Count; i++)
                starters.Remove(_padClutterScratch[i]);
        }
        if (Now < _nextPadClutterSweep) return;
        _nextPadClutterSweep = Now + 1d;
        RemoveAbandonedStarters();
    }

    /// <summary>
    /// Removes the craft of owners who have been away at least StarterAbsenceSeconds. Owners left
    /// at 100 qualify once Now reaches 100 + StarterAbsenceSeconds.
    /// </summary>
    private void RemoveAbandonedStarters()
    {
        var starters = _session.UntouchedStarters;
        _padClutterScratch.Clear();
        foreach (var (vesselId, starter) in starters)
        {
            // While the owner is connected, their absence time is cleared, so the clock restarts
            // on their next departure.
            if (OwnerConnected(starter.OwnerKey))
            {
                _starterOwnerLeftAt.Remove(starter.OwnerKey);
                continue;
            }
            // An owner never noted as leaving starts counting from now, so they still get the full
            // grace period.
            if (!_starterOwnerLeftAt.TryGetValue(starter.OwnerKey, out var leftAt))
                _starterOwnerLeftAt[starter.OwnerKey] = leftAt = Now;
            // Craft of the hosting player are never queued, however long they have been absent.
            if (Now - leftAt >= StarterAbsenceSeconds && !IsHostingPlayersKey(starter.OwnerKey))
                _padClutterScratch.Add(vesselId);
        }
        for (var i = 0; i < _padClutterScratch.Count; i++)
        {
            var vesselId = _padClutterScratch[i];
            var starter = starters[vesselId];
            var vessel = AuthorityRuntimeForVessel(vesselId)?.Encounter.State.ById(vesselId);
            // A queued craft is skipped while it is missing, leased, flown by any peer, or refused
            // by CanRemove. Its record stays, so the next sweep tries again.
            if (vessel is null || LeaseOwner(vesselId) is not null || AnyPeerOn(vesselId) ||
                !CanRemove(vesselId, out _))
                continue;
            starters.Remove(vesselId);
            RemoveVessel(vessel, false, null);
            Log?.Invoke(
                $"Removed untouched starter {vesselId} of {CraftOwnerName(starter.OwnerKey) ?? starter.OwnerKey} after they left");
        }
        // Absence times of keys that no longer own any record are dropped, after the loop so the
        // dictionary is not changed while being enumerated.
        if (_starterOwnerLeftAt.Count == 0) return;
        _padClutterScratch.Clear();
        foreach (var (key, _) in _starterOwnerLeftAt)
            if (!AnyStarterOf(key)) _padClutterScratch.Add(key);
        for (var i = 0; i < _padClutterScratch.Count; i++)
            _starterOwnerLeftAt.Remove(_padClutterScratch[i]);
    }

    /// <summary>
    /// A peer counts as connected once it has joined or its hello has arrived.
    /// </summary>
    private bool OwnerConnected(string key)
    {
        for (var i = 0; i < _peers.Count; i++)
            if ((_peers[i].Joined || _peers[i].HelloReceived) && PlayerKey(_peers[i].Id) == key) return true;
        return false;
    }

    private bool AnyStarterOf(string key)
    {
        foreach (var (_, starter) in _session.UntouchedStarters)
            if (starter.OwnerKey == key) return true;
        return false;
    }

    /// <summary>
    /// On a non-dedicated host, the session world's active vessel also counts as occupied.
    /// </summary>
    private bool AnyPeerOn(string vesselId)
    {
        for (var i = 0; i < _peers.Count; i++)
            if (_peers[i].ActiveVesselId == vesselId) return true;
        return !Dedicated && _session.World.ActiveVesselId == vesselId;
    }

    /// <summary>
    ///     The error that made the last save leave out its restart data, if any.
    /// </summary>
    internal InvalidDataException? RestartOmission { get; private set; }

    /// <summary>
    /// Prunes only when the dirty flag is set or the total vessel count across authority domains
    /// differs from the last prune.
    /// </summary>
    private void PruneProvenanceIfChanged()
    {
        var domainVesselCount = 0;
        foreach (var runtime in _authorityDomains)
            domainVesselCount += runtime.Encounter.State.Vessels.Count;
        if (!_provenanceDirty && domainVesselCount == _provenanceVesselCount)
            return;
        _provenanceDirty = false;
        _provenanceVesselCount = domainVesselCount;
        PruneProvenance();
    }

    /// <summary>
    /// Collects live ids from the root world, from other domain worlds (a domain sharing the root
    /// world is skipped), from bubble entry vessels and journeys, from archives, and from held
    /// journeys. It then deletes part owners, tag stamps, crew owners and last-flown entries that
    /// nothing references.
    /// </summary>
    internal void PruneProvenance()
    {
        var world = _session.World;
        ResetProvenanceScratch();
        CollectWorld(world, false);
        for (var i = 0; i < _authorityDomains.Count; i++)
        {
            var runtime = _authorityDomains[i];
            if (ReferenceEquals(runtime.Encounter.State, world))
                continue;
            CollectWorld(runtime.Encounter.State, false);
        }
        foreach (var bubble in _bubbles.Values)
        {
            for (var i = 0; i < bubble.Entry.Count; i++)
                Collect(bubble.Entry[i], whole: true);
            var journey = bubble.Journey;
            if (journey is not null) CollectJourney(journey);
        }
        foreach (var archive in _authorityArchives.Values)
            CollectVessels(archive.Vessels, false);
        foreach (var journey in _heldJourneys.Values)
            CollectJourney(journey);
        // Only the root world's removals also clear _tagStamps.
        PruneDeadPartKeys(world.PartOwners, _tagStamps);
        for (var i = 0; i < _authorityDomains.Count; i++)
        {
            var runtime = _authorityDomains[i];
            if (ReferenceEquals(runtime.Encounter.State, world))
                continue;
            PruneDeadPartKeys(runtime.Encounter.State.PartOwners, null);
        }

        // The dead list is shared scratch and is cleared after each pass so the next pass starts
        // empty.
        var dead = _provenanceDead;
        foreach (var id in world.CrewOwners.Keys)
            if (!_provenanceCrew.Contains(id)) dead.Add(id);
        for (var i = 0; i < dead.Count; i++) world.CrewOwners.Remove(dead[i]);
        dead.Clear();

        foreach (var (key, vesselId) in _lastFlownByKey)
        {
            // A vessel still on any clock keeps its last-flown entry even when no journey vessel
            // exists.
            if (OnAnyClock(vesselId)) continue;
            if (!JourneyVesselExists(vesselId)) dead.Add(key);
        }
        for (var i = 0; i < dead.Count; i++) _lastFlownByKey.Remove(dead[i]);
        dead.Clear();
    }

    /// <summary>
    /// A key dies when it lacks the separator character, or when it is neither in the whole set nor
    /// in the part set filed under that same key. NoteOwnersChanged is called once before any
    /// removal, and removal waits until enumeration is done.
    /// </summary>
    private void PruneDeadPartKeys(VersionedDictionary<string, string> owners, Dictionary<string, long>? stamps)
    {
        const char separator = '\u001F';
        var dead = _provenanceDead;
        foreach (var (partId, _) in owners)
        {
            if (partId.IndexOf(separator) < 0 ||
                !_provenanceWhole.Contains(partId) &&
                (!_provenanceParts.TryGetValue(partId, out var parts) || !parts.Contains(partId)))
                dead.Add(partId);
        }
        if (dead.Count > 0) NoteOwnersChanged();
        for (var i = 0; i < dead.Count; i++)
        {
            owners.Remove(dead[i]);
            stamps?.Remove(dead[i]);
        }
        dead.Clear();
    }

    /// <summary>
    /// Cleared part sets go back onto the _provenancePartSets stack for reuse instead of being
    /// discarded.
    /// </summary>
    private void ResetProvenanceScratch()
    {
        foreach (var set in _provenanceParts.Values)
        {
            set.Clear();
            _provenancePartSets.Push(set);
        }
        _provenanceParts.Clear();
        _provenanceWhole.Clear();
        _provenanceCrew.Clear();
        _provenanceDead.Clear();
    }

    /// <summary>
    /// Includes vessels in dormant systems and dormant formations as well as active ones.
    /// </summary>
    private void CollectWorld(WorldState world, bool whole)
    {
        CollectVessels(world.Vessels, whole);
        if (world.Galaxy.DormantSystems.Count > 0)
            foreach (var dormant in world.Galaxy.DormantSystems.Values)
                CollectVessels(dormant.Vessels, whole);
        foreach (var formation in world.Galaxy.DormantFormationMap.Values)
            CollectVessels(formation.Vessels, whole);
    }

    /// <summary>
    /// Journey worlds are collected with whole set to true.
    /// </summary>
    private void CollectJourney(ServerJourney journey) => CollectWorld(journey.World, true);

    private void CollectVessels(IReadOnlyList<Vessel> vessels, bool whole)
    {
        for (var i = 0; i < vessels.Count; i++)
            Collect(vessels[i], whole);
    }

    /// <summary>
    ///     Captures and completes a savegame, and records whether its restart data had to be left out.
    /// </summary>
    internal Savegame BuildSave(string name, GridBlueprint launchBlueprint, bool includeDebris,
        bool includeRestart = true, bool vesselSnapshots = true)
    {
        // RestartOmission is replaced on every build with the omission the pending save reports.
        var pending = CaptureSave(
            name, launchBlueprint, includeDebris, includeRestart, vesselSnapshots);
        var save = pending.Complete();
        RestartOmission = pending.Omission;
        return save;
    }

    internal PendingSave CaptureSave(string name, GridBlueprint launchBlueprint,
        bool includeDebris, bool includeRestart = true, bool vesselSnapshots = true)
    {
        var worldForSite = _session.World;
        // Without a root authority runtime, the save comes straight from the session world, with
        // no restart data and the exact-restart flag false.
        if (_rootAuthorityRuntime is null)
            return new PendingSave(_session.WithLaunchSites(SavegameAdapter.ToSavegame(worldForSite, name,
                    _session.StartBodyId, launchBlueprint, _session.StartStructureId,
                    includeDebris)) with
                {
                    PlayerIdentityKeys = IdentityKeysForSave(),
                    Cheats = HostingPlayersSaveCheats()
                }, null, false, null);

        AuthoritySaveSources authoritySources;
        using (HostProfile.Measure("Save.Sources"))
            authoritySources = CaptureAuthoritySaveSources();
        // Every authority domain's world is passed as an active world for the adapter.
        var extraWorlds = new WorldState[_authorityDomains.Count];
        for (var i = 0; i < extraWorlds.Length; i++)
            extraWorlds[i] = _authorityDomains[i].Encounter.State;
        Savegame save;
        using (HostProfile.Measure("Save.Adapter"))
            save = SavegameAdapter.ToSavegame(worldForSite, authoritySources.Vessels,
                authoritySources.Ropes, name, _session.StartBodyId, launchBlueprint,
                _session.StartStructureId, includeDebris, seedCrew: true, activeWorlds: extraWorlds,
                rootOwnsProvenance: true,
                externalDormantSystems: _authorityArchives,
                vesselSnapshots: vesselSnapshots);
        var site = _session.WithLaunchSites(save) with
        {
            NextCrewOrdinal = authoritySources.NextCrew,
            NextFlagOrdinal = authoritySources.NextFlag,
            NextRockOrdinal = authoritySources.NextRock,
            NextLaunchOrdinal = authoritySources.NextLaunch,
            AuthorityRestartRequired = includeRestart && HasJourneyRecovery,
            PlayerIdentityKeys = IdentityKeysForSave(),
            Cheats = HostingPlayersSaveCheats()
        };
        // With a local owner link, the active vessel becomes the one HostingPlayerCraft chooses,
        // which may be "".
        if (LocalOwnerLink is not null)
            site = site with
            {
                ActiveVesselId = HostingPlayerCraft(authoritySources.Vessels, site.ActiveVesselId)
            };
        // Restart data is prepared only when requested and when there are no bubbles or journey
        // recovery is pending. A restart counts as exact only with a single domain and no journey
        // recovery.
        var bubblesIdle = includeRestart && (_bubbles.Count == 0 || HasJourneyRecovery);
        var exactRestart = _authorityDomains.Count == 1 && !HasJourneyRecovery;
        if (!bubblesIdle) return new PendingSave(site, null, exactRestart, null);

        string section;
        try
        {
            using (HostProfile.Measure("Save.Restart"))
                return new PendingSave(site, PrepareRestart(), exactRestart,
                    CaptureSaveMeasurementSource());
        }
        catch (InvalidDataException ex) when (
            exactRestart && Net.Authority.CheckpointBudget.TryGetSection(ex, out section))
        {
            return PendingSave.Omitted(site, ex);
        }
    }

    /// <summary>
    /// Cheats are saved only on a non-dedicated host, outside story progression, and when any cheat
    /// is set.
    /// </summary>
    private WorldCheats? HostingPlayersSaveCheats()
    {
        var cheats = Cheats;
        return !Dedicated && !_session.World.Progression.IsStory && !cheats.IsNone
            ? cheats
            : null;
    }

    private string HostingPlayerCraft(List<SaveVesselSource> saved, string fallback)
    {
        // The key comes from a joined local-owner peer, falling back to _hostingPlayerKey and then
        // HostKey.
        SessionHost.Peer? hosting = null;
        for (var i = 0; i < _peers.Count && hosting is null; i++)
            if (_peers[i].Joined && IsLocalOwner(_peers[i])) hosting = _peers[i];
        var key = hosting is null
            ? _hostingPlayerKey ?? HostKey
            : PlayerKey(hosting.Id);

        // Prefer what the host is actually flying, then their last flown vessel, then any
        // saved craft carrying them, and the given fallback last.
        if (hosting is not null && Fly(OwnCraftOf(hosting)) is { } flown
            && HoldsSeat(flown, key))
            return flown.Id;
        // The last flown vessel is used only when no hosting peer has joined, and only if it
        // carries no other player and has no parts of another key.
        if (hosting is null && Fly(_lastFlownByKey.GetValueOrDefault(key)) is { } worked
            && !CarriesAnotherPlayer(worked, key)
            && !HasPartsOfAnotherKey(worked, key))
            return worked.Id;
        foreach (var src in saved)
            if (VesselKindPolicy.IsControllable(src.Vessel) && CarriesPlayer(src.Vessel, key)) return src.Vessel.Id;
        // Returns "" when the fallback is not among the saved craft, is leased, or carries another
        // player.
        if (Fly(fallback) is not { } host || LeaseOwner(host.Id) is not null ||
            CarriesAnotherPlayer(host, key)) return "";
        return host.Id;

        // A craft among those being saved, by id; a seat counts only when it carries the player.
        Vessel? Fly(string? id)
        {
            // Linear search over the saved sources; a null id always gives null.
            foreach (var src in saved) if (id != null && src.Vessel.Id == id) return src.Vessel;
            return null;
        }
        bool HoldsSeat(Vessel vessel, string player) => VesselKindPolicy.IsControllable(vessel) && CarriesPlayer(vessel, player);
    }

    /// <summary>
    ///     True when this craft has a record of another player riding in it, seated or as its
    ///     lone astronaut.
    /// </summary>
    private bool CarriesAnotherPlayer(Vessel vessel, string key)
    {
        // Crew with no known owner are ignored, so they never count as another player.
        foreach (var (_, seated) in vessel.State.CrewByPart)
            for (var i = 0; i < seated.Count; i++)
                if (CrewOwners.TryGetValue(seated[i].Id, out var owner) && owner != key) return true;
        if (vessel.State.Astronaut is { } lone &&
            CrewOwners.TryGetValue(lone.CrewMemberId, out var loneOwner) && loneOwner != key)
            return true;
        return false;
    }

    /// <summary>
    /// A seat counts, and so does a control claim on any part or being the lone astronaut.
    /// </summary>
    private bool CarriesPlayer(Vessel vessel, string key)
    {
        foreach (var (_, seated) in vessel.State.CrewByPart)
            for (var i = 0; i < seated.Count; i++)
                if (CrewOwners.GetValueOrDefault(seated[i].Id) == key) return true;
        foreach (var (_, claimant) in vessel.State.ControlClaimByPart)
            if (claimant == key) return true;
        if (vessel.State.Astronaut is { } lone && CrewOwners.GetValueOrDefault(lone.CrewMemberId) == key)
            return true;
        return false;
    }
}
