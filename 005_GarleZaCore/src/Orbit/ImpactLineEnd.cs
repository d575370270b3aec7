namespace GarleZa.Core.Orbit;

using GarleZa.Core.Bodies;

/// <summary>
/// Shared geometry for the leg that has already crossed into the trajectory's
/// primary body: how far into the body the rendered line runs, and the true
/// anomaly at which the orbit path reaches that depth.
/// </summary>
public static class ImpactLineEnd
{
	/// <summary>How far past the body's surface the rendered line runs, as a fraction of its radius.</summary>
	public const double DepthFraction = 0.01;

	/// <summary>Shortest rendered depth past the surface bound, in metres.</summary>
	public const double MinDepthMetres = 1000.0;

	/// <summary>
	/// Radius at which the rendered line stops. Measured from
	/// <see cref="CelestialBody.MinSurfaceRadiusLowerBound"/> rather than the radius.
	/// </summary>
	public static double EndRadius(CelestialBody body) =>
		body.MinSurfaceRadiusLowerBound - Math.Max(body.Radius * DepthFraction, MinDepthMetres);

	/// <summary>
	/// True anomaly at which the orbit path reaches the rendered end radius, on the
	/// same side as <paramref name="impactTheta"/>; zero when the path never gets that deep.
	/// </summary>
	public static double Theta(KeplerianElements elements, CelestialBody body, double impactTheta)
	{
		double endRadius = EndRadius(body);
		double eccentricity = elements.Eccentricity;
		// Zero unless periapsis lies below the end radius and the orbit is not circular, which
		// would divide by zero; the negated form also returns zero on NaN.
		if (!(endRadius > elements.PeriapsisRadius) || !(eccentricity > 0.0))
			return 0.0;

		// From r = p / (1 + e cos θ), cos θ = (p/r − 1)/e; the clamp absorbs rounding just outside
		// [-1, 1].
		double t = Math.Acos(Math.Clamp((elements.SemiLatusRectum / endRadius - 1.0) / eccentricity, -1.0, 1.0));
		// Acos gives only [0, π], so mirror it onto the impact's side.
		return impactTheta < 0.0 ? -t : t;
	}
}
