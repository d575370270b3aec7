/*
 * Loads each piston piece image at a small and a large size, at most once per slot. A miss is
 * cached as null and warned about once.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// The nine piston pieces at two sizes, loaded through Godot's resource pipeline.
/// </summary>
public static class PistonArtCache
{
    const int PieceCount = 9;

    /// <summary>Every piston art path, both sizes.</summary>
    public static readonly string[] AllPaths = BuildPaths();

    static string[] BuildPaths()
    {
        var paths = new List<string>();
        foreach (var piece in Enum.GetValues<Piece>())
        {
            paths.Add(PathFor(piece, false));
            paths.Add(PathFor(piece, true));
        }
        return paths.ToArray();
    }

    static readonly Texture2D[] Loaded = new Texture2D[PieceCount * 2];
    static readonly bool[] Tried = new bool[PieceCount * 2];

    /// <summary>Null when the image isn't in the bundle.</summary>
    public static Texture2D For(Piece piece, bool large)
    {
        // Slot index is the piece times two, plus one for large; Rod (2) large gives slot 5. This
        // assumes the enum's nine values run 0 to 8.
        var i = (int)piece * 2 + (large ? 1 : 0);
        // Tried is kept apart from Loaded so that a cached null is not retried and not warned
        // about again.
        if (Tried[i]) return Loaded[i];
        var path = PathFor(piece, large);
        // ResourceLoader.Exists is checked first, so a missing file yields null rather than a load
        // error.
        var texture = ResourceLoader.Exists(path) ? ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse) : null;
        if (texture == null) GD.PushWarning($"Piston art missing: {piece} ({path})");
        Loaded[i] = texture;
        Tried[i] = true;
        return texture;
    }

    public static string PathFor(Piece piece, bool large) => $"res://assets/parts/images/Piston{piece}_{(large ? "L" : "S")}.png";

    public const float LargeArtMinWidthMetres = 0.6f;

    public enum Piece { Base, Barrel, Rod, Collar, Head, BarrelTint, BarrelFixed, HeadTint, HeadFixed }
}
