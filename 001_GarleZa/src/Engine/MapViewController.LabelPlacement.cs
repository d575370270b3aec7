using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.UI;

namespace GarleZa.Engine;

/// <summary>Owns the map camera, overlay drawing, task scheduling, and map hit-testing.</summary>
internal sealed partial class MapViewController
{
    /// <summary>
    /// Draws the part of a circle of the given light-year radius, centred on the world origin, that
    /// can reach the view. It returns false and leaves labelAt at default when the circle misses
    /// the padded view entirely.
    /// </summary>
    private bool DrawHorizonArc(
        double radiusLightYears,
        double lightYearsPerPixel,
        Func<Vec2D, Vector2> toScreen,
        Vector2 view,
        Color colour,
        float alpha,
        float width,
        bool glow,
        out Vector2 labelAt)
    {
        labelAt = default;
        // The radius converted to pixels. For example, 50,000 ly at 100 ly per pixel gives 500 px.
        double radiusPixels = radiusLightYears / lightYearsPerPixel;

        Vector2 screenCentre = toScreen(Vec2D.Zero);
        Vector2 viewCentre = view * 0.5f;
        // This circle around the view centre encloses the whole view (half its diagonal) plus a 40
        // px margin. A 1920x1080 view gives about 1101 + 40 px.
        float screenRadius = view.Length() * 0.5f + MapPx(40f);
        float centreDistancePixels = screenCentre.DistanceTo(viewCentre);
        // The horizon cannot cross the padded view when the view circle lies wholly inside the
        // ring or wholly outside it.
        if (centreDistancePixels + screenRadius < radiusPixels
            || centreDistancePixels - screenRadius > radiusPixels)
        {
            return false;
        }

        // The direction from the horizon's centre toward the view centre. The samples spread
        // evenly to either side of it.
        double inwardAngle = Math.Atan2(viewCentre.Y - screenCentre.Y, viewCentre.X - screenCentre.X);
        // A radius that fits inside the view circle is traced in full. Otherwise each side covers
        // about 2.2 view radii of arc, capped at a half turn. For example, a view radius of 1100
        // px on an 11,000 px ring gives 0.22 rad, or about 2420 px of arc per side.
        double halfSpan = radiusPixels <= screenRadius
            ? Math.PI
            : Math.Min(Math.PI, 2.2d * screenRadius / radiusPixels);
        for (int i = 0; i < _horizonArc.Length; i++)
        {
            // Samples run from one end to the other inclusive. The divisor needs at least two
            // samples in _horizonArc.
            double angle = inwardAngle - halfSpan + 2d * halfSpan * i / (_horizonArc.Length - 1);
            // The sample is built in light years around the origin, matching what toScreen is
            // handed here.
            Vec2D world = new Vec2D(Math.Cos(angle), Math.Sin(angle)) * radiusLightYears;
            _horizonArc[i] = toScreen(world);
        }

        // Trace the arc where it crosses the usable map, not where its centre happens
        // to be.
        if (glow)
        {
            // The three glow passes are drawn widest first, at +12, +8 and +4 map px, each at 12%
            // alpha. Their overlaps build toward the core.
            for (int i = 3; i >= 1; i--)
            {
                _painter.DrawPolyline(
                    _horizonArc, new Color(colour, alpha * 0.12f), width + MapPx(4f) * i, antialiased: true);
            }
        }

        // The core line at 80% alpha sits on top of the glow.
        _painter.DrawPolyline(_horizonArc, new Color(colour, alpha * 0.8f), width, antialiased: true);

        // The label sits at the arc's topmost sample inside the usable map, clear of the
        // chrome along its edges.
        float topmost = float.MaxValue;
        foreach (Vector2 point in _horizonArc)
        {
            // The usable map is 20 px in from the left and 320 px in from the right, with the top
            // and bottom margins set by those two constants.
            if (point.X < MapPx(20f) || point.X > view.X - MapPx(320f)
                || point.Y < MapPx(LagrangeInnerFadeToPx) || point.Y > view.Y - MapPx(LagrangeRouteFadeToPx))
            {
                continue;
            }
            // Godot's Y grows downward, so the smallest Y is the topmost sample.
            if (point.Y < topmost)
            {
                topmost = point.Y;
                labelAt = point;
            }
        }

        // Falls back to the top-left corner when no sample crosses the usable map.
        if (topmost == float.MaxValue)
        {
            labelAt = new Vector2(MapPx(20f), MapPx(LagrangeInnerFadeToPx));
        }

        return true;
    }

