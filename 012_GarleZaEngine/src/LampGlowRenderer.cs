/*
 * Draws one shader-driven glow sprite per lamp, keyed by a string id, and smooths each lamp's
 * brightness with a fast-attack, slow-decay envelope. Each frame the caller calls Begin, then Set
 * for every lamp still wanted, then End. End frees the sprite of any id that was not passed to Set
 * since Begin. LocalCentre works out the vessel-local position to pass to Set. Shader parameters
 * are re-sent only when the colour changes or the intensity moves by more than 0.002.
 */
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using Godot;

namespace GarleZa.Engine;

public sealed partial class LampGlowRenderer : Node2D
{
	// Glow quad size in multiples of the part size.
	private const float GlowSizeFactor = 4.5f;

	private static readonly StringName SnColor = "lamp_color";
	private static readonly StringName SnIntensity = "intensity";
	private static readonly StringName SnLens = "lens_frac";

	// Fast attack (0 -> full in ~1/70 s), slower decay (full -> 0 in ~1/7 s).
	private const float AttackPerSecond = 70f;
	private const float DecayPerSecond = 7f;
	private const float Gain = 0.95f;
	// Envelope at or below which the quad is hidden outright.
	private const float HiddenBelow = 0.020f;
	// Lens fraction passed to the shader.
	private const float LensFraction = 30f / 135f;

	/// <summary>
	/// AppliedRgb and AppliedIntensity start at -1, so the first visible Set always pushes both
	/// parameters.
	/// </summary>
	private sealed class Lamp
	{
		public Sprite2D Sprite;
		public ShaderMaterial Material;
		public float Envelope;
		public int AppliedRgb = -1;
		public float AppliedIntensity = -1f;
	}

	private readonly Dictionary<string, Lamp> _lamps = new();
	/// <summary>
	/// Stale ids are gathered first and removed afterwards, because the dictionary cannot change
	/// while its keys are being enumerated.
	/// </summary>
	private readonly List<string> _stale = new();
	private readonly HashSet<string> _seen = new();

	private Shader _shader;
	private static Texture2D _whitePixel;

	/// Vessel-local offset of a part's glow centre, in metres.
	public static Vector2 LocalCentre(Vessel vessel, GridPart p, PartDef def)
	{
		GridBlueprintPhysics physics = vessel.Physics;
		// The glow position is measured from the centre of the vessel's bounding box.
		double cx = (physics.BboxMin.Item1 + physics.BboxMax.Item1) * 0.5;
		double cy = (physics.BboxMin.Item2 + physics.BboxMax.Item2) * 0.5;
		// An odd rotation is a quarter turn, which swaps width and depth.
		bool quarterTurn = (p.Rotation & 1) == 1;
		(double width, double depth) = PartOrientation.EffectiveMetres(def, p);
		double visualWidth = quarterTurn ? depth : width;
		double visualDepth = quarterTurn ? width : depth;
		double localX = p.OriginXMetres + visualWidth * 0.5 - cx;
		// Y is negated before the point goes through the pose transform. Only the position of the
		// transformed pose is used.
		double localY = -(p.OriginYMetres + visualDepth * 0.5 - cy);
		var pose = VesselPoseSnapshot.For(vessel);
		Vec2D pos = pose.TransformBodyPose(p.InstanceId,
			new Vec2D(localX, localY), new Vec2D(0, 1)).Item1;
		return new Vector2((float)pos.X, (float)pos.Y);
	}

	public void Begin() => _seen.Clear();

	public void Set(string id, Vector2 centre, float partSizeMetres, int rgb, float target, float delta, float gain = 1f)
	{
		_seen.Add(id);
		if (!_lamps.TryGetValue(id, out Lamp lamp))
		{
			// No sprite is created for a lamp whose target is zero, but its id still counts as
			// seen.
			if (target <= 0f) return;
			lamp = Build();
			_lamps[id] = lamp;
		}

		float rate = target > lamp.Envelope ? AttackPerSecond : DecayPerSecond;
		// Example at delta 1/60: attack moves up to 70/60 ≈ 1.17 per frame, so 0 reaches 1 in one
		// frame, while decay moves 7/60 ≈ 0.117 per frame, taking about 9 frames.
		lamp.Envelope = Mathf.MoveToward(lamp.Envelope, target, rate * delta);
		bool show = lamp.Envelope > HiddenBelow;
		if (lamp.Sprite.Visible != show) lamp.Sprite.Visible = show;
		if (!show) return;

		lamp.Sprite.Position = centre;
		float size = partSizeMetres * GlowSizeFactor;
		lamp.Sprite.Scale = new Vector2(size, size);

		if (lamp.AppliedRgb != rgb)
		{
			lamp.AppliedRgb = rgb;
			lamp.Material.SetShaderParameter(SnColor,
				new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f));
		}

		float intensity = lamp.Envelope * gain;
		// The change is measured on Envelope × gain, and the value sent also includes the Gain
		// constant.
		if (Mathf.Abs(lamp.AppliedIntensity - intensity) > 0.002f)
		{
			lamp.AppliedIntensity = intensity;
			lamp.Material.SetShaderParameter(SnIntensity, lamp.Envelope * Gain * gain);
		}
	}

	public void End()
	{
		if (_lamps.Count == 0) return;
		_stale.Clear();
		foreach (string id in _lamps.Keys)
			if (!_seen.Contains(id)) _stale.Add(id);
		for (int i = 0; i < _stale.Count; i++)
		{
			// QueueFree defers freeing the sprite until the node can be deleted safely.
			_lamps[_stale[i]].Sprite.QueueFree();
			_lamps.Remove(_stale[i]);
		}
	}

	private Lamp Build()
	{
		// The shader is loaded only for the first lamp built.
		if (_shader == null)
			_shader = GD.Load<Shader>("res://assets/shaders/lamp_glow.gdshader");
		var material = new ShaderMaterial { Shader = _shader };
		material.SetShaderParameter(SnLens, LensFraction);
		var sprite = new Sprite2D
		{
			Texture = WhitePixel(),
			Centered = true,
			Material = material,
			Visible = false,
			ZIndex = 3, // in front of the vessel
		};
		AddChild(sprite);
		return new Lamp { Sprite = sprite, Material = material };
	}

	/// <summary>
	/// One 1×1 white texture is shared by every sprite. Scale stretches it to the glow size, and
	/// the shader draws the glow.
	/// </summary>
	private static Texture2D WhitePixel()
	{
		if (_whitePixel != null) return _whitePixel;
		var image = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
		image.SetPixel(0, 0, new Color(1, 1, 1));
		_whitePixel = ImageTexture.CreateFromImage(image);
		return _whitePixel;
	}
}
