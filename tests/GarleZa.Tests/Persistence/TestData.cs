using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Mods.Codec;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.Tests.Persistence;

/// <summary>
/// A temporary data root, with AppPaths pointed at it too so that no default-root store reaches the
/// player's folder; a three-part roster; a sun-earth-moon home system installed as the stock
/// bodies; and the stock parts of assets/parts, which the stock career names. The roster and AppPaths are
/// process-wide, so every class using this runs in the "PartCatalog" collection.
/// </summary>
public sealed class TestData : IDisposable
{
    public const double EarthRadius = 600_000;

    public static readonly IReadOnlyList<PartDef> StockParts = ReadStockParts();

    /// <summary>StockPartFolderLoader.LoadAll without Godot: every part.json under the repository's assets/parts.</summary>
    private static IReadOnlyList<PartDef> ReadStockParts()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "assets", "parts")))
            root = root.Parent ?? throw new DirectoryNotFoundException("assets/parts not found above the test folder");
        var parts = new List<PartDef>();
        foreach (var file in Directory.EnumerateFiles(Path.Combine(root.FullName, "assets", "parts"), "part.json", SearchOption.AllDirectories))
        {
            var errors = new CodecErrors();
            var part = PartDefCodec.TryFromJson((JsonObject)JsonNode.Parse(File.ReadAllText(file))!, file, errors);
            Assert.True(part is not null && errors.IsEmpty, errors.ToString());
            parts.Add(part!);
        }
        return parts;
    }

    public static readonly PartDef Pod = new()
    {
        Id = "pod", Name = "Pod", Width = 1.6, Height = 1.6, DryMass = 400, Command = new CommandSpec(),
    };
    public static readonly PartDef Tank = new()
    {
        Id = "tank", Name = "Tank", Width = 1.6, Height = 3.2, DryMass = 100,
        Tank = new TankSpec { Capacity = 240, FuelType = FuelType.Kerolox, AutoTaper = false },
    };
    public static readonly PartDef Engine = new()
    {
        Id = "engine", Name = "Engine", Width = 1.6, Height = 2.0, DryMass = 150,
        Engine = new EngineSpec { MaxThrust = 30_000, IspVacuum = 102, IspSeaLevel = 102, FuelFlowRate = 30, FuelType = FuelType.Kerolox },
    };

    private static readonly BodyDef[] HomeBodies =
    [
        new BodyDef { Id = "sun", Name = "Sun", Kind = "star", Radius = 2.6e8, SurfaceGravity = 274, Luminosity = 1, Appearance = new() },
        new BodyDef { Id = "earth", Name = "Earth", Radius = EarthRadius, SurfaceGravity = 9.81, ParentId = "sun",
            Orbit = new BodyOrbitDef(1.36e10, 1.36e10), Appearance = new() },
        new BodyDef { Id = "moon", Name = "Moon", Radius = 200_000, SurfaceGravity = 1.63, ParentId = "earth",
            Orbit = new BodyOrbitDef(12_000_000, 12_000_000), Appearance = new() },
    ];

    private readonly string? _previousRoot = AppPaths.OverrideRoot;

    public string Root { get; } = Directory.CreateTempSubdirectory("garleza-tests-").FullName;

    public TestData()
    {
        AppPaths.OverrideRoot = Root;
        // First install wins for the whole process; a later call finds the catalog in place.
        SolarSystem.TryInstallDefaultCatalog(HomeBodies);
        PartCatalog.ReplaceAll([Pod, Tank, Engine]);
    }

    public void Dispose()
    {
        PartCatalog.ResetToStock();
        AppPaths.OverrideRoot = _previousRoot;
        try { Directory.Delete(Root, recursive: true); }
        catch (IOException) { }
    }

    /// <summary>Engine, tank and pod stacked in 0.2 m cells.</summary>
    public static GridBlueprint Rocket(string name = "Lifter") => new()
    {
        Name = name,
        Parts =
        [
            new GridPart { InstanceId = "eng", CatalogId = Engine.Id, GridX = 0, GridY = 0, WidthMetres = 1.6, HeightMetres = 2.0 },
            new GridPart { InstanceId = "tank", CatalogId = Tank.Id, GridX = 0, GridY = 10, WidthMetres = 1.6, HeightMetres = 3.2 },
            new GridPart { InstanceId = "pod", CatalogId = Pod.Id, GridX = 0, GridY = 26, WidthMetres = 1.6, HeightMetres = 1.6 },
        ],
    };

    /// <summary>The home system with one rocket standing on the earth and one in a circular 200 km orbit.</summary>
    public static WorldState World(out Vessel pad, out Vessel orbiter)
    {
        var system = SolarSystem.FromCatalog(SolarSystem.DefaultCatalog());
        var earth = system.ById("earth");
        pad = new Vessel("pad-1", earth,
            new VesselState { Position = new Vec2D(0, earth.SurfaceRadiusAt(Math.PI / 2) + 3.5), Angle = Math.PI }, Rocket());
        double r = EarthRadius + 200_000;
        orbiter = new Vessel("orbit-1", earth,
            new VesselState { Position = new Vec2D(r, 0), Velocity = new Vec2D(0, Math.Sqrt(earth.Mu / r)), Angle = Math.PI / 2 },
            Rocket());
        return new WorldState(system, [pad, orbiter], pad.Id);
    }

    /// <summary>The world as the game saves it under <paramref name="name"/> (GameSession.BuildSave without a host).</summary>
    public static Savegame Save(WorldState world, string name) =>
        SavegameAdapter.ToSavegame(world, name, "earth", Rocket());
}
