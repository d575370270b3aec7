using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
using GarleZa.Persistence;

namespace GarleZa.Net;

public sealed partial class SessionClient {
    void HandleVesselRemoved(string id, string? into, bool docked = false, string? deletedBy = null) {
        if (Session == null) return;
        // While journeying, only the source world's copy and per-vessel tracking go. Focus is left
        // alone, and the lease is kept for vessels still in our own bubble.
        if (_journeySourceWorld != null) {
            if (_journeySourceWorld.ById(id) is { } departed) _journeySourceWorld.RemoveVessel(departed);
            _remote.Remove(id);
            _authorityMotionSequences.Remove(id);
            _authorityVesselDomains.Remove(id);
            ReleaseHeldMotion(id);
            if (!InOwnBubble(id)) _leases.Remove(id);
            return;
        }

        var world = Session.World;
        var gone = world.ById(id);
        // Read before RemoveVessel and before the presentation reset below, since both can change
        // the answers.
        var wasFocused = world.ActiveVesselId == id;
        // True for every non-spectator, whether or not the craft was theirs.
        var wasOurs = IsMine(id) || !Session.IsSpectating;
        var predictedLocalCompanion = _localPresentation.Presents(id);
        var ourPredictedCrate = _localPresentation.PilotLeft(id);
        if (gone != null) world.RemoveVessel(gone);
        // Holds on parts of the removed vessel now point at nothing.
        GrabberResolver.ReleaseDanglingDisplayHolds(world);
        _authorityMotionSequences.Remove(id);
        _authorityVesselDomains.Remove(id);
        if (id == _authorityVessel && !_localPresentation.PilotLeft(id)) _localPresentation.Reset();
        Session.SafeZones.Forget(id);
        // Departure motion is remembered only for a tracked remote craft that was still in the
        // world.
        if (_remote.Remove(id, out var motion) && gone != null) RememberDeparted(gone, motion, predictedLocalCompanion);
        ReleaseHeldMotion(id);
        _leases.Remove(id);
        if (id == _launchAwaitingCraftId) _launchAwaitingCraftId = null;
        if (_confirmedLaunchFocus is { } confirmed && confirmed.VesselId == id) _confirmedLaunchFocus = null;
        if (wasFocused && deletedBy != null) {
            // Somebody decided to delete the craft we were in, rather than it leaving the simulation some other way. Say
            // so, and do not start flying whatever is left behind as though nothing had happened.
            _lostActiveId = null;
            _lostParts = null;
            _lostStandInId = null;
            Session.AfterActiveVesselDeleted(gone?.Name ?? id, deletedBy, gone, false);
            return;
        }
        if (!wasFocused || world.Vessels.Count == 0) return;
        // Picked up by CarryDepartedFocus, which advances the craft by the time passed since now.
        if (gone != null) _departedFocus = (gone, world.SimTime);
        if (into != null && world.ById(into) != null) {
            if (docked | ourPredictedCrate) {
                // Read before the focus changes, for the docking notice.
                var remote = world.ById(into).LeaseOwnerId;
                world.ActiveVesselId = into;
                if (ourPredictedCrate) Session.AfterOwnBoarding(into, gone?.SplitSourceId);
                else Session.AfterDocking(remote, PeerId);
            }
            else FocusBySession(world, into);
        } else {
            // Nothing present left to be. Remember the craft that stopped being flown - its parts and where it was - and
            // put the player in the largest piece of it, or else in something nearby to stand in.
            _lostActiveId = id;
            _lostParts = new HashSet<string>(StringComparer.Ordinal);
            _lostBodyId = gone?.PrimaryBody.Id;
            _lostPosition = gone?.State.Position ?? default;
            if (gone?.Blueprint != null) foreach (var part in gone.Blueprint.Parts) _lostParts.Add(part.InstanceId);
            var piece = LargestPieceOfLost(world);
            var stand = piece?.Id
                ?? NearestStandIn(world, gone, wasOurs)?.Id
                ?? OwnControllableVessel(world)?.Id
                ?? OwnWreckage(world)?.Id
                ?? WreckageNear(world, gone?.PrimaryBody.Id, gone?.State.Position ?? default, double.PositiveInfinity)?.Id
                // Only a spectator's view falls back on whatever else is in the world.
                ?? (!wasOurs ? GarleZa.Core.Sim.VesselKindPolicy.PreferredActiveFallback(world.Vessels)?.Id : null)
                ?? "";
            // A predicted crate, or having nothing to stand in (empty id), sets focus directly
            // without raising the focus signal.
            if (ourPredictedCrate || stand.Length == 0) {
                world.ActiveVesselId = stand;
            }
            else FocusBySession(world, stand);
            // Anything other than a piece of the lost craft is only standing in for it.
            _lostStandInId = piece == null ? world.ActiveVesselId : null;
        }
        // Focus may have changed, so prediction restarts from the new state.
        Session.Sim.ResetAfterRewind();
    }

