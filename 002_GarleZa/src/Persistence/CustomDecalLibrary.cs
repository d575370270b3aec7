/*
 * Loads custom decal designs from the decals/custom folder at construction, checking each file's
 * name, size and contents, and keeps them in an in-memory list that Save, SaveAsync, Rename and
 * Remove update together with the disk. Each design is stored as a blueprint with no parts: its
 * first decal is the composite, tagged with a fixed instance id, and the remaining decals are its
 * sources. Any load failure empties the list and sets LoadError, after which every changing call
 * throws in EnsureWritable before touching a file. Files are written before the list changes, so a
 * write that throws leaves the list as it was.
 */
using System.Text;
using System.Text.Json;
using GarleZa.Core.Assets;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;

namespace GarleZa.Persistence;

/// <summary>
/// The player's saved custom decals, one JSON document per design in the data folder's
/// decals/custom directory. When any file fails to load, the library is emptied and stays
/// read-only (<see cref="LoadError"/>) so the files on disk are never overwritten.
/// </summary>
public sealed class CustomDecalLibrary
{
    public sealed record Design(
        string Id,
        string Name,
        Decal Composite,
        IReadOnlyList<Decal> Sources);

    /// <summary>
    /// Caps both the number of files read at load and the designs Prepare will accept.
    /// </summary>
    public const int MaxDesigns = 200;
    public const int MaxDocumentBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Marks the composite; load rejects a document whose first decal lacks this id.
    /// </summary>
    private const string ResultId = "custom-result";

    private readonly string _directory;
    private readonly List<Design> _designs = [];

    public IReadOnlyList<Design> Designs => _designs;
    public string? LoadError { get; private set; }

