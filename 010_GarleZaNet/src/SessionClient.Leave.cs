using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Persistence;

namespace GarleZa.Net;

/// <summary>Leaving sync: the warp request, the host's grant or refusal, and the program's warp ask.</summary>
public sealed partial class SessionClient
{
    // The authority state tick when the pilot asked to leave; a newer one shows the host has this client's last input.
    private ulong _leaveStateTick;

    /// <summary>Authority messages outside the ordinary switch: the environment refresh, focus and the bubble.</summary>
    private bool HandleAuthorityMessage(JsonObject message)
    {
        string kind = NetProtocol.TypeOf(message);
        if (kind == SessionHost.AuthorityFocus)
        {
            if (SessionHost.ReadAuthorityCounter(message, "focus", out ulong revision))
                ApplyAuthorityFocus(revision, NetProtocol.OptStr(message, "active"),
                    NetProtocol.Bool(message, "cut"), KeptBinding(message));
            return true;
        }
        if (kind == SessionHost.AuthorityBinding) { HandleAuthorityBinding(message); return true; }
        if (kind == SessionHost.AuthorityNavigation) { HandleAuthorityNavigation(message); return true; }
        return HandleEnvironmentRefresh(message) || HandleBubbleMessage(message, kind);
    }

    /// <summary>
    /// The host bound this player to a pilot at an input address: inputs and commands go there from now on. A binding
    /// answering an activity older than the last change of craft or builder is stale and dropped.
    /// </summary>
    private void HandleAuthorityBinding(JsonObject message)
    {
        if (Session is not { } session || State != Phase.Joined
            || !SessionHost.ReadAuthorityCounter(message, "activity", out ulong activity) || activity < _authorityContextSequence
            || !SessionHost.ReadAuthorityCounter(message, "domain", out ulong domain)
            || !SessionHost.ReadAuthorityCounter(message, "epoch", out ulong epoch)
            || !SessionHost.ReadAuthorityCounter(message, "pilot", out ulong pilot)
            || !SessionHost.ReadAuthorityCounter(message, "lease", out ulong lease)) return;
        string vesselId = NetProtocol.Str(message, "vessel");
        if (SessionHost.ReadAuthorityCounter(message, "focus", out ulong revision) && revision != 0
            && !ApplyAuthorityFocus(revision, vesselId, NetProtocol.Bool(message, "cut"), KeptBinding(message))) return;
        var address = new PilotInputAddress(domain, epoch, pilot, lease);
        if (!address.IsValid || session.World.ById(vesselId) is not { } craft || _authorityInput?.Inputs.Address == address) return;
        _authorityInput?.Commands.Revoke();
        _authorityInput = new SessionPilotInput(address, craft.State.Throttle)
        {
            ActionQueued = _localPresentation.QueueAction,
            ActionRefused = RefusedPilotAction,
        };
        _authorityInput.SynchronizeNavigation(session.World.Navigation);
        _authorityVessel = vesselId;
        if (SessionHost.ReadAuthorityCounter(message, "tick", out ulong tick)) HearAuthorityTick(tick, RealTime());
        // The next activity names the bound address, which the host takes as the acknowledgement.
        SendAuthorityActivity();
    }

