using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// The one place that decides whether a design will present thrust controls on the launch pad.
/// </summary>
public static class RcsLaunchState
{
    /// <summary>
    /// A part flagged enabled at spawn counts only if it is an RCS thruster. A null blueprint or
    /// one with no parts gives false.
    /// </summary>
    public static bool EnabledAtLaunch(GridBlueprint? blueprint)
    {
        if (blueprint == null) return false;
        var parts = blueprint.Parts;
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            if (part.RcsEnabledAtSpawn && IsRcs(PartCatalog.Resolve(part))) return true;
        }

        return false;
    }

    public static bool IsRcs(PartDef? def) => def?.Rcs is not null;
}
