using Godot;
using System;
using GarleZa;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GV = Godot.Vector2;

namespace GarleZa.Engine;

/// <summary>
/// The orbital map: Camera2D bookkeeping, drag-to-pan, the snap
/// targets, the closest-approach dots, and the circle/line map
/// primitives the HUD marker drawing reads.
/// </summary>
internal sealed partial class MapViewController
{
    /// <summary>Opens the orbit warp menu for a visible deep-space path under
    /// the tap. The dashed line is the reachable prediction; this only exposes
    /// the direct checkpoints GarleZa already warps to.</summary>
    private bool TryOpenDeepSpacePathWarpMenu(GV screenPos)
    {
        // A false result means no path was under the tap and no menu opened; the caller sees the
        // tap as unhandled.
        if (!TryFindDeepSpacePathTap(screenPos, out double closestTime, out Vec2D closestRelative))
        {
            return false;
        }

        // The warp is keyed to the active vessel's primary body, because the tap's time and offset
        // come from that vessel's own path. No pass record is attached.
        OpenOrbitTapWarpMenu(
            screenPos,
            closestTime,
            closestRelative,
            World.ActiveVessel.PrimaryBody.Id,
            nodeLeg: null);
        return true;
    }

    private bool ShowsDeepSpacePath(string vesselId)
    {
        // Only the nav target and the selected vessel get a route line. Every other vessel draws
        // none and cannot be tapped for one.
        return vesselId == World.NavTargetVesselId ||
            vesselId == _selectedVesselId;
    }

    /// <summary>The declared route as the craft itself will cross regions: one
    /// galaxy-frame bearing, clipped to the map. It is deliberately interstellar
    /// rather than a vessel-centred orbit prediction.</summary>
    private void DrawDeepSpacePath(
        GV from, Vec2D galaxyVelocity, Color color, GV view)
    {
        // The negated comparison also rejects NaN, so a zero or NaN velocity and a non-finite
        // start point all draw nothing.
        if (!(galaxyVelocity.LengthSquared > 0d) ||
            !float.IsFinite(from.X) || !float.IsFinite(from.Y))
        {
            return;
        }

        MapViewCamera cam = CurrentCamera();
        Vec2D screenDirection = cam.WorldDirToScreenDir(
            galaxyVelocity.Normalized());
        // Same NaN-rejecting form: a direction that projects to (near) zero on screen has no
        // bearing to draw.
        if (!(screenDirection.LengthSquared > 1.0e-20))
        {
            return;
        }

        Vec2D start = ToVec(from);
        Vec2D viewport = ToVec(view);
        // The ray length is the start's distance to the viewport centre plus the full diagonal.
        // That is enough to cross the whole view from any start, on or off screen. With a
        // 1920×1080 view and the start at the top-left corner, the length is about 1101 + 2203 =
        // 3304 px.
        Vec2D boundedRay = screenDirection.Normalized() *
            ((viewport * 0.5 - start).Length + viewport.Length);
        // The clip rectangle reaches 12 map px past each edge, so the line runs off screen instead
        // of ending on the border.
        float margin = MapPx(12f);
        if (!ClipLineToRect(
            start, start + boundedRay,
            -margin, -margin, view.X + margin, view.Y + margin,
            out double startFraction, out double endFraction))
        {
            return;
        }

        _deepSpacePathPoints[0] = ToGodot(start + boundedRay * startFraction);
        _deepSpacePathPoints[1] = ToGodot(start + boundedRay * endFraction);
        // The start fades by how far along the ray the visible part begins. Unclipped
        // (startFraction 0), the alpha is 0.6. With startFraction 0.25 and endFraction 0.5, t is
        // 0.5 and the alpha is 0.36. The far end is always 0.12.
        _deepSpacePathColours[0] = new Color(
            color, Mathf.Lerp(0.6f, 0.12f,
                (float)(startFraction / endFraction)));
        _deepSpacePathColours[1] = new Color(color, 0.12f);
        _painter.DrawPolylineColors(_deepSpacePathPoints, _deepSpacePathColours, MapPx(1.2f), true);
    }

