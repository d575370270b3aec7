using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

// Debug scenario builders, kept in their own file. These replace the live
// world with pre-arranged situations for testing and presentation: heavy and
// fast re-entries, parachute benches, deep-space pairs and shoreline benches.
// They reach into the game object directly (building rockets, repositioning
// vessels, firing separators) so that each case is staged deterministically.

public static partial class DebugScenarios
{
    private static GridBlueprint HeavyTestRocketBlueprint(string name)
    {
        // Sizes become grid cells by dividing catalogue metres by 0.2 and rounding: the 5.2 x 6.4
        // condor is 26 x 32 cells and a 5.2 x 1.4 tank is 26 x 7.
        int Width(PartChoice id) => (int)Math.Round(PartCatalog.Resolve(id).Width / 0.2);
        int Height(PartChoice id) => (int)Math.Round(PartCatalog.Resolve(id).Height / 0.2);
        var parts = new List<GridPart>();
        // Halving and negating the width centres the 26-cell core on x = 0, spanning -13..13.
        // Integer division truncates toward zero, so an odd width leaves the extra cell on the
        // right.
        int left = -Width(new("fuel_tank", null, Width: 5.2, Height: 1.4)) / 2;
        int bottom = Height(new("engine_condor", null, Width: 5.2, Height: 6.4));
        int stackingStep = Height(new("fuel_tank", null, Width: 5.2, Height: 1.4));
        parts.Add(Part("core-engine", new("engine_condor", null, Width: 5.2, Height: 6.4), left, 0));
        for (int i = 0; i < 30; i++) parts.Add(Part($"core-tank-{i}", new("fuel_tank", null, Width: 5.2, Height: 1.4), left, bottom + i * stackingStep));
        // topBase = 32 + 30 * 7 = 242.
        int topBase = bottom + 30 * stackingStep;
        int y = topBase;
        // Upper parts are centred and stacked. Tanks are named by y to stay distinct, and the rest
        // take their catalogue id, which is the "separator" the stages name.
        foreach (PartChoice item in new[]
        {
            new PartChoice("fuel_tank", null, Width: 3.6, Height: 1.0),
            new PartChoice("fuel_tank", null, Width: 2.4, Height: 0.6),
            new PartChoice("separator", null, Width: 2.4, Height: 0.2),
            new PartChoice("heatshield", null, Width: 2.4, Height: 0.2),
            new PartChoice("command_pallas", null, Width: 2.4, Height: 2)
        })
        { parts.Add(Part(item.CatalogId == "fuel_tank" ? $"upper-tank-{y}" : item.CatalogId, item, -Width(item) / 2, y)); y += Height(item); }
        // This sits on the command module at 242 + 5 + 3 + 1 + 1 + 10 = 262.
        parts.Add(Part("nose-chute", new("parachute", null, Width: 0.4, Height: 0.2), -Width(new("parachute", null, Width: 0.4, Height: 0.2)) / 2, y));
        int sideWidth = Width(new("fuel_tank", null, Width: 2.4, Height: 0.6));
        int sideStep = Height(new("fuel_tank", null, Width: 2.4, Height: 0.6));
        int mountWidth = Width(new("decoupler", null, Width: 0.2, Height: 0.8));
        int rcsSpan = Width(new("rcs_2_3", null, Width: 0.4, Height: 0.6));
        // side is -1 for the left booster and 1 for the right. Outward from the core edge come the
        // mount (1 cell), the tank column (12) and the RCS column (2). That puts left parts at
        // -14, -26 and -28, and right parts at 13, 14 and 26.
        for (int side = -1; side <= 1; side += 2)
        {
            string prefix = side < 0 ? "left" : "right";
            int mountX = side < 0 ? left - mountWidth : -left;
            int tankX = side < 0 ? mountX - sideWidth : mountX + mountWidth;
            int rcsX = side < 0 ? tankX - rcsSpan : tankX + sideWidth;
            // 48 booster tanks of 3 cells each put the nose at 32 + 144 = 176.
            int noseBottom = bottom + 48 * sideStep;
            // The mount sits a quarter of the way up the booster tanks, at y = 68. "left-mount"
            // and "right-mount" are also fired by id in HeavyReentrySeparated.
            parts.Add(Part($"{prefix}-mount", new("decoupler", null, Width: 0.2, Height: 0.8), mountX, bottom + 12 * sideStep, side < 0));
            // The 18-cell heron starts at y = 14, so its top meets the tanks' base.
            parts.Add(Part($"{prefix}-engine", new("engine_heron", null, Width: 2.4, Height: 3.6), tankX, bottom - Height(new("engine_heron", null, Width: 2.4, Height: 3.6))));
            for (int i = 0; i < 48; i++) parts.Add(Part($"{prefix}-tank-{i}", new("fuel_tank", null, Width: 2.4, Height: 0.6), tankX, bottom + i * sideStep));
            parts.Add(Part($"{prefix}-nose", new("nosecone_pointed", null, Width: 2.4, Height: 3.6), tankX, noseBottom));
            foreach (int rcsY in new[] { bottom + sideStep, noseBottom - 6 })
            {
                parts.Add(Part($"{prefix}-rcs-{rcsY}", new("rcs_2_3", null, Width: 0.4, Height: 0.6), rcsX, rcsY, side < 0));
            }
            // Core RCS sits just outside the core edge (-15 left, 13 right), at y = 198 (4 above
            // the booster nose top) and y = 228 (two tanks below topBase).
            int coreRcsX = side < 0 ? left - rcsSpan : -left;
            int noseTop = noseBottom + Height(new("nosecone_pointed", null, Width: 2.4, Height: 3.6));
            foreach (int rcsY in new[] { noseTop + 4, topBase - 2 * stackingStep })
            {
                parts.Add(Part($"core-{prefix}-rcs-{rcsY}", new("rcs_2_3", null, Width: 0.4, Height: 0.6), coreRcsX, rcsY, side < 0));
            }
        }
        // Stages name instance ids, so each id here must match a part above. Engines fire
        // together, then both mounts, then the separator, then the chute.
        return new GridBlueprint
        {
            Name = name,
            Parts = parts,
            Stages =
            [
                new() { PartIds = ["core-engine", "left-engine", "right-engine"] },
                new() { PartIds = ["left-mount", "right-mount"] },
                new() { PartIds = ["separator"] },
                new() { PartIds = ["nose-chute"] }
            ]
        };
    }

