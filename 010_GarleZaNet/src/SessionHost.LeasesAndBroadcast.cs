using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
using GarleZa.Persistence;
using static GarleZa.Persistence.SavegameAdapter;

namespace GarleZa.Net;

/// <summary>
/// The host side. The host advances the one true world; peers send composed
/// per-vessel commands and receive snapshots. A lease assigns exactly one live
/// controller writer to each vessel. Every peer receives light display
/// projections for remote vessels while its active vessel remains simulated in
/// full and drawn in detail.
/// </summary>
public sealed partial class SessionHost {
    void RetagMergedHull(Vessel merged, List<string> hostLineages, string absorbedOwner) {
        if (merged.Blueprint is not { } blueprint)
            return;

        _retagScratch.Clear();
        var fallback = PlayerKey(absorbedOwner);
        foreach (var part in blueprint.Parts) {
            string? winnerOwner = null;
            // The first host lineage in list order that tagged the part wins. Parts that no
            // lineage tagged go to the absorbed owner's key.
            foreach (var lineage in hostLineages)
                if (PartOwners.TryGetValue(PartKey(lineage, part.InstanceId), out var owner)) {
                    winnerOwner = owner;
                    break;
                }
            _retagScratch.Add((part.InstanceId, winnerOwner ?? fallback));
        }

        // Builders already recorded on the merged hull are kept. Only parts without one take the
        // retag result.
        foreach (var (partId, owner) in _retagScratch)
            if (!merged.State.BuilderByPart.ContainsKey(partId))
                SetBuilder(merged, partId, owner);

        // Every lineage of the merged hull gets the same tags, so a lookup through any of them
        // agrees.
        foreach (var lineage in merged.LaunchLineageIds) {
            NoteOwnersChanged();
            foreach (var (partId, owner) in _retagScratch)
                WritePartTag(PartKey(lineage, partId), owner);
        }
    }

    bool TryOwnerOfPart(Vessel vessel, string instanceId, HashSet<string> contested, out string owner) {
        // A recorded builder decides on its own. If its key maps to no peer, the answer is "no
        // owner", and the lineage tags are not consulted.
        if (vessel.State.BuilderByPart.TryGetValue(instanceId, out var builderKey)) {
            owner = PeerIdForKey(builderKey) ?? "";
            return owner.Length > 0;
        }

        // A part laid down with the vessel. Contested keys are the host's own pads, which its craft all share.
        foreach (var lineage in vessel.LaunchLineageIds) {
            var key = PartKey(lineage, instanceId);
            if (contested.Contains(key) || !PartOwners.TryGetValue(key, out var tagged)) continue;
            // A tag whose player no longer maps to a peer ends the search, and later lineages are
            // not tried.
            if (PeerIdForKey(tagged) is not { } peerId) break;
            owner = peerId;
            return true;
        }
        owner = "";
        return false;
    }

    /// Did another player carry part of this craft into flight? Adjudges only along a vessel's own
    /// launch tags — whose parts ride aboard, and on this craft at all, never an inventory match a
    /// counterfeit could ride: parts concentrated in one container hold only their owner's.
    bool HasOtherPlayersParts(Vessel vessel, string peerId) {
        if (vessel.Blueprint is not { } blueprint) return false;
        var contested = ContestedPartKeys(vessel);
        foreach (var part in blueprint.Parts)
            if (TryOwnerOfPart(vessel, part.InstanceId, contested, out var owner) && owner != peerId)
                return true;
        return false;
    }

    /// Who a descriptor claimed as builder, corrected by what the parts actually are: the
    /// majority-tagged owner among present, tagged parts, on the blueprint that flies now. The
    /// authority runs it through any claim that would become a durable builder — a builder never
    /// needs the actor any more, so the check costs nothing unless a write would happen. Untagged
    /// crafts and an owner who left the session keep the claim.
    string OwnerByProvenance(Vessel vessel, string fallback) {
        if (vessel.Blueprint is not { } blueprint)
            return fallback;
        _ownerTally.Clear();
        var contested = ContestedPartKeys(vessel);
        foreach (var part in blueprint.Parts) {
            if (!TryOwnerOfPart(vessel, part.InstanceId, contested, out var owner))
                continue;
            _ownerTally[owner] = _ownerTally.TryGetValue(owner, out var count) ? count + 1 : 1;
        }

        string? winner = null;
        var best = 0;
        // Ties go to whichever owner reaches the top count first in dictionary order, because the
        // comparison is strict. With tallies A:3 and B:2, A wins.
        foreach (var (owner, count) in _ownerTally)
            if (count > best) {
                winner = owner;
                best = count;
            }

        // Only the host or a peer still joined can win. An untagged craft or a departed owner
        // keeps the fallback.
        if (winner == null) return fallback;
        if (winner == HostPeerId) return winner;
        foreach (var peer in _peers)
            if (peer.Joined && peer.Id == winner)
                return winner;
        return fallback;
    }

