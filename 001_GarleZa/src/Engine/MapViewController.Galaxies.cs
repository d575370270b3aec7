namespace GarleZa.Engine;

using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;

internal sealed partial class MapViewController
{
    /// <summary>A pinned label box beside its marker's on-screen spot: side 0 keeps the
    /// usual box, 1 mirrors it across the marker, 2 puts it above, 3 below (with the same
    /// gap); the box's size is held through the side shifts.</summary>
    private static Rect2 PinnedSideBox(Vector2 marker, Rect2 usual, int side)
    {
        // Gap is the marker's horizontal distance to the nearer vertical edge of the usual box,
        // floored at zero. It is reused as the vertical gap for the above and below spots.
        float gap = Mathf.Max(0f, Mathf.Min(Mathf.Abs(usual.Position.X - marker.X),
                                            Mathf.Abs(usual.End.X - marker.X)));
        Vector2 size = usual.Size;
        // Side 1 reflects the box across the marker's X. With the marker at 100 and the usual box
        // spanning 110 to 160, the mirror spans 40 to 90 and the gap is 10.
        return side switch
        {
            1 => new Rect2(2f * marker.X - usual.End.X, usual.Position.Y, size),
            2 => new Rect2(marker.X - size.X * 0.5f, marker.Y - gap - size.Y, size),
            3 => new Rect2(marker.X - size.X * 0.5f, marker.Y + gap, size),
            _ => usual,
        };
    }

    /// <summary>Where this marker's label is pinned: a free spot beside, above or below the
    /// marker, else the first spot clear of the HUD, else the usual spot slid and stacked
    /// clear.</summary>
    private Rect2 PinnedLabelBox(Vector2 marker, Rect2 usual, Vector2 view, out int spot)
    {
        // Spot reports which candidate was returned, matching the side argument of PinnedSideBox.
        // It is 0 for the usual box and -1 for the slid-and-stacked fallback.
        var right = PinnedSideBox(marker, usual, 1);
        var above = PinnedSideBox(marker, usual, 2);
        var below = PinnedSideBox(marker, usual, 3);
        spot = 1;
        if (LabelSpotFree(right, view)) return right;
        spot = 2;
        if (LabelSpotFree(above, view)) return above;
        spot = 3;
        if (LabelSpotFree(below, view)) return below;
        // Second round only asks for clearance from the HUD, so overlap with other labels is
        // accepted. The usual box is tried only here, never in the first round.
        spot = 0;
        if (LabelSpotClearOfHud(usual, view)) return usual;
        spot = 1;
        if (LabelSpotClearOfHud(right, view)) return right;
        spot = 2;
        if (LabelSpotClearOfHud(above, view)) return above;
        spot = 3;
        if (LabelSpotClearOfHud(below, view)) return below;
        // No free spot beside the marker.
        spot = -1;
        // Stacking may hand back the slid box unchanged if none of its steps is free, so this
        // result can still overlap other labels.
        return StackClearOfLabels(SlideClearOfHud(usual, view), view);
    }

    /// <summary>Steps the box up or down by its own height plus a small gap, nearest steps
    /// first, until it sits on a free spot; else keeps it where it was.</summary>
    private Rect2 StackClearOfLabels(Rect2 rect, Vector2 view)
    {
        if (LabelSpotFree(rect, view)) return rect;
        // Each step is one box height plus twice the small gap. A 14 px box with a 2 px gap steps
        // 18 px.
        float step = rect.Size.Y + MapPx(2f) * 2f;
        // Steps alternate above then below, so the nearest step wins and above wins a tie. That
        // gives at most eight tries, reaching four steps away.
        for (int i = 1; i <= 4; i++)
        {
            var above = new Rect2(rect.Position - new Vector2(0f, step * i), rect.Size);
            if (LabelSpotFree(above, view)) return above;
            var below = new Rect2(rect.Position + new Vector2(0f, step * i), rect.Size);
            if (LabelSpotFree(below, view)) return below;
        }
        // Nothing free within reach, so the box stays where it was even though it overlaps.
        return rect;
    }

