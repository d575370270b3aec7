using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using GarleZa.Core;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

public sealed partial class SessionClient
{
    /// <summary>
    /// Carries a craft's drawn pose, captured before the pump, onto the state the pump left. It
    /// bails out when the world object was swapped, the craft is gone or has no blueprint, or its
    /// primary body changed, because the captured pose no longer describes the same frame.
    /// </summary>
    private void ReportRedrawnCraft(WorldState world, DrawnCraft before)
    {
        if (!ReferenceEquals(before.World, world)
            || world.ById(before.Vessel.Id) is not { } after
            || after.Blueprint is not { } shape
            || after.PrimaryBody.Id != before.BodyId)
        {
            return;
        }
        // The zero shift is kept only on the path where the shape object is unchanged. The pose is
        // then carried with no origin offset.
        var shift = default(VesselOriginShift.FrameShift);
        // When this client adopted the server's baseline for the craft it is flying (an admitted
        // group, or post-rewind re-authority), ResetAfterRewind has already dropped that
        // craft's cached drawn shape. The zone has not changed a single block — rebasing its
        // origin only happens when the old zone cannot cover the server world state being carried forward —
        // so the offset is that rebasing, applied to the world state, and reported as the
        // correction it actually is.
        if (!ReferenceEquals(after, before.Vessel) && !ReferenceEquals(shape, before.Shape))
        {
            // With no anchor on the captured craft there is no offset to measure. Returning here
            // leaves the server's pose untouched rather than guessing one.
            if (VesselOriginShift.Capture(before.Vessel, shape) is not { } anchor)
            {
                return;
            }

            shift = VesselOriginShift.After(after, anchor);
        }
        // An encounter baseline herds an authored craft's seats and cannon breeches with its edited
        // blocks, moving them exactly as a rebuild does — but the craft kept its settled shape, so
        // its shown world state is still the prediction and keeps its mass offset, like a rebuild's without a zone change. Only its
        // cost-zone coordinates (seat spaces, breech mounts) moved, and sit on the new zone by the same offset.
        else if (!ReferenceEquals(shape, before.Shape) || !_localPresentation.AwaitsShape(after))
        {
            return;
        }

        // The pose is extrapolated linearly from the capture moment. For example, a captured angle
        // of 0.5 rad, an angular velocity of 0.2 rad/s and 0.5 s elapsed give a drawn angle of 0.6
        // rad.
        var elapsed = world.SimTime - before.Time;
        var drawnAngle = before.Angle + before.AngularVelocity * elapsed;
        // The origin offset depends on the drawn angle, so it is evaluated at the extrapolated
        // angle rather than the captured one.
        var drawnOrigin = shift.OriginAt(drawnAngle);
        if (_localPresentation.Presents(after.Id))
        {
            // Only a craft this client presents is overwritten. Velocities are held at the
            // captured values, so the carried state continues the motion that was being drawn.
            after.State.PrecisePosition = before.Position + (before.Velocity * elapsed + drawnOrigin);
            after.State.Angle = Angles.WrapPi(drawnAngle + shift.Angle);
            after.State.Velocity = before.Velocity;
            after.State.AngularVelocity = before.AngularVelocity;
        }

        // With no offset and no rotation nothing visibly moved. No event is raised and nothing is
        // carried.
        if (drawnOrigin.LengthSquared == 0 && shift.Angle == 0)
        {
            return;
        }

        world.SimEvents.Add(new DrawnShapeChangedEvent
        {
            VesselId = after.Id,
            OriginShift = drawnOrigin,
        });
        // This runs after the event, and only for a nonzero shift, so the presentation moves by
        // exactly the offset that was reported.
        _localPresentation.CarryShown(after.Id, shift);
    }
    private void ReturnFromSpectateAfterRejoin(GameSession session, string? returnVesselId)
    {
        // A stored return slot is reused only when it is still this player's controllable craft.
        // Otherwise focus stays where the rejoin left it.
        var w = session.World;
        // Only a slot that still holds the player's own authored craft is usable: anything else
        // may have been destroyed or replaced while the link was down.
        if (returnVesselId != null
            && w.ById(returnVesselId) is { } kept
            && IsMine(kept.Id)
            && VesselKindPolicy.IsControllable(kept))
        {
            FocusBySession(w, kept.Id);
        }

        var focused = w.ById(w.ActiveVesselId);
        NotifyLocal(focused is { Remote: false } mine && !mine.Remote
            ? Loc.T("Reconnected. You stopped watching and are back on your craft.")
            : Loc.T("Reconnected. You stopped watching."));
    }
    /// <summary>Shown to the pilot when input arrives while the link to the server is down: the game is
    /// frozen, and stepping it would predict effects the server never sees, then visibly undo them.</summary>
    public static string ActionNotSentReconnecting =>
        Loc.T("Not sent: reconnecting to the server. Try again once you are back.");

    internal static string RefusedPilotActionNotice =>
        Loc.T("That action could not be sent to the server, so nothing happened.");

    internal static string RefusedLongIdNotice =>
        Loc.T("That action could not be sent to the server, so nothing happened: the part's id is too long.");

