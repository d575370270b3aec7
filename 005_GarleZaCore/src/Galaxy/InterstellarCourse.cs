using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The helm state of an interstellar transfer: where it stands, how close
/// its coasting path passes, and the corrective burn that bends the path
/// onto the course line.
/// </summary>
public sealed record InterstellarCourse
{
	public required InterstellarManeuverKind Maneuver { get; init; }

	/// <summary>Unit vector toward the target star, over the galactic plane.</summary>
	public required Vec2D TargetDirection { get; init; }

	/// <summary>The instantaneous delta-v that turns the craft onto the line,
	/// in metres per second of the simulation's own frame.</summary>
	public required Vec2D CorrectionDeltaVMetresPerSecond { get; init; }

	/// <summary>Where the path passes nearest, in light years from the target star.</summary>
	public required double ClosestApproachLightYears { get; init; }

	/// <summary>Simulation seconds until that closest approach; null when it
	/// already lies behind the craft.</summary>
	public required double? TimeToClosestApproachSeconds { get; init; }

	/// <summary>Whether the closest approach lies ahead and within the
	/// target's reach.</summary>
	public required bool IntersectsTargetSoi { get; init; }
}

/// <summary>
/// Works out an <see cref="InterstellarCourse"/> from the craft's state and
/// the target star's position.
/// </summary>
public static class InterstellarCourseSolver
{
	/// <summary>
	/// Computes the course from the craft's position and velocity and the
	/// target's position, over a frame of light years.
	/// </summary>
	public static InterstellarCourse Solve(
		Vec2D positionLightYears,
		Vec2D velocityMetresPerSecond,
		Vec2D targetLightYears,
		double targetSoiRadiusLightYears,
		bool isInterstellar)
	{
		const double MetresPerLightYear = 9.4607304725808e15;

		var toTarget = targetLightYears - positionLightYears;
		var direction = toTarget.Normalized();

		// The velocity in light years per second.
		var relativeLightYears = velocityMetresPerSecond / MetresPerLightYear;
		// Squared speed is in (ly/s)². The 1e-40 threshold sits at about 9.5e-5 m/s, and below it
		// the craft counts as at rest.
		double speedSquared = relativeLightYears.LengthSquared;
		if (speedSquared < 1e-40)
		{
			// At rest there is no path to project, so the closest approach is the present distance
			// and no burn is given.
			return new InterstellarCourse
			{
				Maneuver = InterstellarManeuverKind.AimForStellarSoi,
				TargetDirection = direction,
				CorrectionDeltaVMetresPerSecond = Vec2D.Zero,
				ClosestApproachLightYears = toTarget.Length,
				TimeToClosestApproachSeconds = null,
				IntersectsTargetSoi = false,
			};
		}

		// The closest approach on the coasting path.
		double time = toTarget.Dot(relativeLightYears) / speedSquared;
		// time is the projection of the target onto the velocity, in seconds. At or below zero the
		// target lies behind, so the nearest point is where the craft stands.
		var foot = time > 0 ? positionLightYears + relativeLightYears * time : positionLightYears;
		double closest = (targetLightYears - foot).Length;
		bool targetsStellarSoi = time > 0 && closest <= targetSoiRadiusLightYears;

		// The delta-v that turns the velocity onto the target direction,
		// keeping its speed.
		var correction = (direction * velocityMetresPerSecond.Length - velocityMetresPerSecond);
		// Being inside the target's reach overrides all of these, including a transfer that is not
		// interstellar.
		var maneuver = !isInterstellar
			? InterstellarManeuverKind.AimForStellarSoi
			: targetsStellarSoi
			? InterstellarManeuverKind.Coast
			: InterstellarManeuverKind.ReturnToCourse;
		// Already inside the target's reach, the craft is arriving.
		if (toTarget.Length <= targetSoiRadiusLightYears)
			maneuver = InterstellarManeuverKind.Arriving;

		return new InterstellarCourse
		{
			Maneuver = maneuver,
			TargetDirection = direction,
			CorrectionDeltaVMetresPerSecond = correction,
			ClosestApproachLightYears = closest,
			TimeToClosestApproachSeconds = time > 0 && double.IsFinite(time) ?
				time : null,
			IntersectsTargetSoi = targetsStellarSoi,
		};
	}
}