    void CarryDepartedFocus() {
        // One-shot: cleared before any check, so a skipped carry is never retried.
        if (_departedFocus is not { Craft: var carried, At: var at } || Session == null) return;
        _departedFocus = null;
        var gap = Session.World.SimTime - at;
        if (gap <= 0 || carried.Sleeping) return;
        // Gravity applies only in orbital vacuum. Elsewhere the craft coasts in a straight line.
        var gravity = OrbitalContactResolver.IsOrbitalVacuum(carried)
            ? Gravity.AccelerationAtPoint(carried.State.Position, Session.World.EffectiveMu(carried.PrimaryBody), carried.PrimaryBody.Radius)
            : Vec2D.Zero;
        // Constant-acceleration step: with gap 2 s, velocity (10, 0) and gravity (0, -5), the
        // craft moves (20, -10) and ends with velocity (10, -10).
        carried.State.MoveBy(carried.State.Velocity * gap + gravity * (0.5 * gap * gap));
        carried.State.Velocity += gravity * gap;
        carried.State.Angle = Angles.WrapPi(carried.State.Angle + carried.State.AngularVelocity * gap);
    }

    void FollowLostCraftPiece(WorldState world) {
        if (_lostParts == null) return;
        var active = world.ActiveVesselId;
        // Somewhere else already: nothing to follow.
        var standingInLost = active != _lostStandInId && world.ById(active) is { } here && SharesLostParts(here) > 0;
        if (active != _lostStandInId && !standingInLost) return;
        if (LargestPieceOfLost(world) is { } piece) {
            if (piece.Id == active) return;
            FocusBySession(world, piece.Id);
            _lostStandInId = null;
            Session?.Sim.ResetAfterRewind();
            return;
        }
        // With nothing active left either, stand in your own structure near where the craft was.
        if (world.ById(active) == null && WreckageNear(world, _lostBodyId, _lostPosition, LostCraftSurroundingsMetres) is { } stand) {
            FocusBySession(world, stand.Id);
            _lostStandInId = stand.Id;
            Session?.Sim.ResetAfterRewind();
        }
    }

    /// <summary>The nearest vessel on <paramref name="bodyId"/> fit to stand in for your lost craft, closer than
    /// <paramref name="range"/> to <paramref name="position"/>.</summary>
    Vessel WreckageNear(WorldState world, string bodyId, Vec2D position, double range) {
        Vessel best = null;
        var bestAt = range;
        foreach (var vessel in world.Vessels) {
            if (vessel.PrimaryBody.Id != bodyId || !CanStandInForOwnLostCraft(vessel)) continue;
            var distance = (vessel.State.Position - position).Length;
            // Strict comparison: the range is exclusive, and on equal distance the first vessel
            // found is kept. A range of infinity accepts any distance on the body.
            if (distance >= bestAt) continue;
            best = vessel; bestAt = distance;
        }
        return best;
    }