    // One pre-placed instance of `catalogId` (the blueprint parts catalogue) on a
    // free-placement grid -- the shared builder every debug rocket below is made
    // of. `mirrored` matters only for asymmetric parts (a fin, or a decoupler
    // whose free half is on one side). `batteryFillFraction` pre-charges a battery;
    // `reactionWheelEnabled` switches a part's reaction wheel; `engineMultiplier`
    // is an engine's cluster size; `deployedAtSpawn` marks a spawn-deployed
    // parachute; `parachuteCanopyCount` is a parachute's canopy count. Parts with
    // a crew capacity are filled to it; all others get a crew count of -1.
    private static GridPart Part(string instanceId, PartChoice catalogId, int gridX, int gridY,
        bool mirrored = false, int rotation = 0, double batteryFillFraction = 1,
         bool reactionWheelEnabled = true, int engineMultiplier = 1, bool deployedAtSpawn = false, int parachuteCanopyCount = 1)
    {
        var part = new GridPart(PartVariants.NewPart(catalogId, instanceId, gridX, gridY))
        {
            Mirrored = mirrored,
            Rotation = rotation,
            BatteryFillFraction = batteryFillFraction,
            ReactionWheelEnabled = reactionWheelEnabled,
            EngineMultiplier = engineMultiplier,
            DeployedAtSpawn = deployedAtSpawn,
            ParachuteCanopyCount = parachuteCanopyCount
        };
        // A size the catalogue lacks gives null and so -1, as does zero capacity.
        part = new GridPart(part) { CrewCount = PartCatalog.AtSize(catalogId.CatalogId, catalogId.Width, catalogId.Height, catalogId.VariantId)?.CrewCapacity is { } capacity && capacity > 0
            ? capacity
            : -1 };
        return part;
    }

