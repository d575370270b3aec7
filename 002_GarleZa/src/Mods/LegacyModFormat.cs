using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Assets;
using GarleZa.Persistence;

namespace GarleZa.Mods
{
    /// <summary>
    /// The schemaVersion 1 to 3 mod: every definition in one mod.json, its assets in flat
    /// folders beside it, converted to the folder layout.
    /// </summary>
    public static class LegacyModFormat
    {
        // entryFx keeps its colors as "r g b intensity" strings.
        const string EntryFxKey = "entryFx";

        // The only color fields holding an array: [r, g, b] as 0..1. The generic color rule
        // leaves an array alone, so these are tried after it.
        static readonly HashSet<string> RgbArrayColorKeys = new(StringComparer.Ordinal) { "coolColor", "hotColor", "boltColor" };

        // ----------------------------------------------------------------------
        // Which format a file set is in
        // ----------------------------------------------------------------------
        /// <summary>True only when mod.json exists and declares schemaVersion 1..3. A broken
        /// mod.json is neither: the folder format gives it an error of its own.</summary>
        public static bool IsLegacy(IReadOnlyDictionary<string, byte[]> files)
        {
            if (!files.TryGetValue("mod.json", out var manifestBytes)) return false;
            try
            {
                // schemaVersion must be an integer from 1 to 3; the string "2" does not count.
                return JsonNode.Parse(manifestBytes) is JsonObject o
                    && o["schemaVersion"] is JsonValue ver
                    && ver.TryGetValue<int>(out var n)
                    && n is >= 1 and < 4;
            }
            catch (JsonException) { return false; }
        }

        // ----------------------------------------------------------------------
        // Converting a file set
        // ----------------------------------------------------------------------
        /// <summary>The folder-format files for a legacy file set. Null when it cannot be done
        /// cleanly, with the reasons in <paramref name="errors"/>.</summary>
        public static Dictionary<string, byte[]> TryConvert(IReadOnlyDictionary<string, byte[]> files, Core.Codec.CodecErrors errors)
        {
            // The caller must have checked IsLegacy first. A missing mod.json throws here, and so
            // does malformed JSON.
            if (JsonNode.Parse(files["mod.json"]) is not JsonObject combined)
            {
                errors.Add("mod.json must hold a JSON object");
                return null!;
            }
            combined.Remove("schemaVersion");

            // Longest first, so a body can never be assigned to a shorter ID's family.
            var bodyIds = new List<string>();
            if (combined["bodies"] is JsonArray bodies)
                foreach (var node in bodies)
                    if (node?["id"] is JsonValue v && v.TryGetValue<string>(out var id))
                        bodyIds.Add(id);
            // With the IDs "moon" and "moon.alt", the file "moon.alt.glow.png" must be checked
            // against "moon.alt" before "moon.", or it lands in moon's folder.
            bodyIds.Sort((a, b) => b.Length.CompareTo(a.Length));

            var moved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in files.Keys)
            {
                if (path == "mod.json") continue;
                string? to = NewPath(path, bodyIds, combined);
                // Every unmatched path is reported before giving up, not just the first.
                if (to == null) { errors.Add($"\"{path}\" does not match the old mod layout"); continue; }
                moved[path] = to;
            }
            if (errors.IsNotEmpty) return null!;

            // mod.json's references are rewritten as one tree. A sidecar .json reaches its
            // neighbours only by name ("baseline": "saturateTank.json"), which no walk of
            // mod.json can see, so those are rewritten in their own files below.
            RewriteRefs(combined, moved);

            ConvertColors(combined);

            // Both checks are needed because a manifest may come back together with errors.
            ModManifest? manifest = ModManifest.TryFromJson(combined, errors);
            if (manifest == null || errors.IsNotEmpty) return null!;

            var output = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            // An ArgumentException from DefinitionFiles becomes a conversion error, and no output
            // is returned.
            try { foreach (var pair in ModLayout.DefinitionFiles(manifest)) output[pair.Key] = pair.Value; }
            catch (ArgumentException e) { errors.Add(e.Message); return null!; }

