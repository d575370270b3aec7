using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket;

/// <summary>
/// Size families and the rungs they hold: one per (id, variantKey) pair,
/// so a tank's two geometries resize apart.
/// </summary>
public static class PartSizeFamilies
{
	/// <summary>
	/// Any ResizeAxis other than "height" resizes along width.
	/// </summary>
	private static double Axis(PartDef def) =>
		def.ResizeAxis == "height" ? def.Height : def.Width;

	private static double Cross(PartDef def) =>
		def.ResizeAxis == "height" ? def.Width : def.Height;

	public static int StepOf(PartDef def) =>
		PartSizeLadder.NearestStep(Axis(def));

	/// <summary>
	/// Distance of the resize dimension from its nearest ladder diameter; 0 when exactly on a rung.
	/// </summary>
	public static double StepOffset(PartDef def)
		=> System.Math.Abs(Axis(def) - PartSizeLadder.DiametersMetres[StepOf(def)]);

	/// <summary>
	/// Rank of this rung among buildable parts of the same family and
	/// variant at the same size: how many have a smaller cross-section.
	/// 0 is the slenderest.
	/// </summary>
	public static int LineOf(IReadOnlyList<PartDef> parts, PartDef def)
	{
		double axis = Axis(def);
		double cross = Cross(def);
		int shifted = 0;
		foreach (PartDef other in parts)
		{
			// Sizes within 1e-8 count as equal, so float noise does not split one size.
			if (other.Id != def.Id || other.VariantKey != def.VariantKey
				|| !other.Buildable || System.Math.Abs(Axis(other) - axis) > 1e-8)
				continue;
			if (Cross(other) < cross - 1e-8)
				shifted++;
		}
		return shifted;
	}

	/// <summary>
	/// Whether this family resizes: it has authored sizes, or a sibling
	/// of the same id and variant differs in outline.
	/// </summary>
	public static bool HoldsRung(IReadOnlyList<PartDef> parts, PartDef def)
	{
		if (def.Sizes.Count > 0)
			return true;
		foreach (PartDef other in parts)
		{
			if (other.Id != def.Id || other.VariantKey != def.VariantKey)
				continue;
			if (System.Math.Abs(other.Width - def.Width) > 1e-8
				|| System.Math.Abs(other.Height - def.Height) > 1e-8)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Rung of this family nearest <paramref name="wantedStep"/>, on the
	/// axis that resizes, eligible ones only when filtered. Ties go
	/// down; -1 when nothing qualifies.
	/// </summary>
	public static int ResolveStep(IReadOnlyList<PartDef> parts,
		string familyId, int wantedStep, System.Func<PartDef, bool> eligible = null,
		string variantKey = null)
	{
		int best = -1;
		foreach (PartDef other in parts)
		{
			// A null variantKey matches only parts whose VariantKey is also null.
			if (other.Id != familyId || other.VariantKey != variantKey || !other.Buildable)
				continue;
			if (eligible != null && !eligible(other))
				continue;
			int step = StepOf(other);
			// Ties between rungs equally far from wantedStep go to the lower step.
			if (best < 0 || System.Math.Abs(step - wantedStep) < System.Math.Abs(best - wantedStep)
				|| (System.Math.Abs(step - wantedStep) == System.Math.Abs(best - wantedStep) && step < best))
				best = step;
		}
		return best;
	}

	/// <summary>
	/// Next rung in the widening direction (+1) or narrowing (-1) along
	/// the resizing axis. Among rungs of the same size, the closest shape
	/// wins: the same Height when PreserveHeightOnResize is set, otherwise
	/// the same aspect ratio, then the shorter part.
	/// null when direction is 0 or nothing lies beyond the current size.
	/// </summary>
	public static PartDef Neighbour(IReadOnlyList<PartDef> parts,
		PartDef current, int direction,
		System.Func<PartDef, bool> eligible = null)
	{
		if (direction == 0)
			return null;
		// The log of the height-to-width ratio makes 2:1 and 1:2 equally far from 1:1.
		double Match(PartDef candidate) => current.PreserveHeightOnResize
			? System.Math.Abs(candidate.Height - current.Height)
			: System.Math.Abs(System.Math.Log(candidate.Height / candidate.Width)
				- System.Math.Log(current.Height / current.Width));
		PartDef best = null;
		double curAxis = Axis(current);
		foreach (PartDef other in parts)
		{
			if (other.Id != current.Id || other.VariantKey != current.VariantKey || !other.Buildable)
				continue;
			if (eligible != null && !eligible(other))
				continue;
			double size = Axis(other);
			// Sizes within 1e-8 of the current size are never a neighbour in either direction.
			if (direction > 0 ? size <= curAxis + 1e-8 : size >= curAxis - 1e-8)
				continue;
			// The closest size along the resize axis wins; the shape match
			// breaks ties.
			if (best == null || System.Math.Abs(size - curAxis) < System.Math.Abs(Axis(best) - curAxis) - 1e-8
				|| (System.Math.Abs(size - Axis(best)) < 1e-8
					&& (Match(other) < Match(best) - 1e-8
						|| (System.Math.Abs(Match(other) - Match(best)) < 1e-8 && other.Height < best.Height))))
				best = other;
		}
		return best;
	}
}
