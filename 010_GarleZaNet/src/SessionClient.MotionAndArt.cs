using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.Net;

/// <summary>
/// A guest's view of a hosted session. It keeps a replica of the host's flight: each vessel
/// arrives as a complete snapshot and is written back onto the guest's own world object, which
/// the guest's simulation then advances.
/// </summary>
public sealed partial class SessionClient
{
    /// <summary>Reads a clock message from the host: its sim time, the peers' roster and the host's own state.</summary>
    private void HandleClock(JsonObject message)
    {
        if (Session == null) return;
        RefreshRoster(message);
        double reported = NetProtocol.Num(message, "sim", double.NaN);
        if (!double.IsFinite(reported)) return;
        // The host's time at receipt is estimated as the reported time plus half the round trip.
        // For example, 100.0 with a 200 ms round trip gives 100.1.
        _lastHostSimTime = reported + RttSeconds * 0.5;
        _lastHostClockReal = RealTime();
        // Zero and an unchanged domain are ignored; only a new non-zero domain refreshes the clock
        // ghosts.
        if (SessionHost.ReadAuthorityCounter(message, "domain", out ulong domain)
            && domain != 0 && domain != _serverDomainId)
        {
            _serverDomainId = domain;
            RefreshClockGhosts();
        }
        if (message["pt"] is JsonArray peers)
        {
            // The roster is rebuilt from nothing on every message that carries one, so a peer left
            // out loses every entry. A message without "pt" leaves the previous roster standing.
            _peerActive.Clear();
            _peerHome.Clear();
            _watchingPeers.Clear();
            _buildingPeers.Clear();
            _peerRtt.Clear();
            foreach (JsonNode? entry in peers)
            {
                if (entry is not JsonObject peer) continue;
                string peerId = NetProtocol.Str(peer, "id");
                string? active = NetProtocol.OptStr(peer, "v");
                if (active != null) _peerActive[peerId] = active;
                string? home = NetProtocol.OptStr(peer, "home");
                if (home != null) _peerHome[peerId] = home;
                if (NetProtocol.Bool(peer, "watch", false)) _watchingPeers.Add(peerId);
                if (NetProtocol.Bool(peer, "building", false)) _buildingPeers.Add(peerId);
                // A peer without an "rtt" key stays absent from the table rather than being
                // recorded as zero.
                if (peer["rtt"] != null) _peerRtt[peerId] = NetProtocol.Num(peer, "rtt", 0d);
            }
            ReadPeerBubbles(peers);
        }
        HostActiveVesselId = NetProtocol.OptStr(message, "ha");
        HostWatching = NetProtocol.Bool(message, "hw", false);
        HostHomeVesselId = NetProtocol.OptStr(message, "hh");
        HostDedicated = NetProtocol.Bool(message, "dedicated", false);
        HostInBuilder = NetProtocol.Bool(message, "hb", false);
        double now = RealTime();
        double offset = reported - now;
        // A silence of more than a second between clock messages counts as a stall.
        if (_clockSynchronized && now - _clockHeardAt > 1d) _stalledAt = now;
        _clockHeardAt = now;
        double skips = NetProtocol.Num(message, "skips", 0d);
        // The skip counter only moves forward here; an equal or lower count is ignored.
        if (skips > _serverClockSkips)
        {
            _serverClockSkips = skips;
            if (_clockSynchronized)
            {
                _clockSkipPending = true;
                _stalledAt = double.NegativeInfinity;
                // Negative infinity makes the stale-reading check below always pass, so the
                // reading after a skip is always queued.
                _clockOffset = double.NegativeInfinity;
            }
        }
        // A reading that arrived markedly later than a recent one says more about the
        // connection than about the host's clock.
        if (_clockSynchronized && offset < _clockOffset - StaleClockSeconds && now - _clockOffsetAt < 3d)
            return;
        _clockOffset = offset;
        _clockOffsetAt = now;
        _pendingClockSim = reported;
        _pendingClockReadAt = now;
    }