    /// <summary>You-are-here pin at the active frame's galactic position, faded in its own
    /// scale band. The spot is reserved here; the pin itself paints in
    /// <see cref="DrawPendingYouAreHere"/>.</summary>
    private void DrawYouAreHere(
        double lightYearsPerPixel, Func<Vec2D, Vector2> toScreen, Vector2 view)
    {
        // This is cleared first so an early return never leaves a pin from an earlier draw for
        // DrawPendingYouAreHere to paint.
        _youAreHerePending = false;
        float alpha = GalacticMapScale.SmoothBand(
            lightYearsPerPixel, YouAreHereLightYearsPerPixel, 0.07);
        if (alpha <= 0.02f)
        {
            return;
        }
        Vector2 screen = toScreen(ActiveGalacticPositionLightYears());
        // The 40 px margin lets a pin just beyond the edge still reserve its spot.
        if (screen.X < -MapPx(40) || screen.Y < -MapPx(40)
            || screen.X > view.X + MapPx(40) || screen.Y > view.Y + MapPx(40))
        {
            return;
        }
        // A pin under the HUD is not drawn.
        foreach (Rect2 keepOut in _hudObstacles)
        {
            if (keepOut.HasPoint(screen))
            {
                return;
            }
        }
        float half = MapPx(6f);
        // A 12x12 px square centred on the pin, the same 6 px the ring paints at, so later labels
        // keep off it.
        _galaxyLabelRects.Add(new Rect2(screen - new Vector2(half, half), new Vector2(half * 2f, half * 2f)));
        // Deferred: a label added later in the same frame can claim this spot after the
        // pin paints. The rect above holds the spot; the paint runs once every label has
        // resolved.
        _youAreHerePending = true;
        _youAreHereAt = screen;
        _youAreHereAlpha = alpha;
        // The label fades separately. A label too faint to show still leaves the pin pending,
        // because the flags were set above.
        float youAreHereAlpha = NebulaLabelOpacity
            * alpha * StarNameCentreAlpha(screen, view);
        if (youAreHereAlpha < 0.04f)
        {
            return;
        }
        int fontSize = MapFont(10);
        Vector2 at = screen + new Vector2(half + MapPx(5f), MapPx(4f));
        // PlaceLabel may move at through the ref, and the name is presented at the settled spot.
        PlaceLabel(screen, ref at, Loc.T(YouAreHereLabel), fontSize, pinned: true, view);
        PresentStarName(
            Loc.T(YouAreHereLabel),
            ActiveGalacticPositionLightYears(), Vec2D.Zero, screen, at, fontSize,
            new Color(YouAreHereColour, youAreHereAlpha),
            null, MapNameLayer.Star);
    }

    /// <summary>Paints the deferred dot. Called at the tail of the top-level canvas's draw,
    /// after the name labels, so the pin paints once every label has claimed its spot.</summary>
    private void DrawPendingYouAreHere()
    {
        if (!_youAreHerePending)
        {
            return;
        }
        // Clearing here makes the pin paint at most once per reservation.
        _youAreHerePending = false;
        float alpha = _youAreHereAlpha;
        _painter.DrawArc(_youAreHereAt, MapPx(6f), 0f, Mathf.Tau, 32,
            new Color(YouAreHereColour, NucleusLabelFullViews * alpha), MapPx(1.3f), antialiased: true);
        _painter.DrawCircle(_youAreHereAt, MapPx(1.6f), new Color(YouAreHereColour, alpha));
    }

    /// <summary>The tint a cosmic-web structure draws in.</summary>
    private static Color StructureColour(CosmicStructureKind kind)
    {
        return kind switch
        {
            CosmicStructureKind.Void => new(0.62f, PortraitCardLowerCentre, 0.85f),
            CosmicStructureKind.Cluster or CosmicStructureKind.Attractor => new(1f, 0.82f, PassingRingAlpha),
            CosmicStructureKind.Wall => new(1f, 0.7f, 0.45f),
            CosmicStructureKind.Group => new(0.7f, 0.85f, 1f),
            _ => new(0.85f, 0.8f, 1f),
        };
    }

    /// <summary>The structure's class as a plain lowercase word.</summary>
    private static string KindWord(CosmicStructureKind kind) => kind switch
    {
        CosmicStructureKind.Group => "group",
        CosmicStructureKind.Cluster => "cluster",
        CosmicStructureKind.Supercluster => "supercluster",
        CosmicStructureKind.Void => "void",
        CosmicStructureKind.Wall => "wall",
        _ => "attractor",
    };

    private static string StructureKindLabel(CosmicStructureKind kind)
    {
        // Wall and any kind not listed fall to the filament label.
        return kind switch
        {
            CosmicStructureKind.Group => Loc.T("galaxy group"),
            CosmicStructureKind.Cluster => Loc.T("galaxy cluster"),
            CosmicStructureKind.Attractor => Loc.T("gravitational anomaly"),
            CosmicStructureKind.Supercluster => Loc.T("supercluster"),
            CosmicStructureKind.Void => Loc.T("cosmic void"),
            _ => Loc.T("galaxy filament"),
        };
    }

