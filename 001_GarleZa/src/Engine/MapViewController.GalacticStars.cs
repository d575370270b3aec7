using System.Collections.Generic;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using Galaxy = GarleZa.Core.Galaxy;

namespace GarleZa.Engine
{
    internal sealed partial class MapViewController
    {
        #region Galactic drawing

        private void DrawGalacticLayers(Vector2 view, MapViewCamera cam, double lightYearsPerPixel)
        {
            using var perfMap = PerfProbe.Measure("MapView.GalacticLayers");
            _painter.Target = _galacticArtRid;
            using var observationState = Galaxy.DeepSkyCatalog.Use(GeneratedStars.Overlay.DeepSky);
            // Every tap target is rebuilt from scratch each frame, so targets from stars no longer
            // drawn cannot linger.
            _starHitRegions.Clear();
            ClearGalaxyFieldHits();
            _galaxyHitRegions.Clear();
            bool emptyGalaxy = GeneratedStars.Overlay.EmptyGalaxy;
            // An emptied galaxy forces the galaxy layer to 0, so the local layers draw at full
            // strength. Otherwise galaxyAlpha 0.3 leaves 0.7 for local stars.
            float galaxyAlpha = emptyGalaxy ? 0f : GalacticMapScale.GalaxyAlpha(lightYearsPerPixel);
            float localAlpha = 1f - galaxyAlpha;
            // Between the full catalogue and the baked field, a fading blend of point
            // discs rather than one switch.
            float nearField = GalacticStarLod.BatchedFieldAlpha(lightYearsPerPixel);
            double evalTime = World.EvalTime;
            var currentDef = GalacticCatalog.Default.TryById(World.Galaxy.CurrentSystemId)
                ?? GalacticCatalog.Default.Sol;
            var rootRel = RootRelativeToActivePrimary(evalTime);
            var currentLy = currentDef.PositionLightYears;
            _galacticOffsetToScreen = (offset, rootRelative) => ToScreenPoint(GalacticToScreen(offset, currentDef, rootRel + rootRelative, cam, view), view);
            _galacticFocusDistanceLightYears = offset => GalacticFocusDistanceLightYears(offset, currentLy, rootRel);

            // The view diagonal in light-years. At 0.5 ly/px across a 1000 px diagonal the wash
            // spans 500 ly.
            var scale = lightYearsPerPixel * view.Length();
            var washCentre = GalacticOffsetAt(Vector2.Zero);
            // Per-pixel galactic offset along each screen axis. The divisor is held at 1 or more,
            // so a zero-sized view cannot divide by zero.
            var washX = (GalacticOffsetAt(new Vector2(view.X, 0f)) - washCentre)
                / System.Math.Max(view.X, 1f);
            var washY = (GalacticOffsetAt(new Vector2(0f, view.Y)) - washCentre)
                / System.Math.Max(view.Y, 1f);
            SetWashFrame(washCentre, washX, washY, scale);
            // The bounds are the box around all four screen corners mapped to galactic space, so a
            // rotated view is still fully covered.
            var min = new Vec2D(System.Math.Min(System.Math.Min(washCentre.X, GalacticOffsetAt(view).X),
                                                System.Math.Min(GalacticOffsetAt(new Vector2(view.X, 0f)).X,
                                                                GalacticOffsetAt(new Vector2(0f, view.Y)).X)),
                                System.Math.Min(System.Math.Min(washCentre.Y, GalacticOffsetAt(view).Y),
                                                System.Math.Min(GalacticOffsetAt(new Vector2(view.X, 0f)).Y,
                                                                GalacticOffsetAt(new Vector2(0f, view.Y)).Y)));
            var max = new Vec2D(System.Math.Max(System.Math.Max(washCentre.X, GalacticOffsetAt(view).X),
                                                System.Math.Max(GalacticOffsetAt(new Vector2(view.X, 0f)).X,
                                                                GalacticOffsetAt(new Vector2(0f, view.Y)).X)),
                                System.Math.Max(System.Math.Max(washCentre.Y, GalacticOffsetAt(view).Y),
                                                System.Math.Max(GalacticOffsetAt(new Vector2(view.X, 0f)).Y,
                                                                GalacticOffsetAt(new Vector2(0f, view.Y)).Y)));
            BeginGalaxyFrame();

            bool presenting = Presenting;
            if (!presenting)
            {
                using (PerfProbe.Measure("MapView.RemoteSystemPreview"))
                    DrawRemoteSystemPreview((min + max) * 0.5, lightYearsPerPixel, offset => OrbitPoint(offset), view);
                using (PerfProbe.Measure("MapView.StellarSoiHalos"))
                    DrawStellarSoiHalos(min, max, lightYearsPerPixel, currentDef, rootRel, cam, view);
            }
            if (!emptyGalaxy)
            {
                DrawCosmicWeb(min, max, lightYearsPerPixel, offset => OrbitPoint(offset), view);
                using (PerfProbe.Measure("MapView.Galaxies"))
                    DrawGalaxyLayer(min, max, lightYearsPerPixel, offset => OrbitPoint(offset), view, galaxyAlpha);
                using (PerfProbe.Measure("MapView.CosmicOverlays"))
                    if (!presenting)
                        DrawCosmicOverlays(min, max, lightYearsPerPixel, offset => OrbitPoint(offset), view);
            }
            else
            {
                // With the galaxy emptied, the universe layout and the you-are-here
                // marker take its place.
                if (CurrentUniverse is { } universe)
                {
                    using var perfUniverse = PerfProbe.Measure("MapView.Universe");
                    DrawUniverse(universe, min, max, lightYearsPerPixel, offset => OrbitPoint(offset), view);
                }

                if (!presenting)
                    DrawYouAreHere(lightYearsPerPixel, offset => OrbitPoint(offset), view);
            }

            if (localAlpha > 0.001f)
            {
                using (PerfProbe.Measure("MapView.ChartedLandmarks"))
                    DrawChartedLandmarkDiscs(min, max, lightYearsPerPixel, localAlpha,
                        currentDef,
                    offset => OrbitPoint(offset), view);
                // The procedural and batched layers split localAlpha between them. With localAlpha
                // 0.8 and nearField 0.25, individual stars get 0.6 and the batched field gets 0.2.
                float proceduralAlpha = localAlpha * (1f - nearField);
                if (proceduralAlpha > 0.001f)
                {
                    using (PerfProbe.Measure("MapView.ProceduralStars"))
                        DrawProceduralStars(min, max, lightYearsPerPixel, proceduralAlpha,
                            offset => OrbitPoint(offset), view);
                    using (PerfProbe.Measure("MapView.CatalogStars"))
                        DrawCatalogStars(min, max, lightYearsPerPixel, proceduralAlpha,
                            offset => OrbitPoint(offset), view);
                    // Collect candidates retained from this frame; labelled ones are
                    // then arbitrated with every other name below.
                    CollectProceduralStarLabels(_proceduralStarScratch,
                        lightYearsPerPixel, proceduralAlpha);
                }
                // Past the render LOD the field is one draw call of batched stars.
                float starFieldAlpha = localAlpha * nearField;
                if (starFieldAlpha > 0.001f)
                {
                    using (PerfProbe.Measure("MapView.BatchedStars"))
                        DrawBatchedGalacticStarField(min, max, lightYearsPerPixel, starFieldAlpha,
                            currentDef,
                            offset => OrbitPoint(offset), view);
                }
                DrawNovaFlares(min, max, lightYearsPerPixel, localAlpha,
                    offset => OrbitPoint(offset), view);
                DrawDimmingStars(min, max, lightYearsPerPixel, localAlpha,
                    offset => OrbitPoint(offset), view);
                if (!presenting)
                    DrawInterstellarGuides(currentDef, rootRel, cam, view, localAlpha);
            }
            using (PerfProbe.Measure("MapView.StarLabelPlacement"))
            {
                // Procedural labels are queued with the catalogue ones, and the flush arbitrates
                // them all together. It must come after every layer that queues a label.
                DrawProceduralStarLabels(lightYearsPerPixel, localAlpha,
                    offset => OrbitPoint(offset), view);
                FlushStarLabels(view);
            }

            if (!emptyGalaxy)
                DrawDarkNebulae(min, max, lightYearsPerPixel, view);
            // The galactic art target is released before the star names, so the names are painted
            // on the default target rather than into the galactic art.
            _painter.Target = default;
            using (PerfProbe.Measure("MapView.StarNames"))
                DrawStarNames();
            TrimStarMeshHistory();
            // While presenting, the pending you-are-here marker is left undrawn.
            if (presenting) return;

            DrawPendingYouAreHere();

            // An absolute galactic position, in light-years, on screen; the current star sits at
            // the sun's offset from the active primary.
            Vector2 OrbitPoint(Vec2D offset) => _galacticOffsetToScreen(offset, Vec2D.Zero);

            // The absolute galactic position, in light-years, under a screen point.
            Vec2D GalacticOffsetAt(Vector2 screen) =>
                currentLy + cam.ScreenToWorldPrecise(ToVec(screen), ToVec(view)).Minus(PreciseVec2.From(rootRel))
                    / 9.4607304725808e15;
        }

