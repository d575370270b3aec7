using Godot;

namespace GarleZa.UI;

/// <summary>
/// A light body glyph in the body's own style: planets get an atmosphere ring, stars a
/// radiant disc, black holes a dark core with a bright rim, and the larger structures
/// (galaxies, nebulae, clusters, voids, walls) a simple shape of glows and dots.
/// </summary>
public sealed partial class UiBodyDot : Control
{
	/// <summary>Which glyph to draw.</summary>
	public enum HaloKind
	{
		None,
		Atmosphere,
		Star,
		BlackHole,
		WhiteDwarf,
		BrownDwarf,
		NeutronStar,
		Comet,
		SpiralGalaxy,
		EllipticalGalaxy,
		IrregularGalaxy,
		Nebula,
		PlanetaryNebula,
		DarkNebula,
		OpenCluster,
		GlobularCluster,
		GalaxyGroup,
		GalaxyCluster,
		Supercluster,
		Attractor,
		CosmicVoid,
		CosmicWall,
	}

	public Color Tint;
	public HaloKind Halo = HaloKind.None;
	/// <summary>
	/// The glyph's second hue, used by the galaxy, nebula, cluster and cosmic-structure
	/// kinds. Plain <c>Colors.White</c> by default.
	/// </summary>
	public Color Secondary = Colors.White;

	private const string CometKind = "comet";
	private const int Segments = 32;
	private const float BeamAngle = -0.5f;
	private const float BeamReach = 2.1f;
	private const float BeamWidth = 0.26f;
	private const float BeamAlpha = 0.85f;
	private const float TailReach = 2.6f;
	private const float TailWidth = 0.62f;
	private const float TailAlpha = 0.6f;
	private const float DiscTilt = -0.45f;
	private const float DiscSquash = 0.42f;
	private const float ClusterStarRadius = 0.2f;
	private const int VoidRimStars = 12;
	private const int WallStars = 7;
	private const float WallTilt = -0.55f;

