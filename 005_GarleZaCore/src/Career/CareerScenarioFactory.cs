/*
 * Builds the starting WorldState for a career scenario chosen by its string id. Create dispatches
 * to one builder per id, and each builder derives positions and velocities from the body's Radius,
 * Mu, atmosphere and the system's LengthScale. The builders create vessels through the shared
 * Vessel helper, attach orbital rails to orbiting craft with SeedRails, and wrap everything in
 * World. Positions are relative to each vessel's primary body, and circular orbits run
 * counterclockwise. After a builder returns, Create may re-randomize blueprint liveries and then
 * stamps the progression as Story mode with career version 2.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Career;

public static class CareerScenarioFactory
{
    /// <summary>
    /// The compact-scale multipliers apply to Earth's radius itself rather than to an altitude.
    /// With these values the apoapsis sits at 1.35 radii and the periapsis at 0.60 radii, below the
    /// surface.
    /// </summary>
    private const double SidewaysCompactApoapsisRadiusFactor = 1.35;
    private const double SidewaysCompactPeriapsisRadiusFactor = 0.60;
    private const double LongApproachLowOrbitAltitudeMetres = 700000;
    private const double LongApproachOrbitSeparationMetres = 1500000;
    private const double LongApproachInitialThrottle = 0.10;
    private const double SafeEarthScenarioOrbitAltitudeMetres = 300000;
    private const double FirstEvaSeparationMetres = 40;
    private const double LunarScenarioOrbitAltitudeMetres = 80000;
    private const double HighOrbitDepotAltitudeMetres = 100000000;
    /// <summary>
    /// Despite its name, this clearance is added under every surface spawn that uses it, including
    /// those on the Moon and Mars. It lifts the craft 0.1 m above the half-height contact point.
    /// </summary>
    private const double IoScenarioClearanceMetres = 0.1;
    private const double GanymedeRelayOrbitAltitudeMetres = 500000;
    private const double JupiterTransferOrbitAltitudeMetres = 700000;
    private const double JupiterTankerOrbitSeparationMetres = 1500000;
    private const double JupiterTransferInitialFuelFraction = 0.03;
    private const double IoLandingOrbitAltitudeMetres = 35000;
    private const double IoSurveyRoverDistanceMetres = 1000;
    /// <summary>
    /// These fractions multiply the body's AtmosphereTopAltitude, so the periapsis lands inside the
    /// atmosphere rather than at a fixed height. For example, a 100,000 m atmosphere top gives a
    /// Venus periapsis altitude of 86,400 m.
    /// </summary>
    private const double VenusAerobrakePeriapsisAtmosphereFraction = 0.864;
    private const double MarsAerobrakePeriapsisAtmosphereFraction = 0.692;
    private const double VenusAerobrakeApoapsisMetres = 60000000;
    private const double MarsAerobrakeApoapsisMetres = 20000000;
    private const double VenusReturnOrbitAltitudeMetres = 6000000;
    private const double OpenWaterSpawnAngleRadians = 1.466076;
    /// <summary>
    /// This is the maximum tangent of surface slope for a spawn site. A value of 0.05 means a 1 m
    /// rise over 20 m.
    /// </summary>
    private const double BreakdownDrillFlatSlopeTan = 0.05;
    /// <summary>
    /// This sets how many evenly spaced angles RandomFlatSurfaceAngle samples around the body. 256
    /// samples gives a step of about 0.0245 rad.
    /// </summary>
    private const int BreakdownDrillScanSteps = 256;

    /// <summary>
    /// Each id in this list has a matching case in Create's switch, and the order here is
    /// independent of that switch.
    /// </summary>
    public static readonly IReadOnlyList<string> ScenarioIds =
    [
        "orbital_handshake",
        "sideways_is_up",
        "fire_and_water",
        "moonbound",
        "long_approach",
        "first_eva",
        "lunar_return_burnup",
        "guided_moon_landing",
        "lunar_refueling",
        "venus_transfer",
        "venus_probe",
        "venus_return",
        "mars_transfer",
        "mars_probe",
        "mars_return",
        "jupiter_refueling_transfer",
        "io_to_ganymede",
        "io_surface_link",
        "maiden_flight",
        "harbor_run",
        "mars_breakdown_drill",
        "terminal_descent"
    ];

    /// <summary>
    /// Maps a scenario id to a freshly built world for the given scale. An unknown id throws
    /// ArgumentException before any randomization or progression change happens.
    /// </summary>
    public static WorldState Create(string scenarioId, SolarSystemScale scale)
    {
        SolarSystem system = SolarSystem.Standard(scale);
        WorldState world = scenarioId switch
        {
            "orbital_handshake" => OrbitalHandshake(system),
            "sideways_is_up" => SidewaysIsUp(system),
            "fire_and_water" => FireAndWater(system),
            "moonbound" => Moonbound(system),
            "long_approach" => LongApproach(system),
            "first_eva" => FirstEva(system),
            "lunar_return_burnup" => LunarReturnBurnup(system),
            "guided_moon_landing" => GuidedMoonLanding(system),
            "lunar_refueling" => LunarRefueling(system),
            "venus_transfer" => InterplanetaryCrossing(system, CareerBlueprints.VenusCrossingTrainer()),
            "mars_transfer" => InterplanetaryCrossing(system, CareerBlueprints.MarsCrossingTrainer()),
            "venus_probe" => VenusProbeAerobrake(system),
            "mars_probe" => MarsProbeAerobrake(system),
            "venus_return" => VenusReturn(system),
            "mars_return" => MarsAscentReturn(system),
            "jupiter_refueling_transfer" => JupiterRefuelingTransfer(system),
            "io_to_ganymede" => IoToGanymede(system),
            "io_surface_link" => IoSurfaceLink(system),
            "maiden_flight" => MaidenFlight(system),
            "harbor_run" => HarborRun(system),
            "mars_breakdown_drill" => MarsBreakdownDrill(system),
            "terminal_descent" => TerminalDescent(system),
            _ => throw new ArgumentException($"Unknown career scenario '{scenarioId}'.", nameof(scenarioId))
        };

        // The stock-appearance flag is computed from the id and passed into the livery pass for
        // every vessel in the world.
        bool stockAppearance = CareerLiveryRandomizer.UsesStockAppearance(scenarioId);
        // The long_approach and first_eva builders already draw random tints and styles while
        // building their blueprints. They skip this pass so their chosen liveries are left as
        // built.
        if (scenarioId != "long_approach" && scenarioId != "first_eva")
            RandomizeSuppliedVessels(world, stockAppearance);

        // Progression is set last, after the world and its vessels exist. The value therefore
        // applies regardless of which builder ran.
        world.Progression.Mode = GameMode.Story;
        world.Progression.CareerVersion = 2;
        return world;
    }

    /// <summary>
    /// Places the chaser and the target on the same circular Earth orbit. The chaser starts a short
    /// arc behind the target, with the target selected as the navigation target.
    /// </summary>
    private static WorldState OrbitalHandshake(SolarSystem system)
    {
        CelestialBody earth = system.Earth;
        double altitude = ScaleAltitude(system, SafeEarthScenarioOrbitAltitudeMetres);
        double radius = earth.Radius + altitude;
        double speed = Math.Sqrt(earth.Mu / radius);
        // Dividing a 300 m arc by the radius gives the angular offset. At a radius of 7,000,000 m
        // this is about 4.3e-5 rad. Subtracting it puts the chaser behind the target along the
        // counterclockwise motion. The 300 m is not multiplied by LengthScale.
        double chaserAngle = -Math.PI / 2 - 300.0 / radius;
        Vessel chaser = CircularOrbitVessel("handshake-chaser", Loc.Mark("Chaser"), earth, CareerBlueprints.OrbitalHandshakeChaser(), radius,
            speed, chaserAngle, Math.PI / 2);
        Vessel target = CircularOrbitVessel("handshake-target", Loc.Mark("Target"), earth, CareerBlueprints.OrbitalHandshakeTarget(), radius,
            speed, -Math.PI / 2, Math.PI);
        // Only the chaser has RCS turned off. The target keeps the default from Vessel, which is
        // enabled.
        chaser.State.RcsEnabled = false;
        SeedRails(chaser);
        SeedRails(target);
        WorldState world = World(system, chaser, target);
        // Come out of time warp already aimed at the target; the player still flies the burn.
        world.SetNavTargetVessel(target.Id);
        return world;
    }

    /// <summary>
    /// Converts a polar orbital angle into a position and a circular velocity. The velocity is the
    /// position direction rotated 90 degrees counterclockwise. For orbitalAngle -π/2 this gives
    /// position (0, -r) and velocity (speed, 0). vesselAngle only sets the craft's rotation.
    /// </summary>
    private static Vessel CircularOrbitVessel(string id, string name, CelestialBody body, GridBlueprint blueprint,
        double radius, double speed, double orbitalAngle, double vesselAngle)
    {
        Vec2D position = new(Math.Cos(orbitalAngle) * radius, Math.Sin(orbitalAngle) * radius);
        Vec2D velocity = new(-Math.Sin(orbitalAngle) * speed, Math.Cos(orbitalAngle) * speed);
        return Vessel(id, name, body, blueprint, position, velocity, vesselAngle);
    }

    /// <summary>
    /// Starts an Earth vessel at apoapsis on an orbit whose periapsis radius is below Earth's
    /// radius. The orbit therefore intersects the planet.
    /// </summary>
    private static WorldState SidewaysIsUp(SolarSystem system)
    {
        CelestialBody earth = system.Earth;
        double atmosphereTopAltitude = earth.AtmosphereTopAltitude;
        bool compactScale = system.Scale == SolarSystemScale.CompactTen || system.Scale == SolarSystemScale.CompactTwenty;
        // At full scale the apoapsis altitude is the larger of 1.5 times the atmosphere top and
        // 150,000 m scaled. Compact scales use fixed radius multiples instead.
        double apoapsisRadius = compactScale
            ? earth.Radius * SidewaysCompactApoapsisRadiusFactor
            : earth.Radius + Math.Max(
                atmosphereTopAltitude * 1.5,
                ScaleDistance(system, 150000));
        double periapsisRadius = compactScale
            ? earth.Radius * SidewaysCompactPeriapsisRadiusFactor
            : earth.Radius - ScaleDistance(system, SafeEarthScenarioOrbitAltitudeMetres);
        double semiMajorAxis = (apoapsisRadius + periapsisRadius) * 0.5;
        // This is the vis-viva equation evaluated at apoapsis. For example, if the apoapsis is
        // 1.35 R and the periapsis is 0.60 R, then a = 0.975 R. The speed squared is Mu·(2/1.35R −
        // 1/0.975R), which is about 0.456·Mu/R.
        double apoapsisSpeed = Math.Sqrt(earth.Mu * (2 / apoapsisRadius - 1 / semiMajorAxis));
        Vessel vessel = Vessel("scenario-active", Loc.Mark("Orbit Trainer"), earth, CareerBlueprints.SidewaysTrainer(),
            new Vec2D(apoapsisRadius, 0), new Vec2D(0, apoapsisSpeed), Math.PI / 2);
        vessel.State.RcsEnabled = false;
        SeedRails(vessel);
        return World(system, vessel);
    }

    private static WorldState FireAndWater(SolarSystem system)
    {
        CelestialBody earth = system.Earth;
        // ScaleAltitude raises 150,000 m scaled to at least 1.2 times Earth's atmosphere top. The
        // capsule therefore starts in a circular orbit above the air.
        double altitude = ScaleAltitude(system, 150000);
        double radius = earth.Radius + altitude;
        double speed = Math.Sqrt(earth.Mu / radius);
        Vessel vessel = Vessel("reentry-capsule", Loc.Mark("Reentry Capsule"), earth, CareerBlueprints.ReentryTrainer(), new Vec2D(radius, 0),
            new Vec2D(0, speed), Math.PI / 2);
        vessel.State.RcsEnabled = false;
        SeedRails(vessel);
        return World(system, vessel);
    }


    private static WorldState Moonbound(SolarSystem system)
    {
        CelestialBody earth = system.Earth;
        // This reuses the Ganymede relay altitude constant for an Earth parking orbit, with
        // ScaleAltitude's atmosphere floor applied.
        double radius = earth.Radius + ScaleAltitude(system, GanymedeRelayOrbitAltitudeMetres);
        double speed = Math.Sqrt(earth.Mu / radius);
        return SingleOrbit(system, earth, Loc.Mark("Moon Probe"), CareerBlueprints.MoonProbe(), radius, speed);
    }

    /// <summary>
    /// Puts a chaser on a low circular orbit and a target on a higher one. Both start on the +x
    /// axis, so at time zero they are radially aligned and separated by the scaled orbit gap.
    /// </summary>
    private static WorldState LongApproach(SolarSystem system)
    {
        CelestialBody earth = system.Earth;
        double lowOrbitRadius = earth.Radius + ScaleAltitude(system, LongApproachLowOrbitAltitudeMetres);
        double highOrbitRadius = lowOrbitRadius + ScaleDistance(system, LongApproachOrbitSeparationMetres);
        double speed = Math.Sqrt(earth.Mu / lowOrbitRadius);
        double highSpeed = Math.Sqrt(earth.Mu / highOrbitRadius);
        var liveryRandom = new Random();
        // Each vessel uses one random source, so the tints and styles come from a single sequence.
        int? chaserTint = CareerAppearancePalette.RandomTintRgb(liveryRandom);
        int? targetTint;
        // Redraws the target tint until it differs from the chaser tint. Two nulls count as equal
        // under nullable comparison and also trigger a redraw.
        do targetTint = CareerAppearancePalette.RandomTintRgb(liveryRandom);
        while (targetTint == chaserTint);
        Vessel chaser = Vessel("approach-chaser", Loc.Mark("Courier"), earth,
            CareerBlueprints.FarDockingCraft(Loc.Mark("Courier"), chaserTint,
                RandomLiveryStyle(liveryRandom), CareerAppearancePalette.RandomTintRgb(liveryRandom),
                RandomLiveryStyle(liveryRandom)),
            new Vec2D(lowOrbitRadius, 0), new Vec2D(0, speed), Math.PI);
        Vessel target = Vessel("approach-target", Loc.Mark("Depot"), earth,
            CareerBlueprints.FarDockingCraft(Loc.Mark("Depot"), targetTint, RandomLiveryStyle(liveryRandom),
                CareerAppearancePalette.RandomTintRgb(liveryRandom),
                RandomLiveryStyle(liveryRandom)),
            new Vec2D(highOrbitRadius, 0), new Vec2D(0, highSpeed), 0);
        chaser.State.RcsEnabled = false;
        // The chaser starts with 10% throttle but with EngineOn still false, as set by Vessel.
        chaser.State.Throttle = LongApproachInitialThrottle;
        SeedRails(chaser);
        SeedRails(target);
        return World(system, chaser, target);
    }
    private static string RandomLiveryStyle(Random random) => CareerAppearancePalette.RandomBaseStyleId(random);

    /// <summary>
    /// Puts two capsules on the same circular Earth orbit, 40 m of arc apart. Each capsule gets a
    /// random rotation.
    /// </summary>
    private static WorldState FirstEva(SolarSystem system)
    {
        CelestialBody earth = system.Earth;
        double radius = earth.Radius + ScaleAltitude(system, SafeEarthScenarioOrbitAltitudeMetres);
        double speed = Math.Sqrt(earth.Mu / radius);
        // The angular offset is an arc length over the radius. At a radius of 7,000,000 m, 40 m is
        // about 5.7e-6 rad behind the second capsule's angle. The 40 m is not scaled.
        double separationAngle = -Math.PI / 2 - FirstEvaSeparationMetres / radius;
        var liveryRandom = new Random();
        int? originTint = CareerAppearancePalette.RandomTintRgb(liveryRandom);
        int? returnTint;
        // This uses the same distinct-tint redraw as LongApproach, so the two capsules' main tints
        // always differ.
        do returnTint = CareerAppearancePalette.RandomTintRgb(liveryRandom);
        while (returnTint == originTint);
        Vessel origin = CircularOrbitVessel("eva-origin", Loc.Mark("Pioneer"), earth,
            CareerBlueprints.EvaReturnCapsule(Loc.Mark("Pioneer"), 1, originTint, RandomLiveryStyle(liveryRandom),
                CareerAppearancePalette.RandomTintRgb(liveryRandom)),
            radius, speed, separationAngle, liveryRandom.NextDouble() * Math.PI * 2);
        Vessel returning = CircularOrbitVessel("eva-return", Loc.Mark("Homeward"), earth,
            CareerBlueprints.EvaReturnCapsule(Loc.Mark("Homeward"), 0, returnTint, RandomLiveryStyle(liveryRandom),
                CareerAppearancePalette.RandomTintRgb(liveryRandom)),
            radius, speed, -Math.PI / 2, liveryRandom.NextDouble() * Math.PI * 2);
        SeedRails(origin);
        SeedRails(returning);
        return World(system, origin, returning);
    }

    private static WorldState LunarReturnBurnup(SolarSystem system)
    {
        CelestialBody moon = system.ById("moon");
        // ScaleDistance has no atmosphere floor, so the lunar orbit altitude is the plain scaled
        // 80,000 m.
        double radius = moon.Radius + ScaleDistance(system, LunarScenarioOrbitAltitudeMetres);
        double speed = Math.Sqrt(moon.Mu / radius);
        return SingleOrbit(system, moon, Loc.Mark("Lunar Return Probe"), CareerBlueprints.MoonProbe(), radius, speed);
    }

    private static WorldState GuidedMoonLanding(SolarSystem system)
    {
        CelestialBody earth = system.Earth;
        double radius = earth.Radius + ScaleAltitude(system, GanymedeRelayOrbitAltitudeMetres);
        double speed = Math.Sqrt(earth.Mu / radius);
        return SingleOrbit(
            system, earth, Loc.Mark("Moon Landing Probe"), CareerBlueprints.MoonLanderProbe(false), radius,
            speed
        );
    }

    /// <summary>
    /// Puts a tanker on the Moon's surface and a fuel depot on a high circular Earth orbit. The
    /// tanker is asleep and has no rails, while the depot is seeded on rails.
    /// </summary>
    private static WorldState LunarRefueling(SolarSystem system)
    {
        CelestialBody moon = system.ById("moon");
        GridBlueprint tankerBlueprint = CareerBlueprints.MoonRefuelingProbe();
        // The blueprint's physical height is used to lift the craft's centre half its height above
        // the contact radius at the pad angle.
        double tankerRadius = GridBlueprintPhysics.Of(tankerBlueprint, null, null, null).Height;
        double padAngle = -Math.PI / 2;
        Vec2D outward = new(Math.Cos(padAngle), Math.Sin(padAngle));
        // The centre distance is ContactRadiusAt(padAngle) + height/2 + 0.1 m. For a 10 m tall
        // craft on a 1,737,000 m contact radius, that is 1,737,005.1 m straight below the body
        // centre.
        Vec2D surfacePoint = outward * (moon.ContactRadiusAt(padAngle) + tankerRadius * 0.5 + IoScenarioClearanceMetres);
        Vessel tanker = Vessel("lunar-refueling-probe", Loc.Mark("Moon Refueling Probe"), moon, tankerBlueprint, surfacePoint,
            Vec2D.Zero, 0);
        tanker.Sleeping = true;

        CelestialBody earth = system.Earth;
        // The depot altitude is scaled without the atmosphere floor.
        double depotRadius = earth.Radius + ScaleDistance(system, HighOrbitDepotAltitudeMetres);
        double depotSpeed = Math.Sqrt(earth.Mu / depotRadius);
        Vessel depot = CircularOrbitVessel("highwatch-depot", Loc.Mark("Highwatch Depot"), earth, CareerBlueprints.HighOrbitFuelDepot(), depotRadius,
            depotSpeed, 0, 0);
        SeedRails(depot);
        return World(system, tanker, depot);
    }

    /// <summary>
    /// Puts the supplied trainer blueprint on a circular low Earth orbit that matches the direction
    /// of Earth's own orbit.
    /// </summary>
    private static WorldState InterplanetaryCrossing(SolarSystem system, GridBlueprint blueprint)
    {
        CelestialBody earth = system.Earth;
        double altitude = ScaleAltitude(system, SafeEarthScenarioOrbitAltitudeMetres);
        double radius = earth.Radius + altitude;
        // When Earth has no Orbit, the direction falls back to prograde.
        bool prograde = earth.Orbit?.Prograde ?? true;
        // A negative speed flips the velocity to clockwise for retrograde. The vessel angle
        // switches from π to 0 to match.
        double speed = Math.Sqrt(earth.Mu / radius) * (prograde ? 1 : -1);
        Vessel vessel = Vessel("scenario-active", blueprint.Name, earth, blueprint, new Vec2D(radius, 0),
            new Vec2D(0, speed), prograde ? Math.PI : 0);
        vessel.State.RcsEnabled = false;
        SeedRails(vessel);
        return World(system, vessel);
    }

    /// <summary>
    /// Starts a carrier at apoapsis of an ellipse whose periapsis dips into Venus's atmosphere.
    /// </summary>
    private static WorldState VenusProbeAerobrake(SolarSystem system)
    {
        CelestialBody venus = system.ById("venus");
        double periapsisRadius = venus.Radius + venus.AtmosphereTopAltitude * VenusAerobrakePeriapsisAtmosphereFraction;
        double apoapsisRadius = venus.Radius + ScaleDistance(system, VenusAerobrakeApoapsisMetres);
        Vessel carrier = EllipticAtApoapsis("venus-carrier", Loc.Mark("Ishtar Carrier"), venus, CareerBlueprints.VenusProbeCarrier(),
            periapsisRadius, apoapsisRadius);
        return World(system, carrier);
    }

    /// <summary>
    /// This is the same aerobraking setup as for Venus, using Mars's own atmosphere fraction and a
    /// shorter scaled apoapsis.
    /// </summary>
    private static WorldState MarsProbeAerobrake(SolarSystem system)
    {
        CelestialBody mars = system.ById("mars");
        double periapsisRadius = mars.Radius + mars.AtmosphereTopAltitude * MarsAerobrakePeriapsisAtmosphereFraction;
        double apoapsisRadius = mars.Radius + ScaleDistance(system, MarsAerobrakeApoapsisMetres);
        Vessel probe = EllipticAtApoapsis("mars-rover-probe", Loc.Mark("Mars Rover Probe"), mars, CareerBlueprints.MarsRoverProbe(),
            periapsisRadius, apoapsisRadius);
        return World(system, probe);
    }

    private static WorldState VenusReturn(SolarSystem system)
    {
        CelestialBody venus = system.ById("venus");
        // The orbit altitude is the scaled 6,000,000 m or 1.2 times Venus's atmosphere top,
        // whichever is larger. This keeps the circular orbit above the air at small scales.
        double radius = venus.Radius + Math.Max(ScaleDistance(system, VenusReturnOrbitAltitudeMetres), venus.AtmosphereTopAltitude * 1.2);
        double speed = Math.Sqrt(venus.Mu / radius);
        Vessel returnShip = Vessel(
            "venus-return-ship", Loc.Mark("Venus Return Ship"), venus, CareerBlueprints.VenusReturnShip(),
            new Vec2D(radius, 0), new Vec2D(0, speed), Math.PI
        );
        SeedRails(returnShip);
        return World(system, returnShip);
    }

    /// <summary>
    /// Places the ascent vehicle on the Mars surface directly below the body centre, asleep and
    /// without rails.
    /// </summary>
    private static WorldState MarsAscentReturn(SolarSystem system)
    {
        CelestialBody mars = system.ById("mars");
        GridBlueprint ascentBlueprint = CareerBlueprints.MarsAscentVehicle();
        double ascentRadius = GridBlueprintPhysics.Of(ascentBlueprint, null, null, null).Height;
        double padAngle = -Math.PI / 2;
        Vec2D outward = new(Math.Cos(padAngle), Math.Sin(padAngle));
        Vec2D surfacePoint = outward * (mars.ContactRadiusAt(padAngle) + ascentRadius * 0.5 + IoScenarioClearanceMetres);
        Vessel ascentVehicle = Vessel(
            "mars-ascent-vehicle", Loc.Mark("Mars Ascent Vehicle"), mars, ascentBlueprint,
            surfacePoint, Vec2D.Zero, 0
        );
        ascentVehicle.Sleeping = true;
        return World(system, ascentVehicle);
    }

    /// <summary>
    /// Places the transfer vehicle and the tanker on concentric circular Earth orbits at the same
    /// angle, -π/2. They start radially aligned, with the tanker higher by the scaled separation.
    /// </summary>
    private static WorldState JupiterRefuelingTransfer(SolarSystem system)
    {
        CelestialBody earth = system.Earth;
        double transferRadius = earth.Radius + ScaleAltitude(system, JupiterTransferOrbitAltitudeMetres);
        double tankerRadius = transferRadius + ScaleDistance(system, JupiterTankerOrbitSeparationMetres);
        double transferSpeed = Math.Sqrt(earth.Mu / transferRadius);
        double tankerSpeed = Math.Sqrt(earth.Mu / tankerRadius);
        Vessel transfer = CircularOrbitVessel("jupiter-transfer", Loc.Mark("Jupiter Transfer Probe"), earth, CareerBlueprints.JupiterTransferVehicle(),
            transferRadius, transferSpeed, -Math.PI / 2, Math.PI / 2);
        // This runs after Vessel has seeded the tanks, so the seeded amounts are scaled down to
        // 3%.
        SetTankFillFraction(transfer, JupiterTransferInitialFuelFraction);
        Vessel tanker = CircularOrbitVessel("jupiter-tanker", Loc.Mark("Jupiter Fuel Depot"), earth, CareerBlueprints.JupiterFuelTanker(),
            tankerRadius, tankerSpeed, -Math.PI / 2, Math.PI);
        SeedRails(transfer);
        SeedRails(tanker);
        WorldState world = World(system, transfer, tanker);
        // Leave time warp already aimed at the fuel tanker; the player still performs the
        // refuelling rendezvous by hand.
        world.SetNavTargetVessel(tanker.Id);
        return world;
    }

    /// <summary>
    /// Places a probe asleep on Io's surface and a relay on a circular Ganymede orbit. The relay is
    /// made the navigation target, and only the relay gets rails.
    /// </summary>
    private static WorldState IoToGanymede(SolarSystem system)
    {
        CelestialBody io = system.ById("io");
        GridBlueprint probeBlueprint = CareerBlueprints.IoGanymedeProbe();
        double probeHeight = GridBlueprintPhysics.Of(probeBlueprint, null, null, null).Height;
        double probeAngle = -Math.PI / 2;
        Vec2D outward = new(Math.Cos(probeAngle), Math.Sin(probeAngle));
        Vec2D surfacePoint = outward * (io.ContactRadiusAt(probeAngle) + probeHeight * 0.5 + IoScenarioClearanceMetres);
        Vessel probe = Vessel(
            "io-probe", Loc.Mark("Io-Ganymede Probe"), io, probeBlueprint, surfacePoint,
            Vec2D.Zero, probeAngle + Math.PI / 2
        );
        probe.Sleeping = true;

        CelestialBody ganymede = system.ById("ganymede");
        double radius = ganymede.Radius + ScaleDistance(system, GanymedeRelayOrbitAltitudeMetres);
        double speed = Math.Sqrt(ganymede.Mu / radius);
        Vessel relay = CircularOrbitVessel(
            "ganymede-relay", Loc.Mark("Ganymede Docking Probe"), ganymede, CareerBlueprints.GanymedeRelay(),
            radius, speed, -Math.PI / 2, Math.PI
        );

        SeedRails(relay);
        WorldState world = World(system, probe, relay);
        world.SetNavTargetVessel(relay.Id);
        return world;
    }

    /// <summary>
    /// Places a carrier in a low circular Io orbit above the south point and a sleeping rover a
    /// short surface arc away. The rover is set as the navigation target.
    /// </summary>
    private static WorldState IoSurfaceLink(SolarSystem system)
    {
        CelestialBody io = system.ById("io");
        double carrierRadius = io.Radius + ScaleDistance(system, IoLandingOrbitAltitudeMetres);
        double carrierSpeed = Math.Sqrt(io.Mu / carrierRadius);
        Vessel carrier = CircularOrbitVessel("io-cargo-carrier", Loc.Mark("Io Surface Carrier"), io,
            CareerBlueprints.IoSurfaceCarrier(), carrierRadius, carrierSpeed, -Math.PI / 2,
            Math.PI / 2);
        SeedRails(carrier);

        // The arc length divided by the contact radius gives the angular offset. For example,
        // 1,000 m on a contact radius of 1,800,000 m is about 5.6e-4 rad counterclockwise from
        // -π/2.
        double angle = -Math.PI / 2 + ScaleDistance(system, IoSurveyRoverDistanceMetres) / io.ContactRadiusAt(-Math.PI / 2);
        GridBlueprint roverBlueprint = CareerBlueprints.IoDockingRover(Loc.Mark("Io Survey Rover"));
        double roverRadius = GridBlueprintPhysics.Of(roverBlueprint, null, null, null).Height;
        Vec2D outward = new(Math.Cos(angle), Math.Sin(angle));
        Vec2D surfacePoint = outward * (io.ContactRadiusAt(angle) + roverRadius * 0.5 + IoScenarioClearanceMetres);
        Vessel rover = Vessel(
            "io-survey-rover", Loc.Mark("Stranded Survey Rover"), io, roverBlueprint,
            surfacePoint, Vec2D.Zero, angle + Math.PI / 2
        );
        rover.Sleeping = true;

        WorldState world = World(system, carrier, rover);
        world.SetNavTargetVessel(rover.Id);
        return world;
    }

    /// <summary>
    /// Puts the vessel on the +x axis with purely tangential, counterclockwise velocity. That
    /// position is the apoapsis of the requested ellipse, and the vessel is seeded on rails.
    /// </summary>
    private static Vessel EllipticAtApoapsis(string id, string name, CelestialBody body, GridBlueprint blueprint,
        double periapsisRadius, double apoapsisRadius)
    {
        double semiMajorAxis = (periapsisRadius + apoapsisRadius) * 0.5;
        // This is vis-viva at apoapsis. With apoapsis twice the periapsis, a = 1.5 rp and the
        // speed squared is Mu/(3 rp).
        double apoapsisSpeed = Math.Sqrt(body.Mu * (2 / apoapsisRadius - 1 / semiMajorAxis));
        Vessel vessel = Vessel(id, name, body, blueprint, new Vec2D(apoapsisRadius, 0), new Vec2D(0, apoapsisSpeed), Math.PI);
        SeedRails(vessel);
        return vessel;
    }

    /// <summary>
    /// Puts the airplane at rest on the flattest dry Earth site found by SurfaceSpawnSite, starting
    /// the search from -π/2. The airplane is not seeded on rails.
    /// </summary>
    private static WorldState MaidenFlight(SolarSystem system)
    {
        CelestialBody earth = system.Earth;
        double padAngle = SurfaceSpawnSite.FlattestDryAngle(earth, -Math.PI / 2);
        GridBlueprint blueprint = CareerBlueprints.SimpleAirplane();
        double blueprintHeight = GridBlueprintPhysics.Of(blueprint, null, null, null).Height;
        Vec2D outward = new(Math.Cos(padAngle), Math.Sin(padAngle));
        // The literal 0.1 m clearance has the same value as IoScenarioClearanceMetres.
        Vec2D position = outward * (earth.ContactRadiusAt(padAngle) + blueprintHeight * 0.5 + 0.1);
        Vessel vessel = Vessel("trainer-plane", Loc.Mark("Simple Airplane"), earth, blueprint, position, Vec2D.Zero,
            padAngle + Math.PI / 2);
        return World(system, vessel);
    }

    /// <summary>
    /// Floats the boat at sea level on a fixed open-water angle. It is not on rails and has RCS
    /// off.
    /// </summary>
    private static WorldState HarborRun(SolarSystem system)
    {
        CelestialBody earth = system.Earth;
        // The scenario cannot be built without an ocean, so a missing Water throws
        // InvalidOperationException.
        Water ocean = earth.Water ?? throw new InvalidOperationException("Harbor Run needs an Earth with water.");
        GridBlueprint blueprint = CareerBlueprints.SimpleBoat();
        double blueprintHeight = GridBlueprintPhysics.Of(blueprint, null, null, null).Height;
        Vec2D position = new Vec2D(Math.Cos(OpenWaterSpawnAngleRadians), Math.Sin(OpenWaterSpawnAngleRadians))
                         * (earth.Radius + ocean.SeaLevel + blueprintHeight * 0.5);
        Vessel vessel = Vessel("trainer-boat", Loc.Mark("Simple Boat"), earth, blueprint, position, Vec2D.Zero, 3.0368723267948967);
        vessel.State.RcsEnabled = false;
        return World(system, vessel);
    }

    /// <summary>
    /// Places the rover at rest on a randomly chosen flat, dry site on Mars.
    /// </summary>
    private static WorldState MarsBreakdownDrill(SolarSystem system)
    {
        CelestialBody mars = system.ById("mars");
        double padAngle = RandomFlatSurfaceAngle(mars);
        GridBlueprint blueprint = CareerBlueprints.AdvancedRover();
        double blueprintHeight = GridBlueprintPhysics.Of(blueprint, null, null, null).Height;
        Vec2D outward = new(Math.Cos(padAngle), Math.Sin(padAngle));
        Vec2D position = outward * (mars.ContactRadiusAt(padAngle) + blueprintHeight * 0.5 + IoScenarioClearanceMetres);
        Vessel vessel = Vessel("breakdown-rover", Loc.Mark("Advanced Rover"), mars, blueprint, position, Vec2D.Zero,
            padAngle + Math.PI / 2);
        vessel.State.RcsEnabled = false;
        return World(system, vessel);
    }

    /// <summary>
    /// Samples BreakdownDrillScanSteps evenly spaced angles starting at 0. It keeps those with
    /// water coverage of at most 0.02 and a slope tangent of at most 0.05, then returns one of them
    /// uniformly at random. If no angle qualifies, it falls back to SurfaceSpawnSite's flattest dry
    /// angle, so a site is always returned.
    /// </summary>
    private static double RandomFlatSurfaceAngle(CelestialBody body)
    {
        var flat = new List<double>();
        const double step = (Math.PI * 2) / BreakdownDrillScanSteps;
        for (int i = 0; i < BreakdownDrillScanSteps; i++)
        {
            double angle = i * step;
            if (body.WaterCoverageAt(angle) > 0.02) continue;
            if (FootprintSlopeTan(body, angle) > BreakdownDrillFlatSlopeTan) continue;
            flat.Add(angle);
        }
        if (flat.Count == 0) return SurfaceSpawnSite.FlattestDryAngle(body, -Math.PI / 2);
        return flat[new Random().Next(flat.Count)];
    }

    private static double FootprintSlopeTan(CelestialBody body, double angle)
    {
        // The clamp to 1 keeps the half-arc division finite when the surface radius is zero or
        // negative.
        double r = Math.Max(body.SurfaceRadiusAt(angle), 1);
        // This converts 10 m of arc into radians, so the two samples straddle a 20 m footprint
        // around the angle.
        double halfArc = 10 / r;
        double up = body.SurfaceRadiusAt(angle + halfArc);
        double down = body.SurfaceRadiusAt(angle - halfArc);
        // The rise over the 20 m run approximates the slope tangent. For example, surface radii of
        // 3,390,012 m and 3,390,004 m give 8/20 = 0.4, which exceeds the 0.05 limit.
        return Math.Abs(up - down) / 20;
    }

    private static WorldState TerminalDescent(SolarSystem system)
    {
        CelestialBody moon = system.ById("moon");
        double targetAngle = SurfaceSpawnSite.FlattestDryAngle(moon, -Math.PI / 2);
        // The start height above the flattest dry lunar site is the scaled 6,000 m, but never
        // below 3,000 m.
        double distanceMetres = Math.Max(ScaleDistance(system, 6000), 3000);
        Vec2D radial = new(Math.Cos(targetAngle), Math.Sin(targetAngle));
        Vec2D tangent = new(-Math.Sin(targetAngle), Math.Cos(targetAngle));
        Vec2D position = radial * (moon.ContactRadiusAt(targetAngle) + distanceMetres);
        // The lander starts falling at 85 m/s toward the centre and drifting at 80 m/s
        // counterclockwise. These speeds are not scaled.
        Vec2D velocity = radial * -85 + tangent * 80;

        Vessel lander = Vessel("pallas-lander", Loc.Mark("Pallas Heavy Lander"), moon, CareerBlueprints.PallasHeavyLander(),
            position, velocity, targetAngle + Math.PI / 2);
        // The SAS hold is preset to the upright angle for the target site, the same
        // surface-angle-plus-π/2 value used for the spawn rotation.
        lander.State.SasEnabled = true;
        lander.State.SasTargetValid = true;
        lander.State.SasTargetAngle = targetAngle + Math.PI / 2;

        return World(system, lander);
    }

    /// <summary>
    /// Puts one vessel on the +x axis with the given tangential speed and seeds its rails. Its id
    /// is fixed as "scenario-active".
    /// </summary>
    private static WorldState SingleOrbit(SolarSystem system, CelestialBody body, string name, GridBlueprint blueprint, double radius,
        double tangentialSpeed)
    {
        Vessel vessel = Vessel("scenario-active", name, body, blueprint, new Vec2D(radius, 0),
            new Vec2D(0, tangentialSpeed), Math.PI);
        SeedRails(vessel);
        return World(system, vessel);
    }

    /// <summary>
    /// Every vessel in these scenarios is built here, starting with throttle 0, engine off and RCS
    /// on. Callers override those values afterwards where a scenario needs them.
    /// </summary>
    private static Vessel Vessel(string id, string name, CelestialBody body, GridBlueprint blueprint, Vec2D position,
        Vec2D velocity, double angle)
    {
        VesselState state = new()
        {
            Position = position,
            Velocity = velocity,
            Angle = angle,
            Throttle = 0,
            EngineOn = false,
            RcsEnabled = true
        };
        // The blueprint is unpacked against the state before the vessel exists. Fuel seeding and
        // the charge then apply to the constructed vessel.
        Vessel vessel = new(id, body, state, PackedSpares.Unpack(state, blueprint), name);
        VesselFuel.EnsureSeeded(vessel);
        // The charge is set after fuel seeding, so every scenario vessel starts with 1,000 kWh.
        vessel.State.ChargeKwh = 1000;
        return vessel;
    }

    private static WorldState World(SolarSystem system, params Vessel[] vessels)
    {
        // The first vessel's id goes to the WorldState constructor, so argument order matters to
        // callers. An empty vessels array makes vessels[0] throw.
        WorldState world = new(system, new List<Vessel>(vessels), vessels[0].Id);
        foreach (Vessel vessel in vessels)
            CrewSeats.SeedIfNeeded(vessel, world);
        return world;
    }

    private static void RandomizeSuppliedVessels(WorldState world, bool stockAppearance)
    {
        var random = new Random();
        foreach (Vessel vessel in world.Vessels)
        {
            if (vessel.Blueprint is null) continue;
            GridBlueprint randomized = CareerLiveryRandomizer.Apply(vessel.Blueprint, random, stockAppearance);
            // The vessel's blueprint is only replaced when Apply returns a different instance, so
            // an unchanged blueprint is never reassigned.
            if (!ReferenceEquals(randomized, vessel.Blueprint))
                vessel.SetBlueprint(randomized);
        }
    }

    /// <summary>
    /// Treats each tank's current seeded mass as its capacity and rescales it. For example, 1,000
    /// kg at 0.03 becomes 30 kg. A second call compounds the reduction. Parts without a tank entry
    /// are skipped, and a vessel with no blueprint is left untouched.
    /// </summary>
    private static void SetTankFillFraction(Vessel vessel, double fraction)
    {
        VersionedDictionary<string, double> tanks = vessel.State.TankFuelKg;
        GridBlueprint? blueprint = vessel.Blueprint;
        if (blueprint is null) return;

        foreach (GridPart placedBlueprintPart in blueprint.Parts)
        {
            string instanceId = placedBlueprintPart.InstanceId;
            if (!tanks.TryGetValue(instanceId, out double capacity)) continue;
            tanks[instanceId] = capacity * fraction;
        }
    }

    /// <summary>
    /// Derives Keplerian elements from the vessel's position, velocity and the primary body's Mu,
    /// and stores rails that start at time 0 with the current angle, angular velocity and precise
    /// position. When the solver returns null, the vessel's Rails are left unchanged.
    /// </summary>
    private static void SeedRails(Vessel vessel)
    {
        KeplerianElements? elements =
            OrbitSolver.FromStateVector(vessel.State.Position, vessel.State.Velocity, vessel.PrimaryBody.Mu);
        if (elements is null) return;
        RailsState railsState = new(elements, 0, vessel.PrimaryBody, vessel.State.Angle,
            vessel.State.AngularVelocity, vessel.State.PrecisePosition, vessel.State.Velocity,
            vessel.State.Angle, vessel.State.AngularVelocity, vessel.State.PrecisePosition);
        vessel.Rails = railsState;
    }

    private static double ScaleDistance(SolarSystem system, double metres)
    {
        return metres * system.LengthScale;
    }

    private static double ScaleAltitude(SolarSystem system, double metres)
    {
        // Raises the scaled altitude to at least 1.2 times Earth's atmosphere top, even when the
        // orbit is around another body. For example, with LengthScale 0.1 and a 70,000 m
        // atmosphere top, 300,000 m becomes 84,000 m instead of 30,000 m.
        return Math.Max(metres * system.LengthScale, system.Earth.AtmosphereTopAltitude * 1.2);
    }
}
