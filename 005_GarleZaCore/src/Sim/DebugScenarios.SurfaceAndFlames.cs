using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;

namespace GarleZa.Core.Sim;

/// <summary>
/// Developer start-up scenarios for checking rocket and map rendering.
/// </summary>
public static partial class DebugScenarios
{

    /// <summary>
    /// Three-stage rocket for checking the staging UI, in four stages: S1 first engine ignition,
    /// S2 leg release, S3 first separator + second engine, S4 second separator + third engine.
    /// </summary>
    public static WorldState StagingUi()
    {
        // Rows stack flush at 5 cells per metre. The 2.0 m engine takes 10 cells, so the tank
        // starts at 10, and the 3.2 m tank takes 16, so the separator sits at 26. A 1.6 m width is
        // 8 cells, so x −4 centres it on 0.
        var blueprint = new GridBlueprint
        {
            Name = "Staging Test",
            Parts = new[]
            {
                Part("s1-engine", new PartChoice("engine_hawk", null, 1.6, 2.0), -4, 0),
                Part("s1-tank", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, 10),
                Part("s1-leg-l", new PartChoice("landing_leg", null, 0.4, 0.4), -6, 10, mirrored: true),
                Part("s1-leg-r", new PartChoice("landing_leg", null, 0.4, 0.4), 4, 10),
                Part("s1-sep", new PartChoice("separator", null, 1.6, 0.2), -4, 26),
                Part("s2-engine", new PartChoice("engine_hawk", null, 1.6, 2.0), -4, 27),
                Part("s2-tank", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, 37),
                Part("s2-sep", new PartChoice("separator", null, 1.6, 0.2), -4, 53),
                Part("s3-engine", new PartChoice("engine_hawk", null, 1.6, 2.0), -4, 54),
                Part("s3-tank", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, 64),
                Part("s3-pod", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 80),
            },
            Stages = new[]
            {
                new StageSpec { PartIds = new[] { "s1-engine" } },
                new StageSpec { PartIds = new[] { "s1-leg-l", "s1-leg-r" } },
                new StageSpec { PartIds = new[] { "s1-sep", "s2-engine" } },
                new StageSpec { PartIds = new[] { "s2-sep", "s3-engine" } },
            },
        };
        // Stages fire in array order and name parts by id, so renaming a part means renaming it in
        // Stages too.
        return SurfaceRocketFromBlueprint("Staging Test", "earth", blueprint);
    }

    /// <summary>The heavy test rocket on Mars, the same smoke test as Earth/Moon.</summary>
    public static WorldState MarsBigRocket()
    {
        // 0.72 rad matches the default angle of SurfaceRocketFromBlueprint.
        return BigSurfaceRocket("Mars Big Rocket", "mars", 0.72);
    }

    /// <summary>The same heavy test rocket on the Moon, moved to the flattest nearby ground.</summary>
    public static WorldState MoonBigRocket()
    {
        return BigSurfaceRocket("Moon Big Rocket", "moon", BinaryOrbitClearance, preferFlatGround: true);
    }

    public static WorldState EarthBigRocket()
    {
        // −π/2 is Earth's south pole, as in the other Earth surface scenarios.
        return BigSurfaceRocket("Earth Big Rocket", "earth", -Math.PI / 2.0, preferDryGround: true);
    }

    /// <summary>
    /// A blueprint in a circular 400 km orbit around Earth, with a full battery.
    /// </summary>
    public static WorldState LowEarthOrbitFromBlueprint(string vesselName, GridBlueprint blueprint)
    {
        var runtime = RuntimeBlueprint(blueprint);
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        // This is the radius from Earth's centre, not a height, and v = sqrt(Mu / r) is the
        // circular speed there.
        double altitude = earth.Radius + 400_000d;
        double v = Math.Sqrt(earth.Mu / altitude);
        // With the position on +x and the velocity along −y, the velocity stays perpendicular to
        // the radius, as a circular orbit needs.
        var vessel = Vessel("v1", vesselName, earth, runtime, new Vec2D(altitude, 0), new Vec2D(0, -v), Math.PI);
        vessel.State.ChargeKwh = BatteryCapacity(runtime);
        // Back the vessel with rails like a real orbit so time warp can engage from the start.
        SeedRails(vessel);
        return new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
    }

