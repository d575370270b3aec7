using GarleZa.Core.Bodies;
using Godot;

namespace GarleZa.Engine;

/// <summary>Draws a body's ring through the rendering server: the half behind the body, the
/// ring's shadow, and the half in front. Each painter owns its materials, since their parameters
/// belong to one ring.</summary>
internal sealed class RingPainter
{
    private const string RingShaderPath = "res://assets/shaders/planet_rings.gdshader";
    private const string ShadowShaderPath = "res://assets/shaders/planet_ring_shadow.gdshader";
    private static readonly StringName ProfileParam = "profile";
    private static readonly StringName InnerParam = "inner";
    private static readonly StringName InvSpanParam = "inv_span";
    private static readonly StringName OpacityParam = "opacity";
    private static readonly StringName BrightnessParam = "brightness";
    private static readonly StringName DetailParam = "detail";
    private static readonly StringName DetailPhaseParam = "detail_phase";
    private static readonly StringName LightAxisParam = "light_axis";
    private static readonly StringName LightLzParam = "light_lz";
    private static readonly StringName ShadowParam = "shadow";
    private static readonly StringName SquashParam = "squash";
    private static readonly StringName CosTiltParam = "cos_tilt";
    private static readonly StringName Light3Param = "light3";
    private static readonly StringName StrengthParam = "strength";
    private static readonly StringName DiscLumaParam = "disc_luma";
    private static Shader _ringShader;
    private static Shader _shadowShader;
    private static Color[] _halfColors;
    private static Color[] _discColors;
    private readonly RingGeometry _geometry = new();
    /// <summary>
    /// Sized to RingGeometry's vertex counts. Copy writes VertexCount entries into these arrays,
    /// and the shared white colour arrays use the same counts.
    /// </summary>
    private readonly Vector2[] _backPoints = new Vector2[194], _backUvs = new Vector2[194];
    private readonly Vector2[] _frontPoints = new Vector2[194], _frontUvs = new Vector2[194];
    private readonly Vector2[] _discPoints = new Vector2[65], _discUvs = new Vector2[65];

    // NaN so the first SetFrame writes every parameter once.
    private float _opacity = float.NaN;
    private float _brightness = float.NaN;
    private float _shadow = float.NaN;
    private Vector2 _axis = new(float.NaN, float.NaN);
    private float _lz = float.NaN;
    private Vector3 _light3 = new(float.NaN, float.NaN, float.NaN);
    private float _strength = float.NaN;

    private ShaderMaterial _ringMaterial;
    private ShaderMaterial _shadowMaterial;

    /// <summary>
    /// Created on first use. The shader is loaded once and shared by every painter.
    /// </summary>
    public ShaderMaterial RingMaterial => _ringMaterial ??= new ShaderMaterial
        { Shader = _ringShader ??= GD.Load<Shader>(RingShaderPath) };

    public ShaderMaterial ShadowMaterial => _shadowMaterial ??= new ShaderMaterial
        { Shader = _shadowShader ??= GD.Load<Shader>(ShadowShaderPath) };

    /// <summary>Whether the shadow pass has anything to draw, going by the last frame's strength.</summary>
    public bool CastsPlanetShadow => _strength > 0f;

    private BodyRings _rings;
    private string _bodyId;
    private Texture2D _profile;

    /// <summary>The ring last configured.</summary>
    public BodyRings Rings => _rings;

    /// <summary>Rebuild geometry when the ring (or resolved body) changes. Returns whether the ring
    /// pass should run: the profile is loaded and there is something to draw.</summary>
    public bool Configure(BodyRings rings, string bodyId, uint discArgb)
    {
        // Compared by reference, so a ring edited in place is not picked up until Invalidate.
        if (ReferenceEquals(rings, _rings) && bodyId == _bodyId)
            return _profile is not null;
        _rings = rings;
        _bodyId = bodyId;
        // _rings is already set here, so while the profile is null, later calls with the same ring
        // return false without retrying.
        _profile = RingProfileTextures.For(rings, bodyId);
        // Without a profile there is nothing to draw.
        if (_profile is null)
            return false;

        double inner = rings.ResolvedInner, outer = rings.ResolvedOuter;
        double squash = RingGeometry.RenderSquash(rings.TiltSquash);
        _geometry.Build(inner, outer, squash);
        Copy(_geometry.Back, _backPoints, _backUvs);
        Copy(_geometry.Front, _frontPoints, _frontUvs);
        Copy(_geometry.Disc, _discPoints, _discUvs);

        // 0 when the span is empty or inverted.
        float invSpan = outer > inner ? (float)(1.0 / (outer - inner)) : 0f;
        var m = RingMaterial;
        m.SetShaderParameter(ProfileParam, _profile);
        m.SetShaderParameter(InnerParam, (float)inner);
        m.SetShaderParameter(InvSpanParam, invSpan);
        m.SetShaderParameter(DetailParam, (float)rings.Detail);
        m.SetShaderParameter(DetailPhaseParam, DetailPhase(rings.Seed));
        m.SetShaderParameter(SquashParam, (float)squash);
        m.SetShaderParameter(DiscLumaParam, Luma(discArgb));
        var s = ShadowMaterial;
        s.SetShaderParameter(ProfileParam, _profile);
        s.SetShaderParameter(InnerParam, (float)inner);
        s.SetShaderParameter(InvSpanParam, invSpan);
        s.SetShaderParameter(SquashParam, (float)squash);
        // sqrt(1 − squash²): squash 0.6 gives 0.8. Max clamps |squash| > 1 to 0.
        s.SetShaderParameter(CosTiltParam, (float)double.Sqrt(Math.Max(0, 1 - squash * squash)));
        return true;
    }