    /// Tag a player launch on the spot and send it to every player. A crew transfer already
    /// sent the vessel, so a host launch is the one path that needs this. A launch the session
    /// alone caused publishes with no owner; a launch the host chose publishes it to that
    /// host.
    void OnSessionLaunched(LiveLaunchResult result) {
        // A pending owner means the player launch path publishes this result itself, so publishing
        // here would send it twice.
        if (_pendingLaunchOwner != null) return;
        if (_rootAuthorityRuntime is { } root)
            _authorityScheduler?.CommitMembership(root.Domain, Now);
        PublishLaunch(result, null, _session.World);

        // The vessel the launch replaced is not counted as displaced. If three were removed and
        // one was the replaced one, the host is told of two.
        var displaced = result.RemovedVesselIds.Count;
        var replaced = _session.LaunchReplacedVesselId;
        if (replaced != null && result.RemovedVesselIds.Contains(replaced))
            displaced--;
        if (displaced > 0) {
            Log?.Invoke("Host pad launch cleared " + string.Join(", ", result.RemovedVesselIds));
            NotifyHost(displaced == 1
                ? Loc.Wire("One of your craft stood on the pad, so the launch cleared it away.")
                : Loc.Wire("{0} of your craft stood on the pad, so the launch cleared them away.", displaced));
        }
    }

    void PublishLaunch(LiveLaunchResult result, string? owner, WorldState world) {
        foreach (var removedId in result.RemovedVesselIds) {
            // The lease is dropped without cutting engines, since the vessel is leaving the world.
            ReleaseLease(removedId, false);
            var removed = NetProtocol.Message("vessel_removed");
            removed["id"] = removedId;
            Broadcast(removed, null, changedVesselId: removedId, world: world);
        }
        foreach (var vesselId in result.NewVesselIds) {
            var v = world.ById(vesselId);
            if (v == null) continue;
            // A vessel without an owner belongs to the host; still tag it so
            // descriptors are uniform.
            TagParts(v, owner ?? HostPeerId);
            TagCrew(v, owner ?? HostPeerId);
            if (owner != null) GrantLease(v, owner);

            // One home per part-set: hand back any part of it parked in a bubble (see
            // `GameSession.SafeZones`).
            _session.SafeZones.Track(world, v, result.NewVesselIds);
            BroadcastVesselAdded(v, world: world);
        }
    }

    void BroadcastVesselAdded(Vessel vessel, bool replaceOwnerCopy = false, WorldState? world = null) {
        world ??= AuthorityRuntimeForVessel(vessel.Id)?.Encounter.State ?? _session.World;
        var message = BuildVesselAdded(vessel, replaceOwnerCopy, world, out var art);
        AttachOwners(message, vessel);
        Broadcast(message, null, changedVesselId: vessel.Id, art: art, world: world);
    }

    void HandleArtRequest(Peer peer, JsonObject message) {
        if (NetProtocol.OptStr(message, "vessel") is not { } vesselId ||
            message["art"] is not JsonArray hashes) return;

        var requested = new List<string>();
        foreach (var node in hashes) {
            // At most 64 valid hashes are taken per request. Malformed entries are skipped and do
            // not count toward the limit.
            if (requested.Count == 64) break;
            if (node is JsonValue value && value.TryGetValue(out string? hash) && VesselArtWire.IsHash(hash))
                requested.Add(hash);
        }
        peer.Art.Forget(requested);
        peer.Art.Want(vesselId, requested);
    }

    HostArtIndex ArtIndex => _artIndex ??=
        new HostArtIndex(id => (AuthorityRuntimeForVessel(id)?.Encounter.State.ById(id) ?? _session.World.ById(id)) != null);

    internal long IndexedArtBytes => ArtIndex.ApproximateBytes;
    internal bool HasIndexedArt(string hash) => ArtIndex.Contains(hash);

