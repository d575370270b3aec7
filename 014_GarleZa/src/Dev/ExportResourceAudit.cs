/*
 * Runs a headless check of the packaged game's resources when the process starts with one of two
 * user command-line flags, then asks the scene tree to quit with exit code 0 on success or 7 on
 * any failure. TryRun loads the stock catalogs and part art, then gathers every problem as a line
 * of text in one shared failure list that each private helper appends to instead of throwing. The
 * decal-library mode checks only decal images, palette entries and the legacy alias before
 * quitting. The full export mode goes on to audio, body art, water maps, shaders, fonts, licence
 * texts and part art, and compares the optional expected counts last.
 */
namespace GarleZa.Dev;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using GarleZa.Core.Audio;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using GarleZa.Mods.Codec;
using GarleZa.UI;
using Godot;

public static class ExportResourceAudit
{
    /// <summary>
    /// Selects the full export audit; the decal-library flag is looked up separately in TryRun, and
    /// either one is enough to start an audit.
    /// </summary>
    private const string Flag = "--verify-exported-resources";
    /// <summary>
    /// Optional per-body art files. BodyArtFiles.Reference gives null for a body without that file,
    /// and both the stock audit and the other-systems sample skip those nulls.
    /// </summary>
    private static readonly BodyArtFile[] ExtraBodyArtFiles =
    [
        BodyArtFile.RingProfile,
        BodyArtFile.CloudMap,
        BodyArtFile.AtmosphereGradient,
        BodyArtFile.HeightMap,
        BodyArtFile.DepthMap,
    ];
    /// <summary>
    /// Target number of catalog systems to sample. The stride is the integer quotient of the system
    /// count by this value, so the real sample can be larger: 1000 systems give a stride of 10 and
    /// 100 sampled systems.
    /// </summary>
    private const int SampledCatalogSystems = 96;

    // Built-in body art stays under one trusted subtree.
    private const string StockBodyArtRoot = "res://assets/bodies";

    /// <summary>
    /// Each path here must load as a texture with positive width and height in AuditEffectTextures.
    /// </summary>
    internal static readonly string[] EffectTexturePaths =
    [
        "res://assets/shaders/flame_noise.png",
        "res://assets/effects/entry_noise.png",
        // Menu background art layers.
        "res://assets/effects/menu_planet_map.png",
        "res://assets/effects/menu_nebula_lattice.png",

        // Projectile sprites.
        "res://assets/effects/laser_bolt.png",
        "res://assets/effects/laser_flash.png",
    ];

    /// <summary>
    /// Set to true once either audit flag is seen and never reset in this class; TryRun sets it
    /// before any check runs.
    /// </summary>
    public static bool OwnsProcess { get; private set; }

