using System.Text.Json.Nodes;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Mods;
using GarleZa.Persistence;

namespace GarleZa.Net;

/// <summary>
/// The client end of a shared world. Connects to a host, receives the world they already began,
/// keeps its own vessels flying under this machine's simulation, and from then on exchanges only
/// what happens: a claimed design, a seized throttle, a crash, a science report, a clock figure.
/// </summary>
public sealed partial class SessionClient
{
    /// <summary>
    /// Handles one message from the host.
    /// </summary>
    private void Handle(JsonObject message)
    {
        // The probe sees every message, including relay marks and messages that are later ignored.
        HandleProbe?.Invoke(message);
        // A relay mark reports on the host's own connection; such a message ends here.
        if (message["relay"] is JsonValue relayMark)
        {
            // An unknown kind, or a mark that is not a string, falls to the return below and is
            // still consumed.
            switch (relayMark.TryGetValue(out string? relayKind) ? relayKind : "")
            {
                case "host_away":
                    // Only the first away mark of an outage records its start and clears the
                    // announcement, so repeated marks do not push the start later.
                    if (!HostAway)
                    {
                        _hostAwaySince = RealTime();
                        _hostAwayAnnounced = false;
                    }
                    HostAway = true;
                    Log?.Invoke("The host's connection dropped; the room is waiting for them.");
                    return;

                case "host_back":
                    // The back notice is shown only if the outage had been announced to the player
                    // and the client is joined. Otherwise the host's return is only logged.
                    if (HostAway && _hostAwayAnnounced && State == Phase.Joined)
                    {
                        NotifyLocal(ServerBackNotice);
                        _serverBackAnnouncedAt = RealTime();
                    }
                    HostAway = false;
                    _hostAwayAnnounced = false;
                    Log?.Invoke("The host is back.");
                    return;
            }
            return;
        }
        // These handlers are tried in this order before the type switch, and each one that takes
        // the message ends handling. Community messages are only tried once joined.
        if (HandleAuthorityMessage(message))
            return;
        if (HandleProgramState(message))
            return;
        if (HandleProgramActionResult(message))
            return;
        if (HandleCraftsElsewhere(message))
            return;
        if (State == Phase.Joined && HandleCommunityMessage(message))
            return;
        switch (NetProtocol.TypeOf(message))
        {
            case "room_shared":
                // Before joining, the room code comes from the welcome instead.
                if (State != Phase.Joined)
                    break;
                RoomCode = NetProtocol.OptStr(message, "room");
                break;
            case "welcome":
                // Each host decides these for its own downlink, so they are refreshed with every
                // welcome rather than remembered.
                _link.PeerUnpacks = NetProtocol.Bool(message, "batch", false);
                _link.PeerInflates = NetProtocol.Bool(message, "z", false);
                _link.PeerTakesBinary = NetProtocol.Bool(message, "bin", false);
                if (_link.PeerTakesBinary)
                    AllowBinaryFrames(_link);

                // The rejoin flag decides whether the snapshot is merged into the running session
                // or builds a new one.
                if (_rejoining)
                    MergeWelcome(message);
                else
                    HandleWelcome(message);
                break;
            case "reject":
                Reject(NetProtocol.JoinRejectReason(message));
                break;
            case "identity_challenge":
                AnswerIdentityChallenge(message);
                break;
            case "mod_bundle":
                HandleModBundle(message);
                break;
            case "mod_error":
                Reject($"{NetProtocol.Str(message, "id")}: {Loc.Show(NetProtocol.Str(message, "reason"))}");
                break;
            case "clock":
                // Only a clock carrying a ping is answered; the echoed value is what the round
                // trip is later measured from. While out of sync, the sim-time pair is left out of
                // the reply.
                if (message["ping"] != null)
                {
                    var pong = NetProtocol.Message("pong");
                    pong["ping"] = NetProtocol.Num(message, "ping", 0d);
                    if (!OutOfSync)
                    {
                        pong["hsim"] = NetProtocol.Num(message, "sim", 0d);
                        pong["gsim"] = LocalNext;
                    }
                    SendClockReply(pong);
                }
                // The clock figure is applied whether or not a reply was sent.
                HandleClock(message);
                break;
            case "pong":
                // While the clock exchange runs over a route, only a pong handled from that route
                // counts as a round trip.
                if (_handlingRouted || !ClockExchangeOnRoute)
                    NotePong(NetProtocol.Num(message, "ping", 0d), RealTime());
                break;
            case "cack":
                // The exchange pairs the host's sim time with the figure this client sent in its
                // reply. It is skipped without a session or while out of sync, just as the reply
                // leaves the pair out then.
                if (Session != null && !OutOfSync)
                    _hostClock.ObserveExchange(
                        NetProtocol.Num(message, "hsim", 0d),
                        NetProtocol.Num(message, "gsim", 0d),
                        Session.World.SimTime);
                break;
            case "vessel_operation_result":
                HandleVesselOperationResult(message);
                break;
            case "solid":
                if (Session != null && ReplicaWorld != null)
                    Session.SafeZones.Release(ReplicaWorld, NetProtocol.Str(message, "vessel"));
                break;
            case "cohost":
            {
                string id = NetProtocol.Str(message, "id");
                bool on = NetProtocol.Bool(message, "on", false);
                // A helper does not change who is host, but it does change what the panel shows;
                // a local notice makes the change visible instead of arriving unexplained.
                if (id == PeerId)
                {
                    if (!IsHosting && on != _announcedCoHost)
                        NotifyLocal(on ? Loc.T("You are now a co-host.") : Loc.T("You are no longer a co-host."));
                    _announcedCoHost = on;
                    IsCoHost = on;
                }
                else if (_peers.TryGetValue(id, out var peer)) peer.CoHost = on;
                break;
            }
            case "blowup":
            {
                // The host detonating a craft of this client's is carried out on this machine,
                // and the player is told who did it.
                if (Session is not { } session) break;
                var world = session.World;
                var vessel = world.ById(NetProtocol.Str(message, "vessel"));
                // Only a craft this client owns is detonated; a message about any other craft is
                // ignored.
                if (vessel is null || !IsMine(vessel.Id)) break;
                string by = NetProtocol.Str(message, "by");
                HostDetonation.Detonate(world, vessel);
                NotifyLocal(Loc.F("You were blown up by {0}.", by.Length > 0 ? by : Loc.T("the host")));
                break;
            }
            case "freeze":
            {
                // The host pinning or releasing a craft: the body stays this machine's to
                // simulate, but it is held, and the reason is said rather than left for the
                // player to wonder at a craft that stopped.
                if (Session is not { } session) break;
                var vessel = session.World.ById(NetProtocol.Str(message, "vessel"));
                if (vessel is null) break;
                bool on = NetProtocol.Bool(message, "on", false);
                // The hold is set on any craft, own or not; only the notice is limited to this
                // client's own.
                vessel.FrozenByHost = on;
                // Another player's craft, or a quiet freeze, is applied without a notice.
                if (!IsMine(vessel.Id) || NetProtocol.Bool(message, "quiet", false)) break;
                string by = NetProtocol.Str(message, "by");
                if (by.Length == 0) by = Loc.T("The host");
                NotifyLocal(on
                    ? Loc.F("{0} froze your craft.", by)
                    : Loc.F("{0} released your craft.", by));
                break;
            }
            case "mark":
            {
                if (IsJourney || Session == null) break;
                string markId = NetProtocol.Str(message, "id");
                // A marker carrying this client's own peer id is not added.
                if (markId == PeerId) break;
                Session.AddMarker(markId, NetProtocol.Str(message, "name"),
                    NetProtocol.Str(message, "b"),
                    new Vec2D(NetProtocol.Num(message, "x", 0), NetProtocol.Num(message, "y", 0)));
                break;
            }
            case "notice":
                NotifyLocal(NetProtocol.Str(message, "text"));
                break;
            case "world_items":
                if (Session is null || IsForAnotherSystem(message)) break;
                // Host-driven item changes are applied to the replica; outside a journey the
                // provisional flags shown locally are put back afterwards.
                VesselWire.ApplyWorldItems(ReplicaWorld!, message);
                if (!IsJourney) _localPresentation.RestoreProvisionalFlags(Session.World);
                break;
            case "fx":
                if (IsJourney)
                {
                    if (VesselWire.DecodeFx(message, wasActive: false) is {} journeyEffect)
                        ApplyJourneySourceEffect(journeyEffect);
                    break;
                }
                // Whether the effect concerns one of this client's own flights decides how it is
                // decoded; a loss is only shown for an own flight.
                bool fromMine = IsOwnFlight(NetProtocol.OptStr(message, "id"))
                    || IsOwnFlight(NetProtocol.OptStr(message, "gid"))
                    || IsOwnFlight(NetProtocol.OptStr(message, "fid"));
                if (NetProtocol.OptStr(message, "kind") == "lost")
                {
                    if (fromMine)
                        _pendingEffects.Add(VesselWire.DecodeLost(message, wasActive: true));
                    break;
                }
                if (VesselWire.DecodeFx(message, fromMine) is { } effect)
                    _pendingEffects.Add(effect);
                break;
            case "rock_thrown":
                if (ReplicaWorld is not null)
                    VesselWire.ApplyThrownRock(ReplicaWorld, message);
                break;
            case "motion":
                HandleMotion(message);
                break;
            case "vessel_added":
                NoteCraftOwners(message);
                // Owners are noted first in every case; the structure is acknowledged only when
                // the addition was taken.
                if (HandleVesselAdded(message))
                    AcknowledgeStructure(message);
                break;
            case "art":
                HandleArt(message);
                break;
            case "flag_picture":
                ReceiveFlagPicture(message);
                break;
            case "vessel_removed":
                if (IsForAnotherSystem(message))
                {
                    // A removal in another system does not touch the replica; it is only
                    // acknowledged.
                    if (Session != null)
                        AcknowledgeStructure(message);
                    break;
                }
                // The removal is applied to this client's world, then acknowledged. "into" names
                // the craft the removed one became part of, if any.
                _awaitingArt.Remove(NetProtocol.Str(message, "id"));
                ForgetRemovedHull(NetProtocol.Str(message, "id"), message);
                HandleVesselRemoved(NetProtocol.Str(message, "id"), NetProtocol.OptStr(message, "into"),
                    NetProtocol.Bool(message, "dock", false), NetProtocol.OptStr(message, "deletedBy"));
                if (Session != null)
                    AcknowledgeStructure(message);
                break;
            case "control_prompt":
                HandleControlPrompt(message);
                break;
            case "control_result":
                HandleControlResult(message);
                break;
            case "lease_changed":
                // Owners are noted before the lease, so the lease lands on an up-to-date ownership
                // record.
                NoteCraftOwners(message);
                SetLease(NetProtocol.Str(message, "vessel"), NetProtocol.OptStr(message, "owner"));
                break;
            case "launch_result":
                HandleLaunchResult(message);
                break;
            case EvaDraftResultType:
                HandleEvaDraftResult(message);
                break;
            case "program_log":
                HandleProgramLog(message);
                break;
            case "lease_result":
            {
                string id = NetProtocol.Str(message, "vessel");
                string? refusal = NetProtocol.OptStr(message, "error");
                // The host refused to hand this body over: say so whatever the reason, and name it
                // where the panel can show it.
                if (refusal != null)
                {
                    LastLeaseError = refusal;
                    Log?.Invoke($"Take control refused: {refusal}");
                    NotifyLocal(refusal);
                    break;
                }
                // A confirmed release, or a grant arriving without a session, changes nothing
                // here.
                if (NetProtocol.Bool(message, "released", false) || Session is null)
                    break;
                // The lease is recorded even when the craft is not in the world. It has to be in
                // place before MarkOwnership, which reads it.
                _leases[id] = PeerId;
                if (Session.World.ById(id) is { } taken)
                {
                    MarkOwnership(taken);
                    // The taken craft becomes the active one, and the simulation starts over
                    // from its present state.
                    Session.World.ActiveVesselId = id;
                    Session.Sim.ResetAfterRewind();
                }
                break;
            }
            case "peer_joined":
                // A join replaces any entry already held under this id, so its co-host, away and
                // hosting flags start unset.
                _peers[NetProtocol.Str(message, "id")] = new PeerInfo
                {
                    Id = NetProtocol.Str(message, "id"),
                    Name = NetProtocol.Str(message, "name"),
                    Key = NetProtocol.Str(message, "key"),
                };
                RememberPlayerName(NetProtocol.Str(message, "key"), NetProtocol.Str(message, "name"));
                AddSystemChatLine($"{CleanName(NetProtocol.Str(message, "name"))} joined.");
                break;
            case "peer_left":
                _peers.Remove(NetProtocol.Str(message, "id"));
                AddSystemChatLine($"{CleanName(NetProtocol.Str(message, "name"))} left.");
                break;
            case "peer_renamed":
            {
                string id = NetProtocol.Str(message, "id");
                string name = NetProtocol.Str(message, "name");
                // The id "host" renames the host rather than a peer entry.
                if (id == "host") HostName = name;
                else if (id == PeerId) PlayerName = name;
                else if (_peers.TryGetValue(id, out var peer)) peer.Name = name;
                break;
            }
            case "player_positions":
                PlayerGalacticPosition.Decode(message, _playerPositions);
                PlayerPositionsRevision++;
                break;
            case "spectate_state":
                Session?.ApplySpectateAcrossSystems(NetProtocol.OptStr(message, "target"));
                break;
            case "craft_owners":
                HandleCraftOwners(message);
                break;
            case "craft_lock":
                HandleCraftLockChanged(message);
                break;
            case "comm_closed":
                HandleCommClosedChanged(message);
                break;
            case "rules":
                // The last rules are always kept. Without a session they are also held as pending,
                // and the sandbox toggles wait until a session exists.
                _lastRules = message;
                // Rules arrive in the join snapshot and again whenever the host changes them
                // for a running game, and a client has to apply them both before and after
                // that snapshot is installed - so remember them rather than rely on ordering.
                if (Session != null) ApplyRules(message, Session.World.SharedRules);
                else _pendingRules = message;
                // The sandbox toggles aim this machine's own world, so they apply here as well
                // as reaching it through a snapshot.
                if (Session != null) ApplyCheats(message, Session.World);
                if (_journeySourceWorld != null)
                {
                    ApplyRules(message, _journeySourceWorld.SharedRules);
                    ApplyCheats(message, _journeySourceWorld);
                }
                break;
            case "bye":
                // A world the host closed may come back: wait for it when reconnecting is
                // possible, otherwise end the session.
                if (NetProtocol.OptStr(message, "reason") == "closed" && CanReconnect)
                {
                    string queued = HostClosedNotice(HostDedicated, HostName);
                    BeginReconnect(queued);
                    _worldClosedWhileAway = true;
                    _reconnectHeadline = HostDedicated
                        ? Loc.T("The server closed the world.")
                        : Loc.T("The host closed the world.");
                    ReconnectStatus = queued;
                }
                else
                {
                    State = Phase.Disconnected;
                    _link.Close();
                }
                break;
        }
    }

