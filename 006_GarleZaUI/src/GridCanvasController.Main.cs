using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using Decal = GarleZa.Core.Rocket.Decal.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// The rest of the canvas controller whose other pieces use it: the view (zoom, pan, framing),
/// the per-frame caches the draws share, the redraw queues and the dev probes.
/// </summary>
internal sealed partial class GridCanvasController
{
    /// <summary>Pixels per cell at zoom 1: 32 px per cell is zoom 2.</summary>
    private const float BasePxPerCell = 16f;
    /// <summary>The editor's framing of the whole blueprint leaves this much of the free rect on each side.</summary>
    private const float BlueprintFrameMarginFraction = 0.15f;
    private float _zoom = 1f;
    private float _minZoom = EmptyMinZoom;
    /// <summary>The part drag in progress, seen by the draws by reference; it never writes the blueprint.</summary>
    private readonly BuilderPartDragPreview _partDragPreview = new();
    private readonly Dictionary<int, Vector2> _touchPoints = new();
    private readonly List<(int, Vector2)> _touchRebase = new();
    private int _touchIndex = -1;
    private int _externalTouch = -1;
    private PartsLayerState[] _layers = Array.Empty<PartsLayerState>();
    private Transform2D _sectionPreviewXf = Transform2D.Identity;
    private Transform2D _frameXf = Transform2D.Identity;
    private readonly Dictionary<string, Transform2D> _frameXfCache = new();
    private IReadOnlyList<DecalPainterOrder.Entry> _decalPaintOrder = Array.Empty<DecalPainterOrder.Entry>();
    private readonly Dictionary<string, List<PartDecal>> _projectedDecals = new();
    private readonly List<Decal> _unprojectedDecals = new();
    private int _decalProjectionCatalogGeneration = -1;
    private int _openBayCatalogGeneration = -1;
    private readonly PartRenderState _openBayRenderState = new();
    private readonly List<PaintStep> _paintSteps = new();
    private readonly List<BuilderPaintSequence.Pass> _paintPasses = new();
    private readonly List<GridPart> _paintEntryParts = new();
    private int _paintStepsGeneration = -1;
    private readonly HashSet<string> _partDragOverlapIds = new();
    private int _blockCheckGeneration = -1;
    private readonly Dictionary<string, double> _deployFractions = new();
    private readonly Dictionary<string, double> _cabinLightFractions = new();
    private readonly List<(GridPart, PartDef)> _deployParts = new();
    private int _deployPartsCatalogGeneration = -1;
    private readonly List<GridPart> _cabinLightsParts = new();
    private int _cabinLightsPartsCatalogGeneration = -1;
    private readonly HashSet<string> _deploySeenScratch = new();
    private readonly List<string> _deployPruneScratch = new();
    private readonly HashSet<string> _glowPartIds = new();
    private readonly Dictionary<string, GridCanvas.EngineFlashSprite> _engineFlashes = new();
    private readonly List<string> _engineFlashDone = new();
    private readonly HashSet<string> _partFeedbackIds = new();
    private readonly List<string> _stagingGlowIds = new();
    private readonly List<string> _stagingGlowScratch = new();
    private int _stagingGlowGeneration = -1;
    private double[] _distortStartOffsets = new double[8];
    private double[] _partDistortStartOffsets = new double[8];
    private readonly List<Vector2[]> _colliderOverlayPolys = new();
    private int _colliderOverlayGeneration = -1;
    private int _aeroCentreGeneration = -1;
    private string[] _selectionOverlayIds = Array.Empty<string>();
    private int _selectionOverlayGeneration = -1;
    private int _selectionOverlayCount = -1;
    private FramePose _selectionOverlayAeroGrid = FramePose.Identity;
    private FramePose _overlayBodyGrid = FramePose.Identity;
    private readonly Vector2[] _thrustArrow = new Vector2[3];
    private readonly Vector2[] _thrustArrowHalo = new Vector2[3];
    private static readonly Color AeroCentreMarker = AppTheme.Deck.Cyan;
    private static readonly Color CentreOfMassMarker = AppTheme.Deck.Amber;
    private Vector2 _lastHandledPointerPosition = new(float.NaN, float.NaN);
    private double _penPressure = 1.0;
    private bool _accumulatedInputWas;
    private string[] _palettePartTopologyReachIds = Array.Empty<string>();
    private readonly Dictionary<string, ImportOutline> _importOutlines = new();
    private readonly List<string> _importOutlineInvalidated = new();
    private readonly Dictionary<string, string[]> _importOutlineMembers = new();
    private Vector2 _gridLastPan;
    private float _gridLastPxPerCell;
    private Vector2 _gridLastSize;
    private float _gridLastRevealReach;
    private Vector4 _gridLastLiveTurn;