    private static bool TryCaveRegion(CelestialBody body, double theta, out double floorR, out double roofR)
    {
        return body.TryCaveAt(theta, out floorR, out roofR);
    }

    /// <summary>
    /// Two copies of one player-flown blueprint, co-drifting in deep space under the Sun's
    /// gravity -- a same-blueprint, back-to-back comparison rig.
    ///
    /// Instance 1 is named `vesselName`; instance 2 is the same rocket under "(twin)". Both
    /// start `lightYears` from the Sun with the local circular speed, moving along one
    /// velocity vector, and are placed `gapMetres` apart along the radial direction.
    /// </summary>
    /// <param name="blueprint">The blueprint both instances are built from.</param>
    /// <param name="vesselName">
    /// Instance 1's name (instance 2 is `$"{vesselName} (twin)"`).
    /// </param>
    /// <param name="gapMetres">Separation between the two instances at the start.</param>
    /// <param name="lightYears">Distance from the Sun.</param>
    public static WorldState DeepSpacePairFromBlueprint(string vesselName, GridBlueprint blueprint,
        double lightYears, double gapMetres = 40)
    {
        GridBlueprint runtime = RuntimeBlueprint(blueprint);
        SolarSystem system = SolarSystem.Standard();
        CelestialBody sun = system.Sun;
        double distanceMetres = lightYears * 9.4607304725808e15;
        // A speed of sqrt(Mu/r) at right angles to the +x position gives a circular orbit. Both
        // twins share it.
        Vec2D globalVelocity = new(0, -Math.Sqrt(sun.Mu / distanceMetres));

        var vessels = new List<Vessel>();
        for (int i = 0; i < 2; i++)
        {
            var vessel = Vessel($"v{i + 1}", i == 0 ? vesselName : vesselName + " (twin)", sun, runtime,
                new Vec2D(distanceMetres, 0), globalVelocity, Math.PI / 2);
            // The twin moves outward by i * gapMetres with an unchanged velocity, so it is
            // slightly off circular, by about 4 parts in 10^15 for 40 m at 1 ly.
            vessel.State.MoveBy(new Vec2D(i * gapMetres, 0));
            // Each twin starts with its blueprint's full battery charge.
            vessel.State.ChargeKwh = BatteryCapacity(runtime);
            SeedRails(vessel);
            vessels.Add(vessel);
        }
        return new WorldState(system, vessels, vessels[0].Id);
    }

