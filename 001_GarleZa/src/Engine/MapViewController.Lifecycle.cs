using System;
using Godot;
using System.Collections.Frozen;
using System.Collections.Concurrent;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.UI;

namespace GarleZa.Engine;

/// <summary>Implements the MapViewController HUD controller; orbital map ownership and view.</summary>
internal sealed partial class MapViewController
{
    /// <summary>Creates the map controller for the given host view.</summary>
    public MapViewController(MapView host)
    {
        _host = host;
        _painter = new MapCanvasPainter(host);
        // The canvases Ready adds under the map, all behind the map's own drawing; the backdrop
        // lets the pointer through to the map.
        _bodyBackdrop = new ColorRect { ShowBehindParent = true, MouseFilter = Control.MouseFilterEnum.Ignore };
        _galaxyWashCanvas = new Node2D { ShowBehindParent = true };
        _nebulaWashCanvas = new Node2D { ShowBehindParent = true };
        _ringUnderlay = new Node2D { ShowBehindParent = true };
        _orbitCanvas = new Node2D { ShowBehindParent = true };
        _bodySurfaces = new Node2D { ShowBehindParent = true };
        _wheelZoom = new MapWheelZoom();
        _craftKeepoutGrid = new KeepoutRectGrid();
        _commLines = new CommMapLines();
        _commPathDashes = new CommDashes();
        _commCutDashes = new CommDashes();
        _commPossibleDashes = new CommDashes();
        _commStubPoints = new Vector2[2];
        _commStubColors = new Color[2];
        _pinnedTargetMember = new PinnedClusterMember();
        _pinnedCurrentMember = new PinnedClusterMember();
        // Eight view points (corners and edge midpoints), a four-corner quad, closed outlines.
        _frameViewportWorld = new Vec2D[8];
        _interiorQuadPts = new Vector2[4];
        _interiorQuadUvs = new Vector2[4];
        _horizonArc = new Vector2[HorizonSegments + 1];
        _structureOutline = new Vector2[65];
        // One fade slot per NavMarkerSlot, where the field's initializer holds only the first two.
        _navMarkerFades = CreateFadeSlots();
        // The buffers the draws grow on demand start empty, since each draw reads their length
        // before it first grows them.
        _craftMarkerPoints = System.Array.Empty<Vector2>();
        _craftMarkerAlphas = System.Array.Empty<float>();
        _commNodeScreen = System.Array.Empty<Vec2D>();
        _commNodePlaced = System.Array.Empty<bool>();
        _mapCutVerts = System.Array.Empty<Vector2>();
        _mapCutCols = System.Array.Empty<Color>();
        _mapCutIndices = System.Array.Empty<int>();
        _mapCutPictureVerts = System.Array.Empty<Vector2>();
        _mapCutPictureUvs = System.Array.Empty<Vector2>();
        _mapCutPictureCols = System.Array.Empty<Color>();
        _mapCutPictureIndices = System.Array.Empty<int>();
        _depositArcScratch = System.Array.Empty<Vector2>();
        _depositDownScratch = System.Array.Empty<Vector2>();
        _depositStripePoints = System.Array.Empty<Vector2>();
        _depositSecondIndices = System.Array.Empty<int>();
        _depositStripeColors = System.Array.Empty<Color>();
        // The plate's corners in MapMaterialCorner order, (-h,-h) (h,-h) (h,h) (-h,h), map onto the
        // picture's corners the way BodyPictureUv maps the disc, so plate and disc agree.
        _mapMaterialUvs[0] = new Vector2(0f, 0f);
        _mapMaterialUvs[1] = new Vector2(1f, 0f);
        _mapMaterialUvs[2] = new Vector2(1f, 1f);
        _mapMaterialUvs[3] = new Vector2(0f, 1f);
    }