    internal GridCanvasController(GridCanvas host)
    {
        _host = host;
    }

    internal static Shader GridShader => GridShaderResource.Value;

    internal static Shader EvaGridShader => EvaGridShaderResource.Value;

    /// <summary>The canvas size; a draw reads the one size it began with, however deep it nests.</summary>
    private Vector2 Size => _drawDepth > 0 ? _drawSize : _host.Size;

    private void BeginDrawSize()
    {
        if (_drawDepth++ == 0) _drawSize = _host.Size;
    }

    private void EndDrawSize() => _drawDepth--;

    // ---- Zoom and pan ----

    /// <summary>The zoom floor: the craft may shrink to <see cref="MinZoomCraftFraction"/> of the
    /// canvas and no further (never above zoom 1); an empty blueprint allows
    /// <see cref="EmptyMinZoom"/>. Cached per blueprint and canvas size.</summary>
    private float MinZoom
    {
        get
        {
            GridBlueprint bp = Builder?.Blueprint;
            Vector2 size = Size;
            if (ReferenceEquals(bp, _minZoomBlueprint) && size == _minZoomSize) return _minZoom;
            _minZoomBlueprint = bp;
            _minZoomSize = size;
            _minZoom = EmptyMinZoom;
            if (bp != null && TryBlueprintCellBounds(out long minX, out long maxX, out long minY, out long maxY))
            {
                float span = Mathf.Max(Mathf.Max(maxX - minX, maxY - minY), 1f);
                float fit = Mathf.Min(size.X, size.Y) * MinZoomCraftFraction / span / BasePxPerCell;
                _minZoom = Mathf.Clamp(fit, EmptyMinZoom, 1f);
            }
            return _minZoom;
        }
    }

    private void PanByCells(double dx, double dy)
    {
        _panCells = new Vec2D(_panCells.X + dx, _panCells.Y + dy);
        QueuePanRedraw();
    }

    /// <summary>The view as pan (cells) and zoom; setting it clamps the zoom and redraws.</summary>
    internal (Vec2D Pan, float Zoom) ViewState
    {
        get => (_panCells, _zoom);
        set
        {
            _panCells = value.Pan;
            _zoom = Mathf.Clamp(value.Zoom, MinZoom, MaxZoom);
            QueuePanRedraw();
        }
    }

    /// <summary>Whole grid periods in cells: a power of ten of at least 1000 cells spanning at least
    /// 100 000 px, so every line spacing of the grid divides it and the float pan sent to the
    /// shader keeps sub-pixel precision.</summary>
    private static double GridShaderPanPeriod(float pxPerCell)
    {
        double cells = Math.Max(1000.0, 100000.0 / Math.Max(pxPerCell, 1e-6f));
        return Math.Pow(10.0, Math.Ceiling(Math.Log10(cells)));
    }

    internal void SyncGridShaderNow() => SyncGridShader(Size, BasePxPerCell * _zoom);

    // ---- Grid reveal and close (external world view) ----

    /// <summary>Fades the grid in over <see cref="GridRevealSeconds"/>, or out over
    /// <see cref="GridCloseSeconds"/> once a close began, then hands the close on.</summary>
    private void StepGridReveal()
    {
        ulong now = Time.GetTicksMsec();
        if (_gridCloseDone != null)
        {
            float t = (float)Math.Min(1.0, (now - _gridCloseStartMs) / 1000.0 / GridCloseSeconds);
            GridMaterial?.SetShaderParameter(SnReveal, _gridCloseFrom * (1f - t));
            if (t < 1f) return;
            Action done = _gridCloseDone;
            _gridCloseDone = null;
            done();
            return;
        }
        if (_gridRevealDone) return;
        _gridRevealStartMs ??= now;
        float reveal = GridRevealFraction(now);
        GridMaterial?.SetShaderParameter(SnReveal, reveal);
        _gridRevealDone = reveal >= 1f;
    }

