/*
 * Wraps the byte sections of one encounter checkpoint and checks each against a fixed size budget
 * when it is built. The encoded body is the header bytes followed by three length-prefixed blobs:
 * terrain, objects and runtime. EncodeInto writes that layout into a buffer sized exactly to
 * EncodedLength. Encode builds the same byte sequence through CheckpointBinary.Writer, which also
 * checks the element count. RestartEffects is budget-checked and kept, but neither encoder writes
 * it.
 */
using System.Buffers.Binary;

namespace GarleZa.Net.Authority;

internal sealed class EncounterCheckpointSections
{
    internal int References { get; init; }

    internal ReadOnlyMemory<byte> Header { get; }
    internal ReadOnlyMemory<byte> Terrain { get; }
    internal ReadOnlyMemory<byte> Objects { get; }
    internal ReadOnlyMemory<byte> Runtime { get; }
    internal ReadOnlyMemory<byte> RestartEffects { get; }
    internal int ElementCount { get; }
    internal int EncodedLength { get; }

    internal EncounterCheckpointSections(byte[] header, byte[] terrain, byte[] objects, byte[] runtime,
        byte[] restartEffects, int elementCount)
    {
        // Each of the three blobs adds a 4-byte length prefix, for example header 10, terrain 100,
        // objects 0 and runtime 5 give 10+100+0+5+12 = 127; the long sum avoids int overflow
        // before the budget check.
        long body = (long)header.Length + terrain.Length + objects.Length + runtime.Length + 3 * 4L;
        Budget("encounter", body, 67108864L);
        Budget("terrain", terrain.Length, 67108864L);
        Budget("objects", objects.Length, 16777216L);
        Budget("runtime", runtime.Length, 4194304L);
        Budget("restart effects", restartEffects.Length, 4194304L);
        if (elementCount < 0) throw new InvalidDataException("Invalid checkpoint element count.");
        if (elementCount > 524288)
            throw CheckpointBudget.LimitExceeded("encounter", "element", elementCount,
                524288L);

        Header = header; Terrain = terrain; Objects = objects; Runtime = runtime;
        RestartEffects = restartEffects; ElementCount = elementCount;
        // The cast cannot truncate because the encounter budget above already capped body at
        // 67108864.
        EncodedLength = (int)body;
    }

    private static void Budget(string section, long bytes, long limit)
    {
        if (bytes > limit) throw CheckpointBudget.Exceeded(section, bytes, limit, true);
    }

    /// <summary>
    /// The caller must supply a span of exactly EncodedLength bytes, since the offsets assume no
    /// slack.
    /// </summary>
    internal void EncodeInto(Span<byte> destination)
    {
        if (destination.Length != EncodedLength)
            throw new ArgumentException("Wrong encounter section length.", nameof(destination));
        ReadOnlySpan<byte> header = Header.Span;
        header.CopyTo(destination);
        int at = header.Length;
        at = Blob(destination, at, Terrain.Span);
        at = Blob(destination, at, Objects.Span);
        Blob(destination, at, Runtime.Span);
    }

    /// <summary>
    /// Writes the blob length as a little-endian int, then the bytes, and returns the offset just
    /// past them.
    /// </summary>
    private static int Blob(Span<byte> destination, int at, ReadOnlySpan<byte> value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(destination[at..], value.Length);
        value.CopyTo(destination[(at + 4)..]);
        return at + 4 + value.Length;
    }

    internal byte[] Encode()
    {
        // The writer receives the same byte and element limits that the constructor enforces.
        var payload = new CheckpointBinary.Writer(67108864, "encounter",
            524288);
        payload.IncludeElements(ElementCount);
        payload.Bytes(Header.Span);
        payload.Blob(Terrain.Span);
        payload.Blob(Objects.Span);
        payload.Blob(Runtime.Span);
        return payload.Finish();
    }
}
