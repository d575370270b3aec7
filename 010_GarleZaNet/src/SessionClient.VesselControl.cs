using System;
using System.IO;
using System.Text.Json.Nodes;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Net.Presentation;
using GarleZa.Persistence;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

public sealed partial class SessionClient
{
    private JsonObject VesselOperationMessage(string operation, string vesselId)
    {
        var message = NetProtocol.Message("vessel_operation");
        // The confirmation names this exact request. An old in-flight crew request
        // therefore cannot clear a new craft switch or rename after a fast reconnect.
        message["req"] = $"v{++_vesselOperationOrdinal}";
        message["operation"] = operation;
        message["vessel"] = vesselId;
        // Building the message clears the previous refusal, so LastActionError reflects only this
        // operation's answer.
        LastActionError = null;
        return message;
    }

    private void HandleVesselOperationResult(JsonObject message)
    {
        // The recovered-result notice goes out before the error check, so it fires for successes
        // and refusals alike.
        NotifyRecoveredOperationResult(message);
        var error = NetProtocol.OptStr(message, "error");
        if (error == null) return;
        // A refusal is the operation's outcome, surfaced verbatim instead of pretending
        // the operation succeeded.
        LastActionError = error;
        Log?.Invoke("Craft operation refused: " + error);
        NotifyLocal(error);
    }

    // ---- motion ----

    /// <summary>True when this craft's last draw came from playback.</summary>
    private bool DrawnByPlayback(string vesselId)
        => _remote.TryGetValue(vesselId, out RemoteMotion motion) && motion.DrewByPlayback;

    /// <summary>
    /// Computes every remote vessel's world position and state. Call it after replica
    /// snapshot/events are flushed and after the bubble-local set is rebuilt.
    /// </summary>
    public void RefreshRemoteMotion() => RefreshRemoteMotion(deferRidden: false);

