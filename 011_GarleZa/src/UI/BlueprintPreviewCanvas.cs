namespace GarleZa.UI;

using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using Godot;
using GarleZa.Engine;

/// <summary>
/// Read-only blueprint preview. It paints the parts into whatever box it is given, fitted to that box,
/// so it serves both the thumbnail and the big preview. Mouse, wheel, trackpad and touch pan and zoom
/// the view, and a tap reports the part under it.
/// </summary>
public sealed partial class BlueprintPreviewCanvas : Control
{
    const int PaddingCells = 3;
    const float DimmedAlpha = 0.3f;
    const float ZoomStep = 1.15f;              // wheel / two-finger factor per tick
    const float MaxPxPerCell = 40f;            // zoom cap, before UI scaling
    const float TapSlopPx = 10f;
    private Vector2 _pan;
    private MouseButton _pointerButton;
    private Vector2 _pressAt;
    private Vector2 _lastPointer;
    private bool _dragged;
    private float _pinchDistance;
    private Vector2 _pinchCentroid;
    GridBlueprint? _blueprint;
    string? _warpedRasterScope;
    GridBlueprint? _paintOrderSource;
    private string WarpedRasterScope =>
        _warpedRasterScope ??= $"preview:{GetInstanceId()}:";   // Godot object id -> C# string once, not per part/frame
    public readonly HashSet<string> Highlighted = new();
    public readonly HashSet<string> Claimed = new();
    public readonly HashSet<string> Dimmed = new();
    public readonly Dictionary<string, string> Labels = new();
    const int MousePointer = -1;
    const int NoPointer = -2;

    /// <summary>Raised with the instance id of the part under a tap. Pan drags and zoom never raise it.</summary>
    public event Action<string>? PartTapped;
    float _zoom = 1f;
    int _pointer = NoPointer;
    readonly Dictionary<int, Vector2> _touches = new();   // screen touches by index, for the pinch recogniser
    int _paintOrderGeneration = -1;                       // catalog generation `_paintOrder` was built against
    IReadOnlyList<DecalPainterOrder.Entry> _paintOrder = Array.Empty<DecalPainterOrder.Entry>();

    /// <summary>Whether <see cref="_Draw"/> paints the translucent plate behind the blueprint.</summary>
    public bool DrawPlate { get; set; } = true;

    public BlueprintPreviewCanvas()
    {
        // Stop keeps pointer events here; clipping keeps zoomed-in drawing inside the box.
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;
        AddToGroup("drag_scroll_opt_out");
    }

    /// <summary>Shows a blueprint; a different blueprint resets zoom and pan.</summary>
    public void ShowBlueprint(GridBlueprint? blueprint)
    {
        // Showing the same instance again keeps the current zoom and pan.
        if (!ReferenceEquals(blueprint, _blueprint))
        {
            _zoom = 1f;
            _pan = Vector2.Zero;
        }
        _blueprint = blueprint;
        QueueRedraw();
    }

    public void Refresh()
    {
        QueueRedraw();
    }

    /// <summary>The plate colour: the canvas colour at 0.6 alpha.</summary>
    public static UiColor PlateColor => AppTheme.WithA(AppTheme.Canvas, 0.6f);

