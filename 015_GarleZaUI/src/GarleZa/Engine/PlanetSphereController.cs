using System;
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>
/// The sphere shader's uniform lifecycle, shared by everything that draws a
/// lit, spinning, textured ball.
///
/// The caller owns construction, resource wiring and per-frame inputs; this
/// class writes the uniforms and skips a write when nothing changed.
/// </summary>
internal sealed class PlanetSphereController
{
    private static readonly StringName SnAlbedo = "albedo_map";
    private static readonly StringName SnTexelsPerRadian = "map_texels_per_radian";
    private static readonly StringName SnBodyFromView = "body_from_view";
    private static readonly StringName SnLightView = "light_view";
    private static readonly StringName SnExtent = "view_extent";
    private static readonly StringName SnScale = "view_scale";
    private static readonly StringName SnOffset = "view_offset";
    private static readonly StringName SnGraticule = "graticule";
    private static readonly StringName SnClouds = "clouds_on";
    private static readonly StringName SnCloudsFade = "clouds_fade";
    private static readonly StringName SnLimbColor = "limb_color";
    private static readonly StringName SnLimbStrength = "limb_strength";
    private static readonly StringName SnLimbWidth = "limb_width";
    private static readonly StringName SnLimbSoftness = "limb_softness";
    private static readonly StringName SnHaloColor = "halo_color";
    private static readonly StringName SnHaloReach = "halo_reach";
    private static readonly StringName SnHaloTail = "halo_tail";
    private static readonly StringName SnTwilight = "twilight_reach";

    private readonly ShaderMaterial _material;
    private readonly PlanetLightUniforms _light = new();
    private readonly CloudCoverUniforms _cloudUniforms = new();

    // NaN never compares equal, so the first set of each value always writes.
    private Basis _orientation = new(new Vector3(float.NaN, 0, 0), Vector3.Up, Vector3.Back);
    private Vector3 _lightView = new(float.NaN, 0, 0);
    private Texture2D? _albedo;
    private float _extent = float.NaN;
    private Vector2 _scale = new(float.NaN, 1);
    /// <summary>
    /// Unlike its neighbours this starts at zero, not NaN, so a first offset of zero is never
    /// written.
    /// </summary>
    private Vector2 _offset = default;
    private float _graticule = float.NaN, _cloudsFade = float.NaN;
    /// <summary>
    /// Null until the first call, so either first value writes.
    /// </summary>
    private bool? _clouds;
    private BodyLightState _lightState;
    /// <summary>
    /// Needed because a state struct has no NaN to seed with: a default state would otherwise
    /// compare equal and never be applied.
    /// </summary>
    private bool _lightWritten;
    public PlanetSphereController(ShaderMaterial material)
    {
        _material = material;
    }

    /// <summary>
    /// The surface map. An identity check only; the map's width also sets
    /// texels-per-radian.
    /// </summary>
    public void SetAlbedo(Texture2D texture)
    {
        // Reference identity: passing the same texture object again writes nothing, even if its
        // pixels have changed since.
        if (texture == _albedo) return;
        _albedo = texture;
        _material.SetShaderParameter(SnAlbedo, texture);
        // The equirect map spans a full turn across its width, so texels per radian is width / 2π;
        // a 1024-wide map gives about 163.
        _material.SetShaderParameter(SnTexelsPerRadian, (float)(texture.GetWidth() / 6.2831855f));
    }

    /// <summary>Body-from-view, rotations into columns.</summary>
    public void SetOrientation(ReadOnlySpan<float> rowMajor)
    {
        // Basis takes columns, so each vector gathers one column of the row-major input (indices
        // 0, 3, 6 form the first).
        var orientation = new Basis(
            new Vector3(rowMajor[0], rowMajor[3], rowMajor[6]),
            new Vector3(rowMajor[1], rowMajor[4], rowMajor[7]),
            new Vector3(rowMajor[2], rowMajor[5], rowMajor[8]));
        // An input holding NaN never compares equal, so such an orientation is rewritten on every
        // call.
        if (orientation.X == _orientation.X && orientation.Y == _orientation.Y && orientation.Z == _orientation.Z) return;
        _orientation = orientation;
        _material.SetShaderParameter(SnBodyFromView, orientation);
    }