        /// <summary>Light-years from the camera's focus to an absolute galactic coordinate.</summary>
        private double GalacticFocusDistanceLightYears(Vec2D absoluteLightYears, Vec2D currentLightYears,
            Vec2D rootRelMetres)
            => PreciseVec2.Scaled(absoluteLightYears, 9.4607304725808e15)
                .Add(PreciseVec2.Scaled(-currentLightYears, 9.4607304725808e15))
                .Add(rootRelMetres).Minus(CurrentCamera().PreciseFocus).Length / 9.4607304725808e15;

        /// <summary>
        /// Procedural systems in the current view, each drawn individually. Their
        /// count is capped independently of catalogue neighbours.
        /// </summary>
        private void DrawProceduralStars(Vec2D min, Vec2D max, double lightYearsPerPixel,
            float alpha, System.Func<Vec2D, Vector2> toScreen, Vector2 view)
        {
            // An emptied galaxy clears the scratch list, so the label collection that reads it
            // afterwards finds nothing.
            if (GeneratedStars.Overlay.EmptyGalaxy)
                _proceduralStarScratch.Clear();
            else
                Galaxy.ProceduralGalaxySampler.QueryInto(min, max, lightYearsPerPixel,
                    _proceduralStarScratch, 1_400);
            float margin = MapPx(3f);
            var cull = new Rect2(-margin, -margin, view.X + margin * 2f, view.Y + margin * 2f);
            // Stars are drawn at any scale, but tap targets and detail flags exist only at 0.5
            // ly/px or closer.
            bool inspectable = lightYearsPerPixel <= 0.5;
            string targetId = World.StellarTarget?.StarSystemId;
            string zoomAnchorId = _starZoomAnchor?.Id;
            var focused = Galaxy.GalacticCatalog.Default.TryById(targetId);
            ulong? focusedSeed = focused is { IsCatalogued: false } ? focused.Seed : null;
            ulong? anchorSeed = _starZoomAnchor is { IsCatalogued: false } ? _starZoomAnchor.Seed : null;
            var currentDef = Galaxy.GalacticCatalog.Default.TryById(World.Galaxy.CurrentSystemId);
            var currentSeed = currentDef is { IsCatalogued: false } ? currentDef.Seed : (ulong?)null;
            var remote = _remotePreviewVisibleLastDraw ? _remotePreviewStar?.Id : null;
            // Only the star the visible preview replaced is excluded this frame.
            var remoteSeed = _remotePreviewVisibleLastDraw && _remotePreviewStar is { IsCatalogued: false }
                ? _remotePreviewStar.Seed
                : (ulong?)null;
            bool interstellarContext = World.Galaxy.IsInterstellar(World.ActiveVessel.Id);
            // A remote preview that is the anchor or the target already draws that star, so it
            // counts as shown and is not drawn again below.
            bool anchorDetailInspectable = remote is not null && zoomAnchorId == remote;
            bool focusedDetailInspectable = remote is not null && targetId == remote;
            foreach (var s in _proceduralStarScratch)
            {
                var screen = toScreen(s.PositionLightYears);
                if (!cull.HasPoint(screen)) continue;
                // The remote preview draws this star itself.
                if (s.Id == remoteSeed) continue;
                bool isCurrent = s.Id == currentSeed;
                // Outside interstellar space the current sun yields to the local
                // system view once that owns its name or shows its orbits.
                if (isCurrent && !interstellarContext
                    && (CurrentNameOwnedLocally(lightYearsPerPixel)
                        || LoadedSystemOrbitsVisible(lightYearsPerPixel))) continue;
                // Black holes and neutron stars get their own markers.
                var appearance = GeneratedStars.Appearance(s);
                if (appearance.IsBlackHole)
                    DrawGeneratedBlackHole(screen, appearance.Brightness, alpha,
                        lightYearsPerPixel);
                else if (appearance.IsNeutronStar)
                    DrawGeneratedNeutronStar(screen, s.Id, appearance.Brightness, alpha,
                        lightYearsPerPixel);
                else
                    DrawStarGlyph(screen, appearance.Brightness,
                        ProceduralStarColour(appearance.TemperatureK), alpha,
                        lightYearsPerPixel, InsideSoiRadius(s, lightYearsPerPixel));
                if (!inspectable) continue;
                // These flags stop the retained star from being drawn a second time. They are only
                // set when inspectable.
                if (s.Id == anchorSeed) anchorDetailInspectable = true;
                if (s.Id == focusedSeed) focusedDetailInspectable = true;
                // The current system is tappable only while the active vessel is in interstellar
                // space.
                if (!isCurrent || interstellarContext)
                    _starHitRegions.Add(new PointHitRegion<StarHitTarget>(
                        new StarHitTarget(s), screen, MapPx(12f)));
            }
            // A zoom anchor or stellar target missing from the sampled field is still
            // drawn once on its own.
            if (!anchorDetailInspectable)
                DrawRetainedProceduralStar(_starZoomAnchor, targetId, inspectable, alpha,
                    toScreen, cull);
            // When the target is also the zoom anchor, the anchor pass above has already covered
            // it.
            if (!focusedDetailInspectable && targetId != zoomAnchorId
                && focused is { IsCatalogued: false })
                DrawRetainedProceduralStar(focused, targetId, inspectable, alpha,
                    toScreen, cull);
        }

