/*
 * Builds and checks a fixed 84-byte envelope that binds an encounter checkpoint payload to one
 * session, domain, epoch, environment and content fingerprint. Encode captures a full encounter
 * state as kind 0 and writes it behind the header. Wrap and WrapHeader let other codecs place
 * their own payloads under other kinds. On reading, TryReadPayload rejects any envelope whose
 * header disagrees with the expected address, version, kind or length. A fingerprint mismatch is
 * the one difference that can be let through, and only when the context accepts differences.
 * TryDecode runs the full-state decoder after those checks.
 */
using System;
using System.Buffers.Binary;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>Fail-closed envelope for complete admitted encounter checkpoints.</summary>
internal static class AdmittedEncounterCheckpointCodec
{
    private const uint Magic = 0x41434652; // "RFCA" little endian
    private const ushort Version = 1;
    /// <summary>
    /// Header layout: magic 4 bytes at 0, version 2 at 4, kind 2 at 6, session 16 at 8, domain,
    /// epoch and environment 8 each at 24, 32 and 40, fingerprint 32 at 48, payload length 4 at 80;
    /// 4+2+2+16+24+32+4 = 84.
    /// </summary>
    internal const int HeaderBytes = 84;

    internal static byte[] Encode(EncounterSimulator encounter, EncounterContentContext context,
        EncounterCheckpointAddress address)
    {
        ArgumentNullException.ThrowIfNull(encounter);
        ArgumentNullException.ThrowIfNull(context);
        // Both the address and the content context are checked before capture, so an unassigned
        // domain or stale context throws instead of producing an envelope.
        if (!address.IsValid || !context.IsCurrent(encounter.CheckpointSimulator()))
            throw new ArgumentException("Checkpoint requires a current content context and assigned domain.");
        var sections = EncounterStateCheckpointCodec.CaptureSections(encounter, false, null, null);
        var bytes = WrapHeader(sections.EncodedLength, context, address, 0);
        // The sections fill exactly the space WrapHeader reserved from EncodedLength, starting
        // right after the header.
        sections.EncodeInto(bytes.AsSpan(HeaderBytes));
        return bytes;
    }

    internal static bool HasEnvelope(ReadOnlySpan<byte> bytes)
        => bytes.Length >= HeaderBytes && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == Magic;

    internal static ushort KindOf(ReadOnlySpan<byte> bytes)
        => !HasEnvelope(bytes) ? ushort.MaxValue : BinaryPrimitives.ReadUInt16LittleEndian(bytes[6..]);

    internal static byte[] Wrap(ReadOnlySpan<byte> state, EncounterContentContext context,
        EncounterCheckpointAddress address, ushort kind)
    {
        // The total, header included, is capped at 64 MiB; the reported size is computed as a long
        // so a length near int.MaxValue cannot overflow when 84 is added.
        if (state.Length > 64 * 1024 * 1024 - HeaderBytes)
            throw CheckpointBudget.Exceeded("admitted checkpoint", state.Length + 84L,
                64L * 1024 * 1024, true);
        var bytes = WrapHeader(state.Length, context, address, kind);
        state.CopyTo(bytes.AsSpan(HeaderBytes));
        return bytes;
    }

    internal static byte[] WrapHeader(int stateLength, EncounterContentContext context,
        EncounterCheckpointAddress address, ushort kind)
    {
        if (stateLength > 64 * 1024 * 1024 - HeaderBytes)
            throw CheckpointBudget.Exceeded("admitted checkpoint", stateLength + 84L,
                64L * 1024 * 1024, true);
        var bytes = new byte[HeaderBytes + stateLength];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(4), Version);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(6), kind);
        // The session GUID is written big-endian, and TryReadPayload reads it with the same flag,
        // so both sides agree on byte order.
        address.Session.TryWriteBytes(bytes.AsSpan(8, 16), true, out _);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(24), address.Domain);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(32), address.Epoch);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(40), address.Environment);
        WriteHex(context.Fingerprint, bytes.AsSpan(48, 32));
        // The stored length counts the payload only; a reader compares it with the buffer length
        // minus 84.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(80), stateLength);
        return bytes;
    }

    internal static void WriteHex(string hex, Span<byte> destination)
    {
        // Throws unless the hex decodes completely and fills the destination exactly, so the
        // 32-byte slot needs exactly 64 hex characters; shorter or malformed input throws
        // FormatException.
        if (Convert.FromHexString(hex, destination, out _, out int count) != System.Buffers.OperationStatus.Done ||
            count != destination.Length)
            throw new FormatException("Invalid checkpoint fingerprint.");
    }

    internal static bool TryDecode(ReadOnlySpan<byte> bytes, Simulator receiver,
        EncounterContentContext context, EncounterCheckpointAddress expected,
        out EncounterStateCheckpoint? checkpoint)
    {
        checkpoint = null;
        // Kind 0 is the full-checkpoint kind written by Encode; the payload is decoded only after
        // every header check passes.
        return TryReadPayload(bytes, receiver, context, expected, 0, out var payload) &&
               EncounterStateCheckpointCodec.TryDecode(payload, receiver.State, out checkpoint,
                   receiver.MissionCatalog);
    }

    internal static bool TryReadPayload(ReadOnlySpan<byte> bytes, Simulator receiver,
        EncounterContentContext context, EncounterCheckpointAddress expected, ushort kind,
        out ReadOnlySpan<byte> payload)
    {
        payload = default;
        // Every header field must match exactly; a stored payload length of 1000 requires a buffer
        // of exactly 1084 bytes, so truncated or padded buffers fail.
        if (!expected.IsValid || !context.IsCurrent(receiver) || bytes.Length < HeaderBytes ||
            bytes.Length > 64 * 1024 * 1024 ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes) != Magic ||
            BinaryPrimitives.ReadUInt16LittleEndian(bytes[4..]) != Version ||
            BinaryPrimitives.ReadUInt16LittleEndian(bytes[6..]) != kind ||
            new Guid(bytes.Slice(8, 16), true) != expected.Session ||
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]) != expected.Domain ||
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[32..]) != expected.Epoch ||
            BinaryPrimitives.ReadUInt64LittleEndian(bytes[40..]) != expected.Environment ||
            BinaryPrimitives.ReadInt32LittleEndian(bytes[80..]) != bytes.Length - HeaderBytes)
            return false;
        Span<byte> envelope = stackalloc byte[32];
        // Decodes the receiver's own fingerprint into the same 32-byte form the writer used, for a
        // byte comparison with the stored one.
        Convert.FromHexString(context.Fingerprint, envelope, out _, out _);
        if (!bytes.Slice(48, 32).SequenceEqual(envelope))
        {
            // The mismatch is recorded even when AcceptDifferences then lets the payload through.
            context.NoteMismatch();
            if (!context.AcceptDifferences) return false;
        }
        payload = bytes[HeaderBytes..];
        return true;
    }
}
