using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Engine;

/// Planet rendering: visibility, repaint-on-zoom, the body node, its limb material and its backdrop visuals.
internal sealed partial class PlanetVisualController
{
    /// <summary>How opaque the dome's sky layer is: the planet's air colour standing up a fixed
    /// half-screen above its grazing camera, so the blend looks the same at any zoom. Drawn over the
    /// stars. Zero where the body carries no air.</summary>
    public static float SkyFillFor(CelestialBody body, Vec2D cameraBodyOffset,
                                   double viewportHeightPx, double zoomPxPerMetre)
    {
        Atmosphere atmosphere = body.Atmosphere;
        if (atmosphere is null || atmosphere.TopAltitude <= 0) return 0f;
        // Half the viewport height converted from px to metres and added to the camera's own
        // altitude, so the sampled air sits half a screen up at any zoom. For example, 1080 px at
        // 0.01 px/m raises the sample by 540 / 0.01 = 54,000 m. The 1e-11 floor keeps a zero zoom
        // from dividing by zero.
        double raised = body.AtmosphereAltitudeAt(cameraBodyOffset) + viewportHeightPx * 0.5 / Math.Max(zoomPxPerMetre, 1e-11);
        return (float)atmosphere.SkyOpacityAtAltitude(raised);
    }

    /// <summary>The per-layer sky parallax: each on-disk cloud/haze layer's share of the body depth.</summary>
    public static double SkyParallaxFor(CelestialBody body, Vec2D cameraBodyOffset, Godot.Vector2 viewportPx,
                                        double zoomPxPerMetre, float cameraRotation)
        => SkyParallax.For(body, cameraBodyOffset, viewportPx.X, viewportPx.Y, zoomPxPerMetre,
                           ScreenUpDotRadial(cameraBodyOffset, cameraRotation));

    /// <summary>The largest screen offset from the body scene anchor to a visible clear-sky layer,
    /// in px at zoom 1. The camera viewport rect is axis-aligned in scene coordinates; a rotated camera
    /// therefore has a larger radial footprint than its width or height alone.</summary>
    public static double ViewRadialHalfExtentFor(Vec2D cameraBodyOffset, Godot.Vector2 viewportPx,
                                                 double zoomPxPerMetre, float cameraRotation)
        => SkyParallax.ViewRadialHalfExtent(viewportPx.X, viewportPx.Y, zoomPxPerMetre,
                                            ScreenUpDotRadial(cameraBodyOffset, cameraRotation));

    private static double ScreenUpDotRadial(Vec2D cameraBodyOffset, float cameraRotation)
    {
        double length = cameraBodyOffset.Length;
        // A zero or NaN length counts as straight up (1.0).
        if (!(length > 0)) return 1.0;
        // Camera local up is (sin θ, −cos θ) in the same Y-down scene space as the body offset.
        double radialX = Mathf.Sin(cameraRotation) * cameraBodyOffset.X
                       - Mathf.Cos(cameraRotation) * cameraBodyOffset.Y;
        // Cosine between screen up and the outward radial: 1 when the camera's up points directly
        // away from the body.
        return radialX / length;
    }

    /// <summary>When true the visual draws nothing.</summary>
    public bool Suppressed { get; set; }

    /// <summary>Caller-owned.</summary>
    public Camera2D Camera { get; set; }