    /// <summary>Closest approach and match-velocity markers for .InterstellarTransfer,
    /// on a time basis that carries across region boundaries.</summary>
    private void PrepareDeepSpaceAids(Func<Vec2D, GV> toScreen)
    {
        // Layout is current-only: a replacing commit re-lays out the whole tree
        // (and redraws), a clearing/previewing epoch draws nothing from the aids.
        _deepSpaceAid = default;
        _deepSpaceAidRects.Clear();

        WorldState world = World;
        // While presenting, or with no vessels, no aids are laid out.
        if (world is null || world.Vessels.Count == 0 || Presenting)
        {
            return;
        }

        Vessel vessel = world.ActiveVessel;
        string targetId = world.NavTargetVesselId;
        // Aids exist only for an interstellar active vessel with a nav target.
        if (targetId is null || !world.Galaxy.IsInterstellar(vessel.Id))
        {
            return;
        }
        if (!InterstellarFlightResolver.TryRelativeTarget(
            world, vessel, targetId,
            out Vec2D relative, out Vec2D galaxyVelocity, out bool targetInRegion))
        {
            return;
        }

#if GARLEZA_OTHER_VERSION // another version's planner phase: no planner or announcement here suppresses a deep-space icon
        // NavMarkerVisibility: a suppressed announcement draws nothing — no marker
        // (their labels share announcement text).
        if (ManeuverPlanForUi().NextMove ==
            ManeuverPhase.InterstellarAnnouncementIconSuppressed)
        {
            return;
        }
#endif

        (double closestTime, double closestRange) = DeepSpaceRendezvous.ClosestMoment(
            relative, galaxyVelocity);
        // A positive time means the closest approach is still ahead. Zero or negative means it is
        // now or already past.
        bool meaningfulClosePass = closestTime > 0.0;
        // When the pass is not ahead, the aid is kept only within 200 km (Match velocity is the
        // only path it can still take). Beyond 200 km, nothing is shown.
        if (!meaningfulClosePass && relative.Length > 200_000.0)
        {
            return;
        }
        // A closest approach beyond 1,000,000 km (1e9 m) shows no aid at all.
        if (closestRange > 1_000_000_000.0)
        {
            return;
        }

        Vec2D origin = ActivePositionInPrimaryFrame(vessel);
        Vec2D craftVelocity = InterstellarFlightResolver.GalaxyVelocity(world, vessel);
        string closestText = "Closest " +
            InterstellarReadout.FormatDistanceMetres(closestRange);
        double properAcceleration =
            InterstellarFlightResolver.MaximumProperAcceleration(vessel);
        DeepSpaceAid aid = new DeepSpaceAid { Shown = true };

        // Match velocity takes priority. It needs a pass within 200 km, a galaxyVelocity above 25
        // m/s, and a brake time from BrakeMoment. Without all three, the closest-pass marker is
        // used instead.
        if (closestRange <= 200_000.0 && galaxyVelocity.Length > 25.0 &&
            DeepSpaceRendezvous.BrakeMoment(
                relative, galaxyVelocity, properAcceleration) is { } brakeTime)
        {
            aid.Match = true;
            aid.WarpTime = world.EvalTime + brakeTime;
            // The warp offset is where the craft itself will be at brakeTime, extrapolated along
            // its own galaxy velocity from the current position.
            aid.WarpRel = origin + craftVelocity * brakeTime;
            aid.Point = toScreen(aid.WarpRel);
            aid.Title = Loc.T("Match velocity");
            aid.Detail = SignedCountdown(brakeTime) + " · " + closestText;
        }
        else
        {
            // The closest-pass marker only makes sense for a pass still ahead.
            if (!meaningfulClosePass)
            {
                return;
            }

            Vec2D relativeVelocity = craftVelocity - galaxyVelocity;
            aid.WarpTime = world.EvalTime + closestTime;
            aid.WarpRel = origin + craftVelocity * closestTime;
            // Point and TargetPass both start at the target's current offset. They advance over
            // the same closestTime with different velocities, so the marker draws a pair of
            // positions.
            aid.Point = toScreen(origin + relative + relativeVelocity * closestTime);
            aid.TargetPass = toScreen(origin + relative + galaxyVelocity * closestTime);
            aid.Title = closestText;
            aid.Detail = SignedCountdown(closestTime);
        }

        // Zoomed out to the galaxy view, the aid fades with the local-system alpha. At zero alpha,
        // or with a non-finite screen point, nothing is staged.
        aid.Alpha = GalaxyShown ?
            GalacticMapScale.LocalSystemAlpha(
                GalacticMapScale.LightYearsPerPixel(_metresPerPixel)) : 1.0f;
        if (aid.Alpha <= 0.0f || !float.IsFinite(aid.Point.X) || !float.IsFinite(aid.Point.Y))
        {
            return;
        }

        // The aid is staged before its keepout rect so the rect and the drawn marker always
        // describe the same aid.
        _deepSpaceAid = aid;
        Rect2 markerKeepout = NavMarkerKeepoutRect(aid.Point);
        float labelWidth = Mathf.Max(
            MapLabelFont.GetStringSize(
                aid.Title, HorizontalAlignment.Left, -1f,
                MapFont(11)).X,
            MapLabelFont.GetStringSize(
                aid.Detail, HorizontalAlignment.Left, -1f,
                MapFont(10)).X);
        // The keepout widens to cover the label: 21 map px for the marker plus the wider of the
        // title (11 pt) and detail (10 pt) lines. The height stays at the marker's own.
        markerKeepout.Size = new GV(
            Mathf.Max(markerKeepout.Size.X,
                MapPx(21f) +
                labelWidth),
            markerKeepout.Size.Y);
        _deepSpaceAidRects.Add(markerKeepout);
    }