    private static WorldState NeutronStarOrbit()
    {
        var rocket = RuntimeBlueprint(ShareCodeBlueprint(1));
        // This uses the last preset of StarSurfacePresets.All, so reordering that list changes the
        // star. Last() throws on an empty list.
        var preset = StarSurfacePresets.All.Last().Representative;
        var star = StarBodyFactory.Build("debug_neutron", "Debug Neutron Star", preset, null);
        var system = SolarSystem.FromCatalog(new[] { star });
        var body = system.ById("debug_neutron");
        // The orbit radius is measured from the centre, at 1.3 times the tidal safe radius. The
        // speed is the circular speed sqrt(Mu / r) at that radius.
        double altitude = BlackHolePhysics.TidalSafeRadius(body.Mu) * 1.30;
        double speed = Math.Sqrt(body.Mu / altitude);
        var vessel = Vessel(
            "v1", "Neutron Star Picture Check", body, rocket,
            new Vec2D(altitude, 0), new Vec2D(0, -speed), Math.PI);
        vessel.State.ChargeKwh = BatteryCapacity(rocket);
        SeedRails(vessel);
        return new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
    }

    private static WorldState NeutronStarHover()
    {
        var rocket = RuntimeBlueprint(ShareCodeBlueprint(1));
        var preset = StarSurfacePresets.All.Last().Representative;
        var star = StarBodyFactory.Build("debug_neutron", "Debug Neutron Star", preset, null);
        var system = SolarSystem.FromCatalog(new[] { star });
        var body = system.ById("debug_neutron");
        // The vessel starts at rest 1.05 radii from the centre with no rails seeded. The freeze
        // below holds it in place.
        var vessel = Vessel(
            "v1", "Neutron Star Hover Check", body, rocket,
            new Vec2D(body.Radius * 1.05, 0), Vec2D.Zero, Math.PI);
        vessel.State.ChargeKwh = BatteryCapacity(rocket);
        // Hold this vertical-drop screenshot stable rather than illustrating gravity's next second.
        vessel.FrozenByHost = true;
        return new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
    }

    private static WorldState SmallBodyOrbit(string bodyId)
    {
        // Picture check — a circular orbit just above a small body shows its whole surface
        // while keeping the body's real radius.
        var rocket = RuntimeBlueprint(ShareCodeBlueprint(1));
        var system = SolarSystem.Standard();
        var body = system.ById(bodyId);
        // Clearance is a quarter of the radius with a floor of 2 500. R = 4 000 gives 2 500 and R
        // = 40 000 gives 10 000, so the floor governs below R = 10 000.
        double clearance = Math.Max(2_500d, body.Radius * 0.25d);
        double altitude = body.Radius + clearance;
        double speed = Math.Sqrt(body.Mu / altitude);
        var vessel = Vessel(
            "v1", body.DisplayName + " Picture Check", body, rocket,
            new Vec2D(altitude, 0), new Vec2D(0, -speed), Math.PI);
        vessel.State.ChargeKwh = BatteryCapacity(rocket);
        SeedRails(vessel);
        return new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
    }

    /// <summary>
    /// Any blueprint on any catalog body, standing on the surface at the default angle of 0.72 rad —
    /// the generic way to look at a planet, moon, dwarf or asteroid.
    ///
    /// extraClearance is the air left between the local terrain and the hull.
    /// </summary>
    public static WorldState SurfaceRocketFromBlueprint(
        string vesselName,
        string bodyId,
        GridBlueprint blueprint,
        double extraClearance = 8.0)
    {
        return SurfaceRocket(vesselName, bodyId, blueprint, 0.72, extraClearance);
    }

    /// <summary>
    /// Like <see cref="SurfaceRocketFromBlueprint(string, string, GridBlueprint, double)"/> but spawning
    /// at an explicit surface angle rather than the shared default 0.72 rad.
    /// </summary>
    public static WorldState SurfaceRocketFromBlueprint(
        string vesselName,
        string bodyId,
        GridBlueprint blueprint,
        double spawnAngle,
        double extraClearance)
    {
        return SurfaceRocket(vesselName, bodyId, blueprint, spawnAngle, extraClearance);
    }