    // ----- a cave funnel's visible back walls -------------------
    private void DrawFunnelBackWalls(Vec2D bodyOffset, Godot.Color shallow, Godot.Color deep)
    {
        // Funnels on the terrain under all this, a crater body's rock included.
        Terrain t = Body.Terrain;
        while (t is CraterTerrain ring) t = ring.Inner;
        if (t is not CaveFunnelTerrain cave || _chainCount < 2) return;

        IReadOnlyList<CaveFunnel> funnels = cave.Funnels;
        for (int f = 0; f < funnels.Count; f++)
        {
            CaveFunnel funnel = funnels[f];
            double start = funnel.StartRad - funnel.FlareRad;
            double end = funnel.EndRad + funnel.FlareRad;
            // The mouth can sit across the seam; signed offsets steer it the short way round.
            double mouth = (start + end) * 0.5;
            // The centre sample is only read once _chainCount >= 2, which the guard above ensures.
            double centre = _chainAngles[_chainCount / 2];
            // Offset is the whole-turn shift between the mouth and its copy nearest the chain's
            // centre sample. Subtracting it moves the span into the chain's angle frame. For
            // example, a mouth at 6.2 rad with a centre at 0.1 gives an offset of about 2π, so the
            // span moves to just below zero.
            double offset = mouth - (centre + Angles.WrapPi(mouth - centre));
            start -= offset;
            end -= offset;
            // This test treats _chainAngles as ascending: the first and last samples bound the
            // drawn arc.
            if (end < _chainAngles[0] || start > _chainAngles[_chainCount - 1]) continue;

            // Only where the funnel actually holds a cave.
            bool holdsCave = false;
            for (int c = 0; c < _chainCount && !holdsCave; c++)
            {
                double angle = _chainAngles[c];
                // The cave test uses the unflared span, while the walls below are drawn across the
                // flared span.
                if (angle < funnel.StartRad - offset || angle > funnel.EndRad - offset) continue;
                if (_chain.VoidCountAt(c) > 0) holdsCave = true;
            }
            if (!holdsCave) continue;

            for (int c = 0; c < _chainCount - 1; c++)
            {
                double lo = _chainAngles[c], hi = _chainAngles[c + 1];
                if (hi < start || lo > end) continue;
                double rockLo = _chain.EnvelopeAt(c);
                double rockHi = _chain.EnvelopeAt(c + 1);
                double loY = Body.Radius + cave.Inner.HeightAt(lo, _paintMinPeriodRad);
                double hiY = Body.Radius + cave.Inner.HeightAt(hi, _paintMinPeriodRad);
                // At or below the rock at both ends, the inner terrain leaves no opening here.
                if (loY <= rockLo && hiY <= rockHi) continue;   // solid: no opening
                // Raising each end to at least the rock keeps the quad from folding over. An end
                // that is closed collapses to zero height, and its shade depth is 0.
                loY = Math.Max(loY, rockLo);
                hiY = Math.Max(hiY, rockHi);

                // From the rock envelope up to the inner terrain, shaded deeper with the opening's depth.
                DrawGradientQuad(
                    PointAt(lo, loY, bodyOffset), PointAt(hi, hiY, bodyOffset),
                    PointAt(hi, rockHi, bodyOffset), PointAt(lo, rockLo, bodyOffset),
                    shallow, shallow, CaveShade(shallow, deep, hiY - rockHi), CaveShade(shallow, deep, loY - rockLo));
            }
        }
    }

    /// <summary>The radial height midway between the roof and floor of a column's last void.</summary>
    private double EdgePinch(int column, int voidCount)
    {
        // The caller must pass voidCount >= 1; index voidCount - 1 is the column's last void.
        _chain.GetVoid(column, voidCount - 1, out double roof, out double floor, out _);
        return (roof + floor) * 0.5;   // mid-void
    }

    private static Godot.Color CaveShade(Godot.Color shallow, Godot.Color deep, double depth)
        => shallow.Lerp(deep, (float)Math.Clamp(depth / CaveShadeDepthMetres, 0, 1));

    private void BumpDrawnArcVersion()
        => _drawnArcVersion = System.Threading.Interlocked.Increment(ref _lastDrawnArcVersion);

    internal DrawnGroundArc DrawnGroundArcFor(CelestialBody body)
    {
        // The match is by reference. Another body, or arrays not yet filled, yield the default
        // arc.
        if (!ReferenceEquals(_drawnArcBody, body) || _drawnArcAngles is null || _drawnArcRadii is null)
            return default;

        return new DrawnGroundArc(_drawnArcAngles, _drawnArcRadii,
                                  _drawnArcAngles.Length, _drawnArcVersion);
    }

    private void ForgetDrawnGroundArc()
    {
        // If the arc is already forgotten, the version is not bumped again.
        if (_drawnArcBody is null) return;
        _drawnArcBody = null;
        BumpDrawnArcVersion();
    }

    // ----- what this body is, read off the data ------------------------------------------

    /// <summary>True for stellar kinds, which render through the star painter rather than the
    /// planet path.</summary>
    private bool IsStar => Body is not null && StarLook.IsStellarKind(Body.Kind);

    /// <summary>The picture to paint from, when the browser caller is previewing an unsaved pick;
    /// null paints the body's own paint ref.</summary>
    public Texture2D PictureTextureOverride { get; set; }

    /// <summary>The texture settled over the swap shader's backdrop: the browser's picked art, whose
    /// source rect is the selected region. Null on a game-mark swap, where the settled art is the
    /// body's own paint ref.</summary>
    public Texture2D SurfacePictureTextureOverride { get; set; }


