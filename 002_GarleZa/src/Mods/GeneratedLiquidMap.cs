using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;

namespace GarleZa.Mods;

/// <summary>
/// Bakes the liquid height map of a planet whose liquid is painted by its generated art: the painter's own
/// <see cref="WaterMap2D"/>, turned into a <see cref="WaterMapDef"/> and carried either as a sidecar file or inline.
/// </summary>
/// <remarks>
/// Baked maps are cached by content key and size, so repeated bakes of an unchanged body reuse the earlier result.
/// </remarks>
public static class GeneratedLiquidMap
{
    /// <summary>The sidecar file name inside a body's folder.</summary>
    public const string SidecarFile = "liquid.json";

    /// <summary>The saved map size.</summary>
    public const int SavedSize = 1024;

    /// <summary>The map size the preview carries inline.</summary>
    public const int PreviewSize = 256;

    private static readonly object CacheLock = new();
    private static readonly Dictionary<(ulong Seed, int Size), WaterMapDef?> Cache = new();

    /// <summary>The sidecar path the import and folder reader agree on: the body's folder plus <see cref="SidecarFile"/>.</summary>
    public static string SidecarPath(string bodyId) => ModLayout.Bodies.ItemPath(bodyId, SidecarFile);

    /// <summary>
    /// True when the body carries a compact <c>mapFile</c> reference the author wrote (a hand-backed liquid grid). A carried
    /// <c>map</c> means the save record IS the map; either way the import bakes nothing of its own.
    /// </summary>
    public static bool HasOwnMap(JsonObject water, string generatedSidecarPath)
    {
        if (water is null) return false;
        if (water["map"] is JsonObject) return true;
        // A mapFile that points at this body's own generated sidecar is the import's earlier
        // output, not an authored map, so the body still re-bakes.
        return water["mapFile"] is JsonValue value
            && value.TryGetValue<string>(out string? reference)
            && !string.IsNullOrWhiteSpace(reference)
            && reference != generatedSidecarPath;
    }

    /// <summary>
    /// True when the body has a water block, its generated art paints the liquid, and it carries no map of its own.
    /// </summary>
    public static bool Applies(JsonObject body, string bodyId)
    {
        JsonObject? water = body["water"] as JsonObject;
        if (water is null || Art(body) is not var (art, _) || !PlanetArtBaker.PaintsLiquid(art)) return false;
        return !HasOwnMap(water, SidecarPath(bodyId));
    }

    /// <summary>
    /// Bakes the sidecar for the project file: the painter's map at <see cref="SavedSize"/>, the body's water block pointed at
    /// <see cref="SidecarPath"/> (no inline copy) with width defaults filled from the body, and the sidecar's bytes returned.
    /// Null for a planet that does not apply, or an unbakeable art source.
    /// </summary>
    public static byte[]? BakeForSave(JsonObject body, string bodyId, float[]? bodyFromView = null)
    {
        if (!Applies(body, bodyId)) return null;
        WaterMapDef? map = Map(body, SavedSize, bodyFromView);
        if (map is null) return null;

        // Applies has already checked that water is an object, so this cast holds.
        JsonObject water = (JsonObject)body["water"]!;
        // Dropping any inline map before pointing at the sidecar leaves the water block carrying
        // only one of the two.
        water.Remove("map");
        water["mapFile"] = SidecarPath(bodyId);
        FillWidths(body, water);

        JsonObject file = BodyDefCodec.WaterMapToJson(map);
        return Encoding.UTF8.GetBytes(file.ToJsonString() + "\n");
    }

    /// <summary>
    /// Bakes the compact map INLINE at <see cref="PreviewSize"/> onto the given body, so a preview that reads no sidecar file
    /// still finds the map in the document.
    /// </summary>
    public static bool ApplyPreview(JsonObject body, string bodyId)
    {
        if (!Applies(body, bodyId)) return false;
        WaterMapDef? map = Map(body, PreviewSize);
        if (map is null) return false;

        JsonObject water = (JsonObject)body["water"]!;
        // The mirror of the save path: the sidecar reference goes so the inline map is the only
        // source.
        water.Remove("mapFile");
        water["map"] = BodyDefCodec.WaterMapToJson(map);
        FillWidths(body, water);
        return true;
    }