    private void RefreshRemoteMotion(bool deferRidden)
    {
        // Cleared before the early returns, so a tick that stops early never leaves last tick's
        // ridden draws behind for DrawRiddenCrafts.
        _riddenDraws.Clear();
        if (Session is null || State != Phase.Joined) return;
        WorldState world = ReplicaWorld;
        // Journeys evaluate on the server's clock.
        if (IsJourney)
        {
            // Overwritten every refresh, so the replica's own sim time is not used during a
            // journey.
            world.SimTime = _serverClockTime;
        }
        double authorityNextTime = ServerClockNow;
        // One long or negative frame step can advance an owner clock by at most a quarter second.
        // For example, a 2 s stall is treated as 0.25 s.
        double wallDt = Math.Clamp(Session.LastWallDt, 0, 0.25);
        var viewerDomain = ViewerDomain;
        bool outOfSync = OutOfSync;
        // The flown remote craft of another domain is drawn later, in DrawRiddenCrafts.
        long riddenDomain = deferRidden &&
            !outOfSync && !IsJourney &&
            world.Vessels.Count > 0 &&
            world.ActiveVessel is { Remote: true } flyingNow &&
            DomainOf(flyingNow) is var flyingDomain && flyingDomain != _serverDomainId
                ? (long)flyingDomain
                : 0;
        // Clock rates are stamped only while out of sync; once back in sync every vessel
        // carries NaN again.
        if (!outOfSync && _clockRatesStamped)
        {
            for (int c = 0; c < world.Vessels.Count; c++)
            {
                world.Vessels[c].ClockRate = double.NaN;
                world.Vessels[c].ClockSampledEvalTime = double.NaN;
            }

            // The reset runs only once per return to sync. Until rates are stamped again, this
            // loop is skipped.
            _clockRatesStamped = false;
        }

        // Two passes: vessels drawn BY a rail rebuild (landed, on the pad) move the system
        // anchor, so vessels that read that anchor must run after it has been rebuilt onto
        // them — both within this same tick.
        for (int pass = 0; pass < 2; pass++)
        {
            // Pass 0 takes only craft on rails or resting, and pass 1 takes the rest. The filter
            // below puts each vessel into exactly one pass.
            bool drawn = pass == 0;
            foreach (Vessel v in world.Vessels)
            {
                if (IsBubbleLocal(v)) continue;                       // owned by the live game
                if (!_remote.TryGetValue(v.Id, out var motion)) continue;
                if ((motion.Rails is not null || motion.Resting) != drawn) continue;
                // Ridden craft owns local presentation while its internal client pose is unknown.
                if (_localPresentation.Presents(v.Id)) continue;
                ulong vDomain = DomainOf(v);
                bool ownCopy;
                if (vDomain == _serverDomainId)
                {
                    // Server-domain craft use the server clock for both times and a send rate of
                    // 1.0.
                    motion.Apply(v, authorityNextTime, authorityNextTime, rate: 1.0,
                        _resolveAnchor, world, PresentationLeadSeconds);
                }
                else if (riddenDomain != 0 && vDomain == (ulong)riddenDomain)
                {
                    // A just-accepted room host sample is not drawn yet; the ridden craft is
                    // drawn later with the ordinary owner-clock path.
                    if (motion.AdvanceOwnerClock(
                        wallDt,
                        ReportedRate(vDomain, out var ridingRate),
                        double.NaN,
                        false,
                        ridingRate))
                        _riddenDraws.Add((v, motion));
                }
                else
                {
                    motion.ApplyOwnerClock(v, wallDt,
                        ReportedRate(vDomain, out var drawingRate),
                        double.NaN, false, drawingRate);
                }
                ownCopy = _syncGhostIds.Contains(v.Id);
                // Both operands are plain bools, so `|` and `&` give the logical result. Another
                // domain or a sync-ghost copy makes a ghost.
                v.Ghost = (vDomain != viewerDomain) | ownCopy;
                // Only a copy of our own domain that is still in the sync-ghost set is marked as
                // clearing.
                v.ClearingAfterSync = vDomain == viewerDomain & ownCopy;
                if (outOfSync)
                {
                    // Viewer-domain craft get NaN, and server-domain craft get 1.0. Other domains
                    // use their reported rate, falling back to 1.0 when that rate is NaN or
                    // infinite; for example, a reported 2.5 stays 2.5.
                    v.ClockRate =
                        vDomain != viewerDomain
                            ? vDomain == _serverDomainId
                                ? 1.0
                                : ReportedRate(vDomain) is var r && double.IsFinite(r) ? r : 1.0
                            : double.NaN;
                    v.ClockSampledEvalTime = world.EvalTime;
                    // This flag lets the in-sync branch above reset rates to NaN once, instead of
                    // walking every vessel on every tick.
                    _clockRatesStamped = true;
                }
            }
        }
    }

    /// <summary>
    /// Second phase of the motion pass, for ridden crafts only: draws each craft deferred by
    /// RefreshRemoteMotion on its owner clock, or on the local sim time while following the
    /// ridden craft.
    /// </summary>
    private void DrawRiddenCrafts()
    {
        if (_riddenDraws.Count == 0 || Session is null) return;
        WorldState world = ReplicaWorld;
        double wallDt = Math.Clamp(Session.LastWallDt, 0, 0.25);
        // Local sim time drives the draw only while riding and following the ridden craft.
        // Otherwise each craft plays back on its own owner clock.
        bool remoteSimulation = _riding && _followingRidden;
        for (int i = 0; i < _riddenDraws.Count; i++)
        {
            (Vessel vessel, RemoteMotion motion) = _riddenDraws[i];
            motion.DrawOwnerClock(
                vessel,
                wallDt,
                remoteSimulation ? world.SimTime : motion.OwnerPlaybackClock,
                remoteSimulation);
        }
        // Cleared after drawing, so a second call before the next motion pass draws nothing.
        _riddenDraws.Clear();
    }