    public void Process(double delta)
    {
        // A repaint request made here clears _hasPainted even while hidden, so the body repaints
        // once it shows.
        if (PendingSurfaceTextures.Count > 0 && CollectSettledSurfaceTextures()) InvalidateRepaint();
        // Visibility runs first: it refreshes _viewportRadialRange and _skyParallax, which the sky
        // shell reads later in the same frame. Hidden bodies skip every later step.
        if (!UpdateVisibility()) return;

        WatchGeneratedArt();
        // Sliding runs before the overlays because the accretion disk, black hole and sky shell
        // all subtract _host.Position.
        UpdateSlideOrRepaint();
        // Light comes before the limb material and sky shell, which both read _light.
        UpdateLight();
        UpdateLimbMaterial();
        _waterPlanet?.SetTime(SimulationTime);
        _star?.Animate();
        UpdateBlackHole();
        UpdateAccretionDisk();
        UpdateSkyShell();
        UpdateAtmosphereHalo();
        UpdatePlumes();
        UpdateHazeLayers();
        UpdateCloudLayers();
        UpdateCloudCover();
        WatchRingLight(delta);
    }

    /// <summary>Whole-body draw gating. Off-viewport bodies do not keep material, LOD, microfeature
    /// or lighting work alive.</summary>
    private bool UpdateVisibility()
    {
        if (Suppressed || Body is null || Body.IsBarycenter || CameraZoom <= 0
            || PerfProbe.DisablePlanetVisual)
        {
            if (_host.Visible) _host.Visible = false;
            return false;
        }

        bool show = VisualIntersectsViewport();
        // Only a change of state does work. Becoming visible forces a repaint, since the paint
        // went stale while hidden.
        if (_host.Visible == show) return show;

        _host.Visible = show;
        if (show) InvalidateRepaint();
        return show;
    }

    /// <summary>Low-cost overlap between this body's current visual extent and the rendered
    /// viewport polygon, in radial metres about **BodyWorldPos**. The body and viewport share the same
    /// camera-relative scene frame, so subtracting only the frame origin avoids duplicating
    /// celestial scale inside cancellation-sensitive subtractions.</summary>
    private bool VisualIntersectsViewport()
    {
        // The scratch array must hold at least as many points as ViewportWorldPoints returns.
        Godot.Vector2[] corners = ViewportWorldPoints();
        for (int i = 0; i < corners.Length; i++)
            _viewportRadialScratch[i] = new Vec2D(corners[i].X, corners[i].Y);

        Vec2D bodyOffset = BodyWorldPos - WorldOrigin;
        RadialViewportRange range =
            RadialViewportRange.FromConvexPolygon(bodyOffset, _viewportRadialScratch);
        _viewportRadialRange = range;
        _skyParallax = ComputeSkyParallax(bodyOffset);

        // The surface itself, up to its largest possible radius.
        if (range.Overlaps(0.0, Body.MaxSurfaceRadiusUpperBound)) return true;

        // The accretion disk, out to its cutoff.
        AccretionDiskDef accretion = Body.Accretion;
        if (accretion is not null
            && range.Overlaps(0.0, accretion.OuterRadiusMetres * 2.08))
        {
            return true;
        }

        if (IsStar)
        {
            StarLook starLook = StarPainter.LookFor(Body);
            // Glow is a screen reach, 21 px per glow unit, which is turned into metres by dividing
            // by the zoom. For example, glow 2 at 0.001 px/m reaches 42 px, or 42,000 m past the
            // radius.
            double glowMetres = 21.0 * starLook.Glow;

            // Stars reach out through their corona and glow, and any rings.
            double starBound = Math.Max(Body.Radius * starLook.ReachRadii,
                                        Body.Radius + glowMetres / CameraZoom);
            BodyRings starRings = Body.Appearance.Rings;
            if (starRings is not null && starRings.HasContent)
                starBound = Math.Max(starBound, Body.Radius * starRings.ResolvedOuter);

            return range.Overlaps(0.0, starBound);
        }

        double radius = Body.Radius;
        BodyRings rings = Body.Appearance.Rings;
        if (rings is not null && rings.HasContent
            && range.Overlaps(radius * rings.ResolvedInner, radius * rings.ResolvedOuter))
        {
            return true;
        }

        // This is the body radius in screen px. Sky and halo need at least 10 px and plumes at
        // least 30 px.
        double zoomPxPerBodyRadius = radius * CameraZoom;
        // The black-hole quad is 48 radii across, so its reach is 24 radii.
        if (Body.IsBlackHole && range.Overlaps(0, radius * 48.0 * 0.5)) return true;

        Atmosphere atmosphere = Body.Atmosphere;
        if (atmosphere is not null && atmosphere.TopAltitude > 0
            && zoomPxPerBodyRadius >= 10.0)
        {
            (double skyInnerMetres, double skyOuterMetres) = PlanetSkyVisual.RadialBounds(Body);
            RadialViewportRange skyRange = SkyViewportRange(range, bodyOffset);
            if (skyRange.Overlaps(skyInnerMetres, skyOuterMetres)) return true;
        }

        if (Body.Appearance.HasHalo && zoomPxPerBodyRadius >= 10.0)
        {
            Godot.Vector2 viewport = ((CanvasItem)_host).GetViewportRect().Size;
            double halfViewportPixels = viewport.Length() * 0.5;
            // The half viewport diagonal is converted into metres for the halo fade.
            if (HaloViewAlpha(halfViewportPixels / CameraZoom) > 0f)
            {
                BodyGlowEllipse glow = BodyGlowEllipse.For(Body);
                if (range.Overlaps(glow.PolarRadius * (1.0 - HaloInner()),
                                   glow.EquatorialRadius * (1.0 + Body.Appearance.HaloReach)))
                {
                    return true;
                }
            }
        }

        if (Body.Appearance.AtmosphereVisuals is { IsDrawable: true } visuals
            && !PerfProbe.DisableCloudLayer
            && BodyWorldPos.X == 0.0 && BodyWorldPos.Y == 0.0)
        {
            // Deep detail can push terrain above the body's nominal mean radius, so every layer's
            // bounds widen by the terrain's height bound.
            double zoom = CameraZoom;
            double maxTerrain = Body.Terrain.MaxAbsHeightUpperBound;

            foreach (BodyCloudLayer layer in visuals.CloudLayers)
            {
                if (!layer.IsDrawable || zoom < visuals.CloudStackMinCameraZoom) continue;
                // For example, a 2,000 m span with 300 m features widens the layer by 1,300 m each
                // way.
                double fieldMargin = Math.Abs(layer.SpanMetres) * 0.5
                                   + layer.FeatureHeightMetres;
                if (range.Overlaps(Math.Max(0.0, radius - maxTerrain + layer.AltitudeMetres - fieldMargin),
                                   radius + maxTerrain + layer.AltitudeMetres + fieldMargin))
                {
                    return true;
                }
            }

            foreach (BodyHazeLayer layer in visuals.HazeLayers)
            {
                if (!layer.IsDrawable) continue;
                if (range.Overlaps(Math.Max(0.0, radius - maxTerrain
                                                + layer.BaseAltitudeMetres),
                                   radius + maxTerrain + layer.TopAltitudeMetres)) return true;
            }
        }

        BodySurfacePlumes plumes = Body.Appearance.SurfacePlumes;
        // Plumes reach up to twice their maximum height above the highest terrain.
        if (plumes is not null && plumes.IsDrawable
            && zoomPxPerBodyRadius >= 30.0
            && range.Overlaps(radius - Body.Terrain.MaxAbsHeightUpperBound,
                              radius + Body.Terrain.MaxAbsHeightUpperBound + plumes.MaxHeightMetres * 2.0)) return true;

        return false;
    }

