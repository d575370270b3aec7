using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Galaxy;

namespace GarleZa.Core.Sim.Readout;

/// <summary>
/// Produces a <see cref="ReadoutSample"/> for one vessel at the player's altitude reference.
///
/// Cheap stats are recomputed every call. Stats that walk the body set or the part graph are
/// cached and recomputed at most once every <see cref="SlowRefreshCalls"/> calls.
/// </summary>
public sealed class ReadoutSampler
{
    /// <summary>How many updates a cached (slow) figure is reused before it is recomputed.</summary>
    public const int SlowRefreshCalls = 4;

    /// <summary>Speed (m/s) at or above which the vessel reads as moving.</summary>
    public const double MovingSpeedMps = 1.0;

    /// <summary>
    /// Below this eccentricity the orbit counts as circular, and the time to apoapsis reads NaN.
    /// </summary>
    private const double CircularEccentricity = 1e-6;

    /// <summary>
    /// The slow cache is keyed by vessel id and by the slow needs asked for. A change in either
    /// forces a refresh on the next call, whatever the countdown shows.
    /// </summary>
    private int _slowCountdown;
    private string? _slowVesselId;
    private ReadoutNeeds _slowNeeds;
    private ReadoutSample _slow;

    /// <summary>
    /// Fuel capacity depends only on the blueprint, so it is cached per blueprint.
    /// </summary>
    private GridBlueprint? _capacityBlueprint;

    /// <summary>
    /// Valid only for the blueprint instance held in _capacityBlueprint.
    /// </summary>
    private double _capacityKg;

    /// <summary>Drops the cache, e.g. when the player switches vessels.</summary>
    public void Reset()
    {
        // A countdown of 0 and a null id both force the next FillSlow call to recompute. The
        // capacity cache stays, because it is keyed by blueprint reference.
        _slowCountdown = 0;
        _slowVesselId = null;
    }

