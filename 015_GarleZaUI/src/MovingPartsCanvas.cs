using Godot;
using System;
using System.Linq;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// The moving-parts editor's 2-D workspace: the part sketched large with its rest balance
/// point, each editable piece drawn as a quad in its art and authored at one keyframe, with a
/// pivot, a rotation handle and corner/edge handles. Matches the part workspace's conventions:
/// touch fingers drive the same handles as the mouse and two fingers pinch-zoom on the cursor;
/// the deploy preview scrubs the whole assembly across the keyframe window. Deploy UI can be hidden
/// for authoring a part without a deployment clock; drawn Com still shows stowed balance.
/// Authoring state lives on <see cref="MovingPartsEditor"/>.
/// </summary>
public partial class MovingPartsCanvas : Control
{
    enum Handle
    {
        None, Body,
        /// <summary>Authored pivot / rotation centre — stowed keyframe only.</summary>
        Pivot,
        /// <summary>Animated rotation.</summary>
        Rotation,
        /// <summary>Spacecraft balance (Com travel at this keyframe).</summary>
        Com,
        /// <summary>
        /// The arithmetic in HitHandle and HandleMotion (Corner0 + i, _drag − EdgeL) depends on
        /// this order. Corners run TL, TR, BR, BL; edges run L, R, T, B, the order EdgeMidpoints
        /// returns.
        /// </summary>
        Corner0, Corner1, Corner2, Corner3,
        EdgeL, EdgeR, EdgeT, EdgeB
    }

    /// <summary>One finger or the mouse position drives a handle pick; touch gets a larger target.</summary>
    private float HandleGrabPx => EditorHandleTargets.Radius(_activeTouch >= 0);

    private MovingPartsEditor _editor;
    private Handle _drag = Handle.None;
    private bool _pushedUndo;

    /// <summary>Cursor-to-handle offset captured on press, in drag space.</summary>
    private Vector2 _handleGrabOffset;
    /// <summary>World position of the chosen handle's anchor, set while picking.</summary>
    private Vector2 _hitHandlePosition;
    private float _hitHandleDistance;

    /// <summary>Smallest viewport side, in pixels, worth framing.</summary>
    private const float MinPxPerMetre = 8f;
    /// <summary>
    /// Zoom is relative to the fitted scale, so the view ranges from 0.2 to 12 times the fit.
    /// </summary>
    private const float MinZoom = 0.2f;
    private const float MaxZoom = 12f;
    /// <summary>Fit slack: the framed bounds are grown by this factor.</summary>
    private const float FitMargin = 1.2f;

    private float _zoom = 1f;
    private Vector2 _pan = Vector2.Zero;
    private bool _userFramed;

    private bool _panning;
    private Vector2 _panLastScreen;
    private MouseButton _dragButton;
    /// <summary>Pointer position last fed to a mouse drag, so a still pointer feeds nothing.</summary>
    private Vector2 _lastMotionScreen;

    /// <summary>Live fingers keyed by touch index (from InputEventScreenTouch).</summary>
    private readonly System.Collections.Generic.Dictionary<int, Vector2> _touches = new();
    private int _activeTouch = -1;
    private bool _pinching;
    private float _pinchDistance;
    private Vector2 _pinchCentroid;

    /// <summary>Pixels per metre at zoom 1 — sized by <see cref="FitView"/> so every part starts framed.</summary>
    private float _baseFit = 40f;

    #region Grab on press, snapshot, undo per gesture
    //
    // We grab on press (not waiting for motion past a threshold) so the first motion
    // event of the gesture already sees the handle locked on, and SnapshotPress captures
    // the grab point as the delta baseline so the piece never jumps when the user moves
    // off the press position.

    private GarleZa.Core.Maths.Vec2D _pressLocal;
    private GarleZa.Core.Maths.Vec2D _pressAuthored;
    private PartLocalRect _pressRect;
    private GarleZa.Core.Maths.Vec2D? _pressPivot;
    private GarleZa.Core.Maths.Vec2D _pressTranslate;
    private GarleZa.Core.Maths.Vec2D _pressScale;
    private (GarleZa.Core.Maths.Vec2D offset, double rotation, GarleZa.Core.Maths.Vec2D rotationPoint) _pressFrame;

    #endregion

    #region Lifecycle

    public void Bind(MovingPartsEditor editor)
    {
        _editor = editor;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        // Accept the press so we still get the matching release.
        MouseFilter = MouseFilterEnum.Stop;
        // Clip the part (sketch and stowed art) to the viewport while the view pans and
        // zooms — otherwise it spills across the inspector and off the editor area.
        ClipContents = true;
        // Resizing refits only until the user has panned or zoomed.
        Resized += () => { if (!_userFramed) FitView(); };
    }

    /// <summary>Pixels per metre at the current zoom.</summary>
    private float PxPerMetre() => _baseFit * _zoom;

    /// <summary>
    /// Sets the default framing so the part and its largest deployment move fit the viz area:
    /// fits the part's deploy-sweep bounds with a margin, centres it, and forgets any earlier
    /// pan/pinch.
    /// </summary>
    public void FitView()
    {
        // Below 8 px on a side the fit would be meaningless, so the previous framing is kept.
        if (_editor == null || Size.X < MinPxPerMetre || Size.Y < MinPxPerMetre)
        {
            return;
        }
        // Width and height are floored at 0.01 m so a zero-size part still yields finite framing
        // bounds.
        var (b0, b1) = DeployableFraming.Bounds(_editor.CurrentSpec(), Math.Max(_editor.Def.Width, 0.01), Math.Max(_editor.Def.Height, 0.01));
        var width = Math.Max(b1.X - b0.X, 0.01) * FitMargin;
        var height = Math.Max(b1.Y - b0.Y, 0.01) * FitMargin;
        // For example, bounds of 2 × 1 m grow to 2.4 × 1.2 with the margin. In an 800 × 600 view
        // that gives min(333, 500) ≈ 333 px/m, clamped to 2–20000.
        _baseFit = (float)Math.Clamp(Math.Min(Size.X / width, Size.Y / height), 2.0, 20000.0);
        _zoom = 1f;
        var centre = new Vector2((float)((b0.X + b1.X) * 0.5), (float)((b0.Y + b1.Y) * 0.5));
        // At zoom 1 this puts the bounds' centre at the viewport centre.
        _pan = -centre * _baseFit;
        _userFramed = false;
        QueueRedraw();
    }

    /// <summary>The viz area's centre plus the pan offset — the part-local origin on screen.</summary>
    private Vector2 Centre => Size * 0.5f + _pan;

    private Vector2 ToScreen(GarleZa.Core.Maths.Vec2D local)
    {
        var s = PxPerMetre();
        return Centre + new Vector2((float)local.X * s, (float)local.Y * s);
    }

    private GarleZa.Core.Maths.Vec2D ToLocal(Vector2 screen)
    {
        var s = PxPerMetre();
        var d = screen - Centre;
        return new GarleZa.Core.Maths.Vec2D(d.X / s, d.Y / s);
    }

    /// <summary>Forgets pan and zoom and fits the whole view area again.</summary>
    public void ResetView() => FitView();

    /// <summary>Resolved poses at a fraction; empty when there is no spec yet.</summary>
    private System.Collections.Generic.IReadOnlyList<DeployableGeometry.ResolvedPiece> ResolveAt(double t)
    {
        var spec = _editor.CurrentSpec();
        return spec is null ? Array.Empty<DeployableGeometry.ResolvedPiece>() : DeployableGeometry.Resolve(spec, t);
    }

    private static DeployableGeometry.ResolvedPiece? FindResolved(System.Collections.Generic.IReadOnlyList<DeployableGeometry.ResolvedPiece> resolved, string id)
    {
        for (var i = 0; i < resolved.Count; i++)
        {
            if (resolved[i].Id == id)
            {
                return resolved[i];
            }
        }
        return null;
    }

    /// <summary>Model fraction of the focused keyframe (0 stowed … 1 deployed).</summary>
    private double KeyframeT => _editor.KeyTimes[_editor.ActiveKey];

