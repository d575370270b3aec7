/*
 * Routes each incoming peer message to its handler and runs the host side of the join handshake.
 * HandleCore first offers a message to several specialised handlers and then switches on its type,
 * and most types are ignored until the peer has joined. A join runs through HandleHello, which
 * checks versions and records capabilities, then ContinueHello, which runs the refusal checks,
 * restores the returning player's craft and sends the welcome; FinishPeerJoin then marks the peer
 * joined and sends per-vessel lease state, rules and notices. RejectPeer either drops a peer or
 * discards it, depending on whether it has joined or holds leases.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using GarleZa.Core;
using GarleZa.Core.Codec;
using GarleZa.Core.Sim;
using GarleZa.Net.Transport;
using GarleZa.Persistence;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    /// <summary>
    /// Order matters here: MessageProbe sees every message, and each earlier handler that returns
    /// true consumes the message so it never reaches the switch. Community messages are considered
    /// only for joined peers.
    /// </summary>
    private void HandleCore(Peer peer, JsonObject message)
    {
        MessageProbe?.Invoke(peer, message);
        if (HandleProgramAction(peer, message)) return;
        if (HandleCraftsElsewhereMessage(peer, message)) return;
        if (HandleAuthorityMessage(peer, message)) return;
        if (peer.Joined && HandleCommunityMessage(peer, message)) return;
        // Types without a case are ignored. Only hello, identity_proof, mod_request, ping, pong
        // and bye are handled before a peer has joined; the other cases first check peer.Joined.
        switch (NetProtocol.TypeOf(message)!)
        {
            case "hello":
                HandleHello(peer, message);
                break;
            case "identity_proof":
                HandleIdentityProof(peer, message);
                break;
            case "flag_picture":
                if (peer.Joined) HandleFlagPicture(peer, message);
                break;
            case "art_request":
                if (peer.Joined) HandleArtRequest(peer, message);
                break;
            case "launch":
                if (peer.Joined) HandleLaunch(peer, message);
                break;
            case "eva_draft":
                if (peer.Joined) HandleEvaDraft(peer, message);
                break;
            case "vessel_operation":
                if (peer.Joined) HandleVesselOperation(peer, message);
                break;
            case "teleport":
                if (peer.Joined) HandleTeleport(peer, message);
                break;
            // Spectate is a constant string rather than a literal, but it routes the same way as
            // the other cases.
            case Spectate:
                if (peer.Joined) HandleSpectate(peer, message);
                break;
            case "lease":
                if (peer.Joined) HandleLease(peer, message);
                break;
            case "control_request":
                if (peer.Joined) HandleControlRequest(peer, message);
                break;
            case "control_answer":
                if (peer.Joined) HandleControlAnswer(peer, message);
                break;
            case "mod_request":
                HandleModRequest(peer, message);
                break;
            case "rename":
                if (peer.Joined) HandleRename(peer, message);
                break;
            case "vessel_appearance":
                if (peer.Joined)
                {
                    var appearedVessel = NetProtocol.Str(message, "id");
                    // A refused appearance change is reported only to the sender, and nothing is
                    // applied.
                    if (VesselAppearanceRefusal(peer.Id, appearedVessel) is { } appearanceRefusal)
                    {
                        Notify(peer, appearanceRefusal);
                        break;
                    }
                    // The icon is kept only if it is an integer defined in VesselMapIcon; an
                    // undefined value such as 999, or a non-integer, becomes null. The color is
                    // kept only if it reads as a uint, so a negative or fractional value also
                    // becomes null.
                    VesselMapIcon? icon = message["icon"] is JsonValue iconValue &&
                        iconValue.TryGetValue(out int code) && Enum.IsDefined(typeof(VesselMapIcon), code)
                        ? (VesselMapIcon)code : null;
                    uint? color = message["color"] is JsonValue colorValue &&
                        colorValue.TryGetValue(out uint rgb) ? rgb : null;
                    SetVesselAppearance(appearedVessel,
                        NetProtocol.Str(message, "name"), icon, color);
                }
                break;
            case "solid":
                // Only the current lease holder of the vessel may release its safe-zone
                // protection; requests from anyone else are ignored.
                if (!peer.Joined) break;
                string solid = NetProtocol.Str(message, "vessel");
                if (LeaseOwner(solid) != peer.Id) break;
                // The release uses the world of the vessel's own authority runtime, and falls back
                // to the session's main world when no runtime is found for it.
                WorldState solidWorld = AuthorityRuntimeForVessel(solid)?.Encounter.State ?? _session.World;
                bool wasShielded = _session.SafeZones.IsOptedOut(solid);
                _session.SafeZones.Release(solidWorld, solid);
                // The IsOptedOut state is read before Release. If the vessel was already opted
                // out, no warning is sent; otherwise a "solid" warning naming the vessel is
                // broadcast.
                if (wasShielded) break;
                JsonObject releaseWarning = NetProtocol.Message("solid");
                releaseWarning["vessel"] = solid;
                Broadcast(releaseWarning, peer);
                break;
            case "admin":
                if (!peer.Joined) break;
                HandleAdmin(peer, message);
                break;
            case "cheats":
                if (!peer.Joined) break;
                HandleCheatsRequest(peer, message);
                break;
            case "colony_sharing":
                if (!peer.Joined) break;
                HandleColonySharingRequest(peer, message);
                break;
            case "craft_lock":
                if (!peer.Joined) break;
                HandleCraftLock(peer, message);
                break;
            case "comm_closed":
                if (!peer.Joined) break;
                HandleCommClosed(peer, message);
                break;
            case "mark":
                if (!peer.Joined) break;
                HandleMark(peer, message);
                break;
            case "ping":
                // Join timing is recorded only once the welcome has been sent and only when the
                // ping carries a timing field.
                if (message["timing"] != null && peer.WelcomeSent) NoteJoinTiming(peer, message);
                JsonObject pong = NetProtocol.Message("pong");
                pong["ping"] = NetProtocol.Num(message, "ping");
                SendClockReply(peer, pong);
                break;
            case "pong":
                // Round-trip time is noted here unless this is not a routed message and
                // ClockExchangeOnRoute accounts for it.
                bool clockAccounted = !_handlingRouted && ClockExchangeOnRoute(peer);
                if (!clockAccounted) NotePong(peer, NetProtocol.Num(message, "ping"), RealTime());
                // The echoed ping time is shifted by _restartTimeOffset into host time.
                // DownstreamHeardAt only moves forward and never past Now: with ping 100, offset 5
                // and Now 106, pongTime is 105 and replaces a stored 104; a pongTime of 107 would
                // be ignored.
                double pongTime = NetProtocol.Num(message, "ping") + _restartTimeOffset;
                if (pongTime <= Now && pongTime > peer.DownstreamHeardAt) peer.DownstreamHeardAt = pongTime;
                // The clock exchange runs only when both gsim and hsim are present. The host sim
                // time comes from the peer's authority world, and the cack reply echoes gsim
                // alongside that host time.
                if (message["gsim"] != null && message["hsim"] != null)
                {
                    double hostClock = AuthorityWorldForPeer(peer.Id).SimTime;
                    peer.Clock.ObserveExchange(NetProtocol.Num(message, "gsim"),
                        NetProtocol.Num(message, "hsim"), hostClock);

                    JsonObject ack = NetProtocol.Message("cack");
                    ack["gsim"] = NetProtocol.Num(message, "gsim");
                    ack["hsim"] = hostClock;
                    SendClockReply(peer, ack);
                }
                break;
            case "bye":
                Drop(peer, "left");
                break;
        }
    }

    /// <summary>
    /// HelloReceived is set before any validation, so a second hello is ignored even when the first
    /// one leads to a rejection. A missing protocol or schema reads as -1 and therefore fails the
    /// exact match against 83 or 101. Compression and binary are negotiated only after both
    /// versions pass, and binary is enabled only if the link itself carries binary. A blank name
    /// after cleaning falls back to the peer id. A resume key is kept only if it is exactly 64
    /// characters long, and is otherwise cleared. When BeginIdentity returns false, ContinueHello
    /// is not called here.
    /// </summary>
    private void HandleHello(Peer peer, JsonObject message)
    {
        if (peer.Joined || peer.HelloReceived) return;
        peer.HelloReceived = true;
        NoteHelloForSummary(peer, message, Now);
        int protocol = NetProtocol.Int(message, "protocol", -1);
        int schema = NetProtocol.Int(message, "schema", -1);
        peer.KeepsBinding = NetProtocol.Bool(message, "keepsBinding");
        if (peer.Link is BatchingLink onRoute)
            onRoute.PeerUnpacks = NetProtocol.Bool(message, "batch");
        peer.MotionBundles = NetProtocol.Bool(message, MotionBundleCapability);
        if (protocol != 83)
        {
            RejectPeer(peer, "protocol", NetProtocol.JoinVersionMismatchReason("protocol",
                83, protocol));
            return;
        }
        if (schema != 101)
        {
            RejectPeer(peer, "schema", NetProtocol.JoinVersionMismatchReason("schema",
                101, schema));
            return;
        }
        if (peer.Link is BatchingLink negotiating)
        {
            negotiating.PeerInflates = NetProtocol.Bool(message, "z");
            negotiating.PeerTakesBinary = NetProtocol.Bool(message, "bin") && negotiating.CarriesBinary;
        }
        string name = PlayerNames.Clean(NetProtocol.Str(message, "name"));
        if (name.Length == 0) name = peer.Id;
        peer.Name = name;
        NotePreviousJoin(peer, message);
        string resume = NetProtocol.OptStr(message, "resume");
        peer.ResumeKey = (resume is { Length: 64 }) ? resume : null;
        if (BeginIdentity(peer, message)) ContinueHello(peer);
    }

    /// <summary>
    /// The refusal checks run in this order: ban, the hosting player's own identity, then capturing
    /// the save sources. A capture that throws InvalidOperationException rejects the join with
    /// authority_unavailable instead of failing the host. The receive limit is raised to 16 * 1024
    /// * 1024 = 16,777,216 bytes before the welcome exchange.
    /// </summary>
    private void ContinueHello(Peer peer)
    {
        string requestedName = peer.Name;
        peer.Link.LimitReceive(16 * 1024 * 1024);
        if (IsBannedJoin(peer))
        {
            RejectPeer(peer, BannedCode, Loc.Wire("You are banned from this world."));
            return;
        }

        if (IsHostingPlayersIdentity(peer))
        {
            Log?.Invoke(peer.Name + " proved the hosting player's own identity from another game: refused");
            RejectPeer(peer, HostingElsewhereCode, HostingElsewhereReason);
            return;
        }

        try { CaptureAuthoritySaveSources(); }
        catch (InvalidOperationException error)
        {
            Log?.Invoke("Join deferred: " + error.Message);
            RejectPeer(peer, "authority_unavailable",
                Loc.Wire("The server cannot safely synchronize this world right now."));
            return;
        }
        // Joined stays false through the whole welcome; FinishPeerJoin is the step that sets it.
        peer.Joined = false;
        WorldState snapshot = _session.World;
        AdoptKeyIdentity(peer);
        AdoptReturningPeers(peer);
        peer.Name = UniqueJoinName(peer.Name, peer);
        // requestedName was captured before UniqueJoinName ran, so this flag records whether the
        // name had to be numbered. FinishPeerJoin later sends the corrected name when it is set.
        peer.NameNumberedAtJoin = peer.Name != requestedName;
        RestoreCoHost(peer);
        if (Rules.EveryoneCoHost) peer.CoHost = true;
        // RemembersCraft is worked out before ReclaimCraftFor changes the active vessel, so it
        // reflects what the player had when they arrived.
        peer.RemembersCraft = peer.ActiveVesselId != null || _lastFlownByKey.ContainsKey(PlayerKey(peer.Id));
        try { ActivateArchivedSystemForReturningPeer(peer); }
        catch (InvalidOperationException error)
        {
            Log?.Invoke("Join deferred: " + error.Message);
            RejectPeer(peer, "authority_unavailable",
                Loc.Wire("The server cannot safely resume your stellar system right now."));
            return;
        }

        ReclaimCraftFor(peer);
        // A last-flown vessel is retaken only when nobody holds its lease, takeover is allowed, it
        // still exists and is controllable, and every takeover check passes. The parts are then
        // tagged, the lease is granted and lease_changed is broadcast.
        if (peer.ActiveVesselId == null
            && _lastFlownByKey.TryGetValue(PlayerKey(peer.Id), out string lastFlown))
        {
            if (LeaseOwner(lastFlown) == null && AllowTakeover)
            {
                Vessel stray = AuthorityRuntimeForVessel(lastFlown)?.Encounter.State.ById(lastFlown);
                if (stray != null
                    && VesselKindPolicy.IsControllable(stray)
                    && CanTakeOver(lastFlown, peer.Id, out _) && MayRetakeLastFlown(stray, peer.Id))
                {
                    TagParts(stray, peer.Id, false);
                    GrantLease(stray, peer.Id);
                    JsonObject noticeOut = NetProtocol.Message("lease_changed");
                    noticeOut["vessel"] = lastFlown;
                    noticeOut["owner"] = peer.Id;
                    Broadcast(noticeOut, peer);
                }
            }
            // Without the lease, the player can still resume that vessel as a rider, but only if
            // it is local, controllable and carries them.
            if (LeaseOwner(lastFlown) == peer.Id) peer.ActiveVesselId = lastFlown;
            else if (peer.ActiveVesselId == null)
            {
                Vessel aboard = AuthorityRuntimeForVessel(lastFlown)?.Encounter.State.ById(lastFlown);
                if (aboard != null && !aboard.Remote && VesselKindPolicy.IsControllable(aboard)
                    && CarriesReturningPlayer(aboard, peer))
                    peer.ActiveVesselId = lastFlown;
            }
        }
        // A held, unsuspended journey moves the peer's authority domain to the journey's source
        // system, or to the root runtime if that system is unknown. This has to happen before the
        // snapshot below so that the welcome describes the right world.
        if (_heldJourneys.TryGetValue(JourneyOwnerKey(peer), out ServerJourney heldJourney)
            && !heldJourney.Suspended)
            _authorityPeerDomains[peer.Id] =
                _authoritySystems.GetValueOrDefault(heldJourney.SourceSystemId) ?? _rootAuthorityRuntime;

        // The snapshot is re-read here because the peer's authority domain may have changed since
        // the first assignment.
        snapshot = AuthorityWorldForPeer(peer.Id);
        Savegame save = BuildWelcomeSave(snapshot);
        JsonObject welcome = NetProtocol.Message("welcome");
        // batch and z are always advertised, while bin only echoes the binary mode agreed in
        // HandleHello.
        welcome["batch"] = true;
        welcome["z"] = true;
        welcome["bin"] = peer.Link is BatchingLink welcomeLink && welcomeLink.PeerTakesBinary;
        welcome[JourneysCapability] = true;
        welcome["journeyRecoveryPending"] = _heldJourneys.TryGetValue(JourneyOwnerKey(peer), out ServerJourney pendingJourney) && !pendingJourney.Suspended;
        welcome[SpectateCapability] = true;
        welcome["structureRevision"] = _authorityStructureRevision;
        welcome["pilotActive"] = peer.ActiveVesselId;
        welcome["focus"] = peer.AuthorityFocusRevision;
        welcome["pilotTargetBody"] = peer.AuthorityNavigation.TargetBodyId;
        welcome["pilotTargetVessel"] = peer.AuthorityNavigation.TargetVesselId;
        using (HostProfile.Measure("Join.Checkpoint")) PrepareAuthorityCheckpoint(peer, welcome);
        welcome["safeZones"] = _session.SafeZones.Encode(snapshot);
        if (RtcInputFactory != null) ConfigureNativePacketRoute(peer, welcome);
        welcome["peer"] = peer.Id;
        welcome["ownerKey"] = PlayerKey(peer.Id);
        welcome["cohost"] = peer.CoHost;
        welcome["hosting"] = IsLocalOwner(peer);
        welcome[HostPeerId] = HostName;
        welcome["dedicated"] = Dedicated;
        if (RoomCode != null) welcome["room"] = RoomCode;
        welcome["sim"] = snapshot.SimTime;
        welcome["idx"] = _session.Sim.TimeWarp.CommandedIndex;
        welcome["savez"] = PackWelcomeSave(save);
        if (_session.PlayerLaunchSites.TryGetValue(PlayerKey(peer.Id), out TeleportDestination site))
            welcome["launchSite"] = NetProtocol.LaunchSiteNode(site);
        JsonObject leases = new();
        // The welcome carries every lease in the session, not only those in the peer's own world.
        foreach ((string vesselId, string owner) in _leases) leases[vesselId] = owner;
        welcome["leases"] = leases;
        JsonArray peers = new();
        // The peer list leaves out the joining peer and anyone who has not finished joining.
        foreach (Peer other in _peers)
            if (other.Joined && other != peer)
            {
                JsonObject joinedPeer = new()
                {
                    ["id"] = other.Id, ["name"] = other.Name, ["cohost"] = other.CoHost,
                    ["key"] = PlayerKey(other.Id),
                };
                if (IsLocalOwner(other)) joinedPeer["hosting"] = true;
                AotJson.Add(peers, joinedPeer);
            }
        welcome["peers"] = peers;
        if (!Dedicated) welcome["hostKey"] = HostKey;
        JsonArray chat = ChatHistoryLines();
        if (chat != null) welcome["chat"] = chat;
        // Art state is reset before the welcome goes out. WelcomeSent is set only after the send,
        // which turns on join timing in the ping case.
        peer.Art.Reset();
        string welcomeJson = welcome.ToJsonString();
        peer.Link.Send(welcomeJson);
        peer.WelcomeSent = true;
        NoteWelcomeSent(peer, welcomeJson.Length);
        Log?.Invoke(peer.Name + " is synchronizing physical state as " + peer.Id);
    }

    internal static string ReturnedWithCraftElsewhereNotice => Loc.Wire("Your craft is in another star system. Open VESSELS in the pause menu and choose FLY, or launch one from the builder.");

    /// <summary>
    /// The one-shot flag is cleared before the checks, so this notice is tried at most once even
    /// when the checks fail. It fires only when the player's active vessel exists, is local, is
    /// piloted by someone else and carries the player aboard.
    /// </summary>
    private void TellReturningRider(Peer peer)
    {
        if (!peer.TellRiderOnFirstBinding) return;
        peer.TellRiderOnFirstBinding = false;
        string riding = peer.ActiveVesselId;
        if (riding == null || LeaseOwner(riding) is not { } pilotId || pilotId == peer.Id)
            return;
        Vessel ship = AuthorityRuntimeForVessel(riding)?.Encounter.State.ById(riding);
        if (ship == null || ship.Remote || !RidesAboard(ship, peer.Id)) return;
        string shipName = ship.Name == ship.Id ? "the craft you were on" : ship.Name;
        Notify(peer, Loc.Wire("{0} flies {1} now. You ride along.", NameOf(pilotId), shipName));
        TellPilotRiderIsBack(peer);
    }

    /// <summary>
    /// The pilot is told only when they are joined and are still flying the vessel the rider is on.
    /// A craft whose name equals its id is called "your craft".
    /// </summary>
    private void TellPilotRiderIsBack(Peer rider)
    {
        string riding = rider.ActiveVesselId;
        if (riding == null || LeaseOwner(riding) is not { } pilotId || pilotId == rider.Id)
            return;
        Vessel ship = AuthorityRuntimeForVessel(riding)?.Encounter.State.ById(riding);
        if (ship == null) return;
        Peer pilot = PeerById(pilotId);
        if (pilot != null && pilot.Joined && pilot.ActiveVesselId == riding)
            Notify(pilot, Loc.Wire("{0} is back aboard {1} as a passenger.",
                rider.Name, ship.Name == ship.Id ? Loc.Wire("your craft") : ship.Name));
    }

    /// <summary>
    /// The guard makes this run at most once, and only for a peer still in _peers. A peer removed
    /// by RejectPeer is never marked joined.
    /// </summary>
    private void FinishPeerJoin(Peer peer)
    {
        if (peer.Joined || !_peers.Contains(peer)) return;
        peer.Joined = true;
        RetryReclaimsAwaitingPartners(peer);

        WorldState snapshot = AuthorityWorldForPeer(peer.Id);
        // Every vessel in the peer's authority world gets a lease_changed message, and vessels
        // with no lease are sent with a null owner.
        foreach (Vessel vessel in snapshot.Vessels)
        {
            JsonObject has = NetProtocol.Message("lease_changed");
            has["vessel"] = vessel.Id;
            has["owner"] = LeaseOwner(vessel.Id);
            AttachOwners(has, vessel, true);
            SendPeerMessage(peer, has, PacketLane.Control);
        }
        RenameColonySharing(PlayerKey(peer.Id), peer.Name, peer);
        SendPeerMessage(peer, RulesMessage(), PacketLane.Control);
        RememberOwnerName(peer);
        if (peer.CoHost) SendPeerMessage(peer, CoHostMessage(peer), PacketLane.Control);
        if (_syncedWhileAway.Remove(PlayerKey(peer.Id)))
            Notify(peer, Loc.Wire("Your connection dropped while you were out of sync, so your craft was synced."));
        TellCrewAwayOnJourney(peer);
        if (IsLocalOwner(peer))
            _hostingPlayerKey = PlayerKey(peer.Id);
        NotifyIdentityOutcome(peer);
        // A peer with no active vessel, no craft in this system, no bubble and no held journey is
        // told either that its craft is elsewhere or that nothing is left. A remembered rider who
        // has no pilot name to report gets its notice deferred to TellReturningRider on first
        // binding.
        if (peer.ActiveVesselId == null && !HasCraftInCurrentSystem(peer.Id)
            && !InBubble(peer.Id) && !_heldJourneys.ContainsKey(JourneyOwnerKey(peer)))
        {
            if (CollectCraftsElsewhere(peer).Count > 0)
                Notify(peer, ReturnedWithCraftElsewhereNotice);
            else if (peer.RemembersCraft)
                Notify(peer, NothingLeftNotice);
        }
        else if (_mergedWhileAway.Contains(PlayerKey(peer.Id)))
        {
            TellMergedWhileAway(peer);
        }
        else
        {
            if (peer.RemembersCraft && RiddenPilotName(peer) is { } pilotName)
            {
                Notify(peer, RejoinedAboardNotice(pilotName));
                TellPilotRiderIsBack(peer);
            }
            else
                peer.TellRiderOnFirstBinding = true;
        }
        // The merged-while-away mark is cleared whatever branch ran above, so it is reported at
        // most once.
        _mergedWhileAway.Remove(PlayerKey(peer.Id));

        if (peer.NameNumberedAtJoin)
        {
            JsonObject corrected = NetProtocol.Message("peer_renamed");
            corrected["id"] = peer.Id;
            corrected["name"] = peer.Name;
            SendPeerMessage(peer, corrected, PacketLane.Control);
        }

        JsonObject existing = NetProtocol.Message("peer_joined");
        existing["id"] = peer.Id;
        existing["name"] = peer.Name;
        existing["key"] = PlayerKey(peer.Id);
        Broadcast(existing, peer);
        if (peer.CoHost) Broadcast(CoHostMessage(peer), peer);
        AddSystemChatLine(peer.Name + " joined.");

        peer.JoinedAt = Now;
        // Only the first 12 characters of the identity id appear in the log.
        Log?.Invoke($"{peer.Name} joined as {peer.Id} via {peer.Link.Label}, protocol {83}" +
                    $"{(peer.IdentityId is { Length: > 0 } identity ? ", identity " + (identity.Length > 12 ? identity[..12] : identity) : "")}" +
                    $"{(IsLocalOwner(peer) ? ", hosting" : peer.CoHost ? ", co-host" : "")}{JoinDurations(peer)}");
        // Held journeys are resumed or published last, after the peer is joined and everyone has
        // been told of the join.
        TryResumeHeldJourney(peer);
        PublishSuspendedJourney(peer);
    }

    /// <summary>
    /// The wire form of the reason is sent to the client, while Loc.Show gives the form used in the
    /// local failure log. Version rejects also carry the host's expected protocol (83) or schema
    /// (101). A peer that is joined or holds leases goes through Drop; any other peer only has its
    /// checkpoint disposed, its link closed and its entry removed from _peers.
    /// </summary>
    private void RejectPeer(Peer peer, string code, string reason)
    {
        LogJoinFailure(peer, Loc.Show(reason), code);
        JsonObject reject = NetProtocol.Message("reject");
        reject["code"] = code;
        reject["reason"] = reason;
        if (code == "protocol") reject["protocol"] = 83;
        if (code == "schema") reject["schema"] = 101;
        peer.Link.Send(reject.ToJsonString());
        Log?.Invoke($"Refused {(peer.Name.Length > 0 ? peer.Name : "a player")} ({peer.Id} via {peer.Link.Label}, {code}): {reason}");
        if (peer.Joined || peer.Leases.Count > 0) Drop(peer, "was disconnected (" + code + ")");
        else
        {
            DisposeAuthorityCheckpoint(peer);
            peer.Link.Close();
            _peers.Remove(peer);
        }
    }

    /// <summary>
    /// Counts leased vessels that still resolve in their authority world and are not astronauts;
    /// unresolved ids are skipped. For example, leases on a ship, an EVA astronaut and a missing id
    /// give 1.
    /// </summary>
    private int HeldCraftCount(Peer peer)
    {
        int held = 0;
        foreach (string id in peer.Leases)
        {
            Vessel vessel = AuthorityRuntimeForVessel(id)?.Encounter.State.ById(id);
            if (vessel != null && vessel.Kind != VesselKind.Astronaut) held++;
        }
        return held;
    }

    /// <summary>
    /// All five conditions must hold. Probes never retire, and neither do craft whose lease,
    /// provenance owner or parts point to another player, or that carry other players' crew.
    /// </summary>
    private bool RetiresOnLaunch(Peer peer, Vessel replaced)
    {
        return !VesselKindPolicy.IsProbe(replaced)
               && LeaseOwner(replaced.Id) == peer.Id
               && OtherPlayersCrewAboard(replaced, peer.Id) == null
               && OwnerByProvenance(replaced, peer.Id) == peer.Id
               && !HasPartsOfAnotherKey(replaced, PlayerKey(peer.Id));
    }

    internal static string LaunchSupersededRefusal => Loc.Wire("Launch canceled: you asked to go somewhere else first.");
}
