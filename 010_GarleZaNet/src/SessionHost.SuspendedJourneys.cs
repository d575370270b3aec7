/*
 * Keeps each player's journey outside live play and brings it back: a suspended journey waits in
 * _heldJourneys under its owner key, is resumed into a new bubble (keyed by peer id) or discarded,
 * and its state is pushed to the owner. Journeys are captured for restart checkpoints and restored
 * one per owner; records that cannot be restored, or that find the slot taken, wait in
 * _undecodedJourneys until PromoteWaitingJourney retries them. Moving an owner key retags
 * journeys, worlds and per-key slots. Launches are rate-limited by a refilling allowance and gated
 * by cached checkpoint sizes per encounter, which _launchSerial keeps consistent with sizes taken
 * from autosaves.
 */
namespace GarleZa.Net;

public sealed partial class SessionHost {
    /// <summary>
    /// Returns null on success or a localized refusal that the caller sends back. The peer's old
    /// authority vessel is made safe and its shared binding dropped before the peer is moved into a
    /// new bubble built around the journey's world.
    /// </summary>
    private string? ResumeHeldJourney(Peer peer, ServerJourney journey) {
        GarleZa.Core.Sim.WorldState restored = journey.World;
        // A missing active vessel is only fatal when no dormant formation can be woken to supply
        // one.
        if (restored.ById(restored.ActiveVesselId) == null && !ReviveFormation(journey)) return Loc.Wire("There are no craft left in this journey. Discard it to start another journey.");

        if (_authorityPilots.TryGetValue(peer.Id, out var pilot))
            MakeSafeUnattended(pilot.Pilot.VesselId);
        DropSharedPilotBinding(peer.Id);
        // Falls back to the root runtime when the journey's source system has no runtime of its
        // own.
        var encounter = _authoritySystems.GetValueOrDefault(journey.SourceSystemId) ?? _rootAuthorityRuntime;
        // The journey is re-homed to whatever system the chosen runtime is in now, which differs
        // from the stored one after a fallback.
        journey.SourceSystemId = encounter.Encounter.State.Galaxy.CurrentSystemId;
        var scheduler = _authorityScheduler!;
        // One reserved scope feeds both the bubble's prefix and the world's SpawnIds, so ids
        // minted in the restored world carry the prefix the commit check expects.
        var spawnScope = scheduler.ReserveSpawnScope();
        var spawnText = new GarleZa.Core.Sim.EncounterSpawnIds(scheduler.SpawnSession, spawnScope).CheckpointPrefix;
        restored.SpawnIds = new GarleZa.Core.Sim.EncounterSpawnIds(scheduler.SpawnSession, spawnScope);
        // Rules are applied before the world is sent, so the client never sees the rules stored
        // with the journey.
        ApplyRulesTo(restored);

        var bubble = new Bubble {
            Owner = peer, Runtime = encounter, Clock = _nextAuthorityDomainId++,
            SpawnPrefix = spawnText, SpawnScope = spawnScope,
            Check = new BubbleCommitCheck(new System.Collections.Generic.List<GarleZa.Core.Sim.Vessel>(), spawnText),
            Entry = new System.Collections.Generic.List<GarleZa.Core.Sim.Vessel>(),
            EntryTime = encounter.Encounter.State.SimTime,
            OpenedAt = Now, BubbleTime = encounter.Encounter.State.SimTime,
            Journey = journey
        };
        // The journey leaves the held map before the bubble is registered; CaptureJourneys saves
        // both maps, so a journey left in both would be stored twice and the second copy parked on
        // restore.
        _heldJourneys.Remove(journey.OwnerKey);
        journey.Suspended = false;
        _bubbles[peer.Id] = bubble;
        _authorityPeerDomains[peer.Id] = encounter;
        peer.ActiveVesselId = restored.ActiveVesselId;
        peer.WatchingPeerId = null;
        SendJourneyWorld(peer, bubble, null);
        // Runs after the removal above, so the owner is told nothing is held any more and the
        // suspended entry is cleared.
        PublishSuspendedJourney(peer);
        PublishClocksNow();
        Log?.Invoke($"{peer.Name} took up their journey again ({journey.CraftCount} craft).");
        return null;
    }

