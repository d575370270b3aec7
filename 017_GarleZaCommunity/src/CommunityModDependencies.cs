using System.Text.Json.Nodes;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Mods;

namespace GarleZa.Community;

/// <summary>
/// Finds which part packages and appearances a rocket needs, and which
/// installed mod on this device can provide each of them. Anything that is
/// neither stock content nor offered by an installed mod is reported as
/// unavailable.
/// </summary>
public static class CommunityModDependencies
{
    private const string SkinPrefix = "skin:";
    private const string StylePrefix = "style:";

    /// <summary>
    /// What a rocket leans on that is not stock, and who on this device can
    /// supply it. <paramref name="preferred"/> is the mods the publisher chose
    /// to make their rocket count — when several installed mods offer the same
    /// part, those are the ones it is named after.
    /// </summary>
    public static DependencyScan Scan(
        GridBlueprint blueprint,
        IReadOnlyList<InstalledMod> installed,
        StockContent stock,
        IReadOnlyCollection<string>? preferred = null)
    {
        var needed = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Keeps the first-seen order of ids and ignores repeats, so each id is resolved and
        // reported once.
        void Need(string id) { if (seen.Add(id)) needed.Add(id); }

        // A family that is not stock is needed as a whole. A variant is needed
        // only when neither the family nor the stock family it stands in for
        // carries it.
        void NeedPart(string family, string? variant)
        {
            string? stockFamily = StockSource(family, stock);
            if (stockFamily == null) Need(family);
            // A variant is covered when stock has it under the family itself or under the stock
            // family that family stands in for. "Family#variant" is the same key form that
            // Provides emits.
            if (variant != null && !stock.Variants.Contains(family + "#" + variant) &&
                (stockFamily == null || !stock.Variants.Contains(stockFamily + "#" + variant)))
                Need(family + "#" + variant);
        }

        foreach (GridPart part in blueprint.Parts)
        {
            NeedPart(part.CatalogId, part.VariantId);
            // Skins and styles get prefixes so they cannot collide with part ids in the same set.
            // Readable strips the prefix again for display.
            if (part.SkinId is { } skin && !stock.Skins.Contains(skin)) Need(SkinPrefix + skin);
            foreach (string? style in new[] { part.BaseStyleId, part.MarkingStyleId, part.SurfaceStyleId })
                if (style != null && !stock.Styles.Contains(style)) Need(StylePrefix + style);
        }
        foreach (PackedSpare spare in blueprint.Spares)
            NeedPart(spare.CatalogId, spare.VariantId);

        // Mods the publisher chose come first; otherwise the installed order
        // is kept.
        var order = new List<InstalledMod>(installed);
        if (preferred is { Count: > 0 })
        {
            var inside = new HashSet<string>(preferred, StringComparer.Ordinal);
            var rank = new Dictionary<InstalledMod, int>();
            for (int i = 0; i < order.Count; i++)
                rank[order[i]] = (inside.Contains(order[i].Manifest.Id) ? 0 : 1 << 20) + i;
            order.Sort((a, b) => rank[a].CompareTo(rank[b]));
        }

        var provided = new List<HashSet<string>>(order.Count);
        foreach (InstalledMod mod in order) provided.Add(Provides(mod.Manifest));

        var grouped = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var unavailable = new List<string>();
        foreach (string id in needed)
        {
            int winner = -1;
            // The first mod in order that provides the id wins, so preferred mods take precedence
            // over any later provider.
            for (int i = 0; i < order.Count && winner < 0; i++)
                if (provided[i].Contains(id)) winner = i;
            if (winner < 0) { unavailable.Add(Readable(id)); continue; }
            string mod = order[winner].Manifest.Id;
            if (!grouped.TryGetValue(mod, out List<string>? names)) grouped[mod] = names = new List<string>();
            names.Add(Readable(id));
        }

        var requirements = new List<ModRequirement>();
        // Several installed entries can share a manifest id. Only the first in order becomes a
        // requirement, carrying that entry's name and version along with every name grouped under
        // the id.
        foreach (InstalledMod mod in order)
            if (grouped.TryGetValue(mod.Manifest.Id, out List<string>? names) &&
                requirements.TrueForAll(r => r.PackageId != mod.Manifest.Id))
                requirements.Add(new ModRequirement(mod.Manifest.Id, mod.Manifest.Name, mod.Manifest.Version, names));

        return new DependencyScan(requirements, unavailable);
    }

