/*
 * Drives one side of a four-message control exchange (offer, ready, commit, ack) that moves a
 * route to a new generation and checkpoint before play is allowed, and reads and writes a fixed
 * 32-byte marker for resumed save slots. The host calls Begin to queue an offer. The joiner adopts
 * the offer in ReceiveControl and installs the checkpoint through InstallCheckpoint. Each side
 * then replies through TryFlushControl. The shared _pending field holds at most one outgoing
 * message, and later steps are accepted only after that message has been flushed, so the two sides
 * advance in lockstep.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace GarleZa.Net.Transport;

/// <summary>
/// Receiver-side four-message route activation. The host never activates until
/// its joiner has adopted Generation + Checkpoint, and no input is valid until
/// the route is Active for this generation.
/// </summary>
public sealed class RouteHandshake(Guid session, bool isHost)
{
    /// <summary>
    /// The payload is 40 bytes: a 16-byte big-endian checkpoint id, then InputAck, CommandAck and
    /// StructureRevision as 8-byte little-endian values. ReceiveControl parses this layout and
    /// TryFlushControl writes it.
    /// </summary>
    private const int ControlBytes = 16 + 8 + 8 + 8;
    private readonly Guid _session = session == Guid.Empty ? throw new ArgumentException("A route handshake needs a session.", nameof(session)) : session;
    private readonly bool _isHost = isHost;
    /// <summary>
    /// This is the control message waiting for TryFlushControl, or null. Every non-offer message is
    /// refused while it is set, so a side must send its own step before it accepts the peer's
    /// reply.
    /// </summary>
    private PacketKind? _pending;

    public uint Generation { get; private set; }

    public RouteCheckpoint Checkpoint { get; private set; }

    public RoutePhase Phase { get; private set; }

    /// <summary>
    /// Generation starts at 0 and Phase at its default, so nothing is playable before a handshake
    /// completes. For example, CanPlay(3) is false while a generation-4 exchange is still running.
    /// </summary>
    public bool CanPlay(uint generation) => generation == Generation && Phase == RoutePhase.Active;

    public void Begin(uint generation, RouteCheckpoint checkpoint)
    {
        if (!_isHost) throw new InvalidOperationException("Only authority can begin a route checkpoint.");
        // Generations must strictly increase. Because Generation starts at 0, the first Begin
        // needs at least 1, which matches ReceiveControl dropping generation 0.
        if (generation <= Generation || checkpoint.Id == Guid.Empty)
            throw new ArgumentException("Invalid route checkpoint.");
        Generation = generation;
        Checkpoint = checkpoint;
        Phase = RoutePhase.AwaitReady;
        _pending = PacketKind.RouteOffer;
    }

    public bool ReceiveControl(PacketHeader header, ReadOnlySpan<byte> payload)
    {
        // These cheap checks run before parsing, so a foreign session tag, a non-control lane or a
        // payload other than 40 bytes is dropped without touching state.
        if (header.SessionTag != PacketEnvelope.SessionTag(_session) ||
            header.Generation == 0 ||
            header.Lane != PacketLane.Control ||
            payload.Length != ControlBytes)
            return false;

        var checkpoint = new RouteCheckpoint(
            new Guid(payload[..16], bigEndian: true),
            BinaryPrimitives.ReadUInt64LittleEndian(payload[16..24]),
            BinaryPrimitives.ReadUInt64LittleEndian(payload[24..32]),
            BinaryPrimitives.ReadUInt64LittleEndian(payload[32..40]));
        if (checkpoint.Id == Guid.Empty) return false;

        // A joiner adopts any offer with a newer generation, whatever its current phase, which
        // restarts the exchange. An offer with an older or equal generation reaches none of the
        // branches below and returns false.
        if (header.Kind == PacketKind.RouteOffer && !_isHost && header.Generation > Generation)
        {
            Generation = header.Generation;
            Checkpoint = checkpoint;
            Phase = RoutePhase.AwaitCheckpoint;
            _pending = null;
            return true;
        }

        // Every later step must echo exactly the generation and checkpoint already held. A stale
        // message, or one arriving before this side flushed its own queued message, returns false
        // with no change.
        if (header.Generation != Generation ||
            checkpoint != Checkpoint ||
            _pending is not null)
        {
            return false;
        }
        // The host accepts ready only after its offer has been flushed, then queues the commit.
        if (_isHost && Phase == RoutePhase.AwaitReady && header.Kind == PacketKind.RouteReady)
        {
            Phase = RoutePhase.AwaitAck;
            _pending = PacketKind.RouteCommit;
            return true;
        }
        if (!_isHost && Phase == RoutePhase.AwaitCommit && header.Kind == PacketKind.RouteCommit)
        {
            Phase = RoutePhase.SendingAck;
            _pending = PacketKind.RouteAck;
            return true;
        }
        // The host goes Active only when it receives the joiner's ack.
        if (_isHost && Phase == RoutePhase.AwaitAck && header.Kind == PacketKind.RouteAck)
        {
            Phase = RoutePhase.Active;
            return true;
        }
        return false;
    }

    /// <summary>
    /// If install returns false, the phase stays AwaitCheckpoint so the step can be retried. If
    /// install throws, the route is marked Failed before the exception is rethrown.
    /// </summary>
    public bool InstallCheckpoint(uint generation, RouteCheckpoint checkpoint, Func<bool> install)
    {
        ArgumentNullException.ThrowIfNull(install);
        if (_isHost || Phase != RoutePhase.AwaitCheckpoint ||
            generation != Generation || checkpoint != Checkpoint) return false;
        try
        {
            if (!install()) return false;
        }
        catch
        {
            Abort();
            throw;
        }

        Phase = RoutePhase.AwaitCommit;
        _pending = PacketKind.RouteReady;
        return true;
    }

    /// <summary>
    /// Sends the control message queued for this generation on <paramref name="route"/>. Once a
    /// joiner's RouteAck is out its route is Active.
    /// </summary>
    public bool TryFlushControl(PacketRoute route)
    {
        // A route from a different generation is not used, and with nothing pending the method
        // returns false.
        if (_pending is not { } kind || route.Generation != Generation) return false;
        Span<byte> payload = stackalloc byte[ControlBytes];
        Checkpoint.Id.TryWriteBytes(payload[..16], bigEndian: true, out _);
        BinaryPrimitives.WriteUInt64LittleEndian(payload[16..24], Checkpoint.InputAck);
        BinaryPrimitives.WriteUInt64LittleEndian(payload[24..32], Checkpoint.CommandAck);
        BinaryPrimitives.WriteUInt64LittleEndian(payload[32..40], Checkpoint.StructureRevision);
        // On a failed send, _pending stays set, so a later call retries the same message.
        if (route.TrySend(kind, PacketLane.Control, payload) != PacketSendResult.Sent) return false;
        _pending = null;
        // The joiner becomes Active as soon as its ack is sent, whereas the host waits to receive
        // it.
        if (kind == PacketKind.RouteAck) Phase = RoutePhase.Active;
        return true;
    }

    /// <summary>
    /// Only a new Begin, or on a joiner a newer offer, moves the route out of Failed.
    /// </summary>
    public void Abort()
    {
        Phase = RoutePhase.Failed;
        _pending = null;
    }
}

/// <summary>
/// Session marker written into a resumed save slot so it can be matched on load.
/// </summary>
internal static class RouteResumeMarker
{
    private const uint Magic = 0x53524652;
    private const uint Version = 1;
    /// <summary>
    /// The marker is 4 bytes of magic, 4 bytes of version, a 16-byte big-endian session and an
    /// 8-byte little-endian revision, for 4+4+16+8 = 32 bytes.
    /// </summary>
    internal const int Bytes = 32;

    internal static byte[] Write(Guid session, ulong structureRevision)
    {
        var bytes = new byte[Bytes];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), Version);
        session.TryWriteBytes(bytes.AsSpan(8, 16), bigEndian: true, out _);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(24), structureRevision);
        return bytes;
    }

    /// <summary>
    /// This checks only the leading magic, so it can accept a buffer that TryRead still rejects for
    /// its length or version.
    /// </summary>
    internal static bool IsMarker(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == Magic;

    internal static bool TryRead(ReadOnlySpan<byte> bytes, out Guid session, out ulong structureRevision)
    {
        session = Guid.Empty;
        structureRevision = 0;
        if (bytes.Length != Bytes || !IsMarker(bytes) ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes[4..8]) != Version)
        {
            return false;
        }
        session = new Guid(bytes[8..24], bigEndian: true);
        structureRevision = BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..32]);
        // A well-formed marker with an empty session still returns false, even though
        // structureRevision has been filled in.
        return session != Guid.Empty;
    }
}