    /// <summary>The action menu for a cosmic-web structure: Focus, then its class,
    /// distance, size, and any dispute or source.</summary>
    private void OpenStructureActionMenu(CosmicStructureDef structure, Vector2 screenPos)
    {
        OverlayActionMenu menu = new(
            Loc.T(structure.Name).ToUpperInvariant(), 272f, true);
        menu.AddItem(Loc.T("Focus"), () => { Audio.UiAudio.Instance?.PlayClick(); FocusStructure(structure); _openMenu = null; });
        menu.AddSeparator();
        string kindWord = StructureKindLabel(structure.Kind);
        // Capitalised: first letter up, the rest untouched.
        menu.AddDisabledNote(char.ToUpperInvariant(kindWord[0]) + kindWord[1..]);
        menu.AddDisabledNote(Loc.F("Distance: {0}", FormatLightYears(structure.DistanceLightYears)));
        // Size is the diameter, twice the stored radius.
        menu.AddDisabledNote(Loc.F("Size: {0}", FormatLightYears(structure.RadiusLightYears * 2d)));
        if (structure.IsDisputed)
        {
            menu.AddDisabledNote(Loc.T("Existence disputed: it may be a chance alignment"));
        }
        if (structure.Source is { } source)
        {
            menu.AddDisabledNote(Loc.F("Source: {0}", source));
        }
        // The menu frees itself once closed.
        menu.CloseRequested += () => menu.QueueFree();
        menu.PopupAt(_host, _host.GetScreenPosition() + screenPos);
        _openMenu = menu;
    }

    /// <summary>Centres the map on one structure at a scale that fits its size to the
    /// view.</summary>
    private void FocusStructure(CosmicStructureDef structure)
    {
        ReleaseRemoteCamera();
        _galaxyZoomAnchor = null;
        _starZoomAnchor = null;
        // The camera locks to the active vessel's primary, and the structure is reached through
        // the pan offset.
        _lockBodyId = World.ActiveVessel.PrimaryBody.Id;
        _lockVesselId = null;
        _panOffset = GalacticPositionInActiveFrame(structure.PositionLightYears);
        _cameraAngle = 0d;
        _rotationEngaged = false;
        Vector2 viewport = ((CanvasItem)_host).GetViewportRect().Size;
        // The diameter spans NebulaFocusViewFraction of the view's shorter side. Max(1) keeps a
        // zero-size viewport from dividing by zero. For example, a 10 Mly diameter over 540 px
        // gives about 18,500 ly per pixel before conversion to metres.
        _metresPerPixel = AstronomicalUnits.LightYearsToMetres(
            structure.RadiusLightYears * 2d
            / Math.Max(1d, Math.Min(viewport.X, viewport.Y) * NebulaFocusViewFraction));
        RequestRedraw();
    }

    /// <summary>Reports a failed cosmic-web job once per kind.</summary>
    private void ReportCosmicJobFailure(string kind, Exception? error)
    {
        // HashSet.Add returns false for a kind already reported, so each kind warns only once.
        if (!_reportedCosmicFailures.Add(kind))
        {
            return;
        }
        // A null error leaves the message empty after the colon.
        GD.PushWarning("Cosmic web " + kind + " job failed: "
            + error?.GetBaseException().Message);
    }

    /// <summary>A screen-space map label, dark-outlined so it stays legible over the
    /// galactic art rather than vanishing into it. Callers pass screen coordinates and
    /// keep their own colour alpha.</summary>
    private void DrawMapLabel(Vector2 at, string text, int fontSize, Color colour)
    {
        // The dark outline is what keeps a label legible over the art.
        _painter.DrawStringOutline(MapLabelFont, at, text,
            HorizontalAlignment.Left, -1f, fontSize,
            (int)MapPx(4f),
            new Color(0.02f, 0.02f, HabitableZoneFeatherFraction, LagrangeRelief * colour.A));
        // The fill is drawn after the outline so the text sits on top of it. The outline's alpha
        // follows colour.A, so a fading label's outline fades with it.
        _painter.DrawString(MapLabelFont, at, text,
            HorizontalAlignment.Left, -1f, fontSize, colour);
    }

    /// <summary>Drops every cached cosmic-web tier, the haze, and the structure hit
    /// regions.</summary>
    private void ClearCosmicWebCaches()
    {
        for (int index = 0; index < _cosmicTiers.Length; index++)
        {
            // Both the current and previous dot sets are disposed before the slot is emptied.
            _cosmicTiers[index]?.Dots?.Dispose();
            _cosmicTiers[index]?.PreviousDots?.Dispose();
            _cosmicTiers[index] = null;
        }
        ClearCosmicHaze();
        _structureHitRegions.Clear();
    }

    /// <summary>Runs at the head of the per-draw label reservation: the craft keep-out
    /// circles and the measured markers reset here. The spot memory for orbit labels
    /// ages out here too, so one that stopped drawing does not keep its memory
    /// forever.</summary>
    private void BeginCraftLabelFrame()
    {
        _craftLabelKeepouts.Clear();
        _craftKeepoutGrid.Clear();
        // -1 marks the markers as unmeasured. CraftMarkersMeasured compares against a vessel
        // count, which is never negative, until CollectCraftLabelKeepouts finishes.
        _craftMarkerCount = -1;
        _navOutwardFrom = null;
        _orbitLabelDraw++;
        // Expired spots are swept every 120 draws.
        if (_orbitLabelDraw % 120 != 0)
        {
            return;
        }
        // Expired keys are gathered first because removing from a Dictionary while enumerating it
        // throws.
        _expiredOrbitLabelSpots.Clear();
        foreach ((OrbitLabelKey key, OrbitLabelSpot spot) in _orbitLabelSpots)
        {
            // A spot goes once it has gone 120 draws unused. With sweeps only every 120 draws, it
            // can linger up to about 240 draws after its last use.
            if (spot.Draw + 120 < _orbitLabelDraw)
            {
                _expiredOrbitLabelSpots.Add(key);
            }
        }
        for (int i = 0; i < _expiredOrbitLabelSpots.Count; i++)
        {
            _orbitLabelSpots.Remove(_expiredOrbitLabelSpots[i]);
        }
    }