    /// <summary>Draws the staged aid markers assembled by PrepareDeepSpaceAids.</summary>
    private void DrawDeepSpaceRendezvousMarkers()
    {
        // Shown is only set by PrepareDeepSpaceAids, so this draws exactly what was last laid out.
        if (!_deepSpaceAid.Shown)
        {
            return;
        }

        Color color = NavBurnColor;
        if (_deepSpaceAid.Match)
        {
            NavBracketMarker(
                NavMarkerSlot.MatchVelocity,
                _deepSpaceAid.Point,
                color,
                _deepSpaceAid.Title,
                _deepSpaceAid.Detail,
                _deepSpaceAid.Alpha,
                _deepSpaceAid.WarpTime,
                _deepSpaceAid.WarpRel,
                NavWarpKind.Burn);
        }
        else
        {
            NavMarker(NavMarkerSlot.ClosestPair, new NavMarkerSnapshot
            {
                Shape = NavMarkerShape.ClosestPair,
                Point = _deepSpaceAid.Point,
                Secondary = _deepSpaceAid.TargetPass,
                Tint = color,
                TitleColor = color,
                Title = _deepSpaceAid.Title,
                Detail = _deepSpaceAid.Detail,
                Alpha = _deepSpaceAid.Alpha,
                WarpKind = NavWarpKind.Pass,
                WarpTime = _deepSpaceAid.WarpTime,
                WarpRel = _deepSpaceAid.WarpRel,
            });
        }
    }

    /// <summary>Map-fill UV for a surface sample, applying the oriented cutout
    /// scale. <paramref name="angle"/> is the world longitude of the sample from
    /// the planet centre; <paramref name="localX"/>/<paramref name="localY"/> are
    /// the rotation-applied body-local offset and <paramref name="planarRadius"/>
    /// the planar map radius for the oriented variant (WLD-015). The rim inset
    /// keeps the blob's edge inside the texture so texture filtering
    /// never bleeds transparent texels into the limb.</summary>
    private static Vector2 BodyPictureUv(
        BodyPicture picture, double angle, double localX, double localY,
        double planarRadius, double rimInsetUv)
    {
        double cutout = picture.Cutout;
        // A missing, NaN or non-positive cutout falls back to 1, the full picture.
        if (!double.IsFinite(cutout) || cutout <= 0.0)
        {
            cutout = 1.0;
        }

        // The UV radius is half the cutout. With cutout 1, a sample at the map radius reaches the
        // texture edge (UV radius 0.5). With cutout 0.5, it reaches UV radius 0.25. The 1e-6 floor
        // keeps the scale non-zero.
        double scale = 0.5 * Math.Clamp(cutout, 1.0e-6, 1.0);
        double rotation = picture.RotationRad;
        if (picture.UsesPlanarMapping)
        {
            // Rotating by the negative of RotationRad undoes the picture's rotation, so the
            // texture turns with the body.
            double c = Math.Cos(-rotation);
            double s = Math.Sin(-rotation);
            double lx = localX * c - localY * s;
            double ly = localX * s + localY * c;
            double radius = scale * Math.Sqrt(lx * lx + ly * ly) / planarRadius;
            // The radial shrink pulls the sample in by the inset while keeping its direction. A
            // sample inside the inset collapses to the picture centre (0.5, 0.5) instead of
            // flipping through it.
            double clampRadius = radius > rimInsetUv
                ? (radius - rimInsetUv) / radius
                : 0.0;
            return new Vector2(
                (float)(0.5 + scale * clampRadius * lx / planarRadius),
                (float)(0.5 + scale * clampRadius * ly / planarRadius));
        }
        double localAngle = angle - rotation;
        // Longitude mapping puts every sample on one circle of UV radius scale minus inset. It
        // never goes below zero.
        double radialScale = Math.Max(scale - rimInsetUv, 0.0);
        return new Vector2(
            (float)(0.5 + radialScale * Math.Cos(localAngle)),
            (float)(0.5 + radialScale * Math.Sin(localAngle)));
    }

    /// <summary>The rim inset in UV for a map texture — shared by the fan and
    /// full-disc picture paths.</summary>
    private static double RimInsetUvFor(Texture2D texture)
    {
        return 0.0 / Math.Max(texture.GetWidth(), 1);
    }

    /// <summary>Whether the map body should draw the captured surface rather than
    /// the bodyTinted geometric fill: close enough that the art's detail is legible
    /// and the camera is off the body's centre — a through-the-body point has no
    /// unambiguous sample.</summary>
    private bool ShouldDrawDetailedSurface(
        CelestialBody body, Vec2D bodyOriginRel, float rPx,
        MapViewCamera cam, GV view)
    {
        // Bodies smaller than the threshold keep the plain disc.
        if (rPx < DetailedSurfaceMinBodyRadiusPx)
        {
            return false;
        }

        // MapBodyReadout: a surface-authority body suppresses the fill here and lets
        // the terrain load one tick behind, exactly as the close _render does.
        if (!ShouldDrawTerrain(body, rPx))
        {
            return false;
        }

        Vec2D focus = cam.Focus - bodyOriginRel;
        // A camera pulled far outside the body sees it as a small disc no matter the
        // pixel size, and a point below the window has nothing above it to sample.
        if (focus.LengthSquared <= body.Radius * body.Radius * 0.04)
        {
            return false;
        }

        double halfDiagonal = view.Length() * 0.5 * cam.MetresPerPixel;
        // The focus must be farther from the centre than half the view diagonal in metres, times
        // the margin. Otherwise the body's centre could be on screen and the horizon strip would
        // not cover it.
        return focus.Length > halfDiagonal * StarFocusMargin;
    }

