using System.Text.Json.Nodes;
using GarleZa.Core;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;

namespace GarleZa.Persistence;

/// <summary>
/// The decal art of one encoded ship: each piece of artwork exactly once, with decals naming it by index.
///
/// The artwork PNGs are the bulk of a decorated ship, and a fleet's ships often wear the same marking.
/// Storing them once cuts the save and the shared build with it. The table belongs to the ship that introduced
/// it, so the one-ship file stays self-contained.
/// </summary>
internal sealed class DecalImageTable
{
    private const string TableKey = "decalImages";
    private const string InlineKey = "png";
    private const string InlinePaintKey = "paint";
    private const string ReferenceKey = "pngRef";

    /// <summary>
    /// Reference lookup hashes by identity, so repeated uses of one instance never hash or compare
    /// the long base64 text.
    /// </summary>
    private readonly Dictionary<string, int> _byReference = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<string, int> _byValue = new(StringComparer.Ordinal);
    private readonly List<string> _values = [];

    /// <summary>
    /// The ship's table, or null when none of its part decals carries its own artwork.
    ///
    /// The table tells pieces of artwork apart by their exact text: artwork spelled differently (an uppercase
    /// hex digit, say) is kept as written, each spelling once.
    /// </summary>
    internal static DecalImageTable? For(GridBlueprint blueprint)
    {
        // Only part decals decide whether a table exists; ship-level decals are checked separately
        // in HasArtwork.
        for (var part = 0; part < blueprint.Parts.Count; part++)
        {
            var decals = blueprint.Parts[part].Decals;
            for (var i = 0; i < decals.Count; i++)
            {
                if (!string.IsNullOrEmpty(decals[i].CustomPngBase64))
                {
                    return new DecalImageTable();
                }
            }
        }
        return null; // A strings-only ship has no table.
    }

    /// <summary>True when any decal on the ship carries its own artwork.</summary>
    internal static bool HasArtwork(GridBlueprint blueprint)
    {
        for (var i = 0; i < blueprint.Decals.Count; i++)
        {
            if (!string.IsNullOrEmpty(blueprint.Decals[i].CustomPngBase64))
            {
                return true;
            }
        }
        return For(blueprint) is not null; // Artwork on a part's decals counts too.
    }

    /// <summary>The number of distinct images.</summary>
    internal int Count => _values.Count;

    /// <summary>The images, in index order.</summary>
    internal IReadOnlyList<string> Values => _values;

    /// <summary>
    /// Writes one decal's picture: a reference into this ship's table, or inline for a decal alone, where
    /// painted strokes go under their own key.
    /// </summary>
    internal static void EncodeImage(JsonObject decal, string? png, DecalImageTable? images)
    {
        if (string.IsNullOrEmpty(png))
        {
            return;
        }
        if (images is null)
        {
            // Painted-stroke recipes go under "paint" and other artwork under "png"; DecodeImage
            // accepts "paint" only when it is a recipe.
            decal[DecalArtRecipes.IsRecipe(png) ? InlinePaintKey : InlineKey] = AotJson.V(png);
            return;
        }
        // In a table, recipes and PNGs share one reference key and one index space.
        decal[ReferenceKey] = AotJson.V(images.Intern(png));
    }

    private int Intern(string png)
    {
        // The same string instance is found by reference first; other text with the same content shares its
        // entry through the content map.
        if (_byReference.TryGetValue(png, out var known))
        {
            return known;
        }
        if (!_byValue.TryGetValue(png, out var index))
        {
            // Index equals position in _values, so Encode writes entries in the order references
            // point to them.
            index = _values.Count;
            _values.Add(png);
            _byValue.Add(png, index);
        }
        // The instance is remembered too, so its next use skips the content comparison.
        _byReference.Add(png, index);
        return index;
    }

    internal JsonArray Encode()
    {
        var array = new JsonArray();
        foreach (var png in _values)
        {
            AotJson.Add(array, png);
        }
        return array;
    }

    /// <summary>Writes the table into a layer when it holds any images.</summary>
    internal static void WriteTo(JsonObject container, DecalImageTable images)
    {
        // An empty table writes no key, and Decode treats a missing key as having no table.
        if (images.Count > 0)
        {
            container[TableKey] = images.Encode();
        }
    }

    /// <summary>Reads a layer's table, or null when it names none; a table is allowed from schema version 18.</summary>
    internal static IReadOnlyList<string>? Decode(JsonObject root, int schemaVersion)
        => Decode(root, schemaVersion >= 18);

    /// <summary>
    /// Reads a layer's table by whether it is allowed at all; a table where none is allowed is an error.
    /// </summary>
    internal static IReadOnlyList<string>? Decode(JsonObject root, bool allowed)
    {
        if (root[TableKey] is not { } node)
        {
            return null;
        }
        // A present key is an error when tables aren't allowed, even if it holds a valid array.
        if (!allowed || node is not JsonArray array)
        {
            throw new BlueprintCodecException("decalImages must be an array of images.");
        }
        // Duplicate entries on read are kept as they are; each index resolves on its own.
        var values = new string[array.Count];
        for (var i = 0; i < values.Length; i++)
        {
            // Empty strings are refused, matching EncodeImage, which never stores empty artwork.
            if (array[i] is not JsonValue value || !value.TryGetValue<string>(out var png) || string.IsNullOrEmpty(png))
            {
                throw new BlueprintCodecException("decalImages entries must be non-empty strings.");
            }
            values[i] = png;
        }
        return values;
    }

    /// <summary>
    /// Resolves one decal's picture: inline strokes, inline artwork, or a table reference. A decal that names
    /// more than one of them is an error.
    /// </summary>
    internal static string? DecodeImage(JsonObject decal, IReadOnlyList<string>? images)
    {
        // An empty "png" counts as absent, not as a conflict.
        var inline = decal[InlineKey] is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrEmpty(text)
            ? text
            : null;
        // A "paint" value that is not a recipe is ignored, not treated as an error.
        if (decal[InlinePaintKey] is JsonValue paint && paint.TryGetValue<string>(out var strokes) && DecalArtRecipes.IsRecipe(strokes))
        {
            if (inline is not null)
            {
                throw new BlueprintCodecException("A decal names both a picture and painted strokes.");
            }
            inline = strokes;
        }
        if (decal[ReferenceKey] is not { } node)
        {
            return inline;
        }
        if (inline is not null)
        {
            throw new BlueprintCodecException("A decal names both inline artwork and a decalImages entry.");
        }
        // A reference needs a table, an integer value and an index in range; a fractional or
        // string index fails here.
        if (images is null || node is not JsonValue reference || !reference.TryGetValue<int>(out var index) || index < 0 || index >= images.Count)
        {
            throw new BlueprintCodecException("A decal names a missing decalImages entry.");
        }
        return images[index];
    }
}