    public override void _Draw()
    {
        if (DrawPlate)
        {
            DrawRect(new Rect2(Vector2.Zero, Size), PlateColor);
        }

        GridBlueprint? bp = _blueprint;
        if (bp is null || bp.Parts.Count == 0) return;
        if (!TryLayout(bp, out float pxPerCell, out Vector2 origin)) return;

        // Paint in render-layer bands; within a band, parts follow the decal paint order.
        var paintOrder = PaintOrder(bp);
        var tankTapers = TankTaperResolver.Resolve(bp);
        var fairingTapers = FairingVisualTaperResolver.Resolve(bp);
        var sleeves = EngineSleeveResolver.Resolve(bp);
        // Maps cell coordinates to canvas pixels with Y flipped. With pxPerCell 10 and origin (50,
        // 70), cell (2, 3) lands at (70, 40).
        Transform2D gridToCanvas = new(new Vector2(pxPerCell, 0f), new Vector2(0f, -pxPerCell), origin);
        BlueprintPartPainter.PaintInRenderOrder(bp, (minLayer, maxLayerExclusive, playerLayer) =>
        {
            for (int d = 0; d < paintOrder.Count; d++)
            {
                DecalPainterOrder.Entry entry = paintOrder[d];
                GridPart part = entry.Part;
                var def = PartCatalog.Resolve(part);
                if (def is null || !BlueprintPartPainter.InBand(def, part, minLayer, maxLayerExclusive, playerLayer)) continue;
                var taper = BlueprintPartPainter.TaperFor(part, def, tankTapers, fairingTapers);
                float alpha = BlueprintPartPainter.BodyAlpha(def) * (float)part.EffectiveOpacity;
                // Dimming multiplies the part's own alpha. A dimmed part at zero opacity still
                // ends at zero and is skipped.
                if (Dimmed.Contains(part.InstanceId)) alpha *= DimmedAlpha;
                if (alpha <= 0f) continue;              // zero-opacity touches nothing — no body, no line
                Transform2D m = PartBasis(bp, part, def, pxPerCell, origin, out double wMetres, out double hMetres);
                var d0 = entry.Decal;
                if (d0 is not null)
                {
                    if (!def.AllowsPartOverlap)
                    {
                        BlueprintPartPainter.PaintDecal(this, m, part, def, d0, (float)wMetres, (float)hMetres, alpha, taper);
                    }
                }
                else
                {
                    BlueprintPartPainter.PaintBody(this, m, BlueprintPartPainter.AuthoredRect((float)wMetres, (float)hMetres),
                        def, alpha, taper, BlueprintPartPaint.AtRest(part, def), part.CornerOffsetsMetres,
                        WarpedRasterScope, part.InstanceId);
                    // Restore the identity so the next part and the outline pass don't draw in
                    // this part's basis.
                    DrawSetTransformMatrix(Transform2D.Identity);
                }
            }
        }, sleeves.Count > 0 ? (playerLayer =>
        {
            // Unframed rockets paint every sleeve in one call through the plain grid mapping.
            if (!bp.HasFrames)
            {
                BlueprintPartPainter.PaintEngineSleeves(this, bp, sleeves, gridToCanvas, 0.5f, playerLayer, Dimmed, DimmedAlpha);
                return;
            }
            // Framed rockets: each sleeve is painted through its owning separator's frame.
            foreach (EngineSleeveResolver.Sleeve slv in sleeves)
            {
                GridPart? owner = bp.ByInstanceId(slv.SeparatorInstanceId);
                // A sleeve whose separator is not in the blueprint is not painted.
                if (owner is null) continue;
                BlueprintPartPainter.PaintEngineSleeves(this, bp, sleeves, FrameBasis(bp, owner, pxPerCell, origin) * gridToCanvas,
                    0.5f, playerLayer, Dimmed, DimmedAlpha, slv.SeparatorInstanceId);
            }
        }) : null);

        // Outline highlighted and claimed parts.
        foreach (GridPart p in bp.Parts)
        {
            // Highlighted wins over Claimed when a part is in both sets.
            Color? accent = Highlighted.Contains(p.InstanceId) ? AppTheme.Accent
                : Claimed.Contains(p.InstanceId) ? AppTheme.WithA(AppTheme.TextDim, 0.7f)
                : null;
            if (accent is not { } c) continue;
            PartDef? def = PartCatalog.Resolve(p);
            if (def is null) continue;
            Rect2 r = CellRect(p, def, pxPerCell, origin);
            // The outline rect is the axis-aligned cell rect. Only the frame pose is applied, not
            // the part's own turn or mirror.
            DrawSetTransformMatrix(FrameBasis(bp, p, pxPerCell, origin));
            DrawRect(r.Grow(2f), c, false, 2f);
            DrawSetTransformMatrix(Transform2D.Identity);
        }

        // Numeral labels, drawn last so no part body covers them.
        if (Labels.Count == 0) return;
        Font font = AppTheme.MonoFont;
        int labelSize = AppTheme.FontSize(11);
        foreach (GridPart p in bp.Parts)
        {
            if (!Labels.TryGetValue(p.InstanceId, out string? text)) continue;
            PartDef? def = PartCatalog.Resolve(p);
            if (def is null) continue;
            Vector2 centre = PartBasis(bp, p, def, pxPerCell, origin, out _, out _).Origin;
            float w = font.GetStringSize(text, HorizontalAlignment.Left, -1f, labelSize).X;
            Vector2 at = new Vector2(centre.X - w * 0.5f, centre.Y + labelSize * 0.35f);   // baseline: just below centre
            DrawRect(new Rect2(at.X - 3f, at.Y - labelSize, w + 6f, labelSize + 4f),       // dark pad: numerals read on any fill
                AppTheme.WithA(AppTheme.Canvas, 0.8f));
            DrawString(font, at, text, HorizontalAlignment.Left, -1f, labelSize, AppTheme.AccentBright);
        }
    }

