using Godot;
using System.Collections.Generic;
using GarleZa.Mods;

namespace GarleZa.UI;

/// <summary>
/// Locates and prepares the picture a mod page shows. It uses the bundled
/// <c>bodies/&lt;id&gt;/picture.png</c> first, then a <c>sprite.png</c>, then
/// any other image. The picture is scaled to fit and centred over a backdrop.
/// </summary>
internal static class CommunityModPicture
{
    private static readonly Color Backdrop = Color.FromHtml("#0B1219");
    private static readonly Color PlaceholderInk = Color.FromHtml("#1C2833");
    private const int MaxBytes = 256_000;

    private static readonly int[] Sizes = { 512, 384, 256, 192 };

    public static byte[] FromBundle(ModBundle bundle)
    {
        foreach (string candidate in Candidates(bundle))
            if (bundle.Files.TryGetValue(candidate, out byte[] bytes))
                if (FromImageBytes(bytes) is { } made)
                    return made;
        return null;
    }

    private static IEnumerable<string> Candidates(ModBundle bundle)
    {
        var pictures = new List<string>();
        var sprites = new List<string>();
        var images = new List<string>();
        foreach (string path in bundle.Files.Keys)
        {
            if (!path.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase)
                && !path.EndsWith(".webp", System.StringComparison.OrdinalIgnoreCase))
                continue;

            // These matches are case-sensitive, so "Picture.PNG" lands among the other images.
            if (path.StartsWith("bodies/", System.StringComparison.Ordinal)
                && path.EndsWith("/picture.png", System.StringComparison.Ordinal))
                pictures.Add(path);
            else if (path.EndsWith("/sprite.png", System.StringComparison.Ordinal))
                sprites.Add(path);
            else
                images.Add(path);
        }
        // Ordinal sorting makes the choice independent of dictionary order.
        pictures.Sort(System.StringComparer.Ordinal);
        sprites.Sort(System.StringComparer.Ordinal);
        images.Sort(System.StringComparer.Ordinal);
        foreach (string p in pictures) yield return p;
        foreach (string s in sprites) yield return s;
        foreach (string i in images) yield return i;
    }

    /// <summary>Composes a poster from any bytes Godot can read as a picture.</summary>
    public static byte[] FromImageBytes(byte[] bytes)
    {
        var source = new Image();
        // Decoding tries PNG, then WebP, then JPEG, whatever the file name says.
        if (source.LoadPngFromBuffer(bytes) != Error.Ok
            && source.LoadWebpFromBuffer(bytes) != Error.Ok
            && source.LoadJpgFromBuffer(bytes) != Error.Ok)
            return null;
        if (source.GetWidth() < 8 || source.GetHeight() < 8) return null;

        source.Convert(Image.Format.Rgba8);
        // Sizes go largest first. The first PNG within MaxBytes wins, and null comes back if even
        // 192 is too big.
        foreach (int size in Sizes)
        {
            byte[] bytesOut = Compose(source, size);
            if (bytesOut.Length <= MaxBytes) return bytesOut;
        }
        return null;
    }

    /// <summary>
    /// The poster for a mod with no art: the backdrop with a mirrored 5×5 pattern of ink tiles
    /// drawn from the mod's name, so each mod's placeholder differs and stays the same.
    /// </summary>
    public static byte[] Placeholder(string name)
    {
        int size = Sizes[0];
        var poster = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        poster.Fill(Backdrop);
        // FNV-1a over the name's characters: stable across runs, unlike string.GetHashCode.
        uint hash = 2166136261;
        foreach (char c in name ?? "") { hash ^= c; hash *= 16777619; }
        int cell = size / 8, origin = (size - 5 * cell) / 2;
        for (int y = 0; y < 5; y++)
            for (int x = 0; x < 3; x++)
                if (((hash >> (y * 3 + x)) & 1) != 0)
                {
                    poster.FillRect(new Rect2I(origin + x * cell, origin + y * cell, cell, cell), PlaceholderInk);
                    poster.FillRect(new Rect2I(origin + (4 - x) * cell, origin + y * cell, cell, cell), PlaceholderInk);
                }
        return poster.SavePngToBuffer();
    }

    private static byte[] Compose(Image source, int size)
    {
        var poster = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        poster.Fill(Backdrop);

        // The picture may fill at most 7/8 of the side. For size 512 that is 448, leaving at least
        // a 32 px margin, and the smaller ratio keeps the aspect. A 100×50 image gets fit 4.48 and
        // becomes 448×224.
        int reach = size * 7 / 8;
        double fit = System.Math.Min((double)reach / source.GetWidth(),
                                     (double)reach / source.GetHeight());
        int width = System.Math.Max(1, (int)System.Math.Round(source.GetWidth() * fit));
        int height = System.Math.Max(1, (int)System.Math.Round(source.GetHeight() * fit));

        // Resize on a copy, so every size attempt starts from the unscaled source.
        var scaled = (Image)source.Duplicate();
        // At 2× enlargement or more, nearest sampling keeps pixel art sharp; smaller scales use
        // Lanczos.
        scaled.Resize(width, height, fit >= 2 ? Image.Interpolation.Nearest : Image.Interpolation.Lanczos);

        poster.BlendRect(scaled, new Rect2I(0, 0, width, height),
            new Vector2I((size - width) / 2, (size - height) / 2));
        return poster.SavePngToBuffer();
    }
}
