using System;
using System.Buffers;
using System.Collections.Generic;
using Godot;

namespace GarleZa.Engine;

using Core.Bodies;
using Core.Maths;

/// <summary>
/// The planet's atmospheric band: alpha falls exponentially by altitude, and beyond the
/// sky top nothing is drawn, so space shows through.
/// <para><b>Two rendering modes over one shader</b> (<see cref="SkyShaderCode"/>):</para>
/// <para>FAR — the annulus mesh, drawn in the body's local space and rebuilt only when the
/// body or its inner bound changes. <c>per_pixel</c> picks between vertex colours baked at
/// load (<c>0</c>), the altitude taken from the vertex position (<c>1</c>) and the altitude
/// carried per vertex for floor-following bodies (<c>2</c>).</para>
/// <para>NEAR — one quad centred on the camera, covering the view footprint and clipped
/// where the sky top crosses it (<see cref="SkyQuadClip"/>). The fragment shader computes
/// each pixel's altitude (<c>1</c>), or a single planar dot product when the view is small
/// enough against the scale height (<c>3</c>). The quad is rebuilt only when the view span
/// or the quantised clip line changes.</para>
/// </summary>
public partial class PlanetSkyVisual : Node2D
{
    public const double MinRadiusPx = 10.0;

    /// <summary>View radius (px) from which the near path is used.</summary>
    public const double NearModeRadiusPx = 200_000;

    /// <summary>Segments around the rim.</summary>
    private const int Segments = 128;

    private const int FadeRings = 18;

    /// <summary>Rings from the inner bound up to the sky top.</summary>
    private const int Rings = 20;
    /// <summary>
    /// The quad's parallax above which the near path is forced regardless of radius.
    /// </summary>
    private const double ParallaxQuadOnset = 1.002;
    private double _builtInner = double.NaN;

    private readonly PlanetLightUniforms _light = new();
    /// <summary>
    /// A NaN component never compares equal, so the first origin is always written.
    /// </summary>
    private Vector2 _appliedLightOrigin = new(float.NaN, 0f);
    /// <summary>
    /// Relative change of the view's half span that rebuilds the quad.
    /// </summary>
    private const double InnerMarginFraction = 0.001;
    /// <summary>
    /// One cell step as a fraction of the body radius: the carved reach below the annulus
    /// inner bound is rounded up to whole steps (<see cref="CarvedReach"/>).
    /// </summary>
    private const double CarvedReachStepFraction = 0.01;

    /// <summary>Scale heights of planar altitude error the near path tolerates before falling back to per-pixel geometry.</summary>
    private const double PlanarAltitudeToleranceScaleHeights = 0.01;
    private const int GradientTexels = 512;
    private const int QuadSlots = 5;
    private const double DeckSlopeMinSpanRad = 1e-06;
    private const double DeckSlopeMaxSpanRad = 0.25;