    /// <summary>Slides a label box just far enough that it no longer overlaps the HUD.</summary>
    private Rect2 SlideClearOfHud(Rect2 rect, Vector2 view)
    {
        // Max keeps the clamp range valid when the box is larger than the view. Such a box is
        // pinned to the top-left edge inset.
        float edge = MapPx(2f);
        // Into the viewport first, then past any HUD panel it still overlaps.
        rect.Position = new Vector2(
            Mathf.Clamp(rect.Position.X, edge, Mathf.Max(edge, view.X - rect.Size.X - edge)),
            Mathf.Clamp(rect.Position.Y, edge, Mathf.Max(edge, view.Y - rect.Size.Y - edge)));
        // Each pass pushes the box off every HUD rect it overlaps, along the shortest push
        // that keeps it inside the viewport. One pass per obstacle plus one; a pass that
        // moved nothing ends the chase early.
        for (int pass = 0; pass <= _hudObstacles.Count; pass++)
        {
            bool moved = false;
            foreach (Rect2 obstacle in _hudObstacles)
            {
                // The keep-out is the obstacle grown by the edge inset, so a pushed box also keeps
                // that margin from the panel.
                Rect2 keepOut = obstacle.Grow(edge);
                if (!keepOut.Intersects(rect)) continue;
                Vector2 best = Vector2.Zero;
                float bestLength = float.MaxValue;
                // Try every edge of the keep-out.
                ConsiderPush(rect, new Vector2(keepOut.Position.X - rect.End.X, 0f), view, edge, ref best, ref bestLength);
                ConsiderPush(rect, new Vector2(keepOut.End.X - rect.Position.X, 0f), view, edge, ref best, ref bestLength);
                ConsiderPush(rect, new Vector2(0f, keepOut.Position.Y - rect.End.Y), view, edge, ref best, ref bestLength);
                ConsiderPush(rect, new Vector2(0f, keepOut.End.Y - rect.Position.Y), view, edge, ref best, ref bestLength);
                // Every push would leave the viewport, so this obstacle is left overlapped and the
                // next one is tried.
                if (bestLength == float.MaxValue) continue;
                // The box moves within the pass, so later obstacles in the same pass test the
                // already-moved box.
                rect.Position += best;
                moved = true;
            }
            if (!moved) return rect;
        }
        // After the last pass the box can still overlap a panel, because each push may have landed
        // on another one.
        return rect;
    }

    /// <summary>
    /// Keeps a push only if the pushed box stays inside the viewport inset by edge, and only if it
    /// is shorter than the best so far.
    /// </summary>
    private static void ConsiderPush(Rect2 rect, Vector2 push, Vector2 view, float edge, ref Vector2 best, ref float bestLength)
    {
        Vector2 pushed = rect.Position + push;
        if (pushed.X < edge || pushed.Y < edge ||
            pushed.X + rect.Size.X > view.X - edge ||
            pushed.Y + rect.Size.Y > view.Y - edge)
        {
            return;
        }
        // Squared length is enough to rank pushes and avoids a square root.
        float length = push.LengthSquared();
        if (length >= bestLength) return;
        best = push;
        bestLength = length;
    }

    /// <summary>Starts a galaxy-tier frame: clears the per-frame star, label, halo, nucleus
    /// and hit state, and refreshes the HUD obstacle list every few frames.</summary>
    private void BeginGalaxyFrame()
    {
        _galaxyFrame++;
        _drawnIndividualStarIds.Clear();
        if (CollectHudObstacles != null)
        {
            // The HUD list is rebuilt every few frames, not at renderer rate.
            if (_hudObstacleRefresh-- <= 0)
            {
                // The counter is tested before it decrements, so a refresh comes every
                // HudObstacleRefreshFrames + 1 frames. With a value of 3, that is every fourth
                // frame.
                _hudObstacleRefresh = HudObstacleRefreshFrames;
                _hudObstacles.Clear();
                CollectHudObstacles(_hudObstacles);
                // The tap card's avoid list is rebuilt only on these refresh frames. Between them
                // it keeps the previous list.
                if (_tapCard != null && GodotObject.IsInstanceValid(_tapCard))
                {
                    // Keep the tap card clear of the HUD and of its own keep-out.
                    _tapCardPlacementObstacles.Clear();
                    _tapCardPlacementObstacles.AddRange(_hudObstacles);
                    if (CurrentTapCardKeepOut() is { } keepOut)
                        _tapCardPlacementObstacles.Add(keepOut);
                    _tapCard.AvoidWhenPlacedBeside(_tapCardPlacementObstacles);
                }
            }
        }
        _proceduralLabelIndices.Clear();
        _proceduralLabelCandidates.Clear();
        _proceduralLabelsDrawn = 0;
        RetireStarNames();
        _stellarSoiHalosDrawn = 0;
        _stellarSoiSystemsDrawn.Clear();
        _galaxyLabelRects.Clear();
        // Before any label is placed: labels place against the deep-space aid bands too.
        _galaxyLabelRects.AddRange(_deepSpaceAidRects);
        _pinnedLabels.Clear();
        _galaxyWashesThisFrame = 0;
        _starLabelCandidates.Clear();
        _nucleusHitRegions.Clear();
        _pendingNuclei.Clear();
    }

