/*
 * Declares the state the map view controller keeps between frames: caches keyed by body, name or
 * id, reusable vertex, colour, UV and index buffers, tuning constants, and the camera, selection,
 * touch and mouse state. Fade and visibility thresholds mostly come as start/end pairs, measured
 * in screen pixels, fractions of the view, or light-years per pixel depending on the map scale
 * they serve. Many arrays are created at a fixed length derived from a segment or sample constant,
 * and parallel arrays built from the same constant share that length, so index i in each describes
 * the same vertex. Readonly fields keep the same object for the controller's lifetime and only
 * their contents change. The static black-hole disk bake task is the one field shared by every
 * instance of the class.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Net;
using GarleZa.UI;
using GarleZa.UI.Hud;

namespace GarleZa.Engine;

/// <summary>
/// Projects the bound map model onto the screen each frame and handles map taps.
/// </summary>
internal sealed partial class MapViewController
{
    /// <summary>
    /// A const, so the compiler copies 0.8 into every place that reads it; changing it needs a
    /// rebuild of everything that uses it.
    /// </summary>
    private const float MapOpacity = 0.8f;

    private readonly Dictionary<string, AccretionDiskVisual> _accretionDisks = new();
    /// <summary>
    /// These three tables are keyed by the CelestialBody object rather than by a string id like the
    /// accretion-disk and water-planet tables. A newly created body object therefore gets a fresh
    /// entry unless CelestialBody defines its own equality.
    /// </summary>
    private readonly Dictionary<GarleZa.Core.Bodies.CelestialBody, TerrainSilhouette> _terrainSilhouetteCache = new();
    private readonly Dictionary<GarleZa.Core.Bodies.CelestialBody, DetailedArc> _detailedArcCache = new();
    private readonly Dictionary<GarleZa.Core.Bodies.CelestialBody, ulong> _pictureDiscFrames = new();
    private readonly Dictionary<string, WaterPlanetVisual> _waterPlanets = new();
    private readonly Node2D _bodySurfaces;
    private readonly Node2D _orbitCanvas;
    private readonly Node2D _ringUnderlay;
    private readonly Dictionary<string, SurfaceCanvas> _bodyCanvases = new();
    /// <summary>
    /// Godot.Rid is a struct. Until assigned, each of these five canvas handles holds the default
    /// Rid, which Godot treats as an invalid id.
    /// </summary>
    private Godot.Rid _drawCanvasRid;
    private Godot.Rid _orbitCanvasRid;
    private Godot.Rid _ringCanvasRid;
    private Godot.Rid _ringFrontCanvasRid;
    private Godot.Rid _ringShadowCanvasRid;
    private int _surfaceOrder;
    /// <summary>
    /// The one colour an outline polyline is drawn in, set before each draw.
    /// </summary>
    private readonly Color[] _outlineColor = new Color[1];
    private readonly Dictionary<int, Vector2[]> _bodyOutlinePoints = new();
    private readonly ColorRect _bodyBackdrop;
    /// <summary>
    /// Detailed-surface limits: a body needs at least 900 px of screen radius. Arc sampling is
    /// capped at 2000 points, and 256 is the count named as the fallback.
    /// </summary>
    private const float DetailedSurfaceMinBodyRadiusPx = 900f;
    private const int DetailedSurfaceMaxArcSamples = 2000;
    private const int DetailedSurfaceFallbackArcSamples = 256;
    /// <summary>
    /// These buffers start as the shared zero-length arrays from Array.Empty, so they are never
    /// null. Code reading them must test Length, not null.
    /// </summary>
    private Vector2[] _mapFanVerts = System.Array.Empty<Vector2>();
    private Color[] _mapFanCols = System.Array.Empty<Color>();
    private int[] _mapFanIndices = System.Array.Empty<int>();
    private Vector2[] _surfaceStripVerts = System.Array.Empty<Vector2>();
    private Vector2[] _surfaceStripUvs = System.Array.Empty<Vector2>();
    private Color[] _surfaceStripCols = System.Array.Empty<Color>();
    private int[] _surfaceStripIndices = System.Array.Empty<int>();
    /// <summary>
    /// Starts at -1, which no real sample count can be, so it cannot equal the count of any strip
    /// that has been built.
    /// </summary>
    private int _surfaceStripSampleCount = -1;
    private double _surfaceStripDepthMetres = -1.0;
    private Vector2[] _orbitPolylinePts = System.Array.Empty<Vector2>();
    private Color[] _orbitPolylineCols = System.Array.Empty<Color>();
    private InterstellarTarget _interstellarTargetNameKey;
    private string _interstellarTargetName;
    /// <summary>
    /// The bool is kept beside the Rid because a default Rid by itself does not show whether a
    /// lookup has already been done.
    /// </summary>
    private Godot.Rid _canvasItemRid;
    private bool _canvasItemRidCached;
    /// <summary>
    /// These three readonly arrays have no initializer. Only a constructor of this class can assign
    /// them, and after that the references stay fixed while their elements may change.
    /// </summary>
    private readonly Vec2D[] _frameViewportWorld;
    private readonly Vector2[] _interiorQuadPts;
    private readonly Vector2[] _interiorQuadUvs;
    private readonly List<Vector2> _orbitSampleScratch = new();
    private const float SwarmMinimumRadiusPx = 4f;
    private Godot.Texture2D _blackHoleDiskTexture;
    /// <summary>
    /// Static, so one bake task is shared by every MapViewController instance rather than held per
    /// controller.
    /// </summary>
    private static Task<Godot.Image> s_blackHoleDiskBake;
    private const double DiskMapGain = 2.6;
    private const float CompactDiskReachPerShadow = 1.7f;
    /// <summary>
    /// Binary-split fade band, 40 to 80 px.
    /// </summary>
    private const double BinarySplitFadeStartPx = 40;
    private const double BinarySplitFadeEndPx = 80;
    /// <summary>
    /// The barycenter marker has two separate bands, 360 to 540 px and 8 to 20 px. Both apply to
    /// the same marker.
    /// </summary>
    private const double BarycenterMarkerFadeStartPx = 360;
    private const double BarycenterMarkerFadeEndPx = 540;
    private const double BarycenterMarkerClearStartPx = 8;
    private const double BarycenterMarkerClearEndPx = 20;
    private const float TexturedDiscMinRadiusPx = 4f;
    private const double MapNightFloor = 0.22;
    private GarleZa.Core.Bodies.BodyLightState _mapLight;
    private const float OtherVesselMarkerFadeStartPx = 18f;
    private const float OtherVesselMarkerFadeEndPx = 40f;
    private readonly Dictionary<string, float> _categoryFades = new();
    private readonly List<(CelestialBody Body, float Opacity)> _filledSois = new();
    /// <summary>
    /// Named in body radii rather than pixels. Going by that unit, a 50 px body gives a keep-out
    /// reach of 2.1 × 50 = 105 px.
    /// </summary>
    private const float PrimaryGlowLabelKeepoutRadii = 2.1f;
    private readonly List<Rect2> _bodyLabelRects = new();
    private const int BodyLabelNearSides = 4;
    /// <summary>
    /// Derived as 4 × 2 = 8 sides; changing BodyLabelNearSides changes this count with it.
    /// </summary>
    private const int BodyLabelSides = BodyLabelNearSides * 2;
    private const float BodyLabelFarExtraPx = 20f;
    private const float BodyLabelClearancePx = 8f;
    private const float CraftMarkerKeepoutPx = 12f;
    private Rect2 _craftMarkerLabelRect;
    private const float HypotheticalNameAlpha = 0.7f;
    /// <summary>
    /// Band widths grow from orbits (6 to 20 px) to planet labels (30 to 60 px) to moon labels (80
    /// to 140 px). The close fade-out pair below has no px suffix and uses much smaller values,
    /// 0.006 to 0.055.
    /// </summary>
    private const double BodyOrbitFadeStartPx = 6;
    private const double BodyOrbitFadeEndPx = 20;
    private const double PlanetLabelFadeInStartPx = 30;
    private const double PlanetLabelFadeInEndPx = 60;
    private const double MoonLabelFadeInStartPx = 80;
    private const double MoonLabelFadeInEndPx = 140;
    private const double BodyLabelCloseFadeOutStart = 0.006;
    private const double BodyLabelCloseFadeOutEnd = 0.055;
    /// <summary>
    /// This value is stored next to the SolarSystem in _rootMaxChildSmaSystem, so it stays linked
    /// to the system it was recorded for.
    /// </summary>
    private double _rootMaxChildSma;
    private SolarSystem _rootMaxChildSmaSystem;
    private const float SoiOrbitFadeStart = 0.4f;
    private const string MapCountdownPassed = "T+";
    /// <summary>
    /// The selection ring has a 7.5 px radius and a 1.1 px stroke.
    /// </summary>
    private const float SelectionRingRadiusPx = 7.5f;
    private const float SelectionRingStrokePx = 1.1f;
    /// <summary>
    /// A HashSet, so adding an id that is already selected leaves the selection unchanged.
    /// </summary>
    private readonly HashSet<string> _bulkSelection = new();
    private readonly List<Rect2> _bulkBarObstacles = new();
    private readonly List<string> _bulkHits = new();
    private readonly List<Vessel> _bulkVessels = new();
    private readonly CanvasRingBatch _selectionRings = new();
    private MapSelectionOverlay _selectionOverlay;
    private SweepPointer _sweepPointer;
    private bool _sweepMoved;
    private Vector2 _sweepStart;
    private Vector2 _sweepCurrent;
    private MarqueeMode _sweepPressMode;
    private int _sweepTouchIndex;
    private int _selectionVersion;
    /// <summary>
    /// Starts at -1 while _selectionVersion starts at 0, so the two differ until the paint key is
    /// first written.
    /// </summary>
    private int _selectionPaintKey = -1;
    private UiModal _bulkBar;
    private Button _bulkMuteButton;
    private Button _bulkMarkerButton;
    private Button _bulkDeleteButton;
    /// <summary>
    /// The lock-in and lock-out thresholds differ, 1.3 and 3.0 half-views, giving a band between
    /// them where neither threshold is crossed.
    /// </summary>
    private const double LockInViewHalves = 1.3;
    private const double LockOutViewHalves = 3.0;
    /// <summary>
    /// Upper metres-per-pixel limit, 10^13.
    /// </summary>
    private const double SystemMaximumMetresPerPixel = 1.0e13;
    private double _cameraPrecisionMagnitude;
    private StarSystemDef _currentStarSystem;
    private const double MaximumScreenReachPx = 1.0e7;
    /// <summary>
    /// Famous-star labels fade between 3 and 6 light-years per pixel.
    /// </summary>
    private const double FamousLabelFadeStartLightYearsPerPixel = 3.0;
    private const double FamousLabelFadeEndLightYearsPerPixel = 6.0;
    /// <summary>
    /// Base radius plus a per-brightness term. Brightness 1 would give 1.3 + 2.4 = 3.7 px if the
    /// two are combined linearly.
    /// </summary>
    private const float ChartedStarBaseRadiusPx = 1.3f;
    private const float ChartedStarRadiusPerBrightnessPx = 2.4f;
    private const float PulsarBeamLengthScale = 3.2f;
    private const float PulsarBeamAlpha = 0.45f;
    private const float BlackHoleShadowFraction = 0.62f;
    private const float MinimumTappableAlpha = 0.12f;
    private const float ChartedLabelOffsetPx = 2f;
    private const float GeneratedBlackHoleMinimumRadiusPx = 2.4f;
    private const float GeneratedBlackHoleRingScale = 1.7f;
    private const float GeneratedBlackHoleRingAlpha = 0.4f;
    private const float GeneratedNeutronStarMinimumRadiusPx = 1.5f;
    private const float GeneratedNeutronStarBeamPx = 7f;
    private const float GeneratedNeutronStarGlowScale = 3.2f;
    private const float GeneratedNeutronStarGlowAlpha = 0.5f;
    /// <summary>
    /// Generated black holes fade between 0.25 and 0.5 light-years per pixel, a much closer zoom
    /// than the 3 to 6 band used for famous labels.
    /// </summary>
    private const double GeneratedBlackHoleFadeStartLightYearsPerPixel = 0.25;
    private const double GeneratedBlackHoleFadeEndLightYearsPerPixel = 0.5;
    private StarSystemDef[] _chartedLandmarks;
    private bool[] _chartedLandmarkIsNearby;
    private HashSet<string> _chartedStandaloneLandmarkIds;
    /// <summary>
    /// At 24 px this is twice the 12 px TouchTapSlopPx.
    /// </summary>
    private const float VesselTapRadius = 24f;
    private const float ClusterStarLabelAlpha = 0.8f;
    private const double ClusterStarLabelFadeScale = 2.5;
    private const double ClusterStarLabelFadeBand = 1.2;
    /// <summary>
    /// Comm-line refresh interval in milliseconds. 250 ms allows at most four refreshes each
    /// second.
    /// </summary>
    private const ulong CommLinesRefreshMs = 250;
    /// <summary>
    /// The dash patterns repeat every 9 + 5 = 14 px for a path and every 2.5 + 4.5 = 7 px for a
    /// possible link. Possible links also draw thinner, at 0.8 px instead of 1.5 px, and at 0.4
    /// alpha.
    /// </summary>
    private const float CommPathDashPx = 9f;
    private const float CommPathGapPx = 5f;
    private const float CommPathWidthPx = 1.5f;
    private const float CommPossibleDashPx = 2.5f;
    private const float CommPossibleGapPx = 4.5f;
    private const float CommPossibleWidthPx = 0.8f;
    private const float CommPossibleAlpha = 0.4f;
    private const float CommPossibleMinPx = 10f;
    /// <summary>
    /// Budgets of 96 possible lines and 4096 dash points.
    /// </summary>
    private const int CommPossibleLineBudget = 96;
    private const int CommDashPointBudget = 4096;
    private const float CommStarStubPx = 48f;
    private const float CommBreakMarkPx = 5f;
    private const float CommClipPadPx = 4f;
    private readonly CommMapLines _commLines;
    private ulong _commLinesRefreshedMs;
    private string _commLinesSubjectId;
    private bool _commLinesPossible;
    /// <summary>
    /// Parallel per-node arrays: a screen position and whether that node was placed. They are
    /// indexed together.
    /// </summary>
    private Vec2D[] _commNodeScreen;
    private bool[] _commNodePlaced;
    private readonly CommDashes _commPathDashes;
    private readonly CommDashes _commCutDashes;
    private readonly CommDashes _commPossibleDashes;
    private readonly Vector2[] _commStubPoints;
    private readonly Color[] _commStubColors;
    private MapViewCamera _commCamera;
    /// <summary>
    /// Clusters are visible from 60 light-years per pixel, and the fade-out starts at 20.
    /// </summary>
    private const double ClusterVisibleFromLightYearsPerPixel = 60.0;
    private const double ClusterFadeOutFromLightYearsPerPixel = 20.0;
    private const double ClusterGlowPlummerRadii = 2.5;
    private const float ClusterKnotStrength = 0.85f;
    private const float ClusterFillStartViews = 0.6f;
    private const float ClusterFillFullViews = 2.0f;
    private const float ClusterLabelInsideStartViews = 0.5f;
    private const float ClusterLabelInsideEndViews = 1.2f;
    private const int ClusterKnotTextureSize = 256;
    private const float ClusterKnotMottle = 0.35f;
    private const float ClusterLabelFadeInStartRadiusPx = 4f;
    private const float ClusterLabelFullRadiusPx = 10f;
    private const float ClusterMemberSolidAlpha = 0.3f;
    private const double ClusterMembersInspectableLightYearsPerPixel = 0.5;
    private const double ClusterMemberNamesLightYearsPerPixel = 0.004;
    private const int ClusterMemberNamesMaximumInView = 6;
    private const int ClusterMemberLabelsPerCluster = 3;
    /// <summary>
    /// 120 frames, about two seconds at 60 fps.
    /// </summary>
    private const ulong ClusterMemberCacheFrames = 120;
    private const double ClusterMeshReachPx = 2.0e6;
    private readonly Dictionary<int, ClusterMemberCache> _clusterMemberCaches = new();
    private readonly List<int> _clusterMemberEvictions = new();
    private readonly List<(StarClusterMembers.Table Cores, int ForMember)> _clusterMemberHitSources = new();
    private Func<Vec2D, Vector2> _clusterMemberHitProjection;
    private Vector2 _clusterMemberHitView;
    private Vec2D _clusterMemberHitMin;
    private Vec2D _clusterMemberHitMax;
    private readonly List<int> _clusterMemberRanks = new();
    /// <summary>
    /// Readonly with no initializer, so both pinned-member holders are assigned only by a
    /// constructor.
    /// </summary>
    private readonly PinnedClusterMember _pinnedTargetMember;
    private readonly PinnedClusterMember _pinnedCurrentMember;
    private const double ClusterKnotLightPerSquareRadius = 0.61;
    private const float CosmicTierFadeStartPx = 24f;
    private const float CosmicTierFadeEndPx = 44f;
    private const float CosmicBigGalaxyRadiusPx = 3f;
    private const float CosmicGalaxyPointRadiusScale = 0.8f;
    private const float CosmicGalaxyPointMinimumRadiusPx = 1.1f;
    private const float CosmicQuasarPointMinimumRadiusPx = 1.4f;
    /// <summary>
    /// Cosmic-tier settings: a cell budget of 12,000. A zoom change by a factor of 1.25 is the
    /// rebuild step, with 0.3 query padding and a 350 ms crossfade between tiers.
    /// </summary>
    private const int CosmicTierCellBudget = 12000;
    private const double CosmicRebuildZoomFactor = 1.25;
    private const double CosmicQueryPadding = 0.3;
    private const double CosmicTierCrossfadeMs = 350.0;
    /// <summary>
    /// Cosmic haze fades over 30,000 to 250,000 light-years per pixel, and failed bakes wait 5000
    /// ms before a retry.
    /// </summary>
    private const double CosmicHazeFadeStartLightYearsPerPixel = 30000.0;
    private const double CosmicHazeFadeEndLightYearsPerPixel = 250000.0;
    private const float CosmicHazeTexelPx = 2.5f;
    private const ulong CosmicHazeRetryMs = 5000;
    private const double YouAreHereLightYearsPerPixel = 0.035;
    private const double YouAreHereFadeSpan = 2.0;
    private const float StructureLabelMinimumRadiusPx = 40f;
    private const float StructureLabelMaximumRadiusPx = 1400f;
    private const int HorizonSegments = 256;
    /// <summary>
    /// Both arrays have one slot per CosmicWeb.TierCount tier and are indexed by tier.
    /// </summary>
    private readonly CosmicTierCache[] _cosmicTiers = new CosmicTierCache[CosmicWeb.TierCount];
    private readonly CosmicHazeBake[] _cosmicHaze = new CosmicHazeBake[CosmicWeb.TierCount];
    private readonly CosmicHazeBlend _cosmicHazeBlend = new();
    private CosmicHazeRequest _cosmicHazePending;
    private ulong _cosmicHazeLastMs;
    private double _cosmicHazeLastSpan;
    private double _cosmicHazeZoomExpansion;
    private ulong _cosmicHazeRetryAfterMs;
    private Task<byte[]> _cosmicHazeWorker;
    private ImageTexture _cosmicHazePreview;
    private CosmicHazeBaker.Region _cosmicHazePreviewRegion;
    private readonly List<PointHitRegion<CosmicStructureDef>> _structureHitRegions = new();
    private readonly Vector2[] _structureOutline;
    private readonly Vector2[] _youAreHereDiamond;
    private readonly Vector2[] _horizonArc;
    /// <summary>
    /// Fixed at four caption strings.
    /// </summary>
    private readonly string[] _horizonCaption = new string[4];
    /// <summary>
    /// A HashSet of failure strings, so each distinct failure is held once however often it recurs.
    /// </summary>
    private readonly HashSet<string> _reportedCosmicFailures = new();
    private bool _youAreHerePending;
    private Vector2 _youAreHereAt;
    private float _youAreHereAlpha;
    private const float FarLabelSpotPx = 14f;
    private const float CornerPinGapPx = 3f;
    /// <summary>
    /// 8 is 1 &lt;&lt; 3 and shares no bits with the side indices 0 to 7 that BodyLabelSides
    /// allows. A side index OR-ed with it can still be read back from the low three bits.
    /// </summary>
    private const int OutwardSpotBit = 8;
    private const int NoLabelSpot = -1;
    /// <summary>
    /// An orbit-label spot expires after 120 draws, counted by the ulong _orbitLabelDraw.
    /// </summary>
    private const int OrbitLabelSpotExpiryDraws = 120;
    private readonly List<Vector3> _craftLabelKeepouts = new();
    private readonly KeepoutRectGrid _craftKeepoutGrid;
    private Vector2[] _craftMarkerPoints;
    private float[] _craftMarkerAlphas;
    private int _craftMarkerCount;
    private Vector2? _navOutwardFrom;
    /// <summary>
    /// _expiredOrbitLabelSpots collects the keys whose spots have expired.
    /// </summary>
    private readonly Dictionary<OrbitLabelKey, OrbitLabelSpot> _orbitLabelSpots = new();
    private readonly List<OrbitLabelKey> _expiredOrbitLabelSpots = new();
    private ulong _orbitLabelDraw;
    private const float DeepSpacePathAlpha = 0.6f;
    private const float DeepSpacePathEdgeAlpha = 0.12f;
    /// <summary>
    /// The two-point segment has one colour per point. The colours share the same RGB but fall from
    /// 0.6 alpha at the first point to 0.12 at the second.
    /// </summary>
    private readonly Vector2[] _deepSpacePathPoints = { Vector2.Zero, Vector2.Zero };
    private readonly Color[] _deepSpacePathColours = { new Color(0.84f, 0.9f, 0.97f, DeepSpacePathAlpha), new Color(0.84f, 0.9f, 0.97f, DeepSpacePathEdgeAlpha) };
    private bool _deepSpacePathTappable;
    private Vec2D _deepSpacePathScreenStart;
    private Vec2D _deepSpacePathScreenDirection;
    private double _deepSpacePathPixelsPerMetre;
    private Vec2D _deepSpacePathOrigin;
    private Vec2D _deepSpacePathVelocity;
    private double _deepSpacePathEvalTime;
    private DeepSpaceAid _deepSpaceAid;
    private readonly List<Rect2> _deepSpaceAidRects = new();
    private Vector2[] _discUvs = System.Array.Empty<Vector2>();
    /// <summary>
    /// Three parallel arrays, all sized MapMaterialLayers.FanVertexCount.
    /// </summary>
    private readonly Vector2[] _mapMaterialVerts = new Vector2[MapMaterialLayers.FanVertexCount];
    private readonly Vector2[] _mapMaterialUvs = new Vector2[MapMaterialLayers.FanVertexCount];
    private readonly Color[] _mapMaterialCols = new Color[MapMaterialLayers.FanVertexCount];
    /// <summary>
    /// The disc has 128 segments. The rim holds 129 points so its last point can repeat the first
    /// and close the loop. The disc arrays hold 130, room for one extra centre vertex besides that
    /// closed rim.
    /// </summary>
    private const int MapPictureDiscSegments = 128;
    private readonly Vector2[] _mapPictureRimPoints = new Vector2[MapPictureDiscSegments + 1];
    private readonly Color[] _mapPictureRimColor = new Color[1];
    private const float MapPictureRimAlpha = 0.6f;
    private const float MapPictureRimWidthPx = 1.3f;
    private readonly Vector2[] _mapPictureDiscVerts = new Vector2[MapPictureDiscSegments + 2];
    private readonly Vector2[] _mapPictureDiscUvs = new Vector2[MapPictureDiscSegments + 2];
    /// <summary>
    /// Off-screen cull padding is 96 px; the detailed-surface margin is 200 px.
    /// </summary>
    private const double OffScreenCullPadPx = 96.0;
    private const double DetailedSurfaceMarginPx = 200.0;
    private readonly MapViewController.DrawStats _devDrawStats = new();
    private MapFocusGlide _findGlide;
    private string _findGlideVesselId;
    private Vec2D _findGlideOffset;
    private double _findGlideWrittenMetresPerPixel;
    /// <summary>
    /// The find frame refreshes every 10 frames, counted by _findFrameCountdown, for the vessel and
    /// scale recorded beside it.
    /// </summary>
    private const int FindFrameRefreshFrames = 10;
    private int _findFrameCountdown;
    private string _findFrameVesselId;
    private double _findFrameMetresPerPixel;
    private const double InterstellarFindLightYearsPerPixel = 0.005;
    private GeneratedStarMapCache _drawnStars;
    /// <summary>
    /// Three landmark slots. Positions are nullable, so a slot can hold no label.
    /// </summary>
    private const int BroadLandmarkSlots = 3;
    private readonly Vector2?[] _broadLandmarkLabelAt = new Vector2?[BroadLandmarkSlots];
    private readonly float[] _broadLandmarkLabelAlpha = new float[BroadLandmarkSlots];
    private bool _broadCurrentNameOwnedLocally;
    private const double StarBrightnessFloor = 0.18;
    /// <summary>
    /// ApparentBrightnessPerMagnitude is 1/17 ≈ 0.0588 per magnitude, next to a zero point of 1.15,
    /// an offset of 1.5 and a floor of 0.18.
    /// </summary>
    private const double ApparentBrightnessZeroPoint = 1.15;
    private const double ApparentBrightnessMagnitudeOffset = 1.5;
    private const double ApparentBrightnessPerMagnitude = 1.0 / 17.0;
    private const float MinimumGalaxyRadiusPx = 0.12f;
    private const float SparkleSoftenStartTexelPx = 2.5f;
    private const float SparkleSoftenEndTexelPx = 5.0f;
    private const double SharpSpriteFadeStartTexelPx = 1.5;
    private const double SharpSpriteFadeEndTexelPx = 3.0;
    /// <summary>
    /// The galaxy label fades out over 0.45 to 0.65 views, the same band over which the nucleus
    /// marker fades in. The nucleus label then fades in over 0.65 to 0.95, starting where the
    /// marker reaches full.
    /// </summary>
    private const float GalaxyLabelAlphaFadeInStart = 0.04f;
    private const float GalaxyLabelAlphaFadeInEnd = 0.18f;
    private const float GalaxyLabelFadeOutStartViews = 0.45f;
    private const float GalaxyLabelFadeOutEndViews = 0.65f;
    private const float NucleusMarkerFadeInStartViews = 0.45f;
    private const float NucleusMarkerFullViews = 0.65f;
    private const float NucleusLabelFadeInStartViews = 0.65f;
    private const float NucleusLabelFullViews = 0.95f;
    private const float GalaxySpriteFadeInStartRadiusPx = 1.0f;
    private const float GalaxySpriteFadeInEndRadiusPx = 2.0f;
    /// <summary>
    /// The nucleus definition cache is limited to 512 entries, and the galaxy-field caches are kept
    /// for 120 frames.
    /// </summary>
    private const int NucleusDefCacheLimit = 512;
    private const ulong GalaxyFieldCacheFrames = 120;
    private const double GalaxyStarsInspectableLightYearsPerPixel = 0.5;
    private readonly Dictionary<string, GalaxyFieldCaches> _galaxyFieldCaches = new();
    private readonly List<(ProceduralStarSample[] Samples, Vec2D MajorAxis, Vec2D MinorAxis)> _galaxyFieldHitSources = new();
    private Func<Vec2D, Vector2> _galaxyFieldHitProjection;
    private Vector2 _galaxyFieldHitView;
    private readonly List<Rect2> _galaxyLabelRects = new();
    private readonly List<string> _galaxyFieldEvictions = new();
    private readonly List<(GalaxyDef Galaxy, Vector2 At)> _pendingNuclei = new();
    private readonly List<PointHitRegion<StarSystemDef>> _nucleusHitRegions = new();
    private readonly Dictionary<string, StarSystemDef> _nucleusDefs = new();
    private ulong _galaxyFrame;
    /// <summary>
    /// A public field rather than an event, so any code can replace or clear it. It is null until
    /// assigned.
    /// </summary>
    public Action<List<Rect2>> CollectHudObstacles;
    private readonly List<Rect2> _hudObstacles = new();
    private int _hudObstacleRefresh;
    /// <summary>
    /// HUD obstacles refresh every 15 frames, counted by _hudObstacleRefresh.
    /// </summary>
    private const int HudObstacleRefreshFrames = 15;
    private const float LabelGapPx = 2f;
    private const float LabelHorizontalGapPx = 7f;
    private readonly List<(Vector2 Worldspace, string Text, Vector2 HeadingMark)> _pinnedLabels = new();
    private const float PinnedLabelSameMarkerPx = 1f;
    private const int PinnedLabelStackLines = 4;
    /// <summary>
    /// Pinned-label spot codes: -1 for none, then 0 for usual, 1 for left, 2 for above and 3 for
    /// below. At most 32 spots are held.
    /// </summary>
    private const int PinnedSpotNone = -1;
    private const int PinnedSpotUsual = 0;
    private const int PinnedSpotLeft = 1;
    private const int PinnedSpotAbove = 2;
    private const int PinnedSpotBelow = 3;
    private const int MaxHeldPinnedSpots = 32;
    /// <summary>
    /// Each label's spot is stored with a draw number, so old spots can be found by age and listed
    /// in _stalePinnedLabelSpots.
    /// </summary>
    private readonly Dictionary<string, (int Spot, ulong Draw)> _pinnedLabelSpots = new();
    private readonly List<string> _stalePinnedLabelSpots = new();
    private const int HabitableZoneSegs = 180;
    private const float HabitableZoneFillAlpha = 0.09f;
    private const float HabitableZoneFeatherFraction = 0.05f;
    private const int HabitableZoneRings = 4;
    private const float HabitableZoneMinWidthPx = 4f;
    private const float HabitableZoneFullWidthPx = 14f;
    private const float HabitableZoneFadeStartViews = 1.0f;
    private const float HabitableZoneFadeEndViews = 2.5f;
    private const float UnstableHabitableZoneAlpha = 0.45f;
    /// <summary>
    /// Sized as rings × segments × 6 plus 4 × 6, which is 4 × 180 × 6 + 24 = 4344 entries. The
    /// vertex and colour arrays share this length.
    /// </summary>
    private readonly Vector2[] _hzVerts = new Vector2[HabitableZoneRings * HabitableZoneSegs * 6 + 4 * 6];
    private readonly Color[] _hzCols = new Color[HabitableZoneRings * HabitableZoneSegs * 6 + 4 * 6];
    private HabitableZoneSet _hzLocal;
    private HabitableZoneSet _hzRemote;
    /// <summary>
    /// Derived as 4 + 1 = 5 px from the minimum zone width.
    /// </summary>
    private const float HabitableZoneLabelMarginPx = HabitableZoneMinWidthPx + 1f;
    /// <summary>
    /// Four label slots, matching the lengths of _hzLabelSpots and _hzShownLabels.
    /// </summary>
    private const int HabitableZoneLabelSlots = 4;
    private readonly HabitableZoneLabelSpot[] _hzLabelSpots = new HabitableZoneLabelSpot[HabitableZoneLabelSlots];
    private int _hzLabelSpotCount;
    private readonly List<Rect2> _hzHudObstacles = new();
    private readonly Rect2[] _hzShownLabels = new Rect2[HabitableZoneLabelSlots];
    private const float SoiHaloInnerStop = 0.85f;
    private readonly Dictionary<string, (CelestialBody Body, int Segments, double RangeSignature)> _haloInner = new();
    private readonly Dictionary<string, StarPainter> _starPainters = new();
    private readonly Dictionary<string, (BodyAppearance Appearance, AtmosphereGradientLook Look)> _gradientLooks = new();
    private readonly Dictionary<string, AtmosphereHaloVisual> _atmoHalos = new();
    private const float AtmoHaloMinRadiusPx = 10f;
    private const float AtmosphereBoundaryAlpha = 0.4f;
    private const float AtmosphereBoundaryStrokeBase = AtmosphereBoundaryAlpha;
    /// <summary>
    /// Boundary segments are about 6 px long, clamped between 64 and 1024 segments. A 500 px radius
    /// circle is about 3142 px around, or about 524 segments of that length, inside the range. The
    /// point array holds 1025, the maximum plus one closing point.
    /// </summary>
    private const double AtmosphereBoundarySegmentPx = 6.0;
    private const int AtmosphereBoundaryMinSegments = 64;
    private const int AtmosphereBoundaryMaxSegments = 1024;
    private readonly Vector2[] _atmosphereBoundaryPts = new Vector2[AtmosphereBoundaryMaxSegments + 1];
    private readonly Color[] _atmosphereBoundaryColour = new Color[1];
    /// <summary>
    /// 96 segments × 6 vertices = 576 entries in both halo arrays, enough for two triangles per
    /// segment.
    /// </summary>
    private const int SoiHaloSegs = 96;
    private readonly Vector2[] _soiHaloVerts = new Vector2[SoiHaloSegs * 6];
    private readonly Color[] _soiHaloCols = new Color[SoiHaloSegs * 6];
    private const int HudLabelKeepoutRefreshDraws = 10;
    private readonly List<Rect2> _hudLabelKeepouts = new();
    private int _hudLabelKeepoutCountdown;
    private float _labelViewWidth = float.NaN;
    /// <summary>
    /// Stars on course are searched 64 light-years ahead. Twelve are shown, one stretch is handled
    /// per frame, and the scan refreshes at 500 ms.
    /// </summary>
    private const double StarsOnCourseAheadLightYears = 64.0;
    private const int StarsOnCourseShown = 12;
    private const int StarsOnCourseStretchesPerFrame = 1;
    private const ulong StarsOnCourseRefreshMs = 500;
    /// <summary>
    /// 0.001 radians is about 0.057 degrees of heading change.
    /// </summary>
    private const double StarsOnCourseTurnRadians = 0.001;
    private const float StarsOnCourseRingMinimumPx = 7f;
    private const float StarsOnCourseRingFadeStartPx = 48f;
    private const float StarsOnCourseRingGonePx = 96f;
    /// <summary>
    /// Reuses CraftMarkerKeepoutPx, 12 px, so the two keep-outs change together.
    /// </summary>
    private const float StarsOnCourseCraftKeepoutPx = CraftMarkerKeepoutPx;
    private const float PassingRingAlpha = 0.55f;
    private const float FlybyRingAlpha = 0.8f;
    private const float StarsOnCourseTagAlpha = 0.8f;
    private readonly GarleZa.Core.Galaxy.InterstellarFlightResolver.CourseStarScan _courseScan = new();
    private ulong _courseScanAtMs;
    private Vec2D _courseScanHeading;
    private string _courseScanTargetKey;
    private const float DirectionLabelFadeStartPx = 24f;
    private const float DirectionLabelFadeEndPx = 48f;
    /// <summary>
    /// 256 colour steps between 250 K and 50,000 K.
    /// </summary>
    private const int StarColourSteps = 256;
    private const double StarColourCoolestK = 250.0;
    private const double StarColourHottestK = 50000.0;
    private readonly List<GarleZa.Net.JourneyGhost> _journeyGhostMarkers = new();
    /// <summary>
    /// At most 256 star names.
    /// </summary>
    private const int MaxStarNames = 256;
    private readonly Dictionary<MapNameKey, MapName> _starNames = new();
    private readonly List<MapNameKey> _expiredStarNames = new();
    private readonly Dictionary<CelestialBody, MapName> _bodyNames = new();
    private readonly Dictionary<string, MapName> _zoneNames = new();
    /// <summary>
    /// A Stack of spare MapName objects; the last one pushed is the first handed out.
    /// </summary>
    private readonly Stack<MapName> _mapNamePool = new();
    private readonly List<string> _expiredMapNames = new();
    private SolarSystem _bodyNamesSystem;
    private int _proceduralLabelsDrawn;
    private readonly List<LagrangeHit> _lagrangeHits = new();
    private readonly List<Rect2> _lagrangeHudObstacles = new();
    private readonly List<Vector2> _lagrangePathPoints = new();
    private readonly List<LagrangeNavMarker> _lagrangeNavMarkers = new();
    private System.Nullable<LagrangeSpherePass> _lagrangeSpherePass;
    private UiModal _lagrangeInfo;
    private const float LagrangeIdleAlpha = 0.45f;
    private const float LagrangeMarkerIdleAlpha = 0.3f;
    private const float LagrangeMarkerSelectedAlpha = 0.8f;
    private const float LagrangeInnerFadeFromPx = 22f;
    private const float LagrangeInnerFadeToPx = 70f;
    private const float LagrangeSymbolRadiusPx = 9f;
    private readonly Dictionary<LagrangeMarkerKey, LagrangeMarker> _lagrangeMarkers = new();
    private readonly List<LagrangeMarkerKey> _expiredLagrangeMarkers = new();
    /// <summary>
    /// A 16 × 16 grid: 16 × 16 × 6 = 1536 vertex and colour entries, 17 × 17 = 289 height samples
    /// at cell corners, and 17 points per line.
    /// </summary>
    private const int LagrangeGridCells = 16;
    private readonly Vector2[] _lagrangeGridVerts = new Vector2[LagrangeGridCells * LagrangeGridCells * 6];
    private readonly Color[] _lagrangeGridCols = new Color[LagrangeGridCells * LagrangeGridCells * 6];
    private readonly Color[] _lagrangeGridLineCols = new Color[2U * 3U * 2U];
    private readonly double[] _lagrangeGridHeights = new double[(LagrangeGridCells + 1) * (LagrangeGridCells + 1)];
    private readonly Vector2[] _lagrangeLinePts = new Vector2[LagrangeGridCells + 1];
    private readonly Color[] _lagrangeLineCols = new Color[LagrangeGridCells + 1];
    /// <summary>
    /// Tilt, focal and relief values for the Lagrange grid, with route fades between 50 and 110 px.
    /// </summary>
    private const float LagrangeTilt = 0.62f;
    private const float LagrangeFocal = 2.2f;
    private const float LagrangeRelief = 0.75f;
    private const float LagrangeRouteFadeFromPx = 50f;
    private const float LagrangeRouteFadeToPx = 110f;
    /// <summary>
    /// Loaded stars merge between 3 and 8 px.
    /// </summary>
    private const float LoadedStarMergeStartPx = 3f;
    private const float LoadedStarMergeEndPx = 8f;
    private const float LoadedStarLabelAlpha = 0.88f;
    private Godot.Rid _luminousPointTextureRid;
    private const float LuminousPointExtent = 3.0f;
    /// <summary>
    /// The luminous-point texture is 32 px.
    /// </summary>
    private const int LuminousPointTextureSize = 32;
    private const float LuminousPointCoreFalloff = 18f;
    private const float LuminousPointHaloFalloff = 4.5f;
    private const float LuminousPointHaloStrength = 0.32f;
    /// <summary>
    /// Star points resolve between 1.5 and 4 px.
    /// </summary>
    private const float StarPointResolveStartPx = 1.5f;
    private const float StarPointResolveEndPx = 4f;
    private const float StarPointRadiusPerBodyDot = 1.7f;
    private float _viewHalfShortPx;
    private const float ManualKeepoutMinAlpha = 0.1f;
    private ManualMarks _manualMarks;
    private Vector2[] _mapStripVerts = System.Array.Empty<Vector2>();
    private Vector2[] _mapStripUvs = System.Array.Empty<Vector2>();
    private Color[] _mapStripCols = System.Array.Empty<Color>();
    private int[] _mapStripIndices = System.Array.Empty<int>();
    /// <summary>
    /// Unlike the strip buffers above, these seven cut buffers have no initializer and stay null
    /// until first assigned.
    /// </summary>
    private Vector2[] _mapCutVerts;
    private Color[] _mapCutCols;
    private int[] _mapCutIndices;
    private Vector2[] _mapCutPictureVerts;
    private Vector2[] _mapCutPictureUvs;
    private Color[] _mapCutPictureCols;
    private int[] _mapCutPictureIndices;
    private Vector2[] _mapFanUvs = System.Array.Empty<Vector2>();
    private int _mapFanIndexPerimeterCount;
    private bool _mapFanIndexClosed;
    /// <summary>
    /// A ConditionalWeakTable holds its BodyRings keys weakly. An entry disappears once its key is
    /// collected, and a painter in this table does not keep its rings alive.
    /// </summary>
    private readonly ConditionalWeakTable<BodyRings, RingPainter> _ringPainters = new();
    private readonly List<RingBackdrop> _ringBackdrops = new();
    private const float MissionTargetMinBodyPx = 24f;
    /// <summary>
    /// The arc buffer holds 24 samples + 1 = 25 points.
    /// </summary>
    private const int MissionTargetArcSamples = 24;
    private const float MissionTargetLiftPx = 3f;
    private readonly Vector2[] _missionTargetArc = new Vector2[MissionTargetArcSamples + 1];
    private MissionSurfaceTarget? _missionTargetLabelFor;
    private string _missionTargetLabel;
    private readonly List<NavWarpSpot> _navWarpSpots = new();
    private const float NavMarkerTapMinAlpha = 0.1f;
    /// <summary>
    /// 0.25 s is 250,000 µs when set against the microsecond frame stamp _navMarkerFrameUsec.
    /// </summary>
    private const double NavMarkerFadeResetGapSeconds = 0.25;
    /// <summary>
    /// Exactly two fade slots, created here and never reassigned.
    /// </summary>
    private readonly FadeSlot[] _navMarkerFades = { new FadeSlot(), new FadeSlot() };
    private ulong _navMarkerFrameUsec;
    private float _navMarkerFrameDelta;
    private bool _navMarkerSettle;
    private const float NavPathStartAlpha = 0.65f;
    private const float NavPathEndAlpha = 0.23f;
    private const float NavPathStrokePx = 1.2f;
    /// <summary>
    /// Three points, one triangle.
    /// </summary>
    private readonly Vector2[] _fadeTriangle = new Vector2[3];
    /// <summary>
    /// 10,000 m, that is 10 km.
    /// </summary>
    private const double VesselNavAidSuppressDistanceMetres = 10000.0;
    private const float NebulaTapBodyMaximumRadiusPx = 150f;
    private const float NebulaTapMinimumRadiusPx = 12f;
    private const float NebulaNamedStarMinimumRadiusPx = 80f;
    private const float NebulaNamedStarLabelReach = 1.3f;
    private const float NebulaSoiHaloMinimumRadiusPx = 40f;
    /// <summary>
    /// Nebula tap radius runs from 12 to 28 px, while bodies up to 150 px count for nebula taps.
    /// </summary>
    private const float NebulaTapMaximumRadiusPx = 28f;
    private const float NebulaHitMinimumAlpha = 0.3f;
    private const float NebulaBakingGlowAlpha = 0.35f;
    private const float NebulaLabelOpacity = 0.9f;
    private const float NebulaLabelKeepOutMaximumRadiusPx = 90f;
    private const float NebulaLabelKeepOutMinimumRadiusPx = 3f;
    private const double NebulaFocusViewFraction = 0.7;
    private const double NebulaStarFocusLightYearsPerPixel = 0.02;
    /// <summary>
    /// Fractions of the view height for the two portrait-card centres, 0.26 and 0.66.
    /// </summary>
    private const float PortraitCardUpperCentre = 0.26f;
    private const float PortraitCardLowerCentre = 0.66f;
    private readonly List<NebulaOnScreen> _nebulaeOnScreen = new();
    private readonly List<NebulaHit> _nebulaHits = new();
    private readonly List<(Rect2 Box, NebulaDef Brightest)> _nebulaKeepOut = new();
    private readonly Dictionary<string, (int Root, float Width)> _nebulaLabelWidths = new();
    private readonly Dictionary<string, StarSystemDef> _nebulaCentralStars = new();
    private Func<Vec2D, Vector2> _nebulaProjection;
    /// <summary>
    /// Each array of pairs is kept with the GalacticCatalog field below it.
    /// </summary>
    private (StarSystemDef Star, NovaDef Def)[] _novae = System.Array.Empty<(StarSystemDef, NovaDef)>();
    private GalacticCatalog _novaeCatalog;
    private (StarSystemDef Star, StarDimmingDef Def)[] _dimmingStars = System.Array.Empty<(StarSystemDef, StarDimmingDef)>();
    private GalacticCatalog _dimmingCatalog;
    private const float ContinuationApsisAlpha = 0.85f;
    private const float TracedOrbitStartAlpha = 0.14f;
    private const float TracedOrbitEndAlpha = 0.7f;
    private const float OpenOrbitStartAlpha = 0.7f;
    private const float OpenOrbitEndAlpha = 0.22f;
    /// <summary>
    /// The first argument equals ActiveOrbitWidth (1.04) for the active fade and OtherOrbitWidth
    /// (0.39) for the other fade. The two constants are defined below as separate values.
    /// </summary>
    private readonly OrbitLineFade _activeOrbitFade = new(1.04f, TracedOrbitStartAlpha, TracedOrbitEndAlpha, OpenOrbitStartAlpha, OpenOrbitEndAlpha);
    private readonly OrbitLineFade _otherOrbitFade = new(0.39f, TracedOrbitStartAlpha, TracedOrbitEndAlpha, OpenOrbitStartAlpha, OpenOrbitEndAlpha);
    private readonly List<Vector2> _orbitCutHead = new();
    private const float ActiveOrbitWidth = 1.04f;
    private const float OtherOrbitWidth = 0.39f;
    private const double VesselOrbitFadeStartPx = 2;
    private const double VesselOrbitFadeEndPx = 10;
    /// <summary>
    /// Orbit subdivision uses a 0.35 px sagitta, a 1.5 px minimum segment, a depth limit of 20 and
    /// a 4096-point cap. If each level halved a span, depth 20 would allow 2^20 = 1,048,576 pieces,
    /// far beyond the cap.
    /// </summary>
    private const float OrbitMaxSagittaPx = 0.35f;
    private const float OrbitMinSegmentPx = 1.5f;
    private const int OrbitMaxSubdivDepth = 20;
    private const int OrbitMaxPoints = 4096;
    private const double ApsisFadeStartPx = 22;
    private const double ApsisFadeEndPx = 48;
    /// <summary>
    /// Lead time of 15 seconds.
    /// </summary>
    private const double PocketWorldsBurnPointWarpLeadSeconds = 15.0;
    private readonly List<PlayerGalacticPosition> _remotePlayers = new();
    private readonly HashSet<string> _taggedPlayers = new();
    /// <summary>
    /// Up to 8 built previews. Their ids are queued in build order, so the queue front is the
    /// oldest build, and failed ids are kept in a set.
    /// </summary>
    private const int MaxBuiltPreviewSystems = 8;
    private readonly Dictionary<string, SolarSystem> _builtPreviewSystems = new();
    private readonly Queue<string> _builtPreviewOrder = new();
    private readonly HashSet<string> _failedPreviewBuilds = new();
    private Task<SolarSystem> _previewBuild;
    private string _previewBuildId;
    private (SolarSystemScale Scale, TerrainGeneration Generation) _builtPreviewKey;
    /// <summary>
    /// A budget of 24 procedural labels and a cache of up to 4096 generated names.
    /// </summary>
    private const int ProceduralLabelBudget = 24;
    private const string PlanetMarker = " *";
    private readonly Dictionary<ulong, int> _proceduralLabelIndices = new();
    private readonly List<ProceduralLabelCandidate> _proceduralLabelCandidates = new();
    private readonly Dictionary<ulong, string> _generatedStarNames = new();
    private const int GeneratedStarNameCacheLimit = 4096;
    private StarSystemDef _cameraRemoteStar;
    private int _stellarSoiHalosDrawn;
    private readonly HashSet<string> _stellarSoiSystemsDrawn = new();
    /// <summary>
    /// The stellar SOI fades between 0.06 and 0.14 of the view. This is a view fraction, not
    /// pixels.
    /// </summary>
    private const double StellarSoiFadeStartViewFraction = 0.06;
    private const int RemoteBodyLabelSides = 2;
    private const double StellarSoiFadeEndViewFraction = 0.14;
    private readonly List<ProceduralStarSample> _stellarSoiProceduralScratch = new();
    private const double MaximumNucleusPreviewScale = 12.0;
    /// <summary>
    /// 1/6 ≈ 0.167 light-years per pixel.
    /// </summary>
    private const double MaximumUnresolvedStarSearchLightYearsPerPixel = 1.0 / 6.0;
    private readonly HashSet<ulong> _drawnIndividualStarIds = new();
    private StarLabelCandidate? _remoteRootLabel;
    private GeneratedStarMapCache.Glyph _remoteRootGlyph;
    private const int DepositArcMaxSamples = 512;
    /// <summary>
    /// Eight buckets per octave, so neighbouring buckets differ in zoom by 2^(1/8) ≈ 1.09.
    /// </summary>
    private const double DepositZoomBucketsPerOctave = 8.0;
    private const double DepositClipStepFraction = 0.25;
    private const float DepositMinHalfWidthPx = 3f;
    private const float DepositClearancePx = 1.5f;
    private const float DepositStripeUnitPx = 0.85f;
    private const float DepositCircleStepPx = 6f;
    /// <summary>
    /// 65 samples, a limit of 64 steps plus one point.
    /// </summary>
    private const int DepositCircleMaxSamples = 65;
    private const float DepositStripeMinSpacingPx = 1f;
    private const int DepositStripeMaxSamples = 1024;
    private const float DepositPipStartPx = 6f;
    /// <summary>
    /// Terrain resamples every 250 ms; the mined state refreshes every 1000 ms.
    /// </summary>
    private const ulong DepositTerrainResampleMsec = 250;
    private const float DepositPipStepPx = 3.6f;
    private const float DepositPipRadiusPx = 1.2f;
    private const float DepositRingRadiusPx = 2.6f;
    private const float SectorTickLengthPx = 5f;
    private const float SectorTickAlpha = 0.45f;
    private const float DepositCullMarginPx = 24f;
    private const ulong DepositMinedRefreshMsec = 1000;
    private readonly List<BodyResourceMarks> _resourceMarks = new();
    private WorldState _resourceMarksWorld;
    private SolarSystem _resourceMarksSystem;
    private int _resourceMarksVersion = -1;
    private Vector2[] _depositArcScratch;
    private Vector2[] _depositDownScratch;
    private Vector2[] _depositStripePoints;
    private int[] _depositSecondIndices;
    /// <summary>
    /// Starts at -1, an index that no array element has.
    /// </summary>
    private int _depositSecondIndexed = -1;
    private Color[] _depositStripeColors;
    private const float DepositCapFadeStartPx = 120f;
    private const float DepositCapFadeSpanPx = 60f;
    private const int DepositCapFontPx = 10;
    private const int WidenedArcSamples = 9;
    /// <summary>
    /// A compile-time constant, so any branch on it is fixed when the code is built.
    /// </summary>
    private const bool UseRetainedGalacticNames = true;
    private Godot.Node2D _galacticArt;
    private Godot.Node2D _retainedNameLayer;
    private Godot.Rid _galacticArtRid;
    private Godot.Rid _retainedNameLayerRid;
    private Godot.Font _retainedNameFont;
    private Godot.Vector2 _retainedNameView;
    /// <summary>
    /// Both start at int.MinValue, a value no real frame or order number takes.
    /// </summary>
    private int _retainedNameFrame = int.MinValue;
    private int _retainedNameOrder = int.MinValue;
    private int _retainedNameGeneration;
    private int _retainedNameRebuilds;
    private float _retainedNameOversampling = -1f;
    private readonly Dictionary<MapName, RetainedName> _retainedNames = new();
    private readonly List<MapName> _unusedRetainedNames = new();
    private const double ClusterFocusViewFraction = 0.6;
    private const double StarIndexFocusLightYearsPerPixel = 0.01;
    private const float IndexStarLandscapeX = 0.3f;
    private const float IndexStarPortraitY = 0.3f;
    private readonly List<GalacticDesignation.Candidate> _designationCandidates = new();
    private const float FocusedDiscKeepOutHalfPx = 24f;
    /// <summary>
    /// Label priorities in descending order: charted 400, cluster name 300 (charted − 100), remnant
    /// 150, featured 100, generated member −100.
    /// </summary>
    private const float ChartedLabelPriority = 400f;
    private const float ClusterNameLabelPriority = ChartedLabelPriority - 100f;
    private const float RemnantLabelPriority = 150f;
    private const float GeneratedMemberLabelPriority = -100f;
    private const float StarLabelAreaPx = 11900f;
    /// <summary>
    /// The star label budget is between 12 and 48.
    /// </summary>
    private const int StarLabelMinimumBudget = 12;
    private const int StarLabelMaximumBudget = 48;
    private const float MinimumQueuedLabelAlpha = 0.04f;
    private int _starLabelsPlaced;
    private int _starLabelBudget = StarLabelMinimumBudget;
    private readonly List<StarLabelCandidate> _starLabelCandidates = new();
    private readonly List<string> _placedStarLabelTexts = new();
    private readonly MapLabelMetrics _starLabelMetrics = new();
    private readonly StarMeshBuffers _starMeshBuffers = new();
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes (8 MiB).
    /// </summary>
    private const long StarMeshHistoryBudgetBytes = 8L * 1024 * 1024;
    private const int StarMeshHistoryMaximumLevels = 32;
    private const ulong StarMeshHistoryMaximumAge = 600;
    private const int StarMeshCellBudget = 2500;
    private const int MaximumCachedStarLabels = 192;
    /// <summary>
    /// Stars are labelled down to magnitude 9.5.
    /// </summary>
    private const double LabelledStarMaximumMagnitude = 9.5;
    private const float LabelledStarMinimumDotAlpha = 0.3f;
    private int _starMeshJobsInFlight;
    private bool _starMeshAwaitingUpload;
    private readonly List<StarMeshLevel> _milkyWayStarLevels = new();
    private const float FeaturedLabelPriority = 100f;
    private const int GalaxyWashMaximumTexels = 160;
    private Godot.ShaderMaterial _starSizingMaterial;
    private Godot.Vector2 _starSizingView;
    private Godot.Vector2 _starSizingScales;
    private const float StructureTickClearancePx = 2f;
    /// <summary>
    /// Map visibility fades over 0.35 seconds.
    /// </summary>
    private const double MapVisibilityFadeSeconds = 0.35;
    private const float StructureClusterPx = 26f;
    private const float StructureMarkerCullMarginPx = 240f;
    private const double StructureProjectionMarginPx = 2.0;
    private const float StructureHideNearVesselPx = 40f;
    private readonly List<StructureMarker> _structureMarkerScratch = new();
    private readonly Dictionary<string, GroupAccum> _structureGroupScratch = new();
    private readonly List<int> _structureClusterScratch = new();
    private bool[] _structureUsedScratch = System.Array.Empty<bool>();
    private DeckTapCard _tapCard;
    private readonly List<Rect2> _tapCardObstacles = new();
    private string _closedTapCardKey;
    private ulong _tapCardClosedAtMsec;
    /// <summary>
    /// 300 ms grace before a tap card can reopen.
    /// </summary>
    private const ulong TapCardReopenGraceMsec = 300;
    private Rect2? _tapCardKeepOut;
    private TapCardView _tapCardKeepOutView;
    private readonly List<Rect2> _tapCardPlacementObstacles = new();
    private const double StarFocusMargin = 1.35;
    private const double StarFocusCompanionGap = 20.0;
    private const int ArchivedCraftMenuLimit = 4;
    /// <summary>
    /// A ConcurrentDictionary, which several threads can read and write at once.
    /// </summary>
    private ConcurrentDictionary<string, bool> _pulsarPlanets;
    private readonly HashSet<string> _pulsarPlanetsAsked = new();
    private GalaxyOverlay _pulsarPlanetsOverlay;
    private const double NucleusFocusLightYearsPerPixel = 0.00005;
    /// <summary>
    /// About 4.3 million solar masses.
    /// </summary>
    private const double SagittariusAStarSolarMasses = 4.297e6;
    private readonly List<OrbitLegHit> _plannedLegHits = new();
    private BodyInterceptPrediction _plannedLegsFor;
    private KeplerianElements _plannedLegsOrbit;
    private CelestialBody _plannedLegsPrimary;
    private ulong _plannedLegsBuiltFrame;
    private const int PlannedTransferSections = 6;
    /// <summary>
    /// Dashes of 9 px with 6 px gaps repeat every 15 px.
    /// </summary>
    private const float DashedOrbitDashPx = 9f;
    private const float DashedOrbitGapPx = 6f;
    private const float DashedOrbitCullMarginPx = 4f;
    private const float UniverseDotRadiusPx = 1.8f;
    private const float UniverseMinimumGlowPx = 0.6f;
    private const float UniverseNebulaNameMinimumRadiusPx = 14f;
    private const float UniverseSmudgeMinimumPx = 6f;
    private const float UniverseStarNamesFreePx = 120f;
    private const float UniverseWashFadeStartDiagonals = 20f;
    private const float UniverseWashGoneDiagonals = 40f;
    private Godot.Texture2D _universeGlowTexture;
    private GalaxyOverlay _universeOverlay;
    private UniverseLayout _universeLayout;
    /// <summary>
    /// Keyed by a value tuple of a string and an int, which compares by both parts.
    /// </summary>
    private readonly Dictionary<(string, int), Vector2> _universeNameSizes = new();
    private readonly List<Rect2> _universeKeptFree = new();
    private Rect2 _universeMarkerBox;
    private readonly List<Vec2D> _universeDotCenters = new();
    private GalaxyOverlay _chartedOverlay;
    /// <summary>
    /// In light-years.
    /// </summary>
    private double _chartedStarsExtentLightYears;
    private readonly List<GarleZa.Net.GameSession.MapPlayer> _mapPlayers = new();
    private readonly List<(Rect2 Position, string PlayerId)> _playerHitboxes = new();
    private readonly HashSet<string> _locatedPlayers = new();
    private const double SoiEntryMarkerFadeStartPx = 24;
    private const double SoiEntryMarkerFadeEndPx = 48;
    private const float TappableRemoteMarkerAlpha = 0.5f;
    private const float TargetCraftReticleRadiusPx = 7.0f;
    private readonly VesselMarkerBatch _markerBatch = new();
    private bool _markerBatchOpen;
    private MapViewCamera _markerCamera;
    private Godot.Vector2 _markerView;
    private Godot.Rid _markerCanvas;
    private const float VesselMarkerSizePx = 6.0f;
    /// <summary>
    /// The galaxy wash begins at 1.5 texel-pixels and is full at 4.0. At most 4 washes run per
    /// frame, with a 300 ms crossfade.
    /// </summary>
    private const double GalaxyWashStartTexelPixels = 1.5;
    private const double GalaxyWashFullTexelPixels = 4.0;
    private const float GalaxyWashTexelPx = 8f;
    private const double GalaxyWashPadding = 0.6;
    private const int GalaxyWashMaximumPerFrame = 4;
    private const double GalaxyWashCrossfadeMs = 300.0;
    private const ulong GalaxyWashCacheFrames = 120;
    private const float GalaxyWashMaximumRgb = 3.0f;
    private const float GalaxyWashAlphaGain = 1.0f;
    private const float GalaxyWashMaximumAlpha = 0.85f;
    private const ulong GalaxyWashRetryMs = 5000;
    /// <summary>
    /// Two levels per octave, so each level differs in scale by √2 ≈ 1.41.
    /// </summary>
    private const double GalaxyWashLevelsPerOctave = 2.0;
    private const float GalaxyWashStandInMaximum = 1.25f;
    private const float GalaxyWashOpensInsideAlpha = 0.5f;
    private const double NebulaWashNoiseCellsAcrossView = 2.5;
    private const float NebulaWashFilamentAmount = 0.28f;
    private const double NebulaWashNoisePeriod = 256.0;
    /// <summary>
    /// The field initializer runs before any constructor body, so these workers exist before the
    /// constructor begins.
    /// </summary>
    private readonly GalaxyWashWorker[] _galaxyWashWorkers = CreateGalaxyWashWorkers();
    private readonly Node2D _galaxyWashCanvas;
    private readonly Node2D _nebulaWashCanvas;
    private Godot.Rid _galaxyWashCanvasRid;
    private Godot.Rid _nebulaWashCanvasRid;
    private Godot.ShaderMaterial _nebulaWashMaterial;
    private readonly Dictionary<string, GalaxyWashCache> _galaxyWashes = new();
    private readonly List<string> _galaxyWashEvictions = new();
    private int _galaxyWashesThisFrame;
    private int _galaxyWashJobsInFlight;
    private Vec2D _washFrameOrigin;
    private Vec2D _washFrameX;
    private Vec2D _washFrameY;
    private double _washFrameSpanLightYears;
    private bool _nebulaWashNoiseSet;
    /// <summary>
    /// One entry per noise uniform WriteNoiseUniform keeps: origin, x and y axes of both octaves.
    /// </summary>
    private readonly Vector2[] _nebulaWashNoiseWritten = new Vector2[6];
    private float _nebulaWashOctaveWritten;
    private readonly Vector2[] _washQuadPoints = new Vector2[4];
    private readonly Vector2[] _washQuadUvs = new Vector2[4];
    private readonly Color[] _washQuadColours = new Color[4];
    /// <summary>
    /// These readonly references (wheel zoom, host, painter) stay fixed for the controller's
    /// lifetime.
    /// </summary>
    private readonly MapWheelZoom _wheelZoom;
    private Godot.Vector2 _wheelZoomPointer;
    private readonly MapView _host;
    private readonly MapCanvasPainter _painter;
    private string _selectedVesselId;
    private readonly List<PointHitRegion<StarHitTarget>> _starHitRegions = new();
    private readonly List<PointHitRegion<GalaxyDef>> _galaxyHitRegions = new();
    private readonly List<PointHitRegion<RemoteBodyTarget>> _remoteBodyHitRegions = new();
    private readonly List<ProceduralStarSample> _proceduralStarScratch = new();
    /// <summary>
    /// A HashSet of value tuples, compared by both coordinates, so each cell pair is stored once.
    /// </summary>
    private readonly HashSet<(long, long)> _galacticCatalogCells = new();
    private Godot.Texture2D _galacticStarPointTexture;
    private Godot.Texture2D _clusterKnotTexture;
    private StarSystemDef _starZoomAnchor;
    private GalaxyDef _galaxyZoomAnchor;
    private StarSystemDef _remotePreviewStar;
    private SolarSystem _remotePreviewSystem;
    private double _remotePreviewRadiusLightYears;
    private double _remotePreviewEvalTime;
    private bool _remotePreviewVisibleLastDraw;
    private bool _remotePreviewUsesWorldTime;
    private readonly Dictionary<string, double> _remotePreviewFrozenTimes = new();
    /// <summary>
    /// 0 until first written.
    /// </summary>
    private double _metresPerPixel;
    private string _lockBodyIdValue;
    private string _lockVesselIdValue;
    private LagrangeTarget _lockLagrange;
    private Vec2D _lockAnchorWorld;
    private StarSystemDef _lockSystem;
    private Vec2D _lockSystemRootWorld;
    /// <summary>
    /// The pan offset is stored as a PreciseVec2, while most other positions here are Vec2D.
    /// </summary>
    private PreciseVec2 _panOffset;
    /// <summary>
    /// Delegates, null until assigned.
    /// </summary>
    private System.Func<Vec2D, Vec2D, Vector2> _galacticOffsetToScreen;
    private System.Func<Vec2D, double> _galacticFocusDistanceLightYears;
    private double _cameraAngle;
    private bool _rotationEngaged;
    private bool _panning;
    private bool _panMoved;
    private Godot.Vector2 _panStartMouse;
    /// <summary>
    /// The mouse drag uses the same 12 px slop as touch taps, so both inputs share one tap
    /// tolerance.
    /// </summary>
    private readonly MouseDrag _mouseDrag = new(TouchTapSlopPx);
    private OverlayActionMenu _openMenu;
    private BodyInfoPanel _infoPanel;
    /// <summary>
    /// Screen positions keyed by touch index.
    /// </summary>
    private readonly Dictionary<int, Godot.Vector2> _touchPoints = new();
    private bool _touchPanning;
    private int _touchPanIndex;
    private Godot.Vector2 _touchStartScreen;
    private Godot.Vector2 _touchLastScreen;
    private bool _touchMoved;
    private bool _touchPinching;
    /// <summary>
    /// 500 ms hold threshold.
    /// </summary>
    private const ulong MarkerHoldMs = 500;
    private ulong _touchPressMs;
    private bool _touchHoldFired;
    /// <summary>
    /// Pinch start distance and scale.
    /// </summary>
    private double _pinchStartDistance;
    private double _pinchStartMetresPerPixel;
    private Godot.Vector2 _pinchLastFocal;
    /// <summary>
    /// 3600 seconds, one hour.
    /// </summary>
    private const double BodyBurnAutoReduceLeadSeconds = 3600.0;
    private const float OrbitTapTolerancePx = 10f;
    private const float BodyCoreTapPx = 12f;
    /// <summary>
    /// 64 steps: 65 = 64 + 1 sample points, and 129 = 2 × 64 + 1 drawn points.
    /// </summary>
    private const int DegenerateTrajectorySteps = 64;
    private const int DegenerateTrajectorySampleCapacity = 65;
    private const int DegenerateTrajectoryDrawCapacity = 129;
    private const float TouchTapSlopPx = 12f;
    /// <summary>
    /// The desktop body dot is 3 px; the mobile dot starts from a 2.5 px base. Mobile orbit strokes
    /// use a 1.4 boost with a 1.1 floor.
    /// </summary>
    private const float DesktopBodyDotRadiusPx = 3f;
    private const float MobileBodyDotRadiusBasePx = 2.5f;
    private const float MobileOrbitStrokeBoost = 1.4f;
    private const float MobileOrbitStrokeFloor = 1.1f;
    private const float DesktopNavBracketStrokePx = 1.8f;
    private const float MobileNavBracketStrokeBasePx = 1.4f;
    private bool _mobileMapSizing;
    /// <summary>
    /// Values kept beside the cached degenerate preview: the position, velocity, focus, scale,
    /// angle, view size, terrain version and mu it was taken with.
    /// </summary>
    private Vec2D _degeneratePreviewPosition;
    private Vec2D _degeneratePreviewVelocity;
    private Vec2D _degeneratePreviewFocus;
    private double _degeneratePreviewMetresPerPixel;
    private double _degeneratePreviewCameraAngle;
    private Godot.Vector2 _degeneratePreviewView;
    private int _degeneratePreviewTerrainVersion;
    private double _degeneratePreviewMu;
    /// <summary>
    /// Rotation limits: altitude up to 250,000 m. Enter and exit values differ, with periapsis
    /// margins of 0 and 1000 and zoom at 700 and 100 px, which leaves a gap between the two.
    /// Slewing uses a 0.25 s time constant.
    /// </summary>
    private const double RotateAltitudeMaxM = 250000.0;
    private const double RotatePeEnterMargin = 0.0;
    private const double RotatePeExitMargin = 1000.0;
    private const double RotateZoomEnterPx = 700.0;
    private const double RotateZoomExitPx = 100.0;
    private const double RotateSlewTauSec = 0.25;
    /// <summary>
    /// 1440 samples for vessel orbits against 256 for body orbits.
    /// </summary>
    private const int VesselOrbitSamples = 1440;
    private const int BodyOrbitSamples = 256;
    private readonly Dictionary<string, Godot.Vector2> _vesselHitboxes = new();
    private readonly Dictionary<string, Godot.Vector2> _remoteVesselHitboxes = new();
    private readonly List<BodyHitRegion> _bodyHitRegions = new();
    private bool _orbitTapsEnabled;
    private bool _stellarTrajectoryTappable;

    /// <summary>
    /// Orbit-leg, maneuver-node and label-index lists for the current vessel orbit.
    /// </summary>
    private readonly List<OrbitLegHit> _orbitLegHits = new();
    private readonly List<OrbitLegHit> _maneuverNodeLegHits = new();
    private readonly List<int> _continuationApsisLabelLegIndices = new();
    /// <summary>
    /// The leg cache records the rails state, vessel, nav target, primary, section count, frame,
    /// evaluation time and elements it was built from.
    /// </summary>
    private RailsState _legCacheRails;
    private string _legCacheVesselId;
    private string _legCacheNavTargetId;
    private CelestialBody _legCachePrimary;
    private int _legCacheTrajectorySections;
    private ulong _legCacheBuiltFrame;
    private double _legCacheEvalTime;
    private KeplerianElements _legCacheElements;
    /// <summary>
    /// The leg cache ages out at 30 frames, and the chain is rebuilt every 6 frames.
    /// </summary>
    private const ulong LegCacheMaxAgeFrames = 30;
    private const ulong LegChainRebuildFrames = 6;
    private ManeuverNode _maneuverNodeCacheNode;
    private int _maneuverNodeCacheTrajectorySections;
    private bool _gravityAssistEntryGuideReady;
    private Godot.Vector2 _gravityAssistEntryCentre;
    private Vec2D _gravityAssistEntryRel;
    private double _gravityAssistEntryTime;
    private Godot.Vector2 _gravityAssistEntryLabelAnchor;
    private string _gravityAssistEntryRouteLabel;
    private float _gravityAssistEntryGuideAlpha;
    private ulong _maneuverNodeCacheBuiltFrame;
    private Godot.Vector2? _mouseHoverScreen;
    private readonly List<Rect2> _navMarkerKeepouts = new();
    private readonly List<ManeuverNodeHandleHit> _maneuverNodeHandleHits = new();
    private Godot.Vector2 _maneuverNodeScreen;
    private float _maneuverNodeAlpha;
    private string _maneuverNodeLabel;
    private double _maneuverNodeLabelDeltaV;
    private string _maneuverNodeCountdown;
    /// <summary>
    /// Starts at -1, a second the countdown never shows.
    /// </summary>
    private long _maneuverNodeCountdownSecond = -1;
    private ManeuverNodeDrag _maneuverNodeDrag;
    /// <summary>
    /// 5 delta-v per pixel, so a 20 px drag is 100.
    /// </summary>
    private const double ManeuverNodeDeltaVPerPixel = 5.0;
    private const float ManeuverNodeMoveTolerancePx = 72f;
    /// <summary>
    /// The node centre is hit within 8 px; moves are tolerated up to 72 px.
    /// </summary>
    private const float ManeuverNodeCentreHitRadiusPx = 8f;
    private Vessel _degeneratePreviewVessel;
    private CelestialBody _degeneratePreviewBody;
    /// <summary>
    /// Starts from DegenerateTrajectoryPreview.Empty, with the valid flag false.
    /// </summary>
    private readonly DegenerateTrajectoryPreview _degeneratePreviewCache = DegenerateTrajectoryPreview.Empty;
    private bool _degeneratePreviewCacheValid;
    private bool _degeneratePreviewClickable;

    /// <summary>
    /// 1/60 s ≈ 0.0167 s between redraws.
    /// </summary>
    private const double MapRedrawInterval = 1.0 / 60.0;
    private double _redrawAccum;
    private bool _redrawRequested;
}