    /// <summary>The stock family a family stands in for, when there is one:
    /// the family itself, the part before "&#126;" in a modded family, or the
    /// stock fairing a "_half" family is derived from.</summary>
    internal static string? StockSource(string family, StockContent stock)
    {
        if (stock.Parts.Contains(family)) return family;
        int tilde = family.IndexOf('~');
        // tilde > 0 means a family that starts with "~" is not split.
        if (tilde > 0 && stock.Parts.Contains(family.Substring(0, tilde))) return family.Substring(0, tilde);
        // Example: "nose_half" maps to "nose" only when "nose" is a stock fairing.
        if (family.EndsWith("_half", StringComparison.Ordinal) &&
            stock.Fairings.Contains(family[..^"_half".Length])) return family[..^"_half".Length];
        return null;
    }

    private static string Readable(string id)
        => id.StartsWith(SkinPrefix, StringComparison.Ordinal) ? id[5..]
         : id.StartsWith(StylePrefix, StringComparison.Ordinal) ? id[6..]
         : id;

    /// <summary>
    /// Every id one installed mod can supply. A fairing additionally resolves
    /// its derived half alias, so a rocket that names the half form does not
    /// count as asking for content nobody has.
    /// </summary>
    internal static HashSet<string> Provides(ModManifest manifest)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonNode? node in manifest.Parts)
        {
            if (node is not JsonObject entry || Text(entry["id"]) is not { } id) continue;
            ids.Add(id);
            // A missing or non-numeric width reads as 0, so it never yields a half alias. A family
            // already ending in "_half" gets no second suffix.
            bool fairing = entry["fairing"] != null && Number(entry["width"]) > 0.2d &&
                           !id.EndsWith("_half", StringComparison.Ordinal);
            if (fairing) ids.Add(id + "_half");
            if (entry["aliases"] is JsonArray aliases)
                foreach (JsonNode? alias in aliases)
                    if (Text(alias) is { } aliasId) ids.Add(aliasId);
            AddStyles(ids, entry);
            if (entry["variants"] is JsonArray variants)
                foreach (JsonNode? variantNode in variants)
                    if (variantNode is JsonObject variant)
                    {
                        AddStyles(ids, variant);
                        if (Text(variant["key"]) is { } key)
                        {
                            ids.Add(id + "#" + key);
                            // Each variant of a fairing is also offered under the half family,
                            // matching how NeedPart builds its keys.
                            if (fairing) ids.Add(id + "_half#" + key);
                        }
                    }
            if (entry["sizes"] is JsonArray sizes)
                foreach (JsonNode? sizeNode in sizes)
                    if (sizeNode is JsonObject size) AddStyles(ids, size);
        }
        foreach (JsonNode? node in manifest.Skins)
            if (node is JsonObject skin && Text(skin["id"]) is { } id) ids.Add(SkinPrefix + id);
        foreach (JsonNode? node in manifest.AppearanceStyles)
            if (node is JsonObject style && Text(style["id"]) is { } id) ids.Add(StylePrefix + id);
        return ids;
    }

    private static void AddStyles(HashSet<string> ids, JsonObject owner)
    {
        if (owner["textureStyles"] is not JsonArray styles) return;
        foreach (JsonNode? node in styles)
            if (node is JsonObject style && Text(style["id"]) is { } id) ids.Add(StylePrefix + id);
    }

    /// <summary>
    /// Non-string or absent values give null and are skipped. Non-numeric values give 0.
    /// </summary>
    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out string? s) ? s : null;
    private static double Number(JsonNode? node) => node is JsonValue v && v.TryGetValue<double>(out double d) ? d : 0;
}
