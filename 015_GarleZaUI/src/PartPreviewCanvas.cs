using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// Scaled preview of a part's artwork and its deployment cycle: play, pause or scrub it.
/// Optionally resizes the part and edits its deployable pieces.
/// </summary>
public partial class PartPreviewCanvas : Control
{
    private PartDef? _def;
    private readonly List<(Core.Maths.Vec2D p, Core.Maths.Vec2D dir)> _nozzles = new();
    private readonly PartRenderState _renderState = new();
    private double _deployT = 1d;
    private bool _deployPlaying = false;
    private double _playDir = 1d;
    public event Action<double>? DeployFractionChanged;
    public event Action<bool>? DeployPlayingChanged;
    /// <summary>Show drag-edge resize handles.</summary>
    public bool AllowResize { get; set; }
    /// <summary>Grid step in metres that resizes and piece edits snap to.</summary>
    public double SnapStepMetres { get; set; } = PartEditSnap.Cell;
    /// <summary>Raised with the proposed width and height and the offset the part moved by in this step.</summary>
    public event Action<double, double, Core.Maths.Vec2D>? SizeEdited;
    /// <summary>Raised when the pointer is let go after resizing.</summary>
    public event Action? ResizeEnded;

    /// <summary>Let the artist pick, move and resize an individual deployable piece.</summary>
    public bool AllowPieceEdit { get; set; }
    /// <summary>The piece's new rect (its bounds still to be folded around the part).</summary>
    public event Action<string, PartLocalRect>? PieceRectEdited;
    /// <summary>A piece was picked (or the selection cleared with <c>null</c>).</summary>
    public event Action<string?>? PieceSelected;

    private string? _selectedPiece;
    private PieceHandle _pieceDrag = PieceHandle.None;
    private PartLocalRect _piecePressRect;
    private Core.Maths.Vec2D _piecePressMetre;
    private ResizeHandle _resize;
    private double _pressW;
    private double _pressH;
    private bool _pressKeepCentredX;
    private Core.Maths.Vec2D _resizeShift;
    private Vector2 _handleGrabOffset;
    private enum PieceHandle { None, Body, Corner0, Corner1, Corner2, Corner3, EdgeL, EdgeR, EdgeT, EdgeB }
    private float HandleGrabPx => EditorHandleTargets.Radius(_activeTouch >= 0);

    // ---- Per-piece motion preview ----
    private PieceMotionRig? _motionRig;

    /// <summary>
    /// A deploy animation needs at least one piece and motion; the play clock in _Process runs only
    /// when this holds.
    /// </summary>
    public bool HasDeployAnimation => _def?.Deploy is { Pieces.Count: > 0, HasMotion: true };
    // Pieces with motion or loops are not edited by hand.
    private bool CanEditPieces => AllowPieceEdit && _def?.Deploy is { Pieces.Count: > 0, HasMotion: false, HasLoops: false };

    public double DeployFraction => _deployT;

    public bool DeployPlaying => _deployPlaying;

    public PartPreviewCanvas()
    {
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Stop;
        AddToGroup("drag_scroll_opt_out");
    }

    /// <summary>Show a part with its exit nozzles at local metres.</summary>
    public void ShowDef(
        PartDef? def,
        IReadOnlyList<(Core.Maths.Vec2D p, Core.Maths.Vec2D dir)>? nozzles
    )
    {
        // Both are read before _def is replaced, because HasDeployAnimation reads _def.
        bool hadAnimation = HasDeployAnimation;
        bool wasEmpty = _def is null;
        _def = def;
        _nozzles.Clear();
        if (nozzles != null)
            _nozzles.AddRange(nozzles);
        // The first part shown is always fitted. Later parts keep the artist's zoom and pan unless
        // NeedsRefit says the view is badly off.
        if (wasEmpty || (def is not null && NeedsRefit(def)))
            RequestRefit();
        SyncMotionRig();
        // Autoplay starts only when an animation newly appears, so swapping between animated parts
        // does not restart a paused preview.
        if (!hadAnimation && HasDeployAnimation && !_deployPlaying)
            SetDeployPlaying(true);
        QueueRedraw();
    }

    /// <summary>A new artwork needs a fit when it is tiny and fills little of the view, or when it
    /// overflows the view by far. Otherwise the artist's zoom and pan survive, so moving or
    /// resizing a piece does not pull the view back.</summary>
    private bool NeedsRefit(PartDef def)
    {
        // A refit mid-gesture would yank the part out from under the artist's press at once, and
        // there is nothing to refit against until the canvas has been laid out at all.
        if (_dragButton != MouseButton.None || _touches.Count > 0
            || _baseFit <= 0f || Size.X < 1f || Size.Y < 1f)
            return false;
        // The scale is the fit of the part shown before, so this measures the new part at the
        // current zoom. For example, at 100 px/m a 0.5 m square is 50 px. In a 400x300 view that
        // is under TinyPartPx and under 0.6 x 300 = 180, so it is refitted.
        float artPx = _baseFit * _userZoom;
        float width = (float)Math.Max(def.Width, 0.01) * artPx;
        float height = (float)Math.Max(def.Height, 0.01) * artPx;
        bool fits = Math.Max(width, height) <= Math.Min(Size.X, Size.Y);
        bool usesTheView = Math.Max(width, height) < Math.Min(Size.X, Size.Y) * 0.6f;
        // && binds tighter than ||: the part is either tiny and lost in the view, or it overflows
        // the longer side by more than 1.5 times.
        return Math.Min(width, height) < TinyPartPx && usesTheView
            || !fits && Math.Max(width, height) > Math.Max(Size.X, Size.Y) * 1.5f;
    }

