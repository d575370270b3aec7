/*
 * Keeps a per-PC library of imported PNG decals: a library.json manifest plus one file per image,
 * named by the lowercase hex SHA-256 of its bytes. The constructor reads and checks the manifest.
 * Any fault leaves the list empty and sets LoadError, and after that EnsureWritable makes Import,
 * Update and Remove throw. Each of those methods builds a new list, writes the manifest through
 * Save, and only then swaps it into _images. ReadPng hashes the file again and compares the result
 * with its id before it returns the bytes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarleZa.Core.Rocket.Decal;

namespace GarleZa.Persistence;

/// <summary>
/// Holds the decal images a player has imported on this PC.
/// </summary>
/// <remarks>
/// The folder is a cache of what the player chose before. It is not an
/// account, so no machine-local identity is added. The image id is the
/// SHA-256 hash of the bytes.
///
/// A library that could not be loaded is never written to, so its files
/// are kept as they were.
/// </remarks>
public sealed class DecalLibrary
{
    /// <summary>
    /// Import refuses a new id once the list holds this many, and the loader rejects any manifest
    /// that lists more.
    /// </summary>
    public const int MaxImages = 200;
    /// <summary>
    /// Cap on the manifest size (262144 bytes), checked against the file length before any text is
    /// read.
    /// </summary>
    public const int MaxManifestBytes = 256 * 1024;

    private readonly string _root;

    public IReadOnlyList<Image> Images => _images;
    /// <summary>
    /// Replaced as a whole by each successful mutation and never edited in place here, so a failed
    /// Save leaves the previous list visible.
    /// </summary>
    private List<Image> _images = new();

    /// <summary>
    /// Set only by the constructor when loading fails. While it is non-null, EnsureWritable blocks
    /// every change.
    /// </summary>
    public string? LoadError { get; private set; }

    public sealed record Image(string Id, string Name, int WidthCells, int PixelWidth, int PixelHeight);

    public string DirectoryPath => _root;

    public DecalLibrary(string dataRoot)
    {
        _root = Path.Combine(dataRoot, "decals");
        string manifest = Path.Combine(_root, "library.json");
        // A missing manifest gives an empty library that can be written, with LoadError left null.
        if (!File.Exists(manifest))
            return;

        try
        {
            if (new FileInfo(manifest).Length > MaxManifestBytes)
                throw new InvalidDataException("The decal library is too large.");
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(manifest));
            var root = doc.RootElement;
            // Only version 1 is read, and Save writes that same number.
            if (root.GetProperty("version").GetInt32() != 1)
                throw new InvalidDataException("This decal library needs a different game version.");

            // Entries collect in a separate list that replaces _images only after every entry
            // passes, so one bad entry leaves the library empty.
            var next = new List<Image>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in root.GetProperty("decals").EnumerateArray())
            {
                var image = new Image(
                    element.GetProperty("id").GetString() ?? "",
                    element.GetProperty("name").GetString() ?? "",
                    element.GetProperty("widthCells").GetInt32(),
                    element.GetProperty("pixelWidth").GetInt32(),
                    element.GetProperty("pixelHeight").GetInt32());
                // Any of these rejects the whole manifest: an id that is not 64 lowercase hex
                // characters, a repeated id, a 201st entry (next already holds 200), a blank name
                // or one over 120 characters, a width outside 1..40 cells, or pixel sizes outside
                // 1..1024.
                if (!ValidId(image.Id) || !ids.Add(image.Id) || next.Count >= MaxImages
                    || string.IsNullOrWhiteSpace(image.Name) || image.Name.Length > 120
                    || image.WidthCells < 1 || image.WidthCells > 40
                    || !ValidPixels(image.PixelWidth, image.PixelHeight))
                {
                    throw new InvalidDataException("The decal library contains invalid entries.");
                }
                next.Add(image);
            }
            _images = next;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException
            or JsonException or InvalidOperationException or KeyNotFoundException or ArgumentException or FormatException)
        {
            // This folder is a cache of what the player chose before, not an
            // account. The files are kept untouched.
            LoadError = Loc.F("Your decal library could not be loaded. Its files were kept. {0}", e.Message);
        }
    }

    public string PathFor(Image image)
    {
        // Checked again here because callers can pass an Image they built themselves, and only 64
        // lowercase hex characters reach Path.Combine.
        if (!ValidId(image.Id))
            throw new InvalidDataException("Invalid decal path.");
        return Path.Combine(_root, image.Id + ".png");
    }

    public Image Import(byte[] png, string name, int widthCells)
    {
        EnsureWritable();
        // Rejects empty input, input over the byte cap that ReadPng also uses, bytes whose header
        // DecalPngHeader cannot read, and sizes outside 1..1024 pixels.
        if (png.Length == 0 || png.Length > 184320
            || !DecalPngHeader.TryRead(png, out int width, out int height)
            || !ValidPixels(width, height))
        {
            throw new InvalidDataException("That image is not a PNG this library can keep.");
        }
        if (widthCells < 1 || widthCells > 40)
            throw new ArgumentOutOfRangeException(nameof(widthCells));

        // Gives 64 lowercase hex characters, the exact form ValidId accepts. Identical bytes
        // always map to the same id and file.
        string id = Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant();
        string safeName = DecalImportRules.CleanName(name);

        var next = new List<Image>(_images);
        // Importing bytes that are already present replaces that entry in place. At 200 entries, a
        // known image is still accepted while a new one throws.
        int existing = next.FindIndex(i => i.Id == id);
        if (existing < 0 && next.Count >= MaxImages)
            throw new InvalidDataException($"Your decal library is full ({MaxImages} images).");

        var image = new Image(id, safeName, widthCells, width, height);
        Directory.CreateDirectory(_root);
        // The PNG is written before the manifest lists it. If Save then throws, _images keeps its
        // old list and only an unlisted file remains.
        AppPaths.WriteAllBytesAtomic(PathFor(image), png);
        if (existing >= 0)
            next[existing] = image;
        else
            next.Add(image);
        Save(next);
        _images = next;
        return image;
    }

    public Image Update(string id, string name, int widthCells)
    {
        EnsureWritable();
        // The match uses ordinal string equality. An id not in the list throws instead of adding
        // an entry.
        int index = _images.FindIndex(i => i.Id == id);
        if (index < 0)
            throw new ArgumentException("Choose an image in your library.");
        if (widthCells < 1 || widthCells > 40)
            throw new ArgumentOutOfRangeException(nameof(widthCells));

        // The with-copy keeps Id and the pixel sizes, so only the cleaned name and the width
        // change.
        var updated = _images[index] with { Name = DecalImportRules.CleanName(name), WidthCells = widthCells };
        var next = new List<Image>(_images);
        next[index] = updated;
        Save(next);
        _images = next;
        return updated;
    }

    public void Remove(string id)
    {
        EnsureWritable();
        int index = _images.FindIndex(i => i.Id == id);
        // Removing an unknown id is a no-op.
        if (index < 0)
            return;
        var next = new List<Image>(_images);
        var image = next[index];
        next.RemoveAt(index);
        // The manifest is saved before the file is deleted, so if Save throws, both the list and
        // the image file stay as they were.
        Save(next);
        _images = next;
        try
        {
            File.Delete(PathFor(image));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The reference is gone already, so a stubborn file is only wasted space.
        }
    }

    /// <summary>
    /// Reads an image back, checking it against its own id so a corrupted
    /// file is never placed on a craft.
    /// </summary>
    public byte[] ReadPng(Image image)
    {
        // PathFor throws for an invalid id before any file access.
        string path = PathFor(image);
        var info = new FileInfo(path);
        if (!info.Exists)
            throw new FileNotFoundException("The image file for this decal is missing.", path);
        // The length is checked before reading, so an oversized file is never loaded into memory.
        if (info.Length > 184320)
            throw new InvalidDataException("The image file for this decal is too large.");
        byte[] bytes = File.ReadAllBytes(path);
        // Convert.ToHexString yields uppercase while stored ids are lowercase, hence the
        // case-insensitive comparison.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), image.Id, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The image file for this decal is damaged.");
        return bytes;
    }

    private void EnsureWritable()
    {
        if (LoadError != null)
            throw new InvalidDataException(LoadError);
    }

    private void Save(List<Image> images)
    {
        // Writes the whole manifest from the given list. Callers assign _images only after this
        // returns.
        Directory.CreateDirectory(_root);
        using var stream = new MemoryStream();
        // The inner using disposes the writer, which flushes its output into stream before ToArray
        // reads it.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", 1);
            writer.WriteStartArray("decals");
            foreach (var image in images)
            {
                writer.WriteStartObject();
                writer.WriteString("id", image.Id);
                writer.WriteString("name", image.Name);
                writer.WriteNumber("widthCells", image.WidthCells);
                writer.WriteNumber("pixelWidth", image.PixelWidth);
                writer.WriteNumber("pixelHeight", image.PixelHeight);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        AppPaths.WriteAllBytesAtomic(Path.Combine(_root, "library.json"), stream.ToArray());
    }

    private static bool ValidPixels(int width, int height)
        => width is >= 1 and <= 1024
        && height is >= 1 and <= 1024;

    private static bool ValidId(string? id)
    {
        if (id is null || id.Length != 64)
            return false;
        foreach (char c in id)
        {
            // Uppercase hex fails here, so an id can hold no separator or dot before it becomes a
            // file name.
            bool lower = c is >= '0' and <= '9' || c is >= 'a' and <= 'f';
            if (!lower)
                return false;
        }
        return true;
    }
}