        /// <summary>One procedural sun drawn outside the sampled field, with its tap
        /// target when inspectable, unless its resolved system or an individually
        /// drawn star already shows it.</summary>
        private void DrawRetainedProceduralStar(Galaxy.StarSystemDef system, string targetId,
            bool inspectable, float alpha, System.Func<Vec2D, Vector2> toScreen, Rect2 cull)
        {
            // Catalogued systems are drawn by the catalogue pass, so only procedural suns are
            // handled here.
            if (system is null || system.IsCatalogued) return;
            bool physicalBoundary = ResolvedSystemOwnsStar(system,
                Galaxy.GalacticMapScale.LightYearsPerPixel(_metresPerPixel));
            if (physicalBoundary || _drawnIndividualStarIds.Contains(system.Seed)) return;
            var screen = toScreen(system.PositionLightYears);
            if (!cull.HasPoint(screen)) return;
            var appearance = RetainedStarGlyph(system);
            double lightYearsPerPixel = Galaxy.GalacticMapScale.LightYearsPerPixel(_metresPerPixel);
            if (appearance.IsBlackHole)
                DrawGeneratedBlackHole(screen, appearance.Brightness, alpha, lightYearsPerPixel);
            else if (appearance.IsNeutronStar)
                DrawGeneratedNeutronStar(screen, system.Seed, appearance.Brightness, alpha,
                    lightYearsPerPixel);
            else DrawStarGlyph(screen, appearance.Brightness,
                ProceduralStarColour(appearance.TemperatureK), alpha, lightYearsPerPixel,
                InsideSoiRadius(system, lightYearsPerPixel));
            // `&&` binds tighter than `||`. The current system gets no tap target unless the
            // active vessel is interstellar, and nothing gets one when not inspectable.
            if (!inspectable || system.Id == World.Galaxy.CurrentSystemId
                && !World.Galaxy.IsInterstellar(World.ActiveVessel.Id)) return;
            _starHitRegions.Add(new PointHitRegion<StarHitTarget>(
                new StarHitTarget(system), screen, MapPx(12f)));
        }

