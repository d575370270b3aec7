using System;
using Godot;
using GarleZa.Mods;

namespace GarleZa.Engine;

/// <summary>Owner of the docking-mated thruster textures, keyed by part id. Each texture is
/// registered either directly or through a loader that runs on first use.</summary>
public static class DockingMatedArtCache {
    /// <summary>
    /// A single map keyed by part id, so each part holds one docked texture rather than a map of
    /// pieces.
    /// </summary>
    private static readonly LazyAssetMap<Texture2D> Map = new();

    public static void Register(string partId, Texture2D value) {
        Map.Register(partId, value);
    }

    public static void RegisterLoader(string partId, Func<Texture2D> loader) {
        Map.RegisterLoader(partId, loader);
    }

    public static Texture2D For(string partId) {
        return Map.For(partId);
    }

    /// <summary>Free every loaded docking-mated texture while keeping the loaders (the next
    /// getter re-reads).</summary>
    public static void ReleaseLoadedTextures() {
        Map.ReleaseLoaded();
    }

    public static void Clear() {
        // Also drops the loaders, so parts must register again before For finds them.
        Map.Clear();
    }
}