    /// <summary>
    /// Returns false with nothing done when neither flag is present; otherwise it runs the chosen
    /// audit, requests a quit with 0 or 7, and returns true.
    /// </summary>
    public static bool TryRun(Node host)
    {
        var args = OS.GetCmdlineUserArgs();
        // The decal-library audit shares this entry point with the export audit.
        var libraryAudit = Array.IndexOf(args, "--verify-decal-library") >= 0;
        if (!libraryAudit && Array.IndexOf(args, Flag) < 0) return false;
        OwnsProcess = true;

        var failures = new List<string>();
        StockBodyCatalogLoader.InstallGenerated();
        // A headless verifier must see the same exported assets the title
        // scene binds before gameplay opens.
        StockPartFolderLoader.LoadAll();
        StockSkinFolderLoader.LoadAll();
        StockAppearanceStyleFolderLoader.LoadAll();
        StockStructureFolderLoader.LoadAll();
        PartArtBinder.Install();
        // Both decal counts are read in either mode. A missing, non-integer or negative value adds
        // a failure and yields -1, which later makes CheckCount skip that comparison.
        var decalImageExpected = ReadExpected(args, "--expect-decal-images", failures);
        var decalExpected = ReadExpected(args, "--expect-palette-decals", failures);
        // In decal-library mode the audio option is not read at all, so its absence adds no
        // failure there.
        var audioExpected = libraryAudit ? -1 : ReadExpected(args, "--expect-audio", failures);
        DecalImageRegistry.Clear();
        // After clearing, merely enumerating the registry must not create any asset's lazily
        // loaded texture; an entry whose TextureSource value already exists is reported.
        foreach (var asset in DecalImageRegistry.All)
        {
            if (asset.TextureSource.IsValueCreated) failures.Add($"decal enumeration eagerly loaded: {asset.Id}");
        }
        // Disk truth, not the registry under audit: every PNG under res://decals must load.
        var decalPaths = GodotResourceFiles.Recursive("res://decals", ".png");
        foreach (var path in decalPaths)
        {
            // Reuse cache mode lets an already cached copy be returned. A null result and a
            // zero-sized texture are reported as separate failures.
            var texture = ResourceLoader.Load<Texture2D>(
                path,
                cacheMode: ResourceLoader.CacheMode.Reuse);
            if (texture is null) failures.Add($"decal failed to load: {path}");
            else if (texture.GetWidth() <= 0 || texture.GetHeight() <= 0)
                failures.Add($"decal has invalid dimensions: {path}");
        }
        // The palette count comes from the registry, while the image count compared later comes
        // from the disk scan, so the two expected values are checked independently.
        var decalCount = DecalImageRegistry.All.Count;
        foreach (var asset in DecalImageRegistry.All)
        {
            // Each palette entry must resolve to a texture and have positive default width and
            // height in cells.
            if (asset.Texture is null || asset.DefaultWidthCells <= 0 ||
                asset.DefaultHeightCells <= 0)
                failures.Add($"decal palette asset could not resolve: {asset.Id}");
        }
        // The legacy black square shares the plain square's texture and carries a fixed tint.
        var square = DecalImageRegistry.ById("square");
        var blackSquare = DecalImageRegistry.ById("square_1_black");
        // The alias passes only when both IDs exist, share the same TextureSource instance by
        // reference, and return the fixed tint when placed with an all-ones input colour.
        if (square is null || blackSquare is null ||
            !ReferenceEquals(square.TextureSource, blackSquare.TextureSource) ||
            blackSquare.PlacementTintArgb(uint.MaxValue) != 0xFF17181Bu)
        {
            failures.Add("legacy decal alias lost its shared texture or tint");
        }
        // Decal-library mode stops here: it compares the two decal counts, prints every failure
        // and one status line, and quits without running any of the export checks below.
        if (libraryAudit)
        {
            CheckCount("decal images", decalPaths.Count, decalImageExpected, failures);
            CheckCount("palette decals", decalCount, decalExpected, failures);
            foreach (var failure in failures) GD.PrintErr($"DECAL_LIBRARY_AUDIT: {failure}");
            GD.Print($"DECAL_LIBRARY_AUDIT {(failures.Count == 0 ? "OK" : "FAILED")}: " +
                $"{decalPaths.Count} images, {decalCount} palette entries");
            host.GetTree().Quit(failures.Count == 0 ? 0 : 7);
            return true;
        }

        var audioPaths = GodotResourceFiles.Recursive("res://audio",
            ".wav", ".mp3", ".ogg");
        // These three native singletons are required only when the running build has the android
        // feature; other platforms skip the checks.
        if (OS.HasFeature("android") && !Engine.HasSingleton("GarleZaSongImport"))
            failures.Add("native Android song importer is not registered");
        if (OS.HasFeature("android") && !Engine.HasSingleton("GarleZaDisplayRate"))
            failures.Add("native Android display rate request is not registered");
        if (OS.HasFeature("android") && !Engine.HasSingleton("GarleZaRenderer"))
            failures.Add("native Android renderer policy is not registered");
        // Each MusicCue value must map to a stock path that exists. This only checks existence,
        // while the loop below loads every audio file found on disk.
        foreach (var cue in Enum.GetValues<MusicCue>())
        {
            var path = MusicCatalog.StockPath(cue);
            if (!ResourceLoader.Exists(path)) failures.Add($"stock song is missing: {cue}: {path}");
        }
        foreach (var path in audioPaths)
        {
            // A resource that loads but reports a length of zero or less still fails.
            var audio = AudioResourceLoader.Load(path);
            if (audio is null) failures.Add($"audio failed to load: {path}");
            else if (audio.GetLength() <= 0) failures.Add($"audio has no playable duration: {path}");
        }
        // Both helpers return counts that appear only in the success summary, and each adds its
        // own failure when the stock catalog yields nothing to check.
        var bodyPictureCount = AuditBodyPictures(failures);
        var waterMapCount = AuditWaterMaps(failures);
        // Icons and licence texts must both ship, or the credits are incomplete.
        foreach (var icon in EvaIcons.Paths)
        {
            // Exists is checked first, so a missing icon is reported without attempting the load.
            if (!ResourceLoader.Exists(icon)
                || ResourceLoader.Load<Texture2D>(icon, cacheMode: ResourceLoader.CacheMode.Reuse) is null)
            {
                failures.Add($"EVA icon failed to load: {icon}");
            }
        }
        foreach (var notice in LicenseNotices.All)
        {
            foreach (var path in notice.Texts)
            {
                // Notice text is read through LicenseNotices rather than ResourceLoader, and an
                // empty or whitespace-only result counts as missing.
                if (string.IsNullOrWhiteSpace(LicenseNotices.Text(path)))
                {
                    failures.Add($"license notice missing from the game assembly: {path}");
                }
            }
        }
        // The listed fallback faces and every font file found under the international folder are
        // both checked, so a listed face outside that folder and an unlisted file inside it are
        // each covered.
        foreach (var path in AppTheme.InternationalFonts)
        {
            if (!ResourceLoader.Exists(path) ||
                ResourceLoader.Load<Font>(path, cacheMode: ResourceLoader.CacheMode.Reuse) is null)
            {
                failures.Add($"international fallback face failed to load: {path}");
            }
        }
        foreach (var path in GodotResourceFiles.Recursive("res://assets/fonts/international",
            ".ttf", ".otf"))
        {
            if (!ResourceLoader.Exists(path) ||
                ResourceLoader.Load<Font>(path, cacheMode: ResourceLoader.CacheMode.Reuse) is null)
            {
                failures.Add($"international font failed to load: {path}");
            }
        }
        AuditEffectTextures(failures);
        AuditSurfaceTextures(failures);
        AuditPistonArt(failures);
        AuditSeatedOccupantArt(failures);
        AuditPartBaseStyles(failures);
        // The part alpha audit appends to the same list and returns the geometry count shown in
        // the summary.
        var visualGeometryCount = PartAlphaAssetAudit.Audit(failures);

        // Counts are compared only after every check has run, so a count mismatch is reported
        // alongside load failures rather than in place of them.
        CheckCount("decal images", decalPaths.Count, decalImageExpected, failures);
        CheckCount("palette decals", decalCount, decalExpected, failures);
        CheckCount("audio assets", audioPaths.Count, audioExpected, failures);
        if (failures.Count == 0)
        {
            GD.Print($"EXPORT_RESOURCE_AUDIT OK: " +
                $"{decalPaths.Count} decal images, " +
                $"{decalCount} palette decals, " +
                $"{audioPaths.Count} audio assets, " +
                $"{bodyPictureCount} body pictures, {waterMapCount} water maps, " +
                $"{visualGeometryCount} visual geometry assets");
            host.GetTree().Quit(0);
        }
        else
        {
            // Individual failures are printed only when the audit fails; a pass prints just the
            // summary line.
            foreach (var failure in failures) GD.PrintErr($"EXPORT_RESOURCE_AUDIT: {failure}");
            host.GetTree().Quit(7);
        }
        return true;
    }