    /// <summary>The navigation computer's answer for this pilot: adopted as the world's plan, and as already sent.</summary>
    private void HandleAuthorityNavigation(JsonObject message)
    {
        if (Session is not { } session || State != Phase.Joined) return;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(NetProtocol.Str(message, "data")); }
        catch (FormatException) { return; }
        if (!PilotNavigationWireCodec.TryDecode(bytes, session.World.SolarSystem, out var navigation)) return;
        session.World.Navigation.CopyFrom(navigation, session.World.SolarSystem);
        _authorityInput?.SynchronizeNavigation(navigation);
    }

    /// <summary>The warp rate of the other clock the craft in view runs on while riding or watching it, or null.</summary>
    public double? RiddenWarpRate =>
        Session is { World: { HasActiveVessel: true } world } && !OutOfSync && world.ActiveVessel.Remote
        && DomainOf(world.ActiveVessel) is var domain && domain != _serverDomainId
        && ReportedRate(domain) is var rate && double.IsFinite(rate) ? rate : null;

    /// <summary>The player flies out of sync, on their own bubble's clock.</summary>
    internal bool PeerOnOwnClock(string peerId) => _peerBubbles.ContainsKey(peerId);

    /// <summary>Why this player may not warp now, or null.</summary>
    public string? WarpRefusal() => WarpRefusalFor(interplanetary: false);

    /// <summary>The client's side of the host's bubble refusal; a journey also needs a craft, not a suit.</summary>
    internal string? WarpRefusalFor(bool interplanetary)
    {
        if (Session is not { } session || State != Phase.Joined) return Loc.T("Not connected.");
        var world = session.World;
        if (world.GravityModel == GravityModel.NBody) return Loc.T("Warp is not available in this world.");
        if (session.InBuilder) return Loc.T("Leave the builder first.");
        if (session.IsSpectating || !world.HasActiveVessel || !IsMine(world.ActiveVesselId)
            || interplanetary && world.ActiveVessel.Kind == VesselKind.Astronaut)
            return Loc.T("Fly a craft of your own to warp.");
        if (world.ActiveVessel.FrozenByHost) return Loc.T("Your craft is frozen.");
        if (!interplanetary && world.Galaxy.IsInterstellar(world.ActiveVesselId))
            return Loc.T("Warp is not available between stars.");
        return null;
    }

    private void DropOrbitTapWarpTarget()
    {
        if (Session is not { } session) return;
        session.World.OrbitTapWarpTargetEvalTime = null;
        session.World.OrbitTapWarpTargetPrimaryRel = null;
        session.World.OrbitTapWarpTargetPrimaryId = null;
    }

    /// <summary>
    /// Starts leaving sync at <paramref name="warpIndex"/> (the commanded one when null): the shared clock stays at
    /// real time until the host grants the bubble. Returns a refusal, or null.
    /// </summary>
    public string? LeaveSync(int? warpIndex = null)
    {
        if (Session is not { } session || State != Phase.Joined) return Loc.T("Not connected.");
        if (SyncState != SyncPhase.InSync) return null;
        if (!_journeyRequested && WarpRefusal() is { } refusal) return refusal;
        _bubbleWantedIndex = warpIndex ?? session.Sim.TimeWarp.CommandedIndex;
        session.Sim.TimeWarp.ResetToRealTime();
        _bubbleRequestByProgram = false;
        _bubbleRequestSent = false;
        _bubbleRequestedAt = RealTime();
        _leaveStateTick = _authorityStateTick;
        SyncState = SyncPhase.Leaving;
        return null;
    }

    /// <summary>
    /// Sends the bubble request once the host has state newer than the leave (or a settle period passed), and gives the
    /// request up when no answer came in time.
    /// </summary>
    private void SendBubbleRequestWhenSettled()
    {
        if (SyncState != SyncPhase.Leaving || Session is null) return;
        double now = RealTime();
        if (_bubbleRequestSent)
        {
            if (now - _bubbleRequestedAt <= BubbleAnswerSeconds) return;
            // A grant arriving after this is abandoned by HandleBubbleGrant.
            SyncState = SyncPhase.InSync;
            _bubbleRequestSent = false;
            RefusePendingJourney();
            DropOrbitTapWarpTarget();
            NotifyLocal(Loc.T("The server did not answer the warp request. Try again."));
            return;
        }
        if (_authorityStateTick <= _leaveStateTick && now - _bubbleRequestedAt < BubbleSettleSeconds) return;
        var request = NetProtocol.Message(SessionHost.BubbleRequest);
        request["seq"] = ++_bubbleRequestSequence;
        request["idx"] = _bubbleWantedIndex;
        if (_journeyRequested) WriteJourneyRequest(request);
        _link!.Send(request.ToJsonString());
        _bubbleRequestSent = true;
        _bubbleRequestedAt = now;
    }

    /// <summary>The host took this client's craft off the shared clock: they now run here, on the bubble's clock.</summary>
    private void HandleBubbleGrant(JsonObject message)
    {
        if (Session is not { } session || IsJourney
            || !SessionHost.ReadAuthorityCounter(message, "seq", out ulong sequence) || sequence != _bubbleRequestSequence
            || !SessionHost.ReadAuthorityCounter(message, "clock", out ulong clock) || clock == 0
            || !SessionHost.ReadAuthorityCounter(message, "scope", out ulong scope) || scope == 0
            || !Guid.TryParseExact(NetProtocol.Str(message, "session"), "N", out Guid spawnSession)) return;
        WorldState world = session.World;
        if (SyncState != SyncPhase.Leaving || !_bubbleRequestSent)
        {
            // A grant for a request this client already gave up on: hand the craft straight back.
            if (SyncState != SyncPhase.InSync) return;
            _serverSpawnIds = world.SpawnIds;
            _bubbleClock = clock;
            AbandonGrant();
            return;
        }
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (message["ids"] is JsonArray idArray)
            foreach (JsonNode? node in idArray)
                if (node is JsonValue value && value.TryGetValue(out string? id)) ids.Add(id);
        double hostTime = NetProtocol.Num(message, "time", world.SimTime);
        if (!SeedFromSnapshots(world, ids, GrantVessels(world, message), hostTime))
            Log?.Invoke("The bubble's entry copies could not be read; keeping this client's own.");
        _serverClockTime = ServerClockNow;
        _serverSpawnIds = world.SpawnIds;
        world.SpawnIds = new EncounterSpawnIds(spawnSession, scope);
        _bubbleSpawnPrefix = world.SpawnIds.CheckpointPrefix;
        _bubbleClock = clock;
        foreach (string id in ids)
        {
            if (world.ById(id) is not { } craft) continue;
            craft.Remote = false;
            craft.Ghost = false;
            _remote.Remove(id);
            _bubbleEntryIds.Add(id);
        }
        if (NetProtocol.OptStr(message, "active") is { } active && world.ById(active) != null) world.ActiveVesselId = active;
        world.PrivateTimeline = true;
        _bubbleHulls.Clear();
        _bubbleReportedAt.Clear();
        _bubbleArtSent.Clear();
        _bubbleReportedRate = 1;
        _bubbleRefreshAt = RealTime() + BubbleHullRefreshSeconds;
        _bubbleRequestSent = false;
        SyncState = SyncPhase.OutOfSync;
        bool journey = NetProtocol.Bool(message, "journey");
        // A journey waits for its world under this clock; an ordinary bubble warps at once.
        if (journey) _journeyAwaitingClock = clock;
        else session.Sim.TimeWarp.SetCommandedIndex(NetProtocol.Int(message, "idx", _bubbleWantedIndex));
        _localPresentation.Reset();
        session.Sim.ResetAfterRewind();
        Log?.Invoke($"Left sync with {ids.Count} craft (clock {clock}{(journey ? ", journey" : "")})");
    }

    /// <summary>The grant's entry copies, restored with their paintings; null when any cannot be read.</summary>
    private List<Vessel>? GrantVessels(WorldState world, JsonObject message)
    {
        if (_template is null || message["vessels"] is not JsonArray nodes) return null;
        if (message["artData"] is JsonObject carried) VesselArtWire.CacheCarried(carried, _art);
        var lists = message["art"] as JsonArray;
        var snapshots = new List<VesselSnapshot>(nodes.Count);
        try
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i] is not JsonObject node) return null;
                var table = new List<string>();
                if (lists is not null && i < lists.Count && lists[i] is JsonArray hashes)
                    foreach (JsonNode? hash in hashes)
                    {
                        if (hash is not JsonValue value || !value.TryGetValue(out string? key)
                            || !_art.TryGet(key, out string painting)) return null;
                        table.Add(painting);
                    }
                snapshots.Add(VesselWire.DecodeSnapshot(node, table));
            }
            return SavegameAdapter.RestoreVessels(world, _template, snapshots);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Log?.Invoke("Could not read the bubble grant: " + exception.Message);
            return null;
        }
    }

    /// <summary>The host refused the bubble: back on the shared clock, and the pilot is told why (a program only once).</summary>
    private void HandleBubbleRefused(JsonObject message)
    {
        if (SyncState != SyncPhase.Leaving || !SessionHost.ReadAuthorityCounter(message, "seq", out ulong sequence)
            || sequence != _bubbleRequestSequence) return;
        SyncState = SyncPhase.InSync;
        _bubbleRequestSent = false;
        Session?.Sim.TimeWarp.ResetToRealTime();
        DropOrbitTapWarpTarget();
        RefusePendingJourney();
        string reason = Loc.Show(NetProtocol.OptStr(message, "reason") ?? Loc.Wire("That warp is not available in a shared world."));
        if (_bubbleRequestByProgram)
        {
            if (_programWarpRefusalShown == reason) return;
            _programWarpRefusalShown = reason;
        }
        NotifyLocal(reason);
    }

    /// <summary>The host held the shared clock at real time against this pilot's (or program's) warp: leave sync for it.</summary>
    private void HandleProgramWarp(JsonObject message)
    {
        if (Session is not { } session || State != Phase.Joined || SyncState != SyncPhase.InSync || IsJourney) return;
        int index = NetProtocol.Int(message, "idx");
        if (index <= 0) return;
        string? refusal = WarpRefusal()
            ?? (index > ProgramWarpHold.MaxIndex && ProgramWarpHold.On(session.World.ActiveVessel) ? ProgramWarpHold.Notice : null);
        if (refusal is not null)
        {
            if (_programWarpRefusalShown != refusal) NotifyLocal(refusal);
            _programWarpRefusalShown = refusal;
            return;
        }
        _programWarpRefusalShown = null;
        if (LeaveSync(index) is null && SyncState == SyncPhase.Leaving) _bubbleRequestByProgram = true;
    }
}
