/*
 * Keeps the art map slots (height, cloud, depth, gradient and ring) of the body being edited in
 * step with its JSON, and works out which picture files a reference points to. On opening,
 * BeginArtSlots takes bytes from the workspace and queues reads for slots whose reference names
 * this body's own mod path. FinishArtSlots must run after those reads so it can fill the slots in
 * the same order. RetargetArtReferences moves owned references to a new sprite stem when the body
 * id changes, and ArtChanges turns the slots into file writes and clears for a save. Inherited
 * references resolve through composition provenance to the stock art root or to the owning
 * installed mod, and imported grayscale maps are checked against the ground picture's canvas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using GarleZa.Core.Assets;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Galaxy;
using GarleZa.Engine;
using GarleZa.Engine.Structures;
using GarleZa.Mods;
using Godot;
using FileAccess = Godot.FileAccess;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Set from the opening reads in FinishArtSlots and passed to the Look checks in LookFindings.
    /// </summary>
    private CloudMapSeamReport? _cloudSeam;
    /// <summary>
    /// Base directory for art owned by the built-in catalogs. ArtFileOf falls back to it when there
    /// is no provenance owner, and InheritedCanvas uses it when the body source gives no directory.
    /// </summary>
    private const string StockBodyArtRoot = "res://assets/bodies";
    /// <summary>
    /// Sprite stem that owned art paths were last built under. It is null until the first
    /// RetargetArtReferences call, so that first call never rewrites the water map reference.
    /// </summary>
    private string? _artStem;
    private const double DefaultRockSizeMetres = 20d;
    private const double DefaultRockMassKg = 1000d;
    private const double DefaultRockRelativeDensity = 2d;
    private const string TerrainCavesPath = "terrain.caves";
    private const string FreeTracksPath = "terrain.freeTracks";
    private const string MaterialMaskPath = "terrain.materialMask";
    private const double CaveFramingSkyFraction = 0.15;
    private const double CaveFramingMargin = 1.4;
    private const double CaveFramingHeights = 8d;
    private const double CaveFramingOpenings = 3d;
    private const double CaveFramingMinimumMetres = 60d;
    private Control? _cavesHeading;
    private const string ParkedCloudCoverKey = "parkedCloudCover";
    private const string ParkedOverlayRefKey = "parkedOverlayRef";
    private const string ParkedGradientKey = "parkedAtmosphereGradient";
    private const string CloudSpeedPath = "appearance.cloudCover.speedMetresPerSecond";
    private const string CloudFadeStartPath = "appearance.cloudCover.fadeStartPixels";
    private const string CloudFadeEndPath = "appearance.cloudCover.fadeEndPixels";
    private JsonObject? _parkedCloudCover;
    private byte[]? _parkedOverlayBytes;
    private string? _parkedOverlayRef;
    private Label? _cloudLiveLabel;
    private const string CompactScalingPath = "atmosphere.compactScaling";
    private Label? _compactAtmosphereSummary;
    private const string AtmosphereProfilePath = "atmosphere.profile";
    private const string AtmosphereLayersPath = "atmosphere.profile.layers";
    private int _environmentLayer;
    private int _environmentGraphQuantity;
    private double _environmentAltitude;
    private bool _environmentNight;
    private AtmosphereProfileGraph? _environmentGraph;
    private Label? _environmentReadout;
    private const float FieldLabelShare = 0.4f;
    private const float FieldLabelMinWidth = 110f;
    private const float FieldLabelMaxWidth = 240f;
    private const float FieldLabelMaxWidthMobile = 150f;
    private const float FieldLineMaxWidth = 540f;
    private const float FieldStackBelowWidth = 320f;
    private const float FieldAdornmentWidth = 14f;
    private const float FieldInputMinWidth = 96f;
    private const float JumpPickerWidth = 520f;
    private const int JumpFilterThreshold = 12;
    private const float JumpContentHeightFraction = 0.78f;
    private const string LightingEnabledPath = "appearance.lighting.enabled";
    private const string DayLengthPath = "appearance.lighting.dayLengthSeconds";
    private const string PhasePath = "appearance.lighting.phaseRad";
    private const string NightBrightnessPath = "appearance.lighting.nightBrightness";
    private const string GroundNightBrightnessPath = "appearance.lighting.groundNightBrightness";
    private const string TerminatorSoftnessPath = "appearance.lighting.terminatorSoftness";
    private const string TerminatorPath = "appearance.lighting.terminator";
    private const double DefaultVisualDaySeconds = 86400d;
    private const string GeneratedArtPath = "appearance.generatedArt";
    private string? _appliedLook;
    private string? _appliedLookArt;
    private BodyDef? _decodedCandidate;
    private int _paletteShiftGestures;
    private bool _paletteRebuildAfterGesture;
    private bool _paletteRebuildQueued;
    private const uint UnreadablePaletteArgb = 0xFF808080u;
    internal const string CoastDetailPath = "water.coastDetail";
    private const string ResourcesPath = "resources";
    private const string RegionsPath = "resources.regions";
    private const string RegionsErrorPath = "resources/regions";
    private const string OreCountErrorKey = "resources.regions.count";
    private const float OreDragThresholdPx = 8f;
    private const float OrePickSlopDesktopPx = 8f;
    private const float OrePickSlopTouchPx = 20f;
    private ResourceRegionMode _oreMode;
    private int? _oreCount;
    private VBoxContainer? _oreHost;
    private VBoxContainer? _oreListHost;
    private Label? _oreSummary;
    private OreRegionOverlay? _oreOverlay;
    private OreGesture _oreGesture;
    private CelestialBody? _oreLayoutBody;
    private BodyResources _oreLayoutProfile;
    private BodyResources? _oreEdited;
    private bool _oreEditedValid;
    private CelestialBody? _oreFormBody;
    private const string PlumesPath = "appearance.surfacePlumes";
    private const string PlumesErrorPath = "appearance/surfacePlumes";
    private const float PlumeDragThresholdPx = 8f;
    private const float PlumePickSlopDesktopPx = 8f;
    private const float PlumePickSlopTouchPx = 20f;
    private const int PlumeTimelineSamples = 160;
    private const int PlumeTimelineCycles = 3;
    private const double PlumeTimelineSteadySpan = 3600d;
    private const float PlumeTimelineHeightPx = 44f;
    private const float PlumeActivityTimelineHeightPx = 28f;
    private const float PlumeEditorPeekPx = 180f;
    private const int PlumeNameMaxLength = 40;
    private const double PercentScale = 100d;
    private const int PlumeSliderDigits = 4;
    /// <summary>
    /// Equals 180/π.
    /// </summary>
    private const double DegreesPerRadian = 57.29577951308232;
    private const int AngleDegreeDigits = 1;
    private const int AngleRadianDigits = 4;
    private const double HintKilometresFromMetres = 10000d;
    private string? _plumeIssue;
    private bool _plumeLegacy;
    private bool _plumeUnreadable;
    private VBoxContainer? _plumeHost;
    private Label? _plumeSummary;
    private Control? _plumeEditor;
    private int _plumeEditorToken;
    private BodyStudioPlumeOverlay? _plumeOverlay;
    private Control? _plumePreviewReadout;
    private Label? _plumePreviewReadoutText;
    private PlumeGesture _plumeGesture;
    private BodyStudioPlumeTimeline? _plumeTimeline;
    private Label? _plumeTimelineCaption;
    private Label? _plumeClockLabel;
    private Label? _plumeEruptingReadout;
    private BodyStudioPlumeTimeline? _plumeActivityTimeline;
    private Label? _plumeActivityReadout;
    private int _plumeDataVersion;
    private bool _plumesAllErupting;
    private int _plumeFormGeneration;
    private PlumeLook _plumeHeightBase;
    private CelestialBody? _plumeLaunchBody;
    private const string PercentSymbol = "%";
    private const string DegreeSymbol = "°";
    private const string SecondSymbol = "s";
    private const string SkyGradientPath = "appearance.skyGradient";
    private const string OneColorSkyPreset = "one-color";
    private const int SkyGradientPreviewTexels = 256;
    private string? _appliedSkyPreset;
    private string? _appliedSkyPresetJson;
    private TextureRect? _skyPreviewStrip;
    private Label? _skyPreviewLow;
    private Label? _skyPreviewHigh;
    private const string StarLookPath = "appearance.star";
    private string? _systemId;
    private GalaxyOverlay _scopeBaseOverlay;
    private InstalledMod? _scopeBaseOverlayMod;
    private IReadOnlyList<BodyDef>? _systemBaseCache;
    private InstalledMod? _systemBaseCacheMod;
    private const string TerrainLayersPath = "terrain.layers";
    private const string TerrainFeaturesPath = "terrain.features";
    private TerrainProfileGraph? _terrainGraph;
    private Label? _terrainLaunchLabel;
    private Label? _terrainStats;
    private const float HiddenLayerAlpha = 0.62f;
    private int _terrainGraphZoom;
    private const double TerrainFocusMinimumWidthMetres = 400d;
    private const double TerrainFocusMaximumWidthFraction = 0.0625;
    private const double TerrainFocusMaximumWidthMetres = 250000d;
    private const double FeatureWidthOfView = 0.12;
    private const double FeatureMinimumWidthMetres = 200d;
    private const double FeatureDefaultMaximumHeightFraction = 0.0025;
    private const double TerrainFeatureNearbyMetres = 20000d;
    private const string SpawnAnglePath = "spawnAngleRad";
    private const string WaterColorKey = "waterColor";
    private const int MaskPreviewMaxSide = 384;
    private const int SuggestedWaterColors = 6;
    private const float MaskOverlayStrength = 0.6f;
    private WaterColorRule _waterRule;
    private Image? _maskSource;
    private object? _maskSourceKey;
    private TextureRect? _maskPreview;
    private Label? _maskStats;
    private VBoxContainer? _maskWarnings;
    private Button? _maskBake;
    private WaterMaskStats _maskLastStats;
    private readonly BodyStudioScene _host;
    /// <summary>
    /// Equals −π/2 radians.
    /// </summary>
    private const double PreviewSurfaceAngle = -1.5707963267948966;
    private const double PreviewMinZoom = 1e-11;
    private const double PreviewMaxZoom = 200d;
    private const double PreviewSurfaceZoom = 18d;
    private const double PreviewGroundLineFraction = 0.1;
    private const double PreviewCameraZoomFloor = 1.05e-05;
    private const int PreviewMaxViewportEdgePx = 4096;
    private const float PreviewPreferredHeightToWidth = 0.75f;
    private const float PreviewMinHeightToWidth = 0.5f;
    private const float PreviewMaxWindowHeightShare = 0.55f;
    private const float PreviewShortLandscapeWindowHeightShare = 0.8f;
    private const int PlumesTab = 9;
    private const int ResourcesTab = 10;
    private const int ValidationTab = 11;
    private const int AsteroidsTab = 7;
    private const int LookTab = 8;
    private const string SectionRootMeta = "body_studio_section_root";
    private BodyStudioHandoff.Request _request;
    private InstalledMod _mod;
    private BodyPatchEditorModel _model;
    private BodyCatalogComposition.Result? _composition;
    private int _tab;
    private CanvasLayer? _backgroundLayer;
    private CanvasLayer? _uiLayer;
    private MarginContainer? _rootMargin;
    private HBoxContainer? _header;
    private Button? _backButton;
    private Label? _title;
    private Label? _previewCaption;
    private Button? _sectionButton;
    private UiModal? _sectionPicker;
    private Label? _atmosphereSummary;
    private UiDisclosure? _buoyancyAdvanced;
    private bool? _buoyancyAdvancedExpanded;
    private HBoxContainer? _headerActions;
    private Button? _headerDeleteButton;
    private Button? _headerSaveButton;
    private Button? _headerApplyButton;
    private Button? _headerPreviewButton;
    private Button? _headerUndoButton;
    private Button? _headerRedoButton;
    private bool _landscapePreviewOpen;
    private bool _stackedPreviewOpen;
    private UiDisclosure? _stackedPreview;
    private ScrollContainer? _stackedPageScroll;
    private Control? _workspace;
    private VBoxContainer? _form;
    private Label? _status;
    private bool _statusIsError;
    private ulong _statusHoldUntilMsec;
    private const ulong StatusHoldMsec = 4000UL;
    private const ulong ErrorStatusHoldMsec = 7000UL;
    private Control? _previewContainer;
    private Control? _previewFrameBox;
    private SubViewport? _previewViewport;
    private Node2D? _previewWorld;
    private Node2D? _previewFrame;
    private BodyColliderOutline? _previewOutline;
    private bool _showColliderOutline;
    private BodyAtmosphereTopOutline? _previewAtmosphereTop;
    private bool _showAtmosphereTop;
    private bool _terrainBakeBusy;
    private string? _terrainBakeNote;
    private string? _terrainBakeError;
    private PlanetVisual? _planet;
    private StarfieldVisual? _previewStarfield;
    private StructureSpawner? _previewStructures;
    private Camera2D? _camera;
    private MapView? _previewMap;
    private byte[]? _pictureBytes;
    private Texture2D? _pictureTexture;
    private bool _pictureFromWorkspace;
    private bool _pictureCleared;
    private byte[]? _closeBytes;
    private Texture2D? _closeTexture;
    private bool _closeCleared;
    private int _previewWarpIndex;
    private Label? _previewWarpLabel;
    private Label? _overlayLiveLabel;
    private bool _waterImportBusy;
    private bool _waterMapDerived;
    private string? _waterMapDeriveFailure;
    private Control? _waterMapSection;
    private PreviewMode _previewMode;
    private double _previewRotation;
    private bool _previewZoomAuto;
    private bool _previewFrameAuto;
    private const double PreviewFallbackHeightPx = 480d;
    private bool _previewPinching;
    private double _previewPinchDistance;
    private Vector2 _previewPinchCentroid;
    private double _previewTime;
    private double _evaluationDelay;
    private bool _dirty;
    private bool _draftPending;
    private BodyDef? _candidate;
    private BodyDef? _lastGoodCandidate;
    private Label? _orbitZoneHint;
    private string? _targetBodyId;
    private bool _contentReady;
    private CanvasLayer? _loadingCurtain;
    private Vector2 _devPanPerFrame;
    private const float FormStretchRatio = 1.5f;
    private Button? _dayNightToggle;
    /// <summary>
    /// ThreadStatic gives each thread its own copy, so a value cached on one thread is never seen
    /// on another.
    /// </summary>
    [ThreadStatic]
    private static (int, float)? _widestUnitSymbol;
    private const string SurfaceTextureStylePath = "appearance.surfaceTexture.style";
    private string? _lastPreviewSignature;
    private Task<SolarSystem>? _previewBuild;
    private PreviewBuildRequest _previewBuildRequest;
    private bool _previewBuildQueued;
    private SolarSystem _previewSystem;
    private string? _previewSystemKey;
    private bool _previewBusy;
    private CelestialBody? _previewBody;
    private const float PreviewBusyAlpha = 0.55f;
    private double _lastPreviewFinishMs;
    private StructureDef _previewSpawnPad;
    private const double PreviewPixelScale = 1d;
    private const int PictureMaxAxisPx = 4096;
    private const string FaceArtPath = "appearance.generatedArt.";
    private const string NoiseTerrainKind = "noise";
    private const string SampledTerrainKind = "sampledRadial";
    private int _colliderPreviewSeq;
    private const double DuplicateMinimumSpacingMetres = 40d;
    private const double DuplicateSpacingFactor = 1.5;
    private InstalledMod? _comparisonCacheMod;
    private Dictionary<string, byte[]>? _comparisonCacheAssets;
    private string? _comparisonCacheTarget;
    private Dictionary<string, BodyDef>? _comparisonCacheModBodies;

    /// <summary>
    /// Lazily yields the five slots in a fixed order on every call. BeginArtSlots queues reads in
    /// this order and FinishArtSlots pairs results by index, so reordering here also changes which
    /// read fills which slot.
    /// </summary>
    private IEnumerable<ArtMapSlot> ArtSlots()
    {
        yield return _heightMap;
        yield return _cloudMap;
        yield return _depthMap;
        yield return _gradientMap;
        yield return _ringMap;
    }

    /// <summary>The reference a picture keeps when it moves to another slot; readable bytes of an inherited file come along.</summary>
    private string MovedPictureReference(BodyArtFile from, string reference, BodyArtFile to, out byte[]? bytes)
    {
        // Cleared first so that every early return reports nothing to carry over.
        bytes = null;
        // The source slot resolves against this mod's directory only when the mod overrides that
        // path; otherwise it resolves against whoever supplies the base value.
        string? file = ArtFileOf(from, reference, _model.PathOverridden(SlotPath(from)));
        if (file == null)
        {
            // An unresolvable reference is kept as it is. The move then copies the text and brings
            // no bytes.
            return reference;
        }
        // If the base already gives the target slot a reference to the same resolved file, that
        // string is reused so the target keeps its inherited text and no copy is needed.
        if (BodyPatchEditorModel.Read(_model.BaseJson, SlotPath(to)) is JsonValue value
            && value.TryGetValue(out string? existing)
            && ArtFileOf(to, existing, false) == file)
        {
            return existing;
        }
        if (file.StartsWith("res://", StringComparison.Ordinal))
        {
            return file;
        }
        // Godot returns an empty array when the read fails. In that case bytes stays null and the
        // original reference is returned unchanged.
        byte[] read = FileAccess.GetFileAsBytes(file);
        if (read.Length != 0)
        {
            bytes = read;
        }
        return reference;
    }

    /// <summary>
    /// Joins the segments from BodyArtFiles.JsonPath with dots, so segments "a" and "b" become
    /// "a.b", the form the model and provenance keys use.
    /// </summary>
    private static string SlotPath(BodyArtFile file)
        => string.Join('.', BodyArtFiles.JsonPath(file));

    /// <summary>The file a reference names, resolved against the mod itself or the owner of the base value.</summary>
    private string? ArtFileOf(BodyArtFile file, string reference, bool own)
    {
        string? directory;
        // With own set, the reference belongs to this mod, so its directory is the base no matter
        // what provenance says.
        if (own)
        {
            directory = _mod.Directory;
        }
        else
        {
            // A missing owner or any of the three built-in owner ids resolves against the stock
            // art root. Any other id must match an installed mod's manifest id, and if no mod
            // matches, the directory is null and the method returns null.
            string? owner = BaseOwner(SlotPath(file));
            bool stock = owner is null or "stock" or "charted" or "generated";
            directory = stock
                ? StockBodyArtRoot
                : _installed.Find(mod => mod.Manifest.Id == owner)?.Directory;
        }
        return directory == null ? null : ModAssetPathPolicy.ResolveTextureRef(directory, reference);
    }

    /// <summary>The provenance of a path, else of its nearest parent.</summary>
    private string? BaseOwner(string path)
    {
        // Without a composition there is no provenance to consult, and ArtFileOf treats the null
        // owner as stock.
        if (_composition is null)
        {
            return null;
        }
        string key = path;
        // Walks up one dotted segment at a time until a key has an owner. For "a.b.c" it tries
        // "a.b.c", then "a.b", then "a", and returns null once no dot remains.
        while (true)
        {
            if (_composition.Provenance.TryGetValue(key, out string? owner))
            {
                return owner;
            }
            if (!key.Contains('.'))
            {
                return null;
            }
            key = key.Substring(0, key.LastIndexOf('.'));
        }
    }

    private void MoveInheritedGroundToClose(string ground)
    {
        // Moves the far picture's ground reference into the close surface slot, carrying the
        // file's bytes when it is a readable non-packaged file.
        string reference = MovedPictureReference(BodyArtFile.Picture, ground, BodyArtFile.SurfacePicture, out byte[]? bytes);
        if (bytes != null)
        {
            // The carried bytes become this body's own close picture only if they decode to a
            // texture. The reference then switches to the mod's own close picture path under the
            // current sprite key.
            Texture2D? texture = LoadPictureTexture(bytes);
            if (texture != null)
            {
                _closeBytes = bytes;
                _closeTexture = texture;
                reference = ModLayout.BodyClosePicturePath(SpriteKey(CandidateId()));
            }
        }
        // When no bytes came along or they did not decode, the reference from
        // MovedPictureReference is written unchanged.
        _model.SetNode("appearance.picture.surfaceTexture", JsonValue.Create(reference));
    }

    private string? ArtReference(string path)
    {
        // Reads the effective value, base merged with edits. A missing node, a non-string value,
        // or empty or whitespace text all count as no reference.
        if (_model.EffectiveNode(path) is not JsonValue value
            || !value.TryGetValue(out string? reference)
            || string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }
        return reference;
    }

    /// <summary>
    /// Own paths always use the current candidate id's sprite key, so they follow renames through
    /// RetargetArtReferences.
    /// </summary>
    private string OwnArtPath(BodyArtFile file)
        => BodyArtFiles.ModPath(SpriteKey(CandidateId()), file);

    /// <summary>Declares every optional map path before locked reads start.</summary>
    private void BeginArtSlots(BodyStudioWorkspace workspace, string? targetId, OpeningPictures opening)
    {
        // Bytes saved in the workspace win. Slots left null here may still be filled from disk by
        // the queued reads.
        _heightMap.Bytes = workspace.HeightMap;
        _cloudMap.Bytes = workspace.CloudMap;
        _depthMap.Bytes = workspace.DepthMap;
        _gradientMap.Bytes = workspace.AtmosphereGradient;
        _ringMap.Bytes = workspace.RingProfile;
        // Drops cached ring previews so that no texture from an earlier session outlives the new
        // ring bytes.
        RingProfileTextures.ClearPreviews();
        // Hands the cloud bytes to the opening step. If they are null, the queued read fills the
        // slot later and FinishArtSlots takes the seam report from the opening.
        opening.CloudMap = _cloudMap.Bytes;
        // A body with no target id has no stored files yet, so no reads are queued.
        if (string.IsNullOrWhiteSpace(targetId))
        {
            return;
        }
        string stem = SpriteKey(targetId);
        foreach (ArtMapSlot slot in ArtSlots())
        {
            // Only slots with no workspace bytes whose reference names this mod's stem path for
            // that slot are read. Inherited references are resolved elsewhere and are not loaded
            // into the slot.
            if (slot.Bytes == null
                && BodyArtFiles.NamesModPath(ArtReference(slot.Path), stem, slot.File))
            {
                opening.ArtReads.Add((slot, stem));
            }
        }
    }

    private void FinishArtSlots(OpeningPictures opening)
    {
        // Pairs each queued read with its result by position, so ArtBytes must be in the same
        // order as ArtReads with at least as many entries.
        for (int i = 0; i < opening.ArtReads.Count; i++)
        {
            opening.ArtReads[i].Slot.Bytes = opening.ArtBytes[i];
        }
        _cloudSeam = opening.CloudSeam;
    }

    /// <summary>Re-derive all currently owned art paths for the current body id.</summary>
    private void RetargetArtReferences()
    {
        string stem = SpriteKey(CandidateId());
        // Runs only when the stem changed since the last call. A water map reference still
        // pointing at the old stem's generated sidecar is moved to the new stem's sidecar, and any
        // other water map reference is left alone.
        if (_artStem != null && _artStem != stem)
        {
            JsonNode? node = _model.EffectiveNode("water.mapFile");
            if (node is JsonValue value
                && value.TryGetValue(out string? current)
                && StoragePaths.MaySameRelativeFile(current, GeneratedLiquidMap.SidecarPath(_artStem)))
            {
                _model.SetNode(
                    "water.mapFile",
                    JsonValue.Create(GeneratedLiquidMap.SidecarPath(stem)));
            }
        }

        // Recorded before the slots are rewritten so that the next call compares against this
        // stem.
        _artStem = stem;
        foreach (ArtMapSlot slot in ArtSlots())
        {
            // Only slots holding their own bytes and a non-blank reference are repointed to the
            // new own path. Slots without bytes keep inherited references untouched.
            if (slot.Bytes != null && ArtReference(slot.Path) != null)
            {
                _model.SetNode(slot.Path, JsonValue.Create(OwnArtPath(slot.File)));
            }
        }
        // The parked cloud cover and gradient objects are updated too, so restoring them later
        // points at the current stem and not the old one.
        if (_parkedCloudCover?["mapFile"] != null && _cloudMap.Bytes != null)
        {
            _parkedCloudCover["mapFile"] = OwnArtPath(BodyArtFile.CloudMap);
        }
        if (_parkedGradient?["file"] != null && _gradientMap.Bytes != null)
        {
            _parkedGradient["file"] = OwnArtPath(BodyArtFile.AtmosphereGradient);
        }
    }

    /// <summary>A reference away from the stem path clears that file; own bytes behind a stem path are written.</summary>
    private List<(BodyArtFile File, byte[]? Bytes)> ArtChanges(BodyDef body, string stem)
    {
        var changes = new List<(BodyArtFile File, byte[]? Bytes)>();
        foreach (ArtMapSlot slot in ArtSlots())
        {
            // A body reference that no longer names the own stem path for this slot yields a null
            // entry, which clears that file. Own bytes behind a stem path yield a write. A stem
            // path with no bytes in memory yields no entry. Example: height refers to another
            // mod's file, giving (height, null), while cloud names the stem path and holds bytes,
            // giving (cloud, bytes).
            if (!BodyArtFiles.NamesModPath(BodyArtFiles.Reference(body, slot.File), stem, slot.File))
            {
                changes.Add((slot.File, null));
            }
            else if (slot.Bytes != null)
            {
                changes.Add((slot.File, slot.Bytes));
            }
        }
        return changes;
    }

    private void DeleteBodyArtMaps(string stem)
    {
        foreach (ArtMapSlot slot in ArtSlots())
        {
            // Deletes every one of the five slot files for the stem in the requesting mod, whether
            // or not the slot holds bytes.
            _store.DeleteBodyArt(_request.ModId, stem, slot.File);
        }
    }

    /// <summary>The canvas of the ground picture: own close picture, else the inherited one.</summary>
    private ArtCanvas? GroundCanvas()
    {
        // A loaded ground texture gives the canvas directly, so it takes priority over any
        // reference.
        Texture2D? texture = GroundPictureTexture();
        if (texture != null)
        {
            return new ArtCanvas(texture.GetWidth(), texture.GetHeight());
        }
        // A cleared picture has no canvas even if the base still names one, so checks that depend
        // on the ground are skipped.
        if (_pictureCleared)
        {
            return null;
        }
        // With an overlay the ground is the close surface picture; without one it is the far
        // picture. The matching slot decides how the reference resolves.
        string? reference = HasOverlay ? ClosePictureNode() : FarPictureNode();
        return reference == null ? null : InheritedCanvas(
            HasOverlay ? BodyArtFile.SurfacePicture : BodyArtFile.Picture,
            reference);
    }

    /// <summary>The canvas behind an inherited reference, cached per resolved path.</summary>
    private ArtCanvas? InheritedCanvas(BodyArtFile file, string reference)
    {
        // The directory comes from the catalog source of the target body, or of the candidate when
        // there is no target. It falls back to the stock art root when the source gives none.
        string? directory = Catalogs.BodySourceFor(_targetBodyId ?? CandidateId())?.DirFor(file);
        string? path = ModAssetPathPolicy.ResolveTextureRef(directory ?? StockBodyArtRoot, reference);
        if (path == null)
        {
            return null;
        }
        // Null results are cached too, so a missing or unreadable file is probed once per resolved
        // path.
        if (_inheritedCanvas.TryGetValue(path, out ArtCanvas? cached))
        {
            return cached;
        }
        ArtCanvas? canvas = null;
        // Packaged resources are loaded as textures through Godot with the reuse cache mode, and
        // their size is read from the texture.
        if (path.StartsWith("res://", StringComparison.Ordinal))
        {
            if (ResourceLoader.Exists(path))
            {
                Texture2D? texture = ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
                if (texture != null)
                {
                    canvas = new ArtCanvas(texture.GetWidth(), texture.GetHeight());
                }
            }
        }
        else if (FileAccess.FileExists(path))
        {
            using FileAccess? reader = FileAccess.Open(path, FileAccess.ModeFlags.Read);
            // Files on disk are not decoded. Only the first 32 bytes are read and parsed as a PNG
            // header, so a non-PNG or a short file gives no canvas.
            byte[]? head = reader?.GetBuffer(32);
            if (head != null && ModAssetPathPolicy.TryReadPngDimensions(head, out int width, out int height))
            {
                canvas = new ArtCanvas(width, height);
            }
        }
        _inheritedCanvas[path] = canvas;
        return canvas;
    }

    /// <summary>Re-encodes an import as 8-bit single-channel PNG. A map over the ground is checked against it first.</summary>
    private byte[]? DecodeGrayscaleMap(byte[] bytes, string what)
    {
        // Only IO, invalid data and argument exceptions become an error status with a null result.
        // Other exceptions still propagate.
        try
        {
            using Image image = DecodePicture(bytes, out _, out _);
            ArtCanvas? ground = GroundCanvas();
            // When a ground canvas is known, the import must match it exactly. For example, a
            // 1024×512 map over a 2048×1024 ground is rejected with both sizes in the message.
            // With no known ground, any size is accepted.
            if (ground is { } expected
                && (image.GetWidth() != expected.Width || image.GetHeight() != expected.Height))
            {
                SetStatus(Loc.F(
                    "The {0} must be painted on the ground picture's canvas ({1}). This one is {2}.",
                    what, expected, new ArtCanvas(image.GetWidth(), image.GetHeight())), error: true);
                return null;
            }
            // Converting to L8 keeps one 8-bit channel, so a colour import is stored as its
            // grayscale values in the re-encoded PNG.
            image.Convert(Image.Format.L8);
            return image.SavePngToBuffer();
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException)
        {
            SetStatus(Loc.F("Could not import the {0}: {1}", what, e.Message), error: true);
            return null;
        }
    }

    private void ArtStatus(VBoxContainer column, ArtMapSlot slot, string noun, string inheritedNote)
    {
        string? reference = ArtReference(slot.Path);
        // Three cases: own bytes plus a reference show the noun with the slot's canvas, a
        // reference without bytes shows the inherited note, and no reference shows "No" followed
        // by the noun. Bytes alone with no reference count as no map.
        string note = slot.Bytes is { } readable && reference != null
            ? Loc.F("{0}: {1}", Capitalized(noun), slot.Canvas)
            : reference != null
                ? inheritedNote
                : Loc.F("No {0}.", noun);
        column.AddChild(UiKit.BodyLabel(note, fontSize: 12, color: AppTheme.TextPrimary));
    }

    /// <summary>
    /// Upper-cases only the first character, so "height map" becomes "Height map". The length check
    /// keeps an empty string from being indexed.
    /// </summary>
    private static string Capitalized(string text)
        => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>Candidate-only warnings for the Look editor.</summary>
    private IReadOnlyList<string> LookFindings()
    {
        // Checks run on the last candidate only, and with no candidate there are no findings.
        BodyDef? candidate = _candidate;
        if (candidate == null)
        {
            return Array.Empty<string>();
        }
        // The height canvas is passed only when a height reference exists, so stale bytes cannot
        // trigger a size warning. The depth canvas is passed whatever its reference holds.
        return BodyLookEditing.Checks(new LookCheckInput
        {
            Body = candidate,
            LightSource = EditingShiningBody(),
            StillOverlay = HasOverlay,
            Ground = GroundCanvas(),
            Height = ArtReference(_heightMap.Path) == null ? null : _heightMap.Canvas,
            Depth = _depthMap.Canvas,
            CloudSeam = _cloudSeam,
        });
    }
}
