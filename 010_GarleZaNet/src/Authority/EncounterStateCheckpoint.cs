using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>An encounter restored from a state checkpoint, with the terrain journal sequence it was taken at (null when it carried none).</summary>
internal sealed record EncounterStateCheckpoint(EncounterSimulator Encounter, ulong? TerrainSequence);