    /// <summary>
    /// Walks every dormant formation and resumes the first vessel that can be switched to at the
    /// current universe time. Returns false when there are no formations or none accepts.
    /// </summary>
    private static bool ReviveFormation(ServerJourney journey) {
        var restored = journey.World;
        foreach (var formation in restored.Galaxy.DormantFormations.Values) {
            foreach (var vessel in formation.Vessels) {
                if (restored.CanSwitchToFormationVessel(vessel.Id)
                    && restored.ResumeDormantFormationAt(vessel.Id, restored.UniverseTime)) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Handles a resume request. The request's clock must equal the held journey's Id, so a stale
    /// craft list is refused instead of resuming a different journey. Success sends nothing here,
    /// since ResumeHeldJourney has already sent the world.
    /// </summary>
    private void ResumeSuspendedJourney(Peer peer, System.Text.Json.Nodes.JsonObject message) {
        // An unreadable clock is dropped with no reply.
        if (!ReadAuthorityCounter(message, "clock", out var clock)) return;
        string? refusal;
        if (!_heldJourneys.TryGetValue(JourneyOwnerKey(peer), out var journey) || journey.Id != clock) refusal = Loc.Wire("Your journey changed. Refresh your craft list.");
        else if (_bubbles.ContainsKey(peer.Id)) refusal = Loc.Wire("Sync your current craft before resuming your journey.");
        else refusal = ResumeHeldJourney(peer, journey);
        if (refusal == null) return;
        var reply = NetProtocol.Message("suspended_journey_resume_refused");
        reply["clock"] = clock;
        reply["reason"] = refusal;
        SendPeerMessage(peer, reply, GarleZa.Net.Transport.PacketLane.Control);
    }

    /// <summary>
    /// Handles a discard request. Clock 0 is ignored because it is what PublishSuspendedJourney
    /// sends when nothing is held.
    /// </summary>
    private void DiscardSuspendedJourney(Peer peer, System.Text.Json.Nodes.JsonObject message) {
        if (!ReadAuthorityCounter(message, "clock", out var clock) || clock == 0) return;
        var owner = JourneyOwnerKey(peer);
        var reply = NetProtocol.Message("suspended_journey_discard_result");
        reply["clock"] = clock;
        // Only a suspended journey whose Id matches is discarded; one that is live in a bubble is
        // never in this state.
        if (_heldJourneys.TryGetValue(owner, out var journey) && journey.Id == clock && journey.Suspended) {
            _heldJourneys.Remove(owner);
            // Freeing the owner's slot lets a parked record for the same key be restored at once.
            PromoteWaitingJourney(owner);
            foreach (var watcher in _peers)
                if (!ReferenceEquals(watcher, peer) && watcher.Joined && RidesJourney(journey, watcher))
                    Notify(watcher, Loc.Wire("{0} discarded a journey your crew was aboard. That crew did not come back.", peer.Name));
            Log?.Invoke($"{peer.Name} discarded their journey {clock}: {journey.CraftCount} craft.");
            _provenanceDirty = true;
            // Saved immediately so the discard survives a restart.
            _session.Autosave(false, Now);
            reply["accepted"] = true;
        } else {
            // Reports success when no journey is held at all (already gone), and failure when a
            // different or unsuspended journey sits under the key.
            reply["accepted"] = journey == null;
            reply["reason"] = "Your journey changed or is being resumed. Refresh your craft list.";
        }
        SendPeerMessage(peer, reply, GarleZa.Net.Transport.PacketLane.Control);
        // Republishes in every case, which also announces a journey promoted above.
        PublishSuspendedJourney(peer);
    }

    /// <summary>
    /// Sends the owner's suspended journey, or a clearing message. A peer never shown one gets no
    /// empty message; SuspendedJourneyShown tracks whether a clear is owed.
    /// </summary>
    private void PublishSuspendedJourney(Peer peer) {
        if (!peer.Joined) return;
        var held = _heldJourneys.GetValueOrDefault(JourneyOwnerKey(peer));
        // A held but not suspended journey is reported as nothing held.
        held = held is { Suspended: true } ? held : null;
        if (held == null && !peer.SuspendedJourneyShown) return;
        peer.SuspendedJourneyShown = held != null;
        var message = NetProtocol.Message("suspended_journey");
        // Clearing form: clock 0, name and active null, craft 0.
        message["clock"] = held?.Id ?? 0;
        message["name"] = held == null ? null : JourneyCraftName(held);
        message["active"] = held?.World.ActiveVesselId;
        message["craft"] = held?.CraftCount ?? 0;
        SendPeerMessage(peer, message, GarleZa.Net.Transport.PacketLane.Control);
    }

    /// <summary>
    /// Uses the active vessel's name, otherwise the first vessel AllVessels yields, otherwise null.
    /// </summary>
    private static string? JourneyCraftName(ServerJourney journey) {
        var restored = journey.World;
        if (restored.ById(restored.ActiveVesselId) is {} active) return active.Name;
        foreach (var vessel in journey.AllVessels()) return vessel.Name;
        return null;
    }
    /// <summary>Pushes the shared rules to every journey.</summary>
    private void ApplyRulesToJourneys() {
        foreach (var bubble in _bubbles.Values) if (bubble.Journey is { } space) {
            ApplyRulesTo(space.World);
        }
        foreach (var held in _heldJourneys.Values) ApplyRulesTo(held.World);
    }

    /// <summary>
    /// Copies the host's rules into the world, applies cheats, and points CommOwners at
    /// CraftOwnersOf so crafts in the journey resolve owners against the host's current data.
    /// </summary>
    private void ApplyRulesTo(GarleZa.Core.Sim.WorldState world) {
        world.SharedRules.CopyFrom(Rules);
        ApplyCheatsTo(world);
        world.CommOwners = CraftOwnersOf;
    }

    /// <summary>
    /// Starts from the parked records unchanged, so journeys this content cannot decode survive
    /// every later save. Journeys in bubbles are always stored as not suspended.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<GarleZa.Net.Authority.RestartJourneyCheckpoint> CaptureJourneys() {
        var list = new System.Collections.Generic.List<GarleZa.Net.Authority.RestartJourneyCheckpoint>(_undecodedJourneys);
        foreach (var pair in _heldJourneys)
            list.Add(new GarleZa.Net.Authority.RestartJourneyCheckpoint(pair.Key, pair.Value.SourceSystemId, pair.Value.Id, pair.Value.Suspended, pair.Value.Capture()));
        foreach (var b in _bubbles.Values) if (b.Journey is { } j) list.Add(new GarleZa.Net.Authority.RestartJourneyCheckpoint(j.OwnerKey, j.SourceSystemId, j.Id, false, j.Capture()));
        return list;
    }

    private void RestoreJourneys(System.Collections.Generic.IReadOnlyList<GarleZa.Net.Authority.RestartJourneyCheckpoint>? journeys, System.Collections.Generic.IReadOnlyList<GarleZa.Net.Authority.RestartJourneyCheckpoint>? parked) {
        // Stored journeys keep their own flag; every parked record comes back suspended.
        foreach (var record in journeys ?? System.Array.Empty<GarleZa.Net.Authority.RestartJourneyCheckpoint>()) RestoreJourney(record, record.Suspended);
        foreach (var record in parked ?? System.Array.Empty<GarleZa.Net.Authority.RestartJourneyCheckpoint>()) RestoreJourney(record, suspended: true);
    }

    private void RestoreJourney(GarleZa.Net.Authority.RestartJourneyCheckpoint record, bool suspended) {
        // One journey per owner key: a second record is parked as suspended, so it re-saves as
        // parked and can later be promoted.
        if (_heldJourneys.ContainsKey(record.OwnerKey)) {
            _undecodedJourneys.Add(record with { Suspended = true });
            Log?.Invoke($"Kept a second journey of {record.OwnerKey} as it was: one journey per player.");
            return;
        }
        try {
            var restored = ServerJourney.Restore(record.Payload, _session.World, record.OwnerKey, record.SourceSystemId, suspended);
            // Any craft using a part id this content lacks makes the whole journey unrestorable;
            // the throw lands in the catch below.
            if (GarleZa.Net.Authority.SessionRestartCheckpointCodec.UnresolvedPart(new System.Collections.Generic.List<GarleZa.Core.Sim.Vessel>(restored.AllVessels())) is { } missingId) throw new System.IO.InvalidDataException($"its craft use {missingId}, which this version does not have");
            // Clock 0 gets a fresh id from the domain counter; otherwise the stored id is kept so
            // a client's clock still matches.
            restored.Id = record.Clock == 0 ? _nextAuthorityDomainId++ : record.Clock;
            ApplyRulesTo(restored.World);
            _heldJourneys[record.OwnerKey] = restored;
        } catch (System.Exception ex) when (ex is System.IO.InvalidDataException or System.InvalidOperationException or System.ArgumentException or GarleZa.Persistence.SavegameCodecException) {
            _undecodedJourneys.Add(record);
            Log?.Invoke($"Kept {record.OwnerKey}'s journey as it was: it cannot be restored with this content ({ex.Message}).");
        }
    }

    // Another waiting claim can resume after one exact claim ends.
    private void PromoteWaitingJourney(string ownerKey) {
        // Runs only when the key has neither a held journey nor a live one from JourneyOf.
        if (_heldJourneys.ContainsKey(ownerKey) || JourneyOf(ownerKey) != null) return;
        var waitingIndex = _undecodedJourneys.FindIndex(record => record.OwnerKey == ownerKey);
        if (waitingIndex < 0) return;
        var waiting = _undecodedJourneys[waitingIndex];
        _undecodedJourneys.RemoveAt(waitingIndex);
        // The first matching record is tried once; if it fails again, RestoreJourney parks it at
        // the end of the list.
        RestoreJourney(waiting, waiting.Suspended);
    }

    /// <summary>
    /// Example result: "2 held journey(s), 1 kept as stored"; the suffix appears only when records
    /// are parked.
    /// </summary>
    internal string DescribeHeldJourneys() =>
        $"{_heldJourneys.Count} held journey(s)" + (_undecodedJourneys.Count > 0 ? $", {_undecodedJourneys.Count} kept as stored" : "");

    private bool MoveJourneyOwner(string from, string to) {
        bool moved = false;
        // A held journey moves only when the target key holds none; otherwise it is put back under
        // the old key. When Remove fails, held is null and neither branch changes the map.
        if (_heldJourneys.Remove(from, out var held) && !_heldJourneys.ContainsKey(to)) {
            RetagJourney(held, from, to);
            _heldJourneys[to] = held;
            moved = true;
        } else if (held != null) {
            _heldJourneys[from] = held;
        }
        // Journeys live in bubbles are retagged whatever the held map contains.
        foreach (var bubble in _bubbles.Values) {
            if (bubble.Journey is { } journey && journey.OwnerKey == from) {
                RetagJourney(journey, from, to);
                moved = true;
            }
        }
        return moved;
    }

    /// <summary>
    /// Retags crew and part owner maps, then the journey's own owner key.
    /// </summary>
    private static void RetagJourney(ServerJourney journey, string from, string to) {
        RetagCount(journey.World.CrewOwners, from, to);
        RetagCount(journey.World.PartOwners, from, to);
        journey.RetagOwner(to);
    }

    internal static string RideLeaveAdvice => Loc.Wire("Choose Leave the ride in the pause menu to go back to your own craft.");

    private bool IsJourneyVessel(string vesselId) => JourneyVesselExists(vesselId);

    private bool HasJourneyRecovery => JourneyCount > 0;

    /// <summary>
    /// Does nothing without journeys; otherwise builds a save named after the session, or
    /// "hosted-recovery", with the launch blueprint or an empty grid, and hands it to the session.
    /// </summary>
    private void SuspendJourneyRecoveryOnClose() {
        if (!HasJourneyRecovery) return;
        var save = BuildSave(_session.SaveName ?? "hosted-recovery", _session.LaunchBlueprint ?? GarleZa.Core.Rocket.Blueprint.GridBlueprint.Empty, true, true, true);
        _session.SuspendHostedRecovery(save);
    }

    /// <summary>
    /// Empty string means the peer is not riding. Watching is checked first, then whether the
    /// traveler's bubble journey is between stars.
    /// </summary>
    internal string RideRefusal(Peer peer) {
        if (peer.RidingJourneyOf is not { } travelerId) return "";
        var traveler = NameOf(travelerId);
        if (peer.WatchingPeerId != null) return Loc.Wire("You are watching {0}. Stop watching first.", traveler);
        if (_bubbles.TryGetValue(travelerId, out var bubble) && bubble.Journey is { BetweenStars: true })
            return Loc.Wire("You are riding with {0} between stars. {1}", traveler, RideLeaveAdvice);
        return Loc.Wire("You are riding with {0} on their own journey clock. {1}", traveler, RideLeaveAdvice);
    }

    /// <summary>
    /// Does nothing without a ridden bubble. The peer returns to its home craft, in the runtime
    /// watching that craft or the root runtime.
    /// </summary>
    private void LeaveRide(Peer peer) {
        var bubble = RiddenBubble(peer);
        if (bubble == null) return;
        bubble.Riders.Remove(peer);
        peer.RidingJourneyOf = null;
        peer.WatchingPeerId = null;
        peer.ActiveVesselId = HomeCraftOf(peer);
        _authorityPeerDomains[peer.Id] = WatchableRuntime(peer.ActiveVesselId) ?? _rootAuthorityRuntime;
    }

    /// <summary>
    /// Sends one notice for each journey, live or held, that carries this peer's crew, skipping the
    /// peer's own. Live journeys are skipped while the peer rides one.
    /// </summary>
    private void TellCrewAwayOnJourney(Peer peer) {
        var ownKey = JourneyOwnerKey(peer);
        foreach (var bubble in _bubbles.Values) {
            if (bubble.Journey is { } journey && !ReferenceEquals(bubble.Owner, peer) && peer.RidingJourneyOf == null && RidesJourney(journey, peer))
                Notify(peer, CrewAwayOnJourneyNotice(bubble.Owner.Name));
        }
        foreach (var (ownerKey, held) in _heldJourneys) {
            if (ownerKey == ownKey || !RidesJourney(held, peer)) continue;
            // Names a connected peer with that owner key when one exists; otherwise the anonymous
            // notice is used.
            string? traveler = null;
            for (var index = 0; index < _peers.Count && traveler == null; index++)
                if (!ReferenceEquals(_peers[index], peer) && JourneyOwnerKey(_peers[index]) == ownerKey) traveler = _peers[index].Name;
            Notify(peer, CrewAwayOnJourneyNotice(traveler));
        }
    }

    internal static string CrewAwayOnJourneyNotice(string? traveler) {
        if (traveler != null) return Loc.Wire("Your crew is still aboard {0}'s craft on a journey between stars. It comes back with that craft when {0} syncs.", traveler);
        return Loc.Wire("Your crew is still aboard a craft on a journey between stars. It comes back with that craft when its traveler returns and syncs.");
    }

    internal bool RetainUnobservedSystems { get; set; }

    /// <summary>
    /// Returns false, with an empty refusal, when the requester is unknown or not riding. For
    /// riders the text is always filled, but it applies only when the vessel is their active one or
    /// any journey vessel, so callers must check the result, not the text.
    /// </summary>
    private bool IsRideRefusedFor(string requesterId, string vesselId, out string refusal) {
        refusal = "";
        if (PeerById(requesterId) is not { RidingJourneyOf: { } travelerId } requester) return false;
        refusal = requester.WatchingPeerId != null
            ? Loc.Wire("You are watching {0}. Stop watching to fly your own craft.", NameOf(travelerId))
            : Loc.Wire("{0} flies this craft on their own journey. You ride along. {1}", NameOf(travelerId), RideLeaveAdvice);
        return requester.ActiveVesselId == vesselId || IsJourneyVessel(vesselId);
    }

    internal static string HostingElsewhereReason => Loc.Wire("You are hosting this world in another game. Play it there, or stop hosting it before you join from here.");

    /// <summary>
    /// Never true for the local owner or without an owner link. Matches either the identity id
    /// against HostKey or the proven key identity against _hostKeyIdentity.
    /// </summary>
    private bool IsHostingPlayersIdentity(Peer peer) {
        if (LocalOwnerLink == null || IsLocalOwner(peer)) return false;
        if (peer.IdentityId is { } identity && identity == HostKey) return true;
        return peer.ProvenKeyIdentity is { } proven && proven == _hostKeyIdentity;
    }

    /// <summary>
    /// True when anything under the key would be left behind: owned items, a synced-while-away
    /// slot, a joined peer or a rocket entry.
    /// </summary>
    private bool HoldsAnythingUnder(string key) {
        if (OwnsAnything(key) || _syncedWhileAway.ContainsKey(key)) return true;
        for (var index = 0; index < _peers.Count; index++)
            if (_peers[index].Joined && _peers[index].OwnerKey == key) return true;
        if (Rockets is { } rockets)
            foreach (var entry in rockets.Entries)
                if (entry.OwnerKey == key) return true;
        return false;
    }

    /// <summary>
    /// Moves what a key identity holds to the peer's creator id. Applies only when the peer's owner
    /// key is already that creator id, the two differ, and the creator id is not itself a key
    /// identity.
    /// </summary>
    private void AdoptKeyIdentity(Peer peer) {
        if (peer.ProvenKeyIdentity is not { } keyIdentity || peer.IdentityId is not { } creatorId
            || peer.OwnerKey != creatorId || keyIdentity == creatorId || JoinIdentity.IsKeyIdentity(creatorId)) return;
        // A non-local peer can never take over the host's key identity.
        if (!IsLocalOwner(peer) && (keyIdentity == HostKey || keyIdentity == _hostKeyIdentity)) return;
        if (!HoldsAnythingUnder(keyIdentity)) return;
        try {
            if (MoveOwnerKey(keyIdentity, creatorId))
                Log?.Invoke($"{peer.Name} has a creator id now: what their key held here is theirs under it");
        } catch (System.IO.InvalidDataException ex) {
            Log?.Invoke($"Could not move what {peer.Name}'s key held to their creator id: {ex.Message}");
        }
    }

    /// <summary>An identity becomes a creator identity; the journeys it held go there with it.</summary>
    internal bool MoveOwnerKey(string from, string to) {
        // Journeys move first, then crews, parts, locks, slots, co-hosts and rockets.
        // NoteOwnersChanged runs even when nothing moved.
        bool changed = MoveJourneyOwner(from, to);
        NoteOwnersChanged();
        changed |= MovePlayerCheats(from, to);
        changed |= MoveColonySharing(from, to);
        changed |= MoveColonyStockOwner(from, to);
        changed |= RetagCount(_session.World.CrewOwners, from, to);
        changed |= RetagCount(_session.World.PartOwners, from, to);
        foreach (var runtime in _authorityDomains) {
            var world = runtime.Encounter.State;
            // The session world is skipped here because it was retagged above.
            if (!ReferenceEquals(world, _session.World)) {
                RetagCount(world.CrewOwners, from, to);
                RetagCount(world.PartOwners, from, to);
            }
        }
        changed |= RekeyCraftLocksEverywhere(from, to);
        changed |= MoveSlot(_lastFlownByKey, from, to);
        changed |= MoveSlot(_session.PlayerLaunchSites, from, to);
        changed |= RetagStarters(from, to);
        changed |= MoveSlot(_syncedWhileAway, from, to);
        if (PersistentCoHosts is { } cohosts && cohosts.ReplaceIdentity(from, to)) {
            CoHostsChanged?.Invoke(); changed = true;
        }
        if (Rockets is { } rockets && rockets.Reassign(from, to)) {
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Never overwrites an existing target: with both keys present it returns false and leaves the
    /// old slot in place.
    /// </summary>
    private static bool MoveSlot<T>(System.Collections.Generic.Dictionary<string, T> slots, string from, string to) {
        if (!slots.TryGetValue(from, out var value) || slots.ContainsKey(to)) return false;
        slots.Remove(from);
        slots[to] = value;
        return true;
    }

    /// <summary>
    /// Looks for any value equal to the old key and, on the first one, hands the map to Retag once
    /// and returns true.
    /// </summary>
    private static bool RetagCount(GarleZa.Core.Sim.VersionedDictionary<string, string> owners, string from, string to) {
        foreach (var owner in owners.Values) {
            if (owner != from) continue;
            Retag(owners, from, to);
            return true;
        }
        return false;
    }

    internal static string LaunchOverCheckpointRefusal => Loc.Wire("This rocket would make the shared world too large to send to the other players. Remove some drawn decals or parts and try again.");
    internal static string LaunchCraftTooLargeRefusal => Loc.Wire("This rocket is too large to send to the other players, even into an empty world. Remove some drawn decals or parts and try again.");
    internal static string LaunchWorldFullRefusal => Loc.Wire("The shared world has grown too large to send to other players, so no rocket can launch until the host removes some old craft or debris. This is not caused by your rocket.");
    /// <summary>
    /// Compares the displayed forms, so a refusal received in wire form still matches its localized
    /// text.
    /// </summary>
    internal static bool IsCheckpointRefusal(string? message) {
        var shown = Loc.Show(message);
        return shown == Loc.Show(LaunchOverCheckpointRefusal)
            || shown == Loc.Show(LaunchCraftTooLargeRefusal)
            || shown == Loc.Show(LaunchWorldFullRefusal);
    }

    internal static string LaunchTooOftenRefusal => Loc.Wire("Too many launches at once. Wait a moment and try again.");

    private bool TakeLaunchMeasurement(Peer peer) => TakeLaunchMeasurement(ref peer.LaunchMeasurements, ref peer.LaunchMeasurementsAt, Now);

    /// <summary>
    /// Example: allowance 0.2 counted at t=10 gives 0.2+0.4×2=1.0 at t=10.4, so the launch passes
    /// and leaves 0. A non-finite countedAt, or a clock that has not moved forward, adds nothing.
    /// </summary>
    internal static bool TakeLaunchMeasurement(ref double allowance, ref double countedAt, double now) {
        // Launches refill at two per second, up to five at a time.
        if (double.IsFinite(countedAt) && now > countedAt)
            allowance = System.Math.Min(5.0, allowance + (now - countedAt) * 2.0);
        countedAt = now;
        if (allowance < 1) return false;
        allowance -= 1;
        return true;
    }

    /// <summary>Drops every held measurement, so the next launch measures again.</summary>
    internal void ForgetLaunchMeasurement() { _launchSerial++; _launchMeasures.Clear(); }

    /// <summary>
    /// Adds a launch's known size to the cached size, keeping its original time; otherwise every
    /// cache is dropped. The serial changes either way, so a save measured earlier is refused by
    /// AdoptSaveMeasurements.
    /// </summary>
    private void CountLaunchInMeasurement(GarleZa.Core.Sim.EncounterSimulator encounter, CheckpointSize? added) {
        if (added is { } one && _launchMeasures.TryGetValue(encounter, out var measured)) {
            _launchSerial++;
            _launchMeasures[encounter] = (measured.Measured, measured.Size + one);
        } else ForgetLaunchMeasurement();
    }

    /// <summary>Measures the domain's checkpoint size; a recent measurement far below the budget is reused for up to 45 seconds.</summary>
    private CheckpointSize MeasureForLaunch(GarleZa.Core.Sim.EncounterSimulator encounter) {
        // A negative age, when the clock went back, forces a fresh measurement, as does any size
        // not far below budget.
        if (_launchMeasures.TryGetValue(encounter, out var measured) && Now - measured.Measured is >= 0 and < LaunchMeasurementReuseSeconds && measured.Size.FarBelowBudget) return measured.Size;
        CheckpointSize fresh;
        using (GarleZa.Core.Sim.HostProfile.Measure("Launch.MeasureWorld")) {
            fresh = CheckpointSize.Of(GarleZa.Net.Authority.EncounterStateCheckpointCodec.CaptureSections(encounter, false, null, null));
        }
        _launchMeasures[encounter] = (Now, fresh); return fresh;
    }

    /// <summary>
    /// Records each domain's encounter in order, with the time and serial; AdoptSaveMeasurements
    /// pairs the save's sizes with these by index.
    /// </summary>
    private SaveMeasurementSource CaptureSaveMeasurementSource() {
        var encounters = new GarleZa.Core.Sim.EncounterSimulator[_authorityDomains.Count];
        for (var index = 0; index < encounters.Length; index++) encounters[index] = _authorityDomains[index].Encounter;
        return new SaveMeasurementSource(encounters, Now, _launchSerial);
    }

    /// <summary>
    /// The save step encodes the autosave anyway; its sizes may answer launches for a window
    /// but only when taken at least as late as the measurement each domain already holds,
    /// so an older write can never overwrite a newer one.
    /// </summary>
    internal void AdoptSaveMeasurements(PendingSave save) {
        // Rejected when the counts differ or the serial moved, meaning a launch or a reset
        // happened after the snapshot.
        if (save.MeasurementSource is not { } source || save.DomainSizes is not { } sizes
            || sizes.Length != source.Encounters.Length || source.LaunchSerial != _launchSerial) return;
        for (var index = 0; index < sizes.Length; index++) {
            var encounter = source.Encounters[index];
            bool live = false;
            // Encounters no longer among the domains are skipped.
            for (int j = 0; j < _authorityDomains.Count && !live; j++) live = ReferenceEquals(_authorityDomains[j].Encounter, encounter);
            if (!live) continue;
            // A held time that is not at least as late, including NaN, is replaced.
            if (!_launchMeasures.TryGetValue(encounter, out var held) || !(held.Measured >= source.CapturedAt))
                _launchMeasures[encounter] = (source.CapturedAt, CheckpointSize.Of(sizes[index]));
        }
        // More entries than domains means some are retired; they are collected first because the
        // dictionary cannot be changed while enumerated.
        if (_launchMeasures.Count > _authorityDomains.Count) {
            _retiredMeasures.Clear();
            foreach (var encounter in _launchMeasures.Keys) {
                bool live = false;
                for (int j = 0; j < _authorityDomains.Count && !live; j++) live = ReferenceEquals(_authorityDomains[j].Encounter, encounter);
                if (!live) _retiredMeasures.Add(encounter);
            }
            foreach (var encounter in _retiredMeasures) _launchMeasures.Remove(encounter);
            _retiredMeasures.Clear();
        }
    }

    /// <summary>The root domain's measurement and its size as an actual save counts it.</summary>
    internal (CheckpointSize? Measured, CheckpointSize Actual) RootLaunchMeasurement() {
        // The actual size is always captured fresh; the measured part is null when nothing is
        // cached for the root.
        var root = _rootAuthorityRuntime.Encounter;
        var measured = _launchMeasures.TryGetValue(root, out var entry) ? (CheckpointSize?)entry.Size : null;
        var actual = CheckpointSize.Of(GarleZa.Net.Authority.EncounterStateCheckpointCodec.CaptureSections(root, false, null, null));
        return (measured, actual);
    }

}
