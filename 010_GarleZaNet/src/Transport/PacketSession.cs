/*
 * Carries one authenticated peer route per generation, moving received packets into bounded
 * per-lane queues, exchanging ping and pong heartbeats, and aborting with a recorded reason when
 * timeouts or route failures occur. Attach installs a strictly newer route, resets all per-route
 * state and, on the host, starts the checkpoint handshake; Pump must then be called with
 * non-decreasing time to receive packets, check liveness, flush control and heartbeats, and update
 * the motion hold. Game data moves only once the handshake reports the current generation
 * playable; before that the host sends checkpoint packets and the client receives them and grants
 * credit. Abort and Dispose both abort the handshake, dispose the route and clear every queue.
 */
using System.Buffers.Binary;

namespace GarleZa.Net.Transport;

public sealed class PacketSession : IDisposable {
        /// <summary>
        /// Upper bound on packets read from the route in one Pump call.
        /// </summary>
        public const int MaxPumpPackets = 64;
        public const double HeartbeatIntervalSeconds = .25;
        public const double HeartbeatTimeoutSeconds = 3;
        public const double LocalStallSeconds = 1;
        /// <summary>
        /// Replaces HeartbeatTimeoutSeconds when the attached peer reports CarriedOnSessionLink.
        /// </summary>
        public const double JoinedLinkHeartbeatTimeoutSeconds = 10;
        /// <summary>
        /// Delay above the link's base round trip beyond which the host holds motion packets.
        /// </summary>
        public const double MotionBacklogSeconds = 1.25;
        public const double MotionHoldLimitSeconds = 5;
        /// <summary>
        /// Measured from the last checkpoint progress while synchronizing;
        /// MaximumSynchronizationSeconds is measured from attach instead.
        /// </summary>
        public const double SynchronizationTimeoutSeconds = 15;
        public const double MaximumSynchronizationSeconds = 600;
        /// <summary>
        /// Applies only while synchronizing, with AllowsInstallSilence set and a checkpoint noted
        /// as sent for this generation; it then raises both the heartbeat and synchronization
        /// thresholds to at least this value.
        /// </summary>
        public const double InstallSilenceSeconds = 60;
        /// <summary>
        /// Probe sequence n is tracked in slot n % 64, so a newer probe overwrites an unanswered
        /// older one with the same residue.
        /// </summary>
        private const int ProbeSlots = 64;
        private const int InitialReliableSlots = 32;
        private readonly Guid _session;
        private readonly bool _isHost;
        private readonly RouteHandshake _handshake;
        private readonly PacketQueue _checkpointCredits = Queue(1, true);
        /// <summary>
        /// Indexed by the lane value: 0 and 2 are reliable queues, 1 is the motion queue built with
        /// the replace flag.
        /// </summary>
        private readonly PacketQueue[] _game;
        private readonly PacketQueue _checkpoints;
        private readonly byte[] _payload = new byte[1160];
        /// <summary>
        /// Shared scratch for envelope frames on both enqueue and dequeue; Dequeue copies out of it
        /// before returning.
        /// </summary>
        private readonly byte[] _frame = new byte[1200];
        private readonly ulong[] _probes = new ulong[ProbeSlots];
        private readonly double[] _probeTimes = new double[ProbeSlots];
        private PacketRoute? _route;
        private IPacketPeer? _peer;
        private double _now;
        private double _attachedAt;
        private double _checkpointProgressAt;
        private double _lastReplyAt;
        private double _lastPacketAt;
        private double _nextProbeAt;
        /// <summary>
        /// Starts at 1 because a zero slot marks an empty probe and a zero heartbeat value is
        /// rejected.
        /// </summary>
        private ulong _nextProbe = 1;
        /// <summary>
        /// Zero means no pong is owed; only the most recent ping value is kept.
        /// </summary>
        private ulong _pendingPong;
        private ulong _answeredProbe;
        private bool _disposed;
        private uint _checkpointSentGeneration;
        /// <summary>
        /// Infinite until the first session-link sample; ReceiveHeartbeat only lowers it and
        /// UpdateMotionHold is the one place that raises it.
        /// </summary>
        private double _linkBaseRoundTrip = double.PositiveInfinity;
        /// <summary>
        /// NaN while motion is not held; otherwise the time the current hold began.
        /// </summary>
        private double _motionHeldSince = double.NaN;