    /// <summary>Draws every catalogued galaxy, then the nebula glows and star clusters, then
    /// the galaxy nuclei that waited for the fields beneath them.</summary>
    private void DrawGalaxyLayer(Vec2D min, Vec2D max, double lightYearsPerPixel, Func<Vec2D, Vector2> toScreen, Vector2 view, float milkyWaySpriteAlpha)
    {
        // The first catalogued galaxy is the Milky Way; its sprite alpha is handed in.
        IReadOnlyList<GalaxyDef> galaxies = GalaxyCatalog.All;
        // Index 0 is treated as the Milky Way, which takes its alpha from the caller and skips the
        // procedural field and halos.
        for (int gi = 0; gi < galaxies.Count; gi++)
            DrawOneGalaxy(galaxies[gi], gi == 0, min, max, lightYearsPerPixel, toScreen, view, milkyWaySpriteAlpha);
        DrawNebulaGlowLayer(min, max, lightYearsPerPixel, toScreen, view);
        DrawStarClusters(min, max, lightYearsPerPixel, toScreen, view);
        // Nuclei draw after the fields beneath them; withheld while a preview is presenting.
        if (!Presenting)
        {
            foreach ((GalaxyDef galaxy, Vector2 centre) in _pendingNuclei)
                DrawGalaxyNucleus(galaxy, centre, lightYearsPerPixel, view);
        }
        // The queue is cleared even while presenting, so withheld nuclei never carry into the next
        // frame.
        _pendingNuclei.Clear();
        // Eviction runs after drawing, so every cache used this frame already carries this frame's
        // stamp.
        EvictGalaxyFieldCaches();
        EvictGalaxyWashes();
    }

    private void DrawOneGalaxy(GalaxyDef galaxy, bool isMilkyWay, Vec2D min, Vec2D max, double lightYearsPerPixel, Func<Vec2D, Vector2> toScreen, Vector2 view, float milkyWaySpriteAlpha)
    {
        // Cull galaxies whose bounding square lies outside the view.
        double radius = galaxy.RadiusLightYears;
        Vec2D c = galaxy.PositionLightYears;
        // Culling runs in light years against the galaxy's bounding square, before any projection
        // to the screen.
        if (c.X + radius < min.X || c.X - radius > max.X || c.Y + radius < min.Y || c.Y - radius > max.Y)
            return;

        bool focused = galaxy.Id == _galaxyZoomAnchor?.Id;
        double radiusPx = radius / lightYearsPerPixel;
        // Too small AND not focused: nothing to draw at this zoom.
        if (!isMilkyWay && !focused && radiusPx < MapPx(0.12f)) return;

        // The sprite's own alpha times a view-size term: the sprite stays while the galaxy
        // does not fill the view or its texels are still coarser than the screen's pixels.
        float spriteAlpha = isMilkyWay ? milkyWaySpriteAlpha : GalacticMapScale.GalaxySpriteAlpha(radius, lightYearsPerPixel);
        // Texel size over light years per pixel is pixels per texel. Below 1.5 the band term is 1
        // and the sprite is fully kept. From 3 up, only the viewport term remains.
        float viewAlpha = Mathf.Max(GalacticMapScale.GalaxySpriteViewportAlpha(radiusPx, view.Length()), 1f - GalacticMapScale.SmoothBand(GalaxySpriteCache.NominalTexelLightYears(galaxy) / lightYearsPerPixel, 1.5, 3d));
        float susceptibleAlpha = spriteAlpha * viewAlpha;
        // The galaxy's wash takes over as the sprite gives way.
        float washWeight = susceptibleAlpha < 0.999f
            ? Mathf.Max(GalaxyWashWeight(galaxy, lightYearsPerPixel), 1f - viewAlpha)
            : 0f;
        // Field authority is zero whenever the sprite is fully opaque or the wash has no weight,
        // so the wash is not drawn then.
        float fieldAuthority = (1f - susceptibleAlpha) * washWeight
            * GalacticMapScale.InterstellarAlpha(lightYearsPerPixel);
        Color washTint = Colors.White;
        float starOwnership = washWeight > 0.001f && fieldAuthority > 0.001f
            ? DrawGalaxyWash(galaxy, min, max, lightYearsPerPixel, toScreen, fieldAuthority, out washTint)
            : 0f;
        float keep = 1f - washWeight;
        float visibleWash = washWeight * (1f - starOwnership);
        // Worked example: washWeight 0.6, starOwnership 0.5 and tint (1, 0.5, 0.5, 0.8) give keep
        // 0.4 and visibleWash 0.3. That yields keepR 0.64 and keepG and keepB 0.52 each.
        float keepR = keep + visibleWash * washTint.R * washTint.A;
        float keepG = keep + visibleWash * washTint.G * washTint.A;
        float keepB = keep + visibleWash * washTint.B * washTint.A;
        // The authored wash keeps its colour; the GLYPH independently takes the untinted
        // blend, otherwise an RGBA wash times its own alpha darkens toward black precisely
        // while the glyph is becoming the gas.
        float glyphGas = Mathf.Max(keepR, Mathf.Max(keepG, keepB));
        // Continuing the example, glyphGas is the largest channel, 0.64. That scales the glyph's
        // gas presence by 0.8 and the interstellar fade.
        float glyphFieldAuthority = 0.8f * glyphGas
            * GalacticMapScale.InterstellarAlpha(lightYearsPerPixel);
        float alpha = Mathf.Max(susceptibleAlpha, glyphFieldAuthority);
        // Where the gas outweighs the sprite, the glyph takes the gas's colour.
        Color tint = Colors.White;
        // Dividing by glyphGas normalises the colour so its brightest channel is 1, here (1,
        // 0.8125, 0.8125). The lerp weight stays within 0 to 1 because glyphFieldAuthority exceeds
        // susceptibleAlpha here. The 1e-6 guard prevents division by zero.
        if (glyphFieldAuthority > susceptibleAlpha && glyphGas > 1e-6f)
            tint = tint.Lerp(new Color(keepR / glyphGas, keepG / glyphGas, keepB / glyphGas, 1f),
                (glyphFieldAuthority - susceptibleAlpha) / glyphFieldAuthority);
        Vector2 centre = toScreen(c);
        // The last argument is the sprite-only alpha. Tap regions and the name follow it, not the
        // gas-boosted draw alpha.
        if (alpha > 0.001f) DrawGalaxySprite(galaxy, centre, lightYearsPerPixel, alpha, view, focused, toScreen, susceptibleAlpha, tint);
        bool systemHalos = !Presenting && StellarSoiHalosVisible(lightYearsPerPixel, view);
        // The per-star halos, drawn while the big galaxy fades in its place.
        if (!isMilkyWay)
        {
            // Halos are withheld while a preview is presenting.
            if (systemHalos)
                DrawProceduralStellarSoiHalos(GalaxyFieldCache(galaxy).Field, min, max, lightYearsPerPixel,
                    CurrentStarSystem(), RootRelativeToActivePrimary(World.EvalTime),
                    CurrentCamera(), view);
            // The star field fades in as the sprite fades out.
            float fieldAlpha = 1f - susceptibleAlpha;
            if (fieldAlpha > 0.001f)
                DrawGalaxyStarField(galaxy, min, max, lightYearsPerPixel, fieldAlpha, toScreen, view);
        }
        // Halos stay behind the nucleus; the nucleus itself is deferred to the end of the layer.
        if (systemHalos && NucleusDef(galaxy) is { } nucleus)
            DrawSystemSoiHalo(nucleus, lightYearsPerPixel, CurrentStarSystem(), RootRelativeToActivePrimary(World.EvalTime),
                CurrentCamera(), view);
        // Every galaxy that passes the cull is queued, the Milky Way included. DrawGalaxyNucleus
        // applies its own size and position gates.
        _pendingNuclei.Add((galaxy, centre));
    }

