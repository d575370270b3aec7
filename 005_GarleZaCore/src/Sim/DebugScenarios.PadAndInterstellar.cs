using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// Deterministic hand-built test scenarios. Each returns a fully constructed
/// world. No RNG, no timestamps.
/// </summary>
public static partial class DebugScenarios
{
    #region Pad burn

    /// <summary>
    /// A tall single stick on the launch pad: crew pod, sixteen propellant
    /// tanks and one Hawk engine, with the throttle open and the engine lit.
    ///
    /// By default it stands on Earth's pad. RF_PADBURN_BODY picks another body
    /// by id; there the spawn angle is RF_PADBURN_ANGLE (radians) or, when that
    /// is unset, the body's steepest slope.
    ///
    /// RF_PADBURN_ALT adds altitude in metres, RF_PADBURN_TILT is added to the
    /// vessel's angle, RF_PADBURN_THROTTLE (0..1) sets the throttle, and
    /// RF_PADBURN_NEIGHBOR above 0.5 adds an unlinked starter rocket at the
    /// same spot.
    /// </summary>
    public static WorldState PadBurn()
    {
        SolarSystem solar = SolarSystem.Standard();
        CelestialBody earth = solar.Earth;
        List<GridPart> parts = new()
        {
            Part("pb_pod", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 0),
        };
        // Sixteen tanks stacked below the pod, each 16 cells tall.
        for (int k = 1; k <= 16; k++)
        {
            // Each tank is 3.2 m, which is 16 cells. Tank k spans from -16k upward, so tank 16
            // starts at -256, and the 2 m (10 cell) engine at -266 meets it. x = -4 centres the
            // 8-cell (1.6 m) column on x = 0.
            parts.Add(Part($"pb_tank{k:00}", new PartChoice("fuel_tank",
                                          null, 1.6, 3.2), -4, -16 * k));
        }
        // The engine below the lowest tank.
        parts.Add(Part("pb_eng", new PartChoice("engine_hawk", null, 1.6, 2), -4, -266));
        GridBlueprint bp = new()
        {
            Name = "Pad Burn",
            Parts = parts,
        };
        GridBlueprintPhysics bpPhys = GridBlueprintPhysics.Of(bp);

        // Default keeps the Earth pad with its 10 m clearance.
        // RF_PADBURN_BODY can instead select another body by id.
        string padBodyId = Environment.GetEnvironmentVariable("RF_PADBURN_BODY");
        CelestialBody padBody = earth;
        // This pad angle is in radians and is also used by PadCluster.
        double angle = 5.98243;
        double radius = earth.SurfaceRadiusAt(angle) + 10;
        // An id that matches no body still takes this branch with padBody left as Earth, so the
        // Earth pad angle and its 10 m clearance are replaced by the steepest slope or
        // RF_PADBURN_ANGLE. Ids are compared case-sensitively.
        if (!string.IsNullOrEmpty(padBodyId) && padBodyId != "earth")
        {
            foreach (CelestialBody candidate in solar.Bodies)
                if (candidate.Id == padBodyId) { padBody = candidate; break; }
            double padAngle = EnvDouble("RF_PADBURN_ANGLE", double.NaN);
            // When RF_PADBURN_ANGLE is unset it reads as NaN, and that selects the steepest slope.
            double steepAngle = double.IsNaN(padAngle) ? SteepestSlopeAngle(padBody, -Math.PI / 2) : padAngle;
            radius = padBody.ContactRadiusAt(steepAngle);
            angle = steepAngle;
        }
        Vec2D spawnDir = new(Math.Cos(angle), Math.Sin(angle));
        // This is the centre of the vessel: half its height plus 0.05 m above the surface radius.
        // RF_PADBURN_ALT is floored at 0 so it can never sink the vessel. Tilt changes only the
        // angle, not this radius.
        double spawnRadius = radius + bpPhys.Height * 0.5 + 0.05 + Math.Max(0, EnvDouble("RF_PADBURN_ALT", 0));
        WorldState world = SingleVesselWorld(
            solar, padBody, "Pad Burn", bp,
            spawnDir * spawnRadius, Vec2D.Zero, SurfaceAlignedAngle(angle)
                + EnvDouble("RF_PADBURN_TILT", 0));
        VesselState ps = world.ActiveVessel.State;
        ps.Throttle = Math.Clamp(EnvDouble("RF_PADBURN_THROTTLE", 1), 0, 1);
        ps.EngineOn = true;
        // A second, unlinked vessel standing on the same spot. Off by default.
        if (EnvDouble("RF_PADBURN_NEIGHBOR", 0) > 0.5)
        {
            GridBlueprint nbBp = DefaultBlueprints.Starter();
            double nbHalf = GridBlueprintPhysics.Of(nbBp).Height * 0.5;
            // The neighbour's base sits at pad level and ignores RF_PADBURN_ALT. It uses its own
            // half height, so vessels of different heights start at the same ground level.
            double nearR = radius + nbHalf + 0.05;
            world.AddVessel(Vessel("pb_neighbor", "Pad Neighbor", padBody, nbBp, spawnDir * nearR, Vec2D.Zero, SurfaceAlignedAngle(angle)));
        }
        return world;
    }

