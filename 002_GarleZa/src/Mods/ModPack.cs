using System.IO.Compression;
using System.Security.Cryptography;
using GarleZa.Core.Codec;

namespace GarleZa.Mods;

/// <summary>
/// Mod packages: an in-memory zip view of <see cref="ModBundle"/>, produced by
/// <see cref="Pack"/> for transport. The container is ordinary `.zip` (deflate); the
/// entry set is the bundle's files verbatim. Transport cost guards:
/// <see cref="MaxEntryCount"/> / <see cref="MaxEntryBytes"/> / <see cref="MaxTotalBytes"/>.
/// </summary>
public static class ModPack
{
    /// <summary>Per-entry hard cap on a single JSON file's bytes (8 MB).</summary>
    public const long MaxJsonFileBytes = 8L * 1024 * 1024;

    /// <summary>Aggregate cap on the total pixel count across every image file in a
    /// bundle (256 Mpx).</summary>
    public const long MaxTotalImagePixels = 256L * 1024 * 1024;

    /// <summary>Per-entry cap: no single file in a pack may exceed this many decompressed bytes.</summary>
    public const long MaxEntryBytes = 64L * 1024 * 1024;

    /// <summary>Total decompressed-bytes budget across a whole pack (zip-bomb guard): 256 MB.</summary>
    public const long MaxTotalBytes = 256L * 1024 * 1024;

    /// <summary>Archive entry-count guard: a ZIP stores its count in a 16-bit EOCD field,
    /// so it tops out at 65 535 entries; 4096 is far above any pack shape while bounding the
    /// central directory's memory.</summary>
    public const int MaxEntryCount = 4096;

    /// <summary>
    /// Fixed last-write timestamp stamped on every entry by <see cref="Pack"/>: the
    /// archive bytes — and so their hash — depend only on content, never on when the
    /// pack is made.
    /// </summary>
    static readonly DateTimeOffset PackedTimestamp =
        new (2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a pack's raw bytes (a zip): one entry per bundle file, each stamped with
    /// <see cref="PackedTimestamp"/>.
    /// </summary>
    public static byte[] Pack(ModBundle bundle)
    {
        // The pack is built entirely in memory and returned as one array.
        using var ms = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed; disposal writes
        // the central directory, so the bytes are only complete once this block closes.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, bytes) in bundle.Files)
            {
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                // Without the fixed stamp each entry would carry the current time, and two packs
                // of identical files would differ byte for byte.
                entry.LastWriteTime = PackedTimestamp;
                using var stream = entry.Open();
                stream.Write(bytes, 0, bytes.Length);
            }
        }
        // Read after the archive's using block ends, because copying inside it would miss the
        // central directory.
        return ms.ToArray();
    }

    /// <summary>Packs an in-memory manifest + art maps.</summary>
    public static byte[] Pack(
        ModManifest manifest,
        IReadOnlyDictionary<string, byte[]>? partSprites = null,
        IReadOnlyDictionary<string, byte[]>? bodySprites = null,
        IReadOnlyDictionary<string, byte[]>? structureSprites = null,
        IReadOnlyDictionary<string, byte[]>? images = null,
        IReadOnlyDictionary<string, byte[]>? textAssets = null) =>
        Pack(ModBundle.Create(manifest, partSprites, bodySprites, structureSprites,
            images, textAssets));

    /// <summary>
    /// SHA-256 hex of a bundle's canonical form. Path strings are NUL-terminated;
    /// bytes carry a 64-bit little-endian length frame before any bytes.
    /// Hashing avoids copying a large art bundle into another contiguous canonical buffer.
    /// </summary>
    public static string ContentHashHex(ModBundle bundle)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> zero = [0];
        Span<byte> length = stackalloc byte[8];
        foreach (var (name, bytes) in bundle.Files)
        {
            // The NUL after the name and the length frame keep file boundaries unambiguous: name
            // "a" with bytes "bc" cannot hash the same as name "ab" with bytes "c".
            hash.AppendData(System.Text.Encoding.UTF8.GetBytes(name));
            hash.AppendData(zero);
            // A 3-byte file is framed as 03 00 00 00 00 00 00 00.
            System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(
                length, bytes.Length);
            hash.AppendData(length);
            hash.AppendData(bytes);
        }
        // Lowercase hex, 64 characters for the 32-byte digest.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>Validates a bundle by rebuilding it from its files map.</summary>
    public static void ValidateBundle(ModBundle bundle) => ModBundle.FromFiles(bundle.Files);

