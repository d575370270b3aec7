/*
 * Draws a body's water and terrain as Godot mesh layers driven by two shader materials, one for
 * terrain and one for water. Configure binds a body once: it builds the map projection, uploads
 * the water map texture, creates both materials and sets their fixed uniforms, then clears every
 * cached uniform value. The per-frame setters (time, view, limb, zoom, surface picture) compare
 * each new value with its cached copy and write a uniform only on change. Zoom and view each hold
 * part of the decision in UpdateFar, which swaps the terrain shader for the far one and hides the
 * water layer. PaintMaterial triangulates clipped solid and water regions into reusable buffers
 * that hand their arrays to MeshLayer nodes.
 */
using System;
using System.Runtime.CompilerServices;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

/// <summary>
/// The water pass for a body whose <see cref="Water"/> material is populated — the generated-surface
/// counterpart to <see cref="PlanetVisual"/>.
///
/// It draws the height mesh in three layers. The terrain layer is drawn with the terrain shader.
/// The detail layer shares the terrain material and starts hidden. The water layer is drawn with
/// the water shader and can be raised in front of the rest.
/// </summary>
public partial class WaterPlanetVisual : Node2D
{
    // The detail noise is optional. The sea variation noise is built once and shared by every instance.
    internal const string DetailNoisePath = "res://assets/shaders/planet_material_noise.tres";
    /// <summary>
    /// World-space period of the detail noise on each axis, in metres; sent to both materials as
    /// one vector.
    /// </summary>
    private const double DetailPeriodXMetres = 3_000.0;
    private const double DetailPeriodYMetres = 1_000.0;
    /// <summary>
    /// Detail visibility is clamp(1 - metresPerPixel / 100, 0, 1). For example, 25 m/px gives 0.75,
    /// and 100 m/px or coarser gives 0.
    /// </summary>
    private const double DetailFadeMetresPerPixel = 100.0;
    /// <summary>
    /// Built on the first call to SeaNoise and returned by every later call.
    /// </summary>
    private static ImageTexture? _seaNoise;
    /// <summary>
    /// Applied to the water layer in _Ready when ForegroundWater is set, so the water draws above
    /// siblings with z 0.
    /// </summary>
    internal const int ForegroundWaterZIndex = 20;
    /// <summary>
    /// Each terrain column holds four vertices, read as two pairs; EnsureBuffers builds one quad
    /// strip on vertices 0–1 and another on 2–3.
    /// </summary>
    private const int TerrainVerticesPerColumn = 4;
    private const float BackingBandAlpha = -1f;
    /// <summary>
    /// Subtracted from the wave envelope in drawn pixels. Waves start fading in only once the
    /// envelope spans more than this on screen.
    /// </summary>
    private const double MeshToleranceDrawnPixels = 0.1;

    /// <summary>
    /// Used as the projection field when a body's water has no map: a 2×2 field with linear
    /// filtering.
    /// </summary>
    private static readonly WaterMap2D UnmaskedField = new(2, 2, 1, new byte[4], "linear");
    /// <summary>
    /// One map texture per field, kept only while the field object is reachable. Bodies that share
    /// a field share the texture, so it is uploaded once.
    /// </summary>
    private static readonly ConditionalWeakTable<WaterMap2D, ImageTexture> Maps = [];
    private static readonly LazyResource<Shader> TerrainShaderResource = new("res://assets/shaders/planet_terrain.gdshader");
    private static readonly LazyResource<Shader> WaterShaderResource = new("res://assets/shaders/planet_water.gdshader");
    private static readonly LazyResource<Shader> FarShaderResource = new("res://assets/shaders/planet_terrain_far.gdshader");
    private static readonly LazyResource<Texture2D?> DetailNoiseResource = new(DetailNoisePath);
    /// <summary>
    /// The shaders and the noise texture are read only through these properties.
    /// </summary>
    private static Shader TerrainShader => TerrainShaderResource.Value;
    private static Shader WaterShader => WaterShaderResource.Value;
    private static Shader FarShader => FarShaderResource.Value;
    private static Texture2D? DetailNoise => DetailNoiseResource.Value;

    /// <summary>
    /// Uniform names are held as StringName so per-frame updates don't convert a string on each
    /// call.
    /// </summary>
    private static readonly StringName SnOpacity = "view_opacity";
    private static readonly StringName SnDarkness = "view_darkness";
    private static readonly StringName SnMapOriginTexel = "map_origin_texel";
    private static readonly StringName SnKernelRow0 = "map_kernel_row0";
    private static readonly StringName SnKernelRow1 = "map_kernel_row1";
    private static readonly StringName SnKernelRow2 = "map_kernel_row2";
    private static readonly StringName SnKernelRow3 = "map_kernel_row3";
    private static readonly StringName SnHasPicture = "has_picture";
    private static readonly StringName SnSurfacePicture = "surface_picture";
    private static readonly StringName SnSurfaceBlend = "surface_blend";
    private static readonly StringName SnWavePhase = "wave_phase";
    /// <summary>
    /// There are three wave slots. ApplyZoom fills one per wave up to WaveCount and zeroes the
    /// rest, and SetTime packs the three phases into one Vector3.
    /// </summary>
    private static readonly StringName[] SnWaveTerms = ["wave_term_0", "wave_term_1", "wave_term_2"];
    private static readonly StringName SnDetailOrigin = "detail_origin";
    private static readonly StringName SnDetailVisibility = "detail_visibility";
    private static readonly StringName SnRipplePhase = "ripple_phase";
    private static readonly StringName SnCoastVisibility = "coast_visibility";
    private static readonly StringName SnWaterOverBacking = "water_over_backing";