    /// <summary>Whether a point lies left of the point it reads outward from.</summary>
    private static bool ReadsLeftward(Vector2 point, Vector2? outwardFrom) =>
        outwardFrom is { } from && point.X < from.X;

    /// <summary>Places a label chip: tried where it belongs first, mirrored to the left
    /// when it reads leftward, moved to another clear spot where that one is crowded,
    /// and faded between spots.</summary>
    private Vector2 PlaceOrbitLabel(in OrbitLabelKey key, Vector2 point, Rect2 chip,
        Vector2? outwardFrom, bool strict, out float fade)
    {
        return SpotOffset(point, chip, PlaceOrbitLabelSpot(key, point, chip, outwardFrom, strict, out fade));
    }

    private int PlaceOrbitLabelSpot(in OrbitLabelKey key, Vector2 point, Rect2 chip,
        Vector2? outwardFrom, bool strict, out float fade)
    {
        return SettleOrbitLabelSpot(key, WantedLabelSpot(point, chip, outwardFrom, strict), out fade);
    }

    /// <summary>Where the label chip belongs — the first spot in order of
    /// <see cref="WantedLabelSpot"/> clear of the craft markers, without the fade
    /// memory.</summary>
    private Vector2 WantedLabelOffset(Vector2 point, Rect2 chip, Vector2? outwardFrom)
    {
        return SpotOffset(point, chip, WantedLabelSpot(point, chip, outwardFrom, false));
    }

    /// <summary>Settles a persistent orbit label's spot and fade for this draw. A differing
    /// wanted spot fades out before it moves and fades back in at the new spot.</summary>
    private int SettleOrbitLabelSpot(in OrbitLabelKey key, int wanted, out float fade)
    {
        if (!_orbitLabelSpots.TryGetValue(key, out OrbitLabelSpot memory))
        {
            // A label seen for the first time shows at once, at full alpha.
            memory = new OrbitLabelSpot { Shown = wanted, Alpha = 1f, Draw = _orbitLabelDraw };
            _orbitLabelSpots[key] = memory;
        }
        else if (memory.Draw != _orbitLabelDraw)
        {
            // Snap straight to the wanted spot while navigation markers settle or after a
            // skipped draw; otherwise fade out before the move and back in after it.
            if (_navMarkerSettle || memory.Draw + 1 < _orbitLabelDraw)
            {
                memory.Shown = wanted;
                memory.Alpha = 1f;
            }
            else if (memory.Shown != wanted)
            {
                if (memory.Shown == -1)
                {
                    // A hidden label moves at once and fades in from nothing.
                    memory.Alpha = 0f;
                }
                // A full fade-out takes 0.12 of _navMarkerFrameDelta. At a delta of 1/60 that is
                // about 8 draws.
                memory.Alpha = Mathf.Max(0f, memory.Alpha - _navMarkerFrameDelta / 0.12f);
                if (memory.Alpha <= 0f)
                {
                    // The spot changes only once fully faded. Later draws then take the fade-in
                    // branch at the new spot.
                    memory.Shown = wanted;
                }
            }
            else
            {
                // A full fade-in takes 0.16 of the delta, about 10 draws at 1/60.
                memory.Alpha = Mathf.Min(1f, memory.Alpha + _navMarkerFrameDelta / 0.16f);
            }
            // Stamping the draw makes a second call in the same draw reuse the memory, so a label
            // never fades twice per draw.
            memory.Draw = _orbitLabelDraw;
        }
        fade = memory.Shown == -1 ? 0f : memory.Alpha;
        return memory.Shown;
    }

    /// <summary>The first spot in order where the chip is clear: 0 where the chip belongs,
    /// 1..7 the candidate offsets of <see cref="CandidateOffset"/>, with 8 added when the
    /// chip is mirrored to read leftward. <c>-1</c> when nothing is clear under the strict
    /// keep-out; otherwise the unmoved spot.</summary>
    private int WantedLabelSpot(Vector2 point, Rect2 chip, Vector2? outwardFrom, bool strict)
    {
        // Bit 8 flags the mirror. The low three bits hold the spot, 0 to 7.
        int mirrored = 0;
        if (ReadsLeftward(point, outwardFrom))
        {
            mirrored = 8;
            chip = Moved(chip, new Vector2(FlipX(point, chip), 0f));
        }
        // Strict placement keeps the home spot clear of craft markers, the HUD and body labels.
        // Otherwise only the craft markers count there.
        if (strict ? LabelSpotClear(chip, bodyNames: true) : !TouchesCraftMarker(chip))
        {
            return mirrored;
        }
        float far = MapPx(14f);
        for (int spot = 1; spot < 8; spot++)
        {
            if (LabelSpotClear(Moved(chip, CandidateOffset(point, chip, spot, far)), strict))
            {
                // OR is safe because spot never exceeds 7.
                return mirrored | spot;
            }
        }
        // Without strict placement a crowded chip keeps its home spot rather than hiding.
        return strict ? -1 : mirrored;
    }

