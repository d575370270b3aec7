using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal.Paint;

namespace GarleZa.Core.Rocket.Decal;

/// <summary>Central detection point for logical decal-art recipes stored in
/// the existing CustomPngBase64 field. Runtime actants consume parameters, not image bytes.</summary>
public static class DecalArtRecipes
{
    /// <summary>
    /// A value in either codec's format counts as a recipe, even though it sits in the image field.
    /// </summary>
    public static bool IsRecipe(string? art) =>
        PaintRecipeCodec.IsRecipe(art) || TextDecalRecipe.IsRecipe(art);

    /// <summary>
    /// Checks the design's own decals first, then each part's, and stops at the first recipe found.
    /// </summary>
    public static bool Any(GridBlueprint blueprint)
    {
        for (int i = 0; i < blueprint.Decals.Count; i++)
            if (IsRecipe(blueprint.Decals[i].CustomPngBase64)) return true;

        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            var decals = blueprint.Parts[i].Decals;
            for (int j = 0; j < decals.Count; j++)
                if (IsRecipe(decals[j].CustomPngBase64)) return true;
        }
        return false;
    }
}
