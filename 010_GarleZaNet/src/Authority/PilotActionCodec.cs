using System.Buffers.Binary;
using System.Text;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>Fixed-layout serializer for owner-issued pilot actions.</summary>
/// <remarks>Multi-byte fields are little-endian. Header: kind, reserved, target/subject
/// lengths, finite double payload, then target and subject UTF-8.</remarks>
public static class PilotActionCodec
{
    /// <summary>
    /// Kind (1) + reserved (1) + target length (2) + subject length (2) + double (8) = 14 bytes.
    /// </summary>
    public const int HeaderBytes = 14;
    /// <summary>
    /// Target text is capped at 256 bytes and subject text at 800, so the largest payload is 14 +
    /// 256 + 800 = 1070 bytes.
    /// </summary>
    public const int MaximumBytes = HeaderBytes + 256 + 800;
    /// <summary>
    /// With throwOnInvalidBytes set, malformed UTF-8 raises DecoderFallbackException, which TryRead
    /// turns into false.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Returns false for invalid actions and for the three kinds listed.
    /// </summary>
    public static bool IsReliableAction(in PilotAction action)
    {
        return action.IsValid && action.Kind is
            not PilotActionKind.TargetBody and
            not PilotActionKind.TargetVessel and
            not PilotActionKind.TargetLagrange;
    }

    /// <summary>Writes and returns the exact payload size. The destination must be at least
    /// <see cref="HeaderBytes"/> bytes plus every string's UTF-8 length.</summary>
    public static int Write(Span<byte> destination, in PilotAction action)
    {
        if (!action.IsValid)
            throw new ArgumentException("Pilot action is invalid.", nameof(action));
        var target = action.TargetId is null ? 0 : Utf8.GetByteCount(action.TargetId);
        var subject = action.SubjectId is null ? 0 : Utf8.GetByteCount(action.SubjectId);
        var length = HeaderBytes + target + subject;
        if (destination.Length < length)
            throw new ArgumentException("Pilot action destination is too short.", nameof(destination));

        destination[0] = (byte)action.Kind;
        destination[1] = 0;
        BinaryPrimitives.WriteUInt16LittleEndian(destination[2..], (ushort)target);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[4..], (ushort)subject);
        // Every pilot action number has value semantics; fold negative zero into +0.0.
        BinaryPrimitives.WriteDoubleLittleEndian(destination[6..],
            action.Value == 0.0 ? 0.0 : action.Value);
        // An empty string has zero length and is written as absent, so it reads back as null.
        if (target > 0)
            Utf8.GetBytes(action.TargetId.AsSpan(), destination[HeaderBytes..]);
        if (subject > 0)
            Utf8.GetBytes(action.SubjectId.AsSpan(), destination[(HeaderBytes + target)..]);
        return length;
    }

    public static bool TryRead(ReadOnlySpan<byte> payload, out PilotAction action)
    {
        action = default;
        var length = payload.Length;
        // The reserved byte must be zero.
        if (length is < HeaderBytes or > MaximumBytes || payload[1] != 0)
            return false;
        var target = BinaryPrimitives.ReadUInt16LittleEndian(payload[2..]);
        var subject = BinaryPrimitives.ReadUInt16LittleEndian(payload[4..]);
        var maxSubject = payload[0] == (byte)PilotActionKind.EvaBuild ? 800 : 256;
        // The length must match exactly, so trailing bytes are rejected. The 800-byte subject cap
        // applies only to EvaBuild and is checked on the raw kind byte before the kind
        // is validated.
        if (target > 256 || subject > maxSubject || payload.Length != HeaderBytes + target + subject)
            return false;
        var value = BinaryPrimitives.ReadDoubleLittleEndian(payload[6..]);
        // This rejects NaN, infinities and negative zero, so each accepted payload is the one
        // Write would produce.
        if (!double.IsFinite(value) || (value == 0.0 && BitConverter.DoubleToInt64Bits(value) != 0L))
            return false;
        try
        {
            var result = new PilotAction(
                (PilotActionKind)payload[0],
                target == 0 ? null : Utf8.GetString(payload.Slice(HeaderBytes, target)),
                subject == 0 ? null : Utf8.GetString(payload.Slice(HeaderBytes + target, subject)),
                value);
            if (!result.IsValid)
                return false;
            action = result;
            return true;
        }
        catch (DecoderFallbackException) { return false; }
    }
}
