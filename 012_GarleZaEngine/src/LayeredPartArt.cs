using System;
using Godot;
using GarleZa.Mods;

namespace GarleZa.Engine;

/// <summary>
/// Two-layer real part art: a still main frame and a rotor layer that turns (an engine bell's
/// gimbal, a wheel's spin, a control surface's deflection, a propeller's sweep). The rotor
/// rectangle and its pivot are fractions of the part rectangle.
/// </summary>
public sealed class LayeredPartArt
{
    public LayeredPartArt(Texture2D mainTexture, Texture2D rotorTexture, Rect2 rotorRect, Vector2 rotorPivot, LayeredPartKind kind)
    {
        MainTexture = mainTexture;
        RotorTexture = rotorTexture;
        RotorRect = rotorRect;
        RotorPivot = rotorPivot;
        Kind = kind;
    }

    public Texture2D MainTexture { get; }
    public Texture2D RotorTexture { get; }
    /// <summary>The rotor's place within the part rectangle, as fractions of its size.</summary>
    public Rect2 RotorRect { get; }
    /// <summary>The turning point within the rotor rectangle, as fractions of its size.</summary>
    public Vector2 RotorPivot { get; }
    public LayeredPartKind Kind { get; }
}

/// <summary>The layered art of each part, by art key: loaded on first use from the two layers the
/// part definition names, or registered directly for previews.</summary>
public static class LayeredEngineArtCache
{
    private static readonly LazyAssetMap<LayeredPartArt> Map = new();

    public static LayeredPartArt? For(string? key) => key == null ? null : Map.For(key);
    public static void Register(string key, LayeredPartArt art) => Map.Register(key, art);
    public static void RegisterLoader(string key, Func<LayeredPartArt?> loader) => Map.RegisterLoader(key, loader!);
    public static void Remove(string key) => Map.Remove(key);
    public static void ReleaseLoadedTextures() => Map.ReleaseLoaded();
    public static void Clear() => Map.Clear();
}