    /// <summary>The sky layers' parallax for the current camera position and rotation; 1 for stars
    /// and airless bodies.</summary>
    private double ComputeSkyParallax(Vec2D bodyOffset)
    {
        // A parallax of 1 pushes nothing outward.
        if (IsStar || Body.Atmosphere is not { TopAltitude: > 0 }) return 1.0;
        Godot.Vector2 screenOffset = CameraScenePosition();
        Camera2D cam = Camera;
        float cameraRotation = cam is not null && cam.IsInsideTree() ? cam.GlobalRotation : 0f;
        return SkyParallaxFor(Body,
            new Vec2D(screenOffset.X - bodyOffset.X, screenOffset.Y - bodyOffset.Y),
            ((CanvasItem)_host).GetViewportRect().Size, CameraZoom, cameraRotation);
    }

    /// <summary>The viewport corners pushed out from the camera by the sky parallax, as a radial
    /// range about the body. The shell renderer remains the final per-pixel sky-alpha authority.</summary>
    private RadialViewportRange SkyViewportRange(RadialViewportRange viewportRange, Vec2D bodyOffset)
    {
        double parallax = _skyParallax;
        // Values of 1 or less, and NaN, leave the plain viewport range.
        if (!(parallax > 1.0)) return viewportRange;

        Godot.Vector2 screenOffset = CameraScenePosition() - _host.Position;
        for (int i = 0; i < _viewportParallaxScratch.Length; i++)
        {
            Vec2D corner = _viewportRadialScratch[i];
            // Each corner is pushed away from the camera by the parallax. At 1.5, a corner 100 px
            // from the camera lands at 150.
            _viewportParallaxScratch[i] = new Vec2D(
                screenOffset.X + (corner.X - screenOffset.X) * parallax,
                screenOffset.Y + (corner.Y - screenOffset.Y) * parallax);
        }
        return RadialViewportRange.FromConvexPolygon(bodyOffset, _viewportParallaxScratch);
    }

    /// <summary>The active camera's node position; zero without a camera in the tree.</summary>
    private Godot.Vector2 CameraScenePosition()
    {
        Camera2D camera = Camera;
        return camera is not null && camera.IsInsideTree()
            ? camera.Position
            : Godot.Vector2.Zero;
    }

