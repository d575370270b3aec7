/*
 * Produces part-style textures whose alpha is cut by an art texture region, caching one per style
 * id, art texture RID and pair of quantised regions. MaskedStyle empties the cache when
 * PartCatalog.Generation changes and calls Build on a miss; a null from Build is cached like any
 * other result. Build reads both textures back, crops each region in pixels, fits the style crop
 * to the art crop's size (at most 2048 per edge), multiplies alphas and returns a mipmapped
 * texture.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Engine;

internal static class AppearanceStyleMaskCache
{
    const int MaxMaskEdgePx = 2048;
    /// <summary>
    /// Region values are fractions of the texture size; scaling by 10000 and rounding lets regions
    /// that differ by under about 0.00005 share a key, e.g. x 0.25 becomes 2500.
    /// </summary>
    const float QuantiseScale = 10000f;

    static readonly Dictionary<MaskKey, ImageTexture> Cache = new();
    /// <summary>
    /// Starts at -1 so the first call clears the cache and records the current catalogue
    /// generation.
    /// </summary>
    static int _generation = -1;

    internal static Texture2D MaskedStyle(PartAppearanceStyleDef style, Texture2D styleTexture,
                                          Texture2D artTexture, Rect2 artRegion,
                                          Rect2 styleRegion)
    {
        if (_generation != PartCatalog.Generation)
        {
            Cache.Clear();
            _generation = PartCatalog.Generation;
        }

        var key = new MaskKey(style.Id, artTexture.GetRid().Id, Quantise(artRegion), Quantise(styleRegion));
        if (Cache.TryGetValue(key, out var cached)) return cached;

        var mask = Build(styleTexture, artTexture, artRegion, styleRegion);
        Cache[key] = mask;
        return mask;
    }

    // Drops the built masks so they are released at once instead of at the next
    // catalogue generation change.
    internal static void Clear() => Cache.Clear();

    static RegionKey Quantise(Rect2 r) =>
        new(Mathf.RoundToInt(r.Position.X * QuantiseScale),
            Mathf.RoundToInt(r.Position.Y * QuantiseScale),
            Mathf.RoundToInt(r.Size.X * QuantiseScale),
            Mathf.RoundToInt(r.Size.Y * QuantiseScale));

    static ImageTexture Build(Texture2D styleTexture, Texture2D artTexture, Rect2 artRegion,
                              Rect2 styleRegion)
    {
        using var art = ReadableImage(artTexture);
        using var styleSheet = ReadableImage(styleTexture);
        if (art == null || styleSheet == null) return null;

        var artWidth = art.GetWidth();
        var artHeight = art.GetHeight();
        // Example: a 512-pixel-wide art with region x 0.25 and width 0.5 gives pixel x 128 and
        // width 256; the intersection below trims anything outside the image.
        var artPixels = new Rect2I(
            Mathf.RoundToInt(artRegion.Position.X * artWidth),
            Mathf.RoundToInt(artRegion.Position.Y * artHeight),
            Mathf.RoundToInt(artRegion.Size.X * artWidth),
            Mathf.RoundToInt(artRegion.Size.Y * artHeight));
        artPixels = artPixels.Intersection(new Rect2I(0, 0, artWidth, artHeight));
        if (artPixels.Size.X < 1 || artPixels.Size.Y < 1) return null;

        // Each edge is capped on its own, so a 3000x1000 crop becomes 2048x1000 and its aspect
        // changes.
        var edgeW = Math.Min(artPixels.Size.X, MaxMaskEdgePx);
        var edgeH = Math.Min(artPixels.Size.Y, MaxMaskEdgePx);

        using var artCrop = art.GetRegion(artPixels);
        if (artCrop.GetWidth() != edgeW || artCrop.GetHeight() != edgeH)
            artCrop.Resize(edgeW, edgeH);

        var styleWidth = styleSheet.GetWidth();
        var styleHeight = styleSheet.GetHeight();
        // Unlike the art region, a style region narrower than one pixel is widened to one pixel
        // instead of rejected.
        var stylePixels = new Rect2I(
            Mathf.RoundToInt(styleRegion.Position.X * styleWidth),
            Mathf.RoundToInt(styleRegion.Position.Y * styleHeight),
            Math.Max(1, Mathf.RoundToInt(styleRegion.Size.X * styleWidth)),
            Math.Max(1, Mathf.RoundToInt(styleRegion.Size.Y * styleHeight)));
        stylePixels = stylePixels.Intersection(new Rect2I(0, 0, styleWidth, styleHeight));
        if (stylePixels.Size.X < 1 || stylePixels.Size.Y < 1) return null;

        using var styleCrop = styleSheet.GetRegion(stylePixels);
        // The style crop is stretched to the art crop's size so the two byte arrays line up pixel
        // for pixel.
        styleCrop.Resize(edgeW, edgeH);

        var outBytes = styleCrop.GetData();
        var artBytes = artCrop.GetData();
        // A miscounted pixel would compute a wrong but plausible mask; drop it
        // rather than ship shifted edge colour.
        if (outBytes.Length != artBytes.Length)
        {
            GD.PushWarning($"Appearance style mask skipped: {outBytes.Length} style bytes " +
                           $"vs {artBytes.Length} art bytes at {edgeW}x{edgeH}.");
            return null;
        }
        // Treats the data as 4 bytes per pixel and scales each style alpha by the art alpha: style
        // 200 with art 128 gives 200*128/255 = 100.
        for (var i = 3; i < outBytes.Length; i += 4)
            outBytes[i] = (byte)(outBytes[i] * artBytes[i] / 255);

        using var masked = Image.CreateFromData(edgeW, edgeH, false, Image.Format.Rgba8, outBytes);
        masked.GenerateMipmaps(); // log2(2048)+1 = 12 levels at the largest edge.
        return ImageTexture.CreateFromImage(masked);
    }

    static Image ReadableImage(Texture2D texture) => TextureReadback.ReadLevelZero(texture, true);

    readonly record struct MaskKey(string StyleId, ulong ArtRid, RegionKey Art, RegionKey Style);

    readonly record struct RegionKey(int X, int Y, int W, int H);
}