    /// <summary>
    /// A ladder of small tanks showing the exterior marking, surface and skin styles side by side,
    /// next to a side sleeve and a payload fairing that carry their own skins.
    /// </summary>
    public static GridBlueprint AppearanceStylePreviewBlueprint()
    {
        var tank = new PartChoice("fuel_tank", null, 1.6, 1.6);
        // Each `with` returns a modified copy, so the shared tank choice keeps its declared size.
        // The rows stay flush: the 6 m panels end at 30, each 2 m checker adds 10, and the 4 m
        // upper tank ends at 70 under the pod.
        return new GridBlueprint
        {
            Name = "Appearance Preview",
            Parts = new[]
            {
                new GridPart(Part("panels", tank, -10, 0)) { WidthMetres = 4, HeightMetres = 6, MarkingStyleId = "saturn_vertical_panels", SurfaceStyleId = "fine_corrugation", SkinId = "fuel_tank_white" },
                new GridPart(Part("coarse_checker", tank, -10, 30)) { WidthMetres = 4, HeightMetres = 2, MarkingStyleId = "saturn_checkerboard_large", SurfaceStyleId = "fine_corrugation", SkinId = "fuel_tank_white" },
                new GridPart(Part("checker", tank, -10, 40)) { WidthMetres = 4, HeightMetres = 2, MarkingStyleId = "saturn_checkerboard", SurfaceStyleId = "fine_corrugation", SkinId = "fuel_tank_white" },
                new GridPart(Part("upper", tank, -8, 50)) { WidthMetres = 3.2, HeightMetres = 4, SurfaceStyleId = "wide_corrugation", SkinId = "fuel_tank_white" },
                Part("pod", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 70),
                // Side sleeve: separator, engine and tank.
                new GridPart(Part("sleeve_separator", new PartChoice("separator", null, 3.6, 0.2), 18, 0)) { SkinId = "separator_white", MarkingStyleId = "saturn_vertical_panels", SurfaceStyleId = "fine_corrugation" },
                Part("sleeve_engine", new PartChoice("engine_hawk", null, 1.6, 2.0), 23, 1),
                new GridPart(Part("sleeve_tank", new PartChoice("fuel_tank", null, 3.6, 3.6), 18, 11)) { SkinId = "fuel_tank_white" },
                // Payload fairing: base, body and nose shells with white skins.
                new GridPart(Part("fairing_base", new PartChoice("fairing_base", null, 4.0, 1.6), 44, 0)) { SkinId = "fairing_base_white", MarkingStyleId = "saturn_checkerboard_large", SurfaceStyleId = "wide_corrugation" },
                new GridPart(Part("fairing_body", new PartChoice("fairing_body", null, 4.0, 0.8), 44, 8)) { SkinId = "fairing_body_white", MarkingStyleId = "saturn_checkerboard_large", SurfaceStyleId = "wide_corrugation" },
                new GridPart(Part("fairing_nose", new PartChoice("fairing_nosecone", null, 4.0, 4.8), 44, 12)) { SkinId = "fairing_nose_white", MarkingStyleId = "saturn_checkerboard_large", SurfaceStyleId = "wide_corrugation" },
            },
        };
    }

    /// <summary>
    /// A three-crew Pallas capsule with heat shield, parachute and launch escape tower on a small booster.
    /// </summary>
    public static GridBlueprint LaunchEscapeBlueprint()
    {
        // The parts stack flush from the engine at −1: tank at 9, separator at 21, shield at 22,
        // capsule at 23, chute at 33 and escape tower at 35.
        return new GridBlueprint
        {
            Name = "Pallas Launch Escape Test",
            Parts = new[]
            {
                Part("engine", new PartChoice("engine_hawk", null, 1.6, 2.0), -4, -1),
                Part("tank", new PartChoice("fuel_tank", null, 2.4, 2.4), -6, 9),
                Part("separator", new PartChoice("separator", null, 2.4, 0.2), -6, 21),
                Part("shield", new PartChoice("heatshield", null, 2.4, 0.2), -6, 22),
                new GridPart(Part("pallas", new PartChoice("command_pallas", null, 2.4, 2.0), -6, 23)) { CrewCount = 3 },
                new GridPart(Part("chute", new PartChoice("parachute", null, 0.8, 0.4), -2, 33)) { ParachuteCanopyCount = 3 },
                Part("les", new PartChoice("launch_escape_apollo", null, 0.4, 5.2), -1, 35),
            },
        };
    }

    /// <summary>
    /// A single Condor with its tank and pod standing on Earth's south pole, for engine flame tuning.
    /// </summary>
    private static WorldState CondorFlame()
    {
        // The 6.4 m Condor is 32 cells, so the tank starts at 32, and the 20.8 m tank ends at 136
        // under the pod. The 5.2 m width is 26 cells, hence x −13.
        var blueprint = new GridBlueprint
        {
            Name = "Condor Flame Check",
            Parts = new[]
            {
                Part("eng", new PartChoice("engine_condor", null, 5.2, 6.4), -13, 0),
                Part("tank", new PartChoice("fuel_tank", null, 5.2, 20.8), -13, 32),
                Part("pod", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 136),
            },
            Stages = new[] { new StageSpec { PartIds = new[] { "eng" } } },
        };
        // −π/2 is Earth's south pole, where SurfaceAlignedAngle gives a rotation of 0.
        return SurfaceRocketFromBlueprint("Condor Flame Check", "earth", blueprint, -Math.PI / 2.0, 8.0);
    }

