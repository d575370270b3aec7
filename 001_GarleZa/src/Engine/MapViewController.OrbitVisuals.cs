using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.UI;
using GarleZa.UI.Hud;
using static GarleZa.Loc;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    /// <summary>
    /// Drops galaxy field caches untouched for 120 frames, about two seconds at 60 FPS.
    /// </summary>
    private void EvictGalaxyFieldCaches()
    {
        // Nothing cached, nothing to age.
        if (_galaxyFieldCaches.Count == 0) return;
        // Keys are gathered first and removed after the loop, because removing from a Dictionary
        // while enumerating it throws.
        _galaxyFieldEvictions.Clear();
        foreach (KeyValuePair<string, GalaxyFieldCaches> entry in _galaxyFieldCaches)
        {
            string systemId = entry.Key;
            GalaxyFieldCaches caches = entry.Value;
            // Unsigned subtraction: a LastFrame ahead of _galaxyFrame wraps to a huge age, and
            // that entry is evicted.
            ulong age = _galaxyFrame - caches.LastFrame;
            if (age < 120) continue;
            DisposeStarMeshLevels(caches.Levels);
            _galaxyFieldEvictions.Add(systemId);
        }
        foreach (string systemId in _galaxyFieldEvictions) _galaxyFieldCaches.Remove(systemId);
    }

    /// <summary>
    /// Drops every cached galaxy field, disposing its star mesh levels, and
    /// forgets the nucleus definitions.
    /// </summary>
    private void ClearGalaxyFieldCaches()
    {
        // Mesh levels are disposed before their entries are dropped.
        foreach (var halos in _galaxyFieldCaches.Values) DisposeStarMeshLevels(halos.Levels);
        _galaxyFieldCaches.Clear();
        _nucleusDefs.Clear();
    }

    /// <summary>
    /// Resets the per-frame habitable-zone label placements.
    /// </summary>
    private void BeginHabitableZoneFrame() => _hzLabelSpotCount = 0;

    /// <summary>
    /// Vertices are laid out in `rings` per spoke, so the vertex array must hold (segments + 1) ×
    /// rings entries. With 4 rings and 96 segments that is 96 × 3 × 6 = 1728 indices. Rings below 1
    /// give a negative array length.
    /// </summary>
    private static int[] BuildBandIndices(int segments, int rings)
    {
        var idx = new int[segments * (rings - 1) * 6];
        int k = 0;
        for (int i = 0; i < segments; i++)
        for (int j = 0; j < rings - 1; j++)
        {
            // Each quad joins ring j and j + 1 on spoke i to the same rings on spoke i + 1, split
            // into two triangles.
            int a = i * rings + j, b = a + 1, c = a + rings, d = c + 1;
            idx[k++] = a; idx[k++] = b; idx[k++] = d;
            idx[k++] = a; idx[k++] = d; idx[k++] = c;
        }
        return idx;
    }

    /// <summary>
    /// segments + 1 points, so the last direction repeats the first and closes the loop.
    /// </summary>
    private static Vector2[] BuildUnitCircle(int segments)
    {
        var pts = new Vector2[segments + 1];
        for (int i = 0; i <= segments; i++)
        {
            float a = (float)i / segments * Mathf.Tau;
            pts[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        }
        return pts;
    }

    /// <summary>
    /// Whether the annulus between <paramref name="innerPx"/> and <paramref name="outerPx"/>
    /// centred at <paramref name="centre"/> meets the view rectangle at all.
    /// </summary>
    private static bool AnnulusTouchesView(Vector2 centre, float innerPx, float outerPx, Vector2 view)
    {
        // Nearest point of the view to the centre; if even that lies beyond the outer radius, the
        // band misses the view.
        float nx = Math.Clamp(centre.X, 0, view.X), ny = Math.Clamp(centre.Y, 0, view.Y);
        if (new Vector2(nx - centre.X, ny - centre.Y).Length() > outerPx) return false;
        // The annulus' own hole, measured to the farthest corner: once every
        // corner is inside the hole, the band contributes nothing.
        float fx = Math.Max(Math.Abs(centre.X), Math.Abs(view.X - centre.X));
        float fy = Math.Max(Math.Abs(centre.Y), Math.Abs(view.Y - centre.Y));
        return new Vector2(fx, fy).Length() >= innerPx;
    }

    /// <summary>
    /// One habitable zone's band in <see cref="HabitableZoneColour"/>, full
    /// between its feathered edges and clear along both radii.
    /// <paramref name="alpha"/> scales the fill.
    /// </summary>
    private void DrawHabitableBand(Vector2 centre, float innerPx, float outerPx, float alpha)
    {
        Color band = new(HabitableZoneColour, HabitableZoneFillAlpha * alpha);
        Color clear = new(HabitableZoneColour, 0f);
        // With a feather fraction of 0.25 and radii 100 and 200 px, the feather is 25 px, so the
        // fill is full from 125 to 175 px. The floor stays at or inside the edge only while the
        // fraction is at most 0.5.
        float feather = (outerPx - innerPx) * HabitableZoneFeatherFraction;
        float floorPx = innerPx + feather;
        float edgePx = outerPx - feather;
        for (int i = 0; i <= HabitableZoneSegs; i++)
        {
            Vector2 d = HabitableZoneDirections[i];
            // Four vertices per direction, inner to outer: clear, full, full, clear. The buffers
            // need (HabitableZoneSegs + 1) × 4 entries.
            int k = i * 4;
            _hzVerts[k] = centre + d * innerPx; _hzVerts[k + 1] = centre + d * floorPx;
            _hzVerts[k + 2] = centre + d * edgePx; _hzVerts[k + 3] = centre + d * outerPx;
            _hzCols[k] = clear; _hzCols[k + 1] = band; _hzCols[k + 2] = band; _hzCols[k + 3] = clear;
        }
        RenderingServer.CanvasItemAddTriangleArray(_orbitCanvasRid, HabitableZoneIndices, _hzVerts, _hzCols);
    }

    /// <summary>
    /// A label centred on the zone's mid-radius, above the star or, with
    /// <paramref name="below"/>, below it.
    /// </summary>
    private static Vector2 HabitableLabelAt(in HabitableZoneLabelSpot spot, Vector2 size, int font, bool below)
    {
        float mid = Mathf.Lerp(spot.InnerPx, spot.OuterPx, 0.5f);
        float baseline = spot.Centre.Y + (below ? mid : -mid);
        // Shifting the baseline down by 0.35 of the font centres the label's rectangle on the
        // radius: with font 10 the rectangle runs from 5 px above to 5 px below it.
        return new Vector2(spot.Centre.X - size.X * 0.5f, baseline + font * 0.35f);
    }

    /// <summary>
    /// A label above the ring's outer edge, for rings too thin to hold one inside.
    /// </summary>
    private static Vector2 HabitableLabelAbove(
        in HabitableZoneLabelSpot spot, Vector2 size, int font, float gap)
    {
        // The rectangle's bottom (baseline plus 0.15 font) lands exactly one gap above the ring's
        // outer edge.
        return new Vector2(spot.Centre.X - size.X * 0.5f, spot.Centre.Y - spot.OuterPx - gap - font * 0.15f);
    }

    /// <summary>The rectangle a label drawn at <paramref name="at"/> covers.</summary>
    private static Rect2 HabitableLabelRect(Vector2 at, Vector2 size, int font) =>
        new(at.X, at.Y - font * 0.85f, size.X, font);

    /// <summary>
    /// The scratch buffer holds the labels shown so far this frame, so labels
    /// later in a dense neighbourhood still see — and avoid — the ones already
    /// shown.
    /// </summary>
    /// <remarks>
    /// Each label tries above the star, then below it, then a spot above the
    /// ring; one that fits nowhere is not presented this frame.
    /// </remarks>
    private void DrawHabitableZoneLabels(Vector2 view)
    {
        if (_hzLabelSpotCount == 0) return;
        int font = MapFont(9);
        float gap = MapPx(5f);
        // The HUD obstacles, measured once for the frame.
        _hzHudObstacles.Clear();
        // With no collector the obstacle list stays empty and the HUD check always passes.
        CollectHudObstacles?.Invoke(_hzHudObstacles);
        int shownCount = 0;
        for (int i = 0; i < _hzLabelSpotCount; i++)
        {
            HabitableZoneLabelSpot spot = _hzLabelSpots[i];
            string text = T(spot.Stable ? HabitableZoneLabel : UnstableHabitableZoneLabel);
            Vector2 size = MapLabelFont.GetStringSize(text, HorizontalAlignment.Left, -1, font);
            Vector2 at = HabitableLabelAt(in spot, size, font, below: false);
            Rect2 rect = HabitableLabelRect(at, size, font);
            // Above the star first, then below it.
            bool fits = HabitableLabelFits(rect, in spot, gap, font, shownCount);
            if (!fits)
            {
                Vector2 flipAt = HabitableLabelAt(in spot, size, font, below: true);
                Rect2 flipRect = HabitableLabelRect(flipAt, size, font);
                if (HabitableLabelFits(flipRect, in spot, gap, font, shownCount))
                {
                    at = flipAt; rect = flipRect; fits = true;
                }
            }
            // A label that fits on neither side and does not lie inside the
            // band tries a free spot above the ring.
            if (!fits && !InsideBand(rect.Grow(gap * 0.5f), in spot, font))
            {
                Vector2 aboveAt = HabitableLabelAbove(in spot, size, font, gap);
                Rect2 aboveRect = HabitableLabelRect(aboveAt, size, font);
                if (HabitableLabelClear(aboveRect, gap, shownCount))
                {
                    at = aboveAt; rect = aboveRect; fits = true;
                }
            }
            // Only placed labels are recorded, so at most one per spot; _hzShownLabels needs as
            // many slots as the spot buffer.
            if (fits) _hzShownLabels[shownCount++] = rect;
            // A name from an earlier frame is looked up even when this frame's label did not fit,
            // so it keeps drawing while its motion fades.
            _zoneNames.TryGetValue(spot.StarId, out MapName? held);
            if (fits)
            {
                if (held == null)
                {
                    held = RentMapName();
                    _zoneNames.Add(spot.StarId, held);
                }
                if (!Presenting) held.Motion.Present(ToVec(at - spot.Centre), spot.Alpha);
            }
            // Labels never presented, or faded to nothing, are skipped.
            if (held == null || held.Motion.Alpha <= 0.001f) continue;
            // The keepout factor hides the label wherever it falls under the HUD.
            float keepout = NavRectKeepoutAlpha(rect) * held.Motion.Alpha;
            DrawHabitableLabel(at, text, font, 0.85f * keepout);
        }
        _hzLabelSpotCount = 0;
    }

    private void DrawHabitableLabel(Vector2 at, string label, int font, float alpha)
    {
        if (alpha <= 0f) return;
        Color ring = new(HabitableZoneColour, alpha);
        // A backdrop-coloured outline before the ink keeps the label readable
        // over the band.
        _painter.DrawStringOutline(MapLabelFont, at, label, HorizontalAlignment.Left, -1,
            font, Mathf.CeilToInt(MapPx(2f)), new Color(AppTheme.DimBackdrop, alpha));
        _painter.DrawString(MapLabelFont, at, label, HorizontalAlignment.Left, -1,
            font, ring);
    }

    /// <summary>Whether a candidate rectangle sits inside the band and holds the keepout gap off every obstacle.</summary>
    private bool HabitableLabelFits(Rect2 rect, in HabitableZoneLabelSpot spot, float gap, int font, int shownCount) =>
        InsideBand(rect.Grow(gap * 0.5f), in spot, font) && HabitableLabelClear(rect, gap, shownCount);

    /// <summary>Whether a rectangle misses every body, the HUD, and the labels already shown.</summary>
    private bool HabitableLabelClear(Rect2 rect, float gap, int shownCount) =>
        NavRectKeepoutAlpha(rect) > 0f
        && !OverlapsBodyLabels(rect.Grow(gap))
        && !OverlapsHabitableHud(rect.Grow(2f * gap))
        && !OverlapsShownHabitableLabel(rect.Grow(gap), shownCount);

    /// <summary>Whether the rectangle meets a zone label already shown this frame.</summary>
    private bool OverlapsShownHabitableLabel(Rect2 rect, int count)
    {
        // Shown rectangles are stored ungrown and callers grow the candidate by the gap, so two
        // labels end at least one gap apart.
        for (int i = 0; i < count; i++) if (_hzShownLabels[i].Intersects(rect)) return true;
        return false;
    }

    /// <summary>Whether the rectangle meets the measured clear-space HUD.</summary>
    private bool OverlapsHabitableHud(Rect2 rect)
    {
        for (int i = 0; i < _hzHudObstacles.Count; i++)
            if (_hzHudObstacles[i].Intersects(rect)) return true;
        return false;
    }

    /// <summary>
    /// Whether the rectangle stays clear of the band's inner radius and within
    /// its outer radius plus <paramref name="outerSlack"/>.
    /// </summary>
    private static bool InsideBand(Rect2 rect, in HabitableZoneLabelSpot spot, float outerSlack)
    {
        // Nearest point of the rectangle to the star: if it falls inside the inner radius, the
        // label covers the band's hole.
        float nx = Math.Clamp(spot.Centre.X, rect.Position.X, rect.End.X);
        float ny = Math.Clamp(spot.Centre.Y, rect.Position.Y, rect.End.Y);
        if (new Vector2(nx - spot.Centre.X, ny - spot.Centre.Y).Length() < spot.InnerPx) return false;
        // A disc is convex, so the rectangle lies within the outer radius exactly when all four
        // corners do.
        for (int i = 0; i < 4; i++)
        {
            Vector2 corner = new(i % 2 == 0 ? rect.Position.X : rect.End.X,
                                 i < 2 ? rect.Position.Y : rect.End.Y);
            // Callers pass the font size as the slack, so a label may overhang the outer radius by
            // up to one font height.
            if ((corner - spot.Centre).Length() > spot.OuterPx + outerSlack) return false;
        }
        return true;
    }

    /// <summary>
    /// Whether the rectangle meets a galaxy label shown by the last draw's
    /// remote preview, or any body's label or disc.
    /// </summary>
    private bool OverlapsBodyLabels(Rect2 rect)
    {
        // Galaxy label rectangles count only when the remote preview was drawn last time;
        // otherwise they are stale.
        if (_remotePreviewVisibleLastDraw)
            foreach (Rect2 label in _galaxyLabelRects) if (label.Intersects(rect)) return true;
        foreach (BodyHitRegion region in _bodyHitRegions)
        {
            if (region.LabelRect.HasArea() && region.LabelRect.Intersects(rect)) return true;
            // The disc is tested as its bounding square, which also rejects spots near its
            // corners.
            float r = region.DiscRadius;
            if (new Rect2(region.DiscCentre - new Vector2(r, r), new Vector2(2f * r, 2f * r)).Intersects(rect))
                return true;
        }
        return false;
    }

    /// <summary>Smoothstep of <paramref name="value"/> between <paramref name="from"/> and <paramref name="to"/>.</summary>
    private static float Smooth(float from, float to, float value)
    {
        // From and to must differ. For example, Smooth(0, 10, 5) gives t = 0.5 and 0.25 × 2 = 0.5.
        float t = Mathf.Clamp((value - from) / (to - from), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>Hierarchy depth: the number of parents above the body.</summary>
    private static int SoiDepth(CelestialBody b)
    {
        int depth = 0;
        // A root body has depth 0; a moon of a planet orbiting a star has depth 2.
        for (CelestialBody? parent = b.Parent; parent != null; parent = parent.Parent) depth++;
        return depth;
    }

    /// <summary>
    /// Whether a halo disc, padded by 40 px, lies wholly off the view rectangle.
    /// </summary>
    private static bool IsHaloDiscOffScreen(Vector2 centreScreen, float rPx, Vector2 view)
    {
        float pad = rPx + 40f;
        return centreScreen.X + pad < 0f || centreScreen.Y + pad < 0f
            || centreScreen.X - pad > view.X || centreScreen.Y - pad > view.Y;
    }

    /// <summary>The halo's inner depth, memoised per body and terrain version.</summary>
    private double HaloInnerFor(CelestialBody b)
    {
        // ReferenceEquals rebuilds the entry when a different body object arrives under the same
        // Id; the version check rebuilds it after a terrain change.
        if (_haloInner.TryGetValue(b.Id, out (CelestialBody Body, int Version, double Inner) cached)
            && ReferenceEquals(cached.Body, b) && cached.Version == b.TerrainVersion)
        {
            return cached.Inner;
        }
        double inner = b.HaloInnerDepth;
        _haloInner[b.Id] = (b, b.TerrainVersion, inner);
        return inner;
    }

    private void DrawStarDisc(
        SurfaceCanvas canvas,
        CelestialBody body,
        Vec2D centre,
        MapViewCamera camera,
        Vector2 view,
        float trueRadiusPx,
        Color colour,
        StarPointStyle? starPoint = null)
    {
        if (!_starPainters.TryGetValue(body.Id, out StarPainter painter))
        {
            painter = new StarPainter();
            _starPainters[body.Id] = painter;
        }
        if (canvas.Material != painter.Material) canvas.Material = painter.Material;
        // Far zoom draws the star as a luminous point; the shader disc fades
        // out as the point takes over, both driven by the star's true
        // on-screen radius.
        float shining = StarPointShare(trueRadiusPx);
        if (shining > 0f)
        {
            // Without a given style, the point is looked up from the body's colour.
            StarPointStyle style = starPoint ?? LoadedStarPoint(
                body,
                body.Gas is { } dwarfAtmosphere
                    ? StarPointColor(body, dwarfAtmosphere.OneBarTemperatureK)
                    : colour,
                GalacticMapScale.LightYearsPerPixel(_metresPerPixel));
            // The star's dimming cycle darkens the point.
            float dim = (float)StarDimmingCycle.DisplayDimming(
                body.Appearance.Star?.Dimming, VisualClock.StarSeconds);
            DrawLuminousPoint(
                MapCanvasRid,
                ToGodot(centre),
                style.Radius,
                new Color(style.Colour, colour.A * shining * style.Colour.A * (1f - dim)));
        }
        // The disc takes the remainder, 1 − shining, so at shining 1 only the point is drawn.
        float discFade = colour.A * (1f - shining);
        if (discFade <= 0.001f || PerfProbe.DisablePlanetFill) return;
        BodyPicture? picture = body.Appearance.Picture;
        // Only stars with an authored photo fetch a texture; the rest paint from their look alone.
        Texture2D? photo = StarPainter.HasAuthoredPhoto(body)
            ? BodyPictureTextureFor(body, trueRadiusPx, authoredOnly: true)
            : null;
        // Without a picture the cutout defaults to 1 and the rotation to 0.
        painter.Configure(StarPainter.LookFor(body), photo, picture?.Cutout ?? 1d,
            picture?.RotationRad ?? 0d);
        painter.Animate();
        // Alpha only: hue and value must stay at their original strength.
        painter.Paint(
            canvas.CanvasRid,
            body.Radius,
            centre,
            scale: 1.0 / camera.MetresPerPixel,
            angle: camera.Angle,
            drawUnitsPerPixel: 1.0,
            viewMin: Vec2D.Zero,
            viewMax: new Vec2D(view.X, view.Y),
            alpha: discFade);
    }

    private AtmosphereGradientLook? GradientLookFor(CelestialBody body)
    {
        if (body.Appearance.AtmosphereGradient is null) return null;
        // Cached per body, and rebuilt when the body's appearance is replaced.
        if (_gradientLooks.TryGetValue(body.Id, out (BodyAppearance Appearance, AtmosphereGradientLook Look) hit)
            && ReferenceEquals(hit.Appearance, body.Appearance)) return hit.Look;
        AtmosphereGradientLook look = AtmosphereGradientLook.For(body);
        _gradientLooks[body.Id] = (body.Appearance, look);
        return look;
    }

    /// <summary>
    /// Places and configures the atmosphere halo beneath a body's canvas. Bodies
    /// without a halo or gradient, faded out, too small on screen, or stellar
    /// get none.
    /// </summary>
    private void UpdateAtmosphereHalo(CelestialBody b, Vec2D bodyOrigin, MapViewCamera camera,
        float fade, Vector2 view)
    {
        double haloPx = b.Radius / camera.MetresPerPixel;
        AtmosphereGradientLook? gradient = GradientLookFor(b);
        if ((!b.Appearance.HasHalo && gradient == null) || fade <= 0f || haloPx < VesselOrbitFadeEndPx
            || StarLook.IsStellarKind(b.Kind)) return;
        // A gradient's reach takes precedence over the appearance's halo reach.
        double reach = gradient?.Reach ?? b.Appearance.HaloReach;
        // A body with an atmosphere top fades its halo by the limb material's
        // view fade.
        if (b.AtmosphereTopAltitude > 0.0)
        {
            fade *= PlanetLimbMaterial.ViewFade(b,
                view.Length() * 0.5 * camera.MetresPerPixel,
                PlanetVisual.SkyFillFor(b, camera.Focus - bodyOrigin, view.Y, 1.0 / camera.MetresPerPixel));
        }
        // The halo is parented to the body's canvas, so a body without one gets none.
        if (reach <= 0.0 || fade <= 0f || !_bodyCanvases.TryGetValue(b.Id, out SurfaceCanvas canvas)) return;
        BodyGlowEllipse ring = BodyGlowEllipse.For(b);
        double aspect = ring.Aspect;
        double rotation = b.Appearance.Picture?.RotationRad ?? 0.0;
        double bodyRadius = HaloInnerFor(b);
        // Large halos go through a map projection; smaller ones are culled as
        // a plain disc.
        MapHaloProjection? projection = null;
        Vec2D haloOriginScreen = camera.WorldToScreen(bodyOrigin, ToVec(view));
        // Halos above 512 px on screen are projected; the rest take the cheaper disc test below.
        if (haloPx > 512.0)
        {
            projection = MapHaloProjection.Create(
                bodyOrigin, ring.EquatorialRadius, aspect, rotation, reach, camera, ToVec(view), bodyRadius);
            // Without a projection the halo is skipped this frame.
            if (projection == null) return;
        }
        else if (IsHaloDiscOffScreen(ToGodot(haloOriginScreen),
                     (float)(Math.Max(b.Radius, ring.EquatorialRadius) / camera.MetresPerPixel * (1.0 + reach)), view))
        {
            return;
        }
        if (!_atmoHalos.TryGetValue(b.Id, out AtmosphereHaloVisual? visual))
        {
            visual = new AtmosphereHaloVisual { ShowBehindParent = true };
            canvas.AddChild(visual);
            // Index 0 places the halo before the canvas' other children, so it draws beneath the
            // body.
            canvas.MoveChild(visual, 0);
            _atmoHalos[b.Id] = visual;
        }
        // A gradient body tints its halo through the gradient strip over a
        // white base; others use the body's atmosphere colour.
        visual.Configure(gradient != null
            ? Colors.White
            : ColorFromAARRGGBB(b.Appearance.AtmosphereColor), (float)(reach / 3.0), (float)aspect,
            (float)bodyRadius);
        visual.SetGradient(gradient?.Strip, (float)(gradient?.Opacity ?? 1.0));
        visual.SetTail(PlanetVisualController.QuantizedTail(
            HaloProfile.Tail(haloPx, Math.Max(view.X, view.Y))));
        visual.SetMapProjection(projection);
        // A projected halo draws in the canvas' own frame; an unprojected one
        // is placed, turned and scaled here.
        Vector2 haloCentre = projection == null ? ToGodot(haloOriginScreen) : Vector2.Zero;
        float haloRotation = projection == null ? (float)(camera.Angle + rotation) : 0f;
        Vector2 haloScale = projection == null
            ? Vector2.One * (float)(ring.EquatorialRadius / camera.MetresPerPixel * 3.0)
            : Vector2.One;
        Color fadeModulate = new Color(1f, 1f, 1f, fade);
        // Godot's setters re-dirty the canvas transform even on an equal
        // assignment — skipping the no-ops saves the recomputation on every
        // still frame.
        if (visual.Position != haloCentre) visual.Position = haloCentre;
        if (visual.Rotation != haloRotation) visual.Rotation = haloRotation;
        if (visual.Scale != haloScale) visual.Scale = haloScale;
        if (visual.Modulate != fadeModulate) visual.Modulate = fadeModulate;
        visual.Visible = true;
    }

    /// <summary>
    /// A soft rim just inside a sphere of influence's boundary, clear at 0.85 of
    /// the radius and at full strength on the boundary.
    /// </summary>
    private void DrawSoiHalo(Vector2 centre, float rPx, int depth, Vector2 view, float alpha = 1f)
    {
        float nx = Math.Clamp(centre.X, 0f, view.X), ny = Math.Clamp(centre.Y, 0f, view.Y);
        float dx = centre.X - nx, dy = centre.Y - ny;
        // Squared distances are compared, avoiding a square root per call.
        if (dx * dx + dy * dy > rPx * rPx) return; // SOI disc misses the view
        // Depth 2 and deeper scales the rim by LagrangeFocal; shallower bodies keep the colour's
        // own alpha.
        float focal = depth >= 2 ? LagrangeFocal : 1f;
        // The peak is capped at 1 before the caller's alpha scales it.
        float peak = Math.Min(1f, SoiHaloColor.A * focal) * alpha;
        float innerPx = rPx * 0.85f;
        Color t = SoiHaloColor; t.A = 0f;
        Color p = SoiHaloColor; p.A = peak;
        var v = _soiHaloVerts;
        var c = _soiHaloCols;
        // 97 points for 96 steps: the last repeats the first angle and closes the rim, so both
        // buffers need 194 entries.
        for (int i = 0; i <= 96; i++)
        {
            float a = i / (float)OffScreenCullPadPx * (float)(Math.PI * 2.0);
            var d = new Vector2((float)Math.Cos(a), (float)Math.Sin(a));
            v[i * 2] = centre + d * innerPx; c[i * 2] = t;
            v[i * 2 + 1] = centre + d * rPx; c[i * 2 + 1] = p;
        }
        RenderingServer.CanvasItemAddTriangleArray(_orbitCanvasRid, SoiHaloIndices, v, c);
    }

    /// <summary>
    /// Draws a body's SOI halo, unless gravity is uniform, a presentation is
    /// running, or the sphere of influence barely reaches past the body.
    /// </summary>
    private void DrawBodySoiHalo(CelestialBody body, Vector2 centre, float bodyRadiusPx,
        double pxPerM, Vector2 view, float alpha = 1f)
    {
        if (World.GravityModel == GravityModel.NBody || Presenting) return;
        float rPx = (float)(body.SoiRadius * pxPerM);
        // A NaN radius fails the first comparison, so the IsFinite check is what stops NaN and
        // infinite radii.
        if (rPx <= bodyRadiusPx + 4f || !double.IsFinite(rPx)) return;
        DrawSoiHalo(centre, rPx, SoiDepth(body), view, alpha);
    }

    /// <summary>
    /// The atmosphere's top as a thin circle around the body, drawn only over
    /// the arc that crosses the view and faded in as the atmosphere grows on
    /// screen.
    /// </summary>
    private void DrawAtmosphereBoundary(CelestialBody body, Vec2D bodyOrigin, MapViewCamera camera,
        double pxPerM, Vector2 view, float fade)
    {
        double top = body.AtmosphereTopAltitude;
        if (top <= 0.0 || fade <= 0f || StarLook.IsStellarKind(body.Kind) || Presenting) return;
        float dimmer = fade * (float)Ramp(top * pxPerM, 6.0, 20.0);
        if (dimmer <= 0.001f) return;
        double radiusPx = (body.Radius + top) * pxPerM;
        if (!double.IsFinite(radiusPx)) return;
        Vec2D centre = camera.WorldToScreen(bodyOrigin, ToVec(view));
        double inX = centre.X - Math.Clamp(centre.X, 0.0, view.X);
        double inY = centre.Y - Math.Clamp(centre.Y, 0.0, view.Y);
        double reachX = Math.Max(Math.Abs(centre.X), Math.Abs(view.X - centre.X));
        double reachY = Math.Max(Math.Abs(centre.Y), Math.Abs(view.Y - centre.Y));
        double inDist = Math.Sqrt(inX * inX + inY * inY);
        // Below the nearest-point distance the circle never reaches the view; beyond the farthest
        // corner the whole view lies inside it. Either way no rim is visible.
        if (radiusPx < inDist || radiusPx > Math.Sqrt(reachX * reachX + reachY * reachY)) return;
        double first = 0d;
        double sweep = Math.PI * 2d;
        // A centre inside the view leaves inDist at 0 and draws the full circle; otherwise only
        // the arc facing the view is drawn.
        if (inDist > 0.0)
        {
            double toView = Math.Atan2(view.Y * 0.5 - centre.Y, view.X * 0.5 - centre.X);
            double start = double.PositiveInfinity, end = double.NegativeInfinity;
            for (int i = 0; i < 4; i++)
            {
                double cx = (i & 1) == 0 ? 0.0 : view.X, cy = (i & 2) == 0 ? 0.0 : view.Y;
                // Corner angles are taken relative to the direction toward the view's centre, so a
                // span straddling ±π is not split. Seen from outside, the rectangle subtends less
                // than π, so the span stays contiguous.
                double angle = Angles.WrapPi(Math.Atan2(cy - centre.Y, cx - centre.X) - toView);
                start = Math.Min(start, angle); end = Math.Max(end, angle);
            }
            // 12 px of rim past each end of the visible span.
            double margin = 12.0 / radiusPx;
            first = toView + start - margin;
            sweep = Math.Min(Math.PI * 2d, end - start + 2.0 * margin);
        }
        // Arc length at ~6 px keeps any radius as a smooth circle.
        int segments = (int)Math.Clamp(Math.Ceiling(sweep * radiusPx / 6.0), AtmosphereBoundaryMinSegments, 1024d);
        var points = _atmosphereBoundaryPts;
        for (int i = 0; i <= segments; i++)
        {
            double angle = first + sweep * i / segments;
            points[i] = new Vector2(
                (float)(centre.X + radiusPx * Math.Cos(angle)),
                (float)(centre.Y + radiusPx * Math.Sin(angle)));
        }
        _atmosphereBoundaryColour[0] = new Color(AppTheme.DimOnArtwork,
            0.4f * dimmer);
        RenderingServer.CanvasItemAddPolyline(
            _orbitCanvasRid, points.AsSpan(0, segments + 1),
            _atmosphereBoundaryColour, MapPx(0.4f), antialiased: true);
    }

    /// <summary>96 two-vertex steps = 96 quads = 192 triangles = 576 indices.</summary>
    private static int[] BuildSoiHaloIndices()
    {
        var idx = new int[96 * 6];
        int k = 0;
        for (int i = 0; i < 96; i++)
        {
            int a = i * 2, b = i * 2 + 1, c = (i + 1) * 2, d = (i + 1) * 2 + 1;
            idx[k++] = a; idx[k++] = b; idx[k++] = d;
            idx[k++] = a; idx[k++] = d; idx[k++] = c;
        }
        return idx;
    }

    /// <summary>
    /// Clamps to 64–512 and picks the nearer power of two, with ties going down: 96 gives 64, 100
    /// gives 128, 600 gives 512.
    /// </summary>
    private static int NearestPowerOfTwo(int n)
    {
        const int min = 64, max = 512;
        if (n <= min) return min;
        int low = min;
        while (low * 2 <= n && low < max) low *= 2;
        if (low >= max) return max;
        int high = low * 2;
        return n - low <= high - n ? low : high;
    }

    // ---- Body-label keepouts -------------------------------------------------

    /// <summary>
    /// Re-measures the HUD rectangles body labels keep out of, every few calls,
    /// plus the open tap card.
    /// </summary>
    private void RefreshHudLabelKeepouts()
    {
        // The width is taken on every call, even when the countdown skips the measurement.
        _labelViewWidth = _host.Size.X;
        if (CollectHudObstacles == null) { _hudLabelKeepouts.Clear(); return; }
        // Post-decrement: calls with a countdown of 10 down to 1 only count down, and the call
        // that finds 0 re-measures and resets it to 10, so the HUD is measured once every 11
        // calls.
        if (_hudLabelKeepoutCountdown-- > 0) return;
        _hudLabelKeepoutCountdown = 10;
        _hudLabelKeepouts.Clear();
        CollectHudObstacles(_hudLabelKeepouts);
        // The open card's measured rectangle extends the keepouts.
        if (_tapCard != null && GodotObject.IsInstanceValid(_tapCard) && _tapCard.IsOpen)
            _hudLabelKeepouts.Add(_tapCard.CardRect);
    }

    /// <summary>Makes the next draw measure the keepouts again.</summary>
    private void RefreshLabelKeepoutsSoon()
    {
        // A countdown of 0 makes the next refresh measure at once.
        _hudLabelKeepoutCountdown = 0;
        RequestRedraw();
    }

    /// <summary>
    /// 1 where the candidate stays within the view width and farther than the
    /// padding from every keepout, else 0. Presentations always get 1: their
    /// labels are placed by the presenter.
    /// </summary>
    private float HudLabelKeepoutAlpha(Rect2 candidate)
    {
        if (Presenting) return 1f;
        // A label running off the left or right edge is hidden outright.
        if (candidate.Position.X < 0f || candidate.End.X > _labelViewWidth) return 0f;
        if (_hudLabelKeepouts.Count == 0) return 1f;
        float padding = MapPx(5f);
        foreach (Rect2 r in _hudLabelKeepouts)
        {
            // Per-axis gap between the rectangles, at most 0 where they overlap on that axis. The
            // candidate is rejected when both gaps are within the padding.
            float dx = Math.Max(Math.Max(r.Position.X - candidate.End.X, 0f),
                                candidate.Position.X - r.End.X);
            float dy = Math.Max(Math.Max(r.Position.Y - candidate.End.Y, 0f),
                                candidate.Position.Y - r.End.Y);
            if (Math.Max(dx, dy) <= padding) return 0f;
        }
        return 1f;
    }

    // ---- Mouse pan -----------------------------------------------------------

    private void PollMousePan()
    {
        if (UiModal.IsBlockingInput)
        {
            // Ending any drag under a modal stops a pan from resuming once the modal closes.
            if (_panning || _mouseDrag.Active)
            {
                _mouseDrag.End();
                _panning = false;
            }
            return;
        }
        Vector2 mouse = _host.GetGlobalMousePosition();
        Vector2? delta = _mouseDrag.Poll(mouse);
        if (delta is { } step)
        {
            MarkMousePanMoved(mouse);
            PanByScreenDelta(step);
            return;
        }
        // A drag that ended without a release event here still clears the pan state.
        if (_panning && !_mouseDrag.Active) _panning = false;
    }

    private void HandleMousePanButton(InputEventMouseButton mb)
    {
        if (mb.ButtonIndex == MouseButton.Left)
        {
            // Pointer Id −1 marks a mouse-driven maneuver node drag.
            if (mb.Pressed && TryBeginManeuverNodeDrag(mb.Position, -1))
            {
                _host.GetViewport().SetInputAsHandled();
                return;
            }
            if (!mb.Pressed && _maneuverNodeDrag is { PointerId: -1 })
            {
                EndManeuverNodeDrag(mb.Position, true);
                _host.GetViewport().SetInputAsHandled();
                return;
            }
        }
        if (mb.Pressed)
        {
            // A press over the HUD is left unhandled so the HUD receives it.
            if (IsPointOverHud?.Invoke(mb.Position) == true) return;
            _wheelZoom.Reset();
            _panning = true;
            _panMoved = false;
            _panStartMouse = mb.Position;
            _mouseDrag.Begin(_host.GetGlobalMousePosition());
            _host.GetViewport().SetInputAsHandled();
            return;
        }
        // Releases that did not start a pan here are left unhandled.
        if (!_panning) return;
        _panning = false;
        _mouseDrag.End();
        // Only a release without movement counts as a click: left selects, right drops a marker,
        // and other buttons only pan.
        if (!_panMoved && mb.ButtonIndex == MouseButton.Left)
            HandleMapClickWithSelection(mb.Position, mb.CtrlPressed);
        else if (!_panMoved && mb.ButtonIndex == MouseButton.Right)
            DropMarkerAt(mb.Position);
        _host.GetViewport().SetInputAsHandled();
    }
}