    /// <summary>
    /// Each stock part is serialized to JSON, and every image-like string in it is resolved against
    /// that part's own folder. One path set shared across all parts stops a texture used by several
    /// parts from being loaded twice.
    /// </summary>
    private static void AuditPartBaseStyles(List<string> failures)
    {
        var checkedPaths = new HashSet<string>(StringComparer.Ordinal);
        foreach (var stock in PartCatalog.StockAll)
        {
            var id = stock.Id;
            var baseDir = Catalogs.PartSourceFor(id)?.BaseDir
                ?? "res://assets/parts/" + id;
            var node = PartDefCodec.ToJson(stock);
            AuditAppearanceUnitReferences(node, baseDir, failures, checkedPaths);
        }
    }

    private static void AuditAppearanceUnitReferences(
        JsonNode node,
        string baseDir,
        List<string> failures,
        HashSet<string> checkedPaths)
    {
        // Walks objects and arrays recursively. Only string values with a known image extension
        // are checked, so numbers, booleans, null entries and other strings are ignored.
        switch (node)
        {
            case JsonObject obj:
                foreach (var (_, value) in obj) AuditAppearanceUnitReferences(value, baseDir, failures, checkedPaths);
                break;
            case JsonArray array:
                foreach (var value in array) AuditAppearanceUnitReferences(value, baseDir, failures, checkedPaths);
                break;
            case JsonValue value when value.TryGetValue<string>(out var reference):
                // Lower-casing makes the match case-insensitive, so 'hull.PNG' gives '.png'; a
                // string without an extension gives an empty string and is skipped.
                var extension = Path.GetExtension(reference).ToLowerInvariant();
                if (extension is ".png" or ".webp" or ".svg" or ".jpg" or ".jpeg")
                {
                    AuditPartBaseStyleReference(reference, baseDir, failures, checkedPaths);
                }
                break;
        }
    }

