using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Bodies;
using GarleZa.Core.Hud;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;
using GarleZa.Net;
using GarleZa.UI;
namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
    private void DrawBodyName(CelestialBody body, Vector2 at,
        int font, float width, float alpha)
    {
        if (alpha <= 0.001f) return;
        string bodyName = BodyMapName(body);
        if (GarleZa.Core.Galaxy.HypotheticalWorld.IsHypothetical(body.DisplayName))
            alpha *= 0.7f;
        // Over a planetary-ring backdrop the bands are bright and high-contrast,
        // so swell the halo and boost its alpha while the label sits over rings.
        bool overRings = _ringBackdrops.Count > 0 && OverRings(at);
        // The square root lifts partial alpha, for example 0.25 to 0.5, while leaving 0 and 1
        // unchanged.
        if (overRings)
            alpha = MathF.Sqrt(alpha);
        _painter.DrawStringOutline(MapLabelFont, at, bodyName,
            HorizontalAlignment.Left, -1f, font,
            Mathf.CeilToInt(MapPx(overRings ? 4f : 2f)),
            new Color(AppTheme.DimBackdrop, alpha));
        _painter.DrawString(MapLabelFont, at, bodyName,
            HorizontalAlignment.Left, -1f, font,
            new Color(BodyPalette.Label(body),
                (overRings ? 1f : NebulaLabelOpacity) * alpha));
    }

    // True when a screen rect touches the disc of the given centre and radius.
    private static bool RectTouchesDisc(Rect2 rect, Vector2 centre, float radius)
    {
        Vector2 nearest = new Vector2(
            System.Math.Clamp(centre.X, rect.Position.X, rect.End.X),
            System.Math.Clamp(centre.Y, rect.Position.Y, rect.End.Y));
        // Strict less-than means a disc that only grazes the rect edge does not count. A centre
        // inside the rect has distance zero, so it touches whenever the radius is positive.
        return nearest.DistanceSquaredTo(centre) < radius * radius;
    }

    /// <summary>
    /// Registers a tappable region for a body: its label rect and its disc,
    /// the disc kept at least the tap tolerance wide.
    /// </summary>
    private void AddBodyHitRegion(CelestialBody body, Vector2 centre,
        float radiusPx, Vector2 labelPos, int fontSize, bool labelShown)
    {
        // The hit disc never drops below 12 px, so small bodies stay tappable.
        float discRadius = Mathf.Max(radiusPx, 12f);
        // The label width is an estimate of 0.62 × font size per character. For example, 10
        // characters at 16 px give 99.2 px.
        float labelWidth = labelShown
            ? Mathf.Max(0f, BodyMapName(body).Length * fontSize * 0.62f)
            : 0f;
        float labelHeight = fontSize + 4f;
        // The rect starts one font height above the label position, which is treated as the
        // baseline.
        var labelRect = new Rect2(
            labelPos + new Vector2(0f, -fontSize),
            new Vector2(labelWidth, labelHeight));
        _bodyHitRegions.Add(new BodyHitRegion
        {
            Body = body,
            LabelRect = labelRect, DiscCentre = centre, DiscRadius = discRadius,
        });
    }

    private static Color ColourFor(CelestialBody b)
    {
        // Bodies with water use the interior colour, falling back to the surface colour when the
        // interior colour is null.
        uint identity = b.Water != null
            ? (b.Appearance.InteriorColor ?? b.Appearance.SurfaceColor)
            : BodyIdentityColor.IsDerived(b.Appearance)
                ? BodyIdentityColor.BaseFor(b.Appearance)
                : b.Appearance.OceanColor;
        return ColorFromAARRGGBB(identity, zeroAlphaIsOpaque: true);
    }

    /// <summary>
    /// The schematic dot shares the body's orbit colour.
    /// </summary>
    private static Color SchematicDotColour(CelestialBody b) => OrbitColourFor(b);

    private static Color ColorFromAARRGGBB(uint argb, bool zeroAlphaIsOpaque = false)
    {
        float a = ((argb >> 24) & 0xFF) / 255f;
        // An alpha byte of zero reads as fully opaque here, so colours stored without an alpha
        // byte do not vanish.
        if (zeroAlphaIsOpaque && a < 1f / 255f) a = 1f;
        float r = ((argb >> 16) & 0xFF) / 255f;
        float g = ((argb >>  8) & 0xFF) / 255f;
        float bl = (argb        & 0xFF) / 255f;
        return new Color(r, g, bl, a);
    }

    /// <summary>
    /// The scale is clamped to 0..1, so this can only dim a colour and never raises its alpha.
    /// </summary>
    private static Color WithAlphaScale(Color color, float alphaScale)
        => new Color(color.R, color.G, color.B,
            color.A * Math.Clamp(alphaScale, 0f, 1f));

    /// <summary>
    /// The colour shared by a body's orbit path and its schematic/handle
    /// colour: the body's own identity colour. A barycentre takes the colour
    /// of its dominant member.
    /// </summary>
    private static Color OrbitColourFor(CelestialBody b)
        => BodyPalette.Identity(b.IsBarycenter ? DominantBinaryMember(b) : b);

    private float ZoomVisibilityForBody(CelestialBody b, double pxPerM)
    {
        CelestialBody? binary = b.BinaryMemberOf;
        // Binary members fade by the on-screen separation of their pair, not by their own orbit.
        return binary != null
            ? GalacticMapScale.SmoothBand(BinarySeparationPx(binary, pxPerM), 6d, 20d)
            : OrbitRingZoomVisibility(b, pxPerM);
    }

    private static float OrbitRingZoomVisibility(CelestialBody b, double pxPerM)
        => b.Orbit is null
            ? 1f
            : GalacticMapScale.SmoothBand(b.Orbit.SemiMajorAxis * pxPerM, 6d, 20d);

    // The visibility of a child body's label derives from its own rendered
    // separation from its parent's disc, in screen px.
    private float BodyLabelSeparationAlpha(
        CelestialBody body, Vec2D parentRelative, double pxPerM)
    {
        if (body.Parent == null) return 1f;
        if (body.BinaryMemberOf != null) return 1f;
        // The parent radius is floored at the dot radius, so a parent drawn as a dot still pushes
        // the fade band outward.
        double parentRadiusPx = Math.Max(
            body.Parent.Radius * pxPerM, BodyDotRadiusFloorPx);
        return GalacticMapScale.SmoothBand(
            parentRelative.Length * pxPerM - parentRadiusPx,
            14d, 28d);
    }

    private float BodyLabelAlpha(CelestialBody b, double pxPerM)
    {
        if (b.Parent == null) return RootBodyLabelAlpha(b, pxPerM);

        double alpha = 1.0;

        // A member of a binary system prints only once the pair has opened.
        if (b.BinaryMemberOf is CelestialBody binaryOwner)
        {
            alpha = BinarySplitFade(binaryOwner, pxPerM);
        }
        else if (b.Orbit is not null)
        {
            double smaPx = b.Orbit.SemiMajorAxis * pxPerM;
            // The navigation target keeps the planet fade band even when it is a moon, so its
            // label appears sooner.
            bool isMoon = b.Parent.Parent != null && b.Id != World.NavTargetBodyId;
            // A child's label stays hidden until its orbit is wide enough on
            // screen, then fades in across a band. Quiet cluster stars wait for
            // a wider separation and print at a fixed reduced alpha.
            bool isClusterStarBody = IsQuietClusterStar(b);
            double fadeInStart = isMoon ? 80.0 : PlanetLabelFadeInStartPx;
            double fadeInEnd = isMoon
                ? MoonLabelFadeInEndPx : 60.0;
            if (isClusterStarBody)
            {
                // Cluster stars start fading at 2.5 times the usual width and cap at 0.8. Past the
                // band the alpha stays at 0.8 rather than rising to 1.
                fadeInStart *= 2.5;
                fadeInEnd = fadeInStart * ClusterStarLabelFadeBand;
                alpha = 0.8f;
            }

            // At or below the start width the label is fully hidden, whatever base alpha was set
            // above.
            if (smaPx <= fadeInStart)
            {
                alpha = 0.0;
            }
            else if (smaPx < fadeInEnd)
            {
                alpha *= GalacticMapScale.SmoothBand(
                    smaPx, fadeInStart, fadeInEnd);
            }
        }

        if (alpha <= 0.0) return 0f;

        // Close-approach fadeout: as the body's on-screen radius approaches
        // half the screen, fade its label out, fully hidden by
        // BodyLabelCloseFadeOutEnd.
        Vector2 vs = _host.GetViewportRect().Size;
        double screenHalf = Math.Min(vs.X, vs.Y) * 0.5;
        // A zero-sized viewport would divide by zero, so the close-approach fade is skipped then.
        if (screenHalf > 0)
        {
            double bodyR = b.Radius * pxPerM;
            double bodyFrac = bodyR / screenHalf;
            if (bodyFrac >= BodyLabelCloseFadeOutEnd)
                alpha = 0.0;
            else if (bodyFrac > BodyLabelCloseFadeOutStart)
                alpha *= 1.0 - (bodyFrac - BodyLabelCloseFadeOutStart)
                              / 0.049;
        }

        return (float)alpha;
    }

    /// <summary>
    /// Zoom visibility for a root body's name (no parent to carry an orbit
    /// ring). The gate is taken from the widest orbit among the root's direct
    /// children, cached per solar system.
    /// </summary>
    private float RootBodyLabelAlpha(CelestialBody root, double pxPerM)
    {
        // The widest child orbit is recomputed only when the solar system instance changes, not on
        // every call.
        if (!ReferenceEquals(_rootMaxChildSmaSystem, World.SolarSystem))
        {
            _rootMaxChildSma = 0.0;
            foreach (var candidate in World.SolarSystem.Bodies)
                if (ReferenceEquals(candidate.Parent, root)
                    && candidate.Orbit is { } o
                    && o.SemiMajorAxis > _rootMaxChildSma)
                    _rootMaxChildSma = o.SemiMajorAxis;
            _rootMaxChildSmaSystem = World.SolarSystem;
        }
        return GarleZa.Core.Maths.MapLabelGeometry.RootNameAlpha(
            _rootMaxChildSma * pxPerM, root.Radius * pxPerM);
    }

    private float OrbitVisibilityForSoi(
        CelestialBody b, Vector2 bScreen, double pxPerM, Vector2 view)
    {
        if (!double.IsFinite(b.SoiRadius)) return 1f;

        float shortEdge = Math.Min(view.X, view.Y);
        float screenHalf = shortEdge * 0.5f;
        if (screenHalf <= 0f) return 1f;

        // SOI radius in screen-pixels at the current zoom.
        float soiPx = (float)(b.SoiRadius * pxPerM);

        // Distance from the body's on-screen position to the
        // closest point of the viewport rectangle. The body may
        // sit off-screen — clamp to the rect to compute that.
        float cx = Math.Clamp(bScreen.X, 0f, view.X);
        float cy = Math.Clamp(bScreen.Y, 0f, view.Y);
        float dxC = bScreen.X - cx;
        float dyC = bScreen.Y - cy;
        float distC = (float)Math.Sqrt(dxC * dxC + dyC * dyC);

        // soiInPx > 0 ⇒ overlap. soiInPx ≤ -fadeWidth ⇒ off-screen
        // by more than the fade band ⇒ stays 1.0.
        float soiInPx = soiPx - distC;
        float fadeWidth = shortEdge * GalaxyLabelAlphaFadeInEnd;

        // Overlap factor — 0 when disjoint (or > fadeWidth apart),
        // 1 when SOI engulfs the on-screen position.
        float overlap;
        if (soiInPx >= 0f) overlap = 1f;
        else if (soiInPx <= -fadeWidth) overlap = 0f;
        else
        {
            float t = 1f - (-soiInPx / fadeWidth);
            // Smoothstep on t, so the overlap eases in and out of both ends of the band.
            overlap = t * t * (3f - 2f * t);
        }
        if (overlap <= 0f) return 1f;

        // Zoom factor — 1 below 40% of the screen half, 0 above
        // 100%, linear in between.
        float ratio = (float)(soiPx / screenHalf);
        float zoomFade;
        if (ratio <= 0.4f) zoomFade = 1f;
        else if (ratio >= 1f) zoomFade = 0f;
        else zoomFade = 1f - (ratio - 0.4f)
                           / 0.6f;

        // The zoom fade only applies as far as the sphere of influence overlaps the view. For
        // example, ratio 0.7 gives a zoomFade of 0.5; with full overlap the result is 0.5, with
        // overlap 0.5 it is 0.75.
        return 1f
             - (1f - zoomFade) * overlap;
    }

    /// <summary>
    /// A remaining-time duration as a mission-clock countdown, led by the
    /// "ahead" mark for a moment still to come and the "passed" mark for one
    /// gone by. A non-finite value falls back to the shared HUD rules.
    /// </summary>
    private static string SignedCountdown(double seconds)
    {
        if (!double.IsFinite(seconds)) return GarleZa.UI.ManeuverHudRules.SignedCountdown(seconds);
        // Zero counts as still to come.
        var sign = seconds >= 0 ? MapCountdownAhead : MapCountdownPassed;
        return sign + MissionClock.FormatCountdown(Math.Abs(seconds));
    }

    private static string FormatSeparation(double metres)
    {
        if (!double.IsFinite(metres)) return "–";
        double absMetres = Math.Abs(metres);
        // The sign is kept from the raw value. For example, -1.5e6 gives "-1.5 Mm".
        if (absMetres >= 1e9) return $"{metres/1e9:0.##} Gm";
        if (absMetres >= 1e6) return $"{metres/1e6:0.##} Mm";
        if (absMetres >= 1e3) return $"{metres/1e3:0.##} km";
        return $"{metres:0} m";
    }

    /// <summary>
    /// Called when the player confirms deletion of one or more vessels,
    /// with an optional completion callback.
    /// </summary>
    internal Action<IReadOnlyList<Vessel>, Action<int>?>? DeleteVesselsRequested
    {
        get; set;
    }

    /// <summary>
    /// The session to act through for bulk selection; when unset or empty,
    /// the frontend's own session is used.
    /// </summary>
    internal Func<GameSession?>? BulkSession { get; set; }

    private static float BulkBarWidth => AppTheme.IsMobile ? 360f : 440f;

    private bool SweepActive => _sweepPointer != SweepPointer.None;

    private GameSession? CurrentBulkSession()
        => BulkSession?.Invoke() ?? FrontendHost.Current?.Session;

    private bool HandleBulkSelectionInput(InputEvent @event)
    {
        if (EmbeddedPreview || World is null) return false;
        if (@event is InputEventKey && @event.IsActionPressed(BulkCancelAction,
            exactMatch: false, allowEcho: false))
        {
            // The cancel key is consumed only when there is a sweep or a selection to drop.
            // Otherwise it passes on.
            if (SweepActive || _bulkSelection.Count > 0)
            {
                CancelSweep();
                ClearBulkSelection();
                _host.GetViewport().SetInputAsHandled(); return true;
            }
            return false;
        }
        // Presses on the bulk bar are reported as handled, so the map does not also start a sweep
        // or a click beneath the bar.
        if (@event is InputEventMouseButton buttonSpend && buttonSpend.Pressed
            && IsPointOverBulkBar(buttonSpend.Position)) return true;
        if (@event is InputEventScreenTouch touchSpend && touchSpend.Pressed
            && IsPointOverBulkBar(touchSpend.Position)) return true;
        return @event switch
        {
            InputEventMouseButton { } pointer when !PointerInput.IsEmulatedMouse(pointer)
                => HandleSweepMouseButton(pointer),
            InputEventMouseMotion { } pointer
                when !PointerInput.IsEmulatedMouse(pointer) && _sweepPointer is
                    SweepPointer.RightMouse or SweepPointer.ShiftLeftMouse
                => UpdateSweepAndConsume(pointer.Position),
            InputEventScreenTouch { } touch => HandleSweepTouch(touch),
            InputEventScreenDrag { } drag => HandleSweepDrag(drag),
            _ => false,
        };
    }

    private bool HandleSweepMouseButton(InputEventMouseButton mb)
    {
        BuilderLassoMode mode = BuilderLassoSelection.ModeFor(
            mb.ShiftPressed, mb.CtrlPressed || mb.MetaPressed);
        if (mb.ButtonIndex == MouseButton.Right)
        {
            if (mb.Pressed)
            {
                // A second right press during a live sweep is swallowed. During a pan or a
                // maneuver-node drag the press is passed on.
                if (SweepActive || _panning || _maneuverNodeDrag != null) return SweepActive;
                // Over a HUD or tap card the press belongs to that control.
                if (IsPointOverHud?.Invoke(mb.Position) == true
                    || IsPointOverTapCard(mb.Position)) return false;
                BeginSweep(SweepPointer.RightMouse, mb.Position,
                    BuilderLassoSelection.ToMarquee(mode));
                _host.GetViewport().SetInputAsHandled();
                return true;
            }
            if (_sweepPointer != SweepPointer.RightMouse) return false;
            FinishSweep(mb.Position, BuilderLassoSelection.ToMarquee(mode),
                DropMarkerAt);
            _host.GetViewport().SetInputAsHandled();
            return true;
        }
        if (mb.ButtonIndex != MouseButton.Left) return false;
        if (mb.Pressed)
        {
            if (SweepActive) return true; // a fresh left press may not steal it
            if (!mb.ShiftPressed || _panning || _maneuverNodeDrag != null)
                return false;
            if (IsPointOverHud?.Invoke(mb.Position) == true
                || IsPointOverTapCard(mb.Position)) return false;
            // LeftDragMode can return null, in which case the sweep replaces the selection.
            var dragMode = BuilderLassoSelection.LeftDragMode(
                mb.ShiftPressed, mb.CtrlPressed || mb.MetaPressed)
                ?? BuilderLassoMode.Replace;
            BeginSweep(SweepPointer.ShiftLeftMouse, mb.Position,
                BuilderLassoSelection.ToMarquee(dragMode));
            _host.GetViewport().SetInputAsHandled();
            return true;
        }
        if (_sweepPointer != SweepPointer.ShiftLeftMouse) return false;
        // Ctrl is read at release time and is passed on as the vessel-targeting flag of the click.
        bool ctrl = mb.CtrlPressed;
        FinishSweep(mb.Position, BuilderLassoSelection.ToMarquee(mode),
            at => HandleMapClickWithSelection(at, ctrl));
        _host.GetViewport().SetInputAsHandled();
            return true;
    }

    private bool HandleSweepTouch(InputEventScreenTouch touch)
    {
        if (_sweepPointer != SweepPointer.Touch) return false;
        // A further finger touching down cancels the sweep, and the event is passed on so the
        // pinch and pan handlers still see it.
        if (touch.Pressed) { CancelSweep(); return false; }
        if (touch.Index != _sweepTouchIndex) return false;
        FinishSweep(touch.Position, MarqueeMode.Replace, null);
        return false; // finish only — let the ordinary release run too
    }

    private bool HandleSweepDrag(InputEventScreenDrag drag)
    {
        if (_sweepPointer == SweepPointer.Touch)
        {
            if (drag.Index != _sweepTouchIndex) return false;
            _touchPoints[drag.Index] = drag.Position;
            return UpdateSweepAndConsume(drag.Position);
        }
        // A single-finger pan that has held still past the hold window and
        // then dragged far enough turns into a touch sweep.
        if (SweepActive || !_touchPanning || _touchMoved || _touchPinching
            || drag.Index != _touchPanIndex || _touchPoints.Count != 1
            || _maneuverNodeDrag != null
            || Time.GetTicksMsec() - _touchPressMs < 250
            || !ScreenMarquee.IsDrag(
                _touchStartScreen.X, _touchStartScreen.Y,
                drag.Position.X, drag.Position.Y,
                MaximumNucleusPreviewScale))
            return false;
        _touchPanning = false;
        _touchPoints[drag.Index] = drag.Position;
        // The marquee is anchored at the original touch-down point, not at where the drag was
        // detected.
        BeginSweep(SweepPointer.Touch, _touchStartScreen, MarqueeMode.Replace);
        _sweepTouchIndex = drag.Index;
        _sweepMoved = true; // already past the threshold
        return UpdateSweepAndConsume(drag.Position);
    }

    private void BeginSweep(SweepPointer pointer, Vector2 at, MarqueeMode mode)
    {
        // Wheel zoom is reset so leftover zoom momentum does not move the view under the marquee.
        _wheelZoom.Reset();
        _sweepPointer = pointer;
        _sweepPressMode = mode;
        _sweepMoved = false;
        _sweepStart = at;
        _sweepCurrent = at;
        _sweepTouchIndex = -1;
        _mouseHoverScreen = null;
        RefreshSelectionOverlay();
    }

    private bool UpdateSweepAndConsume(Vector2 at)
    {
        if (at != _sweepCurrent)
        {
            _sweepCurrent = at;
            // Touch sweeps are already marked moved. Mouse sweeps count as drags only after the 6
            // px threshold.
            if (!_sweepMoved && _sweepPointer != SweepPointer.Touch)
                _sweepMoved = ScreenMarquee.IsDrag(
                    _sweepStart.X, _sweepStart.Y, at.X, at.Y, 6d);
        }
        _host.GetViewport().SetInputAsHandled();
        return true;
    }

    /// <summary>
    /// Completes the live sweep at its current corner. A drag selects; a
    /// plain press runs <paramref name="click"/> with the release position —
    /// except a touch sweep, where a stationary release falls through to the
    /// ordinary tap/release paths.
    /// </summary>
    private void FinishSweep(Vector2 at, MarqueeMode releaseMode,
        Action<Vector2>? click)
    {
        if (!SweepActive) return;
        _sweepCurrent = at;
        // The release corner is tested as well, because a mouse sweep can end without any motion
        // event having set the moved flag.
        bool moved = _sweepMoved || (_sweepPointer != SweepPointer.Touch
            && ScreenMarquee.IsDrag(_sweepStart.X, _sweepStart.Y,
                at.X, at.Y, 6d));
        MarqueeMode mode = MarqueeSelection.Combine(_sweepPressMode, releaseMode);
        // The sweep state is cleared before the hit test and the click callback run, so anything
        // they call sees no live sweep and cannot finish it a second time.
        var press = _sweepStart;
        _sweepPointer = SweepPointer.None;
        _sweepTouchIndex = -1;
        _sweepMoved = false;
        if (moved)
        {
            CollectSweptCraft(ScreenMarquee.FromCorners(press.X, press.Y, at.X, at.Y),
                _bulkHits);
            if (MarqueeSelection.Apply(_bulkSelection, _bulkHits, mode))
                _selectionVersion++;
            _bulkHits.Clear();
        }
        RefreshSelectionUi();
        // The click runs after the UI refresh, with the sweep already closed.
        if (!moved && click != null) click(at);
    }

    private void CancelSweep()
    {
        if (!SweepActive) return;
        _sweepPointer = SweepPointer.None;
        _sweepTouchIndex = -1;
        _sweepMoved = false;
        RefreshSelectionOverlay();
    }

    private void ClearBulkSelection()
    {
        // There is nothing to clear and no bar to close, so the version stays the same.
        if (_bulkSelection.Count == 0 && _bulkBar == null) return;
        _bulkSelection.Clear();
        _selectionVersion++;
        RefreshSelectionUi();
    }

    // A tap on empty map space clears the selection. A tap while a card is
    // open, or one that opens a body/vessel card, keeps the selection alive,
    // as does a tap while a modal blocks input.
    private void HandleMapClickWithSelection(Vector2 screenPos, bool targetVessel)
    {
        if (_bulkSelection.Count == 0) { HandleMapClick(screenPos, targetVessel); return; }
        // Card state is read before the click, because the click itself may open or close a card.
        bool cardWasOpen = AnyMapCardOpen();
        HandleMapClick(screenPos, targetVessel);
        if (!cardWasOpen && !AnyMapCardOpen() && !UiModal.IsBlockingInput) ClearBulkSelection();
    }

    private bool AnyMapCardOpen()
        => (_tapCard != null && GodotObject.IsInstanceValid(_tapCard))
           || GodotObject.IsInstanceValid(_openMenu)
           || (_infoPanel != null && GodotObject.IsInstanceValid(_infoPanel));

    private void CollectSweptCraft(ScreenMarquee rect, List<string> into)
    {
        into.Clear();
        if (!_orbitTapsEnabled || !World.HasActiveVessel) return;
        GameSession? session = CurrentBulkSession();
        // A networked session that holds a different world than the one drawn here would get ids
        // it does not know, so nothing is collected.
        if (session is { IsNetworked: true } && !ReferenceEquals(session.World, World)) return;
        MapViewCamera cam = CurrentCamera();
        Vec2D viewport = ToVec(_host.GetViewportRect().Size);
        double pxPerM = 1.0 / _metresPerPixel;
        double evalTime = World.EvalTime;
        CelestialBody hostPrimary = World.ActiveVessel.PrimaryBody;
        Vec2D hostFocusWorld = hostPrimary.PositionAtTime(evalTime, World.BodyMotion);
        CelestialBody? offsetPrimary = null;
        Vec2D offset = Vec2D.Zero;
        var vessels = World.Vessels;
        for (int i = 0; i < vessels.Count; i++)
        {
            var vessel = vessels[i];
            if (!VesselBulkSelection.IsCandidate(World, vessel)) continue;
            // This is the same 0.1 marker-alpha cut and own-frame offset that the ring painter
            // uses, so a vessel is only swept when its marker and ring would be drawn.
            if (OtherVesselMarkerAlpha(vessel, vessel.State.Position, pxPerM) < 0.1f) continue;
            var frameOffset = FrameOffset(
                vessel.PrimaryBody, hostPrimary, hostFocusWorld, evalTime,
                ref offsetPrimary, ref offset);
            var screen = cam.WorldToScreen(
                vessel.State.Position + frameOffset, viewport);
            if (!rect.Contains(screen.X, screen.Y)) continue;
            // Vessels the session refuses to bulk-select are left out even when they fall inside
            // the marquee.
            if (session?.BulkSelectionRefusal(vessel) is not null) continue;
            into.Add(vessel.Id);
        }
    }

    private Vec2D FrameOffset(
        CelestialBody? primary, CelestialBody activePrimary,
        Vec2D activePrimaryWorld, double evalTime,
        ref CelestialBody? lastPrimary, ref Vec2D lastOffset)
    {
        if (ReferenceEquals(primary, activePrimary)) return Vec2D.Zero;
        // Offsets are cached for the last primary seen, so consecutive vessels around the same
        // body reuse one position evaluation. Callers must start each pass with a null primary and
        // a zero offset.
        if (!ReferenceEquals(primary, lastPrimary))
        {
            lastPrimary = primary;
            lastOffset = primary!.PositionAtTime(evalTime, World.BodyMotion)
                         - activePrimaryWorld;
        }
        return lastOffset;
    }

    // ---- Highlight overlay: rings + marquee ---------------------------------

    private void EnsureSelectionOverlay()
    {
        if (_selectionOverlay != null && GodotObject.IsInstanceValid(_selectionOverlay)) return;
        _selectionOverlay = new MapSelectionOverlay
        {
            Name = "SelectionOverlay",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false,
            Paint = PaintSelection,
            Tick = TickSelection,
        };
        // Processing stays off until RefreshSelectionOverlay shows the layer.
        _selectionOverlay.SetProcess(false);
        _host.AddChild(_selectionOverlay);
        _selectionOverlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // When the host hides, drop any live sweep and the selection.
        _host.VisibilityChanged += () =>
        {
            if (_host.Visible) return;
            CancelSweep();
            ClearBulkSelection();
        };
    }

    /// <summary>
    /// Shows the layer while a sweep is live or while it has rings to draw,
    /// and resets the paint key so the next tick repaints.
    /// </summary>
    private void RefreshSelectionOverlay()
    {
        bool want = SweepActive || _bulkSelection.Count > 0;
        if (!want && _selectionOverlay == null) return;
        EnsureSelectionOverlay();
        var overlay = _selectionOverlay!;
        if (overlay.Visible != want)
        {
            overlay.Visible = want;
            overlay.SetProcess(want);
            if (want) _host.MoveChild(overlay, -1); // above the other children
        }
        // Resetting the key forces the next tick to repaint, even when nothing else changed.
        _selectionPaintKey = 0;
        if (want) overlay.QueueRedraw();
    }

    private void TickSelection()
    {
        MapSelectionOverlay? overlay = _selectionOverlay;
        if (overlay is null || World is null) return;
        // A button release that lands outside the window never reaches the input handler. Polling
        // the button here ends the sweep anyway, using the press mode and with no click.
        if ((_sweepPointer == SweepPointer.RightMouse
                && !Godot.Input.IsMouseButtonPressed(MouseButton.Right))
            || (_sweepPointer == SweepPointer.ShiftLeftMouse
                && !Godot.Input.IsMouseButtonPressed(MouseButton.Left)))
        {
            FinishSweep(_sweepCurrent, _sweepPressMode, null);
            return;
        }
        // Vessels that leave the world drop out silently, so prune here and
        // let the bar follow the smaller set through the versioned refresh.
        if (VesselBulkSelection.Prune(World, _bulkSelection))
        {
            _selectionVersion++;
            RefreshSelectionUi();
            // When pruning empties the selection and no sweep is live, there is nothing left to
            // paint.
            if (_bulkSelection.Count == 0 && !SweepActive) return;
        }
        // HashCode.Combine takes at most eight values, so the camera fields are folded into one
        // inner hash. Any change to camera, time, selection, sweep or viewport makes a new key and
        // a repaint.
        int key = HashCode.Combine(
            HashCode.Combine(_panOffset, _metresPerPixel,
                _cameraAngle, _lockBodyId, _lockVesselId), World.EvalTime,
            _selectionVersion, _sweepCurrent, _sweepPointer, _sweepMoved,
            _host.GetViewportRect().Size, _orbitTapsEnabled);
        if (key == _selectionPaintKey) return;
        _selectionPaintKey = key;
        overlay.QueueRedraw();
    }

    private void PaintSelection()
    {
        MapSelectionOverlay? overlay = _selectionOverlay;
        if (overlay is null || World is null) return;
        if (_bulkSelection.Count > 0) PaintSelectionRings(overlay);
        if (SweepActive && _sweepMoved)
        {
            // Expanding from the start point keeps the rect positive whichever way the drag went.
            var rect = new Rect2(_sweepStart, Vector2.Zero).Expand(_sweepCurrent);
            overlay.DrawRect(rect, MarqueeChrome.Fill, filled: true);
            overlay.DrawRect(rect, MarqueeChrome.Stroke, filled: false, width: 1.5f);
        }
    }

    private void PaintSelectionRings(MapSelectionOverlay overlay)
    {
        if (!_orbitTapsEnabled || !World.HasActiveVessel) return;
        MapViewCamera cam = CurrentCamera();
        Vector2 viewport = _host.GetViewportRect().Size;
        Vec2D viewportVec = ToVec(viewport);
        double pxPerM = 1.0 / _metresPerPixel;
        double evalTime = World.EvalTime;
        CelestialBody hostPrimary = World.ActiveVessel.PrimaryBody;
        Vec2D hostFocusWorld = hostPrimary.PositionAtTime(evalTime, World.BodyMotion);
        CelestialBody? offsetPrimary = null;
        Vec2D offset = Vec2D.Zero;
        float ringRadius = MapPx(SelectionRingRadiusPx);
        // The cull rect is padded by the ring radius, so rings whose marker sits just off-screen
        // still show their visible arc.
        Rect2 cull = new(-ringRadius, -ringRadius,
            viewport.X + 2f * ringRadius, viewport.Y + 2f * ringRadius);
        CanvasRingBatch rings = _selectionRings;
        rings.Begin(ringRadius, MapPx(1.1f), AppTheme.Deck.Cyan);
        var vessels = World.Vessels;
        for (int i = 0; i < vessels.Count; i++)
        {
            var vessel = vessels[i];
            // Same render-eligibility + own-frame transform as the marquee
            // hit test, so a ring always lands exactly on its marker.
            if (!_bulkSelection.Contains(vessel.Id)
                || OtherVesselMarkerAlpha(vessel, vessel.State.Position, pxPerM) < 0.1f)
                continue;
            var frameOffset = FrameOffset(
                vessel.PrimaryBody, hostPrimary, hostFocusWorld, evalTime,
                ref offsetPrimary, ref offset);
            var screen = cam.WorldToScreen(
                vessel.State.Position + frameOffset, viewportVec);
            // Non-finite positions are skipped before the cast to float.
            if (!double.IsFinite(screen.X) || !double.IsFinite(screen.Y)) continue;
            var pt = new Vector2((float)screen.X, (float)screen.Y);
            if (!cull.HasPoint(pt)) continue;
            rings.Add(pt);
        }
        rings.Submit(overlay);
    }

    private bool IsPointOverBulkBar(Vector2 screen)
        => _bulkBar != null && GodotObject.IsInstanceValid(_bulkBar)
            && _bulkBar.CardRect.HasPoint(screen);
}
