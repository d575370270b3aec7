using System.Net.Sockets;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

/// <summary>The authoritative world: accepts players, runs the simulation at a fixed step,
/// and replicates only what each one needs to see.</summary>
public sealed partial class SessionHost
{
    private bool PlainStateDue(Peer peer, ref double sentAt)
    {
        // The floor is 0.25 seconds, or the route delay when that is longer. A link with more than
        // 65536 characters or 0.15 seconds of sends already queued is skipped, and sentAt is left
        // alone, so the next call tries again.
        double interval = Math.Max(0.25, peer.PacketSession?.RouteDelaySeconds ?? 0);
        if (Now - sentAt < interval || peer.Link.QueuedSendCharacters > 65536 ||
            peer.Link.QueuedSendSeconds > 0.15) return false;
        // sentAt moves only when a send is allowed, so the cadence counts from the last real plain
        // send rather than the last attempt.
        sentAt = Now;
        return true;
    }

    /// <summary>
    /// Queues the state on the peer's packet session when it can take it; otherwise sends it
    /// over the plain link, no faster than the coarse cadence allows.
    /// </summary>
    private bool SendPeerState(Peer peer, System.Text.Json.Nodes.JsonObject message, ref double plainSentAt)
    {
        // A queued message never touches plainSentAt, so packet-session delivery does not delay
        // the next plain send.
        if (TryQueueAuthorityMessage(peer, message)) return true;
        if (!PlainStateDue(peer, ref plainSentAt)) return false;
        peer.Link.Send(message.ToJsonString());
        return true;
    }

    /// <summary>
    /// NaN and infinities become 0, and the clamp keeps the cast to long in range. For example, -3
    /// becomes 0, 2.7 truncates to 2, and 5e15 becomes 1e12.
    /// </summary>
    private static long ProgressCount(double value) =>
        double.IsFinite(value) ? (long)Math.Clamp(value, 0, 1e12) : 0;

    internal static bool ReadAuthorityCounter(System.Text.Json.Nodes.JsonObject message,
        string name, out ulong value)
    {
        // On false, value is 0. That happens when the field is missing, is not a plain JSON value,
        // or cannot be read as a ulong.
        value = 0;
        return message[name] is System.Text.Json.Nodes.JsonValue node && node.TryGetValue(out value);
    }

    private void SendBinding(Peer peer, PilotAuthorityBinding binding)
    {
        var message = NetProtocol.Message(AuthorityBinding);
        WriteAuthorityFocus(peer, message);
        message["activity"] = peer.LastAuthorityActivitySequence;
        message["domain"] = binding.Address.Domain;
        message["epoch"] = binding.Address.Epoch;
        message["pilot"] = binding.Address.Pilot;
        message["lease"] = binding.Address.Lease;
        // The domain's own simulated encounter counter, not the root's: a peer's tick is the
        // input frame of their state records, and the two diverge once any other domain runs.
        message["tick"] = _authorityPilotDomains.TryGetValue(peer.Id, out AuthorityDomainRuntime? runtime)
            ? runtime.Encounter.Tick : AuthorityTick;
        message["vessel"] = binding.Pilot.VesselId;
        // Navigation follows only when the binding was queued or sent. It is forced so a fresh
        // binding always carries the current plan, even when the plan is unchanged.
        if (!SendPeerState(peer, message, ref peer.PlainBindingAt)) return;
        SendAuthorityNavigation(peer, binding.Pilot.Navigation, force: true);
    }