    /// <summary>A galaxy's sprite: a glowing dot while it is a pixel or two across, then its
    /// cached texture (or the point texture while none is cached), oriented and squashed to
    /// the galaxy's shape; then its hit region and its name.</summary>
    private void DrawGalaxySprite(GalaxyDef galaxy, Vector2 centre, double lightYearsPerPixel, float alpha, Vector2 view, bool focused, Func<Vec2D, Vector2> toScreen, float iconAlpha, Color tint)
    {
        if (alpha <= 0f || lightYearsPerPixel <= 0d) return;
        float radiusPx = (float)(galaxy.RadiusLightYears / lightYearsPerPixel);
        // Dots are drawn at least 2 px across, so the off-screen test uses that floor rather than
        // the true radius.
        float extent = Mathf.Max(radiusPx, MapPx(2f));
        float margin = MapPx(20f);
        if (centre.X + extent < -margin || centre.Y + extent < -margin ||
            centre.X - extent > view.X + margin || centre.Y - extent > view.Y + margin)
            return;

        // Density runs from 0.35 at zero peak density to 1 at a peak of 2 or more.
        float density = 0.35f + 0.65f * (float)Math.Min(1d, galaxy.StarDensityPeak / 2d);
        // Between 1 and 2 px of radius the dot hands over to the texture. Both draw inside that
        // band.
        float resolved = GalacticMapScale.SmoothBand(radiusPx, MapPx(1f), MapPx(2f));
        if (resolved < 0.999f)
        {
            // The dot fades in between 0.12 and 0.36 px. This matches the 0.12 px cut in
            // DrawOneGalaxy, below which nothing would show anyway.
            float dotFade = GalacticMapScale.SmoothBand(radiusPx, MapPx(0.12f), MapPx(0.12f * 3f)) * (1f - resolved);
            DrawLuminousPoint(centre, MapPx(1.1f),
                new Color(GalaxySpriteCache.DotColour(galaxy), alpha * density * 0.8f * dotFade));
        }
        if (resolved > 0.001f)
        {
            Vec2D position = galaxy.PositionLightYears;
            double radius = galaxy.RadiusLightYears;
            double cos = Math.Cos(galaxy.OrientationRadians);
            double sin = Math.Sin(galaxy.OrientationRadians);
            Vector2 majorAxis = toScreen(position + new Vec2D(cos * radius, sin * radius)) - centre;
            Vector2 minorAxis = toScreen(position + new Vec2D(-sin * radius, cos * radius)) - centre;
            if (GalaxySpriteCache.TryGet(galaxy, radiusPx, out GalaxySpriteCache.Sprite sprite))
            {
                // Axis vectors are one galaxy radius on screen, so the rect's ±1 in X spans the
                // full diameter along the major axis.
                _painter.DrawSetTransformMatrix(new Transform2D(majorAxis, minorAxis, centre));
                // Max(Size, 1) guards against division by zero for an empty sprite.
                float pixelsPerTexel = 2f * radiusPx / Math.Max(sprite.Size, 1);
                float smoothWeight = sprite.Smooth == sprite.Texture
                    ? 0f
                    : GalacticMapScale.SmoothBand(pixelsPerTexel, 2.5, 5d);
                var rect = new Rect2(-1f, -sprite.HalfHeight, 2f, 2f * sprite.HalfHeight);
                // The smooth and sharp parts split alpha × resolved between them, so their sum
                // stays constant across the 2.5 to 5 px-per-texel band.
                float sharpAlpha = alpha * resolved * (1f - smoothWeight);
                if (smoothWeight > 0.001f)
                    _painter.DrawTextureRect(sprite.Smooth, rect, false, new Color(tint, alpha * resolved * smoothWeight));
                if (sharpAlpha > 0.001f)
                {
                    if (sprite.Previous != null && sprite.Blend < 1f)
                    {
                        // Cross-fade from the previous bake to the new one.
                        _painter.DrawTextureRect(sprite.Previous, rect, false, new Color(tint, sharpAlpha * (1f - sprite.Blend)));
                        // The previous and new bakes take (1 − Blend) and Blend of the sharp
                        // alpha, so the total does not dip mid-fade.
                        _painter.DrawTextureRect(sprite.Texture, rect, false, new Color(tint, sharpAlpha * sprite.Blend));
                        _starMeshAwaitingUpload = true;
                    }
                    else
                    {
                        _painter.DrawTextureRect(sprite.Texture, rect, false, new Color(tint, sharpAlpha));
                    }
                }
                // The transform is reset after each sprite so later draws are not oriented or
                // squashed.
                _painter.DrawSetTransformMatrix(Transform2D.Identity);
            }
            else if (_galacticStarPointTexture != null)
            {
                // The axis ratio is floored at 0.25 so very flat galaxies keep a visible point.
                float axisRatio = (float)Math.Max(galaxy.AxisRatio, 0.25);
                _painter.DrawSetTransformMatrix(new Transform2D(majorAxis, minorAxis * axisRatio, centre));
                _painter.DrawTextureRect(_galacticStarPointTexture, new Rect2(-0.7f, -0.7f, 1.4f, 1.4f), false,
                    new Color(GalaxySpriteCache.DotColour(galaxy), alpha * density * 0.6f * resolved));
                _painter.DrawSetTransformMatrix(Transform2D.Identity);
            }
        }
        // Tap regions follow the sprite alpha only. The radius is the on-screen radius clamped
        // between 14 and 180 px, so tiny galaxies stay tappable and huge ones don't swallow the
        // view.
        if (iconAlpha >= 0.08f)
            _galaxyHitRegions.Add(new MapViewController.PointHitRegion<GalaxyDef>(
                galaxy, centre, Mathf.Max(MapPx(14f), Mathf.Min(radiusPx, MapPx(180f)))));
        DrawGalaxyLabel(galaxy, centre, radiusPx, iconAlpha, focused, view);
    }

