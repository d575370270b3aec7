using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>
/// Checks the live ellipse a gravity-assist continuation departs from: whether it is stable,
/// whether it still carries the planned departure burn, and whether it has drifted from the
/// orbit the departure was searched on.
/// </summary>
public static class GravityAssistDepartureOrbit
{
	private const double SemiMajorAxisRelativeTolerance = 1e-3;
	private const double EccentricityTolerance = 1e-3;
	private const double PeriapsisDirectionTolerance = 1e-2;
	private const double DirectionDefinedEccentricity = 1e-2;
	public const double MaxDepartureRetimeSeconds = 60.0;
	private const int RetimeIterations = 4;

	/// <summary>
	/// Stable means bound, with periapsis no lower than the safe manoeuvre radius and apoapsis
	/// inside the sphere of influence.
	/// </summary>
	public static bool IsStable(KeplerianElements? orbit, CelestialBody primary)
	{
		return orbit is not null
			&& orbit.IsElliptic
			&& orbit.PeriapsisRadius >= primary.MinSafeManeuverRadius
			&& orbit.ApoapsisRadius < primary.SoiRadius;
	}

	public static bool MatchesDeparture(KeplerianElements? liveOrbit, TransferSolution departure, double evalTime)
	{
		if (liveOrbit is null
			|| departure.BodyIntercept is not { } intercept
			|| !TransferPlanner.BurnMarkerOnOrbit(liveOrbit, intercept.BurnPosition))
		{
			return false;
		}

		OrbitState state = OrbitSolver.StateAtTime(liveOrbit, intercept.BurnTime - evalTime);
		// The allowed offset equals the distance travelled in one second at the burn speed.
		double tolerance = state.Velocity.Length;
		return (state.Position - intercept.BurnPosition).LengthSquared <= tolerance * tolerance;
	}

	/// <summary>
	/// Retimes the departure burn onto the live ellipse: the time near the planned one where the
	/// orbit passes the planned burn position. False when there is none close enough or the burn
	/// would already be past.
	/// </summary>
	public static bool TryRetimeDeparture(KeplerianElements? liveOrbit, TransferSolution departure, double evalTime, out double burnTime)
	{
		burnTime = double.NaN;
		if (liveOrbit is null
			|| !liveOrbit.IsElliptic
			|| departure.BodyIntercept is not { } intercept
			|| !double.IsFinite(intercept.BurnTime)
			|| !TransferPlanner.BurnMarkerOnOrbit(liveOrbit, intercept.BurnPosition))
		{
			return false;
		}

		// A retime moves the burn at most 60 s or 5% of the period, whichever is less. A period of
		// 600 s allows 30 s.
		double tolerance = Math.Min(MaxDepartureRetimeSeconds, 0.05 * liveOrbit.Period);
		double time = intercept.BurnTime;
		for (int i = 0; i < RetimeIterations; i++)
		{
			OrbitState state = OrbitSolver.StateAtTime(liveOrbit, time - evalTime);
			double velocitySquared = state.Velocity.LengthSquared;
			if (!(velocitySquared > 0.0))
			{
				return false;
			}

			// The position error is projected onto the velocity and divided by v² to give a time
			// shift. A 50 m error along track at 10 m/s shifts the burn by 5 s.
			time += (intercept.BurnPosition - state.Position).Dot(state.Velocity) / velocitySquared;
			// Drift is measured from the planned time, not from the previous iterate.
			if (!double.IsFinite(time) || Math.Abs(time - intercept.BurnTime) > tolerance)
			{
				return false;
			}
		}

		OrbitState final = OrbitSolver.StateAtTime(liveOrbit, time - evalTime);
		double markerTolerance = final.Velocity.Length;
		if ((final.Position - intercept.BurnPosition).LengthSquared > markerTolerance * markerTolerance
			|| time <= evalTime)
		{
			return false;
		}

		burnTime = time;
		return true;
	}

	public static bool HasChanged(KeplerianElements searched, KeplerianElements current)
	{
		if (searched.Prograde != current.Prograde)
		{
			return true;
		}

		// The semi-major axis may drift by 0.1% of its magnitude; the negation makes NaN count as
		// changed.
		double sizeTolerance = Math.Abs(searched.SemiMajorAxis) * SemiMajorAxisRelativeTolerance;
		if (!(Math.Abs(current.SemiMajorAxis - searched.SemiMajorAxis) <= sizeTolerance)
			|| !(Math.Abs(current.Eccentricity - searched.Eccentricity) <= EccentricityTolerance))
		{
			return true;
		}

		// On near-circular orbits the periapsis direction is ill-defined, so it is not compared.
		if (searched.Eccentricity < DirectionDefinedEccentricity
			&& current.Eccentricity < DirectionDefinedEccentricity)
		{
			return false;
		}

		// The remainder wraps the difference into [−π, π], so angles of 6.28 and 0.001 differ by
		// about 0.004 rad.
		double difference = Math.IEEERemainder(
			current.ArgumentOfPeriapsis - searched.ArgumentOfPeriapsis,
			2.0 * Math.PI);
		return !(Math.Abs(difference) <= PeriapsisDirectionTolerance);
	}
}
