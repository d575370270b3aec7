using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Engine;
using GarleZa.Mods;

namespace GarleZa.UI;

/// <summary>Interface of the body workshop: live preview, the guide, forms, swatches, and import and
/// export. The root scene holds no formatting and no painting; it is a frame around this
/// controller.</summary>
internal sealed partial class BodyStudioSceneController
{
    /// <summary>The atmosphere gradient set aside while it is switched off.</summary>
    JsonObject _parkedGradient;

    /// <summary>Dev screenshot aid: scroll the form so the caves section sits at the top.</summary>
    public void DevScrollToCaves()
    {
        // The heading may have been freed by an earlier rebuild; a freed node cannot be walked or
        // measured.
        if (_cavesHeading == null || !GodotObject.IsInstanceValid(_cavesHeading)) return;
        // Walks upward to the nearest enclosing ScrollContainer. If there is none, nothing
        // scrolls.
        for (Node n = _cavesHeading.GetParent(); n != null; n = n.GetParent())
        {
            if (n is ScrollContainer sc)
            {
                // Offset of the heading below the container's top, less a small scaled margin.
                // With the heading at y 900, the container at y 100 and S(12) at 12, the scroll
                // grows by 788.
                sc.ScrollVertical += Mathf.RoundToInt(_cavesHeading.GlobalPosition.Y
                                                      - sc.GlobalPosition.Y - AppTheme.S(12));
                return;
            }
        }
    }

    /// <summary>The four labels of the CLOUDS FROM SPACE source row, in <see cref="CloudSourceChoice"/>
    /// order (and the same order the picker lists them in).</summary>
    static string[] CloudSourceLabels()
    {
        // The source row casts the picked index straight to CloudSourceChoice, so this order must
        // match the enum's order.
        return new[] { Loc.T("OFF"), Loc.T("GENERATED"), Loc.T("CLOUD MAP"), Loc.T("STILL PICTURE") };
    }

    /// <summary>True when switched-off settings are being held: cloud settings, a still picture, or the
    /// atmosphere gradient. Apply does not keep them, so it asks first.</summary>
    bool HasParkedClouds =>
        _parkedCloudCover != null || _parkedOverlayBytes != null || _parkedOverlayRef != null
        || _parkedGradient != null;

    /// <summary>True when the body has a cloud settings block. Switching it off parks the block rather
    /// than deleting it, so switching back on finds the ranges, seed, and above/below assignments
    /// still intact.</summary>
    bool HasCloudCover => _model.EffectiveNode("appearance.cloudCover") is JsonObject;

    /// <summary>The editor row the body's cloud settings are showing: the one source that is actually on,
    /// or the still picture when only that is on. Derived rather than stored, which is also how it is
    /// stored on disk.</summary>
    CloudSourceChoice CurrentCloudSource() =>
        BodyLookEditing.CurrentSource(_model.EffectiveNode("appearance.cloudCover"), HasOverlay);

    /// <summary>True when the body has no round globe to wrap clouds around: it has a material mask,
    /// so cloud shells drawn over its outline would just clip against it.</summary>
    bool BodyIsIrregular()
    {
        JsonNode mask = _model.EffectiveNode(MaterialMaskPath);
        // A mask in the edited model counts first. Otherwise the last built body (current or last
        // good) decides; with neither, the body is treated as round.
        if (mask is JsonObject) return true;
        BodyDef body = _candidate ?? _lastGoodCandidate;
        if (body == null) return false;
        return body.Terrain?.MaterialMask != null;
    }

    /// <summary>Restores what the workspace kept parked from an earlier session.</summary>
    void LoadParkedClouds(BodyStudioWorkspace workspace)
    {
        // Deep clones keep the editor's parked blocks from sharing nodes with the workspace's own
        // tree.
        _parkedCloudCover = (workspace.Studio?[ParkedCloudCoverKey] as JsonObject)?.DeepClone().AsObject();
        // An empty reference string counts as nothing parked.
        _parkedOverlayRef = workspace.Studio?[ParkedOverlayRefKey] is JsonValue jv
                            && jv.TryGetValue<string>(out string r) && r.Length > 0
            ? r : null;
        // Parked picture bytes come from the workspace's ParkedPicture, not from the Studio
        // object.
        _parkedOverlayBytes = workspace.ParkedPicture;
        _parkedGradient = (workspace.Studio?[ParkedGradientKey] as JsonObject)?.DeepClone().AsObject();
    }