    /// <summary>Applies the queued clock reading: holds, snaps or slews the displayed clock toward the host's.</summary>
    private void ApplyPendingClock()
    {
        if (Session == null) return;
        double now = RealTime();
        // A frame of more than half a second counts as a stall.
        if (Session.LastWallDt > 0.5) _stalledAt = now;
        // NaN marks that no reading is queued; each reading is consumed once.
        if (double.IsNaN(_pendingClockSim)) return;
        double reported = _pendingClockSim;
        _pendingClockSim = double.NaN;
        // error > 0 means the local clock trails the host's reading plus the presentation lead.
        // For example, target 100.2, clock 100.0 and elapsed 0.05 give 0.15.
        double target = reported + PresentationLeadSeconds;
        // The frame time still due, plus any part of the reading's wait caused by this client's
        // own pump stalling.
        double elapsed = _frameClockDue + PumpStallBefore(_pendingClockReadAt, reported);
        double error = target - (ServerClockNow + elapsed);
        bool skipped = _clockSkipPending;
        _clockSkipPending = false;
        // Outside a skip, a reading that puts the local clock ahead is ignored for two seconds
        // after a stall, so a late reading after a hitch does not pull the clock back. If no stall
        // has been seen, the gap is infinite and the check never returns.
        if (_clockSynchronized && !skipped && error < 0d && now - _stalledAt < 2d) return;
        // After a skip, or while already holding for one, a local lead between one 60 Hz frame and
        // two seconds is held back through the slew rather than snapped. The hold lasts until a
        // reading falls outside that band.
        if (_clockSynchronized && (skipped || _holdingForSkip) && error < -1d / 60d && error >= -2d)
        {
            if (skipped)
                Log?.Invoke(FormattableString.Invariant(
                    $"Clock holds {-error:0.000} s for the server's skip (round trip {RttSeconds * 1000d:0} ms)"));
            _holdingForSkip = true;
            _clockSlew = error;
            return;
        }
        _holdingForSkip = false;
        // Snap when not yet synchronized, when more than 0.25 s behind, or when more than 2 s
        // ahead. Anything smaller is slewed.
        if (!_clockSynchronized || error > 0.25 || error < -2d || skipped && error < -0.25)
        {
            if (_clockSynchronized)
                Log?.Invoke(FormattableString.Invariant(
                    $"Clock snapped {error:+0.000;-0.000} s to the server's (round trip {RttSeconds * 1000d:0} ms)"));
            // The target minus what this frame will still advance, so the clock lands on the
            // target once that advance is applied.
            SetServerClock(target - elapsed);
            _clockSlew = 0d;
            _clockSynchronized = true;
            return;
        }
        // Errors under one 60 Hz frame (about 0.0167 s) are left alone; for example, 0.01 s gives
        // no slew.
        _clockSlew = Math.Abs(error) < 1d / 60d ? 0d : error;
    }

    /// <summary>How much of the wait before a reading was read was this client's own pump stalling.</summary>
    private double PumpStallBefore(double readAt, double reported)
    {
        if (!double.IsFinite(_pumpStartedAt) || !double.IsFinite(readAt) || !double.IsFinite(_pumpStartOffset))
            return 0d;
        double waited = readAt - _pumpStartedAt;
        // The negated comparison also returns 0 for NaN.
        if (!(waited > 0d)) return 0d;
        // The wait the pump start already accounted for. For example, a start offset of 0.5 with
        // reported minus readAt at 0.4 expects 0.1 s, so a 0.3 s wait yields a 0.2 s stall.
        double expected = Math.Max(0d, _pumpStartOffset - (reported - readAt));
        // Clamped so the stall is never negative and never exceeds the wait itself.
        return Math.Clamp(waited - expected, 0d, waited);
    }

    /// <summary>Handles a motion update that arrived as text.</summary>
    private bool HandleMotion(JsonObject message)
    {
        byte[] bytes = VesselWire.Utf8(message);
        return _textMotionRecord.TryRead(bytes) && HandleMotion(_textMotionRecord, bytes);
    }

