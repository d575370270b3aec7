using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.UI;

namespace GarleZa.Tests.UI;

/// <summary>
/// The builder's jobs through the classes its screen calls: the part search, and the launch and
/// stage numbers of the rocket on the grid. The game's part files are not in this repository, so a
/// small roster stands in for them; the roster is process-wide, hence the collection.
/// </summary>
[Collection("PartCatalog")]
public sealed class BuilderJobTests : IDisposable
{
    const double G0 = 9.80665;

    static readonly PartDef Pod = new() { Id = "pod", Name = "Mk1 Pod", Width = 1.6, Height = 1.6, DryMass = 400, Command = new CommandSpec() };
    static readonly PartDef Tank = new()
    {
        Id = "tank", Name = "Fuel Tank", Width = 1.6, Height = 3.2, DryMass = 100,
        Tank = new TankSpec { Capacity = 240, FuelType = FuelType.Kerolox, AutoTaper = false },
    };
    static readonly PartDef Engine = new()
    {
        Id = "engine", Name = "Swivel Engine", Width = 1.6, Height = 2.0, DryMass = 150,
        // It takes fuel through its top and stacks onto a separator.
        FaceKindsAuthored = true, FaceTop = FaceKind.EngineTop, FaceBottom = FaceKind.StackBottom,
        FaceLeft = FaceKind.Inert, FaceRight = FaceKind.Inert,
        Engine = new EngineSpec { MaxThrust = 30_000, IspVacuum = 102, IspSeaLevel = 85, FuelFlowRate = 30, FuelType = FuelType.Kerolox },
    };
    static readonly PartDef Booster = new()
    {
        Id = "thumper", Name = "Thumper Booster", Width = 1.6, Height = 6.0, DryMass = 900,
        Engine = new EngineSpec { MaxThrust = 250_000, IspVacuum = 210, IspSeaLevel = 195, FuelFlowRate = 120, FuelType = FuelType.Solid },
    };
    static readonly PartDef Decoupler = new() { Id = "decoupler", Name = "Decoupler", Width = 1.6, Height = 0.4, DryMass = 20, Separator = new SeparatorSpec() };

    static readonly PartDef[] Roster = [Pod, Tank, Engine, Booster, Decoupler];

    public BuilderJobTests() => PartCatalog.ReplaceAll(Roster);

    public void Dispose() => PartCatalog.ResetToStock();

    static GridPart Part(string id, PartDef def, int gridY) => new()
    {
        InstanceId = id, CatalogId = def.Id, GridY = gridY, WidthMetres = def.Width, HeightMetres = def.Height,
    };

    [Fact]
    public void SearchFindsPartsByATypedWordToleratingATypo()
    {
        IReadOnlyList<PartDef> parts = PartCatalog.Palette;
        var tabs = PartPalette.ActiveTabs(parts, false);
        Assert.Contains((PaletteTab)BuilderPaletteTab.Engines, tabs);
        var index = PartSearch.Build(parts, tab => PartPalette.PartsForTab(parts, tab, 1), PartPalette.Label);

        static string[] Found(PartSearch.Index index, string query) =>
            [.. PartSearch.Search(index, query, 60).Select(e => e.Def.Id)];
        Assert.Equal(["thumper"], Found(index, "srb"));            // a solid motor's keyword
        Assert.Equal(["thumper"], Found(index, "thumpr"));         // nothing matches outright: the typo pass
        Assert.Equal(["tank"], Found(index, "big tanks"));        // tried again without the size word
        Assert.Empty(Found(index, ""));
        Assert.Empty(Found(index, "!!"));
        Assert.Empty(Found(index, "zzzzqqqq"));
    }

    [Fact]
    public void LaunchStatsReadTheBlueprintAtTheLaunchSite()
    {
        var rocket = new GridBlueprint { Parts = [Part("eng", Engine, 0), Part("tank", Tank, 10), Part("pod", Pod, 26)] };
        var earth = new BodyDef
        {
            Id = "earth", Name = "Earth", Radius = 600_000, SurfaceGravity = 9.81,
            Atmosphere = new AtmosphereDef(surfaceDensity: 1.225, scaleHeight: 8500, topAltitude: 70_000),
        };

        // In sea-level air the engine gives the share of its vacuum thrust its Isp keeps: 85/102.
        var stats = BuilderLaunchStatsCalculator.Compute(rocket, BuilderLaunchStatsCalculator.Site.Surface(earth));
        Assert.Equal(150 + 100 + 240 + 400, stats.Mass, 6);
        Assert.Equal(25_000, stats.Thrust, 6);
        Assert.Equal(25_000 / (890 * 9.81), stats.Twr!.Value, 9);
        // No body: vacuum thrust, and no weight to compare it with.
        var nowhere = BuilderLaunchStatsCalculator.Compute(rocket, BuilderLaunchStatsCalculator.Site.Surface(null));
        Assert.Equal(30_000, nowhere.Thrust, 6);
        Assert.Null(nowhere.Twr);
    }

    [Fact]
    public void StageStatsFollowTheDecoupledStagesInBurnOrder()
    {
        // Engine, tank, decoupler, then the upper engine, its tank and the pod.
        var rocket = new GridBlueprint
        {
            Parts =
            [
                Part("eng1", Engine, 0), Part("tank1", Tank, 10), Part("dec", Decoupler, 26),
                Part("eng2", Engine, 28), Part("tank2", Tank, 38), Part("pod", Pod, 54),
            ],
        };
        var stages = BuilderStageStatsCalculator.Compute(rocket, VehicleBalance.Standard, SolarSystemScale.Full);

        Assert.Equal(2, stages.Count);
        var (lower, upper) = (stages[0], stages[1]);
        Assert.Equal(1400, lower.StartWetMass, 6);       // the whole rocket
        Assert.Equal(270, lower.StageDryMass, 6);        // engine, tank and decoupler drop away
        Assert.Equal(240, lower.StageFuelMass, 6);
        Assert.Equal(1400 - 240 - 270, upper.StartWetMass, 6);
        Assert.Equal(30_000 / (30 * G0), lower.IspVacuum, 9);
        foreach (var stage in stages)
            Assert.Equal(stage.IspVacuum * G0 * Math.Log(stage.StartWetMass / stage.EndBurnMass), stage.DeltaVVacuum, 6);
        Assert.Equal(1000 * Math.Log(890.0 / 650), upper.DeltaVVacuum, 6);
        Assert.Equal(240 / 30.0, upper.BurnSeconds, 9);
    }
}
