/*
 * Remembers the last value written for each planet lighting uniform and sets a shader parameter
 * only when its value changes. When the light is disabled, Apply writes enabled=false once. When
 * it is enabled again, Apply resets the remembered values so that every uniform is written next
 * time. After that, direction, floor, strength, lambert, wrap, softness and terminator are each
 * compared with their own tolerance. Because the cache lives in the instance, it stays accurate
 * only while each call passes the same material.
 */
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>
/// The ten per-body lighting uniforms every planet material carries, mirroring
/// <see cref="BodyLightState"/>. A disabled state writes enabled=false only; the space colour
/// is written once from the default clear colour.
/// </summary>
internal sealed class PlanetLightUniforms
{
    /// <summary>
    /// The uniform names are built once and reused on every call.
    /// </summary>
    internal static readonly StringName SnDir = "light_dir", SnFloor = "light_floor", SnSoft = "light_soft",
        SnEnabled = "light_enabled", SnStrength = "light_strength", SnSpaceColor = "light_space_color",
        SnEmissive = "light_emissive", SnLambert = "light_lambert", SnWrap = "light_wrap",
        SnTerminator = "light_terminator";

    /// <summary>
    /// Kept apart from _written, so the space colour survives disable and enable toggles; only
    /// Reset clears it.
    /// </summary>
    bool _spaceWritten;
    // Change-tracked so only moving or restyled lights reach the GPU.
    const float DirectionEpsilon = 2e-5f;
    bool _written, _enabled;
    Vector2 _dir;
    float _floor, _soft, _strength, _lambert, _wrap;
    bool? _terminator;
    /// <summary>
    /// NaN never equals anything, so the first SetEmissive always writes.
    /// </summary>
    float _emissive = float.NaN;     // always written once

    /// <summary>Writes the emissive uniform when it changed.</summary>
    public void SetEmissive(ShaderMaterial material, float emissive)
    {
        if (emissive == _emissive) return;
        _emissive = emissive;
        material.SetShaderParameter(SnEmissive, emissive);
    }

    /// <summary>Forgets the last write so the next apply writes again.</summary>
    public void Reset() { _written = false; _spaceWritten = false; _emissive = float.NaN; }

    public void Apply(ShaderMaterial material, in BodyLightState light, double frameRotationRad,
        float floorOverride = -1)
    {
        if (!light.Enabled)
        {
            // Already written as disabled, so there is nothing to send.
            if (_written && !_enabled) return;
            _written = true;
            _enabled = false;
            material.SetShaderParameter(SnEnabled, false);
            return;
        }
        if (!_written || !_enabled)
        {
            _written = true;
            _enabled = true;
            material.SetShaderParameter(SnEnabled, true);
            // Setting every field to NaN or null makes each comparison below count as a change.
            _dir = new Vector2(float.NaN, 0);   // NaN never equals: force-write the first light
            _floor = float.NaN;
            _soft = float.NaN;
            _strength = float.NaN;
            _lambert = float.NaN;
            _wrap = float.NaN;
            _terminator = null;
        }
        if (_terminator != light.Terminator)
        {
            _terminator = light.Terminator;
            material.SetShaderParameter(SnTerminator, light.Terminator);
        }
        if (!_spaceWritten)
        {
            _spaceWritten = true;
            var space = RenderingServer.GetDefaultClearColor();
            material.SetShaderParameter(SnSpaceColor, new Vector3(space.R, space.G, space.B));
        }
        // The shader's direction is in rotated-frame terms.
        var angle = light.AngleRad - frameRotationRad;
        var dir = new Vector2((float)System.Math.Cos(angle), (float)System.Math.Sin(angle));
        // The test is written as a negated <= so that a NaN difference also counts as a change.
        if (!(System.Math.Abs(dir.X - _dir.X) <= DirectionEpsilon)
            || !(System.Math.Abs(dir.Y - _dir.Y) <= DirectionEpsilon))
        {
            _dir = dir;
            material.SetShaderParameter(SnDir, dir);
        }
        // Any non-negative override replaces the body's floor. The default of −1 keeps the body's
        // own floor.
        var floor = floorOverride >= 0f ? floorOverride : (float)light.Floor;
        if (System.Math.Abs(floor - _floor) > 1e-4f || float.IsNaN(_floor))
        {
            _floor = floor;
            material.SetShaderParameter(SnFloor, floor);
        }
        // strength ≥ floor always.
        var strength = (float)System.Math.Max(light.Strength, floor);
        if (System.Math.Abs(strength - _strength) > 1e-3f || float.IsNaN(_strength))
        {
            _strength = strength;
            material.SetShaderParameter(SnStrength, strength);
        }
        // Rounding to three places, e.g. 0.12345 to 0.123, stops tiny drifts from rewriting the
        // uniform.
        var lambert = (float)System.Math.Round(light.Lambert, 3);
        if (lambert != _lambert)
        {
            _lambert = lambert;
            material.SetShaderParameter(SnLambert, lambert);
        }
        var wrap = (float)light.Wrap;
        // Wrap and softness use exact comparison, so any change writes, and the initial NaN always
        // differs.
        if (wrap != _wrap)
        {
            _wrap = wrap;
            material.SetShaderParameter(SnWrap, wrap);
        }
        var softness = (float)light.Softness;
        if (softness != _soft)
        {
            _soft = softness;
            material.SetShaderParameter(SnSoft, softness);
        }
    }
}