    /// <summary>
    /// Parachute lifecycle benches: every mode below at each of three solar-system scales.
    /// </summary>
    private static ParachuteBench[] BuildParachuteBenches()
    {
        var modes = new (string Key, string Label, string Brief)[]
        {
            ("deploy", "EXTRACTION + REEFING", "Press N or tap the chute to extract, again to open fully. Watch the lines pay out."),
            ("reefed", "REEFED CANOPY", "Inspect the narrow first stage. Press N or tap the chute to disreef."),
            ("splash", "SPLASHDOWN", "Let the capsule splash. Watch the unloaded canopy settle onto the water."),
            ("land", "LANDING", "Let the capsule land. The canopy should settle with slack lines."),
            ("reverse", "ENGINE REVERSAL", "Raise throttle and use IGNITION / Space. Reverse the descent, then shut down."),
            ("crossflow", "SIDEWAYS DESCENT", "A strong lateral approach tests canopy lean and pendulum motion."),
            ("cluster", "FOUR CANOPIES", "Four independent domes share one mount. Watch separation and uneven loading."),
            ("separate", "MULTIPLE MOUNTS", "Three parachute parts interact across the capsule. Tap one to cut it."),
            ("crowd", "CROWDED CLUSTER", "Twelve parachute parts on one capsule. Every dome opens and they overlap."),
            ("cut", "CUT + FALL", "Press N or tap the chute to cut. Watch its momentum, trailing ropes, fall and fade."),
            ("mars", "MARS THIN AIR", "Low density needs more area. Compare inflation and descent with Earth."),
            ("venus", "VENUS DENSE AIR", "Dense air tests low-speed inflation and opening-load stability."),
            ("titan", "TITAN RECOVERY", "Low gravity and dense air change the canopy load and descent rate."),
            ("jupiter", "JUPITER CLOUD DECK", "Inflation and descent at the actual visible cloud deck, not the buried core."),
            ("saturn", "SATURN CLOUD DECK", "An oblate atmosphere: deployment uses local cloud-deck altitude."),
            ("uranus", "URANUS CLOUD DECK", "Compare drag in the live hydrogen-rich atmosphere."),
            ("neptune", "NEPTUNE CLOUD DECK", "Check canopy stability and line loading in this world's atmosphere."),
            ("vacuum", "VACUUM REFUSAL", "Try to deploy over the Moon. No atmosphere means no inflated parachute."),
            ("stress", "32-CANOPY STRESS", "Eight nearby four-canopy carriers. Compare normal and 10x simulation."),
        };
        var benches = new List<ParachuteBench>();
        // Every mode at each of the three scales below.
        var scales = new[] { SolarSystemScale.Full, SolarSystemScale.CompactTen, SolarSystemScale.CompactTwenty };
        // 19 modes x 3 scales give 57 benches.
        foreach (var currentScale in scales)
            foreach (var currentModeLabel in modes)
            {
                // The lambda captures these, so each world is built only when its bench is
                // invoked, with its own mode and scale.
                var selectedScale = currentScale;
                var key = currentModeLabel.Key;
                // Ids join the key and the scale denominator. They stay unique only while the
                // three scales have distinct denominators.
                benches.Add(new ParachuteBench($"chute{key}{currentScale.IntegerDenominator}", currentModeLabel.Label, currentModeLabel.Brief, currentScale,
                    () => ParachuteBenchWorld(key, selectedScale)));
            }
        return [.. benches];
    }