    #endregion

    #region Pad cluster

    /// <summary>
    /// A cluster of engines side by side on Earth's pad, each carrying a
    /// column of tanks sized to its width, with a crew pod on the centre
    /// column. RF_PADCLUSTER_ENGINE picks the engine (default Hawk),
    /// RF_PADCLUSTER_COUNT the cluster size (1..40, default 9),
    /// RF_PADCLUSTER_TWR the thrust-to-weight the tank count aims for
    /// (default 0.8), RF_PADCLUSTER_ALT extra altitude in metres and
    /// RF_PADCLUSTER_THROTTLE the throttle (0..1).
    /// </summary>
    public static WorldState PadCluster()
    {
        SolarSystem solar = SolarSystem.Standard();
        CelestialBody earth = solar.Earth;
        string engineId = Environment.GetEnvironmentVariable("RF_PADCLUSTER_ENGINE");

        engineId = !string.IsNullOrEmpty(engineId) ? engineId : "engine_hawk";
        // The count is clamped first and then truncated, so 2.7 becomes 2.
        int count = (int)Math.Clamp(EnvDouble("RF_PADCLUSTER_COUNT", 9), 1, 40);
        PartDef eng = PartCatalog.TryById(engineId)
                      ?? throw new ArgumentException($"Unknown engine '{engineId}'.");

        // The grid cell is 0.2 m; one metre is 5 cells.
        int Cells(double metres) => (int)Math.Round(metres / 0.2);
        // The width bands are inclusive at the upper limit. Each tank is twice as tall as it is
        // wide.
        PartChoice tankChoice = eng.Width switch
        {
            // The tank steps up in size with the engine's width.
            <= 1.7 => new PartChoice("fuel_tank", null, 1.6, 3.2),
            <= 2.5 => new PartChoice("fuel_tank", null, 2.4, 4.8),
            <= 3.7 => new PartChoice("fuel_tank", null, 3.6, 7.2),
            <= 5.3 => new PartChoice("fuel_tank", null, 5.2, 10.4),
            _      => new PartChoice("fuel_tank", null, 8.8, 17.6),
        };
        PartDef tank = PartCatalog.Resolve(tankChoice);
        // The cell width is the wider of the engine and the tank, so neither overlaps the next
        // column.
        int engCell = Math.Max(Cells(eng.Width), Cells(tank.Width));
        int engH = Cells(eng.Height), tankH = Cells(tank.Height);

        // Enough full tanks per engine that one engine's thrust over its own
        // column's weight comes down to the target thrust-to-weight.
        double g = earth.SurfaceGravity;
        double tankMass = tank.DryMass + tank.FuelCapacity;
        // The count is ceil((T / (TWR·g) − engine dry mass) / full tank mass), so one column's
        // thrust-to-weight lands at or just below the target, with the pod not counted. For
        // example, 200 kN at TWR 0.8 and g 9.81 gives 25,484 kg; less a 1,000 kg engine, over
        // 2,000 kg tanks, that is 12.2, so 13 tanks. A TWR of 0 divides to infinity and clamps to
        // 40, and a negative result clamps to 1.
        int tanks = (int)Math.Clamp(
            Math.Ceiling((eng.MaxThrust / (EnvDouble("RF_PADCLUSTER_TWR", 0.8) * g) - eng.DryMass) / tankMass),
            1, 40);

        // Left to right: each engine, then its tanks climbing above it.
        List<GridPart> parts = new();
        // Adjacent engine cells share an edge.
        int engineOrigin = -(count * engCell) / 2;
        // Integer division centres the row. For example, 9 engines 8 cells wide start at -36 and
        // end at 36.
        for (int i = 0; i < count; i++)
        {
            // Engine and tanks are centred in the same cell.
            int engineX = engineOrigin + i * engCell + (engCell - Cells(eng.Width)) / 2;
            int tankX   = engineOrigin + i * engCell + (engCell - Cells(tank.Width)) / 2;

            parts.Add(Part($"pc_eng{i:00}", PartChoice.From(eng), engineX, 0));
            for (int t = 0; t < tanks; t++)
                parts.Add(Part($"pc_t{i:00}_{t:00}", tankChoice, tankX,
                                        engH + t * tankH));
        }
        // Pod on top of the centre column.
        int podX = engineOrigin + (count / 2) * engCell + (engCell - Cells(tank.Width)) / 2;
        // The pod is 8 cells (1.6 m) wide and is centred on the tank. count / 2 is the middle
        // column, or the right-hand middle one when count is even. It sits on the top tank.
        parts.Add(Part("pc_pod", new PartChoice("command_vesta", null, 1.6, 1.6),
                                podX + (Cells(tank.Width) - 8) / 2,
                                engH + tanks * tankH));

        GridBlueprint bp = new()
        {
            Name = "Pad Cluster",
            Parts = parts,
        };
        GridBlueprintPhysics bpPhys = GridBlueprintPhysics.Of(bp);

        Vec2D spawnDir = new(Math.Cos(5.98243), Math.Sin(5.98243));
        // This uses the same pad angle and 10 m clearance as the default PadBurn, with the centre
        // half a height above it.
        double radius = earth.SurfaceRadiusAt(5.98243) + 10 + bpPhys.Height * 0.5 + 0.05
                        + Math.Max(0, EnvDouble("RF_PADCLUSTER_ALT", 0));
        WorldState world = SingleVesselWorld(
            solar, earth, "Pad Cluster", bp,
            spawnDir * radius, Vec2D.Zero, SurfaceAlignedAngle(5.98243));
        VesselState ps = world.ActiveVessel.State;
        ps.Throttle = Math.Clamp(EnvDouble("RF_PADCLUSTER_THROTTLE", 1), 0, 1);
        ps.EngineOn = true;
        return world;
    }

