using System.Buffers.Binary;
using System.Text.Json.Nodes;

namespace GarleZa.Mods;

/// <summary>
/// The one owner of how a texture reference in a definition becomes a file: relative references
/// stay inside their folder, engine (<c>res://</c>) references pass through, and PNG pictures are
/// sized from their header before anything decodes them.
/// </summary>
public static class ModAssetPathPolicy
{
    /// <summary>The widest or tallest picture a mod may use.</summary>
    public const int MaxImageSide = 8192;
    public const long MaxImagePixels = 32L * 1024 * 1024;
    public const string EnginePrefix = "res://";

    /// <summary>Empty, rooted, drive-qualified or climbing ("..") references.</summary>
    public static bool IsUnsafeRelativeRef(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference)) return true;
        var r = reference.Replace('\\', '/');
        if (r[0] == '/' || r.Contains(':')) return true;
        foreach (var segment in r.Split('/'))
            if (segment == "..") return true;
        return false;
    }

    /// <summary>
    /// The file a reference names under <paramref name="baseDir"/>: an engine path as given, an
    /// engine folder joined with '/', a disk folder only while the file stays inside it; null for
    /// an unsafe reference or one with no folder to resolve against.
    /// </summary>
    public static string? ResolveTextureRef(string? baseDir, string? reference)
    {
        if (reference is not null && reference.StartsWith(EnginePrefix, StringComparison.Ordinal)) return reference;
        if (baseDir is null || IsUnsafeRelativeRef(reference)) return null;
        if (baseDir.StartsWith(EnginePrefix, StringComparison.Ordinal))
            return baseDir.TrimEnd('/') + "/" + StoragePathsCanonical(reference!);
        return ModManager.ContainedPath(baseDir, reference!);
    }

    /// <summary>A reference held in JSON: a string value, or an object's "texture".</summary>
    public static string? ResolveTextureRef(string? baseDir, JsonNode? reference) => reference switch
    {
        JsonValue v when v.TryGetValue(out string? text) => ResolveTextureRef(baseDir, text),
        JsonObject o => ResolveTextureRef(baseDir, o["texture"]),
        _ => null,
    };

    /// <summary>A part's convention sprite, <c>parts/&lt;id&gt;/sprite.png</c>, when it exists.</summary>
    public static string? FindPartConventionSprite(string? baseDir, string partId, Func<string, bool> exists) =>
        FindConvention(baseDir, ModLayout.Parts, partId, exists);

    /// <summary>A structure's convention sprite, <c>structures/&lt;id&gt;/sprite.png</c>, when it exists.</summary>
    public static string? FindStructureConventionSprite(string? baseDir, string structureId, Func<string, bool> exists) =>
        FindConvention(baseDir, ModLayout.Structures, structureId, exists);

    static string? FindConvention(string? baseDir, ModLayout.ItemKind kind, string id, Func<string, bool> exists)
    {
        if (baseDir is null || kind.FolderName(id, out _) is null) return null;
        var path = ResolveTextureRef(baseDir, kind.ItemPath(id, ModLayout.SpriteFile));
        return path is not null && exists(path) ? path : null;
    }

    /// <summary>Whether a picture of this size may be loaded.</summary>
    public static bool ImageDimensionsAllowed(int width, int height) =>
        width is > 0 and <= MaxImageSide && height is > 0 and <= MaxImageSide && (long)width * height <= MaxImagePixels;

    /// <summary>Whether PNG bytes are within the file limit and their header's size is allowed.</summary>
    public static bool PngBytesWithinLimits(byte[]? bytes) =>
        bytes is { Length: > 0 } && bytes.Length <= ImageFileHeader.MaxFileBytes
        && TryReadPngDimensions(bytes, out var width, out var height) && ImageDimensionsAllowed(width, height);

    /// <summary>The width and height in a PNG's IHDR chunk; false for anything that is not a PNG.</summary>
    public static bool TryReadPngDimensions(byte[]? bytes, out int width, out int height)
    {
        width = height = 0;
        if (bytes is null || bytes.Length < 24) return false;
        ReadOnlySpan<byte> b = bytes;
        if (!b[..8].SequenceEqual((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A])
            || !b[12..16].SequenceEqual("IHDR"u8)) return false;
        var w = BinaryPrimitives.ReadUInt32BigEndian(b[16..20]);
        var h = BinaryPrimitives.ReadUInt32BigEndian(b[20..24]);
        if (w is 0 or > int.MaxValue || h is 0 or > int.MaxValue) return false;
        width = (int)w; height = (int)h;
        return true;
    }

    static string StoragePathsCanonical(string reference) => GarleZa.Core.Assets.StoragePaths.CanonicalRelative(reference);
}
