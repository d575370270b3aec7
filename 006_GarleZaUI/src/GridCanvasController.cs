/*
 * Draws the builder canvas's open cargo bays, with their shaded interiors, their door halves
 * folded on the hinges and the decals split across those halves. OpenBayOf decides whether a
 * cargo-bay part counts as open. It caches the open-wall ids for one blueprint instance and
 * catalog generation, and drops any cohort that a drag preview is moving. OpenBayRect and
 * OpenBayRestBasis give each part a rect and a rest pose in bay-local space. SpriteMetresToCanvas
 * and CargoBayLayout's bay and flap transforms carry that space onto the canvas. Every draw sets
 * the target's transform matrix and then puts it back to identity. RefreshDecalProjection
 * re-projects decals and rebuilds their paint order only when the blueprint instance or the
 * catalog generation changes.
 */
using Godot;
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Core.Rocket.Decal;
using Decal = GarleZa.Core.Rocket.Decal.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;

namespace GarleZa.UI
{
    // The Builder's 2D grid canvas controller.
    internal sealed partial class GridCanvasController
    {
        /// <summary>
        /// _openBaySource and _openBayWallIds cache the open-wall id set for one blueprint
        /// instance. OpenBayOf rebuilds the set only when handed a different instance by reference,
        /// or when the part catalog generation has moved on.
        /// </summary>
        private GridBlueprint _openBaySource;
        private HashSet<string> _openBayWallIds;
        private const float PartsLayerOverscan = 0.4f;
        private int _dragPaintStamp;
        private GridBlueprint _blockCheckBlueprint;
        private GridBlueprint _blockCheckTopology;
        private bool _draggedPaintAsOneBlock;
        internal double DevPartsRecordMs;
        private bool _recordBakesPixels;
        private bool _recordCulled;
        internal static bool DevNoCarry;
        internal bool DevHoldCarry;
        private PartsLayerSettle _settle;
        private PartsLayerView _backdropView;
        private GridBlueprint _backdropBlueprint;
        private string _backdropFrame;
        private (Vec2D Center, double Radius)? _backdropReachCircle;
        private GridBlueprint _paintStepsSource;
        private GridBlueprint _paintStepsTopology;
        private IReadOnlyList<EngineSleeveResolver.Sleeve> _paintStepsSleeves;
        private object _paintStepsOrder;
        private GridBlueprint _overlayBodySource;
        private int _overlayBodyGeneration;
        private const float SizeArrowDesktopDiameter = 30f;
        private const float SizeArrowCaptionLineHeight = 1.3f;
        private const float SizeArrowHaloWidth = 1.5f;
        private const float SizeArrowChevronWidth = 2.5f;
        private const float SizeArrowChevronArm = 0.34f;
        private int _hoveredSizeArrow;
        private int _sizeArrowPress;
        private Vector2 _sizeArrowPressViewportPos;
        private double _sizeArrowSlopPx;
        private Rect2 _paintRect;
        private const float MousePickTolerancePx = 3f;
        private const double TouchShellYieldFraction = 0.5;
        private bool _externalMouseHeld;
        private bool _externalRightHeld;
        private const double CellMetresD = 0.2;
        private (double X, double Y) _fineGrabOffsetMetres;
        private List<FineRect> _fineMagnetTargets;
        private (double X, double Y) _partFreeResizeStartCentreMetres;
        private bool _partFreeResizeStartPrecise;
        private GridBlueprint _partFreeResizeStartBlueprint;
        private GridBlueprint _decalResizeStartBlueprint;
        private const double UnmovedHandlePixels = 0.25;
        private List<FineRect>? _ghostTargets;
        private (GridBlueprint bp, string? highlight, int zoomUnits, bool occluded, double massKey)? _ghostTargetsKey;
        private bool _framed;
        private (GridBlueprint bp, Vec2D axis, float overallScale, Vector2 offset, string cacheScope) _frameXfKey;
        private const ulong PartDoubleTapMs = 400UL;
        private string _lastPartTapId;
        private ulong _lastPartTapMs;
        private SectionGesture _sectionGesture;
        private bool _sectionMoved;
        private Vector2 _sectionPressPos;
        private float _sectionSlopPx;
        private double _turnDeltaDeg;
        private double _turnLastPointerRad;
        private double _turnAppliedDeg;
        private Vector2 _turnPivotPx;
        private Vec2D _turnPivotCells;
        private bool _turnCarriesGrid;
        private Vector2 _moveAppliedPx;
        private Vec2D _moveAppliedMetres;
        private const float TurnBoxPadPx = 6f;
        private (double X, double Y)? _turnPivotMetres;
        private string? _turnPivotOwner;
        private int _turnPivotCount;
        private const double TurnCoarseStepDeg = 15d;
        private const double TurnStraightenDeg = 2d;
        /// <summary>
        /// Evaluates to 34 pixels.
        /// </summary>
        private const float TurnKnobOffsetPx = 17f * 2f;
        private const float TurnKnobRadiusPx = 11f;
        private const float PivotRadiusPx = 6f;
        private const float PivotCenterSnapPx = 10f;
        private const float KnobMinClearancePx = 44f;

