using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using static GarleZa.Mods.Catalogs;

namespace GarleZa.Persistence;

/// <summary>
/// Moves a stored single-part asteroid design of the low-orbit asteroid vessel onto
/// Cruithne's current catalog part, keeping it centred where the old part was.
/// </summary>
internal static class LegacyCruithneRock
{
    public static bool TryMigrate(
        string vesselId,
        string kind,
        GridBlueprint blueprint,
        out GridBlueprint migrated)
    {
        migrated = blueprint;
        // Only this vessel, stored as a single asteroid part, qualifies. Anything else is returned
        // unchanged with false.
        if (vesselId != "asteroid-leo-1" ||
            !string.Equals(kind, "Asteroid", System.StringComparison.OrdinalIgnoreCase) ||
            blueprint.Parts.Count != 1)
            return false;

        var part = blueprint.Parts[0];
        if (part.CatalogId != "asteroid_leo_1")
            return false;
        var currentId = Asteroids.ById("cruithne")?.PartId;
        // Skip when the catalog has no Cruithne part or it already uses the stored id.
        if (currentId == null || currentId == part.CatalogId) return false;
        // Both the new and old definitions are needed for sizes. If either is missing, the design
        // stays as is.
        PartDef? current = PartCatalog.TryById(currentId), previous =
            current == null ? null : PartCatalog.Resolve(part);
        if (current == null || previous == null) return false;
        // Shift the grid origin by the difference in half sizes so the new part stays centred.
        migrated = blueprint.With(parts: new[]
        {
            new GridPart(part)
            {
                CatalogId = currentId,
                GridX = part.GridX + HalfCells(previous.Width) - HalfCells(current.Width),
                GridY = part.GridY + HalfCells(previous.Height) - HalfCells(current.Height),
            },
        });
        return true;
    }

    /// <summary>
    /// Half the size in 0.2 m cells. A 3 m part is 15 cells, so half is 7.5, which rounds to 8.
    /// </summary>
    static int HalfCells(double metres) => (int)System.Math.Round(metres / 0.2 / 2);
}
