/*
 * Gathers the release calls of the art binders and stock folder loaders, plus the style-mask and
 * decal caches, behind one call made when a scene is left.
 */
using Godot;

namespace GarleZa.Engine;

public static class ArtTextureMemory
{
    /// <summary>Drop texture references owned by the scene that is being left.</summary>
    public static void ReleaseSceneTextures()
    {
        PartArtBinder.ReleaseLoadedTextures();
        BodyArtBinder.ReleaseLoadedTextures();
        StockSkinFolderLoader.ReleaseLoadedTextures();
        StockAppearanceStyleFolderLoader.ReleaseLoadedTextures();
        StockStructureFolderLoader.ReleaseLoadedTextures();
        AppearanceStyleMaskCache.Clear();
        DecalImageRegistry.Clear();
        DecalCustomTextures.PruneUnused();
    }
}
