/*
 * Keeps a planet's atmosphere and surface overlays in step with the camera: relief lighting on the
 * limb material, the atmosphere halo, surface plumes, haze bands, cloud layers and whole-body
 * cloud cover, plus zoom fades and the view-change test used for repaints. Each Update method
 * reads the shared Body, CameraZoom, BodyWorldPos, WorldOrigin and _light state and creates its
 * child node under _host on first need. When a layer should not show, the node is hidden rather
 * than freed. Nodes are placed in host-local space as the body's offset from WorldOrigin minus
 * _host.Position. Haze and cloud node lists are freed and rebuilt when the Body reference changes,
 * and Draw times DrawBody before feeding the swap fade.
 */
using System;
using System.Diagnostics;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

internal sealed partial class PlanetVisualController
{
    /// <summary>
    /// Without a normal map, or before a picture size has been painted, relief is switched off only
    /// if it is currently on, so an already-off material is not rewritten each frame.
    /// </summary>
    private void UpdateRelief(PlanetLimbMaterial material, Texture2D? normals)
    {
        if (normals is null || _paintedPictureSize.X <= 0)
        {
            if (material.ReliefEnabled)
                material.SetRelief(null, default, 0f, default, 0f, default, 0f);

            return;
        }

        var picture = Body!.Appearance.Picture;
        // The light angle is moved into the picture's frame by subtracting its rotation, e.g.
        // light at 1.0 rad on a picture rotated 0.3 rad gives 0.7 rad. The live light comes first,
        // then the star's day-cycle angle when unlit relief follows the star, then a fixed
        // fallback angle.
        var angle = _light.Enabled
            ? _light.AngleRad - picture.RotationRad
            : ReliefFollowsStarUnlit()
                ? BodyDayCycle.LightAngle(Body, SimulationTime, LightSources, BodyMotion) - picture.RotationRad
                : BodyDayCycle.FallbackStarAngleRad;
        var (lx, ly, lz) = GarleZa.Engine.ReliefNormals.LightVector(angle);
        // The terminator term is 0.5 only when the light is on with its terminator flag set and
        // the picture does not already hold normals.
        var terminator = _light.Enabled && _light.Terminator && !picture.ReliefHoldsNormals;
        var relief = picture.ReliefStrength;
        material.SetRelief(normals, _paintedPictureSize, (float)relief,
            new Vector3((float)lx, (float)ly, (float)lz),
            terminator ? 0.5f : 0f, ReliefUvScale(picture),
            picture.UsesPlanarMapping ? 0f : (float)(0.5 * Math.Clamp(picture.Cutout, 1e-6, 1.0)));
    }

    /// <summary>
    /// Width is half the clamped cutout times the envelope's equatorial radius over the plane half
    /// height, with height scaled by the aspect. For example, cutout 1, equatorial radius 1100 and
    /// radius 1000 give a width of 0.55; an aspect of 0.9 makes the height 0.495.
    /// </summary>
    private Vector2 ReliefUvScale(BodyPicture picture)
    {
        var cutout = 0.5 * Math.Clamp(picture.Cutout, 1e-6, 1.0);
        // Planar pictures scale against the tallest surface point and others against the body
        // radius, each held at least 1 so the division stays finite.
        var planeHalfHeight = picture.UsesPlanarMapping
            ? Math.Max(Body!.MaxSurfaceRadius, 1)
            : Math.Max(Body!.Radius, 1);
        var envelope = BodyGlowEllipse.For(Body);
        var width = cutout * envelope.EquatorialRadius / planeHalfHeight;
        return new Vector2((float)width, (float)(width * envelope.Aspect));
    }

