using System.Security.Cryptography;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;

namespace GarleZa.Mods;

/// <summary>
/// A body that shows a picture but spells no <c>water.map</c> gets one baked from the picture.
/// <para>Every step lives here, so each caller takes the same fork.</para></summary>
public static class DerivedWaterMap {
    /// <summary>Turns picture bytes into what <see cref="WaterMapBaker"/> reads, or null when they do not decode.
    /// A host that never bakes never needs to set it.</summary>
    public static Func<byte[], DecodedPicture?>? PngDecoder { get; set; }

    /// <summary>The cheap part, worth doing on every keystroke: does this body want a water map baked for its
    /// picture? Reads two merges, takes no decoder.</summary>
    public static bool ShouldDerive(JsonObject patch, JsonObject merged)
    {
        if (patch["appearance"] is not JsonObject appearance
            || appearance["picture"] is not JsonObject picture
            || picture["texture"] is not JsonValue textureValue
            || !textureValue.TryGetValue(out string? texture) || string.IsNullOrWhiteSpace(texture)
            || texture.StartsWith("res://", StringComparison.Ordinal))
            return false;   // no picture, or a builtin the game's own reader already derives from - nothing to bake

        // The mod's own water wins, chosen or sidecar.
        if (patch["water"] is JsonObject own && (own.ContainsKey("map") || own.ContainsKey("mapFile")))
            return false;
        // Only an inherited map or sidecar gives way to a baked one.
        if (merged["water"] is not JsonObject inherited)
            return false;
        // Any inherited inline map object counts; an inherited sidecar counts only when mapFile is
        // a non-blank string.
        if (inherited["map"] is JsonObject)
            return true;
        return inherited["mapFile"] is JsonValue fileValue
               && fileValue.TryGetValue(out string? file) && !string.IsNullOrWhiteSpace(file);
    }

    /// <summary>Bakes, then stores the result under <c>water.map</c> and takes <c>mapFile</c> off it. Fails when the
    /// picture is missing, does not bake, or the body has no water object.</summary>
    public static bool Apply(JsonObject merged, byte[]? pngBytes, out string? failure)
    {
        failure = null;
        if (pngBytes is null)
        {
            failure = "picture file missing";
            return false;
        }
        if (Bake(pngBytes, out failure) is not { } baked || merged["water"] is not JsonObject water)
            return false;

        water["map"] = baked.DeepClone();   // a JsonNode can sit under only one parent - never share it
        // The baked map replaces the inherited sidecar, so after this only water.map names the
        // map.
        water.Remove("mapFile");
        return true;
    }

    /// <summary>The bake itself: checks the picture, decodes it and runs it through <see cref="WaterMapBaker"/>,
    /// cached by the hash of the bytes.</summary>
    public static JsonObject? Bake(byte[] pngBytes, out string? failure)
    {
        failure = null;
        // Checked before hashing: without a decoder nothing is cached, so setting one later still
        // bakes every picture.
        if (PngDecoder is not { } decode)
        {
            failure = "no picture decoder";
            return null;
        }

        // Keyed by content, not path: identical bytes under two file names share one entry.
        string key = Convert.ToHexString(SHA256.HashData(pngBytes));
        lock (CacheLock)
        {
            if (Cache.TryGetValue(key, out JsonObject? cached))
            {
                // A cached failure reports this generic text, not the reason given on the first
                // attempt.
                if (cached is null) failure = "picture has no usable water";
                // The cached object itself is returned to every caller, so callers must not attach
                // or change it; Apply clones it for that reason.
                return cached;
            }
        }

        JsonObject? baked = null;
        // A 4096x4096 raster is 64 MiB, so the outcome is cached by the bytes' hash. A failure is cached too,
        // so one bad file warns once rather than once per keystroke.
        try
        {
            // The same limits WaterMapBaker applies, checked before paying for the decode (PNG item 1).
            if (!ModAssetPathPolicy.PngBytesWithinLimits(pngBytes)
                || !ModAssetPathPolicy.TryReadPngDimensions(pngBytes, out int width, out int height)
                || width != height || width is < 2 or > 4096)
                failure = "water maps need a square picture between 2 and 4096 pixels";
            else if (decode(pngBytes) is not (int decodedWidth, int decodedHeight, var rgba))
                failure = "picture failed to decode";
            else
                baked = BodyDefCodec.WaterMapToJson(
                    WaterMapBaker.FromPicture(decodedWidth, decodedHeight, rgba, 32d).ToDef());
        }
        catch (ArgumentException thrown)
        {
            failure = thrown.Message;
        }
        catch (InvalidDataException thrown)      // the same answer from a decoder that signals rather than returning null
        {
            failure = thrown.Message;
        }
        // The lock is not held during the bake, so two callers with the same new bytes may both
        // bake; the later store wins.
        lock (CacheLock) Cache[key] = baked;     // null-valued for a failure: the key is tried, the bytes are not
        return baked;
    }

    private static readonly object CacheLock = new();
    private static readonly Dictionary<string, JsonObject?> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Also forgets cached failures, so a file that failed before is baked again.
    /// </summary>
    internal static void ClearCache() { lock (CacheLock) Cache.Clear(); }

    /// <summary>The decoder's answer - width, height and the tight RGBA bytes.</summary>
    public readonly record struct DecodedPicture(int Width, int Height, byte[] Rgba);
}