    public static WorldState ParachuteBenchWorld(string mode, SolarSystemScale scale)
    {
        var system = SolarSystem.Standard(scale);
        // Modes without a named body, including every mechanics mode, run on Earth. "vacuum" uses
        // the Moon.
        CelestialBody body = mode switch
        {
            "mars" => system.ById("mars"),
            "venus" => system.ById("venus"),
            "titan" => system.ById("titan"),
            "jupiter" => system.ById("jupiter"),
            "saturn" => system.ById("saturn"),
            "uranus" => system.ById("uranus"),
            "neptune" => system.ById("neptune"),
            "vacuum" => system.ById("moon"),
            _ => system.ById("earth"),
        };
        // Only "splash" looks for open water; every other mode looks for land.
        bool water = mode == "splash";
        double angle = -Math.PI / 2;
        // This scans 720 half-degree steps (pi/360) round the full circle from -pi/2 and takes the
        // first match. With no water or no match, the angle stays -pi/2.
        if (body.Water != null)
            for (int index = 0; index < 720; index++)
            {
                double candidate = -Math.PI / 2 + index * Math.PI / 360.0;
                if (body.IsOceanAt(candidate) != water) continue;
                // Reject candidates that lie within two projected map texels
                // of the shoreline.
                if (body.Water.Map is { } map && (water
                    ? map.DistanceAtAngle(candidate)
                    : -map.DistanceAtAngle(candidate)) < map.MetresPerPixel * 2)
                    continue;
                angle = candidate;
                break;
            }
        var direction = new Vec2D(Math.Cos(angle), Math.Sin(angle));
        var tangent = new Vec2D(-direction.Y, direction.X);
        bool nearSurface = mode == "splash" || mode == "land";
        // Splash and land start at 70 m and most others at 600 m. "deploy" starts at 0.28 scale
        // heights, e.g. 2240 m for an 8 km scale height, or 560 m with no atmosphere.
        double altitude = nearSurface ? 70 : mode == "deploy"
            ? (body.Atmosphere?.ScaleHeight ?? 2000) * 0.28
            : 600;
        // Bodies with Gas are measured to SurfaceRadiusAt, the rest to their contact radius.
        double surfaceRadius = body.Gas == null ? body.ContactRadiusAt(angle) : body.SurfaceRadiusAt(angle);
        // lateral is a sideways speed, 65 only for crossflow. The next value is the descent speed
        // along -direction: 30 for deploy, 45 for mars, 12 otherwise.
        int lateral = mode == "crossflow" ? 65 : 0;
        int tangentalOffset = mode == "deploy" ? 30 : mode == "mars" ? 45 : 12;
        var blueprint = MultiParachuteBlueprint();
        var parts = new List<GridPart>();
        foreach (var part in blueprint.Parts)
        {
            bool chute = PartCatalog.Resolve(part)?.Parachute != null;
            // Only chute "p4" survives, except in separate and crowd, which keep every chute.
            // Non-chute parts are always kept. Stress siblings open "p4" alone, so it must stay
            // the survivor.
            if (chute && mode != "separate" && mode != "crowd" && part.InstanceId != "p4") continue;
            parts.Add(new(part)
            {
                ParachuteCanopyCount = chute && mode is "cluster" or "stress" ? 4 : part.ParachuteCanopyCount,
                TankFillFraction = mode == "splash" ? 0 : part.TankFillFraction
            });
        }
        if (mode == "crowd")
        {
            // Walks back from the last original part, so copies appended at the end are never
            // revisited. Each chute gains three copies one, two and three cells higher, so one
            // chute becomes four parts.
            for (int i = parts.Count - 1; i >= 0; i--)
                if (PartCatalog.Resolve(parts[i])?.Parachute != null)
                    for (int copy = 1; copy < 4; copy++)
                        parts.Add(new(parts[i]) { InstanceId = $"{parts[i].InstanceId}-{copy}", GridY = parts[i].GridY + copy });
        }
        blueprint = blueprint.With(parts: [.. parts]);
        var bench = Vessel("chute-bench", $"Parachute {mode} {scale.RatioLabel}", body, blueprint,
            direction * (surfaceRadius + altitude), -direction * tangentalOffset + tangent * lateral,
            angle + Math.PI / 2);
        // SAS is on only in "land", holding the spawn angle.
        bench.State.SasEnabled = mode == "land";
        bench.State.SasTargetValid = bench.State.SasEnabled;
        bench.State.SasTargetAngle = bench.State.Angle;
        bench.State.ChargeKwh = BatteryCapacity(blueprint);
        var world = new WorldState(system, [bench], bench.Id);
        // deploy and vacuum start packed. Every other mode opens all chutes, reefed for "reefed".
        // Canopies are rebuilt only after the states are set.
        if (mode != "deploy" && mode != "vacuum")
        {
            foreach (var part in blueprint.Parts)
                if (PartCatalog.Resolve(part)?.Parachute != null)
                    bench.State.ParachuteState[part.InstanceId] = mode == "reefed" ? ParachuteState.SemiDeployed : ParachuteState.FullyDeployed;
            ParachuteResolver.RebuildDeployedCanopies(bench);
        }
        // Seven siblings plus the bench make eight carriers of four canopies, the 32 of the brief.
        // index % 4 gives 0-300 m along the tangent in 100 m steps, and index / 4 a row 0 or 150 m
        // outward.
        if (mode == "stress")
            for (int index = 1; index < 8; index++)
            {
                var sibling = Vessel($"chute-stress-{index}", $"Canopy carrier {index}", body, blueprint,
                    bench.State.Position + tangent * (index % 4 * 100) + direction * (index / 4 * 150), bench.State.Velocity, bench.State.Angle);
                sibling.State.ParachuteState["p4"] = ParachuteState.FullyDeployed;
                ParachuteResolver.RebuildDeployedCanopies(sibling);
                world.AddVessel(sibling);
            }
        return world;
    }