    #endregion

    #region Lineup

    /// <summary>
    /// A row of engines, each hanging under its own tank, in the order given
    /// by RF_LINEUP_ENGINES (by default the whole engine range from Kite to
    /// Ion). Neighbouring tanks are joined by a short bridge tank and a crew
    /// pod sits on the first tank. All engines share one stage and are lit.
    /// The row starts RF_LINEUP_ALT metres (default 2000) above RF_LINEUP_BODY
    /// (default Earth); RF_LINEUP_GAP, RF_LINEUP_PITCH, RF_LINEUP_VEL,
    /// RF_LINEUP_THROTTLE and RF_LINEUP_SPIN tune spacing, angle, speed,
    /// throttle and spin.
    /// </summary>
    public static WorldState PlumeLineup()
    {
        SolarSystem solar = SolarSystem.Standard();

        CelestialBody body;
        {
            string bodyId = Environment.GetEnvironmentVariable("RF_LINEUP_BODY");

            // An unknown body id falls back to Earth.
            body = !string.IsNullOrEmpty(bodyId)
                ? solar.ById(bodyId) ?? solar.Earth
                : solar.Earth;
        }
        string[] ids;
        {
            string engines = Environment.GetEnvironmentVariable("RF_LINEUP_ENGINES");

            // Entries are trimmed and blanks are dropped, so "a, ,b" yields two ids.
            ids = !string.IsNullOrEmpty(engines)
                ? engines.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : new[]
                {
                    "engine_kite", "engine_vernier", "engine_kestrel", "engine_hawk", "engine_hawk_v",
                    "engine_heron", "engine_peregrine", "engine_raptor", "engine_condor", "engine_ion",
                };
        }

        // Same 5 cells = 1 m grid as PadCluster. Each engine hangs under one
        // tank; columns are a tank width plus a gap apart.
        int Cells(double metres) => (int)Math.Round(metres / 0.2);
        PartChoice tankChoice = new("fuel_tank", null, 5.2, 2.6);
        PartDef tank = PartCatalog.Resolve(tankChoice);
        int cell = Cells(tank.Width);

        int gap = Cells(EnvDouble("RF_LINEUP_GAP", 6));
        int pitch = cell + gap;

        // The tallest engine sets the height the tanks start at.
        int engCell = 0;
        // Unknown ids are ignored here. If none are known, engCell stays 0.
        foreach (string id in ids)
        {
            PartDef ed = PartCatalog.TryById(id);
            if (ed != null) engCell = Math.Max(engCell, Cells(ed.Height));
        }
        List<GridPart> parts = new();
        List<string> enginePartIds = new();
        // Columns are laid out for every entry in ids, including ids the catalog doesn't know.
        // Such an entry is skipped below but keeps its slot, which leaves an empty column in the
        // row. For example, 10 ids with a 5.2 m tank (26 cells) and the default 6 m gap (30 cells)
        // give a pitch of 56 and an origin of -280.
        int origin = -(ids.Length * pitch) / 2;
        for (int i = 0; i < ids.Length; i++)
        {
            PartDef eng = PartCatalog.TryById(ids[i]);
            if (eng == null) continue;
            int x = origin + i * pitch;
            string id = $"ln_eng{i:00}";
            parts.Add(Part(id, PartChoice.From(eng),
                                    x + (cell - Cells(eng.Width)) / 2, engCell - Cells(eng.Height)));
            GridPart tankPart = Part($"ln_tank{i:00}", tankChoice, x, engCell);
            // A solid motor's tank carries solid propellant.
            if (eng.Engine is { IsSolidMotor: true }) tankPart = new GridPart(tankPart) { Propellant = TankPropellant.Solid };
            parts.Add(tankPart);
            enginePartIds.Add(id);
            // A bridge is added only between slots and only with a positive gap. It starts at the
            // right edge of tank i, with its base 8 cells (1.6 m) below the tank top.
            if (i + 1 < ids.Length && gap > 0)
                parts.Add(Part($"ln_bridge{i:00}", new PartChoice("fuel_tank",
                                                            null, gap * 0.2, 0.4), x + cell, engCell + Cells(tank.Height) - Cells(1.6)));
        }
        parts.Add(Part("ln_pod", new PartChoice("command_vesta", null, 1.6, 1.6),
                                origin + (cell - 8) / 2, engCell + Cells(tank.Height)));

        GridBlueprint bp = RuntimeBlueprint(new GridBlueprint
        {
            Name = "Plume Lineup",
            Parts = parts,
            // One stage with every engine.
            Stages = new[] { new StageSpec { PartIds = enginePartIds.ToArray() } },
        });

        double spawnAngle = -Math.PI / 2;
        double alt = EnvDouble("RF_LINEUP_ALT", 2000);
        Vec2D spawnDir = new(Math.Cos(spawnAngle), Math.Sin(spawnAngle));
        // The start is at least 50 m up, whatever RF_LINEUP_ALT says.
        double radius = body.SurfaceRadiusAt(spawnAngle) + Math.Max(alt, 50);
        // The value is added to radian angles as it stands, so RF_LINEUP_PITCH is read in radians.
        // It tilts both the velocity and the vessel.
        double pitchDeg = EnvDouble("RF_LINEUP_PITCH", 0);
        // spawnDir points away from the body's centre, so with a pitch of 0 a positive
        // RF_LINEUP_VEL moves the row straight up.
        Vec2D spawnVel = new Vec2D(Math.Cos(spawnAngle + pitchDeg), Math.Sin(spawnAngle + pitchDeg)) * EnvDouble("RF_LINEUP_VEL", 0);
        WorldState world = SingleVesselWorld(
            solar, body, "Plume Lineup", bp, spawnDir * radius, spawnVel,
            SurfaceAlignedAngle(spawnAngle) + pitchDeg);
        VesselState vs = world.ActiveVessel.State;
        vs.ChargeKwh = BatteryCapacity(bp);

        vs.Throttle = Math.Clamp(EnvDouble("RF_LINEUP_THROTTLE", 1), 0, 1);
        vs.EngineOn = true;
        vs.AngularVelocity = EnvDouble("RF_LINEUP_SPIN", 0);
        return world;
    }

