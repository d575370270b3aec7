/*
 * Validates the edited body draft and drives an interactive preview of it. EvaluateNow decodes and
 * validates the draft into `_candidate`, keeping the last valid result in `_lastGoodCandidate`,
 * refreshes the side panels, then calls RebuildPreview. RebuildPreview compares a signature string
 * to skip redundant rebuilds. It reuses a cached SolarSystem when the content key matches, and
 * otherwise builds one on a worker Task. PollPreviewBuild collects that task, caches its system
 * and calls FinishPreviewBuild, which creates Godot nodes on the calling thread: a surface-style
 * world with PlanetVisual and StructureSpawner, or an embedded MapView. Pan and zoom input rebuild
 * a BodyStudioPreviewCamera value from the origin, pan-offset, zoom and rotation fields and hand
 * it to ApplyPreviewCamera.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Engine.Structures;
using GarleZa.Mods;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Runs the full decode-and-validate pass on the effective model and republishes every result
    /// that depends on it: candidates, status text, preview and the active tab's form.
    /// </summary>
    private void EvaluateNow()
    {
        // Evaluation is happening now, so any pending delay is cleared.
        _evaluationDelay = 0;
        CodecErrors errors = new();
        var obj = _model.Effective();
        // Only when the draft has a string id: if water.mapFile names exactly the generated
        // sidecar path for this body's sprite key, the reference is dropped before sidecar
        // resolution, so the water map comes from DeriveDraftWaterMap or PreviewLiquidMap below
        // instead of that file.
        if (obj["id"] is JsonValue bodyIdValue && bodyIdValue.TryGetValue(out string? bodyIdCandidate))
        {
            var previousWater = obj["water"] as JsonObject;
            if (previousWater is not null &&
                previousWater["mapFile"] is JsonValue previousMapPath &&
                previousMapPath.TryGetValue(out string? currentPath) &&
                currentPath == GeneratedLiquidMap.SidecarPath(SpriteKey(bodyIdCandidate)))
            {
                previousWater.Remove("mapFile");
            }
        }
        // The resolver reads sidecar text from the in-memory `_textAssets` as UTF-8 and returns
        // null for a file not held there; problems are collected in `errors`, not thrown.
        BodyDefCodec.ResolveSidecarRefs(
            obj,
            file => _textAssets.TryGetValue(file, out var bytes)
                ? System.Text.Encoding.UTF8.GetString(bytes)
                : null,
            "body",
            errors);
        DeriveDraftWaterMap(obj);
        // The liquid map preview runs only when DeriveDraftWaterMap did not already derive a map.
        if (!_waterMapDerived) PreviewLiquidMap(obj);
        var candidate = BodyDefCodec.TryFromJson(obj, "body", errors);
        // Messages gather codec errors, composition errors and per-input errors; system-level
        // checks are appended only if decoding produced a body.
        var messages = new List<string>(errors.ToList());
        if (_composition is not null) messages.AddRange(_composition.Errors);
        messages.AddRange(_inputErrors.Values);
        if (candidate is not null) ValidateSystem(candidate, messages);
        // Two levels of validity: `_decodedCandidate` needs only a clean decode, while
        // `_candidate` needs zero messages of any kind. Only a fully valid candidate replaces
        // `_lastGoodCandidate`, which the preview falls back to.
        _decodedCandidate = errors.IsEmpty ? candidate : null;
        _candidate = messages.Count == 0 ? candidate : null;
        if (_candidate is not null) _lastGoodCandidate = _candidate;
        RefreshAtmosphereSummary();
        RefreshEffectHints();
        RefreshSkyGradientPreview();
        RefreshEnvironmentInspector();
        _validation = messages;
        // A visible validation result is session status, not saved props.
        if (_dirty)
        {
            if (messages.Count == 0)
                SetStatus(AppTheme.IsCompact
                    ? Loc.T("Ready to apply")
                    : Loc.T("Unsaved changes · Ready to apply"), error: false);
            else
            {
                // Shows the first message plus a count of the rest; for example, three messages
                // give "first message (+2 more)".
                string extra = messages.Count == 1 ? "" : Loc.F(" (+{0} more)", messages.Count - 1);
                SetStatus(messages[0] + extra, error: true);
            }
        }
        RebuildPreview();
        // Tab 4 and the validation tab show derived results in the form itself, so they are
        // rebuilt; tab 8 only refreshes its palette and needs an existing form.
        if (_tab == 4 || _tab == ValidationTab) RebuildForm();
        else if (_tab == 8 && _form is not null) ShowDerivedPalette(_form);
        ApplyStatus();
    }

    /// <summary>
    /// Appends cross-body problems to `messages` instead of throwing, so one pass reports every
    /// issue.
    /// </summary>
    private void ValidateSystem(BodyDef body, List<string> messages)
    {
        IReadOnlyList<BodyDef> comparison = CurrentComparisonBodies(body);
        // Catalog validation signals failure by throwing InvalidOperationException; its message
        // becomes one validation entry.
        try { BodyCatalogValidation.Validate(comparison); }
        catch (InvalidOperationException error) { messages.Add(error.Message); }
        if (!BodyStudioEditTarget.TryLocate(ScopeBodies(_mod.Manifest),
                _request.TargetBodyId, _request.ExistingPatch, body.Id, out _, out string targetError))
            messages.Add(targetError);
        // Periapsis must clear the sum of both radii. For example, with parent radius 6000 and
        // body radius 1000, a periapsis of 6500 is flagged because 6500 <= 7000. A parent with the
        // same id as the body is ignored.
        if (body.ParentId is not null && body.Orbit is { } orbit &&
            comparison.FirstOrDefault(item => item.Id == body.ParentId && item.Id != body.Id) is { } parent &&
            orbit.Periapsis <= parent.Radius + body.Radius)
            messages.Add(Loc.T("Periapsis intersects the parent body's reference surface."));
    }

    /// <summary>
    /// Every input that changes what the preview shows goes into this key. The byte arrays and the
    /// mod are keyed by RuntimeHelpers identity hash, not by content, so assigning a new array
    /// changes the signature even when its bytes are equal.
    /// </summary>
    private string PreviewSignature(BodyDef candidate, bool previewingLastGood) =>
        ((int)_previewMode).ToString(CultureInfo.InvariantCulture) + "|" +
        (previewingLastGood ? "1" : "0") + "|" +
        RuntimeHelpers.GetHashCode(_pictureBytes).ToString(CultureInfo.InvariantCulture) + "|" +
        RuntimeHelpers.GetHashCode(_closeBytes).ToString(CultureInfo.InvariantCulture) + "|" +
        (_pictureCleared ? "1" : "0") + (_closeCleared ? "1" : "0") + "|" +
        RuntimeHelpers.GetHashCode(_mod).ToString(CultureInfo.InvariantCulture) + "|" +
        PreviewBodyJson(candidate);

    /// <summary>
    /// Shows `_candidate`, or the last valid one, in the preview. It returns early when the
    /// signature is unchanged, queues work while a build is running, and finishes at once on a
    /// cache hit.
    /// </summary>
    private void RebuildPreview(bool force = false)
    {
        // Returns early when there is neither a viewport nor an environment readout. The plumes
        // tab is the exception: it still builds while no preview body exists yet.
        if (_previewViewport is null && _environmentReadout is null &&
            (!OnPlumesTab || _previewBody is not null))
            return;
        BodyDef? candidate = _candidate ?? _lastGoodCandidate;
        bool previewingLastGood = _candidate is null && candidate is not null;
        // With no valid draft ever decoded, the preview is cleared and the signature reset so the
        // next valid candidate always rebuilds.
        if (candidate is null)
        {
            TearDownPreview();
            _lastPreviewSignature = null;
            if (_previewCaption is not null)
                _previewCaption.Text = Loc.T("PREVIEW UNAVAILABLE: FIX VALIDATION");
            return;
        }
        string signature = PreviewSignature(candidate, previewingLastGood);
        // An unchanged signature is skipped only when something is already on screen; `force`
        // bypasses the check.
        if (!force && (_previewWorld is not null || _previewMap is not null) &&
            signature == _lastPreviewSignature) return;
        // Only one worker build runs at a time. A different signature, or a forced request, sets
        // the queued flag that PollPreviewBuild resolves after the current build ends.
        if (_previewBuild is not null && !_previewBuild.IsCompleted)
        {
            if (_previewBuildRequest?.Signature != signature || force) _previewBuildQueued = true;
            SetPreviewBusy(true);
            return;
        }

        List<BodyDef> catalog = CurrentComparisonBodies(candidate).ToList();
        // The content key leaves out mode, picture and last-good flags. Switching preview mode or
        // artwork therefore reuses the cached SolarSystem and only re-creates the nodes.
        string key = PreviewContentKey(candidate);
        var request = new PreviewBuildRequest(candidate, previewingLastGood, signature, key);
        SolarSystem? cachedSystem = _previewSystem;
        if (cachedSystem is not null && _previewSystemKey == key)
        {
            FinishPreviewBuild(request, cachedSystem, null);
            return;
        }
        _previewBuildRequest = request;
        string previewBodyId = candidate.Id;
        // The worker closure captures only the local catalog snapshot and the body id, so it reads
        // no controller fields while the main thread keeps editing.
        _previewBuild = Task.Run(() =>
        {
            SolarSystem system = SolarSystem.FromCatalog(catalog);
            CelestialBody preview = system.ById(previewBodyId);
            // Touch the expensive lazy fields on the worker. They never publish
            // scene bookkeeping or touch Godot nodes off the main thread.
            _ = preview.MaterialField?.BoundaryCount;
            _ = preview.Terrain.MaxAbsHeight;
            _ = preview.SolidField;
            return system;
        });
        SetPreviewBusy(true);
    }

    private string PreviewContentKey(BodyDef candidate) =>
        RuntimeHelpers.GetHashCode(_mod).ToString(CultureInfo.InvariantCulture) + "|" +
        PreviewBodyJson(candidate);

    private static string PreviewBodyJson(BodyDef candidate)
    {
        var json = BodyDefCodec.ToJson(candidate);
        // The resources entry is removed from the JSON, so edits confined to it change neither the
        // signature nor the content key.
        json.Remove(ResourcesPath);
        return json.ToJsonString();
    }

    /// <summary>
    /// Collects a completed worker build; it does nothing while the task is missing or still
    /// running.
    /// </summary>
    private void PollPreviewBuild()
    {
        Task<SolarSystem>? finished = _previewBuild;
        PreviewBuildRequest? request = _previewBuildRequest;
        if (finished is null || !finished.IsCompleted || request is null) return;
        // Both fields are cleared before finishing, so RebuildPreview below can start a new build
        // right away.
        _previewBuild = null;
        _previewBuildRequest = null;
        SolarSystem? builtSystem = null;
        Exception? failure = null;
        // GetResult rethrows a worker exception; it is captured here and passed on, so the caption
        // shows it and the poll itself never throws.
        try { builtSystem = finished.GetAwaiter().GetResult(); }
        catch (Exception error) { failure = error; }
        // Only a successful build is cached, under the request's content key.
        if (builtSystem is not null)
        {
            _previewSystem = builtSystem;
            _previewSystemKey = request.ContentKey;
        }

        bool queued = _previewBuildQueued;
        _previewBuildQueued = false;
        if (queued)
        {
            // A null latest candidate also counts as a change.
            BodyDef? latest = _candidate ?? _lastGoodCandidate;
            bool latestChanged = latest is null ||
                                 PreviewSignature(latest, _candidate is null) != request.Signature;
            // If a newer draft arrived and a preview is already displayed, the stale result is
            // never shown; the forced rebuild reuses the cached system when its key matches.
            if (latestChanged && (_previewWorld is not null || _previewMap is not null))
            {
                // A newer model was queued while the worker was building. Skip the
                // old visual frame and start the latest candidate immediately.
                RebuildPreview(force: true);
                return;
            }
            // With nothing displayed yet, the finished result is shown first so the viewport is
            // not empty, and then the newer draft is rebuilt.
            FinishPreviewBuild(request, builtSystem, failure);
            if (latestChanged) RebuildPreview(force: true);
            return;
        }
        FinishPreviewBuild(request, builtSystem, failure);
    }

    /// <summary>
    /// Busy state dims the preview container to 55% alpha and appends the busy suffix to the
    /// caption only once. Clearing busy restores the colour but does not strip the suffix here.
    /// </summary>
    private void SetPreviewBusy(bool busy)
    {
        if (_previewBusy == busy) return;
        _previewBusy = busy;
        if (_previewContainer is Control container && GodotObject.IsInstanceValid(container))
            container.Modulate = busy ? AppTheme.WithA(Colors.White, 0.55f) : Colors.White;
        if (_previewCaption is not null && GodotObject.IsInstanceValid(_previewCaption) && busy &&
            !_previewCaption.Text.EndsWith(Loc.T(PreviewBusySuffix), StringComparison.Ordinal))
            _previewCaption.Text += Loc.T(PreviewBusySuffix);
    }

    /// <summary>
    /// Frees the preview nodes and despawns structures, then nulls every node reference so the
    /// input and camera code see no stale nodes.
    /// </summary>
    private void TearDownPreview()
    {
        EndPreviewInteraction();
        DetachAndQueueFree(_previewWorld);
        DetachAndQueueFree(_previewMap);
        _previewStructures?.DespawnAll();
        _previewStructures = null;
        _previewWorld = null;
        _previewFrame = null;
        _previewOutline = null;
        _previewAtmosphereTop = null;
        _previewMap = null;
        _planet = null;
        _previewStarfield = null;
        _camera = null;
    }

    /// <summary>
    /// Records how long finishing took; the finally block records it even when finishing throws.
    /// </summary>
    private void FinishPreviewBuild(PreviewBuildRequest request, SolarSystem? system,
        Exception? failure)
    {
        var watch = Stopwatch.StartNew();
        try { FinishPreviewBuildCore(request, system, failure); }
        finally { _lastPreviewFinishMs = watch.Elapsed.TotalMilliseconds; }
    }

    private void FinishPreviewBuildCore(PreviewBuildRequest request, SolarSystem? system,
        Exception? failure)
    {
        // The preview body is published even without a viewport, so the environment inspector and
        // the ore and plume tools can use a built system without any visual.
        SetPreviewBusy(false);
        if (failure is null && system is not null)
        {
            _previewBody = system.ById(request.Candidate.Id);
            RefreshEnvironmentInspector();
            OnOrePreviewBodyChanged();
            OnPlumePreviewBodyChanged();
        }
        if (_previewViewport is null) return;
        TearDownPreview();
        BodyDef candidate = request.Candidate;
        bool previewingLastGood = request.PreviewingLastGood;
        // The signature is stored before building nodes; the catch below resets it so a failed
        // build is retried on the next request.
        _lastPreviewSignature = request.Signature;
        try
        {
            // Rethrowing the worker failure routes it to the same caption message as node-creation
            // errors.
            if (failure is not null) throw failure;
            CelestialBody preview = system!.ById(candidate.Id);
            _previewBody = preview;
            RefreshEnvironmentInspector();
            // A cleared picture hides the body artwork unless the body draws generated art itself.
            bool suppressPicture = _pictureCleared &&
                                   !BodyArtBinder.DrawsGeneratedArt(preview);

            // Surface views reuse the real PlanetVisual/StructureSpawner so
            // placement, live procedural terrain and camera behavior match flight.
            if (_previewMode is PreviewMode.Surface or PreviewMode.LowOrbit or PreviewMode.Weather)
            {
                var world = new Node2D();
                _previewViewport.AddChild(world);
                _previewWorld = world;
                var frame = new Node2D { Name = "WorldRoot" };
                world.AddChild(frame);
                _previewFrame = frame;
                // Camera limits are opened to the full int range, so the surface view's camera is
                // never clamped.
                var camera = new Camera2D
                {
                    Enabled = true,
                    Position = Vector2.Zero,
                    IgnoreRotation = false,
                    LimitLeft = int.MinValue,
                    LimitTop = int.MinValue,
                    LimitRight = int.MaxValue,
                    LimitBottom = int.MaxValue
                };
                frame.AddChild(camera);
                _camera = camera;
                // PreviewSkip names stages to leave out: starfield, prewarm or structures.
                if (!PreviewSkip.Contains("starfield"))
                {
                    var starfield = new StarfieldVisual();
                    frame.AddChild(starfield);
                    _previewStarfield = starfield;
                }

                var catalog = PreviewStructureCatalog();
                _previewPadAngle = SurfaceAngleFor(preview, catalog);
                _previewSpawnPad = catalog.SpawnPadFor(preview.Id);
                // A terrain focus angle, when set, takes precedence over the pad.
                _previewSurfaceAngle = double.IsNaN(_terrainFocusAngle)
                    ? _previewPadAngle
                    : _terrainFocusAngle;
                _previewRotation = BodyStudioPreviewCamera.RadialRotation(
                    SurfaceFocusOrigin(preview, 0.0, _previewSurfaceAngle));
                // The automatic framer is synchronous. Compute its real center and
                // zoom before constructing the PlanetVisual.
                BodyStudioPreviewCamera? autoFrame = AutoFramingCamera(preview);
                // Auto-framing supplies both center and zoom. Otherwise the focus sits above the
                // ground line: a screen-pixel offset divided by zoom gives world units, or the
                // weather altitude is used in weather mode.
                if (autoFrame is { } frameCamera)
                {
                    _previewDefaultOrigin = frameCamera.Center;
                    _previewZoom = frameCamera.Zoom;
                }
                else
                {
                    _previewDefaultOrigin = SurfaceFocusOrigin(
                        preview, _previewMode == PreviewMode.Weather
                            ? WeatherFocusAltitude(preview)
                            : PreviewGroundLineFraction * PreviewViewportHeightPx / _previewZoom,
                        _previewSurfaceAngle);
                }
                // The same origin, including pan, goes to both PlanetVisual and StructureSpawner,
                // so terrain and structures line up.
                Vec2D wo = _previewDefaultOrigin + _previewPanOffset;
                var visual = new PlanetVisual
                {
                    Body = preview,
                    BodyWorldPos = Vec2D.Zero,
                    WorldOrigin = wo,
                    CameraZoom = _previewZoom,
                    Camera = camera,
                    SimulationTime = _previewTime,
                    PictureTextureOverride = _pictureTexture,
                    SurfacePictureTextureOverride = _closeTexture,
                    BodyPictureVisible = !suppressPicture,
                    StructureCatalogOverride = catalog
                };
                frame.AddChild(visual);
                _planet = visual;
                RefreshTerrainLayerPreview();
                var outline = new BodyColliderOutline
                {
                    Name = "ColliderOutline",
                    Body = preview,
                    Visible = _showColliderOutline,
                    ZIndex = 1,
                };
                frame.AddChild(outline);
                _previewOutline = outline;
                var topOutline = new BodyAtmosphereTopOutline
                {
                    Name = "AtmosphereTopOutline",
                    Body = preview,
                    Visible = _showAtmosphereTop,
                    ZIndex = 1,
                };
                frame.AddChild(topOutline);
                _previewAtmosphereTop = topOutline;
                // Drive the shared visual during the preview build so accepting a
                // valid run paints a final frame instead of waiting for the next
                // user action.
                if (!PreviewSkip.Contains("prewarm"))
                    visual.Controller.PrewarmForFlightView(true);
                var spawner = new StructureSpawner {
                    WorldRoot = frame,
                    Catalog = catalog,
                    WorldOrigin = wo,
                    BodyWorldPosition = Vec2D.Zero
                };
                // SyncForPrimary already spawns the displayed body's structures.
                if (!PreviewSkip.Contains("structures"))
                {
                    spawner.SyncForPrimary(preview);
                    _previewStructures = spawner;
                }

                // Pushes the current origin, zoom and rotation into the newly created nodes.
                ApplyPreviewCamera(CurrentPreviewCamera());
                if (_previewCaption is not null)
                    _previewCaption.Text = Loc.T(preview.DisplayName).ToUpperInvariant() +
                                           (_previewMode == PreviewMode.LowOrbit ? Loc.T("  ·  FROM ORBIT") : "");
                if (_previewCaption is not null && previewingLastGood) _previewCaption.Text += Loc.T("  ·  LAST VALID DRAFT");
            }
            else
            {
                // The real selected body rendered on its deterministic orbit inside
                // the whole edited system (planet, barycenter, moon or star).
                double altitude;
                // A barycenter is viewed from three times the sum of both members' apoapsis radii;
                // for example, 1000 and 3000 give 12000.
                if (preview.IsBarycenter && preview.BinaryPrimary?.Orbit is { } first &&
                    preview.BinarySecondary?.Orbit is { } second)
                    altitude = 3 * (first.ApoapsisRadius + second.ApoapsisRadius);
                else
                {
                    // Otherwise the orbit sits above the highest surface point by the larger of 6%
                    // of the radius and the atmosphere top plus 1.5% of the radius. For example,
                    // radius 1000 with a top of 100 gives max(60, 115) = 115.
                    altitude = System.Math.Max(preview.Radius * 0.06,
                        (candidate.Atmosphere?.TopAltitude ?? 0) + preview.Radius * 0.015);
                    altitude = preview.MaxSurfaceRadius + altitude;
                }
                // sqrt(mu / r) is the circular-orbit speed. Placing the vessel at (0, -r) with
                // velocity along +x puts it on a circular orbit around the body.
                double angular = System.Math.Sqrt(preview.Mu / altitude);
                var vessel = new Vessel(
                    "body-studio-preview",
                    preview,
                    new VesselState { Position = new Vec2D(0, -altitude),
                        Velocity = new Vec2D(angular, 0) },
                    null,
                    Loc.T("Preview orbit"));
                var worldState = new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
                // Restores the edited system as current, when one is set, so the map shows it
                // instead of the galaxy's default.
                if (_systemId is not null) worldState.Galaxy.RestoreCurrentSystem(_systemId);
                var map = new MapView
                {
                    World = worldState,
                    EmbeddedPreview = true,
                    // Override the selected disc with the unsaved source asset
                    // instead of requiring the user to save before each preview.
                    BodyPictureOverrideId = _pictureTexture is not null || suppressPicture
                        ? preview.Id : null,
                    BodyPictureOverride = _pictureTexture,
                    BodyPictureVisibleOverride = suppressPicture ? false : null,
                    // The live candidate is the same immutable catalog used by the
                    // selected body's structure preview; map chips/focus must not
                    // fall back to the currently running catalog.
                    StructureCatalogOverride = PreviewStructureCatalog(),
                    IncludedBodyIds = PreviewMapBodyIds(preview),
                    HiddenBodyCategories = _previewMode == PreviewMode.System
                        ? new HashSet<string> { "dwarfPlanets",
                            "asteroids", "kuiperBelt",
                            "comets", "landmarks" }
                        : new HashSet<string> { "planets",
                            "moons", "dwarfPlanets",
                            "asteroids", "kuiperBelt",
                            "comets" }
                };
                _previewViewport.AddChild(map);
                _previewMap = map;
                FramePreviewMap();
                if (_previewCaption is not null)
                {
                    _previewCaption.Text = Loc.T(preview.DisplayName).ToUpperInvariant() +
                        (_previewMode == PreviewMode.System ? Loc.T("  ·  MAP") : Loc.T("  ·  LOCAL ORBIT MAP"));
                    if (previewingLastGood) _previewCaption.Text += Loc.T("  ·  LAST VALID DRAFT");
                }
            }
        }
        catch (Exception error)
        {
            _lastPreviewSignature = null;
            if (_previewCaption is not null) _previewCaption.Text = Loc.F("PREVIEW: {0}", error.Message);
        }
    }

    /// <summary>
    /// Weather mode starts with auto zoom and low orbit with auto framing. Pan is reset and any
    /// interaction ended before the workspace is rebuilt.
    /// </summary>
    private void SetPreviewMode(PreviewMode mode, double zoom)
    {
        _previewMode = mode;
        _previewZoom = zoom;
        _previewZoomAuto = mode == PreviewMode.Weather;
        _previewFrameAuto = mode == PreviewMode.LowOrbit;
        _previewPanOffset = Vec2D.Zero;
        EndPreviewInteraction();
        // In short landscape layouts, opening a preview mode also opens the landscape preview and
        // syncs its header button without firing its signal.
        if (UsesShortLandscape() && !_landscapePreviewOpen)
        {
            _landscapePreviewOpen = true;
            _headerPreviewButton.SetPressedNoSignal(true);
        }
        RebuildWorkspace();
    }

    /// <summary>
    /// Input applies only to the three node-based modes, and only once the container, viewport,
    /// planet and camera all exist.
    /// </summary>
    private bool PreviewWorldInteractive => _previewMode is PreviewMode.Surface or PreviewMode.LowOrbit or PreviewMode.Weather &&
                                           _previewContainer is not null && _previewViewport is not null &&
                                           _planet is not null && _camera is not null;

    private void HandlePreviewGuiInput(InputEvent @event)
    {
        if (!PreviewWorldInteractive) return;
        // Emulated mouse events are consumed without acting on them; touches are handled by the
        // touch cases below.
        if (PointerInput.IsEmulatedMouse(@event))
        {
            _host.GetViewport().SetInputAsHandled();
            return;
        }
        // Ore and plume tools get the first chance to claim the event.
        if (HandleOrePreviewInput(@event) || HandlePlumePreviewInput(@event))
        {
            _host.GetViewport().SetInputAsHandled();
            return;
        }

        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } drag:
                if (drag.Pressed) _previewMouseDrag.Begin(_host.GetViewport().GetMousePosition());
                else _previewMouseDrag.End();
                _host.GetViewport().SetInputAsHandled();
                break;
            // Each wheel notch zooms by 1.25, and the opposite notch by its inverse, so the two
            // cancel exactly.
            case InputEventMouseButton { ButtonIndex: MouseButton.WheelUp, Pressed: true } wheelIn:
                ZoomPreviewAt(wheelIn.Position, 1.25);
                _host.GetViewport().SetInputAsHandled();
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.WheelDown, Pressed: true } wheelOut:
                ZoomPreviewAt(wheelOut.Position, 1 / 1.25);
                _host.GetViewport().SetInputAsHandled();
                break;
            case InputEventMagnifyGesture magnify when magnify.Factor > 0:
                ZoomPreviewAt(PreviewGesturePosition(magnify), magnify.Factor);
                _host.GetViewport().SetInputAsHandled();
                break;
            case InputEventPanGesture pan:
            {
                // Keep wheel and gesture backends on one axis convention.
                var exponent = -pan.Delta.Y;
                var factor = System.Math.Pow(1.25, exponent);
                if (System.Math.Abs(factor - 1) > 0.0001) ZoomPreviewAt(PreviewGesturePosition(pan), factor);
                _host.GetViewport().SetInputAsHandled();
                break;
            }
            case InputEventScreenTouch touch:
                HandlePreviewTouch(touch);
                _host.GetViewport().SetInputAsHandled();
                break;
            case InputEventScreenDrag screenDrag:
                HandlePreviewTouchDrag(screenDrag);
                _host.GetViewport().SetInputAsHandled();
                break;
        }
    }

    private void PollPreviewMousePan()
    {
        // The drag is ended when the view stops being interactive, so it cannot resume on an old
        // anchor.
        if (!PreviewWorldInteractive)
        {
            _previewMouseDrag.End();
            return;
        }
        // Poll returns the screen movement since the last poll, or null when no drag is active.
        Vector2? screenDelta = _previewMouseDrag.Poll(_host.GetViewport().GetMousePosition());
        if (screenDelta is { } mouseDelta && mouseDelta.LengthSquared() > 0) PanPreviewBy(mouseDelta);
    }

    private void PanPreviewBy(Vector2 displayDelta)
    {
        // A manual pan turns off auto framing so later rebuilds keep the user's view.
        _previewFrameAuto = false;
        // Move the focus and camera together so its local frame stays fixed.
        var camera = CurrentPreviewCamera().PanByScreenDelta(
            new Vec2D(displayDelta.X, displayDelta.Y));
        ApplyPreviewCamera(camera);
    }

    private void ZoomPreviewAt(Vector2 displayPoint, double factor)
    {
        // Manual zoom turns off both automatic modes.
        _previewZoomAuto = false;
        _previewFrameAuto = false;
        TransformPreviewBetween(displayPoint, displayPoint, factor);
    }

    /// <summary>
    /// Zoom about <paramref name="oldDisplayPoint"/> while keeping the real
    /// terrain/body point under <paramref name="newDisplayPoint"/> fixed. A
    /// continuous pinch therefore zooms and translates together; once the
    /// fingers rest the centroid motion is zero and zoom remains put.
    /// </summary>
    private void TransformPreviewBetween(Vector2 oldDisplayPoint, Vector2 newDisplayPoint,
        double factor)
    {
        // The container's size gives the screen extent; PreviewMinZoom and 200 are passed as the
        // zoom bounds.
        if (_previewContainer is null) return;
        Vector2 viewport = _previewContainer.Size;
        var camera = CurrentPreviewCamera().ZoomBetween(
            new Vec2D(oldDisplayPoint.X, oldDisplayPoint.Y),
            new Vec2D(newDisplayPoint.X, newDisplayPoint.Y),
            new Vec2D(viewport.X, viewport.Y),
            factor, PreviewMinZoom, 200);
        ApplyPreviewCamera(camera);
    }

    /// <summary>
    /// Camera state is rebuilt from three fields on each use; ApplyPreviewCamera is the path that
    /// writes a changed camera back.
    /// </summary>
    private BodyStudioPreviewCamera CurrentPreviewCamera() =>
        new(_previewDefaultOrigin + _previewPanOffset, _previewZoom, _previewRotation);

    /// <summary>
    /// Uses the body's spawn pad angle when the catalog has one, otherwise the default surface
    /// angle.
    /// </summary>
    private static double SurfaceAngleFor(CelestialBody body, StructureCatalog structures) =>
        structures.SpawnPadFor(body.Id)?.Angle ?? SurfaceSpawnSite.DefaultAngle(body);

    /// <summary>
    /// Converts a polar point at the actual surface radius for that angle plus the altitude. For
    /// example, at -π/2 with surface radius 1000 and altitude 50 it returns about (0, -1050).
    /// </summary>
    private static Vec2D SurfaceFocusOrigin(CelestialBody body, double focusAltitude,
        double angle = -System.Math.PI / 2)
    {
        double radius = body.SurfaceRadiusAt(angle) + focusAltitude;
        return new Vec2D(System.Math.Cos(angle) * radius,
            System.Math.Sin(angle) * radius);
    }

    /// <summary>
    /// Returns a framing camera only while the current mode's auto flag is set, and null otherwise.
    /// </summary>
    private BodyStudioPreviewCamera? AutoFramingCamera(CelestialBody body)
    {
        if (_previewMode == PreviewMode.LowOrbit && _previewFrameAuto)
            return DiscFramingCamera(body);
        // Start above the candidate ocean, stack and haze as one coherent frame,
        // but do not overwrite an edit's active close-up after every preview.
        if (_previewMode == PreviewMode.Weather && _previewZoomAuto)
            return WeatherFramingCamera(body);
        return null;
    }

    private BodyStudioPreviewCamera? WeatherFramingCamera(CelestialBody body)
    {
        // Keep the weather stack visible with part of the frame below the
        // focal ground line.
        double topExtent = WeatherStackTopExtent(body);
        if (topExtent <= 0) return null;
        // Zoom fits 1.15 times the stack height into the viewport, clamped to [0.015, 0.2]. The
        // focus is raised by the smaller of 45% of the viewport in world units and 55% of the
        // stack. For example, a 600 px height and a 20000 extent give zoom ≈ 0.0261 and lift ≈
        // 10350.
        double zoom = System.Math.Clamp(PreviewViewportHeightPx / (topExtent * 1.15),
            0.015, 0.2);
        double above = System.Math.Min(0.45 * PreviewViewportHeightPx / zoom,
            topExtent * 0.55);
        // Match the surface look-at point selected by Structures and Crater so
        // switching preview sub-tabs preserves the user's visual orientation.
        return new BodyStudioPreviewCamera(
            SurfaceFocusOrigin(body, above, _previewSurfaceAngle), zoom, 0);
    }
}