    /// <summary>Parts of the craft being waited for that <paramref name="vessel"/> is made of, where it is near enough to
    /// have been it.</summary>
    int SharesLostParts(Vessel vessel) {
        // Remote vessels never count. A vessel exactly at LostCraftSurroundingsMetres still
        // counts.
        if (_lostParts == null || vessel.Remote || vessel.Blueprint is not { } blueprint
            || vessel.PrimaryBody.Id != _lostBodyId || (vessel.State.Position - _lostPosition).Length > LostCraftSurroundingsMetres) return 0;
        var shared = 0;
        foreach (var part in blueprint.Parts) if (_lostParts.Contains(part.InstanceId)) shared++;
        return shared;
    }

    Vessel LargestPieceOfLost(WorldState world) {
        Vessel best = null;
        var bestShared = 0;
        foreach (var vessel in world.Vessels) {
            if (vessel.Blueprint == null || vessel.PrimaryBody.Id != _lostBodyId) continue;
            var shared = SharesLostParts(vessel);
            // The most shared parts wins, and ties go to the vessel nearer the lost position.
            // Vessels sharing no parts are never chosen, so null means no piece remains.
            if (shared < bestShared || shared == 0 || (shared == bestShared && best != null
                && (vessel.State.Position - _lostPosition).LengthSquared >= (best.State.Position - _lostPosition).LengthSquared)) continue;
            best = vessel; bestShared = shared;
        }
        return best;
    }

    /// <summary>The nearest vessel on the same body as <paramref name="lost"/>; where the lost craft was ours, only one fit
    /// to stand in for it.</summary>
    Vessel NearestStandIn(WorldState world, Vessel lost, bool lostWasOurs) {
        if (lost == null) return null;
        Vessel best = null;
        var bestAt = LostCraftSurroundingsMetres;
        foreach (var vessel in world.Vessels) {
            // When the lost craft was not ours, any vessel on the body qualifies, remote ones
            // included.
            if (vessel.PrimaryBody.Id != lost.PrimaryBody.Id || (lostWasOurs && !CanStandInForOwnLostCraft(vessel))) continue;
            var distance = (vessel.State.Position - lost.State.Position).Length;
            if (distance >= bestAt) continue;
            best = vessel; bestAt = distance;
        }
        return best;
    }

    bool CanStandInForOwnLostCraft(Vessel candidate)
        => GarleZa.Core.Sim.VesselKindPolicy.IsFlyableKind(candidate)
            && (IsMine(candidate.Id) || (!GarleZa.Core.Sim.VesselKindPolicy.IsControllable(candidate) && !LeasedByAnother(candidate.Id)));

    bool LeasedByAnother(string vesselId) => _leases.TryGetValue(vesselId, out var owner) && owner != PeerId;

    /// <summary>One of your own flyable vessels, if any remain.</summary>
    internal Vessel OwnWreckage(WorldState world) {
        // The first in world order, not the nearest.
        foreach (var vessel in world.Vessels)
            if (!vessel.Remote && IsMine(vessel.Id) && GarleZa.Core.Sim.VesselKindPolicy.IsFlyableKind(vessel)) return vessel;
        return null;
    }

    /// <summary>One of your own controllable vessels, if any remain.</summary>
    Vessel OwnControllableVessel(WorldState world) {
        foreach (var vessel in world.Vessels)
            if (!vessel.Remote && IsMine(vessel.Id) && GarleZa.Core.Sim.VesselKindPolicy.IsControllable(vessel)) return vessel;
        return null;
    }

    void SetLease(string vesselId, string? owner) {
        // A null owner removes the lease.
        if (owner != null) _leases[vesselId] = owner; else _leases.Remove(vesselId);
        var localCopy = ReplicaWorld?.ById(vesselId);
        // While journeying, the replica copy is marked remote whatever the owner, and focus is
        // never moved.
        if (IsJourney) {
            if (localCopy != null) {
                localCopy.Remote = true;
                localCopy.LeaseOwnerId = owner;
            }
            return;
        }
        if (localCopy != null) MarkOwnership(localCopy);
        // Gaining the lease on a controllable craft while focused on a craft that is not ours takes us to it.
        if (owner == PeerId && Session != null && localCopy != null && Session.World.HasActiveVessel && Session.World.ActiveVessel.Remote
            && GarleZa.Core.Sim.VesselKindPolicy.IsControllable(localCopy)) {
            FocusBySession(Session.World, vesselId);
            Session.Sim.ResetAfterRewind();
        }
    }