    /// <summary>The shared game state backing this view.</summary>
    public WorldState World { get; set; }
    /// <summary>Notifies the host that the player-owned world state should be saved.</summary>
    public Action PersistentWorldChanged { get; set; }
    /// <summary>Supplies the host's current simulation warp.</summary>
    public Func<TimeWarp> SimTimeWarp { get; set; }
    /// <summary>Requests that the host take control of a vessel.</summary>
    public Action<Vessel> SwitchVesselRequested { get; set; }
    /// <summary>Requests that the host delete a vessel.</summary>
    public Action<Vessel> DeleteVesselRequested { get; set; }
    /// <summary>Requests that the host start read-only observation of a named player.</summary>
    public Func<string, bool> SpectateRequested { get; set; }
    /// <summary>Requests that the host stop read-only observation.</summary>
    public Action StopSpectatingRequested { get; set; }
    /// <summary>Requests that the host watch a vessel.</summary>
    public Func<Vessel, bool> WatchCraftRequested { get; set; }
    /// <summary>Requests that the host switch to an archived vessel.</summary>
    public Action<string> SwitchToArchivedVesselRequested { get; set; }
    /// <summary>True when the map is shown as an embedded preview.</summary>
    public bool EmbeddedPreview { get; set; }
    /// <summary>Body categories hidden from the map.</summary>
    public ISet<string> HiddenBodyCategories { get; set; }
    /// <summary>Body ids included on the map.</summary>
    public ISet<string> IncludedBodyIds { get; set; }
    /// <summary>Id of the body whose map picture is overridden.</summary>
    public string BodyPictureOverrideId { get; set; }
    /// <summary>Texture paired with BodyPictureOverrideId.</summary>
    public Texture2D BodyPictureOverride { get; set; }
    /// <summary>
    /// Per-mission override for whether the body picture is drawn; null keeps
    /// the default.
    /// </summary>
    public bool? BodyPictureVisibleOverride { get; set; }
    /// <summary>
    /// Structure catalog used instead of the map's own; null keeps the
    /// default.
    /// </summary>
    public StructureCatalog StructureCatalogOverride { get; set; }

    /// <summary>
    /// The locked body id, or null. Setting it clears a held Lagrange lock.
    /// </summary>
    private string _lockBodyId
    {
        get => _lockBodyIdValue;
        set
        {
            _lockBodyIdValue = value;
            // Any assignment drops the Lagrange lock, including null.
            _lockLagrange = null;
        }
    }
    /// <summary>
    /// The locked vessel id, or null. Locking a vessel clears a held Lagrange lock.
    /// </summary>
    private string _lockVesselId
    {
        get => _lockVesselIdValue;
        set
        {
            _lockVesselIdValue = value;
            // Unlike the body lock, setting the vessel lock to null leaves a held Lagrange lock in
            // place. Only locking an actual vessel drops it.
            if (value != null)
                _lockLagrange = null;
        }
    }

    /// <summary>Reports whether a screen point lies over a HUD element.</summary>
    public Func<Vector2, bool> IsPointOverHud { get; set; }

    private const float SimulatedBodyDotRadius = 3f;
    /// <summary>
    /// The base grows 1.5x before theme scaling, so MapPx(2) is AppTheme.S(3).
    /// </summary>
    private static float MapPx(float baseValue) =>
        (float)AppTheme.S(baseValue * 1.5f);
    /// <summary>Deck-scale font over the cosmos-map type that grew 1.5x.</summary>
    private static int MapFont(int baseValue) =>
        AppTheme.Deck.FontSize(Mathf.RoundToInt(baseValue * 1.5f));
    /// <summary>
    /// Deck-scale measurement for drawn cosmos-map type and its metrics:
    /// a size grown 1.5x here, times the deck density multiplier.
    /// </summary>
    private static float MapTextPx(float baseValue) =>
        MapPx(baseValue) * AppTheme.Deck.Density;
    /// <summary>
    /// On desktop the floor is an unscaled 3 px. On mobile it is MapPx(2.5), which is
    /// AppTheme.S(3.75).
    /// </summary>
    private float BodyDotRadiusFloorPx =>
        _mobileMapSizing ? MapPx(2.5f) : SimulatedBodyDotRadius;
    /// <summary>
    /// On mobile the base grows 1.4x with a 1.1 floor: 0.5 gives MapPx(1.1) and 1 gives MapPx(1.4).
    /// On desktop the base goes straight to MapPx.
    /// </summary>
    private float OrbitStrokePx(float baseValue) =>
        MapPx(_mobileMapSizing ? Mathf.Max(baseValue * 1.4f, 1.1f) : baseValue);
    /// <summary>
    /// The desktop stroke is a fixed 1.8 that skips MapPx scaling.
    /// </summary>
    private float NavBracketStrokePx => _mobileMapSizing ? MapPx(1.4f) : 1.8f;
    private static Font MapLabelFont => AppTheme.HudFont;
    private static Font MapLabelBoldFont => AppTheme.HudBoldFont;
    /// <summary>
    /// The trajectory section count from the settings, 6 when no frontend is
    /// running.
    /// </summary>
    private static int OrbitTrajectorySectionsSetting =>
        FrontendHost.Current?.Settings.OrbitTrajectorySections ?? 6;