    void ServeWantedArt(Peer peer) {
        if (!peer.Joined) return;
        while (peer.Art.TryTakeWanted(Now, out var hash, out var vesselId)) {
            if (!ArtIndex.TryGet(hash, out var bytes)) {
                // A miss still charges 64 KiB before re-encoding, so asking for hashes the index
                // lacks is not free. Only hosted vessels (not Remote) are re-encoded, and a hash
                // that is still missing afterwards is skipped.
                peer.Art.Spend(Now, 64 * 1024);
                var state = AuthorityRuntimeForVessel(vesselId)?.Encounter.State;
                if ((state?.ById(vesselId) ?? _session.World.ById(vesselId)) is not { Remote: false } vessel) continue;
                ArtIndex.Index(vessel.Id, VesselWire.EncodeSnapshotWithArt(state ?? _session.World, vessel));
                if (!ArtIndex.TryGet(hash, out bytes)) continue;
            }

            var response = NetProtocol.Message("art");
            response["artData"] = new JsonObject {[hash] = JsonValue.Create(bytes)};
            peer.Art.MarkSent(hash);
            SendPeerMessage(peer, response, PacketLane.Control);
            // Charges twice the payload: a 10,000-byte image spends 20,000.
            peer.Art.Spend(Now, bytes.Length * 2);
        }
    }

    JsonObject BuildVesselAdded(Vessel vessel, bool replaceOwnerCopy, WorldState world, out VesselArtWire.EncodedVessel art) {
        var m = BuildVesselAddedSnapshot(world ?? _session.World, vessel, replaceOwnerCopy,
            (world ?? AuthorityRuntimeForVessel(vessel.Id)?.Encounter.State ?? _session.World).SimTime,
            LeaseOwner(vessel.Id), AuthorityDomainIdOf(vessel.Id, world), CrewOwners, out art);
        // Crew the built part planned to carry but did not finish filling. Drawn and held in place, never simulated: the work remains.
        if (_session.SafeZones.ArrivalPartners(vessel.Id) is { } arrivals) m["arrivals"] = arrivals;
        // Every add re-indexes the hull's art, so later art requests can be served from the index.
        ArtIndex.Index(vessel.Id, art);
        return m;
    }

    void GrantLease(Vessel vessel, string peerId) {
        // Leases are applied to the authority domain's copy when one exists, not to the caller's
        // instance.
        vessel = AuthorityRuntimeForVessel(vessel.Id)?.Encounter.State.ById(vessel.Id) ?? vessel;
        if (vessel.Remote) throw new InvalidOperationException("Cannot grant control of a display projection.");
        _leases[vessel.Id] = peerId;
        vessel.LeaseOwnerId = peerId;
        vessel.Remote = false;
        vessel.HazardPoint = null;
        foreach (var peer in _peers)
            if (peer.Id == peerId) peer.Leases.Add(vessel.Id);
        OperatorLine($"Lease: {vessel.Id} granted to {NameOf(peerId)}");
    }

    void ReleaseLease(string vesselId, bool failSafe) {
        var authorityDomain = AuthorityRuntimeForVessel(vesselId);
        // Vessels without a lease return here untouched: their owner fields are not reset and
        // their engines are not cut.
        if (!_leases.Remove(vesselId, out var owner)) return;
        foreach (var peer in _peers)
            if (peer.Id == owner) peer.Leases.Remove(vesselId);
        OperatorLine($"Lease: {vesselId} released by {NameOf(owner)}{(failSafe ? " (engines cut)" : "")}");
        var v = authorityDomain?.Encounter.State.ById(vesselId) ?? _session.World.ById(vesselId);
        if (v == null) return;
        v.LeaseOwnerId = null;
        v.Ghost = false;
        v.TimelineTime = double.NaN;
        if (!failSafe) return;
        MakeSafeUnattended(vesselId);
    }

    void MakeSafeUnattended(string vesselId) {
        var authorityDomain = AuthorityRuntimeForVessel(vesselId);
        // Craft under running automation in a domain are left alone, so their programs keep
        // control.
        var vessel = authorityDomain?.Encounter.State.ById(vesselId) ?? _session.World.ById(vesselId); if (vessel == null || authorityDomain != null && authorityDomain.Encounter.HasRunningAutomation(vesselId)) return;
        if (vessel.State.EngineOn || vessel.State.Throttle != 0.0) {
            vessel.State.Throttle = 0.0;
            vessel.State.EngineOn = false;
            // The vessel is woken only when the throttle or engine actually changed, through
            // whichever simulation holds it.
            if (authorityDomain != null) authorityDomain.Encounter.Wake(vessel);
            else _session.Sim.SleepResolver.WakePublic(vessel);
        }
    }