    private static Shader _skyShader;
    private double _fullUntilMetres;
    private double _deckReachMetres;
    private const int ShadeVertexColour = 0;
    private const int ShadeFromPosition = 1;
    private const int ShadeFromVertexAltitude = 2;
    private const int ShadeOpaquePlanar = 3;
    /// <summary>
    /// In per_pixel 1, (|q|² − R²) / (|q| + R) equals |q| − R but avoids subtracting two large,
    /// nearly equal radii in float. The max(…, 1) guards the centre, and the deck_slope term is the
    /// cross product of the camera vector and the offset over R·|q|.
    /// </summary>
    private const string SkyShaderCode = """
        shader_type canvas_item;

        #include "res://assets/shaders/planet_light.gdshaderinc"

        uniform int per_pixel = 0;
        uniform vec2 cam_rel_body = vec2(0.0);
        uniform float cam_radius = 0.0;
        uniform float cam_altitude = 0.0;
        uniform sampler2D sky_lut : filter_linear, repeat_disable;
        uniform vec2 lut_map = vec2(0.0, 0.5);
        uniform vec2 alt_axis = vec2(0.0, 0.0);
        uniform float scale_height = 8500.0;
        uniform float falloff = 0.55;
        uniform float full_until = 17000.0;
        uniform float top_altitude = 100000.0;
        uniform float raw_at_floor = 0.33;
        uniform float raw_at_top = 0.0;
        uniform float parallax = 1.0;
        uniform float deck_slope = 0.0;
        uniform vec4 space_color = vec4(0.0, 0.0, 0.0, 1.0);
        uniform float glare_clear_opacity = 2.0;
        uniform float glare_full_opacity = 3.0;
        // Day/night: the node origin relative to the body centre and 1 / radius,
        // so a fragment knows where on the body it is (no parallax: the light only
        // needs the broad position).
        uniform vec2 light_origin = vec2(0.0);
        uniform float light_inv_radius = 0.0;
        varying vec2 sky_light_p;

        void vertex() {
            sky_light_p = light_origin + VERTEX * light_inv_radius;
        }

        // Sky brightness and a warm twilight band: the sky stays lit a little past
        // the ground terminator and its night is far darker than the ground's
        // (light_floor is the ground's night brightness).
        vec3 sky_light() {
            if (!light_enabled) {
                return vec3(1.0);
            }
            float facing = dot(sky_light_p, light_dir) * inversesqrt(max(dot(sky_light_p, sky_light_p), 1e-8));
            float day = smoothstep(-0.16, 0.10, facing);
            float twilight = day * (1.0 - day) * 4.0;
            vec3 tint = mix(vec3(1.0), vec3(1.25, 0.72, 0.52), twilight * 0.55);
            // Dark but never black: the horizon must still read against it.
            return tint * mix(light_floor * 0.42 * vec3(0.7, 0.85, 1.25), vec3(light_strength), day);
        }

        float sky_alpha(float altitude) {
            if (altitude >= top_altitude) return 0.0;
            if (altitude <= full_until) return 1.0;
            float raw = exp(-falloff * altitude / scale_height);
            float fraction = (raw - raw_at_top) / (raw_at_floor - raw_at_top);
            float blend_end = min(full_until + 2.0 * scale_height, top_altitude);
            float t = min(1.0, (altitude - full_until) / (blend_end - full_until));
            float shoulder = t * t * (3.0 - 2.0 * t);
            return 1.0 - shoulder * (1.0 - fraction);
        }

        vec3 sky_rgb(float altitude) {
            return texture(sky_lut, vec2(altitude * lut_map.x + lut_map.y, 0.5)).rgb;
        }

        void fragment() {
            float noise = fract(52.9829189
                * fract(dot(FRAGCOORD.xy, vec2(0.06711056, 0.00583715))));
            float dither = (noise - 0.5) * (2.5 / 255.0);
            vec4 col = COLOR;
            if (per_pixel == 0) {
                col.a = clamp(col.a + dither, 0.0, 1.0);
            } else if (per_pixel == 3) {
                col = vec4(sky_rgb(cam_altitude + dot(UV, alt_axis)) + dither, 1.0) * COLOR;
            } else {
                float altitude = UV.x;
                if (per_pixel == 1) {
                    vec2 offset = UV * parallax;
                    vec2 q = cam_rel_body + offset;
                    float r = length(q);
                    altitude = cam_altitude
                        + (dot(q, q) - cam_radius * cam_radius)
                            / max(r + cam_radius, 1.0)
                        - deck_slope
                            * (cam_rel_body.x * offset.y - cam_rel_body.y * offset.x)
                            / max(cam_radius * r, 1.0);
                }
                float opacity = sky_alpha(altitude);
                vec3 sky_col = sky_rgb(altitude) + dither;
                float sky = clamp(opacity + dither, 0.0, 1.0);
                float clear = (1.0 - sky)
                    * smoothstep(glare_clear_opacity, glare_full_opacity, opacity);
                float alpha = sky + clear;
                col = vec4(
                    (sky_col * sky + space_color.rgb * clear)
                        / max(alpha, 1e-4),
                    alpha) * COLOR;
            }
            col.rgb *= sky_light();
            // Never darker than the space above it at night.
            if (light_enabled) {
                col.rgb = max(col.rgb, space_color.rgb);
            }
            COLOR = col;
        }
        """;

