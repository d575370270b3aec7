using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Live, indexable part registry. It starts with the stock roster, which can be merged with or
/// replaced wholesale by definitions loaded from part-definition files; everything resolves parts
/// through here so a new file simply shows up.
/// <para>The generation counter lets cached part metadata notice a roster swap.</para>
/// </summary>
public static class PartCatalog
{
    /// <summary>
    /// Static initializers run in textual order and every field below reads this one, so it must
    /// stay first. The stock roster stays empty until MergeIntoStock fills it.
    /// </summary>
    private static List<PartDef> _stockOrdered = [];
    /// <summary>
    /// The live roster is the same list instance as the stock roster until ReplaceAll swaps it out.
    /// ResetToStock and MergeIntoStock point it back.
    /// </summary>
    private static List<PartDef> _ordered = _stockOrdered;
    private static Dictionary<string, PartDef> _byId = BuildIndex(_ordered);
    private static List<PartDef> _stockPalette = BuildPalette(_stockOrdered);
    private static List<PartDef> _palette = _stockPalette;
    private static int _generation;

    /// <summary>
    /// Editor-only transient definition for the selected palette part. It is resolved by
    /// <see cref="TryById"/> / <see cref="Resolve(PartChoice)"/> but never inserted into the
    /// roster or the palettes.
    /// </summary>
    public static PartDef? PreviewPart { get; private set; }

    public static void SetPreviewPart(PartDef? def)
    {
        // Setting the same instance again leaves the generation alone, so caches are not rebuilt.
        // A different instance with the same id still bumps it.
        if (ReferenceEquals(PreviewPart, def))
            return;
        PreviewPart = def;
        _generation++;
    }

    /// <summary>Live id → definition index (stock + any loaded file parts).</summary>
    public static IReadOnlyDictionary<string, PartDef> ById => _byId;

    /// <summary>Every known part definition (stock + any loaded file parts).</summary>
    public static IReadOnlyList<PartDef> All => _ordered;

    /// <summary>The stock roster, including its generated fairing halves.</summary>
    public static IReadOnlyList<PartDef> StockAll => _stockOrdered;

    /// <summary>
    /// Bumps whenever the live roster or the preview part changes. Caches of per-catalog part
    /// metadata compare against this and rebuild on a change.
    /// </summary>
    public static int Generation => _generation;

    private static List<PartDef> BuildPalette(List<PartDef> ordered)
    {
        var palette = new List<PartDef>(ordered.Count);
        foreach (var def in ordered)
        {
            var entries = PartVariants.EntriesOf(def);
            if (entries.Count == 0)
                palette.Add(def);
            else
                palette.AddRange(entries);
        }
        return palette;
    }

    /// <summary>
    /// Item-picker palette: each live definition in roster order, or in its place the variant
    /// palette entries it declares.
    /// </summary>
    public static IReadOnlyList<PartDef> Palette => _palette;

    /// <summary>The palette built from the stock roster.</summary>
    public static IReadOnlyList<PartDef> StockPalette => _stockPalette;

    public static PartDef ByIdRequired(string id) =>
        TryById(id) ?? throw new KeyNotFoundException($"Unknown part id '{id}'");

    public static PartDef? TryById(string id)
    {
        // The preview part is checked before the index, so it shadows a roster part or alias with
        // the same id.
        if (PreviewPart?.Id == id)
            return PreviewPart;
        // Ids that are neither indexed nor aliased fall back to RockVariant.Resolve.
        return _byId.TryGetValue(id, out var def) ? def : RockVariant.Resolve(id);
    }

