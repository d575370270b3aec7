/*
 * Runs the client side of a journey between star systems: asking for one, taking in the server's
 * checkpoint world and its later state updates, flying or riding it, and returning to an ordinary
 * world. RequestJourney checks the refusal rules and leaves sync, and WriteJourneyRequest then
 * marks the outgoing request. A "journey_world" message makes AcceptJourneyWorld install the
 * decoded universe and keep a ghosted copy of the source world. "journey_state" messages patch
 * that universe in place, and TickJourney takes over ticking, sending pilot input and advancing
 * the sim. _journeyClock ties everything together: any message carrying another clock is ignored.
 * InstallJourneyDestination later swaps in the arrived world and resets authority state, with
 * ClearJourney wiping the journey fields.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
using GarleZa.Persistence;

namespace GarleZa.Net;

/// <summary>A journey is a separately owned universe, so its continuity survives room migration/reboot (checkpoint/replay).</summary>
public sealed partial class SessionClient
{
    /// <summary>The host player is watching their OWN journey from out here. Their vessel isn't ghosted and their session still steers it. False for a rider.</summary>
    public bool WatchesJourney => IsRidingJourney && _journeyWatching;

    /// <summary>Whose journey our FRIEND is riding (null when it isn't a ride) — for the title bar.</summary>
    public string? RiddenJourneyOwnerName => IsRidingJourney ? _journeyOwnerName : null;

    /// <summary>True while the journey being flown/followed is out between star systems.</summary>
    public bool BetweenStars => IsJourney && (Session?.World.Galaxy.HasInterstellarLocalFrame ?? false);

    /// <summary>
    /// Mirrors the host's journey capability flag; RequestJourney and ConsiderJourneyDeparture do
    /// nothing while it is false.
    /// </summary>
    internal bool HostSupportsJourneys => _hostJourneys;

    /// <summary>The world that receives checkpoint bytes (the destination of a migration; ordinary state echoes decode with their current structure).</summary>
    private Simulator CheckpointDecodeSim => _journeyDestination?.Simulator ?? ReplicaSim;

    /// <summary>
    /// Shown instead of the ordinary warp refusal when the active vessel is not an astronaut, or
    /// there is no session.
    /// </summary>
    internal static string JourneyWithoutCraftRefusal =>
        Loc.T("Fly a craft of your own to travel between stars.");

    /// <summary>
    /// Shown when the warp refusal is the craft one but the active vessel is an astronaut.
    /// </summary>
    internal static string JourneyOnEvaRefusal =>
        Loc.T("Board your craft first: a journey between stars needs a craft.");

    /// <summary>
    /// Raised by TickJourney once a pending SYNC has gone 120 seconds of real time without an
    /// answer.
    /// </summary>
    internal static string JourneySyncGaveUpNotice =>
        Loc.T("The server did not answer the SYNC. Your journey goes on: try again.");

    /// <summary>True while a return (or a room change) has forgotten this client's journey and we are waiting for that journey's catch-up to arrive. Covers the brief window between the welcome (Join/Create) and the catch-up landing, where both IsJourney and IsRidingJourney are false and the host is still showing its own, unfolded state.</summary>
    public bool AwaitingRetainedJourney
    {
        get
        {
            // A journey already shown ends the wait at once, whatever the expectation flag says.
            if (!_journeyResumeExpected || IsJourney)
                return false;
            // The wait only counts while connecting or joined; any other phase means no catch-up
            // is coming.
            var phase = State;
            if (phase != Phase.Connecting && phase != Phase.Joined)
                return false;
            // The expectation expires 30 seconds of real time after it was recorded, so a catch-up
            // that never arrives stops holding the host's view.
            return RealTime.Invoke() - _journeyResumeExpectedAt <= 30;
        }
    }

    /// <summary>Explains the pause while SYNC or interstellar checkpoint transfer has not yet produced the replacement world snapshot.</summary>
    public string? JourneyPreparationStatus => !_journeyRequested && _journeyAwaitingClock == 0
        ? null
        : Loc.T("PREPARING INTERSTELLAR FLIGHT");

    /// <summary>The host can leave a cruise without interrupting every rider's journey between stars.</summary>
    public bool CanSuspendJourney =>
        IsJourneyOwner && State == Phase.Joined && !_journeySyncRequested;

    /// <summary>
    /// True between a suspend request and its outcome: the journey is still shown, but a return has
    /// been asked for.
    /// </summary>
    public bool JourneyReturnPending =>
        IsJourney && _journeySyncRequested && _journeySuspendRequested;

    /// <summary>The journey's host leaves the journey universe and returns home without ending the shared journey for riders.</summary>
    public string? SuspendJourney() => CanSuspendJourney
        ? RequestJourneySync(suspend: true)
        : Loc.T("You are not flying a journey.");

    /// <summary>
    /// Sends "bubble_journey_sync" for the owner; a plain sync needs a star system, while a suspend
    /// may be sent between stars. Returns a refusal text, or null when sent or already pending.
    /// </summary>
    private string? RequestJourneySync(bool suspend = false)
    {
        if (!IsJourneyOwner || Session == null)
            return Loc.T("You are not flying a journey.");
        if (!suspend && BetweenStars)
            return Loc.T("Enter a star system before syncing this journey.");
        // A request already in flight is not repeated, and the call counts as a success.
        if (_journeySyncRequested)
            return null;
        _journeySyncRequested = true;
        _journeySuspendRequested = suspend;
        _journeySyncSentAt = RealTime.Invoke();
        // The sequence number lets a later refusal be matched to this exact request.
        _bubbleSyncSequence++;
        // Warp is dropped to real time and input edges cleared, so nothing moves the journey on
        // while the server settles it.
        Session.Sim.TimeWarp.ResetToRealTime();
        Session.Sim.Input.ClearEdges();
        SyncState = SyncPhase.Syncing;
        // Input is forced out first, so the server has the pilot's latest state before it sees the
        // sync request.
        SendJourneyInput(RealTime.Invoke(), force: true);
        var request = NetProtocol.Message("bubble_journey_sync");
        request["seq"] = _bubbleSyncSequence;
        request["clock"] = _journeyClock;
        request["suspend"] = suspend;
        _link.Send(request.ToJsonString());
        Log?.Invoke(suspend ? "Journey return sent." : "Journey SYNC sent.");
        return null;
    }

    /// <summary>
    /// Maps the ordinary interplanetary warp refusal onto journey wording and returns null when a
    /// journey may start. A suspended journey that is not being shown takes priority over every
    /// other reason.
    /// </summary>
    internal string? JourneyRefusal()
    {
        if (SuspendedJourneyClock is not 0 && !IsJourney)
            return Loc.Show(JourneyTravelText.ResolveSuspended);
        var ordinary = WarpRefusalFor(interplanetary: true);
        if (ordinary == null)
            return null;
        // The match is on localized text, so these strings must stay identical to the ones
        // WarpRefusalFor returns.
        if (ordinary == Loc.T("Warp is not available in this world."))
            return Loc.T("Journeys between stars are not available in this world.");
        // If Session is null, the Kind check yields null, which is not Astronaut, so the no-craft
        // refusal is chosen.
        if (ordinary == Loc.T("Fly a craft of your own to warp.") && (Session?.World.ById(Session.World.ActiveVesselId)?.Kind != VesselKind.Astronaut))
            return JourneyWithoutCraftRefusal;
        return ordinary == Loc.T("Fly a craft of your own to warp.")
            ? JourneyOnEvaRefusal
            : ordinary;
    }

    /// <summary>Enter checkpoint replication.</summary>
    internal void RequestJourney()
    {
        // Silently ignored unless every precondition holds, including the 5-second back-off set
        // after an earlier refusal.
        if (!_hostJourneys || IsJourney || _journeyRequested || Session == null
            || State != Phase.Joined || SyncState == SyncPhase.Syncing
            || RealTime.Invoke() < _journeyRetryAfter)
            return;
        var refusal = JourneyRefusal();
        if (refusal != null)
        {
            // Repeat triggers inside the next 5 seconds return before reaching this point, so the
            // same notice is not raised again and again.
            _journeyRetryAfter = RealTime.Invoke() + 5.0;
            NotifyLocal(refusal);
            return;
        }
        _journeyRequested = true;
        _journeyRequestSent = false;
        // The commanded warp index is kept so it can be handed to LeaveSync now or after a resync.
        _journeyWarpIndex = Session.Sim.TimeWarp.CommandedIndex;
        // When in sync, the request leaves sync immediately. When out of sync, authority is
        // fetched first and ContinueJourneyRequestAfterSync finishes the job. Any other state
        // leaves the request pending.
        if (SyncState == SyncPhase.InSync)
            LeaveSync(_journeyWarpIndex);
        else if (OutOfSync)
            RequestSync(false); // refetch authority, then the pending request continues.
    }

    private void ContinueJourneyRequestAfterSync()
    {
        // Runs after a resync; the refusal is checked again because the world may have changed
        // while authority was being fetched.
        if (!_journeyRequested || _journeyRequestSent || IsJourney)
            return;
        var refusal = JourneyRefusal();
        if (refusal != null)
        {
            RefusePendingJourney();
            NotifyLocal(refusal);
            return;
        }
        LeaveSync(_journeyWarpIndex);
    }

    /// <summary>Requests a journey when the active vessel would leave the loaded system.</summary>
    private void ConsiderJourneyDeparture()
    {
        // Only a world with at least one vessel is checked, and the resolver decides whether the
        // active vessel's course leaves the loaded system.
        if (_hostJourneys && !IsJourney && Session is { World: { Vessels.Count: > 0 } world }
            && InterstellarFlightResolver.WouldLeaveLoadedSystem(world, world.ActiveVessel))
            RequestJourney();
    }

    /// <summary>
    /// Drops a pending request and its target, and applies the same 5-second back-off
    /// RequestJourney uses.
    /// </summary>
    private void RefusePendingJourney()
    {
        if (!_journeyRequested) return;
        _pendingJourneyTarget = null;
        _journeyRequested = _journeyRequestSent = false;
        _journeyRetryAfter = RealTime.Invoke() + 5.0;
    }

    /// <summary>
    /// Adds the journey fields to an outgoing request and marks the journey request as sent. A
    /// destination is optional, and the cruise speed is left out unless it is finite, since JSON
    /// numbers cannot hold NaN or infinity.
    /// </summary>
    private void WriteJourneyRequest(JsonObject request)
    {
        request["journey"] = true;
        _journeyRequestSent = true;
        if (_pendingJourneyTarget is not { } target)
            return;
        request["system"] = target.StarSystemId;
        request["object"] = target.ObjectId;
        if (double.IsFinite(_pendingJourneyCruiseSpeed))
            request["cruise"] = _pendingJourneyCruiseSpeed;
    }

    /// <summary>Journey messages, applied in order (the server sends them that way). Returns true if handled.</summary>
    private bool HandleJourneyMessage(JsonObject message, string kind)
    {
        // Messages about a suspended journey are offered to their own handler before the journey
        // cases below.
        if (HandleSuspendedJourney(message, kind))
            return true;
        switch (kind)
        {
            // The checkpoint: build the whole journey universe.
            case "journey_world":
                AcceptJourneyWorld(message); return true;
            // The journey's world, refreshed.
            case "journey_state":
                AcceptJourneyState(message); return true;
            case "environment_transfer":
                BeginEnvironmentTransfer(message); return true;
            case "bubble_journey_sync_refused":
                // Only a refusal whose sequence matches the latest sync request is acted on, so a
                // late refusal of an earlier request changes nothing; every refusal is still
                // reported as handled.
                if (IsJourneyOwner && SessionHost.ReadAuthorityCounter(message, "seq", out var refusedSequence)
                    && refusedSequence == _bubbleSyncSequence)
                {
                    _journeySyncRequested = _journeySuspendRequested = false;
                    SyncState = SyncPhase.OutOfSync;
                    NotifyLocal(JourneyNoticeText.ForPlayer(
                        NetProtocol.OptStr(message, "reason"), JourneyNoticeText.SyncProblem));
                }
                return true;
        }
        return false;
    }

    private void AcceptJourneyWorld(JsonObject message)
    {
        // The message is rejected if the clock or scope is missing or zero, or if the session is
        // not a GUID in "N" form (32 hex digits, no hyphens).
        if (Session == null || State != Phase.Joined || ReplicaWorld is not { } replica || !SessionHost.ReadAuthorityCounter(message, "clock", out var incomingClock)
            || incomingClock == 0 || !SessionHost.ReadAuthorityCounter(message, "scope", out var incomingScope)
            || incomingScope == 0 || !Guid.TryParseExact(NetProtocol.Str(message, "session"), "N", out var incomingSession))
            return;
        bool rider = NetProtocol.Bool(message, "rider");
        // Already on a journey: the clock must equal the current one. Rider message: the client
        // must be out of sync. Otherwise: it must be out of sync and the clock must be the one
        // awaited.
        if (IsJourney ? incomingClock != _journeyClock : rider ? !OutOfSync : !OutOfSync || incomingClock != _journeyAwaitingClock)
            return;
        WorldState clone;
        try
        {
            var packed = Convert.FromBase64String(NetProtocol.Str(message, "data"));
            // Unpacking is capped at 8 MiB of output; a larger or broken payload is treated like a
            // decode failure.
            if (!PayloadCompression.TryUnpack(packed, 8 * 1024 * 1024, out var bytes))
                throw new InvalidDataException("The journey could not be unpacked.");
            clone = JourneyWorldCodec.Decode(bytes, replica, stored: false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failed decode asks for a resync when a journey is already shown, and otherwise
            // only notifies the player.
            Log?.Invoke("The journey could not be shown: " + exception.Message);
            // A journey that failed to unpack here must not strand this window with no way out:
            // resync, or tell the player the restore failed.
            if (IsJourney) RequestJourneyResync();
            else NotifyLocal(JourneyNoticeText.RestoreFailed);
            return;
        }
        var spawnIds = new EncounterSpawnIds(incomingSession, incomingScope);
        bool first = !IsJourney;
        // A refresh counts as the same frame only when both the star system and the
        // interstellar-frame flag are unchanged; the flag is passed through to
        // InstallAdmittedEnvironment.
        bool sameFrame = !first && Session.World.Galaxy.CurrentSystemId == clone.Galaxy.CurrentSystemId
            && Session.World.Galaxy.HasInterstellarLocalFrame == clone.Galaxy.HasInterstellarLocalFrame;
        // Riders and first arrivals take the warp index from the message, while an owner already
        // flying keeps the index it commands.
        int warp = rider || !IsJourney ? NetProtocol.Int(message, "idx") : Session.Sim.TimeWarp.CommandedIndex;
        WorldState? sourceFrame = null;
        if (first)
        {
            // Keep a private copy of the source world while the journey is shown.
            sourceFrame = replica.CopySimulationState(replica.SolarSystem.CaptureTerrainState().CreateSystem());
            foreach (var hash in replica.FlagPictures.Hashes)
                if (replica.FlagPictures.TryGet(hash, out var encoded))
                    sourceFrame.FlagPictures.TryAddClaimed(hash, encoded, sourceFrame.PlantedFlags, out _);
            sourceFrame.PrivateTimeline = false;
            sourceFrame.SpawnIds = (_serverSpawnIds ?? replica.SpawnIds)?.Copy();
            // When out of sync, the copy's time is set to the last known server clock rather than
            // the replica's own time.
            if (OutOfSync) sourceFrame.SimTime = _serverClockTime;
            // Vessels that also exist in the journey are removed from the copy, so each craft
            // appears only once; the rest become remote ghosts.
            foreach (var stale in sourceFrame.Vessels.ToArray())
                if (clone.ById(stale.Id) != null) sourceFrame.RemoveVessel(stale);
            foreach (var ghost in sourceFrame.Vessels) { ghost.Remote = true; ghost.Ghost = true; }
        }
        // Journey craft start as local; for a ride they are made remote again after installation.
        foreach (var craft in clone.Vessels)
            craft.Remote = false;
        // The callback runs as part of installing the environment. Journey bookkeeping is reset
        // only on first arrival, while the shape and the interstellar-authority flag are set on
        // every install.
        Session.InstallAdmittedEnvironment(clone, true, spawnIds, () =>
        {
            if (sourceFrame != null)
            {
                // Arrival/return adopts a private COPY so the complete source future exists beside the journey.
                _journeySourceWorld = sourceFrame;
                _journeySourceSim = new Simulator(sourceFrame);
                _journeyOwnerName = NetProtocol.OptStr(message, "ownerName");
                _journeyRider = rider;
                _journeyWatching = NetProtocol.Bool(message, "watching");
                _journeyClock = incomingClock;
                _bubbleClock = incomingClock;
                _journeyAwaitingClock = 0ul;
                _journeyRequested = _journeyRequestSent = false;
                _journeyResumeExpected = false;
                _journeyInputSequence = 0;
                _journeyNavigationSent = null;
                _journeyTransferSent = null;
                _journeySyncRequested = _journeySuspendRequested = false;
                // Any authority input lease from the ordinary world is revoked, since the journey
                // has its own input channel.
                _authorityInput?.Commands.Revoke();
                _authorityInput = null;
                _authorityVessel = null;
                _localPresentation.Reset();
                _presentedLastFrame.Clear();
                _pendingEffects.Clear();
                _bubbleFx.Clear();
                SyncState = SyncPhase.OutOfSync;
                Log?.Invoke(rider
                    ? $"Riding {_journeyOwnerName}'s journey (clock {incomingClock})."
                    : $"On a journey (clock {incomingClock}) with {clone.Vessels.Count} craft.");
            }
            // The shape is kept so later "journey_state" updates can be checked against it.
            _journeyShape = (ulong)NetProtocol.Num(message, "shape");
            Session.World.PrivateInterstellarAuthority = true;
        }, sameFrame);
        if (rider)
            foreach (var craft in Session.World.Vessels)
                craft.Remote = true; // a ride is view-only
        // Warp and claim key are applied after installation, so they act on the new simulator
        // state.
        Session.Sim.TimeWarp.SetCommandedIndex(warp);
        Session.Sim.SplitClaimKey = OwnerKey;
        if (!rider)
            ReapplyPendingJourneyNavigation(NetProtocol.Num(message, "ack"));
    }

    private void AcceptJourneyState(JsonObject message)
    {
        // Updates for any clock other than the current journey's are dropped.
        if (!IsJourney || Session == null || !SessionHost.ReadAuthorityCounter(message, "clock", out var clock) || clock != _journeyClock) return;
        byte[] state;
        try { state = Convert.FromBase64String(NetProtocol.Str(message, "data")); }
        catch (FormatException) { return; }
        // On failure, a resync is requested only when the header's shape matches the installed
        // one; an update with a different shape is dropped without a resync.
        if (!JourneyStateCodec.TryApply(state, Session.World, _journeyShape, out var header, _journeyCopyScratch))
        {
            if (header.Shape == _journeyShape) RequestJourneyResync(); // gap or payload problem: ask for a full refresh
            return;
        }
        // The world was overwritten in place, so the simulator resets its state from before the
        // rewind.
        Session.Sim.ResetAfterRewind();
        // Riders see all craft as remote, and owners as local, on every update.
        foreach (var craft in Session.World.Vessels) craft.Remote = _journeyRider;
        if (_journeyRider) Session.Sim.TimeWarp.SetCommandedIndex(header.WarpIndex);
        else ReapplyPendingJourneyNavigation(header.Acknowledged);
    }

    /// <summary>
    /// If the server has acknowledged less than the sequence of the last navigation sent, the
    /// incoming state lacks it, so the local copy is restored. Example: navigation sent with seq 12
    /// and ack 10 is re-applied, while ack 12 leaves the server's state alone.
    /// </summary>
    private void ReapplyPendingJourneyNavigation(double acknowledged)
    {
        if (_journeyNavigationSent is not { } encoded || acknowledged >= _journeyNavigationSequence || Session is null) return;
        if (PilotNavigationWireCodec.TryDecode(encoded, Session.World.SolarSystem, out var navigation))
            Session.World.Navigation.CopyFrom(navigation, Session.World.SolarSystem);
    }

    private void RequestJourneyResync()
    {
        // Resync requests are limited to one per second of real time.
        if (RealTime.Invoke() - _journeyResyncAt < 1.0) return;
        _journeyResyncAt = RealTime.Invoke();
        var resync = NetProtocol.Message("journey_resync");
        resync["clock"] = _journeyClock;
        _link.Send(resync.ToJsonString());
    }

    public void LeaveJourneyRide()
    {
        if (!IsRidingJourney)
            return;
        // Sends the leave request only; no local field changes here.
        _link.Send(NetProtocol.Message("journey_ride_leave").ToJsonString());
    }

    /// <summary>The journey's own tick: always its clock, never the origin system (TickJourney replaces Tick then).</summary>
    private void TickJourney(double wallDt)
    {
        var now = RealTime.Invoke();
        // Owners send input unless a sync is pending, while riders only clear input edges, because
        // they do not steer.
        if (!_journeyRider && !_journeySyncRequested) SendJourneyInput(now);
        else if (_journeyRider) Session!.Sim.Input.ClearEdges();
        // A sync with no answer after 120 seconds is abandoned, and the journey goes on out of
        // sync.
        if (_journeySyncRequested && now - _journeySyncSentAt > 120.0)
        {
            _journeySyncRequested = _journeySuspendRequested = false;
            SyncState = SyncPhase.OutOfSync;
            NotifyLocal(JourneySyncGaveUpNotice);
        }
        // While a sync is pending the journey sim is frozen; effects, notices and the server clock
        // estimate still advance below.
        if (!_journeySyncRequested)
        {
            // The journey counts as this client's own system.
            Session!.Sim.SplitClaimKey = OwnerKey;
            // The frame step is capped at MaximumBubbleFrameSeconds, so a long stall does not turn
            // into one huge step.
            Session.Sim.Tick(Math.Min(wallDt, MaximumBubbleFrameSeconds), double.PositiveInfinity);
        }
        FlushPendingEffects(Session!.World);
        FlushNotices(Session.World);
        _serverClockTime += ClockAdvance(wallDt);
        RefreshRemoteMotion();
        KeepAuthorityAlive(Session.World, now);
    }

    /// <summary>Sends the pilot's actions, axes, warp index and navigation for the journey.</summary>
    private void SendJourneyInput(double now, bool force = false)
    {
        // Builds a "journey_input" message from the input snapshot, throttle, actions, fuel
        // transfer, axes, warp index and encoded navigation. It returns early when nothing changed
        // since the last send, unless forced or half a second has passed.
        var session = Session!; var input = session.Sim.Input; var world = session.World; var snap = input.Snapshot();
        _journeyActions.Clear();
        bool instantToggle = snap.EngineToggle && snap.ThrottleAbsolute.HasValue;
        if (snap.ThrottleAbsolute.HasValue || snap.ThrottleDelta != 0)
            if (world.ById(world.ActiveVesselId) is { } vessel) _journeyActions.Add(new PilotAction(PilotActionKind.SetThrottle, null, null, Math.Clamp(snap.ThrottleAbsolute ?? vessel.State.Throttle + snap.ThrottleDelta, 0, 1)));
        // The collecting delegate is built once and reused on later calls.
        _collectJourneyAction ??= action => { _journeyActions.Add(action); return true; };
        SessionPilotInput.CaptureActions(snap, instantToggle, _collectJourneyAction);
        CaptureJourneyTransfer(world);
        var axes = (input.Rotation, input.RcsTranslateX, input.RcsTranslateY, input.RcsYaw, input.WheelDrive, input.RcsScreenRotation,
            input.JointRotation, session.Sim.TimeWarp.CommandedIndex);
        var navigation = PilotNavigationWireCodec.Encode(world.Navigation, world.SolarSystem);
        // Navigation counts as changed on the first send, or when its encoded bytes differ from
        // the last ones sent.
        bool navigationChanged = _journeyNavigationSent == null || !navigation.AsSpan().SequenceEqual(_journeyNavigationSent);
        // With no actions and unchanged navigation and axes, nothing is sent for up to 0.5 s after
        // the last send.
        if (!force && _journeyActions.Count == 0 && !navigationChanged && axes == _journeyAxesSent && now - _journeyInputSentAt < 0.5) return;
        var message = NetProtocol.Message("journey_input");
        message["clock"] = _journeyClock; message["seq"] = ++_journeyInputSequence;
        message["rot"] = axes.Rotation; message["rx"] = axes.RcsTranslateX; message["ry"] = axes.RcsTranslateY; message["ryaw"] = axes.RcsYaw;
        message["wd"] = axes.WheelDrive; message["srot"] = axes.RcsScreenRotation; message["jr"] = axes.JointRotation; message["idx"] = axes.Item8;
        if (_journeyActions.Count > 0)
        {
            var actions = new JsonArray();
            foreach (var action in _journeyActions)
            {
                var entry = new JsonObject { ["k"] = (int)action.Kind };
                // Null ids and zero values are left out of each action entry to keep it short.
                if (action.TargetId != null) entry["t"] = action.TargetId; if (action.SubjectId != null) entry["s"] = action.SubjectId;
                if (action.Value != 0) entry["v"] = action.Value; actions.Add(entry);
            }
            message["a"] = actions;
        }
        if (navigationChanged)
        {
            message["nav"] = Convert.ToBase64String(navigation);
            _journeyNavigationSent = navigation;
            // The navigation's sequence is kept so ReapplyPendingJourneyNavigation can compare it
            // with the server's acknowledgement.
            _journeyNavigationSequence = _journeyInputSequence;
        }
        _link.Send(message.ToJsonString());
        _journeyAxesSent = axes;
        _journeyInputSentAt = now;
    }

    /// <summary>
    /// Turns the active vessel's fuel transfer into a start or stop action, but only when it
    /// differs from the last one sent.
    /// </summary>
    private void CaptureJourneyTransfer(WorldState world)
    {
        var transfer = world.FuelTransfer;
        (string Source, string Destination, TransferResource Kind)? current =
            transfer is { HasDest: true, Completed: false, SourceTankInstanceId: { } source, DestTankInstanceId: { } destination }
            && transfer.VesselId == world.ActiveVesselId
                ? (source, destination, transfer.Kind)
                : null;
        if (current == _journeyTransferSent)
            return;
        _journeyActions.Add(current is { } value
            ? new PilotAction(PilotActionKind.StartTransfer, value.Source, value.Destination, (double)value.Kind)
            : new PilotAction(PilotActionKind.StopTransfer, null, null, 0));
        _journeyTransferSent = current;
    }

    /// <summary>
    /// Installs an arrived encounter world as the ordinary authoritative world once a journey
    /// destination is pending. Returns false, leaving everything unchanged, when the system differs
    /// from the expected one or a named active vessel is absent.
    /// </summary>
    private bool InstallJourneyDestination(EncounterSimulator encounter, ulong structureRevision)
    {
        if (_journeyDestination is not { } request || Session is null || _template is null || structureRevision == 0)
            return false;
        var frame = encounter.State;
        if (frame.Galaxy.CurrentSystemId != NetProtocol.Str(request.Envelope, "system")) return false;
        var activeId = NetProtocol.OptStr(request.Envelope, "active");
        if (activeId != null && frame.ById(activeId) == null) return false;
        // Active vessel choice: the named one first. Otherwise an empty id when there are no
        // vessels, or else a fallback when the current id is not found: own controllable craft,
        // then the policy's preferred vessel, then the first vessel.
        if (activeId != null) frame.ActiveVesselId = activeId;
        else if (frame.Vessels.Count == 0) frame.ActiveVesselId = "";
        else if (frame.ById(frame.ActiveVesselId) == null)
            frame.ActiveVesselId = (OwnControllableVessel(frame) ?? VesselKindPolicy.PreferredActiveFallback(frame.Vessels)
                ?? frame.Vessels[0]).Id;
        // The savegame template is built from the frame before installation and only stored inside
        // the callback.
        var template = SavegameAdapter.ToSavegame(frame, frame.Vessels.Select(vessel => new SaveVesselSource(frame, vessel, frame.SimTime)).ToArray(),
            frame.RopePairs, _template.Name, _template.StartBodyId, _template.LaunchBlueprint, _template.StartStructureId, false, true);
        Session.InstallAdmittedEnvironment(frame, false, frame.SpawnIds, () =>
        {
            ClearJourney();
            if (_checkpointWelcome != null && !_routeMigration)
                ResetAuthoritySession(_checkpointWelcome);
            _journeyDestination = null;
            _template = template;
            _authorityEncounter = encounter;
            InstallLockRules(encounter.State, encounter);
            _authorityStructureRevision = structureRevision;
            _authorityMotionSequences.Clear();
            _authorityVesselDomains.Clear();
            _authorityStates.Reset();
            _localPresentation.Reset();
            _groupReplication.Reset();
            _groupReplication.Unbind();
            _authorityInput?.Commands.Revoke();
            _authorityInput = null;
            _authorityVessel = null;
            _remote.Clear();
            _departedMotions.Clear();
            _presentedLastFrame.Clear();
            ClearHeldMotion();
            ForgetAwaitedArt();
            _bubbleEntryIds.Clear();
            _bubbleSpawnPrefix = null;
            _bubbleClock = 0;
            _serverSpawnIds = null;
            _bubbleHulls.Clear();
            _bubbleReportedAt.Clear();
            _bubbleArtSent.Clear();
            _bubbleFx.Clear();
            // The server domain comes from the checkpoint address, and the server clock restarts
            // at the new world's time.
            _serverDomainId = _checkpointAddress.Domain;
            _serverClockTime = Session.World.SimTime;
            // The group floor trails the world time by GroupFloorToleranceSeconds.
            _groupFloorTime = Session.World.SimTime - GroupFloorToleranceSeconds;
            SyncState = SyncPhase.InSync;
            foreach (var craft in Session.World.Vessels)
            {
                // Leases are rebuilt from the vessels: a lease owner is recorded, and a vessel
                // without one drops any old entry.
                if (craft.LeaseOwnerId == null) _leases.Remove(craft.Id);
                else _leases[craft.Id] = craft.LeaseOwnerId;
            }
            foreach (var craft in Session.World.Vessels) MarkOwnership(craft);
            // The active vessel is set again after installation: the named one, or else own
            // controllable craft, or else none.
            if (activeId != null) Session.World.ActiveVesselId = activeId;
            else Session.World.ActiveVesselId = OwnControllableVessel(Session.World)?.Id ?? "";
            Session.ApplySpectateAcrossSystems(NetProtocol.OptStr(request.Envelope, "spectating"));
            if (SessionHost.ReadAuthorityCounter(request.Envelope, "focus", out var focus)) _authorityFocusRevision = focus;
            Session.SafeZones.Restore(Session.World, _environmentRefresh?.SafeZones
                ?? request.Envelope["safeZones"] as JsonObject);
            _authorityReportedActive = null;
            _lastAuthorityActivitySent = double.NegativeInfinity;
            _clockSlew = 0;
            _holdingForSkip = false;
        }, false);
        return true;
    }

    private void ClearJourney()
    {
        // Drops the interstellar authority flag first, then zeroes every journey field, so
        // IsJourney-style checks see a plain world afterwards.
        if (Session != null) Session.World.PrivateInterstellarAuthority = false;
        _journeySourceWorld = null; _journeySourceSim = null; _journeyClock = 0; _journeyShape = 0;
        _journeyRider = _journeyWatching = false; _journeyOwnerName = null; _journeyAwaitingClock = 0;
        _journeyRequested = _journeyRequestSent = false;
        _journeySyncRequested = _journeySuspendRequested = false;
        _journeyNavigationSent = null; _journeyTransferSent = null; _pendingJourneyTarget = null;
    }
}
