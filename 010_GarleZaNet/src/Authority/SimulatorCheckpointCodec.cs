/*
 * Saves a Simulator as a bounded blob and rebuilds it from one. The blob holds a header of magic,
 * version and the registered ControlInput reference, then a nested blob with the simulator's own
 * state archive. WriteSection and ReadSection can sit inside a larger checkpoint that shares the
 * same reference writer or reader. TryDecode turns malformed or mismatched data into false.
 */
namespace GarleZa.Net.Authority;

using Core.Missions; using Core.Sim; using System.IO;

/// <summary>Exact, bounded persistence for one simulation host's internal simulator state.</summary>
internal static class SimulatorCheckpointCodec
{
    /// <summary>
    /// Encoding always writes Version 5. Decoding accepts any version from 2 through 5.
    /// </summary>
    private const int Magic = 0x53434652, Version = 5;
    /// <summary>
    /// The 4 MiB cap bounds both the outer writer and the nested state blob.
    /// </summary>
    private const int MaximumBytes = 4 * 1024 * 1024;
    internal static byte[] Encode(Simulator simulator, CheckpointReferences.Writer references)
    {
        var writer = new CheckpointBinary.Writer(MaximumBytes, "simulator");
        WriteSection(writer, simulator, references);
        return writer.Finish();
    }
    internal static bool TryDecode(ReadOnlySpan<byte> bytes, WorldState world, CheckpointReferences.Reader references, out Simulator simulator, MissionCatalog? missions = null)
    {
        simulator = null!;
        if (bytes.Length < 12 || bytes.Length > MaximumBytes) return false;
        // The out parameter is set only after the whole input is consumed. Trailing bytes make
        // decoding fail.
        try { var reader = new CheckpointBinary.Reader(bytes); var candidate = ReadSection(ref reader, world, references, missions); if (!reader.Finished) return false; simulator = candidate; return true; }
        catch (InvalidDataException) { return false; }
        catch (ArgumentException) { return false; }
    }
    internal static void WriteSection(CheckpointBinary.Writer w, Simulator simulator, CheckpointReferences.Writer refs)
    {
        // The input is stored as a reference id, so an input shared with other sections resolves
        // back to one object.
        w.Int(Magic); w.Int(Version); w.Int(refs.Register(simulator.Input));
        // State goes into a separate writer and is embedded as a length-bounded blob. The reader
        // can then check that the simulator consumed exactly its own bytes.
        var state = new CheckpointBinary.Writer(MaximumBytes, "simulator state");
        simulator.WriteCheckpoint(new CheckpointStateArchive.Writer(state, refs));
        // The nested writer's element count is carried into the outer writer so outer accounting
        // includes it.
        w.IncludeElements(state.ElementCount);
        w.Blob(state.Finish());
    }
    internal static Simulator ReadSection(ref CheckpointBinary.Reader r, WorldState world, CheckpointReferences.Reader refs, MissionCatalog? missions = null)
    {
        // The reference reader must match the world's solar system before any reference is
        // resolved.
        refs.RequireSystem(world.SolarSystem);
        if (r.Int() != Magic) throw new InvalidDataException("Invalid simulator checkpoint schema.");
        int version = r.Int();
        if (version is < 2 or > Version) throw new InvalidDataException("Invalid simulator checkpoint schema.");
        var input = refs.Resolve<ControlInput>(r.Int()) ?? throw new InvalidDataException("Missing simulator checkpoint input.");
        // The schema version is passed to the state archive, so Simulator.ReadCheckpoint can read
        // older layouts.
        var state = new CheckpointStateArchive.Reader(r.Blob(MaximumBytes).ToArray(), refs) { SchemaVersion = version };
        var candidate = Simulator.ReadCheckpoint(world, missions, input, state);
        // The simulator must consume the whole nested blob.
        if (!state.Finished) throw new InvalidDataException("Trailing simulator checkpoint data.");
        r.IncludeElements(state.ElementCount);
        return candidate;
    }
}