    /// <summary>
    /// Drawn with the terrain material, which Configure creates.
    /// </summary>
    private readonly MeshLayer _terrain = new() { Name = "TerrainMaterial" };
    /// <summary>
    /// Shares the terrain material (see Configure) and stays hidden until something sets it
    /// visible.
    /// </summary>
    private readonly MeshLayer _cuts = new() { Name = "TerrainDetails", Visible = false };
    // The rock above the ground's gaps, drawn with the terrain layer's material over it.
    private readonly MeshLayer _bands = new() { Name = "TerrainBands", UseParentMaterial = true };
    /// <summary>
    /// Added after the terrain and detail layers, so at equal z it draws over both.
    /// </summary>
    private readonly MeshLayer _water = new() { Name = "WaterMaterial" };
    /// <summary>
    /// Clips a polygon region to a quad; used for both the visible square and the water column
    /// quads.
    /// </summary>
    private readonly MaterialRegionClip2D _regionClip = new();
    /// <summary>
    /// The solid buffer feeds the terrain layer and the liquid buffer feeds the water layer in
    /// PaintMaterial.
    /// </summary>
    private readonly MaterialMeshBuffer _solidMesh = new();
    private readonly MaterialMeshBuffer _liquidMesh = new();
    private readonly MaterialMeshBuffer _bandMesh = new();
    /// <summary>
    /// Configured per body in Configure; ApplyZoom sends it the current zoom.
    /// </summary>
    private readonly CoastDetailUniforms _coast = new();
    /// <summary>
    /// Null until Configure first runs; the setters check _body or these materials before
    /// dereferencing them.
    /// </summary>
    private ShaderMaterial? _terrainMaterial, _waterMaterial;
    private PlanetLimbMaterial? _terrainLimb, _waterLimb;
    /// <summary>
    /// Limb placement handed to both limb materials on every SetLimbView.
    /// </summary>
    private double _limbUnits = 1;
    private Vec2D _limbCentre;
    private double _limbAngle;
    private float _limbSkyFill;
    /// <summary>
    /// Kept so the two-argument SetLimbView overload reuses the last fog colour.
    /// </summary>
    private Color _airFog;
    private CelestialBody? _body;
    private WaterMapProjection? _projection;
    /// <summary>
    /// Texels across the map, used to turn projection UVs into texel coordinates. It is the field
    /// width when a map exists, otherwise 2048.
    /// </summary>
    private int _coordinateSize;
    // Surface buffers, grown on demand and reused so painting does not allocate each frame.
    private Vector2[] _terrainVertices = [], _waterVertices = [], _terrainUvs = [], _waterUvs = [];
    private Color[] _colors = [], _waterColors = [];
    private int[] _indices = [], _terrainIndices = [];
    private Vector2[] _cutVertices = [], _cutUvs = [];
    private Color[] _cutColors = [];
    private int[] _cutIndices = [];
    private int _cutCount;
    /// <summary>
    /// NaN marks a value as never sent. NaN compares unequal to everything, so the first comparison
    /// with a real value always writes the uniform.
    /// </summary>
    private float _opacity = float.NaN, _darkness = float.NaN;
    /// <summary>
    /// Null plays the same role as NaN for these non-float caches.
    /// </summary>
    private Vector2I? _mapOriginTexel;
    private bool? _hasPicture;
    private Texture2D? _surfacePicture;
    private float _surfaceBlend = float.NaN;
    private double _waveOriginAngle;
    private float _waveAmplitude = float.NaN;
    /// <summary>
    /// The NaN x component makes the first equality test in SetTime fail, so the first phase is
    /// always sent.
    /// </summary>
    private Vector3 _wavePhase = new(float.NaN, 0, 0);
    /// <summary>
    /// Metres covered by one map texel: 2·radius / (cutout · size). For example, a radius of
    /// 1,000,000 m, cutout 1 and size 2048 give about 976.6 m.
    /// </summary>
    private double _mapTexelMetres;
    private float _detailVisibility = float.NaN, _ripplePhase = float.NaN, _coastVisibility = float.NaN;
    // -1 forces the first update; then 0 without a backing, 1 for water partly over it, 2 for fully opaque water.
    private int _waterOverBacking = -1;
    /// <summary>
    /// TryUpdateZoom compares this with whether waves are visible at the new zoom.
    /// </summary>
    private bool _paintedWaves;
    /// <summary>
    /// Whether the terrain material currently uses the far shader; only UpdateFar and Configure
    /// change it.
    /// </summary>
    private bool _far;
    /// <summary>
    /// Set by ApplyZoom: true only when both detail and waves have faded to zero.
    /// </summary>
    private bool _zoomAllowsFar;
    // Whether the view alone would allow the far shader; _zoomAllowsFar holds the zoom's part.
    private bool _viewAllowsFar = true;
    /// <summary>
    /// Passed by reference to the limb materials in SetLimbView; SetLight only stores it.
    /// </summary>
    private BodyLightState _light = BodyLightState.Unlit;
    // Per-column scratch, grown on demand by EnsureColumnScratch.
    private double[] _colCos = [], _colSin = [], _colRadii = [];
    private bool[] _colPinned = [];
    // The indices of the columns kept; FillAll keeps every one.
    private int[] _colKeep = [];

    /// <summary>
    /// Read once in _Ready, so it must be set at construction.
    /// </summary>
    internal bool ForegroundWater { get; init; }

    internal bool Painted { get; set; }

    /// <summary>
    /// Diagnostic snapshot of the cached far, visibility and uniform state.
    /// </summary>
    internal string DevState =>
        $"far={_far} water={_water.Visible} over={_waterOverBacking} " +
        $"opacity={_opacity} darkness={_darkness} detail={_detailVisibility} waves={_waveAmplitude}";

    public override void _Ready()
    {
        // Bands are parented to the terrain layer so UseParentMaterial picks up the terrain
        // material.
        AddChild(_terrain);
        _terrain.AddChild(_bands);
        AddChild(_cuts);
        AddChild(_water);
        // Foreground water is raised in z; otherwise it relies on child order to draw over the
        // terrain.
        _water.ZIndex = ForegroundWater ? ForegroundWaterZIndex : 0;
        // Mipmapped linear filtering on the two layers that use the terrain material.
        _terrain.TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        _cuts.TextureFilter = TextureFilterEnum.LinearWithMipmaps;
    }

