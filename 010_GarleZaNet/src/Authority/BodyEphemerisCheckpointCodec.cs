/*
 * Writes and reads body ephemeris state as a magic- and version-tagged section whose body is a
 * nested blob filled by the ephemeris's own archive visitor. WriteSection and ReadSection handle
 * the section inside a larger checkpoint writer or reader. Encode and TryDecode treat it as a
 * standalone buffer, and TryDecode turns format and argument errors into false.
 */
using System;
using System.IO;
using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>Closed canonical body-ephemeris checkpoint for one admitted encounter.</summary>
internal static class BodyEphemerisCheckpointCodec
{
    private const int Magic = 0x42434652; // "RFCB"
    private const int Version = 3;

    internal static byte[] Encode(BodyEphemeris bodies, SolarSystem system, CheckpointReferences.Writer references)
    {
        var writer = new CheckpointBinary.Writer(4 * 1024 * 1024, "body ephemeris", 512 * 1024);
        WriteSection(writer, bodies, system, references);
        return writer.Finish();
    }

    internal static bool TryDecode(ReadOnlySpan<byte> bytes, SolarSystem system,
        CheckpointReferences.Reader references, out BodyEphemeris? bodies)
    {
        bodies = null;
        // Buffers under 12 bytes or over 4 MiB are rejected before any parsing.
        if (bytes.Length < 12 || bytes.Length > 4 * 1024 * 1024) return false;
        try
        {
            var reader = new CheckpointBinary.Reader(bytes, 512 * 1024);
            var restored = ReadSection(ref reader, system, references);
            // Bytes after the section make the whole buffer invalid.
            if (!reader.Finished) return false;
            bodies = restored;
            return true;
        }
        catch (InvalidDataException) { return false; }
        catch (ArgumentException) { return false; }
    }

    internal static void WriteSection(CheckpointBinary.Writer w, BodyEphemeris bodies, SolarSystem system,
        CheckpointReferences.Writer refs)
    {
        w.Int(Magic);
        w.Int(Version);
        var state = new CheckpointBinary.Writer(4 * 1024 * 1024, "body ephemeris state", 512 * 1024);
        bodies.WriteCheckpoint(system, new CheckpointStateArchive.Writer(state, refs));
        // The nested writer's elements are charged to the outer writer before its blob is
        // appended.
        w.IncludeElements(state.ElementCount);
        w.Blob(state.Finish());
    }

    internal static BodyEphemeris ReadSection(ref CheckpointBinary.Reader r, SolarSystem system,
        CheckpointReferences.Reader refs)
    {
        // The references must belong to the same solar system before anything is read.
        refs.RequireSystem(system);
        if (r.Int() != Magic || r.Int() != Version)
            throw new InvalidDataException("Invalid body checkpoint schema.");
        // The blob is capped at 4 MiB and copied to an array for the archive reader.
        var state = new CheckpointStateArchive.Reader(r.Blob(4 * 1024 * 1024).ToArray(), refs);
        var restored = BodyEphemeris.ReadCheckpoint(system, state);
        if (!state.Finished)
            throw new InvalidDataException("Trailing body checkpoint data.");
        r.IncludeElements(state.ElementCount);
        return restored;
    }
}