    /// Your own craft, whether or not you are watching one of theirs: what a watcher gets back to.
    internal string? OwnCraftOf(Peer peer) {
        // While watching another player, the held vessel is ignored and the home craft is
        // returned.
        if (peer.WatchingPeerId == null) {
            if (peer.ActiveVesselId is { } held) {
                if (LeaseOwner(held) == peer.Id) return held;
                var v = (AuthorityRuntimeForVessel(held)?.Encounter.State ?? _session.World).ById(held);
                if (v != null && RidesAboard(v, peer.Id)) return held;
            }
        }
        return HomeCraftOf(peer);
    }

    bool MayRetakeLastFlown(Vessel vessel, string peerId) => !HasPartsOfAnotherKey(vessel, PlayerKey(peerId));

    void Drop(Peer peer, string why) {
        LeaveRide(peer);

        // First: write down which craft this player was flying, while `Joined` still tells us the
        // session had progressed enough for `ActiveVesselId` to be a real choice rather than the
        // host's standing craft. `HomeCraftOf` falls back to that standing craft, which is what a
        // brand-new player owns — and `_lastFlownByKey` is asked first when a record disconnects,
        // so writing down a fallback here would route every reconnect to the flagship forever.
        var ownCraft = OwnCraftOf(peer);
        // Both records are made before the removal below, because they check `_peers.Contains` and
        // so happen only on the first Drop of a joined peer.
        if (peer.Joined && ownCraft != null && _peers.Contains(peer))
            _lastFlownByKey[PlayerKey(peer.Id)] = ownCraft;
        if (peer.Joined && _peers.Contains(peer)) NoteStarterOwnerLeft(peer);
        // A repeated Drop stops here, so links, bookkeeping and leases are torn down once only.
        if (!_peers.Remove(peer)) return;
        EndBubbleOf(peer, Loc.Wire("You left the world."));
        ForgetAuthorityPeer(peer.Id);
        ForgetPeerBookkeeping(peer.Id);
        peer.Link.Close(); peer.PacketRouteSetup?.Dispose();
        LogJoinFailure(peer, why);
        DisposeAuthorityCheckpoint(peer);
        if (!peer.Joined) {
            // Leases outlive the join window: a rider replaces them with their own
            // only after the welcome, and a departed rider's craft goes adrift like
            // any other abandoned one.
            if (peer.Leases.Count == 0) return;
            Log?.Invoke($"{peer.Name} ({peer.Id}) {why} before the join finished; releasing {peer.Leases.Count} craft");
        }
        _scratchIds.Clear();
        _scratchIds.AddRange(peer.Leases);
        // Iterates a copy, because ReleaseLease removes each id from peer.Leases while this loop
        // runs.
        foreach (var vesselId in _scratchIds) {
            ReleaseLease(vesselId, failSafe: true);
            var leaseChanged = NetProtocol.Message("lease_changed");
            leaseChanged["vessel"] = vesselId;
            leaseChanged["owner"] = null;
            Broadcast(leaseChanged, null);
            // Control passes to the craft's rider only after the lease release is broadcast, so
            // peers see the release before the transfer.
            if (AuthorityRuntimeForVessel(vesselId) is { } authorityDomain &&
                authorityDomain.Encounter.HandControlsToRiderOf(vesselId) is { } heir &&
                authorityDomain.Encounter.State.ById(vesselId) is { Remote: false } hostedVessel)
                TransferLease(hostedVessel, heir);
        }
        // Peers that never joined were never announced, so no departure is sent for them.
        if (!peer.Joined) return;
        var left = NetProtocol.Message("peer_left");
        left["id"] = peer.Id;
        left["name"] = peer.Name;
        Broadcast(left, null);
        AddSystemChatLine(peer.Name + " left.");
        Log?.Invoke($"{peer.Name} ({peer.Id}) {why}; {_peers.Count} player(s) remain");
    }

    void ForgetPeerBookkeeping(string peerId) {
        _bubbleCooldown.Remove(peerId);
        _programWarpAskedAt.Remove(peerId);
        _lastControlAskAt.Remove(peerId);
    }

