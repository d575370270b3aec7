namespace GarleZa.Mods;

using System.Text.Json.Nodes;
using GarleZa.Core.Assets;
using GarleZa.Core.Bodies;

/// <summary>Where a body's art lives inside its definition and inside the mod folder.</summary>
public static class BodyArtFiles
{
    /// <summary>
    /// Enum order sets the search order in InheritedDirectory and the order references are
    /// prefixed.
    /// </summary>
    public static readonly IReadOnlyList<BodyArtFile> All = Enum.GetValues<BodyArtFile>();

    /// <summary>
    /// Each path mirrors the property chain Reference(BodyDef) reads for the same kind; the last
    /// element is the key in the parent.
    /// </summary>
    private static readonly string[] PicturePath = ["appearance", "picture", "texture"];
    private static readonly string[] SurfacePicturePath = ["appearance", "picture", "surfaceTexture"];
    private static readonly string[] HeightMapPath = ["appearance", "picture", "heightMap"];
    private static readonly string[] CloudMapPath = ["appearance", "cloudCover", "mapFile"];
    private static readonly string[] DepthMapPath = ["water", "depthMapFile"];
    private static readonly string[] AtmosphereGradientPath = ["appearance", "atmosphereGradient", "file"];
    private static readonly string[] RingProfilePath = ["appearance", "rings", "profileFile"];

    /// <summary>The JSON path to <paramref name="file"/>'s reference inside a body, ending with its key in the parent object.</summary>
    public static IReadOnlyList<string> JsonPath(BodyArtFile file) => file switch
    {
        BodyArtFile.Picture => PicturePath,
        BodyArtFile.SurfacePicture => SurfacePicturePath,
        BodyArtFile.HeightMap => HeightMapPath,
        BodyArtFile.CloudMap => CloudMapPath,
        BodyArtFile.DepthMap => DepthMapPath,
        BodyArtFile.AtmosphereGradient => AtmosphereGradientPath,
        BodyArtFile.RingProfile => RingProfilePath,
        _ => throw new ArgumentOutOfRangeException(nameof(file)),
    };

    /// <summary>
    /// ModPath is built from these names, so renaming one leaves files already written under the
    /// old name unfound.
    /// </summary>
    public static string FileName(BodyArtFile file) => file switch
    {
        BodyArtFile.Picture => "picture.png",
        BodyArtFile.SurfacePicture => "closeup.png",
        BodyArtFile.HeightMap => "height.png",
        BodyArtFile.CloudMap => "clouds.png",
        BodyArtFile.DepthMap => "depth.png",
        BodyArtFile.AtmosphereGradient => "atmosphere.png",
        BodyArtFile.RingProfile => "rings.png",
        _ => throw new ArgumentOutOfRangeException(nameof(file)),
    };

    /// <summary>The in-mod path of this kind of art for a body's folder.</summary>
    public static string ModPath(string stem, BodyArtFile file) => ModLayout.Bodies.ItemPath(stem, FileName(file));

    /// <summary>True when a reference may name the same relative file as the path the editor writes for this kind and body.</summary>
    public static bool NamesModPath(string? reference, string stem, BodyArtFile file) =>
        reference != null && StoragePaths.MaySameRelativeFile(reference, ModPath(stem, file));

    /// <summary>The art a body definition names for this kind, or null.</summary>
    public static string? Reference(BodyDef body, BodyArtFile file)
    {
        var reference = file switch
        {
            BodyArtFile.Picture => body.Appearance?.Picture?.Texture,
            BodyArtFile.SurfacePicture => body.Appearance?.Picture?.SurfaceTexture,
            BodyArtFile.HeightMap => body.Appearance?.Picture?.HeightMap,
            BodyArtFile.CloudMap => body.Appearance?.CloudCover?.MapFile,
            BodyArtFile.DepthMap => body.Water?.DepthMapFile,
            BodyArtFile.AtmosphereGradient => body.Appearance?.AtmosphereGradient?.File,
            BodyArtFile.RingProfile => body.Appearance?.Rings?.ProfileFile,
            _ => null,
        };
        // A blank reference counts as none, matching the JSON overload.
        return string.IsNullOrWhiteSpace(reference) ? null : reference;
    }