    /// <summary>
    /// Takes the host's welcome: records who this client is in the session, reads the host's
    /// world and fetches the mods it needs before the world is built.
    /// </summary>
    private void HandleWelcome(JsonObject message)
    {
        // A welcome is ignored while a session exists or one is already pending.
        if (Session != null || _pendingWelcome != null)
            return;
        PeerId = NetProtocol.Str(message, "peer");
        OwnerKey = NetProtocol.Str(message, "ownerKey");
        IsCoHost = NetProtocol.Bool(message, "cohost", false);
        // The announced flag starts false even when the welcome makes this client a co-host, so a
        // later co-host message saying on still produces a notice.
        _announcedCoHost = false;
        IsHosting = NetProtocol.Bool(message, "hosting", false);
        HostName = NetProtocol.Str(message, "host");
        HostKey = NetProtocol.OptStr(message, "hostKey");
        HostDedicated = NetProtocol.Bool(message, "dedicated", false);
        // When the welcome carries no room code, any code already known is kept.
        RoomCode = NetProtocol.OptStr(message, "room") ?? RoomCode;
        Savegame save;
        try
        {
            // A snapshot that cannot be decoded is rejected before anything is stored as pending.
            save = SavegameCodec.Decode(NetProtocol.WelcomeSave(message));
        }
        catch (Exception ex)
        {
            Reject(Loc.F("The host's world could not be read: {0}", ex.Message));
            return;
        }
        // The welcome and the save are held until the last missing mod arrives, so FinishWelcome
        // can build from them then.
        _pendingWelcome = message;
        _pendingSave = save;

        foreach (var required in save.RequiredMods)
            if (!HasMod(required)) _missingMods.Enqueue(required);
        if (_missingMods.Count == 0)
        {
            FinishWelcome();
            return;
        }

        // A world that needs content this machine lacks is completed from the host rather than
        // refused: the missing mods are downloaded one after another.
        JoinStatus = Loc.P(_missingMods.Count, "Downloading {0} mod from the host...", "Downloading {0} mods from the host...");
        _joinTimeline?.Enter(JoinTimeline.Stage.Mods, RealTime());
        RequestNextMod();
    }