    /// <summary>The workspace state to keep: parked cloud settings and the water color. Null when there
    /// is nothing to keep.</summary>
    JsonObject StudioState()
    {
        JsonObject water = WaterColorState();
        // Parked overlay bytes are left out on purpose: they travel through the workspace's
        // ParkedPicture, as LoadParkedClouds reads them. Water color alone is still enough to
        // return a state.
        if (_parkedCloudCover == null && _parkedOverlayRef == null && _parkedGradient == null
            && water == null) return null;
        var state = new JsonObject();
        if (water != null) state[WaterColorKey] = water;
        // A JsonNode can have only one parent, so adding the parked node itself would tie it to
        // this state. A second call would then throw; a clone keeps the fields reusable.
        if (_parkedGradient != null) state[ParkedGradientKey] = _parkedGradient.DeepClone();
        if (_parkedCloudCover != null) state[ParkedCloudCoverKey] = _parkedCloudCover.DeepClone();
        if (_parkedOverlayRef != null) state[ParkedOverlayRefKey] = _parkedOverlayRef;
        return state;
    }

    /// <summary>What is parked, spelled out for the save confirmation.</summary>
    string ParkedCloudsSummary(bool includeGradient = true)
    {
        var parts = new List<string>();
        // With nothing parked the result is an empty string, not an empty list joined.
        if (_parkedCloudCover == null && _parkedOverlayBytes == null && _parkedOverlayRef == null
            && _parkedGradient == null) return "";
        // Only a parked block whose source is "map" is named a cloud map; any other or missing
        // source reads as generated clouds.
        if (_parkedCloudCover != null)
            parts.Add(_parkedCloudCover["source"]?.ToString() == "map"
                ? Loc.T("the cloud map clouds") : Loc.T("the generated clouds"));
        if (_parkedOverlayBytes != null || _parkedOverlayRef != null)
            parts.Add(Loc.T("the still cloud picture"));
        // The clouds section passes false here, since the gradient is not one of its sources.
        if (includeGradient && _parkedGradient != null)
            parts.Add(Loc.T("the atmosphere gradient image"));
        return string.Join(Loc.T(" and "), parts);
    }

    /// <summary>The CLOUDS FROM SPACE section: what the clouds you see from orbit and on the map are made
    /// of. One source row covers every case: no clouds, the game's generated cloud field, a cloud map,
    /// and the still picture painted over the globe. Switching a cloud mode off only PARKS its settings
    /// (ParkCloudCover), so switching back on finds everything exactly as it was; the still picture
    /// already parks itself on the same rule (ParkOverlay/RestoreOverlay).</summary>
    VBoxContainer BuildCloudsFromSpace(VBoxContainer col)
    {
        col = BeginSection(col, Loc.T("CLOUDS FROM SPACE"));
        // The section is rebuilt from scratch, so a label reference from the previous build must
        // not be written to.
        _cloudLiveLabel = null;
        col.AddChild(UiKit.BodyLabel(Loc.T("The clouds you see on the whole planet from orbit and on the map. "
            + "Generated clouds and cloud maps drift slowly across the planet and fade into the low "
            + "clouds below as you zoom in. A still picture is painted art that does not move."),
            12, color: AppTheme.TextSecondary));
        bool irregular = BodyIsIrregular();
        CloudSourceChoice active = CurrentCloudSource();
        // On an irregular body the row has two entries: index 1 is the still picture, and any
        // other active source shows as OFF.
        if (irregular)
        {
            // An irregular (picture-outlined) body is NOT round, so cloud shells cannot wrap around
            // it: they would clip against the contour instead of covering a globe. It gets a still
            // picture, or nothing; never moving clouds.
            col.AddChild(UiKit.ChoiceRow(Loc.T("Source"), new[] { Loc.T("OFF"), Loc.T("STILL PICTURE") },
                selected: active == CloudSourceChoice.Still ? 1 : 0,
                onChange: idx => SetCloudSource(idx == 1
                    ? CloudSourceChoice.Still : CloudSourceChoice.Off)));
            col.AddChild(UiKit.BodyLabel(Loc.T("Moving clouds need a round planet to wrap around. This "
                + "body's shape comes from its picture outline, so only a still picture is offered."),
                12, color: AppTheme.TextSecondary));
        }
        else
            col.AddChild(UiKit.ChoiceRow(Loc.T("Source"), CloudSourceLabels(), (int)active,
                onChange: idx => SetCloudSource((CloudSourceChoice)idx)));
        // The gradient is left out here; it is only mentioned in the Apply confirmation.
        if (_parkedCloudCover != null || _parkedOverlayBytes != null || _parkedOverlayRef != null)
            // Switched off on purpose is a neutral fact, not a fault, so it gets the quiet color.
            col.AddChild(UiKit.BodyLabel(Loc.F("Switched off but kept in this draft: {0}. Pick that source "
                + "again to bring it back.", ParkedCloudsSummary(includeGradient: false)),
                12, color: AppTheme.TextSecondary));

        switch (active)
        {
            case CloudSourceChoice.Off:
                col.AddChild(UiKit.BodyLabel(Loc.T("No clouds from space. Low clouds below still show up close."),
                    12, color: AppTheme.TextSecondary));
                break;
            case CloudSourceChoice.Still:
                BuildStillCloudPicture(col);
                break;
            case CloudSourceChoice.Generated:
                BuildGeneratedClouds(col);
                BuildCloudMotion(col);
                break;
            case CloudSourceChoice.Map:
                BuildCloudMapControls(col);
                BuildCloudMotion(col);
                break;
        }

        // The still picture stays under a cloud layer when both are on; saying so beside that
        // layer's own section keeps "why are there clouds here with a cloud map off?" answerable.
        if (active is CloudSourceChoice.Generated or CloudSourceChoice.Map && HasOverlay)
        {
            col.AddChild(UiKit.BodyLabel(Loc.T("A still cloud picture is also set and shows under these clouds."),
                12, color: AppTheme.Warning));
            col.AddChild(UiKit.OutlinedButton(Loc.T("REMOVE STILL PICTURE"), RemoveOverlay,
                icon: LucideIcons.Trash, destructive: true));
        }
        return col;
    }