        /// <summary>
        /// Stars from the bundled catalogue act as large-scale landmarks. They
        /// cross the whole presentation domain and fade as higher-resolution
        /// neighbouring systems, then local stars, take over.
        /// </summary>
        private void DrawCatalogStars(Vec2D min, Vec2D max, double lightYearsPerPixel,
            float alpha, System.Func<Vec2D, Vector2> toScreen, Vector2 view)
        {
            float margin = MapPx(16f);
            var cull = new Rect2(-margin, -margin,
                view.X + margin * 2f, view.Y + margin * 2f);
            _galacticCatalogCells.Clear();
            int labelCount = 0;
            string targetId = World.StellarTarget?.StarSystemId;
            string zoomAnchorId = _starZoomAnchor?.Id;
            string currentId = World.Galaxy.CurrentSystemId;
            // Once the local system view owns the current star's name, the catalogue
            // leaves it unlabelled.
            bool currentNameOwnedLocally = CurrentNameOwnedLocally(lightYearsPerPixel);
            bool interstellarContext = World.Galaxy.IsInterstellar(World.ActiveVessel.Id);
            // Past the interactive LOD only one catalogue star per visual cell is drawn.
            bool landmarksOnly = !Galaxy.ProceduralGalaxySampler.IsInteractiveLod(lightYearsPerPixel);
            double catalogCellSize = Galaxy.ProceduralGalaxySampler.VisualCellSize(lightYearsPerPixel);
            float baseAlpha = GalacticStarLod.FullCatalogAlpha(lightYearsPerPixel);
            // Named-label prominence: `labelAlpha` below scales independently of
            // the star alpha.
            float labelAlpha = GalacticMapScale.StarLabelAlpha(lightYearsPerPixel);
            // Closest approach draws every star; beyond it the budget shrinks with
            // the scale.
            int drawBudget = lightYearsPerPixel <= 0.25
                ? int.MaxValue
                : System.Math.Max(64, (int)(400.0 / lightYearsPerPixel));
            int drawn = 0;
            var charted = ChartedStandaloneLandmarkIds;
            var list = GalacticCatalog.Default.Systems;
            bool currentOnlyGalaxy = GeneratedStars.Overlay.EmptyGalaxy;
            for (int i = 0; i < list.Count; i++)
            {
                var star = list[i];
                var position = star.PositionLightYears;
                // The bounds test runs on light-year positions before any screen projection, to
                // discard most of the catalogue cheaply.
                if (position.X < min.X || position.X > max.X
                    || position.Y < min.Y || position.Y > max.Y) continue;
                bool isTarget = star.Id == targetId;
                bool isCurrent = star.Id == currentId;
                bool isZoomAnchor = star.Id == zoomAnchorId;
                bool isPriority = isTarget || isCurrent || isZoomAnchor;
                bool isCharted = charted.Contains(star.Id);
                // Charted landmarks draw their own discs; only the target, the
                // current system and the zoom anchor pass on here.
                if (isCharted && !isPriority) continue;

                // The target, current system and any zoom anchor are kept at full
                // visibility; other catalogue stars fade with the LOD.
                float clarity = GalacticStarLod.CatalogOverviewAlpha(star,
                    lightYearsPerPixel);
                // In an emptied galaxy there is no procedural field to hand over to, so catalogue
                // stars keep full continuity. Otherwise they fade as the procedural blend at their
                // distance from Sol rises, but never below baseAlpha.
                float continuity = currentOnlyGalaxy ? 1f
                    : (float)System.Math.Max(1.0 - Galaxy.ProceduralGalaxySampler
                        .ProceduralBlend(star.DistanceFromSolLightYears), baseAlpha);
                float visibility = isPriority
                    ? 1f : clarity * continuity;
                if (visibility <= 0.001f) continue;
                if (landmarksOnly && !isPriority)
                {
                    // Keep the first star per deterministic cell.
                    var cell = (
                        (long)System.Math.Floor(position.X / catalogCellSize),
                        (long)System.Math.Floor(position.Y / catalogCellSize)
                    );
                    // The cell set is cleared once per frame, so the winner in a cell is whichever
                    // star comes first in catalogue order.
                    if (!_galacticCatalogCells.Add(cell)) continue;
                }
                // Past the draw budget only the target is still drawn.
                if (drawn >= drawBudget && star.Id != targetId) continue;
                var screen = toScreen(star.PositionLightYears);
                if (!cull.HasPoint(screen)) continue;
                // Owned stars are skipped before drawn++ so they leave the budget for the others.
                if (ResolvedSystemOwnsStar(star, lightYearsPerPixel)) continue;
                drawn++;
                // A star without a magnitude is treated as magnitude 13 when compared against the
                // label cutoff.
                double magnitude = star.ApparentMagnitude ?? 13.0;
                float brightness = CatalogStarBrightness(star);
                var hue = CatalogStarColour(star);
                // Charted landmarks already have their disc drawn, so no glyph is drawn here and
                // their reach for label spacing comes from the landmark radius.
                float glyphReach = isCharted
                    ? ChartedLandmarkRadius(star)
                    : DrawStarGlyph(screen, brightness, hue, alpha * visibility,
                        lightYearsPerPixel, InsideSoiRadius(star, lightYearsPerPixel));
                // The non-short-circuit `|` binds tighter than `&&`, so it pairs "not the current
                // system" with "the current system while interstellar". Navigability, being
                // uncharted and visibility ≥ 0.12 still apply to both.
                if (star.IsNavigable && !isCharted && star.Id != currentId
                    | (isCurrent && interstellarContext)
                    && visibility >= 0.12f)
                    _starHitRegions.Add(new PointHitRegion<StarHitTarget>(
                        new StarHitTarget(star), screen, MapPx(12f)));
                // The tap target above is added even when the local view owns the name, so only
                // the label is dropped.
                if (isCurrent && currentNameOwnedLocally) continue;
                if (!isPriority && (labelAlpha <= 0.001f
                    || magnitude > LabelledStarMaximumMagnitude
                    || visibility * GalacticStarLod.StarGlyphAlpha(brightness) < 0.30f))
                    continue;   // far out, or a background star: not worth a label
                // At most 90 catalogue labels per frame, counting queued and directly placed ones
                // together.
                if (labelCount >= 90) continue;
                string label = StarLabel(star);
                var labelAt = screen + new Vector2(
                    star.Id == targetId
                        ? TargetReticleHalf(MapPx(LagrangeFocal)) + MapPx(3f)
                        : MapPx(6f), -MapPx(5f));
                // Priority names ignore the scale-driven label alpha. Other labels are dimmed by
                // it on top of their star's visibility.
                var labelHue = new Color(hue, alpha * visibility * (isPriority ? 1f : labelAlpha)
                    * LoadedStarLabelAlpha);
                labelCount++;
                // Ordinary catalogue labels pass through the same bounded arbitration
                // as procedural labels.
                if (!isPriority)
                {
                    // Ordinary labels are only queued here. Priority names are placed at once,
                    // ahead of that arbitration.
                    QueueStarLabel(screen, labelAt, label, MapFont(9), labelHue,
                        LabelPriority(star), star.PositionLightYears, true, MapPx(6f), glyphReach,
                        isCharted ? 1f : alpha * visibility
                            * GalacticStarLod.StarGlyphAlpha(brightness),
                        null);
                    continue;
                }
                // Apart from the target, pinned names fade towards the centre of the view.
                if (!isTarget) labelHue.A *= StarNameCentreAlpha(screen, view);
                // Names below 0.04 alpha are dropped before they take up a label spot.
                if (labelHue.A < 0.04f
                    || !PlaceLabel(screen, ref labelAt, label, MapFont(9), true, view))
                    continue;
                PresentStarName(label, star.PositionLightYears, Vec2D.Zero, screen, labelAt,
                    MapFont(9), labelHue, null, MapNameLayer.Star);
            }
        }