    /// <summary>
    /// Marks every vessel of the session's world with whether it is drawn on another clock.
    /// </summary>
    private void RefreshClockGhosts()
    {
        // Journeys and riding journeys keep their own clock, so ghost marks are left untouched
        // there.
        if (Session is null || IsJourney || IsRidingJourney) return;    // journey: own clock
        WorldState world = Session.World;
        for (int i = 0; i < world.Vessels.Count; i++)
            MarkClockGhost(world.Vessels[i]);
    }

    /// <summary>Marks whether one vessel is drawn on another clock.</summary>
    private void MarkClockGhost(Vessel vessel)
    {
        vessel.Ghost = OnOtherClock(vessel);
        // The clearing mark is only ever set on a ghost. A vessel on the drawing clock always has
        // it false.
        vessel.ClearingAfterSync = vessel.Ghost && ClearingAfterSync(vessel);
    }

    /// <summary>
    /// Whether this vessel is measured on a clock that isn't the drawing clock: it belongs
    /// to another domain or is a sync ghost, and isn't bubble-local.
    /// </summary>
    private bool OnOtherClock(Vessel vessel)
    {
        if (IsBubbleLocal(vessel)) return false;
        return DomainOf(vessel) != ViewerDomain || _syncGhostIds.Contains(vessel.Id);
    }

    public bool PeerInBuilder(string peerId) => _buildingPeers.Contains(peerId);

    /// <summary>The craft this peer is flying right now, or null at their home.</summary>
    public string PeerActiveVesselId(string peerId)
        => _peerActive.TryGetValue(peerId, out var id) ? id : null;

    /// <summary>The structure this peer stands in, or null on the free map.</summary>
    public string PeerHomeVesselId(string peerId)
        => _peerHome.TryGetValue(peerId, out var id) ? id : null;

    /// <summary>True while this peer has the World Mission reader up.</summary>
    public bool PeerWatching(string peerId) => _watchingPeers.Contains(peerId);

    /// <summary>Which craft the host is flying — null at their home.</summary>
    public string HostActiveVesselId { get; private set; }

    /// <summary>True while the host has the World Mission reader up.</summary>
    public bool HostWatching { get; private set; }
    public string HostHomeVesselId { get; private set; }

    /// <summary>True while the host's private builder is open.</summary>
    public bool HostInBuilder { get; private set; }

    /// <summary>
    /// That peer's last measured ping, or NaN before one lands.
    /// </summary>
    public double PeerRttSeconds(string peerId) => _peerRtt.TryGetValue(peerId, out var s) ? s : double.NaN;

    // ---- actions we send ----

    /// <summary>
    /// Ask to fly a (free) vessel. The host's response (or refusal) clears the pending state.
    /// </summary>
    public void RequestLease(string vesselId) => RequestLease(vesselId, grab: false);

    /// <summary>
    /// The two lease asks: the plain one, and GRAB, which asks to take the vessel
    /// deliberately.
    /// </summary>
    private void RequestLease(string vesselId, bool grab)
    {
        if (State != Phase.Joined) return;
        var message = NetProtocol.Message("lease");
        // `req` tags the exchange so the host's grant or refusal can be matched to it.
        message["req"] = $"r{++_requestOrdinal}";
        message["vessel"] = vesselId;
        if (grab) message["grab"] = true;
        // Any earlier refusal text is cleared when a new lease request goes out.
        LastLeaseError = null;
        SendAuthorityMessage(message, PacketLane.Control);
    }

    /// <summary>
    /// True between sending a request for control and the host's verdict.
    /// </summary>
    public bool ControlRequestPending { get; private set; }

    /// <summary>
    /// The control request the owner is being asked about, or null. Cleared on answer and
    /// when the request closes.
    /// </summary>
    public SessionHost.ControlPromptInfo? ControlPrompt { get; private set; }