    /// <summary>The chip's final offset for a spot code: the mirror-image twin where 8 is
    /// set, then spots 0..7 as above.</summary>
    private Vector2 SpotOffset(Vector2 point, Rect2 chip, int code)
    {
        // A hidden label gets no offset; its fade is 0.
        if (code == -1)
        {
            return Vector2.Zero;
        }
        Vector2 mirror = Vector2.Zero;
        if ((code & 8) != 0)
        {
            // The chip is mirrored before the candidate offset so the flips measure from the
            // mirrored chip, in the same order WantedLabelSpot tested them.
            mirror.X = FlipX(point, chip);
            chip = Moved(chip, mirror);
        }
        return mirror + CandidateOffset(point, chip, code & 7, MapPx(14f));
    }

    /// <summary>The horizontal offset that mirrors a chip about the point.</summary>
    private static float FlipX(Vector2 point, Rect2 chip)
    {
        // For example, point.X = 100 and a chip spanning 110..150 give 200 - 110 - 150 = -60,
        // which moves the chip to 50..90.
        return 2f * point.X - chip.Position.X - chip.End.X;
    }

    /// <summary>Spot offsets: 1-3 mirror the chip about the point horizontally,
    /// vertically, or both; 4-7 push the same four placements out by the clearance.</summary>
    private static Vector2 CandidateOffset(Vector2 point, Rect2 chip, int spot, float far)
    {
        float flipX = FlipX(point, chip);
        float flipY = 2f * point.Y - chip.Position.Y - chip.End.Y;
        // The push goes further out on whichever side of the point the chip already sits.
        float right = chip.GetCenter().X >= point.X ? far : -far;
        float down = chip.GetCenter().Y >= point.Y ? far : -far;
        return spot switch
        {
            1 => new Vector2(flipX, 0f),
            2 => new Vector2(0f, flipY),
            3 => new Vector2(flipX, flipY),
            4 => new Vector2(right, down),
            5 => new Vector2(flipX - right, down),
            6 => new Vector2(right, flipY - down),
            7 => new Vector2(flipX - right, flipY - down),
            _ => Vector2.Zero,
        };
    }

    /// <summary>Screen circles where craft draw on the current map view, each with the
    /// reach of its drawn marker (the navigation target's brackets reach further).
    /// Labels keep off every one of them.</summary>
    private void CollectCraftLabelKeepouts(
        Vessel active, CelestialBody body, Vec2D activePrimaryWorld, double evalTime,
        double pxPerM, Vector2 view, Func<Vec2D, Vector2> toScreen)
    {
        _craftLabelKeepouts.Clear();
        _craftKeepoutGrid.Clear();
        // The active vessel's keep-out always goes in first, at marker scale 1.
        AddCraftLabelKeepout(toScreen(active.State.Position), VesselMarkerReach(1f), view);
        // Every other vessel with a visible marker keeps out its own position.
        WorldVesselCollection vessels = World.Vessels;
        // Capacity at least doubles, and entries stay indexed like the vessel collection.
        if (_craftMarkerPoints.Length < vessels.Count)
        {
            int reusableLength = Math.Max(vessels.Count, 2 * _craftMarkerPoints.Length);
            _craftMarkerPoints = new Vector2[reusableLength];
            _craftMarkerAlphas = new float[reusableLength];
        }
        for (int i = 0; i < vessels.Count; i++)
        {
            Vessel vessel = vessels[i];
            // The active vessel records alpha 0 because its keep-out was added above.
            float alpha = ReferenceEquals(vessel, active)
                ? 0f : OtherVesselMarkerAlpha(vessel, vessel.State.Position, pxPerM);
            _craftMarkerAlphas[i] = alpha;
            if (alpha <= 0f)
            {
                continue;
            }
            // The point is written only where alpha is positive, so readers check the alpha that
            // MeasuredCraftMarker returns before trusting the point.
            Vector2 point = toScreen(vessel.State.Position
                + OtherVesselFrameOffset(vessel, body, activePrimaryWorld, evalTime));
            _craftMarkerPoints[i] = point;
            float reach = VesselMarkerReach(OtherVesselMarkerScale(vessel));
            if (World.NavTargetVesselId == vessel.Id)
            {
                // The navigation target's brackets reach at least 8 map px.
                reach = Mathf.Max(reach, MapPx(7f) + MapPx(1f));
            }
            AddCraftLabelKeepout(point, reach, view);
        }
        // Marked only once every keep-out above is in hand.
        _craftMarkerCount = vessels.Count;
    }

    /// <summary>Whether this draw measured the craft markers, and the keep-out round's
    /// byproducts for a marker: its viewport point and alpha (0 where the marker is
    /// not drawn).</summary>
    private bool CraftMarkersMeasured => _craftMarkerCount == World.Vessels.Count;

    private float MeasuredCraftMarker(int index, out Vector2 point)
    {
        point = _craftMarkerPoints[index];
        return _craftMarkerAlphas[index];
    }