    /// <summary>
    /// The navigation computer's finished answer to a burn. The plan is evidence the player
    /// reviews, not state the client commits, so it rides a bulk session with the rest of the
    /// world detail: order and loss recovery, but nobody's clock waits on it. Nothing is sent
    /// while the published plan is unchanged, unless forced.
    /// </summary>
    private void SendAuthorityNavigation(Peer peer, PilotNavigationState navigation, bool force = false)
    {
        // The proposal is compared by reference. A new proposal object with equal content is still
        // sent again.
        if (!force && ReferenceEquals(peer.PublishedGravityAssistProposal,
                    navigation.GravityAssistProposal) &&
                peer.PublishedGravityAssistStage == navigation.GravityAssistStage &&
                peer.PublishedGravityAssistConfirmed == navigation.GravityAssistFinalEncounterConfirmed &&
                peer.PublishedGravityAssistStatus == navigation.GravityAssistSearchStatus &&
                peer.PublishedGravityAssistGeneration == navigation.GravityAssistSearchGeneration)
            return;
        var message = NetProtocol.Message(AuthorityNavigation);
        message["data"] = Convert.ToBase64String(PilotNavigationWireCodec.Encode(
            navigation, AuthorityWorldForPeer(peer.Id).SolarSystem));
        SendPeerMessage(peer, message, PacketLane.Bulk);
        // The published fields are recorded only after a send, and SendPeerMessage falls back to
        // the plain link, so they always reflect what was last handed off.
        peer.PublishedGravityAssistProposal = navigation.GravityAssistProposal;
        peer.PublishedGravityAssistStage = navigation.GravityAssistStage;
        peer.PublishedGravityAssistConfirmed = navigation.GravityAssistFinalEncounterConfirmed;
        peer.PublishedGravityAssistStatus = navigation.GravityAssistSearchStatus;
        peer.PublishedGravityAssistGeneration = navigation.GravityAssistSearchGeneration;
    }

    /// <summary>The reliable stream's delayed wake-up can arrive after the Play session already
    /// exists. Once that session is ready, queueing the binding directly is identical to what the
    /// pending launch check would do and avoids needlessly sending it over plain UDP too.</summary>
    private bool TryQueueAuthorityMessage(Peer peer, System.Text.Json.Nodes.JsonObject message,
        PacketLane lane = PacketLane.Control)
    {
        if (!peer.Joined || peer.PacketSession is not { } packetSession) return false;
        // While a refresh is pending, this returns true even after aborting. That keeps the caller
        // from also pushing the message over the plain link.
        if (peer.EnvironmentRefreshGeneration != 0)
        {
            // Segment ownership changes are binding authority. Deliver them behind the canonical
            // environment generation on Play while preserving their own Control ordering.
            if (!packetSession.NeedsRoute && peer.PacketMessages.TryQueue(lane, message)) return true;
            packetSession.Abort("Message backlog overflowed or route failed during canonical environment refresh.");
            CloseFailedJourneyLink(peer);
            return true;
        }
        if (packetSession.CanPlay)
            return peer.PacketMessages.TryQueue(lane, message);
        // With no resume underway, or a route still needed, false sends the caller to the plain
        // link.
        if (!peer.RouteResuming || packetSession.NeedsRoute) return false;
        // While the route is resuming, the message waits in the backlog; an overflow must not
        // restart the exchange that overflowed.
        if (peer.PacketMessages.TryQueue(lane, message)) return true;
        // Do not replay the overflowing message into a replacement resume authenticator.
        peer.ResumeAttempts = 2;
        // After the abort this returns false, so the caller falls back to the plain link.
        packetSession.Abort("Message backlog overflowed while the route was resuming.");
        return false;
    }

    private void SendPeerMessage(Peer peer, System.Text.Json.Nodes.JsonObject message,
        PacketLane lane = PacketLane.Control)
    {
        if (TryQueueAuthorityMessage(peer, message, lane))
            return;
        // Unlike SendPeerState, this fallback has no cadence or backlog check.
        peer.Link.Send(message.ToJsonString());
    }

    internal static void SendAuthorityPacket(IPeerLink link, string kind, ReadOnlySpan<byte> packet)
    {
        var message = NetProtocol.Message(kind);
        message["data"] = Convert.ToBase64String(packet);
        link.Send(message.ToJsonString());
    }