        private bool _pendingTransformFit;
        private Rect2 _transformFitFree;
        private GridBlueprint _importOutlineBlueprint;
        private GridBlueprint _importOutlineTopology;
        private EvaImportGroups _importOutlineGroups;
        private int _importOutlineCount;
        private int _importOutlineCatalog;
        private int _importOutlineAlpha;
        private const float ImportSelectionPadding = 3f;
        private WindowGlowRenderer? _windowGlow;
        private LampGlowRenderer? _lampGlow;
        private const float WindowGlowGain = 0.9f;
        private const ulong MultiTapMaxMs = 350UL;
        private const ulong DecalDoubleTapMs = 400UL;
        private string? _lastDecalTapId;
        private ulong _lastDecalTapMs;
        private bool _paintPointerDown;
        private bool _paintFromMouse;
        private bool _stylusSeen;
        private bool _multiTapArmed;
        private bool _multiTapMoved;
        private int _multiTapFingers;
        private ulong _multiTapStartMs;
        private Vector2 _multiTapFocal;
        private double _multiTapDistance;
        private (GridBlueprint bp, PartDef def, string frame, int generation, bool fine, bool fineMode, bool mirrored, double axisX, int rotation, bool flipped)? _paletteReachKey;
        private EvaDragReachConstraint? _paletteReachConstraint;
        private Vec2D _paletteReachOrigin;
        private bool _paletteResolvedFine;
        private const float PistonGhostDash = 6f;
        private const float PistonGhostAlpha = 0.85f;
        private readonly GridCanvas _host;

        internal BuilderController? Builder;

        public bool SnapshotMode;
        /// <summary>
        /// OpenBayState also uses this as the shade factor for inside views, so an exposed interior
        /// is drawn at 0.38 against 1 for an outer face.
        /// </summary>
        private const float OverlapPartAlpha = 0.38f;
        private const string WarpedRasterScope = "builder:";
        private const float ConnectionEdgePixels = 3.5f;
        private const float SelectionOutlinePixels = 2.5f;
        private const float DisconnectedEdgePixels = 3f;
        private const float DisconnectedEdgeMinPixels = 1f;
        private const float DisconnectedEdgeMaxCellFraction = 0.5f;

        public ShaderMaterial? GridMaterial;

        private Vector2 _drawSize;
        private int _drawDepth;
        private float _gridLastFineStep;
        private const double GridRevealSeconds = 0.75;
        private ulong? _gridRevealStartMs;
        private bool _gridRevealDone;
        private const double GridCloseSeconds = 0.6;
        private Action? _gridCloseDone;
        private ulong _gridCloseStartMs;
        private float _gridCloseFrom;
        private Vector3 _gridLastClip;
        private Vec2D _gridReachSeen;
        private double _gridReachRadiusSeen;
        private double _drawnMirrorAxis;
        private const double ReachRedrawCells = 0.05;
        /// <summary>
        /// The blueprint instance whose decals were last projected. RefreshDecalProjection compares
        /// it by reference, together with the catalog generation, to skip repeat projection.
        /// </summary>
        private GridBlueprint _decalProjectionSource;
        private GridBlueprint? _colliderOverlaySource;
        private GridBlueprint _aeroCentreSource;
        private (double X, double Y)? _aeroCentre;
        private GridBlueprint? _selectionOverlaySource;
        private (double X, double Y)? _selectionOverlayCom;
        private (double X, double Y)? _selectionOverlayAeroCentre;

