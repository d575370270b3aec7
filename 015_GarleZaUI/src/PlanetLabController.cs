/*
 * Runs the Planet Lab screen, where a body's JSON is edited through tabs of parameter rows and
 * shown as a painted sphere. Each edit is debounced and rebuilt into a BodyDef, and a background
 * baker paints its surface onto a shader sphere that the user turns, pans and zooms. Ready binds
 * the scene nodes, picks a random source or a body handed over from the body studio, and applies
 * developer overrides. It then lays out the screen, fills the pickers, builds once and opens a
 * tab. Process runs the pending rebuild, takes finished bakes by version, polls exports and
 * advances cloud time. A studio body goes back to the studio; any other body is exported as a mod
 * or copied as JSON.
 */
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using static GarleZa.Loc;

namespace GarleZa.UI;

/// <summary>Planet Lab: generate and tune a textured planet live, then export it as a flat-map mod body.</summary>
internal sealed class PlanetLabController
{
    // Scene node paths.
    private const string BarRow = "UiLayer/Root/TopBarSlot/TopBar/Pad/Scroll/Row";
    /// <summary>
    /// Paths are relative to the scene root and must match the scene tree, because Bind resolves
    /// every node through them.
    /// </summary>
    private const string DockPath = "UiLayer/Root/Workspace/Dock";
    private const string DockBoxPath = "UiLayer/Root/Workspace/Dock/DockBox";
    private const string Column = "UiLayer/Root/Workspace/Dock/DockBox/Scroll/Content/Column";
    private const string SourceGrid = "UiLayer/Root/Workspace/Dock/DockBox/Scroll/Content/Column/SourceGrid";
    private const string PanePath = "UiLayer/Root/Workspace/Preview/Pane";
    /// <summary>
    /// Widths are in unscaled units and go through AppTheme.S before use; in landscape with the
    /// page rail the dock is DockWidth + RailWidth, 360 + 132 = 492 before scaling.
    /// </summary>
    private const float DockWidth = 360f;
    private const float RailWidth = 132f;
    /// <summary>
    /// In portrait the dock takes this share of the viewport height: a 1600 px tall viewport gives
    /// an 800 px dock.
    /// </summary>
    private const float PortraitDockFraction = 0.5f;
    private const string ViewTab = "view";
    /// <summary>
    /// Edits are debounced. Process rebuilds once this many milliseconds have passed since the
    /// first unprocessed edit, so a burst of slider moves costs one build.
    /// </summary>
    private const ulong RebuildDelayMsec = 70;
    private const double DefaultElevationDeg = 20;
    private const double ViewRowStep = 1;
    /// <summary>
    /// About -126.87 degrees, the angle of the vector (-0.6, -0.8); at zero light height PushLight
    /// turns this azimuth back into that same direction.
    /// </summary>
    private static readonly double DefaultAzimuthDeg = Math.Atan2(-0.8, -0.6) * 180 / Math.PI;
    private readonly PlanetLabScene _scene;
    private readonly PlanetLabExporter _exporter = new();
    private readonly PlanetSurfaceBaker _baker;
    private readonly Dictionary<string, JsonObject> _artSignatures = new();
    private IReadOnlyList<BodyDef> _templates = [];
    private string _devExportName = "";
    private VBoxContainer _uiRoot;
    private MarginContainer _topBarSlot;
    private PanelContainer _topBar;
    private MarginContainer _topPad;
    private DragScroll _topScroll;
    private HBoxContainer _topRow;
    private Button _backButton;
    private Label _title;
    private Button _rerollButton, _resetButton, _copyButton, _exportButton;
    private BoxContainer _workspace;
    private MarginContainer _preview;
    private VBoxContainer _pane;
    private Label _caption;
    private PlanetSphereDragView _sphereRect;
    private HBoxContainer _viewBar;
    private UiToggle _graticuleToggle, _cloudsToggle, _dayNightToggle;
    private Button _resetViewButton;
    private PanelContainer _dock;
    private DragScroll _dockScroll;
    private MarginContainer _dockContent;
    private VBoxContainer _column;
    private Label _sourceSection;
    private OptionButton _templatePicker, _archetypePicker, _qualityPicker;
    private Button? _pictureButton;
    private IReadOnlyList<PlanetLabQuality> _qualities;
    private LineEdit _seedEdit;
    private Label _compatibility;
    private BoxContainer _dockBox;
    private VBoxContainer _pageNav;
    private ColorRect _railRule, _pageRule;
    private GridContainer _sourceGrid;
    private Label[] _sourceLabels;
    private VBoxContainer _controls;
    private Label _status;
    private readonly List<(string Id, string Label)> _tabs = [];
    private string _tab = "";
    private PlanetSphereController _sphere;
    private PlanetLabModel _model;
    /// <summary>
    /// Counts bake requests. TakeBakedSurface shows only a result tagged with the latest number, so
    /// a slow bake overtaken by a newer request is thrown away.
    /// </summary>
    private int _bakeVersion;
    /// <summary>
    /// The look that was last sent to the baker. Rebuild compares ArtSignature against it, so edits
    /// outside the look rebuild the body without a new bake.
    /// </summary>
    private string _artSignature = "";
    private int _shownVersion = -1, _shownWidth;
    private bool _buildFailed;
    /// <summary>
    /// Set only when an edit starts a new burst or a palette drag ends, so steady edits cannot keep
    /// pushing the rebuild back.
    /// </summary>
    private ulong _pendingSince;
    private bool _pending;
    /// <summary>
    /// Holds the texture that was last shown, so the sphere keeps a picture while the next bake
    /// runs.
    /// </summary>
    private ImageTexture? _surface;
    private bool _graticule;
    private double _labTime;
    /// <summary>
    /// The halo reach of the last built body, kept for FramedExtent so the framing leaves room for
    /// the glow.
    /// </summary>
    private float _haloReach;
    /// <summary>
    /// True once the user zooms or a dev override sets the extent; while it is set, rebuilds keep
    /// the user's extent and do not reframe.
    /// </summary>
    private bool _zoomed;
    private PlanetLabHandoff.StudioSession? _studio;
    private const string ArtColorsPath = "appearance.generatedArt.colors";
    /// <summary>
    /// Set when a studio body arrives. The first successful build with generated art reads its
    /// recorded face and then clears this flag, so the face is applied once.
    /// </summary>
    private bool _studioFacePending;
    /// <summary>
    /// Marks that the set of rows is out of date, from a palette slot edit, a style change or a
    /// palette reset. The next Rebuild then rebuilds the tabs and rows.
    /// </summary>
    private bool _structureChanged;
    private readonly PaletteShiftSession _shift = new();
    private bool _shiftDragging;
    /// <summary>
    /// Set when a palette shift is stored. The rows are rebuilt only after the drag ends, because
    /// rebuilding would destroy the shift control while it is being dragged.
    /// </summary>
    private bool _shiftRowsStale;
    /// <summary>
    /// How many suggestions have been taken for the art named by _faceKey; each press asks
    /// PlanetFaceSuggester for the next rank.
    /// </summary>
    private int _faceRank;
    private string _faceKey = "";
    private BodyDef? _body;
    /// <summary>
    /// The user's turn, applied on top of the art's default orientation. Identity means the
    /// canonical face, and UseInStudio depends on that when it decides whether to record a face.
    /// </summary>
    private Basis _userRotation = Basis.Identity;
    /// <summary>
    /// A row-major 3x3 matrix. It starts as identity and is replaced by the art's default
    /// orientation on every successful build.
    /// </summary>
    private float[] _defaultOrientation = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
    /// <summary>
    /// The view's half size in planet radii. The planet's pixel radius is half the shorter side
    /// divided by this, so a larger value draws a smaller planet.
    /// </summary>
    private float _extent = 1.15f;
    private const float GlowMargin = 0.05f;
    /// <summary>
    /// The camera offset in view units, kept within ±2.5 on each axis by OnPanned.
    /// </summary>
    private Vector2 _pan = Vector2.Zero;
    private const float MinExtent = 0.4f, MaxExtent = 2.6f;
    private double _azimuthDeg = DefaultAzimuthDeg;
    private double _elevationDeg = 20;
    private bool _dayNight = true, _lightFollowsPlanet = true, _cloudsOn = true;
    private double _nightFloor = 0.02, _softness = 0.12, _lambert = 0.8;
    /// <summary>
    /// Multiplies real time for the cloud clock: at 60, one second of frames advances _labTime by
    /// 60.
    /// </summary>
    private double _timeScale = 60;

