using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using GarleZa.Persistence;

namespace GarleZa.Dev;

/// <summary>
/// The export audit's check of the baked part geometry the game ships under
/// res://assets/part_geometry: the manifest <see cref="PartAlphaBake"/> writes there, and every
/// geometry file it names decoding under its own key.
/// </summary>
internal static class PartAlphaAssetAudit
{
    private const string Root = "res://assets/part_geometry/";

    /// <summary>Adds a line to <paramref name="failures"/> for each missing or unreadable file and
    /// returns how many geometry files the manifest names.</summary>
    public static int Audit(List<string> failures)
    {
        string manifestPath = Root + "manifest.json";
        if (!FileAccess.FileExists(manifestPath))
        {
            failures.Add("visual geometry manifest is missing: " + manifestPath);
            return 0;
        }
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        try
        {
            using var manifest = JsonDocument.Parse(FileAccess.GetFileAsString(manifestPath));
            foreach (JsonElement entry in manifest.RootElement.GetProperty("entries").EnumerateArray())
                keys.Add(entry.GetProperty("key").GetString()!);
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            failures.Add($"visual geometry manifest is unreadable: {manifestPath}: {error.Message}");
            return 0;
        }
        foreach (string key in keys)
        {
            string path = Root + key + ".alphageom";
            if (!FileAccess.FileExists(path))
            {
                failures.Add("visual geometry is missing: " + path);
                continue;
            }
            try { VisualAlphaGeometryCodec.Decode(FileAccess.GetFileAsBytes(path), key); }
            catch (Exception error) { failures.Add($"visual geometry does not decode: {path}: {error.Message}"); }
        }
        return keys.Count;
    }
}