    private ShaderMaterial _shaderMaterial;
    private static readonly StringName SnPerPixel = "per_pixel";
    private static readonly StringName SnCamRelBody = "cam_rel_body";
    private static readonly StringName SnCamRadius = "cam_radius";
    private static readonly StringName SnCamAltitude = "cam_altitude";
    private static readonly StringName SnSkyLut = "sky_lut";
    private static readonly StringName SnLutMap = "lut_map";
    private static readonly StringName SnAltAxis = "alt_axis";
    private static readonly StringName SnScaleHeight = "scale_height";
    private static readonly StringName SnFalloff = "falloff";
    private static readonly StringName SnFullUntil = "full_until";
    private static readonly StringName SnTopAltitude = "top_altitude";
    private static readonly StringName SnRawAtFloor = "raw_at_floor";
    private static readonly StringName SnRawAtTop = "raw_at_top";
    private static readonly StringName SnParallax = "parallax";
    private static readonly StringName SnDeckSlope = "deck_slope";
    private static readonly StringName SnSpaceColor = "space_color";
    private static readonly StringName SnGlareClearOpacity = "glare_clear_opacity";
    private static readonly StringName SnGlareFullOpacity = "glare_full_opacity";
    private static readonly StringName SnLightOrigin = "light_origin";
    private static readonly StringName SnLightInvRadius = "light_inv_radius";
    private CelestialBody _body;
    private Atmosphere _atmosphere;
    private IReadOnlyList<BodySkyGradientStop> _gradient = Array.Empty<BodySkyGradientStop>();
    private readonly Vector2[] _annulusVertices = new Vector2[Segments * Rings];
    private readonly Color[] _annulusColors = new Color[Segments * Rings];
    private readonly Vector2[] _annulusAltitudes = new Vector2[Segments * Rings];
    private static readonly int[] AnnulusIndices = BuildAnnulusIndices();
    /// <summary>
    /// Near mode mesh: up to 5 corners of the clipped quad, drawn as a fan. A vertex count
    /// below 3 draws nothing (space past the sky top).
    /// </summary>
    private readonly Vector2[] _quadVertices = new Vector2[QuadSlots];
    /// <summary>
    /// White, so COLOR leaves the shader's colour unchanged.
    /// </summary>
    private readonly Color[] _quadColors = { Colors.White, Colors.White, Colors.White, Colors.White, Colors.White };
    /// <summary>
    /// A square clipped by one line keeps at most five corners.
    /// </summary>
    private readonly Vec2D[] _clipScratch = new Vec2D[QuadSlots];
    private int _quadVertexCount;
    private int _quadClipAngle;
    private long _quadClipOffset;
    /// <summary>
    /// Indexed by vertex count as a fan from corner 0. Counts below 3 have no triangles.
    /// </summary>
    private static readonly int[][] QuadFanIndices =
    {
        Array.Empty<int>(), Array.Empty<int>(), Array.Empty<int>(),
        new[] { 0, 1, 2 }, new[] { 0, 1, 2, 0, 2, 3 },
        new[] { 0, 1, 2, 0, 2, 3, 0, 3, 4 },
    };

    /// <summary>
    /// One shader per process, shared by every instance.
    /// </summary>
    private static Shader SkyShader() => _skyShader ?? (_skyShader = new Shader { Code = SkyShaderCode });

    /// <summary>Applies the body's light state to the sky shader.</summary>
    public void SetLight(in BodyLightState light)
    {
        // Before _Ready there is no material and the light state is dropped.
        if (_shaderMaterial != null)
        {
            _light.Apply(_shaderMaterial, in light, 0.0);
        }
    }

    /// <summary>Sets the shader's light origin, writing through only on change (per frame).</summary>
    private void SetLightOrigin(Vector2 origin)
    {
        if (origin == _appliedLightOrigin)
        {
            return;
        }
        _appliedLightOrigin = origin;
        _shaderMaterial.SetShaderParameter(SnLightOrigin, origin);
    }
    private bool _quadMode;
    public override void _Ready()
    {
        // Absolute, not added to the parent's z, so the band stays far back in the draw order.
        ZIndex = -4095;
        ZAsRelative = false;
        _shaderMaterial = new ShaderMaterial { Shader = SkyShader() };
        Material = _shaderMaterial;
    }

    /// <summary>The inner bound and outer top of the annulus in body-plane radii.</summary>
    public static (double InnerRadius, double OuterRadius) RadialBounds(CelestialBody body)
    {
        var gasBetter = body.Gas != null;
        var meshHeight = body.Terrain.MaxAbsHeightUpperBound;
        // Clamped to at least half the radius so a slab can't invert on any body.
        var inner = Math.Max(
            body.Radius * 0.5,
            body.Radius * 0.999 - meshHeight - CarvedReach(body));
        if (body.AtmosphereFollowsOval)
        {
            // Oval-following bodies also pull the inner bound under the polar radius, so the
            // band's inside reaches below the oval's narrowest point.
            inner = Math.Min(inner, body.GlowEllipse.PolarRadius * 0.999);
        }
        var outer = body.Radius + BandTop(body.Atmosphere);
        outer += gasBetter ? meshHeight : body.OvalAirReachMetres;
        return (inner, outer);
    }

    /// <summary>
    /// Metres the annulus inner bound must lie below the body-plane height to cover carved
    /// depressions (<see cref="Terrain.MaxCarvedDepressionMetres"/>), rounded up to whole cell
    /// steps. Zero where nothing is carved.
    /// </summary>
    private static double CarvedReach(CelestialBody body)
    {
        var carved = body.Terrain.MaxCarvedDepressionMetres;
        // The negated test also sends NaN to zero.
        if (!(carved > 0.0))
        {
            return 0.0;
        }
        var cellStep = body.Radius * CarvedReachStepFraction;
        // Radius 6,000 km gives a step of 60 km, so a 70 km carve reaches 120 km.
        return Math.Ceiling(carved / cellStep) * cellStep;
    }

