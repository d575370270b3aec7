/*
 * Turns a part's or a texture's alpha inputs into a SHA-256 key and loads matching pre-baked
 * silhouette geometry from `.alphageom` files under the resource directory. Each texture's
 * contribution to the key is the digest of its source file, cached per texture and per catalog
 * generation. Lookups check in-memory dictionaries first, then the file, and record keys with no
 * usable file as misses. When PartCatalog.Generation changes, all three caches are cleared, so
 * every result is tied to one catalog generation.
 */
using System.IO;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Godot;
using GarleZa.Core.Assets;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;
using GarleZa.Persistence;
using FileAccess = Godot.FileAccess;

namespace GarleZa.Engine;

internal static class PartAlphaBakedCache
{
	internal const string DirectoryPath = "res://assets/part_geometry";
	/// <summary>
	/// Weak table, so a texture's cached digest slot goes away with the texture instead of keeping
	/// it alive.
	/// </summary>
	private static readonly ConditionalWeakTable<Texture2D, TextureKey> TextureKeys = new();
	private static readonly Dictionary<string, PartAlphaSilhouettes.CacheEntry> Parts = new();
	private static readonly Dictionary<string, Vector2[][]> Textures = new();
	/// <summary>
	/// Keys already known to have no usable file, so the disk is probed at most once per key per
	/// generation.
	/// </summary>
	private static readonly HashSet<string> Misses = new();
	/// <summary>
	/// Starts at -1 so the first lookup always clears the caches and adopts the current catalog
	/// generation.
	/// </summary>
	private static int _generation = -1;
	private sealed class TextureKey
	{
		internal string? Digest;
		/// <summary>
		/// Hooked to the texture's Changed event; resetting Generation to -1 forces the next
		/// WriteTexture or prefetch to re-hash the source file.
		/// </summary>
		internal void Invalidate() { Generation = -1; Digest = null; }
		internal int Generation = -1;
	}

	/// <summary>
	/// Serializes every input the silhouette depends on and hashes the bytes, so equal inputs give
	/// the same 64-char lowercase hex key. Returns null when any texture cannot be fingerprinted,
	/// which makes the caller treat the part as uncached.
	/// </summary>
	internal static string? KeyFor(PartAlphaInputs inputs)
	{
		using var stream = new MemoryStream();
		using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
		{
			PartAlphaSilhouettes.WriteAlgorithmKey(writer);
			// The "part" tag keeps part keys apart from texture keys built from similar bytes.
			writer.Write("part");
			PartDef d = inputs.Definition;
			writer.Write(d.Width);
			writer.Write(d.Height);
			// The presence flag keeps a part with no cell size from hashing the same as one whose
			// following fields happen to match.
			writer.Write(d.TextureCellSize is not null);
			if (d.TextureCellSize is { } cell)
			{
				writer.Write(cell.Item1);
				writer.Write(cell.Item2);
				if (d.TextureTilesAcross is { } tiles) writer.Write(tiles);
			}
			if (!WriteTexture(writer, inputs.MainTexture) || !WriteTexture(writer, inputs.RotorTexture))
				return null;
			// Region bytes are written only for a non-whole region, so ordinary parts keep the key
			// they would have without it.
			if (inputs.MainRegion != PartAlphaInputs.WholeTexture)
			{
				writer.Write("region");
				writer.Write(inputs.MainRegion.Position.X);
				writer.Write(inputs.MainRegion.Position.Y);
				writer.Write(inputs.MainRegion.Size.X);
				writer.Write(inputs.MainRegion.Size.Y);
			}
			writer.Write(inputs.RotorRect.Position.X);
			writer.Write(inputs.RotorRect.Position.Y);
			writer.Write(inputs.RotorRect.Size.X);
			writer.Write(inputs.RotorRect.Size.Y);
			writer.Write(inputs.HasDeployArt);
			writer.Write(inputs.FixedPieces.Length);
			foreach (PartAlphaInputs.FixedPiece piece in inputs.FixedPieces)
			{
				if (!WriteTexture(writer, piece.Texture)) return null;
				writer.Write(piece.Pose.Id);
				writer.Write(piece.Pose.MirroredArt);
				WritePoint(writer, piece.Pose.TopLeft);
				WritePoint(writer, piece.Pose.TopRight);
				WritePoint(writer, piece.Pose.BottomRight);
				WritePoint(writer, piece.Pose.BottomLeft);
			}
		}
		// GetBuffer can return an array longer than the data, so only the first stream.Length
		// bytes are hashed.
		return Convert.ToHexString(SHA256.HashData(stream.GetBuffer().AsSpan(0, checked((int)stream.Length)))).ToLowerInvariant();
	}

	internal static string? KeyFor(Texture2D texture)
	{
		using var stream = new MemoryStream();
		using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
		{
			PartAlphaSilhouettes.WriteAlgorithmKey(writer);
			writer.Write("texture");
			if (!WriteTexture(writer, texture))
				return null;
		}
		return Convert.ToHexString(SHA256.HashData(stream.GetBuffer().AsSpan(0, checked((int)stream.Length)))).ToLowerInvariant();
	}