    private float GridRevealFraction(ulong now) => _gridRevealDone ? 1f
        : _gridRevealStartMs is { } start ? (float)Math.Min(1.0, (now - start) / 1000.0 / GridRevealSeconds) : 0f;

    /// <summary>Dissolves the grid from where its reveal stands, then calls <paramref name="done"/>.</summary>
    internal void BeginGridClose(Action done)
    {
        if (GridMaterial is null) { done(); return; }
        ulong now = Time.GetTicksMsec();
        _gridCloseFrom = GridRevealFraction(now);
        _gridCloseStartMs = now;
        _gridCloseDone = done;
    }

    // ---- Framing ----

    public void RequestFrameBlueprintInView() => RequestFrameBlueprint(keepsZoomCap: false);

    /// <summary>Frames the blueprint without zooming in past the current zoom.</summary>
    public void RequestFrameBlueprintAtMostCurrentZoom() => RequestFrameBlueprint(keepsZoomCap: true);

    private void RequestFrameBlueprint(bool keepsZoomCap)
    {
        _pendingFrameInView = true;
        _pendingFrameKeepsZoomCap = keepsZoomCap;
        _pendingFrameSettleFrames = FrameSettleFrames;
        _framingBlueprintLayout = true;
    }

    /// <summary>A layout change while a blueprint frame is pending frames it again over the new free rect.</summary>
    internal void ReframePendingBlueprintForLayout()
    {
        if (!_framingBlueprintLayout) return;
        _pendingFrameInView = true;
        _pendingFrameSettleFrames = FrameSettleFrames;
    }

    private void FinishBlueprintLayoutFrame()
    {
        _framingBlueprintLayout = false;
        _pendingFrameInView = false;
    }

    /// <summary>Frames the whole blueprint over the free canvas rect each frame until the layout
    /// has settled for <see cref="FrameSettleFrames"/> frames.</summary>
    private void StepPendingFrameInView()
    {
        if (!_pendingFrameInView) return;
        Rect2 free = Builder.CanvasFreeGlobalRect;
        if (free.Size.X < 1f || free.Size.Y < 1f) return;
        FramePartsInView(free, BlueprintFrameMarginFraction, null,
            _pendingFrameKeepsZoomCap ? _zoom : MaxZoom);
        if (--_pendingFrameSettleFrames > 0) return;
        FinishBlueprintLayoutFrame();
    }

    public void RequestFramePartsInView(IReadOnlySet<string> instanceIds) => _pendingFrameParts = instanceIds;

    private void StepPendingFramePartsInView()
    {
        if (_pendingFrameParts is not { } only) return;
        Rect2 free = Builder.CanvasFreeGlobalRect;
        if (free.Size.X < 1f || free.Size.Y < 1f) return;
        _pendingFrameParts = null;
        if (only.Count > 0) FramePartsInView(free, IssueFrameMarginFraction, only, MaxZoom);
    }

    /// <summary>Frames the blueprint at once onto a canvas of <paramref name="pixelSize"/>.</summary>
    public void FrameBlueprintForSnapshot(Vector2 pixelSize, float marginFraction)
    {
        _pendingFrameInView = false;
        FramePartsInView(ToGlobal(new Rect2(Vector2.Zero, pixelSize)), marginFraction, null, MaxZoom);
    }

    /// <summary>Frames the blueprint at once onto a canvas of <paramref name="pixelSize"/> with the
    /// editor's own blueprint margin.</summary>
    public void FrameBlueprintForSnapshot(Vector2 pixelSize) =>
        FrameBlueprintForSnapshot(pixelSize, BlueprintFrameMarginFraction);

    // ---- Redraws ----

    /// <summary>Everything: the host, its backdrop and part layers, and the feedback nodes.</summary>
    internal void QueueRedrawAll()
    {
        ((CanvasItem)_host).QueueRedraw();
        _backdrop?.QueueRedraw();
        foreach (PartsLayerState layer in _layers) layer.Node.QueueRedraw();
        _stagingGlowDirty = true;
        QueueFeedbackRedraw();
    }

    /// <summary>The view moved: the host redraws and carries its layers; the feedback nodes are
    /// drawn in view coordinates, so they redraw too.</summary>
    private void QueuePanRedraw()
    {
        ((CanvasItem)_host).QueueRedraw();
        QueueFeedbackRedraw();
    }