    /// <summary>Lets the socket beneath any batching or metering wrappers carry binary frames.</summary>
    private static void AllowBinaryFrames(IPeerLink link)
    {
        // Unwraps nested wrappers until a socket is reached. An unrecognised link ends the walk
        // without setting the flag.
        while (true)
        {
            switch (link)
            {
                case WebSocketLink socket:
                    socket.AllowBinaryFrames = true;
                    return;
                case BatchingLink batching:
                    link = batching.Inner;
                    break;
                case MeteredLink metered:
                    link = metered.Inner;
                    break;
                default:
                    return;
            }
        }
    }

    /// <summary>Applies a motion update from the host to a remote vessel, or holds it until the vessel's shape matches.</summary>
    private bool HandleMotion(MotionRecord message, ReadOnlySpan<byte> bytes)
    {
        if (Session == null) return false;
        string id = message.Id;
        // Updates without a topology or sequence, with sequence zero, or no newer than the last
        // one applied to this vessel are dropped. Duplicates and reordered updates therefore never
        // apply.
        if (id.Length == 0 || message.Topology is not ulong topology
            || message.Sequence is not ulong sequence || sequence == 0
            || _authorityMotionSequences.TryGetValue(id, out ulong latest) && sequence <= latest)
            return false;
        WorldState world = ReplicaWorld;
        Vessel? vessel = world.ById(id);
        // Outside a journey, a vessel inside this client's own bubble is simulated here, so the
        // host's motion for it is refused.
        if (!IsJourney && vessel != null && IsBubbleLocal(vessel)) return false;
        // Held updates do not advance the applied sequence, because that is recorded only below.
        // They are replayed once a snapshot gives the vessel a matching shape.
        if (vessel == null || topology != VesselTopology.Of(vessel))
        {
            HoldMotion(id, message, bytes, topology, sequence);
            return false;
        }
        _authorityMotionSequences[id] = sequence;
        // A craft whose clock changed carries what was shown onto its new clock, so it eases in rather than snaps.
        if (message.Domain is ulong domain && !NoteVesselClock(id, domain) && _remote.TryGetValue(id, out RemoteMotion? carried))
            _remote[id] = RemoteMotion.OnNewClock(carried, vessel, OwnerNow(vessel), DomainOf(vessel) != _serverDomainId);
        if (message.Ghost) _syncGhostIds.Add(id);
        else _syncGhostIds.Remove(id);
        RailsState? rails = message.ApplyTo(vessel, world.SolarSystem, PredatesStageEdit(id));
        if (rails != null && !OrbitalContactResolver.IsOrbitalVacuum(vessel))
        {
            // Both the local and the vessel's rails are cleared, so Observe receives no rails for
            // a craft outside orbital vacuum.
            rails = null;
            vessel.Rails = null;
        }
        // Without a stamp, the update is taken as being at the replica's current time.
        double stamp = message.HasStamp ? message.Stamp : world.SimTime;
        vessel.TimelineTime = stamp;
        if (!_remote.TryGetValue(id, out RemoteMotion? motion))
        {
            motion = new RemoteMotion();
            _remote[id] = motion;
        }
        motion.Observe(vessel, stamp, rails, message.AnchorId, message.AnchorRel, message.AnchorRelVel,
            message.HeldUntil, message.ClockRate);
        return true;
    }

    /// <summary>How many paintings this client holds.</summary>
    internal int CachedArtCount => _art.Count;

    /// <summary>Drops every cached painting.</summary>
    internal void ForgetArt() => _art.Clear();

    /// <summary>How many hulls wait for their paintings.</summary>
    internal int HullsAwaitingArt => _awaitingArt.Count;

    /// <summary>
    /// Parks a hull whose paintings are missing and asks the host for them.
    /// </summary>
    /// <param name="vesselId">The hull's authoritative id, named in the request for it.</param>
    /// <param name="missing">The paintings the store doesn't yet have.</param>
    /// <param name="message">The vessel_added message wanting them.</param>
    private void RequestArt(string? vesselId, List<string> missing, JsonObject message)
    {
        if (vesselId == null) return;
        _awaitingArt.Remove(vesselId);
        // Removed first so a hull already parked does not count against the limit. When the table
        // is full, the hull is not parked, but its paintings are still asked for.
        if (_awaitingArt.Count < MaximumAwaitingArt)
            _awaitingArt[vesselId] = message;
        int asked = 0;
        AskForArt(vesselId, missing, RealTime(), ref asked);
    }

