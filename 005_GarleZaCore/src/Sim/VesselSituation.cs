namespace GarleZa.Core.Sim;

public static class VesselSituation
{
    public const double LandedCeilingMetres = 30_000.0;

    /// <summary>
    /// The checks run in order: landed, then unbound by energy, then apoapsis past the SOI, then
    /// periapsis height.
    /// </summary>
    public static VesselSituationKind Classify(Vessel vessel, double mu)
    {
        var body = vessel.PrimaryBody;
        var position = vessel.State.Position;
        var velocity = vessel.State.Velocity;
        var radius = position.Length;
        var speed = velocity.Length;

        // Sleeping or nearly stationary vessels within the landed ceiling
        // above the body's surface count as landed.
        if ((vessel.Sleeping || speed <= 1.5) && radius <= body.Radius + LandedCeilingMetres)
            return VesselSituationKind.Landed;

        // A zero mu or radius would make the energy and axis divisions meaningless, so the vessel
        // is reported as flying.
        if (mu <= 0.0 || radius <= 0.0)
            return VesselSituationKind.Flying;

        // Specific orbital energy is v²/2 − μ/r. For example, v=1000, μ=1e12 and r=1e6 give 5e5 −
        // 1e6 = −5e5, which is bound, and the semi-major axis is 1e6.
        var specificEnergy = speed * speed / 2.0 - mu / radius;
        if (specificEnergy >= 0.0)
            return VesselSituationKind.Escaping;

        var semiMajor = -mu / (2.0 * specificEnergy);
        var angularMomentum = position.Cross(velocity);
        // The 2D cross product is a scalar. Max(0) absorbs small negative values from rounding for
        // near-circular orbits.
        var eccentricity = Math.Sqrt(Math.Max(
            0.0,
            1.0 + 2.0 * specificEnergy * angularMomentum * angularMomentum / (mu * mu)));

        // An apoapsis beyond the body's sphere of influence counts as escaping.
        var apoapsis = semiMajor * (1.0 + eccentricity);
        // An infinite or non-positive SOI radius disables this check.
        if (double.IsFinite(body.SoiRadius) && body.SoiRadius > 0.0 && apoapsis > body.SoiRadius)
            return VesselSituationKind.Escaping;

        // Only a periapsis above the body's minimum safe manoeuvre radius
        // makes an orbit; anything lower is a suborbital flight.
        var periapsis = semiMajor * (1.0 - eccentricity);

        if (periapsis > body.MinSafeManeuverRadiusLowerBound)
            return VesselSituationKind.Orbiting;

        return VesselSituationKind.Flying;
    }
}