    // Light direction and twilight feed the halo; alpha, position, rotation and scale are only
    // written when they change.
    private void UpdateAtmosphereHalo()
    {
        // Stars and a probe-hidden halo only get their existing node hidden.
        if (IsStar || PerfProbe.Hidden("halo"))
        {
            if (_atmoHalo?.Visible ?? false) _atmoHalo.Visible = false;
            return;
        }

        // The gradient look is rebuilt only when the Appearance reference changes, and a null look
        // falls back to the appearance's own halo reach and colour.
        if (!ReferenceEquals(_gradientLookAppearance, Body!.Appearance))
        {
            _gradientLookAppearance = Body.Appearance;
            _gradientLook = AtmosphereGradientLook.For(Body);
        }
        var lut = _gradientLook;
        var reach = lut?.Reach ?? Body.Appearance.HaloReach;
        // Screen half-diagonal in world metres.
        var viewHalfDiagonal = _host.GetViewportRect().Size.Length() * 0.5 / CameraZoom;
        var alpha = HaloViewAlpha(viewHalfDiagonal);
        // Drawable is the body radius in screen pixels; below 10 px, at zero alpha, or with
        // neither a halo nor a gradient, the halo is hidden.
        var drawable = Body.Radius * CameraZoom;
        if ((!Body.Appearance.HasHalo && lut is null) || alpha <= 0f || drawable < 10)
        {
            if (_atmoHalo?.Visible ?? false) _atmoHalo.Visible = false;
            return;
        }

        // Created once, drawn behind its parent and moved to child index 0 so it sits under the
        // host's other children.
        if (_atmoHalo is null)
        {
            _atmoHalo = new AtmosphereHaloVisual { ShowBehindParent = true };
            _host.AddChild(_atmoHalo);
            _host.MoveChild(_atmoHalo, 0);
        }
        var envelope = BodyGlowEllipse.For(Body);
        var aspect = envelope.Aspect;
        var rotation = Body.Appearance.Picture?.RotationRad ?? 0;
        var inner = HaloInner();
        // Configure runs only when the body or the cached inner depth changes. With a gradient
        // strip the tint is white, and the reach is passed as a third, e.g. 300 becomes 100.
        if (!ReferenceEquals(_atmoHaloBody, Body) || _atmoHaloConfiguredInner != inner)
        {
            _atmoHaloBody = Body;
            _atmoHaloConfiguredInner = inner;
            _atmoHalo.Configure(lut is not null ? Colors.White : ColorFromAARRGGBB(Body.Appearance.AtmosphereColor),
                (float)(reach / 3.0), (float)aspect, (float)inner);
        }
        _atmoHalo.SetGradient(lut?.Strip, (float)(lut?.Opacity ?? 1.0));
        var viewport = _host.GetViewportRect().Size;
        // The tail depends on drawable size and the larger viewport side, and is quantised before
        // it is set.
        _atmoHalo.SetTail(QuantizedTail(HaloProfile.Tail(drawable, Math.Max(viewport.X, viewport.Y))));

        var originOffset = BodyWorldPos - WorldOrigin;
        Vector2 localPosition;
        float rotation2;
        Vector2 scale;
        Color color;
        // Above 512 px on screen the halo switches from the body-anchored quad to a camera-centred
        // projection.
        if (drawable > 512)
        {
            // Large on screen: a camera-centred quad projected around the view; smaller bodies
            // keep the body-anchored, scaled quad below.
            var viewCenter = CameraScenePosition();
            // The camera is expressed relative to the body before projecting. A null result means
            // nothing noticeable falls in view, so the halo is hidden and the frame ends here.
            var noticeable = MapHaloProjection.AroundCamera(
                new Vec2D(viewCenter.X - originOffset.X, viewCenter.Y - originOffset.Y),
                viewHalfDiagonal * HaloQuadMargin, envelope.EquatorialRadius, aspect, rotation,
                reach, inner);
            if (noticeable is null)
            {
                if (_atmoHalo.Visible) _atmoHalo.Visible = false;
                return;
            }
            _atmoHalo.SetMapProjection(noticeable);
            // The projected quad sits at the camera with no rotation or scale of its own, since
            // the projection already carries them.
            localPosition = viewCenter - _host.Position;
            rotation2 = 0f;
            scale = Vector2.One;
        }
        else
        {
            _atmoHalo.SetMapProjection(null);
            localPosition = new Vector2((float)originOffset.X, (float)originOffset.Y) - _host.Position;
            rotation2 = (float)rotation;
            // The anchored quad is scaled to three equatorial radii, e.g. 1000 m gives 3000.
            scale = Vector2.One * (float)(envelope.EquatorialRadius * 3.0);
        }
        color = new Color(1f, 1f, 1f, alpha);
        _atmoHalo.SetLight(_light, rotation);
        _atmoHalo.SetTwilight(Body);

        if (!_atmoHalo.Visible) _atmoHalo.Visible = true;
        if (_atmoHalo.Modulate != color) _atmoHalo.Modulate = color;
        if (_atmoHalo.Position != localPosition) _atmoHalo.Position = localPosition;
        if (_atmoHalo.Rotation != rotation2) _atmoHalo.Rotation = rotation2;
        if (_atmoHalo.Scale != scale) _atmoHalo.Scale = scale;
    }

