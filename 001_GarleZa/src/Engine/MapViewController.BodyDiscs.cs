/*
 * Draws the map view's celestial bodies, their rings and orbit rings, and places and fades their
 * name labels. DrawBodyDiscGeometry picks exactly one drawing path per body, testing in this
 * order: plain marker circle, off-screen cull, water globe, planar material picture, interior
 * fill, detailed surface, picture disc, flat disc, and finally a terrain silhouette fan projected
 * to screen. A luminous body can first hand part of its alpha to a star point. DrawBodyOrbitRings
 * must call CollectFilledSois before its ring loop, because OutsideFilledSoiFade reads the list
 * that call fills. Label placement shares the _bodyLabelRects list, which BeginBodyLabelFrame
 * clears each frame, so the craft marker and earlier labels block later ones, while each body's
 * MapName state carries over between frames.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.UI;
using static GarleZa.Loc;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    /// <summary>
    /// The node goes under the given surface canvas, and the behind flag makes Godot draw it before
    /// its parent, so ring halves can sit behind or in front of the disc.
    /// </summary>
    static Node2D AddRingNode(SurfaceCanvas canvas, string name, bool behind)
    {
        var node = new Node2D { Name = name, ShowBehindParent = behind };
        canvas.AddChild(node);
        return node;
    }

    /// <summary>
    /// ResolvedOuter is scaled by the body's pixel radius, so an outer value of 2.5 on a 10 px body
    /// gives 25 px. The test checks the ring's bounding square against the viewport, and rings
    /// smaller than 4 px are skipped.
    /// </summary>
    bool RingsOnScreen(BodyRings rings, Vector2 centre, float rPx)
    {
        float outer = (float)(rings.ResolvedOuter * rPx);
        if (outer < 4f) return false;
        var view = _host.GetViewportRect().Size;
        return centre.X + outer >= 0f && centre.X - outer <= view.X
            && centre.Y + outer >= 0f && centre.Y - outer <= view.Y;
    }

    /// <summary>
    /// rPx is the radius the body is drawn at and trueRadiusPx is its physical size on screen; when
    /// rPx is larger, the body is only a marker and gets a plain circle.
    /// </summary>
    void DrawBodyDiscGeometry(CelestialBody body, Vec2D bodyOriginRel, float rPx,
        float trueRadiusPx, Godot.Color colour, Godot.Color outline,
        Func<Vec2D, Vector2> toScreen, MapViewCamera surfaceCam,
        MapViewController.StarPointStyle? starPoint = null)
    {
        if (PerfProbe.DisablePlanetFill) return;
        var screenCentre = toScreen(bodyOriginRel);
        // A luminous body splits its alpha between a star point and the disc. With a share of 0.75
        // and colour alpha 1, the point is drawn at 0.75 times its own alpha and the disc keeps
        // 0.25.
        float starShare = body.Luminosity > 0
            ? StarPointShare(trueRadiusPx) : 0f;
        if (starShare > 0)
        {
            var point = starPoint ?? LoadedStarPoint(body,
                (body.Gas != null
                    ? StarPointColor(body, body.Gas.OneBarTemperatureK)
                    : colour),
                GalacticMapScale.LightYearsPerPixel(_metresPerPixel));
            DrawLuminousPoint(MapCanvasRid, screenCentre, point.Radius,
                new Godot.Color(point.Colour, colour.A * starShare * point.Colour.A));
            colour = new Godot.Color(colour, colour.A * (1f - starShare));
            // Once the star point has taken almost all of the alpha, the disc and everything below
            // it would be invisible.
            if (colour.A <= 0.001f) return;
        }
        var rings = body.Appearance.Rings;
        // Rings are drawn before any disc path, so they appear even when a later step returns
        // early or culls the body.
        if (rings != null && rings.HasContent && _ringCanvasRid.IsValid
            && RingsOnScreen(rings, screenCentre, trueRadiusPx))
        {
            DrawMapRings(body, rings, screenCentre, trueRadiusPx, surfaceCam);
        }
        // The body is inflated to marker size, so its terrain and art are meaningless here and a
        // 24-segment outline is enough.
        if (rPx > trueRadiusPx)
        {
            RenderingServer.CanvasItemAddCircle(CanvasRid, screenCentre, rPx, colour);
            if (outline.A > 0f)
                DrawBodyOutline(screenCentre, rPx,
                    24, outline);
            return;
        }
        var view = _host.GetViewportRect().Size;
        // haloMx is half the viewport diagonal in metres plus a padding margin: a circle around
        // the camera focus that covers the whole screen.
        double haloMx = 0.5 * view.Length() * surfaceCam.MetresPerPixel
                        + OffScreenCullPadPx * surfaceCam.MetresPerPixel;
        double bodyDistM = (bodyOriginRel - surfaceCam.Focus).Length;
        // Frustum-cull before any terrain/art/picture work, using the
        // upper bound of the surface radius.
        if (bodyDistM - body.MaxSurfaceRadiusUpperBound > haloMx)
            return;
        var picture = BodyPictureFor(body);
        // Art is only fetched for discs of at least 4 px, and only when the picture exists and can
        // be drawn.
        var texture = (rPx >= 4f && !PerfProbe.DisableBodyPicture
                       && picture != null && picture.IsDrawable)
            ? BodyPictureTextureFor(
                body, rPx) : null;
        bool artBacked = texture != null && rPx >= 4f;
        // Water bodies always take the water globe path once they reach 4 px, whether or not they
        // have art.
        if (body.Water != null && rPx >= 4f)
        {
            DrawMappedWaterBody(body, bodyOriginRel, surfaceCam, view,
                texture, colour.A);
            return;
        }
        if (artBacked && body.MaterialField?.BaseMask != null
                      && picture?.UsesPlanarMapping == true)
        {
            DrawMapPlanarMaterialPicture(body, bodyOriginRel, surfaceCam,
                view, texture!, picture!, colour.A);
            DrawMapMaterialCuts(body, bodyOriginRel, surfaceCam, view,
                colour, texture!, picture!);
            return;
        }
        // floorR is the lowest the surface can reach. Radius 1000 km, terrain 10 km and carved
        // depth 5 km give 985 km; a camera 900 km from the centre with a 50 km halo gives 950 <
        // 985, so the screen lies wholly inside rock and only an interior fill is drawn.
        double floorR = body.Radius - body.Terrain.MaxAbsHeightUpperBound
                          - body.Terrain.MaxCarvedDepressionMetres;
        if (floorR > 0 && bodyDistM + haloMx < floorR)
        {
            DrawBodyInteriorFill(body, bodyOriginRel, surfaceCam, view,
                colour, artBacked ? texture : null, picture);
            return;
        }
        if (ShouldDrawDetailedSurface(body, bodyOriginRel, rPx, surfaceCam, view))
        {
            DrawDetailedSurfaceBody(body, bodyOriginRel, surfaceCam, view,
                colour, artBacked ? texture : null, picture);
            return;
        }
        // A picture-backed body without free space is drawn as a single
        // textured disc where that disc fits.
        if (artBacked && !body.HasFreeSpace
            && !PerfProbe.ForceLegacyMapBodyDisc
            && PlanetVisualController.FarPictureDiscFits(
                body, 1.0 / surfaceCam.MetresPerPixel))
        {
            DrawMapPictureDisc(body, bodyOriginRel, surfaceCam, view, texture!,
                picture!, rPx, colour);
            // Records the process frame in which this body was last drawn as a single picture
            // disc.
            _pictureDiscFrames[body] = Godot.Engine.GetProcessFrames();
            return;
        }
        // With no art and terrain not worth drawing, a flat disc is used; its outline uses rPx ×
        // 1.2 segments, clamped to 24–256.
        if (!artBacked && !ShouldDrawTerrain(body, rPx))
        {
            // Far away a topographic fan is sub-pixel detail. A solid disc
            // of the body's flat colour reads the same.
            RenderingServer.CanvasItemAddCircle(CanvasRid, screenCentre, rPx, colour);
            if (outline.A > 0f)
                DrawBodyOutline(screenCentre, rPx, System.Math.Clamp((int)(rPx * 1.2f), 24, 256),
                    outline);
            return;
        }
        // About one contour sample per 6 px of perimeter, rounded to a power
        // of two and kept between 64 and 512.
        int S = NearestPowerOfTwo(
            (int)Mathf.Clamp(2f * Mathf.Pi * rPx / 6f, 64, 512));
        int logicalSamples = S;
        // A body with an authored sample count uses it, halved or doubled
        // towards the count above and capped at 2048.
        int authored = body.Terrain.AuthoredSampleCount;
        // Only bodies of at least 40 px use the authored count. Authored 100 with a logical count
        // of 256 cannot halve (50 < 256) and doubles to 400; authored 3000 with a logical count of
        // 64 halves to 1500, 750 and 375, then stops at the odd value.
        if (authored > 0 && rPx >= 40f)
        {
            S = authored;
            while ((S & 1) == 0 && (S >> 1) >= logicalSamples) S >>= 1;
            while (S < logicalSamples && S * 2 <= 2048)
                S *= 2;
            S = Math.Min(S, 2048);
        }
        // The silhouette holds local offsets; the screen polygon depends on
        // the camera, so it is projected every frame below.
        var fan = TerrainSilhouetteFor(body, S);
        int count = fan.SampleCount;
        var points = fan.ScreenBuffer;
        var transformCamera = surfaceCam;
        var transformView = _host.GetViewportRect().Size;
        // The camera transform is set up once per call. Each sample is offset from the focus in
        // metres, scaled to pixels, rotated by the camera angle and moved to the viewport centre.
        // At angle 0 and 0.5 m/px, a point 10 m right of the focus lands 20 px right of centre.
        double transformPixelsPerMetre = 1d / transformCamera.MetresPerPixel;
        float transformCos = (float)Math.Cos(transformCamera.Angle);
        float transformSin = (float)Math.Sin(transformCamera.Angle);
        float transformHalfX = (float)(transformView.X * 0.5);
        float transformHalfY = (float)(transformView.Y * 0.5);
        double transformFocusX = transformCamera.Focus.X;
        double transformFocusY = transformCamera.Focus.Y;
        double transformOriginX = bodyOriginRel.X - transformFocusX;
        double transformOriginY = bodyOriginRel.Y - transformFocusY;
        for (int s = 0; s < count; s++)
        {
            float rotatedX = (float)((transformOriginX
                + fan.LocalX[s]) * transformPixelsPerMetre);
            float rotatedY = (float)((transformOriginY
                + fan.LocalY[s]) * transformPixelsPerMetre);
            points[s] = new Vector2(
                transformHalfX + rotatedX * transformCos
                - rotatedY * transformSin,
                transformHalfY + rotatedX * transformSin
                    + rotatedY * transformCos);
        }
        // Art-backed bodies fill with a mean of the picture blended with the flat colour, while
        // the caller's alpha is kept either way.
        var fill = artBacked
            ? new Godot.Color(
                PlanetVisual.BlendedArtMean(body.Id, picture,
                    texture, rPx, colour))
            : colour;
        fill.A = colour.A;
        // Bodies with a material field skip the plain fan, leaving their fill to the material cuts
        // drawn below.
        if (!body.HasMaterialField) DrawMapFan(screenCentre, points, fill);
        if (artBacked)
        {
            // The UV buffer is shared between calls and only grows; the surface radius is floored
            // at 1 metre before the UVs are computed.
            if (_discUvs.Length < count) _discUvs = new Vector2[count];
            double surfaceRadiusMaximum = Math.Max(body.MaxSurfaceRadius, 1.0);
            double rimInset = RimInsetUvFor(texture!);
            for (int s = 0; s < count; s++)
                _discUvs[s] = BodyPictureUv(picture!, fan.Angles[s],
                    fan.LocalX[s], fan.LocalY[s],
                    surfaceRadiusMaximum, rimInset);
            DrawMapPictureFans(body.Id, picture!, rPx, screenCentre, points,
                _discUvs, count, true, colour.A, texture);
        }
        DrawMapMaterialCuts(body, bodyOriginRel, surfaceCam, view,
            fill, artBacked ? texture! : null, artBacked ? picture : null);
        // Carved interiors and overhangs are drawn last so they sit over the fan and the material
        // cuts.
        if (body.HasFreeSpace)
        {
            // Carved interiors and overhangs at map scale.
            DrawMapCarvedInteriors(body, fan.Angles, fan.Chain, count,
                bodyOriginRel, surfaceCam, view, fill, true);
            DrawMapAuthoredOverhangs(body, fan.Angles, fan.Chain, count,
                bodyOriginRel, surfaceCam, view, fill,
                artBacked ? texture : null, artBacked ? picture : null, true);
        }
        // The polyline repeats the first point at the end so the outline closes.
        if (outline.A > 0f)
        {
            var loop = new Vector2[points.Length + 1];
            System.Array.Copy(points, loop, points.Length);
            loop[^1] = loop[0];
            _outlineColor[0] = outline;
            RenderingServer.CanvasItemAddPolyline(CanvasRid, loop, _outlineColor, MapPx(1.2f), true);
        }
    }

    /// <summary>
    /// Point arrays are cached per segment count and overwritten on each call; segments + 1 points
    /// are written, and the last one at angle 2π closes the loop.
    /// </summary>
    void DrawBodyOutline(Vector2 centre, float radius, int segments,
        Godot.Color color)
    {
        if (!_bodyOutlinePoints.TryGetValue(segments, out var points))
        {
            points = new Vector2[segments + 1];
            _bodyOutlinePoints.Add(segments, points);
        }
        for (int s = 0; s <= segments; s++)
            points[s] = centre + Vector2.FromAngle((float)(Math.PI * 2 * s / segments)) * radius;
        // The polyline call takes a colour array, so the single shared slot is rewritten with this
        // outline's colour.
        _outlineColor[0] = color;
        RenderingServer.CanvasItemAddPolyline(CanvasRid, points, _outlineColor,
            MapPx(1.2f), true);
    }

    /// <summary>
    /// Returns Unlit when planet lighting is off or the body is not lit at all.
    /// </summary>
    BodyLightState MapLight(CelestialBody body, float radiusPx, Vector2 view)
    {
        if (!PlanetLighting.Enabled || !BodyDayCycle.IsLit(body))
            return BodyLightState.Unlit;
        // A body counts as actual only when the live system resolves its id to this same object. A
        // preview body uses the preview evaluation time when a preview system exists, and gets
        // neither light sources nor body motion.
        bool actual = World.SolarSystem.TryById(body.Id) == body;
        var motion = actual ? World.BodyMotion : null;
        var eval = actual || _remotePreviewSystem == null
            ? World.EvalTime
            : _remotePreviewEvalTime;
        var state = BodyDayCycle.Evaluate(body, eval, radiusPx,
            Math.Max(view.X, view.Y), actual
                ? World.SolarSystem.LightSources : null, motion);
        if (!state.Enabled) return state;
        // The map raises the night side to a floor so it stays readable.
        state = state with { Floor = Math.Max(state.Floor, MapNightFloor) };
        return state;
    }

    /// <summary>
    /// Creates one WaterPlanetVisual per body id on first use and parents it under that body's
    /// canvas, so _bodyCanvases must already hold the id.
    /// </summary>
    void DrawMappedWaterBody(CelestialBody body, Vec2D bodyOriginRel,
        MapViewCamera cam, Vector2 view, Texture2D? texture, float alpha)
    {
        if (!_waterPlanets.TryGetValue(body.Id, out var water))
        {
            water = new WaterPlanetVisual { ShowBehindParent = true };
            _waterPlanets.Add(body.Id, water);
            _bodyCanvases[body.Id].AddChild(water);
        }
        // The visible stretch of surface is centred on the camera focus's polar angle around the
        // body. Its half-span comes from the horizon half angle for the viewport, combined with
        // the closure depth of the view circle.
        var relFocus = cam.Focus - bodyOriginRel;
        double focusPolar = Math.Atan2(relFocus.Y, relFocus.X);
        double frameWorldRadius = view.Length() * 0.5 * cam.MetresPerPixel;
        double arcWidth = PlanetSurfaceGeometry.ClosureDepth(
            relFocus.Length, frameWorldRadius,
            body.Radius, 1.0 / cam.MetresPerPixel);
        double horizonHalfAngle = MapHorizonHalfAngleForViewport(
            body, _frameViewportWorld, bodyOriginRel,
            focusPolar,
            frameWorldRadius / body.Radius, cam.MetresPerPixel);
        double polarHalfSpan = WaterPlanetGeometry.ArcHalfAngle(
            horizonHalfAngle, arcWidth);
        var detail = BuildMapSurfaceArcSamples(
            body, bodyOriginRel, cam, view,
            focusPolar - polarHalfSpan,
            focusPolar + polarHalfSpan);
        var surface = detail.Arc;
        // Bodies drawn with a material mesh have their arc marked with the largest frame value.
        if (WaterPlanetGeometry.UsesMaterialMesh(body))
            surface.DrawnFrame = ulong.MaxValue;
        water.Paint(body, texture, surface.Angles, surface.Chain,
            bodyOriginRel - cam.Focus, arcWidth, relFocus,
            view.Length() * 0.5 * cam.MetresPerPixel, cam.MetresPerPixel,
            1.0 / cam.MetresPerPixel, cam.Angle, view * 0.5f,
            detail.Count);
        var modulate = new Godot.Color(1f, 1f, 1f, alpha);
        // Modulate is only assigned when it changes.
        if (water.Modulate != modulate) water.Modulate = modulate;
        var picture = BodyPictureFor(body);
        Texture2D? surfacePicture = texture != null && picture?.HasSurfacePicture == true
            ? BodyArtBinder.SurfacePictureTextureFor(body.Id, picture) : null;
        // The surface picture fades in by the policy's blend for the body's radius in pixels, and
        // it is only used when a base texture was found.
        float pictureAlpha = surfacePicture != null
            ? (float)PictureFadePolicy.SurfaceBlend(picture,
                body.Radius / cam.MetresPerPixel) : 0f;
        water.SetSurfacePicture(surfacePicture, pictureAlpha);
        water.SetView(WaterPlanetGeometry.CameraDepth(body, relFocus),
            view.Length() * 0.5 * cam.MetresPerPixel);
        water.SetLimbView(view.Length() * 0.5 * cam.MetresPerPixel,
            PlanetVisual.SkyFillFor(body, relFocus, view.Y,
                1.0 / cam.MetresPerPixel));
        water.SetTime(World.EvalTime);
        water.SetLight(ref _mapLight);
        // Painted flags that the water visual was drawn this frame, and Visible is turned on only
        // if it was off.
        if (!water.Visible) water.Visible = true;
        water.Painted = true;
    }

    /// <summary>
    /// For the override body, a visible override of false hides its picture and an override texture
    /// replaces the binder's; any other case falls through to the normal lookup.
    /// </summary>
    Texture2D? BodyPictureTextureFor(CelestialBody body, float radiusPx,
        bool authoredOnly = false)
    {
        if (string.Equals(body.Id, BodyPictureOverrideId, StringComparison.Ordinal))
        {
            if (BodyPictureVisibleOverride == false) return null;
            if (BodyPictureOverride != null) return BodyPictureOverride;
        }
        if (!authoredOnly)
            return BodyArtBinder.PictureTextureFor(body, radiusPx);
        // The authored-only lookup reports whether an authored picture was found, but that flag is
        // discarded here.
        bool authoredState = false;
        return BodyArtBinder.AuthoredPictureTextureFor(
            body, radiusPx, out authoredState);
    }

    /// <summary>
    /// While an override texture is set for this body, its own Appearance.Picture is used instead
    /// of the binder's picture.
    /// </summary>
    BodyPicture? BodyPictureFor(CelestialBody body)
    {
        return BodyPictureOverride != null
               && string.Equals(body.Id, BodyPictureOverrideId, StringComparison.Ordinal)
            ? body.Appearance.Picture
            : BodyArtBinder.PictureFor(body);
    }

    /// <summary>
    /// A body that is still fading out counts as shown until its fade reaches zero.
    /// </summary>
    bool IsBodyShown(CelestialBody b)
    {
        return BodyFilterFade(b) > 0f;
    }

    // Move each category's fade toward its shown or hidden target.
    void StepCategoryFades(double delta)
    {
        var hidden = HiddenBodyCategories;
        // The step is the share of a full fade per call: a 0.05 s delta with a 0.25 s fade time
        // moves each category by 0.2.
        float step = (float)(delta / MapVisibilityFadeSeconds);
        foreach (string category in MapBodyCategories.All)
        {
            float target = hidden != null && hidden.Contains(category) ? 0f : 1f;
            // A category seen for the first time snaps straight to its target instead of
            // animating.
            _categoryFades[category] = _categoryFades.TryGetValue(
                category, out float fade)
                ? Mathf.MoveToward(fade, target, step) : target;
        }
    }

    /// <summary>
    /// Before the first step has run, the fade falls back to the hidden set, as fully hidden or
    /// fully shown.
    /// </summary>
    float CategoryFade(string category)
    {
        return _categoryFades.TryGetValue(category, out float fade) ? fade :
            HiddenBodyCategories?.Contains(category) == true ? 0f : 1f;
    }

    /// <summary>
    /// A body outside the included id set is hidden outright, with no fade.
    /// </summary>
    float BodyFilterFade(CelestialBody b)
    {
        var included = IncludedBodyIds;
        if (included != null && !included.Contains(b.Id)) return 0f;
        var member = b.BinaryMemberOf;
        // Binary members and barycentres take the category of the pair's dominant member, so both
        // stars and their barycentre fade together.
        string? category = MapBodyCategories.CategoryOf(
            (member != null ? DominantBinaryMember(member)
                : b.IsBarycenter ? DominantBinaryMember(b) : b).Kind);
        if (category == null) return 1f;
        float fade = CategoryFade(category);
        if (fade >= 1f) return 1f;
        // The active vessel's primary and all its ancestors, the nav target and any body named in
        // a maneuver step stay fully visible even in a hidden category.
        for (var cur = World?.ActiveVessel?.PrimaryBody; cur != null; cur = cur.Parent)
        {
            if (ReferenceEquals(cur, b)) return 1f;
        }
        if (World?.NavTargetBodyId == b.Id) return 1f;
        var plan = World?.ManeuverPlan;
        if (plan != null)
        {
            foreach (var step in plan.Steps)
                if (step.BodyId == b.Id) return 1f;
        }
        return fade;
    }

    /// <summary>
    /// Prefers the heavier member, then the primary, then the secondary, and falls back to the body
    /// itself.
    /// </summary>
    static CelestialBody DominantBinaryMember(CelestialBody pair) =>
        pair.HeavierBinaryMember ?? pair.BinaryPrimary ?? pair.BinarySecondary ?? pair;

    /// <summary>
    /// Each ring is rebuilt from the body's current position and velocity relative to its parent,
    /// so it follows the present motion. If the solver returns null, the body's stored orbit is
    /// used instead.
    /// </summary>
    private void DrawBodyOrbitRings(double evalTime, Vec2D activePrimaryWorld,
        double pxPerM, Vector2 view, Func<Vec2D, Vector2> toScreen)
    {
        var bodies = World.SolarSystem.Bodies;
        CollectFilledSois(bodies, evalTime, activePrimaryWorld, pxPerM, view, toScreen);
        for (int i = 0; i < bodies.Count; ++i)
        {
            var b = bodies[i];
            if (b.Orbit is null || b.Parent is null) continue;
            float filterFade = BodyFilterFade(b);
            if (filterFade <= 0f) continue;
            var pos = b.PositionAtTime(evalTime, World.BodyMotion);
            var parentRel = pos - activePrimaryWorld;
            var parentPos = b.Parent.PositionAtTime(evalTime, World.BodyMotion);
            var parentScreenRel = parentPos - activePrimaryWorld;
            var state = new OrbitState(
                pos - parentPos,
                b.VelocityAtTime(evalTime, World.BodyMotion)
                    - b.Parent.VelocityAtTime(evalTime, World.BodyMotion));
            // Under N-body gravity the relative mu comes from the forecast helper instead of the
            // body's stored orbit mu.
            double relativeMu = World.GravityModel == GravityModel.NBody
                ? BodyForecast.RelativeOrbitMu(b, World.EffectiveMu)
                : b.OrbitMu;
            var ringOrbit =
                OrbitSolver.FromStateVector(
                    state.Position,
                    state.Velocity,
                    relativeMu)
                ?? b.Orbit;
            DrawBodyOrbitRing(
                b, ringOrbit, parentScreenRel, parentRel,
                pxPerM, view, toScreen,
                filterFade * OutsideFilledSoiFade(b));
        }
    }

    /// <summary>
    /// Only bodies whose SOI spans more than 40% of half the smaller viewport side are considered.
    /// On a 1920×1080 view that is 0.4 × 540 = 216 px.
    /// </summary>
    void CollectFilledSois(IReadOnlyList<CelestialBody> bodies, double evalTime,
        Vec2D activePrimaryWorld, double pxPerM, Vector2 view,
        Func<Vec2D, Vector2> toScreen)
    {
        _filledSois.Clear();
        double viewportMin = Math.Min(view.X, view.Y) * 0.5;
        for (int i = 0; i < bodies.Count; ++i)
        {
            var body = bodies[i];
            if (body.Parent is null || !double.IsFinite(body.SoiRadius)
                || body.SoiRadius * pxPerM <= 0.4f * viewportMin)
                continue;
            var screen = toScreen(body.PositionAtTime(evalTime, World.BodyMotion)
                                  - activePrimaryWorld);
            float fill = OrbitVisibilityForSoi(body, screen, pxPerM, view);
            // Only SOIs whose fill is below 1 are recorded, since a fill of 1 would fade nothing.
            if (fill < 1f) _filledSois.Add((body, fill));
        }
    }

    /// <summary>
    /// Returns the lowest fill among the filled SOIs that neither are the orbiter itself nor
    /// satisfy IsAncestorBody with it. With no filled SOIs the result is 1.
    /// </summary>
    float OutsideFilledSoiFade(CelestialBody orbiter)
    {
        float result = 1f;
        for (int i = 0; i < _filledSois.Count; ++i)
        {
            var (container, fill) = _filledSois[i];
            if (ReferenceEquals(container, orbiter)
                || IsAncestorBody(container, orbiter)) continue;
            if (fill < result) result = fill;
        }
        return result;
    }

    void DrawBodyOrbitRing(
        CelestialBody b, KeplerianElements ringOrbit, Vec2D parentRelToActive,
        Vec2D bodyRelToActive, double pxPerM,
        Vector2 view, Func<Vec2D, Vector2> toScreen, float filterFade)
    {
        // Quiet cluster stars get no ring. Rings that cannot touch the viewport are culled before
        // any sampling.
        if (IsQuietClusterStar(b)) return;
        if (!OrbitRingMayTouchViewport(ringOrbit, parentRelToActive, pxPerM, view, toScreen))
            return;
        var bodyScreen = toScreen(bodyRelToActive);
        float orbitFade = OrbitRingZoomVisibility(b, pxPerM)
            * OrbitVisibilityForSoi(b, bodyScreen, pxPerM, view) * filterFade;
        if (orbitFade <= 0f) return;
        // Starting and ending at the same anomaly samples one full loop, capped at 256 screen
        // points; fewer than 2 points cannot form a line.
        double nu = ringOrbit.TrueAnomalyAtEpoch;
        var points = ScreenSamplesForOrbit(
            ringOrbit, nu, nu, parentRelToActive, toScreen, 256);
        PerfProbe.Count("MapView.bodyOrbitPoints", (double)(points?.Count ?? 0));
        if (points is not { Count: >= 2 }) return;
        DrawFadingOrbitPolyline(points, OrbitColourFor(b),
            0.12f * orbitFade, 0.65f * orbitFade, 1.3f);
    }

    /// <summary>
    /// Non-elliptic orbits and non-finite radii are always drawn. An elliptic orbit lies between
    /// its periapsis and apoapsis distances from the parent, and these bounds are tested against
    /// the viewport grown by 48 px.
    /// </summary>
    static bool OrbitRingMayTouchViewport(
        KeplerianElements orbit,
        Vec2D parentRelToActive,
        double pxPerM,
        Vector2 view,
        Func<Vec2D, Vector2> toScreen)
    {
        if (!orbit.IsElliptic)
            return true;

        double maxRadiusPx =
            orbit.SemiMajorAxis * (1.0 + orbit.Eccentricity) * pxPerM;
        double minRadiusPx =
            orbit.SemiMajorAxis * (1.0 - orbit.Eccentricity) * pxPerM;
        if (!double.IsFinite(maxRadiusPx) || maxRadiusPx <= 0.0)
            return true;

        var parentScreen = toScreen(parentRelToActive);
        float clampedX = Math.Clamp(parentScreen.X, -48f, view.X + 48f);
        float clampedY = Math.Clamp(parentScreen.Y, -48f, view.Y + 48f);
        float deltaX = parentScreen.X - clampedX;
        float deltaY = parentScreen.Y - clampedY;
        double parentOutside =
            Math.Sqrt((double)(deltaX * deltaX + deltaY * deltaY));
        // If the apoapsis cannot reach the grown viewport from the parent, the ring misses the
        // screen.
        if (maxRadiusPx < parentOutside - 48.0)
            return false;

        double left = Distance(parentScreen, new Vector2(-48f, -48f));
        double right = Distance(parentScreen, new Vector2(view.X + 48f, -48f));
        double bottom = Distance(
            parentScreen, new Vector2(view.X + 48f, view.Y + 48f));
        double leftBottom = Distance(
            parentScreen, new Vector2(-48f, view.Y + 48f));
        // If the periapsis exceeds the farthest corner, the ring encloses the whole screen without
        // crossing it. With a 1000×600 view and the parent at the centre, the corner distance is
        // about 649; a periapsis of 800 px is more than 649 + 48, so the ring is culled.
        double farthestCorner = Math.Max(
            Math.Max(left, right), Math.Max(bottom, leftBottom));
        return minRadiusPx <= farthestCorner + 48.0;
    }

    static double Distance(Vector2 a, Vector2 b)
    {
        double dx = (double)a.X - b.X;
        double dy = (double)a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
    /// <summary>
    /// The rectangle rises one font height above the text baseline and adds 4 px below it for
    /// descenders.
    /// </summary>
    static Rect2 BodyLabelRect(Vector2 baseline, float width, int font) =>
        new(baseline.X, baseline.Y - font, width, font + 4f);

    /// <summary>
    /// Sides 0–3 put the label below, above, right and left of the body; sides 4–7 use the same
    /// directions with an extra map-scaled 20 px gap.
    /// </summary>
    Vector2 BodyLabelSpot(int side, Vector2 centre, float radius,
        float width, int font)
    {
        float bonus = side >= 4
            ? MapPx(20f) : 0f;
        side %= 4;
        float gap = MapPx(12f) + bonus;
        return side switch
        {
            0 => new Vector2(centre.X - width * .5f, centre.Y + radius + gap),
            1 => new Vector2(centre.X - width * .5f, centre.Y - radius - gap * .5f),
            2 => new Vector2(centre.X + radius + MapPx(6f) + bonus,
                             centre.Y + font * .35f),
            _ => new Vector2(centre.X - radius - MapPx(6f) - bonus - width,
                             centre.Y + font * .35f),
        };
    }

    // Try label sides starting from the one the name held last frame;
    // returns -1 when none fits.
    int PlaceBodyLabelSide(Vector2 centre, float radius,
        float width, int font, Vector2 primaryCentre, float primaryGlowPx,
        int held)
    {
        var view = _host.GetViewportRect().Size;
        for (int order = 0; order < 8; order++)
        {
            // The attempt order comes from StickySpot, seeded with the side held last frame so the
            // label tends to stay where it was.
            int side = MapLabelGeometry.StickySpot(order, held, 8);
            var rect = BodyLabelRect(
                BodyLabelSpot(side, centre, radius, width, font), width, font);
            // The viewport test allows 2 px of slack, while existing labels are grown by 8 px so
            // neighbouring names keep a gap. A label may also not overlap the primary's glow disc.
            var expanded = rect.Grow(MapPx(2f));
            if (!MapLabelGeometry.FitsViewport(
                    new Vec2D(expanded.Position.X, expanded.Position.Y),
                    new Vec2D(expanded.End.X, expanded.End.Y),
                    new Vec2D(view.X, view.Y)))
                continue;
            if (primaryGlowPx > 0f
                && RectTouchesDisc(rect, primaryCentre, primaryGlowPx))
                continue;
            bool free = true;
            for (int i = 0; i < _bodyLabelRects.Count && free; ++i)
            {
                var r = _bodyLabelRects[i];
                r = r.Grow(MapPx(8f));
                free = !r.Intersects(rect, includeBorders: false);
            }
            if (!free) continue;
            // The chosen rectangle is reserved so labels placed later this frame avoid it.
            _bodyLabelRects.Add(rect);
            return side;
        }
        return -1;
    }

    /// <summary>
    /// Reserves a map-scaled 24 px square around the craft so body labels stay off the marker;
    /// non-finite positions are ignored.
    /// </summary>
    void ReserveCraftMarker(Vector2 screen)
    {
        if (!float.IsFinite(screen.X) || !float.IsFinite(screen.Y)) return;
        float half = MapPx(12f);
        _craftMarkerLabelRect = new Rect2(screen.X - half, screen.Y - half,
                                                half * 2f, half * 2f);
        _bodyLabelRects.Add(_craftMarkerLabelRect);
    }

    /// <summary>
    /// Must run once per frame before any label is placed, because placement only ever adds
    /// rectangles.
    /// </summary>
    void BeginBodyLabelFrame()
    {
        _bodyLabelRects.Clear();
        // Eject rebuilds the system; labels of bodies that no longer exist
        // would otherwise reopen at their stale offsets on re-include.
        if (_bodyNamesSystem == World.SolarSystem)
            return;
        _bodyNames.Clear();
        _bodyNamesSystem = World.SolarSystem;
    }

    bool PresentBodyLabel(CelestialBody body, Vector2 centre, float radius,
        float width, int font, Vector2 primaryCentre,
        float primaryGlowPx, float alpha, bool navigation, out Vector2 baseline,
        out float shownAlpha)
    {
        baseline = centre;
        shownAlpha = 0f;
        // Labels are hidden while presenting. Navigation labels keep their alpha, and others fade
        // by how close they sit to the view centre.
        float target = Presenting
            ? 0f
            : navigation ? alpha
            : alpha * BodyNameCentreAlpha(
                centre, _host.GetViewportRect().Size);
        _bodyNames.TryGetValue(body, out var name);
        // The side held last frame is reused as the starting point unless the name's motion has
        // expired.
        int opening = name?.Motion.Expired ?? true ? -1 : name!.Spot;
        int side = target >= .04f
            ? PlaceBodyLabelSide(centre, radius, width, font,
                primaryCentre, primaryGlowPx, opening)
            : -1;
        var to = side >= 0
            ? BodyLabelSpot(side, centre, radius, width, font)
            : centre;
        if (side >= 0)
        {
            var keepout = new Rect2(to.X, to.Y - font, width,
                font + MapPx(2f));
            // The nav target's label is dimmed against the HUD label keepout, while other labels
            // are dimmed against the nav rectangle; if dimming drops the alpha below 0.04, the
            // label is dropped.
            target *= body.Id == World.NavTargetBodyId
                ? HudLabelKeepoutAlpha(keepout)
                : NavRectKeepoutAlpha(keepout);
            if (target < .04f)
                side = -1;
        }
        if (side >= 0)
        {
            if (name == null)
            {
                name = new MapName();
                _bodyNames.Add(body, name);
            }
            // The last argument tells the motion that the label jumped to a different side than
            // the one it held.
            name.Motion.Present(
                ToVec(to - centre), target,
                name.Spot >= 0 && name.Spot != side);
            name.Spot = side;
        }
        // Returns true only when a side was placed this frame. An existing name still reports its
        // baseline and alpha so it can fade out.
        if (name == null) return false;
        // Measure with this frame's face before the next frame changes it.
        name.Font = font;
        name.Width = width;
        baseline = centre + ToGodot(name.Motion.DrawnOffset);
        shownAlpha = name.Motion.Alpha;
        return side >= 0;
    }

    /// <summary>
    /// Draws a label that lost its spot at the font and width it last had, until its alpha drops to
    /// 0.001 or below.
    /// </summary>
    void DrawRetiringBodyLabel(CelestialBody body, Vector2 centre)
    {
        if (!_bodyNames.TryGetValue(body, out var name)
            || name.Motion.Alpha <= .001f) return;
        DrawBodyName(body, centre + ToGodot(name.Motion.DrawnOffset),
            name.Font, name.Width, name.Motion.Alpha);
    }

    /// <summary>
    /// Hypothetical worlds use their own map name, while every other body's display name is
    /// localised.
    /// </summary>
    static string BodyMapName(CelestialBody body)
    {
        return HypotheticalWorld.IsHypothetical(body.DisplayName)
            ? HypotheticalWorld.MapName(body.DisplayName) : T(body.DisplayName);
    }
}
