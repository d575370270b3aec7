/*
 * Registers lazy texture loaders for every structure piece in the current catalog, and does it
 * again whenever the catalogs change. Install subscribes once and binds right away. Each bind
 * clears the sprite cache, resolves a path per piece and registers a closure, so textures load
 * only when the cache calls it.
 */
using Godot;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Mods;

namespace GarleZa.Engine;

/// <summary>
/// Registers lazy Godot textures for structure pieces once the catalogs are
/// installed, and again after each catalog change.
/// </summary>
public static class StructureArtBinder
{
    /// <summary>
    /// Stops repeated Install calls from adding the listener more than once.
    /// </summary>
    private static bool _installed;

    /// <summary>
    /// Subscribes to <see cref="Catalogs.AddListener"/> once and performs an initial bind.
    /// </summary>
    public static void Install()
    {
        if (_installed)
            return;
        _installed = true;
        Catalogs.AddListener(BindCurrent);
        BindCurrent();
    }

    /// <summary>Re-registers loaders from <see cref="Catalogs.Structures"/>.</summary>
    public static void BindCurrent()
    {
        // Clearing first drops loaders for structures removed or changed since the last bind.
        StructureSpriteCache.Clear();
        var catalog = Catalogs.Structures;
        foreach (var structure in catalog.All)
        {
            string? sourceDir = Catalogs.StructureSourceFor(structure.Id);
            for (int i = 0; i < structure.Pieces.Count; i++)
            {
                StructurePieceSpec piece = structure.Pieces[i];
                string? resolved;
                // Only the piece with id "main" can use a convention sprite from the structure's
                // source folder, and that sprite overrides piece.Texture. All other cases resolve
                // piece.Texture against the folder.
                if (piece.Id == "main" && sourceDir != null
                    && ModAssetPathPolicy.FindStructureConventionSprite(
                        sourceDir, structure.Id, ModTextureLoader.Exists) is { } conventionSprite)
                {
                    resolved = conventionSprite;
                }
                else
                    resolved = ModAssetPathPolicy.ResolveTextureRef(sourceDir, piece.Texture);
                // A piece whose path did not resolve or does not exist gets no loader, just a
                // warning.
                if (resolved == null || !ModTextureLoader.Exists(resolved))
                {
                    GD.PushWarning($"StructureArtBinder: structure '{structure.Id}' piece " +
                                   $"'{piece.Id}' texture '{piece.Texture}' missing or unsafe");
                    continue;
                }

                string source = resolved;
                StructureSpriteCache.RegisterLoader(structure.Id, piece.Id, () => LoadTexture(source));
            }
        }
    }

    /// <summary>
    /// A failed load returns null after a warning, so a bad texture surfaces only when it is first
    /// requested.
    /// </summary>
    private static Texture2D? LoadTexture(string path)
    {
        Texture2D? tex = ModTextureLoader.Load(path);
        if (tex == null)
            GD.PushWarning($"StructureArtBinder: texture '{path}' failed to load");
        return tex;
    }
}