    private int PublishAuthorityGroup(Peer peer)
    {
        // A return of 0 means no packets were used, so the whole motion budget stays with
        // per-craft records.
        if (peer.InBuilder || !_authorityPilots.TryGetValue(peer.Id, out PilotAuthorityBinding? binding)
            || !_authorityPilotDomains.TryGetValue(peer.Id, out AuthorityDomainRuntime? runtime)
            || runtime.Domain.Failure is not null) return 0;
        Vessel? craft = runtime.Encounter.State.ById(binding.Pilot.VesselId);
        // The group is the piloted craft and whatever is linked to it, captured from the pilot's
        // own encounter so every linked part follows one pose.
        if (craft is null || craft.FrozenByHost || craft.Kind == VesselKind.Telescope) return 0;
        EncounterCheckpointAddress address = new(_authoritySessionId, binding.Address.Domain,
            binding.Address.Epoch, _authorityEnvironmentRevision);
        byte[]? encoded;
        using (HostProfile.Measure("Group.Capture"))
            encoded = peer.GroupReplication.Capture(runtime.Encounter, binding.Pilot.VesselId,
                binding.Pilot.BoardCandidate?.VesselId,
                address, runtime.Encounter.CheckpointSimulator(),
                new GroupFrameProgress(binding.Progress.InputSequence,
                        binding.Progress.ThrottleSequence,
                        binding.CompletedCommand,
                        ResumeThrottle: binding.Inputs.PendingResumeThrottle),
                    () => ++_authorityMotionSequence);
        if (encoded is null)
        {
            // Say so once per link per 60 seconds, and not again until more have happened than
            // were reported.
            if (peer.GroupReplication.ClosureOverflows != peer.ClosureOverflowsLogged
                && Now - peer.ClosureOverflowLoggedAt > 60)
            {
                peer.ClosureOverflowsLogged = peer.GroupReplication.ClosureOverflows;
                peer.ClosureOverflowLoggedAt = Now;
                Log?.Invoke(peer.Name + "'s craft is linked to more craft than a prediction group holds: their prediction is off");
            }
            return 0;
        }
        // This is drawn after the capture, so it is higher than any sequence the capture consumed.
        ulong sequence = ++_authorityMotionSequence;
        ulong sentSequence;
        ArraySegment<byte> body;
        using (HostProfile.Measure("Group.Encode"))
            if (!peer.AuthorityStates.TryEncode("\u0001group", encoded!, sequence,
                    peer.GroupReplication.Topology,
                    runtime.Encounter.Tick, binding.CompletedCommand, Now,
                    out sentSequence, out body))
                return 0;
        int packets = MotionFragments.Count(body.Count);
        // A worst case closure cannot fit a motion bundle on top of its own fragments, and
        // letting the unsent body take the peer's budget would leave them the world detail they
        // cannot place.
        if (packets > MaximumMotionPacketsPerPublish
            || !TrySendAuthorityMotion(peer, body, sentSequence))
        {
            // Handing the sequence back as unsent lets the state sender treat it as never
            // delivered.
            peer.AuthorityStates.Unsent("\u0001group", sentSequence);
            return 0;
        }
        HostProfile.AddBytes("Bytes.Group", body.Count);
        AuthorityGroupFramesSent++;
        return packets;
    }

    internal long AuthorityGroupFramesSent { get; private set; }

    private void PublishAuthorityMotion(Peer peer, int packets)
    {
        using (HostProfile.Measure("Motion.Select"))
            SelectAuthorityMotion(peer);
        SendAuthorityMotion(peer, packets);
    }

