/*
 * Maps a free-form scenario name to a prebuilt WorldState for manual testing. ByName normalizes
 * the name, then checks the parachute, heatshield and reentry bench tables, then the star-system
 * lookup, then a chain of switch statements. Each switch tries exact names first; its default
 * branch parses prefixed families such as "bodyorbit<id>" or "interstellardeep<n>". Names that
 * match nothing throw. Most factories build a fresh SolarSystem.Standard, place one or more
 * vessels with a position, velocity and angle relative to a body, and name the active vessel. The
 * reentry visual sweep finds its start altitude by bisecting for a target heating glow.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Early-access debug/testing scenarios. These are preset <see cref="WorldState"/> values for manually
/// testing ascent, separation, Earth-orbit capture, Moon approach, reentry, and landing-burn behaviour
/// without spending time manoeuvring into position first. Not saved games, not part of the permanent progression.
/// </summary>
public static partial class DebugScenarios
{
    // Keep the environment-focused harnesses close to flat ground so their warnings/rollouts all start from
    // the same local surface shape.
    private const double MaxDigBenchSlopeTan = 1d / 100d;
    private const double StarSearchLightYears = 60d;
    private const long NearestStarSearchRings = 2000L;
    private const double S2ChaseLagSeconds = 7.776e6;
    public const string SeventyOphiuchiId = "cns5-4473";
    private const double BinaryOrbitClearance = 1.5;

    /// <summary>
    /// Returns the first match in a fixed order: bench tables, then star systems, then the switch
    /// chain. A key shared by a bench and a switch case therefore resolves to the bench. Prefix
    /// families leave the bare prefix to a later switch, because their checks need text after the
    /// prefix. For example, "digtest" fails the length test in the second switch and reaches the
    /// third, which maps it to the moon. Unmatched names end in ArgumentException.
    /// </summary>
    public static WorldState ByName(string name)
    {
        // All lookups compare against this normalized form, so "Landing Burn", "landing-burn" and
        // "LANDINGBURN" all become "landingburn".
        string g = NormalizeName(name);
        foreach (ParachuteBench bench in ParachuteBenches)
        {
            if (bench.Key == g)
                return bench.Build();
        }

        foreach (HeatshieldBench heatshield in HeatshieldBenches)
        {
            if (heatshield.Key == g)
                return heatshield.Build();
        }

        foreach (ReentryBench reentry in ReentryBenches)
        {
            if (reentry.Key == g)
                return reentry.Build();
        }

        // Returns null when no star-system bench has this name, and lookup then moves on to the
        // switches.
        WorldState? starSystem = StarSystemBenchByName(g);
        if (starSystem != null)
            return starSystem;

        // Several cases are aliases that reach the same factory, for example "rendezvous" and
        // "vesselrendezvous".
        switch (g)
        {
            case "winchorbit":
                return WinchOrbit();
            case "flotation":
                return FlotationBench();
            case "shoreline0":
                return ShorelineBench(0, 1);
            case "shoreline1":
                return ShorelineBench(1, 1);
            case "shoreline2":
                return ShorelineBench(2, 1);
            case "shorelinecompact0":
                return ShorelineBench(0, 0.05);
            case "shorelinecompact1":
                return ShorelineBench(1, 0.05);
            case "shorelinecompact2":
                return ShorelineBench(2, 0.05);
            case "orbitdocking":
                return OrbitDocking();
            case "orbitdockingfar":
                return FreeFlight(OrbitDockingFar());
            case "orbitdockingcross":
                return FreeFlight(OrbitDockingCross());
            case "plutocharonorbit":
                return PlutoCharonOrbit();
            case "binarysoiadjacent":
                return BinarySoiAdjacent();
            case "orbitdockingmars":
                return OrbitDockingMars();
            case "cameratransitionsurface":
                return CameraTransitionSurface();
            case "rendezvous":
            case "vesselrendezvous":
                return Rendezvous();
            case "orbitcollision":
                return OrbitCollision();
            case "asteroidleo":
            case "asteroidpush":
                return AsteroidLeo();
            case "grabberpush":
            case "grabberpusher":
            case "asteroidgrabber":
            case "grabbing":
                return GrabberPusher();
            case "grabberasteroid":
                return GrabberAsteroid();
            case "jointarticulation":
            case "jointtest":
                return JointArticulation();
            case "reentry":
                return Reentry();
            case "landingburn":
                return LandingBurn();
            case "flightlog":
                return FlightLogDemo();
            case "recovery":
                return RecoveryDemo();
            case "reentryhot":
                return ReentryHot();
            case "reentrymulti":
                return ReentryMulti();
            case "scorchinspection":
                return ScorchInspection();
            case "scorchinspectionclean":
                return ScorchInspection(false);
            case "orbit":
                return Orbit();
            case "blackout":
                return Blackout();
            case "nearbystarplanetorbit":
            case "stellarplanetorbit":
                return NearbyStarPlanetOrbit();
            case "interstellarapproach":
            case "interstellartransit":
                return InterstellarApproach();
            case "relativisticcruise":
                return RelativisticCruise();
            case "neutronstarorbit":
                return NeutronStarOrbit();
            case "interstellarpassing":
                return InterstellarPassing(0.1);
            case "interstellarclosepass":
                return InterstellarPassing(0.0007906253704910329);
            case "interstellardeep":
                return InterstellarDeep(0.5, 1, 0);
            default:
                {
                    string gj = g;
                    // The text after the prefix loses every "turn" and is parsed as an integer.
                    // Values above 100 are read as thousandths and others as hundredths:
                    // "interstellardeep25" and "interstellardeep250" both give 0.25. A trailing
                    // "turn" also sets the third argument, so "interstellardeep5turn" gives
                    // InterstellarDeep(0.05, 1, 2.44). If parsing fails, for example on an
                    // overflowing number, the name falls through to later switches.
                    if (gj.StartsWith("interstellardeep", StringComparison.Ordinal) && int.TryParse(gj.Substring("interstellardeep".Length).Replace("turn", ""), out int deg))
                        return InterstellarDeep(deg > 100 ? deg / 1000d : deg / 100d, 1, gj.EndsWith("turn", StringComparison.Ordinal) ? 2.44 : 0);
                    // Breaking here, rather than throwing, lets the remaining switches still try
                    // the name.
                    break;
                }
        }

        switch (g)
        {
            case "neutronstarhover":
                return NeutronStarHover();
            case "interstellarrendezvous":
            case "deepspacerendezvous":
                return InterstellarRendezvous(2e10, 600, 15);
            case "interstellarrendezvousclose":
                return InterstellarRendezvous(6000, 40, 3);
            case "lunarorbit":
                return LunarOrbit();
            case "moontransfer":
                return MoonTransfer();
            case "moonintercept":
                return MoonIntercept();
            case "marsintercept":
                return MarsIntercept();
            case "titanintercept":
                return TitanIntercept();
            case "nereidadjust":
            case "adjustorbit":
                return NereidAdjust();
            case "ioorbit":
                return IoOrbit();
            case "cargobay":
            case "cargo":
                return CargoBayOrbit();
            case "cargobayopen":
                return CargoBayOrbitAutoOpen();
            case "cargobayside":
                return CargoBaySideOrbit();
            case "cargobaysideopen":
                return CargoBaySideOrbitAutoOpen();
            case "cargobayhalf":
                return CargoBayOrbit(false, true);
            case "cargobayhalfopen":
                return CargoBayHalfOrbitAutoOpen();
            case "cargobaycycle":
                return CargoBayOrbitCycle();
            case "cargobayrapid":
                return CargoBayOrbitRapidCycle();
            case "cargonose":
                return CargoBayNoseOrbit();
            case "cargonoseopen":
                return CargoBayNoseOrbitAutoOpen();
            case "cargonosecycle":
                return CargoBayNoseOrbitCycle();
            case "phobosorbit":
                return SmallBodyOrbit("phobos");
            case "deimosorbit":
                return SmallBodyOrbit("deimos");
            case "ceresorbit":
                return SmallBodyOrbit("ceres");
            default:
                {
                    string sg = g;
                    // Because of normalization the body id arrives lowercase with punctuation
                    // removed, so "bodyorbit-vesta" passes "vesta".
                    if (sg.StartsWith("bodyorbit", StringComparison.Ordinal) && sg.Length > "bodyorbit".Length)
                        return SmallBodyOrbit(sg.Substring("bodyorbit".Length));
                    if (sg.StartsWith("bodysurface", StringComparison.Ordinal) && sg.Length > "bodysurface".Length)
                        return BigSurfaceRocket("Surface Check", sg.Substring("bodysurface".Length), 1, false, false);
                    if (sg.StartsWith("surfaceat", StringComparison.Ordinal) && sg.Length > "surfaceat".Length)
                        return SurfaceAt(sg.Substring("surfaceat".Length));
                    if (sg.StartsWith("digtest", StringComparison.Ordinal) && sg.Length > "digtest".Length)
                        return DigTest(sg.Substring("digtest".Length));
                    break;
                }
        }

        switch (g)
        {
            // Reached only when the bare name was not consumed earlier, because the
            // "digtest<body>" branch above needs a non-empty suffix.
            case "digtest":
                return DigTest("moon");
            default:
                {
                    string sgCaveTest = g;
                    if (sgCaveTest.StartsWith("cavetest", StringComparison.Ordinal) && sgCaveTest.Length > "cavetest".Length)
                        return CaveTest(sgCaveTest.Substring("cavetest".Length));
                    break;
                }
        }

        switch (g)
        {
            // Default body for the bare "cavetest" name, which the prefix branch in the previous
            // switch skips.
            case "cavetest":
                return CaveTest("moon");
            default:
                {
                    string sgMaterialStress = g;
                    if (sgMaterialStress.StartsWith("materialstress", StringComparison.Ordinal) && sgMaterialStress.Length > "materialstress".Length)
                        return MaterialStress(sgMaterialStress.Substring("materialstress".Length));
                    break;
                }
        }

        switch (g)
        {
            // Bare "materialstress" defaults to itokawa, since the prefix branch needs a suffix.
            case "materialstress":
                return MaterialStress("itokawa");
            case "eva":
            case "evamoon":
            case "astronaut":
                return EvaMoon();
            case "manyvessels":
                return ManyVessels();
            case "orbitstress100":
            case "orbitstressx100":
                return OrbitStress100();
            case "marsbigrocket":
                return MarsBigRocket();
            case "moonbigrocket":
                return MoonBigRocket();
            case "earthbigrocket":
                return EarthBigRocket();
            case "fairingskin":
            case "fairingskinjettison":
                return FairingSkinJettison();
            case "appearancepreview":
                return SurfaceRocketFromBlueprint("Appearance Preview", "earth", AppearanceStylePreviewBlueprint(), 8);
            case "launchescape":
                return SurfaceRocketFromBlueprint("Pallas Abort Test", "earth", LaunchEscapeBlueprint(), 0.72, 2);
            case "condorflame":
                return CondorFlame();
            case "glowcluster":
                return GlowCluster();
            case "flamegallery":
                return FlameGallery("engine_hawk");
            default:
                string sgFlameGallery = g;
                if (sgFlameGallery.StartsWith("flamegallery", StringComparison.Ordinal) && sgFlameGallery.Length > "flamegallery".Length)
                {
                    // Accepts both "flamegalleryengine<x>" and "flamegallery<x>". Normalization
                    // strips the underscore from part ids, so it is added back here:
                    // "flamegalleryhawk" and "flamegalleryenginehawk" both open "engine_hawk".
                    string prefix = sgFlameGallery.StartsWith("flamegalleryengine", StringComparison.Ordinal) ? "flamegalleryengine" : "flamegallery";
                    return FlameGallery("engine_" + sgFlameGallery.Substring(prefix.Length));
                }
                break;
        }
        switch (g)
        {
            case "parachutetest":
                return ParachuteTest();
            case "parachutemulti":
                return ParachuteMultiTest();
            case "parachutelow":
                return ParachuteLowTest();
            case "parachutefull":
                return ParachuteFullTest();
            case "parachutecluster":
                return ParachuteClusterTest();
            case "parachutecrash":
                return ParachuteCrashTest();
            case "stageseparation":
                return StageSeparation();
            case "sepburn":
                return SepBurn();
            case "stagingui":
                return StagingUi();
            case "startergroundimpact":
                return StarterGroundImpact();
            case "groundcrash":
                return GroundCrash();
            case "padcrash":
                return PadCrash();
            case "padburn":
                return PadBurn();
            case "padcluster":
                return PadCluster();
            case "plumelineup":
                return PlumeLineup();
            case "watercrash":
                return WaterCrash();
            case "bombtest":
                return BombTest();
            case "bombmax":
                return BombMaxTest();
            case "ftstest":
                return FlightTerminationTest();
            case "bombsleep":
                return BombSleepTest();
            case "bombmoon":
                return BombMoonTest();
            case "minibombdrop":
                return MiniBombDropTest();
            case "atmospherewarning":
            case "atmowarning":
                return AtmosphereWarning();
            case "jupiterdive":
                return GasDive("jupiter");
            case "saturndive":
                return GasDive("saturn");
            case "uranusdive":
                return GasDive("uranus");
            case "neptunedive":
                return GasDive("neptune");
            case "sundive":
                return GasDive("sun");
            case "jupitercore":
                return GasCoreLanding("jupiter");
            case "suncore":
                return GasCoreLanding("sun");
            default:
                {
                    string sgGasDive = g;
                    // Generic gas-giant dive for any body id after the prefix. Named dives like
                    // "jupiterdive" are handled by the cases above.
                    if (sgGasDive.StartsWith("gasdive", StringComparison.Ordinal) && sgGasDive.Length > "gasdive".Length)
                        return GasDive(sgGasDive.Substring("gasdive".Length));

                    string sgGasCore = g;
                    if (sgGasCore.StartsWith("gascore", StringComparison.Ordinal) && sgGasCore.Length > "gascore".Length)
                        return GasCoreLanding(sgGasCore.Substring("gascore".Length));
                    break;
                }
        }
        // The message quotes the caller's original text, not the normalized form, so the user sees
        // what they typed.
        throw new ArgumentException($"Unknown debug scenario '{name}'.", nameof(name));
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased with the invariant culture so matching does not
    /// depend on the machine locale. Spaces, hyphens and underscores vanish: "Orbit_Docking Far"
    /// becomes "orbitdockingfar". A null name fails at name.Length before any lookup runs.
    /// </summary>
    private static string NormalizeName(string name)
    {
        var chars = new List<char>(name.Length);
        foreach (char c in name)
        {
            if (char.IsLetterOrDigit(c))
                chars.Add(char.ToLowerInvariant(c));
        }

        return new string(chars.ToArray());
    }


    /// <summary>
    /// Demonstration of the Flight Log: a lunar-orbit playthrough with a filled log.
    /// </summary>
    public static WorldState FlightLogDemo()
    {
        // Starts from the LunarOrbit world and only adds log entries to its active vessel.
        // Position, orbit and SimTime stay as LunarOrbit left them.
        WorldState world = LunarOrbit();
        var vessel = world.ActiveVessel;

        // A local helper that captures the vessel, so each call appends one entry in order.
        // Callers list events in ascending SimTime so the log reads chronologically.
        void Event(double t, string text, FlightLogCategory cat)
            => vessel.FlightLog.Add(new FlightLogEntry { SimTime = t, Text = text, Category = cat });

        Event(0, "Lifted off from Earth", FlightLogCategory.Milestone);
        Event(38, "Reached 10 km", FlightLogCategory.Milestone);
        Event(52, "Left Earth's lower atmosphere", FlightLogCategory.Milestone);
        Event(74, "Passed the Kármán line", FlightLogCategory.Milestone);
        Event(96, "Stage separated", FlightLogCategory.Action);
        Event(140, "Reached low Earth orbit", FlightLogCategory.Milestone);
        Event(880, "Reached high Earth orbit", FlightLogCategory.Milestone);
        Event(3620, "Entered Moon's sphere of influence", FlightLogCategory.Milestone);
        Event(3900, "Captured into low Moon orbit", FlightLogCategory.Milestone);
        Event(4120, "Parachute deployed", FlightLogCategory.Action);

        return world;
    }

    /// <summary>Fast test: a vessel sitting on the Earth surface with a recorded launch log, to inspect
    /// the Recover flow and the launch summary without flying anything.</summary>
    public static WorldState RecoveryDemo()
    {
        // Unlike most benches, the vessel starts landed and at rest, because the recover flow is
        // meant for vessels on the ground.
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        // The angle comes from DryDigAngle with -π/2 as its input, and it drives both the surface
        // direction and the alignment angle.
        double startAngle = DryDigAngle(earth, -Math.PI / 2);
        var surfaceDirection = new Vec2D(Math.Cos(startAngle), Math.Sin(startAngle));
        // The first position is the bare contact radius, because the half height below needs the
        // constructed vessel.
        var vessel = Vessel("recovery-demo", "Odyssey", earth, RuntimeBlueprint(DefaultBlueprints.Starter()),
            surfaceDirection * earth.ContactRadiusAt(startAngle), Vec2D.Zero, SurfaceAlignedAngle(startAngle));
        // Once the vessel exists, it is lifted by its effective contact half height so its lowest
        // point sits on the terrain rather than its centre.
        vessel.State.Position = surfaceDirection * (earth.ContactRadiusAt(startAngle)
            + SurfaceContactResolver.EffectiveContactHalfHeight(vessel));
        var world = new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
        // HasFlown and the prefilled log give the launch summary a completed flight to show
        // without flying.
        vessel.HasFlown = true;
        vessel.FlightLog.AddRange(new[]
        {
            new FlightLogEntry { SimTime = 0, Text = "Lifted off from Earth", Category = FlightLogCategory.Milestone },
            new FlightLogEntry { SimTime = 72, Text = "Passed the Kármán line", Category = FlightLogCategory.Milestone },
            new FlightLogEntry { SimTime = 148, Text = "Reached low Earth orbit", Category = FlightLogCategory.Milestone },
            new FlightLogEntry { SimTime = 5280, Text = "Survived reentry at 1,240 K", Category = FlightLogCategory.Milestone },
            new FlightLogEntry { SimTime = 5520, Text = "Parachute fully open", Category = FlightLogCategory.Action },
            new FlightLogEntry { SimTime = 5610, Text = "Landed on Earth", Category = FlightLogCategory.Milestone },
        });
        // Set just past the last log entry at 5610 s, so every entry is in the past.
        world.SimTime = 5615;
        return world;
    }

    /// <summary>
    /// A descent aimed at zero velocity a couple of kilometres up, where the retro engine and its gimbal can
    /// still do something about it.
    /// </summary>
    public static WorldState LandingBurn()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        // 2000 m above the mean radius, not above local terrain, so the true clearance depends on
        // the surface height at angle 0.
        double radius = earth.Radius + 2000;
        var position = new Vec2D(radius, 0);
        // The position lies on +x, so the x component is the radial speed: 3 m/s toward the body,
        // with 10 m/s sideways. The small speed leaves the retro engine time to null it.
        var velocity = new Vec2D(-3, 10);
        return SingleVesselWorld(system, earth, "Landing Burn", ShareCodeBlueprint(1), position, velocity, Math.PI / 2);
    }

    public static WorldState Reentry()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        // Starts 60 km up at about 6.5 km/s.
        double radius = earth.Radius + 60000;
        double speed = 6500;
        var position = new Vec2D(radius, 0);
        // The radial component is -4% of the speed, a shallow descent. The magnitude is about 6505
        // m/s.
        var velocity = new Vec2D(-speed * 0.04, speed);
        // The vessel angle is the velocity heading minus π/2. Here atan2(6500, -260) is about π/2
        // + 0.040, so the angle is about 0.040 rad.
        return SingleVesselWorld(system, earth, "Reentry Test", ShareCodeBlueprint(1), position, velocity,
            Math.Atan2(velocity.Y, velocity.X) - Math.PI / 2);
    }

    /// <summary>
    /// Lets callers reuse one fixed 48 km start with any blueprint, passed on unchanged, with angle
    /// 0.
    /// </summary>
    public static WorldState ReentryFromBlueprint(string name, GridBlueprint blueprint)
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        double radius = earth.Radius + 48000;
        var position = new Vec2D(radius, 0);
        var velocity = new Vec2D(6800, 200);
        return SingleVesselWorld(system, earth, name, blueprint, position, velocity, 0);
    }

    public static WorldState ReentryMulti()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        double radius = earth.Radius + 50000;
        // This descent is shared by the lead and, with small changes, by each fragment, so they
        // enter together.
        var velocity = new Vec2D(-260, 6500);
        double angle = Math.Atan2(velocity.Y, velocity.X) - Math.PI / 2;
        var vessels = new List<Vessel>
        {
            Vessel("rm-active", "Reentry Lead", earth, ShareCodeBlueprint(1), new Vec2D(radius, 0), velocity, angle),
        };
        // Radial offsets in metres. Each fragment is also shifted sideways by 0.6 times its offset
        // and is 3 m/s slower along y per index. Fragment 3 therefore sits at (radius + 220, 132)
        // moving at (-260, 6491).
        double[] offsets = { 40, 90, 140, 220 };
        for (int i = 0; i < offsets.Length; i++)
        {
            double offset = offsets[i];
            var fragment = Vessel($"rm-frag{i}", $"Fragment {i}", earth, ShareCodeBlueprint(1),
                new Vec2D(radius + offset, offset * 0.6), velocity + new Vec2D(0, -3d * i), angle);
            // Set after construction. The fragments share the lead's blueprint but are marked as
            // debris.
            fragment.Kind = VesselKind.Debris;
            vessels.Add(fragment);
        }

        // The lead is at index 0, so it becomes the active vessel.
        return new WorldState(system, vessels, vessels[0].Id);
    }

    public static WorldState ReentryHot()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        double radius = earth.Radius + 42000;
        var position = new Vec2D(radius, 0);
        var velocity = new Vec2D(7000, 0);
        return SingleVesselWorld(system, earth, "Reentry Hot", ShareCodeBlueprint(1), position, velocity, 0);
    }

    /// <summary>
    /// The public entry point always uses ShareCodeBlueprint(1). A null scale means the full-scale
    /// system.
    /// </summary>
    public static WorldState ReentryVisualSweep(string bodyId, double targetIntensity = 0.75, double angularVelocity = 0.65,
        SolarSystemScale? systemScale = null)
        => ReentryVisualSweep(bodyId, ShareCodeBlueprint(1), targetIntensity, angularVelocity, systemScale ?? SolarSystemScale.Full);

    /// <summary>
    /// Places a spinning vessel at the altitude where reentry glow reaches targetIntensity. Bodies
    /// without an atmosphere throw ArgumentException.
    /// </summary>
    private static WorldState ReentryVisualSweep(string bodyId, GridBlueprint blueprint, double targetIntensity,
        double angularVelocity = 0.65, SolarSystemScale? scale = null)
    {
        SolarSystemScale systemScale = scale ?? SolarSystemScale.Full;
        var system = SolarSystem.Standard(systemScale);
        var body = system.ById(bodyId);
        var atmosphere = body.Atmosphere ?? throw new ArgumentException($"Body '{bodyId}' has no atmosphere.", nameof(bodyId));
        // Gas bodies are measured from SurfaceRadiusAt(0), all others from the mean radius.
        double surfaceRadius = body.Gas != null ? body.SurfaceRadiusAt(0) : body.Radius;
        double midRadius = surfaceRadius + atmosphere.TopAltitude * 0.5;
        // The speed is the larger of the scaled 6000 m/s floor and circular orbital speed halfway
        // up the atmosphere, so heavy bodies still get their orbital speed.
        double speed = Math.Max(6000 * systemScale.OrbitalSpeedFactor, Math.Sqrt(body.Mu / midRadius));
        // Intensity is modelled with the full-scale equivalent speed, so scaled-down systems
        // search for the same glow as the full one.
        double altitude = AltitudeForReentryIntensity(atmosphere,
            ReentryHeatingModel.EquivalentFullScaleEntrySpeedMps(speed, systemScale), targetIntensity);
        var velocity = EntryVelocity(speed, 6);
        var vessel = Vessel("reentry-visual", body.DisplayName + " Rotating Reentry", body, blueprint,
            new Vec2D(surfaceRadius + altitude, 0), velocity, RetrogradeAngle(velocity) + Math.PI / 2);
        // The vessel spins so every side meets the heating flow in turn.
        vessel.State.AngularVelocity = angularVelocity;
        var world = new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
        // Parts cannot be destroyed in this world, so the spinning vessel stays intact for visual
        // inspection.
        world.IndestructibleParts = true;
        return world;
    }

    /// <summary>
    /// The same sweep with a heavier test rocket and a slower spin of 0.35.
    /// </summary>
    private static WorldState ReentryVisualStress()
        => ReentryVisualSweep("earth", HeavyTestRocketBlueprint("Rotating Reentry Stress"), 0.75, 0.35, SolarSystemScale.Full);

    private static WorldState ReentryVisualLateEarth()
    {
        // Zero spin. Only the system and the vessel are reused; the sweep's position and velocity
        // are replaced below.
        WorldState world = ReentryVisualSweep("earth", 0.75, 0);
        var vessel = world.ActiveVessel;
        var body = vessel.PrimaryBody;
        var velocity = EntryVelocity(2500, 12);
        // 30 km above the mean radius at 2500 m/s, entry angle 12, facing retrograde.
        vessel.State.Position = new Vec2D(body.Radius + 30000, 0);
        vessel.State.Velocity = velocity;
        vessel.State.Angle = RetrogradeAngle(velocity);
        // Rebuilt after the state is overwritten, so physics is built from the new position,
        // velocity and angle.
        vessel.RebuildPhysics();
        return world;
    }

    /// <summary>
    /// Bisects altitude, assuming glow falls as density thins with height. Above the target it
    /// moves up (low = mid), otherwise down. If the target is exceeded everywhere in range it
    /// converges to high; if never reached, to 0.
    /// </summary>
    private static double AltitudeForReentryIntensity(Atmosphere atmosphere, double speed, double targetIntensity)
    {
        // Targets outside 0 to 1 are clamped. This assumes the intensity model's range is 0 to 1.
        double target = Math.Clamp(targetIntensity, 0, 1);
        double low = 0;
        double high;
        if (atmosphere.Profile == null)
        {
            high = atmosphere.TopAltitude;
        }
        else
        {
            var layers = atmosphere.Profile.Definition.Layers;
            // With a profile, the top of the search is the higher of the atmosphere top and the
            // last layer's scaled altitude. That keeps profiled layers above TopAltitude in range.
            high = Math.Max(atmosphere.TopAltitude, layers[layers.Count - 1].AltitudeMetres * atmosphere.ProfileAltitudeScale);
        }

        // 64 halvings shrink the range by 2^64, far below a metre for any real atmosphere. The
        // first probe is at half of high, for example 50 km for a 100 km top.
        for (int i = 0; i < 64; i++)
        {
            double mid = (low + high) * 0.5;
            // Density always comes from the exponential model, even when a layered profile exists.
            if (ReentryHeatingModel.LuminousIntensity(atmosphere.ExponentialDensityAtAltitude(mid), speed) > target)
                low = mid;
            else
                high = mid;
        }

        return (low + high) * 0.5;
    }

    public static WorldState ScorchInspection(bool scorched = true)
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        // The engine, tank and nose stack in one column at x = -13. The leg sits at x = 13.
        var engine = Part("sc-engine", new PartChoice("engine_condor", null, 5.2, 6.4), -13, 0, false, 0, 1, true, 1, false, 1);
        var tank = Part("sc-tank", new PartChoice("fuel_tank", null, 5.2, 10.4), -13, 32, false, 0, 1, true, 1, false, 1);
        var nose = Part("sc-nose", new PartChoice("nosecone_pointed", null, 5.2, 7.8), -13, 84, false, 0, 1, true, 1, false, 1);
        var leg = Part("sc-leg", new PartChoice("landing_leg", null, 1.6, 1.6), 13, 36, false, 0, 1, true, 1, false, 1);
        var blueprint = RuntimeBlueprint(new GridBlueprint
        {
            Name = "Scorch Alpha Inspection",
            Parts = new[] { engine, tank, nose, leg },
            Decals = new[]
            {
                new Decal
                {
                    // Each decal targets and anchors to one part through that part's InstanceId,
                    // so decals follow the parts they mark.
                    InstanceId = "sc-decal",
                    AssetId = "checker_4",
                    GridX = -13,
                    GridY = 0,
                    WidthCells = 26,
                    HeightCells = 32,
                    TargetPartInstanceIds = new[] { engine.InstanceId },
                    AnchorPartInstanceId = engine.InstanceId,
                    TintArgb = 0xB0E9B44Cu,
                },
                new Decal
                {
                    InstanceId = "sc-leg-decal",
                    AssetId = "checker_4",
                    GridX = 13,
                    GridY = 36,
                    WidthCells = 8,
                    HeightCells = 41,
                    TargetPartInstanceIds = new[] { leg.InstanceId },
                    AnchorPartInstanceId = leg.InstanceId,
                    TintArgb = 0xB04CACE9u,
                },
            },
        });
        // Circular orbit at 500 km, speed sqrt(mu/r), so the vessel stays put while it is
        // inspected.
        double radius = earth.Radius + 500000;
        var vessel = Vessel("scorch-inspection", "Scorch Alpha Inspection", earth, blueprint,
            new Vec2D(radius, 0), new Vec2D(0, Math.Sqrt(earth.Mu / radius)), Math.PI / 2);
        // With scorched false, no preset scorch is applied, giving a clean version of the same
        // vessel for comparison.
        if (scorched)
        {
            // These literal ids must match the instance ids given to Part above, or the scorch
            // would target no part.
            vessel.State.SetPartScorch("sc-engine", new PartScorchState(0.92, 8, 31));
            vessel.State.SetPartScorch("sc-tank", new PartScorchState(0.62, 8, 73));
            vessel.State.SetPartScorch("sc-nose", new PartScorchState(0.38, 8, 149));
            vessel.State.SetPartScorch("sc-leg", new PartScorchState(0.74, 8, 211));
        }

        // Called on the vessel before the world is built.
        SeedRails(vessel);
        return new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
    }

    public static WorldState ParachuteTest()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        // 4 km above the mean radius, falling at 150 m/s with 60 m/s sideways. The angle follows
        // the velocity as in Reentry.
        double radius = earth.Radius + 4000;
        var position = new Vec2D(radius, 0);
        var velocity = new Vec2D(-150, 60);
        return SingleVesselWorld(system, earth, "Parachute Test", ShareCodeBlueprint(1), position, velocity,
            Math.Atan2(velocity.Y, velocity.X) - Math.PI / 2);
    }

    public static WorldState ParachuteLowTest()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        // Measured from the terrain radius at angle 0, where the vessel starts. The 1500 m is
        // therefore real height above ground.
        double radius = earth.SurfaceRadiusAt(0) + 1500;
        var position = new Vec2D(radius, 0);
        var velocity = new Vec2D(-22, 35);
        return SingleVesselWorld(system, earth, "Parachute Low", ShareCodeBlueprint(1), position, velocity,
            Math.Atan2(velocity.Y, velocity.X) - Math.PI / 2);
    }

    public static WorldState ParachuteFullTest()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        // Only 470 m above local ground and moving slowly, to test the fully open canopy close to
        // touchdown.
        double radius = earth.SurfaceRadiusAt(0) + 470;
        var position = new Vec2D(radius, 0);
        var velocity = new Vec2D(-12, 3);
        return SingleVesselWorld(system, earth, "Parachute Full", ShareCodeBlueprint(1), position, velocity,
            Math.Atan2(velocity.Y, velocity.X) - Math.PI / 2);
    }
}