    IReadOnlyList<DecalPainterOrder.Entry> PaintOrder(GridBlueprint bp)
    {
        // The order is cached per blueprint reference and catalog generation, and is rebuilt only
        // when one of them changes.
        if (!ReferenceEquals(bp, _paintOrderSource) || _paintOrderGeneration != PartCatalog.Generation)
        {
            _paintOrderSource = bp;
            _paintOrderGeneration = PartCatalog.Generation;
            _paintOrder = DecalPainterOrder.ResolveSurfaces(DecalBake.BakeDecalsToParts(bp), p => p.Decals);
        }
        return _paintOrder;
    }

    // A mouse release outside the control may never reach _GuiInput; poll the held button so the
    // press still ends, or every later move is read as a drag.
    public override void _Process(double delta)
    {
        if (_pointer != MousePointer) { SetProcess(false); return; }
        if (!Input.IsMouseButtonPressed(_pointerButton)) EndPress(false);
    }

    public override void _GuiInput(InputEvent @event)
    {
        // A real touch can also arrive as emulated mouse events. The touch stream drives the
        // gestures, so the emulated copy is swallowed.
        if (PointerInput.IsEmulatedMouse(@event)) { AcceptEvent(); return; }

        switch (@event)
        {
            case InputEventMouseButton { Pressed: true } press:
                switch (press.ButtonIndex)
                {
                    case MouseButton.WheelUp: ZoomBy(ZoomStep, press.Position); break;
                    case MouseButton.WheelDown: ZoomBy(1f / ZoomStep, press.Position); break;
                    // Only the first button starts a press. Other buttons pressed while it is held
                    // are accepted but ignored.
                    case MouseButton.Left or MouseButton.Middle or MouseButton.Right:
                        if (_pointer == NoPointer)
                        {
                            BeginPress(MousePointer, press.Position, false);
                            _pointerButton = press.ButtonIndex;
                            SetProcess(true);
                        }
                        break;
                    // Other buttons are not accepted, so they propagate.
                    default: return;
                }
                break;
            case InputEventMouseButton release:
                if (release.ButtonIndex is MouseButton.Left or MouseButton.Middle or MouseButton.Right)
                {
                    // Only the button that began the press ends it, and only a left release can
                    // tap.
                    if (_pointer == MousePointer && release.ButtonIndex == _pointerButton)
                    {
                        EndPress(release.ButtonIndex == MouseButton.Left);
                    }
                }
                else
                {
                    return;
                }
                break;
            // A non-positive factor matches no case and falls to the default, unaccepted.
            case InputEventMagnifyGesture magnify when magnify.Factor > 0f:
                ZoomBy(magnify.Factor, GesturePosition(magnify));
                break;
            case InputEventPanGesture pan:
                // Two-finger vertical scroll zooms.
                ZoomBy(Mathf.Pow(ZoomStep, -pan.Delta.Y), GesturePosition(pan));
                break;
            case InputEventMouseMotion when _pointer == MousePointer:
                MovePointer(((InputEventMouseMotion)@event).Position);
                break;
            case InputEventScreenTouch touch:
                HandleTouch(touch);
                break;
            case InputEventScreenDrag drag:
                HandleTouchDrag(drag);
                break;
            default:
                // Events not handled here are left unaccepted for other controls.
                return;
        }
        AcceptEvent();
    }

    // One finger pans; two fingers pinch.
    void HandleTouch(InputEventScreenTouch touch)
    {
        if (touch.Pressed)
        {
            _touches[touch.Index] = touch.Position;
            if (_touches.Count == 1) { BeginPress(touch.Index, touch.Position, false); return; }
            // A second finger cancels the one-finger press and starts a pinch.
            _pointer = NoPointer;
            BeginPinch();
            return;
        }
        // Lifts of touches that were never tracked here are ignored.
        if (!_touches.Remove(touch.Index)) return;
        // When a finger lifts, a remaining finger becomes a fresh pan (no tap), or the pinch
        // restarts if two or more fingers are still down.
        if (touch.Index == _pointer) EndPress(true);
        if (_touches.Count >= 2) { BeginPinch(); return; }
        // The survivor starts already dragged, so it pans without the slop and cannot tap. Only
        // the first enumerated survivor is used.
        foreach (var (index, position) in _touches) { BeginPress(index, position, true); break; }
    }