    // Tail snapped to 1/256 steps.
    internal static float QuantizedTail(double tail) => (float)(Math.Round(tail * 256.0) / 256.0);

    // Cached per body and terrain version rather than read every frame.
    private double HaloInner()
    {
        // HaloInnerDepth is read again only when the terrain version or the body reference
        // changes.
        if (_atmoHaloTerrainVersion != Body!.TerrainVersion || !ReferenceEquals(_atmoHaloInnerBody, Body))
        {
            _atmoHaloTerrainVersion = Body.TerrainVersion;
            _atmoHaloInnerBody = Body;
            _atmoHaloInner = Body.HaloInnerDepth;
        }
        return _atmoHaloInner;
    }

    /// <summary>
    /// The negated comparison also sends a NaN top altitude to full alpha, not only zero or
    /// negative values.
    /// </summary>
    private float HaloViewAlpha(double viewHalfDiagonal)
        => !(Body!.AtmosphereTopAltitude > 0.0)
            ? 1f
            : PlanetLimbMaterial.ViewFade(Body, viewHalfDiagonal, SkyFill);

    // Surface plumes. `PlumeClockOverride` drives them from an external clock
    // instead of simulation time.
    public double? PlumeClockOverride { get; set; }

    // Developer overrides: hide all plumes, force them all active, or replace
    // simulation time as the plume clock. All default off.
    public bool PlumePreviewAllActive { get; set; }
    /// <summary>
    /// Without a plume layer yet, these report 0 plumes, 0 pixels and a rate of 1.
    /// </summary>
    public int VisiblePlumeCount => _plumeLayer?.VisibleCount ?? 0;
    public double PlumeCoveredPixels => _plumeLayer?.CoveredPixels ?? 0;
    public double PlumeSimRate => _plumeLayer?.SimRate ?? 1.0;
    /// <summary>
    /// Static, so these developer switches apply to every controller at once.
    /// </summary>
    internal static bool DevPlumesHidden { get; set; }
    internal static bool DevPlumesAllActive { get; set; }
    internal static double? DevPlumeClock { get; set; }
    public double PlumeUpdateMicros { get; private set; }

    /// <summary>
    /// PlumeUpdateMicros is an exponential moving average with weight 0.05: a previous value of 100
    /// µs and a new sample of 200 µs give 105.
    /// </summary>
    private void UpdatePlumes()
    {
        using var _ = PerfProbe.Measure("PlanetVisual.Plumes");
        var t0 = Stopwatch.GetTimestamp();
        UpdatePlumeLayer();
        var us = (Stopwatch.GetTimestamp() - t0) * 1e6 / Stopwatch.Frequency;
        PlumeUpdateMicros += (us - PlumeUpdateMicros) * 0.05;
    }

