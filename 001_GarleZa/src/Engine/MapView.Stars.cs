/*
 * Keeps a small cache of procedurally built preview solar systems, collects and draws names for
 * procedural and catalogue stars, moves the camera lock into and out of a remote star's frame, and
 * paints stellar sphere-of-influence halos. The preview cache is a dictionary plus an insertion
 * queue, bounded at eight systems and flushed whenever the world's scale or terrain generation
 * changes. Labels are gathered into one candidate list indexed by star id, so several sources can
 * feed the same star before the draw pass reads it. Halo drawing uses a per-frame set of system
 * ids, so catalogue, retained and procedural passes can overlap without painting a system twice.
 */
using System;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using Godot;

namespace GarleZa.Engine;

/// <summary>Starfield layers, catalogue stars and their reveal transitions.</summary>
internal sealed partial class MapViewController
{
    /// <summary>
    /// If the id is already cached, the stored system is returned and the passed one is discarded.
    /// Otherwise the oldest entries are evicted in insertion order until fewer than eight remain.
    /// Lookups do not refresh an entry's age, so this is first-in-first-out, not
    /// least-recently-used. Example: with eight ids queued, adding a ninth dequeues and removes the
    /// first.
    /// </summary>
    private GarleZa.Core.Bodies.SolarSystem RememberPreviewSystem(string id, GarleZa.Core.Bodies.SolarSystem system)
    {
        if (_builtPreviewSystems.ContainsKey(id))
            return _builtPreviewSystems[id];
        while (_builtPreviewOrder.Count >= 8)
            _builtPreviewSystems.Remove(_builtPreviewOrder.Dequeue());
        _builtPreviewSystems[id] = system;
        _builtPreviewOrder.Enqueue(id);
        return system;
    }

    /// <summary>
    /// Built systems depend on the scale and terrain generation passed to StarSystemContent.Build,
    /// so any change to that pair drops every cached, failed and in-progress preview build. When
    /// the pair is unchanged it returns at once.
    /// </summary>
    private void ForgetPreviewBuildsOnWorldScaleChange()
    {
        var key = (World.SolarSystem.Scale, World.SolarSystem.TerrainGeneration);
        if (key == _builtPreviewKey)
            return;
        _builtPreviewKey = key;
        _builtPreviewSystems.Clear();
        _builtPreviewOrder.Clear();
        _failedPreviewBuilds.Clear();
        _previewBuild = null;
        _previewBuildId = null;
    }

    /// <summary>
    /// The stale check runs before the lookup, so a hit can never return a system built for an old
    /// scale; on a miss the build runs synchronously and is then cached.
    /// </summary>
    private GarleZa.Core.Bodies.SolarSystem BuildProceduralSystem(GarleZa.Core.Galaxy.StarSystemDef star)
    {
        ForgetPreviewBuildsOnWorldScaleChange();
        return _builtPreviewSystems.TryGetValue(star.Id, out var built)
            ? built
            : RememberPreviewSystem(star.Id, BuildProceduralSystemNow(star));
    }

    private GarleZa.Core.Bodies.SolarSystem BuildProceduralSystemNow(GarleZa.Core.Galaxy.StarSystemDef star) =>
        GarleZa.Core.Galaxy.StarSystemContent.Build(star, World.SolarSystem.Scale, World.SolarSystem.TerrainGeneration);

    /// <summary>
    /// True when the star with this seed is already shown by a preview, so the generic procedural
    /// label is skipped. The first case is the remote preview drawn last frame. The second is the
    /// local root system, which is ignored while the active vessel is interstellar, and counts only
    /// when its name is drawn locally or its orbits are visible at this scale. Both cases require
    /// an uncatalogued system.
    /// </summary>
    private bool PreviewOwnsStar(ulong seed)
    {
        if (_remotePreviewVisibleLastDraw && _remotePreviewStar is { IsCatalogued: false } remote && remote.Seed == seed)
            return true;
        var root = World.Galaxy.IsInterstellar(World.ActiveVessel.Id)
            ? null
            : CurrentStarSystem();
        if (root is not { IsCatalogued: false } || root.Seed != seed)
            return false;
        var lightYearsPerPixel = GarleZa.Core.Galaxy.GalacticMapScale.LightYearsPerPixel(_metresPerPixel);
        return CurrentNameOwnedLocally(lightYearsPerPixel) || LoadedSystemOrbitsVisible(lightYearsPerPixel);
    }

