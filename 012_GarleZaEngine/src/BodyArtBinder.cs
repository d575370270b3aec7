using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System;
using GarleZa.Core.Bodies;
using Godot;
using GarleZa.Mods;

namespace GarleZa.Engine;

/// <summary>Binds each body's art: picture, surface picture and depth map, resolved
/// against the body's art source. Loaded textures are cached by path and tint, so
/// bodies sharing a file share its texture.
///
/// Stock art lives under res://assets/bodies.</summary>
public static class BodyArtBinder
{
	private const string StockBodyArtRoot = "res://assets/bodies";

	private static bool _installed;

	// The bound path, not just the file name: two packages may each ship a
	// "spaceship.png", and a name-only key would hand one the other's.
	private static readonly System.Collections.Generic.Dictionary<(string Path, uint Tint), Texture2D> Cache = new();

	/// <summary>The served picture for a body. Installed stock art is tinted at load,
	/// off the framerate: a build that cannot do that serves generated art instead, a
	/// deliberate fallback rather than an incident.</summary>
	public static BodyPicture PictureFor(CelestialBody body)
	{
		BodyAppearance appearance = body.Appearance;
		BodyPicture authored = appearance.Picture;
		// The authored picture is kept when the body draws no generated art. It is also kept when
		// the picture is drawable and can be had: an untinted one must load, and a tinted one must
		// resolve to a path whose tinted texture is ready or has no bake queued.
		if (!DrawsGeneratedArt(body)
		    || (authored is { IsDrawable: true }
		        && (authored.Tint == uint.MaxValue
		            ? AuthoredTexture(body, authored) != null
		            : TintedPicturePath(body, authored) is { } path
		              && (ProceduralBodyArtCache.PeekTinted(path, authored.Tint, out bool queued) != null || !queued))))
			return authored;
		return PlanetArtBaker.GeneratedPicture(appearance);
	}

	/// <summary>The picture texture for a body at the given on-screen radius: the authored
	/// one, or generated art when the authored picture is unavailable and the body draws
	/// generated art.</summary>
	public static Texture2D PictureTextureFor(CelestialBody body, double onScreenRadiusPx)
	{
		BodyAppearance appearance = body.Appearance;
		Texture2D authored = AuthoredPictureTextureFor(body, onScreenRadiusPx, out bool unavailable);
		// A null that is not flagged unavailable is returned as is, so generated art stands in
		// only when the authored texture cannot be had now.
		if (authored != null || !unavailable || !DrawsGeneratedArt(body)) return authored;
		ProceduralBodyArtCache.RegisterLiquid(body);
		return ProceduralBodyArtCache.TextureFor(
			appearance,
			PlanetArtBaker.SizeFor(onScreenRadiusPx, body.Kind),
			CoastFor(body));
	}

	/// <summary>Each sample's ground height relative to the liquid's level, as tanh of that
	/// height over a reference height, sampled at col / width around the equator. Null
	/// where the body has no synthesised ocean or its generated art is neither
	/// terrestrial nor ocean.</summary>
	internal static float[] CoastFor(CelestialBody body)
	{
		bool liquid = body.Water != null && body.Water.Map == null;
		string style = body.Appearance.GeneratedArt?.Style;
		if (!liquid || (style != "terrestrial" && style != "ocean")) return null;
		// Keyed by body instance, so a profile is built once per body object and goes away with
		// it.
		return Coasts.GetValue(body, static b =>
		{
			double level = b.Radius + b.Water.SeaLevel;
			// Floored at 1 so the division never hits zero. With MaxAbsHeight 5000 the reference
			// is 1500, and ground 1500 above the liquid gives tanh(1) ≈ 0.76.
			double reference = Math.Max(b.Terrain.MaxAbsHeight * 0.3, 1);
			float[] coast = new float[CoastSamples];
			for (int i = 0; i < coast.Length; i++)
			{
				// Longitudes run from 0 up to just below 2π; latitude 0 is the equator.
				double longitude = (double)i / coast.Length * Math.Tau;
				double height = b.Radius + b.Terrain.HeightAt(longitude, 0) - level;
				// Tanh keeps every sample in (-1, 1): positive is land, negative is under liquid,
				// and zero is the shoreline.
				coast[i] = (float)Math.Tanh(height / reference);
			}
			return coast;
		});
	}
	/// <summary>
	/// 4096 floats is 16 KB per body.
	/// </summary>
	private const int CoastSamples = 4096;
	private static readonly ConditionalWeakTable<CelestialBody, float[]> Coasts = new();
	private static readonly float[] NoCoast = Array.Empty<float>();