    // One detailed pass draws the globe with the captured surface and then keeps
    // Orbiter's authored limb: the bodyTinted fill peeking through a limb cutout
    // windows to space, a Ridge overhang protrudes past the limb in the body's
    // dominant mean.
    //
    // A window is a trapezoid between the mask's guide lines, not a pie wedge: a
    // pie's two sides converge on the body's centre, and where one ring's window
    // sits beside another ring's protrusion that converging window cuts straight
    // through the protruding silhouette. The sides follow the same ring lines, so
    // each stays on their blob edge out past the limb and the geometry, feature and
    // roughen stay between them.
    private void DrawDetailedSurfaceBody(
        CelestialBody body, Vec2D bodyOriginRel, MapViewCamera cam, GV view,
        Color fill, Texture2D texture = null, BodyPicture picture = null)
    {
        // A zero-size render target has no area, so dividing by it produces
        // garbage. Early-outs keep the map guard-clean, mirroring other view helpers.
        if (fill.A <= 0.0f || view.X <= 0.0f || view.Y <= 0.0f)
        {
            return;
        }
        Vec2D focus = cam.Focus - bodyOriginRel;
        // Within 1 m of the centre the focus direction, and so the horizon angle, is undefined.
        if (focus.Length < 1.0)
        {
            return;
        }

        double focusAngle = Math.Atan2(focus.Y, focus.X);
        // This is the ratio of the half view diagonal in metres to the radius. The floor of 1 m
        // avoids dividing by a zero radius.
        double sinHorizon =
            (view.Length() * 0.5 * cam.MetresPerPixel) /
                Math.Max(body.Radius, 1.0);
        double halfArc = MapHorizonHalfAngleForViewport(
            body, _frameViewportWorld, bodyOriginRel, focusAngle, sinHorizon, cam.MetresPerPixel);
        // Below the body, the horizon is far enough around that the "arc" is the
        // whole way over the top.
        if (halfArc > Math.PI)
        {
            halfArc = Math.PI;
        }

        // Orbiter carves interiors between sampled guide rings, so adjacent
        // rings and polar caps cannot disagree; this is that with the model's
        // unit guide rings expanded by surface_normal * relief/2.
        var (arc, count) = BuildMapSurfaceArcSamples(
            body, bodyOriginRel, cam, view,
            focusAngle - halfArc, focusAngle + halfArc);
        // At least two samples are needed to form one segment of either the strip or the fan.
        if (count < 2)
        {
            return;
        }

        GV centre = ToGodot(cam.WorldToScreen(bodyOriginRel, ToVec(view)));

        // The captured surface has its dominant art mean under it, so a cutout
        // peeking through the limb shows the surface's colour and a sunlit
        // bodyTinted keeps that colour — the map's "mean of the captured art
        // blended with the bodyTinted", one dot per body. Untextured bodies keep
        // the palette colour.
        Color windowTint = texture == null
            ? fill
            : PlanetVisual.BlendedArtMean(
                    body.Id, picture, texture,
                    (float)(body.Radius / cam.MetresPerPixel), fill)
                with
            {
                A = fill.A,
            };
        // The body fill blends art into the mean on the far side of the altitude
        // hand-off, while derived passes keep their own far-side colour.
        bool drewStrip = BuildDetailedSurfaceStrip(arc, count, bodyOriginRel, cam, view);
        // When the strip cannot be built (view too deep for the radius), the fan from the body
        // centre draws the ground instead.
        if (drewStrip)
        {
            DrawDetailedSurfaceStrip(windowTint);
        }
        else
        {
            DrawMapArcFan(arc.Points, count, centre, windowTint);
        }
        DrawMapCarvedInteriors(
            body, arc.Angles, arc.Chain, count, bodyOriginRel, cam, view,
            windowTint, closed: false);
        DrawMapAuthoredOverhangs(
            body, arc.Angles, arc.Chain, count,
            bodyOriginRel, cam, view, windowTint,
            texture, picture, closed: false);

        // The map draws the captured surface over the body's disc — only when the
        // right-eye hand-off is past, matching the close path's texture domain.
        if (texture != null && picture != null)
        {
            // The UV buffer only grows. Entries past count are left over from earlier frames and
            // are never read.
            if (_discUvs.Length < count)
            {
                _discUvs = new GV[count];
            }

            double uvPlanarRadius = Math.Max(body.MaxSurfaceRadius, 1.0);
            double insetUv = RimInsetUvFor(texture);
            for (int index = 0; index < count; index++)
            {
                _discUvs[index] = BodyPictureUv(
                    picture, arc.Angles[index],
                    arc.LocalX[index], arc.LocalY[index],
                    uvPlanarRadius, insetUv);
            }

            float rPx = (float)(body.Radius / cam.MetresPerPixel);
            // The strip's inner UVs are derived from the outer UVs just written into _discUvs, so
            // this must follow the loop.
            if (drewStrip)
            {
                BuildDetailedSurfaceStripUvs(arc, count, _discUvs);
                DrawDetailedSurfaceStripPictures(
                    body.Id, picture, rPx, fill.A, texture);
            }
            else
            {
                DrawMapPictureFans(
                    body.Id, picture, rPx, centre,
                    arc.Points, _discUvs, count,
                    closed: false, fill.A, texture);
            }
        }

        DrawMapMaterialCuts(
            body, bodyOriginRel, cam, view, windowTint, texture, picture);
    }

