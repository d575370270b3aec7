/*
 * Loads stock part definitions from a generated manifest or a recursive folder scan, merges them
 * into the stock part catalog and publishes the folder each part came from. LoadAll picks the
 * route. In the editor it always scans. Elsewhere it tries the manifest and falls back to scanning
 * when that returns false. Both routes fill the same parts list and id-to-folder dictionary, and
 * LoadAll changes the catalogs only when at least one part loaded. The manifest route is
 * all-or-nothing, while the scan skips each bad file with a warning and keeps going.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;
using GarleZa.Mods.Codec;
using static GarleZa.Mods.Catalogs;

namespace GarleZa.Engine;

/// <summary>
/// Loads stock parts from per-part folders (<c>assets/parts/stock/&lt;id&gt;/part.json</c>).
/// In the editor, scans folders recursively under the asset root. In exports, when
/// <c>assets/catalogs/stock_parts.json</c> exists (mirrored from folders), loads from that
/// manifest instead of scanning: Android PCK/APK layouts do not reliably enumerate needed
/// subdirectories, which silently dropped every stock part.
/// </summary>
public static class StockPartFolderLoader
{
    private const string AssetsRoot = "res://assets/parts/";
    private const string CatalogPath = "res://assets/catalogs/stock_parts.json";

    /// <summary>
    /// Authored stock source per part, with the folder its part.json came from. Published to
    /// the catalogs so part art resolves from that folder.
    /// </summary>
    internal static readonly Dictionary<string, PartArtSource> _stockSources = new();

    /// <summary>
    /// Call once at startup. Also publishes the authored source per part so rendering uses
    /// the folder each part actually came from.
    /// </summary>
    public static void LoadAll()
    {
        var loaded = new List<PartDef>();
        var sources = new Dictionary<string, PartArtSource>();

        // Short-circuit order: in the editor the manifest is never read. Whenever
        // LoadGeneratedCatalog returns false, both collections are empty, so the scan starts from
        // nothing.
        if (OS.HasFeature("editor") || !LoadGeneratedCatalog(loaded, sources))
            ScanDirectory(AssetsRoot, loaded, sources);

        // With no parts, neither the catalogs nor _stockSources are changed.
        if (loaded.Count == 0) return;
        PartCatalog.MergeIntoStock(loaded);
        // Entries are overwritten by id, but ids set by an earlier call that are absent now stay
        // in the dictionary.
        foreach (var (id, source) in sources) _stockSources[id] = source;
        Catalogs.SetPartSources(_stockSources);
        // Runs last, after both the parts and their source folders are in place.
        Catalogs.ResetToDefaults();
    }

    private static bool LoadGeneratedCatalog(List<PartDef> loaded,
        Dictionary<string, PartArtSource> sources)
    {
        string? json = ReadAllText(CatalogPath);
        if (json == null) return false;

        JsonObject? root;
        try { root = JsonNode.Parse(json) as JsonObject; }
        catch (Exception e)
        {
            GD.PushWarning("StockPartFolderLoader: invalid generated catalog: " + e.Message);
            return false;
        }
        // Only schemaVersion exactly 1 with an entries array is accepted; anything else falls back
        // to scanning.
        if (root?["schemaVersion"]?.GetValue<int>() != 1
            || root["entries"] is not JsonArray entries)
            return false;

        foreach (var node in entries)
        {
            // One malformed entry discards every part already read, so a partial manifest is never
            // used.
            if (node is not JsonObject entry
                || entry["source"]?.GetValue<string>() is not { } sourceDir
                || entry["definition"] is not JsonObject definition)
            {
                loaded.Clear();
                sources.Clear();
                return false;
            }

            var errors = new CodecErrors();
            // Builds a path in the same form the folder scan would pass; for example, a source
            // ending in ".../engine/" becomes ".../engine/part.json".
            string logical = sourceDir.TrimEnd('/') + "/part.json";
            var part = PartDefCodec.TryFromJson(definition, logical, errors);
            if (part == null)
            {
                foreach (string error in errors.ToList())
                    GD.PushWarning("StockPartFolderLoader: " + error);
                loaded.Clear();
                sources.Clear();
                return false;
            }
            loaded.Add(part);
            // If two entries share an id, both parts are loaded, but the later entry's folder wins
            // here.
            sources[part.Id] = new PartArtSource(sourceDir);
        }
        // An empty entries array also counts as failure and triggers a scan.
        return loaded.Count > 0;
    }

    private static void ScanDirectory(string godotDirPath, List<PartDef> loaded,
        Dictionary<string, PartArtSource> sources)
    {
        var dir = DirAccess.Open(godotDirPath);
        if (dir == null) return;

        // Every subfolder is checked for part.json and also recursed into, so part folders can
        // nest and folders without part.json are still searched.
        foreach (string sub in GodotDirListing.SubdirectoryNames(dir))
        {
            string subPath = godotDirPath.TrimEnd('/') + "/" + sub;
            string candidate = subPath + "/part.json";
            if (FileAccess.FileExists(candidate))
            {
                // A bad file is skipped here; LoadPart has already pushed the warning.
                var part = LoadPart(candidate);
                if (part != null)
                {
                    loaded.Add(part);
                    sources[part.Id] = new PartArtSource(subPath);
                }
            }
            ScanDirectory(subPath, loaded, sources);
        }
    }

    /// <summary>
    /// Returns null, after a warning, for an unreadable file, invalid JSON, a non-object root or
    /// codec errors.
    /// </summary>
    private static PartDef? LoadPart(string jsonPath)
    {
        string? json = ReadAllText(jsonPath);
        if (json == null) { GD.PushWarning("StockPartFolderLoader: cannot read " + jsonPath); return null; }

        JsonNode? node;
        try { node = JsonNode.Parse(json); }
        catch (Exception e)
        {
            GD.PushWarning("StockPartFolderLoader: invalid JSON in " + jsonPath + ": " + e.Message);
            return null;
        }

        if (node is not JsonObject obj)
        {
            GD.PushWarning("StockPartFolderLoader: " + jsonPath + " root is not a JSON object");
            return null;
        }

        var errors = new CodecErrors();
        var part = PartDefCodec.TryFromJson(obj, jsonPath, errors);
        if (part == null)
        {
            foreach (string err in errors.ToList())
                GD.PushWarning("StockPartFolderLoader: " + err);
            return null;
        }
        return part;
    }

    private static string? ReadAllText(string godotPath)
    {
        // A file that cannot be opened yields null here, which callers treat as missing.
        using var fa = FileAccess.Open(godotPath, FileAccess.ModeFlags.Read);
        return fa?.GetAsText();
    }
}