    /// <summary>The clouds-from-space source row. Switching a cloud mode OFF only parks its settings
    /// (ParkCloudCover), so switching back on finds the seed and placement still intact; the still
    /// picture already parks itself the same way (ParkOverlay/RestoreOverlay).</summary>
    void SetCloudSource(CloudSourceChoice target)
    {
        // The current source is derived from the model, so it is read before any parking changes
        // it.
        CloudSourceChoice wasActive = CurrentCloudSource();
        if (target == wasActive)
        {
            // Re-pick of the shown row is a no-op. Rebuild anyway so the widget snaps back onto
            // buttons the grid's appear-anim may still be fading in.
            RebuildForm();
            return;
        }
        switch (target)
        {
            case CloudSourceChoice.Off:
                EnsureIdentity();
                // Both are parked: a cloud block and a still picture can be on together.
                if (HasCloudCover) ParkCloudCover();
                if (HasOverlay) ParkOverlay();
                MarkDirty(rebuildForm: true);
                SetStatus(Loc.T("Clouds from space switched off. Their settings stay in this draft until you apply."));
                break;
            case CloudSourceChoice.Still:
                // Without a ground picture nothing is changed; the form is rebuilt only so the row
                // snaps back to the source still in effect.
                if (!HasPlanetPicture)
                {
                    // No ground image to dress: a still cloud picture has nothing to sit over.
                    RebuildForm();
                    SetStatus(Loc.T("A still cloud picture sits over the ground picture. "
                        + "Import a ground picture in LOOK first."), error: true);
                    break;
                }
                // Here the overlay already exists beneath a cloud mode. Parking the cloud block
                // alone makes the still picture the derived source.
                if (HasOverlay)
                {
                    // The still picture is already set under a cloud mode: park the clouds so it
                    // shows on its own.
                    EnsureIdentity();
                    ParkCloudCover();
                    MarkDirty(rebuildForm: true);
                    break;
                }
                if (_parkedOverlayBytes != null || _parkedOverlayRef != null)
                {
                    // A picture was set here and picked back: hand it back.
                    if (!RestoreOverlay()) break;
                    // Clouds are parked after the picture is back, so the picture becomes the only
                    // source on.
                    if (HasCloudCover) ParkCloudCover();
                    MarkDirty(rebuildForm: true);
                    SetStatus(Loc.T("Still cloud picture switched back on."));
                    break;
                }
                // Nothing set here yet: open the picker exactly like ADD PLANET PICTURE does.
                RebuildForm();
                OpenStillPictureDialog();
                break;
            case CloudSourceChoice.Generated:
                ActivateCloudCover("generated");
                FramePreviewWholePlanet();
                break;
            case CloudSourceChoice.Map:
                // Map mode needs either bytes in the workspace or a named map, on the live block
                // or the parked one. Otherwise ImportCloudMap activates the mode once a file is
                // picked.
                if (_cloudMap.Bytes == null && !CloudMapNamed())
                {
                    // Nothing to draw yet: step into the same picker the IMPORT button uses, and
                    // build the mode from the map it picks. Backing out changes nothing.
                    RebuildForm();
                    OpenCloudMapDialog();
                    break;
                }
                ActivateCloudCover("map");
                FramePreviewWholePlanet();
                break;
        }
    }