    /// <summary>
    /// Chooses the craft whose motion is due for this peer and ranks them by how long the peer
    /// has gone without a fresh record of them, relative to their interval. The peer's piloted
    /// craft and craft close to it count four times over.
    /// </summary>
    private void SelectAuthorityMotion(Peer peer)
    {
        // The queue is rebuilt from scratch on every publish, for each peer in turn.
        _authorityMotionQueue.Clear();
        // Read the override once, not per candidate: it is the same for every vessel this
        // peer may be sent.
        string? pilotedVesselId = _authorityPilots.TryGetValue(peer.Id, out PilotAuthorityBinding? boundPilot)
            ? boundPilot.Pilot.VesselId : null;
        _motionViewpoint = MotionViewpointOf(peer, pilotedVesselId);
        for (int index = 0; index < _authorityMotionCandidates.Count; index++)
        {
            AuthorityMotionCandidate candidate = _authorityMotionCandidates[index];
            Vessel vessel = candidate.Vessel;
            // An encounter's craft travel through ITS OWN world now: the root only holds a
            // rails summary of them, and a record read off that would both freeze them and
            // ghost their places where they are not. Bubble craft elsewhere still travel via
            // the bubble world.
            WorldState? world = candidate.Runtime?.Encounter.State
                ?? _bubbleVessels.GetValueOrDefault(vessel.Id)?.World;
            if (world is null || !ReceivesEnvironment(peer, world)) continue;
            // The bubble's owner produced this motion and is not sent its own craft back.
            if (candidate.BubbleOwner == peer.Id) continue;
            // A relayed bubble craft is skipped until fresher motion has arrived from the bubble
            // than the peer was last sent.
            if (candidate.BubbleOwner is not null && peer.AuthorityMotionPublished.TryGetValue(
                    vessel.Id, out AuthorityMotionPublication earlier)
                && earlier.SentAt >= BubbleMotionReceivedAt(vessel.Id)) continue;
            bool interactive = candidate.Interactive || vessel.Id == pilotedVesselId;
            // Piloting uses the bound vessel rather than this player's IG, so the 4x cadence
            // rule below reaches that override with no extra case.
            // While the group goes out, it already carries this craft, so its own frame is
            // skipped while the last one is recent.
            if (vessel.Id == pilotedVesselId && peer.GroupReplication.PublishedRecently(Now)
                && peer.AuthorityMotionPublished.TryGetValue(vessel.Id, out AuthorityMotionPublication earlierGroup)
                && ReferenceEquals(earlierGroup.Rails, vessel.Rails)
                && earlierGroup.BodyId == vessel.PrimaryBody.Id
                && Now - earlierGroup.SentAt < 0.2)
                continue;
            double interval = AuthorityMotionInterval(vessel, interactive);
            if (!AuthorityMotionDue(peer, vessel, interval)) continue;
            // Blindness is elapsed time over interval: a record sent 0.3 s ago on a 0.1 s interval
            // scores 3. A craft never sent, or one whose rails or body changed, gets
            // double.MaxValue / 8. That leaves room for the 4x boost below without reaching
            // infinity, and all such craft tie, so they fall back to candidate order.
            double blindness = peer.AuthorityMotionPublished.TryGetValue(vessel.Id, out AuthorityMotionPublication published)
                && ReferenceEquals(published.Rails, vessel.Rails) && published.BodyId == vessel.PrimaryBody.Id
                ? (Now - published.SentAt) / interval : double.MaxValue / 8;
            if (pilotedVesselId is not null)
            {
                Vessel? piloted = _session.World.ById(pilotedVesselId);
                // 2.5e7 is 5000 squared, the same reach MarkNeighbours uses.
                if (piloted is not null && (vessel.Id == pilotedVesselId ||
                        piloted.PrimaryBody == vessel.PrimaryBody
                        && (piloted.State.Position - vessel.State.Position).LengthSquared < 2.5e7))
                    blindness *= 4;
            }
            _authorityMotionQueue.Add((blindness, index, interactive));
        }
        // Higher blindness comes first. Ties go to the lower candidate index because List.Sort is
        // not stable, so the order is deterministic.
        _authorityMotionQueue.Sort((a, b) =>
        {
            int later = b.Blindness.CompareTo(a.Blindness);
            return later == 0 ? a.Index.CompareTo(b.Index) : later;
        });
    }

