/*
 * Draws each plume site of a body's surface plume field as a scaled, rotated quad whose shader
 * receives every shape and light value. Update runs once per frame. It lists the sites through
 * PlumeLayout and keeps one Slot per site index. It smooths a simulation rate and each slot's
 * intensities, culls plumes that are too small or too far away, and creates nodes lazily, then
 * writes the transform and calls WriteFrame. ConfigureMaterial writes the uniforms that are fixed
 * per configuration and resets the cached per-frame values, so the next WriteFrame writes them all
 * again; after that, a value is written only when it moves.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>Draws a body's scripted surface plumes by handing shape, colour and motion to the shader and
/// leaving the work to the GPU. A plume is a tall narrow quad that hugs one point on the surface.</summary>
internal sealed class SurfacePlumeLayer
{
	internal const string ShaderPath = "res://assets/shaders/surface_plume.gdshader";
	/// <summary>
	/// Update's hot fissure looks use this shader instead of ShaderPath; ConfigureMaterial makes
	/// the choice.
	/// </summary>
	internal const string FountainShaderPath = "res://assets/shaders/surface_plume_fountain.gdshader";

	/// <summary>Below this the quad is under three pixels and is not drawn.</summary>
	internal const double MinHeightPx = 2.5;

	/// <summary>Plumes wider than this many view widths fade out, and are hidden at the end.</summary>
	internal const double HugeFadeStartViews = 5.0;
	/// <summary>
	/// Update hides a plume once its drawn height reaches this many view widths; the fade between 5
	/// and 10 is computed there.
	/// </summary>
	internal const double HugeFadeEndViews = 10.0;

	/// <summary>The drawn height range over which the shader's fine detail fades in.</summary>
	internal const double DetailHeightPx = 60.0;
	/// <summary>
	/// WriteFrame ramps detail between this and DetailHeightPx; for example, an effective height of
	/// 155 px gives SmoothUnit(95/190) = 0.5.
	/// </summary>
	internal const double FullDetailHeightPx = 250.0;

	internal const double IntensitySmoothingSeconds = 0.3;

	/// <summary>
	/// Spray is max(4000 / height, 0.6 · vent / height) · glow, clamped to 0.01..2; a 20 km plume
	/// with full glow gets 0.2.
	/// </summary>
	private const double HotSprayMetres = 4000.0;

	/// <summary>
	/// The knot rate is 1 / min(rise, 2.5), so a 10 s rise still shows 0.4 knots per second.
	/// </summary>
	private const double MaxKnotRiseSeconds = 2.5;

	/// <summary>
	/// A canopied look keeps at least this much pulse, scaled by canopy and by 1 − escape.
	/// </summary>
	private const float MinCanopyPulse = 0.3f;

	/// <summary>
	/// This is the amplitude of the rotation sway, in radians, for looks with nonzero drift.
	/// </summary>
	private const double SwayRad = 0.012;

	/// <summary>
	/// Sombrero ramps from 0 at a height/radius of 0.12 up to 1 at 0.06.
	/// </summary>
	private const double SmallUmbrellaShare = 0.12;

	/// <summary>
	/// A distant non-fissure plume sinks by at most this share of its height, and never below the
	/// terrain bound.
	/// </summary>
	private const double ClipDepthShare = 0.02;

	/// <summary>The range the light's floor is clamped to for the shadow.</summary>
	private const double MinShadowLight = 0.015;
	private const double MaxShadowLight = 0.05;

	/// <summary>
	/// A slot is hidden when the largest of its three smoothed intensities falls below this.
	/// </summary>
	private const float HiddenIntensity = 0.004f;

	/// <summary>
	/// Uniform names are built once as StringName, so each SetShaderParameter call reuses them.
	/// </summary>
	private static readonly StringName SnNoise = "noise_tex";
	private static readonly StringName SnDust = "dust_color";
	private static readonly StringName SnCanopy = "canopy_color";
	private static readonly StringName SnGlow = "glow_color";
	private static readonly StringName SnDeposit = "deposit_color";
	private static readonly StringName SnShape = "shape";
	private static readonly StringName SnLook = "look";
	private static readonly StringName SnMotion = "motion";
	private static readonly StringName SnFlow = "flow";
	private static readonly StringName SnBody = "body";
	private static readonly StringName SnSun = "sun";
	private static readonly StringName SnShade = "shade";
	private static readonly StringName SnState = "state";
	private static readonly StringName SnScatter = "scatter";
	private static readonly StringName SnFrame = "frame";
	private static readonly StringName SnView = "view";
	private static readonly StringName SnCharacter = "character";

	private static readonly LazyResource<Shader> ShaderResource = new(ShaderPath);
	private static readonly LazyResource<Shader> FountainShaderResource = new(FountainShaderPath);

	/// <summary>
	/// Plume nodes become children of this node, and positions are written relative to its
	/// Position.
	/// </summary>
	private readonly Node2D _host;
	private CelestialBody _body;
	private BodySurfacePlumes _field;
	/// <summary>
	/// Slot i serves site i; the list only grows, and surplus slots are hidden.
	/// </summary>
	private readonly List<Slot> _slots = new();

	/// <summary>The clock of the last frame, or NaN before one ran.</summary>
	private double _lastClock = double.NaN;

	/// <summary>Simulation seconds per realtime second, smoothed over frames.</summary>
	private double _simRate = 1.0;

	/// <summary>
	/// Both values describe the last Update, and HideAll resets them to zero.
	/// </summary>
	public int VisibleCount { get; private set; }
	/// <summary>
	/// This sums each plume's quad area in pixels, with each plume capped at half the squared view
	/// width.
	/// </summary>
	public double CoveredPixels { get; private set; }
	public double SimRate => _simRate;

	public SurfacePlumeLayer(Node2D host) { _host = host; }

	/// <summary>
	/// Nodes and slot configuration are kept, so a later Update can show them again without
	/// rebuilding.
	/// </summary>
	public void HideAll()
	{
		VisibleCount = 0;
		CoveredPixels = 0;
		foreach (Slot s in _slots) Hide(s);
	}

	/// <summary>
	/// A negative soloIndex means no solo; a solo or allActive forces full intensity instead of the
	/// scheduled sample.
	/// </summary>
	public void Update(CelestialBody body, GarleZa.Core.Maths.Vec2D bodyOffset, Vector2 camera,
		double zoom, double viewRadiusMetres, in BodyLightState light, double clock, double realDelta,
		bool allActive, int soloIndex)
	{
		var field = body.Appearance.SurfacePlumes;
		if (field == null || !field.IsDrawable) { HideAll(); return; }

		var sites = PlumeLayout.Sites(field);
		// A new body or field object, compared by reference, marks every slot unconfigured, so the
		// loop rebuilds rects and materials lazily.
		if (!ReferenceEquals(body, _body) || !ReferenceEquals(field, _field))
		{
			_body = body; _field = field;
			foreach (var old in _slots) old.Configured = false;
		}
		while (_slots.Count < sites.Count) _slots.Add(new Slot());

		// For example, 60 s of clock in 0.5 s of real time gives raw = 120 with weight min(1,
		// 0.5/0.3) = 1; at 60 fps the weight is about 0.056. The first frame and zero real time
		// skip this step.
		if (realDelta > 0 && double.IsFinite(_lastClock))
		{
			double raw = Math.Max(0, (clock - _lastClock) / realDelta);
			_simRate += (raw - _simRate) * Math.Min(1, realDelta / 0.3);
		}
		_lastClock = clock;

		// The same 0.3 s time constant is applied independent of frame rate: at 1/60 s, k = 1 −
		// e^(−0.056) ≈ 0.054.
		float smoothK = realDelta > 0 ? (float)(1.0 - Math.Exp(-realDelta / 0.3)) : 0f;

		int visible = 0;
		double covered = 0;
		Vector2 origin = _host.Position;

		for (int i = 0; i < _slots.Count; i++)
		{
			Slot slot = _slots[i];
			// A slot past the site count, or any slot other than the solo, is hidden.
			if (i >= sites.Count || (soloIndex >= 0 && i != soloIndex)) { Hide(slot); continue; }
			PlumeSite site = sites[i];
			if (!slot.Configured)
			{
				// Primed is cleared so intensities snap, and a NaN angle forces a surface radius
				// lookup. The material is configured here only if it already exists; otherwise
				// this happens when the node is created.
				slot.Site = site; ComputeRect(slot, body);
				slot.Primed = false; slot.CachedAngle = double.NaN;
				if (slot.Material != null) ConfigureMaterial(slot, body);
				slot.Configured = true;
			}

			var look = site.Look;
			if (!look.IsDrawable) { Hide(slot); continue; }

			// A roaming site follows the clock, but after a blurred sample it falls back to its
			// fixed angle.
			double angle = (site.Roams && !slot.Blurred) ? site.AngleAt(clock) : site.AngleRad;
			if (angle != slot.CachedAngle || body.TerrainVersion != slot.CachedTerrain)
			{
				// A roaming site that has moved is unprimed, so it takes new intensities directly
				// instead of fading from its old place.
				if (site.Roams && !double.IsNaN(slot.CachedAngle) && angle != slot.CachedAngle)
					slot.Primed = false;
				slot.CachedAngle = angle;
				slot.CachedTerrain = body.TerrainVersion;
				slot.SurfaceRadius = body.SurfaceRadiusAt(angle);
				slot.ClipDepthMetres = body.Terrain.MaxAbsHeightUpperBound;
			}
			double cos = Math.Cos(angle), sin = Math.Sin(angle);
			double crestRadius = slot.SurfaceRadius;
			double wx = bodyOffset.X + cos * crestRadius;
			double wy = bodyOffset.Y + sin * crestRadius;
			double dx = wx - camera.X, dy = wy - camera.Y;

			// The base sinks as the camera moves away: swell runs from 0 at 0.3 heights of
			// distance to 1 at 0.8. A 10 km plume seen from 8 km sinks by min(clip depth, 200 m).
			if (!look.IsHotFissure)
			{
				double swell = SmoothUnit((Math.Sqrt(dx * dx + dy * dy) / look.HeightMetres - 0.3) / 0.5);
				if (swell > 0)
				{
					double rise = swell * Math.Min(slot.ClipDepthMetres, ClipDepthShare * look.HeightMetres);
					crestRadius -= rise;
					wx -= cos * rise;
					wy -= sin * rise;
				}
			}

			double height = look.HeightMetres;
			// Extent is in plume heights, so multiplying by height gives the reach in metres
			// beyond the view radius.
			double reach = viewRadiusMetres + slot.Extent * height;
			if (height * zoom < MinHeightPx || dx * dx + dy * dy > reach * reach)
			{
				slot.Primed = false;
				Hide(slot);
				continue;
			}

			slot.Blurred = false;

			float strength, lastRise, prevRise, heightShare;
			// Solo or all-active shows every phase at full strength and full height.
			if (allActive || soloIndex >= 0)
			{
				strength = lastRise = prevRise = 1f;
				heightShare = 1f;
			}
			else
			{
				var s = PlumeDisplay.Sample(site, clock, _simRate);
				strength = s.Now; lastRise = s.OneRiseAgo; prevRise = s.TwoRisesAgo;
				heightShare = s.Strength;
				slot.Blurred = s.Blurred;
			}

			// With zero real time, the values are taken directly from the sample rather than
			// smoothed.
			if (!slot.Primed || smoothK <= 0f)
			{
				// A priming frame has no previous value to fade from.
				if (!slot.Primed || realDelta <= 0) { slot.I0 = strength; slot.I1 = lastRise; slot.I2 = prevRise; }
				slot.Primed = true;
			}
			else
			{
				slot.I0 += (strength - slot.I0) * smoothK;
				slot.I1 += (lastRise - slot.I1) * smoothK;
				slot.I2 += (prevRise - slot.I2) * smoothK;
			}
			// The plume stays visible while any of now, one rise ago or two rises ago still shows.
			float level = Math.Max(slot.I0, Math.Max(slot.I1, slot.I2));
			if (level < HiddenIntensity) { Hide(slot); continue; }

			// The displayed height runs from half at level 0 to full at level 1; a level of 0.5
			// gives 0.75.
			double albedo = 0.5 + 0.5 * SmoothUnit(level);
			double displayed = look.HeightMetres * heightShare * albedo;
			double drawnPx = displayed * zoom;
			// This is a ratio: drawn height over the view width in pixels, with the width floored
			// at 1 px.
			double widthFillPx = drawnPx / Math.Max(2.0 * viewRadiusMetres * zoom, 1.0);
			// The negated comparison also hides a NaN height.
			if (!(drawnPx >= MinHeightPx) || widthFillPx >= HugeFadeEndViews) { Hide(slot); continue; }
			// Alpha fades in from 2.5 to 5 px and out from 5 to 10 view widths; a 3.75 px plume
			// gets 0.5.
			double outOfPlace = SmoothUnit((drawnPx - 2.5) / 2.5) * (1.0 - SmoothUnit((widthFillPx - 5.0) / 5.0));

			// A node and material are created the first time a slot is shown, and the material is
			// configured then.
			if (slot.Node == null)
			{
				slot.Node = new SurfacePlumeVisual { ShowBehindParent = true, Visible = false };
				slot.Material = new ShaderMaterial();
				slot.Node.Material = slot.Material;
				ConfigureMaterial(slot, body);
				_host.AddChild(slot.Node);
				KeepUnderGround(slot.Node);
			}

			var node = slot.Node;
			node.SetRect(slot.Rect);

			// Adding π/2 turns the quad's local up axis to point outward along the surface normal,
			// plus the site's tilt.
			double shapeRotation = angle + Math.PI / 2 + site.TiltRad;
			// The sway runs on the visual clock, not the simulation clock; the Key mod 97 phase
			// keeps neighbouring plumes out of step.
			double rotation = look.DriftMetres != 0
				? shapeRotation + SwayRad * Math.Sin(VisualClock.ElapsedSeconds * 0.9 + site.Key % 97) : shapeRotation;
			var p = new Vector2((float)(wx - origin.X), (float)(wy - origin.Y));
			// Node properties are written only when they change.
			if (slot.Position != p) node.Position = slot.Position = p;
			if (slot.Rotation != (float)rotation) node.Rotation = slot.Rotation = (float)rotation;
			var sc = new Vector2((float)displayed, (float)displayed);
			if (slot.Scale != sc) node.Scale = slot.Scale = sc;
			// Alpha is quantised to 1/128 steps, so tiny changes do not rewrite Modulate every
			// frame.
			var tint = new Color(1, 1, 1, Mathf.Round((float)outOfPlace * 128.0f) / 128.0f);
			if (slot.Tint != tint) node.Modulate = slot.Tint = tint;
			if (!slot.Shown) node.Visible = slot.Shown = true;

			// Quad space is scaled by the displayed height, so the body radius is passed in those
			// units.
			WriteFrame(slot, shapeRotation, crestRadius / displayed, light, drawnPx);
			visible++;
			double ex = 2.0 * viewRadiusMetres * zoom;
			// The rect is in height units, so multiplying by drawnPx² gives its area in pixels.
			covered += Math.Min(slot.Rect.Size.X * slot.Rect.Size.Y * drawnPx * drawnPx, 0.5 * ex * ex);
		}

		VisibleCount = visible;
		CoveredPixels = covered;
	}

	/// <summary>The canvas draws in child order, so a plume created after the planet would sit on top of its
	/// disc; the plume is moved in front of the first planet child.</summary>
	private void KeepUnderGround(SurfacePlumeVisual node)
	{
		// The loop stops at the first WaterPlanetVisual child. If there is none, the node keeps
		// its place; it is moved only when it sits after that child.
		for (int i = _host.GetChildCount(), c = 0; c < i; c++)
		{
			if (_host.GetChild(c) is not WaterPlanetVisual) continue;
			if (c < node.GetIndex()) _host.MoveChild(node, c);
			return;
		}
	}

	/// <summary>Cubic smoothstep over 0..1.</summary>
	private static double SmoothUnit(double x)
	{
		x = Math.Clamp(x, 0d, 1d);
		return x * x * (3d - 2d * x);
	}

	private static void Hide(Slot slot)
	{
		// Shown only becomes true after a node exists, so an unshown slot with no node returns
		// here.
		if (!slot.Shown) return;
		slot.Shown = false;
		slot.Node.Visible = false;
	}

	/// <summary>Sizes the quad so the column, its spread and its sway all sit inside it, and reaches far enough
	/// below the ground that the rock's own shadow still covers whatever stands above the rim.</summary>
	private static void ComputeRect(Slot slot, CelestialBody body)
	{
		// The extents are in plume heights, with the vent at the origin.
		var q = PlumeQuadExtent.For(slot.Site.Look);
		SetRect(slot, body, q.Left, q.Right, q.Top);
	}

	private static void SetRect(Slot slot, CelestialBody body, double left, double right, double top)
	{
		double h = slot.Site.Look.HeightMetres;
		// The body is a circle of radius R/h whose centre lies ir below the vent, rotated by the
		// tilt. With no tilt the centre is (0, −ir) and the circle's top passes through the
		// origin.
		double ir = body.Radius / h, phix = slot.Site.TiltRad;
		double cx = -ir * Math.Sin(-phix), cy = -ir * Math.Cos(phix);
		double bottom = Math.Min(GroundAt(left, cx, cy, ir), GroundAt(right, cx, cy, ir));

		// The bottom is taken from the lower of the two edge grounds and never lies above the
		// vent, with a 0.06-height margin; Rect2 flips y into Godot's downward axis.
		bottom = Math.Min(bottom, 0.0) - 0.06;
		slot.Rect = new Rect2((float)left, (float)(-top), (float)(right - left), (float)(top - bottom));

		double ex = Math.Max(-left, right), ey = Math.Max(top, -bottom);
		// Extent is the distance from the vent to the farthest corner, and Update uses it for
		// distance culling.
		slot.Extent = Math.Sqrt(ex * ex + ey * ey);
	}

	private static double GroundAt(double x, double cx, double cy, double r)
	{
		double u = x - cx;
		// Beyond the circle's width, the centre's height is used as the lowest ground.
		return !(u * u >= r * r) ? cy + Math.Sqrt(r * r - u * u) : cy;
	}

	private static void ConfigureMaterial(Slot slot, CelestialBody body)
	{
		var m = slot.Material;
		var site = slot.Site;
		var look = site.Look;
		double height = look.HeightMetres;

		// The fissure is a different taper with its own ground glow, so it has its own shader rather than a
		// switch threaded through the column's maths.
		var shader = look.IsHotFissure ? FountainShaderResource.Value : ShaderResource.Value;
		if (!ReferenceEquals(m.Shader, shader)) m.Shader = shader;
		m.SetShaderParameter(SnNoise, SurfacePlumeNoise.Texture);
		var f = slot.Rect;
		// The frame is handed over with y flipped back to point up, matching the y-up quad space.
		m.SetShaderParameter(SnFrame, new Vector4(f.Position.X, -f.Position.Y, f.End.X, -f.End.Y));

		m.SetShaderParameter(SnDust, PlanetVisual.ColorFromAARRGGBB(look.Color));
		m.SetShaderParameter(SnCanopy, PlanetVisual.ColorFromAARRGGBB(look.CanopyColor));
		m.SetShaderParameter(SnGlow, PlanetVisual.ColorFromAARRGGBB(look.GlowColor));
		m.SetShaderParameter(SnDeposit, PlanetVisual.ColorFromAARRGGBB(look.DepositColor));

		// The spread is floored so that 1/spread in WriteFrame stays finite.
		double tan = Math.Max(Math.Tan(look.SpreadHalfAngleRad), 0.001);
		double core = 2.0 * Math.Sin(2.0 * look.SpreadHalfAngleRad) + look.VentWidthMetres * 0.25 / height;
		m.SetShaderParameter(SnShape, new Vector4(
			(float)tan, (float)(look.VentWidthMetres * 0.5 / height),
			(float)(look.DriftMetres / height), (float)core));

		// Glow scales with half the vent width in heights, capped at 1; it damps deposit,
		// filaments and pulse.
		float ventRad = (float)Math.Min(look.VentWidthMetres * 0.5 / height, 1);
		float glow = Unit(look.Glow) * ventRad;
		float sombrero = (float)SmoothUnit((SmallUmbrellaShare - height / body.Radius) / 0.06);
		float canopy = Unit(look.Canopy);
		// For example, canopy 0.9 with sombrero 1 loses min(0.64, 0.5) and drops to 0.4; a canopy
		// above 0.4 never drops below 0.4 here.
		canopy -= Math.Min(sombrero * 1.6f * Math.Max(canopy - 0.5f, 0f), Math.Max(canopy - 0.4f, 0f));
		m.SetShaderParameter(SnLook, new Vector4(
			Unit(look.Opacity), canopy, Unit(look.Glow), Unit(look.Deposit) * (1f - glow)));

		float filaments = Unit(look.Filaments) * (1f - 0.8f * glow) * (1f - 0.4f * sombrero * Unit(look.Canopy));
		float pulse = Math.Max(Unit(look.Pulse), MinCanopyPulse * Unit(look.Canopy) * (1f - Unit(look.Escape)));
		m.SetShaderParameter(SnMotion, new Vector4(
			filaments, Unit(look.Turbulence), Unit(look.Escape), pulse * (1f - 0.8f * glow)));

		double rise = Math.Clamp(look.RiseSeconds, 0.5, 120.0);
		// The hashed phase offset lies in 0..64 and is fixed per site key.
		float offset = (float)(PlumeHash.Unit(site.Key, 24301) * 64.0);
		double spray = Math.Clamp(
			Math.Max(HotSprayMetres / height, 0.6 * look.VentWidthMetres / height) * Unit(look.Glow), 0.01, 2.0);
		double knotRate = 1.0 / Math.Min(rise, MaxKnotRiseSeconds);
		m.SetShaderParameter(SnFlow, new Vector4((float)(1.0 / rise), offset, (float)spray, (float)knotRate));

		ulong seed = site.Key;
		// Wide runs from 0 at 5% of the body radius to 1 at 10%, and it removes raggedness from
		// tall plumes.
		double wide = SmoothUnit((height / body.Radius - 0.05) / 0.05);
		double ragged = Math.Clamp(1f - look.Canopy, 0f, 1f) * (0.4 + 0.5 * PlumeHash.Unit(seed, 49181)) * (1.0 - wide);
		m.SetShaderParameter(SnCharacter, new Vector4(
			(float)((PlumeHash.Unit(seed, 42465) * 2.0 - 1.0) * 0.8),
			RibFactor(look, PlumeHash.Unit(seed, 33205)),
			(float)((PlumeHash.Unit(seed, 30485) * 2.0 - 1.0) * 0.8),
			(float)ragged));

		// Forces every per-frame uniform to be written again on the next frame.
		slot.Body = slot.Sun = slot.Shade = slot.State = new Vector4(float.NaN, 0f, 0f, 0f);
		slot.Scatter = new Vector2(float.NaN, 0f);
		slot.View = new Vector4(float.NaN, 0f, 0f, 0f);
		slot.TanSpread = tan;
	}

	/// <summary>
	/// The result lies in 0.7..1.4, but a vent more than twice as wide as tall is capped. At aspect
	/// 4 with u = 1, that gives min(1.4, 0.833).
	/// </summary>
	private static float RibFactor(PlumeLook look, double u)
	{
		double rib = 0.7 + 0.7 * u;
		double aspect = look.VentWidthMetres / look.HeightMetres;
		if (aspect > 2.0) rib = Math.Min(rib, 1.0 / (0.3 * aspect) * (0.85 + 0.15 * u));
		return (float)rib;
	}

	/// <summary>
	/// NaN and infinity map to 0.
	/// </summary>
	private static float Unit(float v) => float.IsFinite(v) ? Math.Clamp(v, 0f, 1f) : 0f;

	/// <summary>Per-frame uniforms: the body's disc in quad space, the light, the fade state and the view
	/// scale. Each is written only when it moved.</summary>
	private static void WriteFrame(Slot slot, double rotation, double radius, in BodyLightState light, double heightPx)
	{
		var m = slot.Material;
		double cos = Math.Cos(rotation), sin = Math.Sin(rotation);
		double bearing = rotation - Math.PI / 2 - slot.Site.TiltRad;
		// The bearing equals the site angle, so b points from the crest toward the body centre.
		// Rotating by −rotation and flipping y puts an untilted body at (0, −radius).
		double bx = -Math.Cos(bearing) * radius, by = -Math.Sin(bearing) * radius;
		double cx = bx * cos + by * sin;
		double cy = -(-bx * sin + by * cos);
		double softness = light.Enabled ? Math.Max(light.Softness, 0.01) : 0.01;
		var body = new Vector4((float)cx, (float)cy, (float)radius,
			(float)Math.Max(radius * radius * softness, 0.2 * radius));
		bool fissure = slot.Site.Look.IsHotFissure;

		Vector4 sun, shade;
		Vector2 scatter;
		if (fissure)
		{
			// Fissures keep their cached values and never write sun, shade or scatter.
			sun = slot.Sun;
			shade = slot.Shade;
			scatter = slot.Scatter;
		}
		else if (light.Enabled)
		{
			double lx = Math.Cos(light.AngleRad), ly = Math.Sin(light.AngleRad);
			double sx = lx * cos + ly * sin;
			double sy = -(-lx * sin + ly * cos);
			// This projects the body centre along and across the light direction in quad space.
			double along = cx * sx + cy * sy;
			double across = cx * sy - cy * sx;
			sun = new Vector4((float)sx, (float)sy, (float)along, (float)across);
			float floor = (float)Math.Clamp(light.Floor, MinShadowLight, MaxShadowLight);
			double edge = Math.Max(softness * 0.5, 0.1 / radius);
			// The x component is negative when the light line through the quad origin crosses the
			// body disc.
			shade = new Vector4((float)(across * across - radius * radius), (float)edge, floor,
				(float)Math.Max(light.Strength, (double)floor));
			// This is the dot product of the plume's outward axis with the light direction. Back
			// scatter reaches 1 at facing ≤ −0.45 and 0 at ≥ 0.35, so scatter.x spans 0.7..1.9
			// when escape is 0.
			double facing = Math.Sin(rotation) * lx - Math.Cos(rotation) * ly;
			double back = SmoothUnit((0.35 - facing) / 0.8);
			float escape = Unit(slot.Site.Look.Escape);
			scatter = new Vector2((float)(0.7 - 0.4 * escape + (1.2 + 0.8 * escape) * back),
				(float)(0.8 * SmoothUnit((0.2 - facing) / 0.8)));
		}
		else
		{
			// These are fixed values: the sun lies straight up the quad axis, with its along term
			// 1000 heights beyond the disc.
			sun = new Vector4(0f, 1f, (float)(-radius - 1000.0), 0f);
			shade = new Vector4(1e6f, 0.05f, 0f, 1f);
			scatter = new Vector2(1f, 0f);
		}

		var look = slot.Site.Look;
		// Drift and vent width raise the effective height. Rounding to 0.01 makes the detail move
		// in steps that the state threshold can ignore.
		float detail = (float)Math.Round(SmoothUnit((heightPx * (1.0 + 0.25 * Math.Abs(look.DriftMetres) / look.HeightMetres
			+ 0.25 * look.VentWidthMetres / look.HeightMetres) - DetailHeightPx) / (FullDetailHeightPx - DetailHeightPx)), 2);
		var state = new Vector4(slot.I0, slot.I1, slot.I2, detail);

		if (Moved(body, slot.Body, 1e-5f))
		{
			slot.Body = body;
			m.SetShaderParameter(SnBody, body);
		}
		if (!fissure && Moved(sun, slot.Sun, 1e-5f))
		{
			slot.Sun = sun;
			m.SetShaderParameter(SnSun, sun);
		}
		if (!fissure && Moved(shade, slot.Shade, 1e-5f))
		{
			slot.Shade = shade;
			m.SetShaderParameter(SnShade, shade);
		}
		// Intensities use a looser threshold than the geometric uniforms.
		if (Moved(state, slot.State, 1f / 512f))
		{
			slot.State = state;
			m.SetShaderParameter(SnState, state);
		}

		// Keeps the written height while it stays within 2% of the drawn one.
		float px = Math.Abs(heightPx * slot.View.X - 1.0) < 0.02 ? 1f / slot.View.X : (float)heightPx;
		float grain = (float)(0.8 + 0.2 * PlumeHash.Unit(slot.Site.Key, 45083));
		// The floor is 8 px with drift, otherwise 4..10 px by escape; divided by px, it gives a
		// minimum width in heights, such as 0.04 at 100 px.
		double minWidth = Math.Abs(look.DriftMetres) > 0 ? 8.0 : 4.0 + 6.0 * Unit(look.Escape);
		double spread = Math.Max(slot.TanSpread * (1.0 + 1.2 * Unit(look.Escape)), minWidth / px);
		var view = new Vector4(1f / px, grain, (float)spread, (float)(1.0 / spread));
		// An exact comparison is enough here because px only changes past the 2% band.
		if (view != slot.View)
		{
			slot.View = view;
			m.SetShaderParameter(SnView, view);
		}

		if (!fissure)
		{
			if (!(Math.Abs(scatter.X - slot.Scatter.X) <= 0.001f) || !(Math.Abs(scatter.Y - slot.Scatter.Y) <= 0.001f))
			{
				slot.Scatter = scatter;
				m.SetShaderParameter(SnScatter, scatter);
			}
		}
	}

	/// <summary>
	/// A single moved component is enough to rewrite the whole vector.
	/// </summary>
	private static bool Moved(Vector4 now, Vector4 written, float eps) =>
		!Close(now.X, written.X, eps) || !Close(now.Y, written.Y, eps)
		|| !Close(now.Z, written.Z, eps) || !Close(now.W, written.W, eps);
	/// <summary>Relative for large values, absolute near zero.</summary>
	private static bool Close(float a, float b, float eps) => Math.Abs(a - b) <= eps * (1f + Math.Abs(a));

	/// <summary>
	/// This is the state of one site: node, material, geometry in heights, smoothed intensities
	/// I0..I2, and the last written uniforms and transform.
	/// </summary>
	private sealed class Slot
	{
		public SurfacePlumeVisual Node;
		public ShaderMaterial Material;
		public PlumeSite Site;
		public Rect2 Rect;
		public double Extent;
		public double SurfaceRadius;
		public double ClipDepthMetres;
		public bool Primed;
		public bool Blurred;
		public bool Shown;
		public float I0;
		public float I1;
		public float I2;
		public Vector4 Body;
		public Vector4 Sun;
		public Vector4 Shade;
		public Vector4 State;
		public Vector2 Scatter;
		public Vector4 View;
		public double TanSpread;
		public bool Configured;
		public double CachedAngle = double.NaN;
		public int CachedTerrain = -1;
		/// <summary>
		/// NaN never equals, so the first frame a slot is shown writes every transform property.
		/// </summary>
		public Vector2 Position = new(float.NaN, 0f);
		public float Rotation = float.NaN;
		public Vector2 Scale = new(float.NaN, 0f);
		public Color Tint = new(float.NaN, 0f, 0f, 0f);
	}
}