    /// <summary>
    /// Loads a zip into a bundle, validating every entry.
    /// <exception cref="ModCodecException"> on a malformed archive or any
    /// per-entry/bundle violation.</exception>
    /// </summary>
    public static ModBundle Unpack(byte[] bytes)
    {
        var errors = new CodecErrors();
        // A null result becomes an exception carrying every error collected in this fresh list.
        return TryUnpack(bytes, errors) ?? throw new ModCodecException(errors.ToList());
    }

    /// <summary>Validator-grade twin of <see cref="Unpack"/>: wrapper-dir strip and every
    /// bundle rule — all violations accumulate into <paramref name="errors"/>
    /// (null on any).</summary>
    public static ModBundle? TryUnpack(byte[] bytes, CodecErrors errors) =>
        TryReadArchive(bytes, errors) is { } files
            ? ModBundle.TryFromFiles(files, errors)
            : null;

    /// <summary>The bundle upload entry point: as <see cref="TryUnpack"/> but first
    /// converts a legacy archive into the canonical bundle (<see cref="LegacyModFormat"/>).
    /// Canonical archives pass through untouched.</summary>
    public static ModBundle? TryUnpackForImport(byte[] bytes, CodecErrors errors)
    {
        var files = TryReadArchive(bytes, errors);
        if (files is null)
        {
            return null;
        }
        // Detection runs on the bounded, wrapper-stripped map, so legacy conversion never sees an
        // entry that was rejected for size or path.
        if (LegacyModFormat.IsLegacy(files))
        {
            var converted = LegacyModFormat.TryConvert(files, errors);
            if (converted is null)
            {
                return null;
            }
            // The converted map still goes through the full bundle rules below.
            files = converted;
        }
        return ModBundle.TryFromFiles(files, errors);
    }

    /// <summary>Strict, bounded read of a zip's files map into
    /// <paramref name="errors"/> (null + errors on corruption, duplicates, or the entry-count
    /// and decompressed-bytes caps).</summary>
    private static Dictionary<string, byte[]>? TryReadArchive(byte[] bytes, CodecErrors errors)
    {
        Dictionary<string, byte[]> files;
        try
        {
            files = ReadAllEntries(bytes, errors);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException)
        {
            errors.Add($"not a valid zip archive: {ex.Message}");
            return null;
        }
        // Any recorded error, including one already in errors before this call, discards the whole
        // map, so a partly read archive is never returned.
        return errors.IsNotEmpty ? null : StripWrapperDir(files);
    }

    /// <summary>Reads every entry into a files map with the archive's safety rules: hard
    /// entry/byte caps (zip-bomb guard), path-traversal and duplicate-name rejection (an
    /// archive is hostile input), system-junk skipping. Violations are added to
    /// <paramref name="errors"/>; throws <see cref="InvalidDataException"/>/<see cref="IOException"/>
    /// on corruption.</summary>
    private static Dictionary<string, byte[]> ReadAllEntries(byte[] bytes, CodecErrors errors)
    {
        var files = new Dictionary<string, byte[]>();
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var inputStream = new MemoryStream(bytes);
        using var archive = new ZipArchive(inputStream, ZipArchiveMode.Read);
        // Checked before reading any entry data, so an archive with too many entries is refused
        // without decompressing anything.
        if (archive.Entries.Count > MaxEntryCount)
        {
            errors.Add(
                $"archive rejected: {archive.Entries.Count} entries (limit {MaxEntryCount})");
            return files;
        }
        long totalBudget = 0;
        foreach (var entry in archive.Entries)
        {
            // Directory entries carry no data.
            if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
            // Backslash separators are normalized first so the path checks and duplicate detection
            // below see one form.
            var name = entry.FullName.Replace('\\', '/');
            if (ModLayout.IsSystemJunk(name)) continue; // OS archiver metadata, not mod content
            if (HasUnsafeArchivePath(name))
            {
                errors.Add($"archive entry \"{name}\" rejected (path traversal)");
                continue;
            }
            // NFC+Ordinal, case-insensitive: a decomposed duplicate ("e"+U+0301 vs é) and a
            // case variant ("Mod.json" vs "mod.json") both fail-closed instead of silently overwriting.
            if (!seenNames.Add(name.Normalize(System.Text.NormalizationForm.FormC)))
            {
                errors.Add($"archive entry \"{name}\" rejected (duplicate name; names are case-insensitive on disk)");
                continue;
            }
            // The remaining budget shrinks with each accepted entry, so the total cap applies
            // across the whole pack, not per entry.
            var data = ReadEntryBounded(entry, MaxEntryBytes, MaxTotalBytes - totalBudget);
            if (data is null)
            {
                errors.Add($"archive entry \"{name}\" rejected (decompressed size over budget)");
                break; // zip-bomb guard: one file too big or the running total already spent
            }
            totalBudget += data.LongLength;
            files[name] = data;
        }
        return files;
    }

