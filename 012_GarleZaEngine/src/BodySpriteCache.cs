using System;
using Godot;

namespace GarleZa.Engine;

/// <summary>A celestial body's authored picture, by body id: bound by BodyArtBinder, or decoded
/// from a mod's PNG bytes.</summary>
public static class BodySpriteCache
{
    private static readonly KeyedSprites Sprites = new();

    public static Texture2D? TextureFor(string? bodyId) => Sprites.For(bodyId);
    public static bool Contains(string? bodyId) => Sprites.Contains(bodyId);
    public static void RegisterLoader(string bodyId, Func<Texture2D?> loader) => Sprites.RegisterLoader(bodyId, loader);
    /// <summary>False, and nothing registered, when the bytes do not decode.</summary>
    public static bool RegisterPng(string bodyId, byte[] bytes) => Sprites.RegisterPng(bodyId, bytes);
    public static void ReleaseLoadedTextures() => Sprites.ReleaseLoaded();
    public static void Clear() => Sprites.Clear();
}