    /// <summary>
    /// Ask the owner for a turn at a vessel this joiner can see but doesn't own. The owner
    /// is prompted with Yes / No; the verdict rides back as a control result.
    /// </summary>
    public void RequestControl(string vesselId)
    {
        if (State != Phase.Joined) return;
        var message = NetProtocol.Message("control_request");
        message["vessel"] = vesselId;
        SendAuthorityMessage(message, PacketLane.Control);
    }

    /// <summary>Take the request back.</summary>
    public void CancelControlRequest()
    {
        if (State != Phase.Joined) return;
        var message = NetProtocol.Message("control_request");
        message["cancel"] = true;
        SendAuthorityMessage(message, PacketLane.Control);
        // Pending is cleared locally as soon as the cancel is sent, without waiting for the host's
        // reply.
        ControlRequestPending = false;
    }

    /// <summary>The owner's answer, from the prompt's Yes/No.</summary>
    public void AnswerControlPrompt(bool grant)
    {
        if (State != Phase.Joined || ControlPrompt is not { } prompt) return;
        var message = NetProtocol.Message("control_answer");
        message["vessel"] = prompt.VesselId;
        message["grant"] = grant;
        SendAuthorityMessage(message, PacketLane.Control);
        // The prompt is dropped as soon as the answer is sent, so a second answer to the same
        // prompt is never sent.
        ControlPrompt = null;
    }

    private void HandleControlPrompt(JsonObject message)
    {
        // A closed prompt clears ours only when it is about the same vessel.
        if (!NetProtocol.Bool(message, "open"))
        {
            // A close for some other vessel leaves the current prompt in place.
            if (ControlPrompt is { } prompt && prompt.VesselId == NetProtocol.Str(message, "vessel"))
                ControlPrompt = null;
            return;
        }
        ControlPrompt = new SessionHost.ControlPromptInfo(
            NetProtocol.Str(message, "vessel"),
            NetProtocol.Str(message, "from"),
            CleanName(NetProtocol.Str(message, "name")),
            0);
        NotifyLocal(Loc.F("{0} asks for the controls.", ControlPrompt.Value.RequesterName));
    }

    private void HandleControlResult(JsonObject message)
    {
        // `pending` while the owner decides; any other state clears the held request, and
        // its text, if any, is shown to the requester.
        string result = NetProtocol.Str(message, "state");
        // Any state other than "pending" ends the held request.
        ControlRequestPending = result == "pending";
        if (NetProtocol.OptStr(message, "text") is { Length: > 0 } note) NotifyLocal(note);
    }

    /// <summary>
    /// Give a vessel back to the host — you're done flying it. A release can't be refused.
    /// Only releases a vessel WE hold; anything else is a no-op.
    /// </summary>
    public void ReleaseLease(string vesselId)
    {
        // Releasing a vessel this client does not hold sends nothing and uses no request ordinal.
        if (State != Phase.Joined || !IsMine(vesselId)) return;
        var message = NetProtocol.Message("lease");
        message["req"] = $"r{++_requestOrdinal}";
        message["vessel"] = vesselId;
        message["release"] = true;
        SendAuthorityMessage(message, PacketLane.Control);
    }

    private static string EncodeForWire(GridBlueprint blueprint)
    {
        // A rocketeer's sketch is that rocketeer's own; strip it off the network weight.
        if (blueprint.ReferenceImage is not null || blueprint.LayerNames.Count > 0)
            blueprint = blueprint.With(
                referenceImage: null,
                clearReferenceImage: true,
                layerNames: GridBlueprint.NoLayerNames);
        return BlueprintShareCode.Encode(blueprint);
    }

    internal static string LaunchTooLargeRefusal
        => Loc.T("This rocket is too large to send to a shared world. Remove some drawn decals and try again.");

    private bool LaunchRequestFits(JsonObject request)
    {
        // Measure the exact final message before announcing a request, so an oversized
        // craft stays local.
        if (request.ToJsonString().Length <= MaximumLaunchRequestChars) return true;
        LastLaunchError = LaunchTooLargeRefusal;
        return false;
    }