    private static WorldState ReentryAstronaut(bool collapsed)
    {
        var blueprint = new GridBlueprint
        {
            Name = "EVA Re-entry",
            Parts = [new() { InstanceId = "suit", CatalogId = "astronaut" }]
        };
        var world = ReentryVisualSweep("earth", blueprint, 0.18);
        world.ActiveVessel.Kind = VesselKind.Astronaut;
        world.ActiveVessel.State.Astronaut = new() { CrewMemberId = "entry-suit", IsDead = collapsed };
        return world;
    }

    // The fast-ascent rig: a condor engine, one tank, a pointed nose and a pair
    // of delta fins, flown through the blueprint overload below at the given
    // angle of attack.
    private static WorldState FastAscent(double angleOfAttackDegrees) => FastAscent(RuntimeBlueprint(new GridBlueprint
    {
        Name = "Fast Ascent",
        Parts =
        [
            Part("fa-engine", new("engine_condor", null, Width: 5.2, Height: 6.4), -13, 0),
            Part("fa-tank", new("fuel_tank", null, Width: 5.2, Height: 10.4), -13, 32),
            Part("fa-nose", new("nosecone_pointed", null, Width: 5.2, Height: 7.8), -13, 84),
            Part("fa-fin-l", new("fin_delta", null, Width: 2.2, Height: 3.6), -24, 32, mirrored: true),
            Part("fa-fin-r", new("fin_delta", null, Width: 2.2, Height: 3.6), 13, 32)
        ]
    }), angleOfAttackDegrees);

    /// <summary>Atmospheric-speed condition case using the player-built vessel shell.</summary>
    public static WorldState FastAscent(GridBlueprint blueprint, double angleOfAttackDegrees,
        double speed = 760, double altitude = 9000)
    {
        var world = ReentryVisualSweep("earth", blueprint, 0.5);
        var vessel = world.ActiveVessel;
        var body = vessel.PrimaryBody;
        vessel.State.Position = new Vec2D(body.Radius + altitude, 0);
        vessel.State.Velocity = EntryVelocity(speed, -55);
        // Retrograde plus pi faces along the velocity. The angle of attack is added in radians,
        // e.g. 10 degrees adds about 0.175 rad.
        vessel.State.Angle = RetrogradeAngle(vessel.State.Velocity) + Math.PI
            + angleOfAttackDegrees * Math.PI / 180;
        // The state was rewritten after the sweep built the vessel, so physics is rebuilt from it.
        vessel.RebuildPhysics();
        return world;
    }

    private static WorldState HeavyReentry(double attitude, double intensity = 0.85)
    {
        var world = ReentryVisualSweep("earth", HeavyTestRocketBlueprint("Heavy Re-entry"), intensity);
        var vessel = world.ActiveVessel;
        vessel.State.Angle = RetrogradeAngle(vessel.State.Velocity) + attitude * Math.PI / 180;
        return world;
    }

    /// <summary>Player-blueprint variant of the common heavy-entry setup.</summary>
    public static WorldState ReentryWithBlueprint(GridBlueprint blueprint, double attitude)
    {
        var world = ReentryVisualSweep("earth", blueprint, 0.85);
        var vessel = world.ActiveVessel;
        vessel.State.Angle = RetrogradeAngle(vessel.State.Velocity) + attitude * Math.PI / 180;
        return world;
    }