	/// <summary>The authored picture's texture: tinted pictures come from the tinted cache at
	/// the size the radius asks for, untinted ones are loaded directly.
	/// <paramref name="unavailable"/> tells whether no texture is to be had now.</summary>
	public static Texture2D AuthoredPictureTextureFor(CelestialBody body, double onScreenRadiusPx, out bool unavailable)
	{
		// Starts true so each early null return reports that nothing is to be had.
		unavailable = true;
		BodyPicture picture = body.Appearance.Picture;
		if (picture is not { IsDrawable: true }) return null;
		// uint.MaxValue means "untinted" throughout these files.
		if (picture.Tint != uint.MaxValue)
		{
			string path = TintedPicturePath(body, picture);
			return path == null ? null : ProceduralBodyArtCache.TintedTextureFor(
				path, picture.Tint, PictureTint.SizeFor(onScreenRadiusPx), out unavailable);
		}
		Texture2D full = AuthoredTexture(body, picture);
		unavailable = full == null;
		return full;
	}

	/// <summary>Whether the body may draw a picture that is not ready yet: any body drawing
	/// generated art, or one with a drawable tinted picture.</summary>
	public static bool HasDeferredPicture(CelestialBody body) => DrawsGeneratedArt(body)
		|| (body.Appearance.Picture is { IsDrawable: true } authored
		    && authored.Tint != uint.MaxValue);

	/// <summary>
	/// A body whose kind is sized zero even at radius 0 never draws generated art.
	/// </summary>
	public static bool DrawsGeneratedArt(CelestialBody body) =>
		body.Appearance.GeneratedArt != null
		&& PlanetArtBaker.HasGeneratedArt(body.Appearance)
		&& PlanetArtBaker.SizeFor(0, body.Kind) > 0;

	/// <summary>The package sprite cache is the sole ownership source for package bodies.
	/// Package paths are never reconstructed by appending to the stock asset prefix.</summary>
	private static Texture2D AuthoredTexture(CelestialBody body, BodyPicture picture)
	{
		// A registered sprite loader wins. A current-catalog body without one (its file did not
		// resolve) gets null, never a foreign lookup.
		if (BodySpriteCache.Contains(body.Id)) return BodySpriteCache.TextureFor(body.Id);
		if (IsHomeCatalogBody(body.Id)) return null;
		string path = ForeignPath(body.Id, picture.Texture);
		return path is null ? null : LoadTexture(path);
	}

	/// <summary>The resolved file of a tinted picture: the recorded path for a body of the
	/// current catalog, otherwise the body's foreign path.</summary>
	private static string TintedPicturePath(CelestialBody body, BodyPicture picture)
	{
		// Only home bodies whose tinted file resolved in BindCurrent have an entry; the rest get
		// null.
		if (!IsHomeCatalogBody(body.Id)) return ForeignPath(body.Id, picture.Texture);
		return HomeTintedPaths.GetValueOrDefault(body.Id);
	}

	/// <summary>A picture's surface view, or null when it has no surface view.</summary>
	public static Texture2D SurfacePictureTextureFor(string bodyId, BodyPicture picture)
	{
		// `!= true` treats a null picture as having no surface view.
		if (picture?.HasSurfacePicture != true) return null;
		string path = ForeignPath(bodyId, picture.SurfaceTexture, surface: true);
		return path is null ? null : LoadTexture(path, picture.Tint);
		
	}

	/// <summary>The bathymetric depth map this body's ocean interpolates, or null when
	/// none is authored or the file cannot be resolved.</summary>
	public static Texture2D DepthMapTextureFor(CelestialBody body)
	{
		string file = body.Water?.DepthMapFile;
		if (file is not { Length: > 0 }) return null;
		string baseDir = Catalogs.BodySourceFor(body.Id)?.DirFor(BodyArtFile.DepthMap) ?? StockBodyArtRoot;
		(string Path, string Ref) key = (baseDir, file);
		if (!ForeignPaths.TryGetValue(key, out string path))
		{
			path = ResolvePath(baseDir, file);
			if (path == null) GD.PushWarning(
				$"BodyArtBinder: body '{body.Id}' depth map '{file}' missing or not loadable");
			// A miss is cached as null, so each missing map warns once per catalog, not on every
			// call.
			ForeignPaths[key] = path;
		}
		return path is null ? null : LoadTexture(path);
	}

	/// <summary>A body not in the current catalog: its file is resolved against its art
	/// source's directory, or the stock root when it has none.</summary>
	private static string ForeignPath(string bodyId, string textureRef, bool surface = false)
	{
		Catalogs.BodyArtSource source = Catalogs.BodySourceFor(bodyId);
		// Surface pictures resolve against the source's surface directory; both directories fall
		// back to the stock root.
		string baseDir = surface ? source?.SurfaceBaseDir : source?.BaseDir;
		baseDir ??= StockBodyArtRoot;
		(string Path, string Ref) key = (baseDir, textureRef);
		if (!ForeignPaths.TryGetValue(key, out string path))
		{
			path = ResolvePath(baseDir, textureRef);
			if (path == null) GD.PushWarning(
				$"BodyArtBinder: body '{bodyId}' picture " +
				$"'{textureRef}' missing or not loadable");
			ForeignPaths[key] = path;
		}
		return path;
	}
	private static readonly System.Collections.Generic.Dictionary<(string, string), string> ForeignPaths = new();

	private static bool IsHomeCatalogBody(string bodyId) => HomeIds.Contains(bodyId);

