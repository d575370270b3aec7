using System;
using System.Globalization;
using GarleZa.Core.Maths;
using Godot;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Engine;
using GarleZa.Engine.Structures;

namespace GarleZa.UI;

/// <summary>
/// Where one structure goes on a body's surface, drawn among the settlements the body already
/// has so it reads against them:
/// <list type="bullet">
///   <item>PAN + ZOOM: drag empty space (or right-drag anywhere) to move the view, scroll (or
///   pinch) to zoom. The view is turned so the surface under the structure lies level. Zoom is
///   continuous from a whole planet in view down to a few metres across.</item>
///   <item>GRAB + MOVE: drag the structure itself. It slides ALONG the surface and keeps its
///   terrain offset, so it does not float off or sink in by accident. Hold Shift when grabbing
///   to LIFT or lower it as well.</item>
///   <item>HANDLES: drag a corner or an edge to resize the structure.</item>
///   <item>ROTATE: drag the dot above the structure - the structure's up axis follows the
///   pointer; hold Shift to snap to 15 degree steps. Q / E rotate a degree at a time, Shift
///   steps 15 degrees.</item>
/// </list>
/// Anything typed is VALIDATED before it takes effect: a non-numeric position/width/tilt
/// is refused and the field snaps back rather than becoming a NaN geometry that collapses the
/// whole scene into one point.
/// </summary>
public sealed partial class StructurePlacementEditor : Node2D
{
    private static readonly StringName CancelAction = "ui_cancel";

    /// <summary>
    /// Zoom is continuous both ways - one scale covers a whole planet seen from far out
    /// up to a window a few metres across.
    /// </summary>
    private const double MinZoom = 1e-7;
    /// <summary>
    /// Zoom is pixels per metre. At 200, one metre spans 200 px; at MinZoom 1e-7, one pixel covers
    /// 10,000 km.
    /// </summary>
    private const double MaxZoom = 200.0;

    /// <summary>
    /// The lowest zoom handed to the camera itself. Below it <see cref="ApplyView"/> carries the
    /// rest of the zoom by scaling the world frame instead of the camera.
    /// </summary>
    private const double CameraZoomFloor = 1.05e-5;

    /// <summary>
    /// One wheel notch multiplies or divides the zoom by 1.25.
    /// </summary>
    private const double WheelZoomStep = 1.25;
    /// <summary>
    /// One keypress halves or doubles - with zoom continuous, smaller steps than
    /// this is a lot of key-mashing for the same distance the wheel already covers in a few notches.
    /// </summary>
    private const double ButtonZoomStep = 2.0;

    /// <summary>One plain arrow-key press moves this many pixels.</summary>
    private const float NudgePx = 4f;
    /// <summary>Shift multiplies that, for crossing ground in a long stride.</summary>
    private const float NudgeFastMultiplier = 10f;

    /// <summary>
    /// The structure is framed to fill this fraction of the view.
    /// </summary>
    private const double FrameFill = 0.35;
    /// <summary>
    /// A floor for a tiny structure, so framing it does not zoom in without end.
    /// </summary>
    private const double MinFrameMetres = 60.0;

    private readonly CelestialBody _body;
    private readonly Texture2D? _texture;
    private readonly Action<StructurePlacement> _onConfirm;
    /// <summary>
    /// True when this is a LANDMARK being placed rather than a structure - a cairn or a
    /// signal beacon, which only needs to stand at a spot. It offers no resize handles,
    /// width field or tilt.
    /// </summary>
    private readonly bool _markerOnly;
    /// <summary>
    /// An unsaved picture being previewed - the Garage's working copies, which are not on disk
    /// until the Save happens. Null everywhere else, where the body's own picture is used.
    /// </summary>
    private readonly Texture2D? _bodyPictureOverride;
    private readonly Texture2D? _surfacePictureOverride;
    /// <summary>
    /// Whether the body picture is shown at all while placing - the Garage's Appearance card keeps its
    /// sphere toggle's state when Place is pressed rather than resetting it to on.
    /// </summary>
    private readonly bool _bodyPictureVisible;
    /// <summary>
    /// The working catalog this editor's settlements are read from when it was opened from the
    /// Garage - null everywhere else, which falls back to an empty catalog.
    /// </summary>
    private readonly GarleZa.Core.Bodies.Structures.StructureCatalog? _neighbours;

    private double _angle;
    private double _terrainOffset;
    private double _width;
    private double _aspect;
    private double _tilt;

    /// <summary>
    /// The frame every world-space node hangs under - the camera, the starfield, the planet,
    /// the preview and the spawner's structures. Everything in it is in the body's own frame,
    /// metres from the centre; <see cref="ApplyView"/> scales it to carry the zoom below
    /// <see cref="CameraZoomFloor"/>.
    /// </summary>
    private Node2D? _worldFrame;
    private Camera2D? _camera;
    private PlanetVisual? _planet;
    private StarfieldVisual? _starfield;
    private StructureSpawner? _spawner;
    private PlacementPreview? _preview;
    private readonly MouseDrag _mouseDrag = new();

    private BodyStudioPreviewCamera _view;
    private Label? _readout;
    private Label? _status;
    private Label? _hint;

    // Direct entry fields for the saved placement fields. Their text is parsed into finite
    // physical units before it may touch _angle/_terrainOffset/_width.
    private LineEdit? _angleInput;
    private LineEdit? _offsetInput;
    private LineEdit? _widthInput;
    private LineEdit? _tiltInput;
    private bool _syncingInputs;

    /// <summary>
    /// The scene this editor covers - hidden while it is open and shown again when it leaves.
    /// </summary>
    private CanvasItem? _hiddenScene;

    // The composed preset being placed, or null for a textured structure or a landmark.
    private readonly GarleZa.Core.Bodies.Structures.StructurePresetDef? _preset;

    // How far beyond the top edge the rotate dot sits, in screen pixels.
    internal const float RotateHandleGapPx = 26f;

    internal static readonly Handle[] AllHandles =
    {
        Handle.TopLeft, Handle.TopRight, Handle.BottomLeft, Handle.BottomRight,
        Handle.Left, Handle.Right, Handle.Top, Handle.Bottom,
    };

    // ---- drag state ------------------------------------------------------------------

    private Drag _drag = Drag.None;
    private Handle _activeHandle = Handle.None;
    private Vec2D _grabOffset;            // world-space offset from the press to the anchor
    private bool _freeMove;               // Shift was held at the press: the move changes the terrain offset too
    // What the VIEW was the moment a pan grabbed it. A pan moves the camera, and the camera is
    // the view - so it is applied to THESE values, not folded into the view a little more
    // on every motion event.
    private BodyStudioPreviewCamera _viewAtGrab;
    private Vector2 _pointerAtGrab;
    // Two fingers: a pinch zooms and pans at once, from the spread and centroid at its start.
    private bool _pinching;
    private double _pinchStartSpread;
    private Vector2 _pinchStartCentroid;
    private BodyStudioPreviewCamera _pinchStartView;
    private readonly SortedDictionary<int, Vector2> _touches = new();
    private Vec2D _handleGrabOffset;      // for a handle: pointer-to-handle, not pivot
    private Vector2 _handleLastScreen;    // last pointer position a handle drag handled
    private double _resizeStartHeight;
    // While set, the rotate drag snaps to TiltSnapRad steps.
    private bool _snapTilt;

    private const double TiltSnapRad = System.Math.PI / 12.0;       // 15 degrees
    private const double TiltLevelSnapRad = System.Math.PI / 180.0;  // 1 degree

    // ---- construction ------------------------------------------------------------------

