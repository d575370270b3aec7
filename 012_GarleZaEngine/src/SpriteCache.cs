using System;
using Godot;
using GarleZa.Mods;

namespace GarleZa.Engine;

/// <summary>
/// What the sprite caches share: PNG bytes decoded into textures under the mod image limits,
/// and one lazily loaded texture map with null-safe lookups.
/// </summary>
public static class SpriteCache
{
    /// <summary>Whether the bytes are a PNG within the mod image limits that Godot decodes.</summary>
    public static bool CanDecodePng(byte[] bytes)
    {
        using Image? image = DecodePng(bytes);
        return image != null;
    }

    /// <summary>A texture of the PNG, with mipmaps for minified drawing; null when the bytes do not decode.</summary>
    public static Texture2D? TextureFromPng(byte[] bytes)
    {
        using Image? image = DecodePng(bytes);
        if (image == null) return null;
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }

    private static Image? DecodePng(byte[] bytes)
    {
        if (!ModAssetPathPolicy.PngBytesWithinLimits(bytes)) return null;
        var image = new Image();
        if (image.LoadPngFromBuffer(bytes) == Error.Ok && !image.IsEmpty()) return image;
        image.Dispose();
        return null;
    }
}

/// <summary>One cache's textures by id: registered directly, or loaded on first use by a
/// registered loader (see <see cref="LazyAssetMap{T}"/>).</summary>
internal sealed class KeyedSprites
{
    private readonly LazyAssetMap<Texture2D> _map = new();

    /// <summary>Composite ids (part key and style, structure and piece) join their fields with a unit separator.</summary>
    public static string Join(string a, string b) => a + "\u001f" + b;

    public Texture2D? For(string? id) => id == null ? null : _map.For(id);
    public bool Contains(string? id) => id != null && _map.Contains(id);
    public void Register(string id, Texture2D texture) => _map.Register(id, texture);
    public void RegisterLoader(string id, Func<Texture2D?> loader) => _map.RegisterLoader(id, loader!);

    /// <summary>False, and nothing registered, when the bytes do not decode.</summary>
    public bool RegisterPng(string id, byte[] bytes)
    {
        if (SpriteCache.TextureFromPng(bytes) is not { } texture) return false;
        _map.Register(id, texture);
        return true;
    }

    public void Remove(string id) => _map.Remove(id);
    public void ReleaseLoaded() => _map.ReleaseLoaded();
    public void Clear() => _map.Clear();
}