    /// <summary>
    /// Resolve a placed part to its live definition at the part's variant and placement size.
    /// Null when its id is unknown.
    /// </summary>
    public static PartDef? Resolve(GridPart part)
    {
        // A generated fairing half resolves through its full fairing at twice the half's width
        // and is then halved again.
        var chosen = TryById(part.CatalogId);
        if (chosen is null)
            return null;
        if (IsGeneratedFairingHalf(chosen))
        {
            // IsGeneratedFairingHalf guarantees the suffix, so stripping it yields the full
            // fairing's id.
            var full = TryById(chosen.Id[..^"_half".Length]);
            // The placed width belongs to the half, so the full fairing is resolved at twice that
            // width and GeneratedFairingHalf halves it back. A 1.5 m half resolves its full
            // fairing at 3 m. Preset sizes are not passed on for halves.
            var halfWidth = part.WidthMetres ?? chosen.Width;
            var baseClone = full is null
                ? null
                : PartVariants.Resolve(
                    full,
                    part.VariantId,
                    halfWidth * 2,
                    part.HeightMetres ?? chosen.Height,
                    null,
                    null);
            // Null when the full fairing's id no longer resolves, even though the half's own id
            // did.
            return baseClone is null ? null : GeneratedFairingHalf(baseClone);
        }
        return PartVariants.Resolve(chosen, part.VariantId, part.WidthMetres, part.HeightMetres,
            part.PresetWidthMetres, part.PresetHeightMetres);
    }

    /// <summary>
    /// Resolve an authored choice (<see cref="PartChoice"/>: id, variant and size) to its live
    /// definition.
    /// </summary>
    public static PartDef? Resolve(PartChoice choice) => Resolve(new GridPart
    {
        CatalogId = choice.CatalogId,
        VariantId = choice.VariantId,
        WidthMetres = choice.Width,
        HeightMetres = choice.Height,
    });

    /// <summary>The resolved definition <paramref name="id"/> would have at the given size.</summary>
    public static PartDef AtSize(string id, double width, double height, string? variant = null) =>
        Resolve(new GridPart { CatalogId = id, VariantId = variant, WidthMetres = width, HeightMetres = height })
        ?? throw new KeyNotFoundException($"Unknown part choice '{id}' / '{variant}'");

    /// <summary>
    /// Replace the whole roster with <paramref name="parts"/> (e.g. loaded from files) and
    /// invalidate caches.
    /// </summary>
    public static void ReplaceAll(IReadOnlyList<PartDef> parts)
    {
        // All three fields are rebuilt from the new list before the generation bump. The stock
        // roster is left untouched so ResetToStock can return to it.
        _ordered = ResolveDefinitions(parts);
        _byId = BuildIndex(_ordered);
        _palette = BuildPalette(_ordered);
        _generation++;
    }

    /// <summary>
    /// Drops generated halves and IsResolved definitions from the input, then regenerates the
    /// halves. Passing a roster that already contains halves therefore does not double them.
    /// </summary>
    internal static List<PartDef> ResolveDefinitions(IReadOnlyList<PartDef> parts) =>
        WithGeneratedFairingHalves(parts);

    /// <summary>Restore the stock roster (no file parts), invalidating caches.</summary>
    public static void ResetToStock()
    {
        // The stock palette is reused as it is, because MergeIntoStock rebuilds it whenever the
        // stock roster changes. Only the index is rebuilt here.
        _ordered = _stockOrdered;
        _byId = BuildIndex(_ordered);
        _palette = _stockPalette;
        _generation++;
    }

    /// <summary>
    /// Additively merge <paramref name="extras"/> into the stock roster: an extra whose id
    /// matches a stock part replaces that definition (keeping its palette position); otherwise
    /// it is appended. An empty <paramref name="extras"/> is a no-op.
    /// </summary>
    public static void MergeIntoStock(IReadOnlyList<PartDef> extras)
    {
        // Returns before the generation bump, so an empty merge does not invalidate caches.
        if (extras.Count == 0) return;

        // Halves and resolved definitions are stripped before merging and regenerated afterwards.
        // This way an extra that replaces a fairing gets a fresh half built from the new
        // definition.
        var baseParts = WithoutGeneratedFairingHalves(_stockOrdered);
        var index = new Dictionary<string, int>(baseParts.Count);
        for (var i = 0; i < baseParts.Count; i++)
            index[baseParts[i].Id] = i;

        var merged = new List<PartDef>(baseParts);
        foreach (var extra in extras)
        {
            if (index.TryGetValue(extra.Id, out var at))
            {
                merged[at] = extra;
            }
            else
            {
                // Recording the appended position makes a later extra with the same id replace
                // this one. Duplicates within extras therefore end up once, and the last one wins.
                index[extra.Id] = merged.Count;
                merged.Add(extra);
            }
        }

        // This also makes the stock roster live again, discarding any roster set by ReplaceAll.
        _stockOrdered = WithGeneratedFairingHalves(merged);
        _ordered = _stockOrdered;
        _byId = BuildIndex(_ordered);
        _stockPalette = BuildPalette(_stockOrdered);
        _palette = _stockPalette;
        _generation++;
    }

