/*
 * Draws the map's overlay markers and labels, and sets up the galaxy and nebula wash canvases. It
 * covers universe name labels, networked players' name chips, player-placed markers, other
 * vessels' glyphs, and the SOI handoff and entry nav markers, plus length and speed formatting
 * helpers. Several fields are shared across frames: _vesselHitboxes, _playerHitboxes and
 * _locatedPlayers are rebuilt as markers are drawn and later read for tap hit-testing. The
 * ComputeSoiHandoffKeepouts pass fills _navMarkerKeepouts before the entry dot asks
 * NavRectKeepoutAlpha how much to fade. Between BeginMarkerBatch and EndMarkerBatch,
 * DrawVesselMarker queues glyphs into _markerBatch instead of drawing them at once.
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
using GarleZa.UI;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    /// <summary>
    /// Converts the universe radius to pixels. Example: 0.5 ly at 0.01 ly per pixel gives 50 px. It
    /// then picks a free label box around the circle, rejecting boxes that overlap
    /// _universeMarkerBox or fail LabelSpotFree. On the galaxy layer it also avoids the universe
    /// dot centres.
    /// </summary>
    private void DrawUniverseName(
        string name,
        Vec2D centerLightYears,
        double radiusLightYears,
        UniverseColor color,
        double lightYearsPerPixel,
        Func<Vec2D, Vector2> toScreen,
        Vector2 view,
        float diagonal,
        float alpha,
        MapNameLayer layer,
        int fontSize,
        float minimumRadiusPx)
    {
        float radiusPixels = (float)(radiusLightYears / lightYearsPerPixel);
        // Both size tests use the raw radius, so the clamp below only enlarges circles that
        // already passed the minimum, and only when that minimum maps below 6 px.
        if (radiusPixels > diagonal || radiusPixels < MapPx(minimumRadiusPx)) return;
        radiusPixels = Math.Max(radiusPixels, MapPx(6f));
        var screen = toScreen(centerLightYears);
        // The circle is culled with its own radius as margin, so a circle that is partly on screen
        // still gets a label.
        if (screen.X < -radiusPixels || screen.Y < -radiusPixels
            || screen.X > view.X + radiusPixels || screen.Y > view.Y + radiusPixels)
            return;
        int mapFontSize = MapFont(fontSize);
        // Measured sizes are cached per name and mapped font size, because the same name is
        // measured again whenever the font size changes.
        if (!_universeNameSizes.TryGetValue((name, mapFontSize), out Vector2 measured))
        {
            measured = MapLabelFont.GetStringSize(name, HorizontalAlignment.Left, -1, mapFontSize);
            _universeNameSizes[(name, mapFontSize)] = measured;
        }
        // The padding between circle and label is one line height plus 2 px.
        float pad = mapFontSize + MapPx(2f);
        var placed = UniverseLabelPlacement.Place(
            new Vec2D(screen.X, screen.Y), radiusPixels,
            measured.X, pad,
            box => {
                var candidate = new Rect2((float)box.X, (float)box.Y, (float)box.Width,
                    (float)box.Height);
                return !candidate.Intersects(_universeMarkerBox, false)
                    && LabelSpotFree(candidate, view);
            },
            layer == MapNameLayer.Galaxy ? _universeDotCenters : Array.Empty<Vec2D>(),
            MapPx(4f));
        // A null placement means no candidate box passed the predicate, so the label is dropped
        // for this frame.
        if (placed == null) return;
        var origin = placed.Value;
        var rect = new Rect2((float)origin.X, (float)origin.Y, (float)origin.Width, (float)origin.Height);
        var position = new Vector2(rect.Position.X, rect.Position.Y + mapFontSize);
        // Alpha is 0.85 times the caller's fade, times the centre fade sampled at the label's
        // horizontal midpoint on its baseline.
        float alphaNow = 0.85f * alpha
            * BodyNameCentreAlpha(position + new Vector2(measured.X * 0.5f, 0f), view);
        // Labels this faint return before their rect is recorded in _galaxyLabelRects, so they
        // claim no space.
        if (alphaNow < 0.04f) return;
        _galaxyLabelRects.Add(rect);
        // The universe colour is drawn at full opacity and blended 45% toward white before the
        // computed alpha is applied.
        var tint = new Color(color.R, color.G, color.B, 1f).Lerp(Colors.White, 0.45f);
        PresentStarName(
            name, centerLightYears,
            Vec2D.Zero, screen,
            position, mapFontSize,
            new Color(tint, alphaNow),
            null, layer);
    }

    /// <summary>
    /// Both lists are cleared on every call. A presenting frame or any early return therefore
    /// leaves no player chips to hit-test. Each vessel state is relative to its own primary. Adding
    /// that primary's position minus the active primary's position moves it into the active
    /// primary's frame before projecting.
    /// </summary>
    private void DrawPlayerLocations(
        Func<Vec2D, Vector2> toScreen, double evalTime, Vec2D activePrimaryWorld, Rect2 cullRect)
    {
        _playerHitboxes.Clear();
        _locatedPlayers.Clear();
        if (Presenting) return;
        float fade = CategoryFade("players");
        var session = GarleZa.UI.FrontendHost.Current?.Session;
        if (fade <= 0f || session == null || !session.IsNetworked || !ReferenceEquals(session.World, World))
            return;
        session.CollectMapPlayers(_mapPlayers);
        foreach (var player in _mapPlayers)
        {
            var vessel = player.Vessel;
            var relative = vessel.PrimaryBody.PositionAtTime(evalTime, World.BodyMotion) - activePrimaryWorld;
            var point = toScreen(vessel.State.Position + relative);
            if (!float.IsFinite(point.X) || !float.IsFinite(point.Y)
                || !cullRect.HasPoint(point)) continue;
            // Chips are placed in list order, and each one avoids the chips already in
            // _playerHitboxes, so earlier players keep their preferred spot.
            _playerHitboxes.Add((PaintPlayerTag(point, player.Name, fade), vessel.Id));
            _locatedPlayers.Add(player.Id);
        }
    }

    /// <summary>
    /// Sizes a chip to the text plus padding, capped at the view width minus padding. It centres
    /// the chip horizontally above the point, lifted by its height plus 12 px, and clamps it inside
    /// the view with the padding as inset. It returns the final rect, which the caller stores as
    /// the hitbox.
    /// </summary>
    private Rect2 PaintPlayerTag(Vector2 point, string name, float alpha)
    {
        int size = MapFont(11);
        float height = MapTextPx(23f);
        float pad = MapTextPx(5f);
        float gap = MapPx(5f);
        var ink = AppTheme.WithA(AppTheme.Deck.Ink, alpha);
        var line = AppTheme.WithA(AppTheme.Deck.Label, alpha);
        var view = _host.GetViewportRect().Size;
        float width = MapLabelFont.GetStringSize(
            name, HorizontalAlignment.Left, -1, size).X;
        width = Mathf.Min(view.X - pad * 2f, width + pad * 2f);
        var chip = new Rect2(
            new Vector2(Mathf.Clamp(point.X - width * 0.5f, pad, view.X - width - pad),
                Mathf.Clamp(point.Y - height - MapPx(12f), pad, view.Y - height - pad)),
            new Vector2(width, height));
        // The number of attempts is the number of chips already placed, so a crowded chip can
        // still end up overlapping. Each shift moves it by one chip height plus the gap: upward
        // when the point is in the lower half of the view, downward otherwise.
        for (int step = 0; step < _playerHitboxes.Count; step++)
        {
            bool blocked = false;
            foreach (var placed in _playerHitboxes)
                if (chip.Grow(gap * 0.5f).Intersects(placed.Item1))
                { blocked = true; break; }
            if (!blocked) break;
            chip.Position += new Vector2(0f,
                (point.Y > view.Y * 0.5f ? -1 : 1) * (height + gap));
        }
        // The leader line and the dot are drawn before the chip, so the chip is painted over the
        // line's inner end.
        _painter.DrawLine(point, chip.GetCenter(), line, AppTheme.Deck.Hairline, true);
        _painter.DrawCircle(point, MapPx(2f), line);
        DrawMapChip(chip, alpha);
        // The baseline sits half the spare height below the chip top, plus the ascent, which
        // centres the text vertically in the chip.
        var origin = chip.Position + new Vector2(pad,
            (height - AppTheme.LayoutFont(MapLabelFont).GetHeight(size)) * 0.5f
            + AppTheme.LayoutFont(MapLabelFont).GetAscent(size));
        // Text is clipped to the chip width minus both paddings, matching the earlier width cap.
        _painter.DrawString(MapLabelFont, origin, name, HorizontalAlignment.Left,
            width - pad * 2f, size, ink);
        return chip;
    }

    // The markers players place on the map: an amber ring with an inner ring,
    // captioned with the marker's name and the seconds left before it expires,
    // fading out over its last five seconds.
    private void DrawPlayerMarkers(
        Func<Vec2D, Vector2> toScreen, double evalTime, Vec2D activePrimaryWorld, Rect2 cullRect)
    {
        var session = GarleZa.UI.FrontendHost.Current?.Session;
        if (session == null || !session.IsNetworked || World == null) return;
        var markers = session.Markers;
        if (markers.Count == 0) return;
        // Expiry is compared against the session's real-time clock, not simulation time, so time
        // warp does not shorten a marker's life.
        double now = session.RealTime();
        float ring = AppTheme.S(14f);
        for (int i = 0; i < markers.Count; i++)
        {
            var marker = markers[i];
            // Markers whose body is not in the current solar system are skipped rather than drawn
            // at the origin.
            var body = World.SolarSystem.TryById(marker.BodyId);
            if (body == null) continue;
            double left = marker.ExpiresAtReal - now;
            if (left <= 0d) continue;
            // Example: 2.5 s left gives a fade of 0.5, and anything above 5 s is fully opaque.
            float fade = (float)Math.Clamp(left / 5d, 0d, 1d);
            var placed = body.PositionAtTime(evalTime, World.BodyMotion) - activePrimaryWorld;
            // Marker positions are stored relative to their body, so the body's offset from the
            // active primary is added before projecting.
            var point = toScreen(marker.Position + placed);
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) continue;
            // The cull rect is grown by the ring radius so a ring whose centre is just off screen
            // still shows its edge.
            if (!cullRect.Grow(ring).HasPoint(point)) continue;
            var tint = AppTheme.WithA(AppTheme.Deck.Amber, fade);
            _painter.DrawArc(point, ring, 0f, Mathf.Tau, 32, tint, 2f);
            _painter.DrawArc(point, ring * 0.35f, 0f, Mathf.Tau, LagrangeGridCells, tint, 2f);
            DrawNavLabel(point, Loc.T(marker.Name),
                Loc.F("Come here · {0:0} s", Math.Ceiling(left)), fade,
                AppTheme.Deck.Amber);
        }
    }

    /// Returns the id of the nearest vessel marker within tap reach of a screen position.
    private string HitTestVesselMarker(Vector2 screenPos)
    {
        // Starting best at the squared tap radius limits hits to 18 map pixels. The strict
        // comparison keeps the first entry enumerated when two are equally close.
        float tapRadius = MapPx(18f);
        double best = tapRadius * tapRadius;
        string hit = null;
        foreach (var (id, point) in _vesselHitboxes)
        {
            double distance = (point - screenPos).LengthSquared();
            if (distance < best) { best = distance; hit = id; }
        }
        return hit;
    }

    /// Reserves the keepouts of the SOI-handoff markers: the first leg's exit point
    /// when it escapes or is followed by another leg, and the exit point of the leg
    /// just before the one inside the nav target's boundary.
    private void ComputeSoiHandoffKeepouts(
        CelestialBody activePrimary, double evalTime, double pxPerM,
        Func<Vec2D, Vector2> toScreen)
    {
        // Without any legs there is nothing to reserve. The first leg counts only when it has an
        // exit anomaly and drawable elements, and it either escapes or is followed by another leg.
        if (_orbitLegHits.Count == 0) return;
        var leg = _orbitLegHits[0];
        if (leg.ToTheta is { } entry && leg.Elements.IsDrawable
            && (leg.EndsInEscape || _orbitLegHits.Count > 1))
            ReserveSoiHandoffKeepout(activePrimary, evalTime, pxPerM, toScreen, leg);
        // With no nav target boundary, only the first leg's keepout can be reserved.
        var boundary = NavTargetBoundary(activePrimary);
        if (boundary == null) return;
        // The scan stops one short of the end because it looks at leg i+1's primary. It reserves
        // at most one approach keepout and returns after the first match.
        for (int i = 1; i < _orbitLegHits.Count - 1; i++)
        {
            if (!ReferenceEquals(_orbitLegHits[i + 1].Primary, boundary)) continue;
            leg = _orbitLegHits[i];
            if (leg.ToTheta is { } approach && leg.Elements.IsDrawable)
            {
                ReserveSoiHandoffKeepout(activePrimary, evalTime, pxPerM, toScreen, leg);
                return;
            }
        }
    }

    /// <summary>
    /// Computes the same point and offset as DrawSoiHandoffMarker, and returns early under the same
    /// zero zoom fade. The reserved keepout therefore covers the spot where that marker would be
    /// drawn.
    /// </summary>
    private void ReserveSoiHandoffKeepout(
        CelestialBody activePrimary, double evalTime, double pxPerM,
        Func<Vec2D, Vector2> toScreen, OrbitLegHit leg)
    {
        if (VesselOrbitZoomFade(leg.Elements, pxPerM) <= 0f
            || leg.ToTheta is not { } toTheta)
            return;
        var position = OrbitSolver.PositionAtTrueAnomaly(leg.Elements, toTheta);
        // Leg positions are relative to the leg's own primary. The difference of the two
        // primaries' positions at evalTime re-expresses them relative to the active primary, and
        // it is zero when they are the same body.
        var offset = ReferenceEquals(leg.Primary, activePrimary)
            ? Vec2D.Zero
            : leg.Primary.PositionAtTime(evalTime, World.BodyMotion)
            - activePrimary.PositionAtTime(evalTime, World.BodyMotion);
        _navMarkerKeepouts.Add(NavMarkerKeepoutRect(toScreen(position + offset)));
    }

    /// One leg's SOI-handoff marker, drawn at the leg's exit point in the nav
    /// target colour. Its warp target is the time the leg reaches that point.
    private void DrawSoiHandoffMarker(
        NavMarkerSlot slot, CelestialBody activePrimary, double evalTime, double pxPerM,
        Func<Vec2D, Vector2> toScreen, OrbitLegHit leg, string label)
    {
        float zoom = VesselOrbitZoomFade(leg.Elements, pxPerM);
        if (zoom <= 0f) return;
        // ToTheta.Value throws when the leg has no exit anomaly, so callers must only pass legs
        // that have one.
        var position = OrbitSolver.PositionAtTrueAnomaly(leg.Elements, leg.ToTheta.Value);
        var offset = ReferenceEquals(leg.Primary, activePrimary)
            ? Vec2D.Zero
            : leg.Primary.PositionAtTime(evalTime, World.BodyMotion)
            - activePrimary.PositionAtTime(evalTime, World.BodyMotion);
        // The warp time is the leg's epoch plus the forward time from its start anomaly to its
        // exit anomaly.
        double warpTime = leg.EpochEvalTime + ForwardTimeOnLeg(
            leg.Elements, leg.FromTheta, leg.ToTheta.Value);
        NavMarker(slot, new NavMarkerSnapshot
        {
            Shape = NavMarkerShape.HandoffDot, Point = toScreen(position + offset),
            Tint = NavTargetColor, Title = label, Detail = "", Alpha = zoom,
            WarpKind = NavWarpKind.SoiChange, WarpTime = warpTime, WarpRel = position + offset,
        });
    }

    /// The SOI-entry marker, placed where the entry leg begins, relative to the
    /// active primary.
    private void DrawSoiEntryMarker(
        NavMarkerSlot slot, CelestialBody activePrimary, double evalTime, double pxPerM,
        Func<Vec2D, Vector2> toScreen, OrbitLegHit entryLeg)
    {
        if (!entryLeg.Elements.IsDrawable) return;
        // FromTheta is where the leg starts, which for an entry leg is the point where the vessel
        // crosses into the sphere.
        var position = OrbitSolver.PositionAtTrueAnomaly(entryLeg.Elements, entryLeg.FromTheta);
        var offset = entryLeg.Primary.PositionAtTime(evalTime, World.BodyMotion)
            - activePrimary.PositionAtTime(evalTime, World.BodyMotion);
        PaintSoiEntryDot(slot, entryLeg.Primary, activePrimary, evalTime, pxPerM, toScreen,
            position + offset, entryLeg.EpochEvalTime);
    }

    /// The SOI-entry dot: faded in as the sphere grows on screen, faded by its
    /// ancestors' legs and by the keepouts other markers reserved.
    private void PaintSoiEntryDot(
        NavMarkerSlot slot, CelestialBody sphere, CelestialBody activePrimary,
        double evalTime, double pxPerM, Func<Vec2D, Vector2> toScreen,
        Vec2D relative, double entryTime)
    {
        double sphereRadius = sphere.SoiRadius;
        // A sphere with a non-finite radius draws no entry dot.
        if (!double.IsFinite(sphereRadius)) return;
        // The fade ramps from 0 when the sphere's on-screen radius equals the start threshold to 1
        // at twice that radius. Example: a 40 px threshold and a 60 px radius give 0.5. It is then
        // scaled by the ancestor-leg fade.
        float zoom = (float)Math.Clamp(
            (sphereRadius * pxPerM - SoiEntryMarkerFadeStartPx)
            / SoiEntryMarkerFadeStartPx, 0d, 1d)
            * AncestorLegSoiFade(sphere, activePrimary, evalTime, pxPerM, toScreen);
        if (zoom <= 0f) return;
        var point = toScreen(relative);
        if (!float.IsFinite(point.X) || !float.IsFinite(point.Y)) return;
        // Alpha is reduced where this dot's keepout rect meets the rects reserved earlier in
        // _navMarkerKeepouts.
        float alpha = zoom * NavRectKeepoutAlpha(NavMarkerKeepoutRect(point));
        if (alpha <= 0f) return;
        NavMarker(slot, new NavMarkerSnapshot
        {
            Shape = NavMarkerShape.HandoffDot, Point = point, Tint = NavTargetColor,
            Title = Loc.T("SOI entry"), Detail = "", Alpha = alpha, WarpKind = NavWarpKind.SoiChange,
            WarpTime = entryTime, WarpRel = relative,
        });
    }

    /// Clears the vessel hitboxes, keeping the remote vessels' ones.
    private void ResetVesselHitboxes()
    {
        _vesselHitboxes.Clear();
        // Remote entries are copied back in, and local vessels are re-added by
        // PaintOtherVesselMarker as they are drawn.
        foreach (var (id, point) in _remoteVesselHitboxes)
            _vesselHitboxes[id] = point;
    }

    /// <summary>
    /// Non-navigable vessels get alpha 0, and vessels orbiting a parentless primary get full alpha.
    /// For all others, the on-screen distance from their primary feeds a band between the two
    /// fade-start thresholds.
    /// </summary>
    private static float OtherVesselMarkerAlpha(
        Vessel vessel, Vec2D primaryRelative, double pxPerM)
    {
        if (!VesselKindPolicy.IsNavigableTarget(vessel)) return 0f;
        if (vessel.PrimaryBody.Parent == null) return 1f;
        return GalacticMapScale.SmoothBand(
            primaryRelative.Length * pxPerM,
            OtherVesselMarkerFadeStartPx, BinarySplitFadeStartPx);
    }

    private void PaintOtherVesselMarker(
        Vector2 point, Vessel vessel, Rect2 cullRect,
        float alpha = 1f,
        Dictionary<string, Vector2> hitboxes = null)
    {
        if (!float.IsFinite(point.X) || !float.IsFinite(point.Y)) return;
        if (!cullRect.HasPoint(point)) return;
        bool highlighted = OtherVesselHighlighted(vessel);
        DrawVesselMarker(point, vessel, OtherVesselMarkerScale(vessel), highlighted, alpha: alpha);
        // Hitboxes are recorded at alpha 0.1 or more into _vesselHitboxes. A caller-supplied
        // dictionary receives them instead, but only at alpha 0.5 or more.
        if (alpha >= (hitboxes == null ? 0.1f : 0.5f))
            (hitboxes ?? _vesselHitboxes)[vessel.Id] = point;
    }

    /// <summary>
    /// Returns false when a batch is already open, so a nested caller knows not to close it. The
    /// camera, viewport size and canvas are captured once for every marker in the batch.
    /// </summary>
    private bool BeginMarkerBatch()
    {
        if (_markerBatchOpen) return false;
        _markerBatchOpen = true;
        _markerCamera = CurrentCamera();
        _markerView = _host.GetViewportRect().Size;
        _markerCanvas = _host.GetCanvasItem();
        return true;
    }

    private void EndMarkerBatch()
    {
        // Clearing _markerCamera makes later unbatched draws fall back to CurrentCamera(). The
        // flush draws everything queued since BeginMarkerBatch.
        if (!_markerBatchOpen) return;
        _markerBatchOpen = false;
        _markerCamera = null;
        _markerBatch.Flush(_markerCanvas);
    }

    private bool OtherVesselHighlighted(Vessel vessel)
    {
        return World.NavTargetVesselId == vessel.Id
            || vessel.Id == _selectedVesselId;
    }

    private float OtherVesselMarkerScale(Vessel vessel)
    {
        // Highlighted vessels draw at 0.72 scale, player vessels without a command pod at 0.42,
        // and all others at 0.6.
        if (OtherVesselHighlighted(vessel))
            return 0.72f;
        return vessel.Kind == VesselKind.Player
            && !VesselKindPolicy.HasCommandPod(vessel)
            ? 0.42f : 0.6f;
    }

    private float VesselMarkerReach(float scale)
    {
        // The reach is the glyph's half-size plus half a pixel, matching the size used in
        // DrawVesselMarker for the same scale.
        return MapPx(6f) * scale + MapPx(0.5f);
    }

    private void DrawVesselMarker(
        Vector2 centre, Vessel vessel,
        float scale = 1f, bool highlighted = false,
        bool active = false, float alpha = 1f)
    {
        if (!double.IsFinite(centre.X) || !double.IsFinite(centre.Y)) return;
        float size = MapPx(6f) * scale;
        var view = _markerBatchOpen ? _markerView : _host.GetViewportRect().Size;
        // Glyphs are culled with a margin of twice their size, so partly visible glyphs near the
        // edge are still drawn.
        float cull = size * 2f;
        if (!float.IsFinite(centre.X) || !float.IsFinite(centre.Y)
            || centre.X < -cull || centre.X > view.X + cull
            || centre.Y < -cull || centre.Y > view.Y + cull) return;
        // Up is the fallback direction when the nose angle or its screen projection is not usable.
        var forward = Vector2.Up;
#pragma warning disable CS0618
        var nose = VesselControlFrame.NoseAngle(vessel);
        if (double.IsFinite(nose))
        {
            // Angle 0 maps to world (0, -1) and π/2 to (1, 0). The direction is projected by the
            // camera and normalised, unless it is nearly zero.
            var forwardWorld = new Vec2D(Math.Sin(nose), -Math.Cos(nose));
            var onScreen = (_markerCamera ?? CurrentCamera())
                .WorldDirToScreenDir(forwardWorld);
            if (double.IsFinite(onScreen.X) && double.IsFinite(onScreen.Y)
                && onScreen.LengthSquared > 1e-20)
                forward = new Vector2((float)onScreen.X, (float)onScreen.Y).Normalized();
        }
#pragma warning restore CS0618
        var tint = VesselMarkerTint(vessel, highlighted, active);
        tint.A *= alpha;
        // Active, highlighted and custom-coloured vessels are drawn with an outline.
        bool localCraft = active | highlighted || vessel.MapColorArgb.HasValue;
        if (_markerBatchOpen)
        {
            // In a batch the glyph is only queued; it appears when EndMarkerBatch flushes.
            _markerBatch.Add(_markerCanvas, vessel.EffectiveMapIcon, centre, forward, size,
                tint, localCraft, MapPx(0.5f));
            return;
        }
        VesselMarkerGlyphPainter.Draw(_host, vessel.EffectiveMapIcon, centre, forward,
            size, tint, outline: localCraft,
            strokeWidth: MapPx(0.5f));
    }

    /// <summary>
    /// Colours are checked in order: a custom colour first, dimmed to 85% alpha unless active or
    /// highlighted. Then come the active, highlighted, asteroid, pod-less player and default cases,
    /// so a custom colour overrides all the others.
    /// </summary>
    private static Color VesselMarkerTint(Vessel vessel, bool highlighted, bool active)
    {
        if (vessel.MapColorArgb.HasValue)
        {
            var owned = VesselAppearanceDialog.ColorFromArgb(vessel.MapColorArgb.Value);
            if (!active && !highlighted) owned.A *= 0.85f;
            return owned;
        }
        if (active) return NavTargetColor;
        if (highlighted) return new Color(0.65f, NucleusLabelFullViews, 1f, 1f);
        if (vessel.Kind == VesselKind.Asteroid) return AsteroidMarkerColor;
        // Derelict: a dormant ship's own placeholder grey — dimmer blue-grey and
        // more transparent than an active ship
        if (vessel.Kind == VesselKind.Player && !VesselKindPolicy.HasCommandPod(vessel))
            return new Color(0.62f, PortraitCardLowerCentre, 0.7f, 0.6f);
        return new Color(PassingRingAlpha, 0.80f, NucleusLabelFullViews, 0.85f);
    }

    private static string FormatLength(double m)
    {
        // The thresholds compare the absolute value while the sign is kept in the output. Example:
        // 2,345,678 m gives "2.35 Mm".
        if (Math.Abs(m) >= 1e9) return TelemetryPanel.FormatLength(m);
        if (Math.Abs(m) >= 1e6) return $"{m / 1e6:F2} Mm";
        if (Math.Abs(m) >= RotatePeExitMargin) return $"{m / RotatePeExitMargin:F1} km";
        return $"{m:F0} m";
    }

    private static string FormatSpeed(double v)
    {
        // The thresholds compare the signed value, so negative speeds fall through to the last
        // branch and print with one decimal.
        if (v >= VesselNavAidSuppressDistanceMetres) return $"{v / RotatePeExitMargin:F1} km/s";
        if (v >= RotateZoomExitPx) return $"{v:F0} m/s";
        return $"{v:F1} m/s";
    }

    private static string FormatApsis(string tag, double m) =>
        tag + " " + FormatApsisAltitude(m);

    private static string FormatApsisAltitude(double m)
    {
        // Same thresholds as FormatLength, but megametres get one decimal. Example: 2,345,678 m
        // gives "2.3 Mm".
        double a = Math.Abs(m);
        if (a >= 1e9) return TelemetryPanel.FormatLength(m);
        if (a >= 1e6) return $"{m / 1e6:F1} Mm";
        if (a >= RotatePeExitMargin) return $"{m / RotatePeExitMargin:F1} km";
        return $"{m:F0} m";
    }

    /// Colour of the baked layer around this star: the squared texel colours in
    /// the window, weighted by their alpha and divided by the sprite's own light,
    /// then normalised to their brightest channel. White when the sprite has no
    /// light in a channel, transparent white when nothing in the window is lit.
    private static Color StandInTint(
        GalaxyWashBaker.Pixels pixels, GalaxyWashBaker.TexelWindow window)
    {
        var baked = pixels.Sprite;
        // The negated comparisons also send NaN channels to white, which keeps the later divisions
        // by the sprite's channels safe.
        if (!(baked.R > 1e-9) || !(baked.G > 1e-9) || !(baked.B > 1e-9))
            return Colors.White;
        byte[] rgba = pixels.Rgba;
        double weightedR = 0, weightedG = 0, weightedB = 0;
        // The window is clamped to the image bounds. Each texel is four RGBA bytes at (y * width +
        // x) * 4.
        for (int y = Math.Max(window.Y0, 0); y < Math.Min(window.Y1, pixels.Height); y++)
        for (int x = Math.Max(window.X0, 0); x < Math.Min(window.X1, pixels.Width); x++)
        {
            int texel = (y * pixels.Width + x) * 4;
            if (rgba[texel + 3] == 0) continue;
            double r = rgba[texel] / 255.0, g = rgba[texel + 1] / 255.0,
                b = rgba[texel + 2] / 255.0, a = rgba[texel + 3] / 255.0;
            r *= r; g *= g; b *= b;
            // Weight is alpha squared capped at 0.85, times 3 / (3 + brightest squared channel),
            // so bright texels count somewhat less. Example: alpha 1 with a squared channel of 1
            // gives 0.85 × 0.75 = 0.6375.
            double ingredient = Math.Min(a * a * 1.0, 0.85f)
                * 3.0 / (3.0 + Math.Max(r, Math.Max(g, b)));
            weightedR += ingredient * r;
            weightedG += ingredient * g;
            weightedB += ingredient * b;
        }
        weightedR /= baked.R;
        weightedG /= baked.G;
        weightedB /= baked.B;
        double peak = Math.Max(weightedR, Math.Max(weightedG, weightedB));
        // The negated test also catches a NaN peak.
        if (!(peak > 1e-6)) return new Color(1, 1, 1, 0);
        return new Color(
            (float)(weightedR / peak),
            (float)(weightedG / peak),
            (float)(weightedB / peak),
            (float)Math.Min(peak, CosmicRebuildZoomFactor));
    }

    private GalaxyWashWorker AcquireGalaxyWashWorker()
    {
        foreach (var worker in _galaxyWashWorkers)
            if (Interlocked.CompareExchange(ref worker.Busy, 1, 0) == 0) return worker;
        return null;
    }

    /// <summary>
    /// Both wash canvases must already exist. The galaxy and nebula materials share one shader and
    /// lattice texture but differ in colour, alpha and filament parameters. The canvas item ids
    /// cached at the end are what ClearWashCanvases clears, so this must run first.
    /// </summary>
    private void AddWashCanvases()
    {
        var shader = ResourceLoader.Load<Shader>("res://assets/shaders/map_wash.gdshader");
        var lattice = ResourceLoader.Load<Texture2D>("res://assets/effects/map_wash_lattice.png");
        var galaxyMaterial = new ShaderMaterial { Shader = shader };
        galaxyMaterial.SetShaderParameter("noise_lattice", lattice);
        galaxyMaterial.SetShaderParameter(WashMaximumRgb, 3f);
        galaxyMaterial.SetShaderParameter("alpha_gain", 1f);
        galaxyMaterial.SetShaderParameter(
            WashMaximumAlpha, 0.85f);
        galaxyMaterial.SetShaderParameter(WashEdgeFade, HabitableZoneFeatherFraction);
        _galaxyWashCanvas!.Material = galaxyMaterial;
        _nebulaWashMaterial = new ShaderMaterial { Shader = shader };
        _nebulaWashMaterial.SetShaderParameter("noise_lattice", lattice);
        _nebulaWashMaterial.SetShaderParameter(
            NoiseFilament, NebulaWashFilamentAmount);
        _nebulaWashMaterial.SetShaderParameter(
            WashMaximumAlpha, 0.6f);
        _nebulaWashMaterial.SetShaderParameter(
            WashMaximumRgb, 0.24f);
        _nebulaWashCanvas!.Material = _nebulaWashMaterial;
        _galaxyWashCanvas.Visible = !PerfProbe.Hidden("galaxywash");
        _nebulaWashCanvas.Visible = !PerfProbe.Hidden("nebulawash");
        _host.AddChild(_galaxyWashCanvas);
        _host.AddChild(_nebulaWashCanvas);
        _galaxyWashCanvasRid = _galaxyWashCanvas.GetCanvasItem();
        _nebulaWashCanvasRid = _nebulaWashCanvas.GetCanvasItem();
    }

    private void ClearWashCanvases()
    {
        RenderingServer.CanvasItemClear(_galaxyWashCanvasRid);
        RenderingServer.CanvasItemClear(_nebulaWashCanvasRid);
        // Clearing the canvases also resets _nebulaWashNoiseSet, so the flag stays false until it
        // is set again after this clear.
        _nebulaWashNoiseSet = false;
    }

    private void SetWashFrame(
        Vec2D origin, Vec2D alongX, Vec2D alongY, double spanLightYears)
    {
        _washFrameOrigin = origin;
        _washFrameX = alongX;
        _washFrameY = alongY;
        _washFrameSpanLightYears = spanLightYears;
    }

    private static float GalaxyWashWeight(GalaxyDef galaxy, double lightYearsPerPixel)
    {
        // The ratio is how many map pixels one nominal galaxy texel covers at the current zoom,
        // fed into a smooth band between 1.5 and 4.
        return GalacticMapScale.SmoothBand(
            GalaxySpriteCache.NominalTexelLightYears(galaxy) / lightYearsPerPixel
                / MapPx(1f),
            1.5, 4d);
    }
}