    public ReadoutSample Sample(WorldState world, Vessel vessel, ReadoutNeeds needs)
    {
        // Every figure starts as NaN so that anything the branches below skip reads as absent
        // rather than as zero.
        ReadoutSample sample = new()
        {
            Situation = FlightSituationClassifier.For(world, vessel),
            Altitude = double.NaN,
            ApoapsisAltitude = double.NaN,
            PeriapsisAltitude = double.NaN,
            SecondsToApoapsis = double.NaN,
            SecondsToPeriapsis = double.NaN,
            PeriodSeconds = double.NaN,
            Eccentricity = double.NaN,
            DynamicPressurePa = double.NaN,
            AirPressurePa = double.NaN,
            OxygenSeconds = double.NaN,
        };

        CelestialBody body = vessel.PrimaryBody;
        VesselState state = vessel.State;
        Vec2D position = state.Position;
        Vec2D velocity = state.Velocity;
        double radius = position.Length;
        double mu = world.EffectiveMu(body);
        bool interstellarCoast = sample.Situation == FlightSituation.Interstellar;

        // Speed comes from NavigationVelocity, while the vertical and horizontal split below uses
        // state.Velocity.
        sample.Speed = world.NavigationVelocity(vessel).Length;
        sample.BodyName = body.DisplayName;
        if (InterstellarReadout.TryFor(world, vessel, out InterstellarReadout relativity))
        {
            sample.Interstellar = true;
            sample.Relativity = relativity;
        }

        // How far the ship has travelled from the system it departed.
        if (world.Galaxy.StateFor(vessel.Id) is { } departureState
            && GalacticCatalog.Default.TryById(departureState.DepartedSystemId) is { } departed)
        {
            sample.DepartedStarName = body.DisplayName;
            sample.DepartedLightYears = departureState.DistanceLightYearsFrom(
                departed.PositionLightYears,
                world.SimTime);
        }
        sample.Throttle = state.Throttle;
        sample.EngineOn = state.EngineOn;
        sample.PartCount = vessel.Blueprint?.Parts.Count ?? 0;
        sample.ObjectCount = world.Vessels.Count;
        sample.WarpRate = world.TimeScale;

        // A vessel with no power capacity has nothing to report — NaN suppresses the line rather
        // than printing "0%".
        sample.PowerFraction = state.MaxChargeKwh > 0
            ? Math.Clamp(state.ChargeKwh / state.MaxChargeKwh, 0.0, 1.0)
            : double.NaN;

        // Oxygen is only meaningful for a vessel with a crew to keep alive.
        if (vessel.Kind == VesselKind.Astronaut)
        {
            AstronautRuntimeState? astronaut = state.Astronaut;
            // A missing or dead astronaut leaves OxygenSeconds at NaN.
            if (astronaut is not null && !astronaut.IsDead)
            {
                // Being in a breathable atmosphere counts the same as unlimited oxygen: the
                // readout says "infinite" rather than ticking down.
                sample.OxygenUnlimited = world.InfiniteOxygenFor(vessel) || OxygenResolver.IsInBreathableAtmosphere(vessel);
                // Filled even when oxygen is unlimited.
                sample.OxygenSeconds = astronaut.OxygenSeconds;
            }
        }

        // A zero or non-finite radius would divide by zero below. During an interstellar coast the
        // local-body figures are left unset; the else branch marks the speed split and gravity as
        // NaN.
        if (radius > 0 && double.IsFinite(radius) && !interstellarCoast)
        {
            Vec2D radial = position / radius;
            sample.VerticalSpeed = velocity.Dot(radial);
            // Tangential speed is |v × r̂|, the part of the velocity across the radial direction.
            // Vertical speed is the part along it.
            sample.HorizontalSpeed = Math.Abs(velocity.X * -radial.Y + velocity.Y * radial.X);
            sample.Gravity = mu / (radius * radius);

            if ((needs & ReadoutNeeds.Altitude) != 0)
            {
                sample.AltitudeAboveGround = body.ReadoutIsAboveGround(position);
                sample.Altitude = sample.AltitudeAboveGround
                    ? body.SurfaceAltitudeAt(position)
                    : body.ReadoutAltitudeAt(position);
            }

            // Only inside the body's own atmosphere envelope.
            Atmosphere? atmosphere = body.Atmosphere;
            if (atmosphere is not null)
            {
                double atmosphereAltitude = body.AtmosphereAltitudeAt(position);
                if (atmosphere.ContainsAltitude(atmosphereAltitude))
                {
                    sample.InAtmosphere = true;
                    // Dynamic pressure is q = ½ρv². For example, ρ = 1.2 kg/m³ at 100 m/s gives
                    // 6000 Pa.
                    sample.DynamicPressurePa = 0.5 * atmosphere.DensityAtAltitude(atmosphereAltitude) * velocity.LengthSquared;
                    sample.AirPressurePa = atmosphere.PressureAtAltitude(atmosphereAltitude);
                }
            }

            // Comparing squared speed against MovingSpeedMps gives the same result as comparing
            // speed only while the threshold is 1, since 1² = 1.
            sample.Moving = velocity.LengthSquared >= MovingSpeedMps;

            // A zero μ would divide by zero in FillOrbit. The enclosing check already guarantees
            // radius > 0 there.
            if ((needs & ReadoutNeeds.Orbit) != 0 && mu > 0)
            {
                FillOrbit(ref sample, vessel, mu);
            }
        }
        else
        {
            sample.VerticalSpeed = double.NaN;
            sample.HorizontalSpeed = double.NaN;
            sample.Gravity = double.NaN;
        }

        // An interstellar coast passes 0, and the else branch leaves NaN. Both fail the gravity >
        // 0 test in RefreshSlow, so thrust-to-weight stays NaN.
        FillSlow(ref sample, world, vessel, needs, interstellarCoast ? 0 : sample.Gravity);
        return sample;
    }

