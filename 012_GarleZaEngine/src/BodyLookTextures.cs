using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Mods;

namespace GarleZa.Engine;

/// <summary>The body-look maps — cloud cover and the atmosphere gradient — and the
/// height map path resolve and load through one path. The cache is keyed by file,
/// not by body: two bodies may share one map.</summary>
internal static class BodyLookTextures
{
    private const string StockBodyArtRoot = "res://assets/bodies";
    /// <summary>
    /// Resolved paths are cached per (directory, reference); misses are cached as null so their
    /// warning fires once.
    /// </summary>
    private static readonly Dictionary<(string Path, string Ref), string> Paths = new();
    private static readonly Dictionary<string, Texture2D> Textures = new(StringComparer.Ordinal);
    private static bool _listening;

    public static Texture2D CloudMap(CelestialBody body)
    {
        string reference = body.Appearance.CloudCover?.MapFile;
        return string.IsNullOrEmpty(reference)
            ? null
            : Load(body.Id, BodyArtFile.CloudMap, reference, "cloud map");
    }

    /// <summary>The atmosphere gradient. A strip taller than it is wide is rotated on
    /// load so that it lies along its width.</summary>
    public static Texture2D AtmosphereGradient(CelestialBody body)
    {
        string reference = body.Appearance.AtmosphereGradient?.File;
        return string.IsNullOrEmpty(reference)
            ? null
            : Load(body.Id, BodyArtFile.AtmosphereGradient, reference, "atmosphere gradient", wideStrip: true);
    }

    /// <summary>The authored height map's resolved path — the file the deterministic
    /// terrain is synthesised from; rendering does not draw it.</summary>
    public static string HeightMapPath(CelestialBody body)
    {
        string reference = body.Appearance.Picture?.HeightMap;
        return string.IsNullOrEmpty(reference)
            ? null
            : Resolve(body.Id, BodyArtFile.HeightMap, reference, "height map");
    }

    private static Texture2D Load(string bodyId, BodyArtFile kind, string reference,
        string what, bool wideStrip = false)
    {
        string path = Resolve(bodyId, kind, reference, what);
        if (path == null) return null;
        // A failed load is cached as null as well and is not retried until Clear.
        if (Textures.TryGetValue(path, out var cached)) return cached;
        string source = path;
        var texture = ModTextureLoader.Load(path, false);
        // Applies only to atmosphere gradients; a 1x256 strip becomes 256x1.
        if (wideStrip && texture is { } loaded && loaded.GetHeight() > loaded.GetWidth())
            texture = Widen(loaded);
        if (texture == null) GD.PushWarning(
            $"BodyLookTextures: body '{bodyId}' {what} '{source}' could not be loaded");
        Textures[path] = texture;
        return texture;
    }

    private static Texture2D Widen(Texture2D tall)
    {
        Image image = tall.GetImage();
        if (image == null) return tall;
        // The image is decompressed and its mipmaps dropped before the 90° rotation.
        if (image.IsCompressed()) image.Decompress();
        image.ClearMipmaps();
        image.Rotate90(ClockDirection.Clockwise);
        return ImageTexture.CreateFromImage(image);
    }

    private static string Resolve(string bodyId, BodyArtFile kind, string reference, string what)
    {
        // The catalog listener is registered on first use, not at startup.
        Listen();
        // Each map kind may have its own directory in the body's source; the stock root serves
        // bodies without one.
        string baseDir = Catalogs.BodySourceFor(bodyId)?.DirFor(kind) ?? StockBodyArtRoot;
        var key = (baseDir, reference);
        if (Paths.TryGetValue(key, out var path)) return path;
        path = ModAssetPathPolicy.ResolveTextureRef(baseDir, reference);
        if (path == null || !ModTextureLoader.Exists(path))
        {
            GD.PushWarning(
                $"BodyLookTextures: body '{bodyId}' {what} '{reference}' missing or not loadable");
            path = null;
        }
        Paths[key] = path;
        return path;
    }

    private static void Listen()
    {
        if (_listening) return;
        _listening = true;
        // A reloaded catalog resolves its maps afresh at the same names, so
        // nothing resolved or loaded against the old one may resurface.
        Catalogs.AddListener(Clear);
    }

    public static void Clear()
    {
        Paths.Clear();
        Textures.Clear();
    }
}