    /// <summary>One keep-out circle, dropped where the marker cannot touch the view or the
    /// point is not finite: a NaN point would poison the nearest-body fit and leave a
    /// body unlabelled.</summary>
    private void AddCraftLabelKeepout(Vector2 point, float r, Vector2 view)
    {
        // NaN fails every comparison, so finiteness is tested explicitly. The r margin keeps
        // circles that straddle the edge.
        if (!float.IsFinite(point.X) || !float.IsFinite(point.Y)
            || point.X < -r || point.Y < -r
            || point.X > view.X + r || point.Y > view.Y + r)
        {
            return;
        }
        // The Vector3 packs the centre in X and Y and the radius in Z.
        _craftLabelKeepouts.Add(new Vector3(point.X, point.Y, r));
        _craftKeepoutGrid.Add(point.X - r, point.Y - r, 2f * r, 2f * r);
    }

    /// <summary>The offset from the active vessel's primary to another vessel's primary at
    /// the evaluation time; zero when both orbit the same body.</summary>
    private Vec2D OtherVesselFrameOffset(
        Vessel other, CelestialBody body, Vec2D activePrimaryWorld, double evalTime)
    {
        if (!ReferenceEquals(other.PrimaryBody, body))
        {
            return other.PrimaryBody.PositionAtTime(evalTime, World.BodyMotion) - activePrimaryWorld;
        }
        return Vec2D.Zero;
    }

    /// <summary>Under this many keep-outs a chip distance-tests the list flat: less work
    /// than querying the grid.</summary>
    private const int CraftKeepoutDirectTestLimit = 32;

    /// <summary>Whether any keep-out touches a label chip, through the uniform grid once
    /// the field is crowded.</summary>
    private bool TouchesCraftMarker(Rect2 rect)
    {
        if (_craftLabelKeepouts.Count < CraftKeepoutDirectTestLimit)
        {
            for (int i = 0; i < _craftLabelKeepouts.Count; i++)
            {
                if (TouchesKeepout(_craftLabelKeepouts[i], rect))
                {
                    return true;
                }
            }
            return false;
        }
        var test = new CraftKeepoutTest(_craftLabelKeepouts, rect);
        return _craftKeepoutGrid.Any(rect.Position.X, rect.Position.Y, rect.Size.X, rect.Size.Y, ref test);
    }

    /// <summary>The nearest-point circle test: overlap iff the nearest point of the rect to
    /// the centre is inside the radius.</summary>
    private static bool TouchesKeepout(Vector3 c, Rect2 rect)
    {
        // This is the horizontal gap from the centre to the rect, 0 when the centre lies within
        // its span. A centre at x 5 with the rect from 10 gives 5.
        float dx = Mathf.Max(Mathf.Max(rect.Position.X - c.X, 0f), c.X - rect.End.X);
        float dy = Mathf.Max(Mathf.Max(rect.Position.Y - c.Y, 0f), c.Y - rect.End.Y);
        // Strictly less, so a circle only tangent to the chip does not count.
        return dx * dx + dy * dy < c.Z * c.Z;
    }

    /// <summary>Whether a chip is clear of every craft marker and the HUD, and, when asked,
    /// of the body labels.</summary>
    private bool LabelSpotClear(Rect2 chip, bool bodyNames)
    {
        // Any positive HUD keep-out alpha counts as clear of the HUD.
        return !TouchesCraftMarker(chip)
            && HudLabelKeepoutAlpha(chip) > 0f
            && (!bodyNames || !TouchesBodyLabel(chip));
    }

    /// <summary>The point a map label's leader wire leaves from, relative to the chip:
    /// beyond the round point's half-height. <paramref name="chip"/> is the chip after any
    /// mirroring.</summary>
    private Vector2 CornerPin(Vector2 point, float half, Rect2 chip)
    {
        // X is measured from the chip's left edge and Y from its bottom edge.
        return new Vector2(point.X + half + MapPx(3f) - chip.Position.X, point.Y - half - chip.End.Y);
    }

    private static Rect2 Moved(Rect2 rect, Vector2 offset) =>
        new(rect.Position + offset, rect.Size);

    /// <summary>The map label chip's horizontal pad.</summary>
    private static float MapChipPadX => MapTextPx(3f);

    private static float MapChipPadY => MapTextPx(1.5f);

    /// <summary>A map chip's rectangle from its first baseline through an optional last
    /// baseline, padded on every side.</summary>
    private Rect2 MapChipRect(Vector2 baseline, float textWidth, int firstFontSize,
        float lastBaselineOffset = 0f, int lastFontSize = 0)
    {
        Font font = MapLabelFont;
        // A single-line chip uses one font size for both its top and its bottom.
        if (lastFontSize <= 0)
        {
            lastFontSize = firstFontSize;
        }
        float top = baseline.Y - AppTheme.LayoutFont(font).GetAscent(firstFontSize) - MapChipPadY;
        float bottom = baseline.Y + lastBaselineOffset
            + AppTheme.LayoutFont(font).GetDescent(lastFontSize) + MapChipPadY;
        return new Rect2(baseline.X - MapChipPadX, top,
            textWidth + 2f * MapChipPadX, bottom - top);
    }

