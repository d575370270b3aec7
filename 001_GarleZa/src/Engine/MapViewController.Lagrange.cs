/*
 * Draws two kinds of map overlay: names for retained and procedural stars, and the Lagrange points
 * of each body and its primary. For each pair, TryLagrangePair fades it in by on-screen separation
 * and fills a five-slot buffer with the points. DrawLagrangeRegions then draws a shaded relief
 * mesh of the potential around each point, and DrawLagrangePoints draws the symbols and labels.
 * Label placement fills _lagrangeHits in draw order, and TryOpenLagrangePoint reads those same
 * hits for taps. _lagrangeMarkers persist across frames and are faded and pruned by
 * StepLagrangeMarkerFades; the lock helpers choose a point near the camera focus using
 * CameraLockMotion.
 */
using Godot;
using System;
using System.Collections.Generic;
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
    /// Walks every retained name and places each one at its galactic anchor plus its animated
    /// offset. Procedural star names face extra gates before drawing, and the ones that pass are
    /// counted for the perf probe.
    /// </summary>
    private void DrawStarNames()
    {
        foreach (var name in _starNames.Values)
        {
            // Names that have faded to nothing cost no drawing.
            if (name.Motion.Alpha <= 0.001f) continue;
            if (name.ProceduralId is { } procedural)
            {
                // A star owned by the preview is labelled there instead, unless this name is the
                // remote root label for the same procedural id.
                if (PreviewOwnsStar(procedural) && (_remoteRootLabel is not { } root
                    || root.ProceduralId != procedural))
                    continue;
                // Only names already fading out are rechecked: their candidate's alpha times the
                // star point's brightness-based opacity must reach 0.3, or the leaving label is
                // dropped at once.
                if (name.Motion.Target <= 0f
                    && _proceduralLabelIndices.TryGetValue(procedural, out int index))
                {
                    var candidate = _proceduralLabelCandidates[index];
                    if (candidate.Alpha * StarPointOpacity(GeneratedStars.Appearance(candidate.Sample).Brightness) < 0.3f)
                        continue;
                }
                _proceduralLabelsDrawn++;
            }
            // Anchored to its star in galactic units, so the view's grid of re-centring can
            // never slide the label off the point it names.
            Vector2 place = _galacticOffsetToScreen(
                name.AnchorLightYears, name.AnchorMetres) + ToGodot(name.Motion.DrawnOffset);
            DrawRetainedName(name, place);
        }
        // Closes the retained-name frame after every name has been offered, so names not drawn
        // this pass can be handled by that step.
        EndRetainedNameFrame();
        PerfProbe.Count("MapView.proceduralStarLabels", _proceduralLabelsDrawn);
    }

    /// <summary>
    /// Builds triangle indices for a (cells+1)×(cells+1) row-major vertex grid, two triangles per
    /// cell. For cells = 2 there are 3×3 vertices; cell (0,0) yields 0,1,3 and 1,4,3, and the array
    /// holds 24 indices.
    /// </summary>
    private static int[] BuildGridIndices(int cells)
    {
        int[] indices = new int[cells * cells * 6];
        int o = 0;
        for (int y = 0; y < cells; y++)
            for (int x = 0; x < cells; x++)
            {
                int i = y * (cells + 1) + x;
                indices[o++] = i; indices[o++] = i + 1; indices[o++] = i + cells + 1;
                indices[o++] = i + 1; indices[o++] = i + cells + 2; indices[o++] = i + cells + 1;
            }
        return indices;
    }

    /// <summary>
    /// Resolves the body's primary and returns false when there is none, when either body is
    /// filtered out, or when the body is off the presented stage. It also fails when the pair is
    /// too close on screen to show or when the bodies overlap; otherwise it fills points and the
    /// fade alpha.
    /// </summary>
    private bool TryLagrangePair(CelestialBody body, double time, double pxPerM, Span<LagrangePoint> points,
                                 out CelestialBody primary, out OrbitState p, out OrbitState s, out float alpha)
    {
        // Outs start at defaults so every early return leaves them defined.
        p = s = default; alpha = 0f;
        CelestialBody parent = LagrangeTarget.PrimaryOf(body);
        if (parent is null) { primary = null; return false; }
        primary = parent;
        float filter = Math.Min(BodyFilterFade(body), BodyFilterFade(primary));
        if (filter <= 0f || !OnPresentedStage(body)) return false;
        p = primary.StateAtTime(time, World.BodyMotion);
        s = body.StateAtTime(time, World.BodyMotion);
        double separation = (s.Position - p.Position).Length;
        // Alpha ramps up as the pair's separation in pixels grows from LagrangeRouteFadeToPx map
        // px to 200 map px, scaled by the weaker body filter fade.
        alpha = filter * Smooth(MapPx(LagrangeRouteFadeToPx), MapPx(200f), (float)(separation * pxPerM));
        // When the separation is within the sum of the radii the bodies touch, and the points
        // would sit inside them.
        if (alpha <= 0f || separation <= primary.Radius + body.Radius) return false;
        // s is replaced by the secondary centre, which also yields the mu used for the points;
        // callers measure separation to this centre, not to the body itself.
        s = LagrangeTarget.SecondaryCentre(World.SolarSystem, World.Gravity, body, time, World.BodyMotion, out double mu);
        return LagrangePoints.TryCalculate(p, s, World.EffectiveMu(primary), mu, points);
    }

    /// <summary>
    /// Secondary's share of the pair's combined mu. With mu values in a 1:81 ratio
    /// (secondary:primary) this gives 1/82 ≈ 0.0122.
    /// </summary>
    private double MassFraction(CelestialBody primary, CelestialBody secondary) =>
        World.EffectiveMu(secondary) / (World.EffectiveMu(primary) + World.EffectiveMu(secondary));

    /// <summary>
    /// Radius of a point's basin, in the Hill-radius form separation·cbrt(fraction/3). For
    /// separation 1000 and fraction 0.003, cbrt(0.001) = 0.1 gives 100; numbers up to 2 (L1, L2)
    /// get 60, and L3 to L5 get 100.
    /// </summary>
    private static double LagrangeRegionRadius(int number, double separation, double fraction)
    {
        double crossing = separation * Math.Cbrt(fraction / 3d);
        if (number > 2) return crossing;
        return crossing * 0.6;
    }

    /// <summary>
    /// Regions fade in as their on-screen radius grows from 35 to 320 map px on a log scale.
    /// </summary>
    private float LagrangeRegionAlpha(double radius, double pxPerM) =>
        LogSmooth(MapPx(35f), MapPx(320f), radius * pxPerM);

    /// <summary>The points' shared rendering scale: they trail off as the basin opens, so the symbol does
    /// not grow into a clutter of overlapping glyphs around the parent.</summary>
    private float LagrangeSymbolFade(double radius, double pxPerM) =>
        1f - LogSmooth(MapPx(30f), MapPx(LagrangeRouteFadeToPx), radius * pxPerM);

    /// <summary>Pixel size is log-spaced: low ranges need several distinct values and high
    /// ranges need a finer late step.</summary>
    private static float LogSmooth(float from, float to, double value)
    {
        // The negated comparison also rejects NaN, and it keeps zero or negative values away from
        // the logarithm.
        if (!(value > 0d)) return 0f;
        // Maps all three values to logs first, so the geometric mean sqrt(from·to) lands at the
        // middle of Smooth's input range.
        return Smooth(Mathf.Log(from), Mathf.Log(to), (float)Math.Log(value));
    }

    private bool IsSelectedLagrange(CelestialBody primary, CelestialBody secondary, int number)
    {
        // A match needs the primary, the secondary and the point number to all agree.
        LagrangeTarget selected = World.Navigation.LagrangeTarget;
        return selected is not null && selected.PrimaryId == primary.Id
            && selected.SecondaryId == secondary.Id && selected.Number == number;
    }

    /// <summary>
    /// Draws a relief mesh for each of a pair's points whose basin is large enough on screen. It
    /// runs only under patched conics, outside presentation, and when the lagrangePoints category
    /// is shown.
    /// </summary>
    private void DrawLagrangeRegions(double time, Vec2D activeOrigin, double pxPerM, Vector2 view,
                                     Func<Vec2D, Vector2> toScreen)
    {
        if (World.GravityModel != GravityModel.PatchedConics || Presenting ||
            HiddenBodyCategories.Contains("lagrangePoints")) return;
        // One five-slot buffer on the stack, refilled for each body by TryCalculate.
        Span<LagrangePoint> points = stackalloc LagrangePoint[5];
        var view_rect = new Rect2(Vector2.Zero, view);
        foreach (var body in World.SolarSystem.Bodies)
        {
            if (!TryLagrangePair(body, time, pxPerM, points, out CelestialBody primary, out OrbitState p, out OrbitState s, out float alpha))
                continue;
            double fraction = MassFraction(primary, body);
            double separation = (s.Position - p.Position).Length;
            foreach (var point in points)
            {
                double radius = LagrangeRegionRadius(point.Number, separation, fraction);
                float fade = alpha * LagrangeRegionAlpha(radius, pxPerM);
                // Regions under 2% opacity are skipped before any projection work.
                if (fade < 0.02f) continue;
                Vector2 centre = toScreen(point.State.Position - activeOrigin);
                float diameter = (float)(radius * pxPerM);
                // The view is grown by the region's pixel radius so a basin whose centre is just
                // off screen still draws its visible part.
                if (!view_rect.Grow(diameter).HasPoint(centre)) continue;
                bool selected = IsSelectedLagrange(primary, body, point.Number);
                DrawLagrangeRegion(point.State.Position, activeOrigin, p, s, fraction, radius,
                    diameter, new Color(OrbitColourFor(body), fade * (selected ? 1f : 0.45f)), toScreen);
            }
        }
    }

    /// <summary>
    /// Samples the rotating-frame effective potential of the restricted three-body problem over a
    /// square grid of half-side radius around the point. Heights are normalised and compressed into
    /// pixel relief, then the grid is tilted and perspective-projected. It is shaded by a light
    /// direction, filled as triangles, and overlaid with row and column polylines.
    /// </summary>
    private void DrawLagrangeRegion(Vec2D point, Vec2D activeOrigin, OrbitState primary, OrbitState secondary,
                                    double fraction, double radius, float radiusPx, Color colour,
                                    Func<Vec2D, Vector2> toScreen)
    {
        // The point relative to activeOrigin, which is the space toScreen expects.
        Vec2D barycentre = point - activeOrigin;
        Vec2D primaryToSecondary = secondary.Position - primary.Position;
        double separation = primaryToSecondary.Length;
        Vec2D xAxis = primaryToSecondary / separation;
        // The sign of relative position × relative velocity gives the orbit's turning sense, so
        // yAxis always points toward the secondary's direction of travel.
        double side = primaryToSecondary.Cross(secondary.Velocity - primary.Velocity) >= 0 ? 1d : -1d;
        Vec2D yAxis = new Vec2D(-xAxis.Y, xAxis.X) * side;
        // Lies at fraction of the way from primary to secondary; with fraction 0.01 that is 1%
        // along.
        var centreOfMass = primary.Position + primaryToSecondary * fraction;
        double Potential(Vec2D offset)
        {
            var from_cm = point + offset - centreOfMass;
            double x = from_cm.Dot(xAxis) / separation, y = from_cm.Dot(yAxis) / separation;
            // In separation units the primary sits at x = −fraction and the secondary at x = 1 −
            // fraction.
            double primaryDistance = Math.Sqrt((x + fraction) * (x + fraction) + y * y);     // nondim
            double secondaryDistance = Math.Sqrt((x - 1 + fraction) * (x - 1 + fraction) + y * y);     // nondim
            // Effective potential −(1−μ)/r1 − μ/r2 − (x²+y²)/2; the 1e-9 floor keeps a sample
            // landing on a body centre from dividing by zero.
            return -(1d - fraction) / Math.Max(primaryDistance, 1e-9) - fraction / Math.Max(secondaryDistance, 1e-9) - 0.5 * (x * x + y * y);
        }
        // Heights are taken relative to the point itself, so the mesh centre sits at zero relief.
        double level = Potential(Vec2D.Zero);
        int size = LagrangeGridCells;
        double limit = 0;
        for (int gy = 0; gy <= size; gy++)
            for (int gx = 0; gx <= size; gx++)
            {
                // Grid indices 0..size map linearly to −radius..+radius; for size 4, gx = 0, 2 and
                // 4 give −r, 0 and +r.
                double x = (2d * gx / size - 1) * radius, y = (2d * gy / size - 1) * radius;
                double height = Potential(xAxis * x + yAxis * y) - level;     // nondim
                _lagrangeGridHeights[gy * (size + 1) + gx] = height;
                // Only samples inside the inscribed circle set the normalising limit; corners may
                // exceed it and are capped below.
                if (Math.Sqrt(x * x + y * y) <= radius) limit = Math.Max(limit, Math.Abs(height));
            }
        for (int index = 0; index < _lagrangeGridHeights.Length; index++)
        {
            // A flat field with limit 0 yields zero relief everywhere.
            double unit = limit > 0 ? _lagrangeGridHeights[index] / limit : 0;
            // Example: unit 1 gives 0.75·radiusPx; unit 2 is capped at 1.6^0.75 ≈ 1.42, giving ≈
            // 1.07·radiusPx; unit −0.5 gives ≈ −0.45·radiusPx.
            _lagrangeGridHeights[index] = Math.Sign(unit) * Math.Pow(Math.Min(Math.Abs(unit), 1.6), 0.75)
                * radiusPx * 0.75;     // px relief, flattened at the rim, steepened nearer the saddle
        }
        Vector2 origin = toScreen(barycentre);
        // A fixed 0.62 rad tilt about the screen x-axis; focal distance scales with the region's
        // pixel size so every region gets the same perspective.
        float cos = Mathf.Cos(0.62f), sin = Mathf.Sin(0.62f), focal = radiusPx * LagrangeFocal;
        float h = 2f * radiusPx / size;     // one step in basin px, for the normal's slopes
        Color high = colour.Lightened(0.5f), low = colour.Darkened(0.35f);
        for (int gy = 0; gy <= size; gy++)
            for (int gx = 0; gx <= size; gx++)
            {
                int i = gy * (size + 1) + gx;
                double x = (2d * gx / size - 1) * radius, y = (2d * gy / size - 1) * radius;
                Vec2D offset = xAxis * x + yAxis * y;
                Vector2 flat = toScreen(barycentre + offset) - origin;
                float z = (float)_lagrangeGridHeights[i];
                // Rotates each vertex's screen y and height z together about the screen x-axis.
                float oy = flat.Y * cos - z * sin, oz = flat.Y * sin + z * cos;
                // The perspective divisor is floored at 0.35·focal, so vertices tilted toward the
                // eye enlarge by at most about 2.86×.
                float scale = focal / Mathf.Max(focal * 0.35f, focal - oz);
                _lagrangeGridVerts[i] = origin + new Vector2(flat.X, oy) * scale;
                // Slopes are taken on the pixel heights over steps of h pixels; interior vertices
                // span two steps, so they divide by 2h.
                float dzdx = (float)(_lagrangeGridHeights[gy * (size + 1) + Math.Min(gx + 1, size)]
                    - _lagrangeGridHeights[gy * (size + 1) + Math.Max(gx - 1, 0)])
                    / (h * (gx > 0 && gx < size ? 2 : 1));     // central difference, one-sided at the rim
                float dzdy = (float)(_lagrangeGridHeights[Math.Min(gy + 1, size) * (size + 1) + gx]
                    - _lagrangeGridHeights[Math.Max(gy - 1, 0) * (size + 1) + gx])
                    / (h * (gy > 0 && gy < size ? 2 : 1));
                var normal = new Vector3(-dzdx, -dzdy, 1f).Normalized();
                float lit = Mathf.Clamp(normal.Dot(LagrangeLight), 0f, 1f);
                float rim = (float)(Math.Sqrt(x * x + y * y) / radius);
                // Opacity is full within half the radius and fades out toward the rim.
                float edge = 1f - Smooth(0.5f, 1f, rim);
                Color shadedHigh = low.Lerp(high, lit);
                _lagrangeGridCols[i] = new Color(shadedHigh, colour.A * 0.34f * edge);
                _lagrangeGridLineCols[i] = new Color(high.Lerp(colour, 1f - lit), colour.A * (0.45f + 0.4f * lit) * edge);
            }
        // LagrangeGridIndices must index this same (size+1)² row-major layout, or the triangles
        // will join the wrong vertices.
        RenderingServer.CanvasItemAddTriangleArray(CanvasRid, LagrangeGridIndices,
            _lagrangeGridVerts, _lagrangeGridCols);
        float width = OrbitStrokePx(0.8f);
        // Each pass draws row gy and then column gy; the column reads the transposed index, and
        // both reuse _lagrangeLinePts, which must hold size+1 entries.
        for (int gy = 0; gy <= size; gy++)
        {
            for (int gx = 0; gx <= size; gx++)
            {
                _lagrangeLinePts[gx] = _lagrangeGridVerts[gy * (size + 1) + gx];
                _lagrangeLineCols[gx] = _lagrangeGridLineCols[gy * (size + 1) + gx];
            }
            RenderingServer.CanvasItemAddPolyline(CanvasRid, _lagrangeLinePts, _lagrangeLineCols, width, true);
            for (int gx = 0; gx <= size; gx++)
            {
                _lagrangeLinePts[gx] = _lagrangeGridVerts[gx * (size + 1) + gy];
                _lagrangeLineCols[gx] = _lagrangeGridLineCols[gx * (size + 1) + gy];
            }
            RenderingServer.CanvasItemAddPolyline(CanvasRid, _lagrangeLinePts, _lagrangeLineCols, width, true);
        }
    }

    /// <summary>
    /// Locking also needs the camera lock system to be this world's solar system by reference.
    /// </summary>
    private bool LagrangeLockAvailable() =>
        World.GravityModel == GravityModel.PatchedConics && !Presenting &&
        ReferenceEquals(CameraLockSystem, World.SolarSystem) && !HiddenBodyCategories.Contains("lagrangePoints");

    /// <summary>The point's position this frame, or false when points are not available or its
    /// state cannot be found.</summary>
    private bool TryLagrangeLockAnchor(LagrangeTarget point, double time, out Vec2D anchor)
    {
        anchor = default(Vec2D);
        OrbitState state = default;
        // The anchor is computed with CameraLockMotion, so it matches the lock's motion model
        // rather than the drawing's.
        if (!LagrangeLockAvailable() ||
            !point.TryState(World.SolarSystem, World.Gravity, time, CameraLockMotion, out state)) return false;
        anchor = state.Position;
        return true;
    }

    /// <summary>
    /// The capture radius equals the basin radius, computed from positions at CameraLockTime; it is
    /// 0 when either body can no longer be found.
    /// </summary>
    private double LagrangeLockCaptureRadius(LagrangeTarget point)
    {
        var primary = World.SolarSystem.TryById(point.PrimaryId);
        var secondary = World.SolarSystem.TryById(point.SecondaryId);
        if (primary is null || secondary is null) return 0;
        double separation = (secondary.PositionAtTime(CameraLockTime, CameraLockMotion) -
            primary.PositionAtTime(CameraLockTime, CameraLockMotion)).Length;
        return LagrangeRegionRadius(point.Number, separation, MassFraction(primary, secondary));
    }

    /// <summary>
    /// Considers only pairs that contain lockBody as primary or secondary, and keeps the point
    /// whose distance from focus, in basin radii, is smallest and below 1. For radius 100, a point
    /// 40 away (0.4) beats one 70 away (0.7).
    /// </summary>
    private LagrangeTarget PickLagrangeLock(CelestialBody lockBody, Vec2D focus, double viewHalf, double time)
    {
        if (!LagrangeLockAvailable()) return null;
        Span<LagrangePoint> points = stackalloc LagrangePoint[5];
        LagrangeTarget best = null;
        double fullest = 1d;                // centredness; locking needs it under 1
        foreach (var body in World.SolarSystem.Bodies)
        {
            if (!IsBodyShown(body)) continue;
            var primary = LagrangeTarget.PrimaryOf(body);
            // Pairs that do not involve the locked body are never lock candidates.
            if (primary is null || (body != lockBody && primary != lockBody)) continue;
            var p = primary.StateAtTime(time, CameraLockMotion);
            var s = LagrangeTarget.SecondaryCentre(World.SolarSystem, World.Gravity, body, time, CameraLockMotion, out double mu);
            if (!LagrangePoints.TryCalculate(p, s, World.EffectiveMu(primary), mu, points)) continue;
            double separation = (s.Position - p.Position).Length;
            foreach (var point in points)
            {
                double radius = LagrangeRegionRadius(point.Number, separation, MassFraction(primary, body));
                if (radius <= 0d || viewHalf > radius * LockInViewHalves) continue;    // too far out to lock
                double centred = (point.State.Position - focus).Length / radius;
                if (centred >= fullest) continue;
                fullest = centred;
                best = new LagrangeTarget(primary.Id, body.Id, point.Number);
            }
        }
        return best;
    }

    /// <summary>
    /// Draws each point's symbol, or a small dot once its basin is wide on screen, together with
    /// its label. Persistent markers let labels fade and keep the side they were placed on.
    /// </summary>
    private void DrawLagrangePoints(double time, Vec2D activeOrigin, double pxPerM, Vector2 view, Func<Vec2D, Vector2> toScreen)
    {
        if (World.GravityModel != GravityModel.PatchedConics || Presenting ||
            HiddenBodyCategories.Contains("lagrangePoints")) return;
        _lagrangeHudObstacles.Clear();
        // HUD obstacles are gathered fresh each frame from the optional callback; with no callback
        // the list stays empty.
        CollectHudObstacles?.Invoke(_lagrangeHudObstacles);
        Span<LagrangePoint> points = stackalloc LagrangePoint[5];
        int font = MapFont(10);
        float gap = MapPx(5f), radius = MapPx(9f);
        var view_rect = new Rect2(Vector2.Zero, view);
        foreach (var body in World.SolarSystem.Bodies)
        {
            if (!TryLagrangePair(body, time, pxPerM, points, out CelestialBody primary, out OrbitState p, out OrbitState s, out float alpha))
                continue;
            double fraction = MassFraction(primary, body);
            double separation = (s.Position - p.Position).Length;
            foreach (var point in points)
            {
                // Points inside either body are not drawn.
                if ((point.State.Position - p.Position).Length <= primary.Radius ||
                    (point.State.Position - s.Position).Length <= body.Radius) continue;
                bool selected = IsSelectedLagrange(primary, body, point.Number);
                // L1 and L2 fade by their log pixel distance to the secondary. The other points
                // use the nearer of the two bodies, fading in between 18 and 32 map px.
                float symbolAlpha = alpha * (point.Number <= 2
                    ? LogSmooth(MapPx(LagrangeInnerFadeFromPx), MapPx(LagrangeInnerFadeToPx),
                        (point.State.Position - s.Position).Length * pxPerM)
                    : Smooth(MapPx(18f), MapPx(32f), (float)(Math.Min((point.State.Position - p.Position).Length,
                        (point.State.Position - s.Position).Length) * pxPerM)));
                var key = new LagrangeMarkerKey(primary.Id, body.Id, point.Number);
                _lagrangeMarkers.TryGetValue(key, out LagrangeMarker marker);
                // A point is skipped only when its new alpha is negligible and no existing marker
                // is still visible, so fading-out markers keep drawing.
                if (symbolAlpha < 0.01f && (marker is null || marker.Motion.Alpha <= 0.001f)) continue;
                var centre = toScreen(point.State.Position - activeOrigin);
                if (!view_rect.Grow(radius * 4f).HasPoint(centre)) continue;
                if (marker is null)
                {
                    marker = new LagrangeMarker { Title = $"{Loc.T(body.DisplayName)} L{point.Number}" };
                    _lagrangeMarkers.Add(key, marker);
                }
                // The title width is measured again only when the font size changes.
                if (marker.TitleFont != font)
                {
                    marker.TitleFont = font;
                    marker.TitleWidth = MapLabelFont.GetStringSize(marker.Title, HorizontalAlignment.Left, -1, font).X;
                }
                string title = marker.Title;
                float titleWidth = marker.TitleWidth, labelHeight = font + gap;
                var right_label = new Rect2(
                    centre + new Vector2(radius + gap, -labelHeight * 0.5f), new Vector2(titleWidth, labelHeight));
                var left_label = new Rect2(
                    centre + new Vector2(-radius - gap - titleWidth, -labelHeight * 0.5f),
                    new Vector2(titleWidth, labelHeight));
                var marker_box = new Rect2(centre - Vector2.One * (radius + gap), Vector2.One * (2 * (radius + gap)));
                // A label needs its centre in view and a clear symbol box; the selected point
                // ignores the box test.
                bool drawLabel = symbolAlpha >= 0.01f
                    && view_rect.HasPoint(centre) && (selected || LagrangeLabelClear(marker_box, view_rect));
                // If the current side is blocked the label flips to the other side when that one
                // is clear. Otherwise the selected point is forced to the left and any other point
                // hides its label.
                if (drawLabel && !LagrangeLabelClear((marker.LabelLeft ? left_label : right_label).Grow(gap), view_rect))
                {
                    if (LagrangeLabelClear((marker.LabelLeft ? right_label : left_label).Grow(gap), view_rect))
                        marker.LabelLeft = !marker.LabelLeft;
                    else if (selected) marker.LabelLeft = true;
                    else drawLabel = false;
                }
                var chosenLabel = marker.LabelLeft ? left_label : right_label;
                // Only markers with a label this frame are presented with the new alpha.
                if (drawLabel) marker.Motion.Present(Vec2D.Zero, symbolAlpha);
                // The lesser value lets a marker fade in at its motion's pace but drop at once
                // when the geometry fades.
                float drawnAlpha = Math.Min(marker.Motion.Alpha, symbolAlpha);
                // Hits are appended in draw order, and LagrangeLabelClear tests against them, so
                // labels placed earlier claim their space first.
                if (drawLabel && symbolAlpha >= 0.25f)
                    _lagrangeHits.Add(new LagrangeHit(primary, body, point.Number,
                        point.StableInCircularModel, centre,
                        chosenLabel.Merge(marker_box)));
                if (drawnAlpha <= 0.01f) continue;
                // The symbol and the dot cross-fade: at geometryAlpha 0.25 the symbol gets 0.25
                // and the dot 0.75 of selectedSymbolAlpha.
                float geometryAlpha = LagrangeSymbolFade(LagrangeRegionRadius(
                    point.Number, separation, fraction), pxPerM);
                float unselectedRadius = 1f - geometryAlpha;
                float selectedSymbolAlpha = drawnAlpha * (selected ? 0.8f : 0.3f);
                float geometricAlpha = selectedSymbolAlpha * geometryAlpha;
                var colour = OrbitColourFor(body);
                if (geometricAlpha > 0.01f)
                    DrawLagrangeSymbol(centre, radius, point.StableInCircularModel, new Color(colour, geometricAlpha));
                float unselectedAlpha = selectedSymbolAlpha * unselectedRadius;
                if (unselectedAlpha > 0.01f)
                    _host.DrawCircle(centre, MapPx(1.6f), new Color(colour, unselectedAlpha));
                // The label is drawn whenever the marker passes the alpha check, even on frames
                // where drawLabel is false; its alpha follows drawnAlpha.
                DrawLagrangeLabel(chosenLabel.Position + new Vector2(0f, font), title, font,
                    new Color(colour, selectedSymbolAlpha));
            }
        }
    }

    /// <summary>
    /// Steps every marker's fade, then removes the expired ones. Keys are collected first because
    /// removing from a dictionary while enumerating it throws.
    /// </summary>
    private void StepLagrangeMarkerFades(double delta)
    {
        if (_lagrangeMarkers.Count == 0) return;
        _expiredLagrangeMarkers.Clear();
        foreach (var (key, marker) in _lagrangeMarkers)
        {
            marker.Motion.Step(delta);
            if (marker.Motion.Expired) _expiredLagrangeMarkers.Add(key);
        }
        for (int i = 0; i < _expiredLagrangeMarkers.Count; i++)
            _lagrangeMarkers.Remove(_expiredLagrangeMarkers[i]);
    }

    private void RetireLagrangeMarkers()
    {
        // Only marks motions retired; removal happens in StepLagrangeMarkerFades once a motion
        // reports Expired.
        foreach (var marker in _lagrangeMarkers.Values) marker.Motion.Retire();
    }

    /// <summary>
    /// Draws a backdrop disc 2 px larger, an outline ring and four chevrons at right angles. A
    /// stable point's chevrons have their apex at 0.38 of the radius, pointing inward, and an
    /// unstable point's apex sits at 0.72, pointing outward.
    /// </summary>
    private void DrawLagrangeSymbol(Vector2 centre, float radius, bool stable, Color colour)
    {
        _host.DrawCircle(centre, radius + MapPx(2f),
            new Color(AppTheme.DimBackdrop, colour.A));
        _host.DrawCircle(centre, radius, colour, false, MapPx(1.4f), true);
        for (int i = 0; i < 4; i++)
        {
            var axis = Vector2.Right.Rotated(i * Mathf.Pi * 0.5f);
            var tangent = new Vector2(-axis.Y, axis.X) * (radius * 0.24f);
            var inner = centre + axis * radius * (stable ? 0.38f : 0.72f);
            var outer = centre + axis * radius * (stable ? 0.72f : 0.38f);
            _host.DrawLine(outer - tangent, inner, colour, MapPx(1.5f), true);
            _host.DrawLine(inner, outer + tangent, colour, MapPx(1.5f), true);
        }
    }

    /// <summary>The local placement-conflict predicate for Lagrange markers: inside the viewport,
    /// clear of body labels, outside the navigation card's keep-out, clear of HUD obstacles, beyond any
    /// already-placed Lagrange label, and outside any drawn vessel marker.</summary>
    private bool LagrangeLabelClear(Rect2 rect, Rect2 viewport)
    {
        // The whole rectangle must lie inside the viewport, and a navigation keep-out alpha below
        // 0.8 counts as blocked.
        if (!viewport.Encloses(rect) || OverlapsBodyLabels(rect) || NavRectKeepoutAlpha(rect) < 0.8f)
            return false;
        foreach (var obstacle in _lagrangeHudObstacles)
            if (rect.Intersects(obstacle)) return false;
        foreach (var hit in _lagrangeHits)
            if (rect.Intersects(hit.Bounds)) return false;
        // Vessel markers are points, so the rectangle is grown by 12 map px to keep labels clear
        // of them.
        foreach (var position in _vesselHitboxes.Values)
            if (rect.Grow(MapPx(12f)).HasPoint(position)) return false;
        return true;
    }

    private void DrawLagrangeLabel(Vector2 at, string text, int font, Color colour)
    {
        // The outline is drawn first so the fill lands on top of it.
        _host.DrawStringOutline(MapLabelFont, at, text, HorizontalAlignment.Left, -1, font,
            Mathf.CeilToInt(MapPx(2f)), new Color(AppTheme.DimBackdrop, colour.A));
        _host.DrawString(MapLabelFont, at, text, HorizontalAlignment.Left, -1, font, colour);
    }

    /// <summary>
    /// A tap counts when it falls inside a hit's bounds or within 12 map px of its centre, and the
    /// first matching hit wins. A tap on a card that was just closed is consumed without reopening
    /// it.
    /// </summary>
    private bool TryOpenLagrangePoint(Vector2 screen)
    {
        if (World.GravityModel != GravityModel.PatchedConics || Presenting ||
            HiddenBodyCategories.Contains("lagrangePoints")) return false;
        foreach (var hit in _lagrangeHits)
        {
            if (!hit.Bounds.HasPoint(screen) && hit.Centre.DistanceTo(screen) > MapPx(12f)) continue;
            var target = new LagrangeTarget(hit.Primary.Id, hit.Secondary.Id, hit.Number);
            if (JustClosedTapCardFor(target.Key)) return true;
            string orbital = hit.Stable ? Loc.T("stable") : Loc.T("unstable");
            var card = OpenTapSheet($"{Loc.T(hit.Primary.DisplayName)} / {Loc.T(hit.Secondary.DisplayName)}: " +
                $"L{hit.Number} ({orbital})", screen, target.Key);
            bool selected = World.Navigation.LagrangeTarget == target;
            // selected is fixed when the card opens, so the action toggles the state shown on the
            // card: stopping clears the target, and navigating sets it and shows it.
            card.AddAction(selected ? Loc.T("STOP NAVIGATING") : Loc.T("NAVIGATE"), () =>
            {
                if (selected) World.SetNavTargetBody(null);
                else if (World.TrySetNavTargetLagrange(target)) NavigationUiRequests.ShowTarget(World);
                RequestRedraw();
            }, closesSheet: true);
            var info = hit;
            card.AddAction(Loc.T("INFO"), () => ShowLagrangeInfo(info), closesSheet: true);
            return true;
        }
        return false;
    }
}
