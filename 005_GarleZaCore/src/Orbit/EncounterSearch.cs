using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>
/// A closest approach found over a parent frame: when it happened, where, and how close it came.
/// </summary>
public sealed class EncounterPrediction
{
	public required double EncounterTime { get; init; }

	/// <summary>
	/// The spacecraft's position on the transfer at that time, in the shared parent's frame.
	/// </summary>
	public required Vec2D EncounterPointParentFrame { get; init; }

	/// <summary>
	/// Spacecraft–target separation (<c>|Δr|</c>) at that instant.
	/// </summary>
	public required double MinDistance { get; init; }

	public required bool InSoi { get; init; }
}

/// <summary>
/// Where a transfer ellipse comes closest to a navigation target in a shared parent frame,
/// over one revolution after the burn.
/// </summary>
public static class EncounterSearch
{
	public const int CoarseSamples = 256;
	public const int FineIterations = 30;
	public const double TimeTolerance = 0.1;
	private const double HintBracketFraction = 0.06;
	private const double HintMargin = 0.2;

	/// <summary>
	/// Closest approach over one revolution after the burn, seeded by an optional hint;
	/// <c>null</c> when the transfer is not a closed ellipse.
	/// </summary>
	public static EncounterPrediction? Find(
		KeplerianElements transfer,
		NavTarget target,
		CelestialBody sharedParent,
		double burnAbsoluteTime,
		double? hintTTransfer = null,
		double? maxLookahead = null)
	{
		// Only a closed ellipse has a finite revolution to search.
		if (!transfer.IsElliptic)
		{
			return null;
		}

		double period = transfer.Period;
		if (!double.IsFinite(period) || period <= 0.0)
		{
			return null;
		}

		// A positive lookahead shorter than the revolution bounds the search to it.
		if (maxLookahead is > 0.0 and var limit) period = Math.Min(period, limit);

		// Refine around the caller's hint first, when it lies within one revolution.
		(double TTransfer, double MinimumDistance)? hinted = null;
		if (hintTTransfer.HasValue)
		{
			double hint = hintTTransfer.Value;
			// A hint outside [0, period] is ignored rather than clamped.
			if (hint >= 0.0 && hint <= period)
			{
				hinted = RefineAroundHint(transfer, target, sharedParent, burnAbsoluteTime, hint, period);
			}
		}

		// Coarse sweep over one revolution catches any closest approach the hint cannot reach.
		double bestTime = 0.0;
		double bestDistance = double.PositiveInfinity;
		// The loop is inclusive, so both 0 and the full period are sampled, giving 257 points.
		for (int k = 0; k <= CoarseSamples; k++)
		{
			double tTransfer = period * k / CoarseSamples;
			double distance = Separation(transfer, target, sharedParent, burnAbsoluteTime, tTransfer);
			if (distance < bestDistance)
			{
				bestDistance = distance;
				bestTime = tTransfer;
			}
		}

		// The refinement brackets one sample step on each side of the best point, clamped to the
		// revolution. A period of 25600 s gives 100 s steps, so the bracket is bestTime ± 100.
		double bracket = period / CoarseSamples;
		(double TTransfer, double MinimumDistance) fine = RefineBracket(
			transfer,
			target,
			sharedParent,
			burnAbsoluteTime,
			Math.Clamp(bestTime - bracket, 0.0, period),
			Math.Clamp(bestTime + bracket, 0.0, period));

		// Keep the hint's minimum unless the sweep comes clearly closer.
		(double TTransfer, double MinimumDistance) chosen = hinted is { } seed && fine.MinimumDistance > seed.MinimumDistance * (1.0 - HintMargin)
			? seed
			: fine;

		GarleZa.Core.Maths.Vec2D encounterPoint = OrbitSolver.StateAtTime(transfer, chosen.TTransfer).Position;

		return new()
		{
			EncounterTime = burnAbsoluteTime + chosen.TTransfer,
			EncounterPointParentFrame = encounterPoint,
			MinDistance = chosen.MinimumDistance,
			InSoi = chosen.MinimumDistance < target.InterceptRadius,
		};
	}

	private static double Separation(
		KeplerianElements transfer,
		NavTarget target,
		CelestialBody sharedParent,
		double burnAbsoluteTime,
		double tTransfer)
	{
		GarleZa.Core.Maths.Vec2D craft = OrbitSolver.StateAtTime(transfer, tTransfer).Position;
		double absoluteTime = burnAbsoluteTime + tTransfer;
		GarleZa.Core.Maths.Vec2D targetPos = target.PositionInFrame(sharedParent, absoluteTime);
		double dx = craft.X - targetPos.X;
		double dy = craft.Y - targetPos.Y;

		return Math.Sqrt(dx * dx + dy * dy);
	}

	// Closest approach in a window around the hint only; null when the hint lies outside one revolution.
	public static EncounterPrediction? Refine(
		KeplerianElements transfer,
		NavTarget target,
		CelestialBody sharedParent,
		double burnAbsoluteTime,
		double hintTTransfer)
	{
		if (!transfer.IsElliptic)
		{
			return null;
		}

		double period = transfer.Period;
		if (!double.IsFinite(period) || period <= 0.0 || hintTTransfer < 0.0 || hintTTransfer > period)
		{
			return null;
		}

		(double TTransfer, double MinimumDistance) closest = RefineAroundHint(transfer, target, sharedParent, burnAbsoluteTime, hintTTransfer, period);
		GarleZa.Core.Maths.Vec2D encounterPoint = OrbitSolver.StateAtTime(transfer, closest.TTransfer).Position;

		return new()
		{
			EncounterTime = burnAbsoluteTime + closest.TTransfer,
			EncounterPointParentFrame = encounterPoint,
			MinDistance = closest.MinimumDistance,
			InSoi = closest.MinimumDistance < target.InterceptRadius,
		};
	}

	private static (double TTransfer, double MinimumDistance) RefineAroundHint(
		KeplerianElements transfer,
		NavTarget target,
		CelestialBody sharedParent,
		double burnAbsoluteTime,
		double hint,
		double period)
	{
		// The window is 6% of the period on each side. A period of 10000 s gives a search of hint
		// ± 600 s.
		double window = period * HintBracketFraction;

		return RefineBracket(
			transfer,
			target,
			sharedParent,
			burnAbsoluteTime,
			Math.Clamp(hint - window, 0.0, period),
			Math.Clamp(hint + window, 0.0, period));
	}

	// Minimum of |Δr| over [lo, hi], refined down to the time tolerance.
	private static (double TTransfer, double MinimumDistance) RefineBracket(
		KeplerianElements transfer,
		NavTarget target,
		CelestialBody sharedParent,
		double burnAbsoluteTime,
		double lo,
		double hi)
	{
		return ClosestApproachRefiner.Minimize(
			new RelativeMotion(transfer, target, sharedParent, burnAbsoluteTime),
			lo,
			hi,
			FineIterations,
			TimeTolerance);
	}

	private readonly struct RelativeMotion(
		KeplerianElements transfer,
		NavTarget target,
		CelestialBody sharedParent,
		double burnAbsoluteTime) : IRelativeMotion
	{
		public void At(double tTransfer, out Vec2D offset, out Vec2D rate)
		{
			OrbitState craft = OrbitSolver.StateAtTime(transfer, tTransfer);
			// The craft is evaluated at time since the burn, while the target is evaluated at
			// absolute time.
			OrbitState goal = target.StateInFrame(sharedParent, burnAbsoluteTime + tTransfer);

			offset = craft.Position - goal.Position;
			rate = craft.Velocity - goal.Velocity;
		}
	}
}