        private const float DesktopPartDragAutoPanMaxPixelsPerSecond = 360f;
        private const float MobilePartDragAutoPanMaxPixelsPerSecond = 400f;
        private const double DesktopPartDragOutsideSpeedMultiplier = 3d;
        /// <summary>
        /// One fifteenth of a second, about 0.067 s.
        /// </summary>
        private const double PartDragAutoPanMaxDeltaSeconds = 1d / 15d;
        private const float EmptyMinZoom = 0.007f;
        private const float MinZoomCraftFraction = 0.25f;
        private GridBlueprint? _minZoomBlueprint;
        private Vector2 _minZoomSize;
        private const float MaxZoom = 48f;
        private const float ZoomStep = 1.15f;

        private Vec2D _panCells;
        private int _benchRemaining;
        private double _benchTotalMs;
        private double _benchMaxMs;
        private long _benchBytes;
        private double _benchFirstMs;
        private long _benchFirstBytes;
        private int _benchSamples;
        private bool _framingBlueprintLayout;
        private const int FrameSettleFrames = 3;
        private int _pendingFrameSettleFrames;
        private bool _pendingFrameInView;
        private bool _pendingFrameKeepsZoomCap;
        private IReadOnlySet<string>? _pendingFrameParts;
        private const float IssueFrameMarginFraction = 0.2f;
        private bool _pendingKeepSelectionInView;
        private GridBlueprint _deployPartsSource;
        private bool _deploySettled;
        private bool _cabinLightsSettled;
        private GridBlueprint _cabinLightsPartsSource;
        private const double CabinLightsFadeSeconds = 0.25;
        private Vector2? _hoverPos;
        private Vector2? _paletteDragHoverPos;
        private Vector2? _paletteDragPointerPos;
        private PartDef _paletteDragPart;
        private string? _paletteDragDecalAssetId;
        private (int rotation, bool mirrored) _paletteDragOrientation;
        private (GridBlueprint bp, GridPart weakest, GridPart replaced)? _palettePartTopologyPreview;
        private (GridBlueprint bp, string part, int zoomUnits, PartChoice chosen, long originXKey, long originYKey, long? originFineYKey, (int rotation, bool mirrored) orientation)? _palettePartTopologyKey;
        private (double originXKey, double originYKey, bool occluded, double? massKey)? _palettePartFineStamp;

        private bool _panning;
        private bool _panMoved;
        private Vector2 _panLast;
        private bool _movingPart;
        private GridBlueprint _partDragTopologyPreview;
        private bool _movingDecal;
        private GridBlueprint _decalDragStartBlueprint;
        private bool _resizingDecal;
        private bool _rotatingDecal;
        private bool _distortingDecal;
        private Dictionary<string, bool> _decalGestureAutoTargets;
        private int _distortCornerIndex;
        private Vector2 _distortStartLocal;
        private Transform2D _distortBasisStart;
        private int _distortRotationQuarter;
        private bool _distortMirrored;
        private Decal? _distortStartDecal;
        private Vector2 _distortStartCornerLocal;
        private RectGizmoHandle _decalResizeHandle;
        private (long X, long Y, long W, long H) _decalResizeStart;
        private (double W, double H, double X, double Y) _decalResizeStartF;
        private bool _decalResizeOriented;
        private Rect2 _decalResizeLocalRectStart;
        private Transform2D _decalResizeBasisStart;
        private Vector2 _decalResizeGrabOffset;
        private Vector2 _decalResizeGridCentreStart;
        private bool _decalResizeGroup;
        private int _decalGroupHx;
        private int _decalGroupHy;
        private (double X, double Y) _decalGroupPressCells;
        private double _decalRotateStartAngleDeg;
        private double _decalRotatePointerStartRad;
        private Vector2 _decalRotateCentre;