    // The wall-clock delta since the last update is passed to the layer alongside the plume clock.
    private void UpdatePlumeLayer()
    {
        // Wall time is in seconds. The NaN sentinel gives a zero delta on the first call and
        // negative steps are clamped to zero. The timestamp is stored before any early return, so
        // hidden frames do not build up a large delta.
        var wall = Godot.Time.GetTicksUsec() * 1e-6;
        var wallDelta = double.IsNaN(_plumeLastWall) ? 0 : Math.Max(0, wall - _plumeLastWall);
        _plumeLastWall = wall;
        var plumes = Body?.Appearance.SurfacePlumes;
        // Plumes hide when the body is under 30 px in radius, the host is not visible in the tree,
        // or any preview or dev switch hides them.
        if (plumes is null || !plumes.IsDrawable || PerfProbe.Hidden("plumes") ||
            DevPlumesHidden || IsStar || Body!.Radius * CameraZoom < 30 || !_host.IsVisibleInTree())
        {
            _plumeLayer?.HideAll();
            return;
        }

        _plumeLayer ??= new SurfacePlumeLayer(_host);
        var camera = CameraScenePosition();
        var viewportSize = _host.GetViewportRect().Size;
        var localRadius = viewportSize.Length() * 0.5 / CameraZoom;
        // The plume clock prefers PlumeClockOverride, then DevPlumeClock, then SimulationTime. A
        // non-negative PlumePreviewIndex takes priority over DevPlumeSolo.
        _plumeLayer.Update(Body, BodyWorldPos - WorldOrigin, camera, CameraZoom, localRadius, _light,
            PlumeClockOverride
                ?? DevPlumeClock
                ?? SimulationTime,
            wallDelta, PlumePreviewAllActive || DevPlumesAllActive,
            PlumePreviewIndex >= 0 ? PlumePreviewIndex : DevPlumeSolo);
    }

    private void UpdateHazeLayers()
    {
        // A probe-hidden haze is treated as no haze, so existing layers take the hide path below.
        var haze = PerfProbe.Hidden("haze") ? null : Body?.Appearance.AtmosphereVisuals;
        // A new body frees every haze node so none keep the previous body's configuration.
        if (!ReferenceEquals(Body, _hazeLayersBody))
        {
            foreach (var layer in _hazeLayers)
                layer.QueueFree();
            _hazeLayers.Clear();
            _hazeLayersBody = Body;
        }

        // Besides the data checks, haze draws only when the body sits exactly at world (0, 0) and
        // the zoom is at least HazeMinCameraZoom.
        if (haze is null || !haze.IsDrawable || haze.HazeLayers.Count == 0 ||
            PerfProbe.DisableCloudLayer || BodyWorldPos.X != 0 || BodyWorldPos.Y != 0 ||
            CameraZoom < HazeMinCameraZoom)
        {
            foreach (var layer in _hazeLayers)
                if (layer.Visible) layer.Visible = false;
            return;
        }

        var originOffset = BodyWorldPos - WorldOrigin;
        var dx = CameraLocalPosition().X - originOffset.X;
        var dy = CameraLocalPosition().Y - originOffset.Y;
        // With the camera on the body centre the sight angle is undefined, so every layer is
        // hidden.
        if (dx * dx + dy * dy < 1e-6)
        {
            foreach (var layer in _hazeLayers)
                if (layer.Visible) layer.Visible = false;
            return;
        }

        // Nodes are appended in data order, so node index i always pairs with haze layer i. The
        // seed is built from the body and layer ids, so it does not change between frames.
        while (_hazeLayers.Count < haze.HazeLayers.Count)
        {
            var index = _hazeLayers.Count;
            var data = haze.HazeLayers[index];
            var layer = new AtmosphericHazeVisual { ZIndex = 2 };
            layer.Configure(Body!, data, ColorFromAARRGGBB(data.Color),
                StableStyleSeed(Body!.Id + "-haze-" + data.Id));
            _host.AddChild(layer);
            _hazeLayers.Add(layer);
        }

        var sightAngle = Math.Atan2(dy, dx);
        // The half width used is 0.6 of the viewport width converted to metres.
        var viewHalfWidth = _host.GetViewportRect().Size.X * 0.6 / CameraZoom;
        for (var index = 0; index < _hazeLayers.Count; index++)
        {
            var layer = _hazeLayers[index];
            var data = haze.HazeLayers[index];
            var thickness = Body!.Radius;
            // Mid altitude is halfway through the band, e.g. base 2000 m and top 6000 m give 4000
            // m.
            var midAltitude = data.BaseAltitudeMetres + (data.TopAltitudeMetres - data.BaseAltitudeMetres) * 0.5;
            var halfAngle = AtmosphericHazeGeometry.HalfAngle(thickness + midAltitude, viewHalfWidth);
            var inner = AtmosphericHazeGeometry.InnerRadius(thickness + data.BaseAltitudeMetres, halfAngle);
            // A layer hides when the span from its inner radius to its top radius misses the
            // radial range the viewport covers.
            if (!data.IsDrawable || !_viewportRadialRange.Overlaps(inner, thickness + data.TopAltitudeMetres))
            {
                if (layer.Visible) layer.Visible = false;
                continue;
            }

            layer.SetView(sightAngle, viewHalfWidth, SimulationTime);
            var anchor = layer.AnchorBodyLocal;
            if (!layer.Visible) layer.Visible = true;
            var localPosition = new Vector2(
                (float)(originOffset.X + anchor.X), (float)(originOffset.Y + anchor.Y)) - _host.Position;
            if (layer.Position != localPosition) layer.Position = localPosition;
            // The fade is linear from 0 at the minimum zoom to 1 at twice it, e.g. a minimum of
            // 0.01 and zoom 0.015 give 0.5.
            var fade = Math.Clamp((CameraZoom - HazeMinCameraZoom) / HazeMinCameraZoom, 0.0, 1.0);
            var day = (float)BodyDayCycle.DayFactorAt(ref _light, Math.Cos(sightAngle), Math.Sin(sightAngle),
                BodyDayCycle.CloudLift(data.TopAltitudeMetres * 0.5, thickness));
            // Day brightness is snapped to 1/255 steps, so small drifts do not produce a new
            // Modulate each frame.
            day = Mathf.Round(day * 255f) / 255f;
            var color = new Color(day, day, day, (float)fade);
            if (layer.Modulate != color) layer.Modulate = color;
        }
    }

