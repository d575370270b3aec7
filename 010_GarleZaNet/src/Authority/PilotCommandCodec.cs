/*
 * Builds and parses fixed-layout little-endian packets for pilot commands and their
 * acknowledgements. Both share a 68-byte header: byte 0 is the kind, byte 1 is zero for commands
 * or the receipt state for acks, bytes 2–3 hold the payload length (zero for acks), bytes 4–35
 * hold the four-part address, and bytes 36–67 hold four 64-bit fields. Readers drop packets whose
 * address differs from the expected one in any part. Ack consistency rules are checked on both
 * write and read.
 */
namespace GarleZa.Net.Authority;

using System;
using System.Buffers.Binary;

using GarleZa.Core.Sim;

public readonly record struct PilotCommandAck(
    ulong NextExpectedId,
    ulong CompletedThrough,
    PilotCommandReceipt Receipt)
{
    /// <summary>
    /// CompletedThrough must be below NextExpectedId, so the subtraction cannot wrap, and the gap
    /// may be at most 65. The receipt must then match its state. For example, with Next 10 and
    /// CompletedThrough 5: Executing needs id 6, Pending needs id 6–9, Applied needs id 1–5,
    /// Rejected or Expired accept any id 1–9, and None needs id and tick both zero.
    /// </summary>
    public bool IsValid => NextExpectedId != 0
                           && CompletedThrough < NextExpectedId
                           && NextExpectedId - CompletedThrough <= 65UL
                           && (Receipt.State == CommandState.None
                               ? Receipt.Id == 0UL && Receipt.CompletionTick == 0UL
                               : Receipt.Id != 0UL
                                 && Receipt.Id < NextExpectedId
                                 && Receipt.State switch
                                 {
                                     CommandState.Pending => Receipt.Id > CompletedThrough
                                                             && Receipt.CompletionTick == 0UL,
                                     CommandState.Executing => Receipt.Id == CompletedThrough + 1UL
                                                               && Receipt.CompletionTick == 0UL,
                                     CommandState.Applied => Receipt.Id <= CompletedThrough,
                                     CommandState.Rejected or CommandState.Expired => true,
                                     _ => false
                                 });
}

public static class PilotCommandCodec
{
    public const byte CommandKind = 2;
    public const byte AckKind = 3;
    /// <summary>
    /// 68 bytes = 4 bytes of kind, flag and length, plus 32 bytes of address, plus four 8-byte
    /// fields.
    /// </summary>
    public const int HeaderBytes = 68;
    public const int AckBytes = HeaderBytes;
    public const int MaximumBytes = HeaderBytes + 1024;