        private bool _resizingPartFree;
        private bool _distortingPart;
        private bool _scalingGroup;
        private int _groupScaleHx;
        private int _groupScaleHy;
        private (double X, double Y) _groupScalePressMetres;
        private int _partDistortCornerIndex;
        private Transform2D _partDistortBasisStart;
        private Vector2 _partDistortStartLocal;
        private Vector2 _partDistortStartCornerLocal;
        private RectGizmoHandle _partFreeResizeHandle;
        private double _partFreeResizeStartW;
        private double _partFreeResizeStartH;
        private long _partFreeResizeStartGridX;
        private long _partFreeResizeStartGridY;
        private long _partFreeResizeStartFootW;
        private long _partFreeResizeStartFootH;
        private int _partFreeResizeRotation;
        private Vector2 _partFreeResizeGrabOffset;
        private Transform2D _partFreeResizeBasisStart;
        private (long X, long Y) _movePrevCell;
        private (long X, long Y) _moveGrabOffset;
        private Vector2 _moveGrabOffsetF;
        private bool _moveUndoPushed;
        private bool _resizingTank;
        private float _resizeStartX;
        private int _resizeLastWidthIdx;
        private bool _lassoing;
        private bool _lassoMoved;
        private bool _lassoIsRight;
        private BuilderLassoMode _lassoMode;
        private Vector2 _lassoStart;
        private Vector2 _lassoCurrent;
        private GridBlueprint? _lassoBlueprint;
        private bool _pendingEmptyPress;
        private Vector2 _pendingEmptyPressPos;
        private ulong _pendingEmptyPressTickMs;
        private BuilderLassoMode? _pendingEmptyPressLasso;
        private const float LassoHoldMs = 250f;
        private const float ClickSlopPx = 6f;
        private string? _pendingPartPressId;
        private Vector2 _pendingPartPressPos;
        private double _pendingPartDragThresholdPx;
        private ulong _pendingPartPressTickMs;
        private bool _pendingPartMoved;
        private string? _pendingDecalPressId;
        private Vector2 _pendingDecalPressPos;
        private bool _pendingDecalMoved;
        private bool _pendingPartInfoShown;
        private const float LongPressMs = 400f;
        private bool _touchActive;
        private bool _touchPinching;
        private double _pinchStartDistance;
        private float _pinchStartZoom;
        private Vector2 _pinchLastFocal;
        private BuilderController.SelectionSnapshot _preTouchSelection;
        private bool _firstTouchSelected;

        private bool _desktopPartDragAutoPan;

        /// <summary>
        /// Starts as null! and must be assigned before any draw method here runs. Every open-bay
        /// draw sets its transform matrix first and resets it to identity after.
        /// </summary>
        private CanvasItem _drawTarget = null!;
        private GridCanvas.GridPartsLayer _partsLayer = null!;
        private GridCanvas.GridPartsLayer _backdrop = null!;
        private PreviewTopologyWorker _previewTopology = null!;
        private int _artworkGeneration;
        private GridCanvas.EngineFlashSprite _stagingGlow = null!;
        private double _stagingGlowPulse;
        private PartsLayerView _stagingGlowView;
        private bool _stagingGlowRecorded;
        private bool _stagingGlowDirty;
        private GridBlueprint? _stagingGlowBlueprint;
        private string? _stagingGlowFrame;

        // A part move hides the cohort while one of its members is dragged.
        private CargoBays.Cohort? OpenBayOf(GridBlueprint bp, GridPart p)
        {
            // Rebuild the cached wall set when the blueprint reference or the catalog generation
            // differs, so repeated calls within one draw pass over the same blueprint reuse a
            // single OpenWallIdsAtSpawn result.
            if (!ReferenceEquals(bp, _openBaySource)
                || _openBayCatalogGeneration != PartCatalog.Generation)
            {
                _openBaySource = bp;
                _openBayCatalogGeneration = PartCatalog.Generation;
                _openBayWallIds = CargoBayResolver.OpenWallIdsAtSpawn(bp);
            }

            // The != true test treats a null set and a missing id alike, so a part that is not an
            // open wall yields no cohort.
            if (_openBayWallIds?.Contains(p.InstanceId) != true)
            {
                return null;
            }

            var cohort = CargoBays.CohortContaining(bp, p.InstanceId);
            if (cohort == null)
            {
                return null;
            }
            // Without a drag delta the check is skipped, so a press that has not yet moved
            // anything leaves the bay open. With a delta, the loop stops at the first dragged
            // member. For example, dragging one wall of a three-wall bay makes this return null
            // for all three walls.
            if (_partDragPreview.HasDelta)
            {
                for (int i = 0; i < cohort.MemberIds.Count; i++)
                {
                    if (_partDragPreview.InstanceIds.Contains(cohort.MemberIds[i]))
                    {
                        return null;
                    }
                }
            }

            return cohort;
        }

