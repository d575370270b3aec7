/*
 * Bakes alpha-silhouette geometry for every stock part definition and every stock part PNG, once
 * per texture compression format, and writes or verifies the encoded files plus a JSON manifest in
 * an output directory. Run proceeds only when headless, with RF_DATA_ROOT set and an absolute
 * output path. For each input it swaps in the imported runtime texture, derives a key from the
 * inputs, reuses stored geometry or computes it, and round-trips it through the codec before
 * recording it. Textures loaded during a run are owned by it and disposed at the end. In check
 * mode nothing is written and every file must already match byte for byte.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Godot;
using GarleZa.Core.Assets;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Persistence;
using FileAccess = Godot.FileAccess;

namespace GarleZa.Dev;

public partial class PartAlphaBake : Node
{
    /// <summary>
    /// Yields each catalog family, then a copy of each variant that carries its own definition
    /// tagged with the variant key, then the family's entries from PartVariants.
    /// </summary>
    internal static IEnumerable<PartDef> Definitions()
    {
        foreach (var family in PartCatalog.All)
        {
            yield return family;
            foreach (var variation in family.Variants)
            {
                if (variation.Definition is { } definition)
                {
                    yield return new PartDef(definition) { VariantKey = variation.Key };
                }
            }
            foreach (var legacy in PartVariants.EntriesOf(family)) yield return legacy;
        }
    }

    /// <summary>
    /// Ordinal sorting fixes the texture pass order, and with it the manifest order, regardless of
    /// how files are enumerated.
    /// </summary>
    internal static List<string> TextureSources()
    {
        var files = GodotResourceFiles.Recursive("res://assets/parts", ".png");
        files.AddRange(GodotResourceFiles.Recursive("res://assets/procedural_parts", ".png"));
        files.Sort(StringComparer.Ordinal);
        return files;
    }

    /// <summary>
    /// Returns false without touching output when a precondition fails; any exception during the
    /// bake is printed and also yields false.
    /// </summary>
    public bool Run(string output, bool check)
    {
        if (DisplayServer.GetName() != "headless" || string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT")) ||
            !Path.IsPathFullyQualified(output)) return false;
        // owned maps an import payload path to its loaded texture so each payload loads once
        // across both formats; files maps an input key to encoded bytes, while entries keeps one
        // manifest row per input and format, so rows may share a key.
        var owned = new Dictionary<string, CompressedTexture2D>(StringComparer.Ordinal);
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var entries = new List<(string Kind, string Name, string Format, string Key)>();
        var stopwatch = Stopwatch.StartNew();
        var logInputs = OS.GetCmdlineUserArgs().Contains("--alpha-log-inputs");
        var reuseUnchanged = OS.GetCmdlineUserArgs().Contains("--alpha-reuse-unchanged"); var reused = 0;
        try
        {
            var textures = TextureSources();
            if (textures.Count == 0) throw new InvalidDataException("No stock part art found.");
            // Entries accumulate across formats, so the count printed at the end of the astc pass
            // includes the bptc rows.
            foreach (var format in new[] { "bptc", "astc" })
            {
                foreach (var part in Definitions().OrderBy(part => part.Id, StringComparer.Ordinal))
                {
                    if (logInputs) GD.Print("PART_ALPHA_INPUT ", format, " part ", PartArtKey.For(part));
                    var inputs = PartAlphaInputs.For(part);
                    // Missing art fails the whole run instead of baking a silhouette from absent
                    // pixels.
                    if (part.TextureRef is not null && inputs.MainTexture is null) throw new InvalidDataException("Missing part texture: " + part.Id);
                    if (part.LayeredArt is not null && inputs.RotorTexture is null) throw new InvalidDataException("Missing layered art: " + part.Id);
                    if (part.Deploy is not null)
                    {
                        var pieces = DeployableArtCache.For(PartArtKey.For(part));
                        foreach (var piece in part.Deploy.Pieces)
                        {
                            if (!string.IsNullOrEmpty(piece.Texture) && (pieces is null || !pieces.ContainsKey(piece.Id))) throw new InvalidDataException("Missing deploy art: " + part.Id + "/" + piece.Id);
                        }
                    }
                    // Geometry is taken from the compressed payload for this format, not the
                    // editor source, so the key and shape follow the runtime texture.
                    inputs = inputs.SelectTextures(original => RuntimeTexture(original, format));
                    // The decode batch stays open until the end of this part's iteration, covering
                    // key derivation and computation.
                    using var batch = PartAlphaSilhouettes.BeginDecodeBatch();
                    var key = PartAlphaBakedCache.KeyFor(inputs);
                    // Reusable returns null when reuse is off or no stored file exists, which
                    // falls through to a fresh computation.
                    var geometry = Reusable(key) ?? PartAlphaBakedCache.FromEntry(PartAlphaSilhouettes.Compute(inputs));
                    Add("part", PartArtKey.For(part), format, key, geometry);
                }
                foreach (var path in textures)
                {
                    if (logInputs) GD.Print("PART_ALPHA_INPUT ", format, " texture ", path);
                    if (!FileAccess.FileExists(path)) throw new InvalidDataException("Missing source pixels: " + path);
                    var original = ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse) ?? throw new InvalidDataException("Missing texture: " + path);
                    var inputs = RuntimeTexture(original, format);
                    var key = PartAlphaBakedCache.KeyFor(inputs);
                    // Plain textures only carry region points; the other two geometry slots stay
                    // null.
                    var geometry = Reusable(key) ?? new VisualAlphaGeometry(null, null, PartAlphaBakedCache.ToPoints(PartAlphaSilhouettes.ComputeTextureRegions(inputs)));
                    Add("texture", path, format, key, geometry);
                }
                GD.Print("PART_ALPHA_BAKE_FORMAT ", format, " entries=", entries.Count);
            }
            using var manifest = new MemoryStream();
            using (var writer = new Utf8JsonWriter(manifest, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                writer.WriteNumber("version", 1);
                writer.WriteStartArray("entries");
                foreach (var entry in entries)
                {
                    writer.WriteStartObject();
                    writer.WriteString("kind", entry.Kind); writer.WriteString("name", entry.Name); writer.WriteString("format", entry.Format);
                    // Hash and size come from files by key, so rows that share a key report
                    // identical values.
                    writer.WriteString("key", entry.Key); writer.WriteString("sha256", Convert.ToHexString(SHA256.HashData(files[entry.Key])).ToLowerInvariant());
                    writer.WriteNumber("bytes", files[entry.Key].Length); writer.WriteEndObject();
                }
                writer.WriteEndArray(); writer.WriteEndObject();
            }
            // In check mode the directory is not created; if it is absent, the first WriteOrCheck
            // throws.
            if (!check) Directory.CreateDirectory(output);
            foreach (var item in files) WriteOrCheck(item.Key + ".alphageom", item.Value);
            WriteOrCheck("manifest.json", manifest.ToArray());
            // Any leftover .alphageom not produced by this run fails both modes, catching stale
            // output from removed inputs; in write mode the new files are already on disk by then.
            var expected = files.Keys.Select(key => key + ".alphageom").ToHashSet(StringComparer.Ordinal);
            foreach (var path in Directory.EnumerateFiles(output, "*.alphageom"))
                if (!expected.Contains(Path.GetFileName(path))) throw new InvalidDataException("Unexpected generated file; regenerate into an empty directory: " + path);
            GD.Print($"PART_ALPHA_BAKE_PASS check={check} entries={entries.Count} files={files.Count} bytes={files.Values.Sum(bytes => (long)bytes.Length)} reused={reused} elapsedMs={stopwatch.Elapsed.TotalMilliseconds:F1}");
            return true;
        }
        catch (Exception exc)
        {
            GD.PrintErr("PART_ALPHA_BAKE_FAIL ", exc); return false;
        }
        finally
        {
            foreach (var texture in owned.Values) texture.Dispose();
        }

        // Reads the .import sidecar's remap section: a plain "path" key wins, otherwise
        // "path.astc" or "path.bptc" is required, matching the format argument.
        Texture2D RuntimeTexture(Texture2D original, string format)
        {
            var source = original.ResourcePath;
            if (!source.StartsWith("res://assets/", StringComparison.Ordinal)) throw new InvalidDataException("Unbakeable stock texture: " + source);
            using var config = new ConfigFile();
            if (config.Load(source + ".import") != Error.Ok) throw new InvalidDataException("Missing texture import: " + source);
            var remapKey = config.HasSectionKey("remap", "path") ? "path" : "path." + format;
            if (!config.HasSectionKey("remap", remapKey)) throw new InvalidDataException("Missing " + format + " import: " + source);
            var payload = config.GetValue("remap", remapKey).AsString();
            // Cached by payload path, so a payload shared by several parts or textures is loaded
            // only once.
            if (owned.TryGetValue(payload, out var cached)) return cached;
            var texture = new CompressedTexture2D();
            if (texture.Load(payload) != Error.Ok)
            {
                // Disposed before throwing because a texture that failed to load is never added to
                // owned and would escape the cleanup in finally.
                texture.Dispose();
                throw new InvalidDataException("Unreadable texture payload: " + payload);
            }
            owned.Add(payload, texture);
            return texture;
        }

        VisualAlphaGeometry? Reusable(string? key)
        {
            if (!reuseUnchanged || key is null) return null;
            var source = "res://assets/part_geometry/" + key + ".alphageom";
            if (!FileAccess.FileExists(source)) return null;
            using var stored = FileAccess.Open(source, FileAccess.ModeFlags.Read) ?? throw new InvalidDataException("Unreadable cached geometry: " + source);
            var bytes = stored.GetBuffer((long)stored.GetLength());
            var geometry = VisualAlphaGeometryCodec.Decode(bytes, key);
            reused++; return geometry;
        }

        // Encodes the geometry, decodes it, and for parts normalizes it through ToEntry and
        // FromEntry; re-encoding must give identical bytes, so stored data survives the runtime
        // cache path unchanged.
        void Add(string kind, string name, string format, string? key, VisualAlphaGeometry geometry)
        {
            if (key is null) throw new InvalidDataException("No immutable input key: " + name);
            var bytes = VisualAlphaGeometryCodec.Encode(key, geometry);
            var decoded = VisualAlphaGeometryCodec.Decode(bytes, key);
            var expected = kind == "part" ? PartAlphaBakedCache.FromEntry(PartAlphaBakedCache.ToEntry(decoded)) : decoded;
            if (!bytes.AsSpan().SequenceEqual(VisualAlphaGeometryCodec.Encode(key, expected))) throw new InvalidDataException("Geometry round-trip differs: " + name);
            // A key seen before, for example a payload shared by two parts, must produce identical
            // bytes, otherwise the single file for that key would be ambiguous.
            if (files.TryGetValue(key, out var previous) && !previous.AsSpan().SequenceEqual(bytes)) throw new InvalidDataException("Same input produced different geometry: " + name);
            files[key] = bytes; entries.Add((kind, name, format, key));
        }

        // Writes the bytes in normal mode; in check mode it compares them with the existing file,
        // and a missing file or any byte difference throws.
        void WriteOrCheck(string name, byte[] bytes)
        {
            var path = Path.Combine(output, name);
            if (check)
            {
                if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes)) throw new InvalidDataException("Stale or missing generated geometry: " + path);
            }
            else File.WriteAllBytes(path, bytes);
        }
    }
}