    /// <summary>
    /// The two physical widths the coast and the seam darkening keep, defaulted from the body's own radius when absent or not
    /// positive.
    /// </summary>
    private static void FillWidths(JsonObject body, JsonObject water)
    {
        // Without a positive body radius no defaults can be derived, and the widths are left as
        // they are.
        if (body["radius"] is not JsonValue radiusValue
            || !radiusValue.TryGetValue<double>(out double radius) || radius <= 0) return;
        if (water["coastWidthMetres"] is not JsonValue coast
            || !coast.TryGetValue<double>(out double value) || value <= 0)
            water["coastWidthMetres"] = GarleZa.Core.Bodies.PlanetArtBaker.LiquidCoastWidthFor(radius);
        if (water["deepWidthMetres"] is not JsonValue deep
            || !deep.TryGetValue<double>(out double deepValue) || deepValue <= 0)
            water["deepWidthMetres"] = GarleZa.Core.Bodies.PlanetArtBaker.LiquidDeepWidthFor(radius);
    }

    /// <summary>
    /// The body's generated art and surface appearance, parsed by the codec's own body reader; null when either is absent or
    /// unreadable.
    /// </summary>
    private static (BodyGeneratedArt Art, BodyAppearance Appearance)? Art(JsonObject body)
    {
        if (body["appearance"] is not JsonObject appearance
            || appearance["generatedArt"] is not JsonObject) return null;
        try
        {
            // The id, name, radius and gravity are placeholders that let the codec's body reader
            // accept the block; only the appearance and atmosphere are read back. The clones are
            // needed because a JSON node cannot belong to two parents.
            var holder = new JsonObject
            {
                ["id"] = "liquid",
                ["name"] = "liquid",
                ["radius"] = 1,
                ["surfaceGravity"] = 1,
                ["appearance"] = appearance.DeepClone()
            };
            if (body["atmosphere"] is JsonObject atmosphere)
                holder["atmosphere"] = atmosphere.DeepClone();
            BodyDef def = BodyDefCodec.FromJson(holder, "");
            return def.Appearance?.GeneratedArt is { } art ? (art, def.Appearance) : null;
        }
        catch (Exception ex) when (ex is ModCodecException or ArgumentException or InvalidOperationException or FormatException or System.Text.Json.JsonException)
        {
            // A body whose appearance block will not parse as the codec's BodyAppearance record is "no bake", never a crash.
            return null;
        }
    }

    private static WaterMapDef? Map(JsonObject body, int size, float[]? bodyFromView = null)
    {
        if (Art(body) is not var (art, appearance)) return null;
        (ulong seed, int fieldSize) key = (bodyFromView is null
            ? GarleZa.Core.Bodies.PlanetArtBaker.ContentKey(art, appearance)
            : GarleZa.Core.Bodies.PlanetArtBaker.OrientedContentKey(art, appearance, size, bodyFromView), size);
        lock (CacheLock)
            if (Cache.TryGetValue(key, out WaterMapDef? cached)) return cached;

        WaterMap2D? baked = bodyFromView is null
            ? GarleZa.Core.Bodies.PlanetArtBaker.LiquidMap(art, appearance, size)
            : GarleZa.Core.Bodies.PlanetArtBaker.LiquidMapOriented(art, appearance, size, bodyFromView);
        WaterMapDef? map = baked?.ToDef();
        lock (CacheLock)
        {
            // The cache stays small: once it holds more than 16 entries it is emptied whole before
            // the new entry goes in, so it never keeps more than 17.
            if (Cache.Count > 16) Cache.Clear();
            Cache[key] = map;
        }
        return map;
    }
}
