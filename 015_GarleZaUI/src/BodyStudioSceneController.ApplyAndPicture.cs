/*
 * Part of the body studio controller: it commits an edited body into a mod, manages the body's
 * imported pictures, and builds the TERRAIN editing section. Picture import and removal only
 * change in-memory state (_pictureBytes, _closeBytes, their textures and the
 * _pictureCleared/_closeCleared flags) and model nodes, then mark the workspace dirty. CommitApply
 * is the step that turns that state into store writes. It snapshots every file it touches so a
 * failed mod apply can put them back before the catalog is reapplied. The remaining helpers read
 * the effective model to decide how the lab framed a picture, whether a draft water map should be
 * derived, which tabs to show, and which terrain mode is active.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Engine;
using GarleZa.Mods;
using L = GarleZa.Loc;
using Math = System.Math;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Writes the candidate's liquid map, pictures, staged art and manifest, then
    /// reapplies the enabled mods. If the mod then fails to apply, the manifest,
    /// liquid map, pictures and staged art are restored and the failure is shown.
    /// </summary>
    private void CommitApply(
        ModManifest previous,
        JsonArray bodies,
        JsonObject patch,
        List<string> removedBodyIds,
        ModManifest updated,
        int index
    )
    {
        string fileKey = SpriteKey(_candidate.Id);
        // Read before any write, this is the liquid map the rollback restores, but only when a new
        // one was generated below.
        byte[] previousLiquidMap = _store.ReadBodyLiquidMap(_request.ModId, fileKey);
        // A null result means no liquid map is baked, and the stored one is left untouched.
        byte[] generatedLiquidMap = GeneratedLiquidMap.BakeForSave(patch, fileKey);
        if (generatedLiquidMap != null)
        {
            // When a liquid map is baked, the manifest that will be written is rebuilt with
            // WithScope from the previous manifest, the bodies and the removed ids, replacing the
            // caller's updated manifest.
            updated = WithScope(previous, bodies, removedBodyIds);
            _store.WriteBodyLiquidMap(_request.ModId, fileKey, generatedLiquidMap);
        }

        // Snapshot the installed pictures so a failed apply can restore them.
        byte[] previousPicture = _store.ReadBodySprite(_request.ModId, fileKey);
        // The close (ground) picture is snapshotted for the same reason; a null snapshot means no
        // file existed, and rollback deletes instead of writing.
        byte[] previousClose = _store.ReadBodyClosePicture(_request.ModId, fileKey);
        // Cleared wins over new bytes, and null bytes with no clear flag leave the installed
        // sprite as it is.
        if (_pictureCleared)
            _store.DeleteBodySprite(_request.ModId, fileKey);
        else if (_pictureBytes != null)
            _store.WriteBodySprite(_request.ModId, fileKey, _pictureBytes);
        // Clearing the main picture also removes the close picture, because the close picture only
        // exists under a main one.
        if (_pictureCleared || _closeCleared)
            _store.DeleteBodyClosePicture(_request.ModId, fileKey);
        else if (_closeBytes != null)
            _store.WriteBodyClosePicture(_request.ModId, fileKey, _closeBytes);
        // Staged art is applied last among the file writes so its handle can be rolled back
        // together with the rest.
        BodyArtStaging artStaging = BodyArtStaging.Apply(
            _store,
            _request.ModId,
            fileKey,
            ArtChanges(_candidate, fileKey)
        );

        // The manifest is written after all body files, so ApplyAll below sees the new files
        // together with the manifest that refers to them.
        _store.WriteManifest(updated);

        // The list is read after the writes so it reflects the new manifest.
        var installed = _store.List();
        var enabled = EnabledIds();
        // A mod that is not enabled is never applied here: report stays null, status stays null,
        // and the commit always succeeds without validation by ApplyAll.
        ApplyReport report = enabled.Contains(_request.ModId)
            ? ModManager.ApplyAll(installed, enabled)
            : null;
        // Only this mod's first failed status counts; failures of other mods do not roll this
        // commit back.
        ModApplyStatus status = report?.ModStatuses.FirstOrDefault(s =>
            s.Id == _request.ModId && !s.Applied
        );
        if (status != null)
        {
            // Roll back the manifest, the liquid map, the pictures and the staged
            // art, then reapply the catalog.
            _store.WriteManifest(previous);
            // The liquid map is only restored when this commit wrote one, so a commit that baked
            // none leaves any existing map alone.
            if (generatedLiquidMap != null)
            {
                if (previousLiquidMap != null)
                    _store.WriteBodyLiquidMap(_request.ModId, fileKey, previousLiquidMap);
                else
                    _store.DeleteBodyLiquidMap(_request.ModId, fileKey);
            }
            if (previousPicture != null)
                _store.WriteBodySprite(_request.ModId, fileKey, previousPicture);
            else
                _store.DeleteBodySprite(_request.ModId, fileKey);
            if (previousClose != null)
                _store.WriteBodyClosePicture(_request.ModId, fileKey, previousClose);
            else
                _store.DeleteBodyClosePicture(_request.ModId, fileKey);
            // Staged art is rolled back after the pictures, in the reverse order of how they were
            // written.
            artStaging.Rollback();
            // Reapplying rebuilds the catalog from the restored files, so the running game does
            // not keep the failed state.
            if (enabled.Contains(_request.ModId))
                ModManager.ApplyAll(_store.List(), enabled);
            // All errors of the failed status are joined into one line, for example "bad orbit;
            // missing texture".
            string errors = string.Join("; ", status.Errors);
            SetStatus(L.F("Not applied: {0}", errors), true, true);
            // The draft and dirty flags stay set, so the user's unsaved edits survive a failed
            // apply.
            return;
        }

        // After a successful apply, the workspace entry for the target body is written with every
        // field null.
        _store.WriteBodyWorkspace(
            _request.ModId,
            WorkspaceTarget(_request.TargetBodyId),
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null
        );
        // Both flags drop only on success, so leaving the studio no longer treats this body as
        // having unsaved work.
        _dirty = false;
        _draftPending = false;
        string named = _candidate.Name;
        // The message depends on whether the mod is enabled, because a disabled mod's body is
        // stored but does not take part in play.
        SetStatus(
            enabled.Contains(_request.ModId)
                ? L.F("Applied: {0} is now part of the mod.", named)
                : L.F(
                    "Applied: {0} is now part of the mod. Enable the mod on the Mods screen to play it.",
                    named
                ),
            false
        );

        // The request is rebuilt so later edits address the body as an existing entry: a new body
        // (index below zero) gets the last position among the scope bodies of the updated
        // manifest, e.g. five bodies give index 4.
        _request = new BodyStudioHandoff.Request
        {
            ModId = _request.ModId,
            ExistingIndex = index >= 0 ? index : ScopeBodies(updated).Count - 1,
            ExistingPatch = patch,
            SystemId = _systemId,
        };
        // The candidate's id becomes the target, so a body created under a new id is edited under
        // that id from now on.
        _targetBodyId = _candidate.Id;
        // The mod is reloaded from the store so the controller holds the manifest that was just
        // written.
        _mod = _store.List().First(m => m.Manifest.Id == _request.ModId);
        // Layout and workspace are rebuilt from the new request and mod.
        ApplyStaticLayout();
        RebuildWorkspace();
    }

    /// <summary>
    /// Marks the listed members as binary members of the pair (parentId, binaryMember,
    /// orbit cleared). Bodies flagged for this pair that are no longer members lose
    /// those overrides, and an override left holding only its id is dropped.
    /// </summary>
    private static void WriteBinaryMemberOverrides(JsonArray bodies, string pairId, IReadOnlyList<string> memberIds)
    {
        // Iterating backwards lets RemoveAt drop an entry without skipping the one after it.
        for (int i = bodies.Count - 1; i >= 0; i--)
        {
            if (bodies[i] is not JsonObject item)
                continue;
            string id = StringAt(item, "id");
            // Entries without an id, and the pair's own entry, are never touched.
            if (string.IsNullOrWhiteSpace(id) || id == pairId)
                continue;
            bool member = memberIds.Contains(id);
            // An entry is only treated as this pair's member when binaryMember is literally true
            // and its parentId is this pair, so members of other pairs are left alone.
            bool flagged =
                (item["binaryMember"] as JsonValue)?.TryGetValue<bool>(out bool v) == true
                && v
                && StringAt(item, "parentId") == pairId;
            // Example: {"id":"b","parentId":"p","binaryMember":true,"orbit":{…}} with "b" no
            // longer listed loses all three keys, keeps only "id", and is removed from the array.
            if (!member && flagged)
            {
                item.Remove("parentId");
                item.Remove("binaryMember");
                item.Remove("orbit");
                if (item.Count <= 1) // only the stray id remains: not a real override
                    bodies.RemoveAt(i);
            }
        }
        // Each listed member either reuses its existing override or gets a new one appended with
        // just its id.
        foreach (string memberId in memberIds)
        {
            JsonObject found = null;
            foreach (JsonNode node in bodies)
                if (node is JsonObject item && StringAt(item, "id") == memberId)
                {
                    found = item;
                    break;
                }
            if (found == null)
            {
                found = new JsonObject { ["id"] = memberId };
                AotJson.Add(bodies, found);
            }
            // The orbit is set to an explicit JSON null rather than removed, so the override
            // records that the inherited orbit is cleared.
            found["parentId"] = pairId;
            found["binaryMember"] = true;
            found["orbit"] = null;
        }
    }

    private void Back()
    {
        // The scene change is handed to LeaveBody as a callback, so it only happens when LeaveBody
        // runs it.
        LeaveBody(() => _host.GetTree().ChangeSceneToFile("res://scenes/mods.tscn"));
    }

    // ---- pictures ---------------------------------------------------------------

    private void OpenPictureDialog()
    {
        // The dialog is parented to the UI layer when there is one, and falls back to the host
        // node otherwise.
        Godot.Node opener = _uiLayer ?? (Godot.Node)_host;
        // The picked file's name is ignored; only its bytes go to ImportPicture, and any error
        // shows as a failed import.
        NativeFilePicker.OpenImage(
            opener,
            L.T("Import planet picture"),
            (name, bytes) => ImportPicture(bytes),
            message => SetStatus(L.F("Import failed: {0}", message), true)
        );
    }

    /// <summary>
    /// labRotationRad is non-null only for a picture handed over by the lab, and it is passed on to
    /// SetPictureBlock to keep the lab's framing.
    /// </summary>
    private void ImportPicture(byte[] bytes, double? labRotationRad = null)
    {
        // The picture is decoded and scaled down to fit the import limits.
        Image source = DecodePicture(
            bytes,
            out int sourceWidth,
            out int sourceHeight
        );
        // The finally block disposes the decoded image on every path, including the early returns;
        // only its PNG re-encoding is kept.
        try
        {
            // A non-null result is a message that the canvas size is refused, and it stops the
            // import before any state changes.
            string canvas = _model.ValidatePictureCanvas(
                source.GetWidth(),
                source.GetHeight()
            );
            if (canvas != null)
            {
                SetStatus(canvas, true);
                return;
            }
            if (HasOverlay)
            {
                // With an overlay the import is the ground picture under the
                // planet picture, and its canvas must match that picture.
                if (!CanvasMatches(source, _pictureTexture, L.T("planet picture")))
                    return;
                // The ground picture's path is keyed by the candidate id, so the identity is
                // ensured before that path is written.
                EnsureIdentity();
                // The stored bytes are always PNG, whatever format the source file had.
                _closeBytes = source.SavePngToBuffer();
                _closeTexture = LoadPictureTexture(_closeBytes);
                // A new import cancels an earlier Remove, so CommitApply writes these bytes
                // instead of deleting the file.
                _closeCleared = false;
                _model.SetNode(
                    "appearance.picture.surfaceTexture",
                    JsonValue.Create(ModLayout.BodyClosePicturePath(SpriteKey(CandidateId())))
                );
                MarkDirty();
                SetStatus(
                    L.F(
                        "Imported {0} ground picture under the still cloud picture.",
                        ImportedSize(source, sourceWidth, sourceHeight)
                    )
                );
                return;
            }
            // Without an overlay, the import replaces the planet picture itself.
            _pictureBytes = source.SavePngToBuffer();
            _pictureTexture = LoadPictureTexture(_pictureBytes);
            // This flag lets DraftReplacesPicture see the import even when the texture path did
            // not change.
            _pictureFromWorkspace = true;
            _pictureCleared = false;
            SetPictureBlock(labRotationRad);
            MarkDirty();
            SetStatus(
                L.F(
                    "Imported {0} planet picture into the workspace (stored as PNG).",
                    ImportedSize(source, sourceWidth, sourceHeight)
                )
            );
        }
        finally
        {
            source?.Dispose();
        }
    }

    /// <summary>Decodes the picture bytes, scaled down to the import limits.</summary>
    private static Image DecodePicture(
        byte[] bytes,
        out int sourceWidth,
        out int sourceHeight
    ) =>
        ImageUpload.DecodeFitted(
            bytes,
            out sourceWidth,
            out sourceHeight,
            false,
            16777216L,
            4096
        );

    /// <summary>
    /// Example: a 6000×3000 source decoded to 3000×1500 reads "6000×3000 (scaled to the 3000×1500
    /// limit)"; an unscaled image reads just "6000×3000".
    /// </summary>
    private static string ImportedSize(
        Image image,
        int sourceWidth,
        int sourceHeight
    ) =>
        image.GetWidth() != sourceWidth || image.GetHeight() != sourceHeight
            ? L.F(
                "{0}×{1} (scaled to the {2}×{3} limit)",
                sourceWidth,
                sourceHeight,
                image.GetWidth(),
                image.GetHeight()
            )
            : $"{sourceWidth}×{sourceHeight}";

    /// <summary>
    /// Removal clears both the planet and the ground picture, and sets both cleared flags so
    /// CommitApply deletes the installed files.
    /// </summary>
    private void RemovePicture()
    {
        _pictureBytes = null;
        _pictureTexture = null;
        _pictureFromWorkspace = false;
        _pictureCleared = true;
        _closeBytes = null;
        _closeTexture = null;
        _closeCleared = true;

        // When the lab framed the picture, its rotation is folded into the face
        // roll before the picture goes, unless the body has its own water map.
        double? unrotation = PictureFramedByLab() ? PictureRotationToFold() : null;

        // The rotation was read above because this call takes the picture nodes away.
        _model.RemovePicture();

        // After removal, FoldPictureRotationIntoFace only adjusts the roll, since it zeroes
        // rotationRad only while a picture block remains.
        if (unrotation is { } removed)
            FoldPictureRotationIntoFace(removed);
        // The height-map bytes are dropped only when no art reference to a height map remains in
        // the model.
        if (ArtReference("appearance.picture.heightMap") == null)
            _heightMap.Bytes = null;
        MarkDirty();
        SetStatus(
            L.T(
                "Ground picture removed from this workspace. Save or apply to keep the change."
            )
        );
    }

    /// <summary>
    /// The picture's non-zero rotation to fold into the face roll, when the body
    /// has lab face data and no own water map. Null means leave the framing alone.
    /// </summary>
    private double? PictureRotationToFold()
    {
        // Every condition must hold, so a body with its own water map, no face longitude, no
        // numeric rotation or a rotation of exactly 0.0 yields null.
        if (
            !HasOwnWaterMap()
            && _model.EffectiveNode("appearance.generatedArt.faceLonDeg") != null
            && (_model.EffectiveNode("appearance.picture.rotationRad") as JsonValue)
                is { } rotationNode
            && rotationNode.TryGetValue(out double rotation)
            && rotation != 0.0
        )
        {
            return rotation;
        }

        return null;
    }

    /// <summary>
    /// True while the model declares this body's own water map at its sidecar path.
    /// </summary>
    private bool HasOwnWaterMap() =>
        GeneratedLiquidMap.HasOwnMap(
            _model.EffectiveNode("water") as JsonObject,
            GeneratedLiquidMap.SidecarPath(SpriteKey(CandidateId()))
        );

    /// <summary>
    /// True when the picture still carries the lab's framing: lab face data, no
    /// own water map, polar mapping at the lab's 0.96 cutout.
    /// </summary>
    private bool PictureFramedByLab()
    {
        // Only while the lab's own framing is still intact: no own water map and
        // the near-complete polar cutout the lab writes.
        if (
            _model.EffectiveNode("appearance.generatedArt.faceLonDeg") == null
            || HasOwnWaterMap()
        )
            return false;
        // The 0.96 cutout is compared within 1e-9, so a stored value that differs only by
        // floating-point error still counts as the lab's framing.
        return (_model.EffectiveNode("appearance.picture.mapping") as JsonValue)?.ToString()
                == "polar"
            && (_model.EffectiveNode("appearance.picture.cutout") as JsonValue)?.TryGetValue(
                out double cutout
            )
                == true
            && Math.Abs(cutout - 0.96) < 1e-9;
    }

    /// <summary>
    /// Folds the picture's rotation into the lab's face roll (`faceRollDeg`) and
    /// zeroes the picture rotation while a picture block remains.
    /// </summary>
    private void FoldPictureRotationIntoFace(double rotation)
    {
        // A missing or non-numeric face roll is taken as 0.
        double roll =
            (_model.EffectiveNode("appearance.generatedArt.faceRollDeg") as JsonValue)?.TryGetValue(
                out double current
            )
                == true
                ? current
                : 0.0;
        // The new roll is rounded to three decimals before it is stored.
        _model.SetNode(
            "appearance.generatedArt.faceRollDeg",
            JsonValue.Create(Math.Round(PlanetArtBaker.RollWithoutPictureRotation(roll, rotation), 3))
        );
        if (_model.EffectiveNode("appearance.picture") is JsonObject)
            _model.SetNode("appearance.picture.rotationRad", JsonValue.Create(0.0));
    }

    /// <summary>
    /// With labRotationRad set, the block takes the lab's framing; without it, any earlier lab
    /// framing is shed.
    /// </summary>
    private void SetPictureBlock(double? labRotationRad = null)
    {
        EnsureIdentity();

        // A picture replacing one the lab framed sheds the lab's framing: its
        // rotation moves into the face roll.
        bool clearLabFraming =
            labRotationRad == null && PictureFramedByLab();
        // The fold happens before the block is cloned, so the clone already carries the zeroed
        // rotation.
        if (clearLabFraming && PictureRotationToFold() is { } shed)
            FoldPictureRotationIntoFace(shed);

        // An existing picture block is deep-cloned so its other settings survive; the defaults
        // apply only when the body has no picture block yet.
        JsonObject block =
            _model.EffectiveNode("appearance.picture")?.DeepClone() as JsonObject
            ?? new JsonObject
            {
                ["mapping"] = "planar",
                ["cutout"] = 1.0,
                ["rotationRad"] = 0.0,
                ["mapGlowAspect"] = 1.0,
                ["maxFlightRadiusPixels"] = 0.0,
                ["surfaceTexture"] = null,
                ["surfaceFadeStartPixels"] = null,
                ["surfaceFadeEndPixels"] = null,
            };
        // The texture always points at the candidate's own picture path.
        block["texture"] = PictureRef(CandidateId());

        // A replaced picture is drawn as a full disc.
        block["cutout"] = 1.0;
        // Shedding lab framing resets mapping, rotation and flight radius, because those values
        // were set for the lab's polar picture.
        if (clearLabFraming)
        {
            block["mapping"] = "planar";
            block["rotationRad"] = 0.0;
            block["maxFlightRadiusPixels"] = 0.0;
        }

        // This branch runs last, so a lab import overrides both the defaults and the full-disc
        // cutout set above.
        if (labRotationRad is { } labRotation)
        {
            // A picture from the lab keeps the lab's polar framing, its 0.96
            // cutout and its rotation.
            block["mapping"] = "polar";
            block["cutout"] = 0.96;
            block["rotationRad"] = labRotation;
            block["maxFlightRadiusPixels"] = 0.0;
        }

        // The whole block is written as one node, which makes every key of it part of this
        // workspace's model.
        _model.SetNode("appearance.picture", block);
    }

    private bool PictureReferencesEngineArt() =>
        _model.EffectiveNode("appearance.picture.texture") is JsonValue { } texture
        && texture.TryGetValue(out string value)
        && value.StartsWith("res://", System.StringComparison.Ordinal);

    /// <summary>
    /// True when this workspace supplies its own picture - an imported one or an
    /// overridden picture texture - that is not engine art.
    /// </summary>
    private bool DraftReplacesPicture()
    {
        // A cleared picture never counts as a replacement, even if a texture override is still
        // recorded.
        if (_pictureCleared)
            return false;
        // Either source of a replacement is enough, but one that points at engine art does not
        // count.
        return (_pictureFromWorkspace || _model.PathOverridden("appearance.picture.texture"))
            && !PictureReferencesEngineArt();
    }

    /// <summary>
    /// Derives the draft's water map from its ground picture when the workspace
    /// replaces the picture and the body declares a water map that this workspace
    /// does not override.
    /// </summary>
    private void DeriveDraftWaterMap(JsonObject json)
    {
        // Both results are reset on every call, so an earlier derivation or failure does not carry
        // over to a draft that no longer qualifies.
        _waterMapDerived = false;
        _waterMapDeriveFailure = null;
        // Derivation is skipped when the picture is not replaced, when the workspace sets
        // water.map or water.mapFile itself, or when the draft has no water block declaring a map
        // object or map file.
        if (
            !DraftReplacesPicture()
            || _model.PathOverridden("water.map")
            || _model.PathOverridden("water.mapFile")
            || json["water"] is not JsonObject water
                || (water["map"] is not JsonObject
                    && water["mapFile"] is not JsonValue)
        )
            return;
        // The derived map is written into the draft JSON; any failure reason is kept for display.
        _waterMapDerived = DerivedWaterMap.Apply(
            json,
            GroundPictureBytes(),
            out _waterMapDeriveFailure
        );
    }

    /// <summary>
    /// Applies the liquid map a save would bake to the draft JSON, keyed by its id.
    /// </summary>
    private void PreviewLiquidMap(JsonObject json)
    {
        // A draft without a string id gets no preview, because the liquid map is keyed by the id's
        // sprite key.
        if (
            json["id"] is JsonValue { } idNode
            && idNode.TryGetValue(out string id)
        )
            GeneratedLiquidMap.ApplyPreview(json, SpriteKey(id));
    }

    /// <summary>
    /// File references in the water block resolve to UTF-8 text from the loaded text assets, and
    /// missing files resolve to null. Without a caller's collector, errors go to a fresh one that
    /// is then discarded.
    /// </summary>
    private JsonObject ReadWaterMap(CodecErrors errors = null) =>
        _model.ReadWaterMap(
            file =>
                _textAssets.TryGetValue(file, out byte[] text)
                    ? System.Text.Encoding.UTF8.GetString(text)
                    : null,
            errors ?? new CodecErrors()
        );

    /// <summary>
    /// Whether a tab is offered: surfaceless bodies hide the barycenter tabs, and
    /// a star-system edit hides tab 7.
    /// </summary>
    private bool TabAvailable(int index) =>
        (!EditingSurfaceless() || System.Array.IndexOf(BarycenterHiddenTabs, index) < 0)
        && (!EditsStarSystem || index != 7);

    /// <summary>
    /// True when the body gives light: it declares a luminosity, has no parent, or
    /// is a binary member of a barycenter without a parent.
    /// </summary>
    private bool EditingLightSource()
    {
        // Any luminosity node, whatever its value, makes the body a light source.
        if ((_model.EffectiveNode("luminosity") as JsonValue) != null)
            return true;
        string parent = _model.DisplayValue("parentId");
        // A body without a parent counts as a root and gives light.
        if (string.IsNullOrWhiteSpace(parent))
            return true;
        // A binary member gives light only when its parent is a barycenter that itself has no
        // parent, i.e. a binary at the top of the system.
        if (
            string.Equals(
                _model.DisplayValue("binaryMember"),
                "true",
                System.StringComparison.OrdinalIgnoreCase
            )
            && AsteroidBodyDef(parent) is { } binary
            && binary.IsBarycenter
        )
            return string.IsNullOrWhiteSpace(binary.ParentId);
        // Any other child body, including a member of a nested barycenter, is not a light source.
        return false;
    }

    private bool EditingBarycenter() => _model.BlockPresent("binary");

    private bool EditingBlackHole() => _model.BlockPresent("blackHole");

    /// <summary>
    /// Barycenters and black holes have no surface, which hides the barycenter tabs in
    /// TabAvailable.
    /// </summary>
    private bool EditingSurfaceless() => EditingBarycenter() || EditingBlackHole();

    // ---- terrain: LAYERS -------------------------------------------------------

    private bool TerrainIsLayered() =>
        _model.DisplayValue("terrain.kind") is var kind
        && (
            string.Equals(kind, "layers", System.StringComparison.OrdinalIgnoreCase)
            || (
                kind.Length == 0
                && !TerrainIsSampled()
                && (
                    _model.EffectiveNode(TerrainLayersPath) is JsonArray
                    || _model.EffectiveNode(TerrainFeaturesPath) is JsonArray
                )
            )
        );

    /// <summary>
    /// An explicit kind matches case-insensitively; an empty kind counts as sampled when either a
    /// sample array or a samples file is present.
    /// </summary>
    private bool TerrainIsSampled() =>
        _model.DisplayValue("terrain.kind") is var kind
        && (
            string.Equals(kind, SampledTerrainKind, System.StringComparison.OrdinalIgnoreCase)
            || (
                kind.Length == 0
                && (
                    _model.EffectiveNode("terrain.heightSamplesMetres") != null
                    || _model.EffectiveNode("terrain.samplesFile") != null
                )
            )
        );

    /// <summary>True when a workspace picture is available to bake the terrain profile from.</summary>
    private bool HasBakeablePicture() => _pictureBytes != null && !_pictureCleared;

    /// <summary>
    /// Either source of heights counts as a profile, even if the samples file has not been read.
    /// </summary>
    private bool TerrainHasProfile() =>
        _model.EffectiveNode("terrain.heightSamplesMetres") is JsonArray
        || _model.EffectiveNode("terrain.samplesFile") != null;

    private VBoxContainer BuildTerrain(VBoxContainer col)
    {
        // The section opens with the registry's TERRAIN defaults.
        BodyEditorFields.Section section = BodyEditorFields.Sections()
            .First(s => s.Title == "TERRAIN");
        // The registry's TERRAIN defaults are deep-cloned so the section cannot change the
        // registry's own object.
        col = AddOptionalSection(
            col,
            "terrain",
            L.T("TERRAIN"),
            section.Defaults?.DeepClone().AsObject() ?? new JsonObject(),
            []
        );
        // Without a terrain block, only the optional-section control is shown.
        if (!_model.BlockPresent("terrain"))
            return col;

        // The surface is shaped by layers, noise or a baked profile.
        bool sampled = TerrainIsSampled();
        // Sampled is checked first, so a body with both samples and layers shows as BAKED PROFILE.
        bool layered = !sampled && TerrainIsLayered();

        // The initial choice maps sampled to 2, layered to 0 and everything else to NOISE at 1.
        col.AddChild(
            UiKit.ChoiceRow(
                L.T("Shape from"),
                [L.T("LAYERS"), L.T("NOISE"), L.T("BAKED PROFILE")],
                sampled ? 2 : layered ? 0 : 1,
                choice =>
                {
                    string target =
                        choice == 0 ? "layers"
                        : choice == 2 ? SampledTerrainKind
                        : NoiseTerrainKind;
                    // The current mode is recomputed when the callback runs, not taken from the
                    // values captured at build time, so a repeated click on the active mode does
                    // nothing.
                    string current =
                        TerrainIsSampled() ? SampledTerrainKind
                        : TerrainIsLayered() ? "layers"
                        : NoiseTerrainKind;
                    if (target == current)
                        return;
                    // Switching to layers with no layer array seeds one from the noise settings,
                    // so the layered editor has something to show.
                    if (
                        target == "layers"
                        && _model.EffectiveNode(TerrainLayersPath) is not JsonArray
                    )
                        _model.SetNode(TerrainLayersPath, TerrainLayersFromNoise());
                    _model.SetFromText("terrain.kind", target, BodyFieldKind.Text);
                    // Any earlier input error on the kind is cleared, because the kind was just
                    // set from a fixed choice.
                    _inputErrors.Remove("terrain.kind");
                    MarkDirty();
                }
            )
        );

        // Layered terrain shows the layer editor and the minimum height only, and skips the status
        // text and bake controls.
        if (layered)
        {
            BuildTerrainLayers(col, false);
            AddRegistryField(col, "terrain.minimumHeightMetres");
            return col;
        }

        col.AddChild(
            UiKit.BodyLabel(TerrainStatusText(sampled), 12, sampled && !TerrainHasProfile() ? AppTheme.DangerBright : AppTheme.TextSecondary)
        );
        if (_terrainBakeNote != null)
            col.AddChild(UiKit.BodyLabel(_terrainBakeNote, 12, AppTheme.Caution));

        if (sampled)
        {
            if (HasBakeablePicture())
            {
                // Captured value, not a live reference: the field changes with every
                // import, but the in-flight result must be judged against the picture it started with.
                byte[] pictureBytes = _pictureBytes;
                var bake = UiKit.OutlinedButton(
                    TerrainHasProfile()
                        ? L.T("REBAKE COLLIDER FROM PLANET PICTURE")
                        : L.T("BAKE COLLIDER FROM PLANET PICTURE"),
                    () => BakeTerrainFromPicture(pictureBytes),
                    LucideIcons.Sparkles
                );
                // The button is disabled while a bake runs, so a second bake cannot start
                // alongside it.
                bake.Disabled = _terrainBakeBusy;
                bake.TooltipText = L.T(
                    "Trace the picture's outline into the terrain profile the rocket lands on"
                );
                col.AddChild(bake);
                if (_terrainBakeError != null)
                    col.AddChild(
                        UiKit.BodyLabel(_terrainBakeError, 12, AppTheme.DangerBright)
                    );
            }
            else
            {
                col.AddChild(
                    UiKit.BodyLabel(
                        L.T(
                            "Import a square planet picture in LOOK to trace its outline into the collider, or keep the inherited profile."
                        ),
                        12,
                        AppTheme.TextSecondary
                    )
                );
                // Tab 8 is the LOOK tab named by the label above, where a picture can be imported.
                col.AddChild(
                    UiKit.OutlinedButton(
                        L.T("OPEN LOOK"),
                        () => SelectTab(8),
                        LucideIcons.ArrowRight
                    )
                );
            }

            // Removal is offered only for an inline sample array, not for a profile that is only
            // in a samples file.
            if (_model.EffectiveNode("terrain.heightSamplesMetres") is JsonArray)
            {
                var clear = UiKit.OutlinedButton(
                    L.T("REMOVE BAKED PROFILE"),
                    () =>
                    {
                        // The samples file and the material mask are cleared with the samples, so
                        // no part of the old profile stays behind.
                        _model.SetNode("terrain.heightSamplesMetres", null);
                        _model.SetNode("terrain.samplesFile", null);
                        _model.SetNode(MaterialMaskPath, null);
                        _terrainBakeNote = null;
                        MarkDirty();
                    },
                    LucideIcons.Trash,
                    false,
                    true
                );
                clear.Disabled = _terrainBakeBusy;
                col.AddChild(clear);
            }

            // The list names terrain.kind, already driven by the choice row, the samples file and
            // the noise-only paths.
            AddRegistryFields(
                col,
                "TERRAIN",
                [
                    "terrain.kind",
                    "terrain.samplesFile",
                    .. NoiseOnlyTerrainPaths,
                ]
            );
            // The samples file field is shown only when the body already declares one.
            if (_model.EffectiveNode("terrain.samplesFile") != null)
                AddRegistryField(col, "terrain.samplesFile");
        }
        else
        {
            // In noise mode the list names the kind and the sampled-only paths.
            AddRegistryFields(
                col,
                "TERRAIN",
                [
                    "terrain.kind",
                    .. SampledOnlyTerrainPaths,
                ]
            );
        }

        BuildTerrainLayers(col);
        return col;
    }

    private string TerrainStatusText(bool sampled)
    {
        if (!sampled)
        {
            // An empty amplitude leaves the current value out of the message.
            string amplitude = _model.DisplayValue("terrain.amplitudeFraction");
            return amplitude.Length > 0
                ? L.F(
                    "Procedural noise: hills are generated from the seed and the fields below (amplitude is a fraction of the radius, currently {0}). The picture is drawn over that shape.",
                    amplitude
                )
                : L.T(
                    "Procedural noise: hills are generated from the seed and the fields below (amplitude is a fraction of the radius). The picture is drawn over that shape."
                );
        }

        JsonArray samples = _model.EffectiveNode("terrain.heightSamplesMetres") as JsonArray;
        // A profile given only as a sidecar file is not read here, so the status just names the
        // file.
        if (
            samples == null
            && _model.EffectiveNode("terrain.samplesFile") is JsonValue file
        )
        {
            return L.F(
                "Baked profile from sidecar {0}; open VALIDATION if it cannot be read.",
                file.ToJsonString()
            );
        }

        if (samples == null)
        {
            return HasBakeablePicture()
                ? L.T(
                    "Baked profile chosen but no profile yet: trace one with the button below."
                )
                : L.T(
                    "Baked profile chosen but no profile yet. Import a square planet picture in LOOK, then come back here to trace its outline."
                );
        }

        // Values that are not numbers are skipped; if none remain, both bounds stay infinite and
        // the range is omitted.
        double lowest = double.PositiveInfinity,
            highest = double.NegativeInfinity;
        foreach (JsonNode value in samples)
            if (
                value is JsonValue { } scalar
                && scalar.TryGetValue(out double sample)
            )
            {
                if (sample < lowest)
                    lowest = sample;
                if (sample > highest)
                    highest = sample;
            }
        // The mask's width and height are shown as stored in the JSON.
        string mask =
            _model.EffectiveNode(MaterialMaskPath) is JsonObject maskObject
                ? L.F(
                    " · concave material mask {0} × {1} px",
                    maskObject["width"],
                    maskObject["height"]
                )
                : "";
        // Example: samples [120, -30, 45] give " · -30 to 120", each formatted by FormatHeight.
        string range =
            double.IsFinite(lowest) && double.IsFinite(highest)
                ? L.F(" · {0} to {1}", FormatHeight(lowest), FormatHeight(highest))
                : "";
        // The source says "this mod" only when the workspace overrides the samples; otherwise they
        // come from the inherited catalog.
        string source = _model.PathOverridden("terrain.heightSamplesMetres")
            ? L.T("this mod")
            : L.T("the inherited catalog");
        // The count uses group separators, so 1200 samples show as "1,200" in a culture that uses
        // commas.
        return L.F(
            "Baked profile: {0:#,0} heights from {1}{2}{3}. The outline is the collider; detail fields add small roughness between samples.",
            samples.Count,
            source,
            range,
            mask
        );
    }
}
