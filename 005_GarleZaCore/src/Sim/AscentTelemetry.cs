using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// A vessel's climb profile at this instant: how hard its engines are pulling and what the air around
/// it is doing. The number that matters is <see cref="ThrustToWeight"/>: above one the engines
/// out-pull gravity.
/// </summary>
public readonly record struct AscentTelemetry(
    double ThrustToWeight, double MaxThrustToWeight, double DynamicPressurePa,
    bool InAtmosphere, double ApoapsisAltitude, double PeriapsisAltitude,
    double SecondsToApoapsis, double VerticalSpeed)
{
    /// <summary>Speed below which the rocket is at rest and none of this is meaningful yet.</summary>
    private const double RestSpeedMps = 1.0;

    /// <summary>
    /// Dynamic pressure, q = 0.5 * rho * v^2, above which the air load on the rocket counts as high.
    /// </summary>
    public const double HighDynamicPressurePa = 35_000;

    /// <summary>
    /// Reads the vessel's climb profile, or <c>null</c> when the state is degenerate, or when the engines
    /// give no thrust and the vessel is either at rest or already orbiting above the atmosphere. Thrust
    /// here is the engines' own output at the air around them (<see cref="VesselFuel.EffectiveThrust"/>).
    /// </summary>
    public static AscentTelemetry? For(Vessel vessel, double mu)
    {
        var body = vessel.PrimaryBody;
        var state = vessel.State;
        double r = state.Position.Length;
        // The negated comparisons also reject NaN.
        if (!(r > 0) || !(mu > 0) || !double.IsFinite(r))
            return null;

        double accel = AscentSteering.CurrentThrustAccel(vessel);
        var (periapsis, apoapsis) = Apsides(state.Position, state.Velocity, mu);

        // Without thrust there is no ascent to report: either the rocket is still at rest, or its
        // periapsis already clears the atmosphere and it is in orbit.
        double atmosphereTop = body.AtmosphereTopAltitude > 0 ? body.AtmosphereOuterRadius : body.Radius;
        // Both sides are radii measured from the body's centre, not altitudes.
        bool inOrbit = periapsis > atmosphereTop;
        if (!(accel > 0))
        {
            // Comparing squared speeds avoids a square root; the threshold is 1 m/s.
            if (inOrbit || state.Velocity.LengthSquared < RestSpeedMps * RestSpeedMps)
                return null;
        }

        double gravity = mu / (r * r);
        double altitude = body.AtmosphereAltitudeAt(state.Position);
        var atmosphere = body.Atmosphere;
        bool inAtmosphere = atmosphere != null && altitude < atmosphere.TopAltitude;
        double density = atmosphere?.DensityAtAltitude(altitude) ?? 0;

        double mass = VesselFuel.LiveMass(vessel);
        // Thrust the engines give in the air at the vessel's altitude.
        double thrust = VesselFuel.EffectiveThrust(vessel,
            Rocket.Parts.AmbientAir.At(atmosphere, altitude));

        // Radial speed via the dot product: only outflow is climbing, drift across the track is not.
        double radial = state.Velocity.Dot(state.Position / r);

        return new AscentTelemetry(
            ThrustToWeight: accel / gravity,
            MaxThrustToWeight: mass > 0 ? thrust / mass / gravity : 0,
            DynamicPressurePa: 0.5 * density * state.Velocity.LengthSquared,
            InAtmosphere: inAtmosphere,
            ApoapsisAltitude: apoapsis - body.Radius,
            PeriapsisAltitude: periapsis - body.Radius,
            SecondsToApoapsis: TimeToApoapsis(state.Position, state.Velocity, mu),
            VerticalSpeed: radial);
    }

    /// <summary>
    /// Periapsis and apoapsis radii of the conic through this state, about the body at the origin.
    /// Open orbits and hyperbolic arcs have no apoapsis; the answer stays positive infinity.
    /// </summary>
    internal static (double PeriapsisRadius, double ApoapsisRadius) Apsides(Vec2D pos, Vec2D vel, double mu)
    {
        double r = pos.Length;
        if (!(r > 0) || !(mu > 0))
            return (0, 0);

        // This is the 2D cross product. Its sign only gives the direction of travel, and it is
        // used squared.
        double h = pos.X * vel.Y - pos.Y * vel.X;
        double energy = vel.LengthSquared * 0.5 - mu / r;
        // Max(0, …) stops rounding from pushing a near-circular orbit below zero. Example: mu = 1,
        // r = 1 and tangential v = 1 give energy -0.5, h = 1 and e = 0.
        double e = Math.Sqrt(Math.Max(0, 1 + 2 * energy * h * h / (mu * mu)));
        if (energy < 0)
        {
            double a = -mu / (2 * energy);
            return (a * (1 - e), a * (1 + e));
        }

        // On a parabola or hyperbola, periapsis is h²/mu divided by (1 + e).
        return (h * h / mu / (1 + e), double.PositiveInfinity);
    }

    /// <summary>
    /// Seconds until the next apoapsis. NaN when there is no future apoapsis to reach - on the way
    /// down, on a hyperbola, or on a circular orbit.
    /// </summary>
    internal static double TimeToApoapsis(Vec2D pos, Vec2D vel, double mu)
    {
        double r = pos.Length;
        double radial = vel.Dot(pos) / r;
        // With no outward radial speed, the next apoapsis is not ahead on the climb.
        if (!(radial > 0))
            return double.NaN;

        double energy = vel.LengthSquared * 0.5 - mu / r;
        if (!(energy < 0))
            return double.NaN;

        double a = -mu / (2 * energy);
        double h = pos.X * vel.Y - pos.Y * vel.X;
        double e = Math.Sqrt(Math.Max(0, 1 + 2 * energy * h * h / (mu * mu)));
        // A circular orbit has no distinct apoapsis, and cos E below divides by e.
        if (e < 1e-9)
            return double.NaN;

        // Eccentric anomaly now, its sign taken from the radial speed so it covers the full circle.
        double cosE = Math.Clamp((1 - r / a) / e, -1, 1);
        // Since r·radial = e·√(mu·a)·sin E, passing this with cos E to Atan2 gives E's true
        // quadrant. With radial speed positive here, E lies in (0, π).
        double eccentricAnomaly = Math.Atan2(r * radial / (e * Math.Sqrt(mu * a)), cosE);
        double meanAnomaly = eccentricAnomaly - e * Math.Sin(eccentricAnomaly);
        double meanMotion = Math.Sqrt(mu / (a * a * a));

        // Apoapsis is at mean anomaly π. E is in (0, π), so M is below π and the result is always
        // positive.
        return (Math.PI - meanAnomaly) / meanMotion;
    }
}
