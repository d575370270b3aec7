using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using Godot;
using GarleZa;

namespace GarleZa.Engine;

/// <summary>
/// Discovers decal assets by scanning the PNGs under <c>res://decals/</c> (user decals, flags
/// and shapes), keyed by their filename without extension. The folders are scanned lazily on
/// first access and again after <see cref="Clear"/>.
/// </summary>
public static class DecalImageRegistry
{
    private const string DecalDir = "res://decals";
    private const double PixelsPerCell = 40.0;
    private const uint HeatshieldDefaultTintArgb = 0xFF30343Au;
    private static bool _loaded;
    private static bool? _hasAny;
    /// <summary>
    /// The default comparer is ordinal and case-sensitive, so ById must match the file stem's
    /// casing.
    /// </summary>
    private static readonly Dictionary<string, DecalAsset> Assets = new();

    /// <summary>Flag ids the flag picker hides.</summary>
    private static readonly HashSet<string> HiddenFlagPickerIds = new(StringComparer.Ordinal)
    {
        "Heard Island and McDonald Islands",
        "US Minor Outlying Islands",
        "Caribbean Netherlands",
        "Northern Ireland",
        "Saint Helena, Ascension and Tristan da Cunha",
        "French Guiana",
        "Guadeloupe",
        "Mayotte",
        "Reunion",
        "Saint Barthelemy",
        "Saint Martin",
        "Saint Pierre and Miquelon",
        "Bouvet Island",
        "Svalbard and Jan Mayen Islands",
    };

    /// <summary>Flag-picker order; unlisted flags follow alphabetically by their id.</summary>
    private static readonly string[] FlagPriorityIds =
    [
        "United States", "Russian Federation", "Soviet Union", "Europe", "France", "Germany",
        "Italy", "United Kingdom", "Spain", "Japan", "India", "China (Peoples Republic of China)",
        "Canada", "Belgium", "Netherlands", "Switzerland", "Sweden", "Norway", "Denmark",
        "Austria", "Poland", "Czech Republic", "Romania", "Finland", "Portugal", "Greece",
        "Ireland", "Hungary", "Luxembourg", "Estonia", "Slovenia", "Ukraine", "Israel",
        "Korea, Republic of", "United Arab Emirates", "Brazil", "Australia", "New Zealand",
    ];
    /// <summary>
    /// Keep this field below FlagPriorityIds. Static initializers run in textual order, so moving
    /// it above would build from a null array and throw during type initialization.
    /// </summary>
    private static readonly Dictionary<string, int> FlagPriority = BuildFlagPriority();

    /// <summary>Shape-picker order; unlisted shapes follow by their ID.</summary>
    private static readonly string[] ShapePriorityIds =
    [
        "square", "rounded_square", "soft_rounded_square", "soft_edge", "circle",
        "soft_circle", "ring", "soft_ring", "heatshield_hex",
    ];

    /// <summary>
    /// One decal's entry in the <c>sizes.json</c> sidecar at the decal-folder root, keyed by
    /// the PNG's filename stem.
    /// </summary>
    private sealed class SizeOverride
    {
        /// <summary>
        /// Scale relative to one cell per 40 image pixels; the asset gets <c>Scale / 40</c>.
        /// </summary>
        public double Scale { get; init; } = 1;
        public int Rotation { get; init; }
        public double OffsetX { get; init; }
        public double OffsetY { get; init; }
    }

    /// <summary>Whether any decal PNG exists; before loading, only the folders are checked.</summary>
    public static bool HasAny
    {
        get
        {
            if (_loaded)
            {
                return Assets.Count > 0;
            }
            // Cached until EnsureLoaded replaces it with the real count or Clear resets it. The
            // folders are listed at most once before loading.
            _hasAny ??= GodotResourceFiles.InDirectory(DecalDir, ".png").Count > 0 ||
                        GodotResourceFiles.InDirectory($"{DecalDir}/flags", ".png").Count > 0 ||
                        GodotResourceFiles.InDirectory($"{DecalDir}/shapes", ".png").Count > 0;
            return _hasAny.Value;
        }
    }

