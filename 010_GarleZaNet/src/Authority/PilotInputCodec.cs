/*
 * Packs one to four pilot input samples into a compact packet and unpacks them again. WriteFrame
 * first quantizes each sample into a fixed 40-byte layout. Write then copies only the nonzero
 * axes, and a throttle that is present, from that layout onto the wire behind a per-sample flag
 * byte. TryRead rebuilds the same layout, and ReadFrame turns it back into a sample. Both
 * directions require every sample to be valid and ordered after its predecessor, and the header
 * carries a tag derived from the address.
 */
using System.Buffers.Binary;
using GarleZa.Net.Transport;

namespace GarleZa.Net.Authority;

/// <summary>Fixed-size little-endian wire form of pilot input samples.</summary>
public static class PilotInputCodec
{
    public const byte MessageKind = 1;
    public const int MaximumFrames = 4;
    public const int HeaderBytes = 6;
    const int Axes = 7;
    /// <summary>
    /// Bits 0–6 flag the seven axes, so the throttle flag takes the top bit and every flag bit has
    /// a meaning.
    /// </summary>
    const byte ThrottleBit = 1 << 7;
    /// <summary>
    /// The fixed layout puts tick at 0–7, sequence at 8–15, six 16-bit axes at 16–27, throttle at
    /// 28–29, throttle sequence at 30–37 and joint rotation at 38–39, 40 bytes in all.
    /// </summary>
    public const int FrameBytes = 8 + 8 + (Axes - 1) * sizeof(short) + sizeof(ushort) + 8 + sizeof(short);
    /// <summary>
    /// One flag byte, fourteen bytes for seven axes and two for the throttle leave 30 of these 47
    /// bytes for a sample's three varints.
    /// </summary>
    const int MaximumWireFrameBytes = 47;
    /// <summary>
    /// 6 + 4 × 47 = 194; Write demands a destination this large however many samples it writes.
    /// </summary>
    public const int MaximumBytes = HeaderBytes + MaximumFrames * MaximumWireFrameBytes;

    /// <summary>Derives a strictly nonzero 32-bit claimed-address tag.</summary>
    public static uint AddressTag(PilotInputAddress address)
    {
        // Uses the FNV-1a offset basis and prime, but each step mixes a whole 64-bit identifier
        // rather than one byte.
        ulong state = 14695981039346656037UL;
        state = (state ^ address.Domain) * 1099511628211UL;
        state = (state ^ address.Epoch) * 1099511628211UL;
        state = (state ^ address.Pilot) * 1099511628211UL;
        state = (state ^ address.Lease) * 1099511628211UL;
        // Folds the 64-bit state to 32 bits by XORing its two halves.
        uint tag = (uint)(state ^ (state >> 32));
        // Zero is reserved, so a fold that lands on zero becomes 1.
        return tag == 0 ? 1u : tag;
    }