        // The bay-local metres -> the position the canvas draws it at: zoom and pan, plus the
        // grid-span frame when the canvas is framed.
        private Transform2D SpriteMetresToCanvas()
        {
            // Dividing by the 0.2 constant multiplies the cell scale by five. With BasePxPerCell *
            // _zoom at 8 px, one bay-local unit spans 40 px.
            float scale = BasePxPerCell * _zoom / IssueFrameMarginFraction;
            // The translation places the bay-local origin where cell point (0, 0) lands on screen,
            // so pan follows from CellPointToScreen.
            var local = new Transform2D(new Vector2(scale, 0f), new Vector2(0f, scale), CellPointToScreen(Vector2.Zero));
            // Godot composes right to left, so the local scale and offset apply first and the
            // frame transform maps their result. Unframed, the local transform alone is returned.
            return _framed ? _frameXf * local : local;
        }

        // The part's structural width and height in metres, plus the bay-local origin of its rect.
        private static (float halfWidth, float halfHeight, float ax, float ay) OpenBayRect(
            GridPart p, PartDef def, CargoBays.Cohort cohort)
        {
            // The values returned as halfWidth and halfHeight are the full effective width and
            // height, and callers halve them themselves. A 2 by 3 part gives a centre at (ax + 1,
            // ay + 1.5).
            var (structuralWidth, structuralHeight) = PartOrientation.EffectiveMetres(def, p);
            float wHalf = (float)structuralWidth;
            float hHalf = (float)structuralHeight;
            // (ax, ay) is the rect's origin corner in bay-local space. Callers take left = ax, top
            // = ay and the centre as that corner plus half the size.
            var (ax, ay) = CargoBayLayout.BayRectOrigin(p, def, cohort.Rotation,
                wHalf, hHalf, 0d, 0d, IssueFrameMarginFraction);
            return (wHalf, hHalf, ax, ay);
        }

        // Every open cohort's exposed interior.
        private void DrawOpenBayInteriors(GridBlueprint bp, IReadOnlyDictionary<string, TankTaper> fairingTapers)
        {
            var parts = bp.Parts;
            int partCount = parts.Count;
            for (int i = 0; i < partCount; i++)
            {
                var p = parts[i];
                // Only cargo-bay fairings that are not hidden can show an interior. Parts whose
                // cohort is closed or being dragged, or whose definition does not resolve, are
                // skipped.
                if (!p.FairingIsCargoBay || PartHidden(p))
                    continue;
                var cohort = OpenBayOf(bp, p);
                if (cohort == null)
                    continue;
                var def = PartCatalog.Resolve(p);
                if (def == null)
                    continue;
                // SetFrame is called per part, and the single ClearFrame after the loop closes
                // whatever frame the last drawn part opened.
                SetFrame(p);

                var (hW, hH, ax, ay) = OpenBayRect(p, def, cohort);
                var cohR = cohort.Rotation;
                var wallTaper = CargoBayLayout.WallTaper(p, fairingTapers);
                // Interior alpha is the definition's body alpha scaled by the part's own opacity.
                // inside: true makes OpenBayState shade it at 0.38.
                var state = OpenBayState(p, BlueprintPartPainter.BodyAlpha(def) * PartOpacity(p),
                    wallTaper, inside: true);
                state.Mirrored = p.Mirrored;
                state.HideFairingCentreSeam = p.CargoBayHasSingleDoor;

                // The chain applies right to left. The rest basis centres and mirrors the part,
                // BayToCanvas turns it by the cohort rotation, and SpriteMetresToCanvas scales it
                // and adds zoom, pan and framing.
                _drawTarget.DrawSetTransformMatrix(SpriteMetresToCanvas()
                    * CargoBayLayout.BayToCanvas(cohR)
                    * OpenBayRestBasis(p, ax + hW * 0.5f, ay + hH * 0.5f));
                PartVisualRenderer.Draw(
                    _drawTarget,
                    BlueprintPartPainter.AuthoredRect(hW, hH), def, state);
                // Resetting to identity keeps the next part's draw, or any later draw on the same
                // target, from inheriting this bay's transform.
                _drawTarget.DrawSetTransformMatrix(Transform2D.Identity);
            }

            ClearFrame();
        }