    /// <summary>The art a Body JSON object names for this kind, or null.</summary>
    /// <remarks>A Body object names none of this kind when its path passes a missing or non-object parent, or ends at something that is not a non-blank string.</remarks>
    public static string? Reference(JsonObject body, BodyArtFile file)
    {
        var path = JsonPath(file);
        JsonObject? parent = body;
        // The walk stops at the first missing or non-object step, and a null parent yields null
        // below.
        for (var i = 0; i < path.Count - 1 && parent is not null; i++)
            parent = parent[path[i]] as JsonObject;
        if (parent?[path[^1]] is not JsonValue value || !value.TryGetValue<string>(out var reference) || string.IsNullOrWhiteSpace(reference))
            return null;
        return reference;
    }

    /// <summary>The inherited folder a patch's relative reference of this kind resolves to, when the inherited source names the same reference for this kind or another, that folder is not <paramref name="directory"/>, and the file is not already on disk under <paramref name="directory"/>; otherwise null.</summary>
    public static string? InheritedDirectory(Catalogs.BodyArtSource? inherited, JsonObject patch, BodyArtFile file, string directory, Func<BodyArtFile, string?> inheritedReference)
    {
        if (inherited is null || inheritedReference is null)
            return null;
        var reference = Reference(patch, file);
        if (reference is null || reference.StartsWith("res://", StringComparison.Ordinal))
            return null;
        // The same kind is tried first, then any other kind naming the same string, with the first
        // match in All order winning; a patch whose height map reuses the inherited picture's file
        // resolves to the picture's folder.
        var inheritedKind = inheritedReference(file) == reference ? inherited.DirFor(file) : null;
        if (inheritedKind is null)
            foreach (var other in All)
                if (other != file && inheritedReference(other) == reference && inherited.DirFor(other) is { } other_directory)
                {
                    inheritedKind = other_directory;
                    break;
                }
        // A folder equal to the body's own needs no redirect.
        if (inheritedKind is null || inheritedKind == directory)
            return null;
        // A file already under the directory wins; an unsafe reference skips this disk check and
        // can still be redirected.
        if (!ModAssetPathPolicy.IsUnsafeRelativeRef(reference) && ModManager.ContainedPath(directory, reference) is { } own && File.Exists(own))
            return null;
        return inheritedKind;
    }

    /// <summary>What one patch does to one kind of art: sets it when its path reaches the key, clears it when a step along the path is null, and leaves it untouched when a step is missing or not an object.</summary>
    public static PatchEffect EffectOf(JsonObject patch, BodyArtFile file)
    {
        var path = JsonPath(file);
        JsonObject? parent = patch;
        for (var i = 0; i < path.Count; i++)
        {
            if (!parent.TryGetPropertyValue(path[i], out var node))
                return PatchEffect.Untouched;
            // Unlike Reference, a null at any step, not just the key, counts as clearing
            // everything below it.
            if (node is null)
                return PatchEffect.Clears;
            // Any non-null value at the key counts as setting, even a number or a blank string.
            if (i == path.Count - 1)
                return PatchEffect.Sets;
            if (node is not JsonObject below)
                return PatchEffect.Untouched;
            // Only an object lets the walk continue, so parent is never null inside the loop.
            parent = below;
        }
        return PatchEffect.Untouched;
    }

    public static bool PatchTouchesAny(JsonObject patch)
    {
        foreach (var file in All)
            if (EffectOf(patch, file) != PatchEffect.Untouched)
                return true;
        return false;
    }

    /// <summary>Puts the prefix in front of every relative art reference the body names. An absolute (res://) reference is left as it stands.</summary>
    public static void PrefixRelativeReferences(JsonObject body, string prefix)
    {
        foreach (var file in All)
        {
            var path = JsonPath(file);
            JsonObject? parent = body;
            for (var i = 0; i < path.Count - 1 && parent is not null; i++)
                parent = parent[path[i]] as JsonObject;
            var key = path[^1];
            // The filter matches Reference, so blank and non-string values are left alone.
            if (parent?[key] is not JsonValue value || !value.TryGetValue<string>(out var reference) || string.IsNullOrWhiteSpace(reference))
                continue;
            if (reference.StartsWith("res://", StringComparison.Ordinal))
                continue;
            // Nothing marks a reference as prefixed, so a second call prefixes it again.
            parent[key] = prefix + reference;
        }
    }

    public enum PatchEffect { Untouched, Sets, Clears }
}