        // Slot 0 is the current system, slot 1 the stellar target and slot 2 the
        // zoom anchor; each only when distinct and not already owned by its
        // resolved system.
        private Galaxy.StarSystemDef BroadLandmark(int slot,
            Galaxy.StarSystemDef current, Galaxy.StarSystemDef target) => slot switch
        {
            0 => current,
            1 => target is not null && target.Id != current.Id ? target : null,
            _ => _starZoomAnchor is not null
                && _starZoomAnchor.Id != current.Id
                && _starZoomAnchor.Id != target?.Id
                ? _starZoomAnchor : null,
        } is { } named
            && !ResolvedSystemOwnsStar(named, Galaxy.GalacticMapScale.LightYearsPerPixel(_metresPerPixel))
                ? named : null;

        /// <summary>
        /// The margin lets a named landmark just off-screen still draw its disc and name at the
        /// edge.
        /// </summary>
        private static Rect2 BroadLandmarkCull(Vector2 view)
        {
            float margin = MapPx(NebulaNamedStarMinimumRadiusPx);
            return new Rect2(-margin, -margin, view.X + margin * 2f, view.Y + margin * 2f);
        }

        private static bool CurrentNameOwnedLocally(double lightYearsPerPixel)
            => Galaxy.GalacticMapScale.LocalSystemAlpha(lightYearsPerPixel) >= 0.5f;