    private bool HasMod(WorldModReference reference)
    {
        try
        {
            // Any failure to resolve counts as the mod being absent, so it is downloaded.
            ModStore.Resolve(reference, Library);
            return true;
        }
        catch (Exception) { return false; }
    }

    private void RequestNextMod()
    {
        if (_missingMods.Count == 0)
        {
            FinishWelcome();
            return;
        }
        // Mods are fetched one at a time. The next one is requested only after the current one has
        // been imported.
        _downloading = _missingMods.Dequeue();
        _downloadBuffer = new MemoryStream();
        _downloadNextChunk = 0;
        JoinStatus = Loc.F("Downloading {0} {1} from the host...", _downloading.Id, _downloading.Version);
        var request = NetProtocol.Message("mod_request");
        request["id"] = _downloading.Id;
        request["version"] = _downloading.Version;
        request["hash"] = _downloading.ContentHash;
        SendAuthorityMessage(request, Transport.PacketLane.Control);
    }

    private void HandleModBundle(JsonObject message)
    {
        var requested = _downloading;
        if (requested is null || _downloadBuffer is null) return;
        // Chunks whose id or hash differ from the current request are dropped without rejecting
        // the join.
        if (NetProtocol.Str(message, "id") != requested.Id || NetProtocol.Str(message, "hash") != requested.ContentHash)
            return;   // a stale chunk from an abandoned download

        int index = NetProtocol.Int(message, "i", -1);
        int count = NetProtocol.Int(message, "n", 0);
        int total = NetProtocol.Int(message, "total", 0);
        // Chunks must arrive strictly in order from 0, and every chunk must announce a positive
        // count and a positive total no larger than the fixed cap. With a count of 3, chunks 0, 1
        // and 2 are accepted, and the third one triggers the unpack below.
        if (index != _downloadNextChunk || count <= 0 || total <= 0 || total > 268_435_456L)
        {
            Reject(Loc.F("The host sent {0} out of order.", requested.Id));
            return;
        }
        byte[] piece;
        try { piece = Convert.FromBase64String(NetProtocol.Str(message, "data")); }
        catch (FormatException)
        {
            Reject(Loc.F("The host sent {0} in an unreadable form.", requested.Id));
            return;
        }
        // This holds the buffer to the announced total. With a total of 1000 and 900 bytes held, a
        // 200-byte piece is refused and nothing is written.
        if (_downloadBuffer.Length + piece.Length > total)
        {
            Reject(Loc.F("The host sent more of {0} than announced.", requested.Id));
            return;
        }
        _downloadBuffer.Write(piece, 0, piece.Length);
        _downloadNextChunk++;
        JoinStatus = Loc.F("Downloading {0} {1}: {2}/{3}", requested.Id, requested.Version, _downloadNextChunk, count);
        if (_downloadNextChunk < count) return;

        try
        {
            // A failure to unpack or import rejects the whole join, and the mods still queued are
            // never requested.
            var bundle = ModPack.Unpack(_downloadBuffer.ToArray());
            ModStore.Import(requested, bundle);
        }
        catch (Exception ex)
        {
            Reject(Loc.F("{0} from the host could not be installed: {1}", requested.Id, ex.Message));
            return;
        }
        // The current download is cleared before the next request, so RequestNextMod either starts
        // the next mod or, once the queue is empty, finishes the welcome.
        ModsDownloaded++;
        _downloading = null;
        _downloadBuffer = null;
        RequestNextMod();
    }