    void FocusLaunchedCraft(Core.Sim.Vessel vessel, ulong focus) {
        MarkOwnership(vessel);
        // After the launching client's lease event: the deterministic authority focus confirmation for this one
        // vessel overrides optimistic local focus without forcing anyone else off their current craft.
        ApplyAuthorityFocus(focus, vessel.Id, true);
    }

    /// <summary>
    /// A launch focus older than the current authority focus revision has been overtaken and must
    /// not be applied.
    /// </summary>
    bool IsObsoleteLaunchFocus(string vesselId) => _confirmedLaunchFocus is { } confirmed && vesselId == confirmed.VesselId && confirmed.Focus < _authorityFocusRevision;

    void NoteUnrestoredHull(string vesselId, string reason) {
        // At most 16 reasons are kept: reaching the cap forgets all of them rather than one.
        if (_unrestoredHulls.Count >= 16) _unrestoredHulls.Clear();
        _unrestoredHulls[vesselId] = reason;
        // While journeying, the refusal is left alone.
        if (_launchAwaitingCraftId == vesselId && _journeyDestination == null) RefuseAwaitedLaunch(reason);
    }

    /// <summary>The result arrived late enough for this client to know the crate is unusable, but early enough that the
    /// server's ownership has not been adopted. Ownership and any confirmed focus are released deliberately rather
    /// than silently sitting focused on another participant's ghost.</summary>
    void RefuseAwaitedLaunch(string reason) {
        var vesselId = _launchAwaitingCraftId;
        if (vesselId == null) return;
        _launchAwaitingCraftId = null; _confirmedLaunchFocus = null;
        ReleaseLease(vesselId); _leases.Remove(vesselId);
        LastLaunchedVesselId = null;
        // The trailing full stop is trimmed because the reason sits inside the parentheses.
        LastLaunchError = Loc.F("The rocket launched, but this view could not load it ({0}). Rejoin the world to find it.", reason.TrimEnd('.'));
        NotifyLocal(LastLaunchError);
    }

    /// <summary>The previously unavailable crate has arrived. Complete the already-confirmed focus transition at
    /// this arrival site rather than rolling this viewer back.</summary>
    void CompleteAwaitedLaunch() {
        // Relies on the confirmed focus being set whenever an awaited craft id is.
        // HandleLaunchResult sets both together.
        if (_launchAwaitingCraftId is not { } id || Session?.World.ById(id) is not { } vessel) return;
        _launchAwaitingCraftId = null;
        FocusLaunchedCraft(vessel, _confirmedLaunchFocus.Value.Focus);
    }

    void FocusBySession(WorldState world, string? vesselId) {
        world.ActiveVesselId = vesselId;
        // An empty id clears focus without raising the focus signal.
        if (world.ActiveVesselId.Length > 0) Session?.FocusSignal.Mark(world.ActiveVesselId);
    }