    private bool EditingStowed => _editor.ActiveKey == 0;

    #endregion

    public override void _Draw()
    {
        if (_editor == null)
        {
            return;
        }
        var pxPerMetre = PxPerMetre();
        DrawGrid(pxPerMetre);
        DrawGhostAtPreview();
        DrawPartRect(pxPerMetre);
        if (!_editor.Playing)
        {
            // The selected piece's handles are hidden while playing; ghosts still show the preview
            // fraction.
            DrawEditablePiece();
        }
        DrawBalancePoint();
        DrawPoseLabel();
        if (_editor.Pieces.Count == 0)
        {
            DrawEmptyHint();
        }
    }

    private static Font UiFont => AppTheme.MonoFont;

    /// <summary>
    /// What the geometry on screen depicts while a deploy track is enabled: the keyframe
    /// open for editing during a still, "Playing" plus the preview fraction during
    /// the move preview. Not part of the art, so the overlay can never mark the PNG.
    /// </summary>
    private void DrawPoseLabel()
    {
        if (!_editor.DeployEnabled)
        {
            return;
        }
        var text = _editor.Playing
            ? Loc.F("PLAYING  {0:0}%", _editor.PreviewT * 100.0)
            : Loc.F("POSING  {0}", _editor.ActiveKeyLabel());
        var fontSize = AppTheme.FontSize(11);
        var pad = AppTheme.S(8f);
        var width = UiFont.GetStringSize(text, HorizontalAlignment.Left, -1, fontSize).X;
        var height = fontSize + pad * 1.4f;
        var originY = Size.Y - pad - height;
        var rect = new Rect2(pad, originY, width + pad * 2, height);
        DrawRect(rect, AppTheme.WithA(AppTheme.Surface, 0.85f));
        DrawString(UiFont, new Vector2(pad * 2, originY + fontSize + pad * 0.3f), text,
            HorizontalAlignment.Left, -1, fontSize,
            _editor.ActiveKey == 0 ? AppTheme.WarningBright : AppTheme.AccentBright);
    }

    private void DrawEmptyHint()
    {
        var text = Loc.T("Add a picture to start");
        var fontSize = AppTheme.FontSize(13);
        var width = AppTheme.SansFont.GetStringSize(text, HorizontalAlignment.Left, -1, fontSize).X;
        DrawString(AppTheme.SansFont,
            new Vector2((Size.X - width) * 0.5f, Size.Y * 0.5f + fontSize * 2.5f), text,
            HorizontalAlignment.Left, -1, fontSize, AppTheme.TextSecondary);
    }

    /// <summary>
    /// The spacecraft rest balance point in viewport (y-down) coordinates: the part's
    /// own centre (<c>CentreOfMassOffset</c>) with its Y flipped.
    /// </summary>
    private GarleZa.Core.Maths.Vec2D RestCom()
    {
        var com = _editor.Def.CentreOfMassOffset ?? GarleZa.Core.Maths.Vec2D.Zero;
        // The part definition is y-up while the canvas is y-down, so Y is negated.
        return new GarleZa.Core.Maths.Vec2D(com.X, -com.Y);
    }

    // The balance point's travel frac tracks whatever the canvas is showing: the focused keyframe
    // while posing a still, the preview fraction during the move preview.
    private double ComFraction => _editor.Playing ? _editor.PreviewT : _editor.KeyTimes[_editor.ActiveKey];

    private Vector2 ComScreen()
    {
        var stowed = RestCom();
        // With no deploy track, travel is zero and the marker shows the stowed balance.
        var travel = _editor.DeployEnabled ? _editor.ComTravelAt(ComFraction) : GarleZa.Core.Maths.Vec2D.Zero;
        return ToScreen(new GarleZa.Core.Maths.Vec2D(stowed.X + travel.X, stowed.Y + travel.Y));
    }

    /// <summary>Spacecraft balance is authored only at deployed keyframes (x1–x9).</summary>
    private bool ComEditable => _editor.DeployEnabled && !_editor.Playing && _editor.ActiveKey > 0;

    /// <summary>
    /// The spacecraft balance point (Com), drawn at the shown fraction: a ring with two
    /// opposite quarters filled, labelled while it is dragged or can be dragged. Dragging it
    /// at a deployed keyframe moves that keyframe's Com travel.
    /// </summary>
    private void DrawBalancePoint()
    {
        var p = ComScreen();
        var r = AppTheme.S(8f);
        var colour = ComEditable ? AppTheme.Warning : AppTheme.WithA(AppTheme.Warning, 0.7f);
        DrawCircle(p, r, AppTheme.WithA(AppTheme.Canvas, 0.8f));
        DrawArc(p, r, 0, Mathf.Tau, 28, colour, 2.0f, true);
        // Two opposite quarter fills.
        DrawColoredPolygon(QuarterDisc(p, r, 0.0f), colour);
        DrawColoredPolygon(QuarterDisc(p, r, Mathf.Pi), colour);
        if (_drag == Handle.Com || ComEditable)
        {
            var fontSize = AppTheme.FontSize(11);
            DrawString(UiFont, p + new Vector2(r + 4, -r), Loc.T("BALANCE"), HorizontalAlignment.Left, -1, fontSize, colour);
        }
    }

    /// <summary>A wedge of the disc of radius <paramref name="r"/> from angle <paramref name="start"/> for a quarter turn.</summary>
    private static Vector2[] QuarterDisc(Vector2 c, float r, float start)
    {
        // There is the centre plus nine arc points over a quarter turn in eight steps.
        var pts = new Vector2[10];
        pts[0] = c;
        for (var i = 0; i < 9; i++)
        {
            var th = start + (Mathf.Pi / 2) * i / 8;
            pts[i + 1] = c + new Vector2(Mathf.Cos(th), Mathf.Sin(th)) * r;
        }
        return pts;
    }

    /// <summary>Grid aligned to the snap step so drags visibly land on grid lines.</summary>
    private void DrawGrid(float pxPerMetre)
    {
        var minor = AppTheme.WithA(AppTheme.TextPrimary, 0.06f);
        var major = AppTheme.WithA(AppTheme.Accent, 0.25f);
        var bounds = Size;
        var step = pxPerMetre * (float)PartEditSnap.LineSpacing(_editor.SnapStepMetres, pxPerMetre, 4.0);
        var centre = Centre;
        // Lines walk outward from the origin in both directions, so one line always passes through
        // the part-local origin.
        for (var x = centre.X; x < bounds.X; x += step)
        {
            DrawLine(new Vector2(x, 0), new Vector2(x, bounds.Y), minor);
        }
        for (var x = centre.X; x > 0; x -= step)
        {
            DrawLine(new Vector2(x, 0), new Vector2(x, bounds.Y), minor);
        }
        for (var y = centre.Y; y < bounds.Y; y += step)
        {
            DrawLine(new Vector2(0, y), new Vector2(bounds.X, y), minor);
        }
        for (var y = centre.Y; y > 0; y -= step)
        {
            DrawLine(new Vector2(0, y), new Vector2(bounds.X, y), minor);
        }
        DrawLine(new Vector2(centre.X, 0), new Vector2(centre.X, bounds.Y), major, 1.5f);
        DrawLine(new Vector2(0, centre.Y), new Vector2(bounds.X, centre.Y), major, 1.5f);
    }

