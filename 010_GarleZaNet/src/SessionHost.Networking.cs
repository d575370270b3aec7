/*
 * Runs the host's per-frame authority loop and keeps pilot bindings, leases and notices in step
 * with the simulated domains. TickAuthority steps the authority scheduler repeatedly. Each step
 * feeds the host's own captured input and commands into the root domain, publishes every domain's
 * new tick once, and then reconciles world-item ordinals and pilot bindings.
 * SynchronizeAuthorityPilots retires bindings that no longer match a player's joined state, active
 * craft or lease, and then re-adds current ones. FollowAuthorityPilots carries step results back
 * to players: active craft, lease takeovers, and dock and undock notices. Lookup helpers map a
 * vessel or peer to its domain runtime and fall back to the root runtime.
 */
using System.Runtime.InteropServices;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
using WsWebSocket = System.Net.WebSockets.WebSocket;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    internal long ClockPublications { get; private set; }

    /// <summary>
    /// Works in four passes. First it drops autonomous pilots whose program finished or whose craft
    /// went remote. Then it collects bindings that no longer match, and tears those down. Last it
    /// re-adds pilots for the host and for each joined peer. Every domain that lost a pilot is
    /// recorded so the scheduler commits its membership once.
    /// </summary>
    private void SynchronizeAuthorityPilots()
    {
        foreach (var runtime in _authorityDomains)
        {
            // Iterates backwards because RemovePilot shrinks Pilots; going forwards would skip the
            // entry that follows each removal.
            for (int i = runtime.Encounter.Pilots.Count - 1; i >= 0; i--)
            {
                var pilot = runtime.Encounter.Pilots[i];
                if (!pilot.IsAutonomous) continue;
                // A running program keeps its pilot while its craft is still simulated here.
                if (pilot.Automation is { Completed: false }
                    && runtime.Encounter.State.ById(pilot.VesselId) is { Remote: false }) continue;
                runtime.Encounter.RemovePilot(pilot.Id);
                // The list is used as a set, so each domain appears once for CommitMembership
                // below.
                if (!_pilotsLeftDomains.Contains(runtime)) _pilotsLeftDomains.Add(runtime);
            }
        }
        // Stale pilots are gathered into a reusable buffer first, because removing from
        // _authorityPilots while enumerating it would break the foreach.
        _retiredPilots.Clear();
        foreach (var (pilot, binding) in _authorityPilots)
        {
            if (!_authorityPilotDomains.TryGetValue(pilot, out var runtime))
            {
                _retiredPilots.Add(pilot);
                continue;
            }
            var world = runtime.Encounter.State;
            var peer = pilot == HostPeerId ? null : PeerById(pilot);
            string? active = pilot == HostPeerId ? world.ActiveVesselId : peer?.ActiveVesselId;
            // The host has no peer record and counts as gone when dedicated or in the builder. A
            // peer is gone when missing, not joined, away or in the builder.
            bool gone = pilot == HostPeerId ? Dedicated || _session.InBuilder : (peer == null || !peer.Joined || peer.Away || peer.InBuilder);
            var vessel = world.ById(active ?? "");
            // A craft with no lease owner counts as the host's. For example, LeaseOwner returning
            // null with pilot equal to HostPeerId gives lease = true.
            bool lease = vessel != null && (LeaseOwner(vessel.Id) ?? HostPeerId) == pilot;
            // A binding survives only while everything still matches: the same active craft, a
            // present local craft, and HasControl equal to the lease. A pilot without the lease
            // must also still ride aboard.
            if (gone || binding.Revoked || active != binding.Pilot.VesselId || vessel == null
                    || vessel.Remote || lease != binding.Pilot.HasControl || (!lease && !RidesAboard(vessel, pilot)))
                _retiredPilots.Add(pilot);
        }
        foreach (var pilot in _retiredPilots)
        {
            // Every retired id was read from _authorityPilots and nothing removed it since, so
            // this indexer finds it.
            var binding = _authorityPilots[pilot];
            if (_authorityPilotDomains.TryGetValue(pilot, out var runtime))
            {
                if (PeerById(pilot) is { } retiring)
                    retiring.AuthorityNavigation = binding.Pilot.Navigation.Snapshot(null);
                var encounter = runtime.Encounter;
                var left = binding.Pilot;
                // The third argument is true only for a non-host pilot who still holds the craft's
                // lease and is either gone or away; the `is not { Away: false }` pattern matches
                // both a null peer and an away one.
                NeutralizeDisconnectedPilot(encounter, left, pilot != HostPeerId
                    && PeerById(pilot) is not { Away: false }
                    && LeaseOwner(left.VesselId) == pilot);
                // A pilot who switched away leaves the craft they held; find it before the binding is gone.
                string? switched = SwitchedAwayFrom(pilot, binding) ? binding.Pilot.VesselId : null;
                _acknowledgedBindings.Remove(binding.Address);
                runtime.Authority.Unbind(binding);
                runtime.Encounter.ReleasePilot(pilot);
                _authorityPilots.Remove(pilot);
                _authorityPilotDomains.Remove(pilot);
                if (!_pilotsLeftDomains.Contains(runtime)) _pilotsLeftDomains.Add(runtime);
                // The hand-off runs after the leaver is unbound and released, so the rider takes
                // over a craft the leaver no longer pilots.
                if (switched != null) HandLeftCraftToRider(runtime, switched, pilot);
            }
            else
            {
                // No domain is mapped for this pilot, so there is no encounter to release from;
                // only the bookkeeping entries are dropped.
                _acknowledgedBindings.Remove(binding.Address);
                _authorityPilots.Remove(pilot);
            }
        }
        // Commits membership once for each domain that lost a pilot in either pass; with no
        // scheduler nothing is committed.
        for (int i = 0; i < _pilotsLeftDomains.Count; i++)
            _authorityScheduler?.CommitMembership(_pilotsLeftDomains[i].Domain, Now);
        _pilotsLeftDomains.Clear();
        // The host re-adds its pilot unless dedicated, in the builder, or spectating a craft other
        // than its active one.
        if (!Dedicated && !_session.InBuilder && _session.SpectatingVesselId != _session.World.ActiveVesselId)
            AddAuthorityPilot(HostPeerId, _session.World.ActiveVesselId);
        foreach (var peer in _peers)
        {
            if (!peer.Joined || peer.Away) continue;
            // A peer whose craft belongs to no domain and is not a bubble craft gets its focus
            // recommitted when it is not watching another peer, or when its craft was destroyed. A
            // destroyed craft gets a null focus; otherwise the id comes from ActiveVesselIdOf.
            if (peer.ActiveVesselId != null && AuthorityRuntimeForVessel(peer.ActiveVesselId) == null
                    && !IsBubbleVessel(peer.ActiveVesselId)
                    && (peer.WatchingPeerId == null || _destroyedCraft.Contains(peer.ActiveVesselId)))
                CommitAuthorityFocus(peer, _destroyedCraft.Contains(peer.ActiveVesselId)
                    ? null : ActiveVesselIdOf(peer.Id));
            if (!peer.InBuilder) AddAuthorityPilot(peer.Id, peer.ActiveVesselId);
            // SwitchedCraft lasts for one synchronization: SwitchedAwayFrom read it during
            // retirement above, and it is cleared here.
            peer.SwitchedCraft = false;
        }
        if (_destroyedCraft.Count > 0) ForgetDestroyedCraftNobodyFollows();
    }

    /// <summary>
    /// Whether a pilot who held the controls switched to another craft that is free
    /// (or already theirs), leaving the one they held behind.
    /// </summary>
    private bool SwitchedAwayFrom(string pilot, PilotAuthorityBinding binding)
    {
        // A pilot without the controls, or a program pilot, left nothing behind.
        if (!binding.Pilot.HasControl || binding.Pilot.IsAutonomous) return false;
        string held = binding.Pilot.VesselId;
        // The host's held craft must be unleased, since unleased craft count as the host's. The
        // craft it moved to must also be free, and the host must not be spectating.
        if (pilot == HostPeerId)
        {
            if (Dedicated || _session.InBuilder || _session.SpectatingVesselId != null
                || LeaseOwner(held) != null) return false;
            var taken = _session.World.ActiveVesselId;
            return taken != null && taken != held && LeaseOwner(taken) == null;
        }
        // A peer qualifies only when joined, present, out of the builder, not watching anyone,
        // flagged as having switched, holding the lease on the old craft, and now on a different
        // craft.
        if (PeerById(pilot) is not { Joined: true, Away: false, InBuilder: false,
            SwitchedCraft: true, WatchingPeerId: null, InSystemWatchHome: null } peer
            || LeaseOwner(held) != pilot || peer.ActiveVesselId is not { } taken2
            || taken2 == held) return false;
        // The new craft must be free or already leased to the same pilot.
        return LeaseOwner(taken2) == null || LeaseOwner(taken2) == pilot;
    }

    /// <summary>
    /// Hand the craft someone just left to a rider aboard it, and tell both players.
    /// </summary>
    private void HandLeftCraftToRider(AuthorityDomainRuntime runtime, string vesselId, string leaverId)
    {
        string? rider = runtime.Encounter.HandControlsToRiderOf(vesselId);
        // Without a rider, or when the craft is missing or remote, nothing is transferred and
        // nobody is told.
        if (rider == null || runtime.Encounter.State.ById(vesselId) is not { Remote: false } handed) return;
        TransferLease(handed, rider);
        OperatorLine($"Lease: {vesselId} handed to {NameOf(rider)}, who rode it, as {NameOf(leaverId)} switched craft");
        // A craft whose name equals its id is treated as unnamed and gets a generic phrase.
        string name = handed.Name == handed.Id ? Loc.Wire("the craft") : handed.Name;
        string notice = Loc.Wire("{0} switched to another craft. You fly {1} now.", NameOf(leaverId), name);
        if (rider == HostPeerId) NotifyHost(notice);
        else if (PeerById(rider) is { Joined: true } taker) Notify(taker, notice);
        string confirmed = NameOf(rider) + " rode along and flies " + (handed.Name == handed.Id ? "the craft you left" : handed.Name) + " now.";
        if (leaverId == HostPeerId) NotifyHost(confirmed);
        else if (PeerById(leaverId) is { Joined: true } left) Notify(left, confirmed);
    }

    /// <summary>
    /// With no domains, zones refresh from the root world. Otherwise zones whose craft is on no
    /// clock are pruned first, and then each domain world refreshes its own. The broadcast follows
    /// in both cases.
    /// </summary>
    internal void RefreshSafeZones()
    {
        var zones = _session.SafeZones;
        if (_authorityDomains.Count == 0)
        {
            zones.Refresh(_session.World);
        }
        else
        {
            // The delegate is cached in _onAnyClock so the method group is not converted again on
            // each call.
            zones.Prune(_onAnyClock ??= OnAnyClock);
            for (int i = 0; i < _authorityDomains.Count; i++)
                zones.RefreshDomain(_authorityDomains[i].Encounter.State);
        }
        BroadcastInheritedSolid();
    }

    /// <summary>
    /// True when any domain world, the root world or the archive still holds the vessel.
    /// </summary>
    private bool OnAnyClock(string vesselId)
    {
        for (int i = 0; i < _authorityDomains.Count; i++)
            if (_authorityDomains[i].Encounter.State.ById(vesselId) != null) return true;
        return _session.World.ById(vesselId) != null || ArchivedVesselExists(vesselId);
    }

    /// <summary>
    /// Resolves the owning domain through the scheduler and then finds its runtime by reference.
    /// Returns null when there is no scheduler, no owning domain, or the domain is not in the list.
    /// </summary>
    private AuthorityDomainRuntime? AuthorityRuntimeForVessel(string vesselId)
    {
        var domain = _authorityScheduler?.Ownership.VesselDomain(vesselId);
        if (domain == null) return null;
        for (int i = 0; i < _authorityDomains.Count; i++)
            if (ReferenceEquals(_authorityDomains[i].Domain, domain)) return _authorityDomains[i];
        return null;
    }

    /// <summary>
    /// Falls back to matching the given world by identity, and returns 0 when neither lookup finds
    /// a domain.
    /// </summary>
    private ulong AuthorityDomainIdOf(string vesselId, WorldState? world)
    {
        var runtime = AuthorityRuntimeForVessel(vesselId);
        if (runtime != null) return runtime.Domain.Id;
        if (world != null)
        {
            for (int i = 0; i < _authorityDomains.Count; i++)
                if (ReferenceEquals(_authorityDomains[i].Encounter.State, world)) return _authorityDomains[i].Domain.Id;
        }
        return 0;
    }

    /// <summary>
    /// Lookup order: the host maps to root; then the peer's bubble, subscribed domain and piloted
    /// domain. After that it uses the watched craft's bubble, then the domain owning that craft,
    /// and finally root.
    /// </summary>
    private AuthorityDomainRuntime AuthorityRuntimeForPeer(string peerId)
    {
        if (peerId == HostPeerId) return _rootAuthorityRuntime;
        if (_bubbles.TryGetValue(peerId, out var bubble)) return bubble.Runtime;
        if (_authorityPeerDomains.TryGetValue(peerId, out var subscribed)) return subscribed;
        if (_authorityPilotDomains.TryGetValue(peerId, out var piloted)) return piloted;
        string? watched = peerId == HostPeerId ? _session.World.ActiveVesselId : PeerById(peerId)?.ActiveVesselId;
        if (watched != null && _bubbleVessels.TryGetValue(watched, out var bubbleCraft)) return bubbleCraft.Runtime;
        return (watched == null ? null : AuthorityRuntimeForVessel(watched)) ?? _rootAuthorityRuntime;
    }

    private WorldState AuthorityWorldForPeer(string peerId) => AuthorityRuntimeForPeer(peerId).Encounter.State;
    private ulong AuthorityDomainForPeer(string peerId) => AuthorityRuntimeForPeer(peerId).Domain.Id;
    /// <summary>
    /// Negative infinity makes the next publication check pass at once.
    /// </summary>
    private void PublishClocksNow() => _lastAuthorityClockPublished = double.NegativeInfinity;
    /// <summary>
    /// Sets the mark so that adding ClockInterval lands 0.1 s after _clockSentAt. For example, with
    /// ClockInterval 1 and _clockSentAt 10 the mark becomes 9.1. Math.Min never moves an earlier
    /// mark later.
    /// </summary>
    private void PublishClocksSoon() =>
        _lastAuthorityClockPublished = Math.Min(_lastAuthorityClockPublished,
            _clockSentAt + 0.1 - ClockInterval);

    private HashSet<string> AuthorityInteractionGroup(WorldState world, string vesselId)
    {
        // Ordinal comparison matches vessel ids exactly.
        var group = new HashSet<string>(StringComparer.Ordinal) { vesselId };
        // Ropes and hooked grabbers join craft into one group; follow them until nothing new joins.
        bool changed = true;
        // Each pass that changes anything adds at least one id, so the loop ends after at most one
        // pass more than the final group size.
        while (changed)
        {
            changed = false;
            foreach (var pair in world.RopePairs)
            {
                if (group.Contains(pair.VesselIdA) && group.Add(pair.VesselIdB)) changed = true;
                if (group.Contains(pair.VesselIdB) && group.Add(pair.VesselIdA)) changed = true;
            }
            foreach (var vessel in world.Vessels)
            {
                // Remote craft contribute no grabber anchors, but they can still join through
                // ropes or as a grabber's target.
                if (vessel.Remote) continue;
                foreach (var anchor in vessel.State.GrabberAnchors.Values)
                    if (anchor.Kind == GrabberAnchorKind.Vessel && anchor.TargetVesselId is { } target)
                    {
                        if (group.Contains(vessel.Id) && group.Add(target)) changed = true;
                        // Both directions are checked, so a local craft gripping a group member is
                        // pulled in too.
                        if (group.Contains(target) && group.Add(vessel.Id)) changed = true;
                    }
            }
        }
        return group;
    }

    /// <summary>
    /// Two passes: take the highest next flag and rock ordinal over all domains not failed for
    /// good, then write that maximum into each of them. For example, flags at 3 and 7 leave both
    /// domains at 7.
    /// </summary>
    private void ReconcileAuthorityWorldItems()
    {
        int flags = 0, rocks = 0;
        foreach (var domain in _authorityDomains)
        {
            if (domain.Domain.Failure != null && !domain.Domain.RetryableFailure) continue;
            var world = domain.Encounter.State;
            flags = Math.Max(flags, world.NextFlagOrdinal);
            rocks = Math.Max(rocks, world.NextRockOrdinal);
        }
        for (int i = 0; i < _authorityDomains.Count; i++)
        {
            var domain = _authorityDomains[i].Domain;
            if (domain.Failure != null && !domain.RetryableFailure) continue;
            var world = _authorityDomains[i].Encounter.State;
            world.NextFlagOrdinal = flags;
            world.NextRockOrdinal = rocks;
        }
    }

    internal void TickAuthority(double wallDt)
    {
        // NaN, infinity and negative frame times are rejected before any state changes.
        if (!double.IsFinite(wallDt) || wallDt < 0) throw new ArgumentOutOfRangeException(nameof(wallDt));
        TickProbe?.Invoke();
        BeginProgramAuthorityFrame();
        _authorityFrameEvents.Clear();
        _rootPresentationEvents.Clear();
        TakeBetweenFrameEffects();
        RecoverAuthorityDomains();
        RefreshAuthorityDomainMembership();
        for (int i = 0; i < _authorityDomains.Count; i++)
            _authorityDomains[i].FrameStartSimTime = _authorityDomains[i].Encounter.State.SimTime;
        // At least `minimum` steps always run. After that the loop stops once elapsed work reaches
        // AuthorityCatchUpMilliseconds, and it never exceeds AuthorityStepCapacity.
        int minimum = AuthorityFrameShareTicks(Now);
        long frameStarted = _workClock.Start();
        for (int executed = 0; executed < AuthorityStepCapacity; executed++)
        {
            if (executed >= minimum && _workClock.ElapsedMilliseconds(frameStarted, executed, 0)
                    >= AuthorityCatchUpMilliseconds)
                break;
            if (_authorityPilots.TryGetValue(HostPeerId, out var localPilot))
            {
                // A fresh input source is made when the binding address changes, seeded with the
                // active craft's current throttle.
                if (_localAuthorityInput?.Inputs.Address != localPilot.Address)
                    _localAuthorityInput = new SessionPilotInput(localPilot.Address,
                        _session.World.ActiveVessel.State.Throttle);
                _localAuthorityInput.Capture(_encounter.Tick, _session.Sim.Input, _session.World.Navigation);
                // Fuel transfers are revalidated before being captured into the input.
                FuelTransferResolver.Revalidate(_session.World);
                _localAuthorityInput.CaptureTransfer(_session.World.ActiveVesselId,
                    _session.World.FuelTransfer, _session.World.BackgroundFuelTransfers);
                int length = _localAuthorityInput.Inputs.WriteRecent(_authorityPacket);
                SubmitAuthorityInput(null, localPilot, _rootAuthorityRuntime,
                    _authorityPacket.AsSpan(0, length), out _);
                // Up to four queued commands go out per step. Each is marked sent and acknowledged
                // at once, because the host submits directly to its own binding.
                for (int send = 0; send < 4 && _localAuthorityInput.Commands
                    .TryWriteNext(Now, _authorityPacket, out ulong sequence, out length); send++)
                {
                    SubmitAuthorityCommand(null, localPilot, _rootAuthorityRuntime,
                        _authorityPacket.AsSpan(0, length), out _);
                    _localAuthorityInput.Commands.MarkSent(sequence, Now);
                    _localAuthorityInput.Commands.TryAcknowledge(localPilot.Acknowledge(sequence));
                }
            }
            else _session.Sim.Input.ClearEdges();
            EncounterScheduleProgress schedule;
            using (HostProfile.Measure("Host.SchedulerPump"))
                schedule = _authorityScheduler!.Pump(Now, 1, 8, 1000d);
            CaptureExecutedControls();
            RecoverAuthorityDomains();
            // A pump that advanced no tick ends the frame early.
            if (schedule.Ticks == 0) break;
            KeepServerClockAtRealTime();
            FollowAuthorityPilots();
            for (int i = 0; i < _authorityDomains.Count; i++)
            {
                var runtime = _authorityDomains[i];
                // PublishedTick ensures each domain publishes a given tick once, and failed
                // domains publish nothing.
                if (runtime.Domain.Failure != null || runtime.PublishedTick == runtime.Encounter.Tick) continue;
                runtime.PublishedTick = runtime.Encounter.Tick;
                var world = runtime.Encounter.State;
                CommitProgramAuthorityStep(world);
                TagEvaBuiltParts(world);
                using (HostProfile.Measure("Host.PublishTopologyEffects"))
                {
                    PublishHostTopology(world);
                    PresentBetweenFrameEffects(world);
                    PublishEffects(world);
                }
                AnnounceTerrainRestore(world);
                FollowAbsorbedCraft(world.SimEvents);
                _authorityFrameEvents.AddRange(world.SimEvents);
                if (ReceivesEnvironmentForHost(world)) _rootPresentationEvents.AddRange(world.SimEvents);
                // Events of non-root worlds were copied above and are cleared here; the root
                // world's list is rebuilt after the loop.
                if (!ReferenceEquals(world, _session.World)) world.SimEvents.Clear();
            }
            using (HostProfile.Measure("Host.WorldItems"))
            {
                ReconcileAuthorityWorldItems();
                PublishAuthorityWorldItems();
            }
            // Bindings and membership are reconciled after every step, so the next step sees
            // current pilots.
            SynchronizeAuthorityPilots();
            RefreshAuthorityDomainMembership();
        }
        // A null world flushes between-frame effects not tied to one world.
        PresentBetweenFrameEffects(null);
        RecoverAuthorityDomains();
        RehomeForeignBoundCraft();
        PublishCanonicalProgramToRoot();
        PublishProgramAuthorityState();
        ReconcileAuthorityWorldItems();
        using (HostProfile.Measure("Host.SyncGhostsProvenance"))
        {
            RefreshSyncGhosts();
            PruneProvenanceIfChanged();
        }
        // The root world presents only the events the host receives; `_authorityFrameEvents`
        // keeps every domain's events for logging and presentation bookkeeping.
        _session.World.SimEvents.Clear();
        _session.World.SimEvents.AddRange(_rootPresentationEvents);
        LogOperatorEvents(_authorityFrameEvents);
        _presentedEvents.Clear();
        // _presentedEvents receives a copy of every domain event from this frame.
        for (int i = 0; i < _authorityFrameEvents.Count; i++) _presentedEvents.Add(_authorityFrameEvents[i]);
        TickJourneys(wallDt);
        using (HostProfile.Measure("Host.RetireSweep")) RetireUnobservedAuthoritySystems();
    }
    /// <summary>
    /// Forces every domain's commanded warp back to real time, taking the larger of the commanded
    /// and requested index. The host is told at most once per second. A peer whose running program
    /// already wants a warp is skipped here, because the second loop asks on its behalf.
    /// </summary>
    private void KeepServerClockAtRealTime()
    {
        for (int i = 0; i < _authorityDomains.Count; i++)
        {
            var encounter = _authorityDomains[i].Encounter;
            EncounterSimulator.WarpChange change = default;
            bool changed = encounter.TakeWarpChangedByStep(out change);
            int authority = encounter.TimeWarp.CommandedIndex;
            if (changed && change.Wanted > authority)
                authority = change.Wanted;
            // Only a nonzero index is reset.
            if (authority != 0) encounter.TimeWarp.SetCommandedIndex(0);
            if (changed && authority > 0 && change.PilotId is { } actor)
            {
                if (actor == HostPeerId)
                {
                    if (!_programWarpAskedAt.TryGetValue(actor, out var notifiedAt) || Now - notifiedAt >= 1d)
                    {
                        _programWarpAskedAt[actor] = Now;
                        NotifyHost(Loc.Wire("The shared clock always runs at real time."));
                    }
                }
                else if (_authorityPilots.TryGetValue(actor, out var binding)
                    && binding.Pilot.Automation is { Completed: false } activeAutomation
                    && activeAutomation.WantedWarpIndex is not null) continue;
                else AskProgramWarp(actor, authority);
            }
        }
        // Each non-autonomous pilot with the controls whose running program wants warp above zero
        // is asked, with a 5 s post-sync delay.
        foreach (var (pilotId, binding) in _authorityPilots)
        {
            var pilot = binding.Pilot;
            if (pilot.IsAutonomous || pilot.Automation is not { Completed: false } automation) continue;
            if (!pilot.HasControl) continue;
            if (automation.WantedWarpIndex is { } wanted && wanted > 0) AskProgramWarp(pilotId, wanted, 5d);
        }
    }

    /// <summary>
    /// Skipped for unjoined peers and bubble members. A cooldown holds the request until
    /// cooledUntil − 0.5 + afterSyncSeconds: with cooledUntil 20 and the 5 s delay, until 24.5;
    /// with the default, until 20. Requests are also limited to one per second, and the index is
    /// capped at 27.
    /// </summary>
    private void AskProgramWarp(string pilotId, int wanted, double afterSyncSeconds = 0.5d)
    {
        if (PeerById(pilotId) is not { Joined: true } peer || InBubble(pilotId)) return;
        if (_bubbleCooldown.TryGetValue(pilotId, out var cooledUntil)
            && Now < cooledUntil - 0.5d + afterSyncSeconds) return;
        if (_programWarpAskedAt.TryGetValue(pilotId, out var requestedAt) && Now - requestedAt < 1d) return;
        _programWarpAskedAt[pilotId] = Now;
        var message = NetProtocol.Message(ProgramWarp);
        message["idx"] = Math.Min(wanted, 27);
        SendPeerMessage(peer, message, PacketLane.Control);
    }
    private void FollowAuthorityPilots()
    {
        // _docksCarried remembers dock events across ticks, so a dock still sitting in a world's
        // event list is handled once.
        _docksThisTick.Clear();
        for (int i = 0; i < _authorityDomains.Count; i++)
        {
            var events = _authorityDomains[i].Encounter.State.SimEvents;
            for (int e = 0; e < events.Count; e++)
                if (events[e] is DockedEvent dock && _docksCarried.Add(dock))
                    _docksThisTick.Add((_authorityDomains[i].Encounter.State, dock));
        }
        // The memory is emptied at 64 entries to keep it bounded.
        if (_docksCarried.Count >= 64) _docksCarried.Clear();
        if (_docksThisTick.Count > 0) KeepDockedProvenance(_docksThisTick);
        foreach (var (pilot, binding) in _authorityPilots)
        {
            if (pilot == HostPeerId)
            {
                // For the host, binding progress and board or grab candidates are copied into the
                // root world, and the active craft follows the pilot.
                _localAuthorityInput?.Inputs.TryApplyProgress(binding.Progress);
                _session.World.EvaBoardCandidate = binding.Pilot.BoardCandidate;
                _session.World.EvaBoardBlocked = binding.Pilot.BoardBlocked;
                _session.World.RockGrabCandidate = binding.Pilot.RockCandidate;
                if (binding.Pilot.VesselId != _session.World.ActiveVesselId)
                {
                    // Moved to another craft without the controls: tell them they ride as a passenger.
                    if (!binding.Pilot.HasControl && _session.World.ActiveVesselId is { } vacated)
                        TellBoardedAsPassenger(
                            _authorityPilotDomains[pilot].Encounter.State, vacated,
                            binding.Pilot.VesselId, pilot);
                    _session.World.ActiveVesselId = binding.Pilot.VesselId;
                }
            }
            else if (PeerById(pilot) is { } peer && peer.ActiveVesselId != binding.Pilot.VesselId)
            {
                // Docked aboard a craft another player flies: name that player.
                if (!binding.Pilot.HasControl && peer.ActiveVesselId is { } departed
                    && DockedOnto(_authorityPilotDomains[pilot].Encounter.State,
                        binding.Pilot.VesselId) is { } sharedDock
                    && sharedDock.GuestVesselId == departed
                    && LeaseOwner(binding.Pilot.VesselId) is { } crewMate && crewMate != pilot)
                    Notify(peer, DockedPassengerNotice(NameOf(crewMate)));
                // Moved to another craft without the controls: tell them they ride as a passenger.
                else if (!binding.Pilot.HasControl && peer.ActiveVesselId is { } left)
                    TellBoardedAsPassenger(_authorityPilotDomains[pilot].Encounter.State, left,
                        binding.Pilot.VesselId, pilot);
                // A peer's focus follows the craft its pilot now occupies.
                CommitAuthorityFocus(peer, binding.Pilot.VesselId);
                // A kept binding records the focus revision and address. Otherwise the binding's
                // commands are revoked.
                if (!binding.Revoked && peer.KeepsBinding)
                {
                    peer.AuthorityFocusKeep = peer.AuthorityFocusRevision;
                    peer.AuthorityFocusKeptAddress = binding.Address;
                }
                else if (!binding.Revoked) binding.Commands.Revoke();
            }
            // Peers whose lease is locked have it released here; the host is excluded.
            if (pilot != HostPeerId) ReleaseLockedLease(pilot, binding.Pilot,
                _authorityPilotDomains[pilot].Encounter.State);
            // A pilot with the controls on a local craft leased to someone else takes the lease;
            // an unleased craft counts as the host's. The dispossessed player is found before the
            // transfer and is told only for controllable craft.
            if (binding.Pilot.HasControl && !binding.Pilot.IsAutonomous
                && (LeaseOwner(binding.Pilot.VesselId) ?? HostPeerId) != pilot
                && _authorityPilotDomains[pilot].Encounter.State.ById(binding.Pilot.VesselId)
                    is { Remote: false } craft)
            {
                var peer = PeerById(pilot);
                var world = _authorityPilotDomains[pilot].Encounter.State;
                var dispossessed = peer == null ? null : ControlLostBy(craft, LeaseOwner(craft.Id), peer, world);
                TransferLease(craft, pilot,
                    DockedOnto(world, craft.Id) == null);
                if (peer != null && dispossessed != null
                    && VesselKindPolicy.IsControllable(craft))
                    Notify(dispossessed, DockedOnto(world, craft.Id) != null
                        ? DockedPassengerNotice(NameOf(pilot))
                        : peer.Name + " took the controls of "
                        + (craft.Name == craft.Id ? "your craft" : craft.Name) + ".");
            }
        }
        // Both sides of an undock return to the player each belongs to.
        for (int i = 0; i < _authorityDomains.Count; i++)
        {
            var world = _authorityDomains[i].Encounter.State;
            var simEvents = world.SimEvents;
            for (int e = 0; e < simEvents.Count; e++)
                if (simEvents[e] is UndockedEvent undocked)
                {
                    ReturnUndockedPiece(world, undocked.SourceVesselId);
                    ReturnUndockedPiece(world, undocked.FreedVesselId);
                }
        }
    }

    /// <summary>
    /// The lease owner is read before the piece is returned, so the notice can name who undocked.
    /// Nothing is sent when the piece has no player to return to.
    /// </summary>
    private void ReturnUndockedPiece(WorldState world, string vesselId)
    {
        string? rider = LeaseOwner(vesselId);
        if (ReturnPieceToItsPlayer(world, vesselId) is not { } owner) return;
        string notice = rider != null && PeerById(rider) is { } riderPeer
            ? Loc.Wire("{0} undocked from your craft. It is yours again.", riderPeer.Name)
            : Loc.Wire("Your craft undocked. It is yours again.");
        if (owner == HostPeerId) NotifyHost(notice);
        else if (PeerById(owner) is { Joined: true } peer) Notify(peer, notice);
    }
}
