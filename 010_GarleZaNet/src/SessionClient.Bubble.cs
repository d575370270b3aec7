/*
 * Runs the client's out-of-sync "bubble", a private local timeline that the server later folds
 * back into the shared world. RequestSync sends the bubble's own hulls and ropes and moves to
 * Syncing; TickBubble retries or gives up, keeps simulating and streams hull and motion reports. A
 * "bubble_synced" reply whose seq matches the latest request, or a "bubble_ended" message, leads
 * to ExitBubble, which shifts the local clock onto the server's and clears the bubble bookkeeping.
 * Sequence counters on sync requests, state reports and bug-report requests let stale replies be
 * dropped.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Sim;
using GarleZa.Net.Transport;
using GarleZa.Persistence;

namespace GarleZa.Net;

public sealed partial class SessionClient
{
    /// <summary>
    /// Gathers every custom decal image on the world's vessels, from both blueprint-level and
    /// part-level decals, keyed by VesselArtWire.Hash of the base64 text. TryAdd keeps the first
    /// image seen for a hash, and vessels without a blueprint are skipped.
    /// </summary>
    private static Dictionary<string, string> HeldPaintings(WorldState world)
    {
        var paintings = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Vessel vessel in world.Vessels)
        {
            GridBlueprint? blueprint = vessel.Blueprint;
            if (blueprint == null) continue;
            foreach (Decal decal in blueprint.Decals)
            {
                string? png = decal.CustomPngBase64;
                if (!string.IsNullOrEmpty(png))
                    paintings.TryAdd(VesselArtWire.Hash(png), png);
            }
            foreach (GridPart part in blueprint.Parts)
                foreach (PartDecal decal in part.Decals)
                {
                    string? png = decal.CustomPngBase64;
                    if (!string.IsNullOrEmpty(png))
                        paintings.TryAdd(VesselArtWire.Hash(png), png);
                }
        }
        return paintings;
    }

    /// <summary>
    /// Applies restored vessels only when they match the expected id set one to one: a null list, a
    /// different count or an unknown id returns false. Each vessel is relabelled by the gap between
    /// the world clock and hostTime, gets its lease owner from _leases, and keeps the existing
    /// vessel's autopilot when it carries none.
    /// </summary>
    private bool SeedFromSnapshots(WorldState world, HashSet<string> ids, List<Vessel>? restored, double hostTime)
    {
        if (restored == null || restored.Count != ids.Count) return false;
        foreach (Vessel vessel in restored)
        {
            if (!ids.Contains(vessel.Id)) return false;
            WorldState.RelabelVessel(vessel, world.SimTime - hostTime);
            vessel.LeaseOwnerId = _leases.TryGetValue(vessel.Id, out string? owner) ? owner : null;
            Vessel? existing = world.ById(vessel.Id);
            if (existing != null)
            {
                vessel.Autopilot ??= existing.Autopilot;
                world.ReplaceVessel(existing, vessel);
            }
            else world.AddVessel(vessel);
        }
        return true;
    }

    /// <summary>
    /// True only when out of sync with an active vessel that is not interstellar and whose path
    /// SyncTrajectory reports as leaving its sphere.
    /// </summary>
    public bool SyncChangesTrajectory() => OutOfSync && Session is { World.HasActiveVessel: true } s &&
        !s.World.Galaxy.IsInterstellar(s.World.ActiveVessel.Id) &&
        SyncTrajectory.LeavesSphere(s.World, s.World.ActiveVessel);

    /// <summary>
    /// Asks the server to bring this machine back in sync. Returns a failure
    /// line, or null when the request is on its way.
    /// </summary>
    public string? RequestSync(bool force = false)
    {
        // Returns a failure line only when there is no session or the client has not joined.
        // Otherwise it returns null whether a request was sent or there was nothing to do.
        if (Session is null || State != Phase.Joined)
            return Loc.T("Not connected.");
        // Does nothing unless the client is out of sync. A forced call, which the retry timer in
        // TickBubble makes, may also resend while Syncing.
        if (SyncState != SyncPhase.OutOfSync && !(force && SyncState == SyncPhase.Syncing))
            return null;
        if (IsJourney) return RequestJourneySync();
        // Once a grant has been abandoned, a retry resends the abandon notice instead of a full
        // hull upload.
        if (_bubbleGrantAbandoned)
        {
            AbandonGrant();
            return null;
        }
        GameSession session = Session;
        WorldState world = session.World;
        // Warp is dropped to real time and any orbit-tap warp target is cleared before the hulls
        // are captured, so the clock does not run ahead while the server answers.
        session.Sim.TimeWarp.ResetToRealTime();
        world.OrbitTapWarpTargetEvalTime = null;
        world.OrbitTapWarpTargetPrimaryRel = null;
        world.OrbitTapWarpTargetPrimaryId = null;

        // Only vessels simulated here that fall inside this client's own bubble are uploaded.
        JsonArray hulls = [];
        foreach (Vessel vessel in world.Vessels)
            if (!vessel.Remote && InOwnBubble(vessel.Id))
            {
                hulls.Add(BubbleHullMessage(world, vessel, "vessel"));
            }
        List<RopePair> pairs = [];
        // A rope goes along only when both of its vessels exist and are bubble-local, so the
        // server never gets a rope with an end it was not sent.
        foreach (RopePair pair in world.RopePairs)
        {
            Vessel? a = world.ById(pair.VesselIdA);
            if (a != null && IsBubbleLocal(a) && world.ById(pair.VesselIdB) is Vessel b && IsBubbleLocal(b))
                pairs.Add(pair);
        }

        JsonObject message = NetProtocol.Message("bubble_sync");
        // The incremented sequence is what HandleBubbleSynced compares against, so replies to
        // earlier attempts are ignored.
        message["seq"] = ++_bubbleSyncSequence;
        message["bt"] = world.SimTime;
        message["vessels"] = hulls;
        message["ropes"] = SavegameCodec.EncodeRopePairs(pairs);
        _link!.Send(message.ToJsonString());
        // A retry while Syncing counts one more attempt; a fresh request starts again at 1.
        // TickBubble gives up once the count reaches 3.
        _bubbleSyncAttempts = SyncState == SyncPhase.Syncing ? _bubbleSyncAttempts + 1 : 1;
        // The sim time saved here is the base that HandleBubbleSynced subtracts from the server's
        // answer.
        _bubbleSyncTime = world.SimTime;
        _bubbleSyncAt = RealTime();
        SyncState = SyncPhase.Syncing;
        return null;
    }

    /// <summary>
    /// Tells the server the bubble grant is given up, using the same sequence, attempt and timing
    /// bookkeeping as a full sync request.
    /// </summary>
    private void AbandonGrant()
    {
        JsonObject message = NetProtocol.Message("bubble_sync");
        message["seq"] = ++_bubbleSyncSequence;
        message["abandon"] = true;
        _link!.Send(message.ToJsonString());
        _bubbleGrantAbandoned = true;
        _bubbleSyncAttempts = SyncState == SyncPhase.Syncing ? _bubbleSyncAttempts + 1 : 1;
        _bubbleSyncTime = Session!.World.SimTime;
        _bubbleSyncAt = RealTime();
        SyncState = SyncPhase.Syncing;
    }

    private void HandleBubbleSynced(JsonObject message)
    {
        if (IsJourney) return;
        // Drops the reply unless a request is outstanding and its seq equals the latest sent one.
        if (SyncState != SyncPhase.Syncing || Session == null ||
            !SessionHost.ReadAuthorityCounter(message, "seq", out ulong seq) || seq != _bubbleSyncSequence)
            return;
        double time = NetProtocol.Num(message, "time", double.NaN);
        if (!double.IsFinite(time)) return;
        // Shifts the clock by the server time minus the local time saved at request. For example,
        // a request at local 1000 answered with 940 relabels everything by −60.
        ExitBubble(time - _bubbleSyncTime, null, time);
    }

    private void HandleBubbleEnded(JsonObject message)
    {
        if (IsJourney) return;
        // Here the server ends the bubble itself, so the shift is the gap between the tracked
        // server clock and local time, and the message's time falls back to that clock.
        if (!OutOfSync || Session == null) return;
        string? reason = NetProtocol.OptStr(message, "reason");
        ExitBubble(_serverClockTime - Session.World.SimTime, reason,
            NetProtocol.Num(message, "time", _serverClockTime));
    }

    /// <summary>
    /// Folds the bubble back into the shared timeline: relabel the clock, take back the server's
    /// spawn ids, clear the bubble state, then re-seed remote motion and ownership for every
    /// vessel.
    /// </summary>
    private void ExitBubble(double delta, string? notice, double serverTime)
    {
        WorldState world = Session!.World;
        // Sets the group floor time one tolerance before the server time.
        _groupFloorTime = serverTime - GroupFloorToleranceSeconds;
        world.RelabelClock(delta);
        // After relabelling, a leftover gap above 0.25 s ahead or 2 s behind snaps the clock. A
        // smaller one, such as 0.1 s, is kept in _clockSlew instead.
        double excess = _serverClockTime - world.SimTime;
        if (excess > 0.25 || excess < -2) world.SimTime = _serverClockTime;
        else _clockSlew = excess;
        world.PrivateTimeline = false;
        // Assumes the server's spawn ids were set aside when the bubble began.
        world.SpawnIds = _serverSpawnIds!;
        _serverSpawnIds = null;
        Session.Sim.TimeWarp.ResetToRealTime();
        world.OrbitTapWarpTargetEvalTime = null;
        world.OrbitTapWarpTargetPrimaryRel = null;
        world.OrbitTapWarpTargetPrimaryId = null;
        SyncState = SyncPhase.InSync;
        // A journey that was requested but not yet sent goes on after the sync. Any other pending
        // journey is refused.
        bool journeyRoute = _journeyRequested && !_journeyRequestSent;
        if (!journeyRoute) RefusePendingJourney();
        _journeyRequestSent = false;
        _journeyAwaitingClock = 0;
        _bubbleGrantAbandoned = false;
        _bubbleEntryIds.Clear();
        _bubbleSpawnPrefix = null;
        _bubbleClock = 0;
        _bubbleReportedRate = 1;
        _bubbleHulls.Clear();
        _bubbleReportedAt.Clear();
        _bubbleArtSent.Clear();

        foreach (Vessel vessel in world.Vessels)
        {
            bool local = !vessel.Remote;
            MarkOwnership(vessel);
            // Vessels simulated here get fresh RemoteMotion seeded at the current time, so
            // playback starts from the synced state.
            if (local)
                _remote[vessel.Id] = RemoteMotion.Seeded(vessel, world.SimTime);
            MarkClockGhost(vessel);
        }
        _localPresentation.Reset();
        Session.Sim.ResetAfterRewind();
        Session.Sim.Input.ClearEdges();
        SendAuthorityActivity();
        if (notice != null)
            NotifyLocal(notice);
        Log?.Invoke("Back in sync (" + SessionHost.FormatTimeGap(Math.Abs(delta)) + " back)");
        // Runs last, after the world and sim are reset, so the journey request starts from an
        // in-sync state.
        if (journeyRoute) ContinueJourneyRequestAfterSync();
    }

    /// <summary>
    /// Takes in a server world from a route checkpoint without leaving the bubble. The bubble's own
    /// vessels and every locally simulated vessel stay untouched; other craft are replaced with the
    /// server's copies.
    /// </summary>
    private void KeepBubbleThroughRouteCheckpoint(WorldState server)
    {
        if (IsJourney)
        {
            ReplaceJourneySource(server);
            return;
        }
        WorldState local = Session!.World;
        _bubbleScratch.Clear();
        // Remote vessels outside the bubble that the server no longer has are listed first and
        // removed afterwards, so local.Vessels is not changed while it is being read.
        foreach (Vessel vessel in local.Vessels)
            if (vessel.Remote && !InOwnBubble(vessel.Id) && server.ById(vessel.Id) == null)
                _bubbleScratch.Add(vessel.Id);
        foreach (string id in _bubbleScratch) HandleVesselRemoved(id, null);
        _bubbleScratch.Clear();

        foreach (Vessel serverVessel in server.Vessels)
        {
            // Leases mirror the server for every vessel, including the ones skipped below.
            if (serverVessel.LeaseOwnerId == null) _leases.Remove(serverVessel.Id);
            else _leases[serverVessel.Id] = serverVessel.LeaseOwnerId;
            Vessel? existing = local.ById(serverVessel.Id);
            if (InOwnBubble(serverVessel.Id) || existing != null && !existing.Remote) continue;
            Vessel clone = local.CloneEncounterVessel(serverVessel);
            clone.TimelineTime = serverVessel.TimelineTime;
            MarkOwnership(clone);
            MarkClockGhost(clone);
            if (existing != null) local.ReplaceVessel(existing, clone);
            else local.AddVessel(clone);
        }
        // Crew and part owners are overwritten or added from the server; entries only present
        // locally stay.
        foreach (var pair in server.CrewOwners) local.CrewOwners[pair.Key] = pair.Value;
        foreach (var pair in server.PartOwners) local.PartOwners[pair.Key] = pair.Value;
        Log?.Invoke("Kept the out-of-sync craft through a route change (" +
            SessionHost.FormatTimeGap(Math.Abs(local.SimTime - server.SimTime)) +
            " ahead of the world sent)");
    }

    /// <summary>
    /// Leaves the bubble without folding it back: the clock is not relabelled, but the shared
    /// timeline, the spawn ids and real-time warp come back, and all bubble, peer and ghost state
    /// is cleared.
    /// </summary>
    private void AbandonBubble()
    {
        ClearJourney();
        if (Session != null && OutOfSync)
        {
            Session.World.PrivateTimeline = false;
            if (_serverSpawnIds != null) Session.World.SpawnIds = _serverSpawnIds;
            Session.Sim.TimeWarp.ResetToRealTime();
        }
        SyncState = SyncPhase.InSync;
        _bubbleGrantAbandoned = false;
        _bubbleEntryIds.Clear();
        _bubbleSpawnPrefix = null;
        _bubbleClock = 0;
        _serverSpawnIds = null;
        _riding = false;
        _bubbleHulls.Clear();
        _bubbleReportedAt.Clear();
        _bubbleArtSent.Clear();
        _peerBubbles.Clear();
        _syncGhostIds.Clear();
    }

    /// <summary>
    /// Per-frame work while out of sync. Journeys take their own path, and otherwise the sim keeps
    /// running here.
    /// </summary>
    private void TickBubble(double wallDt)
    {
        if (IsJourney)
        {
            TickJourney(wallDt);
            return;
        }
        ConsiderJourneyDeparture();
        WorldState world = Session!.World;
        double now = RealTime();
        if (SyncState == SyncPhase.Syncing)
        {
            // Input edges are cleared on every Syncing frame so presses do nothing while the
            // answer is awaited.
            Session.Sim.Input.ClearEdges();
            // After 5 real seconds without an answer the request is resent. The first send plus
            // two retries make three attempts, and the third timeout returns to OutOfSync with a
            // notice.
            if (now - _bubbleSyncAt > 5)
            {
                if (_bubbleSyncAttempts < 3) RequestSync(force: true);
                else
                {
                    SyncState = SyncPhase.OutOfSync;
                    NotifyLocal(Loc.T("The server did not answer the SYNC. Try again."));
                }
            }
        }
        if (_journeyAwaitingClock == 0)
        {
            Session.Sim.SplitClaimKey = OwnerKey;
            // The frame is capped at MaximumBubbleFrameSeconds, and the second argument is
            // positive infinity.
            Session.Sim.Tick(Math.Min(wallDt, MaximumBubbleFrameSeconds), double.PositiveInfinity);
        }
        CollectBubbleEffects(world);
        FlushPendingEffects(world);
        FlushNotices(world);
        // The server clock estimate keeps advancing with wall time throughout the bubble, so
        // ExitBubble and HandleBubbleEnded can measure the gap.
        _serverClockTime += ClockAdvance(wallDt);

        RefreshRemoteMotion();
        PresentRemoteCanopies(ReplicaWorld, Math.Min(wallDt, 0.25));
        // Reports are held back while a sync request or a journey clock is pending.
        if (SyncState != SyncPhase.Syncing && _journeyAwaitingClock == 0) ReportBubble(world, now);
        KeepAuthorityAlive(world, now);
    }

    private void KeepAuthorityAlive(WorldState world, double now)
    {
        // Authority activity is sent at least every 0.25 s, and at once when the active vessel
        // changes. Pings carry the real time and go out once per second.
        if (now - _lastAuthorityActivitySent >= 0.25 ||
            _authorityReportedActive != world.ActiveVesselId)
            SendAuthorityActivity();
        if (now - _lastPingSent >= 1.0)
        {
            _lastPingSent = now;
            var message = NetProtocol.Message("ping");
            message["ping"] = now;
            SendPing(message);
        }
    }

    /// <summary>
    /// Sends two kinds of update. A full "bubble_hull" goes out when a vessel is new, its hull key
    /// no longer matches, or the 5 s refresh is due. A batched "bubble_state" carries motion,
    /// removals and effects.
    /// </summary>
    private void ReportBubble(WorldState world, double now)
    {
        _bubbleLive.Clear();
        JsonArray? removed = null;

        foreach (Vessel vessel in world.Vessels)
        {
            if (!IsBubbleLocal(vessel)) continue;
            _bubbleLive.Add(vessel.Id);
            bool entered = !_bubbleHulls.TryGetValue(vessel.Id, out VesselWire.HullKey key) ||
                !key.Matches(vessel);
            if (entered || entered == false && now >= _bubbleRefreshAt)
            {
                _bubbleHulls[vessel.Id] = new VesselWire.HullKey(vessel);
                // Forgetting the last report time makes the hull's motion count as never reported,
                // so it is queued first below.
                _bubbleReportedAt.Remove(vessel.Id);
                JsonObject hull = BubbleHullMessage(world, vessel, "vessel");
                hull["t"] = "bubble_hull";
                hull["bt"] = world.SimTime;
                _link!.Send(hull.ToJsonString());
                // Claims the lease for this peer on controllable vessels carrying this player's
                // crew.
                if (VesselKindPolicy.IsControllable(vessel) && Session!.HasMyCrewAboard(vessel) && PeerId != null)
                    _leases[vessel.Id] = PeerId;
            }
        }
        // Every local hull is resent once per 5 s window, and the window moves on only after it
        // has been used.
        if (now >= _bubbleRefreshAt) _bubbleRefreshAt = now + 5;
        _bubbleScratch.Clear();
        // Hulls that are no longer bubble-local are dropped from both tables and listed as
        // removed.
        foreach (string id in _bubbleHulls.Keys)
            if (!_bubbleLive.Contains(id)) _bubbleScratch.Add(id);
        foreach (string id in _bubbleScratch)
        {
            _bubbleHulls.Remove(id);
            _bubbleReportedAt.Remove(id);
            (removed ??= []).Add(id);
        }

        bool audible = Session!.Sim.TimeWarp.EffectiveRate != 1;
        bool rateChanged = Session.Sim.TimeWarp.EffectiveRate != _bubbleReportedRate;
        _bubbleQueue.Clear();
        for (int i = 0; i < world.Vessels.Count; i++)
        {
            Vessel vessel = world.Vessels[i];
            if (!IsBubbleLocal(vessel)) continue;
            bool rails = CoastsOnRails(world, vessel);
            // Minimum gap between motion reports: 0.1 s under any warp, 2 s for vessels on rails
            // or asleep, else GroupFloorToleranceSeconds.
            double floor = audible ? 0.1 : rails || vessel.Sleeping
                ? 2 : GroupFloorToleranceSeconds;
            // A vessel never reported has time −∞, so it is always queued and sorts ahead of the
            // rest.
            bool has = _bubbleReportedAt.TryGetValue(vessel.Id, out BubbleReported reported);
            double at = has ? reported.At : double.NegativeInfinity;
            // An early report needs a previous report at least one tolerance old and a change in
            // sleep state or orbit. For vessels off rails the orbit is compared against null,
            // which counts as changed unless the last report also had none.
            bool changed = has && now - at >= GroupFloorToleranceSeconds && (reported.Sleeping != vessel.Sleeping ||
                ConicChanged(reported.Conic, rails ? vessel.Rails : null, world.SimTime));
            if (rateChanged || changed || now - at >= floor) _bubbleQueue.Add((at, i));
        }
        double rate = Session.Sim.TimeWarp.EffectiveRate;
        // With nothing queued, nothing removed, no effects and the same rate, nothing is sent.
        if (_bubbleQueue.Count == 0 && removed == null && _bubbleFx.Count == 0 && rate == _bubbleReportedRate) return;
        _bubbleReportedRate = rate;
        // Stalest report first, with ties broken by vessel index. Only MaximumBubbleReportVessels
        // go per frame; the rest stay stale and lead the next frame.
        _bubbleQueue.Sort(static (a, b) => a.Item1.CompareTo(b.Item1) is int order && order != 0 ? order : a.Item2.CompareTo(b.Item2));
        JsonArray vessels = [];
        for (int i = 0; i < _bubbleQueue.Count && i < MaximumBubbleReportVessels; i++)
        {
            Vessel vessel = world.Vessels[_bubbleQueue[i].Item2];
            Vessel anchor = VesselWire.SelectAnchor(world, vessel, IsBubbleLocal);
            JsonObject motion = VesselWire.EncodeMotion(vessel, world.SimTime, anchor);
            bool conic = CoastsOnRails(world, vessel);
            // The "r" field is sent only for vessels coasting on rails.
            if (!conic) motion.Remove("r");
            motion["cr"] = rate;
            vessels.Add(motion);
            _bubbleReportedAt[vessel.Id] = new BubbleReported(now, conic ? vessel.Rails : null, vessel.Sleeping);
        }

        JsonObject state = NetProtocol.Message("bubble_state");
        state["seq"] = ++_bubbleStateSequence;
        state["bt"] = world.SimTime;
        state["rate"] = rate;
        state["vessels"] = vessels;
        if (removed != null) state["removed"] = removed;
        if (_bubbleFx.Count != 0)
        {
            JsonArray fx = [];
            foreach (JsonObject item in _bubbleFx) fx.Add(item);
            state["fx"] = fx;
            _bubbleFx.Clear();
        }
        SendAuthorityMessage(state, PacketLane.Control);
    }

    /// <summary>
    /// Queues shatter and crush effects for the next bubble_state, holding at most 16 until they
    /// are sent.
    /// </summary>
    private void CollectBubbleEffects(WorldState world)
    {
        foreach (SimEvent evn in world.SimEvents)
            if (evn is VesselShatteredEvent or PartsCrushedEvent && _bubbleFx.Count < 16 &&
                VesselWire.EncodeFx(evn) is JsonObject fx)
                _bubbleFx.Add(fx);
    }

    /// <summary>
    /// Hull message under the given key. Art hashes are always listed, but image data is attached
    /// only the first time a hash is sent in this bubble. _bubbleArtSent is cleared on exit, so the
    /// next bubble sends it again.
    /// </summary>
    private JsonObject BubbleHullMessage(WorldState world, Vessel vessel, string key)
    {
        VesselArtWire.EncodedVessel encoded = VesselWire.EncodeSnapshotWithArt(world, vessel);
        var message = new JsonObject { [key] = encoded.Vessel };
        if (encoded.ArtHashes.Length == 0) return message;
        var hashes = new JsonArray();
        JsonObject? data = null;
        for (int i = 0; i < encoded.ArtHashes.Length; i++)
        {
            hashes.Add(encoded.ArtHashes[i]);
            if (_bubbleArtSent.Add(encoded.ArtHashes[i]))
                (data ??= [])[encoded.ArtHashes[i]] = encoded.Art[i];
        }
        message["art"] = hashes;
        if (data != null) message["artData"] = data;
        return message;
    }

    /// <summary>
    /// Decides whether an orbit changed enough to report. The same reference is unchanged; a null
    /// on either side or another parent body is changed. Otherwise positions at simTime must lie
    /// within 0.25 of each other and the angles, each carried forward from its epoch and wrapped,
    /// within ConicSameRadians.
    /// </summary>
    internal static bool ConicChanged(RailsState? before, RailsState? after, double simTime)
    {
        if (ReferenceEquals(before, after)) return false;
        if (before == null || after == null || !RemoteMotion.SameBody(before.Parent, after.Parent)) return true;
        Vec2D delta = before.PreciseStateAt(simTime).Position - after.PreciseStateAt(simTime).Position;
        // Written as a negated comparison so a NaN distance counts as changed.
        if (!(delta.LengthSquared <= 0.25 * 0.25)) return true;
        return !(Math.Abs(Angles.WrapPi(before.Angle0 + before.AngularVelocity0 * (simTime - before.Epoch) -
            (after.Angle0 + after.AngularVelocity0 * (simTime - after.Epoch)))) <= ConicSameRadians);
    }

    private double ReportedRate(ulong domain) => ReportedRate(domain, out _);
    /// <summary>
    /// Returns the rate and report time of the first peer bubble on the given clock domain, or NaN
    /// for both when none matches.
    /// </summary>
    private double ReportedRate(ulong domain, out double reportedAt)
    {
        foreach (PeerBubble peer in _peerBubbles.Values)
            if (peer.Clock == domain)
            {
                reportedAt = peer.Time;
                return peer.Rate;
            }
        reportedAt = double.NaN;
        return double.NaN;
    }

    /// <summary>
    /// On rails means a conic exists and powered flight does not require numeric integration.
    /// </summary>
    private static bool CoastsOnRails(WorldState world, Vessel vessel) =>
        vessel.Rails != null && !PoweredFlightIntegrator.RequiresNumericIntegration(world, vessel);

    /// <summary>
    /// Leads the world clock while in sync and riding a vessel. For a remote vessel in another
    /// clock domain it follows that owner's playback clock; otherwise it eases back to the server
    /// clock.
    /// </summary>
    private void FollowRiddenClock()
    {
        GameSession? session = Session;
        if (session is null || session.World is not { Vessels.Count: > 0 } world || OutOfSync || IsJourney)
            return;
        Vessel ridden = world.ActiveVessel;
        ulong ridingDomain = DomainOf(ridden);
        // Catch-up applies only when the ridden vessel is remote, lies outside the server's domain
        // and has a finite owner playback clock.
        double remoteClock = ridden.Remote && ridingDomain != _serverDomainId &&
            _remote.TryGetValue(ridden.Id, out RemoteMotion motion) &&
            double.IsFinite(motion.OwnerPlaybackClock) ? motion.OwnerPlaybackClock : double.NaN;
        bool catchUp = double.IsFinite(remoteClock);
        if (!catchUp && !_riding) return;
        bool wasRiding = _riding;
        if (!_riding)
        {
            // On the first riding frame the current time is saved as the server clock to come back
            // to.
            _serverClockTime = world.SimTime;
            _riding = true;
        }
        double reference = catchUp ? remoteClock : _serverClockTime;
        double reportedRate = catchUp ? ReportedRate(ridingDomain) : double.NaN;
        // The peer's reported rate scales the offset limits below and is never below 1.
        double rate = double.IsFinite(reportedRate) ? Math.Max(reportedRate, 1) : 1;
        double now = world.SimTime;

        // The offset is rebuilt from the current gap when riding starts, the mode switches, or the
        // followed domain changes. Otherwise the previous offset is kept.
        bool base_ = !wasRiding || catchUp != _followingRidden || catchUp && ridingDomain != _riddenDomain;
        _followingRidden = catchUp;
        _riddenDomain = catchUp ? ridingDomain : 0;
        double rideOffset = base_ ? now - reference : _riddenOffset;
        // Raises the offset when keeping it would move the clock backward.
        if (!base_ && reference + rideOffset < now) rideOffset = now - reference;
        // Offsets beyond +1 or below −2 times the rate, or any offset while following the server
        // with a local ridden vessel, are reset to 0.
        if (rideOffset > 1 * rate || rideOffset < -2 * rate || !catchUp && !ridden.Remote) rideOffset = 0;
        // Exponential decay per frame with the step clamped to 0.25 s. For example, 0.5 s with a
        // 0.1 s step becomes about 0.452.
        rideOffset *= Math.Exp(-Math.Clamp(session.LastWallDt, 0, 0.25) / 1);
        _riddenOffset = rideOffset;

        // Once the server-clock offset has settled, riding ends and the clock snaps to the server
        // clock.
        if (!catchUp && Math.Abs(rideOffset) < RiddenClockSettledSeconds)
        {
            _riding = false;
            _followingRidden = false;
            _riddenOffset = 0;
            world.SimTime = _serverClockTime;
            return;
        }
        double target = reference + rideOffset;
        if (!base_ && rideOffset > 0 && target < now) target = now;
        world.SimTime = target;
    }

    /// <summary>
    /// Rebuilds the peer bubble table from scratch. Entries need a nonzero clock counter; "bt"
    /// defaults to NaN and "rate" to 1, and a repeated id keeps the last entry.
    /// </summary>
    private void ReadPeerBubbles(JsonArray? entries)
    {
        _peerBubbles.Clear();
        if (entries == null) return;
        foreach (JsonNode? node in entries)
            if (node is JsonObject o && o["clock"] != null &&
                SessionHost.ReadAuthorityCounter(o, "clock", out ulong domain) && domain != 0)
                _peerBubbles[NetProtocol.Str(o, "id")] = new PeerBubble(
                    domain, NetProtocol.Num(o, "bt", double.NaN), NetProtocol.Num(o, "rate", 1.0));
    }

    private bool HandleBubbleMessage(JsonObject message, string kind)
    {
        // Journey messages are tried first. The return value tells whether this file's handlers
        // took the message.
        if (HandleJourneyMessage(message, kind)) return true;
        switch (kind)
        {
            case "bubble_grant": HandleBubbleGrant(message); return true;
            case "bubble_refused": HandleBubbleRefused(message); return true;
            case "bubble_synced": HandleBubbleSynced(message); return true;
            case "bubble_ended": HandleBubbleEnded(message); return true;
            case "program_warp": HandleProgramWarp(message); return true;
            default: return false;
        }
    }

    public void RequestBugReport(Action<string?, string?> done)
    {
        if (State != Phase.Joined)
        {
            done(null, Loc.T("not connected to the server"));
            return;
        }
        // A new request replaces any waiting callback, and the increased request number makes
        // older answers fail the match in ReceiveBugReport.
        _bugReportDone = done;
        var message = NetProtocol.Message("bug_report_request");
        message["rq"] = ++_bugReportRequest;
        SendAuthorityMessage(message, PacketLane.Control);
    }

    private void ReceiveBugReport(JsonObject message)
    {
        if (NetProtocol.Int(message, "rq", 0) != _bugReportRequest || _bugReportDone is not { } done)
            return;
        // The callback is cleared before it runs, so it is called at most once. It gets either the
        // text, or an error with a fallback line when the server sent neither.
        _bugReportDone = null;
        string? text = NetProtocol.OptStr(message, "text");
        done(text, text == null ? Loc.Show(NetProtocol.OptStr(message, "error") ?? Loc.T("the server sent no details")) : null);
    }

    internal int LinkQueueCharacters => _link!.QueuedSendCharacters;

    /// <summary>
    /// Returns zero offset and zero angle when the local presentation has no correction for the
    /// vessel.
    /// </summary>
    internal (Vec2D Position, double Angle) PresentationCorrection(string vesselId) =>
        _localPresentation.TryCorrection(vesselId, out ClientEncounterPrediction.Correction correction)
            ? (correction.Position, correction.Angle)
            : (Vec2D.Zero, 0);
}