    /// <summary>
    /// Apsides, eccentricity, period and the times to each apsis from the vessel's state vector.
    /// </summary>
    internal static void FillOrbit(ref ReadoutSample sample, Vessel vessel, double mu)
    {
        Vec2D position = vessel.State.Position;
        Vec2D velocity = vessel.State.Velocity;
        double bodyRadius = vessel.PrimaryBody.Radius;
        double radius = position.Length;

        (double periapsisRadius, double apoapsisRadius) = AscentTelemetry.Apsides(position, velocity, mu);
        // The apsides are radii from the body centre, so subtracting the body radius turns them
        // into altitudes.
        sample.ApoapsisAltitude = apoapsisRadius - bodyRadius;
        sample.PeriapsisAltitude = periapsisRadius - bodyRadius;
        sample.SecondsToApoapsis = AscentTelemetry.TimeToApoapsis(position, velocity, mu);

        // Specific orbital energy is ε = v²/2 − μ/r. It is negative for a bound orbit.
        double energy = velocity.LengthSquared * 0.5 - mu / radius;
        double angularMomentum = position.X * velocity.Y - position.Y * velocity.X;
        // e = √(1 + 2εh²/μ²). Rounding can push the radicand slightly below 0 for a near-circular
        // orbit, so it is floored at 0.
        double eccentricity = Math.Sqrt(Math.Max(0.0, 1.0 + 2.0 * energy * angularMomentum * angularMomentum / (mu * mu)));
        sample.Eccentricity = eccentricity;
        // Positive when moving away from the body, negative when falling toward it.
        double radialSpeed = velocity.Dot(position) / radius;

        // Written as !(energy < 0) so that a NaN energy also takes this early return, leaving the
        // period and periapsis time NaN.
        if (!(energy < 0.0))
        {
            // Unbound: only an inbound hyperbolic path still has a periapsis ahead.
            if (energy > 0.0 && eccentricity > 1.0 && radialSpeed < 0.0)
            {
                // For a hyperbola this is |a| = μ/(2ε), which is positive here because ε > 0.
                double semiMajor = mu / (2.0 * energy);
                // cosh F = (1 + r/|a|)/e. It is floored at 1 so that rounding cannot take acosh
                // out of its domain.
                double coshAnomaly = Math.Max(1.0, (1.0 + radius / semiMajor) / eccentricity);
                // acosh(x) = ln(x + √(x² − 1)).
                double anomaly = Math.Log(coshAnomaly + Math.Sqrt(coshAnomaly * coshAnomaly - 1.0));
                // Hyperbolic Kepler equation: t = (e·sinh F − F)/n, with n = √(μ/|a|³).
                sample.SecondsToPeriapsis = (eccentricity * Math.Sinh(anomaly) - anomaly)
                    / Math.Sqrt(mu / (semiMajor * semiMajor * semiMajor));
            }

            return;
        }

        // a = −μ/(2ε) is positive for a bound orbit.
        double semiMajorAxis = -mu / (2.0 * energy);
        double meanMotion = Math.Sqrt(mu / (semiMajorAxis * semiMajorAxis * semiMajorAxis));
        sample.PeriodSeconds = Math.Tau / meanMotion;

        // A circular orbit has no meaningful apoapsis to count down to.
        if (eccentricity < CircularEccentricity)
        {
            sample.SecondsToApoapsis = double.NaN;
            return;
        }

        // cos E = (1 − r/a)/e. It is clamped so that rounding cannot leave the range [−1, 1].
        double cosEccentricAnomaly = Math.Clamp((1.0 - radius / semiMajorAxis) / eccentricity, -1.0, 1.0);
        // sin E = r·ṙ/(e√(μa)). Atan2 gives E in (−π, π], negative while inbound toward periapsis.
        double eccentricAnomaly = Math.Atan2(
            radius * radialSpeed / (eccentricity * Math.Sqrt(mu * semiMajorAxis)),
            cosEccentricAnomaly);
        // Kepler's equation M = E − e·sin E. Negative values are wrapped into [0, 2π).
        double meanAnomaly = eccentricAnomaly - eccentricity * Math.Sin(eccentricAnomaly);
        if (meanAnomaly < 0.0)
        {
            meanAnomaly += Math.Tau;
        }

        // Periapsis is reached when M = 2π.
        sample.SecondsToPeriapsis = (Math.Tau - meanAnomaly) / meanMotion;
        // If the periapsis is at or below the surface, SecondsToApoapsis keeps the AscentTelemetry
        // value set above.
        if (periapsisRadius > bodyRadius)
        {
            // Apoapsis is at M = π. For example, M = 3π/2 gives −π/2 + 2π = 3π/2, which is three
            // quarters of a period.
            double toApoapsis = Math.PI - meanAnomaly;
            if (toApoapsis < 0.0)
            {
                toApoapsis += Math.Tau;
            }

            sample.SecondsToApoapsis = toApoapsis / meanMotion;
        }
    }

