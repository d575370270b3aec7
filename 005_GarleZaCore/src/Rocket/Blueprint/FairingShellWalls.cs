using System;
using System.Collections.Generic;

using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// The inner-wall strips of a hollow fairing shell, one <see cref="WallThicknessMetres"/> thick
/// along its outline. These are the strips the renderers paint over, so the wall reads solid
/// while the open mouth and the interior stay hollow.
/// </summary>
public static class FairingShellWalls
{
	/// <summary>Shell wall thickness, metres.</summary>
	public const double WallThicknessMetres = 0.1;

	/// <summary>
	/// An end edge at least this fraction of the shell's width wide is an open mouth and gets no
	/// wall. The wall is also never thicker than this fraction of the shell's full width.
	/// </summary>
	public const double OpenEndMinWidthFraction = 0.25;

	private const double EdgeEpsilon = 1e-6;

	/// <summary>
	/// How far inward from an edge's midpoint it is probed against the other outlines. An edge
	/// whose inside lies within another outline is shared with it and gets no wall.
	/// </summary>
	private const double InteriorProbeMetres = 1e-4;

	/// <summary>
	/// Strips of wall for the shells: one per outline edge, clipped to its outline. Edges on a half
	/// shell's cut side, wide open ends and edges shared with another outline get none.
	/// </summary>
	public static List<Vec2D[]> Bands(IReadOnlyList<IReadOnlyList<Vec2D>> outlines, double width,
	                                  double height, bool half)
	{
		List<Vec2D[]> result = new List<Vec2D[]>();
		// A shell with no width or height gets no strips.
		if (width <= 0 || height <= 0)
		{
			return result;
		}
		// A half shell's width is one half, so the cap uses the full shell. A half 0.3 wide gives
		// 0.6 and a wall of min(0.1, 0.15) = 0.1. A full shell 0.2 wide gets 0.05.
		double outerWidth = half ? width * 2: width;
		double wall = Math.Min(WallThicknessMetres, outerWidth * OpenEndMinWidthFraction);
		double halfWidth = width * 0.5;
		double halfHeight = height * 0.5;

		List<Vec2D[]> outers = new List<Vec2D[]>(outlines.Count);
		foreach (IReadOnlyList<Vec2D> outline in outlines)
		{
			if (outline.Count >= 3)
			{
				// Rings under three points are dropped. The rest are made counter-clockwise, which
				// the normal below, Contains and Clip rely on.
				outers.Add(CounterClockwise(outline));
			}
		}
		for (int index = 0; index < outers.Count; index++)
		{
			Vec2D[] outer = outers[index];
			for (int i = 0; i < outer.Length; i++)
			{
				Vec2D a = outer[i];
				Vec2D b = outer[(i + 1) % outer.Length];
				Vec2D edge = b - a;
				double length = edge.Length;
				if (length <= EdgeEpsilon)
				{
					continue;
				}
				// An edge with both ends at x = width / 2 is a half shell's cut side, which stays
				// open.
				if (half && a.X >= halfWidth - EdgeEpsilon && b.X >= halfWidth - EdgeEpsilon)
				{
					continue;
				}
				bool openEnd = a.Y <= -halfHeight + EdgeEpsilon && b.Y <= -halfHeight + EdgeEpsilon
					|| a.Y >= halfHeight - EdgeEpsilon && b.Y >= halfHeight - EdgeEpsilon;
				// Only flat edges on the top or bottom line count as ends. One spanning a quarter
				// of the width or more is a mouth.
				if (openEnd && Math.Abs(edge.X) >= OpenEndMinWidthFraction * width)
				{
					continue;
				}
				// For a counter-clockwise ring, (dy, -dx) points out of the outline. The probe
				// lands just past the edge, and subtracting this vector below pushes the strip
				// into the shell.
				Vec2D inward = new Vec2D(edge.Y / length, -edge.X / length);
				Vec2D probe = (a + b) * 0.5 + inward * InteriorProbeMetres;
				if (InsideAnyOther(outers, index, probe))
				{
					continue;
				}
				Vec2D[] strip = Clip(new[] { a, b, b - inward * wall, a - inward * wall }, outer);
				// A positive area means the strip still winds counter-clockwise, and slivers left
				// by clipping are dropped.
				if (strip.Length >= 3 && SignedArea(strip) > 1e-9)
				{
					result.Add(strip);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// True when <paramref name="point"/> is strictly inside some ring other than
	/// <paramref name="self"/>.
	/// </summary>
	private static bool InsideAnyOther(List<Vec2D[]> polys, int self, Vec2D point)
	{
		for (int other = 0; other < polys.Count; other++)
		{
			if (other != self && Contains(polys[other], point))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>True when <paramref name="point"/> is strictly inside a convex counter-clockwise ring.</summary>
	private static bool Contains(Vec2D[] ccw, Vec2D point)
	{
		for (int i = 0; i < ccw.Length; i++)
		{
			Vec2D p2 = ccw[i];
			Vec2D p3 = ccw[(i + 1) % ccw.Length];
			// A point on an edge counts as outside, so a probe landing on another outline's edge
			// leaves the wall in place.
			if (Side(p2, p3, point) <= 0)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>Sutherland-Hodgman: <paramref name="subject"/> kept where it is left of the counter-clockwise <paramref name="clipCcw"/> edges.</summary>
	private static Vec2D[] Clip(Vec2D[] subject, Vec2D[] clipCcw)
	{
		List<Vec2D> output = new List<Vec2D>(subject);
		for (int e = 0; e < clipCcw.Length && output.Count > 0; e++)
		{
			Vec2D p2 = clipCcw[e];
			Vec2D p3 = clipCcw[(e + 1) % clipCcw.Length];
			List<Vec2D> input = output;
			output = new List<Vec2D>(input.Count + 2);
			for (int i = 0; i < input.Count; i++)
			{
				Vec2D cur = input[i];
				Vec2D next = input[(i + 1) % input.Count];
				double sc = Side(p2, p3, cur);
				double sn = Side(p2, p3, next);
				if (sc >= 0)
				{
					output.Add(cur);
				}
				// A crossing is added only when the ends lie strictly on opposite sides, so sc -
				// sn is never zero.
				if ((sc > 0 && sn < 0) || (sc < 0 && sn > 0))
				{
					double t = sc / (sc - sn);
					output.Add(cur + (next - cur) * t);
				}
			}
		}
		return WithoutRepeats(output);
	}

	private static Vec2D[] WithoutRepeats(List<Vec2D> points)
	{
		List<Vec2D> result = new List<Vec2D>(points.Count);
		foreach (Vec2D point in points)
		{
			if (result.Count == 0 || (point - result[^1]).LengthSquared > 1e-18)
			{
				result.Add(point);
			}
		}
		// The ring closes on itself, so a last point equal to the first is removed as well.
		while (result.Count > 1 && (result[0] - result[^1]).LengthSquared <= 1e-18)
		{
			result.RemoveAt(result.Count - 1);
		}
		return result.ToArray();
	}

	private static double Side(Vec2D a, Vec2D b, Vec2D p) =>
		(b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

	private static Vec2D[] CounterClockwise(IReadOnlyList<Vec2D> points)
	{
		Vec2D[] result = new Vec2D[points.Count];
		for (int i = 0; i < points.Count; i++)
		{
			result[i] = points[i];
		}
		if (SignedArea(result) < 0)
		{
			Array.Reverse(result);
		}
		return result;
	}

	private static double SignedArea(IReadOnlyList<Vec2D> points)
	{
		double sum = 0;
		for (int i = 0; i < points.Count; i++)
		{
			Vec2D a = points[i];
			Vec2D b = points[(i + 1) % points.Count];
			sum += a.X * b.Y - b.X * a.Y;
		}
		return sum * 0.5;
	}
}