            // Collisions other than the one just checked: "My_Body" and "My Body" both become
            // "bodies/My_Body.json", and two legacy files may only ever meet through a rename.
            var taken = new HashSet<string>(output.Keys, StringComparer.OrdinalIgnoreCase);
            // taken starts with the definition files and ignores case. A moved file that meets one
            // of them, or another moved file, in any casing is therefore an error rather than an
            // overwrite.
            foreach (var (from, to) in moved)
                if (!taken.Add(to))
                    errors.Add($"\"{from}\" and another file both convert to \"{to}\"");
                else
                    output[to] = to.EndsWith(".json", StringComparison.Ordinal) ? RewriteSidecarRefs(files[from], moved) : files[from];

            return errors.IsNotEmpty ? null! : output;
        }

        /// <summary>
        /// Converts one mod folder on disk in place. The converted tree is built in a hidden
        /// sibling and swapped in, so a failure leaves the folder exactly as it was.
        /// Returns a status line, or null when the folder was already in the new format.
        ///
        /// When <paramref name="moveDrafts"/> is set, the old drafts are written to
        /// <paramref name="draftDirectory"/>, the user's data folder.
        /// </summary>
        public static string ConvertInstall(string versionDir, string? draftDirectory, bool moveDrafts)
        {
            Dictionary<string, byte[]> old;
            Dictionary<string, byte[]>? converted;
            Core.Codec.CodecErrors errors = new();
            try
            {
                old = ReadOldFolder(versionDir)!;
                // A folder with no mod.json, with a nested folder, or with a schemaVersion outside
                // 1..3 is reported as already converted.
                if (old == null || !IsLegacy(old)) return null!;
                converted = TryConvert(old, errors);
            }
            catch (Exception e) { return Path.GetFileName(versionDir) + " kept in the old format: " + e.Message; }
            if (converted == null) return Path.GetFileName(versionDir) + " kept in the old format: " + string.Join("; ", errors.ToList());

            string modId = Path.GetFileName(versionDir);
            // A random suffix keeps this folder from colliding with one left behind by an earlier
            // failed run.
            string built = Path.Combine(Path.GetDirectoryName(versionDir)!, $".converting-{modId}-{Guid.NewGuid():N}");
            // Both temporary folders sit in versionDir's parent, so each Directory.Move stays on
            // one volume and is a rename, not a copy.
            string retired = versionDir + ".trash-" + Guid.NewGuid().ToString("N");
            try
            {
                foreach (var (relative, bytes) in converted)
                {
                    string target = Path.Combine(built, relative.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    AppPaths.WriteAllBytesAtomic(target, bytes);
                }
                // The .body-studio folder starts with a dot, so it is not in the converted tree
                // and leaves with the retired folder. The drafts must be written out before the
                // swap or they are lost.
                if (moveDrafts) ConvertDrafts(Path.Combine(versionDir, ".body-studio"), draftDirectory!);

                // Both are plain renames: the converted tree is built entirely outside the
                // folder, and whichever rename fails, the original is put back.
                Directory.Move(versionDir, retired);
                Directory.Move(built, versionDir);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // The original is restored only when the first rename went through and the second
                // did not, so versionDir is missing and retired holds the original.
                if (!Directory.Exists(versionDir) && Directory.Exists(retired))
                    Directory.Move(retired, versionDir);
                // The half-built tree is removed so that nothing from this attempt remains.
                if (Directory.Exists(built))
                    Directory.Delete(built, recursive: true);
                return modId + " kept in the old format: " + e.Message;
            }

            // The swap has already succeeded. A retired folder that cannot be deleted is left
            // behind without undoing the conversion.
            try { Directory.Delete(retired, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return modId + " converted to the folder layout";
        }

        static Dictionary<string, byte[]>? ReadOldFolder(string versionDir)
        {
            string manifest = Path.Combine(versionDir, "mod.json");
            if (!File.Exists(manifest)) return null;
            var files = new Dictionary<string, byte[]>(StringComparer.Ordinal) { ["mod.json"] = File.ReadAllBytes(manifest) };
            // Other top-level files are read too, so the conversion reports them rather than
            // dropping them with the retired folder. The store's release.json and dot-prefixed
            // files are not part of the mod, as ModStore's reads leave them out.
            foreach (string file in OrdinalListing.Files(versionDir, "*", SearchOption.TopDirectoryOnly))
            {
                string top = Path.GetFileName(file);
                if (top != "mod.json" && top != "release.json" && !top.StartsWith('.') && !ModLayout.IsSystemJunk(top))
                    files[top] = File.ReadAllBytes(file);
            }
            foreach (string dir in OrdinalListing.Directories(versionDir))
            {
                string name = Path.GetFileName(dir);
                if (name.StartsWith('.')) continue; // a tool directory, not part of the mod on either layout
                // A nested folder means this already is a folder-format mod.
                if (Directory.EnumerateDirectories(dir).Any()) return null;
                foreach (string file in OrdinalListing.Files(dir, "*", SearchOption.TopDirectoryOnly))
                {
                    string relative = name + "/" + Path.GetFileName(file);
                    // relative always has one "/" between folder and file name, which is the form
                    // NewPath expects. System junk files are dropped.
                    if (!ModLayout.IsSystemJunk(relative)) files[relative] = File.ReadAllBytes(file);
                }
            }
            return files;
        }

        /// <summary>
        /// Writes the old drafts to the draft folder, rewriting every reference from
        /// "bodies/{id}.png" to "bodies/{id}/picture.png".
        /// </summary>
        static void ConvertDrafts(string oldDirectory, string draftDirectory)
        {
            if (!Directory.Exists(oldDirectory)) return;
            foreach (string file in OrdinalListing.Files(oldDirectory, "*.json", SearchOption.TopDirectoryOnly))
            {
                // A draft that fails to read is skipped, including one with bad base64, a
                // non-integer workspaceVersion or a non-string look field. The others still
                // convert.
                try
                {
                    if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject workspace
                        || workspace["workspaceVersion"]?.GetValue<int>() != 1
                        || workspace["patch"] is not JsonObject patch)
                        continue;
                    string? bodyId = workspace["bodyId"] is JsonValue bid && bid.TryGetValue<string>(out var text) ? text : null;

                    var draftPatch = (JsonObject)patch.DeepClone();
                    ConvertDraftRefs(draftPatch, bodyId);
                    // The draft's JSON predates explicit color tagging too, so its strings
                    // convert by the same rule.
                    ConvertColors(draftPatch);

                    var look = workspace["look"] as JsonObject;
                    BodyStudioWorkspace.Write(draftDirectory, bodyId,
                        draftPatch, DecodeBase64(workspace["picture"]), DecodeBase64(workspace["closePicture"]),
                        (look?["archetype"] as JsonValue)?.GetValue<string>(), (look?["art"] as JsonValue)?.GetValue<string>(),
                        null, null, null, null, null, null, null);
                }
                catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException or IOException) { continue; }
            }
        }

        static void ConvertDraftRefs(JsonNode? node, string? bodyId)
        {
            if (node is JsonObject obj)
            {
                foreach (string key in new List<string>(KeysOf(obj)))
                {
                    if (obj[key] is JsonValue v && v.TryGetValue<string>(out var text)
                        && DraftRef(text, bodyId) is { } converted)
                        obj[key] = converted;
                    else
                        ConvertDraftRefs(obj[key], bodyId);
                }
            }
            else if (node is JsonArray arr)
            {
                foreach (JsonNode? element in arr) ConvertDraftRefs(element, bodyId);
            }
        }

        /// <summary>The folder-format path for an old draft picture, or null when the text is
        /// not one.</summary>
        static string? DraftRef(string text, string? bodyId)
        {
            const string prefix = "bodies/";
            // Only a direct child of bodies/ is converted, so an already converted
            // "bodies/moon/picture.png" is left alone.
            if (!text.StartsWith(prefix, StringComparison.Ordinal)
                || text.IndexOf('/', prefix.Length) >= 0) return null;
            string name = text[prefix.Length..];
            // This is tested before ".png", which it also ends with. "bodies/moon.closeup.png"
            // cuts 12 characters from "moon.closeup.png" to give "bodies/moon/closeup.png".
            if (name.EndsWith(".closeup.png", StringComparison.Ordinal))
                return prefix + name[..^(".closeup".Length + 4)] + "/closeup.png";
            if (name.EndsWith(".png", StringComparison.Ordinal))
                return prefix + name[..^4] + "/picture.png";
            // A .json reference moves only when the draft names its body and FolderName yields a
            // folder for it.
            if (name.EndsWith(".json", StringComparison.Ordinal) && bodyId is not null
                && ModLayout.Bodies.FolderName(bodyId, out _) is { } folder)
                return prefix + folder + "/" + name;
            return null;
        }

        /// <summary>
        /// A sidecar definition's own string references, rewritten through the same move table.
        /// A file that does not parse, or needs no change, is returned as it was.
        /// </summary>
        static byte[] RewriteSidecarRefs(byte[] bytes, Dictionary<string, string> moves)
        {
            JsonNode? root;
            try { root = JsonNode.Parse(bytes); }
            catch (JsonException) { return bytes; }
            // The JSON literal null parses to a null root.
            if (root == null) return bytes;
            // The text is compared so that a file the move table does not touch keeps its original
            // bytes and formatting.
            string before = root.ToJsonString();
            RewriteRefs(root, moves);
            return root.ToJsonString() == before ? bytes : ModLayout.Encode(root, false);
        }

        /// <summary>
        /// Where a legacy member file lands in the folder format, or null when the path matches
        /// nothing.
        ///
        /// A sidecar .json goes to the folder of the body whose definition references it.
        /// </summary>
        static string? NewPath(string path, List<string> bodyIds, JsonObject combined)
        {
            int slash = path.IndexOf('/');
            // The path must have exactly one slash, not leading, as in "area/file". Anything
            // deeper, or at the top level, matches nothing.
            if (slash <= 0 || path.IndexOf('/', slash + 1) >= 0) return null;
            string area = path[..slash];
            string rest = path[(slash + 1)..];

            if (area == "images") return path; // relative within images/ already
            int dot = rest.LastIndexOf('.');
            // A file with no extension, or a name that is only an extension such as ".png",
            // matches nothing.
            if (dot <= 0) return null;
            bool image = rest.EndsWith(".png", StringComparison.Ordinal);
            string name = rest[..dot];

            if (image && area == ModLayout.Parts.Folder) return area + "/" + name + "/sprite.png";
            if (image && area == ModLayout.Structures.Folder) return area + "/" + name + "/sprite.png";
            // Any other area, and a non-image under parts or structures, matches nothing.
            if (area != ModLayout.Bodies.Folder) return null;

            // A body's close-up picture and its sidecar files move into the body's folder;
            // a sidecar's body is found by what references it.
            if (image && name.EndsWith(".closeup", StringComparison.Ordinal))
                return area + "/" + name[..^".closeup".Length] + "/closeup.png";
            if (!image && !rest.EndsWith(".json", StringComparison.Ordinal)) return null;

            // A sidecar .json goes to the first body, in mod.json order, that references it. An
            // unreferenced one falls through to the name rules below.
            if (!image) if (ReferencingBody(combined, path) is { } owner) return area + "/" + owner + "/" + rest;

            if (image && bodyIds.Contains(name)) return area + "/" + name + "/picture.png";
            // IDs are matched with a trailing dot, longest first. "bodies/moon.alt.glow.png"
            // becomes "bodies/moon.alt/moon.alt.glow.png".
            foreach (string id in bodyIds)
                if (name.StartsWith(id + ".", StringComparison.Ordinal))
                    return area + "/" + id + "/" + rest; // {id}.{fileName}.png -> its own
            // An image with no matching ID still becomes a body picture. An unreferenced
            // "bodies/extra.json" becomes "bodies/extra/extra.json".
            return image
                ? area + "/" + name + "/picture.png"
                : area + "/" + name + "/" + rest; // no body names this id, so it is not its own
        }

        /// <summary>The body whose definition names this file, by walking mod.json for the path
        /// in a string. Null for a path nothing references.</summary>
        static string? ReferencingBody(JsonObject combined, string path)
        {
            if (combined["bodies"] is not JsonArray bodies) return null;
            foreach (JsonNode? node in bodies)
                if (node is JsonObject body && References(body, path) && body["id"] is JsonValue v && v.TryGetValue<string>(out var id))
                    return id;
            return null;
        }

        static bool References(JsonNode? node, string path)
        {
            switch (node)
            {
                // Only string values can reference a file.
                case JsonValue v: return v.TryGetValue<string>(out var text) && StoragePaths.MaySameRelativeFile(text, path);
                case JsonObject obj: return AnyChild(obj, path);
                case JsonArray arr: return AnyElement(arr, path);
                default: return false;
            }
        }

        static bool AnyChild(JsonObject obj, string path)
        {
            foreach (var pair in obj) if (References(pair.Value, path)) return true;
            return false;
        }

        static bool AnyElement(JsonArray array, string path)
        {
            foreach (var element in array) if (References(element, path)) return true;
            return false;
        }

        /// <summary>Renames the string that equals a moved path, wherever it sits.</summary>
        static void RewriteRefs(JsonNode? node, Dictionary<string, string> moves)
        {
            switch (node)
            {
                case JsonObject obj:
                    foreach (string key in new List<string>(KeysOf(obj)))
                    {
                        // The string is canonicalized before the lookup, and the table ignores
                        // case. A replaced value is not walked again.
                        if (obj[key] is JsonValue v && v.TryGetValue<string>(out var text)
                            && moves.TryGetValue(StoragePaths.CanonicalRelative(text), out var to))
                            obj[key] = to;
                        else
                            RewriteRefs(obj[key], moves);
                    }
                    break;
                case JsonArray arr:
                    // The loop is indexed so that elements can be replaced in place.
                    for (int i = 0; i < arr.Count; i++)
                    {
                        if (arr[i] is JsonValue v && v.TryGetValue<string>(out var text)
                            && moves.TryGetValue(StoragePaths.CanonicalRelative(text), out var to))
                            arr[i] = to;
                        else
                            RewriteRefs(arr[i], moves);
                    }
                    break;
            }
        }

        /// <summary>
        /// Rewrites every legacy color as hex: a number as its own 32-bit value, hex digits with
        /// or without <c>0x</c> (six digits or fewer get full alpha), and <c>#rrggbbaa</c> for
        /// mapColor only. Values that are not recognizably colors are left alone.
        /// </summary>
        /// <remarks>The enclosing key decides anything a bare string cannot: entryFx's slots
        /// and the look's primary and secondary colors.</remarks>
        public static void ConvertColors(JsonNode? node, string? key = null)
        {
            switch (node)
            {
                case JsonObject obj:
                    foreach (string memberKey in new List<string>(KeysOf(obj)))
                    {
                        var member = obj[memberKey];
                        if (IsColorKey(memberKey) && TryLegacyColor(member, memberKey, out var hex))
                            obj[memberKey] = hex;
                        else if ((RgbArrayColorKeys.Contains(memberKey) || (key == "look" && memberKey is "primary" or "secondary"))
                            && TryRgbArray(member, out hex))
                            obj[memberKey] = hex;
                        else if (memberKey == "colors" && key == EntryFxKey && member is JsonObject slots)
                            ConvertEntryFxColors(slots);
                        else if (memberKey == "colors" && member is JsonArray jet)
                        {
                            for (int i = 0; i < jet.Count; i++)
                                if (TryLegacyColor(jet[i], memberKey, out hex)) jet[i] = hex;
                        }
                        else
                            ConvertColors(member, memberKey);
                    }
                    break;
                case JsonArray arr:
                    // Array elements keep the enclosing key, so objects in a list under look or
                    // entryFx still get those rules.
                    foreach (var element in arr) ConvertColors(element, key);
                    break;
            }
        }

        /// <summary>
        /// The match is case-sensitive: "mapColor" and "coolColor" match, but "colors" and "Colour"
        /// do not.
        /// </summary>
        static bool IsColorKey(string key) => key is "color" or "tint" || key.EndsWith("Color", StringComparison.Ordinal);

        /// <summary>entryFx named its colors inside "{r g b i}" strings; the folder format gives
        /// each slot a real color and an intensity.</summary>
        static void ConvertEntryFxColors(JsonObject slots)
        {
            // entryFx channels run 0..255, unlike the 0..1 arrays, and each is rounded and
            // clamped.
            uint Channel(double value) => (uint)Math.Clamp(Math.Round(value), 0, 255);
            foreach (string slot in new List<string>(KeysOf(slots)))
            {
                if (slots[slot] is not JsonValue v || !v.TryGetValue<string>(out var text)) continue;
                string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A slot that does not hold exactly four numbers is left as it was.
                if (parts.Length != 4) continue;
                var numbers = new double[4];
                bool ok = true;
                // Invariant culture means "2.5" reads the same in every locale.
                for (int i = 0; i < 4; i++) ok &= double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]);
                if (!ok) continue;
                // "255 128 0 2.5" gives the color 0xFFFF8000, always opaque, and an intensity of
                // 2.5.
                uint rgb = 0xFF000000 | (Channel(numbers[0]) << 16) | (Channel(numbers[1]) << 8) | Channel(numbers[2]);
                slots[slot] = new JsonObject { ["color"] = Core.Codec.ColorHex.Format(rgb), ["intensity"] = numbers[3] };
            }
        }

        /// <summary>
        /// One legacy color as hex. A number is taken as its own unsigned 32-bit value.
        /// Returns false when the value is not recognizably a color: "color": "red" never
        /// parsed as one, so it must not become "#000000".
        /// </summary>
        static bool TryLegacyColor(JsonNode? node, string key, out string hex)
        {
            hex = "";
            if (node is not JsonValue v) return false;
            if (v.GetValueKind() == JsonValueKind.Number)
            {
                // Only whole numbers from 0 to 0xFFFFFFFF pass, and no alpha is added. 16777215
                // gives 0x00FFFFFF, which is fully transparent, unlike the string "ffffff".
                if (!v.TryGetValue<long>(out var argb) || argb is < 0 or > 0xFFFFFFFF) return false;
                hex = Core.Codec.ColorHex.Format((uint)argb);
                return true;
            }
            if (!v.TryGetValue<string>(out var text)) return false;
            string body = text.Trim();
            string digits;
            if (body.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) digits = body[2..];
            else if (body.StartsWith('#'))
            {
                // Only mapColor accepted the "#" spelling.
                if (key != "mapColor" || body.Length != 9) return false;
                // "#rrggbbaa" is reordered to "aarrggbb".
                digits = body[7..] + body[1..7];
            }
            else digits = body;
            // A color needs between one and eight hex digits; anything else, such as "red", is not
            // a color.
            if (digits.Length is < 1 or > 8
                || !uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgb))
                return false;
            // Six digits or fewer are padded, not expanded. "ff8000" gives 0xFFFF8000 and "fff"
            // gives 0xFF000FFF, while "80ff8000" keeps its own alpha of 0x80.
            hex = Core.Codec.ColorHex.Format(digits.Length <= 6 ? 0xFF000000 | rgb : rgb);
            return true;
        }

        /// <summary>[r, g, b] as 0..1, each channel clamped, as opaque hex.</summary>
        static bool TryRgbArray(JsonNode? node, out string hex)
        {
            hex = "";
            // The array needs exactly three channels, and any non-number channel rejects the whole
            // array.
            if (node is not JsonArray arr || arr.Count != 3) return false;
            uint rgb = 0;
            foreach (var channel in arr)
            {
                if (channel is not JsonValue v || !v.TryGetValue<double>(out var value)) return false;
                // Channels pack as r, g, b. [1, 0.5, 0] gives 255, 128 and 0, which is 0xFFFF8000
                // once alpha is added.
                rgb = (rgb << 8) | (uint)Math.Clamp(Math.Round(value * 255), 0, 255);
            }
            hex = Core.Codec.ColorHex.Format(0xFF000000 | rgb);
            return true;
        }

        static IEnumerable<string> KeysOf(JsonObject obj)
        {
            foreach (var pair in obj) yield return pair.Key; // callers copy these before rewriting obj[key]
        }

        /// <summary>
        /// A missing or non-string value gives null. Text that is not base64 throws
        /// FormatException.
        /// </summary>
        internal static byte[]? DecodeBase64(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var b64) ? Convert.FromBase64String(b64) : null;
    }
}