    /// <summary>All loaded assets, sorted by id.</summary>
    public static IReadOnlyList<DecalAsset> All
    {
        get
        {
            EnsureLoaded();
            // A fresh list on each call, palette-hidden aliases included.
            var list = new List<DecalAsset>(Assets.Values);
            list.Sort((a, b) => string.Compare(a.Id, b.Id, StringComparison.OrdinalIgnoreCase));
            return list;
        }
    }

    /// <summary>The asset with the given id, or null when no such image exists.</summary>
    public static DecalAsset? ById(string id)
    {
        EnsureLoaded();
        return Assets.TryGetValue(id, out var a) ? a : null;
    }

    public static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }
        // Set before loading, so a nested or repeated call returns at once. If loading throws, the
        // partial set stays until Clear.
        _loaded = true;

        var overrides = LoadSizeOverrides();
        // Folders load in this order, and later writes replace earlier ones. A flag or shape
        // sharing a stem with a user decal replaces it.
        LoadFolder(DecalDir, category: null, overrides);
        LoadFolder($"{DecalDir}/flags", "flag", overrides, defaultScale: 0.5);
        LoadFolder($"{DecalDir}/shapes", "shapes", overrides, tintable: true);

        // These run after every folder so they adjust the final asset for each id. Each with
        // yields a changed copy that replaces the entry.
        if (Assets.TryGetValue("hazard_4x1", out var hazard))
        {
            Assets["hazard_4x1"] = hazard with { Tintable = false };
        }
        if (Assets.TryGetValue("heatshield_hex", out var heatshield))
        {
            Assets["heatshield_hex"] = heatshield with { DefaultTintArgb = HeatshieldDefaultTintArgb };
        }

        // Runs last so each alias copies the final shape asset and never displaces a loaded file
        // with the same id.
        RegisterLegacyShapeAliases();
        // This also counts aliases, which exist only when their shape does.
        _hasAny = Assets.Count > 0;
    }

    /// <summary>
    /// Registers the old sized shape ids, each in black, white and gray, as hidden tinted
    /// copies of the shape that replaced them, unless an asset already has that id.
    /// </summary>
    private static void RegisterLegacyShapeAliases()
    {
        (string Suffix, uint Argb)[] tints =
        [
            ("black", 0xFF17181Bu), ("white", 0xFFF2F3F5u), ("gray", 0xFF8F949Du),
        ];
        (string Legacy, string Shape)[] aliases =
        [
            ("square_1", "square"), ("square_2", "square"), ("square_4", "square"),
            ("rect_2x1", "square"), ("rect_4x1", "square"), ("rect_6x2", "square"),
            ("circle_2", "circle"), ("circle_4", "circle"), ("triangle_2", "triangle"),
            ("checker_4", "checker_4"),
        ];
        foreach (var (legacy, shape) in aliases)
        {
            // An alias is made only when its replacement shape loaded. Ten ids times three tints
            // add at most 30 entries.
            if (!Assets.TryGetValue(shape, out var source))
            {
                continue;
            }
            foreach (var (suffix, argb) in tints)
            {
                var id = legacy + "_" + suffix;
                if (!Assets.ContainsKey(id))
                {
                    // The copy shares the source's texture, scale and Tintable flag; only id, tint
                    // and palette visibility change.
                    Assets[id] = source with { Id = id, DefaultTintArgb = argb, HiddenFromPalette = true };
                }
            }
        }
    }

    /// <summary>The palette's assets in one category (null for user decals), in picker order.</summary>
    public static List<DecalAsset> ByCategory(string? category)
    {
        EnsureLoaded();
        var list = new List<DecalAsset>();
        foreach (var asset in Assets.Values)
        {
            // Category matches by ordinal equality, so null selects only root-folder decals.
            if (asset.Category != category || asset.HiddenFromPalette)
            {
                continue;
            }
            if (category == "flag" && HiddenFlagPickerIds.Contains(asset.Id))
            {
                continue;
            }
            if (category == null && asset.Id == "USA")
            {
                continue;
            }
            list.Add(asset);
        }

        // User decals, and any category other than flag and shapes, sort by id ignoring case.
        Comparison<DecalAsset> comparison = CompareIds;
        if (category == "flag")
        {
            comparison = CompareFlags;
        }
        else if (category == "shapes")
        {
            comparison = CompareShapes;
        }
        list.Sort(comparison);
        return list;
    }

    private static int CompareIds(DecalAsset a, DecalAsset b)
        => string.Compare(a.Id, b.Id, StringComparison.OrdinalIgnoreCase);

    private static int CompareShapes(DecalAsset a, DecalAsset b)
    {
        var ai = Array.IndexOf(ShapePriorityIds, a.Id);
        var bi = Array.IndexOf(ShapePriorityIds, b.Id);
        // Unlisted shapes tie at int.MaxValue and fall through to id order.
        if (ai < 0) ai = int.MaxValue;
        if (bi < 0) bi = int.MaxValue;
        var result = ai.CompareTo(bi);
        return result != 0 ? result : CompareIds(a, b);
    }

    private static int CompareFlags(DecalAsset a, DecalAsset b)
    {
        var aHas = FlagPriority.TryGetValue(a.Id, out var ap);
        var bHas = FlagPriority.TryGetValue(b.Id, out var bp);
        var aRank = aHas ? ap : int.MaxValue;
        var bRank = bHas ? bp : int.MaxValue;
        var result = aRank.CompareTo(bRank);
        return result != 0 ? result : CompareIds(a, b);
    }

    private static Dictionary<string, int> BuildFlagPriority()
    {
        // A repeated id would keep its last position.
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < FlagPriorityIds.Length; i++)
        {
            result[FlagPriorityIds[i]] = i;
        }
        return result;
    }

    /// <summary>Loads the PNGs in one folder into <see cref="Assets"/> under
    /// <paramref name="category"/>; a sizes.json entry replaces <paramref name="defaultScale"/>,
    /// and <paramref name="tintable"/> marks decals that take a tint. Textures load on first use.</summary>
    private static void LoadFolder(string dirPath, string? category, Dictionary<string, SizeOverride> overrides,
        double defaultScale = 1.0, bool tintable = false)
    {
        foreach (var path in GodotResourceFiles.InDirectory(dirPath, ".png"))
        {
            var id = Path.GetFileNameWithoutExtension(path);
            // Overrides are keyed by stem alone, so one entry applies to a PNG with that stem in
            // any folder.
            overrides.TryGetValue(id, out var over);

            // A sizes.json entry replaces the folder default even when it has no scale field,
            // because its Scale falls back to 1. A flag with an entry but no scale therefore gets
            // 1, not 0.5.
            var deployScale = over?.Scale ?? defaultScale;
            var texture = new Lazy<Texture2D?>(() =>
            {
                // Lazy caches the result, null included, so a failed load is not retried until
                // Clear rebuilds the asset.
                var loaded = ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse);
                if (loaded != null)
                {
                    PerfTextureInventory.Track(loaded, path);
                }
                return loaded;
            });
            // The last argument is the scale per image pixel. A flag's default 0.5 becomes 0.5 /
            // 40 = 0.0125, and a sizes.json scale of 2 becomes 0.05.
            var asset = new DecalAsset(
                id,
                DisplayNameFor(id),
                texture,
                0, 0,
                NormalizeQuarterTurns(over?.Rotation ?? 0),
                over?.OffsetX ?? 0,
                over?.OffsetY ?? 0,
                deployScale / PixelsPerCell)
            {
                Category = category,
                Tintable = tintable,
            };
            Assets[id] = asset;
        }
    }

    /// <summary>Dump the decal cache so the next <see cref="EnsureLoaded"/> rebuilds from disk —
    /// after a pipeline regeneration changes a PNG's pixel size.</summary>
    public static void Clear()
    {
        // All three reset together, or HasAny would keep answering from the old scan.
        Assets.Clear();
        _loaded = false;
        _hasAny = null;
    }

    /// <summary>
    /// Reads the optional <c>sizes.json</c> sidecar at the decal-folder root: a JSON object keyed
    /// by decal stem, each value an object with optional <c>scale</c>, <c>rotation</c>,
    /// <c>offsetX</c> and <c>offsetY</c>. A missing or malformed file yields an empty map.
    /// </summary>
    private static Dictionary<string, SizeOverride> LoadSizeOverrides()
    {
        const string Path = $"{DecalDir}/sizes.json";
        if (!Godot.FileAccess.FileExists(Path))
        {
            return new(StringComparer.Ordinal);
        }
        try
        {
            var text = Godot.FileAccess.GetFileAsString(Path);
            // A top-level array or plain value is treated like a missing file.
            if (JsonNode.Parse(text) is not JsonObject root)
            {
                return new(StringComparer.Ordinal);
            }

            var map = new Dictionary<string, SizeOverride>(StringComparer.Ordinal);
            foreach (var (id, node) in root)
            {
                // Entries that are not objects are skipped; missing or wrongly typed fields take
                // their defaults.
                if (node is JsonObject o)
                {
                    map[id] = new SizeOverride
                    {
                        Scale = ReadDouble(o, "scale", 1.0),
                        Rotation = ReadInt(o, "rotation", 0),
                        OffsetX = ReadDouble(o, "offsetX", 0.0),
                        OffsetY = ReadDouble(o, "offsetY", 0.0),
                    };
                }
            }
            return map;
        }
        catch
        {
            return new(StringComparer.Ordinal);
        }
    }

    private static JsonNode? FindProperty(JsonObject obj, string name)
    {
        // Exact lookup is the common case; the fallback only catches a
        // same-name field written with different casing.
        if (obj.TryGetPropertyValue(name, out var exact))
        {
            return exact;
        }
        // The first key in document order that matches ignoring case wins.
        foreach (var (key, node) in obj)
        {
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
            {
                return node;
            }
        }
        return null;
    }

    private static double ReadDouble(JsonObject obj, string name, double fallback)
        => FindProperty(obj, name) is JsonValue v && v.TryGetValue<double>(out var d) ? d : fallback;

    private static int ReadInt(JsonObject obj, string name, int fallback)
        => FindProperty(obj, name) is JsonValue v && v.TryGetValue<int>(out var i) ? i : fallback;

    private static int NormalizeQuarterTurns(int value)
    {
        // C# remainder keeps the dividend's sign, so -1 % 4 is -1 and adding 4 gives 3. Any int
        // lands in 0..3; for example, 6 becomes 2.
        var result = value % 4;
        return result < 0 ? result + 4 : result;
    }

    /// <summary>
    /// Display name for the picker and inspector; the id itself stays the raw file stem.
    /// </summary>
    private static string DisplayNameFor(string id)
    {
        if (id == "United States")
        {
            return Loc.T("USA");
        }
        if (id == "Russian Federation")
        {
            return Loc.T("Russia");
        }
        if (id == "Europe")
        {
            return Loc.T("Europe / ESA");
        }
        if (id == "China (Peoples Republic of China)")
        {
            return Loc.T("China");
        }
        if (id == "Korea, Republic of")
        {
            return Loc.T("South Korea");
        }
        if (id == "checker_2")
        {
            return Loc.T("Checker 2×2");
        }
        if (id == "checker_4")
        {
            return Loc.T("Checker 4×4");
        }
        if (id == "roll_pattern")
        {
            return Loc.T("Roll pattern");
        }
        if (id == "hazard_4x1")
        {
            return Loc.T("Hazard stripes");
        }
        if (id == "soft_rounded_square")
        {
            return Loc.T("Soft rounded square");
        }
        if (id == "soft_circle")
        {
            return Loc.T("Soft circle");
        }
        if (id == "soft_ring")
        {
            return Loc.T("Soft ring");
        }
        if (id == "heatshield_hex")
        {
            return Loc.T("Heatshield hex tile");
        }

        // Fallback names are not localized: rounded_square becomes Rounded square.
        var pretty = id.Replace('_', ' ');
        // Catches an empty id and one made only of underscores or whitespace, where pretty[0]
        // would throw or capitalize a space.
        if (string.IsNullOrWhiteSpace(pretty))
        {
            return id;
        }
        return char.ToUpperInvariant(pretty[0]) + pretty[1..];
    }
}
