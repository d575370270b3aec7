/*
 * Opens the Body Studio for one mod, then drives its preview every frame and exposes dev hooks for
 * scripted checks. Ready takes the handoff request, finds the mod among the installed ones, shows
 * a loading curtain and starts LoadContent. LoadContent reads mods and the workspace on a worker.
 * On the main thread, BeginContent builds the editor model and decides which pictures still need
 * reading, and a second worker loads them. FinishContent then binds the UI and sets _contentReady,
 * which Process and RefreshResponsiveLayout wait for. After each await, StillOpen is checked so a
 * scene left during loading is not touched.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using Godot;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    public void Ready()
    {
        AppTheme.SetMenuContext(true);
        AppTheme.ApplyTo(_host);
        // ProcessMode Always keeps Process running while the scene tree is paused.
        _host.ProcessMode = Node.ProcessModeEnum.Always;
        _host.AddToGroup("responsive_ui");
        // Keeps the preview frame's minimum height in step with the host whenever it is resized.
        _host.Resized += ApplyPreviewFrameMinHeight;
        MusicAudio.Instance?.StartMenuMusic();
        // A null handoff, or a mod id not in the installed list, throws here instead of opening an
        // editor with nothing to edit.
        _request = BodyStudioHandoff.Consume()
            ?? throw new InvalidOperationException("Body Studio opened without a handoff");
        // Clamps a bad tab index into range: with four tab names, 9 becomes 3 and -2 becomes 0.
        _tab = Math.Clamp(_request.InitialTab, 0, TabNames.Length - 1);
        _installed = _store.List();
        _mod = _installed.FirstOrDefault(m => m.Manifest.Id == _request.ModId)
            ?? throw new InvalidOperationException("Body Studio mod no longer exists");
        // The curtain stays up until LoadContent's finally block releases it, whether loading
        // succeeds, fails or stops early.
        _loadingCurtain = LoadingCurtain.Hold(_host);
        // LoadContent is async void, so Ready returns before content exists; ContentReady reports
        // when it does.
        LoadContent(EnabledIds());
    }

    public bool ContentReady => _contentReady;

    /// <summary>
    /// After an await the scene may have been left, so both the host's validity and its membership
    /// in the tree are checked.
    /// </summary>
    bool StillOpen() => GodotObject.IsInstanceValid(_host) && _host.IsInsideTree();

    /// <summary>
    /// Resolves the mods and reads the workspace on a worker, then loads the opening pictures on
    /// another worker before the UI and preview are built.
    /// </summary>
    async void LoadContent(List<string> enabledIds)
    {
        // Request values are copied into locals before the first await, so the worker lambda reads
        // fixed values rather than fields.
        var installed = _installed;
        var modId = _request!.ModId;
        var targetId = _request.TargetBodyId;
        string workspaceTarget = WorkspaceTarget(targetId);
        try
        {
            // All three reads run in one thread-pool task; an exception from any of them surfaces
            // at the await and goes to the catch.
            var (prepared, textAssets, workspace) = await Task.Run(() =>
                (ModManager.PrepareAll(installed, enabledIds), _store.ReadAllTextAssets(modId),
                    _store.ReadBodyWorkspace(modId, workspaceTarget)));
            if (!StillOpen())
                return;
            // Publishing happens only after the open check, so prepared mods are not published for
            // a studio that closed during the read.
            ModManager.Publish(prepared);
            _textAssets = textAssets;
            var opening = BeginContent(workspace, targetId);
            var store = _store;
            // Only the picture reads run off the main thread here; BeginContent already chose the
            // bytes or keys to load.
            await Task.Run(() => opening.Load(store));
            if (!StillOpen()) return;
            FinishContent(workspace, opening);
        }
        catch (Exception e)
        {
            // On any failure the error is logged, and if the host is still live the user is sent
            // back to the mods scene.
            GD.PushError($"Body Studio could not open: {e}");
            if (StillOpen()) _host.GetTree().ChangeSceneToFile("res://scenes/mods.tscn");
        }
        finally
        {
            // The validity check covers a curtain freed along with the scene; clearing the field
            // makes a second release impossible.
            if (_loadingCurtain != null && GodotObject.IsInstanceValid(_loadingCurtain))
                LoadingCurtain.Release(_loadingCurtain);
            _loadingCurtain = null;
        }
    }

    /// <summary>
    /// Runs on the main thread between the two workers. It sets up the request, draft, model and
    /// preview state, and returns the pictures still to load.
    /// </summary>
    OpeningPictures BeginContent(BodyStudioWorkspace workspace, string? targetId)
    {
        var opening = new OpeningPictures { ModId = _request!.ModId };
        _systemId = _request.SystemId;
        // A body that already has a patch is opened by its localized ID. Keep operating on that exact
        // localized body instead of silently creating a second patch from the registry's original ID.
        if (_request.ExistingPatch == null && targetId != null)
        {
            // The request is rewritten only when exactly one scope body has the target id; with
            // zero or several matches it is left unchanged.
            var localizedId = ScopeBodies(_mod!.Manifest).OfType<JsonObject>()
                .Where(body => BodyStudioEditTarget.Id(body) == targetId).ToArray();
            if (localizedId.Length == 1)
                _request = new BodyStudioHandoff.Request
                {
                    ModId = _request.ModId,
                    ExistingPatch = localizedId[0].DeepClone().AsObject(),
                    OverrideBodyId = _request.OverrideBodyId,
                    InitialTab = _request.InitialTab,
                    SystemId = _request.SystemId,
                    NewParentId = _request.NewParentId
                };
        }
        // An unsaved workspace patch wins over the request's existing patch, and only that case
        // sets _draftPending.
        var draft = workspace.Patch ?? _request.ExistingPatch?.DeepClone().AsObject();
        _draftPending = workspace.Patch != null;
        _targetBodyId = targetId;
        JsonObject? effective = null;
        // The registry body is resolved only for a non-blank target; a new body leaves effective
        // null.
        if (!string.IsNullOrWhiteSpace(targetId))
        {
            _composition = ResolveScopeBody(targetId);
            effective = _composition.Effective;
        }
        _model = new BodyPatchEditorModel(effective, draft) { ConicMu = ConicMu };
        opening.LabChanged = ApplyPlanetLabResult();
        if (PlanetLabHandoff.ConsumePreviewWarp() is { } returnedWarp)
        {
            // A warp returned from the planet lab is clamped into PreviewWarpLevels before it is
            // used as an index.
            _previewWarpIndex = Math.Clamp(returnedWarp, 0, PreviewWarpLevels.Length - 1);
            _previewWarp = PreviewWarpLevels[_previewWarpIndex];
        }
        // With neither a draft nor a registry body, a new body is seeded as a star, black hole or
        // plain body, as the request asks.
        if (draft == null && effective == null) SeedNewBody(_request.NewStar, _request.NewBlackHole);
        if (_request.OverrideBodyId is { Length: > 0 } overrideId) _model.SetId(overrideId);
        ConfigurePreviewForTab();
        // A draft that explicitly removes the picture stops both the main and the close-up picture
        // from being read below.
        _pictureCleared = BodyPatchEditorModel.ExplicitlyRemovesPicture(draft);
        _appliedLook = workspace.Look;
        _appliedLookArt = workspace.LookArt;
        _pictureBytes = workspace.Picture;
        _pictureFromWorkspace = _pictureBytes != null;
        // Skip the disk read when the picture references engine art.
        if (_pictureBytes == null && !_pictureCleared
            && !string.IsNullOrWhiteSpace(targetId) && _model.EffectiveNode("appearance.picture") is JsonObject
            && !PictureReferencesEngineArt())
            opening.PictureKey = SpriteKey(targetId);
        opening.Picture = _pictureBytes;
        _closeBytes = workspace.ClosePicture;
        // The close-up picture follows the same rule, keyed on whether a close picture node
        // exists.
        if (_closeBytes == null && !_pictureCleared
            && !string.IsNullOrWhiteSpace(targetId) && ClosePictureNode() != null)
            opening.CloseKey = SpriteKey(targetId);
        opening.Close = _closeBytes;
        BeginArtSlots(workspace, targetId, opening);
        LoadParkedClouds(workspace);
        LoadWaterColor(workspace);
        return opening;
    }

    /// <summary>
    /// Textures and art slots are filled before BindSceneNodes and RebuildWorkspace, so the first
    /// UI build and evaluation see the loaded pictures.
    /// </summary>
    void FinishContent(BodyStudioWorkspace workspace, OpeningPictures opening)
    {
        _pictureBytes = opening.Picture;
        _pictureTexture = TextureFromImage(opening.PictureImage);
        _closeBytes = opening.Close;
        _closeTexture = TextureFromImage(opening.CloseImage);
        FinishArtSlots(opening);
        BindSceneNodes();
        WireStaticActions();
        ApplyStaticLayout();
        RebuildWorkspace();
        EvaluateNow();
        // The art stem is taken from the candidate id only after EvaluateNow has run.
        _artStem = SpriteKey(CandidateId());
        // A result applied from the planet lab counts as an unsaved change.
        if (opening.LabChanged) MarkDirty(true);
        if (PlanetLabHandoff.ConsumePicture() is var (imported, rotation))
            ImportPicture(imported, rotation);
        // The workspace notice stays up while writes are blocked; otherwise it uses the normal
        // status handling.
        if (workspace.Notice != null) SetStatus(workspace.Notice, workspace.WriteBlocked, persistent: workspace.WriteBlocked);
        // Set last, so Process and layout refreshes start only once everything above is bound.
        _contentReady = true;
    }

    public void Process(double delta)
    {
        if (!_contentReady)
            return;
        // Preview time advances at the warp rate: a 0.016 s frame at warp 100 adds 1.6 s.
        _previewTime += delta * _previewWarp;
        if (_planet != null) _planet.Controller.SimulationTime = _previewTime;
        ProcessPlumes();
        UpdateOverlayLiveReadout();
        UpdateCloudCoverLiveReadout();
        if (_previewMap?.Controller.World is { } w) w.SimTime += delta * _previewWarp;
        UpdatePreviewWorldFrame();
        PollPreviewBuild();
        if (_devPanPerFrame != Vector2.Zero && PreviewWorldInteractive) PanPreviewBy(_devPanPerFrame);
        PollPreviewMousePan();
        // A hold of 0 means none and ulong.MaxValue means held until changed; any other value
        // expires once the tick count reaches it, then the status is reapplied.
        if (_statusHoldUntilMsec is not (0 or ulong.MaxValue) && Time.GetTicksMsec() >= _statusHoldUntilMsec)
        {
            _statusHoldUntilMsec = 0;
            ApplyStatus();
        }
        // Debounced evaluation: a positive delay counts down and EvaluateNow runs once, on the
        // frame it reaches zero or below.
        if (_evaluationDelay <= 0) return;
        _evaluationDelay -= delta;
        if (_evaluationDelay <= 0) EvaluateNow();
    }

    /// <summary>
    /// The theme is always reapplied, but layout is rebuilt only after loading. An open section
    /// picker is freed and reopened so it fits the new size.
    /// </summary>
    public void RefreshResponsiveLayout()
    {
        AppTheme.ApplyTo(_host);
        if (!_contentReady)
            return;
        ApplyStaticLayout();
        RebuildWorkspace();
        if (_sectionPicker != null && GodotObject.IsInstanceValid(_sectionPicker))
        {
            _sectionPicker.Hide();
            _sectionPicker.QueueFree();
            _sectionPicker = null;
            ShowSectionPicker();
        }
    }

    // ── Dev entry points ───────────────────────
    public void DevOpenFirstColorPicker() => DevOpenColorPicker(0);

    /// <summary>
    /// Counts only LineEdits tagged with the colour_swatch_picker meta. Because of the &amp;&amp;,
    /// index++ runs only for tagged fields, so pickerIndex 1 opens the second tagged field; returns
    /// false if none match.
    /// </summary>
    bool DevOpenColorPicker(int pickerIndex)
    {
        if (_uiLayer == null)
            return false;
        var index = 0;
        foreach (Node node in _uiLayer.FindChildren("*", nameof(LineEdit), true, false))
            if (node is LineEdit { } field && field.HasMeta("colour_swatch_picker") && index++ == pickerIndex)
                return ColourSwatchField.Open(field);
        return false;
    }

    public void DevPickFirstColorPreset(string preset) => DevPickColorPreset(0, preset);

    /// <summary>
    /// Opens the picker, then presses the first Button anywhere in the UI layer whose tooltip
    /// equals the preset; with no match nothing is pressed.
    /// </summary>
    public void DevPickColorPreset(int pickerIndex, string preset)
    {
        if (_uiLayer == null)
            return;
        DevOpenColorPicker(pickerIndex);
        foreach (Node node in _uiLayer.FindChildren("*", nameof(Button), true, false))
            if (node is Button { } button && button.TooltipText == preset)
            {
                button.EmitSignal(BaseButton.SignalName.Pressed);
                return;
            }
    }

    /// <summary>
    /// Simulates a one-finger gesture at the preview centre: zoom by 0.08, touch, drag by (80,
    /// -35), then release at the drag end.
    /// </summary>
    public void DevExplorePreview()
    {
        if (!PreviewWorldInteractive || _previewContainer == null)
            return;
        var point = _previewContainer.Size * 0.5f;
        ZoomPreviewAt(point, 0.08);
        HandlePreviewTouch(new InputEventScreenTouch { Index = 0, Position = point, Pressed = true });
        HandlePreviewTouchDrag(new InputEventScreenDrag
        {
            Index = 0,
            Position = point + new Vector2(80, -35)
        });
        HandlePreviewTouch(new InputEventScreenTouch { Index = 0, Position = point + new Vector2(80, -35), Pressed = false });
    }

    /// <summary>
    /// A NaN angle keeps the current surface angle; rotation is re-derived from the new origin and
    /// any pan is cleared.
    /// </summary>
    public void DevZoomPreviewGround(double zoom, double altitudeMetres, double angle = double.NaN)
    {
        if (_planet?.Controller.Body is not { } body)
            return;
        _previewDefaultOrigin = SurfaceFocusOrigin(body, altitudeMetres,
            double.IsNaN(angle) ? _previewSurfaceAngle : angle);
        _previewRotation = BodyStudioPreviewCamera.RadialRotation(_previewDefaultOrigin);
        _previewPanOffset = Vec2D.Zero;
        ApplyPreviewCamera(new BodyStudioPreviewCamera(_previewDefaultOrigin, zoom, 0));
    }

    public void DevWheelZoomPreview(int steps, Vector2 displayPoint)
    {
        // Each step zooms by a factor of 1.25 at the same display point, so three steps apply it
        // three times.
        for (var i = 0; i < steps; i++)
            ZoomPreviewAt(displayPoint, steps > 0 ? 1.25 : 0.8);
    }

    /// <summary>
    /// A nonzero delta is applied by Process every frame while the preview is interactive, until it
    /// is set back to zero.
    /// </summary>
    public void DevPanPreviewEveryFrame(Vector2 displayDeltaPerFrame) => _devPanPerFrame = displayDeltaPerFrame;

    public void DevZoomPreviewInterior()
    {
        if (_planet?.Controller.Body is not { } body)
            return;
        // Places the camera inside the body, 0.2 radii left of centre at the ground-line fraction,
        // at zoom 0.0012.
        ApplyPreviewCamera(new BodyStudioPreviewCamera(new Vec2D(-body.Radius * 0.2, body.Radius * PreviewGroundLineFraction),
            0.0012, 0));
    }

    /// <summary>Frames the whole disc, for visual checks of the full surface.</summary>
    public void DevFramePreviewDisc()
    {
        if (_planet?.Controller.Body is not { } body)
            return;
        ApplyPreviewCamera(DiscFramingCamera(body));
    }

    /// <summary>One-line JSON of the live preview's limb-shader state.</summary>
    public string DevLimbState()
    {
        // Every read tolerates a missing preview, so this works before the planet exists; the main
        // strength reports 0 in that case.
        var body = _planet?.Controller.Body;
        var material = _planet?.Material as ShaderMaterial;
        var terrain = _planet?.FindChild("TerrainMaterial", true, false) is CanvasItem { Material: ShaderMaterial t } ? t : null;
        var water = _planet?.FindChild("WaterMaterial", true, false) is CanvasItem { Material: ShaderMaterial w } ? w : null;
        var halo = _planet?.GetChildren(false).OfType<AtmosphereHaloVisual>().FirstOrDefault();
        return new JsonObject
        {
            ["bodyId"] = body?.Id,
            ["radius"] = body?.Radius,
            ["surfaceGravity"] = body?.SurfaceGravity,
            ["viewportHalfDiagonalPx"] = _planet?.GetViewportRect().Size.Length() * 0.5,
            ["zoom"] = _planet?.Controller.CameraZoom,
            ["valid"] = _candidate != null,
            ["settings"] = _candidate?.Appearance == null ? null
                : BodyDefCodec.ToJson(_candidate)["appearance"]?["limbShading"]?.DeepClone(),
            ["strength"] = material?.GetShaderParameter("limb_strength").AsDouble() ?? 0,
            ["terrainStrength"] = terrain?.GetShaderParameter("limb_strength").AsDouble(),
            ["waterStrength"] = water?.GetShaderParameter("limb_strength").AsDouble(),
            ["haloVisible"] = halo?.Visible ?? false,
            ["skyFill"] = _planet?.Controller.SkyFill,
            ["paintCount"] = _planet?.Controller.PaintCount,
            ["status"] = _statusText
        }.ToJsonString();
    }

    public void DevSetPreviewTime(double seconds)
    {
        _previewTime = Math.Max(0, seconds);
        if (_planet != null) _planet.Controller.SimulationTime = _previewTime;
    }

    /// <summary>One-line JSON of the preview's water-map state.</summary>
    public string DevWaterMapState()
    {
        // Gathers water, picture, preview and timing state in one object; fields with no preview
        // come out null.
        var result = new JsonObject
        {
            ["bodyId"] = CandidateId(),
            ["valid"] = _candidate != null,
            ["busy"] = _waterImportBusy,
            ["dirty"] = _dirty,
            ["validation"] = new JsonArray(_validation.Select(message => (JsonNode?)JsonValue.Create(message)).ToArray()),
            ["waterMapWidth"] = ReadWaterMap(null)?["width"]?.DeepClone(),
            ["pictureFromWorkspace"] = _pictureFromWorkspace,
            ["pictureBytes"] = _pictureBytes?.Length ?? 0,
            ["pictureTexture"] = _pictureTexture is { } pictureTex ? $"{pictureTex.GetWidth()}x{pictureTex.GetHeight()}" : null,
            ["pictureCutout"] = _model!.EffectiveNode("appearance.picture.cutout"),
            ["previewPictureOverride"] = _planet?.Controller.PictureTextureOverride != null,
            ["radius"] = _candidate?.Radius,
            ["waterMapProjectionRadius"] = _planet?.Controller.Body?.Water?.Map?.Radius,
            ["waterSettings"] = _candidate?.Water is not null
                ? BodyDefCodec.ToJson(_candidate)["water"]?.AsObject()
                    .Where(pair => pair.Key != "map")
                    .Aggregate(new JsonObject(), (result, pair) =>
                    {
                        // Copies each water setting except the map, cloned so the snapshot shares
                        // no nodes with the codec output.
                        result[pair.Key] = pair.Value?.DeepClone();
                        return result;
                    })
                : null,
            ["coastVisibility"] = DevWaterUniform("TerrainMaterial", "coast_visibility"),
            ["waterMapDerived"] = _waterMapDerived,
            ["fps"] = Godot.Engine.GetFramesPerSecond(),
            ["paintCount"] = _planet?.Controller.PaintCount,
            ["lastPaintMs"] = _planet?.Controller.LastPaintMs,
            ["maxPaintMs"] = _planet?.Controller.MaxPaintMs,
            ["cameraRotation"] = _camera?.Rotation,
            ["frameIndex"] = Godot.Engine.GetProcessFrames(),
            ["processMs"] = Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000.0,
            ["previewTime"] = _previewTime,
            ["previewZoom"] = _previewZoom,
            ["previewOrigin"] = $"{_previewDefaultOrigin + _previewPanOffset}",
            ["waterMapDeriveFailure"] = _waterMapDeriveFailure,
            ["status"] = _statusText
        };
        return result.ToJsonString();
    }

    /// <summary>A shader uniform of the named preview layer, or null when that layer has no shader.</summary>
    double? DevWaterUniform(string layer, string parameter)
    {
        // Finds the layer by name anywhere under the planet; a missing layer or a non-shader
        // material gives null.
        var material = _planet?.FindChild(layer, true, false) is CanvasItem
            { Material: ShaderMaterial { } shader } ? shader : null;
        return material?.GetShaderParameter(parameter).AsDouble();
    }

    public void DevImportWaterMap(string path, bool distanceMap) =>
        ImportWaterMap(NativeFilePicker.ReadAllBytes(path, int.MaxValue), distanceMap);

    public void DevImportPicture(string path) =>
        ImportPicture(NativeFilePicker.ReadAllBytes(path, 64 * 1024 * 1024), null);

    public void DevImportLabPicture(string path, double rotationRad) =>
        ImportPicture(NativeFilePicker.ReadAllBytes(path, 64 * 1024 * 1024), rotationRad);

    public void DevBakeTerrainFromPicture()
    {
        if (_pictureBytes != null) BakeTerrainFromPicture(_pictureBytes, false);
    }

    public void DevJumpPreviewToBodyRadiusPx(double radiusPx) => JumpPreviewToBodyRadiusPx(radiusPx);

    public string DevDisplayValue(string path) => _model!.DisplayValue(path);

    public string DevWaterMapFingerprint() =>
        _planet?.Controller.Body?.Water?.Map?.Field is { } field
            ? field.Encoding + ":" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(field.Samples))
            : "";

    public void DevPreviewWaterMap() => PreviewWaterMap();

    public void DevShowWaterMapControls()
    {
        if (_waterMapSection == null)
            return;
        // Every ScrollContainer ancestor is asked to bring the water map section into view, not
        // only the nearest.
        for (Node? parent = _waterMapSection.GetParent(); parent != null; parent = parent.GetParent())
            if (parent is ScrollContainer scroll)
                scroll.EnsureControlVisible(_waterMapSection);
    }

    public void DevShowWaterWaveControls() => DevShowWaterField("wave amplitude");

    public void DevShowWaterLiquidControls()
    {
        DevShowWaterField("liquid");
        // Repeats the scroll after a 0.6 s timer, and skips it if the host has been freed by then.
        _host.GetTree().CreateTimer(0.6, true, false, false).Timeout += () =>
        {
            if (GodotObject.IsInstanceValid(_host)) DevShowWaterField("liquid");
        };
    }

    public void DevShowWaterTerrainControls() => DevShowWaterField("lower terrain with map");

    public void DevShowWaterVisibilityControls() => DevShowWaterField("surface opacity (0–1)");

    void DevShowWaterField(string fieldLabel)
    {
        if (_form == null)
            return;
        // Labels are matched case-insensitively, and only the first match is used. Its grandparent
        // is taken as the section, and each scroll ancestor moves so the section sits 8 scaled
        // pixels below the scroll's top.
        foreach (Node found in _form.FindChildren("*", nameof(Label), true, false))
            if (found is Label label && string.Equals(label.Text, fieldLabel, StringComparison.OrdinalIgnoreCase))
            {
                var section = label.GetParent().GetParent<Control>();
                for (Node? parent = section.GetParent(); parent != null; parent = parent.GetParent())
                    if (parent is ScrollContainer scroll)
                        scroll.ScrollVertical += Mathf.RoundToInt(
                            section.GlobalPosition.Y - scroll.GlobalPosition.Y - AppTheme.S(8f));
                return;
            }
    }
}