    /// <summary>Tell the player their input was NOT done: the command is dropped rather than leaving
    /// this client's prediction and the crew's view disagreeing. The id lengths ride in the log line
    /// because the one-line notice box would cut them off.</summary>
    private void RefusedPilotAction(PilotAction action)
    {
        // Sizes are UTF-8 byte counts, not character counts. A null id counts as 0 bytes.
        var kindBytes = action.TargetId is null ? 0 : Encoding.UTF8.GetByteCount(action.TargetId);
        var valueBytes = action.SubjectId is null ? 0 : Encoding.UTF8.GetByteCount(action.SubjectId);
        Log?.Invoke(FormattableString.Invariant(
            $"Dropped a {action.Kind} action the server would refuse (ids of {kindBytes} and {valueBytes} bytes, value {action.Value})"));
        // If either id exceeds 256 bytes, the long-id notice is shown. For example, a 300-byte
        // target id with a null subject gives the long-id notice.
        NotifyLocal(Math.Max(kindBytes, valueBytes) > 256
            ? RefusedLongIdNotice
            : RefusedPilotActionNotice);
    }
    private void RefuseActionsWhileReconnecting(GameSession session)
    {
        var input = session.Sim.Input;
        // With no pending edge there is nothing to refuse, and no notice is raised.
        if (!input.HasPhysicalControlEdge && !input.HasWorldEdge && !input.HasBookkeepingEdge)
        {
            return;
        }

        // Throttle values remain client-local in this protocol version and still drive the visible/pilot
        // throttle. Do not discard them during an outage; clear only edges authored by buttons or keys.
        var throttle = input.ThrottleDelta;
        // The throttle values are read before ClearEdges and written back after it, so they
        // survive the clear while every button and key edge is dropped.
        var absolute = input.ThrottleAbsolute;
        input.ClearEdges();
        input.ThrottleDelta = throttle;
        input.ThrottleAbsolute = absolute;
        var now = RealTime();
        // Edges are still cleared every frame, but the notice repeats at most once per 2 seconds
        // of real time.
        if (now - _lastReconnectingNotice < 2)
        {
            return;
        }

        _lastReconnectingNotice = now;
        session.World.SimEvents.Add(new SessionNoticeEvent { Text = ActionNotSentReconnecting });
    }

    internal void TickAuthority(double wallDt)
    {
        // The flag covers the whole frame and is cleared in finally, so an exception in the frame
        // cannot leave it set.
        _inAuthorityTick = true;
        try
        {
            TickAuthorityFrame(wallDt);
        }
        finally
        {
            // The flush runs even when the frame threw, so bytes buffered before the throw are not
            // held back.
            _inAuthorityTick = false;
            // Bytes buffered by anything above ride one datagram now, instead of by their own almost-empty
            // one when whatever got there first happens onto a tick's end.
            _link.FlushDue(RealTime());
        }
    }

    private void TickAuthorityFrame(double wallDt)
    {
        // NaN, infinite or negative elapsed time is rejected before anything is captured or
        // pumped.
        if (!double.IsFinite(wallDt) || wallDt < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(wallDt));
        }

        TickProbe?.Invoke();
        CaptureDrawnCrafts();
        // While a reconciliation lets the session stop itself between boundaries, allowance the frame did not
        // spend rolls into the next tick — how 15 fps still accounts for 60 per second.
        _frameClockDue = State == Phase.Joined ? _usualFrame.Excess(Math.Min(wallDt, 5.0)) : 0;
        // Stamped alongside the advance, so the clock follows the advance while still answering a ping taken
        // as the pump began from passed — from its raw reading it would step backwards across the
        // reconciliation.
        if (State == Phase.Joined)
        {
            // These values are only meaningful inside Pump. The finally below resets them to NaN
            // so a reading outside a pump can be told apart.
            _pumpStartedAt = RealTime();
            _pumpStartOffset = _clockOffset;
        }

        try
        {
            // First of every frame — ahead of both alternatives below, so an outage ends the frame it clears.
            Pump();
        }
        finally
        {
            // The clock allowance is zeroed whether or not Pump threw, so unspent allowance never
            // leaks into code after the pump.
            _frameClockDue = 0;
            _pumpStartedAt = double.NaN;
            _pumpStartOffset = double.NaN;
        }
        // This is checked after Pump, so it sees the phase Pump left. A link restored during this
        // pump skips the refusal.
        if (Session is not null && State == Phase.Reconnecting)
        {
            RefuseActionsWhileReconnecting(Session);
        }
        // Sim advance belongs to the session; transport phase is the connection's concern.
        if (Session is null || State != Phase.Joined) { return; }
        var world = Session.World;
        ConsiderJourneyDeparture();
        GrabberResolver.ReleaseDanglingDisplayHolds(world);

        // Decay leads in their own units (the drain is a per-event count), and do it BEFORE either the
        // reconciliation's early return or the simulation below, so neither skips — a drain left to
        // ride inside ConsumeAppliedInput would stall exactly while the two estimates disagree.
        _inputLead.Advance(wallDt);

        // Reconciliation wins over everything: while the clocks disagree, this client keeps seeing the
        // server's world and nothing else moves.
        if (OutOfSync)
        {
            // While out of sync, the bubble still ticks but events are neither cleared nor
            // flushed, input is neither sent nor pinged, and the local presentation is not ticked.
            TickBubble(wallDt);
            return;
        }

