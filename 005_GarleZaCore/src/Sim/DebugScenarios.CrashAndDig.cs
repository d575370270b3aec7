using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;

namespace GarleZa.Core.Sim;

/// <summary>
/// Ready-made debug worlds — each isolates one test case that can be
/// re-flown on demand by selecting it.
/// </summary>
public static partial class DebugScenarios
{
    /// <summary>
    /// Drop test: the tier-3 share-code rocket 470 m above Earth's surface,
    /// drifting down and sideways with its nose along its velocity.
    /// </summary>
    public static WorldState ParachuteClusterTest()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        double r = earth.SurfaceRadiusAt(0) + 470;
        var pos = new Vec2D(r, 0);
        // With vel (-12, 3), Atan2 is about 2.90 rad, so the vessel angle is about 1.33 rad.
        var vel = new Vec2D(-12, 3);
        return SingleVesselWorld(
            system, earth, "Parachute Cluster", ShareCodeBlueprint(3), pos, vel,
            Math.Atan2(vel.Y, vel.X) - Math.PI / 2);
    }

    /// <summary>
    /// Chute crash test: the tier-1 share-code rocket with parachute "p4"
    /// already fully deployed, plunging straight down from 25 m above dry
    /// ground at 200 m/s. RF_CHUTECRASH_WATER moves it over angle 0;
    /// RF_CHUTECRASH_ALT and RF_CHUTECRASH_SPEED override height and speed.
    /// </summary>
    public static WorldState ParachuteCrashTest()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        // Any value above 0 selects water mode, which uses angle 0 in place of the dry-ground
        // search.
        double waterMode = EnvDouble("RF_CHUTECRASH_WATER", 0);
        double shoreAngle = waterMode > 0 ? 0 : DryDigAngle(earth, -1.5759160444);
        double alt = EnvDouble("RF_CHUTECRASH_ALT", 25);
        double speed = EnvDouble("RF_CHUTECRASH_SPEED", 200);
        double r = earth.SurfaceRadiusAt(shoreAngle) + alt;
        var pos = new Vec2D(Math.Cos(shoreAngle) * r, Math.Sin(shoreAngle) * r);
        // Points straight at the body's centre at the given speed.
        var vel = pos.Normalized() * -speed;
        var world = SingleVesselWorld(
            system, earth, "Parachute Crash", ShareCodeBlueprint(1), pos, vel,
            SurfaceAlignedAngle(shoreAngle));
        var vessel = world.ActiveVessel;
        vessel.State.ParachuteState["p4"] = ParachuteState.FullyDeployed;
        // Runs after "p4" is marked deployed so the rebuild sees the open canopy.
        ParachuteResolver.RebuildDeployedCanopies(vessel);
        return world;
    }

    /// <summary>
    /// Drop test: the tier-1 share-code rocket 1.5 km above Earth's radius,
    /// flying nose-first at (-340, 90) m/s.
    /// </summary>
    public static WorldState WaterCrash()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        // Measured from the nominal radius, not the terrain.
        double r = earth.Radius + 1500;
        var pos = new Vec2D(r, 0);
        // For (-340, 90), Atan2 is about 2.88 rad, so the vessel angle is about 1.31 rad.
        var vel = new Vec2D(-340, 90);
        return SingleVesselWorld(
            system, earth, "Water Crash", ShareCodeBlueprint(1), pos, vel,
            Math.Atan2(vel.Y, vel.X) - Math.PI / 2);
    }

    /// <summary>
    /// Bomb test: the bomb blueprint resting upright on Earth's surface.
    /// </summary>
    public static WorldState BombTest()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        var bomb = BombBlueprint();
        var phys = GridBlueprintPhysics.Of(bomb);
        // The centre sits half the bomb's height above the surface so its base rests on the
        // ground. The same angle sets radius, position and attitude.
        double r = earth.SurfaceRadiusAt(-1.5759160444) + phys.Height * 0.5;
        var pos = new Vec2D(Math.Cos(-1.5759160444) * r, Math.Sin(-1.5759160444) * r);
        var bombVessel = Vessel(
            "v1", "Bomb Test", earth, bomb, pos, Vec2D.Zero,
            SurfaceAlignedAngle(-1.5759160444));
        return new WorldState(system, new List<Vessel> { bombVessel }, bombVessel.Id);
    }

    /// <summary>
    /// Mini bomb drop: a TNT charge falling at 5 m/s from 30 m above dry
    /// ground, with a pod-on-tank target standing 4 m away and a second one
    /// 60 m away.
    /// </summary>
    public static WorldState MiniBombDropTest()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        double spawnAngle = DryDigAngle(earth, -1.5759160444);
        var u = new Vec2D(Math.Cos(spawnAngle), Math.Sin(spawnAngle));
        double ground = earth.SurfaceRadiusAt(spawnAngle);

        // A target rocket: probe pod on a fuel tank.
        GridBlueprint Target(string name) => new()
        {
            Name = name,
            Parts = new GridPart[]
            {
                Part("pod", new PartChoice("command_probe", null, 0.8, 0.6), gridX: 0, gridY: 8),
                Part("tank", new PartChoice("fuel_tank", null, 0.8, 1.6), gridX: 0, gridY: 0),
            },
        };

        Vessel Standing(string id, double metres)
        {
            var bp = Target(id);
            double height = GridBlueprintPhysics.Of(bp).Height;
            // Converts metres along the ground to an angle, using the radius at the bomb site for
            // both targets. On a 600,000 m radius, 4 m is about 6.7e-6 rad.
            var angle = spawnAngle + metres / ground;
            var at = new Vec2D(Math.Cos(angle), Math.Sin(angle)) *
                     (earth.SurfaceRadiusAt(angle) + height * 0.5);
            return Vessel(id, id, earth, bp, at, Vec2D.Zero, SurfaceAlignedAngle(angle));
        }

        var bombBp = new GridBlueprint
        {
            Name = "TNT",
            Parts = new GridPart[] { Part("b", new PartChoice("mini_bomb", null, 0.8, 0.4), gridX: 0, gridY: 0) },
        };
        // The bomb's centre, not its base, is 30 m above ground. u * -5 is 5 m/s straight down.
        var bombPos = u * (ground + 30);
        var bombVessel = Vessel(
            "bomb", "TNT", earth, bombBp, bombPos, u * -5,
            SurfaceAlignedAngle(spawnAngle));
        return new WorldState(system, new List<Vessel>
        {
            bombVessel,
            Standing("Near Target", 4),
            Standing("Far Target", StarSearchLightYears),
        }, bombVessel.Id);
    }

    /// <summary>
    /// BombTest with the bomb's yield raised to 50,000 kt.
    /// </summary>
    public static WorldState BombMaxTest()
    {
        var world = BombTest();
        var vessel = world.ActiveVessel;
        var blueprint = vessel.Blueprint;
        var parts = new List<GridPart>(blueprint.Parts.Count);
        foreach (var part in blueprint.Parts)
        {
            // Only bomb parts get the new yield. Every other part is kept as is.
            parts.Add(part.CatalogId == "bomb"
                ? new GridPart(part) { BombYieldKilotons = 50000 }
                : part);
        }
        vessel.SetBlueprint(blueprint.With(parts: parts));
        return world;
    }

    /// <summary>
    /// Flight termination test: the flight-termination blueprint at rest
    /// 2 km above Earth's radius.
    /// </summary>
    public static WorldState FlightTerminationTest()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        return SingleVesselWorld(
            system, earth,
            "FTS Test", FlightTerminationBlueprint(),
            new Vec2D(0, -(earth.Radius + 2000)),
            Vec2D.Zero, 0);
    }

    /// <summary>
    /// BombTest with the bomb's impact trigger switched off.
    /// </summary>
    public static WorldState BombSleepTest()
    {
        var world = BombTest();
        var vessel = world.ActiveVessel;
        var blueprint = vessel.Blueprint;
        var parts = new List<GridPart>(blueprint.Parts.Count);
        foreach (var part in blueprint.Parts)
        {
            // As in BombMaxTest, only bomb parts change, here losing their impact trigger.
            parts.Add(part.CatalogId == "bomb"
                ? new GridPart(part) { BombExplodesOnImpact = false }
                : part);
        }
        vessel.SetBlueprint(blueprint.With(parts: parts));
        return world;
    }

    /// <summary>
    /// The bomb resting on the Moon's surface with its impact trigger
    /// switched off.
    /// </summary>
    public static WorldState BombMoonTest()
    {
        var world = SurfaceRocketFromBlueprint("Bomb Moon Test", "moon", BombBlueprint(), 8);
        var vessel = world.ActiveVessel;
        var blueprint = vessel.Blueprint;
        var parts = new List<GridPart>(blueprint.Parts.Count);
        foreach (var part in blueprint.Parts)
        {
            parts.Add(part.CatalogId == "bomb"
                ? new GridPart(part) { BombExplodesOnImpact = false }
                : part);
        }
        vessel.SetBlueprint(blueprint.With(parts: parts));
        return world;
    }

    /// <summary>
    /// Stage separation test: the orbit blueprint 4 km up, climbing at
    /// 200 m/s, with a script that ignites the next stage after 3 s.
    /// </summary>
    public static WorldState StageSeparation()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;

        double alt = 4000;
        var dir = new Vec2D(1, 0);
        var pos = dir * (earth.Radius + alt);
        var up = new Vec2D(0, 1);
        // Normalising (-1, 15) gives about (-0.066, 0.998). At 200 m/s that is about (-13.3,
        // 199.6), nearly all along +Y while the position lies along +X.
        var outward = (up * 15 + dir * -1).Normalized();
        var vel = outward * 200;

        // The added pi/6 tilts the vessel 30 degrees from surface-aligned.
        var world = SingleVesselWorld(
            system, earth, "Stage Separation", OrbitBlueprint(), pos, vel,
            SurfaceAlignedAngle(0) + Math.PI / 6);
        // Auto Stage, as a player would type it into the script editor.
        world.ActiveScript = TimedProgram("Auto Stage", (3, ActionKind.EngineOn, null));
        return world;
    }

    /// <summary>
    /// Builds a script for the active vessel: each step gets its own phase
    /// and fires its action once that phase has run for the given seconds.
    /// A step naming a part binds that part to a role the action uses. The
    /// last step ends the program successfully.
    /// </summary>
    public static ProgramRunner TimedProgram(
        string name, params (double t, ActionKind kind, string? pick)[] steps)
    {
        var phases = new List<ProgramPhase>();
        var roles = new List<RoleBinding>();
        for (int i = 0; i < steps.Length; i++)
        {
            var (t, kind, pick) = steps[i];
            string? ignitor = null;
            if (pick != null)
            {
                // Role names come from the step index, so each picked part gets its own binding
                // even when two steps pick the same part. Steps without a pick pass a null role to
                // their action.
                ignitor = "part-" + i;
                roles.Add(new RoleBinding(ignitor, new[] { pick }, pick));
            }
            // Each trigger time counts from the start of that step's own phase, so the times add
            // up: steps (3, …) then (2, …) fire about 3 s and 5 s in. With no steps, the program
            // has no phases.
            phases.Add(new ProgramPhase(
                "step " + (i + 1),
                new[]
                {
                    new ProgramRule(
                        "step " + (i + 1),
                        new ProgramTrigger(TriggerKind.PhaseElapsed, t, null, null, null),
                        new[]
                        {
                            new ProgramAction(kind, 0, ignitor, null, SasHoldMode.Hold,
                                ProgramSound.Click, ProgramTargetChoice.Nearest, null),
                        },
                        null,
                        i == steps.Length - 1 ? RuleTransition.Success() : RuleTransition.Next),
                }));
        }
        return new ProgramRunner(
            new MissionProgram(name, phases, null, roles, false));
    }

    /// <summary>
    /// Separation burn test: the two-stage rocket 22 km up, moving outward
    /// at 120 m/s with its engine at full throttle, and a script that
    /// ignites the next stage after 1.5 s.
    /// </summary>
    public static WorldState SepBurn()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;

        double alt = 22000;
        var dir = new Vec2D(1, 0);
        var pos = dir * (earth.Radius + alt);
        // The position lies along dir, so dir * 120 is straight away from the body at 120 m/s.
        var world = SingleVesselWorld(
            system, earth, "Separation Burn", TwoStagesBlueprint(), pos,
            dir * 120, SurfaceAlignedAngle(0));
        var core = world.ActiveVessel.State;
        // The engine starts at full throttle, so the stage separation happens under thrust.
        core.EngineOn = true;
        core.Throttle = 1;
        // Auto Stage, as a player would type it into the script editor.
        world.ActiveScript = TimedProgram("Auto Stage", (1.5, ActionKind.EngineOn, null));
        return world;
    }

    /// <summary>
    /// Dig test world: a drill and a pod resting on dry ground of the body
    /// `bodyId`, crew seated and throttle off.
    /// </summary>
    public static WorldState DigTest(string bodyId)
    {
        var system = SolarSystem.Standard();
        // An unknown body id throws instead of returning a world.
        var body = system.TryById(bodyId)
            ?? throw new ArgumentException($"unknown body '{bodyId}'", nameof(bodyId));

        double angle = DryDigAngle(body, 0.8);
        var blueprint = RuntimeBlueprint(new GridBlueprint
        {
            Name = "Dig Bench",
            Parts = new[]
            {
                new GridPart
                {
                    InstanceId = "drill1",
                    CatalogId = "drill",
                    GridX = 0,
                    GridY = 0,
                    WidthMetres = 2.4,
                    HeightMetres = 2.4,
                },
                new GridPart
                {
                    InstanceId = "pod1",
                    CatalogId = "command_vesta",
                    GridX = 2,
                    GridY = 12,
                    WidthMetres = 1.6,
                    HeightMetres = 1.6,
                },
            },
        });
        var phys = GridBlueprintPhysics.Of(blueprint);
        // The extra 0.05 m starts the hull just clear of the contact radius instead of touching
        // it.
        double r = body.ContactRadiusAt(angle) + phys.Height * 0.5 + 0.05;
        var pos = new Vec2D(Math.Cos(angle), Math.Sin(angle)) * r;
        var world = SingleVesselWorld(
            system, body, "Dig Bench", blueprint, pos, Vec2D.Zero, SurfaceAlignedAngle(angle));
        var vessel = world.ActiveVessel;
        vessel.State.Throttle = 0;
        // Crew are seeded before RebuildPhysics. ClearEvents runs last so events raised during
        // setup are dropped.
        CrewSeats.SeedIfNeeded(vessel, world);
        vessel.RebuildPhysics();
        world.ClearEvents();
        return world;
    }

    /// <summary>
    /// Cave test world: carves a shaft and a tunnel into the body
    /// `bodyId`, then places a drilling lander in the cave with SAS
    /// holding its heading.
    /// </summary>
    public static WorldState CaveTest(string bodyId)
    {
        var system = SolarSystem.Standard();
        var body = system.TryById(bodyId)
            ?? throw new ArgumentException($"unknown body '{bodyId}'", nameof(bodyId));

        double angle = DryDigAngle(body, 0.8);
        double dig = body.DigStepRad;
        double surface = body.Radius + body.Terrain.HeightAt(angle, 0);
        // The shaft is made of radius-1.2 discs from 0.3 m to just under 9 m deep, 0.06 m apart
        // (about 145 discs). Its bottom meets the tunnel cut at 9 m.
        for (double d = 0.3; d < 9; d += 0.06)
            body.CarveDigDisc(angle, surface - d, 1.2, 0.08);
        // A tunnel along the surface, 9 m down.
        for (int i = 0; i < 140; i++)
            body.CarveDigDisc(angle + i * dig, surface - 9, 1.4, 0.08);
        // 100 dig steps lies inside the 140-step tunnel carved above.
        double step = angle + 100 * dig;
        // If no cave region is found 100 dig steps in, a second angle is tried. That attempt's
        // result is not checked, and top and floor are used as it leaves them.
        if (!TryCaveRegion(body, step, out double top, out double floor))
        {
            step = angle + StarSearchLightYears * dig;
            TryCaveRegion(body, step, out top, out floor);
        }

        var blueprint = new GridBlueprint
        {
            Name = "Cave Bench",
            Parts = new[]
            {
                new GridPart
                {
                    InstanceId = "drill1",
                    CatalogId = "drill",
                    GridX = 1,
                    GridY = 0,
                    WidthMetres = 1.2,
                    HeightMetres = 1.6,
                },
                new GridPart
                {
                    InstanceId = "pod1",
                    CatalogId = "command_vesta",
                    GridX = 0,
                    GridY = 8,
                    WidthMetres = 1.6,
                    HeightMetres = 1.6,
                },
            },
        };
        blueprint = RuntimeBlueprint(blueprint);
        var travel = new Vec2D(Math.Cos(step), Math.Sin(step));
        // The lander's centre sits halfway between floor and top along the radial line at `step`.
        // Its angle is `step` itself, the same value SAS is told to hold below.
        var world = SingleVesselWorld(
            system, body, "Cave Bench", blueprint,
            travel * ((floor + top) * 0.5), Vec2D.Zero, step);
        var vessel = world.ActiveVessel;
        // The SAS target equals the spawn angle, so SAS holds the starting attitude.
        vessel.State.SasEnabled = true;
        vessel.State.SasMode = SasHoldMode.Hold;
        vessel.State.SasTargetAngle = step;
        vessel.State.SasTargetValid = true;
        // The drill runs from the first frame.
        vessel.State.ActiveDrillIds.Add("drill1");
        CrewSeats.SeedIfNeeded(vessel, world);
        vessel.RebuildPhysics();
        world.ClearEvents();
        return world;
    }

    /// <summary>
    /// Material-stress scenario: the dig test world with a vertical shaft,
    /// stacked horizontal slots, vertical slots and two diagonal cuts carved
    /// into the ground below the lander.
    /// </summary>
    public static WorldState MaterialStress(string bodyId)
    {
        var world = DigTest(bodyId);
        var body = world.ActiveVessel.PrimaryBody;
        void Cut(Vec2D start, Vec2D end, double radius) =>
            body.CarveDigCapsule(start, end, radius, 0.25);
        var origin = world.ActiveVessel.State.Position;
        // The bench angle is recovered from the position DigTest chose.
        double angle = Math.Atan2(origin.Y, origin.X);
        var radial = new Vec2D(Math.Cos(angle), Math.Sin(angle));
        var tangent = new Vec2D(-radial.Y, radial.X);
        double surface = body.ContactRadiusAt(angle);

        // A vertical shaft of radius 1.5, from 2 m above the surface to 22 m below.
        Cut(radial * (surface + 2), radial * (surface - 22), 1.5);
        // 60 m slots at 6, 10, 14 and 18 m deep. The next depth, 22, exceeds the limit of 20.
        for (double depth = 6; depth <= 20; depth += 4)
        {
            var c = radial * (surface - depth);
            Cut(c - tangent * 30, c + tangent * 30, 1);
        }
        // Seven slots, 8 m apart from -24 to 24 m, each running from 5 to 21 m deep.
        for (double offset = -24; offset <= 24; offset += 8)
        {
            Cut(radial * (surface - 5) + tangent * offset,
                radial * (surface - 21) + tangent * offset, .9);
        }
        // Together with the next cut, this runs from one side 27 m out at 5 m deep to the opposite
        // side at 21 m, forming an X.
        Cut(radial * (surface - 5) - tangent * 27, radial * (surface - 21) + tangent * 27, 1);
        Cut(radial * (surface - 5) + tangent * 27, radial * (surface - 21) - tangent * 27, 1);
        return world;
    }

    /// <summary>
    /// Resting-angle picker for the test benches: the first angle, stepping
    /// 0.037 rad from `preferred`, whose terrain is dry and flat enough;
    /// failing that the first dry angle, and failing that `preferred`.
    /// </summary>
    static double DryDigAngle(CelestialBody body, double preferred)
    {
        double fallback = double.NaN;
        // 512 steps of 0.037 rad cover about 18.9 rad, roughly three full turns. If every angle is
        // ocean, the result is `preferred`.
        for (int step = 0; step < 512; step++)
        {
            double a = preferred + step * 0.037;
            if (body.IsOceanAt(a))
                continue;
            // Only the first dry angle is kept. Later dry but steep angles don't replace it.
            fallback = double.IsNaN(fallback) ? a : fallback;
            double r = body.ContactRadiusAt(a);
            // Dividing the slope by the radius turns it into rise per metre, to compare with a
            // tangent limit. The radius is floored at 1 to avoid dividing by zero.
            if (Math.Abs(body.Terrain.SlopeAt(a)) / Math.Max(r, 1.0) <= MaxDigBenchSlopeTan)
                return a;
        }
        return double.IsNaN(fallback) ? preferred : fallback;
    }

    /// <summary>
    /// EVA test: a single-pod lander resting on the Moon; its first crew
    /// member steps out and plants a flag.
    /// </summary>
    public static WorldState EvaMoon()
    {
        var system = SolarSystem.Standard();
        var moon = system.TryById("moon") ?? throw new InvalidOperationException("no moon");
        var blueprint = new GridBlueprint
        {
            Name = "EVA Lander",
            Parts = new[]
            {
                new GridPart
                {
                    InstanceId = "pod1",
                    CatalogId = "command_vesta",
                    GridX = 0,
                    GridY = 0,
                    WidthMetres = 1.6,
                    HeightMetres = 1.6,
                },
            },
        };
        // Falls back to 1.6 m when the catalog has no part at that size.
        double height = PartCatalog.AtSize("command_vesta", 1.6, 1.6)?.Height ?? 1.6;
        var pos = new Vec2D(Math.Cos(0.8), Math.Sin(0.8)) * (moon.ContactRadiusAt(0.8) + height * 0.5);
        var world = SingleVesselWorld(
            system, moon, "EVA Lander", blueprint, pos, Vec2D.Zero, SurfaceAlignedAngle(0.8));
        var vessel = world.ActiveVessel;
        vessel.State.Throttle = 0;
        // Seeding must come before Exit, which reads the first crew member of "pod1" from
        // CrewByPart.
        CrewSeats.SeedIfNeeded(vessel, world);
        vessel.RebuildPhysics();
        var result = EvaResolver.Exit(world, vessel, "pod1", vessel.State.CrewByPart["pod1"][0].Id);
        // Exit can return null. The flag is planted only when it returns a result.
        if (result != null)
            FlagResolver.Plant(world, result, null);
        world.ClearEvents();
        return world;
    }

    /// <summary>
    /// Ground impact test: the starter rocket 38 m above the ground, upside
    /// down, falling at 24 m/s. Height, speed, sideways speed, angle offset,
    /// spin and throttle can be overridden through the RF_STARTER_IMPACT_*
    /// environment variables.
    /// </summary>
    public static WorldState StarterGroundImpact()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        double alt = EnvDouble("RF_STARTER_IMPACT_ALT", 38);
        double speed = EnvDouble("RF_STARTER_IMPACT_SPEED", 24);
        double tangentSpeed = EnvDouble("RF_STARTER_IMPACT_TANGENT", 0);
        // The default offset of pi turns the rocket upside down.
        double angleOffset = EnvDouble("RF_STARTER_IMPACT_ANGLE_OFFSET", Math.PI);
        double angularVelocity = EnvDouble("RF_STARTER_IMPACT_ANGVEL", 0);
        double throttle = EnvDouble("RF_STARTER_IMPACT_THROTTLE", 0);
        var blueprint = DefaultBlueprints.Starter();
        var phys = GridBlueprintPhysics.Of(blueprint);
        var u = new Vec2D(Math.Cos(-1.5759160444), Math.Sin(-1.5759160444));
        var t = new Vec2D(-u.Y, u.X);
        // alt is measured from the vessel's base, since the centre first sits half its height
        // above the surface.
        double r = earth.SurfaceRadiusAt(-1.5759160444) + phys.Height * 0.5 + alt;
        var pos = u * r;
        // t is u turned a quarter turn, so the tangent speed runs along the ground.
        var vel = u * -speed + t * tangentSpeed;
        double angle = SurfaceAlignedAngle(-1.5759160444) + angleOffset;
        var world = SingleVesselWorld(system, earth, "Starter Ground Impact", blueprint, pos, vel, angle);
        var state = world.ActiveVessel.State;
        state.AngularVelocity = angularVelocity;
        // Overrides are clamped: 2 becomes 1 with the engine on, and -0.5 becomes 0 with it off.
        state.Throttle = Math.Clamp(throttle, 0, 1);
        state.EngineOn = state.Throttle > 0;
        return world;
    }

    /// <summary>
    /// Ground crash test: the heavy test rocket, upside down, falling
    /// straight at the ground at 140 m/s from 180 m up. RF_CRASH_SPEED and
    /// RF_CRASH_ALT override speed and height.
    /// </summary>
    public static WorldState GroundCrash()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        double speed = EnvDouble("RF_CRASH_SPEED", 140);
        double alt = EnvDouble("RF_CRASH_ALT", 180);
        var blueprint = HeavyTestRocketBlueprint("Ground Crash");
        var phys = GridBlueprintPhysics.Of(blueprint);
        double ground = earth.SurfaceRadiusAt(-1.5759160444);
        var u = new Vec2D(Math.Cos(-1.5759160444), Math.Sin(-1.5759160444));
        // alt is measured from the base, and adding pi to the surface angle flips the rocket.
        var pos = u * (ground + phys.Height * 0.5 + alt);
        return SingleVesselWorld(
            system, earth, "Ground Crash", blueprint, pos, u * -speed,
            SurfaceAlignedAngle(-1.5759160444) + Math.PI);
    }

    /// <summary>
    /// Pad crash test: the tier-1 share-code rocket, upside down, falling
    /// straight at the pad site at 60 m/s from 60 m (plus a 10 m margin)
    /// up. RF_CRASH_SPEED and RF_CRASH_ALT override speed and height.
    /// </summary>
    public static WorldState PadCrash()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        // These variables are shared with GroundCrash, so setting them changes both scenarios.
        double speed = EnvDouble("RF_CRASH_SPEED", 60);
        double alt = EnvDouble("RF_CRASH_ALT", 60);
        var blueprint = ShareCodeBlueprint(1);
        var phys = GridBlueprintPhysics.Of(blueprint);
        var u = new Vec2D(Math.Cos(5.98243), Math.Sin(5.98243));
        // The height is measured from the vessel's base, with a fixed 10 m added to RF_CRASH_ALT.
        // The default 60 puts the base 70 m up.
        var pos = u * (earth.SurfaceRadiusAt(5.98243) + 10 + phys.Height * 0.5 + alt);
        return SingleVesselWorld(
            system, earth, "Pad Crash", blueprint, pos, u * -speed,
            SurfaceAlignedAngle(5.98243) + Math.PI);
    }
}
