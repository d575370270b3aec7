using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

/// <summary>
/// Debug/test scenario presets that start a world in a prepared state.
/// </summary>
public static partial class DebugScenarios
{
    /// <summary>
    /// A vessel in deep interstellar transit at a chosen fraction of light speed,
    /// 5000 light-years out toward a randomly chosen distant navigable system,
    /// which is set as its interstellar target.
    /// </summary>
    public static WorldState InterstellarDeep(double speedFractionOfLight = 0.5,
        int seed = 1, double headingOffsetRadians = 0)
    {
        // The upper bound keeps the speed below light speed, so the Lorentz factor stays finite. A
        // negative fraction becomes 0. At 0.5 the factor is about 1.1547. At the cap of
        // 0.999999999 it is about 22,360.
        double fraction = Math.Clamp(speedFractionOfLight, 0.0, 0.999999999);
        WorldState world = InterstellarApproach();
        world.InfiniteFuel = true;
        world.ClearInterstellarTarget(); // detach from the approach-stage target
        Vessel vessel = world.ActiveVessel;
        // The per-vessel galaxy state is edited in place below.
        GarleZa.Core.Galaxy.InterstellarVesselState state = world.Galaxy.StateFor(vessel.Id);

        // Any navigable system between 200 thousand and 5 million light-years away.
        System.Collections.Generic.List<StarSystemDef> candidates = new();
        foreach (StarSystemDef sys in GalacticCatalog.Default.Systems)
        {
            // Both distance bounds are inclusive.
            if (sys.IsNavigable && sys.DistanceFromSolLightYears >= 200_000.0 &&
                sys.DistanceFromSolLightYears <= 5_000_000.0)
                candidates.Add(sys);
        }
        // The same seed and the same catalog always pick the same system. With no candidate in
        // range the preset falls back to a fixed system, and it throws only if that system is also
        // absent.
        StarSystemDef target = candidates.Count > 0
            ? candidates[new Random(seed).Next(candidates.Count)]
            : GalacticCatalog.Default.TryById(GalaxyCoreSystem.SystemId("andromeda"))
              ?? throw new InvalidOperationException("No far target star exists.");
        // The vessel is placed on the straight line from Sol toward the target, so its heading
        // points at the target system.
        Vec2D direction = target.PositionLightYears.Normalized();
        state.PositionLightYears = direction * 5000.0; // deep in transit
        state.EpochSimTime = world.SimTime;
        // The local frame origin is moved to the new position only after that position is set.
        // Reversing the order would anchor the frame at the approach-stage position.
        world.Galaxy.SetInterstellarLocalFrameOrigin(state.PositionLightYears);
        // 2.99792458e8 is light speed in m/s, so 0.5 gives a coordinate speed of about 1.499e8
        // m/s. The stored proper velocity is that speed times the Lorentz factor, about 1.731e8
        // m/s.
        world.Galaxy.TransitProperVelocity = RelativisticMotion.ProperVelocity(direction * (fraction * 2.99792458e8));
        // The coordinate velocity is derived back from the stored proper velocity rather than set
        // from the fraction directly, so the two velocities always agree.
        state.VelocityMetresPerSecond = RelativisticMotion.CoordinateVelocity(world.Galaxy.TransitProperVelocity);
        // With a zero offset the nose points along the direction of travel. The offset is in
        // radians and is added after that.
        vessel.State.Angle = direction.NoseAngle() + headingOffsetRadians;

        // The target is attached only after the vessel has been moved and given its velocity. A
        // rejected target throws with the reason the world gives, so callers never receive a world
        // without a target.
        if (!world.TrySetInterstellarTarget(target.Id, world.Galaxy.StarObjectId(target.Id), out string reason))
            throw new InvalidOperationException(reason);
        return world;
    }

    /// <summary>Total battery capacity in kWh over all resolvable parts of a blueprint.</summary>
    private static double BatteryCapacity(GridBlueprint blueprint)
    {
        double total = 0;
        foreach (GridPart part in blueprint.Parts)
        {
            PartDef? def = PartCatalog.Resolve(part);
            // Parts the catalog cannot resolve add nothing to the total. An empty blueprint yields
            // 0.
            if (def != null) total += BatteryNetwork.EffectiveMaxChargeKwh(part, def);
        }
        return total;
    }