        /// <summary>Places the labels of the catalogued broad landmarks ahead of the
        /// other labels and remembers where each went and how opaque it is.</summary>
        private void PlaceBroadLandmarkLabels(Galaxy.StarSystemDef current,
            System.Func<Vec2D, Vector2> toScreen, Vector2 view)
        {
            var target = Galaxy.GalacticCatalog.Default.TryById(World.StellarTarget?.StarSystemId);
            var cull = BroadLandmarkCull(view);
            for (int i = 0; i < 3; i++)
            {
                // Each slot is cleared first, so a landmark culled this frame cannot reuse last
                // frame's label position.
                _broadLandmarkLabelAt[i] = null;
                var system = BroadLandmark(i, current, target);
                if (system is not { IsCatalogued: true }
                    || system.Id == current.Id && _broadCurrentNameOwnedLocally) continue;
                var screen = toScreen(system.PositionLightYears);
                if (!cull.HasPoint(screen)) continue;
                float centre = system.Id == target?.Id ? 1f : StarNameCentreAlpha(screen, view);
                float opacity = centre * LoadedStarLabelAlpha;
                if (opacity < 0.040f) continue;
                var labelAt = screen + new Vector2(
                    system.Id == target?.Id
                        ? TargetReticleHalf(MapPx(LagrangeFocal)) + MapPx(3f) : MapPx(6f),
                    -MapPx(5f));
                // A pinned placement always succeeds, so the return value is not needed and the
                // stored position is always usable.
                PlaceLabel(screen, ref labelAt, StarLabel(system), MapFont(9), true, view);
                _broadLandmarkLabelAt[i] = labelAt;
                // Only the centre fade is stored. The loaded-label alpha is applied again when
                // drawing, so the opacity test above is not what gets painted.
                _broadLandmarkLabelAlpha[i] = centre;
            }
        }