    /// <summary>
    /// Takes a welcome on rejoining: refreshes who is who and hands the host's present world to
    /// the authority checkpoint, keeping the session that is already running.
    /// </summary>
    private void MergeWelcome(JsonObject message)
    {
        // The rejoin flag is cleared before anything can fail. Without a running session, the
        // welcome is taken as a fresh join.
        _rejoining = false;
        if (Session == null)
        {
            HandleWelcome(message);
            return;
        }
        Savegame save;
        // The snapshot is decoded before any identity field changes, so an unreadable one leaves
        // them as they were.
        try { save = SavegameCodec.Decode(NetProtocol.WelcomeSave(message)); }
        catch (Exception ex)
        {
            Reject(Loc.F("The host's world could not be read: {0}", ex.Message));
            return;
        }

        PeerId = NetProtocol.Str(message, "peer");
        OwnerKey = NetProtocol.Str(message, "ownerKey");
        IsCoHost = NetProtocol.Bool(message, "cohost", false);
        IsHosting = NetProtocol.Bool(message, "hosting", false);
        HostName = NetProtocol.Str(message, "host");
        HostKey = NetProtocol.OptStr(message, "hostKey");
        HostDedicated = NetProtocol.Bool(message, "dedicated", false);
        RoomCode = NetProtocol.OptStr(message, "room") ?? RoomCode;

        // Leases and the roster are replaced outright, not merged with what was known. Lease
        // entries whose value is not a string are skipped.
        _leases.Clear();
        if (message["leases"] is JsonObject leases)
            foreach (var entry in leases)
            { string pid = entry.Key; if (entry.Value is JsonValue v && v.TryGetValue(out string? vid)) _leases[pid] = vid; }
        _peers.Clear();
        if (message["peers"] is JsonArray roster)
            foreach (var e in roster)
                if (e is JsonObject o)
                {
                    string pid = NetProtocol.Str(o, "id");
                    _peers[pid] = new PeerInfo
                    {
                        Id = pid, Name = NetProtocol.Str(o, "name"),
                        CoHost = NetProtocol.Bool(o, "cohost", false),
                        Hosting = NetProtocol.Bool(o, "hosting", false),
                        Key = NetProtocol.Str(o, "key"),
                    };
                    RememberPlayerName(NetProtocol.Str(o, "key"), NetProtocol.Str(o, "name"));
                }
        // Bumping the revision after clearing makes anything that watches player positions notice
        // that they are now empty.
        _playerPositions.Clear();
        PlayerPositionsRevision++;

        _template = save;
        var session = Session;
        // An own launch site already chosen is kept; one is only looked up when none is set.
        session.OwnLaunchSite ??= KnownSite(message, Session.World);
        // The host clock restarts from the snapshot's sim figure, falling back to the local sim
        // time.
        _lastHostSimTime = NetProtocol.Num(message, "sim", Session.World.SimTime);
        _lastHostClockReal = RealTime();
        HostAway = false;
        _hostAwayAnnounced = false;
        ReconnectStatus = Loc.T("Installing the host's physical state...");
        // Back to connecting until the host's world has been installed.
        State = Phase.Connecting;
        _resyncing = true;
        MergeChatHistory(message["chat"] as JsonArray);
        BeginAuthorityCheckpoint(message, save);
    }