    #endregion

    #region Flight-safety tests

    private static GridBlueprint BombBlueprint() => new()
    {
        Name = "Bomb Test",
        Parts = new[]
        {
            Part("p1", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 0),
            Part("p2", new PartChoice("bomb", null, 1.6, 0.8), -4, -2),
            Part("p3", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, -18),
            Part("p4", new PartChoice("engine_hawk", null, 1.6, 2), -4, -28),
        }
    };

    private static GridBlueprint FlightTerminationBlueprint() => new()
    {
        Name = "FTS Test",
        Parts = new[]
        {
            Part("p1", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 0),
            Part("p2", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, -16),
            Part("fts", new PartChoice("flight_termination_system", null, 0.8, 0.4), -2, -10),
            Part("p3", new PartChoice("engine_hawk", null, 1.6, 2), -4, -26),
        }
    };

    #endregion

    #region Parachutes

    /// <summary>
    /// A pod, tank and Hawk engine with a deck above the pod carrying three
    /// parachutes, falling straight down at 150 m/s from 4 km over Earth.
    /// </summary>
    public static WorldState ParachuteMultiTest()
    {
        SolarSystem solar = SolarSystem.Standard();
        CelestialBody earth = solar.Earth;
        // The 4 km is measured from the mean radius, not the terrain.
        double r = earth.Radius + 4000;
        Vec2D pos = new(r, 0);
        // The position lies on +x, so a -x velocity heads straight for the centre.
        Vec2D vel = new(-150, 0);          // radial fall
        // atan2(0, -150) is π, so the angle is π/2.
        return SingleVesselWorld(solar, earth, "Parachute Multi", MultiParachuteBlueprint(), pos, vel, Math.Atan2(vel.Y, vel.X) - Math.PI / 2);
    }

