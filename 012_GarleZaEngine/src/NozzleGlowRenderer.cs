// Draws each engine's nozzle glow: a sprite of its nozzle mask, tinted by its exhaust temperature and drawn
// through a shader material built once per art.
using Godot;
namespace GarleZa.Engine;
public sealed partial class NozzleGlowRenderer : Node2D
{
    // Linear ramp from ambient up to SpanK above it, quantised to 4000 steps, into the red channel.
    private const float AmbientK = 290f, SpanK = 2000f;
    private static readonly StringName SnArtTexture = "art_tex";
    private static readonly StringName SnArtRect = "art_rect";
    private Shader _shader;
    private readonly Dictionary<string, Glow> _glows = new();
    private readonly Dictionary<string, ShaderMaterial> _materials = new();
    private readonly List<string> _keys = new();
    private readonly HashSet<string> _seen = new();
    /// <summary>
    /// Call Begin before the frame's Set calls and End after them. Otherwise _seen still holds ids
    /// from earlier frames.
    /// </summary>
    public void Begin() => _seen.Clear();
    // One engine's glow, with the exact art/rect/transform the body reports. Everything is applied in place
    // and only when it changes, so an unchanged engine costs nothing.
    public void Set(string id, string materialKey, Texture2D mask, Texture2D art, Rect2 artRect,
        Transform2D transform, double temperatureK, float alpha)
    {
        _seen.Add(id);
        if (!_glows.TryGetValue(id, out var glow))
        {
            // Uncentred, so the transform places the mask's top-left corner.
            glow = new Glow { Sprite = new Sprite2D { Centered = false, TextureFilter = TextureFilterEnum.LinearWithMipmaps } };
            AddChild(glow.Sprite);
            _glows[id] = glow;
        }
        // art and artRect only take effect the first time a key is seen; later calls with the same
        // key reuse that material.
        var material = MaterialFor(materialKey, art, artRect);
        if (glow.Sprite.Material != material) glow.Sprite.Material = material;
        if (glow.Sprite.Texture != mask) glow.Sprite.Texture = mask;
        if (!glow.Shown) { glow.Shown = true; glow.Sprite.Visible = true; }
        if (glow.AppliedTransform != transform) { glow.AppliedTransform = transform; glow.Sprite.Transform = transform; }
        // 1290 K gives (1290 - 290) / 2000 = 0.5; anything at or above 2290 K gives 1. One step is
        // 0.5 K, so smaller jitter keeps the colour equal and skips reassignment.
        float t = Mathf.Round(Mathf.Clamp(((float)temperatureK - AmbientK) / SpanK, 0f, 1f) * 4000f) / 4000f;
        var color = new Color(t, 0f, 0f, alpha);
        if (glow.AppliedModulate != color) { glow.AppliedModulate = color; glow.Sprite.Modulate = color; }
    }
    // Engines that did not report this frame are switched off once, rather than cleared every tick.
    public void End()
    {
        if (_glows.Count == 0) return;
        foreach (var (id, glow) in _glows)
            if (glow.Shown && !_seen.Contains(id)) { glow.Shown = false; glow.Sprite.Visible = false; }
    }
    // An engine gone from the live design gets its glow removed with it, rather than accumulating forever.
    public void Retain(HashSet<string> engineIds)
    {
        if (_glows.Count == 0) return;
        _keys.Clear();
        foreach (string id in _glows.Keys)
            if (!engineIds.Contains(id)) _keys.Add(id);
        for (int i = 0; i < _keys.Count; i++)
        {
            // Ids are collected first because removing entries while enumerating the dictionary
            // throws. _keys is reused to avoid a new list per call.
            _glows[_keys[i]].Sprite.QueueFree();
            _glows.Remove(_keys[i]);
        }
    }
    // Each material key gets its own material, built once and kept for the life of the pool.
    private ShaderMaterial MaterialFor(string key, Texture2D art, Rect2 artRect)
    {
        if (_materials.TryGetValue(key, out var material)) return material;
        _shader ??= GD.Load<Shader>("res://assets/shaders/nozzle_glow.gdshader");
        material = new ShaderMaterial { Shader = _shader };
        material.SetShaderParameter(SnArtTexture, art);
        material.SetShaderParameter(SnArtRect, new Vector4(artRect.Position.X, artRect.Position.Y,
            artRect.Size.X, artRect.Size.Y));
        _materials[key] = material;
        return material;
    }
    private sealed class Glow
    {
        public Sprite2D Sprite;
        public Transform2D AppliedTransform;
        /// <summary>
        /// t is clamped to 0–1 and never equals -1, so the first Set always applies its colour.
        /// </summary>
        public Color AppliedModulate = new(-1, -1, -1, -1);
        public bool Shown;
    }
}