    /// <summary>Asks for missing paintings under a per-painting retry limit and overall per-frame limit.</summary>
    private void AskForArt(string? vesselId, List<string> missing, double now, ref int asked)
    {
        JsonArray? hashes = null;
        int sent = 0;
        foreach (string hash in missing)
        {
            // The counter is shared by reference across every hull in one pass, capping a pass at
            // 256 paintings.
            if (asked >= 256) break;
            int prior = 0;
            if (_artRequests.TryGetValue(hash, out (double At, int Times) history))
            {
                // Doubling up to a ceiling: a host that is simply slow is not made busier
                // every second.
                double cooldown = Math.Min(30d, 2d * Math.Pow(2d,
                    Math.Min(history.Times - 1, 8)));
                // Cooldown by prior attempts: 1 gives 2 s, 2 gives 4 s, 3 gives 8 s, 4 gives 16 s,
                // and 5 or more gives the 30 s ceiling.
                if (now - history.At < cooldown) continue;
                prior = history.Times;
            }
            // The whole table is dropped at 4096 entries, which resets every painting's backoff.
            if (_artRequests.Count >= 4096) _artRequests.Clear();
            _artRequests[hash] = (now, prior + 1);
            hashes ??= new JsonArray();
            hashes.Add(hash);
            asked++;
            sent++;
            // Capped per message, so a burst is asked for in bounded pieces.
            if (hashes.Count >= HeldMotionCrafts)
            {
                SendArtRequest(vesselId, hashes);
                hashes = null;
            }
        }
        if (hashes != null) SendArtRequest(vesselId, hashes);
        // Counts only paintings actually sent; those still cooling down are not included.
        if (sent > 0)
            Log?.Invoke($"Asked the host again for {sent} painting(s) of {vesselId}.");
    }

    private void SendArtRequest(string? vesselId, JsonArray hashes)
    {
        JsonObject request = NetProtocol.Message("art_request");
        request["vessel"] = vesselId;
        request["art"] = hashes;
        SendAuthorityMessage(request, Transport.PacketLane.Control);
    }

    /// <summary>Retries missing painting requests on a short timer so a lost reply can be recovered.</summary>
    private void RetryAwaitedArt()
    {
        if (_awaitingArt.Count == 0) return;
        double now = RealTime();
        if (now < _nextArtRetryAt) return;
        // A pass runs at most every half second; each painting's own backoff still decides whether
        // it is asked for.
        _nextArtRetryAt = now + 0.5;
        int asked = 0;
        foreach ((string vesselId, JsonObject message) in _awaitingArt)
        {
            if (asked >= 256) break;
            if (!VesselArtWire.TryResolve(message, _art, out _,
                out List<string> missing)) AskForArt(vesselId, missing, now, ref asked);
        }
        // Runs after the loop because applying hulls removes entries from the table being
        // enumerated.
        ApplyHullsAwaitingArt();
    }

    /// <summary>Forgets all outstanding painting requests (called on leaving or rejoining a session).</summary>
    private void ForgetAwaitedArt()
    {
        _awaitingArt.Clear();
        _hullRevisions.Clear();
        _artRequests.Clear();
        _nextArtRetryAt = double.NegativeInfinity;
    }

    /// <summary>Handles a painting reply by caching the paintings and applying hulls now fully resolvable.</summary>
    private void HandleArt(JsonObject message)
    {
        // A reply that adds nothing to the cache changes nothing.
        if (message["artData"] is not JsonObject carried || VesselArtWire.CacheCarried(carried, _art) == 0)
            return;
        // A painting that answered is off the ladder; one still wanted climbs again
        // the next time something reaches for it.
        foreach ((string hash, _) in carried) _artRequests.Remove(hash);
        ApplyHullsAwaitingArt();
    }

