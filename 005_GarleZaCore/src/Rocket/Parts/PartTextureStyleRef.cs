namespace GarleZa.Core.Rocket.Parts;

/// <summary>One entry a part's editor offers in its base-style dropdown, as data from the part's texture styles
/// (SPC-010.88): an id, a name, a texture (the path relative to the art root) and optional white and lit textures
/// laid out like the main one.</summary>
public sealed class PartTextureStyleRef
{
    /// <summary>Stable identifier a blueprint stores by.</summary>
    public string Id { get; init; } = "";

    /// <summary>Player-friendly name in the editor's dropdown.</summary>
    public string Name { get; init; } = "";

    /// <summary>The style's picture, as a rocket art file reference (SPC-010.26).</summary>
    public string Texture { get; init; } = "";

    /// <summary>White outline mask, stock layout, or null where the style has none.</summary>
    public string? TextureWhite { get; init; }

    /// <summary>Lit picture, stock layout, or null where the style has none.</summary>
    public string? TextureLit { get; init; }

    /// <summary>The style with an id, or <c>null</c> for an id no style carries.</summary>
    public static PartTextureStyleRef? ById(IReadOnlyList<PartTextureStyleRef> styles, string? id)
    {
        // A null id returns null without scanning the styles.
        if (id is null)
        {
            return null;
        }
        for (var i = 0; i < styles.Count; i++)
        {
            // Ids are compared by ordinal equality. Where styles share an id, the first one wins.
            if (styles[i].Id == id)
            {
                return styles[i];
            }
        }
        return null;
    }

    public override string ToString() => $"PartTextureStyleRef({Id})";
}