    private void Configure(CelestialBody body)
    {
        // Rebinding the same body keeps the existing materials and caches.
        if (ReferenceEquals(_body, body))
        {
            return;
        }
        _body = body;
        var water = body.Water;
        var picture = BodyArtBinder.PictureFor(body);
        // Without a map, a projection over the blank field is built at sea-level radius. It takes
        // cutout and rotation from the body's picture, or 1 and 0 when there is none.
        _projection = water.Map ?? new WaterMapProjection(UnmaskedField, body.Radius + water.SeaLevel,
            picture?.Cutout ?? 1d, picture?.RotationRad ?? 0d);
        var projection = _projection;
        var field = projection.Field;
        _coordinateSize = water.Map is not null ? field.Width : 2048;
        _mapTexelMetres = 2d * projection.Radius / (projection.Cutout * _coordinateSize);
        // The factory is static and runs only the first time a given field is requested.
        var mapTexture = Maps.GetValue(field, static map =>
        {
            // The field samples are one byte each, so the image is single-channel R8.
            using var image = Image.CreateFromData(map.Width, map.Height, false, Image.Format.R8, map.Samples.ToArray());
            return ImageTexture.CreateFromImage(image);
        });

        // Both materials are created fresh for each newly bound body; the detail layer is pointed
        // at the same terrain material.
        _terrain.Material = _terrainMaterial = new ShaderMaterial { Shader = TerrainShader };
        _cuts.Material = _terrainMaterial;
        _water.Material = _waterMaterial = new ShaderMaterial { Shader = WaterShader };
        _terrainLimb = new PlanetLimbMaterial(_terrainMaterial);
        _waterLimb = new PlanetLimbMaterial(_waterMaterial);
        // The uniforms set in the following loops go to both materials, so the shaders see
        // matching values.
        var materials = new[] { _terrainMaterial, _waterMaterial };
        foreach (var material in materials)
        {
            // Without the detail noise the uniform is left unset, and ApplyZoom keeps detail
            // visibility at 0.
            if (DetailNoise is not null)
            {
                material.SetShaderParameter("detail_noise", DetailNoise);
            }
            material.SetShaderParameter("map_texel_metres", (float)_mapTexelMetres);
            material.SetShaderParameter("detail_period_metres", new Vector2((float)DetailPeriodXMetres, (float)DetailPeriodYMetres));
            material.SetShaderParameter("shallow_color", PlanetVisual.ColorFromAARRGGBB(water.SurfaceColor));
            material.SetShaderParameter("deep_color", PlanetVisual.ColorFromAARRGGBB(water.DeepColor));
            material.SetShaderParameter("shallow_width", (float)WaterPlanetGeometry.ShallowWidth(water));
        }

        // Distance range of the field converted from map pixels to metres.
        var distanceMetres = (float)(field.DistanceRangePixels * projection.MetresPerPixel);
        // With a map, the deep band is capped at the distance the field can represent; without
        // one, the water's own width is used.
        var deepWidth = water.Map is not null ? Math.Min(water.DeepWidthMetres, distanceMetres) : water.DeepWidthMetres;
        foreach (var material in materials)
        {
            material.SetShaderParameter("deep_width", (float)deepWidth);
        }

        var depthMap = BodyArtBinder.DepthMapTextureFor(body);
        foreach (var material in materials)
        {
            material.SetShaderParameter("sea_noise", SeaNoise());
            // The sea noise tile spans three body radii.
            material.SetShaderParameter("sea_noise_metres", (float)(body.Radius * 3d));
            material.SetShaderParameter("has_depth_map", depthMap is not null);
            if (depthMap is not null)
            {
                material.SetShaderParameter("depth_map", depthMap);
            }
        }

        // With no map, the blank field is still bound, but has_water_map and the kernel flag are
        // both off.
        var hasMap = water.Map is not null;
        foreach (var material in materials)
        {
            material.SetShaderParameter("water_map", mapTexture);
            material.SetShaderParameter("map_sqrt_encoded", field.SqrtEncoded);
            material.SetShaderParameter("map_size", new Vector2I(_coordinateSize, _coordinateSize));
            material.SetShaderParameter("has_water_map", hasMap);
            material.SetShaderParameter("map_kernel_enabled", hasMap);
            // Clamped to at least 1 so a zero or negative maximum depth still gives a positive
            // range; Draw normalises depth the same way.
            material.SetShaderParameter("depth_range_metres", (float)Math.Max(water.MaxDepth, 1d));
            material.SetShaderParameter("distance_metres", distanceMetres);
            material.SetShaderParameter("distance_range_pixels", (float)field.DistanceRangePixels);
        }

        // Beach width is 3% of the coast width, capped at 30 m. For example, a 500 m coast gives
        // 15 m, and a 2000 m coast gives 60, capped to 30.
        var beachWidth = Math.Min(30d, water.CoastWidthMetres * 0.03);
        // The terrain draws an animated water backing only for mapped water that isn't drawn
        // through the material mesh.
        _terrainMaterial.SetShaderParameter("animated_water_backing", hasMap && !WaterPlanetGeometry.UsesMaterialMesh(body));
        // Falls back to a fixed shore colour when the water has none.
        _terrainMaterial.SetShaderParameter("sand_color", PlanetVisual.ColorFromAARRGGBB(water.ShoreColor.GetValueOrDefault(0xFFC7B489u)));
        _terrainMaterial.SetShaderParameter("beach_width", (float)beachWidth);
        _terrainMaterial.SetShaderParameter("base_color", PlanetVisual.ColorFromAARRGGBB(body.Appearance.SurfaceColor));
        _terrainMaterial.SetShaderParameter("interior_water_opacity", (float)water.FarOpacity);
        // Picture UV mapping applies only when there is no water map and the body has a base mask.
        if (water.Map is null)
        {
            var mask = body.MaterialField?.BaseMask;
            if (mask is not null)
            {
                // Scale is the map diameter over the mask's extent in metres. For example, radius
                // 2000 m with cutout 1 over a 1024 px mask at 10 m/px gives 4000 / 10240 ≈ 0.39.
                var scaleU = 2d * projection.Radius / (projection.Cutout * mask.Width * mask.MetresPerPixel);
                var scaleV = 2d * projection.Radius / (projection.Cutout * mask.Height * mask.MetresPerPixel);
                _terrainMaterial.SetShaderParameter("picture_uv_scale", new Vector2((float)scaleU, (float)scaleV));
                // The offset puts the map centre at the mask origin by subtracting half the scale.
                _terrainMaterial.SetShaderParameter("picture_uv_offset", new Vector2(
                    (float)(mask.OriginPixelX / mask.Width - scaleU * 0.5),
                    (float)(mask.OriginPixelY / mask.Height - scaleV * 0.5)));
            }
        }

        // With a depth map, the range is the larger of 8 beach widths and half the shallow width;
        // for example, beach 15 m and shallow 400 m give max(120, 200) = 200. Without one, the
        // range is effectively unbounded.
        var coastRange = depthMap is not null
            ? Math.Max(beachWidth * 8d, WaterPlanetGeometry.ShallowWidth(water) * 0.5)
            : 1e9;
        // Coast detail is passed only for bodies not drawn through the material mesh; otherwise
        // the coast gets null.
        _coast.Configure(WaterPlanetGeometry.UsesMaterialMesh(body) ? null : water.Map?.Detail, coastRange, materials);
        _terrainMaterial.SetShaderParameter("ice_min_value", new Vector3(0.7f, 0.55f, 0.38f));
        _terrainMaterial.SetShaderParameter("ice_max_saturation", new Vector3(0.3f, 0.05f, 0.27f));

        // A new body invalidates every cached uniform.
        _opacity = _darkness = float.NaN;
        _mapOriginTexel = null;
        _hasPicture = null;
        _surfacePicture = null;
        _surfaceBlend = float.NaN;
        _waveAmplitude = float.NaN;
        _wavePhase = new Vector3(float.NaN, 0, 0);
        _detailVisibility = float.NaN;
        _ripplePhase = float.NaN;
        _coastVisibility = float.NaN;
        _waterOverBacking = -1;
        // The new terrain material starts with the near shader, so _far is reset to match and
        // UpdateFar's change test stays in step.
        _far = false;
    }