    private void CollectProceduralStarLabels(
        System.Collections.Generic.IReadOnlyList<GarleZa.Core.Galaxy.ProceduralStarSample> samples,
        double lightYearsPerPixel,
        float alpha)
    {
        // Near-zero alpha adds nothing, so the whole sample list is skipped.
        if (alpha <= 0.001f)
            return;
        for (var i = 0; i < samples.Count; i++)
        {
            var sample = samples[i];
            if (PreviewOwnsStar(sample.Id))
                continue;
            // combine is true, so a star reached by more than one sample list accumulates alpha
            // instead of keeping only the strongest.
            AddProceduralLabel(
                new ProceduralLabelCandidate(sample, null, alpha, false),
                combine: true);
        }
    }

    /// <summary>
    /// Merges by star id. With combine the alphas add up and are clamped to 1, so 0.6 and 0.7 give
    /// 1. Without it the larger alpha is kept. A non-null Retained replaces the old one, and Pinned
    /// is sticky once set. New ids are appended, and their list index is recorded so later merges
    /// find them.
    /// </summary>
    private void AddProceduralLabel(ProceduralLabelCandidate candidate, bool combine)
    {
        if (_proceduralLabelIndices.TryGetValue(candidate.Id, out var index))
        {
            var old = _proceduralLabelCandidates[index];
            _proceduralLabelCandidates[index] = old with
            {
                Alpha = combine
                    ? Math.Min(1f, old.Alpha + candidate.Alpha)
                    : Math.Max(old.Alpha, candidate.Alpha),
                Retained = candidate.Retained ?? old.Retained,
                Pinned = old.Pinned || candidate.Pinned,
            };
            return;
        }
        _proceduralLabelIndices.Add(candidate.Id, _proceduralLabelCandidates.Count);
        _proceduralLabelCandidates.Add(candidate);
    }

    private string GeneratedStarName(ProceduralLabelCandidate candidate, bool neutronStar)
    {
        // The cache is keyed only by id, so the planet marker chosen on the first call sticks for
        // that star.
        if (_generatedStarNames.TryGetValue(candidate.Id, out var name))
            return name;
        name = GarleZa.Core.Galaxy.ProceduralGalaxySampler.DisplayName(candidate.Sample);
        if (neutronStar && GarleZa.Core.Galaxy.ProceduralGalaxySampler.PulsarHasPlanets(candidate.Sample))
            name += PlanetMarker;
        // When full, the cache is cleared whole instead of evicting single entries, and names are
        // regenerated on demand.
        if (_generatedStarNames.Count >= 4_096)
            _generatedStarNames.Clear();
        _generatedStarNames[candidate.Id] = name;
        return name;
    }