    /// <summary>The part's footprint at rest, centred on the origin, with a nose cue.</summary>
    private void DrawPartRect(float s)
    {
        var def = _editor.Def;
        var w = (float)def.Width * s;
        var h = (float)def.Height * s;
        var rect = new Rect2(Centre.X - w / 2, Centre.Y - h / 2, w, h);
        DrawRect(rect, AppTheme.WithA(AppTheme.TextPrimary, 0.16f), false, 1f);

        // Flight up: the nose tip points up, above the part.
        var noseY = rect.Position.Y - 14;
        var noseX = rect.Position.X + rect.Size.X / 2;
        var noseColour = AppTheme.WithA(AppTheme.Accent, 0.65f);
        DrawLine(new Vector2(noseX, noseY + 10), new Vector2(noseX, noseY), noseColour, 1.5f);
        DrawLine(new Vector2(noseX, noseY), new Vector2(noseX - 4, noseY + 5), noseColour, 1.5f);
        DrawLine(new Vector2(noseX, noseY), new Vector2(noseX + 4, noseY + 5), noseColour, 1.5f);
        DrawString(UiFont, new Vector2(noseX + 8, noseY + 9), Loc.T("NOSE"), HorizontalAlignment.Left, -1,
            AppTheme.FontSize(11), noseColour);
    }

    #region Art

    /// <summary>
    /// The part's base art across its part-local rect, drawn in metres through the same
    /// renderer the game uses.
    /// </summary>
    private void DrawBaseArt()
    {
        var def = _editor.Def;
        var pxPerMetre = PxPerMetre();
        var w = (float)Math.Max(def.Width, 0.05);
        var h = (float)Math.Max(def.Height, 0.05);
        DrawSetTransformMatrix(new Transform2D(new Vector2(pxPerMetre, 0), new Vector2(0, pxPerMetre), Centre));
        PartVisualRenderer.DrawBaseArt(this, new Rect2(-w * 0.5f, -h * 0.5f, w, h), def);
        DrawSetTransformMatrix(Transform2D.Identity);
    }

    /// <summary>
    /// Every deploy piece drawn at its pose at the preview fraction, from the live rig when
    /// live preview is on, else the model resolver. Each piece's artwork is its texture when
    /// it has one (through <see cref="PartVisualRenderer.DrawPieceQuad"/>) and otherwise a faint
    /// quad; mirrors spawned by the selected piece also get a faint rim.
    /// </summary>
    private void DrawGhostAtPreview()
    {
        // Base art first, under every piece.
        DrawBaseArt();
        var spec = _editor.CurrentSpec();
        if (spec is null)
        {
            return;
        }
        var t = _editor.PreviewT;
        var rig = _editor.PreviewRig;
        System.Collections.Generic.IReadOnlyList<DeployableGeometry.ResolvedPiece> resolved =
            rig is not null && _editor.LivePreview ? rig.Resolve(t) : DeployableGeometry.Resolve(spec, t);
        var effective = DeployableGeometry.EffectivePieces(spec);
        var picked = _editor.Selected?.Id;
        for (var i = 0; i < resolved.Count; i++)
        {
            var rp = resolved[i];
            var a = ToScreen(rp.TopLeft);
            var b = ToScreen(rp.TopRight);
            var c = ToScreen(rp.BottomRight);
            var d = ToScreen(rp.BottomLeft);
            // Only the first effective.Count resolved entries can match an editor piece and its
            // texture. Any entry without one falls back to the sprite_ref of the same-id effective
            // piece, and draws as a faint quad if neither exists.
            var source = i < effective.Count
                ? _editor.Pieces.FirstOrDefault(p => p.Id == rp.Id)
                : null;
            var spriteRef = source is not null ? null : TextureRefFor(effective, rp.Id);
            var texture = source is not null ? _editor.PieceTexture(source) : spriteRef is not null ? TextureForRef(spriteRef) : null;
            // Opacity is clamped to 0.18–1, so a fully faded piece still shows in the editor.
            var alpha = (float)Math.Max(0.18, Math.Min(1.0, rp.Opacity));
            if (texture is not null)
            {
                PartVisualRenderer.DrawPieceQuad(this, texture, a, b, c, d, new Color(1f, 1f, 1f, alpha),
                    rp.MirroredArt, (float)rp.ScrollU, (float)rp.ScrollV);
            }
            else
            {
                var quad = new[] { a, b, c, d };
                DrawColoredPolygon(quad, AppTheme.WithA(AppTheme.Accent, 0.16f));
                DrawPolyline(Closed(quad), AppTheme.WithA(AppTheme.AccentBright, 0.7f), 1.5f);
            }
            // Spot a mirror by its runtime id (…_mN) against the picked piece that spawned it,
            // so the rim is per selection.
            if (rp.MirroredArt && rp.Id.StartsWith(picked + "_m", System.StringComparison.Ordinal))
            {
                DrawPolyline(Closed(new[] { a, b, c, d }), AppTheme.WithA(AppTheme.AccentBright, 0.35f), 1.0f);
            }
        }
    }

    /// <summary>sprite_ref → texture via the host's resolver, falling back to a plain res:// path.</summary>
    private Texture2D TextureForRef(string reference)
    {
        var viaHost = _editor.Assets.ResolveTexture?.Invoke(reference);
        if (viaHost is not null)
        {
            return viaHost;
        }
        return reference.StartsWith("res://", StringComparison.Ordinal) && ResourceLoader.Exists(reference)
            ? GD.Load<Texture2D>(reference) : null;
    }

    /// <summary>sprite_ref of the named effective piece, else null.</summary>
    private static string TextureRefFor(System.Collections.Generic.IReadOnlyList<DeployablePieceSpec> pieces, string id)
    {
        foreach (var p in pieces)
        {
            if (p.Id == id)
            {
                return p.Texture;
            }
        }
        return null;
    }

    #endregion

    /// <summary>
    /// The focused piece at the focused keyframe: a coloured on-top outline, corner and
    /// edge midpoint handles, a pivot marker (bright at the stowed keyframe, faint at deployed
    /// keyframes), and — while a deploy track is on — a rotation handle above its origin.
    /// Drawn on top of every piece's ghost.
    /// </summary>
    private void DrawEditablePiece()
    {
        var p = Selected();
        if (p is null)
        {
            return;
        }
        // Handles follow the focused keyframe, while the ghosts underneath follow PreviewT, so the
        // two can differ.
        var resolved = ResolveAt(KeyframeT);
        var rp = FindResolved(resolved, p.Id);
        if (rp is null)
        {
            return;
        }
        var quad = new[]
        {
            ToScreen(rp.Value.TopLeft),
            ToScreen(rp.Value.TopRight),
            ToScreen(rp.Value.BottomRight),
            ToScreen(rp.Value.BottomLeft)
        };
        var stowed = EditingStowed;
        var colour = stowed ? AppTheme.WarningBright : AppTheme.AccentBright;
        var pivotColour = stowed ? AppTheme.Success : AppTheme.WithA(AppTheme.Success, 0.35f);

        DrawPolyline(Closed(quad), colour, 2.5f, true);

        for (var i = 0; i < 4; i++)
        {
            DrawCircle(quad[i], 6, colour);
            DrawCircle(quad[i], 3, AppTheme.Canvas);
        }
        foreach (var mid in EdgeMidpoints(quad))
        {
            DrawCircle(mid, 4.5f, colour);
            DrawCircle(mid, 2f, AppTheme.Canvas);
        }
        var anchor = ToScreen(rp.Value.Origin);
        DrawArc(anchor, 9, 0, Mathf.Tau, 24, pivotColour, 2f, true);
        DrawLine(anchor + new Vector2(-9, 0), anchor + new Vector2(9, 0), pivotColour, 1.5f);
        DrawLine(anchor + new Vector2(0, -9), anchor + new Vector2(0, 9), pivotColour, 1.5f);

        if (!_editor.DeployEnabled)
        {
            return;
        }
        var rotationHandle = ToScreen(RotationHandleLocal(p, rp.Value));
        DrawLine(anchor, rotationHandle, AppTheme.WithA(AppTheme.AccentBright, 0.6f), 1.5f);
        DrawCircle(rotationHandle, 6, AppTheme.AccentBright);
        DrawCircle(rotationHandle, 3, AppTheme.Canvas);
    }

    /// <summary>Edge midpoints of a TL→TR→BR→BL quad, in left, right, top, bottom order.</summary>
    private static Vector2[] EdgeMidpoints(Vector2[] quad) =>
        new[]
        {
            (quad[0] + quad[3]) * 0.5f,
            (quad[1] + quad[2]) * 0.5f,
            (quad[0] + quad[1]) * 0.5f,
            (quad[3] + quad[2]) * 0.5f
        };