    public StructurePlacementEditor(
        CelestialBody body, Texture2D? texture, StructurePlacement initial,
        Action<StructurePlacement> onConfirm, bool markerOnly = false,
        Texture2D? bodyPictureOverride = null, bool bodyPictureVisible = true,
        Texture2D? surfacePictureOverride = null,
        GarleZa.Core.Bodies.Structures.StructureCatalog? neighbours = null)
    {
        _body = body;
        _texture = texture;
        _angle = initial.Angle;
        _terrainOffset = initial.TerrainOffset;
        // A zero, negative or NaN width or aspect fails the > 0 test (any comparison with NaN is
        // false). It falls back to 50 m or 1, so every later division by the width stays finite.
        _width = initial.Width > 0 ? initial.Width : 50.0;
        _aspect = initial.Aspect > 0 ? initial.Aspect : 1.0;
        // A landmark never carries a tilt, whatever the initial placement holds.
        _tilt = markerOnly ? 0.0 : initial.Tilt;
        _onConfirm = onConfirm;
        _markerOnly = markerOnly;
        _bodyPictureOverride = bodyPictureOverride;
        _surfacePictureOverride = surfacePictureOverride;
        _bodyPictureVisible = bodyPictureVisible;
        _neighbours = neighbours;
    }

    /// <summary>
    /// Places a COMPOSED structure as a whole - its own pieces, at its own offsets - rather
    /// than one texture stretched into a box. There is no texture at all: the renderer draws
    /// the pieces itself, so nothing here needs to know how many the pattern has.
    ///
    /// Width and aspect are DERIVED from the pieces rather than entered: width is the span the
    /// pieces cover, and aspect is height over that width. Only MOVE, OFFSET and TILT are free
    /// to change; see <see cref="FixedGeometry"/> for why.
    /// </summary>
    public StructurePlacementEditor(
        CelestialBody body, GarleZa.Core.Bodies.Structures.StructurePresetDef preset,
        StructurePlacement initial, Action<StructurePlacement> onConfirm,
        Texture2D? bodyPictureOverride = null, bool bodyPictureVisible = true,
        Texture2D? surfacePictureOverride = null,
        GarleZa.Core.Bodies.Structures.StructureCatalog? neighbours = null)
    {
        _body = body;
        _texture = null;
        _preset = preset;
        _angle = initial.Angle;
        _terrainOffset = initial.TerrainOffset;
        _tilt = initial.Tilt;

        // Starting from the infinities lets the first piece set every bound. With no pieces the
        // bounds stay infinite: right - left is then -infinity, which is not finite, so width
        // falls back to 50 m. bottom stays -infinity, so height falls back to 1 m, and aspect
        // becomes 0.02.
        double left = double.PositiveInfinity;
        double right = double.NegativeInfinity;
        double bottom = double.NegativeInfinity;
        foreach (var piece in preset.Pieces)
        {
            left = System.Math.Min(left, piece.Rect.X);
            right = System.Math.Max(right, piece.Rect.X + piece.Rect.W);
            bottom = System.Math.Max(bottom, piece.Rect.Y + piece.Rect.H + piece.YOffset);
        }

        // Example: pieces spanning X from -10 to 30, whose furthest bottom edge plus YOffset is
        // 25, give a width of 40 m and an aspect of 25 / 40 = 0.625. Width must stay positive
        // because the aspect divides by it.
        double span = double.IsFinite(right - left) ? right - left : 50.0;
        _width = span > 0 ? span : 50.0;
        double height = double.IsFinite(bottom) && bottom > 0 ? bottom : 1.0;
        _aspect = height / _width;

        _onConfirm = onConfirm;
        _markerOnly = false;
        _bodyPictureOverride = bodyPictureOverride;
        _surfacePictureOverride = surfacePictureOverride;
        _bodyPictureVisible = bodyPictureVisible;
        _neighbours = neighbours;
    }

    internal GarleZa.Core.Bodies.Structures.StructurePresetDef? Preset => _preset;

    /// <summary>
    /// A fixed-pieces preset being placed - its relative layout cannot be stretched, so it gets
    /// no resize handles and no width field.
    /// </summary>
    internal bool FixedGeometry => _preset != null;

    /// <summary>
    /// Can the drag handles and the width field resize THIS structure - not for a landmark and
    /// not for a composed preset.
    /// </summary>
    private bool Resizable => !_markerOnly && !FixedGeometry;

    public override void _Ready()
    {
        // Keeps running while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;

        // Hidden rather than freed - the scene underneath is shown again the moment this
        // editor leaves the tree.
        _hiddenScene = GetTree().CurrentScene as CanvasItem;
        // When this editor is itself the current scene, there is nothing under it to hide.
        if (_hiddenScene != null && _hiddenScene != this)
        {
            _hiddenScene.Visible = false;
            TreeExiting += () =>
            {
                // The covered scene may be freed before this editor leaves, so it is checked
                // first.
                if (GodotObject.IsInstanceValid(_hiddenScene)) _hiddenScene.Visible = true;
            };
        }

        // Solid over everything that is not the world
        var canvasLayer = new CanvasLayer { Layer = -50 };
        AddChild(canvasLayer);
        var bg = new ColorRect();
        bg.SetUiColor(AppTheme.Canvas);
        bg.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        bg.MouseFilter = Control.MouseFilterEnum.Ignore;
        canvasLayer.AddChild(bg);

        // The world the spawner draws structures into. It is handed this frame as its world
        // root, so its renderers land under it.
        var devWorld = new Node2D { Name = "PlacementWorld" };
        AddChild(devWorld);
        _worldFrame = new Node2D { Name = "WorldRoot" };
        devWorld.AddChild(_worldFrame);

        _camera = new Camera2D
        {
            Enabled = true,
            PositionSmoothingEnabled = false,
            IgnoreRotation = false,
            // Widest limits the node allows, so the camera is never clamped.
            LimitLeft = int.MinValue,
            LimitTop = int.MinValue,
            LimitRight = int.MaxValue,
            LimitBottom = int.MaxValue,
        };
        _worldFrame.AddChild(_camera);

        _starfield = new StarfieldVisual();
        _worldFrame.AddChild(_starfield);

        // Set before PlanetVisual and the spawner are built, because both take the view's centre
        // and zoom as their starting origin.
        _view = FramingView();

        // Settlement context - the structures this body already has, so a new one is placed
        // with them rather than in a field of nothing.
        var catalog = _neighbours ?? GarleZa.Core.Bodies.Structures.StructureCatalog.Empty;

        _planet = new PlanetVisual
        {
            Body = _body,
            BodyWorldPos = Vec2D.Zero,
            WorldOrigin = _view.Center,
            CameraZoom = _view.Zoom,
            Camera = _camera,
            PictureTextureOverride = _bodyPictureOverride,
            SurfacePictureTextureOverride = _surfacePictureOverride,
            BodyPictureVisible = _bodyPictureVisible,
            StructureCatalogOverride = _neighbours,
        };
        _worldFrame.AddChild(_planet);
        // A spawner exists only when this body already has structures in the catalog; ApplyView
        // checks it for null.
        if (catalog.ByBody(_body.Id).Count > 0)
        {
            _spawner = new StructureSpawner
            {
                WorldRoot = _worldFrame,
                Catalog = catalog,
                WorldOrigin = _view.Center,
                BodyWorldPosition = Vec2D.Zero,
            };
            _spawner.SyncForPrimary(_body);
        }

        _preview = new PlacementPreview { Editor = this, Texture_ = _texture };
        _worldFrame.AddChild(_preview);

        BuildChrome();
        // Last, because ApplyView writes to the camera, planet, starfield and preview, which must
        // all exist by now.
        ApplyView();
    }

    // ---- view --------------------------------------------------------------------------

