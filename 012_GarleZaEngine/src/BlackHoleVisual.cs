using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

/// <summary>Draws a black hole as one shader-driven quad. The shader does the lensing per fragment;
/// this node only pushes the hole's uniforms (from its <see cref="BlackHoleDef"/>) and the quad size,
/// and only when they change.</summary>
public partial class BlackHoleVisual : Node2D
{
    /// <summary>
    /// The shader loads on first use, when the first material is built.
    /// </summary>
    private static readonly LazyResource<Shader> HoleShaderResource = new("res://assets/shaders/black_hole.gdshader");
    private static Shader HoleShader => HoleShaderResource.Value;
    private static readonly StringName HorizonParam = "horizon_uv";
    private static readonly StringName QuadPxParam = "quad_px";
    private static readonly StringName AccretionParam = "accretion";
    private static readonly StringName ShiftTintParam = "shift_tint";

    /// <summary>Mirrors the shader's <c>QUAD_SIDE_FACTOR</c> — the quad's screen side is this many
    /// horizon radii.</summary>
    public const float QuadSideFactor = 48f;

    public const double MinHorizonRadiusPx = 0.02;
    public const double MaxHorizonRadiusPx = 40000.0;

    private ShaderMaterial _material;
    /// <summary>
    /// Zero until the first differing size is pushed. A zero-sized quad is never written.
    /// </summary>
    private Vector2 _quadPx;
    /// <summary>
    /// Sentinel so the first Configure writes accretion, unless it is exactly -1.
    /// </summary>
    private double _accretion = -1.0;

    public override void _Ready() => EnsureMaterial();

    /// <summary>The shader builds once; only the per-frame uniforms and the quad size change.</summary>
    private ShaderMaterial EnsureMaterial()
    {
        // Both _Ready and Configure call this, so a Configure arriving before _Ready still finds a
        // material.
        if (_material != null) return _material;
        _material = new ShaderMaterial { Shader = HoleShader };
        // The horizon radius as a fraction of the quad: 1 / 48 is about 0.0208.
        _material.SetShaderParameter(HorizonParam, 1f / QuadSideFactor);
        // Seed the shift-hue cue once, from the innermost-stable-orbit emission stops.
        var (sr, sg, sb, _) = RelativisticSky.RemnantLightTint(RelativisticSky.InnermostStableOrbitStops());
        _material.SetShaderParameter(ShiftTintParam, new Vector3(sr, sg, sb));
        // Assigning the material here is what makes _Draw's carrier rect shaded.
        Material = _material;
        return _material;
    }

    /// <summary>
    /// Pushes the hole's parameters to its shader. Cheap and allocation-free (at most two parameter
    /// writes, each only when its value changed), so it can run every frame.
    /// </summary>
    public void Configure(BlackHoleDef hole, Vector2 quadScreenPx)
    {
        ShaderMaterial mat = EnsureMaterial();
        if (_accretion != hole.Accretion)
        {
            _accretion = hole.Accretion;
            mat.SetShaderParameter(AccretionParam, (float)hole.Accretion);
        }
        if (_quadPx != quadScreenPx) { _quadPx = quadScreenPx; mat.SetShaderParameter(QuadPxParam, quadScreenPx); }
    }

    /// <summary>
    /// The rect is centred on the node origin.
    /// </summary>
    public override void _Draw()
    {
        // The shader paints the quad; a unit rect with a 1×1 white texture is its carrier.
        DrawTextureRect(ShaderQuad.WhiteTexture(), new Rect2(-0.5f, -0.5f, 1f, 1f), false);
    }
}
