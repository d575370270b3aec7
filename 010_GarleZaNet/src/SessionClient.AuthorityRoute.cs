/*
 * Installs authority checkpoints from the host and runs the packet route that carries them and the
 * live stream that follows. InstallAuthorityCheckpointCore picks one install path: resume marker,
 * journey destination, journey source, route migration (keeping the local flight or restoring the
 * replica), rejoin, or a first join that builds a new GameSession. DrainAuthorityPackets reads
 * game packets from _packetSession and sends each one to reliable message handling, group
 * replication, motion records, input progress or control handling. ConfigurePacketRoute,
 * PumpPacketRoutes and BeginPacketRoute bring up a newer route generation, suspend the message
 * framing and start a checkpoint transfer, whose decoded blob comes back through the install path.
 * DisposeAuthorityCheckpoint tears down the transfer, the packet session, the peer and the route
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
using GarleZa.Persistence;

namespace GarleZa.Net;

public sealed partial class SessionClient
{
    // A route-resume marker carries no checkpoint: it resumes the installed
    // authority stream of the current session. Any other blob is a checkpoint
    // that is decoded and installed below.
    private bool InstallAuthorityCheckpointCore(ReadOnlyMemory<byte> packed, ulong structureRevision)
    {
        // Markers are checked before the session and content checks below, so a resume needs no
        // content context; ResumeAuthorityRoute does its own guarding.
        if (RouteResumeMarker.IsMarker(packed.Span))
            return ResumeAuthorityRoute(packed.Span);
        // Without a session or a content context there is nothing to decode the packed records
        // against, so the blob is refused.
        if (Session == null || _checkpointContent == null) return false;

        // A checkpoint already decoded by the transfer is taken as is;
        // otherwise the packed records are decoded against the current
        // content context.
        var welcome = TakeDecodedCheckpoint(packed, out var decoded) ? decoded! :
            DecodeAuthorityCheckpoint(packed.Span, CheckpointDecodeSim,
                _checkpointContent, _checkpointAddress);
        // A failed decode yields null and returns false before any client state has been changed.
        if (welcome is null) return false;
        // The route's message framing is reset only when no environment refresh is pending; a
        // refresh keeps the current framing.
        if (_environmentRefresh == null) _packetMessages.ResetRoute();

        // A destination refresh is a point-in-time restore of another
        // simulator.
        if (_journeyDestination != null)
        {
            // Queued replicated terrain effects are dropped first; the destination install then
            // takes the encounter and revision, and its result is returned as is.
            _pendingEffects.RemoveAll(effect => IsReplicatedTerrainEffect(effect));
            return InstallJourneyDestination(welcome.Encounter, structureRevision);
        }
        if (IsJourney && !_routeMigration)
        {
            // The journey's own sim replaces the journey source directly.
            _pendingEffects.RemoveAll(effect => IsReplicatedTerrainEffect(effect));
            ReplaceJourneySource(welcome.Encounter.State);
            _authorityEncounter = welcome.Encounter;
            InstallLockRules(welcome.Encounter.State, welcome.Encounter);
            _authorityStructureRevision = structureRevision;
            ForgetAwaitedArt();
            _authorityMotionSequences.Clear();
            _authorityStates.Reset();
            _localPresentation.Reset();
            _groupReplication.Reset();
            // The server clock is rebased on the checkpoint: clock time becomes its sim time and
            // the group floor sits GroupFloorToleranceSeconds earlier, e.g. sim time 500 with a
            // tolerance of 2 gives a floor of 498.
            _serverDomainId = _checkpointAddress.Domain;
            _serverClockTime = welcome.Encounter.State.SimTime;
            _groupFloorTime = _serverClockTime - GroupFloorToleranceSeconds;
            // Host clock sync state is cleared so no sample from the previous source carries over;
            // NaN and negative infinity leave the pending sim time and offset with no value.
            _hostClock.Reset();
            _clockSynchronized = false;
            _clockSlew = 0;
            _holdingForSkip = false;
            _pendingClockSim = double.NaN;
            _clockOffset = double.NegativeInfinity;
            // The welcome's flags are reread; the focus revision changes only when the counter is
            // present and non-zero, otherwise the earlier value stays.
            if (_checkpointWelcome is { } welcomeMsg)
            {
                _hostJourneys = NetProtocol.Bool(welcomeMsg, "journeys");
                HostSpectatesAcrossSystems = NetProtocol.Bool(welcomeMsg, "spectateAcross");
                if (SessionHost.ReadAuthorityCounter(
                    welcomeMsg, "focus", out var focus) && focus != 0)
                    _authorityFocusRevision = focus;
            }
            // This path leaves leases, focus, remote tracking and rejoin bookkeeping untouched.
            return true;
        }

        if (_routeMigration)
        {
            // A migration checkpoint with structure revision zero is refused.
            if (structureRevision == 0) return false;
            // While out of sync or riding a journey, the local flight is kept
            // and only the authority bookkeeping is replaced.
            if (OutOfSync || IsRidingJourney)
            {
                // Outside a journey, an environment refresh is installed into the live sim, and
                // replicated terrain effects are purged from both the pending queue and the
                // world's sim events.
                if (_environmentRefresh != null && !IsJourney)
                {
                    CanonicalBubbleEnvironmentRefresh.Install(Session!.Sim,
                        welcome.Encounter.State);
                    _pendingEffects.RemoveAll(effect => IsReplicatedTerrainEffect(effect));
                    Session!.World.SimEvents.RemoveAll(effect =>
                        IsReplicatedTerrainEffect(effect));
                }
                // In a journey only the pending queue is purged; the world's sim events are left
                // alone.
                if (IsJourney)
                    _pendingEffects.RemoveAll(effect => IsReplicatedTerrainEffect(effect));
                // Unlike the full restore below, _remote, leases, focus, navigation and
                // _authorityVesselDomains are not reset here.
                KeepBubbleThroughRouteCheckpoint(welcome.Encounter.State);
                _authorityEncounter = welcome.Encounter;
                InstallLockRules(welcome.Encounter.State, welcome.Encounter);
                _authorityStructureRevision = structureRevision;
                ForgetAwaitedArt();
                _authorityMotionSequences.Clear();
                _authorityStates.Reset();
                _localPresentation.Reset();
                _groupReplication.Reset();
                return true;
            }

            // Focus, spectate fields and navigation are captured before RestoreReplica overwrites
            // the world, so they can be reapplied afterwards.
            string? previousFocusId = Session!.World.ActiveVesselId;
            _pendingEffects.RemoveAll(effect => IsReplicatedTerrainEffect(effect));
            string? previousSpectatePeerId = Session.SpectatingPeerId;
            string? previousSpectateVesselId = Session.SpectatingVesselId;
            string? previousSpectateReturnId = Session.SpectateReturnVesselId;
            PilotNavigationState savedNavigation = Session.World.Navigation
                .Snapshot(null);
            // Vessels owned before the restore are recorded with ordinal comparison, so vessels
            // newly leased to this peer can be found later.
            var previousOwnedIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var vessel in Session.World.Vessels)
                if (IsMine(vessel.Id)) previousOwnedIds.Add(vessel.Id);

            // The replica is restored first, then the last rules are reapplied to it; safe zones
            // are restored from the refresh only when one is pending.
            Session.RestoreReplica(welcome.Encounter.State);
            ReapplyLastRules(Session.World);
            if (_environmentRefresh is { } refresh)
                Session.SafeZones.Restore(Session.World, refresh.SafeZones);
            _authorityEncounter = welcome.Encounter;
            InstallLockRules(welcome.Encounter.State, welcome.Encounter);
            // Remote tracking, departed motions and held motion belong to the replaced replica and
            // are cleared.
            _remote.Clear();
            _departedMotions.Clear();
            ClearHeldMotion();

            // Reconstruct the ownership map only from the committed replica.
            string? newlyAssignedOwnFocusId = null;
            // Leases are rebuilt from the replica: a null owner removes the entry, otherwise the
            // owner is stored. The first vessel in world order that is newly owned by this peer
            // becomes the focus candidate, e.g. previously owned {A}, replica leases A and B to
            // PeerId, so B is chosen.
            foreach (var vessel in Session.World.Vessels)
            {
                if (vessel.LeaseOwnerId == null) _leases.Remove(vessel.Id);
                else _leases[vessel.Id] = vessel.LeaseOwnerId;
                if (vessel.LeaseOwnerId == PeerId && !previousOwnedIds.Contains(vessel.Id)
                    && newlyAssignedOwnFocusId == null)
                    newlyAssignedOwnFocusId = vessel.Id;
            }
            foreach (var vessel in Session.World.Vessels)
                MarkOwnership(vessel);
            // The id salt is this peer's id, or empty when PeerId is null.
            Session.World.VesselIdSalt = PeerId ?? "";
            // Focus precedence: the newly assigned own vessel unless it is an obsolete launch
            // focus; else the previous focus with its spectate fields, if it still exists; else
            // whatever the restore left.
            if (newlyAssignedOwnFocusId != null &&
                !IsObsoleteLaunchFocus(newlyAssignedOwnFocusId))
                FocusBySession(Session.World, newlyAssignedOwnFocusId);
            else if (Session.World.ById(previousFocusId) != null)
            {
                Session.World.ActiveVesselId = previousFocusId;
                Session.SpectatingPeerId = previousSpectatePeerId;
                Session.SpectatingVesselId = previousSpectateVesselId;
                Session.SpectateReturnVesselId = previousSpectateReturnId;
            }

            _authorityStructureRevision = structureRevision;
            ForgetAwaitedArt();
            _authorityMotionSequences.Clear();
            _authorityVesselDomains.Clear();
            _authorityStates.Reset();
            _localPresentation.Reset();
            _groupReplication.Reset();
            // The navigation selection saved before the restore is copied back, and only then is
            // the sim reset after the rewind and the awaited launch completed.
            Session.World.Navigation.CopyFrom(savedNavigation, null);
            Session.Sim.ResetAfterRewind();
            CompleteAwaitedLaunch();
            return true;
        }

        // Initial join, where the first checkpoint replaces the bootstrap era.
        if (_checkpointWelcome == null || _checkpointSave == null) return false;
        // A first join needs both the welcome message and the save; without either, nothing is
        // installed.
        var save = _checkpointSave;
        var old = Session;
        // Once a baseline has been installed, later checkpoints outside migration take this rejoin
        // path, which keeps the session object.
        if (_hasInstalledAuthorityBaseline)
        {
            // A rejoin keeps the existing client session and replaces its replica.
            bool spectating = old.IsSpectating;
            string? spectateReturnId = old.SpectateReturnVesselId;
            old.RestoreReplica(welcome.Encounter.State);
            ReapplyLastRules(old.World);
            _authorityEncounter = welcome.Encounter;
            InstallLockRules(welcome.Encounter.State, welcome.Encounter);
            _remote.Clear();
            _departedMotions.Clear();
            ClearHeldMotion();

            foreach (var vessel in old.World.Vessels) MarkOwnership(vessel);
            old.World.VesselIdSalt = PeerId ?? "";
            // Safe zones come from the pending refresh when there is one, else from the welcome's
            // "safeZones" entry; the as cast yields null when that entry is not a JSON object.
            old.SafeZones.Restore(old.World, _environmentRefresh?.SafeZones ??
                _checkpointWelcome["safeZones"] as JsonObject);
            // ResetAuthoritySession refocuses on the host pilot or an own vessel, so returning
            // from spectate has to follow it.
            ResetAuthoritySession(_checkpointWelcome);
            if (spectating)
                ReturnFromSpectateAfterRejoin(old, spectateReturnId);
            return true;
        }
        // The new session runs the checkpoint's simulator; only the restart and history fields
        // listed here are carried over from the old session.
        var fresh = new GameSession(welcome.Encounter.CheckpointSimulator())
        {
            // These fields identify restart/history, not replicated state.
            StartBodyId = save.StartBodyId,
            StartStructureId = save.StartStructureId,
            OwnLaunchSite = old.OwnLaunchSite,
            LaunchBlueprint = old.LaunchBlueprint,
            LaunchVesselId = old.LaunchVesselId,
            LaunchColonyPad = old.LaunchColonyPad,
            DeletedFlight = old.DeletedFlight,
            SaveName = old.SaveName,
            InBuilder = old.InBuilder,
            Log = old.Log
        };
        // The client and chat are attached before Session is swapped, and every step after the
        // swap works on fresh.
        fresh.AttachClient(this);
        fresh.TakeChatFrom(old);
        Session = fresh;
        _authorityEncounter = welcome.Encounter;
        InstallLockRules(welcome.Encounter.State, welcome.Encounter);
        // With this set, the next non-migration checkpoint on this client takes the rejoin branch
        // instead of building a session.
        _hasInstalledAuthorityBaseline = true;
        _remote.Clear();
        _departedMotions.Clear();
        ClearHeldMotion();

        foreach (var vessel in fresh.World.Vessels) MarkOwnership(vessel);
        fresh.World.VesselIdSalt = PeerId ?? "";
        fresh.SafeZones.Restore(fresh.World, _environmentRefresh?.SafeZones ??
            _checkpointWelcome["safeZones"] as JsonObject);
        ResetAuthoritySession(_checkpointWelcome);
        // Rules cached before a session existed are applied once to the new world and then
        // cleared.
        if (_pendingRules is { } cachedRules)
        {
            _pendingRules = null;
            ApplyRules(cachedRules, fresh.World.SharedRules);
            ApplyCheats(cachedRules, fresh.World);
        }
        return true;
    }

    private bool ResumeAuthorityRoute(ReadOnlySpan<byte> marker)
    {
        // A resume is accepted only during a route migration with an installed baseline and a
        // readable marker whose session matches the checkpoint address.
        if (!_routeMigration || Session == null || !_hasInstalledAuthorityBaseline ||
            !RouteResumeMarker.TryRead(marker, out var session, out var authority) ||
            session != _checkpointAddress.Session)
            return false;

        // The framing suspended by BeginPacketRoute resumes; state-frame decoding and group
        // replication restart from clean state, and the resume is counted.
        _packetMessages.ResumeRoute();
        _authorityStates.Reset();
        _groupReplication.Reset();
        RouteResumes++;
        return true;
    }

    internal long RouteResumes { get; private set; }
    private void DrainAuthorityPackets()
    {
        // Draining runs only while joined and while the packet session can play.
        if (State != Phase.Joined || _packetSession?.CanPlay != true) return;
        _joinedMotion.Expire(RealTime());

        // At most HeldMotionCrafts packets are read per call; the loop ends early once no packet
        // is waiting.
        for (int received = 0; received < HeldMotionCrafts; received++)
        {
            if (!_packetSession.TryReceiveGame(_authorityRoutePacket, out var header,
                out int length)) break;
            // Each arrival time is recorded before the framing layer classifies the packet.
            _lastRouteMessageReal = RealTime();
            var packet = _authorityRoutePacket.AsSpan(0, length);
            var decoded = _packetMessages.Receive(header.Lane, packet, out var control);
            if (decoded == SessionMessageReceive.Complete)
            {
                try
                {
                    // A complete message already covered by a pending environment refresh is
                    // skipped. _handlingRouted is set only around Handle and cleared in finally,
                    // and any exception except OutOfMemoryException is logged and the message
                    // dropped.
                    if (IsCoveredByEnvironmentRefresh(control))
                        continue;
                    _handlingRouted = true;
                    Handle(control);
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    Log?.Invoke("Dropped a malformed host message (" +
                        $"{NetProtocol.TypeOf(control)}): {e.GetType().Name}: {e.Message}");
                }
                finally { _handlingRouted = false; }
                // Handle may leave the joined phase or end play, so draining stops rather than
                // reading on a dead session.
                if (State != Phase.Joined || _packetSession?.CanPlay != true) return;
                continue;
            }
            // Partial and consumed packets need nothing more, an invalid one aborts the whole
            // session, and anything else is not a session message and goes to the checks below.
            switch (decoded)
            {
                case SessionMessageReceive.Partial: break;
                case SessionMessageReceive.Consumed: break;
                case SessionMessageReceive.Invalid:
                    _packetSession.Abort("Invalid reliable session message.");
                    return;
                default:
                    var replicationResult = _groupReplication.Receive(_packetSession,
                        RealTime(), header.Lane, packet);
                    // Group replication gets first claim; only packets it reports as NotContent
                    // are read as motion or control.
                    if (replicationResult != RuntimeContentReceive.NotContent) break;
                    if (header.Lane == PacketLane.Motion)
                    {
                        if (MotionFragments.IsBundle(packet))
                        {
                            // Each bundled record has its own try, so one malformed record is
                            // logged and the rest of the bundle is still read.
                            int off = 0;
                            while (MotionFragments.TryNextBundled(packet, ref off,
                                out ulong seq, out var rec))
                                try { ReceiveRtcMotion(rec, seq); }
                                catch (Exception e) when (
                                    e is not OutOfMemoryException)
                                {
                                    Log?.Invoke("Dropped a malformed motion record: " +
                                        e.GetType().Name + ": " + e.Message);
                                }
                        }
                        else if (packet.Length > 0 &&
                            packet[0] == HeldMotionPerCraft)
                        {
                            // A packet whose first byte is HeldMotionPerCraft goes to
                            // joined-motion reassembly and is applied only when Receive reports a
                            // complete record.
                            if (_joinedMotion.Receive(packet, RealTime(),
                                    out ulong singleSeq, out var rec))
                                try { ReceiveRtcMotion(rec, singleSeq); }
                                catch (Exception e) when (
                                    e is not OutOfMemoryException)
                                {
                                    Log?.Invoke("Dropped a malformed motion record: " +
                                        e.GetType().Name + ": " + e.Message);
                                }
                        }
                        else if (_authorityInput?.Inputs.TryApplyProgressPacket(packet)
                            == true)
                            HearAuthorityTick(_authorityInput.Inputs.Progress.Tick,
                                RealTime());
                    }
                    else if (header.Lane == PacketLane.Control)
                    {
                        // On the control lane, forwarded pilot inputs are told apart by their
                        // codec; every other control packet is offered as a command
                        // acknowledgement.
                        if (ForwardedPilotInputCodec.IsPacket(packet))
                            ReceiveForwardedInputs(packet);
                        else
                            _authorityInput?.Commands.TryAcknowledgePacket(packet);
                    }
                    break;
            }
        }
    }

    internal long ForwardedInputPacketsReceived { get; private set; }
    internal long ForwardedInputPacketsRefused { get; private set; }
    internal long DebugForwardedApplied => _localPresentation.ForwardedApplied;

    private void ReceiveForwardedInputs(ReadOnlySpan<byte> packet)
    {
        // A packet is refused if it cannot be read, if no authority input exists, or if its domain
        // or epoch differs from the input's address. _forwardedEntries is a scratch list, cleared
        // on both paths.
        if (!ForwardedPilotInputCodec.TryRead(packet, out ulong domain,
                out ulong epoch, _forwardedEntries) ||
            _authorityInput is not { } input ||
            domain != input.Inputs.Address.Domain ||
            epoch != input.Inputs.Address.Epoch)
        {
            ForwardedInputPacketsRefused++;
            _forwardedEntries.Clear();
            return;
        }
        ForwardedInputPacketsReceived++;
        for (int i = 0; i < _forwardedEntries.Count; i++)
        {
            var entry = _forwardedEntries[i];
            // The local pilot's own inputs are not observed again.
            if (entry.Binding.PilotId == PeerId) continue;
            _localPresentation.ObserveForwarded(in entry);
        }
        _forwardedEntries.Clear();
    }

    private void DisposeAuthorityCheckpoint()
    {
        if (Session != null) Session.World.PrivateInterstellarAuthority = false;
        ForgetJoinInstall();
        _checkpointTransfer?.Dispose();
        // The packet session is disposed before the peer check; because _packetSession is nulled
        // only afterwards, the peer is disposed here only when no packet session existed.
        _packetSession?.Dispose();
        // Joined packet states normally retain sole ownership of the RTC peer.
        // A peer that was never handed to a packet session is disposed here.
        if (_packetSession == null) _joinedPacketPeer?.Dispose();
        _checkpointTransfer = null;
        _packetSession = null;
        _packetMessages.Clear();
        _joinedPacketPeer = null;
        _checkpointContent = null;
        _checkpointWelcome = null;
        _checkpointSave = null;
        _routeMigration = false;
        _routeMigrationNative = false;
        _packetRouteNative = false;
        _routeFailureLogged = false;
        _routeLostSince = double.NaN;
        _environmentRefresh = null;
        _installedEnvironmentRefresh = null;
        _rtcRouteSetup?.Dispose();
        _rtcRouteSetup = null;
        _localPresentation.Reset();
        _authorityStates.Reset();
        _groupReplication.Reset();
        _groupReplication.Unbind();
    }

    private void ConfigurePacketRoute(JsonObject message)
    {
        // A route request is acted on only when joined, the route is a non-empty GUID in "N"
        // format, and the generation is at least 2 and newer than the current one. E.g. current 2
        // and message 3 starts a setup; message 2 is ignored. The cast is applied only after the
        // check for 2 or more.
        int generation = NetProtocol.Int(message, "packetRtcGeneration");
        // Only a newer generation of the joined packet session may ask this
        // client to (re)connect.
        if (State == Phase.Joined && _packetSession != null &&
            Guid.TryParseExact(NetProtocol.Str(message, "packetRtc"), "N",
                out var route) && route != Guid.Empty &&
            generation >= 2 && (uint)generation > _packetSession.Generation)
        {
            // A setup that is already running is replaced, and the host is told with
            // packet_rtc_ready carrying the same route and generation.
            _rtcRouteSetup?.Dispose();
            _rtcRouteSetup = new SessionRtcRouteSetup(route, (uint)generation,
                _link, RtcInputFactory, RealTime(), false);
            var ready = NetProtocol.Message("packet_rtc_ready");
            ready["route"] = route.ToString("N");
            ready["generation"] = generation;
            _link.Send(ready.ToJsonString());
        }
    }

    private void PumpPacketRoutes()
    {
        // Leaving the joined phase, host absence or a closed link discards any setup in progress.
        if (State != Phase.Joined || HostAway || !_link.IsOpen)
        {
            _rtcRouteSetup?.Dispose();
            _rtcRouteSetup = null;
            return;
        }
        if (_rtcRouteSetup is not { } setup) return;
        if (_checkpointTransfer != null)
        {
            // A generation switch cannot atomically carry a checkpoint.
            return;
        }
        setup.Pump(_link, RealTime());
        // An opened peer is taken only once the framing has no queued bytes; otherwise pumping
        // continues on later calls. BeginPacketRoute receives the peer, and the setup is then
        // disposed.
        if (_packetMessages.QueuedBytes == 0 && setup.TryTakeOpen(out var peer))
        {
            BeginPacketRoute(peer, setup.Generation, native: true);
            setup.Dispose();
            _rtcRouteSetup = null;
        }
        else if (setup.Failed)
        {
            setup.Dispose();
            _rtcRouteSetup = null;
        }
    }

    private void BeginPacketRoute(IPacketPeer route, uint generation, bool native,
        bool initialRefresh = false)
    {
        // Only a generation newer than the current packet session's is attached; older or equal
        // requests are ignored.
        if (Session == null || _packetSession == null ||
            generation <= _packetSession.Generation) return;
        if (route.State != PacketPeerState.Open)
        {
            Log?.Invoke("Packet route could not start: it closed before it was attached (" +
                (route.FailureReason ?? route.State.ToString()) + ")");
            // A failed resume may be the long-installed direct peer, which is
            // not disposed here.
            if (!ReferenceEquals(route, _joinedPacketPeer)) route.Dispose();
            return;
        }
        // Each new route gets a fresh transfer and content context; the checkpoint it brings back
        // is installed as a migration unless this is the initial refresh.
        _checkpointTransfer?.Dispose();
        _checkpointContent = new EncounterContentContext(
            CheckpointDecodeSim, AcceptContentDifferences);
        _routeMigration = !initialRefresh;
        _routeMigrationNative = native;
        // Suspend, but do not retire, the framing until the new route resumes.
        _packetMessages.SuspendRoute();
        _packetSession.Attach(route, generation, RealTime());
        NotePacketRoute(route, native);
        // The transfer accepts a checkpoint of up to 64 * 1024 * 1024 = 67,108,864 bytes.
        _checkpointTransfer = CheckpointTransfer.Receive(_packetSession, RealTime(), 64 * 1024 * 1024);
        _routeFailureLogged = false;
        JoinStatus = native ? Loc.T("Switching to the direct packet route...")
            : Loc.T("Restoring the relay packet route...");
    }

    public StageEditRoute RouteStageEdit(Vessel vessel, in StageEdit edit)
    {
        // When not joined, edits are local if there is no session and refused otherwise; during
        // sync, or while leaving after a bubble request, they are refused.
        if (State != Phase.Joined) return Session == null ? StageEditRoute.Local : StageEditRoute.Refused;
        if (SyncState == SyncPhase.Syncing || (SyncState == SyncPhase.Leaving &&
                _bubbleRequestSent))
            return StageEditRoute.Refused;
        if (IsBubbleLocal(vessel)) return StageEditRoute.Local;
        // Remote edits need the current authority vessel, owned by this peer, with input progress
        // not revoked.
        if (_authorityInput is not { } input || _authorityVessel != vessel.Id ||
            !IsMine(vessel.Id) || input.Inputs.HasProgress && input.Inputs.Progress.Revoked)
            return StageEditRoute.Refused;
        // A successful enqueue stores the input and sequence in _lastStageEdit, which
        // PredatesStageEdit reads, and returns Sent through the tuple's second item.
        return input.EnqueueStageEdit(edit, out ulong sequence)
            ? (_lastStageEdit = (input, sequence), StageEditRoute.Sent).Item2
            : StageEditRoute.Refused;
    }

    // Edits are only authoritative while the live pilot still owns this craft.
    private bool PredatesStageEdit(string? vesselId)
    {
        // Only the last edit sent on the current authority input, for the authority vessel,
        // counts.
        if (vesselId != _authorityVessel ||
            _lastStageEdit is not ({ } input, { } sequence) ||
            !ReferenceEquals(input, _authorityInput))
            return false;
        // Use the exact completed sequence of the current state frame when
        // present, else the host's acknowledged command sequence.
        return (_motionCompletedCommand ?? input.Commands.HostCompletedThrough) < sequence;
    }

    private double InputTicksPerFrame()
    {
        // Wall dt is floored at 1/60 s, so the result is never below 1 tick: 0.05 s gives 3 ticks
        // and 0.01 s gives 1.
        double presentationDt = Math.Max(Session?.LastWallDt ?? 0.0, 1.0 / 60.0);
        return Math.Max(1.0, presentationDt / (1.0 / 60.0));
    }

    private void ResetAuthoritySession(JsonObject welcome)
    {
        ResetProgramActionDelivery();
        _hostJourneys = NetProtocol.Bool(welcome, "journeys");
        HostSpectatesAcrossSystems = NetProtocol.Bool(welcome, "spectateAcross");
        _authorityMotionSequences.Clear();
        _authorityVesselDomains.Clear();
        _authorityStates.Reset();
        _localPresentation.Reset();
        _groupReplication.Reset();
        _groupReplication.Unbind();
        // The structure revision is zeroed before AcknowledgeStructure, so any non-zero revision
        // in the welcome is adopted and acknowledged.
        _authorityStructureRevision = 0;
        ForgetAwaitedArt();
        AcknowledgeStructure(welcome);
        // The command stream is revoked before the input is dropped, so a stale input left in
        // _lastStageEdit no longer matches in PredatesStageEdit.
        _authorityInput?.Commands.Revoke();
        _authorityInput = null;
        _authorityVessel = null;
        _authorityTick = 0; _authorityStateTick = 0; _groupFloorTime = double.NegativeInfinity;
        _localPresentation.ForgetOverload();
        _inputLead.Reset();
        _inputLeadSource = null;
        _inputLeadReports = 0;
        _authorityStateCompletedCommand = 0;
        _authorityDomainId = 0;
        _authorityClock.Reset(0, RealTime());
        _launchAwaitingCraftId = null;
        _confirmedLaunchFocus = null;
        // The welcome's focus counter is used when present and non-zero;
        // otherwise the baseline counter 1 stands in.
        _authorityFocusRevision = SessionHost.ReadAuthorityCounter(welcome, "focus", out var rev)
            && rev != 0 ? rev : 1;
        _authorityActivitySequence = 0;
        _authorityContextSequence = 0;
        _authorityReportedActive = null;
        _authorityReportedBuilding = false;
        _authorityReportedFocus = 0;
        _lastAuthorityActivitySent = double.NegativeInfinity;
        _lastAuthorityInputSent = double.NegativeInfinity;
        // All authority bookkeeping above is reset even without a session; the session-dependent
        // steps below are skipped when none exists.
        if (Session == null) return;
        // A default ControlInput is copied over the sim's input, so no held control carries into
        // the new session.
        new ControlInput().CopyTo(Session.Sim.Input);

        // Focus the host's current pilot vessel, else an own controllable one.
        if (NetProtocol.OptStr(welcome, "pilotActive") is { } pilotActive &&
            Session.World.ById(pilotActive) != null)
            FocusBySession(Session.World, pilotActive);
        else if (OwnControllableVessel(Session.World) is { } own)
            FocusBySession(Session.World, own.Id);

        // The host's pilot-navigation selection rides the welcome; targets
        // that do not exist locally are left unset.
        string? navBody = NetProtocol.OptStr(welcome, "pilotTargetBody");
        string? navVessel = NetProtocol.OptStr(welcome, "pilotTargetVessel");
        Session.World.Navigation.CopyFrom(new PilotNavigationState
        {
            TargetBodyId = navBody != null && Session.World.SolarSystem
                .TryById(navBody) != null ? navBody : null,
            TargetVesselId = navVessel != null
                && Session.World.ById(navVessel) != null ? navVessel : null
        }, null);
        _remote.Clear();
        _departedMotions.Clear();
        ClearHeldMotion();
        _pendingEffects.Clear();
        _hostClock.Reset();
        _clockSynchronized = false;
        _serverClockSkips = 0;
        _clockSlew = 0;
        _holdingForSkip = false;
        AbandonBubble();
        _journeyResumeExpected = NetProtocol.Bool(welcome, "journeyRecoveryPending");
        _journeyResumeExpectedAt = RealTime();

        // A fresh session starts in domain 1.
        _serverDomainId = 1;
        _peerActive.Clear(); _peerHome.Clear(); _peerRtt.Clear();
        _buildingPeers.Clear(); _myCrewIds.Clear();
        _hasRtt = false; _rttSeconds = 0; _lastPingSent = double.NegativeInfinity;
        Session.Sim.TimeWarp.ResetToRealTime();
        Session.Sim.ResetAfterRewind();
    }

    private void AcknowledgeStructure(JsonObject message)
    {
        // Missing, zero or older revisions are ignored. E.g. current 4: message 5 invalidates and
        // acknowledges 5, message 4 only re-sends the acknowledgement, message 3 is ignored.
        if (!SessionHost.ReadAuthorityCounter(message, "structureRevision",
                out ulong revision) || revision == 0 || revision < _authorityStructureRevision)
            return;
        if (revision != _authorityStructureRevision)
        {
            // Invalidate prior state ticks for the changed structure.
            _localPresentation.MarkStructureChange();
            _authorityStateTick = 0;
            _authorityStateCompletedCommand = 0;
        }
        _authorityStructureRevision = revision;
        SendStructureAcknowledgement();
    }

    private void PresentRemoteCanopies(WorldState world, double dt)
    {
        // Non-positive dt does nothing, and each step is capped at 0.1 s, so dt 0.25 advances by
        // 0.1.
        if (dt <= 0) return;
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            var vessel = world.Vessels[i];
            // Local presentation owns its own opening path; other vessels with
            // parachutes are advanced here.
            if (vessel.Ghost || _localPresentation.Presents(vessel.Id) ||
                vessel.State.ParachuteState.Count == 0 &&
                vessel.State.ParachuteRigging.Count == 0) continue;
            // Gravity uses the world's effective mu and the primary body's radius at the vessel's
            // position.
            var gravity = Gravity.AccelerationAtPoint(vessel.State.Position,
                world.EffectiveMu(vessel.PrimaryBody), vessel.PrimaryBody.Radius);
            var drag = Vec2D.Zero;
            double torque = 0;
            ParachuteDynamics.Accumulate(world, vessel, Math.Min(dt, 0.1), gravity,
                1.0, 1.0, ref drag, ref torque);
        }
    }

    private void SendStructureAcknowledgement()
    {
        // Nothing is sent until a non-zero structure revision exists; the acknowledgement travels
        // on the control lane.
        if (_authorityStructureRevision == 0) return;
        var message = NetProtocol.Message("structure_ready");
        message["structureRevision"] = _authorityStructureRevision;
        SendAuthorityMessage(message, PacketLane.Control);
    }

    private void ReceiveRtcMotion(ReadOnlySpan<byte> bytes, ulong sequence)
    {
        if (State != Phase.Joined || HostAway) return;
        var frame = default(StateFrameHeader);
        bool hasState = false;
        if (StateFrameCodec.IsFrame(bytes))
        {
            // Rejected state frames are counted and dropped. A decoded frame whose payload carries
            // an encounter checkpoint envelope goes to group replication instead of motion
            // handling.
            if (!_authorityStates.TryDecode(bytes, sequence, default, out var motion, out frame))
            {
                StateFramesRejected++;
                return;
            }
            bytes = motion;
            hasState = true;
            if (AdmittedEncounterCheckpointCodec.HasEnvelope(bytes))
            {
                _groupReplication.ReceiveFrame(bytes, frame.Sequence,
                    frame.AuthorityTick, frame.CompletedCommand);
                return;
            }
        }
        if (!_motionRecord.TryRead(bytes)) return;
        // The record must be a motion record whose sequence matches the transport sequence.
        if (_motionRecord.Type != "motion" || _motionRecord.Sequence != sequence) return;
        if (_packetRouteNative) RtcMotionMessagesReceived++;
        else PacketMotionMessagesReceived++;
        // The frame's completed command is visible only while HandleMotion runs, so
        // PredatesStageEdit can use it, and it is cleared in finally. A frame whose topology
        // differs from the record's is not applied.
        _motionCompletedCommand = hasState ? frame.CompletedCommand : null;
        bool applied;
        try
        {
            applied = (!hasState || _motionRecord.Topology == frame.Topology) &&
                HandleMotion(_motionRecord, bytes);
        }
        finally
        {
            _motionCompletedCommand = null;
        }
        // Only an applied state frame for the authority vessel moves the state tick and completed
        // command forward and reports the local throttle back to the authority input.
        if (applied && hasState && _motionRecord.Id == _authorityVessel)
        {
            _authorityStateTick = frame.AuthorityTick;
            _authorityStateCompletedCommand = frame.CompletedCommand;
            var localVessel = Session?.World.ById(_authorityVessel!);
            if (localVessel != null)
                _authorityInput?.ObserveAuthorityThrottle(localVessel.State.Throttle);
        }
    }

    // Sends pending state acknowledgements until none remain or the send
    // does not go through.
    private void FlushAuthorityStateAcks()
    {
        if (_packetSession?.CanPlay != true) return;
        // Acks are committed only after the send reports Sent, so unsent acks stay queued for the
        // next flush.
        while (_authorityStates.TryPeekAcks(_authorityPacket, out int ackLength, out int sent) &&
            _packetSession.TrySendGame(PacketLane.Motion,
                _authorityPacket.AsSpan(0, ackLength)) == PacketSendResult.Sent)
            _authorityStates.CommitAcks(sent);
    }

    private void CaptureDrawnCrafts()
    {
        // The list is rebuilt on every call; only vessels with a blueprint that are active or
        // locally presented are captured, with their position, velocity, angle, spin and primary
        // body at the current sim time.
        _drawnCraftsBeforePump.Clear();
        var world = Session?.World; if (world == null) return;
        foreach (var vessel in world.Vessels)
        {
            var blueprint = vessel.Blueprint; if (blueprint == null) continue;
            // Only the active vessel and locally presented vessels are captured.
            if (vessel.Id != world.ActiveVesselId && !_localPresentation.Presents(vessel.Id))
                continue;
            _drawnCraftsBeforePump.Add(new DrawnCraft(world, vessel, blueprint, world.SimTime,
                vessel.State.PrecisePosition, vessel.State.Velocity, vessel.State.Angle,
                vessel.State.AngularVelocity, vessel.PrimaryBody.Id));
        }
    }
}
