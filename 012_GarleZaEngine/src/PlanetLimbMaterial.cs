using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using System;
using StringName = Godot.StringName;

namespace GarleZa.Engine;

/// The atmosphere limb ring and the picture effects of the planet surface shader. Each frame the CPU side hands
/// the shader the body's outline ellipse, the ring's strength and tint, and the relief and picture-effect state.
/// Every uniform is pushed only when its value changes.
internal sealed class PlanetLimbMaterial {
    private static readonly StringName SnColor = "limb_color";
    private static readonly StringName SnStrength = "limb_strength";
    private static readonly StringName SnWidth = "limb_width";
    private static readonly StringName SnSoftness = "limb_softness";
    private static readonly StringName SnAxes = "limb_axes";
    private static readonly StringName SnOrigin = "limb_origin";
    private static readonly StringName SnAirFog = "air_fog";

    private static readonly StringName SnReliefEnabled = "relief_enabled";
    private static readonly StringName SnReliefNormals = "relief_normals";
    private static readonly StringName SnReliefPictureSize = "relief_picture_size";
    private static readonly StringName SnReliefStrength = "relief_strength";
    private static readonly StringName SnReliefLight3 = "relief_light3";
    private static readonly StringName SnReliefSphere = "relief_sphere";
    private static readonly StringName SnReliefUvScale = "relief_uv_scale";
    private static readonly StringName SnReliefUvRing = "relief_uv_ring";
    // The picture effects ship in this same material and stay at their no-op defaults until set.
    private static readonly StringName SnGroundNoise = "ground_noise";
    private static readonly StringName SnGroundDetail = "ground_detail";
    private static readonly StringName SnGroundAxes = "ground_axes";
    private static readonly StringName SnGroundOrigins = "ground_origins";
    private static readonly StringName SnGroundBlend = "ground_blend";
    private static readonly StringName SnGroundSizes = "ground_sizes";
    private static readonly StringName SnSwapFrom = "swap_from";
    private static readonly StringName SnSwapAmount = "swap_amount";
    private static readonly StringName SnSwapUv = "swap_uv";
    private static readonly StringName SnSwapSize = "swap_size";

    internal const string SurfaceShaderPath = "res://assets/shaders/planet_surface.gdshader";

    public PlanetLimbMaterial(ShaderMaterial? material = null) {
        // A supplied material is used as is. Only the default loads the surface shader.
        Material = material ?? new ShaderMaterial { Shader = GD.Load<Shader>(SurfaceShaderPath) };
    }

    public ShaderMaterial Material { get; }

    private BodyAppearance? _appearance;
    private float _strength = float.NaN;
    /// <summary>
    /// NaN never compares equal, so this sentinel makes the first call always push the axes. The
    /// other NaN and MinValue sentinels below work the same way.
    /// </summary>
    private Vector4 _axes = new(float.NaN, 0f, 0f, 0f);
    private Vector2 _origin = new(float.NaN, 0f);
    /// <summary>
    /// This starts as transparent black, so a first call with that fog colour sends nothing and the
    /// shader keeps its own value.
    /// </summary>
    private Color _airFog;
    private readonly PlanetLightUniforms _light = new();
    private Texture2D? _reliefNormals;
    private Vector2I _reliefPictureSize = new(-1, -1);
    private float _reliefStrength = float.NaN;
    private Vector3 _reliefLight3 = new(float.NaN, 0f, 0f);
    private float _reliefSphere = float.NaN;
    private Vector2 _reliefUvScale = new(float.NaN, 0f);
    private float _reliefUvRing = float.NaN;
    private bool _reliefEnabled;

    // Picture effects: ground detail noise (amplitude 0 = off) and a swap with the outgoing picture
    // (amount 0 = inactive, `_swapFrom` null).
    private static Texture2D? _groundNoise;
    private bool _groundNoiseBound;
    private float _groundDetail;
    private Vector4 _groundAxes = new(float.NaN, 0f, 0f, 0f);
    private Vector4 _groundOrigins = new(float.NaN, 0f, 0f, 0f);
    private float _groundBlend = float.NaN;
    private Vector4I _groundSizes = new(int.MinValue, 0, 0, 0);
    private Texture2D? _swapFrom;
    private float _swapAmount;
    private Vector4 _swapUv = new(float.NaN, 0f, 0f, 0f);
    private Vector2I _swapSize = new(int.MinValue, 0);

    /// <summary>
    /// Only bodies with generated art in the "lava" style glow.
    /// </summary>
    private static bool Glows(BodyAppearance appearance) => appearance.GeneratedArt?.Style == "lava";

