/*
 * Turns the local simulator's encounter group into outbound replication payloads for one packet
 * session. Pump binds the sender to a session and generation, resets its state when either
 * changes, and drives a single RuntimeContentTransfer. Receive feeds that transfer's
 * acknowledgements and rejections back: an acknowledgement records the immutable content as
 * retained by the peer, and a rejection schedules a growing retry delay. Capture runs each
 * interval after Pump. It closes the group's membership and makes sure an exact immutable content
 * generation exists. It then returns a small frame directly, queues an oversized frame as a
 * reliable transfer, or, while the peer lacks the content, starts the content transfer and returns
 * a self-contained inline frame. Only one transfer is outstanding at a time, and the in-flight
 * fields track it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

/// <summary>
/// Authoritative outbound group replication for one ship's current encounter interval. Content
/// and oversized frames ride the same bounded content transfer (§11.15); frame transfers carry monotonic
/// bundle sequences while content uses sequence zero and refusal backoff (§6.10.3).
/// </summary>
internal sealed class GroupReplicationSender
{
    internal const string StreamId = "\u0001group";
    internal const double MembershipHorizonSeconds = 2.0;
    internal const double RetainHorizonSeconds = 3.0;
    internal const int MaximumTransferBytes = 16_842_868;
    internal const int MaximumWireBytes = 16_842_876;
    private const double RefusalBackoffSeconds = 0.5;
    private const ulong InlineTopologySalt = 0x9E37_79B9_7F4A_7C15UL;
    private const double MaximumRefusalBackoffSeconds = 10;

    private readonly EncounterGroupMembership _membership = new();
    /// <summary>
    /// Created lazily by Pump and disposed on reset or failure; while it is null no transfer can
    /// start and Receive reports content packets as partial.
    /// </summary>
    private RuntimeContentTransfer? _transfer;
    private PacketSession? _session;
    private uint _generation;
    private EncounterContentContext? _context;
    /// <summary>
    /// The current interval's checkpoint address; when Capture sees a different one it discards
    /// retained fingerprints, content, refusal state and membership.
    /// </summary>
    private EncounterCheckpointAddress _address;
    private CheckpointImmutableContent? _content;
    private CheckpointImmutableContent? _inFlightContent;
    /// <summary>
    /// The content whose art pool was last located, so repeated content transfers of the same
    /// generation skip Pool.Locate.
    /// </summary>
    private CheckpointImmutableContent? _pooledContent;
    private ContentArtWire.Pool? _pool;
    private EncounterCheckpointAddress _inFlightAddress;
    /// <summary>
    /// Id of the one outstanding transfer; zero means idle, which is what CanStartTransfer checks.
    /// </summary>
    private ulong _inFlightId;
    private int _inFlightBytes;
    private bool _inFlightFrame;
    /// <summary>
    /// Refusals are counted per fingerprint: a rejection of a different fingerprint restarts the
    /// count at one.
    /// </summary>
    private string? _refusedFingerprint;
    private int _refusals;
    /// <summary>
    /// Earliest time a content transfer may start again; negative infinity allows one at once.
    /// </summary>
    private double _retryAt = double.NegativeInfinity;
    /// <summary>
    /// Fingerprints the peer acknowledged in this interval, oldest first, with their byte lengths;
    /// Retain bounds the list to four entries and 16,777,216 bytes.
    /// </summary>
    private readonly List<(string Fingerprint, int Bytes)> _retained = [];
    private int _retainedBytes;
    /// <summary>
    /// Time of the latest Pump; Capture and Receive use it because they take no clock of their own.
    /// </summary>
    private double _now;
    /// <summary>
    /// Starts at negative infinity, so PublishedRecently is false before the first published frame.
    /// </summary>
    private double _publishedAt = double.NegativeInfinity;
    private const double RecentFrameSeconds = 0.25;

    /// <summary>Whether a frame was published within the recent-frame window.</summary>
    internal bool PublishedRecently(double now) => now - _publishedAt <= RecentFrameSeconds;
    /// <summary>
    /// Cached terrain encoding, reused while the journal, the solar system object and the revision
    /// sequence all still match.
    /// </summary>
    private byte[]? _terrain;
    private object? _terrainJournal;
    private object? _terrainSystem;
    private ulong _terrainSequence;

    internal long FramesPublished { get; private set; }
    internal long BulkFramesSent { get; private set; }
    /// <summary>Every bulk-sized frame offered to the bounded transfer; retries of the same tick are distinct wraps.</summary>
    internal long BulkFramesWrapped { get; private set; }
    internal long ContentTransfers { get; private set; }
    internal long ContentBytesSent { get; private set; }
    internal long CaptureFailures { get; private set; }
    internal long ContentRefusals { get; private set; }
    internal long ContentEncodings { get; private set; }
    /// <summary>Art pools located for a new content generation; later transfers of the same generation reuse the pool.</summary>
    internal long ContentPoolsLocated { get; private set; }
    internal long ClosureOverflows { get; private set; }
    internal int LastFrameBytes { get; private set; }
    /// <summary>The number of members in the current encounter group.</summary>
    internal int LastGroupSize => _membership.Count;
    internal string? Failure { get; private set; }
    /// <summary>The members of the current encounter group.</summary>
    internal IReadOnlySet<string> Members => _membership.Members;
    /// <summary>Identity of the shared world behind the last published frame, derived from its content fingerprint.</summary>
    internal ulong Topology { get; private set; }
    /// <summary>Inline frames published while the peer had not yet retained the current content.</summary>
    internal long InlineFramesPublished { get; private set; }
    /// <summary>
    /// Tracks which art hashes the peer holds; Reset leaves it and the counters untouched.
    /// </summary>
    internal PeerArtLedger Art { get; } = new();
    private string[] _inFlightArt = [];

    /// <summary>
    /// Returns the sender to its unbound state and disposes any transfer; Pump sets the session and
    /// generation again right after calling this.
    /// </summary>
    internal void Reset()
    {
        _transfer?.Dispose();
        _transfer = null;
        _session = null;
        _generation = 0;
        _context = null;
        _address = default;
        _content = null;
        _pooledContent = null;
        _pool = null;
        ClearInFlight();
        _refusedFingerprint = null;
        _refusals = 0;
        _retryAt = double.NegativeInfinity;
        _retained.Clear();
        _retainedBytes = 0;
        _membership.Forget();
        _publishedAt = double.NegativeInfinity;
        _terrain = null;
        _terrainJournal = null;
        _terrainSystem = null;
        Failure = null;
    }

    /// <summary>
    /// Drops a fingerprint from the retained list, so the next Capture treats that content as
    /// missing and transfers it again; unknown fingerprints are ignored.
    /// </summary>
    internal void ContentMissing(string fingerprint)
    {
        int index = IndexOfRetained(fingerprint);
        if (index < 0)
            return;
        _retainedBytes -= _retained[index].Bytes;
        _retained.RemoveAt(index);
    }

    internal void Pump(PacketSession session, double now)
    {
        // A session that cannot play leaves all state untouched, including any transfer.
        if (session == null || !session.CanPlay)
            return;
        _now = now;
        // A different session object or a new generation means the peer's state is unknown, so
        // everything is reset before binding.
        if (!ReferenceEquals(session, _session) || session.Generation != _generation)
        {
            Reset();
            _session = session;
            _generation = session.Generation;
        }
        // Once Failure is set, no new transfer is created until a reset clears it, and Capture
        // keeps returning null.
        if (_transfer == null && Failure == null)
            _transfer = new RuntimeContentTransfer(session, MaximumWireBytes, now);
        _transfer?.Pump(now);
        string? transferFailure = _transfer?.FailureReason;
        if (transferFailure != null)
        {
            // A failed transfer is dropped together with its in-flight record, and its reason
            // becomes the sender's Failure.
            _transfer!.Dispose();
            _transfer = null;
            ClearInFlight();
            Failure = transferFailure;
        }
    }

    internal RuntimeContentReceive Receive(PacketLane lane, ReadOnlySpan<byte> packet)
    {
        // Non-content packets are left to other handlers.
        if (!RuntimeContentTransfer.IsContent(packet))
            return RuntimeContentReceive.NotContent;
        if (_transfer == null)
            return RuntimeContentReceive.Partial;
        RuntimeContentReceive result = _transfer.Receive(lane, packet, null);
        // Only an acknowledgement of the current in-flight id counts. Art is confirmed for any
        // such transfer, but content is retained only when it still belongs to the current
        // address.
        if (result == RuntimeContentReceive.Acknowledged && _transfer.LastAcknowledgedTransfer == _inFlightId)
        {
            Art.Confirm(_inFlightArt);
            if (_inFlightContent != null && _inFlightAddress == _address)
            {
                Retain(_inFlightContent);
                _refusedFingerprint = null;
                _refusals = 0;
            }
            ClearInFlight();
        }
        else if (result == RuntimeContentReceive.Rejected)
        {
            // A rejected transfer's art hashes are forgotten by the ledger, whether it carried
            // content or a frame.
            Art.Forget(_inFlightArt);
            if (_inFlightContent != null && _inFlightAddress == _address)
            {
                // Example: successive refusals of one fingerprint wait 0.5, 1, 2, 4 and 8 seconds,
                // and from the sixth on the 10-second cap applies; the exponent itself is capped
                // at 8.
                _refusals = _refusedFingerprint == _inFlightContent.Fingerprint ? _refusals + 1 : 1;
                _refusedFingerprint = _inFlightContent.Fingerprint;
                ContentRefusals++;
                _retryAt = _now + Math.Min(MaximumRefusalBackoffSeconds,
                    RefusalBackoffSeconds * Math.Pow(2, Math.Min(_refusals - 1, 8)));
            }
            ClearInFlight();
        }
        return result;
    }

    /// <summary>Build, admit, and queue this interval's bundle, or null while transferring or unavailable.</summary>
    internal byte[]? Capture(
        EncounterSimulator domain,
        string vesselId,
        string boardCabinId,
        EncounterCheckpointAddress address,
        Simulator contentSource,
        GroupFrameProgress progress,
        Func<ulong> nextSequence)
    {
        // Nothing is built without a bound session, after a transfer failure, or for an invalid
        // address.
        if (_session == null || Failure != null || !address.IsValid)
            return null;
        if (address != _address)
        {
            _address = address;
            _retained.Clear();
            _retainedBytes = 0;
            // Immutable content is interval-local (§6.10.3); never let a prior interval's retained
            // bytes resend stale checkpoints after the peer's content closes.
            _content = null;
            _refusals = 0;
            _refusedFingerprint = null;
            _retryAt = double.NegativeInfinity;
            _membership.Forget();
        }
        // Only a local focus vessel is replicated; a missing or remote one yields null.
        if (domain.State.ById(vesselId) is not Vessel focus || focus.Remote)
            return null;
        // A group that fails to close within the membership and retain horizons counts as an
        // overflow and is not sent.
        if (!_membership.Build(domain.State, focus, boardCabinId,
            MembershipHorizonSeconds, RetainHorizonSeconds, _now, domain.Pilots))
        {
            ClosureOverflows++;
            return null;
        }
        EncounterSimulator group;
        EncounterCheckpointSections sections;
        bool bulk = false;
        try
        {
            // The context is built once and reused until a capture failure clears it.
            _context ??= new EncounterContentContext(contentSource, false);
            group = domain.CaptureGroup(_membership.Members, vesselId);
            _terrain = TerrainFor(domain);
            // Short-circuit order matters: TryCapture runs only on current content, and a false
            // result means the generation went stale mid-capture, so content is captured afresh.
            if (_content == null || !_content.IsCurrent || !TryCapture(group, out sections, out bulk))
            {
                // The exact content generation is stale or missing; checkpoint codecs need an
                // immutable exact generation, so it is captured again on this rare path.
                _content = EncounterStateCheckpointCodec.CaptureImmutableContent(group);
                if (!TryCapture(group, out sections, out bulk))
                    throw new InvalidOperationException("Group content is incomplete.");
            }
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            // Clearing context and content makes the next call rebuild both from scratch.
            _context = null;
            _content = null;
            CaptureFailures++;
            return null;
        }
        // The in-flight transfer counts as current only if it carries this same content object for
        // this address, and its TransferredBytes still equals the size recorded at start.
        bool inFlightCurrent = _inFlightContent != null
            && ReferenceEquals(_inFlightContent, _content)
            && _inFlightAddress == _address
            && _transfer != null
            && _transfer.TransferredBytes == _inFlightBytes;
        // The signaled topology is derived from the content fingerprint; the low bit keeps it nonzero.
        ulong topology = Convert.ToUInt64(_content.Fingerprint[..16], 16) | 1;
        // Content is replicated before gameplay frames (§6.10.3). Until the peer has retained this
        // generation, the group ships as a self-contained inline frame while the content transfers.
        bool contentMissing = IndexOfRetained(_content.Fingerprint) < 0 && (!inFlightCurrent || bulk);
        // Content counts as missing when the peer has not retained it and either no current
        // transfer carries it or the frame is bulk. A small frame whose content is already in
        // flight therefore takes the direct path below.
        if (contentMissing)
        {
            // CanStartTransfer(true) also waits out the refusal backoff, so during backoff, or
            // while another transfer is outstanding, only the inline frame goes out.
            if (CanStartTransfer(true))
            {
                EncounterCheckpointAddress transferAddress = _address;
                AdmittedEncounterReplicationCodec.ValidateContent(
                    _content!, group.CheckpointSimulator(), _context!, transferAddress);
                if (!ReferenceEquals(_pooledContent, _content))
                {
                    _pool = ContentArtWire.Pool.Locate(_content!.Bytes.Span);
                    _pooledContent = _content;
                    ContentPoolsLocated++;
                }
                // Art the ledger already confirmed is externalized out of the envelope. The pool's
                // hashes are recorded as in flight, so an acknowledgement confirms them and a
                // rejection forgets them.
                byte[] envelope = AdmittedEncounterCheckpointCodec.Wrap(
                    ContentArtWire.Externalize(_content!.Bytes.Span, _pool, Art.Confirmed), _context!, transferAddress, 1);
                ContentEncodings++;
                // Kind 3 carries content with zero sequence, tick and command. Passing the content
                // object subjects the start to backoff and lets an acknowledgement retain it.
                if (StartTransfer(3, 0, 0, 0, envelope, _content))
                    _inFlightArt = _pool!.Hashes;
            }
            byte[] inline;
            try
            {
                // Uses the same 32 KiB limit as a direct frame; an inline frame that cannot be
                // encoded makes this call return null without counting a failure.
                inline = AdmittedEncounterReplicationCodec.EncodeInlineFrame(
                    group, _context!, _address, progress, 32_768, _terrain);
            }
            catch (InvalidDataException)
            {
                return null;
            }
            // Inline frames advertise a salted topology, so it differs from the one sent once
            // content is retained; the OR keeps the low bit set.
            Topology = topology ^ InlineTopologySalt | 1;
            _publishedAt = _now;
            LastFrameBytes = inline.Length;
            InlineFramesPublished++;
            FramesPublished++;
            return inline;
        }
        // Only one transfer runs at a time, so a bulk frame is skipped while any transfer is
        // outstanding, including a content one, and the caller gets null either way.
        if (bulk)
        {
            // A membership-closed group that remains larger than one congestion-sized frame uses an
            // ordinary reliable transfer on its currently verified lane (§11.15).
            if (_transfer != null && _inFlightId == 0)
            {
                byte[]? wrapped = WrapFrame(sections, progress);
                if (wrapped != null)
                {
                    BulkFramesWrapped++;
                    // nextSequence is evaluated as an argument, so a sequence is drawn whenever
                    // wrapping succeeded. A frame start carries no content, so refusal backoff
                    // does not apply to it.
                    if (StartTransfer(2, nextSequence(), group.Tick,
                        progress.CompletedCommand, wrapped, null))
                        BulkFramesSent++;
                }
            }
            return null;
        }
        // Direct path: the frame fits 32 KiB, and the peer has retained its content or is
        // currently receiving it.
        byte[]? payload = WrapFrame(sections, progress);
        if (payload == null)
            return null;
        Topology = topology;
        _publishedAt = _now;
        LastFrameBytes = payload.Length;
        FramesPublished++;
        return payload;
    }

    /// <summary>
    /// Returns null when the domain has no terrain revision; Capture stores the result, so that
    /// also clears the cache.
    /// </summary>
    private byte[]? TerrainFor(EncounterSimulator domain)
    {
        if (domain.TerrainRevision is not { } revision)
            return null;
        if (_terrain != null && ReferenceEquals(_terrainJournal, revision.Journal)
            && ReferenceEquals(_terrainSystem, domain.State.SolarSystem) && _terrainSequence == revision.Sequence)
        {
            return _terrain;
        }
        _terrain = TerrainCheckpointCodec.Encode(domain.State.SolarSystem);
        _terrainJournal = revision.Journal;
        _terrainSystem = domain.State.SolarSystem;
        _terrainSequence = revision.Sequence;
        return _terrain;
    }

    /// <summary>
    /// Wrap failures count as capture failures but, unlike Capture's catch, keep the context and
    /// content.
    /// </summary>
    private byte[]? WrapFrame(EncounterCheckpointSections sections, GroupFrameProgress progress)
    {
        try
        {
            return AdmittedEncounterReplicationCodec.WrapFrame(
                sections, _content!, _context!, _address, progress);
        }
        catch (InvalidDataException)
        {
            CaptureFailures++;
            return null;
        }
    }

    private bool TryCapture(EncounterSimulator group, out EncounterCheckpointSections sections, out bool bulk)
    {
        sections = null!;
        bulk = false;
        try
        {
            sections = AdmittedEncounterReplicationCodec.CaptureFrameSections(
                group, _content!, _context!, _address, _terrain);
            // Frames up to 32 KiB go direct and frames up to 4,194,304 bytes become bulk
            // transfers; anything larger throws InvalidDataException, which Capture's catch turns
            // into a capture failure.
            if (AdmittedEncounterReplicationCodec.FrameFits(sections, 32_768))
                return true;
            if (!AdmittedEncounterReplicationCodec.FrameFits(sections, 4_194_304))
                throw new InvalidDataException("Encounter requires a bounded recovery transfer instead of a gameplay frame.");
            bulk = true;
            return true;
        }
        catch (InvalidOperationException) when (_content!.IsCurrent)
        {
            // Added vessels intentionally stale the exact generation. Rebuild once; never ship it.
            return false;
        }
    }

    /// <summary>
    /// Content starts also wait out the refusal backoff; frame starts need only an existing, idle
    /// transfer.
    /// </summary>
    private bool CanStartTransfer(bool content) =>
        _transfer != null && _inFlightId == 0 && (!content || _now >= _retryAt);

    private bool StartTransfer(
        byte kind,
        ulong sequence,
        ulong tick,
        ulong completedCommand,
        byte[] envelope,
        CheckpointImmutableContent? content)
    {
        if (!CanStartTransfer(content != null))
            return false;
        // The payload is written and then compressed, and the compressed length is what
        // _inFlightBytes and ContentBytesSent record.
        byte[] payload = PayloadCompression.Pack(
            GroupReplicationPayload.Write(kind, sequence, tick, completedCommand, envelope));
        // If the transfer declines, no in-flight state changes and the caller sees false.
        if (!_transfer!.TryStart(new CheckpointPayload(payload), out ulong id))
            return false;
        _inFlightId = id;
        _inFlightBytes = payload.Length;
        _inFlightContent = content;
        _inFlightAddress = _address;
        _inFlightFrame = kind == 2;
        // Only non-frame kinds add to the content statistics.
        if (!_inFlightFrame)
        {
            ContentTransfers++;
            ContentBytesSent += payload.Length;
        }
        return true;
    }

    /// <summary>
    /// Returns every in-flight field to idle, which reopens CanStartTransfer; it runs on
    /// acknowledgement, rejection, transfer failure and reset.
    /// </summary>
    private void ClearInFlight()
    {
        _inFlightId = 0;
        _inFlightBytes = 0;
        _inFlightContent = null;
        _inFlightFrame = false;
        _inFlightAddress = default;
        _inFlightArt = [];
    }

    /// <summary>
    /// Evicts the oldest entries until fewer than four remain and the new length fits. Example:
    /// with two 7,000,000-byte entries, adding 5,000,000 evicts the first and leaves 12,000,000.
    /// Content over 16,777,216 bytes empties the list and is not added.
    /// </summary>
    private void Retain(CheckpointImmutableContent content)
    {
        if (IndexOfRetained(content.Fingerprint) >= 0)
            return;
        int bytes = content.Bytes.Length;
        while (_retained.Count >= 4
            || _retainedBytes > 16_777_216 - bytes)
        {
            if (_retained.Count == 0)
                return;
            _retainedBytes -= _retained[0].Bytes;
            _retained.RemoveAt(0);
        }
        _retained.Add((content.Fingerprint, bytes));
        _retainedBytes += bytes;
    }

    /// <summary>
    /// A linear scan is enough because the list holds at most four entries; string equality here is
    /// ordinal.
    /// </summary>
    private int IndexOfRetained(string fingerprint)
    {
        for (int index = 0; index < _retained.Count; index++)
        {
            if (_retained[index].Fingerprint == fingerprint)
                return index;
        }
        return -1;
    }
}
