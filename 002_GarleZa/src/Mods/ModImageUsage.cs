using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Assets;

namespace GarleZa.Mods;

/// <summary>
/// Checks the image library before an image is removed.  Any string in the
/// saved mod JSON, the Body Studio drafts or the current part draft that
/// points at images/&lt;file&gt; keeps that file in use.
/// </summary>
public sealed class ModImageUsage
{
	/// <summary>
	/// Keys are image file names in Unicode normalized form, matched ignoring case. Each value is
	/// the first reason recorded for that name, because TryAdd never replaces an existing entry.
	/// </summary>
	readonly Dictionary<string, string> _references = new(StringComparer.OrdinalIgnoreCase);

	static string UnavailableMessage =>
		Loc.T("Image usage could not be checked. Repair the unreadable mod or body draft before deleting images.");

	/// <summary>
	/// Once this is set, DeletionBlockReason blocks every file name, whatever references were
	/// collected.
	/// </summary>
	public string? InspectionError { get; private set; }

	/// <summary>
	/// Reason why this name must stay, or the inspection error that forces the
	/// same caution while the catalogues cannot be trusted.
	/// </summary>
	public string? DeletionBlockReason(string fileName) =>
		InspectionError ?? _references.GetValueOrDefault(ModStore.ImageLibraryFileName(fileName).Normalize());

	public static ModImageUsage Unavailable() => new() { InspectionError = UnavailableMessage };

	internal static ModImageUsage Read(string directory, string draftDirectory, JsonNode? editorDraft)
	{
		var usage = new ModImageUsage();
		// Any failure to read discards the partial catalogue. An unread file could be the only one
		// naming an image, so it must not count as unused.
		try
		{
			usage.ReadDocument(Path.Combine(directory, "mod.json"),
				Loc.T("Used in saved mod content."), requireObject: true);
			foreach (var path in OrdinalListing.Files(directory, "*.json", SearchOption.AllDirectories))
			{
				string relative = Path.GetRelativePath(directory, path).Replace(Path.DirectorySeparatorChar, '/');
				// mod.json was already read as an object. Only files the layout accepts are
				// scanned, including body sidecar .json files.
				if (relative != ModLayout.ManifestFile &&
					ModLayout.Classify(relative, out _, out _) is not null)
					usage.ReadDocument(path, Loc.T("Used in saved mod content."), requireObject: false);
			}
			// A missing draft folder means there are no drafts. It is not an error.
			if (Directory.Exists(draftDirectory))
				foreach (var path in OrdinalListing.Files(draftDirectory, "*.json", SearchOption.AllDirectories))
					usage.ReadDocument(path, Loc.T("Used in a Body Studio draft."), requireObject: true);
			usage.AddReferences(editorDraft, Loc.T("Used in the current part draft."));
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
		{
			usage.InspectionError = UnavailableMessage;
		}
		return usage;
	}

	void ReadDocument(string path, string reason, bool requireObject)
	{
		var root = JsonNode.Parse(File.ReadAllText(path)) ?? throw new JsonException("Missing image-reference document.");
		if (requireObject && root is not JsonObject)
			throw new JsonException("Expected an image-reference object.");
		AddReferences(root, reason);
	}

	/// <summary>Records every string that names a file directly inside the images folder.</summary>
	void AddReferences(JsonNode? node, string reason)
	{
		if (node is JsonObject obj)
		{
			foreach (var (_, child) in obj)
				AddReferences(child, reason);
		}
		else if (node is JsonArray array)
		{
			foreach (var item in array)
				AddReferences(item, reason);
		}
		else if (node is JsonValue jsonValue && jsonValue.TryGetValue(out string? text))
		{
			string[] segments = text.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
			var kept = new List<string>(segments.Length);
			foreach (string segment in segments)
			{
				// A ".." anywhere means the string is never a reference.
				if (segment == "..")
					return;
				if (segment != ".")
					kept.Add(segment);
			}
			if (kept.Count == 2 && kept[0].Equals(ModLayout.ImagesFolder, StringComparison.OrdinalIgnoreCase))
				_references.TryAdd(kept[1].Normalize(), reason);
		}
	}
}