	/// <summary>
	/// Writes a presence flag, then the source digest. A null texture is valid and returns true. A
	/// texture that is not a CompressedTexture2D, or whose file is missing, returns false because
	/// it has no file to hash.
	/// </summary>
	private static bool WriteTexture(BinaryWriter writer, Texture2D? texture)
	{
		writer.Write(texture is not null);
		if (texture is null)
			return true;
		if (texture is not CompressedTexture2D source)
			return false;
		TextureKey key = KeySlot(texture);
		// The digest is recomputed once per catalog generation, or after the texture's Changed
		// event resets it.
		if (key.Generation != PartCatalog.Generation)
		{
			using PerfProbe.Scope fingerprint = PerfProbe.Measure("PartAlpha.SourceFingerprint");
			// The exact byte identity survives external/mod reloads while also
			// making current-editor geometry stale as soon as its PNG changes.
			string path = source.LoadPath;
			key.Digest = path.Length > 0 && FileAccess.FileExists(path) ? FileAccess.GetSha256(path) : null;
			key.Generation = PartCatalog.Generation;
		}
		// A SHA-256 hex digest is 64 characters, so a null or malformed digest rejects the key.
		if (key.Digest is not { Length: 64 })
			return false;
		writer.Write(key.Digest);
		return true;
	}

	/// <summary>
	/// The Changed handler is subscribed only when the slot is first created, so it is attached
	/// once per texture.
	/// </summary>
	private static TextureKey KeySlot(Texture2D texture) => TextureKeys.GetValue(texture, value =>
	{
		var key = new TextureKey();
		value.Changed += key.Invalidate;
		return key;
	});

	/// <summary>
	/// Warms the digest slots for many inputs at once, so later KeyFor calls find current digests.
	/// Each stale slot is hashed once even when several inputs share the texture.
	/// </summary>
	internal static void PrefetchFingerprints(IReadOnlyList<PartAlphaInputs> inputs)
	{
		var slots = new List<TextureKey>();
		var paths = new List<string>();
		var seen = new HashSet<TextureKey>();
		void Add(Texture2D? texture)
		{
			if (texture is not CompressedTexture2D source) return;
			TextureKey key = KeySlot(texture);
			// Skips slots already current for this generation and duplicates already queued.
			if (key.Generation == PartCatalog.Generation || !seen.Add(key)) return;
			slots.Add(key);
			paths.Add(source.LoadPath);
		}
		for (int i = 0; i < inputs.Count; i++)
		{
			Add(inputs[i].MainTexture);
			Add(inputs[i].RotorTexture);
			foreach (PartAlphaInputs.FixedPiece piece in inputs[i].FixedPieces)
				Add(piece.Texture);
		}
		if (slots.Count == 0)
			return;
		using PerfProbe.Scope fingerprint = PerfProbe.Measure("PartAlpha.SourceFingerprint");
		// FileAccess digest work is independent; publish results only after all
		// workers finish so editor reads stay off their main cooperative loop.
		var digests = new string?[slots.Count];
		Parallel.For(0, slots.Count, i =>
		{
			string path = paths[i];
			digests[i] = path.Length > 0 && FileAccess.FileExists(path) ? FileAccess.GetSha256(path) : null;
		});
		// Digests and generations are published sequentially after Parallel.For returns, so no
		// worker writes to a shared slot.
		for (int i = 0; i < slots.Count; i++)
		{
			slots[i].Digest = digests[i];
			slots[i].Generation = PartCatalog.Generation;
		}
	}

	/// <summary>
	/// Resolution order: a null key fails at once, then the in-memory dictionary, then the baked
	/// file.
	/// </summary>
	internal static bool TryGet(PartAlphaInputs inputs, out PartAlphaSilhouettes.CacheEntry? entry)
	{
		using PerfProbe.Scope probe = PerfProbe.Measure("PartAlpha.BakedLookup");
		RefreshGeneration();
		string? key = KeyFor(inputs);
		if (key is not null && Parts.TryGetValue(key, out entry))
			return true;
		if (TryRead(key, out VisualAlphaGeometry? data))
		{
			entry = ToEntry(data!);
			// TryRead only succeeds with a non-null key, so the `!` here holds.
			Parts[key!] = entry;
			PerfProbe.Count("PartAlpha.bakedPartHits", 1);
			return true;
		}
		entry = null; return false;
	}

	/// <summary>
	/// Same flow as the part lookup, but it returns only the decoded texture regions, converted to
	/// Godot vectors.
	/// </summary>
	internal static bool TryGet(Texture2D texture, out Vector2[][]? regions)
	{
		using PerfProbe.Scope probe = PerfProbe.Measure("PartAlpha.BakedLookup");
		RefreshGeneration();
		string? key = KeyFor(texture);
		if (key is not null && Textures.TryGetValue(key, out regions))
			return true;
		if (TryRead(key, out VisualAlphaGeometry? data))
		{
			regions = ToVectors(data!.TextureRegions);
			Textures[key!] = regions;
			PerfProbe.Count("PartAlpha.bakedTextureHits", 1);
			return true;
		}
		regions = null; return false;
	}

