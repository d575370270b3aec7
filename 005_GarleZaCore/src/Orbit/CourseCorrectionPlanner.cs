/*
 * Plans one scalar corrective burn on a path that misses its target, in one of two ways.
 * PlanEscape covers a path that leaves the primary's sphere of influence and scores each burn by
 * walking patched conics to the target. PlanCoast covers a bound ellipse and scores each burn by
 * how close the new ellipse passes the target. Both sample burn times evenly across a window and
 * hand each time, with a cost struct, to CorrectionScan.BestAt to scan burn speeds in both senses.
 * They keep the cheapest candidate and reject any cost not under 1e15. They then rebuild the
 * post-burn orbit and check it again before returning a prediction flagged as a course correction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

internal static class CourseCorrectionPlanner
{
	/// <summary>
	/// Escape search grid: 12 burn times, each scanning 24 speeds per sense, up to the larger of
	/// half the exit speed or 20 m/s scaled by the system's orbital speed factor.
	/// </summary>
	private const int EscapeTimeSamples = 12;
	private const int EscapeSpeedSamplesPerSense = 24;
	private const double MaximumExitSpeedFraction = 0.5;
	private const double FullScaleMinimumEscapeSearchMetersPerSecond = 20.0;
	/// <summary>
	/// Coast search grid: 10 burn times and 16 speeds per sense, capped at the larger of a tenth of
	/// the current speed or 2 m/s scaled the same way.
	/// </summary>
	private const int CoastTimeSamples = 10;
	private const int CoastSpeedSamplesPerSense = 16;
	private const double CoastMaximumSpeedFraction = 0.1;
	private const double FullScaleMinimumCoastSearchMetersPerSecond = 2.0;
	private const double CoastLatestShare = 0.8;
	internal const double NowPassShare = 0.02;

	internal static BodyInterceptPrediction? PlanEscape(
		KeplerianElements path,
		CelestialBody primary,
		CelestialBody target,
		double evalTime,
		IEnumerable<CelestialBody> candidates,
		GravityParameters gravity,
		CancellationToken cancellationToken = default)
	{
		// An escape needs a parent to escape into, so a root primary yields no plan.
		if (!path.IsDrawable || primary.Parent is null)
		{
			return null;
		}

		PatchedConicsPrediction? exit = PatchedConicsPredictor.PredictExit(path, primary, evalTime, gravity);
		if (exit is null)
		{
			return null;
		}

		// The negated comparison also rejects a NaN exit time, not only a zero or negative offset.
		double breakAtOffset = exit.ExitEvalTime - evalTime;
		if (!(breakAtOffset > 0.0))
		{
			return null;
		}

		double lead = CorrectionScan.Lead(breakAtOffset);
		double earliest = evalTime + lead;
		// Clamping keeps the window from inverting when the exit is closer than two leads, so
		// every sample then falls at the earliest time.
		double latest = Math.Max(earliest, exit.ExitEvalTime - lead);
		double primaryMu = gravity.Mu(primary);
		// The search ceiling scales with the speed at the exit point, not the current speed. For
		// example, 3000 m/s at exit with a scale factor of 1 gives max(1500, 20) = 1500 m/s.
		double speed = OrbitSolver.StateAtTime(path, breakAtOffset).Velocity.Length;
		double maximum = Math.Max(
			MaximumExitSpeedFraction * speed,
			FullScaleMinimumEscapeSearchMetersPerSecond * primary.SystemScale.OrbitalSpeedFactor);
		// The candidates are enumerated once into a list here, because every cost evaluation walks
		// the same bodies many times.
		List<CelestialBody> bodies = new(candidates);
		// Starting from infinite cost lets any finite candidate replace it, while NaN costs never
		// do because the comparison is false.
		CorrectionScan.Candidate best = new(double.NaN, 0.0, double.PositiveInfinity);

		for (int sample = 0; sample < EscapeTimeSamples; sample++)
		{
			double time = CorrectionScan.BurnTime(earliest, latest, sample, EscapeTimeSamples);
			CorrectionScan.Candidate candidate = CorrectionScan.BestAt(
				new EscapeCost(path, primary, target, evalTime, time, bodies, gravity),
				time,
				maximum,
				EscapeSpeedSamplesPerSense,
				cancellationToken);
			if (candidate.Cost < best.Cost)
			{
				best = candidate;
			}
		}

		// EscapeCost gives stable hits their arrival cost and burns on a discontinuity 1e12 plus
		// that cost, so anything at or above 1e15, or infinite, counts as no usable burn.
		if (!(best.Cost < 1e15))
		{
			return null;
		}

		OrbitState state = OrbitSolver.StateAtTime(path, best.Time - evalTime);
		if (CorrectionScan.AfterBurn(state.Velocity, best.DeltaV) is not Vec2D velocity)
		{
			return null;
		}

		// The chosen burn is walked again, this time collecting its legs in a list, because the
		// scans walk without recording and the transfer leg is read from this chain.
		List<PatchedConicsChain.WalkLeg> chain = [];
		PatchedConicsChain.WalkResult result = PatchedConicsChain.Walk(
			state.Position, velocity, primary, best.Time, target, bodies, chain, gravity);
		if (!result.ReachedTarget)
		{
			return null;
		}

		KeplerianElements? current = OrbitSolver.FromStateVector(state.Position, velocity, primaryMu);
		if (current is null)
		{
			return null;
		}

		(KeplerianElements? transfer, double arrivalAnomaly) = ParentLeg(chain, primary, result.ClosestApproachEvalTime);

		// The walk only reports that the target was reached and when, so the encounter point is
		// left at zero, the miss at zero, and InSoi is set true.
		return new BodyInterceptPrediction
		{
			BurnTime = best.Time,
			BurnPosition = state.Position,
			EncounterTime = result.ClosestApproachEvalTime,
			EncounterPosition = Vec2D.Zero,
			TargetPosition = target.PositionAtTime(result.ClosestApproachEvalTime),
			MissDistance = 0.0,
			InSoi = true,
			BurnDeltaV = best.DeltaV,
			Objective = EscapeObjective(current, velocity.Length, state.Position.Length, primaryMu),
			ProxyBodyId = primary.Id,
			TransferOrbit = transfer,
			TransferArrivalTrueAnomaly = arrivalAnomaly,
			IsCourseCorrection = true,
		};
	}

	/// <summary>
	/// A correction made on the current orbit around <paramref name="primary"/>, before the pass that
	/// was missed, so the new bound orbit passes well inside <paramref name="target"/>'s intercept
	/// radius; null when no along-track burn in the window does.
	/// </summary>
	internal static BodyInterceptPrediction? PlanCoast(
		KeplerianElements path,
		CelestialBody primary,
		CelestialBody target,
		double evalTime,
		IEnumerable<CelestialBody> candidates,
		GravityParameters gravity,
		CancellationToken cancellationToken = default)
	{
		if (!path.IsElliptic || !path.IsDrawable)
		{
			return null;
		}

		NavTarget aim = NavTarget.Body(target);
		// With no encounter on the current ellipse, passTime is NaN and the window falls back to
		// one period. For example, evalTime 100 and a pass at 1100 give a span of 0.8 × 1000 =
		// 800.
		double passTime = EncounterSearch.Find(path, aim, primary, evalTime)?.EncounterTime ?? double.NaN;
		// Burns land before the share of the way to the pass, or within one revolution without one.
		double span = double.IsFinite(passTime) && passTime > evalTime ? CoastLatestShare * (passTime - evalTime) : path.Period;
		if (!(span > 0.0))
		{
			return null;
		}

		double earliest = evalTime + CorrectionScan.Lead(span);
		double latest = Math.Max(earliest, evalTime + span);
		// The speed ceiling uses the speed now (offset 0), unlike the escape planner, which uses
		// the speed at exit.
		double speed = OrbitSolver.StateAtTime(path, 0).Velocity.Length;
		double maximum = Math.Max(
			CoastMaximumSpeedFraction * speed,
			FullScaleMinimumCoastSearchMetersPerSecond * primary.SystemScale.OrbitalSpeedFactor);
		CorrectionScan.Candidate best = new(double.NaN, 0.0, double.PositiveInfinity);
		for (int sample = 0; sample < CoastTimeSamples; sample++)
		{
			double time = CorrectionScan.BurnTime(earliest, latest, sample, CoastTimeSamples);
			CorrectionScan.Candidate candidate = CorrectionScan.BestAt(
				new CoastCost(path, primary, aim, evalTime, time, passTime, gravity),
				time, maximum, CoastSpeedSamplesPerSense, cancellationToken);
			if (candidate.Cost < best.Cost)
			{
				best = candidate;
			}
		}

		// Only a burn that passes inside half the intercept radius (cost under 1e15) is proposed.
		if (!(best.Cost < 1e15))
		{
			return null;
		}

		OrbitState state = OrbitSolver.StateAtTime(path, best.Time - evalTime);
		if (CorrectionScan.AfterBurn(state.Velocity, best.DeltaV) is not Vec2D velocity
			|| OrbitSolver.FromStateVector(state.Position, velocity, gravity.Mu(primary)) is not { IsElliptic: true } after)
		{
			return null;
		}

		// A pass still ahead of the burn is refined within ±6% of the new period around it. When
		// Refine finds nothing, or there is no such pass, the whole revolution after the burn is
		// searched.
		EncounterPrediction? on = (double.IsFinite(passTime) && passTime > best.Time
			? EncounterSearch.Refine(after, aim, primary, best.Time, passTime - best.Time)
			: null) ?? EncounterSearch.Find(after, aim, primary, best.Time);
		if (on is null)
		{
			return null;
		}

		return new BodyInterceptPrediction
		{
			BurnTime = best.Time,
			BurnPosition = state.Position,
			EncounterTime = on.EncounterTime,
			EncounterPosition = on.EncounterPointParentFrame,
			TargetPosition = aim.PositionInFrame(primary, on.EncounterTime),
			MissDistance = on.MinDistance,
			InSoi = on.InSoi,
			BurnDeltaV = best.DeltaV,
			Objective = BurnObjective.ApsisRadius(CorrectionScan.MovedApsis(after, state.Position.Length)),
			TransferOrbit = after,
			TransferArrivalTrueAnomaly = OrbitSolver.TrueAnomalyAt(after, on.EncounterPointParentFrame),
			IsCourseCorrection = true,
		};
	}

	/// <summary>The escape walk's objective: the exit's apoapsis, or — at an escape speed — its
	/// hyperbolic excess speed.</summary>
	internal static BurnObjective EscapeObjective(
		KeplerianElements after,
		double speed,
		double radius,
		double mu)
	{
		// The excess speed is the square root of v² − 2μ/r. For example, v² = 9 and 2μ/r = 5 give
		// 2, and a result below zero from rounding is clamped to 0.
		return after.IsElliptic
			? BurnObjective.ApsisRadius(after.ApoapsisRadius)
			: BurnObjective.HyperbolicExcess(Math.Sqrt(Math.Max(0.0, speed * speed - 2.0 * mu / radius)));
	}

	// First candidate, cheapest first, whose walk reaches the arrival body; null when none does.
	private static (CorrectionScan.Candidate Candidate, PatchedConicsChain.WalkResult Result)? FirstOnTheWalkedPath(
		KeplerianElements path,
		CelestialBody primary,
		CelestialBody arrival,
		double evalTime,
		Span<CorrectionScan.Candidate> found,
		List<CelestialBody> bodies,
		GravityParameters gravity)
	{
		// Sorting ascending by cost means the first candidate whose walk reaches the arrival body
		// is the cheapest one that does.
		found.Sort(static (a, b) => a.Cost.CompareTo(b.Cost));
		foreach (CorrectionScan.Candidate candidate in found)
		{
			// The loop ends at the first candidate whose cost is not under 1e15.
			if (!(candidate.Cost < 1e15))
			{
				break;
			}

			OrbitState state = OrbitSolver.StateAtTime(path, candidate.Time - evalTime);
			if (CorrectionScan.AfterBurn(state.Velocity, candidate.DeltaV) is not Vec2D velocity)
			{
				continue;
			}

			PatchedConicsChain.WalkResult walked = PatchedConicsChain.Walk(
				state.Position, velocity, primary, candidate.Time, arrival, bodies, null, gravity);
			if (walked.ReachedTarget)
			{
				return (candidate, walked);
			}
		}

		return null;
	}

	/// <summary>The first walked leg around the primary's parent: its ellipse, and its true anomaly
	/// at the arrival time; no orbit when no leg is there.</summary>
	internal static (KeplerianElements? Orbit, double TrueAnomaly) ParentLeg(
		List<PatchedConicsChain.WalkLeg> legs,
		CelestialBody primary,
		double arrivalTime)
	{
		foreach (PatchedConicsChain.WalkLeg leg in legs)
		{
			// Only the first leg around the primary's parent is used; later legs around it are
			// ignored.
			if (leg.Primary == primary.Parent)
			{
				// The arrival time is turned into an offset from the leg's own epoch before
				// sampling the leg's ellipse.
				Vec2D position = OrbitSolver.StateAtTime(leg.Elements, arrivalTime - leg.EpochEvalTime).Position;
				return (leg.Elements, OrbitSolver.TrueAnomalyAt(leg.Elements, position));
			}
		}

		return (null, 0.0);
	}

	private readonly struct EscapeCost(
		KeplerianElements path,
		CelestialBody primary,
		CelestialBody target,
		double evalTime,
		double time,
		List<CelestialBody> bodies,
		GravityParameters gravity) : IScalarCost
	{
		public double Evaluate(double deltaV)
		{
			// Burns under 0.2 in magnitude score infinite, so the scan never settles on a
			// near-zero correction.
			if (Math.Abs(deltaV) < 0.2)
			{
				return double.PositiveInfinity;
			}

			OrbitState state = OrbitSolver.StateAtTime(path, time - evalTime);
			if (CorrectionScan.AfterBurn(state.Velocity, deltaV) is not Vec2D velocity)
			{
				return double.PositiveInfinity;
			}

			double cost = TransferPlanner.ArrivalCost(PatchedConicsChain.Walk(
				state.Position, velocity, primary, time, target, bodies, null, gravity), target, Math.Abs(deltaV));
			if (!(cost < 1e12))
			{
				return cost;
			}

			// A burn whose neighbours no longer reach the target sits on a discontinuity; it scores
			// above every stable one.
			const double Probe = 0.05;
			// Each probe is a full patched-conics walk, so a finite cost under 1e12 takes three
			// walks in all.
			if (!Reaches(state, deltaV - Probe) || !Reaches(state, deltaV + Probe))
			{
				return 1e12 + cost;
			}

			return cost;
		}

		// Whether the walk after this burn reaches the target.
		private bool Reaches(OrbitState state, double deltaV)
		{
			return CorrectionScan.AfterBurn(state.Velocity, deltaV) is { } velocity
				&& PatchedConicsChain.Walk(state.Position, velocity, primary, time, target, bodies, null, gravity).ReachedTarget;
		}
	}

	private readonly struct CoastCost(
		KeplerianElements path,
		CelestialBody primary,
		NavTarget aim,
		double evalTime,
		double time,
		double passTime,
		GravityParameters gravity) : IScalarCost
	{
		public double Evaluate(double deltaV)
		{
			if (Math.Abs(deltaV) < 0.2)
			{
				return double.PositiveInfinity;
			}

			OrbitState state = OrbitSolver.StateAtTime(path, time - evalTime);
			if (Pass(state, deltaV) is not { } miss)
			{
				return double.PositiveInfinity;
			}

			double mark = aim.InterceptRadius;
			// The kept burn must pass within half the intercept radius. For example, a radius of
			// 1000 accepts a miss of 400, while a miss of 600 scores 1e15 + 600. Misses outside
			// half the radius still rank by distance but are never accepted.
			if (!(miss <= 0.5 * mark))
			{
				return 1e15 + miss;
			}

			// A burn whose neighbours fall outside the intercept radius sits on an edge; it scores
			// above every burn that stays inside.
			const double Probe = 0.05;
			// The neighbours only need to stay inside the full radius, not half of it. Such edge
			// burns score 1e12 + |Δv|, which is still under the 1e15 acceptance limit.
			if (!(Pass(state, deltaV - Probe) is { } a && a < mark) || !(Pass(state, deltaV + Probe) is { } b && b < mark))
			{
				return 1e12 + Math.Abs(deltaV);
			}

			// Among stable passes, the smallest burn magnitude wins, so a −3 m/s burn beats a +5
			// m/s one.
			return Math.Abs(deltaV);
		}

		// Closest distance to the aim after this burn, or null when the orbit is not bound or no
		// encounter is found.
		private double? Pass(OrbitState state, double deltaV)
		{
			if (CorrectionScan.AfterBurn(state.Velocity, deltaV) is not Vec2D velocity)
			{
				return null;
			}

			KeplerianElements? after = OrbitSolver.FromStateVector(state.Position, velocity, gravity.Mu(primary));
			// A burn that makes the orbit hyperbolic or parabolic has no revolution to search, so
			// it gets no miss distance and the caller scores it infinite.
			if (after is null || !after.IsElliptic)
			{
				return null;
			}

			// Refine around the expected pass when it lies ahead; otherwise search the whole revolution.
			EncounterPrediction? on = double.IsFinite(passTime) && passTime > time
				? EncounterSearch.Refine(after, aim, primary, time, passTime - time)
				: null;
			on ??= EncounterSearch.Find(after, aim, primary, time);
			return on is null ? null : on.MinDistance;
		}
	}
}
