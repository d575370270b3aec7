/*
 * Manages out-of-sync bubbles, where a pilot takes their attached craft group onto a private
 * clock, and the host's regular publishing of authority state. PublishAuthority runs on every call
 * but does its work at most once per MotionInterval. It sends each playing peer its focus,
 * binding, progress and navigation, then clock messages on the slower ClockInterval beat, then
 * motion records gathered from every healthy domain and from bubbles. HandleBubbleMessage routes
 * bubble traffic. HandleBubbleRequest checks the pilot through BubbleRefusal, snapshots the group,
 * turns the galaxy copies into remote ghosts and sends a grant. HandleBubbleState then accepts the
 * owner's clock and motion reports, keyed through _bubbles by peer id and _bubbleVessels by vessel
 * id.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    /// <summary>
    /// Decides whether a vessel's motion is due to this peer. A vessel never published is due at
    /// once, and so is any change of rails object, primary body or sleeping state. Otherwise the
    /// time since the last send is compared with the interval. Example: interval 4 s and
    /// StillRecords 1 still uses MotionInterval; once StillRecords reaches 2, the 4 s interval
    /// applies.
    /// </summary>
    private bool AuthorityMotionDue(Peer peer, Vessel vessel, double interval)
    {
        if (!peer.AuthorityMotionPublished.TryGetValue(vessel.Id, out AuthorityMotionPublication published))
            return true;
        // A record that could not be sent is retried on its own slower beat.
        if (published.Unsendable) return Now - published.SentAt >= 2d;
        // Rails is compared by reference, so a new rails object counts as a change even when it
        // holds equal values.
        if (!ReferenceEquals(published.Rails, vessel.Rails) || published.BodyId != vessel.PrimaryBody.Id ||
            published.Sleeping != vessel.Sleeping)
            return true;
        // A craft that just came to rest sends its first still records at the
        // full motion rate before falling back to the slower interval.
        if (interval >= 2d && published.StillRecords < 2) return Now - published.SentAt >= MotionInterval;
        return Now - published.SentAt >= interval;
    }

    /// <summary>
    /// Builds the record stored after a send. StillRecords counts consecutive still sends and is
    /// capped at 2. A moving craft resets it to 0. A still craft with no earlier record starts at
    /// 2, so a craft first seen at rest goes straight to the slow interval.
    /// </summary>
    private AuthorityMotionPublication Published(Peer peer, Vessel vessel, bool still)
    {
        // Worked: moving gives 0, then still gives 1, then 2, and it stays 2 while the craft stays
        // still.
        int stillRecords = !still ? 0 :
            peer.AuthorityMotionPublished.TryGetValue(vessel.Id, out AuthorityMotionPublication previous)
                ? Math.Min(previous.StillRecords + 1, 2) : 2;
        return new AuthorityMotionPublication(Now, vessel.Rails, vessel.PrimaryBody.Id, vessel.Sleeping,
            stillRecords, false);
    }

    /// <summary>
    /// Counts only peers that have joined and are not away. Those are the same peers every publish
    /// loop below serves.
    /// </summary>
    private bool AnyPeerPlaying()
    {
        for (int i = 0; i < _peers.Count; i++)
        {
            if (_peers[i].Joined && !_peers[i].Away) return true;
        }
        return false;
    }

    private void PublishAuthority()
    {
        // Notices are flushed on every call, ahead of the throttle below.
        FlushNotices(_session.World);
        if (Now - _lastAuthorityPublished < MotionInterval) return;
        _lastAuthorityPublished = Now;
        if (!AnyPeerPlaying())
        {
            // With nobody playing, the clock beat still moves forward, but nothing is sent and no
            // motion is gathered.
            if (Now - _lastAuthorityClockPublished >= ClockInterval) _lastAuthorityClockPublished = Now;
            return;
        }

        foreach (Peer peer in _peers)
        {
            if (!peer.Joined || peer.Away) continue;
            // Focus is resent on every publish until the peer acknowledges the current revision.
            if (peer.AuthorityFocusAcknowledged != peer.AuthorityFocusRevision) SendAuthorityFocus(peer);
            if (!_authorityPilots.TryGetValue(peer.Id,
                    out GarleZa.Net.Authority.PilotAuthorityBinding? binding)) continue;
            // A binding is resent on every publish until its address appears in
            // _acknowledgedBindings.
            if (!_acknowledgedBindings.Contains(binding.Address)) SendBinding(peer, binding);
            var progress = binding.Progress;
            // The shared _authorityPacket buffer is overwritten for each peer, so it is sent
            // within this iteration before the next peer reuses it.
            int length = PilotProgressCodec.Write(_authorityPacket, binding.Address, in progress,
                peer.InputArrival.Report(Now));
            var packets = peer.PacketSession;
            // Without a packet route that took it, progress falls back to the
            // plain link at that link's own pace.
            bool needsPlain = packets == null ||
                packets.TrySendGame(PacketLane.Motion, _authorityPacket.AsSpan(0, length)) != default;
            // PlainStateDue is given the peer's PlainProgressAt by reference, so it can keep that
            // link's own pace.
            if (needsPlain && PlainStateDue(peer, ref peer.PlainProgressAt))
                SendAuthorityPacket(peer.Link, AuthorityProgress, _authorityPacket.AsSpan(0, length));
            SendAuthorityNavigation(peer, binding.Pilot.Navigation, false);
        }

        if (Now - _lastAuthorityClockPublished >= ClockInterval)
        {
            _lastAuthorityClockPublished = Now;
            _clockSentAt = Now;
            ClockPublications++;
            LogSettledBubbleRates();
            long signature = ClockListSignature();
            foreach (Peer peer in _peers)
            {
                if (!peer.Joined || peer.Away) continue;
                // The route counts as usable only within 10 s of the last plain-link clock. Once
                // 10 s pass, one clock goes over the plain link and resets LinkClockSentAt, so the
                // link gets a clock roughly every 10 s even while the route carries the rest.
                bool onRoute = ClockExchangeOnRoute(peer) && Now - peer.LinkClockSentAt < 10d;
                // A backed-up route skips this beat rather than queue behind it.
                bool backedUp = onRoute
                    ? peer.PacketMessages.QueuedBytes > 262144
                    : peer.Link.QueuedSendCharacters > 262144 || peer.Link.QueuedSendSeconds > 1d;
                if (backedUp) continue;
                // The clock list rides only on the route, or on the link for a peer that never
                // uses the route. It is added when the list signature changed or 2 s have passed
                // since the last list.
                bool withList = (onRoute || !ClockExchangeOnRoute(peer)) &&
                    (peer.ClockListSent != signature || Now - peer.ClockListSentAt >= 2d);
                JsonObject clock = ClockMessage(peer.Id, withList);
                if (onRoute) SendOnRoute(peer, clock);
                else
                {
                    peer.LinkClockSentAt = Now;
                    peer.Link.Send(clock.ToJsonString());
                }
                // The signature and time are recorded only when the list actually went out.
                if (withList)
                {
                    peer.ClockListSent = signature;
                    peer.ClockListSentAt = Now;
                }
            }
        }

        // These per-publish scratch collections are emptied before candidates are gathered again.
        _authorityMotionCandidates.Clear();
        _hasNeighbour.Clear();
        _movingCraft.Clear();
        BeginPublishCadence();
        for (int i = 0; i < _authorityDomains.Count; i++)
        {
            AuthorityDomainRuntime runtime = _authorityDomains[i];
            // A domain with a recorded failure contributes no motion.
            if (runtime.Domain.Failure != null) continue;
            WorldState world = runtime.Encounter.State;
            using (HostProfile.Measure("Host.MarkNeighbours")) MarkNeighbours(world);
            foreach (Vessel vessel in world.Vessels)
            {
                // Remote vessels are skipped here. These include the ghost copies of craft out of
                // sync, whose motion comes from bubble candidates instead.
                if (vessel.Remote) continue;
                bool interactive = NeedsInteractiveMotionCadence(world, vessel);
                // A craft not needing the interactive cadence has its current sim time stored in
                // _stillAt.
                if (!interactive) _stillAt[vessel] = world.SimTime;
                _authorityMotionCandidates.Add(new AuthorityMotionCandidate(runtime, vessel, interactive, null,
                    PendingHeldUntil(vessel, interactive)));
            }
        }
        // Bubble motion candidates are added after all domain vessels have been listed.
        AddBubbleMotionCandidates();
        _authorityMotionEncoded.Clear();
        _stateShare.Clear();
        _motionWriter.Clear();
        // Which peer is served first rotates from one publish to the next.
        int peerCount = _peers.Count;
        // Worked: with 3 peers and the rotation counter at 7, the first peer is 7 % 3 = 1, so
        // peers are served in the order 1, 2, 0. The counter then becomes 8.
        int first = peerCount == 0 ? 0 : (int)(_motionPublishRotation++ % (uint)peerCount);
        for (int offset = 0; offset < peerCount; offset++)
        {
            Peer peer = _peers[(first + offset) % peerCount];
            if (!peer.Joined || peer.Away) continue;
            int published;
            // The count returned by PublishAuthorityGroup is handed to PublishAuthorityMotion for
            // the same peer.
            using (HostProfile.Measure("Host.PublishGroup")) published = PublishAuthorityGroup(peer);
            using (HostProfile.Measure("Host.PublishMotion"))
            {
                PublishAuthorityMotion(peer, published);
                FlushMotionBundle(peer);
                // The bundle flag is cleared after each peer's bundle is flushed, so the next
                // publish starts without one.
                peer.BundleThisPublish = false;
            }
        }
        foreach (Peer peer in _peers)
        {
            // Queued packet messages are pumped only after every peer's motion has been queued,
            // and only for sessions that can play.
            if (peer.Joined && !peer.Away && (peer.PacketSession?.CanPlay ?? false))
                peer.PacketMessages.Pump(peer.PacketSession);
        }
    }

    internal static string OutOfSyncRefusal =>
        Loc.Wire("You are out of sync with the other players. Press SYNC first.");

    internal static string BubbleCooldownRefusal => Loc.Wire("Wait a moment before warping again.");

    public int BubbleCount => _bubbles.Count;

    public bool InBubble(string peerId) => _bubbles.ContainsKey(peerId);

    public bool IsBubbleVessel(string vesselId) => _bubbleVessels.ContainsKey(vesselId);

    /// <summary>
    /// Returns NaN when the vessel is in no bubble or no motion rate has been stored for it yet.
    /// The stored rate is the rate of the report that last moved it.
    /// </summary>
    internal double RelayedClockRateOf(string vesselId)
    {
        if (!_bubbleVessels.TryGetValue(vesselId, out Bubble? bubble) ||
            !bubble.MotionRate.TryGetValue(vesselId, out double rate))
            return double.NaN;
        return rate;
    }

    internal bool IsSyncGhost(string vesselId) => _syncGhosts.Contains(vesselId);

    /// <summary>
    /// Returns 0 for a vessel outside any bubble. Bubble clocks come from _nextAuthorityDomainId.
    /// </summary>
    internal ulong BubbleClockOf(string vesselId) =>
        _bubbleVessels.TryGetValue(vesselId, out Bubble? bubble) ? bubble.Clock : 0ul;

    /// <summary>
    /// Returns NaN for a peer with no open bubble.
    /// </summary>
    public double BubbleTimeOf(string peerId) =>
        _bubbles.TryGetValue(peerId, out Bubble? bubble) ? bubble.BubbleTime : double.NaN;

    internal WorldState ServerWorld => _session.World;

    internal TimeWarp ServerTimeWarp => _session.Sim.TimeWarp;

    /// <summary>
    /// The ceiling grows with real time since opening, plus 10 s of slack, at twice the largest
    /// in-system rate, on top of MaximumBubbleClockAdvance. Worked: 20 s after opening, it is
    /// entryTime + MaximumBubbleClockAdvance + InSystemMaxRate * 2 * 30.
    /// </summary>
    internal static double BubbleClockCeiling(double entryTime, double openedAt, double now) =>
        entryTime + MaximumBubbleClockAdvance + TimeWarp.InSystemMaxRate * 2d *
            (Math.Max(0d, now - openedAt) + 10d);

    private static double BubbleClockCeiling(Bubble bubble, double now) =>
        BubbleClockCeiling(bubble.EntryTime, bubble.OpenedAt, now);

    /// <summary>
    /// Returns true for every bubble message kind, even when nothing is done because the peer has
    /// not joined or has no bubble. False means the kind is not a bubble message.
    /// </summary>
    private bool HandleBubbleMessage(Peer peer, JsonObject message, string kind)
    {
        switch (kind)
        {
            case BubbleRequest:
                if (peer.Joined) HandleBubbleRequest(peer, message);
                return true;
            case "suspended_journey_resume":
                if (peer.Joined) ResumeSuspendedJourney(peer, message);
                return true;
            case "suspended_journey_discard":
                if (peer.Joined) DiscardSuspendedJourney(peer, message);
                return true;
            case ViewReport:
                if (peer.Joined) HandleViewReport(peer, message);
                return true;
            case JourneyInput:
                if (peer.Joined && _bubbles.TryGetValue(peer.Id, out Bubble journeyInput) &&
                    journeyInput.Journey != null)
                    HandleJourneyInput(journeyInput, message);
                return true;
            case JourneyResync:
                if (peer.Joined) HandleJourneyResync(peer, message);
                return true;
            case JourneyRideLeave:
                if (peer.Joined) LeaveJourneyRide(peer);
                return true;
            case BubbleJourneySync:
                if (peer.Joined && _bubbles.TryGetValue(peer.Id, out Bubble sync) && sync.Journey != null)
                    HandleJourneySync(sync, message);
                return true;
            case BubbleState:
                if (peer.Joined && _bubbles.TryGetValue(peer.Id, out var sentBubble))
                    HandleBubbleState(sentBubble, message);
                else if (peer.Joined && Now - peer.BubbleEndedAt >= 3d) TellNotOutOfSync(peer);
                return true;
            case BubbleHull:
                if (peer.Joined && _bubbles.TryGetValue(peer.Id, out var hued))
                    HandleBubbleHull(hued, message);
                return true;
            case BubbleSync:
                if (peer.Joined && _bubbles.TryGetValue(peer.Id, out var settling))
                    HandleBubbleSync(settling, message);
                else if (peer.Joined) TellNotOutOfSync(peer);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Tells its player they are back in sync. The answer to a report
    /// arriving after their bubble already ended on this side. Once a second per
    /// peer only: a feed racing the end would otherwise answer every report in
    /// it.</summary>
    private void TellNotOutOfSync(Peer peer)
    {
        // At most one notice per second per peer.
        if (Now - peer.NotOutOfSyncToldAt < 1d) return;
        peer.NotOutOfSyncToldAt = Now;
        JsonObject notice = NetProtocol.Message(BubbleEnded);
        // The time is the sim time of the world this peer is answered from. A zero delta says
        // nothing moved.
        notice["time"] = AuthorityWorldForPeer(peer.Id).SimTime;
        notice["delta"] = 0d;
        notice["reason"] = "You are back in sync. Your craft is where the server last had it.";
        SendPeerMessage(peer, notice, PacketLane.Control);
        Log?.Invoke(peer.Name + " was out of sync on their side only; told them they are in sync");
    }

    private void RefuseBubble(Peer peer, ulong sequence, string reason)
    {
        // The request's sequence is echoed, so the client can match the refusal to its request.
        JsonObject refused = NetProtocol.Message(BubbleRefused);
        refused["seq"] = sequence;
        refused["reason"] = reason;
        SendPeerMessage(peer, refused, PacketLane.Control);
    }

    /// <summary>Sends a grant. Its art is marked carried only once the grant
    /// actually leaves: a grant too large to send carries nothing.</summary>
    private void SendGrant(Peer peer, JsonObject grant, List<string> carriedArt)
    {
        // A grant that the authority queue takes marks its art carried at once.
        if (TryQueueAuthorityMessage(peer, grant, PacketLane.Control))
        {
            VesselArtWire.MarkCarried(peer.Art, carriedArt);
            return;
        }
        string json = grant.ToJsonString();
        peer.Link.Send(json);
        // On the plain link, art is marked carried only if the JSON is at most 16777216 UTF-8
        // bytes.
        if (Encoding.UTF8.GetByteCount(json) <= 16777216)
            VesselArtWire.MarkCarried(peer.Art, carriedArt);
    }

    /// <summary>Whether a player of this session may take a craft out of sync:
    /// not already out of sync, not in the builder, and flying a craft whose
    /// whole attached group is theirs alone.</summary>
    private string? BubbleRefusal(Peer peer, out Vessel? flown, out HashSet<string>? group, bool journey = false)
    {
        // Both outputs stay null on every refusal, and are set only when the method returns null.
        flown = null;
        group = null;
        if (_bubbles.ContainsKey(peer.Id)) return Loc.Wire("You are already out of sync.");
        if (peer.InBuilder) return Loc.Wire("Leave the builder first.");
        if (ServerWorld.GravityModel == GravityModel.NBody)
            return Loc.Wire("Warp is not available in this world.");
        // Server-only entry debounce.
        if (!journey && _bubbleCooldown.TryGetValue(peer.Id, out double until) && Now < until)
            return BubbleCooldownRefusal;
        if (!_authorityPilots.TryGetValue(peer.Id, out GarleZa.Net.Authority.PilotAuthorityBinding? pilotBinding) ||
            !pilotBinding.Pilot.HasControl)
            return Loc.Wire("Only the pilot of a craft can warp.");
        AuthorityDomainRuntime pilotDomain = _authorityPilotDomains.GetValueOrDefault(peer.Id)!;
        // The craft must be found as a non-remote vessel in the pilot's domain, and its lease must
        // belong to this peer.
        if (pilotDomain == null ||
            pilotDomain.Encounter.State.ById(pilotBinding.Pilot.VesselId) is not { Remote: false } flownVessel ||
            LeaseOwner(flownVessel.Id) != peer.Id)
            return Loc.Wire("Only the pilot of a craft can warp.");
        if (flownVessel.FrozenByHost) return Loc.Wire("Your craft is frozen.");
        if (pilotDomain.Encounter.State.Galaxy.IsInterstellar(flownVessel.Id))
            return Loc.Wire("Warp is not available between stars.");
        // A craft attached to the one flown leaves with it, so every craft in the
        // group must be free of other pilots, other clocks and other owners.
        HashSet<string> componentIds = AuthorityInteractionGroup(pilotDomain.Encounter.State, flownVessel.Id);
        foreach (EncounterPilot otherPilot in pilotDomain.Encounter.Pilots)
        {
            // Autonomous pilots and pilots without control do not block warping.
            if (!otherPilot.IsAutonomous && otherPilot.HasControl && otherPilot.Id != peer.Id &&
                componentIds.Contains(otherPilot.VesselId))
                return Loc.Wire("Another player is flying a craft attached to yours.");
        }
        foreach (string otherVesselId in componentIds)
        {
            // Any group member missing or remote in this domain means part of the group is on
            // another clock.
            if (pilotDomain.Encounter.State.ById(otherVesselId) is not { Remote: false })
                return Loc.Wire("Part of your craft is on another clock.");
        }
        foreach (string otherVesselId in componentIds)
        {
            // Craft with no lease owner do not block; only another peer's lease does.
            string? owner = LeaseOwner(otherVesselId);
            if (owner != null && owner != peer.Id)
                return Loc.Wire("A craft attached to yours belongs to another player.");
        }
        flown = flownVessel;
        group = componentIds;
        return null;
    }

    private void HandleBubbleRequest(Peer peer, JsonObject message)
    {
        // A sequence of zero is refused.
        if (!ReadAuthorityCounter(message, "seq", out ulong sequence) || sequence == 0) return;
        int idx = NetProtocol.Int(message, "idx", 0);
        // A warp level outside the server's own ladder is refused.
        if (idx < -4 || idx > Math.Min(_session.Sim.TimeWarp.LastLevelIndex, 27))
        {
            RefuseBubble(peer, sequence, Loc.Wire("That warp is not available in a shared world."));
            return;
        }
        string? refusal = BubbleRefusal(peer, out Vessel? flown, out HashSet<string>? group,
            NetProtocol.Bool(message, "journey", false));
        if (refusal != null)
        {
            RefuseBubble(peer, sequence, refusal);
            return;
        }

        var pilotDomain = _authorityPilotDomains[peer.Id];
        var galacticBubble = pilotDomain.Encounter.State;
        bool journey = NetProtocol.Bool(message, "journey", false);
        // Only a non-journey request above index 3 is checked against the craft's program warp
        // hold.
        if (!journey && idx > 3 && ProgramWarpHold.On(flown))
        {
            RefuseBubble(peer, sequence, ProgramWarpHold.Notice);
            return;
        }
        if (journey)
        {
            string? planning = JourneyRefusal(peer, galacticBubble, group);
            if (planning != null) { RefuseBubble(peer, sequence, planning); return; }
        }

        ulong spawnScope = _authorityScheduler.ReserveSpawnScope();
        string spawnPrefix = new EncounterSpawnIds(_authorityScheduler.SpawnSession, spawnScope).CheckpointPrefix;
        var entry = new List<Vessel>(group.Count);
        var entryArray = new JsonArray();
        var carried = new List<VesselArtWire.EncodedVessel>(group.Count);
        // Each group member is cloned as the entry snapshot for the commit check, and encoded with
        // its art for the grant. The art is also indexed by vessel id.
        foreach (string id in group)
        {
            Vessel source = galacticBubble.ById(id)!;
            entry.Add(galacticBubble.CloneEncounterVessel(source));
            var art = VesselWire.EncodeSnapshotWithArt(galacticBubble, source);
            ArtIndex.Index(source.Id, art);
            entryArray.Add(art.Vessel);
            carried.Add(art);
        }
        var bubble = new Bubble
        {
            Owner = peer, Runtime = pilotDomain, Clock = _nextAuthorityDomainId++, SpawnPrefix = spawnPrefix,
            SpawnScope = spawnScope,
            Check = new BubbleCommitCheck(entry, spawnPrefix), Entry = entry,
            EntryTime = galacticBubble.SimTime, OpenedAt = Now
        };
        // With the owner's infinite-fuel cheat on, the commit check allows tanks to be full.
        bubble.Check.TanksMayBeFull = JourneyOwnerCheats(peer).InfiniteFuel;
        bubble.BubbleTime = galacticBubble.SimTime;
        if (journey)
        {
            // Built first, so a refusal needs undoing nowhere: a client whose
            // craft will not be taken keeps it.
            try
            {
                // A failed departure refuses the request before any pilot or vessel is touched. A
                // JourneyRefusedException's message is sent as a wire key; any other error gets
                // the generic notice.
                bubble.Journey = DepartOnJourney(peer, pilotDomain, group, flown, message, spawnScope);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                Log?.Invoke("Refused " + peer.Name + "'s journey: " + exception.Message);
                RefuseBubble(peer, sequence, exception is JourneyRefusedException
                    ? Loc.WireKey(exception.Message) : JourneyStartFailedNotice);
                return;
            }
        }
        // Ownership changes last: nothing below can refuse.
        _retiredPilots.Clear();
        foreach (var existingPilot in pilotDomain.Encounter.Pilots)
            if (group.Contains(existingPilot.VesselId)) _retiredPilots.Add(existingPilot.Id);
        foreach (var removedPilot in _retiredPilots)
        {
            if (_authorityPilots.Remove(removedPilot,
                    out GarleZa.Net.Authority.PilotAuthorityBinding? binding))
            {
                var previous = PeerById(removedPilot);
                if (previous != null)
                    previous.AuthorityNavigation = binding.Pilot.Navigation.Snapshot(null);
                // The binding's acknowledgement is dropped as well, so a later binding with the
                // same address is sent again.
                _acknowledgedBindings.Remove(binding.Address); pilotDomain.Authority.Unbind(binding);
            }
            _authorityPilotDomains.Remove(removedPilot); _authorityPeerDomains.Remove(removedPilot);
            pilotDomain.Encounter.RemovePilot(removedPilot);
        }
        foreach (string id in group)
        {
            Vessel bubbleCopy = galacticBubble.ById(id)!;
            // The galaxy copies become remote ghosts, so the domain publish loop skips them while
            // the bubble holds them. Each is also mapped to the bubble and stops counting as a
            // sync ghost.
            bubbleCopy.Remote = true; bubbleCopy.Ghost = true;
            bubble.Vessels.Add(id); _bubbleVessels[id] = bubble; _syncGhosts.Remove(id);
        }
        // The encounter is reset after these outside changes, and the scheduler then commits the
        // new membership.
        pilotDomain.Encounter.ResetAfterExternalMutation();
        _authorityScheduler.CommitMembership(pilotDomain.Domain, Now);
        _bubbles[peer.Id] = bubble;

        var grant = NetProtocol.Message(BubbleGrant);
        grant["seq"] = sequence; grant["idx"] = idx; grant["clock"] = bubble.Clock;
        grant["session"] = _authorityScheduler.SpawnSession.ToString("N"); grant["scope"] = spawnScope;
        grant["time"] = galacticBubble.SimTime;
        grant["active"] = flown.Id;
        if (bubble.Journey != null) grant["journey"] = true;
        var ids = new JsonArray();
        foreach (string id in group) ids.Add(id);
        grant["ids"] = ids;
        grant["vessels"] = entryArray;
        // AttachEach adds art to the grant within a 4194304 budget and returns what it attached.
        // SendGrant marks that art carried only if the grant leaves.
        SendGrant(peer, grant, VesselArtWire.AttachEach(grant, carried, peer.Art, 4194304L));
        // A journey starts only after its grant has been sent.
        if (bubble.Journey != null) StartJourney(bubble, _retiredPilots);
        // Clocks are published now rather than on the next beat, so every player sees the new
        // bubble clock.
        PublishClocksNow();
        Log?.Invoke($"{peer.Name} left sync with {group.Count} craft (clock {bubble.Clock}, warp index {idx}, {_bubbles.Count} out of sync)");
    }

    /// <summary>A reported bubble clock may not go back before the last accepted
    /// one, nor past the bubble's clock ceiling.</summary>
    private bool BubbleClockInWindow(Bubble bubble, double time) =>
        double.IsFinite(time) && time >= bubble.BubbleTime - 1e-6 &&
        time <= BubbleClockCeiling(bubble, Now);

    /// <summary>
    /// Applies the owner's report in this order: clock and rate, then moved vessels, then removed
    /// vessels, then effects. A report that fails the clock check changes nothing at all.
    /// </summary>
    private void HandleBubbleState(Bubble bubble, JsonObject message)
    {
        // A journey's clocks are the host's own; it takes no state reports.
        if (bubble.Journey != null) return;
        WorldState galacticBubble = bubble.World;
        // Older and repeated reports are dropped.
        if (!ReadAuthorityCounter(message, "seq", out ulong sequence) || sequence <= bubble.StateSequence) return;
        double time = NetProtocol.Num(message, "bt", double.NaN);
        double rate = NetProtocol.Num(message, "rate", 1d);
        // The rate must be finite, between 0 and InSystemMaxRate. The time must lie within the
        // clock window, which allows 1e-6 below the last accepted time.
        if (!double.IsFinite(rate) || rate < 0d || rate > TimeWarp.InSystemMaxRate ||
            !BubbleClockInWindow(bubble, time))
        {
            // Logged once; the refusal stays flagged.
            if (!bubble.ClockReportRefused)
                Log?.Invoke(FormattableString.Invariant(
                    $"Ignored a report of {bubble.Owner.Name}: clock {time:0.###} at {rate:0.#}x, outside {bubble.BubbleTime:0.###} to {BubbleClockCeiling(bubble, Now):0.###} at most {TimeWarp.InSystemMaxRate:0}x"));
            // The flag only keeps the log quiet; it is never cleared here.
            bubble.ClockReportRefused = true;
            return;
        }
        bubble.StateSequence = sequence;
        bubble.BubbleTime = time;
        // A rate change is news for every player's clock list.
        if (rate != bubble.Rate) { PublishClocksSoon(); bubble.RateChangesUnlogged++; }
        bubble.Rate = rate;
        LogBubbleRate(bubble, false);

        if (message["vessels"] is JsonArray changed)
        {
            int readVessels = 0;
            foreach (JsonNode? item in changed)
            {
                // At most 512 entries are read, counting entries that are later skipped.
                if (++readVessels > 512) break;
                if (item is not JsonObject record ||
                    !_bubbleRecord.TryRead(VesselWire.Utf8(record))) continue;
                MotionRecord state = _bubbleRecord;
                string vesselId = state.Id;
                // A record naming a vessel outside this bubble is ignored.
                if (!bubble.Vessels.Contains(vesselId)) continue;
                Vessel? target = galacticBubble.ById(vesselId);
                // The target must still be a remote projection, and the record must carry a stamp
                // and a body known to the solar system.
                if (target is not { Remote: true } || !state.HasStamp || state.Body == null ||
                    galacticBubble.SolarSystem.TryById(state.Body) == null) continue;
                double stamp = state.Stamp;
                // Only a newer record may move a bubble vessel.
                if (bubble.Motion.TryGetValue(vesselId, out var held) && held.Time >= stamp) continue;
                // A record that fails to apply is skipped, and its stamp is not stored.
                try { state.ApplyTo(target, galacticBubble.SolarSystem); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { continue; }
                target.TimelineTime = stamp;
                // The held entry keeps the stamp and, when the record names an anchor, the anchor
                // id with its relative position and velocity.
                bubble.Motion[vesselId] = (stamp, state.AnchorId == null
                    ? null : new MotionAnchor(state.AnchorId, state.AnchorRel, state.AnchorRelVel));
                bubble.MotionReceivedAt[vesselId] = Now;
                // The stored rate is this report's rate, which RelayedClockRateOf returns later.
                bubble.MotionRate[vesselId] = rate;
            }
        }

        // Removals are honoured only for vessels belonging to this bubble.
        if (message["removed"] is JsonArray removed)
            foreach (JsonNode? item in removed)
                if (item is JsonValue removedVessel && removedVessel.TryGetValue<string>(out var vesselId) &&
                    bubble.Vessels.Contains(vesselId))
                    RemoveBubbleProjection(bubble, vesselId);

        if (message["fx"] is JsonArray fx)
        {
            int replayed = 0;
            foreach (JsonNode? item in fx)
            {
                // At most 16 effects are relayed per report, counting entries that are later
                // skipped.
                if (++replayed > 16) break;
                if (item is not JsonObject record) continue;
                SimEvent? decoded = VesselWire.DecodeFx(record);
                if (decoded == null || !FxBelongsTo(bubble, decoded)) continue;
                // Effects are decoded and encoded again, so only what DecodeFx understands is
                // broadcast, never the raw record.
                if (VesselWire.EncodeFx(decoded) is not { } relayed) continue;
                // The broadcast is made in the bubble's world and is given the owner.
                Broadcast(relayed, bubble.Owner, world: galacticBubble);
            }
        }
    }

    /// <summary>
    /// Only shattering and crushing events are matched, by the vessel that produced them. Every
    /// other event kind is dropped.
    /// </summary>
    private static bool FxBelongsTo(Bubble bubble, SimEvent ev) => ev switch
    {
        VesselShatteredEvent shattered => bubble.Vessels.Contains(shattered.OriginVesselId),
        PartsCrushedEvent crushed => bubble.Vessels.Contains(crushed.VesselId),
        _ => false
    };
}
