using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static partial class DebugScenarios
{
    // A generated star in the procedural galaxy nearest a spot, searching the finest
    // cosmic-web tier first and coarser tiers until one answers.
    private static string ProceduralGalaxyStar(Vec2D nearLightYears)
    {
        var candidates = new List<GalaxyDef>();
        // Stops at the first tier, finest first, that returns any galaxy. Tier 2 is the coarsest
        // tried.
        for (var level = 7; level >= 2 && candidates.Count == 0; level--)
        {
            // Four cells on each side, so the query box spans 8×8 cells around the spot.
            var field = CosmicWeb.CellLightYears(level) * 4d;
            CosmicWeb.QueryTier(level, nearLightYears - new Vec2D(field, field), nearLightYears + new Vec2D(field, field), candidates, int.MaxValue);
        }
        GalaxyDef? parent = null;
        foreach (var candidate in candidates)
            if (parent is null || (candidate.PositionLightYears - nearLightYears).LengthSquared < (parent.PositionLightYears - nearLightYears).LengthSquared)
                parent = candidate;
        if (parent is null) throw new InvalidOperationException("No procedural galaxy near the requested spot.");
        // Searches at 0.3 of the galaxy's radius along +x from its centre, not at the centre.
        return NearestStarIn(parent, parent.PositionLightYears + new Vec2D(parent.RadiusLightYears * 0.3d, 0d));
    }

    private static string NearestStarIn(GalaxyDef galaxy, Vec2D positionLightYears)
    {
        var sample = GalaxyStarField.For(galaxy).NearestSample(positionLightYears, StarSearchLightYears)
            ?? throw new InvalidOperationException($"No generated star near {positionLightYears} in '{galaxy.Id}'.");
        return ProceduralGalaxySampler.ToSystem(sample).Id;
    }

    // The generated star nearest Sol that matches, as the system record the trip would store — the shared
    // picker for every scenario setup that needs a specific kind of star.
    private static string NearestGeneratedStar(Func<ProceduralStarSample, bool> match)
    {
        var field = GalaxyStarField.MilkyWay;
        ProceduralStarSample? best = null;
        var bestDistance = double.PositiveInfinity;
        void Consider(long x, long y)
        {
            if (!field.TryCreateSample(x, y, 2, out var sample) || !match(sample)) return;
            // Distance is measured from the field's origin.
            var distance = sample.PositionLightYears.Length;
            // Ties keep the sample found first.
            if (distance >= bestDistance) return;
            best = sample;
            bestDistance = distance;
        }
        for (long ring = 1; ring <= NearestStarSearchRings; ring++)
        {
            // Stops once (ring - 1) × 2 passes the best distance. For example, a best of 5
            // searches rings 1 to 3 and breaks at ring 4, since 6 > 5.
            if ((ring - 1) * 2d > bestDistance) break;
            // Ring r walks the border of the 2r×2r block of cells from -r to r-1, so every cell is
            // visited exactly once. Ring 1 covers the four cells around the origin.
            for (var x = -ring; x < ring; x++) { Consider(x, -ring); Consider(x, ring - 1); }
            for (var y = -ring + 1; y < ring - 1; y++) { Consider(-ring, y); Consider(ring - 1, y); }
        }
        return ProceduralGalaxySampler.ToSystem(best ?? throw new InvalidOperationException("No matching generated star near the Sun.")).Id;
    }

    private static bool IsNeutronStar(ProceduralStarSample sample)
        => sample.Stellar.Component == StellarPopulationComponent.NeutronStar;

    private static bool IsBlackHole(ProceduralStarSample sample)
        => sample.IsBlackHole;

    private static bool HasPulsarPlanets(ProceduralStarSample sample)
        => IsNeutronStar(sample) && ProceduralStarSystemGenerator.HasPulsarPlanets(sample.Id);

    // Whichever generated system carries a body the probe can match — the body-level
    // counterpart to NearestGeneratedStar, for benches whose subject is a specific body rather than
    // the whole star. Each candidate's catalog is built once and probed.
    private static string GeneratedSystemWith(Func<BodyDef, IReadOnlyList<BodyDef>, bool> match)
    {
        var hits = new List<ProceduralStarSample>();
        GalaxyStarField.MilkyWay.QueryAtLevel(GeneratedSearchMin, GeneratedSearchMax, 2d, hits, int.MaxValue, false);
        foreach (var sample in hits)
        {
            var system = ProceduralGalaxySampler.ToSystem(sample);
            var defs = StarSystemContent.BuildCatalog(system);
            foreach (var def in defs)
                if (match(def, defs)) return system.Id;
        }
        throw new InvalidOperationException("No generated system near the Sun has the requested body.");
    }

    // A bench target by probe over the star system's body catalog, resolved on the built system.
    private static Func<SolarSystem, string, CelestialBody> FirstBodyWhere(Func<BodyDef, IReadOnlyList<BodyDef>, bool> match)
        => (system, starId) =>
        {
            var defs = StarSystemContent.BuildCatalog(GalacticCatalog.Default.TryById(starId));
            foreach (var def in defs)
                if (match(def, defs)) return system.TryById(def.Id);
            throw new InvalidOperationException($"'{starId}' has no matching body.");
        };

    // A planet of the system's root body, by its place in the orbit ladder.
    private static bool IsPlanetOfNucleusHole(BodyDef def, IReadOnlyList<BodyDef> defs)
        => def.ParentId == defs[0].Id
            && StarSystemBodyIds.LocalId(def.Id).StartsWith("planet-", StringComparison.Ordinal);

    private static bool IsPlanetOfNucleusStar(BodyDef def, IReadOnlyList<BodyDef> defs)
        => def.ParentId is not null
            && def.ParentId != defs[0].Id
            && StarSystemBodyIds.LocalId(def.Id).StartsWith("planet-", StringComparison.Ordinal)
            && !def.Id.Contains("-moon-", StringComparison.Ordinal);

    private static bool HasDenseBand(BodyRings rings)
    {
        for (var i = 0; i < rings.Bands.Count; i++)
            if (rings.Bands[i].Alpha >= 0.55f) return true;
        return false;
    }

    // A gas giant with at least one dense ring band and three or more moons.
    private static bool IsRingedGiantWithMoons(BodyDef def, IReadOnlyList<BodyDef> defs)
    {
        if (def.Kind != "gas giant" || def.Appearance?.Rings is not { } rings || !HasDenseBand(rings)) return false;
        var moons = 0;
        foreach (var other in defs)
            if (other.ParentId == def.Id && other.Kind == "moon") moons++;
        return moons >= 3;
    }

    // A solid planet whose host is a member of a binary pair.
    private static bool IsPlanetOfPairMember(BodyDef def, IReadOnlyList<BodyDef> defs)
    {
        if (def.Kind != "planet" || !def.Terrain.HasValue) return false;
        foreach (var other in defs)
            if (other.Id == def.ParentId) return other.BinaryMember;
        return false;
    }

    private static WorldState Forced(RareKind kind, Func<WorldState> build)
        => Forced(kind, false, build);

    // Builds the scenario while the given rare-world kind is forced on.
    private static WorldState Forced(RareKind kind, bool relaxed, Func<WorldState> build)
    {
        // The force is disposed when build returns or throws, so only bodies generated inside
        // build see it.
        using (RareWorlds.Force(kind, relaxed))
            return build();
    }

    private static bool IsChthonianCore(BodyDef def, IReadOnlyList<BodyDef> defs)
        => def.Kind == "planet" && def.Appearance is { } looks
           && PlanetLooks.DiscRange(PlanetArchetype.ChthonianCore).Contains(looks.OceanColor);

    // Generated city-style art marks an ecumenopolis.
    private static bool IsEcumenopolis(BodyDef def, IReadOnlyList<BodyDef> defs)
        => def.Appearance?.GeneratedArt?.Style == "city";

    private static bool IsCarbonWorld(BodyDef def, IReadOnlyList<BodyDef> defs)
        => def.Kind == "planet" && def.Appearance is { } looks
           && PlanetLooks.DiscRange(PlanetArchetype.CarbonWorld).Contains(looks.OceanColor);

    private static bool IsIronWorld(BodyDef def, IReadOnlyList<BodyDef> defs)
        => def.Kind == "planet" && def.Appearance is { } looks
           && PlanetLooks.DiscRange(PlanetArchetype.IronWorld).Contains(looks.OceanColor);

    private static bool IsDwarfPlanet(BodyDef def, IReadOnlyList<BodyDef> defs)
        => def.Kind == "dwarf planet";

    private static CelestialBody FirstPlanetOrStar(SolarSystem system, string starId)
    {
        foreach (var body in system.Bodies)
            if (ReferenceEquals(body.Parent, system.Sun) && body.Kind is "planet" or "gas giant") return body;
        return system.Sun;
    }

    private static WorldState S2Chase()
        => InStarSystem("sgr-a-star", Root, (world, vessel, hole) =>
        {
            var orbit = world.SolarSystem.ById(StarSystemBodyIds.Body("sgr-a-star", "s2")).Orbit!;
            var elements = OrbitSolver.StateAtTime(orbit, -7_776_000d);
            Place(vessel, elements.Position, elements.Velocity);
        });

    private static WorldState SagittariusPlunge()
        => InStarSystem("sgr-a-star", Root, (world, vessel, hole) =>
        {
            var r0 = hole.Radius * 12d;
            var mu = world.EffectiveMu(hole);
            // The tangential speed gives an angular momentum of r0 × decay = 0.3·sqrt(2·mu·R). The
            // path is bound because the inward speed is only 0.3 of escape. Its periapsis is then
            // at most h²/mu = 0.18 R, well inside the body's radius, so the craft plunges in
            // rather than swinging past.
            var decay = 0.3d * Math.Sqrt(2d * mu * hole.Radius) / r0;
            Place(vessel, new(r0, 0d), new(-0.3d * Math.Sqrt(2d * mu / r0), -decay));
        });

    private static WorldState GaiaBh1Tides()
        => InStarSystem("gaia-bh1", Local("bh"), (world, vessel, hole) =>
        {
            const double r0 = 3e7;
            const double reach = 1e6;
            var mu = world.EffectiveMu(hole);
            // The angular momentum is r0 × decay = sqrt(2·mu·reach), and the path is bound, so the
            // periapsis falls between reach and 2·reach, i.e. 1e6 to 2e6.
            var decay = Math.Sqrt(2d * mu * reach) / r0;
            Place(vessel, new Vec2D(r0, 0d), new Vec2D(-0.2d * Math.Sqrt(2d * mu / r0), -decay));
        });

    private static Func<SolarSystem, string, CelestialBody> Local(string localId)
        => (system, starId) => system.ById(StarSystemBodyIds.Body(starId, localId));

    private static CelestialBody Root(SolarSystem system, string starId) => system.Sun;

    // The first body orbiting the named host, or the host itself when nothing does.
    private static Func<SolarSystem, string, CelestialBody> FirstPlanetOf(string hostLocalId)
        => (system, starId) =>
        {
            var host = system.ById(StarSystemBodyIds.Body(starId, hostLocalId));
            foreach (var body in system.Bodies)
                if (ReferenceEquals(body.Parent, host)) return body;
            return host;
        };

    // The system's first solid world, falling back to the host star when there is none.
    private static CelestialBody FirstSolidWorld(SolarSystem system, string starId)
    {
        var worlds = TeleportPlacement.SolidWorlds(system);
        return worlds.Count > 0 ? worlds[0] : system.Sun;
    }

    // Body where the starlight dies: the outermost planet of its system.
    private static CelestialBody LastPlanet(SolarSystem system, string starId)
    {
        CelestialBody? last = null;
        foreach (var body in system.Bodies)
            if (body.Kind is "planet" or "gas giant" && body.Orbit is { } orbit
                && (last is null || orbit.SemiMajorAxis > last.Orbit!.SemiMajorAxis))
                last = body;
        return last ?? system.Sun;
    }

    // Walk the primary's surface for its longest stretch of ocean, then try to set
    // the craft down on the shore just before it.
    private static WorldState AtSeaShore(WorldState world)
    {
        var vessel = world.ActiveVessel;
        var body = vessel.PrimaryBody;
        const int Samples = 4096;
        var safe = -1;
        var bestLength = 0;
        var runStart = -1;
        for (var i = 0; i <= Samples; i++)
        {
            // Despite its name, solid is true on ocean samples, so the runs are stretches of
            // ocean. Forcing false at i == Samples closes a run that reaches the end. Runs are not
            // joined across angle zero.
            var solid = i < Samples && body.IsOceanAt(i * Math.Tau / Samples);
            if (solid && runStart < 0) runStart = i;
            // Strictly longer wins, so of equal runs the first one is kept.
            if (!solid && runStart >= 0) { if (i - runStart > bestLength) { safe = runStart; bestLength = i - runStart; } runStart = -1; }
        }
        // No shore to find: the craft stays where the world left it.
        if (safe <= 0) return world;
        // Sample safe - 1 is the last non-ocean sample before the run; each sample is Tau/4096
        // radians apart.
        var placement = TeleportPlacement.PlaceOnSurfaceAt(world, vessel, body, (safe - 1) * Math.Tau / Samples);
        if (placement != TeleportOutcome.Placed) SeedRails(vessel);
        return world;
    }

    public static WorldState InStarSystem(
        string starSystemId,
        Func<SolarSystem, string, CelestialBody> pick,
        Action<WorldState, Vessel, CelestialBody> place)
    {
        var world = InStarSystem(
            starSystemId,
            pick,
            StarSpawn.LowOrbit);
        var vessel = world.ActiveVessel;
        place(world, vessel, vessel.PrimaryBody);
        // Seeds the rails again because place has overwritten the low-orbit state the inner call
        // seeded.
        SeedRails(vessel);
        return world;
    }

    // Boots in any star system around the picked body, placed by the requested spawn.
    public static WorldState InStarSystem(
        string starSystemId,
        Func<SolarSystem, string, CelestialBody> pick,
        StarSpawn spawn,
        GridBlueprint? craft = null)
    {
        var starSystem = GalacticCatalog.Default.TryById(starSystemId)
            ?? throw new InvalidOperationException(
                $"Star system '{starSystemId}' is not in the galactic catalog.");
        // Scenario worlds are built at full scale with continuous terrain seams.
        var system = StarSystemContent.Build(starSystem, SolarSystemScale.Full, TerrainGeneration.ContinuousSeams);
        var body = pick(system, starSystem.Id);
        var blueprint = RuntimeBlueprint(craft ?? TwoStagesBlueprint());
        var vessel = Vessel("v1", craft?.Name ?? $"{body.DisplayName} Explorer", body, blueprint,
            new Vec2D(SafeOrbitRadius(body), 0d), Vec2D.Zero, 0d);
        // The craft starts with its batteries full.
        vessel.State.ChargeKwh = BatteryCapacity(blueprint);
        var world = new WorldState(
            system,
            new List<Vessel> { vessel },
            vessel.Id);
        world.Galaxy.RestoreCurrentSystem(starSystem.Id);
        // Store an empty Sun-centred system so a later return home has one to switch back to.
        world.Galaxy.StoreDormant(new()
        {
            SystemId = "sol",
            System = SolarSystem.Standard(),
            Structures = StructureCatalog.Empty,
            Vessels = [],
            StoredAtSimTime = 0d
        });
        // If landing fails, the switch falls to the default case and the craft starts in low orbit
        // instead.
        if (spawn == StarSpawn.Landed && TeleportPlacement.PlaceOnSurfaceAt(world, vessel, body,
                SurfaceSpawnSite.DefaultAngle(body)) == TeleportOutcome.Placed)
            return world;
        var usableRadius = SafeOrbitRadius(body);
        // An infinite sphere of influence, as for a root star, is replaced by 400 usable radii.
        var usableSoi = double.IsFinite(body.SoiRadius) ? body.SoiRadius : usableRadius * 400d;
        var mu = world.EffectiveMu(body);
        switch (spawn)
        {
            case StarSpawn.HighOrbit:
                // With R = 1e6 and SOI = 5e7, this gives min(1.5e7, 4e7) = 1.5e7, unless R ×
                // BinaryOrbitClearance is larger.
                Circular(vessel, Math.Max(usableRadius * BinaryOrbitClearance, Math.Min(usableSoi * 0.3d, usableRadius * 40d)), mu);
                break;
            case StarSpawn.EccentricOrbit:
            {
                // The periapsis is usableRadius and the apoapsis is capped at 60 R. With an
                // infinite SOI (taken as 400 R), apoapsis = 60 R and a = 30.5 R.
                var aphapsis = Math.Max(usableRadius * 3d, Math.Min(usableSoi * 0.6d, usableRadius * 60d));
                var a = (usableRadius + aphapsis) / 2d;
                // Vis-viva speed at periapsis for semi-major axis a.
                var speed = Math.Sqrt(mu * (2d / usableRadius - 1d / a));
                Place(vessel, new Vec2D(usableRadius, 0d), new Vec2D(0d, -speed));
                break;
            }
            case StarSpawn.Flyby:
            {
                // The craft starts at the radius named periapsis, not at closest approach. Angular
                // momentum is matched to the speed the hyperbola has at usableRadius, so the true
                // closest approach is usableRadius, and the remaining speed is aimed radially
                // inward.
                var periapsis = Math.Max(usableRadius * 4d, Math.Min(usableSoi * 0.5d, usableRadius * 80d));
                var vInf = Math.Sqrt(mu / usableRadius) * 0.6d;
                var apV = Math.Sqrt(vInf * vInf + 2d * mu / periapsis);
                // Same value as usableRadius × speed at usableRadius, divided by the start radius.
                var angularSpeed = usableRadius * Math.Sqrt(vInf * vInf + 2d * mu / usableRadius)
                    / periapsis;
                // For a start radius above usableRadius the difference is never negative; Max only
                // absorbs rounding.
                var radialSpeed = -Math.Sqrt(Math.Max(0d, apV * apV - angularSpeed * angularSpeed));
                Place(vessel, new Vec2D(periapsis, 0d), new Vec2D(radialSpeed, -angularSpeed));
                break;
            }
            default:
                Circular(vessel, usableRadius, mu);
                break;
        }
        SeedRails(vessel);
        return world;
    }

    // Circles the system's root body outside everything that orbits it.
    public static WorldState BinaryStarOrbit(string starSystemId, GridBlueprint? craft = null)
    {
        var world = InStarSystem(starSystemId, Root, StarSpawn.LowOrbit, craft);
        var vessel = world.ActiveVessel;
        var prime = vessel.PrimaryBody;
        // Clear the farthest body orbiting the prime: its outer apsis plus its sphere of influence.
        var span = 0d;
        foreach (var other in world.SolarSystem.Bodies)
            if (ReferenceEquals(other.Parent, prime) && other.Orbit is { } o)
                span = Math.Max(span, (o.IsElliptic ? o.ApoapsisRadius : o.PeriapsisRadius)
                    + (double.IsFinite(other.SoiRadius) ? other.SoiRadius : 0d));
        // When nothing orbits the prime, span stays 0 and the craft keeps its low orbit.
        if (span > 0d) Circular(vessel, span * BinaryOrbitClearance, world.EffectiveMu(prime));
        SeedRails(vessel);
        // A scenario sandbox: nothing on board runs dry, and nothing breaks
        // against a surface — the craft gets flung and burned freely.
        world.InfiniteFuel = true;
        world.IndestructibleParts = true;
        return world;
    }

    // The lowest orbit radius the benches treat as safe above a body.
    private static double SafeOrbitRadius(CelestialBody body)
        => OrbitSpawn.SafeRadius(body, 30d);

    // Bench crafts have no shields; floating above the debug lighting ramp, the
    // star's flux at machine floor would melt them on every boot.
    private static WorldState HeatProof(WorldState world)
    {
        world.NoHeatDamage = true;
        return world;
    }

    private static void Circular(Vessel vessel, double radius, double mu)
        => Place(vessel, new Vec2D(radius, 0d), new Vec2D(0d, -Math.Sqrt(mu / radius)));

    private static void Place(Vessel vessel, Vec2D position, Vec2D velocity)
    {
        vessel.State.Position = position;
        vessel.State.Velocity = velocity;
        // The nose is aimed along the velocity.
        vessel.State.Angle = velocity.NoseAngle();
    }

    private static WorldState? StarSystemBenchByName(string key)
    {
        // Compares the normalized bench key against key as given, so callers pass key already
        // normalized. The first match wins; null when none.
        foreach (var bench in StarSystemBenches) if (NormalizeName(bench.Key) == key) return bench.Build();
        return null;
    }

    // The space-winch demo scene: the example tug in a 200 km Earth orbit with the
    // hook ship beside it, joined by the example's rope segments.
    public static WorldState WinchOrbit()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        var example = WinchExamples.Tug();
        // Rope parts go to neither vessel; the segments are paired between the two afterwards.
        var tugOnly = example.Parts
            .Where(p => PartCatalog.Resolve(p)?.Rope == null
                && p.InstanceId != "winch:end" && !p.InstanceId.StartsWith("hook", StringComparison.Ordinal))
            .ToList();
        var endOnly = example.Parts
            .Where(p => PartCatalog.Resolve(p)?.Rope == null
                && (p.InstanceId == "winch:end" || p.InstanceId.StartsWith("hook", StringComparison.Ordinal)))
            .ToList();
        var orbitRadius = earth.Radius + 200_000d;
        var orbit = new Vec2D(0d, -orbitRadius);
        var tangent = new Vec2D(Math.Sqrt(earth.Mu / orbitRadius), 0d);
        var tug = new Vessel("winch-tug", earth,
            new VesselState { Position = orbit, Velocity = tangent },
            example.With(parts: tugOnly));
        var endBlueprint = example.With(parts: endOnly);
        // Despite the name, this holds the centre of the hook-side blueprint.
        var tugCenter = GridBlueprintPhysics.Of(endBlueprint).BboxCentre;
        var end = new Vessel("winch-hook", earth,
            new VesselState
            {
                // Offset by the difference of the two bounding-box centres, y flipped.
                Position = orbit + new Vec2D(
                    tugCenter.X - GridBlueprintPhysics.Of(tug.Blueprint).BboxCentre.X, -(tugCenter.Y - GridBlueprintPhysics.Of(tug.Blueprint).BboxCentre.Y)),
                Velocity = tangent
            },
            endBlueprint);
        var world = new WorldState(system, new List<Vessel> { tug, end }, tug.Id);
        // Pairing needs both vessels already in the world.
        world.RopePairs.AddRange(RopePairResolver.PairRopeSegments(world.Vessels, example));
        return world;
    }

    public static WorldState FlotationBench()
    {
        var system = SolarSystem.Standard();
        var earth = system.Earth;
        var angle = -Math.PI / 2d;
        const int samples = 720;
        for (var step = 0; step < samples; step++)
        {
            // 720 steps of π/360 sweep a full turn starting at -π/2. With no ocean found, angle
            // stays -π/2.
            var candidate = -Math.PI / 2d + step * Math.PI / 360d;
            if (!earth.IsOceanAt(candidate)) continue;
            angle = candidate;
            break;
        }
        var up = new Vec2D(Math.Cos(angle), Math.Sin(angle));
        var vessel = new Vessel("flotation-raft", earth,
            new VesselState
            {
                Position = up * (earth.Radius + earth.Water.SeaLevel + 0.4d),
                Angle = angle + Math.PI / 2d,
                SasEnabled = false
            },
            WinchExamples.Raft());
        return new WorldState(system, new List<Vessel> { vessel }, vessel.Id);
    }
}