    /// <summary>The finite ground-to-horizon strip: exact outer guide samples
    /// paired with corresponding inner guide samples one relief depth toward the
    /// centre. Both endpoints come from the same <see cref="CelestialBody.SurfaceRadius"/>
    /// field, so the area between them is by construction the area between the
    /// guide lines — no wedge stands in for it.</summary>
    private bool BuildDetailedSurfaceStrip(
        DetailedArc arc, int count, Vec2D bodyOriginRel,
        MapViewCamera cam, GV view)
    {
        // Margin matches the SurfaceQuadtree residual-LOD cover: above the local
        // altitude window it draws material as flat-shaded surface nodes at the
        // exact integrated radius, so the map must reserve at least as much
        // outward room at EVERY sampled guide ring or wherever that terrain peaks
        // pokes past the strip into the body interior.
        double depth = (view.Length() + 400.0) * cam.MetresPerPixel;
        double minRadius = double.PositiveInfinity;
        for (int index = 0; index < count; index++)
        {
            minRadius = Math.Min(minRadius, arc.Radii[index]);
        }

        // A centre inside the inner guide line has no annulus to draw.
        if (!double.IsFinite(minRadius) || depth * 2.0 >= minRadius)
        {
            return false;
        }

        EnsureDetailedSurfaceStripBuffers(count);
        // Stored for BuildDetailedSurfaceStripUvs, which must shrink its UVs by this same depth.
        _surfaceStripDepthMetres = depth;
        // This holds the reciprocal of cam.MetresPerPixel, so multiplying by it turns metres into
        // pixels.
        double metresPerPixel = 1.0 / cam.MetresPerPixel;
        double cos = Math.Cos(cam.Angle);
        double sin = Math.Sin(cam.Angle);
        double halfW = view.X * 0.5;
        double halfH = view.Y * 0.5;
        double originX = bodyOriginRel.X - cam.Focus.X;
        double originY = bodyOriginRel.Y - cam.Focus.Y;

        // The outer guide points are the arc polyline itself; only the inner line
        // is computed here — the generic map body-area renderer used by other
        // surfaces is unchanged. Both rings pass through the same projection, so
        // the pair never skews with the wrap.
        for (int index = 0; index < count; index++)
        {
            double radius = arc.Radii[index];
            // Each inner point moves toward the centre by depth metres along its own radius.
            // Radius 100,000 m with depth 26,030 m gives a factor of about 0.74.
            double scale = (radius - depth) / radius;
            double dx = (originX + arc.LocalX[index] * scale) * metresPerPixel;
            double dy = (originY + arc.LocalY[index] * scale) * metresPerPixel;
            // Vertices interleave: even slots hold the outer point and odd slots its inner twin.
            // The index pattern relies on this layout.
            _surfaceStripVerts[index * 2] = arc.Points[index];
            _surfaceStripVerts[index * 2 + 1] = new GV(
                (float)(halfW + dx * cos - dy * sin),
                (float)(halfH + dx * sin + dy * cos));
        }

        return true;
    }

    private void EnsureDetailedSurfaceStripBuffers(int count)
    {
        // The index pattern depends only on count, so the buffers are rebuilt only when count
        // changes.
        if (_surfaceStripSampleCount == count)
        {
            return;
        }

        _surfaceStripSampleCount = count;
        _surfaceStripVerts = new GV[count * 2];
        _surfaceStripUvs = new GV[count * 2];
        _surfaceStripCols = new Color[count * 2];
        // Each segment between two samples is one quad split into two triangles, so 6 indices per
        // segment.
        _surfaceStripIndices = new int[(count - 1) * 6];
        int cursor = 0;
        for (int segment = 0; segment < count - 1; segment++)
        {
            // For samples s and s+1, the triangles are (outer s, outer s+1, inner s+1) and (outer
            // s, inner s+1, inner s).
            int outer = segment * 2;
            int inner = outer + 2;
            // Pair (segment, segment + 1) with this ring's inner twin.
            _surfaceStripIndices[cursor++] = outer;
            _surfaceStripIndices[cursor++] = inner;
            _surfaceStripIndices[cursor++] = inner + 1;
            _surfaceStripIndices[cursor++] = outer;
            _surfaceStripIndices[cursor++] = inner + 1;
            _surfaceStripIndices[cursor++] = outer + 1;
        }
    }

