using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.Engine;

/// <summary>Decal art for flags: cloth textures from the build with the decal set as fallback,
/// stored flag pictures, and imported pictures with their thumbnails.</summary>
public static class FlagClothArt
{
    const string ClothDir = "res://decals/flags/cloth";
    const int ThumbnailEdgePx = 96;
    const int MaxThumbnails = 128;
    static readonly Dictionary<string, Texture2D> Cache = new();
    /// <summary>Decoded thumbnails by imported picture id.</summary>
    static readonly Dictionary<string, Texture2D> Thumbnails = new();
    /// <summary>Ids already warned about, so a bad cloth id warns once per run rather than every
    /// display refresh.</summary>
    static readonly HashSet<string> Missing = new();

    public static Texture2D TextureFor(string decalId)
    {
        if (!Cache.TryGetValue(decalId, out var cloth))
        {
            var path = ClothDir + "/" + decalId + ".png";
            cloth = ResourceLoader.Exists(path) ? ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse) : null;
            // Nulls are cached too, so a missing cloth file is probed only once per id. The decal
            // set is still consulted on every call.
            Cache[decalId] = cloth;
        }
        var texture = cloth ?? DecalImageRegistry.ById(decalId)?.Texture;
        // Add returns false for an id seen before, which is what limits each id to one warning.
        if (texture == null && Missing.Add(decalId))
            GD.PushWarning($"flag cloth '{decalId}' is not in the decal set: drawing the default cloth");
        return texture;
    }

    /// <summary>A stored picture's texture; <paramref name="arrived"/> says whether the store holds
    /// it yet.</summary>
    public static Texture2D PictureTexture(FlagPictureStore store, string hash, out bool arrived)
    {
        arrived = store.TryGet(hash, out var base64);
        // A picture that has not arrived yet returns null without a warning; only a failed decode
        // warns.
        if (!arrived)
            return null;
        var texture = DecalCustomTextures.Resolve(base64);
        if (texture == null)
            GD.PushWarning($"flag picture {hash} could not be decoded: drawing the default cloth");
        return texture;
    }

    /// <summary>An imported picture fitted for a flag, as base64 PNG; null when it cannot be read,
    /// found or fitted.</summary>
    public static string FlagPictureFromLibrary(string libraryImageId)
    {
        try
        {
            var library = new DecalLibrary(AppPaths.Root);
            foreach (var image in library.Images)
                if (image.Id == libraryImageId)
                    return FitForFlag(library.ReadPng(image));
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            GD.PushWarning($"imported flag picture {libraryImageId} could not be read: {error.Message}");
            return null;
        }
        // Reached only when no imported picture has this id.
        GD.PushWarning($"imported flag picture {libraryImageId} is not in the imported pictures");
        return null;
    }

    /// <summary>Shrinks a picture step by step until a flag will hold it, as base64 PNG. Null when
    /// nothing fits.</summary>
    internal static string FitForFlag(byte[] png)
    {
        var encoded = Convert.ToBase64String(png);
        // The unchanged bytes are tried first; decoding is needed only when they fail validation.
        if (FlagPictureStore.TryValidate(encoded, out _, out _))
            return encoded;   // the common case decodes nothing
        using var image = new Image();
        if (image.LoadPngFromBuffer(png) != Error.Ok)
            return null;
        var edge = Math.Max(image.GetWidth(), image.GetHeight());
        // Tries start at a long edge of at most 256 and shrink by a quarter while at least 8. For
        // a 1000 px picture that is 256, 192, 144, 108, 81, 60, 45, 33, 24, 18, 13, 9: twelve
        // tries.
        var started = Math.Min(256, edge);
        for (var measure = started; measure >= 8; measure = measure * 3 / 4)
        {
            // Each try resamples from the full picture, not from the previous, already shrunk try.
            using var copy = (Image)image.Duplicate(false);
            // Capped at 1 so a picture is never enlarged. A picture whose edge is 256 or less is
            // first re-encoded at its own size.
            var ratio = Math.Min(1.0, measure / (double)edge);
            // Both sides are kept at 8 px or more, so a 256x4 picture is tried as 256x8.
            copy.Resize(Math.Max(8, (int)Math.Round(image.GetWidth() * ratio)), Math.Max(8, (int)Math.Round(image.GetHeight() * ratio)), Image.Interpolation.Lanczos);
            var candidate = Convert.ToBase64String(copy.SavePngToBuffer());
            if (FlagPictureStore.TryValidate(candidate, out _, out _))
                return candidate;
        }
        return null;
    }

    /// <summary>The card-list thumbnail for one stored picture: decoded on first ask, null when it
    /// cannot be decoded.</summary>
    public static Texture2D LibraryThumbnail(DecalLibrary library, DecalLibrary.Image image)
    {
        if (TryCachedThumbnail(image.Id, out var cached))
            return cached;
        using var decoded = DecodeThumbnail(library, image);
        return PublishThumbnail(image.Id, decoded);
    }

    public static bool TryCachedThumbnail(string imageId, out Texture2D thumbnail) =>
        Thumbnails.TryGetValue(imageId, out thumbnail);

    /// <summary>Decodes one stored picture for a thumbnail, scaled down to card size.</summary>
    public static Image DecodeThumbnail(DecalLibrary library, DecalLibrary.Image image)
    {
        try
        {
            var sticker = new Image();
            if (sticker.LoadPngFromBuffer(library.ReadPng(image)) != Error.Ok)
            {
                sticker.Dispose();
                return null;
            }
            var longest = Math.Max(sticker.GetWidth(), sticker.GetHeight());
            // Only larger pictures are scaled. 400x200 gets a ratio of 0.24 and becomes 96x48.
            if (longest > ThumbnailEdgePx)
            {
                var ratio = (double)ThumbnailEdgePx / longest;
                // The floor of 1 keeps a thin side alive: for 960x5, 5 x 0.1 rounds to 0 and is
                // raised to 1.
                sticker.Resize(Math.Max(1, (int)Math.Round(sticker.GetWidth() * ratio)), Math.Max(1, (int)Math.Round(sticker.GetHeight() * ratio)), Image.Interpolation.Lanczos);
            }
            return sticker;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            GD.PushWarning($"imported flag picture {image.Id} could not be read: {error.Message}");
            return null;
        }
    }

    /// <summary>Publishes a decoded thumbnail; first publisher wins, and a full cache is cleared
    /// rather than evicted one by one.</summary>
    public static Texture2D PublishThumbnail(string imageId, Image picture)
    {
        // If another caller published this id first, its entry is returned and this picture is not
        // used.
        if (Thumbnails.TryGetValue(imageId, out var existing))
            return existing;
        var texture = picture == null ? null : ImageTexture.CreateFromImage(picture);
        if (texture == null)
            GD.PushWarning($"imported flag picture {imageId} has no usable preview");
        // The cache never passes 128 entries. After a clear, every thumbnail is decoded again on
        // its next ask.
        if (Thumbnails.Count >= MaxThumbnails)
            Thumbnails.Clear();
        // A null is stored too, so a picture that fails is not decoded again until the next clear.
        Thumbnails[imageId] = texture;
        return texture;
    }

}