    private Vec2D ViewportSize()
    {
        var size = GetViewportRect().Size;
        return new Vec2D(System.Math.Max(1f, size.X), System.Math.Max(1f, size.Y));
    }

    /// <summary>A fresh view centred on the structure, so it is the thing in frame.</summary>
    private BodyStudioPreviewCamera FramingView()
    {
        var viewport = ViewportSize();
        double height = _width * _aspect;
        double extent = System.Math.Max(System.Math.Max(_width, height), MinFrameMetres);
        // Example: in a 1280 x 720 viewport, a 50 m square structure has its extent raised to the
        // 60 m floor. The zoom is then 0.35 * 720 / 60 = 4.2 px per metre.
        double zoom = System.Math.Clamp(
            FrameFill * System.Math.Min(viewport.X, viewport.Y) / extent,
            MinZoom, MaxZoom);
        // Centred on the middle of the box, tilt included, rather than on the anchor. The rotation
        // is taken from the anchor's direction, so the surface under the structure lies level.
        return new BodyStudioPreviewCamera(LocalToWorld(0.0, height * 0.5), zoom, BodyStudioPreviewCamera.RadialRotation(Anchor()));
    }

    /// <summary>Applies the pan/zoom → camera, planet, starfield AND the spawner's structure frame.</summary>
    private void ApplyView()
    {
        double zoom = _view.Zoom;

        // The camera never zooms out past CameraZoomFloor; the rest of the zoom is carried by
        // scaling the world frame instead.
        double cameraZoom = System.Math.Clamp(zoom, CameraZoomFloor, MaxZoom);
        // Below CameraZoomFloor the camera stays at the floor and the world frame shrinks by the
        // rest, so camera zoom times frame scale always equals the requested zoom. At zoom 1e-7
        // the camera gets 1.05e-5 and the frame scale is 1e-7 / 1.05e-5 ≈ 0.0095. At or above the
        // floor the frame scale is exactly 1.
        float frameScale = (float)(zoom / cameraZoom);

        var cameraZoomVector = new Vector2((float)cameraZoom, (float)cameraZoom);
        if (_camera.Zoom != cameraZoomVector) _camera.Zoom = cameraZoomVector;

        var frameScaleVector = new Vector2(frameScale, frameScale);
        if (_worldFrame.Scale != frameScaleVector) _worldFrame.Scale = frameScaleVector;
        float frameRotation = (float)_view.Rotation;
        if (_camera.Rotation != frameRotation) _camera.Rotation = frameRotation;

        // The view's centre is the world origin the planet draws around.
        _planet.Controller.WorldOrigin = _view.Center;
        _planet.Controller.CameraZoom = zoom;
        // How much of the view the body fills - the stars show only while some sky is left.
        _planet.Controller.SkyFill = PlanetVisual.SkyFillFor(_body, _view.Center, ViewportSize().Y, zoom);
        // The stars hide once the body covers 97% or more of the view.
        bool skyVisible = 1f - _planet.Controller.SkyFill >= 0.03f;
        if (_starfield.Visible != skyVisible) _starfield.Visible = skyVisible;
        _starfield.SetWorldCameraFrame(_camera.Position, zoom);

        if (_spawner != null)
        {
            _spawner.WorldOrigin = _view.Center;
            _spawner.Tick(null);
        }

        _preview.Sync();
        _planet.Controller.InvalidateRepaint();
    }

    /// <summary>Zooms by <paramref name="factor"/> keeping the point under <paramref name="screen"/> fixed.</summary>
    private void ZoomAt(Vector2 screen, double factor)
    {
        ZoomBetween(screen, screen, factor);
    }

    /// <summary>
    /// The zoom that puts <paramref name="to"/> where <paramref name="from"/> was,
    /// <paramref name="factor"/> times bigger - i.e. zoom an AMOUNT, while the point being
    /// zoomed around moves. A pinch is a zoom AND a pan at once: its spread is the amount,
    /// its centroid is both ends.
    /// </summary>
    private void ZoomBetween(Vector2 from, Vector2 to, double factor)
    {
        // MinZoom and MaxZoom bound the wheel, the buttons, the gestures and the pinch alike.
        _view = _view.ZoomBetween(ToVec(from), ToVec(to), ViewportSize(), factor, MinZoom, MaxZoom);
        ApplyView();
    }

    private void ZoomAtCentre(double factor)
    {
        var viewport = ViewportSize();
        var centre = new Vector2((float)(viewport.X * 0.5), (float)(viewport.Y * 0.5));
        ZoomAt(centre, factor);
    }

    private void Recenter()
    {
        _view = FramingView();
        ApplyView();
    }

    /// <summary>
    /// Centres the view on the structure WITHOUT touching the zoom - so following it does not
    /// throw away how close the user had zoomed.
    /// </summary>
    private void FollowStructure()
    {
        var view = FramingView();
        // FramingView also resets the centre and the rotation; only its zoom is replaced here.
        _view = view with { Zoom = _view.Zoom };     // FramingView's zoom exists to frame it from rest
        ApplyView();
    }

    /// <summary>Whether the structure's centre is inside the viewport right now.</summary>
    private bool StructureOnScreen()
    {
        var viewport = ViewportSize();
        var centre = WorldToScreen(LocalToWorld(0.0, _width * _aspect * 0.5));
        return centre.X >= 0 && centre.Y >= 0 && centre.X <= viewport.X && centre.Y <= viewport.Y;
    }

    // ---- coordinate maps ---------------------------------------------------------------

    private static Vec2D ToVec(Vector2 v) => new(v.X, v.Y);

    /// <summary>Viewport pixel → world metres, using this view's zoom and rotation.</summary>
    private Vec2D ScreenToWorld(Vector2 screen) => _view.ScreenToWorld(ToVec(screen), ViewportSize());

    private Vector2 WorldToScreen(Vec2D world)
    {
        var p = _view.WorldToScreen(world, ViewportSize());
        return new Vector2((float)p.X, (float)p.Y);
    }

    // ---- chrome - the game's own shell, themed as its panels ----------------------------