    /// <summary>Only the overlay the host draws over the parts (gizmos, outlines, markers).</summary>
    private void QueueOverlayRedraw() => ((CanvasItem)_host).QueueRedraw();

    internal void QueueSelectionRedraw() => QueueOverlayRedraw();

    /// <summary>The overlay plus the guidance, issue and staging feedback on the parts.</summary>
    internal void QueueOverlayAndFeedbackRedraw()
    {
        QueueOverlayRedraw();
        _stagingGlowDirty = true;
        QueueFeedbackRedraw();
    }

    /// <summary>A drag moved: the host syncs the dragged layer; feedback follows the dragged parts.</summary>
    private void QueueDragRedraw()
    {
        ((CanvasItem)_host).QueueRedraw();
        QueueFeedbackRedraw();
    }

    private void QueueFeedbackRedraw()
    {
        foreach (GridCanvas.EngineFlashSprite flash in _engineFlashes.Values) flash.QueueRedraw();
        _stagingGlow?.QueueRedraw();
    }

    // ---- Drag tuning ----

    private static float PartDragClearancePixels => AppTheme.S(12f);

    private static float PartDragAutoPanEdgePixels => AppTheme.S(40f);

    private float PartDragAutoPanMaxPixelsPerSecond => _desktopPartDragAutoPan
        ? DesktopPartDragAutoPanMaxPixelsPerSecond : MobilePartDragAutoPanMaxPixelsPerSecond;

    // ---- Outlines ----

    /// <summary>Strokes the chosen local faces of a part (0 top, 1 right, 2 bottom, 3 left), limited
    /// to its attach reach. The tapered faces of a fairing stack are stroked only with
    /// <paramref name="includeTaper"/>; a warped part strokes the faces of its warped quad.</summary>
    private void DrawLocalFaceEdges(double gx, double gy, PartDef def, int rotation, bool mirrored,
        float width, PartFaces faces, Color colour, int? wCells = null, int? hCells = null,
        double? freeWidthMetres = null, double? freeHeightMetres = null, double freeAngleDeg = 0d,
        bool includeTaper = false, IReadOnlyList<double> cornerOffsets = null)
    {
        if (!includeTaper)
            for (int d = 0; d < 4; d++)
                if (VesselPartitioner.EffectiveLocalFace(def, d) == FaceKind.FairingStack)
                    faces &= ~PartFacesExtensions.OfLocalDir(d);
        if (faces == PartFaces.None) return;
        long w = BuilderController.FootprintCells(wCells, freeWidthMetres, BuilderController.WidthCells(def));
        long h = BuilderController.FootprintCells(hCells, freeHeightMetres, BuilderController.HeightCells(def));
        double baseW = freeWidthMetres ?? (wCells ?? BuilderController.WidthCells(def)) * CellMetresD;
        double baseH = freeHeightMetres ?? (hCells ?? BuilderController.HeightCells(def)) * CellMetresD;
        double theta = rotation * Math.PI * 0.5 + freeAngleDeg * Math.PI / 180.0;
        var (cx, cy) = CellRectCentre(gx, gy, rotation, w, h);
        PartScreenBasis basis = ExactOutlineBasis(cx, cy, theta, BasePxPerCell * _zoom / CellMetresD);
        if (PartWarp.HasWarp(cornerOffsets))
        {
            Vector2[] quad = WarpedPartRaster.LocalCorners(
                new Rect2((float)(-baseW * 0.5), (float)(-baseH * 0.5), (float)baseW, (float)baseH), cornerOffsets);
            double m = mirrored ? -1d : 1d;
            for (int d = 0; d < 4; d++)
            {
                if (!faces.HasLocalDir(d)) continue;
                Vector2 a = quad[d], b = quad[(d + 1) & 3];
                DrawExactSegment(basis, a.X * m, a.Y, b.X * m, b.Y, colour, width);
            }
            return;
        }
        DrawExactFaceEdges(basis, baseW, baseH, mirrored, faces, PartAttachReach.Of(def), colour, width);
    }