    /// <summary>The map label chip in the deck panel language: a glass fill with bevelled
    /// corners and hairline edges, snapped to whole pixels.</summary>
    private void DrawMapChip(Rect2 rect, float alpha, Color? stroke = null)
    {
        if (alpha <= 0f || rect.Size.X <= 0f || rect.Size.Y <= 0f)
        {
            return;
        }
        // Snapped in the parent canvas's coordinates, so the fills and hairlines stay
        // edge to edge.
        Vector2 origin = _host.GetGlobalTransformWithCanvas().Origin;
        // Snapping happens in canvas coordinates, then the origin is taken back off.
        float left = AppTheme.Deck.SnapToPixel(origin.X + rect.Position.X) - origin.X;
        float top = AppTheme.Deck.SnapToPixel(origin.Y + rect.Position.Y) - origin.Y;
        float right = AppTheme.Deck.SnapToPixel(origin.X + rect.End.X) - origin.X;
        float bottom = AppTheme.Deck.SnapToPixel(origin.Y + rect.End.Y) - origin.Y;
        float w = right - left;
        float h = bottom - top;
        // The bevel is capped at half the shorter side so the spans below never go negative.
        float bevel = Mathf.Min(AppTheme.Deck.S(2f), Mathf.Min(w, h) * 0.5f);
        Color fill = AppTheme.Deck.Glass;
        fill.A *= alpha;
        // Three rects leave the bevel-sized corner squares unfilled. The diagonals below cut
        // across them.
        _painter.DrawRect(new Rect2(left + bevel, top, w - 2f * bevel, h), fill);
        _painter.DrawRect(new Rect2(left, top + bevel, bevel, h - 2f * bevel), fill);
        _painter.DrawRect(new Rect2(right - bevel, top + bevel, bevel, h - 2f * bevel), fill);
        Color edge = stroke ?? AppTheme.Deck.Line;
        edge.A *= alpha;
        float line = AppTheme.Deck.Hairline; // whole physical pixels keep every edge on-grid.
        _painter.DrawRect(new Rect2(left + bevel, top, w - 2f * bevel, line), edge);
        _painter.DrawRect(new Rect2(left + bevel, bottom - line, w - 2f * bevel, line), edge);
        _painter.DrawRect(new Rect2(left, top + bevel, line, h - 2f * bevel), edge);
        _painter.DrawRect(new Rect2(right - line, top + bevel, line, h - 2f * bevel), edge);
        // The diagonals are drawn only when the bevel is wider than a hairline.
        if (bevel <= line)
        {
            return;
        }
        float half = line * 0.5f;
        // Each end is inset by half a line so the antialiased stroke stays within the chip.
        _painter.DrawLine(new Vector2(left + half, top + bevel), new Vector2(left + bevel, top + half), edge, line, antialiased: true);
        _painter.DrawLine(new Vector2(right - bevel, top + half), new Vector2(right - half, top + bevel), edge, line, antialiased: true);
        _painter.DrawLine(new Vector2(right - half, bottom - bevel), new Vector2(right - bevel, bottom - half), edge, line, antialiased: true);
        _painter.DrawLine(new Vector2(left + bevel, bottom - half), new Vector2(left + half, bottom - bevel), edge, line, antialiased: true);
    }

    /// <summary>Records a chip fade on the slot's fade timeline, starting from the chip's
    /// displayed alpha.</summary>
    private void FadeChip(NavMarkerSlot slot, Rect2 rect, Color stroke, float alpha)
    {
        FadeSlot f = OpenFadeSlot(slot);
        FadeCommand command = new()
        {
            Kind = FadeCommandKind.Chip,
            A = rect.Position,
            B = rect.Size,
            Color = stroke,
            StartAlpha = alpha,
        };
        Record(f, in command);
    }