    /// <summary>
    /// Rebuilds the annulus when its inner bound has changed since it was last built.
    /// </summary>
    public void RefreshInnerRim()
    {
        if (_body == null)
        {
            return;
        }
        // Exact comparison is enough: BuildAnnulus stores the result of this same computation. The
        // NaN start never matches.
        if (RadialBounds(_body).InnerRadius == _builtInner)
        {
            return;
        }
        BuildAnnulus(_body);
        QueueRedraw();
    }

    /// <summary>
    /// The atmosphere's visible sky top: the mesh, the baked gradient and the shader's
    /// altitude mapping all read this number.
    /// </summary>
    private static double BandTop(Atmosphere atmosphere) => atmosphere.VisibleSkyTop;

    public void Configure(CelestialBody body)
    {
        _body = body;
        _atmosphere = body.Atmosphere;
        // NaN never compares equal, so the next SyncView rebuilds the quad and writes these
        // uniforms for the new body.
        _quadHalfSpan = double.NaN;
        _appliedCamRelBody = new Vec2D(double.NaN, double.NaN);
        _appliedAltAxis = new Vector2(float.NaN, float.NaN);
        _gradient = SkyGradient.For(body);
        _authoredStrip = AtmosphereGradientLook.For(body);
        // The floor of 1 keeps a zero radius from dividing by zero.
        _shaderMaterial.SetShaderParameter(SnLightInvRadius, (float)(1.0 / Math.Max(body.Radius, 1.0)));
        BakeGradient();
        // The same reach RadialBounds adds to the outer bound, gas bodies by mesh height and the
        // others by oval air reach.
        _deckReachMetres = body.Gas != null ? body.Terrain.MaxAbsHeightUpperBound : body.OvalAirReachMetres;
        _fullUntilMetres = 0.0;
        var scaleHeight = _atmosphere.ScaleHeight;
        // Without a scale height these uniforms stay unset and _fullUntilMetres stays 0. Only
        // baked vertex colours are then used.
        if (scaleHeight > 0.0)
        {
            const double falloff = 0.55;
            var top = _atmosphere.TopAltitude;
            // Full opacity holds up to two scale heights but never past half the top. H 8,500 m
            // with a 100 km top gives 17,000 m, while a 20 km top caps it at 10,000 m.
            var fullUntil = Math.Min(2.0 * scaleHeight, 0.5 * top);
            _fullUntilMetres = fullUntil;
            _shaderMaterial.SetShaderParameter(SnScaleHeight, (float)scaleHeight);
            _shaderMaterial.SetShaderParameter(SnFalloff, (float)falloff);
            _shaderMaterial.SetShaderParameter(SnFullUntil, (float)fullUntil);
            _shaderMaterial.SetShaderParameter(SnTopAltitude, (float)top);
            // Normalises the exponential so the shader's fraction is 1 at full_until and 0 at the
            // top. With H 8,500 m and full_until 17,000 m this gives exp(−1.1) ≈ 0.333.
            _shaderMaterial.SetShaderParameter(SnRawAtFloor, (float)Math.Exp(-falloff * fullUntil / scaleHeight));
            _shaderMaterial.SetShaderParameter(SnRawAtTop, (float)Math.Exp(-falloff * top / scaleHeight));
            // The default clear colour, so the glare and the night floor match the background.
            _shaderMaterial.SetShaderParameter(SnSpaceColor, RenderingServer.GetDefaultClearColor());
            // The glare's opacity window: invisible below 2 %, full from 10 %.
            _shaderMaterial.SetShaderParameter(SnGlareClearOpacity, 0.02f);
            _shaderMaterial.SetShaderParameter(SnGlareFullOpacity, 0.1f);
        }
        BuildAnnulus(body);
        QueueRedraw();
    }

    private AtmosphereGradientLook _authoredStrip;
    private ImageTexture _gradientTexture;
    private readonly byte[] _gradientBytes = new byte[GradientTexels * 4];

    /// <summary>
    /// Bakes the body's sky gradient into an RGBA8 texture (512 texels, linear filtering)
    /// spanning the gradient's floor up to the sky top, and maps altitude onto it through
    /// <c>lut_map</c>. Bodies with an authored strip bind that strip instead, on the
    /// <c>altitude / height</c> axis, and no texture is baked.
    /// </summary>
    private void BakeGradient()
    {
        if (_authoredStrip is { } authored)
        {
            _shaderMaterial.SetShaderParameter(SnSkyLut, authored.Strip);
            _shaderMaterial.SetShaderParameter(
                SnLutMap,
                new Vector2((float)(1.0 / authored.HeightMetres), 0.0f));
            _gradientTexture = null;
            return;
        }
        // Reads the first stop, so the gradient must hold at least one. The floor never lies above
        // altitude 0.
        var floor = Math.Min(0.0, _gradient[0].AltitudeMetres);
        // Keeps top − floor at least 1 m so the scale above never divides by zero.
        var top = Math.Max(BandTop(_atmosphere), floor + 1.0);
        SkyGradient.Bake(_gradient, floor, top, _gradientBytes);
        var image = Image.CreateFromData(
            GradientTexels, 1, false, Image.Format.Rgba8, _gradientBytes);
        if (_gradientTexture == null)
        {
            _gradientTexture = ImageTexture.CreateFromImage(image);
            _shaderMaterial.SetShaderParameter(SnSkyLut, _gradientTexture);
        }
        else
        {
            _gradientTexture.Update(image);
        }
        // x = (altitude - floor) / (top - floor), first texel held at the floor colour.
        var scale = (GradientTexels - 1.0) / ((top - floor) * GradientTexels);
        _shaderMaterial.SetShaderParameter(
            SnLutMap, new Vector2((float)scale, (float)(0.5 / GradientTexels - floor * scale)));
    }

