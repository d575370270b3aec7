/*
 * Handles the client side of interstellar journeys and career program sync in a multiplayer
 * session. It rebuilds the journey-source replica after a host rewind and gates journey target
 * requests before sending them. It offers ghosts of the owner's craft from that replica for
 * drawing, and tracks a suspended journey announced by the server through resume and discard
 * requests. Program state and program action results are applied only when their session, revision
 * or request id match. The shared state includes _journeySourceWorld, _leases,
 * _pendingProgramActions, _programSession/_programRevision and _suspendedDiscardRequestedClock.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Net.Transport;

namespace GarleZa.Net
{
    public sealed partial class SessionClient
    {
        /// <summary>
        /// Replaces the journey owner's source world with the host's current self, after a remote
        /// rewind. Proposal history and render continuations are bound to the old timeline, so
        /// clear them but preserve arrival claims and the proposal cooldown.
        /// </summary>
        void ReplaceJourneySource(WorldState server)
        {
            // The replica is overwritten from the host state first, so the rules reapplied and the
            // vessel filtering below act on the rewound contents rather than the old ones.
            var source = _journeySourceWorld;
            source.RestoreReplicaFrom(server);
            ReapplyLastRules(source);
            source.PrivateTimeline = false;
            // Any craft that the session world already holds by id is taken out of the source
            // replica, so the same vessel is not kept in both worlds.
            if (Session is not null)
                foreach (var systemVessel in Session.World.Vessels)
                {
                    var sourceVessel = source.ById(systemVessel.Id);
                    if (sourceVessel is not null) source.RemoveVessel(sourceVessel);
                }
            // Every remaining source vessel is marked remote, and the lease table follows it: a
            // null lease owner removes the entry, otherwise the entry is set to that owner.
            foreach (var vessel in source.Vessels)
            {
                vessel.Remote = true;
                if (vessel.LeaseOwnerId is null) _leases.Remove(vessel.Id);
                else _leases[vessel.Id] = vessel.LeaseOwnerId;
            }
            // These buffers and the sim's state refer to the pre-rewind timeline, so they are
            // emptied.
            _remote.Clear();
            _departedMotions.Clear();
            ClearHeldMotion();
            _journeySourceSim.ResetAfterRewind();
        }

        // The active multiplayer terrain owner reproduces events that were already resolved
        // by the authoritative server. The host instead uses the ordinary terrain resolver.
        public bool AppliesReplicatedTerrainInSession => true;

        /// <summary>
        /// True only for the three terrain event types, and only when they carry Replicated; any
        /// other event, or one with Replicated false, gives false.
        /// </summary>
        static bool IsReplicatedTerrainEffect(SimEvent effect) =>
            effect is NukeDetonatedEvent { Replicated: true }
            or DigCarvedEvent { Replicated: true }
            or TerrainRestoredEvent { Replicated: true };

        /// <summary>
        /// Applies one replicated terrain effect to the source replica without keeping any events
        /// the resolver raises. For example, with 10 events before and 12 after, RemoveRange(10, 2)
        /// trims the two new ones. A null source means there is no journey source and nothing is
        /// done.
        /// </summary>
        void ApplyJourneySourceEffect(SimEvent effect)
        {
            var source = _journeySourceWorld;
            if (source is null) return;
            int first = source.SimEvents.Count;
            ReplicatedTerrainResolver.Apply(source, effect);
            if (source.SimEvents.Count > first)
                source.SimEvents.RemoveRange(first,
                    source.SimEvents.Count - first);
        }

        /// <summary>
        /// Available exactly when the rejection text below is null.
        /// </summary>
        public bool InterstellarNavigationAvailable =>
            InterstellarNavigationRejection is null;

        public InterstellarTarget PendingJourneyTarget => _pendingJourneyTarget;

        public string InterstellarNavigationRejection
        {
            // Checks run in a fixed order: joined, journeys enabled by the host, patched-conics
            // gravity, then the content policy. The first failure returns its localized text, and
            // null means allowed.
            get
            {
                if (Session is null || State != Phase.Joined)
                    return Loc.T("Connect to the host before choosing a star.");
                if (!_hostJourneys)
                    return Loc.T("Interstellar multiplayer is not enabled for this session.");
                if (Session.World.GravityModel != GravityModel.PatchedConics)
                    return Loc.T("Interstellar multiplayer requires patched-conics gravity.");
                return InterstellarPolicy.ContentRejection(Session.World);
            }
        }

        /// <summary>A local destination preview. It never mutates world or wire state.</summary>
        public string JourneyTargetRejection(string systemId, string objectId)
        {
            // Session-level refusals win over all per-craft checks, which also guarantees Session
            // is non-null further down.
            var navigation = InterstellarNavigationRejection;
            if (navigation is not null) return navigation;
            if (IsRidingJourney) return Loc.F("{0} is flying. You ride along.", _journeyOwnerName);
            var world = Session.World;
            if (!world.HasActiveVessel || world.ActiveVessel.Kind == VesselKind.Surface)
                return Loc.T("Fly a craft before choosing a star.");
            // The warp refusal is only consulted when no journey is running yet.
            var warp = IsJourney ? null : WarpRefusal();
            if (warp is not null) return warp;
            if (SyncState == SyncPhase.Syncing)
                return Loc.T("Wait for SYNC to finish before choosing a star.");
            // The galaxy state may be null for a craft not in interstellar flight; a null position
            // is then passed on. Success returns null, otherwise the resolver's rejection text.
            var interstellar = world.Galaxy.StateFor(world.ActiveVesselId);
            return world.Galaxy.TryResolveTarget(GalacticCatalog.Default,
                systemId, objectId, out _, out var rejection,
                interstellar?.PositionAt(world.SimTime)) ? null : rejection;
        }

        /// <summary>Owner-side request/edit.</summary>
        public bool TryRequestJourneyTarget(string systemId, string objectId, double cruiseSpeed,
            out string rejection)
        {
            rejection = JourneyTargetRejection(systemId, objectId);
            if (rejection is not null) return false;
            var world = Session.World;
            // While a journey runs, the owner edits the live world target and cruise speed
            // directly, and any pending proposal is dropped.
            if (IsJourney)
            {
                if (!world.TrySetInterstellarTarget(systemId, objectId, out rejection))
                    return false;
                world.SetStellarCruiseSpeed(cruiseSpeed);
                _pendingJourneyTarget = null;
                return true;
            }
            // Before a journey starts, a new request is refused until real time reaches
            // _journeyRetryAfter, unless a request is already outstanding.
            if (!_journeyRequested && !IsJourney && RealTime() < _journeyRetryAfter)
            {
                rejection = Loc.T("Wait a moment before requesting interstellar flight again.");
                return false;
            }
            // The target and speed are held locally until the host answers the journey request.
            _pendingJourneyTarget = new InterstellarTarget(systemId, objectId);
            _pendingJourneyCruiseSpeed = cruiseSpeed;
            if (!IsJourney) RequestJourney();
            return true;
        }

        /// <summary>Forgets a non-active destination proposal.</summary>
        public void ClearJourneyTarget()
        {
            // Clears both the local proposal and the world's target; with no session, only the
            // local one is cleared.
            _pendingJourneyTarget = null;
            Session?.World.ClearInterstellarTarget();
        }

        /// <summary>
        /// Non-mutating source state for another system's journey map, only when that system is
        /// the replica's current system.
        /// </summary>
        public WorldState JourneyMapReplica(string systemId) =>
            _journeySourceWorld?.Galaxy.CurrentSystemId == systemId ? _journeySourceWorld : null;

        /// <summary>
        /// True only for the very instance held in the source replica that is outside the player's
        /// own bubble, not hidden and not in interstellar flight.
        /// </summary>
        public bool IsJourneyMapReplicaVessel(Vessel vessel) =>
            _journeySourceWorld is { } source && source.ById(vessel.Id) == vessel &&
            !InOwnBubble(vessel.Id) && !vessel.PresentationHidden && !source.Galaxy.IsInterstellar(vessel.Id);

        /// <summary>
        /// The owner's current-system craft, for presentation.
        /// </summary>
        public void CollectJourneyGhosts(List<JourneyGhost> output)
        {
            // The list is cleared first, so every early return leaves it empty. Ghosts are only
            // produced when both worlds are in the same system, the local world has craft and none
            // of them is interstellar.
            output.Clear();
            var source = _journeySourceWorld;
            var world = Session?.World;
            if (source is null || world is null || world.Vessels.Count == 0 ||
                source.Galaxy.CurrentSystemId != world.Galaxy.CurrentSystemId ||
                world.Galaxy.InterstellarVessels.Count != 0) return;
            foreach (var original in source.Vessels)
            {
                // A player with several local OWNER craft already has one session row per craft.
                // Do not paint a second copy from their journey-source replay.
                if (InOwnBubble(original.Id) || original.PresentationHidden ||
                    source.Galaxy.IsInterstellar(original.Id) ||
                    world.SolarSystem.TryById(original.PrimaryBody.Id) is null) continue;
                output.Add(new JourneyGhost(source, original));
            }
        }

        /// <summary>Exact presentation-only ghost placement for a caller-chosen render body.</summary>
        public bool TryJourneyGhostPosition(JourneyGhost ghost, string relativeToBodyId,
            out Vec2D position)
        {
            position = default;
            // A ghost taken from another source world instance, or whose vessel is no longer the
            // same instance there, is refused. The same visibility rules as collection are checked
            // again, because state may have changed since the ghost was made.
            if (ghost.Source != _journeySourceWorld) return false;
            var world = Session?.World;
            if (world is null || world.Vessels.Count == 0 || ghost.Source.ById(ghost.Vessel.Id) != ghost.Vessel ||
                world.Galaxy.InterstellarVessels.Count != 0 ||
                ghost.Source.Galaxy.CurrentSystemId != world.Galaxy.CurrentSystemId ||
                InOwnBubble(ghost.Vessel.Id) || ghost.Source.Galaxy.IsInterstellar(ghost.Vessel.Id)) return false;
            // A missing owner body short-circuits to a null relative body, so the method returns
            // false. The position is converted from the owner's frame to the requested body at
            // world.EvalTime.
            var owner = world.SolarSystem.TryById(ghost.Vessel.PrimaryBody.Id);
            var relative = owner is null ? null : world.SolarSystem.TryById(relativeToBodyId);
            if (relative is null) return false;
            position = ReferenceFrame.Position(ghost.Vessel.State.Position, owner,
                relative, world.EvalTime, world.BodyMotion);
            // NaN or infinite coordinates are reported as failure, though position still holds the
            // computed value.
            return double.IsFinite(position.X) && double.IsFinite(position.Y);
        }

        /// <summary>Suspended journey retained by the server, if any.</summary>
        public ulong SuspendedJourneyClock { get; private set; }
        /// <summary>
        /// A clock of 0 means the server holds no suspended journey.
        /// </summary>
        public string SuspendedJourneyVesselId { get; private set; }
        /// <summary>
        /// True only while a suspended journey exists and a resume request sent from here has not
        /// yet been refused.
        /// </summary>
        public bool SuspendedJourneyResumePending =>
            SuspendedJourneyClock != 0 && _journeyResumeExpected;
        public string SuspendedJourneyName { get; private set; }
        public int SuspendedJourneyCraftCount { get; private set; }

        /// <summary>
        /// Discard needs a suspended journey with no discard request outstanding, a joined and
        /// in-sync client, and no running journey.
        /// </summary>
        public bool CanDiscardSuspendedJourney =>
            SuspendedJourneyClock != 0 && _suspendedDiscardRequestedClock == 0 &&
            State == Phase.Joined && !OutOfSync && !IsJourney;

        /// <summary>
        /// Resuming additionally needs at least one retained craft.
        /// </summary>
        public bool CanResumeSuspendedJourney =>
            CanDiscardSuspendedJourney && SuspendedJourneyCraftCount > 0;

        public bool ResumeSuspendedJourney()
        {
            if (!CanResumeSuspendedJourney) return false;
            // The expectation is set before sending, so the pending state shows at once. Its time
            // is recorded in _journeyResumeExpectedAt.
            _journeyResumeExpected = true;
            _journeyResumeExpectedAt = RealTime();
            var message = NetProtocol.Message("suspended_journey_resume");
            message["clock"] = SuspendedJourneyClock;
            SendAuthorityMessage(message, PacketLane.Control);
            return true;
        }

        public bool DiscardSuspendedJourney(ulong confirmedClock)
        {
            // The caller must confirm the current clock, so a confirmation made against an older
            // suspended journey is rejected.
            if (!CanDiscardSuspendedJourney || confirmedClock != SuspendedJourneyClock) return false;
            _suspendedDiscardRequestedClock = confirmedClock;
            var message = NetProtocol.Message("suspended_journey_discard");
            message["clock"] = confirmedClock;
            SendAuthorityMessage(message, PacketLane.Control);
            return true;
        }

        bool HandleSuspendedJourney(System.Text.Json.Nodes.JsonObject message, string kind)
        {
            if (kind == "suspended_journey_discard_result")
            {
                // A refusal for the clock still being discarded clears the request so it can be
                // retried; an acceptance leaves it set until a new announcement arrives.
                if (SessionHost.ReadAuthorityCounter(message, "clock",
                        out var resultClock) && resultClock == _suspendedDiscardRequestedClock &&
                    !NetProtocol.Bool(message, "accepted", false))
                    _suspendedDiscardRequestedClock = 0;
                // The user is only told about results for the journey currently shown. An accepted
                // result without a reason shows the fixed success text.
                if (SessionHost.ReadAuthorityCounter(message, "clock", out var refusalClock) &&
                    refusalClock == SuspendedJourneyClock)
                    NotifyLocal(NetProtocol.Bool(message, "accepted", false)
                        ? Loc.T("Suspended journey discarded.")
                        : Loc.Show(NetProtocol.OptStr(message, "reason") ??
                            "The journey could not be discarded. Refresh your craft list."));
                return true;
            }
            if (kind == "suspended_journey_resume_refused")
            {
                // A refusal for the current clock ends the pending resume; refusals for other
                // clocks are consumed silently.
                if (SessionHost.ReadAuthorityCounter(message, "clock",
                        out var refusalClock) && refusalClock == SuspendedJourneyClock)
                {
                    _journeyResumeExpected = false;
                    NotifyLocal(Loc.Show(NetProtocol.OptStr(message, "reason") ??
                        "Your journey could not be resumed. Try again."));
                }
                return true;
            }
            // Other kinds return false so the caller can try further handlers. An announcement
            // with an unreadable clock is consumed without change.
            if (kind != "suspended_journey") return false;
            if (!SessionHost.ReadAuthorityCounter(message, "clock", out var clock))
                return true;
            // An announcement for a different clock drops any outstanding discard request. The
            // craft count is floored at 0.
            if (clock != _suspendedDiscardRequestedClock) _suspendedDiscardRequestedClock = 0;
            SuspendedJourneyClock = clock;
            SuspendedJourneyName = NetProtocol.OptStr(message, "name");
            SuspendedJourneyVesselId = NetProtocol.OptStr(message, "active");
            SuspendedJourneyCraftCount = Math.Max(0, NetProtocol.Int(message, "craft", 0));
            return true;
        }


        bool HandleProgramState(System.Text.Json.Nodes.JsonObject message)
        {
            if (NetProtocol.TypeOf(message) != "program_state") return false;
            // Messages arriving before joining, or without a replica world, are consumed and
            // ignored.
            if (State != Phase.Joined || ReplicaWorld is not { } world) return true;
            try
            {
                // The session must be a non-empty GUID that matches the checkpoint address when
                // one is valid, and the revision must be nonzero. Otherwise the throw routes to
                // the log in the catch below.
                if (!Guid.TryParse(NetProtocol.Str(message, "session"), out var addressedSession) ||
                    addressedSession == Guid.Empty ||
                    (_checkpointAddress.IsValid && addressedSession != _checkpointAddress.Session) ||
                    !SessionHost.ReadAuthorityCounter(message, "revision", out var revision) || revision == 0)
                    throw new System.Text.Json.JsonException("Invalid program authority revision.");
                // Within the same session, a revision not newer than the last one applied is
                // stale. For example, 7 after 7 is ignored. A new session accepts any nonzero
                // revision.
                if (_programSession == addressedSession && revision <= _programRevision) return true;
                var (program, missions) = ProgramWire.Decode(message);
                // Every "contract:" entry is removed from a copy and then the decoded missions are
                // laid over it. Contract missions are therefore replaced wholesale, while other
                // entries stay unless the message overwrites them.
                var states = new Dictionary<string, MissionState>(world.MissionStates);
                foreach (var key in new List<string>(states.Keys))
                    if (key.StartsWith("contract:", StringComparison.Ordinal))
                        states.Remove(key);
                foreach (var mission in missions) states[mission.Key] = mission.Value;
                // The world is only written after decoding succeeds, so a bad message leaves
                // program and missions unchanged.
                world.Progression.Program = program;
                world.MissionStates = states;
                _programSession = addressedSession;
                _programRevision = revision;
                ProgramStateChanged?.Invoke();
            }
            catch (Exception error) when (error is System.Text.Json.JsonException or ArgumentException or
                                          InvalidOperationException or FormatException or OverflowException)
            { Log?.Invoke("Invalid program update: " + error.Message); }
            return true;
        }

        public event Action<ulong, ProgramActionOutcome> ProgramActionCompleted;
        public event Action ProgramStateChanged;

        /// <summary>
        /// Clearing the session and revision lets the next program_state message be accepted
        /// whatever its revision.
        /// </summary>
        void ResetProgramActionDelivery()
        {
            _pendingProgramActions.Clear();
            _programSession = Guid.Empty;
            _programRevision = 0;
        }

        public ulong RequestProgramAction(ProgramActionKind action, string target)
        {
            // Returns 0 when nothing is sent. The pending count is capped at HeldMotionPerCraft.
            if (State != Phase.Joined || !_checkpointAddress.IsValid ||
                !Enum.IsDefined(action) || _pendingProgramActions.Count >= HeldMotionPerCraft) return 0;
            // Ids start at 1 because of the pre-increment, which keeps 0 free as the refusal
            // value; checked throws on overflow.
            ulong request = checked(++_programActionSequence);
            var message = NetProtocol.Message("program_action");
            // Sent in "N" format, which the result handler parses exactly.
            message["session"] = _checkpointAddress.Session.ToString("N");
            message["req"] = request;
            message["action"] = action.ToString();
            message["target"] = target;
            _pendingProgramActions.Add(request);
            SendAuthorityMessage(message, PacketLane.Control);
            return request;
        }

        bool HandleProgramActionResult(System.Text.Json.Nodes.JsonObject message)
        {
            if (NetProtocol.TypeOf(message) != "program_action_result") return false;
            if (State != Phase.Joined) return true;
            try
            {
                // Remove both checks and consumes the request id, so results for unknown ids,
                // other sessions or duplicates are dropped.
                if (!Guid.TryParseExact(NetProtocol.Str(message, "session"), "N",
                        out var addressedSession) || addressedSession != _checkpointAddress.Session ||
                    !SessionHost.ReadAuthorityCounter(message, "req", out var request) ||
                    !_pendingProgramActions.Remove(request)) return true;
                // A result whose action does not parse to a defined value throws into the catch;
                // its request id has already been removed from the pending set.
                if (!Enum.TryParse(NetProtocol.Str(message, "action"), out ProgramActionKind action) ||
                    !Enum.IsDefined(action))
                    throw new System.Text.Json.JsonException("Invalid program action result.");
                var error = NetProtocol.OptStr(message, "error");
                var outcome = new ProgramActionOutcome(action, NetProtocol.OptStr(message, "target"),
                    NetProtocol.Bool(message, "success", false),
                    error is null ? null : Loc.Show(error), NetProtocol.OptStr(message, "instance"));
                // Only failures that carry an error text are shown locally, but the event is
                // raised for success and failure alike.
                if (!outcome.Succeeded && outcome.Refusal is not null)
                    NotifyLocal(outcome.Refusal);
                ProgramActionCompleted?.Invoke(request, outcome);
            }
            catch (Exception error) when (error is System.Text.Json.JsonException or ArgumentException or
                                          InvalidOperationException or FormatException)
            { Log?.Invoke("Invalid program action result: " + error.Message); }
            return true;
        }

        public event Action<string, string, string> RecoveredOperationCompleted;

        void NotifyRecoveredOperationResult(System.Text.Json.Nodes.JsonObject message)
        {
            var operation = NetProtocol.OptStr(message, "operation");
            // Only "recover" and "fleet-" prefixed operations are forwarded; with no subscriber
            // nothing is parsed further.
            if (operation != "recover" && operation?.StartsWith("fleet-", StringComparison.Ordinal) != true)
                return;
            var handler = RecoveredOperationCompleted;
            if (handler is null) return;
            var error = NetProtocol.OptStr(message, "error");
            // The operation id lets the UI ignore a result addressed to a flight it has since
            // left rather than disturbing the current instance.
            handler(NetProtocol.Str(message, "vessel"), operation,
                error is null ? null : Loc.Show(error));
        }

        /// <summary>
        /// Sends one exact-revision fleet operation for a recovered craft to the host.
        /// </summary>
        public void RequestRecoveredCraftOperation(string id, long revision, string operation,
            GridBlueprint design = null)
        {
            // Dropped silently when not joined. The "fleet-" prefix makes the result pass the
            // filter in NotifyRecoveredOperationResult.
            if (State != Phase.Joined) return;
            var message = VesselOperationMessage("fleet-" + operation, id);
            message["revision"] = revision;
            // The blueprint is encoded only when a design is supplied.
            if (design is not null) message["bp"] = EncodeForWire(design);
            SendAuthorityMessage(message, PacketLane.Control);
        }


        readonly record struct DrawnCraft(WorldState World, Vessel Vessel, GridBlueprint Shape,
            double Time, PreciseVec2 Position, Vec2D Velocity, double Angle,
            double AngularVelocity, string BodyId);


        readonly record struct BubbleReported(double At, RailsState Conic, bool Sleeping);

    }
}