    private EditablePiece Selected()
    {
        var index = _editor.SelectedPiece;
        return index < 0 || index >= _editor.Pieces.Count ? null : _editor.Pieces[index];
    }

    /// <summary>Pose at the focused keyframe; resizes a stale per-keyframe array if the ladder changed.</summary>
    private EditablePiece.Pose ActivePoseRef(EditablePiece p)
    {
        // The pose array is resized before indexing, since the keyframe ladder may have changed
        // since it was built.
        p.EnsurePoseCount(_editor.KeyTimes.Count);
        return p.PoseAt(_editor.ActiveKey);
    }

    private void SetActivePose(EditablePiece p, EditablePiece.Pose pose)
    {
        p.EnsurePoseCount(_editor.KeyTimes.Count);
        // A pose the piece cannot take at this fraction is reported and dropped, leaving the
        // stored pose unchanged.
        if (!p.CanPoseAt(KeyframeT))
        {
            _editor.ReportUnsupportedPose();
            return;
        }
        p.SetPose(_editor.ActiveKey, pose);
    }

    /// <summary>Rotation handle position above the resolved origin, turned with the piece, in part-local space.</summary>
    private GarleZa.Core.Maths.Vec2D RotationHandleLocal(EditablePiece p, DeployableGeometry.ResolvedPiece rp)
    {
        // The distance is 0.6 of the longer side plus 0.2 m, so from a centred pivot the handle
        // always clears the edge it points through. For example, a 1 × 2 m piece puts it 1.4 m
        // out.
        var offset = Math.Max(p.BaseRect.H, p.BaseRect.W) * 0.6 + 0.2;
        var cos = Math.Cos(rp.WorldRotation);
        var sin = Math.Sin(rp.WorldRotation);
        // In y-down space, "up" for a piece turned by θ is (sin θ, −cos θ).
        return new GarleZa.Core.Maths.Vec2D(rp.Origin.X + sin * offset, rp.Origin.Y - cos * offset);
    }

    /// <summary>Frame of <paramref name="p"/>'s parent joint: the offset onto the parent's anchor, the inherited rotation and the point it turns about.</summary>
    /// <returns>Identity frame when unparented.</returns>
    private (GarleZa.Core.Maths.Vec2D offset, double rotation, GarleZa.Core.Maths.Vec2D rotationPoint) ParentFrame(EditablePiece p, double t)
    {
        if (p.AttachTo is null)
        {
            return (GarleZa.Core.Maths.Vec2D.Zero, 0, GarleZa.Core.Maths.Vec2D.Zero);
        }
        var parent = FindResolved(ResolveAt(t), p.AttachTo);
        if (parent is null)
        {
            return (GarleZa.Core.Maths.Vec2D.Zero, 0, GarleZa.Core.Maths.Vec2D.Zero);
        }
        var pose = ActivePoseRef(p);
        var childPivot = p.PivotOrCentre();
        var childPivotNow = new GarleZa.Core.Maths.Vec2D(
            childPivot.X + pose.Translate.X,
            childPivot.Y + pose.Translate.Y);
        // The offset carries the child's posed pivot onto the parent's anchor. For example, an
        // anchor at (1, 2) and a posed pivot at (0.5, 2) give an offset of (0.5, 0).
        var anchorPoint = parent.Value.AnchorFor(p.AttachAt);
        var linear = new GarleZa.Core.Maths.Vec2D(
            anchorPoint.X - childPivotNow.X,
            anchorPoint.Y - childPivotNow.Y);
        // Without InheritRotation the frame has zero rotation, so only the offset applies.
        var parentRot = p.InheritRotation ? parent.Value.WorldRotation : 0;
        return (linear, parentRot, anchorPoint);
    }

    /// <summary>Inverse of <see cref="ParentFrame"/> into child-local.</summary>
    private GarleZa.Core.Maths.Vec2D InverseParent(EditablePiece p, GarleZa.Core.Maths.Vec2D point, double t) =>
        InverseFrame(ParentFrame(p, t), point);

    private static GarleZa.Core.Maths.Vec2D InverseFrame((GarleZa.Core.Maths.Vec2D offset, double rotation, GarleZa.Core.Maths.Vec2D rotationPoint) frame, GarleZa.Core.Maths.Vec2D point)
    {
        var (offset, rotation, rotationPoint) = frame;
        var result = point;
        // A rotation below 1e-9 rad is skipped. Otherwise the point is turned back about the
        // anchor before the offset is removed, the reverse of offset-then-rotate.
        if (Math.Abs(rotation) > 1e-9)
        {
            var cos = Math.Cos(-rotation);
            var sin = Math.Sin(-rotation);
            var dx = result.X - rotationPoint.X;
            var dy = result.Y - rotationPoint.Y;
            result = new GarleZa.Core.Maths.Vec2D(
                rotationPoint.X + cos * dx - sin * dy,
                rotationPoint.Y + sin * dx + cos * dy);
        }
        return new GarleZa.Core.Maths.Vec2D(result.X - offset.X, result.Y - offset.Y);
    }

    /// <summary>World point after applying a pose to a child-local point.</summary>
    private static GarleZa.Core.Maths.Vec2D ApplyPose(EditablePiece p, EditablePiece.Pose pose, GarleZa.Core.Maths.Vec2D pt)
    {
        var pivot = p.PivotOrCentre();
        var sx = (pt.X - pivot.X) * pose.Scale.X;
        var sy = (pt.Y - pivot.Y) * pose.Scale.Y;
        var cos = Math.Cos(pose.RotationRad);
        var sin = Math.Sin(pose.RotationRad);
        return new GarleZa.Core.Maths.Vec2D(
            pivot.X + cos * sx - sin * sy + pose.Translate.X,
            pivot.Y + sin * sx + cos * sy + pose.Translate.Y);
    }

    /// <summary>Inverts <see cref="ApplyPose"/> (pre-parent world).
    /// Uses <paramref name="pivotOverride"/> when the caller already holds a fixed pivot
    /// instead of re-reading <c>p.PivotOrCentre()</c>.</summary>
    private static GarleZa.Core.Maths.Vec2D InverseApplyPose(EditablePiece p, EditablePiece.Pose pose, GarleZa.Core.Maths.Vec2D world, GarleZa.Core.Maths.Vec2D? pivotOverride = null)
    {
        var pivot = pivotOverride ?? p.PivotOrCentre();
        var dx = world.X - pose.Translate.X - pivot.X;
        var dy = world.Y - pose.Translate.Y - pivot.Y;
        var cos = Math.Cos(-pose.RotationRad);
        var sin = Math.Sin(-pose.RotationRad);
        var ux = cos * dx - sin * dy;
        var uy = sin * dx + cos * dy;
        // A near-zero scale is treated as 1 to avoid dividing by zero. For such a pose the result
        // is not a true inverse of ApplyPose.
        var sx = Math.Abs(pose.Scale.X) < 1e-6 ? 1.0 : pose.Scale.X;
        var sy = Math.Abs(pose.Scale.Y) < 1e-6 ? 1.0 : pose.Scale.Y;
        return new GarleZa.Core.Maths.Vec2D(pivot.X + ux / sx, pivot.Y + uy / sy);
    }

    private double Snap(double v) => PartEditorGridSnap.Coordinate(v, _editor.SnapStepMetres);

    /// <summary>
    /// Pivots and the balance point snap to half the grid step, finer than rect edges and
    /// translations.
    /// </summary>
    private double SnapFine(double v) => PartEditSnap.Snap(v, _editor.SnapStepMetres * 0.5);

    private bool Dragging => _panning || _drag != Handle.None;