    public double SimulationTime { get; set; }
    public IBodyMotionSource? BodyMotion { get; set; }
    /// <summary>
    /// Cloud cover only needs a non-star body that CloudCoverLayer accepts; it is hidden otherwise.
    /// </summary>
    private void UpdateCloudCover()
    {
        if (Body is null || IsStar || PerfProbe.DisableCloudLayer ||
            !CloudCoverLayer.Applies(Body))
        {
            _cloudCover?.Hide();
            return;
        }

        if (_cloudCover is null)
            _cloudCover = new CloudCoverLayer(_host, 1);

        // Bodies with water put the cover at ZIndex 21 and others at 1.
        _cloudCover.ZIndex = Body.Water is not null ? 21 : 1;
        var originOffset = BodyWorldPos - WorldOrigin;
        var localPosition = new Vector2((float)originOffset.X, (float)originOffset.Y) - _host.Position;
        var rotation = CloudCoverLayer.EquatorAngle(Body);
        var drawable = Body.Radius * CameraZoom;
        // The final argument says whether the viewport's radial range reaches the larger of the
        // body radius and the glow's equatorial radius.
        _cloudCover.Update(Body, localPosition,
            Body.Radius, (float)rotation, drawable, SimulationTime, _light, rotation,
            _viewportRadialRange.Overlaps(
                0, Math.Max(Body.Radius, BodyGlowEllipse.For(Body).EquatorialRadius)));
    }

