/*
 * Turns a session's reliable content stream into admitted encounter checkpoints for one bound
 * simulator. Receive feeds packets to a transfer that is rebuilt per session and generation. Each
 * completed payload is unpacked and its header parsed in Admit, then treated as content or as a
 * bulk frame. Live frames enter through ReceiveFrame with a smaller size cap. A live frame refused
 * for lacking content is parked, then retried once content with that digest is admitted. Results
 * are polled afterwards: TryTakeAdmitted yields the latest checkpoint, and TryTakeMissing yields
 * missing digests, throttled per digest.
 */
using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>One receiver's throttled live-authority stream from reliable load to frame admission.</summary>
internal sealed class GroupReplicationReceiver
{
    /// <summary>
    /// The same digest is not reported twice within half a second. A different digest is reported
    /// at once.
    /// </summary>
    private const double MissingReportSeconds = .5;
    private const int TransferChannel = 0x0101007C;
    /// <summary>
    /// Every completed payload is unpacked with this channel, and failing to unpack means refusal.
    /// </summary>
    private const int PayloadChannel = 0x01010074;
    /// <summary>
    /// Frames from ReceiveFrame and retried parked frames are capped at 32 KiB. Frames that arrive
    /// through the reliable transfer may be up to 4 MiB.
    /// </summary>
    private const int LiveFrameBytes = 32 * 1024;
    private const int BulkFrameBytes = 4 * 1024 * 1024;
    private Transport.RuntimeContentTransfer _transfer;
    private Transport.PacketSession _session;
    private uint _generation;
    private Authority.EncounterReplicationAdmission _admission;
    private Authority.EncounterCheckpointAddress _address;
    private Simulator _receiver;
    /// <summary>
    /// Starting at negative infinity means the first report is never throttled.
    /// </summary>
    private double _reportedAt = double.NegativeInfinity;
    private string _missing, _reportedMissing;
    private Authority.EncounterStateCheckpoint _admitted;
    private byte[] _pendingFrame;
    private string _pendingDigest;
    /// <summary>
    /// These values only mean something while _pendingFrame is non-null.
    /// </summary>
    private ulong _pendingSequence, _pendingTick, _pendingCompletedCommand;
    private Authority.GroupFrameProgress _admittedProgress;
    internal long FramesAdmitted { get; private set; }
    internal long BulkFramesAdmitted { get; private set; }
    internal long FramesRefused { get; private set; }
    internal long ContentAdmitted { get; private set; }
    internal long MissingContent { get; private set; }
    internal long MissingArt { get; private set; }
    /// <summary>The art admission of record for live authority replication.</summary>
    internal VesselArtWire.ArtCache Art { get; set; }
    internal bool Bound => _admission != null;
    /// <summary>
    /// This is only read when an admission is built, in Bind or Reset. A change after binding takes
    /// effect at the next of those.
    /// </summary>
    internal bool AcceptContentDifferences { get; set; }
    internal Authority.EncounterCheckpointAddress Address => _address;

    /// <summary>
    /// Bind the receiver and its address. A new binding refuses every older frame and
    /// clears any missing-content state for the previous receiver.
    /// </summary>
    internal void Bind(Simulator receiver, Authority.EncounterCheckpointAddress address)
    {
        ArgumentNullException.ThrowIfNull(receiver);
        // An invalid address is ignored, and the previous binding stays. Rebinding the same
        // receiver and address keeps the admitted and pending state.
        if (!address.IsValid || (_admission != null && address == _address && ReferenceEquals(receiver, _receiver)))
            return;
        _admission = new Authority.EncounterReplicationAdmission(
            receiver,
            new Authority.EncounterContentContext(receiver, AcceptContentDifferences),
            address);
        _address = address;
        _receiver = receiver;
        _admitted = null;
        _missing = null;
        _pendingFrame = null;
        _pendingDigest = null;
    }

    /// <summary>
    /// The transfer and counters survive an unbind. Admit and AdmitFrame refuse everything until
    /// Bind is called again.
    /// </summary>
    internal void Unbind()
    {
        _admission = null;
        _address = default;
        _receiver = null;
        _admitted = null;
        _missing = null;
        _pendingFrame = null;
        _pendingDigest = null;
    }

    /// <summary>
    /// Discards the transfer and any partial payloads, and rebuilds the admission for the current
    /// binding so prior admission state is lost. It also clears _reportedMissing, so the next
    /// missing digest is reported without throttling.
    /// </summary>
    internal void Reset()
    {
        _transfer?.Dispose();
        _transfer = null;
        _session = null;
        _generation = 0;
        // After Unbind the receiver is null, so the receiver stays unbound here.
        if (_receiver != null && _address.IsValid)
        {
            _admission = new Authority.EncounterReplicationAdmission(
                _receiver,
                new Authority.EncounterContentContext(_receiver, AcceptContentDifferences),
                _address);
        }
        _admitted = null;
        _missing = null;
        _pendingFrame = null;
        _pendingDigest = null;
        _reportedMissing = null;
    }

    internal void Pump(Transport.PacketSession session, double now)
    {
        if (!Attach(session, now))
            return;
        _transfer.Pump(now);
    }

    /// <summary>
    /// Returns false when there is no playable session. A new session object or a new generation
    /// replaces the transfer and drops its partial state.
    /// </summary>
    private bool Attach(Transport.PacketSession session, double now)
    {
        if (session == null || !session.CanPlay)
            return false;
        if (_transfer == null || !ReferenceEquals(session, _session) || session.Generation != _generation)
        {
            _transfer?.Dispose();
            _transfer = new Transport.RuntimeContentTransfer(session, TransferChannel, now);
            _session = session;
            _generation = session.Generation;
        }
        return true;
    }