    /// <summary>Forgets the configured ring, so the next Configure rebuilds everything.</summary>
    public void Invalidate()
    {
        _rings = null;
        _bodyId = null;
        _profile = null;
    }

    /// <summary>Sends fade and light to the shaders, writing only the values that changed.</summary>
    public void SetFrame(double fade, in RingLightParams light)
    {
        if (_rings == null)
            return;
        // Fade is clamped to 0–1, then scaled by the ring's own opacity.
        float op = (float)(Math.Clamp(fade, 0.0, 1.0) * _rings.Opacity);
        var m = RingMaterial;
        Send(m, OpacityParam, ref _opacity, op);

        Send(m, BrightnessParam, ref _brightness, (float)light.Brightness);
        Send(m, ShadowParam, ref _shadow, (float)light.RingShadow);

        var axis = new Vector2((float)light.AxisX, (float)light.AxisY);
        // Written as !(… < Epsilon) so the NaN start value fails the test and the axis is sent.
        if (!(axis.DistanceTo(_axis) < Epsilon)) { _axis = axis; m.SetShaderParameter(LightAxisParam, axis); }
        Send(m, LightLzParam, ref _lz, (float)light.Lz);

        // The shadow's light direction matters only while it has strength.
        float strength = light.CastsPlanetShadow ? (float)(light.PlanetShadow * op) : 0f;
        var s = ShadowMaterial;
        Send(s, StrengthParam, ref _strength, strength);
        // Light3 is only sent while there is a shadow. _light3 keeps the last sent value for
        // comparison.
        if (strength > 0f)
        {
            var light3 = new Vector3((float)light.Lx, (float)light.Ly, (float)light.Lz);
            if (!(light3.DistanceTo(_light3) < Epsilon)) { _light3 = light3; s.SetShaderParameter(Light3Param, light3); }
        }
    }

    private static void Send(ShaderMaterial material, StringName name, ref float last, float value)
    {
        // A NaN last makes the difference NaN, the test false, and the value written.
        if (MathF.Abs(value - last) < Epsilon)
            return;
        last = value;
        material.SetShaderParameter(name, value);
    }

    private const float Epsilon = 0.001f;

    private static void Copy(RingGeometry.Mesh mesh, Vector2[] points, Vector2[] uvs)
    {
        for (int i = 0; i < mesh.VertexCount; i++)
        {
            points[i] = new Vector2(mesh.X[i], mesh.Y[i]);
            uvs[i] = new Vector2(mesh.U[i], mesh.V[i]);
        }
    }

    private static Color[] White(int count)
    {
        var colours = new Color[count];
        Array.Fill(colours, Colors.White);
        return colours;
    }

    /// <summary>
    /// Rec. 601 luma weights; the alpha byte is ignored. 0xFF808080 gives 128/255 ≈ 0.502.
    /// </summary>
    private static float Luma(uint argb) =>
        (0.299f * ((argb >> 16) & 255) + 0.587f * ((argb >> 8) & 255) + 0.114f * (argb & 255)) / 255f;

    /// <summary>Where the breakup noise sits, random per ring: an angle taken from a hash of the
    /// seed.</summary>
    private static float DetailPhase(int seed)
    {
        uint h = (uint)seed * 0x9E3779B9;
        // The multiply wraps in uint. The shift folds high bits into the low 16 used below.
        h ^= h >> 15;
        // The low 16 bits map to [0, 2π): 0x8000 gives π.
        return (h & 0xFFFF) / 65536.0f * Mathf.Pi * 2f;
    }

    /// <summary>Adds the ring's back, shadow and front meshes to the given canvas items, each whose
    /// RID is valid.</summary>
    public void Submit(Rid back, Rid shadow, Rid front, Vector2 centre, float radius, float rotation)
    {
        if (_rings == null || _profile is null)
            return;
        // The ring's own rotation is added to the caller's; both axes scale by radius.
        var transform = new Transform2D(
            rotation + (float)_rings.RotationRad, new Vector2(radius, radius), 0f, centre);
        _halfColors ??= White(194);
        _discColors ??= White(65);
        if (back.IsValid)
        {
            RenderingServer.CanvasItemAddSetTransform(back, transform);
            RenderingServer.CanvasItemAddTriangleArray(
                back, _geometry.Back.Indices, _backPoints, _halfColors, _backUvs);
        }
        // Also skipped until a SetFrame has sent a strength above zero.
        if (shadow.IsValid && CastsPlanetShadow)
        {
            RenderingServer.CanvasItemAddSetTransform(shadow, transform);
            RenderingServer.CanvasItemAddTriangleArray(
                shadow, _geometry.Disc.Indices, _discPoints, _discColors, _discUvs);
        }
        if (front.IsValid)
        {
            RenderingServer.CanvasItemAddSetTransform(front, transform);
            RenderingServer.CanvasItemAddTriangleArray(
                front, _geometry.Front.Indices, _frontPoints, _halfColors, _frontUvs);
        }
    }
}
