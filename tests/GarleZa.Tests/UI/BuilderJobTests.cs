using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Tests.Sim;
using GarleZa.UI;

namespace GarleZa.Tests.UI;

/// <summary>
/// The builder's jobs through the classes its screen calls, over the stock parts: the part search, a part
/// placed with its mirror twin, checked and removed, the stage plan edited, and the launch and stage
/// numbers of the rocket on the grid at the home system's earth.
/// </summary>
[Collection("PartCatalog")]
public sealed class BuilderJobTests
{
    const double G0 = 9.80665;

    readonly SimWorld _parts = new();

    static BodyDef Earth => SolarSystem.DefaultCatalog().Single(b => b.Id == "earth");

    static EngineSpec Engine(string id) => PartCatalog.ByIdRequired(id).Engine!;

    static GridBlueprint Only(GridBlueprint rocket, params string[] ids) =>
        new() { Parts = [.. rocket.Parts.Where(p => ids.Contains(p.InstanceId))] };

    [Fact]
    public void SearchFindsPartsByATypedWordToleratingATypo()
    {
        IReadOnlyList<PartDef> parts = PartCatalog.Palette;
        var tabs = PartPalette.ActiveTabs(parts, false);
        Assert.Contains((PaletteTab)BuilderPaletteTab.Engines, tabs);
        var index = PartSearch.Build(parts, tab => PartPalette.PartsForTab(parts, tab, 1), PartPalette.Label);

        static string[] Found(PartSearch.Index index, string query) =>
            [.. PartSearch.Search(index, query, 60).Select(e => e.Def.Id)];
        Assert.Equal(["srb_small"], Found(index, "srb"));               // a solid motor's keyword
        Assert.Equal(["engine_kestrel"], Found(index, "kestrl"));       // nothing matches outright: the typo pass
        Assert.Contains("tank_sphere", Found(index, "big spherical"));  // tried again without the size word
        Assert.Empty(Found(index, ""));
        Assert.Empty(Found(index, "!!"));
        Assert.Empty(Found(index, "zzzzqqqq"));
    }

    [Fact]
    public void OnlyTheIonEngineIsLabelledElectric()
    {
        // The nuclear engine's 850 s is past the 800 s mark too, but it is no electric drive.
        Assert.StartsWith("Electric", PartPalette.EngineRoleLabel(PartCatalog.ByIdRequired("engine_ion")));
        Assert.StartsWith("Vacuum", PartPalette.EngineRoleLabel(PartCatalog.ByIdRequired("engine_phoenix")));
    }

    [Fact]
    public void LaunchStatsReadTheBlueprintAtTheLaunchSite()
    {
        var rocket = SimWorld.Rocket();
        double mass = GridBlueprintPhysics.Of(rocket).TotalMass, vacuum = Engine("engine_kestrel").MaxThrust;

        // In sea-level air the engine gives the share of its vacuum thrust its Isp keeps: 280/310.
        var stats = BuilderLaunchStatsCalculator.Compute(rocket, BuilderLaunchStatsCalculator.Site.Surface(Earth));
        Assert.Equal(mass, stats.Mass, 6);
        Assert.Equal(vacuum * 280 / 310, stats.Thrust, 6);
        Assert.Equal(stats.Thrust / (mass * 9.81), stats.Twr!.Value, 9);
        // No body: vacuum thrust, and no weight to compare it with.
        var nowhere = BuilderLaunchStatsCalculator.Compute(rocket, BuilderLaunchStatsCalculator.Site.Surface(null));
        Assert.Equal(vacuum, nowhere.Thrust, 6);
        Assert.Null(nowhere.Twr);
    }

    /// <summary>The upper engine sits above the separator, which covers it: only the Hawk lifts off, so the
    /// launch thrust and TWR are the Hawk's (137.5 kN at sea level), not the two engines' sum.</summary>
    [Fact]
    public void LaunchThrustLeavesOutTheEngineAboveTheSeparator()
    {
        var rocket = LaunchTests.TwoStage(true);
        var stats = BuilderLaunchStatsCalculator.Compute(rocket, Earth);

        Assert.Equal(137_500, stats.Thrust, 6);
        Assert.Equal(137_500 / (GridBlueprintPhysics.Of(rocket).TotalMass * 9.81), stats.Twr!.Value, 9);
        Assert.True(GridBlueprintPhysics.Of(rocket).MaxThrustSeaLevel > 200_000, "the physics totals hold both engines");
    }

    [Fact]
    public void StageStatsFollowTheSeparatedStagesInBurnOrder()
    {
        var rocket = LaunchTests.TwoStage(true);
        var stages = BuilderStageStatsCalculator.Compute(rocket, VehicleBalance.Standard, SolarSystemScale.Full);

        Assert.Equal(2, stages.Count);
        var (lower, upper) = (stages[0], stages[1]);
        var drop = GridBlueprintPhysics.Of(Only(rocket, "eng1", "tank1", "sep"));
        var top = GridBlueprintPhysics.Of(Only(rocket, "eng2", "tank2", "pod"));
        Assert.Equal(GridBlueprintPhysics.Of(rocket).TotalMass, lower.StartWetMass, 6);   // the whole rocket
        Assert.Equal(drop.DryMass, lower.StageDryMass, 6);       // engine, tank and separator drop away
        Assert.Equal(drop.FuelMass, lower.StageFuelMass, 6);
        Assert.Equal(top.TotalMass, upper.StartWetMass, 6);
        Assert.Equal(Engine("engine_hawk").MaxThrust / (Engine("engine_hawk").FuelFlowRate * G0), lower.IspVacuum, 9);
        foreach (var stage in stages)
            Assert.Equal(stage.IspVacuum * G0 * Math.Log(stage.StartWetMass / stage.EndBurnMass), stage.DeltaVVacuum, 6);
        Assert.Equal(top.FuelMass / Engine("engine_kestrel").FuelFlowRate, upper.BurnSeconds, 9);
    }