    private void Reject(string reason)
    {
        // A repeated rejection does not log again, because the state is compared before it is set
        // to Rejected below.
        EndJoinAttempt(reason);
        if (State != Phase.Rejected)
            Log?.Invoke("Left the session: " + reason);
        _resyncing = false;
        DisposeAuthorityCheckpoint();
        _rtcRouteSetup?.Dispose();
        _rtcRouteSetup = null;
        CancelReconnectAttempt();
        _rejoining = false;
        State = Phase.Rejected;
        RejectReason = reason;
        JoinStatus = reason;
        ClearPendingWelcome();
        _link.Close();
    }

    // When set, a welcome does not build the world at once; the caller advances the build
    // stage by stage instead.
    public bool DeferWorldBuild { get; init; }

    /// <summary>Starts building the host's world, which is the slow part of a join.</summary>
    private void FinishWelcome()
    {
        if (_pendingWelcome == null || _pendingSave == null)
            return;
        JoinStatus = Loc.T("Building the world...");
        _joinTimeline?.Enter(JoinTimeline.Stage.Building, RealTime());
        _welcomeBuild = WelcomeBuild.ShowStatus;
        // Unless deferred, the whole build runs here before returning.
        if (!DeferWorldBuild)
            AdvanceWelcomeBuild(block: true);
    }