        // The door halves folded on their hinges. A single door (or a part that is itself a half) folds
        // whole; a one-sided bay keeps its far half flat and folds the near one on the centre line.
        private void DrawOpenBayDoors(GridPart p, PartDef def, CargoBays.Cohort cohort, TankTaper wallTaper, float alpha)
        {
            // A half definition is drawn as is. A full fairing needs its half definition for the
            // two-flap paths, and without one nothing is drawn.
            bool halfView = FairingHalves.IsHalf(def);
            var halfDef = halfView ? def : FairingHalves.HalfDefOf(def);
            if (halfDef == null)
                return;
            // A null taper falls back to one derived from the part's corner offsets, so a warped
            // trapezoid still tapers its flaps.
            wallTaper ??= WarpTrapezoidTaper.ForShape(p.CornerOffsetsMetres);
            bool oneSided = IsOneSided(cohort);
            // Both width factors are taken at 1, the fully open setting. OneSideWidthFactor is
            // used for left- or right-door cohorts. A negative result means the flap has folded
            // past its hinge and shows its inside.
            float width = oneSided
                ? (float)CargoDoorGeometry.OneSideWidthFactor(1d)
                : (float)CargoDoorGeometry.WidthFactor(1d);
            var (hingeA, hingeB) = CargoBayLayout.BayHinges(cohort, 0d, 0d, IssueFrameMarginFraction);
            var (hW, hH, ax, ay) = OpenBayRect(p, def, cohort);
            float halfW = hW * 0.5f, centreY = ay + hH * 0.5f;
            float left = ax, centreLine = ax + halfW, top = ay;
            var bayPose = SpriteMetresToCanvas() * CargoBayLayout.BayToCanvas(cohort.Rotation);
            // The whole door hinges on one edge: hingeB when mirrored, hingeA otherwise. The full
            // definition is drawn centred on the rest basis with the centre seam hidden.
            if (p.CargoBayHasSingleDoor || halfView)
            {
                float hinge = p.Mirrored ? hingeB : hingeA;
                var state = OpenBayState(p, alpha, wallTaper, inside: width < 0f);
                state.Mirrored = p.Mirrored;
                state.HideFairingCentreSeam = true;
                _drawTarget.DrawSetTransformMatrix(bayPose
                    * CargoBayLayout.FlapTransform(hinge, width)
                    * OpenBayRestBasis(p, centreLine, centreY));
                PartVisualRenderer.Draw(_drawTarget,
                    new Rect2(-halfW, -hH * 0.5f, hW, hH), def, state);
                _drawTarget.DrawSetTransformMatrix(Transform2D.Identity);
                return;
            }

            // FlapTapers splits the wall taper into one taper per half, and the mirrored flag
            // decides which side receives which. With no wall taper, both halves draw untapered.
            TankTaper leftWallTaper = null, rightWallTaper = null;
            if (wallTaper != null)
                (leftWallTaper, rightWallTaper) = CargoBayLayout.FlapTapers(wallTaper, p.Mirrored);
            if (oneSided)
            {
                // In a one-sided bay, both halves hinge on the centre line. The far wall gets
                // width factor 1 and stays flat, while the near half gets the open width. For
                // example, unmirrored with the far wall on the right, the far half draws the right
                // texture half and the near half the left.
                float farCx = centreLine;
                bool farWallIsRight = !CargoBays.OneSideDoorOnBayRight(p);
                var leftRect = new Rect2(left, top, halfW, hH);
                var rightRect = new Rect2(farCx, top, halfW, hH);
                DrawOpenBayFlap(p, halfDef, bayPose,
                    farWallIsRight ? rightRect : leftRect,
                    farCx, 1f, !(farWallIsRight == p.Mirrored),
                    farWallIsRight ? rightWallTaper : leftWallTaper, alpha);
                DrawOpenBayFlap(p, halfDef, bayPose,
                    farWallIsRight ? leftRect : rightRect,
                    farCx, width, farWallIsRight == p.Mirrored,
                    farWallIsRight ? leftWallTaper : rightWallTaper, alpha);
                return;
            }

            // Two-door bays fold each half on its own outer hinge with the same width. The left
            // rect shows the right texture half only when mirrored, and the right rect shows it
            // otherwise.
            DrawOpenBayFlap(p, halfDef, bayPose, new Rect2(left, top, halfW, hH),
                hingeA, width, p.Mirrored, leftWallTaper, alpha);
            DrawOpenBayFlap(p, halfDef, bayPose, new Rect2(centreLine, top, halfW, hH),
                hingeB, width, !p.Mirrored, rightWallTaper, alpha);
        }

