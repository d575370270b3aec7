/*
 * Draws the survey knowledge held for ground bodies as coloured stripes that hug each body's
 * terrain, with mine pips, an active-mining ring and a capacity caption, plus ticks at the seams
 * of scanned sectors; it also prepares and presents the name label for a remote, self-luminous
 * root star. DrawResourceDeposits drives each frame: RefreshResourceMarks rebuilds the per-body
 * mark cache only when the world, solar system or survey version changes, then each visible body
 * is refreshed and every deposit goes to DrawDeposit. DrawDeposit takes its arc from one of three
 * sources and writes screen points into the shared scratch arrays, which must be sized by
 * EnsureDepositScratch and filled before DrawStripePiece reads them. The remote label is computed
 * by PrepareRemoteRootLabel and stored, then drawn later by PresentRemoteRootLabel.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.UI;

namespace GarleZa.Engine;

/// <summary>Map page presentation. No simulation state is owned here.</summary>
internal sealed partial class MapViewController
{
    /// <summary>
    /// True for a top-level body that is not a black hole and either shines itself or is a
    /// barycentre with a luminous member; because &amp;&amp; binds tighter than ||, the barycentre
    /// test only applies when the body's own luminosity is zero, and a null binary member compares
    /// as false.
    /// </summary>
    private static bool HasRemoteRootPoint(CelestialBody body)
        => body.Parent is null &&
           !body.BlackHole.HasValue &&
           (body.Luminosity > 0 ||
            body.IsBarycenter &&
            (body.BinaryPrimary?.Luminosity > 0 || body.BinarySecondary?.Luminosity > 0));

    /// <summary>
    /// Places the star's name beside its point and stores the result in _remoteRootLabel for
    /// PresentRemoteRootLabel; when the label is invisible or finds no room it returns without
    /// assigning the field.
    /// </summary>
    private void PrepareRemoteRootLabel(
        StarSystemDef star,
        CelestialBody body,
        Vector2 screen,
        float radius,
        float physicalRadius,
        double lightYearsPerPixel,
        Vector2 view)
    {
        var style = RemoteRootPointStyle(lightYearsPerPixel);
        // Proximity rises toward 1 as the physical disc takes over from the point, sliding the
        // label from a small offset of (6, -5) map px out to the rim plus 5 px and 4 px down.
        var proximity = 1f - StarPointShare(physicalRadius);
        var offsetX = Mathf.Lerp(MapPx(6f), radius + MapPx(5f), proximity);
        var offset = new Vector2(offsetX, Mathf.Lerp(-MapPx(5f), MapPx(4f), proximity));
        // The current stellar target's label stays fully opaque; every other label fades toward
        // the screen centre unless the disc is large.
        var alpha = star.Id == World.StellarTarget?.StarSystemId
            ? 1f
            : Mathf.Lerp(StarNameCentreAlpha(screen, view), 1f, proximity);
        // A barycentre label fades as its binary splits apart on screen, using pixels per metre as
        // the scale.
        var atApoapsis = body.IsBarycenter
            ? (float)(1.0 - BinarySplitFade(body, 1.0 / _metresPerPixel))
            : 1f;
        var colour = new Color(
            style.Colour,
            LoadedStarLabelAlpha * alpha * atApoapsis
            * GalacticMapScale.StarLabelAlpha(lightYearsPerPixel));
        var position = screen + offset;
        // A near-zero alpha skips placement entirely, and a failed PlaceLabel means the label
        // collided, so no candidate is stored in either case.
        if (colour.A <= 0.001f ||
            !PlaceLabel(screen, ref position, StarLabel(star), MapFont(9), pinned: true, view))
        {
            return;
        }

        // Uncatalogued stars carry their seed as a procedural id, while catalogued stars pass
        // null.
        _remoteRootLabel = new StarLabelCandidate(
            screen,
            position,
            offsetX,
            radius,
            StarLabel(star),
            MapFont(9),
            colour,
            LabelPriority(star),
            AnySide: true,
            0,
            style.Colour.A,
            star.IsCatalogued ? null : star.Seed,
            star.PositionLightYears);
    }

    private void PresentRemoteRootLabel()
    {
        // Only a stored candidate whose alpha exceeds 0.001 is drawn.
        if (_remoteRootLabel is not { Colour.A: > 0.001f } candidate)
        {
            return;
        }

        PresentStarName(
            candidate.Text,
            candidate.Position,
            Vec2D.Zero,
            candidate.Marker,
            candidate.At,
            candidate.Font,
            candidate.Colour,
            candidate.ProceduralId,
            MapNameLayer.Star);
    }

    private void DrawResourceDeposits(
        double evalTime,
        Vec2D activePrimaryWorld,
        double pxPerM,
        Vector2 view,
        Func<Vec2D, Vector2> toScreen)
    {
        // Nothing is drawn while presenting or without a world, or while the resources category is
        // fully faded.
        if (Presenting || World is null)
        {
            return;
        }
        var alpha = CategoryFade("resources");
        if (alpha <= 0f)
        {
            return;
        }

        RefreshResourceMarks();
        if (_resourceMarks.Count == 0)
        {
            return;
        }

        // The tick clock throttles mine re-measurement, and the frame number matches this frame's
        // detailed-arc and pictured-disc caches. The resample flag is shared across every body so
        // that at most one terrain-change resample happens per frame.
        var now = Time.GetTicksMsec();
        var camera = CurrentCamera();
        var viewport = new Vec2D(view.X, view.Y);
        var frame = Godot.Engine.GetProcessFrames();
        var terrainResampleSpent = false;
        for (var bodyIndex = 0; bodyIndex < _resourceMarks.Count; bodyIndex++)
        {
            var marks = _resourceMarks[bodyIndex];
            var body = marks.Body;
            var filter = BodyFilterFade(body);
            if (filter <= 0f)
            {
                continue;
            }
            // The body's on-screen radius in pixels drives both the surface fade and the tick
            // fade.
            var radiusPx = (float)(body.Radius * pxPerM);
            var surfaceFade = ImportanceFade(radiusPx, MapImportance.Notable);
            if (surfaceFade <= 0f)
            {
                continue;
            }
            var bodyRelativeWorld = body.PositionAtTime(evalTime, World.BodyMotion) - activePrimaryWorld;
            // The cull uses the upper bound on surface radius plus a margin, so pips drawn outward
            // from the rim are not cut off at the edge.
            if (camera.CircleOutsideViewport(
                    bodyRelativeWorld, body.MaxSurfaceRadiusUpperBound, viewport, 24f + MapPx(16.8f)))
            {
                continue;
            }
            // A terrain change refreshes the cached centre and tick radii before anything is drawn
            // from them.
            if (marks.TerrainVersion != body.TerrainVersion)
            {
                SampleResourceRadii(marks);
            }
            RefreshMinedDeposits(marks, now);
            var bodyAlpha = alpha * filter * surfaceFade;
            // The up bearing points from the body centre toward the camera focus; window is the
            // horizon half-angle around it, capped at pi, outside which deposits are off-limb.
            var up = camera.Focus - bodyRelativeWorld;
            var upAngle = Math.Atan2(up.Y, up.X);
            // This is half the viewport diagonal in metres, which SampledArc also uses to size its
            // cells.
            var halfSpanMeters = 0.5 * view.Length() * camera.MetresPerPixel;
            var window = Math.Min(
                Math.PI,
                MapHorizonHalfAngleForViewport(
                    body,
                    _frameViewportWorld,
                    bodyRelativeWorld,
                    upAngle,
                    halfSpanMeters / body.Radius,
                    camera.MetresPerPixel));
            for (var dex = 0; dex < marks.Deposits.Length; dex++)
            {
                DrawDeposit(
                    marks, dex, bodyRelativeWorld, camera, radiusPx, view, bodyAlpha,
                    upAngle, window, halfSpanMeters, frame, ref terrainResampleSpent, toScreen);
            }
            // Sector boundary ticks: at galactic range a wholly unexplored body reads as bare terrain, so
            // the ticks carry "how much of this body has been scanned" at the body-glyph fade.
            var ticksFade = ImportanceFade(radiusPx, MapImportance.Major);
            // Ticks use the stricter Major importance threshold and are dimmed to 45% of the body
            // alpha.
            if (ticksFade > 0f)
            {
                DrawSectorTicks(marks, bodyRelativeWorld, pxPerM, view, bodyAlpha * ticksFade * 0.45f, toScreen);
            }
        }
    }

    private void DrawDeposit(
        BodyResourceMarks marks, int index, Vec2D bRel, MapViewCamera camera, float rPx, Vector2 view,
        float alpha, double upAngle, double window, double halfSpanMeters, ulong frame,
        ref bool terrainResampleSpent, Func<Vec2D, Vector2> toScreen)
    {
        var deposit = marks.Deposits[index];
        var body = marks.Body;
        var pxPerM = 1 / camera.MetresPerPixel;
        // The half-width is floored at 3 px so a narrow deposit stays drawable.
        var halfWidth = deposit.HalfWidthRad(body.Radius);
        var floorRad = MapPx(3f) / Math.Max(rPx, 1f);
        var atFloor = halfWidth < floorRad;
        if (atFloor)
        {
            halfWidth = floorRad;
        }
        var center = deposit.CenterAngle;
        // lo and hi are offsets from the deposit centre that clip the span [-halfWidth, halfWidth]
        // to the horizon window around dex. For example, with halfWidth 0.1, dex 0.5 and window
        // 0.45, lo is 0.05 and hi is 0.1; with window 0.3, lo would be 0.2, which is greater than
        // hi, so the deposit is skipped.
        var dex = ResourceDeposits.Delta(center, upAngle);
        var lo = Math.Max(-halfWidth, dex - window);
        var hi = Math.Min(halfWidth, dex + window);
        if (lo >= hi)
        {
            return; // Off-limb.
        }
        var lineWidth = MapPx(1.5f);
        var rim = marks.Rims[index];
        var cos = Math.Cos(camera.Angle);
        var sin = Math.Sin(camera.Angle);
        var kind = AppTheme.ResourceOnArtwork(deposit.Kind);
        // This is the stripe's on-screen span measured in 0.85 px units and passed on as the
        // stripe width parameter.
        var stripeWidth = (float)(2 * halfWidth * rPx / MapPx(0.85f));
        // A detailed arc that was drawn for this body in this very frame supplies the angles and
        // screen points directly.
        var cached = _detailedArcCache.TryGetValue(body, out var drawn) && drawn.DrawnFrame == frame;
        if (cached)
        {
            // The resolved arc carries the angle; one resolved this frame is reused outright.
            rim.Bucket = long.MinValue;
            GroundArcSlice first = default, second = default;
            // The slice call reports how many pieces of the drawn profile cover the span; zero
            // means no overlap.
            var parts = GroundArcSlice.Over(
                new ReadOnlySpan<double>(drawn!.Angles, 0, drawn.SampleCount),
                center,
                halfWidth,
                out first,
                out second);
            if (parts == 0)
            {
                return;
            }
            DrawLinePiece(
                drawn,
                first,
                cos,
                sin,
                view,
                kind,
                alpha,
                stripeWidth,
                ref rim.Indices,
                ref rim.IndexedCount);
            if (parts == 2)
            {
                // The second piece shares one index buffer across all deposits, so its topology is
                // refilled whenever its vertex count differs from the last piece drawn with it.
                DrawLinePiece(
                    drawn,
                    second,
                    cos,
                    sin,
                    view,
                    kind,
                    alpha,
                    stripeWidth,
                    ref _depositSecondIndices,
                    ref _depositSecondIndexed);
            }
        }
        else
        {
            // When the body's disc was pictured this frame, the arc is drawn at the body's nominal
            // radius instead of following the terrain.
            var resolved = _pictureDiscFrames.TryGetValue(body, out var picturedFrame) && picturedFrame == frame;
            // Widened arcs take about one sample every 6 map px, clamped to 9 through 65; for
            // example, a 120 px span gives 20 samples. A floored arc uses the terrain radius at
            // its centre, and every other arc is a terrain profile.
            var n = (atFloor | resolved)
                ? WidenedArc(
                    marks,
                    index,
                    center,
                    halfWidth,
                    resolved ? body.Radius : marks.Radii[index],
                    (int)Math.Clamp(2 * halfWidth * rPx / MapPx(6f), 9, 65))
                : SampledArc(rim, body, center, lo, hi, halfWidth, pxPerM, halfSpanMeters, ref terrainResampleSpent);
            if (n < 2)
            {
                return;
            }
            EnsureDepositScratch(n);
            // Each local rim point is offset from the camera focus, including its low-order part,
            // scaled to pixels, rotated by the camera angle and centred in the view.
            var ox = view.X * 0.5;
            var oy = view.Y * 0.5;
            for (var k = 0; k < n; k++)
            {
                var vxk = (bRel.X - camera.Focus.X - camera.FocusLo.X + rim.LocalX[k]) * pxPerM;
                var vyk = (bRel.Y - camera.Focus.Y - camera.FocusLo.Y + rim.LocalY[k]) * pxPerM;
                _depositArcScratch[k] = new Vector2((float)(ox + vxk * cos - vyk * sin), (float)(oy + vxk * sin + vyk * cos));
                _depositDownScratch[k] = Down(rim.UnitX[k], rim.UnitY[k], cos, sin);
            }

            // An end cap is drawn only where the clipped range reaches the deposit's true end, so
            // a horizon-clipped end stays open.
            DrawStripePiece(
                n,
                view,
                kind,
                alpha,
                stripeWidth,
                startEnd: lo <= -halfWidth,
                endEnd: hi >= halfWidth,
                ref rim.Indices,
                ref rim.IndexedCount);
        }
        // The mine glyph and the cap label sit on the same tangent, under the arc's own height rule —
        // one angle, one radius, so the mine never floats clear of its arc.
        var arcAngle = Math.Clamp(0, lo, hi);
        var bearing = center + arcAngle;
        var unit = new Vec2D(Math.Cos(bearing), Math.Sin(bearing));
        // The radius comes from the same source the stripe was built from, so the pips sit on the
        // drawn line.
        var radialOffset = cached ? DrawnRadiusAt(drawn!, bearing) : atFloor ? marks.Radii[index] : RimRadiusAt(rim, bearing);
        var rimPoint = toScreen(bRel + unit * radialOffset);
        if (rimPoint.X < -24f || rimPoint.X > view.X + 24f ||
            rimPoint.Y < -24f || rimPoint.Y > view.Y + 24f)
        {
            return;
        }
        // up2 is the screen direction of one pixel outward along the bearing; if it degenerates it
        // falls back to straight up.
        var up2 = toScreen(bRel + unit * (radialOffset + 1 / pxPerM)) - rimPoint;
        up2 = up2.LengthSquared() < 1e-8f ? new Vector2(0, -1) : up2.Normalized();
        var radial = rimPoint + up2 * lineWidth;
        var mineRadius = MapPx(1.2f);
        var step = MapPx(DepositPipStepPx);
        var headStart = MapPx(6f);
        // Richness is clamped to between one and three pips, stacked outward from headStart at a
        // fixed step.
        var mineCount = Math.Clamp(deposit.Richness, 1, 3);
        for (var k = 0; k < mineCount; k++)
        {
            var mine = radial + up2 * (headStart + k * step);
            _painter.DrawCircle(mine, mineRadius + MapPx(0.6f), new Color(DepositBacking, DepositBacking.A * alpha));
            _painter.DrawCircle(mine, mineRadius, new Color(kind, alpha));
        }

        // lineEnd tracks how far along up2 the train has reached, and the ring adds its diameter
        // to it.
        var lineEnd = headStart + mineCount * step;
        if (marks.Mined[index])
        {
            // Mining has begun: a contiguous ring closes the mine train, the cap appears beyond it.
            var ringRadius = MapPx(DepositRingRadiusPx);
            // The ring's centre is set back by one pip radius so that it overlaps the last pip.
            var pivot = radial + up2 * (lineEnd + ringRadius - mineRadius);
            _painter.DrawArc(pivot, ringRadius, 0f, Mathf.Tau, LagrangeGridCells, new Color(DepositBacking, DepositBacking.A * alpha), MapPx(1.8f), true);
            _painter.DrawArc(pivot, ringRadius, 0f, Mathf.Tau, LagrangeGridCells, new Color(kind, alpha), MapPx(1f), true);
            lineEnd += 2 * ringRadius;
        }
        if (!marks.Mined[index])
        {
            return;
        }

        // The caption stays hidden until the body is 120 px in radius, then fades in over
        // DepositCapFadeSpanPx.
        var capFade = Math.Clamp((rPx - 120f) / DepositCapFadeSpanPx, 0f, 1f);
        if (capFade <= 0f)
        {
            return;
        }
        var cap = marks.CapText[index];
        var capSize = MapFont(10);
        var capExtent = MapLabelFont.GetStringSize(cap, HorizontalAlignment.Left, -1f, capSize);
        // The mine line's own exit bearing decides where measured text may start.
        var offset = 0.5f * (Math.Abs(up2.X) * capExtent.X + Math.Abs(up2.Y) * capSize);
        // The caption is centred horizontally on that point and its baseline is lowered by 0.35 of
        // the font size.
        var baseline = radial + up2 * (lineEnd + MapPx(3f) + offset)
                     - new Vector2(capExtent.X * 0.5f, -capSize * 0.35f);
        DrawMapLabel(baseline, cap, capSize, new Color(kind, alpha * capFade));
    }

    /// <summary>
    /// Creates one independent rim per deposit index, parallel to the deposits array.
    /// </summary>
    private static DepositRim[] NewRims(int count)
    {
        var rims = new DepositRim[count];
        for (var i = 0; i < rims.Length; i++)
        {
            rims[i] = new DepositRim();
        }
        return rims;
    }

    /// <summary>An evenly spaced arc over the whole span at one constant radius.</summary>
    private static int WidenedArc(
        BodyResourceMarks marks,
        int index,
        double centre,
        double halfWidth,
        double radius,
        int samples)
    {
        // This resets the bucket so a later SampledArc rebuilds. Since callers pass at least 9
        // samples, samples - 1 is never zero; for example, 9 samples puts index 0 at centre -
        // halfWidth, index 4 at the centre and index 8 at centre + halfWidth.
        var rim = marks.Rims[index];
        EnsureRimCapacity(rim, samples);
        rim.Bucket = long.MinValue;
        for (var k = 0; k < samples; k++)
        {
            var angle = centre + halfWidth * (2.0 * k / (samples - 1) - 1);
            rim.Angles[k] = angle;
            rim.UnitX[k] = Math.Cos(angle);
            rim.UnitY[k] = Math.Sin(angle);
            rim.LocalX[k] = rim.UnitX[k] * radius;
            rim.LocalY[k] = rim.UnitY[k] * radius;
        }
        rim.Count = samples;
        return rim.Count;
    }

    private void EnsureDepositScratch(int count)
    {
        // Both arrays grow together to at least double their size and drop their old contents, so
        // this must be called before filling them.
        if (_depositArcScratch.Length >= count)
        {
            return;
        }
        var cap = Math.Max(count, 2 * _depositArcScratch.Length);
        _depositArcScratch = new Vector2[cap];
        _depositDownScratch = new Vector2[cap];
    }

    // A detailer profile is a span of ONE wrapped surface function, but its samples arrive as a list.
    private static double DrawnRadiusAt(DetailedArc drawn, double angle)
    {
        var n = drawn.SampleCount;
        var angles = drawn.Angles;
        angle = GroundArcSlice.Near(angle, 0.5 * (angles[0] + angles[n - 1]));
        var hit = Array.BinarySearch(angles, 0, n, angle);
        if (hit >= 0)
        {
            return drawn.Radii[hit];
        }
        hit = ~hit;
        if (hit <= 0)
        {
            return drawn.Radii[0];
        }
        if (hit >= n)
        {
            return drawn.Radii[n - 1];
        }
        var lower = angles[hit - 1];
        var upper = angles[hit];
        var t = upper > lower ? (angle - lower) / (upper - lower) : 0;
        return drawn.Radii[hit - 1] * (1 - t) + drawn.Radii[hit] * t;
    }

    private void DrawLinePiece(
        DetailedArc drawn,
        in GroundArcSlice slice,
        double cos,
        double sin,
        Vector2 view,
        Color color,
        float alpha,
        float widthPx,
        ref int[] indices,
        ref int indexed)
    {
        // Piece index 0 and Count-1 are the interpolated boundary points; interior indices map to
        // drawn.Points[slice.Lo + k].
        var n = slice.Count;
        // Only the piece's two boundary vertices are interpolated.
        var points = drawn.Points;
        var start = points[slice.Lo].Lerp(points[slice.Lo + 1], (float)slice.StartT);
        var end = points[slice.Hi - 1].Lerp(points[slice.Hi], (float)slice.EndT);
        var cull = MapPx(24f);
        // Offscreen vertices are trimmed from both ends, but each loop keeps the last offscreen
        // neighbour so the stripe runs past the screen edge.
        var lo = 0;
        while (lo < n - 1 && Offscreen(PieceAt(points, slice, lo + 1, start, end), view, cull))
        {
            lo++;
        }
        var hi = n - 1;
        while (hi > lo && Offscreen(PieceAt(points, slice, hi - 1, start, end), view, cull))
        {
            hi--;
        }

        if (hi - lo < 1)
        {
            return; // Off-screen.
        }
        // Long pieces are decimated to fit 1024 scratch entries. For example, with hi - lo at 3000
        // the skip is 3, which keeps about 1000 interior points plus the two ends.
        EnsureDepositScratch(Math.Min(hi - lo + 1, 1024));
        var skip = (hi - lo + 1024 - 2) / (1024 - 2);
        // This is one map pixel squared; interior points closer than that to the previous kept
        // point or to the end point are dropped.
        var minSep = MapPx(1f) * MapPx(1f);
        var a = PieceAt(points, slice, lo, start, end);
        var b = PieceAt(points, slice, hi, start, end);
        _depositArcScratch[0] = a;
        _depositDownScratch[0] = PieceDown(drawn, slice, lo, cos, sin);
        var m = 1;
        var prev = a;
        for (var i = lo + 1; i < hi; i += Math.Max(skip, 1))
        {
            var kept = points[slice.Lo + i]; // An exact sample of the drawn profile, never an average
            if (kept.DistanceSquaredTo(prev) >= minSep && kept.DistanceSquaredTo(b) >= minSep)
            {
                _depositArcScratch[m] = kept;
                _depositDownScratch[m++] = LineDown(drawn, slice.Lo + i, 0, cos, sin);
                prev = kept;
            }
        }
        _depositArcScratch[m] = b;
        _depositDownScratch[m++] = PieceDown(drawn, slice, hi, cos, sin);
        // End caps only at the deposit's true ends.
        DrawStripePiece(
            m,
            view,
            color,
            alpha,
            widthPx,
            slice.StartsAtDeposit && lo == 0,
            slice.EndsAtDeposit && hi == n - 1,
            ref indices,
            ref indexed);
    }

    private static Vector2 PieceAt(Vector2[] pts, in GroundArcSlice slice, int k, Vector2 start, Vector2 end)
        => k == 0 ? start : k == slice.Count - 1 ? end : pts[slice.Lo + k];

    /// <summary>
    /// Boundary vertices interpolate the down direction at StartT or EndT, matching PieceAt's
    /// interpolated points.
    /// </summary>
    private static Vector2 PieceDown(
        DetailedArc drawn, in GroundArcSlice slice, int k, double cos, double sin)
        => k == 0
            ? LineDown(drawn, slice.Lo, slice.StartT, cos, sin)
            : k == slice.Count - 1
                ? LineDown(drawn, slice.Hi - 1, slice.EndT, cos, sin)
                : LineDown(drawn, slice.Lo + k, 0, cos, sin);

    /// <summary>The down direction off the SAME interpolated radii a drawn stripe vertex aligns to.</summary>
    private static Vector2 LineDown(DetailedArc drawn, int i, double t, double cos, double sin)
    {
        // Local position and radius are interpolated by t toward sample i + 1, then divided by the
        // radius to give the outward unit; a non-positive radius falls back to (1, 0).
        var x = drawn.LocalX[i];
        var y = drawn.LocalY[i];
        var r = drawn.Radii[i];
        if (t > 0)
        {
            x += (drawn.LocalX[i + 1] - x) * t;
            y += (drawn.LocalY[i + 1] - y) * t;
            r += (drawn.Radii[i + 1] - r) * t;
        }
        if (r <= 0)
        {
            return Down(1, 0, cos, sin);
        }
        var inv = 1 / r;
        return Down(x * inv, y * inv, cos, sin);
    }

    /// <summary>Outward radial unit rotated into screen space, pointing toward the surface (clockwise).</summary>
    private static Vector2 Down(double ux, double uy, double cos, double sin)
        => new((float)(sin * uy - cos * ux), (float)(-sin * ux - cos * uy));

    /// <summary>Culls, fills and draws one stripe's triangle list.</summary>
    private void DrawStripePiece(
        int count,
        Vector2 view,
        Color color,
        float alpha,
        float widthPx,
        bool startEnd,
        bool endEnd,
        ref int[] indices,
        ref int indexed)
    {
        // It reads the scratch arrays the caller has just filled, and trims offscreen ends the
        // same way DrawLinePiece does.
        var pts = _depositArcScratch;
        var down = _depositDownScratch;
        var cull = MapPx(24f);
        var from = 0;
        while (from < count - 1 && Offscreen(pts[from + 1], view, cull))
        {
            from++;
        }
        var to = count - 1;
        while (to > from && Offscreen(pts[to - 1], view, cull))
        {
            to--;
        }
        var m = to - from + 1;
        if (m < 2)
        {
            return;
        }
        var vertexCount = DepositStripe.VertexCount(m);
        var indexCount = DepositStripe.IndexCount(m);
        // The vertex and colour buffers are shared by every stripe and only ever grow.
        if (_depositStripePoints.Length < vertexCount)
        {
            var cap = Math.Max(vertexCount, 2 * _depositStripePoints.Length);
            _depositStripePoints = new Vector2[cap];
            _depositStripeColors = new Color[cap];
        }
        // The topology is a pure function of the piece's sample count: refilled only when that count
        // changes.
        if (indexed != m)
        {
            if (indices.Length < indexCount)
            {
                indices = new int[Math.Max(indexCount, 2 * indices.Length)];
            }
            DepositStripe.FillIndices(indices, m);
            indexed = m;
        }
        DepositStripe.FillVertices(
            new ReadOnlySpan<Vector2>(pts, from, m),
            new ReadOnlySpan<Vector2>(down, from, m),
            MapPx(0.85f),
            widthPx,
            color,
            alpha,
            startEnd: startEnd && from == 0,
            endEnd: endEnd && to == count - 1,
            _depositStripePoints,
            _depositStripeColors);
        _painter.DrawTriangles(
            new ReadOnlySpan<int>(indices, 0, indexCount),
            new ReadOnlySpan<Vector2>(_depositStripePoints, 0, vertexCount),
            new ReadOnlySpan<Color>(_depositStripeColors, 0, vertexCount));
        PerfProbe.Count("MapView.depositStripeSamples", m);
    }

    private static bool Offscreen(Vector2 p, Vector2 view, float margin)
        => p.X < -margin || p.Y < -margin || p.X > view.X + margin || p.Y > view.Y + margin;

    private int SampledArc(
        DepositRim rim,
        CelestialBody body,
        double centre,
        double lo,
        double hi,
        double halfWidth,
        double pxPerM,
        double halfSpanMeters,
        ref bool terrainResampleSpent)
    {
        // Zoom is bucketed in eighth-octave steps of pixels per metre. A retained bucket b
        // survives while the raw value stays in [b - 0.5, b + 1.5); for example, b = -40 holds at
        // -39.7 but gives way to -41 at -41.
        var bucket = Math.Log2(Math.Max(pxPerM, 1e-12)) * 8;
        var retainedBucket = rim.Bucket != long.MinValue && bucket >= rim.Bucket - 0.5 && bucket < rim.Bucket + 1.5;
        var b = retainedBucket ? rim.Bucket : (long)Math.Floor(bucket);
        var pixelsPerSample = Math.Pow(2, b / 8.0);
        // Because pixelsPerSample tracks pixels per metre, the cell is roughly a quarter of the
        // view's half-span as an angle on the body; lo and hi snap outward to whole cells so small
        // pans reuse the profile.
        var step = Math.Max(halfSpanMeters * pxPerM / pixelsPerSample / body.Radius * 0.25, 1e-12);
        var cellLo = (long)Math.Floor(lo / step);
        var cellHi = (long)Math.Ceiling(hi / step);
        var now = Time.GetTicksMsec();
        // A retained cell rebuilds for a terrain change at most every 250 ms.
        var throttled = now - rim.BuiltMsec < 250;
        // If the bucket and cells are unchanged, the profile is kept unless the terrain changed
        // and neither the 250 ms throttle nor the per-frame budget blocks a rebuild.
        if (rim.Bucket == b && rim.Lo == cellLo && rim.Hi == cellHi)
        {
            if (rim.TerrainVersion == body.TerrainVersion || throttled || terrainResampleSpent)
            {
                return rim.Count;
            }
            // At most one terrain-change resample per frame.
            terrainResampleSpent = true;
        }
        rim.BuiltMsec = now;
        rim.Bucket = b;
        rim.Lo = cellLo;
        rim.Hi = cellHi;
        rim.TerrainVersion = body.TerrainVersion;
        // The profile covers the snapped cells, clipped to the deposit's own span.
        var first = centre + Math.Max(-halfWidth, cellLo * step);
        var last = centre + Math.Min(halfWidth, cellHi * step);
        var drawSpacing = DetailedSurfacePixelsPerSample / pixelsPerSample;
        var desired = body.Terrain.AuthoredSampleCount > 0
            ? PlanetVisual.ArcStepMetres(drawSpacing, body.Terrain.AuthoredSampleCount, body.Radius)
            : QuantizedMapSurfaceStepMetres(drawSpacing);
        // The desired step becomes an angle; a non-positive step falls back to 511 intervals,
        // matching the 512-sample maximum.
        desired = desired > 0 ? desired / body.Radius : (last - first) / 511;
        rim.Profile.Build(body, first, last, desired, maxSamples: 512);
        var n = rim.Profile.Count;
        EnsureRimCapacity(rim, n);
        for (var k = 0; k < n; k++)
        {
            var angle = rim.Profile.AngleAt(k);
            var radius = rim.Profile.RadiusAt(k);
            rim.Angles[k] = angle;
            rim.UnitX[k] = Math.Cos(angle);
            rim.UnitY[k] = Math.Sin(angle);
            rim.LocalX[k] = rim.UnitX[k] * radius;
            rim.LocalY[k] = rim.UnitY[k] * radius;
        }
        rim.Count = n;
        PerfProbe.Count("MapView.depositArcSamples", n);
        return n;
    }

    private static void EnsureRimCapacity(DepositRim rim, int count)
    {
        // All five arrays grow together, keyed on the length of Angles, and lose their contents.
        if (rim.Angles.Length >= count)
        {
            return;
        }
        var cap = Math.Max(count, 2 * rim.Angles.Length);
        rim.Angles = new double[cap];
        rim.UnitX = new double[cap];
        rim.UnitY = new double[cap];
        rim.LocalX = new double[cap];
        rim.LocalY = new double[cap];
    }

    /// <summary>The sampled arc's own local radius at <paramref name="angle"/> — the mine's rim offset and the stripe track it.</summary>
    private static double RimRadiusAt(DepositRim rim, double angle)
    {
        // Uses the same wrap, search, clamp and interpolation as DrawnRadiusAt, but takes each
        // sample's radius as the length of its local point.
        var n = rim.Count;

        double Radius(DepositRim r, int k) => Math.Sqrt(r.LocalX[k] * r.LocalX[k] + r.LocalY[k] * r.LocalY[k]);
        angle = GroundArcSlice.Near(angle, 0.5 * (rim.Angles[0] + rim.Angles[n - 1]));
        var hit = Array.BinarySearch(rim.Angles, 0, n, angle);
        if (hit >= 0)
        {
            return Radius(rim, hit);
        }
        hit = ~hit;
        if (hit <= 0)
        {
            return Radius(rim, 0);
        }
        if (hit >= n)
        {
            return Radius(rim, n - 1);
        }
        var lower = rim.Angles[hit - 1];
        var upper = rim.Angles[hit];
        var t = upper > lower ? (angle - lower) / (upper - lower) : 0;
        return Radius(rim, hit - 1) * (1 - t) + Radius(rim, hit) * t;
    }

    private static string[] CapTexts(List<ResourceDeposit> deposits)
    {
        var texts = new string[deposits.Count];
        for (var i = 0; i < texts.Length; i++)
        {
            // Each caption starts at zero mines; RefreshMinedDeposits rewrites it once a count is
            // measured.
            texts[i] = BodyResourceSummary.CapText(0, deposits[i].MineCap);
        }
        return texts;
    }

    /// <summary>
    /// Unit ticks at the ANGULAR seam of every scanned sector this body holds survey knowledge for.
    /// A wholly unexplored body shows none — at galactic range it reads as bare terrain, which is
    /// honest: nothing about it is known.
    /// </summary>
    private void DrawSectorTicks(
        BodyResourceMarks marks, Vec2D bRel, double pxPerM, Vector2 view, float alpha, Func<Vec2D, Vector2> toScreen)
    {
        // Each tick starts one line width outside the cached surface radius at its seam and
        // extends outward; ticks whose inner point is offscreen or whose direction degenerates are
        // skipped.
        if (alpha <= 0.003f)
        {
            return;
        }
        var color = new Color(AppTheme.SecondaryOnArtwork.Dark, alpha);
        var lineWidth = MapPx(1.5f);
        var tickLength = MapPx(5f);
        var tickWidth = MapPx(0.7f);
        for (var t = 0; t < marks.TickAngles.Length; t++)
        {
            var unit = new Vec2D(Math.Cos(marks.TickAngles[t]), Math.Sin(marks.TickAngles[t]));
            var inner = toScreen(bRel + unit * marks.TickRadii[t]);
            if (inner.X < -24f || inner.X > view.X + 24f || inner.Y < -24f || inner.Y > view.Y + 24f)
            {
                continue;
            }
            var outward = toScreen(bRel + unit * (marks.TickRadii[t] + 1 / pxPerM)) - inner;
            if (outward.LengthSquared() < 1e-8f)
            {
                continue;
            }
            outward = outward.Normalized();
            var from = inner + outward * lineWidth;
            _painter.DrawLine(from, from + outward * tickLength, color, tickWidth, true);
        }
    }

    private void RefreshResourceMarks()
    {
        var world = World;
        var survey = world.SurveyView; // One snapshot for the whole rebuild.
        // The cache is rebuilt only when the world instance, the solar system instance or the
        // survey version changes; a rebuild discards every rim and mined timer.
        if (ReferenceEquals(world, _resourceMarksWorld) &&
            ReferenceEquals(world.SolarSystem, _resourceMarksSystem) &&
            world.SurveyViewVersion == _resourceMarksVersion)
        {
            return;
        }
        _resourceMarksWorld = world;
        _resourceMarksSystem = world.SolarSystem;
        _resourceMarksVersion = world.SurveyViewVersion;
        _resourceMarks.Clear();
        var bodies = world.SolarSystem.Bodies;
        for (var i = 0; i < bodies.Count; i++)
        {
            var body = bodies[i];
            if (!ResourceProfile.HasGround(body))
            {
                continue; // Bodies without ground bear no mappable surface.
            }
            var revealed = survey.RevealedCount(body.Id);
            // A body that has only sampled sectors still gets an entry with no deposits, so its
            // ticks are drawn.
            var sampled = survey.SampledSectors.TryGetValue(body.Id, out var samples) ? samples.Count : 0;
            if (revealed == 0 && sampled == 0)
            {
                continue; // Nothing known: no arc, no tick — the body carries no resource mark at all.
            }
            // Only REVEALED deposits are knowledge.
            var drawn = new List<ResourceDeposit>(revealed);
            var all = ResourceDeposits.Of(body, survey);
            for (var d = 0; d < all.Count; d++)
            {
                if (survey.IsRevealed(all[d]))
                {
                    drawn.Add(all[d]);
                }
            }
            var ticks = SampledSectorBounds(body, survey);
            // Every per-deposit array is parallel to Deposits, and TickRadii is parallel to
            // TickAngles.
            _resourceMarks.Add(new BodyResourceMarks
            {
                Body = body,
                Deposits = drawn.ToArray(),
                Radii = new double[drawn.Count],
                Rims = NewRims(drawn.Count),
                Mined = new bool[drawn.Count],
                CapText = CapTexts(drawn),
                MineCount = new int[drawn.Count],
                TickAngles = ticks,
                TickRadii = new double[ticks.Length],
            });
        }
    }

    // A seam ticks when either sector beside it has been sampled.
    private static double[] SampledSectorBounds(CelestialBody body, ResourceSurvey survey)
    {
        // Seam n lies at tau * n / w, between sector n - 1 (wrapped) and sector n; for example,
        // with w = 4 the seam at 0 rad checks sectors 3 and 0. A count of one or fewer yields no
        // seams.
        var w = ResourceDeposits.SectorCount(body);
        if (w <= 1)
        {
            return [];
        }
        var ticks = new List<double>();
        for (var n = 0; n < w; n++)
        {
            if (survey.IsSampled(body.Id, (n + w - 1) % w) || survey.IsSampled(body.Id, n))
            {
                ticks.Add(Math.Tau * n / w);
            }
        }
        return [.. ticks];
    }

    private static void SampleResourceRadii(BodyResourceMarks marks)
    {
        var body = marks.Body;
        // The terrain version is recorded first so DrawResourceDeposits stops resampling once the
        // radii match it.
        marks.TerrainVersion = body.TerrainVersion;
        for (var n = 0; n < marks.Deposits.Length; n++)
        {
            marks.Radii[n] = body.SurfaceRadiusAt(marks.Deposits[n].CenterAngle);
        }
        // Each tick follows the terrain at its seam.
        for (var t = 0; t < marks.TickAngles.Length; t++)
        {
            marks.TickRadii[t] = body.SurfaceRadiusAt(marks.TickAngles[t]);
        }
    }

    // A colony grows by assignment alone, which bumps no survey version: mines are re-measured at most
    // once a second.
    private void RefreshMinedDeposits(BodyResourceMarks marks, ulong now)
    {
        if (marks.Deposits.Length == 0)
        {
            return; // No scan reveals on this body: nothing to measure, nothing to draw.
        }
        // A zero timestamp means never measured, so the first call always measures; storing at
        // least 1 keeps that sentinel distinct from a tick value of 0.
        if (marks.MinedMeasuredMsec != 0 && now - marks.MinedMeasuredMsec < DepositMinedRefreshMsec)
        {
            return;
        }
        marks.MinedMeasuredMsec = Math.Max(now, 1);
        var budget = ColonyBudget.Measure(World, marks.Body, ColonyViewer.Key(World));
        for (var i = 0; i < marks.Deposits.Length; i++)
        {
            // A deposit counts as mined if its region holds any mine; the caption is rebuilt only
            // when the mine count changes.
            var mines = budget.RegionOf(marks.Deposits[i]).Mines;
            marks.Mined[i] = mines > 0;
            if (mines != marks.MineCount[i])
            {
                marks.MineCount[i] = mines;
                marks.CapText[i] = BodyResourceSummary.CapText(mines, marks.Deposits[i].MineCap);
            }
        }
    }
}