    /// <summary>Applies any awaited hulls whose paintings are now available in <see cref="_art"/>.</summary>
    private void ApplyHullsAwaitingArt()
    {
        if (_awaitingArt.Count == 0) return;
        // Collected first because applying a hull removes it from the table.
        var ready = new List<JsonObject>();
        foreach ((_, JsonObject? message) in _awaitingArt)
            if (VesselArtWire.TryResolve(message, _art, out _, out _)) ready.Add(message);
        foreach (JsonObject message in ready)
        {
            // Out of the table before the attempt, whether or not the restore succeeds.
            if (message["vessel"] is JsonObject vessel
                && NetProtocol.OptStr(vessel, "id") is string claimed)
                _awaitingArt.Remove(claimed);
            // Through the same path as a first arrival.
            if (HandleVesselAdded(message)) AcknowledgeStructure(message);
        }
    }

    /// <summary>True for a message describing an older structure than this client already
    /// applied or holds waiting. Returns false when the host supplied no counter.</summary>
    private bool IsSupersededHull(string id, JsonObject message)
    {
        // An absent or zero revision means unversioned, so the message is never treated as
        // superseded.
        if (!SessionHost.ReadAuthorityCounter(message, "structureRevision",
            out ulong revision) || revision == 0) return false;
        // Only a strictly lower revision is superseded; an equal one applies again.
        if (_hullRevisions.TryGetValue(id, out ulong applied) && revision < applied)
            return true;
        // The parked message itself is excluded, so its own replay is not rejected as older than
        // itself.
        return _awaitingArt.TryGetValue(id, out JsonObject? awaited)
            && !ReferenceEquals(awaited, message)
            && SessionHost.ReadAuthorityCounter(awaited, "structureRevision", out ulong waiting)
            && revision < waiting;
    }

    /// <summary>
    /// Keeps a removed hull's revision so a late, older add is rejected; a removal without a
    /// counter forgets the hull's revision instead.
    /// </summary>
    private void ForgetRemovedHull(string id, JsonObject message)
    {
        if (!SessionHost.ReadAuthorityCounter(message, "structureRevision",
            out ulong revision) || revision == 0)
        {
            _hullRevisions.Remove(id);
            return;
        }
        // The table is cleared wholesale rather than growing past 4096 ids.
        if (_hullRevisions.Count >= 4096 && !_hullRevisions.ContainsKey(id))
            _hullRevisions.Clear();
        _hullRevisions[id] = revision;
    }

    private void RecordDrawnHull(string id, JsonObject message)
    {
        _awaitingArt.Remove(id);
        if (!SessionHost.ReadAuthorityCounter(message, "structureRevision",
            out ulong revision) || revision == 0) return;
        if (_hullRevisions.Count >= 4096 && !_hullRevisions.ContainsKey(id))
            _hullRevisions.Clear();
        _hullRevisions[id] = revision;
    }