    /// Record that this account synced with this shared world just now, and forget accounts that
    /// have been away past `SyncedWhileAwayForgetSeconds` of the world's time. The while-you-were-away
    /// departure map keys the what-became-of-you lines, so an account stays a candidate for them as
    /// long as it has synced in the last hour; an hour away, what happened in that stretch is no
    /// longer the story to tell. Called at every sync — the save writer runs on each peer change,
    /// each periodic flush, and the close.
    void RememberSyncedWhileAway(Peer peer) {
        _scratchIds.Clear();
        foreach (var (id, last) in _syncedWhileAway)
            if (Now - last > SyncedWhileAwayForgetSeconds) _scratchIds.Add(id);
        foreach (var id in _scratchIds) _syncedWhileAway.Remove(id);
        _syncedWhileAway[PlayerKey(peer.Id)] = Now;
    }

    internal int RetainedPerPeerEntries =>
        _bubbleCooldown.Count + _programWarpAskedAt.Count + _lastControlAskAt.Count +
        _destroyedCraft.Count;

    /// The world a player may keep: theirs and what the host settled with them, never the
    /// authority's toggles. Nor its standing craft either: the joiner's own starter hull is
    /// parked beside it, and remembered as if it had always been there.
    internal static Savegame WelcomeSave(Savegame save) => save with {
        Cheats = null,
        PlayerCheats = new Dictionary<string, WorldCheats>(),
        PlayerLaunchSites = new Dictionary<string, TeleportDestination>(),
        PlayerIdentityKeys = new Dictionary<string, string>(),
        UntouchedStarters = new Dictionary<string, UntouchedStarter>(),
        ActiveVesselId = "",
        Vessels = [],
        RopePairs = Array.Empty<RopePair>(),
        NavTargetVesselId = null,
        ActiveProgram = null,
        // Launch automation targets vessels in the host's own session; a joining player has their own.
        LaunchAutomation = null,
        PartOwners = new Dictionary<string, string>(),
        CrewOwners = new Dictionary<string, string>()
    };

    void Broadcast(JsonObject message, Peer? except = null, string? changedVesselId = null, VesselArtWire.EncodedVessel? art = null, WorldState? world = null) =>
        BroadcastExcept(message, except, null, changedVesselId, art, world);

    void BroadcastExcept(JsonObject message, Peer? except, List<Peer>? alsoExcept,
        string? changedVesselId = null, VesselArtWire.EncodedVessel? art = null, WorldState? world = null) {
        // Structure messages are sent against the world where the hull was first published, so a
        // removal reaches the same recipients as the add did. Each structure message takes the
        // next revision: an add followed by a removal gets n+1, then n+2.
        var isStructure = NetProtocol.TypeOf(message) is "vessel_added" or "vessel_removed";
        if (isStructure && changedVesselId != null)
            world ??= _publishedHullWorlds.GetValueOrDefault(changedVesselId) ??
                AuthorityRuntimeForVessel(changedVesselId)?.Encounter.State ?? _session.World;
        if (isStructure && changedVesselId != null) {
            if (NetProtocol.TypeOf(message) == "vessel_added") _publishedHullWorlds[changedVesselId] = world!;
            else _publishedHullWorlds.Remove(changedVesselId);
        }
        if (isStructure) message["structureRevision"] = ++_authorityStructureRevision;
        DeliverBroadcast(message, except, changedVesselId, art, world, isStructure,
            false, alsoExcept);
    }