        /// <summary>Draws the three broad landmark points, their names placed earlier
        /// by <see cref="PlaceBroadLandmarkLabels"/>, and the target's tap
        /// target.</summary>
        private void DrawBroadStellarLandmarks(Galaxy.StarSystemDef current, float alpha,
            System.Func<Vec2D, Vector2> toScreen, Vector2 view)
        {
            string targetId = World.StellarTarget?.StarSystemId;
            var target = Galaxy.GalacticCatalog.Default.TryById(targetId);
            var cull = BroadLandmarkCull(view);
            for (int i = 0; i < 3; i++)
            {
                var system = BroadLandmark(i, current, target);
                if (system is null) continue;
                var screen = toScreen(system.PositionLightYears);
                if (!cull.HasPoint(screen)) continue;
                float brightness = CatalogStarBrightness(system);
                bool isTarget = system.Id == targetId;
                var colour = CatalogStarColour(system);
                DrawLuminousPoint(screen, MapPx(LagrangeRelief + brightness * 0.8f),
                    new Color(colour, alpha));
                // A position exists only if PlaceBroadLandmarkLabels ran earlier this frame. Slots
                // it cleared or skipped draw the point without a name.
                if (_broadLandmarkLabelAt[i] is { } labelAt)
                    PresentStarName(StarLabel(system), system.PositionLightYears, Vec2D.Zero,
                        screen, labelAt, MapFont(9),
                        new Color(colour, alpha * LoadedStarLabelAlpha * _broadLandmarkLabelAlpha[i]),
                        null, MapNameLayer.Star);
                if (system.IsNavigable && isTarget
                    && (system.Id != World.Galaxy.CurrentSystemId
                        || World.Galaxy.IsInterstellar(World.ActiveVessel.Id)))
                    _starHitRegions.Add(new PointHitRegion<StarHitTarget>(
                        new StarHitTarget(system), screen, MapPx(12f)));
            }
        }

        /// <summary>Map brightness of a catalogue star: its apparent magnitude mapped
        /// onto a bounded curve, but never below the brightness its luminosity
        /// gives.</summary>
        private static float CatalogStarBrightness(Galaxy.StarSystemDef system)
        {

            // Apparent magnitude -1.5 maps exactly to the zero point. Each fainter magnitude
            // lowers brightness by the per-magnitude step, held between the floor and 1. Without a
            // magnitude, luminosity alone decides.
            float apparent = system.ApparentMagnitude is { } magnitude
                ? (float)System.Math.Clamp(ApparentBrightnessZeroPoint
                        - (magnitude + 1.5)
                            * ApparentBrightnessPerMagnitude,
                    StarBrightnessFloor,
                    1.0)
                : 0f;
            return (float)System.Math.Max(apparent,
                LuminosityBrightness(system.Star.LuminositySolar));
        }

        private static float LuminosityBrightness(double luminositySolar)
            => GalacticStarLod.LuminosityBrightness(luminositySolar);

        /// <summary>True when <paramref name="rect"/> lies inside the view, clear of
        /// every HUD obstacle and of every label placed this frame.</summary>
        private bool LabelSpotFree(Rect2 rect, Vector2 view)
            => LabelSpotFreeIn(_galaxyLabelRects, rect, view);

        private bool LabelSpotFreeIn(List<Rect2> placed, Rect2 rect, Vector2 view)
        {
            if (!LabelSpotClearOfHud(rect, view)) return false;
            // A breath of clear ink between neighbouring labels, so two names never
            // read as one smudged word.
            var grown = rect.GrowIndividual(MapPx(7f),
                MapPx(2f), MapPx(7f), MapPx(2f));
            foreach (var taken in placed)
                if (taken.Intersects(grown)) return false;
            return true;
        }