    // ----- size tracking -----------------------------------------------------------------

    private void UpdateSlideOrRepaint()
    {
        if (!ViewChanged()) return;

        if (_hasPainted && Body is not null && CanSlideFromPaintedState())
        {
            // At an unchanged zoom the art only translates. A changed zoom must also be accepted
            // by the water model.
            bool tolerated = _paintedZoom != CameraZoom;
            // Without a water planet, the null result is not true, so any zoom change falls
            // through to a repaint.
            if (!tolerated || _waterPlanet?.TryUpdateZoom(1.0 / CameraZoom) == true)
            {
                // The drawn art moves along as a translation.
                Vec2D offset = BodyWorldPos - WorldOrigin;
                // The host shifts by how far the body moved since the painted frame.
                _host.Position = new Godot.Vector2((float)(offset.X - _paintedBodyOffset.X),
                                                   (float)(offset.Y - _paintedBodyOffset.Y));
                if (tolerated)
                {
                    // A zoom change re-seats the water model's view depth and radius ...
                    if (_waterPlanet is WaterPlanetVisual water && water.Visible)
                    {
                        Godot.Vector2 camera = CameraLocalPosition();
                        Vec2D cameraBodyOffset = new(camera.X - offset.X, camera.Y - offset.Y);
                        water.SetView(WaterPlanetGeometry.CameraDepth(Body, cameraBodyOffset),
                                      ((CanvasItem)_host).GetViewportRect().Size.Length() * 0.5 / CameraZoom);

                        // ... and the settled surface picture's blend.
                        if (BodyArtBinder.PictureFor(Body) is { HasSurfacePicture: true } planetArt)
                            water.SetSurfaceBlend(SurfacePictureBlend(planetArt));
                    }
                }
                return;
            }
        }

        // A repaint draws at the current offset, so the translation returns to zero.
        _host.Position = Godot.Vector2.Zero;
        ((CanvasItem)_host).QueueRedraw();
    }

    public void InvalidateRepaint()
    {
        _hasPainted = false;
        _host.Position = Godot.Vector2.Zero;
        ((CanvasItem)_host).QueueRedraw();
    }

    /// <summary>True when the state painted before is still close enough on screen to keep sliding.
    /// Anything else must repaint: a sliding model has nowhere to pick up new detail.</summary>
    private bool CanSlideFromPaintedState()
    {
        // The floor at 1e-9 keeps the ratio tests below meaningful at a zero or negative zoom.
        double zoom = CameraZoom > 1e-9 ? CameraZoom : 1e-9;
        // This is a relative tolerance of 1e-4: at a painted zoom of 2.0, drift under 0.0002
        // counts as the same zoom.
        if (Math.Abs(zoom - _paintedZoom) > _paintedZoom * 1e-4)
        {
            // A changed zoom slides only where the painted state tolerates it, and only within
            // the slide ratio.
            if (!_paintedZoomTolerant || zoom > _paintedZoom * ZoomSlideRatio || zoom * ZoomSlideRatio < _paintedZoom)
                return false;
        }

        // The viewport size must match the painted one to within 0.5 px.
        if (((CanvasItem)_host).GetViewportRect().Size.DistanceSquaredTo(_paintedView) > 0.25f) return false;

        Vec2D offset = BodyWorldPos - WorldOrigin;
        Godot.Vector2 cameraLocal = CameraLocalPosition();
        // Measured between the two local points.
        Vec2D cameraVector = new(cameraLocal.X - offset.X, cameraLocal.Y - offset.Y);
        double dist = cameraVector.Length;
        // The distance is floored at 1 so a camera at the body centre still gives a usable length.
        if (dist < 1.0) dist = 1.0;
        if (Math.Abs(dist - _paintedDist) * zoom > SlideBudgetPx) return false;

        double angleStep = Math.Abs(WrapAngle(Math.Atan2(cameraVector.Y, cameraVector.X) - _paintedUpAngle));
        double rMid = Math.Max(Body.Radius, dist);
        // Angular drift becomes an arc length in px at no less than the body radius. For example,
        // 0.001 rad at 6e6 m and 1e-4 px/m is 0.6 px.
        return angleStep * rMid * zoom <= SlideBudgetPx;
    }

    private const double TwoPi = 2.0 * Math.PI;

    private static double WrapAngle(double a)
    {
        // % keeps the sign, so a lies in (−2π, 2π); one fold then brings it into [−π, π]. For
        // example, 7 becomes about 0.717.
        a %= TwoPi;
        if (a > Math.PI) a -= TwoPi;
        if (a < -Math.PI) a += TwoPi;
        return a;
    }

    // ----- accretion disk and black hole ---------------------------------

