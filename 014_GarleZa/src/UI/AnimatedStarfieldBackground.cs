using Godot;
using GarleZa.Engine;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// Background deck behind every menu, made of three stacked passes.
///
/// Far to near:
///
///   1. The SOFT plane: the nebula lattice drawn by its shader into an offscreen viewport
///      at a quarter of the window size, cleared to opaque black.
///   2. The BAKE, also an offscreen viewport, rendered at the physical raster size of the
///      window (longer side clamped at BakeMaxSide) and cleared transparent.
///   3. The STARS AND PLANET, composited on the framebuffer by the star shader, which
///      samples both viewports and, when DrawPlanet is set, the planet map.
///
/// The bake viewport only renders for BakeSettleFrames frames after each size change and
/// is then disabled; sizes are only pushed again when the geometry changes.
/// </summary>
public partial class AnimatedStarfieldBackground : Control
{
    internal const string PlanetMapPath = "res://assets/effects/menu_planet_map.png";
    internal const string NebulaLatticePath = "res://assets/effects/menu_nebula_lattice.png";
    /// <summary>
    /// The soft plane renders at a quarter of the canvas on each axis, e.g. 1920x1080 gives
    /// 480x270.
    /// </summary>
    const float SoftDownscale = 4f;
    /// <summary>
    /// Caps the bake's longer side so high-density displays don't allocate an oversized render
    /// target.
    /// </summary>
    const int BakeMaxSide = 4096;

    [Export] public float NebulaAlpha { get; set; } = 0.16f;
    [Export] public float VignetteAlpha { get; set; } = 0.45f;
    [Export] public int StarCount { get; set; } = 320;
    [Export] public float RotationSpeed { get; set; } = 0.018f;

    // Shader parameter names, built once.
    static readonly StringName SnNebulaAlpha = "nebula_alpha";
    static readonly StringName SnPlanetEnable = "planet_enable";
    static readonly StringName SnViewport = "viewport";
    static readonly StringName SnVignette = "vignette";
    static readonly StringName SnSoftTex = "soft_tex";
    static readonly StringName SnStarTex = "star_tex";
    static readonly StringName SnPlanetTex = "planet_tex";
    static readonly StringName SnLatticeTex = "lattice_tex";

    static readonly LazyResource<Shader> SoftShaderResource = new(
        "res://assets/shaders/menu_starfield_soft.gdshader");
    static readonly LazyResource<Shader> StarShaderResource = new(
        "res://assets/shaders/menu_starfield_stars.gdshader");
    static readonly LazyResource<Shader> BakeShaderResource = new(
        "res://assets/shaders/menu_starfield_bake.gdshader");

    static Shader SoftShader => SoftShaderResource.Value;
    static Shader StarShader => StarShaderResource.Value;
    static Shader BakeShader => BakeShaderResource.Value;

    SubViewport _softViewport;
    SubViewport _bakeViewport;
    ShaderMaterial _softMaterial;
    ShaderMaterial _bakeMaterial;
    ShaderMaterial _starMaterial;
    ColorRect _starSurface;
    // Viewport size last pushed to the materials, so sizes are only pushed again when the
    // geometry changes.
    Vector2 _lastPushedSize = Vector2.Zero;
    // Frames the bake viewport keeps rendering after a resize before it is disabled.
    int _bakeFramesLeft;

    /// <summary>
    /// Menu variant: stronger nebula and vignette, with the planet drawn. The properties are
    /// set before AddChild runs _Ready, so the materials are built with them in place.
    /// </summary>
    public static AnimatedStarfieldBackground CreateMenuBackdrop()
    {
        var backdrop = new AnimatedStarfieldBackground
        {
            NebulaAlpha = 0.42f,
            VignetteAlpha = 0.62f,
            DrawPlanet = true,
        };
        return backdrop;
    }

    [Export] public bool DrawPlanet { get; set; }
    [Export] public bool DrawOrbitTrails { get; set; }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Ignoring the mouse lets clicks reach the menu controls above the backdrop.
        MouseFilter = MouseFilterEnum.Ignore;