    private void SendAuthorityMotion(Peer peer, int packets)
    {
        // Bundling pays only for a peer that takes bundles and has at least 8 records due.
        peer.BundleThisPublish = peer.MotionBundles && _authorityMotionQueue.Count >= 8;
        PilotAuthorityBinding? piloted = _authorityPilots.TryGetValue(peer.Id, out PilotAuthorityBinding? pilotBinding)
            ? pilotBinding : null;
        ulong completedCommand = piloted?.CompletedCommand ?? 0;
        for (int index = 0; index < _authorityMotionQueue.Count; index++)
        {
            AuthorityMotionCandidate candidate = _authorityMotionCandidates[_authorityMotionQueue[index].Index];
            bool interactive = _authorityMotionQueue[index].Interactive;
            Vessel vessel = candidate.Vessel;
            // A craft's state lives in its domain, not the root, so its encounter must be the
            // source of its anchor too.
            // The encode is cached per craft: every peer's motion lane reads the same vessel the
            // same way, so it is assembled once and the other peers slice the same buffer.
            if (!_authorityMotionEncoded.TryGetValue(vessel, out (int Offset, int Length, ulong Sequence) appended))
            {
                // A sequence is drawn only the first time a craft is encoded while its entry is
                // cached, so every peer sees the same sequence for the same record.
                ulong recordSequence = ++_authorityMotionSequence;
                ulong topology = VesselTopology.Of(vessel);
                (int Offset, int Length) written;
                if (candidate.Runtime is { } holder)
                {
                    WorldState encounterWorld = holder.Encounter.State;
                    Vessel? encounterAnchor = VesselWire.SelectAnchor(encounterWorld, vessel, AnyAnchor);
                    using (HostProfile.Measure("Motion.Write"))
                        written = _motionWriter.Append(vessel,
                            encounterWorld.SimTime,
                            encounterAnchor is not null ? MotionAnchor.Between(vessel, encounterAnchor) : null,
                            new MotionTags(!CoastsOnRails(encounterWorld, vessel),
                                holder.Domain.Id,
                                _syncGhosts.Contains(vessel.Id),
                                topology,
                                Sequence: recordSequence,
                                HeldUntil: candidate.HeldUntil));
                }
                else
                {
                    // A bubble craft's anchor lives in the bubble world, so the pair is
                    // encoded there and rebased to root at the edge.
                    written = AppendRelayedBubbleMotion(vessel, topology, recordSequence);
                }
                appended = (written.Offset, written.Length, recordSequence);
                _authorityMotionEncoded[vessel] = appended;
            }
            AuthorityMotionPublications++;
            if (vessel.Rails is not null) AuthorityRailsMotionPublications++;
            bool encoded;
            ulong sequence;
            ArraySegment<byte> body;
            using (HostProfile.Measure("Motion.Encode"))
                encoded = peer.AuthorityStates.TryEncode(vessel.Id,
                _motionWriter.Slice(appended.Offset, appended.Length),
                    appended.Sequence, VesselTopology.Of(vessel),
                    candidate.Runtime?.Encounter.Tick ?? _rootAuthorityRuntime.Encounter.Tick,
                    completedCommand, Now, out sequence, out body);
            // Any refusal marks the craft as published, so it waits out its interval. Unsendable
            // is set only when the refusal was for size.
            if (!encoded)
            {
                // The record did not fit. A refusal for size is noted, and the publication is
                // recorded as unsendable so the craft is not retried before its interval.
                bool sizedOut = peer.AuthorityStates.LastRefusedForSize;
                if (sizedOut) NoteUnsendableMotion(vessel, appended.Length);
                peer.AuthorityMotionPublished[vessel.Id] =
                    Published(peer, vessel, interactive) with { Unsendable = sizedOut }; continue;
            }
            int valuePackets = MotionFragments.Count(body.Count);
            // Once the budget is spent or a send is refused, the rest of the queue waits for the
            // next publish. Only this record's sequence is handed back.
            if (packets + valuePackets > MaximumMotionPacketsPerPublish
                || !TrySendAuthorityMotion(peer, body, sequence, vessel.Id))
            {
                peer.AuthorityStates.Unsent(vessel.Id, sequence);
                return;
            }
            HostProfile.AddBytes("Bytes.Motion", body.Count);
            packets += valuePackets;
            peer.AuthorityMotionPublished[vessel.Id] = Published(peer, vessel, interactive);
            AuthorityMotionFramesSent++;
            if (vessel.Rails is not null) AuthorityRailsMotionFramesSent++;
        }
    }

    internal long UnsendableMotionRecords { get; private set; }

    private void NoteUnsendableMotion(Vessel vessel, int bytes)
    {
        UnsendableMotionRecords++;
        // Every unsendable record is counted, but the log line is written at most once per 30
        // seconds.
        if (Now - _lastUnsendableMotionLog < 30) return;
        _lastUnsendableMotionLog = Now;
        // Integer division rounds down, so 300000 bytes reads as 292 KB.
        Log?.Invoke($"Craft {vessel.Id} has a {bytes / 1024} KB motion record that does not fit a motion message " +
            "(limit 256 KB, 40 KB packed): " +
            "other players cannot see it move");
    }

    private bool TrySendAuthorityMotion(Peer peer, ReadOnlySpan<byte> message, ulong sequence, string? craftId = null)
    {
        using (HostProfile.Measure("Motion.Send"))
            return TrySendAuthorityMotionCore(peer, message, sequence, craftId);
    }

    /// <summary>The reason given when a peer's motion has gone undeliverable for too long.</summary>
    internal static string MotionStarvedReason =>
        Loc.Wire("Motion could not be sent on the route.");

    /// <summary>
    /// Whether motion has been refused for longer than the route's delivery timeout, with the
    /// latest refusal recent enough to still count as the same streak.
    /// </summary>
    internal static bool MotionStarved(Peer peer, double now, double roundTripSeconds) =>
        !double.IsNaN(peer.MotionRefusedSince)
        && now - peer.MotionRefusedSince >= AuthorityStateSender.DeliveryTimeout(roundTripSeconds)
        && now - peer.MotionRefusedAt < 1;