    private void DrawProceduralStarLabels(
        double lightYearsPerPixel,
        float alpha,
        System.Func<GarleZa.Core.Maths.Vec2D, Vector2> toScreen,
        Vector2 view)
    {
        // Alpha is added before this check, so the zoom anchor, stellar target and current system
        // enter the candidate list even when labels are not drawn. combine is false, so they stay
        // at full alpha however other sources fed them.
        var additiveAlpha = GarleZa.Core.Galaxy.GalacticMapScale.StarLabelAlpha(lightYearsPerPixel);
        PresentRemoteRootLabel();
        AddProceduralLabel(new ProceduralLabelCandidate(default, _starZoomAnchor, 1f, false), false);
        AddProceduralLabel(
            new ProceduralLabelCandidate(
                default,
                GeneratedStars.Overlay.Catalog.TryById(World.StellarTarget?.StarSystemId),
                1f,
                false),
            false);
        AddProceduralLabel(
            new ProceduralLabelCandidate(
                default,
                GeneratedStars.Overlay.Catalog.TryById(World.Galaxy.CurrentSystemId),
                1f,
                false),
            false);
        if (additiveAlpha <= 0.001f)
            return;
        var currentDef = GeneratedStars.Overlay.Catalog.TryById(World.Galaxy.CurrentSystemId);
        var font = MapFont(9);
        foreach (var candidate in _proceduralLabelCandidates)
        {
            // The current system is skipped when its name is already drawn locally, which avoids
            // two labels for one star.
            if (candidate.Id == currentDef?.Seed && CurrentNameOwnedLocally(lightYearsPerPixel))
                continue;
            // Final label alpha is the candidate's accumulated alpha scaled by the zoom-dependent
            // label alpha.
            var labelAlpha = candidate.Alpha * additiveAlpha;
            if (labelAlpha <= 0.001f)
                continue;

            var position = toScreen(candidate.Position);
            // Only labels whose anchor lies inside the view rectangle are kept; partly visible
            // text around an off-screen star is not drawn.
            if (position.X < 0f || position.Y < 0f || position.X > view.X || position.Y > view.Y)
                continue;
            var retained = candidate.Retained;
            var currentLabel = retained != null && retained.Id == World.StellarTarget?.StarSystemId;
            // Pinned labels fade by StarNameCentreAlpha unless they name the current stellar
            // target, which stays at full strength.
            if (candidate.Pinned && !currentLabel)
                labelAlpha *= StarNameCentreAlpha(position, view);
            if (labelAlpha <= 0.001f)
                continue;
            var owner = retained ?? GeneratedStars.Edited(candidate.Sample);
            var appearance = GeneratedStars.Appearance(candidate.Sample);
            // A catalogue or edited definition decides the star class; the sample's appearance is
            // used only when there is no such definition.
            var blackHole = owner?.Star.Class == StellarClass.BlackHole
                            || (owner == null && appearance.IsBlackHole);
            var neutronStar = owner?.Star.Class == StellarClass.NeutronStar
                              || (owner == null && appearance.IsNeutronStar);
            var brightness = retained != null
                ? CatalogStarBrightness(retained)
                : appearance.Brightness;
            // Black holes and neutron stars get a visibility from the zoom level, and other stars
            // from their point brightness. Under 0.3 no label is drawn, even when labelAlpha is
            // high.
            var visibility = candidate.Alpha * (blackHole || neutronStar
                ? GeneratedBlackHoleVisibility(lightYearsPerPixel)
                : StarPointOpacity(brightness));
            if (visibility < 0.3f)
                continue;

            var name = owner != null
                ? StarLabel(owner)
                : GeneratedStarName(candidate, neutronStar);
            var colour = owner != null
                ? CatalogStarColour(owner)
                : blackHole ? StellarBlackHoleColour : neutronStar ? NeutronStarColour : ProceduralStarColour(appearance.TemperatureK);
            // The name sits six map pixels right of the star and five pixels above it.
            var nameOrigin = position + new Vector2(MapPx(6f), -MapPx(5f));
            var nameColour = new Color(colour, labelAlpha * LoadedStarLabelAlpha);
            // Pinned names bypass the queue and are drawn only where PlaceLabel finds room. Either
            // way the loop moves on to the next candidate.
            if (candidate.Pinned)
            {
                if (PlaceLabel(position, ref nameOrigin, name, font, true, view))
                    PresentStarName(
                        name,
                        candidate.Position,
                        GarleZa.Core.Maths.Vec2D.Zero,
                        position,
                        nameOrigin,
                        font,
                        nameColour,
                        candidate.Id);
                continue;
            }
            // The priority value is the star's brightness plus 150 for black holes and neutron
            // stars.
            QueueStarLabel(
                position,
                nameOrigin,
                name,
                font,
                nameColour,
                (blackHole || neutronStar ? 150f : 0f) + brightness,
                candidate.Position,
                true,
                MapPx(6f),
                MapPx(3f),
                visibility,
                candidate.Id);
        }
    }