    /// <summary>
    /// One engine of any catalog id over a tank sized to it and a pod, held 400 km above Earth,
    /// for auditing the per-engine flame picker.
    /// </summary>
    private static WorldState FlameGallery(string engineId = "engine_hawk")
    {
        // Left column that centres a block of the given width on column 0.
        static int Corner(int widthMetres) => -(widthMetres / 2);

        var engine = PartChoice.From(PartCatalog.ByIdRequired(engineId));
        var (engW, engH) = PartSlotSize(engine);
        // Engine ids not listed here fall through to the 1.6 × 6.4 tank.
        var tank = engineId switch
        {
            "engine_condor" => new PartChoice("fuel_tank", null, 5.2, 20.8),
            "engine_raptor" or "engine_heron" or "engine_peregrine" => new PartChoice("fuel_tank", null, 3.6, 14.4),
            _ => new PartChoice("fuel_tank", null, 1.6, 6.4),
        };
        var pod = new PartChoice("command_vesta", null, 1.6, 1.6);
        var (tankW, tankH) = PartSlotSize(tank);
        var (podW, _) = PartSlotSize(pod);
        // Everything flush on its column.
        int y0 = 0, y1 = y0 + engH, y2 = y1 + tankH;
        // Corner uses integer division. Width 8 gives −4, but an odd width such as 13 gives −6,
        // leaving the block one cell right of centre.
        var blueprint = RuntimeBlueprint(new GridBlueprint
        {
            Name = "Flame Gallery",
            Parts = new[]
            {
                Part("eng", engine, Corner(engW), y0),
                Part("tank", tank, Corner(tankW), y1),
                Part("pod", pod, Corner(podW), y2),
            },
            Stages = new[] { new StageSpec { PartIds = new[] { "eng" } } },
        });
        var system = SolarSystem.Standard();
        var earth = system.ById("earth");
        // A position on −y matches the south-pole angle −π/2, where rotation 0 stands the stack
        // upright.
        var vessel = Vessel("flame", "Flame Gallery", earth, blueprint,
            new Vec2D(0, -(earth.Radius + 400_000d)), Vec2D.Zero, 0);
        vessel.State.ChargeKwh = BatteryCapacity(blueprint);
        return new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
    }

    /// <summary>
    /// A pod carrying a fairing base, four olive-skinned body rings and a nose cone on Earth's south pole;
    /// a timed program stages the first body ring shortly after start.
    /// </summary>
    private static WorldState FairingSkinJettison()
    {
        var pod = new PartChoice("command_vesta", null, 1.6, 1.6);
        var tank = new PartChoice("fairing_base", null, 2.8, 1.2);
        var body = new PartChoice("fairing_body", null, 2.8, 0.4);
        var nose = new PartChoice("fairing_nosecone", null, 2.8, 3.4);
        var (podW, podH) = PartSlotSize(pod);
        var (tankW, tankH) = PartSlotSize(tank);
        var (bodyW, bodyH) = PartSlotSize(body);
        var (noseW, _) = PartSlotSize(nose);

        var parts = new List<GridPart>
        {
            Part("pod", pod, -podW / 2, 0),
            Part("base", tank, -tankW / 2, podH),
        };
        // The rings stack flush above the pod and base. At the 5-cells-per-metre scale the other
        // layouts follow, pod 8, base 6 and ring 2 put the rings at 14, 16, 18 and 20.
        for (int i = 0; i < 4; i++)
            parts.Add(new GridPart(Part($"fb{i}", body, -bodyW / 2, podH + tankH + i * bodyH)) { SkinId = "fairing_body_olive", MarkingStyleId = "saturn_checkerboard", SurfaceStyleId = "fine_corrugation" });
        // The factor 4 must match the loop count so the nose starts flush on the last ring, at 22
        // in the example above.
        parts.Add(new GridPart(Part("nose", nose, -noseW / 2, podH + tankH + 4 * bodyH)) { MarkingStyleId = "saturn_checkerboard", SurfaceStyleId = "fine_corrugation" });

        // Only fb0 is staged, and the timed script fires that single stage.
        var blueprint = new GridBlueprint
        {
            Name = "Fairing Skin Jettison",
            Parts = parts,
            Stages = new[] { new StageSpec { PartIds = new[] { "fb0" } } },
        };
        // The angle overload has no default clearance, so 8.0 is passed explicitly.
        var world = SurfaceRocketFromBlueprint("Fairing Skin Jettison", "earth", blueprint, -Math.PI / 2.0, 8.0);
        // Stage two seconds after start.
        world.ActiveScript = TimedProgram("Auto Stage", new[]
        {
            (2.0, ActionKind.StageNext, (string?)null),
        });
        return world;
    }