    /// <summary>
    /// _qualities must be filled before _baker is created, because the Quality property searches
    /// that list.
    /// </summary>
    public PlanetLabController(PlanetLabScene scene)
    {
        _scene = scene;
        _qualities = PlanetLabQuality.For(OS.HasFeature("mobile"));
        // Baked up to the chosen quality's width, then sharpened a step at a time.
        _baker = new PlanetSurfaceBaker(Quality.MapWidth);
    }

    public void Ready()
    {
        // Joins the responsive_ui group, through which RefreshResponsiveLayout is expected to be
        // reached when the screen shape changes.
        _scene.AddToGroup("responsive_ui");
        Bind();
        _templates = PlanetLabModel.Templates();
        // Starts on Earth, or on the first template, with the Temperate archetype and a random
        // seed; a studio body replaces this below.
        var (template, archetype, seed) = StartingSource();
        // A perf run that names a valid archetype overrides the random start, and an unparsable
        // name leaves the start as it was.
        if (PerfProbe.PlanetLabPerf && Enum.TryParse<PlanetArchetype>(PerfProbe.PlanetLabPerfArchetype, ignoreCase: true, out var perfStart))
        {
            archetype = perfStart;           // the terrain the perf run asks for
            seed = 7;                        // and a fixed seed keeps runs comparable
        }
        // A pending studio session puts the lab in editing mode for that body's JSON. The template
        // comes from decoding that JSON, or falls back to the chosen one if decoding fails.
        _studio = PlanetLabHandoff.ConsumeSession();
        _model = _studio is null
            ? new(template, archetype, seed)
            : PlanetLabModel.Editing(StudioTemplate(_studio.BodyJson, template), _studio.BodyJson);
        // A studio body opens on the face it recorded, once its art is known.
        _studioFacePending = _studio is not null;
        // This must come after the model exists and after Bind, because it writes _model, _sphere
        // and _graticuleToggle.
        ApplyDevOverrides(ref template);
        Configure();
        // This must follow Configure, because it removes the OpenExportDialog handler that
        // Configure attached to the export button.
        if (_studio is not null)
            ConfigureForStudio();
        ApplyLayout();
        // SetPressedNoSignal shows the current flags without firing the Toggled handlers, which
        // would otherwise push light and rebuild rows too early.
        _cloudsToggle.SetPressedNoSignal(_cloudsOn);
        _dayNightToggle.SetPressedNoSignal(_dayNight);
        // Filled after the dev overrides, so the pickers and seed field show the overridden
        // source.
        FillPickers();
        Rebuild(force: true);
        BuildTabs();
        // Opens the art tab unless the dev override named one. SelectTab copes with an id that has
        // no tab by highlighting none and showing no rows.
        SelectTab(_tab.Length > 0 ? _tab : "art");
    }

    public void ExitTree()
    {
        // The baker is disposed and the cloud texture cache cleared, so neither outlives the
        // scene.
        _baker.Dispose();
        CloudCoverTextures.Clear();
        _surface = null;
    }

    public void RefreshResponsiveLayout()
    {
        ApplyLayout();
        if (_tab.Length > 0)
            SelectTab(_tab);
    }

    public void Process(double delta)
    {
        // Time.GetTicksMsec is unsigned, and _pendingSince is never later than now, so the
        // subtraction cannot wrap.
        if (_pending && Time.GetTicksMsec() - _pendingSince >= RebuildDelayMsec)
            Rebuild(force: false);
        // Runs every frame, whether or not a rebuild happened, because bakes finish on their own
        // schedule.
        TakeBakedSurface();
        // The dev export starts once, on the first frame with a built body and an idle exporter.
        // Clearing the name first keeps it from starting again.
        if (_devExportName.Length > 0 && _body is not null && !_exporter.Busy)
        {
            var name = _devExportName;
            _devExportName = "";
            _exporter.Begin(name, _model, _body, OrientationRowMajor(), Quality.PictureSize);
        }
        // Only studio mode creates the picture button, so only then is there a picture to poll.
        if (_pictureButton is not null)
        {
            var failed = false;
            var picture = _exporter.PollPicture(out failed, out var view);
            if (picture is not null)
            {
                // The face is stored without its roll; the studio turns the picture by it instead.
                var roll = PlanetArtBaker.FaceOf(view).Item3;
                WriteFace(view, withRoll: false);
                UiAudio.Instance?.PlayClack();
                // The picture goes back with the rotation for the dropped roll, and with the
                // model's changed top-level fields. The method returns right after changing scene
                // so nothing else runs this frame.
                PlanetLabHandoff.ReturnToStudio(_studio!, _model.ChangedTopLevel(), picture, PlanetArtBaker.PictureRotationForRoll(roll));
                _scene.GetTree().ChangeSceneToFile("res://scenes/body_studio.tscn");
                return;
            }
            if (failed)
            {
                _status.Text = T("The picture could not be painted. See the log for details.");
                // Both buttons were disabled in BakePictureForStudio, so a failure gives them
                // back; a success leaves the scene instead.
                _pictureButton.Disabled = false;
                _exportButton.Disabled = false;
            }
        }
        // A non-null result is the message for a finished export, which also frees the export
        // button for another run.
        var exportResult = _exporter.Poll(out _);
        if (exportResult is not null)
        {
            _status.Text = exportResult;
            _exportButton.Disabled = false;
        }
        // The sphere gets the rect's size every frame, so the shader keeps up with layout changes
        // without separate resize handling.
        _sphere.SetViewSize(_sphereRect.Size);
        _labTime += delta * _timeScale;
        UpdateClouds();
    }

    /// <summary>Pass the cloud layer and lab time to the sphere, and show the toggle only when the body has clouds.</summary>
    private void UpdateClouds()
    {
        var clouds = _body?.Appearance?.CloudCover;
        _cloudsToggle.Visible = clouds is not null;
        // The planet's radius in screen pixels.
        var planetPixels = Math.Max(Math.Min(_sphereRect.Size.X, _sphereRect.Size.Y) * 0.5f / _extent, 1f);
        // With clouds switched off the sphere gets null, which hides them without changing the
        // body. A missing body falls back to radius 1.0.
        _sphere.SetClouds(_cloudsOn ? clouds : null, _body?.Radius ?? 1.0, _labTime, planetPixels);
    }

    /// <summary>
    /// Decoding errors are collected and ignored; on failure the chosen starting template stands
    /// in.
    /// </summary>
    private static BodyDef StudioTemplate(JsonObject bodyJson, BodyDef fallback)
        => BodyDefCodec.TryFromJson(bodyJson, "", new CodecErrors()) ?? fallback;

    /// <summary>A studio body arrives whole, so the source pickers are hidden and the look is handed back to the studio.</summary>
    private void ConfigureForStudio()
    {
        // Kind, terrain and seed are not chosen here for a studio body.
        foreach (var control in new Control[]
        {
            _templatePicker, _archetypePicker, _seedEdit, _compatibility, _rerollButton,
            _sourceLabels[0], _sourceLabels[1], _sourceLabels[2],
        })
            control.Visible = false;
        // The picture button is created here only in studio mode, and Process uses its presence to
        // tell studio mode apart.
        _pictureButton = UiKit.OutlinedButton(T("BAKE PICTURE"), BakePictureForStudio, null, false);
        _pictureButton.TooltipText = T("Paint this view into a flat picture at the chosen detail level and use it as the body's picture");
        var actions = _exportButton.GetParent();
        actions.AddChild(_pictureButton);
        // Moving the new button to the export button's index places it just before that button,
        // which shifts one slot right.
        actions.MoveChild(_pictureButton, _exportButton.GetIndex());
        _exportButton.Text = T("USE LOOK");
        // The export button now hands the look back instead of exporting. Removing the old handler
        // keeps a press from doing both.
        _exportButton.Pressed -= OpenExportDialog;
        _exportButton.Pressed += UseInStudio;
        // The studio's name field is used when present, with a BODY fallback, and upper-cased to
        // match the title style.
        _title.Text = F("PLANET LAB: {0}", (_studio!.BodyJson["name"]?.ToString() ?? T("BODY")).ToUpperInvariant());
    }

