using GarleZa.Core.Bodies;

namespace GarleZa.Persistence;

public static partial class SavegameAdapter
{
    /// <summary>A star system the save refers to, built once per load from its authored content.</summary>
    private static SolarSystem LoadArchivedSystem(Savegame save, Dictionary<string, SolarSystem> systemsById, SolarSystemScale scale, string id)
    {
        if (!systemsById.TryGetValue(id, out var system))
            systemsById[id] = system = SystemWithContent(id, scale, save.TerrainGeneration);
        return system;
    }
}

/// <summary>Launch snapshots under fresh ids: the renamed snapshots, the active one's new id, and old id to new id.</summary>
internal sealed record RenamedLaunchSnapshots(
    List<VesselSnapshot> Snapshots, string ActiveId, Dictionary<string, string> IdMap);
