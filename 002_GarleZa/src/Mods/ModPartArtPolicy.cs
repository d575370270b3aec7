using System.Text.Json.Nodes;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Mods;

public static class ModPartArtPolicy
{
    /// <summary>
    /// Returns the convention <c>Parts/{id}</c> sprite a part would render with,
    /// or <c>null</c> when its default artwork suppresses the texture entirely.
    /// The id alone is not the renderer's key: variant / size overrides that
    /// set <c>texture: null</c> must not be required to supply (or satisfy) the
    /// base part's art.
    /// </summary>
    public static string? ConventionSpriteId(PartDef def)
    {
        var id = def.Id;
        var baseDef = PartCatalog.TryById(id);
        // A part unknown to the catalog has no overrides to inspect, so it keeps the convention
        // sprite.
        if (baseDef is null) return id;

        // Resolve the overrides for THIS placement: the placement's named variant,
        // then, for a resolved part, the exact size.
        var d = baseDef;
        var removesTexture = false;
        var variantKey = def.VariantKey;
        if (variantKey is not null)
        {
            foreach (var v in baseDef.Variants)
            {
                // Only the first variant with this key is applied.
                if (v.Key != variantKey) continue;
                removesTexture = RemovesTexture(v.OverridesJson);
                // A variant without its own definition keeps the base part's sizes.
                d = v.Definition ?? baseDef;
                break;
            }
        }
        if (def.IsResolved)
        {
            foreach (var s in d.Sizes)
            {
                if (Math.Abs(s.Width - def.Width) < 1e-6
                    && Math.Abs(s.Height - def.Height) < 1e-6)
                {
                    // OR-ed so a size override cannot bring back a texture the variant removed;
                    // every matching size counts.
                    removesTexture |= RemovesTexture(s.OverridesJson);
                }
            }
        }
        return removesTexture ? null : id;
    }

    /// <summary>True when an effective overrides fragment carries an explicit JSON
    /// null texture — "this casing intentionally has no sprite".</summary>
    static bool RemovesTexture(string? json) =>
        json is not null
        && JsonNode.Parse(json) is JsonObject o
        && o.ContainsKey("texture")
        && o["texture"] is null;
}