    /// <summary>
    /// Writes up to four ordered samples: kind, count, address tag, then per sample a flag byte
    /// (bit n: axis n nonzero, ThrottleBit: throttle present), varint tick and sequence, the
    /// nonzero axes, and the throttle with its varint sequence. Returns the byte count.
    /// </summary>
    public static int Write(Span<byte> destination, PilotInputAddress address, ReadOnlySpan<PilotInputFrame> frames)
    {
        // Samples are checked inside the loop, so a bad sample throws after part of destination
        // has already been written.
        if (!address.IsValid || frames.Length is < 1 or > MaximumFrames || destination.Length < MaximumBytes)
            throw new ArgumentException("Pilot input address, samples or buffer is invalid.");
        destination[0] = MessageKind;
        destination[1] = (byte)frames.Length;
        BinaryPrimitives.WriteUInt32LittleEndian(destination[2..], AddressTag(address));
        // Quantizing into the fixed layout first makes the wire carry exactly the integers that
        // ReadFrame and Canonicalize work from.
        Span<byte> fixedFrame = stackalloc byte[FrameBytes];
        var offset = HeaderBytes;
        for (var i = 0; i < frames.Length; i++)
        {
            if (!frames[i].IsValid || i > 0 && !Ordered(frames[i - 1], frames[i]))
                throw new ArgumentException("Pilot input samples are invalid or out of order.");
            WriteFrame(fixedFrame, frames[i]);
            // Reserves the flag byte's position; axis bits are ORed in as each axis is written.
            var flags = offset++;
            destination[flags] = frames[i].ThrottleSequence != 0 ? ThrottleBit : (byte)0;
            offset += WireVarint.Write(destination[offset..], frames[i].Tick);
            offset += WireVarint.Write(destination[offset..], frames[i].Sequence);
            for (var axis = 0; axis < Axes; axis++)
            {
                var value = BinaryPrimitives.ReadInt16LittleEndian(fixedFrame[AxisOffset(axis)..]);
                // An axis that quantizes to zero is omitted and reads back as zero. For example,
                // 0.5 gives 16383.5, which rounds away from zero to 16384, sets bit 0 and sends
                // two bytes, while 0.00001 rounds to 0 and sends nothing.
                if (value == 0) continue;
                destination[flags] |= (byte)(1 << axis);
                BinaryPrimitives.WriteInt16LittleEndian(destination[offset..], value);
                offset += sizeof(short);
            }
            // Without a throttle event, IsValid forces Throttle to 0, so dropping the throttle
            // loses nothing.
            if (frames[i].ThrottleSequence == 0) continue;
            fixedFrame.Slice(28, sizeof(ushort)).CopyTo(destination[offset..]);
            offset += sizeof(ushort);
            offset += WireVarint.Write(destination[offset..], frames[i].ThrottleSequence);
        }
        return offset;
    }

    /// <summary>
    /// Reads a packet tagged for this address. Every sample must be valid and ordered after the
    /// one before it, and trailing bytes are refused.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> packet, PilotInputAddress address, Span<PilotInputFrame> frames, out int count)
    {
        // Set first so that every false return leaves count at 0.
        count = 0;
        // A header-only packet is refused because the count must be at least one, and a count
        // above frames.Length is refused before anything is written to frames.
        if (!address.IsValid || packet.Length <= HeaderBytes || packet.Length > MaximumBytes || packet[0] != MessageKind ||
            packet[1] is < 1 or > MaximumFrames || packet[1] > frames.Length ||
            BinaryPrimitives.ReadUInt32LittleEndian(packet[2..]) != AddressTag(address)) return false;
        Span<byte> fixedFrame = stackalloc byte[FrameBytes];
        var offset = HeaderBytes;
        for (var i = 0; i < packet[1]; i++)
        {
            // Cleared for each sample so that omitted axes and an absent throttle read as zero
            // instead of the previous sample's values.
            fixedFrame.Clear();
            if (offset >= packet.Length) return false;
            var flags = packet[offset++];
            if (!WireVarint.TryRead(packet, ref offset, out var tick) || !WireVarint.TryRead(packet, ref offset, out var sequence))
                return false;
            BinaryPrimitives.WriteUInt64LittleEndian(fixedFrame, tick);
            BinaryPrimitives.WriteUInt64LittleEndian(fixedFrame[8..], sequence);
            for (var axis = 0; axis < Axes; axis++)
            {
                if ((flags & (1 << axis)) == 0) continue;
                // A flagged axis must carry a nonzero value, as Write produces.
                if (offset + sizeof(short) > packet.Length || BinaryPrimitives.ReadInt16LittleEndian(packet[offset..]) == 0)
                    return false;
                packet.Slice(offset, sizeof(short)).CopyTo(fixedFrame[AxisOffset(axis)..]);
                offset += sizeof(short);
            }
            if ((flags & ThrottleBit) != 0)
            {
                if (offset + sizeof(ushort) > packet.Length) return false;
                packet.Slice(offset, sizeof(ushort)).CopyTo(fixedFrame[28..]);
                offset += sizeof(ushort);
                // A present throttle needs a nonzero sequence, matching Write, which sets the flag
                // only in that case; the throttle value itself may be zero.
                if (!WireVarint.TryRead(packet, ref offset, out var throttleSequence) || throttleSequence == 0) return false;
                BinaryPrimitives.WriteUInt64LittleEndian(fixedFrame[30..], throttleSequence);
            }
            var frame = ReadFrame(fixedFrame);
            // Range and order are checked on decoded values, so a raw axis of -32768, which
            // decodes just below -1, is rejected here. Samples already stored in frames stay there
            // on failure, but count stays 0.
            if (!frame.IsValid || i > 0 && !Ordered(frames[i - 1], frame)) return false;
            frames[i] = frame;
        }
        // Any bytes after the last sample make the whole packet invalid.
        if (offset != packet.Length) return false;
        count = packet[1];
        return true;
    }