    /// <summary>Solar system in which the camera lock resolves its body.</summary>
    private GarleZa.Core.Bodies.SolarSystem CameraLockSystem =>
        _cameraRemoteStar != null && _remotePreviewSystem != null
            ? _remotePreviewSystem
            : World.SolarSystem;

    /// <summary>
    /// With a remote lock this chain yields null when there is no flight session, client or replica
    /// for that star.
    /// </summary>
    private GarleZa.Core.Bodies.IBodyMotionSource CameraLockMotion =>
        _cameraRemoteStar == null
            ? World.BodyMotion
            : FlightSession?.Client?.JourneyMapReplica(_cameraRemoteStar.Id)?.BodyMotion;

    private double CameraLockTime => _cameraRemoteStar == null ? World.EvalTime : _remotePreviewEvalTime;

    /// <summary>
    /// A remote star that has no dormant system entry yields an empty vessel list instead of null.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<GarleZa.Core.Sim.Vessel> CameraLockVessels =>
        _cameraRemoteStar == null
            ? World.Vessels
            : World.Galaxy.DormantSystems.TryGetValue(_cameraRemoteStar.Id, out var remote)
                ? remote.Vessels
                : Array.Empty<GarleZa.Core.Sim.Vessel>();

    private Vec2D CameraLockVesselPosition(GarleZa.Core.Sim.Vessel vessel)
    {
        // Local interstellar vessels are placed through the active-primary frame; other local
        // vessels use their stored state position.
        if (_cameraRemoteStar == null)
            return World.Galaxy.IsInterstellar(vessel.Id)
                ? ActivePositionInPrimaryFrame(vessel)
                : vessel.State.Position;
        return RemoteVesselPosition(vessel, CameraLockTime);
    }

    /// <summary>
    /// Sleeping vessels and vessels without rails stay at their stored position. Otherwise the
    /// orbit is solved at the time elapsed since the rails epoch, counted from EpochSimTime.
    /// Example: evalTime 1000, EpochSimTime 100 and Epoch 200 solve at 700.
    /// </summary>
    private Vec2D RemoteVesselPosition(GarleZa.Core.Sim.Vessel vessel, double evalTime)
    {
        if (vessel.Sleeping || vessel.Rails is not { } rails)
            return vessel.State.Position;
        return OrbitSolver.StateAtTime(
            rails.Elements,
            evalTime - World.EpochSimTime - rails.Epoch).Position;
    }

    private GarleZa.Core.Maths.MapViewCamera CameraInRemoteSystem(
        GarleZa.Core.Galaxy.StarSystemDef star)
    {
        // Already locked on this star: the focus is the pan offset plus the lock anchor at remote
        // time, with zoom and angle unchanged.
        if (_cameraRemoteStar?.Id == star.Id)
            return new(_panOffset.Add(LockAnchorWorld(CameraLockTime)), _metresPerPixel, _cameraAngle);
        // Otherwise the current focus is moved into the star's frame by subtracting the star's
        // position in the active frame. The hi and lo parts are negated separately so the precise
        // value keeps its precision.
        var source = CurrentCamera();
        var target = GalacticPositionInActiveFrame(star.PositionLightYears);
        return new(
            source.PreciseFocus.Add(new GarleZa.Core.Maths.PreciseVec2(-target.Hi, -target.Lo)),
            source.MetresPerPixel,
            source.Angle);
    }