    private void UpdateAccretionDisk()
    {
        AccretionDiskDef accretion = Body?.Accretion;
        // The disk is only placed around a body with a binary partner.
        CelestialBody partner = accretion is null ? null : Body.BinaryPartner;
        if (accretion is null || partner is null)
        {
            if (_accretionDisk is not null && _accretionDisk.Visible) _accretionDisk.Visible = false;
            return;
        }

        double outerScreen = accretion.OuterRadiusMetres * CameraZoom;
        // Hidden while the disk's full cutoff radius in px is under the stroke mask size.
        if (outerScreen * 2.08 < DefaultStrokeMaskPixels)
        {
            if (_accretionDisk is not null && _accretionDisk.Visible) _accretionDisk.Visible = false;
            return;
        }

        if (_accretionDisk is null)
        {
            _accretionDisk = new AccretionDiskVisual { Name = "AccretionDisk" };
            _host.AddChild(_accretionDisk);
        }
        if (!_accretionDisk.Configure(Body))
        {
            if (_accretionDisk.Visible) _accretionDisk.Visible = false;
            return;
        }

        OrbitState here = Body.StateAtTime(SimulationTime, BodyMotion);
        OrbitState there = partner.StateAtTime(SimulationTime, BodyMotion);
        (Vec2D upAxis, Vec2D diskAxis) = AccretionDiskVisual.Axes(there.Position - here.Position, there.Velocity - here.Velocity,
                                                                  accretion.OuterRadiusMetres);

        Vec2D bodyOffset = BodyWorldPos - WorldOrigin;
        // The placement is in host-local coordinates, because the host itself slides.
        Vec2D placement = new(bodyOffset.X - _host.Position.X, bodyOffset.Y - _host.Position.Y);
        _accretionDisk.Place(new Godot.Vector2((float)placement.X, (float)placement.Y),
                             new Godot.Vector2((float)upAxis.X, (float)upAxis.Y),
                             new Godot.Vector2((float)diskAxis.X, (float)diskAxis.Y));

        // Project the full screen-space viewport corner set into actual disk UV.
        double det = upAxis.X * diskAxis.Y - upAxis.Y * diskAxis.X;
        // A zero determinant means the axes are parallel. The disk stays placed, but its view is
        // not updated this frame.
        if (det == 0) return;

        Godot.Vector2[] viewportPoints = ViewportWorldPoints();
        double minU = double.MaxValue, minV = double.MaxValue, maxU = double.MinValue, maxV = double.MinValue;
        for (int i = 0; i < viewportPoints.Length; ++i)
        {
            double dx = viewportPoints[i].X - placement.X;
            double dy = viewportPoints[i].Y - placement.Y;
            // Solve point = u·up + v·diskAxis by Cramer's rule.
            double u = (dx * diskAxis.Y - dy * diskAxis.X) / det;
            double v = (upAxis.X * dy - upAxis.Y * dx) / det;
            minU = Math.Min(minU, u); maxU = Math.Max(maxU, u);
            minV = Math.Min(minV, v); maxV = Math.Max(maxV, v);
        }

        // Clip the UV rect to the disk's outer cutoff.
        const double diskCutoff = 2.08;
        minU = Math.Max(minU, -diskCutoff); minV = Math.Max(minV, -diskCutoff);
        maxU = Math.Min(maxU, diskCutoff); maxV = Math.Min(maxV, diskCutoff);
        // An empty rect results when the viewport lies wholly outside the clipped disk square.
        Rect2 uvRect = maxU > minU && maxV > minV
            ? new Rect2((float)minU, (float)minV, (float)(maxU - minU), (float)(maxV - minV))
            : new Rect2(0, 0, 0, 0);

        _accretionDisk.SetView(uvRect, outerScreen, 1.0f, VisualClock.StarSeconds);
    }

    private void UpdateBlackHole()
    {
        if (Body?.BlackHole is not { } blackHole)
        {
            if (_blackHole is not null && _blackHole.Visible) _blackHole.Visible = false;
            return;
        }

        // This is the body radius in screen px. Outside [0.02, 40000] the black hole is hidden.
        double screenRadius = Body.Radius * CameraZoom;

        // Drawn only between sub-pixel size and forty thousand pixels of radius.
        if (screenRadius < 0.02 || screenRadius > 40000)
        {
            if (_blackHole is not null && _blackHole.Visible) _blackHole.Visible = false;
            return;
        }

        if (_blackHole is null)
        {
            _blackHole = new BlackHoleVisual();
            _host.AddChild(_blackHole);
        }
        // Configure takes the quad's size in px (48 radii), while Scale below takes 48 radii in
        // metres.
        float scene = (float)(screenRadius * 48.0);
        _blackHole.Configure(blackHole, new Godot.Vector2(scene, scene));

        if (!_blackHole.Visible) _blackHole.Visible = true;
        Vec2D worldOffset = BodyWorldPos - WorldOrigin;
        Godot.Vector2 localPosition = new Godot.Vector2((float)worldOffset.X, (float)worldOffset.Y) - _host.Position;
        // Position and scale are written only when they change.
        if (_blackHole.Position != localPosition) _blackHole.Position = localPosition;
        float scale = (float)(Body.Radius * 48.0);
        Godot.Vector2 localScale = new(scale, scale);
        if (_blackHole.Scale != localScale) _blackHole.Scale = localScale;
    }