    private static List<PartDef> WithoutGeneratedFairingHalves(
        IReadOnlyList<PartDef> parts)
    {
        var resolved = new List<PartDef>(parts.Count);
        foreach (var part in parts)
        {
            // Any fairing whose id ends in "_half" is treated as generated and removed, and so is
            // every IsResolved definition.
            if (!IsGeneratedFairingHalf(part) && !part.IsResolved)
                resolved.Add(part);
        }
        return resolved;
    }

    private static List<PartDef> WithGeneratedFairingHalves(
        IReadOnlyList<PartDef> parts)
    {
        var resolved = WithoutGeneratedFairingHalves(parts);
        // Seeded with every kept id, so no half is generated under an id that another part already
        // uses.
        var ids = new HashSet<string>();
        foreach (var part in resolved)
            ids.Add(part.Id);
        // Limits the loop to parts present before any halves are appended, so new halves are never
        // visited themselves.
        var originalCount = resolved.Count;
        for (var i = 0; i < originalCount; i++)
        {
            var full = resolved[i];
            // Only full fairings wider than 0.2 m get a half.
            if (full.Category != PartCategory.Fairing
                || full.Id.EndsWith("_half", StringComparison.Ordinal)
                || full.Width <= 0.2)
                continue;
            var halfId = full.Id + "_half";
            if (ids.Contains(halfId))
                continue;
            resolved.Add(GeneratedFairingHalf(full));
            ids.Add(halfId);
        }
        return resolved;
    }

    /// <summary>
    /// The test is only the category plus the "_half" suffix, so an authored fairing with such an
    /// id counts as generated too.
    /// </summary>
    public static bool IsGeneratedFairingHalf(PartDef def) =>
        def.Category == PartCategory.Fairing
        && def.Id.EndsWith("_half", StringComparison.Ordinal);

    internal static string HalfName(string name)
    {
        // "Nose (Large)" becomes "Nose Half (Large)". A name without a trailing bracketed part, or
        // one that starts with " (", just gets " Half" appended.
        var open = name.LastIndexOf(" (", StringComparison.Ordinal);
        return open is > 0 && name.EndsWith(')')
            ? $"{name[..open]} Half{name[open..]}"
            : $"{name} Half";
    }

    /// <summary>
    /// Keyed by reference: the same full definition instance always yields the same half instance.
    /// An entry goes away once its full definition is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<PartDef, PartDef> HalfDefinitions = [];

    internal static PartDef GeneratedFairingHalf(PartDef source) =>
        HalfDefinitions.GetValue(source, full => BuildFairingHalf(full, full.Id + "_half"));

