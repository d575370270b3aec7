/*
 * Draws a zoomed-in preview of one remote star system on the galactic map, then hands it back when
 * the zoom pulls out. Each draw picks a star near the focus: the locked anchor, the nearest
 * candidate, the star holding the camera, or a galaxy nucleus seen up close. It then adopts a
 * SolarSystem for that star from the shared journey's replica, from a dormant system, or from a
 * built preview. Orbits, bodies, labels, hit regions and vessels are drawn from the preview's
 * display clock. The _remotePreview* fields are shared state: adopting always releases first, and
 * releasing saves a frozen replay time per star so a later visit resumes that clock.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Navigation;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using Godot;
using PlatformLoc = GarleZa.Loc;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    /// <summary>
    /// Runs once per map draw and is the single path that picks, adopts, clocks and draws the
    /// preview. toScreen is not used here; body and vessel positions go through
    /// _galacticOffsetToScreen from the star's position.
    /// </summary>
    private void DrawRemoteSystemPreview(Vec2D focusLightYears, double lightYearsPerPixel,
        Func<Vec2D, Vector2> toScreen, Vector2 view)
    {
        // Per-draw outputs are reset before any early return, so a preview that stops showing
        // leaves no stale click targets or root label.
        _remoteBodyHitRegions.Clear();
        _remotePreviewVisibleLastDraw = false;
        _remoteRootLabel = null;
        // A galaxy alpha of 1 means the fully galactic view, so the whole preview and its per-body
        // caches are let go.
        if (GalacticMapScale.GalaxyAlpha(lightYearsPerPixel) >= 1f)
        {
            ReleaseRemoteSystemPreview();
            return;
        }
        // Capture radius is 0.55 of the view diagonal in light-years; for example, 1e-3 ly/px in a
        // 1000×600 view (diagonal ≈1166 px) gives ≈0.64 ly.
        double captureLightYears = CaptureLightYears(lightYearsPerPixel, view);
        StarSystemDef? candidate = null;
        // The locked zoom anchor is kept while it stays inside the capture radius, and the
        // nearest-candidate search runs only when it is not.
        StarSystemDef? locked = _starZoomAnchor;
        if (locked is not null
            && _galacticFocusDistanceLightYears(locked.PositionLightYears) <= captureLightYears)
            candidate = locked;
        using (var searchScope = PerfProbe.MeasureDeep("MapView.PreviewSearch"))
            candidate ??= NearestPreviewCandidate(focusLightYears, captureLightYears,
                lightYearsPerPixel);
        // The star the camera sits in is either the explicit camera star or, while a preview
        // system is held, the previewed star.
        StarSystemDef? cameraStar = _cameraRemoteStar ?? (_remotePreviewSystem is not null
            ? _remotePreviewStar : null);
        StarSystemDef? primary = candidate;
        if (cameraStar is not null)
        {
            double distance = _galacticFocusDistanceLightYears(cameraStar.PositionLightYears);
            // The larger of the held preview's computed extent (only when this star is the one
            // previewed) and the star's SOI boundary, so a system wider than its SOI is not
            // dropped early.
            double soi = Math.Max(
                cameraStar.Id == _remotePreviewStar?.Id ? _remotePreviewRadiusLightYears : 0.0,
                StellarSoiBoundary.RadiusLightYears(cameraStar));
            // With no candidate, the camera star stays if it is the explicit camera star or lies
            // within soi plus capture. With a candidate, it wins if it is that star, if the focus
            // is inside its SOI, or if it is no farther than the candidate. This keeps the preview
            // from jumping to a neighbour while the view is inside a system.
            if (candidate is null
                ? ReferenceEquals(cameraStar, _cameraRemoteStar) || distance <= soi + captureLightYears
                : candidate.Id == cameraStar.Id || distance <= soi
                  || distance <= _galacticFocusDistanceLightYears(candidate.PositionLightYears))
                primary = cameraStar;
        }
        StarSystemDef? nucleusCandidate;
        // A nucleus close-up outranks the primary choice: first the camera star is tested, then
        // the nearest nucleus within the capture radius.
        if (cameraStar is not null
            && NucleusCloseUp(cameraStar, lightYearsPerPixel, captureLightYears))
            nucleusCandidate = cameraStar;
        else
        {
            StarSystemDef? nearestNucleus = NearestNucleus(focusLightYears, captureLightYears);
            nucleusCandidate = nearestNucleus is not null
                && NucleusCloseUp(nearestNucleus, lightYearsPerPixel, captureLightYears)
                ? nearestNucleus : null;
        }
        StarSystemDef? star = nucleusCandidate ?? primary;
        using (var resolveScope = PerfProbe.MeasureDeep("MapView.PreviewResolve"))
            star = star is null ? null : GeneratedStars.Resolve(star);
        bool interstellarFlight = World.Galaxy.IsInterstellar(World.ActiveVessel.Id);
        // The preview is dropped when the zoom is not fine enough for this star, and for the
        // loaded current system unless the active vessel is in interstellar flight.
        if (star is null || !RemotePreviewMayResolve(star, lightYearsPerPixel)
            || (star.Id == World.Galaxy.CurrentSystemId && !interstellarFlight))
        {
            ReleaseRemoteSystemPreview();
            return;
        }

        // A tracked vessel brings a galaxy-link replica (its system, clock, and free-flight
        // motion); an untracked one replays its dormant system's closed-form mean motions.
        var replica = FlightSession?.Client?.JourneyMapReplica(star.Id);
        bool hasDormant = World.Galaxy.DormantSystems.TryGetValue(
            star.Id, out DormantStellarSystem dormant);
        // World time is used only for an untracked dormant system that still holds vessels, since
        // such a system keeps running. Every other case replays on its own frozen clock.
        bool usesWorldTime = replica is null && hasDormant && dormant!.Vessels.Count > 0;
        // A new adoption happens when the star changes, nothing is held, or the held SolarSystem
        // is not the very instance the replica or dormant entry now provides.
        if (_remotePreviewStar?.Id != star.Id
            || _remotePreviewSystem is null
            || (replica is not null
                ? !ReferenceEquals(_remotePreviewSystem, replica.SolarSystem)
                : hasDormant && !ReferenceEquals(_remotePreviewSystem, dormant!.System)))
        {
            // Source priority is replica system, then dormant system, then a built preview. Only
            // the last can yield null, which drops the preview.
            SolarSystem? replicaSystem;
            if (replica?.SolarSystem is not null)
                replicaSystem = replica.SolarSystem;
            else if (hasDormant)
                replicaSystem = dormant!.System;
            else
                replicaSystem = PreviewSystemOrBuild(star);
            SolarSystem? previewSystem = replicaSystem;
            if (previewSystem is null)
            {
                ReleaseRemoteSystemPreview();
                return;
            }
            using (var adoptScope = PerfProbe.MeasureDeep("MapView.PreviewAdopt"))
                AdoptRemotePreview(star, previewSystem, usesWorldTime);
        }
        else if (usesWorldTime != _remotePreviewUsesWorldTime)
        {
            _remotePreviewUsesWorldTime = usesWorldTime;
            _remotePreviewEvalTime = World.EvalTime;
        }
        if (_remotePreviewSystem is null) return;

        float alpha = (float)Math.Max(
            GalacticMapScale.LocalSystemAlpha(lightYearsPerPixel),
            GalacticMapScale.SmoothBand(
                _remotePreviewRadiusLightYears / lightYearsPerPixel, 6, 20));
        // Faded out but still held: only the camera is released, so the system and its caches stay
        // for the next zoom-in. A nucleus close-up draws even at zero alpha.
        if (alpha <= 0.001f && star.Id != nucleusCandidate?.Id)
        {
            ReleaseRemoteCamera();
            return;
        }
        // A replica drives its own clock and a running dormant system follows world time.
        // Otherwise _remotePreviewEvalTime keeps the frozen or restored value set at adoption.
        if (replica is not null)
            _remotePreviewEvalTime = replica.EvalTime;
        else if (_remotePreviewUsesWorldTime)
            _remotePreviewEvalTime = World.EvalTime;
        _remotePreviewVisibleLastDraw = true;
        CaptureRemoteCamera(star);
        using (var bodyScope = PerfProbe.MeasureDeep("MapView.PreviewBodies"))
            DrawRemoteSystemBodies(star, _remotePreviewSystem, _remotePreviewEvalTime,
                lightYearsPerPixel, alpha, toScreen, view);
        if (replica is not null)
            DrawRemoteSharedJourneyVessels(star, replica, alpha, view);
        // Dormant ships follow the preview clock when there is no replica, and world time when a
        // replica is present.
        if (hasDormant)
            DrawRemoteDormantVessels(star, dormant!,
                replica is null ? _remotePreviewEvalTime : World.EvalTime,
                alpha, view, replica);
    }

    /// <summary>Adopts <paramref name="star"/>'s <paramref name="system"/> as the remote preview,
    /// retaining its star glyph and current evaluation clock (the replay time, or world time
    /// for a system that keeps running — now a dormant one, with vessels still in it).</summary>
    private void AdoptRemotePreview(StarSystemDef star, SolarSystem system, bool usesWorldTime)
    {
        // Releasing first saves the outgoing star's frozen time and frees its per-body caches
        // before any field is overwritten.
        ReleaseRemoteSystemPreview();
        _remotePreviewStar = star;
        _remoteRootGlyph = RetainedStarGlyph(star);
        _remotePreviewSystem = system;
        _remotePreviewRadiusLightYears = RemoteSystemRadiusLightYears(system);
        _remotePreviewUsesWorldTime = usesWorldTime;
        // A replay clock resumes from the time saved when this star was last released. A first
        // visit starts at the current world time.
        _remotePreviewEvalTime = usesWorldTime
            ? World.EvalTime
            : _remotePreviewFrozenTimes.TryGetValue(star.Id, out double frozen)
                ? frozen : World.EvalTime;
    }

    /// <summary>Adopts a just-departed system's display clock BEFORE the chart presents it, so
    /// the cached command map updates in place and the departing trail — pruned at
    /// <c>EvalTime</c> — never collapses to the link seed. The departing ship still flies in
    /// that system while the client's replica worker catches up; without a preview it would
    /// reappear as a synthetic link step. Must run after the departure's vessel is dormant.</summary>
    public void HoldDepartedSystem(string systemId)
    {
        // Returns without effect when there is no world, when the system is not dormant, or when
        // the default catalogue has no star with this id.
        if (World is null
            || !World.Galaxy.DormantSystems.TryGetValue(systemId, out DormantStellarSystem dormant)
            || GalacticCatalog.Default.TryById(systemId) is not { } star)
            return;
        // The clock follows world time only while the dormant system still has vessels.
        AdoptRemotePreview(GeneratedStars.Resolve(star), dormant.System, dormant.Vessels.Count > 0);
        RequestRedraw();
    }

    /// <summary>Adopts an already-built system — the shared journey's replica — without
    /// rebuilding it.</summary>
    private void HoldRemoteSystem(StarSystemDef star, SolarSystem system)
    {
        star = GeneratedStars.Resolve(star);
        // Skipped for the loaded current system and when this exact instance is already held,
        // since adopting again would release and rebuild its caches.
        if (star.Id == World.Galaxy.CurrentSystemId
            || (_remotePreviewStar?.Id == star.Id
                && ReferenceEquals(_remotePreviewSystem, system)))
            return;
        // World time is chosen only when the given system is the dormant entry's own instance and
        // still has vessels.
        bool dormant = World.Galaxy.DormantSystems.TryGetValue(
            star.Id, out DormantStellarSystem? dormantSystem)
            && ReferenceEquals(dormantSystem.System, system)
            && dormantSystem.Vessels.Count > 0;
        AdoptRemotePreview(star, system, dormant);
    }

    private void ReleaseRemoteSystemPreview()
    {
        ReleaseRemoteCamera();
        // Only replay clocks are saved. World-time systems resume from world time on their next
        // adoption.
        if (_remotePreviewStar is not null && !_remotePreviewUsesWorldTime)
            _remotePreviewFrozenTimes[_remotePreviewStar.Id] = _remotePreviewEvalTime;
        // Bodies of the loaded World.SolarSystem are skipped, so caches shared with the local
        // chart survive a preview release.
        if (_remotePreviewSystem is not null && !ReferenceEquals(_remotePreviewSystem, World.SolarSystem))
            foreach (var body in _remotePreviewSystem.Bodies)
            {
                _terrainSilhouetteCache.Remove(body);
                _detailedArcCache.Remove(body);
                _pictureDiscFrames.Remove(body);
                _waterPlanets.Remove(body.Id);
                _atmoHalos.Remove(body.Id);
                _accretionDisks.Remove(body.Id);
                _haloInner.Remove(body.Id);
                // The body canvas is detached from _bodySurfaces and queued for freeing, together
                // with any under-ring node it owns.
                if (_bodyCanvases.Remove(body.Id, out var canvas))
                {
                    _bodySurfaces.RemoveChild(canvas);
                    canvas.QueueFree();
                    canvas.RingsUnder?.QueueFree();
                }
                // Star painters are freed immediately with Free, unlike the canvases, which are
                // queued.
                if (_starPainters.Remove(body.Id, out var painter))
                    painter.Free();
            }
        _remotePreviewStar = null;
        _remotePreviewSystem = null;
        _remotePreviewRadiusLightYears = 0;
        _remotePreviewUsesWorldTime = false;
        _remotePreviewVisibleLastDraw = false;
        // Hit regions are cleared here too, because this release can be called from outside the
        // draw, as adoption does.
        _remoteBodyHitRegions.Clear();
    }

    /// <summary>
    /// The extent is the widest point any body can reach from the root. Each orbiting body adds its
    /// own orbit radius, the orbit radii of every ancestor and its own radius, and the sum is
    /// compared with the sun's radius.
    /// </summary>
    private static double RemoteSystemRadiusLightYears(SolarSystem system)
    {
        double radius = system.Sun.Radius;
        foreach (var body in system.Bodies)
        {
            var orbit = body.Orbit;
            if (orbit is null) continue;
            double parentOrbit = 0;
            for (var parent = body.Parent; parent is not null; parent = parent.Parent)
                if (parent.Orbit is { } parentElements)
                    parentOrbit += parentElements.IsElliptic
                        ? parentElements.ApoapsisRadius : parentElements.PeriapsisRadius * 4;
            double orbitRadius = orbit.IsElliptic ? orbit.ApoapsisRadius : orbit.PeriapsisRadius * 4;
            radius = Math.Max(radius, parentOrbit + orbitRadius + body.Radius);
        }
        // Metres to light-years. For example, a moon with a 4e8 m apoapsis and a 1.7e6 m radius,
        // around a planet with a 1.5e11 m apoapsis, gives ≈1.504e11 m ≈ 1.59e-5 ly.
        return radius / 9.4607304725808e15;
    }

    /// <summary>
    /// A star hands its pixel over to its system either when it was the visible preview on the last
    /// draw or when it is the loaded system whose orbits are wide enough to show.
    /// </summary>
    private bool ResolvedSystemOwnsStar(StarSystemDef star, double lightYearsPerPixel)
    {
        if (_remotePreviewVisibleLastDraw
            && star.Id == _remotePreviewStar?.Id)
            return true;
        return star.Id == World.Galaxy.CurrentSystemId
            && LoadedSystemOrbitsVisible(lightYearsPerPixel);
    }

    /// <summary>Whether a body gets its orbit diagram rather than yielding the pixel to the star
    /// that hosts it — true once the system's farthest orbit spans more than a few map pixels.</summary>
    private static bool SystemOrbitsVisible(double radiusLightYears, double lightYearsPerPixel)
        => lightYearsPerPixel <= 0 || radiusLightYears / lightYearsPerPixel > 6;

    /// <summary>
    /// Never true during interstellar flight. Otherwise it uses the loaded system's computed extent
    /// against the six-pixel threshold.
    /// </summary>
    private bool LoadedSystemOrbitsVisible(double lightYearsPerPixel)
        => !World.Galaxy.IsInterstellar(World.ActiveVessel.Id)
           && SystemOrbitsVisible(RemoteSystemRadiusLightYears(World.SolarSystem), lightYearsPerPixel);

    private bool RemotePreviewMayResolve(StarSystemDef star, double lightYearsPerPixel)
    {
        // A star already held always stays resolvable, so the preview does not flicker at the
        // threshold zoom.
        if (star.Id == _remotePreviewStar?.Id) return true;
        // Within the search zoom limit, a star qualifies once its SOI spans more than six pixels.
        if (lightYearsPerPixel <= MaximumUnresolvedStarSearchLightYearsPerPixel
            && SystemOrbitsVisible(StellarSoiBoundary.RadiusLightYears(star), lightYearsPerPixel))
            return true;
        // Dormant systems are judged by their real body extent, while nuclei are judged by their
        // core-system extent in AU.
        if (World.Galaxy.DormantSystems.TryGetValue(star.Id, out DormantStellarSystem? dormant))
            return SystemOrbitsVisible(RemoteSystemRadiusLightYears(dormant.System), lightYearsPerPixel);
        return GalaxyCorePlanets.IsNucleus(star.Id)
            && SystemOrbitsVisible(NucleusExtentLightYears(star), lightYearsPerPixel);
    }

    /// <summary>
    /// Every condition must hold: the star is a nucleus, the view is not fully galactic, its extent
    /// spans more than six pixels, and it lies inside the capture radius.
    /// </summary>
    private bool NucleusCloseUp(StarSystemDef star, double lightYearsPerPixel,
        double captureLightYears) =>
        GalaxyCorePlanets.IsNucleus(star.Id)
        && GalacticMapScale.GalaxyAlpha(lightYearsPerPixel) < 1
        && SystemOrbitsVisible(NucleusExtentLightYears(star), lightYearsPerPixel)
        && _galacticFocusDistanceLightYears(star.PositionLightYears) <= captureLightYears;

    /// <summary>
    /// AU to metres to light-years, from the extent GalaxyCoreSystem gives for the star's mass.
    /// </summary>
    private static double NucleusExtentLightYears(StarSystemDef star)
        => GalaxyCoreSystem.ExtentAu(star.Star.MassSolar)
           * 1.495978707e11 / 9.4607304725808e15;

    /// <summary>
    /// The 1e-8 ly floor keeps the capture radius positive when the scale or the view size is zero.
    /// </summary>
    private static double CaptureLightYears(double lightYearsPerPixel, Vector2 view)
        => Math.Max(lightYearsPerPixel * view.Length() * 0.55, 1e-8);

    /// <summary>
    /// Cube root of the mass ratio to SagittariusAStarSolarMasses, clamped to [1,
    /// MaximumNucleusPreviewScale]; for example, eight times that mass gives 2. Non-nuclei get 1.
    /// </summary>
    private static double NucleusPreviewScale(StarSystemDef system) =>
        GalaxyCorePlanets.IsNucleus(system.Id)
            ? Math.Clamp(Math.Cbrt(system.Star.MassSolar / SagittariusAStarSolarMasses),
                1, MaximumNucleusPreviewScale)
            : 1;

    /// <summary>
    /// Scans catalogued galaxies that have a central black hole, keeping the closest one whose
    /// nucleus definition exists. Because only strictly farther entries are skipped, a later galaxy
    /// at an equal distance replaces an earlier one.
    /// </summary>
    private StarSystemDef? NearestNucleus(Vec2D focusLightYears, double radiusLightYears)
    {
        StarSystemDef? nearest = null;
        double nearestDistanceSq = radiusLightYears * radiusLightYears;
        foreach (GalaxyDef galaxy in GalaxyCatalog.All)
        {
            if (galaxy.CentralBlackHoleSolarMasses is null) continue;
            double distanceSq = (galaxy.PositionLightYears - focusLightYears).LengthSquared;
            if (distanceSq > nearestDistanceSq) continue;
            StarSystemDef? candidate = NucleusDef(galaxy);
            if (candidate is null) continue;
            nearest = candidate;
            nearestDistanceSq = distanceSq;
        }
        // The procedural nucleus replaces the catalogue pick only when strictly closer. With no
        // catalogue pick, that means strictly inside the search radius.
        StarSystemDef? proceduralNucleus =
            ProceduralGalaxySampler.NearestProceduralNucleus(focusLightYears, radiusLightYears);
        if (proceduralNucleus is not null
            && (proceduralNucleus.PositionLightYears - focusLightYears).LengthSquared
                < nearestDistanceSq)
            nearest = proceduralNucleus;
        return nearest;
    }

    /// <summary>Draws a previewed system's orbits and bodies from its display clock.</summary>
    private void DrawRemoteSystemBodies(StarSystemDef star, SolarSystem system, double evalTime,
        double lightYearsPerPixel, float alpha, Func<Vec2D, Vector2> toScreen, Vector2 view)
    {
        // Body motion comes from the shared journey's replica when one exists, and is null
        // otherwise.
        var motion = FlightSession?.Client?.JourneyMapReplica(star.Id)?.BodyMotion;
        // All positions are taken relative to the sun at evalTime, so the root lands exactly on
        // the star's galactic position.
        var point = system.Sun.PositionAtTime(evalTime, motion);
        var camera = CameraInRemoteSystem(star);
        // Despite the name, this value is pixels per metre: one over (metres per light-year ×
        // light-years per pixel).
        double localMpp = 1.0 / (9.4607304725808e15 * lightYearsPerPixel);
        Vector2 lw(Vec2D offset) => _galacticOffsetToScreen(star.PositionLightYears, offset);
        Vector2 lz(CelestialBody body) => lw(body.PositionAtTime(evalTime, motion) - point);
        DrawHabitableZones(system, star, localMpp, view, lz, true, alpha);
        // Orbit rings are drawn to the orbit canvas, and finally restores the previous canvas even
        // if drawing throws.
        var saved = _drawCanvasRid;
        _drawCanvasRid = _orbitCanvasRid;
        try
        {
            foreach (var body in system.Bodies)
            {
                // Root bodies and non-drawable orbits get no ring.
                if (body.Orbit is not { IsDrawable: true } elements || body.Parent is null) continue;
                float fade = RemoteBodyFilterFade(star, body);
                if (fade <= 0f) continue;
                // The ring is rebuilt from the state at evalTime, so it matches the body's shown
                // position. If the state vector yields no elements, the stored elements are used.
                var state = OrbitSolver.StateAtTime(elements, evalTime);
                var displayed = OrbitSolver.FromStateVector(
                    state.Position, state.Velocity, body.OrbitMu) ?? elements;
                var focus = body.Parent.PositionAtTime(evalTime, motion) - point;
                DrawBodyOrbitRing(body, displayed, focus, focus + state.Position,
                    localMpp, view, lw, alpha * fade);
            }
        }
        finally
        {
            _drawCanvasRid = saved;
        }
        foreach (var body in system.Bodies)
        {
            float bodyFade = RemoteBodyFilterFade(star, body);
            if (bodyFade <= 0f) continue;
            Vec2D localPosition = body.PositionAtTime(evalTime, motion) - point;
            var p = lw(localPosition);
            // Root bodies ignore the preview fade, so the star stays visible while the rest of the
            // system fades in.
            float rootAlpha = (body.Parent is null ? 1f : alpha) * bodyFade
                * ResolvedBodyVisibility(body, localMpp, localPosition);
            // Pixels per metre times radius, floored at BodyDotRadiusFloorPx, sizes the SOI halo.
            float halfWidthPx = (float)Math.Max(body.Radius * localMpp, BodyDotRadiusFloorPx);
            DrawBodySoiHalo(body, p, halfWidthPx, localMpp, view, alpha * bodyFade);
            // Off-screen dots at extreme zoom are culled before fills and labels.
            if (rootAlpha <= 0.001f || IsBodyVisualOffScreen(body, localPosition, camera, view))
                continue;
            // The body radius expressed in screen pixels at this zoom.
            double pointRadS = body.Radius / 9.4607304725808e15 / lightYearsPerPixel;
            bool emitsLight = body.Luminosity > 0;
            // Light emitters and the root get the larger LagrangeFocal floor, while other bodies
            // get 1.5 map pixels.
            float pointFloorPx = emitsLight || body.Parent is null
                ? MapPx(LagrangeFocal)
                : MapPx(1.5f);
            float pointHalfPx = (float)Math.Max(pointRadS, pointFloorPx);
            // Colour choice: a luminous body with gas uses its one-bar temperature, other children
            // use the schematic colour, and a root without that data uses the catalogue colour.
            var colour = emitsLight && body.Gas is { } gasStyle
                ? StarPointColor(body, gasStyle.OneBarTemperatureK)
                : body.Parent is not null ? SchematicDotColour(body) : CatalogStarColour(star);
            Rect2? blackHoleHit = null;
            // A black hole replaces the disc with its marker and enlarges the point. Its square is
            // saved so the label pass keeps other names off it.
            if (body.BlackHole is { } hole)
            {
                DrawBlackHoleMarker(p, pointRadS, hole.Accretion, rootAlpha);
                colour = BlackHoleRingColour;
                pointHalfPx = Math.Max(pointHalfPx, BlackHoleMarkerOuterPx(pointRadS));
                blackHoleHit = new Rect2(
                    p.X - pointHalfPx, p.Y - pointHalfPx, 2f * pointHalfPx, 2f * pointHalfPx);
            }
            else if (body.IsBarycenter)
            {
                DrawBodyDisc(body, localPosition, pointHalfPx, (float)pointRadS,
                    new Color(colour, rootAlpha), BodyNoOutline, lw, localMpp, camera,
                    HasRemoteRootPoint(body) ? RemoteRootPointStyle(lightYearsPerPixel) : null);
                DrawBarycenterLabel(body, p, localMpp, rootAlpha);
            }
            else
            {
                DrawBodyDisc(body, localPosition, pointHalfPx, (float)pointRadS,
                    new Color(colour, rootAlpha), BodyNoOutline, lw, localMpp, camera,
                    HasRemoteRootPoint(body) ? RemoteRootPointStyle(lightYearsPerPixel) : null);
                UpdateAtmosphereHalo(body, localPosition, camera, rootAlpha, view);
                DrawAtmosphereBoundary(
                    body, localPosition, camera, localMpp, view, rootAlpha);
            }
            // Names sit past the black-hole ring or 5 map pixels beyond the point.
            float nameHalfWidth = blackHoleHit.HasValue
                ? BlackHoleLabelOffsetPx(pointRadS)
                : pointHalfPx + MapPx(5);
            // When this system's root or the targeted body is being drawn, the name is pushed
            // clear of the target reticle.
            var removeTarget = World.StellarTarget;
            if (removeTarget is not null
                && removeTarget.StarSystemId == star.Id
                && (removeTarget.ObjectId == body.Id || body.Parent is null))
                nameHalfWidth = Math.Max(nameHalfWidth,
                    TargetReticleHalf(pointHalfPx) + MapPx(3));
            // The root fades with the preview only. Children also fade by label alpha and by their
            // pixel separation from their parent.
            float farAlpha = (body.Parent is null ? alpha : alpha * BodyLabelAlpha(body, localMpp))
                * bodyFade
                * BodyLabelSeparationAlpha(body,
                    body.Parent is null
                        ? Vec2D.Zero
                        : body.PositionAtTime(evalTime, motion) - body.Parent.PositionAtTime(evalTime, motion),
                    localMpp);
            // A barycenter's label fades out as its pair splits apart on screen.
            if (body.IsBarycenter)
                farAlpha *= 1f - (float)BinarySplitFade(body, localMpp);
            float na = farAlpha * BodyNameCentreAlpha(p, view);
            Color nameColour = !emitsLight && body.Parent is not null
                               && body.BlackHole is null
                ? BodyPalette.Label(body) : colour;
            float clickPad = Math.Max(pointHalfPx + MapPx(3), MapPx(12));
            // A body is clickable once it is at least 12% visible. A barycenter is clickable only
            // while it stands for its pair.
            if (rootAlpha >= 0.12f
                && (!body.IsBarycenter
                    || BarycenterStandsForPair(body,
                        World.ActiveVessel.PrimaryBody, rootAlpha, farAlpha > 0.001f,
                        localMpp)))
                _remoteBodyHitRegions.Add(new PointHitRegion<RemoteBodyTarget>(
                    new RemoteBodyTarget(star, body), p, clickPad));
            // The root star's label goes through its own path; other names draw once they are at
            // least 4% visible.
            if (HasRemoteRootPoint(body))
                PrepareRemoteRootLabel(star, body, p, pointHalfPx, (float)pointRadS,
                    lightYearsPerPixel, view);
            else if (na >= 0.04f)
            {
            int nameFs = MapFont(body.Parent is null ? 10 : 9);
            var nameSize2 = MapLabelFont.GetStringSize(PlatformLoc.T(body.DisplayName),
                HorizontalAlignment.Left, -1,
                nameFs, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
            // The last sticky side comes from the star-name cache when its motion has not expired,
            // and is -1 otherwise.
            int remembered = _starNames.TryGetValue(new MapNameKey(
                    PlatformLoc.T(body.DisplayName), MapNameLayer.Star), out var sm)
                && !sm.Motion.Expired ? sm.Spot : -1;
            // At most two sides are tried. If both collide with placed labels, the name is skipped
            // for this draw.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                int spot = MapLabelGeometry.StickySpot(attempt, remembered, 2);
                // East of the star, west when crowded.
                var namePos = p + new Vector2(
                    spot == 0 ? nameHalfWidth : -nameHalfWidth - nameSize2.X,
                    MapPx(4));
                var nameRect = new Rect2(
                    namePos.X, namePos.Y - nameFs, nameSize2.X, nameFs + MapPx(2));
                if (!LabelSpotFreeIn(_galaxyLabelRects, nameRect, view)) continue;
                _galaxyLabelRects.Add(nameRect);
                var present = PresentStarName(PlatformLoc.T(body.DisplayName),
                    star.PositionLightYears, localPosition, p, namePos, nameFs,
                    new Color(nameColour, na * NebulaLabelOpacity),
                    null, MapNameLayer.Star);
                // The chosen side is recorded so the name stays on that side on later draws.
                if (present is not null)
                    present.Spot = spot;
                break;
            }
            }
            if (blackHoleHit is { } holeHit)
                _galaxyLabelRects.Add(holeHit);
        }
    }

    /// <summary>Whether <paramref name="body"/>'s marker and label are drawn: the locked and
    /// targeted bodies are drawn outside every declutter filter, the rest follow
    /// <see cref="BodyFilterFade"/>.</summary>
    private float RemoteBodyFilterFade(StarSystemDef star, CelestialBody body)
    {
        if (_cameraRemoteStar?.Id == star.Id && body.Id == _lockBodyId)
            return 1f;
        var target = World.StellarTarget;
        if (target is not null && target.StarSystemId == star.Id && target.ObjectId == body.Id)
            return 1f;
        return BodyFilterFade(body);
    }

    /// <summary>Dormant ships in the previewed system at their display-clock
    /// positions, in <paramref name="star"/>'s frame.</summary>
    private void DrawRemoteDormantVessels(StarSystemDef star, DormantStellarSystem dormant,
        double evalTime, float alpha, Vector2 view,
        GarleZa.Core.Sim.WorldState? shared = null)
    {
        // When a shared replica is passed, its clock, system and body motion place the primaries.
        // Otherwise the dormant system and the given time are used.
        double time = shared?.EvalTime ?? evalTime;
        var system = shared?.SolarSystem ?? dormant.System;
        var rootPosition = system.Sun.PositionAtTime(time, shared?.BodyMotion);
        double pxPerM = 1.0 / _metresPerPixel;
        float margin = MapPx(16);
        var viewport = new Rect2(-margin, -margin, view.X + 2 * margin, view.Y + 2 * margin);
        var vessels = dormant.Vessels;
        // The batch is ended only when this call began it.
        bool batched = BeginMarkerBatch();
        for (int i = 0; i < vessels.Count; i++)
        {
            var vessel = vessels[i];
            // Vessels the replica already draws as its own are skipped, so no ship is marked
            // twice.
            if (shared?.ById(vessel.Id) is { } sharedVessel
                && FlightSession?.Client is { } client
                && client.IsJourneyMapReplicaVessel(sharedVessel))
                continue;
            // The vessel's offset from its primary is taken at evalTime, while the primary itself
            // is placed at the system clock above.
            var position = RemoteVesselPosition(vessel, evalTime);
            float ownerAlpha = OtherVesselMarkerAlpha(vessel, position, pxPerM);
            if (ownerAlpha <= 0f) continue;
            // The primary is looked up by id in the drawn system, falling back to the vessel's own
            // primary body object.
            var primary = system.TryById(vessel.PrimaryBody.Id) ?? vessel.PrimaryBody;
            var offset = primary.PositionAtTime(time, shared?.BodyMotion) - rootPosition;
            PaintOtherVesselMarker(
                _galacticOffsetToScreen(star.PositionLightYears, offset + position), vessel,
                viewport, alpha * ownerAlpha, _remoteVesselHitboxes);
        }
        if (batched) EndMarkerBatch();
    }

    /// <summary>The map glyph for <paramref name="star"/> as the preview's root.</summary>
    private GeneratedStarMapCache.Glyph RetainedStarGlyph(StarSystemDef star)
    {
        // Uncatalogued stars first try a procedural sample, then a cluster-member table (held or
        // already built). If neither is found, the glyph is built from the definition's own
        // fields.
        if (!star.IsCatalogued)
        {
            ProceduralStarSample sample = default;
            if (ProceduralGalaxySampler.TrySampleById(star.Id, out sample))
                return GeneratedStars.Appearance(sample);
            if (StarClusterMembers.TryParseId(star.Id, out int clusterId, out int index))
            {
                StarClusterMembers.Table? held = HeldClusterTable(clusterId);
                if (held is not null || StarClusterMembers.TryGetBuilt(clusterId, out held))
                    return GeneratedStars.Appearance(held!, index);
            }
        }
        return new GeneratedStarMapCache.Glyph(CatalogStarBrightness(star),
            star.Star.TemperatureK,
            star.Star.Class == StellarClass.BlackHole,
            star.Star.Class == StellarClass.NeutronStar);
    }

    /// <summary>The previewed root star's point style at this zoom.</summary>
    private StarPointStyle RemoteRootPointStyle(double lightYearsPerPixel)
    {
        // Requires a held preview star; it is only reached while drawing that preview's root.
        StarSystemDef star = _remotePreviewStar!;
        double enterLightYears = InsideSoiRadius(star, lightYearsPerPixel);
        // Charted landmarks size from their landmark radius at full opacity.
        if (ChartedStandaloneLandmarkIds.Contains(star.Id))
        {
            var (halfWidth, _) = StarPointAtZoom(
                ChartedLandmarkRadius(star), 1f, enterLightYears, lightYearsPerPixel);
            return new StarPointStyle(halfWidth, new Color(CatalogStarColour(star), 1f));
        }
        // Other roots use 0.55 of the galactic glyph radius for their retained brightness, so the
        // point continues the star dot seen at galactic zoom.
        var canonical = StarPointAtZoom(
            MapPx((float)(GalacticStarLod.StarGlyphRadiusPixels(
                _remoteRootGlyph.Brightness, lightYearsPerPixel) * 0.55)),
            StarPointOpacity(_remoteRootGlyph.Brightness),
            enterLightYears, lightYearsPerPixel);
        float halfWidthPx = canonical.Item1;
        float opacity2 = canonical.Item2;
        // Catalogued stars keep their catalogue colour, and generated ones take their colour from
        // the glyph's temperature.
        Color remoteColor = star.IsCatalogued
            ? CatalogStarColour(star) : ProceduralStarColour(_remoteRootGlyph.TemperatureK);
        return new StarPointStyle(halfWidthPx, new Color(remoteColor, opacity2));
    }
}