        /// <summary>
        /// Splits a part decal across the two halves of a one-sided, two-half bay. Single doors,
        /// half definitions and two-door shapes return without drawing, so the decal is not drawn
        /// here for those. The near half is folded by the deployed width and the far half stays at
        /// factor 1.
        /// </summary>
        private void DrawOpenBayDecal(GridPart p, PartDef def, CargoBays.Cohort cohort, PartDecal decal, TankTaper wallTaper, float alpha)
        {
            if (p.CargoBayHasSingleDoor || FairingHalves.IsHalf(def) || !IsOneSided(cohort))
                return;
            wallTaper ??= WarpTrapezoidTaper.ForShape(p.CornerOffsetsMetres);
            var (hW, hH, ax, ay) = OpenBayRect(p, def, cohort);
            // centreX is the bay's centre column and centreLine is its far edge at ax + hW. The
            // two halves therefore cover [ax, centreX] and [centreX, ax + hW], both hinged at
            // centreX.
            float centreX = ax + hW * 0.5f;
            float centreY = ay + hH * 0.5f;
            float centreLine = ax + hW;
            var rest = OpenBayRestBasis(p, centreX, centreY);
            var bayPose = SpriteMetresToCanvas() * CargoBayLayout.BayToCanvas(cohort.Rotation);
            float deployedWidth = (float)CargoDoorGeometry.OneSideWidthFactor(1d);
            bool farWallIsRight = !CargoBays.OneSideDoorOnBayRight(p);
            // A surface-shading profile is resolved only for decals that ask for it. Otherwise
            // null is passed through.
            var surface = decal.SurfaceShading ? PartVisualRenderer.ResolveSurfaceShading(def, p) : null;
            // The left half folds when the far wall is on the right and stays flat otherwise. The
            // next call mirrors that choice for the right half.
            DrawOpenBayDecalHalf(decal, def, wallTaper, alpha, surface, bayPose, rest,
                hW, hH, centreX, ax, centreX, ay,
                farWallIsRight ? deployedWidth : 1f);
            DrawOpenBayDecalHalf(decal, def, wallTaper, alpha, surface, bayPose, rest,
                hW, hH, centreX, centreX, centreLine, ay,
                farWallIsRight ? 1f : deployedWidth);
        }

        /// <summary>
        /// Draws one half of a decal clipped to that half's rect. The rect is expressed in the
        /// part's rest-local space so it matches the decal's own coordinates.
        /// </summary>
        private void DrawOpenBayDecalHalf(PartDecal decal, PartDef def, TankTaper wallTaper,
            float alpha, PartSurfaceShadingProfile surface, Transform2D pose,
            Transform2D rest, float w, float h, float hinge, float x0, float x1,
            float top, float widthFactor)
        {
            // The inverse of the rest basis maps bay-local corners back into part-local space,
            // undoing both the centre offset and any mirror.
            var restToLocal = rest.AffineInverse();
            var a = restToLocal * new Vector2(x0, top);
            var b = restToLocal * new Vector2(x1, top + h);
            // Min and Abs rebuild a positive rect because a mirror swaps the corners. With
            // mirrored, cx = 2, x0 = 1 and x1 = 2, the mapped X values are 1 and 0, giving a rect
            // at X 0 with width 1.
            var flapRect = new Rect2(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y),
                MathF.Abs(b.X - a.X), MathF.Abs(b.Y - a.Y));
            // The decal's transform is the bay pose, then the flap fold about the hinge, then the
            // rest basis. The part definition is passed as a clip shape only when the decal asks
            // to be clipped to the part.
            DecalDraw.DrawPartDecalClipped(_drawTarget, decal, w, h,
                pose * CargoBayLayout.FlapTransform(hinge, widthFactor) * rest,
                flapRect, alpha, surface,
                decal.ClipToPartShape ? def : null, wallTaper);
            _drawTarget.DrawSetTransformMatrix(Transform2D.Identity);
        }