    // The same rocket later in the descent: 2.5 km/s on a 12 degree flight
    // path at 30 km altitude.
    private static WorldState HeavyReentryLate()
    {
        var world = HeavyReentry(attitude: 125);
        var vessel = world.ActiveVessel;
        vessel.State.Position = new Vec2D(vessel.PrimaryBody.Radius + 30000, 0);
        vessel.State.Velocity = EntryVelocity(speed: 2500, entryAngleDeg: 12);
        // This is recomputed because the velocity changed; the angle HeavyReentry set came from
        // the sweep's velocity.
        vessel.State.Angle = RetrogradeAngle(vessel.State.Velocity) + 125 * Math.PI / 180;
        vessel.RebuildPhysics();
        return world;
    }

    // The heavy descent with both side boosters released at once. Every
    // separated body is nudged apart to alternating sides: 18 m of offset,
    // 3 m/s sideways plus -4 m/s in y, and a slow spin.
    private static WorldState HeavyReentrySeparated()
    {
        var world = HeavyReentry(attitude: 125);
        // These are the mount ids from HeavyTestRocketBlueprint.
        SeparatorResolver.Fire(world, world.ActiveVessel, "left-mount");
        SeparatorResolver.Fire(world, world.ActiveVessel, "right-mount");
        for (int index = 0; index < world.Vessels.Count; index++)
        {
            var separated = world.Vessels[index];
            if (ReferenceEquals(separated, world.ActiveVessel)) continue;
            // The side follows list position, not which booster a vessel was: even indices go -x
            // and odd go +x.
            int side = index % 2 == 0 ? -1 : 1;
            separated.State.MoveBy(new Vec2D(side * 18, 0));
            separated.State.Velocity += new Vec2D(side * 3, -4);
            separated.State.AngularVelocity = side * 0.08;
        }
        return world;
    }

    private static WorldState ReentryGimbal()
    {
        var world = ReentryVisualSweep("earth", 0.35);
        world.ActiveVessel.State.GimbalAngle = 0.12;
        world.ActiveVessel.State.Throttle = 0.25;
        return world;
    }

    private static WorldState ReentryJoint()
    {
        var world = ReentryVisualSweep("earth", JointArticulationBlueprint(), 0.6);
        world.ActiveVessel.State.ActiveJointId = "joint";
        world.ActiveVessel.State.UnlockedJointIds.Add("joint");
        world.ActiveVessel.State.JointAngle["joint"] = 0.5;
        return world;
    }

    // The scorch-inspection vessel with its decals removed, in a moderate entry.
    private static WorldState ReentryDeploy()
    {
        var blueprint = ScorchInspection(false).ActiveVessel.Blueprint
            .With(decals: System.Array.Empty<Decal>());
        return ReentryVisualSweep("earth", blueprint, 0.5);
    }