    /// The limb shading's view fade for the body, scaled down linearly by `skyFill` (the caller's estimate of
    /// how much of the viewport the sky already paints): full at 0, gone at 0.7 and above.
    public static float ViewFade(CelestialBody body, double viewHalfDiagonal, float skyFill = 0f)
        => (float)body.Appearance.LimbShading.ViewFade(body.Radius, viewHalfDiagonal)
            * Math.Clamp((1f - skyFill - 0.3f) / 0.7f, 0f, 1f);

    /// Push the frame's state. Returns true when the surface material should read as active this frame.
    public bool Update(CelestialBody body, Vec2D centre, double unitsPerMetre, double cameraAngle,
                       double viewHalfDiagonal, float skyFill = 0f, Color airFog = default)
        => Update(body, centre, unitsPerMetre, cameraAngle, viewHalfDiagonal, BodyLightState.Unlit, skyFill, airFog);

    public bool Update(CelestialBody body, Vec2D centre, double unitsPerMetre, double cameraAngle,
                       double viewHalfDiagonal, in BodyLightState light, float skyFill = 0f, Color airFog = default) {
        // Atmosphere fog, set before the early return so a change with the ring otherwise off still lands.
        if (_airFog != airFog) {
            _airFog = airFog;
            Material.SetShaderParameter(SnAirFog, airFog);
        }

        BodyAppearance appearance = body.Appearance;
        BodyLimbShading shading = appearance.LimbShading;
        // Strength is 0 when the body has no atmosphere or its limb shading is disabled.
        float strength = body.AtmosphereTopAltitude > 0d && shading.Enabled
            ? (float)(shading.Strength * AerialFog.VeilKeep(body, viewHalfDiagonal)) * ViewFade(body, viewHalfDiagonal, skyFill)
            : 0f;
        if (_strength != strength) {
            _strength = strength;
            Material.SetShaderParameter(SnStrength, strength);
        }
        // The light shares the picture's rotation.
        double pictureRotation = appearance.Picture?.RotationRad ?? 0d;
        // This runs before the early return, so light changes still reach the material while the
        // ring is off.
        _light.Apply(Material, light, pictureRotation);
        // Volcanic worlds glow on the night side.
        _light.SetEmissive(Material, light.Enabled && Glows(appearance) ? 1f : 0f);
        // With no ring, light, relief or picture effect, only the fog keeps the material active.
        if (strength <= 0f && !light.Enabled && !_reliefEnabled && !PictureEffects) return airFog.A > 0f;

        // Tint, width and softness are cached by the appearance reference, so they are pushed only
        // when a different appearance object arrives. While the ring is off the cache is left
        // alone, so they are sent again once it returns.
        if (strength > 0f && !ReferenceEquals(_appearance, appearance)) {
            _appearance = appearance;
            Color tint = PlanetVisual.ColorFromAARRGGBB(shading.Tint(appearance.AtmosphereColor));
            Material.SetShaderParameter(SnColor, tint);
            Material.SetShaderParameter(SnWidth, (float)shading.Width);
            Material.SetShaderParameter(SnSoftness, (float)shading.Softness);
        }

        // The camera rotation folded with the picture's rotation; axes and origin map a fragment into the
        // body's outline ellipse, scaled to its equatorial radius and aspect.
        double cos = Math.Cos(cameraAngle + pictureRotation), sin = Math.Sin(cameraAngle + pictureRotation);
        BodyGlowEllipse ellipse = BodyGlowEllipse.For(body);
        double scale = 1d / (ellipse.EquatorialRadius * unitsPerMetre), scaleY = scale / ellipse.Aspect;
        // The axes and origin map a point to its offset from the body centre, rotated and scaled.
        // The centre maps to (0,0), and a point one equatorial radius along the rotated x axis
        // maps to 1. For example, radius 1000 m at 0.01 units per metre gives a scale of 0.1. An
        // aspect of 0.5 then gives a scaleY of 0.2.
        var axes = new Vector4((float)(cos * scale), (float)(sin * scale), (float)(-sin * scaleY), (float)(cos * scaleY));
        var origin = new Vector2((float)(-(centre.X * cos + centre.Y * sin) * scale),
            (float)((centre.X * sin - centre.Y * cos) * scaleY));
        // Pushed only on change, like the width and strength above.
        if (_axes != axes) { _axes = axes; Material.SetShaderParameter(SnAxes, axes); }
        if (_origin != origin) { _origin = origin; Material.SetShaderParameter(SnOrigin, origin); }
        return true;
    }