    private static ImageTexture SeaNoise()
    {
        // The texture is built on the first call and returned unchanged afterwards.
        if (_seaNoise is not null)
        {
            return _seaNoise;
        }
        // A 128×128 two-channel image built from the fixed noise table.
        using var image = Image.CreateFromData(128, 128, false, Image.Format.Rg8, SeaVariationNoise.Rg8);
        return _seaNoise = ImageTexture.CreateFromImage(image);
    }

    public void SetTime(double simulationTime)
    {
        var water = _body?.Water;
        // The negated test also returns when the amplitude is NaN.
        if (water is null || !(water.WaveAmplitudeMetres > 0))
        {
            return;
        }
        // Ripples are updated only while detail noise is visible.
        if (_detailVisibility > 0)
        {
            // The fraction of the wave period is mapped onto one turn. For example, period 8 s at
            // time 10 s gives 2/8 of τ, about 1.571 rad.
            var ripple = (float)(simulationTime % water.WavePeriodSeconds / water.WavePeriodSeconds * Math.Tau);
            if (_ripplePhase != ripple)
            {
                _ripplePhase = ripple;
                _waterMaterial!.SetShaderParameter(SnRipplePhase, ripple);
                _terrainMaterial!.SetShaderParameter(SnRipplePhase, ripple);
            }
        }
        // Wave phases are sent only after ApplyZoom has set a positive amplitude; the NaN before
        // the first zoom fails this test.
        if (!(_waveAmplitude > 0))
        {
            return;
        }
        var seaRadius = _body!.Radius + water.SeaLevel;
        var waveCount = water.WaveCount;
        // Waves beyond WaveCount get phase 0, matching the zeroed terms in ApplyZoom.
        var phase = new Vector3(
            (float)water.WavePhaseAt(0, _waveOriginAngle, seaRadius, simulationTime),
            waveCount > 1 ? (float)water.WavePhaseAt(1, _waveOriginAngle, seaRadius, simulationTime) : 0f,
            waveCount > 2 ? (float)water.WavePhaseAt(2, _waveOriginAngle, seaRadius, simulationTime) : 0f);
        if (_wavePhase == phase)
        {
            return;
        }
        _wavePhase = phase;
        _waterMaterial!.SetShaderParameter(SnWavePhase, phase);
        _terrainMaterial!.SetShaderParameter(SnWavePhase, phase);
    }

    public void SetLimbView(double viewHalfDiagonal, float skyFill)
    {
        // Reuses the fog colour from the previous call.
        SetLimbView(viewHalfDiagonal, skyFill, _airFog);
    }

    public void SetLimbView(double viewHalfDiagonal, float skyFill, Color airFog)
    {
        // Sky fill and fog are stored even before a body is bound, but nothing is sent until
        // Configure has built the materials.
        _limbSkyFill = skyFill;
        _airFog = airFog;
        if (_body is null || _terrainMaterial is null)
        {
            return;
        }
        // Limb wrappers are created here if they are still missing.
        _terrainLimb ??= new PlanetLimbMaterial(_terrainMaterial);
        _waterLimb ??= new PlanetLimbMaterial(_waterMaterial!);
        _terrainLimb.Update(_body, _limbCentre, _limbUnits, _limbAngle, viewHalfDiagonal, in _light, skyFill, airFog);
        _waterLimb.Update(_body, _limbCentre, _limbUnits, _limbAngle, viewHalfDiagonal, in _light, skyFill, airFog);
    }

    public void SetLight(in BodyLightState light)
    {
        // Only stored; the limb materials see it on the next SetLimbView.
        _light = light;
    }

