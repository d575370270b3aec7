/*
 * Builds the body studio's relief, sea depth map and asteroid sections, and runs the import,
 * remove and check actions behind their buttons. Each map import follows the same order: a guard,
 * then DecodeGrayscaleMap, then EnsureIdentity, then the PNG bytes stored on the art slot
 * (_heightMap or _depthMap) and OwnArtPath written into the model at that slot's Path, then
 * MarkDirty and a status message. Removal clears both the slot's bytes and the model node. The
 * asteroid section decodes each entry in the mod manifest's asteroids array and shows only those
 * for the current candidate body. It checks every decoded entry with CheckAsteroid against
 * Catalogs.Parts and Catalogs.System, with the draft body swapped into that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Asteroids;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Mods;
using Json = System.Text.Json.Nodes;



namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// The remove button is created up front but added only once a height reference is known to
    /// exist.
    /// </summary>
    private void BuildRelief(VBoxContainer col)
    {
        col = BeginSection(col, Loc.T("RELIEF"));
        col.AddChild(
            UiKit.BodyLabel(Loc.T("Optional. A grayscale height picture: white is high ground, black is low. Paint it on the same canvas as the ground picture (same size and framing). The game shades the ground picture from it as the light moves, so mountains and craters catch the light. Without one, the picture shows exactly as painted."), 12, AppTheme.TextSecondary));
        // A null reference means no height map is referenced, and several branches below depend on
        // it.
        string heightPath = ArtReference(_heightMap.Path);
        ArtStatus(col, _heightMap, Loc.T("height map"), Loc.T("Inherited height map from the catalog."));
        // With neither a ground picture nor a height reference, only the explanation is shown, so
        // there is no import button to press too early.
        if (!HasPlanetPicture && heightPath == null)
        {
            col.AddChild(UiKit.BodyLabel(Loc.T("Import a ground picture first: the height map is painted over it."), 12, AppTheme.TextSecondary));
            return;
        }
        Button importButton = UiKit.OutlinedButton(Loc.T("IMPORT / REPLACE HEIGHT MAP"), () => NativeFilePicker.OpenImage(_uiLayer ?? (Node)_host, Loc.T("Import height map"), (_, bytes) => ImportHeightMap(bytes), message => SetStatus(Loc.F("Import failed: {0}", message), true)), icon: LucideIcons.FolderOpen);
        // This is reached without a ground picture only when a height reference already exists.
        // The button then shows but stays disabled, matching the guard inside ImportHeightMap.
        importButton.Disabled = !HasPlanetPicture;
        col.AddChild(importButton);
        Button removeButton = UiKit.OutlinedButton(Loc.T("REMOVE HEIGHT MAP"), RemoveHeightMap, icon: LucideIcons.Trash, destructive: true);
        // Without a reference there is nothing to remove or tune, so the remove button, format
        // choice, strength slider and canvas warning are all skipped.
        if (heightPath == null)
        {
            return;
        }
        col.AddChild(removeButton);
        // The index is 1 only for the exact ordinal string "normals". Any other stored value
        // selects HEIGHTS at index 0.
        int currentFormat = string.Equals(_model.DisplayValue("appearance.picture.reliefFormat"), "normals", StringComparison.Ordinal) ? 1 : 0;
        col.AddChild(UiKit.ChoiceRow(Loc.T("File holds"),
            new[] { Loc.T("HEIGHTS"), Loc.T("NORMALS") }, currentFormat, index =>
            {
                // After any choice the stored string is always either "normals" or "height".
                _model.SetNode("appearance.picture.reliefFormat", Json.JsonValue.Create(index == 1 ? "normals" : "height"));
                MarkDirty();
            }));
        // The label follows the format read when the section was built. The choice callback above
        // only writes the model and marks it dirty.
        col.AddChild(UiKit.BodyLabel(currentFormat == 1
            ? Loc.T("NORMALS: the picture holds surface directions (red = right, green = down), for example rendered from a 3D model. They carry the whole shape, so even an odd-shaped body is lit correctly from every side.")
            : Loc.T("HEIGHTS: white is high, black is low; the game works out the slopes."),
            12, AppTheme.TextSecondary));
        // The label formatter shows "Flat" for zero or below. Otherwise it rounds to two decimals
        // before appending ×, so 1.256 becomes the text for 1.26 followed by ×.
        AddLookSlider(col, "appearance.picture.reliefStrength", Loc.T("Relief strength"), 1.0, 0.0, 2.0,
            value => value <= 0 ? Loc.T("Flat") : BodyNumberText.Format(Math.Round(value, 2)) + "×", 0.01, 100.0);
        col.AddChild(UiKit.BodyLabel(Loc.T("0 is flat, 1 is the normal strength, 2 doubles the shading."), 12, AppTheme.TextSecondary));
        // The mismatch warning needs both canvases to be known. If either one is null, nothing is
        // shown.
        if (_heightMap.Canvas is { } heightCanvas && GroundCanvas() is { } groundCanvas && heightCanvas != groundCanvas)
        {
            col.AddChild(UiKit.BodyLabel(Loc.F("The height map ({0}) does not match the ground picture ({1}), so the shading will not line up. Import a height map on the same canvas.", heightCanvas, groundCanvas), 12, AppTheme.Warning));
        }
    }

    /// <summary>
    /// Checks for a ground picture again, so the rule holds even if the picker callback runs when
    /// the button's disabled state no longer matches.
    /// </summary>
    private void ImportHeightMap(byte[] bytes)
    {
        if (!HasPlanetPicture)
        {
            SetStatus(Loc.T("Import a ground picture before adding a height map."), true);
            return;
        }
        // A null result ends the import with the slot and the model untouched.
        byte[] png = DecodeGrayscaleMap(bytes, Loc.T("height map"));
        if (png == null)
        {
            return;
        }
        // Runs before the slot and the model change, in the same order as every other edit in this
        // file.
        EnsureIdentity();
        _heightMap.Bytes = png;
        // The model node receives the path from OwnArtPath, while the decoded PNG bytes are kept
        // on _heightMap.Bytes.
        _model.SetNode(_heightMap.Path, Json.JsonValue.Create(OwnArtPath(BodyArtFile.HeightMap)));
        MarkDirty();
        // The canvas in the message is read after the new bytes are in place.
        SetStatus(Loc.F("Imported a {0} height map into the workspace.", _heightMap.Canvas), false);
    }

    /// <summary>
    /// Clears both the stored bytes and the model node. The status tells the user that saving or
    /// applying is still needed.
    /// </summary>
    private void RemoveHeightMap()
    {
        EnsureIdentity();
        _heightMap.Bytes = null;
        _model.SetNode(_heightMap.Path, null);
        MarkDirty();
        SetStatus(Loc.T("Height map removed from this workspace. Save or apply to keep the change."), false);
    }

    /// <summary>
    /// Unlike the relief section, the import and bake buttons always appear here. The remove
    /// button, the depth-at-white field and the canvas warning appear only when a depth reference
    /// exists.
    /// </summary>
    private void BuildDepthMap(VBoxContainer col)
    {
        col = BeginSection(col, Loc.T("SEA DEPTH MAP"));
        col.AddChild(
            UiKit.BodyLabel(Loc.T("Optional. A grayscale picture on the ground picture's canvas: black at the shore, white at the depth below. It only colors the sea from shallow to deep; the sea floor, floating and splashdowns do not change. Without one, the sea gets deeper with distance from the shore."), 12, AppTheme.TextSecondary));
        string depthPath = ArtReference(_depthMap.Path);
        ArtStatus(col, _depthMap, Loc.T("depth map"), Loc.T("Inherited depth map from the catalog."));
        col.AddChild(UiKit.OutlinedButton(Loc.T("IMPORT / REPLACE DEPTH MAP"), () => NativeFilePicker.OpenImage(_uiLayer ?? (Node)_host, Loc.T("Import sea depth map"), (_, bytes) => ImportDepthMap(bytes), message => SetStatus(Loc.F("Import failed: {0}", message), true)), icon: LucideIcons.FolderOpen));
        // The bake action only reports an error status and does not produce a map.
        col.AddChild(UiKit.OutlinedButton(Loc.T("BAKE FROM SHORE DISTANCE"), BakeDepthFromShoreDistance, icon: LucideIcons.Sparkles));
        Button removeButton = UiKit.OutlinedButton(Loc.T("REMOVE DEPTH MAP"), RemoveDepthMap, icon: LucideIcons.Trash, destructive: true);
        if (depthPath == null)
        {
            return;
        }
        col.AddChild(removeButton);

        AddField(col, "water.depthAtWhiteMetres", Loc.T("Depth at white"), BodyFieldKind.Number, false);
        col.AddChild(UiKit.BodyLabel(
            Loc.T("How deep the sea is where the map is white. Leave it empty to use the render depth range above."),
            12, AppTheme.TextSecondary));
        // Warns only when both canvases are known and they differ.
        if (_depthMap.Canvas is { } depthCanvas && GroundCanvas() is { } groundCanvas && depthCanvas != groundCanvas)
        {
            col.AddChild(UiKit.BodyLabel(Loc.F("The depth map ({0}) does not match the ground picture ({1}), so deep water will not line up with the coasts.", depthCanvas, groundCanvas), 12, AppTheme.Warning));
        }
    }

    /// <summary>
    /// This import requires the water block in the model rather than a ground picture.
    /// </summary>
    private void ImportDepthMap(byte[] bytes)
    {
        if (!_model.BlockPresent("water"))
        {
            SetStatus(Loc.T("Turn on water in SURFACE before adding a sea depth map."), true);
            return;
        }
        // A null result from decoding leaves everything unchanged.
        byte[] png = DecodeGrayscaleMap(bytes, Loc.T("depth map"));
        if (png == null)
        {
            return;
        }
        SetDepthMap(png);
        SetStatus(Loc.F("Imported a {0} sea depth map into the workspace.", _depthMap.Canvas), false);
    }

    /// <summary>
    /// A shared store step: EnsureIdentity, then the bytes on _depthMap, then the model path from
    /// OwnArtPath, then MarkDirty. The caller writes its own status message.
    /// </summary>
    private void SetDepthMap(byte[] png)
    {
        EnsureIdentity();
        _depthMap.Bytes = png;
        _model.SetNode(_depthMap.Path, Json.JsonValue.Create(OwnArtPath(BodyArtFile.DepthMap)));
        MarkDirty();
    }

    private void RemoveDepthMap()
    {
        EnsureIdentity();
        _depthMap.Bytes = null;
        _model.SetNode(_depthMap.Path, null);
        MarkDirty();
        SetStatus(Loc.T("Sea depth map removed from this workspace. Save or apply to keep the change."), false);
    }

    private void BakeDepthFromShoreDistance()
    {
        // Always sets an error status, and no depth data is changed.
        SetStatus(Loc.T("Baking a depth map from the shore is not available in this build yet. Import a depth map instead."), true);
    }

    /// <summary>
    /// Succeeds only when a placement came back and no codec errors were recorded. A placement
    /// decoded with errors counts as a failure, even though def is still set to it.
    /// </summary>
    private bool TryAsteroid(Json.JsonObject json, out AsteroidPlacement def)
    {
        var errors = new CodecErrors();
        AsteroidPlacement placement = AsteroidPlacementCodec.TryFromJson(json, "asteroids[]", errors);
        def = placement;
        return placement != null && !errors.IsNotEmpty;
    }

    /// <summary>
    /// Each entry carries a Def and a SourceModId. BuildAsteroids uses these to label overrides.
    /// </summary>
    private IReadOnlyList<AsteroidCatalogComposition.Entry> InheritedAsteroids() =>
        AsteroidCatalogComposition.Resolve(_installed, EnabledIds(), _request.ModId);

    /// <summary>Ids of the asteroids listed in the mod's manifest.</summary>
    private HashSet<string> ModAsteroidIds()
    {
        // Uses ordinal comparison. Non-object entries and missing or empty ids are skipped, and
        // duplicate ids collapse into one.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (Json.JsonNode node in _mod.Manifest.Asteroids)
        {
            if (node is not Json.JsonObject json)
            {
                continue;
            }
            string id = StringAt(json, "id");
            if (!string.IsNullOrEmpty(id))
            {
                ids.Add(id);
            }
        }
        return ids;
    }

    /// <summary>
    /// Everything the checker needs: the parts and bodies of the catalog underneath, plus
    /// the draft body if it is not committed yet, since this body may be the very one the
    /// asteroid targets in the same session that defines it.
    /// </summary>
    private AsteroidPlacementValidation.Result CheckAsteroid(AsteroidPlacement def, bool includeDraft = true)
    {
        // Each part id overwrites any earlier key, while an alias only fills a key that is still
        // free. So if part A aliases "x" and a later part B has id "x", "x" maps to B. If B
        // instead only aliases "x" after A's id "x", the key stays with A.
        var parts = new Dictionary<string, PartDef>(StringComparer.Ordinal);
        foreach (PartDef stock in Catalogs.Parts)
        {
            parts[stock.Id] = stock;
            foreach (string alias in stock.Aliases)
            {
                parts.TryAdd(alias, stock);
            }
        }
        // Works on a copy, so swapping in the draft does not change the catalog list itself.
        var bodies = new List<BodyDef>(Catalogs.System);
        // Prefers _candidate and falls back to _lastGoodCandidate. It is null when includeDraft is
        // false, and then the catalog bodies are checked as they are.
        BodyDef draft = includeDraft ? _candidate ?? _lastGoodCandidate : null;
        if (draft != null)
        {
            // The first body with the same id is replaced in place. Otherwise the draft is
            // appended.
            int index = bodies.FindIndex(body => string.Equals(body.Id, draft.Id, StringComparison.Ordinal));
            if (index >= 0)
            {
                bodies[index] = draft;
            }
            else
            {
                bodies.Add(draft);
            }
        }
        // An unknown part id resolves to null for the checker.
        return AsteroidPlacementValidation.Check(def, bodies, id => parts.TryGetValue(id, out PartDef part) ? part : null);
    }

    /// <summary>
    /// The latest mod.json, re-read so the editor works from what is on disk rather than
    /// from a manifest captured when the scene opened.
    /// </summary>
    private ModManifest LatestManifest()
    {
        // Also refreshes _installed as a side effect. _mod is replaced only when the mod is found;
        // otherwise it keeps its old value and null is returned.
        _installed = _store.List();
        InstalledMod current = _installed.FirstOrDefault(mod => mod.Manifest.Id == _request.ModId);
        if (current != null)
        {
            _mod = current;
        }
        return current?.Manifest;
    }

    /// <summary>
    /// Linear scan that returns the first matching index, or -1 when there is none. Non-object
    /// entries never match.
    /// </summary>
    private static int IndexOfAsteroid(Json.JsonArray asteroids, string id)
    {
        for (int i = 0; i < asteroids.Count; i++)
        {
            if (asteroids[i] is Json.JsonObject json && string.Equals(StringAt(json, "id"), id, StringComparison.Ordinal))
            {
                return i;
            }
        }
        return -1;
    }

    private static string OrbitSummary(AsteroidPlacement def)
    {
        // Values of 1e6 metres or more switch to Mm. For example, 2,500,000 gives "2.5 Mm",
        // 350,000 gives "350 km" and 12,345 gives "12.3 km".
        static string Km(double metres) => metres >= 1e6
            ? $"{metres / 1e6:0.##} Mm"
            : $"{metres / 1e3:0.#} km";
        string direction = def.Orbit.Prograde ? Loc.T("prograde") : Loc.T("retrograde");
        // Gives text such as "350 km × 2.5 Mm · prograde".
        return $"{Km(def.Orbit.PeriapsisAltitudeMetres)} × {Km(def.Orbit.ApoapsisAltitudeMetres)} · {direction}";
    }

    private void BuildAsteroids(VBoxContainer col)
    {
        col.AddChild(UiKit.BodyLabel(Loc.T(
            "Asteroids are the rocks a NEW world starts with around this body. Each one is a rock part (picture, collider, weight: author it in the mods PARTS editor with \"Natural object\" on) placed on an orbit. Changes save straight to the mod and apply to worlds created afterwards; an existing world keeps the rocks it has."),
            12, AppTheme.TextSecondary));
        string candidateId = CandidateId();
        // Maps each inherited asteroid id to the mod it comes from. A later entry with the same id
        // overwrites the earlier one.
        var inheritedSources = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (AsteroidCatalogComposition.Entry entry in InheritedAsteroids())
        {
            inheritedSources[entry.Def.Id] = entry.SourceModId;
        }
        int shown = 0;
        for (int index = 0; index < _mod.Manifest.Asteroids.Count; index++)
        {
            // An entry counts as broken when it is not a JSON object or when TryAsteroid fails.
            if (_mod.Manifest.Asteroids[index] is not Json.JsonObject json
                || !TryAsteroid(json, out AsteroidPlacement def))
            {
                string brokenId = _mod.Manifest.Asteroids[index] is Json.JsonObject raw ? StringAt(raw, "id") : null;
                string orbitsId = _mod.Manifest.Asteroids[index] is Json.JsonObject rawBody ? StringAt(rawBody, "bodyId") : null;
                // A broken entry is hidden only when its bodyId can be read and names another
                // body. An entry with no readable bodyId therefore shows under every body.
                if (orbitsId != null && !string.Equals(orbitsId, candidateId, StringComparison.Ordinal))
                {
                    continue;
                }
                shown++;
                PanelContainer brokenCard = UiKit.RowCard();
                var brokenCol = new VBoxContainer();
                brokenCard.AddChild(brokenCol);
                brokenCol.AddChild(UiKit.SansLabel(brokenId ?? $"asteroids[{index}]", 13, AppTheme.DangerBright));
                brokenCol.AddChild(UiKit.BodyLabel(Loc.F("This entry does not decode ({0}). Remove it here, or repair mod.json by hand.", DecodeProblem(_mod.Manifest.Asteroids[index])), 12, AppTheme.TextSecondary));
                // The for-loop variable is shared across iterations, so each button captures its
                // own copy to remove the right position.
                int position = index;
                brokenCol.AddChild(UiKit.OutlinedButton(Loc.T("REMOVE"), () => RemoveAsteroidAt(position, brokenId), icon: LucideIcons.Trash, destructive: true));
                col.AddChild(brokenCard);
                continue;
            }
            // Decoded entries for other bodies are skipped and not counted.
            if (!string.Equals(def.BodyId, candidateId, StringComparison.Ordinal))
            {
                continue;
            }
            shown++;
            PanelContainer card = UiKit.RowCard();
            VBoxContainer body = new VBoxContainer();
            card.AddChild(body);
            HBoxContainer header = new HBoxContainer();
            body.AddChild(header);
            Label name = UiKit.SansLabel(def.Name, 13, AppTheme.TextPrimary);
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            header.AddChild(name);
            header.AddChild(UiKit.MonoLabel(OrbitSummary(def), 12, AppTheme.TextSecondary));
            body.AddChild(UiKit.BodyLabel(
                Loc.F("Part {0} · spin {1}", PartDisplayName(def.PartId), $"{RadToDeg(def.SpinRadPerSec):0.##}°/s"), 12, AppTheme.TextSecondary));
            // An id that also appears among the inherited asteroids is labelled as overriding its
            // source.
            if (inheritedSources.TryGetValue(def.Id, out string overridden))
            {
                body.AddChild(UiKit.BodyLabel(Loc.F("Overrides {0}", SourceLabel(overridden)), 12, AppTheme.TextSecondary));
            }
            // The check includes the draft body, so an asteroid can target a body defined in this
            // same session.
            AddAsteroidFindings(body, CheckAsteroid(def));
            var actions = new HBoxContainer();
            actions.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
            // Editing passes the existing id, while the add button below passes null to open a
            // blank editor.
            actions.AddChild(UiKit.OutlinedButton(Loc.T("EDIT"), () => ShowAsteroidEditor(def, def.Id), icon: LucideIcons.Pencil));
            actions.AddChild(UiKit.OutlinedButton(Loc.T("REMOVE"), () => ConfirmRemoveAsteroid(def), icon: LucideIcons.Trash, destructive: true));
            body.AddChild(actions);
            col.AddChild(card);
        }
        // The count covers both valid and broken cards, so a body with only broken entries never
        // gets the empty message.
        if (shown == 0)
        {
            col.AddChild(UiKit.BodyLabel(Loc.T("No asteroids in this mod orbit this body."), 13));
        }
        col.AddChild(UiKit.OutlinedButton(Loc.T("ADD ASTEROID"), () => ShowAsteroidEditor(null), icon: LucideIcons.Plus));
        BuildInheritedAsteroidRows(col, candidateId);
    }

    /// <summary>
    /// Errors are listed first in DangerBright, then warnings in Warning. Each string is passed
    /// through Loc.T.
    /// </summary>
    private static void AddAsteroidFindings(VBoxContainer body, AsteroidPlacementValidation.Result result)
    {
        foreach (string problem in result.Errors)
        {
            body.AddChild(UiKit.BodyLabel("• " + Loc.T(problem), 12, AppTheme.DangerBright));
        }
        foreach (string note in result.Warnings)
        {
            body.AddChild(UiKit.BodyLabel("• " + Loc.T(note), 12, AppTheme.Warning));
        }
    }
}