    /// <summary>
    /// Everything that walks the part graph or the body set lives behind this, so it runs once every
    /// <see cref="SlowRefreshCalls"/> updates.
    /// </summary>
    private void FillSlow(ref ReadoutSample sample, WorldState world, Vessel vessel, ReadoutNeeds needs, double gravity)
    {
        // With no slow need wanted, the cache and its countdown are left untouched.
        const ReadoutNeeds slowNeeds = ReadoutNeeds.Engines | ReadoutNeeds.Budget | ReadoutNeeds.Heat | ReadoutNeeds.Sail;
        ReadoutNeeds wanted = needs & slowNeeds;
        if (wanted == 0)
        {
            return;
        }

        // The post-decrement makes a refresh fire on the calls where the countdown reaches 0.
        // After a refresh it is set to 3, so the sequence 3, 2, 1, 0 gives one refresh every 4
        // calls.
        if (_slowCountdown-- <= 0 || _slowVesselId != vessel.Id || _slowNeeds != wanted)
        {
            _slowCountdown = SlowRefreshCalls - 1;
            _slowVesselId = vessel.Id;
            _slowNeeds = wanted;
            // Clears figures from a previous needs set, so that stats no longer wanted do not
            // linger.
            _slow = default;
            RefreshSlow(ref _slow, vessel, wanted, gravity);

            // The sail line is sampled on the same slow tick as the thrust it shows
            // beside, so the readout stays steady.
            if ((wanted & ReadoutNeeds.Sail) != 0)
            {
                SolarSail.Push push = SolarSail.Measure(world, vessel);
                _slow.SailCondition = push.Condition;
                _slow.SailForceNewtons = push.Force.Length;
                _slow.TooFastForStarlight = push.Condition == SolarSail.Condition.Dark
                    && InterstellarFlightResolver.TooFastForStarlight(world, vessel);
            }
        }

        sample.SailCondition = _slow.SailCondition;
        sample.SailForceNewtons = _slow.SailForceNewtons;
        sample.TooFastForStarlight = _slow.TooFastForStarlight;
        sample.HasEngines = _slow.HasEngines;
        sample.ThrustToWeight = _slow.ThrustToWeight;
        sample.MaxThrustToWeight = _slow.MaxThrustToWeight;
        sample.ThrustNewtons = _slow.ThrustNewtons;
        sample.Acceleration = _slow.Acceleration;
        sample.MaxAcceleration = _slow.MaxAcceleration;
        sample.MassKg = _slow.MassKg;
        sample.FuelFraction = _slow.FuelFraction;
        sample.DeltaV = _slow.DeltaV;
        sample.BurnSeconds = _slow.BurnSeconds;
        sample.HeatFraction = _slow.HeatFraction;
    }