        public PacketSession(
            Guid session,
            bool isHost,
            int reliablePackets = 128,
            int motionPackets = 4) {
            // Both queue sizes must lie in 1..128.
            if (reliablePackets is < 1 or > 128 ||
                motionPackets is < 1 or > 128) {
                throw new ArgumentOutOfRangeException(nameof(reliablePackets));
            }
            _session = session;
            _isHost = isHost;
            _handshake = new RouteHandshake(session, isHost);
            _game = new[] {
                Reliable(reliablePackets), Queue(motionPackets, true), Reliable(reliablePackets)
            };
            // The checkpoint queue uses the reliable size, which CheckpointCapacity reports.
            _checkpoints = Reliable(reliablePackets);
            CheckpointCapacity = reliablePackets;
        }

        public double HeartbeatTimeout { get; private set; } = HeartbeatTimeoutSeconds;
        public uint Generation { get; private set; }
        internal bool IsHost => _isHost;
        internal bool IsDisposed => _disposed;
        internal int CheckpointCapacity { get; }
        /// <summary>
        /// The host's checkpoint, exposed only while the route is open and the handshake runs on
        /// the current generation.
        /// </summary>
        internal RouteCheckpoint? OfferedCheckpoint =>
            _isHost && !_disposed && FailureReason is null &&
            _route is { State: PacketPeerState.Open } &&
            _handshake.Generation == Generation
                ? _handshake.Checkpoint
                : null;
        public bool CanPlay =>
            !_disposed && FailureReason is null && _route is
            { State: PacketPeerState.Open } && _handshake.CanPlay(Generation);

        // Re-authentication is valid only after the existing route actually ends.
        // This prevents repeated invalid candidates from churning healthy play.
        public bool NeedsRoute =>
            !_disposed &&
            (_route is null ||
                _route is { State: PacketPeerState.Failed or PacketPeerState.Closed } ||
                FailureReason is not null);
        public string? FailureReason { get; private set; }
        public RouteCheckpoint? PendingCheckpoint =>
            !_disposed && FailureReason is null && _route is { State: PacketPeerState.Open } &&
                _handshake.Generation == Generation && _handshake.Phase == RoutePhase.AwaitCheckpoint
                ? _handshake.Checkpoint
                : null;
        public double LastRoundTripSeconds { get; private set; }
        public bool AllowsInstallSilence { get; set; }

        /// <summary>
        /// Records the first send per generation only; Math.Max keeps checkpoint progress from
        /// moving backwards.
        /// </summary>
        internal void NoteCheckpointSent(uint generation) {
            if (generation != Generation || _checkpointSentGeneration == generation || _disposed) {
                return;
            }
            _checkpointSentGeneration = generation;
            // Also marks the generation so Pump can grant the install-silence allowance.
            _checkpointProgressAt = Math.Max(_checkpointProgressAt, _now);
        }