    /// <summary>Applies a vessel_added message from the host as a replica (insert or replace).</summary>
    private bool HandleVesselAdded(JsonObject message)
    {
        if (Session is null || _template is null) return false;
        if (message["vessel"] is not JsonObject node) return false;
        // The id first and alone: a vessel whose later records fail to read must still be
        // recognised as what the awaiting message described.
        string? id = NetProtocol.OptStr(node, "id");
        // Checked before the art lookup, so an outdated message never asks for paintings.
        if (id != null && IsSupersededHull(id, message)) return false;
        VesselSnapshot snapshot;
        RemoteMotion? prior;
        string? lease, source;
        try
        {
            // The hull's bulk may have been left out in favour of content-addressed art; the
            // store stands it in, or the missing paintings are asked for.
            if (!VesselArtWire.TryResolve(message, _art, out IReadOnlyList<string>? known,
                    out List<string> missing))
            {
                // The message is parked and comes back through this method once its paintings
                // arrive.
                RequestArt(id, missing, message);
                return false;
            }
            snapshot = VesselWire.DecodeSnapshot(node, known!);
        }
        catch (Exception exn)
        {
            Log?.Invoke("Ignored an unreadable vessel from the host: " + exn.Message);
            return false;
        }

        WorldState world = ReplicaWorld;
        Vessel? existing = world.ById(snapshot.Id);
        // The motion that drew the craft so far, if any.
        prior = existing != null && _remote.TryGetValue(existing.Id, out RemoteMotion? old) ? old : null;
        lease = NetProtocol.OptStr(message, "owner");
        // Present on a craft from a staging, redeck or split, absent on an ordinary snapshot.
        source = NetProtocol.OptStr(message, "from");
        List<Vessel> restored;
        try
        {
            restored = SavegameAdapter.RestoreVessels(world, _template, new[] { snapshot });
        }
        catch (Exception exn)
        {
            Log?.Invoke("Could not restore vessel " + snapshot.Id + ": " + exn.Message);
            // A wrong-system failure is not recorded against the hull when the viewed system could
            // be reported.
            if (exn.Message != Loc.T(SavegameAdapter.WrongStarSystemMessage) || !ReportViewedSystem())
                NoteUnrestoredHull(snapshot.Id, exn.Message);
            return false;
        }
        // A restore must give back exactly the one vessel the snapshot names.
        if (restored.Count != 1 || restored[0].Id != snapshot.Id)
        {
            Log?.Invoke("Could not restore vessel " + snapshot.Id + ": snapshot did not produce its vessel.");
            NoteUnrestoredHull(snapshot.Id, "snapshot did not produce its vessel.");
            return false;
        }
        // Only past a restore that worked: one that fails has changed nothing, and this hull's
        // report stands until its own next message says otherwise.
        _unrestoredHulls.Remove(snapshot.Id);
        RecordDrawnHull(snapshot.Id, message);
        // A snapshot without an owner clears any lease held for this vessel.
        if (lease != null) _leases[snapshot.Id] = lease; else _leases.Remove(snapshot.Id);
        // Crew ownership rides the host's full resnapshot, so a board or transfer is replicated
        // here rather than left wherever this client last put the crew.
        if (message["crewOwners"] is JsonObject owners)
            foreach ((string crewId, JsonNode? holderNode) in owners)
                if (holderNode is JsonValue value && value.TryGetValue(out string? holder) && holder != null)
                    world.CrewOwners[crewId] = holder;
        // Just the one, as checked above.
        foreach (Vessel vessel in restored)
        {
            GridBlueprint? current;
            GridBlueprint? incoming;
            if (IsJourney)
            {
                // On a journey the host's simulation is the only clock on it, so none of the
                // adoption, hand-off or presentation bookkeeping applies.
                vessel.Remote = true;
                vessel.Ghost = true;
                vessel.LeaseOwnerId = lease;
                vessel.TimelineTime = NetProtocol.Num(message, "st", world.SimTime);
                NoteVesselClock(vessel.Id, SessionHost.ReadAuthorityCounter(message, "domain", out ulong journeyCompanionDomain)
                    ? journeyCompanionDomain : 0);
                if (existing != null) world.ReplaceVessel(existing, vessel);
                else world.AddVessel(vessel);
                // On a journey, any previous motion is replaced by a fresh one at the snapshot's
                // time.
                _remote[vessel.Id] = RemoteMotion.Seeded(vessel, vessel.TimelineTime);
                ReplayHeldMotion(vessel.Id);
                continue;
            }
            // A craft this client already presents, with the same parts, keeps the state it is
            // shown at, so it arrives without a jolt.
            if (existing != null && vessel.Id == existing.Id
                && _localPresentation.Presents(existing.Id)
                && (current = existing.Blueprint) is not null
                && (incoming = vessel.Blueprint) is not null
                && ClientEncounterPrediction.SameParts(current, incoming))
            {
                // A full replacement adopts the host's assembly onto the present structure where
                // it can; otherwise the current blueprint stays.
                bool fullAssembly = NetProtocol.Bool(message, "replace", false);
                // Without "replace", the current blueprint stays. With it and bonds present, the
                // host's assembly is adopted, or the current blueprint is primed and kept. With it
                // and no bonds, the incoming blueprint stands.
                if (!fullAssembly || existing.Structure.Bonds.Count > 0)
                {
                    GridBlueprint? adopted = fullAssembly
                        ? FlightPlacementSettings.Adopt(current, existing.Structure, incoming)
                        : null;
                    if (adopted == null) AssemblyCompiler.Prime(current, existing.Structure);
                    vessel.SetBlueprint(adopted ?? current, false);
                }
                // Position, velocity and attitude are taken from the shown craft, not from the
                // snapshot.
                vessel.PrimaryBody = existing.PrimaryBody;
                vessel.State.PrecisePosition = existing.State.PrecisePosition;
                vessel.State.Velocity = existing.State.Velocity;
                vessel.State.Angle = existing.State.Angle;
                vessel.State.AngularVelocity = existing.State.AngularVelocity;
            }
            if (source != null)
            {
                vessel.SplitSourceId = source;
                vessel.SplitStaged = NetProtocol.Bool(message, "staged", false);
            }
            MarkOwnership(vessel);
            // NaN when "st" is missing; the catch-up time below then falls back to the replica's
            // time.
            vessel.TimelineTime = NetProtocol.Num(message, "st", double.NaN);
            // Looked up before this id's motion is removed below; it is non-null only when the
            // vessel's clock note returns true.
            RemoteMotion? stableMotion = NoteVesselClock(vessel.Id,
                    SessionHost.ReadAuthorityCounter(message, "domain", out ulong carrierDomain) ? carrierDomain : 0)
                && _remote.TryGetValue(vessel.Id, out RemoteMotion? existingMotion)
                ? existingMotion : null;
            MarkClockGhost(vessel);
            // A craft of this client's own, arriving while the focus rests on a remote one,
            // takes the focus back.
            bool restoreFocus = !vessel.Remote
                && world.HasActiveVessel && world.ActiveVessel.Remote
                && VesselKindPolicy.IsControllable(vessel) && !IsObsoleteLaunchFocus(vessel.Id)
                && (_authorityInput == null || !_localPresentation.PilotMovedTo(vessel.Id));
            if (existing != null) world.ReplaceVessel(existing, vessel);
            else world.AddVessel(vessel);
            if (restoreFocus)
            {
                FocusBySession(world, vessel.Id);
                Session.Sim.ResetAfterRewind();
            }
            CompleteAwaitedLaunch();
            FollowLostCraftPiece(world);
            // A craft this client draws as pieces of its own keeps that stand-in.
            Vessel? stand = _localPresentation.StandInFor(world, vessel);
            _localPresentation.ConfirmVessel(world, vessel);
            _remote.Remove(vessel.Id);
            bool followsResting = vessel.Sleeping && existing != null && prior != null
                && prior.DrewByPlayback
                && RemoteMotion.SameBody(existing.PrimaryBody, vessel.PrimaryBody);
            bool adoptRest = !vessel.Sleeping || followsResting;
            // A craft that stays asleep without following playback, or one this client presents,
            // gets no continued motion here.
            if (adoptRest && !_localPresentation.Presents(vessel.Id))
            {
                // Rails stay only on a craft in orbital vacuum.
                if (vessel.Rails != null && !OrbitalContactResolver.IsOrbitalVacuum(vessel)) { vessel.Rails = null; }
                double catchUp = double.IsNaN(vessel.TimelineTime) ? world.SimTime : vessel.TimelineTime;
                // A hull drawn as pieces this frame (stand), one whose clock motion carries on,
                // one that came to rest after playback, or an ordinary replacement.
                RemoteMotion motion = stand != null
                    ? RemoteMotion.SeededPiece(vessel, catchUp)
                    : stableMotion != null
                        ? stableMotion.ContinueToRest(vessel, catchUp)
                        : followsResting && VesselTopology.Of(existing) == VesselTopology.Of(vessel)
                            ? prior!.ContinueToRest(vessel, catchUp)
                            : ContinuedMotion(existing, prior, vessel, catchUp, source)
                                ?? RemoteMotion.Seeded(vessel, catchUp);
                if (stand != null) motion.AdoptShown(stand, OwnerNow(vessel));
                _remote[vessel.Id] = motion;
            }
            else if (existing != null)
            {
                // Recorded as predicted, so a piece split from it later is seeded rather than
                // continued.
                if (prior != null) RememberDeparted(existing, prior, predicted: true);
                if (_localPresentation.Presents(vessel.Id))
                {
                    double catchUp = double.IsNaN(vessel.TimelineTime)
                        ? world.SimTime : vessel.TimelineTime;
                    _remote[vessel.Id] = RemoteMotion.Seeded(vessel, catchUp);
                }
            }
            // Replays held updates now that the vessel has its new shape.
            ReplayHeldMotion(vessel.Id);
            // A craft new to this world is announced to the safe zones.
            if (existing == null)
                Session.SafeZones.Announced(world, vessel, source, message["arrivals"] as JsonArray);
            // The craft and every vessel on the other side of the session are kept from
            // redocking with each other for a while.
            foreach (Vessel other in world.Vessels)
                if (!ReferenceEquals(other, vessel) && other.Remote != vessel.Remote)
                    DockingResolver.SuppressPairRedock(world, vessel.Id, other.Id, 10d);
        }
        return true;
    }