    /// <summary>
    /// Mouse drags are driven from here: while the drag button is held the cursor is fed to
    /// the handle each frame, and the drag finishes once the button is found released.
    /// Touch drags (no button) are driven by their own events.
    /// </summary>
    public override void _Process(double delta)
    {
        // Touch drags leave _dragButton at None and are driven from HandleTouchDrag instead.
        if (!Dragging || _dragButton == MouseButton.None)
        {
            return;
        }
        // Polling the button each frame finishes a mouse drag even when the release happens
        // outside the control and its release event is missed.
        if (!Input.IsMouseButtonPressed(_dragButton))
        {
            FinishDrag();
            return;
        }
        var mouse = GetLocalMousePosition();
        if (mouse == _lastMotionScreen)
        {
            return;
        }
        _lastMotionScreen = mouse;
        HandleMotion(mouse);
    }

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton mb:
                HandleButton(mb);
                return;
            case InputEventScreenTouch touch:
                HandleTouch(touch);
                return;
            case InputEventScreenDrag drag:
                HandleTouchDrag(drag);
                return;
            case InputEventMagnifyGesture magnify:
                if (magnify.Factor > 0)
                {
                    ZoomBy((float)magnify.Factor, GetLocalMousePosition());
                    AcceptEvent();
                }
                break;
        }
    }

    /// <summary>Multiplies the zoom by <paramref name="factor"/>, keeping the part-local point under <paramref name="anchor"/> fixed on screen.</summary>
    private void ZoomBy(float factor, Vector2? anchor = null)
    {
        var about = anchor ?? Size * 0.5f;
        var pinned = ToLocal(about);
        _userFramed = true;
        _zoom = Mathf.Clamp(_zoom * factor, MinZoom, MaxZoom);
        // The pinned point must be read before the zoom changes. The pan is then corrected by how
        // far that point drifted, so it stays under the anchor.
        var drift = ToScreen(pinned);
        _pan += about - drift;
        QueueRedraw();
    }

    /// <summary>Mouse-wheel zoom, middle- or right-button pan, left-button handle drags.</summary>
    private void HandleButton(InputEventMouseButton mb)
    {
        if (mb.Pressed && mb.ButtonIndex == MouseButton.WheelUp)
        {
            ZoomBy(1.1f, mb.Position);
            AcceptEvent();
            return;
        }
        if (mb.Pressed && mb.ButtonIndex == MouseButton.WheelDown)
        {
            // This is the exact inverse of the wheel-up step, so one notch up and one down return
            // to the same zoom.
            ZoomBy(1f / 1.1f, mb.Position);
            AcceptEvent();
            return;
        }
        if (mb.ButtonIndex is MouseButton.Middle or MouseButton.Right)
        {
            if (mb.Pressed)
            {
                _panning = true;
                _panLastScreen = mb.Position;
                _dragButton = mb.ButtonIndex;
            }
            else
            {
                // Releasing either pan button finishes whatever drag is active.
                FinishDrag();
            }
            AcceptEvent();
            return;
        }
        if (mb.ButtonIndex != MouseButton.Left)
        {
            return;
        }
        if (mb.Pressed)
        {
            BeginPress(mb.Position, MouseButton.Left);
        }
        else
        {
            FinishDrag();
        }
        AcceptEvent();
    }

    /// <summary>
    /// One-finger handle drags, two-finger pinch-zoom. A second finger landing on a
    /// one-finger drag cancels that drag and takes over as the pinch; lifting the finger
    /// that started the drag finishes it.
    /// </summary>
    private void HandleTouch(InputEventScreenTouch touch)
    {
        if (touch.Pressed)
        {
            _touches[touch.Index] = touch.Position;
            if (_touches.Count >= 2)
            {
                // The drag is cancelled without a rebuild, and any edit already made stays on the
                // undo step pushed for it. The finger left after the pinch does not start a new
                // drag, because _drag stays None until it lifts.
                CancelDrag();
                BeginPinch();
            }
            else
            {
                _activeTouch = touch.Index;
                BeginPress(touch.Position, MouseButton.None);
            }
        }
        else
        {
            _touches.Remove(touch.Index);
            if (_pinching)
            {
                if (_touches.Count >= 2)
                {
                    BeginPinch();
                }
                else
                {
                    _pinching = false;
                }
            }
            // Only lifting the finger that began the press finishes it. Lifting a pinch finger
            // just ends or restarts the pinch.
            if (touch.Index == _activeTouch)
            {
                FinishDrag();
                _activeTouch = -1;
            }
        }
        AcceptEvent();
    }

    private void HandleTouchDrag(InputEventScreenDrag drag)
    {
        // Drags from fingers that never pressed on this control are ignored.
        if (!_touches.ContainsKey(drag.Index))
        {
            return;
        }
        _touches[drag.Index] = drag.Position;
        if (_touches.Count >= 2)
        {
            UpdatePinch();
            AcceptEvent();
            return;
        }
        if (drag.Index == _activeTouch)
        {
            HandleMotion(drag.Position);
            AcceptEvent();
        }
    }

    /// <summary>
    /// Shared by mouse-down and touch-down. Hit-tests the balance point and the selected
    /// piece's handles at the press position, else picks the topmost piece under it for a
    /// body drag, and grabs on press — the grab offset keeps anchor handles under the pointer
    /// that grabbed them. A press on nothing, or any press during the preview, pans.
    /// </summary>
    private void BeginPress(Vector2 pos, MouseButton dragButton)
    {
        _dragButton = dragButton;
        _lastMotionScreen = GetLocalMousePosition();
        // During the move preview, every press pans and no handle can be picked.
        if (_editor.Playing)
        {
            _panning = true;
            _panLastScreen = pos;
            return;
        }
        var p = Selected();
        var handle = p is null ? Handle.None : HitHandle(p, pos);
        // The balance point wins over the piece body, or over a handle when it is nearer.
        var comDistance = ComEditable ? ComScreen().DistanceTo(pos) : float.PositiveInfinity;
        // The balance point takes the press when it is within reach and the pick found no handle,
        // or only the body, or a handle farther away than the Com. When HitHandle found nothing,
        // _hitHandleDistance equals HandleGrabPx, so this reduces to comDistance < HandleGrabPx.
        if (comDistance <= HandleGrabPx && (handle is Handle.None or Handle.Body || comDistance < _hitHandleDistance))
        {
            _drag = Handle.Com;
            _handleGrabOffset = ComScreen() - pos;
            _pushedUndo = false;
            QueueRedraw();
            return;
        }
        if (handle == Handle.None)
        {
            var index = HitPieceIndex(pos);
            // Pressing another piece selects it and starts a body drag in the same press. Pressing
            // the selected piece's body drags it, and anything else falls through to a pan.
            if (index >= 0 && index != _editor.SelectedPiece)
            {
                _editor.SelectedPiece = index;
                _editor.SelectionChangedFromCanvas();
                p = Selected();
                handle = Handle.Body;
            }
            else if (index == _editor.SelectedPiece && p is not null)
            {
                handle = Handle.Body;
            }
        }
        if (handle == Handle.None || p is null)
        {
            _panning = true;
            _panLastScreen = pos;
            return;
        }
        _drag = handle;
        _pushedUndo = false;
        // Body drags use the raw pointer. Handles keep the pointer-to-anchor offset so the anchor
        // does not jump onto the cursor.
        _handleGrabOffset = handle == Handle.Body ? Vector2.Zero : _hitHandlePosition - pos;
        SnapshotPress(p, pos + _handleGrabOffset);
        QueueRedraw();
    }

    /// <summary>Captures the press state as the drag baseline: pointer grab position in child-local space.</summary>
    private void SnapshotPress(EditablePiece p, Vector2 pos)
    {
        var frac = KeyframeT;
        var pose = ActivePoseRef(p);
        _pressFrame = ParentFrame(p, frac);
        var pressLocal = InverseFrame(_pressFrame, ToLocal(pos));
        _pressLocal = pressLocal;
        // Press point with every pose transform inverted.
        _pressAuthored = InverseApplyPose(p, pose, pressLocal);
        _pressRect = p.BaseRect;
        _pressPivot = p.Pivot;
        _pressTranslate = pose.Translate;
        _pressScale = pose.Scale;
    }

    private int HitPieceIndex(Vector2 pos)
    {
        var resolved = ResolveAt(KeyframeT);
        // The walk runs from the last piece down, so the piece drawn on top is picked first.
        for (var i = _editor.Pieces.Count - 1; i >= 0; i--)
        {
            var rp = FindResolved(resolved, _editor.Pieces[i].Id);
            if (rp is not null)
            {
                var quad = new[]
                {
                    ToScreen(rp.Value.TopLeft),
                    ToScreen(rp.Value.TopRight),
                    ToScreen(rp.Value.BottomRight),
                    ToScreen(rp.Value.BottomLeft)
                };
                if (PointInQuad(pos, quad))
                {
                    return i;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Near-zero cross products are skipped, so points on an edge count as inside. The sign comes
    /// from the first non-degenerate edge, so either winding works for a convex quad.
    /// </summary>
    private static bool PointInQuad(Vector2 p, Vector2[] quad)
    {
        var sign = 0;
        for (var i = 0; i < 4; i++)
        {
            var a = quad[i];
            var b = quad[(i + 1) % 4];
            var cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
            if (Math.Abs(cross) < 1e-6)
            {
                continue;
            }
            var s = cross > 0 ? 1 : -1;
            if (sign == 0)
            {
                sign = s;
            }
            else if (sign != s)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The nearest handle, by screen distance, within <see cref="HandleGrabPx"/>: the
    /// rotation handle, the stowed pivot marker, the four corners, the four edge
    /// midpoints — at the focused keyframe — or the piece body when the press landed inside its quad.
    /// </summary>
    private Handle HitHandle(EditablePiece p, Vector2 pos)
    {
        var resolved = ResolveAt(KeyframeT);
        var rp = FindResolved(resolved, p.Id);
        if (rp is null)
        {
            return Handle.None;
        }
        var nearest = Handle.None;
        var nearestPoint = Vector2.Zero;
        var distance = HandleGrabPx;
        void Consider(Vector2 point, Handle handle)
        {
            var d = point.DistanceTo(pos);
            // The test is strict, so on an exact tie the later candidate wins. The order is
            // rotation, pivot, corners, edges, so a corner lying on the pivot takes the press.
            if (d > distance)
            {
                return;
            }
            distance = d;
            nearest = handle;
            nearestPoint = point;
        }
        // The rotation handle exists only while a deploy track is on.
        if (_editor.DeployEnabled)
        {
            Consider(ToScreen(RotationHandleLocal(p, rp.Value)), Handle.Rotation);
        }
        // Authored pivot — stowed keyframe only.
        if (EditingStowed)
        {
            Consider(ToScreen(rp.Value.Origin), Handle.Pivot);
        }
        var quad = new[]
        {
            ToScreen(rp.Value.TopLeft),
            ToScreen(rp.Value.TopRight),
            ToScreen(rp.Value.BottomRight),
            ToScreen(rp.Value.BottomLeft)
        };
        for (var i = 0; i < 4; i++)
        {
            // This relies on Corner0…Corner3 being declared consecutively in TL, TR, BR, BL order,
            // matching the quad.
            Consider(quad[i], Handle.Corner0 + i);
        }
        var mids = EdgeMidpoints(quad);
        for (var i = 0; i < 4; i++)
        {
            Consider(mids[i], Handle.EdgeL + i);
        }
        // These are set on every pick. With no handle in reach, the position is zero and the
        // distance stays at HandleGrabPx; BeginPress relies on both values.
        _hitHandlePosition = nearestPoint;
        _hitHandleDistance = distance;
        if (nearest != Handle.None)
        {
            return nearest;
        }
        return PointInQuad(pos, quad) ? Handle.Body : Handle.None;
    }

    private void HandleMotion(Vector2 screen)
    {
        if (_panning)
        {
            _userFramed = true;
            _pan += screen - _panLastScreen;
            _panLastScreen = screen;
            QueueRedraw();
            return;
        }
        // The grab offset set on press is added back so the handle's anchor, not the pointer,
        // follows the motion.
        screen += _handleGrabOffset;
        if (_drag == Handle.Com)
        {
            // The undo step is pushed on the first motion, not on press. A click without movement
            // records nothing, and a whole drag makes one step.
            if (!_pushedUndo)
            {
                _editor.PushUndo();
                _pushedUndo = true;
            }
            var restCom = RestCom();
            var desired = ToLocal(screen);
            // Travel is stored relative to the rest point and snapped to a half grid step, the
            // same as pivots.
            _editor.SetComTravelAtActiveKey(new GarleZa.Core.Maths.Vec2D(
                SnapFine(desired.X) - restCom.X,
                SnapFine(desired.Y) - restCom.Y));
            _editor.Touch();
            QueueRedraw();
            return;
        }
        var p = Selected();
        if (p is null || _drag == Handle.None)
        {
            return;
        }
        if (!_pushedUndo)
        {
            _editor.PushUndo();
            _pushedUndo = true;
        }
        _editor.Touch();
        var frac = KeyframeT;
        var pose = ActivePoseRef(p);
        // This uses the parent frame frozen at press, not a fresh ParentFrame. The frame's offset
        // depends on this piece's own pose.Translate, so recomputing it while the drag changes
        // that pose would feed the edit back into its own baseline.
        var local = InverseFrame(_pressFrame, ToLocal(screen));
        var stowed = EditingStowed;
        switch (_drag)
        {
            case Handle.Body:
                DragBody(p, ref pose, local, stowed);
                SetActivePose(p, pose);
                break;
            case Handle.Pivot:
                if (stowed)
                {
                    if (p.AttachTo != null)
                    {
                        // An attached piece's pivot moves opposite the cursor, so the art shifts
                        // against the fixed joint rather than the joint moving.
                        DragAttachedPivot(p, pose, local);
                    }
                    else
                    {
                        DragPivot(p, pose, local);
                    }
                }
                break;
            case Handle.Rotation:
                DragRotation(p, ref pose, local, frac);
                SetActivePose(p, pose);
                break;
            case Handle.Corner0:
            case Handle.Corner1:
            case Handle.Corner2:
            case Handle.Corner3:
                if (stowed)
                {
                    DragCornerReshape(p, pose, _drag - Handle.Corner0, local);
                }
                else
                {
                    DragCornerStretch(p, ref pose, _drag - Handle.Corner0, local);
                    SetActivePose(p, pose);
                }
                break;
            case Handle.EdgeL:
            case Handle.EdgeR:
            case Handle.EdgeT:
            case Handle.EdgeB:
                if (stowed)
                {
                    DragEdgeReshape(p, pose, _drag - Handle.EdgeL, local);
                }
                else
                {
                    DragEdgeStretch(p, ref pose, _drag - Handle.EdgeL, local);
                    SetActivePose(p, pose);
                }
                break;
        }
        _editor.Touch();
        _editor.RefreshStatus();
        QueueRedraw();
    }

    /// <summary>
    /// Moves the piece. At the stowed keyframe this is base art (rect + pivot delta); at a
    /// deployed keyframe it animates the pose translation. Attached pieces take their
    /// deployed place from the parent, so they are not moved there.
    /// </summary>
    private void DragBody(EditablePiece p, ref EditablePiece.Pose pose, GarleZa.Core.Maths.Vec2D local, bool stowed)
    {
        if (stowed && p.AttachTo != null)
        {
            // Attached piece: move the art under the pose, keeping the joint pivot where it was.
            var whole = PoseLinearInverse(pose, Sub(local, _pressLocal));
            p.BaseRect = PartEditorGridSnap.MoveRectByCentre(_pressRect, whole.X, whole.Y, _editor.SnapStepMetres);
            // When the pivot was implicit, it would follow the new rect centre. Writing the
            // press-time pivot explicitly keeps the joint fixed while the art slides under it.
            p.Pivot = _pressPivot ?? new GarleZa.Core.Maths.Vec2D(_pressRect.X + _pressRect.W * 0.5, _pressRect.Y + _pressRect.H * 0.5);
            return;
        }
        if (stowed)
        {
            // Whole-piece move: ride the pivot with the art so x0 and the preview agree.
            var d = Sub(local, _pressLocal);
            p.BaseRect = PartEditorGridSnap.MoveRectByCentre(_pressRect, d.X, d.Y, _editor.SnapStepMetres);
            if (_pressPivot is not null)
            {
                var pivot = _pressPivot.Value;
                // The pivot shifts by the snapped rect's actual move, not the raw cursor delta, so
                // it keeps its exact offset from the art. An implicit (null) pivot already follows
                // the centre.
                p.Pivot = new GarleZa.Core.Maths.Vec2D(pivot.X + (p.BaseRect.X - _pressRect.X), pivot.Y + (p.BaseRect.Y - _pressRect.Y));
            }
            return;
        }
        if (p.AttachTo is not null)
        {
            // Attached pieces take their deployed place from the parent.
            return;
        }
        var delta = Sub(local, _pressLocal);
        // The translation is the press-time translation plus the cursor's part-local travel,
        // snapped to the grid. It is not snapped incrementally, so small motions still accumulate.
        pose.Translate = new GarleZa.Core.Maths.Vec2D(
            Snap(_pressTranslate.X + delta.X),
            Snap(_pressTranslate.Y + delta.Y));
    }

    private GarleZa.Core.Maths.Vec2D PressPivot() => _pressPivot ?? new GarleZa.Core.Maths.Vec2D(_pressRect.X + _pressRect.W * 0.5, _pressRect.Y + _pressRect.H * 0.5);

    private static GarleZa.Core.Maths.Vec2D Sub(GarleZa.Core.Maths.Vec2D a, GarleZa.Core.Maths.Vec2D b) =>
        new GarleZa.Core.Maths.Vec2D(a.X - b.X, a.Y - b.Y);

    private static GarleZa.Core.Maths.Vec2D PoseLinearInverse(EditablePiece.Pose pose, GarleZa.Core.Maths.Vec2D d)
    {
        var cos = Math.Cos(-pose.RotationRad);
        var sin = Math.Sin(-pose.RotationRad);
        // This applies the same near-zero-scale guard as InverseApplyPose: an axis scaled to under
        // 1e-6 passes travel through unscaled.
        var sx = Math.Abs(pose.Scale.X) < 1e-6 ? 1.0 : pose.Scale.X;
        var sy = Math.Abs(pose.Scale.Y) < 1e-6 ? 1.0 : pose.Scale.Y;
        return new GarleZa.Core.Maths.Vec2D(
            (cos * d.X - sin * d.Y) / sx,
            (sin * d.X + cos * d.Y) / sy);
    }

    /// <summary>
    /// Attached piece's pivot at the stowed keyframe: moves the pivot opposite the cursor's
    /// pose-space travel from the press, so the art shifts against the mounting joint.
    /// </summary>
    private void DragAttachedPivot(EditablePiece p, EditablePiece.Pose pose, GarleZa.Core.Maths.Vec2D local) =>
        p.Pivot = new GarleZa.Core.Maths.Vec2D(
            SnapFine(PressPivot().X - PoseLinearInverse(pose, Sub(local, _pressLocal)).X),
            SnapFine(PressPivot().Y - PoseLinearInverse(pose, Sub(local, _pressLocal)).Y));

    /// <summary>
    /// Stowed-keyframe pivot: moves the authored pivot to the cursor, less the pose translation.
    /// </summary>
    private void DragPivot(EditablePiece p, EditablePiece.Pose pose, GarleZa.Core.Maths.Vec2D target)
    {
        // The translation is removed, so the stored pivot is in unposed art space.
        p.Pivot = new GarleZa.Core.Maths.Vec2D(
            SnapFine(target.X - pose.Translate.X),
            SnapFine(target.Y - pose.Translate.Y));
    }

    private void DragRotation(EditablePiece p, ref EditablePiece.Pose pose, GarleZa.Core.Maths.Vec2D target, double t)
    {
        var pivot = p.PivotOrCentre();
        var posePivot = new GarleZa.Core.Maths.Vec2D(pivot.X + pose.Translate.X, pivot.Y + pose.Translate.Y);
        // The rotation handle sits straight "up" from the origin in y-down space, where atan2
        // gives −π/2. Adding π/2 makes a cursor directly above the pivot read as zero rotation,
        // matching RotationHandleLocal.
        var desired = Math.Atan2(target.Y - posePivot.Y, target.X - posePivot.X) + (Math.PI / 2);
        if (Input.IsKeyPressed(Key.Ctrl) || Input.IsKeyPressed(Key.Meta))
        {
            var parent = ParentFrame(p, t).rotation;
            // Ctrl or Meta snaps the piece's on-screen angle to quarter turns, so the parent's
            // inherited rotation is added before rounding and taken off after. For example, with a
            // parent at 0.3 rad and a cursor angle of 1.2 rad, the world angle is 1.5, which
            // rounds to π/2 ≈ 1.571, and the stored pose angle becomes ≈ 1.271.
            desired = Math.Round((desired + parent) / (Math.PI / 2)) * (Math.PI / 2) - parent;
        }
        pose.RotationRad = desired;
    }

    private void DragCornerReshape(EditablePiece p, EditablePiece.Pose pose, int corner, GarleZa.Core.Maths.Vec2D target)
    {
        // This uses the press-time pivot rather than PivotOrCentre. An implicit pivot is the rect
        // centre, which moves as the rect is reshaped and would make the inverse drift during the
        // drag.
        var local = InverseApplyPose(p, pose, target, PressPivot());
        var r = _pressRect;
        GarleZa.Core.Maths.Vec2D anchorPoint;
        switch (corner)
        {
            // The anchor is the corner opposite the grabbed one and stays fixed while the rect
            // grows or shrinks away from it.
            case 0: anchorPoint = new GarleZa.Core.Maths.Vec2D(r.X + r.W, r.Y + r.H); break;
            case 1: anchorPoint = new GarleZa.Core.Maths.Vec2D(r.X, r.Y + r.H); break;
            case 2: anchorPoint = new GarleZa.Core.Maths.Vec2D(r.X, r.Y); break;
            default: anchorPoint = new GarleZa.Core.Maths.Vec2D(r.X + r.W, r.Y); break;
        }
        var baseW = Math.Max(r.W, 1e-6);
        var baseH = Math.Max(r.H, 1e-6);
        // The larger axis ratio wins so the reshape stays proportional.
        var ratio = Math.Max(Math.Abs(local.X - anchorPoint.X) / baseW, Math.Abs(local.Y - anchorPoint.Y) / baseH);
        var width = Math.Max(0.01, Snap(baseW * ratio));
        var height = Math.Max(0.01, Snap(baseH * ratio));
        // The absolute distances above mean the rect always lies on the grabbed corner's side of
        // the anchor. Dragging past the anchor shrinks it down to the 0.01 m floor rather than
        // flipping it.
        var x = corner is 1 or 2 ? anchorPoint.X : anchorPoint.X - width;
        var y = corner is 2 or 3 ? anchorPoint.Y : anchorPoint.Y - height;
        p.BaseRect = new PartLocalRect(x, y, width, height);
    }

    private void DragEdgeReshape(EditablePiece p, EditablePiece.Pose pose, int edge, GarleZa.Core.Maths.Vec2D target)
    {
        var local = InverseApplyPose(p, pose, target, PressPivot());
        var r = _pressRect;
        var l = r.X;
        var t = r.Y;
        var right = r.X + r.W;
        var b = r.Y + r.H;
        switch (edge)
        {
            case 0: l = Snap(local.X); break;
            case 1: right = Snap(local.X); break;
            case 2: t = Snap(local.Y); break;
            case 3: b = Snap(local.Y); break;
        }
        // Dragging an edge past its opposite edge swaps them through Min and Abs, so width and
        // height stay positive (at least 0.01 m).
        var x = Math.Min(l, right);
        var y = Math.Min(t, b);
        var width = Math.Max(0.01, Math.Abs(right - l));
        var height = Math.Max(0.01, Math.Abs(b - t));
        p.BaseRect = new PartLocalRect(x, y, width, height);
    }

    /// <summary>Cursor in pose space about the pivot: translation removed and rotation undone, scale kept.</summary>
    private static (double du, double dv) StretchCursor(EditablePiece p, in EditablePiece.Pose pose, GarleZa.Core.Maths.Vec2D target)
    {
        var pivot = p.PivotOrCentre();
        var dx = target.X - pose.Translate.X - pivot.X;
        var dy = target.Y - pose.Translate.Y - pivot.Y;
        var cos = Math.Cos(-pose.RotationRad);
        var sin = Math.Sin(-pose.RotationRad);
        return (cos * dx - sin * dy, sin * dx + cos * dy);
    }

    /// <summary>
    /// Corner stretch is uniform: the grabbed corner follows the cursor, scaling the pose about
    /// the pivot (Scale is per-axis internally, but this handle edits the two together so the
    /// art stays proportional).
    /// </summary>
    private void DragCornerStretch(EditablePiece p, ref EditablePiece.Pose pose, int corner, GarleZa.Core.Maths.Vec2D target)
    {
        var (du, dv) = StretchCursor(p, in pose, target);
        var r = p.BaseRect;
        GarleZa.Core.Maths.Vec2D cornerNow;
        switch (corner)
        {
            case 0: cornerNow = new GarleZa.Core.Maths.Vec2D(r.X, r.Y); break;
            case 1: cornerNow = new GarleZa.Core.Maths.Vec2D(r.X + r.W, r.Y); break;
            case 2: cornerNow = new GarleZa.Core.Maths.Vec2D(r.X + r.W, r.Y + r.H); break;
            default: cornerNow = new GarleZa.Core.Maths.Vec2D(r.X, r.Y + r.H); break;
        }
        var pivot = p.PivotOrCentre();
        var dxNow = cornerNow.X - pivot.X;
        var dyNow = cornerNow.Y - pivot.Y;
        var ratio = 0.0;
        var any = false;
        // Axes where the corner lies within 1 mm of the pivot give no usable ratio and are
        // skipped. If both are skipped, the pose is left unchanged.
        if (Math.Abs(dxNow) > 1e-3 && Math.Abs(_pressScale.X) > 1e-6)
        {
            // du is in scaled pose space, so dividing by the press scale gives a ratio relative to
            // the press. For example, a corner 1 m from the pivot, a press scale of 1 and a cursor
            // 2 m out give a ratio of 2.
            ratio = Math.Max(ratio, Math.Abs(du / dxNow) / Math.Abs(_pressScale.X));
            any = true;
        }
        if (Math.Abs(dyNow) > 1e-3 && Math.Abs(_pressScale.Y) > 1e-6)
        {
            ratio = Math.Max(ratio, Math.Abs(dv / dyNow) / Math.Abs(_pressScale.Y));
            any = true;
        }
        if (!any)
        {
            return;
        }
        // Both axes are multiplied by the same ratio, so the press-time X:Y scale proportion is
        // kept. Each axis is clamped to 0.05–25.
        pose.Scale = new GarleZa.Core.Maths.Vec2D(
            Math.Clamp(_pressScale.X * ratio, 0.05, 25.0),
            Math.Clamp(_pressScale.Y * ratio, 0.05, 25.0));
    }

    /// <summary>Edge stretch is perpendicular: only the axis across the grabbed edge follows the
    /// cursor, scaling the pose about the pivot; the cursor's position along the edge is
    /// irrelevant and the other axis freezes.</summary>
    private void DragEdgeStretch(EditablePiece p, ref EditablePiece.Pose pose, int edge, GarleZa.Core.Maths.Vec2D target)
    {
        var (du, dv) = StretchCursor(p, in pose, target);
        var r = p.BaseRect;
        GarleZa.Core.Maths.Vec2D mid;
        switch (edge)
        {
            case 0: mid = new GarleZa.Core.Maths.Vec2D(r.X, r.Y + r.H * 0.5); break;
            case 1: mid = new GarleZa.Core.Maths.Vec2D(r.X + r.W, r.Y + r.H * 0.5); break;
            case 2: mid = new GarleZa.Core.Maths.Vec2D(r.X + r.W * 0.5, r.Y); break;
            default: mid = new GarleZa.Core.Maths.Vec2D(r.X + r.W * 0.5, r.Y + r.H); break;
        }
        var pivot = p.PivotOrCentre();
        // Right/left edges move X only; top/bottom move Y only.
        if (edge <= 1)
        {
            var dxNow = mid.X - pivot.X;
            // An edge midpoint within 1 mm of the pivot cannot define a scale on this axis, so the
            // drag does nothing.
            if (Math.Abs(dxNow) < 1e-3)
            {
                return;
            }
            // Unlike the corner stretch, this sets an absolute scale, not one relative to the
            // press. The absolute value means crossing the pivot never mirrors the piece.
            pose.Scale = new GarleZa.Core.Maths.Vec2D(Math.Clamp(Math.Abs(du / dxNow), 0.05, 25.0), pose.Scale.Y);
            return;
        }
        var dyNow = mid.Y - pivot.Y;
        if (Math.Abs(dyNow) < 1e-3)
        {
            return;
        }
        pose.Scale = new GarleZa.Core.Maths.Vec2D(pose.Scale.X, Math.Clamp(Math.Abs(dv / dyNow), 0.05, 25.0));
    }

    private void FinishDrag()
    {
        var wasDragging = _drag != Handle.None;
        _drag = Handle.None;
        _panning = false;
        _dragButton = MouseButton.None;
        _pushedUndo = false;
        if (wasDragging)
        {
            // The inspector is rebuilt only after a handle or Com drag, not after a pan.
            _editor.RebuildInspector();
        }
        QueueRedraw();
    }

    /// <summary>Releases handle state without any other side effects — called when a second
    /// finger takes over as the zoom.</summary>
    private void CancelDrag()
    {
        // Unlike FinishDrag, this does not rebuild the inspector.
        _drag = Handle.None;
        _panning = false;
        _dragButton = MouseButton.None;
        _pushedUndo = false;
        QueueRedraw();
    }

    private void BeginPinch()
    {
        if (_touches.Count < 2)
        {
            return;
        }
        var (a, b) = FirstTwoTouches();
        _pinching = true;
        // The distance is floored at 1 px so the ratio in UpdatePinch never divides by zero.
        _pinchDistance = Math.Max(1f, a.DistanceTo(b));
        _pinchCentroid = (a + b) * 0.5f;
    }

    private void UpdatePinch()
    {
        if (_touches.Count < 2)
        {
            return;
        }
        var (a, b) = FirstTwoTouches();
        var distance = Math.Max(1f, a.DistanceTo(b));
        var centroid = (a + b) * 0.5f;
        if (_pinching)
        {
            // The centroid's travel is applied as a pan first. The zoom then pins the new
            // centroid, so two fingers can pan and pinch together.
            _pan += centroid - _pinchCentroid;
            ZoomBy(distance / _pinchDistance, centroid);
        }
        _pinchDistance = distance;
        _pinchCentroid = centroid;
        _pinching = true;
        QueueRedraw();
    }

    private (Vector2, Vector2) FirstTwoTouches()
    {
        // This takes whichever two fingers the dictionary enumerates first; any further fingers
        // are ignored for the pinch.
        using var values = _touches.Values.GetEnumerator();
        values.MoveNext();
        var a = values.Current;
        values.MoveNext();
        var b = values.Current;
        return (a, b);
    }

    private static Vector2[] Closed(Vector2[] pts)
    {
        var closed = new Vector2[pts.Length + 1];
        Array.Copy(pts, closed, pts.Length);
        // This repeats the first point so a polyline draws the closing edge.
        closed[^1] = pts[0];
        return closed;
    }
}