    /// <summary>
    /// Consume one product-content packet, handing each completed payload to admission.
    /// </summary>
    internal Transport.RuntimeContentReceive Receive(
        Transport.PacketSession session,
        double now,
        Transport.PacketLane lane,
        ReadOnlySpan<byte> packet)
    {
        // NotContent lets the caller route other packets elsewhere. Partial is also returned when
        // no playable session exists.
        if (!Transport.RuntimeContentTransfer.IsContent(packet))
            return Transport.RuntimeContentReceive.NotContent;
        if (!Attach(session, now))
            return Transport.RuntimeContentReceive.Partial;
        return _transfer.Receive(lane, packet, Admit);
    }

    private bool Admit(ReadOnlyMemory<byte> packed)
    {
        if (_admission == null ||
            !Transport.PayloadCompression.TryUnpack(packed.Span, PayloadChannel, out byte[] envelope) ||
            !GroupReplicationPayload.TryRead(
                envelope,
                out byte kind,
                out ulong sequence,
                out ulong tick,
                out ulong completedCommand,
                out ReadOnlySpan<byte> authenticated))
            return false;
        if (kind is GroupReplicationPayload.Content or GroupReplicationPayload.ArtContent)
        {
            // ArtContent uses the shared Art cache, or a throwaway one when none is set. Plain
            // Content passes no cache.
            VesselArtWire.ArtCache art = kind == GroupReplicationPayload.ArtContent
                ? Art ?? new VesselArtWire.ArtCache()
                : null;
            if (!_admission.TryAdmitContent(authenticated, art, out string digest, out System.Collections.Generic.List<string> missing))
            {
                // A refusal with a non-null missing list counts once in MissingArt, however many
                // entries the list holds.
                if (missing != null)
                    MissingArt++;
                return false;
            }
            ContentAdmitted++;
            // The parked frame is retried only when this digest matches the one it lacked. If it
            // fails again for missing content, AdmitFrame parks it anew.
            if (_pendingFrame != null && _pendingDigest == digest)
            {
                byte[] frame = _pendingFrame;
                _pendingFrame = null;
                _pendingDigest = null;
                AdmitFrame(frame, _pendingSequence, _pendingTick, _pendingCompletedCommand,
                    LiveFrameBytes);
            }
            return true;
        }
        // Frames from the transfer count in both BulkFramesAdmitted and FramesAdmitted.
        if (!AdmitFrame(authenticated, sequence, tick, completedCommand,
            BulkFrameBytes))
            return false;
        BulkFramesAdmitted++;
        return true;
    }

    /// <summary>
    /// The caller has already parsed the header counters, so only the envelope is admitted here,
    /// under the live cap.
    /// </summary>
    internal bool ReceiveFrame(
        ReadOnlySpan<byte> envelope,
        ulong sequence,
        ulong tick,
        ulong completedCommand)
    {
        return AdmitFrame(envelope, sequence, tick, completedCommand, LiveFrameBytes);
    }

    private bool AdmitFrame(
        ReadOnlySpan<byte> envelope,
        ulong sequence,
        ulong tick,
        ulong completedCommand,
        int maximumBytes)
    {
        if (_admission == null)
            return false;
        if (!_admission.TryAdmitFrame(
            envelope,
            sequence,
            tick,
            out Authority.EncounterStateCheckpoint checkpoint,
            out string missing,
            out Authority.GroupFrameProgress progress,
            maximumBytes))
        {
            FramesRefused++;
            if (missing != null)
            {
                MissingContent++;
                _missing = missing;
                // Only live frames are parked, in a single slot where a newer refusal replaces the
                // older one. Bulk frames are not kept.
                if (maximumBytes == LiveFrameBytes)
                {
                    // The span does not outlive the call, so the frame is copied.
                    _pendingFrame = envelope.ToArray();
                    _pendingDigest = missing;
                    _pendingSequence = sequence;
                    _pendingTick = tick;
                    _pendingCompletedCommand = completedCommand;
                }
            }
            return false;
        }

        // Any success clears the parked frame, even one waiting for a different digest. Only the
        // latest checkpoint is held until taken.
        FramesAdmitted++;
        _pendingFrame = null;
        _pendingDigest = null;
        _admitted = checkpoint;
        _admittedProgress = progress;
        return true;
    }

    internal bool TryTakeAdmitted(
        out Authority.EncounterStateCheckpoint checkpoint,
        out Authority.GroupFrameProgress progress)
    {
        // Progress is not cleared. It is only meaningful when the method returns true.
        checkpoint = _admitted;
        progress = _admittedProgress;
        _admitted = null;
        return checkpoint != null;
    }

    /// <summary>
    /// For example, digest A is reported at 1.0 s. If A is missing again at 1.3 s, nothing is
    /// reported (0.3 &lt; 0.5), but a call at 1.5 s or later reports it. A digest B at 1.3 s is
    /// reported immediately.
    /// </summary>
    internal bool TryTakeMissing(double now, out string digest)
    {
        digest = null;
        if (_missing == null)
            return false;
        // A throttled digest stays in _missing, so a later call can still report it.
        if (_missing == _reportedMissing && now - _reportedAt < MissingReportSeconds)
            return false;
        digest = _missing;
        _reportedMissing = _missing;
        _reportedAt = now;
        _missing = null;
        return true;
    }
}