    void HandleTouchDrag(InputEventScreenDrag drag)
    {
        // A drag whose touch began outside this control is ignored.
        if (!_touches.ContainsKey(drag.Index)) return;
        _touches[drag.Index] = drag.Position;
        if (_touches.Count >= 2) { UpdatePinch(); return; }
        if (drag.Index == _pointer) MovePointer(drag.Position);
    }

    void BeginPress(int pointer, Vector2 at, bool dragged)
    {
        _pointer = pointer;
        _pressAt = at;
        _lastPointer = at;
        _dragged = dragged;
    }

    void MovePointer(Vector2 at)
    {
        if (!_dragged && at.DistanceTo(_pressAt) < AppTheme.S(TapSlopPx)) return;   // tremor under the slop is still a tap
        _dragged = true;
        // The first pan past the slop still measures from the press point, so the content catches
        // up with the whole move.
        PanBy(at - _lastPointer);
        _lastPointer = at;
    }

    void EndPress(bool allowTap)
    {
        bool tap = allowTap && !_dragged;       // read before the reset erases the gesture's walk
        _pointer = NoPointer;
        _pointerButton = 0;
        _dragged = false;
        if (tap) TapAt(_pressAt);
    }

    void BeginPinch()
    {
        if (!TryTouchPair(out Vector2 a, out Vector2 b)) return;
        // The 1 px floor keeps UpdatePinch from dividing by zero when the fingers coincide.
        _pinchDistance = Mathf.Max(1f, a.DistanceTo(b));
        _pinchCentroid = (a + b) * 0.5f;
    }

    // Scale AND centroid travel in the same event, so a pinch that drifts sideways zooms and pans together.
    void UpdatePinch()
    {
        if (!TryTouchPair(out Vector2 a, out Vector2 b)) return;
        float distance = Mathf.Max(1f, a.DistanceTo(b));
        Vector2 centroid = (a + b) * 0.5f;
        PanBy(centroid - _pinchCentroid);
        ZoomBy(distance / _pinchDistance, centroid);
        _pinchDistance = distance;
        _pinchCentroid = centroid;
    }

    // The first two tracked touches form the pinch pair.
    bool TryTouchPair(out Vector2 a, out Vector2 b)
    {
        a = Vector2.Zero;
        b = Vector2.Zero;
        int seen = 0;
        foreach (Vector2 position in _touches.Values)
        {
            if (seen++ == 0) { a = position; continue; }
            b = position;
            return true;
        }
        return false;
    }

    Vector2 GesturePosition(InputEventGesture gesture)
    {
        // A gesture reported outside the box zooms about the centre instead.
        return new Rect2(Vector2.Zero, Size).HasPoint(gesture.Position) ? gesture.Position : Size * 0.5f;
    }

    void ZoomBy(float factor, Vector2 anchor)
    {
        // NaN, infinite, zero or negative factors leave the view unchanged.
        if (!float.IsFinite(factor) || factor <= 0f) return;
        GridBlueprint? bp = _blueprint;
        if (bp is null || !TryFit(bp, out float fit, out _, out Vector2 span)) return;
        // Example: fit 10 px per cell and S(40) = 40 allow zoom up to 4. When the fit already
        // exceeds the cap, zoom stays at 1.
        float maxZoom = Mathf.Max(1f, AppTheme.S(MaxPxPerCell) / fit);
        float zoom = Mathf.Clamp(_zoom * factor, 1f, maxZoom);
        // A factor lost to the clamp changes nothing and skips the redraw.
        if (Mathf.IsEqualApprox(zoom, _zoom)) return;
        // The stored pan is pixels from the centred layout and can exceed the current limit, for
        // example after a resize. Clamp it before using it as the base.
        Vector2 panPx = ClampPan(_pan, span * fit * _zoom);

        // Keep the content point under the anchor fixed while the scale changes.
        Vector2 delta = anchor - Size * 0.5f - panPx;
        // Example: box 200×200, pan 0, anchor (150, 100), zoom 1 to 1.15. Delta is (50, 0), so the
        // new pan is 50 − 57.5 = −7.5, which keeps the anchored content 50 px right of centre.
        _pan = ClampPan(panPx + delta - delta * (zoom / _zoom), span * fit * zoom);
        _zoom = zoom;
        QueueRedraw();
    }