    private RemoteMotion? ContinuedMotion(Vessel? existing, RemoteMotion? previous,
        Vessel vessel, double stamp, string? source)
    {
        if (existing != null)
        {
            // A replacement keeps its previous motion only on the same body and only if that
            // motion accepts the new shape.
            return previous != null && RemoteMotion.SameBody(existing.PrimaryBody, vessel.PrimaryBody)
                   && previous.ContinueWithNewShape(vessel, stamp) ? previous : null;
        }

        if (source == null || !TryFindSplitSource(source, out Vessel carrier,
                out RemoteMotion sourceMotion, out bool sourcePredicted)
            || !RemoteMotion.SameBody(carrier.PrimaryBody, vessel.PrimaryBody)) return null;
        // A source this client presents itself already shared the piece's state.
        if (sourcePredicted) return RemoteMotion.SeededPiece(vessel, stamp);
        // A piece that could have been shed continues from its source's motion; anything else
        // starts its own.
        return sourceMotion.CouldHaveShed(vessel, stamp, out _)
            ? RemoteMotion.SplitFrom(sourceMotion, vessel, stamp) : null;
    }

    /// <summary>Keeps the final movement of an object removed by split, redeck or docking.</summary>
    private void RememberDeparted(Vessel vessel, RemoteMotion motion, bool predicted)
    {
        // A ring of at most 16 entries; the oldest is dropped first.
        if (_departedMotions.Count >= 16) _departedMotions.RemoveAt(0);
        _departedMotions.Add((vessel, motion, RealTime(), predicted));
    }