    /// <summary>
    /// Asks the host to launch a blueprint again, replacing our own flown vessel.
    /// </summary>
    public void RequestRelaunch(GridBlueprint blueprint, string bodyId, string structureId,
        OrbitSpawn orbit = null, FlightProgramLaunch automation = null)
    {
        if (State != Phase.Joined || Session is null) return;
        string flown = Session.World.ActiveVesselId;
        string bp = EncodeForWire(blueprint);
        var message = NetProtocol.Message("launch");
        // The ordinal is only peeked here and committed after the size check, so a launch refused
        // as too large never uses up a request id. A refusal leaves the next request with the same
        // tag.
        message["req"] = $"l{_launchRequestOrdinal + 1}";
        message["bp"] = bp;
        message["body"] = bodyId;
        message["structure"] = structureId;
        NetProtocol.WriteOrbit(message, orbit);
        NetProtocol.WriteProgram(message, automation);
        WriteViewedSystem(message);
        // Relaunch replaces our own flown vessel.
        if (IsMine(flown)) message["replace"] = flown;
        if (!LaunchRequestFits(message)) return;
        _launchRequestOrdinal++;
        _pendingLaunchRequestId = message["req"]!.GetValue<string>();
        _pendingLaunchBlueprint = blueprint;
        // A relaunch never carries a colony pad. Only RequestLaunch decodes one.
        _pendingLaunchColonyPad = null;
        RememberRequestedSite(bodyId, structureId, orbit);
        LastLaunchError = null;
        _launchAwaitingCraftId = null;
        SendAuthorityMessage(message, PacketLane.Control);
        Session?.EndSpectateForOwnLaunch();
        // Warm the target body's system now rather than on arrival.
        WarmSystemOf(bodyId);
    }

    /// <summary>Why the last lease request was refused, or null.</summary>
    public string LastLeaseError { get; private set; }

    /// <summary>True if this session is responsible for the crew member (shared pool + world owner).</summary>
    public bool IsMyCrew(string crewMemberId)
    {
        WorldState world = Session?.World;
        // An entry in the world's crew owners decides the answer. The local id set is consulted
        // only when there is no session or no entry.
        if (world is not null && world.CrewOwners.TryGetValue(crewMemberId, out string owner))
            return owner == OwnerKey;
        return _myCrewIds.Contains(crewMemberId);
    }

    /// <summary>True while a vessel is the flight this client flies or just lost.
    /// <see cref="_lostActiveId"/> covers the instant before our own Active has moved.</summary>
    private bool IsOwnFlight(string vesselId)
        => vesselId is not null && (vesselId == _lostActiveId ||
            (Session is not null && vesselId == Session.World.ActiveVesselId));

    /// <summary>
    /// Applies the effects that were waiting and clears the backlog.
    /// </summary>
    private void FlushPendingEffects(WorldState world)
    {
        if (_pendingEffects.Count == 0) return;
        // Effects apply in arrival order, and the backlog is cleared only after all of them have
        // run.
        for (int i = 0; i < _pendingEffects.Count; i++)
        {
            SimEvent effect = _pendingEffects[i];
            // Journeys apply replicated terrain effects to their source; otherwise the
            // effect is applied to the world and recorded in its events.
            if (IsJourney && IsReplicatedTerrainEffect(effect)) ApplyJourneySourceEffect(effect);
            else
            {
                ReplicatedTerrainResolver.Apply(world, effect);
                world.SimEvents.Add(effect);
            }
        }

        _pendingEffects.Clear();
    }