    void HandleLaunchResult(JsonObject message) {
        // Results for any request other than the pending one are ignored.
        if (NetProtocol.Str(message, "req") != _pendingLaunchRequestId) return;
        var error = NetProtocol.OptStr(message, "error");
        if (error != null) { _pendingLaunchRequestId = null; LastLaunchError = Loc.Show(error); return; }
        // Only a result carrying a non-zero authority focus revision confirms the launch.
        if (!SessionHost.ReadAuthorityCounter(message, "focus", out var focus) || focus == 0) return;
        _pendingLaunchRequestId = null;
        var vesselId = NetProtocol.Str(message, "vessel");
        LastLaunchedVesselId = vesselId;
        _lostParts = null; _lostStandInId = null;
        if (Session == null) return;
        Session.ForgetDeletedFlight();
        if (KnownSite(message, Session.World) is { } atSite) Session.OwnLaunchSite = atSite;
        // The lease is recorded locally before focusing, so MarkOwnership treats the crate as
        // ours.
        _leases[vesselId] = PeerId;
        _confirmedLaunchFocus = (vesselId, focus);
        if (Session.World.ById(vesselId) is { } crate) FocusLaunchedCraft(crate, focus);
        else {
            // The hull has not arrived yet: focus it when it does, unless it is already known not to restore.
            _launchAwaitingCraftId = vesselId;
            // While journeying, the refusal is left alone.
            if (_journeyDestination == null && _unrestoredHulls.TryGetValue(vesselId, out var reason)) RefuseAwaitedLaunch(reason);
        }
        if (_pendingLaunchBlueprint != null) { Session.LaunchBlueprint = _pendingLaunchBlueprint; Session.LaunchVesselId = vesselId; Session.LaunchColonyPad = _pendingLaunchColonyPad; _pendingLaunchBlueprint = null; _pendingLaunchColonyPad = null; }
    }

    internal void WriteDiagnostics(NetDiagnostics diagnostics) {
        if (Session == null) return;
        var world = Session.World;
        var builder = new System.Text.StringBuilder();
        var packetSession = _packetSession;
        // Invariant formatting keeps the log readable the same way whatever the machine's culture.
        builder.Append(FormattableString.Invariant($"state={State} sync={SyncState} rtt={RttSeconds * 1000:0}ms"));
        builder.Append(" route=").Append(_packetRouteNative ? "webrtc" : "relay");
        builder.Append(FormattableString.Invariant($" route_delay={(packetSession?.RouteDelaySeconds ?? 0) * 1000:0}ms"));
        builder.Append(" can_play=").Append(packetSession?.CanPlay == true ? 1 : 0);
        builder.Append(FormattableString.Invariant($" route_down={RouteRestoringSeconds:0.0}s"));
        builder.Append(" link_queue=").Append(_link.QueuedSendCharacters);
        if (_authorityInput is { } authority) {
            // Hooked once. Later calls keep the first diagnostics sink.
            authority.Commands.Trace ??= line => diagnostics.Line("cmd", line);
            builder.Append(" cmd_pending=").Append(authority.Commands.PendingCount);
            builder.Append(" cmd_host_next=").Append(authority.Commands.HostNextExpectedId);
            builder.Append(" cmd_host_done=").Append(authority.Commands.HostCompletedThrough);
            builder.Append(" cmd_revoked=").Append(authority.Commands.Revoked ? 1 : 0);
        } else builder.Append(" no_authority_input");
        builder.Append(" auth_tick=").Append(_authorityTick);
        builder.Append(" predicted=").Append(DebugPredictedCount);
        builder.Append(" rebuilds=").Append(DebugPredictionRebuilds);
        builder.Append(" steps=").Append(DebugPredictionSteps);
        builder.Append(FormattableString.Invariant($" t={world.SimTime:0.00} server_t={ServerClockNow:0.00} ahead={SecondsAheadOfServer:0.00}"));
        builder.Append(" warp=").Append(Session.Sim.TimeWarp.CommandedIndex);
        builder.Append(" pass_pairs=").Append(world.VesselPassThroughPairs.Count);

        // ActiveVessel is read only when the world has vessels.
        if (world.Vessels.Count == 0) {
            builder.Append(" active=none");
            diagnostics.Line("client", builder.ToString());
            return;
        }

        var active = world.ActiveVessel;
        builder.Append(" active=").Append(active.Id);
        builder.Append(" mine=").Append(IsMine(active.Id) ? 1 : 0);
        builder.Append(" ghost=").Append(active.Ghost ? 1 : 0);
        builder.Append(" remote=").Append(active.Remote ? 1 : 0);
        builder.Append(" clearing=").Append(ClearingAfterSync(active) ? 1 : 0);
        diagnostics.Line("client", builder.ToString());
        WriteNearestCraft(diagnostics, world, active);
    }