        // Plain opaque black in place of the shader backdrop when PerfProbe asks for it.
        if (PerfProbe.BlankBackdrop)
        {
            var blank = new ColorRect
            {
                Color = Colors.Black,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            blank.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            AddChild(blank);
            // Leaves _starSurface and every material null, so _Process returns immediately and
            // nothing is ever pushed.
            return;
        }

        // Soft pass: the nebula lattice drawn into its own reduced-size viewport.
        _softMaterial = new ShaderMaterial { Shader = SoftShader };
        // A missing lattice map sets a null texture instead of stopping construction.
        _softMaterial.SetShaderParameter(SnLatticeTex, LoadMap(NebulaLatticePath));

        var softQuad = new ColorRect
        {
            Color = Colors.Black,
            Material = _softMaterial,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        softQuad.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // Opaque clear so the nebula sits on black; the bake below clears transparent instead.
        _softViewport = new SubViewport
        {
            Disable3D = true,
            TransparentBg = false,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        _softViewport.AddChild(softQuad);
        AddChild(_softViewport);

        // Bake pass: its own viewport, cleared transparent.
        _bakeMaterial = new ShaderMaterial { Shader = BakeShader };

        var bakeQuad = new ColorRect
        {
            Color = Colors.Black,
            Material = _bakeMaterial,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        bakeQuad.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        _bakeViewport = new SubViewport
        {
            Disable3D = true,
            TransparentBg = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        _bakeViewport.AddChild(bakeQuad);
        AddChild(_bakeViewport);

        _starMaterial = new ShaderMaterial { Shader = StarShader };
        // The viewport textures follow their viewports, so later size changes need no re-binding.
        _starMaterial.SetShaderParameter(SnSoftTex, _softViewport.GetTexture());
        _starMaterial.SetShaderParameter(SnStarTex, _bakeViewport.GetTexture());

        _starSurface = new ColorRect
        {
            Material = _starMaterial,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _starSurface.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_starSurface);

        // Planet world map, only when the planet is drawn.
        if (DrawPlanet)
        {
            // DrawPlanet is read only in _Ready; setting it later loads no map and leaves
            // planet_enable unchanged.
            _starMaterial.SetShaderParameter(SnPlanetTex, LoadMap(PlanetMapPath));
        }

        SyncShaderConstants();
    }

    /// <summary>
    /// Loads a texture by its res:// path. A missing map logs a warning and yields null
    /// instead of aborting menu construction.
    /// </summary>
    static Texture2D LoadMap(string path)
    {
        // Checking Exists first skips the load of an absent path; a null from either branch gets
        // the same warning.
        Texture2D texture = ResourceLoader.Exists(path)
            ? GD.Load<Texture2D>(path)
            : null;
        if (texture == null)
        {
            GD.PushWarning("Menu backdrop map missing from the build: " + path);
        }

        return texture;
    }

    public override void _Process(double delta)
    {
        // Null only on the blank-backdrop path.
        if (_starSurface == null)
        {
            return;
        }

        // Freeze the bake once its settling frames after the last resize have run
        // (PushSizes sets _bakeFramesLeft).
        if (_bakeFramesLeft > 0 && --_bakeFramesLeft == 0)
        {
            // PushSizes sets 3 frames, so the bake renders through the third _Process after a
            // resize and then stops.
            _bakeViewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
        }

        var size = _starSurface.Size;
        // Before layout the surface can still be empty; the viewport rect stands in.
        if (size.X <= 1f || size.Y <= 1f)
        {
            size = GetViewportRect().Size;
        }

        // The soft plane renders at a quarter of this size; the bake renders at the
        // physical raster size (see BakeSize). Push only when either changes.
        var bakeSize = BakeSize(size);
        // Comparing the bake size too re-pushes when only the physical scale changes at the same
        // canvas size.
        if (size.IsEqualApprox(_lastPushedSize) && bakeSize == _bakeViewport.Size)
        {
            return;
        }

        _lastPushedSize = size;
        PushSizes(size, bakeSize);
    }

    /// <summary>
    /// Render size for the bake viewport: the canvas size scaled to the window's physical
    /// pixel density, with the longer side clamped at BakeMaxSide.
    /// </summary>
    Vector2I BakeSize(Vector2 size)
    {
        // Example: canvas 2560x1440 at scale 2 gives 5120, over 4096, so scale becomes 1.6 and the
        // bake is 4096x2304.
        var scale = CanvasToPhysicalScale();
        var physical = Mathf.Max(size.X, size.Y) * scale;
        if (physical > BakeMaxSide)
        {
            scale *= BakeMaxSide / physical;
        }

        // At least 1 pixel per axis, so a viewport is never sized to zero.
        return new Vector2I(
            Mathf.Max(1, Mathf.RoundToInt(size.X * scale)),
            Mathf.Max(1, Mathf.RoundToInt(size.Y * scale)));
    }

    /// <summary>
    /// Resizes both viewports, pushes the size to all three materials and restarts the
    /// bake's settling frames.
    /// </summary>
    void PushSizes(Vector2 size, Vector2I bake)
    {
        // Rounding up keeps the soft plane covering the canvas, e.g. 1366/4 = 341.5 becomes 342.
        var softSize = new Vector2I(
            Mathf.Max(1, Mathf.CeilToInt(size.X / SoftDownscale)),
            Mathf.Max(1, Mathf.CeilToInt(size.Y / SoftDownscale)));

        _softViewport.Size = softSize;
        _softMaterial.SetShaderParameter(SnViewport, size);
        _starMaterial.SetShaderParameter(SnViewport, size);
        _bakeMaterial.SetShaderParameter(SnViewport, size);

        _bakeViewport.Size = bake;
        // Re-enables rendering that _Process may have disabled after the previous resize.
        _bakeViewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        _bakeFramesLeft = BakeSettleFrames;
    }

    const int BakeSettleFrames = 3;

    /// <summary>
    /// Ratio of the window's physical pixel size to its visible canvas size, taking the
    /// larger of the two axes; 1 when there is no window or the canvas is empty.
    /// </summary>
    float CanvasToPhysicalScale()
    {
        var window = GetWindow();
        if (window == null)
        {
            return 1f;
        }

        // With content scaling the visible canvas and the window's pixel size differ; their ratio
        // is the density.
        var canvas = window.GetVisibleRect().Size;
        if (canvas.X <= 0f || canvas.Y <= 0f)
        {
            return 1f;
        }

        var physical = (Vector2)window.Size;
        // The larger axis ratio keeps the bake at least as dense as the display on both axes.
        return Mathf.Max(physical.X / canvas.X, physical.Y / canvas.Y);
    }

    /// <summary>
    /// Pushes the initial sizes and the nebula, vignette and planet parameters at the end
    /// of _Ready, before the first _Process.
    /// </summary>
    void SyncShaderConstants()
    {
        var size = _starSurface != null ? _starSurface.Size : Size;
        if (size.X <= 1f || size.Y <= 1f)
        {
            size = GetViewportRect().Size;
        }

        // Recording the size here stops the first _Process from pushing the same sizes again.
        _lastPushedSize = size;
        PushSizes(size, BakeSize(size));
        // These values are pushed only from _Ready; changing the properties afterwards doesn't
        // reach the shaders.
        _softMaterial.SetShaderParameter(SnNebulaAlpha, NebulaAlpha);
        _softMaterial.SetShaderParameter(SnVignette, VignetteAlpha);
        _starMaterial.SetShaderParameter(SnVignette, VignetteAlpha);
        // The shader takes the flag as a float, 1 or 0.
        _starMaterial.SetShaderParameter(SnPlanetEnable, DrawPlanet ? 1f : 0f);
    }
}
