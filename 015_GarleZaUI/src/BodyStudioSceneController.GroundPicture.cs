/*
 * Builds the body studio's system, structures, landmarks and look tabs into a given column, and
 * manages the ground picture together with its still cloud overlay. The structures and landmarks
 * tabs both scan the manifest's structure list and split its entries with IsMapOnlyLandmark.
 * Picture state is held in paired fields: _pictureBytes and _pictureTexture fill the picture slot,
 * and _closeBytes and _closeTexture fill the close-up slot, each with a cleared flag. Importing
 * the first overlay moves the current ground into the close-up slot. Removing the overlay moves
 * the close-up ground back into the picture slot.
 */
namespace GarleZa.UI;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;
using GarleZa.Engine;
using GarleZa.Mods;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Shows a short note, then up to four bodies from NearestComparisons with their radius and
    /// surface gravity. Without a valid candidate it shows a hint and adds no rows.
    /// </summary>
    private void BuildSystem(VBoxContainer col)
    {
        col.AddChild(UiKit.BodyLabel(Loc.T("The preview uses the flight map directly. Drag to pan; scroll or pinch to zoom through the composed patched-conic system."), 12, AppTheme.TextSecondary));
        AddSection(col, Loc.T("COMPARISON"));
        // _candidate is null while the draft fails validation, so there is nothing to compare.
        if (_candidate is null)
        {
            col.AddChild(UiKit.BodyLabel(Loc.T("Fix validation errors to compare this body.")));
            return;
        }

        foreach (BodyDef ms in NearestComparisons(_candidate, 4))
        {
            PanelContainer p = UiKit.RowCard(null);
            HBoxContainer rr = new();
            p.AddChild(rr);
            // The candidate itself can appear in the list; matching by Id draws its name in the
            // accent colour.
            Label ll = UiKit.SansLabel(ms.Name, 13, color: ms.Id == _candidate.Id
                ? AppTheme.Accent : AppTheme.TextPrimary);
            ll.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            rr.AddChild(ll);
            // Radius is divided by 1e3 and labelled km, e.g. 6,371,000 prints as "R 6,371 km".
            rr.AddChild(UiKit.MonoLabel($"R {ms.Radius / 1e3:#,0.#} km   g {ms.SurfaceGravity:0.###}",
                fontSize: 12, color: AppTheme.TextSecondary));
            col.AddChild(p);
        }
    }

    /// <summary>
    /// Lists this mod's image structures for the candidate body, one card per entry with edit,
    /// duplicate and remove buttons, then an add button and the inherited rows.
    /// </summary>
    private void BuildStructures(VBoxContainer col)
    {
        col.AddChild(UiKit.BodyLabel(Loc.T("Image structures are visible in flight and may have colliders, spawn-pad behavior, and an optional map marker. Positioning opens the real planet renderer. Structure changes save directly to the mod; body fields remain a draft until APPLY."), 12, AppTheme.TextSecondary));
        AddInvalidStructureWarning(col);
        HBoxContainer top = new();
        top.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
        Label note = UiKit.BodyLabel(Loc.T("Launches start at a structure marked as spawn pad. Without one, they start at the spot chosen on the surface profile, or the flattest dry ground."), 12, AppTheme.TextSecondary);
        note.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        top.AddChild(note);
        top.AddChild(UiKit.OutlinedButton(Loc.T("SURFACE PROFILE"), () =>
        {
            SelectTab(TabIndex("SURFACE"));
            // Deferred so the scroll runs after SelectTab has built the surface tab.
            Callable.From(DevScrollToTerrainProfile).CallDeferred();
        }, LucideIcons.Rocket));
        col.AddChild(top);
        string candidateId = CandidateId();
        Dictionary<string, string> structureSources = InheritedStructureSources();
        int shown = 0;
        // i walks the whole manifest list, so it is the manifest index and not a row count.
        // Entries that are not objects, fail TryStructure, target another body or are map-only
        // landmarks are skipped.
        for (int i = 0; i < _mod.Manifest.Structures.Count; i++)
        {
            if (_mod.Manifest.Structures[i] is not JsonObject obj || !TryStructure(obj, out StructureDef d)
                || !string.Equals(d.BodyId, candidateId, StringComparison.Ordinal) || IsMapOnlyLandmark(d))
            {
                continue;
            }
            // Each button lambda captures this per-iteration copy; capturing the loop variable i
            // would give every button the final value of i.
            int index = i;
            // shown counts drawn rows only, so the empty message depends on what passed the
            // filter, not on the manifest size.
            shown++;
            PanelContainer rowCard = UiKit.RowCard(null);
            VBoxContainer rowInner = new();
            rowCard.AddChild(rowInner);
            HBoxContainer header = new();
            rowInner.AddChild(header);
            Label name = UiKit.SansLabel(d.Name, 13, color: AppTheme.TextPrimary);
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            header.AddChild(name);
            // Angle is stored in radians and shown in degrees, e.g. 1.5708 prints as 90.0°.
            header.AddChild(UiKit.MonoLabel($"{Mathf.RadToDeg((float)d.Angle):0.0}°", fontSize: 12, color: AppTheme.TextSecondary));
            rowInner.AddChild(UiKit.BodyLabel(Loc.F("{0} image piece(s)", d.Pieces.Count) + (d.IsSpawnPad ? Loc.T(" · spawn pad") : "") + (d.ShowOnMap ? Loc.T(" · shown on map") : ""), 12, AppTheme.TextSecondary));
            // A hit in structureSources means this mod's entry reuses an inherited structure id,
            // and the row names where that original came from.
            if (structureSources.TryGetValue(d.Id, out string origin))
            {
                rowInner.AddChild(UiKit.BodyLabel(Loc.F("Overrides {0}", SourceLabel(origin)), 12, AppTheme.TextSecondary));
            }
            HBoxContainer buttons = new();
            buttons.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
            Button editButton = UiKit.OutlinedButton(
                Loc.T("EDIT / PREVIEW"), () => OpenStructureEditor(index), LucideIcons.Pencil);
            buttons.AddChild(editButton);
            Button duplicate = UiKit.OutlinedButton(Loc.T("DUPLICATE"), () =>
                DuplicateStructure(index, d), LucideIcons.CopyPlus);
            duplicate.TooltipText = Loc.T("Add a copy beside this one, ready to move into place");
            buttons.AddChild(duplicate);
            Button removeButton = UiKit.OutlinedButton(
                Loc.T("REMOVE"), () => ConfirmRemoveStructure(index, d), LucideIcons.Trash, destructive: true);
            buttons.AddChild(removeButton);
            rowInner.AddChild(buttons);
            col.AddChild(rowCard);
        }

        if (shown == 0)
        {
            col.AddChild(UiKit.BodyLabel(Loc.T("No image structures in this mod target this body.")));
        }
        col.AddChild(UiKit.OutlinedButton(Loc.T("ADD IMAGE STRUCTURE"), () =>
            OpenStructureEditor(), LucideIcons.Plus));
        // The flag is false here and true in BuildLandmarks, matching the kind of entry each tab
        // lists.
        BuildInheritedRows(col, candidateId, false);
    }

    /// <summary>
    /// Mirrors BuildStructures, but keeps only entries that IsMapOnlyLandmark accepts, shows each
    /// entry's map group, and opens the editor in landmark-only mode.
    /// </summary>
    private void BuildLandmarks(VBoxContainer col)
    {
        col.AddChild(UiKit.BodyLabel(Loc.T("Landmarks are image-free named map markers. Set their surface position visually, optionally group nearby markers under one label, and inspect the result in the live map preview. Landmark changes save directly to the mod; body fields remain a draft until APPLY."), 12, AppTheme.TextSecondary));
        AddInvalidStructureWarning(col);
        string candidateId = CandidateId();
        Dictionary<string, string> structureSources = InheritedStructureSources();
        int shown = 0;
        for (int i = 0; i < _mod.Manifest.Structures.Count; i++)
        {
            if (_mod.Manifest.Structures[i] is not JsonObject obj || !TryStructure(obj, out StructureDef d)
                || !string.Equals(d.BodyId, candidateId, StringComparison.Ordinal) || !IsMapOnlyLandmark(d))
            {
                continue;
            }
            // Per-iteration copy of the manifest index for the button lambdas, as in
            // BuildStructures.
            int index = i;
            shown++;
            PanelContainer rowCard = UiKit.RowCard(null);
            VBoxContainer rowInner = new();
            rowCard.AddChild(rowInner);
            HBoxContainer header = new();
            rowInner.AddChild(header);
            Label name = UiKit.SansLabel(d.Name, 13, color: AppTheme.TextPrimary);
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            header.AddChild(name);
            header.AddChild(UiKit.MonoLabel($"{Mathf.RadToDeg((float)d.Angle):0.0}°", fontSize: 12, color: AppTheme.TextSecondary));
            // The map group line appears only when the group is not blank.
            if (!string.IsNullOrWhiteSpace(d.MapGroup))
            {
                rowInner.AddChild(UiKit.BodyLabel(Loc.F("Map group: {0}", d.MapGroup), 12, AppTheme.TextSecondary));
            }
            if (structureSources.TryGetValue(d.Id, out string origin))
            {
                rowInner.AddChild(UiKit.BodyLabel(Loc.F("Overrides {0}", SourceLabel(origin)), 12, AppTheme.TextSecondary));
            }
            HBoxContainer buttons = new();
            buttons.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
            buttons.AddChild(UiKit.OutlinedButton(Loc.T("EDIT / PLACE"), () =>
                OpenStructureEditor(index, landmarkOnly: true), LucideIcons.Flag));
            buttons.AddChild(UiKit.OutlinedButton(Loc.T("DUPLICATE"), () =>
                DuplicateStructure(index, d), LucideIcons.CopyPlus));
            buttons.AddChild(UiKit.OutlinedButton(Loc.T("REMOVE"), () =>
                ConfirmRemoveStructure(index, d), LucideIcons.Trash, destructive: true));
            rowInner.AddChild(buttons);
            col.AddChild(rowCard);
        }

        if (shown == 0)
        {
            col.AddChild(UiKit.BodyLabel(Loc.T("No landmarks in this mod target this body.")));
        }
        col.AddChild(UiKit.OutlinedButton(Loc.T("ADD LANDMARK"), () => OpenStructureEditor(landmarkOnly: true), LucideIcons.Plus));
        BuildInheritedRows(col, candidateId, true);
    }

    /// <summary>
    /// True when a close-up picture exists, either as workspace bytes or as a surfaceTexture
    /// reference in the model, and has not been cleared in this draft.
    /// </summary>
    private bool HasOverlay => !_closeCleared && (_closeBytes is not null || ClosePictureNode() is not null);
    /// <summary>
    /// With an overlay, the ground lives in the close-up slot and the picture slot holds the still
    /// cloud image; without one, the picture slot is the ground.
    /// </summary>
    private byte[] GroundPictureBytes() => HasOverlay ? _closeBytes : _pictureBytes;
    private Texture2D GroundPictureTexture() => HasOverlay ? _closeTexture : _pictureTexture;

    /// <summary>
    /// Requires an appearance.picture object in the effective model, and no removal in this draft.
    /// </summary>
    private bool HasPlanetPicture => !_pictureCleared && _model.EffectiveNode("appearance.picture") is JsonObject;

    /// <summary>
    /// The order of sections is fixed. Relief and ocean are skipped for stars, and rings are
    /// skipped for stars and surfaceless bodies.
    /// </summary>
    private void BuildLook(VBoxContainer col)
    {
        BuildPaintedLook(col);
        col.AddChild(UiKit.BodyLabel(Loc.T("Import PNG or WebP art (square opaque art is supported). Everything stays in this draft until APPLY."),
            12, AppTheme.TextSecondary));

        BuildGroundPicture(col);
        if (!EditingStar())
        {
            BuildRelief(col);
        }

        BuildLighting(col);
        if (!EditingStar())
        {
            BuildOceanLook(col);
        }

        if (!EditingStar() && !EditingSurfaceless())
        {
            BuildRingsLook(col);
        }

        // Without a picture, the mapping section is reduced to a hint. The early return is safe
        // because mapping is the last section.
        if (!HasPlanetPicture)
        {
            col = BeginSection(col, Loc.T("PICTURE MAPPING"));
            col.AddChild(UiKit.BodyLabel(Loc.T("Import a ground picture to edit its mapping controls."),
                12, AppTheme.TextSecondary));
            return;
        }

        BuildPictureMapping(col);
    }

    /// <summary>
    /// Shows where the current ground art comes from, plus import and remove buttons. For stars the
    /// section is titled PICTURE.
    /// </summary>
    private void BuildGroundPicture(VBoxContainer col)
    {
        bool star = EditingStar();
        col = BeginSection(col, star ? Loc.T("PICTURE") : Loc.T("GROUND PICTURE"));
        col.AddChild(UiKit.BodyLabel(star
            ? Loc.T("The star's disc seen from space and on the map. Without one, the painted look above is shown.")
            : Loc.T("The planet's ground seen from above: the map disc, the source for the water map, and what the player sees up close. A still cloud picture (ATMOSPHERE) can cover it from far away."),
            12, AppTheme.TextSecondary));
        // Resolved through the overlay rule, so with a still cloud picture this is the close-up
        // ground and not the overlay.
        Texture2D ground = GroundPictureTexture();
        // staged is true when the art was produced in this session, by an overlay or a workspace
        // import, and not loaded from the mod.
        bool staged = HasOverlay || _pictureFromWorkspace;
        // With no texture, the text says whether the picture was removed, is inherited, or is
        // missing. With a texture, staged art shows as workspace art and anything else as the
        // mod's own file, with the pixel size in both cases.
        string preview = ground is null
            ? _pictureCleared ? Loc.T("Ground picture removed in this draft.")
            : HasPlanetPicture ? Loc.T("Inherited ground picture from the catalog.")
            : Loc.T("No ground picture; previewing inherited catalog art.")
            : staged
                ? Loc.F("Workspace ground picture: {0:N0} × {1:N0} px", ground.GetWidth(), ground.GetHeight())
                : Loc.F("Mod ground picture: {0:N0} × {1:N0} px · import to replace", ground.GetWidth(), ground.GetHeight());
        col.AddChild(UiKit.BodyLabel(preview, 12, AppTheme.TextPrimary));
        Button importButton = UiKit.OutlinedButton(Loc.T("IMPORT / REPLACE GROUND PICTURE"),
            OpenPictureDialog, LucideIcons.FolderOpen);
        Button removeButton = UiKit.OutlinedButton(Loc.T("REMOVE GROUND PICTURE"), RemovePicture, LucideIcons.Trash, destructive: true);
        // Remove is disabled once the picture is cleared, or when there is neither a loaded
        // texture nor a picture node to drop.
        removeButton.Disabled = _pictureCleared || (_pictureTexture is null
            && _model.EffectiveNode("appearance.picture") is not JsonObject);
        col.AddChild(KeyGrid(importButton, removeButton));
    }

    /// <summary>
    /// Edits the appearance.picture fields. The mapping choice is offered only when the body has no
    /// water map.
    /// </summary>
    private void BuildPictureMapping(VBoxContainer col)
    {
        col = BeginSection(col, Loc.T("PICTURE MAPPING"));
        // A water map forces planar mapping, so the choice row and its reset are replaced by an
        // explanation.
        bool watered = _model.HasWaterMap;
        if (watered)
        {
            col.AddChild(UiKit.BodyLabel(Loc.T("Water-mapped pictures are always FIXED CANVAS (planar) so the picture and water map share one canvas at every zoom."),
                12, AppTheme.TextSecondary));
        }
        else
        {
            bool planar = string.Equals(_model.DisplayValue("appearance.picture.mapping"), "planar", StringComparison.OrdinalIgnoreCase);
            // Index 1 writes "planar" and index 0 writes "polar". Any stored value other than
            // "planar" (any case) shows as STRETCH TO TERRAIN.
            col.AddChild(UiKit.ChoiceRow(Loc.T("Mapping"), new[] { Loc.T("STRETCH TO TERRAIN"), Loc.T("FIXED CANVAS") }, planar ? 1 : 0, selected =>
            {
                _model.SetFromText("appearance.picture.mapping", selected == 1 ? "planar" : "polar", BodyFieldKind.Text);
                // The choice is applied to the model first and then marked dirty.
                MarkDirty(true);
            }));
            col.AddChild(UiKit.BodyLabel(planar
                ? Loc.T("FIXED CANVAS (planar): picture X/Y map straight onto the body. The picture is also what the player sees up close, so it never fades to procedural terrain and its silhouette must already match the terrain. Use this for baked art and water maps.")
                : Loc.T("STRETCH TO TERRAIN (polar): the disc is warped per column to follow the terrain profile and cross-fades to the procedural close-up past the radius below. Use this for photos of a round body whose terrain is authored separately. Neither mode wraps a flat lat/long map around the body."), 12, AppTheme.TextSecondary));
            AddArrayReset(col, "appearance.picture.mapping", Loc.T("RESET MAPPING"));
        }

        AddField(col, "appearance.picture.rotationRad", Loc.T("Rotation"), BodyFieldKind.Number);
        AddField(col, "appearance.picture.cutout", Loc.T("Cutout (0–1)"), BodyFieldKind.Number);
        AddField(col, "appearance.picture.mapGlowAspect", Loc.T("Polar flattening (glow, 0.3–1)"), BodyFieldKind.Number);
        col.AddChild(UiKit.BodyLabel(Loc.T("Squashes the atmosphere glow, limb shading, cloud shell and, on a solid world, the air itself vertically to match an oblate planet picture (Jupiter 0.933, Saturn 0.902). At 1 they follow the collider: a clearly oval outline traced from the picture (TERRAIN) flattens them on its own."),
            12, AppTheme.TextSecondary));
        // Fixed canvas keeps its picture at every zoom, so the fade-over
        // radius only applies to stretched pictures.
        if (!watered && !string.Equals(_model.DisplayValue("appearance.picture.mapping"), "planar", StringComparison.OrdinalIgnoreCase))
        {
            // Added only for stretched pictures with no water map; the condition repeats the
            // planar test because a water map also means planar.
            AddField(col, "appearance.picture.maxFlightRadiusPixels", Loc.T("Fade to terrain past (body radius px, 0 = never)"), BodyFieldKind.Number);
            col.AddChild(UiKit.BodyLabel(Loc.T("Only used when the picture has a close-up picture under it: once zooming in makes the planet's on-screen radius larger than this many pixels, the picture cross-fades to the close-up ground. Without a close-up picture the picture stays at every zoom, since there is nothing to fade to. 0 never fades."),
                12, AppTheme.TextSecondary));
        }
    }

    ///<summary>The picture of the current candidate, or of the last valid one.</summary>
    private BodyPicture PreviewPicture()
    {
        BodyDef body = _candidate ?? _lastGoodCandidate;
        return body?.Appearance?.Picture;
    }

    /// <summary>
    /// Sets the zoom so the body's on-screen radius is radiusPx. For example, radius 600,000 with
    /// 300 px gives zoom 0.0005, clamped to PreviewMinZoom–200. A missing body, zero radius, or
    /// non-finite or non-positive input changes nothing.
    /// </summary>
    private void JumpPreviewToBodyRadiusPx(double radiusPx)
    {
        BodyDef body = _candidate ?? _lastGoodCandidate;
        double bodyRadius = body?.Radius ?? 0;
        if (bodyRadius <= 0 || !double.IsFinite(radiusPx) || radiusPx <= 0)
        {
            return;
        }
        // The jump always switches to the low-orbit view.
        _previewMode = PreviewMode.LowOrbit;
        _previewZoom = Math.Clamp(radiusPx / bodyRadius, PreviewMinZoom, 200);
        // Auto zoom and auto framing are switched off and the pan is reset before the rebuild.
        _previewZoomAuto = false;
        _previewFrameAuto = false;
        _previewPanOffset = Vec2D.Zero;
        EndPreviewInteraction();
        RebuildWorkspace();
    }

    /// <summary>
    /// Refreshes the live blend label. The last radius and percentage are cached so the label text
    /// is rewritten only when a value changes.
    /// </summary>
    private void UpdateOverlayLiveReadout()
    {
        if (_overlayLiveLabel is null || !GodotObject.IsInstanceValid(_overlayLiveLabel))
        {
            return;
        }
        BodyDef body = _candidate ?? _lastGoodCandidate;
        BodyPicture picture = body?.Appearance?.Picture;
        if (body is null || picture is null || _planet is null || _previewMode is PreviewMode.System)
        {
            // -2 marks that the hint is already showing, so repeated calls in system view or
            // without a picture rewrite nothing.
            if (_overlayLiveRadiusPx != -2)
            {
                _overlayLiveRadiusPx = -2;
                _overlayLiveLabel.Text = Loc.T("Switch to a flight preview (GROUND, WEATHER, ORBIT) to read the live blend; scroll to zoom.");
            }
            return;
        }
        // On-screen radius is body radius times camera zoom, e.g. 600,000 × 0.0005 = 300 px.
        int radiusPx = (int)Math.Round(body.Radius * _planet.Controller.CameraZoom);
        // The visibility fraction from PictureFadePolicy is scaled by PercentScale and rounded to
        // a whole number.
        int pct = (int)Math.Round(PictureFadePolicy.OverlayVisibility(picture, radiusPx) * PercentScale);
        if (radiusPx == _overlayLiveRadiusPx && pct == _overlayLiveVisiblePct)
        {
            return;
        }
        _overlayLiveRadiusPx = radiusPx;
        _overlayLiveVisiblePct = pct;
        _overlayLiveLabel.Text = Loc.F("Preview now: planet radius {0:#,0} px on screen · still picture {1}% visible. Scroll the preview to zoom.", radiusPx, pct);
    }

    /// <summary>
    /// The close-up reference string, or null when the node is missing, is not a string, or is
    /// blank.
    /// </summary>
    private string ClosePictureNode() => _model.EffectiveNode("appearance.picture.surfaceTexture") is JsonValue value
        && value.TryGetValue(out string reference)
        && !string.IsNullOrWhiteSpace(reference)
        ? reference
        : null;

    /// <summary>
    /// Same rule as ClosePictureNode, applied to the far picture's texture node.
    /// </summary>
    private string FarPictureNode() => _model.EffectiveNode("appearance.picture.texture") is JsonValue value
        && value.TryGetValue(out string reference)
        && !string.IsNullOrWhiteSpace(reference)
        ? reference
        : null;

    /// <summary>
    /// A missing reference passes. A size mismatch sets an error status naming the size required
    /// and returns false.
    /// </summary>
    private bool CanvasMatches(Image image, Texture2D reference, string what)
    {
        if (reference is null)
        {
            return true;
        }
        if (image.GetWidth() == reference.GetWidth() && image.GetHeight() == reference.GetHeight())
        {
            return true;
        }
        SetStatus(Loc.F("The {0} must match the other picture's canvas ({1}×{2} px) so the cross-fade lines up.", Loc.T(what), reference.GetWidth(), reference.GetHeight()), true);
        return false;
    }

    /// <summary>
    /// Checks run first: a ground picture must exist, the canvas must pass model validation, and
    /// the size must match the ground. Then the ground is moved if needed and the new image takes
    /// the picture slot.
    /// </summary>
    private bool ImportOverlay(byte[] bytes)
    {
        // The still cloud picture is an overlay over the GROUND picture, never
        // a replacement for it: without ground art there is nothing to
        // overlay, and it must match the ground canvas so the fade lines up.
        if (!HasPlanetPicture)
        {
            SetStatus(Loc.T("Import a ground picture before adding a still cloud picture."), true);
            return false;
        }
        using Image image = DecodePicture(bytes, out int encodedWidth, out int encodedHeight);
        // ValidatePictureCanvas returns null for an acceptable size, or a message to show.
        string rejection = _model.ValidatePictureCanvas(image.GetWidth(), image.GetHeight());
        if (rejection is not null)
        {
            SetStatus(rejection, true);
            return false;
        }
        // The ground texture here is the close-up slot when an overlay already exists, so a
        // replacement overlay is checked against the real ground.
        if (!CanvasMatches(image, GroundPictureTexture(), Loc.T("still cloud picture")))
        {
            return false;
        }

        // First overlay over a plain planet: the current ground moves to the
        // close-up slot so the new still image can take the picture slot.
        EnsureIdentity();
        // The ground moves only for the first overlay; replacing an existing overlay leaves the
        // close-up slot as it is.
        if (!HasOverlay)
        {
            if (_pictureBytes is not null)
            {
                _closeBytes = _pictureBytes;
                _closeTexture = _pictureTexture;
                // The model's close-up reference points at the body's close picture path, keyed by
                // the candidate id.
                _model.SetNode("appearance.picture.surfaceTexture", JsonValue.Create(ModLayout.BodyClosePicturePath(SpriteKey(CandidateId()))));
            }
            else
            {
                // Inherited catalog art moves to the close-up slot.
                string ground = FarPictureNode();
                if (ground is not null)
                {
                    MoveInheritedGroundToClose(ground);
                }
            }
            // Clears any earlier removal so HasOverlay sees the new close-up slot.
            _closeCleared = false;
        }

        // The image is re-encoded as PNG whatever format it was imported from, matching the PNG
        // decode in LoadPictureTexture.
        _pictureBytes = image.SavePngToBuffer();
        _pictureTexture = LoadPictureTexture(_pictureBytes);
        _pictureFromWorkspace = true;
        _pictureCleared = false;
        SetPictureBlock(null);
        MarkDirty(true);
        SetStatus(Loc.F("Imported {0} still cloud picture into the workspace.", ImportedSize(image, encodedWidth, encodedHeight)));
        return true;
    }

    /// <summary>
    /// Unlike RemoveOverlayCore, this also forgets the parked overlay, marks the draft dirty and
    /// reports the change.
    /// </summary>
    private void RemoveOverlay()
    {
        if (!HasOverlay)
        {
            return;
        }
        RemoveOverlayCore();
        _parkedOverlayBytes = null;
        _parkedOverlayRef = null;
        MarkDirty(true);
        SetStatus(Loc.T("Still cloud picture removed; the ground picture now shows at every distance. Save or apply to keep the change."));
    }

    ///<summary>Drops the still cloud image without touching the parked-overlay
    ///cache; the close-up ground becomes the picture again.</summary>
    private void RemoveOverlayCore()
    {
        if (!HasOverlay)
        {
            return;
        }
        EnsureIdentity();
        // Workspace close-up bytes move straight back into the picture slot.
        if (_closeBytes is not null)
        {
            _pictureBytes = _closeBytes;
            _pictureTexture = _closeTexture;
            _pictureFromWorkspace = true;
            SetPictureBlock(null);
        }
        else if (ClosePictureNode() is string closeRef)
        {
            // With only a model reference, MovedPictureReference gives a reference and possibly
            // bytes. Decodable bytes become workspace art under the candidate's picture reference;
            // otherwise the texture node takes the returned reference and the workspace slot is
            // emptied.
            string ground = MovedPictureReference(BodyArtFile.SurfacePicture, closeRef, BodyArtFile.Picture, out byte[] groundBytes);
            Texture2D texture = groundBytes is null ? null : LoadPictureTexture(groundBytes);
            if (texture is not null)
            {
                _pictureBytes = groundBytes;
                _pictureTexture = texture;
                _pictureFromWorkspace = true;
                _model.SetNode("appearance.picture.texture", JsonValue.Create(PictureRef(CandidateId())));
            }
            else
            {
                _model.SetNode("appearance.picture.texture", JsonValue.Create(ground));
                _pictureBytes = null;
                _pictureTexture = null;
                _pictureFromWorkspace = false;
            }
        }
        // Every path ends with the close-up slot empty, marked cleared and removed from the model,
        // so HasOverlay becomes false.
        _closeBytes = null;
        _closeTexture = null;
        _closeCleared = true;
        _model.SetNode("appearance.picture.surfaceTexture", null);
    }
}