    public CustomDecalLibrary(string dataRoot)
    {
        _directory = Path.Combine(dataRoot, "decals", "custom");
        // A missing folder gives an empty library that can still be written, since LoadError stays
        // null.
        if (!Directory.Exists(_directory))
        {
            return;
        }
        try
        {
            var files = OrdinalListing.Files(_directory, "*.json", SearchOption.TopDirectoryOnly);
            if (files.Length > MaxDesigns)
            {
                throw new InvalidDataException("The custom decal library is too large.");
            }
            foreach (var file in files)
            {
                var id = Path.GetFileNameWithoutExtension(file);
                // Only 32-hex-digit "N" GUID names are accepted, the same form Prepare generates;
                // one other .json file fails the whole load.
                if (!Guid.TryParseExact(id, "N", out _))
                {
                    throw new InvalidDataException("Invalid custom decal filename.");
                }
                if (new FileInfo(file).Length > MaxDocumentBytes)
                {
                    throw new InvalidDataException("A custom decal is too large.");
                }
                var document = BlueprintCodec.Decode(File.ReadAllText(file));
                // A valid document has no parts and at least two decals, the composite plus one or
                // more sources, which matches the minimum Validate enforces.
                if (document.Parts.Count != 0
                    || document.Decals.Count < 2
                    || document.Decals[0].InstanceId != ResultId)
                {
                    throw new InvalidDataException("Invalid custom decal document.");
                }
                var sources = document.Decals.Skip(1).ToArray();
                Validate(document.Decals[0], sources);
                _designs.Add(new Design(id, document.Name, document.Decals[0], sources));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or FormatException or BlueprintCodecException or JsonException
            or InvalidDataException)
        {
            // Designs added before the failing file are dropped too, so a failed load never shows
            // a partial library.
            _designs.Clear();
            LoadError = Loc.F(
                "Your custom decals could not be loaded. Their files were kept. {0}",
                ex.Message);
        }
    }

    public Design Save(string name, Decal composite, IReadOnlyList<Decal> sources)
    {
        var design = Prepare(name, composite, sources);
        Write(design);
        _designs.Add(design);
        return design;
    }

    public async Task<Design> SaveAsync(string name, Decal composite, IReadOnlyList<Decal> sources)
    {
        var design = Prepare(name, composite, sources);
        // Only the file write runs on the thread pool; the list is changed after the await, once
        // the write has succeeded.
        await Task.Run(() => Write(design));
        _designs.Add(design);
        return design;
    }

    private Design Prepare(string name, Decal composite, IReadOnlyList<Decal> sources)
    {
        EnsureWritable();
        if (_designs.Count >= MaxDesigns)
        {
            throw new InvalidDataException("Your custom decal library is full.");
        }
        Validate(composite, sources);
        return new Design(
            Guid.NewGuid().ToString("N"),
            DecalImportRules.CleanName(string.IsNullOrWhiteSpace(name) ? "Custom decal" : name),
            new Decal(composite) { InstanceId = ResultId },
            sources.ToArray());
    }

    public void Rename(string id, string name)
    {
        EnsureWritable();
        var index = _designs.FindIndex(d => d.Id == id);
        if (index < 0)
        {
            // An unknown id is ignored and nothing is written.
            return;
        }
        // The file is rewritten before the list entry is replaced, so a failed write keeps the old
        // name in memory.
        var changed = _designs[index] with { Name = DecalImportRules.CleanName(name) };
        Write(changed);
        _designs[index] = changed;
    }

    public void Remove(string id)
    {
        EnsureWritable();
        var index = _designs.FindIndex(d => d.Id == id);
        if (index < 0)
        {
            return;
        }
        // If Delete throws, the design stays in the list.
        File.Delete(Path.Combine(_directory, _designs[index].Id + ".json"));
        _designs.RemoveAt(index);
    }

    private void Write(Design design)
    {
        var decals = new List<Decal> { design.Composite };
        // Sources get new ids "source-0", "source-1" and so on; load reads them back by position
        // after the composite, so only their order is kept.
        decals.AddRange(design.Sources.Select(
            (source, index) => new Decal(source) { InstanceId = "source-" + index }));
        var blueprint = new GridBlueprint { Name = design.Name, Decals = decals };
        var bytes = Encoding.UTF8.GetBytes(BlueprintCodec.Encode(blueprint));
        // The limit is checked on the encoded UTF-8 bytes, the same figure load compares against
        // file length, so a file saved here passes that load check.
        if (bytes.Length > MaxDocumentBytes)
        {
            throw new InvalidDataException(
                "This custom decal has too much source artwork to save.");
        }
        Directory.CreateDirectory(_directory);
        AppPaths.WriteAllBytesAtomic(Path.Combine(_directory, design.Id + ".json"), bytes);
    }

    private static void Validate(Decal composite, IReadOnlyList<Decal> sources)
    {
        // At least 1 and at most 4096 sources; the composite must carry PNG data, one of the two
        // custom asset ids and cell sizes of at least 1.
        if (sources.Count is < 1 or > 4096
            || string.IsNullOrEmpty(composite.CustomPngBase64)
            || composite.AssetId is not ("custom_draw" or "custom_image")
            || composite.WidthCells is < 1 or > int.MaxValue
            || composite.HeightCells is < 1 or > int.MaxValue)
        {
            throw new InvalidDataException("Invalid custom decal artwork.");
        }
        // Bad base64 throws FormatException, which the constructor's catch turns into a LoadError;
        // the picture must be at most 180 KiB and 1024 by 1024 pixels.
        var pngBytes = Convert.FromBase64String(composite.CustomPngBase64);
        if (pngBytes.Length > 180 * 1024
            || !DecalPngHeader.TryRead(pngBytes, out var pixelWidth, out var pixelHeight)
            || pixelWidth > 1024
            || pixelHeight > 1024)
        {
            throw new InvalidDataException("Invalid custom decal picture.");
        }
        foreach (var source in sources)
        {
            // Sources are stored without a craft, so any frame or part reference is rejected.
            if (source.FrameId is not null
                || source.TargetPartInstanceIds is not null
                || source.AnchorPartInstanceId is not null)
            {
                throw new InvalidDataException(
                    "Custom decal sources must use their own portable grid.");
            }
        }
        // When any source is an imported picture, the composite must carry an imported asset id as
        // well.
        if (sources.Any(d => DecalImportRules.IsImported(d.AssetId))
            && !DecalImportRules.IsImported(composite.AssetId))
        {
            throw new InvalidDataException("An imported picture must retain its import marker.");
        }
    }

    private void EnsureWritable()
    {
        if (LoadError is not null)
        {
            throw new InvalidDataException(LoadError);
        }
    }
}