	/// <summary>The bodies of the current catalog, and the resolved picture paths of its
	/// tinted ones.</summary>
	private static readonly HashSet<string> HomeIds = new(StringComparer.Ordinal);
	private static readonly Dictionary<string, string> HomeTintedPaths = new(StringComparer.Ordinal);

	public static void Install()
	{
		// Idempotent, so the catalog listener is added only once.
		if (_installed) return;
		_installed = true;

		RegisterStockBodySources();
		// The listener covers later reloads; the first bind is made explicitly below.
		Catalogs.AddListener(BindCurrent);
		BindCurrent();
	}

	public static void BindCurrent()
	{
		// A reload is a replacement, not an overlay: pixels bound under the previous
		// catalog's meaning are not silently reused under the new one.
		Cache.Clear();
		ForeignPaths.Clear();
		HomeIds.Clear();
		HomeTintedPaths.Clear();
		BodySpriteCache.Clear();
		GroundColorRingCache.Clear();
		MaterialChainColorCache.Clear();
		RingProfileTextures.ReleaseFiles();
#pragma warning disable MOONSHOT0004 // A mod's catalog is world generation, not a tunable.
		var system = Catalogs.System;
#pragma warning restore MOONSHOT0004
		foreach (var body in system)
		{
			// Every catalog body counts as home, even one with no picture, so AuthoredTexture
			// never looks it up as foreign.
			HomeIds.Add(body.Id);
			if (body.Appearance?.Picture is not { IsDrawable: true } picture) continue;
			string baseDir = Catalogs.BodySourceFor(body.Id)?.BaseDir;
			string path = ResolvePath(baseDir, picture.Texture);
			uint tint = picture.Tint;
			// A lost file leaves nothing, not a loader: the body then draws no sprite at all.
			if (path == null)
			{
				GD.PushWarning(
					$"BodyArtBinder: body '{body.Id}' picture " +
					$"'{picture.Texture}' missing or not loadable");
				continue;
			}
			// Tinted bodies also record their path for the tinted picture cache.
			if (tint != uint.MaxValue) HomeTintedPaths[body.Id] = path;
			// The loader captures this iteration's path and tint; the texture loads on first use.
			BodySpriteCache.RegisterLoader(body.Id, () => LoadTexture(path, tint));
		}
	}

	/// <summary>The installed world enters through the same source model as mods: install code
	/// owns the world map, and every catalog-dependent consumer reads the body sources by body id
	/// (MOONSHOT0007).</summary>
	private static void RegisterStockBodySources()
	{
		var sources = new Dictionary<string, Catalogs.BodyArtSource>();
		foreach (var body in SolarSystem.DefaultCatalog())
			sources[body.Id] = new Catalogs.BodyArtSource(StockBodyArtRoot);
		Catalogs.SetBodySources(sources);
	}

	/// <summary>A texture reference the path policy refuses (for instance one escaping its
	/// base directory) resolves to nothing, as does a file that does not exist.</summary>
	private static string ResolvePath(string baseDir, string name)
	{
		// Null means the policy refused the reference. A file that merely does not exist returns
		// null below without this warning.
		var path = ModAssetPathPolicy.ResolveTextureRef(baseDir, name);
		if (path == null)
		{
			GD.PushWarning($"BodyArtBinder: unsafe texture ref '{name}' rejected");
			return null;
		}
		return ModTextureLoader.Exists(path) ? path : null;
	}

	/// <summary>One Texture2D for a path and tint, cached: two bodies sharing a file and a
	/// tint share it; a failed load is cached as null too.</summary>
	internal static Texture2D LoadTexture(string godotPath, uint tint = uint.MaxValue)
	{
		var key = (godotPath, tint);
		// A cached null is returned too, so a failed load is not retried until the cache is
		// cleared.
		if (Cache.TryGetValue(key, out var cached)) return cached;
		Texture2D texture;
		if (tint == uint.MaxValue)
		{
			texture = ModTextureLoader.Load(godotPath, true);
		}
		else
		{
			// The untinted base is cached under (path, uint.MaxValue), so several tints of one
			// file decode it once.
			var untinted = LoadTexture(godotPath);
			texture = untinted == null ? null : BodyPictureTint.Apply(untinted, tint, godotPath);
		}
		Cache[key] = texture;
		if (texture == null) GD.PushWarning(
			$"BodyArtBinder: texture '{godotPath}' failed to load");
		return texture;
	}

	/// <summary>Drops loaded textures and the caches derived from them. The bindings stay,
	/// so textures load again on their next use.</summary>
	public static void ReleaseLoadedTextures()
	{
		// ForeignPaths, HomeIds and HomeTintedPaths survive, so resolution is not repeated.
		Cache.Clear();
		ProceduralBodyArtCache.Clear();
		BodySpriteCache.ReleaseLoadedTextures();
		GroundColorRingCache.Clear();
		MaterialChainColorCache.Clear();
		RingProfileTextures.ReleaseFiles();
		PlanetVisual.ClearArtMeanCache();
	}
}
