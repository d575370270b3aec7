using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

public static partial class SavegameAdapter
{
    /// <summary>Adds the launch-track interval each vessel's hull covers, skipping vessels with no hull.</summary>
    private static void AppendLaunchSpotHulls(List<Vessel> vessels, Vec2D anchor, Vec2D tangent, Vec2D outward,
        List<PadLaunchSpot.Span> occupied)
    {
        foreach (var vessel in vessels)
            if (SurfaceHullSpan.Of(vessel, anchor, tangent, outward) is { IsValid: true } span)
                occupied.Add(span.Along);
    }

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
