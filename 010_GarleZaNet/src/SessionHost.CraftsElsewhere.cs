using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    /// <summary>
    /// Gathers the peer's craft from every live and archived system except the one they are in.
    /// </summary>
    private List<CraftElsewhere> CollectCraftsElsewhere(Peer peer)
    {
        var found = new List<CraftElsewhere>();
        string here = AuthorityWorldForPeer(peer.Id).Galaxy.CurrentSystemId;
        foreach (var entry in _authoritySystems)
        {
            string systemId = entry.Key;
            AuthorityDomainRuntime runtime = entry.Value;
            if (systemId == here) continue;
            foreach (var vessel in runtime.Encounter.State.Vessels)
            {
                if (!IsCraftElsewhereOf(vessel, peer)) continue;
                // A pilot is reported only when someone other than this peer holds the lease.
                string? otherPilot = IsPiloted(vessel.Id, out string? pilot)
                    && LeaseOwner(vessel.Id) != peer.Id ? pilot : null;
                found.Add(new CraftElsewhere(systemId, vessel, otherPilot));
            }
        }
        // Parked craft in archived systems are listed as well, never with a pilot.
        foreach (var entry in _authorityArchives)
        {
            string systemId = entry.Key;
            DormantStellarSystem archive = entry.Value;
            if (systemId == here) continue;
            foreach (Vessel vessel in archive.Vessels)
                if (IsCraftElsewhereOf(vessel, peer))
                    found.Add(new CraftElsewhere(systemId, vessel, null));
        }
        // Ordinal order by system, then name, keeps the list stable, so the count cap drops the
        // same entries each time.
        found.Sort((a, b) =>
        {
            int order = string.CompareOrdinal(a.SystemId, b.SystemId);
            return order != 0 ? order : string.CompareOrdinal(a.Vessel.Name, b.Vessel.Name);
        });
        return found;
    }

    private bool IsCraftElsewhereOf(Vessel vessel, Peer peer)
    {
        if (vessel.Remote || vessel.Ghost || !VesselKindPolicy.IsControllable(vessel)) return false;
        bool piloted = LeaseOwner(vessel.Id) == peer.Id;
        bool crewed = HasCrewOf(vessel, peer.Id);
        bool unattended = BuiltUnattendedBy(vessel, peer);
        if (!piloted && !crewed && !unattended) return false;
        // Bubble and journey vessels are never listed, even when otherwise the peer's.
        return !IsBubbleVessel(vessel.Id) && !JourneyVesselExists(vessel.Id);
    }

    /// <summary>
    /// A craft nobody is controlling, with no other player's crew aboard, whose
    /// provenance credits the peer as its builder.
    /// </summary>
    private bool BuiltUnattendedBy(Vessel vessel, Peer peer) =>
        LeaseOwner(vessel.Id) is null
        && OtherPlayersCrewAboard(vessel, peer.Id) is null
        && OwnerByProvenance(vessel, "") == peer.Id;

    /// <summary>
    /// Tell a peer every craft of theirs outside the star system they are in,
    /// capped in count, along with the full total; an empty list clears a stale
    /// dialog.
    /// </summary>
    private void SendCraftsElsewhere(Peer peer)
    {
        List<CraftElsewhere> found = CollectCraftsElsewhere(peer);
        var items = new JsonArray();
        int listed = 0;
        foreach (CraftElsewhere craft in found)
        {
            // At most 64 entries are sent while total carries the full count. For example, 100
            // craft sends 64 items with total 100.
            if (listed++ >= 64) break;
            string systemId = craft.SystemId;
            Vessel vessel = craft.Vessel;
            string? otherPilot = craft.Pilot;
            // Names longer than 80 characters are cut to 80.
            string name = vessel.Name.Length > 80 ? vessel.Name[..80] : vessel.Name;
            var entry = new JsonObject
            {
                ["vessel"] = vessel.Id,
                ["name"] = name,
                ["system"] = systemId,
                ["body"] = vessel.PrimaryBody.DisplayName,
                ["situation"] = VesselSituation.Classify(vessel, vessel.PrimaryBody.Mu).ToString(),
            };
            if (otherPilot is not null) entry["pilot"] = otherPilot;
            AotJson.Add(items, entry);
        }
        var msg = NetProtocol.Message(CraftsElsewhere);
        msg["items"] = items;
        msg["total"] = found.Count;
        SendPeerMessage(peer, msg, PacketLane.Control);
    }

    /// <summary>Hand the peer a craft of theirs that is in another star system.</summary>
    /// <remarks>
    /// The host resolves the arrival destination, so one request is a complete
    /// instruction: load the system if it is not already open, hand over control,
    /// and move the peer there. Returns null on success or a reason the dialog can
    /// show.
    /// </remarks>
    internal string? FlyCraftElsewhereFor(Peer peer, string vesselId)
    {
        if (_authorityScheduler is null) return Loc.Wire("That craft cannot be reached right now.");
        if (InBubble(peer.Id)) return OutOfSyncRefusal;
        if (peer.RidingJourneyOf is not null) return RideRefusal(peer);
        var packet = peer.PacketSession;
        if (packet is null || !packet.CanPlay)
            return Loc.Wire("Wait until you have finished joining.");
        string currentSystem = AuthorityWorldForPeer(peer.Id).Galaxy.CurrentSystemId;
        string? targetSystem = null;
        Vessel? vessel = null;
        // The snapshot taken when the dialog opened may be stale, so membership is
        // checked again now.
        foreach (CraftElsewhere craft in CollectCraftsElsewhere(peer))
        {
            if (craft.Vessel.Id != vesselId) continue;
            // Another player flying the craft refuses the request and names them.
            if (craft.Pilot is not null) return Loc.Wire("{0} is flying that craft.", craft.Pilot);
            targetSystem = craft.SystemId;
            vessel = craft.Vessel;
            break;
        }
        if (vessel is null || targetSystem is null || targetSystem == currentSystem)
            return "That craft is no longer one of yours in another star system.";
        // Earlier queued moves for this peer are superseded before a new wait can be queued.
        SupersedeWaitingMoves(peer.Id);
        if (!_authoritySystems.TryGetValue(targetSystem, out var runtime))
        {
            // When the system is being opened asynchronously, the whole request is rerun
            // afterwards, so every check is repeated against the new state. The result is told to
            // the peer, since no caller is waiting, and the dialog list is refreshed.
            if (AwaitSystem(targetSystem, peer, () =>
            {
                string? outcome = FlyCraftElsewhereFor(peer, vesselId);
                if (outcome is not null) Notify(peer, outcome);
                SendCraftsElsewhere(peer);
            }, null, peer.Id, null))
                return null;
            // Opened on the spot when no wait was set up; the runtime is read back from the
            // dictionary after admission.
            try { AdmitAuthoritySystem(PrepareAuthoritySystem(targetSystem)); runtime = _authoritySystems[targetSystem]; }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException)
            {
                Log?.Invoke($"Could not open {targetSystem} for {peer.Name}'s {vesselId}: {e.Message}");
                return "That star system cannot be opened right now. Try again in a moment.";
            }
        }
        // Looked up again in the target runtime, because the vessel found in the list may be from
        // an archive or a world opened since.
        Vessel? arriving = runtime.Encounter.State.ById(vesselId);
        if (arriving is null || arriving.Remote) return "That craft is no longer one of yours in another star system.";
        string? current = LeaseOwner(vesselId);
        if (!AllowTakeover && !HasHostPowers(peer.Id))
        {
            // Taking over a craft another player holds or crews is refused here just
            // as a switch on the spot would be.
            if ((current is not null && current != peer.Id) || OtherPlayersCrewAboard(arriving, peer.Id) is not null)
                return "The host does not allow taking over craft.";
        }
        // Applies to everyone, including hosts and when takeover is allowed.
        if (!CanTakeOver(vesselId, peer.Id, out string? contestRefusal)) return contestRefusal;
        if (current != peer.Id) LogLockedTakeover(arriving, peer.Id);
        // Who is told they lost the craft: nobody if the peer already held it, a joined peer
        // holding the lease, or else the connected builder of an unattended craft.
        Peer? losing = current == peer.Id ? null
            : current is not null && PeerById(current) is { Joined: true } held ? held
            : ConnectedBuilderOf(arriving, peer);
        TransferLease(arriving, peer.Id);
        if (losing is not null)
            Notify(losing, Loc.Wire("{0} took the controls of {1}.", peer.Name,
                arriving.Name == arriving.Id ? Loc.Wire("your craft") : arriving.Name));
        CommitAuthorityFocus(peer, vesselId);
        peer.SwitchedCraft = true;
        _authorityPeerDomains[peer.Id] = runtime;
        SendEnvironmentTransfer(peer, runtime, vesselId);
        SynchronizeAuthorityPilots();
        PublishClocksNow();
        OperatorLine($"{peer.Name} switched to {vesselId} in {targetSystem}");
        return null;
    }

    /// <summary>The star system that owns a body, read from its routing or map id.</summary>
    /// <remarks>
    /// Bodies inside a system carry the system id in front of their name (`sol:name`);
    /// everything up to the last colon is the system. A body with no such prefix
    /// belongs to Sol.
    /// </remarks>
    internal static string SystemOfBody(string bodyId)
    {
        // Everything before the last colon. For example, "sol:earth" gives "sol" and "a:b:moon"
        // gives "a:b". No colon, or a colon only at the start, gives "sol".
        int cut = bodyId.LastIndexOf(':');
        return cut > 0 ? bodyId[..cut] : "sol";
    }

    /// <summary>The open world of a star system, or null when nobody is in it.</summary>
    private AuthorityDomainRuntime? LiveSystemRuntime(string systemId) =>
        _authoritySystems.GetValueOrDefault(systemId);

    /// <summary>Place a vessel at a resolved destination in whatever star system that lies in.</summary>
    /// <remarks>
    /// This is the single place a moving vessel changes star system. A destination
    /// elsewhere becomes a move across the routed domain, through the same
    /// admission, ownership and rendezvous machinery as any other cross-system
    /// move.
    ///
    /// A system the host has never opened is opened for the move only when it is
    /// navigable and the game is not a story game.
    /// </remarks>
    private TeleportOutcome PlaceAtDestination(
        AuthorityDomainRuntime runtime, Vessel vessel, TeleportDestination destination,
        string notice, string byName, bool followPilots = false)
    {
        // Cleared first so a reason left by an earlier move is not reported for this one.
        _crossSystemRefusal = null;
        var world = runtime.Encounter.State;
        // The target is a star system, which is everything before the last colon.
        string targetSystem = SystemOfBody(destination.BodyId);
        if (string.Equals(targetSystem, world.Galaxy.CurrentSystemId, StringComparison.Ordinal))
        {
            string? pilot = LeaseOwner(vessel.Id);
            var outcome = TeleportPlacement.Place(world, vessel, destination,
                candidate => LeaseOwner(candidate.Id) != pilot);
            if (outcome != TeleportOutcome.Placed) return outcome;
            vessel.HasFlown = true;
            // The encounter is reset after placement changed the world directly.
            runtime.Encounter.ResetAfterExternalMutation();
            if (followPilots) FollowAuthorityPilots();
            return outcome;
        }
        // A story game never leaves its own system, and a system that is not
        // navigable is not opened by travel.
        bool navigable = !world.Progression.IsStory
            && GalacticCatalog.Default.TryById(targetSystem) is { IsNavigable: true };
        if (!navigable) return TeleportOutcome.UnknownBody;
        // Stays a refusal unless the placement in the arriving world was attempted;
        // its own outcome is then the answer.
        TeleportOutcome placed = TeleportOutcome.UnknownBody;
        if (MoveCraftToDomain(runtime, vessel, LiveSystemRuntime(targetSystem), targetSystem, (world, arriving) =>
        {
            placed = TeleportPlacement.Place(world, arriving, destination);
            return placed == TeleportOutcome.Placed;
        }, notice, byName)) return TeleportOutcome.Placed;
        // Reached when the move failed. If placement ran and refused, its own outcome is the
        // answer. If the move was refused before placement, this is UnknownBody and the move
        // has already recorded its reason.
        if (placed != TeleportOutcome.Placed) return placed;
        // Only reached when placement succeeded but the commit was refused afterwards; a generic
        // reason is kept if none was recorded.
        if (_crossSystemRefusal is null)
            _crossSystemRefusal = CrossSystemMoveRefusal;
        return TeleportOutcome.UnknownBody;
    }

    /// <summary>What a refused cross-system move says when it refused without speaking.</summary>
    internal static string CrossSystemMoveRefusal =>
        Loc.Wire("That craft could not be moved to another star system right now.");

    /// <summary>
    /// Alongside another craft wherever it is, moving this one across domains when
    /// they are not in the same star system.
    /// </summary>
    private bool TransferBesideAcrossDomains(
        AuthorityDomainRuntime from, Vessel vessel, AuthorityDomainRuntime target, Vessel to, string byName)
    {
        string? noRoom = null;
        bool moved = MoveCraftToDomain(from, vessel, target, target.Encounter.State.Galaxy.CurrentSystemId,
            (world, arriving) =>
            {
                var outcome = TeleportPlacement.TryPlaceBeside(world, arriving, to);
                noRoom = TeleportPlacement.BesideRefusalText(outcome);
                return outcome == BesideOutcome.Placed;
            }, Loc.Wire("{0} pulled you over to them.", byName), byName);
        // The placement's text is used only when the move recorded no reason of its own, such as
        // when placement itself refused.
        if (!moved && _crossSystemRefusal is null) _crossSystemRefusal = noRoom;
        return moved;
    }

    /// <summary>The reason of the last refused move, taken so it is spoken once.</summary>
    internal string? TakeCrossSystemRefusal()
    {
        // Read and cleared together, so each reason is returned once.
        string? refusal = _crossSystemRefusal;
        _crossSystemRefusal = null;
        return refusal;
    }

    /// <summary>
    /// Move a craft out of the star system its domain simulates and into another,
    /// opening that system first when nobody has it open, so the craft genuinely
    /// leaves for its new star rather than being relabelled where it sits.
    /// </summary>
    /// <remarks>
    /// The craft leaves the domain it was in, the routing, and every viewer's map
    /// for that domain, and is simulated by the domain of its destination. It is
    /// relabelled onto the arriving system's clock. Membership is committed by
    /// <see cref="EncounterScheduler.CommitMembership"/> for both worlds, and again
    /// on the refusing path.
    /// </remarks>
    /// <param name="target">The domain the craft arrives in, or null for a system opened just for this move.</param>
    /// <param name="place">What puts the craft in the world it arrives in; false refuses the move.</param>
    /// <param name="notice">What the pilot who did not ask for the move is told; null says nothing.</param>
    /// <param name="byName">Who made the move, so their own craft is not narrated back at them.</param>
    /// <returns>False when the move was refused.</returns>
    private bool MoveCraftToDomain(
        AuthorityDomainRuntime? from, Vessel vessel, AuthorityDomainRuntime? target, string systemId,
        Func<WorldState, Vessel, bool> place, string? notice, string byName)
    {
        _crossSystemRefusal = null;
        EncounterScheduler? scheduler = _authorityScheduler;
        // Moving within one domain is refused, and so is a call where both domains are null.
        if (scheduler is null || from == target) return false;
        WorldState era = from.Encounter.State;
        string? pilot = LeaseOwner(vessel.Id);
        // Nobody but the host may carry the host out of the host's own star system.
        if (!Dedicated && (pilot ?? HostPeerId) != HostPeerId && era == _session.World &&
            _session.World.ActiveVesselId == vessel.Id && RidesAboard(vessel, HostPeerId))
        {
            _crossSystemRefusal = Loc.Wire("The host is riding that craft. It cannot leave this star system with them aboard.");
            return false;
        }
        WorldState arrival;
        // What can refuse the move is checked before anything is touched.
        try
        {
            // The arrival adds exactly one vessel. Both this check and preparing an unopened
            // system run before any world is changed, so a throw here needs no undo.
            scheduler.Ownership.ValidateAdditionalVessels(1);
            arrival = target?.Encounter.State ?? PrepareAuthoritySystem(systemId);
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException)
        {
            Log?.Invoke($"Could not move {vessel.Id} to {systemId}: {e.Message}");
            _crossSystemRefusal = CrossSystemMoveRefusal;
            return false;
        }
        Vessel moved = era.CloneEncounterVessel(vessel);
        // The bodies of different solar systems are never shared, so the clone is re-parented to
        // the new sun and loses any rails or hazard point tied to old bodies.
        if (era.SolarSystem != arrival.SolarSystem)
        {
            // No body of the world it left exists here, so the craft starts out
            // around the new star and drops what it held on the old bodies.
            moved.PrimaryBody = arrival.SolarSystem.Sun;
            moved.Rails = null;
            moved.HazardPoint = null;
        }
        // Shifts the clone onto the arrival clock by the difference in sim time. For example,
        // arrival at 5000 s and the old world at 3200 s gives an offset of +1800 s.
        WorldState.RelabelVessel(moved, arrival.SimTime - era.SimTime);
        moved.TimelineTime = double.NaN;
        // The clone must arrive as a live local craft even if the original was flagged otherwise.
        moved.Remote = false;
        moved.Ghost = false;
        moved.FrozenByHost = vessel.FrozenByHost;
        // A refused placement returns before the old world is touched and leaves no refusal
        // reason, since it was cleared on entry. Callers fill one in from their own placement
        // outcome.
        if (!place(arrival, moved)) return false;
        moved.HasFlown = true;
        // Pilots bound to the craft in the domain it leaves are unbound there.
        Peer? owner = pilot is null ? null : PeerById(pilot);
        // Peer ids are gathered first and removed afterwards, because removing from
        // _authorityPilots while enumerating it would break the loop.
        List<string>? displaced = null;
        foreach (var (peerId, binding) in _authorityPilots)
            if (binding.Pilot.VesselId == vessel.Id && _authorityPilotDomains.TryGetValue(peerId, out var runtime) && runtime == from)
                (displaced ??= new List<string>()).Add(peerId);
        // These unbindings happen before the try. The refusal path does not rebind them here; it
        // ends with SynchronizeAuthorityPilots.
        if (displaced is not null)
            foreach (string peerId in displaced)
            {
                var bound = _authorityPilots[peerId];
                Peer? peer = PeerById(peerId);
                // The navigation state is kept on the peer before the binding that holds it is
                // dropped.
                if (peer is not null) peer.AuthorityNavigation = bound.Pilot.Navigation.Snapshot();
                _authorityPilots.Remove(peerId);
                _acknowledgedBindings.Remove(bound.Address);
                _authorityPilotDomains.Remove(peerId);
                from.Authority.Unbind(bound);
                from.Encounter.RemovePilot(peerId);
            }
        // What the craft leaves behind is captured so a refused move can put it back.
        var leaving = new LeavingCraft(era, vessel);
        era.RopePairs.RemoveAll(pair => pair.VesselIdA == vessel.Id || pair.VesselIdB == vessel.Id);
        // Set once the arriving world holds the clone. The refusal path removes the clone from
        // there only when this is set.
        bool committed = false;
        try
        {
            era.RemoveVessel(vessel);
            from.Encounter.ResetAfterExternalMutation();
            scheduler.CommitMembership(from.Domain, Now);
            // The lease is carried onto the clone before it is added, so the arriving world sees
            // the same holder.
            moved.LeaseOwnerId = pilot;
            arrival.AddVessel(moved);
            committed = true;
            // A world with no active craft takes this one.
            if (arrival.ById(arrival.ActiveVesselId) is null) arrival.ActiveVesselId = moved.Id;
            // Crew ownership is mirrored into the arriving world before it is committed.
            MirrorCrewOwners(arrival);
            // Throws inside the try so tests can drive the refusal path after the arriving world
            // has taken the craft.
            if (FailCrossSystemCommitForTest)
                throw new InvalidOperationException("Refused for a test.");
            // A system opened just for this move is admitted with the craft already in it; an open
            // one only has its membership committed again.
            if (target is null)
            {
                AdmitAuthoritySystem(arrival);
                target = _authoritySystems[systemId];
            }
            else
            {
                target.Encounter.ResetAfterExternalMutation();
                scheduler.CommitMembership(target.Domain, Now);
            }
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException)
        {
            Log?.Invoke($"Could not move {vessel.Id} to {systemId}: {e.Message}");
            _crossSystemRefusal = CrossSystemMoveRefusal;
            if (committed)
            {
                // The arriving world took the craft before the refusal; take it back out.
                arrival.RemoveVessel(moved);
                // Target is still null when admission threw, and a world never admitted has
                // nothing to re-commit.
                if (target is not null) RecommitAfterRefusal(target, arrival);
            }
            // The craft is put back where it was and the domain it left is committed again.
            leaving.Restore();
            RecommitAfterRefusal(from, era);
            SynchronizeAuthorityPilots();
            return false;
        }
        // The pilot goes with the craft when they are here and flying it or nothing.
        bool ownerBeside = owner is not null && owner.Joined && !InBubble(owner.Id)
            && (owner.ActiveVesselId == vessel.Id || owner.ActiveVesselId is null);
        // The pilot carried along is left out of both the removal and the add broadcasts.
        Peer? exempt = ownerBeside ? owner : null;
        // The craft is removed for every viewer of the world it left, except those
        // carried with it, and added in the world it arrived in.
        _publishedHulls.Remove(vessel.Id);
        _syncGhosts.Remove(vessel.Id);
        var removal = NetProtocol.Message("vessel_removed");
        removal["id"] = vessel.Id;
        List<Peer>? carried = ownerBeside ? WatchersCarriedWith(owner!, moved) : null;
        List<Peer>? casualties = PassengersOf(owner, moved);
        // Riders and carried watchers go with the craft, so they are spared the removal broadcast.
        if (carried is not null) (casualties ??= new List<Peer>()).AddRange(carried);
        BroadcastExcept(removal, exempt, casualties, vessel.Id, null, era);
        _publishedHulls[moved.Id] = new VesselWire.HullKey(moved);
        _publishedHullWorlds[moved.Id] = arrival;
        var add = BuildVesselAdded(moved, false, arrival, out var encoded);
        AttachOwners(add, moved);
        Broadcast(add, exempt, moved.Id, encoded, arrival);
        // Viewers of the arriving world have not seen the freeze, so it is broadcast again.
        if (moved.FrozenByHost) BroadcastFreeze(moved.Id, true, byName, false);
        _provenanceDirty = true;
        if (owner is not null && owner.Joined)
        {
            if (ownerBeside)
            {
                CommitAuthorityFocus(owner, moved.Id);
                if (owner.ActiveVesselId == moved.Id) MovePeerToDomain(owner, target, moved.Id);
            }
            // Watchers carried with the pilot go on watching across into the craft's
            // new system.
            if (carried is not null)
                foreach (Peer player in carried)
                {
                    player.WatchReturnVesselId = HomeCraftOf(player);
                    WatchAcross(player, owner.Id, target, moved.Id);
                }
            // A pilot who stayed behind keeps watching the moved craft where that can hold.
            bool lost = !ownerBeside && KeepWatchWithMovedCraft(owner, moved);
            // The mover is not told about their own move, matched by name. The caller's notice is
            // used when the pilot came along or the solar system did not change; otherwise the
            // system is named, adding the stop-watching hint when a watch was kept.
            if (notice is not null && owner.Name != byName)
                Notify(owner, ownerBeside || era.SolarSystem == arrival.SolarSystem ? notice
                    : lost ? Loc.Wire("{0} moved your craft to the {1} system. Stop watching to go to it.", byName,
                        GalacticCatalog.Default.TryById(systemId)?.Name ?? systemId)
                    : Loc.Wire("{0} moved your craft to the {1} system.", byName,
                        GalacticCatalog.Default.TryById(systemId)?.Name ?? systemId));
        }
        MovePassengersWithCraft(owner, moved, target, byName);
        SynchronizeAuthorityPilots();
        PublishClocksNow();
        return true;
    }

    /// <summary>
    /// Keep a pilot who stayed behind watching their moved craft.
    /// </summary>
    /// <remarks>
    /// A pilot already watching someone keeps that watch and returns to the moved
    /// craft afterwards. A pilot on a craft someone else holds, which they are not
    /// riding, starts watching that holder. Otherwise no watch is kept.
    /// </remarks>
    private bool KeepWatchWithMovedCraft(Peer owner, Vessel moved)
    {
        if (InBubble(owner.Id) || owner.RidingJourneyOf is not null
            || !VesselKindPolicy.IsControllable(moved)) return false;
        if (owner.WatchingPeerId is not null)
        {
            // An existing return target is kept only when it names the peer's home craft and is
            // not the moved one; otherwise the moved craft becomes the return target.
            if (owner.WatchReturnVesselId is null || owner.WatchReturnVesselId == moved.Id
                || HomeCraftOf(owner) != owner.WatchReturnVesselId)
                owner.WatchReturnVesselId = moved.Id;
            return true;
        }
        string? own = owner.ActiveVesselId;
        // Applies only when the peer's active craft is leased by someone else and they are not
        // riding it; the peer then starts watching that holder.
        if (own is not null && LeaseOwner(own) is string leaseOwner && leaseOwner != owner.Id
            && AuthorityWorldForPeer(owner.Id) is { } held && held.ById(own) is { } held1
            && !RidesAboard(held1, owner.Id))
        {
            owner.WatchingPeerId = leaseOwner;
            owner.WatchReturnVesselId = moved.Id;
            SendSpectateState(owner);
            return true;
        }
        return false;
    }

    /// <summary>Restore a domain's commitment after a cross-system move was refused.</summary>
    /// <remarks>
    /// Crew ownership is mirrored again for any world but the host's own, and the
    /// membership is committed again; a failure to re-commit is logged.
    /// </remarks>
    private void RecommitAfterRefusal(AuthorityDomainRuntime runtime, WorldState world)
    {
        // The host's own world is not mirrored again.
        if (world != _session.World) MirrorCrewOwners(world);
        runtime.Encounter.ResetAfterExternalMutation();
        // A failure is only logged, so the refused move still returns false.
        try { _authorityScheduler!.CommitMembership(runtime.Domain, Now); }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException)
        {
            Log?.Invoke($"Could not restore {world.Galaxy.CurrentSystemId} after a refused move: {e.Message}");
        }
    }

    /// <summary>
    /// Move the riders of the moved craft with it to the system it went to, and
    /// send those who were only watching it back to their own craft.
    /// </summary>
    private void MovePassengersWithCraft(Peer? owner, Vessel craft, AuthorityDomainRuntime runtime, string byName)
    {
        string craftId = craft.Id;
        for (int i = 0; i < _peers.Count; i++)
        {
            Peer peer = _peers[i];
            // A watcher is steered back to their own craft and told where the pilot went.
            if (IsWatcherOf(peer, owner!, craft))
            {
                string? home = HomeCraftOf(peer);
                if (home is not null && !InAnotherSystem(peer.Id, home))
                    CommitAuthorityFocus(peer, home);
                if (owner is not null && !string.Equals(
                        AuthorityWorldForPeer(peer.Id).Galaxy.CurrentSystemId,
                        runtime.Encounter.State.Galaxy.CurrentSystemId, StringComparison.Ordinal))
                    Notify(peer, Loc.Wire("{0} went to the {1} system. Back to your craft.",
                        NameOfPlayer(owner!.Id), SystemNameOf(runtime)));
                continue;
            }
            if (!IsPassengerOf(peer, owner!, craft)) continue;
            // While a peer is away or their link is closed only their stored domain is
            // redirected; the reconnect arrives in that domain.
            if (peer.Away || !peer.Link.IsOpen)
            {
                _authorityPeerDomains[peer.Id] = runtime;
                continue;
            }
            MovePeerToDomain(peer, runtime, craftId);
            // The rider who made the move is not told about it.
            if (peer.Name != byName)
                Notify(peer, Loc.Wire("The craft you are riding moved to another star system."));
        }
    }

    /// <summary>Is this peer riding the craft, carried aboard rather than watching it?</summary>
    private bool IsPassengerOf(Peer peer, Peer? owner, Vessel craft) =>
        ViewsCraft(peer, owner, craft.Id) && RidesAboard(craft, peer.Id);

    /// <summary>Is this peer viewing the craft without riding it?</summary>
    private bool IsWatcherOf(Peer peer, Peer? owner, Vessel craft) =>
        ViewsCraft(peer, owner, craft.Id) && !RidesAboard(craft, peer.Id);

    /// <summary>
    /// Excludes the owner and anyone joining, on a journey, watching another peer or in a bubble.
    /// </summary>
    private bool ViewsCraft(Peer peer, Peer? owner, string craftId) =>
        !ReferenceEquals(peer, owner) && peer.ActiveVesselId == craftId
        && peer.Joined && peer.RidingJourneyOf is null && peer.WatchingPeerId is null
        && !InBubble(peer.Id);

    /// <summary>
    /// The watchers of the craft who are watching from home in this system, are
    /// present, and can switch environment.
    /// </summary>
    private List<Peer>? WatchersCarriedWith(Peer owner, Vessel craft)
    {
        List<Peer>? carried = null;
        for (int i = 0; i < _peers.Count; i++)
        {
            Peer candidate = _peers[i];
            // Only present watchers watching from home in this system who can switch environment
            // are carried.
            if (candidate.InSystemWatchHome is null || !IsWatcherOf(candidate, owner, craft)
                || candidate.Away || !CanSwitchEnvironment(candidate)) continue;
            (carried ??= new List<Peer>()).Add(candidate);
        }
        return carried;
    }

    private static string SystemNameOf(AuthorityDomainRuntime runtime)
    {
        string id = runtime.Encounter.State.Galaxy.CurrentSystemId;
        return GalacticCatalog.Default.TryById(id)?.Name ?? id;
    }

    /// <summary>The riders aboard the craft, or null when there are none.</summary>
    private List<Peer>? PassengersOf(Peer? owner, Vessel craft)
    {
        List<Peer>? passengers = null;
        for (int i = 0; i < _peers.Count; i++)
            if (IsPassengerOf(_peers[i], owner!, craft)) (passengers ??= new List<Peer>()).Add(_peers[i]);
        return passengers;
    }

    /// <summary>
    /// Give a peer's runtime a new home after their craft moved with them, sending an
    /// environment transfer only when the star system actually changes.
    /// </summary>
    private void MovePeerToDomain(Peer peer, AuthorityDomainRuntime runtime, string activeVesselId)
    {
        // The system comparison must be taken before the domain is overwritten on the next line;
        // otherwise it would always match and no environment transfer would be sent.
        bool inLoadedSystem = string.Equals(
            AuthorityWorldForPeer(peer.Id).Galaxy.CurrentSystemId,
            runtime.Encounter.State.Galaxy.CurrentSystemId, StringComparison.Ordinal);
        _authorityPeerDomains[peer.Id] = runtime;
        if (!inLoadedSystem) SendEnvironmentTransfer(peer, runtime, activeVesselId);
    }

    /// <summary>
    /// Tell a peer to leave their current view and view a different star system.
    /// </summary>
    private void SendEnvironmentTransfer(Peer peer, AuthorityDomainRuntime runtime, string activeVesselId, ulong journeyReturn = 0)
    {
        using var scope = HostProfile.Measure("Host.EnvironmentTransfer");
        var packet = peer.PacketSession;
        // A peer who cannot receive the transfer has their link closed rather than being left in
        // the old view.
        if (packet is null || !packet.CanPlay || !peer.Link.IsOpen)
        {
            peer.Link.Close();
            return;
        }
        WorldState world = runtime.Encounter.State;
        var address = new EncounterCheckpointAddress(
            _authoritySessionId,
            runtime.Authority.Domain,
            runtime.Authority.Epoch,
            _authorityEnvironmentRevision);
        // A generation at uint.MaxValue makes this checked add throw OverflowException, which the
        // catch filters below do not take.
        uint generation = checked(packet.Generation + 1);
        PreparedAuthorityRoute prepared;
        try
        {
            prepared = PrepareAuthorityRoute(
                peer, CaptureRouteView(runtime), address, generation, _authorityStructureRevision,
                activeVesselId, peer.AuthorityFocusRevision);
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException)
        {
            Log?.Invoke($"Could not move {peer.Name} to {world.Galaxy.CurrentSystemId}: {e.Message}");
            peer.Link.Close();
            return;
        }
        var transfer = NetProtocol.Message(EnvironmentTransfer);
        transfer["system"] = world.Galaxy.CurrentSystemId;
        transfer["packetSession"] = address.Session.ToString("N");
        transfer["checkpointDomain"] = address.Domain;
        transfer["checkpointEpoch"] = address.Epoch;
        transfer["checkpointEnvironment"] = address.Environment;
        transfer["packetGeneration"] = generation;
        transfer["active"] = activeVesselId;
        transfer["time"] = world.SimTime;
        transfer["safeZones"] = _session.SafeZones.Encode(world);
        // Zero means no journey return.
        if (journeyReturn != 0) transfer[JourneyReturnField] = journeyReturn;
        // Runs before WatchingPeerId is read, so the spectating field reflects a watch this
        // transfer ended.
        EndWatchOnOwnCraft(peer, activeVesselId);
        if (peer.WatchingPeerId is not null) transfer["spectating"] = peer.WatchingPeerId;
        WriteAuthorityFocus(peer, transfer);
        try
        {
            // The route is validated and activated before the send. Any failure disposes it and
            // closes the link, so the peer is never left on a half-switched route.
            prepared.ValidatePublication();
            prepared.Activate();
            peer.ReplicaResumable = false;
            peer.Link.Send(transfer.ToJsonString());
            // Recorded only after the send succeeded.
            peer.DeliveredSystemId = world.Galaxy.CurrentSystemId;
            peer.EnvironmentSentAt = Now;
        }
        catch (Exception e)
        {
            Log?.Invoke($"Could not move {peer.Name} to {world.Galaxy.CurrentSystemId}: {e.Message}");
            prepared.Dispose();
            peer.Link.Close();
        }
    }

    private VersionedDictionary<string, string> PartOwners => _session.World.PartOwners;

    public Func<double> RealTime { get; set; }

    public string HostName { get; private set; }
}