    /// <summary>Configures controller services after the host has entered the scene tree.</summary>
    public void Ready()
    {
        MapLabelFont.SetCacheCapacity(
            512, MapViewController.LagrangeGridCells);
        _host.AddChild(_bodyBackdrop);
        // Washes are a background layer, added behind the later canvases.
        AddWashCanvases();
        _host.AddChild(_ringUnderlay);
        _host.AddChild(_orbitCanvas);
        _orbitCanvasRid = _orbitCanvas.GetCanvasItem();
        _host.AddChild(_bodySurfaces);
        InitializeRetainedNames();
        _bodyBackdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        UiThemeBinding.SetUiColor(_bodyBackdrop, AppTheme.DimBackdrop);
        // The sizing helpers above branch on this flag and return desktop values until it is set
        // here.
        _mobileMapSizing = AppTheme.IsMobile;
        AppTheme.ApplyTo(_host);
        _host.TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps;
        InitializeStarSizing();
        // Shared textures built once for the host.
        _galacticStarPointTexture = BuildGalacticStarPointTexture();
        // This RID stays valid only while _galacticStarPointTexture lives, so ExitTree resets both
        // together.
        _luminousPointTextureRid = _galacticStarPointTexture.GetRid();
        _clusterKnotTexture = BuildClusterKnotTexture();
        _host.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        FitToActiveOrbit();
        // An embedded preview is visible from the start and stops mouse input. The full overlay
        // starts hidden and lets input pass through.
        _host.MouseFilter = EmbeddedPreview
            ? Control.MouseFilterEnum.Stop
            : Control.MouseFilterEnum.Ignore;
        _host.Visible = EmbeddedPreview;
        _host.VisibilityChanged += () =>
        {
            // This handler runs on both show and hide, so zoom and the tap card are reset either
            // way.
            _wheelZoom.Reset();
            // A fresh reveal re-derives the HUD obstacles before it draws.
            if (_host.Visible)
                _hudObstacleRefresh = 0;
            CloseTapCard();
            // Name buttons belong to the displayed map; drop them when hidden.
            if (!_host.Visible)
                ResetMapNames();
            if (!_host.Visible && _lagrangeInfo != null)
            {
                // The panel may already have been freed. The reference is dropped whether or not
                // Close ran.
                if (GodotObject.IsInstanceValid(_lagrangeInfo))
                    _lagrangeInfo.Close();
                _lagrangeInfo = null;
            }
            // The info panel is map HUD content: close it when the overlay hides.
            if (!_host.Visible && _infoPanel != null)
            {
                if (GodotObject.IsInstanceValid(_infoPanel))
                    _infoPanel.QueueFree();
                _infoPanel = null;
            }
        };
    }

    /// <summary>
    /// Releases cached painters, sprites and textures when the host leaves the tree.
    /// </summary>
    public void ExitTree()
    {
        DisposeRetainedNames();
        _starLabelMetrics.Dispose();
        // Painters are freed explicitly, then the dictionary is cleared so no freed painter stays
        // reachable.
        foreach (StarPainter painter in _starPainters.Values)
            painter.Free();
        _starPainters.Clear();
        DisposeStarMeshLevels(_milkyWayStarLevels);
        ClearClusterMemberCaches();
        DisposeStarSizing();
        ClearGalaxyFieldCaches();
        ClearCosmicWebCaches();
        ClearGalaxyWashes();
        GalaxySpriteCache.Clear();
        NebulaSpriteCache.Clear();
        _galacticStarPointTexture?.Dispose();
        _galacticStarPointTexture = null;
        // This RID came from the texture disposed above, so it is reset so that it never refers to
        // the disposed texture.
        _luminousPointTextureRid = default;
        _blackHoleDiskTexture?.Dispose();
        _blackHoleDiskTexture = null;
        _universeGlowTexture?.Dispose();
        _universeGlowTexture = null;
    }

    /// <summary>
    /// This only marks a redraw as pending. Nothing is queued until FlushRedraw runs.
    /// </summary>
    private void RequestRedraw() => _redrawRequested = true;
    /// <summary>
    /// The pending flag and the redraw accumulator are reset together before the host redraw is
    /// queued.
    /// </summary>
    private void FlushRedraw()
    {
        _redrawRequested = false;
        _redrawAccum = 0d;
        _host.QueueRedraw();
    }
}