    /// <summary>
    /// The rotating parts presentation for a remote vessel, or null when the vessel is
    /// drawn locally or has no remote record.
    /// </summary>
    internal MovingPartPresentation MovingPartsFor(Vessel vessel)
    {
        // A vessel inside the local bubble during a journey flies locally.
        if (IsJourney && IsBubbleLocal(vessel)) return null;

        // Local presentation takes precedence over a remote record, and both cases return null.
        return _localPresentation.Presents(vessel.Id) ||
            !_remote.TryGetValue(vessel.Id, out RemoteMotion motion)
                ? null
                : motion.MovingParts;
    }

    /// <summary>The host's rails for a remote vessel, or null.</summary>
    internal RailsState RemoteRailsFor(string vesselId)
        => _remote.TryGetValue(vesselId, out RemoteMotion motion) ? motion.Rails : null;

    /// <summary>
    /// The newest time this record draws from. NaN with no record.</summary>
    internal double RemoteNewestTime(string vesselId)
        => _remote.TryGetValue(vesselId, out RemoteMotion motion) ? motion.NewestTime : double.NaN;

    public string DebugRemote(string vesselId)
        => _remote.TryGetValue(vesselId, out RemoteMotion motion)
            ? motion.DebugState
            : "no record";

    /// <summary>
    /// The host's clock offset. Exposed for tests and the sim's diagnostics.
    /// </summary>
    public double HostClockOffset => _hostClock.Offset;

    /// <summary>The furthest point the next tick can reach (the world's sim time extrapolated
    /// forward at the last measured wall step times warp). Render-only — never stored.</summary>
    private double LocalNext => Session is null
        ? 0
        : Session.World.SimTime + Session.LastWallDt * Session.Sim.TimeWarp.EffectiveRate;

    /// <summary>
    /// The clock a vessel is measured on: every craft here rides the host's clock.
    /// </summary>
    private double OwnerNow(Vessel _) => _hostClock.OwnerNow(Session.World.SimTime);

    /// <summary>
    /// Resolves an id for remote motion's anchor search from the replica world, unless it is
    /// presented locally.
    /// </summary>
    private Vessel ResolveAnchor(string id)
    {
        if (!_localPresentation.Presents(id))
            return ReplicaWorld?.ById(id);
        return null;
    }

    /// <summary>
    /// Whether a vessel may anchor to `other`. Anchoring never fences on clock ownership.
    /// </summary>
    private static bool MayAnchorTo(Vessel other) => true;

    /// <summary>Writes each remote motion's last trace line, prefixed "guest,".</summary>
    public void WriteMotionTrace(TextWriter writer)
    {
        foreach ((string _, RemoteMotion motion) in _remote)
        {
            string line = motion.LastTrace;
            // Motions with no trace yet write no line.
            if (line is not null) writer.WriteLine("guest," + line);
        }
    }

    // ---- local action API (what the game calls when a player acts) ----

    /// <summary>
    /// Asks the host to launch a blueprint at a body's structure as a new flight.
    /// </summary>
    public void RequestLaunch(GridBlueprint blueprint, string bodyId, string structureId)
        => RequestLaunch(blueprint, bodyId, structureId, replaceVesselId: null);

    /// <param name="replaceVesselId">One of our own vessels for the host to replace, or null
    /// for a new flight.</param>
    public void RequestLaunch(
        GridBlueprint blueprint,
        string bodyId,
        string structureId,
        string replaceVesselId) =>
        RequestLaunch(blueprint, bodyId, structureId, replaceVesselId, orbit: null);