    void DeliverBroadcast(JsonObject message, Peer? except, string? changedVesselId, VesselArtWire.EncodedVessel? art,
        WorldState? world, bool structure, bool isolateFailures = false, List<Peer>? alsoExcept = null) {
        if (world != null && CanonicalEnvironmentRefreshProtocol.CanCover(message))
            message["canonicalRefreshSystem"] = world.Galaxy.CurrentSystemId;
        // After a structure change, motion for that hull, or for every hull when no id is given,
        // counts as unpublished for each peer.
        if (structure) foreach (var peer in _peers) {
            if (changedVesselId != null) peer.AuthorityMotionPublished.Remove(changedVesselId);
            else peer.AuthorityMotionPublished.Clear();
        }
        string? shared = null;
        foreach (var peer in _peers) {
            try {
            if (isolateFailures && !peer.Link.IsOpen) continue;
            if (peer == except || alsoExcept != null && alsoExcept.Contains(peer)) continue;
            if (world != null && !ReceivesEnvironment(peer, world)) continue;
            // New hull art uses the peer-specific prelude protocol, so never copy the shared broadcast.
            if (art is { ArtHashes: { Length: > 0 } } encoded) {
                if (peer.PendingStructure != null || peer.Joined) DeliverStructure(peer, message, encoded);
                continue;
            }
            // Peers still joining get a queued copy instead of a send, so later edits to the
            // shared message do not reach the queue. Structure messages are always queued; other
            // messages stop being queued at 512 and are then dropped for that peer.
            if (peer.PendingStructure != null && (structure || !peer.Joined)) {
                if (structure || peer.PendingStructure.Count < 512)
                    peer.PendingStructure.Add((JsonObject)message.DeepClone()); continue;
            }
            if (!peer.Joined) continue;
            if (TryQueueAuthorityMessage(peer, message)) continue;
            shared ??= message.ToJsonString();
            peer.Link.Send(shared);
            } catch (Exception failure) when (isolateFailures) {
                CloseFailedPreparedRecipient(peer, failure);
            }
        }
    }

    void DeliverStructure(Peer peer, JsonObject message, VesselArtWire.EncodedVessel art) {
        var personalized = (JsonObject)message.DeepClone();
        VesselArtWire.Attach(personalized, art, peer.Art);
        if (ReadAuthorityCounter(personalized, "structureRevision", out var revision))
            peer.Art.AwaitAcknowledgement(revision, art.ArtHashes);
        // Peers still joining keep the personalized copy queued, with its acknowledgement already
        // registered under the revision.
        if (peer.PendingStructure != null) { peer.PendingStructure.Add(personalized); return; }
        if (!peer.Joined) return;
        if (TryQueueAuthorityMessage(peer, personalized)) return;
        peer.Link.Send(personalized.ToJsonString());
    }

    /// <summary>Disposing closes the host.</summary>
    public void Dispose() => Close();

    public void Close() {
        // Close runs once. Later calls return here.
        if (_closed) return;
        SuspendJourneyRecoveryOnClose();
        _closed = true;
        var bye = NetProtocol.Message("bye");
        bye["reason"] = ByeClosedReason;
        var json = bye.ToJsonString();
        var links = new List<IPeerLink>(_peers.Count);
        foreach (var peer in _peers) {
            // Bye goes only to peers that sent hello. Every link is closed regardless.
            if (peer.HelloReceived) peer.Link.Send(json);
            peer.PacketRouteSetup?.Dispose();
            DisposeAuthorityCheckpoint(peer);
            peer.Link.Close();
            links.Add(peer.Link);
        }
        _peers.Clear();
        // One shared deadline covers every wait below: if the first link takes 0.7 s to close, the
        // rest of the links and all listeners share the remaining 0.3 s, and any wait after the
        // deadline gets zero.
        var flushUntil = Stopwatch.GetTimestamp() + (long)(1.0 * Stopwatch.Frequency);
        TimeSpan Left() => TimeSpan.FromSeconds(Math.Max(0,
            (flushUntil - Stopwatch.GetTimestamp()) / (double)Stopwatch.Frequency));
        foreach (var link in links) link.WaitUntilClosed(Left());
        foreach (var listener in _listeners) listener.Close();
        foreach (var listener in _listeners) listener.WaitUntilClosed(Left());
        _listeners.Clear();
        ReturnAuthorityArchives(_session.World);
        // The launch handler is detached last, after the domains are disposed.
        DisposeAuthorityDomain(); _session.Launched -= OnSessionLaunched;
    }

    internal void WriteDiagnostics(NetDiagnostics diagnostics) {
        var world = _session.World;
        // Invariant formatting keeps the decimal point fixed whatever the host culture.
        diagnostics.Line("world", FormattableString.Invariant(
            $"t={world.SimTime:0.00} vessels={world.Vessels.Count} peers={_peers.Count} bubbles={_bubbles.Count} domains={_authorityDomains.Count} warp={_session.Sim.TimeWarp.CommandedIndex}"));
        var builder = new StringBuilder();
        foreach (var peer in _peers)
            if (peer.Joined) { builder.Clear(); DescribePeer(peer, builder, diagnostics); diagnostics.Line("peer", builder.ToString()); }
    }
}