    private void CaptureRemoteCamera(GarleZa.Core.Galaxy.StarSystemDef star)
    {
        // No capture while a remote lock or a vessel lock is already held.
        if (_cameraRemoteStar != null || _lockVesselId != null)
            return;
        var viewport = _host.GetViewportRect().Size;
        // Capture only when half the smaller viewport side, in metres, is within three SOI radii.
        // Example: with an SOI of 1e12 m and a 1000 px side, capture needs at most 6e9 metres per
        // pixel.
        if (_metresPerPixel * Math.Min(viewport.X, viewport.Y) * 0.5 >
            GarleZa.Core.Galaxy.StellarSoiBoundary.RadiusMetres(star) * 3)
            return;
        // The tap card view is taken before the frame switch and restamped afterwards so its
        // keep-out follows the new camera. _remotePreviewSystem must already be set, because its
        // sun becomes the lock body.
        var oldCard = CurrentTapCardView();
        var source = CurrentCamera().PreciseFocus;
        var target = GalacticPositionInActiveFrame(star.PositionLightYears);
        _panOffset = source.Add(new GarleZa.Core.Maths.PreciseVec2(-target.Hi, -target.Lo));
        _cameraRemoteStar = star;
        _lockBodyId = _remotePreviewSystem.Sun.Id;
        _lockAnchorWorld = Vec2D.Zero;
        UpdateCameraLock();
        RestampTapCardKeepOut(oldCard);
    }

    private void ReleaseRemoteCamera()
    {
        if (_cameraRemoteStar == null)
            return;
        // This reverses the capture: the lock goes to the local sun, any vessel lock is cleared,
        // and the anchor is set at the sun's current position. The old precise focus is carried
        // into the local frame by removing the root's offset from the active primary.
        var oldCard = CurrentTapCardView();
        var oldCamera = CurrentCamera().PreciseFocus;
        _cameraRemoteStar = null;
        _lockBodyId = World.SolarSystem.Sun.Id;
        _lockVesselId = null;
        _lockAnchorWorld = World.SolarSystem.Sun.PositionAtTime(World.EvalTime, World.BodyMotion);
        _panOffset = oldCamera.Add(-RootRelativeToActivePrimary(World.EvalTime));
        RestampTapCardKeepOut(oldCard);
    }

    public bool DevFocusRemoteBody(
        string starSystemId,
        string bodyId,
        double radiusPx)
    {
        // Written as !(radiusPx > 0) so a NaN radius is refused along with zero and negative
        // values. Unknown stars or bodies also return false.
        if (World == null || !(radiusPx > 0))
            return false;
        // The fixed catalogue is tried first and procedural ids second. Even catalogue stars are
        // built through the cached procedural path to find the body.
        var star = GarleZa.Core.Galaxy.GalacticCatalog.Default.TryById(starSystemId)
                   ?? GarleZa.Core.Galaxy.ProceduralGalaxySampler.TrySystemById(starSystemId);
        if (star == null)
            return false;
        var system = BuildProceduralSystem(star);
        var body = system.TryById(bodyId);
        if (body == null)
            return false;
        var time = World.EvalTime;
        // The body's offset from its sun, in metres, is converted to light years and added to the
        // star's galactic position.
        var offset = (body.PositionAtTime(time) - system.Sun.PositionAtTime(time)) /
                     GarleZa.Core.Galaxy.AstronomicalUnits.MetresPerLightYear;
        var point = star.PositionLightYears + offset;
        // The scale is set so the body's radius spans radiusPx pixels. Example: a 6.4e6 m radius
        // at 64 px gives 1e5 metres per pixel, divided by metres per light year.
        var lightYearsPerPixel = body.Radius / radiusPx /
                                 GarleZa.Core.Galaxy.AstronomicalUnits.MetresPerLightYear;
        DevFocusGalacticPoint(point.X, point.Y, lightYearsPerPixel);
        return true;
    }

