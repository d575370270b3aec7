/*
 * Builds the sampled, screen-projected surface outline of a planet for the map, tests bodies
 * against the viewport for culling and sizes the angular window of surface to draw. It also offers
 * navigation entry points that rewrite the camera state (_lockBodyId, _lockVesselId, _panOffset,
 * _metresPerPixel, _cameraAngle) and then request a redraw. Most focus methods first release any
 * remote camera and rebase the camera system at World.EvalTime, and only then write the new lock
 * and pan. FIND keeps a glide in _findGlide: FindActiveCraft starts it, StepFindCraftGlide
 * advances it each frame and ApplyFindGlide writes its zoom and pan. Any zoom that differs from
 * _findGlideWrittenMetresPerPixel cancels the glide.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Net;
using Color = Godot.Color;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    #region Detailed Planet Arc Identity

    /// <summary>
    /// Returns one cached DetailedArc per body, with screen points for the angles from thetaStart
    /// to thetaEnd, plus the number of valid entries. With a step grid, angles are absolute
    /// multiples k·step, so small pans keep the same knots and the cached ground profile can be
    /// reused. The profile is rebuilt only when the grid or TerrainVersion changes. Projection to
    /// screen runs on every call, cached or not, because the camera can move between frames.
    /// </summary>
    private (DetailedArc Arc, int Count) BuildMapSurfaceArcSamples(
        CelestialBody body, Vec2D bodyOriginRel, MapViewCamera cam, Vector2 view, double thetaStart, double thetaEnd)
    {
        // Floors the span so the fallback step stays positive even for an empty or reversed
        // window.
        double span = Math.Max(thetaEnd - thetaStart, 1e-9);
        // Metres between samples at the current zoom; for example, 4 px per sample at 100 m/px
        // wants 400 m.
        double desiredStep = DetailedSurfacePixelsPerSample * cam.MetresPerPixel;
        // Authored terrain uses its own arc step. Otherwise the spacing is rounded up to a power
        // of two, which returns 0 for non-finite or non-positive input.
        double surfaceStep = body.Terrain.AuthoredSampleCount > 0
            ? PlanetVisual.ArcStepMetres(desiredStep, body.Terrain.AuthoredSampleCount, body.Radius)
            : QuantizedMapSurfaceStepMetres(desiredStep);
        // A zero step selects the fallback path, which divides the requested window evenly instead
        // of using an absolute grid.
        bool useStepGrid = surfaceStep > 0;
        // Caps the sample count at twice the viewport diagonal measured in samples, plus
        // LagrangeGridCells, and never above DetailedSurfaceMaxArcSamples.
        int maxSamples = Math.Min(DetailedSurfaceMaxArcSamples,
            (int)(view.Length() / DetailedSurfacePixelsPerSample) * 2 + LagrangeGridCells);
        double step = span / NebulaWashNoisePeriod;
        int firstK = 0;
        int baseCount = 257;
        if (useStepGrid)
        {
            // Converts arc length to radians, with the radius floored at 1 m; for example, 400 m
            // on a 600 000 m radius gives about 6.67e-4 rad.
            step = surfaceStep / Math.Max(body.Radius, 1.0);
            // Floor and ceiling make the grid fully cover the window, so the first and last knots
            // lie on or just outside it.
            firstK = (int)Math.Floor(thetaStart / step);
            int lastK = (int)Math.Ceiling(thetaEnd / step);
            // Doubling the step keeps the count within maxSamples, and each doubled grid is a
            // subset of the finer one, so its knots still fall on the same absolute angles.
            while (lastK - firstK > maxSamples)
            {
                step *= 2.0;
                firstK = (int)Math.Floor(thetaStart / step);
                lastK = (int)Math.Ceiling(thetaEnd / step);
            }
            // Inclusive count with a minimum of two; firstK 10 and lastK 14 give 5 angles.
            baseCount = Math.Max(lastK - firstK + 1, 2);
        }
        // The fallback always lays 257 angles starting at thetaStart, spaced span /
        // NebulaWashNoisePeriod.
        if (!useStepGrid)
        {
            firstK = 0;
            baseCount = 257;
            step = span / NebulaWashNoisePeriod;
        }

        // The first call for a body creates its arc; later calls reuse it and its buffers.
        if (!_detailedArcCache.TryGetValue(body, out var arc))
        {
            arc = new DetailedArc();
            _detailedArcCache[body] = arc;
        }
        // The fallback path never counts as valid, so it rebuilds on every call. BaseCount is
        // compared against the grid count taken before any extra angles are inserted.
        bool cacheValid = useStepGrid
            && arc.BaseCount == baseCount && arc.FirstK == firstK && arc.Step == step
            && arc.TerrainVersion == body.TerrainVersion;
        double sampleStep = step * 2.0;
        if (!cacheValid)
        {
            double[] grid = new double[baseCount];
            // Step-grid angles are absolute, (firstK + i)·step; fallback angles are offsets from
            // thetaStart.
            for (int i = 0; i < baseCount; i++) grid[i] = useStepGrid ? (firstK + i) * step : thetaStart + i * step;
            // The returned array can hold more angles than the grid, so SampleCount and every
            // per-sample buffer are sized from it rather than from baseCount.
            var angles = SurfaceChain.InsertTrackMouthEvents(body.SolidField, body.Radius, grid);
            arc.BaseCount = baseCount;
            arc.SampleCount = angles.Length;
            arc.Angles = angles;
            arc.Chain.Build(body, angles, angles.Length, sampleStep);
            // Buffers are only reallocated when they are too small. Entries beyond SampleCount may
            // therefore hold values from an earlier build.
            if (arc.Radii.Length < angles.Length)
            {
                arc.Radii = new double[angles.Length];
                arc.LocalX = new double[angles.Length];
                arc.LocalY = new double[angles.Length];
            }
            var seaWater = body.Water;
            // Without water, sea is negative infinity, so the Max below leaves the ground radius
            // unchanged.
            double sea = seaWater != null ? body.Radius + seaWater.SeaLevel : double.NegativeInfinity;
            for (int i = 0; i < angles.Length; i++)
            {
                // Each sample takes the higher of ground and sea surface, so anything below sea
                // level is drawn at sea level.
                double rr = Math.Max(arc.Chain.GroundAt(i), sea);
                arc.Radii[i] = rr;
                arc.LocalX[i] = Math.Cos(angles[i]) * rr;
                arc.LocalY[i] = Math.Sin(angles[i]) * rr;
            }
        }
        // From here on the count is the post-insertion sample count, which callers must use
        // instead of array lengths.
        baseCount = arc.SampleCount;
        if (arc.Points.Length < baseCount) arc.Points = new Vector2[baseCount];
        var lx = arc.LocalX;
        var ly = arc.LocalY;
        var scr = arc.Points;
        // Projects each point by taking its offset from the camera focus in metres, scaling it to
        // pixels, rotating it by the camera angle and centring it in the view. For example, with
        // the body at the focus, a point at (1000, 0) m, 10 m/px, angle 0 and an 800×600 view
        // lands at (500, 300).
        double invMpp = 1.0 / cam.MetresPerPixel;
        double cosAngle = Math.Cos(cam.Angle);
        double sinAngle = Math.Sin(cam.Angle);
        double halfW = view.X * 0.5;
        double halfH = view.Y * 0.5;
        double bodyRelX = bodyOriginRel.X - cam.Focus.X;
        double bodyRelY = bodyOriginRel.Y - cam.Focus.Y;
        for (int i = 0; i < baseCount; i++)
        {
            double relX = (bodyRelX + lx[i]) * invMpp;
            double relY = (bodyRelY + ly[i]) * invMpp;
            scr[i] = new Vector2(
                (float)(halfW + relX * cosAngle - relY * sinAngle),
                (float)(halfH + relX * sinAngle + relY * cosAngle));
        }
        // These fields are stored after projection so the next call can test them for a cache hit.
        // DrawnFrame is stamped with Godot's process frame count.
        arc.Step = step;
        arc.FirstK = firstK;
        arc.TerrainVersion = body.TerrainVersion;
        arc.DrawnFrame = Godot.Engine.GetProcessFrames();
        // Counts only rebuilt samples; a cache hit reports zero.
        PerfProbe.Count("MapView.surfaceArcSamples", cacheValid ? 0 : baseCount);
        return (arc, baseCount);
    }

    #endregion

    #region Screen/World Transforms

    /// <summary>
    /// Converts eight screen points into world positions in _frameViewportWorld: the four corners
    /// and four edge midpoints, each pushed 8 px outside the viewport.
    /// </summary>
    private unsafe void RefreshViewportWorldPoints(MapViewCamera cam, Vector2 view)
    {
        const float pad = 8f;
        Span<Vector2> corners = stackalloc Vector2[]
        {
            new(-pad, -pad), new(view.X * 0.5f, -pad), new(view.X + pad, -pad), new(view.X + pad, view.Y * 0.5f),
            new(view.X + pad, view.Y + pad), new(view.X * 0.5f, view.Y + pad), new(-pad, view.Y + pad), new(-pad, view.Y * 0.5f),
        };
        var viewpoint = ToVec(view);
        for (int i = 0; i < corners.Length; i++) _frameViewportWorld[i] = cam.ScreenToWorld(ToVec(corners[i]), viewpoint);
    }

    /// <summary>
    /// Circle test: the body is off screen when its outermost visual edge lies farther from the
    /// camera focus than half the viewport diagonal plus OffScreenCullPadPx. For example, an
    /// 800×600 view at 10 m/px gives a 5000 m half-diagonal before padding.
    /// </summary>
    private static bool IsBodyVisualOffScreen(CelestialBody b, Vec2D bodyOriginRel, MapViewCamera cam, Vector2 view)
    {
        double mpp = cam.MetresPerPixel;
        double halfDiag = 0.5 * view.Length() * mpp;
        double margin = halfDiag + OffScreenCullPadPx * mpp;
        double dist = (bodyOriginRel - cam.Focus).Length;
        return dist - OuterVisualRadiusMetres(b) > margin;
    }

    /// <summary>
    /// Largest radius any drawn part of the body reaches, never less than
    /// MaxSurfaceRadiusUpperBound. Candidates are the accretion disk outer radius × 2.08, the halo
    /// reach, the atmosphere top and the ring outer radius.
    /// </summary>
    private static double OuterVisualRadiusMetres(CelestialBody b)
    {
        double outer = b.MaxSurfaceRadiusUpperBound;

        AccretionDiskDef ad = b.Accretion;
        if (ad != null)
        {
            outer = Math.Max(outer, ad.OuterRadiusMetres * 2.08);
        }

        if (b.Appearance.HasHalo)
        {
            outer = Math.Max(outer, b.Radius * (1.0 + b.Appearance.HaloReach));
        }

        if (b.AtmosphereTopAltitude > 0d)
        {
            outer = Math.Max(outer, b.Radius + b.AtmosphereTopAltitude);
        }

        BodyRings rings = b.Appearance.Rings;
        if (rings != null && rings.HasContent)
        {
            outer = Math.Max(outer, b.Radius * rings.ResolvedOuter);
        }

        return outer;
    }

    /// <summary>
    /// Half-angle of surface to sample around upAngle. It takes the widest angular offset of any
    /// viewport point, at least fallbackWindowAngular × ClusterStarLabelFadeBand, then adds an
    /// angle for depth below the surface plus a quarter of the fallback window.
    /// </summary>
    private static double MapHorizonHalfAngleForViewport(CelestialBody body, Vec2D[] viewportWorld, Vec2D bodyOriginRel,
        double upAngle, double fallbackWindowAngular, double metresPerPixel)
    {
        double maxNeeded = fallbackWindowAngular * ClusterStarLabelFadeBand;
        foreach (var world in viewportWorld)
        {
            double needed = AbsAngleDelta(Math.Atan2(world.Y - bodyOriginRel.Y, world.X - bodyOriginRel.X), upAngle);
            if (needed > maxNeeded) maxNeeded = needed;
        }
        double marginMetres = DetailedSurfaceMarginPx * metresPerPixel;
        // Depth allowance covers the highest terrain bound, carved depressions, sea level when
        // water exists, and a pixel margin converted to metres.
        double metresBelowAllowance =
            body.Terrain.MaxAbsHeightUpperBound
            + body.Terrain.MaxCarvedDepressionMetres
            + (body.Water?.SeaLevel ?? 0.0)
            + marginMetres;
        double fallbackMetresBelowAllowance = fallbackWindowAngular * body.Radius;
        // Bounds the depth: the smaller of the full allowance and the larger of the margin or half
        // the fallback arc. For example, an allowance of 12 000 m, a margin of 500 m and a
        // fallback arc of 4000 m give min(12000, max(500, 2000)) = 2000 m.
        double boundedMetresBelow = Math.Min(metresBelowAllowance, Math.Max(marginMetres, fallbackMetresBelowAllowance * 0.5));
        // Converts the bounded depth to radians, with the radius floored at 1 m.
        double extraAngular = boundedMetresBelow / Math.Max(body.Radius, 1.0);
        return maxNeeded + extraAngular + fallbackWindowAngular * 0.25;
    }

    /// <summary>
    /// Wraps the difference into [-π, π] and returns its size, in [0, π]. For example, a = 3.0 and
    /// b = −3.0 give 6.0, which wraps to about −0.283 and returns 0.283.
    /// </summary>
    private static double AbsAngleDelta(double a, double b)
    {
        double delta = a - b;
        while (delta > Math.PI) delta -= Math.PI * 2.0;
        while (delta < -Math.PI) delta += Math.PI * 2.0;
        return Math.Abs(delta);
    }

    private static double QuantizedMapSurfaceStepMetres(double desired)
    {
        // Zero signals "no grid" to BuildMapSurfaceArcSamples.
        if (!double.IsFinite(desired) || desired <= 0.0) return 0.0;
        // Round the desired spacing up to a power of two, so a continuous zoom keeps the samples
        // on a stable grid instead of changing knots on every wheel increment.
        double quantized = Math.Ceiling(Math.Log(Math.Max(0.125, desired), 2.0));
        // The spacing is at least 0.125 m. For example, 300 m gives log2 ≈ 8.23, which rounds up
        // to 9 and returns 512 m.
        return Math.Pow(2.0, quantized);
    }

    #endregion

    #region Public Navigation API

    /// <summary>
    /// Places the synthetic hover point on the first orbit leg, legFraction·π radians past the
    /// leg's start, and stores it as _mouseHoverScreen.
    /// </summary>
    public void DevSetOrbitHover(double legFraction = 0.25)
    {
        // The map may not have painted the leg hits yet; synthesise them from the focused craft
        // instead of depending on the previous frame's drawn array.
        RequestRedraw();
        if (_orbitLegHits.Count == 0)
        {
            var focusedVessel = World?.ActiveVessel;
            if (focusedVessel == null) return;
            // Rails elements are preferred; otherwise elements are solved from the vessel's
            // current state vector. A null result ends the call.
            var orbit = CurrentRailsElements(focusedVessel)
                        ?? OrbitSolver.FromStateVector(focusedVessel.State.Position, focusedVessel.State.Velocity,
                            World.EffectiveMu(focusedVessel.PrimaryBody));
            if (orbit == null) return;
            BuildOrbitLegHits(_orbitLegHits, orbit, focusedVessel.PrimaryBody, World.EvalTime,
                OrbitTrajectorySectionsSetting, NavTargetBoundary(focusedVessel.PrimaryBody), followIntoTarget: true);
        }
        if (_orbitLegHits.Count == 0) return;
        var h = _orbitLegHits[0];
        // legFraction 0.25 gives FromTheta + π/4, about 0.785 rad past the leg start.
        double theta = h.FromTheta + (float)legFraction * (double)MathF.PI;
        var local = OrbitSolver.PositionAtTrueAnomaly(h.Elements, theta);
        var now = World.EvalTime;
        // The leg's primary is expressed relative to the active vessel's primary at the same time,
        // matching the frame the camera draws in.
        var parentPos = h.Primary.PositionAtTime(now, World.BodyMotion)
                        - World.ActiveVessel.PrimaryBody.PositionAtTime(now, World.BodyMotion);
        var cam = _host.GetViewportRect().Size;
        _mouseHoverScreen = ToGodot(
            CurrentCamera().WorldToScreen(parentPos + local, ToVec(cam)));
        RequestRedraw();
    }

    /// <summary>
    /// Locks the camera on a body with zero pan and zero rotation, and sizes the zoom so the body,
    /// and any moon orbits, fit the short side of the viewport.
    /// </summary>
    public void DevFocusBody(string bodyId, double bodyFractionOfView = 0.12, double zoomOut = 1.0)
    {
        ReleaseRemoteCamera();
        if (World?.ActiveVessel != null) RebaseCameraSystem(World.EvalTime);
        var target = World?.SolarSystem?.TryById(bodyId);
        var vessel = World?.ActiveVessel;
        if (target == null || vessel == null) return;
        _lockBodyId = target.Id; _lockVesselId = null; _panOffset = PreciseVec2.Zero;
        var cam = _host.GetViewportRect().Size;
        float shortSide = Math.Max(Math.Min(cam.X, cam.Y), 1f);
        // Frame the body together with the orbits of the bodies circling it.
        double worldSpan = target.Radius * 2.0;
        // Each direct child with an orbit widens the span to 2.2 × its apoapsis radius.
        foreach (var moon in World.SolarSystem.Bodies)
        {
            if (moon.Parent == target && moon.Orbit != null)
                worldSpan = Math.Max(worldSpan, moon.Orbit.ApoapsisRadius * 2.2);
        }
        // When moons widen the span, it fills 0.9 of the short side; otherwise the body diameter
        // fills bodyFractionOfView. For example, a 600 km radius body in a 720 px view at 0.12
        // gives 1.2e6 / 86.4 ≈ 13 889 m/px, multiplied by zoomOut.
        _metresPerPixel = worldSpan / (shortSide * (worldSpan > target.Radius * 2.0 ? 0.9 : bodyFractionOfView)) * zoomOut;
        _cameraAngle = 0.0; _rotationEngaged = false; RequestRedraw();
    }

    /// <summary>
    /// Frames a body's own orbit around its parent, locking on the parent. Bodies without a parent
    /// or orbit fall back to DevFocusBody.
    /// </summary>
    public void FocusAuthoredBodyOrbit(string bodyId)
    {
        ReleaseRemoteCamera();
        if (World?.ActiveVessel != null) RebaseCameraSystem(World.EvalTime);
        var target = World?.SolarSystem.TryById(bodyId);
        var vessel = World?.ActiveVessel;
        if (target == null || vessel == null) return;
        if (target.Parent == null || target.Orbit == null)
        {
            DevFocusBody(bodyId);
            return;
        }

        _lockBodyId = target.Parent.Id;
        _lockVesselId = null;
        _panOffset = PreciseVec2.Zero;
        var cam = _host.GetViewportRect().Size;
        float shortSide = Math.Max(Math.Min(cam.X, cam.Y), 1f);
        // The frame is the larger of 2.25 × apoapsis and 2.5 × parent radius, spread over 0.9 of
        // the short side. For example, a 1e7 m apoapsis in a 720 px view gives 2.25e7 / 648 ≈ 34
        // 722 m/px.
        double worldHalf = Math.Max(target.Orbit.ApoapsisRadius * 2.25, target.Parent.Radius * 2.5);
        _metresPerPixel = worldHalf / (shortSide * 0.9);
        _cameraAngle = 0.0; _rotationEngaged = false;
        RequestRedraw();
    }

    /// <summary>
    /// Puts the camera focus at altitudeMetres above a point on the body at bodyAngle, at the given
    /// zoom.
    /// </summary>
    public void DevFocusSurface(string bodyId, double bodyAngle, double metresPerPixel, double altitudeMetres = 0.0)
    {
        ReleaseRemoteCamera();
        if (World?.ActiveVessel != null) RebaseCameraSystem(World.EvalTime);
        var body = World?.SolarSystem?.TryById(bodyId);
        var focusedVessel = World?.ActiveVessel;
        if (body == null || focusedVessel == null || metresPerPixel <= 0.0) return;
        // A body with water uses sea-level radius at every angle, ignoring terrain; a dry body
        // uses its surface radius at that angle.
        double metresBelow = body.Water != null ? body.Radius + body.Water.SeaLevel : body.SurfaceRadiusAt(bodyAngle);
        double radius = metresBelow + altitudeMetres;
        _lockBodyId = body.Id; _lockVesselId = null;
        var local = new Vec2D(Math.Cos(bodyAngle) * radius, Math.Sin(bodyAngle) * radius);
        _panOffset = PreciseVec2.From(local);
        _metresPerPixel = metresPerPixel; _cameraAngle = 0.0; _rotationEngaged = false;
        RequestRedraw();
    }

    /// <summary>
    /// Runs DevFocusBody, then sets the zoom so the body radius spans radiusPx pixels and shifts
    /// the pan toward −Y by limbFraction radii. For example, a 6e5 m radius at 300 px gives 2000
    /// m/px. The DevFocusBody changes stay in place even when this returns false; NaN radiusPx also
    /// returns false.
    /// </summary>
    public bool DevFocusBodyRadius(string bodyId, double radiusPx, double limbFraction = 0.0)
    {
        DevFocusBody(bodyId);
        var body = World?.SolarSystem?.TryById(bodyId);
        if (body == null || !(radiusPx > 0.0)) return false;
        _metresPerPixel = body.Radius / radiusPx;
        _panOffset = new PreciseVec2(new Vec2D(0.0, -body.Radius * limbFraction), Vec2D.Zero);
        RequestRedraw();
        return true;
    }

    public void DevFocusWorldPoint(string bodyId, Vec2D worldPoint, double metresPerPixel)
    {
        ReleaseRemoteCamera();
        if (World?.ActiveVessel != null) RebaseCameraSystem(World.EvalTime);
        var body = World?.SolarSystem?.TryById(bodyId);
        if (body == null || metresPerPixel <= 0.0) return;
        _lockBodyId = body.Id; _lockVesselId = null;
        // The offset is taken from the body's position at CameraLockTime. Unlike the other focus
        // methods, this one needs no active vessel and leaves the camera angle as it is.
        var offset = worldPoint - body.PositionAtTime(CameraLockTime, CameraLockMotion);
        _panOffset = PreciseVec2.From(offset);
        _metresPerPixel = metresPerPixel;
        RequestRedraw();
    }

    public void DevSetMetresPerPixel(double metresPerPixel)
    {
        ReleaseRemoteCamera();
        if (World?.ActiveVessel != null) RebaseCameraSystem(World.EvalTime);
        // The release and rebase above have already run before a non-positive zoom is rejected.
        if (metresPerPixel <= 0.0) return;
        var v = World?.ActiveVessel;
        // With an active vessel, the camera locks to its primary and centres on the vessel;
        // without one, the lock is null and the pan is zero.
        _lockBodyId = v != null ? v.PrimaryBody.Id : null; _lockVesselId = null;
        _panOffset = v == null ? PreciseVec2.Zero : ActivePositionPrecise(v);
        _metresPerPixel = metresPerPixel;
        RequestRedraw();
    }

    /// <summary>Centers the galactic camera on the active vessel's current absolute galactic position
    /// at a given galaxy-scale zoom. Test-capture aid: the galactic map otherwise offers no way to
    /// center on the player's own craft.</summary>
    public void DevFocusGalacticHere(double lightYearsPerPixel)
    {
        // The early return runs before anything is released or rebased.
        if (World == null) return;
        var here = ActiveGalacticPositionLightYears();
        DevFocusGalacticPoint(here.X, here.Y, lightYearsPerPixel);
    }

    /// <summary>Centers the galactic camera on an arbitrary galactic point (light years, galaxy-centered)
    /// at a given scale.</summary>
    public void DevFocusGalacticPoint(double xLightYears, double yLightYears, double lightYearsPerPixel)
    {
        ReleaseRemoteCamera();
        if (World?.ActiveVessel != null) RebaseCameraSystem(World.EvalTime);
        // The negated comparison also rejects NaN.
        if (!(lightYearsPerPixel > 0.0)) return;
        var vessel = World?.ActiveVessel;
        if (vessel == null) return;
        _lockBodyId = vessel.PrimaryBody.Id; _lockVesselId = null;
        // Express the absolute galactic point in the active star's local frame.
        _panOffset = GalacticPositionInActiveFrame(new Vec2D(xLightYears, yLightYears));
        _metresPerPixel = AstronomicalUnits.LightYearsToMetres(lightYearsPerPixel);
        _cameraAngle = 0.0; _rotationEngaged = false;
        // Clears both zoom anchors along with the rotation.
        _starZoomAnchor = null; _galaxyZoomAnchor = null;
        RequestRedraw();
    }

    /// <summary>Navigates the map to a star system by id.</summary>
    public bool DevSetStellarTarget(string starSystemId)
    {
        if (World == null) return false;
        // NaN is passed as the final argument to NavigateToStar; a redraw is requested only when
        // navigation succeeds.
        bool ok = NavigateToStar(starSystemId, World.Galaxy.StarObjectId(starSystemId), double.NaN);
        if (ok) RequestRedraw();
        return ok;
    }

    public bool DevOpenStarMenu(string starSystemId)
    {
        // The fixed catalog is searched first, then the procedural sampler.
        var star = GalacticCatalog.Default.TryById(starSystemId) ??
                   ProceduralGalaxySampler.TrySystemById(starSystemId);
        if (World == null || star == null) return false;
        double lyPerPx = GalacticMapScale.LightYearsPerPixel(_metresPerPixel);
        // Keeps the current galactic scale only if it lies within [0.0002, 8] ly/px. Anything
        // outside that range, or NaN, uses NebulaStarFocusLightYearsPerPixel.
        if (!(lyPerPx >= 0.0002 && lyPerPx <= 8.0)) lyPerPx = NebulaStarFocusLightYearsPerPixel;
        DevFocusGalacticPoint(star.PositionLightYears.X, star.PositionLightYears.Y, lyPerPx);
        // The menu is anchored at the viewport centre, where the star now sits.
        OpenStarActionMenu(star, _host.GetViewportRect().Size * 0.5f);
        return true;
    }

    public bool DevFocusNearbyGalaxy(string galaxyId)
    {
        var galaxy = GalaxyCatalog.TryById(galaxyId);
        if (galaxy == null) return false;
        FocusGalaxy(galaxy);
        return true;
    }

    /// <summary>Human-readable map-rendering summary for a dev capture.</summary>
    public string DevDrawStats()
    {
        // Sums dots and big entries over the non-null cosmic tiers and counts the built haze
        // entries.
        var (avg, max, samples) = _devDrawStats.Summary();
        int cosmicDots = 0, cosmicBig = 0;
        foreach (var lod in _cosmicTiers)
        {
            if (lod == null) continue;
            cosmicDots += lod.DotCount;
            cosmicBig += lod.Big.Count;
        }

        var inv = System.Globalization.CultureInfo.InvariantCulture;
        int washBakesBuilt = 0;
        foreach (var wash in _cosmicHaze)
        {
            if (wash != null) washBakesBuilt++;
        }

        // Invariant culture keeps decimal points as '.'; the star-bake counter is read through
        // Volatile.Read.
        return string.Create(inv,
            $"paints={samples} avgMs={avg:F3} maxMs={max:F3} lyPerPx={GalacticMapScale.LightYearsPerPixel(_metresPerPixel):G4} " +
            $"cosmicDots={cosmicDots} cosmicBig={cosmicBig} galaxyFields={_galaxyFieldCaches.Count} starBakes={Volatile.Read(ref _starMeshJobsInFlight)} hazeBakes={washBakesBuilt}");
    }

    public bool DevFocusGalaxyAt(string galaxyId, double lightYearsPerPixel)
    {
        // Catalog galaxies are tried first, then cosmic-web galaxies.
        var galaxy = GalaxyCatalog.TryById(galaxyId) ?? CosmicWeb.TryGalaxyById(galaxyId);
        if (galaxy == null) return false;
        DevFocusGalacticPoint(galaxy.PositionLightYears.X, galaxy.PositionLightYears.Y, lightYearsPerPixel);
        return true;
    }

    /// <summary>Centers the galactic map on a named galaxy's nucleus; false when the galaxy is unknown
    /// or has no nucleus.</summary>
    public bool DevFocusNucleus(string galaxyId)
    {
        var galaxy = GalaxyCatalog.TryById(galaxyId) ?? CosmicWeb.TryGalaxyById(galaxyId);
        if (galaxy == null) return false;
        var nucleus = NucleusDef(galaxy);
        if (nucleus == null) return false;
        FocusNucleus(nucleus);
        return true;
    }

    /// <summary>Centers the galactic map on the nearest generated galaxy to a galactic point and frames
    /// it at a given scale. Test-capture aid like <see cref="DevFocusGalacticPoint"/>: the cosmic-web
    /// tiers are searched from the coarsest downward until one yields candidates, then the nearest
    /// center is selected.</summary>
    /// <returns>The focused galaxy's id, or null when no generated galaxy is near the point.</returns>
    public string DevFocusProceduralGalaxyNear(double xLightYears, double yLightYears, double lightYearsPerPixel)
    {
        var point = new Vec2D(xLightYears, yLightYears);
        var found = new List<GalaxyDef>();
        // Searches tiers 7 down to 3, stopping at the first tier that returns any galaxy. Each
        // query box reaches three cells around the point and collects at most 400 results.
        for (int tier = 7; tier >= 3 && found.Count == 0; tier--)
        {
            double reach = CosmicWeb.CellLightYears(tier) * 3.0;
            CosmicWeb.QueryTier(tier, point - new Vec2D(reach, reach), point + new Vec2D(reach, reach), found, 400);
        }
        GalaxyDef nearest = null;
        foreach (var g in found)
        {
            // Compares squared distances; on a tie, the earlier candidate is kept.
            if (nearest == null ||
                (g.PositionLightYears - point).LengthSquared < (nearest.PositionLightYears - point).LengthSquared)
            {
                nearest = g;
            }
        }

        if (nearest == null) return null;
        DevFocusGalacticPoint(nearest.PositionLightYears.X, nearest.PositionLightYears.Y, lightYearsPerPixel);
        return nearest.Id;
    }

    /// <summary>Centers the galactic map on a cosmic group/filament's center at group/filament scale
    /// — test-capture aid for the weblike-structure fixtures.</summary>
    public bool DevFocusStructure(string structureId)
    {
        var structure = CosmicStructureCatalog.TryById(structureId);
        if (structure == null) return false;
        FocusStructure(structure);
        return true;
    }

    public bool FindCraftGliding => _findGlide.IsActive;
    /// <summary>
    /// Outside a networked session on this same world, the active vessel is the target.
    /// </summary>
    private Vessel FindTarget()
    {
        // In a networked session of this world, FIND follows the craft the session is viewing.
        var session = FlightSession;
        if (session is not { IsNetworked: true } || session.World != World) return World.ActiveVessel;
        return session.ViewedCraft();
    }
    /// <summary>
    /// Falls back to the arrow icon when there is no world, no vessels or no target.
    /// </summary>
    public VesselMapIcon FindTargetIcon => World != null && World.Vessels.Count > 0 ? FindTarget()?.EffectiveMapIcon ?? VesselMapIcon.Arrow : VesselMapIcon.Arrow;

    /// <summary>
    /// Reports false when there is no target, during presenting, when the host is hidden or while
    /// gliding. Otherwise it projects the craft to the screen and asks MapCraftFinder whether it is
    /// lost at the current zoom against the cached FIND frame zoom.
    /// </summary>
    public bool ActiveCraftLost()
    {
        if (World == null || World.Vessels.Count == 0) return false;
        var vessel = FindTarget();
        if (vessel == null || Presenting || !_host.IsVisibleInTree()) return false;
        // While FIND is already gliding to the craft, it is not reported as lost.
        if (_findGlide.IsActive) return false;

        var viewpoint = ToVec(_host.GetViewportRect().Size);
        return MapCraftFinder.IsLost(CurrentCamera().WorldToScreen(ActivePositionPrecise(vessel), viewpoint),
            viewpoint, _metresPerPixel, CachedFindFrame(vessel));
    }

    /// <summary>FIND's lost-test frame is an expensive computation, so it is recomputed only when the
    /// target vessel changes or every 10 calls.</summary>
    private double CachedFindFrame(Vessel active)
    {
        // The countdown drops on every call. A recompute happens when it reaches zero or the
        // vessel changes, so after each recompute nine calls return the cached value.
        if (--_findFrameCountdown > 0 && _findFrameVesselId == active.Id) return _findFrameMetresPerPixel;
        _findFrameCountdown = 10;
        _findFrameVesselId = active.Id;
        return _findFrameMetresPerPixel = FindFrameMetresPerPixel(active);
    }

    /// <summary>The zoom FIND frames the craft at (metres per screen pixel). It depends on the craft's
    /// own orbit, its primary body and that body's SOI, never on the current map zoom.</summary>
    private double FindFrameMetresPerPixel(Vessel active)
    {
        // An interstellar craft returns a fixed scale before any orbit is solved.
        if (World.Galaxy.IsInterstellar(active.Id))
        {
            // An interstellar craft is framed at a fixed galactic scale.
            return AstronomicalUnits.LightYearsToMetres(InterstellarFindLightYearsPerPixel);
        }

        var body = active.PrimaryBody;
        // For a barycenter, MinSafeManeuverRadiusLowerBound stands in for the radius.
        double bodyRadius = body.IsBarycenter ? body.MinSafeManeuverRadiusLowerBound : body.Radius;
        var elements = CurrentRailsElements(active)
            ?? OrbitSolver.FromStateVector(active.State.Position, active.State.Velocity, World.EffectiveMu(body));
        // Apoapsis is only passed for elliptic orbits; hyperbolic or unsolved orbits pass NaN.
        double apoapsis = elements != null && elements.IsElliptic ? elements.ApoapsisRadius : double.NaN;
        // The last argument is true when the primary body has no parent.
        double reach = MapCraftFinder.FrameReachMetres(
            active.State.Position.Length, bodyRadius, apoapsis, body.SoiRadius, body.Parent == null);
        return MapCraftFinder.FrameMetresPerPixel(reach, ToVec(_host.GetViewportRect().Size));
    }

    /// <summary>Centers the map on the craft FIND targets, gliding the pan and the zoom to the frame
    /// instead of snapping. A wheel/drag cancels the glide.</summary>
    public void FindActiveCraft()
    {
        if (World == null || World.Vessels.Count == 0) return;
        var active = FindTarget();
        if (active == null) return;
        if (Presenting) return;

        CloseTapCard();
        // FIND authors the camera; a pending tap-to-zoom must not survive it.
        _wheelZoom.Reset(); ResetPointerState();
        // The starting focus is read before the remote camera is released and the system rebased.
        var from = CurrentCamera().PreciseFocus;
        ReleaseRemoteCamera();
        RebaseCameraSystem(World.EvalTime);
        _starZoomAnchor = null; _galaxyZoomAnchor = null;
        var target = ActivePositionPrecise(active);
        // The pan becomes the craft position plus the old offset, so the first glide frame still
        // shows the previous view.
        _findGlideOffset = from.Minus(target);
        _findGlideVesselId = active.Id;
        _lockBodyId = active.PrimaryBody.Id; _lockVesselId = null;
        _panOffset = target.Add(_findGlideOffset);
        var cam = _host.GetViewportRect().Size;
        // The same level of detail that decides lost/found, clamped to the map's zoom limits.
        double toMpp = Math.Clamp(FindFrameMetresPerPixel(active), MinimumMetresPerPixel(),
            GalaxyShown ? GalacticMaximumMetresPerPixel : SystemMaximumMetresPerPixel);
        // When Begin returns false, the written zoom is not recorded here, but ApplyFindGlide
        // below writes it anyway.
        if (_findGlide.Begin(_metresPerPixel, toMpp, _findGlideOffset.Length, Math.Min(cam.X, cam.Y)))
            _findGlideWrittenMetresPerPixel = _metresPerPixel;
        ApplyFindGlide(active);
        RequestRedraw();
    }

    /// <summary>Abandons an in-flight FIND centering. Called when the player interacts with the map.</summary>
    private void CancelFindCraftGlide()
    {
        if (!_findGlide.IsActive) return;
        _findGlide.Cancel();
        _findGlideVesselId = null;
    }

    /// <summary>Advances FIND's glide one frame. Any outside zoom write, a missing active vessel or a
    /// different vessel than the one FIND began on cancels the glide.</summary>
    private void StepFindCraftGlide(double delta)
    {
        if (!_findGlide.IsActive) return;
        var active = World != null ? FindTarget() : null;
        // Re-validate the FIND-authored glide against the current world before animating it.
        if (active == null || active.Id != _findGlideVesselId || _metresPerPixel != _findGlideWrittenMetresPerPixel)
        {
            CancelFindCraftGlide();
            return;
        }

        _findGlide.Advance(delta);
        ApplyFindGlide(active);
        RequestRedraw();
    }

    /// <summary>Writes the glide's zoom and pan into the current camera state.</summary>
    private void ApplyFindGlide(Vessel active)
    {
        // Recording the written zoom lets StepFindCraftGlide detect any later outside zoom change.
        _metresPerPixel = _findGlide.MetresPerPixel;
        _findGlideWrittenMetresPerPixel = _metresPerPixel;
        // The remaining part of the starting offset is applied to the craft's live position.
        double offsetRemaining = _findGlide.PanRemaining;
        var focus = ActivePositionPrecise(active);
        // PanRemaining scales the starting offset; 0.5 puts the focus halfway between the old view
        // and the craft's live position.
        if (offsetRemaining > 0.0) focus = focus.Add(_findGlideOffset * offsetRemaining);
        // Adjusts the pan by the gap between the desired focus and the current focus, so the
        // result holds under whatever lock is active.
        _panOffset = _panOffset.Add(focus.Minus(CurrentCamera().PreciseFocus));
        if (!_findGlide.IsActive) _findGlideVesselId = null;
    }
    #endregion

    #region Galaxy Hit Rebuild

    /// <summary>
    /// Uses the drawn star cache when one is set, otherwise the cache for the current galaxy
    /// overlay.
    /// </summary>
    private GeneratedStarMapCache GeneratedStars =>
        _drawnStars ?? GeneratedStarMapCache.For(GalaxyOverlay.Current);

    /// <summary>
    /// Drops all galactic names, hit regions, caches and zoom anchors. A remote preview star is
    /// released; otherwise only the remote body hits are cleared.
    /// </summary>
    private void ClearGalacticLayers()
    {
        ClearRetainedNames();
        ClearMapNames(_starNames);
        _starHitRegions.Clear(); ClearGalaxyFieldHits(); _galaxyHitRegions.Clear();
        _nucleusHitRegions.Clear();
        ClearNebulaHits(); ClearCosmicWebCaches(); ClearGalaxyFieldCaches(); ClearClusterMemberCaches(); ClearGalaxyWashes();
        _galaxyZoomAnchor = null;
        _starZoomAnchor = null;
        if (_remotePreviewStar != null) ReleaseRemoteSystemPreview();
        else _remoteBodyHitRegions.Clear();
        // Pulls the zoom back within system range, since galactic zoom levels exceed it.
        if (_metresPerPixel > SystemMaximumMetresPerPixel)
        {
            _metresPerPixel = SystemMaximumMetresPerPixel;
            RequestRedraw();
        }
    }
    #endregion
}