    private static void AuditPartBaseStyleReference(
        string reference,
        string baseDir,
        List<string> failures,
        HashSet<string> checkedPaths)
    {
        // A reference the path policy refuses is reported every time it appears, since rejection
        // happens before the duplicate check.
        var path = ModAssetPathPolicy.ResolveTextureRef(baseDir, reference);
        if (path is null)
        {
            failures.Add($"part base style ref rejected: {reference}");
            return;
        }
        // Add returns false for a path already checked, so each resolved path is loaded and
        // reported at most once per audit.
        if (!checkedPaths.Add(path)) return;
        var texture = ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
        if (texture is null || texture.GetWidth() <= 0 || texture.GetHeight() <= 0)
        {
            failures.Add($"part base style failed to load: {path}");
        }
    }

    /// <summary>
    /// Checks the stock catalog's pictures and extra art, then adds the count from other systems.
    /// The total counts resolved stock references, including ones that failed to load, plus every
    /// distinct reference collected from other systems.
    /// </summary>
    private static int AuditBodyPictures(List<string> failures)
    {
        var checkedCount = 0;
        void CheckRef(string bodyId, string label, string reference)
        {
            // All body art references resolve against the stock body art root, not a per-body
            // folder.
            var path = ModAssetPathPolicy.ResolveTextureRef(StockBodyArtRoot, reference);
            if (path is null)
            {
                failures.Add($"body '{bodyId}' {label} ref rejected: {reference}");
                return;
            }
            var texture = ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
            // The counter rises for each resolved path before the load result is known, so it
            // measures references checked, not textures that loaded.
            checkedCount++;
            if (texture is null)
            {
                failures.Add($"body '{bodyId}' {label} failed to load: {path}");
            }
            else if (texture.GetWidth() <= 0 || texture.GetHeight() <= 0)
            {
                failures.Add($"body '{bodyId}' {label} has invalid dimensions: {path}");
            }
        }
        // Every stock body picture and extra art file must load.
        foreach (var body in SolarSystem.DefaultCatalog())
        {
            // The main picture and its optional surface picture are checked only when the picture
            // is drawable; extra art files are checked either way.
            if (body.Appearance?.Picture is { IsDrawable: true } picture)
            {
                CheckRef(body.Id, "picture", picture.Texture);
                if (picture.HasSurfacePicture)
                {
                    CheckRef(body.Id, "surface picture", picture.SurfaceTexture);
                }
            }
            foreach (var file in ExtraBodyArtFiles)
            {
                var checkedReference = BodyArtFiles.Reference(body, file);
                if (checkedReference is not null)
                {
                    CheckRef(body.Id, file.ToString(), checkedReference);
                }
            }
        }
        // This zero check covers only the stock catalog, because the other-systems count is added
        // afterward.
        if (checkedCount == 0) failures.Add("stock catalog exposed no body pictures to audit");
        // Other systems ship art too: walk every known system and a spread-out
        // sample of the catalog systems.
        checkedCount += AuditOtherSystemPictures(failures);
        return checkedCount;
    }

