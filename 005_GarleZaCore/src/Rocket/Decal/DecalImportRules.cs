using System;
using System.Linq;
using System.Text;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Decal;

/// <summary>The imported-image contract shared by Tune, Montage, blueprint validation, baking, and hangar packaging.</summary>
public static class DecalImportRules
{
    /// <summary>The imported bitmap variant's asset id. It is the one mutable image asset; catalog square and star textures remain fixed authored artwork.</summary>
    public const string ImportedAssetId = "custom_image";

    /// <summary>The one stored upload-byte ceiling.</summary>
    public const int MaxPngBytes = 184320;

    /// <summary>The selectable long-edge ladder.</summary>
    private static readonly int[] EdgeLadder = [1024, 768, 512, 384, 256, 192, 128];

    /// <summary>Longest normalized edge accepted by validation.</summary>
    public const int MaxEdgePixels = 1024;
    public const int MinEdgePixels = 8;
    public const int MinWidthCells = 1;
    public const int MaxWidthCells = 40;
    public const int DefaultWidthCells = 8;
    public const int MaxCellsLongSide = 64;
    public const int MaxNameLength = 60;
    public static readonly string HangarMessage = Loc.Mark("This rocket uses imported pictures, and rockets with them can't be uploaded to the Hangar. Remove those decals to upload it.");

    /// <summary>True for the one imported image asset, regardless of which editor created the decal.</summary>
    public static bool IsImported(string assetId) => string.Equals(assetId, ImportedAssetId, StringComparison.Ordinal);

    /// <summary>True when anything in a design uses imported bitmap content.</summary>
    public static bool ContainsImportedImage(GridBlueprint blueprint)
    {
        // Top-level decals are checked first, then decals on parts; the first imported one ends
        // the search.
        for (var i = 0; i < blueprint.Decals.Count; i++)
            if (IsImported(blueprint.Decals[i].AssetId))
                return true;
        for (var i = 0; i < blueprint.Parts.Count; i++)
        {
            var decals = blueprint.Parts[i].Decals;
            for (var j = 0; j < decals.Count; j++)
                if (IsImported(decals[j].AssetId))
                    return true;
        }
        return false;
    }

    /// <summary>The next ladder value strictly below <paramref name="currentLongEdge"/>, or null at the floor.</summary>
    public static int? NextSmallerEdge(int currentLongEdge)
    {
        // The ladder runs from largest to smallest, so the first value below wins: 500 gives 384,
        // 1024 gives 768, 128 or less gives null, anything above 1024 gives 1024.
        foreach (var edge in EdgeLadder)
            if (edge < currentLongEdge)
                return edge;
        return null;
    }

    /// <summary>The normalized size of an aspect-correct profile whose longest edge is at most <paramref name="maxEdge"/>. Small profiles are never upscaled.</summary>
    public static (int Width, int Height) FitInside(int width, int height, int maxEdge)
    {
        // Either side below 1 throws.
        if (width < 1 || height < 1)
            throw new ArgumentOutOfRangeException(nameof(width));
        var longEdge = Math.Max(width, height);
        if (longEdge <= maxEdge)
            return (width, height);
        // 2048 x 1024 at maxEdge 1024 scales by 0.5 to 1024 x 512. Max(1, ...) keeps a thin side
        // at least 1 px: 4000 x 1 would round to 0 and becomes 1.
        var scale = (double)maxEdge / longEdge;
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }

    /// <summary>Derived paint-cell footprint. Width is user-facing; height follows image aspect and the absolute 64-cell long-side cap.</summary>
    public static (int WidthCells, int HeightCells) Cells(int widthCells, int pixelWidth, int pixelHeight)
    {
        if (pixelWidth < 1 || pixelHeight < 1)
            throw new ArgumentOutOfRangeException(nameof(pixelWidth));
        // Requested width is clamped to 1..40 cells before height is derived.
        var width = Math.Clamp(widthCells, MinWidthCells, MaxWidthCells);
        // Height follows pixel aspect: width 8 for a 100 x 400 image gives 32.
        var height = Math.Max(1, (int)Math.Round((double)width * pixelHeight / pixelWidth));
        // A tall image can exceed 64 cells: width 40 at 100 x 400 gives 160, so width becomes
        // round(40 * 64 / 160) = 16 and height 64.
        if (height > MaxCellsLongSide)
        {
            width = Math.Max(MinWidthCells, (int)Math.Round((double)width * MaxCellsLongSide / height));
            height = MaxCellsLongSide;
        }
        return (width, height);
    }

    /// <summary>
    /// 0.2 m per cell, the same scale DecalHostShape uses for warped corners.
    /// </summary>
    public static double Metres(int cells) => cells * 0.2;

    /// <summary>The visible name shown by both editors and stored in the existing decal slug field.</summary>
    public static string CleanName(string? name)
    {
        var clean = new StringBuilder();
        // Walking runes keeps surrogate pairs whole. Control characters are dropped, not replaced.
        foreach (var rune in (name ?? string.Empty).Trim().EnumerateRunes())
        {
            if (Rune.IsControl(rune))
                continue;
            // The limit counts UTF-16 units; a rune that would pass 60 ends the name, not just
            // that rune.
            if (clean.Length + rune.Utf16SequenceLength > MaxNameLength)
                break;
            clean.Append(rune.ToString());
        }
        // Trimmed again because dropped controls or the cut can leave spaces at the ends. An empty
        // result gets the fixed fallback name.
        var text = clean.ToString().Trim();
        return text.Length == 0 ? "Imported image" : text;
    }
}
