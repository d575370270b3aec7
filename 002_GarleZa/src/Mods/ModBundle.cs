using GarleZa.Core.Codec;

namespace GarleZa.Mods;

/// <summary>
/// One mod as its files: forward-slash paths to bytes in ordinal order, plus the manifest they
/// define. Built only through <see cref="TryFromFiles"/>, so every bundle has passed the layout,
/// identity and size rules.
/// </summary>
public sealed class ModBundle
{
    public const string OldFormatMessage =
        "this mod is in the old single-file format: import it through the Mods screen to convert it";

    public ModManifest Manifest { get; }
    public IReadOnlyDictionary<string, byte[]> Files { get; }

    ModBundle(ModManifest manifest, SortedDictionary<string, byte[]> files)
    {
        Manifest = manifest;
        Files = files;
    }

    /// <summary>Throws <see cref="ModCodecException"/> with every problem found.</summary>
    public static ModBundle FromFiles(IReadOnlyDictionary<string, byte[]> files)
    {
        var errors = new CodecErrors();
        return TryFromFiles(files, errors) ?? throw new ModCodecException(errors.ToList());
    }

    /// <summary>The bundle, or null with every problem added to <paramref name="errors"/>.</summary>
    public static ModBundle? TryFromFiles(IReadOnlyDictionary<string, byte[]> files, CodecErrors errors)
    {
        var before = errors.Count;
        var sorted = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        long pixels = 0;
        foreach (var (path, bytes) in files)
        {
            if (ModLayout.IsSystemJunk(path)) continue;
            var role = ModLayout.Classify(path, out _, out var reason);
            if (role is null) { errors.Add(reason!); continue; }
            if (path.EndsWith(".json", StringComparison.Ordinal) && bytes.LongLength > ModPack.MaxJsonFileBytes)
                errors.Add($"\"{path}\" is larger than {ModPack.MaxJsonFileBytes} bytes");
            if (path.EndsWith(".png", StringComparison.Ordinal) && ImageFileHeader.TryRead(bytes, out _, out var w, out var h))
                pixels += (long)w * h;
            sorted[path] = bytes;
        }
        if (pixels > ModPack.MaxTotalImagePixels)
            errors.Add($"the mod's images hold {pixels} pixels (limit {ModPack.MaxTotalImagePixels})");
        var manifest = ModLayout.ReadManifest(sorted, errors);
        if (manifest is not null)
        {
            if (ModIdentity.ValidateId(manifest.Id) is { } idError) errors.Add($"mod id \"{manifest.Id}\": {idError}");
            if (ModIdentity.ValidateVersion(manifest.Version) is { } versionError) errors.Add(versionError);
        }
        return manifest is null || errors.Count > before ? null : new ModBundle(manifest, sorted);
    }

    /// <summary>
    /// The bundle of an in-memory manifest and its art: part and structure sprites by item id,
    /// body pictures by asset stem (a stem ending in <see cref="ModStore.ClosePictureIdSuffix"/>
    /// is that body's close-up), library images by file name, text assets by relative path and
    /// shaders by file name.
    /// </summary>
    public static ModBundle Create(ModManifest manifest,
        IReadOnlyDictionary<string, byte[]>? partSprites = null, IReadOnlyDictionary<string, byte[]>? bodySprites = null,
        IReadOnlyDictionary<string, byte[]>? structureSprites = null, IReadOnlyDictionary<string, byte[]>? images = null,
        IReadOnlyDictionary<string, byte[]>? textAssets = null, IReadOnlyDictionary<string, string>? shaders = null)
    {
        var files = new Dictionary<string, byte[]>(ModLayout.DefinitionFiles(manifest), StringComparer.Ordinal);
        foreach (var (id, bytes) in partSprites ?? Empty) files[ModLayout.PartSpritePath(id)] = bytes;
        foreach (var (stem, bytes) in bodySprites ?? Empty)
            files[stem.EndsWith(ModStore.ClosePictureIdSuffix, StringComparison.Ordinal)
                ? ModLayout.BodyClosePicturePath(stem[..^ModStore.ClosePictureIdSuffix.Length])
                : ModLayout.BodyPicturePath(stem)] = bytes;
        foreach (var (id, bytes) in structureSprites ?? Empty) files[ModLayout.StructureSpritePath(id)] = bytes;
        foreach (var (name, bytes) in images ?? Empty) files[ModLayout.ImagePath(name)] = bytes;
        foreach (var (path, bytes) in textAssets ?? Empty) files[path] = bytes;
        foreach (var (name, code) in shaders ?? new Dictionary<string, string>()) files[ModLayout.ShaderPath(name)] = ModShaders.Encode(code);
        return FromFiles(files);
    }

    static readonly IReadOnlyDictionary<string, byte[]> Empty = new Dictionary<string, byte[]>();
}