    private void RequestRefit()
    {
        // A non-positive _baseFit makes PxPerMetre fit again on its next call.
        _baseFit = -1f;
        _userZoom = 1f;
        _viewPan = Vector2.Zero;
    }

    private void SyncMotionRig()
    {
        DeployableSpec? spec = _def?.Deploy;
        if (!PieceMotionRig.Needed(spec))
        {
            _motionRig = null;
            return;
        }
        // The rig is rebuilt only for a different spec instance. The same spec keeps its running
        // motion state across ShowDef calls.
        if (_motionRig is null || !ReferenceEquals(_motionRig.Spec, spec))
            _motionRig = new PieceMotionRig(spec!);
    }

    private void AdvanceMotionPreview(double delta)
    {
        if (_motionRig is null)
            return;
        // Parts without a deploy animation drive their piece motion as fully deployed.
        var inputs = PieceMotionInputs.AllActive with { DeployFraction = HasDeployAnimation ? _deployT : 1d };
        _motionRig.Advance(ref inputs, delta);
        // Redraw is requested only while the rig still moves, so an idle preview costs no frames.
        if (_motionRig.IsAnimating)
            QueueRedraw();
    }

    public void SetDeployPlaying(bool playing)
    {
        if (_deployPlaying == playing)
            return;
        _deployPlaying = playing;
        // Pressing the arrow when finished plays it again from the top.
        if (playing && _deployT >= 1d)
        {
            _deployT = 0d;
            _playDir = 1d;
        }
        DeployPlayingChanged?.Invoke(playing);
        QueueRedraw();
    }

    public void SetDeployFraction(double t)
    {
        // Scrubbing always pauses first. The pause leaves _deployT alone, and this call does not
        // raise DeployFractionChanged.
        SetDeployPlaying(false);
        _deployT = Math.Clamp(t, 0d, 1d);
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // A release this control never received gets handled here, so the part cannot keep
        // following the pointer once the button is actually up.
        if ((_panning || _resize != ResizeHandle.None || _pieceDrag != PieceHandle.None)
            && _dragButton != MouseButton.None)
        {
            // This polls the global button state. Touch presses never set _dragButton, so only
            // mouse gestures are recovered here.
            if (!Input.IsMouseButtonPressed(_dragButton))
                EndPress();
            else
            {
                Vector2 pos = GetLocalMousePosition();
                if (_pieceDrag != PieceHandle.None)
                    DragPiece(pos);
                else if (_resize != ResizeHandle.None)
                    DragResize(pos);
                else
                    DragPan(pos);
            }
        }
        AdvanceMotionPreview(delta);
        if (!_deployPlaying || !HasDeployAnimation)
            return;
        // The 0.1 s floor keeps a zero or tiny duration from dividing to infinity. With 2 s and a
        // 16 ms frame, t moves by 0.008.
        double seconds = Math.Max(0.1, _def!.Deploy!.DeploySeconds);
        _deployT += _playDir * delta / seconds;
        // Playback ping-pongs between fully deployed and stowed until paused. It is clamped at
        // each end before the direction flips.
        if (_deployT >= 1d) { _deployT = 1d; _playDir = -1d; }
        else if (_deployT <= 0d) { _deployT = 0d; _playDir = 1d; }
        DeployFractionChanged?.Invoke(_deployT);
        QueueRedraw();
    }

    /// <summary>
    /// A value of -1 means not fitted yet.
    /// </summary>
    private float _baseFit = -1f;
    private float _userZoom = 1f;
    private Vector2 _viewPan = Vector2.Zero;
    private Vector2 _fitSize;
    /// <summary>
    /// Zoom limits are relative to the base fit, not absolute pixels per metre.
    /// </summary>
    private const float MinZoom = 0.15f;
    private const float MaxZoom = 10f;

    // --------- multi-input state ---------
    private bool _panning;
    private Vector2 _panLast;
    private MouseButton _dragButton;
    private readonly Dictionary<int, Vector2> _touches = new();
    /// <summary>
    /// -1 means no finger owns the press.
    /// </summary>
    private int _activeTouch = -1;
    private bool _pinching;
    private float _pinchDistance;
    private Vector2 _pinchCentroid;
    // A part drawn smaller than TinyPartPx gets refitted; below EdgeHandleMinPx the edge handles are hidden.
    private const float TinyPartPx = 90f;
    private const float EdgeHandleMinPx = 56f;