    private void NoteMotionRefused(Peer peer)
    {
        // The streak starts at the first refusal only. Later refusals just move MotionRefusedAt,
        // which MotionStarved needs to be under a second old.
        if (double.IsNaN(peer.MotionRefusedSince)) peer.MotionRefusedSince = Now;
        peer.MotionRefusedAt = Now;
    }

    private bool FlushMotionBundle(Peer peer)
    {
        // Nothing collected means there is nothing to deliver, and reporting that as a refusal
        // would both drop the queue for nothing and start the starvation clock on an empty
        // stream.
        if (peer.MotionBundle.Count == 0) return true;
        bool sent;
        using (HostProfile.Measure("Motion.Flush"))
            sent = peer.PacketSession?.CanPlay == true
                && peer.PacketSession.TrySendGame(PacketLane.Motion, peer.MotionBundle.Seal())
                    == PacketSendResult.Sent;
        HostProfile.AddBytes("Bytes.Bundles", peer.MotionBundle.Seal().Length);
        // Any successful flush ends the refusal streak.
        if (sent) peer.MotionRefusedSince = double.NaN; else NoteMotionRefused(peer);
        if (!sent)
            // These records never reached the peer. Forget their publications and mark their
            // sequences unsent, so the next attempt sends them again.
            for (int i = 0; i < peer.MotionBundle.Tags.Count; i++)
            {
                // Entries with no tag carry no publication, so there is nothing to forget for
                // them.
                if (peer.MotionBundle.Tags[i] is not { } tag) continue;
                peer.AuthorityMotionPublished.Remove(tag);
                peer.AuthorityStates.Unsent(tag, peer.MotionBundle.Sequences[i]);
            }
        peer.MotionBundle.Clear();
        return sent;
    }

    /// <summary>
    /// Whether a vessel's motion along its own orbit is closed-form: it rides written rails
    /// and nothing acting on it needs numeric integration. Anything else is integrated.
    /// </summary>
    private static bool CoastsOnRails(WorldState world, Vessel vessel) =>
        vessel.Rails is not null && !PoweredFlightIntegrator.RequiresNumericIntegration(world, vessel);

    /// <summary>Whether a vessel is numerically advancing and therefore needs rigid link motion.</summary>
    private static bool MovesUnderIntegration(WorldState world, Vessel vessel) =>
        !vessel.Sleeping && !CoastsOnRails(world, vessel);

    /// <summary>
    /// Whether a craft needs the interactive motion cadence: it moves under integration, one of
    /// its part poses changed since the last publish, or it is awake and has a neighbour.
    /// </summary>
    internal bool NeedsInteractiveMotionCadence(WorldState world, Vessel vessel)
    {
        return _movingCraft.Contains(vessel) || _partsMoving.Contains(vessel)
            || (!vessel.Sleeping && _hasNeighbour.Contains(vessel));
    }

    /// <summary>
    /// A hold's motion record, sent while it still carries the compound's servo flight and
    /// served until the five-second window ends, or until every joined player has been sent
    /// the craft since the hold was set.
    /// </summary>
    private double? PendingHeldUntil(Vessel vessel, bool interactive)
    {
        // A non-interactive craft drops any pending hold at once.
        if (!interactive) { _pendingHeldUntil.Remove(vessel); return null; }
        // While the craft was still in the previous publish, the hold is refreshed with that time
        // and a new set time. The five-second window therefore counts from the last still publish.
        if (_previousStillAt.TryGetValue(vessel, out double at)) _pendingHeldUntil[vessel] = (at, Now);
        if (!_pendingHeldUntil.TryGetValue(vessel, out var pending)) return null;
        if (Now - pending.SetAt > 5 || EveryPlayerSentSince(vessel.Id, pending.SetAt))
        { _pendingHeldUntil.Remove(vessel); return null; }
        return pending.HeldUntil;
    }

