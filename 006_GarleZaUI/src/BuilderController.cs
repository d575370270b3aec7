/*
 * Holds the builder screen's state as one part of a partial class. It declares layout constants in
 * pixels, metres, degrees, seconds and milliseconds. It keeps references to the Godot controls for
 * the top bar, palette, floating action buttons, inspector docks, toasts and paint tools. It also
 * keeps editing state for mirroring, group scaling, layer dragging, reach checks, funding and
 * staging previews. Many blueprint-typed fields sit next to values worked out from that blueprint,
 * so each value is stored beside the blueprint it goes with. The one method reads the current
 * selection and reports the ballast mass of the first selected part whose definition has ballast,
 * or null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Colony;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Core.Scripting;
using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.UI {
internal sealed partial class BuilderController
{
    private const float ExactMassFieldWidth = 120f;
    private const string EarthBodyId = "earth";
    private const string DefaultRocketName = "Untitled";
    private UiModal _leftOutPartsModal;
    private Button _chatButton;
    private Label _chatBadge;
    private ChatOverlay _chatOverlay;
    private GameSession _chatSession;
    private ColonyLaunchContext _colonyLaunch;
    private PanelContainer _colonyBanner;
    private HFlowContainer _colonyFlow;
    private Label _colonyNote;
    private Label _colonyRefusal;
    private BuilderStatReadout _colonySite;
    private BuilderStatReadout _colonyCrew;
    private GridBlueprint _colonyQuoteBlueprint;
    private ColonyLaunchQuote _colonyQuote;
    private const float ColonyNoteMinWidth = 240f;
    private PanelContainer _launchStatsContents;
    private Control _builderContextBar;
    private PanelContainer _categoryPanel;
    private DragScroll _categoryScroll;
    private GridContainer _categoryGrid;
    private bool _categoryBarOpen;
    private PaletteTab _categoryStripTab;
    private float _categoryStripScale;
    private float _categoryTileWidth;
    private float _categoryTileHeight;
    /// <summary>
    /// Starts palette ids for custom entries. It differs from ImportedPalettePrefix ("import:") in
    /// its first character, so an id can begin with at most one of the two prefixes.
    /// </summary>
    private const string CustomPalettePrefix = "custom:";

    /// <summary>
    /// Custom decals use category index 6 and imported decals use index 5 (ImportDecalCategory), so
    /// the two never share a decal category slot.
    /// </summary>
    private const int CustomDecalCategory = 6;
    private CustomDecalLibrary _customDecalLibrary;
    private Button _customSaveSelectionButton;
    private Task<CustomDecalLibrary> _customDecalLoad;
    private bool _customPaletteLoading;
    private Button _decalEditFab;
    private GridBlueprint _decalGroupScaleStart;
    /// <summary>
    /// The box is measured in grid cells, not metres. At CellMetres (0.2 m per cell), a WidthCells
    /// of 10 spans 2 metres.
    /// </summary>
    private (double CentreX, double CentreY, double WidthCells, double HeightCells) _decalGroupScaleBox;
    private bool _decalGroupScaleUndoPushed;
    internal const string ImportedPalettePrefix = "import:";
    private DecalLibrary _decalLibrary;
    private long _benchAlphaHitsStart;
    private long _benchAlphaMissesStart;
    private int _editBenchCanvasDraws;
    private int _editBenchLayerDraws;
    private Vector2? _editPoseDragEnd;
    private Vector2 _editPosePaletteEnd;
    private Button _embeddedBagKey;
    private Button _embeddedNewKey;
    private Button _embeddedWorldGridFab;
    private Label _embeddedTitle;
    private TextureRect _embeddedTitleIcon;
    private TextureRect _embeddedBagIcon;
    /// <summary>
    /// A nullable tuple starts as null, which stands for no title style recorded yet. It is
    /// distinct from any real (Wide, EllipsizedMin) pair.
    /// </summary>
    private (bool Wide, float EllipsizedMin)? _embeddedTitleStyle;
    private bool _adoptingEmbeddedExisting;

    internal const float EmbeddedPaletteCostHeight = 54f;

    private const float EmbeddedTitleWithNewMinWidth = 600f;

    /// <summary>
    /// Static, so one cost table is shared by every BuilderController instance rather than held per
    /// screen.
    /// </summary>
    private static EmbeddedPartCostTable _embeddedPartCosts;

    private MaterialBill? _embeddedStock;
    private IReadOnlyList<InventoryItem> _embeddedBagCounted;
    /// <summary>
    /// 1e-3 kg is one gram. Masses that differ by less than this count as the same.
    /// </summary>
    private const double EmbeddedReusableMassToleranceKg = 1e-3;
    private GridBlueprint _selectionPricedBlueprint;
    /// <summary>
    /// The selection is identified by an (Index, Count) pair stored next to
    /// _selectionPricedBlueprint, rather than by a list of instance ids.
    /// </summary>
    private (int Index, int Count) _selectionPricedKey;
    private (string PartId, MaterialBill Bill)? _selectionPrice;
    private PartDef _embeddedCarried;
    /// <summary>
    /// 0.4 metres is two grid cells at CellMetres of 0.2.
    /// </summary>
    private const double EmbeddedAttachSlackMetres = 0.4;
    private GridBlueprint _embeddedCheckedBlueprint;
    private Control _embeddedStripHost;
    private HBoxContainer _embeddedGaugeRow;
    private Label _embeddedNote;
    private EvaCostTag _embeddedCostTag;
    private EvaCostTag _embeddedBuildTag;
    private Label _embeddedBagName;
    private Control _embeddedBagSpacer;
    private GridBlueprint _embeddedPricedBlueprint;
    private (string CountedBy, IReadOnlyList<EmbeddedMaterial> Materials) _embeddedPrice;
    private const float EmbeddedBagKeyWidth = 144f;
    private const float EmbeddedBagKeyCompactWidth = 44f;
    private const float EmbeddedGaugeHeight = 58f;
    private const float EmbeddedGaugeCompactHeight = 68f;

    private const float EmbeddedGaugeWidth = 176f;

    private const float EmbeddedGaugeNarrowWidth = 144f;

    private const float EmbeddedNoteMinWidth = 160f;

    private const float EmbeddedBagIconSize = 52f;

    /// <summary>
    /// Internal, so other types in the same assembly can size their buttons to match. The touch
    /// size below adds 8 px to this 40 px side.
    /// </summary>
    internal const float FabSide = 40f;

    internal const float FabSideTouch = 48f;

    /// <summary>
    /// The tight side (36 px) is smaller than the mobile floor (44 px), which is in turn smaller
    /// than FabSideTouch (48 px).
    /// </summary>
    private const float FabSideTight = 36f;
    private const float FabSideMobileFloor = 44f;
    private const int FabIconSize = 20;
    private Button _precisionFab;
    private BuilderPrecisionLegend _precisionLegend;

    private MarginContainer _fabHost;
    private Button _fabOverflowButton;
    private UiModal _fabOverflowMenu;
    private PanelContainer _fabRail;

    private const float ShortCanvasHeight = 160f;
    private const int ShortCanvasTools = 3;

    private const float FabOverflowMenuWidth = 292f;
    /// <summary>
    /// The two limits use different units: 8 pixels on screen, and 0.1 metres in the rocket. The
    /// metre limit is half a 0.2 m grid cell.
    /// </summary>
    public const float MagnetThresholdPx = 8f;
    public const double MagnetMaxMetres = 0.1;
    /// <summary>
    /// 25.0 / 125.0 gives 0.2 metres per grid cell, so five cells make one metre.
    /// </summary>
    private const double CellMetres = 25.0 / 125.0;
    /// <summary>
    /// One million metres is 5,000,000 cells at 0.2 m per cell.
    /// </summary>
    private const double MirrorAxisReachMetres = 1e6;

    private string _activeFrameId;

    private Button _transformFab;
    private bool _transformMode;
    private bool _mirrorBeforeGroupEdit;
    private float _gridTiltRad;
    private Vector2 _gridTiltArea;

    private GridBlueprint _mirrorAnchorBlueprint;
    private string _mirrorAnchorFrame;
    private double _mirrorAnchorY;
    private bool _restoringBlueprint;

    private GridBlueprint _groupScaleStart;
    private Dictionary<string, GridPart> _groupScaleTwins;
    /// <summary>
    /// Uses the same cell-based box shape as _decalGroupScaleBox. Here it is paired with
    /// _groupScaleTwins, a dictionary of GridPart values keyed by string.
    /// </summary>
    private (double CentreX, double CentreY, double WidthCells, double HeightCells) _groupScaleBox;
    private bool _groupScaleUndoPushed;
    private bool _partDistortMode;

    private string _tutorialSizePartId;
    private PartChoice? _highlightPartChoice;

    /// <summary>
    /// 180 / π is about 57.2958. Multiplying a radian angle by it gives degrees, so 0.5 rad becomes
    /// about 28.65°.
    /// </summary>
    private const double HingeDegreesPerRadian = 180.0 / Math.PI;
    /// <summary>
    /// A 1° step is about 0.01745 rad once divided by HingeDegreesPerRadian.
    /// </summary>
    private const double HingeAngleStepDeg = 1.0;

    private const double HingeSpeedStepDeg = 0.5;
    /// <summary>
    /// The slider minimum of 1.0° is exactly two HingeSpeedStepDeg steps of 0.5°.
    /// </summary>
    private const double HingeSpeedSliderMinDeg = 1.0;

    private const float HingeAngleFieldWidth = 100f;

    private bool _movingLockedImportArt;

    private GridBlueprint _importPresenceBlueprint;
    private bool _importsPresent;
    private PartDef _partInfoDef;
    private string _partInfoInstanceId;
    private Control _partInfoSource;
    /// <summary>
    /// The ulong Frame sits beside the definition and instance id, so a recorded dismissal also
    /// carries a frame number.
    /// </summary>
    private (PartDef Def, string InstanceId, ulong Frame)? _partInfoRightDismissal;
    private const int InfoOverlayZIndex = 100;

    private const float CompactInfoKeyWidth = 108f;
    private const float RegularInfoKeyWidth = 96f;

    private (float Width, bool LandscapePhone, bool AccentSuppressed)? _inspectorBodyLayoutKey;
    private Action _refreshDecalSurfaceBody;
    private Action _refreshPartInfoBody;
    private Label _issuesChipIcon;
    private Label _issuesChipText;
    private MarginContainer _issuesChipPad;
    private string _issuesChipCompactText;

    private const float IssuesChipMobileHeight = 40f;
    private string _issuesChipInlineText;
    private float _issuesChipInlineRoom;
    private bool _issuesChipShowsInline;
    private HashSet<string> _issueHighlightIds;
    private GridBlueprint _issueHighlightBlueprint;
    private bool _issueHighlightIsError;
    private LaunchDamageReport _launchDamage;
    private GridBlueprint _launchDamageBlueprint;
    private HashSet<string> _launchDamageIds;

    /// <summary>
    /// FlashIssuesSeconds is in seconds. The int generation counter below is a separate value that
    /// counts flashes and holds no time.
    /// </summary>
    private const double FlashIssuesSeconds = 2.5;
    private int _flashIssuesGeneration;

    /// <summary>
    /// The resolution is held as exactly zero and declared as a double constant.
    /// </summary>
    private const double LaunchParameterInputResolution = 0.0;

    private bool _emptySharedLaunchPending;
    private const float LayersCardWidth = 380f;
    private const float LayerSettingsCardWidth = 360f;
    private const float LayersCardMinHeight = 180f;
    private const float LayersDockWidth = 420f;
    /// <summary>
    /// 400 ms, with a milliseconds type (ulong) to match _layerDragPressMs.
    /// </summary>
    private const ulong LayerRowHoldMs = 400;
    /// <summary>
    /// A step of 0.05 gives twenty steps per whole unit of opacity.
    /// </summary>
    private const double LayerOpacityStep = 0.05;
    /// <summary>
    /// 8 px of pointer slop, the same pixel figure as MagnetThresholdPx.
    /// </summary>
    private const float LayerRowDragSlop = 8f;
    private Button _layersFab;
    private UiModal _layersDialog;
    private UiModal _layerSettingsDialog;

    private BuilderInspectorDock _layersDock;
    private (Vec2D Point, float Scale)? _viewBeforeLayersDock;
    private VBoxContainer _layerRowsBox;
    private Label _layersEmpty;
    private Button _layersShowAll;
    private Button _layersMerge;
    private bool _layersCardFitHooked;
    private VBoxContainer _layersSelection;
    private Label _layersSelectionLabel;
    private Label _layersPlacementHint;
    private LayerRow _layerDrag;
    private int _layerDragFrom;
    private bool _layerDragLifted;
    private float _layerDragPressY;
    private float _layerDragPointerY;
    private float _layerDragLastPolledY;
    private bool _layerDragMotionSeen;
    private float _layerDragGrabOffset;
    private ulong _layerDragPressMs;
    private DragScroll _layerDragScroll;

    private const int NameTintPlain = 0;
    private const int NameTintHidden = 1;
    private const int NameTintSelected = 2;
    /// <summary>
    /// These are cost units, not row counts. A visible row costs 4 and a hidden row costs 1, so the
    /// first budget of 40 covers 10 visible rows or 40 hidden ones. Each later frame's budget of 16
    /// covers 4 visible rows, or for example 2 visible and 8 hidden.
    /// </summary>
    private const int SavedRowsFirstBudget = 40;
    private const int SavedRowsFrameBudget = 16;
    private const int VisibleRowCost = 4;
    private const int HiddenRowCost = 1;
    public const string DrawDecalAssetId = "custom_draw";
    /// <summary>
    /// 2L &lt;&lt; 26 is 134,217,728 bytes (128 MiB). The mobile figure 3L &lt;&lt; 24 is
    /// 50,331,648 bytes (48 MiB). Both are written with long literals, so the shifts are done in
    /// 64-bit arithmetic.
    /// </summary>
    private const long PaintHistoryBytesDesktop = 2L << 26;
    private const long PaintHistoryBytesMobile = 3L << 24;
    /// <summary>
    /// 1500 ms, in the same ulong millisecond form as _paintPrefsDirtySinceMs.
    /// </summary>
    private const ulong PaintPrefsFlushDelayMs = 1500;

    private BuilderPaintLayer _paint;
    private BuilderInspectorDock _brushStudioPopup;
    private VBoxContainer _brushStudioRoot;
    private bool _eyedropperArmed;
    private PaintTool _toolBeforeEyedropper;
    private GarleZa.Core.Rocket.Decal.Decal _editingDrawTemplate;
    private GridBlueprint _editStartBlueprint;
    private GridBlueprint _editLiftedBlueprint;
    private ulong _paintPrefsDirtySinceMs;
    /// <summary>
    /// 65,536 cells is, for example, a 256 × 256 drawing or a 512 × 128 one.
    /// </summary>
    private const long MaxEditableDrawingCells = 65536;
    private const float PaintKeySide = 40f;
    private const float PaintBrushChipWidth = 160f;
    private const float PaintSliderWidth = 112f;
    private PaintDockRefs _paintDock;
    private PanelContainer _paintBarHost;
    private Label _paintBarIcon;
    private Label _paintBarTitle;
    private Label _paintBarHint;
    private Control _paintBarPenRow;
    private Label _paintBarPenLabel;
    private Button _paintBarCloseButton;
    private Button _paintBarApplyButton;
    private Button _paintBarFillButton;
    private Button _paintBarDoneButton;
    /// <summary>
    /// A null key means no paint bar state has been recorded. A tuple that holds default values
    /// compares as a real key, so it is not the same as null.
    /// </summary>
    private (PaintTool Tool, int PenDiameter, bool CanSave, bool CanFill, bool HasSelection, bool Importing)? _paintBarKey;
    private bool _paintBarVisible;
    private PaintBarLayout _paintBarLayout;
    private int _decalCategoryBeforeDraw;

    private Control _paintFlyout;
    private Control _paintFlyoutPanel;
    private Control _paintFlyoutAnchor;
    private Rect2 _paintFlyoutAnchorRect;
    private Vector2 _paintFlyoutSize;

    private MarginContainer _paletteDockPad;
    private Button _tabsScrollBack;
    private Button _tabsScrollForward;
    private const float PaletteTabRevealMargin = 28f;
    private bool _revealActiveTabPending;
    private const string PaletteTabGroup = "builder-palette-tabs";

    private PaletteTab? _shownPaletteTab;
    private Tween _paletteFade;

    private Action _refreshSolidBurnPreview;

    private UiModal _partSearchModal;
    private Button _partSearchKey;
    private PartChoice? _foundPartId;
    private ulong _foundUntilMsec;
    private int _revealFoundTries;
    private int _revealFoundStableFrames;
    private (double CellX, double CellY, float Scale) _revealFoundLayout;
    private PartSearch.Index _partSearchIndex;
    /// <summary>
    /// A tuple key that mixes two counts with an object. Tuple equality compares the object field
    /// with its own Equals, which is reference equality unless that type overrides it.
    /// </summary>
    private (int Catalog, int Active, object Progression) _partSearchIndexKey;
    /// <summary>
    /// Together with RevealFoundStableFrames, the reveal gets at most 30 tries and needs 2 stable
    /// frames.
    /// </summary>
    private const int RevealFoundTryLimit = 30;
    private const int RevealFoundStableFrames = 2;
    private const double RevealFoundScrollSeconds = 0.22;
    private const float FindKeyPadding = 9f;
    private const float FindKeyGap = 6f;
    private const double PaletteCollapseSettleSeconds = 0.05;
    private const string SliderValueName = "SliderValue";
    private const float RowGapDesktop = 10f;
    private const float SliderValueWidth = 64f;
    private const float SliderCaptionWidth = 104f;
    private const int PairedToggleMaxChars = 16;
    private const double WinchGearStep = 0.5;
    private Action _refreshPistonLabels;
    /// <summary>
    /// 40 metres of slider track is 200 grid cells at 0.2 m per cell.
    /// </summary>
    private const double PistonSliderTrackMetres = 40.0;
    /// <summary>
    /// 5e-4 metres is half a millimetre, one four-hundredth of a 0.2 m cell.
    /// </summary>
    private const double PistonNoTravelMetres = 5e-4;
    private Dictionary<string, PistonLayout.ResizeHold> _pistonResizeHolds;

    private GridPart _sizeNeighbourPart;
    private int _sizeNeighbourGeneration;
    private ProgressionState _sizeNeighbourProgression;
    private PartDef _sizeNeighbourSmaller;
    private PartDef _sizeNeighbourLarger;

    private List<(string Selected, string Twin)> _decalDragTwinPairs;

    private HBoxContainer _fundingReadouts;
    private BuilderStatReadout _launchCostReadout;
    private BuilderStatReadout _remainingFundsReadout;

    private bool _trustedEmbeddedReach;

    private GridBlueprint _reachBlueprint;
    private Vec2D _reachCentre;
    private double _reachRadius;
    private HashSet<string> _reachableParts;
    private string _reachToast;
    private ulong _reachToastAt;

    private GridBlueprint _dragReachSource;
    private EvaDragReachConstraint _dragReachModel;
    private string _dragReachFrame;
    private bool _dragReachMirror;

    private bool _dragReachSection;

    private GridBlueprint _placementReachSource;
    private Vec2D _placementReachCentre;
    private double _placementReachRadius;
    private HashSet<string> _placementReachableParts;

    private GridBlueprint _farEditsBlueprint;
    private Vec2D _farEditsCentre;
    private EvaWorldWorkspace.FarEditCleanup _farEdits;

    private bool _recoveredRefitPending;
    private bool _recoveredRefitApplying;

    /// <summary>
    /// Fifteen seconds, as a double to match the other second-based constants here.
    /// </summary>
    private const double SharedRocketAnswerSeconds = 15.0;
    private const float StarSearchListHeight = 300f;
    private const float StarSearchListHeightShort = 190f;
    private const float StarSearchFieldHeight = 40f;
    private string _starBodiesSystemId;
    private IReadOnlyList<BodyDef> _starBodies;
    private SolarSystem _launchSystem;
    private IReadOnlyList<BodyDef> _launchSystemBodies;
    private SolarSystemScale _launchSystemScale;
    private StructureCatalog _balloonStructures;
    /// <summary>
    /// The key ties the catalog to a system id, a scale and an object index, stored together with
    /// _balloonStructures.
    /// </summary>
    private (string SystemId, SolarSystemScale Scale, object Index) _balloonStructuresKey;
    private bool _sasHoverBound;
    private const float DesktopLaunchStatWidth = 76f;
    private PanelContainer _statsPanel;
    private PanelContainer _selectionStatsPanel;
    private VBoxContainer _fabColumn;
    private VBoxContainer _selectionFabGroup;
    private VBoxContainer _alwaysFabGroup;
    private Button _deleteFab;
    private Button _undoFab;
    private Button _redoFab;
    private Button _stagingFab;
    private Button _mirrorFab;
    private Button _rotateFab;
    private Button _flipFab;
    private Button _flipVerticalFab;
    private Button _duplicateFab;
    private Button _partSettingsFab;
    private Button _decalSurfaceFab;
    private Button _decalSettingsFab;
    private bool _decalDistortMode;
    private BuilderInspectorDock _partSettingsPopup;
    private VBoxContainer _partSettingsPopupRoot;
    private ScrollContainer _partSettingsPopupScroll;
    private string _partSettingsPopupSelectionKey;
    private BuilderInspectorDock _decalSettingsPopup;
    private VBoxContainer _decalSettingsPopupRoot;
    private string _decalSettingsPopupSelectionKey;
    private BuilderInspectorDock _decalSurfacePopup;
    private string _decalSurfacePopupSelectionKey;
    private Godot.Node _partInfoPopup;
    private UiModal _styledInfoPanel;
    private StyledInfoPanelKind _styledInfoPanelKind;
    private MarginContainer _topBarSlot;
    private PanelContainer _topBar;
    private MarginContainer _topBarPad;
    private DragScroll _topBarScroll;
    private Button _backButton;
    private Button _loadButton;
    private Button _saveButton;
    private Button _automationButton;
    private Button _clearButton;
    private Button _rocketInfoButton;
    private Button _builderSettingsButton;
    private Button _topBarOverflow;
    private UiModal _topBarMenuPopup;
    /// <summary>
    /// Nullable, so null means no style recorded. Otherwise the key includes the four screen insets
    /// as a nested tuple and the UI scale. Tuple equality compares each member, so a change in any
    /// single inset makes a different key.
    /// </summary>
    private (bool IsCompact, bool IsPortrait, bool IsMobile, (int Left, int Top, int Right, int Bottom) Insets, float UiScale)? _topBarStyleKey;
    private FlightProgram _automationButtonProgram;
    private bool? _automationButtonArmedState;
    private Control _paletteDock;
    private DragScroll _tabsScroll;
    private ScrollContainer _paletteScroll;
    private Button _categoryButton;
    private Label _categoryIcon;
    private UiModal _categoryPopup;
    private VBoxContainer _selectionPanel;
    private BuilderInspectorDock _transformDock;
    private string _transformDockKey;
    private float _transformContentScale;
    private bool _closingTransformDockQuietly;
    private LineEdit _transformAngleEdit;
    private LineEdit _transformWidthEdit;
    private LineEdit _transformHeightEdit;
    private LineEdit _transformXEdit;
    private LineEdit _transformYEdit;
    private GridBlueprint _transformDisplayedBlueprint;
    private BuilderInspectorDock _inspectorDock;
    private int _inspectorKeyboardInset;

    private bool _undoCoalescing;

    private CraftBlueprint _clearRocketUndoEntry;
    private CraftBlueprint _clearRocketRedoEntry;
    private bool _undoCoalescedPushed;
    /// <summary>
    /// Readonly, so it can only be assigned in its declaration or a constructor. Every other member
    /// reaches the scene through this one reference.
    /// </summary>
    private readonly BuilderScene _host;
    private const int ImportDecalCategory = 5;
    private int _selectedDecalCategory;
    private const uint DefaultShapeTintArgb = 0xFFF2F1EC;
    private const float BuilderGuidanceLeftInset = 64f;
    private const float BuilderGuidanceRightInset = 64f;
    private const float BuilderGuidanceLandscapeWidth = 380f;
    private string _selectedInstanceId;
    private string _selectedDecalInstanceId;
    private IReadOnlyList<BodyDef> _homeBodies;
    private string _homeBodiesSystemId;
    private string _spawnStructureId;
    private OrbitSpawn _spawnOrbit;
    private BuilderHandoff.StarTeleportRequest _starTeleport;
    private string _careerLaunchStructureId;
    private int _instanceCounter;
    private int _decalCounter;
    private UiModal _waitingJourneyModal;

    /// <summary>
    /// The tuple holds the client together with a ulong reference and two flags, so a change in any
    /// of the four values makes a different shown state.
    /// </summary>
    private (SessionClient Client, ulong Ref, bool Present, bool Confirmed) _shownWaitingJourney;
    private SessionClient _resumingJourneyClient;
    private Texture2D _referenceImageTexture;
    private byte[] _referenceImagePngBytes;
    private Vector2I _referenceImagePixelSize;
    private double _referenceImageOffsetXCells;
    private double _referenceImageOffsetYCells;
    private bool _referenceImageAboveRocket;
    private double _referenceImageRotationDeg;
    private bool _referenceImageExplicitlyRemoved;
    /// <summary>
    /// Each step multiplies or divides the scale by 1.2, so three steps up give 1.2³ = 1.728 times.
    /// </summary>
    private const double ReferenceImageScaleStep = 1.2;
    private const double ReferenceImageOffsetStepCells = 1.0;
    private const int ReferenceImageOffsetCellDigits = 6;
    private const int ReferenceImageMeterDigits = 3;
    /// <summary>
    /// Opacity moves in steps of 0.1 between 0.0 and 1.0, which is ten steps from fully transparent
    /// to fully opaque.
    /// </summary>
    private const float ReferenceImageOpacityStep = 0.1f;
    private const float ReferenceImageMinOpacity = 0.0f;
    private const float ReferenceImageMaxOpacity = 1.0f;
    /// <summary>
    /// Four 90° steps make a full 360° turn.
    /// </summary>
    private const double ReferenceImageRotationStepDeg = 90.0;
    private const int ReferenceImageOpacityDigits = 4;
    private bool _storyMode;
    private bool _launchOnly;
    private bool _openedFromFlight;
    private string _activeMissionId;

    private TrainingHandoff.BuilderRequest _trainingRequest;

    private GuidanceOverlay _guidance;

    private string _builderGuidanceSavedBlueprintName;
    private string _builderGuidanceLoadedBlueprintName;
    private string _highlightPartId;
    private PaletteTab? _highlightTab;

    private string _savedSignature;
    /// <summary>
    /// Undo history depth is 100 entries.
    /// </summary>
    private const int UndoDepth = 100;
    private HistoryAction _heldHistoryAction;
    private bool _suppressUndoPress;
    private bool _suppressRedoPress;
    private bool _mirrorMode;

    private GridCanvas _canvas;
    private LineEdit _nameEdit;
    private Label _statsLabel;
    private BuilderStatReadout _launchTwrLabel;
    private BuilderStatReadout _launchMassLabel;
    private BuilderStatReadout _launchThrustLabel;
    private Button _sasCalibrationButton;
    private BuilderStatReadout _sasCalibrationReadout;
    private PanelContainer _launchStatsHost;
    private HBoxContainer _launchStatsRow;
    private CenterContainer _desktopStatsSlot;
    private Label _selectionStatsLabel;
    private Button _issuesLabel;
    private BoxContainer _palette;
    private BoxContainer _tabs;
    private Button _launchButton;
    private Button _spawnBodyButton;
    private bool _infoOpen;
    private FlightProgram _flightProgram;
    private PreservedFlightProgram _unreadableProgram;
    private StagingEditorPanel _stagingEditor;
    private UiModal _stagingDialog;
    private BuilderInspectorDock _stagingDock;
    private (Vec2D Point, float Scale)? _viewBeforeStagingDock;
    private int? _pinnedStatsStage;
    private double _sasCalibration;
    private SasCalibrationPanel _sasCalibrationPanel;
    private UiModal _sasCalibrationDialog;
    private GridBlueprint _stagingPreviewBlueprint;
    private List<StageSpec> _stagingPreviewStages;
    private StagingPreview.Outcome[] _stagingPreview;
    private CancellationTokenSource _stagingPreviewCancel;
    private GridBlueprint _stagingPreviewPendingBlueprint;
    private List<StageSpec> _stagingPreviewPendingStages;

    private Godot.MarginContainer _toastHost;
    private Godot.Tween _toastTween;
    /// <summary>
    /// Display time and fade are separate figures: 3.5 s shown and 0.4 s fade, or 3.9 s in total if
    /// the fade follows the display.
    /// </summary>
    private const double ToastSeconds = 3.5;
    private const double ToastFadeSeconds = 0.4;
    private Godot.Label _nameDisplay;
    /// <summary>
    /// Name field widths in pixels run from 96 to 280. The centred width of 190 lies between them.
    /// </summary>
    private const float NameEditMinWidth = 96f;
    private const float NameEditInset = 10f;
    private const float NameEditCompactInset = 4f;
    private const float NameEditMaxWidth = 280f;
    private const float NameEditCenteredWidth = 190f;
    private Godot.CenterContainer _issuesSlot;
    private Godot.HBoxContainer _topBarRow;
    private Godot.MarginContainer _launchInset;
    private Godot.Control _ruleSetup;
    private Godot.Control _ruleFile;
    private const float TopBarDividerAlpha = 0.18f;
    private bool _trainingDraftReady;
    private const float PaletteBaseHeight = 100f;
    private const float PaletteTabBaseHeight = 28f;
    private const float StatsBaseWidth = 260f;
    private const float PaletteDockBaseWidthPortrait = 68f;
    private const float PaletteTileBaseSize = 64f;
    private const float PaletteTileBaseWidthLandscape = 84f;
    private const float PaletteTileSeparationLandscape = 6f;
    private const float PaletteTabAreaHeightPortrait = 220f;
    private const float PaletteEdgeFadeTiles = 0.75f;
    private const float PaletteDropReachTiles = 0.5f;
    private const float PaletteTileCaptionBaseHeight = 24f;
    internal const int PaletteTileNameLines = 2;
    private const float PaletteTileBaseHeight = 88f;
    private const float PaletteCategoryKeyBaseWidth = 56f;
    /// <summary>
    /// At most 3 columns, against a base width of 460 px, is about 153 px per column before any
    /// scaling.
    /// </summary>
    private const int CategoryPopupMaxColumns = 3;
    private const float CategoryPopupBaseWidth = 460f;
    private const float CategoryPopupFitSlackPx = 2f;
    private bool _builtForPortrait;
    private bool _builtForLandscapePhone;
    private MarginContainer _rootMargin;
    private VBoxContainer _rootColumn;
    private HBoxContainer _middleRow;
    private VBoxContainer _canvasColumn;
    private Control _gridSurface;
    private Control _canvasHost;
    private Button _targetTabButton;
    private double _tabPulsePhase;
    /// <summary>
    /// A bool? starts as null, a third state that is neither true nor false.
    /// </summary>
    private bool? _processEnabled;
    private bool _needsFullRefresh;
    /// <summary>
    /// Static, so every BuilderController instance shares this tick value.
    /// </summary>
    private static long _lastRefreshLogTick;

    /// <summary>
    /// Scans _selectedInstanceIds in their iteration order and returns the current ballast mass of
    /// the first part whose definition has a Ballast entry. It returns null for an empty selection
    /// and also when no selected part has ballast. For example, with a selection of [a missing id,
    /// a tank without ballast, a ballast part, a second ballast part], the first two are skipped
    /// and the third part's mass is returned. The fourth part is never read.
    /// </summary>
    private double? SelectedBallastMassKg()
    {
        foreach (string instanceId in _selectedInstanceIds)
        {
            // An id that no longer resolves to a part gives null and is skipped, rather than
            // ending the scan.
            GridPart part = FindByInstanceId(instanceId);
            if (part is null)
                continue;
            PartDef def = PartCatalog.Resolve(part);
            // The null-conditional operator makes an unresolved definition look the same as one
            // without ballast, so both fall through to the next selected id.
            if (def?.Ballast is not null)
                return BallastMass.Current(part, def);
        }
        // Reached only when no selected part yielded a ballast mass, including when nothing is
        // selected.
        return null;
    }
}
} // namespace
