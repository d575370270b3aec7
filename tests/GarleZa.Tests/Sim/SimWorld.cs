using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Mods.Codec;

namespace GarleZa.Tests.Sim;

/// <summary>
/// The game's own data as it loads it: the stock parts of assets/parts/stock merged into the roster
/// (StockPartFolderLoader.LoadAll hands them to PartCatalog.MergeIntoStock; here the core's PartDefCodec
/// reads the part.json files) and the home system of the embedded default body catalog (assets/bodies).
/// The roster is process-wide, so every class using this runs in the "PartCatalog" collection.
/// </summary>
public sealed class SimWorld
{
    public static readonly IReadOnlyList<PartDef> StockParts = ReadStockParts();

    private static IReadOnlyList<PartDef> ReadStockParts()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "assets", "parts", "stock")))
            root = root.Parent ?? throw new DirectoryNotFoundException("assets/parts/stock not found above the test folder");
        var parts = new List<PartDef>();
        foreach (var file in Directory.EnumerateFiles(Path.Combine(root.FullName, "assets", "parts", "stock"), "part.json", SearchOption.AllDirectories))
        {
            var errors = new CodecErrors();
            var part = PartDefCodec.TryFromJson((JsonObject)JsonNode.Parse(File.ReadAllText(file))!, file, errors);
            Assert.True(part is not null && errors.IsEmpty, errors.ToString());
            parts.Add(part!);
        }
        return parts;
    }

    public SimWorld() => PartCatalog.MergeIntoStock(StockParts);

    /// <summary>A stock part centred on the stack axis with its bottom at <paramref name="gridY"/> (0.2 m cells), at
    /// its catalog size or at one of its authored sizes.</summary>
    public static GridPart Part(string id, string catalogId, long gridY, double? width = null, double? height = null)
    {
        var def = PartCatalog.ByIdRequired(catalogId);
        double w = width ?? def.Width, h = height ?? def.Height;
        return new GridPart
        {
            InstanceId = id, CatalogId = catalogId, GridX = -(long)Math.Round(w / 0.2) / 2, GridY = gridY,
            WidthMetres = w, HeightMetres = h,
        };
    }

    /// <summary>The parts stacked bottom up, each on the one before it.</summary>
    public static GridBlueprint Stack(string name, params GridPart[] parts)
    {
        long y = 0;
        var placed = new List<GridPart>();
        foreach (var part in parts)
        {
            placed.Add(new GridPart(part) { GridY = y });
            y += (long)Math.Round(part.HeightMetres!.Value / 0.2);
        }
        return new GridBlueprint { Name = name, Parts = placed };
    }

    /// <summary>A small stock lifter: Kestrel engine, a short fuel tank, probe core.</summary>
    public static GridBlueprint Rocket(string name = "Lifter") => Stack(name,
        Part("eng", "engine_kestrel", 0), Part("tank", "fuel_tank", 0, 1.6, 1.6), Part("pod", "command_probe", 0));

    public static SolarSystem System() => SolarSystem.FromCatalog(SolarSystem.DefaultCatalog());

    public static double EarthRadius => System().ById("earth").Radius;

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

    /// <summary>The flight simulator with no story missions.</summary>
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