	private static readonly (float at, float alpha, float opacity)[] AtmosphereStops =
	{
		(0, 1, 1f), (0.62f, 1, 1f), (0.95f, 1, 0.55f), (1.35f, 1, 0.2f), (1.85f, 1, 0f),
	};
	private static readonly (float at, float alpha, float opacity)[] StarStops =
	{
		(0, 0, 1f), (0.3f, 0.25f, 1f), (0.6f, 0.85f, 0.9f), (1, 1, 0.45f), (1.6f, 1, 0f),
	};
	// White at the core, blending to the tint and fading out — tighter than a regular
	// star's gradation.
	private static readonly (float at, float alpha, float opacity)[] WhiteDwarfStops =
	{
		(0, 0, 1f), (0.38f, 0.1f, 1f), (0.58f, 0.55f, 0.75f), (0.85f, 1, 0.25f), (1.25f, 1, 0f),
	};
	// Mostly tint over a black base — no bright core stop, just a dim disc that fades out.
	private static readonly (float at, float alpha, float opacity)[] BrownDwarfStops =
	{
		(0, 0.7f, 1f), (0.45f, 0.85f, 1f), (0.75f, 1, 0.6f), (1.1f, 1, 0.22f), (1.5f, 1, 0f),
	};
	// A brighter, tighter core than WhiteDwarfStops, fading to nothing by ~1.05; the two
	// beams are drawn separately.
	private static readonly (float at, float alpha, float opacity)[] NeutronStarStops =
	{
		(0, 0, 1f), (0.22f, 0.15f, 1f), (0.4f, 0.7f, 0.7f), (0.7f, 1, 0.22f), (1.05f, 1, 0f),
	};
	private static readonly (float at, float alpha, float opacity)[] CometStops =
	{
		// A nucleus fading out toward the tail.
		(0, 0.35f, 1f), (0.45f, 1, 1f), (0.7f, 1, 0.55f), (1.1f, 1, 0f),
	};
	// The comet's tail points up and to the left.
	private static readonly Vector2 TailDirection = new Vector2(-1, -0.75f).Normalized();
	// A soft tinted glow fading to nothing.
	private static readonly (float at, float alpha, float opacity)[] GlowStops =
	{
		(0, 1, 0.85f), (0.5f, 1, 0.5f), (1, 1, 0.15f), (1.4f, 1, 0f),
	};
	// A near-white core fading to transparent.
	private static readonly (float at, float alpha, float opacity)[] CoreStops =
	{
		(0, 0.35f, 1f), (0.4f, 1, 0.85f), (1, 1, 0f),
	};
	private static readonly (float at, float alpha, float opacity)[] ShellStops =
	{
		(0, 1, 0.12f), (0.45f, 1, 0.3f), (0.72f, 1, 0.95f), (0.95f, 1, 0.45f), (1.3f, 1, 0f),
	};
	private static readonly Vector2[] OpenClusterStars =
	{
		new(-0.75f, -0.35f), new(0.55f, -0.7f), new(0.05f, 0.1f),
		new(0.85f, 0.35f), new(-0.4f, 0.75f), new(0.3f, 0.95f),
	};
	// Dots in a loose ring around the globular cluster's core.
	private static readonly Vector2[] GlobularClusterStars =
	{
		new(-1.05f, -0.15f), new(-0.55f, -0.85f), new(0.35f, -1f),
		new(1f, -0.4f), new(1.05f, 0.45f), new(0.4f, 1f),
		new(-0.45f, 0.95f), new(-1f, 0.55f),
	};
	// A small scatter of galaxies — a few members, the smallest named grouping.
	private static readonly (Vector2 offset, float scale)[] GroupGalaxies =
	{
		(new Vector2(-0.6f, 0.25f), 0.55f), (new Vector2(0.5f, -0.45f), 0.48f), (new Vector2(0.35f, 0.65f), 0.36f),
	};
	// A denser scatter around a central dominant galaxy with several smaller ones —
	// ClusterGalaxies.
	private static readonly (Vector2 offset, float scale)[] ClusterGalaxies =
	{
		(Vector2.Zero, 0.45f), (new Vector2(-0.7f, -0.35f), 0.32f), (new Vector2(0.65f, -0.5f), 0.3f), (new Vector2(0.75f, 0.45f), 0.28f),
		(new Vector2(-0.25f, 0.8f), 0.3f), (new Vector2(-0.85f, 0.45f), 0.24f), (new Vector2(0.15f, -0.9f), 0.24f),
	};
	// A sparse web of loosely connected groups — two passes over the same handful of
	// knots: thin filament lines first, then the bright node glows on top.
	private static readonly Vector2[] SuperclusterKnots =
	{
		new(-0.9f, 0.55f), new(-0.15f, -0.2f), new(0.85f, -0.65f), new(0.6f, 0.8f),
	};
	// Over a black base: the core stays black and opaque, blending into a bright tinted
	// rim that fades out.
	private static readonly (float at, float alpha, float opacity)[] BlackHoleStops =
	{
		(0, 0, 1f), (0.42f, 0, 1f), (0.72f, 1, 1f), (1, 1, 0.55f), (1.6f, 1, 0f),
	};

	/// <summary>
	/// Matching is exact and case-sensitive. Any other string, including a different casing or
	/// null, falls to default and returns null.
	/// </summary>
	public static HaloKind? HaloOfKind(string kind)
	{
		switch (kind)
		{
			case "white dwarf":
				return HaloKind.WhiteDwarf;
			case "brown dwarf":
				return HaloKind.BrownDwarf;
			case "neutron star":
				return HaloKind.NeutronStar;
			case CometKind:
				return HaloKind.Comet;
			default:
				return null;
		}
	}