    private void BuildChrome()
    {
        var canvasLayer = new CanvasLayer { Layer = 10 };
        AddChild(canvasLayer);

        var root = new MarginContainer { Theme = AppTheme.Shared, MouseFilter = Control.MouseFilterEnum.Ignore };
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        UiSafeArea.ApplyToRoot(root, 0f, false);
        canvasLayer.AddChild(root);

        var stack = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        stack.AddThemeConstantOverride("separation", 0);
        root.AddChild(stack);

        stack.AddChild(BuildTopBar());
        stack.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore });
        stack.AddChild(BuildBottomRow());

        RefreshReadout();
    }

    private MarginContainer BuildTopBar()
    {
        // Edge to edge - see EditorTopBarChrome.LayoutSlot for why the chrome is inset
        // per-edge rather than the whole root.
        var outer = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        EditorTopBarChrome.LayoutSlot(outer, includeSafeTop: true);

        var panel = new PanelContainer();
        EditorTopBarChrome.StylePanel(panel);
        outer.AddChild(panel);

        var pad = new MarginContainer();
        EditorTopBarChrome.StylePad(pad, includeSafeTop: true);
        panel.AddChild(pad);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(AppTheme.IsCompact ? 4 : 6)));
        pad.AddChild(row);

        row.AddChild(TopBarIcon(LucideIcons.ChevronLeft, QueueFree, Loc.T("Cancel (Esc)"), AppTheme.TextSecondary, 25, 44f));

        var titles = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        titles.Alignment = BoxContainer.AlignmentMode.Center;
        titles.AddThemeConstantOverride("separation", 0);
        var title = new Label
        {
            Text = Loc.F("{0}  ·  {1}",
                _markerOnly ? Loc.T("Place landmark")
                    : FixedGeometry ? Loc.F("Place {0}", Loc.T(_preset!.Name))
                    : Loc.T("Place structure"),
                Loc.T(_body.DisplayName)),
        };
        EditorTopBarChrome.StyleTitle(title);
        titles.AddChild(title);
        _readout = new Label();
        EditorTopBarChrome.StyleSubtitle(_readout);
        titles.AddChild(_readout);
        row.AddChild(titles);

        // Same keyboard shortcuts hold below - the chrome buttons are a touch alternative,
        // not a shortcut.
        row.AddChild(TopBarIcon(LucideIcons.Minus, () => ZoomAtCentre(0.5), Loc.T("Zoom out (-)"), AppTheme.TextSecondary, 19));
        row.AddChild(TopBarIcon(LucideIcons.Plus, () => ZoomAtCentre(2.0), Loc.T("Zoom in (+)"), AppTheme.TextSecondary, 19));
        // A distinct target icon for the follow-the-structure jump, separate from the two zoom
        // icons - same framing function as pressing F.
        row.AddChild(TopBarIcon(LucideIcons.Crosshair, Recenter, Loc.T("Recenter on the structure (F)"), AppTheme.TextSecondary, 19));

        var confirm = new Button { TooltipText = TooltipKeys.Compose(Loc.T("Confirm placement"), "Enter") };
        LucideIcons.ApplyTo(confirm, LucideIcons.Check);
        EditorTopBarChrome.StylePrimaryButton(confirm, 18);
        confirm.Pressed += Confirm;
        row.AddChild(confirm);
        return outer;
    }

    /// <summary>A chrome button that is a Lucide glyph, right size for touch.</summary>
    private static Button TopBarIcon(string icon, System.Action action, string tooltip, UiColor tint, int fontSize, float side = 42f)
    {
        var button = new Button { TooltipText = tooltip };
        LucideIcons.ApplyTo(button, icon);
        EditorTopBarChrome.StyleIconButton(button, tint, fontSize, side, true);
        button.Pressed += () => action();
        return button;
    }

    private MarginContainer BuildBottomRow()
    {
        // Styled to the same theme as the top bar, docked along the bottom edge.
        var outer = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        EditorTopBarChrome.LayoutSlot(outer, includeSafeTop: false);
        // Zero minimum height - the children set the dock's height with their own natural size.
        outer.CustomMinimumSize = Vector2.Zero;

        var panel = new PanelContainer();
        EditorTopBarChrome.StyleDock(panel, EditorTopBarChrome.DockEdge.Bottom, 0f, 0f);
        outer.AddChild(panel);

        var pad = new MarginContainer();
        EditorTopBarChrome.StylePad(pad, includeSafeTop: false);
        // A small fixed padding above and below, so the fields' own row height sets the
        // height of this strip.
        int overlayPad = Mathf.RoundToInt(AppTheme.S(4f));
        pad.AddThemeConstantOverride("margin_top", overlayPad);
        pad.AddThemeConstantOverride("margin_bottom", overlayPad);
        panel.AddChild(pad);

        // Flows instead of sitting in a row - the numeric fields cannot all share a phone
        // screen's width in one row, so the flow wraps to a second line when they don't fit.
        int rowGap = Mathf.RoundToInt(AppTheme.S(8f));
        var row = new HFlowContainer();
        row.AddThemeConstantOverride("h_separation", rowGap);
        row.AddThemeConstantOverride("v_separation", rowGap);
        pad.AddChild(row);

        _angleInput = NumberField(row, Loc.T("POSITION (°)"), OnAngleTyped);
        _angleInput.TooltipText = Loc.T("Where the structure sits around the body, in degrees. One degree is a long way on a big planet; the view follows.");
        _offsetInput = NumberField(row, Loc.T("OFFSET (M)"), OnOffsetTyped);
        // Tilt is shown in DEGREES in the field and stored in radians. Not offered for a landmark.
        if (CanTilt)
        {
            _tiltInput = NumberField(row, Loc.T("TILT (°)"), OnTiltTyped);
            _tiltInput.TooltipText = Loc.T("Rotation on the spot, in degrees. Positive turns clockwise.");
        }
        // Width only where the structure can be resized.
        if (Resizable) _widthInput = NumberField(row, Loc.T("WIDTH (M)"), OnWidthTyped);
        // With an offset of 0 the anchor sits on the surface radius at the current angle.
        row.AddChild(UiKit.OutlinedButton(Loc.T("ON SURFACE"), () => { _terrainOffset = 0.0; OnPlacementChanged(); }));

        _status = UiKit.SansLabel("", 11, AppTheme.DangerBright);
        _status.VerticalAlignment = VerticalAlignment.Center;
        _status.Visible = false;
        row.AddChild(_status);

        _hint = UiKit.SansLabel(HintText(), 11, AppTheme.TextDim);
        _hint.VerticalAlignment = VerticalAlignment.Center;
        _hint.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _hint.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _hint.TooltipText = _hint.Text;
        _hint.MouseFilter = Control.MouseFilterEnum.Pass;
        _hint.Visible = !AppTheme.IsCompact;
        row.AddChild(_hint);
        return outer;
    }

    /// <summary>What the bottom strip says for what this placer is for.</summary>
    private string HintText()
    {
        string what = _markerOnly ? Loc.T("Drag the marker along the surface.") : Loc.T("Drag the structure along the surface.");
        string extra = (Resizable ? " " + Loc.T("Handles resize.") : "")
            + (CanTilt ? " " + (AppTheme.IsDesktop ? Loc.T("The top dot rotates (Q/E).") : Loc.T("The top dot rotates.")) : "");
        string view = " " + (AppTheme.IsDesktop
            ? Loc.T("Drag empty space to pan, scroll to zoom. Arrows nudge, Shift+drag lifts.")
            : Loc.T("Drag empty space to pan, pinch to zoom."));
        return what + extra + view;
    }

    private LineEdit NumberField(Container parent, string caption, Action<string> onTyped)
    {
        // One caption beside its field, so it is always clear which field a caption belongs to.
        var column = new HBoxContainer();
        column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4f)));
        var label = UiKit.SansLabel(caption, 11, AppTheme.TextSecondary);
        label.VerticalAlignment = VerticalAlignment.Center;
        column.AddChild(label);
        var edit = new LineEdit();
        UiKit.ApplyLineEdit(edit, new Vector2(AppTheme.S(96), AppTheme.S(38)), 12);
        // Typed text reaches the handler only when it did not come from RefreshReadout writing the
        // field.
        edit.TextChanged += text => { if (!_syncingInputs) onTyped(text); };
        NumberFieldMath.Attach(edit);
        edit.TextSubmitted += _ => { edit.ReleaseFocus(); RefreshReadout(); };
        edit.FocusExited += RefreshReadout;
        column.AddChild(edit);
        parent.AddChild(column);
        return edit;
    }

    // ---- typed entry -------------------------------------------------------------------

    /// <summary>
    /// Angle, tilt, offset and width read back through the same safe formatter every
    /// manually entered body number uses, then pass through
    /// <see cref="RefreshReadout(bool)"/>'s syncFocusedField:false display path.
    /// </summary>
    private void OnAngleTyped(string text)
    {
        if (!BodyNumberText.TryParse(text, out double degrees))
        {
            ShowStatus(Loc.T("Enter an angle in degrees."));
            return;
        }
        // WrapPi, not a bare assignment: 999 degrees must land the structure where 999 mod 360
        // puts it.
        _angle = Angles.WrapPi(degrees * System.Math.PI / 180.0);
        OnPlacementChanged(syncFocusedField: false);
        FollowStructure();
    }

    private void OnTiltTyped(string text)
    {
        // A typed tilt is held to +/- 180 degrees rather than wrapped, so it never lands
        // somewhere the user never asked for.
        if (!BodyNumberText.TryParse(text, out double degrees) || System.Math.Abs(degrees) > 180.0)
        {
            ShowStatus(Loc.T("Tilt must be between -180 and 180 degrees."));
            return;
        }
        _tilt = degrees * System.Math.PI / 180.0;
        OnPlacementChanged(syncFocusedField: false);
    }

    private void OnOffsetTyped(string text)
    {
        if (!BodyNumberText.TryParse(text, out double metres))
        {
            ShowStatus(Loc.T("Enter a finite terrain offset."));
            return;
        }
        _terrainOffset = metres;
        OnPlacementChanged(syncFocusedField: false);
        // A large offset can move the structure out of view - bring it back rather than
        // leaving a readout that describes where nothing is visible.
        if (!StructureOnScreen()) FollowStructure();
    }

    private void OnWidthTyped(string text)
    {
        // A width is a magnitude - one metre is the floor, the same one the resize handles use.
        if (!BodyNumberText.TryParse(text, out double metres) || metres < 1.0)
        {
            ShowStatus(Loc.T("Width must be at least 1 m."));
            return;
        }
        _width = metres;
        OnPlacementChanged(syncFocusedField: false);
        if (!StructureOnScreen()) FollowStructure();
    }

    /// <summary>What the status strip says while it has anything to say - nothing once it doesn't.</summary>
    private void ShowStatus(string text)
    {
        // Same text returns early, so calling this on every placement change leaves the labels
        // untouched.
        if (_status.Text == text) return;
        _status.Text = text;
        _status.Visible = text.Length > 0;
        // The status and the hint share a row. The hint returns only when there is no status and
        // the layout is not compact.
        _hint.Visible = text.Length == 0 && !AppTheme.IsCompact;
    }

    private void Confirm()
    {
        // Hands over the fields as they stand. QueueFree then leads to TreeExiting, which shows
        // the covered scene again.
        _onConfirm(new StructurePlacement(_angle, _terrainOffset, _width, _aspect, _tilt));
        QueueFree();
    }

    private void OnPlacementChanged(bool syncFocusedField = true)
    {
        // Anything changed clears any earlier refusal rather than leaving stale
        // text beside a placement it no longer describes.
        ShowStatus("");
        RefreshReadout(syncFocusedField);
        _preview.Sync();
    }

    internal void RefreshReadout() => RefreshReadout(syncFocusedField: true);

    private void RefreshReadout(bool syncFocusedField)
    {
        // Null until BuildTopBar creates it.
        if (_readout == null) return;
        double angleDeg = _angle * 180.0 / System.Math.PI;
        string summary = angleDeg.ToString("0.00", CultureInfo.CurrentCulture) + "°  ·  "
            + Loc.F("offset {0}", FormatMetres(_terrainOffset));
        if (!_markerOnly)
            summary += $"  ·  {FormatMetres(_width)} × {FormatMetres(_width * _aspect)}";
        if (_tilt != 0.0) summary += "  ·  " + Loc.F("tilt {0}°", (_tilt * 180.0 / System.Math.PI).ToString("0.#", CultureInfo.CurrentCulture));
        if (_readout.Text != summary) _readout.Text = summary;

        // The flag stops the TextChanged handlers from treating these writes as typing and feeding
        // the formatted text back into the placement.
        _syncingInputs = true;
        SyncField(_angleInput, angleDeg.ToString("0.###", CultureInfo.CurrentCulture), syncFocusedField);
        SyncField(_offsetInput, BodyNumberText.Format(_terrainOffset), syncFocusedField);
        // Rounded to 2 decimals for display only; _width keeps its full value.
        if (_widthInput != null) SyncField(_widthInput, BodyNumberText.Format(System.Math.Round(_width, 2)), syncFocusedField);
        if (_tiltInput != null) SyncField(_tiltInput, (_tilt * 180.0 / System.Math.PI).ToString("0.#", CultureInfo.CurrentCulture), syncFocusedField);
        _syncingInputs = false;
    }

    /// <summary>
    /// A focused field is left alone mid-edit unless <paramref name="syncFocused"/> is set;
    /// it is brought in line on Enter or when it loses focus.
    /// </summary>
    private static void SyncField(LineEdit? edit, string value, bool syncFocused)
    {
        if (edit == null || edit.Text == value) return;
        // Typed entry passes false, so the field being typed in is not rewritten with its own
        // reformatted value mid-edit.
        if (!syncFocused && edit.HasFocus()) return;
        edit.Text = value;
    }

    /// <summary>
    /// A structure's footprint is metres, but the view can be a long way off it - the same
    /// number in kilometres reads at the scale it is describing.
    /// </summary>
    private static string FormatMetres(double metres)
    {
        double magnitude = System.Math.Abs(metres);
        // Examples: 12,345 m shows as "12.3 km", 250.4 m as "250 m", and 42.37 m as "42.4 m".
        return magnitude >= 10000.0
            ? (metres / 1000.0).ToString("0.#", CultureInfo.CurrentCulture) + " km"
            : metres.ToString(magnitude >= 100.0 ? "0" : "0.#", CultureInfo.CurrentCulture) + " m";
    }

    // ---- structure geometry -------------------------------------------------------------

    /// <summary>Centre of the footprint's base, the point the angle radiates to. Metres, body-local.</summary>
    internal Vec2D Anchor()
    {
        double radius = _body.SurfaceRadiusAt(_angle) + _terrainOffset;
        // Example: a surface radius of 6,000 m at this angle plus an offset of 5 m puts the anchor
        // 6,005 m from the centre, in the angle's direction.
        return new Vec2D(System.Math.Cos(_angle) * radius, System.Math.Sin(_angle) * radius);
    }

    internal CelestialBody Body => _body;
    internal double Angle => _angle;
    internal double Width => _width;
    internal double Aspect => _aspect;
    internal Vec2D WorldOrigin => _view.Center;
    /// <summary>
    /// Zoom is pixels per metre, which is why screen distances are divided by it to get metres.
    /// </summary>
    internal double PxPerMetre => _view.Zoom;
    internal bool MarkerOnly => _markerOnly;

    /// <summary>
    /// Pan is left out, since it moves the view, not the structure.
    /// </summary>
    internal bool Grabbed => _drag is Drag.Move or Drag.Resize or Drag.Rotate;
    internal Handle ActiveHandle => _drag is Drag.Resize or Drag.Rotate ? _activeHandle : Handle.None;

    /// <summary>Can this structure be tilted? A landmark cannot - see <see cref="_markerOnly"/>.</summary>
    internal bool CanTilt => !_markerOnly;

    /// <summary>
    /// The drawn radius of a handle - larger on mobile, where fingers do the grabbing.
    /// </summary>
    internal static float HandleRadiusPx => AppTheme.IsMobile ? 9f : 6f;

    /// <summary>The tilt currently applied - read from here rather than reaching in for the field.</summary>
    internal double Tilt => _tilt;

    /// <summary>
    /// Structure-local offsets -> body-local world metres. <c>lx</c> runs along the surface and
    /// <c>ly</c> out from it, both turned by the tilt about <see cref="Anchor"/>, so the
    /// structure's base line <c>ly = 0</c> passes through the anchor however it is tilted.
    /// </summary>
    internal Vec2D LocalToWorld(double lx, double ly)
    {
        var (across, up) = Axes();
        return Anchor() + across * lx + up * ly;
    }

    // The inverse of LocalToWorld - used to turn a pointer position back into the structure's
    // own frame, for resizing and for hit testing.
    private (double X, double Y) WorldToLocal(Vec2D world)
    {
        var (across, up) = Axes();
        var delta = world - Anchor();
        // A plain dot product with each axis undoes LocalToWorld only because Axes returns
        // perpendicular unit vectors.
        return (delta.X * across.X + delta.Y * across.Y, delta.X * up.X + delta.Y * up.Y);
    }

    /// <summary>The local frame's along-surface and outward axes, turned by the tilt, as one pair of perpendicular unit vectors.</summary>
    private (Vec2D Across, Vec2D Up) Axes()
    {
        Vec2D tangent = new(System.Math.Sin(_angle), -System.Math.Cos(_angle));
        Vec2D radial = new(System.Math.Cos(_angle), System.Math.Sin(_angle));
        double cos = System.Math.Cos(_tilt), sin = System.Math.Sin(_tilt);
        // At tilt 0, across is the tangent and up is the outward radial. Both are the same
        // perpendicular unit pair turned by one angle, so for any tilt they stay unit length and
        // perpendicular. WorldToLocal relies on that.
        return (tangent * cos - radial * sin, tangent * sin + radial * cos);
    }

    // The rotate dot sits beyond the top edge's centre, along the tilted outward axis, a fixed
    // screen distance away whatever the zoom.
    private Vec2D RotateHandlePos()
    {
        var (_, up) = Axes();
        // Pixels divided by pixels per metre gives metres. 26 px at 2 px per metre is 13 m past
        // the top edge, which keeps the dot 26 px away on screen at every zoom.
        double aboveEdge = RotateHandleGapPx / _view.Zoom;
        return LocalToWorld(0.0, _width * _aspect) + up * aboveEdge;
    }

    // The position a given handle is drawn at right now - the corners and edge midpoints of the
    // structure's own tilted box.
    internal Vec2D HandlePos(Handle h)
    {
        double width = _width, height = _width * _aspect;
        return h switch
        {
            Handle.TopLeft => LocalToWorld(-width * 0.5, height),
            Handle.TopRight => LocalToWorld(width * 0.5, height),
            Handle.BottomLeft => LocalToWorld(-width * 0.5, 0.0),
            Handle.BottomRight => LocalToWorld(width * 0.5, 0.0),
            Handle.Left => LocalToWorld(-width * 0.5, height * 0.5),
            Handle.Right => LocalToWorld(width * 0.5, height * 0.5),
            Handle.Top => LocalToWorld(0.0, height),
            Handle.Bottom => LocalToWorld(0.0, 0.0),
            _ => Anchor(),
        };
    }

    // The corner handles resize both dimensions at once (aspect preserved); the middle ones
    // resize exactly one dimension, so half-height / half-width edits are still reachable
    // without typing.
    internal static bool IsCorner(Handle h) =>
        h is Handle.TopLeft or Handle.TopRight or Handle.BottomLeft or Handle.BottomRight;

    // ---- input -------------------------------------------------------------------------

    public override void _UnhandledInput(InputEvent ev)
    {
        // A mouse event emulated from a touch would handle the same press a second time.
        if (PointerInput.IsEmulatedMouse(ev)) return;
        switch (ev)
        {
            case InputEventMouseButton mb:
                HandleButton(mb);
                break;
            // Only a positive factor is used, since ZoomAt multiplies the zoom by it.
            case InputEventMagnifyGesture mg when mg.Factor > 0f:
                ZoomAt(mg.Position, mg.Factor);
                break;
            case InputEventPanGesture pan:
                // Delta.Y of 1 gives 1.25^-1 = 0.8, which zooms out; -1 gives 1.25.
                double factor = System.Math.Pow(WheelZoomStep, -pan.Delta.Y);
                // Factors within 0.0001 of 1 are dropped, skipping a full view update for a
                // gesture that barely moved.
                if (System.Math.Abs(factor - 1.0) > 0.0001) ZoomAt(pan.Position, factor);
                break;
            case InputEventScreenTouch st:
                HandleTouch(st);
                break;
            case InputEventScreenDrag sd:
                HandleTouchDrag(sd);
                break;
            case InputEventKey key when key.Pressed:
                HandleKey(key);
                break;
        }
    }

    public override void _Input(InputEvent ev)
    {
        // Cancel is caught here rather than in _UnhandledInput so it still leaves the editor
        // while a text field has focus and would otherwise swallow the key.
        if (!ev.IsActionPressed(CancelAction)) return;
        // Marked handled so nothing else acts on the same cancel press.
        GetViewport().SetInputAsHandled();
        QueueFree();
    }

    public override void _Process(double delta)
    {
        // Touch drags arrive as screen-drag events instead.
        if (_drag == Drag.None || _touches.Count > 0) return;
        var screen = GetViewport().GetMousePosition();
        // When Poll returns no position, the drag ends instead of following a pointer that is no
        // longer held.
        if (!_mouseDrag.Poll(screen).HasValue) { EndDrag(); return; }
        HandleDrag(screen);
    }

    public override void _Notification(int what)
    {
        // When the window or app loses focus mid-drag nothing sends the release, so the drag
        // is ended here.
        if (what is (int)NotificationWMWindowFocusOut or (int)NotificationApplicationFocusOut)
        {
            // Touches are cleared too, so a finger lifted while unfocused is not still counted on
            // return.
            EndDrag();
            _pinching = false;
            _touches.Clear();
        }
    }

    private void EndDrag()
    {
        bool wasDragging = _drag is Drag.Move or Drag.Resize;
        _drag = Drag.None;
        _activeHandle = Handle.None;
        _mouseDrag.End();
        if (wasDragging) _preview.Sync();
    }

    private void HandleButton(InputEventMouseButton mb)
    {
        // A wheel notch sends a press and a release, so acting on the press alone zooms once per
        // notch. Four notches in is 1.25^4 ≈ 2.44 times.
        if (mb.ButtonIndex == MouseButton.WheelUp && mb.Pressed) { ZoomAt(mb.Position, WheelZoomStep); return; }
        if (mb.ButtonIndex == MouseButton.WheelDown && mb.Pressed) { ZoomAt(mb.Position, 1.0 / WheelZoomStep); return; }
        if (mb.ButtonIndex is not (MouseButton.Left or MouseButton.Right or MouseButton.Middle)) return;

        // Releasing any of the three drag buttons ends the drag, whichever one started it.
        if (!mb.Pressed) { EndDrag(); return; }

        // LEFT grabs the structure or a handle, or pans from empty space; RIGHT and MIDDLE
        // always pan.
        if (mb.ButtonIndex == MouseButton.Left)
            BeginPointerDrag(mb.Position, mb.ShiftPressed);
        else
            BeginPan(mb.Position);
        // Begun after the drag kind is chosen, so the next _Process polls from this press.
        _mouseDrag.Begin(mb.Position);
    }

    private void BeginPointerDrag(Vector2 screen, bool freeMove)
    {
        var handle = HandleAtScreen(screen);
        if (handle != Handle.None)
        {
            // The top dot turns, every other handle resizes
            _drag = handle == Handle.Rotate ? Drag.Rotate : Drag.Resize;
            _snapTilt = freeMove;
            _activeHandle = handle;
            _handleLastScreen = screen;
            _handleGrabOffset = (handle == Handle.Rotate ? RotateHandlePos() : HandlePos(handle)) - ScreenToWorld(screen);
            _resizeStartHeight = _width * _aspect;
            _preview.Sync();
            return;
        }
        var world = ScreenToWorld(screen);
        if (PreviewContains(world, screen))
        {
            _drag = Drag.Move;
            _freeMove = freeMove && !_markerOnly;
            _grabOffset = Anchor() - world;
            _preview.Sync();
            return;
        }
        BeginPan(screen);
    }

    // Nearest handle within the grab radius, or none. A press nearer the structure's centre than
    // any handle grabs no handle, so the structure itself can still be moved.
    private Handle HandleAtScreen(Vector2 screen)
        => HandleAtScreen(screen, ViewportSize(), _touches.Count > 0);

    internal Handle HandleAtScreen(Vector2 screen, Vec2D viewportSize, bool touch)
    {
        Vector2 Project(Vec2D world)
        {
            var point = _view.WorldToScreen(world, viewportSize);
            return new Vector2((float)point.X, (float)point.Y);
        }

        Handle best = Handle.None;
        // The centre distance is the starting bar that every handle must beat. On a structure a
        // few pixels across, the centre is nearer than any handle, so the press moves it instead.
        double bestDistance = System.Math.Min(EditorHandleTargets.Radius(touch),
            Project(LocalToWorld(0.0, _width * _aspect * 0.5)).DistanceTo(screen));
        // The rotate dot is offered whenever the structure can be tilted at all.
        if (CanTilt)
        {
            float rotateDistance = Project(RotateHandlePos()).DistanceTo(screen);
            // Rotate is tested first and a handle must be strictly nearer to replace it, so on a
            // tie the rotate dot keeps the press.
            if (rotateDistance < bestDistance)
            {
                bestDistance = rotateDistance;
                best = Handle.Rotate;
            }
        }
        // A landmark or a composed preset stops here, so the only handle it can return is Rotate.
        if (!Resizable) return best;
        foreach (var h in AllHandles)
        {
            float d = Project(HandlePos(h)).DistanceTo(screen);
            if (d < bestDistance) { bestDistance = d; best = h; }
        }
        return best;
    }

    private void BeginPan(Vector2 screen)
    {
        _drag = Drag.Pan;
        _viewAtGrab = _view;
        _pointerAtGrab = screen;
    }

    private void HandleDrag(Vector2 screen)
    {
        switch (_drag)
        {
            case Drag.Pan:
                _view = _viewAtGrab.PanByScreenDelta(ToVec(screen - _pointerAtGrab));
                ApplyView();
                break;
            case Drag.Move:
                MoveAnchorTo(ScreenToWorld(screen) + _grabOffset, _freeMove);
                break;
            case Drag.Resize:
                // A repeat of the last position changes nothing.
                if (screen.IsEqualApprox(_handleLastScreen)) break;
                _handleLastScreen = screen;
                ResizeTo(ScreenToWorld(screen) + _handleGrabOffset);
                OnPlacementChanged();
                break;
            case Drag.Rotate:
                if (screen.IsEqualApprox(_handleLastScreen)) break;
                _handleLastScreen = screen;
                RotateTowards(ScreenToWorld(screen) + _handleGrabOffset);
                break;
        }
    }

    /// <summary>
    /// Tilts the structure so its up axis points from the anchor toward <paramref name="world"/>,
    /// measured against the surface's outward direction. Only the DIRECTION counts, so how far
    /// out the pointer is cannot change the answer.
    /// </summary>
    private void RotateTowards(Vec2D world)
    {
        var from = world - Anchor();

        // cross is the offset along the surface tangent (sin, -cos) and dot is the offset along
        // the outward radial. Atan2(cross, dot) is therefore the angle from outward toward the
        // tangent, the same sense Axes uses to turn the up axis. A pointer straight out gives 0,
        // and a pointer along the tangent gives +π/2.
        double cross = from.X * System.Math.Sin(_angle) - from.Y * System.Math.Cos(_angle);
        double dot = from.X * System.Math.Cos(_angle) + from.Y * System.Math.Sin(_angle);
        // Within 1e-6 m of the anchor the direction has no meaning, so the tilt is left as it was
        // rather than jumping to Atan2 of near-zero values.
        if (cross * cross + dot * dot < 1e-12) return;
        SetTilt(System.Math.Atan2(cross, dot), _snapTilt);
    }

    /// <summary>
    /// Sets the whole-structure tilt. With <c>snap</c> - Shift while dragging the rotate dot -
    /// it rounds to the nearest 15 degrees. Without it, anything within TiltLevelSnapRad of
    /// level is set exactly level.
    /// </summary>
    private void SetTilt(double tilt, bool snap)
    {
        tilt = Angles.WrapPi(tilt);
        // Example: a drag to 0.3 rad is 0.3 / (π/12) ≈ 1.15 steps. That rounds to 1 step and lands
        // on exactly 15 degrees.
        if (snap) tilt = System.Math.Round(tilt / TiltSnapRad) * TiltSnapRad;
        else if (System.Math.Abs(tilt) < TiltLevelSnapRad) tilt = 0.0;
        // Holds the stored tilt to ±π, the same range a typed tilt is allowed.
        _tilt = System.Math.Clamp(tilt, -System.Math.PI, System.Math.PI);
        OnPlacementChanged();
    }

    /// <summary>
    /// Slides the structure (and its anchor) along the surface, by TURNING the angle. The
    /// terrain offset is only changed when <paramref name="radial"/> is set, so a plain drag
    /// can never leave the structure floating above or buried in the terrain by accident.
    /// </summary>
    private void MoveAnchorTo(Vec2D target, bool radial)
    {
        // Atan2 returns (-π, π]. A drag across the negative x axis therefore jumps a full turn in
        // value but not in position.
        _angle = System.Math.Atan2(target.Y, target.X);   // raw - a single live drag spins freely
        if (radial)
        {
            // The offset is chosen so that the surface radius plus the offset equals the target's
            // distance from the centre. This puts the anchor at the pointer's height.
            _terrainOffset = target.Length - _body.SurfaceRadiusAt(_angle);
        }
        OnPlacementChanged();
    }

    private void HandleKey(InputEventKey key)
    {
        // 4 px plain, 40 px with Shift.
        float step = NudgePx * (key.ShiftPressed ? NudgeFastMultiplier : 1f);
        switch (key.Keycode)
        {
            // Steps along the surface by SCREEN pixels - "left" moves it toward the screen's
            // left edge. The view follows only once the structure has left it.
            case Key.Left:
            case Key.Right:
                float direction = key.Keycode == Key.Right ? 1f : -1f;
                var anchorScreen = WorldToScreen(Anchor());
                // Moving the anchor's screen point sideways and mapping it back gives a new
                // direction from the centre. radial: false keeps the offset, so only the angle
                // changes.
                MoveAnchorTo(ScreenToWorld(anchorScreen + new Vector2(direction * step, 0f)), radial: false);
                if (!StructureOnScreen()) FollowStructure();
                break;
            // step / zoom turns screen pixels into metres. At 4 px per metre a plain press raises
            // the offset by 1 m, and with Shift (40 px) by 10 m. Zoomed far out at 1e-5 px per
            // metre, one plain press is 400 km.
            case Key.Up: _terrainOffset += step / _view.Zoom; OnPlacementChanged(); break;
            case Key.Down: _terrainOffset -= step / _view.Zoom; OnPlacementChanged(); break;

            // Q / E tilt a degree either way; Shift steps 15 degrees and snaps to that grid.
            case Key.Q:
            case Key.E:
                // Returns before SetInputAsHandled, so Q and E stay unconsumed for a landmark.
                if (!CanTilt) return;
                double tiltStep = key.ShiftPressed ? TiltSnapRad : TiltLevelSnapRad;
                SetTilt(_tilt + (key.Keycode == Key.E ? tiltStep : -tiltStep), key.ShiftPressed);
                break;

            case Key.Equal:
            case Key.KpAdd: ZoomAtCentre(2.0); break;
            case Key.Minus:
            case Key.KpSubtract: ZoomAtCentre(0.5); break;
            case Key.F:
            case Key.Home: Recenter(); break;
            case Key.Enter:
            case Key.KpEnter: Confirm(); break;

            default: return;
        }
        // Consumed only when something above actually used it - otherwise an unrelated key
        // (an autorepeated modifier, say) would still have been eaten
        GetViewport().SetInputAsHandled();
    }

    private void ResizeTo(Vec2D world)
    {
        var (lx, ly) = WorldToLocal(world);
        double sx = System.Math.Abs(lx);
        double height = _width * _aspect;
        switch (_activeHandle)
        {
            case Handle.Left:
            case Handle.Right:
                // The box is centred on the anchor across the surface, so the pointer's distance
                // from the centre line is half the width: lx = -30 gives 60 m. The 1 m floor
                // matches the one the typed width uses.
                _width = System.Math.Max(1.0, sx * 2.0);
                // Example: width 40 m with aspect 0.5 (20 m tall) dragged out to 80 m gives aspect
                // 0.25, still 20 m tall.
                _aspect = height / _width;       // keep height constant while width changes
                break;
            case Handle.Top:
                // The base stays on the anchor, so the pointer's distance from the base line
                // becomes the new height, with a floor of 0.01 m.
                _aspect = System.Math.Max(0.01, System.Math.Abs(ly)) / _width;
                break;
            case Handle.Bottom:
                // Measured from the height at the press. A 20 m structure with the pointer 5 m
                // below its base (ly = -5) becomes 25 m tall.
                _aspect = System.Math.Max(0.01, _resizeStartHeight - ly) / _width;
                break;
            default:                              // corner - both at once
                // The aspect is untouched, so the height follows the width: aspect 0.5 dragged to
                // 60 m wide gives 30 m tall.
                _width = System.Math.Max(1.0, sx * 2.0);
                break;
        }
    }

    // ---- multi-touch --------------------------------------------------------------------
    //
    // Two fingers zoom and PAN; one finger grabs and drags (the mouse's left-button path -
    // same handles, same rotate dot), otherwise it pans from wherever it landed.

    private void HandleTouch(InputEventScreenTouch st)
    {
        // Touches are keyed by finger index in a SortedDictionary. TouchPair therefore always
        // reads the two lowest indices, and the pinch keeps measuring the same pair.
        if (st.Pressed) _touches[st.Index] = st.Position;
        else _touches.Remove(st.Index);

        if (_touches.Count >= 2)
        {
            // A second finger joining a one-handed grab cancels that grab rather than
            // letting it keep driving, so dropping back to one finger does not then
            // resume something it was no longer meant to be.
            EndDrag();
            _pinching = true;
            // Floored at 1 px so the ratio in HandleTouchDrag never divides by zero, even with
            // both touches on one point.
            _pinchStartSpread = System.Math.Max(1.0, TouchSpread());
            _pinchStartCentroid = TouchCentroid();
            _pinchStartView = _view;
        }
        else
        {
            _pinching = false;
            // A fresh single press takes the same grab test as the left mouse button. Touch has no
            // Shift, so it never lifts.
            if (st.Pressed && _touches.Count == 1)
                BeginPointerDrag(st.Position, freeMove: false);
            else if (_touches.Count == 1)
            {
                // The finger left after a pinch pans from where it now is; it does not grab
                // whatever is under it.
                foreach (var position in _touches.Values) { BeginPan(position); break; }
            }
            else EndDrag();
        }
    }

    private void HandleTouchDrag(InputEventScreenDrag sd)
    {
        // A drag from a finger not in _touches (for example after a focus loss cleared them) is
        // not added back here.
        if (_touches.ContainsKey(sd.Index)) _touches[sd.Index] = sd.Position;

        if (_pinching && _touches.Count >= 2)
        {
            // The ratio is taken against the start spread and applied to the view saved at the
            // start, so rounding does not build up across events. A spread going from 100 px to
            // 150 px zooms by 1.5.
            double ratio = System.Math.Max(1.0, TouchSpread()) / _pinchStartSpread;
            _view = _pinchStartView.ZoomBetween(
                ToVec(_pinchStartCentroid), ToVec(TouchCentroid()),
                ViewportSize(), ratio, MinZoom, MaxZoom);
            ApplyView();
        }
        else if (_drag != Drag.None)
            HandleDrag(sd.Position);
    }

    private (Vector2 A, Vector2 B) TouchPair()
    {
        Vector2? first = null; Vector2? second = null;
        foreach (var p in _touches.Values)
        {
            if (first == null) first = p; else { second = p; break; }
        }
        // With one touch, both ends are that touch, so the spread is 0 and the centroid is the
        // touch itself.
        return (first ?? Vector2.Zero, second ?? first ?? Vector2.Zero);
    }

    private double TouchSpread()
    {
        var (a, b) = TouchPair();
        return a.DistanceTo(b);
    }

    private Vector2 TouchCentroid()
    {
        var (a, b) = TouchPair();
        return (a + b) * 0.5f;
    }

    private bool PreviewContains(Vec2D world, Vector2 screen)
    {
        // Includes a margin of half a touch target, so a press just outside the
        // structure still reads as grabbing it rather than starting a pan
        var (lx, ly) = WorldToLocal(world);
        float minTouch = AppTheme.TouchMin(new Vector2(0, AppTheme.MinTouch)).Y;
        // Half the minimum touch size in pixels, turned into metres by the zoom. For example, a 44
        // px minimum at 4 px per metre gives 5.5 m of margin on every side of the box.
        double tolerance = minTouch * 0.5 / _view.Zoom;
        double height = _width * _aspect;
        if (System.Math.Abs(lx) <= _width * 0.5 + tolerance && ly >= -tolerance && ly <= height + tolerance)
            return true;
        // Measured in screen pixels, so a structure too small on screen to hit by its box can
        // still be grabbed at its centre.
        return screen.DistanceTo(WorldToScreen(LocalToWorld(0.0, height * 0.5))) <= minTouch * 0.5f;
    }

    // ---- dev hooks ---------------------------------------------------------------------
    //
    // Hooks for the automated harness to drive the view and the placement and read the state back.
    public void DevZoomAt(Vector2 screen, double factor) => ZoomAt(screen, factor);
    public void DevPan(Vector2 screenDelta)
    {
        _view = _view.PanByScreenDelta(ToVec(screenDelta));
        ApplyView();
    }
    public void DevMoveTo(double angle)
    {
        _angle = angle;
        OnPlacementChanged();
        FollowStructure();
    }
    public void DevRecenter() => Recenter();

    public string DevState()
    {
        var a = WorldToScreen(Anchor());
        // Invariant culture keeps the decimal point a dot in every locale, so the string stays
        // valid JSON.
        return $"{{\"angle\":{_angle.ToString(CultureInfo.InvariantCulture)}" +
               $",\"offset\":{_terrainOffset.ToString(CultureInfo.InvariantCulture)}" +
               $",\"zoom\":{_view.Zoom.ToString(CultureInfo.InvariantCulture)}" +
               $",\"rotation\":{_view.Rotation.ToString(CultureInfo.InvariantCulture)}" +
               $",\"anchorScreen\":[{a.X.ToString(CultureInfo.InvariantCulture)},{a.Y.ToString(CultureInfo.InvariantCulture)}]}}";
    }

    private enum Drag
    {
        None = 0,
        Move = 1,
        Resize = 2,
        Rotate = 3,
        Pan = 4,
    }

    internal enum Handle
    {
        None = 0,
        Rotate = 1,
        TopLeft = 2,
        TopRight = 3,
        BottomLeft = 4,
        BottomRight = 5,
        Left = 6,
        Right = 7,
        Top = 8,
        Bottom = 9,
    }
}
