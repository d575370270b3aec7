/*
 * Packs an authority acknowledgement of a pilot's progress into at most 48 bytes and reads it back
 * for a given input address. The fixed 8-byte header holds the kind byte, a flag byte (bit 0
 * neutral, bit 1 revoked), an optional arrival slack in milliseconds and the address tag. Four
 * varints follow it. Both directions run IsValid, so a decoded value meets the same rules the
 * writer enforces.
 */
using System.Buffers.Binary;
using GarleZa.Net.Transport;

namespace GarleZa.Net.Authority;

/// <summary>Bounded, idempotent authoritative ACK; not retained mission history.</summary>
public static class PilotProgressCodec
{
    public const byte MessageKind = 4;
    private const int HeaderBytes = 8, SlackBias = 32_768;
    public const int MaximumBytes = 48;
    internal const double MaximumSlackSeconds = 32;

    /// <summary>
    /// Topology revision must be nonzero and the throttle sequence cannot pass the input sequence.
    /// Tick zero is allowed only while the input sequence is still zero.
    /// </summary>
    public static bool IsValid(in PilotAuthorityProgress progress)
        => progress.TopologyRevision != 0 && progress.ThrottleSequence <= progress.InputSequence && (progress.Tick != 0 || progress.InputSequence == 0);

    public static int Write(Span<byte> destination, PilotInputAddress address, in PilotAuthorityProgress progress)
        => Write(destination, address, progress, null);

    internal static int Write(Span<byte> destination, PilotInputAddress address, in PilotAuthorityProgress progress, double? arrivalSlackSeconds)
    {
        // The buffer must hold the full 48-byte maximum even when the varints end up shorter.
        if (!address.IsValid || !IsValid(progress) || destination.Length < MaximumBytes) throw new ArgumentException("Pilot progress address, value or buffer is invalid.");
        destination[0] = MessageKind;
        destination[1] = (byte)((progress.Neutral ? 1 : 0) | (progress.Revoked ? 2 : 0));
        BinaryPrimitives.WriteUInt16LittleEndian(destination[2..], EncodeSlack(arrivalSlackSeconds));
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], PilotInputCodec.AddressTag(address));
        var offset = HeaderBytes;
        offset += WireVarint.Write(destination[offset..], progress.Tick);
        offset += WireVarint.Write(destination[offset..], progress.InputSequence);
        // Sending the gap rather than the throttle sequence keeps this varint small when throttle
        // trails input closely.
        offset += WireVarint.Write(destination[offset..], progress.InputSequence - progress.ThrottleSequence);
        offset += WireVarint.Write(destination[offset..], progress.TopologyRevision);
        return offset;
    }

    public static bool TryRead(ReadOnlySpan<byte> packet, PilotInputAddress address, out PilotAuthorityProgress progress)
        => TryRead(packet, address, out progress, out _);

    internal static bool TryRead(ReadOnlySpan<byte> packet, PilotInputAddress address, out PilotAuthorityProgress progress, out double? arrivalSlackSeconds)
    {
        progress = default;
        arrivalSlackSeconds = null;
        // A flag byte above 3 would carry bits the reader does not know, and a tag mismatch
        // rejects a packet addressed to another pilot input.
        if (!address.IsValid || packet.Length <= HeaderBytes || packet.Length > MaximumBytes || packet[0] != MessageKind || packet[1] > 3 || BinaryPrimitives.ReadUInt32LittleEndian(packet[4..]) != PilotInputCodec.AddressTag(address)) return false;
        var offset = HeaderBytes;
        // The four varints must use exactly the remaining bytes. Delta is checked against
        // inputSequence before it is subtracted, so the throttle sequence cannot fall below zero.
        if (!WireVarint.TryRead(packet, ref offset, out var tick) || !WireVarint.TryRead(packet, ref offset, out var inputSequence) || !WireVarint.TryRead(packet, ref offset, out var delta) || !WireVarint.TryRead(packet, ref offset, out var revision) || offset != packet.Length || delta > inputSequence) return false;
        var decoded = new PilotAuthorityProgress(tick, inputSequence, inputSequence - delta, (packet[1] & 1) != 0, revision, (packet[1] & 2) != 0);
        if (!IsValid(decoded)) return false;
        progress = decoded;
        var encodedSlack = BinaryPrimitives.ReadUInt16LittleEndian(packet[2..]);
        // Zero marks absent slack. For example, 34268 decodes to (34268 - 32768) / 1000 = 1.5
        // seconds.
        if (encodedSlack != 0) arrivalSlackSeconds = (encodedSlack - SlackBias) / 1000.0;
        return true;
    }

    /// <summary>
    /// Clamps to ±32 s, rounds to milliseconds away from zero and adds the bias: -32 s gives 768
    /// and +32 s gives 64768, so a present value stays nonzero. A null or non-finite input writes
    /// 0.
    /// </summary>
    private static ushort EncodeSlack(double? seconds)
        => seconds is not { } value || !double.IsFinite(value) ? (ushort)0 : (ushort)Math.Clamp((int)Math.Round(Math.Clamp(value, -MaximumSlackSeconds, MaximumSlackSeconds) * 1000, MidpointRounding.AwayFromZero) + SlackBias, 1, ushort.MaxValue);
}