    void PanBy(Vector2 delta)
    {
        GridBlueprint? bp = _blueprint;
        if (delta.IsZeroApprox() || bp is null || !TryFit(bp, out float fit, out _, out Vector2 span)) return;
        Vector2 contentPx = span * fit * _zoom;
        // Clamping before adding the delta avoids a dead zone. A stored 80 against a limit of 50
        // would otherwise absorb a −20 drag with no visible move.
        _pan = ClampPan(ClampPan(_pan, contentPx) + delta, contentPx);
        QueueRedraw();
    }

    // Content larger than the view pans until its edge meets the view's edge; smaller content stays centred.
    Vector2 ClampPan(Vector2 pan, Vector2 contentPx)
    {
        // Example: content 300 px in a 200 px view gives a limit of 50, so pan X stays in −50..50.
        // Content at or under 200 px gives 0.
        float limitX = Mathf.Max(0f, (contentPx.X - Size.X) * 0.5f);
        float limitY = Mathf.Max(0f, (contentPx.Y - Size.Y) * 0.5f);
        return new Vector2(Mathf.Clamp(pan.X, -limitX, limitX), Mathf.Clamp(pan.Y, -limitY, limitY));
    }

    void TapAt(Vector2 at)
    {
        GridBlueprint? bp = _blueprint;
        if (bp is null || bp.Parts.Count == 0) return;
        if (!TryLayout(bp, out float pxPerCell, out Vector2 origin)) return;
        IReadOnlyList<GridPart> renderOrder = PartRenderOrder.Resolve(bp);
        string? aerostat = null;

        // Topmost first: inverse-transform the tap with the same basis the painting uses.
        for (int i = renderOrder.Count - 1; i >= 0; i--)
        {
            GridPart part = renderOrder[i];
            PartDef? def = PartCatalog.Resolve(part);
            if (def is null) continue;
            Transform2D m = PartBasis(bp, part, def, pxPerCell, origin, out double effWm, out double effHm);
            Vector2 local = m.AffineInverse() * at;
            // Local units are metres about the part centre, so the hit test compares against half
            // the effective size.
            if (Math.Abs(local.X) > effWm * 0.5 || Math.Abs(local.Y) > effHm * 0.5) continue;
            if (PartRenderOrder.PicksLast(def, part)) { aerostat ??= part.InstanceId; continue; }   // yields to any part beneath it
            PartTapped?.Invoke(part.InstanceId); return;
        }
        // A pick-last part is reported only when no other part contains the tap.
        if (aerostat is null) return;
        PartTapped?.Invoke(aerostat);
    }

    bool TryLayout(GridBlueprint bp, out float pxPerCell, out Vector2 origin)
    {
        pxPerCell = 0f;
        origin = Vector2.Zero;
        if (!TryFit(bp, out float fit, out Vector2 mid, out Vector2 span)) return false;
        pxPerCell = fit * _zoom;
        Vector2 pan = ClampPan(_pan, span * pxPerCell);
        // Example: box (200, 100), mid (5, 2), pxPerCell 10, pan 0 gives origin (50, 70). The mid
        // cell then sits at the box centre (100, 50).
        origin = new Vector2(Size.X * 0.5f + pan.X - mid.X * pxPerCell, Size.Y * 0.5f + pan.Y + mid.Y * pxPerCell);
        return true;
    }

    // The fit basis in cell space: the pixels per cell that fit the padded bounds into the box,
    // the bounds' midpoint and the padded span.
    bool TryFit(GridBlueprint bp, out float fitPxPerCell, out Vector2 midCells, out Vector2 spanCells)
    {
        fitPxPerCell = 0f;
        midCells = Vector2.Zero;
        spanCells = Vector2.Zero;
        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        bool framed = bp.HasFrames;
        foreach (var placedPart in bp.Parts)
        {
            var partDef = PartCatalog.Resolve(placedPart);
            if (partDef is null) continue;
            var (x0, y0, x1, y1) = PartPlacement.CellSpan(partDef, placedPart);   // raw axis-aligned draw rect
            if (framed && placedPart.FrameId is not null)    // framed part: bound its four posed corners
            {
                FramePose pose = bp.PoseOf(placedPart).InCells();
                for (int corner = 0; corner < 4; corner++)
                {
                    // Bit 0 picks x0 or x1 and bit 1 picks y0 or y1, so the four values of corner
                    // cover every corner. A posed rect's bounds are its corners' bounds.
                    Vec2D p = pose.Apply(new Vec2D((corner & 1) == 0 ? x0 : x1, (corner & 2) == 0 ? y0 : y1));
                    minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                }
            }
            else
            {
                minX = Math.Min(minX, x0); maxX = Math.Max(maxX, x1);
                minY = Math.Min(minY, y0); maxY = Math.Max(maxY, y1);
            }
        }
        // Layout fails when no part resolves, when the box is under 8 px on either side, or below
        // when the fit collapses.
        if (minX == double.MaxValue || Size.X < 8f || Size.Y < 8f) return false;
        // Example: bounds of 10×4 cells get 3 cells of padding per side, giving a span of 16×10.
        // In a 200×100 box the fit is min(12.5, 10) = 10 px per cell.
        spanCells = new Vector2((float)(maxX - minX) + PaddingCells * 2f, (float)(maxY - minY) + PaddingCells * 2f);
        fitPxPerCell = Math.Min(Size.X / spanCells.X, Size.Y / spanCells.Y);
        if (fitPxPerCell <= 0.01f) return false;
        midCells = new Vector2((float)((minX + maxX) * 0.5), (float)((minY + maxY) * 0.5));
        return true;
    }

