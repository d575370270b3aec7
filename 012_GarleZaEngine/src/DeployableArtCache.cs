using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Mods;

namespace GarleZa.Engine;

/// <summary>Lazy per-part art owner (dictionary ownership), built on LazyAssetMap.
/// Each catalogue part id maps to its own map of pieceId to Texture2D. The map loads only
/// when that part's art is first requested. It is dropped when the part is removed.</summary>
public static class DeployableArtCache {
    private static readonly Dictionary<string, LazyAssetMap<Texture2D>> Parts = new();

    public static void Register(string partId, string pieceId, Texture2D texture) {
        PartMap(partId).Register(pieceId, texture);
    }

    public static void RegisterLoader(string partId, string pieceId, Func<Texture2D> loader) {
        PartMap(partId).RegisterLoader(pieceId, loader);
    }

    public static IReadOnlyDictionary<string, Texture2D> For(string partId) {
        // Returns null, not an empty map, for a part never registered or already removed, so
        // callers must check the result.
        return Parts.TryGetValue(partId, out var m) ? m.LoadAll() : null;
    }

    /// <summary>Forget one part entirely. A later registration of the same part starts a
    /// fresh map.</summary>
    public static void Remove(string partId) {
        // Removing an unknown part does nothing.
        Parts.Remove(partId);
    }

    /// <summary>Free every LOADED texture while keeping the loaders, so the art re-reads
    /// on its next use.</summary>
    public static void ReleaseLoadedTextures() {
        foreach (LazyAssetMap<Texture2D> m in Parts.Values) {
            m.ReleaseLoaded();
        }
    }

    public static void Clear() {
        // Unlike ReleaseLoadedTextures, this drops the loaders too, so every part's art must be
        // registered again.
        Parts.Clear();
    }

    private static LazyAssetMap<Texture2D> PartMap(string partId) {
        // The first registration for a part creates its map, so Register and RegisterLoader calls
        // for one part share it.
        if (!Parts.TryGetValue(partId, out LazyAssetMap<Texture2D> m)) {
            m = new LazyAssetMap<Texture2D>();
            Parts[partId] = m;
        }

        return m;
    }
}