    /// <summary>Stage-one craft in a circular 400 km orbit around the Moon.</summary>
    public static WorldState LunarOrbit()
    {
        SolarSystem system = SolarSystem.Standard();
        CelestialBody moon = system.ById("moon");
        double radius = moon.Radius + 400_000.0;
        // Circular speed is sqrt(mu / r). For example, mu = 4e14 and r = 6.8e6 give about 7670
        // m/s.
        double speed = Math.Sqrt(moon.Mu / radius);
        return SingleVesselWorld(system, moon, "Lunar Orbit", ShareCodeBlueprint(1),
            new Vec2D(radius, 0), new Vec2D(0, speed), 0);
    }

    /// <summary>Stage-one craft in Earth's frame just outside the Moon's sphere of
    /// influence, drifting back toward it, with the Moon targeted.</summary>
    public static WorldState MoonTransfer()
    {
        SolarSystem system = SolarSystem.Standard();
        CelestialBody earth = system.Earth;
        CelestialBody moon = system.ById("moon");
        // The offsets below are measured from the Moon's state at time 0.
        OrbitState moonState = OrbitSolver.StateAtTime(moon.Orbit, 0.0);
        // The X offset alone is 1.15 times the sphere-of-influence radius, so the craft always
        // starts outside it. The extra 8,000 km on Y moves it further off the line through the
        // Moon.
        var offset = new Vec2D(moon.SoiRadius * 1.15, 8_000_000);
        // This velocity is relative to the Moon's own velocity at time 0.
        var relative = new Vec2D(-800, 0); // moving back toward the Moon
        WorldState world = SingleVesselWorld(system, earth, "Moon Transfer", ShareCodeBlueprint(1),
            moonState.Position + offset, moonState.Velocity + relative, 0);
        world.SetNavTargetBody("moon");
        return world;
    }

    /// <summary>Stage-one craft at a 390 km periapsis, prograde on a transfer
    /// ellipse whose apoapsis lies 54,700 km up, with the Moon targeted.</summary>
    public static WorldState MoonIntercept()
    {
        SolarSystem system = SolarSystem.Standard();
        CelestialBody earth = system.Earth;
        double r1 = earth.Radius + 390_000.0;
        double r2 = earth.Radius + 54_700_000.0;
        double semi = (r1 + r2) / 2;
        // This is vis-viva at periapsis. With mu = 4e14, r1 = 6.8e6 and r2 = 6.1e7 the speed is
        // about 10,290 m/s, against 7670 m/s for a circular orbit at r1.
        double speed = Math.Sqrt(earth.Mu * (2 / r1 - 1 / semi));
        WorldState world = SingleVesselWorld(system, earth, "Moon Intercept", ShareCodeBlueprint(1),
            new Vec2D(r1, 0), new Vec2D(0, speed), 0);
        world.SetNavTargetBody("moon");
        return world;
    }

    /// <summary>
    /// Stage-one craft at the periapsis of an ellipse around Neptune (300 Mm to
    /// 2 Gm from its centre) with Nereid targeted and the engine running at 30%
    /// throttle.
    /// </summary>
    public static WorldState NereidAdjust()
    {
        SolarSystem system = SolarSystem.Standard();
        CelestialBody neptune = system.ById("neptune");
        double r1 = 3.0e8;
        double r2 = 2.0e9;
        double semi = (r1 + r2) / 2;
        double speed = Math.Sqrt(neptune.Mu * (2 / r1 - 1 / semi));
        WorldState world = SingleVesselWorld(system, neptune, "Nereid Adjust", ShareCodeBlueprint(1),
            new Vec2D(r1, 0), new Vec2D(0, -speed), 0);
        world.SetNavTargetBody("nereid");
        Vessel vessel = world.ActiveVessel;
        vessel.State.EngineOn = true;
        vessel.State.Throttle = 0.3;
        return world;
    }

    /// <summary>Stage-one craft in low Earth orbit with Mars targeted.</summary>
    public static WorldState MarsIntercept()
    {
        SolarSystem system = SolarSystem.Standard();
        CelestialBody earth = system.Earth;
        double radius = earth.Radius + 400_000.0;
        double speed = Math.Sqrt(earth.Mu / radius);
        WorldState world = SingleVesselWorld(system, earth, "Mars Intercept", ShareCodeBlueprint(1),
            new Vec2D(radius, 0), new Vec2D(0, -speed), 0);
        world.SetNavTargetBody("mars");
        return world;
    }

