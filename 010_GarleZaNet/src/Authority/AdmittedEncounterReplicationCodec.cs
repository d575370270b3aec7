/*
 * Produces the replication envelopes that carry admitted encounter content and its state. Content
 * envelopes (kind 1) wrap an immutable content blob. Frames (kind 2) carry the content
 * fingerprint, a 32-byte progress block and state sections captured with that content. Inline
 * frames (kind 3) carry the progress block and sections captured without content. All three reuse
 * the checkpoint envelope header, and frame encoders throw when state would exceed the byte
 * budget. The progress block packs three counters and a flags word that TryReadProgress validates
 * strictly when reading.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>Immutable admitted-content envelopes and compact authority synchronization frames.</summary>
internal static class AdmittedEncounterReplicationCodec
{
    internal const ushort ContentKind = 1;
    internal const ushort FrameKind = 2;
    internal const ushort InlineFrameKind = 3;
    internal const int DigestBytes = 32;
    internal const int GameplayFrameBytes = 32 * 1024;
    internal const int BulkFrameBytes = 4 * 1024 * 1024;
    /// <summary>
    /// A frame's prefix is the 32-byte content fingerprint followed by the 32-byte progress block.
    /// </summary>
    internal const int PrefixBytes = 32 + 32;
    private const ulong SafeZonesFlag = 0x1;
    private const ulong ResumeFlag = 0x2;
    /// <summary>
    /// Flags layout: bit 0 is safe zones, bit 1 means a resume throttle is present, and bits 32 to
    /// 63 hold the IEEE single-precision bits of that throttle.
    /// </summary>
    private const int ResumeThrottleShift = 32;

    internal static byte[] EncodeContent(CheckpointImmutableContent content, Simulator source,
        EncounterContentContext context, EncounterCheckpointAddress address)
    {
        ValidateContent(content, source, context, address);
        return AdmittedEncounterCheckpointCodec.Wrap(content.Bytes.Span, context, address, ContentKind);
    }

    internal static void ValidateContent(CheckpointImmutableContent content, Simulator source,
        EncounterContentContext context, EncounterCheckpointAddress address)
    {
        RequireContext(source, context, address);
        // Content whose IsCurrent is false is rejected even when the context and address are
        // valid.
        if (!content.IsCurrent) throw new InvalidOperationException("Checkpoint content changed.");
    }

    internal static byte[] EncodeFrame(EncounterSimulator encounter, CheckpointImmutableContent content,
        EncounterContentContext context, EncounterCheckpointAddress address,
        int maximumBytes = GameplayFrameBytes, GroupFrameProgress progress = default, byte[]? terrain = null)
    {
        var sections = CaptureFrameSections(encounter, content, context, address, terrain);
        // With the default 32 KiB budget the sections may take at most 32768 - 84 - 64 = 32620
        // bytes.
        if (!FrameFits(sections, maximumBytes))
            throw new InvalidDataException("Encounter requires a bounded recovery transfer instead of a gameplay frame.");
        return WrapFrame(sections, content, context, address, progress);
    }

    /// <summary>
    /// These are the capture, fit and wrap steps EncodeFrame runs, exposed separately so sections
    /// can be measured against a budget before they are wrapped.
    /// </summary>
    internal static EncounterCheckpointSections CaptureFrameSections(EncounterSimulator encounter,
        CheckpointImmutableContent content, EncounterContentContext context,
        EncounterCheckpointAddress address, byte[]? terrain = null)
    {
        RequireContext(encounter.CheckpointSimulator(), context, address);
        // The immutable content is handed to the capture here, whereas the inline path passes
        // null.
        return EncounterStateCheckpointCodec.CaptureSections(encounter, false, content, terrain);
    }

    /// <summary>
    /// The budget subtracts both the envelope header and the 64-byte prefix.
    /// </summary>
    internal static bool FrameFits(EncounterCheckpointSections sections, int maximumBytes)
        => sections.EncodedLength <= maximumBytes - AdmittedEncounterCheckpointCodec.HeaderBytes - PrefixBytes;

    internal static byte[] WrapFrame(EncounterCheckpointSections sections,
        CheckpointImmutableContent content, EncounterContentContext context,
        EncounterCheckpointAddress address, GroupFrameProgress progress)
    {
        int frameBytes = PrefixBytes + sections.EncodedLength;
        // The payload length given to the header counts the prefix as well as the sections.
        var bytes = AdmittedEncounterCheckpointCodec.WrapHeader(frameBytes, context, address, FrameKind);
        var frame = bytes.AsSpan(AdmittedEncounterCheckpointCodec.HeaderBytes, frameBytes);
        // WriteHex throws FormatException unless the content fingerprint is exactly 32 bytes of
        // hex.
        AdmittedEncounterCheckpointCodec.WriteHex(content.Fingerprint, frame[..32]);
        WriteProgress(frame[32..], progress);
        sections.EncodeInto(frame[PrefixBytes..]);
        return bytes;
    }

    internal static byte[] EncodeInlineFrame(EncounterSimulator encounter, EncounterContentContext context,
        EncounterCheckpointAddress address, GroupFrameProgress progress,
        int maximumBytes = GameplayFrameBytes, byte[]? terrain = null)
    {
        RequireContext(encounter.CheckpointSimulator(), context, address);
        var sections = EncounterStateCheckpointCodec.CaptureSections(encounter, false, null, terrain);
        // Inline frames have only the 32-byte progress block before the sections, so the default
        // budget leaves 32768 - 84 - 32 = 32652 bytes; DigestBytes serves here as that block's
        // size.
        if (sections.EncodedLength > maximumBytes -
                AdmittedEncounterCheckpointCodec.HeaderBytes - DigestBytes)
            throw new InvalidDataException("Encounter requires a bounded recovery transfer instead of a gameplay frame.");
        int frameBytes = DigestBytes + sections.EncodedLength;
        var bytes = AdmittedEncounterCheckpointCodec.WrapHeader(frameBytes, context, address, InlineFrameKind);
        var frame = bytes.AsSpan(AdmittedEncounterCheckpointCodec.HeaderBytes, frameBytes);
        // Progress sits at the start of the inline payload, where a kind-2 frame holds the content
        // fingerprint.
        WriteProgress(frame, progress);
        sections.EncodeInto(frame[DigestBytes..]);
        return bytes;
    }

    private static void WriteProgress(Span<byte> destination, GroupFrameProgress progress)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(destination, progress.InputSequence);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(8), progress.ThrottleSequence);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(16), progress.CompletedCommand);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(24), Flags(progress));
    }

    private static ulong Flags(GroupFrameProgress progress)
    {
        ulong result = progress.SafeZones ? SafeZonesFlag : 0;
        float resumeThrottle = (float)progress.ResumeThrottle;
        // The throttle is encoded only when the double is finite, in (0, 1], and still positive
        // after narrowing to float. A value that rounds to 0f, or values such as 0 or 1.5, leave
        // the resume bit clear. A throttle of 0.5 puts float bits 0x3F000000 in the upper half.
        if (double.IsFinite(progress.ResumeThrottle) && progress.ResumeThrottle > 0 &&
            progress.ResumeThrottle <= 1 && resumeThrottle > 0)
            result |= ResumeFlag | ((ulong)BitConverter.SingleToUInt32Bits(resumeThrottle) << ResumeThrottleShift);
        return result;
    }

    internal static bool TryReadProgress(ReadOnlySpan<byte> source, out GroupFrameProgress progress)
    {
        progress = default;
        // The source must begin with the progress block; only its first 32 bytes are read.
        if (source.Length < DigestBytes) return false;
        ulong flags = BinaryPrimitives.ReadUInt64LittleEndian(source[24..]);
        // NaN stands for an absent resume throttle in the returned progress.
        double resume = double.NaN;
        if ((flags & ResumeFlag) != 0)
        {
            resume = BitConverter.UInt32BitsToSingle((uint)(flags >> ResumeThrottleShift));
            if (!double.IsFinite(resume) || resume <= 0 || resume > 1) return false;
        }
        else if (flags >> ResumeThrottleShift != 0) return false;
        // Any set low bit other than the two known flags rejects the block.
        if ((flags & ~(SafeZonesFlag | ResumeFlag) & 0xFFFFFFFFUL) != 0) return false;
        progress = new GroupFrameProgress(
            BinaryPrimitives.ReadUInt64LittleEndian(source),
            BinaryPrimitives.ReadUInt64LittleEndian(source[8..]),
            BinaryPrimitives.ReadUInt64LittleEndian(source[16..]),
            (flags & SafeZonesFlag) != 0,
            resume);
        return true;
    }

    private static void RequireContext(Simulator source, EncounterContentContext context,
        EncounterCheckpointAddress address)
    {
        if (!address.IsValid || !context.IsCurrent(source))
            throw new ArgumentException("Replication requires a current content context and assigned domain.");
    }
}