    /// <summary>Runs one stage of building the welcomed world.</summary>
    private bool AdvanceWelcomeBuild(bool block = false)
    {
        switch (_welcomeBuild)
        {
            case WelcomeBuild.ShowStatus:
            {
                var save = _pendingSave;
                if (_pendingWelcome is null || save is null)
                {
                    _welcomeBuild = WelcomeBuild.None;
                    break;
                }
                // The world's content is made active before its universe is prepared.
                try
                {
                    if (WorldContent.IsActive(save))
                        WorldContent.EnsureActive(save);
                    else
                        WorldContent.Activate(WorldContent.Resolve(save.RequiredMods, Library, ModStore));
                }
                catch (Exception ex)
                {
                    _welcomeBuild = WelcomeBuild.None;
                    Reject(Loc.F("The host's world could not be loaded: {0}", ex.Message));
                    return true;
                }
                if (!block) WelcomeOverlay().PrepareUniverseInBackground();
                _welcomeBuild = WelcomeBuild.AwaitUniverse;
                // The jump carries on into the next stage within the same call. A blocking build
                // therefore prepares the universe right here, and a non-blocking one checks it
                // once before returning.
                goto case WelcomeBuild.AwaitUniverse;
            }
            case WelcomeBuild.AwaitUniverse:
            {
                // A blocking build prepares the universe here; otherwise this stage is polled
                // until the background preparation is done.
                var overlay = WelcomeOverlay();
                try
                {
                    if (block) overlay.PrepareUniverse();
                }
                catch (Exception ex)
                {
                    FailWelcomeBuild(ex);
                    return true;
                }
                if (overlay.UniverseError is { } failure)
                {
                    FailWelcomeBuild(failure);
                    return true;
                }
                // The return value is true while the universe is still pending or after a failure.
                // It is false once the build has completed with the session still live, or when
                // there was nothing to build.
                if (!overlay.UniverseReady) return true;
                _welcomeBuild = WelcomeBuild.None;
                CompleteWelcome();
                return State is Phase.Rejected or Phase.Disconnected;
            }
        }
        return false;
    }