        world.ClearEvents();
        FlushPendingEffects(world);
        FlushNotices(world);
        SendBubbleRequestWhenSettled();
        // A pending orbit-tap warp target is only acted on while not synced. A warp refusal or a
        // program warp hold drops the target and tells the pilot; otherwise the client leaves
        // sync.
        if (world.OrbitTapWarpTargetEvalTime is not null && SyncState == default)
        {
            var refusal = WarpRefusal()
                ?? (ProgramWarpHold.On(world.ActiveVessel) ? ProgramWarpHold.Notice : null);
            if (refusal is not null) { DropOrbitTapWarpTarget(); NotifyLocal(refusal); } else LeaveSync();
        }
        // The step used for canopy presentation is capped at 0.25 s. A 1 s hitch is presented as
        // 0.25 s.
        var dt = Math.Min(wallDt, 0.25);
        var clockAdvance = ClockAdvance(wallDt);
        // A ride advances the authority clock — the server's time these worlds are singing in — and follows
        // it; between reports it rides its host's drawn clock by extrapolation. Simulating craft or
        // propagating bodies here would step the clock itself and teach this client to predict times the
        // server's world has never reached; pausing has kept this branch from executing, and nothing that
        // bumps SimTime below ran.
        if (_riding) { _serverClockTime += clockAdvance; }
        else { world.SimTime += clockAdvance; }
        // This consumes the poses captured before this frame's pump. The list is cleared after use
        // so a later frame never replays them.
        foreach (var drawn in _drawnCraftsBeforePump)
        {
            ReportRedrawnCraft(world, drawn);
        }

        _drawnCraftsBeforePump.Clear();
        RefreshRemoteMotion(deferRidden: true);
        FollowRiddenClock();
        DrawRiddenCrafts();
        PresentRemoteCanopies(world, dt);

        Session.SafeZones.Refresh(world);
        // The board and grab scans run only with at least one craft present. Each is fed its
        // previous result, as the change report described above.
        if (world.Vessels.Count > 0)
        {
            var vessel = world.ActiveVessel;
            // Every authority runs this the same way against its own state; the ledger in which an
            // attempt was handed over still decides which one counts. The change report lets an idle
            // pilot stand still instead of scanning every tick.
            var (board, boardBlock) = EvaResolver.FindBoardCandidate(
                world, vessel, world.EvaBoardCandidate, world.EvaBoardBlocked);
            world.EvaBoardCandidate = board;
            world.EvaBoardBlocked = boardBlock;
            world.RockGrabCandidate = RockResolver.FindGrabCandidate(
                world, vessel, world.RockGrabCandidate);
        }
        var now = RealTime();
        // Input is reported at most 60 times a second. Edges go out at once, because a click must not
        // wait for the turn.
        const double reportPeriod = 1.0 / 60.0;
        // Between report periods only the presentation ticks. At 144 fps roughly 60 of every 144
        // frames send input. A pending edge skips the wait.
        if (now - _lastAuthorityInputSent < reportPeriod && !Session.Sim.Input.HasPendingEdge)
        {
            TickLocalPresentation(wallDt);
            return;
        }

        _lastAuthorityInputSent = now;
        _lastAuthorityInputTick = AuthorityInputTick(now);
        // Activity goes out whenever the active craft, builder state or focus revision changed,
        // and otherwise at least every 0.25 s.
        if (_authorityReportedActive != world.ActiveVesselId
            || _authorityReportedBuilding != Session.InBuilder
            || _authorityReportedFocus != _authorityFocusRevision
            || now - _lastAuthorityActivitySent >= 0.25)
        {
            // This can revoke the input binding when the active craft or builder state changed. It
            // therefore runs before the branch below reads the binding.
            SendAuthorityActivity();
        }

