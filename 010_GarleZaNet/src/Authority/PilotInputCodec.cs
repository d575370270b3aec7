using System.Buffers.Binary;

namespace GarleZa.Net.Authority;

/// <summary>Fixed-size little-endian wire form of pilot input samples.</summary>
public static class PilotInputCodec
{
    public const byte MessageKind = 1;
    public const int MaximumFrames = 4;
    public const int HeaderBytes = 6;
    const int Axes = 7;
    const byte ThrottleBit = 1 << 7;
    /// <summary>
    /// 8 tick + 8 sequence + 6 axes * 2 + 2 throttle + 8 throttle sequence + 2 joint = 40 bytes.
    /// </summary>
    public const int FrameBytes = 8 + 8 + (Axes - 1) * sizeof(short) + sizeof(ushort) + 8 + sizeof(short);
    const int MaximumWireFrameBytes = 47;
    /// <summary>
    /// 6 + 4 * 47 = 194 bytes.
    /// </summary>
    public const int MaximumBytes = HeaderBytes + MaximumFrames * MaximumWireFrameBytes;

    /// <summary>Derives a strictly nonzero 32-bit claimed-address tag.</summary>
    public static uint AddressTag(PilotInputAddress address)
    {
        // These are the FNV-1a 64-bit offset basis and prime, mixed in one whole identifier at a
        // time rather than per byte. Field order matters, so swapping Domain and Epoch gives a
        // different tag.
        ulong state = 14695981039346656037UL;
        state = (state ^ address.Domain) * 1099511628211UL;
        state = (state ^ address.Epoch) * 1099511628211UL;
        state = (state ^ address.Pilot) * 1099511628211UL;
        state = (state ^ address.Lease) * 1099511628211UL;
        // Folds the high half into the low so all 64 bits affect the tag. The rare zero result
        // maps to 1, so 0 is never a tag.
        uint tag = (uint)(state ^ (state >> 32));
        return tag == 0 ? 1u : tag;
    }

    /// <summary>Returns the sample exactly as it reads back after a round trip through the wire form.</summary>
    public static PilotInputFrame Canonicalize(in PilotInputFrame frame)
    {
        if (!frame.IsValid) throw new ArgumentException("Input sample is invalid.");
        Span<byte> scratch = stackalloc byte[FrameBytes];
        // Quantization is lossy. Throttle 0.5 writes 32768 and reads back as 32768/65535 ≈
        // 0.500008. Exact comparisons such as ThrottleOrdered's throttle equality hold only
        // between round-tripped values.
        WriteFrame(scratch, frame);
        return ReadFrame(scratch);
    }

    /// <summary>
    /// Tick may repeat, but Sequence must strictly increase.
    /// </summary>
    private static bool Ordered(in PilotInputFrame first, in PilotInputFrame second) =>
        first.Tick <= second.Tick &&
        first.Sequence < second.Sequence &&
        PilotInputFrame.ThrottleOrdered(first, second);

    /// <summary>
    /// Axes 0 to 5 lie contiguously from byte 16. Index 6, joint rotation, sits at 38 after the
    /// throttle fields.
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
        // Dividing by π maps [-π, π] onto the same [-1, 1] scale as the other axes.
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
    /// Nothing is validated here. A stored -32768 reads as about -1.00003, outside the axis range,
    /// so callers must check IsValid.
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
    /// Scales by 32767, so -1 maps to -32767 and -32768 is never written. 0.5 gives 16383.5, which
    /// rounds away from zero to 16384.
    /// </summary>
    private static short QuantizeAxis(double value) =>
        (short)Math.Round(value * short.MaxValue, MidpointRounding.AwayFromZero);

    private static double ReadAxis(ReadOnlySpan<byte> packet) =>
        BinaryPrimitives.ReadInt16LittleEndian(packet) / (double)short.MaxValue;
}