	public override void _Draw()
	{
		// Half the smaller side, so the glyph stays round in a non-square cell. Stops with an "at"
		// above 1 paint past this radius, outside the control's rect.
		float radius = Mathf.Min(Size.X, Size.Y) * 0.5f;
		Vector2 centre = Size * 0.5f;
		switch (Halo)
		{
			case HaloKind.Atmosphere:
				DrawRadial(centre, radius, AtmosphereStops);
				break;
			case HaloKind.Star:
				DrawRadial(centre, radius, StarStops);
				break;
			case HaloKind.BlackHole:
				DrawRadial(centre, radius, BlackHoleStops, baseColor: Colors.Black);
				break;
			case HaloKind.WhiteDwarf:
				DrawRadial(centre, radius, WhiteDwarfStops);
				break;
			case HaloKind.BrownDwarf:
				DrawRadial(centre, radius, BrownDwarfStops, baseColor: Colors.Black);
				break;
			case HaloKind.NeutronStar:
				// Unit vector for BeamAngle -0.5 rad, about (-0.48, -0.88), which tilts up and to
				// the left with y pointing down. The second beam takes the opposite direction.
				Vector2 beamTop = new(Mathf.Sin(BeamAngle), -Mathf.Cos(BeamAngle));
				// Beams go first so the disc drawn after covers their bases. At radius 16 each
				// beam reaches 33.6 px and is 4.16 px wide.
				DrawStreak(centre, beamTop, radius * BeamReach, radius * BeamWidth, BeamAlpha);
				DrawStreak(centre, -beamTop, radius * BeamReach, radius * BeamWidth, BeamAlpha);
				DrawRadial(centre, radius, NeutronStarStops);
				break;
			case HaloKind.Comet:
				// The tail goes under the nucleus for the same reason as the neutron-star beams.
				DrawStreak(centre, TailDirection, radius * TailReach, radius * TailWidth, TailAlpha);
				DrawRadial(centre, radius, CometStops);
				break;
			case HaloKind.SpiralGalaxy:
				// A thin, tilted spiral disc with a brighter core over it.
				DrawOval(centre, radius * 1.55f, DiscSquash, DiscTilt, GlowStops, Secondary);
				DrawRadial(centre, radius * 0.8f, CoreStops);
				break;
			case HaloKind.EllipticalGalaxy:
				// A round, flatter oval with a smaller core.
				DrawOval(centre, radius * 1.3f, 0.75f, -0.27f, GlowStops, Tint);
				DrawRadial(centre, radius * 0.7f, CoreStops);
				break;
			case HaloKind.IrregularGalaxy:
				// No clean shape — overlapping offset blobs, the second colour on the
				// two outer ones.
				DrawRadial(centre + new Vector2(-0.4f, 0.2f) * radius, radius * 0.95f, GlowStops, tint: Secondary);
				DrawRadial(centre + new Vector2(0.5f, -0.3f) * radius, radius * 0.75f, GlowStops, tint: Secondary);
				DrawRadial(centre + new Vector2(0.1f, 0.05f) * radius, radius * 0.5f, CoreStops);
				break;
			case HaloKind.Nebula:
				// Wispy overlapping clouds around a core in the second colour.
				DrawRadial(centre + new Vector2(DiscTilt, 0.25f) * radius, radius * 1.05f, GlowStops);
				DrawRadial(centre + new Vector2(0.5f, -0.1f) * radius, radius * 0.95f, GlowStops);
				DrawRadial(centre + new Vector2(-0.05f, -0.5f) * radius, radius * 0.8f, GlowStops);
				// A core of 0.6 radius.
				DrawRadial(centre, radius * TailAlpha, CoreStops, tint: Secondary);
				break;
			case HaloKind.PlanetaryNebula:
				// A hollow shell with the dying star, in the second colour, in the middle.
				DrawRadial(centre, radius * 1.35f, ShellStops);
				DrawRadial(centre, radius * 0.55f, CoreStops, tint: Secondary);
				break;
			case HaloKind.DarkNebula:
				// A shell in the second colour with opaque black blobs drawn over it.
				DrawRadial(centre, radius * 1.45f, ShellStops, tint: Secondary);
				DrawRadial(centre + new Vector2(-0.2f, 0.1f) * radius, radius * 1.05f, GlowStops, baseColor: Colors.Black);
				DrawRadial(centre + new Vector2(0.35f, -0.15f) * radius, radius * 0.8f, GlowStops, baseColor: Colors.Black);
				break;
			case HaloKind.OpenCluster:
				// A loose sparkle of stars in a soft haze.
				DrawRadial(centre, radius * 1.4f, GlowStops, tint: AppTheme.WithA(Tint, 0.35f));
				DrawStars(centre, radius, OpenClusterStars);
				break;
			case HaloKind.GlobularCluster:
				// A spherical haze of dots around one packed core.
				DrawRadial(centre, radius * 1.15f, GlowStops);
				DrawStars(centre, radius, GlobularClusterStars);
				DrawRadial(centre, radius * TailAlpha, CoreStops);
				break;
			case HaloKind.GalaxyGroup:
				// A handful of galaxies, each a dim, tilted disc with its own little core.
				DrawGalaxies(centre, radius, GroupGalaxies);
				break;
			case HaloKind.GalaxyCluster:
				// The same, denser, around a shared haze.
				DrawRadial(centre, radius * 1.45f, GlowStops, tint: AppTheme.WithA(Secondary, 0.45f));
				DrawGalaxies(centre, radius, ClusterGalaxies);
				break;
			case HaloKind.Supercluster:
				// Filament lines under node glows.
				Color fil = AppTheme.WithA(Secondary, 0.55f);
				// Clamped to at least 1 px so tiny cells still show the filaments.
				float lineWidth = Mathf.Max(1, radius * 0.12f);
				// Joins consecutive knots only, so four knots give three lines and the path is not
				// closed.
				for (int i = 0; i < SuperclusterKnots.Length - 1; i++)
					DrawLine(centre + SuperclusterKnots[i] * radius, centre + SuperclusterKnots[i + 1] * radius, fil, lineWidth, antialiased: true);
				for (int i = 0; i < SuperclusterKnots.Length; i++)
				{
					DrawRadial(centre + SuperclusterKnots[i] * radius, radius * 0.55f, GlowStops, tint: Secondary);
					DrawRadial(centre + SuperclusterKnots[i] * radius, radius * 0.3f, CoreStops);
				}
				break;
			case HaloKind.Attractor:
				// A ring of bright dashes pointing inward at a common centre.
				const int ticks = 6;
				for (int i = 0; i < ticks; i++)
				{
					// The 0.3 rad offset keeps the ticks off the axes.
					float angle = 2 * Mathf.Pi * i / ticks + 0.3f;
					Vector2 outward = new(Mathf.Cos(angle), Mathf.Sin(angle));
					Vector2 tip = centre + outward * radius * 1.15f;
					// Each dash starts bright at the tip, 1.15 radii out, and fades inward over
					// 0.55 radii. It ends 0.6 radii from the centre.
					DrawStreak(tip, -outward, radius * 0.55f, radius * 0.3f, alpha: 0.7f);
					DrawCircle(tip, radius * ClusterStarRadius, Colors.White.Lerp(Tint, 0.4f), antialiased: true);
				}
				DrawRadial(centre, radius * 0.9f, GlowStops);
				DrawRadial(centre, radius * 0.5f, CoreStops);
				break;
			case HaloKind.CosmicVoid:
				// A dark disc ringed by stars.
				DrawRadial(centre, radius, GlowStops, baseColor: Colors.Black, tint: Colors.Black);
				for (int i = 0; i < VoidRimStars; i++)
				{
					float angle = 2 * Mathf.Pi * i / VoidRimStars;
					// Rim distance wobbles between 0.98 and 1.22 radii, so the ring is not
					// perfectly even.
					float dist = 1.1f + 0.12f * Mathf.Sin(i * 2.3f);
					Vector2 star = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius * dist;
					// Dot radius works out to 0.17 of radius. Every third star (4 of 12) takes
					// Tint, the rest Secondary.
					DrawCircle(star, radius * ClusterStarRadius * BeamAlpha, i % 3 == 0 ? Tint : Secondary, antialiased: true);
				}
				break;
			case HaloKind.CosmicWall:
				// A thin, tilted sheet with members strung along it.
				Vector2 axis = new(Mathf.Cos(WallTilt), Mathf.Sin(WallTilt));
				DrawOval(centre, radius * 1.6f, 0.28f, WallTilt, GlowStops, AppTheme.WithA(Secondary, 0.5f));
				for (int i = 0; i < WallStars; i++)
				{
					// Spreads the stars evenly from -1.3 to +1.3 radii along the axis. WallStars
					// must be above 1, or the divisor is zero.
					float along = (i / (float)(WallStars - 1) - 0.5f) * TailReach;
					// Perpendicular to the axis, up to 0.18 radii, so the members don't sit on a
					// straight line.
					Vector2 wobble = new Vector2(-axis.Y, axis.X) * (0.18f * Mathf.Sin(i * 1.9f));
					Vector2 pos = centre + (axis * along + wobble) * radius;
					DrawCircle(pos, radius * ClusterStarRadius * 0.9f, i % 2 == 0 ? Tint : Colors.White.Lerp(Secondary, 0.5f), antialiased: true);
				}
				break;
			default:
				// Covers None: a plain tinted disc filling the radius.
				DrawCircle(centre, radius, Tint, antialiased: true);
				break;
		}
	}