    /// <summary>Returns the sample exactly as it reads back after a round trip through the wire form.</summary>
    public static PilotInputFrame Canonicalize(in PilotInputFrame frame)
    {
        if (!frame.IsValid) throw new ArgumentException("Input sample is invalid.");
        // The fixed layout holds the same quantized integers the wire sends, and omitted axes and
        // an absent throttle decode as zero either way, so this matches a real round trip without
        // needing an address.
        Span<byte> scratch = stackalloc byte[FrameBytes];
        WriteFrame(scratch, frame);
        return ReadFrame(scratch);
    }

    /// <summary>
    /// Ticks may repeat, but sequences must strictly increase.
    /// </summary>
    private static bool Ordered(in PilotInputFrame first, in PilotInputFrame second) =>
        first.Tick <= second.Tick &&
        first.Sequence < second.Sequence &&
        PilotInputFrame.ThrottleOrdered(first, second);

    /// <summary>
    /// Axes 0–5 run contiguously from offset 16; axis 6, the joint rotation, sits after the
    /// throttle fields at 38.
    /// </summary>
    private static int AxisOffset(int axis) => axis < 6 ? 16 + axis * sizeof(short) : 38;

    internal static void WriteFrame(Span<byte> destination, in PilotInputFrame frame)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(destination, frame.Tick);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[8..], frame.Sequence);
        BinaryPrimitives.WriteInt16LittleEndian(destination[16..], QuantizeAxis(frame.Rotation));
        BinaryPrimitives.WriteInt16LittleEndian(destination[18..], QuantizeAxis(frame.RcsTranslateX));
        BinaryPrimitives.WriteInt16LittleEndian(destination[20..], QuantizeAxis(frame.RcsTranslateY));
        BinaryPrimitives.WriteInt16LittleEndian(destination[22..], QuantizeAxis(frame.RcsYaw));
        BinaryPrimitives.WriteInt16LittleEndian(destination[24..], QuantizeAxis(frame.WheelDrive));
        BinaryPrimitives.WriteInt16LittleEndian(
            destination[26..],
            QuantizeAxis(frame.RcsScreenRotation / Math.PI));
        BinaryPrimitives.WriteUInt16LittleEndian(
            destination[28..],
            (ushort)Math.Round(frame.Throttle * ushort.MaxValue, MidpointRounding.AwayFromZero));
        BinaryPrimitives.WriteUInt64LittleEndian(destination[30..], frame.ThrottleSequence);
        BinaryPrimitives.WriteInt16LittleEndian(destination[38..], QuantizeAxis(frame.JointRotation));
    }

    /// <summary>
    /// Inverts WriteFrame over the fixed 40-byte layout, not over the packet's variable form.
    /// </summary>
    internal static PilotInputFrame ReadFrame(ReadOnlySpan<byte> packet) =>
        new(
            BinaryPrimitives.ReadUInt64LittleEndian(packet),
            BinaryPrimitives.ReadUInt64LittleEndian(packet[8..]),
            ReadAxis(packet[16..]),
            ReadAxis(packet[18..]),
            ReadAxis(packet[20..]),
            ReadAxis(packet[22..]),
            ReadAxis(packet[24..]),
            ReadAxis(packet[26..]) * Math.PI,
            BinaryPrimitives.ReadUInt16LittleEndian(packet[28..]) / (double)ushort.MaxValue,
            BinaryPrimitives.ReadUInt64LittleEndian(packet[30..]),
            ReadAxis(packet[38..]));

    /// <summary>
    /// Valid axes map into [-32767, 32767], so -32768 is never produced.
    /// </summary>
    private static short QuantizeAxis(double value) =>
        (short)Math.Round(value * short.MaxValue, MidpointRounding.AwayFromZero);

    private static double ReadAxis(ReadOnlySpan<byte> packet) =>
        BinaryPrimitives.ReadInt16LittleEndian(packet) / (double)short.MaxValue;
}
