using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>
/// What the mission studio keeps from the rocket already saved under the same name when it writes
/// its program: the parts it cannot see, so that only the program is replaced.
/// </summary>
internal static class CraftBlueprintCarryOver
{
    /// <summary>
    /// The studio's copy of the blueprint may come without the reference image, which the studio
    /// never shows, so the saved one is kept when the copy has none. A saved program that could
    /// not be read never reached the studio; it is kept unless the studio writes a program of its
    /// own.
    /// </summary>
    public static CraftBlueprint KeepingUnseen(CraftBlueprint updated, CraftBlueprint saved)
    {
        var blueprint = updated.Blueprint.ReferenceImage is null && saved.Blueprint.ReferenceImage is { } image
            ? updated.Blueprint.With(referenceImage: image)
            : updated.Blueprint;
        return updated with
        {
            Blueprint = blueprint,
            UnreadableProgram = updated.Program is null ? saved.UnreadableProgram : null,
        };
    }
}