    /// <summary>True when the body's cloud block already names a map (shipped art it redraws, or one
    /// switched off with the block). Such a map needs no import to MAKE a map mode.</summary>
    bool CloudMapNamed()
    {
        // A parked block only needs to hold some value under mapFile; its content is not checked.
        if (ArtReference("appearance.cloudCover.mapFile") != null) return true;
        return _parkedCloudCover?["mapFile"] is JsonValue;
    }

    /// <summary>Puts a cloud source on: takes the cloud block the body already has on (edits land on it),
    /// or the parked block (its settings come back as they were), or a fresh set of defaults when this
    /// body has never had any. A still picture that is the active source parks itself first.</summary>
    void ActivateCloudCover(string source)
    {
        EnsureIdentity();
        // A still picture is parked only when it is the sole source. An overlay under a cloud mode
        // stays when switching between Generated and Map.
        if (CurrentCloudSource() == CloudSourceChoice.Still) ParkOverlay();
        // Precedence: the live block is edited in place, then a clone of the parked block, then
        // defaults. The default seed is drawn from 0 to 999,999, since the upper bound of Next is
        // exclusive.
        var cover = _model.EffectiveNode("appearance.cloudCover") as JsonObject
                    ?? _parkedCloudCover?.DeepClone().AsObject()
                    ?? BodyLookEditing.DefaultCloudCover(
                        _model.EffectiveNode("appearance.atmosphereVisuals.cloudLayers") as JsonArray,
                        System.Random.Shared.Next(0, 1_000_000));
        // Cleared so the block is not reported as parked, or held as a second copy, once it is
        // live.
        _parkedCloudCover = null;
        cover["source"] = source;
        // A cloud map already in the workspace names its own file.
        if (_cloudMap.Bytes != null && cover["mapFile"] == null)
            cover["mapFile"] = OwnArtPath(BodyArtFile.CloudMap);
        _model.SetNode("appearance.cloudCover", cover);
        MarkDirty(rebuildForm: true);
    }

    /// <summary>Switches the body's cloud cover off without deleting it: the whole block is set aside so
    /// switching back on (the source row) restores seed, bands, storms, colors, and which clouds go
    /// above and below.</summary>
    void ParkCloudCover()
    {
        var cover = _model.EffectiveNode("appearance.cloudCover") as JsonObject;
        if (cover == null) return;
        // Clearing the node below leaves the parked block as the only copy of the settings.
        _parkedCloudCover = cover; // already a detached copy
        _model.SetNode("appearance.cloudCover", null);
    }

    /// <summary>Switches the still picture off: the picture is set aside, not deleted. One imported here
    /// keeps its bytes; one the body already names keeps its reference.</summary>
    void ParkOverlay()
    {
        if (!HasOverlay) return;
        // Exactly one of bytes or reference is kept, so RestoreOverlay has one way back.
        if (_pictureBytes != null) { _parkedOverlayBytes = _pictureBytes; _parkedOverlayRef = null; }
        else { _parkedOverlayRef = FarPictureNode(); _parkedOverlayBytes = null; }
        // Runs after the picture has been captured above, since removal drops it from the model.
        RemoveOverlayCore();
    }

