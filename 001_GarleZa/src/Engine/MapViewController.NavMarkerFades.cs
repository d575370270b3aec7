using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    /// <summary>
    /// Draws a fan of triangles from a centre vertex to the perimeter points, textured and tinted,
    /// in one RenderingServer call on CanvasRid. An open fan leaves out the triangle from the last
    /// point back to the first.
    /// </summary>
    private void DrawMapFanTextured(
        Godot.Vector2 centre,
        Godot.Vector2[] perimeter,
        Godot.Vector2[] perimeterUvs,
        int uvCount,
        Godot.Color tint,
        bool closed,
        Godot.Texture2D texture
    )
    {
        // The perimeter and UV arrays may differ in length, so only points that have a UV are
        // used.
        int perimeterCount = Math.Min(uvCount, perimeter.Length);
        if (perimeterCount < 2 || tint.A <= 0f)
        {
            // With fewer than two points there is no triangle to draw, and a fully transparent
            // tint would draw nothing.
            return;
        }

        // A closed fan of two perimeter points would fold onto itself, so it needs at least three.
        if (closed && perimeterCount < 3)
        {
            return;
        }

        // EnsureMapFanBuffers sizes the vertex, colour and index buffers but not the UV buffer, so
        // the UV buffer is resized here to the same perimeterCount + 1 vertices.
        EnsureMapFanBuffers(perimeterCount, closed);
        if (_mapFanUvs.Length != perimeterCount + 1)
        {
            _mapFanUvs = new Godot.Vector2[perimeterCount + 1];
        }

        _mapFanVerts[0] = centre;
        _mapFanCols[0] = tint;
        // The centre vertex samples the middle of the texture. The perimeter UVs come from the
        // caller, so the caller picks how the texture maps onto the edge.
        _mapFanUvs[0] = new Godot.Vector2(0.5f, 0.5f);
        for (int i = 0; i < perimeterCount; i++)
        {
            _mapFanVerts[i + 1] = perimeter[i];
            _mapFanCols[i + 1] = tint;
            _mapFanUvs[i + 1] = perimeterUvs[i];
        }

        // All triangles share the cached index buffer. Vertex, colour and UV arrays must all be
        // perimeterCount + 1 long, with index 0 as the centre.
        RenderingServer.CanvasItemAddTriangleArray(
            CanvasRid,
            _mapFanIndices,
            _mapFanVerts,
            _mapFanCols,
            _mapFanUvs,
            null,
            null,
            texture.GetRid()
        );
    }

    /// <summary>
    /// Reuses the fan buffers across calls. Vertex and colour arrays are reallocated only when the
    /// vertex count changes, and the index list is rebuilt only when the perimeter count or closure
    /// changes. For example, 4 open points give triangles (0,1,2), (0,2,3), (0,3,4), and 4 closed
    /// points add (0,4,1).
    /// </summary>
    private void EnsureMapFanBuffers(int perimeterCount, bool closed)
    {
        int vertexCount = perimeterCount + 1;
        if (_mapFanVerts.Length != vertexCount)
        {
            _mapFanVerts = new Godot.Vector2[vertexCount];
            _mapFanCols = new Godot.Color[vertexCount];
        }

        // A closed fan has one triangle per perimeter point; an open fan has one fewer.
        int triCount = closed ? perimeterCount : perimeterCount - 1;
        int indexCount = triCount * 3;
        // The index pattern depends only on the count and closure, so a matching cache is returned
        // unchanged.
        if (_mapFanIndexPerimeterCount == perimeterCount && _mapFanIndexClosed == closed)
        {
            return;
        }

        _mapFanIndices = new int[indexCount];
        _mapFanIndexPerimeterCount = perimeterCount;
        _mapFanIndexClosed = closed;
        int w = 0;
        for (int i = 0; i < triCount; i++)
        {
            _mapFanIndices[w++] = 0;
            _mapFanIndices[w++] = i + 1;
            // In a closed fan the last triangle wraps back to perimeter vertex 1 instead of a
            // vertex past the end.
            _mapFanIndices[w++] = closed && i == perimeterCount - 1 ? 1 : i + 2;
        }
    }

    /// <summary>
    /// Draws a body's rings through a RingPainter that is cached per rings definition. The ring
    /// materials on the body's canvas pieces are kept in step, then lighting, fade and geometry go
    /// to the ring, shadow and front canvases.
    /// </summary>
    private void DrawMapRings(
        CelestialBody body,
        BodyRings rings,
        Godot.Vector2 centre,
        float rPx,
        MapViewCamera camera
    )
    {
        Vector2 view = _host.GetViewportRect().Size;
        // Camera altitude is passed as NaN, together with the on-screen radius and the larger
        // viewport side. A fade of zero or less skips all drawing, including the material updates.
        double fade = RingView.Fade(
            rings,
            body.Radius,
            body.AtmosphereTopAltitude,
            cameraAltitudeMetres: double.NaN,
            rPx,
            Math.Max(view.X, view.Y)
        );
        if (fade <= 0)
        {
            return;
        }

        // One painter per ring definition.
        RingPainter painter = _ringPainters.GetOrCreateValue(rings);
        // When Configure returns false nothing is submitted and the canvas materials are left as
        // they were.
        if (!painter.Configure(rings, body.Id, body.Appearance.SurfaceColor))
        {
            return;
        }

        // Each of the four ring pieces (back, front, shadow, under) is reassigned only when its
        // material differs. Shadow uses ShadowMaterial; the other three share RingMaterial.
        if (
            _bodyCanvases.TryGetValue(body.Id, out SurfaceCanvas piece)
            && piece.Rings is not null
            && piece.Rings.Material != (Material)painter.RingMaterial
        )
        {
            piece.Rings.Material = painter.RingMaterial;
        }

        if (
            _bodyCanvases.TryGetValue(body.Id, out piece)
            && piece.RingsFront is not null
            && piece.RingsFront.Material != (Material)painter.RingMaterial
        )
        {
            piece.RingsFront.Material = painter.RingMaterial;
        }

        if (
            _bodyCanvases.TryGetValue(body.Id, out piece)
            && piece.RingsShadow is not null
            && piece.RingsShadow.Material != (Material)painter.ShadowMaterial
        )
        {
            piece.RingsShadow.Material = painter.ShadowMaterial;
        }

        if (
            _bodyCanvases.TryGetValue(body.Id, out piece)
            && piece.RingsUnder is not null
            && piece.RingsUnder.Material != (Material)painter.RingMaterial
        )
        {
            piece.RingsUnder.Material = painter.RingMaterial;
        }

        // RingLighting.For takes _mapLight by ref, so it can change the shared map light state
        // that later frames read.
        RingLightParams lp = RingLighting.For(rings, body, _mapLight.Enabled, ref _mapLight);
        painter.SetFrame(fade, ref lp);

        // The camera angle is passed so the painter can turn the ring ellipse with the map view.
        painter.Submit(
            _ringCanvasRid,
            _ringShadowCanvasRid,
            _ringFrontCanvasRid,
            centre,
            rPx,
            (float)camera.Angle
        );
    }

    /// <summary>Records this frame's ring ellipse for the disc/cover occlusion test.</summary>
    private void AddRingBackdrop(
        BodyRings rings,
        Godot.Vector2 centre,
        float outerPx,
        double cameraAngle
    )
    {
        // The stored angle adds the ring's own rotation to the camera angle, and the squash is the
        // rendered tilt squash. OverRings uses the same values, so its test matches the drawn
        // ellipse.
        _ringBackdrops.Add(
            new RingBackdrop(
                centre,
                outerPx,
                (float)RingGeometry.RenderSquash(rings.TiltSquash),
                (float)(cameraAngle + rings.RotationRad)
            )
        );
    }

    /// <summary>True when <paramref name="at"/> lies inside the outer ellipse of any ring
    /// recorded this frame.</summary>
    private bool OverRings(Godot.Vector2 at)
    {
        // Turns the point into each ellipse's frame and tests u² + w² ≤ 1. For example, with outer
        // 100, squash 0.5, angle 0 and the point 60,40 from the centre, u = 0.6 and w = 0.8, so
        // the sum is exactly 1 and the point counts as inside.
        for (int i = 0; i < _ringBackdrops.Count; i++)
        {
            RingBackdrop rb = _ringBackdrops[i];
            var v = at - rb.Centre;
            var local = v.Rotated(-rb.Angle);
            float u = local.X / rb.Outer;
            // The minor semi-axis is held to at least 1 px, so a squash of 0 (an edge-on ring)
            // does not divide by zero.
            float w = local.Y / Math.Max(rb.Outer * rb.Squash, 1f);
            if (u * u + w * w <= 1f)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Marks where the accepted mission wants a flag planted: an arc along the target body's
    /// surface, a short flag line out from its middle and, unless presenting, a label chip beside
    /// the flag.
    /// </summary>
    private void DrawMissionSurfaceTarget(
        double evalTime,
        Vec2D activePrimaryWorld,
        double pxPerM,
        Func<Vec2D, Godot.Vector2> toScreen
    )
    {
        WorldState world = World;
        string missionId = world?.Progression.AcceptedMissionId;
        // World may be null, and with no accepted mission there is nothing to mark.
        if (missionId == null)
        {
            return;
        }

        MissionDef mission = Core.Career.CareerCatalog.Stock.Missions.TryById(missionId);
        world.MissionStates.TryGetValue(missionId, out MissionState state);
        // Both a current surface target for the mission state and a body for its id in this solar
        // system are needed. A missing mission state reaches MissionSurfaceTarget.Current as the
        // default value.
        if (
            MissionSurfaceTarget.Current(mission, state) is not MissionSurfaceTarget target
            || world.SolarSystem.TryById(target.BodyId) is not CelestialBody body
        )
        {
            return;
        }

        float fade = BodyFilterFade(body);
        // The arc is skipped when the body is filtered out or when its on-screen radius is below
        // SoiEntryMarkerFadeStartPx, because the arc would cover most of a tiny disc.
        if (fade <= 0f || body.Radius * pxPerM < SoiEntryMarkerFadeStartPx)
        {
            return;
        }

        // Positions are relative to the active primary, because toScreen takes offsets in that
        // frame.
        Vec2D bodyRel = body.PositionAtTime(evalTime, world.BodyMotion) - activePrimaryWorld;
        Godot.Vector2 bodyScreen = toScreen(bodyRel);
        float normalOffset = MapPx(3f);
        // The arc has sampleSteps + 1 points, so _missionTargetArc must hold at least that many
        // entries.
        const int sampleSteps = (int)SoiEntryMarkerFadeStartPx;
        for (int i = 0; i <= sampleSteps; i++)
        {
            // The factor (2i/steps − 1) runs from −1 to +1, so theta covers target angle ± half
            // width. The middle sample lands on the target angle when sampleSteps is even.
            double theta =
                target.AngleRadians
                + target.HalfWidthRadians * ((2.0 * i / sampleSteps) - 1.0);
            // The radius is read at each angle, so the arc follows the surface height and not a
            // plain circle.
            double radius = body.SurfaceRadiusAt(theta);
            Godot.Vector2 surface = toScreen(
                new Vec2D(Math.Cos(theta) * radius, Math.Sin(theta) * radius) + bodyRel
            );
            Godot.Vector2 outward = surface - bodyScreen;
            // Each point is pushed 3 map px outward from the body centre so the stroke sits just
            // above the surface. When a point projects onto the centre there is no direction, and
            // the point is kept unshifted.
            _missionTargetArc[i] =
                outward.LengthSquared() < 0.0001f
                    ? surface
                    : surface + outward.Normalized() * normalOffset;
        }

        Color targetColor = NavBurnColor with { A = NucleusLabelFullViews * fade };
        _painter.DrawPolyline(_missionTargetArc, targetColor, MapPx(2.5f), true);
        // The apex is the middle arc sample, and the flag rises from it.
        Godot.Vector2 apex = _missionTargetArc[sampleSteps / 2];
        Godot.Vector2 outwardDirection = apex - bodyScreen;
        // When the apex sits on the body centre, the flag points straight up on screen.
        outwardDirection =
            outwardDirection.LengthSquared() < 0.0001f
                ? new Godot.Vector2(0f, -1f)
                : outwardDirection.Normalized();
        Godot.Vector2 flagTip = apex + outwardDirection * MapPx(10f);
        _painter.DrawLine(apex, flagTip, targetColor, MapPx(1.2f), true);
        // While presenting, only the arc and flag are drawn; the label and chip are left out.
        if (Presenting)
        {
            return;
        }

        // The localized label is rebuilt only when the target changes, not every frame.
        if (_missionTargetLabelFor != target)
        {
            _missionTargetLabelFor = target;
            _missionTargetLabel = Loc.F("Flag goes here: {0}", Loc.T(target.Name));
        }

        Godot.Font font = MapLabelFont;
        int fontSize = MapFont(10);
        float labelWidth = font.GetStringSize(
                _missionTargetLabel,
                HorizontalAlignment.Left,
                -1,
                fontSize
            )
            .X;
        Godot.Vector2 labelAnchor = flagTip + outwardDirection * MapPx(4f);
        // When the flag points left, the text is shifted left by its width so it ends at the
        // anchor and does not run back over the body.
        float labelX =
            outwardDirection.X < 0f ? labelAnchor.X - labelWidth : labelAnchor.X;
        // The 0.35 × font size offset lowers the baseline so the text sits roughly centred on the
        // anchor.
        float labelY = labelAnchor.Y + fontSize * 0.35f;
        DrawMapChip(MapChipRect(new Godot.Vector2(labelX, labelY), labelWidth, fontSize), fade);
        _painter.DrawString(
            font,
            new Godot.Vector2(labelX, labelY),
            _missionTargetLabel,
            HorizontalAlignment.Left,
            -1,
            fontSize,
            targetColor
        );
    }

    /// <summary>
    /// The fade array is indexed by (int)NavMarkerSlot, so slot values must lie in 0..26 and each
    /// Index must equal its position. Index also feeds the label key for markers.
    /// </summary>
    private static FadeSlot[] CreateFadeSlots()
    {
        // 27 slots; the array position, the Index value and the NavMarkerSlot value must stay the
        // same for each.
        return new[]
        {
            new FadeSlot { Index = 0 },
            new FadeSlot { Index = 1 },
            new FadeSlot { Index = 2 },
            new FadeSlot { Index = 3 },
            new FadeSlot { Index = 4 },
            new FadeSlot { Index = 5 },
            new FadeSlot { Index = 6 },
            new FadeSlot { Index = 7 },
            new FadeSlot { Index = 8 },
            new FadeSlot { Index = 9 },
            new FadeSlot { Index = 10 },
            new FadeSlot { Index = 11 },
            new FadeSlot { Index = 12 },
            new FadeSlot { Index = 13 },
            new FadeSlot { Index = 14 },
            new FadeSlot { Index = 15 },
            new FadeSlot { Index = 16 },
            new FadeSlot { Index = 17 },
            new FadeSlot { Index = 18 },
            new FadeSlot { Index = 19 },
            new FadeSlot { Index = 20 },
            new FadeSlot { Index = 21 },
            new FadeSlot { Index = 22 },
            new FadeSlot { Index = 23 },
            new FadeSlot { Index = 24 },
            new FadeSlot { Index = 25 },
            new FadeSlot { Index = 26 }
        };
    }

    private void BeginNavMarkerFrame()
    {
        ulong now = Time.GetTicksUsec();
        double dt =
            _navMarkerFrameUsec == 0 ? double.PositiveInfinity : (now - _navMarkerFrameUsec) / 1_000_000.0;
        _navMarkerFrameUsec = now;
        // A gap longer than 0.25 s (a first frame, a stall or a hidden map) settles fades at once:
        // opened slots jump to 1 and stale slots drop to 0. The stored delta is then 0.
        _navMarkerSettle = dt > 0.25;
        _navMarkerFrameDelta = _navMarkerSettle ? 0f : (float)dt;
        _navWarpSpots.Clear();
    }

    /// <summary>
    /// Ends a marker frame. Slots opened this frame were already painted by Record and only have
    /// their flag reset. The other slots fade out and their last recorded commands are repainted at
    /// the lower fade.
    /// </summary>
    private void EndNavMarkerFrame()
    {
        // The reticle is drawn first, so its FadeBracket opens the TargetReticle slot this frame
        // and the loop below does not treat that slot as stale.
        DrawSelectedTargetReticle();
        float delta = _navMarkerFrameDelta;
        const double FadeOutSeconds = 0.12;
        // Fading out takes 0.12 s from full. At 60 fps, delta ≈ 0.0167 and outStep ≈ 0.139, so a
        // slot at 1 reaches 0 on the eighth stale frame.
        float outStep = (float)(delta / FadeOutSeconds);
        foreach (FadeSlot slot in _navMarkerFades)
        {
            if (slot.Painted)
            {
                slot.Painted = false;
                continue;
            }

            // After a long frame gap, settle the stale slot instead of fading it out.
            slot.Fade = _navMarkerSettle ? 0f : Godot.Mathf.Max(0f, slot.Fade - outStep);
            // A slot that has fully faded drops its commands and point buffers, so a later
            // OpenFadeSlot starts clean.
            if (slot.Fade <= 0f)
            {
                slot.Commands.Clear();
                slot.PointBuffersUsed = 0;
                continue;
            }

            // Replays what the slot drew on the last frame it was opened, so a marker that stops
            // being drawn keeps its last position while it fades.
            for (int index = 0; index < slot.Commands.Count; index++)
            {
                PaintFadeCommand(slot, slot.Commands[index], slot.Fade);
            }
        }
    }

    /// <summary>
    /// Gives the slot for this frame. The first open in a frame raises its fade and drops the
    /// previous frame's commands; later opens in the same frame return the same state, so several
    /// commands collect in one slot.
    /// </summary>
    private FadeSlot OpenFadeSlot(NavMarkerSlot slot)
    {
        FadeSlot state = _navMarkerFades[(int)slot];
        if (!state.Painted)
        {
            // The fade rises by 6.25 per second, reaching full from 0 in 0.16 s. At 60 fps that is
            // about 0.104 per frame.
            state.Fade = _navMarkerSettle
                ? 1f
                : Godot.Mathf.Min(1f, state.Fade + _navMarkerFrameDelta * 6.25f);
            state.Painted = true;
            state.Commands.Clear();
            state.PointBuffersUsed = 0;
        }

        return state;
    }

    /// <summary>
    /// Keeps the command for fade-out replay and paints it now at the slot's current fade.
    /// </summary>
    private void Record(FadeSlot slot, in FadeCommand command)
    {
        slot.Commands.Add(command);
        PaintFadeCommand(slot, command, slot.Fade);
    }

    /// <summary>
    /// Records a marker in a slot and, when it is a visible warp target, adds a warp spot for this
    /// frame.
    /// </summary>
    private void NavMarker(NavMarkerSlot slot, in NavMarkerSnapshot marker)
    {
        var snapshot = marker;
        // A missing outward reference is filled with the current _navOutwardFrom before recording,
        // so a replay during fade-out uses the value from when it was drawn.
        snapshot.OutwardFrom ??= _navOutwardFrom;
        FadeSlot state = OpenFadeSlot(slot);
        Record(state, new FadeCommand { Kind = FadeCommandKind.Marker, Marker = snapshot });
        // Only markers with a warp kind, alpha above 0.1 and a finite warp time give a warp spot,
        // and none are added while presenting.
        if (marker.WarpKind != NavWarpKind.None
            && marker.Alpha > 0.1f
            && double.IsFinite(marker.WarpTime) && !Presenting)
        {
            _navWarpSpots.Add(new NavWarpSpot(
                marker.Point, marker.WarpTime, marker.WarpRel, marker.WarpKind));
        }
    }

    /// <summary>
    /// Wraps NavMarker for the bracket shape; the warp kind defaults to a burn.
    /// </summary>
    private void NavBracketMarker(
        NavMarkerSlot slot,
        Godot.Vector2 point,
        Color tint,
        string title,
        string detail,
        float alpha,
        double warpTime,
        Vec2D warpRel,
        NavWarpKind warpKind = NavWarpKind.Burn
    )
    {
        NavMarker(
            slot,
            new NavMarkerSnapshot
            {
                Shape = NavMarkerShape.Bracket,
                Point = point,
                Tint = tint,
                Title = title,
                Detail = detail,
                Alpha = alpha,
                WarpKind = warpKind,
                WarpTime = warpTime,
                WarpRel = warpRel
            }
        );
    }

    /// <summary>
    /// Draws a navigation path dashed, with its alpha going from 0.65 × alpha at the first sample
    /// to NavPathEndAlpha × alpha at the last.
    /// </summary>
    private void NavPathPolyline(
        NavMarkerSlot slot,
        List<Godot.Vector2> samples,
        float alpha,
        Color color
    )
    {
        FadeDashedPolyline(
            slot,
            samples,
            0.65f * alpha,
            NavPathEndAlpha * alpha,
            OrbitStrokePx(1.2f),
            color
        );
    }

    /// <summary>
    /// Records a dashed polyline whose alpha fades from startAlpha to endAlpha along the samples.
    /// </summary>
    private void FadeDashedPolyline(
        NavMarkerSlot slot,
        List<Godot.Vector2> samples,
        float startAlpha,
        float endAlpha,
        float strokeWidth,
        Color color
    )
    {
        // Fewer than two samples make no segment, and the slot is not opened.
        if (samples.Count < 2)
        {
            return;
        }

        FadeSlot state = OpenFadeSlot(slot);
        // Per-slot point buffers are reused and keep their capacity.
        if (state.PointBuffersUsed == state.PointBuffers.Count)
        {
            state.PointBuffers.Add(new List<Godot.Vector2>(samples.Count));
        }

        // The samples are copied into a buffer owned by the slot, because the caller's list may
        // change before a fade-out replay reads it. The command keeps the buffer's index, not the
        // list itself.
        List<Godot.Vector2> buffer = state.PointBuffers[state.PointBuffersUsed];
        buffer.Clear();
        buffer.AddRange(samples);
        // PointBuffersUsed is increased after its value is stored in the command, so each dashed
        // command in the slot gets its own buffer.
        Record(
            state,
            new FadeCommand
            {
                Kind = FadeCommandKind.Dashed,
                Points = state.PointBuffersUsed++,
                StartAlpha = startAlpha,
                EndAlpha = endAlpha,
                Width = strokeWidth,
                Color = color
            }
        );
    }

    /// <summary>
    /// Records a square bracket. Width holds the half size, as PaintFadeCommand reads it.
    /// </summary>
    private void FadeBracket(
        NavMarkerSlot slot,
        Godot.Vector2 centre,
        float half,
        float arm,
        Color color
    )
    {
        Record(
            OpenFadeSlot(slot),
            new FadeCommand { Kind = FadeCommandKind.Bracket, A = centre, Width = half, Arm = arm, Color = color }
        );
    }

    /// <summary>
    /// Records a straight line of the given width.
    /// </summary>
    private void FadeLine(
        NavMarkerSlot slot,
        Godot.Vector2 from,
        Godot.Vector2 to,
        Color color,
        float width
    )
    {
        Record(
            OpenFadeSlot(slot),
            new FadeCommand { Kind = FadeCommandKind.Line, A = from, B = to, Color = color, Width = width }
        );
    }

    /// <summary>
    /// Records a filled circle; Width holds the radius.
    /// </summary>
    private void FadeCircle(NavMarkerSlot slot, Godot.Vector2 centre, float radius, Color color)
    {
        Record(
            OpenFadeSlot(slot),
            new FadeCommand
            {
                Kind = FadeCommandKind.Circle, A = centre, Width = radius, Color = color
            }
        );
    }

    /// <summary>
    /// Records a filled triangle from the corners A, B and C.
    /// </summary>
    private void FadeTriangle(
        NavMarkerSlot slot,
        Godot.Vector2 a,
        Godot.Vector2 b,
        Godot.Vector2 c,
        Color color
    )
    {
        Record(
            OpenFadeSlot(slot),
            new FadeCommand
            {
                Kind = FadeCommandKind.Triangle,
                A = a,
                B = b,
                C = c,
                Color = color
            }
        );
    }

    /// <summary>
    /// Records text at an anchor; it is left out while presenting.
    /// </summary>
    private void FadeText(
        NavMarkerSlot slot,
        Godot.Vector2 anchor,
        string text,
        int fontSize,
        Color color
    )
    {
        Record(
            OpenFadeSlot(slot),
            new FadeCommand
            {
                Kind = FadeCommandKind.Text,
                A = anchor,
                Text = text,
                FontSize = fontSize,
                Color = color
            }
        );
    }

    /// <summary>
    /// Paints one recorded command with its alpha multiplied by the fade. This is used both when a
    /// command is recorded and when it is replayed during fade-out.
    /// </summary>
    private void PaintFadeCommand(FadeSlot slot, in FadeCommand command, float fade)
    {
        if (fade <= 0f)
        {
            return;
        }

        // For example, a colour with alpha 0.8 at fade 0.5 is painted at alpha 0.4.
        Color color = command.Color with { A = command.Color.A * fade };
        switch (command.Kind)
        {
            case FadeCommandKind.Marker:
                // The label key is built from the slot index, so each slot keeps its own label
                // placement across frames.
                OrbitLabelKey markerKey = new(OrbitLabelSite.NavMarker, null, slot.Index);
                PaintNavMarker(markerKey, command.Marker, fade);
                break;
            case FadeCommandKind.Bracket:
                DrawSquareBracket(command.A, command.Width, command.Arm, color);
                break;
            case FadeCommandKind.Dashed:
                // Dashed lines get the fade through their start and end alphas, so the base colour
                // is passed without scaling.
                DrawDashedFadingPolyline(
                    slot.PointBuffers[command.Points],
                    command.StartAlpha * fade,
                    command.EndAlpha * fade,
                    command.Width,
                    command.Color
                );
                break;
            case FadeCommandKind.Line:
                _painter.DrawLine(command.A, command.B, color, command.Width, true);
                break;
            case FadeCommandKind.Circle:
                _painter.DrawCircle(command.A, command.Width, color);
                break;
            case FadeCommandKind.Triangle:
                _fadeTriangle[0] = command.A;
                _fadeTriangle[1] = command.B;
                _fadeTriangle[2] = command.C;
                _painter.DrawColoredPolygon(_fadeTriangle, color);
                break;
            case FadeCommandKind.Text:
                // Text and chips are hidden while presenting; shapes still draw.
                if (!Presenting)
                {
                    _painter.DrawString(
                        MapLabelFont,
                        command.A,
                        command.Text,
                        HorizontalAlignment.Left,
                        -1,
                        command.FontSize,
                        color
                    );
                }

                break;
            case FadeCommandKind.Chip:
                if (!Presenting)
                {
                    // For a chip, A is the rectangle position, B its size and StartAlpha its
                    // alpha.
                    DrawMapChip(new Godot.Rect2(command.A, command.B), command.StartAlpha * fade, command.Color);
                }

                break;
        }
    }

    /// <summary>
    /// Paints a marker snapshot by its shape, with the marker's alpha multiplied by the slot fade.
    /// </summary>
    private void PaintNavMarker(in OrbitLabelKey labelKey, in NavMarkerSnapshot marker, float fade)
    {
        float alpha = marker.Alpha * fade;
        if (alpha <= 0f)
        {
            return;
        }

        switch (marker.Shape)
        {
            case NavMarkerShape.Bracket:
            {
                // Not drawn while a tap card covers the bracket.
                float half = MapPx(6.5f);
                // The 13 × 13 map px square around the point is tested against a tap card; when it
                // is covered, neither the bracket nor its label is drawn.
                var touchTargets = new Rect2(
                    marker.Point - new Godot.Vector2(half, half),
                    new Godot.Vector2(half, half) * 2
                );
                if (!TapCardCovers(touchTargets))
                {
                    DrawSquareBracket(marker.Point, half, MapPx(3f), marker.Tint with { A = marker.Tint.A * alpha });
                    DrawNavLabel(
                        marker.Point,
                        marker.Title,
                        marker.Detail,
                        alpha,
                        marker.TitleColor,
                        marker.Point,
                        marker.OutwardFrom,
                        half,
                        labelKey,
                        marker.DetailColor
                    );
                }

                break;
            }
            case NavMarkerShape.ClosestPair:
            {
                // The joining line is drawn only when the two points are more than 2 px apart,
                // since the squared length must exceed 4.
                if ((marker.Secondary - marker.Point).LengthSquared() > 4f)
                {
                    _painter.DrawLine(
                        marker.Point,
                        marker.Secondary,
                        new Color(marker.Tint, 0.3f * alpha),
                        MapPx(1f)
                    );
                }

                // The primary point is drawn stronger than the secondary (0.45 × alpha), so the
                // two can be told apart.
                _painter.DrawCircle(
                    marker.Point,
                    MapPx(DepositRingRadiusPx),
                    new Color(marker.Tint, NucleusLabelFullViews * alpha)
                );
                _painter.DrawCircle(
                    marker.Secondary,
                    MapPx(DepositRingRadiusPx),
                    new Color(marker.Tint, 0.45f * alpha)
                );
                DrawNavLabel(
                    marker.Point,
                    marker.Title,
                    marker.Detail,
                    alpha,
                    marker.TitleColor,
                    marker.Point,
                    marker.OutwardFrom,
                    MapPx(DepositRingRadiusPx),
                    labelKey,
                    marker.DetailColor
                );
                break;
            }
            case NavMarkerShape.AimRing:
                // The aim ring is a thin full circle of radius 14 map px drawn with 40 segments.
                _painter.DrawArc(
                    marker.Point,
                    MapPx(14f),
                    0,
                    Mathf.Tau,
                    40,
                    marker.Tint with { A = 0.42f * alpha },
                    OrbitStrokePx(1f),
                    true
                );
                // The aim label sits at Secondary, not at the ring centre, and uses no outward
                // reference or size.
                DrawNavLabel(marker.Secondary, marker.Title, marker.Detail, alpha, NavTargetColor, marker.Point, null, float.NaN, labelKey);
                break;
            case NavMarkerShape.HandoffDot:
            {
                Color handoff = new Color(marker.Tint, alpha);
                _painter.DrawCircle(marker.Point, MapPx(2.15f), handoff);
                if (!Presenting)
                {
                    // The label starts 10 map px right of and 4 map px above the dot. CornerPin
                    // and then PlaceOrbitLabel move the estimated chip, and the total shift is
                    // applied to both the anchor and the chip.
                    Godot.Vector2 labelAnchor = marker.Point + new Godot.Vector2(MapPx(10f), -MapPx(4f));
                    int fontSize = MapFont(11);
                    Rect2 estimateChip = MapChipRect(labelAnchor,
                        MapLabelFont.GetStringSize(marker.Title, HorizontalAlignment.Left, -1, fontSize).X,
                        fontSize);
                    Godot.Vector2 labelOffset = CornerPin(marker.Point, MapPx(2.15f), estimateChip);
                    labelOffset += PlaceOrbitLabel(
                        labelKey,
                        marker.Point,
                        Moved(estimateChip, labelOffset),
                        marker.OutwardFrom,
                        false,
                        out float labelScale
                    );
                    labelAnchor += labelOffset;
                    estimateChip.Position += labelOffset;
                    // PlaceOrbitLabel returns a scale that dims the text and chip together; the
                    // dot itself keeps the full alpha.
                    handoff.A *= labelScale;
                    DrawMapChip(estimateChip, alpha * labelScale);
                    _painter.DrawString(
                        MapLabelFont,
                        labelAnchor,
                        marker.Title,
                        HorizontalAlignment.Left,
                        -1,
                        fontSize,
                        handoff
                    );
                }

                break;
            }
        }
    }

    /// <summary>
    /// Draws the fading bracket around the selected target. The target is checked in a fixed order:
    /// star-system target, then body, then Lagrange point, then another vessel. Only the first one
    /// found is bracketed.
    /// </summary>
    private void DrawSelectedTargetReticle()
    {
        // Brackets whichever navigation target is selected: a star system or a body in it,
        // a body, a Lagrange point or another craft.
        if (Presenting
            || (World.StellarTarget == null
                && World.NavTargetBodyId == null
                && World.NavTargetVesselId == null
                && World.Navigation.LagrangeTarget == null))
        {
            return;
        }

        Rect2 viewRect = _host.GetViewportRect();
        Godot.Vector2 view = viewRect.Size;
        MapViewCamera camera = CurrentCamera();
        double pxPerM = 1d / _metresPerPixel;
        double time = World.EvalTime;
        CelestialBody primaryBody = World.ActiveVessel.PrimaryBody;
        Vec2D primaryWorld = primaryBody.PositionAtTime(time, World.BodyMotion);

        Godot.Vector2 ToScreenLocal(Vec2D offset) =>
            ToGodot(camera.WorldToScreen(offset, ToVec(view)));

        Vec2D BodyWorldPosition(CelestialBody candidate) =>
            candidate.PositionAtTime(time, World.BodyMotion);

        Godot.Vector2 centre;
        float discRadius;
        InterstellarTarget stellarTarget = World.StellarTarget;
        if (stellarTarget != null)
        {
            GarleZa.Core.Galaxy.StarSystemDef star =
                GalacticCatalog.Default.TryById(stellarTarget.StarSystemId);
            // A star target is bracketed only while the galaxy view is shown.
            if (star == null || !GalaxyShown)
            {
                return;
            }

            // While this star's system is shown as a remote preview, bracket the target
            // body inside it; otherwise bracket the star on the galaxy chart.
            if (_remotePreviewVisibleLastDraw
                && _remotePreviewStar?.Id == star.Id
                && _remotePreviewSystem?.TryById(stellarTarget.ObjectId) is CelestialBody remote)
            {
                // The replica's body motion may be null, and it is passed on to PositionAtTime as
                // it is.
                var motion = FlightSession?.Client?.JourneyMapReplica(star.Id)?.BodyMotion;

                Vec2D RemotePosition(CelestialBody candidate) =>
                    candidate.PositionAtTime(_remotePreviewEvalTime, motion);

                (Vec2D worldOffset, double worldRadius) = TargetDisc(
                    remote,
                    pxPerM,
                    RemotePosition);
                SolarSystem remoteSystem = _remotePreviewSystem;
                Vec2D remoteSun = remoteSystem.Sun.PositionAtTime(
                    _remotePreviewEvalTime,
                    motion);
                MapViewCamera remoteCamera = CameraInRemoteSystem(star);
                centre = ToGodot(remoteCamera.WorldToScreen(worldOffset - remoteSun, ToVec(view)));
                discRadius = (float)(worldRadius * pxPerM);
            }
            else
            {
                // On the galaxy chart, charted standalone landmarks use their own radius and other
                // stars use the fixed LagrangeFocal size.
                centre = _galacticOffsetToScreen(star.PositionLightYears, Vec2D.Zero);
                discRadius = ChartedStandaloneLandmarkIds.Contains(star.Id)
                    ? ChartedLandmarkRadius(star)
                    : MapPx(LagrangeFocal);
            }
        }
        else if (World.NavTargetBodyId is string bodyId
            && World.SolarSystem.TryById(bodyId) is CelestialBody targetBody)
        {
            (Vec2D worldOffset, double worldRadius) = TargetDisc(targetBody, pxPerM, BodyWorldPosition);
            // TargetDisc may move a barycentre target toward its dominant member, and the result
            // is shown relative to the primary.
            centre = ToScreenLocal(worldOffset - primaryWorld);
            discRadius = (float)(worldRadius * pxPerM);
        }
        else if (World.Navigation.LagrangeTarget is LagrangeTarget lagrangeTarget
            && lagrangeTarget.TryPoint(
                World.SolarSystem,
                World.Gravity,
                time,
                World.BodyMotion,
                out LagrangePoint point))
        {
            // A Lagrange point has no disc, so a fixed 9 map px radius is used.
            centre = ToScreenLocal(point.State.Position - primaryWorld);
            discRadius = MapPx(9f);
        }
        else if (World.NavTargetVesselId is string vesselId)
        {
            // Another craft: relative to the active vessel across interstellar space,
            // otherwise in the viewed primary's frame.
            if (InterstellarFlightResolver.TryRelativeTarget(
                World,
                World.ActiveVessel,
                vesselId,
                out Vec2D interstellarOffset,
                out _,
                out _))
            {
                // The interstellar offset is relative to the active vessel, so it is added to the
                // vessel's position in the primary frame.
                centre = ToScreenLocal(
                    ActivePositionInPrimaryFrame(World.ActiveVessel) + interstellarOffset);
            }
            else if (World.ById(vesselId) is Vessel interplanetaryVessel)
            {
                // Inside the system, the other vessel's position is moved into the viewed
                // primary's frame.
                centre = ToScreenLocal(
                    interplanetaryVessel.State.Position
                    + OtherVesselFrameOffset(
                        interplanetaryVessel,
                        primaryBody,
                        primaryWorld,
                        time));
            }
            else
            {
                return;
            }
            discRadius = MapPx(7f);
        }
        else
        {
            return;
        }

        // The bracket is skipped when the position is not finite, when the disc fills a quarter or
        // more of the shorter view side (270 px on a 1920 × 1080 view), or when the centre lies
        // further outside the view than the bracket half size.
        if (!float.IsFinite(centre.X)
            || !float.IsFinite(centre.Y)
            || !float.IsFinite(discRadius)
            || discRadius >= Math.Min(view.X, view.Y) * .25f
            || !new Rect2(Godot.Vector2.Zero, view)
                .Grow(TargetReticleHalf(discRadius))
                .HasPoint(centre))
        {
            return;
        }

        // The bracket goes through the fade slots, so clearing the target fades it out instead of
        // removing it at once.
        DrawTargetDiscBracket(centre, discRadius);
    }

    /// <summary>
    /// Brackets a target disc; the bracket grows with the disc radius, with a minimum size.
    /// </summary>
    private void DrawTargetDiscBracket(Godot.Vector2 centre, float discRadius)
    {
        float half = TargetReticleHalf(discRadius);
        // The arm length is a quarter of the half size, but never less than 3.5 map px.
        float arm = Math.Max(half * .25f, MapPx(3.5f));
        FadeBracket(NavMarkerSlot.TargetReticle, centre, half, arm, TargetReticleColor);
    }

    /// <summary>
    /// The half size leaves 4 map px around the disc, with a floor of 9. With MapPx returning its
    /// argument, a 2 px disc gives max(6, 9) = 9, and a 20 px disc gives 24.
    /// </summary>
    private static float TargetReticleHalf(float discRadius) =>
        Math.Max(discRadius + MapPx(4f), MapPx(9f));

    /// <summary>
    /// Position and radius of a nav target. A barycentre blends toward its dominant
    /// member by the binary's split fade; nested binaries recurse up to a fixed depth.
    /// </summary>
    private (Vec2D Position, double Radius) TargetDisc(
        CelestialBody body,
        double pxPerM,
        Func<CelestialBody, Vec2D> position,
        int depth = 0)
    {
        Vec2D p = position(body);
        // Plain bodies, and barycentres nested 8 or more deep, return their own position and
        // radius.
        if (!body.IsBarycenter || depth >= 8)
        {
            // Black holes use their marker's outer radius, converted to world units.
            return (p, body.IsBlackHole
                ? BlackHoleMarkerOuterPx(body.Radius * pxPerM) / pxPerM
                : body.Radius);
        }

        CelestialBody dominant = DominantBinaryMember(body);
        // When DominantBinaryMember returns the barycentre itself, no member is preferred.
        if (dominant == body)
        {
            // No dominant member: stay on the barycentre.
            return (p, body.Radius);
        }

        // Position and radius move toward the dominant member by the split factor. With split 0.5,
        // a barycentre at 0,0 with radius 0 and a member at 10,0 with radius 4 give 5,0 and radius
        // 2.
        double split = BinarySplitFade(body, pxPerM);
        (Vec2D lead, double leadRadius) = TargetDisc(dominant, pxPerM, position, depth + 1);
        return (p + (lead - p) * split, body.Radius + (leadRadius - body.Radius) * split);
    }
}
