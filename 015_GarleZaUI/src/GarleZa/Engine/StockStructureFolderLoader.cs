/*
 * Walks the structures asset folder depth-first and decodes every structure.json it finds into a
 * StructureDef, recording the folder of each under its id. Errors from every level collect in one
 * CodecErrors and are pushed as Godot warnings after the scan. The structures found become a new
 * StructureCatalog, which is stored as Catalogs.StockStructures and passed to Catalogs.ReplaceAll
 * in its structures slot.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Asteroids;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Hud;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;
using GarleZa.Mods.Codec;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Scans <c>res://assets/structures/</c> recursively for folders holding a
/// <c>structure.json</c> and its piece textures, and primes
/// <see cref="Catalogs.StockStructures"/> with the structures found.
/// </summary>
public static class StockStructureFolderLoader
{
    private const string AssetsRoot = "res://assets/structures/";

    public static void LoadAll()
    {
        var loaded = new List<StructureDef>();
        var errors = new CodecErrors();
        var sources = new Dictionary<string, string>();
        ScanDirectory(AssetsRoot, loaded, sources, errors);
        // Sources are published before the warnings are pushed and before the catalogue is
        // replaced.
        Catalogs.SetStockStructureSources(sources);
        foreach (string e in errors.ToList())
        {
            GD.PushWarning("StockStructureFolderLoader: " + e);
        }

        var merged = new StructureCatalog(loaded);
        Catalogs.StockStructures = merged;
        // Only the structure catalogue argument is non-null here.
        Catalogs.ReplaceAll(
            null, null,
            merged, null,
            null, null,
            null);
    }

    /// <summary>
    /// Recursion goes on into folders that themselves held a structure.json, so structures nested
    /// below another structure's folder are loaded too. With duplicate ids, both defs stay in the
    /// list while the later folder wins in sources.
    /// </summary>
    private static void ScanDirectory(
        string godotDirPath,
        List<StructureDef> loaded,
        Dictionary<string, string> sources,
        CodecErrors errors)
    {
        var dir = DirAccess.Open(godotDirPath);
        if (dir == null)
        {
            return;
        }

        foreach (string name in GodotDirListing.SubdirectoryNames(dir))
        {
            // TrimEnd avoids a double slash, since the root path already ends with '/'.
            string path = godotDirPath.TrimEnd('/') + "/" + name;
            string jsonPath = path + "/structure.json";
            if (FileAccess.FileExists(jsonPath))
            {
                StructureDef? def = LoadStructure(path, jsonPath, errors);
                if (def != null)
                {
                    loaded.Add(def);
                    sources[def.Id] = path;
                }
            }

            ScanDirectory(path, loaded, sources, errors);
        }
    }

    /// <summary>
    /// Returns null when the file can't be read, isn't a JSON object, or fails to decode. Codec
    /// messages go to the shared errors only when decoding fails.
    /// </summary>
    private static StructureDef? LoadStructure(
        string folderPath,
        string jsonPath,
        CodecErrors errors)
    {
        string? text = ReadAllText(jsonPath);
        if (text == null)
        {
            errors.Add($"cannot read {jsonPath}");
            return null;
        }

        JsonNode? node;
        try
        {
            node = JsonNode.Parse(text);
        }
        catch (Exception e)
        {
            errors.Add($"{jsonPath}: invalid JSON ({e.Message})");
            return null;
        }

        if (node is not JsonObject root)
        {
            errors.Add($"{jsonPath} root must be an object");
            return null;
        }

        var partErrors = new CodecErrors();
        StructureDef? def = StructureDefCodec.TryFromJson(root, jsonPath, partErrors);
        if (def == null)
        {
            foreach (string e in partErrors.ToList())
            {
                errors.Add(e);
            }

            return null;
        }

        // Verify each piece's texture exists; missing ones are reported, not fatal.
        foreach (StructurePieceSpec p in def.Pieces)
        {
            string draw = p.Texture.StartsWith("res://", StringComparison.Ordinal)
                ? p.Texture
                : folderPath + "/" + p.Texture;
            // Checks both the resource loader and the raw file system. A piece failing both is
            // reported while the def is still returned.
            if (!ResourceLoader.Exists(draw) && !FileAccess.FileExists(draw))
            {
                errors.Add($"{jsonPath}: piece '{p.Id}' texture " +
                           $"'{p.Texture}' missing");
            }
        }

        return def;
    }

    /// <summary>
    /// Returns null if the file can't be opened.
    /// </summary>
    private static string? ReadAllText(string godotPath)
    {
        using var f = FileAccess.Open(godotPath, FileAccess.ModeFlags.Read);
        return f?.GetAsText();
    }

    /// <summary>
    /// Delegates to ModTextureLoader.Load.
    /// </summary>
    internal static Texture2D? LoadSharedTexture(string godotPath)
    {
        return ModTextureLoader.Load(godotPath);
    }

    /// <summary>
    /// Delegates to StructureSpriteCache, which holds the piece textures.
    /// </summary>
    public static void ReleaseLoadedTextures()
    {
        StructureSpriteCache.ReleaseLoadedTextures();
    }
}
