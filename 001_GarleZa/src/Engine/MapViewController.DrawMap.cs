/*
 * Paints one frame of the map view, choosing between two passes by zoom and flight state. It first
 * clamps the zoom to the camera's precision floor and resets all per-frame registries, hit regions
 * and painted flags. It then swaps the cached star map whenever the galaxy overlay changes. When
 * orbit taps are off (on a deep-space leg, or zoomed out so loaded-system orbits are not shown), a
 * short stellar-scale pass runs and returns. Otherwise the full local pass draws trajectories,
 * ring backdrops, secondary bodies, then the active primary, then apsis and burn markers, vessels
 * and Lagrange features. Each of the three exits ends with EndNavMarkerFrame and
 * HideUnpaintedBodyVisuals, and every screen point goes through the local WorldToScreen, which
 * reads the current cam and view.
 */
using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.UI;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    private void DrawMap()
    {
        // Declared with using var, so the probe covers the whole method, including both early
        // returns.
        using var draw = PerfProbe.Measure("MapView._Draw");
        PerfProbe.Count("MapView.metresPerPixel", _metresPerPixel);
        // The computed forecast stays in effect until the method exits; a missing World or
        // forecast passes null through the null-conditional chain.
        using var forecast = BodyForecast.Use(World?.Forecast?.Computed);
        var view = _host.GetViewportRect().Size;
        UpdateStarSizing(view);
        // Half the shorter viewport side in pixels; for a 1920x1080 viewport this is 540.
        _viewHalfShortPx = 0.5f * Mathf.Min(view.X, view.Y);
        ClampToUniverse();
        var cam = CurrentCamera();
        // If the zoom has gone below the smallest metres-per-pixel the camera's precision
        // magnitude supports, the zoom is raised to that floor. The camera is then rebuilt so it
        // uses the clamped value.
        double precisionFloor = MapPrecisionZoom.MinimumMetresPerPixel(_cameraPrecisionMagnitude, 1e-09);
        if (_metresPerPixel < precisionFloor)
        {
            _metresPerPixel = precisionFloor;
            cam = CurrentCamera();
        }
        // Pixels per metre, used throughout to turn world lengths into screen lengths; at 1000
        // m/px a 6.4e6 m radius becomes 6400 px.
        double scale = 1.0 / _metresPerPixel;

        // Runs after the final camera is known, so the viewport's world points match the clamped
        // zoom.
        RefreshViewportWorldPoints(cam, view);

        // All per-frame collections and flags are reset before anything paints, so nothing left
        // over from the last frame is reused for labels, hits or visibility.
        BeginNavMarkerFrame();
        BeginCraftLabelFrame();
        _lagrangeHits.Clear();
        RetireLagrangeMarkers();
        BeginHabitableZoneFrame();
        RetireBodyAndZoneNames();
        // Painted and Visible flags are cleared here and set again only by visuals drawn this
        // frame.
        foreach (var wv in _waterPlanets.Values) wv.Painted = false;
        foreach (var hv in _atmoHalos.Values) hv.Visible = false;
        RenderingServer.CanvasItemClear(_orbitCanvasRid);
        BeginRetainedNameFrame(view);
        ClearWashCanvases();
        _surfaceOrder = 0;
        _ringBackdrops.Clear();
        foreach (var record in _bodyCanvases.Values) record.Painted = false;

        bool showGalaxy = GalaxyShown;
        // Zero when the galaxy is hidden, so the lyPerPixel < 0.0002 test below then always passes
        // and only a deep-space leg can turn orbit taps off.
        double lyPerPixel = showGalaxy ? GalacticMapScale.LightYearsPerPixel(_metresPerPixel) : 0d;
        GalaxyOverlay currentStars = GalaxyOverlay.Current;
        // A reference comparison against the overlay the cached stars were built from. On the
        // first frame _drawnStars is null, so the old layers and meshes are not disposed, but the
        // new cache is still fetched.
        if (currentStars != _drawnStars?.Overlay)
        {
            if (_drawnStars != null)
            {
                ClearGalacticLayers();
                DisposeStarMeshLevels(_milkyWayStarLevels);
            }
            // The cached star system and landmark lookups belong to the old overlay and are
            // dropped, so they are rebuilt against the new one.
            _currentStarSystem = null;
            _chartedLandmarks = null; _chartedLandmarkIsNearby = null;
            _chartedStandaloneLandmarkIds = null;
            _drawnStars = GeneratedStarMapCache.For(currentStars);
        }

        _remoteVesselHitboxes.Clear();
        // Receives the local WorldToScreen, so it maps through this frame's camera.
        PrepareDeepSpaceAids(WorldToScreen);
        if (showGalaxy)
            DrawGalacticLayers(view, cam, lyPerPixel);
        else
            ClearGalacticLayers();

        bool onDeepSpaceLeg = World.Galaxy.IsInterstellar(World.ActiveVessel.Id);
        bool presenting = Presenting;
        // The departure root leg is skipped on a deep-space leg and while presenting. Its alpha is
        // 1 minus the galaxy alpha, so it fades out as the galaxy fades in.
        if (!onDeepSpaceLeg && !presenting)
            using (PerfProbe.Measure("MapView.StellarDepartureRoot"))
                DrawStellarDepartureRootLeg(World.ActiveVessel.PrimaryBody, World.EvalTime, scale,
                    1f - GalacticMapScale.GalaxyAlpha(lyPerPixel), WorldToScreen);

        // Taps need a local-system view: either a scale under 0.0002 ly/px or loaded-system orbits
        // still visible, and never while on a deep-space leg.
        _orbitTapsEnabled = !onDeepSpaceLeg && (lyPerPixel < 0.0002
            || LoadedSystemOrbitsVisible(lyPerPixel));
        // Both tappable flags start false each frame and only the stellar-scale branch can set one
        // true.
        _deepSpacePathTappable = false;
        _stellarTrajectoryTappable = false;
        // Stellar-scale pass: hit regions and vessel hitboxes are emptied so taps cannot land on
        // markers from the previous local view.
        if (!_orbitTapsEnabled)
        {
            _bodyHitRegions.Clear();
            ResetVesselHitboxes();
            _degeneratePreviewClickable = false;
            if (onDeepSpaceLeg)
                ClearOrbitLegHits();
            else if (!presenting)
            {
                using (PerfProbe.Measure("MapView.ActiveOrbit"))
                    DrawStellarScaleActiveTrajectory(scale, WorldToScreen);
                // The trajectory is tappable only if drawing it produced at least one orbit leg
                // hit.
                _stellarTrajectoryTappable = _orbitLegHits.Count > 0;
            }
            using (PerfProbe.Measure("MapView.LoadedSystemStars"))
                DrawLoadedSystemStellarStars(lyPerPixel, onDeepSpaceLeg, cam, view);
            if (!presenting)
            {
                // The ship marker is drawn in both stellar-scale cases, but the deep-space craft
                // visual only on a deep-space leg.
                var deepShip = ActivePositionInPrimaryFrame(World.ActiveVessel);
                if (onDeepSpaceLeg)
                    using (PerfProbe.Measure("MapView.DeepSpaceCraft"))
                        DrawDeepSpaceCraft(deepShip, WorldToScreen, view);
                DrawVesselMarker(WorldToScreen(deepShip), World.ActiveVessel);
                DrawJourneyGhosts(WorldToScreen, scale, view);
            }
            // Here remote tags get false, a zero primary offset and the bare viewport rect; the
            // local pass gives true, the active primary position and a padded margin.
            DrawRemotePlayerTags(false, showGalaxy, WorldToScreen, World.EvalTime, Vec2D.Zero,
                new Rect2(Vector2.Zero, view));
            DrawHabitableZoneLabels(view);
            EndNavMarkerFrame();
            HideUnpaintedBodyVisuals();
            // Skips the rest of the local pass; the frame's closing calls above have already run.
            return;
        }

        var activeVsl = World.ActiveVessel;
        var activeBody = activeVsl.PrimaryBody;
        double evalTime = World.EvalTime;
        // Body positions are world-frame; the rest of the pass subtracts activePrimaryWorld so
        // points are relative to the active primary, which sits at Vec2D.Zero.
        var activePrimaryWorld = activeBody.PositionAtTime(evalTime, World.BodyMotion);
        // Used only for body-minus-sun vectors passed to the visibility checks.
        var sunWorldPosNow = World.SolarSystem.Sun.PositionAtTime(evalTime, World.BodyMotion);

        var orbit = ActiveOrbitElements(activeVsl);
        DegenerateTrajectoryPreview degeneratePreview = null;
        // An orbit that cannot be drawn, or is effectively a radial descent, is replaced by a
        // polyline preview. Nulling orbit makes every later orbit-based step skip, and the
        // suborbital apex branch near the end handles the preview instead.
        if (orbit != null && (!orbit.IsDrawable || IsEffectivelyRadialDescent(orbit, activeBody)))
            using (PerfProbe.Measure("MapView.DegeneratePreview"))
            {
                degeneratePreview = DegenerateTrajectoryPreviewFor(
                    activeVsl, activeBody, orbit, evalTime, cam, view, WorldToScreen);
                orbit = null;
            }

        // Set every frame, so the preview is clickable only while one exists.
        _degeneratePreviewClickable = degeneratePreview != null;

        _bodyHitRegions.Clear();
        // While a Lagrange coast replaces the orbit, no orbit leg hits are kept, the nav keepouts
        // get a null orbit and the coast trajectory is drawn instead of the orbit lines.
        bool coastingCapture = LagrangeCoastReplacesOrbit();
        if (orbit != null && !coastingCapture)
            using (PerfProbe.Measure("MapView.OrbitLegHits"))
                RefreshOrbitLegHits(activeVsl, orbit, activeBody, evalTime);
        else
            ClearOrbitLegHits();
        RefreshManeuverNodeLegHits(activeVsl);

        using (PerfProbe.Measure("MapView.NavKeepouts"))
        {
            // The active primary's screen point, since the frame's origin is the primary.
            _navOutwardFrom = WorldToScreen(Vec2D.Zero);
            CollectCraftLabelKeepouts(activeVsl, activeBody, activePrimaryWorld, evalTime, scale, view, WorldToScreen);
            ComputeNavMarkerKeepouts(activeBody, coastingCapture ? null : orbit, evalTime, scale, WorldToScreen);
            RefreshHudLabelKeepouts();
        }

        if (!presenting)
            using (PerfProbe.Measure("MapView.HabitableZones"))
                DrawHabitableZones(World.SolarSystem, CurrentStarSystem(), scale, view, BodyToScreen, false, 1f);

        // The trajectory draws below run with the orbit canvas as their target; it is reset to
        // default once they finish.
        _drawCanvasRid = _orbitCanvasRid;

        if (orbit != null && !presenting && !coastingCapture)
        {
            using (PerfProbe.Measure("MapView.ActiveOrbit"))
            {
                DrawFirstOrbitLegLine(WorldToScreen);
                DrawPatchedConicsContinuation(activeBody, evalTime, scale, WorldToScreen);
                DrawStellarExitContinuation(activeBody, evalTime, WorldToScreen);
                DrawEscapingMarkers(activeBody, evalTime, scale, WorldToScreen);
            }
        }
        else if (coastingCapture && !presenting)
        {
            using (PerfProbe.Measure("MapView.ActiveOrbit"))
                DrawLagrangeCoastTrajectory(evalTime, scale, WorldToScreen);
        }

        // Filled by the other-vessel orbit pass and used in the apsis overlay step, after the
        // bodies are drawn.
        TargetApsisOverlay? targetApsisOverlay = null;
        if (!presenting)
        {
            using (PerfProbe.Measure("MapView.StellarDeparture"))
                DrawStellarDepartureTrajectory(activeBody, evalTime, scale,
                    GalacticMapScale.LocalSystemAlpha(lyPerPixel), WorldToScreen);
            // The preview polyline is drawn only when it replaced the orbit, at a fixed 0.68 alpha
            // at both ends.
            if (orbit == null && degeneratePreview != null)
                using (PerfProbe.Measure("MapView.ActiveDegenerateTrajectory"))
                    DrawFadingOrbitPolyline(degeneratePreview.Points, AppTheme.OrbitLine, 0.68f, 0.68f, ActiveOrbitWidth);
            using (PerfProbe.Measure("MapView.ManeuverNodeTrajectory"))
                DrawManeuverNodeTrajectory(activeBody, evalTime, scale, WorldToScreen);
            using (PerfProbe.Measure("MapView.OtherVesselOrbits"))
                targetApsisOverlay = DrawOtherVesselOrbitLines(activeBody, evalTime, scale, activePrimaryWorld, WorldToScreen);
            using (PerfProbe.Measure("MapView.BodyOrbitRings"))
                DrawBodyOrbitRings(evalTime, activePrimaryWorld, scale, view, WorldToScreen);
            using (PerfProbe.Measure("MapView.GravityAssistRoute"))
            {
                DrawGravityAssistRoute(activeBody, evalTime, scale, WorldToScreen);
                DrawManualTransferPath(activeBody, evalTime, scale, WorldToScreen);
            }
        }
        // Reset so later drawing does not target the orbit canvas by default.
        _drawCanvasRid = default;

        var primaryScreen = WorldToScreen(Vec2D.Zero);
        // The shown radius never drops below the dot floor; a 7e8 m radius at 1e-7 px/m gives 70
        // px.
        float primaryRadiusPx = (float)(activeBody.Radius * scale);
        float primaryShownPx = Mathf.Max(primaryRadiusPx, BodyDotRadiusFloorPx);
        // Only luminous primaries compute a visibility; any other primary is fully visible.
        float primaryVisibility = activeBody.Luminosity > 0d
            ? ResolvedBodyVisibility(activeBody, scale, activePrimaryWorld - sunWorldPosNow)
            : 1f;
        using (PerfProbe.Measure("MapView.PrimarySoiHalo"))
            DrawBodySoiHalo(activeBody, primaryScreen, primaryShownPx, scale, view, 1f);

        // Disposed by hand after the body loop, so the probe spans the ring pass and the body pass
        // together.
        var discScope = PerfProbe.Measure("MapView.SystemBodies");
        int primaryFont = MapFont(11);
        float primaryNameWidth = MapLabelFont.GetStringSize(BodyMapName(activeBody),
            HorizontalAlignment.Left, -1, primaryFont).X;
        float primaryLabelFade = BodyLabelAlpha(activeBody, scale);
        // A barycentre's name fades as its pair splits apart; a split fade of 0.25 leaves the
        // label at 75%.
        if (activeBody.IsBarycenter)
            primaryLabelFade *= (float)(1.0 - BinarySplitFade(activeBody, scale));
        BeginBodyLabelFrame();
        // The craft marker is reserved before any label is placed, so body labels avoid it.
        ReserveCraftMarker(WorldToScreen(World.ActiveVessel.State.Position));
        // The primary's label is placed before the secondaries so their labels avoid it, but its
        // name is drawn only after all discs.
        bool primarySeparated = PresentBodyLabel(activeBody, primaryScreen, primaryShownPx, primaryNameWidth,
            primaryFont, primaryScreen, 0f, primaryLabelFade, true, out var primaryLabelPos, out var primaryNameOutward);
        // A stellar primary keeps other labels clear of its glow, using the larger of a radius
        // multiple and the shown radius plus 10 map px. Other primaries keep no extra space.
        float primaryKeepout = StarLook.IsStellarKind(activeBody.Kind)
            ? Mathf.Max(primaryShownPx * PrimaryGlowLabelKeepoutRadii, primaryShownPx + MapPx(10))
            : 0;

        var bodies = World.SolarSystem.Bodies;
        // Ring backdrops are gathered in a separate pass before any disc is drawn.
        foreach (var body in bodies)
        {
            var rings = body.Appearance.Rings;
            if (rings == null || !rings.HasContent) continue;
            // Rings around stellar bodies are drawn only when they are dust disks.
            if (!rings.DustDisk && StarLook.IsStellarKind(body.Kind)) continue;
            // The locked body skips the filter check, matching the fade of 1 it gets in the body
            // pass.
            if (body.Id != _lockBodyId && BodyFilterFade(body) <= 0f) continue;

            var bp = body.PositionAtTime(evalTime, World.BodyMotion);
            var bpRel = bp - activePrimaryWorld;
            if (IsBodyVisualOffScreen(body, bpRel, cam, view)) continue;
            // The active body's rings are kept even when it is not visible or not on the presented
            // stage.
            if (body != activeBody
                && !(ResolvedBodyVisibility(body, scale, bp - sunWorldPosNow) > 0f && OnPresentedStage(body)))
                continue;

            float radiusPx = (float)(body.Radius * scale);
            // Rings whose fade at this zoom and viewport size comes out at zero or below are
            // skipped before any screen test.
            if (RingView.Fade(rings, body.Radius, body.AtmosphereTopAltitude, double.NaN, radiusPx,
                    Math.Max(view.X, view.Y)) <= 0d)
                continue;
            var ringCentre = WorldToScreen(bpRel);
            if (RingsOnScreen(rings, ringCentre, radiusPx))
                AddRingBackdrop(rings, ringCentre, (float)(radiusPx * rings.ResolvedOuter), cam.Angle);
        }

        foreach (var body in bodies)
        {
            float filterFade = body.Id == _lockBodyId ? 1f : BodyFilterFade(body);
            if (filterFade <= 0) continue;

            var bp = body.PositionAtTime(evalTime, World.BodyMotion);
            var bpRel = bp - activePrimaryWorld;
            var bScreen = WorldToScreen(bpRel);
            // The active body is skipped here and drawn after the loop so its disc lands over the
            // secondaries.
            if (body == activeBody) continue;

            float br = (float)(body.Radius * scale);
            float brShown = Mathf.Max(br, BodyDotRadiusFloorPx);
            bool offScreen;
            using (PerfProbe.Measure("MapView.OffScreenCull"))
                offScreen = IsBodyVisualOffScreen(body, bpRel, cam, view);
            // Off-screen bodies still get their SOI halo and a retiring label; everything else for
            // them is skipped.
            if (offScreen)
            {
                DrawBodySoiHalo(body, bScreen, brShown, scale, view, filterFade);
                DrawRetiringBodyLabel(body, bScreen);
                continue;
            }

            float visibility = ResolvedBodyVisibility(body, scale, bp - sunWorldPosNow) * filterFade;

            if (visibility > 0 && OnPresentedStage(body))
            {
                // A texture is used only from a 4 px radius up and when both a drawable picture
                // and a texture are available. Otherwise the schematic dot colour is used.
                bool textured = br >= 4f
                    && BodyPictureFor(body) is { IsDrawable: true }
                    && BodyPictureTextureFor(body, br, false) != null;
                var dotColor = textured ? ColourFor(body) : SchematicDotColour(body);
                // Fill alpha carries the visibility, which already includes the filter fade.
                var fillColor = new Color(dotColor, visibility);
                using (PerfProbe.Measure("MapView.SecondaryBodyDisc"))
                {
                    DrawBodyDisc(body, bpRel, brShown, br, fillColor, BodyNoOutline, WorldToScreen, scale);
                    UpdateAtmosphereHalo(body, bpRel, cam, visibility, view);
                    DrawAtmosphereBoundary(body, bpRel, cam, scale, view, visibility);
                }
            }

            // The SOI halo is drawn for every on-screen body, whether or not its disc was drawn.
            DrawBodySoiHalo(body, bScreen, brShown, scale, view, filterFade);

            // Label alpha is the product of zoom fade, filter fade and separation from the parent.
            // The separation offset is zero for bodies without a parent.
            float labelFade = BodyLabelAlpha(body, scale) * filterFade * BodyLabelSeparationAlpha(body,
                body.Parent == null ? Vec2D.Zero : bp - body.Parent.PositionAtTime(evalTime, World.BodyMotion), scale);
            if (body.IsBarycenter)
            {
                labelFade *= (float)(1.0 - BinarySplitFade(body, scale));
                DrawBarycenterLabel(body, bScreen, scale, filterFade);
            }
            int secondaryFont = MapFont(11);
            var labelPos = bScreen;
            bool separated = false;
            if (labelFade <= 0)
            {
                DrawRetiringBodyLabel(body, bScreen);
            }
            else
            {
                float bodyNameWidth = MapLabelFont.GetStringSize(BodyMapName(body),
                    HorizontalAlignment.Left, -1, secondaryFont).X;
                // A reticle is allowed only for the nav target while its shown disc is under a
                // quarter of the shorter side; at 1080 px that is 270 px.
                float targetHalf = body.Id == World.NavTargetBodyId
                    && brShown < Mathf.Min(view.X, view.Y) * 0.25f
                    ? TargetReticleHalf(brShown)
                    : 0f;
                // The label clearance grows to cover the reticle plus 3 map px.
                float discExtent = targetHalf > 0f
                    ? Mathf.Max(brShown, targetHalf + MapPx(3))
                    : brShown;
                float shadowPx = (float)(body.SoiRadius * scale);
                // For a targeted body with a small, finite SOI (under 15% of the shorter side, 162
                // px at 1080), the clearance also covers the SOI. An infinite SOI radius gives a
                // non-finite pixel size and is ignored.
                if (targetHalf > 0f && float.IsFinite(shadowPx)
                    && shadowPx < Mathf.Min(view.X, view.Y) * 0.15f)
                {
                    discExtent = Mathf.Max(discExtent, shadowPx + MapPx(2));
                }
                separated = PresentBodyLabel(body, bScreen, discExtent, bodyNameWidth, secondaryFont,
                    primaryScreen, primaryKeepout, labelFade, body.Id == World.NavTargetBodyId,
                    out labelPos, out float nameOutward);
                DrawBodyName(body, labelPos, secondaryFont, bodyNameWidth, nameOutward);
                // The reticle square is added to the label rects so later labels keep off it.
                if (targetHalf > 0f)
                    _bodyLabelRects.Add(new Rect2(bScreen.X - targetHalf, bScreen.Y - targetHalf,
                        targetHalf * 2f, targetHalf * 2f));
            }

            // A barycentre's hit rule is decided by BarycenterStandsForPair; any other body is
            // hittable when visible or when its label stands apart. A separated label becomes the
            // hit anchor.
            bool hittable = body.IsBarycenter
                ? BarycenterStandsForPair(body, activeBody, visibility, separated, scale)
                : visibility > 0f || separated;
            if (hittable)
                AddBodyHitRegion(body, bScreen, brShown, separated ? labelPos : bScreen, secondaryFont, separated);
        }

        discScope.Dispose();

        // The active body is drawn at the frame origin, after all secondaries.
        if (OnPresentedStage(activeBody))
        {
            using (PerfProbe.Measure("MapView.ActiveBodyDisc"))
            {
                DrawBodyDisc(activeBody, Vec2D.Zero, primaryShownPx, primaryRadiusPx,
                    WithAlphaScale(ColourFor(activeBody), primaryVisibility), BodyNoOutline, WorldToScreen, scale);
                DrawBarycenterLabel(activeBody, primaryScreen, scale, 1f);
                UpdateAtmosphereHalo(activeBody, Vec2D.Zero, cam, 1f, view);
                DrawAtmosphereBoundary(activeBody, Vec2D.Zero, cam, scale, view, 1f);
            }
        }
        // The primary's name is drawn whether or not its disc was on the presented stage.
        DrawBodyName(activeBody, primaryLabelPos, primaryFont, primaryNameWidth, primaryNameOutward);
        // A barycentre primary never gets a hit region here.
        if (!activeBody.IsBarycenter && (primaryVisibility > 0f || primarySeparated))
            AddBodyHitRegion(activeBody, primaryScreen, primaryShownPx, primaryLabelPos, primaryFont, primarySeparated);
        DrawHabitableZoneLabels(view);

        // Presenting stops after the bodies: markers, comm links and vessels are left out.
        if (presenting)
        {
            EndNavMarkerFrame();
            HideUnpaintedBodyVisuals();
            return;
        }

        using (PerfProbe.Measure("MapView.StructureMarkers"))
            DrawStructureMarkers(evalTime, activePrimaryWorld, scale, view, WorldToScreen);
        using (PerfProbe.Measure("MapView.ResourceDeposits"))
            DrawResourceDeposits(evalTime, activePrimaryWorld, scale, view, WorldToScreen);
        DrawMissionSurfaceTarget(evalTime, activePrimaryWorld, scale, WorldToScreen);
        using (PerfProbe.Measure("MapView.ApsisLabelOverlay"))
        {
            DrawPatchedConicsApsisLabelOverlay(activeBody, evalTime, scale, WorldToScreen);
            if (targetApsisOverlay.HasValue)
            {
                var t = targetApsisOverlay.Value;
                DrawTargetApsisMarkers(t.Elements, t.Primary, t.FrameOffset, scale, t.OrbitFade,
                    WorldToScreen, false, true);
            }
        }

        if (orbit != null && !coastingCapture)
        {
            DrawStellarDepartureBurnMarker(activeBody, orbit, evalTime, scale, WorldToScreen);
            DrawBodyInterceptMarkers(activeBody, orbit, evalTime, scale, WorldToScreen);
            DrawGravityAssistEntryGuide();
            DrawRendezvousPassMarkers(orbit, evalTime, scale, WorldToScreen);
            DrawVelocityMatchMarker(orbit, evalTime, scale, WorldToScreen);
            DrawManualTransferMarkers();

            bool showNav = !ManualNavigationShows;
            var navAdvice = showNav ? NavAdvice.Of(World) : NavAdvice.None;
            // Apsis markers fade in over 26 px as the orbit grows past ApsisFadeStartPx, using the
            // semi-major axis for ellipses and periapsis radius otherwise. An orbit spanning the
            // start plus 13 px gets 0.5.
            float apsisGuideFade = (float)Math.Clamp(((orbit.IsElliptic
                ? orbit.SemiMajorAxis : orbit.PeriapsisRadius) * scale - ApsisFadeStartPx) / 26d, 0d, 1d);
            // Null when no leg hits were made; it is passed as-is to the ReachedOnFirstLeg and
            // ApoapsisAhead checks.
            var firstLeg = _orbitLegHits.Count > 0 ? _orbitLegHits[0] : null;
            var activeManeuver = ManeuverPlanForUi();
            var activeStep = activeManeuver.ActiveStep;
            // A transfer counts as active only when nav is shown and the current step transfers to
            // the body now being orbited.
            bool activeTransfer = showNav && activeStep is { Kind: ManeuverStepKind.TransferToBody }
                && activeStep.BodyId == activeBody.Id;
            bool changeDirection = activeTransfer
                && activeManeuver.NextMove == ManeuverPhase.StabilizeOrbit
                && !ManeuverSystem.FallingTowardPeriapsis(activeVsl);
            // The is-or pattern applies to NextMove only, so this reads as activeTransfer and
            // (Coast or TransferBurn).
            bool raiseApoapsis = activeTransfer
                && activeManeuver.NextMove is ManeuverPhase.Coast
                    or ManeuverPhase.TransferBurn;
            // The capture marker is used only when nav is shown and it matches this vessel, body
            // and nav targets.
            var captureMarker = showNav ? World.CaptureBurnMarker : null;
            bool captureBurnMarker = captureMarker != null
                && captureMarker.MatchesContext(activeVsl.Id, activeBody.Id,
                    World.NavTargetBodyId, World.NavTargetVesselId);
            // When the next move is matching orbit direction, the apoapsis belongs to the
            // change-direction marker and the plain Ap label is suppressed.
            bool cutMarkerOwnsApoapsis = showNav && activeManeuver.NextMove
                == ManeuverPhase.MatchOrbitDirection;
            bool brakeMarker = navAdvice.Marker == BurnAdviceMarker.Periapsis
                && navAdvice.Direction is BurnAdviceDirection.Prograde
                    or BurnAdviceDirection.Retrograde;
            bool raiseMarker = navAdvice.Marker == BurnAdviceMarker.Apoapsis
                && navAdvice.Direction is BurnAdviceDirection.Prograde
                    or BurnAdviceDirection.Retrograde;
            // Apoapsis lies at true anomaly pi; its time ahead on this leg drives both the
            // countdown and the absolute warp time EvalTime plus that offset.
            if (cutMarkerOwnsApoapsis && orbit.IsElliptic && apsisGuideFade > 0)
            {
                var apoapsisPoint = OrbitSolver.ApoapsisPoint(orbit);
                double apoapsisTime = ForwardTimeOnLeg(orbit, orbit.TrueAnomalyAtEpoch, Math.PI);
                if (apoapsisPoint.HasValue && ReachedOnFirstLeg(firstLeg, apoapsisTime))
                    NavBracketMarker(NavMarkerSlot.ChangeDirection,
                        WorldToScreen(apoapsisPoint.Value), NavBurnColor,
                        Loc.T("Change direction"),
                        SignedCountdown(apoapsisTime), apsisGuideFade,
                        World.EvalTime + apoapsisTime,
                        apoapsisPoint.Value, NavWarpKind.Burn);
            }
            // This check uses a different slot and text from the one above, and needs the orbit to
            // be elliptic and the guide faded in.
            if (changeDirection && orbit.IsElliptic && apsisGuideFade > 0)
            {
                var apoapsisPoint = OrbitSolver.ApoapsisPoint(orbit);
                double apoapsisTime = ForwardTimeOnLeg(orbit, orbit.TrueAnomalyAtEpoch, Math.PI);
                if (apoapsisPoint.HasValue && ReachedOnFirstLeg(firstLeg, apoapsisTime))
                    NavBracketMarker(NavMarkerSlot.StabilizeBurn,
                        WorldToScreen(apoapsisPoint.Value), NavBurnColor,
                        Loc.T("Burn here"),
                        SignedCountdown(apoapsisTime), apsisGuideFade,
                        World.EvalTime + apoapsisTime,
                        apoapsisPoint.Value, NavWarpKind.Burn);
            }
            if (raiseApoapsis)
            {
                // The capture burn uses its own fade, from the marker's visibility orbit size on
                // the same 26 px ramp, and its absolute BurnTime.
                if (captureBurnMarker && captureMarker != null)
                {
                    var marker = captureMarker;
                    float burnFade = (float)Math.Clamp((marker.VisibilityOrbitSize
                        * scale - ApsisFadeStartPx) / 26d,
                        0d, 1d);
                    if (burnFade > 0)
                        NavBracketMarker(NavMarkerSlot.CaptureBurn,
                            WorldToScreen(marker.BurnPosition), NavBurnColor,
                            Loc.T("Burn here"),
                            SignedCountdown(marker.BurnTime - evalTime), burnFade,
                            marker.BurnTime,
                            marker.BurnPosition, NavWarpKind.Burn);
                }
            }

            // Periapsis is marked only when it lies above the body's surface radius and is reached
            // on the first leg.
            if (orbit.PeriapsisRadius > activeBody.Radius)
            {
                double periapsisTime = ForwardTimeOnLeg(orbit, orbit.TrueAnomalyAtEpoch, 0);
                if (ReachedOnFirstLeg(firstLeg, periapsisTime))
                {
                    var periapsisPoint = OrbitSolver.PeriapsisPoint(orbit);
                    // A periapsis burn marker replaces the Pe label only for brake advice when
                    // apoapsis is not being raised. In any other case, including zero fade, the
                    // plain label is drawn.
                    if (!raiseApoapsis && brakeMarker && apsisGuideFade > 0)
                        NavBracketMarker(NavMarkerSlot.PeriapsisBurn,
                            WorldToScreen(periapsisPoint), NavBurnColor,
                            Loc.T("Burn here"),
                            SignedCountdown(periapsisTime), apsisGuideFade,
                            World.EvalTime + periapsisTime,
                            periapsisPoint, NavWarpKind.Burn);
                    else
                    {
                        // Altitude is radius minus body radius; a 6.6e6 m periapsis around a 6.4e6
                        // m body gives 200 km. Index 0 keys the Pe label, 1 the Ap label.
                        DrawMarker(WorldToScreen(periapsisPoint),
                            FormatApsis(Loc.T("Pe"), orbit.PeriapsisRadius - activeBody.Radius),
                            apsisGuideFade, new OrbitLabelKey(OrbitLabelSite.ActiveApsis, null, 0),
                            null, true, true, primaryScreen);
                    }
                }
            }
            // The plain or burn apoapsis marker is skipped whenever either change-direction marker
            // already owns that point.
            if (orbit.IsElliptic && orbit.ApoapsisRadius > activeBody.Radius && ApoapsisAhead(firstLeg, orbit)
                && !changeDirection && !cutMarkerOwnsApoapsis)
            {
                var apoapsisPoint = OrbitSolver.ApoapsisPoint(orbit);
                if (apoapsisPoint.HasValue && raiseMarker
                    && apsisGuideFade > 0)
                {
                    double apoapsisTime = ForwardTimeOnLeg(orbit, orbit.TrueAnomalyAtEpoch, Math.PI);
                    NavBracketMarker(NavMarkerSlot.ApoapsisBurn,
                        WorldToScreen(apoapsisPoint.Value), NavBurnColor,
                        Loc.T("Burn here"),
                        SignedCountdown(apoapsisTime), apsisGuideFade,
                        World.EvalTime + apoapsisTime,
                        apoapsisPoint.Value, NavWarpKind.Burn);
                }
                else if (apoapsisPoint.HasValue)
                {
                    var apScreen = WorldToScreen(apoapsisPoint.Value);
                    DrawMarker(apScreen,
                        FormatApsis(Loc.T("Ap"), orbit.ApoapsisRadius - activeBody.Radius),
                        apsisGuideFade, new OrbitLabelKey(OrbitLabelSite.ActiveApsis, null, 1),
                        null, true, true, primaryScreen);
                }
            }
        }
        else if (degeneratePreview is { HasApex: true, ApexAltitudeMetres: > 0 })
        {
            // A suborbital lander's only extremum is the apex ahead; label it where the preview shows it.
            DrawMarker(degeneratePreview.ApexScreen,
                FormatApsis(Loc.T("Ap"), degeneratePreview.ApexAltitudeMetres),
                1f, new OrbitLabelKey(OrbitLabelSite.ActiveApsis, null, 1),
                null, true, true, null);
        }

        // Lagrange regions are drawn after the apsis markers and before the comm links and vessel
        // markers.
        DrawLagrangeRegions(evalTime, activePrimaryWorld, scale, view, WorldToScreen);

        using (PerfProbe.Measure("MapView.CommLinks"))
            DrawCommLinks(cam, view, activeBody, activePrimaryWorld, evalTime);

        // Declared with using var, so the probe runs to the end of the method.
        using var vesselMarkerScope = PerfProbe.Measure("MapView.VesselMarkers");

        // Hitboxes are reset again because the local pass rebuilds them from the markers drawn
        // below.
        ResetVesselHitboxes();
        var vslMarker = WorldToScreen(activeVsl.State.Position);
        float mpxPad = MapPx(16);
        // The viewport padded by 16 map px on each side; if MapPx(16) is 16, a 1920x1080 view
        // gives a rect from -16,-16 of size 1952x1112.
        var margin = new Rect2(-mpxPad, -mpxPad,
            view.X + 2f * mpxPad, view.Y + 2f * mpxPad);

        var otherVessels = World.Vessels;
        // Read once so every vessel in the loop takes the same branch.
        bool measuredCraft = CraftMarkersMeasured;
        BeginMarkerBatch();
        for (int i = 0; i < otherVessels.Count; i++)
        {
            var other = otherVessels[i];
            // The active vessel is left out of the loop; it is drawn after the others so it sits
            // on top.
            if (other == activeVsl) continue;
            Vector2 screen;
            float a;
            if (measuredCraft)
            {
                // Measured markers are looked up by the vessel's index in World.Vessels.
                a = MeasuredCraftMarker(i, out screen);
                if (a <= 0f) continue;
            }
            else
            {
                // Without measurements, alpha and position are computed here, and the frame offset
                // moves the vessel into the active primary's frame.
                a = OtherVesselMarkerAlpha(other, other.State.Position, scale);
                if (a <= 0f) continue;
                screen = WorldToScreen(other.State.Position + OtherVesselFrameOffset(other,
                    activeBody, activePrimaryWorld, evalTime));
            }
            PaintOtherVesselMarker(screen, other, margin, a);
        }
        EndMarkerBatch();

        DrawJourneyGhosts(WorldToScreen, scale, view);
        DrawPlayerMarkers(WorldToScreen, evalTime, activePrimaryWorld, margin);
        DrawPlayerLocations(WorldToScreen, evalTime, activePrimaryWorld, margin);
        DrawRemotePlayerTags(true, showGalaxy, WorldToScreen, evalTime, activePrimaryWorld, margin);

        // The active vessel's hitbox is stored only for a finite screen point inside the padded
        // margin.
        DrawVesselMarker(vslMarker, activeVsl);
        if (double.IsFinite(vslMarker.X) && double.IsFinite(vslMarker.Y) && margin.HasPoint(vslMarker))
            _vesselHitboxes[activeVsl.Id] = vslMarker;

        DrawManeuverNodeOverlay();
        DrawLagrangePoints(evalTime, activePrimaryWorld, scale, view, WorldToScreen);
        DrawLagrangeNavigation(evalTime, activePrimaryWorld, scale, WorldToScreen);
        // Closes the nav marker frame opened at the start, then hides visuals not painted this
        // frame.
        EndNavMarkerFrame();
        DrawOrbitHoverDot();
        HideUnpaintedBodyVisuals();

        // A point in the active primary's frame on screen.
        Vector2 WorldToScreen(Vec2D world) => ToScreenPoint(cam.WorldToScreen(world, ToVec(view)), view);

        // A body of the local system where it stands now.
        Vector2 BodyToScreen(CelestialBody body) =>
            WorldToScreen(body.PositionAtTime(evalTime, World.BodyMotion) - activePrimaryWorld);
    }
}
