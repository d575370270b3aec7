using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.UI;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    /// <summary>
    /// The orbit after the intercept's burn: the vessel's velocity at the burn point, lengthened
    /// by the objective's remaining delta-v or, failing that, the intercept's planned one. Null
    /// when the primary has no finite sphere of influence, or the burn or resulting orbit is
    /// unusable.
    /// </summary>
    private KeplerianElements PostBurnOrbit(
        BodyInterceptPrediction intercept, CelestialBody primary, KeplerianElements vesselOrbit)
    {
        // Without a finite sphere of influence there is no post-burn orbit to report.
        if (!double.IsFinite(primary.SoiRadius))
        {
            return null;
        }

        var mu = World.EffectiveMu(primary);
        // The burn's true anomaly is its polar angle less the argument of periapsis, wrapped into
        // the ±π range.
        var angle = Angles.WrapPi(
            Math.Atan2(intercept.BurnPosition.Y, intercept.BurnPosition.X) - vesselOrbit.ArgumentOfPeriapsis
            );
        var velocity = OrbitSolver.VelocityAtTrueAnomaly(vesselOrbit, angle);
        var speed = velocity.Length;
        // The negated comparison also rejects NaN; a zero or NaN speed would make the scale factor
        // below undefined.
        if (!(speed > 0d))
        {
            return null;
        }

        // Only the speed changes: the burn is treated as along the current velocity, so the
        // direction is kept and the length becomes speed + deltaV. For example, 2000 m/s with 300
        // m/s remaining scales the velocity by 1.15, and -300 m/s scales it by 0.85.
        var deltaV = intercept.Objective.RemainingDeltaV(intercept.BurnPosition, velocity, mu) ?? intercept.BurnDeltaV;
        if (!deltaV.HasValue || !double.IsFinite(deltaV.Value))
        {
            return null;
        }

        var postState = OrbitSolver.FromStateVector(
            intercept.BurnPosition, velocity * ((speed + deltaV.Value) / speed), mu
            );
        // An orbit that is not drawable is reported as null, like the other unusable cases.
        return postState is { IsDrawable: true } ? postState : null;
    }

    /// <summary>
    /// Prepares the arrival guide before ship chips claim space in the shared map-label layer.
    /// Keeping this pass in the old overlay-to-node position gave the ship label first choice and
    /// made Godot draw the warp guide's text on top of it after ship labels were placed.
    /// </summary>
    private void PrepareGravityAssistEntryGuideKeepout(
        CelestialBody activePrimary, double evalTime, double pxPerM, Func<Vec2D, Vector2> toScreen
    )
    {
        // The guide only shows while the assist awaits execution and manual navigation is hidden.
        if (ManualNavigationShows ||
            World.GravityAssistStage != GravityAssistStage.AwaitingEncounter)
        {
            return;
        }

        var assist = World.GravityAssistProposal;
        if (assist is null)
        {
            return;
        }

        if (assist.AssistLeg is not { } assistLeg)
        {
            return;
        }

        // The leg's state at its start gives the approach direction used to orient the marker and
        // label. A near-zero position has no direction to normalise.
        var approachState = OrbitSolver.StateAtTime(assistLeg.Elements, 0d);
        if (approachState.Position.Length < 1e-6)
        {
            return;
        }

        var assistBody = World.SolarSystem.TryById(assist.AssistBodyId);
        var assistPrimary = assistBody?.Parent;
        if (assistBody is null || assistPrimary is null)
        {
            return;
        }

        var zoomAlpha = ZoomVisibilityForBody(assistBody, pxPerM);
        if (zoomAlpha <= 0f)
        {
            return;
        }

        // Match the ship marker's scene-time frame: bodies in this active primary's family take the
        // current evaluation time, while a spatial ancestor still uses its encounter time.
        var vesselNow = activePrimary.PositionAtTime(evalTime);
        // The entry point is the assist body's offset from its parent at the entry time, carried
        // to the parent's position now and taken relative to the vessel's primary now. Its
        // parent's own motion up to entry is therefore not included.
        var entryRel = assistBody.PositionAtTime(assist.AssistEntryTime) -
                       assistPrimary.PositionAtTime(assist.AssistEntryTime) +
                       assistPrimary.PositionAtTime(evalTime) - vesselNow;
        var entryCentre = toScreen(entryRel);
        var approachTangent = new Vector2(
            (float)approachState.Position.X, (float)approachState.Position.Y
        ).Normalized();
        var markerRadius = MapPx(14f);
        // The label goes to the side the approach direction points. On the left, the chip is
        // shifted by its full width at 128 so its right edge faces the marker.
        var labelBias = approachTangent.X < 0f ? -1f : 1f;
        var finalBody = World.SolarSystem.TryById(assist.FinalBodyId);
        var routeLabel = $"{Loc.T(assistBody.DisplayName)} → {(finalBody is null ? assist.FinalBodyId : Loc.T(finalBody.DisplayName))}";
        var titleSize = MapLabelFont.GetStringSize(
            Loc.T("Flyby aim"), HorizontalAlignment.Left, -1f, MapFont(11));
        var detailSize = MapLabelFont.GetStringSize(
            routeLabel, HorizontalAlignment.Left, -1f, MapFont(10));
        var chipWidth = Mathf.Max(titleSize.X, detailSize.X);
        var labelAnchor = entryCentre + approachTangent * markerRadius +
                          new Vector2(labelBias * MapPx(5f), -MapPx(5f));
        if (labelBias < 0f)
        {
            labelAnchor.X -= chipWidth;
        }

        // Same extents as DrawNavLabel/MapChipRect: title and detail may have different widths and
        // the detail sits below the title's ascent rather than at the chip's edge.
        var padX = MapTextPx(3f);
        var titleTop = labelAnchor.Y - MapTextPx(11f);
        var detailBottom = labelAnchor.Y + MapTextPx(11f + 4f);
        // This is the union of the marker's bounding square and the chip's title-to-detail extent,
        // grown by padX on every side.
        var rect = new Rect2(
            Mathf.Min(entryCentre.X - markerRadius, labelAnchor.X) - padX,
            Mathf.Min(entryCentre.Y - markerRadius, titleTop) - padX,
            Mathf.Max(entryCentre.X + markerRadius, labelAnchor.X + chipWidth) - Mathf.Min(entryCentre.X - markerRadius, labelAnchor.X) + 2 * padX,
            Mathf.Max(entryCentre.Y + markerRadius, detailBottom) - Mathf.Min(entryCentre.Y - markerRadius, titleTop) + 2 * padX);
        // At zero alpha nothing is stored and no keepout is claimed, so
        // DrawGravityAssistEntryGuide finds the guide not ready.
        var alpha = zoomAlpha * NavRectKeepoutAlpha(rect);
        if (alpha <= 0f)
        {
            return;
        }

        _gravityAssistEntryCentre = entryCentre;
        _gravityAssistEntryRel = entryRel;
        _gravityAssistEntryTime = assist.AssistEntryTime;
        _gravityAssistEntryLabelAnchor = labelAnchor;
        _gravityAssistEntryRouteLabel = routeLabel;
        _gravityAssistEntryGuideAlpha = alpha;
        _gravityAssistEntryGuideReady = true;
        // The keepout is registered before the ship chips are placed, which is what lets them
        // avoid it.
        _navMarkerKeepouts.Add(rect);
    }

    private void DrawGravityAssistEntryGuide()
    {
        if (!_gravityAssistEntryGuideReady)
        {
            return;
        }

        var tint = NavBurnColor;
        // Everything drawn here was stored this frame by PrepareGravityAssistEntryGuideKeepout.
        NavMarker(NavMarkerSlot.BurnOrTarget, new NavMarkerSnapshot
        {
            Shape = NavMarkerShape.AimRing,
            Point = _gravityAssistEntryCentre,
            Secondary = _gravityAssistEntryLabelAnchor,
            Tint = tint,
            TitleColor = tint,
            Title = Loc.T("Flyby aim"),
            Detail = _gravityAssistEntryRouteLabel,
            Alpha = _gravityAssistEntryGuideAlpha,
            WarpKind = NavWarpKind.Flyby,
            WarpTime = _gravityAssistEntryTime,
            WarpRel = _gravityAssistEntryRel
        });
    }

    /// <summary>
    /// The gravity-assist result wears the ordinary blue planned-orbit vocabulary instead of the
    /// ghost/solver language it superseded: every outbound guidance leg attributed to its own
    /// primary, each drawn from the current evaluation time to the next leg's start (or the final
    /// encounter), placed onto the active map frame.
    /// </summary>
    private void DrawGravityAssistRoute(
        CelestialBody activePrimary, double evalTime, double pxPerM, Func<Vec2D, Vector2> toScreen
    )
    {
        // Unlike the entry guide, the route is drawn at any non-null assist stage, not only while
        // awaiting execution.
        if (ManualNavigationShows || World.GravityAssistStage is null)
        {
            return;
        }

        var assist = World.GravityAssistProposal;
        if (assist is null || assist.TrajectoryLegs.Count == 0)
        {
            return;
        }

        var activePrimaryPosition = activePrimary.PositionAtTime(evalTime);
        var finalBody = World.SolarSystem.TryById(assist.FinalBodyId);
        var commonAncestor = finalBody is null
            ? null
            : CelestialBodyHierarchy.LowestCommonAncestor(activePrimary, finalBody);

        var legs = assist.TrajectoryLegs;
        for (var i = 0; i < legs.Count; i++)
        {
            var leg = legs[i];
            // A leg ends where the next one begins, and the last ends at the final encounter. Legs
            // already over by evalTime are skipped.
            var legEnd = i + 1 < legs.Count ? legs[i + 1].EpochEvalTime : assist.FinalEncounterTime;
            if (legEnd <= evalTime)
            {
                continue;
            }

            // Times are taken from the leg's own epoch, and a leg already under way starts at now.
            // With epoch 1000, evalTime 1300 and end 2000, the arc runs from 300 to 1000.
            var localStart = Math.Max(evalTime, leg.EpochEvalTime) - leg.EpochEvalTime;
            var localEnd = legEnd - leg.EpochEvalTime;
            // A non-positive end happens when the next leg's epoch is not after this one's.
            if (localEnd <= 0 || !leg.Elements.IsDrawable)
            {
                continue;
            }

            var startPosition = OrbitSolver.StateAtTime(leg.Elements, localStart).Position;
            var endPosition = OrbitSolver.StateAtTime(leg.Elements, localEnd).Position;
            // A position at the primary's centre gives no usable direction for the true-anomaly
            // angles.
            if (startPosition.Length < 1e-6 ||
                endPosition.Length < 1e-6)
            {
                continue;
            }

            var startTrueAnomaly = Angles.WrapPi(
                Math.Atan2(startPosition.Y, startPosition.X) - leg.Elements.ArgumentOfPeriapsis
            );
            var endTrueAnomaly = Angles.WrapPi(
                Math.Atan2(endPosition.Y, endPosition.X) - leg.Elements.ArgumentOfPeriapsis
            );
            // Each leg orbits its own primary; it is placed onto the active map frame by the
            // spatial chain (active -> shared ancestor at now -> leg primary at the split instant).
            // No timeline walk happens while assembling the geometry.
            var framePosition = leg.Primary == activePrimary
                ? Vec2D.Zero
                : commonAncestor is null
                    ? leg.Primary.PositionAtTime(evalTime) - activePrimaryPosition
                    : leg.Primary.PositionAtTime(leg.EpochEvalTime)
                      - commonAncestor.PositionAtTime(leg.EpochEvalTime)
                      + commonAncestor.PositionAtTime(evalTime)
                      - activePrimaryPosition;
            var density = AncestorLegSoiFade(leg.Primary, activePrimary, evalTime, pxPerM, toScreen);
            if (density <= 0)
            {
                continue;
            }

            var arcSamples = ScreenSamplesForOrbit(
                leg.Elements, startTrueAnomaly, endTrueAnomaly, framePosition,
                toScreen, 256
            );
            // At least two screen points are needed to form a line.
            if (arcSamples.Count < 2)
            {
                continue;
            }

            NavPathPolyline(NavMarkerSlot.GravityAssistRoute, arcSamples, density, NavTargetColor);
        }
    }

    /// <summary>
    /// One polyline drawn as a single dash pattern threaded over the whole polyline rather than a
    /// segment-by-segment dash restart—the dash grid keeps its spacing across path vertices
    /// instead of stalling at each one. The alpha ramps from <paramref name="startAlpha" /> at the
    /// path's start to <paramref name="endAlpha" /> at its end; dashes are fitted to the viewport
    /// by <see cref="ViewportDashSegment" /> and capped at a fixed count per call.
    /// </summary>
    private void DrawDashedFadingPolyline(
        List<Vector2> samples, float startAlpha, float endAlpha, float strokeWidth, Color color
    )
    {
        var count = samples.Count;
        if (count < 2)
        {
            return;
        }

        var totalLength = 0d;
        for (var i = 0; i < count - 1; i++)
        {
            var delta = new Vec2D(samples[i + 1].X - samples[i].X, samples[i + 1].Y - samples[i].Y);
            totalLength += delta.Length;
        }

        if (!double.IsFinite(totalLength) || totalLength <= StarsOnCourseTurnRadians)
        {
            return;
        }

        var lineLength = MapPx(9f);
        var gapLength = MapPx(6f);
        var size = ((CanvasItem)_host).GetViewportRect().Size;
        var view = new Vec2D(size.X, size.Y);

        var dashPx = MapPx(4f);
        var cumulative = 0d;
        var dashPhase = 0d;
        // The budget is shared by every segment of this call. Once 16384 dashes are drawn, the
        // rest of the path is not drawn at all.
        var budget = 16384;
        for (var i = 0; i < count - 1 && budget > 0; i++)
        {
            var from = new Vec2D(samples[i].X, samples[i].Y);
            var to = new Vec2D(samples[i + 1].X, samples[i + 1].Y);
            var pointsPerSegment = new ViewportDashSegment(
                from, to, view, dashPx, lineLength, gapLength, dashPhase
            );
            while (budget > 0 && pointsPerSegment.MoveNext(
                       out var from2,
                       out var to2,
                       out var startOffset
                   ))
            {
                // Alpha follows arc length up to where the dash starts, not vertex index. On a 200
                // px path, a dash starting 50 px in gets a fraction of 0.25, so with alphas 1 to 0
                // it draws at 0.75.
                var normalized = Math.Clamp((cumulative + startOffset) / totalLength, 0d, 1d);
                var alpha = startAlpha + (endAlpha - startAlpha) * (float)normalized;
                _painter.DrawLine(
                    new Vector2((float)from2.X, (float)from2.Y), new Vector2((float)to2.X, (float)to2.Y),
                    new Color(color, alpha), strokeWidth
                );
                budget--;
            }

            // Cumulative grows by whole segment lengths, the same sum as totalLength, so the
            // fraction reaches 1 only at the last sample.
            cumulative += (to - from).Length;
            // The next segment starts from the phase this one ended on, which keeps a dash that
            // straddles a vertex continuous.
            dashPhase = pointsPerSegment.EndPhase;
        }
    }

    /// <summary>
    /// The <c>SelectionShape.squareBracket</c> restored in-engine: four corners of a square of
    /// half-side <paramref name="r" />, each drawn as two axis-aligned strokes of length
    /// <paramref name="arm" />.
    /// </summary>
    private void DrawSquareBracket(Vector2 centre, float r, float arm, Color tint)
    {
        var width = NavBracketStrokePx;
        // Each arm runs inward from its corner. With arm equal to 2r, the strokes meet and form a
        // full square outline.
        _painter.DrawLine(
            centre + new Vector2(-r, -r), centre + new Vector2(-r + arm, -r), tint, width, true
        );
        _painter.DrawLine(
            centre + new Vector2(-r, -r), centre + new Vector2(-r, -r + arm), tint, width, true
        );
        _painter.DrawLine(
            centre + new Vector2(r, -r), centre + new Vector2(r - arm, -r), tint, width, true
        );
        _painter.DrawLine(
            centre + new Vector2(r, -r), centre + new Vector2(r, -r + arm), tint, width, true
        );
        _painter.DrawLine(
            centre + new Vector2(-r, r), centre + new Vector2(-r + arm, r), tint, width, true
        );
        _painter.DrawLine(
            centre + new Vector2(-r, r), centre + new Vector2(-r, r - arm), tint, width, true
        );
        _painter.DrawLine(
            centre + new Vector2(r, r), centre + new Vector2(r - arm, r), tint, width, true
        );
        _painter.DrawLine(
            centre + new Vector2(r, r), centre + new Vector2(r, r - arm), tint, width, true
        );
    }

    /// <summary>
    /// Paints one nav label on its chip: a title line and, when given, a detail line below it.
    /// Labels whose anchor lies well off screen, or that a tap card covers, are skipped.
    /// </summary>
    /// <remarks>
    /// When <paramref name="point" /> (the marker's screen centre) is given, the label is pinned
    /// to a corner of the marker (when <paramref name="pinHalf" /> is finite) and then moved off
    /// the marker: through <see cref="PlaceOrbitLabel" /> when a <paramref name="labelKey" /> is
    /// passed, sharing its slot memory with the orbit or body labels, otherwise by
    /// <see cref="WantedLabelOffset" />, pushed away from <paramref name="outwardFrom" />.
    /// </remarks>
    private void DrawNavLabel(
        Vector2 anchor, string title, string detail, float alpha = 1f, Color? titleColor = null,
        Vector2? point = null, Vector2? outwardFrom = null,
        float pinHalf = float.NaN, OrbitLabelKey? labelKey = null, Color? detailColor = null
    )
    {
        if (alpha <= 0f || Presenting)
        {
            return;
        }

        var viewport = ((CanvasItem)_host).GetViewportRect();
        var viewportSize = viewport.Size;
        // The anchor may sit up to 8 map pixels past the left, right and top edges and up to 24
        // past the bottom before the label is dropped.
        if (anchor.X < -MapPx(8f) || anchor.X > viewportSize.X + MapPx(8f) ||
            anchor.Y < -MapPx(8f) || anchor.Y > viewportSize.Y + MapPx(24f))
        {
            return;
        }

        var titleSize = MapFont(11);
        var detailSize = MapFont(10);
        var hasDetail = !string.IsNullOrEmpty(detail);
        var textWidth = MapLabelFont.GetStringSize(title, HorizontalAlignment.Left, -1f, titleSize).X;
        if (hasDetail)
        {
            textWidth = Mathf.Max(
                textWidth, MapLabelFont.GetStringSize(detail, HorizontalAlignment.Left, -1f, detailSize).X
            );
        }

        // Without a detail line, the chip is sized for the title alone, with zero detail offset
        // and size.
        var chipRect = hasDetail
            ? MapChipRect(anchor, textWidth, titleSize, MapTextPx(11f), detailSize)
            : MapChipRect(anchor, textWidth, titleSize, 0f, 0);

        if (point is { } bracket)
        {
            // A NaN pinHalf means no corner pin, so placement starts from the anchor as given.
            var pin = float.IsFinite(pinHalf)
                ? CornerPin(bracket, pinHalf, chipRect)
                : Vector2.Zero;
            var marker = Moved(chipRect, pin);

            if (labelKey is { } labelSlot)
            {
                pin += PlaceOrbitLabel(
                    in labelSlot, bracket, marker, outwardFrom, false, out var placedAlpha
                );
                // Slot placement can fade the label, and a fully faded label is not drawn.
                alpha *= placedAlpha;
                if (alpha <= 0f)
                {
                    return;
                }
            }
            else
            {
                pin += WantedLabelOffset(bracket, marker, outwardFrom);
            }

            // The anchor and the chip move by the same offset, so the text stays inside its chip.
            anchor += pin;
            chipRect.Position += pin;
        }

        // The tap-card test uses the chip's final, moved position.
        if (TapCardCovers(chipRect))
        {
            return;
        }

        DrawMapChip(chipRect, alpha);
        _painter.DrawString(
            MapLabelFont, anchor, title, HorizontalAlignment.Left, -1f, titleSize,
            new Color(titleColor ?? NavTargetColor, alpha)
        );
        if (hasDetail)
        {
            // The detail baseline sits 11 text pixels below the title's, matching the offset
            // MapChipRect was given.
            _painter.DrawString(
                MapLabelFont, anchor + new Vector2(0f, MapTextPx(11f)),
                detail, HorizontalAlignment.Left, -1f, detailSize,
                new Color(detailColor ?? AppTheme.Deck.Ink, alpha)
            );
        }
    }

    private UniverseLayout? CurrentUniverse
    {
        get
        {
            // A new overlay reference means the background has rebuilt it (its own universe, so a
            // /seed switch) or has not built it yet: drop the layout and its name cache, then take
            // whatever the overlay caches—null while a build is still in flight.
            var overlay = GeneratedStars.Overlay;
            if (!ReferenceEquals(overlay, _universeOverlay))
            {
                _universeOverlay = overlay;
                _universeLayout = null;
                // Name sizes were measured for the previous universe's names, so they are dropped
                // along with its layout.
                _universeNameSizes.Clear();
                overlay.PrepareUniverseInBackground();
            }

            // A layout is cached only once TryGetUniverseLayout succeeds. While the build is in
            // flight, null stays in the field and the next read asks again.
            return _universeLayout ??= overlay.TryGetUniverseLayout(out var layout) ? layout : null;
        }
    }

    /// <summary>
    /// The soft falloff every bound object's glow shares: a 64² RGBA disc whose core is full
    /// white-alpha and whose rim is fully transparent (squared falloff, short Gaussian tail), so
    /// it carries no hard disc edge to alpha-stack where glows overlap. Tinting multiplies colour
    /// over this, and drawing scales it or turns it down.
    /// </summary>
    private static Texture2D BuildUniverseGlowTexture()
    {
        const int size = 64;
        var image = Image.CreateEmpty(size, size, true, Image.Format.Rgba8);
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Pixel indices 0 and 63 map to -1 and +1, so the disc just touches the edges and
                // the corners (d² = 2) are fully transparent. For example, d² = 0.5 gives 0.5² ×
                // e^-1.25 ≈ 0.072.
                var dx = (x - (size - 1) / 2f) / ((size - 1) / 2f);
                var dy = (y - (size - 1) / 2f) / ((size - 1) / 2f);
                var distanceSquared = dx * dx + dy * dy;
                // max(0, 1 - d²) squared reaches exactly 0 at d=1 (the texture's rim) with the
                // Gaussian tail multiplied on.
                var linearFalloff = MathF.Max(0f, 1f - distanceSquared);
                var alpha = linearFalloff * linearFalloff * MathF.Exp(-distanceSquared * 2.5f);
                image.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }

        // The shared glow texture is minified onto small on-screen glows; mipmapping keeps that
        // minification an average rather than a subsample.
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Draws the universe from the baked layout under this frame's view: each nebula's glow where
    /// it overlaps the view; each galaxy as a soft smudge and core dot faded by its on-screen
    /// size, its own glow once it is large enough, and a kept-free box while it is small; then
    /// the galaxies' and the nebulae' names.
    /// </summary>
    private void DrawUniverse(
        UniverseLayout universe, Vec2D min, Vec2D max, double lightYearsPerPixel,
        Func<Vec2D, Vector2> toScreen, Vector2 view
    )
    {
        // One alpha for every glow at this zoom; nothing is drawn once it has faded out.
        var glowAlpha = UniverseMapLod.GlowAlpha(lightYearsPerPixel);
        if (glowAlpha <= 0.01f)
        {
            return;
        }

        // DrawUniverseGlow reads _universeGlowTexture directly, so this is where the texture must
        // be built before any glow is drawn.
        var glowTexture = _universeGlowTexture ??= BuildUniverseGlowTexture();
        var diagonal = view.Length();

        var nebulae = universe.Nebulae;
        for (var i = 0; i < nebulae.Count; i++)
        {
            var nebula = nebulae[i];
            if (!Overlaps(nebula.CenterLightYears, nebula.RadiusLightYears * LockInViewHalves, min, max))
            {
                continue;
            }

            DrawUniverseGlow(
                nebula.Glow, lightYearsPerPixel, toScreen, view, diagonal, glowAlpha
            );
        }

        var galaxies = universe.Galaxies;
        // The kept-free boxes are rebuilt each frame from the galaxies in view.
        _universeKeptFree.Clear();
        for (var i = 0; i < galaxies.Count; i++)
        {
            var galaxy = galaxies[i];
            // The cull radius never drops below 6 map pixels, so a galaxy drawn at the minimum
            // smudge size is not culled while that smudge is still on screen.
            if (!Overlaps(
                    galaxy.CenterLightYears,
                    Math.Max(galaxy.RadiusLightYears * 1.1, MapPx(6f) * lightYearsPerPixel), min, max
                ))
            {
                continue;
            }

            var radiusPixels = (float)(galaxy.RadiusLightYears / lightYearsPerPixel);
            // Screen position of the galaxy (for the LOD discs/dots drawn with it below).
            var screen = toScreen(galaxy.CenterLightYears);
            var coverage = UniverseMapLod.SmudgeAlpha(radiusPixels);
            if (coverage > 0.01f)
            {
                var smudgePixels = Math.Max(radiusPixels * 1.3f, MapPx(6f));
                var arm = galaxy.ArmColor.Lerp(galaxy.CoreColor, 0.45);
                _painter.DrawTextureRect(
                    glowTexture, new Rect2(
                        screen - new Vector2(smudgePixels, smudgePixels),
                        new Vector2(smudgePixels * 2f, smudgePixels * 2f)
                    ), false, new Color(arm.R, arm.G, arm.B, 0.6f * coverage * glowAlpha)
                );
                var core = galaxy.CoreColor;
                _painter.DrawCircle(
                    screen, MapPx(1.8f), new Color(core.R, core.G, core.B, NebulaLabelOpacity * coverage * glowAlpha)
                );
            }

            if (radiusPixels >= DepositPipStepPx)
            {
                DrawUniverseGlow(galaxy.Glow, lightYearsPerPixel, toScreen, view, diagonal, glowAlpha);
            }

            // Only galaxies under 120 px radius reserve a box, at least 6 map pixels across its
            // half-side.
            if (radiusPixels < 120f)
            {
                var markerPixels = Math.Max(radiusPixels, MapPx(6f));
                _universeKeptFree.Add(
                    new Rect2(
                        screen - new Vector2(markerPixels, markerPixels),
                        new Vector2(markerPixels * 2f, markerPixels * 2f)
                    )
                );
            }
        }

        // The active vessel's galactic position and the box its marker occupies.
        var active = ActiveGalacticPositionLightYears();
        var activePosition = toScreen(active);

        // The marker box extends 16 map pixels left of the vessel and 30 above it, reaching 180
        // wide and 42 tall.
        _universeMarkerBox = new Rect2(
            activePosition + new Vector2(-MapPx(16f), -MapPx(30f)),
            new Vector2(MapPx(180f), MapPx(42f))
        );

        // Every galaxy's dot position on screen, for the empty-area gate.
        _universeDotCenters.Clear();
        // This covers every galaxy, including those culled from drawing above.
        for (var i = 0; i < galaxies.Count; i++)
        {
            var galaxyScreen = toScreen(galaxies[i].CenterLightYears);
            _universeDotCenters.Add(new Vec2D(galaxyScreen.X, galaxyScreen.Y));
        }

        for (var i = 0; i < galaxies.Count; i++)
        {
            var galaxy = galaxies[i];
            DrawUniverseName(
                galaxy.Name, galaxy.CenterLightYears, galaxy.RadiusLightYears, galaxy.ArmColor, lightYearsPerPixel,
                toScreen, view, diagonal, glowAlpha, MapNameLayer.Galaxy, 12, 0f
            );
        }

        for (var i = 0; i < nebulae.Count; i++)
        {
            var nebula = nebulae[i];
            DrawUniverseName(
                nebula.Name, nebula.CenterLightYears, nebula.RadiusLightYears, nebula.Color, lightYearsPerPixel,
                toScreen, view, diagonal, glowAlpha, MapNameLayer.Nebula, 10, 14f
            );
        }

        _galaxyLabelRects.AddRange(_universeKeptFree);
    }

    /// <summary>
    /// The coarsest zoom the galaxy map allows, in metres per pixel: the generated universe's or
    /// the charted stars' extent fitted to the shorter side of the screen, clamped between the
    /// system map's floor and a fixed ceiling.
    /// </summary>
    private double GalacticMaximumMetresPerPixel
    {
        get
        {
            var overlay = GalaxyOverlay.Current;
            if (!overlay.EmptyGalaxy)
            {
                // A galaxy that is not empty always uses the fixed ceiling.
                return 1.513716875612928E+24;
            }

            var view = ((CanvasItem)_host).GetViewportRect().Size;
            var shorterSide = Math.Min(view.X, view.Y);
            double lightYearsPerPixel;
            if (overlay.Universe is not null)
            {
                var universe = CurrentUniverse;
                if (universe is null)
                {
                    // The layout is still being built: fall back to the fixed ceiling.
                    return 1.513716875612928E+24;
                }

                lightYearsPerPixel = UniverseMapLod.MaximumLightYearsPerPixel(universe, shorterSide);
            }
            else
            {
                lightYearsPerPixel = ChartedSpaceMapZoom.MaximumLightYearsPerPixel(
                    ChartedExtentLightYears(overlay), shorterSide
                );
            }

            // Math.Clamp throws when its minimum exceeds its maximum, so
            // SystemMaximumMetresPerPixel must stay at or below the fixed ceiling for this getter
            // to work.
            return Math.Clamp(
                AstronomicalUnits.LightYearsToMetres(lightYearsPerPixel), SystemMaximumMetresPerPixel,
                1.513716875612928E+24
            );
        }
    }

    /// <summary>
    /// Galactic extent, measured rather than assumed, for the zoom's width-fraction floor
    /// (see <see cref="ChartedSpaceMapZoom.MaximumLightYearsPerPixel(double, double, double)" />).
    /// </summary>
    /// <returns>The measured extent in light-years.</returns>
    private double ChartedExtentLightYears(GalaxyOverlay overlay)
    {
        // The catalog extent is measured once per overlay reference and reused until the overlay
        // changes.
        if (!ReferenceEquals(overlay, _chartedOverlay))
        {
            _chartedOverlay = overlay;
            _chartedStarsExtentLightYears = ChartedSpaceMapZoom.ExtentLightYears(overlay.Catalog);
        }

        // The active vessel can get further from Sol than the entire star catalog: the view limit
        // must reach that position too.
        if (World?.ActiveVessel is null)
        {
            return _chartedStarsExtentLightYears;
        }

        var center = ActiveGalacticPositionLightYears();
        var centerDistanceLightYears = (center - overlay.Catalog.Sol.PositionLightYears).Length;
        // A non-finite vessel distance is ignored, and the catalog extent alone is used.
        return double.IsFinite(centerDistanceLightYears)
            ? Math.Max(_chartedStarsExtentLightYears, centerDistanceLightYears)
            : _chartedStarsExtentLightYears;
    }

    private void ClampToUniverse()
    {
        // This applies only to an empty galaxy while the galaxy is shown, and it only ever lowers
        // the zoom.
        if (!GalaxyOverlay.Current.EmptyGalaxy || !GalaxyShown)
        {
            return;
        }

        var maximum = GalacticMaximumMetresPerPixel;
        if (_metresPerPixel > maximum)
        {
            _metresPerPixel = maximum;
        }
    }

    /// <summary>
    /// Whether a circle (<paramref name="center" />, <paramref name="radius" />) even
    /// touches the <c>(min, max)</c> world rectangle, the universe's own
    /// per-galaxy-and-per-nebula culls' test.
    /// </summary>
    private static bool Overlaps(Vec2D center, double radius, Vec2D min, Vec2D max) =>
        center.X + radius >= min.X && center.X - radius <= max.X &&
        center.Y + radius >= min.Y && center.Y - radius <= max.Y;

    /// <summary>
    /// Draws one set of glow components with the shared glow texture, each scaled to its radius
    /// and dimmed by <paramref name="alpha" />. Components too small, too large or off screen
    /// are skipped, and each fades out as it nears the reach limit set by the screen diagonal.
    /// </summary>
    private void DrawUniverseGlow(
        IReadOnlyList<UniverseGlow> glow, double lightYearsPerPixel, Func<Vec2D, Vector2> toScreen, Vector2 view,
        float diagonal, float alpha
    )
    {
        // The fade band runs from 20 to 40 screen diagonals. For a 1000 px diagonal, components
        // fade between 20000 and 40000 px radius and are skipped at 40000 or more.
        var fullGlow = diagonal * 20f;
        var emptyGlow = diagonal * 40f;
        for (var i = 0; i < glow.Count; i++)
        {
            var group = glow[i];
            var pixels = (float)(group.RadiusLightYears / lightYearsPerPixel);
            // Components under 0.6 px radius are too small to show and are skipped.
            if (pixels < 0.6f || pixels >= emptyGlow)
            {
                continue;
            }

            var position = toScreen(group.PositionLightYears);
            // This tests the disc's bounding square against the viewport, so a disc is kept if any
            // part of that square is on screen.
            if (position.X + pixels < 0f || position.Y + pixels < 0f ||
                position.X - pixels > view.X || position.Y - pixels > view.Y)
            {
                continue;
            }

            var scaleFactor = 1f - GalacticMapScale.SmoothBand(pixels, fullGlow, emptyGlow);
            _painter.DrawTextureRect(
                _universeGlowTexture, new Rect2(
                    position - new Vector2(pixels, pixels), new Vector2(pixels * 2f, pixels * 2f)
                ), false,
                new Color(group.Color.R, group.Color.G, group.Color.B, group.Alpha * alpha * scaleFactor)
            );
        }
    }
}