    // One ZIndex=3 child node per cloud layer, created on demand and hidden
    // while it isn't drawable or the camera is below the stack's minimum zoom.
    private void UpdateCloudLayers()
    {
        var atmosphere = Body?.Appearance.AtmosphereVisuals;
        // Same body-change rule as the haze: the old body's cloud nodes are freed before new ones
        // are built.
        if (!ReferenceEquals(Body, _cloudLayersBody))
        {
            foreach (var layer in _cloudLayers)
                layer.QueueFree();
            _cloudLayers.Clear();
            _cloudLayersBody = Body;
        }

        // As with haze, cloud layers draw only for a body exactly at world (0, 0).
        if (atmosphere is null || !atmosphere.IsDrawable ||
            PerfProbe.DisableCloudLayer ||
            (BodyWorldPos.X == 0 && BodyWorldPos.Y == 0) == false)
        {
            foreach (var layer in _cloudLayers)
                if (layer.Visible) layer.Visible = false;
            return;
        }

        var originOffset = BodyWorldPos - WorldOrigin;
        var dx = CameraLocalPosition().X - originOffset.X;
        var dy = CameraLocalPosition().Y - originOffset.Y;
        if (dx * dx + dy * dy < 1e-6)
        {
            foreach (var layer in _cloudLayers)
                if (layer.Visible) layer.Visible = false;
            return;
        }

        while (_cloudLayers.Count < atmosphere.CloudLayers.Count)
        {
            var index = _cloudLayers.Count;
            var data = atmosphere.CloudLayers[index];
            var layer = new CloudLayerVisual { ZIndex = 3 };
            layer.Configure(Body!, data, ColorFromAARRGGBB(data.Color),
                ColorFromAARRGGBB(data.BaseColor),
                StableStyleSeed(Body!.Id + "-clouds-" + data.Id));
            _host.AddChild(layer);
            _cloudLayers.Add(layer);
        }

        var sightAngle = Math.Atan2(dy, dx);
        var viewport = _host.GetViewportRect().Size;
        var stackMinZoom = atmosphere.CloudStackMinCameraZoom;
        for (var index = 0; index < _cloudLayers.Count; index++)
        {
            var layer = _cloudLayers[index];
            var data = atmosphere.CloudLayers[index];
            // Each layer is hidden on its own when its data is not drawable or the zoom is below
            // the stack's minimum.
            if (!data.IsDrawable || CameraZoom < stackMinZoom)
            {
                if (layer.Visible) layer.Visible = false;
                continue;
            }

            // Half the view width plus one and a half feature widths.
            var viewHalfWidth = viewport.X * 0.5 / CameraZoom
                + data.FeatureWidthMetres * 1.5;
            layer.SetView(sightAngle, viewHalfWidth, SimulationTime);
            layer.SetLight(_light);
            var anchor = layer.AnchorBodyLocal;
            if (!layer.Visible) layer.Visible = true;
            var localPosition = new Vector2(
                (float)(originOffset.X + anchor.X), (float)(originOffset.Y + anchor.Y)) - _host.Position;
            if (layer.Position != localPosition) layer.Position = localPosition;
            // Rotation and scale are reset because anchoring and orientation come entirely from
            // SetView.
            if (layer.Rotation != 0f) layer.Rotation = 0f;
            if (layer.Scale != Vector2.One) layer.Scale = Vector2.One;
            // Zoom fade: gone at stackMinZoom, full at 2x stackMinZoom, smoothstepped.
            var fadeBegin = stackMinZoom;
            var fadeEnd = stackMinZoom * 2.0;
            // fadeEnd exceeds fadeBegin only for a positive minimum zoom, so zero or negative
            // minimums give full opacity. For example, a minimum of 0.01 and zoom 0.0125 give t =
            // 0.25, which smoothsteps to 0.15625.
            var zoomFade = fadeEnd > fadeBegin
                ? Math.Clamp((CameraZoom - fadeBegin) / (fadeEnd - fadeBegin), 0.0, 1.0)
                : 1.0;
            zoomFade = zoomFade * zoomFade * (3.0 - 2.0 * zoomFade);
            var color = new Color(1f, 1f, 1f, (float)zoomFade);
            if (layer.Modulate != color) layer.Modulate = color;
        }
    }

    // Zoom-dependent surface-band fade: zero at the band's minimum zoom, full one octave beyond it.
    private float SurfaceBandZoomFade(BodySurfaceTexture cfg)
    {
        var ceiling = cfg.MinCameraZoom;
        // A zero, negative or NaN minimum zoom means no fade. Otherwise a minimum of 0.02 at zoom
        // 0.03 gives t = 0.5 and a fade of 0.5.
        if (!(ceiling > 0.0)) return 1f;
        var t = Math.Clamp((CameraZoom - ceiling) / (ceiling * 1.0), 0.0, 1.0);
        return (float)(t * t * (3.0 - 2.0 * t));
    }

