using System;
using Godot;

namespace GarleZa.Engine;

/// <summary>The art of each piece of a surface structure, by structure id and piece id: bound from
/// the structure catalog, or decoded from a mod's PNG bytes.</summary>
public static class StructureSpriteCache
{
    private static readonly KeyedSprites Sprites = new();

    public static Texture2D? TextureFor(string structureId, string pieceId) => Sprites.For(KeyedSprites.Join(structureId, pieceId));
    public static void RegisterLoader(string structureId, string pieceId, Func<Texture2D?> loader) =>
        Sprites.RegisterLoader(KeyedSprites.Join(structureId, pieceId), loader);
    /// <summary>False, and nothing registered, when the bytes do not decode.</summary>
    public static bool RegisterPng(string structureId, string pieceId, byte[] bytes) =>
        Sprites.RegisterPng(KeyedSprites.Join(structureId, pieceId), bytes);
    public static void ReleaseLoadedTextures() => Sprites.ReleaseLoaded();
    public static void Clear() => Sprites.Clear();
}
