/*
 * Handles the client side of the room's social and admin traffic: chat, the host's server log,
 * bans, the shared rocket library, strike notices, craft ownership, lock and comm-closed rules,
 * and connection health and diagnostics readouts. Outgoing requests are sent only while State is
 * Joined and go through SendAuthorityMessage, mostly on the control lane. Incoming messages are
 * routed by HandleCommunityMessage and the craft handlers into private collections. Each
 * collection the UI reads has a revision counter that is bumped after every change, so a view can
 * poll it and redraw. Rocket requests pair a numbered ticket with a callback that a later
 * rocket_code or rocket_result message completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Net.Transport;
using GarleZa.Persistence;

namespace GarleZa.Net;

public sealed partial class SessionClient
{
    /// <summary>
    /// Builds a multi-line, invariant-culture text snapshot of session state, one labelled line per
    /// area. Flags are written as 1 or 0, and seconds are multiplied by 1000 to print milliseconds.
    /// The clock and journey lines appear only when a session exists, and the commands line falls
    /// back to a short form when there is no authority input.
    /// </summary>
    public string DescribeForBugReport()
    {
        var b = new System.Text.StringBuilder();
        // The field is read once into a local so every value on the route line comes from the same
        // session instance; each null-conditional read falls back to 0 when there is none.
        PacketSession packetSession = _packetSession;
        b.AppendLine(FormattableString.Invariant(
            $"me: peer={PeerId ?? "-"} name={PlayerName} state={State} sync={SyncState} out_of_sync={(OutOfSync ? 1 : 0)}"));
        b.AppendLine(FormattableString.Invariant(
            $"rtt: smoothed={RttSeconds * 1000:0.0}ms lower_envelope={LeadRttSeconds * 1000:0.0}ms jitter_margin={RttJitterSeconds * 1000:0.0}ms measured={(HasRtt ? 1 : 0)}"));
        b.AppendLine(FormattableString.Invariant(
            $"route: {(_packetRouteNative ? "webrtc" : "relay")} delay={(packetSession?.RouteDelaySeconds ?? 0) * 1000:0}ms can_play={(packetSession?.CanPlay == true ? 1 : 0)} motion_held={(packetSession?.MotionHeld == true ? 1 : 0)} held_total={packetSession?.HeldMotionPackets ?? 0} motion_dropped={packetSession?.DroppedMotionPackets ?? 0} link_queue={_link.QueuedSendCharacters}"));
        // Session is snapshotted here so the null check and the clock line read the same object.
        var live = Session;
        if (live != null)
            b.AppendLine(FormattableString.Invariant(
                $"clock: t={live.World.SimTime:0.000} server_t={ServerClockNow:0.000} ahead={SecondsAheadOfServer:0.000}s host_offset={_hostClock.Offset:0.0000}s measured={(_hostClock.Measured ? 1 : 0)} slew_pending={_clockSlew * 1000:0.0}ms warp={live.Sim.TimeWarp.EffectiveRate:0.##}x"));
        var auth = _authorityInput;
        if (auth != null)
            b.AppendLine(FormattableString.Invariant(
                $"commands: pending={auth.Commands.PendingCount} host_next={auth.Commands.HostNextExpectedId} host_done={auth.Commands.HostCompletedThrough} revoked={(auth.Commands.Revoked ? 1 : 0)} auth_tick={_authorityTick}"));
        else
            b.AppendLine(FormattableString.Invariant($"commands: no authority input auth_tick={_authorityTick}"));
        b.AppendLine(FormattableString.Invariant(
            $"prediction: crafts={DebugPredictedCount} rebuilds={DebugPredictionRebuilds} steps={DebugPredictionSteps} suspensions={DebugPredictionSuspensions} faults={DebugPredictionFaults} suspended={(DebugPredictionSuspended ? 1 : 0)} budget_cut_frames={DebugPredictionCutFrames}"));
        b.AppendLine("prediction state: " + DebugPrediction);
        if (Session != null && IsJourney)
            b.AppendLine(FormattableString.Invariant(
                $"journey: clock={_journeyClock} shape={_journeyShape} rider={(_journeyRider ? 1 : 0)} input={_journeyInputSequence} universe_hi={Session.World.UniverseTime.Hi:R} universe_lo={Session.World.UniverseTime.Lo:R} source_craft={_journeySourceWorld?.Vessels.Count ?? 0} craft={Session.World.Vessels.Count} sync={(_journeySyncRequested ? 1 : 0)} suspend={(_journeySuspendRequested ? 1 : 0)}"));
        b.Append("players known here:");
        // Each known peer is written as name(key), separated by spaces, all on one line.
        foreach (var (key, peer) in _peers) b.Append(' ').Append(peer.Name).Append('(').Append(key).Append(')');
        b.AppendLine();
        // Counts the leases whose owner equals our PeerId. For example, three known leases with
        // two held by us prints mine=2 known=3.
        var mine = 0; foreach (var owner in _leases.Values) if (owner == PeerId) mine++;
        b.AppendLine(FormattableString.Invariant($"leases: mine={mine} known={_leases.Count}"));
        return b.ToString();
    }

    // ──────────────────────────── CHAT & ADMIN ────────────────────────────

    /// <summary>Send a chat line to everyone in the room. Join time is never sent.</summary>
    public bool SendChat(string text)
    {
        // Returns false when the client is not joined or the text cleans to empty, so the caller
        // can tell whether anything went out.
        if (State != Phase.Joined) return false;
        string clean = ChatText.Clean(text);
        if (clean.Length == 0) return false;
        var chat = NetProtocol.Message("chat");
        chat["text"] = clean;
        SendAuthorityMessage(chat, PacketLane.Control);
        return true;
    }

    /// <summary>
    /// Cleans the text, name and id before storing, takes the seq number (default 0), and stamps
    /// the entry with local real time rather than any sender time. A truthy sys flag files the line
    /// as a System entry instead of a Player entry.
    /// </summary>
    private void ReceiveChatLine(JsonObject o)
    {
        // Lines arriving without a session are dropped, and they are not remembered as the last
        // host line either.
        if (Session == null) return;
        string text = ChatText.Clean(NetProtocol.Str(o, "text"));
        if (text.Length == 0) return;
        string name = CleanName(NetProtocol.Str(o, "name"));
        string key = CleanName(NetProtocol.Str(o, "id"));
        ChatKind kind = NetProtocol.Bool(o, "sys", false) ? ChatKind.System : ChatKind.Player;
        Session.Chat.Add(new ChatEntry(
            (long)NetProtocol.Num(o, "seq", 0), key, name, text, RealTime(), kind));
        // The cleaned values are stored so that MergeChatHistory compares like with like when it
        // cleans the history lines the same way.
        _lastHostChatLine = (key, name, text);
    }

    /// <summary>
    /// Merge the host's history: lines up to and including the last line already
    /// received from the host are skipped, everything after it is appended. When
    /// that line cannot be found, every line is appended.
    /// </summary>
    private void MergeChatHistory(JsonArray lines)
    {
        if (Session == null || lines == null) return;
        int firstNew = 0;
        if (_lastHostChatLine is var (id, name, text))
        {
            // Searches from the end so the latest matching line wins. For example, with five
            // history lines and a match at index 3, only index 4 is appended. With no remembered
            // line, or no match, firstNew stays 0 and every line is appended.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                if (lines[i] is not JsonObject o) continue;
                if (ChatText.Clean(NetProtocol.Str(o, "text")) != text) continue;
                if (CleanName(NetProtocol.Str(o, "id")) != id) continue;
                if (CleanName(NetProtocol.Str(o, "name")) != name) continue;
                firstNew = i + 1;
                break;
            }
        }
        // Each appended line goes through ReceiveChatLine, so _lastHostChatLine ends up as the
        // last line merged here.
        for (int i = firstNew; i < lines.Count; i++)
            if (lines[i] is JsonObject o) ReceiveChatLine(o);
    }

    /// <summary>Add a system line to the local chat.</summary>
    private void AddSystemChatLine(string text)
    {
        if (Session == null) return;
        // System lines use seq 0, the key "host" and an empty name.
        Session.Chat.Add(new ChatEntry(0, "host", "", ChatText.Clean(text),
            RealTime(), ChatKind.System));
    }

    /// <summary>
    /// Replaces the local chat instead of merging it. Swap files the current chat under worldKey
    /// and returns whatever was remembered for that key before. The swap runs before the null check
    /// on lines, so it happens even when no history arrived. Up to 100 lines are then loaded, and
    /// MarkHistoryRead is given the remembered session.
    /// </summary>
    private void ApplyChatHistory(JsonArray lines, string worldKey)
    {
        if (Session == null) return;
        ChatReadMemory.Session? remembered = ChatReadMemory.Swap(worldKey, new ChatReadMemory.Session(Session.Chat, PeerId));
        if (lines == null) return;
        Session.Chat.Clear();
        int n = 0;
        foreach (var line in lines)
        {
            // The pre-increment makes the 101st line trigger the break, so at most 100 entries are
            // loaded.
            if (++n > 100) break;
            if (line is JsonObject o) ReceiveChatLine(o);
        }
        ChatReadMemory.MarkHistoryRead(Session.Chat, remembered);
    }

    /// <summary>
    /// The key falls back from the welcome's room field to RoomCode, and then to "host:" joined
    /// with the welcome's host field.
    /// </summary>
    private string ChatWorldKey(JsonObject welcome) =>
        NetProtocol.OptStr(welcome, "room") ?? RoomCode ?? "host:" + NetProtocol.OptStr(welcome, "host");

    private static string CleanName(string raw)
    {
        string s = ChatText.Clean(raw);
        // After cleaning, names longer than HeldMotionPerCraft characters are cut to that length;
        // shorter names are kept whole.
        return s.Length <= HeldMotionPerCraft ? s : s[..HeldMotionPerCraft];
    }

    /// <summary>Ask the host for an admin power. The host re-checks before doing anything.</summary>
    public void RequestPower(string kind, string targetPeerId, TeleportDestination destination)
    {
        // Silently does nothing when not joined. The destination is written only when one is
        // given.
        if (State != Phase.Joined) return;
        var msg = NetProtocol.Message("admin");
        msg["kind"] = kind;
        msg["target"] = targetPeerId;
        if (destination != null) NetProtocol.WriteDestination(msg, destination);
        SendAuthorityMessage(msg, PacketLane.Control);
    }

    // ──────────────────────────── HOST ADMIN RESULTS ────────────────────────────

    /// <summary>Bumps every time the host pushes new server-log text.</summary>
    public int ServerLogRevision { get; private set; }
    /// <summary>
    /// Returns a copy, so the caller's list does not change when later log messages arrive.
    /// </summary>
    public List<string> ServerLogLines() => new(_serverLog);

    /// <summary>Open or close the server-log subscription on the host. Closing also
    /// clears the local copy of the log.</summary>
    public void FollowServerLog(bool on)
    {
        // When closing, the local log is cleared and the revision bumped before the request is
        // sent, so the view empties at once.
        if (!on) { _serverLog.Clear(); ServerLogRevision++; }
        RequestAdmin(on ? "log_on" : "log_off", null);
    }

    private void ReceiveServerLog(JsonObject message)
    {
        // Reset clears the log before anything is appended, so a reset message that also carries
        // lines replaces the log with them.
        if (NetProtocol.Bool(message, "reset", false)) _serverLog.Clear();
        // The skipped note is added only when the value reads as a positive long, and it is placed
        // ahead of this message's new lines.
        if (message["skipped"] is JsonValue skippedNode && skippedNode.TryGetValue(out long skippedCount)
            && skippedCount > 0)
            AddServerLogLine(Loc.F("({0} lines skipped)", skippedCount));
        if (message["lines"] is JsonArray lines)
        {
            int n = 0;
            foreach (var node in lines)
            {
                // At most 300 lines are read per message. Non-string nodes are skipped but still
                // count toward the 300.
                if (++n > 300) break;
                if (node is JsonValue valueNode && valueNode.TryGetValue(out string text))
                    AddServerLogLine(text);
            }
        }
        // Bumped even when the message added nothing, so any server_log message prompts a refresh.
        ServerLogRevision++;
    }

    private void AddServerLogLine(string raw)
    {
        // Keeps at most the first 400 characters and replaces control characters with spaces. A
        // surrogate pair is kept only when both halves fall inside the window; lone surrogates are
        // dropped. For example, a high surrogate at index 399 whose low half is at index 400 fails
        // the i + 1 < count test, so the whole pair is dropped.
        int count = Math.Min(raw.Length, 400);
        var b = new System.Text.StringBuilder(count);
        for (int i = 0; i < count; i++)
        {
            char ch = raw[i];
            if (char.IsSurrogate(ch))
            {
                if (char.IsHighSurrogate(ch) && i + 1 < count && char.IsLowSurrogate(raw[i + 1]))
                    b.Append(ch).Append(raw[++i]);
            }
            else
                b.Append(char.IsControl(ch) ? ' ' : ch);
        }
        // The queue is held to 300 lines, dropping the oldest first.
        _serverLog.Enqueue(b.ToString());
        while (_serverLog.Count > 300) _serverLog.Dequeue();
    }

    /// <summary>Bumps whenever the host's ban list changes.</summary>
    public int BanListRevision { get; private set; }
    /// <summary>
    /// Exposes the live list, which ReceiveBanList rebuilds in place.
    /// </summary>
    public IReadOnlyList<SessionHost.BanRow> Bans => _bans;

    /// <summary>Ask the host for its ban list.</summary>
    public void RequestBanList() => RequestAdmin("bans", null);

    /// <summary>Lift a ban straight from the Bans page.</summary>
    public void RequestUnban(string key)
    {
        // Silently ignored when not joined, like the other admin requests.
        if (State != Phase.Joined) return;
        var msg = NetProtocol.Message("admin");
        msg["kind"] = "unban";
        msg["key"] = key;
        SendAuthorityMessage(msg, PacketLane.Control);
    }

    private void ReceiveBanList(JsonObject message)
    {
        // A full replacement: the list is cleared first, so a message with no bans array leaves it
        // empty.
        _bans.Clear();
        if (message["bans"] is JsonArray list)
            foreach (var node in list)
            {
                // Stops at 1000 rows; non-object entries are skipped.
                if (_bans.Count >= 1000) break;
                if (node is not JsonObject o) continue;
                string key = NetProtocol.Str(o, "key");
                // Rows whose key is empty or longer than HeldMotionCrafts characters are skipped.
                // The name and since fields both go through CleanName, so they are cut to
                // HeldMotionPerCraft characters.
                if (key.Length == 0 || key.Length > HeldMotionCrafts) continue;
                _bans.Add(new SessionHost.BanRow(key, CleanName(NetProtocol.Str(o, "name")),
                                                  CleanName(NetProtocol.Str(o, "since"))));
            }
        BanListRevision++;
    }

    // ──────────────────────────── REMOTE ROCKET LIBRARY ────────────────────────────

    /// <summary>Whether the host reported its rocket library as available.</summary>
    public bool SharedRocketsAvailable { get; private set; }
    /// <summary>
    /// Bumped after every rockets message, including one that leaves the list empty.
    /// </summary>
    public int SharedRocketsRevision { get; private set; }
    public IReadOnlyList<SessionHost.SharedRocket> SharedRockets => _rockets;

    /// <summary>Ask for the host's rockets. Nothing is sent unless joined.</summary>
    public void RequestSharedRockets()
    {
        if (State != Phase.Joined) return;
        SendAuthorityMessage(NetProtocol.Message("rockets_request"), PacketLane.Control);
    }

    /// <summary>Fetch one rocket's code. The callback gets (code, null) or (null, reason).</summary>
    public void RequestSharedRocket(string id, Action<string, string> done)
    {
        // There is no join check here; SendRocketRequest makes it and reports failure through the
        // callback.
        var msg = NetProtocol.Message("rocket_get");
        msg["id"] = id;
        SendRocketRequest(msg, done);
    }

    /// <summary>Upload a craft to the host's library. id == null publishes a new rocket;
    /// otherwise it replaces that one. The callback gets (assigned id, null) or (null, reason).</summary>
    public void UploadSharedRocket(string id, string name, string code, Action<string, string> done)
    {
        var msg = NetProtocol.Message("rocket_put");
        // Leaving out the id is how a new rocket is requested, per the summary above.
        if (id != null) msg["id"] = id;
        msg["name"] = name;
        msg["code"] = code;
        // Uploads carry the craft code, so they use the bulk lane, whereas get and delete use the
        // control lane.
        SendRocketRequest(msg, done, PacketLane.Bulk);
    }

    /// <summary>Delete a rocket from the host's library. Sent as a control packet.</summary>
    public void DeleteSharedRocket(string id, Action<string, string> done)
    {
        var msg = NetProtocol.Message("rocket_delete");
        msg["id"] = id;
        SendRocketRequest(msg, done);
    }

    /// <summary>
    /// When not joined, the callback runs immediately with an error and nothing is sent. Otherwise
    /// each request takes the next ticket number, written into the message as "rq", so the reply
    /// can find its callback.
    /// </summary>
    private void SendRocketRequest(JsonObject message, Action<string, string> done,
                                   PacketLane lane = PacketLane.Control)
    {
        if (State != Phase.Joined)
        {
            done(null, Loc.T("Not connected to the host."));
            return;
        }
        int ticket = ++_nextRocketRequest;
        message["rq"] = ticket;
        // Bounded, so a host that never answers cannot grow this without limit; a reply
        // arriving after the clear is simply unknown and ignored.
        if (_rocketRequests.Count >= HeldMotionPerCraft)
            _rocketRequests.Clear();
        // The callback is registered before sending, so it is already in place when the reply
        // arrives.
        _rocketRequests[ticket] = done;
        SendAuthorityMessage(message, lane);
    }

    private void ReceiveRockets(JsonObject message)
    {
        // The flag defaults to false when the host leaves it out.
        SharedRocketsAvailable = NetProtocol.Bool(message, "available", false);
        // A full replacement of the list on each message.
        _rockets.Clear();
        if (message["rockets"] is JsonArray list)
            foreach (var node in list)
            {
                // Keeps at most 100 rockets. Entries with an invalid id, or a name that cleans to
                // empty, are skipped. The version is raised to at least 1 and the part count to at
                // least 0.
                if (_rockets.Count >= 100) break;
                if (node is not JsonObject o) continue;
                string id = NetProtocol.Str(o, "id");
                if (!SessionRocketLibrary.IsValidId(id)) continue;
                string rocketName = SessionRocketLibrary.CleanName(NetProtocol.Str(o, "name"));
                if (rocketName.Length == 0) continue;
                _rockets.Add(new SessionHost.SharedRocket(
                    id, rocketName, CleanName(NetProtocol.Str(o, "owner")),
                    Math.Max(1, NetProtocol.Int(o, "version", 0)),
                    CleanName(NetProtocol.Str(o, "updated")), Math.Max(0, NetProtocol.Int(o, "parts", 0)),
                    NetProtocol.Bool(o, "mine", false), NetProtocol.Bool(o, "del", false)));
            }
        SharedRocketsRevision++;
    }

    /// <summary>
    /// A reply whose ticket is unknown (already answered, cleared by the cap, or missing) does
    /// nothing. Remove ensures each callback runs at most once.
    /// </summary>
    private void CompleteRocketRequest(JsonObject message, string value, string error)
    {
        int ticket = NetProtocol.Int(message, "rq", 0);
        if (_rocketRequests.Remove(ticket, out Action<string, string> done))
            done(value, error);
    }

    /// <summary>
    /// Returns true for every type handled here, even when the message is then ignored for lack of
    /// a session, and false so that other handlers can try the message.
    /// </summary>
    private bool HandleCommunityMessage(JsonObject message)
    {
        switch (NetProtocol.TypeOf(message))
        {
            case "chat":
                ReceiveChatLine(message);
                return true;
            case "chat_history":
                // The history key here is RoomCode, then HostName, then an empty string, rather
                // than the welcome-based ChatWorldKey.
                ApplyChatHistory(message["lines"] as JsonArray,
                    RoomCode ?? HostName ?? "");
                return true;
            case "server_log":
                ReceiveServerLog(message);
                return true;
            case "bug_report_reply":
                ReceiveBugReport(message);
                return true;
            case "strike":
                if (Session == null) return true;
                // Any phase other than "fire" is treated as an aim notice carrying a seconds
                // value; a fire notice carries a vessel, a b field and a position.
                if (NetProtocol.Str(message, "phase") == "fire")
                    Session.AddStrikeFire(NetProtocol.Str(message, "vessel"),
                        NetProtocol.Str(message, "b"),
                        new Vec2D(NetProtocol.Num(message, "x", 0), NetProtocol.Num(message, "y", 0)));
                else
                    Session.AddStrikeAim(NetProtocol.Str(message, "vessel"),
                        NetProtocol.Num(message, "secs", 0));
                return true;
            case "ban_list":
                ReceiveBanList(message);
                return true;
            case "rockets":
                ReceiveRockets(message);
                return true;
            case "rocket_code":
                string code = NetProtocol.Str(message, "code");
                // Code that is empty or longer than 184320 characters is reported to the caller as
                // unreadable instead of being passed on.
                if (code.Length == 0 || code.Length > 184320)
                    CompleteRocketRequest(message, null, Loc.T("That rocket could not be read."));
                else
                    CompleteRocketRequest(message, code, null);
                return true;
            case "rocket_result":
                // On ok, the callback gets the returned id, or an empty string when none is
                // present. Otherwise it gets the cleaned, localized error, or a generic refusal
                // when cleaning leaves nothing.
                CompleteRocketRequest(message,
                    NetProtocol.Bool(message, "ok", false)
                        ? (NetProtocol.OptStr(message, "id") ?? "") : null,
                    NetProtocol.Bool(message, "ok", false) ? null
                        : (ChatText.Clean(Loc.Show(NetProtocol.Str(message, "error"))) is
                            { Length: > 0 } cleanError ? cleanError : Loc.T("The host refused that request.")));
                return true;
            default:
                return false;
        }
    }

    // ──────────────────────────── HEALTH ────────────────────────────

    public ConnectionSample SampleConnection()
    {
        // Silence is measured from the later of the last host message and the last route message.
        // For example, with now=100, host=95 and route=98, the silence is 2 seconds.
        double now = RealTime();
        return new ConnectionSample(now, State == Phase.Joined, State == Phase.Reconnecting,
            HostAway, _hasRtt, RttSeconds, _rttJitter,
            now - Math.Max(_lastHostMessageReal, _lastRouteMessageReal), _lastHostSimTime, _lastHostClockReal,
            RouteRestoringSeconds);
    }

    /// <summary>How much the last few round trips disagreed with one another (seconds).
    /// Zero until a round trip has been measured.</summary>
    public double RttVariationSeconds => _hasRtt ? _rttJitter : 0;

    // ──────────────────────────── DIAGNOSTICS ────────────────────────────

    /// <summary>True when inputs are riding the WebRTC data channel instead of the relay.</summary>
    public bool DirectRoute => UsesRtcInputs;
    /// <summary>Motion updates dropped by the packet session.</summary>
    public long LostMotionUpdates => _packetSession?.DroppedMotionPackets ?? 0;
    /// <summary>Outbound characters waiting on the send timer instead of on the wire.</summary>
    public int UploadBacklogCharacters => _link.QueuedSendCharacters;
    /// <summary>The warp index our buttons last asked for.</summary>
    public int RequestedWarpIndex => _bubbleWantedIndex;
    /// <summary>How many times this session reconnected.</summary>
    public int ReconnectCount { get; private set; }

    /// <summary>Remember the native route, if any, and reset its TURN flag.</summary>
    private void NotePacketRoute(IPacketPeer route, bool native)
    {
        // Setting the check time to negative infinity makes the next RefreshTurnFlag call recheck
        // at once, instead of waiting out the five-second gap.
        _nativeRoute = native ? route : null;
        _nativeRouteTurn = false;
        _nativeRouteCheckedAt = double.NegativeInfinity;
    }

    public NetworkRoute Route
    {
        get
        {
            // The route counts as native only when RTC inputs are in use and a native route is
            // remembered, and only then is the TURN flag refreshed.
            bool native = UsesRtcInputs && _nativeRoute != null;
            if (native) RefreshTurnFlag();
            // The last argument is true when the link batches sends on a timer.
            return NetworkStats.ClassifyRoute(IsHosting, native, _nativeRouteTurn, _link.BatchSeconds > 0);
        }
    }

    /// <summary>Resolving the selected pair is rechecked at most every five seconds.</summary>
    private void RefreshTurnFlag()
    {
        double now = RealTime();
        // Throttles the check to once every five seconds. For example, after a check at 10.0,
        // calls at 12.0 return early and a call at 15.0 checks again.
        if (now - _nativeRouteCheckedAt < 5) return;
        _nativeRouteCheckedAt = now;
        // Only an RtcPacketPeer can report candidates; for any other route the flag keeps its
        // value, which NotePacketRoute left false.
        if (_nativeRoute is not RtcPacketPeer peer) return;
        try
        {
            // TURN is flagged when either selected candidate is a relay candidate; no selected
            // pair yields false, and a disposed peer is also read as false.
            _nativeRouteTurn = peer.SelectedCandidates() is var (local, remote)
                && (NetworkStats.IsRelayCandidate(local) || NetworkStats.IsRelayCandidate(remote));
        }
        catch (ObjectDisposedException) { _nativeRouteTurn = false; }
    }

    public NetworkCounters ReadNetworkCounters(string ownCraftId)
    {
        NetworkRoute route = Route;
        // Native statistics are added only on WebRTC routes; otherwise the default all-zero
        // statistics leave the totals at the LinkMeter counts.
        PacketPeerStatistics native = route is NetworkRoute.WebRtcDirect or NetworkRoute.WebRtcTurn
            && _nativeRoute != null
            ? _nativeRoute.Statistics : default;
        // The correction is the length of the first item of PresentationCorrection for our own
        // craft, and 0 when no craft id is given.
        double correction = ownCraftId == null ? 0 : PresentationCorrection(ownCraftId).Item1.Length;
        return new NetworkCounters(
            RealTime(), route, _hasRtt, RttSeconds, RttVariationSeconds,
            LinkMeter.ReceivedCharacters + native.ReceivedBytes,
            LinkMeter.SentCharacters + native.SentBytes,
            LostMotionUpdates, _packetSession?.HeldMotionPackets ?? 0,
            UploadBacklogCharacters, ReconnectCount, DebugPredictionRebuilds, correction);
    }

    /// <summary>The host's stable key.</summary>
    public string HostKey { get; private set; }

    // ──────────────────────────── CRAFT LOCKING ────────────────────────────

    /// <summary>Bumps whenever the room's ownership picture changes.</summary>
    public ulong CraftOwnersRevision { get; private set; }

    /// <summary>
    /// Returns the stored owner array, or an empty list when the vessel has no owners recorded.
    /// </summary>
    public IReadOnlyList<string> CraftOwnersOf(string vesselId) => _craftOwners.TryGetValue(vesselId, out string[] o) ? o : [];

    /// <summary>The name an ownership key stands for, as remembered even after its owner left.</summary>
    public string CraftOwnerName(string ownerKey)
    {
        // Tries live peers with non-empty names first, then our own key, then the host key (only
        // when the host is not dedicated), then remembered names, then names persisted in the
        // world. Returns null if none match.
        foreach (var peer in _peers.Values)
            if (peer.Key == ownerKey && peer.Name.Length > 0) return CleanName(peer.Name);
        if (ownerKey == OwnerKey) return PlayerName;
        if (!HostDedicated && ownerKey == HostKey && HostName is { Length: > 0 } hostName) return CleanName(hostName);
        if (_namesByKey.TryGetValue(ownerKey, out string name)) return name;
        if (Session?.World.PlayerNames.TryGetValue(ownerKey, out string persisted) == true)
            return CleanName(persisted);
        return null;
    }

    /// <summary>Remember who owns a key, so departing and reconnecting can refer to the
    /// person rather than to numerals that have changed meaning. Bounded, so an identity
    /// generator run wild cannot grow it for the whole session.</summary>
    private void RememberPlayerName(string key, string name)
    {
        if (key.Length == 0 || name.Length == 0) return;
        // At 4096 entries the whole map is cleared rather than one entry evicted, so names learned
        // earlier can be forgotten.
        if (_namesByKey.Count >= 4096) _namesByKey.Clear();
        _namesByKey[key] = CleanName(name);
        // Bumped because owner names shown next to crafts may now read differently.
        CraftOwnersRevision++;
    }

    public void RequestCraftLock(string vesselId, bool locked)
    {
        if (State != Phase.Joined) return;
        var msg = NetProtocol.Message("craft_lock");
        msg["vessel"] = vesselId;
        msg["locked"] = locked;
        SendAuthorityMessage(msg, PacketLane.Control);
    }

    private void NoteCraftOwners(JsonObject message)
    {
        if (message["owners"] is not JsonArray a) return;
        // The vessel may arrive as a plain id string or as an object with an id field; anything
        // else makes the message be ignored.
        string vesselId = message["vessel"] is JsonValue v && v.TryGetValue(out string id) ? id
            : message["vessel"] is JsonObject o ? NetProtocol.OptStr(o, "id") : null;
        if (vesselId == null) return;
        SetCraftOwners(vesselId, a);
    }

    private void SetCraftOwners(string vesselId, JsonArray owners)
    {
        var keys = new List<string>(owners.Count);
        foreach (var item in owners)
            if (item is JsonValue v && v.TryGetValue(out string key) && key.Length > 0) keys.Add(key);
        // Non-string and empty keys are dropped, and an owner list left empty removes the vessel's
        // entry entirely.
        if (keys.Count == 0) _craftOwners.Remove(vesselId);
        else _craftOwners[vesselId] = keys.ToArray();
        CraftOwnersRevision++;
    }

    private void HandleCraftOwners(JsonObject message)
    {
        if (message["craft"] is not JsonObject all) return;
        // Each listed vessel is set, and a listed vessel whose value is not an array is removed.
        // Vessels absent from the message keep their current owners.
        foreach (var (id, owners) in all)
            if (owners is JsonArray a) SetCraftOwners(id, a);
            else _craftOwners.Remove(id);
        CraftOwnersRevision++;
    }

    private void HandleCraftLockChanged(JsonObject message)
    {
        string vesselId = NetProtocol.Str(message, "vessel");
        var unlocked = new List<string>();
        // Non-string items are skipped. The normalized rule is applied to the vessel in the live
        // world and in the journey source world, wherever it exists.
        if (message["unlockedBy"] is JsonArray a) foreach (var item in a)
            if (item is JsonValue v && v.TryGetValue(out string key)) unlocked.Add(key);
        var rule = CraftLockPolicy.Normalize(unlocked);
        if (Session?.World.ById(vesselId) is { } vessel) vessel.UnlockedBy = rule;
        if (_journeySourceWorld?.ById(vesselId) is { } journeyVessel) journeyVessel.UnlockedBy = rule;
        CraftOwnersRevision++;
    }

    // ───────────────────────── COMMUNICATIONS DIAL ─────────────────────────

    /// <summary>Ask the host to close or reopen THIS player's end of a craft's radio link.</summary>
    public void RequestCommClosed(string vesselId, bool closed)
    {
        if (State != Phase.Joined) return;
        var msg = NetProtocol.Message("comm_closed");
        msg["vessel"] = vesselId;
        msg["closed"] = closed;
        SendAuthorityMessage(msg, PacketLane.Control);
    }

    private void HandleCommClosedChanged(JsonObject message)
    {
        string vesselId = NetProtocol.Str(message, "vessel");
        var closed = new List<string>();
        // Mirrors HandleCraftLockChanged, but stores the rule as CommClosedBy.
        if (message["closedBy"] is JsonArray a) foreach (var item in a)
            if (item is JsonValue v && v.TryGetValue(out string key)) closed.Add(key);
        var rule = CraftLockPolicy.Normalize(closed);
        if (Session?.World.ById(vesselId) is { } vessel) vessel.CommClosedBy = rule;
        if (_journeySourceWorld?.ById(vesselId) is { } journeyVessel) journeyVessel.CommClosedBy = rule;
        CraftOwnersRevision++;
    }

    internal bool LockedAgainstMe(Vessel vessel)
    {
        // A craft is never locked against us when it cannot be locked, when we are co-host, or
        // when it has no recorded owners.
        if (!CraftLockPolicy.IsLockable(vessel) || IsCoHost) return false;
        if (CraftOwnersOf(vessel.Id).Count == 0) return false;
        // The craft counts as ours when we are among its owners or built any of its parts.
        bool yours = CraftLockPolicy.Contains(CraftOwnersOf(vessel.Id), OwnerKey) || BuiltAPartOf(vessel);
        // The presence check is cached as a delegate on first use, so later calls reuse it instead
        // of creating a new one each time.
        return CraftLockPolicy.LockingOwner(CraftOwnersOf(vessel.Id), vessel.UnlockedBy, OwnerKey,
            _presentRule ??= IsPresentKey, yours) != null;
    }

    /// <summary>You still own a placed part if you built it, not only if you named the craft.</summary>
    private bool BuiltAPartOf(Vessel vessel)
    {
        // Any part whose recorded builder is our OwnerKey is enough to return true.
        foreach (string key in vessel.State.BuilderByPart.Values)
            if (key == OwnerKey) return true;
        return false;
    }

    internal bool IsPresentKey(string key)
    {
        // A key counts as present when it is ours, belongs to a non-dedicated host, or belongs to
        // any known peer.
        if (key == OwnerKey || (!HostDedicated && key == HostKey)) return true;
        foreach (var peer in _peers.Values) if (peer.Key == key) return true;
        return false;
    }
}