    /// <summary>Restores a still picture switched off by <see cref="ParkOverlay"/>. Parked bytes are
    /// imported again; a parked reference becomes the picture again, and the ground picture in hand
    /// moves to the close image.</summary>
    bool RestoreOverlay()
    {
        if (_parkedOverlayBytes is { } bytes)
        {
            // On a failed import the bytes stay parked for another attempt.
            if (!ImportOverlay(bytes)) return false;
            _parkedOverlayBytes = null;
            return true;
        }
        if (_parkedOverlayRef is not { } path) return false;
        EnsureIdentity();
        // A ground picture imported in this session becomes the close image, so the parked
        // reference can take the far picture slot.
        if (_pictureBytes != null)
        {
            _closeBytes = _pictureBytes;
            _closeTexture = _pictureTexture;
            _model.SetNode("appearance.picture.surfaceTexture",
                JsonValue.Create(ModLayout.BodyClosePicturePath(SpriteKey(CandidateId()))));
        }
        else if (FarPictureNode() is { } close) MoveInheritedGroundToClose(close);
        _model.SetNode("appearance.picture.texture", JsonValue.Create(path));
        _pictureBytes = null;
        _pictureTexture = null;
        _pictureFromWorkspace = false;
        _closeCleared = false;
        _parkedOverlayRef = null;
        return true;
    }

    /// <summary>
    /// Modal confirm shown before Apply when switched-off settings are held. Accepting clears them,
    /// then calls <paramref name="apply"/>. Cancelling leaves everything intact.
    ///
    /// Returns true when the confirmation dialog ran (caller must not apply yet), false when there
    /// was nothing to drop and the caller may apply directly.
    /// </summary>
    bool ConfirmApplyDroppingParkedClouds(Action apply)
    {
        // False means there is nothing to confirm, and the caller applies on its own.
        if (!HasParkedClouds) return false;
        UiModal.Confirm(_uiLayer ?? (Node)_host,
            Loc.T("APPLY"),
            Loc.F("Switched-off settings are not kept when you apply: {0}. Apply anyway, or cancel and switch them back on to keep them.",
                ParkedCloudsSummary()),
            confirmText: Loc.T("APPLY"),
            onConfirm: () =>
            {
                // Parked state is cleared before apply runs, so nothing read during apply still
                // holds it.
                _parkedGradient = null;
                _parkedCloudCover = null;
                _parkedOverlayBytes = null;
                _parkedOverlayRef = null;
                apply();
            },
            destructive: false);
        return true;
    }

    void BuildGeneratedClouds(VBoxContainer col)
    {
        AddSection(col, Loc.T("GENERATED CLOUDS"));
        col.AddChild(UiKit.BodyLabel(Loc.T("The game paints a cloud field from these settings. Change the seed "
            + "for a different pattern with the same character."), 12, color: AppTheme.TextSecondary));
        AddField(col, "appearance.cloudCover.style", Loc.T("Style"), BodyFieldKind.Text);
        AddField(col, "appearance.cloudCover.seed", Loc.T("Seed"), BodyFieldKind.Number);
        col.AddChild(UiKit.OutlinedButton(Loc.T("NEW PATTERN"), () =>
        {
            // New seeds come from 0 to 999,999, the same range as the default cover's seed.
            _model.SetNode("appearance.cloudCover.seed",
                JsonValue.Create(System.Random.Shared.Next(0, 1_000_000)));
            MarkDirty(rebuildForm: true);
        }, icon: LucideIcons.Dices));
        AddLookSlider(col, "appearance.cloudCover.coverage", Loc.T("Coverage"),
            fallback: 0.5, min: 0.0, max: 1.0, format: Percent, step: 0.01, inputScale: 100.0);
        AddField(col, "appearance.cloudCover.topColor", Loc.T("Top color"), BodyFieldKind.HexColor);
        AddField(col, "appearance.cloudCover.baseColor", Loc.T("Shadow color"), BodyFieldKind.HexColor);
        AddLookSlider(col, "appearance.cloudCover.bandStrength", Loc.T("Bands"),
            fallback: 0.0, min: 0.0, max: 1.0, format: Percent, step: 0.01, inputScale: 100.0);
        AddField(col, "appearance.cloudCover.stormCount", Loc.T("Storms (0 to 64)"), BodyFieldKind.Number);
        AddLookSlider(col, "appearance.cloudCover.polarCaps", Loc.T("Polar caps"),
            fallback: 0.0, min: 0.0, max: 1.0, format: Percent, step: 0.01, inputScale: 100.0);
        col.AddChild(UiKit.BodyLabel(Loc.T("Bands line the clouds up in belts like a gas giant. Storms add big "
            + "round cells. Polar caps add extra cover toward the poles."),
            12, color: AppTheme.TextSecondary));
    }

