using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

/// <summary>
/// The atmosphere <b>halo</b>: a ring following the airless silhouette, glowing outward and
/// fading back to nothing.
/// </summary>
public partial class AtmosphereHaloVisual : Node2D
{
	/// <summary>
	/// The factor that turns the ring's extent into the reach handed to the shader.
	/// </summary>
	public const float QuadSideFactor = 3f;

	public const double MinRadiusPx = 10.0;

	// Geometry is a ring strip from the base radius out to the outer radius: Segments × Rings vertices.
	private const int Segments = 96;
	private const int Rings = 2;
	/// <summary>
	/// This is the base radius in local units. UVs are divided by it, so the rim sits at UV length
	/// 1 and an extent e reaches UV length 1 + 3e. That is why QuadSideFactor is 3, and the two
	/// must change together.
	/// </summary>
	private const float Rim = 1f / 3f;

	private Color _tint;
	private float _inner; // how far the inner edge is pulled inside the rim, as a fraction of it (see Configure)
	public const double MapScreenProjectionRadiusPx = 512.0;

	private readonly ShaderMaterial _material;
	// The map-projection pass's screen quad; null draws the ring geometry instead.
	private MapHaloProjection? _screenProjection;
	private Texture2D _gradient; // the uploaded strip, to know when a day-lit one replaces a dark one
	private float _twilight; // the reach the last SetTwilight pushed, so settled scrub frames skip the push
	private readonly Vector2[] _vertices = new Vector2[Segments * Rings];
	private readonly Color[] _colors = new Color[Segments * Rings];
	private readonly Vector2[] _uvs = new Vector2[Segments * Rings];
	private static readonly int[] Indices = BuildIndices();
	private static readonly StringName ReachParameter = "reach";
	private static readonly StringName InnerParameter = "inner";
	private static readonly StringName UvOriginParameter = "uv_origin";
	private static readonly StringName OriginExcessParameter = "origin_excess";
	private float _extent = 0.1f;
	// 1 = circular; smaller squashes the ring vertically. Applied to the vertex geometry only,
	// so the UVs stay circular.
	private float _aspect = 1f;
	private readonly Vector2[] _screenVertices = new Vector2[4];
	private readonly Vector2[] _screenUvs = new Vector2[4];
	private readonly Color[] _screenColors = new Color[4];
	private static readonly int[] ScreenIndices = [0, 1, 2, 0, 2, 3];
	private static readonly StringName SnGradientStrip = "gradient_strip";
	private static readonly StringName SnUseGradient = "use_gradient";
	private static readonly StringName SnGradientOpacity = "gradient_opacity";
	private static readonly StringName SnTwilight = "twilight_reach";
	private static readonly StringName SnHaloTail = "halo_tail";
	public const float MinExtentUv = 1e-5f;

	public const float MaxExtentUv = 1f;
	private readonly PlanetLightUniforms _light = new();
	private float _gradientOpacity = float.NaN; // last pushed, to skip redundant shader params

	private float _tail = 1f;

	public AtmosphereHaloVisual()
	{
		_material = new ShaderMaterial { Shader = GD.Load<Shader>("res://assets/shaders/map_atmosphere.gdshader") };
		Material = _material;
	}

	/// <summary>
	/// The halo's twilight fraction: <see cref="GarleZa.Core.Bodies.BodyDayCycle.HaloTwilight"/>
	/// at this glow's own reach.
	/// </summary>
	public void SetTwilight(CelestialBody body)
	{
		// This is evaluated at the same reach that Configure uploads, so the twilight matches the
		// shader's ring.
		var twilight = (float)BodyDayCycle.HaloTwilight(body, _extent * QuadSideFactor);
		if (twilight == _twilight) return;
		_twilight = twilight;
		_material.SetShaderParameter(SnTwilight, twilight);
	}

	public void SetTail(float tail)
	{
		if (tail == _tail) return;
		_tail = tail;
		_material.SetShaderParameter(SnHaloTail, tail);
	}

	/// <summary>The strip the glow fades onto past the silhouette; null keeps the plain fall-off.</summary>
	public void SetGradient(Texture2D strip, float opacity)
	{
		// This is a reference comparison, so the strip is rebound only when a different texture
		// arrives. Passing null switches the gradient off but leaves the old strip bound.
		if (strip != _gradient)
		{
			_gradient = strip;
			_material.SetShaderParameter(SnUseGradient, strip != null);
			if (strip != null)
				_material.SetShaderParameter(SnGradientStrip, strip);
		}

		// _gradientOpacity starts as NaN, which compares unequal to everything, so the first strip
		// always uploads its opacity. Opacity is not pushed while no strip is set.
		if (strip != null && opacity != _gradientOpacity)
		{
			_gradientOpacity = opacity;
			_material.SetShaderParameter(SnGradientOpacity, opacity);
		}
	}