    private void FailWelcomeBuild(Exception error)
    {
        _welcomeBuild = WelcomeBuild.None;
        // A failure from the background preparation can arrive wrapped in an AggregateException;
        // its inner exception gives the message shown to the player.
        var cause = error is AggregateException { InnerException: { } shared } ? shared : error;
        Reject(Loc.F("The host's world could not be built: its generated universe failed ({0}).", cause.Message));
    }

    private void ClearPendingWelcome()
    {
        _pendingWelcome = null;
        _pendingSave = null;
        _welcomeBuild = WelcomeBuild.None;
    }

    private void CompleteWelcome()
    {
        // The pending pair is cleared before the build, so a failed load leaves nothing for a
        // later call to resume.
        var message = _pendingWelcome;
        var save = _pendingSave;
        _pendingWelcome = null;
        _pendingSave = null;
        if (message is null || save is null)
            return;

        _template = save;
        WorldState world;
        try { WorldContent.EnsureActive(save); world = SavegameAdapter.FromSavegame(save); }
        catch (Exception ex)
        {
            Reject(Loc.F("The host's world could not be loaded: {0}", ex.Message));
            return;
        }
        world.SimTime = NetProtocol.Num(message, "sim", world.SimTime);

        if (message["leases"] is JsonObject leases)
            foreach (var entry in leases)
                if (entry.Value is JsonValue v && v.TryGetValue(out string? id)) _leases[entry.Key] = id;
        if (message["peers"] is JsonArray roster)
            foreach (var entry in roster)
                if (entry is JsonObject o)
                {
                    string pid = NetProtocol.Str(o, "id");
                    _peers[pid] = new PeerInfo
                    {
                        Id = pid,
                        Name = NetProtocol.Str(o, "name"),
                        CoHost = NetProtocol.Bool(o, "cohost", false),
                        Hosting = NetProtocol.Bool(o, "hosting", false),
                        Key = NetProtocol.Str(o, "key"),
                    };
                    RememberPlayerName(NetProtocol.Str(o, "key"), NetProtocol.Str(o, "name"));
                }
        // Ownership is marked only after the leases are loaded, because MarkOwnership reads each
        // craft's lease owner from them.
        foreach (var vessel in world.Vessels)
            MarkOwnership(vessel);

        // New vessel ids are salted with this peer's id, and the first controllable craft of
        // this client's own becomes the active one.
        world.VesselIdSalt = PeerId ?? "";
        // This loop relies on the Remote flags set just above. If no own controllable craft
        // exists, the save's active craft is kept.
        foreach (var vessel in world.Vessels)
            if (!vessel.Remote && VesselKindPolicy.IsControllable(vessel))
            {
                world.ActiveVesselId = vessel.Id;
                break;
            }

        var session = new GameSession(world, save.GravityModel ?? default)
        { StartBodyId = save.StartBodyId, StartStructureId = save.StartStructureId };
        session.OwnLaunchSite = KnownSite(message, world);
        session.AttachClient(this);
        Session = session;
        // The host's snapshot carries the chat it already holds, so a client that joins late
        // still reads the host's log rather than starting blank.
        ApplyChatHistory(message["chat"] as JsonArray, ChatWorldKey(message));
        // The safe zones are restored before the authority checkpoint begins.
        session.SafeZones.Restore(world, message["safeZones"] as JsonObject);
        BeginAuthorityCheckpoint(message, save);
    }