    /// <summary>Bake the shown view into a flat picture in the chosen detail and use that.</summary>
    private void BakePictureForStudio()
    {
        UiAudio.Instance?.PlayClick();
        // The seas sit on the body's own water map, which baking a picture would move.
        if (GeneratedLiquidMap.HasOwnMap(_studio!.BodyJson["water"] as JsonObject, _studio.GeneratedSidecarPath))
        {
            _status.Text = T("This body's seas follow its own water map, which a baked picture would move. Use USE LOOK instead.");
            return;
        }
        var art = _body?.Appearance?.GeneratedArt;
        // Painting needs the current art, a good build and an idle exporter, because the exporter
        // runs one job at a time.
        if (art is null || _buildFailed || _exporter.Busy)
        {
            _status.Text = _buildFailed ? T("Fix the errors first.") : T("Still working, try again in a moment.");
            return;
        }
        _status.Text = F("Painting a {0} px picture...", Quality.PictureSize);
        // Both buttons stay disabled while painting, so the look cannot be handed back mid-bake;
        // Process re-enables them on failure.
        _pictureButton!.Disabled = true;
        _exportButton.Disabled = true;
        // The current view orientation and the quality's picture size decide what is painted.
        _exporter.BeginPicture(art, _body!.Appearance!, OrientationRowMajor(), Quality.PictureSize);
    }

    /// <summary>
    /// The two-argument overload with the current view and the roll kept, as used when a look is
    /// handed back without a picture.
    /// </summary>
    private void WriteFace() => WriteFace(OrientationRowMajor(), withRoll: true);

    /// <summary>Store the shown view as the picture's own starting face and twist, replacing whatever it carried.</summary>
    private void WriteFace(float[] view, bool withRoll)
    {
        // FaceOf splits the row-major view into longitude, latitude and roll in degrees, and each
        // is rounded to three decimals before it is stored.
        var (longitude, latitude, roll) = PlanetArtBaker.FaceOf(view);
        const string prefix = "appearance.generatedArt.";
        _model.Set(prefix + "faceLonDeg", JsonValue.Create(Math.Round(longitude, 3)));
        _model.Set(prefix + "faceLatDeg", JsonValue.Create(Math.Round(latitude, 3)));
        // Without the roll a zero is written, for a picture already turned by it.
        _model.Set(prefix + "faceRollDeg", JsonValue.Create(withRoll ? Math.Round(roll, 3) : 0));
    }

    /// <summary>
    /// The face fields under appearance.generatedArt that WriteFace fills and ClearFace removes.
    /// </summary>
    private static readonly string[] FaceKeys = ["faceLonDeg", "faceLatDeg", "faceRollDeg"];

    /// <summary>Drop the recorded face, for a look set back to the canonical one.</summary>
    private void ClearFace()
    {
        const string prefix = "appearance.generatedArt.";
        // Only keys already in the JSON are set to null, so a body that never had a face gets no
        // new entries.
        foreach (var key in FaceKeys)
            if (PlanetLabJsonPath.TryGet(_model.CurrentJson(), prefix + key, out _))
                _model.Set(prefix + key, null);
    }

    /// <summary>Copy the edited look onto the studio's body and go back without baking a picture.</summary>
    private void UseInStudio()
    {
        UiAudio.Instance?.PlayClick();
        // Only a good build with generated art can be handed back; otherwise the status explains
        // which case applies.
        if (_body?.Appearance?.GeneratedArt is null || _buildFailed)
        {
            _status.Text = _buildFailed ? T("Fix the errors first.") : T("This body has no painted look to use.");
            return;
        }
        // An unturned view is the canonical face, so no face is recorded for it.
        if (_userRotation.IsEqualApprox(Basis.Identity))
            ClearFace();
        else
            WriteFace();
        UiAudio.Instance?.PlayClack();
        // The look goes back with no picture and no picture rotation; only the model's changed
        // top-level fields travel.
        PlanetLabHandoff.ReturnToStudio(_studio!, _model.ChangedTopLevel(), null, 0);
        _scene.GetTree().ChangeSceneToFile("res://scenes/body_studio.tscn");
    }

    /// <summary>The orientation that turns the planet to this face.</summary>
    private Basis RotationForFace(float[] face)
    {
        var d = _defaultOrientation;
        // Godot's Basis constructor takes column vectors, so passing (d0, d3, d6) as the first
        // column rebuilds the row-major array as a matrix with the same rows.
        var canvas = new Basis(new(d[0], d[3], d[6]), new(d[1], d[4], d[7]), new(d[2], d[5], d[8]));
        var band = new Basis(new(face[0], face[3], face[6]), new(face[1], face[4], face[7]), new(face[2], face[5], face[8]));
        // This inverts OrientationRowMajor: that method returns canvas × rotationᵀ, and with
        // rotation = bandᵀ × canvas the product is canvas × canvasᵀ × band = band. So the sphere
        // then shows exactly the requested face.
        return (band.Transposed() * canvas).Orthonormalized();
    }

    private (BodyDef Template, PlanetArchetype Archetype, ulong Seed) StartingSource()
    {
        // The lab cannot start without a template to build on.
        if (_templates.Count == 0)
            throw new InvalidOperationException("No lab templates");
        // The first template is the fallback, and a later template with the id "earth" replaces
        // it.
        var template = _templates[0];
        // Earth is the default when there is one.
        foreach (var candidate in _templates)
            if (candidate.Id == "earth")
                template = candidate;
        // NextInt64's upper bound is exclusive, so the seed lies between 1 and 2,147,483,646.
        return (template, PlanetArchetype.Temperate, (ulong)Random.Shared.NextInt64(1, 2_147_483_647));
    }

    private void Bind()
    {
        // The background takes the artwork preview surface color, so the planet is shown on the
        // same backdrop as artwork previews.
        UiThemeBinding.SetUiColor(_scene.GetNode<ColorRect>("BackgroundLayer/Background"), AppTheme.ArtworkPreviewSurface);
        _uiRoot = _scene.GetNode<VBoxContainer>("UiLayer/Root");
        _topBarSlot = _scene.GetNode<MarginContainer>("UiLayer/Root/TopBarSlot");
        _topBar = _scene.GetNode<PanelContainer>("UiLayer/Root/TopBarSlot/TopBar");
        _topPad = _scene.GetNode<MarginContainer>("UiLayer/Root/TopBarSlot/TopBar/Pad");
        // The top bar's scroll comes from EditorTopBarChrome rather than a plain GetNode, as the
        // other editors' top bars do.
        _topScroll = EditorTopBarChrome.BindScroll(_scene, "UiLayer/Root/TopBarSlot/TopBar/Pad/Scroll");
        _topRow = _scene.GetNode<HBoxContainer>(BarRow);
        _backButton = _scene.GetNode<Button>(BarRow + "/BackButton");
        _title = _scene.GetNode<Label>(BarRow + "/Title");
        _rerollButton = _scene.GetNode<Button>(BarRow + "/RerollButton");
        _resetButton = _scene.GetNode<Button>(BarRow + "/ResetButton");
        _copyButton = _scene.GetNode<Button>(BarRow + "/CopyButton");
        _exportButton = _scene.GetNode<Button>(BarRow + "/ExportButton");
        _workspace = _scene.GetNode<BoxContainer>("UiLayer/Root/Workspace");
        _preview = _scene.GetNode<MarginContainer>("UiLayer/Root/Workspace/Preview");
        _pane = _scene.GetNode<VBoxContainer>(PanePath);
        _caption = _scene.GetNode<Label>(PanePath + "/Caption");
        _sphereRect = _scene.GetNode<PlanetSphereDragView>(PanePath + "/Frame/Sphere");
        _viewBar = _scene.GetNode<HBoxContainer>(PanePath + "/ViewBar");
        _graticuleToggle = _scene.GetNode<UiToggle>(PanePath + "/ViewBar/GraticuleToggle");
        _cloudsToggle = _scene.GetNode<UiToggle>(PanePath + "/ViewBar/CloudsToggle");
        _dayNightToggle = _scene.GetNode<UiToggle>(PanePath + "/ViewBar/DayNightToggle");
        _resetViewButton = _scene.GetNode<Button>(PanePath + "/ViewBar/ResetViewButton");
        _dock = _scene.GetNode<PanelContainer>(DockPath);
        _dockBox = _scene.GetNode<BoxContainer>(DockBoxPath);
        _pageNav = _scene.GetNode<VBoxContainer>(DockBoxPath + "/PageNav");
        _railRule = _scene.GetNode<ColorRect>(DockBoxPath + "/PageRule");
        _dockScroll = _scene.GetNode<DragScroll>(DockBoxPath + "/Scroll");
        _dockContent = _scene.GetNode<MarginContainer>(DockBoxPath + "/Scroll/Content");
        _column = _scene.GetNode<VBoxContainer>(Column);
        _sourceSection = _scene.GetNode<Label>(Column + "/SourceSection");
        _sourceGrid = _scene.GetNode<GridContainer>(SourceGrid);
        _templatePicker = _scene.GetNode<OptionButton>(SourceGrid + "/TemplatePicker");
        _archetypePicker = _scene.GetNode<OptionButton>(SourceGrid + "/ArchetypePicker");
        _qualityPicker = _scene.GetNode<OptionButton>(SourceGrid + "/QualityPicker");
        _seedEdit = _scene.GetNode<LineEdit>(SourceGrid + "/SeedEdit");
        _sourceLabels =
        [
            _scene.GetNode<Label>(SourceGrid + "/TemplateLabel"),
            _scene.GetNode<Label>(SourceGrid + "/ArchetypeLabel"),
            _scene.GetNode<Label>(SourceGrid + "/SeedLabel"),
            _scene.GetNode<Label>(SourceGrid + "/QualityLabel"),
        ];
        _compatibility = _scene.GetNode<Label>(Column + "/Compatibility");
        _pageRule = _scene.GetNode<ColorRect>(Column + "/PageRule");
        _controls = _scene.GetNode<VBoxContainer>(Column + "/Controls");
        _status = _scene.GetNode<Label>(Column + "/Status");
        // The sphere controller drives the sphere rect's material, so that material must be a
        // ShaderMaterial or this cast throws.
        _sphere = new PlanetSphereController((ShaderMaterial)_sphereRect.Material);
    }