    /// <summary>
    /// Refreshes the per-frame inputs. Far from the body the annulus sits at the body's local
    /// position; near it (large view radius or forced by parallax) the quad sits at the camera,
    /// its clipped footprint rebuilt only when the view span or the quantised clip line
    /// changes, and the shader gets the camera's position, radius and altitude.
    /// </summary>
    public void SyncView(
        Vec2D cameraRelBody,
        Vector2 cameraLocal,
        Vector2 bodyLocal,
        double viewDiagonalMetres,
        double radiusPx,
        double parallax)
    {
        var body = _body;
        var smooth = _atmosphere.ScaleHeight > 0.0;
        // Near path forced once the quad's parallax makes its silhouette visibly off.
        var forceParallax = smooth && parallax > (_quadMode ? 1.0 : ParallaxQuadOnset);
        // Parses as smooth && ((radiusPx >= NearModeRadiusPx) | forceParallax), because | binds
        // tighter than && and looser than >=. Without a scale height the near path is never taken,
        // whatever the radius or parallax.
        var wantNear = smooth && radiusPx >= NearModeRadiusPx | forceParallax;
        if (wantNear != _quadMode)
        {
            _quadMode = wantNear;
            QueueRedraw();
        }
        if (!wantNear)
        {
            // Body-local annulus.
            Position = bodyLocal;
            SetLightOrigin(Vector2.Zero);
            var shading = AnnulusShading(body, _atmosphere);
            SetPerPixel(shading);
            if (shading == ShadeFromPosition)
            {
                // With the camera at the centre, radius 0 and altitude −R, the shader gives −R +
                // |q|²/max(|q|, 1), which is |q| − R: each vertex's own altitude. Parallax 1 and
                // deck slope 0 keep the offset unscaled.
                SetCamUniforms(Vec2D.Zero, 0.0f, (float)-body.Radius);
                SetDepthUniforms(1.0f, 0.0f);
            }
            return;
        }
        Position = cameraLocal;
        // The node sits at the camera, so the light origin is the camera's position in body radii.
        // The annulus uses zero because it sits at the body centre.
        SetLightOrigin(new Vector2(
            (float)(cameraRelBody.X / body.Radius),
            (float)(cameraRelBody.Y / body.Radius)));
        var p = parallax > 1.0 ? parallax : 1.0;
        var camAltitude = body.AtmosphereAltitudeAt(cameraRelBody);
        var camRadius = cameraRelBody.Length;
        // The planar path holds while the whole view stays below the fully opaque altitude
        // and its curvature error stays within the tolerated fraction of a scale height.
        var alongMax = p * viewDiagonalMetres;
        // Planar mode 3 outputs alpha 1, so it needs the whole view plus the deck reach to stay
        // below full_until. The chord sag d²/2R must also stay under 1 % of a scale height. With R
        // 6.4e6 m and H 8,500 m that allows d up to about 33,000 m. A zero _fullUntilMetres (no
        // scale height) always fails.
        var smoothPerPixel = _fullUntilMetres > 0.0
            && camAltitude + alongMax + _deckReachMetres < _fullUntilMetres
            && alongMax * alongMax < 2.0 * body.Radius * PlanarAltitudeToleranceScaleHeights
                * _atmosphere.ScaleHeight;
        SetPerPixel(PerfProbe.Hidden("skymath") ? ShadeVertexColour : smoothPerPixel ? ShadeOpaquePlanar : ShadeFromPosition);
        // Only floor-following bodies lean the deck.
        var deckSlope = FollowsFloor(body)
            ? DeckSlope(body, cameraRelBody, camRadius, alongMax)
            : 0.0;
        UpdateQuadGeometry(viewDiagonalMetres, cameraRelBody, camRadius, camAltitude, p, deckSlope);
        SetCamUniforms(cameraRelBody, (float)camRadius, (float)camAltitude);
        if (smoothPerPixel)
        {
            // Planar: the fragment's altitude is one dot product against the altitude axis.
            var (uAxis, vAxis) = AltitudeAxis(cameraRelBody, camRadius, deckSlope);
            // Scaled by parallax because UVs carry unscaled offsets. Each mode writes only the
            // uniforms the shader reads in that mode.
            SetAltAxis(new Vector2((float)(p * uAxis), (float)(p * vAxis)));
        }
        else
        {
            SetDepthUniforms((float)p, (float)deckSlope);
        }
    }

