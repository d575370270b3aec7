using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.UI;
using GarleZa.UI.Hud;
using GarleZa.Engine.Audio;
using Loc = GarleZa.Loc;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    /// <summary>Keeps the star apparent-size shader's quad in step with the canvas, so
    /// a viewport resize cannot clip a big supergiant to a stale rect.</summary>
    private void UpdateStarSizing(Vector2 view)
    {
        if (_starSizingMaterial is null) return;
        // The custom rect is reset only when the canvas size changes.
        if (view != _starSizingView)
        {
            // The custom rect is linked to the drawn viewport, so a resize that
            // outruns the next canvas draw cannot leave the shader quad stale.
            RenderingServer.CanvasItemSetCustomRect(_host.GetCanvasItem(), true,
                new Rect2(Vector2.Zero, view));
            _starSizingView = view;
        }
        // One scale per mesh level, each taken at that level's reference light-years-per-pixel, so
        // both levels resize together with the zoom.
        var (inner, outer, _, _) = GalacticStarLod.MeshLevels(
            GalacticMapScale.LightYearsPerPixel(_metresPerPixel));
        double innerReferenceMapPx = inner.ReferenceLightYearsPerPixel;
        double outerReferenceMapPx = outer.ReferenceLightYearsPerPixel;
        var scales = new Vector2(
            (float)(innerReferenceMapPx * GalacticStarLod.StarGlyphGrowth(innerReferenceMapPx) * MapPx(1f)),
            (float)(outerReferenceMapPx * GalacticStarLod.StarGlyphGrowth(outerReferenceMapPx) * MapPx(1f)));
        // Skips the uniform upload when neither scale changed.
        if (scales == _starSizingScales) return;
        _starSizingMaterial.SetShaderParameter(StarScalesUniform, scales);
        _starSizingScales = scales;
    }

    private void DisposeStarSizing()
    {
        // The host drops the material before it is disposed, so nothing keeps drawing with a freed
        // material.
        _host.Material = null;
        _starSizingMaterial?.Dispose();
        _starSizingMaterial = null;
    }

    /// <summary>The far-zoom sprite keeps a radius plus a deliberately small expansion
    /// allowance. That prevents UV clipping on resize/growth without giving distant data
    /// points an oversized screen presence.</summary>
    private static void WriteExpandableStarQuad(StarMeshArrays quads, int index, Vector2 centre,
        float radius, Color colour)
    {
        // Written with zero radius, so all four corners sit on the centre. The only size the
        // sprite carries is the signed radius in each corner's UV.x.
        WriteStarQuad(quads.Vertices, quads.Colours, quads.Uvs, quads.Indices, index, centre, 0f, colour);
        int uv = index * 4;
        quads.Uvs[uv] = new Vector2(-radius, -8f);
        quads.Uvs[uv + 1] = new Vector2(radius, -8f);
        quads.Uvs[uv + 2] = new Vector2(radius, -9f);
        quads.Uvs[uv + 3] = new Vector2(-radius, -9f);
    }

    // ---- Map clutter control: per-importance fades + label-collision declutter ----

    /// <summary>Resolved alpha for an importance tier at the current zoom: nothing until
    /// the feature is this many screen px across, full by <see
    /// cref="StructureMarkerFadeEndPx"/>. ImportantOnly tiers start later (see the consts).</summary>
    private static float ImportanceFade(float bodyRadiusPx, MapImportance importance)
    {
        // The enum value indexes the fade tables, so every MapImportance value needs an entry in
        // both. End must exceed start. With a start of 10 and an end of 30, a 20 px body gives
        // 0.5.
        int index = (int)importance;
        return Math.Clamp((bodyRadiusPx - StructureMarkerFadeStartPx[index])
                          / (StructureMarkerFadeEndPx[index] - StructureMarkerFadeStartPx[index]), 0f, 1f);
    }

    /// <summary>
    /// Surface structure/POI labels, decluttered. Each structure is gated by its
    /// own <see cref="StructureDef.MapImportance"/>, structures sharing a map group are
    /// merged into one anchor, off-screen markers and those hugging the active vessel are
    /// dropped, and the rest are clustered by screen distance and drawn as stacked labels.
    /// </summary>
    private void DrawStructureMarkers(double evalTime, Vec2D activePrimaryWorld, double pxPerM,
        Vector2 view, Func<Vec2D, Vector2> toScreen)
    {
        // Fully faded landmarks skip all per-body work.
        float structureFade = CategoryFade("landmarks");
        if (structureFade <= 0f) return;
        Vessel? vessel = World?.ActiveVessel;
        // Null when there is no active vessel; the proximity drop below is then skipped.
        Vector2? avc = vessel is not null ? toScreen(vessel.State.Position) : (Vector2?)null;
        _structureMarkerScratch.Clear();
        var camera = CurrentCamera();
        var vp = new Vec2D(view.X, view.Y);

        IReadOnlyList<CelestialBody> bodies = World!.SolarSystem.Bodies;
        for (int bodyIndex = 0; bodyIndex < bodies.Count; bodyIndex++)
        {
            CelestialBody body = bodies[bodyIndex];
            float bodyFilter = BodyFilterFade(body);
            if (bodyFilter <= 0f) continue;
            float structureCategoryFade = structureFade * bodyFilter;
            float surfacePx = (float)(body.Radius * pxPerM);
            // A body is skipped whenever the ImportantOnly tier has not started to fade in. No
            // tier whose fade starts below that tier's start is ever shown.
            if (ImportanceFade(surfacePx, MapImportance.Major) <= 0f) continue;
            Vec2D center = body.PositionAtTime(evalTime, World.BodyMotion) - activePrimaryWorld;
            // Tests against the upper bound of the surface radius, so tall terrain at the edge of
            // the view still counts.
            if (camera.CircleOutsideViewport(center, body.MaxSurfaceRadiusUpperBound, vp, 244.0)) continue;
            Vector2 centerScreen = toScreen(center);

            // Groups merge only within one body. The same group name on two bodies yields two
            // anchors.
            _structureGroupScratch.Clear();

            // 1) Authored surface structures.
            IReadOnlyList<StructureDef> structs = (StructureCatalogOverride ?? World.Structures).ByBody(body.Id);
            for (int structureIndex = 0; structureIndex < structs.Count; structureIndex++)
            {
                StructureDef s = structs[structureIndex];
                if (!s.ShowOnMap) continue;
                float fade = ImportanceFade(surfacePx, s.MapImportance);
                // Grouped structures are kept even at zero fade so they still pull the group's
                // anchor and direction. The group takes the largest fade of its members.
                if (fade <= 0f && string.IsNullOrEmpty(s.MapGroup)) continue;
                // Only authored structures carry a terrain offset. Map features sit on the bare
                // surface radius.
                double rA = body.SurfaceRadiusAt(s.Angle) + s.TerrainOffsetMetres;
                Vec2D posA = new Vec2D(Math.Cos(s.Angle) * rA, Math.Sin(s.Angle) * rA) + center;
                Vector2 surfaceS = toScreen(posA);
                Vector2 dir = surfaceS - centerScreen;
                // A structure projecting onto its body's centre has no outward direction, so its
                // label points up the screen.
                if (dir.LengthSquared() < 0.0001f) dir = new Vector2(0f, -1f);  // directly above its body
                dir = dir.Normalized();
                if (!string.IsNullOrEmpty(s.MapGroup))
                {
                    if (!_structureGroupScratch.TryGetValue(s.MapGroup, out GroupAccum g)) g = default;
                    g.Anchor += surfaceS;
                    g.Dir += dir;
                    g.Count++;
                    g.Fade = Math.Max(g.Fade, fade);
                    _structureGroupScratch[s.MapGroup] = g;
                }
                else
                {
                    _structureMarkerScratch.Add(new StructureMarker
                    {
                        Surface = surfaceS + dir * 2f,
                        Dir = dir,
                        Name = s.Name,
                        Alpha = NebulaLabelOpacity * fade * structureCategoryFade,
                    });
                }
            }

            // 2) Named terrain features (points of interest).
            var feats = body.MapFeatures;
            for (int featureIndex = 0; featureIndex < feats.Count; featureIndex++)
            {
                var f = feats[featureIndex];
                float fade = ImportanceFade(surfacePx, f.MapImportance);
                if (fade <= 0f) continue;
                double rA = body.SurfaceRadiusAt(f.AngleRad);
                Vec2D posA = new Vec2D(Math.Cos(f.AngleRad) * rA, Math.Sin(f.AngleRad) * rA) + center;
                Vector2 surfaceS = toScreen(posA);
                Vector2 dir = surfaceS - centerScreen;
                dir = dir.LengthSquared() < 0.0001f ? new Vector2(0f, -1f) : dir.Normalized();
                _structureMarkerScratch.Add(new StructureMarker
                {
                    Surface = surfaceS + dir * 2f,
                    Dir = dir,
                    Name = f.Name,
                    Alpha = NebulaLabelOpacity * fade * structureCategoryFade,
                });
            }

            // 3) Emit group anchors.
            foreach (var (groupName, g) in _structureGroupScratch)
            {
                if (g.Fade <= 0f) continue;
                float fade = g.Fade;
                // Count is at least 1 for any stored group. The anchor is the mean of member
                // positions: (100,50) and (110,70) give (105,60).
                Vector2 anchor = g.Anchor / g.Count;
                // Members on opposite sides can cancel out; the label then points up.
                Vector2 dir = g.Dir.LengthSquared() < 0.0001f
                    ? new Vector2(0f, -1f) : g.Dir.Normalized();
                _structureMarkerScratch.Add(new StructureMarker
                {
                    Surface = anchor + dir * 2f,
                    Dir = dir,
                    Name = groupName,
                    Alpha = NebulaLabelOpacity * fade * structureCategoryFade,
                });
            }
        }

        // Clip off-screen markers BEFORE the collision pass: the marker set is global, so an
        // unclipped loop counted markers from bodies far outside the view.
        for (int index = _structureMarkerScratch.Count - 1; index >= 0; index--)
        {
            Vector2 s = _structureMarkerScratch[index].Surface;
            // Walks backwards so RemoveAt does not skip the next marker. Markers a margin past
            // each edge survive, so a label anchored just off-screen can still reach in.
            if (s.X < -240f || s.X > view.X + StructureMarkerCullMarginPx || s.Y < -240f || s.Y > view.Y + StructureMarkerCullMarginPx)
                _structureMarkerScratch.RemoveAt(index);
        }
        // Nothing on screen, so the probe count and clustering are both skipped.
        if (_structureMarkerScratch.Count == 0) return;
        PerfProbe.Count("MapView.structureMarkers", _structureMarkerScratch.Count);

        // Self-centric readout: drop a structure marker that is too near the active vessel.
        // A marker hugging the vessel reads as the vessel arrow attaching the node.
        // Structures are landmarks; the vessel's wedge/readout owns its radius.
        if (avc is { } avc0)
            for (int index = _structureMarkerScratch.Count - 1; index >= 0; index--)
                if (_structureMarkerScratch[index].Surface.DistanceTo(avc0) < StructureHideNearVesselPx)
                    _structureMarkerScratch.RemoveAt(index);

        // Greedy cluster: each unvisited marker seeds a cluster of the later unvisited
        // markers that sit within StructureClusterPx of that seed.
        if (_structureUsedScratch.Length < _structureMarkerScratch.Count)
            _structureUsedScratch = new bool[_structureMarkerScratch.Count];
        bool[] used = _structureUsedScratch;
        Array.Clear(used, 0, _structureMarkerScratch.Count);
        List<int> cluster = _structureClusterScratch;
        // Greedy and order-dependent: distance is measured to the seed only, never chained. Two
        // markers each near a third can land in different clusters. The seed is always cluster[0],
        // which DrawStructureCluster uses as its anchor.
        for (int seedIdx = 0; seedIdx < _structureMarkerScratch.Count; seedIdx++)
        {
            if (used[seedIdx]) continue;
            used[seedIdx] = true;
            cluster.Clear();
            cluster.Add(seedIdx);
            for (int otherIdx = seedIdx + 1; otherIdx < _structureMarkerScratch.Count; otherIdx++)
            {
                if (!used[otherIdx]
                    && _structureMarkerScratch[seedIdx].Surface.DistanceTo(_structureMarkerScratch[otherIdx].Surface) < StructureClusterPx)
                {
                    used[otherIdx] = true;
                    cluster.Add(otherIdx);
                }
            }
            DrawStructureCluster(_structureMarkerScratch, cluster);
        }
    }

    /// <summary>
    /// Draws one cluster of structure markers as a single leader line from the cluster's
    /// first marker to a vertical stack of all the cluster's names. Each name is
    /// tested against the label keep-outs and skipped where it is hidden.
    /// </summary>
    private void DrawStructureCluster(List<StructureMarker> markers, List<int> group)
    {
        // The seed's direction and alpha govern the leader and every name in the stack.
        StructureMarker anchor = markers[group[0]];
        float leaderLength = MapPx(7f);
        float labelBridge = MapPx(6f);
        Vector2 leaderEnd = anchor.Surface + anchor.Dir * leaderLength;
        Vector2 i = anchor.Surface + anchor.Dir * (leaderLength + labelBridge);
        _painter.DrawLine(anchor.Surface, leaderEnd,
            new Color(StructureMarkerColor, 0.6f * anchor.Alpha), MapPx(0.7f), true);

        Font font = MapLabelFont;
        // Small fonts (9pt + 3px padding) — structure text is the densest class on the map.
        int fontSize = MapFont(9);
        float lineHeight = fontSize + MapPx(3f);
        // Labels on the left of the body grow leftward, so their text ends at the label point
        // instead of running over the body.
        bool leftward = anchor.Dir.X < 0f;

        // Draw each name in the cluster, stacked vertically near the anchor's label position.
        int stackCount = group.Count;
        // Centres the stack on the label point. Three names at a 12 px line height start 12 px
        // above it.
        float firstY = i.Y - (stackCount - 1) * lineHeight * 0.5f;
        for (int stackIndex = 0; stackIndex < stackCount; stackIndex++)
        {
            string name = markers[group[stackIndex]].Name;
            float lineWidth = font.GetStringSize(name, HorizontalAlignment.Left, -1f, fontSize).X;
            float labelX = leftward ? i.X - lineWidth : i.X;
            float labelY = firstY + stackIndex * lineHeight + fontSize * 0.35f;
            Vector2 screen = new Vector2(labelX, labelY);
            // A label under a keep-out fades with it, and is skipped when fully hidden.
            float structureAlpha = NavRectKeepoutAlpha(new Rect2(labelX, labelY - fontSize,
                lineWidth, fontSize + MapPx(2f)));
            if (structureAlpha <= 0f || Presenting) continue;
            _painter.DrawString(font, screen, name,
                HorizontalAlignment.Left, -1f, fontSize,
                new Color(StructureMarkerColor, anchor.Alpha * structureAlpha));
        }
    }

    /// <summary>Whether the open context card's footprint, brought into the map canvas's
    /// space, overlaps <paramref name="mapRect"/>.</summary>
    private bool TapCardCovers(Rect2 mapRect)
    {
        if (_tapCard is null || !GodotObject.IsInstanceValid(_tapCard) || !_tapCard.IsOpen) return false;
        // The card rect is in window space. The inverse of the host's canvas transform brings it
        // into the map's local space.
        Rect2 cardRect = _host.GetGlobalTransformWithCanvas().AffineInverse() * _tapCard.CardRect;
        return cardRect.Intersects(mapRect);
    }

    /// <summary>Whether a screen point sits on the open action sheet's own card — used to
    /// keep the backdrop's scrim dismiss from firing under a tap aimed at the card rather
    /// than the scrim.</summary>
    private bool IsPointOverTapCard(Vector2 screen)
    {
        return _tapCard is not null && GodotObject.IsInstanceValid(_tapCard) && _tapCard.CardRect.HasPoint(screen);
    }

    /// <summary>The camera state a pose-floating card's placement depends on. Any change to it
    /// means the card was anchored under a different framing, and may need repositioning.</summary>
    private TapCardView CurrentTapCardView()
    {
        // Views are compared with ==, so every field listed here counts as a camera change.
        return new TapCardView(_lockBodyId, _lockVesselId, _panOffset, _metresPerPixel, _cameraAngle);
    }

    /// <summary>
    /// A pose-floating card rides its pose while it is open. When the recorded keep-out was
    /// stamped under <paramref name="before"/>, re-stamp it with the current view so the
    /// bookkeeping follows the card; a keep-out recorded under any other view is left alone.
    /// </summary>
    private void RestampTapCardKeepOut(TapCardView before)
    {
        if (_tapCardKeepOut is null) return;
        // A keep-out stamped under some other view stays untouched, and still expires on its next
        // read.
        if (_tapCardKeepOutView == before) _tapCardKeepOutView = CurrentTapCardView();
    }

    /// <summary>Shared: close whatever popover is open, present a fresh action sheet titled
    /// with the given name (copyable), place it beside the tap's SCREEN position, and
    /// register where the sheet ended up. <paramref name="screenPos"/> is in the map
    /// canvas's local space; conversion to window space happens here.</summary>
    private TapActionSheet OpenTapSheet(string name, Vector2 screenPos, string key)
    {
        CloseTapCard();

        _tapCardKeepOut = null;   // none registered for THIS card yet

        // The title is upper-cased, but the copy key keeps the original spelling.
        var sheet = TapActionSheet.OpenBeside(_host.GetParent() ?? _host, name.ToUpperInvariant(),
            _host.GetGlobalTransformWithCanvas() * screenPos);
        sheet.AddCopyKey(name);

        // Placement uses the portrait-adjusted anchor, while the sheet was opened at the raw tap
        // point.
        sheet.Card.PlaceBeside(_host.GetGlobalTransformWithCanvas() * screenPos, TapCardAnchor(screenPos));
        // No vessel id, so closing a star sheet never clears the vessel selection.
        TrackTapSheet(sheet, key, null, screenPos);
        return sheet;
    }

    /// <summary>Where a tap-sheet card should sit. Ordinarily the tapped point itself; in
    /// PORTRAIT the centre is pitched per vertical half instead
    /// (<see cref="PortraitCardUpperCentre"/> / <see cref="PortraitCardLowerCentre"/>), so
    /// a tap at a screen edge does not strand half the card off-screen.</summary>
    private Vector2 TapCardAnchor(Vector2 screenPos)
    {
        Vector2 centre = _host.GetGlobalTransformWithCanvas() * screenPos;
        if (!AppTheme.IsPortrait) return centre;

        // A tap in the lower half pins the card's centre in the upper band, and the reverse. On an
        // 800 px tall view, a tap at y=600 centres the card at 800 × PortraitCardUpperCentre.
        float height = _host.GetViewportRect().Size.Y;
        return new Vector2(centre.X, height
            * (screenPos.Y > height * 0.5f ? PortraitCardUpperCentre : PortraitCardLowerCentre));
    }

    /// <summary>Closes whatever popover is open and resets its bookkeeping. The card's own
    /// <c>Close</c> is used rather than a plain <c>Free()</c>.</summary>
    private void CloseTapCard()
    {
        if (_tapCard is not null && GodotObject.IsInstanceValid(_tapCard))
            _tapCard.Close();
        _tapCard = null;
        _tapCardKeepOut = null;
    }

    /// <summary>The open popover's keep-out region, or null when none or its recorded
    /// placement no longer holds for the current view.</summary>
    private Rect2? CurrentTapCardKeepOut()
    {
        if (_tapCardKeepOut is null) return null;
        // Reading the keep-out also invalidates it: any camera change since it was stamped drops
        // it for good.
        if (_tapCardKeepOutView != CurrentTapCardView()) _tapCardKeepOut = null;
        return _tapCardKeepOut;
    }

    /// <summary>Shared finish for <see cref="OpenTapSheet"/>. Collects every obstacle seen AT
    /// OPEN TIME for the card to avoid, makes the card the tracked popover, and keeps the
    /// label keep-outs refreshed while it moves and once it closes.</summary>
    private void TrackTapSheet(TapActionSheet sheet, string key, string? vesselId, Vector2 tapped)
    {
        _tapCardObstacles.Clear();
        CollectHudObstacles?.Invoke(_tapCardObstacles);
        // The map's own obstacles only count while the map is visible. HUD obstacles are always
        // collected when a collector is set.
        if (_host.IsVisibleInTree())
        {
            _tapCardObstacles.AddRange(_navMarkerKeepouts);
            // The map's own marks: the tapped marker's reserve slot (leader plus bridge)
            // and the active vessel's hitbox, so a sheet clears its own map text and
            // tappable dots.
            float structureReserve = MapPx(7f) + MapPx(6f);
            // Converted to window space to match the card's placement rects.
            Vector2 ts = _host.GetGlobalTransformWithCanvas() * tapped;
            _tapCardObstacles.Add(new Rect2(ts.X - structureReserve, ts.Y - structureReserve,
                structureReserve * 2f, structureReserve * 2f));
            if (World?.ActiveVesselId is { } activeId && _vesselHitboxes.TryGetValue(activeId, out Vector2 v))
            {
                float hitR = MapPx(12f);
                _tapCardObstacles.Add(new Rect2(v.X - hitR, v.Y - hitR, hitR * 2f, hitR * 2f));
            }
        }
        // The avoid list is only handed over when there is something to avoid.
        if (_tapCardObstacles.Count > 0)
            sheet.Card.AvoidWhenPlacedBeside(_tapCardObstacles);
        _tapCard = sheet.Card;
        RefreshLabelKeepoutsSoon();
        sheet.Card.ItemRectChanged += RefreshLabelKeepoutsSoon;
        sheet.Card.Closed += () =>
        {
            RefreshLabelKeepoutsSoon();
            // Only clears when this card is still the tracked one, so closing an older card never
            // wipes a newer card's bookkeeping.
            if (_tapCard == sheet.Card) { _tapCard = null; _tapCardKeepOut = null; }
            // Undo the vessel selection ONLY if it is still this sheet's vessel.
            if (vesselId is not null && _selectedVesselId == vesselId)
                ClearSelectedVesselOrbitLine();
            // Key and timestamp feed JustClosedTapCardFor, so the tap that dismissed this sheet
            // does not reopen it.
            _closedTapCardKey = key;
            _tapCardClosedAtMsec = Time.GetTicksMsec();
        };
    }

    /// <summary>Whether <paramref name="key"/> was JUST dismissed (within
    /// <see cref="TapCardReopenGraceMsec"/>). Every sheet-opening tap consults this first,
    /// so a tap that merely closes a map sheet is not also a tap on whatever it was shown
    /// over. The timestamp expires, so dismissing one object and deliberately reopening the
    /// SAME one is still allowed.</summary>
    private bool JustClosedTapCardFor(string key)
    {
        // If the grace were 300 ms, a tap 250 ms after closing the same key would be ignored, and
        // one at 350 ms would reopen it.
        return _closedTapCardKey == key
            && Time.GetTicksMsec() - _tapCardClosedAtMsec < TapCardReopenGraceMsec;
    }

    // --- Star context-menu actions ---

    private void OpenStarActionMenu(StarSystemDef system, Vector2 screenPos)
    {
        _starZoomAnchor = system;

        TapActionSheet sheet = OpenTapSheet(StarName(system), screenPos, "star:" + system.Id);

        // Name every star this system carries — a double or multiple is one place
        // with more than one sun — and say what it holds while there.
        double starDistance = (system.PositionLightYears - ActiveGalacticPositionLightYears()).Length;
        string kind = StellarKindLabel.WithSpectralType(system.Star);
        sheet.AddNote(system.ComponentCount > 1
            ? GarleZa.Loc.F("{0}, {1} stars, {2} away.", kind, system.ComponentCount, FormatLightYears(starDistance))
            : GarleZa.Loc.F("{0}, {1} away.", kind,
                FormatLightYears(starDistance)));
        sheet.AddNote(SystemContentsLine(system) + ".");
        // Survey line for every non-HOME star, only when there is one.
        if (system.Id != World.Galaxy.HomeSystemId)
        {
            string? survey = BodyResourceSummary.SystemNote(system.Id, World.Survey);
            if (survey is not null) sheet.AddNote(survey);
        }
        // A star already being navigated to gets STOP NAVIGATING instead of NAVIGATE.
        AddStellarNavigationActions(sheet, system, World.Galaxy.StarObjectId(system.Id),
            StarLabel(system), PresentedStellarTarget?.StarSystemId == system.Id);
        sheet.AddAction(Loc.T("FOCUS"), () => FocusStarSystem(system));
        AddArchivedCraftActions(sheet, system);
        sheet.AddAction(Loc.T("INFO"), () =>
            _infoPanel = BodyInfoPanel.Show(StarBodyForInfo(system), _host.GetParent() ?? _host, null,
                World));
        sheet.SetActionColumns(3);
    }

    private void FocusStarSystem(StarSystemDef star)
    {
        // The remote camera is released even when there is no active vessel and the focus returns
        // early.
        ReleaseRemoteCamera();
        if (World?.ActiveVessel is null) return;

        // Rebased first so the lock target and pan offset below are in the current frame.
        RebaseCameraSystem(World.EvalTime);
        // The home view locks on its own sun with no pan. Any other star keeps the vessel's
        // primary and pans to the star's galactic position.
        bool homeView = star.Id == World.Galaxy.CurrentSystemId && !World.Galaxy.IsInterstellar(World.ActiveVessel.Id);
        SolarSystem system = StarSystemForInfo(star);

        _galaxyZoomAnchor = null;
        _starZoomAnchor = star;
        _lockVesselId = null;
        if (homeView)
        {
            _lockBodyId = system.Sun.Id;
            _panOffset = PreciseVec2.Zero;
        }
        else
        {
            _lockBodyId = World.ActiveVessel.PrimaryBody.Id;
            _panOffset = GalacticPositionInActiveFrame(star.PositionLightYears);
        }
        // Rotation resets, so the focus always frames the system unrotated.
        _cameraAngle = 0.0;
        _rotationEngaged = false;

        Vector2 viewSize = _host.GetViewportRect().Size;
        // Clamped to 1 px so a collapsed viewport cannot divide by zero.
        float shortSide = Math.Max(Math.Min(viewSize.X, viewSize.Y), 1f);
        // Fits twice the reach, times the margin, across the short side. A reach of 1e12 m, a
        // margin of 1.2 and an 800 px short side give 3e9 metres per pixel.
        double strictPlanetaryFit = PlanetaryReachMetres(system) * 2.0 * StarFocusMargin / shortSide;
        double twiceInnerGalaxyExtent = AstronomicalUnits.LightYearsToMetres(2e-05);
        // Min takes the closer of the two zooms, so a very wide system is still capped at the
        // galactic limit.
        _metresPerPixel = Math.Min(strictPlanetaryFit, twiceInnerGalaxyExtent);
        RequestRedraw();
    }

    /// <summary>The farthest reach of the system's own planetary system: what the
    /// focus zoom must contain. A star-like body orbiting the sun more than 20× beyond
    /// the star-like orbits inside it is excluded.</summary>
    private static double PlanetaryReachMetres(SolarSystem system)
    {
        // The span grows through the sorted reaches of the sun's stellar children while each next
        // one is at most 20 times the span so far. Reaches of 1, 3 and 100 give a span of 3,
        // because 100 is more than 60. With no stellar children the span stays infinite and
        // nothing is excluded.
        var planetReaches = new List<double>();
        foreach (CelestialBody b in system.Bodies)
            if (ReferenceEquals(b.Parent, system.Sun) && IsStellar(b) && b.Orbit is { } so)
                planetReaches.Add(OrbitReach(so));

        // A star-like body far outside the rest is not part of the character:
        // ignore it as an orbit anchor.
        double planetarySpan = double.PositiveInfinity;
        if (planetReaches.Count > 0)
        {
            planetReaches.Sort();
            planetarySpan = planetReaches[0];
            for (int extentIndex = 1;
                 extentIndex < planetReaches.Count && planetReaches[extentIndex] <= planetarySpan * 20.0;
                 extentIndex++)
                planetarySpan = planetReaches[extentIndex];
        }

        double reach = 0.0;
        foreach (CelestialBody body in system.Bodies)
        {
            if (body.Orbit is not { } orbit) continue;
            // Climbs to the body directly under the sun; a body outside the sun's tree climbs to
            // its root.
            CelestialBody top = body;
            while (top.Parent is { } parent && !ReferenceEquals(parent, system.Sun)) top = parent;
            bool topStellar = IsStellar(top);
            // Only planet and stellar branches count, so stray small bodies do not widen the
            // frame.
            if (!topStellar && top.Kind != "planet") continue;
            if (topStellar && top.Orbit is { } topOrbit && OrbitReach(topOrbit) > planetarySpan) continue;
            // Summing every ancestor's reach gives an upper bound on how far a moon can swing from
            // the sun, so the focus zoom frames the deepest child without propagating positions.
            double childReach = 0.0;
            for (CelestialBody? anc = body.Parent; anc is not null; anc = anc.Parent)
                if (anc.Orbit is { } pOrbit) childReach += OrbitReach(pOrbit);
            reach = Math.Max(reach, childReach + OrbitReach(orbit) + body.Radius);
        }
        // Nothing in orbit: frame the system's own small radius instead.
        return reach > 0.0 ? reach
            : RemoteSystemRadiusLightYears(system) * 9.4607304725808e+15;
    }

    private static bool IsStellar(CelestialBody body)
        => body.Kind is "star" or "barycenter";

    private static double OrbitReach(KeplerianElements orbit)
        => orbit.IsElliptic ? orbit.ApoapsisRadius : orbit.PeriapsisRadius;

    private void AddStellarNavigationActions(TapActionSheet sheet, StarSystemDef star, string objectId,
        string destinationName, bool targeted)
    {
        if (targeted)
        {
            sheet.AddAction(Loc.T("STOP NAVIGATING"), () =>
            {
                StopStellarNavigation();
                RequestRedraw();
            });
            return;
        }

        // An astronaut gets no navigation action at all, not even a disabled one.
        if (ActiveIsAstronaut())
            return;

        string? rejection = StellarNavigationRejection(star.Id, objectId);
        if (rejection is not null)
        {
            sheet.AddNotice(rejection);
            // A rejected target still shows NAVIGATE, disabled, beside the notice explaining why.
            sheet.AddAction(Loc.T("NAVIGATE"), static () => { }, false, false);
            return;
        }

        sheet.AddAction(Loc.T("NAVIGATE"), () =>
        {
            // Only a full-scale galactic view of a CRAFT asks for the speed.
            if (CanChooseCruiseSpeed()) OpenCruiseSpeedDialog(star, objectId, destinationName);
            else
            {
                // Committed without a chosen speed: begin the cruise at the profile's own speed.
                NavigateToStar(star.Id, objectId, double.NaN);
                RequestRedraw();
            }
        }, true, false, null);
    }

    /// <summary>Asking for a speed is for committing to the galaxy — a real craft in
    /// the first place. Leaving the VIEW inside a system is not the same question as
    /// leaving the SYSTEM, which the chosen speed still governs.</summary>
    private bool CanChooseCruiseSpeed()
    {
        // Needs at least one craft, an active vessel that is not already interstellar, and the
        // galaxy on screen.
        return World.Vessels.Count > 0
            && !World.Galaxy.IsInterstellar(World.ActiveVesselId)
            && GalaxyShown;
    }

    private void OpenCruiseSpeedDialog(StarSystemDef star, string objectId, string destinationName)
    {
        double distance = StellarDeparturePlanner.DepartureDistanceLightYears(World!, star);
        var modal = UiModal.Open(_host.GetParent() ?? _host, Loc.T("CRUISE SPEED"), ChartedLabelPriority);
        modal.CloseOnBackdropTap = true;
        modal.UseCompactHeaderSpacing();
        modal.SetActionColumns(1);   // destination + presets
        var note = UiKit.BodyLabel(
            Loc.F("Toward {0}, {1}. ", destinationName, FormatLightYears(distance))
            + Loc.T("Choose your speed when leaving the star’s sphere of influence. "
            + "Faster arrives sooner but burns more fuel."),
            12, AppTheme.TextSecondary);
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(note);
        foreach (double speed in StellarDeparturePlanner.CruiseSpeedOptions())
        {
            double choice = speed;
            modal.AddAction(CruiseOptionLabel(star, distance, speed), () =>
            {
                UiAudio.Instance?.PlayClick();
                // The modal closes before navigation begins.
                modal.Close();
                // Commit at the tapped speed.
                NavigateAtCruiseSpeed(star, objectId, choice);
            }, false, false);
        }
        modal.AddAction(Loc.T("CUSTOM SPEED"), () =>
        {
            UiAudio.Instance?.PlayClick();
            modal.Close();
            OpenCustomCruiseSpeedDialog(star, objectId, destinationName);
        }, false, false);
    }

    private void NavigateAtCruiseSpeed(StarSystemDef star, string objectId, double metresPerSecond)
    {
        NavigateToStar(star.Id, objectId, metresPerSecond);
        RequestRedraw();
    }

    private void OpenCustomCruiseSpeedDialog(StarSystemDef star, string objectId, string destinationName)
    {
        double distance = StellarDeparturePlanner.DepartureDistanceLightYears(World!, star);
        // The default cruise speed is offered as the least-fuel starting value.
        double current = StellarDeparturePlanner.MinimumCruiseSpeedMetresPerSecond;
        var modal = UiModal.Open(_host.GetParent() ?? _host, Loc.T("CUSTOM SPEED"), ChartedLabelPriority);
        var note = UiKit.BodyLabel(
            Loc.F("Speed toward {0} in km/s, from {1} (least fuel) up to {2}.",
                  destinationName, CompactSpeed(current),
                  CompactSpeed(StellarDeparturePlanner.MaximumCruiseSpeedMetresPerSecond)),
            12, AppTheme.TextSecondary);
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(note);
        var edit = new LineEdit
        {
            Text = (current / 1000.0).ToString("0.#", CultureInfo.InvariantCulture),
            PlaceholderText = "km/s",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.Number,
        };
        // Match every other UI field — out of the focus chain, so the edit cannot
        // swallow hotkeys for the rest of the session. Click-to-focus still works
        // because the control's OWN handling runs on direct input.
        UiFocus.DisableFor(edit);
        // Set after DisableFor so click focus is the final focus mode.
        edit.FocusMode = Control.FocusModeEnum.Click;
        var metrics = AppTheme.AdaptiveTextMetrics(Loc.T("CUSTOM SPEED"), edit.Text);
        UiKit.ApplyLineEdit(edit, new Vector2(0, metrics.ControlHeight), metrics.ControlFontSize);
        modal.Content.AddChild(edit);
        var preview = UiKit.BodyLabel("", 12, AppTheme.TextPrimary);
        preview.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(preview);
        void refreshPreview()
        {
            if (double.TryParse(edit.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double kilometres))
            {
                // Same clamp as the commit path, so the preview always shows the speed that will
                // actually be used.
                double speed = Math.Clamp(kilometres * 1000.0,
                    StellarDeparturePlanner.MinimumCruiseSpeedMetresPerSecond,
                    StellarDeparturePlanner.MaximumCruiseSpeedMetresPerSecond);
                double years = StellarDeparturePlanner.TripYears(distance, speed);
                preview.Text = Loc.F("About {0} at {1}.", FormatArrival(years), CompactSpeed(speed));
            }
            else preview.Text = Loc.F("Type 10 to {0} (km/s).",
                CompactSpeed(StellarDeparturePlanner.MaximumCruiseSpeedMetresPerSecond));
        }
        edit.TextChanged += _ => refreshPreview();
        edit.TextSubmitted += _ => StartCustomCruise();
        refreshPreview();
        modal.AddAction(Loc.T("CANCEL"), modal.Close, false);
        modal.AddAction(Loc.T("NAVIGATE"), StartCustomCruise, true);
        // Deferred so the field is already in the tree when it takes focus.
        Callable.From(edit.GrabFocus).CallDeferred();

        void StartCustomCruise()
        {
            // Unreadable text resets the field to the minimum and keeps the dialog open; nothing
            // is navigated.
            if (!double.TryParse(edit.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double kilometres))
            {
                edit.Text = (StellarDeparturePlanner.MinimumCruiseSpeedMetresPerSecond / 1000.0).ToString("0.#", CultureInfo.InvariantCulture);
                refreshPreview();
                edit.GrabFocus();
                return;
            }
            double speed = Math.Clamp(kilometres * 1000.0,
                StellarDeparturePlanner.MinimumCruiseSpeedMetresPerSecond,
                StellarDeparturePlanner.MaximumCruiseSpeedMetresPerSecond);
            UiAudio.Instance?.PlayClick();
            modal.Close();
            NavigateAtCruiseSpeed(star, objectId, speed);
        }

    }
}
