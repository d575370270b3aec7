/*
 * Declares the debug bench catalogs of the partial DebugScenarios class: heatshield, parachute,
 * reentry-visual and star-system benches, plus two private bounds. Each literal entry pairs a
 * short lowercase key and an upper-case display label (reentry and star-system entries add a group
 * heading) with a factory delegate, so none of those scenarios is built until its delegate is
 * invoked. The factories are static lambdas or method groups that capture nothing, so each one
 * depends only on the arguments written into it and the helpers it calls. Static field
 * initializers in this file run in textual order during type initialization, so later fields are
 * still default while earlier ones are set.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

public static partial class DebugScenarios
{
    /// <summary>
    /// Heatshield cases, each with a key, a display label and a factory; the bracketed size in a
    /// label is only text and never reaches the factory. Each lambda calls HeatshieldEntry with a
    /// body id, a blueprint key and a title, then named tuning arguments. Any argument left out, as
    /// on the lab18, bare and Venus orbital entries that give only atmosphereTopFraction, takes
    /// HeatshieldEntry's default. The two gas giants use 0.12 and 0.1, while every other direct
    /// entry uses 0.6. The ladder and shield-versus-none entries pass method groups, so those
    /// methods must fit the same parameterless delegate shape the lambdas use.
    /// </summary>
    public static readonly HeatshieldBench[] HeatshieldBenches =
    [
        new("hsearthshallow", "EARTH LEO SHALLOW (1.6 M)", static () => HeatshieldEntry("earth", "vesta8", "Earth Shallow Entry", atmosphereTopFraction: 0.6, entryAngleDeg: 2)),
        new("hsearthsteep", "EARTH LEO STEEP (1.6 M)", static () => HeatshieldEntry("earth", "vesta8", "Earth Steep Entry", atmosphereTopFraction: 0.6, entryAngleDeg: 25)),
        new("hsearthlunar", "EARTH LUNAR RETURN (2.4 M)", static () => HeatshieldEntry("earth", "pallas12", "Earth Lunar Return", atmosphereTopFraction: 0.6, entryAngleDeg: 6, circularSpeedFactor: 1.42)),
        new("hsearthlab", "EARTH SERVICE STACK (3.6 M)", static () => HeatshieldEntry("earth", "lab18", "Earth Service Stack", atmosphereTopFraction: 0.6)),
        new("hsearthnoshield", "EARTH NO SHIELD (CONTROL)", static () => HeatshieldEntry("earth", "bare", "Earth No-Shield Control", atmosphereTopFraction: 0.6)),
        new("hsladder", "EARTH SHIELD LADDER x4", HeatshieldLadder),
        new("hsshieldvsnone", "EARTH SHIELD VS NONE", HeatshieldVsBare),
        new("hsvenusorbit", "VENUS ORBITAL (2.4 M)", static () => HeatshieldEntry("venus", "pallas12", "Venus Orbital Entry", atmosphereTopFraction: 0.6)),
        new("hsvenusarrival", "VENUS ARRIVAL STEEP (2.4 M)", static () => HeatshieldEntry("venus", "pallas12", "Venus Arrival Entry", atmosphereTopFraction: 0.6, entryAngleDeg: 30, circularSpeedFactor: 1.35)),
        new("hsmarsorbit", "MARS ORBITAL (1.6 M)", static () => HeatshieldEntry("mars", "vesta8", "Mars Orbital Entry", atmosphereTopFraction: 0.6, entryAngleDeg: 10)),
        new("hsmarsarrival", "MARS HEAVY ARRIVAL (5.2 M)", static () => HeatshieldEntry("mars", "heavy26", "Mars Heavy Arrival", atmosphereTopFraction: 0.6, entryAngleDeg: 15, circularSpeedFactor: 1.7)),
        new("hstitanarrival", "TITAN PROBE ENTRY (1.6 M)", static () => HeatshieldEntry("titan", "vesta8", "Titan Probe Entry", atmosphereTopFraction: 0.6, entryAngleDeg: 50, circularSpeedFactor: 3.4)),
        new("hsjupiteraero", "JUPITER AEROCAPTURE (8.8 M)", static () => HeatshieldEntry("jupiter", "super44", "Jupiter Aerocapture", atmosphereTopFraction: 0.12, entryAngleDeg: 3, circularSpeedFactor: 1.05)),
        new("hssaturnaero", "SATURN AEROCAPTURE (8.8 M)", static () => HeatshieldEntry("saturn", "super44", "Saturn Aerocapture", atmosphereTopFraction: 0.1, entryAngleDeg: 5, circularSpeedFactor: 1.05)),
    ];

    /// <summary>
    /// Built by a method call rather than a literal list, and that call runs during type
    /// initialization. By textual order it runs after HeatshieldBenches is assigned but before
    /// ReentryBenches, StarSystemBenches and the two search bounds at the end of this file are set,
    /// so at that moment those fields still hold null or default Vec2D values. Moving these
    /// declarations changes which of them BuildParachuteBenches could see as already initialized,
    /// so keep that order in mind when editing.
    /// </summary>
    public static readonly ParachuteBench[] ParachuteBenches = BuildParachuteBenches();

    // Visual & atmospheric-flight showcase shots. These open on a ship already
    // inside or reaching the air, so every planet palette is reviewable without
    // flying down from orbit.
    public static readonly ReentryBench[] ReentryBenches =
    [
        new("reentryearthupper", "UPPER ATMOSPHERE", "Small craft",
            static () => ReentryVisualSweep("earth", targetIntensity: 0.05)),
        new("reentryearthpeak", "PEAK HEATING", "Small craft",
            static () => ReentryVisualSweep("earth", targetIntensity: 0.85)),
        new("reentryearthlate", "LATE ENTRY", "Small craft", ReentryVisualLateEarth),
        new("reentryascent", "FAST ASCENT", "Small craft", static () => FastAscent(0)),
        new("reentryascentpitched", "FAST ASCENT, PITCHED", "Small craft", static () => FastAscent(10)),
        new("reentryearthpeak10", "COMPACT SYSTEM 1:10", "Small craft",
            static () => ReentryVisualSweep("earth", targetIntensity: 0.85, systemScale: SolarSystemScale.CompactTen)),
        new("reentryearthpeak20", "COMPACT SYSTEM 1:20", "Small craft",
            static () => ReentryVisualSweep("earth", targetIntensity: 0.85, systemScale: SolarSystemScale.CompactTwenty)),
        new("reentryheavynose", "NOSE FIRST", "Heavy rocket",
            static () => HeavyReentry(180, 0.85)),
        new("reentryheavyengine", "ENGINES FIRST", "Heavy rocket",
            static () => HeavyReentry(0, 0.85)),
        new("reentryheavybroadside", "BROADSIDE", "Heavy rocket",
            static () => HeavyReentry(90, 0.85)),
        new("reentryheavyoblique", "OBLIQUE", "Heavy rocket",
            static () => HeavyReentry(125, 0.85)),
        new("reentryrotatestress", "TUMBLING", "Heavy rocket", ReentryVisualStress),
        new("reentryheavyupper", "UPPER ATMOSPHERE", "Heavy rocket",
            static () => HeavyReentry(125, 0.05)),
        new("reentryheavylate", "LATE ENTRY", "Heavy rocket", HeavyReentryLate),
        new("reentryheavyseparated", "SEPARATED BOOSTERS", "Heavy rocket", HeavyReentrySeparated),
        new("reentryrotateearth", "EARTH", "Planet palettes",
            static () => ReentryVisualSweep("earth", targetIntensity: 0.75, angularVelocity: 0.65)),
        new("reentryrotatevenus", "VENUS", "Planet palettes",
            static () => ReentryVisualSweep("venus", targetIntensity: 0.75, angularVelocity: 0.65)),
        new("reentryrotatemars", "MARS", "Planet palettes",
            static () => ReentryVisualSweep("mars", targetIntensity: 0.75, angularVelocity: 0.65)),
        new("reentryrotatetitan", "TITAN", "Planet palettes",
            static () => ReentryVisualSweep("titan", targetIntensity: 0.75, angularVelocity: 0.65)),
        new("reentryrotatejupiter", "JUPITER", "Planet palettes",
            static () => ReentryVisualSweep("jupiter", targetIntensity: 0.75, angularVelocity: 0.65)),
        new("reentryrotatesaturn", "SATURN", "Planet palettes",
            static () => ReentryVisualSweep("saturn", targetIntensity: 0.75, angularVelocity: 0.65)),
        new("reentryrotateuranus", "URANUS", "Planet palettes",
            static () => ReentryVisualSweep("uranus", targetIntensity: 0.75, angularVelocity: 0.65)),
        new("reentryrotateneptune", "NEPTUNE", "Planet palettes",
            static () => ReentryVisualSweep("neptune", targetIntensity: 0.75, angularVelocity: 0.65)),
        new("reentrygimbal", "ENGINE GIMBAL", "Moving parts", ReentryGimbal),
        new("reentryjoint", "ARTICULATED ARM", "Moving parts", ReentryJoint),
        new("reentrydeploy", "DEPLOYABLE LEG", "Moving parts", ReentryDeploy),
        new("reentrycargo", "CARGO DOORS", "Moving parts",
            static () => ReentryVisualSweep("earth", CargoBayCarrierBlueprint(), targetIntensity: 0.5)),
        new("reentrycargosingle", "SINGLE CARGO DOOR", "Moving parts",
            static () => ReentryVisualSweep("earth", CargoBayCarrierBlueprint(singleDoor: true), targetIntensity: 0.5)),
        new("reentryastronaut", "ASTRONAUT IN FLIGHT", "Moving parts", static () => ReentryAstronaut(false)),
        new("reentryastronautdead", "ASTRONAUT COLLAPSED", "Moving parts", static () => ReentryAstronaut(true)),
    ];

    /// <summary>
    /// Star-system benches: key, label, group heading, factory. A factory names the system by a
    /// literal id or through a helper (NearestGeneratedStar, GeneratedSystemWith, GalaxyCoreSystem
    /// ids, GalaxyStar, ClusterStar, ClusterMember, ProceduralGalaxyStar), then a body selector,
    /// then a StarSpawn mode or a custom placement callback. Some are wrapped in Forced, HeatProof
    /// or AtSeaShore. The "!" on the virgo-cluster lookup only silences the nullable check: a
    /// missing id throws when that bench starts. Arches labels show the member index plus one, so
    /// 2490 passes 2489. Variable stars sits among Black holes entries, so grouping by consecutive
    /// headings would split that run.
    /// </summary>
    public static readonly StarSystemBench[] StarSystemBenches =
    [
        new("70ophiuchibinary", "70 OPHIUCHI: ORBIT BOTH STARS", "Charted systems", static () => BinaryStarOrbit("cns5-4473", null)),
        new("proximaborbit", "PROXIMA B ORBIT", "Charted systems", static () => InStarSystem("cns5-3627", Local("proxima-b"), StarSpawn.LowOrbit)),
        new("proximabsurface", "PROXIMA B SURFACE", "Charted systems", static () => InStarSystem("cns5-3627", Local("proxima-b"), StarSpawn.Landed)),
        new("trappist1esurface", "TRAPPIST-1 E SURFACE", "Charted systems", static () => InStarSystem("cns5-5691", Local("e"), StarSpawn.Landed)),
        new("trappist1tour", "TRAPPIST-1 SYSTEM TOUR", "Charted systems", static () => InStarSystem("cns5-5691", Local("star"), StarSpawn.EccentricOrbit)),
        new("barnardborbit", "BARNARD'S STAR B ECCENTRIC", "Charted systems", static () => InStarSystem("cns5-4449", Local("b"), StarSpawn.EccentricOrbit)),
        new("kepler186fsurface", "KEPLER-186 F SURFACE", "Charted systems", static () => InStarSystem("kepler-186", Local("f"), StarSpawn.Landed)),
        new("55cnceorbit", "55 CANCRI E LAVA WORLD", "Charted systems", static () => HeatProof(InStarSystem("cns5-2182", Local("e"), StarSpawn.LowOrbit))),
        new("j1407brings", "J1407B GIANT RINGS", "Charted systems", static () => InStarSystem("j1407", Local("b"), StarSpawn.HighOrbit)),
        new("betapicdisk", "BETA PICTORIS DEBRIS DISK", "Charted systems", static () => InStarSystem("beta-pictoris", Local("d"), StarSpawn.HighOrbit)),
        new("aumicdisk", "AU MICROSCOPII DEBRIS DISK", "Charted systems", static () => InStarSystem("cns5-5128", Local("b"), StarSpawn.HighOrbit)),
        new("alphacenabmoon", "ALPHA CEN A B MOON SURFACE", "Charted systems", static () => InStarSystem("cns5-3627", Local("a-b-i"), StarSpawn.Landed)),
        new("epserib", "EPSILON ERIDANI B GIANT", "Charted systems", static () => InStarSystem("cns5-905", Local("b"), StarSpawn.HighOrbit)),
        new("teegardenbflyby", "TEEGARDEN'S STAR B FLYBY", "Charted systems", static () => InStarSystem("cns5-723", Local("b"), StarSpawn.Flyby)),
        new("tcrbnova", "T CRB RECURRENT NOVA", "Charted systems", static () => InStarSystem("t-coronae-borealis", Local("b"), StarSpawn.HighOrbit)),
        new("betelgeuse", "BETELGEUSE RED SUPERGIANT", "Charted systems", static () => InStarSystem("betelgeuse", Root, StarSpawn.LowOrbit)),
        new("vegaorbit", "VEGA WHITE STAR", "Charted systems", static () => InStarSystem("cns5-4607", Root, StarSpawn.HighOrbit)),
        new("spicaorbit", "SPICA BLUE STAR", "Charted systems", static () => InStarSystem("spica", Root, StarSpawn.HighOrbit)),
        new("rigelorbit", "RIGEL BLUE SUPERGIANT", "Charted systems", static () => InStarSystem("rigel", Root, StarSpawn.HighOrbit)),
        new("deneborbit", "DENEB WHITE SUPERGIANT", "Charted systems", static () => InStarSystem("deneb", Root, StarSpawn.HighOrbit)),
        new("antaresorbit", "ANTARES RED SUPERGIANT", "Charted systems", static () => InStarSystem("antares", Root, StarSpawn.HighOrbit)),
        new("poltergeistsurface", "POLTERGEIST PULSAR PLANET", "Charted systems", static () => InStarSystem("psr-b1257", Local("poltergeist"), StarSpawn.Landed)),
        new("levantesiorbit", "LEVANTES I TITAN-LIKE MOON", "Charted systems", static () => InStarSystem("hd-95086", Local("b-moon-1"), StarSpawn.LowOrbit)),
        new("levantesisurface", "LEVANTES I SURFACE", "Charted systems", static () => InStarSystem("hd-95086", Local("b-moon-1"), StarSpawn.Landed)),
        new("levantesisea", "LEVANTES I METHANE SEA SHORE", "Charted systems",
            static () => AtSeaShore(InStarSystem("hd-95086", Local("b-moon-1"), StarSpawn.LowOrbit))),

        new("alphacenpair", "ALPHA CENTAURI PAIR", "Binary and multiple stars", static () => InStarSystem("cns5-3627", Local("star"), StarSpawn.HighOrbit)),
        new("alphacenaorbit", "ALPHA CENTAURI A ORBIT", "Binary and multiple stars", static () => InStarSystem("cns5-3627", Local("a"), StarSpawn.LowOrbit)),
        new("proximaorbit", "PROXIMA FROM AFAR", "Binary and multiple stars", static () => InStarSystem("cns5-3627", Local("proxima"), StarSpawn.HighOrbit)),
        new("kepler47pair", "KEPLER-47 CIRCUMBINARY ZONE", "Binary and multiple stars", static () => InStarSystem("kepler-47", Root, StarSpawn.HighOrbit)),
        new("gentriple", "GENERATED TRIPLE STAR", "Binary and multiple stars", static () => InStarSystem("proc:166:-24", Root, StarSpawn.HighOrbit)),
        new("siriusaplanet", "SIRIUS A PLANET", "Binary and multiple stars", static () => InStarSystem("cns5-1676", FirstPlanetOf("a"), StarSpawn.LowOrbit)),
        new("61cygnib", "61 CYGNI B ORBIT", "Binary and multiple stars", static () => InStarSystem("cns5-5217", Local("b"), StarSpawn.EccentricOrbit)),
        new("55cncb", "55 CANCRI B PLANET", "Binary and multiple stars", static () => InStarSystem("cns5-2182", Local("companion-b"), StarSpawn.LowOrbit)),

        new("siriusborbit", "SIRIUS B WHITE DWARF", "Remnants and brown dwarfs", static () => InStarSystem("cns5-1676", Local("b"), StarSpawn.LowOrbit)),
        new("procyonb", "PROCYON B WHITE DWARF", "Remnants and brown dwarfs", static () => InStarSystem("cns5-1895", Local("b"), StarSpawn.EccentricOrbit)),
        new("luhman16", "LUHMAN 16 BROWN DWARFS", "Remnants and brown dwarfs", static () => InStarSystem("cns5-2653", Local("star"), StarSpawn.HighOrbit)),
        new("epsindib", "EPSILON INDI B PAIR", "Remnants and brown dwarfs", static () => InStarSystem("cns5-5449", Local("ba"), StarSpawn.LowOrbit)),
        new("wise0855", "WISE 0855 COLD BROWN DWARF", "Remnants and brown dwarfs", static () => InStarSystem("cns5-2194", Root, StarSpawn.LowOrbit)),
        new("wdj1330", "WD J1330+6435 GREEN WHITE DWARF", "Remnants and brown dwarfs", static () => InStarSystem("wd-j1330-6435", Root, StarSpawn.LowOrbit)),
        new("vanmaanen", "VAN MAANEN'S STAR", "Remnants and brown dwarfs", static () => InStarSystem("cns5-240", Root, StarSpawn.EccentricOrbit)),
        new("rxj1856orbit", "RX J1856 NEUTRON STAR", "Remnants and brown dwarfs", static () => InStarSystem("rx-j1856", Root, StarSpawn.LowOrbit)),
        new("genneutronstar", "GENERATED NEUTRON STAR", "Remnants and brown dwarfs",
            static () => InStarSystem(NearestGeneratedStar(IsNeutronStar), Root, StarSpawn.LowOrbit)),
        new("genpulsarplanet", "GENERATED PULSAR PLANET", "Remnants and brown dwarfs",
            static () => InStarSystem(NearestGeneratedStar(HasPulsarPlanets), FirstPlanetOrStar, StarSpawn.LowOrbit)),
        new("wolf359surface", "WOLF 359 ROCKY WORLD", "Generated systems", static () => InStarSystem("cns5-2674", FirstSolidWorld, StarSpawn.Landed)),
        new("vegagiant", "VEGA OUTER GIANT", "Generated systems", static () => InStarSystem("cns5-4607", LastPlanet, StarSpawn.HighOrbit)),
        new("arcturus", "ARCTURUS RED GIANT", "Generated systems", static () => InStarSystem("cns5-3517", Root, StarSpawn.LowOrbit)),
        new("lalandesurface", "LALANDE 21185 SURFACE", "Generated systems", static () => InStarSystem("cns5-2696", FirstSolidWorld, StarSpawn.Landed)),
        new("genringedgiant", "RINGED GIANT AND ITS MOONS", "Generated systems",
            static () => InStarSystem(GeneratedSystemWith(IsRingedGiantWithMoons), FirstBodyWhere(IsRingedGiantWithMoons), StarSpawn.HighOrbit)),
        new("genbinaryplanet", "PLANET OF A BINARY STAR", "Generated systems",
            static () => InStarSystem(GeneratedSystemWith(IsPlanetOfPairMember), FirstBodyWhere(IsPlanetOfPairMember), StarSpawn.HighOrbit)),
        new("gendwarfplanet", "DWARF PLANET IN A BELT", "Generated systems",
            static () => InStarSystem(GeneratedSystemWith(IsDwarfPlanet), FirstBodyWhere(IsDwarfPlanet), StarSpawn.Landed)),

        // These rolls are forced for the bench and aimed at a matching star.
        new("raredyson", "RARE: DYSON SWARM (RF_FORCE_RARE=Dyson)", "Generated systems",
            static () => Forced(RareKind.Dyson, static () => InStarSystem(
                "cns5-4994", Root, StarSpawn.HighOrbit))),
        new("raredysonswarm", "RARE: INSIDE THE DYSON SWARM (RF_FORCE_RARE=Dyson)", "Generated systems",
            static () => Forced(RareKind.Dyson, static () => InStarSystem(
                "cns5-4994", Root, static (world, vessel, body) =>
                {
                    // Placement callback for the inside-the-swarm bench; it receives the world,
                    // the vessel and the body chosen by Root, and replaces a StarSpawn mode. The
                    // orbit is derived from that body's ring bands. Both bands[0] and bands[^1]
                    // need at least one band, so an empty band list makes this indexing throw when
                    // the bench is started. With a single band, the first and last entries are the
                    // same band, and its own inner and outer edges are used.
                    var bands = body.Appearance.Rings.Bands;
                    // The orbit radius is the midpoint between the first band's inner edge and the
                    // last band's outer edge, both given as fractions of the body radius and
                    // scaled back by body.Radius. For example, a body radius of 1,000 with
                    // fractions 1.2 and 2.0 gives 1,000 × 0.5 × 3.2 = 1,600. Only those two edges
                    // count, so any gaps between bands have no effect on the result. The result
                    // falls between the innermost and outermost edges only while the band list is
                    // ordered from the inside out.
                    double radius = body.Radius * 0.5 *
                        (bands[0].InnerRadiusFraction + bands[^1].OuterRadiusFraction);
                    // Puts the vessel on the +x axis at that radius and gives it a velocity along
                    // +y, perpendicular to the radius vector, so the orbit runs counterclockwise
                    // in a right-handed x/y frame. The speed is the circular-orbit value sqrt(mu /
                    // r), with mu taken from world.EffectiveMu for this body. With mu 4e14 and r
                    // 1.6e7, for example, mu / r is 2.5e7 and the speed is 5,000. If both edge
                    // fractions summed to zero, the radius would be zero and this double division
                    // would give an infinite speed instead of throwing.
                    Place(vessel, new Vec2D(radius, 0), new Vec2D(0, System.Math.Sqrt(world.EffectiveMu(body) / radius)));
                }))),
        // A relaxed roll, so the result is decisive rather than left to chance.
        new("rarechthonian", "RARE: CHTHONIAN CORE (relaxed debug roll)", "Generated systems",
            static () => Forced(RareKind.Chthonian, relaxed: true, static () => InStarSystem(
                GeneratedSystemWith(IsChthonianCore), FirstBodyWhere(IsChthonianCore), StarSpawn.LowOrbit))),
        new("rarecity", "RARE: ECUMENOPOLIS (RF_FORCE_RARE=City)", "Generated systems",
            static () => Forced(RareKind.City, static () => InStarSystem(
                "cns5-2631", FirstBodyWhere(IsEcumenopolis), StarSpawn.LowOrbit))),
        new("rarecitysurface", "RARE: ECUMENOPOLIS SURFACE (RF_FORCE_RARE=City)", "Generated systems",
            static () => Forced(RareKind.City, static () => InStarSystem(
                "cns5-2631", FirstBodyWhere(IsEcumenopolis), StarSpawn.Landed))),
        new("rarecarbon", "RARE: CARBON WORLD (RF_FORCE_RARE=Carbon)", "Generated systems",
            static () => Forced(RareKind.Carbon, static () => InStarSystem(
                "cns5-424", FirstBodyWhere(IsCarbonWorld), StarSpawn.LowOrbit))),
        new("rareiron", "RARE: IRON-CORE WORLD (RF_FORCE_RARE=Iron)", "Generated systems",
            static () => Forced(RareKind.Iron, static () => InStarSystem(
                "cns5-1610", FirstBodyWhere(IsIronWorld), StarSpawn.LowOrbit))),

        new("sgrastarorbit", "SAGITTARIUS A* CLOSE ORBIT", "Black holes", static () => InStarSystem("sgr-a-star", Root, StarSpawn.LowOrbit)),
        new("sgrastarholeplanet", "SAGITTARIUS A* PLANET OF THE HOLE", "Black holes", static () => InStarSystem("sgr-a-star", FirstBodyWhere(IsPlanetOfNucleusHole), StarSpawn.LowOrbit)),
        new("sgrastarholeplanetc", "SAGITTARIUS A* SECOND PLANET OF THE HOLE", "Black holes", static () => InStarSystem("sgr-a-star", FirstBodyWhere((def, defs) => IsPlanetOfNucleusHole(def, defs) && def.Id.EndsWith("planet-2", System.StringComparison.Ordinal)), StarSpawn.LowOrbit)),
        new("sgrastarsstarplanet", "SAGITTARIUS A* S-STAR PLANET", "Black holes", static () => InStarSystem("sgr-a-star", FirstBodyWhere(IsPlanetOfNucleusStar), StarSpawn.LowOrbit)),
        new("m87holeplanet", "M87* PLANET OF THE HOLE", "Black holes", static () => InStarSystem(GalaxyCoreSystem.SystemId("m87"), FirstBodyWhere(IsPlanetOfNucleusHole), StarSpawn.LowOrbit)),
        new("m87holeplanetc", "M87* SECOND PLANET OF THE HOLE", "Black holes", static () => InStarSystem(GalaxyCoreSystem.SystemId("m87"), FirstBodyWhere((def, defs) => IsPlanetOfNucleusHole(def, defs) && def.Id.EndsWith("planet-2", System.StringComparison.Ordinal)), StarSpawn.LowOrbit)),
        new("s2chase", "S2 PERIAPSIS CHASE", "Black holes", S2Chase),
        new("sgrastarplunge", "PLUNGE INTO SAGITTARIUS A*", "Black holes", SagittariusPlunge),
        new("gaiabh1tides", "GAIA BH1 SPAGHETTIFICATION", "Black holes", GaiaBh1Tides),
        new("gaiabh1star", "GAIA BH1 SUN-LIKE STAR", "Black holes", static () => InStarSystem("gaia-bh1", Local("companion"), StarSpawn.LowOrbit)),
        new("gaiabh3pair", "GAIA BH3 PAIR", "Black holes", static () => InStarSystem("gaia-bh3", Local("star"), StarSpawn.HighOrbit)),
        new("tabbysstar", "TABBY'S STAR DIMMING", "Variable stars", static () => InStarSystem("tabbys-star", Root, StarSpawn.HighOrbit)),
        new("genblackhole", "GENERATED LONE BLACK HOLE", "Black holes",
            static () => InStarSystem(NearestGeneratedStar(IsBlackHole), Root, StarSpawn.LowOrbit)),

        new("m31core", "M31* ANDROMEDA'S BLACK HOLE", "Black holes", static () => InStarSystem(GalaxyCoreSystem.SystemId("andromeda"), Root, StarSpawn.HighOrbit)),
        new("m87core", "M87* SUPERGIANT BLACK HOLE", "Black holes", static () => InStarSystem(GalaxyCoreSystem.SystemId("m87"), Root, StarSpawn.HighOrbit)),
        new("omegacencore", "OMEGA CENTAURI BLACK HOLE", "Black holes", static () => InStarSystem(GalaxyCoreSystem.ClusterSystemId("ngc-5139"), Root, StarSpawn.EccentricOrbit)),
        new("andromedastar", "STAR IN ANDROMEDA", "Other galaxies and clusters", static () => InStarSystem(GalaxyStar("andromeda", new Vec2D(18_000, 6_000)), FirstSolidWorld, StarSpawn.Landed)),
        new("lmcstar", "STAR IN THE LARGE MAGELLANIC CLOUD", "Other galaxies and clusters", static () => InStarSystem(GalaxyStar("large-magellanic-cloud", new Vec2D(2_000, -1_000)), LastPlanet, StarSpawn.HighOrbit)),
        new("47tucstar", "STAR IN 47 TUCANAE", "Other galaxies and clusters", static () => InStarSystem(ClusterStar("ngc-104"), FirstPlanetOrStar, StarSpawn.EccentricOrbit)),
        new("arches2490", "ARCHES CLUSTER 2490 (QUADRUPLE)", "Other galaxies and clusters", static () => InStarSystem(ClusterMember("arches", 2489), Root, StarSpawn.HighOrbit)),
        new("arches385", "ARCHES CLUSTER 385 (B-STAR TRIPLE)", "Other galaxies and clusters", static () => InStarSystem(ClusterMember("arches", 384), Root, StarSpawn.HighOrbit)),
        new("arches42", "ARCHES CLUSTER 42 (O-STAR TRIPLE)", "Other galaxies and clusters", static () => InStarSystem(ClusterMember("arches", 41), Root, StarSpawn.HighOrbit)),
        new("arches1003", "ARCHES CLUSTER 1003 (CLOSE QUADRUPLE)", "Other galaxies and clusters", static () => InStarSystem(ClusterMember("arches", 1002), Root, StarSpawn.HighOrbit)),
        new("pleiadesstar", "STAR IN THE PLEIADES", "Other galaxies and clusters", static () => InStarSystem(ClusterStar("pleiades"), FirstPlanetOrStar, StarSpawn.LowOrbit)),
        new("virgogalaxy", "GALAXY IN THE VIRGO CLUSTER", "Other galaxies and clusters", static () => InStarSystem(ProceduralGalaxyStar(CosmicStructureCatalog.TryById("virgo-cluster")!.PositionLightYears), FirstSolidWorld, StarSpawn.LowOrbit)),
        // Past the observable-universe radius, but inside the edge.
        new("beyondhorizon", "BEYOND THE OBSERVABLE UNIVERSE", "Other galaxies and clusters", static () => InStarSystem(ProceduralGalaxyStar(new Vec2D(1.395e11, 1.0e10)), FirstSolidWorld, StarSpawn.Landed)),
    ];

    /// <summary>
    /// Lower corner of an axis-aligned box whose upper corner is GeneratedSearchMax: x runs from
    /// 250 to 420 and y from −50 to 120, so the box is 170 wide on each axis. Each Min component is
    /// below its matching Max component. Both corners are assigned last during type initialization,
    /// after every bench array in this file, which matters for anything that reads them while that
    /// initialization is still running.
    /// </summary>
    private static readonly Vec2D GeneratedSearchMin = new(250, -50);
    /// <summary>
    /// Upper corner of the same box. If either Max component were moved below its Min counterpart,
    /// the range on that axis would be inverted. Change the two corners together to keep the box's
    /// intended 170-by-170 extent.
    /// </summary>
    private static readonly Vec2D GeneratedSearchMax = new(420, 120);
}
