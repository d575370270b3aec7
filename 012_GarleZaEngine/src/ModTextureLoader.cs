using System;
using Godot;
using GarleZa.Mods;

namespace GarleZa.Engine;

/// <summary>
/// The one texture load for art that definitions name: an imported engine resource
/// (<c>res://…</c>) through the resource loader, any other file (a mod's picture on disk) decoded
/// from its bytes after its header passes the mod image limits. Null when the file is absent or
/// does not decode; the callers warn and their draw sites draw a placeholder.
/// </summary>
public static class ModTextureLoader
{
    /// <summary>Whether a texture file or imported resource is at the path.</summary>
    public static bool Exists(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        if (path.StartsWith(ModAssetPathPolicy.EnginePrefix, StringComparison.Ordinal) && ResourceLoader.Exists(path))
            return true;
        return FileAccess.FileExists(path);
    }

    /// <summary>Loads the texture at the path; <paramref name="mipmaps"/> builds mip levels for
    /// a decoded file, for art that is drawn much smaller than its size.</summary>
    public static Texture2D? Load(string path, bool mipmaps = false)
    {
        if (string.IsNullOrEmpty(path)) return null;
        Texture2D? texture = null;
        if (path.StartsWith(ModAssetPathPolicy.EnginePrefix, StringComparison.Ordinal) && ResourceLoader.Exists(path))
            texture = ResourceLoader.Load<Texture2D>(path);
        else if (FileAccess.FileExists(path))
            texture = Decode(FileAccess.GetFileAsBytes(path), mipmaps);
        if (texture != null) PerfTextureInventory.Track(texture, path);
        return texture;
    }

    private static Texture2D? Decode(byte[] bytes, bool mipmaps)
    {
        if (!ImageFileHeader.TryRead(bytes, out string format, out int width, out int height)
            || !ModAssetPathPolicy.ImageDimensionsAllowed(width, height))
            return null;
        using var image = new Image();
        Error error = format switch
        {
            "png" => image.LoadPngFromBuffer(bytes),
            "webp" => image.LoadWebpFromBuffer(bytes),
            "jpeg" => image.LoadJpgFromBuffer(bytes),
            _ => Error.FileUnrecognized,
        };
        if (error != Error.Ok || image.IsEmpty()) return null;
        if (mipmaps) image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }
}
