/*
 * Traces a square planet picture into sampled terrain heights, imports or previews a 2D water map,
 * and seeds new worlds, stars and black holes with default fields and a unique id. The
 * traced-terrain and water-map import paths share one async pattern: a busy flag blocks re-entry,
 * the model and a deep clone of its patch are captured, heavy decoding runs on Task.Run, and the
 * result is dropped if the host left the scene tree or the workspace changed meanwhile. The form
 * is rebuilt at start and in finally so controls reflect the busy flag, and EnsureIdentity mints
 * an id before any result is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Engine;
using GarleZa.Mods;
using GarleZa.Persistence;
using Godot;

namespace GarleZa.UI;
internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Magnitudes below 1000 m print as signed whole metres, and larger ones as kilometres with one
    /// optional decimal. Zero prints as "+0 m", because the positive format section
    /// also covers zero.
    /// </summary>
    private static string FormatHeight(double metres) =>
        Math.Abs(metres) < 1e3
            ? $"{metres:+0;-0} m"
            : $"{metres / 1e3:+0.#;-0.#} km";

    /// <summary>
    /// Runs as async void, so every failure must be caught inside; allowOpaqueBackground is true
    /// only when the solid-background confirmation dialog calls back in.
    /// </summary>
    private async void BakeTerrainFromPicture(byte[] bytes, bool allowOpaqueBackground = false)
    {
        // A second request while a bake is running is silently ignored.
        if (_terrainBakeBusy) return;
        _terrainBakeBusy = true; _terrainBakeError = null;
        // The captured model reference and cloned patch are compared after the await to detect
        // edits made while the bake ran.
        var model = _model; var originalPatch = model.Patch.DeepClone(); RebuildForm();
        SetStatus(GarleZa.Loc.T("Tracing the planet picture…"), false, false);
        try
        {
            // A missing, unparsable or non-positive radius throws here and surfaces through the
            // catch as a collider-bake failure.
            if (!BodyNumberText.TryParse(_model.DisplayValue("radius"), out var radius) || radius <= 0)
                throw new InvalidDataException(GarleZa.Loc.T("Set the body's radius first; the profile is scaled to it."));
            using var image = ImageUpload.Decode(bytes);
            int size = image.GetWidth();
            if (image.GetHeight() != size)
                throw new InvalidDataException(GarleZa.Loc.T("The planet picture must be square to trace its outline; import a square picture first."));
            // Converting to Rgba8 gives GetData four bytes per pixel, the layout the bakers
            // receive.
            image.Convert(Godot.Image.Format.Rgba8);
            byte[] rgba = image.GetData();
            // Returning here still runs finally, which clears the busy flag before the user
            // answers, so the confirmed call is not blocked by the guard.
            if (!allowOpaqueBackground && RadialProfileBaker.HasOpaqueBackground(size, size, rgba))
            {
                SetStatus("", false, false);
                ConfirmOpaqueBackgroundBake(bytes);
                return;
            }
            // The bake yields the height profile and an optional material mask; a null mask later
            // clears the mask node.
            var (profile, materialMask) = await Task.Run(
                new ProfileBakeJob { Width = size, Height = size, Rgba = rgba, Radius = radius }.Bake);
            // The scene may have been freed during the await; nothing is written and finally skips
            // RebuildForm.
            if (!GodotObject.IsInstanceValid(_host) || !_host.IsInsideTree()) return;
            // Results are discarded if the model object was replaced or its patch differs in any
            // way from the snapshot.
            if (!ReferenceEquals(model, _model) || !JsonNode.DeepEquals(originalPatch, _model.Patch))
            {
                _terrainBakeError = GarleZa.Loc.T("The workspace changed during the bake. Bake again to use the updated planet.");
                SetStatus(_terrainBakeError, true, false);
                return;
            }
            EnsureIdentity();
            var heights = new JsonArray();
            foreach (double height in profile.HeightsMetres) AotJson.Add(heights, height);
            // Switching to the sampled kind with inline heights, and setting samplesFile to null,
            // ties the terrain to the freshly traced samples.
            _model.SetFromText("terrain.kind", SampledTerrainKind, BodyFieldKind.Text);
            _model.SetNode("terrain.heightSamplesMetres", heights);
            _model.SetNode("terrain.samplesFile", null);
            _model.SetNode(MaterialMaskPath, materialMask is { } mask ? new JsonObject
            {
                ["width"] = mask.Width, ["height"] = mask.Height,
                ["metresPerPixel"] = mask.MetresPerPixel,
                ["originPixelX"] = mask.OriginPixelX, ["originPixelY"] = mask.OriginPixelY,
                ["densityDeflateBase64"] = mask.DensityDeflateBase64,
            } : null);
            // Detail amplitude is forced to 0 only when no effective value exists; an explicit
            // value is kept.
            if (_model.EffectiveNode("terrain.detailAmplitude") is null)
                _model.SetFromText("terrain.detailAmplitude", "0", BodyFieldKind.Number);
            // With a base picture present, mapping becomes planar and the suggested cutout is
            // rounded to four decimals before formatting.
            if (_model.EffectiveNode("appearance.picture") is JsonObject)
            {
                _model.SetFromText("appearance.picture.mapping", "planar", BodyFieldKind.Text);
                _model.SetFromText("appearance.picture.cutout", BodyNumberText.Format(Math.Round(profile.SuggestedCutout, 4)), BodyFieldKind.Number);
            }
            // The note is cleared to null for convex outlines so a stale concave note does not
            // persist.
            _terrainBakeNote = profile.IsConcave
                ? GarleZa.Loc.F("{0:#,0} of {1:#,0} rays crossed holes or overhangs in the outline, so a concave cave map was baked too: those holes and arches are real voids craft can fly into.", profile.MultiRunRays, profile.HeightsMetres.Length)
                : null;
            MarkDirty();
            // For example, heights from -250 to 12345 metres report as "-250 m" to "+12.3 km".
            SetStatus(GarleZa.Loc.F("Traced {0:#,0} heights from the picture ({1} to {2}). Save Draft or Apply to keep it.", profile.HeightsMetres.Length, FormatHeight(profile.MinHeightMetres), FormatHeight(profile.MaxHeightMetres)), false, false);
        }
        catch (Exception exception)
        {
            // The error is stored even if the host is gone; the status line is only touched while
            // the host is in the tree.
            _terrainBakeError = GarleZa.Loc.F("Collider bake failed: {0}", exception.Message);
            if (GodotObject.IsInstanceValid(_host) && _host.IsInsideTree()) SetStatus(_terrainBakeError, true, false);
        }
        finally
        {
            _terrainBakeBusy = false;
            if (GodotObject.IsInstanceValid(_host) && _host.IsInsideTree()) RebuildForm();
        }
    }

    /// <summary>
    /// Parents the dialog on the UI layer when one exists, else on the host; BAKE SQUARE reruns the
    /// bake with the opaque-background check skipped.
    /// </summary>
    private void ConfirmOpaqueBackgroundBake(byte[] bytes) => UiModal.Confirm(
        _uiLayer ?? (Node)_host,
        GarleZa.Loc.T("SOLID BACKGROUND"),
        GarleZa.Loc.T("The picture has no transparent background, so its traced outline is the whole square and the planet becomes a square. Erase the background around the planet so it is transparent, then import the picture again. Bake the square only if that is the shape you want."),
        GarleZa.Loc.T("BAKE SQUARE"), () => BakeTerrainFromPicture(bytes, true));

    /// <summary>
    /// Without a water block the section shows only a hint; otherwise it shows a state line and
    /// import buttons, plus view and remove buttons when a map exists.
    /// </summary>
    private void BuildWaterMapControls(VBoxContainer col)
    {
        col = BeginSection(col, GarleZa.Loc.T("WATER MAP"));
        // _waterMapSection is reassigned as controls are added and ends on the last button
        // created: remove when a map exists, otherwise the distance button.
        _waterMapSection = col;
        if (!_model.BlockPresent("water"))
        {
            col.AddChild(UiKit.BodyLabel(GarleZa.Loc.T("Enable water in SURFACE before importing a water map."), 12, AppTheme.TextSecondary));
            return;
        }
        // A null result while HasWaterMap is true means a map is configured but could not be read,
        // hence the unavailable message.
        var currentMap = ReadWaterMap();
        string state = currentMap == null
            ? _model.HasWaterMap ? GarleZa.Loc.T("Water map unavailable. Check VALIDATION, or replace the map.")
                : GarleZa.Loc.T("No 2D water map. Import a square grayscale PNG or WebP: black is water, white is land. Keep its canvas aligned with the base picture.")
            : GarleZa.Loc.F("{0} × {1} px · shared by terrain, water and shoreline queries. Picture rotation and cutout also apply to the map.",
                currentMap["width"], currentMap["height"]);
        // Derived-map and derivation-failure notices replace the state text, with the derived case
        // taking priority.
        if (_waterMapDerived) state = GarleZa.Loc.T("This picture replaces the inherited art, so its inherited water map no longer matches. The game derives a map from the picture (blue = water) instead. BAKE WATER MAP FROM PICTURE stores that map in the mod; import a mask or distance map to hand-author it.");
        else if (_waterMapDeriveFailure is not null) state = GarleZa.Loc.F("This picture replaces the inherited art, but no water map could be derived from it ({0}). The inherited map's coastlines will not match; import a matching mask.", _waterMapDeriveFailure);
        col.AddChild(UiKit.BodyLabel(state, 12,
            _waterMapDeriveFailure is not null ? AppTheme.DangerBright : AppTheme.TextSecondary));
        col.AddChild(UiKit.BodyLabel(GarleZa.Loc.T("Use lossless WebP for precise coastlines. Animated images are not supported."),
            12, AppTheme.TextSecondary));
        var import = UiKit.OutlinedButton(GarleZa.Loc.T("IMPORT / REPLACE MASK"), () => OpenWaterMapDialog(false),
            LucideIcons.FolderOpen);
        import.Disabled = _waterImportBusy;
        var distance = UiKit.OutlinedButton(GarleZa.Loc.T("IMPORT DISTANCE MAP JSON"), () => OpenWaterMapDialog(true),
            LucideIcons.FolderOpen);
        distance.Disabled = _waterImportBusy;
        _waterMapSection = distance;
        // With no map, viewing and removing make no sense, so only the two import buttons are laid
        // out.
        if (!_model.HasWaterMap)
        {
            col.AddChild(KeyGrid(import, distance));
            BuildPictureWaterDerivation(col);
            return;
        }
        var preview = UiKit.OutlinedButton(GarleZa.Loc.T("VIEW WATER MAP"), PreviewWaterMap, LucideIcons.Search);
        // Removal clears both the inline map and any mapFile reference.
        var remove = UiKit.OutlinedButton(GarleZa.Loc.T("REMOVE WATER MAP"), () => { _model.SetNode("water.map", null); _model.SetNode("water.mapFile", null); MarkDirty(true); }, LucideIcons.Trash, destructive: true);
        remove.Disabled = _waterImportBusy;
        col.AddChild(KeyGrid(import, distance, preview, remove));
        _waterMapSection = remove;
        BuildPictureWaterDerivation(col);
    }

    private static GridContainer KeyGrid(params Button[] keys)
    {
        // Uses one column when field rows stack, otherwise two, with an 8-unit gap scaled by the
        // theme.
        var grid = new GridContainer
        {
            Columns = FieldRowsStack() ? 1 : 2,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        int gap = Mathf.RoundToInt(AppTheme.S(8));
        grid.AddThemeConstantOverride("h_separation", gap);
        grid.AddThemeConstantOverride("v_separation", gap);
        foreach (var key in keys)
        {
            key.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            grid.AddChild(key);
        }
        return grid;
    }

    /// <summary>
    /// Masks come through the image picker, whose callback supplies bytes directly; distance maps
    /// are picked as JSON paths and read here, so read failures need their own catch.
    /// </summary>
    private void OpenWaterMapDialog(bool distanceMap)
    {
        if (!distanceMap)
        {
            NativeFilePicker.OpenImage(_uiLayer ?? (Node)_host, GarleZa.Loc.T("Import water mask"), (_, bytes) => ImportWaterMap(bytes, false),
                message => SetStatus(GarleZa.Loc.F("Water map import failed: {0}", message), true, false));
            return;
        }
        NativeFilePicker.OpenFile(_uiLayer ?? (Node)_host, "json", GarleZa.Loc.T("Water distance map"), GarleZa.Loc.T("Import water map"), path =>
        {
            try { ImportWaterMap(NativeFilePicker.ReadAllBytes(path), distanceMap); }
            catch (Exception exception) { SetStatus(GarleZa.Loc.F("Water map import failed: {0}", exception.Message), true, false); }
        }, message => SetStatus(GarleZa.Loc.F("Water map import failed: {0}", message), true, false));
    }

    /// <summary>
    /// This overload only yields MaskPng or DistanceJson, never Picture.
    /// </summary>
    private void ImportWaterMap(byte[] bytes, bool distanceMap) =>
        ImportWaterMap(bytes, distanceMap ? WaterMapSource.DistanceJson : WaterMapSource.MaskPng);

    /// <summary>
    /// The source chooses the pipeline: DistanceJson parses JSON, MaskPng reads grayscale pixels,
    /// and Picture derives water from colours using the water rule.
    /// </summary>
    private async void ImportWaterMap(byte[] bytes, WaterMapSource source)
    {
        if (_waterImportBusy) return; bool distanceMap = source == WaterMapSource.DistanceJson;
        // The water rule is captured with the model so a Picture bake uses the rule in force when
        // it started.
        _waterImportBusy = true; var model = _model; var rule = _waterRule; var originalPatch = model.Patch.DeepClone(); RebuildForm();
        SetStatus(GarleZa.Loc.T("Preparing water map…"), false, false);
        try
        {
            // Square base art is required only when a picture texture is loaded; with none, this
            // check is skipped.
            if (_pictureTexture is not null && _pictureTexture.GetWidth() != _pictureTexture.GetHeight())
                throw new InvalidDataException(GarleZa.Loc.T("A water-mapped planet needs square base art; import a matching square picture first."));
            WaterMapDef def;
            if (distanceMap)
            {
                // Distance maps over 32 MiB (33,554,432 bytes) are rejected before parsing.
                if (bytes.Length > 32 * 1024 * 1024)
                    throw new InvalidDataException(GarleZa.Loc.T("Distance map exceeds its size limit."));
                def = await Task.Run(() => BodyDefCodec.WaterMapFromJson(JsonNode.Parse(bytes), "water.map"));
            }
            else
            {
                using var image = ImageUpload.Decode(bytes);
                int width = image.GetWidth(), height = image.GetHeight();
                // Widths from 2 to 4096 pass only when the image is square; 4097×4097 or 512×256
                // are rejected.
                if (width < 2 || width > 4096 || height != width)
                    throw new InvalidDataException(GarleZa.Loc.T("Use a square PNG or WebP between 2 and 4096 pixels wide."));
                image.Convert(Godot.Image.Format.Rgba8);
                byte[] rgba = image.GetData();
                // Only the Picture source applies the water colour rule; MaskPng reads the grayscale
                // image as-is.
                def = await Task.Run(() => (source == WaterMapSource.Picture
                    ? WaterMapBaker.FromPicture(width, height, rgba, rule: rule)
                    : WaterMapBaker.FromRgba32(width, height, rgba)).ToDef());
            }
            // Same staleness checks as the terrain bake: a freed host returns silently, a changed
            // workspace reports and drops the map.
            if (!GodotObject.IsInstanceValid(_host) || !_host.IsInsideTree()) return;
            if (!ReferenceEquals(model, _model) || !JsonNode.DeepEquals(originalPatch, _model.Patch))
            { SetStatus(GarleZa.Loc.T("The workspace changed during import. Import again to use this mask with the updated planet."), true, false); return; }
            // Writing an inline map sets mapFile to null so no file reference remains alongside
            // the inline map.
            EnsureIdentity(); _model.SetNode("water.map", BodyDefCodec.WaterMapToJson(def)); _model.SetNode("water.mapFile", null);
            if (_model.EffectiveNode("appearance.picture") is JsonObject) _model.SetFromText("appearance.picture.mapping", "planar", BodyFieldKind.Text);
            MarkDirty(); SetStatus(source == WaterMapSource.Picture
                ? GarleZa.Loc.F("Baked a {0}×{1} water map from the picture. Save Draft or Apply to keep it.", def.Width, def.Height)
                : GarleZa.Loc.F("Imported {0}×{1} water map. Save Draft or Apply to keep it.", def.Width, def.Height), false, false);
        }
        catch (Exception exception)
        {
            string message = exception.Message;
            // ArgumentException messages end with " (Parameter 'name')"; that suffix is cut, so
            // "Bad width (Parameter 'w')" shows as "Bad width".
            int parameter = message.IndexOf(" (Parameter", StringComparison.Ordinal); if (parameter >= 0) message = message[..parameter];
            if (GodotObject.IsInstanceValid(_host) && _host.IsInsideTree()) SetStatus(GarleZa.Loc.F("Water map import failed: {0}", message), true, false);
        }
        finally
        {
            _waterImportBusy = false;
            if (GodotObject.IsInstanceValid(_host) && _host.IsInsideTree()) RebuildForm();
        }
    }

    /// <summary>
    /// Runs synchronously; codec errors are joined with "; " and reported through the same status
    /// line as other failures.
    /// </summary>
    private void PreviewWaterMap()
    {
        try
        {
            var errors = new CodecErrors(); var json = ReadWaterMap(errors);
            if (errors.IsNotEmpty) throw new InvalidDataException(string.Join("; ", errors.ToList()));
            // With no readable map and no errors there is nothing to show, so no modal opens.
            if (json is null) return;
            var map = WaterMap2D.FromDef(BodyDefCodec.WaterMapFromJson(json, "water.map"));
            // L8 expects one byte per sample, so the sample count must equal width times height.
            using var image = Godot.Image.CreateFromData(map.Width, map.Height, false, Godot.Image.Format.L8, map.Samples.ToArray());
            var modal = UiModal.Open(_uiLayer ?? (Node)_host, GarleZa.Loc.T("WATER MAP"), JumpPickerWidth, true);
            modal.Content.AddChild(new TextureRect { Texture = ImageTexture.CreateFromImage(image),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = new Vector2(AppTheme.S(240), AppTheme.S(240)), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore });
            modal.Content.AddChild(UiKit.BodyLabel(GarleZa.Loc.T("Black = water · white = land · gray = coastal distance · a flat silhouette uses transparent = water"), 13));
        }
        catch (Exception exception) { SetStatus(GarleZa.Loc.F("Water map preview failed: {0}", exception.Message), true, false); }
    }

    /// <summary>
    /// The black-hole flag takes precedence over the star flag; neither set seeds a generic world.
    /// </summary>
    private void SeedNewBody(bool star, bool blackHole = false)
    {
        if (blackHole) { SeedNewBlackHole(); return; }
        if (star) { SeedNewStar(); return; }
        _model.SetFromText("name", "New World", BodyFieldKind.Text);
        _model.SetId(MintBodyId());
        _model.SetFromText("radius", "1000000", BodyFieldKind.Number);
        _model.SetFromText("surfaceGravity", "3.7", BodyFieldKind.Number);
        // The parent comes from the request when given, otherwise the scope's root body.
        string parentId = _request.NewParentId ?? ScopeRootId();
        _model.SetFromText("parentId", parentId, BodyFieldKind.Text);
        // Equal periapsis and apoapsis give a circular orbit at the seeded radius.
        double seedRadius = SeedOrbitRadius(parentId);
        _model.SetNode("orbit", new JsonObject { ["periapsis"] = seedRadius, ["apoapsis"] = seedRadius, ["prograde"] = true });
        _model.SetNode("appearance", new JsonObject
        {
            ["oceanColor"] = "#334455", ["surfaceColor"] = "#AA8855", ["atmosphereColor"] = "#00000000", ["atmosphereThickness"] = 0
        });
    }

    private void SeedNewBlackHole()
    {
        _model.SetFromText("name", "New Black Hole", BodyFieldKind.Text);
        _model.SetId(MintBodyId());
        _model.SetFromText("parentId", _request.NewParentId ?? ScopeRootId(), BodyFieldKind.Text);
        // Seeds a circular orbit at 3.0e12 with equal periapsis and apoapsis, plus a blackHole
        // block.
        _model.SetNode("orbit", new JsonObject { ["periapsis"] = 3.0e12, ["apoapsis"] = 3.0e12, ["prograde"] = true });
        _model.SetNode("blackHole", new JsonObject { ["solarMasses"] = 10d, ["accretion"] = 0.4 });
    }

    private void SeedNewStar()
    {
        _model.SetFromText("name", "New Star", BodyFieldKind.Text);
        _model.SetId(MintBodyId());
        // Stars are marked by the kind field and also get atmosphere and gas-envelope blocks.
        _model.SetFromText("kind", "star", BodyFieldKind.Text);
        _model.SetFromText("luminosity", "1", BodyFieldKind.Number);
        _model.SetFromText("radius", "696340000", BodyFieldKind.Number);
        _model.SetFromText("surfaceGravity", "274", BodyFieldKind.Number);
        _model.SetFromText("parentId", _request.NewParentId ?? ScopeRootId(), BodyFieldKind.Text);
        _model.SetNode("orbit", new JsonObject { ["periapsis"] = 3.0e12, ["apoapsis"] = 3.0e12, ["prograde"] = true });
        _model.SetNode("atmosphere", new JsonObject { ["surfaceDensity"] = 2.0e-4, ["scaleHeight"] = 140000, ["topAltitude"] = 2000000 });
        _model.SetNode("gasEnvelope", new JsonObject
        {
            ["coreRadiusFraction"] = 0.25, ["oneBarTemperatureK"] = 5772,
            ["lapseKPerMetre"] = 3.0e-2, ["coreTemperatureK"] = 15700000, ["maxDensity"] = 1408
        });
        _model.SetNode("appearance", new JsonObject
        {
            ["oceanColor"] = "#FFC857", ["surfaceColor"] = "#FFB300", ["surfaceStrokeMetres"] = 0,
            ["atmosphereColor"] = "#FFD18066", ["atmosphereThickness"] = 0.05
        });
    }

    /// <summary>
    /// When editing a star system, ids come from MintSystemBodyId; otherwise ids from the system
    /// catalog and this mod's manifest are collected case-insensitively and a candidate is accepted
    /// only if not in that set.
    /// </summary>
    private string MintBodyId()
    {
        if (EditsStarSystem) return MintSystemBodyId();
        var taken = new HashSet<string>(
            GarleZa.Mods.Catalogs.System.Select(body => body.Id), StringComparer.OrdinalIgnoreCase);
        foreach (var body in _mod.Manifest.Bodies.OfType<JsonObject>())
        {
            var id = StringAt(body, "id");
            if (id != null) taken.Add(id);
        }
        return ModIdentity.ComposeUniqueId("body.", _mod.Manifest.Id + "-world", "world", taken.Contains);
    }

    /// <summary>
    /// The body being edited shows its live name from the model; others are looked up in the
    /// scope's base bodies, then the default catalog, before falling back to "Unknown world".
    /// </summary>
    private string BodyDisplayName(string id) => id == CandidateId() ? _model.DisplayValue("name")
        : GarleZa.Loc.T(ScopeBaseBodies.FirstOrDefault(body => body.Id == id)?.Name
            ?? SolarSystem.DefaultCatalog().FirstOrDefault(body => body.Id == id)?.Name ?? "Unknown world");

    /// <summary>
    /// Installed mods are matched by manifest id; a missing one shows a localized placeholder.
    /// </summary>
    private string ModDisplayName(string id) => _installed.FirstOrDefault(mod => mod.Manifest.Id == id)?.Manifest.Name
        ?? GarleZa.Loc.T("Unavailable mod");
    private void EnsureIdentity()
    {
        // An id that is null, empty or whitespace is replaced by a newly minted one; existing ids
        // are left as they are.
        if (string.IsNullOrWhiteSpace(CandidateId())) _model.SetId(MintBodyId());
    }

    /// <summary>
    /// Uses the current frontend's settings when available, otherwise the fallback settings.
    /// </summary>
    private List<string> EnabledIds() => AuthoringContext.EnabledIds(FrontendHost.Current?.Settings ?? _fallbackSettings, _installed, _request.ModId);
}
