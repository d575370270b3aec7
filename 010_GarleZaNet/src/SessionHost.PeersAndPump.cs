/*
 * Runs the host side of a shared session: it records which player owns each crew member, hands a
 * reconnecting player the state and leases of its old connection, decides which craft a pad launch
 * may clear, and services every connection each tick. Crew tags in CrewOwners hold player keys
 * from PlayerKey, not peer ids, so a tag still matches after a player returns under a new
 * connection. Pump accepts new links, walks the peers in reverse through PumpPeer, and then runs
 * its world-wide passes. PumpPeer reads messages within several per-tick limits, parses large or
 * packed frames on a background task, and keeps a dropped but joined player's craft for 90 seconds
 * before dropping that player.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;
using GarleZa.Core.Galaxy;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

/// <summary>The host's game: owns the session and relays the shared world to peers.</summary>
public sealed partial class SessionHost
{
    /// <summary>
    /// Values are player keys; CrewOwner turns a key back into a current peer id through
    /// PeerIdForKey.
    /// </summary>
    private VersionedDictionary<string, string> CrewOwners => _session.World.CrewOwners;

    /// <summary>
    /// HostKey caches its first result, so a value set here after HostKey has been read no longer
    /// changes the host's key.
    /// </summary>
    public string? IdentityId { get; set; }

    /// <summary>The key a player's crew and craft are tagged with: the host's own key, else the peer's
    /// owner key, else its verified identity, else the name it presented.</summary>
    private string PlayerKey(string peerId)
    {
        // The host's own peer id maps to HostKey. An unknown peer id is returned unchanged, so it
        // serves as its own key.
        if (peerId == HostPeerId) return HostKey;
        var peer = PeerById(peerId);
        if (peer == null) return peerId;
        // An empty OwnerKey falls through to IdentityId, and a null IdentityId falls through to
        // the presented name.
        return peer.OwnerKey.Length > 0 ? peer.OwnerKey : peer.IdentityId ?? peer.Name;
    }

    /// <summary>
    /// Fixed by the first read through ??=, so every crew tag and craft owner key written for the
    /// host stays consistent.
    /// </summary>
    private string HostKey => _hostKey ??= IdentityId ?? HostName;

    /// <summary>The key the host's own crew are tagged with.</summary>
    internal string HostingPlayerKey => HostKey;

    /// <summary>Owner key of a craft the host builds for itself.</summary>
    internal string HostOwnerKey => HostKey;

    private void TagCrew(Vessel vessel, string owner)
    {
        // Unlike TagUntaggedCrew, this overwrites existing tags and calls NoteOwnersChanged first.
        var crew = PlayerKey(owner);
        NoteOwnersChanged();
        foreach (var (_, members) in vessel.State.CrewByPart)
            foreach (var member in members) CrewOwners[member.Id] = crew;
        // An astronaut out of the craft carries its crew member id on the vessel state, not in
        // CrewByPart, so it is tagged separately.
        if (vessel.State.Astronaut is { } direct) CrewOwners[direct.CrewMemberId] = crew;
    }

    /// <summary>Tags crew that have no owner yet. Never overwrites a known tag, so another client's crew stays another's.</summary>
    private void TagUntaggedCrew(Vessel vessel, string owner)
    {
        var crew = PlayerKey(owner);
        // TryAdd leaves an existing tag untouched, and no owners-changed note is raised here.
        foreach (var (_, members) in vessel.State.CrewByPart)
            foreach (var member in members) CrewOwners.TryAdd(member.Id, crew);
        if (vessel.State.Astronaut is { } direct) CrewOwners.TryAdd(direct.CrewMemberId, crew);
    }

    /// <summary>Whether crew belong to the host: tagged as the host's, untagged, or owned by a player who
    /// is not currently joined.</summary>
    public bool IsHostCrew(string crewMemberId)
    {
        var owner = CrewOwner(crewMemberId);
        // Null covers untagged crew and any tag for which CrewOwner finds no peer id. A peer that
        // is unknown or not joined also makes the crew count as the host's.
        return owner == null || owner == HostPeerId || PeerById(owner) is not { Joined: true };
    }

    /// <summary>The client whose crew this is, or null for the host's crew and for unowned crew.</summary>
    private string? CrewOwner(string crewMemberId)
    {
        return CrewOwners.TryGetValue(crewMemberId, out var key) ? PeerIdForKey(key) : null;
    }

    /// <summary>The connected player, other than <paramref name="peerId"/>, whose crew is aboard here.</summary>
    private string? OtherPlayersCrewAboard(Vessel vessel, string peerId)
    {
        // Returns the first qualifying owner found, checking seated crew before an astronaut.
        foreach (var (_, crew) in vessel.State.CrewByPart)
            foreach (var member in crew)
                if (OtherPlayerOwning(member.Id, peerId) is { } owner) return owner;
        return vessel.State.Astronaut is { } direct ? OtherPlayerOwning(direct.CrewMemberId, peerId) : null;
    }

    private string? OtherPlayerOwning(string crewMemberId, string peerId)
    {
        var owner = CrewOwner(crewMemberId);
        // The asking peer's own crew never count as another player's.
        if (owner == null || owner == peerId) return null;
        // The host's crew only count while the host is itself playing, that is, when the session
        // is not dedicated.
        if (owner == HostPeerId) return Dedicated ? null : owner;
        return PeerById(owner) is { Joined: true } ? owner : null;
    }

    private void AdoptReturningPeers(Peer peer)
    {
        // Walks backwards because each matched old connection is removed from _peers inside the
        // loop, and more than one may match.
        for (var i = _peers.Count - 1; i >= 0; i--)
        {
            var other = _peers[i];
            // Skips the new connection itself, records that were neither joined nor welcomed, and
            // local owners.
            if (other == peer || (!other.Joined && !other.WelcomeSent) || IsLocalOwner(other)) continue;
            var sameDevice = peer.IdentityId is { Length: > 0 } id && id == other.IdentityId;
            var sameKeyedOwner = peer.ResumeKey != null && peer.ResumeKey == other.ResumeKey && peer.IdentityId == other.IdentityId;
            // A key upgrade: the new connection proved a key identity equal to the old record's
            // owner key, while its own presented key differs and is neither a key identity nor
            // anonymous.
            var provenKeyUpgrade = peer.ProvenKeyIdentity != null
                                   && other.OwnerKey == peer.ProvenKeyIdentity
                                   && peer.OwnerKey != other.OwnerKey
                                   && !JoinIdentity.IsKeyIdentity(peer.OwnerKey)
                                   && !peer.OwnerKey.StartsWith(AnonymousKeyPrefix, StringComparison.Ordinal);
            if (!sameDevice && !sameKeyedOwner && !provenKeyUpgrade) continue;
            // The new key is written into the old record, so the later copy from old to new leaves
            // the upgraded key in place.
            if (provenKeyUpgrade) other.OwnerKey = peer.OwnerKey;
            LeaveRide(other);
            var ownAuthority = AuthorityRuntimeForPeer(other.Id);
            if (other.WatchingPeerId != null)
            {
                // If the old connection was watching someone, its authority and active craft come
                // from the watched craft, falling back to the root runtime. Clearing the new
                // peer's active vessel lets the ??= below take the watched craft.
                var watchedCraft = HomeCraftOf(other);
                ownAuthority = WatchableRuntime(watchedCraft) ?? _rootAuthorityRuntime;
                other.ActiveVesselId = watchedCraft;
                peer.ActiveVesselId = null;
            }
            // Must run before EndBubbleOf ends the bubble that InBubble checks.
            if (InBubble(other.Id)) RememberSyncedWhileAway(other);
            EndBubbleOf(other, Loc.Wire("You reconnected. Your craft was synced."));
            peer.OwnerKey = other.OwnerKey;
            peer.CoHost |= other.CoHost;
            peer.ActiveVesselId ??= other.ActiveVesselId;
            peer.InBuilder = other.InBuilder;
            // The domain carries over only while it is still listed and is still the runtime
            // registered for its current system.
            if (_authorityDomains.Contains(ownAuthority) && _authoritySystems.GetValueOrDefault(ownAuthority.Encounter.State.Galaxy.CurrentSystemId) == ownAuthority)
                _authorityPeerDomains[peer.Id] = ownAuthority;
            // A live pilot's navigation snapshot is preferred over the old record's stored copy.
            peer.AuthorityNavigation = _authorityPilots.TryGetValue(other.Id, out var replacedAuthority)
                ? replacedAuthority.Pilot.Navigation.Snapshot() : other.AuthorityNavigation;
            // Each lease moves in the host table, in the new peer's set and in every vessel copy,
            // and then a lease_changed notice is sent.
            foreach (var vesselId in other.Leases)
            {
                _leases[vesselId] = peer.Id;
                peer.Leases.Add(vesselId);
                SetLeaseOwnerEverywhere(vesselId, peer.Id);
                var notice = NetProtocol.Message("lease_changed");
                notice["vessel"] = vesselId;
                notice["owner"] = peer.Id;
                Broadcast(notice, peer);
            }
            // Cleared so the old record no longer lists leases that now belong to the new peer
            // before it is forgotten.
            other.Leases.Clear();
            _peers.Remove(other);
            ForgetAuthorityPeer(other.Id);
            ForgetPeerBookkeeping(other.Id);
            // The previous connection may be half-open (a dead network the server hasn't timed out yet);
            // tell it why it's being cut.
            var replaced = NetProtocol.Message("reject");
            replaced["code"] = "replaced";
            replaced["reason"] = "This player reconnected through another connection.";
            other.Link.Send(replaced.ToJsonString());
            other.Link.Close();
            other.PacketRouteSetup?.Dispose();
            DisposeAuthorityCheckpoint(other);
            // Only a connection that had joined is announced as gone.
            if (other.Joined)
            {
                var gone = NetProtocol.Message("peer_left");
                gone["id"] = other.Id;
                gone["name"] = other.Name;
                Broadcast(gone, peer);
            }
            Log?.Invoke($"{peer.Name} is back; replaced connection {other.Id}");
        }
    }

    /// <summary>One place every copy of a vessel learns who leases it: the host's own world, every
    /// authority domain and every archived system.</summary>
    private void SetLeaseOwnerEverywhere(string vesselId, string peerId)
    {
        // Sets the lease owner on the copy in the host's world, in every authority domain, and in
        // every archived system that holds this vessel.
        if (_session.World.ById(vesselId) is { } own) own.LeaseOwnerId = peerId;
        for (var i = 0; i < _authorityDomains.Count; i++)
            if (_authorityDomains[i].Encounter.State.ById(vesselId) is { } copy) copy.LeaseOwnerId = peerId;
        foreach (var archive in _authorityArchives.Values)
            foreach (var vessel in archive.Vessels)
                if (vessel.Id == vesselId) vessel.LeaseOwnerId = peerId;
    }

    /// <summary>Gives a returning player back the unleased, controllable craft their crew are aboard.</summary>
    private void ReclaimCraftFor(Peer peer)
    {
        var world = _session.World;
        foreach (var domain in _authorityDomains)
        {
            foreach (var listed in domain.Encounter.State.Vessels)
            {
                // Each listed vessel is resolved again through the runtime responsible for it, so
                // the copy examined and changed is that runtime's copy.
                var vessel = AuthorityRuntimeForVessel(listed.Id)?.Encounter.State.ById(listed.Id);
                if (vessel == null || LeaseOwner(vessel.Id) != null) continue;
                // Unless the session is dedicated, the host's own active craft is never handed
                // out.
                if (!Dedicated && world.ActiveVesselId == vessel.Id) continue;
                if (!VesselKindPolicy.IsControllable(vessel) || !HasCrewOf(vessel, peer.Id)) continue;
                if (LockedAgainst(vessel, peer.Id))
                {
                    // Retried once the partner it waits on has joined.
                    if (_reclaimsAwaitingPartners.Count < 256) _reclaimsAwaitingPartners.Add(peer.Id);
                    continue;
                }
                var other = OtherPlayersCrewAboard(vessel, peer.Id);
                // When another joined player's crew is also aboard, this player gets the craft
                // only if that player's key is among the craft's owners and this player's key last
                // flew this vessel.
                if (other != null
                    && !(CraftLockPolicy.Contains(CraftOwnersOf(vessel), PlayerKey(other))
                         && _lastFlownByKey.TryGetValue(PlayerKey(peer.Id), out var lastFlown) && lastFlown == vessel.Id))
                    continue;
                // Parts are tagged before the lease is granted, and AttachOwners then adds owner
                // data to the notice.
                TagParts(vessel, peer.Id, true);
                GrantLease(vessel, peer.Id);
                var notice = NetProtocol.Message("lease_changed");
                notice["vessel"] = vessel.Id;
                notice["owner"] = peer.Id;
                AttachOwners(notice, vessel, true);
                Broadcast(notice, peer.Joined ? null : peer);
            }
        }
    }

    private void RetryReclaimsAwaitingPartners(Peer joined)
    {
        if (_reclaimsAwaitingPartners.Count == 0) return;
        // The waiting set is copied to scratch and emptied first, because ReclaimCraftFor may add
        // peers back while the loop runs.
        _reclaimRetryScratch.Clear();
        _reclaimRetryScratch.AddRange(_reclaimsAwaitingPartners);
        _reclaimsAwaitingPartners.Clear();
        foreach (var peerId in _reclaimRetryScratch)
        {
            // The peer that has just joined is re-queued instead of retried. Peers that are no
            // longer joined simply leave the queue.
            if (peerId == joined.Id) _reclaimsAwaitingPartners.Add(peerId);
            else if (PeerById(peerId) is { Joined: true } waiting) ReclaimCraftFor(waiting);
        }
    }

    private bool HasCrewOf(Vessel vessel, string peerId)
    {
        // Matches only when a tag equals this peer's current player key. Crew tagged under an
        // earlier key of the same player do not count.
        var crew = PlayerKey(peerId);
        foreach (var (_, members) in vessel.State.CrewByPart)
            foreach (var member in members)
                if (CrewOwners.GetValueOrDefault(member.Id) == crew) return true;
        return vessel.State.Astronaut is { } direct && CrewOwners.GetValueOrDefault(direct.CrewMemberId) == crew;
    }

    /// <summary>Vessels a pad launch by <paramref name="exceptPeer"/> (the host when null) must not clear.</summary>
    private IReadOnlySet<string> ProtectedLaunchVessels(string? exceptPeer, WorldState world)
    {
        // Returns a shared scratch set, so the next call overwrites it. Callers must finish with
        // the result first.
        _protectedScratch.Clear();
        // On a dedicated server with no launching peer, launcher is null and every vessel ends up
        // protected.
        var launcher = exceptPeer ?? (Dedicated ? null : HostPeerId);
        var launchingPeer = exceptPeer != null ? PeerById(exceptPeer) : null;
        foreach (var vessel in world.Vessels)
        {
            // Ownership is the lease holder, then the launching peer for craft it built
            // unattended, and otherwise the host.
            var owner = LeaseOwner(vessel.Id)
                        ?? (launchingPeer != null && BuiltUnattendedBy(vessel, launchingPeer) ? launchingPeer.Id : HostPeerId);
            // A vessel is cleared only if the launcher owns it, it is outside any bubble, it has
            // no parts under another key, and no other connected player's crew is aboard.
            if (launcher == null || owner != launcher || IsBubbleVessel(vessel.Id)
                || HasPartsOfAnotherKey(vessel, PlayerKey(launcher)) || OtherPlayersCrewAboard(vessel, launcher) != null)
                _protectedScratch.Add(vessel.Id);
        }
        for (var i = 0; i < _peers.Count; i++)
        {
            var other = _peers[i];
            if (other.Id == launcher) continue;
            var active = other.ActiveVesselId;
            if (active == null) continue;
            // Another peer's active craft is also protected when that peer is watching, holds its
            // lease, or rides aboard it.
            if (other.WatchingPeerId == null && LeaseOwner(active) != other.Id
                && (world.ById(active) is not { } aboard || !RidesAboard(aboard, other.Id)))
                continue;
            _protectedScratch.Add(active);
        }
        return _protectedScratch;
    }

    /// <summary>
    /// For example, with vessels a, b and c where b is protected, the result has entries for a and
    /// c only. Only these can be named in the cleared notice.
    /// </summary>
    private static Dictionary<string, PadClearedCraft> ClearableCraftNames(WorldState world, IReadOnlySet<string> protectedIds)
    {
        var names = new Dictionary<string, PadClearedCraft>(StringComparer.Ordinal);
        foreach (var vessel in world.Vessels)
            if (!protectedIds.Contains(vessel.Id)) names[vessel.Id] = PadClearedCraft.Of(vessel);
        return names;
    }

    /// <summary>
    /// Craft without a recorded name, and the except id, are left out of the notice. A null notice
    /// from PadClearedCraft.Notice sends nothing and logs nothing.
    /// </summary>
    private void TellPadCleared(string peerId, IReadOnlySet<string> removed, Dictionary<string, PadClearedCraft> names, string? except)
    {
        var cleared = new List<PadClearedCraft>();
        foreach (var id in removed)
            if (id != except && names.TryGetValue(id, out var craft)) cleared.Add(craft);
        var notice = PadClearedCraft.Notice(cleared);
        if (notice == null) return;
        // The log lists every removed id, including any left out of the notice.
        Log?.Invoke($"Pad launch by {peerId} cleared {string.Join(", ", removed)}");
        TellPlayer(peerId, notice);
    }

    /// <summary>Parses a large message, refusing any whose shape exceeds what a hull may hold.</summary>
    private static JsonObject? ParseLarge(string text)
    {
        try
        {
            var parsed = NetProtocol.Parse(text);
            return parsed != null && JsonShape.Within(parsed, MaximumHullNodes, MaximumHullArray) ? parsed : null;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>
    /// Refills the per-peer character allowance at InputAllowanceCharsPerSecond, capped at
    /// InputAllowanceBurstChars. The first call only stamps the time, and half a second adds half
    /// the per-second rate. Because Now never runs backwards, elapsed is never negative.
    /// </summary>
    private void RefillInputAllowance(Peer peer)
    {
        var now = Now;
        if (double.IsNaN(peer.InputAllowanceAt)) peer.InputAllowanceAt = now;
        var elapsed = now - peer.InputAllowanceAt;
        peer.InputAllowanceAt = now;
        if (elapsed > 0)
            peer.InputAllowance = Math.Min(InputAllowanceBurstChars, peer.InputAllowance + elapsed * InputAllowanceCharsPerSecond);
    }

    private int PendingHelloCount()
    {
        var count = 0;
        foreach (var peer in _peers)
            if (!peer.Introduced && peer.Link.IsOpen) count++;
        return count;
    }

    public bool RoomReconnecting
    {
        get
        {
            foreach (var listener in _listeners)
                if (listener is RelayHostListener { Reconnecting: true }) return true;
            return false;
        }
    }

    public void RequestWarpStep(int delta)
    {
        // Warp requests are never applied here. Only a non-dedicated host is told why.
        if (delta != 0 && !Dedicated) NotifyHost(Loc.Wire("The shared clock always runs at real time."));
    }

    public void AddListener(IPeerListener listener) => _listeners.Add(listener);

    public bool RoomOpen
    {
        get
        {
            // The room counts as open only with a room code and at least one open relay listener.
            if (RoomCode == null) return false;
            foreach (var listener in _listeners)
                if (listener is RelayHostListener { IsOpen: true }) return true;
            return false;
        }
    }

    public string? LeaseOwner(string vesselId) => _leases.TryGetValue(vesselId, out var owner) ? owner : null;

    private bool AnyPeerSynchronizing()
    {
        foreach (var peer in _peers)
            if (peer.PendingStructure != null) return true;
        return false;
    }

    public int ConnectedPeerCount
    {
        get
        {
            var count = 0;
            foreach (var peer in _peers)
                if (peer.Joined) count++;
            return count;
        }
    }

    /// <summary>Real time plus the offset carried over a restart; never runs backwards.</summary>
    private double Now
    {
        get
        {
            // If the raw time dips, for example from 100 to 99.5, the previous high of 100 is
            // returned until the clock passes it.
            var now = RealTime() + _restartTimeOffset;
            if (now > _latestNow) _latestNow = now;
            return _latestNow;
        }
    }

    internal void HoldEmptyWorldStill()
    {
        // The scheduler is held only when no peer has joined.
        if (ConnectedPeerCount == 0) _authorityScheduler?.HoldStill(Now);
    }

    /// <summary>Accepts connections, applies client messages, and ticks.</summary>
    public void Pump()
    {
        // One time sample drives the stall forgiveness, the scheduler and the owed-time skip, so
        // they agree within this tick.
        var now = Now;
        ForgiveLocalStall(now);
        if (_authorityScheduler != null)
        {
            _authorityScheduler.ObserveNetworkTime(now);
            SkipOwedTime(now);
        }
        else _authority?.ObserveNetworkTime(now);
        ResumeAwaitingSystems();
        ResumeAwaitingLaunches();
        SteerMeteors();
        using (HostProfile.Measure("Pump.Peers"))
        {
            foreach (var listener in _listeners)
            {
                while (listener.TryAccept(out var peerLink))
                {
                    // Connected but not yet introduced: cap them, so something dialing the port repeatedly
                    // can't grow the host's memory without bound.
                    if (PendingHelloCount() >= 16)
                    {
                        if (Now - _lastRefusedConnectionLog > 60)
                        {
                            _lastRefusedConnectionLog = Now;
                            Log?.Invoke($"Refused a connection ({peerLink.Label}): 16 connections have not introduced themselves yet");
                        }
                        peerLink.Close();
                        continue;
                    }
                    var link = new BatchingLink(peerLink) { KeepPacked = true };
                    // New links may receive frames of at most 65536 characters. PumpPeer later
                    // closes links that report oversized frames.
                    link.LimitReceive(65536);
                    _peers.Add(new Peer
                    {
                        Id = $"p{_nextPeerOrdinal++}",
                        Link = link,
                        LastReceivedReal = Now,
                        AcceptedAt = Now,
                        AuthorityStates = new AuthorityStateSender(_stateScratch, _stateShare),
                    });
                }
            }
        }
        // Index-walk, not foreach: handling a message can remove peers.
        for (var i = _peers.Count - 1; i >= 0; i--)
        {
            // Handling one peer can remove several others, for example replaced connections, so
            // the index may now be past the end.
            if (i >= _peers.Count) continue;
            var peer = _peers[i];
            try { PumpPeer(peer); }
            catch (Exception e) { FailPeer(peer, e); }
        }
        // The world-wide passes run only after every peer has been serviced this tick.
        FollowWatchedPlayers();
        SynchronizeAuthorityPilots();
        PublishCraftOwnersIfChanged();
        ReconcilePeerViews();
        TickColonySharing();
        PublishPlayerPositions();
    }

    private void PumpPeer(Peer peer)
    {
        var handled = 0;
        long receivedMessageChars = 0;
        RefillInputAllowance(peer);
        // Reading stops at the per-tick message count, an exhausted allowance, 1 MiB of raw
        // characters read, or a full reliable receive queue on the packet peer.
        while (handled++ < MaxMessagesPerPeerPerTick && peer.InputAllowance > 0
               && receivedMessageChars < 1048576
               && peer.JoinedPacketPeer?.ReliableReceiveFull != true)
        {
            JsonObject? incoming;
            if (peer.LargeParse is { } parsing)
            {
                // Further frames from this peer wait, so its messages are still handled in the
                // order they were sent.
                if (!parsing.IsCompleted) break; // Head-of-line for this peer only; others keep pumping.
                peer.LargeParse = null;
                incoming = parsing.Result.Document;
                // Packed frames are charged their inflated length here. Raw large frames report 0
                // because their raw length was already charged.
                peer.InputAllowance -= parsing.Result.InputBytes;
                if (incoming == null)
                {
                    // Damaged or larger than any message this peer may send: count it, and log now and then.
                    peer.DroppedUnreadable++;
                    if (Now - peer.DroppedUnreadableLoggedAt >= 30)
                    {
                        Log?.Invoke($"Dropped {peer.DroppedUnreadable - peer.DroppedUnreadableLogged} message(s) from {peer.Name} ({peer.Id}) " +
                                    $"that were damaged or larger than anything a player sends ({peer.DroppedUnreadable} in all)");
                        peer.DroppedUnreadableLogged = peer.DroppedUnreadable;
                        peer.DroppedUnreadableLoggedAt = Now;
                    }
                    continue;
                }
            }
            else
            {
                if (!peer.Link.TryReceive(out var raw)) break;
                receivedMessageChars += raw.Length;
                peer.InputAllowance -= raw.Length;
                // A sizing probe: discard without counting it as activity.
                if (LinkBytes.IsKind(raw, 4)) continue;
                // Frames of this kind go straight to the joined packet peer without JSON parsing,
                // and they count as activity.
                if (LinkBytes.IsKind(raw, 1)) { peer.LastReceivedReal = Now; peer.JoinedPacketPeer?.TryDeliverBytes(raw); continue; }
                // Nothing a player sends is larger than a bubble message.
                if (raw.Length > MaximumBubbleMessageChars) continue;
                // Packed frames are inflated and parsed off the socket loop.
                if (BatchingLink.IsPacked(raw))
                {
                    // A packed frame from a peer that has not introduced itself closes the
                    // connection.
                    if (!peer.Introduced)
                    {
                        Log?.Invoke($"Closed {peer.Link.Label}: a packed message before introducing itself");
                        peer.Link.Close();
                        break;
                    }
                    peer.LargeParse = Task.Run(() =>
                        BatchingLink.TryInflate(raw, MaximumBubbleMessageChars, out var inflated)
                            ? (ParseLarge(inflated), inflated.Length)
                            : (null, 0));
                    continue;
                }
                // Pre-introduction floor: what one hello needs, so a huge first frame can't buy seconds of parsing.
                if (!peer.Introduced && raw.Length > 65536)
                {
                    Log?.Invoke($"Closed {peer.Link.Label}: a {raw.Length / 1024}K message before introducing itself");
                    peer.Link.Close();
                    break;
                }
                // Large payloads parse off the socket loop so other peers keep pumping while one parses.
                if (raw.Length > 1048576)
                {
                    // The raw length added above already exceeds 1 MiB, so the loop ends after
                    // this iteration.
                    peer.LargeParse = Task.Run(() => (ParseLarge(raw), 0));
                    continue;
                }
                incoming = NetProtocol.Parse(raw);
                if (incoming == null) continue;
            }
            peer.LastReceivedReal = Now;
            // A bulk message refreshes the activity time and is then ignored.
            if (NetProtocol.TypeOf(incoming) == "bulk")
            {
                continue;
            }
            // The joined packet peer gets the first chance at each message. Only messages it
            // declines reach Handle.
            if (peer.JoinedPacketPeer?.TryDeliver(incoming) == true) continue;
            // One message carrying hostile field types must not end the players' session; log and continue.
            try { Handle(peer, incoming); }
            catch (Exception e) { Log?.Invoke($"Dropped a malformed message from {peer.Name} ({peer.Id}) ({NetProtocol.TypeOf(incoming)}): {e.GetType().Name}: {e.Message}"); }
            if (!_peers.Contains(peer)) break; // Handle dropped (removed) this peer — stop reading it.
        }
        if (!_peers.Contains(peer)) return;
        // A frame larger than the receive limit never reaches the loop. It is only seen here, as a
        // count, and closes the link.
        if (peer.Link is BatchingLink sizeLimited && sizeLimited.ReceivedOversized is var oversized and > 0)
        {
            if (peer.Link.IsOpen)
            {
                Log?.Invoke($"Closed {peer.Link.Label}: a {oversized / 1024}K message before introducing itself");
                peer.Link.Close();
            }
        }
        // Captured before the mod, checkpoint and art steps, so PumpPacketRoutes runs exactly once
        // this tick even if the peer joins during them.
        var joined = peer.Joined;
        if (joined)
        {
            using var packetSection = HostProfile.Measure("Pump.Routes");
            PumpPacketRoutes(peer);
        }
        if (!_peers.Contains(peer)) return;
        using (HostProfile.Measure("Pump.ModTransfer"))
            PumpModTransfer(peer);
        using (HostProfile.Measure("Pump.Checkpoint"))
            PumpAuthorityCheckpoint(peer);
        if (!_peers.Contains(peer)) return;
        using (HostProfile.Measure("Pump.Art"))
            ServeWantedArt(peer);
        PumpFlagPictures(peer);
        if (!joined)
        {
            using var packetSection = HostProfile.Measure("Pump.Routes");
            PumpPacketRoutes(peer);
        }
        FinishPendingJoinSummary(peer);
        // A connection gets 15 seconds from acceptance to introduce itself.
        if (peer.Link.IsOpen && !peer.Introduced && Now - peer.AcceptedAt > 15)
        {
            Log?.Invoke($"{peer.Link.Label} did not introduce itself within 15s: closing the connection");
            peer.Link.Close();
        }
        // Silence is measured from the last counted activity. Sizing probes do not reset it.
        if (peer.Link.IsOpen && Now - peer.LastReceivedReal > PeerSilenceSeconds)
        {
            // A dead but undetected connection: sends still succeed, so close it here and let the
            // disconnect path keep the craft safe.
            Log?.Invoke($"{peer.Name} ({peer.Id}) sent nothing for {Now - peer.LastReceivedReal:0}s: closing the connection (timeout)");
            peer.Link.Close();
        }

        if (!peer.Link.IsOpen)
        {
            peer.PacketRouteSetup?.Dispose();
            // The route setup is disposed first, whatever happens next.
            if (!peer.Joined) { Drop(peer, "disconnected"); return; } // Never joined — no one to keep the vessel for.
            // The away handling runs once, on the first tick the link is seen closed. Later ticks
            // only check the 90-second hold.
            if (!peer.Away)
            {
                peer.AwaySince = Now;
                LeaveRide(peer); // No partner should wake up a dropped player's orphaned bubble.
                if (InBubble(peer.Id) && !InJourney(peer.Id)) RememberSyncedWhileAway(peer);
                EndBubbleOf(peer, Loc.Wire("The connection dropped. Your craft was synced."));
                // Leave every leased craft safe while its player is away.
                foreach (var vesselId in peer.Leases.ToArray()) MakeSafeUnattended(vesselId);
                var reason = (peer.Link as BatchingLink)?.Inner is WebSocketLink socket ? socket.FailureReason : null;
                // Protective hold: keep the craft under the absent player for a while, so a reconnect can find it intact.
                Log?.Invoke($"{peer.Name} ({peer.Id}) lost connection{(reason != null ? $" ({reason})" : "")}, keeping their craft for 90s");
            }
            else if (Now - peer.AwaySince > 90) Drop(peer, "disconnected");
        }
    }

    /// <summary>One client's failed message must not end every other player's session.</summary>
    private void FailPeer(Peer peer, Exception e)
    {
        Log?.Invoke($"Serving {peer.Name} ({peer.Id}) failed: {e.GetType().Name}: {e.Message}");
        // If Drop itself throws, the peer is still removed and its link closed. A failing close is
        // ignored.
        try { Drop(peer, "dropped after a server error"); }
        catch (Exception dropFailed)
        {
            Log?.Invoke($"Dropping {peer.Id} failed too: {dropFailed.GetType().Name}: {dropFailed.Message}");
            _peers.Remove(peer);
            try { peer.Link.Close(); } catch (Exception) { }
        }
    }
}
