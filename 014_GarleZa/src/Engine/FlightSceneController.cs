/*
 * Declares the flight controller's fields and tuning constants, which cover camera zoom and
 * framing limits, camera and map transitions, HUD widgets, touch and mouse input, EVA drafting,
 * connection status, and developer and performance probes. It also writes per-frame diagnostic
 * samples. RecordBugTraceFrame reads the active vessel's state, the camera, the simulator's warp
 * rate and, when a session client exists, that client's presentation correction and link figures.
 * It packs these with a set of status flags into a TraceFrame and appends the frame to the session
 * trace. MarkBugTraceMoment adds a labelled marker to the same trace and to the diagnostics log.
 * Both methods return at once unless the session is networked and has diagnostics.
 */
using Godot;
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Hud;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Engine.Structures;
using GarleZa.Net;
using GarleZa.Net.Diagnostics;
using GarleZa.Persistence;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Engine;

/// <summary>The flight scene's simulation owner.</summary>
internal sealed partial class FlightSceneController
{
    /// <summary>
    /// RecordBugTraceFrame logs this offset and subtracts it from the camera position, and it
    /// reports whatever remains as shake.
    /// </summary>
    private Vector2 _freeLookOffset;
    /// <summary>
    /// Float constants, at the single precision of Godot vectors. The double zoom constants below
    /// reach far lower: 1.05e-05 / 1e-14 is about 1.05e9, so DeepestEffectiveZoom sits roughly a
    /// billion times under this floor.
    /// </summary>
    private const float CameraZoomFloor = 1.05e-05f;
    private const float MaxCameraZoom = 5000f;
    /// <summary>
    /// The enter threshold of 1e-09 is half the exit threshold of 2e-09, so a zoom between the two
    /// equals neither constant.
    /// </summary>
    private const double StarfieldScreenSpaceEnterZoom = 1e-09;
    private const double StarfieldScreenSpaceExitZoom = 2e-09;
    private const double DeepestEffectiveZoom = 1e-14;
    /// <summary>
    /// 1e-11 is a thousand times DeepestEffectiveZoom.
    /// </summary>
    private const double MinFramingZoom = 1e-11;
    /// <summary>
    /// MaxPilotZoom and MaxLaunchFitZoom both equal MaxCameraZoom at 5000. MaxFocusFitZoom stops 25
    /// times lower, at 200.
    /// </summary>
    private const double MaxPilotZoom = 5000d;
    private const double MaxFocusFitZoom = 200d;
    private const double MaxLaunchFitZoom = 5000d;
    private const double FirstLessonLaunchPaddingMetres = 6d;
    private const double FirstLessonLaunchMaxZoom = 18d;
    /// <summary>
    /// Freezing below 64 px and resuming above 120 px leaves a 56 px band between the two
    /// thresholds.
    /// </summary>
    private const double OrientFreezeBelowPrimaryRadiusPx = 64d;
    private const double OrientResumeAbovePrimaryRadiusPx = 120d;
    /// <summary>
    /// RecordBugTraceFrame sets TraceFlags.OrientFrozen when either of these two flags is true.
    /// </summary>
    private bool _cameraOrientFrozen;
    private bool _cameraOrientFarFrozen;
    private const double FreeLookRocketPaddingMetres = 3d;
    private const double FreeLookEpsilonMetres = 0.05;
    private const double FreeLookRangeScale = 1.2;
    /// <summary>
    /// Both are fractions of the viewport: 0.6 for launch framing and 0.8 for focus framing.
    /// </summary>
    private const double LaunchFitViewportFraction = 0.6;
    private const double FocusFitViewportFraction = 0.8;
    private PlanetVisual _cameraTransitionSourceBodyVisual;
    private StructureSpawner _cameraTransitionSourceStructures;
    private CelestialBody _cameraTransitionSourceStructureBody;
    private Vec2D _cameraTransitionSourceStructureFocus;
    private PlanetVisual _mapSwitchRetainedSourceBodyVisual;
    private StructureSpawner _mapSwitchRetainedSourceStructures;
    private CelestialBody _mapSwitchRetainedSourceBody;
    /// <summary>
    /// Each trace frame samples its IsActive state as TraceFlags.CameraTransition.
    /// </summary>
    private FlightCameraTransition _cameraTransition;
    private Vessel _cameraTransitionSourceVessel;
    private Vec2D _cameraTransitionSourceOffset;
    private MapSwitchTransitionGate _mapSwitchTransitionGate;
    /// <summary>
    /// 25000 m, which is 25 km.
    /// </summary>
    private const double MapSwitchSurfaceWarmupAltitudeMetres = 25000d;
    private Vessel _mapSwitchTransitionSourceVessel;
    private Vec2D _mapSwitchTransitionSourceOffset;
    private CelestialBody _mapSwitchTransitionSourceFrameBody;
    private CelestialBody _mapSwitchTransitionSourcePrimary;
    private Vec2D _mapSwitchTransitionSourceFocus;
    private Vec2D _mapSwitchTransitionSourceVesselPosition;
    private VesselKind _mapSwitchTransitionSourceKind;
    private double _mapSwitchTransitionSourceZoom;
    private double _mapSwitchTransitionSourceRotation;
    /// <summary>
    /// Because the pair is nullable, null stays distinct from all four combinations of two bools.
    /// </summary>
    private (bool, bool)? _chatWindowBefore;
    /// <summary>
    /// Expressed in seconds and metres: 1.5 s, a 48 m margin and a 400 m maximum.
    /// </summary>
    private const double CoastPrefetchSeconds = 1.5;
    private const double CoastPrefetchMarginMetres = 48d;
    private const double CoastPrefetchMaximumMetres = 400d;
    private DepositGroundMarks _depositMarks;
    private Action<string, bool> _announceMine;
    private const int DepositMarksZIndex = 4;
    private const double FoundingCheckSeconds = 1d;
    /// <summary>
    /// These two are readonly, so the references are fixed once the constructor has run. _host
    /// supplies the viewport rectangle that centres the trace's screen coordinates.
    /// </summary>
    private readonly FlightScene _host;
    private readonly FlightStallLog _stallLog;
    private bool _stallSkipFrame;
    private CelestialBody _sceneFrameBody;
    private GameSession _session;
    private int _replicaRevision;
    private WorldState _world;
    private bool _loadFirstFrameMarked;
    private Simulator _sim;
    private Vessel _activeVessel;
    private Node2D _worldRoot;
    private Camera2D _camera;
    private PlanetVisual _planet;
    private StructureSpawner _structures;
    private StarfieldVisual _starfield;
    private Node2D _screenStarfield;
    private Control _worldFlares;
    private bool _starfieldInScreenSpace;
    private RopeTetherVisual _ropeVisual;
    private EngineVolumetricPlumeTrail _volumetricPlume;
    private LaserBoltVisual _laserBolts;
    private AtmosphericEntryFx _entryFx;
    private FlagField _flagField;
    private LooseRockField _looseRockField;
    private CanvasLayer _hudLayer;
    private TelemetryPanel _telemetry;
    private WarpHud _warpHud;
    private FlightControls _controls;
    private AstronautHud _astronautHud;
    private FindCraftHud _findCraftHud;
    private ControlRequestHud _controlRequestHud;
    private float _lastAstronautStripPx;
    private StageFuelHud _fuelHud;
    private BlackoutOverlay _blackoutOverlay;
    private StagingPanel _stagingPanel;
    private DockingIndicator _dockingIndicator;
    private MapView _mapView;
    private FuelTransferOverlay _fuelTransferOverlay;
    private PauseOverlay _pauseOverlay;
    private FlightGoalsOverlay _goalsOverlay;
    private Control _hudRoot;
    private bool _pauseMenuVisible;
    private bool _screenshotModeActive;
    private bool _mapScreenshotChromeHidden;
    private bool _starFlightChromeHidden;
    private Control _starFlightInputShield;
    private int _starFlightChromeChildren;
    private bool _returningToCareerHub;
    private SimEventsToast _toaster;
    private string _pendingLoadNotice;
    private AlertStack _alertStack;
    private MissionResultCard _missionCard;
    private GuidanceOverlay _guidanceOverlay;
    private ScriptStatusPanel _scriptStatusPanel;
    private BaseButton _pauseButton;
    private BaseButton _chatButton;
    private Label _chatBadge;
    private ChatOverlay _chatOverlay;
    private BaseButton _mapFilterButton;
    private BaseButton _mapGravityButton;
    private bool _mapGravityButtonShown;
    private MapGravityMenu _mapGravityMenu;
    private BaseButton _navCancelButton;
    private BaseButton _maneuverInfoButton;
    private DeckIconKey _manualNavButton;
    private ManualNavigationControls _manualNavigation;
    private SasAimControls _sasAim;
    private BaseButton _stationButton;
    private MapBodyFilterMenu _mapFilterMenu;
    private BaseButton _mapStarIndexButton;
    private bool _mapStarIndexButtonVisible;
    private UiModal _starIndexDialog;
    private StationManagerPanel _stationManagerPanel;
    private BaseButton _missionsButton;
    private BaseButton _scriptStatusButton;
    private MarginContainer _pauseButtonHost;
    private MarginContainer _telemetryHost;
    private MarginContainer _mobileInstrumentHost;
    private VBoxContainer _mobileInstrumentColumn;
    private HBoxContainer _mobileInstrumentRow;
    private VesselFlareVisual _vesselFlares;
    private BodyFlareVisual _bodyFlares;
    private TargetInfoPanel _targetPanel;
    private GravityAssistPanel _gravityAssistPanel;
    private MarginContainer _targetPanelHost;
    private HeatWarningPanel _heatWarnings;
    private HudWindowLayer _flightDeck;
    private HeatWarningPanel _deckHeatWarnings;
    private Control _desktopTopBar;
    private BaseButton _desktopMapButton;
    private AttitudeDial _headingCompass;
    private SasModeMenu _touchSasMenu;
    private bool _fullThrottleHeld;
    private bool _cutoffHeld;
    private bool _simModeDebugLog;
    private bool _activeVesselChangedThisFrame;
    /// <summary>
    /// 0.0666… s is exactly 1/15 s, about 66.7 ms.
    /// </summary>
    private const double MaxForegroundFrameDelta = 0.06666666666666667;
    /// <summary>
    /// 0.5 is one half.
    /// </summary>
    private const double SimulationFrameShare = 0.5;
    private double _displayRefreshHz;
    private Node2D _cameraFrame;
    private bool _viewTransformHooked;
    private Viewport _spriteResizeViewport;
    private Transform2D _appliedWorldTransform;
    private int _canvasLayerProbeFrames;
    private int _governorProbeFrames;
    private double _governorProbeSim;
    private double _governorProbeWall;
    /// <summary>
    /// 0.25 s is 3.75 times MaxForegroundFrameDelta.
    /// </summary>
    private const double DropFrameDelta = 0.25;
    /// <summary>
    /// At 0.8 per second, a change of 1.0 takes 1.25 s.
    /// </summary>
    private const double ThrottleRampPerSecond = 0.8;
    private bool _dropNextProcessFrame;
    private ulong _lastProcessTicksUsec;
    private string _saveName;
    private TrainingSession _trainingSession;
    private string _startStructureId;
    private GridBlueprint _launchBlueprint;
    private FlightProgram _launchProgram;
    private Func<WorldState> _debugRestartFactory;
    private WorldState _launchSnapshot;
    private Savegame _beforeLaunchSave;
    private FailureMenu _failureMenu;
    private bool _shutdownRequested;
    private double _engineShakePhase;
    /// <summary>
    /// RecordBugTraceFrame sets TraceFlags.Thrusting whenever this amplitude is above zero.
    /// </summary>
    private double _engineShakeAmplitudeMetres;
    /// <summary>
    /// At 6e-08 m per newton, 2.5 MN gives 6e-08 × 2,500,000 = 0.15 m, which equals
    /// MaxEngineShakeMetres. Attack is 45 ms and release 100 ms. The rest epsilon of 1e-05 m is a
    /// hundredth of a millimetre.
    /// </summary>
    private const double EngineShakeMetresPerNewton = 6e-08;
    private const double MaxEngineShakeMetres = 0.15;
    private const double EngineShakeAttackSeconds = 0.045;
    private const double EngineShakeReleaseSeconds = 0.1;
    private const double EngineShakeRestEpsilonMetres = 1e-05;
    private MultiplayerPresenceOverlay _presenceOverlay;
    private bool _deepSpaceProbeChecked;
    private bool _deepSpaceProbeOn;
    private bool _deepSpaceProbeHasLast;
    private double _deepSpaceProbeStart;
    private double _deepSpaceProbeLastTime;
    private int _deepSpaceProbePhase;
    private int _deepSpaceProbeFrames;
    private int _deepSpaceProbeRough;
    private double _deepSpaceProbeWorst;
    private double _deepSpaceProbeTravel;
    private double _deepSpaceProbeDrawnWorst;
    private Vec2D _deepSpaceProbeLastGap;
    private Vec2D _deepSpaceProbeLastRelative;
    private Vec2D _deepSpaceProbeLastPlainGap;
    private double _deepSpaceProbePlainWorst;
    private int _deepSpaceProbePlainRough;
    private int _devStagesToFire;
    private int _devStageCooldownFrames;
    private int _perfZoomSweepFrame;
    private int _perfMapToggleFrame;
    private int _perfMapToggleLogFrames;
    private int _devStagePressFrames;
    /// <summary>
    /// The first repeat comes after 0.4 s and later ones every 0.12 s, about 8.3 per second.
    /// </summary>
    private const double LaserRepeatDelaySeconds = 0.4;
    private const double LaserRepeatIntervalSeconds = 0.12;
    private bool _devHoldSimulation;
    private bool _devFreeLookUnclamped;
    private const double MoonAscentShotClimbMps = 250d;
    private bool _devHoldActive;
    private double _devWigglePeriod;
    private double _devWiggleClimb;
    private double _devWiggleClock;
    private double _devWiggleSpin;
    private double _devRcsX;
    private double _devRcsY;
    private double _devYaw;
    private double _devThrottle;
    private bool _devEngineWanted;
    private bool _devHoldQueued;
    private double _devHoldStartSimTime;
    private double _devQRcsX;
    private double _devQRcsY;
    private double _devQYaw;
    private double _devQThrottle;
    private bool _devQEngineWanted;
    private bool _devBombQueued;
    private double _devBombAtSimTime;
    private bool _devDrillQueued;
    private double _devDrillAtSimTime;
    /// <summary>
    /// 450 ms, stored as ulong to match the millisecond fields _holdStartMs and
    /// _lastScreenshotTapMsec.
    /// </summary>
    private const ulong EngineHoldMs = 450UL;
    private bool _holdArmed;
    private bool _holdFired;
    private Vector2 _holdScreen;
    private ulong _holdStartMs;
    private BuilderScene _evaWorkspace;
    private BuilderScene _evaClosingWorkspace;
    private GridBlueprint _evaDraft;
    private string _evaDraftSuit;
    private EvaAimAnchor _evaDraftAnchor;
    private EvaDriftFrame _evaDraftDrift;
    private double _evaDraftAnchorAngle;
    private double _evaDraftRiderAngle;
    private bool _evaDraftWaiting;
    private string _evaDraftError;
    private Node _evaControlsParent;
    private int _evaControlsIndex;
    private Node _evaCameraReturnParent;
    private int _evaCameraReturnIndex;
    private PreciseVec2 _evaSuitLastPosition;
    private Vec2D _evaSuitLastVelocity;
    private double _evaSuitLastTime;
    private double _evaDraftRefreshAt;
    private EvaBuiltOutlines _evaBuiltOutlines;
    private string _evaDraftBodyId;
    /// <summary>
    /// All three are small tolerances: 3 reaches, 1e-05, and 0.0001 m, which is a tenth of a
    /// millimetre.
    /// </summary>
    private const double EvaDraftStaleReaches = 3d;
    private const double EvaGridAlignEpsilon = 1e-05;
    private const double EvaFollowToleranceMetres = 0.0001;
    private bool _evaWorkspaceOpening;
    private const double EvaEditViewMetres = 14d;
    private Node2D _evaGridLayer;
    private ColorRect _evaGridRect;
    private GridBlueprint _evaFarEditsSource;
    private EvaWorldWorkspace _evaFarEditsWorkspace;
    private Vec2D _evaFarEditsCentre;
    private EvaWorldWorkspace.FarEditCleanup _evaFarEdits;
    /// <summary>
    /// The step of 0.01 m is one centimetre, and the requote distance of 0.25 m is 25 of those
    /// steps.
    /// </summary>
    private const double EvaFarEditsStepMetres = 0.01;
    private int _evaFarRemovedShown;
    private const double EvaRequoteMoveMetres = 0.25;
    private bool _evaOutlinesShown;
    private Vec2D _evaRiderLastOrigin;
    private const double EvaRequoteSeconds = 5d;
    private Vec2D _evaQuotedSuitAt;
    private int _evaQuotedVesselCount;
    private double _evaQuotedAt;
    private bool _evaUnclipWhenClear;
    private GridBlueprint _evaBagDraftSource;
    private IReadOnlyList<InventoryItem> _evaBagRealSource;
    private GridBlueprint _evaQuoteSource;
    private EvaDraftConstruction.DraftQuote _evaQuote;
    private UiModal _evaDiscardModal;
    private UiModal _evaConfirmDiscardModal;
    private Action _evaConfirmDiscardAction;
    private ColorRect _nukeFlashRect;
    private double _nukeFlashStrength;
    private bool _nukeFlashAtmospheric;
    private double _nukeShakePeakPx;
    /// <summary>
    /// Both distance limits are 60000 m, or 60 km. At most 8 explosion effects are named as live.
    /// </summary>
    private const double ConventionalBlastFxSpeed = 300d;
    private const int MaxLiveExplosionEffects = 8;
    private const double WorldOneShotAudioMaxDistanceMetres = 60000d;
    private const double ShatterFxMaxDistanceMetres = 60000d;
    private const double WeaponHitFxImpactSpeed = 120d;
    private const double BoltHitFxSpanMetres = 2.5;
    private const double BeamHitFxSpanMetres = 5d;
    private OrbitSummarySampler _hudWarpOrbit;
    private RendezvousSummarySampler _hudWarpRendezvous;
    private bool _freeCam;
    private CelestialBody _freeCamBody;
    private PreciseVec2 _freeCamFocus;
    private bool _freeCamRidesCraft;
    private Vec2D _freeCamCraftOffset;
    private Vessel _freeCamVessel;
    private double _freeCamLockedZoom;
    private bool _freeCamLeftCraft;
    private double _freeCamCraftDistance;
    private FindCraftHud _freeCamReturnHud;
    private DeckIconKey _topStripFreeCamKey;
    private DeckIconKey _topStripNoUiKey;
    private bool _topStripFreeCamKeyLit;
    private MapFocusGlide _freeCamReturn;
    private Vec2D _freeCamReturnOffset;
    private double _freeCamReturnStartRotation;
    private double _freeCamReturnTurn;
    private const double GuidanceMarkerMinVesselApparentPx = 40d;
    private const double GuidanceMarkerMaxVesselApparentPx = 180d;
    /// <summary>
    /// This is a value tuple, so it equals a newly built tuple only when all six elements match. A
    /// different vessel, blueprint, focus key, generation, next stage or jettison target therefore
    /// shows up as inequality.
    /// </summary>
    private (Vessel Vessel, GridBlueprint Blueprint, string FocusKey, int Generation, StageSpec NextStage, string JettisonTargetId) _guidancePartsKey;
    private Vessel _guidancePartsVessel;
    private const double HingeTurnInputDeadzone = 0.05;
    private const float HingeMenuWidth = 320f;
    private double _hingeBlockedFlashCooldown;
    private const float TargetHostMinWidth = 196f;
    private float _layoutShortSide;
    private Vessel _commLinkVessel;
    private CommLink _commLink;
    private UiModal _sasCalibrationDialog;
    private bool _sasCalibrationView;
    /// <summary>
    /// These fields are nullable, so null stays apart from every real value, zero included.
    /// </summary>
    private int? _sasCalibrationResumeWarpIndex;
    private double? _sasCalibrationDraft;
    private double? _sasCalibrationSubmit;
    private string _sasCalibrationVesselId;
    private bool _leftMouseDown;
    private Vector2 _leftMouseStartScreen;
    private bool _leftMouseDragged;
    private bool _camDragIsFreeLook;
    private bool _touchPanning;
    private bool _touchCameraPanning;
    private Vector2 _touchStartScreen;
    private Vector2 _touchLastScreen;
    private bool _touchMoved;
    private bool _touchPinching;
    private double _pinchStartDistance;
    private double _pinchStartZoom;
    /// <summary>
    /// Internal rather than private, so other types in the assembly can read this gain.
    /// </summary>
    internal const double TouchPinchZoomGain = 1.4850000000000003;
    /// <summary>
    /// The tap slop is 12 px and the camera pan slop is 40 px, more than three times the tap
    /// allowance.
    /// </summary>
    private const float TouchTapSlopPx = 12f;
    private const float TouchCameraPanSlopPx = 40f;
    private string _suitPaceVesselId;
    private double _suitPaceSent;
    private InterstellarCameraTransition _starFlight;
    private string _starFlightVesselId;
    private Vec2D _starFlightSourceLightYears;
    private Vec2D _starFlightSourceMetres;
    private Vec2D _starFlightTargetLightYears;
    private Vec2D _starFlightTargetMetres;
    private double _starFlightStartRotation;
    private double _starFlightClimbHandoff;
    private double _starFlightDescentHandoff;
    /// <summary>
    /// Nullable, so having no value is a separate state from any StarFlightOrigin.
    /// </summary>
    private StarFlightOrigin? _starFlightReplay;
    private Func<string, bool> _launchDamageFilter;
    private bool _mapCameraPlaced;
    private bool _spectatingCraft;
    private CanvasLayer _launchHoldCurtain;
    private GridBlueprint _heldLaunchDesign;
    private ColonyPad _heldLaunchColonyPad;
    private string _heldLaunchReplaceId;
    private double _launchHoldStartedAt;
    private string _launchHoldSendError;
    private double _noCraftSeconds;
    private GridBlueprint _refusedLaunchDesign;
    private ColonyPad _refusedLaunchColonyPad;
    private string _refusedLaunchReplaceId;
    private bool _refusedLaunchReopens;
    private bool _noCraftBuilderOpened;
    private bool _lostSessionShown;
    private const string ReconnectChipId = "mp-reconnect";
    private BaseButton _connectionButton;
    private ConnectionIndicator _connectionIndicator;
    private NetworkRoute? _connectionRoute;
    private UiModal _connectionCard;
    private Label _connectionSummary;
    private GridContainer _connectionFacts;
    private double _connectionCardRefreshAt;
    /// <summary>
    /// A 0.5 s gap between refreshes works out to two per second.
    /// </summary>
    private const double ConnectionCardRefreshSeconds = 0.5;
    private ConnectionCause _chipCause;
    private int _chipSeconds;
    private bool _chipRelayLost;
    private string _chipStatus;
    private bool _chipShown;
    private string _engineFlashVesselId;
    private string _engineFlashPartId;
    private bool _engineFlashWasDisabled;
    private HudActionMenu _flightActionMenu;
    private const double NonActiveVesselTapPaddingMetres = 1d;
    private const float BodyTapMinRadiusPx = 14f;
    private const float ActiveCraftTapGuardPx = 10f;
    private const float CraftCardKeepOutHalfPx = 48f;
    private DeckTapCard _vesselTapCard;
    private int _perfDriveFrame;
    /// <summary>
    /// A canvas_item shader with an `iterations` uniform that defaults to 4. Each pass replaces `a`
    /// with the fractional part of a scaled sine of itself, so per-pixel cost grows with the
    /// iteration count. It writes grey at alpha 0.001, which leaves the output almost invisible.
    /// </summary>
    private const string GpuBallastShader = "shader_type canvas_item;\nuniform int iterations = 4;\nvoid fragment() {\n    float a = UV.x + UV.y;\n    for (int i = 0; i < iterations; i++) {\n        a = fract(sin(a * 12.9898 + float(i) * 78.233) * 43758.5453);\n    }\n    COLOR = vec4(vec3(a), 0.001);\n}";
    private bool[] _perfScriptApplied;
    private double? _perfHoldRotation;
    private double? _perfHoldRcsX;
    private double? _perfHoldRcsY;
    private double? _perfHoldRcsYaw;
    private double? _perfHoldWheel;
    private double? _perfHoldThrottle;
    private int _perfEngineHammerPeriod;
    private int _perfScriptLocalFrame;
    private CelestialBody _moonVisualsPrimary;
    /// <summary>
    /// Discs show at 2 px and hide at 1.5 px, half a pixel apart. The view margin is 64 px.
    /// </summary>
    private const double NeighbourDiscShowPx = 2d;
    private const double NeighbourDiscHidePx = 1.5;
    private const double NeighbourViewMarginPx = 64d;
    private int _starfieldSkyRefresh;
    private const int StarfieldSkyRefreshFrames = 20;
    /// <summary>
    /// The fade lasts 0.4 s, and the maximum gap is 0.5 s, slightly longer than one fade.
    /// </summary>
    private const double StarFadeSeconds = 0.4;
    private const double StarFadeMaxGapSeconds = 0.5;
    private float _starBrightness;
    private ulong _starFadeTicks;
    private Button _programGoal;
    private Label _programGoalTitle;
    private Label _programGoalObjective;
    private double _programGoalPoll;
    private GridBlueprint _diskLaunchDesign;
    private bool _diskLaunchDesignLoaded;
    private SponsoredAssignmentSession _sponsoredSession;
    /// <summary>
    /// 20 s.
    /// </summary>
    private const double SyncFirstTimeoutSeconds = 20d;
    private Action _afterSync;
    private double _afterSyncDeadline;
    private UiModal _syncFirstModal;
    private BuilderTestFlightReturn _builderTestFlight;
    private FlightTopStrip _topStrip;
    private DeckAnnunciator _topStripMapKey;
    private DeckAnnunciator _topStripHudKey;
    private DeckStripClock _topStripClock;
    private HudWindowsMenu _hudWindowsMenu;
    private bool _topStripHudKeyEditing;
    private bool _fuelHudYielded;
    private const float KeepClearBelowCentre = 96f;
    private const float MinBandWidth = 296f;
    private HudPageSheet _touchDeck;
    private bool _touchDeckFuelYielded;
    private bool _touchTargetYielded;
    private bool _touchCompassBeside;
    private const float ToastLaneStep = 32f;
    private bool _touchTargetUnderPlate;
    private bool _touchTargetLandscape;
    private const float CraftClearance = 48f;
    private const float CardSwitchMargin = 16f;
    private DeckPanel _heatPlate;
    /// <summary>
    /// A 600 ms window and a 72 px radius. The count, the last tap time and the anchor position are
    /// kept in the three fields that follow.
    /// </summary>
    private const ulong ScreenshotTapWindowMsec = 600UL;
    private const float ScreenshotTapRadiusPx = 72f;
    private int _screenshotTapCount;
    private ulong _lastScreenshotTapMsec;
    private Vector2 _screenshotTapAnchor;
    private Vessel _hudBoundVessel;
    private Vector2 _railsSyncViewport;
    /// <summary>
    /// Within one Z context Godot draws a higher Z index over a lower one, so 13 draws over 12, and
    /// both draw over DepositMarksZIndex 4.
    /// </summary>
    private const int ClippedSuitZIndex = 12;
    private const int LaserBoltZIndex = 13;
    private WaterSplashVisual _waterSplashes;
    private CelestialBody _waterSplashFrame;
    private DeckContextPanel _winchPanel;