    /// <summary>
    /// Three Condors side by side under three tanks and a pod, for checking engine glow. The altitude
    /// above Earth and the vertical speed can be overridden with RF_GLOWCLUSTER_ALT and RF_GLOWCLUSTER_VEL.
    /// </summary>
    private static WorldState GlowCluster()
    {
        var liveTank = new PartChoice("fuel_tank", null, 5.2, 20.8);
        var pod = new PartChoice("command_vesta", null, 1.6, 1.6);
        var (engW, engH) = PartSlotSize(PartChoice.From(PartCatalog.ByIdRequired("engine_condor")));
        var (_, tankH) = PartSlotSize(liveTank);
        var (podW, _) = PartSlotSize(pod);
        // For a 26-cell Condor width this gives edge −39, engY −13 and centreX 13. That makes
        // three touching columns centred on 0, which the tanks reuse.
        int edge = -engW - engW / 2;
        int engY = -engW / 2;
        int centreX = engW / 2;
        // Flush up the whole stack.
        int y0 = 0, y1 = y0 + engH, y2 = y1 + tankH;

        var blueprint = RuntimeBlueprint(new GridBlueprint
        {
            Name = "Glow Cluster",
            Parts = new[]
            {
                Part("eng0", new PartChoice("engine_condor", null, 5.2, 6.4), edge, y0),
                Part("eng1", new PartChoice("engine_condor", null, 5.2, 6.4), engY, y0),
                Part("eng2", new PartChoice("engine_condor", null, 5.2, 6.4), centreX, y0),
                Part("tank0", liveTank, edge, y1),
                Part("tank1", liveTank, engY, y1),
                Part("tank2", liveTank, centreX, y1),
                Part("pod", pod, -podW / 2, y2),
            },
            Stages = new[] { new StageSpec { PartIds = new[] { "eng0", "eng1", "eng2" } } },
        });
        var system = SolarSystem.Standard();
        var earth = system.ById("earth");
        double alt = earth.Radius + EnvDouble("RF_GLOWCLUSTER_ALT", 400_000d);
        double upVel = EnvDouble("RF_GLOWCLUSTER_VEL", 0d);
        // The position is on −y, so a positive RF_GLOWCLUSTER_VEL points away from Earth.
        var vessel = Vessel("glow", "Glow Cluster", earth, blueprint,
            new Vec2D(0, -alt), new Vec2D(0, -upVel), 0);
        vessel.State.ChargeKwh = BatteryCapacity(blueprint);
        return new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
    }

    /// <summary>
    /// Any body and surface angle as one token, <c>&lt;bodyId&gt;&lt;milliradians&gt;</c>
    /// (for example <c>mars720</c>): the heavy test rocket standing at that point of the surface.
    /// </summary>
    private static WorldState SurfaceAt(string spec)
    {
        int digits = 0;
        while (digits < spec.Length && char.IsDigit(spec[^(digits + 1)])) digits++;
        var bodyId = spec[..^digits];
        // Rejects a spec with no trailing digits, an all-digit spec and digit runs too long for
        // int.TryParse. A minus sign is not a digit, so it stays in bodyId and negative angles
        // can't be written.
        if (digits == 0 || bodyId.Length == 0
            || !int.TryParse(spec[^digits..], out int milliAngle))
            throw new ArgumentException($"surfaceat expects <bodyId><millirad>, got '{spec}'.", nameof(spec));
        return BigSurfaceRocket("Surface Check", bodyId, milliAngle / 1000d);
    }