    /// <summary>Stage-one craft in a circular 100 km lunar orbit with Titan targeted.</summary>
    public static WorldState TitanIntercept()
    {
        SolarSystem system = SolarSystem.Standard();
        CelestialBody moon = system.ById("moon");
        double radius = moon.Radius + 100_000.0;
        double speed = Math.Sqrt(moon.Mu / radius);
        WorldState world = SingleVesselWorld(system, moon, "Titan Intercept", ShareCodeBlueprint(1),
            new Vec2D(radius, 0), new Vec2D(0, -speed), 0);
        world.SetNavTargetBody("titan");
        return world;
    }

    /// <summary>Cargo carrier in a circular 400 km Earth orbit.</summary>
    public static WorldState CargoBayOrbit() => CargoBayOrbit(singleDoor: false);

    /// <summary>Half-door cargo carrier in Earth orbit with a script that opens
    /// the lower bay doors at t=1 s.</summary>
    public static WorldState CargoBayHalfOrbitAutoOpen()
    {
        WorldState world = CargoBayOrbit(singleDoor: false, halfDoor: true);
        world.ActiveScript = TimedProgram("Auto Cargo Bay",
            (1.0, ActionKind.OpenCargoBay, "cc_bay_lo"));
        return world;
    }

    private static WorldState CargoBayOrbit(bool singleDoor, bool halfDoor = false)
    {
        SolarSystem system = SolarSystem.Standard();
        CelestialBody earth = system.Earth;
        double radius = earth.Radius + 400_000.0;
        double speed = Math.Sqrt(earth.Mu / radius);
        GridBlueprint blueprint = CargoBayCarrierBlueprint(singleDoor, halfDoor);
        var vessel = Vessel("cargo-carrier", "Cargo Carrier", earth, blueprint,
            new Vec2D(radius, 0), new Vec2D(0, -speed), Math.PI);
        // The battery starts full, at the summed capacity of all resolvable parts.
        vessel.State.ChargeKwh = BatteryCapacity(blueprint);
        SeedRails(vessel);
        return new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
    }

    /// <summary>The standard carrier with a script that opens the lower bay
    /// doors at t=1 s.</summary>
    public static WorldState CargoBayOrbitAutoOpen()
    {
        WorldState world = CargoBayOrbit(singleDoor: false);
        world.ActiveScript = TimedProgram("Auto Cargo Bay",
            (1.0, ActionKind.OpenCargoBay, "cc_bay_lo"));
        return world;
    }

    /// <summary>
    /// The single-door carrier in low Earth orbit with a script that opens the
    /// lower bay doors at t=1 s.
    /// </summary>
    public static WorldState CargoBaySideOrbitAutoOpen()
    {
        WorldState world = CargoBaySideOrbit();
        world.ActiveScript = TimedProgram("Auto Cargo Bay",
            (1.0, ActionKind.OpenCargoBay, "cc_bay_lo"));
        return world;
    }

    /// <summary>The single-door carrier without the auto-open script.</summary>
    public static WorldState CargoBaySideOrbit() => CargoBayOrbit(singleDoor: true);

    /// <summary>
    /// The standard carrier with a script that opens the lower bay doors at
    /// t=1 s and closes them again at t=5 s.
    /// </summary>
    public static WorldState CargoBayOrbitCycle()
    {
        // This calls the parameterless overload, so it uses the standard three-door carrier.
        WorldState world = CargoBayOrbit();
        world.ActiveScript = TimedProgram("Auto Cargo Bay Cycle",
            (1.0, ActionKind.OpenCargoBay, "cc_bay_lo"),
            (5.0, ActionKind.CloseCargoBay, "cc_bay_lo"));
        return world;
    }

    /// <summary>
    /// The standard carrier with a script holding an open command at t=1 s and
    /// a close command at t=0.6 s for the lower bay doors.
    /// </summary>
    public static WorldState CargoBayOrbitRapidCycle()
    {
        WorldState world = CargoBayOrbit();
        // These entries are listed out of time order: the close at 0.6 s comes before the open at
        // 1.0 s.
        world.ActiveScript = TimedProgram("Auto Cargo Bay Cycle",
            (1.0, ActionKind.OpenCargoBay, "cc_bay_lo"),
            (0.6, ActionKind.CloseCargoBay, "cc_bay_lo"));
        return world;
    }