    /// <summary>A path that escapes the bundle: empty, rooted (Unix or Windows-drive), or
    /// carrying a ".." segment. Backslashes are already normalized to "/".</summary>
    static bool HasUnsafeArchivePath(string name)
    {
        // Any colon is refused, which covers drive-rooted names such as "C:/x"; a leading slash
        // covers Unix-rooted ones.
        if (name.Length == 0 || name[0] == '/' || name.Contains(':')) return true;
        foreach (var segment in name.Split('/'))
        {
            // Only a whole ".." segment is refused; names like "a..b" and "." segments pass.
            if (segment == "..") return true;
        }
        return false;
    }

    /// <summary>
    /// Reads one entry's full decompressed contents, or <c>null</c> if the entry's active
    /// remaining byte cap (<paramref name="entryCap"/> / <paramref name="remainingBudget"/>)
    /// would be exceeded — streams through a bounded buffer so a hostile entry can't
    /// allocate more than one chunk past the cap. A zero/negative active cap (the
    /// pack-wide budget is already spent) also yields <c>null</c>.
    /// </summary>
    static byte[]? ReadEntryBounded(ZipArchiveEntry entry, long entryCap, long remainingBudget)
    {
        // The active cap is whichever of the per-entry and remaining-total caps is smaller.
        var cap = Math.Min(entryCap, remainingBudget);
        // Example: with 200 MB already accepted the cap is min(64 MB, 56 MB) = 56 MB; with 256 MB
        // accepted it is 0 and the entry is refused unread.
        if (cap <= 0) return null;
        using var stream = entry.Open();
        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
            // Checked before writing, so the memory stream never holds more than the cap; at most
            // one 80 KB chunk is read past it.
            if (total > cap) return null;
            ms.Write(buffer, 0, read);
        }
        return ms.ToArray();
    }

    /// <summary>GitHub zips extract with a single wrapper directory. If all entries share
    /// one leading dir and <c>{dir}/mod.json</c> exists, the wrapper is shed.</summary>
    static Dictionary<string, byte[]> StripWrapperDir(Dictionary<string, byte[]> files)
    {
        // A root-level mod.json means the archive is already in bundle shape.
        if (files.Count == 0 || files.ContainsKey("mod.json")) return files;
        string? prefix = null;
        foreach (var key in files.Keys)
        {
            var slash = key.IndexOf('/');
            if (slash < 1) return files; // an entry at top level, or a rooted name: no stripping
            var head = key[..(slash + 1)];
            if (prefix is null) prefix = head;
            else if (prefix != head) return files; // more than one top-level dir
        }
        // One shared directory is not enough on its own; without its mod.json the layout is left
        // as is.
        if (prefix is null || !files.ContainsKey(prefix + "mod.json"))
        {
            return files;
        }
        var stripped = new Dictionary<string, byte[]>(files.Count);
        foreach (var (key, value) in files)
        {
            // Example: "repo-main/parts/a.png" becomes "parts/a.png".
            stripped[key[prefix.Length..]] = value;
        }
        return stripped;
    }

}