    private void DrawSystemSoiHalo(
        GarleZa.Core.Galaxy.StarSystemDef system,
        double lightYearsPerPixel,
        GarleZa.Core.Galaxy.StarSystemDef currentDef,
        Vec2D rootRelMetres,
        GarleZa.Core.Maths.MapViewCamera cam,
        Vector2 view)
    {
        // The per-frame id set stops a system reached by more than one pass from drawing twice; a
        // non-positive or NaN scale draws nothing.
        if (!(lightYearsPerPixel > 0) || !_stellarSoiSystemsDrawn.Add(system.Id))
            return;

        var min = Math.Min(view.X, view.Y);
        DrawStellarSoiHalo(
            system.PositionLightYears,
            StellarSoiBoundary.RadiusLightYears(system),
            lightYearsPerPixel,
            min * StellarSoiFadeStartViewFraction,
            min * StellarSoiFadeEndViewFraction,
            currentDef,
            rootRelMetres,
            cam,
            view);
    }

    private void DrawStellarSoiHalos(
        Vec2D min,
        Vec2D max,
        double lightYearsPerPixel,
        GarleZa.Core.Galaxy.StarSystemDef currentDef,
        Vec2D rootRelMetres,
        GarleZa.Core.Maths.MapViewCamera cam,
        Vector2 view)
    {
        if (!(lightYearsPerPixel > 0))
            return;

        var min0 = Math.Min(view.X, view.Y);
        var fadeStartPx = min0 * StellarSoiFadeStartViewFraction;
        var fadeEndPx = min0 * StellarSoiFadeEndViewFraction;
        var maximumSoi = GarleZa.Core.Galaxy.GalacticCatalog.Default.LargestSoiRadiusLightYears;
        // If even the largest SOI in the catalogue is smaller on screen than the fade start, no
        // halo can show, so every pass is skipped.
        if (maximumSoi / lightYearsPerPixel < fadeStartPx)
            return;

        // The search box grows by the largest SOI, so systems outside the view whose halo reaches
        // into it are still drawn.
        var searchMin = min - new Vec2D(maximumSoi, maximumSoi);
        var searchMax = max + new Vec2D(maximumSoi, maximumSoi);
        foreach (var system in GarleZa.Core.Galaxy.GalacticCatalog.Default.Systems)
        {
            var position = system.PositionLightYears;
            if (position.X < searchMin.X || position.X > searchMax.X ||
                position.Y < searchMin.Y || position.Y > searchMax.Y)
                continue;
            DrawSystemSoiHalo(
                system,
                lightYearsPerPixel,
                currentDef,
                rootRelMetres,
                cam,
                view);
        }
        // Retained systems are drawn even when the box test missed them; the id set stops a second
        // draw of any already painted.
        DrawRetainedSoiHalo(currentDef);
        DrawRetainedSoiHalo(_remotePreviewStar);
        DrawRetainedSoiHalo(_starZoomAnchor);

        if (!GarleZa.Core.Galaxy.GalacticCatalog.Default.GeneratesStars)
            return;

        DrawProceduralStellarSoiHalos(
            GarleZa.Core.Galaxy.GalaxyStarField.MilkyWay,
            min,
            max,
            lightYearsPerPixel,
            currentDef,
            rootRelMetres,
            cam,
            view);

        // Cluster member halos are gated here, while the procedural pass checks the same condition
        // itself.
        if (!StellarSoiHalosVisible(lightYearsPerPixel, view))
            return;

        DrawClusterMemberSoiHalos(
            min,
            max,
            lightYearsPerPixel,
            fadeStartPx,
            fadeEndPx,
            currentDef,
            rootRelMetres,
            cam,
            view);

        void DrawRetainedSoiHalo(GarleZa.Core.Galaxy.StarSystemDef retained)
        {
            if (retained != null)
                DrawSystemSoiHalo(retained, lightYearsPerPixel, currentDef,
                    rootRelMetres, cam, view);
        }
    }

    /// <summary>Procedural reveal is at half a world unit; its SOI cannot draw first.</summary>
    private static bool StellarSoiHalosVisible(double lightYearsPerPixel, Vector2 view) =>
        lightYearsPerPixel > 0 &&
        1d / lightYearsPerPixel >= Math.Min(view.X, view.Y) * StellarSoiFadeStartViewFraction;