	// A rotated, squashed glow (SpiralGalaxy/EllipticalGalaxy) drawn through a canvas
	// transform.
	private void DrawOval(Vector2 centre, float radius, float squash, float tilt, (float at, float alpha, float opacity)[] stops, Color tint)
	{
		// Rotation tilt, scale (1, squash), no skew, origin at centre. Everything drawn until the
		// reset is in this rotated, squashed frame.
		DrawSetTransformMatrix(new Transform2D(tilt, new Vector2(1, squash), 0, centre));
		DrawRadial(Vector2.Zero, radius, stops, tint: tint);
		// Resetting to identity rather than to a saved transform means DrawOval cannot be nested
		// inside another transformed draw. Without the reset, every later draw in _Draw would
		// inherit the tilt.
		DrawSetTransformMatrix(Transform2D.Identity);
	}

	// A few tilted little galaxies scattered over the cell — each galaxy gets its own
	// offset, size and tilt.
	private void DrawGalaxies(Vector2 centre, float radius, (Vector2 offset, float scale)[] galaxies)
	{
		for (int i = 0; i < galaxies.Length; i++)
		{
			(Vector2 offset, float scale) = galaxies[i];
			// Tilt is fixed per index, so a redraw gives the same layout. Index 0 gets DiscTilt,
			// -0.45 rad.
			float tilt = DiscTilt + 0.9f * Mathf.Sin(i * 1.7f);
			DrawOval(centre + offset * radius, radius * scale * 1.5f, 0.52f, tilt, GlowStops, Secondary);
			DrawRadial(centre + offset * radius, radius * scale * 0.75f, CoreStops);
		}
	}