    public void SetView(double depth, double viewDistance)
    {
        if (_body is null)
        {
            return;
        }
        // The water layer shows unless the probe disables it or far shading is on.
        var showWater = !PerfProbe.DisableWaterSurface && !_far;
        if (_water.Visible != showWater)
        {
            _water.Visible = showWater;
        }
        var showTerrain = !PerfProbe.Hidden("terrainmesh");
        if (_terrain.Visible != showTerrain)
        {
            _terrain.Visible = showTerrain;
        }
        var view = WaterPlanetGeometry.ViewAt(_body.Water, depth, viewDistance);
        var opacity = (float)view.Opacity;
        var darkness = (float)view.Darkness;
        // The view allows far shading only when water is fully opaque and fully dark.
        _viewAllowsFar = opacity >= 1 && darkness >= 1;
        UpdateFar();
        // UpdateFar may have just switched to far, which hides the water, so the flag is
        // recomputed.
        showWater &= !_far;
        if (_opacity != opacity)
        {
            _opacity = opacity;
            _waterMaterial!.SetShaderParameter(SnOpacity, opacity);
        }
        if (_darkness != darkness)
        {
            _darkness = darkness;
            _waterMaterial!.SetShaderParameter(SnDarkness, darkness);
            _terrainMaterial!.SetShaderParameter(SnDarkness, darkness);
        }
        // 0 when the water is hidden, has no map or uses the material mesh. Otherwise it is 2 when
        // opacity and the node's modulate alpha both reach 1, and 1 for partly see-through water;
        // for example, opacity 0.6 gives 1.
        var overBacking = !showWater || _body.Water.Map is null || WaterPlanetGeometry.UsesMaterialMesh(_body)
            ? 0
            : opacity >= 1 && Modulate.A >= 1 ? 2 : 1;
        if (_waterOverBacking != overBacking)
        {
            _waterOverBacking = overBacking;
            _terrainMaterial!.SetShaderParameter(SnWaterOverBacking, overBacking);
        }
    }

    public void SetSurfacePicture(Texture2D? surface, float blend)
    {
        if (_body is null)
        {
            return;
        }
        // A null picture forces the blend to 0 but leaves the last texture uniform in place.
        if (surface is null)
        {
            blend = 0;
        }
        else if (!ReferenceEquals(_surfacePicture, surface))
        {
            _surfacePicture = surface;
            _terrainMaterial!.SetShaderParameter(SnSurfacePicture, surface);
        }
        if (_surfaceBlend != blend)
        {
            _surfaceBlend = blend;
            _terrainMaterial!.SetShaderParameter(SnSurfaceBlend, blend);
        }
    }

    public void SetSurfaceBlend(float blend)
    {
        // Ignored until SetSurfacePicture has stored a picture.
        if (_surfacePicture is null || _surfaceBlend == blend)
        {
            return;
        }
        _surfaceBlend = blend;
        _terrainMaterial!.SetShaderParameter(SnSurfaceBlend, blend);
    }

    private void SetKernelRow(StringName name, ReadOnlySpan<double> samples)
    {
        // Reads the first four samples, so the span must hold at least four. Both materials must
        // already exist.
        var row = new Vector4((float)samples[0], (float)samples[1], (float)samples[2], (float)samples[3]);
        _terrainMaterial!.SetShaderParameter(name, row);
        _waterMaterial!.SetShaderParameter(name, row);
    }

    internal bool TryUpdateZoom(double metresPerPixel)
    {
        var water = _body?.Water;
        // Returns false when no body or materials are bound.
        if (water is null || _terrainMaterial is null)
        {
            return false;
        }
        // True only when waves being visible at this zoom matches _paintedWaves; a change in wave
        // visibility returns false.
        return ApplyZoom(water, _body!.Radius + water.SeaLevel, metresPerPixel) > 0f == _paintedWaves;
    }

    private float ApplyZoom(Water water, double seaRadius, double metresPerPixel)
    {
        _coast.SetZoom(metresPerPixel);
        var detail = DetailNoise is not null
            ? (float)Math.Clamp(1d - metresPerPixel / DetailFadeMetresPerPixel, 0d, 1d)
            : 0f;
        if (_detailVisibility != detail)
        {
            _detailVisibility = detail;
            _terrainMaterial!.SetShaderParameter(SnDetailVisibility, detail);
            _waterMaterial!.SetShaderParameter(SnDetailVisibility, detail);
        }
        // Coast visibility depends on the zoom against an eighth of the shallow width.
        var coast = (float)WaterPlanetGeometry.DetailVisibility(metresPerPixel, WaterPlanetGeometry.ShallowWidth(water) / 8d);
        if (_coastVisibility != coast)
        {
            _coastVisibility = coast;
            _terrainMaterial!.SetShaderParameter(SnCoastVisibility, coast);
            _waterMaterial!.SetShaderParameter(SnCoastVisibility, coast);
        }
        // Waves fade in once their envelope spans more than the mesh tolerance on screen.
        var waveScale = Math.Clamp(water.WaveEnvelopeMetres / metresPerPixel - MeshToleranceDrawnPixels, 0d, 1d);
        // For example, an envelope of 2 m at 10 m/px gives scale 0.2 − 0.1 = 0.1 and amplitude 0.2
        // m. At 20 m/px the scale is 0, so there are no waves.
        var amplitude = (float)(water.WaveEnvelopeMetres * waveScale);
        if (_waveAmplitude != amplitude)
        {
            _waveAmplitude = amplitude;
            // Each term packs the scaled amplitude, the cycles around the sea circumference and
            // the steepness. Slots past WaveCount stay zero.
            for (var i = 0; i < SnWaveTerms.Length; i++)
            {
                var term = Vector4.Zero;
                if (i < water.WaveCount)
                {
                    var wave = water.WaveAt(i);
                    term = new Vector4((float)(wave.AmplitudeMetres * waveScale),
                        (float)water.WaveCycles(i, seaRadius), (float)wave.Steepness, 0f);
                }
                _waterMaterial!.SetShaderParameter(SnWaveTerms[i], term);
                _terrainMaterial!.SetShaderParameter(SnWaveTerms[i], term);
            }
        }
        // Far shading becomes possible only once detail noise and waves have both faded out at
        // this zoom.
        _zoomAllowsFar = detail <= 0 && amplitude <= 0;
        UpdateFar();
        return amplitude;
    }