    /// <summary>The hull of a locked import group in craft metres at rest, with its standing
    /// parts and their tapers; cached until <see cref="RefreshImportOutlines"/> drops it.</summary>
    private ImportOutline ImportOutlineOf(EvaImportGroups.Group group)
    {
        if (_importOutlines.TryGetValue(group.Id, out ImportOutline cached)) return cached;
        GridBlueprint bp = Builder.Blueprint;
        GridBlueprint topology = PaintTopology(bp);
        var parts = new List<GridPart>();
        var tapers = new List<TankTaper>();
        var sink = new OutlineSink { points = new List<Vec2D>() };
        foreach (string id in ImportMembers(group))
        {
            GridPart p = bp.ByInstanceId(id);
            PartDef def = p == null ? null : PartCatalog.Resolve(p);
            if (def == null) continue;
            TankTaper taper = p.Warped ? null : PartVisualHit.TaperFor(topology, p, def);
            parts.Add(p);
            tapers.Add(taper);
            var (freeW, freeH) = FreeMetresOf(p, def);
            double w = freeW ?? def.Width, h = freeH ?? def.Height;
            var (centreX, centreY) = PartPlacement.CentreMetres(def, p);
            var part = new OutlinePart
            {
                p = p, frame = bp.PoseOf(p), turn = FramePose.Of(p.Rotation * 90.0 + p.FreeAngleDeg, 0, 0),
                centre = new Vec2D(centreX, centreY),
                taper = taper, w = w, h = h,
                sx = def.Width > 0 ? w / def.Width : 1d, sy = def.Height > 0 ? h / def.Height : 1d,
            };
            if (p.Warped)
            {
                foreach (Vector2 c in WarpedPartRaster.LocalCorners(
                             new Rect2((float)(-w * 0.5), (float)(-h * 0.5), (float)w, (float)h), p.CornerOffsetsMetres))
                    AddLocalPoint(new Vec2D(c.X, -c.Y), ref sink, ref part);
            }
            else if (taper == null && PartAlphaSilhouettes.Instance.TryGet(def) is { Count: > 2 } hull)
            {
                foreach (Vec2D point in hull)
                    AddLocalPoint(new Vec2D(point.X * part.sx, point.Y * part.sy), ref sink, ref part);
            }
            else
            {
                AddTaperedPoint(-w * 0.5, -h * 0.5, ref sink, ref part);
                AddTaperedPoint(w * 0.5, -h * 0.5, ref sink, ref part);
                AddTaperedPoint(w * 0.5, h * 0.5, ref sink, ref part);
                AddTaperedPoint(-w * 0.5, h * 0.5, ref sink, ref part);
            }
            // Deployed pieces reach past the body, so their corners join the hull too.
            if (def.Deploy is { } spec)
            {
                double fraction = _deployFractions.TryGetValue(p.InstanceId, out double animated)
                    ? animated : p.DeployedAtSpawn ? 1.0 : 0.0;
                foreach (DeployableGeometry.ResolvedPiece piece in DeployableGeometry.Resolve(spec, fraction))
                {
                    var art = new OutlinePiece { piece = piece };
                    AddPiecePoint(0, 0, ref sink, ref part, ref art);
                    AddPiecePoint(1, 0, ref sink, ref part, ref art);
                    AddPiecePoint(1, 1, ref sink, ref part, ref art);
                    AddPiecePoint(0, 1, ref sink, ref part, ref art);
                }
            }
        }
        var outline = new ImportOutline(parts.ToArray(), tapers.ToArray(),
            RockSilhouette.ConvexHull(sink.points).ToArray());
        _importOutlines[group.Id] = outline;
        return outline;
    }

    /// <summary>The points an import outline gathers.</summary>
    private struct OutlineSink
    {
        public List<Vec2D> points;
    }

    /// <summary>One member part of an import outline: its pose and its size in metres.</summary>
    private struct OutlinePart
    {
        public GridPart p;
        public FramePose frame;
        public FramePose turn;
        public Vec2D centre;
        public TankTaper taper;
        public double w, h, sx, sy;
    }

    /// <summary>One deployed piece of a member part.</summary>
    private struct OutlinePiece
    {
        public DeployableGeometry.ResolvedPiece piece;
    }

    /// <summary>Metres to screen pixels: the screen origin and the scale.</summary>
    private struct ScreenMapping
    {
        public Vec2D originPx;
        public double pxPerMetre;
    }

    // ---- Tutorial and bench lookups ----