    private void DrawProceduralStellarSoiHalos(
        GarleZa.Core.Galaxy.GalaxyStarField field,
        Vec2D min,
        Vec2D max,
        double lightYearsPerPixel,
        GarleZa.Core.Galaxy.StarSystemDef currentDef,
        Vec2D rootRelMetres,
        GarleZa.Core.Maths.MapViewCamera cam,
        Vector2 view)
    {
        // Requires a star-generating galaxy and halos large enough to pass StellarSoiHalosVisible.
        if (!GarleZa.Core.Galaxy.GalacticCatalog.Default.GeneratesStars ||
            !StellarSoiHalosVisible(lightYearsPerPixel, view))
            return;

        // The query box is widened by one light year on each side, and the shared scratch list is
        // cleared before each query.
        var margin = new Vec2D(1.0, 1.0);
        _stellarSoiProceduralScratch.Clear();
        field.QueryAtLevel(
            min - margin,
            max + margin,
            2,
            _stellarSoiProceduralScratch,
            512,
            false);
        var fadeStartPx = Math.Min(view.X, view.Y) * StellarSoiFadeStartViewFraction;
        var fadeEndPx = Math.Min(view.X, view.Y) * StellarSoiFadeEndViewFraction;
        foreach (var sample in _stellarSoiProceduralScratch)
        {
            // Only samples that are systems get a halo.
            if (!GarleZa.Core.Galaxy.ProceduralGalaxySampler.IsSystemSample(sample))
                continue;
            DrawStellarSoiHalo(
                sample.PositionLightYears,
                StellarSoiBoundary.RadiusLightYears(sample),
                lightYearsPerPixel,
                fadeStartPx,
                fadeEndPx,
                currentDef,
                rootRelMetres,
                cam,
                view);
        }
    }

    /// <summary>Largest free share of a circular halo after any intervening mapped cloud.</summary>
    private float NebulaSoiHaloShare(Vector2 centre)
    {
        // Starts fully visible and keeps the smallest share left by any nebula that hides halos,
        // so the densest cloud decides.
        var share = 1f;
        foreach (var nebula in _nebulaeOnScreen)
        {
            if (!GarleZa.Core.Galaxy.NebulaMapBand.HidesSoiHalos(nebula.Nebula))
                continue;
            share = Math.Min(share, GarleZa.Core.Galaxy.NebulaMapBand.SoiHaloShare(
                centre.DistanceTo(nebula.Centre),
                nebula.RadiusPixels,
                nebula.Alpha,
                MapPx(40f)));
        }
        return share;
    }

    /// <summary>One stellar attraction boundary, painted as a halo.</summary>
    private void DrawStellarSoiHalo(
        Vec2D starLightYears,
        double radiusLightYears,
        double lightYearsPerPixel,
        double fadeStartPx,
        double fadeEndPx,
        GarleZa.Core.Galaxy.StarSystemDef currentDef,
        Vec2D rootRelMetres,
        GarleZa.Core.Maths.MapViewCamera cam,
        Vector2 view)
    {
        // The radius in pixels is run through a smooth band between the fade limits. Non-finite
        // screen centres from extreme zoom are skipped.
        var radiusPx = radiusLightYears / lightYearsPerPixel;
        var fade = GarleZa.Core.Galaxy.GalacticMapScale
            .SmoothBand(radiusPx, fadeStartPx, fadeEndPx);
        if (fade <= 0.001f)
            return;

        var centre = GalacticToScreen(starLightYears, currentDef, rootRelMetres, cam, view);
        if (!double.IsFinite(centre.X) || !double.IsFinite(centre.Y))
            return;

        // Nebula cover scales the fade after the band, and a halo hidden by cloud is not drawn.
        fade *= NebulaSoiHaloShare(ToGodot(centre));
        if (fade <= 0.001f)
            return;

        // Skip when every corner of the view lies well inside the halo.
        var offMargin = radiusPx * 0.85f;
        // offX and offY are the distances from the centre to the farthest view edges, so together
        // they reach the farthest corner. Example: a 1000 by 800 view centred at (500, 400) has a
        // corner 640 px away, so a halo over about 753 px in radius is skipped.
        var offX = Math.Max(Math.Abs(centre.X), Math.Abs(view.X - centre.X));
        var offY = Math.Max(Math.Abs(centre.Y), Math.Abs(view.Y - centre.Y));
        if (offX * offX + offY * offY < offMargin * offMargin)
            return;

        DrawSoiHalo(ToGodot(centre), (float)radiusPx, 0, view, fade);
        // Counts only halos that were actually painted.
        _stellarSoiHalosDrawn++;
    }

