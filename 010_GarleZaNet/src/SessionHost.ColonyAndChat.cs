/*
 * Handles several host-side services that share the session's peers and world: per-body colony
 * resource sharing, chat, a ring-buffered server log, bans and a shared rocket library. A sharing
 * change goes through SetPlayerColonySharing, which applies it, broadcasts the rules and queues a
 * delayed notice keyed by owner and body. TickColonySharing must run periodically so that 2-second
 * throttle stamps expire, owed peer replies go out and settled notices reach players on the same
 * body. Log lines enter a 300-slot ring that followers read by sequence number, and rocket edits
 * rebroadcast a per-peer list because ownership and delete rights differ per peer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Colony;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
using GarleZa.Persistence;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    /// <summary>
    /// Builds a one-line summary of how many entries each world table holds, using the invariant
    /// culture so the digits format the same on every machine. Vessels without a blueprint add 0 to
    /// the part total, and the two "largest" figures are the biggest single set among the collected
    /// rock cells and among the contact exclusions.
    /// </summary>
    internal static string DescribeWorldTables(WorldState world)
    {
        int tracedParts = 0;
        for (int i = 0; i < world.Vessels.Count; i++)
            tracedParts += world.Vessels[i].Blueprint?.Parts.Count ?? 0;
        int largestRockBody = 0;
        foreach (HashSet<long> removed in world.CollectedRockCells.Values)
            largestRockBody = Math.Max(largestRockBody, removed.Count);
        int largestContact = 0;
        foreach (HashSet<string> partContact in world.VesselContactPartExclusions.Values)
            largestContact = Math.Max(largestContact, partContact.Count);
        return string.Create(CultureInfo.InvariantCulture,
            $"vessels {world.Vessels.Count} (parts {tracedParts}), part owners {world.PartOwners.Count}, crew owners {world.CrewOwners.Count}, player names {world.PlayerNames.Count}, dock suppressions {world.DockSuppressionUntil.Count}, collision suppressions {world.VesselCollisionSuppressionUntil.Count}, contact exclusions {world.VesselContactPartExclusions.Count} (largest {largestContact}), pass-through pairs {world.VesselPassThroughPairs.Count}, ropes {world.RopePairs.Count}, flags {world.PlantedFlags.Count}, dropped rocks {world.DroppedRocks.Count}, thrown rocks {world.ThrownRocks.Count}, collected rock bodies {world.CollectedRockCells.Count} (largest {largestRockBody}), landed crew {world.LandedBodyIdsByCrewId.Count}, incidents {world.Incidents.Entries.Count}, missions {world.MissionStates.Count}");
    }

    /// <summary>
    /// Returns the action stamped with the requester's player key when the refuel may go ahead, or
    /// null after queuing a refusal event. A target other than the pilot's own vessel is refused if
    /// another peer leases it, or, when nobody leases it, if a non-host requests it while it is
    /// piloted. A remote craft is refused as a private timeline. A non-host without takeover
    /// allowed is refused if the craft carries another player's parts.
    /// </summary>
    private PilotAction? AuthorizeColonyRefuel(
        string id,
        PilotAuthorityBinding binding,
        AuthorityDomainRuntime runtime,
        PilotAction action)
    {
        string target = action.TargetId;
        bool refusedByCoordinator = false;
        if (target != binding.Pilot.VesselId)
        {
            // A lease held by the requester itself does not count against it.
            string? otherLease = LeaseOwner(target);
            refusedByCoordinator = otherLease != null
                ? otherLease != id
                : id != HostPeerId && IsPiloted(target, out _);
        }

        Vessel? craft = runtime.Encounter.State.ById(target);
        // Every refusal reports OtherPlayersCraft except the remote-craft case.
        var refusal = ColonyRefuelRefusal.OtherPlayersCraft;
        if (!refusedByCoordinator && craft is { Remote: true })
        {
            refusedByCoordinator = true;
            refusal = ColonyRefuelRefusal.PrivateTimeline;
        }
        if (!refusedByCoordinator && id != HostPeerId && !AllowTakeover
            && craft is not null && HasPartsOfAnotherPlayer(craft, PlayerKey(id)))
            refusedByCoordinator = true;
        if (!refusedByCoordinator)
        {
            return action with { SubjectId = PlayerKey(id) };
        }

        // The event goes to the domain's state between frames and names the pilot's own vessel,
        // not the target; WasActive is true only for the host.
        _betweenFrameEffects.Add((runtime.Encounter.State, new ColonyRefuelRefusedEvent
        {
            VesselId = binding.Pilot.VesselId,
            Refusal = refusal,
            WasActive = id == HostPeerId
        }));
        return null;
    }

    internal static string JourneyColonySharingLockedNotice => Loc.Wire(
        "Your colony settings stay as they were while you fly between stars. Change them after you sync.");
    /// <summary>
    /// The count in this notice is the fixed argument 32, not a value read from the sharing
    /// records.
    /// </summary>
    internal static string ColonySharingFullNotice => Loc.Wire(
        "You keep {0} worlds private already. Share one of them again first.", 32);
    internal static string ColonySharingTooSoonNotice => Loc.Wire(
        "Wait a moment before switching Share resources again.");

    internal static string ColonySharingNotice(string name, string body, bool share) => share
        ? Loc.Wire("{0} shares resources on {1} again.", name, body)
        : Loc.Wire("{0} stopped sharing resources on {1}.", name, body);

    internal static string ColonySharingLogLine(string name, string body, bool share) => share
        ? "Colony: " + name + " shares resources on " + body + " again"
        : "Colony: " + name + " stopped sharing resources on " + body;

    public bool SharesColony(string bodyId) => _session.World.ColonySharing.Shares(HostKey, bodyId);
    /// <summary>
    /// Host path: any refusal or throttle text comes back as a host notification.
    /// </summary>
    public void SetColonySharing(string bodyId, bool share)
    {
        string? rejection = SetPlayerColonySharing(HostPeerId, bodyId, share);
        if (rejection is not null) NotifyHost(rejection);
    }
    /// <summary>
    /// Returns null both on success and on silent no-ops (a peer that has not joined, an invalid
    /// id, a body already in the requested state, or a body no domain simulates). It returns text
    /// only for a refusal or a throttle.
    /// </summary>
    public string? SetPlayerColonySharing(string peerId, string bodyId, bool share)
    {
        WorldState world = _session.World;
        Peer? remote = peerId == HostPeerId ? null : PeerById(peerId);
        if (peerId != HostPeerId && remote is not { Joined: true }) return null;
        string owner = PlayerKey(peerId);
        if (!ColonySharing.ValidId(bodyId) || world.ColonySharing.Shares(owner, bodyId) == share) return null;
        CelestialBody? body = SimulatedBody(bodyId);
        if (body is null) return null;
        ColonySharingRefusal refusal = world.ColonySharing.Refusal(owner, bodyId, share);
        // Every refusal other than None maps to the same "full" notice.
        if (refusal != ColonySharingRefusal.None) return ColonySharingFullNotice;
        // The throttle is checked after the refusal, so a refused request does not stamp the time.
        // Example: a change at Now=10 blocks a second one at 11.5 but allows one at 12.
        if (_colonySharingChangedAt.TryGetValue(owner, out double changedAt) && Now - changedAt < 2)
            return ColonySharingTooSoonNotice;
        _colonySharingChangedAt[owner] = Now;
        string name = NameOf(peerId);
        world.ColonySharing = world.ColonySharing.With(owner, bodyId, share, name);
        BroadcastRules();
        Log?.Invoke(ColonySharingLogLine(name, body.DisplayName, share));
        // A pending notice for the same owner and body keeps its original Before and only pushes
        // Due to Now+8. Example: sharing off at t=0 (Before true, due 8), then on again at t=3
        // (due 11). At t=11 the state equals Before, so nothing is announced.
        _sharingNotices[(owner, bodyId)] = _sharingNotices.TryGetValue((owner, bodyId), out PendingSharingNotice pending)
            ? pending with { Name = name, PeerId = peerId, Due = Now + 8 }
            : new PendingSharingNotice(peerId, name, !share, Now + 8);
        return null;
    }
    internal int RetainedColonySharingEntries => _colonySharingChangedAt.Count + _sharingNotices.Count;
    /// <summary>
    /// The order matters only for freshness: expired stamps go first, then owed replies, then
    /// notices whose delay has passed.
    /// </summary>
    private void TickColonySharing()
    {
        ForgetPastColonySharingChanges();
        if (_colonySharingRepliesOwed) SendOwedColonySharingReplies();
        AnnounceSettledColonySharing();
    }
    /// <summary>
    /// Expired owners are collected into a reused list and removed afterwards, because removing
    /// from the dictionary while enumerating it would throw.
    /// </summary>
    private void ForgetPastColonySharingChanges()
    {
        if (_colonySharingChangedAt.Count == 0) return;
        _colonySharingExpired.Clear();
        foreach ((string owner, double changedAt) in _colonySharingChangedAt)
            if (Now - changedAt >= 2) _colonySharingExpired.Add(owner);
        for (int i = 0; i < _colonySharingExpired.Count; i++)
            _colonySharingChangedAt.Remove(_colonySharingExpired[i]);
    }
    /// <summary>
    /// The sharing state is read when the notice falls due, not when the change was made. The
    /// player who made the change is excluded from the announcement.
    /// </summary>
    private void AnnounceSettledColonySharing()
    {
        if (_sharingNotices.Count == 0) return;
        _sharingNoticesDue.Clear();
        foreach ((var key, PendingSharingNotice notice) in _sharingNotices)
            if (Now >= notice.Due) _sharingNoticesDue.Add(key);
        foreach ((string owner, string bodyId) in _sharingNoticesDue)
        {
            PendingSharingNotice notice = _sharingNotices[(owner, bodyId)];
            _sharingNotices.Remove((owner, bodyId));
            bool after = _session.World.ColonySharing.Shares(owner, bodyId);
            if (after == notice.Before) continue;
            CelestialBody? body = SimulatedBody(bodyId);
            if (body is not null)
                TellPlayersOn(body, ColonySharingNotice(notice.Name, body.DisplayName, after), notice.PeerId);
        }
    }
    /// <summary>
    /// Looks in the main world's solar system first, then in each authority domain's in order, and
    /// returns the first match.
    /// </summary>
    private CelestialBody? SimulatedBody(string bodyId)
    {
        CelestialBody? body = _session.World.SolarSystem.TryById(bodyId);
        if (body is not null) return body;
        for (int i = 0; i < _authorityDomains!.Count; i++)
        {
            body = _authorityDomains[i].Encounter.State.SolarSystem.TryById(bodyId);
            if (body is not null) return body;
        }
        return null;
    }
    /// <summary>
    /// Reaches every joined peer whose craft is at the body. The host also hears when the server is
    /// not dedicated, the host is not the excluded party and its active vessel is there.
    /// </summary>
    private void TellPlayersOn(CelestialBody body, string text, string? except)
    {
        for (int i = 0; i < _peers.Count; i++)
        {
            Peer peer = _peers[i];
            if (peer.Joined && peer.Id != except && IsAt(CraftOfPlayer(peer.Id), body)) Notify(peer, text);
        }
        if (!Dedicated && except != HostPeerId && IsAt(_session.World.ActiveVesselId, body)) NotifyHost(text);
    }
    /// <summary>
    /// Reads the vessel from its authority domain's state when it belongs to one, otherwise from
    /// the main world. A craft in interstellar flight never counts, even if its primary body
    /// matches.
    /// </summary>
    private bool IsAt(string? vesselId, CelestialBody body)
    {
        if (vesselId is null) return false;
        AuthorityDomainRuntime? runtime = AuthorityRuntimeForVessel(vesselId);
        WorldState world = runtime?.Encounter.State ?? _session.World;
        Vessel? craft = world.ById(vesselId);
        return craft is not null && craft.PrimaryBody.Id == body.Id && !world.Galaxy.IsInterstellar(vesselId);
    }
    /// <summary>
    /// Malformed requests, with no body string or a share value that is not a boolean, are dropped
    /// without a reply.
    /// </summary>
    private void HandleColonySharingRequest(Peer peer, JsonObject message)
    {
        if (NetProtocol.OptStr(message, "body") is not string bodyId
            || message["share"] is not JsonValue { } shareValue
            || !shareValue.TryGetValue(out bool share)) return;
        string? refusal = SetPlayerColonySharing(peer.Id, bodyId, share);
        // No reply is sent when the change succeeded, since BroadcastRules already told everyone.
        // Otherwise the peer gets the refusal text and the current rules so its toggle resyncs.
        if (refusal is null && _session.World.ColonySharing.Shares(PlayerKey(peer.Id), bodyId) == share) return;
        // Replies are limited to one per peer every 2 seconds. An early one is marked owed and
        // later sent by the tick as the rules alone, without the refusal text.
        if (Now - peer.ColonySharingRepliedAt < 2)
        {
            peer.ColonySharingReplyOwed = true;
            _colonySharingRepliesOwed = true;
            return;
        }
        peer.ColonySharingRepliedAt = Now;
        peer.ColonySharingReplyOwed = false;
        if (refusal is not null) Notify(peer, refusal);
        SendPeerMessage(peer, RulesMessage(), PacketLane.Control);
    }
    /// <summary>
    /// The global owed flag stays set only while some peer is still inside its 2-second window. A
    /// peer that left has its flag cleared without a send.
    /// </summary>
    private void SendOwedColonySharingReplies()
    {
        bool remaining = false;
        for (int i = 0; i < _peers.Count; i++)
        {
            Peer peer = _peers[i];
            if (!peer.ColonySharingReplyOwed) continue;
            if (Now - peer.ColonySharingRepliedAt < 2) { remaining = true; continue; }
            peer.ColonySharingReplyOwed = false;
            peer.ColonySharingRepliedAt = Now;
            if (peer.Joined) SendPeerMessage(peer, RulesMessage(), PacketLane.Control);
        }
        _colonySharingRepliesOwed = remaining;
    }
    /// <summary>
    /// Moves sharing records from one player key to another. The throttle state moves first even
    /// when the records do not change. A change is detected by Moved returning a new instance.
    /// </summary>
    private bool MoveColonySharing(string from, string to)
    {
        WorldState world = _session.World;
        MoveColonySharingThrottle(from, to);
        ColonySharing moved = world.ColonySharing.Moved(from, to);
        if (ReferenceEquals(moved, world.ColonySharing)) return false;
        world.ColonySharing = moved;
        BroadcastRules();
        return true;
    }
    private void MoveColonySharingThrottle(string from, string to)
    {
        // Pending notices under the old key are re-keyed after collecting them, since the
        // dictionary cannot change during key enumeration. A notice already under the new key for
        // the same body is overwritten.
        if (_colonySharingChangedAt.Remove(from, out double changedAt)) _colonySharingChangedAt[to] = changedAt;
        if (_sharingNotices.Count == 0) return;
        _sharingNoticesDue.Clear();
        foreach ((string, string) pending in _sharingNotices.Keys)
            if (pending.Item1 == from) _sharingNoticesDue.Add(pending);
        foreach ((string key, string body) in _sharingNoticesDue)
        {
            PendingSharingNotice notice = _sharingNotices[(key, body)];
            _sharingNotices.Remove((key, body));
            _sharingNotices[(to, body)] = notice;
        }
        _sharingNoticesDue.Clear();
    }
    private void RenameColonySharing(string key, string name, Peer? except = null)
    {
        WorldState world = _session.World;
        // Renamed returning the same instance means nothing changed, so domains and peers are left
        // alone. Otherwise the domains get the rules before the broadcast, which skips the given
        // peer.
        ColonySharing renamed = world.ColonySharing.Renamed(key, name);
        if (ReferenceEquals(renamed, world.ColonySharing)) return;
        world.ColonySharing = renamed;
        ApplyRulesToDomains();
        Broadcast(RulesMessage(), except);
    }

    public string? NameOfKey(string key)
    {
        // A dedicated server has no host player, so the host key has no name there. Empty peer
        // names also yield null.
        if (key == HostKey) return Dedicated ? null : HostName;
        Peer? other = PeerByKey(key);
        return other is not null && other.Name is { Length: > 0 } n ? n : null;
    }

    /// <summary>Who keeps what from the others.</summary>
    public IEnumerable<string> PrivateColonyLines()
    {
        // The displayed owner prefers a connected peer's name, then the stored name, then the raw
        // key. A body no domain simulates is shown by its id.
        foreach ((string owner, string name, IReadOnlyList<string> worlds) in _session.World.ColonySharing.Records())
        {
            string[] names = new string[worlds.Count];
            for (int world = 0; world < worlds.Count; world++) names[world] = SimulatedBody(worlds[world])?.DisplayName ?? worlds[world];
            string who = PeerByKey(owner)?.Name ?? (name.Length > 0 ? name : owner);
            yield return who + " keeps resources private on " + string.Join(", ", names);
        }
    }
    /// <summary>
    /// Stockpiles and recovered craft follow the player through every one of the domains.
    /// Returns whether anything actually changed.
    /// </summary>
    private bool MoveColonyStockOwner(string from, string to)
    {
        // Uses |= rather than || so every move runs. Domains sharing the main world's state are
        // skipped so stocks and craft are not moved twice.
        bool changed = _session.World.ColonyStocks.MoveOwner(from, to);
        changed |= _session.World.MoveRecoveredCraftOwner(from, to);
        for (int i = 0; i < _authorityDomains!.Count; i++)
        {
            WorldState other = _authorityDomains[i].Encounter.State;
            if (!ReferenceEquals(other, _session.World))
            {
                changed |= other.ColonyStocks.MoveOwner(from, to);
                changed |= other.MoveRecoveredCraftOwner(from, to);
            }
        }
        return changed;
    }

    public string? SendChat(string text)
    {
        // The host's own messages are cleaned but pass no flood throttle. The cleaned text is
        // returned, or null if nothing is left.
        string body = ChatText.Clean(text);
        if (body.Length == 0) return null;
        PublishChat(HostPeerId, HostName, body, ChatKind.Player);
        return body;
    }

    /// <summary>Record one message under the next chat sequence and put it on the channel. Player
    /// messages already passed flood control at their edge.</summary>
    private void PublishChat(string fromId, string fromName, string text, ChatKind kind)
    {
        double now = RealTime!();
        // Pre-increment makes the first sequence 1. The log is pruned before the add so expired
        // entries never sit in front of the new one.
        var entry = new ChatEntry(++_chatSeq, fromId, fromName, text, now, kind);
        ChatLog log = _session.Chat;
        log.Prune(now);
        log.Add(entry);
        Broadcast(ChatMessage(entry));
    }

    /// <summary>A line the server pronounces about itself rather than something a player said.</summary>
    private void AddSystemChatLine(string text)
    {
        double now = RealTime!();
        _session.Chat.Prune(now);
        // System lines take sequence 0 and are only recorded, not broadcast, so clients see them
        // through the history sent on connect.
        _session.Chat.Add(new ChatEntry(0, HostPeerId, "", text, now, ChatKind.System));
    }

    private static JsonObject ChatMessage(ChatEntry entry)
    {
        JsonObject o = NetProtocol.Message("chat");
        WriteChatEntry(o, entry);
        return o;
    }

    /// <summary>
    /// The sys flag is written only for system lines, and the entry's time is not sent.
    /// </summary>
    private static void WriteChatEntry(JsonObject o, ChatEntry entry)
    {
        o["seq"] = entry.Seq;
        o["id"] = entry.FromId;
        o["name"] = entry.FromName;
        o["text"] = entry.Text;
        if (entry.Kind == ChatKind.System) o["sys"] = true;
    }

    private void HandleChat(Peer peer, JsonObject message)
    {
        string text = ChatText.Clean(NetProtocol.Str(message, "text"));
        if (text.Length == 0) return;
        double now = RealTime!();
        // While a peer is over the limit, the "too quickly" notice goes out at most once every 10
        // seconds, not once per dropped message.
        if (!peer.ChatThrottle.Allow(now))
        {
            if (now - peer.LastChatRefusalAt >= 10)
            {
                peer.LastChatRefusalAt = now;
                Notify(peer, Loc.Wire("You are sending messages too quickly."));
            }
            return;
        }
        PublishChat(peer.Id, peer.Name, text, ChatKind.Player);
    }

    /// <summary>Everything still inside its lifetime, for a client that just connected to join the
    /// conversation already in progress. Oldest first, as the client's own log would have had it.</summary>
    private JsonArray? ChatHistoryLines()
    {
        ChatLog log = _session.Chat;
        // Pruning first keeps expired lines out of the history. Null means there is nothing to
        // send.
        log.Prune(RealTime!());
        if (log.Count == 0) return null;
        JsonArray lines = new();
        foreach (ChatEntry entry in log.Snapshot())
        {
            var line = new JsonObject();
            WriteChatEntry(line, entry);
            AotJson.Add(lines, line);
        }
        return lines;
    }

    public long ServerLogSeq => _logSeq;
    /// <summary>
    /// The ring keeps a UTC time prefix and is cut to ServerLogLineMax. The sink and diagnostics
    /// get the bare line, untrimmed. Sequence 301 lands in slot 1, overwriting sequence 1.
    /// </summary>
    private void RecordAndForwardLog(string line)
    {
        string recorded = $"{DateTime.UtcNow:HH:mm:ss} {line}";
        if (recorded.Length > ServerLogLineMax)
            recorded = recorded[..ServerLogLineMax];
        _logRing[_logSeq % 300] = recorded;
        _logSeq++;
        _logSink?.Invoke(line);
        Diagnostics?.Line("log", line);
    }

    internal NetDiagnostics? Diagnostics { get; set; }

    /// <summary>Lines older than the ring holds are gone; a client following from as far back as
    /// that is restarted from the oldest one still there.</summary>
    public List<string> ServerLogSince(long afterSeq, int max = 300)
    {
        long first = Math.Max(afterSeq, Math.Max(0, _logSeq - 300));
        first = Math.Max(first, _logSeq - max);
        var lines = new List<string>((int)Math.Max(0, _logSeq - first));
        for (long seq = first; seq < _logSeq; seq++) lines.Add(_logRing[seq % 300]);
        return lines;
    }

    private void SetFollowsLog(Peer peer, bool on)
    {
        // Turning following on sends a reset with the backlog, then marks everything up to now as
        // sent.
        peer.FollowsLog = on;
        if (!on) return;
        JsonObject opened = NetProtocol.Message("server_log");
        opened["reset"] = true;
        opened["lines"] = LogLines(ServerLogSince(0, ServerLogBacklog));
        SendPeerMessage(peer, opened, PacketLane.Control);
        peer.LogSentSeq = _logSeq;
    }

    /// <summary>Throttled, because a game that has stalled puts out a line a frame for seconds on
    /// end and one packet per frame is a client doing nothing but reading the log.</summary>
    private void FlushLogFollowers()
    {
        double now = RealTime!();
        if (now - _lastLogFlush < 0.5) return;
        _lastLogFlush = now;
        for (int i = 0; i < _peers.Count; i++)
        {
            Peer peer = _peers[i];
            if (!peer.Joined || !peer.FollowsLog || !peer.CoHost || peer.LogSentSeq >= _logSeq) continue;
            JsonObject line = NetProtocol.Message("server_log");
            if (_logSeq - peer.LogSentSeq > 60) line["skipped"] = _logSeq - peer.LogSentSeq - 60;
            line["lines"] = LogLines(ServerLogSince(peer.LogSentSeq, 60));
            SendPeerMessage(peer, line, PacketLane.Control);
            peer.LogSentSeq = _logSeq;
        }
    }

    private static JsonArray LogLines(List<string> lines)
    {
        var array = new JsonArray();
        foreach (string line in lines) AotJson.Add(array, line);
        return array;
    }

    // Bans
    public List<BanRow> BanRows()
    {
        var rows = new List<BanRow>(Bans.Entries.Count);
        foreach (MultiplayerBans.Entry entry in Bans.Entries)
            rows.Add(new BanRow(BanKey(entry), entry.Name, entry.BannedAtUtc));
        return rows;
    }

    /// <summary>
    /// The key is the first 16 hex characters (8 bytes) of SHA-256 over the identity, name and ban
    /// time joined by newlines, in lower case. Entries with identical fields share a key.
    /// </summary>
    public static string BanKey(MultiplayerBans.Entry entry)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{entry.IdentityId}\n{entry.Name}\n{entry.BannedAtUtc}")))[..16].ToLowerInvariant();

    /// <summary>
    /// Removes only the first entry whose key matches and returns before enumerating further.
    /// Returns the unbanned name, or null if no key matches.
    /// </summary>
    public string? Unban(string key)
    {
        foreach (MultiplayerBans.Entry entry in Bans.Entries)
        {
            if (BanKey(entry) != key) continue;
            Bans.Remove(entry);
            BansChanged?.Invoke();
            Log?.Invoke(entry.Name + " is no longer banned");
            return entry.Name;
        }
        return null;
    }

    private void SendBanList(Peer peer)
    {
        var array = new JsonArray();
        foreach (BanRow row in BanRows()) AotJson.Add(array, new JsonObject { ["key"] = row.Key, ["name"] = row.Name, ["since"] = row.SinceUtc });
        var msg = NetProtocol.Message("ban_list");
        msg["bans"] = array;
        SendPeerMessage(peer, msg, PacketLane.Control);
    }

    private void SendBanListToManagers()
    {
        // Ban lists are pushed only on dedicated servers, and only to joined co-hosts.
        if (!Dedicated) return;
        for (int i = 0; i < _peers.Count; i++)
        {
            Peer peer = _peers[i];
            if (peer is { Joined: true, CoHost: true }) SendBanList(peer);
        }
    }

    public SessionRocketLibrary? Rockets { get; set; }

    /// <summary>
    /// A player may delete rows they own. The host and co-hosts may delete any row. With no library
    /// the list is empty.
    /// </summary>
    public List<SharedRocket> RocketsFor(string peerId)
    {
        var rows = new List<SharedRocket>();
        SessionRocketLibrary? store = Rockets;
        if (store is null) return rows;
        string key = PlayerKey(peerId);
        bool manager = peerId == HostPeerId || IsCoHost(peerId);
        foreach (SessionRocketLibrary.Entry entry in store.Entries)
        {
            bool mine = entry.OwnerKey == key;
            rows.Add(new SharedRocket(entry.Id, entry.Name, entry.OwnerName, entry.Version, entry.UpdatedUtc,
                entry.PartCount, mine, mine || manager));
        }
        return rows;
    }

    public int RocketsRevision { get; private set; }

    /// <summary>
    /// Each joined peer gets its own list, because the mine and delete flags depend on who asks.
    /// </summary>
    private void BroadcastRocketLists()
    {
        RocketsRevision++;
        for (int i = 0; i < _peers.Count; i++)
            if (_peers[i].Joined) SendRocketList(_peers[i]);
    }

    private void SendRocketList(Peer peer)
    {
        var message = NetProtocol.Message("rockets");
        // Peers learn whether a library exists at all; without one the rows are empty.
        message["available"] = Rockets is not null;
        var rows = new JsonArray();
        foreach (SharedRocket rocket in RocketsFor(peer.Id))
        {
            AotJson.Add(rows, new JsonObject
            {
                ["id"] = rocket.Id,
                ["name"] = rocket.Name,
                ["owner"] = rocket.OwnerName,
                ["version"] = rocket.Version,
                ["updated"] = rocket.UpdatedUtc,
                ["parts"] = rocket.PartCount,
                ["mine"] = rocket.Mine,
                ["del"] = rocket.CanDelete
            });
        }
        message["rockets"] = rows;
        SendPeerMessage(peer, message, PacketLane.Control);
    }

    private void SendRocketResult(Peer peer, JsonObject request, string? error, string? id = null)
    {
        var message = NetProtocol.Message("rocket_result");
        // Echoes the request's rq value so the client can match this result to its request.
        message["rq"] = NetProtocol.Int(request, "rq");
        message["ok"] = error is null;
        if (error is not null) message["error"] = error;
        if (id is not null) message["id"] = id;
        SendPeerMessage(peer, message, PacketLane.Control);
    }

    public string? PutRocket(string peerId, string id, string name, string code, out string? storedId)
    {
        storedId = null;
        SessionRocketLibrary? store = Rockets;
        if (store is null) return Loc.Wire("Shared rockets are not available in this world.");
        SessionRocketLibrary.Entry? entry;
        string? problem;
        // A storage IOException is logged and turned into a generic message. A null entry means
        // the library rejected the rocket, and its problem text is returned.
        try { entry = store.Put(id, name, code, PlayerKey(peerId), NameOf(peerId), out problem); }
        catch (IOException saveFailed)
        {
            Log?.Invoke("Could not store a shared rocket: " + saveFailed.Message);
            return Loc.Wire("The host could not store that rocket.");
        }
        if (entry is null) return problem;
        storedId = entry.Id;
        Log?.Invoke($"{NameOf(peerId)} shared the rocket {entry.Name} (version {entry.Version})");
        BroadcastRocketLists();
        return null;
    }

    public string? DeleteRocket(string peerId, string id)
    {
        SessionRocketLibrary? store = Rockets;
        if (store is null) return Loc.Wire("Shared rockets are not available in this world.");
        SessionRocketLibrary.Entry? entry = store.Find(id);
        if (entry is null) return Loc.Wire("That rocket is no longer in this world.");
        // The permission rule matches the delete flag computed in RocketsFor: the owner, the host
        // or a co-host.
        if (peerId != HostPeerId && !IsCoHost(peerId) && entry.OwnerKey != PlayerKey(peerId))
            return Loc.Wire("Only its owner, the host or a co-host can remove it.");
        try { store.Delete(id); }
        catch (IOException removeFailed)
        {
            Log?.Invoke("Could not remove a shared rocket: " + removeFailed.Message);
            return Loc.Wire("The host could not remove that rocket.");
        }
        Log?.Invoke(NameOf(peerId) + " removed the shared rocket " + entry.Name);
        BroadcastRocketLists();
        return null;
    }

    /// <summary>The code of one shared rocket.</summary>
    public string? ReadRocketCode(string id) => Rockets?.ReadCode(id);
}
