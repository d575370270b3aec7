using System;
using Godot;
using GarleZa.Core.Rocket.Decal;

namespace GarleZa.Engine;

/// <summary>Import -> deployed decal. The picture is decoded fitted to 2048px and cropped in decoded-image
/// pixels via <see cref="DecalImportRules"/>. It is then resized to at most 1024px, converted to RGBA8 and
/// exported as PNG bytes. Encode steps the longest edge down through
/// <see cref="DecalImportRules.NextSmallerEdge"/> while the PNG is still over 180 KB. Each step
/// re-resizes from the unmodified crop, so repeated resampling never compounds.</summary>
public static class DecalImportProcessor
{
    /// <summary>The fitted decode edge and pixel budget keep a large upload from being decoded at full size.</summary>
    private const int WorkingEdge = 2048;
    /// <summary>
    /// 4L * 1024 * 1024 is 4,194,304 pixels, the same area as a 2048 × 2048 image.
    /// </summary>
    private const long WorkingPixels = 4L * 1024 * 1024;

    /// <summary>Bytes -> Image, decoded fitted to the working budget and forced to RGBA8.</summary>
    public static Image Decode(byte[] bytes)
    {
        Image image = ImageUpload.DecodeFitted(bytes, out _, out _, true, WorkingPixels, WorkingEdge);
        // Convert only when needed, so later steps can rely on RGBA8 without checking.
        if (image.GetFormat() != Image.Format.Rgba8) image.Convert(Image.Format.Rgba8);
        return image;
    }

    /// <summary>The crop applied to <paramref name="source"/> (decoded-image pixels), as its own image.</summary>
    public static Image Crop(Image source, DecalCrop crop)
    {
        var (x, y, width, height) = crop.ToPixels(source.GetWidth(), source.GetHeight());
        return source.GetRegion(new Rect2I(x, y, width, height));
    }

    /// <summary>A crop-editor preview: the cropped pixels fitted to <paramref name="maxEdge"/> with bilinear sampling.</summary>
    public static ImageTexture Preview(Image source, DecalCrop crop, int maxEdge = 480)
    {
        using Image cropped = Crop(source, crop);
        var (width, height) = DecalImportRules.FitInside(cropped.GetWidth(), cropped.GetHeight(), maxEdge);
        // Skip the resize when the crop already fits, so small crops preview at their exact
        // pixels.
        if (width != cropped.GetWidth() || height != cropped.GetHeight())
            cropped.Resize(width, height, Image.Interpolation.Bilinear);
        return ImageTexture.CreateFromImage(cropped);
    }

    /// <summary>The decal bytes for a crop-applied image. The image is Lanczos-downscaled to at most 1024px,
    /// converted to RGBA8 and PNG-encoded. Encoding steps down through
    /// <see cref="DecalImportRules.NextSmallerEdge"/> while the PNG is empty or still &gt; 180 KB.</summary>
    public static Encoded Encode(Image cropped)
    {
        var (width, height) = DecalImportRules.FitInside(cropped.GetWidth(), cropped.GetHeight(), 1024);
        while (true)
        {
            using Image flat = (Image)cropped.Duplicate();
            if (flat.GetWidth() != width || flat.GetHeight() != height)
                flat.Resize(width, height, Image.Interpolation.Lanczos);
            if (flat.GetFormat() != Image.Format.Rgba8) flat.Convert(Image.Format.Rgba8);
            byte[] png = flat.SavePngToBuffer();
            // 184320 is 180 × 1024 bytes, the 180 KB cap. An empty buffer counts as a failed
            // encode, not as a tiny success.
            if (png.Length != 0 && png.Length <= 184320) return new Encoded(png, width, height);
            int? smaller = DecalImportRules.NextSmallerEdge(Math.Max(width, height));
            // Give up when no smaller edge is left, or when the encoder produced nothing, since
            // shrinking would not change that.
            if (smaller is not { } edge || png.Length == 0)
                throw new System.IO.InvalidDataException(Loc.T("This picture has too much detail to keep. Crop it or choose a simpler one."));
            (width, height) = DecalImportRules.FitInside(cropped.GetWidth(), cropped.GetHeight(), edge);
        }
    }

    public sealed record Encoded(byte[] Png, int Width, int Height);
}