    /// <summary>
    /// Nearest reachable preview candidate among catalogue rows, procedural
    /// systems, galactic nuclei and held cluster members.
    /// </summary>
    private GarleZa.Core.Galaxy.StarSystemDef NearestPreviewCandidate(
        Vec2D focusLightYears,
        double captureLightYears,
        double lightYearsPerPixel)
    {
        // The catalogue, procedural and cluster searches run only at or below the unresolved-star
        // scale; the nucleus search runs whenever the galaxy generates stars.
        var unresolvedLive = lightYearsPerPixel <= MaximumUnresolvedStarSearchLightYearsPerPixel;
        GarleZa.Core.Galaxy.StarSystemDef catalogued;
        using (PerfProbe.MeasureDeep("MapView.PreviewCatalogSearch"))
            catalogued = unresolvedLive
                ? GarleZa.Core.Galaxy.GalacticCatalog.Default.Nearest(focusLightYears, captureLightYears)
                : null;
        var proceduralGalaxy = GarleZa.Core.Galaxy.GalacticCatalog.Default.GeneratesStars;
        GarleZa.Core.Galaxy.StarSystemDef procedural;
        using (PerfProbe.MeasureDeep("MapView.PreviewProceduralSearch"))
            procedural = unresolvedLive && proceduralGalaxy
                ? GarleZa.Core.Galaxy.ProceduralGalaxySampler.NearestSystemInAnyGalaxy(focusLightYears, captureLightYears)
                : null;
        GarleZa.Core.Galaxy.StarSystemDef nucleus;
        using (PerfProbe.MeasureDeep("MapView.PreviewNucleusSearch"))
            nucleus = proceduralGalaxy
                ? NearestNucleus(focusLightYears, captureLightYears)
                : null;
        // A nucleus replaces the procedural hit only when it is strictly nearer, so a tie keeps
        // the procedural system.
        if (nucleus != null &&
            (procedural == null ||
             (nucleus.PositionLightYears - focusLightYears).LengthSquared <
             (procedural.PositionLightYears - focusLightYears).LengthSquared))
            procedural = nucleus;
        // The catalogue result is the baseline, and the procedural result replaces it only when
        // strictly nearer.
        var nearest = catalogued;
        if (procedural != null &&
            (nearest == null ||
             (procedural.PositionLightYears - focusLightYears).LengthSquared <
             (nearest.PositionLightYears - focusLightYears).LengthSquared))
            nearest = procedural;
        // A held cluster member wins only when strictly nearer, and it is turned into a definition
        // only then. The result is null when no search finds anything within capture range.
        using (PerfProbe.MeasureDeep("MapView.PreviewClusterSearch"))
            if (unresolvedLive && TryNearestHeldClusterMember(focusLightYears, captureLightYears, out var members, out var memberIndex))
            {
                if (nearest == null ||
                    (members.Position(memberIndex) - focusLightYears).LengthSquared <
                    (nearest.PositionLightYears - focusLightYears).LengthSquared)
                    nearest = GeneratedStars.Resolve(members, memberIndex);
            }
        return nearest;
    }
}
