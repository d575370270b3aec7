using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>Separator-only settings a placed part carries.</summary>
public static class SeparatorSettings
{
    /// <summary>Whether the part offers hot staging (any separator does).</summary>
    public static bool SupportsHotStaging(PartDef def) => def.ActsAsSeparator;

    /// <summary>A radial separator: one whose separating faces are its sides (left or right), so it sheds what
    /// hangs beside the stack rather than what sits below it.</summary>
    public static bool IsRadial(PartDef def) =>
        def.ActsAsSeparator && (IsSeparating(VesselPartitioner.EffectiveLocalFace(def, 1))
            || IsSeparating(VesselPartitioner.EffectiveLocalFace(def, 3)));

    private static bool IsSeparating(FaceKind face) => face is FaceKind.SeparatorTop or FaceKind.SeparatorBottom;

    /// <summary>A hot-staging separator vents the exhaust of the engines it stages, so they fire through it.</summary>
    public static bool VentsExhaust(GridPart part, PartDef def) => part.HotStaging && SupportsHotStaging(def);
}