	/// <summary>The limb lamp's state, uploaded with <see cref="PlanetLightUniforms"/> semantics.</summary>
	public void SetLight(in BodyLightState light, double pictureRotation)
		=> _light.Apply(_material, in light, pictureRotation, -1f);

	public void Configure(Color tint, float extentUv, float aspect = 1f, float inner = 0f)
	{
		inner = Mathf.Clamp(inner, 0f, 0.25f);
		var extent = Mathf.Clamp(extentUv, MinExtentUv, MaxExtentUv);
		var clampedAspect = Mathf.Clamp(aspect, 0.3f, 1f);
		// Unchanged inputs skip the uploads and the geometry rebuild, so calling this every frame
		// is cheap.
		if (_tint == tint && _extent == extent && _aspect == clampedAspect && _inner == inner) return;

		_tint = tint;
		_extent = extent;
		_aspect = clampedAspect;
		_inner = inner;
		// The screen quad's colours are set only here, so a tint change reaches the quad even
		// while it is projected.
		System.Array.Fill(_screenColors, _tint);
		_material.SetShaderParameter(ReachParameter, _extent * QuadSideFactor);
		_material.SetShaderParameter(InnerParameter, _inner);
		RebuildGeometry();
	}

	public override void _Draw()
	{
		if (_screenProjection.HasValue)
		{
			RenderingServer.CanvasItemAddTriangleArray(GetCanvasItem(), ScreenIndices, _screenVertices, _screenColors, _screenUvs);
			return;
		}

		RenderingServer.CanvasItemAddTriangleArray(GetCanvasItem(), Indices, _vertices, _colors, _uvs);
	}

	public void SetMapProjection(MapHaloProjection? projection)
	{
		if (_screenProjection == projection) return;
		_screenProjection = projection;

		if (projection is { } quad)
		{
			_screenVertices[0] = Vec2DRendering.ToGodot(quad.Min);
			// The corners run Min, (Max.X, Min.Y), Max, (Min.X, Max.Y), so ScreenIndices forms the
			// two triangles 0-1-2 and 0-2-3.
			_screenVertices[1] = new Vector2((float)quad.Max.X, (float)quad.Min.Y);
			_screenVertices[2] = Vec2DRendering.ToGodot(quad.Max);
			_screenVertices[3] = new Vector2((float)quad.Min.X, (float)quad.Max.Y);

			// UVs are stored relative to UvMin, and the origin is sent separately. origin_excess
			// is |origin|² − 1, so an origin of (1.2, 0) gives 0.44.
			var origin = quad.UvMin;
			_screenUvs[0] = Vector2.Zero;
			_screenUvs[1] = Vec2DRendering.ToGodot(quad.UvRight - origin);
			_screenUvs[2] = Vec2DRendering.ToGodot(quad.UvMax - origin);
			_screenUvs[3] = Vec2DRendering.ToGodot(quad.UvBottom - origin);
			_material.SetShaderParameter(UvOriginParameter, Vec2DRendering.ToGodot(origin));
			_material.SetShaderParameter(OriginExcessParameter, (float)(origin.LengthSquared - 1.0));
		}
		else
		{
			// Ring mode uses a zero origin, whose excess is 0 − 1 = −1, so both parameters stay
			// consistent.
			_material.SetShaderParameter(UvOriginParameter, Vector2.Zero);
			_material.SetShaderParameter(OriginExcessParameter, -1f);
		}

		QueueRedraw();
	}

	private void RebuildGeometry()
	{
		for (var ring = 0; ring < Rings; ring++)
		{
			// The outer edge is pushed out so the polygon's flat sides, not only its corners, reach the extent.
			var radius = ring == 0
				? Rim * (1f - _inner)
				: (Rim + _extent) / Mathf.Cos(Mathf.Pi / Segments);
			for (var i = 0; i < Segments; i++)
			{
				var angle = Mathf.Tau * i / Segments;
				var index = ring * Segments + i;
				// Aspect squashes only the y position, while the UVs stay circular.
				_vertices[index] = new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius * _aspect);
				_uvs[index] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (radius / Rim);
				_colors[index] = _tint;
			}
		}

		QueueRedraw();
	}

	private static int[] BuildIndices()
	{
		// Each segment between two rings takes six indices, so two rings need 96 × 6 = 576.
		var indices = new int[(Rings - 1) * Segments * 6];
		var n = 0;
		for (var ring = 0; ring < Rings - 1; ring++)
		{
			var inner = ring * Segments;
			var outer = (ring + 1) * Segments;
			for (var i = 0; i < Segments; i++)
			{
				// This wraps the last segment back to vertex 0 so the ring closes.
				var next = (i + 1) % Segments;
				indices[n++] = inner + i;
				indices[n++] = outer + i;
				indices[n++] = outer + next;
				indices[n++] = inner + i;
				indices[n++] = outer + next;
				indices[n++] = inner + next;
			}
		}

		return indices;
	}
}