        // The oldest unanswered probe counts as delay while it is outstanding.
        public double RouteDelaySeconds {
            // Example: LastRoundTripSeconds 0.1, _answeredProbe 5, _nextProbe 8 gives next 6; if
            // slot 6 still holds 6, sent at 1.0 with now 2.0, the delay is max(0.1, 1.0) = 1.0. If
            // that slot was overwritten, the full heartbeat timeout is assumed instead.
            get {
                var delay = LastRoundTripSeconds;
                var next = _answeredProbe + 1;
                if (next >= _nextProbe) {
                    return delay;
                }
                var slot = (int)(next % ProbeSlots);
                if (_probes[slot] != next) {
                    return Math.Max(delay, HeartbeatTimeout);
                }
                return Math.Max(delay, _now - _probeTimes[slot]);
            }
        }
        /// <summary>
        /// Extra round trip above the lowest seen on a session link; NaN when not on such a link,
        /// failed, or without a sample.
        /// </summary>
        internal double LinkQueueSeconds =>
            !_disposed && FailureReason is null && _peer is { CarriedOnSessionLink: true } &&
            double.IsFinite(_linkBaseRoundTrip) && LastRoundTripSeconds > 0
                ? Math.Max(0, LastRoundTripSeconds - _linkBaseRoundTrip)
                : double.NaN;
        internal long RoundTripSamples { get; private set; }
        public bool MotionHeld { get; private set; }
        public long HeldMotionPackets { get; private set; }
        public long RejectedControlPackets { get; private set; }
        internal double SecondsSinceReply => _now - _lastReplyAt;
        internal double SecondsSincePacket => _now - _lastPacketAt;
        internal double SecondsSinceCheckpointProgress => _now - _checkpointProgressAt;
        internal double SecondsAttached => _now - _attachedAt;
        public long RejectedRoutePackets => _route?.RejectedPackets ?? 0;
        public long DroppedMotionPackets => _game[1].Dropped;
        /// <summary>
        /// Any full reliable queue stops the receive loop in Pump.
        /// </summary>
        private bool ReliableReceiveFull =>
            _game[0].IsFull || _game[2].IsFull || _checkpoints.IsFull;
        public int BufferedReceiveBytes =>
            _game[0].Bytes + _game[1].Bytes + _game[2].Bytes +
            _checkpoints.Bytes + _checkpointCredits.Bytes;