    /// <summary>
    /// The camera-side altitude gradient direction (the unit camera direction), skewed by the
    /// deck slope over the camera radius. (0,0) when the camera sits at the body centre.
    /// </summary>
    private static (double U, double V) AltitudeAxis(Vec2D cameraRelBody, double camRadius, double deckSlope)
    {
        if (!(camRadius > 0.0))
        {
            return (0.0, 0.0);
        }
        var x = cameraRelBody.X / camRadius;
        var y = cameraRelBody.Y / camRadius;
        // First-order form of that shader expression. Because (x, y) is unit, dot(offset, (x, y))
        // is the radial rise and the deck term adds k·(y·ox − x·oy). ClipKey repeats this skew and
        // must stay in step with it.
        var k = deckSlope / camRadius;
        return (x + k * y, y - k * x);
    }

    /// <summary>Writes through only on change.</summary>
    private void SetAltAxis(Vector2 axis)
    {
        if (axis == _appliedAltAxis)
        {
            return;
        }
        _appliedAltAxis = axis;
        _shaderMaterial.SetShaderParameter(SnAltAxis, axis);
    }

    /// <summary>
    /// The atmosphere floor's slope under the camera in metres per radian: a central
    /// difference of the floor radius over the footprint's angular half span
    /// (<paramref name="reachMetres"/> over the camera radius, clamped). Zero when the camera
    /// sits at the body centre or the difference is not finite.
    /// </summary>
    private static double DeckSlope(CelestialBody body, Vec2D cameraRelBody, double camRadius, double reachMetres)
    {
        if (!(camRadius > 0.0))
        {
            return 0.0;
        }
        // Kept between 1e-6 and 0.25 rad so the difference never divides by zero and stays local.
        // A 10 km reach at a 1e6 m radius gives 0.01 rad.
        var span = Math.Clamp(reachMetres / camRadius, DeckSlopeMinSpanRad, DeckSlopeMaxSpanRad);
        var azimuth = Math.Atan2(cameraRelBody.Y, cameraRelBody.X);
        var slope = (body.AtmosphereFloorRadiusAt(azimuth + span) - body.AtmosphereFloorRadiusAt(azimuth - span))
            / (2.0 * span);
        // A non-finite floor radius would otherwise leak into the shader and the clip key.
        if (!double.IsFinite(slope))
        {
            return 0.0;
        }
        return slope;
    }

    private void SetPerPixel(int value)
    {
        if (_appliedPerPixel == value)
        {
            return;
        }
        _appliedPerPixel = value;
        _shaderMaterial.SetShaderParameter(SnPerPixel, value);
    }

    private void SetCamUniforms(Vec2D camRelBody, float camRadius, float camAltitude)
    {
        // Keyed on the position only. For one body, radius and altitude follow from it, and
        // Configure resets the key.
        if (camRelBody.X == _appliedCamRelBody.X
            && camRelBody.Y == _appliedCamRelBody.Y)
        {
            return;
        }
        _appliedCamRelBody = camRelBody;
        _shaderMaterial.SetShaderParameter(SnCamRelBody, new Vector2((float)camRelBody.X, (float)camRelBody.Y));
        _shaderMaterial.SetShaderParameter(SnCamRadius, camRadius);
        _shaderMaterial.SetShaderParameter(SnCamAltitude, camAltitude);
    }

    private void SetDepthUniforms(float parallax, float deckSlope)
    {
        if (_appliedParallax != parallax)
        {
            _appliedParallax = parallax;
            _shaderMaterial.SetShaderParameter(SnParallax, parallax);
        }
        if (_appliedDeckSlope != deckSlope)
        {
            _appliedDeckSlope = deckSlope;
            _shaderMaterial.SetShaderParameter(SnDeckSlope, deckSlope);
        }
    }