    /// <summary>
    /// Pod, tank and engine with a truss deck above the pod holding three
    /// parachutes, plus four RCS thrusters along the sides.
    /// </summary>
    private static GridBlueprint MultiParachuteBlueprint() => new()
    {
        Name = "Parachute Multi",
        Parts = new[]
        {
            Part("p1", new PartChoice("command_vesta", null, 1.6, 1.6), -4, 0),
            Part("p2", new PartChoice("fuel_tank", null, 1.6, 3.2), -4, -16),
            Part("p3", new PartChoice("engine_hawk", null, 1.6, 2), -4, -26),
            // Deck with three chutes: centre, left and right.
            Part("deck", new PartChoice("truss", null, 1.6, 0.2), -4, 8),
            Part("p4", new PartChoice("parachute", null, 0.4, 0.2), -1, 9),
            Part("chute_l", new PartChoice("parachute", null, 0.4, 0.2), -4, 9),
            Part("chute_r", new PartChoice("parachute", null, 0.4, 0.2), 2, 9),
            // Four RCS thrusters, two on each side, the left pair mirrored.
            Part("p5", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, -17),
            Part("p6", new PartChoice("rcs_2_3", null, 0.4, 0.6), 4, -1),
            Part("p7", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, -1, mirrored: true),
            Part("p8", new PartChoice("rcs_2_3", null, 0.4, 0.6), -6, -17, mirrored: true),
        }
    };

    #endregion

    #region Orbit

