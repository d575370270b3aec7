/*
 * Reads image dimensions from PNG, WebP or JPEG headers without decoding pixels, works out which
 * installed mods supply the parts of a saved blueprint that the built-in catalog cannot resolve,
 * and caches assets that can be loaded on demand. TryRead tries the PNG reader first, then WebP by
 * its RIFF signature, then JPEG by its start marker, and each parser bounds-checks chunk or
 * segment lengths before slicing. HeldBy deduplicates unresolved parts and matches them against
 * the "parts" JSON of each manifest by id or alias. LazyAssetMap keeps eager values and loaders
 * side by side and remembers failed loads.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Mods;

public static class ImageFileHeader
{
    /// <summary>
    /// Empty inputs and inputs over 64 MiB are rejected before any format is probed.
    /// </summary>
    public const int MaxFileBytes = 64 * 1024 * 1024;
    public static bool TryRead(byte[] bytes, out string format, out int width, out int height)
    {
        format = ""; width = height = 0;
        if (bytes.Length == 0 || bytes.Length > MaxFileBytes)
        {
            return false;
        }
        if (ModAssetPathPolicy.TryReadPngDimensions(bytes, out width, out height))
        {
            format = "png";
            return true;
        }
        ReadOnlySpan<byte> b = bytes;
        // A RIFF file puts the four-byte size field between "RIFF" and "WEBP"; ReadWebp checks
        // that field.
        if (b.Length >= 12 && b[..4].SequenceEqual("RIFF"u8) && b[8..12].SequenceEqual("WEBP"u8))
        {
            format = "webp";
            return ReadWebp(b, out width, out height);
        }
        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
        {
            format = "jpeg";
            return ReadJpeg(b, out width, out height);
        }
        return false;
    }

    static bool ReadWebp(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = height = 0;
        // The RIFF size counts the bytes after the first 8, so it must match the array exactly: a
        // 100-byte file needs 92. The ulong math keeps a field near uint.MaxValue from wrapping.
        if ((ulong)BinaryPrimitives.ReadUInt32LittleEndian(data[4..8]) + 8 != (ulong)data.Length)
        {
            return false;
        }
        int canvasWidth = 0, canvasHeight = 0; int offset = 12;
        while (offset < data.Length)
        {
            if (data.Length - offset < 8)
            {
                return false;
            }
            var kind = data[offset..(offset + 4)];
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(data[(offset + 4)..(offset + 8)]);
            // Chunk payloads are padded to an even length, and the check uses ulong so a huge size
            // cannot wrap. Once it passes, the (int)size casts below are in range.
            ulong padded = (ulong)size + (size & 1);
            if (padded > (ulong)(data.Length - offset - 8))
            {
                return false;
            }
            var chunk = data[(offset + 8)..(offset + 8 + (int)size)];
            if (kind.SequenceEqual("VP8X"u8))
            {
                // VP8X must be the first chunk and exactly 10 bytes long, and its animation flag
                // (0x02) must be clear. Canvas sizes are stored minus one as 24-bit little-endian
                // values, so bytes FF 00 00 give 256.
                if (offset != 12 || size != 10 || (chunk[0] & 0x02) != 0)
                {
                    return false;
                }
                canvasWidth = 1 + Read24(chunk[4..7]);
                canvasHeight = 1 + Read24(chunk[7..10]);
            }
            else if (kind.SequenceEqual("ANIM"u8) || kind.SequenceEqual("ANMF"u8))
            {
                return false;
            }
            else if (kind.SequenceEqual("VP8 "u8))
            {
                // Setting width != 0 rejects a second image chunk. A lossy frame must be a key
                // frame (tag bit 0 clear) with start code 9D 01 2A. Its 14-bit sizes drop the two
                // scale bits, so 0x0280 gives 640.
                if (width != 0 || size < 10 || (chunk[0] & 0x01) != 0 || chunk[3] != 0x9D || chunk[4] != 0x01 || chunk[5] != 0x2A)
                {
                    return false;
                }
                width = BinaryPrimitives.ReadUInt16LittleEndian(chunk[6..8]) & 0x3FFF;
                height = BinaryPrimitives.ReadUInt16LittleEndian(chunk[8..10]) & 0x3FFF;
            }
            else if (kind.SequenceEqual("VP8L"u8))
            {
                // The lossless signature byte is 0x2F, followed by 14 bits of width-1, 14 bits of
                // height-1, one alpha bit and three version bits that must be zero. A low field of
                // 0x00FF gives width 256.
                if (width != 0 || size < 5 || chunk[0] != 0x2F || (chunk[4] & 0xE0) != 0)
                {
                    return false;
                }
                uint bits = BinaryPrimitives.ReadUInt32LittleEndian(chunk[1..5]);
                width = (int)(bits & 0x3FFFu) + 1; height = (int)((bits >> 14) & 0x3FFFu) + 1;
            }
            offset += 8 + (int)padded;
        }
        // An image chunk is required, and when VP8X was present its canvas must equal the
        // bitstream size.
        return width > 0 && height > 0 && (canvasWidth == 0 || (canvasWidth == width && canvasHeight == height));
    }
    static int Read24(ReadOnlySpan<byte> data) => data[0] | (data[1] << 8) | (data[2] << 16);
    static bool ReadJpeg(ReadOnlySpan<byte> data, out int width, out int height)
    {
        // Starts past the two-byte SOI marker.
        width = height = 0; int offset = 2;
        while (offset < data.Length)
        {
            if (data[offset++] != 0xFF)
            {
                return false;
            }
            // Extra 0xFF fill bytes before a marker code are skipped.
            while (offset < data.Length && data[offset] == 0xFF)
            {
                offset++;
            }
            if (offset >= data.Length)
            {
                return false;
            }
            byte marker = data[offset++];
            // Reaching EOI or SOS before any frame header means no size can be read, and marker 00
            // is not a valid marker.
            if (marker == 0 || marker is 0xD9 or 0xDA)
            {
                return false;
            }
            // RSTn and TEM are standalone markers with no length field.
            if (marker is >= 0xD0 and <= 0xD7 || marker == 0x01)
            {
                continue;
            }
            if (data.Length - offset < 2)
            {
                return false;
            }
            // The big-endian length includes its own two bytes, so offset + length lands on the
            // next marker.
            int length = BinaryPrimitives.ReadUInt16BigEndian(data[offset..(offset + 2)]);
            if (length < 2 || length > data.Length - offset)
            {
                return false;
            }
            // SOFn markers are C0–CF except C4, C8 and CC. The frame header is length(2),
            // precision(1), height(2), width(2), so length >= 8 keeps offset + 7 in range. A zero
            // height is rejected.
            if (marker is >= 0xC0 and <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC))
            {
                if (length < 8)
                {
                    return false;
                }
                height = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 3)..(offset + 5)]);
                width = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 5)..(offset + 7)]);
                return width > 0 && height > 0;
            }
            offset += length;
        }
        return false;
    }
}

public static class InstalledModParts
{
    public static IReadOnlyList<HeldModPart> HeldBy(GridBlueprint saved, IReadOnlyList<InstalledMod> installed)
    {
        // Both collections are created lazily, so a blueprint with no mod parts allocates nothing.
        List<HeldModPart> result = null; HashSet<(string, string)> seen = null;
        foreach (var part in saved.Parts)
        {
            var resolved = GarleZa.Core.Rocket.Parts.PartCatalog.Resolve(part);
            if (resolved is not null)
            {
                continue;
            }
            // If the family is known but the variant did not resolve, the variant is looked up.
            // For an unknown family the variant is dropped and the family alone is matched.
            bool familyKnown = GarleZa.Core.Rocket.Parts.PartCatalog.TryById(part.CatalogId) is not null;
            string variant = familyKnown ? part.VariantId : null;
            if (familyKnown && variant is null)
            {
                continue;
            }
            // Each (family, variant) pair is looked up only once.
            if (!(seen ??= new()).Add((part.CatalogId, variant)))
            {
                continue;
            }
            var entry = Find(installed, part.CatalogId, variant);
            if (entry is not null)
            {
                (result ??= new()).Add(entry);
            }
        }
        return result ?? (IReadOnlyList<HeldModPart>)System.Array.Empty<HeldModPart>();
    }

    static HeldModPart Find(IReadOnlyList<InstalledMod> installed, string family, string variant)
    {
        // A "_half" id also matches entries that answer to its base, so "tank_half" finds "tank",
        // while the result keeps the "_half" id.
        string halfBase = family.EndsWith("_half", System.StringComparison.Ordinal)
            ? family[..^"_half".Length]
            : null;
        for (int i = 0; i < installed.Count; i++)
        {
            var manifest = installed[i].Manifest;
            // The first matching entry in install order wins. With a variant, an entry lacking
            // that key is passed over and the search continues.
            foreach (var node in manifest.Parts)
            {
                if (node is not JsonObject item || (!Answers(item, family) && (halfBase is null || !Answers(item, halfBase))))
                {
                    continue;
                }
                string name = Text(item, "name") ?? family;
                if (variant is null)
                {
                    return new(family, null, name, manifest.Name);
                }
                if (VariantName(item, variant, out var represented))
                {
                    // The variant's name is appended to the part name when present, e.g. "Tank
                    // Blue".
                    return new(family, variant, represented is null ? name : $"{name} {represented}", manifest.Name);
                }
            }
        }
        return null;
    }

    static bool Answers(JsonObject item, string id)
    {
        // The match is exact ordinal equality against "id" or any string alias.
        if (Text(item, "id") == id)
            return true;
        if (item["aliases"] is not JsonArray aliases) return false;
        foreach (var node in aliases)
            if (node is JsonValue v && v.TryGetValue<string>(out var alias) && alias == id) return true;
        return false;
    }
    static bool VariantName(JsonObject item, string key, out string name)
    {
        name = null;
        if (item["variants"] is not JsonArray variants) return false;
        foreach (var node in variants)
        {
            if (node is not JsonObject variant || Text(variant, "key") != key) continue;
            name = Text(variant, "name");
            return true;
        }
        return false;
    }
    /// <summary>
    /// Only non-blank string values count. Numbers, objects and whitespace give null.
    /// </summary>
    static string Text(JsonObject item, string key) => item[key] is JsonValue v && v.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text) ? text : null;
}

public sealed class LazyAssetMap<T> where T : class
{
    readonly Dictionary<string, T> _values = new();
    readonly Dictionary<string, System.Func<T>> _loaders = new();
    /// <summary>
    /// Ids whose loader returned null, so that loader is not run again.
    /// </summary>
    readonly HashSet<string> _failed = new();

    public void Register(string id, T value)
    {
        // A plain value drops any loader, so ReleaseLoaded will never evict it.
        _loaders.Remove(id); _failed.Remove(id); _values[id] = value;
    }
    /// <summary>
    /// The loader is kept alongside the value so it can reload after ReleaseLoaded.
    /// </summary>
    public void RegisterRetained(string id, T value, System.Func<T> loader)
    {
        _failed.Remove(id); _values[id] = value; _loaders[id] = loader;
    }
    public void RegisterLoader(string id, System.Func<T> loader)
    {
        _values.Remove(id); _failed.Remove(id); _loaders[id] = loader;
    }
    public T For(string id)
    {
        if (_values.TryGetValue(id, out T value)) return value;
        // A failed id returns null until Register*, Remove or Clear resets it.
        if (_failed.Contains(id) || !_loaders.TryGetValue(id, out var loader)) return null;
        // If the loader throws, the exception propagates and the id is neither cached nor marked
        // failed.
        value = loader();
        if (value is null) _failed.Add(id);
        else _values[id] = value;
        return value;
    }
    public IReadOnlyDictionary<string, T> LoadAll()
    {
        // Returns the live dictionary, which also includes plain registered values and reflects
        // later changes.
        foreach (string id in _loaders.Keys) For(id);
        return _values;
    }
    /// <summary>
    /// This is also true for ids whose loader failed.
    /// </summary>
    public bool Contains(string id) => _values.ContainsKey(id) || _loaders.ContainsKey(id);
    public void Remove(string id)
    {
        _values.Remove(id); _loaders.Remove(id); _failed.Remove(id);
    }
    public void ReleaseLoaded()
    {
        // Only loader-backed values are evicted. Failure marks stay in place.
        foreach (string id in _loaders.Keys) _values.Remove(id);
    }
    public void Clear()
    {
        _values.Clear(); _loaders.Clear(); _failed.Clear();
    }
}
