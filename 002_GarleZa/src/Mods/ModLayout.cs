/*
 * Converts a mod between its in-memory manifest and a set of files keyed by forward-slash path.
 * Classify assigns each path a role or rejects it. DefinitionFiles splits a manifest into
 * mod.json, one definition file per item and the deep-sky files. ReadManifest reverses this: it
 * checks mod.json, walks the other files in ordinal path order, gathers definitions into one array
 * per kind, and collects every problem into the error list before giving up. Encode and
 * ParseObject are the byte-level ends of both directions, and ItemKind holds the per-kind folder,
 * file and key names that every step looks up.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Persistence;

namespace GarleZa.Mods;

/// <summary>
/// The on-disk content layout (format 4): mod.json (metadata), one folder per
/// item holding its definition, and loose folders for deep-sky data, images
/// and shaders.  Anything that is not part of this layout is rejected.
/// </summary>
public static class ModLayout
{
	/// <summary>The on-disk folder layout of a mod item kind.</summary>
	public sealed class ItemKind
	{
		/// <summary>
		/// A maxItems of null means ReadManifest applies no item limit to this kind; items selects
		/// the manifest array that DefinitionFiles writes out for this kind.
		/// </summary>
		internal ItemKind(string folder, string definitionFile, string manifestKey, string idKey, bool sidecars,
			int? maxItems, Func<ModManifest, JsonArray> items)
		{
			Folder = folder;
			DefinitionFile = definitionFile;
			ManifestKey = manifestKey;
			IdKey = idKey;
			Sidecars = sidecars;
			MaxItems = maxItems;
			Items = items;
		}

		public string Folder { get; }
		public string DefinitionFile { get; }
		public string ManifestKey { get; }
		public string IdKey { get; }
		/// <summary>The mod.json key listing ids this kind removes from the base, or null when it removes none.</summary>
		public string? RemovedKey => ManifestKey switch
		{
			"bodies" => "removedBodyIds", "structures" => "removedStructureIds", "asteroids" => "removedAsteroidIds", _ => null,
		};
		/// <summary>Bodies keep a sprite-sheet data .json beside their art.</summary>
		public bool Sidecars { get; }
		public int? MaxItems { get; }

		internal Func<ModManifest, JsonArray> Items { get; }

		/// <summary>
		/// Folder name that stands for <paramref name="id"/>.  System ids use '~'
		/// because ':' is not a portable file name; folders maps back to the
		/// colon form.
		/// </summary>
		public string? FolderName(string id, out string? error)
		{
			// The reference comparison with the static Systems instance selects the colon swap, so
			// "sol:earth" becomes the folder "sol~earth".
			string name = this == ModLayout.Systems ? id.Replace(':', '~') : id;
			error = ModIdentity.ValidateFileName(name);
			// Prefixes the folder so the message names the kind, giving "systems: id …" followed
			// by the validator's text.
			if (error != null) error = $"{Folder}: id {error}";
			return error != null ? null : name;
		}

		/// <summary>
		/// Throws ArgumentException carrying the prefixed validation message when the id cannot be
		/// a folder name.
		/// </summary>
		public string FolderName(string id) =>
			FolderName(id, out string? error) ?? throw new ArgumentException(error);

		/// <summary>
		/// Reverses FolderName for systems, so the folder "sol~earth" gives the id "sol:earth";
		/// other kinds use the folder name unchanged.
		/// </summary>
		internal string IdFromFolder(string folder) =>
			this == ModLayout.Systems ? folder.Replace('~', ':') : folder;

		/// <summary>
		/// Parts.ItemPath("engine", "sprite.png") gives "parts/engine/sprite.png"; an invalid id
		/// throws through FolderName.
		/// </summary>
		public string ItemPath(string id, string file) => $"{Folder}/{FolderName(id)}/{file}";
		public string DefinitionPath(string id) => ItemPath(id, DefinitionFile);
	}

	/// <summary>What one discovered .zip entry holds, by role.</summary>
	public enum FileRole { Manifest, Definition, DeepSky, ItemAsset, Sidecar, Image, Shader }

	/// <summary>
	/// ReadManifest accepts exactly this version, and MetadataJson writes it.
	/// </summary>
	public const int SchemaVersion = 4;

	public const string ManifestFile = "mod.json";
	public const string ImagesFolder = "images";
	public const string DeepSkyFolder = "deepsky";
	public const string ShadersFolder = "shaders";
	public const string SpriteFile = "sprite.png";
	public const string PictureFile = "picture.png";
	public const string ClosePictureFile = "closeup.png";

	public const string SchemaKey = "$schema";

	/// <summary>
	/// Arguments are folder, definition file, mod.json key, id key, sidecars and item limit; here
	/// parts are capped at 512 items.
	/// </summary>
	public static readonly ItemKind Parts = new("parts", "part.json", "parts", "id", false, 512, m => m.Parts);
	public static readonly ItemKind Bodies = new("bodies", "body.json", "bodies", "id", true, null, m => m.Bodies);
	public static readonly ItemKind Structures = new("structures", "structure.json", "structures", "id", false, 256, m => m.Structures);
	public static readonly ItemKind Presets = new("presets", "preset.json", "structurePresets", "id", false, 256, m => m.StructurePresets);
	public static readonly ItemKind Skins = new("skins", "skin.json", "skins", "id", false, 256, m => m.Skins);
	public static readonly ItemKind AppearanceStyles = new("appearance", "style.json", "appearanceStyles", "id", false, 256, m => m.AppearanceStyles);
	public static readonly ItemKind Asteroids = new("asteroids", "asteroid.json", "asteroids", "id", false, 256, m => m.Asteroids);
	/// <summary>
	/// Star systems read their id from the "system" key, not "id".
	/// </summary>
	public static readonly ItemKind Systems = new("systems", "system.json", "starSystems", "system", false, 256, m => m.StarSystems);
	public static readonly ItemKind HudWindows = new("hud", "window.json", "hudWindows", "id", false, null, m => m.HudWindows);

	/// <summary>
	/// This order sets the iteration order in Classify, DefinitionFiles and ReadManifest.
	/// </summary>
	public static IReadOnlyList<ItemKind> Kinds { get; } =
		Array.AsReadOnly([Parts, Bodies, Structures, Presets, Skins, AppearanceStyles, Asteroids, Systems, HudWindows]);

	/// <summary>
	/// Each file stem equals its key, and ReadManifest relies on this when it cuts the key out of
	/// the path.
	/// </summary>
	static readonly (string File, string Key)[] DeepSkyFiles =
		[("nebulae.json", "nebulae"), ("clusters.json", "clusters"), ("galaxies.json", "galaxies")];

	/// <summary>mod.json keys that are metadata and not part of a definition.</summary>
	static readonly HashSet<string> MetadataKeys = new(StringComparer.Ordinal)
	{
		SchemaKey, "schemaVersion", "id", "name", "version", "author", "description",
		"loadOrder", "replaceSolarSystem", "homeBodyId", "gravityModel", "galaxy",
		"start", "removedBodyIds", "removedStructureIds", "removedAsteroidIds",
	};

	public static string BodyPicturePath(string stem) => Bodies.ItemPath(stem, PictureFile);
	public static string BodyClosePicturePath(string stem) => Bodies.ItemPath(stem, ClosePictureFile);
	public static string PartSpritePath(string id) => Parts.ItemPath(id, SpriteFile);
	public static string StructureSpritePath(string id) => Structures.ItemPath(id, SpriteFile);
	public static string ImagePath(string fileName) => ImagesFolder + "/" + fileName;
	public static string ShaderPath(string fileName) => ShadersFolder + "/" + fileName;

	/// <summary>
	/// What one .zip entry (a forward-slash path) holds, or null when the
	/// layout rejects it; <paramref name="reason"/> then names the problem.
	/// </summary>
	public static FileRole? Classify(string path, out ItemKind? kind, out string? reason)
	{
		// Both outputs start cleared so that an early return leaves nothing stale in them.
		kind = null;
		reason = null;
		// mod.json is matched only at the root, before any segment is validated.
		if (path == ManifestFile)
			return FileRole.Manifest;
		// Every segment must pass the file-name check, so a single bad segment rejects the whole
		// path with that segment's message.
		string[] parts = path.Split('/');
		foreach (string part in parts)
			if (ModIdentity.ValidateFileName(part) is { } invalidPart)
			{
				reason = $"\"{path}\": {invalidPart}";
				return null;
			}
		// Two-segment paths can only be images, shaders or one of the three named deep-sky files;
		// all comparisons here are case-sensitive.
		if (parts.Length == 2)
		{
			if (parts[0] == ImagesFolder && IsPng(parts[1]))
				return FileRole.Image;
			if (parts[0] == ShadersFolder && ShaderOverrideStore.IsValidName(parts[1]))
				return FileRole.Shader;
			if (parts[0] == DeepSkyFolder)
				foreach (var (file, _) in DeepSkyFiles)
					if (parts[1] == file)
						return FileRole.DeepSky;
		}
		// For three-segment paths, a definition must match the kind's file name exactly; otherwise
		// the path may be a .png asset, or any .json sidecar in a kind that keeps sidecars (only
		// bodies).
		if (parts.Length == 3)
			foreach (var k in Kinds)
				if (parts[0] == k.Folder)
				{
					kind = k;
					if (parts[2] == k.DefinitionFile)
						return FileRole.Definition;
					if (IsPng(parts[2]))
						return FileRole.ItemAsset;
					if (k.Sidecars && parts[2].EndsWith(".json", StringComparison.Ordinal))
						return FileRole.Sidecar;
				}
		// The kind is reset so a rejected path never reports the kind whose folder it matched.
		kind = null;
		reason = $"\"{path}\" does not match the mod layout ({LayoutSummary})";
		return null;
	}

	/// <summary>
	/// Requires a name before the extension, so ".png" alone is rejected, and "A.PNG" fails the
	/// case-sensitive check.
	/// </summary>
	static bool IsPng(string name) => name.EndsWith(".png", StringComparison.Ordinal) && name.Length > 4;

	public const string LayoutSummary =
		"mod.json, parts/<id>/part.json, bodies/<id>/body.json, structures/<id>/structure.json, " +
		"presets/<id>/preset.json, skins/<id>/skin.json, appearance/<id>/style.json, " +
		"asteroids/<id>/asteroid.json, systems/<id>/system.json, hud/<id>/window.json, " +
		"deepsky/<kind>.json, images/<file>.png, shaders/<name>.gdshader (or .gdshaderinc), " +
		"and .png files (plus .json sidecars for bodies) inside item folders";

	/// <summary>OS junk that never counts against a mod and is dropped on write.</summary>
	public static bool IsSystemJunk(string path) =>
		path.Split('/').Any(p => p == "__MACOSX" || p == ".DS_Store" || p == "Thumbs.db" || p == "desktop.ini");

	/// <summary>
	/// A copy of <paramref name="items"/> ordered by definition path (ordinal);
	/// items without a usable id go last, and ties keep their original order.
	/// </summary>
	public static JsonArray SortItems(ItemKind kind, JsonArray items)
	{
		// Each item keeps its original index because List.Sort is not stable; the index breaks
		// ties.
		var keyed = new List<(string? Path, int Index, JsonNode? Node)>(items.Count);
		for (int i = 0; i < items.Count; i++)
		{
			string? path = null;
			// A path is built only for an object whose id key holds a string that is a valid
			// folder name; any other item keeps a null path.
			if (items[i] is JsonObject item && item[kind.IdKey] is JsonValue idValue &&
				idValue.TryGetValue(out string? id) && kind.FolderName(id, out _) is { } folder)
				path = folder + "/" + kind.DefinitionFile;
			keyed.Add((path, i, items[i]));
		}
		keyed.Sort((a, b) =>
		{
			// Null paths sort after all real paths; two null paths compare by index, so they keep
			// their input order.
			if (a.Path == null || b.Path == null)
				return a.Path == b.Path ? a.Index.CompareTo(b.Index) : a.Path != null ? -1 : 1;
			// Ordinal comparison of "folder/definition" strings, with ties on equal paths falling
			// back to input order.
			int order = string.CompareOrdinal(a.Path, b.Path);
			return order != 0 ? order : a.Index.CompareTo(b.Index);
		});
		var sorted = new JsonArray();
		foreach (var entry in keyed)
			sorted.Add(entry.Node?.DeepClone());
		return sorted;
	}

	/// <summary>
	/// The files that hold <paramref name="manifest"/>, by path: mod.json, one
	/// definition per item and each non-empty deep-sky section.
	/// </summary>
	public static SortedDictionary<string, byte[]> DefinitionFiles(ModManifest manifest)
	{
		// The ordinal SortedDictionary keeps output paths in a fixed order.
		var files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal)
		{
			[ManifestFile] = Encode(MetadataJson(manifest)),
		};
		foreach (var kind in Kinds)
		{
			// Folder names are compared per kind, ignoring case and after Unicode normalization,
			// so "Engine" and "engine" collide, as do composed and decomposed forms of the same
			// letter.
			var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var items = kind.Items(manifest);
			for (int i = 0; i < items.Count; i++)
			{
				// Non-object items, and items with a missing, non-string or empty id, throw rather
				// than being skipped.
				if (items[i] is not JsonObject item)
					throw new ArgumentException($"{kind.ManifestKey}[{i}] is not an object");
				if (item[kind.IdKey] is not JsonValue idValue || !idValue.TryGetValue(out string? id) || id.Length == 0)
					throw new ArgumentException($"{kind.ManifestKey}[{i}] has no \"{kind.IdKey}\"");
				string folder = kind.FolderName(id);
				if (!folders.Add(folder.Normalize()))
					throw new ArgumentException($"{kind.ManifestKey}: two items use the id \"{id}\" (ids must differ ignoring case)");
				files[$"{kind.Folder}/{folder}/{kind.DefinitionFile}"] = Encode(item);
			}
		}
		// A deep-sky file is written only when its section is non-null and has at least one entry.
		foreach (var (file, key) in DeepSkyFiles)
			if (DeepSkySection(manifest, key) is { Count: > 0 } section)
				files[DeepSkyFolder + "/" + file] = Encode(section);
		return files;
	}

	/// <summary>
	/// Rebuilds a manifest from the files of a mod (forward-slash paths), or
	/// null with the problems added to <paramref name="errors"/>.
	/// </summary>
	public static ModManifest? ReadManifest(IReadOnlyDictionary<string, byte[]> files, CodecErrors errors)
	{
		if (!files.TryGetValue(ManifestFile, out byte[]? manifestBytes))
		{
			errors.Add(ManifestFile + " is missing");
			return null;
		}
		var root = ParseObject(ManifestFile, manifestBytes, errors);
		if (root == null)
			return null;
		// A missing or non-integer schemaVersion becomes -1.
		int version = root["schemaVersion"] is JsonValue versionValue && versionValue.TryGetValue(out int v) ? v : -1;
		if (version != SchemaVersion)
		{
			// Versions 1 to 3 get the old-format message; for example 5 yields "must be 4 (got
			// 5)", and a missing version yields "(got none)".
			errors.Add(version < 1 || version >= SchemaVersion
				? $"{ManifestFile} schemaVersion must be {SchemaVersion} (got {(version < 0 ? "none" : version.ToString())})"
				: ModBundle.OldFormatMessage);
			return null;
		}
		// Misplaced or unknown keys are reported but reading continues, so one pass collects all
		// the problems.
		foreach (var (key, _) in root)
			if (!MetadataKeys.Contains(key))
				errors.Add(FindKindByKey(key) is { } misplaced
					? $"{ManifestFile} must not hold \"{key}\": put each item in {misplaced.Folder}/<id>/{misplaced.DefinitionFile}"
					: IsDeepSkyKey(key)
						? $"{ManifestFile} must not hold \"{key}\": put it in {DeepSkyFolder}/{key}.json"
						: $"{ManifestFile}: unknown field \"{key}\"");
		root.Remove("schemaVersion");
		root.Remove(SchemaKey);

		var items = new Dictionary<ItemKind, JsonArray>();
		foreach (var kind in Kinds)
			items[kind] = new JsonArray();
		// The files are copied into ordinal path order so that item order within each kind and the
		// order of errors do not depend on the input dictionary.
		var ordered = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
		foreach (var (path, bytes) in files)
			ordered[path] = bytes;
		foreach (var (path, bytes) in ordered)
		{
			var role = Classify(path, out ItemKind? kind, out string? reason);
			// Rejected paths add their reason; manifest, asset, sidecar, image and shader roles
			// need no work here.
			if (role == null)
				errors.Add(reason!);
			else if (role == FileRole.DeepSky)
			{
				// Strips "deepsky/" and ".json", so "deepsky/nebulae.json" gives the key
				// "nebulae".
				string key = path[(DeepSkyFolder.Length + 1)..^".json".Length];
				if (ParseObject(path, bytes, errors) is { } section)
				{
					section.Remove(SchemaKey);
					root[key] = section;
				}
			}
			else if (role == FileRole.Definition && ParseObject(path, bytes, errors) is { } definition)
			{
				definition.Remove(SchemaKey);
				// The id comes from the second path segment, so "systems/sol~earth/system.json"
				// gives "sol:earth".
				string id = kind!.IdFromFolder(path.Split('/')[1]);
				// A definition without an id takes its folder's id; a non-string id or one that
				// differs from the folder is an error that names the folder it expects.
				if (definition[kind.IdKey] == null)
					definition[kind.IdKey] = id;
				else if (definition[kind.IdKey] is not JsonValue idValue || !idValue.TryGetValue(out string? declared))
					errors.Add($"{path}: \"{kind.IdKey}\" must be a string");
				else if (declared != id)
					errors.Add($"{path} declares {kind.IdKey} \"{declared}\"; its folder must be named \"{kind.FolderName(declared, out _) ?? declared}\"");
				// A definition is added even after an error on it; the recorded error still makes
				// the method return null.
				AotJson.Add(items[kind], definition);
			}
		}
		foreach (var kind in Kinds)
		{
			// Kinds with a limit report how far the count exceeds it, for example 300 structures
			// against 256.
			if (kind.MaxItems is int max && items[kind].Count > max)
				errors.Add($"{kind.Folder}: {items[kind].Count} items exceed the limit of {kind.MaxItems}");
			// Empty kinds add no key to the root.
			if (items[kind].Count > 0)
				root[kind.ManifestKey] = items[kind];
		}
		// ModManifest.TryFromJson runs only when no error has been recorded so far.
		return errors.IsNotEmpty ? null : ModManifest.TryFromJson(root, errors);
	}

	/// <summary>The metadata part of <paramref name="manifest"/> as written to mod.json.</summary>
	public static JsonObject MetadataJson(ModManifest manifest)
	{
		// schemaVersion, id, name, version and loadOrder are always written; the other fields
		// appear only when set or non-empty.
		var root = new JsonObject
		{
			["schemaVersion"] = SchemaVersion,
			["id"] = manifest.Id,
			["name"] = manifest.Name,
			["version"] = manifest.Version,
		};
		if (manifest.Author.Length > 0)
			root["author"] = manifest.Author;
		if (manifest.Description.Length > 0)
			root["description"] = manifest.Description;
		root["loadOrder"] = manifest.LoadOrder;
		if (manifest.ReplaceSolarSystem)
			root["replaceSolarSystem"] = true;
		if (manifest.HomeBodyId != null)
			root["homeBodyId"] = manifest.HomeBodyId;
		if (manifest.GravityModel.HasValue)
			root["gravityModel"] = GravityModelName(manifest.GravityModel.Value);
		if (ModManifest.GalaxyJson(manifest) is { } galaxy)
			root["galaxy"] = galaxy;
		if (manifest.Start != null)
			root["start"] = manifest.Start.DeepClone();
		AddIds(root, "removedBodyIds", manifest.RemovedBodyIds);
		AddIds(root, "removedStructureIds", manifest.RemovedStructureIds);
		AddIds(root, "removedAsteroidIds", manifest.RemovedAsteroidIds);
		return root;
	}

	public static string GravityModelName(GravityModel model) =>
		model == GravityModel.NBody ? "nBody" : "patchedConics";

	public static bool TryParseGravityModel(string name, out GravityModel model)
	{
		model = GravityModel.PatchedConics;
		switch (name)
		{
			case "nBody":
				model = GravityModel.NBody;
				return true;
			case "patchedConics":
				model = GravityModel.PatchedConics;
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// An empty list leaves its key out of mod.json altogether.
	/// </summary>
	static void AddIds(JsonObject root, string key, IReadOnlyList<string> ids)
	{
		if (ids.Count == 0)
			return;
		var array = new JsonArray();
		foreach (string id in ids)
			AotJson.Add(array, id);
		root[key] = array;
	}

	/// <summary>
	/// Any key other than the first two maps to Galaxies.
	/// </summary>
	static JsonObject? DeepSkySection(ModManifest manifest, string key) => key switch
	{
		"nebulae" => manifest.Nebulae,
		"clusters" => manifest.Clusters,
		_ => manifest.Galaxies,
	};

	static readonly JsonSerializerOptions IndentedFileOptions = new(JsonOptions.Indented())
	{ Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
	/// <summary>
	/// Same settings as the indented options, but without indentation.
	/// </summary>
	static readonly JsonSerializerOptions CompactFileOptions = new(IndentedFileOptions) { WriteIndented = false };
	/// <summary>
	/// Encode never writes this byte order mark; ParseObject removes it so that files saved with
	/// one parse the same as files without.
	/// </summary>
	static ReadOnlySpan<byte> Utf8ByteOrderMark => [0xEF, 0xBB, 0xBF];

	/// <summary>
	/// Each file ends with a single newline.
	/// </summary>
	public static byte[] Encode(JsonNode node, bool indented = true) =>
		Encoding.UTF8.GetBytes(node.ToJsonString(indented ? IndentedFileOptions : CompactFileOptions) + "\n");

	static JsonObject? ParseObject(string path, byte[] bytes, CodecErrors errors)
	{
		var span = bytes.AsSpan();
		if (span.StartsWith(Utf8ByteOrderMark)) span = span[Utf8ByteOrderMark.Length..];
		try
		{
			// Valid JSON that is not an object, including the literal null, is reported as not
			// holding an object.
			if (JsonNode.Parse(span) is JsonObject obj) return obj;
			errors.Add(path + " must hold a JSON object");
		}
		catch (JsonException error) { errors.Add(path + " is not valid JSON: " + error.Message); }
		return null;
	}

	/// <summary>
	/// Used only to word the error for an item key that appears in mod.json.
	/// </summary>
	static ItemKind? FindKindByKey(string key) =>
		Kinds.FirstOrDefault(k => k.ManifestKey == key);

	static bool IsDeepSkyKey(string key) =>
		DeepSkyFiles.Any(f => f.Key == key);
}