    internal void ReapplyFarShading()
    {
        // Does nothing before Configure has created the terrain material.
        if (_terrainMaterial is not null)
        {
            UpdateFar();
        }
    }

    private void UpdateFar()
    {
        // Far shading needs the probe to allow it, both zoom and view to permit it, a water map,
        // and a body not drawn through the material mesh.
        var far = !PerfProbe.FullOceanShading && _zoomAllowsFar && _viewAllowsFar
            && _body?.Water?.Map is not null && !WaterPlanetGeometry.UsesMaterialMesh(_body);
        if (_far == far)
        {
            return;
        }
        _far = far;
        // The shader is swapped on the shared terrain material, so the detail layer switches too.
        _terrainMaterial!.Shader = far ? FarShader : TerrainShader;
        var showWater = !PerfProbe.DisableWaterSurface && !far;
        if (_water.Visible != showWater)
        {
            _water.Visible = showWater;
        }
    }

    private void PaintMaterial(CelestialBody body, Texture2D? picture, double[] angles, int count,
        Vec2D offset, double closureDepth, Vec2D viewCentre, double visibleRadius, double metresPerPixel,
        double unitsPerMetre, double cameraAngle, Vector2 canvasOffset, Vector2I origin)
    {
        var water = body.Water;
        var seaRadius = body.Radius + water.SeaLevel;
        // The water reaches up to the wave crest above the sea.
        var crestRadius = seaRadius + water.WaveEnvelopeMetres;
        var geometry = MaterialRenderGeometry2D.For(body, metresPerPixel);
        var cosine = Math.Cos(cameraAngle);
        var sine = Math.Sin(cameraAngle);
        // Each vertex is shifted, scaled to canvas units, rotated by the camera angle and moved by
        // the canvas offset.
        void Draw(Vec2D point, MaterialMeshBuffer mesh, bool liquid)
        {
            var units = (point + offset) * unitsPerMetre;
            var vertex = canvasOffset + new Vector2(
                (float)(units.X * cosine - units.Y * sine),
                (float)(units.X * sine + units.Y * cosine));
            // The UV is in map texels, centred on the texel and relative to the painted origin texel.
            var uv = _projection!.UvAt(point);
            // Texel coordinates relative to the origin texel.
            var local = new Vector2(
                (float)(uv.X * _coordinateSize - 0.5 - origin.X),
                (float)(uv.Y * _coordinateSize - 0.5 - origin.Y));
            // Only the water layer reads this; the terrain keeps the neutral value.
            var data = new Color(0f, 1f, 1f, 1f);
            if (liquid)
            {
                // Depth below the sea, the angle from the wave origin, and the shore distance in
                // wavelengths.
                var angle = Math.Atan2(point.Y, point.X);
                // IEEERemainder keeps the angle from the wave origin within [−π, π].
                var phase = _waveAmplitude > 0
                    ? (float)Math.IEEERemainder(angle - _waveOriginAngle, Math.Tau)
                    : 0f;
                // Calm water or a missing map leaves the shore distance at one wavelength.
                var shore = _waveAmplitude > 0 && water.Map is not null
                    ? (float)(water.Map.DistanceAtAngle(angle) / water.WaveLengthMetres)
                    : 1f;
                // Red holds depth below sea level over the clamped maximum depth. For example, 50
                // m down with a 200 m maximum gives 0.25.
                data = new Color((float)((seaRadius - point.Length) / Math.Max(water.MaxDepth, 1d)),
                    phase, shore, 1f);
            }
            mesh.Add(vertex, local, data);
        }
        void DrawRegion(Vec2D[] part, MaterialMeshBuffer mesh, bool liquid)
        {
            // Every triangle adds three separate vertices; the buffers index them one to one.
            Triangulation.Triangulate(part, (a, b, c) =>
            {
                Draw(a, mesh, liquid);
                Draw(b, mesh, liquid);
                Draw(c, mesh, liquid);
            });
        }

        // The solid terrain, clipped to the visible square.
        var farthestRadius = WaterPlanetGeometry.ColumnAt(0, crestRadius, closureDepth,
            viewCentre.Length).InnerWater;
        // The four corners of the visible square, stack-allocated and later reused as each water
        // column's quad.
        Span<Vec2D> visible = stackalloc Vec2D[4];
        visible[0] = viewCentre + new Vec2D(-visibleRadius, -visibleRadius);
        visible[1] = viewCentre + new Vec2D(visibleRadius, -visibleRadius);
        visible[2] = viewCentre + new Vec2D(visibleRadius, visibleRadius);
        visible[3] = viewCentre + new Vec2D(-visibleRadius, visibleRadius);
        _solidMesh.Begin();
        DrawRegion(_regionClip.Clip(geometry.Solid, visible), _solidMesh, false);
        // The terrain gets the picture texture; a default Rid means no texture.
        _solidMesh.Submit(_terrain, picture?.GetRid() ?? default);

        // The water, column by column from the wave crest down to the deepest drawn radius,
        // clipped to the region the solid leaves empty.
        _liquidMesh.Begin();
        // One quad between each pair of neighbouring angles, so count angles give count − 1
        // columns. With fewer than two angles the water buffer is submitted empty.
        for (var i = 0; i + 1 < count; i++)
        {
            var a = angles[i];
            var b = angles[i + 1];
            var p = new Vec2D(Math.Cos(a), Math.Sin(a));
            var q = new Vec2D(Math.Cos(b), Math.Sin(b));
            // The quad runs from the crest radius down to the deepest radius and is clipped to the
            // region the solid leaves empty.
            visible[0] = p * crestRadius;
            visible[1] = q * crestRadius;
            visible[2] = q * farthestRadius;
            visible[3] = p * farthestRadius;
            DrawRegion(_regionClip.Clip(geometry.Empty, visible), _liquidMesh, true);
        }
        _liquidMesh.Submit(_water, default);
    }