    private void DrawDetailedSurfaceStrip(Color fill)
    {
        // The colour array is shared with the textured passes, which overwrite it with a white
        // tint. It must be refilled before every flat draw.
        for (int index = 0; index < _surfaceStripCols.Length; index++)
        {
            _surfaceStripCols[index] = fill;
        }

        RenderingServer.CanvasItemAddTriangleArray(
            CanvasRid, _surfaceStripIndices, _surfaceStripVerts, _surfaceStripCols);
    }

    /// <summary>Generic picture coordinates for a strip: its outer ring carries the
    /// exact body UVs the wedge used, the inner ring those UVs pulled linearly
    /// toward the picture centre by the normalized depth — the same radial term
    /// <see cref="BodyPictureUv"/> applies, so texture and terrain agree.</summary>
    private void BuildDetailedSurfaceStripUvs(
        DetailedArc arc, int count, GV[] outerUvs)
    {
        for (int index = 0; index < count; index++)
        {
            GV uv = outerUvs[index];
            // This is the same factor as in BuildDetailedSurfaceStrip, so each inner UV lands
            // where its inner vertex does. It reads the depth stored by that call in the same
            // frame.
            double factor =
                (arc.Radii[index] - _surfaceStripDepthMetres) / arc.Radii[index];
            _surfaceStripUvs[index * 2] = uv;
            _surfaceStripUvs[index * 2 + 1] = new GV(
                0.5f + (uv.X - 0.5f) * (float)factor,
                0.5f + (uv.Y - 0.5f) * (float)factor);
        }
    }

    /// <summary>The finite-strip counterpart of <see cref="DrawMapPictureFans"/>:
    /// detailed-DDS blend pieces then main-material remainder over the same
    /// geometry, both textured at <paramref name="alpha"/>.</summary>
    private void DrawDetailedSurfaceStripPictures(
        string bodyId, BodyPicture picture, float rPx, float alpha,
        Texture2D mainTexture)
    {
        // With no surface picture, or no texture for it, the weight stays 0 and only the main
        // texture draws, at full alpha.
        float detailWeight = 0.0f;
        Texture2D detail = null;
        if (picture.HasSurfacePicture)
        {
            detail = BodyArtBinder.SurfacePictureTextureFor(bodyId, picture);
            if (detail != null)
            {
                detailWeight = (float)
                    PictureFadePolicy.SurfaceBlend(picture, rPx);
            }
        }

        if (detail != null && detailWeight > 0.0f)
        {
            DrawDetailedSurfaceStripTextured(detail, alpha);
        }

        // The main texture draws over the detail at alpha × (1 − weight). At weight 0.3, detail is
        // at alpha and main at 0.7 alpha. At weight 1 or above, main is skipped.
        if (detailWeight < 1.0f)
        {
            DrawDetailedSurfaceStripTextured(
                mainTexture, alpha * (1.0f - detailWeight));
        }
    }

    private void DrawDetailedSurfaceStripTextured(
        Texture2D texture, float alpha)
    {
        // A zero-alpha pass is skipped rather than submitted.
        if (alpha <= 0.0f)
        {
            return;
        }

        Color tint = new Color(1.0f, 1.0f, 1.0f, alpha);
        for (int index = 0; index < _surfaceStripCols.Length; index++)
        {
            _surfaceStripCols[index] = tint;
        }

        RenderingServer.CanvasItemAddTriangleArray(
            CanvasRid, _surfaceStripIndices, _surfaceStripVerts,
            _surfaceStripCols, _surfaceStripUvs,
            null, null, texture.GetRid());
    }

    /// <summary>The bodyTinted high-altitude hand-off colour under the textured
    /// surface: a fan from the body centre to the view diagonal, filled then
    /// textured. Orbiter's map draws the captured surface over the body's disc —
    /// only where the cutout sky shows through is the bodyTinted float visible.</summary>
    private void DrawBodyInteriorFill(
        CelestialBody body, Vec2D bodyOriginRel, MapViewCamera cam,
        GV view, Color fill, Texture2D texture, BodyPicture picture)
    {
        if (fill.A <= 0.0f || view.X <= 0.0f || view.Y <= 0.0f)
        {
            return;
        }
        GV centre = ToGodot(cam.WorldToScreen(bodyOriginRel, ToVec(view)));
        // The quad extends 4 px past every viewport edge so the fan covers the border pixels.
        _interiorQuadPts[0] = new GV(-4f, -4f);
        _interiorQuadPts[1] = new GV(view.X + 4f, -4f);
        _interiorQuadPts[2] = new GV(view.X + 4f, view.Y + 4f);
        _interiorQuadPts[3] = new GV(-4f, view.Y + 4f);

        DrawMapFan(centre, _interiorQuadPts, fill);
        if (texture == null || picture == null)
        {
            return;
        }

        double planarRadius = Math.Max(body.MaxSurfaceRadius, 1.0);
        Vec2D viewport = ToVec(view);
        for (int index = 0; index < 4; index++)
        {
            // UVs come from the world point under each screen corner, so the texture follows
            // camera rotation and zoom.
            Vec2D worldPoint = cam.ScreenToWorld(
                ToVec(_interiorQuadPts[index]), viewport);
            _interiorQuadUvs[index] = InteriorPictureUv(
                picture, worldPoint - bodyOriginRel, planarRadius);
        }

        float rPx = (float)(body.Radius / cam.MetresPerPixel);
        DrawMapPictureFans(
            body.Id, picture, rPx, centre,
            _interiorQuadPts, _interiorQuadUvs, count: 4,
            closed: true, fill.A, texture);
    }