    public static int WriteCommand(
        Span<byte> destination, PilotInputAddress address,
        in PilotCommandHeader command, ReadOnlySpan<byte> payload)
    {
        // Ids 0 and ulong.MaxValue are refused, and the payload must be 1 to 1024 bytes, so the
        // ushort length cast below cannot overflow.
        if (!address.IsValid
            || command.Id is 0 or ulong.MaxValue
            || payload.Length is < 1 or > 1024
            || destination.Length < HeaderBytes + payload.Length)
            throw new ArgumentException("Command packet address, identifier or size is invalid.");
        destination[0] = CommandKind;
        destination[1] = 0;
        BinaryPrimitives.WriteUInt16LittleEndian(destination[2..], (ushort)payload.Length);
        WriteAddress(destination[4..], address);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[36..], command.Id);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[44..], command.Tick);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[52..], command.RequiredInputSequence);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[60..], command.TopologyRevision);
        // Only the first HeaderBytes + payload.Length bytes of destination are written, and that
        // count is returned.
        payload.CopyTo(destination[HeaderBytes..]);
        return HeaderBytes + payload.Length;
    }

    public static bool TryReadCommand(
        ReadOnlySpan<byte> packet, PilotInputAddress address,
        out PilotCommandHeader command, out ReadOnlySpan<byte> payload)
    {
        command = default;
        payload = default;
        if (!address.IsValid || packet.Length < HeaderBytes
            || packet[0] != CommandKind || packet[1] != 0
            || !MatchesAddress(packet[4..], address))
            return false;
        var payloadLength = BinaryPrimitives.ReadUInt16LittleEndian(packet[2..]);
        // The length must match exactly: a 100-byte payload requires a packet of exactly 168
        // bytes, so truncated or padded packets are rejected.
        if (payloadLength is < 1 or > 1024
            || packet.Length != HeaderBytes + payloadLength)
            return false;
        var id = BinaryPrimitives.ReadUInt64LittleEndian(packet[36..]);
        if (id is 0 or ulong.MaxValue)
            return false;
        command = new(
            id,
            BinaryPrimitives.ReadUInt64LittleEndian(packet[44..]),
            BinaryPrimitives.ReadUInt64LittleEndian(packet[52..]),
            BinaryPrimitives.ReadUInt64LittleEndian(packet[60..]));
        // The payload is a slice of the input packet, not a copy, so it is only valid while the
        // packet's memory is.
        payload = packet[HeaderBytes..];
        return true;
    }

    public static int WriteAck(Span<byte> destination, PilotInputAddress address, in PilotCommandAck ack)
    {
        if (!address.IsValid || !ack.IsValid || destination.Length < AckBytes)
            throw new ArgumentException("Command acknowledgement is invalid.");
        destination[0] = AckKind;
        // The receipt state travels in the flag byte, while the length field is fixed at zero for
        // acks.
        destination[1] = (byte)ack.Receipt.State;
        BinaryPrimitives.WriteUInt16LittleEndian(destination[2..], 0);
        WriteAddress(destination[4..], address);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[36..], ack.Receipt.Id);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[44..], ack.Receipt.CompletionTick);
        // Ack fields reuse the command offsets: receipt id, completion tick, next expected id and
        // completed-through, in that order.
        BinaryPrimitives.WriteUInt64LittleEndian(destination[52..], ack.NextExpectedId);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[60..], ack.CompletedThrough);
        return AckBytes;
    }

    public static bool TryReadAck(
        ReadOnlySpan<byte> packet, PilotInputAddress address, out PilotCommandAck ack)
    {
        ack = default;
        // Acks carry no payload, so the packet must be exactly 68 bytes with a zero length field.
        if (!address.IsValid || packet.Length != AckBytes
            || packet[0] != AckKind || BinaryPrimitives.ReadUInt16LittleEndian(packet[2..]) != 0
            || !MatchesAddress(packet[4..], address))
            return false;
        var value = new PilotCommandAck(
            BinaryPrimitives.ReadUInt64LittleEndian(packet[52..]),
            BinaryPrimitives.ReadUInt64LittleEndian(packet[60..]),
            new(
                BinaryPrimitives.ReadUInt64LittleEndian(packet[36..]),
                (CommandState)packet[1],
                BinaryPrimitives.ReadUInt64LittleEndian(packet[44..])));
        if (!value.IsValid)
            return false;
        ack = value;
        return true;
    }

    /// <summary>
    /// Offsets are relative to the slice, so the address occupies packet bytes 4–35 as domain,
    /// epoch, pilot and lease.
    /// </summary>
    private static void WriteAddress(Span<byte> destination, PilotInputAddress address)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(destination[..8], address.Domain);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[8..16], address.Epoch);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[16..24], address.Pilot);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[24..32], address.Lease);
    }

    /// <summary>
    /// The comparison stops at the first part that differs; all four must match for a packet to be
    /// accepted.
    /// </summary>
    private static bool MatchesAddress(ReadOnlySpan<byte> source, PilotInputAddress address) =>
        BinaryPrimitives.ReadUInt64LittleEndian(source[..8]) == address.Domain
        && BinaryPrimitives.ReadUInt64LittleEndian(source[8..16]) == address.Epoch
        && BinaryPrimitives.ReadUInt64LittleEndian(source[16..24]) == address.Pilot
        && BinaryPrimitives.ReadUInt64LittleEndian(source[24..32]) == address.Lease;
}
