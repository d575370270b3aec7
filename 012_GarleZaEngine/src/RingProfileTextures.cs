using GarleZa.Core.Bodies;
using GarleZa.Mods;
using Godot;

namespace GarleZa.Engine;

/// <summary>The ring's radial profile as a one-texel-tall RGBA8 strip. It is either the file named
/// by <see cref="BodyRings.ProfileFile"/> or a strip baked from the ring's bands. Baked strips are
/// cached per ring object.</summary>
internal static class RingProfileTextures
{
    // Folder read when the body has no content source of its own.
    private const string StockBodyArtRoot = "res://assets/bodies";
    /// <summary>
    /// A baked strip lives as long as its BodyRings object. A new ring object bakes anew; band
    /// edits on the same object keep the old strip.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BodyRings, Baked>
        BakedStrips = new();

    // Strips loaded from files, keyed by resolved path and shared across bodies; ReleaseFiles drops them.
    private static readonly Dictionary<string, Texture2D> FileStrips = new();

    /// <summary>Strips set by an editor preview, keyed by reference. They win over files.</summary>
    private static readonly Dictionary<string, Texture2D> PreviewStrips = new();

    public static Texture2D For(BodyRings rings, string bodyId)
    {
        // A file strip wins. If it cannot be had, the bands are used.
        if (rings.HasProfileFile)
        {
            Texture2D file = FileStrip(rings.ProfileFile, bodyId);
            if (file is not null)
                return file;
        }
        // No file and no bands: null, so Configure skips the ring.
        if (rings.Bands.Count == 0)
            return null;
        var baked = BakedStrips.GetOrCreateValue(rings);
        return baked.Texture ??= Bake(rings);
    }

    /// <summary>
    /// A null preview also counts. FileStrip returns it, and For falls back to the bands.
    /// </summary>
    public static void SetPreview(string reference, Texture2D strip) => PreviewStrips[reference] = strip;
    public static void ClearPreviews() => PreviewStrips.Clear();
    /// <summary>
    /// Null entries go too, so a missing file is warned about again after this.
    /// </summary>
    public static void ReleaseFiles() => FileStrips.Clear();

    /// <summary>A 2048-texel strip baked from the ring's bands, with mipmaps.</summary>
    private static Texture2D Bake(BodyRings rings)
    {
        const int Width = 2048;
        byte[] bytes = new byte[Width * 4];
        RingProfile.Bake(rings, bytes, Width);
        // Mipmaps smooth the strip when the ring is small on screen.
        using var image = Image.CreateFromData(
            Width, 1, false, Image.Format.Rgba8, bytes);
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>The strip from the file the ring names, or null if it is missing or cannot be
    /// loaded, which is warned about once. The folder comes from the body's content source.</summary>
    private static Texture2D FileStrip(string reference, string bodyId)
    {
        if (PreviewStrips.TryGetValue(reference, out Texture2D preview))
            return preview;
        string folder = Catalogs.BodySourceFor(bodyId)?.DirFor(BodyArtFile.RingProfile) ?? StockBodyArtRoot;
        // Null when the reference does not resolve inside the folder.
        string resolved = ModAssetPathPolicy.ResolveTextureRef(folder, reference);
        // An unresolved reference still gets a cache key, so its warning is given once.
        string resourcePath = resolved ?? "?" + folder + "/" + reference;
        if (FileStrips.TryGetValue(resourcePath, out Texture2D cached))
            return cached;

        Texture2D texture = null;
        if (resolved is not null && ModTextureLoader.Exists(resolved))
        {
            Texture2D loaded = ModTextureLoader.Load(resolved);
            if (loaded?.GetImage() is { } image)
                texture = Collapse(image);
        }
        if (texture is null)
            GD.PushWarning(
                $"RingProfileTextures: body '{bodyId}' ring strip '{reference}' missing or not loadable" +
                " (drawing its layers instead)");
        // Null is cached as well, so a failing file is neither retried nor warned about again.
        FileStrips[resourcePath] = texture;
        return texture;
    }

    /// <summary>Reduces any strip image to a single row along its longer side, with mipmaps.
    /// Colour is averaged across the shorter side weighted by alpha, and alpha is the mean
    /// coverage. Null if the image cannot be decoded or is empty.</summary>
    internal static Texture2D Collapse(Image image)
    {
        // The passed image is changed in place by Decompress and Convert.
        if (image.IsCompressed() && image.Decompress() != Error.Ok)
            return null;
        if (image.GetFormat() != Image.Format.Rgba8)
            image.Convert(Image.Format.Rgba8);

        int width = image.GetWidth();
        int height = image.GetHeight();
        if (width <= 0 || height <= 0)
            return null;
        // A square image counts as horizontal and is averaged down each column.
        bool vertical = height > width;
        int longSide = vertical ? height : width;
        int shortSide = vertical ? width : height;
        byte[] source = image.GetData();
        byte[] destination = new byte[longSide * 4];
        for (int i = 0; i < longSide; i++)
        {
            // Long totals: each texel adds up to 255 × 255 = 65,025, so an int would overflow
            // beyond about 33,000 texels across.
            long r = 0, g = 0, b = 0, covered = 0;
            for (int j = 0; j < shortSide; j++)
            {
                // Images address rows from the top; a vertical strip is read from the bottom up.
                int x = vertical ? j : i;
                int y = vertical ? height - 1 - i : j;
                int offset = (y * width + x) * 4;
                int alpha = source[offset + 3];
                r += source[offset] * alpha;
                g += source[offset + 1] * alpha;
                b += source[offset + 2] * alpha;
                covered += alpha;
            }
            int o = i * 4;
            // A line with no coverage keeps colour 0 and alpha 0.
            if (covered > 0)
            {
                // Alpha-weighted average: red 200 at alpha 255 beside red 0 at alpha 0 gives 200.
                destination[o] = (byte)(r / covered);
                destination[o + 1] = (byte)(g / covered);
                destination[o + 2] = (byte)(b / covered);
            }
            // Mean alpha: 255, 255, 0, 0 across gives 127.
            destination[o + 3] = (byte)(covered / shortSide);
        }
        using Image strip = Image.CreateFromData(longSide, 1, false, Image.Format.Rgba8, destination);
        strip.GenerateMipmaps();
        return ImageTexture.CreateFromImage(strip);
    }

    /// <summary>A per-ring cache entry.</summary>
    private sealed class Baked { public Texture2D Texture; }
}