    /// <summary>The ringed marker of a galaxy's central black hole, shown once the galaxy
    /// fills most of the view, with its tap region and, when there is room, its name.</summary>
    private void DrawGalaxyNucleus(GalaxyDef galaxy, Vector2 centre, double lightYearsPerPixel, Vector2 view)
    {
        if (galaxy.CentralBlackHoleSolarMasses == null) return;
        float radiusPx = (float)(galaxy.RadiusLightYears / lightYearsPerPixel);
        float diagonal = view.Length();
        // Nuclei appear only once the galaxy's radius reaches 45% of the view diagonal. They fade
        // in fully by 65%.
        if (radiusPx < diagonal * 0.45f) return;
        float margin = MapPx(40f);
        if (centre.X < -margin || centre.Y < -margin || centre.X > view.X + margin || centre.Y > view.Y + margin)
            return;
        StarSystemDef? nucleus = NucleusDef(galaxy);
        if (nucleus == null) return;
        if (ResolvedSystemOwnsStar(nucleus, lightYearsPerPixel)) return;

        float fade = GalacticMapScale.SmoothBand(radiusPx, diagonal * 0.45f, diagonal * 0.65f)
            * GalacticMapScale.InterstellarAlpha(lightYearsPerPixel / NucleusPreviewScale(nucleus));
        if (fade <= 0.02f) return;
        float ringRadius = MapPx(6f);
        _painter.DrawArc(centre, ringRadius, 0f, Mathf.Tau, 32,
            new Color(NucleusRingColour, NebulaLabelOpacity * fade), MapPx(1.3f), true);
        _painter.DrawArc(centre, ringRadius + MapPx(3f), 0f, Mathf.Tau, 32,
            new Color(NucleusRingColour, OpenOrbitEndAlpha * fade), MapPx(1f), true);
        // The tap region is added before any label check, so the nucleus stays tappable when its
        // name is withheld.
        _nucleusHitRegions.Add(new MapViewController.PointHitRegion<StarSystemDef>(nucleus, centre, MapPx(18f)));

        bool anchored = _starZoomAnchor?.Id == nucleus.Id;
        // For the anchored, current or targeted nucleus, the name is skipped at close zoom or
        // while batched field dots show. The ring and tap region remain.
        if (anchored || nucleus.Id == World.Galaxy.CurrentSystemId || nucleus.Id == World.StellarTarget?.StarSystemId)
        {
            if (lightYearsPerPixel < 0.09 || GalacticStarLod.BatchedFieldAlpha(lightYearsPerPixel) > 0.01f)
                return;
        }
        float labelAlpha = fade;
        // An unanchored name needs the galaxy to grow from 0.65 diagonals to NucleusLabelFullViews
        // diagonals before it shows fully.
        if (!anchored)
            labelAlpha *= GalacticMapScale.SmoothBand(radiusPx, diagonal * 0.65f, diagonal * NucleusLabelFullViews);
        if (labelAlpha <= 0.001f) return;

        string name = nucleus.Name;
        // Schwarzschild radius in metres, over metres per light year, in pixels.
        double horizonPx = BlackHolePhysics.SchwarzschildRadius(BlackHolePhysics.MuOf(nucleus.Star.MassSolar))
            / 9.4607304725808e+15 / lightYearsPerPixel;
        Vector2 labelPosition = centre + new Vector2(BlackHoleLabelOffsetPx(horizonPx), MapPx(4f));
        int fontSize = MapFont(9);
        if (!anchored)
            labelAlpha *= StarNameCentreAlpha(centre, view);
        if (labelAlpha < 0.04f) return;
        // PlaceLabel may move labelPosition. A false return means no spot was found and nothing is
        // named.
        if (!PlaceLabel(centre, ref labelPosition, name, fontSize, anchored, view)) return;
        PresentStarName(name, nucleus.PositionLightYears, Vec2D.Zero, centre, labelPosition, fontSize,
            new Color(NucleusRingColour, NebulaLabelOpacity * labelAlpha), null, MapViewController.MapNameLayer.Star);
    }

