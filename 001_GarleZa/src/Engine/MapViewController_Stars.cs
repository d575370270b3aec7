/*
 * Places stars, landmarks and the active vessel on the galactic map, and turns the map camera.
 * Positions are held in light-years. They are converted to metres in the precise vector type and
 * shifted by the current star's coordinate plus the Sun's offset from the active vessel's primary,
 * so that they share the primary-centred frame used by local content. The charted landmark list
 * and its index-aligned nearby flags are built once and cached. The disc, label, hit-region and
 * level-of-detail code all index into that list. UpdateCameraAngle eases the camera toward a
 * radial orientation when the tracked vessel is on a low pass near its primary.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Core.Galaxy;
using Godot;

namespace GarleZa.Engine
{
    internal sealed partial class MapViewController
    {
        /// <summary>Tracked subject's position in the active primary's frame, or null when it is not anchored
        /// in that frame.</summary>
        private Vec2D? LockAnchorInActivePrimaryFrame(Vessel active)
        {
            // An interstellar active vessel has no primary frame, so no lock can be anchored in
            // it.
            if (World.Galaxy.IsInterstellar(active.Id)) return null;
            var lockVessel = LockVessel();
            if (lockVessel != null)
                return lockVessel.PrimaryBody != active.PrimaryBody ||
                       World.Galaxy.IsInterstellar(lockVessel.Id)
                    ? (Vec2D?)null : CameraLockVesselPosition(lockVessel);
            // With no vessel or Lagrange lock, a body lock anchors only when it targets the active
            // primary, which sits at the origin of its own frame.
            return _lockVesselId == null && _lockLagrange == null && LockBody() == active.PrimaryBody
                ? Vec2D.Zero : (Vec2D?)null;
        }

        /// <summary>Smallest precision-safe world extent.</summary>
        private double MinimumMetresPerPixel()
        {
            // The return value of this call is discarded; the call runs before
            // _cameraPrecisionMagnitude is read.
            CurrentCamera();
            return MapPrecisionZoom.MinimumMetresPerPixel(_cameraPrecisionMagnitude, 1e-9);
        }

        /// <summary>Active-vessel position in the primary-centred frame all content presently shares.</summary>
        private Vec2D ActivePositionInPrimaryFrame(Vessel active) => ActivePositionPrecise(active).Value;

        private PreciseVec2 ActivePositionPrecise(Vessel active)
        {
            // A vessel with galactic state is placed from its galactic coordinate at the current
            // sim time; otherwise its local state position is already in the primary frame.
            var galaxy = World?.Galaxy.StateFor(active.Id);
            return galaxy == null
                ? PreciseVec2.From(active.State.Position)
                : GalacticPositionInActiveFrame(galaxy.PositionAt(World.SimTime));
        }

        /// <summary>Converts an absolute galactic coordinate into the active primary's frame.</summary>
        private PreciseVec2 GalacticPositionInActiveFrame(Vec2D absoluteLightYears)
        {
            // An id unknown to the catalog falls back to Sol, so the conversion always has a
            // reference star.
            var current = GalacticCatalog.Default.TryById(World.Galaxy.CurrentSystemId)
                          ?? GalacticCatalog.Default.Sol;
            // Subtract the current star's coordinate before adding the local metre terms.
            var pos = PreciseVec2.Scaled(absoluteLightYears, 9.4607304725808e15);
            pos = pos.Add(PreciseVec2.Scaled(-current.PositionLightYears, 9.4607304725808e15));
            // After the star offset is removed, the result is metres from the current star, taken
            // here to coincide with the Sun. Adding the Sun's offset from the active primary
            // re-expresses it in the primary's frame.
            return pos.Add(RootRelativeToActivePrimary(World.EvalTime));
        }

        // Sun position relative to the active vessel's primary.
        private Vec2D RootRelativeToActivePrimary(double evalTime)
            => World.SolarSystem.Sun.PositionAtTime(evalTime, World.BodyMotion) -
               World.ActiveVessel.PrimaryBody.PositionAtTime(evalTime, World.BodyMotion);

        /// <summary>Screen position of an absolute galactic coordinate, placed relative to the current star
        /// and the given root offset.</summary>
        private static Vec2D GalacticToScreen(Vec2D absoluteLightYears, StarSystemDef currentSystem,
            Vec2D rootRelMetres, MapViewCamera cam, Godot.Vector2 view)
            => cam.WorldToScreen(PreciseVec2.Scaled(absoluteLightYears, 9.4607304725808e15)
                                    .Add(PreciseVec2.Scaled(-currentSystem.PositionLightYears,
                                        9.4607304725808e15))
                                    .Add(rootRelMetres), ToVec(view));

        private StarSystemDef CurrentStarSystem()
        {
            var id = World.Galaxy.CurrentSystemId;
            // The cached definition is refetched only when the id changes. If the id is not in the
            // catalog, the cache holds Sol, whose id never matches, so the lookup repeats on each
            // call.
            if (_currentStarSystem?.Id != id)
                _currentStarSystem = GalacticCatalog.Default.TryById(id) ?? GalacticCatalog.Default.Sol;
            return _currentStarSystem;
        }

        private Vec2D ActiveGalacticPositionLightYears()
        {
            var v = World.ActiveVessel;
            var galactic = World.Galaxy.StateFor(v.Id);
            // Without galactic state, this inverts GalacticPositionInActiveFrame. Subtracting the
            // Sun's offset gives metres from the star, dividing by the light-year factor gives
            // light-years, and the star's coordinate is added back.
            return galactic?.PositionAt(World.SimTime) ??
                   (GalacticCatalog.Default.TryById(World.Galaxy.CurrentSystemId) ?? GalacticCatalog.Default.Sol).PositionLightYears +
                   (v.State.Position - RootRelativeToActivePrimary(World.EvalTime)) /
                   9.4607304725808e15;
        }

        private static Vec2D ToVec(Godot.Vector2 v) => new Vec2D(v.X, v.Y);
        /// <summary>
        /// Components are narrowed to float, so very large screen values lose precision here.
        /// ToScreenPoint clamps reach first for that reason.
        /// </summary>
        private static Godot.Vector2 ToGodot(Vec2D v) => new Godot.Vector2((float)v.X, (float)v.Y);

        private static Godot.Vector2 ToScreenPoint(Vec2D screen, Godot.Vector2 view)
        {
            // NaN offsets are sent to a far off-screen point so that nothing visible is drawn
            // there.
            double cx = view.X * 0.5, cy = view.Y * 0.5;
            double dx = screen.X - cx, dy = screen.Y - cy;
            if (double.IsNaN(dx) || double.IsNaN(dy)) return new Godot.Vector2(-1e7f, -1e7f);

            // Infinite components collapse to a unit direction and then take the rescaling path below.
            bool malformed = double.IsInfinity(dx) || double.IsInfinity(dy);
            if (malformed)
            {
                // For example, dx = +∞ and dy = 5 become dx = 1 and dy = 0, so the point is pushed
                // straight right to the reach limit.
                dx = double.IsInfinity(dx) ? Math.Sign(dx) : 0;
                dy = double.IsInfinity(dy) ? Math.Sign(dy) : 0;
            }

            // Points within the screen reach pass through directly; farther ones are pulled back along their
            // direction from the viewport centre.
            double r = Math.Max(Math.Abs(dx), Math.Abs(dy));
            if (!malformed && r <= MaximumScreenReachPx) return ToGodot(screen);
            // Example: with a 1000×800 view the centre is (500, 400). An offset of (3R, R), where
            // R is MaximumScreenReachPx, gives r = 3R and scale 1/3, so the point lands at (500 +
            // R, 400 + R/3). Direction is kept while the Chebyshev distance is capped at R.
            double scale = MaximumScreenReachPx / r;
            return new Godot.Vector2((float)(cx + dx * scale), (float)(cy + dy * scale));
        }

        private void UpdateCameraAngle(double dt)
        {
            var active = World?.ActiveVessel;
            if (active == null) return;
            // Interstellar: keep the camera unrotated.
            if (World.Galaxy.IsInterstellar(active.Id)) { _cameraAngle = 0d; _rotationEngaged = false; return; }
            // During touch or pan input the angle is left exactly where it is, with no easing.
            if (_touchPoints.Count > 0 || _panning) return;

            var primary = active.PrimaryBody;
            // The camera settles around the rotation subject; with no subject it returns to the unrotated view.
            var subject = RotationSubject(active, primary);
            // With no subject, the active vessel still supplies the geometry, but the rotation
            // cannot engage because the check on subject != null fails, so the target stays 0.
            var rotSubject = subject ?? active;

            var rail = rotSubject.State.Position;
            double d2 = rail.LengthSquared;
            // A subject within one metre of the primary's centre has no usable radial direction.
            if (d2 < 1d) return;
            double altitude = Math.Sqrt(d2) - primary.Radius;
            // Rails elements are preferred; otherwise they are solved from the state vector. If
            // both are null, periapsis is treated as infinite, which keeps rotation disengaged.
            var elements = CurrentRailsElements(rotSubject) ??
                           OrbitSolver.FromStateVector(rotSubject.State.Position, rotSubject.State.Velocity, World.EffectiveMu(primary));
            double pe = elements?.PeriapsisRadius ?? double.PositiveInfinity;
            double bodyPx = primary.Radius / _metresPerPixel;

            // The paired thresholds give hysteresis. Engaging needs the primary at least 700 px
            // across in radius and a periapsis below the surface. Once engaged, rotation holds
            // down to 100 px and tolerates periapsis up to 1000 scaled metres above the surface.
            const double deep = 250_000; const double peExit = 1_000, zoomEnter = 700, zoomExit = 100;
            double scale = primary.SystemScale.LengthFactor;
            double rPeExit = peExit * scale;
            double rDeep = deep * scale;
            double rPeMargin = (_rotationEngaged ? rPeExit : 0d); // only linger for a pass that will actually impact
            double rZoomBound = _rotationEngaged ? zoomExit : zoomEnter;
            // All four conditions are rechecked every frame, so failing any one of them disengages
            // the rotation.
            _rotationEngaged = subject != null && altitude <= rDeep && pe < primary.Radius + rPeMargin && bodyPx >= rZoomBound;
            // Rotating by -π/2 minus the subject's polar angle maps its radial direction to a
            // fixed -π/2.
            double target = _rotationEngaged ? -Math.PI / 2 - Math.Atan2(rotSubject.State.Position.Y, rotSubject.State.Position.X) : 0d;

            // Turn through the short way: fold the difference into (-π, π].
            double delta = target - _cameraAngle;
            while (delta > Math.PI) delta -= 2 * Math.PI;
            while (delta < -Math.PI) delta += 2 * Math.PI;
            // Exponential easing with a 0.25 s time constant: dt = 0.25 gives alpha = 1 - e^-1 ≈
            // 0.63, so about 63% of the remaining turn is made. A negative dt is clamped to no
            // movement.
            double alpha = 1 - Math.Exp(-Math.Max(0, dt) / 0.25);
            _cameraAngle += delta * alpha;
        }

        /// <summary>The vessel the camera rotation follows, or null when there is none in the active
        /// primary's frame.</summary>
        private Vessel RotationSubject(Vessel active, CelestialBody primary)
        {
            // While inspecting a remote star there is no vessel to follow.
            if (_cameraRemoteStar != null) return null;
            if (_lockVesselId == null)
                // A body lock follows the active vessel only when it is locked to the vessel's own primary.
                return _lockBodyId == primary.Id ? active : null;
            // Following the active vessel itself needs no frame check, because it defines the
            // frame.
            if (_lockVesselId == active.Id) return active;
            var locked = LockVessel();
            return locked != null && locked.PrimaryBody == primary &&
                   !World.Galaxy.IsInterstellar(locked.Id) ? locked : null;
        }

        private HashSet<string> ChartedStandaloneLandmarkIds
        {
            get
            {
                if (_chartedStandaloneLandmarkIds != null) return _chartedStandaloneLandmarkIds;
                // Reading ChartedLandmarks first is required because that getter fills
                // _chartedLandmarkIsNearby, which is indexed below.
                var landmarks = ChartedLandmarks;
                var standalone = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < landmarks.Length; i++)
                    if (!_chartedLandmarkIsNearby[i]) standalone.Add(landmarks[i].Id);
                return _chartedStandaloneLandmarkIds = standalone;
            }
        }

        private StarSystemDef[] ChartedLandmarks
        {
            get
            {
                if (_chartedLandmarks != null) return _chartedLandmarks;
                var systems = new List<StarSystemDef>();
                foreach (var known in KnownStarSystemCatalog.All.Values)
                {
                    // Systems with an explicit placement enter first. The sgr-a-star id is
                    // excluded here.
                    if (known.Placement == null || known.SystemId == "sgr-a-star") continue;
                    var system = GalacticCatalog.Default.TryById(known.SystemId);
                    if (system != null) systems.Add(system);
                }
                foreach (var system in GalacticCatalog.Default.Systems)
                {
                    if (system.Id == "sol") continue;
                    bool explicit_ = KnownStarSystemCatalog.TryGet(system.Id)?.Placement != null;
                    // Catalog systems without an explicit placement qualify only if they are
                    // bright, with apparent magnitude at or below 1.5. A null magnitude excludes
                    // them.
                    if (!explicit_ && system.ApparentMagnitude is { } visual && visual <= 1.5) systems.Add(system);
                }
                var nearbyIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var overlay in GalaxyOverlay.Current.AddedSystems)
                {
                    var system = GalacticCatalog.Default.TryById(overlay.Id);
                    // Overlay systems are deduplicated only against each other through nearbyIds.
                    // The set also records which entries came from the overlay.
                    if (system != null && nearbyIds.Add(system.Id)) systems.Add(system);
                }
                // Sorting by descending luminosity must happen before the flag array is built,
                // because the flags are aligned to indices of the sorted list.
                systems.Sort((a, b) => b.Star.LuminositySolar.CompareTo(a.Star.LuminositySolar));
                _chartedLandmarkIsNearby = new bool[systems.Count];
                // Overlay systems count as nearby when the procedural blend at their distance is
                // below 0.5. Other systems count as nearby when they lack an explicit placement,
                // meaning they came from the bright-star pass.
                for (int i = 0; i < systems.Count; i++)
                    _chartedLandmarkIsNearby[i] = nearbyIds.Contains(systems[i].Id)
                        ? ProceduralGalaxySampler.ProceduralBlend(systems[i].DistanceFromSolLightYears) < 0.5
                        : KnownStarSystemCatalog.TryGet(systems[i].Id)?.Placement == null;
                return _chartedLandmarks = systems.ToArray();
            }
        }

        /// <summary>Fades famous-star labels out as the map zooms out.</summary>
        private static float FamousStarLabelAlpha(double lightYearsPerPixel)
            => 1f - GalacticMapScale.SmoothBand(lightYearsPerPixel, 3d, 6d);

        private static float ChartedLandmarkVisibility(double lightYearsPerPixel, float alpha)
            => alpha * ChartedLandmarkLod.Alpha(lightYearsPerPixel, false);

        private float ChartedLandmarkRadius(StarSystemDef system)
            => MapPx(1.3f + 2.4f * CatalogStarBrightness(system));

        private void DrawChartedLandmarkDiscs(Vec2D min, Vec2D max, double lightYearsPerPixel,
            float alpha, StarSystemDef current, Func<Vec2D, Godot.Vector2> toScreen, Godot.Vector2 view)
        {
            // If the landmark fade is negligible at this zoom, the whole pass, including labels,
            // is skipped.
            if (ChartedLandmarkVisibility(lightYearsPerPixel, alpha) <= 0.001f) return;
            float pad = MapPx(40f);
            // The cull rectangle extends 40 map pixels past each edge, so discs just off-screen
            // are still drawn and partially visible glyphs do not pop.
            var cull = new Rect2(-pad, -pad, view.X + pad * 2f, view.Y + pad * 2f);
            bool interstellar = World.Galaxy.IsInterstellar(World.ActiveVessel.Id);
            string destination = World.StellarTarget?.StarSystemId;
            string anchor = _starZoomAnchor?.Id;
            var landmarks = ChartedLandmarks;
            for (int index = 0; index < landmarks.Length; index++)
            {
                var system = landmarks[index];
                if (!TryChartedLandmarkPoint(system, min, max, toScreen, cull, out var p)) continue;
                // Per-landmark alpha uses the nearby flag at this index, so nearby and far
                // landmarks can fade at different zooms.
                float visibility = alpha * LandmarkAlpha(index, lightYearsPerPixel);
                if (visibility <= 0.001f) continue;
                var star = system.Star;
                // Keep every finite star on an exact round disc; only the pulsar beam remains angle-dependent.
                float radius = StarPointAtZoom(ChartedLandmarkRadius(system), 1f,
                    InsideSoiRadius(system, lightYearsPerPixel), lightYearsPerPixel).radius;
                var colour = CatalogStarColour(system);
                if (star.Class == StellarClass.NeutronStar)
                {
                    // seed % 628 gives 0 to 627, so the beam angle runs from 0 to 6.27 radians,
                    // almost a full turn, and stays fixed per seed.
                    float angle = (float)(system.Seed % 628UL) * 0.01f;
                    var beam = new Godot.Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius * 3.2f;
                    _painter.DrawLine(p - beam, p + beam, new Godot.Color(PulsarBeamColour, visibility * 0.45f),
                        MapPx(1f), false);
                }
                if (star.Class == StellarClass.BlackHole)
                    DrawStellarBlackHoleGlyph(p, radius, visibility);
                else
                    DrawLuminousPoint(p, radius, new Godot.Color(colour, visibility));
                // Disc rectangles are recorded for label placement. The current system, the
                // destination and the zoom anchor are left out.
                if (system.Id != current.Id && system.Id != destination && system.Id != anchor)
                    _galaxyLabelRects.Add(new Rect2(p - new Godot.Vector2(radius, radius),
                        new Godot.Vector2(radius * 2, radius * 2)));
                // A star is clickable only if it is navigable and at least 12% visible. The
                // current system qualifies only while the vessel is interstellar.
                if (system.IsNavigable && visibility >= 0.12f && (system.Id != current.Id || interstellar))
                    _starHitRegions.Add(new PointHitRegion<StarHitTarget>(new StarHitTarget(system), p,
                        MapPx(12f)));
            }
            // Labels are queued after all discs are drawn, using the same landmark order.
            DrawChartedLandmarkLabels(min, max, lightYearsPerPixel, alpha, toScreen, view);
        }

        private void DrawChartedLandmarkLabels(Vec2D min, Vec2D max, double lightYearsPerPixel,
            float alpha, Func<Vec2D, Godot.Vector2> toScreen, Godot.Vector2 view)
        {
            // The check combines both fades. When labels have faded out but discs are still
            // visible, this returns without affecting the discs.
            if (ChartedLandmarkVisibility(lightYearsPerPixel, alpha) * FamousStarLabelAlpha(lightYearsPerPixel) <= 0.001f)
                return;
            float pad = MapPx(40f);
            var cull = new Rect2(-pad, -pad, view.X + pad * 2f, view.Y + pad * 2f);
            string destination = World.StellarTarget?.StarSystemId;
            string anchor = _starZoomAnchor?.Id;
            string current = World.Galaxy.CurrentSystemId;
            var landmarks = ChartedLandmarks;
            for (int index = 0; index < landmarks.Length; index++)
            {
                var system = landmarks[index];
                // The current, destination and anchor systems get no charted label here.
                if (system.Id == destination || system.Id == anchor || system.Id == current) continue;
                if (!TryChartedLandmarkPoint(system, min, max, toScreen, cull, out var p)) continue;
                float label = alpha * FamousStarLabelAlpha(lightYearsPerPixel) * LandmarkAlpha(index, lightYearsPerPixel);
                if (label <= 0.001f) continue;
                float size = ChartedLandmarkRadius(system);
                float gap = size + MapPx(9f);
                // Use system brightness for label priority.
                QueueStarLabel(p, p + new Godot.Vector2(gap, -MapPx(5f)), StarLabel(system),
                    MapFont(9), new Godot.Color(CatalogStarColour(system), label * NebulaLabelOpacity),
                    ChartedLabelPriority + CatalogStarBrightness(system), system.PositionLightYears,
                    true, gap, size, label);
            }
        }

        /// <summary>Coloured disc with a black core.</summary>
        private void DrawStellarBlackHoleGlyph(Godot.Vector2 p, float radius, float alpha)
        {
            _painter.DrawCircle(p, radius, new Godot.Color(StellarBlackHoleColour, alpha));
            // The inner black disc covers 62% of the radius, leaving a coloured ring.
            _painter.DrawCircle(p, radius * 0.62f, new Godot.Color(0, 0, 0, alpha));
        }

        private float DrawGeneratedBlackHole(Godot.Vector2 at, float brightness, float alpha,
            double lightYearsPerPixel)
        {
            float visibility = alpha * GeneratedBlackHoleVisibility(lightYearsPerPixel);
            // A return of 0 tells the caller that nothing was drawn, so no radius is reserved.
            if (visibility <= 0.001f) return 0f;
            // The glyph uses 55% of the generic star radius, with a floor of 2.4 map pixels so it
            // never shrinks to nothing.
            float radius = Math.Max(MapPx((float)(GalacticStarLod.StarGlyphRadiusPixels(brightness,
                lightYearsPerPixel) * 0.55)), MapPx(2.4f));
            // A faint ring at 1.7× radius surrounds the glyph at 40% of its visibility.
            _painter.DrawArc(at, radius * 1.7f, 0f, Mathf.Tau, 24,
                new Godot.Color(StellarBlackHoleColour, visibility * 0.4f), MapPx(0.8f), true);
            DrawStellarBlackHoleGlyph(at, radius, visibility);
            return radius;
        }

        /// <summary>Neutron star disc with a halo and a seeded pulsar beam.</summary>
        private float DrawGeneratedNeutronStar(Godot.Vector2 at, ulong seed, float brightness,
            float alpha, double lightYearsPerPixel)
        {
            // Neutron stars share the black-hole zoom fade: one minus SmoothBand over 0.25 to 0.5
            // light-years per pixel.
            float visibility = alpha * GeneratedBlackHoleVisibility(lightYearsPerPixel);
            if (visibility <= 0.001f) return 0f;
            float radius = Math.Max(MapPx((float)(GalacticStarLod.StarGlyphRadiusPixels(brightness,
                lightYearsPerPixel) * 0.55)), MapPx(1.5f));
            if (_galacticStarPointTexture != null)
            {
                float halo = radius * 3.2f;
                _painter.DrawTextureRect(_galacticStarPointTexture,
                    new Rect2(at - new Godot.Vector2(halo, halo), new Godot.Vector2(halo * 2f, halo * 2f)),
                    false, new Godot.Color(PulsarBeamColour, visibility * 0.5f));
            }
            // The same seed-to-angle mapping as for charted pulsars keeps the beam direction
            // stable across frames.
            float angle = (float)(seed % 628UL) * 0.01f;
            var direction = new Godot.Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (radius + MapPx(7f));
            _painter.DrawLine(at - direction, at + direction,
                new Godot.Color(PulsarBeamColour, visibility * 0.45f), MapPx(1f), false);
            _painter.DrawCircle(at, radius, new Godot.Color(NeutronStarColour, visibility));
            return radius;
        }

        private static float GeneratedBlackHoleVisibility(double lightYearsPerPixel)
            => 1f - GalacticMapScale.SmoothBand(lightYearsPerPixel, 0.25, 0.5);

        /// <summary>
        /// The index must be a position in ChartedLandmarks, because the nearby flags are aligned
        /// to that array.
        /// </summary>
        private float LandmarkAlpha(int index, double lightYearsPerPixel)
            => ChartedLandmarkLod.Alpha(lightYearsPerPixel, _chartedLandmarkIsNearby[index]);

        private bool TryChartedLandmarkPoint(StarSystemDef system, Vec2D min, Vec2D max,
            Func<Vec2D, Godot.Vector2> toScreen, Rect2 cull, out Godot.Vector2 p)
        {
            p = default;
            var a = system.PositionLightYears;
            // The bounds test runs in light-years before any projection, so stars outside the
            // visible range cost no screen conversion.
            if (a.X < min.X || a.X > max.X || a.Y < min.Y || a.Y > max.Y) return false;
            // This skips a star when ResolvedSystemOwnsStar claims it at the current
            // metres-per-pixel scale.
            if (ResolvedSystemOwnsStar(system,
                GalacticMapScale.LightYearsPerPixel(_metresPerPixel))) return false; // a system window owns this exact star
            // Only the projected point is culled, against the padded rectangle. Discs whose centre
            // is outside it are dropped even if their edge would show.
            p = toScreen(a);
            return cull.HasPoint(p);
        }
    }
}