    /// <summary>The global rect of a cell span, for a tutorial step's placement hint. The callers
    /// hand the span already turned by <paramref name="rotation"/> (PartOrientation.CellSize,
    /// RotatedCellSize), and CellRect turns the part's own sides by it, so an odd turn gives it the
    /// sides back in the part's own order.</summary>
    internal Rect2 GuidanceCellRect(long gridX, long gridY, PartDef def, int rotation, long widthCells, long heightCells)
    {
        var (ownWidth, ownHeight) = (rotation & 1) == 0 ? (widthCells, heightCells) : (heightCells, widthCells);
        return ToGlobal(CellRect(gridX, gridY, def, rotation, ownWidth, ownHeight));
    }

    /// <summary>The global rect a placed part draws in, or null when it is not on the blueprint.</summary>
    internal Rect2? GuidancePartRect(string instanceId)
    {
        GridPart part = Builder.Blueprint.ByInstanceId(instanceId);
        PartDef def = part == null ? null : PartCatalog.Resolve(part);
        if (def == null) return null;
        return ToGlobal(PartFrameXf(part) * PartDrawRect(part, def));
    }

    /// <summary>The placed part a tutorial step points at: the one of the step's part choice, else
    /// the first of its catalog id.</summary>
    internal GridPart FindGuidancePart(string catalogId, PartChoice? choice)
    {
        foreach (GridPart part in Builder.Blueprint.Parts)
            if (choice is { } picked ? PartChoice.From(part) == picked : part.CatalogId == catalogId)
                return part;
        return null;
    }

    // ---- Dev probes ----

    internal float DevMinZoom => MinZoom;

    internal float DevPixelsPerCell => BasePxPerCell * _zoom;

    /// <summary>The zoom that fits the whole blueprint in the canvas.</summary>
    internal float DevOverviewZoom
    {
        get
        {
            if (!TryBlueprintCellBounds(out long minX, out long maxX, out long minY, out long maxY)) return _zoom;
            float target = Mathf.Min(Size.X / Mathf.Max(maxX - minX, 1f), Size.Y / Mathf.Max(maxY - minY, 1f));
            return Mathf.Clamp(target / BasePxPerCell, MinZoom, MaxZoom);
        }
    }

    internal string DevViewText => string.Format(CultureInfo.InvariantCulture,
        "pan {0:0.###},{1:0.###} zoom {2:0.####} px/cell {3:0.##}", _panCells.X, _panCells.Y, _zoom, BasePxPerCell * _zoom);

    internal void DevSetZoom(float zoom)
    {
        _zoom = Mathf.Clamp(zoom, MinZoom, MaxZoom);
        QueuePanRedraw();
    }

    internal void DevZoomAround(Vector2 screenPos, float factor) => ZoomAround(screenPos, factor);

    internal void DevFocusCell(Vector2 cell, float zoom)
    {
        _panCells = new Vec2D(cell.X, cell.Y);
        DevSetZoom(zoom);
    }

    internal void DevFocusCellExact(double cellX, double cellY, double pxPerCell)
    {
        _panCells = new Vec2D(cellX, cellY);
        DevSetZoom((float)(pxPerCell / BasePxPerCell));
    }

    internal void PerfPan(Vector2 deltaCells) => PanByCells(deltaCells.X, deltaCells.Y);

    internal Vector2 DevCellToViewport(Vector2 cell) => _host.GetGlobalTransformWithCanvas() * CellPointToScreen(cell);

    internal string DevPartAt(Vector2 viewportPos)
        => PickPartAtScreen(_host.GetGlobalTransformWithCanvas().AffineInverse() * viewportPos)?.InstanceId;

    internal void DevBenchRepaint(int iterations)
    {
        _benchRemaining = Math.Max(0, iterations);
        _benchTotalMs = _benchMaxMs = _benchFirstMs = 0;
        _benchBytes = _benchFirstBytes = 0;
        _benchSamples = 0;
        QueueRedrawAll();
    }

    internal bool DevBenchRunning => _benchRemaining > 0;

