/*
 * Rebuilds the part appearance style catalog from the stock folders. Each subfolder's style.json
 * is parsed and decoded with its warnings pushed to the log, and its texture reference is resolved
 * and checked. Styles that pass are merged into the catalog, captured as the stock baseline, and
 * their folders are recorded as stock sources by style id.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;
using GarleZa.Mods.Codec;

namespace GarleZa.Engine;

/// <summary>
/// Loads one <c>style.json</c> per folder under
/// <c>res://assets/parts/appearance/</c>. Folders without <c>style.json</c>
/// are skipped, and a style whose texture cannot be found is skipped
/// with a warning.
/// </summary>
public static class StockAppearanceStyleFolderLoader
{
    private const string Root = "res://assets/parts/appearance/";

    public static void LoadAll()
    {
        // The catalog is cleared first, so it stays empty if the root folder cannot be opened.
        PartAppearanceStyleCatalog.Clear();

        Dictionary<string, string> paths = new(StringComparer.Ordinal);
        // Sources are set to an empty map before the folder is opened, so an early return still
        // leaves no stale sources.
        Catalogs.SetStockAppearanceSources(paths);

        // On a missing root the method returns before Merge and CaptureStock are called.
        DirAccess? root = DirAccess.Open(Root);
        if (root is null)
        {
            return;
        }

        List<PartAppearanceStyleDef> validated = [];
        foreach (string name in GodotDirListing.SubdirectoryNames(root))
        {
            string folder = Root + name;
            string jsonPath = folder + "/style.json";
            if (!FileAccess.FileExists(jsonPath))
            {
                continue;
            }

            PartAppearanceStyleDef? def = LoadStyle(jsonPath);
            if (def is null)
            {
                continue;
            }

            // A relative texture ref is resolved against the style's own folder.
            string texturePath = def.TextureRef.StartsWith("res://", StringComparison.Ordinal)
                ? def.TextureRef
                : $"{folder}/{def.TextureRef}";
            // A texture counts as present if either the resource loader or the file system finds
            // it at the resolved path.
            if (!ResourceLoader.Exists(texturePath) && !FileAccess.FileExists(texturePath))
            {
                GD.PushWarning(
                    $"StockAppearanceStyleFolderLoader: style "
                    + $"'{def.Id}' texture '{def.TextureRef}' missing");
                continue;
            }

            // If two folders declare the same id, the later one in the listing replaces the
            // earlier folder here, while both definitions go into validated.
            paths[def.Id] = folder;
            validated.Add(def);
        }

        Catalogs.SetStockAppearanceSources(paths);
        // Folder styles are merged into the catalog, which is then captured
        // as the stock baseline.
        PartAppearanceStyleCatalog.Merge(validated);
        PartAppearanceStyleCatalog.CaptureStock();
    }

    private static PartAppearanceStyleDef? LoadStyle(string jsonPath)
    {
        string json = FileAccess.GetFileAsString(jsonPath);
        JsonObject obj;
        try
        {
            // Valid JSON whose root is not an object returns null without a warning.
            if (JsonNode.Parse(json) is not JsonObject asObject)
            {
                return null;
            }
            obj = asObject;
        }
        catch (Exception e)
        {
            GD.PushWarning(
                "StockAppearanceStyleFolderLoader: invalid JSON "
                + $"in {jsonPath}: {e.Message}");
            return null;
        }

        // Every codec error is pushed as a warning, even when a definition is still returned.
        CodecErrors errors = new();
        PartAppearanceStyleDef? def =
            PartAppearanceStyleDefCodec.TryFromJson(obj, jsonPath, errors);
        foreach (string warning in errors.ToList())
        {
            GD.PushWarning($"StockAppearanceStyleFolderLoader: {warning}");
        }
        return def;
    }

    public static void ReleaseLoadedTextures() =>
        PartAppearanceStyleSpriteCache.ReleaseLoadedTextures();
}
