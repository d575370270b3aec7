/*
 * Computes and draws the map view's manual-navigation overlays and the surface detail of bodies.
 * The marker methods fill a ManualMarks struct by reference with an approach or encounter marker,
 * placed in the same frame and faded by the same zoom rules as the wireframes. The draw methods
 * later turn the stored _manualMarks, and the transfer's arrival, into NavMarker snapshots.
 * Planned conic arcs are sampled into screen polylines. Overhang bands, carved interiors,
 * material-edit cut triangles and triangle fans are built in reusable vertex buffers and sent to
 * the canvas with RenderingServer triangle arrays. Material cuts take two passes over visible
 * chunks: one counts triangles to size the buffers, the other writes the vertices.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Navigation.Manual;
using GarleZa.Core.Orbit;
using GarleZa.Core.Physics;
using GarleZa.Core.Sim;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Engine;

  /// <summary>
  /// The interactive map view: orbits, bodies and navigation markers on a
  /// zoom/pan camera.
  /// </summary>
  internal sealed partial class MapViewController
  {
    /// <summary>
    /// Closest-approach / Opp.pass / encounter marker, in the same frames the
    /// wireframes draw it (World.md §11.4).
    /// </summary>
    private void ComputeApproachLineMark(ref ManualMarks marks, CelestialBody primary,
        KeplerianElements vesselOrbit, double evalTime, double pxPerM,
        Func<Vec2D, Vector2> toScreen)
    {
      ManualApproachLines lines = ManualNavigation.Lines;
      ApproachPoint point;
      int turns;
      bool encounter;
      // The multi-turn closest approach wins over the next pass, and a next pass counts as one
      // turn. With neither point valid the method returns and leaves marks as they were.
      if (lines.OverTurns.Valid) { point = lines.OverTurns; turns = lines.Turns; encounter = lines.OverTurnsEncounter; }
      else if (lines.NextPass.Valid) { point = lines.NextPass; turns = 1; encounter = lines.NextPassEncounter; }
      else return;
      // Seconds until the chosen point; a negative value means the point is already behind the
      // current simulation time.
      double countdown = point.Time - World.SimTime;
      // The negated comparison rejects a NaN countdown as well as a past one, so no marker is set
      // for either.
      if (!(countdown >= 0.0)) return;
      // In the parent frame the line positions are relative to the primary's parent. Adding
      // ParentOffset, which is parent minus primary, turns them into positions relative to the
      // primary at evalTime.
      Vec2D offset = lines.ParentFrame ? ParentOffset(primary, evalTime) : Vec2D.Zero;

      // Setting ApproachPair makes DrawManualApproachMarker draw the ClosestPair shape, which
      // links the craft point to the target point.
      marks.Approach = true;
      marks.ApproachPair = true;
      marks.ApproachCraft = toScreen(point.CraftPosition + offset);
      marks.ApproachTarget = toScreen(point.TargetPosition + offset);
      // A parent-frame line around a body that has a parent fades with that ancestor's SOI leg.
      // Any other line fades with the vessel orbit's zoom fade.
      float alpha = lines.ParentFrame && primary.Parent is { } ancestor
          ? AncestorLegSoiFade(ancestor, primary, evalTime, pxPerM, toScreen)
          : VesselOrbitZoomFade(vesselOrbit, pxPerM);
      marks.ApproachAlpha = alpha;
      // Green marks an approach several turns out. Within one turn the usual navigation target
      // colour is used.
      marks.ApproachColor = turns > 1 ? AppTheme.Deck.Green : NavTargetColor;
      marks.ApproachTitle = encounter ? Loc.T("Encounter") : Loc.F("Closest {0}", FormatSeparation(point.Distance));
      marks.ApproachDetail = SignedCountdown(countdown) + " (" + ManualNavText.ApproachTurns(turns) + ")";
      marks.ApproachTime = point.Time;
      // ApproachTime and ApproachRel become the warp target: DrawManualApproachMarker passes them
      // on with the Pass warp kind.
      marks.ApproachRel = point.CraftPosition + offset;
      marks.ApproachWarpable = true;
    }

    /// <summary>
    /// Closest-approach / encounter marker on the active-vessel final-approach
    /// line, matching the final-approach wireframe.
    /// </summary>
    private void ComputeFinalApproachMark(ref ManualMarks marks, KeplerianElements vesselOrbit,
        double pxPerM, Func<Vec2D, Vector2> toScreen)
    {
      ManualNavigationSession nav = ManualNavigation;
      Vessel vessel = World.ActiveVessel;
      // The alpha is written before either branch, so it holds the vessel-orbit zoom fade
      // whichever marker follows, or none.
      marks.ApproachAlpha = VesselOrbitZoomFade(vesselOrbit, pxPerM);

      ApproachPoint closest = nav.Closest;
      if (closest.Valid)
      {
        // The final kind sets the colour: red for an impact, amber for anything else. It also sets
        // the title: Encounter, Impact, or the closest separation.
        ManualFinalKind kind = ManualNavigationControls.FinalKindOf(World, nav);
        marks.Approach = true;
        marks.ApproachPair = true;
        marks.ApproachCraft = toScreen(closest.CraftPosition);
        marks.ApproachTarget = toScreen(closest.TargetPosition);
        marks.ApproachColor = kind == ManualFinalKind.Impact ? AppTheme.Deck.Red : AppTheme.Deck.Amber;
        marks.ApproachTitle = kind switch
        {
          ManualFinalKind.Encounter => Loc.T("Encounter"),
          ManualFinalKind.Impact    => Loc.T("Impact"),
          _                         => Loc.F("Closest {0}", FormatSeparation(closest.Distance)),
        };
        // Closest-approach positions are used without a frame offset. The detail pairs the signed
        // countdown with the relative speed at that point.
        marks.ApproachDetail = SignedCountdown(closest.Time - World.SimTime)
            + ", Δv " + TelemetryText.Speed(closest.RelativeSpeed);
        return;
      }

      // With no closest point, the fallback is a plain bracket at the target, found as the
      // vessel's position plus the relative vector. If no relative vector is available, nothing is
      // set.
      if (!ManualNavigationRequests.TryTargetRelative(World, vessel, out Vec2D rel, out _)) return;
      marks.Approach = true;
      // With no pair, the Bracket shape is drawn and ApproachTarget is not used.
      marks.ApproachPair = false;
      marks.ApproachCraft = toScreen(vessel.State.Position + rel);
      marks.ApproachColor = AppTheme.Deck.Green;
      marks.ApproachTitle = Loc.F("Distance {0}", FormatSeparation(rel.Length));
      marks.ApproachDetail = "";
    }

    /// <summary>The marked segment's frame at this map body — the same rule as the wireframe.</summary>
    private Vec2D ParentOffset(CelestialBody primary, double evalTime)
    {
      // Zero at a root body. Otherwise this is the vector from the primary to its own parent at
      // evalTime, evaluated with the world's body-motion model.
      return primary.Parent is { } ancestor
          ? ancestor.PositionAtTime(evalTime, World.BodyMotion) - primary.PositionAtTime(evalTime, World.BodyMotion)
          : Vec2D.Zero;
    }

    private void DrawManualTransferMarkers()
    {
      // The approach marker is drawn first and does not depend on a transfer. The arrival bracket
      // also needs valid marks, a transfer to draw and a positive arrival alpha.
      DrawManualApproachMarker();
      if (!_manualMarks.Valid || ManualTransferToDraw() is not { } transfer || _manualMarks.ArrivalAlpha <= 0f) return;
      // The transfer's efficiency colour tints the bracket, its title and its detail alike.
      Color efficiencyColor = ManualNavColors.Efficiency(transfer.Efficiency);
      NavMarker(NavMarkerSlot.Arrival, new NavMarkerSnapshot
      {
        Shape       = NavMarkerShape.Bracket,
        Point       = _manualMarks.Arrival,
        Tint        = efficiencyColor,
        TitleColor  = efficiencyColor,
        DetailColor = efficiencyColor,
        // A vessel target reached directly is an encounter; anything else an arrival.
        Title       = World.NavTargetVesselId != null && ManualNavigation.ViaBodyId == null ? Loc.T("Encounter") : Loc.T("Arrival"),
        Detail      = SignedCountdown(transfer.ArrivalTime - World.SimTime),
        Alpha       = _manualMarks.ArrivalAlpha,
        WarpKind    = NavWarpKind.None,
        WarpTime    = double.NaN,
      });
    }

    private void DrawManualApproachMarker()
    {
      ManualMarks marks = _manualMarks;
      // The struct is read from a copy. It draws nothing when no approach was set, when it has
      // faded to zero, or while manual navigation is hidden.
      if (!marks.Approach || marks.ApproachAlpha <= 0f || !ManualNavigationShows) return;
      // A warpable marker offers a Pass warp to ApproachTime. Otherwise WarpTime is NaN with the
      // None kind.
      NavMarker(NavMarkerSlot.Approach, new NavMarkerSnapshot
      {
        Shape       = marks.ApproachPair ? NavMarkerShape.ClosestPair : NavMarkerShape.Bracket,
        Point       = marks.ApproachCraft,
        Secondary   = marks.ApproachTarget,
        Tint        = marks.ApproachColor,
        TitleColor  = marks.ApproachColor,
        DetailColor = marks.ApproachColor,
        Title       = marks.ApproachTitle,
        Detail      = marks.ApproachDetail,
        Alpha       = marks.ApproachAlpha,
        WarpKind    = marks.ApproachWarpable ? NavWarpKind.Pass : NavWarpKind.None,
        WarpTime    = marks.ApproachWarpable ? marks.ApproachTime : double.NaN,
        WarpRel     = marks.ApproachRel,
      });
    }

    private float ArrivalAlpha(ManualTransfer transfer, double pxPerM)
    {
      // A body destination fades with that body's zoom visibility. A vessel encounter, which has
      // no arrival body, fades with the transfer orbit's own elements.
      if (ArrivalBody() is { } body) return ZoomVisibilityForBody(body, pxPerM);
      return VesselOrbitZoomFade(transfer.Transfer.Elements, pxPerM);
    }

    /// <summary>Destination body to arrive at, or null for a vessel encounter.</summary>
    private CelestialBody ArrivalBody() => ManualNavigationRequests.ArrivalBody(World);

    /// <summary>
    /// The main arc's frame fade (World.md §11.3) — the same "the frame's parent
    /// SOI fades it" rule as the closest-approach marker, for any parent body
    /// with a parent of its own.
    /// </summary>
    private float MainArcAlpha(ManualTransfer transfer, CelestialBody primary,
        double evalTime, double pxPerM, Func<Vec2D, Vector2> toScreen) =>
        primary.Parent is { } parent && ParentFrame(transfer)
            ? AncestorLegSoiFade(parent, primary, evalTime, pxPerM, toScreen)
            : 1f;

    /// <summary>Whether this transfer's main arc is drawn in its parent's frame (a body moon pass).</summary>
    private static bool ParentFrame(ManualTransfer transfer) =>
        transfer.Geometry is ManualGeometry.FromChildBody or ManualGeometry.ReturnFromMoon;

    /// <summary>The relative frame this transfer's main arc is drawn in, at evalTime.</summary>
    private Vec2D MainFrameOffset(ManualTransfer transfer, CelestialBody primary, double evalTime)
    {
      // Uses the same offset as ParentOffset, but only for the two child-body geometries; all
      // other arcs stay in the primary's frame.
      if (ParentFrame(transfer) && primary.Parent is { } parent)
        return parent.PositionAtTime(evalTime, World.BodyMotion) - primary.PositionAtTime(evalTime, World.BodyMotion);
      return Vec2D.Zero;
    }

    /// <summary>
    /// One planned conic arc in the map: the same trail path the live trajectory
    /// and the on-rails orbit use (World.md §11.3), drawn at a flat, fade-scaled alpha.
    /// </summary>
    private void DrawManualArc(in ConicTrack track, double from, double to, Vec2D offset, float alpha, Color color, Func<Vec2D, Vector2> toScreen)
    {
      KeplerianElements e = track.Elements;
      // Nothing is drawn when the arc is fully faded or its elements are not drawable.
      if (alpha <= 0f || !e.IsDrawable) return;
      // The start and end true anomalies come from the track's positions at the two times.
      double nu0 = OrbitSolver.TrueAnomalyAt(e, track.StateAt(from).Position);
      // A non-finite end time, infinity or NaN, draws 99.9% of a revolution in the orbit's
      // direction so the ends do not meet. For example, a prograde nu0 of 0 gives nu1 ≈ 6.277 rad.
      double nu1 = double.IsFinite(to)
          ? OrbitSolver.TrueAnomalyAt(e, track.StateAt(to).Position)
          : nu0 + (e.Prograde ? 2.0 * Math.PI : -2.0 * Math.PI) * 0.999;
      // The arc is sampled into 256 screen points, shifted by the frame offset.
      List<Vector2> points = ScreenSamplesForOrbit(e, nu0, nu1, offset, toScreen, 256);
      // A polyline needs at least two points, so a smaller sample yields no path.
      if (points.Count < 2) return;
      NavPathPolyline(NavMarkerSlot.TransferTrajectory, points, alpha, color);
    }

    #region surface

    /// <summary>
    /// Surface overhang bands between neighbouring surface points, filled and,
    /// where the body has a picture, stroked with its texture.
    /// </summary>
    /// <param name="closed">True where the points form a full ring; false where
    /// they are an open arc whose ends do not join.</param>
    private void DrawMapAuthoredOverhangs(CelestialBody body, double[] angles,
                                          SurfaceChain chain, int count,
                                          Vec2D bodyOriginRel, MapViewCamera cam, Vector2 view,
                                          Color fill, Texture2D texture, BodyPicture picture,
                                          bool closed)
    {
      // Without a solid field, or with fewer than two surface points, there are no bands to join.
      if (body.SolidField.IsEmpty || count < 2) return;

      double pxPerM = 1.0 / cam.MetresPerPixel;
      double cos = Math.Cos(cam.Angle);
      double sin = Math.Sin(cam.Angle);
      double halfW = view.X * 0.5;
      double halfH = view.Y * 0.5;
      double ox = bodyOriginRel.X - cam.Focus.X;
      double oy = bodyOriginRel.Y - cam.Focus.Y;

      // Maps body-local metres to the screen. It adds the body origin relative to the camera
      // focus, scales by pixels per metre, rotates by the camera angle and centres on the
      // viewport. Example: at 1000 m/px, angle 0 and focus on the origin, (5000, 0) on an 800×600
      // view becomes (405, 300).
      Vector2 Project(double mu, double ly)
      {
        double onx = (ox + mu) * pxPerM;
        double ony = (oy + ly) * pxPerM;
        return new Vector2(
            (float)(halfW + onx * cos - ony * sin),
            (float)(halfH + onx * sin + ony * cos));
      }

      // Floored at 1 m so the picture UV never divides by zero.
      double maximumRadius = Math.Max(body.MaxSurfaceRadius, 1.0);
      bool hasPicture = texture != null && picture != null;
      double pictureScale = hasPicture ? RimInsetUvFor(texture) : 0.0;
      // Map space carries no lighting, so the stroke is unmodulated — the
      // surface fill's multiplier drops out.
      var stroke = new Color(1f, 1f, 1f, fill.A);
      int v = 0;
      int ix = 0;
      // An open arc stops one point early so its last point is not joined back to its first. A
      // closed ring joins its last point to index 0.
      int stop = closed ? count : count - 1;
      for (int n = 0; n < stop; n++)
      {
        int next = n + 1 == count ? 0 : n + 1;
        // Only band indices both neighbours have are joined. For example, 3 voids beside 2 voids
        // give 2 quads.
        int pairs = Math.Min(chain.VoidCountAt(n), chain.VoidCountAt(next));
        for (int pair = 0; pair < pairs; pair++)
        {
          if (!chain.TryGetBand(n, pair, out double innerA, out double outerA)) continue;
          if (!chain.TryGetBand(next, pair, out double innerB, out double outerB)) continue;
          // Below ~3 px the band is sub-pixel at this zoom: the carve
          // would read as a stray triangle, not an overhang.
          if ((outerA - innerA) * pxPerM < 3.0 || (outerB - innerB) * pxPerM < 3.0) continue;
          // Buffers grow by doubling, with a minimum of 64 vertices, and keep 6 indices per 4
          // vertices. These are the same buffers DrawMapCarvedInteriors fills.
          if (_mapStripVerts.Length < v + 4)
          {
            int sz = Math.Max(64, _mapStripVerts.Length * 2);
            Array.Resize(ref _mapStripVerts, sz); Array.Resize(ref _mapStripUvs, sz);
            Array.Resize(ref _mapStripCols, sz); Array.Resize(ref _mapStripIndices, sz / 4 * 6);
          }
          double mu0 = angles[n], mu1 = angles[next];
          double cu0 = Math.Cos(mu0), su0 = Math.Sin(mu0);
          double cu1 = Math.Cos(mu1), su1 = Math.Sin(mu1);
          int bs = v;
          // Quad corners go outer A, outer B, inner B, inner A. The two triangles (0,1,2) and
          // (0,2,3) then cover it without crossing.
          _mapStripVerts[bs]     = Project(cu0 * outerA, su0 * outerA);
          _mapStripVerts[bs + 1] = Project(cu1 * outerB, su1 * outerB);
          _mapStripVerts[bs + 2] = Project(cu1 * innerB, su1 * innerB);
          _mapStripVerts[bs + 3] = Project(cu0 * innerA, su0 * innerA);
          if (hasPicture)
          {
            // Outer points take the picture UV on the boundary; inner points
            // scale it toward the centre by the band's depth.
            Vector2 outerUvA = BodyPictureUv(picture, mu0, cu0 * outerA, su0 * outerA, maximumRadius, pictureScale);
            Vector2 outerUvB = BodyPictureUv(picture, mu1, cu1 * outerB, su1 * outerB, maximumRadius, pictureScale);
            // The ratio pulls an inner UV toward the texture centre. Example: inner 800 m over
            // outer 1000 m gives 0.8, so UV (0.9, 0.5) becomes (0.82, 0.5). A near-zero outer
            // radius keeps the scale at 1.
            float innerScaleA = outerA > 1e-9 ? (float)(innerA / outerA) : 1f;
            float innerScaleB = outerB > 1e-9 ? (float)(innerB / outerB) : 1f;
            _mapStripUvs[bs]     = outerUvA;
            _mapStripUvs[bs + 1] = outerUvB;
            _mapStripUvs[bs + 2] = new Vector2(0.5f + (outerUvB.X - 0.5f) * innerScaleB,
                                               0.5f + (outerUvB.Y - 0.5f) * innerScaleB);
            _mapStripUvs[bs + 3] = new Vector2(0.5f + (outerUvA.X - 0.5f) * innerScaleA,
                                               0.5f + (outerUvA.Y - 0.5f) * innerScaleA);
          }
          _mapStripCols[bs] = fill; _mapStripCols[bs + 1] = fill;
          _mapStripCols[bs + 2] = fill; _mapStripCols[bs + 3] = fill;
          _mapStripIndices[ix++] = bs; _mapStripIndices[ix++] = bs + 1; _mapStripIndices[ix++] = bs + 2;
          _mapStripIndices[ix++] = bs; _mapStripIndices[ix++] = bs + 2; _mapStripIndices[ix++] = bs + 3;
          v += 4;
        }
      }
      // No band passed the checks, so nothing is submitted.
      if (ix == 0) return;
      // ToArray copies only the used span, so the fill pass keeps its colours while the buffer is
      // overwritten for the stroke.
      RenderingServer.CanvasItemAddTriangleArray(CanvasRid,
          _mapStripIndices.AsSpan(0, ix).ToArray(),
          _mapStripVerts.AsSpan(0, v).ToArray(),
          _mapStripCols.AsSpan(0, v).ToArray());
      if (hasPicture)
      {
        // The stroke is drawn unlit, so the multiplier is neutral.
        for (int i = 0; i < v; i++) _mapStripCols[i] = stroke;
        // The textured pass reuses the fill's vertices and indices. Only the colours, now the
        // white stroke, and the UVs differ.
        RenderingServer.CanvasItemAddTriangleArray(CanvasRid,
            _mapStripIndices.AsSpan(0, ix).ToArray(),
            _mapStripVerts.AsSpan(0, v).ToArray(),
            _mapStripCols.AsSpan(0, v).ToArray(),
            _mapStripUvs.AsSpan(0, v).ToArray(),
            texture: texture.GetRid());
      }
    }

    /// <summary>
    /// Interior voids of a body without material edits, drawn as dark bands
    /// between neighbouring surface points whose voids are both full.
    /// </summary>
    private void DrawMapCarvedInteriors(CelestialBody body, double[] angles,
                                        SurfaceChain chain, int count,
                                        Vec2D bodyOriginRel, MapViewCamera cam, Vector2 view,
                                        Color fill, bool closed)
    {
      MaterialField2D field = body.MaterialField;
      // Bodies with material edits draw their cavities through DrawMapMaterialCuts, so this path
      // steps aside for them.
      if (field?.HasEdits == true) return;
      if (body.SolidField.IsEmpty || count < 2) return;

      // Carved voids draw as a translucent black, independent of the body's picture.
      var cavity = new Color(0f, 0f, 0f, fill.A * 0.8f);
      double pxPerM = 1.0 / cam.MetresPerPixel;
      double cos = Math.Cos(cam.Angle);
      double sin = Math.Sin(cam.Angle);
      double halfW = view.X * 0.5;
      double halfH = view.Y * 0.5;
      double ox = bodyOriginRel.X - cam.Focus.X;
      double oy = bodyOriginRel.Y - cam.Focus.Y;

      Vector2 Project(double lx, double ly)
      {
        double onx = (ox + lx) * pxPerM;
        double ony = (oy + ly) * pxPerM;
        return new Vector2(
            (float)(halfW + onx * cos - ony * sin),
            (float)(halfH + onx * sin + ony * cos));
      }

      int vertexCount = 0;
      int indexCount = 0;
      int stop = closed ? count : count - 1;
      for (int pointIndex = 0; pointIndex < stop; pointIndex++)
      {
        int next = pointIndex + 1 == count ? 0 : pointIndex + 1;
        int bandCount = Math.Min(chain.VoidCountAt(pointIndex), chain.VoidCountAt(next));
        for (int band = 0; band < bandCount; band++)
        {
          chain.GetVoid(pointIndex, band,
              out double innerA, out double outerA, out bool fullA);
          chain.GetVoid(next, band,
              out double innerB, out double outerB, out bool fullB);
          // Only bands that are full at both neighbouring points become dark quads. A partial void
          // at either end skips the band.
          if (!fullA || !fullB) continue;

          // Uses the same growth rule and shared buffers as the overhang bands.
          if (_mapStripVerts.Length < vertexCount + 4)
          {
            int sz = Math.Max(64, _mapStripVerts.Length * 2);
            Array.Resize(ref _mapStripVerts, sz); Array.Resize(ref _mapStripUvs, sz);
            Array.Resize(ref _mapStripCols, sz); Array.Resize(ref _mapStripIndices, sz / 4 * 6);
          }
          double u0 = Math.Cos(angles[pointIndex]), v0 = Math.Sin(angles[pointIndex]);
          double u1 = Math.Cos(angles[next]), v1 = Math.Sin(angles[next]);
          int bs = vertexCount;
          // Same corner order and two-triangle split as the overhang quads.
          _mapStripVerts[bs]     = Project(u0 * outerA, v0 * outerA);
          _mapStripVerts[bs + 1] = Project(u1 * outerB, v1 * outerB);
          _mapStripVerts[bs + 2] = Project(u1 * innerB, v1 * innerB);
          _mapStripVerts[bs + 3] = Project(u0 * innerA, v0 * innerA);
          _mapStripCols[bs] = cavity; _mapStripCols[bs + 1] = cavity;
          _mapStripCols[bs + 2] = cavity; _mapStripCols[bs + 3] = cavity;
          _mapStripIndices[indexCount++] = bs; _mapStripIndices[indexCount++] = bs + 1;
          _mapStripIndices[indexCount++] = bs + 2;
          _mapStripIndices[indexCount++] = bs; _mapStripIndices[indexCount++] = bs + 2;
          _mapStripIndices[indexCount++] = bs + 3;
          vertexCount += 4;
        }
      }
      if (indexCount == 0) return;
      RenderingServer.CanvasItemAddTriangleArray(CanvasRid,
          _mapStripIndices.AsSpan(0, indexCount).ToArray(),
          _mapStripVerts.AsSpan(0, vertexCount).ToArray(),
          _mapStripCols.AsSpan(0, vertexCount).ToArray());
    }

    private void DrawMapMaterialCuts(CelestialBody body, Vec2D bodyOriginRel, MapViewCamera camera,
                                     Vector2 view, Color bodyFill, Texture2D bodyTexture,
                                     BodyPicture picture)
    {
      // World.md S 13.3: the map shows the body's material edits. Cut
      // triangles draw in a darkened cavity tone, and the surface picture,
      // when there is one, is drawn over the same triangles.
      MaterialField2D field = body.MaterialField;
      if (field == null || !field.HasEdits) return;

      // First pass: counts the triangles in visible chunks so the buffers can be sized exactly
      // before any vertex is written.
      int chunkCount = field.EditedContourChunkCount;
      Vec2D viewport = ToVec(view);
      int visibleTriangleCount = 0;
      for (int chunk = 0; chunk < chunkCount; chunk++)
      {
        if (MapMaterialChunkVisible(field, chunk, bodyOriginRel, camera, viewport))
          visibleTriangleCount += field.CutTriangleChunkAt(chunk).Length;
      }
      int vertexCount = visibleTriangleCount * 3;
      if (vertexCount == 0) return;
      // Reallocated only when the count changes, so each array's full length equals vertexCount
      // and can be submitted whole.
      if (_mapCutVerts.Length != vertexCount)
      {
        _mapCutVerts = new Vector2[vertexCount];
        _mapCutCols = new Color[vertexCount];
        _mapCutIndices = new int[vertexCount];
      }

      int addedVertexCount = visibleTriangleCount * 3;
      // addedVertexCount equals vertexCount and is already known to be positive here. The picture
      // layer also needs both a texture and a picture.
      bool hasPicture = bodyTexture != null && picture != null && addedVertexCount > 0;
      if (hasPicture && _mapCutPictureVerts.Length != addedVertexCount)
      {
        _mapCutPictureVerts = new Vector2[addedVertexCount];
        _mapCutPictureUvs = new Vector2[addedVertexCount];
        _mapCutPictureCols = new Color[addedVertexCount];
        _mapCutPictureIndices = new int[addedVertexCount];
      }
      // The cavity tone keeps the fill's alpha but scales its colour to about a fifth.
      var mapCavityColor = new Color(bodyFill.R * 0.19999999f, bodyFill.G * 0.19999999f, bodyFill.B * 0.19999999f,
                                     bodyFill.A);
      // Cut triangles are pushed outward by 4 screen pixels, expressed in metres at the current
      // zoom. The 0.75-pixel value is passed to the expansion as well.
      double outwardMapPx = 4.0 * camera.MetresPerPixel;
      int cutoutCursor = 0, pictureCursor = 0;
      // The cutout is clamped to (1e-6, 1], and half of it is the UV radius. The rotation is
      // negated so the UVs undo the picture's rotation.
      double pictureScale = hasPicture ? Math.Clamp(picture.Cutout, 1e-6, 1.0) : 1.0;
      double pictureRadius = 0.5 * pictureScale;
      double pictureCos = hasPicture ? Math.Cos(-picture.RotationRad) : 1.0;
      double pictureSin = hasPicture ? Math.Sin(-picture.RotationRad) : 0.0;
      double planarRadius = Math.Max(body.MaxSurfaceRadius, 1.0);
      Vec2D pa, pb, celestial;
      for (int chunk = 0; chunk < chunkCount; chunk++)
      {
        // Uses the same visibility test as the counting pass, so the cursors fill exactly the
        // space that was sized.
        if (!MapMaterialChunkVisible(field, chunk, bodyOriginRel, camera, viewport)) continue;
        ReadOnlySpan<MaterialTriangle2D> triangles = field.CutTriangleChunkAt(chunk);
        for (int index = 0; index < triangles.Length; index++)
        {
          // Each expanded triangle stays a triangle on screen because the camera transform is
          // affine, so its three corners can be written directly.
          PlanetVisual.ExpandCutTriangle(triangles[index], outwardMapPx, body,
                                         0.75 * camera.MetresPerPixel, 0.0,
                                         out pa, out pb, out celestial);
          // Camera transform is affine, so the expanded triangle remains a triangle.
          WriteMapCutVertex(cutoutCursor++, bodyOriginRel + pa, mapCavityColor, camera, viewport);
          WriteMapCutVertex(cutoutCursor++, bodyOriginRel + pb, mapCavityColor, camera, viewport);
          WriteMapCutVertex(cutoutCursor++, bodyOriginRel + celestial, mapCavityColor,
                            camera, viewport);
          if (hasPicture)
          {
            WriteMapCutPictureVertex(pictureCursor++, body, pa, bodyOriginRel, camera,
                                     viewport, picture, pictureRadius, pictureCos,
                                     pictureSin, planarRadius);
            WriteMapCutPictureVertex(pictureCursor++, body, pb, bodyOriginRel, camera,
                                     viewport, picture, pictureRadius, pictureCos,
                                     pictureSin, planarRadius);
            WriteMapCutPictureVertex(pictureCursor++, body, celestial, bodyOriginRel,
                                     camera, viewport, picture, pictureRadius, pictureCos,
                                     pictureSin, planarRadius);
          }
        }
      }
      // Draws the darkened cavity first. The picture triangles, when present, are then layered
      // over the same shapes.
      RenderingServer.CanvasItemAddTriangleArray(
          CanvasRid, _mapCutIndices, _mapCutVerts, _mapCutCols);
      if (hasPicture)
        DrawMapCutPicture(body.Id, picture, bodyTexture, bodyFill.A,
                          (float)(body.Radius / camera.MetresPerPixel), addedVertexCount);
    }

    private void WriteMapCutPictureVertex(int index, CelestialBody body, Vec2D localPoint,
                                          Vec2D bodyOriginRel, MapViewCamera camera,
                                          Vec2D viewport, BodyPicture picture,
                                          double pictureScale, double cosine, double sine,
                                          double planarRadius)
    {
      // Screen position and UV are worked out separately: the vertex uses the camera, and the UV
      // uses the body-local point.
      _mapCutPictureVerts[index] = ToGodot(camera.WorldToScreen(bodyOriginRel + localPoint, viewport));
      double u = localPoint.X * cosine - localPoint.Y * sine;
      double v = localPoint.X * sine + localPoint.Y * cosine;
      // Planar mapping divides by the largest surface radius. Otherwise the terrain radius at the
      // point's polar angle is used, floored at 1 m.
      double surfaceRadius = planarRadius;
      if (!picture.UsesPlanarMapping)
      {
        double s = Math.Atan2(localPoint.Y, localPoint.X);
        surfaceRadius = Math.Max(body.Radius + body.Terrain.HeightAt(s, 0.0), 1.0);
      }
      // Example: with a surface radius of 1000 m, a UV radius of 0.5 and a rotated u of 500 m, U =
      // 0.5 + 0.5 × 500 / 1000 = 0.75.
      _mapCutPictureUvs[index] = new Vector2(
          (float)(0.5 + pictureScale * u / surfaceRadius),
          (float)(0.5 + pictureScale * v / surfaceRadius));
      _mapCutPictureIndices[index] = index;
    }

    private void DrawMapCutPicture(string bodyId, BodyPicture picture, Texture2D bodyTexture,
                                   float alpha, float radiusPx, int vertexCount)
    {
      // A body with a surface picture fades it in by its on-screen radius,
      // over the body texture.
      float blend = 0f;
      Texture2D surfaceTexture = null;
      // Blend stays 0 unless a surface-picture texture exists for this body. In that case the fade
      // policy sets it from the on-screen radius.
      if (picture.HasSurfacePicture)
      {
        surfaceTexture = BodyArtBinder.SurfacePictureTextureFor(bodyId, picture);
        if (surfaceTexture != null)
          blend = (float)PictureFadePolicy.SurfaceBlend(picture, radiusPx);
      }
      if (surfaceTexture != null && blend > 0f)
      {
        // The surface picture is drawn at full alpha, tinted to the same fifth-brightness cavity
        // tone.
        Array.Fill(_mapCutPictureCols, new Color(0.19999999f, 0.19999999f, 0.19999999f, alpha), 0, vertexCount);
        RenderingServer.CanvasItemAddTriangleArray(CanvasRid, _mapCutPictureIndices,
            _mapCutPictureVerts, _mapCutPictureCols, _mapCutPictureUvs,
            texture: surfaceTexture.GetRid());
      }
      // At full blend the surface picture hides the body texture, so that layer is skipped.
      if (blend >= 1f) return;
      // The body texture goes on top at alpha × (1 − blend). For example, a blend of 0.25 with
      // alpha 1 draws it at 0.75.
      Array.Fill(_mapCutPictureCols, new Color(0.19999999f, 0.19999999f, 0.19999999f, alpha * (1f - blend)), 0,
                 vertexCount);
      RenderingServer.CanvasItemAddTriangleArray(CanvasRid, _mapCutPictureIndices,
          _mapCutPictureVerts, _mapCutPictureCols, _mapCutPictureUvs,
          texture: bodyTexture.GetRid());
    }

    private void WriteMapCutVertex(int index, Vec2D point, Color color,
                                   MapViewCamera camera, Vec2D viewport)
    {
      // Indices just repeat the vertex order, so every three consecutive vertices form one
      // triangle.
      _mapCutVerts[index] = ToGodot(camera.WorldToScreen(point, viewport));
      _mapCutCols[index] = color;
      _mapCutIndices[index] = index;
    }
    private static bool MapMaterialChunkVisible(MaterialField2D field, int chunk,
                                                Vec2D bodyOriginRel, MapViewCamera camera,
                                                Vec2D viewport)
    {
      // Tests a circle around the chunk's bounding box: its centre on screen and half its diagonal
      // in pixels.
      field.EditedContourChunkBoundsAt(chunk, out double minX, out double minY,
                                       out double maxX, out double maxY);
      Vec2D centreRelative = bodyOriginRel + new Vec2D(0.5 * (minX + maxX),
                                                        0.5 * (minY + maxY));
      Vec2D centre = camera.WorldToScreen(centreRelative, viewport);
      // Example: a 100 × 100 m chunk at 10 m/px has a radius of about 7.07 px.
      double radius = Math.Sqrt((maxX - minX) * (maxX - minX) +
                                 (maxY - minY) * (maxY - minY)) * 0.5 / camera.MetresPerPixel;
      // A chunk under a quarter pixel across is treated as invisible, which skips both the
      // counting and the writing of its triangles.
      if (radius < 0.25) return false;
      return centre.X + radius >= 0.0 && centre.X - radius <= viewport.X &&
             centre.Y + radius >= 0.0 && centre.Y - radius <= viewport.Y;
    }

    private void DrawMapFan(Vector2 centre, Vector2[] perimeter, Color fill)
    {
      DrawMapFanInternal(centre, perimeter, perimeter.Length, fill, closed: true);
    }
    private void DrawMapArcFan(Vector2[] arcPts, Vector2 centre, Color fill)
    {
      DrawMapFanInternal(centre, arcPts, arcPts.Length, fill, closed: false);
    }

    private void DrawMapArcFan(Vector2[] arcPts, int count, Vector2 centre, Color fill)
    {
      DrawMapFanInternal(centre, arcPts, count, fill, closed: false);
    }

    private void DrawMapFanInternal(Vector2 centre, Vector2[] perimeter, int count, Color fill, bool closed)
    {
      // Count is capped at the array length. An open fan needs 2 perimeter points, a closed one 3,
      // and a transparent fill draws nothing.
      if (count > perimeter.Length) count = perimeter.Length;
      if (count < 2 || fill.A <= 0f) return;
      if (closed && count < 3) return;

      // Vertex 0 is the centre and the perimeter starts at index 1. The index list comes from
      // EnsureMapFanBuffers for this count and closure.
      EnsureMapFanBuffers(count, closed);
      _mapFanVerts[0] = centre;
      _mapFanCols[0] = fill;
      for (int i = 0; i < count; i++)
      {
        _mapFanVerts[i + 1] = perimeter[i];
        _mapFanCols[i + 1] = fill;
      }

      RenderingServer.CanvasItemAddTriangleArray(
          CanvasRid, _mapFanIndices, _mapFanVerts, _mapFanCols);
    }
    #endregion
  }