    private float PxPerMetre()
    {
        // Fit around this part's framing box, read once per part size rather than per frame.
        if (_baseFit <= 0f || Size != _fitSize)
        {
            // With no part this frames a 1 m square. The 0.05 m floor keeps the fit finite for
            // degenerate sizes.
            double w = Math.Max(_def?.Width ?? 1.0, 0.05);
            double h = Math.Max(_def?.Height ?? 1.0, 0.05);
            var framing = DeployableFraming.Bounds(_def?.Deploy, w, h);
            const double FitMargin = 1.25;
            // The framing box can sit off the origin. The part is drawn centred on the origin, so
            // the larger side on each axis sets the half-extent. For example, min.X -0.5 and max.X
            // 1.5 give 1.5 x 1.25 = 1.875, a 3.75 m span; in 600 px that is 160 px/m.
            double halfWidth = Math.Max(Math.Abs(framing.Min.X), framing.Max.X) * FitMargin;
            double halfHeight = Math.Max(Math.Abs(framing.Min.Y), framing.Max.Y) * FitMargin;
            double fit = Math.Min(Size.X / (halfWidth * 2.0), Size.Y / (halfHeight * 2.0));
            _baseFit = (float)Math.Clamp(fit, 2.0, 3000.0);
            // The fit is redone only on a refit request or a canvas resize. Resizing the part
            // alone keeps the current scale.
            _fitSize = Size;
        }
        return _baseFit * _userZoom;
    }

    /// <summary>
    /// The part's local origin in canvas pixels.
    /// </summary>
    private Vector2 Centre => Size * 0.5f + _viewPan;

    private Rect2 PartRectPx()
    {
        float px = PxPerMetre();
        float w = (float)Math.Max(_def?.Width ?? 1, 0.05) * px;
        float h = (float)Math.Max(_def?.Height ?? 1, 0.05) * px;
        Vector2 c = Centre;
        return new Rect2(c.X - w * 0.5f, c.Y - h * 0.5f, w, h);
    }

    public override void _Draw()
    {
        Vector2 viewport = Size;
        if (_def is null || viewport.X < 8 || viewport.Y < 8)
            return;

        float px = PxPerMetre();
        Vector2 c = Centre;
        // The construction grid: the part sits on its cells, so size and placement line up.
        UiColor gridColour = AppTheme.WithA(AppTheme.TextPrimary, 0.07f);
        UiColor axisColour = AppTheme.WithA(AppTheme.TextPrimary, 0.16f);
        float gridLine = px * (float)PartEditSnap.LineSpacing(SnapStepMetres, px, 4.0);
        // Lines closer than 3 px are skipped. This also keeps the loops from never ending on a
        // zero step.
        if (gridLine >= 3f)
        {
            // Lines start at the part origin and run outwards both ways, so a grid line always
            // passes through it.
            for (float gx = c.X; gx < viewport.X; gx += gridLine)
                DrawLine(new Vector2(gx, 0), new Vector2(gx, viewport.Y), gridColour);
            for (float gx = c.X - gridLine; gx > 0f; gx -= gridLine)
                DrawLine(new Vector2(gx, 0), new Vector2(gx, viewport.Y), gridColour);
            for (float gy = c.Y; gy < viewport.Y; gy += gridLine)
                DrawLine(new Vector2(0, gy), new Vector2(viewport.X, gy), gridColour);
            for (float gy = c.Y - gridLine; gy > 0f; gy -= gridLine)
                DrawLine(new Vector2(0, gy), new Vector2(viewport.X, gy), gridColour);
        }
        if (c.X >= 0 && c.X <= viewport.X)
            DrawLine(new Vector2(c.X, 0), new Vector2(c.X, viewport.Y), axisColour);
        if (c.Y >= 0 && c.Y <= viewport.Y)
            DrawLine(new Vector2(0, c.Y), new Vector2(viewport.X, c.Y), axisColour);

        // Render Width x Height metres as a centred local rect, through a transform that scales
        // metres to pixels around the view centre.
        float w = (float)Math.Max(_def.Width, 0.05);
        float h = (float)Math.Max(_def.Height, 0.05);
        // This scales metres to pixels about the part origin, so the renderer works in part-local
        // metres.
        var previewTransform = new Transform2D(new Vector2(px, 0), new Vector2(0, px), c);
        DrawSetTransformMatrix(previewTransform);
        var rect = new Rect2(-w * 0.5f, -h * 0.5f, w, h);
        _renderState.Reset();
        _renderState.DeployableFraction = _deployT;
        _renderState.MotionRig = _motionRig;
        PartVisualRenderer.Draw(this, rect, _def, _renderState);
        // The overlays below are drawn in canvas pixels, so the transform must be reset first.
        DrawSetTransformMatrix(Transform2D.Identity);

        // Just a thin measurement line around the artwork.
        Rect2 pr = PartRectPx();
        DrawRect(pr, AppTheme.WithA(AppTheme.TextPrimary, 0.2f), false, 1f);
        if (AllowResize)
        {
            // On the measurement line: filled to read as part of it, outlined so the art under
            // them reads too.
            UiColor handleColour = _resize != ResizeHandle.None
                ? AppTheme.AccentBright
                : AppTheme.WithA(AppTheme.AccentBright, 0.75f);
            foreach (Vector2 corner in CornerPoints(pr))
            {
                DrawRect(new Rect2(corner.X - 4f, corner.Y - 4f, 8f, 8f), handleColour, true);
                DrawRect(new Rect2(corner.X - 4f, corner.Y - 4f, 8f, 8f), AppTheme.Canvas, false, 1f);
            }
            // Each edge node on its edge's midpoint, so a node reads with the edge it belongs to.
            if (Math.Min(pr.Size.X, pr.Size.Y) >= EdgeHandleMinPx)
                foreach (Vector2 edge in EdgePoints(pr))
                {
                    DrawCircle(edge, 4.5f, handleColour);
                    DrawCircle(edge, 2f, AppTheme.Canvas);
                }
        }
        if (CanEditPieces)
            DrawPieceOverlay();
        // Exit nozzles: a dot where the exhaust leaves the hull, an arrow along its direction and
        // a short warning line pointing back.
        foreach ((Core.Maths.Vec2D p, Core.Maths.Vec2D dir) in _nozzles)
        {
            // Nozzles are drawn in pixel space, so each local metre position is scaled by hand.
            var origin = c + new Vector2((float)p.X, (float)p.Y) * px;
            var thrust = new Vector2((float)dir.X, (float)dir.Y);
            // A zero direction has no arrow and cannot be normalised.
            if (thrust.LengthSquared() < 1e-6f)
                continue;
            thrust = thrust.Normalized();
            // The arm is half a metre, but never shorter than 14 px when zoomed out.
            float armPx = Math.Max(14f, px * 0.5f);
            var tip = origin + thrust * armPx;
            DrawCircle(origin, 3f, AppTheme.Success);
            DrawLine(origin, tip, AppTheme.Success, 2f);
            // The perpendicular to thrust gives the two barbs of the arrowhead.
            var head = new Vector2(-thrust.Y, thrust.X) * 4f;
            DrawLine(tip, tip - thrust * 6f + head, AppTheme.Success, 2f);
            DrawLine(tip, tip - thrust * 6f - head, AppTheme.Success, 2f);
            DrawLine(origin, origin - thrust * (armPx * 0.45f), AppTheme.WithA(AppTheme.Warning, 0.8f), 2f);
        }
    }