    /// <summary>
    /// Heat, then mass, propulsion and thrust-to-weight, then fuel fraction and delta-v — each only
    /// if asked for, so a player who does not want the burn budget never pays for it.
    /// </summary>
    private void RefreshSlow(ref ReadoutSample slow, Vessel vessel, ReadoutNeeds wanted, double gravity)
    {
        // Ratios that may not be computed start as NaN. Mass, thrust and acceleration keep their
        // default of 0.
        slow.ThrustToWeight = double.NaN;
        slow.MaxThrustToWeight = double.NaN;
        slow.FuelFraction = double.NaN;
        slow.DeltaV = double.NaN;
        slow.BurnSeconds = double.NaN;

        if ((wanted & ReadoutNeeds.Heat) != 0)
        {
            slow.HeatFraction = HottestPartFraction(vessel);
        }

        // Astronauts and vessels without a blueprint get only the heat figure.
        if ((wanted & (ReadoutNeeds.Engines | ReadoutNeeds.Budget)) == 0
            || vessel.Kind == VesselKind.Astronaut
            || vessel.Blueprint is null)
        {
            return;
        }

        AmbientAir ambient = AmbientAir.At(vessel.PrimaryBody, vessel.State.Position);
        double mass = VesselFuel.LiveMass(vessel);
        double thrust = VesselFuel.CurrentThrust(vessel, ambient);
        double maxThrust = VesselFuel.EffectiveThrust(vessel, ambient);

        slow.MassKg = mass;
        slow.ThrustNewtons = thrust;
        slow.HasEngines = VesselFuel.HasAnyPropulsion(vessel);
        // A zero mass leaves acceleration at 0 instead of dividing by zero.
        if (mass > 0)
        {
            slow.Acceleration = thrust / mass;
            slow.MaxAcceleration = maxThrust / mass;
        }

        // Thrust-to-weight is thrust / (m·g). For example, 200 kN on 10 t at 9.81 m/s² gives about
        // 2.04.
        if (mass > 0 && gravity > 0)
        {
            slow.ThrustToWeight = thrust / mass / gravity;
            slow.MaxThrustToWeight = maxThrust / mass / gravity;
        }

        // Without the budget need, stop before the fuel and delta-v work.
        if ((wanted & ReadoutNeeds.Budget) == 0)
        {
            return;
        }

        double capacity = FuelCapacityKg(vessel);
        if (capacity > 0)
        {
            slow.FuelFraction = Math.Clamp(VesselFuel.PropellantKg(vessel) / capacity, 0.0, 1.0);
        }

        VesselBurnBudget budget = VesselBurnBudget.For(vessel, ambient, mass, thrust);
        if (!budget.Available)
        {
            return;
        }

        slow.DeltaV = budget.DeltaV;
        slow.BurnSeconds = budget.BurnSeconds;
    }

    /// <summary>Cached per blueprint: the capacity is recomputed only when the blueprint changes.</summary>
    private double FuelCapacityKg(Vessel vessel)
    {
        // Compared by reference, so an edit made in place to the same blueprint object does not
        // recompute the capacity.
        if (!ReferenceEquals(_capacityBlueprint, vessel.Blueprint))
        {
            _capacityBlueprint = vessel.Blueprint;
            _capacityKg = VesselFuel.PropellantCapacityKg(vessel);
        }

        return _capacityKg;
    }

    /// <summary>
    /// The hottest part, scaled against its own <c>MaxTemperatureK</c>. Each part scales against its
    /// own limit. 0 when nothing has a limit or nothing is measured.
    /// </summary>
    internal static double HottestPartFraction(Vessel vessel)
    {
        VersionedDictionary<string, double> temperatures = vessel.State.PartTemperatureK;
        GridBlueprint? blueprint = vessel.Blueprint;
        // A vessel with no blueprint, or with no measured temperatures, reads 0.
        if (blueprint is null || temperatures.Count == 0)
        {
            return 0d;
        }

        double hottest = 0d;
        IReadOnlyList<GridPart> parts = blueprint.Parts;
        for (int i = 0; i < parts.Count; i++)
        {
            // Parts without a measured temperature do not count.
            if (!temperatures.TryGetValue(parts[i].InstanceId, out double temperature))
            {
                continue;
            }

            PartDef? definition = PartCatalog.Resolve(parts[i]);
            // Parts without a positive limit cannot be scaled, so they are skipped.
            if (definition is null || definition.MaxTemperatureK <= 0)
            {
                continue;
            }

            hottest = Math.Max(hottest, HeatWarnings.LoadFraction(temperature, definition.MaxTemperatureK));
        }

        return Math.Clamp(hottest, 0d, 1d);
    }
}
