/*
 * Reads and sets emergency solar deployment for a blueprint as one switch stored on each solar
 * part. EnabledFor reports it on only when no solar part has it off, and WithEnabled copies only
 * the solar parts whose flag differs.
 */
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Designer control for the game's emergency solar deployment in built rockets.
/// </summary>
public static class SolarEmergencyDeployment
{
    public static bool EnabledFor(GridBlueprint? blueprint)
    {
        // A missing blueprint counts as enabled.
        if (blueprint == null)
            return true;

        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            var part = blueprint.Parts[i];
            // Non-solar parts are ignored, so a blueprint without solar parts reports enabled.
            if (IsSolar(PartCatalog.Resolve(part)) && !part.EmergencySolarDeployEnabled)
                return false;
        }

        return true;
    }

    public static GridBlueprint WithEnabled(GridBlueprint blueprint, bool enabled)
    {
        bool changed = false;
        var parts = new List<GridPart>(blueprint.Parts.Count);
        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            var part = blueprint.Parts[i];
            if (!IsSolar(PartCatalog.Resolve(part)) || part.EmergencySolarDeployEnabled == enabled)
            {
                parts.Add(part);
                continue;
            }

            changed = true;
            parts.Add(new GridPart(part) { EmergencySolarDeployEnabled = enabled });
        }

        // When no part changed, the same blueprint instance comes back.
        return changed
            ? blueprint.With(parts: parts)
            : blueprint;
    }

    /// <summary>
    /// An unresolved definition (null) is not solar.
    /// </summary>
    public static bool IsSolar(PartDef? def) => def?.Solar != null;
}
