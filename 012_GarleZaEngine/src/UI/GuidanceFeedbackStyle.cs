using System;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// How guidance feedback looks on part art and on guided buttons: the pulses (a raised cosine
/// that starts at its low end, so feedback fades in) and how a pulse is put on a canvas item,
/// either as a tint riding the item's Modulate or as a glow drawn around the item's art by the
/// part-glow shader.
/// </summary>
public static class GuidanceFeedbackStyle
{
    private const string GlowShaderPath = "res://assets/shaders/part_glow.gdshader";
    private static readonly StringName GlowColor = "glow_color";
    private static readonly StringName GlowStrength = "glow_strength";
    private static Shader? _glowShader;
    private static bool _glowShaderMissing;

    /// <summary>A pulse between <paramref name="min"/> and <paramref name="max"/> with the given period,
    /// at <paramref name="min"/> when <paramref name="elapsed"/> is 0.</summary>
    public static float Alpha(double elapsed, float min, float max, double periodSeconds)
    {
        double phase = periodSeconds > 0 ? elapsed / periodSeconds : 0;
        float wave = (float)(0.5 - 0.5 * Math.Cos(phase * 2.0 * Math.PI));
        return min + (max - min) * wave;
    }

    /// <summary>The tint of a guided part: the accent colour at a slow pulsing strength.</summary>
    public static Color PartTint(double elapsed)
    {
        Color accent = AppTheme.AccentBrightOnArtwork;
        return new Color(accent.R, accent.G, accent.B, Alpha(elapsed, 0.2f, 0.7f, 1.6));
    }

    /// <summary>Glow strength of a part in the staging preview.</summary>
    public static float StagingGlow(double elapsed) => Alpha(elapsed, 0.35f, 1f, 1.4);

    /// <summary>Glow strength of a part that a builder issue points at; an error pulses faster and stronger.</summary>
    public static float IssueGlow(double elapsed, bool isError) =>
        isError ? Alpha(elapsed, 0.45f, 1f, 0.8) : Alpha(elapsed, 0.3f, 0.8f, 1.6);

    /// <summary>Draws a glow of the colour and strength around the item's art. Without the glow
    /// shader the colour rides the item's Modulate at the glow's strength instead.</summary>
    public static void ApplyPartGlow(CanvasItem item, Color color, float strength)
    {
        Shader? shader = GlowShader();
        if (shader == null)
        {
            SetModulate(item, new Color(color.R, color.G, color.B, strength));
            return;
        }
        if (item.Material is not ShaderMaterial material || material.Shader != shader)
            item.Material = material = new ShaderMaterial { Shader = shader };
        material.SetShaderParameter(GlowColor, new Color(color.R, color.G, color.B, 1f));
        material.SetShaderParameter(GlowStrength, strength);
        SetModulate(item, Colors.White);
    }

    /// <summary>Tints the item through its Modulate. With <paramref name="force"/> the tint also
    /// takes over from a glow the item still carries; without it a glow stays under the tint.</summary>
    public static void ApplyPartTint(CanvasItem item, Color tint, bool force = true)
    {
        if (force && item.Material is ShaderMaterial material && material.Shader != null && material.Shader == _glowShader)
            item.Material = null;
        SetModulate(item, tint);
    }

    private static void SetModulate(CanvasItem item, Color color)
    {
        // Modulate is written only when it changes.
        if (item.Modulate != color) item.Modulate = color;
    }

    private static Shader? GlowShader()
    {
        if (_glowShader != null || _glowShaderMissing) return _glowShader;
        _glowShader = ResourceLoader.Exists(GlowShaderPath) ? GD.Load<Shader>(GlowShaderPath) : null;
        _glowShaderMissing = _glowShader == null;
        return _glowShader;
    }
}