        // A rider of a craft that is travelling on its own clock keeps presenting that craft with
        // local propagation — warp out of sync raises their SOI, the craft leaves their rails, and no
        // comparison ever brings it back. Their input window sits in the host's time, the simulation
        // refuses out-of-window edges, and the host already refuses their input while they ride.
        if (!Session.InBuilder
            && world.HasActiveVessel
            && RidesCraftOutOfSync(world.ActiveVessel))
        {
            RefuseRiderActions(world.ActiveVessel);
        }
        else if (!Session.InBuilder
            && _authorityInput is { } input
            && _authorityVessel == world.ActiveVesselId
            && (IsMine(_authorityVessel)
                || Session.RidesAboard(world.ActiveVessel)
                || _localPresentation.PilotMovedTo(_localPresentation.PilotVesselId))
            && !input.Inputs.Progress.Revoked)
        {
            // Slack is folded in before the capture, so the tick chosen next already uses the
            // updated margin.
            ObserveArrivalSlack(input, now);
            var tick = AuthorityInputTick(now);
            input.Capture(tick, Session.Sim.Input, world.Navigation);
            FuelTransferResolver.Revalidate(world);
            input.CaptureTransfer(world.ActiveVesselId, world.FuelTransfer, world.BackgroundFuelTransfers);
            // The same buffer is reused for the input and for each command, so each send happens
            // before the next write into it.
            var length = input.Inputs.WriteRecent(_authorityPacket);
            var packetSession = _packetSession;
            // Any result other than Sent falls back to the link, so input is never dropped just
            // because the packet route refused it.
            var sentOverPackets = packetSession is not null &&
                packetSession.TrySendGame(PacketLane.Motion, _authorityPacket.AsSpan(0, length)) ==
                    PacketSendResult.Sent;
            if (sentOverPackets)
            {
                if (_packetRouteNative) RtcInputPacketsSent++; else PacketInputPacketsSent++;
            }
            else SessionHost.SendAuthorityPacket(_link, "pilot_input", _authorityPacket.AsSpan(0, length));
            // At most four commands go out per pump. The rest stay queued for later frames.
            const int maximumCommandsPerPump = 4;
            for (var sent = 0;
                sent < maximumCommandsPerPump && input.Commands.TryWriteNext(now, _authorityPacket, out var commandStamp, out length);
                sent++)
            {
                var groupSession = _packetSession;
                // A command the packet route did not take goes over the link, and so does every command
                // on a native route.
                var sendOverLink = groupSession is null
                    || groupSession.TrySendGame(PacketLane.Control, _authorityPacket.AsSpan(0, length)) != PacketSendResult.Sent;
                // On a native route a command goes over the link even when the packet route took
                // it.
                if (sendOverLink || _packetRouteNative) SessionHost.SendAuthorityPacket(_link, "pilot_command", _authorityPacket.AsSpan(0, length));
                // The command is marked sent with this frame's real time whichever path carried
                // it.
                input.Commands.MarkSent(commandStamp, now);
            }
        }
        // Only while actually flying. Dropping held input while browsing a cached world would both
        // freeze throttle for a pilot that never left and clobber their own held-key state — the hold
        // rebuilds from the keyboard each frame, but a synthetic control between rebuilds would not.
        else if (Session.InBuilder
            || world.Vessels.Count == 0
            || (Session.IsRemotelyControlled(world.ActiveVessel) && !Session.RidesAboard(world.ActiveVessel)))
        {
            // Edges are cleared only when not flying this craft: in the builder, with no craft, or
            // on a remotely controlled craft this player does not ride. Held input is left alone.
            Session.Sim.Input.ClearEdges();
        }
        // A missing group digest is requested at most when the replication hands one out.
        if (_groupReplication.TryTakeMissing(now, out var missingDigest))
        {
            var missing = NetProtocol.Message("group_content_missing");
            missing["digest"] = missingDigest;
            SendAuthorityMessage(missing, PacketLane.Control);
        }