    /// <summary>Unit vector, body to light, in view space.</summary>
    public void SetLight(Vector3 towardLight, in BodyLightState state)
    {
        // Normalised before the compare, so only a change of direction causes a write.
        var view = towardLight.Normalized();
        if (view != _lightView) { _lightView = view; _material.SetShaderParameter(SnLightView, view); }
        if (!_lightWritten || !state.Equals(_lightState))
        {
            _lightWritten = true;
            _lightState = state;
            _light.Apply(_material, in state, 0d); // the sphere turns through its own basis, not a 2D frame
        }
    }

    /// <summary>Pixels. The shorter axis maps to the ball's diameter.</summary>
    public void SetViewSize(Vector2 size)
    {
        // A zero or sub-pixel axis would divide by zero below; such sizes are ignored and the last
        // scale stays.
        if (size.X < 1 || size.Y < 1) return;
        // The shorter axis gets 1 and the longer its ratio: 800×400 gives (2, 1), 400×800 gives
        // (1, 2).
        var scale = new Vector2(Mathf.Max(size.X / size.Y, 1), Mathf.Max(size.Y / size.X, 1));
        if (scale == _scale) return;
        _scale = scale;
        _material.SetShaderParameter(SnScale, scale);
    }

    /// <summary>Display px the ball is moved by.</summary>
    public void SetViewOffset(Vector2 offset)
    {
        if (offset == _offset) return;
        _offset = offset;
        _material.SetShaderParameter(SnOffset, offset);
    }

    /// <summary>The view's extent.</summary>
    public void SetViewExtent(float extent)
    {
        if (extent == _extent) return;
        _extent = extent;
        _material.SetShaderParameter(SnExtent, extent);
    }

    /// <summary>The latitude/longitude overlay, 0–1 its blend in.</summary>
    public void SetGraticule(float strength)
    {
        if (strength == _graticule) return;
        _graticule = strength;
        _material.SetShaderParameter(SnGraticule, strength);
    }

    /// <summary>
    /// The cloud deck over the surface, or none.
    /// </summary>
    /// <param name="cover">the deck, or null for none</param>
    /// <param name="bodyRadiusMetres">m metres</param>
    /// <param name="simTime">game seconds</param>
    /// <param name="radiusPx">display px this frame</param>
    public void SetClouds(BodyCloudCover? cover, double bodyRadiusMetres, double simTime, double radiusPx)
    {
        // Only the on flag is written; the previous deck's uniforms stay on the material.
        if (cover is null) { SetCloudsOn(false); return; }
        var subsolarLongitude = CloudEvolution.Phase(cover, simTime);
        var cloud = CloudCoverUniforms.Resolve(null, cover, CloudCoverLayer.WidthFor(radiusPx), subsolarLongitude,
            out var renderedAtPhase);
        // No resolved deck is treated like no cover.
        if (cloud is null) { SetCloudsOn(false); return; }
        _cloudUniforms.Apply(_material, bodyRadiusMetres, cover, cloud, renderedAtPhase, subsolarLongitude, simTime,
            radiusPx, (float)cover.Opacity);
        // Cached on its own, apart from the uniforms set in Apply.
        float fade = (float)cover.Opacity;
        if (fade != _cloudsFade) { _cloudsFade = fade; _material.SetShaderParameter(SnCloudsFade, fade); }
        SetCloudsOn(true);
    }

    private void SetCloudsOn(bool on)
    {
        if (on == _clouds) return;
        _clouds = on;
        _material.SetShaderParameter(SnClouds, on);
    }

    /// <summary>
    /// The halo around the body: its colour, reach, tail and twilight reach.
    /// </summary>
    public void SetHalo(Color color, float reach, float tail, float twilight)
    {
        // There is no change check here or in SetLimb: every call writes all four uniforms.
        _material.SetShaderParameter(SnHaloColor, color);
        _material.SetShaderParameter(SnHaloReach, reach);
        _material.SetShaderParameter(SnHaloTail, tail);
        _material.SetShaderParameter(SnTwilight, twilight);
    }

    /// <summary>
    /// The limb: its colour, strength and geometry.
    /// </summary>
    public void SetLimb(Color color, float strength, float width, float softness)
    {
        _material.SetShaderParameter(SnLimbColor, color);
        _material.SetShaderParameter(SnLimbStrength, strength);
        _material.SetShaderParameter(SnLimbWidth, width);
        _material.SetShaderParameter(SnLimbSoftness, softness);
    }
}