    /// <summary>Deep space has no orbital map: every other navigable vessel is drawn at its
    /// position relative to the player's, dormant formations along their own tracks, each
    /// with its drift line where shown, then the player's own drift line and the
    /// rendezvous markers.</summary>
    private void DrawDeepSpaceCraft(
        Vec2D activeAt, Func<Vec2D, Vector2> toScreen, Vector2 view)
    {
        WorldState world = World;
        _navMarkerKeepouts.Clear();
        // Navigation markers keep off the deep-space aid rects, which are reseeded every draw.
        _navMarkerKeepouts.AddRange(_deepSpaceAidRects);
        Vessel active = world.ActiveVessel;
        float marginPixels = MapPx(16f);
        Rect2 viewportRect = new(
            -marginPixels,
            -marginPixels,
            view.X + marginPixels * 2f,
            view.Y + marginPixels * 2f);
        Vec2D activeVelocity = InterstellarFlightResolver.GalaxyVelocity(world, active);
        WorldVesselCollection claimed = world.Vessels;
        bool markersBatched = BeginMarkerBatch();
        for (int i = 0; i < claimed.Count; i++)
        {
            Vessel vessel = claimed[i];
            // This skips the player, vessels not in interstellar space, and kinds that cannot be
            // navigation targets.
            if (ReferenceEquals(vessel, active) || !world.Galaxy.IsInterstellar(vessel.Id)
                || !VesselKindPolicy.IsNavigableTarget(vessel))
            {
                continue;
            }
            // Positions are relative to the player and then placed around activeAt.
            Vec2D offset = vessel.State.Position - active.State.Position;
            Vector2 point = toScreen(activeAt + offset);
            if (ShowsDeepSpacePath(vessel.Id))
            {
                DrawDeepSpacePath(
                    point, InterstellarFlightResolver.GalaxyVelocity(world, vessel),
                    DeepSpaceOtherPathColor, view);
            }
            PaintOtherVesselMarker(
                point, vessel, viewportRect, 1f, _remoteVesselHitboxes);
        }
        // Dormant formations walk their own track from the formation's origin.
        if (world.Galaxy.DormantFormations.Count > 0)
        {
            PreciseTime universeTime = world.UniverseTime;
            PreciseVec2 activeUniverse = world.Galaxy.FramePointPrecise(InterstellarFrame.LocalOffset(active.State.Position));
            foreach (DormantFormation record in world.Galaxy.DormantFormations.Values)
            {
                // This is the formation origin relative to the player's universe position, scaled
                // by LightYearMetres into the units of the vessel offsets.
                Vec2D formationOffset = record.OriginAt(universeTime).Minus(activeUniverse)
                    * AstronomicalUnits.MetresPerLightYear;
                foreach (Vessel vessel in record.Vessels)
                {
                    if (!VesselKindPolicy.IsNavigableTarget(vessel))
                    {
                        continue;
                    }
                    Vec2D local = InterstellarFrame.LocalOffset(vessel.State.Position);
                    Vector2 point = toScreen(activeAt + formationOffset + local);
                    if (ShowsDeepSpacePath(vessel.Id))
                    {
                        DrawDeepSpacePath(
                            point, record.CoordinateVelocity, DeepSpaceOtherPathColor, view);
                    }
                    PaintOtherVesselMarker(point, vessel, viewportRect, 1f, _remoteVesselHitboxes);
                }
            }
        }
        // EndMarkerBatch runs only when BeginMarkerBatch reported a batch.
        if (markersBatched)
        {
            EndMarkerBatch();
        }
        // The player's own drift line, remembered for tapping.
        DrawDeepSpacePath(toScreen(activeAt), activeVelocity, (Color)AppTheme.OrbitLine, view);
        // The path is remembered every draw so a tap is read against the camera it was drawn with.
        RememberDeepSpacePath(toScreen(activeAt), activeAt, activeVelocity);
        DrawDeepSpaceRendezvousMarkers();
    }

    /// <summary>Same-frame cache for tapping a deep-space drift path.</summary>
    private void RememberDeepSpacePath(
        Vector2 start, Vec2D origin, Vec2D velocity)
    {
        // Zero velocity gives no direction, which leaves the path untappable.
        Vec2D screenDirection = velocity.LengthSquared > 0d
            // World direction to screen direction through the camera.
            ? CurrentCamera().WorldDirToScreenDir(velocity.Normalized())
            : Vec2D.Zero;
        // A squared length of 1e-20 is a length of 1e-10. This also rules out a non-positive scale
        // or a non-finite start.
        _deepSpacePathTappable = screenDirection.LengthSquared > 1e-20d
            && _metresPerPixel > 0d && float.IsFinite(start.X) && float.IsFinite(start.Y);
        if (!_deepSpacePathTappable)
        {
            return;
        }
        _deepSpacePathScreenStart = ToVec(start);
        _deepSpacePathScreenDirection = screenDirection.Normalized();
        _deepSpacePathPixelsPerMetre = 1d / _metresPerPixel;
        _deepSpacePathOrigin = origin;
        _deepSpacePathVelocity = velocity;
        _deepSpacePathEvalTime = World.EvalTime;
    }

    /// <summary>Returns the absolute ship time under a tap on the drift path ahead of the
    /// vessel.</summary>
    private bool TryFindDeepSpacePathTap(
        Vector2 screenPos, out double evalTime, out Vec2D rel)
    {
        evalTime = 0d;
        rel = Vec2D.Zero;
        if (!_deepSpacePathTappable || World == null)
        {
            return false;
        }
        Vec2D tap = ToVec(screenPos);
        Vec2D pointer = tap - _deepSpacePathScreenStart;
        double forward = pointer.Dot(_deepSpacePathScreenDirection);
        // Written negated so a NaN projection is rejected too.
        if (!(forward > 0d))
        {
            return false;
        }
        double lateral = (pointer - _deepSpacePathScreenDirection * forward).Length;
        // A tap counts only within 10 map px of the line.
        if (lateral > MapPx(10f))
        {
            return false;
        }
        // Pixels become metres and then seconds. For example, 300 px at 1e-9 px/m is 3e11 m, which
        // at 3e7 m/s is 1e4 s. Velocity is non-zero here because a tappable path needed a
        // direction.
        double seconds = forward / _deepSpacePathPixelsPerMetre / _deepSpacePathVelocity.Length;
        evalTime = _deepSpacePathEvalTime + seconds;
        // The tapped time must lie after the current evaluation time, which may have moved on
        // since the path was remembered.
        if (!double.IsFinite(evalTime) || evalTime <= World.EvalTime)
        {
            return false;
        }
        // The relative position extrapolated to the tapped instant.
        rel = _deepSpacePathOrigin + _deepSpacePathVelocity * seconds;
        return true;
    }
}
