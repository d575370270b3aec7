/*
 * Drives the body studio's preview: it frames the camera on a body, sizes the preview viewport,
 * turns touch input into pans and pinches, and commits drafts, removals and applies to the mod. A
 * camera state (center, zoom, rotation) goes through ApplyPreviewCamera, which writes it to the
 * Godot camera, the preview frame and the planet controller, then refreshes the overlays that read
 * the controller back. SyncPreviewViewportSize reruns framing whenever the container size changes.
 * Saving, removing and applying each call RefreshBodyCommitTarget first, so they work from the
 * freshly read mod manifest.
 */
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
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Engine;
using GarleZa.Engine.Structures;
using GarleZa.Mods;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    private BodyStudioPreviewCamera DiscFramingCamera(CelestialBody body)
    {
        // Reach is the highest surface plus the larger of the atmosphere top (0 without an
        // atmosphere) and 5% of the radius; e.g. radius 1000, max surface 1020, atmosphere top 30
        // gives 1020 + 50 = 1070.
        double reach = body.MaxSurfaceRadius + System.Math.Max(body.Atmosphere?.TopAltitude ?? 0, body.Radius * 0.05);
        if (StarLook.IsStellarKind(body.Kind))
        {
            // Stellar kinds can reach further out, up to ReachRadii body radii but never beyond
            // 3.5 radii.
            reach = System.Math.Max(reach, body.Radius * System.Math.Min(StarLook.Resolve(body).ReachRadii, 3.5));
        }
        double viewport = PreviewViewportHeightPx;
        // The framed span is the smaller of the viewport height and the container width; the
        // fallback is used until the container is wider than 1 pixel.
        double framed = System.Math.Min(viewport, _previewContainer is { Size: { X: > 1 } } c ? c.Size.X : PreviewFallbackHeightPx);
        bool plume = PlumeDiscFraming(out double plumeExtent, out Vec2D plumePosition, out Vec2D plumeNormal);
        if (plume)
        {
            // With a plume, the framed span also shrinks to the plume's extent, so the zoom fits
            // the plume region.
            framed = System.Math.Min(framed, plumeExtent);
        }
        // The zoom makes the reach fill 45% of the framed span; e.g. framed 400 and reach 1070
        // give about 0.168, before clamping to PreviewMinZoom..200.
        double zoom = System.Math.Clamp(0.45 * framed / reach, PreviewMinZoom, 200);
        // Without a plume the camera stays on the zero origin; rotation is always 0 here.
        return new BodyStudioPreviewCamera(plume ? PlumeDiscCenter(zoom, plumePosition, plumeNormal) : Vec2D.Zero, zoom, 0);
    }

    private void ApplyPreviewCamera(BodyStudioPreviewCamera state)
    {
        // Without the planet, camera or frame nothing is stored, not even the zoom.
        if (_planet == null || _camera == null || _previewFrame == null)
        {
            return;
        }
        _previewZoom = state.Zoom;
        // The pan is kept as an offset from the default origin rather than as an absolute center.
        _previewPanOffset = state.Center - _previewDefaultOrigin;
        double logicalZoom = state.Zoom;
        // The Godot camera zoom cannot go below PreviewCameraZoomFloor, so the rest of the zoom
        // goes into the frame scale and camera × frame still equals the logical zoom; at half the
        // floor, the frame scale is 0.5.
        double displayZoom = System.Math.Clamp(logicalZoom, PreviewCameraZoomFloor, 200);
        double frameScale = logicalZoom / displayZoom;
        _camera.Zoom = new Vector2((float)displayZoom, (float)displayZoom);
        _previewFrame.Scale = new Vector2((float)frameScale, (float)frameScale);
        float rotation = (float)_previewRotation;
        if (_camera.Rotation != rotation)
        {
            _camera.Rotation = rotation;
        }
        // The controller gets the logical zoom and center, and UpdatePreviewWorldFrame reads both
        // back, so these writes must come before the refreshes below.
        _planet.Controller.CameraZoom = logicalZoom;
        _planet.Controller.WorldOrigin = state.Center;
        _previewOutline?.Refresh(state.Center, logicalZoom);
        _previewAtmosphereTop?.Refresh(state.Center, logicalZoom);
        UpdatePreviewWorldFrame();
        RefreshOreOverlay();
        RefreshPlumeOverlay();
    }

    private void UpdatePreviewWorldFrame()
    {
        // When PreviewSkip contains "frame", sky fill, starfield and structures keep their last
        // state.
        if (PreviewSkip.Contains("frame"))
        {
            return;
        }
        var body = _planet?.Controller.Body;
        if (body == null || _camera == null || _previewViewport == null)
        {
            return;
        }
        var origin = _planet.Controller.WorldOrigin;
        double logicalZoom = _planet.Controller.CameraZoom;
        // Sky fill depends on where the origin sits relative to the body and on how many world
        // units the visible height covers at this zoom.
        _planet.Controller.SkyFill = PlanetVisual.SkyFillFor(
            body, origin, _previewViewport.GetVisibleRect().Size.Y, logicalZoom);
        if (_previewStarfield != null)
        {
            // The starfield is shown only while at least 3% of the view is left unfilled by sky; a
            // fill of 0.98 hides it.
            bool visible = 1 - _planet.Controller.SkyFill >= 0.03F;
            if (_previewStarfield.Visible != visible)
            {
                _previewStarfield.Visible = visible;
            }
            _previewStarfield.SetWorldCameraFrame(_camera.Position, logicalZoom);
        }
        if (_previewStructures != null)
        {
            // Structures get the new origin before their tick, so they are placed for this frame
            // right away.
            _previewStructures.WorldOrigin = origin;
            _previewStructures.Tick(null);
        }
    }

    private void ApplyPreviewFrameMinHeight()
    {
        if (_previewFrameBox == null || !GodotObject.IsInstanceValid(_previewFrameBox))
        {
            return;
        }
        if (_previewFrameBox.GetParent() is not Control host)
        {
            return;
        }
        // The frame's width follows the parent control; a parent that has not been laid out yet
        // (under 1 px) is skipped.
        float width = host.Size.X;
        if (width < 1F)
        {
            return;
        }
        // A short landscape window gives the preview a larger share of its height; a portrait screen caps it short.
        float share = UsesShortLandscape() ? PreviewShortLandscapeWindowHeightShare : 0.55F;
        // Height is the smaller of the preferred height-to-width ratio and the window-height
        // share, rounded to whole pixels.
        float height = Mathf.Round(System.Math.Min(width * PreviewPreferredHeightToWidth, _host.GetViewportRect().Size.Y * share));
        if (AppTheme.IsPortrait)
        {
            height = System.Math.Min(height, AppTheme.S(120));
        }
        // Width is capped at twice the height; e.g. a width of 1000 at height 300 becomes 600, so
        // the box is squeezed and centered.
        float logicalWidth = Mathf.Round(System.Math.Min(width, height / 0.5F));
        bool squeezed = logicalWidth < width - 0.5F;
        var flags = squeezed ? Control.SizeFlags.ShrinkCenter : Control.SizeFlags.ExpandFill;
        if (_previewFrameBox.SizeFlagsHorizontal != flags)
        {
            _previewFrameBox.SizeFlagsHorizontal = flags;
        }
        // An unsqueezed box gets no minimum width, so ExpandFill lets it take the full row.
        var frameMinimum = new Vector2(squeezed ? logicalWidth : 0, height);
        if (_previewFrameBox.CustomMinimumSize != frameMinimum)
        {
            _previewFrameBox.CustomMinimumSize = frameMinimum;
        }
    }

    private void SyncPreviewViewportSize()
    {
        if (_previewContainer == null || _previewViewport == null || !GodotObject.IsInstanceValid(_previewViewport))
        {
            return;
        }
        Vector2 logical = _previewContainer.Size;
        if (logical.X < 1 || logical.Y < 1)
        {
            return;
        }
        // The host viewport's stretch scale converts logical container size to physical pixels;
        // without a viewport it is 1.
        var stretch = _host.GetViewport() is { } hostViewport ? hostViewport.GetStretchTransform().Scale : Vector2.One;
        // The viewport renders at physical resolution, clamped to 1..4096 on each axis; e.g. a
        // 400×300 container at stretch 2 gives 800×600.
        Vector2I next = new(
            System.Math.Clamp(Mathf.RoundToInt(logical.X * stretch.X), 1, 4096),
            System.Math.Clamp(Mathf.RoundToInt(logical.Y * stretch.Y), 1, 4096));
        // The 2D override keeps the logical size (400×300 in that example), so with stretching
        // enabled the content lays out in logical units but renders sharp.
        Vector2I renderTargetSize = new(System.Math.Max(1, Mathf.RoundToInt(logical.X)),
            System.Math.Max(1, Mathf.RoundToInt(logical.Y)));
        if (_previewViewport.Size != next)
        {
            _previewViewport.Size = next;
        }
        if (_previewViewport.Size2DOverride != renderTargetSize)
        {
            _previewViewport.Size2DOverride = renderTargetSize;
        }
        _previewViewport.Size2DOverrideStretch = true;
        // The system map is reframed after every resize, before the body camera.
        FramePreviewMap();
        if (_planet?.Controller.Body is { } body)
        {
            // When auto-framing yields a camera, it replaces both the default origin and any user
            // pan, and nothing else runs.
            if (AutoFramingCamera(body) is { } framed)
            {
                _previewDefaultOrigin = framed.Center;
                _previewPanOffset = Vec2D.Zero;
                ApplyPreviewCamera(framed);
                return;
            }
        }
        // An unpanned surface view recomputes its origin so the ground line sits at
        // PreviewGroundLineFraction of the height, which is turned into world units by dividing by
        // the zoom.
        if (_previewMode == PreviewMode.Surface && _previewPanOffset.Equals(Vec2D.Zero)
            && _planet?.Controller.Body is { } surfaceBody)
        {
            _previewDefaultOrigin = SurfaceFocusOrigin(
                surfaceBody,
                PreviewGroundLineFraction * PreviewViewportHeightPx / _previewZoom,
                _previewSurfaceAngle);
        }
        // Otherwise the current camera is reapplied so the new viewport size takes effect.
        ApplyPreviewCamera(CurrentPreviewCamera());
    }

    private void FramePreviewMap()
    {
        if (_previewMap is not { } map)
        {
            return;
        }
        if (_previewMode == PreviewMode.System)
        {
            // In system mode the map centers on the candidate's orbit, falling back to the last
            // valid candidate's id.
            map.Controller.FocusAuthoredBodyOrbit((_candidate ?? _lastGoodCandidate).Id);
        }
        else
        {
            map.Controller.FitToActiveOrbit();
        }
    }

    private Vector2 PreviewGesturePosition(InputEventGesture gesture)
    {
        if (_previewContainer == null)
        {
            // Without a container the zero vector is returned.
            return default;
        }
        // Off-preview, zoom centered.
        var raw = gesture.Position;
        // The bounds are inclusive, so a gesture on the container's edge keeps its own position.
        return raw.X >= 0 && raw.Y >= 0 && raw.X <= _previewContainer.Size.X && raw.Y <= _previewContainer.Size.Y
            ? raw : _previewContainer.Size * 0.5F;
    }

    // A second finger turns a pan into a pinch; a single remaining finger pans.
    private void HandlePreviewTouch(InputEventScreenTouch touch)
    {
        if (touch.Pressed)
        {
            // Each finger is tracked by its index; a repeated press with the same index overwrites
            // it.
            _previewTouches[touch.Index] = touch.Position;
            if (_previewTouches.Count >= 2)
            {
                // A second finger starts a pinch from the current pair, which also clears the pan
                // finger.
                BeginPreviewPinch();
            }
            else
            {
                _previewPanTouch = touch.Index;
            }
            return;
        }
        _previewTouches.Remove(touch.Index);
        if (_previewTouches.Count >= 2)
        {
            BeginPreviewPinch();
        }
        else if (_previewTouches.Count == 1)
        {
            _previewPinching = false;
            // The one finger left becomes the pan finger, so a pinch can continue as a drag
            // without lifting it.
            foreach (int remaining in _previewTouches.Keys)
            {
                _previewPanTouch = remaining;
                break;
            }
        }
        else
        {
            _previewPinching = false;
            _previewPanTouch = -1;
        }
    }

    private void HandlePreviewTouchDrag(InputEventScreenDrag drag)
    {
        // Drags from fingers that are not tracked, such as after EndPreviewInteraction cleared
        // them, are ignored.
        if (!_previewTouches.TryGetValue(drag.Index, out var previous))
        {
            return;
        }
        // The new position is stored before the pinch update so the pair reads it; the old one is
        // kept as the pan delta.
        _previewTouches[drag.Index] = drag.Position;
        if (_previewTouches.Count >= 2)
        {
            UpdatePreviewPinch();
        }
        else if (!_previewPinching && drag.Index == _previewPanTouch)
        {
            // Only the pan finger pans, and only while no pinch is active.
            PanPreviewBy(drag.Position - previous);
        }
    }

    private void BeginPreviewPinch()
    {
        if (!TryPreviewTouchPair(out var first, out var second))
        {
            return;
        }
        _previewPinching = true;
        _previewPanTouch = -1;
        // The distance has a floor of 1 px, so the ratio in UpdatePreviewPinch never divides by
        // zero.
        _previewPinchDistance = System.Math.Max(first.DistanceTo(second), 1);
        _previewPinchCentroid = (first + second) * 0.5F;
    }

    private void UpdatePreviewPinch()
    {
        if (!TryPreviewTouchPair(out var first, out var second))
        {
            return;
        }
        float distance = System.Math.Max(first.DistanceTo(second), 1);
        var centroid = (first + second) * 0.5F;
        if (_previewPinching)
        {
            // The scale is step by step, from the last update; e.g. 100 px to 120 px zooms by 1.2
            // about the moved centroid.
            TransformPreviewBetween(_previewPinchCentroid, centroid, distance / _previewPinchDistance);
        }
        _previewPinchDistance = distance;
        _previewPinchCentroid = centroid;
        // If no pinch was active, this call only sets the baseline, so the first update never
        // jumps.
        _previewPinching = true;
    }

    private bool TryPreviewTouchPair(out Vector2 first, out Vector2 second)
    {
        first = default;
        second = default;
        int index = 0;
        // The pair is the first two tracked fingers in dictionary order; with fewer than two,
        // false is returned.
        foreach (var point in _previewTouches.Values)
        {
            if (index++ == 0)
            {
                first = point;
            }
            else
            {
                second = point;
                return true;
            }
        }
        return false;
    }

    // Resets everything that can outlive a gesture.
    private void EndPreviewInteraction()
    {
        CancelOreGesture();
        CancelPlumeGesture();
        _previewMouseDrag.End();
        _previewTouches.Clear();
        _previewPanTouch = -1;
        _previewPinching = false;
    }

    private static double WeatherStackTopExtent(CelestialBody body)
    {
        var visuals = body.Appearance.AtmosphereVisuals;
        if (visuals == null)
        {
            return 0;
        }
        double top = 0;
        // Only drawable layers count; with no visuals or no drawable layer the top is 0.
        foreach (var cloud in visuals.CloudLayers)
        {
            if (cloud.IsDrawable)
            {
                top = System.Math.Max(top, cloud.HighestExtentMetres);
            }
        }
        foreach (var haze in visuals.HazeLayers)
        {
            if (haze.IsDrawable)
            {
                top = System.Math.Max(top, haze.TopAltitudeMetres);
            }
        }
        return top;
    }

    // Mean cloud altitude, else the middle of the first haze layer, else a default height.
    private static double WeatherFocusAltitude(CelestialBody body)
    {
        var visuals = body.Appearance.AtmosphereVisuals;
        if (visuals == null)
        {
            return 1800;
        }
        if (visuals.CloudLayers.Count > 0)
        {
            double sum = 0;
            // Every cloud layer counts, drawable or not; layers at 1000 and 3000 give 2000.
            foreach (var cloud in visuals.CloudLayers)
            {
                sum += cloud.AltitudeMetres;
            }
            return sum / visuals.CloudLayers.Count;
        }
        if (visuals.HazeLayers.Count > 0)
        {
            var haze = visuals.HazeLayers[0];
            // e.g. a haze from 500 to 1500 gives 1000.
            return (haze.BaseAltitudeMetres + haze.TopAltitudeMetres) * 0.5;
        }
        return 1800;
    }

    private bool SaveDraft()
    {
        // The body identity is ensured before the draft is keyed and written.
        EnsureIdentity();
        try
        {
            // A cleared main picture also drops the close picture; a cleared close picture drops
            // only itself.
            _store.WriteBodyWorkspace(
                _request.ModId, WorkspaceTarget(_request.TargetBodyId), _model.Patch,
                _pictureCleared ? null : _pictureBytes, _pictureCleared || _closeCleared ? null : _closeBytes,
                AppliedLook(), _appliedLookArt,
                _heightMap.Bytes, _cloudMap.Bytes, _depthMap.Bytes, _parkedOverlayBytes,
                StudioState(), _gradientMap.Bytes, _ringMap.Bytes);
        }
        catch (Exception ex) when (ex is IOException or System.UnauthorizedAccessException or InvalidOperationException)
        {
            // On a write failure the dirty flag stays set, so the edits still count as unsaved.
            SetStatus(Loc.F("Draft not saved: {0}", ex.Message), true);
            return false;
        }
        _dirty = false;
        // The draft is marked pending only after a successful write.
        _draftPending = true;
        SetStatus(Loc.T("Draft saved. It is not part of the mod until you press APPLY."), false);
        return true;
    }

    private bool RefreshBodyCommitTarget(out int index)
    {
        index = -1;
        // The workspace is read again on each commit, so a write block set elsewhere stops this
        // one.
        var workspace = _store.ReadBodyWorkspace(_request.ModId, WorkspaceTarget(_request.TargetBodyId));
        if (workspace.WriteBlocked)
        {
            SetStatus(workspace.Notice, true);
            return false;
        }
        _installed = _store.List();
        // The installed list is reloaded, so a mod removed while the editor was open is noticed
        // here.
        var mod = _installed.FirstOrDefault(candidate => candidate.Manifest.Id == _request.ModId);
        if (mod == null)
        {
            SetStatus(Loc.T("The mod was removed while the editor was open. The body was not saved."), true);
            return false;
        }
        // TryLocate gives the body's index within the scope's bodies; a negative index is how
        // ApplyNow knows to append.
        if (!BodyStudioEditTarget.TryLocate(
            ScopeBodies(mod.Manifest), _request.TargetBodyId, _request.ExistingPatch,
            CandidateId(), out index, out var message))
        {
            SetStatus(message, true);
            return false;
        }
        // _mod and text assets are updated only once every check has passed.
        _mod = mod;
        _textAssets = _store.ReadAllTextAssets(_request.ModId);
        return true;
    }

    private bool TargetBodyIsProtected()
    {
        if (EditsStarSystem)
        {
            // In a star system, only a body without an effective parent is protected.
            return _model.EffectiveNode("parentId") == null;
        }
        // Outside star systems the home body is also protected: the manifest's HomeBodyId, else
        // "earth", compared ordinally.
        return string.Equals(_targetBodyId, _mod.Manifest.HomeBodyId ?? "earth", StringComparison.Ordinal)
            || _model.EffectiveNode("parentId") == null;
    }

    private void ToggleBodyRemoval()
    {
        if (string.IsNullOrWhiteSpace(_targetBodyId) || TargetBodyIsProtected())
        {
            return;
        }
        var manifest = _mod.Manifest;
        // A body already removed is restored at once, with no confirmation.
        if (ScopeRemoved(manifest).Contains(_targetBodyId))
        {
            SetBodyRemoved(false);
            return;
        }
        if (EditsStarSystem)
        {
            ConfirmSystemBodyRemoval();
            return;
        }
        var closure = BodyCatalogRemoval.Closure(HomeRemovalBodies(), [_targetBodyId]);
        // The closure holds the target as well, so companions are one fewer; Math.Max keeps an
        // empty closure at 0.
        int removedWithIt = Math.Max(0, closure.Count - 1);
        int attachedStructures = Catalogs.Structures.All.Count(structure => closure.Contains(structure.BodyId));
        // When _composition has no effective value, the prompt says the definition is deleted;
        // otherwise it says the bodies are hidden and can be restored.
        bool stockBody = _composition?.Effective == null;
        string companions = removedWithIt == 0 ? ""
            : stockBody
                ? Loc.P(removedWithIt, " {0} other body will be removed with it.", " {0} other bodies will be removed with it.")
                : Loc.P(removedWithIt, " {0} other body will be hidden with it.", " {0} other bodies will be hidden with it.");
        if (attachedStructures > 0)
        {
            companions += Loc.P(attachedStructures, " {0} attached structure will also be hidden.", " {0} attached structures will also be hidden.");
        }
        string prompt = stockBody
            ? Loc.F("Remove \"{0}\" from this mod?", _model.DisplayValue("name")) + companions
                + Loc.T(" This mod adds it, so its definition is deleted and cannot be restored.")
            : Loc.F("Remove \"{0}\" whenever this mod is enabled?", _model.DisplayValue("name")) + companions
                + Loc.T(" You can restore the body from the stock-body picker.");
        UiModal.Confirm(_uiLayer ?? (Node)_host, Loc.T("REMOVE BODY"), prompt, Loc.T("REMOVE BODY"),
            () => SetBodyRemoved(true), true);
    }

    private List<BodyDef> HomeRemovalBodies()
    {
        var bodies = new Dictionary<string, BodyDef>(StringComparer.Ordinal);
        // With ReplaceSolarSystem the stock catalog is left out entirely.
        IReadOnlyList<BodyDef> stock = _mod.Manifest.ReplaceSolarSystem
            ? Array.Empty<BodyDef>()
            : SolarSystem.DefaultCatalog();
        foreach (var body in stock)
        {
            bodies[body.Id] = body;
        }
        foreach (var body in CurrentComparisonBodies(null))
        {
            // Comparison bodies overwrite stock bodies with the same ordinal id.
            bodies[body.Id] = body;
        }
        return bodies.Values.ToList();
    }

    private void ConfirmSystemBodyRemoval()
    {
        var composition = StarSystemEditing.ComposedBodies(_installed, EnabledIds(), _mod.Manifest, _systemId);
        var swept = StarSystemEditing.RemovedWith(composition, _targetBodyId)
            .Where(body => !body.IsBarycenter)
            .Select(body => body.Name)
            .ToList();
        string sweptText = swept.Count switch
        {
            0 => "",
            1 => Loc.F(" {0}, which orbits it, goes too.", swept[0]),
            <= 6 => Loc.F(" Everything orbiting it goes too: {0}.", string.Join(", ", swept)),
            _ => Loc.F(" Everything orbiting it goes too: {0} and {1} more.", string.Join(", ", swept.Take(6)), swept.Count - 6)
        };
        string prompt = Loc.F("Remove \"{0}\" from {1} whenever this mod is enabled?",
            _model.DisplayValue("name"), ScopeSystemName()) + sweptText
            + Loc.T(" You can restore it from the system's page in the mod editor.");
        UiModal.Confirm(_uiLayer ?? (Node)_host, Loc.T("REMOVE BODY"), prompt, Loc.T("REMOVE BODY"),
            () => SetBodyRemoved(true), true);
    }

    private void SetBodyRemoved(bool removed)
    {
        // Refreshing first makes the commit below compare against the current manifest on disk.
        if (string.IsNullOrWhiteSpace(_targetBodyId) || !RefreshBodyCommitTarget(out _))
        {
            return;
        }
        if (EditsStarSystem)
        {
            SetSystemBodyRemoved(removed);
            return;
        }
        string id = _targetBodyId;
        var manifest = _mod.Manifest;
        IReadOnlyList<string> wholeChangedBodies = Array.Empty<string>();
        if (removed)
        {
            // Removing a body takes its family with it; restoring prunes only the clicked id.
            var edit = BodyCatalogRemoval.RemoveWithFamily(
                ScopeBodies(manifest),
                ScopeRemoved(manifest),
                HomeRemovalBodies(),
                id,
                _composition?.Effective != null);
            manifest = WithScope(manifest, edit.Patches, edit.RemovedIds);
            wholeChangedBodies = edit.Dropped;
        }
        else
        {
            var retained = ScopeRemoved(manifest);
            // Restoring removes every copy of the id from the removed list; the bodies array is
            // copied unchanged.
            retained.RemoveAll(candidate => candidate == id);
            manifest = WithScope(manifest, (JsonArray)ScopeBodies(manifest).DeepClone(), retained);
        }
        if (!CommitManifestGuarded(_mod.Manifest, manifest, out string error, false))
        {
            // When the commit fails, no assets are deleted and the editor stays open.
            SetStatus((removed ? Loc.F("Not removed: {0}", error) : Loc.F("Not restored: {0}", error)), true);
            return;
        }
        if (removed)
        {
            // Bodies dropped with it lose their assets and drafts too.
            DeleteBodyAssets(id);
            // The target's own assets were already deleted above, so its id is skipped here.
            foreach (var changed in wholeChangedBodies)
            {
                if (changed != id)
                {
                    DeleteBodyAssets(changed);
                }
            }
        }
        _dirty = false;
        // After a removal or a restore the studio closes and goes back to the mods scene.
        _host.GetTree().ChangeSceneToFile("res://scenes/mods.tscn");
    }

    private void DeleteBodyAssets(string globalId)
    {
        // Every asset of a body is stored under its sprite key, not its global id.
        string key = SpriteKey(globalId);
        _store.DeleteBodySprite(_request.ModId, key);
        _store.DeleteBodyClosePicture(_request.ModId, key);
        _store.DeleteBodyLiquidMap(_request.ModId, key);
        DeleteBodyArtMaps(key);
        if (globalId == _targetBodyId)
        {
            // The edited body's draft is overwritten with all-null fields under the workspace key
            // the request uses.
            _store.WriteBodyWorkspace(_request.ModId, WorkspaceTarget(_request.TargetBodyId), null, null, null, null, null, null, null, null, null, null, null, null);
            return;
        }
        try
        {
            // Other bodies' drafts are keyed by global id; an InvalidOperationException is ignored
            // so the rest still run.
            _store.WriteBodyWorkspace(_request.ModId, globalId, null, null, null, null, null, null, null, null, null, null, null, null);
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void SetSystemBodyRemoved(bool removed)
    {
        string id = _targetBodyId;
        string systemId = _systemId;
        var manifest = _mod.Manifest;
        // Whether the layer writes the whole system is checked before the commit, against the old
        // manifest.
        bool wholeSystem = StarSystemEditing.WritesWholeSystem(StarSystemEditing.Layer(manifest, systemId));
        // The composition before removal is kept so RemovedWith can still find the bodies orbiting
        // the removed one.
        var prior = removed
            ? StarSystemEditing.ComposedBodies(_installed, EnabledIds(), manifest, systemId)
            : Array.Empty<BodyDef>();
        var next = removed
            ? StarSystemEditing.RemoveBody(manifest, systemId, id, prior, ScopeBaseBodies)
            : StarSystemEditing.RestoreBody(manifest, systemId, id, ScopeBaseBodies);
        if (!CommitManifestGuarded(manifest, next, out string error, false))
        {
            SetStatus((removed ? Loc.F("Not removed: {0}", error) : Loc.F("Not restored: {0}", error)), true);
            return;
        }
        // Assets are deleted only when the layer does not write the whole system.
        if (removed && !wholeSystem)
        {
            DeleteBodyAssets(id);
            foreach (var swept in StarSystemEditing.RemovedWith(prior, id))
            {
                DeleteBodyAssets(swept.Id);
            }
        }
        _dirty = false;
        _host.GetTree().ChangeSceneToFile("res://scenes/mods.tscn");
    }

    private void Apply()
    {
        // ApplyNow is passed as the callback; when the confirm returns true it has taken the flow
        // over, so Apply stops here.
        if (ConfirmApplyDroppingParkedClouds(ApplyNow))
        {
            return;
        }
        ApplyNow();
    }

    private void ApplyNow()
    {
        EnsureIdentity();
        if (!RefreshBodyCommitTarget(out int bodyIndex))
        {
            return;
        }
        // Evaluation rebuilds the candidate; a null candidate means validation failed.
        EvaluateNow();
        if (_candidate == null)
        {
            _tab = ValidationTab;
            RebuildWorkspace();
            // The first validation message is shown; without one, the user is pointed to the
            // VALIDATION tab.
            SetStatus(_validation.Count > 0 ? Loc.F("Not applied: {0}", _validation[0]) : Loc.T("Not applied: fix the errors in VALIDATION."), true, true);
            return;
        }
        var manifest = _mod.Manifest;
        var bodies = (JsonArray)ScopeBodies(manifest).DeepClone();
        // The patch is deep-cloned so the manifest never shares nodes with the live model.
        var body = _model.Patch.DeepClone().AsObject();
        if (bodyIndex >= 0)
        {
            bodies[bodyIndex] = body;
        }
        else
        {
            AotJson.Add(bodies, body);
        }
        WriteBinaryMemberOverrides(bodies, _candidate.Id, PendingBinaryMemberIds(_candidate));
        var removed = ScopeRemoved(manifest);
        // Applying a body removes its id from the removed list, so a hidden body shows again.
        removed.RemoveAll(id => id == _candidate.Id);
        var next = WithScope(manifest, bodies, removed);
        try
        {
            CommitApply(manifest, bodies, body, removed, next, bodyIndex);
        }
        catch (Exception ex) when (ex is IOException or System.UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            SetStatus(Loc.F("Not applied: {0}", ex.Message), true, true);
        }
    }
}