    /// <summary>
    /// Circular orbit of Earth at 400 km altitude with the batteries full.
    /// </summary>
    public static WorldState Orbit()
    {
        SolarSystem solar = SolarSystem.Standard();
        CelestialBody earth = solar.Earth;
        double r = earth.Radius + 400_000;
        // This is circular speed, sqrt(μ/r). The velocity is perpendicular to the radius, so the
        // orbit is circular.
        double v = Math.Sqrt(earth.Mu / r);
        GridBlueprint bp = OrbitBlueprint();
        Vessel v1 = Vessel("v1", "Orbit Test", earth, bp, new(r, 0), new(0, -v), Math.PI);
        v1.State.ChargeKwh = BatteryCapacity(bp);
        return new WorldState(solar, new List<Vessel> { v1 }, v1.Id);
    }

    /// <summary>
    /// The <see cref="Orbit"/> vessel with no charge in any battery and the
    /// crew in poor health.
    /// </summary>
    public static WorldState Blackout()
    {
        WorldState world = Orbit();
        Vessel active = world.ActiveVessel;
        active.State.ChargeKwh = 0;
        // Besides ChargeKwh, each battery of every network is also set to 0.
        foreach (GarleZa.Core.Rocket.BatteryNetwork network in GarleZa.Core.Rocket.BatteryNetworkResolver.Of(active.Blueprint))
            foreach (string batteryId in network.BatteryIds)
                active.State.BatteryChargeKwh[batteryId] = 0;
        // The throttle is left open with the engine off.
        active.State.CrewHealth = 0.35;
        active.State.Throttle = 1;
        active.State.EngineOn = false;
        return world;
    }

    /// <summary>
    /// Starts in orbit of a planet of a nearby star (5 to 14 light years from
    /// Sol), chosen by a stable hash. Sol is kept as a dormant system.
    /// </summary>
    public static WorldState NearbyStarPlanetOrbit()
    {
        List<StarSystemDef> nearby = new();
        foreach (StarSystemDef def in GalacticCatalog.Default.Systems)
            if (def.Id != "sol" && def.DistanceFromSolLightYears >= 5
                && def.DistanceFromSolLightYears <= 14)
                nearby.Add(def);
        if (nearby.Count == 0)
            throw new InvalidOperationException("No nearby debug star is available in the galactic catalog.");

        ulong hash = GalacticCatalog.StableHash("debug-nearby-star-planet-orbit");
        StarSystemDef home = null;
        SolarSystem active = null;
        List<CelestialBody> planets = new();
        // Systems are tried starting at the hash index and stepping by one, wrapping around, and
        // each is tried at most once. For example, with 7 systems and hash % 7 = 3 the order is 3,
        // 4, 5, 6, 0, 1, 2. The loop stops at the first system with planets, so every entry in
        // planets belongs to active.
        for (int attempt = 0; attempt < nearby.Count && planets.Count == 0; attempt++)
        {
            home = nearby[(int)(((ulong)(hash + (ulong)attempt)) % (ulong)nearby.Count)];
            active = StarSystemContent.Build(home, SolarSystemScale.Full, TerrainGeneration.ContinuousSeams);
            foreach (CelestialBody body in active.Bodies)
                if (body.Kind == "planet" || body.Kind == "gas giant") planets.Add(body);
        }
        if (planets.Count == 0)
            throw new InvalidOperationException("No nearby debug star system contains a planet.");

        // Bits shifted down by 17 pick the planet, so the planet index isn't tied to the low bits
        // that chose the star.
        CelestialBody target = planets[(int)((hash >> 17) % (ulong)planets.Count)];
        // The orbit is at least 150 km or 12% of the radius, and at least 4% of the radius above
        // the atmosphere top. For example, a 6,000 km radius with a 100 km atmosphere gives
        // max(150 km, 720 km) = 720 km, which already clears 100 + 240 km.
        double altitude = Math.Max(150_000, target.Radius * 0.12);
        altitude = Math.Max(altitude, target.AtmosphereTopAltitude + target.Radius * 0.04);
        double orbitRadius = target.Radius + altitude;
        double orbitSpeed = Math.Sqrt(target.Mu / orbitRadius);
        GridBlueprint blueprint = RuntimeBlueprint(ShareCodeBlueprint(1));
        Vessel vessel = Vessel("v1", target.DisplayName + " Orbiter", target, blueprint, new(orbitRadius, 0), new(0, -orbitSpeed), Math.PI);
        vessel.State.ChargeKwh = BatteryCapacity(blueprint);
        SeedRails(vessel);

        WorldState world = new(active, new List<Vessel> { vessel }, vessel.Id);
        // Sol is stored dormant with no structures and no vessels.
        world.Galaxy.RestoreCurrentSystem(home.Id);
        world.Galaxy.StoreDormant(new DormantStellarSystem
        {
            SystemId = "sol",
            System = SolarSystem.Standard(),
            Structures = StructureCatalog.Empty,
            Vessels = new List<Vessel>(),
            StoredAtSimTime = 0,
        });
        return world;
    }

