using System;
using Godot;

namespace GarleZa.Engine;

/// <summary>A part's own sprite, by art key (<see cref="PartArtKey"/>): bound from the catalog by
/// PartArtBinder, or registered directly for previews (mod drafts, the engine lab, the body studio).
/// Null when the key has no art or its file failed to load; the draw sites then draw a placeholder.</summary>
public static class PartSpriteCache
{
    private static readonly KeyedSprites Sprites = new();

    public static Texture2D? TextureFor(string? key) => Sprites.For(key);
    public static bool Contains(string? key) => Sprites.Contains(key);
    public static void RegisterTexture(string key, Texture2D texture) => Sprites.Register(key, texture);
    public static void RegisterLoader(string key, Func<Texture2D?> loader) => Sprites.RegisterLoader(key, loader);
    /// <summary>Decodes PNG bytes as the key's sprite; false when they do not decode.</summary>
    public static bool RegisterPng(string key, byte[] bytes) => Sprites.RegisterPng(key, bytes);
    public static void Remove(string key) => Sprites.Remove(key);
    /// <summary>Drops loaded textures; the loaders stay and load again on next use.</summary>
    public static void ReleaseLoadedTextures() => Sprites.ReleaseLoaded();
    public static void Clear() => Sprites.Clear();
}

/// <summary>A part's interior sprite (the inside shown through open doors and windows), by art key.</summary>
public static class PartInteriorSpriteCache
{
    private static readonly KeyedSprites Sprites = new();

    public static Texture2D? TextureFor(string? id) => Sprites.For(id);
    public static void RegisterLoader(string id, Func<Texture2D?> loader) => Sprites.RegisterLoader(id, loader);
    public static void ReleaseLoadedTextures() => Sprites.ReleaseLoaded();
    public static void Clear() => Sprites.Clear();
}

/// <summary>A part's white base picture that an instance tint colours, by art key.</summary>
public static class PartTintBaseSpriteCache
{
    private static readonly KeyedSprites Sprites = new();

    public static Texture2D? TextureFor(string? id) => Sprites.For(id);
    public static void RegisterLoader(string id, Func<Texture2D?> loader) => Sprites.RegisterLoader(id, loader);
    public static void ReleaseLoadedTextures() => Sprites.ReleaseLoaded();
    public static void Clear() => Sprites.Clear();
}

/// <summary>A part's lit overlay (lamps and windows drawn over the tinted base), by art key.</summary>
public static class PartLitOverlaySpriteCache
{
    private static readonly KeyedSprites Sprites = new();

    public static Texture2D? TextureFor(string? id) => Sprites.For(id);
    public static void RegisterLoader(string id, Func<Texture2D?> loader) => Sprites.RegisterLoader(id, loader);
    public static void ReleaseLoadedTextures() => Sprites.ReleaseLoaded();
    public static void Clear() => Sprites.Clear();
}

/// <summary>A part's overlay drawn untinted over a tinted base, by art key.</summary>
public static class PartUntintedOverlaySpriteCache
{
    private static readonly KeyedSprites Sprites = new();

    public static Texture2D? TextureFor(string? id) => Sprites.For(id);
    public static void RegisterLoader(string id, Func<Texture2D?> loader) => Sprites.RegisterLoader(id, loader);
    public static void ReleaseLoadedTextures() => Sprites.ReleaseLoaded();
    public static void Clear() => Sprites.Clear();
}

/// <summary>A lamp part's glass picture, by art key.</summary>
public static class PartLampGlassSpriteCache
{
    private static readonly KeyedSprites Sprites = new();

    public static Texture2D? TextureFor(string? id) => Sprites.For(id);
    public static void RegisterLoader(string id, Func<Texture2D?> loader) => Sprites.RegisterLoader(id, loader);
    public static void ReleaseLoadedTextures() => Sprites.ReleaseLoaded();
    public static void Clear() => Sprites.Clear();
}

/// <summary>A lamp part's shine picture, drawn while the lamp is on, by art key.</summary>
public static class PartLampShineSpriteCache
{
    private static readonly KeyedSprites Sprites = new();

    public static Texture2D? TextureFor(string? id) => Sprites.For(id);
    public static void RegisterLoader(string id, Func<Texture2D?> loader) => Sprites.RegisterLoader(id, loader);
    public static void ReleaseLoadedTextures() => Sprites.ReleaseLoaded();
    public static void Clear() => Sprites.Clear();
}

/// <summary>The overlay picture of a named part skin, by skin id.</summary>
public static class PartSkinSpriteCache
{
    private static readonly KeyedSprites Sprites = new();

    public static Texture2D? TextureFor(string? id) => Sprites.For(id);
    public static void RegisterLoader(string id, Func<Texture2D?> loader) => Sprites.RegisterLoader(id, loader);
    public static void ReleaseLoadedTextures() => Sprites.ReleaseLoaded();
    public static void Clear() => Sprites.Clear();
}

/// <summary>The texture of an appearance style, by style id.</summary>
public static class PartAppearanceStyleSpriteCache
{
    private static readonly KeyedSprites Sprites = new();

    public static Texture2D? TextureFor(string? id) => Sprites.For(id);
    public static void RegisterLoader(string id, Func<Texture2D?> loader) => Sprites.RegisterLoader(id, loader);
    public static void ReleaseLoadedTextures() => Sprites.ReleaseLoaded();
    public static void Clear() => Sprites.Clear();
}

/// <summary>A part's picture under one of its texture styles, by art key and style id: the
/// style's own art, or (white) the white base that an instance tint colours.</summary>
public static class PartBaseStyleSpriteCache
{
    private static readonly KeyedSprites Sprites = new();

    private static string Key(string key, string styleId, bool white) => KeyedSprites.Join(KeyedSprites.Join(key, styleId), white ? "white" : "base");

    public static Texture2D? TextureFor(string key, string? styleId, bool white = false) =>
        styleId == null ? null : Sprites.For(Key(key, styleId, white));
    public static void RegisterLoader(string key, string styleId, bool white, Func<Texture2D?> loader) =>
        Sprites.RegisterLoader(Key(key, styleId, white), loader);
    public static void ReleaseLoadedTextures() => Sprites.ReleaseLoaded();
    public static void Clear() => Sprites.Clear();
}

/// <summary>The lit overlay of a part's texture style, by art key and style id.</summary>
public static class PartStyleLitSpriteCache
{
    private static readonly KeyedSprites Sprites = new();

    public static Texture2D? TextureFor(string key, string? styleId) =>
        styleId == null ? null : Sprites.For(KeyedSprites.Join(key, styleId));
    public static void RegisterLoader(string key, string styleId, Func<Texture2D?> loader) =>
        Sprites.RegisterLoader(KeyedSprites.Join(key, styleId), loader);
    public static void ReleaseLoadedTextures() => Sprites.ReleaseLoaded();
    public static void Clear() => Sprites.Clear();
}

/// <summary>The nozzle glow mask of a layered engine, by art key.</summary>
public static class NozzleGlowArtCache
{
    private static readonly KeyedSprites Sprites = new();

    public static Texture2D? For(string? key) => Sprites.For(key);
    public static void RegisterLoader(string key, Func<Texture2D?> loader) => Sprites.RegisterLoader(key, loader);
    public static void ReleaseLoadedTextures() => Sprites.ReleaseLoaded();
    public static void Clear() => Sprites.Clear();
}
