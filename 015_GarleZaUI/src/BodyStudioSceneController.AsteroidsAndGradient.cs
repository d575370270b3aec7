/*
 * Edits the asteroid entries and atmosphere gradient image of the body studio, and checks whether
 * terrain caves can be placed and what caves the draft holds. Each asteroid save or removal takes
 * the latest manifest, changes a deep copy of its asteroid array or removed-id list, and commits
 * it through CommitManifestGuarded. Saves and removals stop and refresh the list when the entry no
 * longer matches what the editor opened or listed. The halo style moves the atmosphereGradient
 * node between the draft model and _parkedGradient, and imported image bytes are held in
 * _gradientMap until ActivateGradient points the node's file at them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Asteroids;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Engine;
using GarleZa.Mods;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    // The body an asteroid refers to: the one being edited when the id matches, otherwise the catalog's.
    private BodyDef? AsteroidBodyDef(string bodyId)
    {
        // The draft under edit wins over the catalog, so an asteroid placed on the body being
        // edited sees its unsaved values rather than the stored ones.
        var current = _candidate ?? _lastGoodCandidate;
        if (current is not null && string.Equals(current.Id, bodyId, StringComparison.Ordinal))
        {
            return current;
        }
        foreach (var body in Catalogs.System)
        {
            if (string.Equals(body.Id, bodyId, StringComparison.Ordinal))
            {
                return body;
            }
        }
        return null;
    }

    // A binary's gravity is the sum of both members; an unknown or non-positive value yields none.
    private double? AsteroidBodyMu(string bodyId)
    {
        var body = AsteroidBodyDef(bodyId);
        // Lifted addition: if either member of the binary is unknown or has no AuthoredMu, the sum
        // is null rather than a partial value.
        double? mu = body?.Binary is { } binary
            ? AsteroidBodyDef(binary.PrimaryId)?.AuthoredMu + AsteroidBodyDef(binary.SecondaryId)?.AuthoredMu
            : body?.AuthoredMu;
        // NaN fails the "> 0" pattern and infinity fails IsFinite, so only a usable positive
        // gravity parameter comes back.
        return mu is > 0d && double.IsFinite(mu.Value) ? mu : null;
    }

    /// <summary>
    /// "R" is the round-trip format, so the text parses back to the same double in the same
    /// culture.
    /// </summary>
    private static string Number(double value) => value.ToString("R", CultureInfo.CurrentCulture);

    private static double DegToRad(double degrees) => degrees * Math.PI / 180d;

    private static double RadToDeg(double radians) => radians * 180d / Math.PI;

    // An untouched field keeps its original value instead of the rounded one it displays.
    private static double Kept(string text, double shown, double original, double parsed)
        => string.Equals(text.Trim(), Number(shown), StringComparison.Ordinal) ? original : parsed;

    /// <summary>
    /// Example: an original 0.1 rad shows as about 5.7296 degrees; if the field still reads exactly
    /// that text, 0.1 rad is kept instead of the round trip back from degrees.
    /// </summary>
    private static double KeptAngle(string text, double originalRad, double parsedDeg)
        => Kept(text, RadToDeg(originalRad), originalRad, DegToRad(parsedDeg));

    /// <summary>
    /// Text of the entry as it stands in the loaded manifest, in the same ToJsonString form that
    /// SaveAsteroidToMod compares against openedJson; null when the id is not listed.
    /// </summary>
    private string? OwnEntryJson(string id)
    {
        var index = IndexOfAsteroid(_mod.Manifest.Asteroids, id);
        if (index < 0)
        {
            return null;
        }
        return _mod.Manifest.Asteroids[index]?.ToJsonString();
    }

    /// <summary>
    /// A body counts if the catalog has it or the loaded manifest has an object entry with that id;
    /// entries that are not objects are skipped.
    /// </summary>
    private bool PersistedBodyExists(string bodyId)
    {
        foreach (var body in Catalogs.System)
        {
            if (string.Equals(body.Id, bodyId, StringComparison.Ordinal))
            {
                return true;
            }
        }
        foreach (var node in _mod.Manifest.Bodies)
        {
            if (node is JsonObject entry && string.Equals(StringAt(entry, "id"), bodyId, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    private string NewAsteroidId(string name)
    {
        // Case is ignored when checking for clashes, and ids of inherited asteroids are taken too,
        // so a new id cannot shadow one the mod sees from elsewhere.
        var taken = new HashSet<string>(ModAsteroidIds(), StringComparer.OrdinalIgnoreCase);
        foreach (var entry in InheritedAsteroids())
        {
            taken.Add(entry.Def.Id);
        }
        return ModIdentity.ComposeUniqueId(ModIdentity.OwnerNamespace(_request.ModId), name, "asteroid", taken.Contains);
    }

    /// <summary>
    /// Returns false with a user-facing reason in every failure case; editingId null means a new
    /// asteroid, and openedJson is the entry's text captured when the editor opened.
    /// </summary>
    private bool SaveAsteroidToMod(AsteroidPlacement def, string? editingId, string? openedJson, out string? reason)
    {
        var latest = LatestManifest();
        if (latest is null)
        {
            reason = Loc.T("The mod was removed while the editor was open.");
            return false;
        }
        // The commit gets a deep copy, so latest keeps its original array for the guarded
        // comparison.
        var asteroids = latest.Asteroids.DeepClone().AsArray();
        var entry = AsteroidPlacementCodec.ToJson(def);
        int index;
        if (editingId is not null)
        {
            index = IndexOfAsteroid(asteroids, editingId);
            if (index < 0)
            {
                reason = Loc.T("This asteroid was removed elsewhere while the editor was open. Close the editor; the list has been refreshed.");
                RefreshModAfterStructureChange();
                return false;
            }
            // Any difference in the entry's text since it was opened counts as a conflict, so an
            // outside edit is not silently overwritten.
            if (!string.Equals(asteroids[index]?.ToJsonString(), openedJson, StringComparison.Ordinal))
            {
                reason = Loc.T("This asteroid was changed elsewhere while the editor was open. Close the editor and reopen it to edit the latest version.");
                RefreshModAfterStructureChange();
                return false;
            }
        }
        else
        {
            // A new asteroid whose id already appears in the latest manifest is refused rather
            // than replacing that entry.
            if (IndexOfAsteroid(asteroids, def.Id) >= 0)
            {
                reason = Loc.F("An asteroid with the id '{0}' was added to the mod elsewhere while the editor was open. Close the editor and edit that one.", def.Id);
                RefreshModAfterStructureChange();
                return false;
            }
            index = -1;
        }
        // An edited entry is replaced in place so its position in the list is kept; a new one is
        // appended at the end.
        if (index >= 0)
        {
            asteroids[index] = entry;
        }
        else
        {
            AotJson.Add(asteroids, entry);
        }
        // Saving an asteroid the mod had hidden brings it back.
        List<string>? removedIds = latest.RemovedAsteroidIds.Contains(def.Id)
            ? latest.RemovedAsteroidIds.Where(removed => removed != def.Id).ToList()
            : null;
        // removedIds stays null unless this id was hidden, in which case the list without it is
        // passed on.
        var updated = latest.With(asteroids: asteroids, removedAsteroidIds: removedIds);
        return CommitManifestGuarded(latest, updated, out reason, false);
    }

    private void ConfirmRemoveAsteroid(AsteroidPlacement def)
    {
        // Removal runs only from the confirm callback; the dialog is parented to the UI layer when
        // there is one, otherwise to the host.
        UiModal.Confirm(
            (Node?)_uiLayer ?? _host,
            Loc.T("REMOVE ASTEROID"),
            Loc.F("Remove \"{0}\" from this mod? Worlds that already have it keep their rock.", def.Name),
            Loc.T("REMOVE"),
            () => RemoveAsteroidById(def.Id, def.Name),
            true);
    }

    private void RemoveAsteroidById(string id, string displayName)
    {
        var latest = LatestManifest();
        if (latest is null)
        {
            return;
        }
        var asteroids = latest.Asteroids.DeepClone().AsArray();
        var index = IndexOfAsteroid(asteroids, id);
        // An id already gone is reported as done and the list is refreshed, not treated as an
        // error.
        if (index < 0)
        {
            SetStatus(Loc.F("\"{0}\" was already removed.", displayName));
            RefreshModAfterStructureChange();
            return;
        }
        asteroids.RemoveAt(index);
        if (!CommitManifestGuarded(latest, latest.With(asteroids: asteroids), out var reason, true))
        {
            SetStatus(Loc.F("Not removed: {0}", reason), true);
            return;
        }
        // The list is refreshed only after a successful commit; a failed commit leaves the view as
        // it was and reports the reason.
        RefreshModAfterStructureChange();
        SetStatus(Loc.F("Removed \"{0}\" from the mod.", displayName));
    }

    // An entry without a readable id is removed by position, but only while it still holds what was listed.
    private void RemoveAsteroidAt(int position, string? id)
    {
        // With an id the normal path is used, and the id also stands in as the display name.
        if (id is not null)
        {
            RemoveAsteroidById(id, id);
            return;
        }
        // Snapshot of what the list showed at this position; null when the loaded manifest is
        // shorter.
        var listed = _mod.Manifest.Asteroids.Count > position ? _mod.Manifest.Asteroids[position]?.ToJsonString() : null;
        var latest = LatestManifest();
        if (latest is null)
        {
            return;
        }
        var asteroids = latest.Asteroids.DeepClone().AsArray();
        // Position alone is not trusted: the latest entry there must have the same text as the
        // listed one, otherwise a different entry could be deleted.
        if (position >= asteroids.Count || asteroids[position]?.ToJsonString() != listed)
        {
            SetStatus(Loc.T("The mod changed elsewhere; the list was refreshed."), true);
            RefreshModAfterStructureChange();
            return;
        }
        asteroids.RemoveAt(position);
        if (!CommitManifestGuarded(latest, latest.With(asteroids: asteroids), out var reason, true))
        {
            SetStatus(Loc.F("Not removed: {0}", reason), true);
            return;
        }
        RefreshModAfterStructureChange();
        SetStatus(Loc.T("Removed the broken entry."));
    }

    /// <summary>
    /// Hides or restores an asteroid the mod inherits by editing RemovedAsteroidIds only; the
    /// asteroid array itself is untouched.
    /// </summary>
    private void SetInheritedAsteroidRemoved(string id, string displayName, bool removed)
    {
        var latest = LatestManifest();
        if (latest is null)
        {
            return;
        }
        var removedIds = new List<string>(latest.RemovedAsteroidIds);
        if (removed)
        {
            // Hiding is idempotent: an id is added at most once.
            if (!removedIds.Contains(id))
            {
                removedIds.Add(id);
            }
        }
        else
        {
            // Restoring removes every copy of the id, so duplicates left in the list do not keep
            // it hidden.
            removedIds.RemoveAll(candidate => candidate == id);
        }
        if (!CommitManifestGuarded(latest, latest.With(removedAsteroidIds: removedIds), out var reason, false))
        {
            SetStatus(removed ? Loc.F("Not removed: {0}", reason) : Loc.F("Not restored: {0}", reason), true);
            return;
        }
        RefreshModAfterStructureChange();
        SetStatus(removed
            ? Loc.F("\"{0}\" is hidden from new worlds while this mod is enabled.", displayName)
            : Loc.F("Restored \"{0}\".", displayName));
    }

    /// <summary>
    /// Collects messages for the loaded manifest's asteroids in list order, errors before warnings
    /// within each entry.
    /// </summary>
    private List<string> AsteroidValidationFindings()
    {
        var findings = new List<string>();
        for (var i = 0; i < _mod.Manifest.Asteroids.Count; i++)
        {
            // Entries that are not JSON objects produce no finding here.
            if (_mod.Manifest.Asteroids[i] is not JsonObject entry)
            {
                continue;
            }
            // An undecodable entry is reported by its index, since it may have no readable id.
            if (!TryAsteroid(entry, out var placement))
            {
                findings.Add(Loc.F("asteroids[{0}] does not decode; open it on the ASTEROIDS tab.", i));
            }
            else
            {
                var result = CheckAsteroid(placement, true);
                findings.AddRange(result.Errors);
                findings.AddRange(result.Warnings);
            }
        }
        return findings;
    }

    /// <summary>
    /// True only when the effective draft value is an object; a missing or non-object node means
    /// the generated color style.
    /// </summary>
    private bool HasAtmosphereGradient => _model.EffectiveNode("appearance.atmosphereGradient") is JsonObject;

    /// <summary>
    /// Returns true when the generated-color style is shown and no gradient controls were added,
    /// false after building them.
    /// </summary>
    private bool BuildHaloStyle(VBoxContainer col)
    {
        var gradient = HasAtmosphereGradient;
        col.AddChild(UiKit.ChoiceRow(
            Loc.T("Style"),
            new[] { Loc.T("GENERATED COLOR"), Loc.T("GRADIENT IMAGE") },
            gradient ? 1 : 0,
            index => SetHaloStyle(index == 1)));
        // In the generated-color style a parked gradient is only mentioned, not edited.
        if (!gradient)
        {
            if (_parkedGradient is not null)
            {
                col.AddChild(UiKit.BodyLabel(Loc.T("A gradient image is switched off but kept in this draft. Pick GRADIENT IMAGE to bring it back."), 12, AppTheme.TextSecondary));
            }
            return true;
        }
        BuildGradientControls(col);
        return false;
    }

    // Switching to the generated color parks the gradient node in the draft; switching back restores it,
    // or asks for an image when there is none to restore.
    private void SetHaloStyle(bool gradient)
    {
        // Choosing the current style just rebuilds the form.
        if (gradient == HasAtmosphereGradient)
        {
            RebuildForm();
            return;
        }
        if (!gradient)
        {
            EnsureIdentity();
            // The node is parked before it is cleared, so switching back can restore its height,
            // opacity and file.
            _parkedGradient = _model.EffectiveNode("appearance.atmosphereGradient") as JsonObject;
            _model.SetNode("appearance.atmosphereGradient", null);
            MarkDirty(true);
            SetStatus(Loc.T("Back to the generated halo color. The gradient image stays in this draft until you apply."));
            return;
        }
        // With neither imported bytes nor a parked file there is nothing to show; the form is
        // rebuilt with the node unchanged, and the style changes only when ImportGradient
        // succeeds.
        if (_gradientMap.Bytes is null && _parkedGradient?["file"] is null)
        {
            RebuildForm();
            OpenGradientDialog();
            return;
        }
        ActivateGradient();
    }

    private void ActivateGradient()
    {
        EnsureIdentity();
        // The parked node is cloned and the park cleared, so the draft and the park never share
        // one node.
        var gradient = _parkedGradient?.DeepClone().AsObject() ?? new JsonObject();
        _parkedGradient = null;
        // Freshly imported bytes replace any parked file reference with this body's own art path.
        if (_gradientMap.Bytes is not null)
        {
            gradient["file"] = OwnArtPath(BodyArtFile.AtmosphereGradient);
        }
        _model.SetNode("appearance.atmosphereGradient", gradient);
        MarkDirty(true);
        FramePreviewWholePlanet();
    }

    private void BuildGradientControls(VBoxContainer col)
    {
        col.AddChild(UiKit.BodyLabel(Loc.T("A strip of colors read from one end to the other: the left end is the color at the surface and the right end is the top of the atmosphere. A tall picture is turned so its bottom is the surface. Transparent parts let space show through. From space it colors the glow around the planet; from inside the air it colors the sky at your altitude."), 12, AppTheme.TextSecondary));
        // Caption order: imported bytes first, then whether the draft refers to any art file; a
        // reference without imported bytes is described as inherited from the catalog.
        var caption = _gradientMap.Canvas is { } canvas
            ? Loc.F("Gradient image: {0}", canvas)
            : ArtReference("appearance.atmosphereGradient.file") is null
                ? Loc.T("No gradient image yet.")
                : Loc.T("Inherited gradient image from the catalog.");
        col.AddChild(UiKit.BodyLabel(caption, 12, AppTheme.TextPrimary));
        // The preview strip appears only when there are imported bytes and they load as a texture.
        if (_gradientMap.Bytes is { } bytes && LoadPictureTexture(bytes) is { } texture)
        {
            col.AddChild(GradientStrip(texture));
        }
        col.AddChild(UiKit.OutlinedButton(Loc.T("IMPORT / REPLACE GRADIENT IMAGE"), OpenGradientDialog, LucideIcons.FolderOpen, false, false, false, false));
        col.AddChild(UiKit.OutlinedButton(Loc.T("REMOVE GRADIENT IMAGE"), RemoveGradient, LucideIcons.Trash, false, true, false, false));
        AddField(col, "appearance.atmosphereGradient.heightMetres", Loc.T("Height"), BodyFieldKind.Number, false);
        col.AddChild(UiKit.BodyLabel(GradientHeightHint(), 12, AppTheme.TextSecondary));
        AddLookSlider(col, "appearance.atmosphereGradient.opacity", Loc.T("Opacity"), 1d, 0d, 1d, Percent, 0.01, PercentScale);
        col.AddChild(UiKit.BodyLabel(Loc.T("The generated halo color still tints the limb shading; switch to GENERATED COLOR to edit it."), 12, AppTheme.TextSecondary));
    }

    /// <summary>What the gradient's height does, and what a blank height falls back to.</summary>
    private string GradientHeightHint() =>
        _model.EffectiveNode("appearance.atmosphereGradient.heightMetres") is null
            ? Loc.F("Blank: the image reaches the atmosphere's top, or {0:0.#}% of the radius without an atmosphere.",
                BodyAtmosphereGradient.FallbackHeightRadiusFraction * 100)
            : Loc.T("The image's top row is drawn this high above the surface.");

    /// <summary>
    /// The texture is stretched over the full width at a fixed minimum height, with SURFACE under
    /// its left end and TOP OF THE AIR under its right, kept apart by an expanding spacer.
    /// </summary>
    private static Control GradientStrip(Texture2D texture)
    {
        var strip = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        strip.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        strip.AddChild(new TextureRect
        {
            Name = "GradientStrip",
            Texture = texture,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            CustomMinimumSize = new Vector2(0f, AppTheme.S(28f)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        });

        var ends = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        ends.AddChild(UiKit.MonoLabel(Loc.T("SURFACE"), 11, AppTheme.TextSecondary));
        ends.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore });
        ends.AddChild(UiKit.MonoLabel(Loc.T("TOP OF THE AIR"), 11, AppTheme.TextSecondary));
        strip.AddChild(ends);
        return strip;
    }

    /// <summary>
    /// The picked file's name is ignored; only its bytes are imported.
    /// </summary>
    private void OpenGradientDialog()
    {
        NativeFilePicker.OpenImage(
            (Node?)_uiLayer ?? _host,
            Loc.T("Import gradient image"),
            (_, bytes) => ImportGradient(bytes),
            message => SetStatus(Loc.F("Import failed: {0}", message), true),
            false);
    }

    // A tall picture is turned so that its bottom, the surface end, becomes the left end of the strip.
    private void ImportGradient(byte[] bytes)
    {
        byte[] png;
        var turned = false;
        try
        {
            using var image = DecodePicture(bytes, out _, out _);
            image.Convert(Image.Format.Rgba8);
            // Rotate90 clockwise moves the bottom row into the left column, which is the surface
            // end.
            if (image.GetHeight() > image.GetWidth())
            {
                image.Rotate90(ClockDirection.Clockwise);
                turned = true;
            }
            // The image is stored as RGBA8 PNG bytes whatever format was picked.
            png = image.SavePngToBuffer();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException)
        {
            SetStatus(Loc.F("Could not import the gradient image: {0}", ex.Message), true);
            return;
        }
        // Bytes are set before ActivateGradient so the node's file points at this body's own
        // gradient art.
        _gradientMap.Bytes = png;
        ActivateGradient();
        SetStatus(turned
            ? Loc.F("Imported a {0} gradient image into the workspace. It was turned so its bottom is the surface end.", _gradientMap.Canvas)
            : Loc.F("Imported a {0} gradient image into the workspace.", _gradientMap.Canvas));
    }

    /// <summary>
    /// Unlike switching to the generated color, this parks nothing, so there is no gradient left to
    /// restore.
    /// </summary>
    private void RemoveGradient()
    {
        EnsureIdentity();
        _gradientMap.Bytes = null;
        _parkedGradient = null;
        _model.SetNode("appearance.atmosphereGradient", null);
        MarkDirty(true);
        SetStatus(Loc.T("Gradient image removed; the halo uses the generated color. Save or apply to keep the change."));
    }

    // Generated sample pictures for development: a cloud map or a gradient strip.
    public void DevImportSample(bool cloudMap)
    {
        if (cloudMap)
        {
            // Grayscale test map SkyGradientPreviewTexels wide and 128 rows high, imported through
            // the normal cloud-map path.
            using var image = Image.CreateEmpty(SkyGradientPreviewTexels, 128, false, Image.Format.Rgba8);
            for (var y = 0; y < 128; y++)
            {
                for (var x = 0; x < SkyGradientPreviewTexels; x++)
                {
                    // A sine-cosine ripple around 0.5, scaled by a ramp x / 255, so the left edge
                    // is black.
                    var value = (float)(0.5 + 0.5 * Math.Sin(x * 0.09) * Math.Cos(y * 0.13)) * (x / 255f);
                    var color = Colors.Black;
                    color.R = color.G = color.B = value;
                    image.SetPixel(x, y, color);
                }
            }
            ImportCloudMap(image.SavePngToBuffer());
            return;
        }

        // An 8-row strip imported through ImportGradient, so it exercises the same rotation check
        // and activation as a picked file.
        using var strip = Image.CreateEmpty(SkyGradientPreviewTexels, 8, false, Image.Format.Rgba8);
        for (var x = 0; x < SkyGradientPreviewTexels; x++)
        {
            // Example: at x = 0 the color is (0.55, 0.75, 1, opaque); at x = 255 it is (0.85,
            // 0.55, 1, fully transparent).
            var t = x / 255f;
            var color = Colors.White;
            color.R = 0.55f + 0.3f * t;
            color.G = 0.75f - 0.2f * t;
            color.A = 1f - t;
            for (var y = 0; y < 8; y++)
            {
                strip.SetPixel(x, y, color);
            }
        }
        ImportGradient(strip.SavePngToBuffer());
    }

    /// <summary>
    /// Null means caves can be placed; a water map is checked before a material mask, so its reason
    /// wins when both are present.
    /// </summary>
    private string? CavesUnavailableReason()
    {
        if (_model.HasWaterMap)
        {
            return Loc.T("This body has a 2D water map, which owns its ground. Placed caves need a body without one.");
        }
        if (_model.EffectiveNode(MaterialMaskPath) is JsonObject)
        {
            return Loc.T("This body uses a concave material mask (a baked cave map), which already defines its voids. Remove it below to place caves instead.");
        }
        return null;
    }

    // The draft's caves, or null with the first decode error; a decoded list may still carry an issue.
    private IReadOnlyList<TerrainCaveDef>? EditedCaves(out string? issue)
    {
        var errors = new CodecErrors();
        // A missing caves node decodes as an empty array.
        var caves = BodyDefCodec.TerrainCavesFromJson(_model.EffectiveNode(TerrainCavesPath) ?? new JsonArray(), TerrainCavesPath, errors);
        var messages = errors.ToList();
        // Only the first decode error is returned; a null list tells the caller the draft does not
        // decode.
        if (messages.Count > 0)
        {
            issue = messages[0];
            return null;
        }
        // The decoded list is checked against the draft's edited radius; issue may be null while
        // caves are returned.
        issue = TerrainCaves.Issue(caves, EditedRadius());
        return caves;
    }
}