    /// <summary>
    /// Unlike BodyPictureUv, there is no rim inset and no clamp: corners beyond the map radius map
    /// outside 0..1. With cutout 1, a corner at twice planarRadius gives u = 1.5.
    /// </summary>
    private static Vector2 InteriorPictureUv(
        BodyPicture picture, Vec2D local, double planarRadius)
    {
        double cutout = picture.Cutout;
        if (!double.IsFinite(cutout) || cutout <= 0.0)
        {
            cutout = 1.0;
        }

        double scale = 0.5 * Math.Clamp(cutout, 1.0e-6, 1.0);
        double rotation = picture.RotationRad;
        double c = Math.Cos(-rotation);
        double s = Math.Sin(-rotation);
        double lx = local.X * c - local.Y * s;
        double ly = local.X * s + local.Y * c;
        return new Vector2(
            (float)(0.5 + scale * lx / planarRadius),
            (float)(0.5 + scale * ly / planarRadius));
    }

    /// <summary>Textured full-size surface over a hole-free outline: blend-region
    /// DDS pieces where present, main-material remainder over the same geometry.</summary>
    private void DrawMapPictureFans(
        string bodyId, BodyPicture picture, float rPx, GV centre,
        GV[] verts, GV[] uvs, int count, bool closed,
        float alpha, Texture2D mainTexture)
    {
        float detailWeight = 0f;
        Texture2D detail = null;
        if (picture.HasSurfacePicture)
        {
            detail = BodyArtBinder.SurfacePictureTextureFor(bodyId, picture);
            if (detail != null)
            {
                detailWeight = (float)
                    PictureFadePolicy.SurfaceBlend(picture, rPx);
            }
        }

        if (detail != null && detailWeight > 0.0f)
        {
            DrawMapFanTextured(
                centre, verts, uvs, count,
                new Color(1f, 1f, 1f, alpha), closed, detail);
        }

        if (detailWeight < 1f)
        {
            DrawMapFanTextured(
                centre, verts, uvs, count,
                new Color(1f, 1f, 1f, alpha * (1f - detailWeight)),
                closed, mainTexture);
        }
    }

    private static GV[] BuildMapPictureUnitCircle()
    {
        // Built once, with MapPictureDiscSegments evenly spaced unit directions starting at angle
        // 0.
        var points = new GV[MapPictureDiscSegments];
        for (int index = 0; index < points.Length; index++)
        {
            float angle = 2.0f * Mathf.Pi * index / points.Length;
            points[index] = new GV(
                (float)Math.Cos(angle), (float)Math.Sin(angle));
        }

        return points;
    }

    /// <summary>Exact-circle map rendering shared by rendered bodies and unmapped
    /// asteroids. A mapped body draws the full-size art; an unmapped asteroid draws
    /// the rock material the close surface fringe uses, at its authored rotation.</summary>
    private void DrawMapPictureDisc(
        CelestialBody body, Vec2D bodyOriginRel, MapViewCamera camera,
        GV view, Texture2D mainTexture, BodyPicture picture, float rPx, Color fill)
    {
        // Planar mapping measures against MaxSurfaceRadius; longitude mapping measures against
        // Radius. Both are floored at 1 m.
        double planarRadius = picture.UsesPlanarMapping
            ? Math.Max(body.MaxSurfaceRadius, 1.0)
            : Math.Max(body.Radius, 1.0);
        GV centre = ToGodot(camera.WorldToScreen(bodyOriginRel, ToVec(view)));
        float pixelRadius = (float)(planarRadius / camera.MetresPerPixel);
        double insetUv = RimInsetUvFor(mainTexture);

        for (int index = 0; index < MapPictureDiscSegments; index++)
        {
            GV unit = MapPictureUnitCircle[index];
            // Directions go through the camera so the disc turns with camera rotation. The UVs
            // stay in body space.
            Vec2D screen = camera.WorldDirToScreenDir(
                new Vec2D(unit.X, unit.Y));
            _mapPictureDiscVerts[index] = centre +
                new GV((float)screen.X * pixelRadius,
                    (float)screen.Y * pixelRadius);
            // This is the same angle the unit point was built from, passed as the sample's
            // longitude.
            float angle = 2.0f * Mathf.Pi * index / MapPictureDiscSegments;
            _mapPictureDiscUvs[index] = BodyPictureUv(
                picture, angle,
                unit.X * planarRadius, unit.Y * planarRadius,
                planarRadius, insetUv);
        }

        // Only longitude-mapped bodies get the tinted underfill and the rim line. Planar bodies
        // draw the texture alone.
        if (!picture.UsesPlanarMapping)
        {
            Color windowTint = PlanetVisual.BlendedArtMean(
                body.Id, picture, mainTexture, rPx, fill);
            windowTint.A = fill.A;
            DrawMapFan(centre, _mapPictureDiscVerts, windowTint);
        }

        float detailWeight = 0f;
        Texture2D detail = null;
        if (picture.HasSurfacePicture)
        {
            detail = BodyArtBinder.SurfacePictureTextureFor(body.Id, picture);
            if (detail != null)
            {
                detailWeight = FullDiscSurfaceBlendAt(picture, rPx);
            }
        }

        if (detail != null && detailWeight > 0.0f)
        {
            DrawMapFanTextured(
                centre, _mapPictureDiscVerts, _mapPictureDiscUvs,
                MapPictureDiscSegments,
                new Color(1f, 1f, 1f, fill.A), closed: true, detail);
        }

        if (detailWeight < 1.0f)
        {
            DrawMapFanTextured(
                centre, _mapPictureDiscVerts, _mapPictureDiscUvs,
                MapPictureDiscSegments,
                new Color(1f, 1f, 1f, fill.A * (1f - detailWeight)),
                closed: true, mainTexture);
        }

        if (!picture.UsesPlanarMapping)
        {
            // The rim repeats the first vertex at the end to close the loop, so the rim array
            // holds one more point than the disc.
            Array.Copy(_mapPictureDiscVerts, _mapPictureRimPoints, MapPictureDiscSegments);
            _mapPictureRimPoints[MapPictureDiscSegments] = _mapPictureRimPoints[0];
            Color rimMean = PlanetVisual.BlendedArtMean(
                body.Id, picture, mainTexture, rPx, fill);
            // The rim uses the blended art mean at 60% of the fill alpha.
            _mapPictureRimColor[0] = new Color(
                rimMean.R, rimMean.G, rimMean.B, fill.A * 0.6f);
            RenderingServer.CanvasItemAddPolyline(
                CanvasRid, _mapPictureRimPoints, _mapPictureRimColor, MapPx(1.3f), true);
        }
    }