	private static void RefreshGeneration()
	{
		if (_generation == PartCatalog.Generation)
			return;
		Parts.Clear();
		Textures.Clear();
		Misses.Clear();
		_generation = PartCatalog.Generation;
	}

	/// <summary>
	/// Returns false for a null key without recording a miss. A missing or rejected file is added
	/// to Misses, so a bad file warns once per generation rather than on every lookup.
	/// </summary>
	private static bool TryRead(string? key, out VisualAlphaGeometry? data)
	{
		data = null;
		if (key is null || Misses.Contains(key))
			return false;
		string path = $"{DirectoryPath}/{key}.alphageom";
		if (FileAccess.FileExists(path))
		{
			try
			{
				using FileAccess file = FileAccess.Open(path, FileAccess.ModeFlags.Read);
				// Files over 8 MiB, or ones Godot fails to open, go through the same rejection
				// path as malformed data.
				if (file is null || file.GetLength() > 8UL * 1024 * 1024)
					throw new InvalidDataException("Geometry file cannot be read within its size limit.");
				// The key is passed to the decoder along with the bytes.
				data = VisualAlphaGeometryCodec.Decode(file.GetBuffer((long)file.GetLength()), key);
				return true;
			}
			catch (Exception error) when (error is IOException or ArgumentException or InvalidDataException)
			{
				// A bad release artifact is an artwork packaging defect: say so
				// and continue in the usual bitmap path until the next rebuild.
				GD.PushWarning($"Visual alpha geometry '{path}' was rejected: {error.Message}");
			}
		}
		Misses.Add(key);
		PerfProbe.Count("PartAlpha.bakedMisses", 1);
		return false;
	}

	/// <summary>
	/// Precomputes each hole's bounding rectangle so the mask doesn't derive it per query.
	/// </summary>
	internal static PartAlphaSilhouettes.CacheEntry ToEntry(VisualAlphaGeometry data)
	{
		PartAlphaMask? mask = null;
		if (data.Mask is { } source)
		{
			Vector2[][] holes = ToVectors(source.Holes);
			Godot.Rect2[] bounds = new Godot.Rect2[holes.Length];
			for (int h = 0; h < holes.Length; h++) bounds[h] = PartAlphaSilhouettes.BoundsOf(holes[h]);
			mask = new PartAlphaMask(ToVectors(source.Regions), source.KeepLeft, holes, source.HoleKeepLeft, bounds);
		}
		return new PartAlphaSilhouettes.CacheEntry { Hull = data.Hull, Mask = mask };
	}

	/// <summary>
	/// Inverse of ToEntry for writing an entry back out. The empty third argument means part
	/// entries carry no texture regions.
	/// </summary>
	internal static VisualAlphaGeometry FromEntry(PartAlphaSilhouettes.CacheEntry entry)
	{
		GarleZa.Core.Maths.Vec2D[]? hull = null;
		if (entry.Hull is not null)
		{
			hull = new GarleZa.Core.Maths.Vec2D[entry.Hull.Count];
			for (int i = 0; i < hull.Length; i++) hull[i] = entry.Hull[i];
		}
		return new VisualAlphaGeometry(hull, entry.Mask is { } mask ? new(ToPoints(mask.Regions), mask.KeepLeft, ToPoints(mask.Holes), mask.HoleKeepLeft) : null, []);
	}
	internal static GarleZa.Core.Maths.Vec2D[][] ToPoints(Vector2[][] polygons)
	{
		var result = new GarleZa.Core.Maths.Vec2D[polygons.Length][];
		for (int p = 0; p < result.Length; p++)
		{
			result[p] = new GarleZa.Core.Maths.Vec2D[polygons[p].Length];
			for (int v = 0; v < result[p].Length; v++) result[p][v] = new(polygons[p][v].X, polygons[p][v].Y);
		}
		return result;
	}
	/// <summary>
	/// Narrows each double coordinate to float for Godot's Vector2.
	/// </summary>
	private static Vector2[][] ToVectors(GarleZa.Core.Maths.Vec2D[][] polygons)
	{
		var result = new Vector2[polygons.Length][];
		for (int p = 0; p < result.Length; p++)
		{
			result[p] = new Vector2[polygons[p].Length];
			for (int v = 0; v < result[p].Length; v++) result[p][v] = new((float)polygons[p][v].X, (float)polygons[p][v].Y);
		}
		return result;
	}
	private static void WritePoint(BinaryWriter writer, GarleZa.Core.Maths.Vec2D point) { writer.Write(point.X); writer.Write(point.Y); }
}