    private void EnsureCutBuffers(int count)
    {
        if (_cutVertices.Length >= count)
        {
            return;
        }
        // Capacity doubles from 3 until it covers the request. For example, 20 gives 3 → 6 → 12 →
        // 24.
        var capacity = 3;
        while (capacity < count)
        {
            capacity *= 2;
        }
        _cutVertices = new Vector2[capacity];
        _cutUvs = new Vector2[capacity];
        _cutColors = new Color[capacity];
        _cutIndices = new int[capacity];
        // Growing discards earlier contents, so the cut count restarts at 0.
        _cutCount = 0;
    }

    private void EnsureColumnScratch(int count)
    {
        if (_colCos.Length >= count)
        {
            return;
        }
        // A quarter of headroom; for example, 100 columns allocate 125. Radii get four slots per
        // column.
        count += count / 4;
        _colCos = new double[count];
        _colSin = new double[count];
        _colRadii = new double[count * TerrainVerticesPerColumn];
        _colPinned = new bool[count];
        _colKeep = new int[count];
    }

    /// <summary>
    /// The state shared while appending cut vertices: the material field, the view, the picture
    /// mapping and the transform from planet-local metres to the canvas.
    /// </summary>
    private struct CutContext
    {
        public MaterialField2D field; public double metresPerPixel; public Vec2D viewCentre;
        public double visibleRadius; public CelestialBody body; public bool mapped;
        public BodyPicture pictureMapping; public double seaRadius; public double pictureRadius;
        public int cutCount;
        public Vec2D offset;
        public double unitsPerMetre;
        public Vector2 canvasOffset;
        public double cosine;
        public double sine;
        public WaterMapProjection map;
        public Vector2I origin;
    }

    /// <summary>The canvas and UV offset of a column.</summary>
    private struct ColumnShift
    {
        public double shiftX;
        public double shiftY;
        public double uvShiftX;
        public double uvShiftY;
    }

    /// <summary>The canvas and UV direction of a column.</summary>
    private struct ColumnAxis
    {
        public double axisX;
        public double axisY;
        public double uvAxisX;
        public double uvAxisY;
    }

    private static void WriteColumnVertex(Vector2[] vertices, Vector2[] uvs, int index, double r, double uvScale,
        in ColumnShift shift, in ColumnAxis axis)
    {
        // The vertex is the radius along the canvas axis plus the column shift. The UV does the
        // same with the radius scaled by uvScale.
        vertices[index] = new Vector2((float)(r * axis.axisX + shift.shiftX), (float)(r * axis.axisY + shift.shiftY));
        var uvRadius = r * uvScale;
        uvs[index] = new Vector2((float)(uvRadius * axis.uvAxisX + shift.uvShiftX),
            (float)(uvRadius * axis.uvAxisY + shift.uvShiftY));
    }

    /// <summary>Whether an edited contour chunk is at least a quarter pixel across and overlaps the view.</summary>
    private bool IsChunkVisible(int chunk, in CutContext context)
    {
        // The chunk is treated as a circle whose radius is its half-diagonal.
        context.field.EditedContourChunkBoundsAt(chunk, out var minX, out var minY, out var maxX, out var maxY);
        var halfSize = new Vec2D(maxX - minX, maxY - minY) * 0.5;
        var centre = new Vec2D(minX, minY) + halfSize;
        // Tiny chunks are rejected. For example, a 2×2 m chunk at 10 m/px has a half-diagonal of
        // about 1.41 m, which is 0.14 px, below 0.25.
        if (halfSize.Length / context.metresPerPixel >= 0.25)
        {
            // A circle-overlap test against the view's visible radius.
            return (centre - context.viewCentre).Length <= context.visibleRadius + halfSize.Length;
        }
        return false;
    }

    private void AppendCutVertex(Vec2D point, ref CutContext context, float tint = 0.2f)
    {
        // Terrain height at the point's angle sets the picture scale for this vertex.
        var terrainRadius = context.body.Radius + context.body.Terrain.HeightAt(Math.Atan2(point.Y, point.X), 0d);
        var pictureScale = WaterPlanetGeometry.PictureScale(context.mapped, context.pictureMapping,
            context.seaRadius, terrainRadius, context.pictureRadius);
        WriteCutVertex(context.cutCount, point, _cutVertices, _cutUvs, in context, pictureScale);
        // Mapped bodies not drawn through the material mesh carry the tint in alpha; otherwise it
        // goes in green and blue at full alpha.
        _cutColors[context.cutCount] = context.mapped && !WaterPlanetGeometry.UsesMaterialMesh(context.body)
            ? new Color(0f, 0f, 0f, tint)
            : new Color(0f, tint, tint, 1f);
        // The cut buffers must already hold room for this index (see EnsureCutBuffers); indices
        // are sequential.
        _cutIndices[context.cutCount] = context.cutCount;
        context.cutCount++;
    }

    private void WriteCutVertex(int index, Vec2D local, Vector2[] vertices, Vector2[] uvs,
        in CutContext context, double pictureScale = 1d)
    {
        // The same canvas transform as Draw in PaintMaterial.
        var units = (local + context.offset) * context.unitsPerMetre;
        vertices[index] = context.canvasOffset + new Vector2(
            (float)(units.X * context.cosine - units.Y * context.sine),
            (float)(units.X * context.sine + units.Y * context.cosine));
        // The UV is sampled at the point scaled by the picture scale.
        var uv = context.map.UvAt(local * pictureScale);
        uvs[index] = new Vector2(
            (float)(uv.X * _coordinateSize - 0.5 - context.origin.X),
            (float)(uv.Y * _coordinateSize - 0.5 - context.origin.Y));
    }

    private static int FillAll(int[] keep, int count)
    {
        // An identity keep list: every column index in order, with count returned.
        for (var i = 0; i < count; i++)
        {
            keep[i] = i;
        }
        return count;
    }