    #endregion

    public static WorldState InterstellarApproach()
        => InterstellarApproach("Interstellar Test", ShareCodeBlueprint(1), 899377.374);

    public static WorldState InterstellarApproach(string name,
        GridBlueprint craftBlueprint, double speed)
    {
        SolarSystem solar = SolarSystem.Standard();
        StarSystemDef target = GalacticCatalog.Default.TryById("cns5-3627")
                               ?? throw new InvalidOperationException("Alpha Centauri is missing from the galactic catalog.");
        Vec2D direction = target.PositionLightYears.Normalized();
        // The start is BinaryOrbitClearance light years short of the target, on the line from the
        // coordinate origin through it.
        Vec2D start = target.PositionLightYears - direction * BinaryOrbitClearance;
        Vec2D velocity = direction * speed;
        GridBlueprint bp = RuntimeBlueprint(craftBlueprint);
        // The local position is the Sun's origin; the galactic position is kept in the
        // interstellar state below.
        Vessel vessel = Vessel("v1", name, solar.Sun, bp, Vec2D.Zero, velocity, direction.NoseAngle());
        vessel.State.ChargeKwh = BatteryCapacity(bp);
        WorldState world = new(solar, new List<Vessel> { vessel }, vessel.Id);
        world.BeginInterstellarTransit(vessel);
        world.Galaxy.PutInterstellar(new InterstellarVesselState
        {
            VesselId = vessel.Id,
            DepartedSystemId = "sol",
            PositionLightYears = start,
            VelocityMetresPerSecond = velocity,
            EpochSimTime = world.SimTime,
            HasClearedDepartureBoundary = true,
        });
        // If the target can't be set, this throws with its error text rather than returning a
        // world without a target.
        if (!world.TrySetInterstellarTarget(target.Id, StarSystemBodyIds.Star(target.Id), out string error))
            throw new InvalidOperationException(error);
        return world;
    }

    /// <summary>
    /// <see cref="InterstellarApproach()"/> shifted sideways to its course by
    /// <paramref name="missLightYears"/>, with the local frame moved along and
    /// another star set as the target.
    /// </summary>
    public static WorldState InterstellarPassing(double missLightYears)
    {
        WorldState world = InterstellarApproach();
        InterstellarVesselState state = world.Galaxy.StateFor(world.ActiveVesselId);
        Vec2D approach = state.VelocityMetresPerSecond.Normalized();
        // This is the approach direction rotated by +90°. A negative missLightYears moves to the
        // other side, and 0 leaves the course unchanged.
        Vec2D normal = new(-approach.Y, approach.X);
        state.PositionLightYears = state.PositionLightYears + normal * missLightYears;
        // The local frame origin is moved to the shifted position.
        world.Galaxy.SetInterstellarLocalFrameOrigin(state.PositionLightYears);
        if (!world.TrySetInterstellarTarget("cns5-1676", StarSystemBodyIds.Star("cns5-1676"),
                out string error))
            throw new InvalidOperationException(error);
        return world;
    }