    /// Drive the relief/emission overlay. It is off when `normals` is null or `strength` is not positive;
    /// every uniform is pushed only when it changes.
    public void SetRelief(Texture2D? normals, Vector2I pictureSize, float strength, Vector3 light3,
                          float sphere, Vector2 uvScale = default, float uvRing = 0f) {
        bool enabled = normals != null && strength > 0f;
        if (enabled != _reliefEnabled) {
            _reliefEnabled = enabled;
            Material.SetShaderParameter(SnReliefEnabled, enabled);
        }
        // When disabled, the cached relief values are kept. On re-enable, only values that changed
        // in the meantime are pushed.
        if (!enabled) return;
        if (!ReferenceEquals(normals, _reliefNormals)) {
            _reliefNormals = normals;
            Material.SetShaderParameter(SnReliefNormals, normals);
        }
        if (pictureSize != _reliefPictureSize) {
            _reliefPictureSize = pictureSize;
            Material.SetShaderParameter(SnReliefPictureSize, pictureSize);
        }
        if (strength != _reliefStrength) {
            _reliefStrength = strength;
            Material.SetShaderParameter(SnReliefStrength, strength);
        }
        // Small drifts in the light direction are not re-sent. The NaN sentinel fails the
        // approximate test, so the first call still pushes.
        if (!light3.IsEqualApprox(_reliefLight3)) {
            _reliefLight3 = light3;
            Material.SetShaderParameter(SnReliefLight3, light3);
        }
        if (sphere != _reliefSphere) {
            _reliefSphere = sphere;
            Material.SetShaderParameter(SnReliefSphere, sphere);
        }
        if (uvScale != _reliefUvScale) {
            _reliefUvScale = uvScale;
            Material.SetShaderParameter(SnReliefUvScale, uvScale);
        }
        if (uvRing != _reliefUvRing) {
            _reliefUvRing = uvRing;
            Material.SetShaderParameter(SnReliefUvRing, uvRing);
        }
    }

    public bool ReliefEnabled => _reliefEnabled;

    /// <summary>
    /// True keeps Update from returning early, so the ellipse mapping stays current for these
    /// effects.
    /// </summary>
    public bool PictureEffects => _groundDetail > 0f || _swapAmount > 0f;

    private static Texture2D GroundNoise => _groundNoise ??= GD.Load<Texture2D>("res://assets/shaders/planet_material_noise.tres");

    /// Push the ground detail (amplitude 0 turns it off). `axes`/`origins` carry the two frames the detail is
    /// blended between; `blend` weighs them.
    public void SetGroundDetail(float amplitude, Vector4 axes, Vector4 origins, float blend, Vector4I sizes) {
        if (amplitude != _groundDetail) {
            _groundDetail = amplitude;
            Material.SetShaderParameter(SnGroundDetail, amplitude);
        }
        // While off, axes, origins, blend and sizes are not updated.
        if (amplitude <= 0f) return;
        // The noise texture is bound once, on a dedicated flag.
        if (!_groundNoiseBound) { _groundNoiseBound = true; Material.SetShaderParameter(SnGroundNoise, GroundNoise); }
        if (axes != _groundAxes) { _groundAxes = axes; Material.SetShaderParameter(SnGroundAxes, axes); }
        if (origins != _groundOrigins) { _groundOrigins = origins; Material.SetShaderParameter(SnGroundOrigins, origins); }
        if (blend != _groundBlend) { _groundBlend = blend; Material.SetShaderParameter(SnGroundBlend, blend); }
        SetPictureSizes(sizes);
    }

    /// Push (or clear, `from == null`) the swap state: the outgoing picture, its weight, and the UV map
    /// to that picture.
    public void SetSwap(Texture2D? @from, float amount, Vector4 uv, Vector2I size) {
        // A null picture forces the swap inactive whatever amount is passed.
        if (@from == null) amount = 0f;
        if (amount != _swapAmount) {
            _swapAmount = amount;
            Material.SetShaderParameter(SnSwapAmount, amount);
        }
        // A negative amount also counts as inactive, though it is still stored and pushed above.
        if (amount <= 0f) {
            if (_swapFrom != null) {
                _swapFrom = null;
                // default(Variant) unbinds the texture. This happens only when one was bound.
                Material.SetShaderParameter(SnSwapFrom, default(Variant));
            }
            return;
        }
        if (!ReferenceEquals(@from, _swapFrom)) {
            _swapFrom = @from;
            Material.SetShaderParameter(SnSwapFrom, @from);
        }
        if (uv != _swapUv) { _swapUv = uv; Material.SetShaderParameter(SnSwapUv, uv); }
        if (size != _swapSize) { _swapSize = size; Material.SetShaderParameter(SnSwapSize, size); }
    }

    private void SetPictureSizes(Vector4I sizes) {
        if (sizes == _groundSizes) return;
        _groundSizes = sizes;
        Material.SetShaderParameter(SnGroundSizes, sizes);
    }
}
