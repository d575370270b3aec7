/*
 * Handles the authority side of a session: it routes each authority message a peer sends and
 * decides which player a split-off or boarded craft belongs to. Incoming messages cover checkpoint
 * readiness, join progress, structure acknowledgements, packet-route signalling, warp/focus
 * reports, and input and command packets. Pilot state is shared through `_authorityPilots`,
 * `_authorityPilotDomains` and `_acknowledgedBindings`. Accepted input marks a binding's address
 * acknowledged, and later warp reports check that set before revoking commands. Events flow
 * through two queues: `TakeBetweenFrameEffects` must fill `_betweenFrameEffects` before
 * `PresentBetweenFrameEffects` publishes it, and `PublishLateEffects` records events in
 * `_presentedEvents` so that `RetirePresentedEvents` can remove them from the session world.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

public sealed partial class SessionHost : IDisposable
{
    /// <summary>
    /// After a commit, walks the committed vessels that split off since entry and tries to hand
    /// each back to its player. It collects (new owner, piece) pairs only for pieces that go to
    /// someone other than `owner`. It then notifies each recipient and may move their focus onto
    /// the returned piece.
    /// </summary>
    private void ReturnPiecesSplitOffClock(
        Peer owner, WorldState world, List<Vessel> committed, List<Vessel> entry,
        IReadOnlyList<Peer>? journeyRiders = null)
    {
	        // Compares by reference, so a different Peer object with the same id does not count as
	        // a rider.
	        static bool Contains(IReadOnlyList<Peer> peers, Peer peer)
        {
            for (int i = 0; i < peers.Count; i++) if (ReferenceEquals(peers[i], peer)) return true;
            return false;
        }
	        static bool ContainsId(List<Vessel> vessels, string id)
	        {
	            for (int i = 0; i < vessels.Count; i++) if (vessels[i].Id == id) return true;
	            return false;
	        }
        // Created only on the first returned piece, so a commit with nothing to return allocates
        // nothing and exits early.
        List<(string PieceOwner, string PieceId)>? returned = null;
        for (int i = 0; i < committed.Count; i++)
        {
            Vessel piece = committed[i];
            if (!SplitOffClock(piece, entry)) continue;
            string? destination = ReturnPieceToItsPlayer(world, piece.Id);
            if (destination == null)
            {
                // When no lease was handed over but another player already holds it and has crew
                // on the committed piece, that holder is still told the piece is theirs; no lease
                // changes here.
                string? leaseOwner = LeaseOwner(piece.Id);
                if (leaseOwner != null && leaseOwner != owner.Id)
                {
                    Vessel? committedPiece = world.ById(piece.Id);
                    if (committedPiece != null && HasCrewOf(committedPiece, leaseOwner)) destination = leaseOwner;
                }
            }
            // Pieces that stay with the undocking owner produce no notice.
            if (destination != null && destination != owner.Id)
                (returned ??= []).Add((destination, piece.Id));
        }
        if (returned == null) return;

        bool movedFocus = false;
        foreach ((string pieceOwner, string pieceId) in returned)
        {
            // The host player only gets a notice; its focus is never moved here.
            if (pieceOwner == HostPeerId)
            {
                NotifyHost(Loc.Wire("{0} undocked from your craft. It is yours again.", owner.Name));
                continue;
            }
            Peer? recipient = PeerById(pieceOwner);
            if (recipient == null || !recipient.Joined) continue;
            // `beside` means the recipient travelled with this journey. `pilotedChild` means the
            // recipient flies nothing, or flies one of the committed vessels.
            bool beside = journeyRiders != null &&
                Contains(journeyRiders, recipient), pilotedChild =
                recipient.ActiveVesselId == null || ContainsId(committed, recipient.ActiveVesselId);
            // Focus jumps to the returned piece only for a present, unbubbled, non-watching
            // recipient who was not travelling along and is not already on that piece. The jump is
            // marked as a cut.
            if (!beside && pilotedChild && !recipient.Away && !InBubble(recipient.Id) &&
                recipient.WatchingPeerId == null && recipient.ActiveVesselId != pieceId)
            {
                CommitAuthorityFocus(recipient, pieceId, cut: true);
                movedFocus = true;
            }
            Notify(recipient, (beside || pilotedChild)
                ? Loc.Wire("{0} undocked. You fly your own craft again.", owner.Name)
                : Loc.Wire("{0} undocked from your craft. It is yours again.", owner.Name));
        }
        // Pilots are resynchronized once after every focus move, not once per piece.
        if (movedFocus) SynchronizeAuthorityPilots();
    }

    /// <summary>
    /// True when the vessel is absent from the entry list or has fewer parts than its entry copy. A
    /// missing blueprint counts as zero parts. Example: 12 parts at entry and 7 now gives true; 12
    /// and 12 gives false.
    /// </summary>
    private static bool SplitOffClock(Vessel vessel, List<Vessel> entry)
    {
        for (int i = 0; i < entry.Count; i++) if (entry[i].Id == vessel.Id)
            return (vessel.Blueprint?.Parts.Count ?? 0) < (entry[i].Blueprint?.Parts.Count ?? 0);
        return true;
    }

    /// <summary>
    /// Hands a split-off piece's lease to the player whose crew it holds, or releases the lease when the piece is
    /// locked against its holder. Returns the new owner, or null when nothing was handed over.
    /// </summary>
    private string? ReturnPieceToItsPlayer(WorldState world, string vesselId)
    {
        Vessel? live = world.ById(vesselId);
        // A vanished, remote, or currently piloted vessel keeps its lease untouched.
        if (live == null || live.Remote || IsAtTheControls(vesselId)) return null;
        string? owner = LeaseOwner(vesselId);
        // With no lease owner, the holder's active vessel is the host world's active vessel, or
        // null on a dedicated server. Otherwise it is the lease owner's active vessel.
        string? holderActiveNow = owner == null
            ? Dedicated ? null : _session.World.ActiveVesselId : PeerById(owner)?.ActiveVesselId;
        string? destination = SplitPieceOwner(live, owner, holderActiveNow);
        if (destination == null) return null;
        // The empty-string result from `SplitPieceOwner` means release: the lease is dropped and
        // everyone is told the vessel has no owner.
        if (destination == "")
        {
            ReleaseLease(vesselId, true);
            JsonObject released = NetProtocol.Message("lease_changed");
            released["vessel"] = vesselId;
            released["owner"] = null;
            Broadcast(released, null, null, null, null);
            return null;
        }
        TransferLease(live, destination, true);
        OperatorLine($"Lease: {vesselId} went back to {NameOf(destination)}, whose crew it holds");
        return destination;
    }

    /// <summary>
    /// The player a split-off piece goes to: the peer whose crew is aboard it, by crew count and then ordinal key.
    /// Empty when the lease is to be released; null when it stays where it is.
    /// </summary>
    private string? SplitPieceOwner(Vessel piece, string? holder, string? holderActive)
    {
        // Uncontrollable pieces and the piece the holder is flying right now stay where they are.
        if (!VesselKindPolicy.IsControllable(piece) || holderActive == piece.Id) return null;
        // With no lease holder, the host's key stands in for the holder, except on a dedicated
        // server where there is no holder key.
        string? holderKey = holder != null ? PlayerKey(holder) : Dedicated ? null : HostKey;
        bool holderLocked = holder != null && LockedAgainst(piece, holder);
        string? foreign = ForeignOwnerKey(piece, holderKey);
        // No foreign owner means the holder has crew or a claim aboard, or nobody does. The lease
        // is then released only when the piece is locked against its holder.
        if (foreign == null) return holderLocked ? "" : null;
        // A foreign owner found only through control claims, with no crew aboard, does not map to
        // a peer.
        string? foreignPeer = VesselKindPolicy.HasCrewAboard(piece) ? PeerIdForKey(foreign) : null;
        // A foreign peer the piece is locked against is dropped, unless that peer is the host.
        if (foreignPeer != null && foreignPeer != HostPeerId && LockedAgainst(piece, foreignPeer))
            foreignPeer = null;
        // Example: holder "p1" with foreign peer "p2" gives "p2". If "p2" was dropped, the result
        // is "" (release). With no holder and no foreign peer, the result is null. A foreign peer
        // equal to the holder, or to the host when unleased, gives null.
        return foreignPeer == (holder ?? HostPeerId) ? null : foreignPeer ?? (holder != null ? "" : null);
    }

    /// <summary>
    /// The crew-owner key with the most crew aboard the piece, ties broken by ordinal order; null when the holder has
    /// crew aboard. A crewless piece falls back to its control claims.
    /// </summary>
    private string? ForeignOwnerKey(Vessel piece, string? holderKey)
    {
        // Counts, for each crew member with a known owner, all crew of that owner across every
        // part. The highest count wins, and ties go to the ordinally smaller key. Example: owners
        // "A" and "B" with two crew each gives "A". Any crew of the holder ends the search with
        // null.
        string? best = null;
        int bestCount = 0;
        bool sawCrew = false;
        foreach ((string _, IReadOnlyList<CrewMember> crew) in piece.State.CrewByPart)
            for (int i = 0; i < crew.Count; i++)
            {
                sawCrew = true;
                if (!CrewOwners.TryGetValue(crew[i].Id, out string? owner)) continue;
                if (owner == holderKey) return null;
                int count = 0;
                foreach ((var _, var members) in piece.State.CrewByPart)
                    for (int j = 0; j < members.Count; j++)
                        if (CrewOwners.GetValueOrDefault(members[j].Id) == owner) count++;
                if (count > bestCount || count == bestCount && string.CompareOrdinal(owner, best) < 0)
                {
                    best = owner;
                    bestCount = count;
                }
            }
        // Once any crew is seen, control claims are ignored, even if none of the crew had a known
        // owner; the result is then null.
        if (sawCrew) return best;
        // For a crewless piece, a claim by the holder gives null; otherwise the ordinally smallest
        // claimant key wins.
        foreach (string controlOwner in piece.State.ControlClaimByPart.Values)
        {
            if (controlOwner == holderKey) return null;
            if (best == null || string.CompareOrdinal(controlOwner, best) < 0) best = controlOwner;
        }
        return best;
    }

    internal static string DockedPassengerNotice(string pilotName) =>
        Loc.Wire("Docked with {0}. {0} is flying.", pilotName);

	    /// <summary>
	    /// Tells a rider which craft they boarded and who holds it. This applies only when the EVA
	    /// suit is gone from the world and this frame raised an `EvaBoardedEvent` onto the craft.
	    /// </summary>
	    private void TellBoardedAsPassenger(
	        WorldState world, string suitId, string craftId, string riderId)
	    {
	        if (world.ById(suitId) != null || !BoardedOnto(world, craftId) ||
	            world.ById(craftId) is not { } craft) return;
	        // An unleased craft belongs to the host on a listen server. No notice is sent on a
	        // dedicated server or when the rider owns the craft.
	        string? ownerId = LeaseOwner(craftId) ?? (Dedicated ? null : HostPeerId);
    	    if (ownerId == null || ownerId == riderId) return;
    	    string ownerName = NameOf(ownerId);
    	    // A craft whose name is just its id is called by a generic phrase instead.
    	    bool piloted = IsPiloted(craftId, out _), named = craft.Name != craft.Id;
    	    string craftName = named ? craft.Name : Loc.Wire("the craft", []);
    	    string notice = piloted
    	        ? Loc.Wire("You boarded {0}. {1} is flying.", craftName, ownerName)
    	        : Loc.Wire("You boarded {0}. {1} holds its controls.", craftName, ownerName);
    	    if (riderId == HostPeerId) NotifyHost(notice);
    	    else if (PeerById(riderId) is { Joined: true } rider) Notify(rider, notice);
    	    // The owner hears about the passenger only while someone is piloting the craft.
    	    if (!piloted) return;
    	    string ownerNotice = $"{NameOf(riderId)} boarded {(named ? craft.Name : "your craft")} as a passenger.";
    	    if (ownerId == HostPeerId) NotifyHost(ownerNotice);
    	    else if (PeerById(ownerId) is { Joined: true } owner) Notify(owner, ownerNotice);
	    }

	    /// <summary>
	    /// Scans the world's raised events for an EVA boarding that targets the given vessel.
	    /// </summary>
	    private static bool BoardedOnto(WorldState world, string vesselId)
	    {
	        List<SimEvent> events = world.SimEvents;
	        for (int i = 0; i < events.Count; i++)
	            if (events[i] is EvaBoardedEvent { TargetVesselId: var target } && target == vesselId)
	                return true;
	        return false;
	    }

	    /// <summary>
	    /// Returns the first docking event whose host vessel is the given one, or null.
	    /// </summary>
	    private static DockedEvent? DockedOnto(WorldState world, string vesselId)
	    {
	        List<SimEvent> events = world.SimEvents;
	        for (int i = 0; i < events.Count; i++)
	            if (events[i] is DockedEvent docked && docked.HostVesselId == vesselId) return docked;
	        return null;
	    }

    /// <summary>The player a craft whose controls were taken passes to: another player with crew aboard, else the
    /// previous holder, unless that holder pilots a different craft of the same launch lineage; null when there is
    /// none.</summary>
    private Peer? ControlLostBy(Vessel vessel, string? previousHolder, Peer taker, WorldState world)
    {
        // Another joined player's crew aboard takes precedence over the previous holder.
        string? passengerOwner = OtherPlayersCrewAboard(vessel, taker.Id);
        if (passengerOwner != null && PeerById(passengerOwner) is { Joined: true } passenger) return passenger;
        if (previousHolder != null && previousHolder != taker.Id
            && PeerById(previousHolder) is { Joined: true } previous)
        {
            // If the previous holder's pilot binding is on another vessel that still exists and
            // shares this craft's launch lineage, nobody gets the craft back. If that vessel is
            // gone, the previous holder still does.
            if (_authorityPilots.TryGetValue(previousHolder, out PilotAuthorityBinding? binding)
                && binding.Pilot.VesselId != vessel.Id)
            {
                Vessel? old = world.ById(binding.Pilot.VesselId);
                return old != null && !old.HasDistinctLaunchLineage(vessel) ? null : previous;
            }
            return previous;
        }
        return null;
    }

    /// <summary>Removes every already-presented event from the session world's event list, then forgets them.</summary>
    internal void RetirePresentedEvents()
    {
        // Compacts the list in place, keeping order. Example: [a, b, c] with b presented becomes
        // [a, c].
        if (_presentedEvents.Count == 0) return;
        List<SimEvent> events = _session.World.SimEvents;
        int kept = 0;
        for (int source = 0; source < events.Count; source++)
            if (!_presentedEvents.Contains(events[source])) events[kept++] = events[source];
        events.RemoveRange(kept, events.Count - kept);
        _presentedEvents.Clear();
    }

    /// <summary>Moves the events every authority domain's world has raised into the between-frame queue, tagged with
    /// that world.</summary>
    private void TakeBetweenFrameEffects()
    {
        // Any events still queued from the previous take are discarded. Each domain's list is
        // emptied so no event is taken twice.
        _betweenFrameEffects.Clear();
        for (int d = 0; d < _authorityDomains.Count; d++)
        {
            WorldState state = _authorityDomains[d].Encounter.State;
            List<SimEvent> events = state.SimEvents;
            for (int i = 0; i < events.Count; i++) _betweenFrameEffects.Add((state, events[i]));
            events.Clear();
        }
    }

    /// <summary>Publishes the queued between-frame events of the given world, or of every world when it is null,
    /// and keeps the rest queued.</summary>
    private void PresentBetweenFrameEffects(WorldState? world)
    {
        // Events of other worlds are shifted down and stay queued in order. Each published event
        // is also added to the frame's events, and to the host's presentation events when the host
        // receives that world's environment.
        if (_betweenFrameEffects.Count == 0) return;
        int kept = 0;
        for (int i = 0; i < _betweenFrameEffects.Count; i++)
        {
            (WorldState state, SimEvent evt) = _betweenFrameEffects[i];
            if (world != null && !ReferenceEquals(state, world))
            {
                _betweenFrameEffects[kept++] = (state, evt);
                continue;
            }
            PublishEffect(evt, state);
            _authorityFrameEvents.Add(evt);
            if (ReceivesEnvironmentForHost(state)) _rootPresentationEvents.Add(evt);
        }
        _betweenFrameEffects.RemoveRange(kept, _betweenFrameEffects.Count - kept);
    }

    /// <summary>Publishes every event of the session world that has not been presented yet.</summary>
    private void PublishLateEffects()
    {
        // `Add` returns false for events already presented, so each event is published once until
        // `RetirePresentedEvents` clears the set.
        List<SimEvent> events = _session.World.SimEvents;
        for (int i = 0; i < events.Count; i++)
            if (_presentedEvents.Add(events[i])) PublishEffect(events[i], _session.World);
    }

    /// <summary>Commits the membership of every authority domain that has not failed.</summary>
    private void RefreshAuthorityDomainMembership()
    {
        // Without a scheduler nothing is committed; failed domains are skipped.
        if (_authorityScheduler == null) return;
        for (int i = 0; i < _authorityDomains.Count; i++)
            if (_authorityDomains[i].Domain.Failure == null)
                _authorityScheduler.CommitMembership(_authorityDomains[i].Domain, Now);
    }

    /// <summary>
    /// Tears down every authority domain: each is removed from the scheduler, then its terrain is
    /// disposed and its body cursor is released back to its history when both exist. After that
    /// every domain map is cleared and every root authority field is nulled.
    /// </summary>
    private void DisposeAuthorityDomain()
    {
        _environmentPublications.Clear();
        _publishedHullWorlds.Clear();
        if (_authorityScheduler != null)
            for (int i = _authorityDomains.Count - 1; i >= 0; i--)
                _authorityScheduler.Remove(_authorityDomains[i].Domain);
        for (int i = _authorityDomains.Count - 1; i >= 0; i--)
        {
            _authorityDomains[i].Terrain.Dispose();
            CanonicalBodyHistory? history = _authorityDomains[i].BodyHistory;
            CanonicalBodyCursor? cursor = _authorityDomains[i].BodyCursor;
            if (history != null && cursor != null) history.Release(cursor);
        }
        _authorityDomains.Clear();
        _authoritySystems.Clear();
        _authorityArchives.Clear();
        _authorityPilotDomains.Clear();
        _authorityPeerDomains.Clear();
        _rootAuthorityRuntime = null;
        _authorityScheduler = null;
        _authorityDomain = null;
        _authorityTerrain = null;
        _authorityTerrainJournal = null;
        _authorityBodies = null;
        _authorityBodyCursor = null;
        _authorityBodyHistory = null;
    }
    
    /// <summary>Forgets a departed peer's domain and its controller-capacity notice.</summary>
    private void ForgetAuthorityPeer(string peerId)
    {
        _authorityPeerDomains.Remove(peerId);
        _controllerCapacityNotified.Remove(peerId);
    }
    
    /// <summary>
    /// Returns true when the message kind belongs to authority handling, even if checks then ignore
    /// it. False lets the caller try other handlers.
    /// </summary>
    private bool HandleAuthorityMessage(Peer peer, JsonObject message)
    {
        string kind = NetProtocol.TypeOf(message);
        if (kind == AuthorityCheckpointReady)
        {
            // Only a peer that has not joined yet and names this host's authority session may
            // start a checkpoint. A checkpoint request is recorded only when no packet session
            // exists yet.
            if (!peer.Joined && NetProtocol.Str(message, "session") == _authoritySessionId.ToString("N"))
            {
                if (peer.PacketSession == null) NoteCheckpointRequested(peer, message);
                StartAuthorityCheckpoint(peer);
            }
            return true;
        }
    
        if (kind == "join_progress")
        {
            // Progress counts only for the current packet-join generation; reports from an older
            // generation are dropped.
            if (!peer.Joined && peer.PacketSession is { } packetJoin &&
                NetProtocol.Str(message, "session") == _authoritySessionId.ToString("N") &&
                ReadAuthorityCounter(message, "generation", out ulong joinGeneration) &&
                joinGeneration == packetJoin.Generation)
            {
                packetJoin.RecordRemoteJoinProgress(packetJoin.Generation);
                string stage = NetProtocol.Str(message, "stage");
                // Any stage other than "download" or "install" is stored as "other".
                peer.JoinProgressStage = stage == "download" || stage == "install"
                    ? stage : "other";
                peer.JoinProgressDone = ProgressCount(NetProtocol.Num(message, "done", 0));
                peer.JoinProgressTotal = ProgressCount(NetProtocol.Num(message, "total", 0));
                peer.JoinProgressAt = Now;
                NoteJoinProgressForLog(peer);
            }
            return true;
        }
    
        if (kind == GroupContentMissing)
        {
            string digest = NetProtocol.Str(message, "digest");
            // Only digests of exactly 64 characters from joined peers are passed on.
            if (peer.Joined && digest.Length == 64) peer.GroupReplication.ContentMissing(digest);
            return true;
        }
    
        if (kind == "structure_ready")
        {
            // The revision must not exceed the host's own and must move the peer's acknowledgement
            // forward. Example: host 5 and acknowledged 3 accepts 4; 3 or 6 is ignored.
            if (peer.Joined &&
                ReadAuthorityCounter(message, "structureRevision", out ulong revision) &&
                revision <= _authorityStructureRevision &&
                revision > peer.AuthorityStructureAcknowledged)
            {
                peer.AuthorityStructureAcknowledged = revision;
                peer.Art.Acknowledged(revision);
            }
            return true;
        }
    
        if (kind == "packet_rtc")
        {
            // Signalling is applied only when a route setup already exists.
            if (peer.PacketSession != null) peer.PacketRouteSetup?.ApplySignal(message);
            return true;
        }
    
        if (kind == "packet_rtc_ready")
        {
            // The expected generation is max(PacketGeneration, 1) + 1, so 0 or 1 expects 2 and 4
            // expects 5. A peer that already has a setup, a missing factory, an empty route id, or
            // a different route is ignored.
            if (peer.PacketSession == null || peer.PacketRouteSetup != null || RtcInputFactory == null ||
                peer.PacketRouteId == Guid.Empty ||
                NetProtocol.Str(message, "route") != peer.PacketRouteId.ToString("N") ||
                NetProtocol.Int(message, "generation", 0) != (int)(Math.Max(peer.PacketGeneration, 1u) + 1u))
                return true;
            peer.PacketRouteSetup = new SessionRtcRouteSetup(
                peer.PacketRouteId, Math.Max(peer.PacketGeneration, 1u) + 1u, peer.Link, RtcInputFactory, Now, offer: true);
            return true;
        }

        // Motion and effect messages are consumed with no effect.
        if (kind == "motion" || kind == "fx") return true;
        if (kind == "warp" && peer.Joined)
        {
            // Activity must be nonzero and strictly greater than the last one seen, and focus must
            // be present. Replayed or reordered warp reports are dropped.
            if (!ReadAuthorityCounter(message, "activity", out ulong activity) || activity == 0UL ||
                !ReadAuthorityCounter(message, "focus", out ulong focus) || activity <= peer.LastAuthorityActivitySequence)
                return true;
            peer.LastAuthorityActivitySequence = activity;
            peer.InBuilder = NetProtocol.Bool(message, "building", false);
            // Focus is applied only when the client reports the current focus revision. A report
            // sent before a host-side focus change cannot override it.
            if (focus == peer.AuthorityFocusRevision)
            {
                peer.AuthorityFocusAcknowledged = focus;
                string active = NetProtocol.Str(message, "active");
                // The reported vessel is accepted if it exists in its authority world or in the
                // peer's bubble, and passes both focus checks.
                if ((AuthorityRuntimeForVessel(active)?.Encounter.State.ById(active) != null ||
                     _bubbles.TryGetValue(peer.Id, out Bubble? requestedBubble) &&
                     requestedBubble.Vessels.Contains(active) && requestedBubble.World.ById(active) != null) &&
                    PilotFocusAllowed(active) && OutOfSyncFocusAllowed(peer, active))
                {
                    if (peer.ActiveVesselId != active) peer.SwitchedCraft = true;
                    peer.ActiveVesselId = active;
                }
                peer.InSystemWatchHome = NetProtocol.OptStr(message, WatchHomeField);
                peer.InSystemWatching = NetProtocol.Bool(message, WatchingField, false);
                // For peers that keep a binding, a reported bound address that differs from the
                // held, acknowledged, unrevoked binding revokes that binding's commands.
                if (peer.KeepsBinding && message["bound"] is JsonArray &&
                    _authorityPilots.TryGetValue(peer.Id, out PilotAuthorityBinding? extraHeld) && !extraHeld.Revoked &&
                    _acknowledgedBindings.Contains(extraHeld.Address))
                {
                    PilotInputAddress? intentionalKeep = SessionClient.ReadAddress(message, "bound");
                    if (intentionalKeep != extraHeld.Address) extraHeld.Commands.Revoke();
                }
            }
            // Runs for every accepted warp report, even when the focus revision did not match.
            SynchronizeAuthorityPilots();
            return true;
        }
    
        // Bubble messages are handled before input and commands.
        if (HandleBubbleMessage(peer, message, kind)) return true;

        if (kind == AuthorityInput || kind == AuthorityCommand)
        {
            if (!peer.Joined) return true;
            if (!_authorityPilots.TryGetValue(peer.Id, out PilotAuthorityBinding? binding)) return true;
            string encoded = NetProtocol.Str(message, "data");
            // Oversized or invalid base64 is dropped; the decoded bytes go into the shared
            // `_authorityPacket` buffer.
            if (encoded.Length > 684 ||
                !Convert.TryFromBase64String(encoded, _authorityPacket, out int count)) return true;
            if (kind == AuthorityInput) ReceiveAuthorityInput(peer, _authorityPacket.AsSpan(0, count), native: false);
            else if (_authorityPilotDomains.TryGetValue(peer.Id, out AuthorityDomainRuntime? commandRuntime) &&
                     SubmitAuthorityCommand(peer, binding, commandRuntime, _authorityPacket.AsSpan(0, count),
                         out PilotCommandReceipt receipt))
            {
                // The acknowledgement overwrites the decoded command in the same buffer. It goes
                // out on the control lane, and falls back to `SendAuthorityPacket` when there is
                // no packet session or the send result is nonzero.
                count = PilotCommandCodec.WriteAck(_authorityPacket, binding.Address,
                    binding.Acknowledge(receipt.Id));
                if ((byte?)peer.PacketSession?.TrySendGame(
					    PacketLane.Control, _authorityPacket.AsSpan(0, count)) != 0)
                    SendAuthorityPacket(peer.Link, AuthorityReceipt, _authorityPacket.AsSpan(0, count));
            }
            return true;
        }
        return false;
    }

    /// <summary>Validate and retain an authoritative input. The caller owns the acknowledgement transports.</summary>
    private void ReceiveAuthorityInput(
        Peer peer, ReadOnlySpan<byte> packet, bool native)
    {
        // Input needs a joined peer with an open link, a pilot binding and a domain. Input the
        // domain accepts nothing of is not counted.
        if (!peer.Joined || !peer.Link.IsOpen || !_authorityPilots.TryGetValue(peer.Id, out PilotAuthorityBinding? binding)) return;
        if (!_authorityPilotDomains.TryGetValue(peer.Id, out AuthorityDomainRuntime? runtime) ||
            !SubmitAuthorityInput(peer, binding, runtime, packet, out int accepted) || accepted == 0) return;
    
        // This acknowledged address is what later warp reports compare against before revoking
        // commands.
        _acknowledgedBindings.Add(binding.Address);
        // The post-increment makes the route message log only for the first native packet
        // accepted.
        if (native && peer.RtcInputPacketsAccepted++ == 0)
            Log?.Invoke("WebRTC packet route active for " + peer.Id + ".");
        if (!native) peer.PacketInputPacketsAccepted++;
    }
    
    /// <summary>
    /// Returns null to refuse an action, the action unchanged, or an altered copy. Grabber toggles,
    /// boarding and undocking fail when another player owns the subject or target. EVA builds and
    /// colony refuels go to their own checks.
    /// </summary>
    private PilotAction? AuthorizePilotAction(
        string id, PilotAuthorityBinding binding, AuthorityDomainRuntime runtime, PilotAction action)
    {
        if (action.Kind == PilotActionKind.ToggleGrabber && OtherPlayerOwning(action.SubjectId, id) != null)
            return null;
        if (action.Kind == PilotActionKind.EvaBuild)
            return EvaBuildForbidden(id, binding, runtime, action) ? null : StampEvaBuildPayer(id, binding, runtime, action);
        if (action.Kind == PilotActionKind.ColonyRefuel) return AuthorizeColonyRefuel(id, binding, runtime, action);
        if ((action.Kind == PilotActionKind.Board || action.Kind == PilotActionKind.Undock)
            && OtherPlayerOwning(action.TargetId, id) != null) return null;
        // Boarding a candidate that is locked against this player is refused with the lock's
        // message.
        if (action.Kind == PilotActionKind.Board
            && runtime.Encounter.State.ById(binding.Pilot.VesselId) is { } boardingSuit
            && EvaResolver.FindBoardCandidate(runtime.Encounter.State,
                    boardingSuit, binding.Pilot.BoardCandidate,
                    binding.Pilot.BoardBlocked).Candidate
                is { } boardingCandidate
            && runtime.Encounter.State.ById(boardingCandidate.VesselId) is { } boardingTarget
            && LockRefusal(boardingTarget, id) is { } refusal)
        { TellPlayer(id, refusal); return null; }

        if (action.Kind != PilotActionKind.Board ||
            runtime.Encounter.State.ById(binding.Pilot.VesselId) is not { } suit) return action;
        EvaBoardCandidate? candidate = EvaResolver.FindBoardCandidate(
            runtime.Encounter.State, suit,
			    binding.Pilot.BoardCandidate, binding.Pilot.BoardBlocked).Candidate;
        if (candidate == null) return action;
        // `&&` binds tighter than `||`. The player may take the craft if they hold its lease (the
        // host holds unleased craft), or if host powers or global takeover allow it and
        // `CanTakeOver` agrees.
        bool mayTake = (LeaseOwner(candidate.VesselId) ?? HostPeerId) == id ||
            (HasHostPowers(id) || AllowTakeover) && CanTakeOver(candidate.VesselId, id, out _);
        if (!mayTake && runtime.Encounter.State.ById(candidate.VesselId) is { } target && LockRefusal(target, id) != null)
            TellPlayer(id, CraftLockPolicy.RideAlongNotice(LockingOwnerName(target, id)));
        // A board the player may not take over is not refused; it passes on with Value set to 1.0.
        return mayTake
            ? action
            : action with { Value = 1.0 };
    }

    /// <summary>
    /// True when the peer owns crew aboard, or claims control of any part under their player key.
    /// </summary>
    private bool RidesAboard(Vessel vessel, string peerId)
    {
        if (HasAuthorityCrew(vessel, peerId)) return true;
        if (vessel.State.ControlClaimByPart.Count == 0) return false;
        string player = PlayerKey(peerId);
        foreach ((var _, string claim) in vessel.State.ControlClaimByPart) if (claim == player) return true;
        return false;
    }

    private bool HasAuthorityCrew(Vessel vessel, string peerId)
    {
        foreach (IReadOnlyList<CrewMember> members in vessel.State.CrewByPart.Values)
            foreach (CrewMember member in members) if (CrewOwner(member.Id) == peerId) return true;
        return false;
    }
    
    /// <summary>A peer inside a bubble may focus only the vessels of that bubble; a peer outside any bubble may
    /// focus any vessel.</summary>
    private bool OutOfSyncFocusAllowed(Peer peer, string vesselId) =>
        !_bubbles.TryGetValue(peer.Id, out Bubble? mine) || mine.Vessels.Contains(vesselId);
    
    /// <summary>
    /// Removes a peer's pilot binding and makes the vessel safe unattended. If the peer has a
    /// domain, it also unbinds the pilot there, resets the encounter, and recommits the domain's
    /// membership.
    /// </summary>
    private void DropSharedPilotBinding(string peerId)
    {
        if (!_authorityPilots.Remove(peerId, out PilotAuthorityBinding? binding)) return;
        MakeSafeUnattended(binding.Pilot.VesselId);
        _acknowledgedBindings.Remove(binding.Address);
        if (!_authorityPilotDomains.Remove(peerId, out AuthorityDomainRuntime? runtime)) return;
        runtime.Authority.Unbind(binding);
        runtime.Encounter.RemovePilot(peerId);
        runtime.Encounter.ResetAfterExternalMutation();
        _authorityScheduler?.CommitMembership(runtime.Domain, Now);
    }

    /// <summary>
    /// A focus change by the host: it bumps the revision so older client reports no longer match,
    /// and clears SwitchedCraft. The revision is never allowed to wrap around to an old value.
    /// </summary>
    private void CommitAuthorityFocus(Peer peer, string vesselId, bool cut = false)
    {
        if (peer.ActiveVesselId == vesselId) return;
        if (peer.AuthorityFocusRevision == ulong.MaxValue)
            throw new InvalidOperationException("Pilot focus revision exhausted.");
        peer.ActiveVesselId = vesselId; peer.SwitchedCraft = false; peer.AuthorityFocusRevision++;
        // A cut is tied to this exact revision, and `WriteAuthorityFocus` sends it only while that
        // revision is current.
        if (cut) peer.AuthorityFocusCut = peer.AuthorityFocusRevision;
    }

    private static void WriteAuthorityFocus(Peer peer, JsonObject message)
    {
        message["focus"] = peer.AuthorityFocusRevision;
        // A cut takes precedence over a keep. The kept address is sent as a four-element array of
        // domain, epoch, pilot and lease.
        if (peer.AuthorityFocusCut == peer.AuthorityFocusRevision) message["cut"] = true;
        else if (peer.AuthorityFocusKeep == peer.AuthorityFocusRevision)
            message["keep"] = new JsonArray(
                peer.AuthorityFocusKeptAddress.Domain, peer.AuthorityFocusKeptAddress.Epoch,
                peer.AuthorityFocusKeptAddress.Pilot, peer.AuthorityFocusKeptAddress.Lease);
    }

    private void SendAuthorityFocus(Peer peer)
    {
        JsonObject message = NetProtocol.Message(AuthorityFocus);
        WriteAuthorityFocus(peer, message); message["active"] = peer.ActiveVesselId;
        SendPeerState(peer, message, ref peer.PlainFocusAt);
    }
}