        /// <summary>
        /// Draws one door flap in bay-local space. Unlike the whole-door path, no rest basis is
        /// applied, so flapRect is already positioned in the bay and the texture half is picked
        /// through the state flags.
        /// </summary>
        private void DrawOpenBayFlap(GridPart p, PartDef halfDef, Transform2D pose,
            Rect2 flapRect, float hinge, float widthFactor, bool rightHalf,
            TankTaper flapTaper, float alpha)
        {
            // A negative width factor means the flap has swung past its hinge, so its inside is
            // drawn and shaded.
            var state = OpenBayState(p, alpha, flapTaper, inside: widthFactor < 0f);
            state.RightTextureHalf = rightHalf;
            state.ReverseTextureHalf = p.Mirrored;
            // The flap transform folds about the given hinge before the bay pose carries it to the
            // canvas.
            _drawTarget.DrawSetTransformMatrix(pose * CargoBayLayout.FlapTransform(hinge, widthFactor));
            PartVisualRenderer.Draw(_drawTarget, flapRect, halfDef, state);
            _drawTarget.DrawSetTransformMatrix(Transform2D.Identity);
        }

        /// <summary>
        /// Negating the x axis mirrors the part horizontally about its own centre (cx, cy), and the
        /// y axis is left unchanged.
        /// </summary>
        private static Transform2D OpenBayRestBasis(GridPart p, float cx, float cy) => new(
            new Vector2(p.Mirrored ? -1f : 1f, 0f), new Vector2(0f, 1f), new Vector2(cx, cy));

        /// <summary>
        /// DrawOpenBayDoors uses this to choose the centre-hinged layout over the two-hinge layout.
        /// DrawOpenBayDecal uses it to draw decals only for one-sided bays.
        /// </summary>
        private static bool IsOneSided(CargoBays.Cohort cohort)
        {
            var shape = cohort.Shape;
            // Only the one-door shapes open on one side; every other shape folds both halves.
            return shape is CargoBays.BayShape.LeftDoor
                or CargoBays.BayShape.RightDoor;
        }

        // One open-bay render state, reset with this part's material and the given taper; an inside
        // view is shaded.
        private PartRenderState OpenBayState(GridPart p, float alpha, TankTaper taper, bool inside)
        {
            // The state is reset before the part's skin, styles, tint, taper and alpha are
            // written, so nothing set for an earlier flap, such as Mirrored or the texture-half
            // flags, carries over.
            var state = _openBayRenderState;
            state.Reset();
            state.SkinId = p.SkinId;
            state.BaseStyleId = p.BaseStyleId;
            state.MarkingStyleId = p.MarkingStyleId;
            state.SurfaceStyleId = p.SurfaceStyleId;
            state.TintRgb = p.TintRgb;
            state.TankTaper = taper;
            state.Alpha = alpha;
            state.InteriorView = inside;
            // Inside views are darkened by the 0.38 factor and outer faces keep full shade 1.
            state.Shade = inside ? OverlapPartAlpha : 1f;
            return state;
        }

        private void RefreshDecalProjection(GridBlueprint blueprint)
        {
            // Skips all work when the blueprint is the same instance and the catalog generation is
            // unchanged. A change to either one triggers re-projection.
            if (ReferenceEquals(_decalProjectionSource, blueprint)
                && _decalProjectionCatalogGeneration == PartCatalog.Generation)
            {
                return;
            }

            _decalProjectionSource = blueprint;
            _decalProjectionCatalogGeneration = PartCatalog.Generation;
            // Project fills both collections from the blueprint. The paint order is rebuilt right
            // after, so it always matches the latest projection.
            DecalBake.Project(blueprint, _projectedDecals, _unprojectedDecals);
            RebuildDecalPaintOrder(blueprint);
        }
    }
}
