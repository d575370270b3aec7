using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>An authored part choice: catalogue id, variant and size in metres.</summary>
public readonly record struct PartChoice(string CatalogId, string? VariantId, double Width, double Height)
{
    /// <summary>
    /// The definition's VariantKey becomes the choice's variant id.
    /// </summary>
    public static PartChoice From(PartDef def) =>
        new(def.Id, def.VariantKey, def.Width, def.Height);

    /// <summary>The choice a placed part resolves to; its raw fields when it does not resolve.</summary>
    public static PartChoice From(GridPart part)
    {
        // When the part does not resolve, missing sizes become 0.
        var def = PartCatalog.Resolve(part);
        return def is null
            ? new PartChoice(part.CatalogId, part.VariantId, part.WidthMetres ?? 0, part.HeightMetres ?? 0)
            : From(def);
    }
}
