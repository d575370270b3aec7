using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.Mods;

/// <summary>
/// Debugger-only restart state for testing a player's mod world. It travels
/// through the same content selection and fresh-world path as a new campaign.
/// </summary>
public static class PocketWorldDebugScenario
{
    public const string ModId = "spacegame.fun-nbody";
    public const double OrbitAltitude = 10_000;

    /// <summary>
    /// The starter rocket with four RCS thrusters added, a mirrored pair at two
    /// heights, placed in orbit around the mod's home body.
    /// </summary>
    public static WorldState CreateOrbit()
    {
        // Activated before the blueprint and world are built, so both are made against this mod's
        // content.
        var select = WorldContent.Capture([ModId]);
        WorldContent.Activate(select);
        var source = DefaultBlueprints.Starter();
        var parts = new List<GridPart>(source.Parts);
        // Four thrusters: at grid rows 11 and 22, a mirrored one at x = -2 ("left") and a plain
        // one at x = 8 ("right"), with ids such as "rcs-11-left".
        foreach (int gridY in new[] { 11, 22 })
        {
            foreach (bool mirrored in new[] { true, false })
            {
                parts.Add(new GridPart
                {
                    InstanceId = $"rcs-{gridY}-{(mirrored ? "left" : "right")}",
                    CatalogId = "rcs_2_3",
                    GridX = mirrored ? -2 : 8,
                    GridY = gridY,
                    Mirrored = mirrored,
                    RcsEnabledAtSpawn = true
                });
            }
        }
        var blueprint = source.With(parts: parts.ToArray());
        // The mod is expected to define a home body. The `!` only silences the null warning.
        string body = select.Catalog.HomeBodyId!;
        var world = SavegameAdapter.FreshLaunchWorld(blueprint, body, null, null, null, true, 1.0,
            TerrainGeneration.ContinuousSeams, select.Mods,
            0, new OrbitSpawn(OrbitAltitude, 0, false), "sol");
        // Set on the world after it is created, so it applies from the first step.
        world.SetGravityModel(GravityModel.NBody);
        world.InfiniteFuel = true;
        return world;
    }
}