    void BuildCloudMapControls(VBoxContainer col)
    {
        AddSection(col, Loc.T("CLOUD MAP"));
        col.AddChild(UiKit.BodyLabel(Loc.T("A picture of the clouds around the whole planet: white is thick cloud, "
            + "black is clear sky. Any shape works. A map twice as wide as it is tall (2:1) covers the globe "
            + "evenly; a square one is fine too. It wraps around the planet, so its left and right edges must "
            + "join up. Poles are the top and bottom rows."), 12, color: AppTheme.TextSecondary));
        // Math.Max guards a zero height. A 2048 by 1024 map reads "2:1", and a 1000 by 600 map
        // reads "1.67:1".
        string size = _cloudMap.Canvas is { } c
            ? Loc.F("Cloud map: {0} ({1:0.##}:1)", c, (double)c.Width / Math.Max(1, c.Height))
            : ArtReference("appearance.cloudCover.mapFile") != null
                ? Loc.T("Inherited cloud map from the catalog.")
                : Loc.T("No cloud map yet.");
        col.AddChild(UiKit.BodyLabel(size, 12, color: AppTheme.TextPrimary));
        // The preview is shown only for bytes in the workspace; an inherited catalog map has no
        // bytes here to draw.
        if (_cloudMap.Bytes is { } mb && LoadPictureTexture(mb) is { } mt)
        {
            col.AddChild(new TextureRect
            {
                Name = "CloudMapPreview",
                Texture = mt,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                CustomMinimumSize = new Vector2(0, AppTheme.S(120)),
                SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            });
        }
        if (_cloudSeam is { } seam)
            col.AddChild(UiKit.BodyLabel(seam.Visible
                    ? Loc.T("The left and right edges do not match, so a line will show where the map wraps around. MAKE SEAMLESS blends a narrow band on both edges so they meet.")
                    : Loc.T("The left and right edges join up cleanly."),
                12, color: seam.Visible ? AppTheme.Warning : AppTheme.TextSecondary));
        col.AddChild(UiKit.OutlinedButton(Loc.T("IMPORT / REPLACE CLOUD MAP"),
            OpenCloudMapDialog, icon: LucideIcons.FolderOpen));
        var seamless = UiKit.OutlinedButton(Loc.T("MAKE SEAMLESS"), MakeCloudMapSeamless,
            icon: LucideIcons.Blend);
        // Seam blending needs the pixels, so it is offered only for a map imported into the
        // workspace.
        if (_cloudMap.Bytes != null) col.AddChild(seamless);
        var removeMap = UiKit.OutlinedButton(Loc.T("REMOVE CLOUD MAP"), RemoveCloudMap,
            icon: LucideIcons.Trash, destructive: true);
        // An inherited map can be removed even though it has no bytes here.
        if (_cloudMap.Bytes != null || ArtReference("appearance.cloudCover.mapFile") != null)
            col.AddChild(removeMap);
        AddLookSlider(col, "appearance.cloudCover.coverage", Loc.T("Coverage"),
            fallback: 0.5, min: 0.0, max: 1.0, format: Percent, step: 0.01, inputScale: 100.0);
        AddField(col, "appearance.cloudCover.topColor", Loc.T("Top color"), BodyFieldKind.HexColor);
        AddField(col, "appearance.cloudCover.baseColor", Loc.T("Shadow color"), BodyFieldKind.HexColor);
    }

    void OpenCloudMapDialog()
    {
        NativeFilePicker.OpenImage(_uiLayer ?? (Node)_host, Loc.T("Import cloud map"),
            (name, bytes) => ImportCloudMap(bytes),
            message => SetStatus(Loc.F("Import failed: {0}", message), error: true));
    }

