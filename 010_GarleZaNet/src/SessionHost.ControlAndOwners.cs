/*
 * Routes community messages (chat, bug reports, the shared rocket library) and admin commands (log
 * following, and bans on a dedicated server) with per-peer throttles. It also runs a handshake
 * that passes a vessel's controls from its pilot to a rider. It works out which player keys own a
 * craft so that locks can refuse a takeover. RequestControl, AnswerControl, CancelControlRequest
 * and PruneControlRequests share the _controlAsks list, and every removal goes through EndAsk,
 * which closes the pilot's prompt and sends the requester a result. Craft ownership flows from
 * BuilderOf (per part) into CraftOwnersOf (tallied and cached), then into LockingOwner and
 * LockedAgainst, which exempt the host and co-hosts.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    /// <summary>
    /// Each of these refusal texts is built through Loc.Wire every time it is read; nothing is
    /// cached.
    /// </summary>
    internal static string CraftLockOwnerOnlyRefusal =>
        Loc.Wire("Only its owner, the host or a co-host can lock or unlock it.");

    internal static string CraftNotLockableRefusal =>
        Loc.Wire("That craft cannot be locked.");

    internal static string CraftLockTooSoonRefusal =>
        Loc.Wire("Wait a moment before changing a lock again.");

    /// <summary>Handles chat, bug reports and the shared rocket library; false when the message is of another kind.</summary>
    private bool HandleCommunityMessage(Peer peer, JsonObject message)
    {
        // Every kind listed here returns true even when a throttle drops or refuses it, so the
        // caller treats the message as handled and does not try another handler.
        switch (NetProtocol.TypeOf(message))
        {
            case "chat":
                HandleChat(peer, message);
                return true;
            case "rockets_request":
            {
                double now = RealTime!();
                // A list request within one second of the last accepted one is dropped without any
                // reply, and the timestamp is left unchanged.
                if (now - peer.LastRocketListAt < 1d)
                {
                    return true;
                }
                peer.LastRocketListAt = now;
                SendRocketList(peer);
                return true;
            }
            case "bug_report_request":
                HandleBugReportRequest(peer, message);
                return true;
            case "rocket_get":
            {
                double now = RealTime!();
                // Unlike the list, a throttled read gets a refusal result. Example: reads at 10.0
                // and 10.6 differ by 0.6 < 1, so the second is refused. Because a refusal does not
                // move LastRocketReadAt, a read at 11.0 passes.
                if (now - peer.LastRocketReadAt < 1d)
                {
                    SendRocketResult(peer, message, Loc.Wire("Wait a moment before loading another rocket."), null);
                    return true;
                }
                // The timestamp is set before the lookup, so a read for a missing rocket still
                // starts the one-second wait.
                peer.LastRocketReadAt = now;
                string id = NetProtocol.Str(message, "id");
                string? code = ReadRocketCode(id);
                if (code == null)
                {
                    SendRocketResult(peer, message, Loc.Wire("That rocket is no longer in this world."), null);
                    return true;
                }
                JsonObject reply = NetProtocol.Message("rocket_code");
                // The request's rq number, or 0 if absent, is echoed back so the client can pair
                // this reply with its request.
                reply["rq"] = NetProtocol.Int(message, "rq", 0);
                reply["id"] = id;
                reply["code"] = code;
                // The rocket code may be large, so it goes on the Bulk lane rather than the
                // Control lane.
                SendPeerMessage(peer, reply, PacketLane.Bulk);
                return true;
            }
            case "rocket_put":
            {
                double now = RealTime!();
                // Uploads use a longer two-second window than reads, and a refused upload does not
                // reset the timer.
                if (now - peer.LastRocketUploadAt < 2d)
                {
                    SendRocketResult(peer, message, Loc.Wire("Wait a moment before sharing again."), null);
                    return true;
                }
                peer.LastRocketUploadAt = now;
                // The id is optional. Whatever text PutRocket returns, together with the shared id
                // it reports, is passed straight to SendRocketResult.
                string? result = PutRocket(peer.Id, NetProtocol.OptStr(message, "id"), NetProtocol.Str(message, "name"),
                    NetProtocol.Str(message, "code"), out string? sharedId);
                SendRocketResult(peer, message, result, sharedId);
                return true;
            }
            case "rocket_delete":
                // Deletion has no throttle; DeleteRocket's result text is sent back as it is.
                SendRocketResult(peer, message, DeleteRocket(peer.Id, NetProtocol.Str(message, "id")), null);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Handles log following and, on a dedicated server, the ban list; false for other kinds.</summary>
    private bool HandleCommunityAdmin(Peer peer, string kind, string? target, JsonObject message)
    {
        // The kind arrives already extracted from the message, and target is the optional peer id
        // the command acts on.
        switch (kind)
        {
            case "log_on":
            case "log_off":
                SetFollowsLog(peer, kind == "log_on");
                return true;
            case "bans":
                // On a hosted (non-dedicated) session the ban list is not sent, but the command
                // still counts as handled.
                if (Dedicated)
                {
                    SendBanList(peer);
                }
                return true;
            case "unban":
            {
                if (!Dedicated)
                {
                    return true;
                }
                // If Unban returns no name, no notice is sent. The ban list is still resent to
                // every manager either way.
                string? name = Unban(NetProtocol.Str(message, "key"));
                if (name != null)
                {
                    Notify(peer, Loc.Wire("{0} may join again.", name));
                }
                SendBanListToManagers();
                return true;
            }
            case "ban":
                // Bans are ignored when the session is not dedicated, when there is no target, or
                // when a peer targets itself.
                if (!Dedicated || target == null || target == peer.Id)
                {
                    return true;
                }
                // A co-host cannot be banned directly; the requester is told to revoke co-host
                // status first.
                if (IsCoHost(target))
                {
                    Notify(peer, Loc.Wire("Revoke their co-host first."));
                    return true;
                }
                Ban(target);
                SendBanListToManagers();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns the first pending ask whose pilot is this peer, with how long it has waited (Now
    /// minus the time it was made). If the peer pilots several asked-for vessels, only the first
    /// one in list order is reported.
    /// </summary>
    public ControlPromptInfo? ControlPromptFor(string peerId)
    {
        for (int i = 0; i < _controlAsks.Count; i++)
        {
            ControlAsk ask = _controlAsks[i];
            if (ask.PilotId == peerId)
            {
                return new ControlPromptInfo(ask.VesselId, ask.RequesterId, NameOf(ask.RequesterId), Now - ask.At);
            }
        }
        return null;
    }

    /// <summary>
    /// True when this peer is the requester of any pending ask, whatever the vessel.
    /// </summary>
    public bool ControlRequestPendingFor(string peerId)
    {
        for (int i = 0; i < _controlAsks.Count; i++)
        {
            if (_controlAsks[i].RequesterId == peerId)
            {
                return true;
            }
        }
        return false;
    }

    public void RequestControlAsHost(string vesselId)
    {
        RequestControl(HostPeerId, vesselId, false);
    }

    public void CancelControlRequestAsHost()
    {
        CancelControlRequest(HostPeerId);
    }

    /// <summary>
    /// The host can only answer the prompt that ControlPromptFor returns, which is the first ask in
    /// the list naming the host as pilot.
    /// </summary>
    public void AnswerControlAsHost(bool grant)
    {
        if (ControlPromptFor(HostPeerId) is { } prompt)
        {
            AnswerControl(HostPeerId, prompt.VesselId, grant);
        }
    }

    /// <summary>
    /// On a dedicated server the host flies nothing. On a hosted session the host's vessel is the
    /// world's active vessel, and every other peer's vessel is read from its peer record.
    /// </summary>
    private string? ActiveVesselOf(string peerId)
    {
        if (peerId != HostPeerId)
        {
            return PeerById(peerId)?.ActiveVesselId;
        }
        return Dedicated ? null : _session.World.ActiveVesselId;
    }

    /// <summary>The player actually flying the vessel right now, or null when nobody is.</summary>
    private string? ControllerOf(string vesselId)
    {
        // With no lease, the vessel counts as flown only on a hosted session and only when it is
        // the world's active vessel; in that case the host is the pilot.
        string? leaseholder = LeaseOwner(vesselId);
        if (leaseholder == null)
        {
            return !Dedicated && _session.World.ActiveVesselId == vesselId ? HostPeerId : null;
        }
        Peer? peer = PeerById(leaseholder);
        // A leaseholder counts as pilot only while joined, not away, not in the builder, and still
        // on this vessel. Otherwise nobody flies it, and a rider can take it without asking.
        if (peer == null || !peer.Joined || peer.Away || peer.InBuilder || peer.ActiveVesselId != vesselId)
        {
            return null;
        }
        return leaseholder;
    }

    /// <summary>
    /// The host hears through NotifyHost. Text for unknown or not-yet-joined peers is dropped.
    /// </summary>
    private void TellPlayer(string peerId, string text)
    {
        if (peerId == HostPeerId)
        {
            NotifyHost(text);
            return;
        }
        Peer? peer = PeerById(peerId);
        if (peer != null && peer.Joined)
        {
            Notify(peer, text);
        }
    }

    /// <summary>
    /// The states sent are refused, pending, granted, cancelled, denied and expired. The host gets
    /// no wire message, only the text, if there is any.
    /// </summary>
    private void SendControlResult(string peerId, string vesselId, string state, string? text = null)
    {
        if (peerId == HostPeerId)
        {
            if (text != null)
            {
                NotifyHost(text);
            }
            return;
        }
        Peer? peer = PeerById(peerId);
        if (peer == null || !peer.Joined)
        {
            return;
        }
        JsonObject reply = NetProtocol.Message("control_result");
        reply["vessel"] = vesselId;
        reply["state"] = state;
        if (text != null)
        {
            reply["text"] = text;
        }
        SendPeerMessage(peer, reply, PacketLane.Control);
    }

    /// <summary>
    /// No prompt is sent over the wire to the host. The host's pending prompt is read through
    /// ControlPromptFor, and RequestControl sends the host a notice.
    /// </summary>
    private void SendControlPrompt(string pilotId, ControlAsk ask, bool open)
    {
        if (pilotId == HostPeerId)
        {
            return;
        }
        Peer? peer = PeerById(pilotId);
        if (peer == null || !peer.Joined)
        {
            return;
        }
        JsonObject prompt = NetProtocol.Message("control_prompt");
        prompt["vessel"] = ask.VesselId;
        prompt["open"] = open;
        prompt["from"] = ask.RequesterId;
        prompt["name"] = NameOf(ask.RequesterId);
        SendPeerMessage(peer, prompt, PacketLane.Control);
    }

    /// <summary>
    /// A true cancel flag withdraws all of this peer's pending asks instead of making a new one.
    /// </summary>
    private void HandleControlRequest(Peer peer, JsonObject message)
    {
        if (NetProtocol.Bool(message, "cancel", false))
        {
            CancelControlRequest(peer.Id);
            return;
        }
        RequestControl(peer.Id, NetProtocol.Str(message, "vessel"), false);
    }

    private void HandleControlAnswer(Peer peer, JsonObject message)
    {
        AnswerControl(peer.Id, NetProtocol.Str(message, "vessel"), NetProtocol.Bool(message, "grant", false));
    }

    private void RequestControl(string requesterId, string vesselId, bool cancel)
    {
        // The craft is looked up in the authority runtime that simulates the vessel, not in the
        // shared world copy.
        Vessel? craft = AuthorityRuntimeForVessel(vesselId)?.Encounter.State.ById(vesselId);
        string? refusal = null;
        // The checks run in order and the first match supplies the refusal. A ride refusal
        // outranks a missing craft, and the out-of-sync bubble check never applies to the host.
        if (IsRideRefusedFor(requesterId, vesselId, out string? rideRefusal))
        {
            refusal = rideRefusal;
        }
        else if (craft is null)
        {
            refusal = Loc.Wire("That craft is no longer there.");
        }
        else if (InAnotherSystem(requesterId, vesselId))
        {
            refusal = AnotherSystemRefusal;
        }
        else if (!VesselKindPolicy.IsControllable(craft))
        {
            refusal = Loc.Wire("That craft cannot be controlled.");
        }
        else if (requesterId != HostPeerId && InBubble(requesterId))
        {
            refusal = OutOfSyncRefusal;
        }
        else if (ActiveVesselOf(requesterId) != vesselId || !RidesAboard(craft, requesterId))
        {
            refusal = Loc.Wire("You are not aboard that craft.");
        }
        else if (ControllerOf(vesselId) == null)
        {
            refusal = LockRefusal(craft, requesterId);
        }

        if (refusal != null)
        {
            SendControlResult(requesterId, vesselId, "refused", refusal);
            return;
        }

        string? pilotId = ControllerOf(vesselId);
        if (pilotId == requesterId)
        {
            SendControlResult(requesterId, vesselId, "refused", Loc.Wire("You already fly this craft."));
            return;
        }
        // Free controls are handed over at once with no ask, and the requester hears granted right
        // away.
        if (pilotId == null)
        {
            TransferLease(craft!, requesterId, true);
            SendControlResult(requesterId, vesselId, "granted", Loc.Wire("You have the controls."));
            return;
        }

        // Each vessel has at most one pending ask. Another requester's ask causes a refusal naming
        // that player. A repeat by the same requester returns silently and leaves the existing ask
        // and its timer in place.
        for (int i = 0; i < _controlAsks.Count; i++)
        {
            ControlAsk pending = _controlAsks[i];
            if (pending.VesselId != vesselId)
            {
                continue;
            }
            if (pending.RequesterId != requesterId)
            {
                SendControlResult(requesterId, vesselId, "refused",
                    Loc.Wire("{0} is already asking for the controls.", NameOf(pending.RequesterId)));
            }
            return;
        }

        // Each requester gets a three-second cooldown between new asks. Example: an ask at 100 and
        // another at 102 differ by 2 < 3, so the second is refused. The time is stored only when
        // an ask passes this check.
        if (_lastControlAskAt.TryGetValue(requesterId, out double lastAsk) && Now - lastAsk < 3d)
        {
            SendControlResult(requesterId, vesselId, "refused", Loc.Wire("Wait a moment before asking again."));
            return;
        }
        _lastControlAskAt[requesterId] = Now;
        // This clears the requester's asks on other vessels and closes those pilots' prompts, so a
        // requester never has more than one pending ask.
        CancelControlRequest(requesterId);
        var ask = new ControlAsk { VesselId = vesselId, RequesterId = requesterId, PilotId = pilotId, At = Now };
        _controlAsks.Add(ask);
        SendControlPrompt(pilotId, ask, true);
        // SendControlPrompt skips the host, so a host pilot learns of the ask from this notice
        // instead.
        if (pilotId == HostPeerId)
        {
            NotifyHost(Loc.Wire("{0} asks for the controls.", NameOf(requesterId)));
        }
        SendControlResult(requesterId, vesselId, "pending");
    }

    private void CancelControlRequest(string requesterId)
    {
        // The loop runs backwards because EndAsk removes the entry at the index, and a forward
        // loop would skip the next entry.
        for (int i = _controlAsks.Count - 1; i >= 0; i--)
        {
            if (_controlAsks[i].RequesterId == requesterId)
            {
                EndAsk(i, "cancelled", null, true);
            }
        }
    }

    /// <summary>
    /// Only the first ask for the vessel is considered. The answer is ignored unless the answering
    /// peer is that ask's pilot and still flies the vessel.
    /// </summary>
    private void AnswerControl(string pilotId, string vesselId, bool grant)
    {
        int index = -1;
        for (int i = 0; i < _controlAsks.Count; i++)
        {
            if (_controlAsks[i].VesselId == vesselId)
            {
                index = i;
                break;
            }
        }
        if (index < 0 || _controlAsks[index].PilotId != pilotId || ControllerOf(vesselId) != pilotId)
        {
            return;
        }

        ControlAsk ask = _controlAsks[index];
        Vessel? craft = AuthorityRuntimeForVessel(vesselId)?.Encounter.State.ById(vesselId);
        // The requester must still exist aboard the craft with it as their active vessel;
        // otherwise a grant has nobody to go to.
        bool stillAboard = craft is not null && ActiveVesselOf(ask.RequesterId) == vesselId && RidesAboard(craft, ask.RequesterId);
        // A grant to a requester the craft is locked against fails. The requester is denied with
        // the lock text, the pilot is told the handover was refused, and the controls stay with
        // the pilot.
        if (grant && stillAboard && LockedAgainst(craft!, ask.RequesterId))
        {
            EndAsk(index, "denied", CraftLockPolicy.TakeRefusal(LockingOwnerName(craft!, ask.RequesterId)), false);
            TellPlayer(pilotId, CraftLockPolicy.HandOverRefusal);
            return;
        }
        // A refusal reaches the requester as denied with the pilot's name. A grant to someone who
        // has left reaches them as cancelled, with no text.
        if (!grant || !stillAboard)
        {
            EndAsk(index, grant ? "cancelled" : "denied",
                grant ? null : Loc.Wire("{0} kept the controls.", NameOf(pilotId)), false);
            return;
        }
        // The ask is closed and the granted result sent before the lease moves. The former pilot
        // is told last that they now ride along.
        EndAsk(index, "granted", Loc.Wire("{0} gave you the controls.", NameOf(pilotId)), false);
        TransferLease(craft!, ask.RequesterId, true);
        TellPlayer(pilotId, Loc.Wire("{0} has the controls now. You ride along.", NameOf(ask.RequesterId)));
    }

    /// <summary>
    /// The entry is removed before any message is sent. tellPilot is true only for withdrawals by
    /// the requester, and only a host pilot then gets a notice, since a peer pilot already sees its
    /// prompt close.
    /// </summary>
    private void EndAsk(int index, string state, string? requesterText, bool tellPilot)
    {
        ControlAsk ask = _controlAsks[index];
        _controlAsks.RemoveAt(index);
        SendControlPrompt(ask.PilotId, ask, false);
        SendControlResult(ask.RequesterId, ask.VesselId, state, requesterText);
        if (tellPilot && ask.PilotId == HostPeerId)
        {
            NotifyHost(Loc.Wire("{0} withdrew the request.", NameOf(ask.RequesterId)));
        }
    }

    /// <summary>Expires unanswered requests and settles those whose craft, rider or pilot changed.</summary>
    private void PruneControlRequests()
    {
        // The loop runs backwards because EndAsk removes entries as it goes.
        for (int i = _controlAsks.Count - 1; i >= 0; i--)
        {
            ControlAsk ask = _controlAsks[i];
            Vessel? craft = AuthorityRuntimeForVessel(ask.VesselId)?.Encounter.State.ById(ask.VesselId);
            // Expiry after 30 seconds is checked first, so an old ask always ends as expired, even
            // if its craft or rider has also changed.
            if (Now - ask.At > 30d)
            {
                EndAsk(i, "expired", Loc.Wire("Nobody answered the request for the controls."), false);
            }
            else if (craft is null || ActiveVesselOf(ask.RequesterId) != ask.VesselId || !RidesAboard(craft, ask.RequesterId))
            {
                EndAsk(i, "cancelled", null, false);
            }
            else if (ControllerOf(ask.VesselId) != ask.PilotId)
            {
                bool free = ControllerOf(ask.VesselId) == null;
                string? lockRefusal = free ? LockRefusal(craft, ask.RequesterId) : null;
                if (lockRefusal != null)
                {
                    free = false;
                }
                EndAsk(i, free ? "granted" : "cancelled", free ? Loc.Wire("You have the controls.") : lockRefusal, false);
                if (free)
                {
                    TransferLease(craft, ask.RequesterId, true);
                }
            }
        }
    }

    public bool HasHostPowers(string peerId)
    {
        return peerId == HostPeerId || IsCoHost(peerId);
    }

    /// <summary>
    /// The owner keys of a lockable craft, the one who built most of it first and the rest in ordinal order.
    /// The result is cached per vessel until its blueprint, the ownership tables or its lineages change.
    /// </summary>
    internal string[] CraftOwnersOf(Vessel vessel)
    {
        // Crafts that cannot be locked have no owners, so the lock checks that depend on this
        // never refuse them.
        if (!CraftLockPolicy.IsLockable(vessel))
        {
            return Array.Empty<string>();
        }
        WorldState world = _session.World;
        // The cache holds while the blueprint is the same instance and the part-owner table,
        // crew-owner table, owner generation and lineage list keep their sizes. Counts are
        // compared, not contents, so a rewrite that keeps a table's size is noticed only through
        // _ownersGeneration.
        if (_ownerStamps.TryGetValue(vessel.Id, out OwnerStamp stamp)
            && ReferenceEquals(stamp.Blueprint, vessel.Blueprint)
            && stamp.PartOwners == world.PartOwners.Count
            && stamp.CrewOwners == world.CrewOwners.Count
            && stamp.Generation == _ownersGeneration
            && stamp.Lineages == vessel.LaunchLineageIds.Count)
        {
            return stamp.Owners;
        }

        // The tally counts the parts credited to each builder key; parts with no known builder are
        // not counted.
        _ownerTallyScratch.Clear();
        GridBlueprint? blueprint = vessel.Blueprint;
        if (blueprint is not null)
        {
            foreach (GridPart part in blueprint.Parts)
            {
                string? builder = BuilderOf(vessel, part.InstanceId);
                if (!string.IsNullOrEmpty(builder))
                {
                    _ownerTallyScratch[builder] = _ownerTallyScratch.GetValueOrDefault(builder) + 1;
                }
            }
        }
        // Crew ownership is used only when no part has a builder at all; it is never mixed into a
        // part tally.
        if (_ownerTallyScratch.Count == 0)
        {
            foreach (IReadOnlyList<CrewMember> crew in vessel.State.CrewByPart.Values)
            {
                foreach (CrewMember member in crew)
                {
                    if (world.CrewOwners.TryGetValue(member.Id, out string? owner) && owner.Length > 0)
                    {
                        _ownerTallyScratch[owner] = _ownerTallyScratch.GetValueOrDefault(owner) + 1;
                    }
                }
            }
        }
        // On a dedicated server the host key never owns a craft.
        if (Dedicated)
        {
            _ownerTallyScratch.Remove(HostKey);
        }

        string? top = null;
        int topCount = 0;
        _ownerOrderScratch.Clear();
        foreach ((string key, int count) in _ownerTallyScratch)
        {
            _ownerOrderScratch.Add(key);
            // The highest count wins, and a tie goes to the ordinally smaller key. Example: a
            // tally of b:3, a:3, c:1 gives top a, so the owners are a, b, c. The first entry
            // always wins against the null start, since every count is at least 1.
            if (count > topCount || (count == topCount && string.CompareOrdinal(key, top) < 0))
            {
                top = key;
                topCount = count;
            }
        }

        string[] owners;
        if (top == null)
        {
            owners = Array.Empty<string>();
        }
        else
        {
            _ownerOrderScratch.Remove(top);
            _ownerOrderScratch.Sort(StringComparer.Ordinal);
            owners = new string[_ownerOrderScratch.Count + 1];
            owners[0] = top;
            for (int i = 0; i < _ownerOrderScratch.Count; i++)
            {
                owners[i + 1] = _ownerOrderScratch[i];
            }
            // When the cache entry was missing, stamp is the default and Owners is null. If the
            // owners are unchanged, the earlier array instance is returned again, so callers see
            // the same reference.
            string[]? previous = stamp.Owners;
            if (previous != null && SameKeys(previous, owners))
            {
                owners = previous;
            }
        }

        // The whole cache is dropped once it exceeds four times the larger of 64 and the vessel
        // count. Example: 10 vessels give a limit of 4 × 64 = 256 entries.
        if (_ownerStamps.Count > 4 * Math.Max(64, _session.World.Vessels.Count))
        {
            _ownerStamps.Clear();
        }
        _ownerStamps[vessel.Id] = new OwnerStamp(vessel.Blueprint, world.PartOwners.Count, world.CrewOwners.Count,
            _ownersGeneration, vessel.LaunchLineageIds.Count, owners);
        return owners;
    }

    /// <summary>
    /// This returns the part's builder key, or null when there is none or when it is the host key
    /// on a dedicated server, the same exclusion CraftOwnersOf applies.
    /// </summary>
    internal string? PartOwnerKey(Vessel vessel, string partId)
    {
        string? builder = BuilderOf(vessel, partId);
        if (string.IsNullOrEmpty(builder) || (Dedicated && builder == HostKey))
        {
            return null;
        }
        return builder;
    }

    /// <summary>
    /// Every copy of every vessel is rekeyed: the shared world, authority domains whose state is
    /// not the world itself (skipping those avoids a second pass over the same vessels), and
    /// archived systems.
    /// </summary>
    private bool RekeyCraftLocksEverywhere(string from, string to)
    {
        bool changed = false;
        foreach (Vessel vessel in _session.World.Vessels)
        {
            changed |= RekeyCraftLocks(vessel, from, to);
        }
        foreach (AuthorityDomainRuntime domain in _authorityDomains)
        {
            if (!ReferenceEquals(domain.Encounter.State, _session.World))
            {
                foreach (Vessel vessel in domain.Encounter.State.Vessels)
                {
                    changed |= RekeyCraftLocks(vessel, from, to);
                }
            }
        }
        foreach (DormantStellarSystem archive in _authorityArchives.Values)
        {
            foreach (Vessel vessel in archive.Vessels)
            {
                changed |= RekeyCraftLocks(vessel, from, to);
            }
        }
        if (changed)
        {
            NoteOwnersChanged();
        }
        return changed;
    }

    /// <summary>
    /// Builder keys are produced lazily from the world and archived systems, one per part record,
    /// so a key appears once for each part it built.
    /// </summary>
    private IEnumerable<string> BuilderKeys()
    {
        foreach (Vessel vessel in _session.World.Vessels)
        {
            foreach (string key in vessel.State.BuilderByPart.Values)
            {
                yield return key;
            }
        }
        foreach (DormantStellarSystem archive in _authorityArchives.Values)
        {
            foreach (Vessel vessel in archive.Vessels)
            {
                foreach (string key in vessel.State.BuilderByPart.Values)
                {
                    yield return key;
                }
            }
        }
    }

    /// <summary>
    /// This is a linear scan over every builder record, and it stops at the first match.
    /// </summary>
    private bool BuildsAnything(string key)
    {
        foreach (string builder in BuilderKeys())
        {
            if (builder == key)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The first loop only detects whether the key appears. The matching part ids are then
    /// collected into the static scratch list and rewritten afterwards, because assigning into the
    /// dictionary while enumerating it would throw.
    /// </summary>
    private static bool RekeyCraftLocks(Vessel vessel, string from, string to)
    {
        bool changed = false;
        foreach (KeyValuePair<string, string> entry in vessel.State.BuilderByPart)
        {
            if (entry.Value == from)
            {
                changed = true;
                break;
            }
        }
        if (changed)
        {
            _rekeyScratch ??= new List<string>();
            _rekeyScratch.Clear();
            foreach ((string partId, string key) in vessel.State.BuilderByPart)
            {
                if (key == from)
                {
                    _rekeyScratch.Add(partId);
                }
            }
            foreach (string partId in _rekeyScratch)
            {
                vessel.State.BuilderByPart[partId] = to;
            }
        }
        // In the unlock and comm-closed sets the old key is removed and the new one added, so an
        // unlock or closure moves with the player.
        if (CraftLockPolicy.Contains(vessel.UnlockedBy, from))
        {
            vessel.UnlockedBy = CraftLockPolicy.With(CraftLockPolicy.With(vessel.UnlockedBy, from, false), to, true);
            changed = true;
        }
        if (CraftLockPolicy.Contains(vessel.CommClosedBy, from))
        {
            vessel.CommClosedBy = CraftLockPolicy.With(CraftLockPolicy.With(vessel.CommClosedBy, from, false), to, true);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// The same builder is written into the given vessel, into the authority runtime's copy and
    /// into the shared world copy. A copy is written only when it is a different object, so the
    /// same object is never written twice.
    /// </summary>
    private void SetBuilder(Vessel vessel, string partId, string key)
    {
        vessel.State.BuilderByPart[partId] = key;
        Vessel? authoritative = AuthorityRuntimeForVessel(vessel.Id)?.Encounter.State.ById(vessel.Id);
        if (authoritative is not null && !ReferenceEquals(authoritative, vessel))
        {
            authoritative.State.BuilderByPart[partId] = key;
        }
        Vessel? shared = _session.World.ById(vessel.Id);
        if (shared is not null && !ReferenceEquals(shared, vessel))
        {
            shared.State.BuilderByPart[partId] = key;
        }
    }

    /// <summary>
    /// Who built a part: its own record first, else the part tags of its launch lineages. When lineages
    /// disagree, a tag no other craft reads wins, then the most recently written one.
    /// </summary>
    private string? BuilderOf(Vessel vessel, string partId)
    {
        // A part's own record always outranks lineage tags.
        if (vessel.State.BuilderByPart.TryGetValue(partId, out string? builder))
        {
            return builder;
        }
        var partOwners = _session.World.PartOwners;
        string? first = null;
        bool contested = false;
        // The first pass takes the first tagged owner and notes whether any other lineage names a
        // different one. Without a disagreement, that first owner is returned.
        foreach (string lineage in vessel.LaunchLineageIds)
        {
            if (partOwners.TryGetValue(PartKey(lineage, partId), out string? owner))
            {
                if (first == null)
                {
                    first = owner;
                }
                else if (owner != first)
                {
                    contested = true;
                }
            }
        }
        if (!contested)
        {
            return first;
        }

        // An unshared tag always beats a shared one, and a shared tag never replaces an unshared
        // one. Between two of the same kind, a strictly later stamp wins, and tags with no stamp
        // count as 0. Example: L1 tags a (shared, stamp 5) and L2 tags b (unshared, stamp 3), so b
        // wins.
        string? chosen = null;
        long chosenStamp = -1L;
        bool chosenUnshared = false;
        foreach (string lineage in vessel.LaunchLineageIds)
        {
            string key = PartKey(lineage, partId);
            if (partOwners.TryGetValue(key, out string? owner))
            {
                bool unshared = !ReadByAnotherCraft(vessel, lineage, partId);
                long written = _tagStamps.GetValueOrDefault(key);
                if (chosen == null || ((!chosenUnshared || unshared) && (unshared != chosenUnshared || written > chosenStamp)))
                {
                    chosen = owner;
                    chosenStamp = written;
                    chosenUnshared = unshared;
                }
            }
        }
        return chosen;
    }

    /// <summary>
    /// Each write gets the next value of a rising clock, so a later write always has the larger
    /// stamp. When stamps outnumber twice the tag table plus MaxMessagesPerPeerPerTick, the stamps
    /// whose tags are gone are swept.
    /// </summary>
    private void WritePartTag(string partKey, string owner)
    {
        PartOwners[partKey] = owner;
        _tagStamps[partKey] = ++_tagClock;
        if (_tagStamps.Count <= 2 * PartOwners.Count + MaxMessagesPerPeerPerTick)
        {
            return;
        }
        _tagScratch.Clear();
        foreach (string key in _tagStamps.Keys)
        {
            if (!PartOwners.ContainsKey(key))
            {
                _tagScratch.Add(key);
            }
        }
        foreach (string key in _tagScratch)
        {
            _tagStamps.Remove(key);
        }
    }

    /// <summary>
    /// Another vessel reads the tag when it holds a part with the same instance id and shares the
    /// lineage. Live vessels marked Remote are skipped, and archived vessels are checked without
    /// that filter.
    /// </summary>
    private bool ReadByAnotherCraft(Vessel vessel, string lineage, string partId)
    {
        for (int i = 0; i < _authorityDomains.Count; i++)
        {
            WorldVesselCollection vessels = _authorityDomains[i].Encounter.State.Vessels;
            for (int j = 0; j < vessels.Count; j++)
            {
                Vessel other = vessels[j];
                if (other.Id == vessel.Id || other.Remote)
                {
                    continue;
                }
                if (other.Blueprint?.ByInstanceId(partId) is not null && other.LaunchLineageIds.Contains(lineage))
                {
                    return true;
                }
            }
        }
        foreach (DormantStellarSystem archive in _authorityArchives.Values)
        {
            foreach (Vessel other in archive.Vessels)
            {
                if (other.Id == vessel.Id)
                {
                    continue;
                }
                if (other.Blueprint?.ByInstanceId(partId) is not null && other.LaunchLineageIds.Contains(lineage))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// This compares two arrays ordinally, element by element, so the same keys in a different
    /// order do not match.
    /// </summary>
    private static bool SameKeys(string[] left, string[] right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }
        for (int i = 0; i < left.Length; i++)
        {
            if (!string.Equals(left[i], right[i], StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The first owner is the top builder from CraftOwnersOf; null means the craft has no owner.
    /// </summary>
    internal string? CraftOwnerKeyOf(Vessel vessel)
    {
        string[] owners = CraftOwnersOf(vessel);
        if (owners == null || owners.Length <= 0)
        {
            return null;
        }
        return owners[0];
    }

    /// <summary>
    /// An astronaut belongs to the owner of its crew member. An unknown or empty owner, or the host
    /// key on a dedicated server, gives no owners.
    /// </summary>
    private string[] TableOwnersOf(Vessel vessel)
    {
        AstronautRuntimeState? astronaut = vessel.State.Astronaut;
        if (astronaut is not null)
        {
            if (!CrewOwners.TryGetValue(astronaut.CrewMemberId, out string? owner) || owner.Length <= 0 || (Dedicated && owner == HostKey))
            {
                return Array.Empty<string>();
            }
            return SuitOwner(owner);
        }
        return CraftOwnersOf(vessel);
    }

    /// <summary>
    /// One-element arrays are reused per key so repeated calls do not allocate. The cache is
    /// emptied once it reaches 256 keys.
    /// </summary>
    private string[] SuitOwner(string key)
    {
        if (_suitOwnerArrays.TryGetValue(key, out string[]? owners))
        {
            return owners;
        }
        if (_suitOwnerArrays.Count >= 256)
        {
            _suitOwnerArrays.Clear();
        }
        return _suitOwnerArrays[key] = new[] { key };
    }

    /// <summary>
    /// Names are looked up in order: a connected peer's name, then the host name on a hosted
    /// session, then the names remembered in the world.
    /// </summary>
    internal string? CraftOwnerName(string key)
    {
        Peer? peer = PeerByKey(key);
        if (peer != null && !string.IsNullOrEmpty(peer.Name))
        {
            return peer.Name;
        }
        if (!Dedicated && key == HostKey)
        {
            return HostName;
        }
        return _session.World.PlayerNames.TryGetValue(key, out string? name) ? name : null;
    }

    /// <summary>
    /// A peer with an empty name is never stored, and an unchanged name is skipped.
    /// </summary>
    private void RememberOwnerName(Peer peer)
    {
        if (peer.Name.Length == 0)
        {
            return;
        }
        string key = PlayerKey(peer.Id);
        Dictionary<string, string> names = _session.World.PlayerNames;
        if (names.TryGetValue(key, out string? known) && known == peer.Name)
        {
            return;
        }
        // When the table is full and the key is new, one entry is evicted: the first one the
        // dictionary enumeration yields, which is not a defined order.
        if (!names.ContainsKey(key) && names.Count >= MaximumRememberedNames)
        {
            foreach (string stale in names.Keys)
            {
                names.Remove(stale);
                break;
            }
        }
        names[key] = peer.Name;
    }

    /// <summary>
    /// Peers with host powers are never locked out.
    /// </summary>
    internal bool LockedAgainst(Vessel vessel, string peerId)
    {
        return !HasHostPowers(peerId) && LockingOwner(vessel, peerId) != null;
    }

    private string? LockingOwner(Vessel vessel, string peerId)
    {
        // The IsPresentKey delegate is created once and stored in _presentRule, so later calls
        // reuse it instead of allocating a new one.
        return CraftLockPolicy.LockingOwner(CraftOwnersOf(vessel), vessel.UnlockedBy, PlayerKey(peerId),
            _presentRule ??= IsPresentKey);
    }

    /// <summary>
    /// A key is present if it is the host key on a hosted session, or if a connected peer has it.
    /// </summary>
    internal bool IsPresentKey(string key)
    {
        return (!Dedicated && key == HostKey) || PeerByKey(key) != null;
    }

    internal string? LockRefusal(Vessel vessel, string peerId)
    {
        if (!LockedAgainst(vessel, peerId))
        {
            return null;
        }
        return CraftLockPolicy.TakeRefusal(LockingOwnerName(vessel, peerId));
    }

    private string? LockingOwnerName(Vessel vessel, string peerId)
    {
        string? owner = LockingOwner(vessel, peerId);
        if (owner == null)
        {
            return null;
        }
        return CraftOwnerName(owner);
    }

    private void LogLockedTakeover(Vessel vessel, string peerId)
    {
        // Only takeovers of crafts that are locked against the taker are logged.
        string? owner = LockingOwner(vessel, peerId);
        if (owner == null)
        {
            return;
        }
        Log?.Invoke($"Lock: {NameOf(peerId)} ({(peerId == HostPeerId ? HostPeerId : "co-host")}) took {Label(vessel)}, " +
                    $"locked by {CraftOwnerName(owner) ?? owner}");
    }

    /// <summary>
    /// A locked craft gives its controls to nobody else. TellOnce makes sure the pilot hears the
    /// ride-along notice, and the log line is written, only once for each pilot and craft pair.
    /// </summary>
    private bool MayControl(Vessel craft, EncounterPilot pilot)
    {
        if (!LockedAgainst(craft, pilot.Id))
        {
            return true;
        }
        if (TellOnce(_lockedHandOverTold, pilot.Id, craft.Id))
        {
            TellPlayer(pilot.Id, CraftLockPolicy.RideAlongNotice(LockingOwnerName(craft, pilot.Id)));
            Log?.Invoke($"Lock: {NameOf(pilot.Id)} rides {Label(craft)}; its controls stay with its owner");
        }
        return false;
    }
}