    /// <summary>
    /// Nose carrier in a circular 400 km Earth orbit: its upper fairing sections
    /// and nose cone are flagged as a cargo bay. No script.
    /// </summary>
    public static WorldState CargoBayNoseOrbit()
    {
        SolarSystem system = SolarSystem.Standard();
        CelestialBody earth = system.Earth;
        double radius = earth.Radius + 400_000.0;
        double speed = Math.Sqrt(earth.Mu / radius);
        GridBlueprint blueprint = CargoBayNoseBlueprint();
        var vessel = Vessel("cargo-nose", "Nose Carrier", earth, blueprint,
            new Vec2D(radius, 0), new Vec2D(0, -speed), Math.PI);
        vessel.State.ChargeKwh = BatteryCapacity(blueprint);
        SeedRails(vessel);
        return new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
    }

    /// <summary>Nose carrier with a script that opens its lower wall at t=1 s.</summary>
    public static WorldState CargoBayNoseOrbitAutoOpen()
    {
        WorldState world = CargoBayNoseOrbit();
        world.ActiveScript = TimedProgram("Auto Cargo Bay",
            (1.0, ActionKind.OpenCargoBay, "cn_wall_lo"));
        return world;
    }

    /// <summary>
    /// Nose carrier with a script that opens its lower wall at t=1 s and closes
    /// it again at t=5 s.
    /// </summary>
    public static WorldState CargoBayNoseOrbitCycle()
    {
        WorldState world = CargoBayNoseOrbit();
        world.ActiveScript = TimedProgram("Auto Cargo Bay Cycle",
            (1.0, ActionKind.OpenCargoBay, "cn_wall_lo"),
            (5.0, ActionKind.CloseCargoBay, "cn_wall_lo"));
        return world;
    }

