/*
 * Produces a randomized cosmetic copy of a rocket blueprint for career builds, with a fixed list
 * of early mission ids marking where stock appearance applies. Apply rebuilds each part that
 * resolves in the part catalog. It clears the part's skin and picks tint, base, marking and
 * surface styles from the appearance palette. Parts that do not resolve are kept unchanged.
 * Passing a seeded Random makes the result repeatable.
 */
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Career;

/// Applies the early-career cosmetic policy: bodies stay stock for a few
/// missions, then receive a stable per-build tint and texture look.
public static class CareerLiveryRandomizer
{
    public static bool UsesStockAppearance(string missionId) => missionId is
        "make_it_yours" or
        "two_stage_flight" or
        "your_first_orbit" or
        "clean_break" or
        "electricity" or
        "sideways_is_up" or
        "fire_and_water" or
        "orbital_handshake" or
        "moonbound";

    public static GridBlueprint Apply(
        GridBlueprint blueprint,
        Random? random = null,
        bool stockAppearance = false)
    {
        random ??= new Random();
        var parts = new List<GridPart>(blueprint.Parts.Count);
        var changed = 0;
        // One tint is drawn up front and shared by every RCS part, while each other non-command
        // part draws its own. Command parts, and every part in stock mode, get no tint.
        var bodyTint = CareerAppearancePalette.RandomTintRgb(random);
        for (var i = 0; i < blueprint.Parts.Count; i++)
        {
            var part = blueprint.Parts[i];
            var def = PartCatalog.Resolve(part);
            if (def is null) { parts.Add(part); continue; }
            // Marking and surface styles are picked only when the part's skin tag supports layer
            // styles. Otherwise they are cleared.
            var layerStyles = def.SkinTag is not null &&
                CareerAppearancePalette.SupportsLayerStyles(def.SkinTag);
            parts.Add(new GridPart(part)
            {
                SkinId         = null,
                TintRgb        = def.Command == null && !stockAppearance
                    ? (def.Rcs != null
                        ? bodyTint
                        : CareerAppearancePalette.RandomTintRgb(random))
                    : null,
                BaseStyleId    = stockAppearance ? null : RandomBaseStyle(def, random),
                MarkingStyleId = !stockAppearance && layerStyles
                    ? CareerAppearancePalette.RandomMarkingStyleId(random)
                    : null,
                SurfaceStyleId = !stockAppearance && layerStyles
                    ? CareerAppearancePalette.RandomSurfaceStyleId(random)
                    : null,
            });
            changed++;
        }
        // Returns the original instance only when no part resolved. Otherwise it returns a new
        // blueprint, even in stock mode, where the rebuilt parts just have their styles cleared.
        return changed == 0
            ? blueprint
            : blueprint.With(parts: parts);
    }

    /// <summary>
    /// Turns the palette's pick into null when the part's texture styles have no entry with that
    /// id, so a part never gets a base style it does not define.
    /// </summary>
    private static string? RandomBaseStyle(PartDef def, Random random)
    {
        var id = CareerAppearancePalette.RandomBaseStyleId(random);
        return id is not null
               && PartTextureStyleRef.ById(def.TextureStyles, id) is null
            ? null
            : id;
    }
}