	private void DrawStars(Vector2 centre, float radius, Vector2[] offsets)
	{
		Color starColor = Colors.White.Lerp(Tint, 0.4f);
		foreach (Vector2 offset in offsets)
		{
			Vector2 position = centre + offset * radius;
			// A faint halo twice the star's size at 25% Tint alpha, drawn first so the star sits
			// on top.
			DrawCircle(position, radius * ClusterStarRadius * 2f, AppTheme.WithA(Tint, 0.25f), antialiased: true);
			DrawCircle(position, radius * ClusterStarRadius, starColor, antialiased: true);
		}
	}

	// Concentric rings from the centre out, each ring taking its colour and opacity from
	// `stops`, built into one triangle mesh. baseColor defaults to white, tint to Tint.
	private void DrawRadial(Vector2 centre, float radius, (float at, float alpha, float opacity)[] stops, Color? baseColor = null, Color? tint = null)
	{
		Color from = baseColor ?? Colors.White;
		Color to = tint ?? Tint;
		// The tint's own alpha scales every stop's opacity. An unset Tint field is a default Color
		// with zero alpha, so gradients that fall back to Tint draw nothing.
		float alpha = to.A;
		// stops needs at least two entries. With one, the index array size goes negative and
		// allocation throws.
		int rings = stops.Length - 1;
		Vector2[] points = new Vector2[1 + rings * Segments];
		Color[] colors = new Color[points.Length];
		// A fan of Segments triangles to the first ring, plus two triangles per segment between
		// each later pair of rings. AtmosphereStops: 5 stops give 4 rings, 129 points and 96 +
		// 3·192 = 672 indices.
		int[] indices = new int[Segments * 3 + (rings - 1) * Segments * 6];

		// The first stop always sits at the centre point, so its "at" is never used.
		points[0] = centre;
		colors[0] = StopColor(from, to, alpha, stops[0]);
		for (int ring = 0; ring < rings; ring++)
		{
			(float at, float alpha, float opacity) stop = stops[ring + 1];
			Color ringColor = StopColor(from, to, alpha, stop);
			for (int s = 0; s < Segments; s++)
			{
				float angle = Mathf.Tau * s / Segments;
				int index = 1 + ring * Segments + s;
				points[index] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius * stop.at;
				colors[index] = ringColor;
			}
		}

		int n = 0;
		for (int s = 0; s < Segments; s++)
		{
			indices[n++] = 0;
			indices[n++] = 1 + s;
			// The modulo wraps the last segment back to point 0 of the ring, closing the circle.
			indices[n++] = 1 + (s + 1) % Segments;
		}
		for (int ring = 1; ring < rings; ring++)
		{
			int inner = 1 + (ring - 1) * Segments;
			int outer = 1 + ring * Segments;
			for (int s = 0; s < Segments; s++)
			{
				int next = (s + 1) % Segments;
				indices[n++] = inner + s;
				indices[n++] = outer + s;
				indices[n++] = outer + next;
				indices[n++] = inner + s;
				indices[n++] = outer + next;
				indices[n++] = inner + next;
			}
		}

		// Goes straight to the RenderingServer with one per-vertex-coloured triangle array, rather
		// than one draw call per ring.
		RenderingServer.CanvasItemAddTriangleArray(GetCanvasItem(), indices, points, colors);
	}

	// A single triangle from a bright base across the centre to a transparent tip.
	private void DrawStreak(Vector2 centre, Vector2 direction, float reach, float width, float alpha)
	{
		// Half the width either side of centre, perpendicular to direction. direction must be unit
		// length for reach to be in pixels.
		Vector2 side = new Vector2(-direction.Y, direction.X) * (width / 2f);
		Color bright = AppTheme.WithA(Colors.White.Lerp(Tint, 0.5f), alpha);
		Color dim = AppTheme.WithA(Tint, 0f);
		DrawPolygon(new[] { centre + side, centre + direction * reach, centre - side }, new[] { bright, dim, bright });
	}

	private static Color StopColor(Color from, Color to, float alpha, (float at, float alpha, float opacity) stop)
	{
		// stop.alpha is the blend position from base toward tint, not a transparency. stop.opacity
		// times the tint's alpha gives the final A.
		return AppTheme.WithA(from.Lerp(to, stop.alpha), stop.opacity * alpha);
	}
}