        public void Attach(
            IPacketPeer peer,
            uint generation,
            double now,
            RouteCheckpoint? checkpoint = null) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ArgumentNullException.ThrowIfNull(peer);
            ValidateTime(now);
            // Rejects non-increasing generations, closed or already-attached peers, a checkpoint
            // on the client side, a missing checkpoint on the host side, and a checkpoint with an
            // empty Id.
            if (generation <= Generation || peer.State != PacketPeerState.Open || ReferenceEquals(peer, _peer) ||
                _isHost != (checkpoint is not null) ||
                checkpoint is { Id: var checkpointId } &&
                    checkpointId == Guid.Empty) {
                throw new ArgumentException("Attach an open, newer authenticated route " +
                    "with a host checkpoint only.");
            }
            // The new route is built before the old one is disposed, so a throwing constructor
            // leaves the current route in place.
            var candidate = new PacketRoute(peer, _session, generation);
            _route?.Dispose();
            _route = candidate;
            // Only the live route may accept large checkpoint frames.
            if (_peer is ILargeFramePacketPeer previousLarge) {
                previousLarge.AcceptsLargeFrames = false;
            }
            if (peer is ILargeFramePacketPeer large) {
                large.AcceptsLargeFrames = true;
            }
            _peer = peer;
            // The handshake is aborted for every attach; only the host restarts it at the end,
            // with the new generation.
            _handshake.Abort();
            Generation = generation;
            HeartbeatTimeout = peer.CarriedOnSessionLink
                ? JoinedLinkHeartbeatTimeoutSeconds
                : HeartbeatTimeoutSeconds;
            // Clearing the failure lets a failed session recover through a new attach.
            FailureReason = null;
            ClearQueues();
            Array.Clear(_probes);
            _pendingPong = 0;
            _answeredProbe = 0;
            MotionHeld = false;
            _motionHeldSince = double.NaN;
            _nextProbe = 1;
            // Every timer restarts at attach, so all timeouts count from this moment.
            _now = _attachedAt = _checkpointProgressAt = _lastReplyAt =
                _lastPacketAt = _nextProbeAt = now;
            LastRoundTripSeconds = 0;
            if (_isHost) {
                _handshake.Begin(generation, checkpoint!.Value);
            }
        }

        private string RouteClosedReason() =>
            "Transport route closed (" +
            (_route!.FailureReason ?? _route.State.ToString()) +
            ").";

        public void Pump(double now) {
            ValidateTime(now);
            // Example: last pump at 10, now 13.5 gives credit 2.5; a last reply at 9 moves to
            // 11.5, and no timer may pass now.
            if (now - _now > LocalStallSeconds && _route is not null) {
                // The game loop and network service share this process. An
                // explicit suspension, such as a native modal interaction, is
                // real time during which neither side could answer packets.
                var credit = now - _now - LocalStallSeconds;
                _lastReplyAt = Math.Min(now, _lastReplyAt + credit);
                _lastPacketAt = Math.Min(now, _lastPacketAt + credit);
                _checkpointProgressAt = Math.Min(now, _checkpointProgressAt + credit);
            }
            // Time advances even when the session is inactive, so ValidateTime compares against
            // the latest call.
            _now = now;
            if (_disposed || _route is null || FailureReason is not null) {
                return;
            }
            // A route that closed between pumps is turned into a recorded failure before reading.
            if (_route.State is PacketPeerState.Failed or PacketPeerState.Closed) {
                Abort(RouteClosedReason());
                return;
            }
            for (var i = 0; i < MaxPumpPackets; ++i) {
                // A full reliable queue stops receiving, so no ordered packet is lost.
                if (ReliableReceiveFull ||
                    !_route.TryReceive(_payload,
                        out var header, out var length)) {
                    break;
                }
                // The span views _payload, which the next TryReceive overwrites; queued packets
                // are stored as copied frames.
                var payload = _payload.AsSpan(..length);
                // Any received packet counts as traffic, but it only extends liveness for a joined
                // link still synchronizing.
                _lastPacketAt = now;
                switch (header.Kind) {
                    case PacketKind.Ping or PacketKind.Pong:
                        ReceiveHeartbeat(header.Kind, payload); break;
                    case PacketKind.CheckpointCredit:
                        // Credit is meaningful only while the host's
                        // checkpoint is being transferred.
                        if (!_isHost || _handshake.Phase != RoutePhase.AwaitReady) {
                            ++RejectedControlPackets;
                        } else {
                            // Accepted credit is re-enveloped into the single-slot credit queue.
                            var n = PacketEnvelope.Write(_frame, header, payload);
                            _checkpointCredits.TryEnqueue(_frame.AsSpan(..n), 0);
                        }
                        break;
                    case PacketKind.Game or PacketKind.Checkpoint:
                        // Game packets wait for a playable world, except while
                        // the host awaits the peer's acknowledgement.
                        if (header.Kind == PacketKind.Game && !_handshake.CanPlay(Generation) &&
                            (!_isHost ||
                                _handshake.Generation != Generation ||
                                _handshake.Phase != RoutePhase.AwaitAck)) {
                            ++RejectedControlPackets;
                            break;
                        }
                        // Only a client still awaiting its checkpoint accepts one.
                        if (header.Kind == PacketKind.Checkpoint &&
                            (_isHost || CanPlay || (_handshake.Generation == Generation &&
                                _handshake.Phase != RoutePhase.AwaitCheckpoint))) {
                            ++RejectedControlPackets;
                            break;
                        }
                        // Checkpoints go to their own queue; game packets go to the queue indexed
                        // by their lane.
                        var queue = header.Kind == PacketKind.Checkpoint
                            ? _checkpoints
                            : _game[(byte)header.Lane];
                        var saved = PacketEnvelope.Write(_frame, header, payload);
                        // A failed enqueue aborts the session instead of silently dropping an
                        // ordered packet.
                        if (!queue.TryEnqueue(_frame.AsSpan(..saved), 0)) {
                            Abort("Reliable session receive queue full.");
                            return;
                        }
                        break;
                    default:
                        // Every other kind is handed to the handshake; a refusal is only counted.
                        if (!_handshake.ReceiveControl(header, payload)) {
                            ++RejectedControlPackets;
                        }
                        break;
                }
            }
            // Receiving may itself have failed or closed the route.
            if (_route.State is PacketPeerState.Failed or PacketPeerState.Closed) {
                Abort(RouteClosedReason());
                return;
            }
            // While synchronizing over a session link, any packet and checkpoint
            // progress also prove that the route is alive. A sent checkpoint may
            // allow a longer silence while the peer installs it.
            var synchronizing = !_handshake.CanPlay(Generation);
            var joined = synchronizing && _peer is { CarriedOnSessionLink: true };
            // Example: a sent checkpoint with the allowance gives 60; otherwise 0, which leaves
            // the normal thresholds in force.
            var installSilence = synchronizing && AllowsInstallSilence &&
                _checkpointSentGeneration == Generation
                    ? InstallSilenceSeconds
                    : 0;
            // On a joined, synchronizing link, the newest of reply, packet and checkpoint progress
            // counts as the last sign of life.
            var lastReply = joined
                ? Math.Max(_lastReplyAt, Math.Max(_lastPacketAt, _checkpointProgressAt))
                : _lastReplyAt;
            // Example: a joined link with a 10 s timeout and no install allowance aborts after 10
            // s without any of those signs.
            if (now - lastReply >= Math.Max(HeartbeatTimeout, installSilence)) {
                Abort("Transport heartbeat timed out.");
                return;
            }
            // Example: 15 s without checkpoint progress aborts, as do 600 s since attach whatever
            // the progress.
            if (synchronizing && (now - _checkpointProgressAt >=
                    Math.Max(SynchronizationTimeoutSeconds, installSilence) ||
                now - _attachedAt >= MaximumSynchronizationSeconds)) {
                Abort("Route synchronization timed out.");
                return;
            }
            // Control is flushed before heartbeats; the motion hold is updated last, after this
            // pump's heartbeat results.
            _handshake.TryFlushControl(_route);
            FlushHeartbeats();
            UpdateMotionHold();
        }

        // The host holds motion while the joined link's delay exceeds its
        // base round trip by more than the backlog allowance.
        private void UpdateMotionHold() {
            // With no session-link sample yet, the base round trip counts as zero.
            var baseRoundTrip = double.IsFinite(_linkBaseRoundTrip) ? _linkBaseRoundTrip : 0;
            // Only the host on a session link ever holds motion.
            MotionHeld = _isHost && _peer!.CarriedOnSessionLink &&
                RouteDelaySeconds - baseRoundTrip > MotionBacklogSeconds;
            if (!MotionHeld) {
                _motionHeldSince = double.NaN;
                return;
            }
            // The first held pump only records when the hold began.
            if (double.IsNaN(_motionHeldSince)) {
                _motionHeldSince = _now;
                return;
            }
            // Example: base 0.05 and a delay of 1.4 hold motion; after 5 s held, with a reply
            // since the hold began and the last round trip still more than 1.25 over base, that
            // round trip becomes the base and the hold ends.
            if (_now - _motionHeldSince < MotionHoldLimitSeconds ||
                _lastReplyAt <= _motionHeldSince ||
                LastRoundTripSeconds - baseRoundTrip <= MotionBacklogSeconds) {
                return;
            }
            // A sustained, answered delay becomes the link's new base.
            _linkBaseRoundTrip = LastRoundTripSeconds;
            _motionHeldSince = double.NaN;
            MotionHeld = false;
        }

        /// <summary>
        /// Returns false without calling install unless the route is open on the current
        /// generation; the handshake decides whether install runs.
        /// </summary>
        public bool InstallCheckpoint(
            uint generation,
            RouteCheckpoint checkpoint,
            Func<bool> install) {
            if (_disposed || FailureReason is not null || generation != Generation ||
                _route is not { State: PacketPeerState.Open }) {
                return false;
            }
            try {
                if (!_handshake.InstallCheckpoint(generation, checkpoint, install)) {
                    return false;
                }
                // A retransmitted checkpoint is an experienced duplicate, not
                // permission to restore a second coarse world.
                _checkpoints.Clear();
                return true;
            } catch {
                Abort("Checkpoint installation failed.");
                throw;
            }
        }
        public PacketSendResult TrySendGame(PacketLane lane, ReadOnlySpan<byte> payload) =>
            TrySendGame(lane, payload, false);
        /// <summary>
        /// Checks run in a fixed order: invalid lane throws, oversized payload gives InvalidSize, a
        /// closed session gives Closed, an unplayable one gives WouldBlock.
        /// </summary>
        public PacketSendResult TrySendGame(PacketLane lane, ReadOnlySpan<byte> payload,
            bool continuation) {
            if (!PacketEnvelope.ValidLane(PacketKind.Game, lane)) {
                throw new ArgumentOutOfRangeException(nameof(lane));
            }
            if (payload.Length > 1160) {
                return PacketSendResult.InvalidSize;
            }
            if (_disposed || FailureReason is not null) {
                return PacketSendResult.Closed;
            }
            if (!CanPlay) {
                return PacketSendResult.WouldBlock; // no survivable state yet
            }
            // A held motion send is counted and refused unless it continues an earlier one.
            if (lane == PacketLane.Motion && MotionHeld && !continuation) {
                ++HeldMotionPackets;
                return PacketSendResult.WouldBlock;
            }
            // The continuation flag is set only around this one send and is reset in finally even
            // if it throws.
            if (!continuation || _peer is not IContinuationAwarePacketPeer aware) {
                return _route!.TrySend(PacketKind.Game, lane, payload);
            }
            aware.SendingContinuation = true;
            try {
                return _route!.TrySend(PacketKind.Game, lane, payload);
            } finally {
                aware.SendingContinuation = false;
            }
        }

        public PacketSendResult TrySendCheckpoint(ReadOnlySpan<byte> payload) {
            if (!_isHost) {
                throw new InvalidOperationException("Only authority sends " +
                    "route checkpoints.");
            }
            if (payload.Length > 1160) {
                return PacketSendResult.InvalidSize;
            }
            if (_disposed || FailureReason is not null) {
                return PacketSendResult.Closed;
            }
            // Checkpoint packets go out only while the handshake awaits readiness.
            return _route is null || _handshake.Phase != RoutePhase.AwaitReady
                ? PacketSendResult.WouldBlock
                : _route.TrySend(PacketKind.Checkpoint, PacketLane.Bulk, payload);
        }
        internal bool CarriesLargeFrames =>
            !_disposed && _peer is ILargeFramePacketPeer;
        internal int LargeFrameBytes =>
            _peer is ILargeFramePacketPeer large ? large.LargeFrameBytes : 0;

        internal PacketSendResult TrySendLargeCheckpoint(ReadOnlySpan<byte> frame) {
            if (!_isHost) {
                throw new InvalidOperationException(
                    "Only authority sends route checkpoints.");
            }
            if (_disposed || FailureReason is not null) {
                return PacketSendResult.Closed;
            }
            // A peer without large-frame support reports InvalidSize rather than blocking.
            if (_peer is not ILargeFramePacketPeer large) {
                return PacketSendResult.InvalidSize;
            }
            if (_route is not { State: PacketPeerState.Open } ||
                _handshake.Phase != RoutePhase.AwaitReady) {
                return PacketSendResult.WouldBlock;
            }
            return large.TrySendLarge(frame);
        }

        /// <summary>
        /// Large frames are read only while this side awaits a checkpoint.
        /// </summary>
        internal bool TryReceiveLargeCheckpoint(out byte[]? frame) {
            frame = null;
            return PendingCheckpoint is not null &&
                _peer is ILargeFramePacketPeer large &&
                large.TryReceiveLarge(out frame);
        }

        /// <summary>
        /// Only the receiving side sends credit, and only while it still awaits the checkpoint.
        /// </summary>
        internal PacketSendResult TrySendCheckpointCredit(ReadOnlySpan<byte> payload) {
            if (_isHost) {
                throw new InvalidOperationException(
                    "Only the receiver grants checkpoint credit.");
            }
            if (payload.Length > 1160) {
                return PacketSendResult.InvalidSize;
            }
            if (_disposed || FailureReason is not null) {
                return PacketSendResult.Closed;
            }
            if (PendingCheckpoint is null) {
                return PacketSendResult.WouldBlock;
            }
            return _route!.TrySend(PacketKind.CheckpointCredit,
                PacketLane.Control, payload);
        }

        /// <summary>
        /// Credit is delivered only while the host is offering a checkpoint on the current
        /// generation.
        /// </summary>
        internal bool TryReceiveCheckpointCredit(Span<byte> destination,
            out PacketHeader header, out int length) {
            CheckDestination(destination);
            header = default;
            length = 0;
            return OfferedCheckpoint is not null &&
                Dequeue(_checkpointCredits, PacketLane.Control, destination,
                    out header, out length);
        }

        /// <summary>
        /// Ignored for stale generations and after failure or disposal.
        /// </summary>
        internal void RecordCheckpointProgress(uint generation) {
            if (generation == Generation && !_disposed && FailureReason is null) {
                _checkpointProgressAt = _now;
            }
        }

        /// <summary>
        /// Counts only before the generation becomes playable.
        /// </summary>
        internal void RecordRemoteJoinProgress(uint generation) {
            if (generation != Generation || _disposed || FailureReason is not null ||
                _handshake.CanPlay(Generation)) {
                return;
            }
            _checkpointProgressAt = _now;
            if (_peer is { CarriedOnSessionLink: true }) {
                // Over a session link, join progress also proves that this
                // pre-checkpoint route is alive.
                _lastReplyAt = _now;
                _lastPacketAt = _now;
            }
        }

        // Lanes are strict priority layers, lowest lane first.
        public bool TryReceiveGame(Span<byte> destination, out PacketHeader header,
            out int length) {
            CheckDestination(destination);
            header = default;
            length = 0;
            if (!CanPlay) {
                return false;
            }
            for (var i = 0; i < _game.Length; ++i) {
                if (Dequeue(_game[i], (PacketLane)i, destination, out header, out length)) {
                    return true;
                }
            }
            return false;
        }
        public bool TryReceiveCheckpoint(Span<byte> destination, out PacketHeader header,
            out int length) {
            CheckDestination(destination);
            header = default;
            length = 0;
            return PendingCheckpoint is not null &&
                Dequeue(_checkpoints, PacketLane.Bulk, destination,
                    out header, out length);
        }

        /// <summary>
        /// The first reason wins; later aborts and aborts after disposal do nothing.
        /// </summary>
        public void Abort(string reason) {
            ArgumentException.ThrowIfNullOrEmpty(reason);
            if (_disposed || FailureReason is not null) {
                return;
            }
            FailureReason = reason;
            _handshake.Abort();
            _route?.Dispose();
            ClearQueues();
        }
        /// <summary>
        /// Disposal leaves FailureReason unset; NeedsRoute still reports false afterwards.
        /// </summary>
        public void Dispose() {
            if (_disposed) {
                return;
            }
            _disposed = true;
            _handshake.Abort();
            _route?.Dispose();
            ClearQueues();
        }
        /// <summary>
        /// A ping only records its value for FlushHeartbeats to echo; a pong must match the probe
        /// stored in its slot.
        /// </summary>
        private void ReceiveHeartbeat(PacketKind kind, ReadOnlySpan<byte> payload) {
            if (payload.Length != sizeof(ulong)) {
                ++RejectedControlPackets;
                return;
            }
            var value = BinaryPrimitives.ReadUInt64LittleEndian(payload);
            if (value == 0) {
                ++RejectedControlPackets;
                return;
            }
            if (kind == PacketKind.Ping) {
                _pendingPong = value;
                return;
            }
            // Example: pong value 70 is checked against slot 6, which must still hold 70.
            var slot = (int)(value % ProbeSlots);
            // A session link may deliver an answer late; a direct route
            // rejects answers older than the heartbeat timeout.
            if (_probes[slot] != value ||
                !_peer!.CarriedOnSessionLink &&
                _now - _probeTimes[slot] >= HeartbeatTimeout) {
                ++RejectedControlPackets;
                return;
            }
            // Clearing the slot makes a duplicate pong fail the match.
            _probes[slot] = 0;
            _lastReplyAt = _now;
            LastRoundTripSeconds = _now - _probeTimes[slot];
            ++RoundTripSamples;
            _answeredProbe = Math.Max(_answeredProbe, value);
            if (_peer!.CarriedOnSessionLink) {
                // Only session-link samples lower the base used by motion holding and
                // LinkQueueSeconds.
                _linkBaseRoundTrip = Math.Min(_linkBaseRoundTrip, LastRoundTripSeconds);
            }
        }
        private void FlushHeartbeats() {
            Span<byte> timestamp = stackalloc byte[sizeof(ulong)];
            // An owed pong is retried on each pump until a send reports Sent.
            if (_pendingPong != 0) {
                BinaryPrimitives.WriteUInt64LittleEndian(timestamp, _pendingPong);
                if (_route!.TrySend(PacketKind.Pong, PacketLane.Control, timestamp) ==
                    PacketSendResult.Sent) {
                    _pendingPong = 0;
                }
            }
            if (_now < _nextProbeAt) {
                return;
            }
            // The sequence stops before wrapping, since a wrapped value of zero would be rejected.
            if (_nextProbe == ulong.MaxValue) {
                Abort("Heartbeat sequence exhausted.");
                return;
            }
            BinaryPrimitives.WriteUInt64LittleEndian(timestamp, _nextProbe);
            // A failed send leaves the probe unrecorded and _nextProbeAt unchanged, so the next
            // pump retries.
            if (_route!.TrySend(PacketKind.Ping, PacketLane.Control, timestamp) !=
                PacketSendResult.Sent) {
                return;
            }
            var slot = (int)(_nextProbe % ProbeSlots);
            // Example: probe 65 goes to slot 1 and the next one becomes 66.
            _probes[slot] = _nextProbe++;
            _probeTimes[slot] = _now;
            _nextProbeAt = _now + HeartbeatIntervalSeconds;
        }

        private bool Dequeue(PacketQueue queue, PacketLane lane, Span<byte> destination,
                out PacketHeader header, out int length) {
            header = default;
            length = 0;
            // The frame lands in the shared scratch buffer and is copied out at once.
            if (!queue.TryDequeue(_frame, out var frameLength, out _)) {
                return false;
            }
            PacketEnvelope.TryRead(_frame.AsSpan(..frameLength), lane, out header);
            // The first 14 bytes of the stored frame are skipped; the rest is copied out as the
            // payload.
            length = frameLength - 14;
            _frame.AsSpan(14, length).CopyTo(destination);
            return true;
        }
        private void ValidateTime(double now) {
            // Equal times are allowed; non-finite or decreasing times throw.
            if (!double.IsFinite(now) || now < _now) {
                throw new ArgumentOutOfRangeException(nameof(now),
                    "Use monotonic real time.");
            }
        }
        private static void CheckDestination(Span<byte> destination) {
            // Every receive destination must hold the largest payload the sends accept.
            if (destination.Length < 1160) {
                throw new ArgumentException("Packet destination is too small.",
                    nameof(destination));
            }
        }
        private static PacketQueue Queue(int count, bool replace) =>
            new(count, 1200, replace,
                int.MaxValue);
        /// <summary>
        /// Reliable queues never use the replace flag and pass InitialReliableSlots as their last
        /// argument.
        /// </summary>
        private static PacketQueue Reliable(int count) => new(count,
            1200, false,
            InitialReliableSlots);
        /// <summary>
        /// Empties every lane, checkpoint and credit queue together.
        /// </summary>
        private void ClearQueues() {
            foreach (var queue in _game) {
                queue.Clear();
            }
            _checkpoints.Clear();
            _checkpointCredits.Clear();
        }
}