    /// <summary>
    /// Grows the column buffers and rebuilds their fixed triangle indices.
    /// </summary>
    private void EnsureBuffers(int count)
    {
        // Water takes two vertices per column, so its length decides whether the buffers already
        // fit.
        if (_waterVertices.Length >= count * 2)
        {
            return;
        }
        // Adds a quarter of headroom before sizing every array.
        count += count / 4;
        _terrainVertices = new Vector2[count * TerrainVerticesPerColumn];
        _waterVertices = new Vector2[count * 2];
        _terrainUvs = new Vector2[count * TerrainVerticesPerColumn];
        _waterUvs = new Vector2[count * 2];
        _colors = new Color[count * TerrainVerticesPerColumn];
        _waterColors = new Color[count * 2];
        // Six water indices and twelve terrain indices per gap between neighbouring columns.
        _indices = new int[(count - 1) * 6];
        _terrainIndices = new int[(count - 1) * 12];
        // One quad per column gap in the water strip, and one for each half of the terrain strip.
        static void WriteQuad(int[] indices, int j, int outer0, int outer1)
        {
            // Two triangles, (o0, o1, o1+1) and (o0, o1+1, o0+1), join one column's vertex pair to
            // the next. For example, water gap 1 gives 2, 4, 5, 2, 5, 3.
            indices[j] = outer0;
            indices[j + 1] = outer1;
            indices[j + 2] = outer1 + 1;
            indices[j + 3] = outer0;
            indices[j + 4] = outer1 + 1;
            indices[j + 5] = outer0 + 1;
        }
        for (var i = 0; i < count - 1; i++)
        {
            var outer0 = i * 2;
            WriteQuad(_indices, i * 6, outer0, outer0 + 2);
            var inner0 = i * TerrainVerticesPerColumn;
            // Terrain column i owns vertices 4i to 4i+3. Pair 0–1 and pair 2–3 each form their own
            // strip; for example, gap 0 gives 0, 4, 5, 0, 5, 1 and 2, 6, 7, 2, 7, 3.
            WriteQuad(_terrainIndices, i * 12, inner0, inner0 + TerrainVerticesPerColumn);
            WriteQuad(_terrainIndices, i * 12 + 6, inner0 + 2, inner0 + 2 + TerrainVerticesPerColumn);
        }
    }

    /// <summary>
    /// A layer of triangles with per-vertex colours and UVs, drawn with an optional texture.
    /// </summary>
    private sealed partial class MeshLayer : Node2D, IPlanetLayerDrawRect
    {
        private int[] _indices = [];
        private int _indexCount;
        private Vector2[] _vertices = [];
        private Vector2[] _uvs = [];
        private int _vertexCount;
        private Rid _texture;
        private Rect2 _drawRect;
        private Color[] _colors = [];

        /// <summary>Points the layer at arrays that stay owned and reused by the painter.</summary>
        public void Submit(int[] indices, int indexCount, Vector2[] vertices, Color[] colors,
            Vector2[] uvs, int vertexCount, Rid texture)
        {
            // The arrays are stored by reference, so the owner's later writes show in the next
            // _Draw.
            _indices = indices;
            _indexCount = indexCount;
            _vertices = vertices;
            _colors = colors;
            _uvs = uvs;
            _vertexCount = vertexCount;
            _texture = texture;
            // The draw rect is the bound of the submitted vertices.
            _drawRect = default;
            // With no indices or vertices the rect stays empty.
            if (indexCount > 0 && vertexCount > 0)
            {
                var top = vertices[0];
                var end = top;
                for (var i = 1; i < vertexCount; i++)
                {
                    top = top.Min(vertices[i]);
                    end = end.Max(vertices[i]);
                }
                _drawRect = new Rect2(top, end - top);
            }
            QueueRedraw();
        }

        public bool TryGetLocalDrawRect(out Rect2 rect)
        {
            rect = _drawRect;
            // Reports a rect only when something was submitted.
            return _indexCount > 0;
        }

        public override void _Draw()
        {
            // Empty submissions draw nothing.
            if (_indexCount == 0)
            {
                return;
            }
            // Submitted straight to the rendering server so the reused arrays can be passed as spans.
            RenderingServer.CanvasItemAddTriangleArray(GetCanvasItem(),
                _indices.AsSpan(0, _indexCount), _vertices.AsSpan(0, _vertexCount),
                _colors.AsSpan(0, _vertexCount), _uvs.AsSpan(0, _vertexCount),
                ReadOnlySpan<int>.Empty, ReadOnlySpan<float>.Empty, _texture, -1);
        }
    }

    private sealed class MaterialMeshBuffer
    {
        public int Count;
        public Vector2[] Vertices = [];
        public Vector2[] Uvs = [];
        public Color[] Colors = [];
        public int[] Indices = [];
        private int _lastCount;

        public void Begin()
        {
            Count = 0;
        }

        public void Add(Vector2 vertex, Vector2 uv, Color color)
        {
            if (Count == Vertices.Length)
            {
                // Grows to 48 first and then doubles, keeping all four arrays the same length.
                var capacity = Math.Max(48, Count * 2);
                Array.Resize(ref Vertices, capacity);
                Array.Resize(ref Uvs, capacity);
                Array.Resize(ref Colors, capacity);
                Array.Resize(ref Indices, capacity);
            }
            Vertices[Count] = vertex;
            Uvs[Count] = uv;
            Colors[Count] = color;
            // Indices are always the identity, so each triangle reads its own three vertices.
            Indices[Count] = Count;
            Count++;
        }

        public void Submit(MeshLayer layer, Rid texture)
        {
            // Index slots past the current count that were filled in the previous submit are reset
            // to 0; slots below Count were rewritten by Add.
            for (var i = Count; i < _lastCount; i++)
            {
                Indices[i] = 0;
            }
            _lastCount = Count;
            // The layer receives the arrays by reference, with Count as both the index count and
            // the vertex count.
            layer.Submit(Indices, Count, Vertices, Colors, Uvs, Count, texture);
        }
    }
}