    private static int AuditOtherSystemPictures(List<string> failures)
    {
        // Gathers references into the shared map. TryAdd keeps the first body that used a
        // reference, so a failure names only that body.
        static void Collect(IEnumerable<BodyDef> catalog,
            IDictionary<string, string> refs)
        {
            foreach (var body in catalog)
            {
                foreach (var file in ExtraBodyArtFiles)
                {
                    var checkedReference = BodyArtFiles.Reference(body, file);
                    if (checkedReference is not null) refs.TryAdd(checkedReference, body.Id);
                }
                // A picture that is not drawable skips only the picture references; that body's
                // extra art was already collected above.
                if (body.Appearance?.Picture is not { IsDrawable: true } picture) continue;
                refs.TryAdd(picture.Texture, body.Id);
                if (picture.HasSurfacePicture) refs.TryAdd(picture.SurfaceTexture, body.Id);
            }
        }
        // Ordinal sorting keeps the failure order stable between runs, and the map merges
        // duplicate references across all systems.
        var refs = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var known in KnownStarSystemCatalog.All.Values)
        {
            Collect(known.BuildCatalog(), refs);
        }
        var allSystems = GalacticCatalog.Default.Systems;
        // With 50 systems, 50 / 96 is 0 and is raised to 1, so every system is visited; with 200
        // systems the stride is 2 and indices 0, 2, ..., 198 are visited.
        var step = Math.Max(1, allSystems.Count / SampledCatalogSystems);
        for (var i = 0; i < allSystems.Count; i += step)
        {
            Collect(StarSystemContent.BuildCatalog(allSystems[i]), refs);
        }
        foreach (var (reference, bodyId) in refs)
        {
            var path = ModAssetPathPolicy.ResolveTextureRef(StockBodyArtRoot, reference);
            // Unlike the stock audit, these references only need to load; their dimensions are not
            // checked.
            if (path is null) failures.Add($"body '{bodyId}' picture ref rejected: {reference}");
            else if (ResourceLoader.Load<Texture2D>(
                path, cacheMode: ResourceLoader.CacheMode.Reuse) is null)
                failures.Add($"body '{bodyId}' picture failed to load: {path}");
        }
        // The count includes rejected and failed references, because it is the size of the
        // collected map.
        return refs.Count;
    }

    /// <summary>
    /// Shaders pass only when they load and have non-blank code; effect textures must also have
    /// positive dimensions.
    /// </summary>
    private static void AuditEffectTextures(List<string> failures)
    {
        var starSizing = ResourceLoader.Load<Shader>(
            "res://assets/shaders/map_star_sizing.gdshader",
            cacheMode: ResourceLoader.CacheMode.Reuse);
        if (starSizing is null || string.IsNullOrWhiteSpace(starSizing.Code))
            failures.Add("map shader failed to load: res://assets/shaders/map_star_sizing.gdshader");
        var waveBeam = ResourceLoader.Load<Shader>(
            "res://assets/shaders/wave_beam.gdshader",
            cacheMode: ResourceLoader.CacheMode.Reuse);
        if (waveBeam is null || string.IsNullOrWhiteSpace(waveBeam.Code))
            failures.Add("effect shader failed to load: res://assets/shaders/wave_beam.gdshader");
        foreach (var path in new[]
        {
            "res://assets/shaders/surface_plume.gdshader",
            "res://assets/shaders/surface_plume_fountain.gdshader",
        })
        {
            var shader = ResourceLoader.Load<Shader>(
                path,
                cacheMode: ResourceLoader.CacheMode.Reuse);
            if (shader is null || string.IsNullOrWhiteSpace(shader.Code))
                failures.Add($"surface plume shader failed to load: {path}");
        }
        foreach (var path in EffectTexturePaths)
        {
            var texture = ResourceLoader.Load<Texture2D>(
                path,
                cacheMode: ResourceLoader.CacheMode.Reuse);
            if (texture is null)
                failures.Add($"effect texture failed to load: {path}");
            else if (texture.GetWidth() <= 0 || texture.GetHeight() <= 0)
                failures.Add($"effect texture has invalid dimensions: {path}");
        }
    }

    /// <summary>
    /// Every path listed by the piston art cache must load with positive dimensions; a null texture
    /// and a zero size are reported separately.
    /// </summary>
    private static void AuditPistonArt(List<string> failures)
    {
        foreach (var path in PistonArtCache.AllPaths)
        {
            var texture = ResourceLoader.Load<Texture2D>(
                path,
                cacheMode: ResourceLoader.CacheMode.Reuse);
            if (texture is null)
                failures.Add($"piston art failed to load: {path}");
            else if (texture.GetWidth() <= 0 || texture.GetHeight() <= 0)
                failures.Add($"piston art has invalid dimensions: {path}");
        }
    }

    /// <summary>
    /// Same load and size checks for each seated occupant art path, with failures labelled as
    /// seated astronaut art.
    /// </summary>
    private static void AuditSeatedOccupantArt(List<string> failures)
    {
        foreach (var path in SeatedOccupantArt.AllPaths)
        {
            var texture = ResourceLoader.Load<Texture2D>(
                path,
                cacheMode: ResourceLoader.CacheMode.Reuse);
            if (texture is null)
                failures.Add($"seated astronaut art failed to load: {path}");
            else if (texture.GetWidth() <= 0 || texture.GetHeight() <= 0)
                failures.Add($"seated astronaut art has invalid dimensions: {path}");
        }
    }

    /// <summary>
    /// Each surface family must ship one PNG at an exact size: 4096 by 768, or 2048 by 384 in
    /// builds with the android feature.
    /// </summary>
    private static void AuditSurfaceTextures(List<string> failures)
    {
        foreach (var id in SurfaceTextureFamily.All)
        {
            var path = $"res://assets/terrain/surface/{id}.png";
            var texture = ResourceLoader.Load<Texture2D>(
                path,
                cacheMode: ResourceLoader.CacheMode.Reuse);
            if (texture is null)
            {
                failures.Add($"surface texture failed to load: {path}");
                // A texture that failed to load skips the size check, so it is reported once.
                continue;
            }
            var expectedWidth = OS.HasFeature("android") ? 2048 : 4096;
            var expectedHeight = OS.HasFeature("android") ? 384 : 768;
            if (texture.GetWidth() != expectedWidth ||
                texture.GetHeight() != expectedHeight)
                failures.Add($"surface texture has unexpected dimensions: {path}");
        }
    }

    /// <summary>
    /// Checks the planet material noise texture, the shared shader includes and the planet shaders,
    /// then rebuilds each stock water map as an R8 image and uploads it as a texture. Returns how
    /// many water maps got through upload without throwing.
    /// </summary>
    private static int AuditWaterMaps(List<string> failures)
    {
        var materialDetail = ResourceLoader.Load<Texture2D>(
            "res://assets/shaders/planet_material_noise.tres",
            cacheMode: ResourceLoader.CacheMode.Reuse);
        if (materialDetail is null || materialDetail.GetWidth() <= 0 || materialDetail.GetHeight() <= 0)
            failures.Add("planet material detail failed to load: res://assets/shaders/planet_material_noise.tres");
        foreach (var path in new[]
        {
            "res://assets/shaders/water_map.gdshaderinc",
            "res://assets/shaders/planet_limb.gdshaderinc",
            "res://assets/shaders/planet_light.gdshaderinc",
            "res://assets/shaders/cloud_cover_core.gdshaderinc",
            "res://assets/shaders/atmosphere_halo.gdshaderinc",
            "res://assets/shaders/planet_water_color.gdshaderinc",
            "res://assets/shaders/planet_material_detail.gdshaderinc",
            "res://assets/shaders/planet_coast.gdshaderinc",
        })
        {
            var include = ResourceLoader.Load<ShaderInclude>(
                path,
                cacheMode: ResourceLoader.CacheMode.Reuse);
            if (include is null || string.IsNullOrWhiteSpace(include.Code))
                failures.Add($"planet material include failed to load: {path}");
        }
        foreach (var path in new[]
        {
            "res://assets/shaders/planet_terrain.gdshader",
            "res://assets/shaders/planet_terrain_far.gdshader",
            "res://assets/shaders/planet_surface.gdshader",
            "res://assets/shaders/map_atmosphere.gdshader",
            "res://assets/shaders/cloud_cover.gdshader",
            "res://assets/shaders/planet_sphere.gdshader",
            "res://assets/shaders/planet_water.gdshader",
        })
        {
            var shader = ResourceLoader.Load<Shader>(
                path,
                cacheMode: ResourceLoader.CacheMode.Reuse);
            if (shader is null || string.IsNullOrWhiteSpace(shader.Code))
                failures.Add($"planet material shader failed to load: {path}");
        }
        var count = 0;
        foreach (var body in SolarSystem.DefaultCatalog())
        {
            // Bodies without water, or with water but no map, are skipped and not counted.
            if (body.Water is not { Map: { } map }) continue;
            try
            {
                var water = WaterMap2D.FromDef(map);
                // R8 stores one byte per texel, so the samples are laid out as a width-by-height
                // grid of single-channel bytes.
                using var image = Image.CreateFromData(
                    water.Width,
                    water.Height,
                    false,
                    Image.Format.R8,
                    water.Samples.ToArray());
                using var texture = ImageTexture.CreateFromImage(image);
                // A size mismatch after upload adds a failure, but the map is still counted,
                // because the count follows the check unconditionally.
                if (texture.GetWidth() != water.Width || texture.GetHeight() != water.Height)
                    failures.Add($"body '{body.Id}' water map failed to upload");
                count++;
            }
            catch (Exception ex)
            {
                // An exception from decoding the definition or building the image is recorded for
                // that body, which is left uncounted, and the remaining bodies are still checked.
                failures.Add($"body '{body.Id}' water map failed: {ex.Message}");
            }
        }
        if (count == 0) failures.Add("stock catalog exposed no water maps to audit");
        return count;
    }

    /// <summary>
    /// Reads the integer after an option, so '--expect-audio 42' gives 42. An absent option, an
    /// option in last place, a non-integer or a negative number adds a failure and returns -1.
    /// </summary>
    private static int ReadExpected(string[] args, string option, List<string> failures)
    {
        var index = Array.IndexOf(args, option);
        if (index < 0 || index + 1 >= args.Length ||
            !int.TryParse(args[index + 1], out var value) || value < 0)
        {
            failures.Add($"missing or invalid audit option {option}");
            return -1;
        }
        return value;
    }

    private static void CheckCount(
        string label,
        int actual,
        int expected,
        List<string> failures)
    {
        // A negative expected value means no comparison: expected -1 with 30 found adds nothing,
        // while expected 30 with 29 found reports 'expected 30, found 29'.
        if (expected >= 0 && actual != expected)
            failures.Add($"{label}: expected {expected}, found {actual}");
    }
}
