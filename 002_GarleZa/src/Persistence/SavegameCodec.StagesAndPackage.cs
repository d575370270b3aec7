/*
 * Reads stage lists and flight log entries out of save JSON, with small helpers for colours, id
 * lists, face directions and two-number pairs. It also writes and reads the world archive, a zip
 * holding save.json plus one mods/<hash>.spacemod entry for each required mod. Export resolves the
 * world's content without downloads and streams save.json through a size cap. It then checks each
 * installed mod's bundle hash against its reference before packing it. Import bounds the archive's
 * size and entry count and requires its entry names to match save.json plus the required mods
 * exactly. It then imports each bundle, and on any failure it discards only the mods that this
 * import newly added before rethrowing.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Core.Maths;
using GarleZa.Mods;

namespace GarleZa.Persistence;

public static partial class SavegameCodec
{
    /// <summary>
    /// Returns null, not an empty list, when the node is not an array. Each inner array becomes one
    /// StageSpec, and a stage that is not an array is skipped.
    /// </summary>
    static List<StageSpec>? ParseStages(JsonNode? node)
    {
        if (node is not JsonArray a) return null;
        // A bare string is a part id; an object carries {id, action | off | forceOn}, or the stage's
        // sasCalibration. Anything else is ignored.
        var list = new List<StageSpec>();
        foreach (var stageNode in a)
        {
            if (stageNode is not JsonArray stage) continue;
            var ids = new List<string>(stage.Count);
            HashSet<string>? off = null;
            HashSet<string>? forceOn = null;
            Dictionary<string, StagedAction>? actions = null;
            double? sasCalibration = null;
            foreach (var entry in stage)
            {
                // A bare non-empty string is taken as a part id with no flags.
                if (entry is JsonValue sv && sv.TryGetValue<string>(out var legacyId) && !string.IsNullOrEmpty(legacyId))
                {
                    ids.Add(legacyId);
                }
                else if (entry is JsonObject obj && obj["id"] is JsonValue idv && idv.TryGetValue<string>(out var sid) && !string.IsNullOrEmpty(sid))
                {
                    // Structured entry: { "id": ..., "action": name } or { "id": ..., "off": bool, "forceOn": bool }.
                    ids.Add(sid);
                    if (obj["action"] is not null)
                    {
                        // An action must be a known name and must not be combined with off or
                        // forceOn, so such an entry throws. Other malformed entries in a stage are
                        // only skipped.
                        if (obj["action"] is not JsonValue actionValue ||
                            !actionValue.TryGetValue<string>(out var actionName) ||
                            !StagedActionNames.TryParse(actionName, out var action) ||
                            obj["off"] is not null || obj["forceOn"] is not null)
                        {
                            throw new SavegameCodecException("Invalid staged action.");
                        }
                        (actions ??= new())[sid] = action;
                    }
                    else if (obj["off"] is JsonValue ov2 && ov2.TryGetValue<bool>(out var isOff) && isOff)
                    {
                        (off ??= new()).Add(sid);
                    }
                    else if (obj["forceOn"] is JsonValue fo && fo.TryGetValue<bool>(out var foVal) && foVal)
                    {
                        (forceOn ??= new()).Add(sid);
                    }
                }
                else if (entry is JsonObject stageObj && stageObj["sasCalibration"] is JsonValue calibration &&
                         calibration.TryGetValue<double>(out var calibrationAngle) &&
                         double.IsFinite(calibrationAngle))
                {
                    // An object that has an id takes the branch above, so a sasCalibration on it
                    // is ignored. If a stage holds several calibration objects, the last finite
                    // one wins.
                    sasCalibration = SasCalibrationAngle.Normalize(calibrationAngle);
                }
            }
            // Missing flags become empty sets and an empty dictionary, so a StageSpec never
            // carries null collections. An empty stage array still yields a StageSpec with no part
            // ids.
            list.Add(new StageSpec
            {
                PartIds = ids,
                OffIds = off ?? (IReadOnlySet<string>)new HashSet<string>(),
                ForceOnIds = forceOn ?? (IReadOnlySet<string>)new HashSet<string>(),
                Actions = actions ?? new(),
                SasCalibration = sasCalibration,
            });
        }
        return list;
    }

    /// <summary>
    /// Unlike ParseStages, a missing or non-array log gives an empty list. Entries without text are
    /// dropped, and a missing t or c becomes 0. Because x and c are read with GetValue, a present
    /// value of the wrong type is not skipped the way a missing one is.
    /// </summary>
    static List<FlightLogLineSnapshot> ParseFlightLog(JsonNode? node)
    {
        var lines = new List<FlightLogLineSnapshot>();
        if (node is not JsonArray a) return lines;
        foreach (var entry in a)
        {
            if (entry is not JsonObject o) continue;
            var text = o["x"]?.GetValue<string>();
            if (string.IsNullOrEmpty(text)) continue;
            lines.Add(new FlightLogLineSnapshot { T = o["t"] is { } t ? JsonNumericValidation.GetFiniteSaveDouble(t) : 0, Category = o["c"]?.GetValue<int>() ?? 0, Text = text });
        }
        return lines;
    }

    /// <summary>
    /// Writes the vector as a two-element [x, y] array, the shape the pair readers below expect.
    /// </summary>
    static JsonArray Vec2ToJson(Vec2D v) => EncodePair(v.X, v.Y);
    static JsonArray EncodePair(double x, double y) { var arr = new JsonArray(); AotJson.Add(arr, x); AotJson.Add(arr, y); return arr; }

    /// <summary>
    /// Numeric values are tried as uint, then int, then long. A negative int keeps its bits, so -1
    /// becomes 0xFFFFFFFF, and a long keeps only its low 32 bits. Strings go through
    /// TryParseColorString, and any other node gives null.
    /// </summary>
    static uint? OptionalColor(JsonNode? node)
    {
        if (node is null) return null;
        if (node is JsonValue value)
        {
            if (value.TryGetValue<uint>(out var unsignedColor)) return unsignedColor;
            if (value.TryGetValue<int>(out var signedColor)) return unchecked((uint)signedColor);
            if (value.TryGetValue<long>(out var longColor)) return unchecked((uint)longColor);
            if (value.TryGetValue<string>(out var text) && TryParseColorString(text, out var parsedColor))
                return parsedColor;
        }
        return null;
    }

    /// <summary>
    /// One leading 0x and then one # are stripped, so both "0xFF336699" and "#336699" are accepted.
    /// Six digits get an opaque alpha, so "#336699" becomes "FF336699", which is 0xFF336699. Other
    /// lengths are parsed as written, so "ABC" gives 0x00000ABC.
    /// </summary>
    static bool TryParseColorString(string value, out uint color)
    {
        var text = value.Trim();
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text[2..];
        if (text.StartsWith("#", StringComparison.Ordinal)) text = text[1..];
        // If alpha is omitted assume fully opaque.
        if (text.Length == 6) text = "FF" + text;
        return uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out color);
    }

    /// <summary>
    /// Always writes 0x plus eight uppercase hex digits, for example 0xFF336699, a form
    /// TryParseColorString accepts.
    /// </summary>
    static string ColorToHex(uint v) => $"0x{v:X8}";

    /// <summary>Read an optional list of non-empty string ids. A missing or wrong-typed key gives an
    /// empty list.</summary>
    static List<string> ReadIdList(JsonNode e, string key)
    {
        var list = new List<string>();
        if (e[key] is JsonArray a)
            foreach (var n in a)
                if (n is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrEmpty(s))
                    list.Add(s);
        return list;
    }

    /// <summary>Parse a saved asset face dir (0..3). Returns -1 when the key is missing, wrong-typed
    /// or out of range.</summary>
    static int SavedFaceDir(JsonNode? node)
    {
        // A non-integer or non-numeric value fails TryGetValue<int> and gives -1, just like a
        // missing key.
        if (node is not JsonValue value || !value.TryGetValue<int>(out var dir)) return -1;
        return SavedFaceDir(dir);
    }
    static int SavedFaceDir(int dir) => dir is >= 0 and <= 3 ? dir : -1;

    /// <summary>
    /// Always required. Anything other than an array of exactly two elements throws, and each
    /// element must pass the finite-number check.
    /// </summary>
    internal static (double X, double Y) ReadRelativityPair(JsonNode? value, string name)
    {
        if (value is not JsonArray array || array.Count != 2)
            throw new SavegameCodecException("relativity." + name + " must be a two-number array.");
        return (JsonNumericValidation.GetFiniteSaveDouble(array[0]), JsonNumericValidation.GetFiniteSaveDouble(array[1]));
    }
    internal static Vec2D ToVec2D((double X, double Y) pair) => new(pair.X, pair.Y);
    /// <summary>
    /// When required is false, a missing or wrongly shaped value gives (0, 0) instead of throwing.
    /// Elements that are present must still be finite.
    /// </summary>
    static (double X, double Y) ReadFormationPair(JsonObject obj, string name, bool required = true)
    {
        if (obj[name] is not JsonArray array || array.Count != 2) {
            if (!required) return (0, 0);
            throw new SavegameCodecException("dormantFormations." + name + " must be a two-number array.");
        }
        return (JsonNumericValidation.GetFiniteSaveDouble(array[0]), JsonNumericValidation.GetFiniteSaveDouble(array[1]));
    }

    internal static PreciseTime ToPreciseTime((double X, double Y) pair) => new(pair.X, pair.Y);
}

public sealed class SavegameCodecException : Exception
{
    public SavegameCodecException(string m) : base(m) { }
}

/// <summary>
/// The import/export archive for a complete world: save.json plus the .spacemod of every mod the save
/// requires, each stored as mods/&lt;content-hash&gt;.spacemod. Both directions enforce fixed size bounds.
/// </summary>
public static class SavegamePackage
{
    /// <summary>
    /// The cap on the whole archive, whether written or read. It counts save.json together with
    /// every mod entry.
    /// </summary>
    public const long MaxBytes = 512L * 1024 * 1024;
    /// <summary>
    /// A separate, smaller cap on save.json alone.
    /// </summary>
    internal const int MaxSaveBytes = 256 * 1024 * 1024;

    public static void Write(Stream destination, Savegame save)
        => Write(destination, save, MaxSaveBytes);

    internal static void Write(Stream destination, Savegame save, int maxSaveBytes)
    {
        // Content is resolved without downloads. Its Installed list decides which mod bundles go
        // into the archive.
        var content = WorldContent.Resolve(save, installed: null, retained: null, allowDownloads: false);
        long total = 0;
        using var archive = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);
        // The running total already includes the bytes of save.json. Each entry is checked before
        // it is created, so an entry that would pass MaxBytes is never written.
        void WriteEntry(string name, byte[] data)
        {
            total += data.Length;
            if (total > MaxBytes) throw new InvalidDataException("World export exceeds 512 MB.");
            using var output = archive.CreateEntry(
                name, CompressionLevel.Fastest).Open();
            output.Write(data);
        }

        total = 0;
        // save.json is written first and streamed through CappedStream. An oversized save
        // therefore aborts while it is being encoded, not after it has been fully buffered.
        using (var output = archive.CreateEntry("save.json", CompressionLevel.Fastest).Open())
        using (var cappedOutput = new CappedStream(output, maxSaveBytes))
        {
            SavegameCodec.EncodeTo(cappedOutput, save);
            total += cappedOutput.Written;
        }
        foreach (var mod in content.Installed)
        {
            // Single throws if no reference, or more than one, carries this mod's id.
            var reference = content.Mods.Single(item => item.Id == mod.Manifest.Id);
            var bundle = WorldModStore.ReadBundle(mod.Directory);
            // The hash is recomputed from the bundle on disk, so files that changed since
            // resolution abort the export. The entry is named by the referenced hash, which is the
            // name Read looks for.
            if (ModPack.ContentHashHex(bundle) != reference.ContentHash)
                throw new InvalidDataException("World content changed during export.");
            WriteEntry("mods/" + reference.ContentHash + ".spacemod", ModPack.Pack(bundle));
        }
    }

    /// <summary>A write-only wrapper for the save.json entry stream that rejects a save once it grows
    /// beyond the given cap.</summary>
    sealed class CappedStream : Stream
    {
        readonly Stream _inner;
        readonly long _cap;
        internal long Written { get; private set; }
        internal CappedStream(Stream inner, long cap) { _inner = inner; _cap = cap; }
        /// <summary>
        /// The array overload goes through the span overload, so both write paths are counted
        /// against the cap.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // The check runs before forwarding, so the inner stream never receives a write that
            // would cross the cap. Integer division gives whole MB, so a 256 MiB cap reports "256
            // MB".
            if (Written + buffer.Length > _cap) throw new InvalidDataException($"Save exceeds {_cap / (1024 * 1024)} MB.");
            _inner.Write(buffer);
            Written += buffer.Length;
        }
        public override void Flush() => _inner.Flush();
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => Written;
        /// <summary>
        /// Position mirrors the byte count written so far, and it cannot be set.
        /// </summary>
        public override long Position { get => Written; set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    public static Savegame Read(Stream source) => Read(source, MaxSaveBytes);

    internal static Savegame Read(Stream source, int maxSaveBytes)
    {
        // Reading Length needs a seekable source. This check rejects an oversized archive before
        // the zip is parsed.
        if (source.Length > MaxBytes) throw new InvalidDataException("World archive exceeds 512 MB.");
        using var archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: true);
        // With save.json taking one slot, this leaves room for at most 64 mod entries.
        if (archive.Entries.Count > 65)
            throw new InvalidDataException("World archive contains too many entries.");
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        long declared = 0;
        foreach (var entry in archive.Entries)
        {
            // Declared uncompressed sizes are summed against MaxBytes, and negative lengths are
            // rejected. TryAdd also rejects duplicate entry names.
            declared += entry.Length;
            if (entry.Length < 0 || declared > MaxBytes || !entries.TryAdd(entry.FullName, entry))
                throw new InvalidDataException("World archive contains duplicate or oversized entries.");
        }
        if (!entries.TryGetValue("save.json", out var saveEntry))
            throw new InvalidDataException("World archive is missing save.json.");
        // Reads exactly the declared length and then requires end of stream, so data longer than
        // the header claims is rejected. Data that is shorter makes ReadExactly throw.
        byte[] ReadEntry(ZipArchiveEntry entry, long limit)
        {
            if (entry.Length > limit) throw new InvalidDataException("World archive entry is too large.");
            using var input = entry.Open();
            var data = new byte[checked((int)entry.Length)];
            input.ReadExactly(data);
            if (input.ReadByte() != -1) throw new InvalidDataException("World archive entry has an invalid length.");
            return data;
        }

        // The save is decoded before any mod, since its RequiredMods decides which entries must
        // exist.
        var save = SavegameCodec.DecodeUtf8(ReadEntry(saveEntry, maxSaveBytes));
        // SetEquals requires the archive to hold exactly save.json plus one entry per distinct
        // required hash. Any extra or missing entry fails. Two required mods that share a hash
        // need only one entry.
        var expected = save.RequiredMods.Select(mod => "mods/" + mod.ContentHash + ".spacemod").ToHashSet(StringComparer.Ordinal);
        expected.Add("save.json");
        if (!expected.SetEquals(entries.Keys))
            throw new InvalidDataException("World archive contains missing or unexpected content.");

        var store = new WorldModStore(null);
        var added = new List<WorldModReference>();
        try
        {
            foreach (var mod in save.RequiredMods)
            {
                var entryName = "mods/" + mod.ContentHash + ".spacemod";
                var bundle = ModPack.Unpack(ReadEntry(entries[entryName], 256L * 1024 * 1024));
                // Retention is checked before Import, so the rollback list holds only mods that
                // this import brought in.
                var wasRetained = store.IsRetained(mod);
                store.Import(mod, bundle);
                if (!wasRetained) added.Add(mod);
            }
            // Resolving again after the imports, still without downloads, means a failure here
            // also triggers the rollback below.
            WorldContent.Resolve(save, installed: null, retained: null, allowDownloads: false);
        }
        catch
        {
            // Discard errors are swallowed, so the bare throw rethrows the original exception with
            // its stack intact.
            foreach (var mod in added)
            {
                try { store.Discard(mod); } catch (Exception) { }
            }
            throw;
        }
        return save;
    }
}