    /// <summary>The star system at a galaxy's core, looked up once and cached (the cache is
    /// cleared whole when it grows large).</summary>
    private StarSystemDef? NucleusDef(GalaxyDef galaxy)
    {
        // A missing core is cached as null too, so it is not looked up again.
        if (_nucleusDefs.TryGetValue(galaxy.Id, out StarSystemDef? cached)) return cached;
        // At 512 entries the whole cache is dropped rather than evicting single entries.
        if (_nucleusDefs.Count >= 512) _nucleusDefs.Clear();
        string? coreId = GalaxyCoreSystem.CoreSystemId(galaxy);
        StarSystemDef? nucleus = coreId == null ? null : GalacticCatalog.Default.TryById(coreId);
        _nucleusDefs[galaxy.Id] = nucleus;
        return nucleus;
    }

    /// <summary>A galaxy's name below its sprite: fades in with its on-screen size (always
    /// full when focused), out as the galaxy fills the view, and only where the spot is free.</summary>
    private void DrawGalaxyLabel(GalaxyDef galaxy, Vector2 centre, float radius, float alpha, bool focused, Vector2 view)
    {
        bool large = galaxy.RadiusLightYears >= 20000d;
        // The name is full at 40 px of radius for unknown galaxies, 1.2 px for large ones (20 000
        // ly or more) and 6 px otherwise. Fading starts at half of that.
        float fullAt = MapPx(!galaxy.IsKnown ? 40f : large ? 1.2f : 6f);
        float sizeFade = focused ? 1f : GalacticMapScale.SmoothBand(radius, fullAt * 0.5f, fullAt);
        // This uses the same 0.45 to 0.65 diagonal band as the nucleus fade-in, so the galaxy name
        // gives way as the nucleus appears.
        float fillFade = 1f - GalacticMapScale.SmoothBand(radius, view.Length() * 0.45f, view.Length() * 0.65f);
        float presenceFade = GalacticMapScale.SmoothBand(alpha, 0.04f, 0.18f);
        float labelAlpha = alpha * sizeFade * fillFade * presenceFade;
        if (!focused)
            labelAlpha *= BodyNameCentreAlpha(centre, view);
        float opacity = large ? NebulaLabelOpacity : 0.7f;
        if (labelAlpha * opacity < 0.04f) return;

        int fontSize = MapFont(large ? 11 : 9);
        Vector2 textSize = MapLabelFont.GetStringSize(galaxy.Name, HorizontalAlignment.Left, -1f, fontSize);
        float drop = radius * (float)Math.Max(galaxy.AxisRatio, MapVisibilityFadeSeconds) + MapPx(6f) + fontSize;
        Vector2 labelPosition = centre + new Vector2(-textSize.X * 0.5f, Mathf.Max(drop, MapPx(10f) + fontSize));
        // The box runs from one font size above the text position down to 2 px below it.
        var rect = new Rect2(labelPosition.X, labelPosition.Y - fontSize, textSize.X, fontSize + MapPx(2f));
        if (!LabelSpotFree(rect, view)) return;
        // Claiming the box first means later labels this frame must avoid it. Placement is first
        // come, first served.
        _galaxyLabelRects.Add(rect);
        PresentStarName(galaxy.Name, galaxy.PositionLightYears, Vec2D.Zero, centre, labelPosition, fontSize,
            new Color(GalaxyLabelColour, labelAlpha * opacity), null, MapViewController.MapNameLayer.Galaxy);
    }