    internal bool HasPendingHeldUntil(string vesselId)
    {
        foreach (Vessel vessel in _pendingHeldUntil.Keys)
        {
            if (vessel.Id == vesselId)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whether every joined, present peer has been sent a record of the craft at or after
    /// the given time.
    /// </summary>
    private bool EveryPlayerSentSince(string vesselId, double since)
    {
        for (int index = 0; index < _peers.Count; index++)
        {
            Peer peer = _peers[index];
            // Peers that are not joined, or are away, never hold the hold open. A joined peer that
            // was never sent the craft does.
            if (peer.Joined && !peer.Away
                && (!peer.AuthorityMotionPublished.TryGetValue(vesselId, out AuthorityMotionPublication published) || published.SentAt < since))
                return false;
        }
        return true;
    }

    private void ExpirePendingHeldUntil()
    {
        if (_pendingHeldUntil.Count == 0) return;
        // Keys are gathered first and removed after the loop, so the dictionary is not changed
        // while it is enumerated.
        _pendingHeldUntilScratch.Clear();
        foreach ((Vessel vessel, (double _, double setAt)) in _pendingHeldUntil)
            if (Now - setAt > 5)
            {
                _pendingHeldUntilScratch.Add(vessel);
            }
        for (int index = 0; index < _pendingHeldUntilScratch.Count; index++)
        {
            _pendingHeldUntil.Remove(_pendingHeldUntilScratch[index]);
        }
        _pendingHeldUntilScratch.Clear();
    }

    /// <summary>
    /// Swaps last publish's discovery into previous, then clears this one's, at the top of
    /// each publish cycle.
    /// </summary>
    private void BeginPublishCadence()
    {
        (_partPoseKeys, _previousPartPoseKeys) = (_previousPartPoseKeys, _partPoseKeys);
        // After the swap, this clears the set from two publishes back, leaving the previous one
        // intact for comparison.
        _partPoseKeys.Clear();
        _partsMoving.Clear();
        (_stillAt, _previousStillAt) = (_previousStillAt, _stillAt);
        _stillAt.Clear();
        ExpirePendingHeldUntil();
    }

    /// <summary>
    /// One number per pose this host moves, folding in each field's name so one part's angle
    /// cannot hide in another's, along with gimbal, throttle, engine state and walk phase.
    /// </summary>
    internal static ulong PartPoseKey(VesselState state)
    {
        // These are the 64-bit FNV-1a offset basis and prime, applied to whole 64-bit values
        // rather than to bytes. string.GetHashCode is randomized per process, so keys compare only
        // within one run.
        static ulong Entry(string at, ulong map, double value)
            => Mix(Mix(Mix(14695981039346656037UL, (uint)at.GetHashCode()), map), Bits(value));
        static ulong Bits(double value) => (ulong)BitConverter.DoubleToInt64Bits(value);
        static ulong Mix(ulong hash, ulong value) => (hash ^ value) * 1099511628211UL;
        // Entries are summed with wraparound, so dictionary enumeration order does not change the
        // key. The map numbers 1 to 8 keep the same id in two maps from cancelling out.
        ulong pose = 0;
        foreach ((string at, double angle) in state.JointAngle) pose += Entry(at, 1, angle);
        foreach ((string at, double fraction) in state.DeployableFraction) pose += Entry(at, 2, fraction);
        foreach ((string at, double fraction) in state.CargoBayFraction) pose += Entry(at, 3, fraction);
        foreach ((string at, double angle) in state.WheelSpinAngle) pose += Entry(at, 4, angle);
        foreach ((string at, double compression) in state.WheelCompression) pose += Entry(at, 5, compression);
        foreach ((string at, double deflection) in state.WingControlDeflection) pose += Entry(at, 6, deflection);
        foreach (string at in state.CabinLightsOnIds) pose += Entry(at, 7, 0);
        foreach (string at in state.DeployedDeployableIds) pose += Entry(at, 8, 0);
        return Mix(Mix(Mix(Mix(Mix(14695981039346656037UL, pose), Bits(state.GimbalAngle)),
            Bits(state.Throttle)), state.EngineOn ? 1UL : 0UL), Bits(state.Astronaut?.WalkPhaseM ?? 0));
    }

    /// <summary>
    /// Whether a craft shares its body with an anchoring craft and is within reach of it.
    /// Cached per publish rather than derived per candidate.
    /// </summary>
    internal bool HasNeighbour(Vessel vessel) => _hasNeighbour.Contains(vessel);

    internal void MarkNeighbours(WorldState world)
    {
        _neighbourScratch.Clear();
        _neighbourAnchors.Clear();
        _pilotedCraft.Clear();
        // A player at the helm is a reason this craft must stay interactive, and the helm
        // is authoritative, so the operator is known before the publish even selects. Part
        // poses are compared with those of the previous publish, so any difference reads as
        // change.
        foreach (PilotAuthorityBinding binding in _authorityPilots.Values)
            _pilotedCraft.Add(binding.Pilot.VesselId);
        // Remote craft take no part in neighbour or pose tracking.
        foreach (Vessel vessel in world.Vessels)
            if (!vessel.Remote)
            {
                _neighbourScratch.Add(vessel);
                bool moves = MovesUnderIntegration(world, vessel);
                // Integrated craft get no pose key. When one stops, it has no previous key, so it
                // is not counted as parts-moving on its first still publish.
                if (moves) _movingCraft.Add(vessel);
                else
                {
                    ulong poseKey = PartPoseKey(vessel.State);
                    _partPoseKeys[vessel] = poseKey;
                    if (_previousPartPoseKeys.TryGetValue(vessel, out ulong last) && last != poseKey)
                        _partsMoving.Add(vessel);
                }
                if (moves || _pilotedCraft.Contains(vessel.Id))
                    _neighbourAnchors.Add(vessel);
            }
        // With no anchor, no craft can have a neighbour, so the sort and pair scan are skipped.
        if (_neighbourAnchors.Count == 0) return;
        _neighbourScratch.Sort(NeighbourOrder.Instance);
        // This is the same 5000 reach as the piloted-proximity boost in SelectAuthorityMotion.
        double reach = 5000;
        double reachSquared = reach * reach;
        for (int a = 0; a < _neighbourScratch.Count; a++)
        {
            Vessel first = _neighbourScratch[a];
            bool firstAnchors = _neighbourAnchors.Contains(first);
            for (int b = a + 1; b < _neighbourScratch.Count; b++)
            {
                Vessel second = _neighbourScratch[b];
                // Sorted by body and then by x: no later craft can be close to this one.
                if (!ReferenceEquals(first.PrimaryBody, second.PrimaryBody)
                    || second.State.Position.X - first.State.Position.X >= reach)
                    break;
                bool secondAnchors = _neighbourAnchors.Contains(second);
                // A neighbour must be near an anchor, so pairs where neither is an anchor are
                // skipped.
                if (!firstAnchors && !secondAnchors) continue;
                if ((second.State.Position - first.State.Position).LengthSquared >= reachSquared)
                    continue;
                // Each side is marked only when the other side is an anchor, so two anchors mark
                // each other.
                if (secondAnchors) _hasNeighbour.Add(first);
                if (firstAnchors) _hasNeighbour.Add(second);
            }
        }
    }

    /// <summary>
    /// Where a peer's view of the world is centred: the body, and the position of the craft
    /// they are watching. Null with no focus, meaning the default overview. The piloted vessel,
    /// when there is one, is the focus; otherwise the peer's active vessel.
    /// </summary>
    private MotionViewpoint? MotionViewpointOf(Peer peer, string? pilotedVesselId)
    {
        // Watching another peer or the whole system gives no viewpoint. Every interactive craft
        // then gets the base MotionInterval.
        if (peer.WatchingPeerId is not null || peer.InSystemWatching) return null;
        string? id = pilotedVesselId ?? peer.ActiveVesselId;
        if (id is null) return null;
        // The owning authority world is checked first because a domain's craft hold their live
        // position there, not in the root.
        Vessel? focus = (AuthorityWorldOwning(id) ?? _session.World).ById(id);
        if (focus is null) return null;
        return new MotionViewpoint(focus.PrimaryBody.Id, focus.State.Position);
    }

    private double AuthorityMotionInterval(Vessel vessel, bool interactive)
    {
        // Non-interactive craft go out every 2 seconds, whatever the viewpoint.
        if (!interactive) return 2;
        MotionViewpoint? viewpoint = _motionViewpoint;
        // 4e8 is 20000 squared. Interactive craft on another body, or farther than 20000 from the
        // viewpoint, get four times MotionInterval.
        return viewpoint is not MotionViewpoint seen
            || seen.BodyId == vessel.PrimaryBody.Id
            && (vessel.State.Position - seen.Position).LengthSquared < 4e8
            ? MotionInterval : MotionInterval * 4;
    }
}
