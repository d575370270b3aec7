using System.Text.Json.Nodes;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    private void PumpAuthorityCheckpoint(Peer peer)
    {
        if (peer.PacketSession is null || !peer.Link.IsOpen)
        {
            return;
        }

        if (!PublishJoinCheckpoint(peer) || !_peers.Contains(peer))
        {
            return; // A rejected request destroys the checkpoint; never pump the tombstone.
        }

        try
        {
            using (HostProfile.Measure("Cp.Transfer"))
            {
                if (peer.CheckpointTransfer is { } transfer)
                {
                    transfer.SharedQueueSeconds = SharedSocketQueueSeconds(peer);
                    transfer.Pump(Now);
                }
                else
                {
                    peer.PacketSession.Pump(Now);
                }
            }

            using (HostProfile.Measure("Cp.Messages"))
            {
                peer.PacketMessages.Pump(peer.PacketSession);
            }

            using (HostProfile.Measure("Cp.Drain"))
            {
                DrainAuthorityPackets(peer);
            }

            // Handlers run during the drain can reject the peer and clear its session.
            if (!_peers.Contains(peer) || peer.PacketSession is null)
            {
                return;
            }

            // Wait for a setup route: a tick delivered over the relay reaches a setup channel that is
            // never drained, so the replica would keep its welcome snapshot while everyone else flies.
            if (peer.Joined && peer.CheckpointTransfer is null)
            {
                using (HostProfile.Measure("Cp.GroupPump")) peer.GroupReplication.Pump(peer.PacketSession, Now);
                var failure = peer.GroupReplication.Failure;
                // Each distinct failure is logged once.
                if (failure is not null && peer.GroupReplicationFailureLogged != failure)
                {
                    peer.GroupReplicationFailureLogged = failure;
                    Log?.Invoke("Prediction group for " + peer.Id + " stopped: " + failure);
                }
            }
        }
        catch (Exception error)
        {
            Log?.Invoke($"Authority traffic from {peer.Name} failed: {error}");
            RejectPeer(peer, "checkpoint", Loc.Wire("The physical world synchronization failed: {0}", error.Message));
            return;
        }

        // The outage is noted before failure handling, so a lasting outage is logged even while
        // the fallback keeps failing.
        NoteRouteOutage(peer);

        var failureReason = peer.PacketSession.FailureReason ?? peer.CheckpointTransfer?.FailureReason;
        // The stall checks apply only to a native route with no checkpoint transfer in flight.
        if (failureReason is null && peer.PacketRouteNative && peer.CheckpointTransfer is null &&
            peer.AuthorityStates.DeliveryStalled(Now, peer.PacketSession.LastRoundTripSeconds))
        {
            failureReason = Loc.Wire("Authoritative state delivery timed out.");
        }

        if (failureReason is null && peer.PacketRouteNative && peer.CheckpointTransfer is null &&
            MotionStarved(peer, Now, peer.PacketSession.LastRoundTripSeconds))
        {
            failureReason = MotionStarvedReason;
        }

        if (failureReason is not null)
        {
            // Past the join, the relay carried the link; a dead packet route must not kick them.
            if (peer.Joined && peer.Link.IsOpen)
            {
                // While a relay retry is pending and unanswered, the failure is held rather than
                // acted on.
                if (!RelayRetryWaits(peer))
                {
                    BeginRelayFallback(peer, failureReason);
                }
            }
            else
            {
                RejectPeer(peer, "checkpoint", failureReason);
            }
            return;
        }

        NoteCheckpointProgress(peer);

        // These run once, the first time the route can play. The outage and retry counters start
        // again from zero.
        if (!peer.RoutePlayed && peer.PacketSession.CanPlay)
        {
            NoteRouteRecovered(peer);
            peer.EnvironmentRefreshGeneration = 0;
            peer.RoutePlayed = true;
            peer.ReplicaResumable = true;
            peer.ResumeAttempts = 0;
            peer.UnansweredFallbacks = 0;
            peer.RouteCheckpoint = null;
        }

        if (peer.Joined && peer.CheckpointTransfer?.Complete == true && peer.PacketSession.CanPlay)
        {
            LogJoinCheckpointSent(peer, peer.CheckpointTransfer, true);
            peer.CheckpointTransfer.Dispose();
            peer.CheckpointTransfer = null;
            FlushPendingStructure(peer);
            CatchUpRouteWorldItems(peer);
        }

        // The join finishes before the pending structure and world items are queued, so they
        // follow the welcome.
        if (!peer.Joined && peer.PacketSession.CanPlay)
        {
            if (peer.CheckpointTransfer is { } checkpoint)
            {
                LogJoinCheckpointSent(peer, checkpoint, false);
            }

            peer.CheckpointTransfer?.Dispose();
            peer.CheckpointTransfer = null;
            using (HostProfile.Measure("Cp.FinishJoin"))
            {
                FinishPeerJoin(peer);
            }
            FlushPendingStructure(peer);
            CatchUpRouteWorldItems(peer);
        }
    }

    private void CatchUpRouteWorldItems(Peer peer)
    {
        if (peer.RouteItemsSignature == long.MinValue) return; // Initial welcome already covered it.
        var world = AuthorityWorldForPeer(peer.Id);
        var signature = VesselWire.WorldItemsSignature(world);
        // An unchanged signature sends nothing, so repeat calls are cheap.
        if (signature == peer.RouteItemsSignature) return;
        peer.RouteItemsSignature = signature;
        // The recipient may still hold the pre-launch system; its apply fetches packs the rest of
        // this session never advertised, so the client re-checks against its own identity.
        var message = VesselWire.EncodeWorldItems(world, survey: true);
        message["canonicalRefreshSystem"] = world.Galaxy.CurrentSystemId;
        // If the authority queue refuses, the message is sent over the link.
        if (!TryQueueAuthorityMessage(peer, message, PacketLane.Control))
        {
            peer.Link.Send(message.ToJsonString());
        }
    }

    private void FlushPendingStructure(Peer peer)
    {
        // A new structure schema must precede any structure object it lets through.
        List<JsonObject>? pending = peer.PendingStructure;
        if (pending is null) return;
        // The field is cleared before sending, so nothing can send the same list twice. The index
        // loop preserves the queued order.
        peer.PendingStructure = null;
        for (int index = 0; index < pending.Count; index++)
        {
            if (!TryQueueAuthorityMessage(peer, pending[index], PacketLane.Control))
            {
                peer.Link.Send(pending[index].ToJsonString());
            }
        }
    }

    private void DisposeAuthorityCheckpoint(Peer peer)
    {
        peer.JoinCheckpoint = null;
        peer.PendingStructure = null;
        peer.Art.Reset();
        peer.CheckpointTransfer?.Dispose();
        peer.PacketSession?.Dispose();
        if (peer.PacketSession is null)
        {
            peer.JoinedPacketPeer?.Dispose();
        }
        peer.CheckpointTransfer = null;
        peer.RouteCheckpoint = null;
        peer.PacketSession = null;
        peer.JoinedPacketPeer = null;
        peer.PacketRouteSetup?.Dispose();
        peer.PacketRouteSetup = null;
    }

    private void DrainAuthorityPackets(Peer peer)
    {
        if (!peer.Joined || peer.PacketSession?.CanPlay != true)
        {
            return;
        }

        // At most 64 packets are handled per call. The rest wait for the next pump, so one peer
        // cannot hold the tick.
        for (var drained = 0; drained < 64; drained++)
        {
            if (!peer.PacketSession.TryReceiveGame(_authorityRoutePacket, out var header, out var bytes))
            {
                break;
            }

            var payload = _authorityRoutePacket.AsSpan(0, bytes);
            var messageResult = peer.PacketMessages.Receive(header.Lane, payload, out JsonObject? message);
            if (messageResult == SessionMessageReceive.Complete)
            {
                // The flag is cleared in finally, so a throwing handler does not leave it set. A
                // malformed message is logged and dropped without ending the session.
                _handlingRouted = true;
                try { Handle(peer, message!); }
                catch (Exception error)
                {
                    Log?.Invoke($"Dropped a malformed message from {peer.Name} ({peer.Id}) ({NetProtocol.TypeOf(message!)}): {error.GetType().Name}: {error.Message}");
                }
                finally { _handlingRouted = false; }
                if (!_peers.Contains(peer) || peer.PacketSession is null)
                {
                    return; // The handler rejected the peer and disposed every packet route.
                }

                continue;
            }
            if (messageResult is SessionMessageReceive.Partial or SessionMessageReceive.Consumed)
            {
                continue;
            }

            if (messageResult == SessionMessageReceive.Invalid)
            {
                peer.PacketSession.Abort("Invalid reliable session message.");
                return;
            }

            // Prediction-group traffic is tried before the ack and input parsing, so its packets
            // are never read as either.
            if (peer.GroupReplication.Receive(header.Lane, payload) != RuntimeContentReceive.NotContent)
            {
                continue; // Prediction-group traffic, own form; never pilot input.
            }

            // Acks may come on Control or Motion. The ack test must come before Motion is taken as
            // pilot input.
            if (header.Lane is PacketLane.Control or PacketLane.Motion &&
                StateFrameCodec.IsAck(payload))
            {
                var position = 0;
                while (StateFrameCodec.TryReadAckEntry(payload, ref position, out var domain, out var latest))
                {
                    peer.AuthorityStates.Acknowledge(domain, latest, Now);
                }
            }
            else if (header.Lane == PacketLane.Motion)
            {
                peer.PacketInputPacketsReceived++;
                ReceiveAuthorityInput(peer, payload, peer.PacketRouteNative);
            }
            else if (header.Lane == PacketLane.Control &&
                     _authorityPilots.TryGetValue(peer.Id, out var binding) &&
                     _authorityPilotDomains.TryGetValue(peer.Id, out var packetDomain) &&
                     SubmitAuthorityCommand(peer, binding, packetDomain, payload, out var receiptCommand))
            {
                var size = PilotCommandCodec.WriteAck(_authorityPacket.AsSpan(), binding.Address, binding.Acknowledge(receiptCommand.Id));
                // If the Control lane does not queue the receipt, it goes over the link
                // instead.
                if (peer.PacketSession.TrySendGame(PacketLane.Control, _authorityPacket.AsSpan(0, size)) != PacketSendResult.Sent)
                {
                    SendAuthorityPacket(peer.Link, AuthorityReceipt, _authorityPacket.AsSpan(0, size));
                }
            }
        }
    }

    private void ConfigureNativePacketRoute(Peer peer, JsonObject message)
    {
        if (RtcInputFactory is null)
        {
            return;
        }

        peer.PacketRouteSetup?.Dispose();
        peer.PacketRouteSetup = null;
        peer.PacketRouteId = NewId();
        // The generation is at least 2 and is only advertised, not stored here. For example,
        // PacketGeneration 0 or 1 gives 2, and 5 gives 6. The checked cast throws rather than
        // sending a negative number past int.MaxValue.
        var generation = checked(Math.Max(peer.PacketGeneration, 1U) + 1U);
        peer.PacketRouteRetryAt = Now + 5.0;
        message["packetRtc"] = peer.PacketRouteId.ToString("N");
        message["packetRtcGeneration"] = checked((int)generation);
    }

    private void PumpPacketRoutes(Peer peer)
    {
        if (!peer.Joined || !peer.Link.IsOpen)
        {
            peer.PacketRouteSetup?.Dispose();
            peer.PacketRouteSetup = null;
            return;
        }

        // Native route setup stays off until the join's last byte has been delivered.
        if (peer.CheckpointTransfer is not null || peer.PacketSession?.CanPlay != true)
        {
            return;
        }

        if (peer.PacketRouteSetup is { } setup)
        {
            setup.Pump(peer.Link, Now);
            // An opened route is taken only while no reliable message bytes are queued. Otherwise
            // it stays in setup and is checked again on the next pump.
            if (peer.PacketMessages.QueuedBytes == 0 && setup.TryTakeOpen(out var route))
            {
                StartAuthorityRoute(peer, route, setup.Generation, native: true);
                peer.NativeRouteOpenedAt = Now;
                peer.FailedRouteSetups = 0;
                peer.PacketRouteKind = DescribeNativeRoute(route, out var throughTurn);
                // A TURN route is renewed after RenewAfterSeconds. A direct route is never renewed
                // on a timer.
                peer.PacketRouteRenewAt = throughTurn ? Now + setup.RenewAfterSeconds : double.PositiveInfinity;
                peer.PacketRouteRetryAt = Now + 5.0;
                setup.Dispose();
                peer.PacketRouteSetup = null;
                Log?.Invoke($"Packet route: WebRTC for {peer.Id} ({peer.PacketRouteKind}).");
            }
            else if (setup.Failed)
            {
                setup.Dispose();
                peer.PacketRouteSetup = null;
                // The failure count is capped at 16 so the delay input stays bounded.
                peer.FailedRouteSetups = Math.Min(peer.FailedRouteSetups + 1, 16);
                peer.PacketRouteRetryAt = Now + FailedRouteSetupRetryDelay(peer.FailedRouteSetups);
            }
        }

        // A marginal route must not park this peer on the relay forever; after a healthy minute the
        // native budget is full again (the relay itself stays unlimited).
        if (peer.PacketRouteNative && peer.NativeRouteFailures > 0 && Now - peer.NativeRouteOpenedAt >= 60)
        {
            peer.NativeRouteFailures = 0;
        }

        if (RtcInputFactory is null || peer.PacketRouteSetup is not null)
        {
            return;
        }

        // A native route waits for its renewal time, while the relay waits for its retry time.
        var retryAt = peer.PacketRouteNative ? peer.PacketRouteRenewAt : peer.PacketRouteRetryAt;
        if (Now < retryAt)
        {
            return;
        }

        var message = NetProtocol.Message("packet_rtc_config");
        ConfigureNativePacketRoute(peer, message);
        peer.Link.Send(message.ToJsonString());
    }

    /// <summary>
    /// True while a packet route that never answered gets its retry over the joined relay
    /// instead. One pending retry at a time: the replacement starts at its deadline, and the
    /// route check waits for it (or for the peer answering the moment it is sent).
    /// </summary>
    private bool RelayRetryWaits(Peer peer)
    {
        if (peer.PacketRouteNative || peer.RoutePlayed)
        {
            return false;
        }

        // This counts as answered if anything came downstream since the current route started.
        var answered = peer.DownstreamHeardAt >= peer.RouteStartedAt;
        // NaN means no retry is scheduled yet. Only this first call in a wait increments the
        // counter and logs.
        if (double.IsNaN(peer.RelayRetryAt))
        {
            // The counter is capped at 8. RelayRetryDelay gives 20 s for 1, 40 s for 2, and 60 s
            // from 3 on.
            peer.UnansweredFallbacks = Math.Min(peer.UnansweredFallbacks + 1, 8);
            // A generation nobody heard back is most often lost in flight, and the client's cap
            // never rose either: give it room instead of overflowing and starting all over.
            peer.RelayRetryAt = peer.RouteStartedAt + RelayRetryDelay(peer.UnansweredFallbacks);
            if (!answered && peer.RouteResuming)
            {
                // Those reconnects opened no new route on the client either, so they did not consume
                // the client's budget: succeeded attempts are refunded. The silent final one is not.
                var attempts = peer.ResumeAttempts;
                // Only a single resume attempt is refunded. With two or more, the count stays as
                // it is.
                if (attempts is > 0 and < 2)
                {
                    peer.ResumeAttempts--;
                }
            }

            Log?.Invoke(FormattableString.Invariant(
                $"Packet route for {peer.Id} got no answer on the joined relay; next attempt in {Math.Max(0.0, peer.RelayRetryAt - Now):0} s or when they answer."));
        }

        // Once the deadline passes, false lets the caller start the replacement fallback.
        if (Now >= peer.RelayRetryAt)
        {
            return false;
        }

        if (!answered)
        {
            return true;
        }

        Log?.Invoke(FormattableString.Invariant(
            $"Packet route for {peer.Id}: they answer on the joined relay again; retrying now, {Now - peer.RouteStartedAt:0.0} s after the last attempt."));
        return false;
    }

    private void NoteRouteOutage(Peer peer)
    {
        // The outage is logged once, and only after it has lasted 3 s.
        if (double.IsNaN(peer.RouteLostAt) || peer.RouteLostNoticed || Now - peer.RouteLostAt < 3.0)
        {
            return;
        }

        peer.RouteLostNoticed = true;
        // The reported delay is the larger of the link round trip (when measured) and the route's
        // own delay.
        var delay = Math.Max(peer.HasRtt ? peer.RttSeconds : 0.0, peer.PacketSession?.RouteDelaySeconds ?? 0.0);
        Log?.Invoke(FormattableString.Invariant(
            $"Packet route for {peer.Id} still down {Now - peer.RouteLostAt:0.0} s after it was lost ({peer.RouteLostFallbacks} fallback routes, delay {delay * 1000.0:0} ms, link round trip {peer.RttSeconds * 1000.0:0} ms)."));

        // The host is told at most once a minute, and never on a dedicated server.
        if (Dedicated || Now - peer.RouteNoticeAt < 60.0)
        {
            return;
        }

        peer.RouteNoticeAt = Now;
        NotifyHost(Loc.Wire("{0}'s connection is unstable (ping {1}). Reconnecting them...", peer.Name, ConnectionHealthText.Ping(true, delay)));
    }

    private void NoteRouteRecovered(Peer peer)
    {
        if (double.IsNaN(peer.RouteLostAt))
        {
            return;
        }

        Log?.Invoke(FormattableString.Invariant(
            $"Packet route for {peer.Id} recovered on the {peer.PacketRouteKind} {Now - peer.RouteLostAt:0.0} s after it was lost ({peer.RouteLostFallbacks} fallback routes, {peer.RouteLostWorlds} worlds sent, link round trip {peer.RttSeconds * 1000.0:0} ms)."));
        // "Back" is announced only if an unstable notice went out during this outage.
        if (!Dedicated && peer.RouteNoticeAt >= peer.RouteLostAt)
        {
            NotifyHost(Loc.Wire("{0}'s connection is back.", peer.Name));
        }

        // NaN marks that no outage is in progress.
        peer.RouteLostAt = double.NaN;
        peer.RouteLostFallbacks = 0;
        peer.RouteLostWorlds = 0;
        peer.RouteLostNoticed = false;
    }

    /// <summary>
    /// The exponent is floored at 1, so 0 and 1 both give 20 s. For example, 2 gives 40 s and 3 or
    /// more gives 60 s.
    /// </summary>
    internal static double RelayRetryDelay(int unanswered) =>
        Math.Min(60.0, 10.0 * Math.Pow(2.0, Math.Max(1, unanswered)));

    private void BeginRelayFallback(Peer peer, string reason)
    {
        // A peer with a pending environment refresh has its link closed instead of falling back.
        if (peer.EnvironmentRefreshGeneration != 0)
        {
            CloseFailedJourneyLink(peer);
            return;
        }

        if (peer.PacketRouteNative)
        {
            peer.NativeRouteFailures = Math.Min(peer.NativeRouteFailures + 1, 8);
        }

        peer.PacketRouteSetup?.Dispose();
        peer.PacketRouteSetup = null;
        // Captured before the attempt: a packet route that fails on the client sometimes leaves its
        // timeout unanswered, and that gap belongs in the log rather than in the user's patience.
        var state = FormattableString.Invariant(
            $"{(peer.PacketRouteNative ? "WebRTC" : "relay")} route delay {(peer.PacketSession?.RouteDelaySeconds ?? 0.0) * 1000.0:0} ms, link round trip {peer.RttSeconds * 1000.0:0} ms, link queue {peer.Link.QueuedSendCharacters} chars, message backlog {peer.PacketMessages.QueuedBytes} bytes, motion packets held {peer.PacketSession?.HeldMotionPackets ?? 0}");
        // Only the first fallback of an outage sets the loss time, so logged durations span the
        // whole outage.
        if (double.IsNaN(peer.RouteLostAt))
        {
            peer.RouteLostAt = Now;
        }

        peer.RouteLostFallbacks++;
        // The checked addition throws on uint overflow instead of wrapping to generation 0.
        var generation = checked(peer.PacketGeneration + 1U);
        var message = NetProtocol.Message("packet_route_fallback");
        message["packetGeneration"] = checked((int)generation);
        peer.Link.Send(message.ToJsonString());
        // The checkpoint is replayed only from a relay route that never played and whose transfer
        // is still unacknowledged.
        var replay = !peer.PacketRouteNative && !peer.RoutePlayed && peer.CheckpointTransfer is { Acknowledged: false };
        peer.JoinedPacketPeer = new JoinedLinkPacketPeer(peer.Link);
        peer.PacketRouteKind = "link fallback";
        StartAuthorityRoute(peer, peer.JoinedPacketPeer, generation, native: false, sameCheckpoint: replay);
        // Nothing succeeded on the relay; back to native only after more than a plain backoff.
        peer.PacketRouteRetryAt = Now + NativeRouteRetryDelay(peer.NativeRouteFailures);
        // The native retry uses NativeRouteRetryDelay with the capped failure count.
        Log?.Invoke($"Packet route for {peer.Id} fell back to the joined relay: {reason} ({state})");
    }

    internal static string DescribeNativeRoute(IRtcPacketPeer route, out bool throughTurn)
    {
        // The channel can close between a route swap and this report on a busy host, and the relay
        // route may attempt to write an already-closed native peer: report, never escape the tick.
        try
        {
            if (route.SelectedCandidates() is (var localCandidate, var remoteCandidate))
            {
                // In ICE candidate lines, "typ relay" marks a TURN-relayed candidate. Either end
                // being relayed counts as going through TURN.
                throughTurn = localCandidate.Contains(" typ relay", StringComparison.Ordinal) ||
                              remoteCandidate.Contains(" typ relay", StringComparison.Ordinal);
                return throughTurn ? "webrtc via TURN" : "webrtc direct";
            }
        }
        catch (Exception error) when (error is ObjectDisposedException or InvalidOperationException)
        {
        }

        throughTurn = true; // Leave headroom when the route cannot report how it arrived.
        return "webrtc";
    }

    /// <summary>
    /// Failures 0 and 1 both give 5 s, 2 gives 10 s, and 3 gives 20 s, up to
    /// MaxFailedRouteSetupRetrySeconds.
    /// </summary>
    internal static double FailedRouteSetupRetryDelay(int failures) =>
        Math.Min(
            MaxFailedRouteSetupRetrySeconds,
            5.0 * Math.Pow(2, Math.Max(0, failures - 1)));

    /// <summary>
    /// This waits one step longer than a failed setup: 0 gives 5 s, 1 gives 10 s, 2 gives 20 s, 3
    /// gives 40 s, and 4 or more gives 60 s.
    /// </summary>
    internal static double NativeRouteRetryDelay(int failures) =>
        Math.Min(
            60.0,
            5.0 * Math.Pow(2, Math.Max(0, failures)));

    /// <summary>
    /// Keeps the next free launch and crew ordinals agreed host-wide across every authority domain.
    /// </summary>
    internal void ShareLaunchOrdinals()
    {
        // Taking the maximum means ordinals never decrease and no domain reissues one used
        // elsewhere. For example, a session at 4 with domains at 6 and 5 leaves all three at 6.
        var launch = _session.World.NextLaunchOrdinal;
        var crew = _session.World.NextCrewOrdinal;
        for (int index = 0; index < _authorityDomains.Count; index++)
        {
            var state = _authorityDomains[index].Encounter.State;
            launch = Math.Max(launch, state.NextLaunchOrdinal);
            crew = Math.Max(crew, state.NextCrewOrdinal);
        }

        _session.World.NextLaunchOrdinal = launch;
        _session.World.NextCrewOrdinal = crew;
        for (int index = 0; index < _authorityDomains.Count; index++)
        {
            _authorityDomains[index].Encounter.State.NextLaunchOrdinal = launch;
            _authorityDomains[index].Encounter.State.NextCrewOrdinal = crew;
        }
    }

    internal ulong AuthorityDomainOfVessel(string vesselId)
    {
        return AuthorityRuntimeForVessel(vesselId)?.Domain.Id ?? 0; // 0: no domain owns it
    }

    internal WorldState? AuthorityWorldOwning(string vesselId)
    {
        return AuthorityRuntimeForVessel(vesselId)?.Encounter.State;
    }

    internal string? AuthorityPilotVesselOf(string peerId)
    {
        return _authorityPilots.TryGetValue(peerId, out PilotAuthorityBinding? binding)
            ? binding.Pilot.VesselId
            : null;
    }

    internal PilotNavigationState? AuthorityNavigationOf(string peerId)
    {
        return _authorityPilots.TryGetValue(peerId, out PilotAuthorityBinding? binding)
            ? binding.Pilot.Navigation
            : null;
    }

    /// <summary>Post-fault hook: own-vessel authority from the canonical session record.</summary>
    internal void RecoverFromFault(string? report)
    {
        // Repair failures are logged and swallowed, except out-of-memory, so the report below
        // still reaches the host and the joined peers.
        try { RepairAuthorityOwnership(); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Log?.Invoke($"Authority repair failed: {error}");
        }

        if (report is null) return;

        var text = Loc.Wire("Server error, please report it: {0}", report);
        if (!Dedicated)
        {
            NotifyHost(text);
        }

        foreach (var peer in _peers)
        {
            if (peer.Joined)
            {
                Notify(peer, text);
            }
        }
    }

    private void RepairAuthorityOwnership()
    {
        if (_authorityScheduler is null)
        {
            return;
        }

        // A rocket flying inside another domain's box leaves its cell before anything asks; the
        // next solve then refuses to start while that stale copy's owner is out of range.
        foreach (AuthorityDomainRuntime runtime in _authorityDomains)
        {
            foreach (Vessel vessel in runtime.Encounter.State.Vessels)
            {
                // Remote copies already defer to another runtime. Only local copies are compared
                // with the runtime that owns the vessel.
                if (vessel.Remote)
                {
                    continue;
                }

                AuthorityDomainRuntime? home = AuthorityRuntimeForVessel(vessel.Id);
                if (home is not null && !ReferenceEquals(home, runtime))
                {
                    // Own copy retired; the visit client reflects it back onto the home runtime.
                    vessel.Remote = true;
                    Log?.Invoke($"Repair: {vessel.Id} in domain {runtime.Domain.Id} is owned by domain {home.Domain.Id}");
                }
            }
        }

        // Copies of a crewed ship linger into neighbouring encounters; its controlling pilot owns
        // one, and every stale copy would freeze the whole check-and-commit that crosses the fleet
        // until its owner drifts out of range.
        var autonomous = new HashSet<string>(StringComparer.Ordinal);
        foreach (AuthorityDomainRuntime runtime in _authorityDomains)
        {
            // The pilots are iterated over a snapshot because RemovePilot changes the live
            // collection.
            foreach (EncounterPilot pilot in new List<EncounterPilot>(runtime.Encounter.Pilots))
            {
                // Each pilot id is kept in at most one runtime. An autonomous pilot whose vessel
                // is a local copy here is kept the first time it is seen. Any other pilot stays
                // only where _authorityPilotDomains maps it to this runtime and it was not already
                // kept elsewhere. Every later copy is removed. Despite its name, the set ends up
                // holding every kept pilot id, autonomous or not.
                if (pilot.IsAutonomous)
                {
                    Vessel? owned = runtime.Encounter.State.ById(pilot.VesselId);
                    if (owned is not null && !owned.Remote && autonomous.Add(pilot.Id))
                    {
                        continue;
                    }
                }

                if (!_authorityPilotDomains.TryGetValue(pilot.Id, out AuthorityDomainRuntime? home) ||
                    !ReferenceEquals(home, runtime) ||
                    !autonomous.Add(pilot.Id))
                {
                    runtime.Encounter.RemovePilot(pilot.Id);
                    Log?.Invoke($"Repair: pilot {pilot.Id} removed from domain {runtime.Domain.Id}");
                }
            }
        }

        // Bindings are walked over a snapshot because entries are removed inside the loop. Any
        // pilot not kept above loses its binding, its acknowledged address and its domain entry,
        // so the two maps stay aligned.
        foreach ((string id, AuthorityDomainRuntime runtime) in new List<KeyValuePair<string, AuthorityDomainRuntime>>(_authorityPilotDomains))
        {
            if (!autonomous.Contains(id))
            {
                if (_authorityPilots.Remove(id, out PilotAuthorityBinding? removed))
                {
                    _acknowledgedBindings.Remove(removed.Address);
                    runtime.Authority.Unbind(removed);
                }

                _authorityPilotDomains.Remove(id);
            }
        }

        // A domain clients heard successfully but the scheduler could not stage: commit every
        // runtime again so the one whose own box faults can be abandoned next.
        for (int attempt = 0; attempt <= _authorityDomains.Count; attempt++)
        {
            // There are at most Count + 1 passes. The loop stops at the first pass in which no
            // commit throws InvalidOperationException; if every pass still sticks, the method
            // returns without reporting it.
            bool stuck = false;
            foreach (AuthorityDomainRuntime runtime in _authorityDomains)
            {
                try { _authorityScheduler.CommitMembership(runtime.Domain, Now); }
                catch (InvalidOperationException) { stuck = true; }
            }

            if (!stuck)
            {
                return;
            }
        }
    }

    // A destroyed craft's tombstone stays only while some peer still follows it.
    private void ForgetDestroyedCraftNobodyFollows()
    {
        // Two passes are used because the set cannot be changed while it is enumerated. The
        // scratch list is reused and cleared first.
        _scratchDestroyed.Clear();
        foreach (string id in _destroyedCraft)
        {
            bool held = false;
            for (int index = 0; index < _peers.Count && !held; index++)
            {
                held = _peers[index].ActiveVesselId == id;
            }

            if (!held)
            {
                _scratchDestroyed.Add(id);
            }
        }

        for (int index = 0; index < _scratchDestroyed.Count; index++)
        {
            _destroyedCraft.Remove(_scratchDestroyed[index]);
        }
    }
}