    /// <summary>Reads a cloud map picture, stores it as PNG in the workspace, checks its wrap seam, and
    /// points the clouds at it.</summary>
    void ImportCloudMap(byte[] bytes)
    {
        // Checked again here because the IMPORT button reaches this without going through the
        // source row.
        if (BodyIsIrregular())
        {
            // A cloud map wraps around a round planet; an irregular body only takes a still picture.
            SetStatus(Loc.T("Moving clouds need a round planet. Use a still cloud picture for this body."),
                error: true);
            return;
        }
        byte[] png;
        string size;
        try
        {
            using Godot.Image img = DecodePicture(bytes, out int pictureWidth, out int pictureHeight);
            // Stored as RGBA8 PNG, so later seam checks and blending always decode to four bytes
            // per pixel.
            img.Convert(Godot.Image.Format.Rgba8);
            png = img.SavePngToBuffer();
            // The size that was kept, not just what the file said.
            size = ImportedSize(img, pictureWidth, pictureHeight);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException)
        {
            SetStatus(Loc.F("Could not import the cloud map: {0}", ex.Message), error: true);
            return;
        }

        // The bytes must be set before ActivateCloudCover so a new block gets a mapFile. The next
        // line then replaces any name the block already had with the workspace's own art path.
        _cloudMap.Bytes = png;
        _cloudSeam = SeamOf(png);
        ActivateCloudCover("map");
        // A cloud map exists only as a cloud map, so naming it is part of importing one.
        _model.SetNode("appearance.cloudCover.mapFile",
            JsonValue.Create(OwnArtPath(BodyArtFile.CloudMap)));
        MarkDirty(rebuildForm: true);
        FramePreviewWholePlanet();
        SetStatus(_cloudSeam is { Visible: true }
            ? Loc.F("Imported a {0} cloud map. Its left and right edges do not match: try MAKE SEAMLESS.", size)
            : Loc.F("Imported a {0} cloud map into the workspace.", size));
    }

    /// <summary>Fixes a map whose left and right edges do not match, without asking the owner to go and
    /// repaint: blends a narrow band across the left/right boundary so the map wraps without a
    /// line.</summary>
    void MakeCloudMapSeamless()
    {
        byte[] bytes = _cloudMap.Bytes;
        if (bytes == null) return;
        Godot.Image img = new();
        // Bytes that do not load as PNG leave the map and its seam report unchanged.
        if (img.LoadPngFromBuffer(bytes) != Error.Ok) return;
        // The conversion makes GetData exactly w*h*4 bytes, matching the Rgba8 format
        // CreateFromData is given below.
        img.Convert(Godot.Image.Format.Rgba8);
        int w = img.GetWidth(), h = img.GetHeight();
        byte[] data = CloudMapSeam.MakeSeamless(img.GetData(), w, h);
        using Godot.Image blended = Godot.Image.CreateFromData(w, h, false, Godot.Image.Format.Rgba8, data);
        _cloudMap.Bytes = blended.SavePngToBuffer();
        // The seam is re-checked from the blended pixels directly, without decoding the saved PNG.
        _cloudSeam = CloudMapSeam.Check(data, w, h);
        MarkDirty(rebuildForm: true);
        SetStatus(Loc.T("Blended the cloud map's edges so it wraps without a line. "
            + "Save or apply to keep it."));
    }

    /// <summary>Removes the cloud map: the picture goes and the clouds fall back to generated ones. A
    /// parked cloud block forgets the map too.</summary>
    void RemoveCloudMap()
    {
        EnsureIdentity();
        _cloudMap.Bytes = null;
        _cloudSeam = null;
        // The parked block must forget the map too, or CloudMapNamed would still report a map when
        // Map is picked again.
        if (_parkedCloudCover != null) _parkedCloudCover.Remove("mapFile");
        if (_model.EffectiveNode("appearance.cloudCover") is JsonObject cc)
        {
            cc.Remove("mapFile");
            // The live block switches to generated, so the derived source follows the removal.
            cc["source"] = "generated";
            _model.SetNode("appearance.cloudCover", cc);
        }
        MarkDirty(rebuildForm: true);
        SetStatus(Loc.T("Cloud map removed; the clouds are generated instead. Save or apply to keep the change."));
    }

    static CloudMapSeamReport? SeamOf(byte[] png)
    {
        // A null report means no seam line is shown under the map.
        if (png == null) return null;
        Godot.Image img = new();
        if (img.LoadPngFromBuffer(png) != Error.Ok) return null;
        img.Convert(Godot.Image.Format.Rgba8);
        return CloudMapSeam.Check(img.GetData(), img.GetWidth(), img.GetHeight());
    }

}