    static Rect2 CellRect(GridPart part, PartDef def, float pxPerCell, Vector2 origin)
    {
        if (part.Precise)                                         // precise parts carry a fractional cell rect
        {
            var (l, t, w, h) = PartPlacement.RectCells(def, part);
            // Same Y flip as the grid branch: the top edge sits (t + h) cells above the origin.
            return new Rect2(origin.X + (float)l * pxPerCell, origin.Y - (float)(t + h) * pxPerCell, (float)w * pxPerCell, (float)h * pxPerCell);
        }
        var (wCells, hCells) = PartOrientation.CellSize(part, def);
        float left = origin.X + part.GridX * pxPerCell;
        float top = origin.Y - (part.GridY + hCells) * pxPerCell;   // grid Y is bottom-left origin, up is +
        // Example: GridY 2, hCells 3, pxPerCell 10, origin.Y 70 put the rect's top at 20 and its
        // bottom at 50.
        return new Rect2(left, top, wCells * pxPerCell, hCells * pxPerCell);
    }

    // The part's basis in canvas pixels including its frame pose; local units are metres about the part's centre.
    static Transform2D PartBasis(GridBlueprint blueprint, GridPart part, PartDef def,
        float pxPerCell, Vector2 origin, out double wMetres, out double hMetres)
    {
        Transform2D authored = PartBasis(part, def, pxPerCell, origin, out wMetres, out hMetres);
        return FrameBasis(blueprint, part, pxPerCell, origin) * authored;
    }

    // The part's frame pose as a canvas transform: rotation about the cell-map origin plus offset;
    // identity when the pose is identity.
    static Transform2D FrameBasis(GridBlueprint blueprint, GridPart part, float pxPerCell, Vector2 origin)
    {
        FramePose pose = blueprint.PoseOf(part).InCells();
        if (pose.IsIdentity) return Transform2D.Identity;
        Transform2D rot = new((float)pose.AngleRad, Vector2.Zero);            // y-down screen axes: +angle reads clockwise
        Vector2 destination = origin + new Vector2((float)pose.OffsetX * pxPerCell, -(float)pose.OffsetY * pxPerCell);
        // This maps p to rot·(p − origin) + destination. The cell-map origin lands at origin plus
        // the offset; pose Y is negated for screen axes.
        return new Transform2D((float)pose.AngleRad, destination - rot * origin);   // rotate about the cell-map origin, then land
    }

    static Transform2D PartBasis(GridPart part, PartDef def, float pxPerCell, Vector2 origin,
        out double wMetres, out double hMetres)
    {
        (wMetres, hMetres) = PartOrientation.EffectiveMetres(def, part);
        Rect2 rect = CellRect(part, def, pxPerCell, origin);
        Vector2 centre = rect.GetCenter();
        float scale = pxPerCell / 0.2f;                                         // pixels per metre; a cell is 0.2 m
        float theta = (float)(part.Rotation * Math.PI / 2.0 + part.FreeAngleDeg * Math.PI / 180.0);  // turn tick + free angle, one basis
        float cos = Mathf.Cos(theta);
        float sin = Mathf.Sin(theta);
        // Mirroring flips the X axis.
        float sign = part.Mirrored ? -1f : 1f;
        // Example: pxPerCell 10 gives 50 px per metre. Rotation 1 with a free angle of 30° gives
        // 120°. Mirroring negates only the local X column, before rotation.
        return new Transform2D(new Vector2(cos * scale * sign, sin * scale * sign), new Vector2(-sin * scale, cos * scale), centre);
    }
}