    private static WorldState BigSurfaceRocket(string vesselName, string bodyId,
        double spawnAngle, bool preferDryGround = false, bool preferFlatGround = false)
    {
        var system = SolarSystem.Standard();
        var body = system.ById(bodyId);
        // This runs before the dry-ground search, so with both flags set the search starts from
        // the flat site and may move off it.
        if (preferFlatGround)
        {
            // Move to the flattest dry ground near the requested angle.
            spawnAngle = SurfaceSpawnSite.FlattestDryAngle(body, spawnAngle);
        }
        var blueprint = HeavyTestRocketBlueprint(vesselName);
        var physics = GridBlueprintPhysics.Of(blueprint);
        if (preferDryGround && body.Water?.Map is { } shorelineMap)
        {
            // Search alternately either side of the requested angle for ground at least one rocket
            // diagonal past the shoreline.
            var diagonal = Math.Sqrt(physics.Width * physics.Width + physics.Height * physics.Height);
            for (int step = 0; step < 8192; step++)
            {
                // (step + 1) / 2 is integer division before scaling, so steps 0, 1, 2, 3, 4 give
                // offsets 0, −1, +1, −2, +2 of Tau/8192. The requested angle is tried first, then
                // alternately outwards, and 8192 steps reach about ±π, the whole circle.
                double delta = ((step + 1) / 2) * Math.Tau / 8192d;
                double candidate = spawnAngle + (step % 2 == 0 ? delta : -delta);
                // Accepts a candidate whose shoreline distance is at most −diagonal. If none
                // passes in all 8192 steps, spawnAngle keeps the requested value.
                if (!(shorelineMap.DistanceAtAngle(candidate) > -diagonal))
                {
                    spawnAngle = candidate;
                    break;
                }
            }
        }
        // The bounding-box centre sits half the hull height plus a fixed 8 above terrain, measured
        // at the final angle after any search.
        double altitude = body.SurfaceRadiusAt(spawnAngle) + physics.Height * 0.5 + 8.0;
        // Example: spawnAngle 0.72 gives a rotation of 0.72 + π/2, about 2.29.
        var outward = new Vec2D(Math.Cos(spawnAngle), Math.Sin(spawnAngle));
        var position = outward * altitude;
        var vessel = Vessel("v1", vesselName, body, blueprint, position, Vec2D.Zero,
            SurfaceAlignedAngle(spawnAngle));
        return new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
    }

    /// <summary>Any catalog blueprint standing on the surface — developer start-up scenarios.</summary>
    private static WorldState SurfaceRocket(
        string vesselName,
        string bodyId,
        GridBlueprint blueprint,
        double spawnAngle,
        double extraClearance = 8.0)
    {
        var blueprintToRender = RuntimeBlueprint(blueprint);
        var system = SolarSystem.Standard();
        var body = system.ById(bodyId);
        var physics = GridBlueprintPhysics.Of(blueprintToRender);
        // Place the bbox centre half a hull height above the local terrain; blueprints with part frames
        // are instead set down by their silhouette, so the hull rather than its box rests on the ground.
        double altitude = body.SurfaceRadiusAt(spawnAngle) + physics.Height * 0.5 + extraClearance;
        var outward = new Vec2D(Math.Cos(spawnAngle), Math.Sin(spawnAngle));
        var position = outward * altitude;
        double angle = SurfaceAlignedAngle(spawnAngle);
        if (blueprintToRender.HasFrames)
        {
            var (rootX, rootY) = physics.BboxCentre;
            var craftOrigin = PartFrames.BodyGrid(blueprintToRender);
            var silhouette = PartFrames.CraftSilhouette(blueprintToRender);
            var puffedCentre = craftOrigin.Apply(new Vec2D(rootX, rootY));
            // This overwrites the position above. The offset runs from the silhouette's horizontal
            // midpoint and lowest edge to the box centre mapped through craftOrigin, so
            // extraClearance is left under the silhouette's lowest edge.
            position = outward * (body.SurfaceRadiusAt(spawnAngle) + extraClearance)
                + VesselFrame.WorldOffset(
                    puffedCentre.X - (silhouette.MinX + silhouette.MaxX) * 0.5,
                    puffedCentre.Y - silhouette.MinY,
                    angle);
            // This must come after the offset above, which is rotated by the angle without
            // craftOrigin's term. Moving it earlier changes the offset.
            angle += craftOrigin.AngleRad;
        }
        var vessel = Vessel("v1", vesselName, body, blueprintToRender, position, Vec2D.Zero, angle);
        return new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
    }

    /// <summary>
    /// Vessel rotation that stands a rocket upright at the given surface angle.
    /// </summary>
    private static double SurfaceAlignedAngle(double bodyAngle) => bodyAngle + Math.PI / 2.0;
}