    private double _quadHalfSpan = double.NaN;
    private Vec2D _appliedCamRelBody = new(double.NaN, double.NaN);
    private float _appliedParallax = float.NaN;
    private float _appliedDeckSlope = float.NaN;
    private Vector2 _appliedAltAxis = new(float.NaN, float.NaN);
    /// <summary>
    /// Not a valid mode, so the first value always goes through.
    /// </summary>
    private int _appliedPerPixel = -1;
    private void UpdateQuadGeometry(
        double halfSpan, Vec2D cameraRelBody, double camRadius, double camAltitude, double parallax, double deckSlope)
    {
        // Rebuilds when the span moves by at least 0.1 % of the kept one: a kept span of 1,000
        // rebuilds at a change of 1 or more. NaN forces the first build.
        var refresh = double.IsNaN(_quadHalfSpan) || Math.Abs(halfSpan - _quadHalfSpan) >= _quadHalfSpan * InnerMarginFraction;
        // Without a rebuild the kept span is used, so the clip key is computed against the same
        // span the current geometry was built from.
        var span = refresh ? halfSpan : _quadHalfSpan;
        var (clipAngle, clipOffset) = ClipKey(span, cameraRelBody, camRadius, camAltitude, parallax, deckSlope);
        if (!refresh && clipAngle == _quadClipAngle && clipOffset == _quadClipOffset)
        {
            return;
        }
        _quadHalfSpan = span;
        _quadClipAngle = clipAngle;
        _quadClipOffset = clipOffset;
        var corners = _clipScratch.AsSpan();
        int vertexCount;
        // long.MaxValue means nothing is clipped and long.MinValue that nothing remains. A count
        // of 0 makes _Draw skip the quad.
        if (clipOffset == long.MaxValue)
        {
            // Nothing clipped: the whole footprint is the quad.
            corners[0] = new Vec2D(-span, -span);
            corners[1] = new Vec2D(span, -span);
            corners[2] = new Vec2D(span, span);
            corners[3] = new Vec2D(-span, span);
            vertexCount = 4;
        }
        else if (clipOffset == long.MinValue)
        {
            vertexCount = 0;
        }
        else
        {
            var (normalX, normalY, threshold) = SkyQuadClip.Line(span, clipAngle, clipOffset);
            vertexCount = SkyQuadClip.ClipSquare(span, normalX, normalY, threshold, corners);
        }
        _quadVertexCount = vertexCount;
        // All five slots are filled, with spare ones repeating corner 0, so no stale corner stays
        // in the arrays handed to the draw call. With no vertices every slot is zero.
        for (var i = 0; i < QuadSlots; i++)
        {
            var corner = corners[i < vertexCount ? i : 0];
            _quadVertices[i] = vertexCount > 0 ? new Vector2((float)corner.X, (float)corner.Y) : Vector2.Zero;
        }
        QueueRedraw();
    }

    /// <summary>
    /// The quad's clip line — where the sky top crosses the footprint, widened by the deck
    /// slope's curvature term — quantised by <see cref="SkyQuadClip.Quantize"/>, with the
    /// <see cref="Int64.MaxValue"/> sentinel (nothing clipped) when the camera sits at the
    /// body centre.
    /// </summary>
    private (int Angle, long Offset) ClipKey(
        double halfSpan, Vec2D cameraRelBody, double camRadius, double camAltitude, double parallax, double deckSlope)
    {
        if (!(camRadius > 0.0))
        {
            return (0, long.MaxValue);
        }
        var x = cameraRelBody.X / camRadius;
        var y = cameraRelBody.Y / camRadius;
        var k = deckSlope / camRadius;
        var u = x + k * y;
        var v = y - k * x;
        // Since (x, y) is unit, this is sqrt(1 + k²); it is 1 with no deck slope.
        var scale = Math.Sqrt(u * u + v * v);
        var halfExtent = parallax * halfSpan;
        // Widens the clip by the deck's curvature: 2·|slope|·h²/r². With slope 1,000 m/rad, h
        // 10,000 m and r 1e6 m that is 0.2 m.
        var redReach = 2.0 * Math.Abs(deckSlope) * halfExtent * halfExtent / (camRadius * camRadius);
        // Quad-local distance along the altitude axis to the sky top. Altitude rises by
        // parallax·scale per unit. Top 100 km, camera at 90 km, parallax 1 and scale 1 give
        // 10,000.
        var threshold = (BandTop(_atmosphere) - camAltitude + redReach) / (parallax * scale);
        return SkyQuadClip.Quantize(halfSpan, Math.Atan2(v, u), threshold);
    }