    /// <summary>Finds the still-live or recent predecessor named by a split or redeck.</summary>
    private bool TryFindSplitSource(string id, out Vessel carrier, out RemoteMotion motion,
        out bool predicted)
    {
        double now = RealTime();
        // Departed entries older than two seconds are pruned on every lookup.
        _departedMotions.RemoveAll(d => now - d.At > 2d);
        Vessel? live = Session?.World.ById(id);
        // A live vessel with motion is preferred over any departed record.
        if (live != null && _remote.TryGetValue(id, out RemoteMotion? current))
        {
            carrier = live;
            motion = current;
            predicted = _localPresentation.Presents(id);
            return true;
        }

        // Searched newest first, so the latest departure of an id wins.
        for (int i = _departedMotions.Count - 1; i >= 0; i--)
            if (_departedMotions[i].Vessel.Id == id)
            {
                (Vessel vessel, RemoteMotion prior, _, bool wasPredicted) = _departedMotions[i];
                carrier = vessel;
                motion = prior;
                predicted = wasPredicted;
                return true;
            }

        carrier = null!;
        motion = null!;
        predicted = false;
        return false;
    }

    /// <summary>
    /// True when a message names, as its canonical refresh system, a system other than the one
    /// this replica is in. A message that names none is about the present system.
    /// </summary>
    private bool IsForAnotherSystem(JsonObject message)
    {
        string? refreshedSystem = NetProtocol.OptStr(message, "canonicalRefreshSystem");
        // False when the replica or its current system is unknown.
        return refreshedSystem != null
            && ReplicaWorld?.Galaxy.CurrentSystemId is { } currentSystemId
            && !string.Equals(refreshedSystem, currentSystemId, StringComparison.Ordinal);
    }
}