    /// <summary>BuilderController.TryPlaceCatalogAt with mirror mode on (the axis down the stack's middle): the
    /// part from its template, the twin reflected across the axis and flipped, the blueprint canonicalised;
    /// then the launch checks' overlap and disconnected-group rules, and DeleteParts dropping the stage the
    /// pair emptied.</summary>
    [Fact]
    public void PartPlacedWithItsMirrorTwinIsCheckedAndRemovedWithItsStage()
    {
        var rocket = SimWorld.Rocket();
        var def = PartCatalog.ByIdRequired("srb_small");
        var primary = new GridPart(PartVariants.Template(def)) { InstanceId = "p1", GridX = 4, GridY = 0 };
        long width = PartOrientation.CellSize(primary, def).Width;
        var (rotation, mirrored) = PartOrientation.ComposeScreenFlipH(primary.Rotation, primary.Mirrored);
        var twin = new GridPart(primary) { InstanceId = "p2", GridX = -(4 + width), Rotation = rotation, Mirrored = mirrored };
        GridBlueprint Placed(GridBlueprint on, params GridPart[] parts) => DockSeamDeriver.DropUnmatedBonds(
            BuilderPreciseEdit.Canonical(PartFrameOps.Canonical(on.With(null,
                [.. on.Parts, .. parts.SelectMany(CompoundParts.Instantiate)]))));

        var placed = Placed(rocket, primary, twin);
        Assert.Equal(["eng", "tank", "pod", "p1", "p2"], placed.Parts.Select(p => p.InstanceId));
        Assert.Equal((-4 - width, !primary.Mirrored), (placed.ByInstanceId("p2")!.GridX, placed.ByInstanceId("p2")!.Mirrored));
        Assert.Empty(GridBlueprintOverlaps.Resolve(placed));
        Assert.Single(VesselPartitioner.Partition(placed, VesselPartitioner.MechanicalPair));
        // Dropped onto the tank it overlaps it; left out in the open it is a vessel of its own.
        Assert.Contains("p3", GridBlueprintOverlaps.Resolve(Placed(rocket, new GridPart(primary) { InstanceId = "p3", GridX = -1 })));
        Assert.Equal(2, VesselPartitioner.Partition(Placed(rocket, new GridPart(primary) { InstanceId = "p3", GridX = 20 }),
            VesselPartitioner.MechanicalPair).Count);

        var stages = StageOps.AutoGenerate(placed);
        Assert.Contains(stages, s => s.PartIds.Contains("p1") && s.PartIds.Contains("p2"));
        var removed = new HashSet<string> { "p1", "p2" };
        var trimmed = placed.WithoutParts(removed);
        var kept = StageOps.DropEmptiedBy(stages, removed, trimmed.Parts.Select(p => p.InstanceId).ToHashSet());
        Assert.Equal(StageOps.AutoGenerate(rocket).Select(s => s.PartIds.Except(removed).Order()), kept.Select(s => s.PartIds.Except(removed).Order()));
        Assert.Equal(3, trimmed.Parts.Count);
    }

    /// <summary>The stage editor: the plan generated from the separated layers, a row dragged past its
    /// neighbour as one undoable sweep, and a part toggled into a stage.</summary>
    [Fact]
    public void StagePlanIsGeneratedReorderedAndUndoneAsOneSweep()
    {
        var rocket = LaunchTests.TwoStage(false);
        var stages = StageOps.AutoGenerate(rocket);
        Assert.Equal([["eng1"], ["sep", "eng2"]], stages.Select(s => s.PartIds.ToArray()));

        var history = new StageEditHistory();
        history.BeginGesture();
        var current = stages;
        foreach (var _ in new[] { 0, 1, 2 })
        {
            history.Record(current, 0);
            current = StageEdit.SwapWithNext(0).Apply(current, rocket)!;
        }
        history.EndGesture();
        Assert.Equal(["sep", "eng2"], current[0].PartIds);
        var undone = history.Undo(current, 1)!;
        Assert.Equal(["eng1"], undone.Stages[0].PartIds);
        Assert.False(history.CanUndo);
        Assert.Equal(["sep", "eng2"], history.Redo(undone.Stages, 0)!.Stages[0].PartIds);

        var toggled = StageOps.TogglePart(stages, 0, "eng2", PartCatalog.ByIdRequired("engine_kestrel"));
        Assert.Equal(["eng1", "eng2"], toggled[0].PartIds);
        Assert.Equal(["eng1"], stages[0].PartIds);
    }
}