    /// <summary>
    /// Width and dry mass are halved and height is kept. The texture cell width is halved with
    /// integer division but never drops below 1, so (3, 4) becomes (1, 4). The half gets an empty
    /// FairingSpec and is not buildable, and aliases are not copied.
    /// </summary>
    private static PartDef BuildFairingHalf(PartDef source, string id)
    {
        (int, int)? textureCell = source.TextureCellSize is { } cell
            ? (Math.Max(1, cell.Width / 2), cell.Height)
            : null;
        return new PartDef
        {
            Id = id,
            Name = HalfName(source.Name),
            VariantKey = source.VariantKey,
            IsResolved = source.IsResolved,
            Fairing = new FairingSpec(),
            Buildable = false,
            SkinTag = source.SkinTag,
            TextureStyles = source.TextureStyles,
            Width = source.Width * 0.5,
            Height = source.Height,
            DryMass = source.DryMass * 0.5,
            Scaling = source.Scaling,
            RelativeDensity = source.RelativeDensity,
            Attachments = source.Attachments,
            Collider = HalfShellCollider(source.Collider, source.Width),
            TextureCellSize = textureCell,
            TextureTilesAcross = source.TextureTilesAcross,
            FaceTop = source.FaceTop,
            FaceBottom = source.FaceBottom,
            FaceLeft = source.FaceLeft,
            FaceRight = source.FaceRight,
            FaceKindsAuthored = source.FaceKindsAuthored,
            FaceLeftSpan = source.FaceLeftSpan,
            FaceRightSpan = source.FaceRightSpan,
            DragCoefficient = source.DragCoefficient,
            SpecificHeat = source.SpecificHeat,
            HeatRetention = source.HeatRetention,
            SolarAbsorptivity = source.SolarAbsorptivity,
            InfraredEmissivity = source.InfraredEmissivity,
            MaxTemperatureK = source.MaxTemperatureK,
        };
    }

    /// <summary>
    /// Builds the half's collider from the full one. Each polygon is clipped to the x &lt;= 0 side,
    /// then shifted right by a quarter of the full width so it is centred on the half. With a full
    /// width of 4, the kept span -2..0 becomes -1..1, which matches the half's width of 2. Returns
    /// null when no polygon survives.
    /// </summary>
    private static PartColliderSpec? HalfShellCollider(
        PartColliderSpec? source, double sourceWidth)
    {
        if (source is null || !source.HasGeometry)
            return null;
        var right = sourceWidth * 0.25;
        var polygons = new List<PartColliderPolygon>(source.Polygons.Count);
        foreach (var polygon in source.Polygons)
        {
            var points = polygon.Points;
            if (points.Count < 3)
                continue;
            var clipped = new List<Vec2D>(points.Count + 2);
            // Skips a point within 1e-9 of the previous one. Without this, a vertex lying exactly
            // on x = 0 would be added twice: once as an inside vertex and once as the crossing.
            void Add(Vec2D p)
            {
                if (clipped.Count > 0
                    && Math.Abs(clipped[^1].X - p.X) < 1e-9
                    && Math.Abs(clipped[^1].Y - p.Y) < 1e-9)
                    return;
                clipped.Add(p);
            }

            for (var i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                // Points exactly on the cut line count as inside.
                var aInside = a.X <= 0;
                if (aInside)
                    Add(new Vec2D(a.X + right, a.Y));
                if (aInside != (b.X <= 0))
                {
                    // a.X and b.X have different signs here, so the divisor is never zero and t
                    // lies in 0..1. For a = (-1, 0) and b = (1, 2), t = 0.5 and the crossing point
                    // is at y = 1 on the shifted cut line x = right.
                    var t = a.X / (a.X - b.X);
                    Add(new Vec2D(right, a.Y + (b.Y - a.Y) * t));
                }
            }

            // A polygon lying wholly on the removed side, or collapsing to a sliver, keeps fewer
            // than three points and is dropped.
            if (clipped.Count >= 3)
                polygons.Add(new PartColliderPolygon { Points = clipped });
        }
        return polygons.Count > 0
            ? new PartColliderSpec { Polygons = polygons }
            : null;
    }

    /// <summary>
    /// Primary ids go in first. A later definition replaces an earlier one with the same id.
    /// </summary>
    private static Dictionary<string, PartDef> BuildIndex(List<PartDef> ordered)
    {
        var index = new Dictionary<string, PartDef>(ordered.Count);
        foreach (var def in ordered)
            index[def.Id] = def;
        // Aliases after primary ids: never shadow a canonical id.
        foreach (var def in ordered)
        foreach (var alias in def.Aliases)
        {
            // Null or empty aliases are skipped, and the first definition to claim an alias keeps
            // it.
            if (!string.IsNullOrEmpty(alias) && !index.ContainsKey(alias))
                index[alias] = def;
        }
        return index;
    }
}