        // A second is plenty to notice our authority address changed or our link is slow.
        if (now - _lastPingSent >= 1.0)
        {
            _lastPingSent = now;
            var ping = NetProtocol.Message("ping");
            ping["ping"] = now;
            // Join timing rides only the first ping after it is set.
            if (_pendingJoinTiming is not null)
            {
                // Sent once: the pending timing is cleared as soon as a ping carries it.
                ping["timing"] = _pendingJoinTiming;
                _pendingJoinTiming = null;
            }
            SendPing(ping);
        }
        TickLocalPresentation(wallDt);
    }
    private bool RidesCraftOutOfSync(Vessel active)
    {
        // False during reconciliation and while riding a journey. It is true only for a remote
        // craft this player rides whose domain differs from the server's.
        return !OutOfSync && !IsRidingJourney && Session is not null
            && active.Remote && Session.RidesAboard(active)
            && DomainOf(active) != _serverDomainId;
    }

    private void RefuseRiderActions(Vessel active)
    {
        var game = Session!;
        var input = game.Sim.Input;
        // The notice is only raised when an EVA exit was requested. All edges are cleared
        // regardless.
        if (input.EvaExitPartInstanceId is not null)
        {
            NotifyLocal(RiderOutOfSyncEvaNotice(game.PlayerNameOf(active)));
        }

        input.ClearEdges();
    }

    internal static string RiderOutOfSyncEvaNotice(string? pilot)
        => pilot is null
            ? Loc.T("Your pilot is warping out of sync. You can step out once they SYNC.")
            : Loc.F("{0} is warping out of sync. You can step out once they SYNC.", pilot);

    /// <summary>The input lead before any measurement: one 30 Hz report period plus the measured
    /// jitter tail.</summary>
    private double DefaultInputMarginSeconds => 1.0 / 30.0 + RttJitterSeconds;

    /// <summary>The measured input-lead control loop (see <see cref="InputLeadController"/>); exposed for tests.</summary>
    internal InputLeadController DebugInputLead => _inputLead;
    /// <summary>The lead this client is actually using: the settled budget, widened only as far as the
    /// measured jitter tail needs.</summary>
    internal double DebugInputMarginSeconds => InputMarginSeconds;
    /// <summary>
    /// Without adaptive lead the margin is the fixed default: one 30 Hz period plus the jitter
    /// tail.
    /// </summary>
    private double InputMarginSeconds
        => AdaptiveInputLead ? _inputLead.Margin(DefaultInputMarginSeconds) : DefaultInputMarginSeconds;

    /// <summary>Fold a received pilot input's measured slack into the lead control loop. A change of sender
    /// discards the old history: <see cref="SessionPilotInput.Inputs"/>' progress counter is per sender,
    /// and reconciling the counters would silently drop exactly one sender's evidence.</summary>
    private void ObserveArrivalSlack(SessionPilotInput sender, double now)
    {
        // A new sender object resets the report count to zero, so its first report is always
        // folded.
        if (!ReferenceEquals(sender, _inputLeadSource))
        {
            _inputLeadSource = sender;
            _inputLeadReports = 0;
        }

        // An unchanged report count means no new sample. Each report is folded exactly once.
        if (sender.Inputs.ArrivalSlackReports == _inputLeadReports)
        {
            return;
        }

        _inputLeadReports = sender.Inputs.ArrivalSlackReports;
        _inputLead.Observe(
            sender.Inputs.ArrivalSlackSeconds, now, RttSeconds, DefaultInputMarginSeconds);
    }

    /// <summary>Ahead of a drawn moment by everything that separates this client's predicting it from the
    /// authority doing so: the round trip in full (its own half carried the order out, the other the
    /// reply) plus the input lead.</summary>
    private double PresentationLeadSeconds => LeadRttSeconds + InputMarginSeconds;

    /// <summary>Folds an authority-clock sample onto the single estimated clock (see <see cref="AuthorityTickClock"/>).</summary>
    private void HearAuthorityTick(ulong tick, double now)
    {
        _authorityClock.Hear(tick, now);
        _authorityTick = tick;
    }

    /// <summary>
    /// The tick sent with input leads the estimated authority clock by the same amount as the
    /// presentation lead: the round-trip lead plus the input margin.
    /// </summary>
    private ulong AuthorityInputTick(double now) => _authorityClock.TickAhead(now, LeadRttSeconds + InputMarginSeconds);

    private bool FlownCraftLeftTheServerClock()
    {
        if (_authorityVessel is { } id && Session?.World.ById(id) is { Remote: true } flown
            && DomainOf(flown) != _serverDomainId) { return true; }
        return false;
    }
    /// <summary>
    /// True when there is no flown craft id or the craft is unknown. False for a craft the host
    /// froze or a guest copy.
    /// </summary>
    private bool PredictsFlownCraft() =>
        Session?.World.ById(_authorityVessel ?? "") is not { } flown
        || (!flown.FrozenByHost && flown.Kind != VesselKind.GuestCopy);

    private void TakeAdmittedGroup()
    {
        // An admitted group is taken at most once. States older than the group floor time are
        // discarded.
        if (!_groupReplication.TryTakeAdmitted(out var state, out var progress)) { return; }
        if (state is null || Session is null || PeerId is null || _authorityVessel is null) { return; }
        if (state.Encounter.State.SimTime < _groupFloorTime) { return; }
        // A pilot cut off from input cannot have predicted its path past the cut: carrying it into their world
        // would compress the seconds they spent disconnected into whatever measured late, ahead of the
        // reconciliation fold. The pilots around them can take the state — it is where the craft actually was.
        if (Session.InBuilder || !PredictsAtThisRate() || _localPresentation.Suspended
            || Session.World.ById(_authorityVessel)?.FrozenByHost == true || !PredictsFlownCraft())
        {
            // While not predicting, only this pilot's own automation is taken from the group, and
            // only when the snapshot shows this pilot holding control of the flown craft.
            foreach (var snapshot in state.Encounter.Pilots)
            {
                if (snapshot.Id == PeerId && snapshot.VesselId == _authorityVessel && snapshot.HasControl)
                {
                    PresentOwnAutomation(_authorityVessel, snapshot.Automation);
                }
            }

            return;
        }

        // Both values only ever rise, so a late group cannot move the baseline backwards.
        _authorityStateTick = System.Math.Max(_authorityStateTick, state.Encounter.Tick);
        _authorityStateCompletedCommand = Math.Max(_authorityStateCompletedCommand, progress.CompletedCommand);
        _localPresentation.ObserveBaseline(
            Session, PeerId, _authorityVessel, state.Encounter, progress);
    }

    /// <summary>Carries this client's own craft forward from the last server state to the drawn moment.
    /// Input never edits the world it stands on — the edited world reaches minds only as the server's
    /// reconciled states — so the drawn correction is never pushed into that world: it lives in a
    /// presentation slot, plays over onto the new state, and spends that state's own correction first.</summary>
    private void TickLocalPresentation(double wallDt)
    {
        TakeAdmittedGroup();
        if (Session is null || State != Phase.Joined || Session.InBuilder || !PredictsAtThisRate()
            || _localPresentation.Suspended
            || (_authorityVessel is not null && !PredictsFlownCraft()) || FlownCraftLeftTheServerClock())
        {
            // Leaving prediction resets the presentation and still plays back released craft and
            // carries departed focus, as the predicting path does.
            _localPresentation.Reset();
            PlayBackReleased();
            CarryDepartedFocus();
            return;
        }

        _localPresentation.RoundTripSeconds = RttSeconds;
        _localPresentation.Tick(
            Session,
            PeerId,
            _authorityVessel,
            Session.Sim.Input,
            _authorityInput?.Inputs.LastFrame,
            Math.Max(_authorityTick, _authorityStateTick),
            wallDt,
            Session.Sim.TimeWarp.EffectiveRate);
        if (_authorityVessel is not null
            && _localPresentation.TryPredictedAutomation(_authorityVessel, out var automation))
        {
            PresentOwnAutomation(_authorityVessel, automation);
        }

        PlayBackReleased();
        CarryDepartedFocus();
    }

    private void HandleProgramLog(System.Text.Json.Nodes.JsonObject message)
    {
        var vesselId = NetProtocol.Str(message, "vessel");
        var log = NetProtocol.ReadProgramLog(message);

        // Stored whether or not a runner is shown right now: the watcher may already have focused their craft,
        // and the runner arrives with the next world state — the whole point is that it shows the current run.
        if (log is null) { return; }
        // A null log returns before anything is stored. A non-null one replaces the stored log
        // even for a craft not currently shown.
        _hostProgramLogVessel = vesselId;
        _hostProgramLog = log;
        if (_shownAutomation is FlightProgramRunner shown && shown.VesselId == vesselId)
        {
            shown.MergeLog(log);
        }
    }

    /// <summary>Show an authority-fed automation as this client's own. Nothing on a remote craft is ever
    /// queried as in flight, and the runner mutates itself when observed — so the same object must not be
    /// presented both remotely and here, or its event count rewinds by whichever arrived last.</summary>
    private void PresentOwnAutomation(string vesselId, IFlightAutomation automation)
    {
        var vessel = Session?.World.ById(vesselId);
        // Own automation is never attached to a remote craft.
        if (vessel is null || vessel.Remote) { return; }
        if (!ReferenceEquals(automation, _shownAutomation))
        {
            // A state that left its run behind carries a browser for the run it leaves, and the handoff needs it.
            if (automation is FlightProgramRunner fresh
                && _shownAutomation is FlightProgramRunner previous && previous.SameFlightAs(fresh))
            { fresh.CarryLogFrom(previous); }
            // And when that browser was already opened out here: its log lines arrive by their own small
            // message, which can have landed while the craft was being watched — and the runner offered here
            // is then a fresh one without them.
            if (!ReferenceEquals(automation, _shownAutomation)
                && automation is FlightProgramRunner arriving
                && _hostProgramLog is not null && _hostProgramLogVessel == arriving.VesselId)
            { arriving.MergeLog(_hostProgramLog); }
        }
        // Arming follows the runner: armed only while it is neither paused nor completed.
        _shownAutomation = automation;
        vessel.Autopilot = automation;
        if (automation is FlightProgramRunner runner)
        {
            vessel.FlightProgram = runner.Program;
            vessel.FlightProgramArmed = !runner.Paused && !runner.Completed;
        }
    }

    /// <summary>Switch presentation slots for craft the server just released this client to
    /// propagate: the predicted slot goes back under the controller, and the slot the released craft had been
    /// presented in becomes its remote presentation line. Nothing is blended and nothing is removed — the
    /// next fold reconciles the released craft as it would any other, against the local propagation it drew by.</summary>
    private void PlayBackReleased()
    {
        if (Session is null) { return; }
        var world = Session.World;
        var rate = Session.Sim.TimeWarp.EffectiveRate;
        for (var i = 0; i < world.Vessels.Count; i++)
        {
            var vessel = world.Vessels[i];
            if (!_remote.TryGetValue(vessel.Id, out var motion)) { continue; }
            // Presentation can move faster than the drawn moment: a rate that just fell while this client was
            // propagating leaves that moment's angle ahead of where the craft actually was. Left alone, the
            // orientation function would spin backwards until the input history carried the craft through.
            if (_localPresentation.Presents(vessel.Id))
            {
                // A presented craft hands its shown pose to its remote motion every frame, so the
                // switch back has no jump.
                motion.AdoptShown(vessel, OwnerNow(vessel));
            }
            else if (_presentedLastFrame.Contains(vessel.Id))
            {
                // Main-world craft arrive from the main clock: restamped onto this client's clock
                // they would flicker until each fold re-aligned, and at this client's slower rate
                // they would sit through the host's main-world surface interaction. Remote system
                // clocks are used as reported, because that one clock keeps being extrapolated to
                // judge its own timed step.
                if (DomainOf(vessel) == _serverDomainId)
                {
                    motion.Apply(vessel, ServerClockNow, ServerClockNow, 1, _resolveAnchor,
                        world, PresentationLeadSeconds);
                }
                else
                {
                    motion.ApplyOwnerClock(
                        vessel,
                        0,
                        ReportedRate(DomainOf(vessel), out var domainClock),
                        double.NaN,
                        false,
                        domainClock);
                }
            }
        }

        // The presented set is rebuilt after handling, so next frame's pass can spot craft that
        // stopped being presented.
        _presentedLastFrame.Clear();
        for (var i = 0; i < world.Vessels.Count; i++)
        {
            if (_localPresentation.Presents(world.Vessels[i].Id)) { _presentedLastFrame.Add(world.Vessels[i].Id); }
        }
    }

    private bool PredictsAtThisRate() => Session is not null && !OutOfSync;

    private void SendAuthorityActivity()
    {
        if (Session is null || State != SessionClient.Phase.Joined) { return; }
        // The check runs before the increment. At the ulong maximum the send throws instead of
        // wrapping the sequence to 0.
        if (_authorityActivitySequence == unchecked((ulong)-1))
        {
            throw new InvalidOperationException("Pilot activity sequence exhausted.");
        }

        var world = Session.World;
        // A change of active craft or builder state revokes the binding. The context sequence is
        // set to the number this message is about to carry.
        if (_authorityReportedActive != world.ActiveVesselId || _authorityReportedBuilding != Session.InBuilder)
        {
            _authorityInput?.Commands.Revoke();
            _authorityInput = null;
            _authorityVessel = null;
            _authorityContextSequence = _authorityActivitySequence + 1;
        }
        var message = NetProtocol.Message("warp");
        message["active"] = world.ActiveVesselId;
        if (Session.IsSpectating && !Session.SpectatingAcrossSystems
            && Session.SpectateReturnVesselId is { } watchHome && watchHome != world.ActiveVesselId)
        {
            // Watched in place: the viewer's own slot stays free, and this tells those
            // drawing them where the view will land. Cross-system views name no slot here —
            // the drawn system is foreign, and its home slot is the viewer's guest stand-in.
            message["watchHome"] = watchHome;
        }
        if (Session.IsSpectating && !Session.SpectatingAcrossSystems)
        {
            message["watching"] = true;
        }
        message["building"] = Session.InBuilder;
        message["focus"] = _authorityFocusRevision;
        // With no binding an empty array is sent rather than an address.
        message["bound"] = _authorityInput is null ? new JsonArray() : AddressNode(_authorityInput.Inputs.Address);
        message["activity"] = ++_authorityActivitySequence;
        message["now"] = ServerClockNow;
        SendAuthorityMessage(message);
        _authorityReportedActive = world.ActiveVesselId;
        _authorityReportedBuilding = Session.InBuilder;
        _authorityReportedFocus = _authorityFocusRevision;
        _lastAuthorityActivitySent = RealTime();
    }

    /// <summary>Clock exchanges taken over the unrestricted route (tests; a native RTC client takes
    /// all of them there).</summary>
    internal long ClockExchangesOnRoute { get; private set; }

    /// <summary>A ping gets an immediate reply, so the one-way-delay estimate's floor is the jitter buffer's
    /// sleep granularity, not a horizon: the TCP round this also rode cost the same two transits plus
    /// coding work, with head-of-line blocking added on top.
    ///
    /// The one exception is the liveness ping: it completes no clock exchange, so on the route it is
    /// sent only as often as the age tick that rescues a stalled exchange needs — its reliable sends
    /// would otherwise overtake the exchanges' unreliable ones once a second, and a congested join
    /// would time out on every one inside the budget.</summary>
    private bool ClockExchangeOnRoute => _packetRouteNative && (_packetSession?.CanPlay ?? false);

    private void SendPing(JsonObject ping)
    {
        var now = RealTime();
        // Without route exchanges every ping goes over the link. With them, the link carries one
        // ping per 10 s and the rest go over the route.
        if (!ClockExchangeOnRoute || now - _lastLinkPingSent >= 10.0)
        {
            _lastLinkPingSent = now;
            _link.Send(ping.ToJsonString());
            return;
        }

        SendOnRoute(ping);
    }

    /// <summary>The reply answers the newest exchange, so the one-way delay it is subtracted from
    /// arrived <see cref="_link"/>-first while the reply crosses the route: their arrivals tell
    /// nothing about each other, and a two-plane estimate cuts the offset in half without a word.
    /// A routed request is answered on the route, whichever plane the route happens to ride — and
    /// only that exact lane, never over TCP: if the data plane can no longer be trusted, the missing
    /// reply times the exchange out, and a congested control link keeps the one reply path the new
    /// binding cannot supersede rather than trading its measured server waits for arrival-time slack.</summary>
    private void SendClockReply(JsonObject reply)
    {
        // Only a request that arrived on the route is answered there. Every other reply goes over
        // the link.
        if (_handlingRouted && ClockExchangeOnRoute)
        {
            SendOnRoute(reply);
            return;
        }

        _link.Send(reply.ToJsonString());
    }

    /// <summary>Sends a message over the restricted route's reliable exchange; over the unrestricted
    /// data plane this client may simply fall back TO the link, since nothing jumps the order there.</summary>
    private void SendOnRoute(JsonObject message)
    {
        // When the route will not queue the message, it goes over the link immediately and is not
        // counted as a route exchange.
        if (!_packetMessages.TryQueue(PacketLane.Control, message))
        {
            _link.Send(message.ToJsonString());
            return;
        }

        // Issued from inside Update, so sends the shared socket's own burst would refuse (its
        // halt time is the CALLER's); the same-instant rule keeps an over-spending caller bounded.
        _packetMessages.Pump(_packetSession);
        ClockExchangesOnRoute++;
    }
    /// <summary>A group send is best-effort while a trusted route is open: amplification state bounds the
    /// rate, and the next observation of the same state supersedes a skipped send. The TCP link is a fallback
    /// only after the route could not accept the datagram.</summary>
    private void SendAuthorityMessage(JsonObject message, PacketLane lane = PacketLane.Control)
    {
        // Without a playable route, or when queueing fails, the message goes over the link.
        if (_packetSession?.CanPlay == true && _packetMessages.TryQueue(lane, message)) { return; }
        _link.Send(message.ToJsonString());
    }

    /// <summary>The four numbers a pilot-input line travels as, in the decoding's order.</summary>
    internal static JsonArray AddressNode(PilotInputAddress address) => new()
    {
        (JsonNode)address.Domain,
        (JsonNode)address.Epoch,
        (JsonNode)address.Pilot,
        (JsonNode)address.Lease,
    };

    /// <summary>The address the new focus binds to with no cut — or null when it names none, names an
    /// unusable one, or no binding is standing for this client (first bind, already revoked, or a
    /// tampered address the server would refuse too).</summary>
    private static PilotInputAddress? KeptBinding(JsonObject message) => ReadAddress(message, "keep");

    /// <summary>Four finite non-negative integers in the decoding's order, or null when the line does not
    /// name one, or the transfer write path will not carry the value on this pathway: above a
    /// JavaScript-safe integer it would reach the decoder's double reading already altered, and above
    /// uint it would be clamped by the packed format anyway.</summary>
    internal static PilotInputAddress? ReadAddress(JsonObject message, string key)
    {
        // Exactly four entries are required. Any entry that is not a JSON value readable as ulong,
        // such as a negative number or a string, rejects the whole address.
        if (message[key] is not JsonArray fields || fields.Count != 4)
        {
            return null;
        }

        var values = new ulong[4];
        for (var i = 0; i < 4; i++)
        {
            if (fields[i] is not JsonValue value || !value.TryGetValue<ulong>(out values[i]))
            {
                return null;
            }
        }

        var address = new PilotInputAddress(values[0], values[1], values[2], values[3]);
        // A parsed address that fails its own validity check is treated as absent.
        return address.IsValid ? address : null;
    }

    /// <summary>Adopts an authority focus change at the boundary that carried it. Monotonic by revision:
    /// the synchronous reply may already have applied it, and the message may arrive late or be duplicated.
    /// Keeping a binding for the controlled craft is adopted as itself (a churn-era server never names
    /// one): a local cut would force the binding the server keeps to refuse every input address and collapse
    /// the journey
    /// into disconnect-released standby. Gaining, a local promotion races the server: this client may push
    /// input addressed at the pilot the server has yet to promote, which the server refuses as someone
    /// else's until the grant lands a beat later — a harmless ordering window, but watch it when debugging
    /// inputs being dropped right after a promote.</summary>
    private bool ApplyAuthorityFocus(ulong revision, string? vesselId, bool cut, PilotInputAddress? keep = null)
    {
        // Revision 0 is never applied and older revisions are refused. An equal revision reports
        // success without re-applying, so duplicates are harmless.
        if (Session is null || revision == 0 || revision < _authorityFocusRevision)
        {
            return false;
        }
        if (revision == _authorityFocusRevision)
        {
            return true;
        }

        var world = Session.World;
        // An unknown craft is refused before the revision is recorded, so a later copy of the same
        // revision can still apply once the craft exists.
        if (vesselId is not null && world.ById(vesselId) is null)
        {
            return false;
        }

        // The binding is kept only when there is no cut, the kept address equals the current
        // binding, and that binding is not revoked.
        if (!cut && vesselId is not null && keep is { } kept
            && _authorityInput is { Inputs: { } inputs } && inputs.Address == kept && !inputs.Progress.Revoked)
        {
            _authorityFocusRevision = revision;
            // The same crew binding survives a move to another craft, so the held controls can continue
            // without severing it; atomically carry the view and predicted simulation instead of the old
            // take-and-release sequence. A cut (revocation, return home, autonomous yield) still releases
            // the old binding below.
            world.ActiveVesselId = vesselId;
            _authorityReportedActive = vesselId;
            _authorityVessel = vesselId;
            _localPresentation.FollowPilot(vesselId, Session.World);
            // Both paths reset the simulation after moving focus, so prediction restarts from the
            // new craft.
            Session.Sim.ResetAfterRewind();
            return true;
        }

        var input = Session.Sim.Input;
        // One narrow exception: a pilot stepping out EVA holds an exit request naming a part of the craft
        // they are on. When the focus stays on that same craft without a cut, and the exit names a part the
        // pilot's own crew member still occupies, the request survives the reset.
        var exitPart = input.EvaExitPartInstanceId;
        var exitMember = input.EvaExitCrewMemberId;
        var keepExit = false;
        // The EVA exit survives only when focus stays on the same craft, the crew member is this
        // player's, and that member still sits in the named part.
        if (!cut && vesselId is not null && vesselId == world.ActiveVesselId
            && exitPart is not null && exitMember is not null
            && Session.IsMyCrew(exitMember)
            && world.ActiveVessel.State.CrewByPart.TryGetValue(exitPart, out var occupants))
        {
            foreach (var occupant in occupants)
            {
                if (occupant.Id == exitMember) { keepExit = true; break; }
            }
        }

        // The revision is recorded before the binding is dropped, so a repeat of this revision
        // returns early.
        _authorityFocusRevision = revision;
        _authorityInput?.Commands.Revoke();
        _authorityInput = null;
        _authorityVessel = null;
        // ClearEdges also drops the exit request, so a kept exit is written back after it.
        input.ClearEdges();
        if (keepExit)
        {
            input.EvaExitPartInstanceId = exitPart;
            input.EvaExitCrewMemberId = exitMember;
        }

        if (vesselId is not null)
        {
            // A cut moves focus through the session. Otherwise only the active craft id changes.
            if (cut)
            {
                FocusBySession(world, vesselId);
            }
            else
            {
                world.ActiveVesselId = vesselId;
            }

            _authorityReportedActive = vesselId;
            Session.Sim.ResetAfterRewind();
        }

        return true;
    }
}