    private static Vector2[] CornerPoints(Rect2 r) => new Vector2[]
    {
        r.Position, r.Position + new Vector2(r.Size.X, 0),
        r.Position + r.Size, r.Position + new Vector2(0, r.Size.Y),
    };

    // Left, right, top, bottom - the handle enumerations follow this order.
    private static Vector2[] EdgePoints(Rect2 r) => new Vector2[]
    {
        r.Position + new Vector2(0f, r.Size.Y * 0.5f),
        r.Position + new Vector2(r.Size.X, r.Size.Y * 0.5f),
        r.Position + new Vector2(r.Size.X * 0.5f, 0f),
        r.Position + new Vector2(r.Size.X * 0.5f, r.Size.Y),
    };

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp }:
                ZoomBy(1.1f, ((InputEventMouse)@event).Position);
                AcceptEvent();
                break;
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelDown }:
                ZoomBy(1f / 1.1f, ((InputEventMouse)@event).Position);
                AcceptEvent();
                break;
            // Non-positive factors are ignored so zoom cannot collapse or flip.
            case InputEventMagnifyGesture mg when mg.Factor > 0:
                ZoomBy((float)mg.Factor, GetLocalMousePosition());
                AcceptEvent();
                break;
            case InputEventPanGesture pg:
                // Trackpad pans zoom by the sign of the vertical delta only, 5% per event,
                // whatever its size.
                ZoomBy(pg.Delta.Y < 0 ? 1.05f : 1f / 1.05f, GetLocalMousePosition());
                AcceptEvent();
                break;

            // This is set on release too; EndPress clears it again.
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } m1:
                _dragButton = MouseButton.Left;
                if (m1.Pressed)
                    BeginPress(m1.Position);
                else
                    EndPress();
                AcceptEvent();
                break;
            // Right and middle buttons only pan and never hit handles or pieces.
            case InputEventMouseButton { ButtonIndex: MouseButton.Right or MouseButton.Middle } m2:
                if (m2.Pressed)
                {
                    _dragButton = m2.ButtonIndex;
                    _panning = true;
                    _panLast = m2.Position;
                }
                else
                    EndPress();
                AcceptEvent();
                break;
            case InputEventMouseMotion mm:
                if (_pieceDrag != PieceHandle.None)
                    DragPiece(mm.Position);
                else if (_resize != ResizeHandle.None)
                    DragResize(mm.Position);
                else if (_panning)
                    DragPan(mm.Position);
                break;

            case InputEventScreenTouch st:
                HandleTouch(st);
                break;
            case InputEventScreenDrag sd:
                HandleTouchDrag(sd);
                break;
        }
    }

    private void BeginPress(Vector2 pos)
    {
        // The selected piece's handles are tried before the part's resize handles, which can sit
        // on top of them on a narrow part.
        if (CanEditPieces && BeginPiecePress(pos))
        {
            QueueRedraw();
            return;
        }
        // A press on a resize handle drags it; elsewhere, clicking a piece picks it up, and a press
        // on empty canvas drops the selection and pans.
        _resize = AllowResize ? HitResizeHandle(pos) : ResizeHandle.None;
        if (_resize != ResizeHandle.None)
        {
            Rect2 rect = PartRectPx();
            // This relies on the enum order. EdgeL..EdgeB index EdgePoints (left, right, top,
            // bottom), and Corner0..Corner3 index CornerPoints.
            Vector2 handle = _resize >= ResizeHandle.EdgeL
                ? EdgePoints(rect)[_resize - ResizeHandle.EdgeL]
                : CornerPoints(rect)[_resize - ResizeHandle.Corner0];
            // The offset from pointer to handle centre is kept, so the handle does not jump to the
            // pointer.
            _handleGrabOffset = handle - pos;
            // The resize is computed from the size at press, not accumulated per event.
            _pressW = Math.Max(_def?.Width ?? 1.0, 0.05);
            _pressH = Math.Max(_def?.Height ?? 1.0, 0.05);
            // Mirrored pieces make the resize keep the part centred on X.
            _pressKeepCentredX = HasMirroredPieces();
            _resizeShift = Core.Maths.Vec2D.Zero;
        }
        else
        {
            if (CanEditPieces)
            {
                string? hit = HitPieceId(pos);
                if (hit != null)
                {
                    SelectPiece(hit);
                    StartPieceDrag(hit, PieceHandle.Body, pos);
                }
                else
                {
                    // An empty press deselects: pieces are manipulated only after an explicit click.
                    if (_selectedPiece != null)
                        SelectPiece(null);
                    _panning = true;
                    _panLast = pos;
                }
            }
            else
            {
                if (_selectedPiece != null)
                    SelectPiece(null);
                _panning = true;
                _panLast = pos;
            }
        }
        QueueRedraw();
    }

    private void EndPress()
    {
        // ResizeEnded is raised only if a resize was actually running.
        EndResize();
        _pieceDrag = PieceHandle.None;
        _panning = false;
        _dragButton = MouseButton.None;
        // Once the gesture is over, refit if the part has ended up far too small or far too
        // large for the view.
        if (_def is not null && _touches.Count == 0 && NeedsRefit(_def))
            RequestRefit();
        QueueRedraw();
    }

    private void DragPan(Vector2 pos)
    {
        _viewPan += pos - _panLast;
        _panLast = pos;
        QueueRedraw();
    }

    private void ZoomBy(float factor, Vector2 anchor)
    {
        float oldPx = PxPerMetre();
        _userZoom = Mathf.Clamp(_userZoom * factor, MinZoom, MaxZoom);
        // PxPerMetre has just refreshed _baseFit, so the new scale is the fit times the new zoom.
        float newPx = _baseFit * _userZoom;
        // keep the world point under the cursor fixed while zooming
        Vector2 fromCentre = anchor - Centre;
        // This keeps the point under the anchor fixed. An anchor 100 px right of centre, zoomed by
        // 1.1, pans by 100 - 110 = -10 px.
        _viewPan += fromCentre - fromCentre * (newPx / oldPx);
        QueueRedraw();
    }

    // --------- touch ---------

    private void HandleTouch(InputEventScreenTouch touch)
    {
        if (touch.Pressed)
        {
            _touches[touch.Index] = touch.Position;
            // A second finger cancels any resize, piece drag or pan before the pinch begins.
            if (_touches.Count >= 2)
            {
                // A second finger turns whatever the first one had begun into a pinch.
                EndResize();
                _pieceDrag = PieceHandle.None;
                _panning = false;
                BeginPinch();
                AcceptEvent();
                return;
            }
            _activeTouch = touch.Index;
            BeginPress(touch.Position);
        }
        else
        {
            _touches.Remove(touch.Index);
            if (_pinching)
            {
                // Lifting one of three fingers re-bases the pinch on the remaining pair, so the
                // view does not jump.
                if (_touches.Count >= 2)
                    BeginPinch();
                else
                    _pinching = false;
            }
            // The active finger may lift during a pinch; the press still ends, and EndPress skips
            // the refit while fingers remain.
            if (touch.Index == _activeTouch)
            {
                EndPress();
                _activeTouch = -1;
            }
        }
        AcceptEvent();
    }

    private void HandleTouchDrag(InputEventScreenDrag drag)
    {
        // Drags from fingers whose press this control never saw are ignored.
        if (!_touches.ContainsKey(drag.Index))
            return;
        _touches[drag.Index] = drag.Position;
        if (_touches.Count >= 2)
        {
            UpdatePinch();
            AcceptEvent();
            return;
        }
        if (drag.Index != _activeTouch)
            return;
        if (_pieceDrag != PieceHandle.None)
            DragPiece(drag.Position);
        else if (_resize != ResizeHandle.None)
            DragResize(drag.Position);
        else if (_panning)
            DragPan(drag.Position);
        AcceptEvent();
    }

    private void BeginPinch()
    {
        if (_touches.Count < 2)
            return;
        var (p1, p2) = FirstTwoTouches();
        _pinching = true;
        // The 1 px floor keeps the later distance ratio finite when the fingers coincide.
        _pinchDistance = Mathf.Max(1f, p1.DistanceTo(p2));
        _pinchCentroid = (p1 + p2) * 0.5f;
    }

    private void UpdatePinch()
    {
        if (_touches.Count < 2)
            return;
        var (p1, p2) = FirstTwoTouches();
        float dist = Mathf.Max(1f, p1.DistanceTo(p2));
        Vector2 centroid = (p1 + p2) * 0.5f;
        if (_pinching)
        {
            // pan with the move, then zoom about the new centroid by the distance ratio
            _viewPan += centroid - _pinchCentroid;
            ZoomBy(dist / _pinchDistance, centroid);
        }
        _pinchDistance = dist;
        _pinchCentroid = centroid;
        _pinching = true;
        QueueRedraw();
    }

    private (Vector2 a, Vector2 b) FirstTwoTouches()
    {
        // The first two touches the dictionary yields; good enough for a two-finger gesture.
        using var e = _touches.Values.GetEnumerator();
        // Callers check there are at least two touches first.
        e.MoveNext();
        Vector2 a = e.Current;
        e.MoveNext();
        return (a, e.Current);
    }

    // --------- per-piece picking and editing ---------

    // Part-local metres to canvas pixels, through the same scale and centre the drawing uses.
    private Vector2 MetreToPx(double x, double y)
    {
        float px = PxPerMetre();
        Vector2 c = Centre;
        return new Vector2(c.X + (float)x * px, c.Y + (float)y * px);
    }

    private Core.Maths.Vec2D PxToMetre(Vector2 px)
    {
        float ppm = PxPerMetre();
        Vector2 c = Centre;
        return new Core.Maths.Vec2D((px.X - c.X) / ppm, (px.Y - c.Y) / ppm);
    }

    private Rect2 PieceRectPx(PartLocalRect r)
    {
        Vector2 a = MetreToPx(r.X, r.Y);
        Vector2 b = MetreToPx(r.X + r.W, r.Y + r.H);
        return new Rect2(a, b - a);
    }

    private DeployablePieceSpec? FindPiece(string id)
    {
        DeployableSpec? spec = _def?.Deploy;
        if (spec is null)
            return null;
        foreach (DeployablePieceSpec piece in spec.Pieces)
        {
            if (piece.Id == id)
                return piece;
        }
        return null;
    }

    /// <summary>Highlight a piece, and report it so the side panel can show which one.</summary>
    public void SelectPiece(string? id)
    {
        if (_selectedPiece == id)
            return;
        _selectedPiece = id;
        PieceSelected?.Invoke(id);
        QueueRedraw();
    }

    private string? HitPieceId(Vector2 pos)
    {
        DeployableSpec? spec = _def?.Deploy;
        if (spec is null)
            return null;
        // Last piece is drawn on top, so it wins the click.
        for (int i = spec.Pieces.Count - 1; i >= 0; i--)
        {
            if (PieceRectPx(spec.Pieces[i].Rect).HasPoint(pos))
                return spec.Pieces[i].Id;
        }
        return null;
    }

    // A press near one of the selected piece's handles starts resizing that piece.
    private bool BeginPiecePress(Vector2 pos)
    {
        if (_selectedPiece is null)
            return false;
        DeployablePieceSpec? piece = FindPiece(_selectedPiece);
        if (piece is null)
            return false;
        Rect2 rect = PieceRectPx(piece.Rect);
        // All eight handles: a press near the line still reaches the corner or edge it belongs to,
        // rather than every edge press meaning a move.
        ResizeHandle handle = NearestRectHandle(pos, rect, true);
        if (handle == ResizeHandle.None)
            return false;
        StartPieceDrag(_selectedPiece, PieceHandleFor(handle), pos);
        return true;
    }

    /// <summary>
    /// Both enums list Corner0..EdgeB in the same order. Only their start differs (PieceHandle has
    /// Body), so an offset maps one onto the other.
    /// </summary>
    private static PieceHandle PieceHandleFor(ResizeHandle handle) => handle == ResizeHandle.None
        ? PieceHandle.None
        : PieceHandle.Corner0 + (int)(handle - ResizeHandle.Corner0);

    private void StartPieceDrag(string id, PieceHandle handle, Vector2 pos)
    {
        DeployablePieceSpec? piece = FindPiece(id);
        if (piece is null)
            return;
        // No PieceSelected is raised here: a body drag follows SelectPiece, and a handle drag
        // belongs to the piece already selected.
        _selectedPiece = id;
        _pieceDrag = handle;
        _piecePressRect = piece.Rect;
        Rect2 rect = PieceRectPx(piece.Rect);
        // A body drag needs no offset, because it moves by delta from the press point.
        _handleGrabOffset = handle == PieceHandle.Body
            ? Vector2.Zero
            : (handle >= PieceHandle.EdgeL
                ? EdgePoints(rect)[handle - PieceHandle.EdgeL]
                : CornerPoints(rect)[handle - PieceHandle.Corner0]) - pos;
        // The handle's position in metres at press is the baseline for later moves.
        _piecePressMetre = PxToMetre(pos + _handleGrabOffset);
    }

    private double SnapMetres(double v) => PartEditorGridSnap.Coordinate(v, SnapStepMetres);

    private void DragPiece(Vector2 pos)
    {
        if (_selectedPiece is null || _pieceDrag == PieceHandle.None)
            return;
        Core.Maths.Vec2D m = PxToMetre(pos + _handleGrabOffset);
        PartLocalRect start = _piecePressRect;
        PartLocalRect result;
        if (_pieceDrag == PieceHandle.Body)
        {
            // Moves are measured from the rect at press, so snapping never compounds over many
            // events.
            result = PartEditorGridSnap.MoveRectByCentre(start, m.X - _piecePressMetre.X, m.Y - _piecePressMetre.Y, SnapStepMetres);
        }
        else if (_pieceDrag is PieceHandle.EdgeL or PieceHandle.EdgeR or PieceHandle.EdgeT or PieceHandle.EdgeB)
        {
            // Only the dragged edge moves, snapped to the grid. Crossing the opposite edge flips
            // the rect instead of inverting it, and each side stays at least 0.01 m.
            double left = start.X, top = start.Y, right = start.X + start.W, bottom = start.Y + start.H;
            switch (_pieceDrag)
            {
                case PieceHandle.EdgeL: left = SnapMetres(m.X); break;
                case PieceHandle.EdgeR: right = SnapMetres(m.X); break;
                case PieceHandle.EdgeT: top = SnapMetres(m.Y); break;
                default: bottom = SnapMetres(m.Y); break;
            }
            result = new PartLocalRect(
                Math.Min(left, right), Math.Min(top, bottom),
                Math.Max(0.01, Math.Abs(right - left)), Math.Max(0.01, Math.Abs(bottom - top)));
        }
        else
        {
            // Corner order matches CornerPoints: 0 top-left ... 3 bottom-left; opposite corner is fixed.
            Core.Maths.Vec2D opposite = (_pieceDrag - PieceHandle.Corner0) switch
            {
                0 => new Core.Maths.Vec2D(start.X + start.W, start.Y + start.H),
                1 => new Core.Maths.Vec2D(start.X, start.Y + start.H),
                2 => new Core.Maths.Vec2D(start.X, start.Y),
                _ => new Core.Maths.Vec2D(start.X + start.W, start.Y),
            };
            // A corner scales uniformly about the opposite corner by the larger axis ratio. For
            // example, 1 x 0.5 with the pointer 1.5 m and 0.5 m away gives ratios 1.5 and 1.0, so
            // 1.5 x 0.75 before snapping. Snapping each side alone can shift the aspect.
            double w0 = Math.Max(start.W, 1e-6), h0 = Math.Max(start.H, 1e-6);
            double ratio = Math.Max(Math.Abs(m.X - opposite.X) / w0, Math.Abs(m.Y - opposite.Y) / h0);
            double w = Math.Max(0.01, SnapMetres(w0 * ratio));
            double h = Math.Max(0.01, SnapMetres(h0 * ratio));
            // For corners 1 and 2 the fixed corner is on the left, so the rect grows right. For 2
            // and 3 it is on top, so it grows down.
            double x = _pieceDrag - PieceHandle.Corner0 is 1 or 2 ? opposite.X : opposite.X - w;
            double y = _pieceDrag - PieceHandle.Corner0 is 2 or 3 ? opposite.Y : opposite.Y - h;
            result = new PartLocalRect(x, y, w, h);
        }
        // The piece is not changed here; only the proposed rect is reported.
        PieceRectEdited?.Invoke(_selectedPiece, result);
        QueueRedraw();
    }

    private void DrawPieceOverlay()
    {
        if (_selectedPiece is null)
            return;
        DeployablePieceSpec? piece = FindPiece(_selectedPiece);
        if (piece is null)
            return;
        Rect2 rect = PieceRectPx(piece.Rect);
        UiColor highlight = AppTheme.WarningBright;
        DrawRect(rect, highlight, false, 1.5f);
        foreach (Vector2 corner in CornerPoints(rect))
        {
            DrawRect(new Rect2(corner.X - 4f, corner.Y - 4f, 8f, 8f), highlight, true);
            DrawRect(new Rect2(corner.X - 4f, corner.Y - 4f, 8f, 8f), AppTheme.Canvas, false, 1f);
        }
        foreach (Vector2 edge in EdgePoints(rect))
        {
            DrawCircle(edge, 4.5f, highlight);
            DrawCircle(edge, 2f, AppTheme.Canvas);
        }
    }

    private ResizeHandle HitResizeHandle(Vector2 pos)
    {
        Rect2 rect = PartRectPx();
        // Edge handles are hit-tested only when they are drawn.
        return NearestRectHandle(pos, rect, Math.Min(rect.Size.X, rect.Size.Y) >= EdgeHandleMinPx);
    }

    private ResizeHandle NearestRectHandle(Vector2 pos, Rect2 rect, bool edges)
    {
        var nearest = ResizeHandle.None;
        // Only handles within the grab radius count. An equal distance replaces the earlier one,
        // so edges win ties with corners.
        float distance = HandleGrabPx;
        void Consider(Vector2 point, ResizeHandle handle)
        {
            float d = point.DistanceTo(pos);
            if (d > distance)
                return;
            distance = d;
            nearest = handle;
        }
        Vector2[] corners = CornerPoints(rect);
        for (int i = 0; i < corners.Length; i++)
            Consider(corners[i], ResizeHandle.Corner0 + i);
        if (edges)
        {
            Vector2[] e = EdgePoints(rect);
            for (int i = 0; i < e.Length; i++)
                Consider(e[i], ResizeHandle.EdgeL + i);
        }
        return nearest;
    }

    /// <summary>
    /// Resizes the part from the grabbed handle. The shift the resize causes is panned out of the
    /// view and reported, so the dragged handle stays under the pointer.
    /// </summary>
    private void DragResize(Vector2 mousePos)
    {
        if (_def is null)
            return;
        // The pointer is turned into the handle's own position.
        mousePos += _handleGrabOffset;
        float px = PxPerMetre();
        Vector2 centre = Centre;
        // Adding the shift panned so far undoes the view pan made during this drag, giving
        // coordinates in the frame at press.
        double metreX = (mousePos.X - centre.X) / px + _resizeShift.X;
        double metreY = (mousePos.Y - centre.Y) / px + _resizeShift.Y;
        var (newWidth, newHeight, shift) = PartRectDragResize.Apply(
            _pressW, _pressH, RectHandle(_resize), metreX, metreY,
            SnapStepMetres, _pressKeepCentredX);
        // Only the change since the last report passes through; the drag keeps its own total,
        // so the whole resize stays lossless however many events it spans.
        double deltaX = shift.X - _resizeShift.X;
        double deltaY = shift.Y - _resizeShift.Y;
        _resizeShift = shift;
        // The view pans by the new shift so the part, and the dragged handle, stay under the
        // pointer.
        if (deltaX != 0.0 || deltaY != 0.0)
        {
            _viewPan += new Vector2((float)deltaX, (float)deltaY) * px;
            QueueRedraw();
        }
        // The reported offset is this step's shift negated, opposite to the view pan.
        SizeEdited?.Invoke(newWidth, newHeight, new Core.Maths.Vec2D(-deltaX, -deltaY));
    }

    private void EndResize()
    {
        if (_resize == ResizeHandle.None)
            return;
        _resize = ResizeHandle.None;
        ResizeEnded?.Invoke();
    }

    /// <summary>Maps a canvas handle onto the drag core's handle.</summary>
    private static GridRectHandle RectHandle(ResizeHandle handle) => handle switch
    {
        ResizeHandle.Corner0 => GridRectHandle.CornerMinXMinY,
        ResizeHandle.Corner1 => GridRectHandle.CornerMaxXMinY,
        ResizeHandle.Corner2 => GridRectHandle.CornerMaxXMaxY,
        ResizeHandle.Corner3 => GridRectHandle.CornerMinXMaxY,
        ResizeHandle.EdgeL => GridRectHandle.EdgeMinX,
        ResizeHandle.EdgeR => GridRectHandle.EdgeMaxX,
        ResizeHandle.EdgeT => GridRectHandle.EdgeMinY,
        ResizeHandle.EdgeB => GridRectHandle.EdgeMaxY,
        _ => GridRectHandle.None,
    };

    private bool HasMirroredPieces()
    {
        DeployableSpec? spec = _def?.Deploy;
        if (spec is null)
            return false;
        for (int i = 0; i < spec.Pieces.Count; i++)
        {
            if (spec.Pieces[i].MirrorX)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The order is relied on: corners index CornerPoints and edges index EdgePoints by
    /// subtraction, and handles map onto PieceHandle by offset.
    /// </summary>
    private enum ResizeHandle
    {
        None,
        Corner0, Corner1, Corner2, Corner3,
        EdgeL, EdgeR, EdgeT, EdgeB,
    }
}
