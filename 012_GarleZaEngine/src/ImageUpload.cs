using System;
using System.IO;
using Godot;
using GarleZa.Mods;

namespace GarleZa.Engine;

/// <summary>
/// Image bytes the author handed us -> a Godot texture the editor can show instantly, and for
/// import conversion also PNG bytes (PNG, still WebP or JPEG; animated WebP is refused).
/// </summary>
public static class ImageUpload
{
    /// <summary>Largest source actually decoded by the in-game importer; anything larger is
    /// refused before Godot allocates its uncompressed copy.</summary>
    public const long MaxImportSourcePixels = 8192L * 8192L;

    /// <summary>Loads image bytes into a Godot <see cref="Image"/>.</summary>
    public static Image Decode(byte[] bytes, bool allowJpeg = false, long maxPixels = 16_777_216L)
    {
        (string format, int width, int height) = ReadHeader(bytes, allowJpeg);
        // Limits are checked against the header before any pixels are decoded. The default of
        // 16,777,216 equals 4096 × 4096.
        if (width > 16_384 || height > 16_384 || (long)width * height > maxPixels)
            throw new InvalidDataException(Loc.F("This picture is {0:N0} × {1:N0} pixels, above the {2} limit. Resize it and try again.", width, height, PixelLimitText(maxPixels)));
        return DecodeChecked(bytes, format, width, height);
    }

    /// <summary>
    /// Decodes any importable size and scales the result down to fit within
    /// <paramref name="maxPixels"/> and <paramref name="maxAxis"/>.
    /// </summary>
    public static Image DecodeFitted(byte[] bytes, out int sourceWidth, out int sourceHeight,
                                     bool allowJpeg = false, long maxPixels = 16_777_216L, int maxAxis = 16_384)
    {
        (string format, int width, int height) = ReadHeader(bytes, allowJpeg);
        sourceWidth = width;
        sourceHeight = height;
        // Accepts sources up to the larger of maxPixels and 8192², then scales them down below.
        if (width > 16_384 || height > 16_384
            || (long)width * height > Math.Max(maxPixels, MaxImportSourcePixels))
            throw new InvalidDataException(Loc.F("This picture is {0:N0} × {1:N0} pixels. The largest picture that can be imported is {2}; larger ones are scaled down to {3} automatically. Resize it and try again.", width, height, PixelLimitText(MaxImportSourcePixels), PixelLimitText(maxPixels)));
        var image = DecodeChecked(bytes, format, width, height);
        // For example, an 8192 × 8192 source with maxPixels 16,777,216 gives sqrt(0.25) = 0.5,
        // which resizes it to 4096 × 4096. Math.Max keeps each axis at least 1.
        double scale = Math.Min(1.0, Math.Min(
            Math.Sqrt(maxPixels / ((double)width * height)),
            (double)maxAxis / Math.Max(width, height)));
        if (scale < 1.0)
            image.Resize(Math.Max(1, (int)Math.Floor(width * scale)), Math.Max(1, (int)Math.Floor(height * scale)), Image.Interpolation.Lanczos);
        return image;
    }

    private static string PixelLimitText(long pixels)
    {
        // A square limit is shown as a side length, for example "4,096 × 4,096"; any other limit
        // is shown as a pixel count.
        long side = (long)Math.Sqrt(pixels);
        return side * side == pixels ? Loc.F("{0:N0} × {0:N0}", side) : Loc.F("{0:N0} pixel", pixels);
    }

    private static (string Format, int Width, int Height) ReadHeader(byte[] bytes, bool allowJpeg)
    {
        // The 64 MB cap is checked before the header is parsed.
        if (bytes.Length > 64 * 1024 * 1024)
            throw new InvalidDataException(Loc.F("This file is larger than {0} MB. Save it at a smaller size and try again.", 64));
        if (!ImageFileHeader.TryRead(bytes, out string format, out int width, out int height)
            || (format == "jpeg" && !allowJpeg))
            throw new InvalidDataException(allowJpeg
                ? Loc.T("Choose a valid PNG, still WebP or JPEG image. Animated WebP is not supported.")
                : Loc.T("Choose a valid PNG or still WebP image. Animated WebP is not supported."));
        return (format, width, height);
    }

    private static Image DecodeChecked(byte[] bytes, string format, int width, int height)
    {
        var image = new Image();
        try
        {
            Error error = format switch {
                "png" => image.LoadPngFromBuffer(bytes),
                "webp" => image.LoadWebpFromBuffer(bytes),
                "jpeg" => image.LoadJpgFromBuffer(bytes),
                _ => Error.Failed };
            // The decoded size must match the header, so the size limits checked earlier hold for
            // the actual image.
            if (error != Error.Ok || image.GetWidth() != width || image.GetHeight() != height)
                throw new InvalidDataException("The selected image could not be decoded.");
            return image;
        }
        catch { image.Dispose(); throw; }
    }

    /// <summary>Decodes the source and hands back PNG bytes ready to store or re-upload, at no
    /// more than 16384 pixels on either axis.</summary>
    public static byte[] ToPng(byte[] bytes)
    {
        // JPEG is refused here, and the output is also capped at 16,777,216 pixels.
        Image image = DecodeFitted(bytes, out _, out _);
        try
        {
            byte[] png = image.SavePngToBuffer();
            // An empty buffer is treated as a failed save.
            if (png.Length == 0 || png.Length > 64 * 1024 * 1024)
                throw new InvalidDataException("The converted image is too large to store.");
            return png;
        }
        finally { image?.Dispose(); }
    }
}