    void WriteNearestCraft(NetDiagnostics diagnostics, WorldState world, Vessel active) {
        Vessel other = null;
        var otherRange = double.PositiveInfinity;
        foreach (var candidate in world.Vessels) {
            // The same body is compared by reference.
            if (ReferenceEquals(candidate, active) || !ReferenceEquals(candidate.PrimaryBody, active.PrimaryBody)) continue;
            var range = (candidate.State.Position - active.State.Position).Length;
            if (range >= otherRange) continue;
            other = candidate;
            otherRange = range;
        }
        if (other == null) return;

        var pair = OrbitalContactResolver.PairKey(active.Id, other.Id);
        var suppressed = world.VesselCollisionSuppressionUntil.TryGetValue(pair, out var until) && until > world.SimTime;
        var parts = world.VesselContactPartExclusions.TryGetValue(pair, out var pairParts) ? pairParts.Count : 0;
        var relative = other.State.Velocity - active.State.Velocity;
        diagnostics.Line("nearest", FormattableString.Invariant($"other={other.Id} centres={otherRange:0.0}m rel_speed={relative.Length:0.000}m/s penetration={OrbitalContactResolver.HullPenetration(active, other):0.000}m reach={VesselCollisionGeometry.BoundingRadius(active) + VesselCollisionGeometry.BoundingRadius(other):0.0}m pass_through={(world.VesselPassThroughPairs.Contains(pair) ? 1 : 0)} suppressed={(suppressed ? 1 : 0)} part_exclusions={parts} other_ghost={(other.Ghost ? 1 : 0)} other_remote={(other.Remote ? 1 : 0)} other_sleeping={(other.Sleeping ? 1 : 0)}"));
    }

    bool HandleEnvironmentRefresh(JsonObject message) {
        if (NetProtocol.TypeOf(message) != "authority_environment_refresh") return false;
        // The message is consumed (true) even when it is ignored, so a malformed or out-of-phase
        // refresh never falls through to other handlers.
        if (Session == null || _packetSession == null || !_link.IsOpen || (State != Phase.Joined && State != Phase.Connecting)
            || !Guid.TryParseExact(NetProtocol.Str(message, "packetSession"), "N", out var packetSession)
            || !SessionHost.ReadAuthorityCounter(message, "checkpointDomain", out var checkpointDomain)
            || !SessionHost.ReadAuthorityCounter(message, "checkpointEpoch", out var checkpointEpoch)
            || !SessionHost.ReadAuthorityCounter(message, "checkpointEnvironment", out var checkpointEnvironment)
            || !SessionHost.ReadAuthorityCounter(message, "coverageFloor", out var coverageFloor)
            || message["safeZones"] is not JsonObject safeZones) return true;
        var generation = NetProtocol.Int(message, "packetGeneration");
        var starSystem = NetProtocol.Str(message, "system");
        // The generation must be positive and strictly newer than the current packet session's.
        // The checkpoint address and star system must match what this client holds, or the refresh
        // is dropped.
        if (generation <= 0 || (uint)generation <= _packetSession.Generation
            || new EncounterCheckpointAddress(packetSession, checkpointDomain, checkpointEpoch, checkpointEnvironment) != _checkpointAddress
            || (_journeyDestination?.Simulator.State ?? ReplicaWorld)?.Galaxy.CurrentSystemId != starSystem) return true;
        try {
            // Do not discard packets already accepted for the old compact encoding. They are still ordinary
            // sequence/domain evidence (and a resume marker could be among them). The fence only covers the one
            // frame the arriving checkpoint will heal: exact terminal epoch (and star system), beyond the marker,
            // and between the inherited floor and the seal. A rebuild during the canonical window supersedes it.
            if (_journeyDestination is not null && _environmentRefresh is null) _packetMessages.ResetRoute();
            _packetMessages.CaptureFullRefreshFloor();
            // Cloned because a JsonNode can have only one parent, and the safe zones must outlive
            // this message.
            _environmentRefresh = new((uint)generation, starSystem, coverageFloor, (JsonObject)safeZones.DeepClone(), null);
            _rtcRouteSetup?.Dispose(); _rtcRouteSetup = null;
            _joinedPacketPeer = new(_link, HeldMotionCrafts);
            BeginPacketRoute(_joinedPacketPeer, (uint)generation, native: false, initialRefresh: State == Phase.Connecting);
        } catch (Exception exception) when (exception is not OutOfMemoryException) {
            if (CanReconnect) BeginReconnect(Loc.F("Canonical environment refresh failed: {0}", exception.Message));
            else Reject(Loc.F("Canonical environment refresh failed: {0}", exception.Message));
        }
        return true;
    }

