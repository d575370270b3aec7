/*
 * Runs a headless self-check of part alpha handling and reports through printed marker lines and
 * the exit code. `_Ready` calls `Check` and quits with 0 on success, 2 when `Check` returns false,
 * and 1 when any step throws. `Check` runs the raster, decode-batch and appearance-style checks
 * first. It then loads two compressed engine textures and confirms that alpha regions are found,
 * cached by reference and leave the texture unchanged. Finally it serialises each catalog part's
 * mask and prints a SHA-256 digest with the call time, so separate runs can be compared by their
 * output. `CheckDecodeBatch` reaches private members of `PartAlphaSilhouettes` through reflection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Godot;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Mods;

namespace GarleZa.Dev;

/// <summary>
/// Headless verification of the real texture and runtime mask path.
/// </summary>
public partial class PartAlphaSmoke : Node
{
    /// <summary>
    /// True when the user arguments, the ones Godot passes after the "--" separator, contain the
    /// exact flag.
    /// </summary>
    public static bool Requested =>
        Array.IndexOf(OS.GetCmdlineUserArgs(), "--part-alpha-smoke") >= 0;

    public override void _Ready()
    {
        // Stays 0 unless an exception is caught; a false result from `Check` quits with 2 on its
        // own path.
        int exit = 0;
        try
        {
            // The return skips the PASS line and the second `Quit` call, so the exit code stays 2.
            if (!Check()) { GetTree().Quit(2); return; }
            GD.Print("PART_ALPHA_SMOKE_PASS true");
        }
        catch (Exception e) { GD.PrintErr(e); GD.Print("PART_ALPHA_SMOKE_PASS false"); exit = 1; }
        GetTree().Quit(exit);
    }

    public bool Check()
    {
        // Fails before any check runs unless the display server is headless and `RF_DATA_ROOT` is
        // set to a non-empty value.
        if (DisplayServer.GetName() != "headless" ||
            string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT")))
            return false;
        CheckRaster();
        CheckDecodeBatch();
        CheckAppearanceStyleMask();
        foreach (string path in new[] { "EngineMain", "EngineNozzle" })
        {
            using var import = new ConfigFile();
            if (import.Load("res://assets/parts/images/" + path + ".png.import") != Error.Ok)
                throw new InvalidOperationException("Missing texture import");
            // Reads `path.astc` from the import file's remap section, which is the path of the
            // ASTC-compressed imported resource.
            string imported = import.GetValue("remap", "path.astc").AsString();
            var texture = new CompressedTexture2D();
            try
            {
                if (texture.Load(imported) != Error.Ok)
                    throw new InvalidOperationException(imported);
                int sourceWidth;
                int sourceHeight;
                // The size is recorded before analysis so the second read can prove analysis left
                // the texture as it was.
                using (Image source = texture.GetImage())
                {
                    if (!source.IsCompressed() || !source.HasMipmaps())
                        throw new InvalidOperationException("The fixture must exercise compressed mipmaps");
                    sourceWidth = source.GetWidth();
                    sourceHeight = source.GetHeight();
                }
                var regions = PartAlphaSilhouettes.RegionsForTexture(texture);
                if (regions.Length == 0)
                    throw new InvalidOperationException($"No alpha regions: {path}");
                // A second lookup must return the very same array instance; an equal copy still
                // fails.
                if (!ReferenceEquals(regions, PartAlphaSilhouettes.RegionsForTexture(texture)))
                    throw new InvalidOperationException("Alpha regions were not cached");
                // After analysis the texture must still be compressed, mipmapped and the same
                // size.
                using (Image source = texture.GetImage())
                {
                    if (!source.IsCompressed() || !source.HasMipmaps()
                        || source.GetWidth() != sourceWidth || source.GetHeight() != sourceHeight)
                        throw new InvalidOperationException("Analysis changed the rendered texture");
                }
                GD.Print("PART_ALPHA_PASS ", path, " regions=", regions.Length);
            }
            finally { texture.Dispose(); }
        }
        foreach (PartDef part in PartCatalog.All)
        {
            // The timestamp brackets only the `TryGetMask` call, so serialising and hashing are
            // not counted in the printed ms.
            long decodeStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            PartAlphaMask? unwarmed = PartAlphaSilhouettes.Instance.TryGetMask(part.Id);
            double freshDecodeMs = System.Diagnostics.Stopwatch.GetElapsedTime(decodeStarted).TotalMilliseconds;
            // When no mask is returned the stream stays empty, and the printed digest is that of
            // zero bytes.
            using var stream = new MemoryStream();
            // With `leaveOpen` set, disposing the writer flushes it but keeps the stream alive for
            // `ToArray` below.
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                if (unwarmed is not null)
                {
                    // The order is regions, holes, `KeepLeft` flags, then `HoleKeepLeft` flags;
                    // any reordering changes every digest.
                    WritePolygons(writer, unwarmed.Regions);
                    WritePolygons(writer, unwarmed.Holes);
                    foreach (bool keep in unwarmed.KeepLeft) writer.Write(keep);
                    foreach (bool keep in unwarmed.HoleKeepLeft) writer.Write(keep);
                }
            }
            // The hex digest is uppercase, and the time uses invariant culture with three
            // decimals, so 1.5 ms prints as "1.500".
            GD.Print("PART_ALPHA_MASK ", part.Id, " sha256=",
                Convert.ToHexString(SHA256.HashData(stream.ToArray())),
                " ms=", freshDecodeMs.ToString("F3", CultureInfo.InvariantCulture));
        }
        return true;
    }

    /// <summary>
    /// The bit raster round-trips through its bitmap, its inverse flips every bit through a
    /// resize, and the alpha reader agrees across the byte paths and the GetPixel fallback.
    /// </summary>
    static void CheckRaster()
    {
        const int size = 8;
        var raster = new PartAlphaRaster(size, size);
        // A diagonal band: a pixel is opaque when x and y are within one of each other.
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                raster.SetBit(x, y, Math.Abs(x - y) <= 1);
        Bitmap bits = raster.ToBitmap();
        // The inverse is twice the size in each direction, so source pixel (x,y) is checked at
        // (2x,2y) and (2x+1,2y+1).
        Bitmap inverse = PartAlphaRaster.Inverse(bits, size * 2, size * 2);
        // The same alpha pattern is written in Rgba8 and in Rgbaf, so the two `Source` readers see
        // different pixel formats.
        using var rgba = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        using var rgbaF = Image.CreateEmpty(size, size, false, Image.Format.Rgbaf);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // For example, (3,2) gives |1| ≤ 1 and is opaque, while (4,2) gives 2 and is
                // clear.
                bool band = Math.Abs(x - y) <= 1;
                if (bits.GetBit(x, y) != band)
                    throw new InvalidOperationException($"Raster bit ({x},{y}) lost in the bitmap");
                if (inverse.GetBit(x * 2, y * 2) == band || inverse.GetBit(x * 2 + 1, y * 2 + 1) == band)
                    throw new InvalidOperationException($"Inverse did not flip ({x},{y})");
                // Alpha is exactly 1 or 0, well clear of the 0.5 threshold used below.
                var colour = new Color(1f, 1f, 1f, band ? 1f : 0f);
                rgba.SetPixel(x, y, colour);
                rgbaF.SetPixel(x, y, colour);
            }
        var fromBytes = new PartAlphaRaster.Source(rgba);
        var fromPixels = new PartAlphaRaster.Source(rgbaF);
        // Both readers must agree with each other and with the band formula at every pixel.
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (fromBytes.IsOpaque(x, y, 0.5f) != fromPixels.IsOpaque(x, y, 0.5f)
                    || fromBytes.IsOpaque(x, y, 0.5f) != (Math.Abs(x - y) <= 1))
                    throw new InvalidOperationException($"Alpha readers disagree at ({x},{y})");
        GD.Print("PART_ALPHA_RASTER_PASS size=", size);
    }

    /// <summary>
    /// Appearance is additive only after the body silhouette is known: the same
    /// artwork, once masked, also keeps every alpha pixel inside that host asset.
    /// </summary>
    static void CheckAppearanceStyleMask()
    {
        PartAppearanceStyleDef? style =
            PartAppearanceStyleCatalog.TryById("wide_corrugation");
        if (style is null)
            throw new InvalidOperationException("Missing wide_corrugation style");
        Texture2D? stylePixels = PartAppearanceStyleSpriteCache.TextureFor(style.Id);
        PartDef host = PartCatalog.AtSize("fairing_nosecone", 4, 4.8);
        string key = PartArtKey.For(host);
        Texture2D? art = PartSpriteCache.TextureFor(key);
        if (stylePixels is null || art is null)
            throw new InvalidOperationException("Missing style or nose cone art");
        using (Image? artSource = art.GetImage())
        {
            // The default appearance path can see mipmapped cached import art.
            if (artSource is null || !artSource.HasMipmaps())
                throw new InvalidOperationException("The fixture must exercise mipmapped part art");
        }
        // The unit rectangle is passed twice, selecting the whole style texture and the whole part
        // art.
        var full = new Rect2(0f, 0f, 1f, 1f);
        Texture2D? masked = AppearanceStyleMaskCache.MaskedStyle(
            style, stylePixels, art, full, full);
        if (masked is null)
            throw new InvalidOperationException("Mipmapped part art produced no appearance-style mask");
        using Image maskedImage = masked.GetImage()
            ?? throw new InvalidOperationException("Mask unreadable");
        using Image artImage = ReadLevelZero(art) ?? throw new InvalidOperationException("Art unreadable");
        if (maskedImage.GetWidth() != artImage.GetWidth() || maskedImage.GetHeight() != artImage.GetHeight())
            throw new InvalidOperationException("Mask resolution differs from art");
        int clear = 0;
        int leaked = 0;
        for (int row = 0; row < artImage.GetHeight(); row++)
        {
            for (int column = 0; column < artImage.GetWidth(); column++)
            {
                // Art alpha below 0.03 counts as clear; there, mask alpha above 0.03 counts as a
                // leak, so exactly 0.03 passes both tests.
                if (artImage.GetPixel(column, row).A >= 0.03f)
                    continue;
                clear++;
                if (maskedImage.GetPixel(column, row).A > 0.03f)
                    leaked++;
            }
        }
        // Fully opaque art would leave nothing outside the silhouette to test, so the check would
        // prove nothing.
        if (clear == 0)
            throw new InvalidOperationException("The fixture must exercise shaped art with transparent pixels");
        if (leaked > 0)
            throw new InvalidOperationException(
                $"Style leaked outside the silhouette: {leaked} of {clear} pixels");
        GD.Print("APPEARANCE_STYLE_MASK_PASS clear=", clear);
    }

    /// <summary>
    /// Returns a caller-owned Rgba8 copy of the texture's top mip level, or null when there is no
    /// image or it cannot be decompressed.
    /// </summary>
    static Image? ReadLevelZero(Texture2D texture)
    {
        using Image source = texture.GetImage()!;
        if (source is null) return null;
        // Work happens on a duplicate, so clearing mipmaps and decompressing leave `source`
        // untouched before it is disposed.
        var image = (Image)source.Duplicate(false);
        image.ClearMipmaps();
        if (image.IsCompressed() && image.Decompress() != Error.Ok) return null;
        // A format that still reports compressed after `Decompress` is treated as unreadable.
        if (image.IsCompressed()) return null;
        if (image.GetFormat() != Image.Format.Rgba8)
            image.Convert(Image.Format.Rgba8);
        return image;
    }

    /// <summary>
    /// Within nested batches each consumer gets its own decoded copy: one
    /// consumer's pixels cannot change a sibling's, while the batch still
    /// frees every retained source afterwards.
    /// </summary>
    static void CheckDecodeBatch()
    {
        // A 16×16 opaque white image, so every decoded copy starts with alpha 1 at (0,0).
        using var source = Image.CreateEmpty(16, 16, false, Image.Format.Rgba8);
        source.Fill(Colors.White);
        using var texture = ImageTexture.CreateFromImage(source);
        // Looks up the private static `ImageFor` method and calls it with this texture through
        // `asDecoded`.
        var read = typeof(PartAlphaSilhouettes).GetMethod(
            "ImageFor", BindingFlags.NonPublic | BindingFlags.Static)!;

        Image asDecoded() => (Image)read.Invoke(null, new object[] { texture })!;

        using (var outer = PartAlphaSilhouettes.BeginDecodeBatch())
        using (Image o = asDecoded())
        {
            using (var inner = PartAlphaSilhouettes.BeginDecodeBatch())
            using (Image i = asDecoded())
            {
                // Clearing a pixel in the outer consumer's copy must leave the inner consumer's
                // copy at alpha 1.
                o.SetPixel(0, 0, Colors.Transparent);
                if (i.GetPixel(0, 0).A != 1f)
                    throw new InvalidOperationException("Decoded image consumers shared mutable pixels");
            }
            using Image later = asDecoded();
            // After the inner batch ends the outer batch is still open, so a fresh decode must
            // still yield the untouched white source.
            if (later.GetPixel(0, 0).A != 1f)
                throw new InvalidOperationException("Nested batch lost its source");
        }
        // Once the outer batch is disposed, the private `DecodedImages` dictionary must hold no
        // entries.
        var retained = (System.Collections.IDictionary)typeof(PartAlphaSilhouettes)
            .GetField("DecodedImages", BindingFlags.NonPublic | BindingFlags.Static)!
            .GetValue(null)!;
        if (retained.Count != 0)
            throw new InvalidOperationException("Decoded sources survived their batch");
        GD.Print("PART_ALPHA_DECODE_BATCH_PASS");
    }

    /// <summary>
    /// Writes the polygon count, then for each polygon its point count followed by each point's X
    /// and Y.
    /// </summary>
    static void WritePolygons(BinaryWriter writer, Vector2[][] polygons)
    {
        writer.Write(polygons.Length);
        foreach (var polygon in polygons)
        {
            writer.Write(polygon.Length);
            foreach (var point in polygon)
            {
                writer.Write(point.X);
                writer.Write(point.Y);
            }
        }
    }
}