    /// <summary>Optional map-only arrangement of the same declared per-body
    /// full-disc crossfade the close look uses — one generic rule on the close
    /// look's own draw-pixel proxy (MapPictureDiscProxyPx derives it: the exact
    /// circle's pixel radius), no per-body or per-scene branch (PIC-017). A body
    /// without the opt-in keeps the authored far picture over its whole disc.</summary>
    private static float FullDiscSurfaceBlendAt(BodyPicture picture, float rPx)
    {
        return (float)PictureFadePolicy.SurfaceBlend(picture, rPx);
    }

    /// <summary>Sampled in the body's own Cartesian plane: the runtime artwork
    /// window is authored the same way, so round and cometary outlines stay
    /// concentric with it instead of sharing only a bounding square.</summary>
    private void DrawMapPlanarMaterialPicture(
        CelestialBody body, Vec2D bodyOriginRel, MapViewCamera camera,
        GV view, Texture2D texture, BodyPicture picture, float alpha)
    {
        double cutout = Math.Clamp(picture.Cutout, 1.0e-6, 1.0);
        // The half extent comes from the base mask when there is one. Otherwise it is
        // MaxSurfaceRadius divided by the cutout, so radius 1,000 m with cutout 0.5 gives a 2,000
        // m half extent.
        double halfExtent = body.MaterialField?.BaseMask?.HalfExtentMetres
            ?? Math.Max(body.MaxSurfaceRadius, 1.0) / cutout;
        double cosine = Math.Cos(picture.RotationRad);
        double sine = Math.Sin(picture.RotationRad);
        Vec2D viewport = ToVec(view);
        _mapMaterialVerts[0] = MapMaterialCorner(
            camera, bodyOriginRel, viewport, -halfExtent, -halfExtent, cosine, sine);
        _mapMaterialVerts[1] = MapMaterialCorner(
            camera, bodyOriginRel, viewport, halfExtent, -halfExtent, cosine, sine);
        _mapMaterialVerts[2] = MapMaterialCorner(
            camera, bodyOriginRel, viewport, halfExtent, halfExtent, cosine, sine);
        _mapMaterialVerts[3] = MapMaterialCorner(
            camera, bodyOriginRel, viewport, -halfExtent, halfExtent, cosine, sine);

        var tint = new Color(1f, 1f, 1f, alpha);
        for (int index = 0; index < _mapMaterialCols.Length; index++)
        {
            _mapMaterialCols[index] = tint;
        }

        RenderingServer.CanvasItemAddTriangleArray(
            CanvasRid, MapMaterialIndices, _mapMaterialVerts,
            _mapMaterialCols, _mapMaterialUvs, null, null, texture.GetRid());
    }

    private static GV MapMaterialCorner(
        MapViewCamera camera, Vec2D bodyOriginRel, Vec2D viewport,
        double x, double y, double cosine, double sine)
    {
        // The corners rotate by +RotationRad while BodyPictureUv unrotates by −RotationRad, so the
        // plate and the disc UVs agree on orientation.
        Vec2D local = new Vec2D(
            x * cosine - y * sine,
            x * sine + y * cosine);
        return ToGodot(camera.WorldToScreen(bodyOriginRel + local, viewport));
    }
}
