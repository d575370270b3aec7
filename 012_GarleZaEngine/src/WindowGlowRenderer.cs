using System.Collections.Generic;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Mask pool and shared material behind plan-driven window glow; PlanetArtNode owns frame bracketing
/// and per-part gating.
/// </summary>
public sealed partial class WindowGlowRenderer : Node2D
{
    // Only these per-frame values are tracked, so unchanged ones are not re-applied to the sprite.
    private sealed class Glow
    {
        public Sprite2D Sprite;
        public Transform2D AppliedTransform;
        /// <summary>
        /// A negative alpha never equals a clamped modulate, so the first Set always applies it.
        /// </summary>
        public Color AppliedModulate = new(-1f, -1f, -1f, -1f);
        public bool Shown;
    }

    // Static: shared by every instance; the pool stays per instance.
    private static ShaderMaterial _material;
    /// <summary>
    /// Sprites are pooled by part id and reused across frames. A part that drops out of a frame is
    /// hidden, not freed.
    /// </summary>
    private readonly Dictionary<string, Glow> _glows = new();
    /// <summary>
    /// Stale keys are collected first so the dictionary is not modified while it is being
    /// enumerated.
    /// </summary>
    private readonly List<string> _keys = new();
    private readonly HashSet<string> _seen = new();

    /// <summary>
    /// Per frame, call Begin, then Set for each visible part, then End. End hides every pooled glow
    /// whose id was not Set since Begin.
    /// </summary>
    public void Begin()
    {
        _seen.Clear();
    }

    public void Set(string id, WindowGlowMask mask, Transform2D transform, Color color, float strength)
    {
        _seen.Add(id);
        if (!_glows.TryGetValue(id, out var glow))
        {
            glow = new Glow
            {
                Sprite = new Sprite2D { Centered = false, TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps, Material = Material() },
            };
            AddChild(glow.Sprite);
            _glows[id] = glow;
        }
        // Reference comparison, so the texture is only reassigned when the mask changes.
        if (glow.Sprite.Texture != mask.Texture)
        {
            glow.Sprite.Texture = mask.Texture;
        }
        if (!glow.Shown)
        {
            glow.Shown = true;
            glow.Sprite.Visible = true;
        }
        if (glow.AppliedTransform != transform)
        {
            glow.AppliedTransform = transform;
            glow.Sprite.Transform = transform;
        }
        // Alpha quantised to 256 steps, RGB exact: the modulate is only re-applied when a visible value changes.
        var modulate = new Color(color.R, color.G, color.B, Mathf.Round(Mathf.Clamp(strength, 0f, 1f) * 255f) / 255f);
        if (glow.AppliedModulate != modulate)
        {
            glow.AppliedModulate = modulate;
            glow.Sprite.Modulate = modulate;
        }
    }

    public void End()
    {
        if (_glows.Count == 0)
        {
            return;
        }
        foreach (var (id, glow) in _glows)
        {
            if (glow.Shown && !_seen.Contains(id))
            {
                glow.Shown = false;
                glow.Sprite.Visible = false;
            }
        }
    }

    /// <summary>
    /// Unlike End, this frees the sprites of ids missing from partIds and drops them from the pool.
    /// </summary>
    public void Retain(HashSet<string> partIds)
    {
        if (_glows.Count == 0)
        {
            return;
        }
        _keys.Clear();
        foreach (var key in _glows.Keys)
        {
            if (!partIds.Contains(key))
            {
                _keys.Add(key);
            }
        }
        foreach (var key in _keys)
        {
            _glows[key].Sprite.QueueFree();
            _glows.Remove(key);
        }
    }

    private static ShaderMaterial Material()
    {
        // Loaded on the first call and then shared by every sprite.
        return _material ??= new ShaderMaterial
        {
            Shader = GD.Load<Shader>("res://assets/shaders/window_glow.gdshader"),
        };
    }
}