    /// <summary>The last bench: mean and worst ms per repaint, KB per repaint, and the mean ms and
    /// KB without the first repaint.</summary>
    internal (double MsPerRepaint, double MaxMs, double KbPerRepaint, double SteadyMs, double SteadyKb) DevBenchResult()
    {
        int n = Math.Max(_benchSamples, 1);
        double ms = _benchTotalMs / n, kb = _benchBytes / 1024.0 / n;
        if (_benchSamples < 2) return (ms, _benchMaxMs, kb, ms, kb);
        return (ms, _benchMaxMs, kb, (_benchTotalMs - _benchFirstMs) / (_benchSamples - 1),
            (_benchBytes - _benchFirstBytes) / 1024.0 / (_benchSamples - 1));
    }

    private static readonly RectGizmoHandle[] ResizeHandles =
    {
        RectGizmoHandle.TopLeft, RectGizmoHandle.Top, RectGizmoHandle.TopRight, RectGizmoHandle.Right,
        RectGizmoHandle.BottomRight, RectGizmoHandle.Bottom, RectGizmoHandle.BottomLeft, RectGizmoHandle.Left,
    };

    /// <summary>Presses and releases every resize handle of the selected decal without moving,
    /// and prints whether the decal's rect changed.</summary>
    internal void DevProbeWarpedResizeNoMove()
    {
        foreach (RectGizmoHandle handle in ResizeHandles)
        {
            if (Builder.SelectedDecal() is not { } decal) { GD.Print("no decal selected"); return; }
            var before = (decal.GridX + decal.SubX, decal.GridY + decal.SubY, decal.GridEffW, decal.GridEffH);
            Vector2 at = DecalHandleScreen(decal, handle);
            HandleLeftPress(at);
            HandleLeftRelease(at);
            Decal now = Builder.SelectedDecal();
            var after = now == null ? before : (now.GridX + now.SubX, now.GridY + now.SubY, now.GridEffW, now.GridEffH);
            GD.Print(handle + (before == after ? ": unmoved" : ": MOVED " + before + " -> " + after));
        }
    }

    private Vector2 DecalHandleScreen(Decal decal, RectGizmoHandle handle)
    {
        TryDecalTransformGizmo(decal, out Rect2 localRect, out Transform2D basis);
        if (handle == RectGizmoHandle.None) return basis * localRect.GetCenter();
        return decal.Warped
            ? TransformRectGizmo.QuadHandlePosition(DecalWarpedGizmoCorners(decal, basis), handle)
            : basis * TransformRectGizmo.HandlePosition(localRect, handle);
    }

    /// <summary>Drags the selected decal's handle (its body for None) by a delta in cells, as a
    /// finger would; with <paramref name="tap"/> the finger lifts at the end.</summary>
    internal void DevDragDecal(RectGizmoHandle handle, Vector2 deltaCells, bool tap)
    {
        if (Builder.SelectedDecal() is not { } decal) return;
        Vector2 from = DecalHandleScreen(decal, handle);
        DevDrag(from, deltaCells, tap);
    }

    /// <summary>Drags the selected part's size handle by a delta in cells; true when the press
    /// began a resize.</summary>
    internal bool DevDragPartHandle(RectGizmoHandle handle, Vector2 deltaCells, bool tap)
    {
        if (!TryPartSizeGizmo(out Rect2 localRect, out Transform2D basis)) return false;
        Vector2 from = basis * TransformRectGizmo.HandlePosition(localRect, handle);
        HandleLeftPress(from);
        bool began = _resizingPartFree || _distortingPart || _resizingTank;
        DevDragFrom(from, deltaCells, tap);
        return began;
    }

    private void DevDrag(Vector2 from, Vector2 deltaCells, bool tap)
    {
        HandleLeftPress(from);
        DevDragFrom(from, deltaCells, tap);
    }

    private void DevDragFrom(Vector2 from, Vector2 deltaCells, bool tap)
    {
        float px = BasePxPerCell * _zoom;
        Vector2 to = from + new Vector2(deltaCells.X * px, -deltaCells.Y * px);
        HandlePointerMotion(to);
        if (tap) HandleLeftRelease(to);
    }

    /// <summary>A second finger lands and lifts: the pinch cancels the gesture in progress.</summary>
    internal void DevSecondFinger()
    {
        Vector2 centre = Size * 0.5f;
        _touchPoints[0] = centre;
        _touchPoints[1] = centre + new Vector2(AppTheme.S(80f), 0f);
        BeginTouchPinch();
        _touchPoints.Clear();
        _touchPinching = false;
        _touchIndex = -1;
    }
}
