/*
 * Builds the stock skin catalogue from folder packs. Each skins subfolder holding a skin.json is
 * decoded by PartSkinDefCodec. A skin that names a texture is kept only if that texture resolves,
 * and its folder is then recorded as its source under the skin id. The source map is published to
 * Catalogs, the skins are merged into PartSkinCatalog, and CaptureStock then snapshots the
 * catalogue.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;
using GarleZa.Mods.Codec;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Scans <c>res://assets/parts/skins/</c> for folder packs: each subdirectory holds
/// a <c>skin.json</c> and a sibling texture (relative <c>texture</c> path).
/// </summary>
public static class StockSkinFolderLoader
{
    internal const string SkinsRoot = "res://assets/parts/skins/";

    public static void LoadAll()
    {
        var sources = new Dictionary<string, string>();
        // An empty map is published before scanning, so an unopenable skins folder still leaves an
        // empty source map. The early return below then skips both Merge and CaptureStock.
        Catalogs.SetStockSkinSources(sources);

        var dir = DirAccess.Open(SkinsRoot);
        if (dir == null)
        {
            return;
        }

        var loaded = new List<PartSkinDef>();
        foreach (string sub in GodotDirListing.SubdirectoryNames(dir))
        {
            string folderPath = SkinsRoot + sub;
            string jsonPath = folderPath + "/skin.json";
            if (!FileAccess.FileExists(jsonPath))
            {
                continue;
            }

            PartSkinDef? skin = LoadSkin(jsonPath);
            if (skin != null)
            {
                // A skin without a texture reference is added to the catalogue but gets no source
                // folder entry.
                if (skin.TextureRef is string ref_)
                {
                    string probe = Resolve(folderPath, ref_);
                    if (!ResourceLoader.Exists(probe) && !FileAccess.FileExists(probe))
                    {
                        GD.PushWarning($"StockSkinFolderLoader: skin '{skin.Id}' " +
                                       $"texture '{ref_}' missing or not loadable");
                        // A skin whose texture is missing is dropped from the catalogue entirely,
                        // not just left without a source.
                        continue;
                    }

                    // Keyed by skin id, so a later folder with the same id overwrites the earlier
                    // source path.
                    sources[skin.Id] = folderPath;
                }

                loaded.Add(skin);
            }
        }

        Catalogs.SetStockSkinSources(sources);
        // CaptureStock below still runs when nothing loaded, as long as the folder opened.
        if (loaded.Count > 0)
        {
            PartSkinCatalog.Merge(loaded);
        }

        PartSkinCatalog.CaptureStock();
    }

    /// <summary>
    /// Returns null when the file can't be read, is invalid JSON or has a non-object root. Codec
    /// errors are warned even when a skin is still returned.
    /// </summary>
    private static PartSkinDef? LoadSkin(string jsonPath)
    {
        using var af = FileAccess.Open(jsonPath, FileAccess.ModeFlags.Read);
        // A failed open gives a null handle, which becomes a null text here instead of an
        // exception.
        string? text = af?.GetAsText();
        if (text == null)
        {
            GD.PushWarning("StockSkinFolderLoader: cannot read " + jsonPath);
            return null;
        }

        JsonObject? root;
        try
        {
            root = JsonNode.Parse(text) as JsonObject;
        }
        catch (Exception e)
        {
            GD.PushWarning("StockSkinFolderLoader: invalid JSON in " + jsonPath + ": " + e.Message);
            return null;
        }

        if (root == null)
        {
            GD.PushWarning("StockSkinFolderLoader: " + jsonPath + " root is not a JSON object");
            return null;
        }

        var errors = new CodecErrors();
        PartSkinDef? skin = PartSkinDefCodec.TryFromJson(root, jsonPath, errors);
        foreach (string err in errors.ToList())
        {
            GD.PushWarning("StockSkinFolderLoader: " + err);
        }

        return skin;
    }

    private static string Resolve(string folder, string textureRef)
    {
        if (!textureRef.StartsWith("res://", StringComparison.Ordinal))
        {
            return folder.TrimEnd('/') + "/" + textureRef;
        }

        return textureRef;
    }

    /// <summary>
    /// Delegates to PartSkinSpriteCache, which holds the textures loaded for skins.
    /// </summary>
    public static void ReleaseLoadedTextures()
    {
        PartSkinSpriteCache.ReleaseLoadedTextures();
    }
}
