using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Tests.Sim;

/// <summary>
/// A small roster (probe pod, kerolox tank, engine, decoupler, extractor rig, fuel depot) with its
/// faces as the part files author them (fuel flows engine top to tank, a decoupler stages), and a
/// sun-earth-moon system, as the game's part and body files would give them. The sun takes the
/// "planet" kind so that no star look (the galaxy tables) is resolved. The roster is process-wide,
/// so every class using this runs in the "PartCatalog" collection.
/// </summary>
public sealed class SimWorld : IDisposable
{
    public const double EarthRadius = 600_000, MoonOrbit = 12_000_000;

    public static readonly PartDef Pod = new()
    {
        Id = "pod", Name = "Pod", Width = 1.6, Height = 1.6, DryMass = 400, Command = new CommandSpec(),
    };
    public static readonly PartDef Tank = new()
    {
        Id = "tank", Name = "Tank", Width = 1.6, Height = 3.2, DryMass = 100,
        FaceKindsAuthored = true, FaceTop = FaceKind.StackTop, FaceBottom = FaceKind.StackBottom,
        Tank = new TankSpec { Capacity = 240, FuelType = FuelType.Kerolox, AutoTaper = false },
    };
    public static readonly PartDef Engine = new()
    {
        Id = "engine", Name = "Engine", Width = 1.6, Height = 2.0, DryMass = 150,
        FaceKindsAuthored = true, FaceTop = FaceKind.EngineTop, FaceBottom = FaceKind.StackBottom,
        Engine = new EngineSpec { MaxThrust = 30_000, IspVacuum = 102, IspSeaLevel = 102, FuelFlowRate = 30, FuelType = FuelType.Kerolox },
    };
    public static readonly PartDef Decoupler = new()
    {
        Id = "decoupler", Name = "Decoupler", Width = 1.6, Height = 0.4, DryMass = 20, Separator = new SeparatorSpec(),
        FaceKindsAuthored = true, FaceTop = FaceKind.SeparatorTop, FaceBottom = FaceKind.SeparatorBottom,
    };

    public static readonly PartDef Rig = new()
    {
        Id = "rig", Name = "Rig", Width = 1.6, Height = 1.6, DryMass = 300, Extractor = new ExtractorSpec(),
    };
    public static readonly PartDef Depot = new()
    {
        Id = "depot", Name = "Depot", Width = 1.6, Height = 1.6, DryMass = 300,
        Warehouse = new WarehouseSpec { Resource = ResourceKind.Fuel },
    };

    public SimWorld() => PartCatalog.ReplaceAll([Pod, Tank, Engine, Decoupler, Rig, Depot]);

    public void Dispose() => PartCatalog.ResetToStock();

    public static GridPart Part(string id, PartDef def, int gridY) => new()
    {
        InstanceId = id, CatalogId = def.Id, GridX = 0, GridY = gridY, WidthMetres = def.Width, HeightMetres = def.Height,
    };

    /// <summary>The starter stack: engine at the bottom, tank, pod on top (0.2 m cells).</summary>
    public static GridBlueprint Rocket() => new()
    {
        Name = "Test rocket",
        Parts = [Part("eng", Engine, 0), Part("tank", Tank, 10), Part("pod", Pod, 26)],
    };

    public static SolarSystem System() => SolarSystem.FromCatalog(
    [
        new BodyDef { Id = "sun", Name = "Sun", Kind = "planet", Radius = 2.6e8, SurfaceGravity = 274, Luminosity = 1 },
        new BodyDef { Id = "earth", Name = "Earth", Radius = EarthRadius, SurfaceGravity = 9.81, ParentId = "sun",
            Orbit = new BodyOrbitDef(1.36e10, 1.36e10), Resources = new BodyResources(0.7, 0.25, 0.55, 0) },
        new BodyDef { Id = "moon", Name = "Moon", Radius = 200_000, SurfaceGravity = 1.63, ParentId = "earth",
            Orbit = new BodyOrbitDef(MoonOrbit, MoonOrbit) },
    ]);

    /// <summary>
    /// The vessel standing upright on the earth at <paramref name="angle"/>, as SavegameAdapter.SpawnVessel places a
    /// launch: nose outward, engine off.
    /// </summary>
    public static WorldState OnPad(GridBlueprint blueprint, out Vessel vessel, double angle = 0)
    {
        var system = System();
        var earth = system.ById("earth");
        double half = GridBlueprintPhysics.Of(blueprint).Height * 0.5;
        var up = new Vec2D(Math.Cos(angle), Math.Sin(angle));
        var state = new VesselState { Position = up * (earth.SurfaceRadiusAt(angle) + half + 0.05), Angle = angle + Math.PI / 2 };
        vessel = new Vessel("v1", earth, state, blueprint);
        return new WorldState(system, [vessel], vessel.Id);
    }

    /// <summary>
    /// The vessel at the periapsis of a prograde orbit of the earth with the given apsides (radii,
    /// m), the periapsis in direction <paramref name="angle"/>.
    /// </summary>
    public static WorldState InOrbit(GridBlueprint blueprint, double periapsis, double apoapsis, double angle, out Vessel vessel)
    {
        var system = System();
        var earth = system.ById("earth");
        double a = (periapsis + apoapsis) / 2, speed = Math.Sqrt(earth.Mu * (2 / periapsis - 1 / a));
        var up = new Vec2D(Math.Cos(angle), Math.Sin(angle));
        var state = new VesselState { Position = up * periapsis, Velocity = new Vec2D(-up.Y, up.X) * speed, Angle = angle + Math.PI / 2 };
        vessel = new Vessel("v1", earth, state, blueprint);
        return new WorldState(system, [vessel], vessel.Id);
    }

    /// <summary>The flight simulator with no story missions (the stock career needs the stock part files).</summary>
    public static Simulator Flight(WorldState world) => new(world, new MissionCatalog([]));

    public static double Altitude(Vessel vessel) => vessel.State.Position.Length - vessel.PrimaryBody.Radius;

    /// <summary>Ticks at 60 Hz, as the flight screen does, until the world clock has advanced by
    /// <paramref name="seconds"/>.</summary>
    public static void Run(Simulator sim, double seconds)
    {
        double end = sim.State.SimTime + seconds - 1e-9;
        for (int i = 0; sim.State.SimTime < end; i++)
        {
            Assert.True(i < seconds * 600 + 10, "the world clock does not advance");
            sim.Tick(1.0 / 60);
        }
    }
}