    private void MarkOwnership(Vessel vessel)
    {
        // A bubble-local craft only has its lease owner refreshed; its other flags are left as
        // they were.
        if (IsBubbleLocal(vessel))
        {
            vessel.LeaseOwnerId = _leases.TryGetValue(vessel.Id, out string? bubbleOwner) ? bubbleOwner : null;
            return;
        }
        // A craft counts as this client's only if it is its own and, while out of sync, also sits
        // in its own bubble. A craft that is not its own loses its autopilot.
        bool own = IsMine(vessel.Id) && (!OutOfSync || InOwnBubble(vessel.Id));
        vessel.Remote = !own;
        vessel.LeaseOwnerId = _leases.TryGetValue(vessel.Id, out string? owner) ? owner : null;
        if (!own)
            vessel.Autopilot = null;
        vessel.HazardPoint = null;
        vessel.Ghost = false;
        vessel.ClearingAfterSync = false;
        // Motion tracking is created once per craft and kept on later calls.
        if (!_remote.ContainsKey(vessel.Id))
            _remote[vessel.Id] = new RemoteMotion();
    }

    private void NotePong(double sentAt, double now)
    {
        // A reply stamped later than now is clamped to a zero round trip rather than a negative
        // one.
        double rtt = Math.Max(0d, now - sentAt);
        // Jitter is a running mean of how far each round trip differs from the previous one, with
        // a gain of one sixteenth. With a last sample of 0.100 s, a new one of 0.140 s and a
        // jitter of 0, the jitter becomes 0.040 / 16 = 0.0025 s. The first sample only seeds the
        // comparison.
        if (!double.IsNaN(_lastRttSample))
            _rttJitter += (Math.Abs(rtt - _lastRttSample) - _rttJitter) / 16d;
        _lastRttSample = rtt;
        // The recent samples form a ring: the write index wraps at the array length, and the count
        // stops growing once the ring is full.
        _recentRtt[_recentRttNext] = rtt;
        _recentRttNext = (_recentRttNext + 1) % _recentRtt.Length;
        _recentRttCount = Math.Min(_recentRttCount + 1, _recentRtt.Length);
        // The first sample is taken as the estimate outright, so the smoothing below never starts
        // from zero.
        if (!_hasRtt)
        {
            _rttSeconds = rtt;
            _hasRtt = true;
            return;
        }
        _rttSeconds += (rtt - _rttSeconds) * StaleClockSeconds;
    }

    private void RefreshRoster(JsonObject message)
    {
        // Without a peer list the roster is left as it was. Empty ids and "host" are skipped, and
        // this client's own entry updates only its own flags.
        if (message["peers"] is not JsonArray roster)
            return;
        _rosterIds.Clear();
        foreach (var entry in roster)
        {
            if (entry is not JsonObject o)
                continue;
            string id = NetProtocol.Str(o, "id");
            if (id.Length == 0 || id == "host")
                continue;
            if (id == PeerId)
            {
                IsCoHost = NetProtocol.Bool(o, "cohost", false);
                IsHosting = NetProtocol.Bool(o, "hosting", false);
                continue;
            }
            _rosterIds.Add(id);
            if (!_peers.TryGetValue(id, out var peer))
                _peers[id] = peer = new PeerInfo { Id = id };
            peer.Name = NetProtocol.Str(o, "name");
            string? key = NetProtocol.OptStr(o, "key");
            // An empty or missing key keeps the key already known for the peer.
            if (key != null && key.Length > 0)
                peer.Key = key;
            RememberPlayerName(peer.Key, peer.Name);
            peer.CoHost = NetProtocol.Bool(o, "cohost", false);
            peer.Away = NetProtocol.Bool(o, "away", false);
            peer.Hosting = NetProtocol.Bool(o, "hosting", false);
        }
        _departedPeers.Clear();
        // Departed ids are gathered first and removed in a second loop, because removing from a
        // Dictionary while enumerating its Keys throws. Any known peer missing from this roster is
        // dropped, so a roster that lists nobody empties the table.
        foreach (string known in _peers.Keys)
            if (!_rosterIds.Contains(known))
                _departedPeers.Add(known);
        foreach (string departed in _departedPeers)
            _peers.Remove(departed);
    }
}