        /// <summary>True when <paramref name="rect"/> lies inside the view and clear of
        /// every HUD obstacle.</summary>
        private bool LabelSpotClearOfHud(Rect2 rect, Vector2 view)
        {
            // A label must lie wholly inside the view. Partly clipped names are rejected before
            // the HUD test.
            if (rect.Position.X < 0f || rect.Position.Y < 0f
                || rect.End.X > view.X || rect.End.Y > view.Y)
                return false;
            var grown = rect.GrowIndividual(MapPx(7f),
                MapPx(2f), MapPx(7f), MapPx(2f));
            foreach (var obstacle in _hudObstacles)
                if (obstacle.Intersects(grown)) return false;
            return true;
        }

        /// <summary>
        /// The box rises from the baseline by the font size and is 2 px taller than the font.
        /// </summary>
        private static Rect2 LabelBox(Vector2 at, float width, int font)
            => new(at.X, at.Y - font, width, font + MapPx(2f));
        #endregion Galactic drawing

        #region Procedural star labelling

        /// <summary>
        /// Places the label for a star marker. A pinned label already placed for the
        /// same marker this frame is reused; otherwise a pinned label first tries the
        /// side it held last frame, then the requested spot, then any free pinned
        /// spot. An unpinned label whose requested spot is taken gets no label this
        /// frame.
        /// </summary>
        private bool PlaceLabel(Vector2 marker, ref Vector2 at, string text, int font,
            bool pinned, Vector2 view)
        {
            // The same text within 1 px of the same marker reuses this frame's placement instead
            // of reserving a second box.
            if (pinned)
                foreach (var (level, label, position) in _pinnedLabels)
                    if (label == text && level.DistanceSquaredTo(marker) <= 1f)
                    {
                        at = position;
                        return true;
                    }
            float width = MapLabelFont.GetStringSize(text, HorizontalAlignment.Left,
                -1, font).X;
            var box = LabelBox(at, width, font);
            int starSpot = 0;
            // An unpinned label has no held spot. A held spot of 0 is the requested spot itself,
            // which is tested just below.
            int held = pinned ? HeldPinnedSpot(text) : -1;
            bool heldSpotFree = false;
            // A label keeps last frame's side when that spot is still free.
            if (held > 0)
            {
                var side = PinnedSideBox(marker, box, held);
                if (LabelSpotFree(side, view))
                {
                    box = side;
                    starSpot = held;
                    at = new Vector2(box.Position.X, box.Position.Y + font);
                    heldSpotFree = true;
                }
            }
            if (!heldSpotFree && !LabelSpotFree(box, view))
            {
                // Pinned labels always end with a box from PinnedLabelBox, so only unpinned labels
                // can fail.
                if (!pinned) return false;   // district/satellite names never shove a body's name
                box = PinnedLabelBox(marker, box, view, out starSpot);
                at = new Vector2(box.Position.X, box.Position.Y + font);
            }
            // Every accepted box is recorded, so later labels this frame steer around it.
            _galaxyLabelRects.Add(box);
            if (pinned)
            {
                _pinnedLabels.Add((marker, text, at));
                HoldPinnedSpot(text, starSpot);
            }
            return true;
        }

        /// <summary>The star-body spot this label held last frame (fresh only).</summary>
        private int HeldPinnedSpot(string text)
        {
            // A spot counts as fresh only if it was held this frame or the previous one. Stored at
            // frame 10, it is still used at frame 11 and ignored from frame 12.
            return _pinnedLabelSpots.TryGetValue(text, out (int Spot, ulong Frame) entry)
                && entry.Frame + 1 >= _galaxyFrame
                    ? entry.Spot : -1;
        }

        private void HoldPinnedSpot(string text, int spot)
        {
            const int registryBound = 32;
            // The registry holds at most 32 names. When it is full and the name is new, entries
            // older than the previous frame are evicted first. If it is still full, the new
            // label's spot goes unremembered, but existing names always refresh.
            if (_pinnedLabelSpots.Count >= registryBound
                && !_pinnedLabelSpots.ContainsKey(text))
            {
                _stalePinnedLabelSpots.Clear();
                foreach (var (name, (_, frame)) in _pinnedLabelSpots)
                    if (frame + 1 < _galaxyFrame) _stalePinnedLabelSpots.Add(name);
                foreach (var name in _stalePinnedLabelSpots)
                    _pinnedLabelSpots.Remove(name);
                if (_pinnedLabelSpots.Count >= registryBound) return;
            }
            _pinnedLabelSpots[text] = (spot, _galaxyFrame);
        }
        #endregion Procedural star labelling
    }
}