    /// <summary>One galaxy's cached star field and baked mesh levels, created on first use
    /// and stamped with the frame it was last used in.</summary>
    private MapViewController.GalaxyFieldCaches GalaxyFieldCache(GalaxyDef galaxy)
    {
        if (!_galaxyFieldCaches.TryGetValue(galaxy.Id, out MapViewController.GalaxyFieldCaches? cache))
        {
            GalaxyStarField field = GalaxyStarField.For(galaxy);
            cache = new MapViewController.GalaxyFieldCaches
            {
                Field = field,
                Bake = (region, scale, keepSamples, stars, buffers) => BakeGalaxyFieldStars(field, region, keepSamples, scale, stars, buffers),
            };
            _galaxyFieldCaches[galaxy.Id] = cache;
        }
        // The stamp marks the cache as used this frame, so end-of-layer eviction keeps it.
        cache.LastFrame = _galaxyFrame;
        return cache;
    }

    private void DrawGalaxyStarField(GalaxyDef galaxy, Vec2D min, Vec2D max, double lightYearsPerPixel, float alpha, Func<Vec2D, Vector2> toScreen, Vector2 view)
    {
        MapViewController.GalaxyFieldCaches fieldCaches = GalaxyFieldCache(galaxy);

        // The two mesh levels for this scale, each with its own fade-in alpha.
        (GalacticStarLod.MeshLevel meshFine, GalacticStarLod.MeshLevel meshMid, float fineMeshAlpha, float midMeshAlpha) = GalacticStarLod.MeshLevels(lightYearsPerPixel);
        // A level coarser than both is kept while the finer levels are not yet ready.
        bool fineScale = lightYearsPerPixel <= 0.5;
        // At 0.5 ly per pixel or finer, or while star labels show, meshes are kept for the view's
        // borders.
        bool keepForBorders = fineScale
            || GalacticMapScale.StarLabelAlpha(lightYearsPerPixel) > 0.001f;
        MapViewController.StarMeshLevel finePlan = ResolveStarMeshLevel(fieldCaches.Levels, meshFine.CellLightYears, min, max, fieldCaches.Bake, keepForBorders, meshFine.ReferenceLightYearsPerPixel);
        MapViewController.StarMeshLevel coarsePlan = ResolveStarMeshLevel(fieldCaches.Levels, meshMid.CellLightYears, min, max, fieldCaches.Bake, keepForBorders, meshMid.ReferenceLightYearsPerPixel);
        MapViewController.StarMeshLevel? retainedPlan = KeepStarMeshLevels(fieldCaches.Levels, finePlan, coarsePlan);
        (float fineWeight, float mediumWeight, float retainedWeight) = GalacticStarLod.ReadyLevelWeights(fineMeshAlpha, midMeshAlpha, finePlan.Ready != null, coarsePlan.Ready != null, retainedPlan?.Ready != null);
        // Batched meshes take dotAlpha. Individual glyphs below take the remainder, so the two
        // cross-fade.
        float dotAlpha = GalacticStarLod.BatchedFieldAlpha(lightYearsPerPixel);
        if (dotAlpha > 0.001f)
        {
            DrawGalaxyFieldLevel(finePlan.Ready, alpha * fineWeight * dotAlpha, lightYearsPerPixel, toScreen, view);
            DrawGalaxyFieldLevel(coarsePlan.Ready, alpha * mediumWeight * dotAlpha, lightYearsPerPixel, toScreen, view);
            DrawGalaxyFieldLevel(retainedPlan?.Ready, alpha * retainedWeight * dotAlpha, lightYearsPerPixel, toScreen, view);
        }
        // The dot samples come from whichever resolved level holds samples, else the last
        // ones drawn.
        GalacticStarLod.DotSource dotSource = GalacticStarLod.PickDotSource(HasDotSamples(finePlan), HasDotSamples(coarsePlan), HasDotSamples(retainedPlan));
        ProceduralStarSample[] dotSamples = dotSource switch
        {
            GalacticStarLod.DotSource.Fine => finePlan.Ready!.Samples,
            GalacticStarLod.DotSource.Medium => coarsePlan.Ready!.Samples,
            GalacticStarLod.DotSource.Retained => retainedPlan!.Ready!.Samples,
            _ => fieldCaches.DotSamples,
        };
        // The chosen samples are remembered, so a frame with no ready level reuses them instead of
        // dropping the stars.
        fieldCaches.DotSamples = dotSamples;
        float starAlpha = alpha * (1f - dotAlpha);
        CollectProceduralStarLabels(dotSamples, lightYearsPerPixel, starAlpha);
        if (starAlpha > 0.001f)
        {
            foreach (ProceduralStarSample sample in dotSamples)
            {
                // A star the preview owns paints nothing here.
                if (PreviewOwnsStar(sample.Id)) continue;
                Vec2D pos = sample.PositionLightYears;
                if (pos.X < min.X || pos.X > max.X || pos.Y < min.Y || pos.Y > max.Y) continue;
                // Only stars actually drawn here are recorded, which excludes ones outside the
                // window or owned by the preview.
                _drawnIndividualStarIds.Add(sample.Id);
                GeneratedStarMapCache.Glyph glyph = GeneratedStars.Appearance(sample);
                if (glyph.IsBlackHole)
                    DrawGeneratedBlackHole(toScreen(pos), glyph.Brightness, starAlpha, lightYearsPerPixel);
                else if (glyph.IsNeutronStar)
                    DrawGeneratedNeutronStar(toScreen(pos), sample.Id, glyph.Brightness, starAlpha, lightYearsPerPixel);
                else
                    DrawStarGlyph(toScreen(pos), glyph.Brightness,
                        ProceduralStarColour(glyph.TemperatureK), starAlpha, lightYearsPerPixel,
                        InsideSoiRadius(sample, lightYearsPerPixel));
            }
        }
        // Hits are only recorded here, as the source array and projection; the few regions
        // are materialised when the frame's hit map is published.
        if (!fineScale || alpha < 0.3f || dotSamples.Length == 0) return;
        // Only the fine scale with field alpha of 0.3 or more records hits. The projection and
        // view of the last recording call serve every source.
        _galaxyFieldHitSources.Add((dotSamples, min, max));
        _galaxyFieldHitProjection = toScreen;
        _galaxyFieldHitView = view;
    }