    /// <summary>Appends one diagnostic sample of the active vessel, the camera and the
    /// network correction to the session's bug trace. Only networked sessions with
    /// diagnostics record anything.</summary>
    private void RecordBugTraceFrame(double wallDelta)
    {
        // The pattern `is not { } diagnostics` both checks Diagnostics for null and binds it.
        // Offline sessions and sessions without diagnostics therefore return before any vessel or
        // camera field is read.
        if (!_session.IsNetworked || _session.Diagnostics is not { } diagnostics) return;
        // After the guard, the method reads the active vessel, world, simulator, camera and map
        // view without null checks, so all of them must be set before it is called.
        Vessel vessel = _activeVessel;
        VesselState state = vessel.State;
        SessionClient client = _session.Client;
        // With no client, ServerSim falls back to NaN, which no real clock reading can equal.
        // ShakeX/ShakeY are the camera position minus the free-look offset: a camera at (5, 2)
        // with an offset of (3, 2) logs a shake of (2, 0).
        var frame = new TraceFrame
        {
            Wall = diagnostics.Elapsed,
            Dt = (float)wallDelta,
            Sim = _world.SimTime,
            ServerSim = client?.ServerClockNow ?? double.NaN,
            Warp = (float)_sim.TimeWarp.EffectiveRate,
            VesselId = vessel.Id,
            BodyId = vessel.PrimaryBody.Id,
            PosX = state.Position.X,
            PosY = state.Position.Y,
            VelX = state.Velocity.X,
            VelY = state.Velocity.Y,
            Angle = (float)state.Angle,
            AngularVelocity = (float)state.AngularVelocity,
            CameraRotation = _camera.Rotation,
            Zoom = (float)_effectiveZoom,
            FreeLookX = _freeLookOffset.X,
            FreeLookY = _freeLookOffset.Y,
            ShakeX = _camera.Position.X - _freeLookOffset.X,
            ShakeY = _camera.Position.Y - _freeLookOffset.Y,
        };
        // Focus is the world origin minus the vessel's scene position in doubles, then narrowed to
        // float for the trace.
        Vec2D focus = _worldOrigin - VesselScenePositionD(vessel);
        frame.FocusX = (float)focus.X;
        frame.FocusY = (float)focus.Y;
        // Screen coordinates are filled only when _railsSprites holds a sprite for this vessel
        // that Godot has not freed. Otherwise they keep their default values.
        if (_railsSprites.TryGetValue(vessel.Id, out RocketSprite sprite) && GodotObject.IsInstanceValid(sprite))
        {
            // Subtracting half the viewport size measures the position from the viewport centre.
            // In a 1920×1080 viewport, a sprite at (960, 540) logs (0, 0) and one at (1000, 500)
            // logs (40, -40).
            Vector2 screen = sprite.GetGlobalTransformWithCanvas().Origin - _host.GetViewportRect().Size * 0.5f;
            frame.ScreenX = screen.X;
            frame.ScreenY = screen.Y;
        }
        // The flags are combined bitwise, so one frame can carry several of them.
        TraceFlags flags = TraceFlags.None;
        if (_mapView.Visible) flags |= TraceFlags.Map;
        if (_pauseMenuVisible) flags |= TraceFlags.Menu;
        if (vessel.Ghost) flags |= TraceFlags.Ghost;
        if (vessel.Remote) flags |= TraceFlags.Remote;
        if (_cameraTransition.IsActive) flags |= TraceFlags.CameraTransition;
        if (_cameraOrientFrozen || _cameraOrientFarFrozen) flags |= TraceFlags.OrientFrozen;
        if (_engineShakeAmplitudeMetres > 0d) flags |= TraceFlags.Thrusting;
        // Joints count as moving when a servo reports motion or when any joint angular velocity is
        // nonzero.
        if (vessel.HasJointServoInMotion || AnyJointTurning(state)) flags |= TraceFlags.JointsMoving;
        // The correction, RTT, link queue and the Mine, OutOfSync and Predicted flags all come
        // from the client. Without a client they stay at their defaults.
        if (client is not null)
        {
            (Vec2D correction, double correctionAngle) = client.PresentationCorrection(vessel.Id);
            frame.CorrectionX = (float)correction.X;
            frame.CorrectionY = (float)correction.Y;
            frame.CorrectionAngle = (float)correctionAngle;
            // Converts seconds to milliseconds, so an RTT of 0.045 s logs as 45.
            frame.RttMs = (float)(client.RttSeconds * 1000d);
            frame.LinkQueue = client.LinkQueueCharacters;
            if (client.IsMine(vessel.Id)) flags |= TraceFlags.Mine;
            if (client.OutOfSync) flags |= TraceFlags.OutOfSync;
            if (client.DebugPresents(vessel.Id)) flags |= TraceFlags.Predicted;
        }
        // Assigned after the client block so that the client-derived bits are included.
        frame.Flags = flags;
        _session.Trace.Add(frame);
    }

    /// <summary>
    /// Compares each value exactly with zero, so any nonzero value, however small, returns true. An
    /// empty collection returns false.
    /// </summary>
    private static bool AnyJointTurning(VesselState state)
    {
        foreach (double angularVelocity in state.JointAngularVelocity.Values)
            if (angularVelocity != 0d) return true;
        return false;
    }

    /// <summary>Marks a labelled moment in the bug trace and the diagnostics log.</summary>
    private void MarkBugTraceMoment(string label)
    {
        // The same guard as RecordBugTraceFrame, so this also does nothing unless the session is
        // networked and has diagnostics.
        if (!_session.IsNetworked || _session.Diagnostics is not { } diagnostics) return;
        // The marker is stamped with diagnostics.Elapsed, the same clock that fills each trace
        // frame's Wall, so markers and samples share one timeline.
        _session.Trace.Mark(diagnostics.Elapsed, label);
        // Passes "mark" and the label to the diagnostics log, so the moment also appears outside
        // the trace.
        diagnostics.Line("mark", label);
    }
}