    /// <summary>
    /// Nose carrier: a command pod low on the stack, fairing walls and a nose
    /// cone flagged as a cargo bay around a second pod with tank and RCS
    /// thrusters, and a main tank and engine below.
    /// </summary>
    private static GridBlueprint CargoBayNoseBlueprint()
    {
        // Every flagged part passes false as the last argument to Part. The flag is set after
        // construction, on a copy made from the built part.
        GridPart Flagged(string id, PartChoice catalogId, int x, int y) =>
            new GridPart(Part(id, catalogId, x, y, false)) { FairingIsCargoBay = true };

        return new GridBlueprint
        {
            Name = "Nose Carrier",
            Parts = new[]
            {
                Part("cn_pod", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 10, false),
                Flagged("cn_wall_lo", new PartChoice("fairing_body", null, 4.0, 1.6), -10, 18),
                Flagged("cn_wall_mid", new PartChoice("fairing_body", null, 4.0, 1.6), -10, 26),
                Flagged("cn_wall_hi", new PartChoice("fairing_body", null, 2.8, 1.6), -7, 34),
                Flagged("cn_nose", new PartChoice("fairing_nosecone", null, 2.8, 3.4), -7, 42),
                Part("cn_cargo_pod", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 28, false),
                Part("cn_cargo_tank", new PartChoice("fuel_tank", null, 1.6, 0.8), -4, 24, false),
                Part("cn_cargo_rcs_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, 24, true),
                Part("cn_cargo_rcs_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, 24, false),
                Part("cn_tank", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, -6, false),
                Part("cn_eng", new PartChoice("engine_hawk", null, 1.6, 2.0), -4, -16, false)
            }
        };
    }

    /// <summary>
    /// Cargo carrier: a command pod above three anchored bay doors, a second pod
    /// with a fuel tank, and a main tank and engine below. The half-door variant
    /// keeps only the middle door's decal, drops the RCS thrusters and moves the
    /// second pod and its tank aside.
    /// </summary>
    public static GridBlueprint CargoBayCarrierBlueprint(bool singleDoor = false, bool halfDoor = false)
    {
        // The half-door layout keeps only the middle door's decal and has no RCS thrusters. Its
        // second pod and tank sit at x = -9 instead of -4.
        if (halfDoor)
            return new GridBlueprint
            {
                Name = "Cargo Carrier",
                Parts = new[]
                {
                    Part("cc_pod", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 34, false),
                    MakePart("cc_bay_lo", 10, null, singleDoor, halfDoor),
                    MakePart("cc_bay_mid", 18, new[]
                    {
                        new PartDecal
                        {
                            AssetId = "hazard_4x1",
                            LocalX = 0, LocalY = 3,
                            WidthCells = 20, HeightCells = 2
                        }
                    }, singleDoor, halfDoor),
                    MakePart("cc_bay_hi", 26, null, singleDoor, halfDoor),
                    Part("cc_cargo_pod", new PartChoice("command_vesta", null, 1.6, 1.6), -9, 20, false),
                    Part("cc_cargo_tank", new PartChoice("fuel_tank", null, 1.6, 0.8), -9, 16, false),
                    Part("cc_tank", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, -6, false),
                    Part("cc_eng", new PartChoice("engine_hawk", null, 1.6, 2.0), -4, -16, false)
                }
            };
        return new GridBlueprint
        {
            Name = "Cargo Carrier",
            Parts = new[]
            {
                Part("cc_pod", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 34, false),
                MakePart("cc_bay_lo", 10, new[]
                {
                    new PartDecal
                    {
                        AssetId = "SOLVENAR",
                        LocalX = 2, LocalY = 2,
                        WidthCells = 6, HeightCells = 4
                    }
                }, singleDoor, halfDoor),
                MakePart("cc_bay_mid", 18, new[]
                {
                    new PartDecal
                    {
                        AssetId = "hazard_4x1",
                        LocalX = 0, LocalY = 3,
                        WidthCells = 20, HeightCells = 2
                    }
                }, singleDoor, halfDoor),
                MakePart("cc_bay_hi", 26, new[]
                {
                    new PartDecal
                    {
                        AssetId = "checker_4",
                        LocalX = 11, LocalY = 2,
                        WidthCells = 5, HeightCells = 4,
                        FreeAngleDeg = 25
                    }
                }, singleDoor, halfDoor),
                Part("cc_cargo_pod", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 20, false),
                Part("cc_cargo_tank", new PartChoice("fuel_tank", null, 1.6, 0.8), -4, 16, false),
                Part("cc_cargo_rcs_l", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, 16, true),
                Part("cc_cargo_rcs_r", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, 16, false),
                Part("cc_cargo_rcs_l2", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, 20, true),
                Part("cc_cargo_rcs_r2", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, 20, false),
                Part("cc_tank", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, -6, false),
                Part("cc_eng", new PartChoice("engine_hawk", null, 1.6, 2.0), -4, -16, false)
            }
        };
    }

    /// <summary>
    /// Orbit blueprint in a circular 400 km orbit around Io, battery charged.
    /// </summary>
    public static WorldState IoOrbit()
    {
        SolarSystem system = SolarSystem.Standard();
        CelestialBody io = system.ById("io");
        double radius = io.Radius + 400_000.0;
        double speed = Math.Sqrt(io.Mu / radius);
        GridBlueprint blueprint = OrbitBlueprint();
        var vessel = Vessel("v1", "Io Orbit", io, blueprint,
            new Vec2D(radius, 0), new Vec2D(0, -speed), Math.PI);
        vessel.State.ChargeKwh = BatteryCapacity(blueprint);
        return new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
    }

    /// <summary>
    /// Atmosphere warnings: the active two-stage craft in a circular 400 km Earth
    /// orbit, plus two two-stage probes inside Jupiter, 2000 km and 2050 km above
    /// its radius, moving sideways at 200 m/s. Parts are indestructible.
    /// </summary>
    public static WorldState AtmosphereWarning()
    {
        SolarSystem system = SolarSystem.Standard();
        CelestialBody earth = system.Earth;
        CelestialBody jupiter = system.ById("jupiter");

        GridBlueprint blueprint = TwoStagesBlueprint();
        double leoRadius = earth.Radius + 400_000.0;
        double leoSpeed = Math.Sqrt(earth.Mu / leoRadius);
        var orbiter = Vessel("atmo-warn-active", "Earth Orbiter", earth, blueprint,
            new Vec2D(leoRadius, 0), new Vec2D(0, -leoSpeed), Math.PI);
        orbiter.State.ChargeKwh = BatteryCapacity(blueprint);
        SeedRails(orbiter);

        // Both probes start below Jupiter's centre at (0, -r), moving along +X. This makes the
        // motion tangential, not radial.
        double groundRadius = jupiter.Radius + 2_000_000.0;
        var probe = Vessel("atmo-warn-probe", "Jupiter Probe", jupiter,
            TwoStagesBlueprint(), new Vec2D(0, -groundRadius), new Vec2D(200, 0), Math.PI / 2);
        SeedRails(probe);

        // upper probe: 50 km higher
        double upperRadius = groundRadius + 50_000.0;
        var upperProbe = Vessel("atmo-warn-probe-upper", "Jupiter Probe Upper", jupiter,
            TwoStagesBlueprint(), new Vec2D(0, -upperRadius), new Vec2D(200, 0), Math.PI / 2);
        SeedRails(upperProbe);

        var world = new WorldState(system, new List<Vessel> { orbiter, probe, upperProbe }, orbiter.Id);
        world.IndestructibleParts = true; // warnings must not end in breakup
        return world;
    }

    /// <summary>A two-stage craft 500 km above the named gas giant's atmosphere
    /// top, moving sideways at 150 m/s. Throws if the body has no gas envelope.</summary>
    public static WorldState GasDive(string bodyId)
    {
        SolarSystem system = SolarSystem.Standard();
        CelestialBody body = system.ById(bodyId);
        if (body.Gas == null)
            throw new ArgumentException("Body '" + bodyId + "' has no gas envelope.", nameof(bodyId));

        // The radius adds the atmosphere-top altitude, so the craft always starts 500 km above the
        // envelope, whatever the envelope's height.
        double radius = body.Radius + body.AtmosphereTopAltitude + 500_000.0;
        GridBlueprint blueprint = TwoStagesBlueprint();
        var vessel = Vessel("gas-dive", body.DisplayName + " Diver", body, blueprint,
            new Vec2D(0, -radius), new Vec2D(150, 0), 0);
        vessel.State.ChargeKwh = BatteryCapacity(blueprint);
        SeedRails(vessel);
        return new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
    }

    /// <summary>A two-stage craft at rest 150 m above the named gas giant's core,
    /// with indestructible parts. Throws if the body has no gas envelope.</summary>
    public static WorldState GasCoreLanding(string bodyId)
    {
        SolarSystem system = SolarSystem.Standard();
        CelestialBody body = system.ById(bodyId);
        if (body.Gas == null)
            throw new ArgumentException("Body '" + bodyId + "' has no gas envelope.", nameof(bodyId));

        // The height is measured from the gas core radius, not from the body radius. With zero
        // velocity the craft starts at rest.
        double coreRadius = body.Gas.CoreRadius + 150.0;
        GridBlueprint blueprint = TwoStagesBlueprint();
        var vessel = Vessel("gas-core", body.DisplayName + " Core Lander", body, blueprint,
            new Vec2D(0, -coreRadius), Vec2D.Zero, 0);
        vessel.State.ChargeKwh = BatteryCapacity(blueprint);

        var world = new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
        world.IndestructibleParts = true;
        return world;
    }

    /// <summary>
    /// An entry craft of the given kind at a fraction of the body's atmosphere
    /// top, moving at a multiple of the local circular speed at the given entry
    /// angle, pointed retrograde. Throws if the body has no atmosphere.
    /// </summary>
    public static WorldState HeatshieldEntry(string bodyId, string craftKind, string label,
        double atmosphereTopFraction, double circularSpeedFactor = 1.0, double entryAngleDeg = 0.0,
        SolarSystemScale? systemScale = null)
    {
        // When no scale is given, the system is built at full scale.
        SolarSystem system = SolarSystem.Standard(systemScale ?? SolarSystemScale.Full);
        CelestialBody body = system.ById(bodyId);
        if (body.Atmosphere == null)
            throw new ArgumentException("Body '" + bodyId + "' has no atmosphere.", nameof(bodyId));

        // The fraction scales the atmosphere-top altitude, so 0.6 places the craft at 60% of that
        // height. A fraction above 1 starts the craft outside the atmosphere.
        double upperAltitude = body.AtmosphereTopAltitude * atmosphereTopFraction;
        // Gas bodies measure altitude from the surface radius at angle 0, and solid bodies from
        // their plain radius. The same fraction therefore gives different radii on the two kinds
        // of body.
        double surfaceRadius = body.Gas != null
            ? body.SurfaceRadiusAt(0) : body.Radius; // cloud-top sets the surface
        double radius = surfaceRadius + upperAltitude;
        // A factor of 1 gives circular speed. Below 1 the orbit dips, and a factor of sqrt(2),
        // about 1.414, reaches escape speed.
        double speed = circularSpeedFactor * Math.Sqrt(body.Mu / radius);
        Vec2D velocity = EntryVelocity(speed, entryAngleDeg);
        GridBlueprint blueprint = EntryCraftBlueprint(craftKind);
        var vessel = Vessel("hs-entry", label, body, blueprint,
            new Vec2D(radius, 0), velocity, RetrogradeAngle(velocity));
        vessel.State.ChargeKwh = BatteryCapacity(blueprint);
        SeedRails(vessel);
        return new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
    }

    /// <summary>
    /// Four shielded capsules of increasing size entering Earth's atmosphere
    /// side by side on the same entry.
    /// </summary>
    public static WorldState HeatshieldLadder() => HeatshieldEarthPack(new[]
    {
        ("vesta8", "Shield 1.6 m"), ("pallas12", "Shield 2.4 m"),
        ("lab18", "Shield 3.6 m"), ("heavy26", "Shield 5.2 m")
    });

    /// <summary>
    /// A shielded capsule beside a bare one, entering Earth's atmosphere on the
    /// same entry.
    /// </summary>
    public static WorldState HeatshieldVsBare() => HeatshieldEarthPack(new[]
    {
        ("vesta8", "Shielded Capsule"), ("bare", "Bare Capsule")
    });

    private static WorldState HeatshieldEarthPack(params (string craftKind, string label)[] craft)
    {
        SolarSystem system = SolarSystem.Standard();
        CelestialBody earth = system.Earth;
        double altitude = earth.AtmosphereTopAltitude * 0.6;
        double radius = earth.Radius + altitude;
        // Every craft in the pack enters at local circular speed, 8 degrees below horizontal, at
        // 60% of the atmosphere-top altitude.
        Vec2D baseVelocity = EntryVelocity(Math.Sqrt(earth.Mu / radius), 8.0);
        var vessels = new List<Vessel>(craft.Length);
        for (int i = 0; i < craft.Length; i++)
        {
            GridBlueprint blueprint = EntryCraftBlueprint(craft[i].craftKind);
            // 400 m apart along the entry circle
            double angle = i * 400.0 / radius;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            var position = new Vec2D(radius * cos, radius * sin);
            // The base velocity is rotated by the same angle as the position. Every craft
            // therefore keeps the same speed and the same entry angle to its own local horizontal.
            Vec2D velocity = new Vec2D(
                cos * baseVelocity.X - sin * baseVelocity.Y,
                sin * baseVelocity.X + cos * baseVelocity.Y);
            var vessel = Vessel("hs-pack" + i, craft[i].label, earth, blueprint,
                position, velocity, RetrogradeAngle(velocity));
            vessel.State.ChargeKwh = BatteryCapacity(blueprint);
            SeedRails(vessel);
            vessels.Add(vessel);
        }
        // The first craft becomes the active vessel. An empty craft list throws here, because the
        // list has no element 0.
        return new WorldState(system, vessels, vessels[0].Id);
    }

    /// <summary>Velocity at a position on the +X axis, tilted inward from the
    /// local horizontal by the entry angle.</summary>
    private static Vec2D EntryVelocity(double speed, double entryAngleDeg)
    {
        // At a position on +X the local horizontal is +Y and inward is -X. At 8 degrees and 7800
        // m/s this gives about (-1085, 7724).
        double angle = entryAngleDeg * Math.PI / 180.0;
        return new Vec2D(-speed * Math.Sin(angle), speed * Math.Cos(angle));
    }

    /// <summary>Nose angle that points the craft against its velocity.</summary>
    private static double RetrogradeAngle(Vec2D vel) =>
        Math.Atan2(vel.Y, vel.X) - Math.PI / 2;
}