    /// <summary>
    /// A chaser and a station, both deep-space tugs, in interstellar space
    /// <paramref name="distance"/> metres apart. Relative to the station the
    /// chaser closes at <paramref name="closing"/> m/s with a sideways
    /// <paramref name="drift"/> m/s. The station is the navigation target.
    /// </summary>
    public static WorldState InterstellarRendezvous(double distance = 20_000_000_000.0,
        double closing = 600, double drift = 15)
    {
        SolarSystem solar = SolarSystem.Standard();
        StarSystemDef target = GalacticCatalog.Default.TryById("cns5-3627")
                               ?? throw new InvalidOperationException("Alpha Centauri is missing from the galactic catalog.");
        Vec2D direction = target.PositionLightYears.Normalized();
        Vec2D normal = new(-direction.Y, direction.X);
        Vec2D stationVelocity = direction * 12000 + normal * 900;
        // (0.8, 0.6) already has unit length, and Normalized only absorbs rounding. The course is
        // about 37° off the star line toward normal.
        Vec2D closeDirection = (direction * 0.8 + normal * 0.6).Normalized();
        // The chaser's velocity relative to the station is closing along closeDirection plus drift
        // at 90° to it.
        Vec2D chaserVelocity = closeDirection * closing
                               + new Vec2D(-closeDirection.Y, closeDirection.X) * drift;
        GridBlueprint bp = RuntimeBlueprint(DeepSpaceTugBlueprint());
        Vessel chaser = Vessel("isr-chaser", "Chaser", solar.Sun, bp,
            Vec2D.Zero, stationVelocity + chaserVelocity, closeDirection.NoseAngle());
        Vessel station = Vessel("isr-station", "Station", solar.Sun, bp,
            closeDirection * distance, stationVelocity, (-closeDirection).NoseAngle());
        chaser.State.ChargeKwh = BatteryCapacity(bp);
        station.State.ChargeKwh = BatteryCapacity(bp);
        WorldState world = new(solar, new List<Vessel> { chaser, station }, chaser.Id);
        Vec2D center = direction * BinaryOrbitClearance;
        world.Galaxy.PutInterstellar(new InterstellarVesselState
        {
            VesselId = chaser.Id,
            DepartedSystemId = "sol",
            PositionLightYears = center,
            VelocityMetresPerSecond = chaser.State.Velocity,
            EpochSimTime = world.SimTime,
            HasClearedDepartureBoundary = true,
        });
        world.Galaxy.PutInterstellar(new InterstellarVesselState
        {
            VesselId = station.Id,
            DepartedSystemId = "sol",
            PositionLightYears = center + closeDirection * (distance
                                                             / 9.4607304725808e15),
            VelocityMetresPerSecond = stationVelocity,
            EpochSimTime = world.SimTime,
            HasClearedDepartureBoundary = true,
        });
        world.BeginInterstellarTransit(chaser, new List<Vessel> { station });
        world.Galaxy.SetInterstellarLocalFrameOrigin(center);
        world.SplitDistantFormationMembers(chaser,
            200_000, 100_000);
        if (!world.TrySetNavTargetVessel(station.Id))
            throw new InvalidOperationException("The station cannot be targeted.");
        return world;
    }

    /// <summary>
    /// <see cref="InterstellarApproach()"/> with infinite fuel, cruising at
    /// relativistic speed toward the Andromeda core system, which is set as
    /// the target.
    /// </summary>
    public static WorldState RelativisticCruise()
    {
        WorldState world = InterstellarApproach();
        world.InfiniteFuel = true;
        // The approach target is cleared before the far system is set.
        world.ClearInterstellarTarget();
        Vessel vessel = world.ActiveVessel;
        InterstellarVesselState state = world.Galaxy.StateFor(vessel.Id);
        string farId = GalaxyCoreSystem.SystemId("andromeda");
        StarSystemDef far = GalacticCatalog.Default.TryById(farId)
                               ?? throw new InvalidOperationException("Andromeda's nucleus is missing.");
        Vec2D direction = (far.PositionLightYears
                           - state.PositionLightYears).Normalized();
        // 2.9679453342e8 m/s is 0.99 of light speed (299,792,458 m/s).
        world.Galaxy.TransitProperVelocity = RelativisticMotion.ProperVelocity(
            direction * 2.9679453342e8);
        // The coordinate velocity is derived from the stored proper velocity so the two agree.
        state.VelocityMetresPerSecond = RelativisticMotion.CoordinateVelocity(
            world.Galaxy.TransitProperVelocity);
        vessel.State.Angle = direction.NoseAngle();
        if (!world.TrySetInterstellarTarget(farId,
                world.Galaxy.StarObjectId(farId), out string error))
            throw new InvalidOperationException(error);
        return world;
    }
}