    /// <summary>
    /// Builds the annulus in the body's radial frame: ring 0 at the inner bound, the other
    /// rings uniform in altitude from the rim (the atmosphere floor for floor-following bodies,
    /// the body radius otherwise) up to the sky top. Vertex colours and opacity are baked only
    /// for <see cref="ShadeVertexColour"/>; otherwise the vertices stay white and the shader
    /// works from the position or the per-vertex altitude.
    /// </summary>
    private void BuildAnnulus(CelestialBody body)
    {
        var atmosphere = body.Atmosphere;
        var (innerRadius, _) = RadialBounds(body);
        _builtInner = innerRadius;
        var top = BandTop(atmosphere);
        var followsFloor = FollowsFloor(body);
        var bakedColours = AnnulusShading(body, atmosphere) == ShadeVertexColour;
        for (var segment = 0; segment < Segments; segment++)
        {
            var azimuth = Mathf.Tau * segment / Segments;
            var cos = Mathf.Cos(azimuth);
            var sin = Mathf.Sin(azimuth);
            var rim = followsFloor ? body.AtmosphereFloorRadiusAt(azimuth) : body.Radius;
            for (var ring = 0; ring < Rings; ring++)
            {
                // Ring 1 sits at the rim and ring 19 at the sky top, in 18 equal steps. A 100 km
                // top gives about 5.56 km per ring. Ring 0 alone takes the inner bound.
                var above = top * (ring - 1) / (Rings - 2.0);
                var radius = ring == 0 ? innerRadius : rim + above;
                // Ring 0 stays opaque and the top ring fully clear. Unbaked rings stay at 1 and
                // leave opacity to the shader.
                var opacity = !bakedColours || ring == 0 ? 1.0
                    : ring == Rings - 1 ? 0.0
                    : atmosphere.SkyOpacityAtAltitude(above);
                // Ring-major layout, the one BuildAnnulusIndices assumes.
                var index = ring * Segments + segment;
                _annulusVertices[index] = new Vector2((float)(cos * radius), (float)(sin * radius));
                // Altitude relative to the rim, negative for ring 0. Only x is used, as UV.x in
                // mode 2.
                _annulusAltitudes[index] = new Vector2((float)(radius - rim), 0.0f);
                _annulusColors[index] = bakedColours
                    ? GradientColor(above, (float)opacity)
                    : Colors.White;
            }
        }
    }

    public override void _Draw()
    {
        if (_body == null)
        {
            return;
        }
        if (_quadMode)
        {
            if (_quadVertexCount < 3)
            {
                return;
            }
            // The quad's vertices double as UVs, so the shader gets camera-relative offsets before
            // parallax and scales them itself.
            RenderingServer.CanvasItemAddTriangleArray(
                GetCanvasItem(), QuadFanIndices[_quadVertexCount], _quadVertices, _quadColors,
                _quadVertices);
            return;
        }
        // Floor-following bodies read the per-vertex altitude; the others the position.
        var textured = AnnulusShading(_body, _atmosphere) == ShadeFromVertexAltitude;
        RenderingServer.CanvasItemAddTriangleArray(
            GetCanvasItem(), AnnulusIndices, _annulusVertices, _annulusColors,
            textured ? _annulusAltitudes : _annulusVertices);
    }

    /// <summary>
    /// How the annulus gets its colour and opacity: baked vertex colours without a scale
    /// height, the per-vertex altitude for floor-following bodies, the altitude from the
    /// vertex position otherwise.
    /// </summary>
    private static int AnnulusShading(CelestialBody body, Atmosphere atmosphere)
    {
        if (atmosphere.ScaleHeight <= 0.0)
        {
            return ShadeVertexColour;
        }
        return FollowsFloor(body) ? ShadeFromVertexAltitude : ShadeFromPosition;
    }

    private static bool FollowsFloor(CelestialBody body)
        => body.Gas != null || body.AtmosphereFollowsOval;

    private Color GradientColor(double altitude, float alpha)
    {
        var rgb = SkyGradient.ColorAt(_gradient, altitude);
        return new Color(
            ((rgb >> 16) & 0xffu) / 255f,
            ((rgb >> 8) & 0xffu) / 255f,
            (rgb & 0xffu) / 255f,
            alpha);
    }

    /// <summary>The body's day-sky colour from its appearance.</summary>
    internal static Color DaySkyColor(CelestialBody body)
    {
        var rgb = SkyGradient.DaySkyColor(body.Appearance);
        return new Color(
            ((rgb >> 16) & 0xffu) / 255f,
            ((rgb >> 8) & 0xffu) / 255f,
            (rgb & 0xffu) / 255f);
    }

    private static int[] BuildAnnulusIndices()
    {
        var indices = new int[(Rings - 1) * Segments * 6];
        var i = 0;
        for (var ring = 0; ring < Rings - 1; ring++)
        {
            var lower = ring * Segments;
            var upper = (ring + 1) * Segments;
            for (var segment = 0; segment < Segments; segment++)
            {
                // Wraps the last segment back to 0 to close the ring: 19 × 128 × 6 = 14,592
                // indices.
                var next = (segment + 1) % Segments;
                indices[i++] = lower + segment;
                indices[i++] = upper + segment;
                indices[i++] = upper + next;
                indices[i++] = lower + segment;
                indices[i++] = upper + next;
                indices[i++] = lower + next;
            }
        }
        return indices;
    }
}