    /// <summary>
    /// A raft placed just seaward of one of the first three coastline crossings on mapped
    /// Earth, found by scanning a full circle from angle zero -- a deterministic bench for
    /// shoreline contact. Each crossing is refined by bisection, and the raft is moved
    /// seaward in steps of its footprint diagonal (at least 20 m) until the water there is
    /// that deep in distance from the coast. SAS is off.
    /// </summary>
    public static WorldState ShorelineBench(int coastIndex, double lengthFactor = 1)
    {
        if (coastIndex is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(coastIndex));
        var system = SolarSystem.Standard(SolarSystemScale.FromLengthFactor(lengthFactor));
        var earth = system.Earth;
        var water = earth.Water?.Map ?? throw new InvalidOperationException("Shoreline bench requires mapped Earth water.");
        var blueprint = WinchExamples.Raft();
        var build = GridBlueprintPhysics.Of(blueprint);
        // The step is the footprint diagonal plus 4, never under 20: a 6 x 8 footprint gives 10 +
        // 4 = 14, so 20.
        double half = Math.Max(20, Math.Sqrt(build.Width * build.Width + build.Height * build.Height) + 4);
        double radius = earth.Radius + earth.Water.SeaLevel;
        // Positive distance counts as land here and in every test below. land holds the side of
        // the previous sample.
        bool land = water.DistanceAtAngle(0) > 0;
        double found = double.NegativeInfinity;
        int matches = 0;
        // Samples are about 0.77 mrad apart. index runs 1..8192, so the last sample is back at
        // 2pi, closing the loop onto angle 0.
        const int samples = 8192;
        for (int index = 1; index <= samples; index++)
        {
            double angle = index * 2 * Math.PI / samples;
            bool currentLand = water.DistanceAtAngle(angle) > 0;
            // A crossing within 0.25 rad of the last accepted boundary is skipped. found starts at
            // negative infinity, so the first crossing is always tried.
            if (currentLand != land && angle - found >= 0.25)
            {
                double a = (index - 1) * 2 * Math.PI / samples, b = angle;
                // This stops after at most 40 halvings, or once the bracket is under 1 mm of arc
                // at sea level.
                for (int bisection = 0; bisection < 40 && (b - a) * radius > 0.001; bisection++)
                {
                    double mid = (a + b) * 0.5;
                    // a stays on the previous sample's side and b on the new one.
                    if ((water.DistanceAtAngle(mid) > 0) == land) a = mid; else b = mid;
                }
                double boundary = (a + b) * 0.5;
                int seaward = currentLand ? 1 : -1;
                // Up to 64 steps of half / radius radians. A crossing with no deep-enough
                // candidate is neither counted nor recorded in found.
                for (int outward = 1; outward <= 64; outward++)
                {
                    double candidate = boundary + seaward * outward * half / radius;
                    if (water.DistanceAtAngle(candidate) < half) continue;
                    found = boundary;
                    // Every accepted crossing is counted. Those before coastIndex break out of the
                    // stepping loop only, and the scan goes on.
                    if (matches++ != coastIndex) break;
                    var normal = new Vec2D(Math.Cos(candidate), Math.Sin(candidate));
                    // The raft is placed 0.4 m above sea level along the local tangent.
                    var vessel = new Vessel("shoreline-raft", earth,
                        new VesselState
                        {
                            Position = normal * (radius + 0.4),
                            Angle = candidate + Math.PI / 2,
                            SasEnabled = false
                        }, blueprint);
                    return new WorldState(system, [vessel], vessel.Id);
                }
            }
            land = currentLand;
        }
        // This is reached when fewer than coastIndex + 1 crossings qualified.
        throw new InvalidOperationException($"Mapped Earth has no suitable shoreline {coastIndex}.");
    }

    /// <summary>
    /// The catalogued star nearest a point offset by <paramref name="offsetLightYears"/> from a
    /// named galaxy's own position.
    /// </summary>
    private static string GalaxyStar(string galaxyId, Vec2D offsetLightYears)
    {
        GalaxyDef? galaxy = GalaxyCatalog.TryById(galaxyId);
        if (galaxy == null) throw new InvalidOperationException($"Galaxy '{galaxyId}' is not cataloged.");
        return NearestStarIn(galaxy, galaxy.PositionLightYears + offsetLightYears);
    }

    /// <summary>A cluster's member star at the given rank.</summary>
    private static string ClusterMember(string clusterId, int rank)
    {
        StarClusterDef cluster = StarClusterCatalog.TryById(clusterId)
            ?? throw new InvalidOperationException($"Star cluster '{clusterId}' is not cataloged.");
        return StarClusterMembers.SystemId(cluster, rank);
    }

    /// <summary>The nearest member star to a cluster's own midpoint -- an interior, always in-catalog anchor.</summary>
    private static string ClusterStar(string clusterId)
    {
        StarClusterDef cluster = StarClusterCatalog.TryById(clusterId)
            ?? throw new InvalidOperationException($"Star cluster '{clusterId}' is not cataloged.");
        // The result is null when no member lies within StarSearchLightYears of the midpoint.
        string? id = StarClusterMembers.NearestSystem(cluster.PositionLightYears, StarSearchLightYears)?.Id;
        if (id == null) throw new InvalidOperationException($"No member star near '{clusterId}'.");
        return id;
    }

}