    bool IsCoveredByEnvironmentRefresh(JsonObject message) {
        var refresh = _installedEnvironmentRefresh;
        // Once the last completed sequence is past the refresh's coverage floor, a message must
        // also name the refresh's generation to count as covered. Anything the refresh's star
        // system does not cover is never covered.
        if (refresh is null || (_packetMessages.LastCompletedSequence > refresh.CoverageFloor
            && (!SessionHost.ReadAuthorityCounter(message, "canonicalRefreshGeneration", out var generation) || generation != refresh.Generation)
            || !CanonicalEnvironmentRefreshProtocol.Covers(message, refresh.System))) return false;
        // A covered world-items message still applies what the refresh leaves to this client's own vessels.
        if (refresh.PrivateVessels != null && NetProtocol.TypeOf(message) == "world_items" && ReplicaWorld is { } responseWorld)
            ApplyUncoveredWorldItems(responseWorld, message, refresh.PrivateVessels);
        return true;
    }

    static void ApplyUncoveredWorldItems(WorldState world, JsonObject message, IReadOnlySet<string> privateVessels) {
        // Works on a clone so the original message stays intact. Stocks and recovery data are
        // dropped so the refresh's values stand.
        var retained = (JsonObject)message.DeepClone();
        retained.Remove("stocks"); retained.Remove("recovered"); retained.Remove("nextRecoveredServiceRevision");
        // Flags stay as this world has them; ropes are merged from this world and the message.
        if (retained.ContainsKey("flags")) retained["flags"] = SavegameCodec.EncodePlantedFlags(world.PlantedFlags);
        // Ropes are kept from this world where end A is not private, and taken from the message
        // where end B is not private.
        if (retained["ropes"] is JsonArray wireArray)
            retained["ropes"] = SavegameCodec.EncodeRopePairs(world.RopePairs.Where(pair => !privateVessels.Contains(pair.VesselIdA)).Concat(SavegameCodec.DecodeRopePairs(wireArray).Where(pair => !privateVessels.Contains(pair.VesselIdB))).ToArray());
        VesselWire.ApplyWorldItems(world, retained);
    }

    bool InstallAuthorityCheckpoint(ReadOnlyMemory<byte> packed, ulong structureRevision) {
        var refresh = _environmentRefresh;
        // A pending refresh is installed only by a checkpoint from the refresh's own packet
        // generation, and never by a resume marker.
        if (refresh is not null && (refresh.Generation != _packetSession?.Generation || RouteResumeMarker.IsMarker(packed.Span))) return false;
        // While out of sync, remember which vessels this client flies itself.
        if (refresh is not null && OutOfSync && !IsJourney && Session is not null) refresh = refresh with {
            PrivateVessels = Session.World.Vessels.Where(vessel => !vessel.Remote).Select(vessel => vessel.Id).ToHashSet(StringComparer.Ordinal)
        };
        // The route resumes and the refresh is promoted only after the core install succeeds. On
        // failure the refresh stays pending for a later checkpoint.
        if (!InstallAuthorityCheckpointCore(packed, structureRevision)) return false;
        if (refresh is not null) {
            _packetMessages.ResumeRoute();
            _authorityStructureRevision = structureRevision;
            _installedEnvironmentRefresh = refresh;
            _environmentRefresh = null;
        } else if (!RouteResumeMarker.IsMarker(packed.Span)) {
            // An ordinary checkpoint ends the installed refresh's coverage.
            _installedEnvironmentRefresh = null;
        }
        return true;
    }
}
