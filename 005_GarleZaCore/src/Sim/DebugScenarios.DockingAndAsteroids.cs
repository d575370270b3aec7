/*
 * Builds preset WorldState scenarios for docking, rendezvous, collision, asteroid grabbing, binary
 * SOI, joint articulation and many-vessel stress tests. Most public methods create the standard or
 * a custom solar system and place vessels with positions and velocities derived from circular
 * speed sqrt(Mu/r) or vis-viva. They then adjust per-vessel state such as SAS, battery charge,
 * joints or Kind and wrap the vessels in a WorldState, often setting a nav target. Wherever a
 * vessel list is built here, its first entry is made active. The usual order is: build the vessel,
 * change its state, call SeedRails, then construct the world; steps that need the world, such as
 * GrabberResolver.Toggle, come after it.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Preset worlds for testing and debugging the simulation.
/// </summary>
public static partial class DebugScenarios
{
    /// <summary>The named entry test craft, stacked bottom-up on the 0.2 m grid.</summary>
    static GridBlueprint EntryCraftBlueprint(string kind)
    {
        // kind picks a fixed part list ordered bottom to top, so heat shields come first and
        // parachutes last; an unknown kind throws ArgumentException before any catalog lookup
        // happens.
        var (name, parts) = kind switch
        {
            "vesta8" => ("Entry Capsule 1.6 m",
                new[] { new PartChoice("heatshield", null, 1.6, 0.2), new PartChoice("command_vesta", null, 1.6, 1.6), new PartChoice("parachute", null, 0.4, 0.2) }),
            "bare" => ("Entry Capsule (No Shield)",
                new[] { new PartChoice("command_vesta", null, 1.6, 1.6), new PartChoice("parachute", null, 0.4, 0.2) }),
            "pallas12" => ("Entry Capsule 2.4 m",
                new[] { new PartChoice("heatshield", null, 2.4, 0.2), new PartChoice("command_pallas", null, 2.4, 2.0), new PartChoice("parachute", null, 0.8, 0.4) }),
            "lab18" => ("Entry Stack 3.6 m",
                new[] { new PartChoice("heatshield", null, 3.6, 0.4), new PartChoice("fuel_tank", null, 3.6, 1.8), new PartChoice("command_vesta", null, 1.6, 1.6), new PartChoice("parachute", null, 0.4, 0.2) }),
            "heavy26" => ("Entry Stack 5.2 m",
                new[] { new PartChoice("heatshield", null, 5.2, 0.6), new PartChoice("fuel_tank", null, 5.2, 2.6), new PartChoice("command_pallas", null, 2.4, 2.0), new PartChoice("parachute", null, 0.8, 0.4) }),
            "super44" => ("Entry Stack 8.8 m",
                new[] { new PartChoice("heatshield", null, 8.8, 1.0), new PartChoice("fuel_tank", null, 8.8, 2.2), new PartChoice("command_pallas", null, 2.4, 2.0), new PartChoice("parachute", null, 0.8, 0.4) }),
            _ => throw new ArgumentException($"Unknown entry craft '{kind}'.", nameof(kind)),
        };
        // Converts metres to whole grid cells of 0.2 m, rounding to the nearest cell, e.g. 1.6 m
        // gives 8 cells and 0.4 m gives 2.
        int cells(double metres) => (int)Math.Round(metres / 0.2);
        var gridParts = new List<GridPart>(parts.Length);
        int row = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            // Layout below uses the size of the resolved catalog definition, not the width and
            // height written in the choice; a choice the catalog can't resolve throws rather than
            // leaving a gap in the stack.
            PartDef def = PartCatalog.Resolve(parts[i]) ?? throw new ArgumentException($"Part '{parts[i]}' missing from catalog.");
            // The 0.8 m parachute gets 3 deployment ticks; every other part gets 1.
            int deploymentTicks = parts[i].CatalogId == "parachute" && parts[i].Width == 0.8 ? 3 : 1;
            // The column offset of minus half the width in cells centres each part on x = 0: a 1.6
            // m part starts at column -4, a 0.4 m parachute at -1. Instance ids run p1, p2 and so
            // on in stacking order.
            var gridPart = Part($"p{i + 1}", parts[i], -cells(def.Width) / 2, row, false, 0, 1.0, true, 1, false, deploymentTicks);
            // Crewed parts start at full crew capacity.
            if (def.CrewCapacity > 0) gridPart = new GridPart(gridPart) { CrewCount = def.CrewCapacity };
            gridParts.Add(gridPart);
            // Each part starts on the row where the previous one ended; for vesta8 the shield is
            // at row 0, the command part at row 1 and the parachute at row 9.
            row += cells(def.Height);
        }
        return new GridBlueprint { Name = name, Parts = gridParts };
    }

    /// <summary>Two docking craft in the same 150 km circular Earth orbit, 40 m apart; B is the nav target.</summary>
    public static WorldState OrbitDocking()
    {
        SolarSystem solarSystem = SolarSystem.Standard();
        CelestialBody earth = solarSystem.Earth;
        // r is measured from Earth's centre, so the 150 km altitude is added to the body radius.
        double r = earth.Radius + 150000;
        double vCircular = Math.Sqrt(earth.Mu / r);
        GridBlueprint blueprint = OrbitDockingBlueprint();
        // A is placed on the +x axis moving along +y at circular speed, and its angle is half a
        // turn from B's.
        Vessel a = Vessel("dock-a", "Docker A", earth, blueprint, new Vec2D(r, 0), new Vec2D(0, vCircular), Math.PI);
        // B shares A's orbit, 40 m ahead.
        Vessel b = Vessel("dock-b", "Docker B", earth, blueprint, new Vec2D(r, 40), new Vec2D(0, vCircular), 0);
        SeedRails(a);
        SeedRails(b);
        // A is the active vessel and B becomes the nav target on the next line.
        var world = new WorldState(solarSystem, new List<Vessel> { a, b }, a.Id);
        world.SetNavTargetVessel(b.Id);
        return world;
    }

    /// <summary>Docking pair far apart: A in a 700 km orbit holding radial-out SAS, B in a 1,300 km orbit.</summary>
    public static WorldState OrbitDockingFar()
    {
        SolarSystem solarSystem = SolarSystem.Standard();
        CelestialBody earth = solarSystem.Earth;
        // Both values are radii from Earth's centre despite their names, 700 km and 1,300 km above
        // the surface.
        double leoAltitude = earth.Radius + 700000;
        double higherAltitude = earth.Radius + 1300000;
        double leoSpeed = Math.Sqrt(earth.Mu / leoAltitude);
        double higherSpeed = Math.Sqrt(earth.Mu / higherAltitude);
        GridBlueprint blueprint = OrbitDockingBlueprint();
        Vec2D noseLeftAngleA = new(leoAltitude, 0);
        double noseLeftAngleAlt = noseLeftAngleA.NoseAngle();
        Vessel a = Vessel("dock-a", "Docker A", earth, blueprint, noseLeftAngleA, new Vec2D(0, leoSpeed), noseLeftAngleAlt);
        // Setting the spin to v/r, the orbit's angular rate, makes the craft turn once per orbit,
        // so its attitude stays fixed relative to the radial direction from the start.
        a.State.AngularVelocity = leoSpeed / leoAltitude;
        a.State.SasEnabled = true;
        a.State.SasMode = SasHoldMode.RadialOut;
        a.State.SasTargetValid = true;
        // The SAS target angle is the same angle the vessel was spawned with, so SAS starts out
        // holding its current attitude.
        a.State.SasTargetAngle = noseLeftAngleAlt;
        Vessel target = Vessel("dock-b", "Docker B", earth, blueprint, new Vec2D(higherAltitude, 0), new Vec2D(0, higherSpeed), 0.0);
        SeedRails(a);
        SeedRails(target);
        var world = new WorldState(solarSystem, new List<Vessel> { a, target }, a.Id);
        world.SetNavTargetVessel(target.Id);
        return world;
    }

    /// <summary>
    /// Sets both cheat flags on the given world and returns that same instance, so it can wrap a
    /// scenario call.
    /// </summary>
    static WorldState FreeFlight(WorldState world)
    {
        world.InfiniteFuel = true;
        world.IndestructibleParts = true;
        return world;
    }

    /// <summary><see cref="OrbitDockingFar"/> with the active craft on a transfer ellipse from
    /// 700 km up to 1,600 km.</summary>
    public static WorldState OrbitDockingCross()
    {
        // Starts from the far docking world, keeping B, the nav target and A's SAS setup, and only
        // replaces A's velocity.
        WorldState world = OrbitDockingFar();
        Vessel a = world.ActiveVessel;
        CelestialBody earth = world.SolarSystem.Earth;
        double radius = earth.Radius + 700000;
        double otherSemiMajor = earth.Radius + 1600000;
        // otherSemiMajor holds the far radius, so semiMajor is the mean of the 700 km and 1,600 km
        // radii, the semi-major axis of the ellipse touching both.
        double semiMajor = 0.5 * (radius + otherSemiMajor);
        // Vis-viva v = sqrt(Mu(2/r - 1/a)); because r is below a, this is faster than circular
        // speed, and with the velocity tangent at r, the current point is periapsis and apoapsis
        // lies at the 1,600 km radius.
        double speed = Math.Sqrt(earth.Mu * (2 / radius - 1 / semiMajor));
        a.State.Velocity = new Vec2D(0, speed);
        // Seeded again because the SeedRails call inside OrbitDockingFar ran while A still had its
        // circular velocity.
        SeedRails(a);
        return world;
    }

    /// <summary>A small craft in a circular orbit 60,000 km from the Pluto–Charon pair's centre,
    /// with infinite fuel and indestructible parts.</summary>
    public static WorldState PlutoCharonOrbit()
    {
        SolarSystem solarSystem = SolarSystem.Standard();
        CelestialBody pair = solarSystem.ById("pluto_charon");
        // 6e7 m is taken from the pair's centre with no body radius added.
        double orbitRadius = 6e7;
        double speed = Math.Sqrt(pair.Mu / orbitRadius);
        // Local factory so the probe vessel and the final vessel share the same id, body,
        // position, velocity and angle and differ only in blueprint.
        Vessel Make(GridBlueprint blueprint) => Vessel("pluto-charon-orbit", "Pluto-Charon Surveyor", pair, blueprint,
            new Vec2D(orbitRadius, 0), new Vec2D(0, speed), Math.PI);
        GridBlueprint baseBlueprint = OrbitDockingBinaryBlueprint();
        // The SAS calibration comes from the craft's own thrust direction, not from a
        // hard-coded craft-specific value.
        double calibration = ThrustAlignedSasCalibration(Make(baseBlueprint));
        // The calibration is stored in the blueprint and, on the next line, in the vessel state as
        // well.
        Vessel vessel = Make(baseBlueprint.With(sasCalibration: calibration));
        vessel.State.SasCalibration = calibration;
        SeedRails(vessel);
        var world = new WorldState(solarSystem, new List<Vessel> { vessel }, vessel.Id);
        world.InfiniteFuel = true;
        world.IndestructibleParts = true;
        return world;
    }

    /// <summary>The SAS calibration angle that lines the craft's thrust direction up with its nose,
    /// measured relative to the control part's offset.</summary>
    static double ThrustAlignedSasCalibration(Vessel vessel)
    {
        Vec2D thrustDirection = InterstellarFlightResolver.ThrustDirection(vessel);
        // Atan2(x, -y) measures the angle from the -y direction: thrust (0, -1) gives 0 and thrust
        // (1, 0) gives pi/2.
        double progradeAngle = Math.Atan2(thrustDirection.X, -thrustDirection.Y);
        // Subtracting the vessel's current angle and the control part offset leaves only the angle
        // between thrust and the control frame, which is then normalised.
        return SasCalibrationAngle.Normalize(progradeAngle - vessel.State.Angle - VesselControlFrame.ControlPartOffset(vessel));
    }

    /// <summary>Two 1,000 km-radius planets on a 3,600 km binary orbit about a star, with a craft
    /// 300 km from the pair's centre, for binary SOI tests.</summary>
    public static WorldState BinarySoiAdjacent()
    {
        // Star definition with no parent; its colours are given as packed 32-bit values.
        BodyDef star = new() { Id = "asterion", Name = "Asterion", Radius = 700_000_000, SurfaceGravity = 274, Appearance = new BodyAppearance { OceanColor = 0xFF_FF_C4_6B, SurfaceColor = 0xFF_FF_C4_6B, AtmosphereColor = 0xFF_FF_A0_40 } };
        // The pair body holds the two members' binary orbit and itself orbits the star; it sets no
        // radius or surface gravity of its own.
        BodyDef pair = new()
        {
            Id = "kestrel", Name = "Kestrel Binary", ParentId = star.Id,
            Orbit = new BodyOrbitDef(1.2e11, 1.2e11, 0, 0.4, true),
            Binary = new BodyBinaryDef("aurelia", "brontes", new BodyOrbitDef(3.6e6, 3.6e6, 0, 0, true)),
            Appearance = new BodyAppearance { OceanColor = 0xFF_9A_A0_AA, SurfaceColor = 0xFF_9A_A0_AA },
        };
        // Both members come from the same helper, so they differ only in id, name and colour.
        BodyDef planetA = BinaryTestPlanet("aurelia", "Aurelia", pair.Id, 0xFF_6E_A8_E8);
        BodyDef planetB = BinaryTestPlanet("brontes", "Brontes", pair.Id, 0xFF_E3_8A_63);
        // FromCatalog resolves parent and binary links by id, so star, pair and both members must
        // all be in this list.
        SolarSystem system = SolarSystem.FromCatalog(new[] { star, pair, planetA, planetB }, SolarSystemScale.Full, TerrainGeneration.ContinuousSeams);
        CelestialBody binaryParent = system.ById(pair.Id);
        double orbitR = 300_000;
        // Circular speed uses the pair's Mu, treating the binary as a single mass at its centre.
        double orbitVel = Math.Sqrt(binaryParent.Mu / orbitR);
        Vessel vessel = Vessel("binary-soi-test", "Adjacent SOI Test Craft", binaryParent, OrbitBlueprint(), new Vec2D(orbitR, 0), new Vec2D(0, orbitVel), 0);
        SeedRails(vessel);
        return new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
    }

    /// <summary>
    /// Every test member has a 1,000 km radius and surface gravity 1.0, is flagged BinaryMember and
    /// uses one colour for ocean, surface and atmosphere.
    /// </summary>
    static BodyDef BinaryTestPlanet(string id, string name, string parentId, uint colour) => new()
    {
        Id = id, Name = name, Radius = 1e6, SurfaceGravity = 1.0, ParentId = parentId,
        BinaryMember = true, Kind = "planet",
        Appearance = new BodyAppearance { OceanColor = colour, SurfaceColor = colour, AtmosphereColor = colour },
    };

    /// <summary>Docker A in a 700 km Earth orbit targeting Docker B in a 400 km circular Mars orbit.</summary>
    public static WorldState OrbitDockingMars()
    {
        SolarSystem solarSystem = SolarSystem.Standard();
        CelestialBody earth = solarSystem.Earth;
        CelestialBody mars = solarSystem.ById("mars");
        double leoRadius = earth.Radius + 700000;
        double stationRadius = mars.Radius + 400000;
        double leoSpeed = Math.Sqrt(earth.Mu / leoRadius);
        double stationSpeed = Math.Sqrt(mars.Mu / stationRadius);
        GridBlueprint blueprint = OrbitDockingBlueprint();
        // Docker A circles Earth while Docker B circles Mars, so the nav target lies around a
        // different parent body than the active craft.
        Vessel craft = Vessel("dock-a", "Docker A", earth, blueprint, new Vec2D(leoRadius, 0), new Vec2D(0, leoSpeed), Math.PI);
        Vessel station = Vessel("dock-b", "Docker B", mars, blueprint, new Vec2D(stationRadius, 0), new Vec2D(0, stationSpeed), 0.0);
        SeedRails(craft);
        SeedRails(station);
        var world = new WorldState(solarSystem, new List<Vessel> { craft, station }, craft.Id);
        world.SetNavTargetVessel(station.Id);
        return world;
    }

    /// <summary>A craft resting on Earth's surface targeting a craft in a 400 km Mars orbit,
    /// for the camera-transition checks.</summary>
    public static WorldState CameraTransitionSurface()
    {
        SolarSystem solarSystem = SolarSystem.Standard();
        CelestialBody earth = solarSystem.Earth;
        CelestialBody mars = solarSystem.ById("mars");
        GridBlueprint blueprint = OrbitDockingBlueprint();
        GridBlueprintPhysics physics = GridBlueprintPhysics.Of(blueprint);
        // An angle of -pi/2 points along -y, matching the spawn position (0, -surfaceRadius).
        double angle = -Math.PI / 2;
        // Adding half the blueprint height puts the craft's centre that far above the terrain
        // radius at this angle, so its base rests on the surface.
        double surfaceRadius = earth.SurfaceRadiusAt(angle) + physics.Height * 0.5;
        Vessel craft = Vessel("surface-source", "Surface Source", earth, blueprint,
            new Vec2D(0, -surfaceRadius), Vec2D.Zero, SurfaceAlignedAngle(angle));
        // The surface craft has zero velocity, starts sleeping and gets no SeedRails call; only
        // the Mars target is seeded.
        craft.Sleeping = true;
        double targetRadius = mars.Radius + 400000;
        double targetSpeed = Math.Sqrt(mars.Mu / targetRadius);
        Vessel target = Vessel("mars-target", "Mars Target", mars, blueprint, new Vec2D(targetRadius, 0), new Vec2D(0, targetSpeed), Math.PI);
        SeedRails(target);
        var world = new WorldState(solarSystem, new List<Vessel> { craft, target }, craft.Id);
        world.SetNavTargetVessel(target.Id);
        return world;
    }

    /// <summary>Classic two-impulse transfer scenario: active craft below, target above in the
    /// same plane. Head prograde to raise, coast to the target's orbit, then match its speed.</summary>
    public static WorldState Rendezvous()
    {
        SolarSystem solarSystem = SolarSystem.Standard();
        CelestialBody earth = solarSystem.Earth;
        double chaserRadius = earth.Radius + 200000;
        double targetRadius = earth.Radius + 900000;
        double chaserSpeed = Math.Sqrt(earth.Mu / chaserRadius);
        double targetSpeed = Math.Sqrt(earth.Mu / targetRadius);
        GridBlueprint blueprint = OrbitDockingBlueprint();
        Vessel chaser = Vessel("rdv-chaser", "Chaser", earth, blueprint, new Vec2D(chaserRadius, 0), new Vec2D(0, chaserSpeed), Math.PI);
        // Despite its name, this value is used as the target's polar angle, placing it 35 degrees
        // ahead along the orbit.
        const double noseAngle = 35.0 * (Math.PI / 180);
        var targetPos = new Vec2D(targetRadius * Math.Cos(noseAngle), targetRadius * Math.Sin(noseAngle));
        // The velocity (-sin, cos) is the counterclockwise tangent at the target's position, the
        // same sense as the chaser, which starts at (r, 0) moving along +y.
        var targetVel = new Vec2D(-targetSpeed * Math.Sin(noseAngle), targetSpeed * Math.Cos(noseAngle));
        Vessel target = Vessel("rdv-station", "Station", earth, blueprint, targetPos, targetVel, 0.0);
        SeedRails(chaser);
        SeedRails(target);
        var world = new WorldState(solarSystem, new List<Vessel> { chaser, target }, chaser.Id);
        world.SetNavTargetVessel(target.Id);
        return world;
    }

    /// <summary>Two craft in the same 150 km orbit, a small gap apart (RF_COLLISION_GAP, default
    /// 0.4 m), closing on each other at 90 m/s.</summary>
    public static WorldState OrbitCollision()
    {
        SolarSystem solarSystem = SolarSystem.Standard();
        CelestialBody earth = solarSystem.Earth;
        double r = earth.Radius + 150000;
        double vCircular = Math.Sqrt(earth.Mu / r);
        GridBlueprint blueprint = OrbitDockingBlueprint();
        // The gap comes from the RF_COLLISION_GAP environment value, default 0.4, and is halved so
        // each craft sits half of it from y = 0; with the default the positions are 0.4 m apart.
        double separation = EnvDouble("RF_COLLISION_GAP", 0.4) * 0.5;
        // A trails B along +y while moving 45 m/s faster than circular and B moves 45 m/s slower,
        // so they close at 90 m/s.
        Vessel a = Vessel("impact-a", "Impact A", earth, blueprint, new Vec2D(r, -separation), new Vec2D(0, vCircular + 45), 0);
        Vessel b = Vessel("impact-b", "Impact B", earth, blueprint, new Vec2D(r, separation), new Vec2D(0, vCircular - 45), Math.PI);
        SeedRails(a);
        SeedRails(b);
        // No nav target is set; A is the active vessel.
        return new WorldState(solarSystem, new List<Vessel> { a, b }, a.Id);
    }

    public static WorldState AsteroidLeo()
    {
        SolarSystem solarSystem = SolarSystem.Standard();
        CelestialBody earth = solarSystem.Earth;
        (Vec2D origin, Vec2D velocity) = StockAsteroidOrbit.StateAtApogee(earth);
        GridBlueprint pusherBlueprint = AsteroidPusherBlueprint();
        // The pusher sits 90 m along -y from the apogee point, with the apogee velocity.
        Vessel pusher = Vessel(
            "asteroid-pusher",
            "Asteroid Pusher",
            earth,
            pusherBlueprint,
            origin + new Vec2D(0, -90),
            velocity,
            Math.PI);
        // Charge is set to the capacity computed from the pusher's own blueprint.
        pusher.State.ChargeKwh = BatteryCapacity(pusherBlueprint); // full battery
        SeedRails(pusher);
        Vessel asteroid = Vessel(
            "asteroid-leo-1",
            StockAsteroidOrbit.VesselName,
            earth,
            AsteroidBlueprint(),
            origin + new Vec2D(0, 90),
            velocity + new Vec2D(0, 0.35),
            0);
        asteroid.Kind = VesselKind.Asteroid;
        // 0.015 rad/s is one turn roughly every 419 s.
        asteroid.State.AngularVelocity = 0.015;
        SeedRails(asteroid);
        var world = new WorldState(solarSystem, new List<Vessel> { pusher, asteroid }, pusher.Id);
        world.SetNavTargetVessel(asteroid.Id);
        return world;
    }

    public static WorldState GrabberAsteroid()
    {
        SolarSystem solarSystem = SolarSystem.Standard();
        CelestialBody earth = solarSystem.Earth;
        (Vec2D origin, Vec2D velocity) = StockAsteroidOrbit.StateAtApogee(earth);
        // The pusher sits 12 m from the asteroid, both with the apogee velocity, and neither is
        // given SeedRails here.
        GridBlueprint pusherBlueprint = GrabberPusherBlueprint();
        Vessel pusher = Vessel(
            "grabber-pusher",
            "Grabber Pusher",
            earth,
            pusherBlueprint,
            origin + new Vec2D(0, -12),
            velocity,
            Math.PI);
        pusher.State.ChargeKwh = BatteryCapacity(pusherBlueprint); // full battery
        Vessel asteroid = Vessel(
            "grabber-asteroid-1",
            "Grabbed Asteroid",
            earth,
            AsteroidBlueprint(),
            origin,
            velocity,
            0);
        asteroid.Kind = VesselKind.Asteroid;
        var world = new WorldState(solarSystem, new List<Vessel> { pusher, asteroid }, pusher.Id);
        // Toggle takes the world as an argument, so it runs only after the WorldState exists; the
        // grabber is addressed by the id string "grab".
        GrabberResolver.Toggle(world, pusher, "grab");
        world.InfiniteFuel = true;
        world.IndestructibleParts = true;
        world.SetNavTargetVessel(asteroid.Id);
        return world;
    }

    /// <summary>A large station with its grabbers, RCS on and two joints unlocked, next to an
    /// asteroid 40 m away, with infinite fuel and indestructible parts.</summary>
    public static WorldState GrabberAsteroidStation(GridBlueprint stationBlueprint)
    {
        SolarSystem solarSystem = SolarSystem.Standard();
        CelestialBody earth = solarSystem.Earth;
        (Vec2D origin, Vec2D velocity) = StockAsteroidOrbit.StateAtApogee(earth);
        // Every part is copied across unchanged except p353; if no part carries that id, the list
        // matches the input.
        var stationParts = new List<GridPart>(stationBlueprint.Parts.Count);
        foreach (GridPart part in stationBlueprint.Parts)
            // Part p353 is swapped for a 0.8 m grabber_4_4.
            stationParts.Add(part.InstanceId == "p353"
                ? new GridPart(part) { CatalogId = "grabber_4_4", WidthMetres = 0.8, HeightMetres = 0.8 }
                : part);
        var shortenedStation = stationBlueprint.With(parts: stationParts);
        Vessel station = Vessel("grabber-station", "Big Space Station", earth, RuntimeBlueprint(shortenedStation),
            origin, velocity, -Math.PI / 2);
        // Capacity is read from the runtime blueprint the vessel now holds, which includes the
        // swapped grabber.
        station.State.ChargeKwh = BatteryCapacity(station.Blueprint);
        station.State.RcsEnabled = true;
        // Both joints are unlocked and p350 is made the active one.
        station.State.UnlockedJointIds.Add("p347");
        station.State.UnlockedJointIds.Add("p350");
        station.State.ActiveJointId = "p350";
        // The asteroid starts 40 m along -y from the station with the same velocity.
        Vessel asteroid = Vessel("grabber-asteroid-1", "Grabbed Asteroid", earth, AsteroidBlueprint(),
            origin + new Vec2D(0, -40), velocity, 0);
        asteroid.Kind = VesselKind.Asteroid;
        var world = new WorldState(solarSystem, new List<Vessel> { station, asteroid }, station.Id);
        world.InfiniteFuel = true;
        world.IndestructibleParts = true;
        world.SetNavTargetVessel(asteroid.Id);
        return world;
    }

    public static WorldState GrabberPusher()
    {
        SolarSystem solarSystem = SolarSystem.Standard();
        CelestialBody earth = solarSystem.Earth;
        (Vec2D origin, Vec2D velocity) = StockAsteroidOrbit.StateAtApogee(earth);
        // Same 12 m layout as GrabberAsteroid, but built from a share-code blueprint whose grabber
        // is toggled by part id p43.
        GridBlueprint pusherBlueprint = GrabberShareCodeBlueprint();
        Vessel pusher = Vessel(
            "grabber-share-pusher",
            "Grabber Pusher",
            earth,
            pusherBlueprint,
            origin + new Vec2D(0, -12),
            velocity,
            Math.PI);
        pusher.State.ChargeKwh = BatteryCapacity(pusherBlueprint);
        Vessel asteroid = Vessel(
            "grabber-share-asteroid-1",
            "Grabbed Asteroid",
            earth,
            AsteroidBlueprint(),
            origin,
            velocity,
            0);
        asteroid.Kind = VesselKind.Asteroid;
        var world = new WorldState(solarSystem, new List<Vessel> { pusher, asteroid }, pusher.Id);
        GrabberResolver.Toggle(world, pusher, "p43");
        world.InfiniteFuel = true;
        world.IndestructibleParts = true;
        world.SetNavTargetVessel(asteroid.Id);
        return world;
    }

    /// <summary>Low Earth orbit craft with its joint unlocked and active and RCS on. Rails are
    /// dropped so the moving part is simulated rather than re-seated from the rails.</summary>
    public static WorldState JointArticulation()
    {
        WorldState world = LowEarthOrbitFromBlueprint("Joint Articulation", JointArticulationBlueprint());
        Vessel active = world.ActiveVessel;
        active.State.RcsEnabled = true;
        // The same id string is used for the active joint and the unlocked set.
        active.State.ActiveJointId = "joint";
        active.State.UnlockedJointIds.Add("joint");
        active.Rails = null;
        return world;
    }

    /// <summary>Seven craft across the solar system: four orbiters and three surface landers.</summary>
    public static WorldState ManyVessels()
    {
        Vessel Orbiter(string id, string name, CelestialBody body, GridBlueprint blueprint,
            double altitudeOrRadius, double spawnAngle)
        {
            // A body with no parent is the root, so the value is used as a radius from its centre,
            // e.g. 1.85e11 m around the sun; for every other body it is an altitude added to the
            // radius.
            double r = body.Parent == null ? altitudeOrRadius : body.Radius + altitudeOrRadius;
            double vCircular = Math.Sqrt(body.Mu / r);
            var pos = new Vec2D(Math.Cos(spawnAngle), Math.Sin(spawnAngle));
            // (-y, x) is the counterclockwise tangent, so every orbiter here moves
            // counterclockwise; the sun orbiter keeps angle 0 rather than a surface-aligned one.
            var tangent = new Vec2D(-pos.Y, pos.X);
            return Vessel(id, name, body, blueprint, pos * r, tangent * vCircular, body.Parent == null ? 0 : SurfaceAlignedAngle(spawnAngle));
        }
        Vessel SurfaceLander(string id, string name, CelestialBody body, GridBlueprint blueprint, double spawnAngle)
        {
            GridBlueprintPhysics physics = GridBlueprintPhysics.Of(blueprint);
            // Half the blueprint height above the local surface radius seats the lander's base on
            // the terrain; it spawns at rest and sleeping.
            double r = body.SurfaceRadiusAt(spawnAngle) + physics.Height * 0.5;
            var pos = new Vec2D(Math.Cos(spawnAngle), Math.Sin(spawnAngle));
            Vessel vessel = Vessel(id, name, body, blueprint, pos * r, Vec2D.Zero, SurfaceAlignedAngle(spawnAngle));
            vessel.Sleeping = true;
            return vessel;
        }
        SolarSystem solarSystem = SolarSystem.Standard();
        CelestialBody sun = solarSystem.ById("sun");
        CelestialBody mercury = solarSystem.ById("mercury");
        CelestialBody venus = solarSystem.ById("venus");
        CelestialBody jupiter = solarSystem.ById("jupiter");
        CelestialBody luna = solarSystem.ById("moon");
        CelestialBody mars = solarSystem.ById("mars");
        CelestialBody titan = solarSystem.ById("titan");
        // All seven craft share one blueprint, and no rails are seeded for any of them.
        GridBlueprint orbitPart = ShareCodeBlueprint(1);
        var vessels = new List<Vessel>
        {
            Orbiter("v1", "Cruiser", sun, orbitPart, 1.85e11, 0),
            Orbiter("v2", "Mercury Orbiter", mercury, orbitPart, 200000, 0.5),
            Orbiter("v3", "Venus Orbiter", venus, orbitPart, 500000, 1.2),
            Orbiter("v4", "Jupiter Orbiter", jupiter, orbitPart, 1e8, 2.1),
            SurfaceLander("v5", "Moon Lander", luna, orbitPart, 1.5),
            SurfaceLander("v6", "Mars Lander", mars, orbitPart, 0.7),
            SurfaceLander("v7", "Titan Lander", titan, orbitPart, 2.5),
        };
        // The first vessel, the sun cruiser, is the active one.
        return new WorldState(solarSystem, vessels, vessels[0].Id);
    }

    /// <summary>100 vessels on stock orbit parts (share code 1) spread across Earth orbit, for
    /// stress testing.</summary>
    public static WorldState OrbitStress100()
    {
        return OrbitStress100FromBlueprint("Orbiter", ShareCodeBlueprint(1));
    }

    /// <summary>The 100-vessel stress scenario under an arbitrary blueprint.</summary>
    public static WorldState OrbitStress100FromBlueprint(string vesselNamePrefix, GridBlueprint blueprint)
    {
        SolarSystem solarSystem = SolarSystem.Standard();
        CelestialBody earth = solarSystem.Earth;
        GridBlueprint orbitPart = RuntimeBlueprint(blueprint);
        var vessels = new List<Vessel>(100);
        for (int i = 0; i < 100; i++)
        {
            // Spreads 100 craft linearly from 200 km to 5,000 km altitude: i = 0 gives 200 km, i =
            // 99 gives 5,000 km, i = 50 about 2,624 km.
            double normalizedIndex = i / 99.0;
            double altitude = 200000 + normalizedIndex * (5000000 - 200000);
            double r = earth.Radius + altitude;
            double vCircular = Math.Sqrt(earth.Mu / r);
            // Speed factor between 1.0 and 1.3: i = 0 gives 1.0, i = 20 gives (140 % 100) = 40 and
            // about 1.121. Above 1.0 the spawn point becomes periapsis of an ellipse, and 1.3
            // stays below the escape factor of sqrt(2), so every orbit is bound.
            double eccentricityVariation = 1.0 + 0.3 * ((i * 7) % 100) / 99.0;
            double v = vCircular * eccentricityVariation;
            // The fractional part of i times 0.618... scatters spawn angles without repeats: i = 1
            // gives about 3.88 rad, i = 2 gives 0.236 of a turn, about 1.48 rad.
            double spawnAngle = 2 * Math.PI * ((i * 0.61803398875) % 1.0);
            var pos = new Vec2D(Math.Cos(spawnAngle), Math.Sin(spawnAngle));
            // Even indices orbit counterclockwise and odd ones clockwise.
            double direction = (i & 1) == 0 ? 1 : -1;
            var tangent = new Vec2D(-pos.Y, pos.X) * direction;
            Vessel vessel = Vessel(
                $"v{i + 1}",
                $"{vesselNamePrefix} {i + 1}",
                earth,
                orbitPart,
                pos * r,
                tangent * v,
                SurfaceAlignedAngle(spawnAngle));
            // Each vessel starts with a full battery for the runtime blueprint and gets its own
            // rails; ids run v1 to v100 and v1 is active.
            vessel.State.ChargeKwh = BatteryCapacity(orbitPart);
            SeedRails(vessel);
            vessels.Add(vessel);
        }
        return new WorldState(solarSystem, vessels, vessels[0].Id);
    }
}