    /// <summary>One resolved LOD level's draw: the finite mesh layers, then its progressive
    /// remnants. The dot layer is NOT here: which level's samples fill it is decided once
    /// by <see cref="GalacticStarLod.PickDotSource"/> after all three levels resolved.</summary>
    private void DrawGalaxyFieldLevel(MapViewController.GalacticStarMeshCache? cache, float alpha, double lightYearsPerPixel, Func<Vec2D, Vector2> toScreen, Vector2 view)
    {
        if (cache == null) return;
        DrawGalacticStarMesh(cache, alpha, toScreen);
        CollectProceduralStarLabels(cache.Samples, lightYearsPerPixel, alpha);
        DrawMeshRemnants(cache, alpha, lightYearsPerPixel, toScreen, view);
    }

    private static bool HasDotSamples(MapViewController.StarMeshLevel? level)
        => level?.Ready != null && level.ReadyHasSamples;

    /// <summary>Publishes the recorded wide-field samples as tap hit regions: one per sample
    /// inside its source window and on screen.</summary>
    private void MaterializeGalaxyFieldHits()
    {
        // Nothing is published without a recorded projection. That is always the case after
        // ClearGalaxyFieldHits.
        if (_galaxyFieldHitSources.Count == 0 || _galaxyFieldHitProjection == null) return;
        var viewRect = new Rect2(0f, 0f, _galaxyFieldHitView.X, _galaxyFieldHitView.Y);
        float hitRadius = MapPx(12f);
        foreach ((ProceduralStarSample[] samples, Vec2D min, Vec2D max) in _galaxyFieldHitSources)
        {
            foreach (ProceduralStarSample sample in samples)
            {
                if (PreviewOwnsStar(sample.Id)) continue;
                Vec2D pos = sample.PositionLightYears;
                if (pos.X < min.X || pos.X > max.X || pos.Y < min.Y || pos.Y > max.Y) continue;
                Vector2 screen = _galaxyFieldHitProjection(pos);
                if (!viewRect.HasPoint(screen)) continue;
                _starHitRegions.Add(new MapViewController.PointHitRegion<MapViewController.StarHitTarget>(
                    new StarHitTarget(sample), screen, hitRadius));
            }
        }
        // Sources are cleared after publishing, but the projection is kept until
        // ClearGalaxyFieldHits.
        _galaxyFieldHitSources.Clear();
    }

    /// <summary>Drops the recorded hit sources and projection without publishing them.</summary>
    private void ClearGalaxyFieldHits()
    {
        _galaxyFieldHitSources.Clear();
        _galaxyFieldHitProjection = null;
    }
}