    // ----- sky shell -----------------------------------

    private void UpdateSkyShell()
    {
        if (!SkyShellEnabled || IsStar || Body.Atmosphere is not { TopAltitude: > 0 } || PerfProbe.DisableSkyShell)
        {
            if (_skyShell is not null && _skyShell.Visible) _skyShell.Visible = false;
            return;
        }

        double screenRadius = Body.Radius * CameraZoom;
        float clear = (float)SkyShellView.FarAlpha(Body.Atmosphere.VisibleSkyTop, CameraZoom);
        // The shell needs at least 10 px of radius and a positive far alpha.
        if (screenRadius < 10.0 || clear <= 0)
        {
            if (_skyShell is not null && _skyShell.Visible) _skyShell.Visible = false;
            return;
        }

        if (_skyShell is null)
        {
            _skyShell = new PlanetSkyVisual();
            _host.AddChild(_skyShell);
        }
        // A new body gets a full Configure. The same body with new terrain only refreshes its
        // inner rim.
        if (!ReferenceEquals(_skyShellBody, Body))
        {
            _skyShellBody = Body;
            _skyShellTerrainVersion = Body.TerrainVersion;
            _skyShell.Configure(Body);
        }
        else if (_skyShellTerrainVersion != Body.TerrainVersion)
        {
            _skyShellTerrainVersion = Body.TerrainVersion;
            _skyShell.RefreshInnerRim();
        }

        if (!_skyShell.Visible) _skyShell.Visible = true;
        // Round the alpha to 8 bits.
        Godot.Color modulate = new(1f, 1f, 1f, Mathf.Round(clear * 255f) / 255f);
        if (_skyShell.Modulate != modulate) _skyShell.Modulate = modulate;
        _skyShell.SetLight(in _light);

        // The camera's offset from the body, and both positions in the host's frame.
        Vec2D bodyWorld = BodyWorldPos - WorldOrigin;
        Godot.Vector2 cameraPosition = CameraScenePosition();
        Vec2D cameraBodyOffset = new(cameraPosition.X - bodyWorld.X, cameraPosition.Y - bodyWorld.Y);
        // This is the viewport diagonal in metres, widened by the slide ratio to cover the
        // furthest zoom a slide can reach.
        double maxWorldPixelsPerScreenPixel = ((CanvasItem)_host).GetViewportRect().Size.Length()
                                            / CameraZoom * ZoomSlideRatio;
        _skyShell.SyncView(cameraBodyOffset, cameraPosition - _host.Position,
                           new Godot.Vector2((float)bodyWorld.X, (float)bodyWorld.Y) - _host.Position,
                           maxWorldPixelsPerScreenPixel, screenRadius, _skyParallax);
    }

    /// <summary>Frees the star painter's native resources when the controller leaves the tree.</summary>
    public void ExitTree()
    {
        _star?.Free();
        _star = null;
    }

    public IReadOnlyList<CelestialBody> LightSources { get; set; }


    /// <summary>Where this body is lit and through what.</summary>
    public BodyLightState Light => _light;

    /// <summary>Dev override for the sun's bearing; null restores the live light.</summary>
    internal static double? DevLightAngleRad { get; set; }

    private void UpdateLight()
    {
        if (Body is null || IsStar || !PlanetLighting.Enabled || !BodyDayCycle.IsLit(Body))
        {
            _light = BodyLightState.Unlit;
            return;
        }

        Godot.Vector2 screen = ((CanvasItem)_host).GetViewportRect().Size;
        _light = BodyDayCycle.Evaluate(Body, SimulationTime, Body.Radius * CameraZoom,
                                       Math.Max(screen.X, screen.Y), LightSources, BodyMotion);
        // The override replaces only the light's angle; everything else stays live.
        if (DevLightAngleRad is double lit) _light = _light with { AngleRad = lit };
    }


    // ----- the limb material --------------------------------------------------------------

