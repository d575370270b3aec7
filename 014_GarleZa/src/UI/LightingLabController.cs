/*
 * Runs a lab screen that lights two shader-backed pictures with a movable light and lets each
 * lighting term be tuned live. Ready binds scene nodes, seeds relief strength and terminator from
 * the chosen sample's catalog record, and applies environment overrides. It then wires control
 * events, lays out the UI, and copies the stored values into the controls and the shader uniforms.
 * Most control handlers store their value and call PushUniforms, which recomputes the light
 * vectors and writes them to both materials. Each Process call rebinds the relief normal map when
 * the source yields a different one, and with animation on it turns the light a full circle every
 * 12 seconds.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Mods;
using static GarleZa.Loc;

namespace GarleZa.UI;

/// <summary>
/// Dev playground for the relief-shading fragment: one knob per term (light azimuth/elevation,
/// ridge strength, sphere blend, terminator softness, night floor), a compare switch to see the
/// shipped picture and an animation switch. Switching the sample or the generated craters rebinds
/// the normal texture; the knobs themselves stay uniform writes.
/// </summary>
internal sealed class LightingLabController
{
    /// <summary>
    /// Catalog id matched against each system body to find the moon whose picture, lighting and
    /// cutout the Pandora sample uses.
    /// </summary>
    const string PandoraId = "pandora";

    /// <summary>The picture to light: the asteroid sample, or Pandora's real assets.</summary>
    private enum Sample
    {
        /// <summary>
        /// The numeric values double as button indices in the sample row: Configure lists the
        /// labels in this order and casts the chosen index back to Sample, so reordering here
        /// without reordering those labels swaps the pictures.
        /// </summary>
        Asteroid,
        Pandora,
    }

    /// <summary>
    /// Where the light lies when the lab opens - whatever the game's day cycle says, so the
    /// playground starts on the same day the game is lit by.
    /// </summary>
    static readonly double DefaultAngleDeg = NormalizeDegrees(BodyDayCycle.FallbackStarAngleRad
        * 180d / Math.PI);
    /// <summary>
    /// Opening elevation in degrees; ResetValues returns here, and an override is clamped to 0 to
    /// 90.
    /// </summary>
    const double DefaultElevationDeg = 35d;

    /// <summary>
    /// Uniform names written to the two pictures' shader materials, built once here instead of
    /// converted from strings on each of the writes PushUniforms makes every animated frame.
    /// </summary>
    private static readonly StringName ReliefNormalsParam = "relief_normals";
    private static readonly StringName ReliefEnabledParam = "relief_enabled";
    private static readonly StringName ReliefStrengthParam = "relief_strength";
    private static readonly StringName ReliefLightParam = "relief_light3";
    private static readonly StringName ReliefSphereParam = "relief_sphere";
    private static readonly StringName LitParam = "show_lit";
    private static readonly StringName LightDirParam = "light_dir";
    private static readonly StringName LightFloorParam = "light_floor";
    private static readonly StringName LightSoftParam = "light_soft";
    private static readonly StringName LightEnabledParam = "light_enabled";
    private static readonly StringName DiscFractionParam = "disc_fraction";
    private static readonly StringName TerminatorParam = "light_terminator";

    /// <summary>
    /// Bind resolves every control under these paths, so renaming a node in the scene needs the
    /// matching edit here.
    /// </summary>
    private const string BarRow = "UiLayer/Root/TopBarSlot/TopBar/Pad/Scroll/Row";
    private const string DockPath = "UiLayer/Root/Workspace/Dock";
    private const string Controls = $"{DockPath}/Scroll/Content/Controls";
    private const string StagePath = "UiLayer/Root/Workspace/Preview/Stage";
    /// <summary>
    /// DockWidth is in unscaled units and passes through AppTheme.S before use;
    /// PortraitDockFraction is the share of viewport height the dock claims when the window is
    /// tall.
    /// </summary>
    private const float DockWidth = 340f;
    private const float PortraitDockFraction = 0.42f;
    /// <summary>
    /// Seconds for the animated light to make a full turn: Process moves the angle by 360 * delta /
    /// 12 degrees, so a 0.1 s frame moves it 3 degrees.
    /// </summary>
    private const double AnimatedDaySeconds = 12d;
    /// <summary>
    /// Opacity given to a slider row that the current modes leave unused.
    /// </summary>
    private const float DisabledAlpha = 0.38f;
    /// <summary>
    /// The generated crater height map is 1024 by 1024 one-byte pixels, and CraterSeed is the fixed
    /// seed handed to the generator.
    /// </summary>
    private const int CraterSide = 1024;
    private const int CraterSeed = 7;

    private readonly LightingLabScene _scene;
    private VBoxContainer? _uiRoot;
    private MarginContainer? _topBarSlot;
    private PanelContainer? _topBar;
    private MarginContainer? _topPad;
    private DragScroll? _topScroll;
    private HBoxContainer? _topRow;
    private Button? _backButton;
    private Label? _title;
    private Button? _resetButton;
    private BoxContainer? _workspace;
    private MarginContainer? _preview;
    private BoxContainer? _stage;
    private Label? _asteroidCaption;
    private Label? _planetCaption;
    private TextureRect? _asteroid;
    private TextureRect? _planet;
    private ShaderMaterial? _asteroidMaterial;
    private ShaderMaterial? _planetMaterial;
    private PanelContainer? _dock;
    private DragScroll? _dockScroll;
    private MarginContainer? _dockContent;
    private VBoxContainer? _controls;
    private EngineLabSliderRow? _angleRow;
    private EngineLabSliderRow? _elevationRow;
    private EngineLabSliderRow? _strengthRow;
    private EngineLabSliderRow? _sphereRow;
    private EngineLabSliderRow? _softnessRow;
    private EngineLabSliderRow? _floorRow;
    private UiToggle? _animateToggle;
    private UiToggle? _reliefToggle;
    private UiToggle? _compareToggle;
    private UiToggle? _craterToggle;
    private UiToggle? _dayNightToggle;
    private UiToggle? _terminatorToggle;
    private Label? _reliefHint;
    private VBoxContainer? _sampleSlot;
    private UiMergedButtonRow? _sampleRow;
    /// <summary>
    /// The asteroid material's own disc fraction, read once in Bind before PushUniforms first
    /// overwrites that uniform, so switching back from Pandora can restore it.
    /// </summary>
    private float _asteroidDiscFraction;

    /// <summary>
    /// Every toggle in the dock, gathered by Bind so ApplyLayout can style them in one pass.
    /// </summary>
    private readonly List<UiToggle> _toggles = [];
    /// <summary>
    /// Live lab state; ResetValues writes these same literals back, takes strength and terminator
    /// from the sample instead, and leaves the sample itself alone.
    /// </summary>
    private Sample _sample;
    private double _angleDeg = DefaultAngleDeg;
    private double _elevationDeg = DefaultElevationDeg;
    private double _strength = 1d;
    private double _sphere = 0.5d;
    private double _softness = 0.12d;
    private double _floor = 0.02d;
    private bool _relief = true;
    private bool _compare;
    private bool _craters;
    private bool _dayNight = true;
    private bool _terminator = true;
    private bool _animate;

    // The normal map currently bound to the left pane, reused while only the lighting changes.
    private Texture2D? _boundNormals;
    /// <summary>
    /// Generated crater heights, built on first use by HeightSource and kept for the controller's
    /// life, so toggling craters off and on does not regenerate them.
    /// </summary>
    private ImageTexture? _craterHeight;
    /// <summary>
    /// Whole-degree angle last written to the angle slider; int.MinValue means nothing is cached,
    /// so the next comparison in Process always differs and writes.
    /// </summary>
    private int _shownAngle = int.MinValue;

    // Used by LightingLabScene, which supplies the source pictures.
    public LightingLabController(LightingLabScene scene) => _scene = scene;

    // Whether the relief texture already holds normals rather than heights, as Pandora's picture
    // record says; generated craters are always heights.
    private bool SampleNormals()
    {
        // Generated craters and the asteroid sample report heights; only Pandora's picture record
        // can say its relief texture already holds normals, and a missing record counts as
        // heights.
        if (_craters || _sample != Sample.Pandora)
            return false;
        BodyPicture? picture = PandoraPicture();
        return picture is not null && picture.ReliefHoldsNormals;
    }

    /// <summary>The lab's Pandora picture, which is what the game renders for the moon's ground.</summary>
    private static BodyPicture? PandoraPicture()
    {
        // Linear scan of the catalog's bodies; the first with the Pandora id decides, and a body
        // without an appearance yields null just as a missing body does.
        foreach (var body in Catalogs.System)
            if (body.Id == PandoraId) return body.Appearance?.Picture;
        return null;
    }

    // Craters are a relief source, and faithful ones: no light is baked in, so the existing lighting
    // fragment shades them like any asteroid and moving the sun sweeps the pattern properly.
    private Texture2D HeightSource()
    {
        // With craters off, the relief source is the sample's own height texture supplied by the
        // scene.
        if (!_craters)
            return _sample == Sample.Pandora ? _scene.PandoraHeight : _scene.AsteroidHeight;
        if (_craterHeight is null)
        {
            // One byte per pixel, matching the L8 format the image is created with, so the array
            // is exactly width times height bytes.
            var pixels = new byte[CraterSide * CraterSide];
            ReliefCraterField.Generate(pixels, CraterSide, CraterSide, CraterSeed, 90, 0.008, 0.09);
            _craterHeight = ImageTexture.CreateFromImage(Image.CreateFromData(
                CraterSide, CraterSide, false, Image.Format.L8, pixels));
        }
        return _craterHeight;
    }

    // What the height map is consulted for, read off the picture's own paint so the tool shows the
    // game's ridge level and not an invented one.
    private double SampleReliefStrength()
    {
        // Pandora's record supplies the strength only when it has a height map; otherwise, and for
        // the asteroid, strength is 1.
        if (_sample == Sample.Pandora)
        {
            BodyPicture? picture = PandoraPicture();
            if (picture is not null && picture.HasHeightMap) return picture.ReliefStrength;
        }
        return 1d;
    }

    // Whether the day's edge is a line or a fade, per the picture the lab is currently showing -
    // the same record the game's relief lights read, so the two always agree.
    private bool SampleTerminator()
    {
        // Walks the same catalog as PandoraPicture but reads the lighting record; a missing body,
        // appearance or lighting all fall back to the default terminator.
        if (_sample != Sample.Pandora) return BodyLighting.Default.Terminator;
        foreach (var body in Catalogs.System)
            if (body.Id == PandoraId)
                return body.Appearance?.Lighting?.Terminator ?? BodyLighting.Default.Terminator;
        return BodyLighting.Default.Terminator;
    }

    // The disc fraction of the shown picture: Pandora's from its record, the asteroid's from its material.
    private float SampleDiscFraction()
    {
        // Cutout is stored as a double in the record and narrowed for the float uniform; when
        // Pandora has no picture the asteroid's fraction is used.
        if (_sample == Sample.Pandora)
        {
            BodyPicture? picture = PandoraPicture();
            if (picture is not null) return (float)picture.Cutout;
        }
        return _asteroidDiscFraction;
    }

    /// <summary>
    /// Order matters: Bind must run before anything touches a node, strength and terminator are
    /// seeded from the sample before ApplyDevOverrides so explicit overrides replace them,
    /// Configure creates the sample row before PushValuesToUi selects it, and PushUniforms runs
    /// last so the shaders see the final values.
    /// </summary>
    public void Ready()
    {
        // Joins the responsive group so the layout is reapplied when the window changes shape.
        _scene.AddToGroup("responsive_ui");
        Bind();
        _strength = SampleReliefStrength();
        _terminator = SampleTerminator();
        ApplyDevOverrides();
        Configure();
        ApplyLayout();
        PushValuesToUi();
        PushUniforms();
    }

    // The generated normal maps are released when the scene leaves rather than waiting on the collector.
    public void ExitTree() => ReliefNormalMaps.ReleaseAll();

    /// <summary>
    /// Called through the responsive group joined in Ready; only layout is redone, while values and
    /// uniforms are left as they are.
    /// </summary>
    public void RefreshResponsiveLayout() => ApplyLayout();

    public void Process(double delta)
    {
        // Pick up the normal map the moment the source's import has settled.
        if (HeightSource() is Texture2D source)
        {
            // Asks for the normals matching the current source, saying whether the source already
            // holds normals; the reference comparison means a rebind happens only when a different
            // texture object comes back, such as after SetSample clears _boundNormals and a
            // non-null map is returned.
            Texture2D? normals = ReliefNormalMaps.For(source, 0, SampleNormals());
            if (!ReferenceEquals(normals, _boundNormals))
            {
                _boundNormals = normals;
                _asteroidMaterial!.SetShaderParameter(ReliefNormalsParam, normals);
                // The relief-enabled uniform depends on whether normals are bound, so uniforms are
                // pushed again after the swap.
                PushUniforms();
            }
        }

        if (!_animate) return;
        // The angle decreases by 360 * delta / 12 degrees and wraps; for example at 2 degrees a
        // 0.1 s frame gives -1, which wraps to 359.
        _angleDeg = NormalizeDegrees(_angleDeg - 360d * delta / AnimatedDaySeconds);
        var shown = (int)Math.Round(_angleDeg);
        // The slider is written only when the rounded whole degree changes, sparing a UI update on
        // frames where the displayed number would stay the same.
        if (shown != _shownAngle)
        {
            _shownAngle = shown;
            _angleRow!.SetValueNoSignal(shown);
        }
        // Uniforms are still pushed every animated frame because the fractional angle moves even
        // when the shown degree does not.
        PushUniforms();
    }

    private void Bind()
    {
        UiThemeBinding.SetUiColor(
            _scene.GetNode<ColorRect>("BackgroundLayer/Background"),
            AppTheme.ArtworkPreviewSurface);

        _uiRoot = _scene.GetNode<VBoxContainer>("UiLayer/Root");
        _topBarSlot = _scene.GetNode<MarginContainer>("UiLayer/Root/TopBarSlot");
        _topBar = _scene.GetNode<PanelContainer>("UiLayer/Root/TopBarSlot/TopBar");
        _topPad = _scene.GetNode<MarginContainer>("UiLayer/Root/TopBarSlot/TopBar/Pad");
        _topScroll = EditorTopBarChrome.BindScroll(_scene, "UiLayer/Root/TopBarSlot/TopBar/Pad/Scroll");
        _topRow = _scene.GetNode<HBoxContainer>(BarRow);
        _backButton = _scene.GetNode<Button>($"{BarRow}/BackButton");
        _title = _scene.GetNode<Label>($"{BarRow}/Title");
        _resetButton = _scene.GetNode<Button>($"{BarRow}/ResetButton");
        _workspace = _scene.GetNode<BoxContainer>("UiLayer/Root/Workspace");
        _preview = _scene.GetNode<MarginContainer>("UiLayer/Root/Workspace/Preview");
        _stage = _scene.GetNode<BoxContainer>(StagePath);
        _asteroidCaption = _scene.GetNode<Label>($"{StagePath}/AsteroidPane/AsteroidCaption");
        _planetCaption = _scene.GetNode<Label>($"{StagePath}/PlanetPane/PlanetCaption");
        _asteroid = _scene.GetNode<TextureRect>($"{StagePath}/AsteroidPane/AsteroidFrame/AsteroidPicture");
        _planet = _scene.GetNode<TextureRect>($"{StagePath}/PlanetPane/PlanetFrame/PlanetPicture");
        // Both pictures are expected to carry a ShaderMaterial; every later uniform write goes
        // through these two references.
        _asteroidMaterial = (ShaderMaterial)_asteroid.Material!;
        _planetMaterial = (ShaderMaterial)_planet.Material!;

        _dock = _scene.GetNode<PanelContainer>(DockPath);
        _dockScroll = _scene.GetNode<DragScroll>($"{DockPath}/Scroll");
        _dockContent = _scene.GetNode<MarginContainer>($"{DockPath}/Scroll/Content");
        _controls = _scene.GetNode<VBoxContainer>(Controls);
        _angleRow = _scene.GetNode<EngineLabSliderRow>($"{Controls}/LightAngle");
        _elevationRow = _scene.GetNode<EngineLabSliderRow>($"{Controls}/LightElevation");
        _strengthRow = _scene.GetNode<EngineLabSliderRow>($"{Controls}/ReliefStrength");
        _sphereRow = _scene.GetNode<EngineLabSliderRow>($"{Controls}/SphereShading");
        _softnessRow = _scene.GetNode<EngineLabSliderRow>($"{Controls}/Softness");
        _floorRow = _scene.GetNode<EngineLabSliderRow>($"{Controls}/NightFloor");
        _animateToggle = _scene.GetNode<UiToggle>($"{Controls}/AnimateToggle");
        _reliefToggle = _scene.GetNode<UiToggle>($"{Controls}/ReliefToggle");
        _compareToggle = _scene.GetNode<UiToggle>($"{Controls}/CompareToggle");
        _craterToggle = _scene.GetNode<UiToggle>($"{Controls}/CraterToggle");
        _dayNightToggle = _scene.GetNode<UiToggle>($"{Controls}/DayNightToggle");
        _terminatorToggle = _scene.GetNode<UiToggle>($"{Controls}/TerminatorToggle");
        _reliefHint = _scene.GetNode<Label>($"{Controls}/ReliefHint");

        // The uniform comes back as a Variant; it is unboxed as a double first and then narrowed
        // to float.
        _asteroidDiscFraction = (float)(double)_asteroidMaterial.GetShaderParameter(DiscFractionParam);

        _sampleSlot = _scene.GetNode<VBoxContainer>($"{Controls}/SampleSlot");
        _toggles.AddRange([_animateToggle, _reliefToggle, _craterToggle, _compareToggle, _dayNightToggle, _terminatorToggle]);
    }

    private void Configure()
    {
        _backButton!.Pressed += GoBack;
        BackShortcut.Attach(_scene, _backButton);
        _resetButton!.Pressed += ResetValues;

        // Editing the angle clears _shownAngle, so a running animation rewrites the slider at its
        // next whole degree instead of comparing against a stale cached value.
        _angleRow!.Edited += v => { _angleDeg = NormalizeDegrees(v); _shownAngle = int.MinValue; PushUniforms(); };
        _elevationRow!.Edited += v => { _elevationDeg = v; PushUniforms(); };
        _strengthRow!.Edited += v => { _strength = v; PushUniforms(); };
        _sphereRow!.Edited += v => { _sphere = v; PushUniforms(); };
        _softnessRow!.Edited += v => { _softness = v; PushUniforms(); };
        _floorRow!.Edited += v => { _floor = v; PushUniforms(); };

        // Animation only flips the flag; Process does the moving, so no uniform push is needed
        // here.
        _animateToggle!.Toggled += on => _animate = on;
        // Toggles that change which rows are meaningful refresh the enabled states before pushing;
        // the crater toggle only pushes, and Process picks up its new height source on the next
        // frame.
        _reliefToggle!.Toggled += on => { _relief = on; RefreshEnabledRows(); PushUniforms(); };
        _compareToggle!.Toggled += on => { _compare = on; RefreshEnabledRows(); PushUniforms(); };
        _craterToggle!.Toggled += on => { _craters = on; PushUniforms(); };
        _dayNightToggle!.Toggled += on => { _dayNight = on; RefreshEnabledRows(); PushUniforms(); };
        _terminatorToggle!.Toggled += on => { _terminator = on; RefreshEnabledRows(); PushUniforms(); };

        // Selection starts at the current sample, which an override may already have changed;
        // picking a button clicks and switches sample, and SetSample ignores a repeat of the
        // current one.
        _sampleRow = UiMergedButtonRow.Choice([T("Asteroid"), T("Pandora")], (int)_sample,
            index =>
            {
                UiAudio.Instance?.PlayClick();
                SetSample((Sample)index);
            }, false);
        _sampleRow.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _sampleSlot!.AddChild(_sampleRow);

        // Edge fades show that the top row and the dock scroll.
        ScrollEdgeFade.AttachHorizontal(_topScroll!, _topRow!, 28f);
        ScrollEdgeFade.Attach(_dockScroll!, _dockContent!, 28f);
    }

    private void ApplyLayout()
    {
        // Runs from Ready and again on every responsive refresh, so it only sets values; event
        // wiring belongs in Configure, which runs once.
        AppTheme.ApplyTo(_uiRoot!);
        _uiRoot!.AddThemeConstantOverride("separation", 0);

        EditorTopBarChrome.LayoutSlot(_topBarSlot!, true);
        EditorTopBarChrome.StylePanel(_topBar!);
        // Top row spacing is 4 or 6 units before theme scaling, tighter on compact screens.
        int topSpace = Mathf.RoundToInt(AppTheme.S(AppTheme.IsCompact ? 4f : 6f));
        _topRow!.AddThemeConstantOverride("separation", topSpace);
        LucideIcons.ApplyTo(_backButton!, LucideIcons.ChevronLeft);
        EditorTopBarChrome.StyleIconButton(_backButton!, AppTheme.TextSecondary,
            20, 40f, true);
        EditorTopBarChrome.StylePad(_topPad!, true, _backButton!, true);
        EditorTopBarChrome.StyleToolTitle(_title!);
        _title!.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        LucideIcons.ApplyTo(_resetButton!, LucideIcons.RotateCcw);
        EditorTopBarChrome.StyleIconButton(_resetButton!, AppTheme.TextSecondary,
            19, 40f, true);

        // The pictures stay large on a wide screen: the workspace lays out by orientation, so a
        // wide window puts the dock at the side and a tall one puts it underneath.
        bool portrait = AppTheme.IsPortrait;
        _workspace!.Vertical = portrait;
        EditorTopBarChrome.StyleDock(_dock!, portrait
            ? EditorTopBarChrome.DockEdge.Bottom : EditorTopBarChrome.DockEdge.Left);
        // In portrait the dock claims 42 percent of viewport height, for example 420 of a
        // 1000-pixel-tall view; in landscape it takes the scaled 340-unit width and the full
        // height.
        _dock!.CustomMinimumSize = portrait
            ? new Vector2(0, _scene.GetViewportRect().Size.Y * PortraitDockFraction)
            : new Vector2(AppTheme.S(DockWidth), 0);
        _dock.SizeFlagsHorizontal = portrait
            ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkEnd;
        _dock.SizeFlagsVertical = portrait
            ? Control.SizeFlags.ShrinkEnd : Control.SizeFlags.ExpandFill;

        // Dragging with the mouse scrolls the dock everywhere except on desktop.
        _dockScroll!.MouseDragScroll = !AppTheme.IsDesktop;
        int inset = Mathf.RoundToInt(AppTheme.S(12f));
        // The same scaled 12-unit inset pads the dock content and the preview on all four sides
        // and spaces the two picture panes.
        string[] padding = ["margin_left", "margin_right", "margin_top", "margin_bottom"];
        foreach (string side in padding)
        {
            _dockContent!.AddThemeConstantOverride(side, inset);
            _preview!.AddThemeConstantOverride(side, inset);
        }
        _stage!.Vertical = portrait;
        _stage.AddThemeConstantOverride("separation", inset);

        foreach (Label caption in new[] { _asteroidCaption!, _planetCaption! })
        {
            UiKit.ApplySectionLabel(caption, true);
            caption.HorizontalAlignment = HorizontalAlignment.Center;
        }

        _controls!.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        // Only labels whose node names start with Section are treated as headings; the first gets
        // no extra height and each later one a scaled 16-unit minimum with its text at the bottom,
        // which spaces the groups apart.
        bool first = true;
        foreach (Node child in _controls.GetChildren())
        {
            if (child is not Label group || !group.Name.ToString().StartsWith("Section", StringComparison.Ordinal))
                continue;
            UiKit.ApplySectionLabel(group, false);
            group.CustomMinimumSize = new Vector2(0, first ? 0 : AppTheme.S(16f));
            group.VerticalAlignment = VerticalAlignment.Bottom;
            first = false;
        }

        // The toggles fill the dock's width.
        foreach (UiToggle toggle in _toggles)
        {
            UiToggle.ApplyLabelStyle(toggle);
            toggle.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        }
        UiKit.ApplyBodyLabel(_reliefHint!, 11, AppTheme.TextDim);
    }

    private void PushValuesToUi()
    {
        // The row is absent only if this runs before Configure; the selection is written only when
        // it differs.
        if (_sampleRow is not null && _sampleRow.Selected != (int)_sample)
            _sampleRow.Selected = (int)_sample;
        _asteroidCaption!.Text = _sample == Sample.Pandora
            ? T("PANDORA: HEIGHT MAP RELIEF")
            : T("ASTEROID: HEIGHT MAP RELIEF");
        _reliefHint!.Text = _sample == Sample.Pandora
            ? T("Pandora's height map holds its real relief, so craters, rims and grooves are lit from wherever the light comes. The picture itself carries only color.")
            : T("The artist sample has light painted into its height map, so each crater reads as a light and dark pair. Generated craters show what a true height map gives.");

        // The shown angle is cached as the rounded value, so Process leaves the slider alone until
        // the whole degree changes.
        _shownAngle = (int)Math.Round(_angleDeg);
        _angleRow!.SetValueNoSignal(_shownAngle);
        _elevationRow!.SetValueNoSignal(Math.Round(_elevationDeg));
        _strengthRow!.SetValueNoSignal(_strength);
        _sphereRow!.SetValueNoSignal(_sphere);
        _softnessRow!.SetValueNoSignal(_softness);
        _floorRow!.SetValueNoSignal(_floor);
        _animateToggle!.SetPressedNoSignal(_animate);
        _reliefToggle!.SetPressedNoSignal(_relief);
        _compareToggle!.SetPressedNoSignal(_compare);
        _craterToggle!.SetPressedNoSignal(_craters);
        _dayNightToggle!.SetPressedNoSignal(_dayNight);
        _terminatorToggle!.SetPressedNoSignal(_terminator);
        // Enabled states depend on the flags just written, so they are refreshed last.
        RefreshEnabledRows();
    }

    // A control that the active analysis mode leaves unused is greyed and locked, rather than left
    // live to be silently ignored.
    private void RefreshEnabledRows()
    {
        // Strength needs relief on and compare off; sphere needs compare off; softness needs
        // day-night and the terminator line; the floor and the terminator toggle need day-night;
        // compare locks the relief toggle, relief off also locks craters, and compare itself locks
        // when the sample has no shipped composite. For example compare on greys strength and
        // sphere and locks relief and craters.
        bool shading = _relief && !_compare;
        SetRowEnabled(_strengthRow!, shading);
        SetRowEnabled(_sphereRow!, !_compare);
        SetRowEnabled(_softnessRow!, _dayNight && _terminator);
        _terminatorToggle!.Disabled = !_dayNight;
        SetRowEnabled(_floorRow!, _dayNight);
        _reliefToggle!.Disabled = _compare;
        _craterToggle!.Disabled = _compare || !_relief;
        _compareToggle!.Disabled = SampleComposite() is null;
    }

    private static void SetRowEnabled(EngineLabSliderRow row, bool enabled)
    {
        // Greying is by modulate alpha, 0.38 for a locked row, while the slider's Editable flag is
        // what blocks input.
        row.Modulate = enabled ? new Color(1f, 1f, 1f, 1f) : new Color(1f, 1f, 1f, DisabledAlpha);
        row.Slider.Editable = enabled;
    }

    /// <summary>
    /// Writes the shared light terms to both materials, then the relief, compare and cutout terms
    /// to the asteroid pane only, and finally swaps that pane's texture to the composite or the
    /// flat albedo.
    /// </summary>
    private void PushUniforms()
    {
        double radians = _angleDeg * Math.PI / 180d;
        // Flat light direction from the azimuth: 0 degrees gives (1, 0) and 90 gives about (0, 1).
        Vector2 direction = new((float)Math.Cos(radians), (float)Math.Sin(radians));
        // The 3-D vector the relief lighting takes - the day's azimuth and elevation.
        (double lx, double ly, double lz) = ReliefNormals.LightVector(
            radians, _elevationDeg * Math.PI / 180d);
        Vector3 relief = new((float)lx, (float)ly, (float)lz);
        foreach (ShaderMaterial material in new[] { _asteroidMaterial!, _planetMaterial! })
        {
            material.SetShaderParameter(LightDirParam, direction);
            material.SetShaderParameter(LightFloorParam, (float)_floor);
            material.SetShaderParameter(LightSoftParam, (float)_softness);
            material.SetShaderParameter(LightEnabledParam, _dayNight);
            material.SetShaderParameter(ReliefLightParam, relief);
            material.SetShaderParameter(ReliefSphereParam, (float)_sphere);
        }
        // Compare mode shows the shipped composite unlit in place of the lit flat wrap.
        Texture2D? composite = SampleComposite();
        // Compare needs a composite to show; without one the lit view stays.
        bool split = _compare && composite is not null;
        _asteroidMaterial!.SetShaderParameter(LitParam, !split);
        // Relief is on only when asked for and a normal map is bound, so it stays off between
        // SetSample and the next rebind in Process.
        _asteroidMaterial.SetShaderParameter(ReliefEnabledParam, _relief && _boundNormals is not null);
        _asteroidMaterial.SetShaderParameter(ReliefStrengthParam, (float)_strength);
        _asteroidMaterial.SetShaderParameter(TerminatorParam, _terminator);
        _asteroidMaterial.SetShaderParameter(DiscFractionParam, SampleDiscFraction());
        // The sphere blend shades with the terminator, so with the line off it comes off too.
        _asteroidMaterial.SetShaderParameter(ReliefSphereParam, SampleNormals() || !_terminator ? 0f : (float)_sphere);
        Texture2D? shown = split ? composite : SampleAlbedo();
        // The texture is assigned only when it differs, avoiding a reassignment on every animated
        // frame; a missing texture leaves the current one in place.
        if (shown is not null && _asteroid!.Texture != shown) _asteroid.Texture = shown;
    }

    private void SetSample(Sample sample)
    {
        // Reselecting the current sample changes nothing, so the user's strength and terminator
        // edits survive.
        if (sample == _sample) return;
        _sample = sample;
        // Each picture arrives with its own relief: the asteroid's is fixed by the artist, Pandora's
        // is how much real relief its height map holds.
        _strength = SampleReliefStrength();
        _terminator = SampleTerminator();
        // Compare stays on only if the new sample also has a composite.
        _compare = _compare && SampleComposite() is not null;
        _boundNormals = null;  // rebind on the next frame
        PushValuesToUi();
        PushUniforms();
    }

    /// <summary>The flat wraps of the two samples.</summary>
    private Texture2D? SampleAlbedo() =>
        _sample == Sample.Pandora ? _scene.PandoraAlbedo : _scene.AsteroidAlbedo;

    /// <summary>The samples as the game ships them, with their lighting baked in.</summary>
    private Texture2D? SampleComposite() =>
        _sample == Sample.Pandora ? _scene.PandoraBaked : _scene.AsteroidComposite;

    private void ResetValues()
    {
        UiAudio.Instance?.PlayClick();
        // The sample is kept; strength and terminator go back to the sample's record values rather
        // than fixed literals.
        _angleDeg = DefaultAngleDeg;
        _elevationDeg = DefaultElevationDeg;
        _strength = SampleReliefStrength();
        _sphere = 0.5d;
        _softness = 0.12d;
        _floor = 0.02d;
        _relief = true;
        _compare = false;
        _craters = false;
        _dayNight = true;
        _terminator = SampleTerminator();
        _animate = false;
        PushValuesToUi();
        PushUniforms();
    }

    private void GoBack()
    {
        UiAudio.Instance?.PlayClack();
        _scene.GetTree().ChangeSceneToFile("res://scenes/main_menu.tscn");
    }

    private void ApplyDevOverrides()
    {
        // Development overrides come from this variable as key=value pairs split on semicolons;
        // for example angle=-30;elevation=120;craters=1 gives an angle of 330, elevation clamped
        // to 90 and craters on.
        string? overrides = System.Environment.GetEnvironmentVariable("RF_LIGHTLAB");
        if (string.IsNullOrWhiteSpace(overrides)) return;

        foreach (string pair in overrides.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int split = pair.IndexOf('=');
            // Pairs with no equals sign or an empty key are skipped, as are values that do not
            // parse as invariant-culture numbers; unknown keys fall through the switch untouched.
            if (split <= 0) continue;
            string key = pair[..split].Trim();
            if (!double.TryParse(pair[(split + 1)..], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double value))
                continue;
            switch (key)
            {
                // Any value of 1 or more picks Pandora and re-reads its strength; pairs apply in
                // order, so a strength key placed before sample is overwritten while one after it
                // wins.
                case "sample": _sample = value >= 1 ? Sample.Pandora : Sample.Asteroid;
                    _strength = SampleReliefStrength(); break;
                case "angle": _angleDeg = NormalizeDegrees(value); break;
                case "elevation": _elevationDeg = Math.Clamp(value, 0d, 90d); break;
                case "strength": _strength = Math.Clamp(value, 0d, 3d); break;
                case "sphere": _sphere = Math.Clamp(value, 0d, 1d); break;
                case "softness": _softness = Math.Clamp(value, 0d, 1d); break;
                case "floor": _floor = Math.Clamp(value, 0d, 0.5d); break;
                // Flags are on for any nonzero number.
                case "relief": _relief = value != 0; break;
                case "compare": _compare = value != 0; break;
                case "craters": _craters = value != 0; break;
                case "daynight": _dayNight = value != 0; break;
                case "line": _terminator = value != 0; break;
                case "animate": _animate = value != 0; break;
            }
        }
    }

    private static double NormalizeDegrees(double degrees)
    {
        // The remainder keeps the sign of the input, so negatives are shifted up once: -30 gives
        // 330, 725 gives 5, and 360 gives 0.
        double normalized = degrees % 360d;
        return normalized < 0d ? normalized + 360d : normalized;
    }
}