    public void RequestLaunch(
        GridBlueprint blueprint,
        string bodyId,
        string structureId,
        string replaceVesselId,
        OrbitSpawn orbit,
        FlightProgramLaunch automation = null)
    {
        if (State != Phase.Joined) return;
        string bp = EncodeForWire(blueprint);
        var message = NetProtocol.Message("launch");
        // `req` tags every launch, so a refusal can be matched to the launch it refused.
        message["req"] = $"l{_launchRequestOrdinal + 1}";
        message["bp"] = bp;
        message["body"] = bodyId;
        message["structure"] = structureId;
        NetProtocol.WriteOrbit(message, orbit);
        NetProtocol.WriteProgram(message, automation);
        WriteViewedSystem(message);
        // Only our own vessel may be named for replacement.
        if (replaceVesselId is not null && IsMine(replaceVesselId)) message["replace"] = replaceVesselId;
        if (!LaunchRequestFits(message)) return;
        // The ordinal is committed only now, once the request is known to fit. The pending id then
        // matches the sent `req` exactly.
        _launchRequestOrdinal++;
        _pendingLaunchRequestId = message["req"].GetValue<string>();
        _pendingLaunchBlueprint = blueprint;
        // A pad is kept only for a non-orbital launch whose site decodes as a colony pad.
        _pendingLaunchColonyPad = orbit is null && ColonyPad.TryDecode(bodyId, structureId, out ColonyPad pad)
            ? pad
            : null;
        RememberRequestedSite(bodyId, structureId, orbit);
        LastLaunchError = null;
        _launchAwaitingCraftId = null;
        SendAuthorityMessage(message, PacketLane.Control);
        // Launching our own craft ends any spectating.
        Session?.EndSpectateForOwnLaunch();
    }

    /// <summary>
    /// Adds the system this client is viewing to a request, when known.
    /// </summary>
    private void WriteViewedSystem(JsonObject request)
    {
        if (OmitViewedSystemForTest) return;
        string viewed = ReplicaWorld?.Galaxy.CurrentSystemId;
        // An empty system id is omitted just like a missing one.
        if (viewed is not null && viewed.Length > 0) request[ViewedSystemKey] = viewed;
    }

    /// <summary>
    /// Suppresses <see cref="ViewedSystemKey"/> on requests. No runtime caller wants it;
    /// tests own it.
    /// </summary>
    internal bool OmitViewedSystemForTest { get; set; }

    /// <summary>
    /// Remembers the requested launch site before the host answers. Skipped for shared pad
    /// sites without an orbit; an orbital launch keeps the orbit instead of a structure.
    /// </summary>
    private void RememberRequestedSite(string bodyId, string structureId, OrbitSpawn orbit)
    {
        if (Session is null || string.IsNullOrEmpty(bodyId) ||
            (orbit is null && ColonyPad.IsPadSite(structureId))) return;
        // An orbital launch stores the orbit with no structure; a surface launch stores the
        // structure.
        Session.OwnLaunchSite = new TeleportDestination(bodyId, orbit is null ? structureId : null, orbit, null);
    }

    /// <summary>
    /// The site a launch message names, kept only when this world still has that body.
    /// </summary>
    private static TeleportDestination KnownSite(JsonObject message, WorldState world)
    {
        TeleportDestination site = NetProtocol.ReadLaunchSite(message);
        // A site naming a body this world doesn't have is treated as no site.
        return site is not null && world.SolarSystem.TryById(site.BodyId) is not null ? site : null;
    }

    /// <summary>
    /// The id of our last launched craft, or null. Read-once.
    /// </summary>
    public string TakeLaunchedVesselId()
    {
        string id = LastLaunchedVesselId;
        // Cleared on read, so each launched id is handed out once.
        LastLaunchedVesselId = null;
        return id;
    }

    /// <summary>Leave the game gracefully.</summary>
    public void Leave()
    {
        // Pending join, checkpoint, route setup and reconnect are all torn down before the link
        // closes, so no rejoin starts after leaving.
        EndJoinAttempt("Left before the join finished.");
        DisposeAuthorityCheckpoint();
        _rtcRouteSetup?.Dispose();
        _rtcRouteSetup = null;
        CancelReconnectAttempt();
        _rejoining = false;
        if (_link.IsOpen)
        {
            // The goodbye is sent before closing, and only while the link is still open.
            _link.Send(NetProtocol.Message("bye").ToJsonString());
            _link.Close();
        }
        // Disconnected is set last, even when the link was already closed.
        State = Phase.Disconnected;
    }
}