    private void UpdateLimbMaterial()
    {
        if (Body is null) return;

        if (IsStar)
        {
            // The star path: the procedural star shaders take the body's node outright.
            _star ??= new StarPainter();
            Material starMaterial = _star.Material;
            if (((CanvasItem)_host).Material != starMaterial) ((CanvasItem)_host).Material = starMaterial;
            return;
        }

        // Leaving the star path frees its painter.
        _star?.Free();
        // Leaving the star path frees the star painter, so it is rebuilt if the body turns stellar
        // again.
        _star = null;

        // Half the viewport diagonal, in metres.
        double sampleRadius = ((CanvasItem)_host).GetViewportRect().Size.Length() * 0.5 / CameraZoom;
        Godot.Color airFog = _airFogTint.For(Body, sampleRadius);

        // The limb material is kept once made, and made wherever the body has air, light, relief,
        // ground detail or a picture swap in progress.
        Godot.Texture2D reliefNormals = ReliefNormals();
        bool retainsCurrentMaterial = _limbMaterial is not null;
        // Once made, the limb material is kept. The host's material can still become null when
        // Update returns false.
        bool terrainMaterialRequired = Body.AtmosphereTopAltitude > 0 || retainsCurrentMaterial
            || _light.Enabled || reliefNormals is not null
            || (Body.Water is null && GroundDetail.Amplitude(Body) > 0)
            || _swapFade.From is not null;
        if (terrainMaterialRequired)
        {
            _limbMaterial ??= new PlanetLimbMaterial(null);
            UpdateRelief(_limbMaterial, reliefNormals);
            // While sliding, the art was drawn at the painted offset, so the shader centre stays
            // there.
            Vec2D centre = _hasPainted ? _paintedBodyOffset : BodyWorldPos - WorldOrigin;
            UpdatePictureEffects(_limbMaterial, centre);
            ShaderMaterial material = _limbMaterial.Update(Body, centre, 1.0, 0.0, sampleRadius,
                                                           in _light, SkyFill, airFog)
                ? _limbMaterial.Material
                : null;
            if (((CanvasItem)_host).Material != material)
            {
                ((CanvasItem)_host).Material = material;
            }
        }

        // The water model gets light and limb view even when no limb material is made.
        _waterPlanet?.SetLight(_light);
        _waterPlanet?.SetLimbView(sampleRadius, SkyFill, airFog);

        if (_detailArmed && _detailMaterial is not null)
            _detailLight.Apply(_detailMaterial, in _light, 0.0, -1f);
    }

    /// <summary>Feeds the picture swap fade and the ground-detail octaves to the limb material.</summary>
    private bool UpdatePictureEffects(PlanetLimbMaterial material, Vec2D centre)
    {
        var palette = new Godot.Vector4I(_paintedPictureSize.X, _paintedPictureSize.Y,
                                         _paintedTileSize.X, _paintedTileSize.Y);
        material.SetSwap(_swapFade.From, _swapFade.Amount(), _swapFade.Uv, _swapFade.ShownSize);
        // Ground detail applies only to dry bodies with their picture shown and no preview
        // override.
        double amp = Body.Water is null && BodyPictureVisible && PictureTextureOverride is null
            ? GroundDetail.Amplitude(Body) : 0;

        if (amp <= 0 || CameraZoom <= 0)
        {
            // Zeroed detail still sends the palette sizes.
            material.SetGroundDetail(0f, default(Godot.Vector4), default(Godot.Vector4), 0f, palette);
            return material.PictureEffects;
        }

        (double scale, double fade) = GroundDetail.Octaves(CameraZoom);
        // The near octave's scale is its reciprocal; the fine octave below uses twice the scale.
        var near = new Godot.Vector4((float)(1.0 / scale), 0f, 0f, (float)(1.0 / scale));
        (double nearX, double nearY) = GroundDetail.Wrapped(-centre.X, -centre.Y, scale);
        (double fineX, double fineY) = GroundDetail.Wrapped(-centre.X, -centre.Y, scale * 2);
        // One fade across both octaves.
        material.SetGroundDetail((float)amp, near, new Godot.Vector4((float)nearX, (float)nearY, (float)fineX, (float)fineY), (float)fade, palette);
        return material.PictureEffects;
    }

    /// <summary>The relief-normal texture from the body picture's height map, else null.</summary>
    private Godot.Texture2D ReliefNormals()
    {
        // Null when the picture has no height map, is hidden, or is being previewed.
        if (Body.Appearance.Picture is not { HasHeightMap: true }
            || !BodyPictureVisible
            || PictureTextureOverride is not null) return null;

        string path = BodyLookTextures.HeightMapPath(Body);
        return path is null ? null : ReliefNormalMaps.For(path, 0, Body.Appearance.Picture.ReliefHoldsNormals);
    }

    private bool ReliefFollowsStarUnlit()
        => !IsStar && !Body.Appearance.ResolvedLighting.Terminator && BodyDayCycle.IsLit(Body);
}
