/*
 * Serializes an encounter simulator into a checkpoint byte stream and rebuilds one from those
 * bytes. Encoding routes body ephemeris, world, simulator and pilot sections through one shared
 * reference writer, builds an object table from every object those sections registered, then
 * writes a header with tick, terrain revision, times, gravity model, world window and content
 * mods. Decoding checks the header against the admitted world, decodes terrain and then the object
 * table, and reads the runtime sections in the same order they were written. Malformed input gives
 * false instead of throwing, for the three caught exception types.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Missions;
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>Versioned exact-bit u5/u6 checkpoint; it carries no private simulator fields.</summary>
internal static class EncounterStateCheckpointCodec
{
    /// <summary>
    /// Decoding reads these two ints first and rejects the input unless both match exactly.
    /// </summary>
    private const int Magic = 0x47524E52, Version = 1;
    /// <summary>
    /// 64 &lt;&lt; 20 is 64 MiB. It caps the whole input, the terrain blob and the header writer.
    /// </summary>
    internal const int MaximumBytes = 64 << 20;

    internal static byte[] Encode(EncounterSimulator encounter)
    { return Encode(encounter, out _); }
    internal static byte[] Encode(EncounterSimulator encounter, out int elementCount)
    {
        // Passing false skips the deferred automation effects, so the discarded restart output is
        // empty.
        return Encode(encounter, out elementCount, out _, false);
    }
    internal static byte[] Encode(EncounterSimulator encounter, out int elementCount, out byte[] restartEffects,
        bool includeRestartEffects = true)
    {
        EncounterCheckpointSections sections = CaptureSections(encounter, includeRestartEffects);
        elementCount = sections.ElementCount;
        restartEffects = sections.RestartEffects.ToArray();
        return sections.Encode();
    }

    /// <summary>Build one immutable map/vessel/part/mod/resource table for every local world.</summary>
    internal static CheckpointImmutableContent CaptureImmutableContent(EncounterSimulator encounter)
    {
        // Canonical bodies are registered before the runtime sections, as in CaptureSections, so
        // references are registered in the same order. Only the registrations are kept; the
        // runtime bytes written here are dropped.
        Simulator simulator = encounter.CheckpointSimulator();
        CheckpointReferences.Writer references = new(simulator.State.SolarSystem);
        references.Register(simulator.State.CanonicalBodies);
        CaptureRuntime(encounter, simulator, references);
        return CheckpointImmutableContent.Capture(references);
    }
    private static CheckpointBinary.Writer CaptureRuntime(EncounterSimulator encounter, Simulator simulator,
        CheckpointReferences.Writer refs)
    {
        WorldState state = simulator.State;
        // 4 << 20 (4 MiB) matches the limit decoding puts on the runtime blob.
        CheckpointBinary.Writer runtime = new(4 << 20, "runtime");
        BodyEphemerisCheckpointCodec.WriteSection(runtime, state.Bodies, state.SolarSystem, refs);
        WorldCheckpointCodec.WriteSection(runtime, state, refs); SimulatorCheckpointCodec.WriteSection(runtime, simulator, refs);
        // The pilot count comes before the pilot sections; decoding reads it back and rejects more
        // than 33.
        runtime.Count(encounter.Pilots.Count); foreach (EncounterPilot pilot in encounter.Pilots) PilotCheckpointCodec.WriteSection(runtime, pilot, refs);
        return runtime;
    }

    /// <summary>Extract the section payloads for a container; <paramref name="includeRestartEffects"/> adds deferred
    /// automation effects that are not part of u5 simulator state.</summary>
    internal static EncounterCheckpointSections CaptureSections(EncounterSimulator encounter,
        bool includeRestartEffects = false, CheckpointImmutableContent? content = null, byte[]? terrain = null)
    {
        Simulator simulator = encounter.CheckpointSimulator();
        WorldState state = simulator.State;
        CheckpointReferences.Writer refs = new(state.SolarSystem);
        // The index returned here goes into the header. Decoding resolves it to a
        // CanonicalBodyWindow after the object table is rebuilt.
        int worldWindow = refs.Register(state.CanonicalBodies);

        // This capture must come before the object table is encoded, because it registers the
        // objects the table lists.
        CheckpointBinary.Writer runtime = CaptureRuntime(encounter, simulator, refs);
        byte[] objectTable = CheckpointObjectTableCodec.Encode(refs, out int payloadElements, content);
        int restartElements = 0;
        // When restart effects are not requested, the section is empty and adds zero elements.
        byte[] restartSection = includeRestartEffects
            ? CheckpointAutomationEffects.Encode(refs, out restartElements) : Array.Empty<byte>();

        CheckpointBinary.Writer header = new(MaximumBytes, "encounter header");
        header.Int(Magic);
        header.Int(Version); header.Long((long)encounter.Tick);
        // A presence flag comes before the optional sequence, and decoding reads it back as a
        // nullable value. With no revision, only false is written.
        header.Bool(encounter.TerrainRevision is not null);
        if (encounter.TerrainRevision is { } revision)
        {
            header.Long((long)revision.Sequence);
        }
        header.Double(state.SimTime);
        header.Double(state.EpochSimTime);
        header.Int((int)state.GravityModel); header.Bool(state.GravityModelInitialized); header.Int(worldWindow);
        header.Count(state.ContentMods.Count);
        foreach (WorldModReference modification in state.ContentMods) { header.String(modification.Id); header.String(modification.Version); header.String(modification.ContentHash); }
        // Adding the runtime, object-table and restart counts makes header.ElementCount the total
        // for the whole checkpoint.
        header.IncludeElements(runtime.ElementCount); header.IncludeElements(payloadElements); header.IncludeElements(restartElements);

        // Terrain bytes passed in by the caller are used as given; otherwise the solar system's
        // terrain is encoded here.
        return new EncounterCheckpointSections(header.Finish(), terrain ?? TerrainCheckpointCodec.Encode(state.SolarSystem),
            objectTable, runtime.Finish(), restartSection, header.ElementCount) { References = refs.Objects.Count };
    }

    internal static bool TryDecode(ReadOnlySpan<byte> bytes, WorldState admitted, out EncounterStateCheckpoint checkpoint,
        MissionCatalog? missions = null) => TryDecode(bytes, admitted, out checkpoint, out _, missions, null);
    internal static bool TryDecode(ReadOnlySpan<byte> bytes, WorldState admitted, out EncounterStateCheckpoint checkpoint,
        out int elementCount, MissionCatalog? missions = null, CanonicalCheckpointBindings? canonical = null,
        SolarSystem? sharedTerrain = null, ReadOnlySpan<byte> restartEffects = default,
        CheckpointImmutableContent? content = null, bool requireContentReferences = false)
    {
        // Both outputs are assigned before any early return, so a false result leaves null and
        // zero.
        checkpoint = null!; elementCount = 0;
        if (bytes.Length > MaximumBytes) return false;
        try
        {
            CheckpointBinary.Reader reader = new(bytes);
            // Because of short-circuit evaluation, the version is never read when the magic does
            // not match.
            if (reader.Int() != Magic || reader.Int() != Version) return false;
            ulong tick = (ulong)reader.Long();
            ulong? terrainSequence = reader.Bool() ? (ulong)reader.Long() : null;
            double simTime = reader.Double(), epoch = reader.Double();
            GravityModel model = (GravityModel)reader.Int(); bool initialized = reader.Bool(); int worldWindow = reader.Int();
            int modificationCount = reader.Count(12);
            // The recorded mods must match the admitted world's list in count and in order,
            // comparing Id, Version and ContentHash for each entry.
            if (modificationCount != admitted.ContentMods.Count) return false;
            for (int i = 0; i < modificationCount; i++)
            {
                WorldModReference expected = admitted.ContentMods[i];
                if (reader.RequiredString() != expected.Id || reader.RequiredString() != expected.Version || reader.RequiredString() != expected.ContentHash) return false;
            }
            // Blob limits are 64 MiB for terrain, 16 MiB for the object table and 4 MiB for the
            // runtime. Finished rejects any trailing bytes.
            ReadOnlySpan<byte> terrainBytes = reader.Blob(MaximumBytes);
            ReadOnlySpan<byte> objectBytes = reader.Blob(16 << 20);
            ReadOnlySpan<byte> runtimeBytes = reader.Blob(4 << 20);
            if (!reader.Finished) return false;
            // Terrain is decoded first because the object table is decoded against the resulting
            // solar system.
            if (!TerrainCheckpointCodec.TryDecode(terrainBytes, admitted.SolarSystem, out SolarSystem system, sharedTerrain)
                || !CheckpointObjectTableCodec.TryDecode(objectBytes, system, out CheckpointReferences.Reader refs,
                out int payloadElements, canonical, content, requireContentReferences)) return false;
            CheckpointBinary.Reader runtime = new(runtimeBytes);
            // The header and object-table element counts are carried into the runtime reader, so
            // the final elementCount is the total for all sections.
            runtime.IncludeElements(reader.ElementCount); runtime.IncludeElements(payloadElements);
            // The sections are read in the order CaptureRuntime wrote them: ephemeris, world,
            // simulator, then pilots.
            BodyEphemeris windows = BodyEphemerisCheckpointCodec.ReadSection(ref runtime, system, refs);
            WorldState shell = WorldState.CreateCheckpointEnvironment(admitted, system, windows, model, initialized,
                simTime, epoch, refs.Resolve<CanonicalBodyWindow>(worldWindow));
            WorldState worldState = WorldCheckpointCodec.ReadSection(ref runtime, shell, refs);
            // The times are compared as raw bits, so a world section whose times differ from the
            // header even by sign of zero or NaN payload is rejected.
            if (BitConverter.DoubleToInt64Bits(worldState.SimTime) != BitConverter.DoubleToInt64Bits(simTime)
                || BitConverter.DoubleToInt64Bits(worldState.EpochSimTime) != BitConverter.DoubleToInt64Bits(epoch)) return false;
            Simulator simulatorState = SimulatorCheckpointCodec.ReadSection(ref runtime, worldState, refs, missions);
            int pilotCount = runtime.Count(1);
            // The cap is checked before the array is allocated.
            if (pilotCount > 33) return false;
            EncounterPilot[] pilots = new EncounterPilot[pilotCount];
            for (int i = 0; i < pilots.Length; i++) pilots[i] = PilotCheckpointCodec.ReadSection(ref runtime, worldState, refs);
            if (!runtime.Finished) return false;
            // Restart effects are decoded only after the runtime section is fully consumed, and
            // their element count is added to the total.
            if (!restartEffects.IsEmpty) runtime.IncludeElements(CheckpointAutomationEffects.Decode(restartEffects, refs));
            EncounterSimulator restored = EncounterSimulator.RestoreStateCheckpoint(simulatorState, pilots, tick);
            checkpoint = new EncounterStateCheckpoint(restored, terrainSequence); elementCount = runtime.ElementCount; return true;
        }
        catch (InvalidDataException) { return false; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }
}
