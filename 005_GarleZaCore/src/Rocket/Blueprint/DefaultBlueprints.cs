/*
 * Supplies built-in blueprints; each call to Starter builds a new one.
 */
namespace GarleZa.Core.Rocket.Blueprint;

/// Built-in blueprints.
public static class DefaultBlueprints
{
    /// <summary>
    /// GridY counts 0.2 m cells: the tank starts at 10 (2.0 m, the engine's height) and the pod at
    /// 26 (2.0 + 3.2 m).
    /// </summary>
    public static GridBlueprint Starter() => new()
    {
        Name = "Starter",
        Parts =
        [
            new GridPart { InstanceId = "eng", CatalogId = "engine_kestrel", GridX = 0, GridY = 0, WidthMetres = 1.6, HeightMetres = 2.0 },
            new GridPart { InstanceId = "tank", CatalogId = "fuel_tank", GridX = 0, GridY = 10, WidthMetres = 1.6, HeightMetres = 3.2 },
            new GridPart { InstanceId = "pod", CatalogId = "command_vesta", GridX = 0, GridY = 26, WidthMetres = 1.6, HeightMetres = 1.6 }
        ]
    };
}