    // Smoothstep from 0 to 1 as the body's radius on screen grows from one to
    // two viewport diagonals.
    private float HorizonLocalityFade()
    {
        if (Body is null)
            return 0f;

        // A zero, negative or non-finite zoom returns 0 before the division.
        if (!double.IsFinite(CameraZoom) || CameraZoom <= 0.0)
            return 0f;

        var viewportLength = _host.GetViewportRect().Size.Length();
        if (viewportLength <= 0f)
            return 1f; // no layout yet: don't gate it

        // Body radius on screen relative to the viewport diagonal, e.g. 3000 m at zoom 1 against a
        // 2000 px diagonal gives 1.5, so t = 0.5 and the fade is 0.5.
        var screenSize = Body.Radius * CameraZoom / viewportLength;
        var weight = Math.Clamp(screenSize - 1.0, 0.0, 1.0);
        return (float)(weight * weight * (3.0 - 2.0 * weight));
    }

    // Terrain changes invalidate the cached samples and force a repaint even
    // when the view is unchanged.
    public void InvalidateTerrain()
    {
        // -1 marks the cached sample count as stale.
        _cachedSamples = -1;
        InvalidateRepaint();
    }

    // Camera/body view comparison within sub-pixel tolerances; on any change
    // the new view is recorded and true is returned.
    private bool ViewChanged()
    {
        var camPos = CameraLocalPosition();
        var camRot = Camera is not null && Camera.IsInsideTree()
            ? (float)Camera.GlobalRotation : 0f;
        var viewport = _host.GetViewportRect().Size;
        // World-space change without a repaint must stay sub-pixel at any zoom.
        var viewEps = 0.5 / (CameraZoom > 1e-9 ? CameraZoom : 1e-9);
        // Zoom may drift by 1e-4 of its last value, camera and viewport by 0.25 units, and
        // rotation by 1e-4 rad, before the view counts as changed.
        var unchanged = Approx(WorldOrigin, _lastWorldOrigin, viewEps)
            && Approx(BodyWorldPos, _lastBodyWorldPos, viewEps)
            && Math.Abs(CameraZoom - _lastZoom) <= _lastZoom * 1e-4
            && camPos.DistanceSquaredTo(_lastCamPos) <= 0.25f * 0.25f
            && Math.Abs(camRot - _lastCamRot) <= 1e-4f
            && viewport.DistanceSquaredTo(_lastViewSize) <= 0.25f * 0.25f;
        if (unchanged) return false;
        // The recorded view becomes the baseline for the next comparison, so small drifts that
        // pass one at a time can add up before a change registers.
        _lastWorldOrigin = WorldOrigin;
        _lastBodyWorldPos = BodyWorldPos;
        _lastZoom = CameraZoom;
        _lastCamPos = camPos;
        _lastCamRot = camRot;
        _lastViewSize = viewport;
        return true;
    }

    /// <summary>
    /// Compares each axis separately, a square tolerance rather than a distance.
    /// </summary>
    private static bool Approx(Vec2D a, Vec2D b, double eps)
        => Math.Abs(a.X - b.X) <= eps && Math.Abs(a.Y - b.Y) <= eps;

    // Paint cost accounting: paints so far plus last and peak paint duration in milliseconds.
    public int PaintCount { get; private set; }
    public double LastPaintMs { get; private set; }
    public double MaxPaintMs { get; private set; }

    /// <summary>
    /// Timing is taken in finally, so LastPaintMs and the MaxPaintMs peak update even when DrawBody
    /// throws.
    /// </summary>
    public void Draw()
    {
        PaintCount++;
        _paintClock.Restart();
        try
        {
            DrawBody();
            // After DrawBody, so the swap fade sees this frame's picture.
            _swapFade.Observe(_drawnPicture, _drawnRect, _paintedFlatColour,
                Body is not null && !IsStar && Body.Water is null && BodyPictureVisible);
        }
        finally
        {
            LastPaintMs = _paintClock.Elapsed.TotalMilliseconds;
            if (LastPaintMs > MaxPaintMs) MaxPaintMs = LastPaintMs;
        }
    }
}