    private void Configure()
    {
        _backButton.Pressed += GoBack;
        BackShortcut.Attach(_scene, _backButton);
        _rerollButton.Pressed += Reroll;
        _resetButton.Pressed += ResetEdits;
        _copyButton.Pressed += CopyJson;
        _exportButton.Pressed += OpenExportDialog;
        // The clouds flag is read again on each frame in UpdateClouds, so nothing else needs
        // pushing here.
        _cloudsToggle.Toggled += on => _cloudsOn = on;
        _dayNightToggle.Toggled += on =>
        {
            _dayNight = on;
            PushLight();
            // The View tab has its own day-and-night row, so its rows are rebuilt to keep that row
            // in step with this toggle.
            if (_tab == ViewTab)
                RebuildRows();
        };
        _resetViewButton.Pressed += ResetView;
        _graticuleToggle.Toggled += on =>
        {
            _graticule = on;
            _sphere.SetGraticule(on ? 1f : 0f);
        };
        _sphereRect.Dragged += OnDragged;
        _sphereRect.Zoomed += OnZoomed;
        _sphereRect.Panned += OnPanned;
        _sphereRect.TooltipText = T("Drag to turn the planet, right drag or two fingers to move the camera, scroll or pinch to zoom");
        // Picker indices match list positions because FillPickers adds items in the same order as
        // _templates and PlanetLookPresets.All.
        _templatePicker.ItemSelected += index => SourceChanged(_templates[(int)index]);
        _qualityPicker.ItemSelected += index =>
        {
            // _qualityId is static, so the choice carries over to the next lab opened in this
            // process. The baker's cap follows it, and a forced rebuild repaints at the new width.
            _qualityId = _qualities[(int)index].Id;
            _qualityPicker.TooltipText = T(_qualities[(int)index].Hint);
            _baker.MaxWidth = Quality.MapWidth;
            Rebuild(force: true);
        };
        _archetypePicker.ItemSelected += index => SourceChanged(archetype: PlanetLookPresets.All[(int)index]);
        _seedEdit.TextSubmitted += text =>
        {
            // NumberStyles.None accepts digits only, with no sign, spaces or separators. Any other
            // text puts back the model's current seed.
            if (ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var seed))
                SourceChanged(seed: seed);
            else
                _seedEdit.Text = _model.Seed.ToString(CultureInfo.InvariantCulture);
            _seedEdit.ReleaseFocus();
        };
        ScrollEdgeFade.AttachHorizontal(_topScroll, _topRow, 28f);
        ScrollEdgeFade.Attach(_dockScroll, _dockContent, 28f);
    }

    /// <summary>
    /// The page rail is used in landscape on non-mobile devices; every other case gets a tab row
    /// above the controls.
    /// </summary>
    private static bool UsesPageRail => !AppTheme.IsPortrait && !AppTheme.IsMobile;

    private void ApplyLayout()
    {
        AppTheme.ApplyTo(_uiRoot);
        _uiRoot.AddThemeConstantOverride("separation", 0);
        EditorTopBarChrome.LayoutSlot(_topBarSlot, true);
        EditorTopBarChrome.StylePanel(_topBar);
        _topRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(AppTheme.IsCompact ? 4 : 6)));
        LucideIcons.ApplyTo(_backButton, LucideIcons.ChevronLeft);
        EditorTopBarChrome.StyleIconButton(_backButton, AppTheme.TextSecondary, 20, 40f, true);
        EditorTopBarChrome.StylePad(_topPad, true, _backButton, true);
        EditorTopBarChrome.StyleToolTitle(_title);
        _title.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        LucideIcons.ApplyTo(_rerollButton, LucideIcons.Dices);
        LucideIcons.ApplyTo(_resetButton, LucideIcons.RotateCcw);
        LucideIcons.ApplyTo(_copyButton, LucideIcons.Copy);
        foreach (var button in new[] { _rerollButton, _resetButton, _copyButton })
            EditorTopBarChrome.StyleIconButton(button, AppTheme.TextSecondary, 19, 40f, true);
        EditorTopBarChrome.StylePrimaryButton(_exportButton, 18);

        var portrait = AppTheme.IsPortrait;
        // In portrait the preview and dock stack vertically; otherwise they sit side by side.
        _workspace.Vertical = portrait;
        var rail = UsesPageRail;
        // With the rail the dock box runs horizontally, rail then scroll; without it, the tab row
        // sits above the scroll.
        _dockBox.Vertical = !rail;
        _dockBox.AddThemeConstantOverride("separation", 0);
        _pageNav.CustomMinimumSize = rail ? new Vector2(AppTheme.S(RailWidth), 0f) : Vector2.Zero;
        _pageNav.AddThemeConstantOverride("separation", 0);
        UiThemeBinding.SetUiColor(_railRule, AppTheme.Rule);
        // The rule is a 1 px vertical line beside the rail, or a 1 px horizontal line under the
        // tab row.
        _railRule.CustomMinimumSize = rail ? new Vector2(1f, 0f) : new Vector2(0f, 1f);
        UiThemeBinding.SetUiColor(_pageRule, AppTheme.Rule);
        _pageRule.CustomMinimumSize = new Vector2(0f, 1f);
        EditorTopBarChrome.StyleDock(_dock, portrait ? EditorTopBarChrome.DockEdge.Top : EditorTopBarChrome.DockEdge.Left, 0f, 0f, true);
        // In portrait the dock's height is taken from the viewport once per layout pass, so a
        // resize needs another ApplyLayout.
        _dock.CustomMinimumSize = portrait
            ? new Vector2(0f, _scene.GetViewportRect().Size.Y * PortraitDockFraction)
            : new Vector2(AppTheme.S(DockWidth + (rail ? RailWidth : 0f)), 0f);
        _dock.SizeFlagsHorizontal = portrait ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkEnd;
        _dock.SizeFlagsVertical = portrait ? Control.SizeFlags.ShrinkEnd : Control.SizeFlags.ExpandFill;
        // Touch-style drag scrolling is turned on everywhere except desktop, where the mouse wheel
        // and scrollbars remain.
        _dockScroll.MouseDragScroll = !AppTheme.IsDesktop;

        var margin = Mathf.RoundToInt(AppTheme.S(12f));
        foreach (var side in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
        {
            _dockContent.AddThemeConstantOverride(side, margin);
            _preview.AddThemeConstantOverride(side, margin);
        }
        _pane.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        _viewBar.AddThemeConstantOverride("separation", margin);
        UiKit.ApplySectionLabel(_caption, true);
        _caption.AddThemeFontOverride("font", AppTheme.HudBoldFont);
        foreach (var toggle in new[] { _graticuleToggle, _cloudsToggle, _dayNightToggle })
        {
            UiToggle.ApplyLabelStyle(toggle);
            toggle.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
            toggle.AutowrapMode = TextServer.AutowrapMode.Off;
            toggle.BoxLeading = true;
            foreach (var colorName in new[] { "font_color", "font_pressed_color", "font_hover_color", "font_hover_pressed_color" })
                UiThemeBinding.AddUiColorOverride(toggle, colorName, AppTheme.TextOnArtwork);
        }
        _resetViewButton.RemoveThemeFontOverride("font");
        _resetViewButton.RemoveThemeFontSizeOverride("font_size");
        _resetViewButton.CustomMinimumSize = Vector2.Zero;
        UiKit.ApplyDialogButton(_resetViewButton, false, false, false, false);
        // Portrait shows a crosshair icon button to save space; the tooltip below keeps the action
        // named in both layouts.
        if (portrait)
        {
            LucideIcons.ApplyTo(_resetViewButton, LucideIcons.Crosshair);
            UiKit.ApplyIconButton(_resetViewButton, 44f);
        }
        else
        {
            _resetViewButton.Text = T("RESET VIEW");
        }
        _resetViewButton.TooltipText = T("Reset view");

        _column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        _controls.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        UiKit.ApplySectionLabel(_sourceSection, false);
        _sourceGrid.AddThemeConstantOverride("h_separation", margin);
        _sourceGrid.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4f)));
        foreach (var label in _sourceLabels)
        {
            UiKit.ApplySansLabel(label, 11, AppTheme.TextSecondary);
            label.CustomMinimumSize = new Vector2(AppTheme.S(88f), 0f);
            label.VerticalAlignment = VerticalAlignment.Center;
        }
        foreach (var picker in new[] { _templatePicker, _archetypePicker, _qualityPicker })
        {
            picker.FitToLongestItem = false;
            picker.ClipText = true;
            picker.CustomMinimumSize = AppTheme.TouchMin(new Vector2(0f, 36f));
            UiFocus.DisableFor(picker);
        }
        UiKit.ApplyLineEdit(_seedEdit, new Vector2(0f, 36f), 13, true);
        UiKit.ApplyBodyLabel(_compatibility, 11, AppTheme.TextDim);
        UiKit.ApplyBodyLabel(_status, 11, AppTheme.TextSecondary);
    }

    private void FillPickers()
    {
        _templatePicker.Clear();
        foreach (var template in _templates)
            _templatePicker.AddItem(T(template.Name));
        _qualityPicker.Clear();
        for (var i = 0; i < _qualities.Count; i++)
        {
            _qualityPicker.AddItem(T(_qualities[i].Label));
            // The picker selects the quality that the Quality property resolves to, so a stored id
            // that is not offered here shows the fallback entry.
            if (_qualities[i].Id == Quality.Id)
            {
                _qualityPicker.Selected = i;
                _qualityPicker.TooltipText = T(_qualities[i].Hint);
            }
        }
        _archetypePicker.Clear();
        foreach (var archetype in PlanetLookPresets.All)
            _archetypePicker.AddItem(T(PlanetLookPresets.Label(archetype)));
        SyncSource();
    }

    private void SyncSource()
    {
        // If the model's template is not in the list, as with some studio bodies, the picker falls
        // back to the first entry.
        var templateIndex = 0;
        for (var i = 0; i < _templates.Count; i++)
            if (_templates[i].Id == _model.Template.Id)
                templateIndex = i;
        _templatePicker.Selected = templateIndex;
        // -1 leaves the archetype picker with no selection when the model's archetype is not among
        // the presets.
        var archetypeIndex = -1;
        for (var i = 0; i < PlanetLookPresets.All.Count; i++)
            if (PlanetLookPresets.All[i] == _model.Archetype)
                archetypeIndex = i;
        _archetypePicker.Selected = archetypeIndex;
        _seedEdit.Text = _model.Seed.ToString(CultureInfo.InvariantCulture);
        _compatibility.Text = T(PlanetLabModel.Compatibility(_model.Template, _model.Archetype));
        // The compatibility note is hidden when the model has nothing to say about this template
        // and archetype pair.
        _compatibility.Visible = _compatibility.Text.Length > 0;
    }

    /// <summary>
    /// Each argument left null keeps the model's current value, so each picker changes only its own
    /// part of the source.
    /// </summary>
    private void SourceChanged(BodyDef? template = null, PlanetArchetype? archetype = null, ulong? seed = null)
    {
        UiAudio.Instance?.PlayClick();
        _model.SetSource(template ?? _model.Template, archetype ?? _model.Archetype, seed ?? _model.Seed);
        AfterSourceChange();
    }

    private void Reroll()
    {
        UiAudio.Instance?.PlayClick();
        _model.Reroll(Random.Shared);
        AfterSourceChange();
    }

    private void ResetEdits()
    {
        UiAudio.Instance?.PlayClick();
        _model.ClearAll();
        AfterSourceChange();
    }

    /// <summary>
    /// A new source can change which parameters exist, so the tabs are rebuilt. The current tab is
    /// kept if it still exists, and art is used if not.
    /// </summary>
    private void AfterSourceChange()
    {
        SyncSource();
        Rebuild(force: true);
        BuildTabs();
        SelectTab(HasTab(_tab) ? _tab : "art");
    }

    private bool HasTab(string id)
    {
        foreach (var tab in _tabs)
            if (tab.Id == id)
                return true;
        return false;
    }

    private void BuildTabs()
    {
        _tabs.Clear();
        // View always comes first; the other tabs follow PlanetLabGroup.Order, and a group missing
        // from that order never gets a tab.
        _tabs.Add((ViewTab, T("View")));
        var groups = new HashSet<string>();
        foreach (var param in _model.Params())
            groups.Add(param.Group);
        // Only groups with at least one parameter in the current model become tabs.
        foreach (var group in PlanetLabGroup.Order)
            if (groups.Contains(group))
                _tabs.Add((group, T(PlanetLabGroup.Label(group))));
    }

    private void SelectTab(string id)
    {
        _tab = id;
        // The old tab row's horizontal scroll is read before it is freed and passed to the new
        // row, so the strip does not jump back to the start.
        var scroll = 0;
        foreach (var child in _pageNav.GetChildren())
        {
            if (child is ScrollContainer row)
                scroll = row.ScrollHorizontal;
            // QueueFree only deletes at the end of the frame, so RemoveChild detaches the child
            // now and the new navigation does not sit beside the old one.
            _pageNav.RemoveChild(child);
            child.QueueFree();
        }
        // This matches ApplyLayout's choice, so a tab row is built without the rail and nav items
        // are built with it.
        if (!UsesPageRail)
        {
            var labels = new string[_tabs.Count];
            var selected = 0;
            for (var i = 0; i < _tabs.Count; i++)
            {
                labels[i] = _tabs[i].Label.ToUpperInvariant();
                if (_tabs[i].Id == id)
                    selected = i;
            }
            _pageNav.AddChild(UiKit.TabRow(labels, selected, index => SelectTab(_tabs[index].Id), false, false, false, scroll));
        }
        else
        {
            foreach (var (tabId, label) in _tabs)
                _pageNav.AddChild(UiKit.NavItem(label.ToUpperInvariant(), "", tabId == id, () => SelectTab(tabId), true));
        }
        RebuildRows();
    }

    private void RebuildRows()
    {
        foreach (var child in _controls.GetChildren())
        {
            _controls.RemoveChild(child);
            child.QueueFree();
        }
        if (_tab == ViewTab)
        {
            AddViewRows();
            return;
        }
        var json = _model.CurrentJson();
        // The palette shift control tops the art tab only when there is generated art, synced to a
        // key made from the stored colors.
        if (_tab == "art" && _body?.Appearance?.GeneratedArt is not null)
        {
            _shift.Sync(PaletteShiftSession.Key(StoredColors(json)));
            _controls.AddChild(PaletteShiftControl.Build(_shift, ApplyColorShift, ResetColorShift, SetShiftDragging));
        }
        // The resolved palette is computed only when an unset slot needs it, and at most once per
        // rebuild.
        string[]? derived = null;
        foreach (var param in _model.Params())
        {
            if (param.Group != _tab)
                continue;
            // A set value is shown as stored. An unset one stays null unless it is a palette slot
            // with a resolved color.
            if (!PlanetLabJsonPath.TryGet(json, param.Path, out var value))
            {
                // An unset palette slot shows the color the art resolves to.
                var slot = PlanetLabPalette.SlotOf(param.Path);
                if (slot >= 0)
                {
                    derived ??= DerivedColors();
                    if (slot < derived.Length)
                        value = JsonValue.Create(derived[slot]);
                }
            }
            _controls.AddChild(PlanetLabRows.Build(param, value, _scene.GetNode("UiLayer"), OnParamEdited));
        }
    }

    /// <summary>
    /// Returns the palette the current art resolves to as hex strings, or an empty array when there
    /// is no generated art.
    /// </summary>
    private string[] DerivedColors()
    {
        var appearance = _body?.Appearance;
        var art = appearance?.GeneratedArt;
        if (art is null)
            return [];
        var palette = PlanetArtBaker.ResolvedPalette(art, appearance!);
        var hex = new string[palette.Length];
        for (var i = 0; i < palette.Length; i++)
            hex[i] = ColorHex.Format(palette[i]);
        return hex;
    }

    private void OnParamEdited(string path, JsonNode? value)
    {
        var slot = PlanetLabPalette.SlotOf(path);
        if (slot >= 0)
        {
            // A slot edit changes which colors are stored, so the rows are rebuilt after the next
            // build to refresh the derived placeholders.
            _structureChanged = true;
            var stored = PlanetLabJsonPath.TryGet(_model.CurrentJson(), ArtColorsPath, out var node) ? node as JsonArray : null;
            // A slot past the stored list fills the gap with the resolved colors first.
            if (slot >= (stored?.Count ?? 0) && value is JsonValue hexValue && hexValue.TryGetValue<string>(out var hex))
            {
                var derived = DerivedColors();
                var colors = new List<string>();
                // The stored list is copied in order. Each entry that is not a string becomes the
                // resolved color for that position, or #808080 past the end of the resolved
                // palette.
                for (var i = 0; i < (stored?.Count ?? 0); i++)
                    colors.Add(stored![i] is JsonValue item && item.TryGetValue<string>(out var text)
                        ? text
                        : i < derived.Length ? derived[i] : "#808080");
                // PlanetLabPalette.WithSlot builds the full colors array from that list, the slot,
                // the new hex and the resolved colors. The array is then stored through this
                // method as one edit of the whole list.
                OnParamEdited(ArtColorsPath, PlanetLabPalette.WithSlot(colors, slot, hex, derived));
                return;
            }
        }
        _model.Set(path, value);
        // Only the first edit of a burst starts the timer, and later edits within 70 ms join the
        // same rebuild.
        if (!_pending)
            _pendingSince = Time.GetTicksMsec();
        _pending = true;
        // A style change also marks the rows for rebuilding after the next build.
        if (path == "appearance.generatedArt.style")
            _structureChanged = true;
    }

    /// <summary>
    /// Returns only the string entries of the stored colors array, or an empty list when there is
    /// no such array.
    /// </summary>
    private static List<string> StoredColors(JsonObject json)
    {
        var colors = new List<string>();
        if (PlanetLabJsonPath.TryGet(json, ArtColorsPath, out var node) && node is JsonArray array)
            foreach (var item in array)
                if (item is JsonValue value && value.TryGetValue<string>(out var hex))
                    colors.Add(hex);
        return colors;
    }

    private void StoreColors(List<string> hex)
    {
        var array = new JsonArray();
        foreach (var color in hex)
            AotJson.Add(array, color);
        OnParamEdited(ArtColorsPath, array);
        // Stored through OnParamEdited, so the debounce applies. The rows are marked stale rather
        // than rebuilt, because a drag may still be running.
        _shiftRowsStale = true;
    }

    private void ApplyColorShift()
    {
        var appearance = _body?.Appearance;
        var art = appearance?.GeneratedArt;
        if (art is null)
            return;
        // Compute is given a way to resolve the base palette; an empty result leaves the stored
        // colors alone.
        var colors = _shift.Compute(() => PlanetArtBaker.ResolvedPalette(art, appearance!));
        if (colors.Count > 0)
            StoreColors(colors);
    }

    private void ResetColorShift()
    {
        UiAudio.Instance?.PlayClick();
        _shift.Reset();
        // Stores an empty colors array and marks the rows for rebuilding; dragging is cleared so
        // that rebuild is not held back.
        StoreColors(new List<string>());
        _shiftDragging = false;
        _structureChanged = true;
    }

    private void SetShiftDragging(bool dragging)
    {
        _shiftDragging = dragging;
        if (dragging)
            return;
        // Releasing the drag always schedules a rebuild from now, which also rebuilds the stale
        // rows that were held back during the drag.
        _pending = true;
        _pendingSince = Time.GetTicksMsec();
    }

    /// <summary>Turn the planet to the next suggested side, starting over when the art changed.</summary>
    private void SuggestFace()
    {
        var art = _body?.Appearance?.GeneratedArt;
        if (art is null)
            return;
        UiAudio.Instance?.PlayClick();
        // The art signature identifies the look, so any change to it restarts suggestions at the
        // best side.
        var key = ArtSignature();
        if (key != _faceKey)
        {
            _faceKey = key;
            _faceRank = 0;
        }
        // The sample is baked fresh on every press at 256 px wide, which is cheaper than the
        // display bake.
        const int sampleWidth = 256;
        var (longitude, latitude) = PlanetFaceSuggester.Suggest(
            PlanetArtBaker.BakeEquirect(art, _body!.Appearance!, sampleWidth), sampleWidth, art.Style, _faceRank++);
        // The suggested face has zero roll, and RotationForFace converts it into a user rotation
        // that shows exactly that face.
        _userRotation = RotationForFace(PlanetArtBaker.OrientationFacing(longitude, latitude, 0));
        // Clearing the zoom flag lets the next PushLimb reframe the planet around its halo.
        _zoomed = false;
        PushOrientation();
        PushLight();
    }

    private void AddViewRows()
    {
        var art = _body?.Appearance?.GeneratedArt;
        // The suggest button appears only for art styles where PlanetFaceSuggester says the
        // visible side matters.
        if (art is not null && PlanetFaceSuggester.FaceMatters(art.Style))
        {
            _controls.AddChild(UiKit.OutlinedButton(T("SUGGEST A GOOD SIDE"), SuggestFace, LucideIcons.Dices, false));
            _controls.AddChild(UiKit.BodyLabel(T("Turns the planet to a side with a good mix of land and sea, contrast and color. Press again for the next one."), 12, AppTheme.TextSecondary));
        }
        AddViewSlider(T("Light direction (degrees)"), 0, 360, _azimuthDeg, v =>
        {
            _azimuthDeg = v;
            PushLight();
        }, 1f);
        AddViewSlider(T("Light height (degrees)"), 0, 90, _elevationDeg, v =>
        {
            _elevationDeg = v;
            PushLight();
        }, 1f);
        _controls.AddChild(UiKit.ToggleRow(T("Day and night"), _dayNight, on =>
        {
            _dayNight = on;
            // The view bar toggle is set without its signal, because its handler would rebuild
            // these rows while one of them is being used.
            _dayNightToggle.SetPressedNoSignal(on);
            PushLight();
        }, false));
        _controls.AddChild(UiKit.ToggleRow(T("Light turns with the planet"), _lightFollowsPlanet, on =>
        {
            _lightFollowsPlanet = on;
            PushLight();
        }, false));
        AddViewSlider(T("Night brightness"), 0, 0.5, _nightFloor, v =>
        {
            _nightFloor = v;
            PushLight();
        }, 0.005f);
        AddViewSlider(T("Edge softness"), 0, 1, _softness, v =>
        {
            _softness = v;
            PushLight();
        }, 0.01f);
        AddViewSlider(T("Round shading"), 0, 1, _lambert, v =>
        {
            _lambert = v;
            PushLight();
        }, 0.01f);
        // Time speed needs no push, because Process reads _timeScale every frame.
        AddViewSlider(T("Time speed (x real time)"), 0, 600, _timeScale, v => _timeScale = v, 1f);
    }

    private void AddViewSlider(string label, double min, double max, double value, Action<double> edited, float step = 1f)
    {
        // The slider row scene is loaded and instantiated again for each slider.
        var row = GD.Load<PackedScene>("res://scenes/engine_lab_slider_row.tscn").Instantiate<EngineLabSliderRow>();
        row.LabelText = label;
        row.Minimum = (float)min;
        row.Maximum = (float)max;
        row.Step = step;
        // The value is set once the row is ready, when its child controls exist, and without a
        // signal so the edit callback does not fire.
        row.Ready += () => row.SetValueNoSignal(value);
        row.Edited += edited;
        _controls.AddChild(row);
    }

    private void Rebuild(bool force)
    {
        // Cleared first, so a failed build still ends the pending burst and does not retry every
        // frame.
        _pending = false;
        var wasFailed = _buildFailed;
        // On failure the previous body, texture and orientation stay on screen and only the status
        // shows the error.
        if (!_model.TryBuild(out var body, out var error))
        {
            _buildFailed = true;
            _status.Text = T(error);
            return;
        }
        _buildFailed = false;
        _body = body;
        _caption.Text = _studio is not null
            ? T(_model.Template.Name)
            : F("{0} on {1}", T(PlanetLookPresets.Label(_model.Archetype)), T(_model.Template.Name));
        var appearance = body.Appearance;
        var art = appearance?.GeneratedArt;
        if (appearance is null || art is null)
        {
            _status.Text = T("This body has no generated picture to show.");
            return;
        }
        // Only a change to the look itself needs a new bake.
        var signature = ArtSignature();
        // A forced rebuild always bakes. Otherwise only a changed look bakes, and each request
        // gets a new version number.
        if (force || signature != _artSignature)
        {
            _artSignature = signature;
            _bakeVersion++;
            _baker.Request(art, appearance, _bakeVersion);
            _status.Text = T("Painting the surface...");
        }
        else if (wasFailed)
        {
            _status.Text = T("Ready.");
        }
        _defaultOrientation = PlanetArtBaker.DefaultOrientation(art);
        // The recorded face is read only on the first build that has art, so later edits never
        // override the user's turning.
        if (_studioFacePending)
        {
            _studioFacePending = false;
            if (art.HasFace)
                _userRotation = RotationForFace(PlanetArtBaker.FaceOrientation(art));
        }
        PushOrientation();
        PushLimb(appearance);
        PushLight();
        _sphere.SetViewExtent(_extent);
        // Tabs and rows are rebuilt for a structure change. For a stale palette shift they wait
        // until the drag has ended.
        if (_structureChanged || (_shiftRowsStale && !_shiftDragging))
        {
            _structureChanged = false;
            _shiftRowsStale = false;
            BuildTabs();
            SelectTab(HasTab(_tab) ? _tab : "art");
        }
    }

    private string ArtSignature()
    {
        // Without an appearance object the signature is empty, which still differs from a look
        // that exists.
        if (_model.CurrentJson()["appearance"] is not JsonObject appearance)
            return "";
        var signature = new StringBuilder();
        // Each key's JSON text follows its name, and a missing key adds just the name and the
        // equals sign. So "oceanColor=;" differs from a set color, and fields outside these six
        // never trigger a bake.
        foreach (var key in new[] { "generatedArt", "oceanColor", "surfaceColor", "interiorColor", "atmosphereColor", "cloudCover" })
            signature.Append(key).Append('=').Append(appearance[key]?.ToJsonString()).Append(';');
        return signature.ToString();
    }

    private void TakeBakedSurface()
    {
        var finished = _baker.TryTake();
        // A finished image from an older request is dropped, because a newer bake is on its way.
        if (finished is null || finished.Version != _bakeVersion)
            return;
        _surface = ImageTexture.CreateFromImage(finished.Image);
        _sphere.SetAlbedo(_surface);
        _shownVersion = finished.Version;
        _shownWidth = finished.Width;
        // The height shown is half the width, as the map is two to one: a 2048 wide bake reads
        // "Surface 2048 x 1024". While a build has failed, the error text is left in place.
        if (!_buildFailed)
            _status.Text = finished.Final
                ? F("Surface {0} x {1}", finished.Width, finished.Width / 2)
                : F("Surface {0} x {1}, sharpening...", finished.Width, finished.Width / 2);
    }

    private void OnDragged(Vector2 delta)
    {
        // The planet's radius in pixels: a 400 px tall rect at extent 1.25 gives 400 × 0.5 / 1.25
        // = 160.
        var planetPixels = Math.Max(Math.Min(_sphereRect.Size.X, _sphereRect.Size.Y) * 0.5f / _extent, 1f);
        var radiansPerPixel = 1f / planetPixels;
        // One radius of drag turns about one radian, so an 80 px drag at 160 px turns 0.5 rad,
        // about 28.6 degrees. Vertical drag turns about the X axis and horizontal drag about the Y
        // axis.
        var turn = new Basis(Vector3.Right, delta.Y * radiansPerPixel) * new Basis(Vector3.Up, delta.X * radiansPerPixel);
        // Left-multiplying applies the turn in screen axes, whatever the planet's current pose.
        // Orthonormalizing keeps repeated drags from slowly skewing the matrix.
        _userRotation = (turn * _userRotation).Orthonormalized();
        PushOrientation();
        // A light that follows the planet depends on _userRotation, so it must be pushed again
        // after each turn.
        if (_lightFollowsPlanet)
            PushLight();
    }

    /// <summary>
    /// Lets performance probes drive the same turning path as a real mouse drag.
    /// </summary>
    internal void PerfDrag(Vector2 pixels) => OnDragged(pixels);

    /// <summary>
    /// Frames the planet with its halo plus a small margin: a halo reach of 0.3 gives 1 + 0.3 +
    /// 0.05 = 1.35, kept within 0.4 to 2.6.
    /// </summary>
    private float FramedExtent() => Math.Clamp(1f + _haloReach + GlowMargin, MinExtent, MaxExtent);

    private void OnPanned(Vector2 pixels)
    {
        var halfView = Math.Max(Math.Min(_sphereRect.Size.X, _sphereRect.Size.Y) * 0.5f, 1f);
        // Pixels become view units through half the shorter side and the extent, so a 40 px pan at
        // half view 200 and extent 1.25 moves 0.25. The offset is subtracted and kept within ±2.5.
        _pan = (_pan - pixels / halfView * _extent).Clamp(new Vector2(-2.5f, -2.5f), new Vector2(2.5f, 2.5f));
        _sphere.SetViewOffset(_pan);
    }

    private void OnZoomed(float factor)
    {
        _zoomed = true;
        // Dividing by the factor makes a factor above 1 zoom in: extent 1.2 at factor 2 becomes
        // 0.6, clamped to 0.4 to 2.6.
        _extent = Math.Clamp(_extent / factor, MinExtent, MaxExtent);
        _sphere.SetViewExtent(_extent);
    }

    private void ResetView()
    {
        UiAudio.Instance?.PlayClick();
        _userRotation = Basis.Identity;
        _pan = Vector2.Zero;
        _sphere.SetViewOffset(_pan);
        PushLight();
        _zoomed = false;
        // Extent is reframed around the halo, and the zoom flag is cleared so later rebuilds keep
        // reframing.
        _extent = FramedExtent();
        PushOrientation();
        _sphere.SetViewExtent(_extent);
    }

    private float[] OrientationRowMajor()
    {
        var d = _defaultOrientation;
        // The rows of the default orientation are multiplied by the inverse user turn, which for a
        // rotation is its transpose. With no turn the result is exactly the default orientation.
        var view = new Basis(new(d[0], d[3], d[6]), new(d[1], d[4], d[7]), new(d[2], d[5], d[8])) * _userRotation.Transposed();
        return
        [
            view.Row0.X, view.Row0.Y, view.Row0.Z,
            view.Row1.X, view.Row1.Y, view.Row1.Z,
            view.Row2.X, view.Row2.Y, view.Row2.Z,
        ];
    }

    private void PushOrientation() => _sphere.SetOrientation(OrientationRowMajor());

    private void PushLight()
    {
        var azimuth = _azimuthDeg * Math.PI / 180;
        var elevation = _elevationDeg * Math.PI / 180;
        var flat = Math.Cos(elevation);
        // The light vector's azimuth lies in the X-Y plane and its height leans toward Z: azimuth
        // 0 and height 0 give (1, 0, 0), height 90 gives (0, 0, 1).
        var toLight = new Vector3((float)(flat * Math.Cos(azimuth)), (float)(flat * Math.Sin(azimuth)), (float)Math.Sin(elevation));
        // Following the planet applies the user's turn to the light, so the lit side stays fixed
        // on the surface as the planet turns.
        var direction = _lightFollowsPlanet ? CanvasFromView(_userRotation) * toLight : toLight;
        // The lab builds its own light state from the view settings, independent of the body's
        // data.
        var light = new BodyLightState(_dayNight, 0, _nightFloor, _softness, 1, _lambert, 0, true);
        _sphere.SetLight(direction, in light);
    }

    private static Basis CanvasFromView(Basis view)
    {
        // Conjugating with a Y flip keeps a turn about Y unchanged but reverses a turn about X.
        var flipY = new Basis(new Vector3(1f, 0f, 0f), new Vector3(0f, -1f, 0f), new Vector3(0f, 0f, 1f));
        return flipY * view * flipY;
    }

    private void PushLimb(BodyAppearance appearance)
    {
        // A body without a halo gets reach 0, so framing falls back to 1.05.
        var reach = appearance.HasHalo ? (float)appearance.HaloReach : 0f;
        _sphere.SetHalo(PlanetVisual.ColorFromAARRGGBB(appearance.AtmosphereColor), reach, 1f, 0f);
        _haloReach = reach;
        // Reframing happens only while the user has not zoomed, so rebuilding after an edit never
        // throws away a chosen zoom.
        if (!_zoomed)
            _extent = FramedExtent();
        _sphere.SetViewExtent(_extent);
        var limb = appearance.LimbShading;
        var tint = PlanetVisual.ColorFromAARRGGBB(limb.Tint(appearance.AtmosphereColor));
        // Disabled limb shading is sent as zero strength, while its width and softness are still
        // passed.
        _sphere.SetLimb(tint, limb.Enabled ? (float)limb.Strength : 0f, (float)limb.Width, (float)limb.Softness);
    }

    private void OpenExportDialog()
    {
        UiAudio.Instance?.PlayClick();
        // One export runs at a time, and it needs a good build of a body.
        if (_exporter.Busy || _body is null || _buildFailed)
        {
            _status.Text = _buildFailed ? T("Fix the errors first.") : T("An export is already running.");
            return;
        }
        var modal = UiModal.Open(_scene.GetNode("UiLayer"), T("EXPORT TO MOD"), 480f, true);
        var intro = UiKit.BodyLabel(T("Saves the planet as it faces you now as a flat picture in a new mod, with its sky, clouds, water and terrain settings. Mods hold 2D planets, so turning it later in the game does not show other sides. Enable the mod under Mods to use it."), 13, AppTheme.TextPrimary);
        intro.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(intro);
        // The name field is filled with a default made from the archetype and seed, and capped at
        // 60 characters.
        var name = new LineEdit { Text = DefaultExportName(), PlaceholderText = T("Planet name"), MaxLength = 60 };
        UiKit.ApplyLineEdit(name, new Vector2(0f, 38f), 13, true);
        modal.Content.AddChild(name);
        modal.AddAction(T("CANCEL"), () => modal.Close(), false, false);
        modal.AddAction(T("EXPORT"), () =>
        {
            var planetName = name.Text.Trim();
            if (planetName.Length == 0)
            {
                _status.Text = T("Name the planet first.");
                return;
            }
            _exportButton.Disabled = true;
            _status.Text = T("Baking the picture...");
            // A failed start is logged as a warning and the button is given back. A started export
            // reports its result through Poll in Process.
            try
            {
                _exporter.Begin(planetName, _model, _body!, OrientationRowMajor(), Quality.PictureSize);
            }
            catch (Exception e)
            {
                GD.PushWarning("Planet lab export could not start: " + e);
                _exportButton.Disabled = false;
                _status.Text = T("This planet has no painted surface to export.");
            }
            // The dialog closes whether the export started or failed to start.
            modal.Close();
        }, true, false);
        name.GrabFocus();
        name.SelectAll();
    }

    /// <summary>
    /// The seed's last four digits, zero padded: seed 123456789 gives 6789, and seed 42 gives 0042.
    /// </summary>
    private string DefaultExportName()
        => F("{0} {1:0000}", T(PlanetLookPresets.Label(_model.Archetype)), _model.Seed % 10000);

    private void CopyJson()
    {
        UiAudio.Instance?.PlayClick();
        DisplayServer.ClipboardSet(_model.ToPrettyJson());
        _status.Text = T("Planet JSON copied.");
    }

    private void GoBack()
    {
        UiAudio.Instance?.PlayClack();
        // Leaving a studio session hands back no changes, so the body keeps its look as it was
        // before the lab opened.
        if (_studio is not null)
        {
            PlanetLabHandoff.ReturnToStudio(_studio, null, null, 0);
            _scene.GetTree().ChangeSceneToFile("res://scenes/body_studio.tscn");
            return;
        }
        _scene.GetTree().ChangeSceneToFile("res://scenes/main_menu.tscn");
    }

    /// <summary>Apply "key=value;..." settings from the developer environment variable.</summary>
    private void ApplyDevOverrides(ref BodyDef template)
    {
        // An unset or blank RF_PLANETLAB variable leaves everything untouched.
        var spec = System.Environment.GetEnvironmentVariable("RF_PLANETLAB");
        if (string.IsNullOrWhiteSpace(spec))
            return;
        var archetype = _model.Archetype;
        var seed = _model.Seed;
        // Entries are separated by semicolons and trimmed, for example
        // "arch=Temperate;seed=42;yaw=30;extent=1.8", and a later entry overrides an earlier one.
        foreach (var entry in spec.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equals = entry.IndexOf('=');
            // An entry with no equals sign, or one that starts with it, has no key and is skipped.
            if (equals <= 0)
                continue;
            var key = entry[..equals].Trim();
            var value = entry[(equals + 1)..].Trim();
            // Every value is also read as a number, and an unparsable one leaves 0. So "grid=on"
            // turns the grid off, and numeric keys with bad values become zero.
            double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number);
            switch (key)
            {
                case "template":
                    foreach (var candidate in _templates)
                        if (candidate.Id == value)
                            template = candidate;
                    break;
                case "arch":
                    if (Enum.TryParse<PlanetArchetype>(value, ignoreCase: true, out var parsed))
                        archetype = parsed;
                    break;
                case "seed":
                    // The parsed double is cast to an integer seed, dropping any fraction: 42.9
                    // becomes 42.
                    seed = (ulong)number;
                    break;
                case "tab":
                    _tab = value;
                    break;
                case "yaw":
                    // Yaw and pitch are in degrees and are applied in screen axes, like a drag, in
                    // the order they appear.
                    _userRotation = new Basis(Vector3.Up, (float)(number * Math.PI / 180)) * _userRotation;
                    break;
                case "pitch":
                    _userRotation = new Basis(Vector3.Right, (float)(number * Math.PI / 180)) * _userRotation;
                    break;
                case "grid":
                    _graticule = number != 0;
                    break;
                case "extent":
                    // An extent given here counts as a user zoom, so builds do not reframe it.
                    _zoomed = true;
                    _extent = Math.Clamp((float)number, MinExtent, MaxExtent);
                    break;
                case "light":
                    _azimuthDeg = number;
                    break;
                case "height":
                    _elevationDeg = number;
                    break;
                case "daynight":
                    _dayNight = number != 0;
                    break;
                case "export":
                    // The export runs in Process as soon as a body is built and the exporter is
                    // idle.
                    _devExportName = value;
                    break;
            }
        }
        // Applies the overridden template, archetype and seed, which are the model's own values
        // when not overridden. The graticule is then pushed to the sphere and shown on its toggle
        // without a signal.
        _model.SetSource(template, archetype, seed);
        _sphere.SetGraticule(_graticule ? 1f : 0f);
        _graticuleToggle.SetPressedNoSignal(_graticule);
    }

    /// <summary>
    /// Static, so the quality chosen in one lab session is kept for the next within the same
    /// process.
    /// </summary>
    private static string _qualityId = "standard";

    /// <summary>
    /// Resolves the chosen id against the qualities offered on this device; an id that is not
    /// offered falls back to the last entry in the list.
    /// </summary>
    private PlanetLabQuality Quality
    {
        get
        {
            var quality = PlanetLabQuality.Find(_qualityId);
            foreach (var offered in _qualities)
                if (offered.Id == quality.Id)
                    return quality;
            return _qualities[^1];
        }
    }
}
